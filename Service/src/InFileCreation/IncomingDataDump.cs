/*
 * Writes data received on a channel out through the InFile base, tagged with the channel name and
 * "received".
 */
using Service.Channels;

namespace Service.InFileCreation
{
    internal class IncomingDataDump : InFile
    {
        string _data;
        string _channelName;

        public IncomingDataDump(Channel channel, string data)
        {
            _channelName = channel.Name;
            _data = data;    
            BeginProcess();
        }

        protected override void CollectData()
        {
            Write(_channelName, "received", _data);
        }
    }
}
