/*
 * A named group of key/value settings read from configValue elements, with a dictionary view built
 * from them on demand.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class ConfigGroup
    {
        public ConfigGroup()
        {
            // Starting with an empty list means a group with no configValue elements still has an
            // empty list, not null.
            ConfigValue = new List<ConfigValue>();
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("description")]
        public string Description { get; set; }

        [XmlElement("configValue")]
        public List<ConfigValue> ConfigValue { get; set; }

        [XmlIgnore]
        public Dictionary<string,string> ConfigKeyValue
        {
            get
            {
                // A new dictionary is built on every read, so edits to it do not change
                // ConfigValue. A duplicate or null key makes Add throw.
                var dictionary = new Dictionary<string, string>(10);
                if (ConfigValue != null)
                {
                    foreach (var configValue in ConfigValue)
                    {
                        dictionary.Add(configValue.Key, configValue.Value);
                    }
                }
                return dictionary;
            }
        }
    }
}
