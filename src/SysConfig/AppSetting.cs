/*
 * XML-bound pair: the name attribute fills Name, the element text fills Value.
 */
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig {
    public class AppSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
