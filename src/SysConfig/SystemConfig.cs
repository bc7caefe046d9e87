/*
 * XML shape of the system section: a language element and an appSettings list of appSetting items,
 * which SysConfigManager.AppSetting searches and edits.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class SystemConfig
    {
        [XmlElement("language")]
        public Language Language { get; set; }
        [XmlArray("appSettings")]
        [XmlArrayItem("appSetting")]
        public List<AppSetting> AppSetting { get; set; }
    }
}
