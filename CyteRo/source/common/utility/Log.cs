/*
 * Each helper wraps a tag, a message and, for w and e, an optional exception into a LogEntry at a
 * fixed level and passes it to Logger.Log. LogUtility.ProcessError reports errors through e.
 */
using System;

namespace CyteRo.source.common.utility {

	internal class Log {

		/// <summary>
		/// Values rise from Verbose at 0 to Error at 4, in declaration order.
		/// </summary>
		public enum LogLevel {
			Verbose = 0,
			Debug = 1,
			Info = 2,
			Warn = 3,
			Error = 4
		};

		/// <summary>
		/// A private constructor leaves the static helpers as the only entry points.
		/// </summary>
		private Log() {
		}
		
		public static void v(string tag, string message) {
			Logger.Log(new LogEntry(LogLevel.Verbose, tag, message, null));
		}

		public static void d(string tag, string message) {
			Logger.Log(new LogEntry(LogLevel.Debug, tag, message, null));
		}

		public static void i(string tag, string message) {
			Logger.Log(new LogEntry(LogLevel.Info, tag, message, null));
		}

		public static void w(string tag, string message) {
			Logger.Log(new LogEntry(LogLevel.Warn, tag, message, null));
		}

		public static void w(string tag, string message, Exception e) {
			Logger.Log(new LogEntry(LogLevel.Warn, tag, message, e));
		}

		public static void e(string tag, string message) {
			Logger.Log(new LogEntry(LogLevel.Error, tag, message, null));
		}

		public static void e(string tag, string message, Exception e) {
			Logger.Log(new LogEntry(LogLevel.Error, tag, message, e));
		}

	}

}
