/*
 * Drives the Plain and Basic framers directly, without a channel. Each framer gets a send callback
 * that records outgoing byte arrays in _sent and a receive callback that records delivered
 * messages in _received. Tests pass byte buffers with an explicit count and compare both lists, so
 * bytes past the count must be ignored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Service.Channels.Types.Protocols;
using Xunit;

namespace Tests
{
    /// <summary>The framing rules that the IP and serial channels send and receive through.</summary>
    public class ProtocolTests
    {
        readonly List<byte[]> _sent = new List<byte[]>();
        readonly List<string> _received = new List<string>();

        static byte[] Bytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void PlainSplitsAtCrLfAndEtxAndCutsAt200()
        {
            var plain = new Plain(_sent.Add, _received.Add);
            // The 9 bytes give "AB" at CR LF and "CD" at ETX, with the NUL dropped; "E" stays
            // pending.
            plain.Receive(Bytes("AB\r\nC\0D\u0003E"), 9);
            Assert.Equal(new[] { "AB", "CD" }, _received);
            // Only the first 450 bytes count: the pending "E" plus 199 x make a 200-character
            // message, then 200 x follow, leaving 51 x held back.
            plain.Receive(Bytes(new string('x', 450) + "unused"), 450);
            Assert.Equal(new[] { "AB", "CD", "E" + new string('x', 199), new string('x', 200) }, _received);
            // Close delivers the held-back remainder.
            plain.Close();
            Assert.Equal(new string('x', 51), _received.Last());

            // Send passes the bytes through unchanged in one callback.
            plain.Send(Bytes("raw"));
            Assert.Equal("raw", Encoding.ASCII.GetString(_sent.Single()));
        }

        [Fact]
        public void BasicFramesWithStxEtxAndLrc()
        {
            new Basic(_sent.Add, _received.Add).Send(Bytes("AB"));
            // There are three separate sends: STX, the data with ETX, and a check byte equal to
            // the XOR of the data and ETX: 0x41^0x42 is 0x03, and ^0x03 gives 0x00.
            Assert.Equal(new[] { new byte[] { 0x02 }, new byte[] { 0x41, 0x42, 0x03 }, new byte[] { 0x41 ^ 0x42 ^ 0x03 } }, _sent);
        }

        [Fact]
        public void BasicDeliversEachFrameAndAnswersAck()
        {
            var basic = new Basic(_sent.Add, _received.Add);
            // The 0x41 before STX is ignored, and the ACK and NUL inside the frame don't end it,
            // so nothing is delivered yet.
            basic.Receive(new byte[] { 0x41, 0x02, 0x48, 0x06, 0x00, 0x49 }, 6);
            Assert.Empty(_received);
            // A count of 5 leaves out 0x7F; ETX closes the frame, and 0x02, equal to
            // 0x48^0x49^0x03, is taken as its check byte rather than a new STX, so 0x4A and ETX
            // fall outside any frame.
            basic.Receive(new byte[] { 0x15, 0x03, 0x02, 0x4A, 0x03, 0x7F }, 5);
            Assert.Equal(new[] { "HI" }, _received);
            // Each delivered frame is answered with one ACK byte.
            Assert.Equal(new[] { new byte[] { 0x06 } }, _sent);
            basic.Receive(new byte[] { 0x02, 0x4B, 0x03, 0x4B }, 4);
            Assert.Equal(new[] { "HI", "K" }, _received);
            Assert.Equal(2, _sent.Count);
            // A check byte that equals ACK is still the check byte.
            basic.Receive(new byte[] { 0x02, 0x41, 0x44, 0x03, 0x06, 0x02, 0x4C, 0x03, 0x4F }, 9);
            Assert.Equal(new[] { "HI", "K", "AD", "L" }, _received);
        }
    }
}
