/*
 * Starts services with chosen Service.ini lines and checks what they log and where. Each test
 * reads error lines from the in-files through WaitFor, and reads the log files or event-log folder
 * the service writes. It polls with Eventually until the text appears or the wait ends.
 */
using System.IO;
using System.Linq;
using Xunit;
using static Tests.ServiceHost;

namespace Tests
{
    /// <summary>The ini file's logging settings and its read errors.</summary>
    public class LoggingTests
    {
        [Fact]
        public void BadIniLinesAreLoggedAndTheOtherSettingsKept()
        {
            using (var host = new ServiceHost("ID=abc", "ID=def", "this line is bad", "LogTo=File", "LogLevel=Everything", "LogFile=own.log").Start())
            {
                // The answer carries abc, so the first ID is kept and the duplicate is only
                // reported.
                Assert.Equal("SatinInterface|HereIAm|abc", Programs.AskService("SatinInterface|EveryoneRevealYourself"));
                host.WaitFor("", "error", "line 3: parameter ID is already defined");
                host.WaitFor("", "error", "line 4 is not in <name>=<value> pattern (this line is bad)");
                // The log settings below the bad lines take effect too.
                string ownLog = Path.Combine(host.Dir, "own.log");
                Assert.True(Programs.Eventually(() => File.Exists(ownLog) && File.ReadAllText(ownLog).Contains("Service started successfully")));
                Assert.Contains("parameter ID is already defined", File.ReadAllText(ownLog));
                Assert.Contains("line 4 is not in <name>=<value> pattern", File.ReadAllText(ownLog));
                // LogFile redirects the log, so the default log file under Files must stay absent.
                Assert.False(File.Exists(host.LogFile));
            }
        }

        [Fact]
        public void LogLevelChoosesWhatIsWritten()
        {
            using (var host = new ServiceHost("LogLevel=Errors").Start())
            {
                // Channel zz is never configured, so this transmit yields an error line.
                host.Send(Line("zz", "transmit", "x", "cr"));
                host.WaitFor("zz", "error");
                Assert.True(Programs.Eventually(() => host.Log.Contains("ERROR   | ")));
                Assert.Contains("Service started successfully", host.Log);
                // At level Errors the startup message is still written, but the notice for a new
                // out file is not.
                Assert.DoesNotContain("New 'out' file", host.Log);
            }
            using (var host = new ServiceHost("LogLevel=Nothing").Start())
            {
                // The status line follows the failing transmit in the same file, so waiting for
                // its answer gives the earlier line time to be handled before the checks.
                host.Send(Line("zz", "transmit", "x", "cr"), Line("", "status"));
                host.WaitFor("", "status");
                Assert.DoesNotContain(host.InLines(), l => l.Action == "error");
                // At level Nothing there are neither error lines in the in-files nor any log text.
                Assert.Equal(string.Empty, host.Log);
            }
        }

        [Fact]
        public void LogToAndLogFileChooseTheTargets()
        {
            var host = new ServiceHost("LogTo=EventLog|File|Pager", "LogFile=own.log");
            string events = Path.Combine(host.Dir, "events");
            // Start passes Env to mono-service, so it must be set before Start; Mono's local event
            // log type writes its entries as files under this folder.
            host.Env["MONO_EVENTLOG_TYPE"] = "local:" + events;
            using (host.Start())
            {
                // The unknown target is reported and skipped, while the File and EventLog targets
                // still receive the startup message.
                host.WaitFor("", "error", "Pager: unknown log target in LogTo ini file's parameter, ignored");
                Assert.True(Programs.Eventually(() => File.Exists(Path.Combine(host.Dir, "own.log")) &&
                    File.ReadAllText(Path.Combine(host.Dir, "own.log")).Contains("Service started successfully")));
                Assert.True(Programs.Eventually(() => Directory.Exists(events) &&
                    Directory.GetFiles(events, "*", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("Service started successfully"))));
                Assert.False(File.Exists(host.LogFile));
            }
            // When no valid target remains, the service reports this and falls back to its default
            // target.
            using (var fallback = new ServiceHost("LogTo=Pager").Start())
                fallback.WaitFor("", "error", "No log targets set in log file, logging to default target: system even log");
        }
    }
}
