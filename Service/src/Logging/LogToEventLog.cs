/*
 * Sends log output to the Windows event log, using the service name as the source. Messages become
 * Information entries and errors become Error entries. The first failed write switches this sink
 * off for the rest of the process and reports why through Error.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Service.Channels;

namespace Service.Logging
{
    /// <summary>
    /// Writes output to Windows service log.
    /// </summary>
    class LogToEventLog : Log
    {
        private EventLog _log = new EventLog();

        public LogToEventLog()
        {
            _log.Source = ProjectInstaller.ServiceName;
        }

        public override void WriteMessage(string message, DateTime time)
        {
            WriteEntry(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// The channel name and time are not written; the event log stamps its own time.
        /// </summary>
        public override void WriteError(string channel, string error, DateTime time)
        {
            WriteEntry(error, EventLogEntryType.Error);
        }

        private void WriteEntry(string message, EventLogEntryType type)
        {
            try
            {
                if (!_closed)
                    _log.WriteEntry(message, type);
            }
            catch (Exception e)
            {
                // _closed is set before Error is called, so if the report comes back through this
                // logger it is skipped instead of failing again.
                _closed = true;
                Error("Error writing to system event log: " + e.Message + ". Logging to system event log stopped. Fix the problem and restart the service");
            }
        }

        private bool _closed = false;
    }
}
