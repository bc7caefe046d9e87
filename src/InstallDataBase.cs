/*
 * Describes an install configuration that XmlSerializer reads from an installDb element. It holds
 * flags and paths for demo data and a default configuration, plus optional sql and oracle blocks.
 * Each block holds a server address, a port, an admin account and an optional own account. The
 * database classes adjust values only when they are read. An out-of-range port reads as the
 * product default port. An empty own user id makes both UserId and Password fall back to the admin
 * account. The setters store values unchanged.
 */
using System.Xml.Serialization;

namespace VALRELIO.Services.AccessGate.Common
{


    [XmlRoot("installDb")]
    public class InstallDataBase
    {
        [XmlAttribute("initDemo")]
        public bool InitDemo { get; set; }

        [XmlAttribute("demoScriptPath")]
        public string DemoScriptPath { get; set; }

        [XmlAttribute("setValrelioConfigDefault")]
        public bool SetValrelioConfigDefault { get; set; }

        [XmlAttribute("valrelioConfigPath")]
        public string ValrelioConfigPath { get; set; }

        [XmlElement("sql")]
        public SqlDataBase SqlDataBase { get; set; }

        [XmlElement("oracle")]
        public OracleDataBase OracleDataBase { get; set; }
    }

    public class SqlDataBase
    {
        [XmlAttribute("addr")]
        public string Addr { get; set; }

        /// <summary>
        /// A missing port attribute leaves 0, and 0 or any value outside 1 to 65535 reads as 1433.
        /// For example, port="70000" gives 1433. XmlSerializer writes through the getter, so
        /// serializing the object back stores the corrected value.
        /// </summary>
        private int _port;
        [XmlAttribute("port")]
        public int Port
        {
            get
            {
                if (_port < 1 || _port > 65535)
                {
                    return 1433;
                }
                return _port;
            }
            set { _port = value; }
        }

        [XmlAttribute("adminUserName")]
        public string AdminUserName { get; set; }

        [XmlAttribute("adminPassword")]
        public string AdminPassword { get; set; }

        [XmlElement("InitType")]
        public InitType InitType{ get; set; }

        [XmlElement("initialCatalog")]
        public string InitialCatalog { get; set; }

        /// <summary>
        /// An empty or null own user id makes the getter return AdminUserName, so callers get an
        /// account name either way.
        /// </summary>
        private string _userId;
        [XmlElement("userId")]
        public string UserId
        {
            get
            {
                if (string.IsNullOrEmpty(_userId))
                {
                    return AdminUserName;
                }
                return _userId;
            }
            set
            {
                _userId = value;
            }
        }

        private string _password;
        [XmlElement("password")]
        public string Password
        {
            // The fallback depends on the user id field, not the password field. With no own user
            // id, the admin password is returned even if a password was set. With an own user id,
            // the stored password is returned even when it is null.
            get
            {
                if (string.IsNullOrEmpty(_userId))
                {
                    return AdminPassword;
                }
                return _password;
            }
            set
            {
                _password = value;
            }
        }
    }

    public class OracleDataBase
    {

        [XmlAttribute("addr")]
        public string Addr { get; set; }

        [XmlAttribute("serverName")]
        public string ServerName { get; set; }


        private int _port;

        [XmlAttribute("port")]
        public int Port
        {
            get
            {
                // Same range rule as SqlDataBase.Port, with 1521 returned for 0 or out-of-range
                // input.
                if (_port < 1 || _port > 65535)
                {
                    return 1521;
                }
                return _port;
            }
            set { _port = value; }
        }

        [XmlAttribute("adminUserName")]
        public string AdminUserName { get; set; }

        [XmlAttribute("adminPassword")]
        public string AdminPassword { get; set; }

        [XmlElement("tableSpace")]
        public TableSpace TableSpace { get; set; }

        [XmlElement("initType")]
        public InitType InitType { get; set; }

        private string _userId;
        [XmlElement("userId")]
        public string UserId
        {
            get
            {
                if (string.IsNullOrEmpty(_userId))
                {
                    return AdminUserName;
                }
                return _userId;
            }
            set
            {
                _userId = value;
            }
        }

        private string _password;
        /// <summary>
        /// Without an own account the admin password is returned, as for UserId.
        /// </summary>
        [XmlElement("password")]
        public string Password
        {
            get
            {
                if (string.IsNullOrEmpty(_userId))
                {
                    return AdminPassword;
                }
                return _password;
            }
            set
            {
                _password = value;
            }
        }
    }


    /// <summary>
    /// Tablespace settings read from attributes; a missing int attribute stays 0.
    /// </summary>
    public class TableSpace
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("path")]
        public string Path { get; set; }

        [XmlAttribute("initSize")]
        public int InitSize { get; set; }

        [XmlAttribute("growthSize")]
        public int GrowthSize { get; set; }
    }


}
