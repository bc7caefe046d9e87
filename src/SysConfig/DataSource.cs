/*
 * One named data source: provider, database type and a list of name/value properties. The
 * properties can be read as a dictionary or as the four connection fields of a DbAttr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class DataSource
    {
        [XmlAttribute("name")]
        public string Name;

        [XmlAttribute("description")]
        public string Description { get; set; }

        [XmlElement("providerName")]
        public string ProviderName;

        [XmlElement("databaseType")]
        public string DatabaseType;

        [XmlArrayItem("property")]
        [XmlArray("properties")]
        public List<Property> Properties;


        [XmlIgnore]
        public Dictionary<string, string> PropertyDictionary
        {
            get
            {
                // Returns null, not an empty dictionary, when there are no properties. Duplicate
                // property names make ToDictionary throw.
                return Properties == null || Properties.Count == 0
                           ? null
                           : Properties.ToDictionary(a => a.Name, b => b.Value);
            }
        }

        /// <summary>
        /// Fills a new DbAttr from the properties whose names match the four connection constants,
        /// ignoring case. Other names are ignored, and when a name repeats the last one wins. With
        /// no properties, the DbAttr is returned as created.
        /// </summary>
        public DbAttr GetDbAttr()
        {
            DbAttr db = new DbAttr();
            if (Properties != null)
            {
                Properties.ForEach(a =>
                                       {
                                           if (a.Name.Equals(ConfigValue.DataBaseConstStr.DATASOURCE, StringComparison.CurrentCultureIgnoreCase))
                                           {
                                               // This return only ends the lambda call for this
                                               // element, so ForEach goes on with the next
                                               // property.
                                               db.DataSource = a.Value; return;
                                           }

                                           if (a.Name.Equals(ConfigValue.DataBaseConstStr.INITIALCATALOG, StringComparison.CurrentCultureIgnoreCase))
                                           {
                                               db.InitialCatalog = a.Value;
                                               return;
                                           }

                                           if (a.Name.Equals(ConfigValue.DataBaseConstStr.USERID, StringComparison.CurrentCultureIgnoreCase))
                                           {
                                               db.UserId = a.Value;
                                               return;
                                           }

                                           if (a.Name.Equals(ConfigValue.DataBaseConstStr.PASSWORD, StringComparison.CurrentCultureIgnoreCase))
                                           {
                                               db.Password = a.Value;
                                           }
                                       });
            }
            return db;
        }
    }
}
