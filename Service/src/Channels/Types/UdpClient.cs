/*
 * Opens an IPv4 UDP socket bound to any local address on an ephemeral port and starts receiving at
 * once, so replies to datagrams sent from this channel are passed back in.
 */
using System.Net;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels.Types
{
  class UdpClient : UdpTypeBase
  {
    public UdpClient(Channel channel) : base(channel, "UDP client") { }

    protected override Socket OpenSocket()
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
      socket.Bind(new IPEndPoint(IPAddress.Any, 0));
      BeginReceive(socket);
      return socket;
    }
  }
}
