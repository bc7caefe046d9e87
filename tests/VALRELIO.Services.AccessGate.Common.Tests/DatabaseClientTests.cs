/*
 * Each test builds a client inside using, so it is disposed, and checks only what needs no server.
 * That covers argument checks that fail before connecting and the strings from the static
 * GetConnectString methods. A password holding a semicolon or a key=value pair must still parse
 * back as one value.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    /// <summary>
    /// The rules of the install helpers that hold without a database server, where Mono lets them
    /// run.
    /// </summary>
    public class DatabaseClientTests
    {
        [Fact]
        public void SqlClientRules()
        {
            using (var client = new SqlClient("sa", "pw", "master", "127.0.0.1"))
            {
                // The test expects this to return without error, though no server runs, for a user
                // name equal to the client's own login apart from case.
                client.CreateUser("SA", "pw", "app");
                Assert.False(client.CheckUser(""));
            }
            Assert.Equal("Data Source=db;Initial Catalog=app;User id=u;Password=p;", SqlClient.GetConnectString("db", "app", "u", "p"));
            // A password carrying ;Initial Catalog=master parses back whole, and the catalog stays
            // app. So the builder quotes such values, while the plain case above is left unquoted.
            var quoted = new SqlConnectionStringBuilder(SqlClient.GetConnectString("db", "app", "u", "p;Initial Catalog=master"));
            Assert.Equal("p;Initial Catalog=master", quoted.Password);
            Assert.Equal("app", quoted.InitialCatalog);
        }

        /// <summary>
        /// Host db, service orcl, user u and password p on the default port 1521. Both Oracle
        /// clients must build exactly this string.
        /// </summary>
        private const string OracleConnectString = "Data Source=(Description=(Address_list=(Address=(Protocol=TCP)(Host=db)(port=1521)))(connect_data=(SERVER=DEDICATED)(Service_name=orcl)));User Id=u;password=p;";

        [Fact]
        public void OracleGsqlClientRules()
        {
            using (var client = new OracleGsqlClient("orcl", "system", "pw", null))
            {
                // A null address falls back to localhost, as an empty one does for OracleClient
                // below.
                Assert.Equal("localhost", client.Addr);
                Assert.False(client.CheckUser(null));
                // A double quote in the user name or the password is refused with
                // ArgumentException before any connection is tried.
                Assert.Throws<ArgumentException>(() => client.CreateUser("a\"b", "pw", "USERS"));
                Assert.Throws<ArgumentException>(() => client.CreateUser("app", "p\"w", "USERS"));
            }
            Assert.Equal(OracleConnectString, OracleGsqlClient.GetConnectString("db", "orcl", "u", "p"));
            // A password of p;x is read back whole under the key password.
            Assert.Equal("p;x", new DbConnectionStringBuilder { ConnectionString = OracleGsqlClient.GetConnectString("db", "orcl", "u", "p;x") }["password"]);
        }

        [Fact]
        public void OracleClientRules()
        {
            using (var client = new OracleClient("orcl", "system", "pw", ""))
            {
                // CheckUser binds with AddWithValue, which Mono's OracleParameterCollection lacks.
                Assert.Equal("localhost", client.Addr);
                Assert.Throws<ArgumentException>(() => client.CreateUser("a\"b", "pw", "USERS"));
                Assert.Throws<ArgumentException>(() => client.CreateUser("app", "p\"w", "USERS"));
            }
            Assert.Equal(OracleConnectString, OracleClient.GetConnectString("db", "orcl", "u", "p"));
            Assert.Equal("p;x", new DbConnectionStringBuilder { ConnectionString = OracleClient.GetConnectString("db", "orcl", "u", "p;x") }["password"]);
        }
    }
}
