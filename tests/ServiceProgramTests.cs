/*
 * Runs the service executable as its own process in each start mode and checks three things: what
 * it prints, what it writes to its log, and whether it still answers a UDP query afterwards. Each
 * test builds a fresh ServiceHost, so the executable, folder and log belong to that test alone.
 * Console mode runs inside Programs.InTerminal with a callback that waits for a reply. Service
 * mode runs inside a using block. The switch tests run the program once and read its printed text.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Service.exe's start modes and console switches.</summary>
    public class ServiceProgramTests
    {
        [Fact]
        public void ConsoleModeRunsTheServiceUntilQ()
        {
            var host = new ServiceHost();
            // The callback polls until the service answers with id abc. The output is checked only
            // after InTerminal returns, together with the stop lines in the log.
            string output = Programs.InTerminal(host.Exe, host.Dir, null, () =>
                Assert.True(Programs.Eventually(() => Programs.AskService("SatinInterface|EveryoneRevealYourself", 200) == "SatinInterface|HereIAm|abc")));
            Assert.Contains("Press Q to exit", output);
            Assert.Contains("Service started successfully", host.Log);
            Assert.Contains("Received Stop signal. Stopping service", host.Log);
            Assert.Contains("Stopping thread InFilesThread", host.Log);
            // A null answer here means nothing is listening any more once the console session is
            // over.
            Assert.Null(Programs.AskService("SatinInterface|EveryoneRevealYourself"));
        }

        [Fact]
        public void ServiceModeStartsAndStopsUnderTheHost()
        {
            var host = new ServiceHost();
            // Disposing the started host ends the service, so the stop message and the unanswered
            // query are checked after the block.
            using (host.Start())
                Assert.Contains("Service started successfully", host.Log);
            Assert.Contains("Received Stop signal. Stopping service", host.Log);
            Assert.Null(Programs.AskService("SatinInterface|EveryoneRevealYourself"));
        }

        [Fact]
        public void InstallAuthorizesTheProgramInTheFirewall()
        {
            var host = new ServiceHost();
            string output;
            Programs.Mono(host.Exe, "-i", out output, host.Dir);
            Assert.Contains("Service installed successfully", output);
            // The expected firewall line contains the full executable path, so host.Exe is joined
            // into it.
            Assert.Contains("Firewall: application 'Satin Interface' (" + host.Exe + ") authorized, enabled=True", output);
        }

        [Theory]
        [InlineData("-u", "Service is not installed")]
        [InlineData("--run", "Unable to run: service is not installed")]
        [InlineData("-s", "Unable to stop: service is not installed")]
        public void ServiceSwitchesSayWhenTheServiceIsNotInstalled(string args, string expected)
        {
            // Nothing is installed on a fresh host, so each switch passes the permission check and
            // then reports the missing installation.
            var host = new ServiceHost();
            string output;
            Programs.Mono(host.Exe, args, out output, host.Dir);
            Assert.Contains("Checking is current user has appropriate permissions....Ok", output);
            Assert.Contains(expected, output);
        }

        [Theory]
        [InlineData("-x")]
        [InlineData("-c -i")]
        public void OtherArgumentsPrintTheUsage(string args)
        {
            var host = new ServiceHost();
            string output;
            Programs.Mono(host.Exe, args, out output, host.Dir);
            Assert.Contains("Satin Interface Service", output);
            Assert.Contains("-c, --console   : runs the server in console mode", output);
            // No Files folder afterwards shows that printing the usage created no working folder.
            Assert.False(Directory.Exists(host.Files));
        }
    }
}
