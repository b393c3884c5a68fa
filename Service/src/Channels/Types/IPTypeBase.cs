/*
 * Shared behaviour for socket-based channel types. Address, port and protocol name are kept as
 * strings, and outgoing data always goes through a Plain protocol object: its send callback writes
 * to the socket, and its receive callback passes data to the channel. Subclasses supply only how a
 * socket is opened and closed. The socket is opened lazily, and it is closed and reopened on every
 * Configure. File transfer is refused with a logged error.
 */
using System.Net;
using System.Net.Sockets;
using System;
using Service.Logging;

namespace Service.Channels.Types
{
  abstract class IPTypeBase : IChannelType
  {
    protected String _address = null;
    protected String _port = null;
    protected String _protocolName = "plain";
    protected Channel _channel;
    protected Protocols.Protocol _protocol;
    protected Socket _socket = null;
    protected String _channelType;

    public IPTypeBase(Channel channel, String channelType)
    {
      _channel = channel;
      _channelType = channelType;
      // Bytes the protocol emits reach SendOutToSocket; incoming data it produces is handed to the
      // channel's Receive.
      _protocol = new Protocols.Plain(SendOutToSocket, _channel.Receive);
      Log.Message(String.Format("Channel {0} type set to {1}", _channel.Name, _channelType));
    }

    #region IChannelType Members

    public virtual void Configure(ConfigParams conf)
    {
      try
      {
        // The old socket is closed first so that EnsureSocketOpened builds a fresh one with the
        // new settings; any key missing from conf keeps its previous value.
        EnsureSocketClosed();

        _address = conf.Get("address", _address);
        _port = conf.Get("port", _port);
        _protocolName = conf.Get("protocol", _protocolName);

        Log.Message(String.Format("Configuring channel {0} as {1}\r\n     address={2}\r\n     port={3}\r\n     protocol={4}", _channel.Name, _channelType, _address ?? "undefined", _port, _protocolName));

        // If opening fails, for example on an unresolvable host or a non-numeric port, the error
        // is caught below and _socket stays null until a later send tries again.
        EnsureSocketOpened();
      }
      catch (Exception ex)
      {
        Log.Error(_channel.Name, ex);
      }
    }

    public virtual ConfigParams GetCurrentConfig()
    {
      ConfigParams result = new ConfigParams();
      // Address and port are omitted while unset, so a saved configuration never records them as
      // null.
      if(_address != null)
        result.Add("address", _address);
      if(_port != null)
        result.Add("port", _port);
      result.Add("protocol", _protocolName);
      return result;
    }

    public virtual void Close()
    {
      Log.Message(String.Format("Channel {0}: closing {1}", _channel.Name, _channelType));
      EnsureSocketClosed();
      _protocol.Close();
    }

    public virtual void Transmit(byte[] data)
    {
      try
      {
        // Sending is refused until both address and port have been configured.
        if(_address == null || _port == null)
        {
          Log.Error(_channel.Name, String.Format("Channel {0}: attempt to transmit on unconfigured {1}", _channel.Name, _channelType));
          return;
        }
        Log.Message(String.Format("Channel {0} as {1}: sending data {2}", _channel.Name, _channelType, System.Text.Encoding.ASCII.GetString(data)));
        _protocol.Send(data);
      }
      catch(Exception ex)
      {
        Log.Error(_channel.Name, String.Format("Channel {0} as {1}: error sending data to {2}:{3}, {4}", _channel.Name, _channelType, _address, _port, ex.Message));
      }
    }

    private void SendOutToSocket(byte[] data)
    {
      EnsureSocketOpened();
      // The completion callback logs a failed send. The destination is resolved through RemoteHost
      // again on every send.
      _socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, RemoteHost, OnSent, _socket);
    }

    private void OnSent(IAsyncResult result)
    {
      try
      {
        ((Socket)result.AsyncState).EndSendTo(result);
      }
      catch(Exception ex)
      {
        Log.Error(_channel.Name, String.Format("Channel {0} as {1}: error sending data to {2}:{3}, {4}", _channel.Name, _channelType, _address, _port, ex.Message));
      }
    }

    protected EndPoint RemoteHost
    {
      get
      {
        // Resolves on each access and uses only the first address returned; a non-numeric port
        // makes int.Parse throw a FormatException.
        IPAddress[] ipAddresses = Dns.GetHostAddresses(_address);
        if(ipAddresses.Length == 0)
          throw new Exception("Host name " + _address + " could not be resolved");
        return new IPEndPoint(ipAddresses[0], int.Parse(_port));
      }
    }

    protected void EnsureSocketClosed()
    {
      if(_socket != null)
      {
        CloseSocket(_socket);
        // Cleared after closing so that the next EnsureSocketOpened creates a new socket.
        _socket = null;
      }
    }

    protected void EnsureSocketOpened()
    {
      if(_socket == null)
      {
        Log.Message(String.Format("Channel {0} as {1}: opening socket", _channel.Name, _channelType));
        // If OpenSocket throws, _socket stays null and the next call tries again.
        _socket = OpenSocket();
      }
    }

    protected abstract void CloseSocket(Socket socket);
    protected abstract Socket OpenSocket();

    /// <summary>
    /// This IP channel does not support receiving files
    /// </summary>
    public void FileReceive(string local, string remote)
    {
      Log.Error(_channel.Name, String.Format("Receiving file not supported on {0} (channel {1}, local {2}, remote {3})", _channelType, _channel.Name, local, remote));
    }

    /// <summary>
    /// This IP channel does not support sending files
    /// </summary>
    public void FileTransmit(string local, string remote)
    {
      Log.Error(_channel.Name, String.Format("Transmitting file not supported on {0} (channel {1}, local {2}, remote {3})", _channelType, _channel.Name, local, remote));
    }

    #endregion
  }
}
