using Microsoft.Win32;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// Reads values of one registry key under the hive that RegDomain names.
    /// </summary>
    public class Register
    {
        private readonly string subKey;
        private readonly RegDomain domain;

        public Register(string subKey, RegDomain domain)
        {
            this.subKey = subKey;
            this.domain = domain;
        }

        private RegistryKey Hive
        {
            get
            {
                switch (domain)
                {
                    case RegDomain.ClassesRoot: return Registry.ClassesRoot;
                    case RegDomain.CurrentUser: return Registry.CurrentUser;
                    case RegDomain.User: return Registry.Users;
                    case RegDomain.CurrentConfig: return Registry.CurrentConfig;
#pragma warning disable 618
                    case RegDomain.DynDa: return Registry.DynData;
#pragma warning restore 618
                    case RegDomain.PerformanceData: return Registry.PerformanceData;
                    default: return Registry.LocalMachine;
                }
            }
        }

        /// <summary>
        /// The value, or null when the key or the value is absent.
        /// </summary>
        public object ReadRegeditKey(string name)
        {
            using (var key = Hive.OpenSubKey(subKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
