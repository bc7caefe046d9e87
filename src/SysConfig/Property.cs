/*
 * One named property: the name attribute, with the element's text as value.
 */
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class Property
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlText]
        public string Value;
    }
}
