/*
 * Frames outgoing payloads as STX, payload, ETX and an XOR check byte. Incoming bytes go through a
 * three-state parser that collects the bytes between STX and ETX. Each complete frame is handed to
 * the receive callback as an ASCII string and answered with ACK, and the byte after ETX is taken
 * as the check byte and skipped.
 */
using Service.Logging;
using System;
using System.Collections.Generic;
using System.Text;

namespace Service.Channels.Types.Protocols
{
	internal class Basic : Protocol
	{
		private enum State
		{
			NotStarted,
			GotStx,
			GotEtx,
		}

		private const byte Stx = 0x02;
		private const byte Etx = 0x03;
		private const byte Ack = 0x06;
		private const byte Nak = 0x15;

		private State _currentState = State.NotStarted;
		private List<byte> _incoming = new List<byte>();

		public Basic(SendProc send, ReceiveProc receive)
			: base(send, receive)
		{

		}

		/// <summary>
		/// The check byte covers the payload plus ETX but not STX: for payload 0x41 0x42 the body
		/// is 0x41 0x42 0x03, and the check is 0x41^0x42^0x03 = 0x00. STX, body and check byte go
		/// out as three separate send calls.
		/// </summary>
		public override void Send(byte[] data)
		{
            Log.Message(string.Format("Basic protocol handler: sending {0} bytes (payload)", data.Length));
			byte[] bytes = new byte[data.Length + 1];
			data.CopyTo(bytes, 0);
			bytes[data.Length] = Etx;
			SendOut(Stx);
			SendOut(bytes);
			SendOut(Lrc(bytes));
		}

        /// <summary>
        /// The parser state and the partial payload persist between calls, so a frame may span
        /// several Receive calls. ACK and NAK bytes are dropped in every state but after ETX, where
        /// the check byte is taken whatever its value, and zero bytes inside a frame are discarded.
        /// </summary>
        public override void Receive(byte[] data, int count)
        {
            Log.Message(string.Format("Basic protocol handler: received {0} bytes", count));
            _incoming.Capacity = _incoming.Count + count;
            for (int i = 0; i < count; i++)
            {
                byte currentByte = data[i];
                if ((currentByte == Ack || currentByte == Nak) && _currentState != State.GotEtx)
                    Log.Message("Basic protocol handler: ignoring ACK/NAK byte");
                else switch (_currentState)
                    {
                        case State.NotStarted:
                            if (currentByte == Stx)
                            {
                                Log.Message("Basic protocol handler: package start");
                                _currentState = State.GotStx;
                            }
                            break;
                        case State.GotStx:
                            if (currentByte == Etx)
                            {
                                Log.Message("Basic protocol handler: package end");
                                FlushIncoming();
                                SendOut(Ack);
                                _currentState = State.GotEtx;
                            }
                            else if (currentByte != 0)
                                _incoming.Add(currentByte);
                            break;
                        // After ETX exactly one more byte is consumed as the check byte, then the
                        // parser waits for the next STX.
                        case State.GotEtx:
                            Log.Message("Basic protocol handler: ignoring LRC byte");
                            _currentState = State.NotStarted;
                            break;

                    }
            }
        }

		private void FlushIncoming()
		{
			_receive(Encoding.ASCII.GetString(_incoming.ToArray()));
			_incoming.Clear();
		}

		/// <summary>
		/// Delivers any partly received payload even without ETX; with nothing buffered, the
		/// callback gets an empty string.
		/// </summary>
		public override void Close()
		{
			FlushIncoming();
		}

		private void SendOut(byte[] data)
		{
			_send(data);
		}

		private void SendOut(byte data)
		{
			_send(new byte[] { data });
		}

		private byte Lrc(byte[] data)
		{
			byte lrc = 0;
			foreach (var b in data)
				lrc ^= b;
			return lrc;
		}
	}
}
