/*
 * Exercises the library the way a host service would. It registers an install folder if none is
 * set, opens a weekly logger, prints global settings, round-trips a string through the cache, and
 * runs the activity engine between StartUp and Stop. Everything after the registry step runs
 * inside the logger's using block, so the entries written there reach the file when it closes.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.ActivityEngine;
using VALRELIO.Services.AccessGate.Common.Queueger;
using VALRELIO.Services.AccessGate.Common.SysConfig;

namespace VALRELIO.Services.AccessGate.Example
{
    /// <summary>
    /// The host service's part: register the install folder, read the global parameters, cache a
    /// value and run the activity engine for a few seconds.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            // As the installer does, and only when no install folder is registered yet.
            using (var key = Registry.LocalMachine.CreateSubKey(ConfigConstString.CurrentVersionRegistryPath))
            {
                if (key.GetValue(ConfigConstString.RegistryKeyInstallPathName) == null)
                {
                    key.SetValue(ConfigConstString.RegistryKeyInstallPathName, ConfigConstString.ExecutablePath);
                }
            }

            using (var log = new Queueger(ConfigConstString.LogRoot, LogType.Weekly))
            {
                log.Write("Example started", MsgType.Success);
                Console.WriteLine("ApplicationPlatCode: {0}", ConfigConstString.ApplicationPlatCode);
                Console.WriteLine("PlatWebsiteName: {0}", ConfigConstString.PlatWebsiteName);
                Console.WriteLine("LocalMachineServerType: {0}", ConfigConstString.LocalMachineServerType);
                Console.WriteLine("IsInstalledDefaultDataService: {0}", SysConfigManager.Instance.IsInstalledDefaultDataService);

                CacheManager<string>.Instance.Set("greeting", "hello");
                Console.WriteLine("Cached greeting: {0}", CacheManager<string>.Instance.Get("greeting"));

                ActivityDispatcherManager.Instance.StartUp();
                // The 3500 ms pause is how long the engine runs. Stop is then called on this same
                // thread.
                Thread.Sleep(3500);
                ActivityDispatcherManager.Instance.Stop();
                // This is written before the using block ends, so the final flush in Dispose
                // includes it.
                log.Write("Example stopped", MsgType.Success);
                Console.WriteLine("Log folder: {0}", ConfigConstString.LogRoot);
            }
        }
    }
}
