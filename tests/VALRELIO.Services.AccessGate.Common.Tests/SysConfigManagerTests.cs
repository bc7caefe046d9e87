/*
 * Tests SysConfigManager.Instance against the system config file that TestEnvironment.Install
 * prepares. Reads go through the manager, which adds missing keys and saves changes back to the
 * file. ReadFile deserializes the file straight from disk, so each test checks what was saved
 * rather than the manager's cached state. The last test edits the file from outside and waits for
 * the manager to reload it.
 */
using System;
using System.IO;
using System.Linq;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class SysConfigManagerTests
    {
        public SysConfigManagerTests()
        {
            TestEnvironment.Install();
        }

        private static SysConfig.SysConfig ReadFile()
        {
            return Xml.XmlFileDeserialize<SysConfig.SysConfig>(TestEnvironment.ConfigPath);
        }

        [Fact]
        public void AppSettingChangeIsSavedAndReadBack()
        {
            Assert.Equal("Master", SysConfigManager.Instance.AppSetting("LocalMachineServerType"));

            var value = Guid.NewGuid().ToString("N");
            // The two-argument call stores the value and returns it, and the file on disk is
            // checked for it afterwards.
            Assert.Equal(value, SysConfigManager.Instance.AppSetting("UpdateWebsiteName", value));

            var text = File.ReadAllText(TestEnvironment.ConfigPath);
            Assert.Contains("xmlns=\"http://www.vendor.example/valrelio/6.0/xsd\"", text);
            // A save writes the namespace and a stamp attribute, and the LastWriteTime read back
            // must be less than a minute old.
            Assert.Contains("stamp=", text);
            var saved = ReadFile();
            Assert.Equal(value, saved[nameof(ConfigConstString.UpdateWebsiteName)]);
            Assert.True(DateTime.Now - saved.LastWriteTime < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void MissingKeyIsAddedAndReadsEmpty()
        {
            var key = "New" + Guid.NewGuid().ToString("N");

            // Reading an unknown key returns empty and also adds the key to the file.
            Assert.Equal("", SysConfigManager.Instance.AppSetting(key));
            Assert.Contains(ReadFile().SystemConfig.AppSetting, a => a.Name == key);
        }

        [Fact]
        public void AddedAppIsSavedWithoutAnAppsElement()
        {
            var app = new ValrelioApp { Id = "1", Name = "portal", InstallPath = "$PLATCODE$\\portal" };

            Assert.True(SysConfigManager.Instance.AddValrelioApp(app));

            var saved = ReadFile().Apps.Single(a => a.Name == "portal");
            // Stored upper-cased with the platform code filled in as DEFAULT, so the placeholder
            // is expanded before saving.
            Assert.Equal("DEFAULT\\PORTAL", saved.InstallPath);
        }

        [Fact]
        public void DefaultDataServiceAndProviders()
        {
            // The yes/no answer is the Key of the returned pair.
            Assert.True(SysConfigManager.Instance.IsInstalledDefaultDataService.Key);
            Assert.Equal("default", SysConfigManager.Instance.DataService.Default.Name);
            // The lookup ignores case, and an unknown database type gives empty rather than null.
            Assert.Equal("System.Data.SqlClient", SysConfigManager.GetSqlProvider("microsoft sql server"));
            Assert.Equal("Oracle.DataAccess.Client", SysConfigManager.GetSqlProvider("ORACLE"));
            Assert.Equal("", SysConfigManager.GetSqlProvider("DB2"));
        }

        [Fact]
        public void DefaultDataSourceWithoutPropertiesIsNotConfigured()
        {
            // A new domain, as the check's first pass is kept for the life of the process.
            Assert.Equal(false, TestEnvironment.InNewDomain(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, () =>
            {
                // With the default's properties cleared in the fresh domain, the check reports
                // false.
                SysConfigManager.Instance.DataService.Default.Properties.Clear();
                AppDomain.CurrentDomain.SetData("result", SysConfigManager.Instance.IsInstalledDefaultDataService.Key);
            }));
        }

        /// <summary>
        /// Builds a default SQL Server data source that carries only the given properties.
        /// </summary>
        private static DataSource DefaultWith(params Property[] properties)
        {
            return new DataSource
            {
                Name = "default",
                Description = "default",
                ProviderName = "System.Data.SqlClient",
                DatabaseType = "Microsoft SQL Server",
                Properties = properties.ToList()
            };
        }

        private static string SavedProperty(string name)
        {
            var property = ReadFile().DataService.Default.Properties.FirstOrDefault(a => a.Name == name);
            // Null means the property is absent from the saved file.
            return property == null ? null : property.Value;
        }

        [Fact]
        public void ModifyDataBaseSkipsOnlyANullPasswordAndSavesAddedProperties()
        {
            var catalog = Guid.NewGuid().ToString("N");
            // The password has a null value, which ModifyDataBase skips, while the catalog is
            // saved.
            SysConfigManager.Instance.ModifyDataBase(DefaultWith(
                new Property { Name = "Password", Value = null },
                new Property { Name = "Initial Catalog", Value = catalog }));

            Assert.Equal(catalog, SysConfigManager.Instance.DataService.Default.PropertyDictionary["Initial Catalog"]);
            Assert.Equal(catalog, SavedProperty("Initial Catalog"));
            // The password may be absent or empty in the file, so either one passes.
            Assert.Equal("", SavedProperty("Password") ?? "");

            var timeout = Guid.NewGuid().ToString("N");
            // The second edit adds a property whose name is unique to this run, so it has to be
            // appended and saved.
            SysConfigManager.Instance.ModifyDataBase(DefaultWith(
                new Property { Name = "Initial Catalog", Value = catalog },
                new Property { Name = "Connect Timeout" + timeout, Value = "30" }));

            Assert.Equal("30", SavedProperty("Connect Timeout" + timeout));
        }

        [Fact]
        public void ReloadsAfterAnOutsideEdit()
        {
            Assert.NotNull(SysConfigManager.Instance.DataService);
            var value = Guid.NewGuid().ToString("N");
            var text = File.ReadAllText(TestEnvironment.ConfigPath);
            // The new value is spliced into the raw text, so the rest of the file stays exactly as
            // written.
            var start = text.IndexOf("<appSetting name=\"PlatWebsiteUsableTestPage\">");
            var end = text.IndexOf("</appSetting>", start);
            File.WriteAllText(TestEnvironment.ConfigPath, text.Substring(0, start) + "<appSetting name=\"PlatWebsiteUsableTestPage\">" + value + text.Substring(end));

            // Polls until the manager has seen the file change and reloaded.
            Assert.True(TestEnvironment.WaitFor(() => ConfigConstString.PlatWebsiteUsableTestPage == value));
        }
    }
}
