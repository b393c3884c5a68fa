/*
 * Name/value settings passed between command files, channel types and status reports. ConfigParams
 * keeps one ConfigParam per name in a dictionary and enumerates them.
 */
using System.Collections.Generic;
using System.Collections;
using Service.Logging;

namespace Service.Channels
{
    public class ConfigParam
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ConfigParams : IEnumerable<ConfigParam>
    {
        private IDictionary<string, ConfigParam> _params = new Dictionary<string, ConfigParam>(5);
        /// <summary>
        /// Adding a name that already exists replaces its entry.
        /// </summary>
        public void Add(string name, string value)
        {
            ConfigParam cp = new ConfigParam();
            cp.Name = name;
            cp.Value = value;
            _params[name] = cp;
        }

        /// <summary>
        /// A bool is stored as its ToString text, "True" or "False".
        /// </summary>
        public void Add(string name, bool value)
        {
            Add(name, value.ToString());
        }

        /// <summary>
        /// Names match case-sensitively. An absent name returns defValue, while a present name
        /// holding null returns null.
        /// </summary>
        public string Get(string name, string defValue)
        {
            ConfigParam conf;
            if (_params.TryGetValue(name, out conf))
                return conf.Value;
            else
                return defValue;
        }

        public string Get(string name)
        {
            return Get(name, null);
        }

        public IEnumerator<ConfigParam> GetEnumerator()
        {
            return _params.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _params.Values.GetEnumerator();
        }
    }

}
