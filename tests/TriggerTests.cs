/*
 * Runs Trigger.exe and checks only its exit code. It is run against either a live service started
 * by ServiceHost with id abc, or a fake responder on loopback port 60000. The fake responder sends
 * back a fixed text, so wrong senders and mismatched ids can be produced on purpose.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Trigger.exe and the service's answers on UDP port 60000.</summary>
    public class TriggerTests
    {
        static readonly string Exe = Programs.Exe("Trigger", "Trigger.exe");

        static int Trigger(string id)
        {
            string output;
            // The printed output is discarded and only the process exit code is returned.
            return Programs.Mono(Exe, id, out output);
        }

        [Fact]
        public void TriggerTellsWhetherNewFilesWait()
        {
            using (var host = new ServiceHost().Start())
            {
                // Expected codes: 100 while the folder is empty, 101 once an in file waits, and 5
                // for an unknown id. It is 5 again after the host is disposed and nothing answers.
                Assert.Equal(100, Trigger("abc"));
                File.WriteAllText(Path.Combine(host.Files, "in000001.txt"), "x");
                Assert.Equal(101, Trigger("abc"));
                Assert.Equal(5, Trigger("zzz"));
            }
            Assert.Equal(5, Trigger("abc"));
        }

        [Fact]
        public void ServiceAnswersOnlyItsTwoQueries()
        {
            using (new ServiceHost().Start())
            {
                Assert.Equal("SatinInterface|HereIAm|abc", Programs.AskService("SatinInterface|EveryoneRevealYourself"));
                Assert.Equal("SatinInterface|StateReport|abc|NoNewFiles", Programs.AskService("SatinInterface|ReportState|abc"));
                // A fourth field and a lower-case prefix both go unanswered, so the service
                // matches queries exactly and case-sensitively.
                Assert.Null(Programs.AskService("SatinInterface|ReportState|abc|x"));
                Assert.Null(Programs.AskService("satininterface|EveryoneRevealYourself"));
            }
        }

        /// <summary>Answers Trigger's request from port 60000 or, with replyFromOtherPort, from another one.</summary>
        static int TriggerAgainst(string reply, bool replyFromOtherPort = false)
        {
            // Port 60000 must be free, so no ServiceHost runs during these calls. Both sockets are
            // bound before Trigger starts, so its request is queued even if the thread has not
            // reached Receive yet.
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 60000)))
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var responder = new Thread(() =>
                {
                    IPEndPoint from = null;
                    server.Receive(ref from);
                    byte[] data = Encoding.ASCII.GetBytes(reply);
                    (replyFromOtherPort ? other : server).Send(data, data.Length, from);
                });
                responder.Start();
                int code = Trigger("abc");
                // Joining before the using block ends keeps the sockets open until the reply has
                // been sent.
                responder.Join();
                return code;
            }
        }

        [Fact]
        public void TriggerChecksTheReply()
        {
            // Code 6 follows a correct reply sent from another port, and code 7 follows a reply
            // from port 60000 that names a different id.
            Assert.Equal(6, TriggerAgainst("SatinInterface|StateReport|abc|NewFiles", true));
            Assert.Equal(7, TriggerAgainst("SatinInterface|StateReport|xyz|NewFiles"));
        }
    }
}
