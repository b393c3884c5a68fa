/*
 * Helpers shared by the Satin programs. WriteLog appends one timestamped line per call to
 * SatinLog.txt in the folder this library was loaded from, which is the program's own folder also
 * when a service host such as mono-service is the entry assembly. Version is this library's
 * assembly version.
 */
using System;
using System.IO;
using System.Reflection;

namespace SatinCommon
{
    public static class g
    {
        private static readonly object _lock = new object();

        public static string Version
        {
            get { return typeof(g).Assembly.GetName().Version.ToString(); }
        }

        public static void WriteLog(string message)
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(g).Assembly.Location), "SatinLog.txt");
            lock (_lock)
                File.AppendAllText(file, DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss") + " " + message + Environment.NewLine);
        }
    }
}
