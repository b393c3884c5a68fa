/*
 * Loads channel configuration files and saves channel state back, always on the configuration
 * worker thread. Each file holds a root Channel element: its name attribute selects the channel,
 * and its child elements become name/value parameters. Loading creates or reconfigures that
 * channel. Saving writes the channel's current parameters in the same shape, or deletes the file
 * once the channel is closed.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using Service.Channels;
using Service.Logging;

namespace Service
{
	class ConfFile
	{
		/// <summary>
		/// Returns at once; parsing runs later on the configuration thread, and any load or parse
		/// error is only logged there. The resolver is cleared so that no external resources are
		/// fetched while loading.
		/// </summary>
		public static void Open(string file)
		{
			WorkingThread.ConfigurationThread.AddTask(() =>
			{
				try
				{
					Log.Message("Parsing file " + file);
					var doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load(file);
					ParseConfFile(doc);
				}
				catch (Exception e)
				{
					Log.Error(e);
				}
			});
		}

		/// <summary>
		/// Must run on the configuration thread. Only top-level nodes are examined: a Channel
		/// element without a name attribute is parsed but applied to no channel, and any other
		/// top-level node is logged as unknown.
		/// </summary>
		private static void ParseConfFile(XmlDocument doc)
		{
			WorkingThread.ConfigurationThread.AssertContext();
			string name;
			ConfigParams conf;
			foreach (XmlNode node in doc.ChildNodes)
			{
				if (node.Name == "Channel")
				{
					ParseChannelAttributes(node.Attributes, out name);
					ParseChannelNodes(node.ChildNodes, out conf);
					if (name != null)
						ChannelsFactory.Instance.GetOrCreateChannel(name).Configure(conf);
				}
				else
					Log.Error(node.Name + ": unknown node");
			}
		}

		/// <summary>
		/// Each child's element name and inner text become one parameter, so nested markup is
		/// flattened to its text.
		/// </summary>
		private static void ParseChannelNodes(XmlNodeList nodes, out ConfigParams conf)
		{
			conf = new ConfigParams();
			foreach (XmlNode node in nodes)
				conf.Add(node.Name, node.InnerText);
		}

		private static void ParseChannelAttributes(XmlAttributeCollection attributes, out string name)
		{
			name = null;
			foreach (XmlAttribute atrib in attributes)
			{
				if (atrib.Name == "name")
					name = atrib.Value;
				else
					Log.Error(atrib.Name + ": unknown attribute");
			}
		}

		/// <summary>
		/// Must run on the configuration thread; errors are logged and never thrown to the caller.
		/// </summary>
		public static void DumpChannel(Channel channel)
		{
			WorkingThread.ConfigurationThread.AssertContext();
			try
			{
				string file = FileManager.Instance.GetConfFilePath(channel.Name);
				if (channel.Closed)
					File.Delete(file);
				else
					SaveState(channel, file);
			}
			catch (Exception e)
			{
				Log.Error("Error dumpgin channel " + channel.Name, e);
			}
		}

		private static void SaveState(Channel channel, string file)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				var root = doc.CreateElement("Channel");
				doc.AppendChild(root);
				AddChannelAttributes(channel, root);
				AddChannelNodes(channel, root);
				doc.Save(file);
			}
			catch (Exception e)
			{
				Log.Error(string.Format("Error dumping channel {0} into file {1}", channel.Name, file), e);
			}
		}

		/// <summary>
		/// Passwords are masked in the log, while the file receives each value as the channel type
		/// returns it; for the FTP client that is the Base64 form.
		/// </summary>
		private static void AddChannelNodes(Channel channel, XmlElement root)
		{
			foreach (var param in channel.GetCurrentConfig())
			{
                Log.Message("DEBUG *** [" + param.Name + "]=[" + (param.Name == "password" ? "********" : param.Value) + "]");
				var elt = root.OwnerDocument.CreateElement(param.Name);
				elt.InnerText = param.Value;
				root.AppendChild(elt);
			}
		}

		private static void AddChannelAttributes(Channel channel, XmlElement root)
		{
			var attr = root.OwnerDocument.CreateAttribute("name");
            Log.Message("DEBUG *** [" + channel.Name + "]");
			attr.Value = channel.Name;
			root.Attributes.Append(attr);
		}
	}
}
