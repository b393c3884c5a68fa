/*
 * Placeholder type for a channel that has no type: configuring, transmitting and file operations
 * only log an error under the channel's name, and Close does nothing. Its configuration is empty,
 * so a saved channel of this type gets no parameter elements.
 */
using Service.Logging;

namespace Service.Channels.Types
{
    class None : IChannelType
    {
        private Channel _channel;
		
		public None(Channel channel)
        {
            _channel = channel;
        }

        public void Configure(ConfigParams conf)
        {
            Error("Configuring channel, which has no type");
        }

        public void Close() { }
        public void Transmit(byte[] data)
        {
			Error("Transmitting data to channel, which has no type");
        }

		public ConfigParams GetCurrentConfig()
		{
			return new ConfigParams();
		}


		public void FileReceive(string local, string remote)
		{
			Error("Receiving file on channel, which has no type");
		}

		public void FileTransmit(string local, string remote)
		{
			Error("Transmitting file on channel, which has no type");
		}

		private void Error(string message)
		{
			Log.Error(_channel.Name, message + ". Channel " + _channel.Name);
		}
    }
}
