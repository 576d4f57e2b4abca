/*
 * Keeps an in-memory log list that a WPF view can bind to, and echoes each entry to the console.
 * Log adds the entry on the UI dispatcher thread, dropping the oldest entry once the list is over
 * its cap, and then prints the message and any exception.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

namespace CyteRo.source.common.utility
{
    class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public Log.LogLevel LogLevel { get; set; }
        public string Tag { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }

        public LogEntry(Log.LogLevel logLevel, string tag, string message, Exception exception)
        {
            // The timestamp is the local time at which the entry is built, not the time it is
            // shown.
            this.Timestamp = DateTime.Now;
            this.LogLevel = logLevel;
            this.Tag = tag;
            this.Message = message;
            this.Exception = exception;
        }
    }
    class Logger
    {
        public static ObservableCollection<LogEntry> LogEntries { get; private set; }
        //This is to ensure the viewer doesn't run out of memory and crash
        public static long MaxEntries { get; set; }

        static Logger()
        {
            LogEntries = new ObservableCollection<LogEntry>();
            MaxEntries = 5000;
        }

        public static void Log(LogEntry logEntry)
        {
            // Invoke blocks the calling thread until the UI thread has made the change.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // The check is strict greater-than and removes one entry per call, so with a cap
                // of 5000 the list settles at 5001 entries. Lowering MaxEntries shrinks the list
                // by only one entry per call.
                if (Logger.LogEntries.Count > Logger.MaxEntries)
                {
                    Logger.LogEntries.RemoveAt(0);
                }
                Logger.LogEntries.Add(logEntry);
            }));

            //This always happens, console or UI
            Console.WriteLine(logEntry.Message);
            if (logEntry.Exception != null)
            {
                Console.WriteLine(logEntry.Exception);
            }
        }
    }
}
