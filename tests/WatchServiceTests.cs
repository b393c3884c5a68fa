/*
 * Tests WatchService.exe and its ServiceManager class against service records kept as text files
 * in a temporary folder that SATIN_SCM_DIR points to. Each record file is named after its service
 * and holds key=value lines. AddRecord sets up a state and Record reads back what the program
 * wrote. The executable's log is shared by all tests, so each instance notes its length first and
 * NewLog returns only text appended after that. Child processes get the variable through _env. The
 * last two tests set it on the current process before calling ServiceManager directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WatchService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WatchService against the service manager stand-in, whose records live in a folder of the
    /// test's own (SATIN_SCM_DIR).
    /// </summary>
    public class WatchServiceTests
    {
        static readonly string Exe = Programs.Exe("WatchService", "WatchService.exe");
        static readonly string LogFile = Path.Combine(Path.GetDirectoryName(Exe), "SatinLog.txt");
        readonly string _records = Programs.TempDir();
        readonly Dictionary<string, string> _env = new Dictionary<string, string>();
        /// <summary>
        /// A missing log counts as length 0, so NewLog then reads the whole file.
        /// </summary>
        readonly long _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        public WatchServiceTests()
        {
            _env["SATIN_SCM_DIR"] = _records;
        }

        string NewLog()
        {
            using (var reader = new StreamReader(LogFile))
            {
                // The seek skips text written before this test, which holds as long as the log
                // only grows.
                reader.BaseStream.Seek(_logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        string Record(string name)
        {
            string file = Path.Combine(_records, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        void AddRecord(string name, string state, int start = 2)
        {
            // For example, AddRecord("Satin Interface", "Stopped") writes name=Satin Interface,
            // state=Stopped and start=2, each on its own line.
            File.WriteAllText(Path.Combine(_records, name), string.Format("name={0}\nstate={1}\nstart={2}\n", name, state, start));
        }

        string RunConsoleCheck()
        {
            // The run counts as finished once this test's log part shows the Satin Common version
            // line. The result of Eventually is not asserted here.
            return Programs.InTerminal(Exe, null, _env, () => Programs.Eventually(() => File.Exists(LogFile) && NewLog().Contains("Satin Common V")));
        }

        [Fact]
        public void ConsoleCheckStartsTheStoppedInterfaceOnce()
        {
            AddRecord("Satin Interface", "Stopped");
            RunConsoleCheck();
            string log = NewLog();
            Assert.Contains("WatchService V1.0.0.0", log);
            Assert.Contains("Satin Common V1.0.0.0", log);
            Assert.Contains("Satin Interface Status = Stopped", log);
            Assert.Contains("Starting 'Satin Interface'", log);
            Assert.Contains("state=Running", Record("Satin Interface"));

            // On the second run the record is already Running, so the new log, which covers both
            // runs, must contain the start message exactly once.
            RunConsoleCheck();
            Assert.Equal(1, NewLog().Split(new[] { "Starting 'Satin Interface'" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void ConsoleCheckWithoutTheInterfaceLogsTheStartError()
        {
            RunConsoleCheck();
            string log = NewLog();
            Assert.Contains("Satin Interface Status = Not Installed", log);
            Assert.Contains("Error Starting Service: ", log);
        }

        [Fact]
        public void InstallRegistersAndStartsItAndDeleteRemovesIt()
        {
            string output;
            Programs.Mono(Exe, "-i", out output, null, _env);
            Assert.Contains("Service description updated successfully.", output);
            string record = Record("Satin Watch");
            Assert.Contains("state=Running", record);
            Assert.Contains("start=2", record);
            Assert.Contains("path=" + Exe, record);
            Assert.Contains("description=Watches Satin Interface Program", record);

            // Installing again, here with the long switch, finds Satin Watch already recorded and
            // only logs an error.
            Programs.Mono(Exe, "--install", out output, null, _env);
            Assert.Contains("Error Installing 'Satin Watch' ", NewLog());

            Programs.Mono(Exe, "-d", out output, null, _env);
            Assert.Null(Record("Satin Watch"));
            // Deleting a record that is already gone likewise only logs an error.
            Programs.Mono(Exe, "--delete", out output, null, _env);
            Assert.Contains("Error Uninstalling 'Satin Watch' ", NewLog());
        }

        [Fact]
        public void ServiceModeRestartsTheInterfaceWheneverItStops()
        {
            AddRecord("Satin Interface", "Stopped");
            string lockFile = Path.Combine(_records, "lock"), output;
            // mono-service keeps its lock file in the records folder. The finally block kills it
            // through that lock file even when an assertion fails.
            Programs.Run("mono-service", "-l:" + lockFile + " -d:" + _records + " " + Exe, out output, null, _env);
            try
            {
                Assert.True(Programs.Eventually(() => Record("Satin Interface").Contains("state=Running")));
                // Resetting the record to Stopped checks that restarts repeat rather than happen
                // once, so the second wait is longer.
                AddRecord("Satin Interface", "Stopped");
                Assert.True(Programs.Eventually(() => Record("Satin Interface").Contains("state=Running"), 15000));
            }
            finally
            {
                Programs.Kill(lockFile);
            }
        }

        [Theory]
        [InlineData("-x")]
        [InlineData("-c -i")]
        public void OtherArgumentsPrintTheUsage(string args)
        {
            string output;
            Programs.Mono(Exe, args, out output, null, _env);
            Assert.Contains("Watch Service", output);
            Assert.Contains("Available command line arguments:", output);
            Assert.Contains("WatchService V", NewLog());
        }

        [Fact]
        public void StartupTypeReadsBackWhatWasSet()
        {
            // ServiceManager runs inside this process, so the variable goes on the process
            // environment instead of _env.
            Environment.SetEnvironmentVariable("SATIN_SCM_DIR", _records);
            AddRecord("Satin Test", "Stopped", 3);
            // A record with start=3 reads back as Manual. The next two reads show the enum values
            // that were just written.
            Assert.Equal("Manual", ServiceManager.GetStartupType("Satin Test"));
            ServiceManager.ChangeStartupType("Satin Test", ServiceStartupType.SERVICE_DISABLED);
            Assert.Equal("Disabled", ServiceManager.GetStartupType("Satin Test"));
            ServiceManager.ChangeStartupType("Satin Test", ServiceStartupType.SERVICE_AUTO_START);
            Assert.Equal("Auto", ServiceManager.GetStartupType("Satin Test"));

            // An unknown service reads as Stopped, but changing its startup type throws a
            // Win32Exception with native code 1060.
            Assert.Equal("Stopped", ServiceManager.GetStartupType("No Such Service"));
            var error = Assert.Throws<System.ComponentModel.Win32Exception>(() =>
                ServiceManager.ChangeStartupType("No Such Service", ServiceStartupType.SERVICE_DISABLED));
            Assert.Equal(1060, error.NativeErrorCode);
        }

        [Fact]
        public void StartStopAndFailedCallsReleaseTheirHandles()
        {
            Environment.SetEnvironmentVariable("SATIN_SCM_DIR", _records);
            AddRecord("Satin Test", "Stopped");
            // More calls than the stand-in has handles.
            for (int i = 0; i < 70; i++)
            {
                ServiceManager.ServiceControl("Satin Test", "Start");
                ServiceManager.ServiceControl("Satin Test", "Stop");
                Assert.Equal(1060, Assert.Throws<System.ComponentModel.Win32Exception>(() =>
                    ServiceManager.ChangeStartupType("No Such Service", ServiceStartupType.SERVICE_DISABLED)).NativeErrorCode);
            }
            // Every round ends with Stop, so after the loop the record reads Stopped.
            Assert.Equal("Stopped", ServiceManager.GetServiceStatus("Satin Test"));
        }
    }
}
