/*
 * Maps protocol names from channel configuration to channel type classes and back again.
 * CreateType looks up the class and invokes its constructor that takes the channel. Every
 * registered class must therefore implement IChannelType and offer such a constructor. GetTypeName
 * turns a live type object back into its name so channel configuration can be stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Service.Channels.Types
{
	/// <summary>Singleton factory that creates correct type objects by their "protocol" name or actual object's type.</summary>
	class TypeFactory
	{
		#region Private fields
		/// <summary>
		/// Names are case-sensitive keys, so "Serial" fails IsValidTypeName while "serial" passes.
		/// </summary>
		private IDictionary<string, Type>	_types = new Dictionary<string, Type>();
		private IDictionary<Type, string>	_typeNames = new Dictionary<Type, string>();
												// to convert back "protocol" from type, support for persistent storing of channel config
		#endregion

		/// <summary>Connect all types to their names.</summary>
		private TypeFactory()
		{
			// Each class is registered under exactly one name, so building the reverse map cannot
			// hit a duplicate key.
			_types.Add("serial", typeof(Serial));
			_types.Add("tcp client", typeof(TcpClient));
			_types.Add("tcp server", typeof(TcpServer));
			_types.Add("udp client", typeof(UdpClient));
			_types.Add("udp server", typeof(UdpServer));
			_types.Add("ftp client", typeof(FtpClient));
			_types.Add("wsdl", typeof(Wsdl));
			_types.Add("none", typeof(None));

			// create reverse list
			foreach (KeyValuePair<string, Type> one in _types)
				_typeNames.Add(one.Value, one.Key);
		}

		/// <summary>Singleton instance.</summary>
		static private TypeFactory _instance = new TypeFactory();

		/// <summary>Get singleton instance of TypeFactory class.</summary>
		public static TypeFactory Instance { get { return _instance; } }

		/// <summary>See if a type with specified name exists.</summary>
		public bool IsValidTypeName(string name) { return _types.ContainsKey(name); }

		/// <summary>Create instance of type for a channel.</summary>
		public IChannelType CreateType(string name, Channel channel)
		{
			// Callers should check IsValidTypeName first; an unknown name also makes the lookup
			// below throw KeyNotFoundException.
			Trace.Assert(IsValidTypeName(name));
			Type type = _types[name];
			Trace.Assert(type.GetInterface(typeof(IChannelType).Name) != null);

			// get constructor
			ConstructorInfo ci = type.GetConstructor(new Type[] { channel.GetType() });
			Trace.Assert(ci != null);

			// create
			return (IChannelType) ci.Invoke(new object[] { channel });
		}

		/// <summary>Get protocol by type object.</summary>
		public string GetTypeName(IChannelType type)
		{
			// Throws KeyNotFoundException for an object whose class is not registered in the
			// constructor.
			return _typeNames[type.GetType()];
		}
	};
}
