/*
 * Exercises the log settings read and written through ConfigConstString and AppSettingConfig. It
 * covers how values are bounded on write, immediate and timer-driven saves to disk, reloading
 * after an outside edit of the file, and creating a missing appSettings element. SavedValue reads
 * the file straight from disk so that a test can compare it with the in-memory value. All tests
 * share the one AppSettingConfig.Instance and one settings file, so the timer test first waits for
 * earlier writes to land.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    /// <summary>
    /// The log settings live in the appSettings file that App.config names (LogSettings.config).
    /// </summary>
    public class LogSettingsTests
    {
        /// <summary>
        /// A fixed path beside the executable, so every test in the process reads the same file.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(ConfigConstString.ExecutablePath, "LogSettings.config");

        private static string SavedValue(string key)
        {
            try
            {
                // The bytes come through Xml.ShareReadFile into a MemoryStream before parsing, and
                // the first add element whose key matches is used.
                var add = XDocument.Load(new MemoryStream(Xml.ShareReadFile(SettingsFile))).Descendants("add").FirstOrDefault(a => (string)a.Attribute("key") == key);
                // A missing key reads as an empty string, which differs from the null returned
                // below.
                return add == null ? "" : (string)add.Attribute("value");
            }
            catch (System.Xml.XmlException)
            {
                // Null, not empty, marks a file that did not parse, so a WaitFor comparison
                // against a real value fails and polls again.
                return null;
            }
        }

        [Fact]
        public void LogSettingsAreWrittenAndRead()
        {
            // Zero is not kept: reading it back gives 1024, the same value the test restores at
            // the end.
            ConfigConstString.MaximumLogFileSize = 0;
            Assert.Equal(1024, ConfigConstString.MaximumLogFileSize);
            ConfigConstString.MaximumLogFileSize = 2048;
            Assert.Equal(2048, ConfigConstString.MaximumLogFileSize);

            // A negative count is stored as "-1", checked through the raw string in
            // AppSettingConfig rather than the typed property.
            ConfigConstString.BackLogFileCount = -5;
            Assert.Equal("-1", AppSettingConfig.Instance["BackLogFileCount"]);
            ConfigConstString.BackLogFileCount = 3;
            Assert.Equal(3, ConfigConstString.BackLogFileCount);

            ConfigConstString.IsInfoAndDebugLogEnabled = true;
            Assert.True(ConfigConstString.IsInfoAndDebugLogEnabled);
            ConfigConstString.IsInfoAndDebugLogEnabled = false;
            Assert.False(ConfigConstString.IsInfoAndDebugLogEnabled);

            // With true the key is written to disk at once, which is why SavedValue is read here
            // without waiting.
            AppSettingConfig.Instance.SetAppSettingKey("MaximumFileSize", "1025", true);
            Assert.Equal("1025", SavedValue("MaximumFileSize"));
            // Restores the size that the other tests in the process expect.
            ConfigConstString.MaximumLogFileSize = 1024;
        }

        [Fact]
        public void NewKeyIsSavedByTheTimerAndAnOutsideEditIsReloaded()
        {
            // What earlier tests set reaches the file first, so that no pending save or reload
            // overtakes the steps below.
            Assert.True(TestEnvironment.WaitFor(() => new[] { "MaximumFileSize", "BackLogFileCount", "IsInfoAndDebugLogEnabled" }.All(k => SavedValue(k) == AppSettingConfig.Instance[k])));
            Thread.Sleep(500);

            // The reload that this save raises keeps the new key below, which waits for the timer.
            var key = "Key" + Guid.NewGuid().ToString("N");
            AppSettingConfig.Instance.SetAppSettingKey(key + "Now", "0", true);
            // Without the third argument the save is left to the timer: the value is readable in
            // memory at once but reaches the file only later.
            AppSettingConfig.Instance.SetAppSettingKey(key, "1");
            Assert.Equal("1", AppSettingConfig.Instance[key]);
            Assert.True(TestEnvironment.WaitFor(() => SavedValue(key) == "1"));
            // The pause keeps the outside edit below from racing the timer's save.
            Thread.Sleep(500);

            var document = XDocument.Load(new MemoryStream(Xml.ShareReadFile(SettingsFile)));
            document.Root.Elements("add").First(a => (string)a.Attribute("key") == key).SetAttributeValue("value", "2");
            // Saving through XDocument acts as an outside edit; the instance must notice the file
            // change and reload before it reports "2".
            document.Save(SettingsFile);

            Assert.True(TestEnvironment.WaitFor(() => AppSettingConfig.Instance[key] == "2"));
        }

        [Fact]
        public void AnAppSettingsElementIsAddedWhereTheFileHasNone()
        {
            var folder = TestEnvironment.NewFolder("appsettings");
            var settingsName = "NoAppSettings" + Guid.NewGuid().ToString("N") + ".config";
            // The named settings file goes beside the executable, not beside naming.config, and
            // the test expects it to be found and edited there.
            var settingsPath = Path.Combine(ConfigConstString.ExecutablePath, settingsName);
            File.WriteAllText(settingsPath, "<configuration />");
            var namingConfig = Path.Combine(folder, "naming.config");
            File.WriteAllText(namingConfig, "<configuration><appSettings file=\"" + settingsName + "\" /></configuration>");
            var plainConfig = Path.Combine(folder, "plain.config");
            File.WriteAllText(plainConfig, "<configuration />");
            try
            {
                // The settings file that the app's config names gets one at start.
                TestEnvironment.InNewDomain(namingConfig, () => AppSettingConfig.Instance.ToString());
                // The file is read after the domain has finished, so the element must have been
                // written when the instance was created, with no key set.
                Assert.NotNull(XDocument.Load(settingsPath).Root.Element("appSettings"));

                // An app config without one gets it with its first key.
                Assert.Equal("1", TestEnvironment.InNewDomain(plainConfig, () =>
                {
                    AppSettingConfig.Instance.SetAppSettingKey("Key", "1", true);
                    // SetData passes the value out of the new domain, and InNewDomain returns it
                    // for the assert.
                    AppDomain.CurrentDomain.SetData("result", AppSettingConfig.Instance["Key"]);
                }));
                // With no named settings file, the key lands in the app config itself.
                Assert.Equal("1", (string)XDocument.Load(plainConfig).Root.Element("appSettings").Element("add").Attribute("value"));
            }
            finally
            {
                // Runs even when an assert fails, so the uniquely named file beside the executable
                // does not stay behind.
                File.Delete(settingsPath);
            }
        }
    }
}
