/*
 * One setting, with the key taken from the key attribute and the value from the element's text.
 * The nested constants are the property names that DataSource and ValrelioAppDataSource match and
 * write for connection settings.
 */
using System.Web;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class ConfigValue
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlText]
        public string Value { get; set; }

        public static class DataBaseConstStr
        {
            [XmlIgnore]
            public static string PROVIDERNAME = "providerName";
            [XmlIgnore]
            public static string DATABASETYPE = "databaseType";
            [XmlIgnore]
            public static string DATASOURCE = "Data Source";
            [XmlIgnore]
            public static string INITIALCATALOG = "Initial Catalog";
            [XmlIgnore]
            public static string USERID = "User ID";
            [XmlIgnore]
            public static string PASSWORD = "Password";
        }
    }


}
