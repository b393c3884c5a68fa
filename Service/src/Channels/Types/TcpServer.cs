/*
 * Listening channel type: it accepts TCP connections on the loopback interface at the configured
 * port and hands each accepted socket to the base class's BeginListen. It only receives; Transmit
 * just logs an error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels.Types
{
    internal class TcpServer : TcpTypeBase
    {
        public TcpServer(Channel channel)
            : base(channel, "TCP server")
        {
        }

        public override void Transmit(byte[] data)
        {
            Log.Error(_channel.Name, "Attempt to transmit on TCP server " + _channel.Name);
        }

        protected override Socket OpenSocket()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Binding to Loopback means only local processes can connect; int.Parse throws if the
            // configured port is not a number.
            socket.Bind(new IPEndPoint(IPAddress.Loopback, int.Parse(_port)));
            socket.Listen(5);
            socket.BeginAccept(new AsyncCallback(OnAccept), socket);
            return socket;
        }

        private void OnAccept(IAsyncResult result)
        {
            Socket listener = (Socket)result.AsyncState;
            try
            {
                Socket handler = listener.EndAccept(result);
                BeginListen(handler);
                // Accept is re-armed after each connection so several clients can be served, each
                // through its own handler socket.
                listener.BeginAccept(new AsyncCallback(OnAccept), listener);
                IPEndPoint ep = handler.RemoteEndPoint as IPEndPoint;
                if (ep != null)
                    Log.Message(string.Format("Channel {0} as TCP server: accepted connection from {1}:{2}", _channel.Name, ep.Address, ep.Port));
            }
            catch (ObjectDisposedException)
            {
                // The channel closed its listener: accepting ends.
            }
            catch (Exception ex)
            {
                // A failed accept, such as a client that reset the connection, is logged and
                // accepting goes on.
                Log.Error(_channel.Name, ex);
                listener.BeginAccept(new AsyncCallback(OnAccept), listener);
            }
        }
    }
}
