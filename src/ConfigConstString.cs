/*
 * Exposes process-wide settings as static properties that re-read their source on each access,
 * drawing on ConfigurationManager.AppSettings, SysConfigManager.Instance and
 * AppSettingConfig.Instance and substituting defaults when a value is missing or unparsable. Some
 * values come from the machine instead: the host name and addresses through Dns, the base
 * directory, and registry values read through Register, whose install path LocalConsolPort then
 * uses to load and parse a console config file. Setters write through the same store their getter
 * reads, and ApplicationPlatCode can also write back a default. ServiceName maps service names
 * onto the website-name properties.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Xml;
using VALRELIO.Services.AccessGate.Common.SysConfig;
using Microsoft.Web.Administration;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 全局参数
    /// </summary>
    public static class ConfigConstString
    {
        /// <summary>
        /// Passed through as stored, with no fallback; ServiceName.GetWebsiteNameByServiceName
        /// returns it for the client-update service.
        /// </summary>
        public static string UpdateWebsiteName
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("UpdateWebsiteName");
            }
        }
        /// <summary>
        /// 客户端网站名称
        /// </summary>
        public static string PlatWebsiteName
        {
            get
            {
                var platWebsiteName = SysConfigManager.Instance.AppSetting("PlatWebsiteName");
                // An empty value falls back here, so setting "" reads back as "valrelio-default".
                if (string.IsNullOrEmpty(platWebsiteName))
                {
                    platWebsiteName = "valrelio-default";
                }
                return platWebsiteName;
            }
            set
            {
                // Stores the value as given; the getter applies its fallback only when reading.
                SysConfigManager.Instance.AppSetting("PlatWebsiteName", value);
            }
        }

        /// <summary>
        /// 是否是web应用程序
        /// </summary>
        public static bool IsWebApplication
        {
            get
            {
                // ASP.NET sets the domain's virtual path (".appVPath", which
                // HttpRuntime.AppDomainAppVirtualPath reports) only in the app domains it hosts, so
                // the check is false for services and console processes. It is read from the domain,
                // since on Mono touching HttpRuntime outside ASP.NET empties ConfigurationManager's
                // settings in any app domain but the default one.
                return !string.IsNullOrEmpty(AppDomain.CurrentDomain.GetData(".appVPath") as string);
            }
        }

        /// <summary>
        /// 是否启用运行时级别缓存
        /// </summary>
        public static bool IsRuntimeCaching
        {
            // bool.TryParse accepts "true" in any letter case; a missing key or any other text
            // leaves false, so caching stays off unless the setting is explicitly true.
            // CacheManager's Get and Set consult this on every call.
            get
            {
                bool isRuntimeCaching = false;
                bool.TryParse(ConfigurationManager.AppSettings["IsRuntimeCaching"], out isRuntimeCaching);
                return isRuntimeCaching;
            }
        }

        /// <summary>
        /// 服务初始化配置
        /// </summary>
        public static string ServiceEngineConfig
        {
            get
            {
                // A missing key yields an empty string rather than null.
                return ConfigurationManager.AppSettings["ServiceEngineConfig"] ?? "";
            }
        }

        /// <summary>
        /// 由服务器Console提供的当前应用企业ID
        /// </summary>
        public static string ApplicationPlatCode
        {
            get
            {
                var platCode = SysConfigManager.Instance.AppSetting("PlatCode");
                // IsSaasSys is read on every call, so the outcome follows the current setting.
                if (IsSaasSys)
                {
                    if (string.IsNullOrEmpty(platCode))
                    {
                        // In SaaS mode a missing or empty PlatCode throws instead of defaulting.
                        throw new Exception("SaaS模式下的gtp.config中的PlatCode配置错误");
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(platCode))
                    {
                        //没有找到则默认为单套数据
                        platCode = "default";
                        // The default is written back, so later reads find it stored.
                        SysConfigManager.Instance.AppSetting("PlatCode",  platCode);
                    }
                }
                return platCode;
            }
        }

        /// <summary>
        /// 授权服务器IP地址
        /// </summary>
        public static string LockServerIp
        {
            get
            {
                return SysConfigManager.Instance.LockServerAddress;
            }
        }

        /// <summary>
        /// 服务器Console提供的，本服务机的序列号
        /// </summary>
        public static string LocalMachineId
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("LocalMachineId");
            }
            set
            {
                SysConfigManager.Instance.AppSetting("LocalMachineId", value);
            }
        }

        /// <summary>
        /// 本机服务器类型，Master或者Slave
        /// </summary>
        public static string LocalMachineServerType
        {
            get
            {
                var serverType = SysConfigManager.Instance.AppSetting("LocalMachineServerType");
                // Only an empty or missing value is replaced; any other text is returned as is,
                // without checking that it is Master or Slave.
                if (string.IsNullOrEmpty(serverType))
                {
                    serverType = "Slave";
                }
                return serverType;
            }
        }

        /// <summary>
        /// 是否Saas体系结构
        /// </summary>
        public static bool IsSaasSys
        {
            get
            {
                bool result = false;
                // Only "true" in any letter case gives true; a missing or other value gives false,
                // so non-SaaS is the default.
                bool.TryParse(SysConfigManager.Instance.AppSetting("IsSaasSys"), out result);
                return result;
            }
        }

        /// <summary>
        /// 租户ID
        /// </summary>
        public static int PlatId
        {
            get
            {
                int result = 0;
                // int.TryParse allows surrounding spaces and a sign, so " 12 " gives 12 and "-3"
                // gives -3; a missing or non-numeric value gives 0.
                if (!int.TryParse(SysConfigManager.Instance.AppSetting("PlatId"), out result))
                {
                    result = 0;
                }
                return result;
            }
        }
        
        /// <summary>
        /// 本机局域网地址
        /// </summary>
        public static string LocalName
        {
            get
            {
                // Taken from the machine's host name on each read, with nothing cached.
                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// 本机IP地址
        /// </summary>
        public static IPAddress[] LocalIp
        {
            get
            {
                // Resolves the host name through DNS on each read; the array may hold both IPv4
                // and IPv6 addresses.
                return Dns.GetHostAddresses(Dns.GetHostName());
            }
        }

        /// <summary>
        /// 当前程序执行目录
        /// </summary>
        public static string ExecutablePath
        {
            get
            {
                // The app domain's base directory: the executable's folder for a desktop process,
                // the application root under ASP.NET.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// 注册表路径
        /// </summary>
        public static string RegistrySubKeyPath
        {
            get
            {
                string result = ConfigurationManager.AppSettings["RegistrySubKeyPath"];
                if (string.IsNullOrEmpty(result))
                {
                    // A 64-bit process on a 64-bit OS gets the 32-bit registry view under
                    // Wow6432Node; every other case uses the plain path, and a configured value
                    // skips this choice.
                    if (Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
                    {
                        result = @"SOFTWARE\Wow6432Node\Braletor\VALRELIO";
                    }
                    else
                    {
                        result = @"SOFTWARE\Braletor\VALRELIO";
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// 注册表内说明当前版本的子项
        /// </summary>
        public static string RegistrySubKeyVersion
        {
            get
            {
                // A missing key gives the version subkey 6.0.
                return ConfigurationManager.AppSettings["RegistrySubKeyVersion"] ?? "6.0";
            }
        }

        /// <summary>
        /// 当前版本注册表路径
        /// </summary>
        public static string CurrentVersionRegistryPath
        {
            get
            {
                // With both settings missing in a 64-bit process, this is the Wow6432Node path
                // followed by \6.0.
                return string.Format(@"{0}\{1}", RegistrySubKeyPath, RegistrySubKeyVersion);
            }
        }

        /// <summary>
        /// 注册表内记录程序安装目录名称
        /// </summary>
        public static string RegistryKeyInstallPathName
        {
            get
            {
                // Name of the registry value, under CurrentVersionRegistryPath, that
                // ValrelioInstallPath reads.
                return ConfigurationManager.AppSettings["RegistryKeyInstallPathName"] ?? "Root";
            }
        }

        /// <summary>
        /// 配置文件名称
        /// </summary>
        public static string ValrelioConfigFileName
        {
            get
            {
                return ConfigurationManager.AppSettings["ValrelioConfigFileName"] ?? "valrelio.config";
            }
        }

        /// <summary>
        /// 日志文件最大记录大小 单位KB 默认值1024KB=1MB
        /// </summary>
        public static int MaximumLogFileSize
        {
            get
            {
                int value = 0;
                // A missing, unparsable or zero value gives 1024, while a stored negative number
                // such as -5 is returned unchanged.
                int.TryParse(AppSettingConfig.Instance["MaximumFileSize"], out value);
                if (value == 0)
                {
                    return 1024;//默认值
                }
                return value;
            }
            set
            {
                int currentValue = value;
                // Values below 1 are stored as 1024: setting 0 writes "1024", setting 500 writes
                // "500".
                if (currentValue < 1)
                {
                    currentValue = 1024;
                }
                AppSettingConfig.Instance.SetAppSettingKey("MaximumFileSize", currentValue.ToString());
            }
        }

        /// <summary>
        /// 日志文件回滚（备份）个数
        /// </summary>
        public static int BackLogFileCount
        {
            get
            {
                int value = 0;
                // A missing or unparsable value reads as 0.
                int.TryParse(AppSettingConfig.Instance["BackLogFileCount"], out value);
                return value;
            }
            set
            {
                int currentValue = value;
                // Any negative input is stored as -1, so -7 writes "-1"; 0 and above are stored as
                // given.
                if (currentValue < 0)
                {
                    currentValue = -1;
                }
                AppSettingConfig.Instance.SetAppSettingKey("BackLogFileCount", currentValue.ToString());
            }
        }

        /// <summary>
        /// 是否启用INFO和DEBUG日志
        /// </summary>
        public static bool IsInfoAndDebugLogEnabled
        {
            get
            {
                bool result = false;
                bool.TryParse(AppSettingConfig.Instance["IsInfoAndDebugLogEnabled"], out result);
                return result;
            }
            set
            {
                // bool.ToString writes "True" or "False", which the getter's case-insensitive
                // TryParse reads back.
                AppSettingConfig.Instance.SetAppSettingKey("IsInfoAndDebugLogEnabled", value.ToString());
            }
        }

        /// <summary>
        /// 返回执行路径，并替换不匹配字符
        /// </summary>
        public static string ApplicationName
        {
            get
            {
                // Only a missing key falls back; an empty configured value is returned as an empty
                // string. The fallback turns C:\Apps\Gate\ into "C__Apps_Gate_".
                return ConfigurationManager.AppSettings["ApplicationName"] ?? EncodeToPath(ExecutablePath);
            }
        }

        /// <summary>
        /// 指定Gtp.Console.Install所在的路径
        /// </summary>
        public static string ValrelioConsoleInstallPath
        {
            get
            {
                return ConfigurationManager.AppSettings["ValrelioConsoleInstallPath"] ?? @"\console\InstallDb\VALRELIO.Console.Install.exe";
            }
        }

        /// <summary>
        /// 判断是否为字母或数字
        /// </summary>
        /// <param name="i">需要判断的字符</param>
        /// <returns>真为数字或字母,假为其它</returns>
        private static bool IsLetterOrNumber(char i)
        {
            // ASCII letters and digits only, unlike char.IsLetterOrDigit, so accented and CJK
            // letters count as other characters.
            if (i >= 'A' && i <= 'Z') { return true; }
            if (i >= 'a' && i <= 'z') { return true; }
            if (i >= '0' && i <= '9') { return true; }
            return false;
        }

        /// <summary>
        /// 将字符转成有效路径
        /// </summary>
        /// <param name="path">字符值</param>
        /// <returns>返回有效路径</returns>
        private static string EncodeToPath(string path)
        {
            // Replaces characters one for one, so the length is kept; different paths can collide,
            // as C:\a-b and C:\a.b both become "C__a_b".
            char[] temp = path.ToCharArray();
            for (int i = 0; i < path.Length; i++)
            {
                if (!IsLetterOrNumber(temp[i]))
                {
                    temp[i] = '_';
                }
            }
            return new string(temp);
        }

        /// <summary>
        /// 日志根目录
        /// </summary>
        public static string LogRoot
        {
            get
            {
                string logDir = ConfigurationManager.AppSettings["logRoot"];
                // An empty or missing setting gives a fixed absolute folder that does not depend
                // on ExecutablePath. Otherwise Path.Combine joins the setting to the base
                // directory: a rooted setting such as D:\Logs replaces the base entirely, while
                // Logs becomes a subfolder of it.
                if (string.IsNullOrEmpty(logDir))
                {
                    return @"c:\VALRELIO.Log";
                }
                return Path.Combine(ExecutablePath, logDir);
            }
        }

        /// <summary>
        /// 获取本机平台安装目录
        /// </summary>
        public static string ValrelioInstallPath
        {
            get
            {
                // Reads the local-machine registry on each access; a missing value throws rather
                // than returning null or empty.
                var reg = new Register(ConfigConstString.CurrentVersionRegistryPath, RegDomain.LocalMachine);
                var result = reg.ReadRegeditKey(RegistryKeyInstallPathName);
                if (result == null)
                {
                    throw new Exception("T平台安装异常，请确保注册表正确记录平台安装位置");
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// 内网IP
        /// </summary>
        public static string MasterServerLanIp
        {
            get
            {
                // The Install. settings are kept as strings, ports included, with no format check
                // on read or write.
                return SysConfigManager.Instance.AppSetting("Install.MasterServerLanIp");
            }
            set
            {
                SysConfigManager.Instance.AppSetting("Install.MasterServerLanIp",value);
            }
        }

        /// <summary>
        /// 外网IP
        /// </summary>
        public static string MasterServerWanIp
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("Install.MasterServerWanIp");
            }
            set
            {
                SysConfigManager.Instance.AppSetting("Install.MasterServerWanIp", value);
            }
        }

        /// <summary>
        /// Web端口号
        /// </summary>
        public static string MasterServerWebPort
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("Install.MasterServerWebPort");
            }
            set
            {
                SysConfigManager.Instance.AppSetting("Install.MasterServerWebPort", value);
            }
        }

        /// <summary>
        /// Console Web端口号
        /// </summary>
        public static string MasterServerConsolWebPort
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("Install.MasterServerConsolWebPort");
            }
        }

        /// <summary>
        /// ID服务器 Web端口号
        /// </summary>
        public static string MasterServerIDServerWebPort
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("Install.MasterServerIDServerWebPort");
            }
        }


        /// <summary>
        /// 网站可用测试使用页面
        /// </summary>
        public static string PlatWebsiteUsableTestPage
        {
            get
            {
                return SysConfigManager.Instance.AppSetting("PlatWebsiteUsableTestPage");
            }
        }

        /// <summary>
        /// 获取IIS Express 配置文件地址
        /// </summary>
        public static string IIsExpressPath
        {
            get
            {
                var iisPath =  @"SOFTWARE\Microsoft\IISExpress\7.5";
                // Same Wow6432Node choice as RegistrySubKeyPath, but with no configuration
                // override.
                if (Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
                {
                    iisPath = @"SOFTWARE\Wow6432Node\Microsoft\IISExpress\7.5";
                }

                var reg = new Register(iisPath, RegDomain.LocalMachine);
                var result = reg.ReadRegeditKey("InstallPath");
                if (result != null)
                {
                    return result.ToString();
                }

                // Unlike ValrelioInstallPath, a missing registry value gives null rather than an
                // exception.
                return null;
            }
        }


        /// <summary>
        /// 获取T平台控制台的端口号
        /// </summary>
        public static int LocalConsolPort
        {
            get
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities named in the
                // file.
                xmlDoc.XmlResolver = null;
                try
                {
                    // ValrelioInstallPath throws when the registry value is missing; the catch
                    // below turns that into port 0.
                    xmlDoc.Load(string.Format("{0}\\console\\ConsoleHost.config", ValrelioInstallPath));

                    // The XPath runs from the root element, so system.applicationHost must be a
                    // child of the root, and it picks the bindingInformation attribute of the
                    // named site's http binding.
                    var bindingInformationNode = xmlDoc.DocumentElement.SelectSingleNode("system.applicationHost/sites/site[@name='VALRELIO_Console']/bindings/binding[@protocol='http']/@bindingInformation");
                    
                    int port = 0;
                    // bindingInformation has the form address:port:host, so "*:8080:" splits into
                    // "*", "8080" and "" and gives 8080; an unparsable port leaves 0.
                    int.TryParse(bindingInformationNode.Value.Split(':')[1], out port);

                    return port;
                }
                catch (Exception)
                {
                    // A missing file, a missing node or too few colon-separated parts all end
                    // here, so 0 means the port could not be read.
                    return 0;
                }
            }
        }
     
        /// <summary>
        /// VALRELIO 相关服务名称
        /// </summary>
        public static class ServiceName
        {

            /// <summary>
            /// 根据服务获取所安装的网站名称
            /// </summary>
            /// <param name="name"></param>
            /// <returns></returns>
            public static string GetWebsiteNameByServiceName(string name)
            {
                // Names compare ignoring case under the current culture, and name must not be
                // null; an unmatched name gives an empty string. ClientUpdate and WebServer are
                // ordinary static fields, so assigning them changes what matches.
                if (name.Equals(ClientUpdate, StringComparison.CurrentCultureIgnoreCase))
                {
                    return ConfigConstString.UpdateWebsiteName;
                }
                if (name.Equals(WebServer, StringComparison.CurrentCultureIgnoreCase))
                {
                    return ConfigConstString.PlatWebsiteName;
                }
                return "";
            }
            /// <summary>
            /// 客户端更新服务
            /// </summary>
            public static string ClientUpdate = "VALRELIO.ClientUpdateServer";

            /// <summary>
            /// 网站服务
            /// </summary>
            public static string WebServer = "VALRELIO.Portal";

        }
    }
}
