/*
 * Adds a continuous asynchronous receive loop for UDP channel types. Each receive posts a buffer
 * the size of the socket's receive buffer. Its completion passes the bytes to the protocol and
 * then posts the next receive on the same socket. Closing simply closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels.Types
{
  abstract class UdpTypeBase : IPTypeBase
  {
    public UdpTypeBase(Channel channel, String channelType) : base(channel, channelType) { }

    protected override void CloseSocket(Socket socket)
    {
      socket.Close();
    }

    protected void BeginReceive(Socket socket)
    {
      try
      {
        State state = new State();
        state.Socket = socket;
        // A fresh buffer per receive means the buffer handed to the protocol is not reused for the
        // next datagram.
        state.Buffer = new byte[socket.ReceiveBufferSize];
        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        socket.BeginReceiveFrom(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, ref remote, new AsyncCallback(OnIncoming), state);
      }
      catch (Exception ex)
      {
        Log.Error(_channel.Name, String.Format(
          "Error in channel {0} as UDP server, cannot switch to receiving state: {1}",
          _channel.Name, ex.Message));
      }
    }

    private void OnIncoming(IAsyncResult result)
    {
      // Once the channel has dropped its socket reference, the loop ends without calling
      // EndReceiveFrom or posting another receive.
      if(_socket == null)
        return;

      State state = (State)result.AsyncState;
      try
      {
        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        int packet = state.Socket.EndReceiveFrom(result, ref remote);
        // Only the first packet bytes are valid: a 12-byte datagram passes length 12, even though
        // the buffer is larger.
        _protocol.Receive(state.Buffer, packet);
        IPEndPoint ipRemote = (IPEndPoint)remote;
        Log.Message(String.Format("Channel {0} as UDP server: received {1} bytes from {2}:{3}",
          _channel.Name, packet, ipRemote.Address, ipRemote.Port));
      }
      catch (Exception ex)
      {
        Log.Error(_channel.Name, String.Format("Error receiving data in channel {0} as UDP server: {1}", _channel.Name, ex.Message));
      }
      // Re-arms even after an error, so one failed receive does not stop reception.
      BeginReceive(state.Socket);
    }

    private class State
    {
      private byte[] _buffer;
      public byte[] Buffer { get { return _buffer; } set { _buffer = value; } }
      private Socket _socket;
      public Socket Socket { get { return _socket; } set { _socket = value; } }
    }
  }
}
