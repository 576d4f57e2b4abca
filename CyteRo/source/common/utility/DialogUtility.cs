using System.Text;
using System.Data.SQLite;
using System.Windows;
using System.Diagnostics;
using System;
using System.Linq;
using System.Windows.Interop;

namespace CyteRo.source.common.utility {
	
	/// <summary>
	/// This is basically a wrapper for a normal dialog 
	/// and a Vista "style" dialog.
	/// 
	/// There are some differences in the appearance of each,
	/// but they function almost identically.
	/// </summary>
	public class DialogUtility {

		/// <summary>
		/// Each value maps to one fixed button set in both the themed and the plain branch of Show;
		/// a combined value matches none of them and falls back to a single OK button.
		/// </summary>
		public enum DialogButtons {
			OK = 1,
			YesNo = 2,
			YesNoCancel = 4,
			OKCancel = 8
		}

		/// <summary>
		/// The numbers match the values Show can return from either dialog, and every other result
		/// is reported as Cancel.
		/// </summary>
		public enum DialogResult {
			OK = 1,
			Cancel = 2,
			Yes = 6,
			No = 7
		}

		/// <summary>
		/// The three non-zero values are handed on as TaskDialogIcon entries in the themed branch;
		/// None leaves the dialog without an icon.
		/// </summary>
		public enum DialogIcon {
			Warning = 0xffff,
			Error = 0xfffe,
			Information = 0xfffd,
			None = 0
		}

		/// <summary>
		/// Shows a themed task dialog when visual themes are present and falls back to a WPF
		/// MessageBox otherwise, or when the themed path throws.
		/// </summary>
		public static DialogResult Show(string title, string mainInstruction, string content, 
			DialogButtons buttons, DialogIcon icon) {

			// find the ID of the current active window
			IntPtr parentPtr = IntPtr.Zero;
			// Window state is read on the UI dispatcher, so Show can be called from a worker
			// thread; Invoke blocks until the handle has been read.
			Application.Current.Dispatcher.Invoke(System.Windows.Threading
				.DispatcherPriority.Normal, new System.Action(
					delegate {
						// SingleOrDefault throws if more than one window reports IsActive, and
						// that exception is not caught here.
						Window parent = Application.Current.Windows.Cast<Window>()
										.SingleOrDefault(x => x.IsActive);
						// With no active window the handle stays zero and the dialog opens without
						// an owner.
						if (parent != null) {
							parentPtr = new WindowInteropHelper(parent).Handle;
						}
					}));

			// if the theme is available, display a themed dialog
			bool isThemePresent = false;
			// Any failure on the themed path, including a missing TaskDialog export in comctl32,
			// switches to the plain MessageBox.
			try {
				// this function is supported on windows vista and higher.  
				//   On XP, it is not supported, so want try either.
				isThemePresent = System.Windows.Forms.OSFeature.Feature
					.IsPresent(System.Windows.Forms.OSFeature.Themes);
				if (isThemePresent) {

					// setup the buttons
					TaskDialogButtons tmpButtons = TaskDialogButtons.OK;
					if (buttons == DialogButtons.OK) {
						tmpButtons = TaskDialogButtons.OK;
					} 
					else if (buttons == DialogButtons.OKCancel) {
						tmpButtons = TaskDialogButtons.OK | TaskDialogButtons.Cancel;
					} 
					else if (buttons == DialogButtons.YesNo) {
						tmpButtons = TaskDialogButtons.Yes | TaskDialogButtons.No;
					} 
					else if (buttons == DialogButtons.YesNoCancel) {
						// Cancel is kept in the flags so that the close button and Escape have a
						// defined result.
						tmpButtons = TaskDialogButtons.Cancel | TaskDialogButtons.Yes 
							| TaskDialogButtons.No;
					}

					// setup the icon
					TaskDialogIcon tmpIcon = TaskDialogIcon.None;
					switch (icon) {
						case DialogIcon.Error:
							tmpIcon = TaskDialogIcon.Error;
							break;
						case DialogIcon.Information:
							tmpIcon = TaskDialogIcon.Information;
							break;
						case DialogIcon.Warning:
							tmpIcon = TaskDialogIcon.Warning;
							break;
					}

					// setup the results and buttons, and icon
					using (new EnableThemingInScope(true)) {
						// The activation context opened by the using block must still be active
						// during this call so the themed version of comctl32 is loaded.
						TaskDialogResult result = TaskDialogUtility.TaskDialog(
							parentPtr, IntPtr.Zero, title, mainInstruction
							, content, tmpButtons, tmpIcon);
						// Any result that is not one of the four buttons is reported as Cancel.
						switch (result) {
							case TaskDialogResult.OK:
								return DialogResult.OK;
							case TaskDialogResult.Cancel:
								return DialogResult.Cancel;
							case TaskDialogResult.Yes:
								return DialogResult.Yes;
							case TaskDialogResult.No:
								return DialogResult.No;
							default:
								return DialogResult.Cancel;
						}
					}
				}
			} catch (Exception) {
				// Clearing the flag is what routes execution to the MessageBox fallback below.
				isThemePresent = false;
			}

			// if the theme was not present, then revert
			//   back to the standard MessageBox
			if (!isThemePresent) {
				// MessageBox has no separate main instruction, so the two texts are joined with a
				// blank line; a null content adds nothing after the break.
				MessageBoxButton tmpButtons = MessageBoxButton.OK;
				MessageBoxImage tmpIcon = MessageBoxImage.None;

				// setup the buttons
				if (buttons == DialogButtons.OK) {
					tmpButtons = MessageBoxButton.OK;
				} 
				else if (buttons == DialogButtons.OKCancel) {
					tmpButtons = MessageBoxButton.OKCancel;
				} 
				else if (buttons == DialogButtons.YesNo) {
					tmpButtons = MessageBoxButton.YesNo;
				} 
				else if (buttons == DialogButtons.YesNoCancel) {
					tmpButtons = MessageBoxButton.YesNoCancel;
				}

				// setup the icon
				switch (icon) {
					case DialogIcon.Error:
						tmpIcon = MessageBoxImage.Error;
						break;
					case DialogIcon.Information:
						tmpIcon = MessageBoxImage.Information;
						break;
					case DialogIcon.Warning:
						tmpIcon = MessageBoxImage.Warning;
						break;
				}

				// setup the results and buttons, and icon
				MessageBoxResult result = MessageBox.Show(mainInstruction
					+ "\n\n" + content, title, tmpButtons, tmpIcon);
				switch (result) {
					case MessageBoxResult.OK:
						return DialogResult.OK;
					case MessageBoxResult.Cancel:
						return DialogResult.Cancel;
					case MessageBoxResult.Yes:
						return DialogResult.Yes;
					case MessageBoxResult.No:
						return DialogResult.No;
					default:
						return DialogResult.Cancel;
				}
			}

			// Reached only if the themed dialog was shown without returning, which every switch
			// branch above prevents.
			return DialogResult.Cancel;
		}

