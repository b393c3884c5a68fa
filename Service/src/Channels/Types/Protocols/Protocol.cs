/*
 * Framing layer between a channel's raw bytes and the text lines it reports. A Protocol holds two
 * callbacks: one sends bytes out and one delivers received text. Plain passes outgoing bytes
 * through unchanged. It turns incoming bytes into lines split on CR, LF or ETX and capped at 200
 * characters, and it buffers any unfinished tail until more data or Close arrives.
 */
using System;
using System.Text;

namespace Service.Channels.Types.Protocols
{
    internal abstract class Protocol
    {
        public delegate void SendProc(byte[] data);
        public delegate void ReceiveProc(string data);
        protected SendProc _send;
        protected ReceiveProc _receive;
        public Protocol(SendProc send, ReceiveProc receive)
        {
            _send = send;
            _receive = receive;
        }
        public abstract void Send(byte[] data);
        public abstract void Receive(byte[] data, int count);
        public abstract void Close();
    }

    internal class Plain : Protocol
    {
        private const int MaxLength = 200;

        private readonly char[] Separators = new char[] { '\r', '\n', '\x03' };

        private string _data = string.Empty;

        public Plain(SendProc send, ReceiveProc receive)
            : base(send, receive)
        {
        }

        public override void Send(byte[] data)
        {
            _send(data);
        }
        /// <summary>
        /// Zero bytes are dropped before decoding, and only the first count bytes of the buffer are
        /// read. The rest is decoded as ASCII, so bytes above 127 become question marks.
        /// </summary>
        public override void Receive(byte[] data, int count)
        {
            // cleanup nulls
            byte[] cleaned = new byte[count];
            int j = 0;
            for (int i = 0; i < count; i++)
                if (data[i] != 0)
                {
                    cleaned[j] = data[i];
                    j++;
                }
            _data += Encoding.ASCII.GetString(cleaned, 0, j);
            FlushDataNormally();
        }

        public override void Close()
        {
            FlushDataNormally();
            FlushAllTheRest();
        }

        /// <summary>
        /// Every fragment but the last ended with a separator and is delivered, while the last one
        /// becomes the new buffer. Receiving AB, CR, LF, CD delivers AB, skips the empty fragment
        /// between CR and LF, and keeps CD for later.
        /// </summary>
        private void FlushDataNormally()
        {
            string[] fragments = _data.Split(Separators);
            for (int i = 0; i < fragments.Length - 1; i++)
                FlushLineBySizePortions(fragments[i]);
            _data = FlushPortionsLongerThanMaxLength(fragments[fragments.Length - 1]);
        }

        private void FlushLineBySizePortions(string line)
        {
            line = FlushPortionsLongerThanMaxLength(line);
            if (line.Length > 0)
                FlushLine(line);
        }

        /// <summary>
        /// Cuts off 200-character pieces while more than 200 remain. A 450-character line delivers
        /// two pieces of 200 and returns the last 50, so the buffer never holds more than 200
        /// characters.
        /// </summary>
        private string FlushPortionsLongerThanMaxLength(string line)
        {
            while (line.Length > MaxLength)
            {
                FlushLine(line.Substring(0, MaxLength));
                line = line.Substring(MaxLength);
            }
            return line;
        }
        private void FlushLine(string line)
        {
            _receive(line);
        }
        /// <summary>
        /// Used only on Close, to deliver whatever unfinished text remains after the normal flush.
        /// </summary>
        private void FlushAllTheRest()
        {
            FlushLineBySizePortions(_data);
            _data = string.Empty;
        }
    }
}
