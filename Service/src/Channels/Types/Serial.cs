/*
 * Drives one channel over a serial port. Configure reads settings from ConfigParams, turns the
 * text values into SerialPort settings, picks a framing protocol and reopens the port. Outgoing
 * bytes go from Transmit to the protocol's Send, then to SendOutToPort and the port. Incoming
 * bytes go from the DataReceived handler to the protocol's Receive and then to the channel's
 * Receive. All port access goes through _portLock, which nested calls take again (Monitor locks
 * are reentrant), so configuring, receiving and sending never overlap. GetCurrentConfig reports
 * the text settings, port status and modem lines back to the host.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;
using Service.Channels.Types.Protocols;
using Service.Logging;

namespace Service.Channels.Types
{
    internal class Serial : IChannelType
    {
        /// <summary>
        /// Lookup tables filled once by the static constructor. Configure lowercases parity before
        /// the lookup but matches stop bits exactly, so "1.5" must be written just so.
        /// </summary>
        private static Dictionary<string, Parity> _parityValues;
        private static Dictionary<string, StopBits> _stopbitsValues;

        /// <summary>
        /// Text settings as last received from a config; these are what GetCurrentConfig reports. A
        /// null port name means the channel cannot open or transmit.
        /// </summary>
        private string _portName = null;
        private string _baudRate = "9600";
        private string _parity = "n";
        private string _databits = "8";
        private string _stopbits = "1";
        private string _protocolName = "plain";

        /// <summary>
        /// Parsed counterparts of the text settings, applied to the SerialPort in OpenPort. Each
        /// keeps its last valid value when new text fails to parse.
        /// </summary>
        private int _baudRateValue = 9600;
        private int _databitsValue = 8;
        private Parity _parityValue = Parity.None;
        private StopBits _stopbitsValue = StopBits.One;

        private SerialPort _port;
        private Channel _channel;
        private Protocol _protocol;

        /// <summary>
        /// Guards _port, _portStatus and _lastActivity across the configuration thread, SerialPort
        /// event threads and the timer thread.
        /// </summary>
        private object _portLock = new object();

        /// <summary>
        /// Period of 60000 ms. With AutoReset, each elapse reasserts RTS and DTR through
        /// SetPinLevels.
        /// </summary>
        private Timer _pinSetTimer = new Timer(60000);
        /// <summary>
        /// Reported to the host as it is: "never" until the first send or receive, then a local
        /// time string.
        /// </summary>
        private string _lastActivity = "never";
        private string _portStatus = "closed";

        /// <summary>
        /// The timer handler is wired here, but the port settings keep their defaults until
        /// Configure runs.
        /// </summary>
        public Serial(Channel channel)
        {
            _channel = channel;
            Log.Message(string.Format("Channel {0}: type set to serial port", _channel.Name));
            _pinSetTimer.AutoReset = true;
            _pinSetTimer.Elapsed += new ElapsedEventHandler(PinSetTimer_Elapsed);
        }

        static Serial()
        {
            _parityValues = new Dictionary<string, Parity>(5);
            _stopbitsValues = new Dictionary<string, StopBits>(4);

            _parityValues.Add("n", Parity.None);
            _parityValues.Add("e", Parity.Even);
            _parityValues.Add("m", Parity.Mark);
            _parityValues.Add("o", Parity.Odd);
            _parityValues.Add("s", Parity.Space);

            _stopbitsValues.Add("0", StopBits.None);
            _stopbitsValues.Add("1", StopBits.One);
            _stopbitsValues.Add("1.5", StopBits.OnePointFive);
            _stopbitsValues.Add("2", StopBits.Two);
        }

        /// <summary>
        /// A missing key falls back to the current value, so a config naming only "speed" leaves
        /// the other settings as they were. Text fields are stored even when parsing fails. With
        /// speed=fast, _baudRate becomes "fast" and is reported back, while _baudRateValue keeps
        /// its last number, say 9600, and the port opens at that rate.
        /// </summary>
        public void Configure(ConfigParams conf)
        {
            lock (_portLock)
            {
                try
                {
                    _portName = conf.Get("port", _portName);
                    if (_portName == null)
                        Log.Error(_channel.Name, "No port name in channel " + _channel.Name);

                    _baudRate = conf.Get("speed", _baudRate);
                    int speedValue;
                    if (Int32.TryParse(_baudRate, out speedValue))
                        _baudRateValue = speedValue;
                    else
                        Log.Error(_channel.Name, _baudRate + ": speed (baud rate) value is not a number");

                    // Parity is compared in lowercase, so "E" and "e" both give Parity.Even.
                    _parity = conf.Get("parity", _parity).ToLower();
                    Parity parityValue;
                    if (_parityValues.TryGetValue(_parity, out parityValue))
                        _parityValue = parityValue;
                    else
                        Log.Error(_channel.Name, _parity + ": unrecognized parity value");

                    _databits = conf.Get("databits", _databits);
                    int databitsValue;
                    if (Int32.TryParse(_databits, out databitsValue))
                        _databitsValue = databitsValue;
                    else
                        Log.Error(_channel.Name, _databits + ": data bits value is not a number");

                    _stopbits = conf.Get("stopbits", _stopbits);
                    StopBits stopbitsValue;
                    if (_stopbitsValues.TryGetValue(_stopbits, out stopbitsValue))
                        _stopbitsValue = stopbitsValue;
                    else
                        Log.Error(_channel.Name, _stopbits + ": unrecognized stop bits value");

                    string newProtocolName = conf.Get("protocol", _protocolName);
                    // The protocol is rebuilt only when its name changes or none exists yet, so
                    // reconfiguring port settings keeps the current protocol object. An unknown
                    // name leaves the previous protocol and name in place. On a first Configure it
                    // leaves _protocol null, and Transmit then refuses to send.
                    if (newProtocolName != _protocolName || _protocol == null)
                    {
                        switch (newProtocolName)
                        {
                            case "plain":
                                // The protocol gets SendOutToPort to write framed bytes and the
                                // channel's Receive to hand up decoded data.
                                _protocol = new Protocols.Plain(new Protocol.SendProc(SendOutToPort), new Protocol.ReceiveProc(_channel.Receive));
                                _protocolName = newProtocolName;
                                break;
                            case "basic":
                                _protocol = new Protocols.Basic(new Protocol.SendProc(SendOutToPort), new Protocol.ReceiveProc(_channel.Receive));
                                _protocolName = newProtocolName;
                                break;
                            default:
                                Log.Error(_channel.Name, newProtocolName + ": unrecognized protocol name");
                                break;
                        }
                    }

                    // Closing and reopening on every Configure is how new speed, parity and bit
                    // settings take effect. With no port name, the port stays closed.
                    ClosePort();
                    if (_portName != null)
                        OpenPort();

                    Log.Message(
                        string.Format("Channel {0}: configuring serial port." +
                                      "\r\n     port={1}" +
                                      "\r\n     baud rate={2}" +
                                      "\r\n     parity={3}" +
                                      "\r\n     databits={4}" +
                                      "\r\n     stopbits={5}" +
                                      "\r\n     protocol={6}",
                      _channel.Name,
                      _portName ?? "undefined",
                      _baudRate,
                      _parity,
                      _databits,
                      _stopbits,
                      _protocolName)
                    );
                }
                catch (Exception e)
                {
                    // A failure here, such as OpenPort failing to open the named port, puts the
                    // exception message in the status that GetCurrentConfig reports.
                    _portStatus = e.Message;
                    Log.Error(_channel.Name, e);
                }
            }
        }

        /// <summary>
        /// Settings are read outside the lock. Status, modem lines and activity time are read under
        /// it, so they describe one port state. Modem lines appear only while the port is open,
        /// stored as "True"/"False" through the bool Add overload.
        /// </summary>
        public ConfigParams GetCurrentConfig()
        {
            ConfigParams conf = new ConfigParams();
            conf.Add("port", _portName);
            conf.Add("speed", _baudRate);
            conf.Add("parity", _parity);
            conf.Add("databits", _databits);
            conf.Add("stopbits", _stopbits);
            conf.Add("protocol", _protocolName);
            lock (_portLock)
            {
                conf.Add("status", _portStatus);
                if (_port != null && _port.IsOpen)
                {
                    conf.Add("CTS", _port.CtsHolding);
                    conf.Add("DSR", _port.DsrHolding);
                    conf.Add("DCD", _port.CDHolding);
                }
                conf.Add("last_active", _lastActivity);
            }
            return conf;
        }

        private void RegisterActivity()
        {
            _lastActivity = DateTime.Now.ToString();
        }

        /// <summary>
        /// Runs on a SerialPort event thread. It reads up to the byte count available at that
        /// moment and feeds the bytes actually read to the protocol. Holding the lock keeps a
        /// concurrent Configure from disposing _port mid-read, and exceptions are logged so they
        /// never leave the event thread.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                lock (_portLock)
                {
                    RegisterActivity();
                    int bytesRead = _port.BytesToRead;
                    byte[] content = new byte[bytesRead];
                    bytesRead = _port.Read(content, 0, bytesRead);
                    _protocol.Receive(content, bytesRead);
                    Log.Message(string.Format("Channel {0} as serial port {1}: received {2} bytes", _channel.Name, _portName, bytesRead));
                }
            }
            catch (Exception exc)
            {
                Log.Error(_channel.Name, exc);
            }
        }

        /// <summary>
        /// Handlers are attached before Open so no event is missed. DiscardNull drops incoming zero
        /// bytes. The 1000 ms write timeout makes a stuck write throw instead of holding _portLock.
        /// </summary>
        private void OpenPort()
        {
            lock (_portLock)
            {
                if (_port != null)
                    ClosePort();

                _port = new SerialPort(_portName);
                _port.BaudRate = _baudRateValue;
                _port.Parity = _parityValue;
                _port.StopBits = _stopbitsValue;
                _port.DataBits = _databitsValue;
                _port.Handshake = Handshake.None;
                _port.DiscardNull = true;
                _port.WriteTimeout = 1000;
                _port.ErrorReceived += new SerialErrorReceivedEventHandler(Port_ErrorReceived);
                _port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
                _port.PinChanged += new SerialPinChangedEventHandler(Port_PinChanged);
                // RTS and DTR are set before Open, so the lines come up asserted as soon as the
                // port opens.
                SetPinLevels();
                _port.Open();
                _pinSetTimer.Start();
                _portStatus = "open";
            }
        }

        /// <summary>
        /// Handlers are detached first so no event arrives for a port being closed and disposed.
        /// Status becomes "closed" whether or not a port existed.
        /// </summary>
        private void ClosePort()
        {
            lock (_portLock)
            {
                if (_port != null)
                {
                    _port.DataReceived -= Port_DataReceived;
                    _port.ErrorReceived -= Port_ErrorReceived;
                    _port.PinChanged -= Port_PinChanged;
                    if (_port.IsOpen)
                        _port.Close();
                    _port.Dispose();
                    _port = null;
                }
                _portStatus = "closed";
            }
        }

        /// <summary>
        /// The port is shut before the protocol, so no received data reaches a closed protocol; a
        /// channel that never got a protocol has none to close.
        /// </summary>
        public void Close()
        {
            Log.Message(string.Format("Channel {0}: closing serial port {1}", _channel.Name, _portName ?? "undefined"));
            ClosePort();
            _protocol?.Close();
        }

        private void Port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Log.Error(_channel.Name, string.Format("Error in channel {0}, serial port {1}: {2}", _channel.Name, _portName, e.EventType));
        }

        /// <summary>
        /// Any pin change event reasserts RTS and DTR, as each timer elapse does.
        /// </summary>
        private void Port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            SetPinLevels();
        }

        private void PinSetTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SetPinLevels();
        }

        /// <summary>
        /// Each property is written only when it is false, so repeated calls never toggle the
        /// lines.
        /// </summary>
        private void SetPinLevels()
        {
            lock (_portLock)
            {
                if (_port != null)
                {
                    if (!_port.RtsEnable) _port.RtsEnable = true;
                    if (!_port.DtrEnable) _port.DtrEnable = true;
                }
            }
        }

        /// <summary>
        /// Activity is recorded even when the send is refused. A port left closed is reopened
        /// before sending. The protocol's Send frames the data and calls SendOutToPort, so the
        /// write happens while this method still holds the lock. Write errors, including a write
        /// timeout, are logged and not rethrown.
        /// </summary>
        public void Transmit(byte[] data)
        {
            lock (_portLock)
            {
                RegisterActivity();
                if (_portName == null || _protocol == null)
                    Log.Error(_channel.Name, string.Format("Channel {0}: attempt to transmit on unconfigured serial port", _channel.Name));
                else
                {
                    Log.Message(string.Format("Channel {0} as serial port {1}: sending {2} bytes", _channel.Name, _portName, data.Length));
                    try
                    {
                        if (_port == null)
                            OpenPort();
                        else if (!_port.IsOpen)
                            _port.Open();

                        _protocol.Send(data);
                    }
                    catch (Exception e)
                    {
                        Log.Error(_channel.Name, string.Format("Error writing to channel {0}, serial port {1}: {2}", _channel.Name, _portName, e.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Takes no lock itself; when reached through Transmit, the caller already holds _portLock.
        /// </summary>
        private void SendOutToPort(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        /// <summary>
        /// File transfer is not offered on serial channels; both file calls only log an error.
        /// </summary>
        public void FileReceive(string local, string remote)
        {
            Log.Error(_channel.Name, string.Format("Receiving file not supported on serial channels (channel {0}, local {1}, remote {2})", _channel.Name, local, remote));
        }

        public void FileTransmit(string local, string remote)
        {
            Log.Error(_channel.Name, string.Format("Transmitting file not supported on serial channels (channel {0}, local {1}, remote {2})", _channel.Name, local, remote));
        }
    }

}
