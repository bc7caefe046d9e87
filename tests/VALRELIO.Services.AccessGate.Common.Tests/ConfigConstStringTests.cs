/*
 * Checks the values ConfigConstString derives from the test configuration, the registry install
 * path and ConsoleHost.config. It also checks the fallbacks used when a setting is empty,
 * malformed or absent. WithSetting changes one app setting through SysConfigManager for the length
 * of a check and restores the old value even when the check fails, so one test's settings don't
 * reach another.
 */
using System;
using System.IO;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class ConfigConstStringTests
    {
        public ConfigConstStringTests()
        {
            // xUnit builds a new instance for every test, so the environment is installed again
            // before each one.
            TestEnvironment.Install();
        }

        [Fact]
        public void GlobalParametersComeFromValrelioConfigAndTheAppConfig()
        {
            Assert.Equal("default", ConfigConstString.ApplicationPlatCode);
            Assert.Equal("valrelio-default", ConfigConstString.PlatWebsiteName);
            Assert.Equal("Master", ConfigConstString.LocalMachineServerType);
            Assert.Equal(0, ConfigConstString.PlatId);
            Assert.Equal("127.0.0.1", ConfigConstString.LockServerIp);
            // LogRoot is a logs folder directly under ExecutablePath.
            Assert.Equal(Path.Combine(ConfigConstString.ExecutablePath, "logs"), ConfigConstString.LogRoot);
            Assert.True(ConfigConstString.IsRuntimeCaching);
        }

        [Fact]
        public void InstallPathIsReadFromTheRegistry()
        {
            Assert.Equal(TestEnvironment.InstallPath, ConfigConstString.ValrelioInstallPath);

            // With the install path cleared, ValrelioInstallPath throws. LocalConsolPort, which
            // reads ConsoleHost.config under that path, gives 0 instead of throwing.
            TestEnvironment.SetInstallPath(null);
            try
            {
                Assert.Throws<Exception>(() => ConfigConstString.ValrelioInstallPath);
                Assert.Equal(0, ConfigConstString.LocalConsolPort);
            }
            finally
            {
                // Restored in finally, so later tests see the install path again even when an
                // assertion above fails.
                TestEnvironment.SetInstallPath(TestEnvironment.InstallPath);
            }
        }

        private static void WithSetting(string key, string value, Action check)
        {
            var old = SysConfigManager.Instance.AppSetting(key);
            SysConfigManager.Instance.AppSetting(key, value);
            try
            {
                check();
            }
            finally
            {
                SysConfigManager.Instance.AppSetting(key, old);
            }
        }

        [Fact]
        public void EmptySettingsFallBack()
        {
            // Empty PlatWebsiteName falls back to valrelio-default. Empty LocalMachineServerType
            // falls back to Slave, not the configured Master. A non-numeric PlatId reads as 0,
            // while 7 parses.
            WithSetting("PlatWebsiteName", "", () => Assert.Equal("valrelio-default", ConfigConstString.PlatWebsiteName));
            WithSetting("LocalMachineServerType", "", () => Assert.Equal("Slave", ConfigConstString.LocalMachineServerType));
            WithSetting("PlatId", "x", () => Assert.Equal(0, ConfigConstString.PlatId));
            WithSetting("PlatId", "7", () => Assert.Equal(7, ConfigConstString.PlatId));
            WithSetting("PlatCode", "", () =>
            {
                Assert.Equal("default", ConfigConstString.ApplicationPlatCode);
                // After the read, the setting itself holds default, so the fallback plat code is
                // written back into the app settings.
                Assert.Equal("default", SysConfigManager.Instance.AppSetting("PlatCode"));
            });
        }

        [Fact]
        public void SaasModeNeedsAPlatCode()
        {
            // In SaaS mode there is no default plat code: a set code is used as is, and an empty
            // one throws.
            WithSetting("IsSaasSys", "true", () =>
            {
                WithSetting("PlatCode", "tenant", () => Assert.Equal("tenant", ConfigConstString.ApplicationPlatCode));
                WithSetting("PlatCode", "", () => Assert.Throws<Exception>(() => ConfigConstString.ApplicationPlatCode));
            });
        }

        [Fact]
        public void ApplicationNameEncodesTheExecutablePath()
        {
            var name = ConfigConstString.ApplicationName;

            // The name has exactly one character per character of ExecutablePath and only letters,
            // digits and underscores. So every other character, such as a path separator or a
            // colon, must map to a single allowed character.
            Assert.Equal(ConfigConstString.ExecutablePath.Length, name.Length);
            Assert.Matches("^[A-Za-z0-9_]+$", name);
        }

        [Fact]
        public void ConsolePortComesFromConsoleHostConfig()
        {
            var path = Path.Combine(TestEnvironment.InstallPath, "console", "ConsoleHost.config");
            // A site named VALRELIO_Console bound to *:8090: yields port 8090, the middle field of
            // bindingInformation.
            File.WriteAllText(path, "<configuration><system.applicationHost><sites><site name=\"VALRELIO_Console\"><bindings>" +
                "<binding protocol=\"http\" bindingInformation=\"*:8090:\" /></bindings></site></sites></system.applicationHost></configuration>");
            try
            {
                Assert.Equal(8090, ConfigConstString.LocalConsolPort);
            }
            finally
            {
                File.Delete(path);
            }
            // Once the file is gone the port reads 0, so the value is read again on each access
            // rather than kept from the earlier read.
            Assert.Equal(0, ConfigConstString.LocalConsolPort);
        }

        [Fact]
        public void WebsiteNameByServiceName()
        {
            // The client update service maps to UpdateWebsiteName and WebServer to
            // PlatWebsiteName. Any other name maps to an empty string, not null.
            Assert.Equal(ConfigConstString.UpdateWebsiteName, ConfigConstString.ServiceName.GetWebsiteNameByServiceName("valrelio.clientupdateserver"));
            Assert.Equal(ConfigConstString.PlatWebsiteName, ConfigConstString.ServiceName.GetWebsiteNameByServiceName(ConfigConstString.ServiceName.WebServer));
            Assert.Equal("", ConfigConstString.ServiceName.GetWebsiteNameByServiceName("other"));
        }
    }
}
