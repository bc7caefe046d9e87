/*
 * Wraps one Oracle connection made through the GSql client and uses it to run tablespace and user
 * administration and to install a helper function. The constructor stores the settings and builds
 * the connection from them through GetGSqlConnection and GetConnectString. Every query then goes
 * through CreateDbCommand, which opens that shared connection on first use, so callers do not have
 * to call Open first. Names placed in DDL go through QuoteIdentifier or QuotePassword, and values
 * inside string literals go through EscapeLiteral. Dispose closes the connection and then releases
 * it.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Text;
using VALRELIO.Runtime.GSql.Client;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Services.AccessGate.Common
{
    public class OracleGsqlClient : IDisposable
    {
        /// <summary>
        /// Placeholders: {0} host, {1} service name; GetConnectString adds the user and password.
        /// The port is fixed at 1521 and the server is dedicated.
        /// </summary>
        private const string ConnectString = "Data Source=(Description=(Address_list=(Address=(Protocol=TCP)(Host={0})(port=1521)))(connect_data=(SERVER=DEDICATED)(Service_name={1})));";

        /// <summary>
        /// A single connection that every command of this instance shares; the constructor builds
        /// it and Dispose closes and disposes it.
        /// </summary>
        private GSqlConnection _con;

        public string Addr { get; set; }

        public string DataSource { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public string TableSpaceName { get; set; }

        /// <summary>
        /// Fills the host and service name into the template, then appends the user and the
        /// password as key/value pairs and a final ';'. For example, host db1 and service orcl give
        /// ...(Host=db1)(port=1521)...(Service_name=orcl)));, followed by the credentials.
        /// </summary>
        public static string GetConnectString(string serverHost, string serviceName, string userId, string password)
        {
            // A user or password holding a separator or a quote is quoted.
            var builder = new StringBuilder(string.Format(ConnectString, serverHost, serviceName));
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "User Id", userId);
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "password", password);
            return builder.Append(';').ToString();
        }

        /// <summary>
        /// Builds a GSql connection but does not open it. Its builder carries the Oracle connection
        /// string, the native provider name and type, and the translate mode; the constructor
        /// passes THROUGH, and other callers get TRANSLATE by default.
        /// </summary>
        public static GSqlConnection GetGSqlConnection(string serverHost, string serviceName, string userId, string password, string translateMode = "TRANSLATE")
        {
            var builder = new GSqlConnectionStringBuilder { TranslateMode = translateMode };
            builder.NativeConnectionString =
                GetConnectString(serverHost, serviceName, userId,
                    password);
            builder.NativeProvider = "Oracle.DataAccess.Client";
            builder.NativeDBType = "Oracle";

            GSqlConnection connection = GSqlProviderFactory.GetDefaultProviderFactory(NativeDb.Oracle).CreateConnection();
            connection.ConnectionStringBuilder = builder;

            return connection;
        }

        /// <summary>
        /// A null or empty addr falls back to localhost. The connection is built here but is opened
        /// only when the first command runs.
        /// </summary>
        public OracleGsqlClient(string dataSource, string userId, string password, string addr = "localhost", string tableSpaceName = "system")
        {
            Addr = string.IsNullOrEmpty(addr) ? "localhost" : addr;
            DataSource = dataSource;
            UserId = userId;
            Password = password;
            TableSpaceName = tableSpaceName;
            _con = GetGSqlConnection(Addr, DataSource, UserId, Password, "THROUGH");
        }

        /// <summary>
        /// Opens the shared connection only when it is not already open, which lets CreateDbCommand
        /// call it before every command.
        /// </summary>
        public void Open()
        {
            if (_con.State != ConnectionState.Open)
            {
                _con.Open();
            }
        }

        [Obsolete("Oracle 不支持对数据库进行更改")]
        public void ChangeDatabase(string databaseName)
        {
        }

        /// <summary>
        /// Runs any SQL text on the shared connection and returns the command's scalar result;
        /// CreateUser and InitGsql send their statements through here.
        /// </summary>
        public object ExecuteScalar(string sqlStr)
        {
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandText = sqlStr;
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// Opens the connection first, so every returned text command is ready to run on the shared
        /// connection.
        /// </summary>
        private GSqlCommand CreateDbCommand()
        {
            Open();
            return new GSqlCommand
            {
                Connection = _con,
                CommandType = CommandType.Text
            };
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; for example,
        /// O'Hara becomes O''Hara, and null stays null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Rejects a name that is null or empty or that holds a double quote or NUL, then
        /// upper-cases it and wraps it in double quotes, so app_data becomes "APP_DATA". Because of
        /// the upper-casing, names created here still match the upper() comparisons in
        /// CheckTableSpace and CheckUser.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOf('"') >= 0 || name.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("Invalid Oracle identifier.", nameof(name));
            }
            return "\"" + name.ToUpperInvariant() + "\"";
        }

        /// <summary>
        /// Applies the same rejections as QuoteIdentifier but keeps the password in its original
        /// case inside the double quotes.
        /// </summary>
        private static string QuotePassword(string password)
        {
            if (string.IsNullOrEmpty(password) || password.IndexOf('"') >= 0 || password.IndexOf('\0') >= 0)
            {
                throw new ArgumentException("Invalid Oracle password.", nameof(password));
            }
            return "\"" + password + "\"";
        }

        /// <summary>
        /// A null argument means the instance's TableSpaceName. The name is compared
        /// case-insensitively, and any non-null scalar counts as an existing tablespace.
        /// </summary>
        public bool CheckTableSpace(string tableSpaceName = null)
        {
            if (tableSpaceName == null)
            {
                tableSpaceName = TableSpaceName;
            }
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format(
                    "SELECT * FROM dba_tablespaces where upper(tablespace_name)=upper('{0}')",
                    EscapeLiteral(tableSpaceName));
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// A null or empty name returns false without a query; any other name is looked up
        /// case-insensitively in All_Users.
        /// </summary>
        public bool CheckUser(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }
            GSqlCommand cmd = CreateDbCommand();

            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format("select *  From All_Users where Upper(UserName)=upper('{0}')", EscapeLiteral(userId));
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// With isDelExits set, an existing tablespace is first dropped together with its contents.
        /// Sizes are in megabytes: Name app, InitSize 100 and GrowthSize 10 give CREATE TABLESPACE
        /// "APP" DATAFILE 'app.dbf' size 100M reuse AUTOEXTEND ON NEXT 10M and so on.
        /// </summary>
        public void CreateTableSpace(TableSpace tableSpace, bool isDelExits = false)
        {
            if (isDelExits && CheckTableSpace(tableSpace.Name))
            {
                DeleteTableSpace(tableSpace.Name);
            }
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format(
                    "CREATE TABLESPACE {0} DATAFILE '{1}.dbf' size {2}M reuse AUTOEXTEND ON NEXT {3}M MAXSIZE UNLIMITED extent management local",
                    QuoteIdentifier(tableSpace.Name), EscapeLiteral(tableSpace.Name), tableSpace.InitSize, tableSpace.GrowthSize);
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// Drops the tablespace together with its contents; the name passes through
        /// QuoteIdentifier, so it is upper-cased.
        /// </summary>
        public void DeleteTableSpace(string tableSpaceName)
        {
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format("drop TABLESPACE {0} including contents", QuoteIdentifier(tableSpaceName));
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// Creates the user with the given default tablespace and the fixed temporary tablespace
        /// Temp, then grants the listed privileges in a second statement. With isDelExits set, an
        /// existing user is first dropped with cascade, which removes that user's objects.
        /// </summary>
        public void CreateUser(string userId, string password, string defaultTableSpace, bool isDelExits = false)
        {
            if (isDelExits && CheckUser(userId))
            {
                DeleteUser(userId);
            }
            ExecuteScalar(string.Format("create user {0} identified by {1} default tablespace {2} temporary tablespace Temp", QuoteIdentifier(userId), QuotePassword(password), QuoteIdentifier(defaultTableSpace)));
            ExecuteScalar(
                  $"grant connect,resource,UNLIMITED TABLESPACE,CREATE SESSION,ALTER SESSION,CREATE TABLE,\r\nCREATE ANY TABLE,CREATE CLUSTER,CREATE SYNONYM,CREATE VIEW,CREATE SEQUENCE,CREATE DATABASE LINK,\r\nCREATE PROCEDURE,CREATE TRIGGER,CREATE TYPE,CREATE OPERATOR,CREATE INDEXTYPE to {QuoteIdentifier(userId)}");
        }

        /// <summary>
        /// Resets the password, the default tablespace and the temporary tablespace of an existing
        /// user in one ALTER USER statement.
        /// </summary>
        public void ModifyUser(string userId, string password, string defaultTableSpace)
        {
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format("alter user {0} identified by {1}  DEFAULT tablespace {2} Temporary TABLESPACE Temp", QuoteIdentifier(userId),
                    QuotePassword(password), QuoteIdentifier(defaultTableSpace));
            cmd.ExecuteScalar();
        }

        public void DeleteUser(string userId)
        {
            GSqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format("drop user {0} cascade", QuoteIdentifier(userId));
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// Creates or replaces the PL/SQL function ExistsTable, which returns 1 when the connected
        /// user owns a table of the given name, compared upper-cased, and 0 otherwise. For example,
        /// ExistsTable('orders') looks for ORDERS in user_tables.
        /// </summary>
        public void InitGsql()
        {
            ExecuteScalar("CREATE OR REPLACE FUNCTION ExistsTable(table_name in varchar2) return number IS\tisExists number;\r\nBEGIN\r\n\tdeclare num number default 0;\r\n\tbegin\r\n\t\tselect count(1) into num from user_tables where table_name = upper(ExistsTable.table_name);\r\n\t\tif num > 0 then isExists := 1;else isExists := 0;\tend if;\r\n\tend;\r\n\treturn isExists;\r\nEND ExistsTable;");
        }

        /// <summary>
        /// Closes the connection unless it is already closed, then disposes it.
        /// </summary>
        public void Dispose()
        {
            if (_con.State != ConnectionState.Closed)
            {
                _con.Close();
            }
            _con.Dispose();
        }
    }
}
