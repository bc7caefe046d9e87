using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The library's singletons and the registry are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    /// <summary>
    /// Installs as the installer does: a fresh install folder registered under the test's own
    /// registry path (App.config), holding the shipped valrelio.config without its apps element
    /// (.NET Framework then reads Apps as null; Mono's XmlSerializer reads an empty list).
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string InstallPath = NewFolder("install");

        static TestEnvironment()
        {
            Directory.CreateDirectory(Path.Combine(InstallPath, "console"));
            var shipped = File.ReadAllText(Path.Combine(ConfigConstString.ExecutablePath, "valrelio.config"));
            File.WriteAllText(ConfigPath, shipped.Replace("<apps />", ""));
            SetInstallPath(InstallPath);
        }

        public static string ConfigPath
        {
            get { return Path.Combine(InstallPath, "valrelio.config"); }
        }

        /// <summary>
        /// Does nothing itself: the first call runs the static constructor, which installs.
        /// </summary>
        public static void Install()
        {
        }

        /// <summary>
        /// Sets the install folder in the registry, or removes it when path is null.
        /// </summary>
        public static void SetInstallPath(string path)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ConfigConstString.CurrentVersionRegistryPath))
            {
                if (path == null)
                    key.DeleteValue(ConfigConstString.RegistryKeyInstallPathName, false);
                else
                    key.SetValue(ConfigConstString.RegistryKeyInstallPathName, path);
            }
        }

        public static string NewFolder(string name)
        {
            var path = Path.Combine(Path.GetTempPath(), "valrelio-" + name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs action in a new app domain of the test folder with the given config file, as a new
        /// process of the app would, and returns what it left as the domain's "result" data.
        /// </summary>
        public static object InNewDomain(string configFile, CrossAppDomainDelegate action)
        {
            var setup = new AppDomainSetup { ApplicationBase = ConfigConstString.ExecutablePath, ConfigurationFile = configFile };
            var domain = AppDomain.CreateDomain("new", null, setup);
            try
            {
                domain.DoCallBack(action);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
