/*
 * Covers ValrelioAppDataSource over an app.config holding one SQL Server data source, and the
 * deserializing of install database options. Each test writes its XML through NewFile into a fresh
 * folder, so no test touches another's file. The tests show several rules: names match without
 * regard to case, an update merges into the existing entry, changes reach the file at once, and
 * install options supply default ports and credentials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class DataSourceTests
    {
        /// <summary>
        /// One data source, main, with Data Source, User ID and Password but no Initial Catalog,
        /// under a namespaced application root.
        /// </summary>
        private const string AppConfig = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<application xmlns=\"http://www.vendor.example/valrelio/6.0/xsd\"><ds><dataSources>" +
            "<dataSource name=\"main\" description=\"d\"><providerName>System.Data.SqlClient</providerName><databaseType>Microsoft SQL Server</databaseType>" +
            "<properties><property name=\"Data Source\">127.0.0.1</property><property name=\"User ID\">sa</property><property name=\"Password\">pw</property></properties></dataSource>" +
            "</dataSources></ds></application>";

        private static string NewFile(string content)
        {
            var path = Path.Combine(TestEnvironment.NewFolder("app"), "app.config");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// No ProviderName is set, so the provider must come from DatabaseType. An Oracle source is
        /// later read back with Oracle.DataAccess.Client.
        /// </summary>
        private static DataSource Source(string name, string databaseType, string password, string dataSource = "127.0.0.1")
        {
            return new DataSource
            {
                Name = name,
                Description = name,
                DatabaseType = databaseType,
                Properties = new List<Property>
                {
                    new Property { Name = "Data Source", Value = dataSource },
                    new Property { Name = "User ID", Value = "app" },
                    new Property { Name = "Password", Value = password }
                }
            };
        }

        [Fact]
        public void DataSourcesAreListedAddedAndUpdated()
        {
            var path = NewFile(AppConfig);
            var sources = new ValrelioAppDataSource(path);

            var main = Assert.Single(sources.DataSourceList);
            // An absent Initial Catalog shows up as an empty string in PropertyDictionary instead
            // of a missing key.
            Assert.Equal("", main.PropertyDictionary["Initial Catalog"]);
            // "MAIN" finds main, so lookup by name ignores case.
            Assert.Equal("pw", sources.GetDataSource("MAIN").PropertyDictionary["Password"]);

            // The first call creates report with password secret. The second, with the same name
            // and a null password, keeps secret and moves Data Source to report-host. The third
            // updates main to Data Source db and keeps its pw. So a null property value leaves the
            // stored one in place.
            sources.AddOrUpdateByName(Source("report", "Oracle", "secret"));
            sources.AddOrUpdateByName(Source("report", "Oracle", null, "report-host"));
            sources.AddOrUpdateByName(Source("main", "Microsoft SQL Server", null, "db"));

            Assert.True(sources.Contains("report"));
            Assert.Equal("db", sources.GetDataSource("main").PropertyDictionary["Data Source"]);
            Assert.Equal("pw", sources.GetDataSource("main").PropertyDictionary["Password"]);

            // A second instance over the same path sees both entries, so AddOrUpdateByName writes
            // the file itself, with no separate save step.
            var saved = new ValrelioAppDataSource(path);
            Assert.Equal(2, saved.DataSourceList.Count);
            var report = saved.GetDataSource("report");
            Assert.Equal("Oracle.DataAccess.Client", report.ProviderName);
            Assert.Equal("report-host", report.PropertyDictionary["Data Source"]);
            Assert.Equal("secret", report.PropertyDictionary["Password"]);
        }

        [Fact]
        public void EntryWithoutDataSourceAndEmptyNameAreRefused()
        {
            // With the Data Source property removed, listing the sources throws. The test pins the
            // exact message text, both here and for an empty name on add.
            var sources = new ValrelioAppDataSource(NewFile(AppConfig.Replace("<property name=\"Data Source\">127.0.0.1</property>", "")));

            Assert.Equal("未指定数据源", Assert.Throws<Exception>(() => sources.DataSourceList).Message);
            Assert.Equal("数据源标识不能为空", Assert.Throws<Exception>(() => sources.AddOrUpdateByName(Source("", "Oracle", "x"))).Message);
        }

        private static InstallDataBase ReadInstallDb(string content)
        {
            return Xml.XmlFileDeserialize<InstallDataBase>(NewFile(content));
        }

        [Fact]
        public void InstallOptionsDefaultThePortsAndFallBackToTheAdminAccount()
        {
            // Port 70000 is beyond the TCP range and becomes 1433. Oracle gives no port and gets
            // 1521. Neither block has a userId child, so both take the admin account. Oracle's
            // lone password child does not replace the admin password either.
            var options = ReadInstallDb("<installDb initDemo=\"true\"><sql addr=\"db\" port=\"70000\" adminUserName=\"sa\" adminPassword=\"sapw\" />" +
                "<oracle addr=\"ora\" adminUserName=\"system\" adminPassword=\"syspw\"><tableSpace name=\"APP\" initSize=\"100\" growthSize=\"10\" /><password>other</password></oracle></installDb>");

            Assert.True(options.InitDemo);
            Assert.Equal(1433, options.SqlDataBase.Port);
            Assert.Equal("sa", options.SqlDataBase.UserId);
            Assert.Equal("sapw", options.SqlDataBase.Password);
            Assert.Equal(1521, options.OracleDataBase.Port);
            Assert.Equal("system", options.OracleDataBase.UserId);
            Assert.Equal("syspw", options.OracleDataBase.Password);
            Assert.Equal(100, options.OracleDataBase.TableSpace.InitSize);

            // Ports within range are kept, and userId and password children, when both are
            // present, win over the admin account.
            options = ReadInstallDb("<installDb><sql port=\"1500\" adminUserName=\"sa\"><userId>app</userId><password>apppw</password></sql>" +
                "<oracle port=\"1600\" adminUserName=\"system\"><userId>ora</userId><password>orapw</password></oracle></installDb>");

            Assert.Equal(1500, options.SqlDataBase.Port);
            Assert.Equal("app", options.SqlDataBase.UserId);
            Assert.Equal("apppw", options.SqlDataBase.Password);
            Assert.Equal(1600, options.OracleDataBase.Port);
            Assert.Equal("ora", options.OracleDataBase.UserId);
            Assert.Equal("orapw", options.OracleDataBase.Password);
        }
    }
}
