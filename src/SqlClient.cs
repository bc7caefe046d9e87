/*
 * Runs administrative T-SQL against SQL Server through one SqlConnection built in the constructor.
 * Each command method goes through CreateDbCommand, so the connection opens on first use and stays
 * open until Dispose. Database names and login names are wrapped by QuoteName, and string
 * constants by QuoteLiteral, before being formatted into the text. CreateUser and InitGsql switch
 * to another database for their work and then switch back to InitialCatalog. The four properties
 * are read once, in the constructor, to build the connection string, so setting them later does
 * not change the connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Sql客户端
    /// </summary>
    public class SqlClient : IDisposable
    {
        /// <summary>
        /// 获取或设置候选的Sql客户端IP
        /// </summary>
        public string DataSource { get; set; }

        public string UserId { get; set; }

        public string Password { get; set; }

        public string InitialCatalog { get; set; }
        /// <summary>
        /// The one connection shared by every command of this object; commands are created on it
        /// and run one at a time.
        /// </summary>
        private SqlConnection _con;

        /// <summary>
        /// 获取连接语句
        /// </summary>
        /// <param name="serverHost"></param>
        /// <param name="initialCatalog"></param>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string GetConnectString(string serverHost, string initialCatalog, string userId, string password)
        {
            // Example: ("localhost", "master", "u", "p") gives "Data Source=localhost;Initial
            // Catalog=master;User id=u;Password=p;". A value holding a separator or a quote is
            // quoted, so it can't end its own keyword or add another.
            var builder = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "Data Source", serverHost);
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "Initial Catalog", initialCatalog);
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "User id", userId);
            DbConnectionStringBuilder.AppendKeyValuePair(builder, "Password", password);
            // The trailing semicolon closes the last pair, as in the example above.
            return builder.Append(';').ToString();
        }

        /// <summary>
        /// 初始化连接
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="initialCatalog"></param>
        /// <param name="dataSource"></param>
        public SqlClient(string userId, string password, string initialCatalog = "master", string dataSource = "localhost")
        {
            DataSource = dataSource;
            UserId = userId;
            Password = password;
            InitialCatalog = initialCatalog;
            // The connection string is fixed here; the connection itself is not opened until the
            // first command.
            _con = new SqlConnection { ConnectionString = GetConnectString(DataSource, InitialCatalog, UserId, Password) };
        }

        /// <summary>
        /// 转义标识符
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string QuoteName(string name)
        {
            // Closing brackets inside the name are doubled so the name can't end its own brackets;
            // for example "db]x" becomes "[db]]x]".
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// 转义字符串常量
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string QuoteLiteral(string value)
        {
            // Only doubles single quotes and adds no surrounding quotes, so callers must place the
            // result between quotes themselves; "O'Hara" becomes "O''Hara".
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// 打开连接
        /// </summary>
        public void Open()
        {
            // Calling this repeatedly is harmless once the connection is open, which lets every
            // command method call it first.
            if (_con.State != ConnectionState.Open) _con.Open();
        }

        /// <summary>
        /// 切换数据库
        /// </summary>
        /// <param name="databaseName"></param>
        public void ChangeDatabase(string databaseName)
        {
            Open();
            // SqlConnection.ChangeDatabase needs an open connection, hence the Open just before
            // it.
            _con.ChangeDatabase(databaseName);
        }

        /// <summary>
        /// 执行命令，取得一结果
        /// </summary>
        /// <param name="sqlStr"></param>
        /// <returns></returns>
        public object ExecuteScalar(string sqlStr)
        {
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = sqlStr;
            // Returns the first column of the first row, or null when the text yields no rows.
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// 创建命令
        /// </summary>
        /// <returns></returns>
        private SqlCommand CreateDbCommand()
        {
            Open();
            return _con.CreateCommand();
        }

        /// <summary>
        /// 检查实体类
        /// </summary>
        /// <param name="initialCatalog"></param>
        /// <returns></returns>
        public bool CheckInitialCatalog(string initialCatalog = null)
        {
            // A null argument checks the database named by InitialCatalog.
            if (initialCatalog == null) initialCatalog = InitialCatalog;
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "select * from master..sysdatabases where name=@name";
            cmd.Parameters.AddWithValue("@name", (object)initialCatalog ?? DBNull.Value);
            // ExecuteScalar gives null when no sysdatabases row matches, so a non-null result
            // means the database exists.
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// 创建实体类
        /// </summary>
        /// <param name="initialCatalog"></param>
        /// <param name="isDelExits"></param>
        public void CreateInitialCatalog(string initialCatalog, bool isDelExits = false)
        {
            // The drop runs only when asked for and the database exists; without it, creating a
            // database that already exists makes the server raise an error.
            if (isDelExits && CheckInitialCatalog(initialCatalog)) DeleteInitialCatalog(initialCatalog);
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            // A database name can't be passed as a parameter in CREATE DATABASE, so it is
            // bracket-quoted into the text instead.
            cmd.CommandText = string.Format("create database {0}", QuoteName(initialCatalog));
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// 删除实体类
        /// </summary>
        /// <param name="initialCatalog"></param>
        public void DeleteInitialCatalog(string initialCatalog)
        {
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = string.Format("drop database {0}", QuoteName(initialCatalog));
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// 检查用户
        /// </summary>
        /// <param name="loginname"></param>
        /// <returns></returns>
        public bool CheckUser(string loginname)
        {
            // Null or empty names return false without running a query.
            if (string.IsNullOrEmpty(loginname)) return false;
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "select * from master..syslogins WHERE loginname=@loginname";
            cmd.Parameters.AddWithValue("@loginname", loginname);
            return cmd.ExecuteScalar() != null;
        }


        /// <summary>
        /// 创建用户
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="password"></param>
        /// <param name="defaultDataBase"></param>
        /// <param name="isDelExits"></param>
        public void CreateUser(string userId, string password, string defaultDataBase, bool isDelExits = false)
        {
            // The "sa" login, in any letter case, is left alone: nothing is switched, dropped or
            // created for it.
            if (userId.Equals("sa", StringComparison.CurrentCultureIgnoreCase)) return;
            ChangeDatabase(defaultDataBase);
            // Because of the switch above, the drop runs in defaultDataBase, which is where the
            // database user of that name is removed.
            if (isDelExits && CheckUser(userId)) DeleteUser(userId);
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            // Example: userId "app", password "p", defaultDataBase "db" give CREATE LOGIN [app]
            // WITH PASSWORD = 'p',DEFAULT_DATABASE=[db]; USE [db]; CREATE USER [app] FOR LOGIN
            // [app]; then sp_addrolemember with N'app'. That procedure takes the name as a string
            // constant, which is why the fourth value uses QuoteLiteral, not QuoteName.
            cmd.CommandText = string.Format(
                @"CREATE LOGIN {0} WITH PASSWORD = '{1}',DEFAULT_DATABASE={2};
                        USE {2};
                        CREATE USER {0} FOR LOGIN {0};
                        EXEC sp_addrolemember N'db_owner', N'{3}';", QuoteName(userId), QuoteLiteral(password), QuoteName(defaultDataBase), QuoteLiteral(userId));
            cmd.ExecuteScalar();
            // If the batch throws, this line is not reached and the connection stays on
            // defaultDataBase.
            ChangeDatabase(InitialCatalog);
        }

        public void DeleteUser(string userId)
        {
            SqlCommand cmd = CreateDbCommand();
            cmd.CommandType = CommandType.Text;
            // The database user is dropped from the current database first, then the server login
            // of the same name.
            cmd.CommandText = string.Format("drop user {0};DROP LOGIN {0};", QuoteName(userId));
            cmd.ExecuteScalar();
        }

        /// <summary>
        /// 初始化GSql
        /// </summary>
        /// <param name="defaultDataBase"></param>
        /// <param name="isDelExits"></param>
        public void InitGsql(string defaultDataBase, bool isDelExits = false)
        {
            ChangeDatabase(defaultDataBase);
            // Without this drop, CREATE FUNCTION below fails when EXISTSTABLE already exists in
            // defaultDataBase.
            if (isDelExits) ExecuteScalar("if  exists(select 1 from sysobjects where id = object_id('EXISTSTABLE') and type = 'FN') drop function EXISTSTABLE;");
            // CREATE FUNCTION has to be alone in its batch, so it runs as a separate ExecuteScalar
            // call. The function returns 1 when OBJECT_ID finds a user table (type U) with the
            // given name, else 0.
            ExecuteScalar(@"CREATE FUNCTION [EXISTSTABLE](@table_name varchar(200))RETURNS int AS
BEGIN
	DECLARE	@isExists int;
	if OBJECT_ID(@table_name, N'U') IS NOT NULL	set @isExists = 1;ELSE set @isExists = 0;
	return @isExists;
END");
            ChangeDatabase(InitialCatalog);
        }

        public void Dispose()
        {
            // Close runs only when the connection is not already Closed; Dispose always runs.
            if (_con.State != ConnectionState.Closed)
            {
                _con.Close();
            }
            _con.Dispose();
        }
    }
}
