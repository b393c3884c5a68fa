/*
 * Turns a command file into channel operations. The constructor archives files that FilesWatcher
 * rejects and queues the rest onto the configuration thread. There, each line is cut into
 * fixed-width columns and dispatched by its sub-action: configure a channel, report on it,
 * transmit on it or transfer files over it, with channels looked up in ChannelsFactory. The data
 * column holds '|'-separated name=value pairs that become ConfigParams.
 */
using System;
using System.IO;
using System.Text;
using Service.Channels;
using Service.InFileCreation;
using Service.Logging;

namespace Service
{
    /// <summary>
    /// Represents a file placed by Dispatcher in BASIC containing commands
    /// to be executed by the interface
    /// </summary>
    class OutFile
    {
        /// <summary>
        /// Registers a file, tries to parse and execute commands contained in the file.
        /// </summary>
        /// <param name="path">Path to the file</param>
        public OutFile(string path)
        {
            // _path is set before the task is queued because ProcessOutFile reads it on the
            // configuration thread.
            _path = path;
            if (FilesWatcher.CanBeHandled(path))
                WorkingThread.ConfigurationThread.AddTask(ProcessOutFile);
            else
                FileManager.Instance.MoveToArchive(path);
        }

        /// <summary>
        /// Lines run in file order on the configuration thread, which ChannelsFactory also
        /// requires. A failing line is logged by CreateAction and does not stop the rest. An
        /// unreadable file, or one over 100 lines, throws before MoveToArchive, so it is logged and
        /// stays where it is.
        /// </summary>
        private void ProcessOutFile()
        {
            try
            {
                WorkingThread.ConfigurationThread.AssertContext();
                int lineIndex = 0;
                string[] lines = File.ReadAllLines(_path);
                if (lines.Length > 100)
                    throw new Exception("Sanity check failed:" + _path + " file has more than 100 lines. Skipping the file");

                foreach (string line in lines)
                    CreateAction(line, lineIndex++);

                FileManager.Instance.MoveToArchive(_path);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Columns are 0–8 action (used only in error messages), 30–39 channel name, 40–49
        /// sub-action, 60–69 processing, and everything from 100 on as data. Substring trims and
        /// lowercases the column values, so channel names and keywords are case-insensitive, while
        /// data keeps its case and spacing. "report" and "error" lines are accepted and ignored.
        /// </summary>
        private void CreateAction(string line, int lineIndex)
        {
            string action = string.Empty;
            try
            {
                action = Substring(line, 0, 9);
                string channelName = Substring(line, 30, 10);
                string subAction = Substring(line, 40, 10);
                string processing = Substring(line, 60, 10);
                string data = (line.Length > 100) ? line.Substring(100) : string.Empty;// remove channel name, action and processing

                switch (subAction)
                {
                    case "config":
                        ConfigChannel(channelName, data);
                        break;
                    case "status":
                        ShowStatus(channelName);
                        break;
                    case "transmit":
                        Transmit(channelName, processing, data);
                        break;
                    case "file tx":
                        FileTransmit(channelName, data);
                        break;
                    case "file rx":
                        FileReceive(channelName, data);
                        break;
                    case "report":
                    case "error":
                        break;
                    default:
                        throw new Exception(subAction + ": unknown action in 'out' file");
                }
            }
            catch (Exception e)
            {
                // lineIndex counts from zero.
                Log.Error(string.Format("Error parsing line {0} ({1})", lineIndex, action), e);
            }
        }

        private void FileReceive(string channelName, string data)
        {
            Channel channel = ChannelsFactory.Instance.GetExistingChannel(channelName);
            if (channel == null)
                Log.Error(channelName, "Attempt to receive file on unknown channel: " + channelName);
            else
                channel.FileReceive(ParseConfig(data));
        }

        private void FileTransmit(string channelName, string data)
        {
            Channel channel = ChannelsFactory.Instance.GetExistingChannel(channelName);
            if (channel == null)
                Log.Error(channelName, "Attempt to transmit file on unknown channel: " + channelName);
            else
                channel.FileTransmit(ParseConfig(data));
        }

        private void Transmit(string channelName, string processing, string data)
        {
            Channel channel = ChannelsFactory.Instance.GetExistingChannel(channelName);
            if (channel == null)
                Log.Error(channelName, "Attempt to transmit on unknown channel: " + channelName);
            else
                channel.Transmit(ProcessData(data, processing));
        }

        /// <summary>
        /// A config line creates the channel if it does not exist yet. The configured channel is
        /// then passed to ConfFile.DumpChannel.
        /// </summary>
        private void ConfigChannel(string channelName, string data)
        {
            Channels.Channel channel = ChannelsFactory.Instance.GetOrCreateChannel(channelName);
            channel.Configure(ParseConfig(data));
            ConfFile.DumpChannel(channel);
        }

        /// <summary>
        /// An unknown or blank channel name produces a service-wide report instead of a channel
        /// report.
        /// </summary>
        private void ShowStatus(string channelName)
        {
            Channels.Channel channel = ChannelsFactory.Instance.GetExistingChannel(channelName);
            if (channel == null)
                new ServiceStateReport();
            else
                new ChannelStateReport(channel);
        }

        /// <summary>
        /// Short lines give short or empty fields instead of throwing. With a 35-character line,
        /// the channel field (from 30, length 10) is the last 5 characters and the sub-action field
        /// (from 40) is empty.
        /// </summary>
        private string Substring(string line, int from, int length)
        {
            string res;

            if (line.Length < from + length)
                if (line.Length > from)
                    res = line.Substring(from);
                else
                    res = string.Empty;
            else
                res = line.Substring(from, length);

            return res.Trim().ToLower();
        }

        /// <summary>
        /// Appends to the end of data the proper sequence of 'add' symbols and returns the result
        /// </summary>
        private byte[] ProcessData(string data, string processing)
        {
            // Encoding.ASCII turns characters outside ASCII into '?'. An unknown processing value
            // is logged and the data is still sent, without a terminator.
            switch (processing)
            {
                case "cr":
                    data += "\r";
                    break;
                case "lf":
                    data += "\n";
                    break;
                case "cr/lf":
                    data += "\r\n";
                    break;
                case "":
                    break;
                default:
                    Log.Error(processing + ": unknown 'processing' value");
                    break;
            }
            return Encoding.ASCII.GetBytes(data);
        }

        /// <summary>
        /// "speed=9600|parity=E" gives two parameters, and "a=b=c" gives name "a" with value "b=c".
        /// An item starting with '=' or lacking one is logged and skipped. A repeated name keeps
        /// the later value, since ConfigParams.Add overwrites.
        /// </summary>
        private ConfigParams ParseConfig(string data)
        {
            ConfigParams res = new ConfigParams();
            string[] items = data.Split('|');
            foreach (string item in items)
                if (item.Length > 0)
                {
                    int separatorPos = item.IndexOf('=');
                    if (separatorPos > 0)
                    {
                        string name = item.Substring(0, separatorPos);
                        string value = item.Substring(separatorPos + 1);
                        res.Add(name.Trim(), value.Trim());
                    }
                    else
                        Log.Error(item + ": parameter not in format <name>=<value>");
                }

            return res;
        }

        string _path;

    }
}
