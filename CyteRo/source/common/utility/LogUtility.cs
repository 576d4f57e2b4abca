using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;

namespace CyteRo.source.common.utility {

    /// <summary>
    /// The LogUtility class is used as a wrapper for 
    /// the Log class.  This class will propper
    /// format errors to make them more useful and usable.
    /// </summary>
    internal class LogUtility {

        /// <summary>
        /// Use this constructor to ensure people don't 
        /// create a new LogUtility object.
        /// </summary>
        private LogUtility() {
        }

        /// <summary>
        /// This function will process an error the same way
        /// as the other functions and display a 
        /// dialog box to the user.
        /// </summary>
        /// <param name="exception">the exception object</param>
        public static void ProcessError(Exception exception) {
            // The dialog is shown by default, with no additional information.
            ProcessError(exception, null, true);
        }

        /// <summary>
        /// This function will process an error the same way
        /// as the other functions, displaying a dialog box
        /// to the user only if requested.
        /// </summary>
        /// <param name="exception">the exception object</param>
        /// <param name="showDialogBox">set to true to display a dialog box to the user</param>
        public static void ProcessError(Exception exception, bool showDialogBox) {
            ProcessError(exception, null, showDialogBox);
        }

        /// <summary>
        /// This function will process an error the same way
        /// as the other functions and display a 
        /// dialog box to the user.
        /// </summary>
        /// <param name="exception">the exception object</param>
        /// <param name="additionalInformation">additional information regarding the error</param>
        public static void ProcessError(Exception exception, string additionalInformation) {
            ProcessError(exception, additionalInformation, true);
        }

		/// <summary>
		/// Get a stack trace of only the application's own frames.
		/// </summary>
		/// <param name="e">the exception</param>
		/// <returns>a stacktrace of the exception with all frames outside the application removed</returns>
        private static string getRelevantStack(Exception e) {
        	StringBuilder buf = new StringBuilder();
			// Splitting only on CRLF assumes the Windows line endings used by the framework's
			// stack trace text. A null StackTrace, as on an exception that was never thrown, makes
			// Split throw.
			string[] array = Regex.Split(e.StackTrace, "\r\n");
			foreach (string str in array) {
				// The check depends on the exact three-space "at" prefix and the root namespace,
				// so frames from other assemblies are left out.
				if (str.StartsWith("   at CyteRo")) {
					buf.Append(str);
					buf.Append("\r\n");
				}
			}
			return buf.ToString().Trim();
        }

		/// <summary>
		/// This function will propper format an error for proper use and usability.  
		/// </summary>
		/// <param name="exception">the exception object</param>
		/// <param name="additionalInformation">additional information regarding the error (where 
		/// you got the error or something extra)</param>
		/// <param name="showDialogBox">set to true to display a dialog box to the user</param>
		public static void ProcessError(Exception exception, string additionalInformation, bool showDialogBox) {

			// process and re-arranging the error text
			StringBuilder error = new StringBuilder();
			// The outer exception comes first, then each inner one in nesting order, all indented
			// under it.
			error.Append("Exception: " + exception.Message);
			error.Append("\r\n" + getRelevantStack(exception));

			// process and re-arranging the error stacktrace
			while (exception.InnerException != null) {
				// After this loop the variable holds the innermost exception, and that one is
				// passed to the dialog.
				exception = exception.InnerException;
				error.Append("\r\n  Inner Exception: " + exception.Message);
				error.Append("\r\n" + getRelevantStack(exception));
			}

			// log the error
			Log.e("Application Error", error.ToString());

			// show an dialog box if the user wishes to do so
			if (showDialogBox) {
				// A failure to show the dialog must not replace the original error, which has
				// already been logged.
				try {
					DialogUtility.ShowError(exception, additionalInformation);
				} catch {
					// ignore
				}
			}
		}
    }
}
