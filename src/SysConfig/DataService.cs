/*
 * Holds the data sources read from dataSources/dataSource elements and picks out the one named
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public class DataService
    {
        [XmlArrayItem("dataSource")]
        [XmlArray("dataSources")]
        public List<DataSource> DataSources { get; set; }

        [XmlIgnore]
        public DataSource Default
        {
            get
            {
                if (DataSources != null)
                {
                    // Names are compared ignoring case, so the first entry named "Default" or
                    // "DEFAULT" is returned. The result is null when the list is null or has no
                    // such entry.
                    return DataSources.FirstOrDefault(a => a.Name.Equals("default", StringComparison.CurrentCultureIgnoreCase));
                }
                return null;

            }
        }
    }
}
