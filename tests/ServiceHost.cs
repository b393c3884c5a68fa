/*
 * One Satin Interface service for a test: a copy of Service.exe in a temporary folder beside its
 * own Service.ini, run under mono-service. Command files go into FilesPath under out* names; the
 * in* files it writes are read back line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tests
{
    class InLine
    {
        public int Number;
        public string Channel, Action, Data;
    }

    sealed class ServiceHost : IDisposable
    {
        public readonly string Dir, Files;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        int _outFiles;
        bool _running;

        /// <summary>
        /// FilesPath comes first; then the given lines, taken as they are; then the defaults ID=abc,
        /// LogTo=File and LogLevel=Everything for the names the given lines leave out.
        /// </summary>
        public ServiceHost(params string[] settings)
        {
            Dir = Programs.TempDir();
            Files = Path.Combine(Dir, "Files");
            foreach (string file in new[] { "Service.exe", "NetFwTypeLib.dll" })
                File.Copy(Programs.Exe("Service", file), Path.Combine(Dir, file));
            var ini = new List<string> { "FilesPath=" + Files };
            ini.AddRange(settings);
            foreach (string setting in new[] { "ID=abc", "LogTo=File", "LogLevel=Everything" })
                if (!settings.Any(s => s.StartsWith(setting.Split('=')[0] + "=")))
                    ini.Add(setting);
            File.WriteAllLines(Path.Combine(Dir, "Service.ini"), ini);
        }

        public string Exe { get { return Path.Combine(Dir, "Service.exe"); } }
        public string LogFile { get { return Path.Combine(Files, "satin-interface-log.txt"); } }
        public string Log { get { return File.Exists(LogFile) ? File.ReadAllText(LogFile) : string.Empty; } }

        /// <summary>Starts it under mono-service and waits until it answers on port 60000.</summary>
        public ServiceHost Start()
        {
            string output;
            Programs.Run("mono-service", "-l:" + Dir + "/lock -d:" + Dir + " " + Exe, out output, Dir, Env);
            _running = true;
            if (!Programs.Eventually(() => Programs.AskService("SatinInterface|EveryoneRevealYourself", 200) != null))
                throw new Exception("The service did not start: " + output + Log);
            return this;
        }

        public void Stop()
        {
            if (_running)
                Programs.Kill(Path.Combine(Dir, "lock"));
            _running = false;
        }

        public static string Line(string channel, string action, string data = "", string processing = "")
        {
            return "command".PadRight(30) + channel.PadRight(10) + action.PadRight(20) + processing.PadRight(40) + data;
        }

        /// <summary>Writes a command file beside FilesPath and moves it in, as a host program does.</summary>
        public string Send(params string[] lines)
        {
            string temp = Path.Combine(Dir, "command.tmp");
            File.WriteAllLines(temp, lines);
            string file = Path.Combine(Files, string.Format("out{0:D3}.txt", ++_outFiles));
            File.Move(temp, file);
            return file;
        }

        public List<InLine> InLines()
        {
            var lines = new List<InLine>();
            foreach (string file in Directory.GetFiles(Files, "in*").OrderBy(f => f))
                foreach (string line in File.ReadAllLines(file))
                    if (line.Length < 100 || !char.IsDigit(line[0]))
                        lines.Last().Data += "\n" + line; // data that held a line break
                    else
                        lines.Add(new InLine
                        {
                            Number = int.Parse(line.Substring(0, 9)),
                            Channel = line.Substring(30, 10).Trim(),
                            Action = line.Substring(40, 10).Trim(),
                            Data = line.Substring(100),
                        });
            return lines;
        }

        /// <summary>Waits for an in-file line of this channel and action whose data holds the text.</summary>
        public InLine WaitFor(string channel, string action, string text = "", int timeoutMs = 20000)
        {
            InLine found = null;
            Programs.Eventually(() => (found = InLines().FirstOrDefault(l =>
                l.Channel == channel && l.Action == action && l.Data.Contains(text))) != null, timeoutMs);
            if (found == null)
                throw new Exception(string.Format("No '{0}' line for channel '{1}' with '{2}'. In-files:\n{3}",
                    action, channel, text, string.Join("\n", InLines().Select(l => l.Channel + " " + l.Action + " " + l.Data))));
            return found;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
