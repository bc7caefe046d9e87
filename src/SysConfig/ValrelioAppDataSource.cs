/*
 * Reads and edits the data source entries of an XML configuration file in place. The constructor
 * loads the file, registers the root element's namespace under the prefix ns for the XPath
 * queries, and selects the dataSource nodes. DataSourceList turns those nodes into DataSource
 * objects through the private GetDataSource, and Contains and the public GetDataSource search that
 * list by name. AddOrUpdateByName edits or appends the matching node and then calls Save. Save
 * writes the whole document back to FilePath, reselects the nodes and drops the cached list, so
 * the next read shows the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    public  class ValrelioAppDataSource
    {
        /// <summary>
        /// The loaded document, kept for the object's lifetime; every edit is made on it and
        /// written out by Save.
        /// </summary>
        private XmlDocument _bizConfig;

        /// <summary>
        /// The current dataSource elements; GetDataSourceNode searches these, and Save replaces
        /// them after each write.
        /// </summary>
        private XmlNodeList dataSourceNodes;
        /// <summary>
        /// Maps the prefix ns to the root element's namespace. In XPath, unprefixed names match
        /// only elements in no namespace, so every query here uses ns.
        /// </summary>
        private XmlNamespaceManager namespaceManager = null;

        /// <summary>
        /// Save reads this public field at each write. Changing it after construction sends later
        /// saves to another file, while the document stays the one loaded from the first path.
        /// </summary>
        public string FilePath;

        /// <summary>
        /// Cache for DataSourceList; it is null until the first read and again after each Save.
        /// </summary>
        private List<DataSource> dataSourceList;

        public ValrelioAppDataSource(string filePath)
        {
            this.FilePath = filePath;
            _bizConfig = new XmlDocument();
            // Load throws if the file is missing or is not well-formed XML, so no object is
            // created for such a file.
            _bizConfig.Load(filePath);

            XmlNode root = _bizConfig.DocumentElement;

            // The manager must exist before the node query runs, because that query uses the ns
            // prefix.
            namespaceManager = new XmlNamespaceManager(_bizConfig.NameTable);
            namespaceManager.AddNamespace("ns", root.NamespaceURI);
            // Only dataSource elements under ds/dataSources are read; Save takes this node list
            // again after every change.
            dataSourceNodes = SelectDataSourceNodes();

       
        }

        /// <summary>
        /// The list is built once and cached until Save drops it, but an empty result is rebuilt on
        /// every call because only a non-empty cache is returned.
        /// </summary>
        public List<DataSource> DataSourceList
        {
            get
            {
                if (this.dataSourceList != null && this.dataSourceList.Count>0)
                    return this.dataSourceList;

                List<DataSource> dataSourceList = new List<DataSource>();
                if (dataSourceNodes != null)
                {
                    // Nodes are converted in document order. A node without a Data Source or User
                    // ID property throws here, so one such entry makes the whole list fail, and
                    // Contains and GetDataSource with it.
                    dataSourceList.AddRange(dataSourceNodes.Cast<XmlNode>().Select(dsXml => GetDataSource(dsXml)));
                }

                this.dataSourceList= dataSourceList;
                return dataSourceList;
            }
        }

        /// <summary>
        /// Names are compared ignoring case under current culture rules, so "Main" and "MAIN" count
        /// as the same entry.
        /// </summary>
        public bool Contains(string dsName)
        {
            return DataSourceList.Exists(a => a.Name.Equals(dsName,StringComparison.CurrentCultureIgnoreCase));  
        }

        /// <summary>
        /// Returns the first entry whose name matches ignoring case, or null when none does.
        /// </summary>
        public DataSource GetDataSource(string dsName)
        {
            return DataSourceList.FirstOrDefault(a=>a.Name.Equals(dsName,StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Builds a DataSource from one dataSource element. A missing providerName or databaseType
        /// child keeps the SQL Server defaults below, and a missing name or description attribute
        /// becomes an empty string. SelectSingleNode takes the first match, so only the first of
        /// repeated children counts.
        /// </summary>
        private DataSource GetDataSource(XmlNode dataXml)
        {
            string providerName = "System.Data.SqlClient";
            string databaseType = "Microsoft SQL Server";

            string dataSource = "";
            string initialCatalog = "";
            string userId = "";
            string password = "";
            string name = "";
            string description = "";
            XmlAttribute attr = dataXml.Attributes["name"];
            if (attr != null)
            {
                name = attr.Value;
            }

            attr = dataXml.Attributes["description"];
            if (attr != null)
            {
                description = attr.Value;
            }

            XmlNode node = dataXml.SelectSingleNode("ns:providerName",namespaceManager); 
            if (node != null)
                providerName = node.InnerText;
            node = dataXml.SelectSingleNode("ns:databaseType",namespaceManager);
            if (node != null)
                databaseType = node.InnerText;
            // The // step finds a property at any depth under properties. The name in the
            // predicate must match exactly, case included, unlike the case-insensitive matching in
            // DataSource.GetDbAttr.
            node = dataXml.SelectSingleNode("ns:properties//ns:property[@name='Data Source']",namespaceManager);
            // Data Source and User ID are required and throw when absent; Initial Catalog and
            // Password fall back to empty strings.
            if (node == null)
                throw new Exception("未指定数据源");
            dataSource = node.InnerText;
            node = dataXml.SelectSingleNode("ns:properties//ns:property[@name='Initial Catalog']",namespaceManager);
            if (node == null)
                initialCatalog = string.Empty;
            else
                initialCatalog = node.InnerText;
            node = dataXml.SelectSingleNode("ns:properties//ns:property[@name='User ID']",namespaceManager);
            if (node == null)
                throw new Exception("未指定数据库帐号");
            userId = node.InnerText;
            node = dataXml.SelectSingleNode("ns:properties//ns:property[@name='Password']",namespaceManager);
            if (node != null)
                password = node.InnerText;

            DataSource ds = new DataSource();
            ds.Name = name;
            ds.Description = description;
            ds.ProviderName = providerName;
            ds.DatabaseType = databaseType;
            // The result always carries these four properties in this order. Other property
            // elements in the node are not copied.
            var propertyList = new List<Property>(4)
                                   {
                                       new Property()
                                           {
                                               Name =
                                                   ConfigValue.DataBaseConstStr.
                                                   DATASOURCE,
                                               Value = dataSource
                                           },
                                       new Property()
                                           {
                                               Name =
                                                   ConfigValue.DataBaseConstStr.
                                                   INITIALCATALOG,
                                               Value = initialCatalog
                                           },
                                       new Property()
                                           {
                                               Name =
                                                   ConfigValue.DataBaseConstStr.
                                                   USERID,
                                               Value = userId
                                           },
                                       new Property()
                                           {
                                               Name =
                                                   ConfigValue.DataBaseConstStr.
                                                   PASSWORD,
                                               Value = password
                                           }
                                   };
            ds.Properties = propertyList;
            return ds;
        }

        /// <summary>
        /// Searches the node list of the saved document, so an entry appended earlier is found and
        /// updated.
        /// </summary>
        private XmlElement GetDataSourceNode(string dsName)
        {
            foreach (XmlElement dataSource in dataSourceNodes)
            {
                // GetAttribute returns an empty string when the attribute is absent, so a nameless
                // node never matches the non-empty name that AddOrUpdateByName passes.
                var dataSourceName = dataSource.GetAttribute("name");
                if (dataSourceName.Equals(dsName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return dataSource;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes ds into the document under its name, matched ignoring case, and saves the file at
        /// once. ds.Properties must not be null, since both branches iterate it. An existing entry
        /// only gets the given properties set, and its other property elements stay. A new entry
        /// gets exactly the properties in ds.Properties.
        /// </summary>
        public void AddOrUpdateByName(DataSource ds)
        {
            string dsName = ds.Name;
            // An empty name is rejected before any change, because the name is the key used to
            // find the entry again.
            if(string.IsNullOrEmpty(dsName))
                throw new Exception("数据源标识不能为空");
            XmlElement dataSourceNode = GetDataSourceNode(dsName);
            if (dataSourceNode != null)
            {
                dataSourceNode.SetAttribute("description", ds.Description);
                XmlNode node = dataSourceNode.SelectSingleNode("ns:providerName",namespaceManager);
                if (node != null)
                {
                    // The provider text comes from SysConfigManager.GetSqlProvider applied to
                    // DatabaseType; ds.ProviderName is never written.
                    node.InnerText = SysConfigManager.GetSqlProvider(ds.DatabaseType);
                }
                else
                {
                    XmlElement providerNode = _bizConfig.CreateElement("providerName", _bizConfig.DocumentElement.NamespaceURI);
                    providerNode.InnerText = SysConfigManager.GetSqlProvider(ds.DatabaseType);
                    dataSourceNode.AppendChild(providerNode);
                }

                node = dataSourceNode.SelectSingleNode("ns:databaseType",namespaceManager);
                if (node != null)
                {
                    node.InnerText = ds.DatabaseType;
                }
                else
                {
                    XmlElement databaseTypeNode = _bizConfig.CreateElement("databaseType", _bizConfig.DocumentElement.NamespaceURI);
                    databaseTypeNode.InnerText = ds.DatabaseType;
                    dataSourceNode.AppendChild(databaseTypeNode);
                }

                // Reuses the properties element or appends a new one, so that property elements
                // created below have a parent.
                var propertiesNode = dataSourceNode.SelectSingleNode("ns:properties", namespaceManager) ??
                                     dataSourceNode.AppendChild(_bizConfig.CreateElement("properties",_bizConfig.DocumentElement.NamespaceURI));

                foreach (var property in ds.Properties)
                {
                    // A Password property with a null value is skipped, so the stored password is
                    // kept when the caller supplies none.
                    if (property.Name.Equals(ConfigValue.DataBaseConstStr.PASSWORD, StringComparison.CurrentCultureIgnoreCase) && property.Value == null)
                    {
                        continue;
                    }
                    // This lookup uses the direct-child path and an exact-case name. A name that
                    // differs from the stored one only in case finds nothing, and a second
                    // property element is appended.
                    node = dataSourceNode.SelectSingleNode("ns:properties/ns:property[@name='" + property.Name + "']",namespaceManager);
                    if (node != null)
                    {
                        node.InnerText = property.Value;
                    }
                    else
                    {
                        XmlElement propertyNode = _bizConfig.CreateElement("property", _bizConfig.DocumentElement.NamespaceURI);
                        propertyNode.SetAttribute("name", property.Name);
                        propertyNode.InnerText = property.Value;
                        propertiesNode.AppendChild(propertyNode);
                    }
                }

            }
            else
            {


                // Uses the first ds element anywhere in the document; a new one is appended to the
                // root only when none exists.
                var dsNode = _bizConfig.SelectSingleNode("descendant::ns:ds",namespaceManager);
                if (dsNode == null)
                {
                    dsNode= _bizConfig.DocumentElement.AppendChild(_bizConfig.CreateElement("ds", _bizConfig.DocumentElement.NamespaceURI));
                }

                // dataSources is looked for under any ds; when none has one, it is created inside
                // dsNode.
                var dataSources = _bizConfig.SelectSingleNode("descendant::ns:ds/ns:dataSources",namespaceManager);
                if (dataSources == null)
                {
                    dataSources = dsNode.AppendChild(_bizConfig.CreateElement("dataSources", _bizConfig.DocumentElement.NamespaceURI));
                }

                // A new entry's children are written in the order providerName, databaseType,
                // properties. The null-password skip of the update branch does not apply here, so
                // every property is written.
                XmlElement dataSourceElement = _bizConfig.CreateElement("dataSource", _bizConfig.DocumentElement.NamespaceURI);
                dataSourceElement.SetAttribute("name", dsName);
                dataSourceElement.SetAttribute("description", ds.Description);
                XmlElement providerNode = _bizConfig.CreateElement("providerName", _bizConfig.DocumentElement.NamespaceURI);
                providerNode.InnerText = SysConfigManager.GetSqlProvider(ds.DatabaseType);
                dataSourceElement.AppendChild(providerNode);
                XmlElement databaseTypeNode = _bizConfig.CreateElement("databaseType", _bizConfig.DocumentElement.NamespaceURI);
                databaseTypeNode.InnerText = ds.DatabaseType;
                dataSourceElement.AppendChild(databaseTypeNode);
                XmlElement propertiesNode = _bizConfig.CreateElement("properties", _bizConfig.DocumentElement.NamespaceURI);
                foreach (var property in ds.Properties)
                {
                    XmlElement propertyNode = _bizConfig.CreateElement("property", _bizConfig.DocumentElement.NamespaceURI);
                    propertyNode.SetAttribute("name", property.Name);
                    propertyNode.InnerText = property.Value;
                    propertiesNode.AppendChild(propertyNode);
                }
                dataSourceElement.AppendChild(propertiesNode);
                // Appended after the existing entries. Save reselects the node list right after,
                // so later lookups by name include this entry.
                dataSources.AppendChild(dataSourceElement);
            }
            // Each call writes the whole document, so editing several entries costs one file write
            // each.
            Save();
        }



        /// <summary>
        /// The file is written first, then the nodes are reselected and the cache cleared, so the
        /// next DataSourceList read rebuilds from the edited document. If the write throws, the old
        /// node list and cache stay as they were.
        /// </summary>
        private void Save()
        {
           _bizConfig.Save(FilePath);
           dataSourceNodes = SelectDataSourceNodes();
           dataSourceList = null;
        }

        /// <summary>
        /// The descendant axis finds ds elements at any depth under the root. Only dataSource
        /// elements directly under a ds/dataSources pair are returned.
        /// </summary>
        private XmlNodeList SelectDataSourceNodes()
        {
            return _bizConfig.DocumentElement.SelectNodes("descendant::ns:ds/ns:dataSources/ns:dataSource", namespaceManager);
        }
    }
}
