/*
 * Runs an FTP client channel of the service against a local FTP server that is started once for
 * the test class. FtpServer builds a temporary root with a read-only top folder, a writable up/
 * folder and a file to download. It starts the server in the foreground and waits until its port
 * accepts connections. xUnit shares that one instance across the tests of FtpTests and disposes it
 * after them. Each test starts its own ServiceHost, sends command lines for channel fc, and waits
 * for the report or error lines the service writes back to its in-files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static Tests.ServiceHost;

namespace Tests
{
    /// <summary>
    /// vsftpd on 127.0.0.1:2121 with anonymous login: its root holds remote.txt and a writable
    /// folder up/.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Shared with the tests, which read uploaded files straight from disk under this folder.
        /// </summary>
        public readonly string Root;
        readonly Process _process;

        public FtpServer()
        {
            string dir = Programs.TempDir();
            Root = Path.Combine(dir, "root");
            Directory.CreateDirectory(Path.Combine(Root, "up"));
            // An empty folder, handed to the server as secure_chroot_dir in the config below.
            Directory.CreateDirectory(Path.Combine(dir, "empty"));
            File.WriteAllText(Path.Combine(Root, "remote.txt"), "remote content");
            string output;
            // Mode 555 makes the root read-only, so uploads outside up/ fail, and
            // FailedFileTransfersAreReported relies on this for notwritable.txt; 777 on up/ lets
            // the anonymous user write sent.txt.
            Programs.Run("chmod", "555 " + Root, out output);
            Programs.Run("chmod", "777 " + Path.Combine(Root, "up"), out output);
            string conf = Path.Combine(dir, "vsftpd.conf");
            File.WriteAllLines(conf, new[] {
                "listen=YES", "listen_address=127.0.0.1", "listen_port=2121", "background=NO",
                "anonymous_enable=YES", "anon_root=" + Root, "no_anon_password=YES", "write_enable=YES",
                "anon_upload_enable=YES", "anon_other_write_enable=YES", "local_enable=NO",
                "pasv_address=127.0.0.1", "pasv_min_port=40000", "pasv_max_port=40100",
                "seccomp_sandbox=NO", "secure_chroot_dir=" + Path.Combine(dir, "empty") });
            // With background=NO the server stays in this process, so _process is the server
            // itself and Dispose can stop it.
            _process = Process.Start(new ProcessStartInfo("vsftpd", conf) { UseShellExecute = false });
            // The server counts as ready once a TCP connection to port 2121 succeeds; Eventually
            // gives up after its default 20 seconds, and the assertion then fails the fixture.
            Assert.True(Programs.Eventually(() =>
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", 2121).Close(); return true; }
                catch { return false; }
            }));
        }

        public void Dispose()
        {
            // Kill only if the process is still running, then wait for its exit in either case.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }

    public class FtpTests : IClassFixture<FtpServer>
    {
        readonly FtpServer _ftp;

        public FtpTests(FtpServer ftp)
        {
            _ftp = ftp;
        }

        [Fact]
        public void AnonymousFtpChannelSendsAndReceivesFiles()
        {
            // The first config line sets only type, address and port, with no user name; the
            // upload to up/sent.txt must still succeed, and the channel's settings must be saved
            // to Config/channel-fc.txt.
            using (var host = new ServiceHost().Start())
            {
                string local = Path.Combine(host.Dir, "local.txt"), received = Path.Combine(host.Dir, "received.txt");
                File.WriteAllText(local, "local content");
                host.Send(
                    Line("fc", "config", "type=ftp client|address=127.0.0.1|port=2121"),
                    Line("fc", "file tx", "local=\"" + local + "\"|remote=up/sent.txt"));
                host.WaitFor("fc", "report", "File successfully sent | " + local);
                Assert.Equal("local content", File.ReadAllText(Path.Combine(_ftp.Root, "up", "sent.txt")));
                Assert.True(File.Exists(Path.Combine(host.Files, "Config", "channel-fc.txt")));

                // The second config adds credentials to the same channel; the local path here is
                // given without quotes, unlike the tx line above.
                host.Send(
                    Line("fc", "config", "username=anonymous|password=eA=="),
                    Line("fc", "file rx", "local=" + received + "|remote=remote.txt"));
                // The data of the file rx line is the local path the file was stored at.
                Assert.Equal(received, host.WaitFor("fc", "file rx").Data);
                Assert.Equal("remote content", File.ReadAllText(received));
                // The saved channel config keeps the password exactly as it was given in the
                // command.
                Assert.Contains("<password>eA==</password>", File.ReadAllText(Path.Combine(host.Files, "Config", "channel-fc.txt")));
            }
        }

        [Fact]
        public void FailedFileTransfersAreReported()
        {
            using (var host = new ServiceHost().Start())
            {
                string local = Path.Combine(host.Dir, "local.txt");
                File.WriteAllText(local, "local content");
                // All four lines go into one command file: a tx with no remote name, one whose
                // local file is missing, and one that targets the read-only server root.
                host.Send(
                    Line("fc", "config", "type=ftp client|address=127.0.0.1|port=2121"),
                    Line("fc", "file tx", "local=" + local),
                    Line("fc", "file tx", "local=/nonexistent/file.txt|remote=up/x.txt"),
                    Line("fc", "file tx", "local=" + local + "|remote=notwritable.txt"));
                // WaitFor searches every in-file line on each try, so these waits check that each
                // line appears, not the order they appear in.
                host.WaitFor("fc", "error", "Channel fc: missing remote file name");
                host.WaitFor("fc", "report", "file doesn't exist | /nonexistent/file.txt");
                host.WaitFor("fc", "error", "attempt to transmit file /nonexistent/file.txt, which doesn't exist");
                // The upload to notwritable.txt fails at the server; the report carries the error
                // text and a retry count of 9.
                host.WaitFor("fc", "report", "FTP send failed | error = ");
                host.WaitFor("fc", "report", "| retries = 9 |");
            }
        }
    }
}
