namespace Service.Channels
{
	/// <summary>Interface of specific channel type.</summary>
    public interface IChannelType
    {
		#region Interface methods
		/// <summary>Change configuration of the channel.</summary>
		void Configure(ConfigParams conf);
		/// <summary>Close connection and release resources.</summary>
		void Close();
		/// <summary>Transmit data on channel.</summary>
		void Transmit(byte[] data);
		/// <summary>Get parameters of channel.</summary>
		ConfigParams GetCurrentConfig();
		/// <summary>Transmit file on channel.</summary>
		void FileTransmit(string local, string remote);
		/// <summary>Receive file from channel.</summary>
		void FileReceive(string local, string remote);
		#endregion Interface methods
    }
}
