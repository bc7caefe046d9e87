/*
 * Wraps one Oracle connection, built from host, service name and credentials, for provisioning
 * work: checking, creating and dropping tablespaces and users, and installing a helper function.
 * The connection opens on first use through CreateDbCommand and stays open until Dispose. The
 * existence checks bind names as parameters and compare them case-insensitively. The DDL
 * statements instead splice names through QuoteName, which quotes and upper-cases them, and
 * passwords through QuotePassword, which quotes them as given.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Text;

namespace VALRELIO.Services.AccessGate.Common
{
    public class OracleClient : IDisposable
    {
        /// <summary>
        /// 连接的IP，端口default 1521，服务名(用户名，密码由GetConnectString加入)
        /// </summary>
        const string ConnectString =
            "Data Source=(Description=(Address_list=(Address=(Protocol=TCP)(Host={0})(port=1521)))(connect_data=(SERVER=DEDICATED)(Service_name={1})));";

        /// <summary>
        /// Created in the constructor with its connection string but not opened; this instance owns
        /// it, and Dispose releases it.
        /// </summary>
        private OracleConnection _con;

        public string Addr { get; set; }
        public string DataSource { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public string TableSpaceName { get; set; }

        public static string GetConnectString(string serverHost, string serviceName, string userId, string password)
        {
            // The port is fixed at 1521 and the server is dedicated. For example, host db1 and
            // service orcl give (Host=db1)(port=1521) and (SERVER=DEDICATED)(Service_name=orcl).
            // A user or password holding a separator or a quote is quoted.
            var builder = new StringBuilder(string.Format(ConnectString, serverHost, serviceName));
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "User Id", userId);
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "password", password);
            return builder.Append(';').ToString();
        }

        public OracleClient(string dataSource, string userId, string password, string addr = "localhost", string tableSpaceName = "system")
        {
            // A null or empty addr falls back to localhost. dataSource is used as the Oracle
            // service name, so "orcl" gives (Service_name=orcl). TableSpaceName becomes the
            // default for CheckTableSpace.
            Addr = String.IsNullOrEmpty(addr) ? "localhost" : addr;
            DataSource = dataSource;
            UserId = userId;
            Password = password;
            TableSpaceName = tableSpaceName;
            _con = new OracleConnection()
                {
                    ConnectionString =
                        GetConnectString(Addr, DataSource, UserId, Password)
                };
        }

        /// <summary>
        /// Opens the database connection with the setting.
        /// </summary>
        public void Open()
        {
            // Runs before every command, so only the first call actually opens the connection.
            if (_con.State != ConnectionState.Open)
            {
                _con.Open();
            }
        }

        /// <summary>
        /// Oracle 不支持对数据库进行更改
        /// </summary>
        /// <param name="databaseName"></param>
        [Obsolete("Oracle 不支持对数据库进行更改")]
        public void ChangeDatabase(string databaseName)
        {
        }

        public object ExecuteScalar(string sqlStr)
        {
            // The command is disposed after the call, while the connection stays open for later
            // calls.
            using (var cmd = CreateDbCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sqlStr;
                return cmd.ExecuteScalar();
            }
        }

        OracleCommand CreateDbCommand()
        {
            Open();
            return _con.CreateCommand();
        }

        /// <summary>
        /// 检察表空间是否存在
        /// </summary>
        /// <param name="tableSpaceName"></param>
        /// <returns></returns>
        public bool CheckTableSpace(string tableSpaceName = null)
        {
            // Only null falls back to TableSpaceName; an empty string is queried as given.
            if (tableSpaceName == null)
                tableSpaceName = TableSpaceName;
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT * FROM dba_tablespaces where upper(tablespace_name)=upper(:tableSpaceName)";
            cmd.Parameters.AddWithValue("tableSpaceName", (object)tableSpaceName ?? DBNull.Value);
            // ExecuteOracleScalar returns null when the query yields no row, so any matching row
            // means the tablespace exists. Both sides are upper-cased before they are compared.
            return cmd.ExecuteOracleScalar() != null;
        }
        /// <summary>
        /// 检察登录用户
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool CheckUser(string userId)
        {
            // A null or empty user id returns false without touching the database.
            if (string.IsNullOrEmpty(userId)) return false;
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "select *  From All_Users where Upper(UserName)=upper(:userId)";
            cmd.Parameters.AddWithValue("userId", userId);
            return cmd.ExecuteOracleScalar() != null;
        }

        public void CreateTableSpace( TableSpace tableSpace, bool isDelExits = false)
        {
            if (isDelExits && CheckTableSpace(tableSpace.Name))
                DeleteTableSpace(tableSpace.Name);
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            // Example: Name "app", InitSize 100 and GrowthSize 10 give CREATE TABLESPACE "APP"
            // DATAFILE 'app.dbf' size 100M reuse AUTOEXTEND ON NEXT 10M. QuoteName upper-cases the
            // identifier, but the file name keeps its original case, with single quotes doubled.
            // REUSE lets an existing file of that name be taken over.
            cmd.CommandText = String.Format("CREATE TABLESPACE {0} DATAFILE '{1}.dbf' size {2}M reuse AUTOEXTEND ON NEXT {3}M MAXSIZE UNLIMITED extent management local", QuoteName(tableSpace.Name), tableSpace.Name.Replace("'", "''"), tableSpace.InitSize, tableSpace.GrowthSize);
            
            cmd.ExecuteOracleScalar();
        }

        public void DeleteTableSpace(string tableSpaceName)
        {
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            // INCLUDING CONTENTS also drops the objects in the tablespace. Without AND DATAFILES,
            // Oracle leaves the data file on disk.
            cmd.CommandText = String.Format("drop TABLESPACE {0} including contents", QuoteName(tableSpaceName));

            cmd.ExecuteOracleScalar();

        }
        public void CreateUser(string userId, string password, string defaultTableSpace, bool isDelExits = false)
        {
            // With isDelExits, an existing user is first dropped with cascade, which removes its
            // objects. Creation and grants run as two separate statements, so a failing grant
            // leaves the user created without the privileges.
            if (isDelExits && CheckUser(userId))
                DeleteUser(userId); 
            // QuoteName upper-cases the user, so "scott" becomes "SCOTT", the form CheckUser's
            // upper() comparison finds. The temporary tablespace is always Temp.
            ExecuteScalar(string.Format("create user {0} identified by {1} default tablespace {2} temporary tablespace Temp",QuoteName(userId),QuotePassword(password),QuoteName(defaultTableSpace)));
            ExecuteScalar(string.Format(@"grant connect,resource,UNLIMITED TABLESPACE,CREATE SESSION,ALTER SESSION,CREATE TABLE,
CREATE ANY TABLE,CREATE CLUSTER,CREATE SYNONYM,CREATE VIEW,CREATE SEQUENCE,CREATE DATABASE LINK,
CREATE PROCEDURE,CREATE TRIGGER,CREATE TYPE,CREATE OPERATOR,CREATE INDEXTYPE to {0}", QuoteName(userId)));
        }
        public void ModifyUser(string userId, string password, string defaultTableSpace)
        {
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format("alter user {0} identified by {1}  DEFAULT tablespace {2} Temporary TABLESPACE Temp", QuoteName(userId), QuotePassword(password), QuoteName(defaultTableSpace));
            cmd.ExecuteOracleScalar();
        }
        public void DeleteUser(string userId)
        {
            OracleCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format("drop user {0} cascade", QuoteName(userId));
            cmd.ExecuteOracleScalar();
        }

        private static string QuoteName(string name)
        {
            // Empty names and names containing a double quote or NUL are refused, since either
            // would break the quoted identifier. Upper-casing matches how Oracle stores unquoted
            // names.
            if (string.IsNullOrEmpty(name) || name.IndexOf('"') >= 0 || name.IndexOf('\0') >= 0)
                throw new ArgumentException("Invalid Oracle name.", "name");
            return "\"" + name.ToUpperInvariant() + "\"";
        }

        private static string QuotePassword(string password)
        {
            // The password is quoted but keeps its case, since a quoted password is taken
            // literally; the same characters are refused as in QuoteName.
            if (string.IsNullOrEmpty(password) || password.IndexOf('"') >= 0 || password.IndexOf('\0') >= 0)
                throw new ArgumentException("Invalid Oracle password.", "password");
            return "\"" + password + "\"";
        }

        /// <summary>
        /// 初始化Gsql系统 和 调试用的存储过程
        /// </summary>
        /// <param name="defaultDataBase">GTP数据库名称</param>
        /// <param name="isDelExits"></param>
        public void InitGsql(string defaultDataBase, bool isDelExits = false)
        {
            // ChangeDatabase has an empty body, so both calls do nothing and ExistsTable is
            // created in the connected user's schema. CREATE OR REPLACE lets reruns overwrite it.
            // The function returns 1 when user_tables holds the upper-cased name, and 0 otherwise.
            ChangeDatabase(defaultDataBase);
            ExecuteScalar(@"CREATE OR REPLACE FUNCTION ExistsTable(table_name in varchar2) return number IS	isExists number;
BEGIN
	declare num number default 0;
	begin
		select count(1) into num from user_tables where table_name = upper(ExistsTable.table_name);
		if num > 0 then isExists := 1;else isExists := 0;	end if;
	end;
	return isExists;
END ExistsTable;");
            ChangeDatabase(TableSpaceName);
        }

        public void Dispose()
        {
            // Closes only when the connection is not already closed; disposes it either way.
            if (_con.State != ConnectionState.Closed)
            {
                _con.Close();
            }
            _con.Dispose();
        }
    }
}
