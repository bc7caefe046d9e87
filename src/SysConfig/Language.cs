/*
 * Wraps the text content of one XML element as Value.
 */
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class Language
    {
        [XmlText]
        public string Value { get; set; }
    }
}
