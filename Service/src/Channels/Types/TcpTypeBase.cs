/*
 * Shared receive logic for TCP channel types. BeginListen posts one asynchronous read on a
 * connected socket, and each read that returns data forwards it to the protocol and posts the next
 * read. A zero-byte read, or a socket that is no longer connected, is treated as the remote side
 * closing and goes to OnClosedRemotely, which subclasses override to react.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels.Types
{
  abstract class TcpTypeBase : IPTypeBase
  {
    public TcpTypeBase(Channel channel, String channelType) : base(channel, channelType) { }

    protected void BeginListen(Socket connection)
    {
      State state = new State();
      state.Connection = connection;
      state.Buffer = new byte[connection.ReceiveBufferSize];
      connection.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), state);
    }

    private void OnReceive(IAsyncResult result)
    {
      try
      {
        State state = (State)result.AsyncState;
        if(!state.Connection.Connected)
        {
          OnClosedRemotely(state.Connection);
          return;
        }
        // A return of 0 means the peer shut down its side; a positive count is the number of valid
        // bytes in the buffer.
        int packet = state.Connection.EndReceive(result);
        if(packet > 0)
        {
          _protocol.Receive(state.Buffer, packet);
          // The next read is posted only after a read that returned data; an exception in this
          // callback is logged and no further read is posted.
          BeginListen(state.Connection);
          Log.Message(String.Format("Channel {0} as TCP server: received {1} bytes from {2}",
            _channel.Name, packet, RemoteEndPointName(state.Connection)));
        }
        else
          OnClosedRemotely(state.Connection);
      }
      catch (Exception ex)
      {
        Log.Error(_channel.Name, ex);
      }
    }

    protected virtual void OnClosedRemotely(Socket socket)
    {
      Log.Message(String.Format("Channel {0} as {1}: connection to {2} closed by remote host", _channel.Name, _channelType, RemoteEndPointName(socket)));
      // closed by remote
      socket.Close();
    }

    protected String RemoteEndPointName(Socket socket)
    {
      try
      {
        // RemoteEndPoint throws on a disposed or unconnected socket; in that case an empty name is
        // returned, so log messages still format.
        IPEndPoint remote = (IPEndPoint)socket.RemoteEndPoint;
        return String.Format("{0}:{1}", remote.Address, remote.Port);
      }
      catch (Exception)
      {
        return String.Empty;
      }
    }

    protected override void CloseSocket(Socket socket)
    {
      // A listening or never connected socket is closed too, so that its port is released.
      if(socket.Connected)
        socket.Shutdown(SocketShutdown.Both);
      socket.Close();
    }

    private class State
    {
      private byte[] _buffer;
      public byte[] Buffer { get { return _buffer; } set { _buffer = value; } }
      private Socket _connection;
      public Socket Connection { get { return _connection; } set { _connection = value; } }
    }
  }
}
