/*
 * Status in-file for one channel. The channel's current configuration and name are captured in the
 * constructor, which must run on the configuration thread. CollectData writes them as one status
 * line; parameters a=1 and b=2 give | a = 1 | b = 2 |.
 */
using System.Text;
using Service.Channels;

namespace Service.InFileCreation
{
    internal class ChannelStateReport : InFile
    {
        private ConfigParams _config;
        private string _name;

        public ChannelStateReport(Channel channel)
        {
            WorkingThread.ConfigurationThread.AssertContext();
            // The configuration is copied here, where the configuration-thread check is made, so
            // CollectData works only from the stored copy.
            _config = channel.GetCurrentConfig();
            _name = channel.Name;
            BeginProcess();
        }

        protected override void CollectData()
        {
            StringBuilder sb = new StringBuilder("|");
            foreach (ConfigParam param in _config)
                sb.AppendFormat(" {0} = {1} |", param.Name, param.Value);
            Write(_name, "status", sb.ToString());
        }
    }
}
