/*
 * Singleton registry of channels by name. Lookup and creation assert that they run on the
 * configuration thread. The channels themselves come from CreateChannel in the ChannelCreator
 * base.
 */
using System.Collections.Generic;
using Service.Channels.Types;

namespace Service.Channels
{
    class ChannelsFactory : Channel.ChannelCreator
    {
        private ChannelsFactory() { }
        private static ChannelsFactory _instance = new ChannelsFactory();

        public static ChannelsFactory Instance
        {
            get { return _instance; }
        }

        private IDictionary<string, Channel> _channels = new Dictionary<string, Channel>();
    
        public Channel GetOrCreateChannel(string name)
        {
            WorkingThread.ConfigurationThread.AssertContext();
            Channel channel;
            if (!_channels.TryGetValue(name, out channel))
            {
                // Each name is created once; later calls return the same channel.
                channel = CreateChannel(name);
                _channels.Add(name, channel);
            }
            return channel; 
        }
        
        public Channel GetExistingChannel(string name)
        {
            WorkingThread.ConfigurationThread.AssertContext();
            Channel channel;
            // Returns null for an unknown name, and callers check for that.
            _channels.TryGetValue(name, out channel);
            return channel;
        }

        public ICollection<Channel> GetExistingChannels()
        {
            WorkingThread.ConfigurationThread.AssertContext();
            // Returns a copy, so callers can remove channels while iterating over it.
            return new List<Channel>(_channels.Values);
        }

        /// <summary>
        /// Keyed by the channel's Name, so this removes whatever entry is stored under that name.
        /// </summary>
        public override void Remove(Channel channel)
        {
            _channels.Remove(channel.Name);
        }
    }
}
