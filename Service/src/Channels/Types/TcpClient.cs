/*
 * Keeps an outgoing TCP connection alive with three timers. A reconnect timer starts when a
 * connect attempt fails. A check timer, at half that interval, reconnects once it sees the socket
 * gone. An optional drop timer closes and reopens the connection every configured number of
 * minutes. Every reconnect closes the current socket and opens a new one through
 * EnsureSocketOpened, one at a time. Timer and receive callbacks run on thread-pool threads and
 * share the _socket field.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Service.Logging;

namespace Service.Channels.Types
{
  class TcpClient : TcpTypeBase
  {
    System.Timers.Timer _reconnectTimer;
    System.Timers.Timer _checkSocket;
    System.Timers.Timer _dropTimer;
    private int _dropAfterMinutes = 0;
    private bool _closed = false;
    private object _reconnectLock = new object();

    public TcpClient(Channel channel) : base(channel, "TCP client")
    {
      // The interval is in seconds, with a default of 30; a stored value that does not parse also
      // gives 30.
      String s = StoredData.Instance.GetStringData("TcpReconnectInterval", "30");
      int intv;
      if(!Int32.TryParse(s, out intv))
      {
        intv = 30;
      }
      _reconnectTimer = new System.Timers.Timer(intv * 1000);
      _reconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(ReconnectTimer_Elapsed);
      // Half the interval: 30 gives 15000 ms, and 1 gives 500 ms.
      _checkSocket = new System.Timers.Timer(intv * 1000 / 2);
      _checkSocket.Elapsed += new System.Timers.ElapsedEventHandler(checkSocket_Elapsed);
    }

    protected override Socket OpenSocket()
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
      try
      {
        // Connect blocks. On failure the unconnected socket is still returned, so _socket is
        // non-null but not Connected, which is the state the timers test for.
        socket.Connect(RemoteHost);
        StartDropTimer();
        BeginListen(socket);
        _checkSocket.Start();
      }
      catch
      {
        Log.Message(String.Format("Channel {0} as TCP client: could not connect to {1}:{2}. But I'll be back...", _channel.Name, _address, _port));
        // The reconnect timer is not stopped when a later attempt succeeds; its ticks do nothing
        // while the socket stays connected.
        _reconnectTimer.Start();
      }
      return socket;
    }

    private void StartDropTimer()
    {
      StopDropTimer();
      if(_dropAfterMinutes > 0)
      {
        // Minutes are converted to milliseconds, so drop=5 gives 300000 ms; each successful
        // connect replaces any earlier drop timer.
        _dropTimer = new System.Timers.Timer(_dropAfterMinutes * 60 * 1000);
        _dropTimer.Elapsed += new System.Timers.ElapsedEventHandler(DropTimer_Elapsed);
        _dropTimer.Start();
      }
    }

    private void StopDropTimer()
    {
      if(_dropTimer != null)
      {
        _dropTimer.Stop();
        _dropTimer = null;
      }
    }

    public override void Configure(ConfigParams conf)
    {
      try
      {
        String drop = conf.Get("drop", "0");
        // A negative or non-numeric value falls back to 0, which disables the drop timer; the
        // error is logged, but the base configuration still runs.
        if(!Int32.TryParse(drop, out _dropAfterMinutes) || _dropAfterMinutes < 0)
        {
          _dropAfterMinutes = 0;
          throw new Exception(drop + ": unacceptable value of 'drop' config parameter");
        }
      }
      catch (Exception ex)
      {
        Log.Error(_channel.Name, ex);
      }
      // The drop value is parsed first because base.Configure reopens the socket, and OpenSocket
      // then starts the drop timer with the new value.
      base.Configure(conf);
    }

    public override ConfigParams GetCurrentConfig()
    {
      ConfigParams result = base.GetCurrentConfig();
      result.Add("drop", _dropAfterMinutes.ToString());
      return result;
    }

    private void DropTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      _checkSocket.Stop();
      Log.Message(_channel.Name + ": drop interval elapsed; closing");
      EnsureSocketClosed();
      _reconnectTimer.Stop();
      // The reconnect timer is stopped before the pause so it cannot reopen the socket in between;
      // the socket is then reopened, since _socket was cleared.
      System.Threading.Thread.Sleep(1000);
      Log.Message(_channel.Name + ": drop interval elapsed; opening");
      Reconnect();
    }

    protected override void OnClosedRemotely(Socket socket)
    {
      StopDropTimer();
      _checkSocket.Stop();
      base.OnClosedRemotely(socket);
      // Blocks this receive callback thread for the reconnect interval, then reconnects unless
      // another path has already replaced the dropped socket with a connected one.
      System.Threading.Thread.Sleep((int)_reconnectTimer.Interval);
      if(_socket == null || _socket == socket || !_socket.Connected)
        Reconnect();
    }

    public override void Close()
    {
      // Once its channel closes it, the client opens no further connection.
      _closed = true;
      StopDropTimer();
      _reconnectTimer.Stop();
      _checkSocket.Stop();
      base.Close();
    }

    private void Reconnect()
    {
      // One reconnect at a time: a path that comes while another one runs, or after it has
      // connected, leaves the socket as it is.
      if(!Monitor.TryEnter(_reconnectLock))
        return;
      try
      {
        if(_closed || (_socket != null && _socket.Connected))
          return;
        // The old socket is closed; without clearing the reference, EnsureSocketOpened would keep
        // it.
        if(_socket != null)
          _socket.Close();
        _socket = null; //force to open a new socket
        EnsureSocketOpened();
      }
      finally
      {
        Monitor.Exit(_reconnectLock);
      }
    }

    private void ReconnectTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      if(_socket == null || !_socket.Connected)
        Reconnect();
    }

    private void checkSocket_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      if(_socket == null || !_socket.Connected)
      {
        // The check timer stops before the reconnect attempt; OpenSocket starts it again only when
        // a connect succeeds.
        _checkSocket.Stop();
        Reconnect();
      }
    }
  }
}
