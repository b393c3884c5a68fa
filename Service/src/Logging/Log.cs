/*
 * Static front end for logging. Callers use Message, Important and Error, and each call is
 * filtered by flags that are set once from the LogLevel ini setting. A call that passes is
 * forwarded, with the current time, to one shared LogInSeparateThread instance. Subclasses
 * implement WriteMessage and WriteError to decide where entries go; LogToInFile turns errors into
 * in-files for a channel, with line breaks flattened.
 */
using System;
using System.Collections.Generic;

namespace Service.Logging
{
    internal abstract class Log
    {
        public abstract void WriteMessage(string message, DateTime time);
        public abstract void WriteError(string channel, string error, DateTime time);

        private static ThreadSafeAccumulator<string> _errors = new ThreadSafeAccumulator<string>();
        private static ThreadSafeAccumulator<string> _reports = new ThreadSafeAccumulator<string>();
        private static LogInSeparateThread _instance = new LogInSeparateThread();
        private static bool _logErrors = false;
        private static bool _logMessages = true;
        private static bool _logImportant = true;

        /// <summary>
        /// Runs on first use of Log and reads StoredData, so the level is fixed for the life of the
        /// process. Only "Everything" enables Message, and "Nothing" silences all three.
        /// "Important", "Errors" and any unrecognised value keep Important and Error but drop
        /// Message.
        /// </summary>
        static Log()
        {
            string level = StoredData.Instance.GetStringData("LogLevel", "Errors");
            switch (level)
            {
                case "Important": _logImportant = true; _logMessages = false; _logErrors = true; break;
                case "Nothing": _logImportant = false; _logMessages = false; _logErrors = false; break;
                case "Everything": _logImportant = true; _logMessages = true; _logErrors = true; break;
                case "Errors": _logImportant = true; _logMessages = false; _logErrors = true; break;
                default: _logImportant = true; _logMessages = false; _logErrors = true; break;
            }
        }

        public static void Message(string message)
        {
            if (_logMessages)
                _instance.WriteMessage(message, DateTime.Now);
        }
        public static void Error(string error)
        {
            Error(null, error);
        }
        public static void Error(string channel, string error)
        {
            _errors.AddItem(error);
            if (_logErrors)
                _instance.WriteError(channel, error, DateTime.Now);
        }
        /// <summary>
        /// Important text goes through WriteMessage rather than WriteError, and it is written even
        /// when the level blocks ordinary messages.
        /// </summary>
        public static void Important(string message)
        {
            if (_logImportant)
                _instance.WriteMessage(message, DateTime.Now);
        }

        public static void Report(string report)
        {
            _reports.AddItem(report);
        }

        public static ICollection<string> GetAllErrors(bool andForget)
        {
            return _errors.GetAllItems(andForget);
        }

        public static ICollection<string> GetAllReports(bool andForget)
        {
            return _reports.GetAllItems(andForget);
        }

        public static void Error(string text, Exception e) { Error(text + ": " + e.ToString()); }
        public static void Error(Exception e) { Error(e.ToString()); }

        public static string[] Errors { get { return new string[0]; } }
        public static string[] Reports { get { return new string[0]; } }
    }

    internal class LogToInFile : Log
    {
        public override void WriteMessage(string message, DateTime time)
        {
        }
        public override void WriteError(string channel, string error, DateTime time)
        {
            // Carriage returns and line feeds become spaces so the whole error stays on one line
            // of the in-file; a null channel is passed on as an empty string.
            error = error.Replace('\r', ' ').Replace('\n', ' ');
            new InFileCreation.Error(channel ?? "", error);
        }
    }
}
