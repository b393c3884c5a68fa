/*
 * Log implementation that appends each message or error as one timestamped line to a text file.
 * The path comes from the LogFile ini setting or, failing that, a fixed file name inside
 * FilesPath. An oversized existing file is renamed aside once, at construction. After the first
 * write failure the instance stops writing for good.
 */
using System;
using System.IO;

namespace Service.Logging
{
    internal class LogToFile : Log
    {
        private bool _closed = false;

        /// <summary>
        /// Any exception during setup is swallowed, leaving whatever state was reached; with
        /// neither LogFile nor FilesPath set, _closed is true and every write is skipped.
        /// </summary>
        public LogToFile()
        {
            try
            {
                LogFile = StoredData.Instance.GetStringData("LogFile");
                if (LogFile == null || LogFile.Length == 0)
                {
                    string dir = StoredData.Instance.GetStringData("FilesPath");
                    if (dir != null) 
                        LogFile = Path.Combine(dir, "satin-interface-log.txt");
                    else
                        _closed = true;
                }
                RenameLogFileIfNeeded();
            }
            catch { }
        }
        /// <summary>
        /// Acts only when the file exceeds 10 MB. ChangeExtension replaces the existing extension,
        /// so satin-interface-log.txt moves to satin-interface-log.0.log, or to .1.log if that
        /// exists, and so on; the next write then starts a new file.
        /// </summary>
        private void RenameLogFileIfNeeded()
        {
            if (LogFile != null && File.Exists(LogFile) && new FileInfo(LogFile).Length > 10*1024*1024)
            {
                int i = 0;
                string newname;
                do
                {
                    newname = Path.ChangeExtension(LogFile, string.Format(".{0}.log", i++));
                } while (File.Exists(newname));
                File.Move(LogFile, newname);
            }
        }

        private string _logFile;
        public string LogFile { get { return _logFile; } private set { _logFile = value; } }

        public override void WriteMessage(string message, DateTime time)
        {
            Write("MESSAGE", message, time);
        }

        public override void WriteError(string channel, string error, DateTime time)
        {
            // The channel is not written; the type tag is padded to seven characters so the
            // columns line up with MESSAGE.
            Write("ERROR  ", error, time);
        }
        private void Write(string type, string message, DateTime time)
        {
            try
            {
                if (!_closed)
                    File.AppendAllText(LogFile, string.Format("{0} | {1} | {2}\r\n", type, time.ToString(@"yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffff"), message));
            }
            catch (Exception e)
            {
                // _closed is set first, so any later call on this instance, including one reached
                // through the Log.Error below, skips the file.
                _closed = true;
                Log.Error("Error writing to file " + LogFile + ": " + e.Message + ". Logging to file stopped. Fix thef problem and restart the service");
            }
        }
    }
}
