/*
 * Receive-only UDP channel type. The socket is bound to the loopback address on the configured
 * port, so only datagrams sent from this machine arrive. Every Transmit call is refused with a
 * logged error instead of sending.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels.Types
{
  class UdpServer : UdpTypeBase
  {
    public UdpServer(Channel channel) : base(channel, "UDP server") { }

    public override void Transmit(Byte[] data)
    {
      Log.Error(_channel.Name, "Attempt to transmit on UDP server " + _channel.Name);
    }

    protected override Socket OpenSocket()
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
      socket.Bind(new IPEndPoint(IPAddress.Loopback, int.Parse(_port)));
      BeginReceive(socket);
      return socket;
    }
  }
}
