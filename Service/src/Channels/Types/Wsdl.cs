/*
 * Placeholder channel type. Every operation only writes a log message, Configure ignores its
 * parameters and GetCurrentConfig returns an empty set, so a channel of this type sends and
 * receives nothing.
 */
using Service.Logging;

namespace Service.Channels.Types
{
    class Wsdl : IChannelType
    {
        private Channel _channel;

        public Wsdl(Channel channel)
        {
            _channel = channel;
            Log.Message(string.Format("Channel {0}: type set to wsdl", _channel.Name));
        }
        public void Configure(ConfigParams conf)
        {
        }

        public void Close()
        {
            Log.Message(string.Format("Channel {0}: closing wsdl", _channel.Name));
        }

        /// <summary>
        /// The data is not sent anywhere, and only the channel name is logged, not the byte count.
        /// </summary>
        public void Transmit(byte[] data)
        {
            Log.Message(string.Format("Channel {0} as wsdl", _channel.Name));
        }

        public ConfigParams GetCurrentConfig()
        {
            return new ConfigParams();
        }

        public void FileReceive(string local, string remote)
        {
            Log.Message(string.Format("Channel {0} as wsdl: receiving file (local {1}, remote {2}", _channel.Name, local, remote));
        }

        public void FileTransmit(string local, string remote)
        {
            Log.Message(string.Format("Channel {0} as wsdl: transmitting file (local {1}, remote {2}", _channel.Name, local, remote));
        }
    }
}
