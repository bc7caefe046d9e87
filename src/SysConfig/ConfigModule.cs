/*
 * A named module holding the setting groups read from group elements; the constructor starts the
 * list empty, not null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class ConfigModule
    {
        public ConfigModule()
        {
            Group=new List<ConfigGroup>();
        }
        
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("group")]
        public List<ConfigGroup> Group { get; set; }
    }
}
