/*
 * Chooses one IIS control implementation for the process from the locally installed IIS major
 * version and exposes it as the shared Instance. The static constructor runs GetLocalIISType once,
 * before Instance is first read, and the private constructor keeps the class from being
 * instantiated.
 */
using System;
using System.DirectoryServices;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace VALRELIO.Services.AccessGate.Common {
    public class IISManager {
        private static readonly InterfaceIIS iis;

        private IISManager() {
        }

        static IISManager() {
            int iisType = GetLocalIISType();

            // Versions 5 and 6 use IIS6, and 7 and later (8, 10) use IISWMI. Any other value,
            // including 0 (no server), leaves Instance null.
            switch (iisType) {
                case 5:
                case 6:
                    iis = new IIS6();
                    break;
                case 7:
                    iis = new IISWMI();
                    break;
                default:
                    if (iisType > 7) {
                        iis = new IISWMI();
                    }
                    break;
            }
        }

        public static InterfaceIIS Instance {
            get { return iis; }
        }

        /// <summary>
        /// 获取本地IIS版本，返回 0 表示没有安装IIS
        /// </summary>
        /// <returns></returns>
        public static int GetLocalIISType() {
            // The version comes from the metabase INFO entry; if that read or its cast fails, the
            // registry's MajorVersion is tried, and if that also fails the outer catch returns 0.
            try {
                var infoEntry = new DirectoryEntry("IIS://localhost/W3SVC/INFO");
                var iisMajorVer = 7;
                try { 
                    iisMajorVer = (int)infoEntry.Properties["MajorIISVersionNumber"].Value;
                }catch(Exception) {
                    Register r = new Register(@"SYSTEM\CurrentControlSet\services\W3SVC\Parameters", RegDomain.LocalMachine);
                    iisMajorVer = (int)r.ReadRegeditKey("MajorVersion");
                }

                return iisMajorVer;
            } catch {
                return 0;
            }
        }
    }
}
