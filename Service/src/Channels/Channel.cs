/*
 * A named communication channel that hands its work to a replaceable type object, starting with
 * None and swapped when configuration names another type. Configuration and state queries must run
 * on the configuration thread. Transmit and file-transfer requests go straight to the current
 * type, and received text is written out as an incoming-data in-file. Closing shuts down the
 * current type, leaves the channel marked Closed and asks the creator that made it to remove it.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Service.Logging;

namespace Service.Channels
{
    public class Channel
    {
        /// <summary>
        /// Channels can only be built through a subclass of this creator, since the constructor is
        /// protected; the creator is remembered so that Close can tell it to drop the channel.
        /// </summary>
        public abstract class ChannelCreator
        {
            public abstract void Remove(Channel channel);

            protected Channel CreateChannel(string name)
            {
                return new Channel(this, name);
            }
        }

        private ChannelCreator _creator;
        private IChannelType _currentType;
        private string _name;

        protected Channel(ChannelCreator creator, string name)
        {
            Log.Message("Creating channel " + name);
            _creator = creator;
            _name = name;
            _currentType = new Types.None(this);
        }

        public void Configure(ConfigParams conf)
        {
            WorkingThread.ConfigurationThread.AssertContext();
            string newTypeName = conf.Get("type");
            // The type change is applied before the remaining parameters, so those parameters are
            // handled by the new type.
            if (newTypeName != null)
                ConfigureType(newTypeName);
            if (_currentType != null) // channel has been closed while processing config
                _currentType.Configure(conf);
        }

        public ConfigParams GetCurrentConfig()
        {
            WorkingThread.ConfigurationThread.AssertContext();
            ConfigParams conf = _currentType.GetCurrentConfig();
            // The type name is added on top of the type's own parameters so that feeding this
            // config back into Configure recreates the same type.
            conf.Add("type", Types.TypeFactory.Instance.GetTypeName(_currentType));
            return conf;
        }

        private void ConfigureType(string typeName)
        {
            // An empty type value leaves the current type as it is.
            if (typeName == null || typeName == string.Empty)
                return;
            if (typeName == "closed")
                Close();
            else SetCurrentType(typeName);
        }

        private void SetCurrentType(string typeName)
        {
            Types.TypeFactory factory = Types.TypeFactory.Instance;
            if (factory.IsValidTypeName(typeName))
            {
                // Naming the type already in use keeps the existing instance, so reconfiguring
                // does not close and recreate it; the other parameters still reach it through
                // Configure.
                if (factory.GetTypeName(_currentType) != typeName)
                {
                    CloseCurrentType();
                    _currentType = factory.CreateType(typeName, this);
                }
            }
            else
                Log.Error(_name, typeName + ": unknown channel type");
        }

        public void Close()
        {
            CloseCurrentType();
            _creator.Remove(this);
        }

        private void CloseCurrentType()
        {
            _currentType.Close();
            // From here on the channel counts as Closed until a new type is assigned.
            _currentType = null;
        }

        public void Transmit(byte[] data)
        {
            _currentType.Transmit(data);
        }

        public void Receive(string data)
        {
            new InFileCreation.IncomingDataDump(this, data);
        }

        /// <summary>
        /// Both local and remote names are required, and a missing one is logged and the request
        /// dropped. Surrounding double quotes are stripped, so a value given as in.txt inside
        /// quotes becomes in.txt.
        /// </summary>
        private bool ExtractFileNames(ConfigParams data, out string local, out string remote)
        {
            local = data.Get("local");
            remote = data.Get("remote");
            if (local == null)
            {
                Log.Error(_name, string.Format("Channel {0}: missing local file name", _name));
                return false;
            }
            else if (remote == null)
            {
                Log.Error(_name, string.Format("Channel {0}: missing remote file name", _name));
                return false;
            }
            else
            {
                local = local.Trim('\"');
                remote = remote.Trim('\"');
                return true;
            }
        }

        public void FileTransmit(ConfigParams data)
        {
            string local, remote;
            if (ExtractFileNames(data, out local, out remote))
                _currentType.FileTransmit(local, remote);
        }

        public void FileReceive(ConfigParams data)
        {
            string local, remote;
            if (ExtractFileNames(data, out local, out remote))
                _currentType.FileReceive(local, remote);
        }

        public bool Closed { get { return _currentType == null; } }
        public string Name { get { return _name; } }
    }
}