		/// <summary>
		/// Display an error text and icon in a dialog, but parse the error
		/// message from an exception and rearrange it into a StringBuilder.
		/// </summary>
		/// <param name="e">the error to display</param>
		/// <param name="additionalInformation">additional information on how you
		/// got to the error</param>
		public static DialogResult ShowError(Exception e
			, string additionalInformation) {
			// Database errors get their own title and main instruction so they stand out from
			// general failures.
			bool isDBException = e is SQLiteException;

			string title = e is SQLiteException ? "On No!  A Database Error!"
				: "Oh No!  Error!";
			string mainInstruction = isDBException ? "Uh Oh... A database error occurred"
				: "Uh Oh... An error occurred";
			StringBuilder content = new StringBuilder();
			if (StringUtils.IsNotEmpty(additionalInformation)) {
				content.Append(additionalInformation);
			}
			// The blank line is inserted only when extra information came first, so the message
			// never begins with empty lines.
			if (content.Length > 0) content.Append("\n\n");
			content.Append(e.Message);
			content.Append("\n");
			content.Append(GetMethodAndPosition(e));
			return Show(title, mainInstruction, content.ToString()
				, DialogButtons.OK, DialogIcon.Error);
		}

		/// <summary>
		/// Get a summary of a error's location.
		/// </summary>
		/// <param name="e">the error</param>
		/// <returns>a summary of a error's location (ex. '[at ErrorName.MethodName, line 53]')</returns>
		private static string GetMethodAndPosition(Exception e) {
			// Passing true asks for file and line information, which exists only when symbol files
			// are deployed; without them the line reads as 0.
			StackTrace t = new StackTrace(e, true);
			foreach (StackFrame f in t.GetFrames() ?? new StackFrame[0]) {
				System.Reflection.MethodBase m = f.GetMethod();
				// Reports the first frame inside the application's own namespace and skips
				// framework frames. A frame whose method has no declaring type or namespace would
				// throw here.
				if (m.DeclaringType.Namespace.StartsWith("CyteRo")) {
					return "[at " + m.DeclaringType.Name + "." + m.Name
					+ ", line " + f.GetFileLineNumber() + "]";
				}
			}

			// Returned when no frame belongs to the application, for example when the exception
			// was never thrown.
			return "[could not determine error location]";
		}

		public static DialogResult ShowError(string text) {
			return Show("Error", text, null, DialogButtons.OK, DialogIcon.Error);
		}

		public static DialogResult ShowWarning(string text) {
			return Show("Warning", text, null, DialogButtons.OK, DialogIcon.Warning);
		}

		public static DialogResult ShowInfo(string text) {
			return Show("Information", text, null, DialogButtons.OK, DialogIcon.Information);
		}

		public static DialogResult ShowNone(string text) {
			return Show(null, text, null, DialogButtons.OK, DialogIcon.None);
		}

		public static DialogResult ShowError(string title, string text) {
			return Show(title, text, null, DialogButtons.OK, DialogIcon.Error);
		}

		public static DialogResult ShowWarning(string title, string text) {
			return Show(title, text, null, DialogButtons.OK, DialogIcon.Warning);
		}

		public static DialogResult ShowInfo(string title, string text) {
			return Show(title, text, null, DialogButtons.OK, DialogIcon.Information);
		}

		public static DialogResult ShowNone(string title, string text) {
			return Show(title, text, null, DialogButtons.OK, DialogIcon.None);
		}

		public static DialogResult ShowError(string title, string mainInstruction, string content) {
			return Show(title, mainInstruction, content, DialogButtons.OK, DialogIcon.Error);
		}

		public static DialogResult ShowWarning(string title, string mainInstruction, string content) {
			return Show(title, mainInstruction, content, DialogButtons.OK, DialogIcon.Warning);
		}

		public static DialogResult ShowInfo(string title, string mainInstruction, string content) {
			return Show(title, mainInstruction, content, DialogButtons.OK, DialogIcon.Information);
		}

		public static DialogResult ShowNone(string title, string mainInstruction, string content) {
			return Show(title, mainInstruction, content, DialogButtons.OK, DialogIcon.None);
		}

	}

}
