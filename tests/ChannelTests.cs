/*
 * Tests that drive a running service through command files: each test starts its own ServiceHost,
 * builds lines with Line, sends them with host.Send, and then checks the outcome. The outcome is
 * read from the service's reply lines (WaitFor, InLines), its Log text, or the files under
 * host.Files. Peers are real loopback UDP and TCP sockets, on ports from FreePort or bound to port
 * 0. The helpers at the top give every socket wait a 10-second limit, so a reply that never comes
 * fails the test instead of hanging it. Disposing the host at the end of each using block shuts
 * that service down before the next test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Tests.ServiceHost;

namespace Tests
{
    /// <summary>Command files that configure channels, ask their status, send and receive on them.</summary>
    public class ChannelTests
    {
        /// <summary>
        /// Returns null when the channel has no file under Config, which lets a test assert that
        /// closing a channel deleted its saved configuration.
        /// </summary>
        static string ConfFile(ServiceHost host, string channel)
        {
            string file = Path.Combine(host.Files, "Config", "channel-" + channel + ".txt");
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        static string Receive(UdpClient socket)
        {
            // With this timeout, Receive throws SocketException after 10 seconds of silence,
            // failing the test; the sender endpoint written to from is not checked.
            socket.Client.ReceiveTimeout = 10000;
            IPEndPoint from = null;
            return Encoding.ASCII.GetString(socket.Receive(ref from));
        }

        static TcpClient Accept(TcpListener listener)
        {
            // The accept runs as a task so the wait can be bounded; after a successful Wait,
            // Result returns at once.
            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "no connection came");
            return accept.Result;
        }

        static string Read(TcpClient client, int count)
        {
            var buffer = new byte[count];
            client.GetStream().ReadTimeout = 10000;
            // Read may return fewer bytes than asked, so the loop keeps reading at the offset
            // reached until count bytes have arrived, each call limited by the 10-second
            // ReadTimeout.
            int read = 0;
            while (read < count)
                read += client.GetStream().Read(buffer, read, count - read);
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void ConfigSavesEachChannelTypeAndClosedDeletesIt()
        {
            using (var host = new ServiceHost().Start())
            {
                string port = Programs.FreePort().ToString();
                // Every IP channel shares one free port, which works because TCP and UDP ports are
                // separate and the UDP and TCP clients only send to it. The unknown type telepathy
                // comes last, so its error means all nine lines were processed.
                host.Send(
                    Line("ser", "config", "type=serial|port=/dev/ttyS77"),
                    Line("tc", "config", "type=tcp client|address=127.0.0.1|port=" + port),
                    Line("ts", "config", "type=tcp server|port=" + port),
                    Line("uc", "config", "type=udp client|address=127.0.0.1|port=" + port),
                    Line("us", "config", "type=udp server|port=" + port),
                    Line("fc", "config", "type=ftp client|address=127.0.0.1|port=2121"),
                    Line("ws", "config", "type=wsdl"),
                    Line("no", "config", "type=none"),
                    Line("xx", "config", "type=telepathy"));
                host.WaitFor("xx", "error", "telepathy: unknown channel type");
                // Each entry is name:expected type; xx expects none, so a channel with an unknown
                // type is still saved, as type none.
                foreach (var channel in new[] { "ser:serial", "tc:tcp client", "ts:tcp server", "uc:udp client", "us:udp server", "fc:ftp client", "ws:wsdl", "no:none", "xx:none" })
                {
                    string[] parts = channel.Split(':');
                    Assert.Contains("<Channel name=\"" + parts[0] + "\">", ConfFile(host, parts[0]));
                    Assert.Contains("<type>" + parts[1] + "</type>", ConfFile(host, parts[0]));
                }
                Assert.Contains("<port>" + port + "</port>", ConfFile(host, "us"));

                // Closing ts must release the port, because t2 opens a TCP server on it. Asking
                // the status of the closed us gets the service-wide reply on the empty channel.
                // The count of 8 is the nine channels minus the two closed plus t2.
                host.Send(Line("us", "config", "type=closed"), Line("ts", "config", "type=closed"),
                    Line("t2", "config", "type=tcp server|port=" + port), Line("us", "status"));
                host.WaitFor("", "status", "Satin Interface service is active. 8 opened channels");
                Assert.Null(ConfFile(host, "us"));
                // The 6 bytes are again plus a carriage return, which ends the line, so the
                // received data is again with no terminator.
                using (var client = new TcpClient("127.0.0.1", int.Parse(port)))
                    client.GetStream().Write(Encoding.ASCII.GetBytes("again\r"), 0, 6);
                host.WaitFor("t2", "received", "again");
            }
        }

        [Fact]
        public void StatusDescribesTheChannelOrTheService()
        {
            using (var host = new ServiceHost().Start())
            {
                string port = Programs.FreePort().ToString();
                host.Send(
                    Line("us", "config", "type=udp server|port=" + port),
                    Line("us", "status"),
                    Line("fc", "config", "type=ftp client|address=127.0.0.1"),
                    Line("fc", "file tx", "local=/nonexistent/file.txt|remote=file.txt"),
                    Line("zz", "transmit", "x", "cr"),
                    Line("", "status"),
                    Line("zz", "status"));
                // A UDP server given no protocol reports protocol = plain, and the fields appear
                // in alphabetical order.
                Assert.Equal("| port = " + port + " | protocol = plain | type = udp server |", host.WaitFor("us", "status").Data);
                host.WaitFor("fc", "report", "file doesn't exist | /nonexistent/file.txt");
                host.WaitFor("zz", "error", "Attempt to transmit on unknown channel: zz");
                string service = "Satin Interface service is active. 2 opened channels; 2 errors; 1 reports";
                // Both the empty-channel status and the status of the unknown zz produce this same
                // service line, so Eventually polls until exactly two such lines exist.
                Assert.True(Programs.Eventually(() => host.InLines().Count(l => l.Channel == "" && l.Action == "status" && l.Data == service) == 2));
            }
        }

        [Fact]
        public void TransmitSendsOnUdpAndTcpClients()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var host = new ServiceHost().Start())
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                // The fourth field picks the terminator: cr appends a carriage return and cr/lf a
                // carriage return and a line feed, giving 9 + 2 = 11 bytes for the TCP read.
                host.Send(
                    Line("uc", "config", "type=udp client|address=127.0.0.1|port=" + ((IPEndPoint)udp.Client.LocalEndPoint).Port),
                    Line("uc", "transmit", "hello udp", "cr"),
                    Line("tc", "config", "type=tcp client|address=127.0.0.1|port=" + ((IPEndPoint)tcp.LocalEndpoint).Port),
                    Line("tc", "transmit", "hello tcp", "cr/lf"));
                Assert.Equal("hello udp\r", Receive(udp));
                using (var client = Accept(tcp))
                    Assert.Equal("hello tcp\r\n", Read(client, 11));
                tcp.Stop();
            }
        }

        [Fact]
        public void ProcessingChoosesTheTerminator()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var host = new ServiceHost().Start())
            {
                // LF is matched regardless of case and appends a line feed. No processing value
                // sends the text alone, and the unknown crlf also sends it bare but reports an
                // error on the empty channel.
                host.Send(
                    Line("uc", "config", "type=udp client|address=127.0.0.1|port=" + ((IPEndPoint)udp.Client.LocalEndPoint).Port),
                    Line("uc", "transmit", "a", "LF"),
                    Line("uc", "transmit", "b"),
                    Line("uc", "transmit", "d", "crlf"));
                // The three datagrams are expected back in the order they were sent.
                Assert.Equal("a\n", Receive(udp));
                Assert.Equal("b", Receive(udp));
                Assert.Equal("d", Receive(udp));
                host.WaitFor("", "error", "crlf: unknown 'processing' value");
            }
        }

        [Fact]
        public void TransmitIsRefusedWhereItCannotSend()
        {
            using (var host = new ServiceHost().Start())
            {
                string port = Programs.FreePort().ToString();
                // One line per refusal: a TCP or UDP server, a UDP client with no address, a
                // channel configured without a type, and a channel never configured.
                host.Send(
                    Line("ts", "config", "type=tcp server|port=" + port),
                    Line("ts", "transmit", "x", "cr"),
                    Line("us", "config", "type=udp server|port=" + port),
                    Line("us", "transmit", "x", "cr"),
                    Line("uc", "config", "type=udp client"),
                    Line("uc", "transmit", "x", "cr"),
                    Line("nt", "config", "speed=9600"),
                    Line("nt", "transmit", "x", "cr"),
                    Line("zz", "transmit", "x", "cr"));
                host.WaitFor("ts", "error", "Attempt to transmit on TCP server ts");
                host.WaitFor("us", "error", "Attempt to transmit on UDP server us");
                host.WaitFor("uc", "error", "Channel uc: attempt to transmit on unconfigured UDP client");
                host.WaitFor("nt", "error", "Transmitting data to channel, which has no type. Channel nt");
                host.WaitFor("zz", "error", "Attempt to transmit on unknown channel: zz");
            }
        }

        [Fact]
        public void ReceivedBytesBecomeLinesOnEveryIpType()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var host = new ServiceHost().Start())
            {
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                int serverPort = Programs.FreePort();
                host.Send(
                    Line("us", "config", "type=udp server|port=" + serverPort),
                    Line("ts", "config", "type=tcp server|port=" + serverPort),
                    Line("tc", "config", "type=tcp client|address=127.0.0.1|port=" + ((IPEndPoint)tcp.LocalEndpoint).Port),
                    Line("uc", "config", "type=udp client|address=127.0.0.1|port=" + ((IPEndPoint)peer.Client.LocalEndPoint).Port),
                    Line("uc", "transmit", "ping"));

                // The UDP client sends ping first so the peer can learn its source endpoint from
                // Receive; the reply goes back to exactly that endpoint.
                IPEndPoint client = null;
                peer.Client.ReceiveTimeout = 10000;
                peer.Receive(ref client);
                peer.Send(Encoding.ASCII.GetBytes("pong\r"), 5, client);
                host.WaitFor("uc", "received", "pong");

                // The TCP client connects on its own after configuration, so accepting here is
                // enough to reach it.
                using (var connection = Accept(tcp))
                    connection.GetStream().Write(Encoding.ASCII.GetBytes("reply\n"), 0, 6);
                host.WaitFor("tc", "received", "reply");

                // One datagram with two terminators becomes two received lines, one and two.
                byte[] datagram = Encoding.ASCII.GetBytes("one\rtwo\n");
                peer.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, serverPort));
                host.WaitFor("us", "received", "two");

                using (var connection = new TcpClient("127.0.0.1", serverPort))
                {
                    // The bytes include an 0x03 character, which also ends a line (abc, def), and
                    // the CR LF pair yields no empty line. The 250 x characters are delivered as a
                    // line of 200 followed by one of 50.
                    byte[] data = Encoding.ASCII.GetBytes("abc\u0003def\r\n" + new string('x', 250) + "\n");
                    connection.GetStream().Write(data, 0, data.Length);
                }
                host.WaitFor("ts", "received", new string('x', 50));
                var received = host.InLines().Where(l => l.Action == "received").Select(l => l.Channel + ":" + l.Data).ToList();
                // Comparing the whole list also proves the arrival order across channels and that
                // no extra received lines appeared.
                Assert.Equal(new[] { "uc:pong", "tc:reply", "us:one", "us:two", "ts:abc", "ts:def", "ts:" + new string('x', 200), "ts:" + new string('x', 50) }, received);
                tcp.Stop();
            }
        }

        [Fact]
        public void SerialSettingsAreParsedAndMonosOpenErrorIsReported()
        {
            using (var host = new ServiceHost().Start())
            {
                host.Send(
                    Line("ser", "config", "type=serial|port=/dev/ttyS77|speed=fast|parity=E|databits=7|stopbits=3|protocol=basic"),
                    Line("ser", "status"),
                    Line("ser", "transmit", "x", "cr"),
                    Line("sp", "config", "type=serial|protocol=morse"),
                    Line("sp", "config", "type=closed"),
                    Line("", "status"));
                // Invalid settings are reported as errors, yet the status below still shows them
                // as given, with parity lowercased.
                host.WaitFor("ser", "error", "fast: speed (baud rate) value is not a number");
                host.WaitFor("ser", "error", "3: unrecognized stop bits value");
                string status = host.WaitFor("ser", "status").Data;
                Assert.StartsWith("| port = /dev/ttyS77 | speed = fast | parity = e | databits = 7 | stopbits = 3 | protocol = basic | status = ", status);
                // /dev/ttyS77 cannot be opened, so the port must not be reported open and the
                // transmit fails with a write error.
                Assert.DoesNotContain("status = open", status);
                host.WaitFor("ser", "error", "Error writing to channel ser, serial port /dev/ttyS77");
                host.WaitFor("sp", "error", "No port name in channel sp");
                host.WaitFor("sp", "error", "morse: unrecognized protocol name");
                host.WaitFor("", "status");
                // Closing sp, a serial channel that never had a port, must not surface a
                // NullReferenceException in any reply line.
                Assert.DoesNotContain(host.InLines(), l => l.Data.Contains("NullReferenceException"));
            }
        }

        [Fact]
        public void CommandFilesOutsideTheLimitsAreNotRun()
        {
            using (var host = new ServiceHost().Start())
            {
                // Send returns the path of the file it wrote; 100 KB of padding makes the file too
                // large, so it goes straight to Archive without running.
                string big = host.Send(Line("", "status"), new string('x', 102400));
                host.WaitFor("", "error", "has unnacceptable size");
                Assert.True(File.Exists(Path.Combine(host.Files, "Archive", Path.GetFileName(big))));

                // A file of 101 lines is skipped and left in InProgress.
                string longFile = host.Send(Enumerable.Repeat(Line("", "status"), 101).ToArray());
                host.WaitFor("", "error", "file has more than 100 lines. Skipping the file");
                Assert.True(File.Exists(Path.Combine(host.Files, "InProgress", Path.GetFileName(longFile))));

                // Unknown actions and malformed parameters are reported per line while the rest of
                // the file still runs.
                string done = host.Send(Line("ch", "dance"), Line("ch", "config", "type=udp client|novalue"), Line("", "status"));
                host.WaitFor("", "error", "dance: unknown action in 'out' file");
                host.WaitFor("", "error", "novalue: parameter not in format <name>=<value>");
                host.WaitFor("", "status");
                // Exactly one status line in the whole test shows that neither rejected file ran
                // its status command.
                Assert.Single(host.InLines(), l => l.Action == "status");
                Assert.True(Programs.Eventually(() => File.Exists(Path.Combine(host.Files, "Archive", Path.GetFileName(done)))));
            }
        }

        [Fact]
        public void RestartRestoresChannelsQueuedFilesAndNumbering()
        {
            string port = Programs.FreePort().ToString();
            using (var host = new ServiceHost().Start())
            {
                // Waiting for the status reply ensures the config was processed before the host
                // stops.
                host.Send(Line("us", "config", "type=udp server|port=" + port), Line("", "status"));
                host.WaitFor("", "status");
                host.Stop();
                // A file dropped into InProgress while stopped is run on restart and then removed.
                string queued = Path.Combine(host.Files, "InProgress", "out900.txt");
                File.WriteAllLines(queued, new[] { Line("us", "status") });

                host.Start();
                host.WaitFor("us", "status", "type = udp server");
                Assert.False(File.Exists(queued));
                using (var peer = new UdpClient())
                    peer.Send(Encoding.ASCII.GetBytes("back\r"), 5, new IPEndPoint(IPAddress.Loopback, int.Parse(port)));
                host.WaitFor("us", "received", "back");
                // Numbering continues across the restart: the first status is 1, the queued status
                // is 2 and the received back is 3. The three in files match those three lines.
                Assert.Equal(new[] { 1, 2, 3 }, host.InLines().Select(l => l.Number));
                Assert.Equal(3, Directory.GetFiles(host.Files, "in*").Length);
            }
        }

        [Fact]
        public void TcpClientReconnectsAfterAFailedConnectAndADrop()
        {
            // TcpReconnectInterval=2 is passed to the host so that reconnect attempts come
            // quickly.
            using (var host = new ServiceHost("TcpReconnectInterval=2").Start())
            {
                int port = Programs.FreePort();
                host.Send(Line("tc", "config", "type=tcp client|address=127.0.0.1|port=" + port));
                // Nothing listens on the port yet, so the first connect fails and is logged before
                // the listener starts.
                Assert.True(Programs.Eventually(() => host.Log.Contains("could not connect to 127.0.0.1:" + port)));
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                // Two accepts show that the client connects once the listener appears and connects
                // again after the peer closes.
                Accept(listener).Close();
                Accept(listener).Close();
                listener.Stop();

                // A client that connected at once, whose peer resets each connection.
                var resetting = new TcpListener(IPAddress.Loopback, 0);
                resetting.Start();
                host.Send(Line("t2", "config", "type=tcp client|address=127.0.0.1|port=" + ((IPEndPoint)resetting.LocalEndpoint).Port));
                for (int i = 0; i < 2; i++)
                {
                    var connection = Accept(resetting);
                    Thread.Sleep(500); // until the client waits for data
                    // A zero linger time makes Close reset the connection rather than end it
                    // gracefully, testing the reset path.
                    connection.Client.LingerState = new LingerOption(true, 0);
                    connection.Client.Close();
                }
                Accept(resetting).Close();
                resetting.Stop();
            }
        }

        [Fact]
        public void AClosedOrRetypedTcpClientOpensNoNewConnection()
        {
            using (var host = new ServiceHost("TcpReconnectInterval=2").Start())
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                string tcp = "type=tcp client|address=127.0.0.1|port=" + ((IPEndPoint)listener.LocalEndpoint).Port;
                host.Send(Line("t1", "config", tcp), Line("t2", "config", tcp));
                using (Accept(listener))
                using (Accept(listener))
                {
                    host.Send(Line("t1", "config", "type=closed"), Line("t2", "config", "type=udp client|address=127.0.0.1|port=" + Programs.FreePort()));
                    // Eight seconds covers four reconnect intervals of 2 seconds, so any new
                    // connection would be pending by then.
                    Thread.Sleep(8000);
                    Assert.False(listener.Pending(), "a closed tcp client connected again");
                }
                listener.Stop();
                // Changing a TCP client to another type closes its connection, which the log
                // records.
                Assert.Contains("Channel t2: closing TCP client", host.Log);
            }
        }

        [Fact]
        public void TcpClientDropsAndReopensTheConnectionEveryDropMinutes()
        {
            using (var host = new ServiceHost().Start())
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // drop=1 asks the client to close and reopen its connection every minute.
                host.Send(Line("tc", "config", "type=tcp client|address=127.0.0.1|port=" + ((IPEndPoint)listener.LocalEndpoint).Port + "|drop=1"));
                using (var first = Accept(listener))
                {
                    // The 70-second timeout leaves ten seconds of slack over the one-minute drop;
                    // a Read returning 0 means the client closed its end.
                    first.GetStream().ReadTimeout = 70000;
                    Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
                }
                // A second connection must follow the drop within Accept's 10-second limit.
                Accept(listener).Close();
                listener.Stop();
                Assert.Contains("tc: drop interval elapsed; closing", host.Log);
            }
        }
    }
}
