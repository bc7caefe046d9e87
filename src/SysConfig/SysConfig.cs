/*
 * Root of the application configuration document, read from an application element in a fixed
 * namespace. It holds system settings, modules, the data service, installed apps and a stamp
 * attribute read as LastWriteTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    [XmlRoot(ElementName = "application", Namespace = "http://www.vendor.example/valrelio/6.0/xsd")]
    public class SysConfig
    {
        public SysConfig()
        {
            Module = new List<ConfigModule>();
        }

        [XmlElement("system")]
        public SystemConfig SystemConfig { get; set; }

        [XmlElement("module")]
        public List<ConfigModule> Module;

        [XmlElement("ds")]
        public DataService DataService;

        [XmlArrayItem("app")]
        [XmlArray("apps")]
        public List<ValrelioApp> Apps { get; set; }

        [XmlAttribute("stamp")]
        public DateTime LastWriteTime;

        public ConfigModule GetModule(string moduleName)
        {
            // Null when there are no modules; otherwise the first module whose name matches
            // exactly, case included.
            if (Module == null || Module.Count < 1)
            {
                return null;
            }
            return Module.FirstOrDefault(a => a.Name == moduleName);
        }

        [XmlIgnore]
        public string this[string key]
        {
            get
            {
                // Returns null when the setting list itself is null, but an empty string when no
                // setting matches the key, which is compared ignoring case.
                if (SystemConfig.AppSetting == null)
                    return null;

                var setting = SystemConfig.AppSetting.FirstOrDefault(a => a.Name.Equals(key, StringComparison.CurrentCultureIgnoreCase));
                if (setting != null)
                    return setting.Value;
                return "";
            }
        }
    }
}
