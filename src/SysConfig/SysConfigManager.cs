/*
 * Keeps one process-wide SysConfig read from an XML file and written back to it. The static
 * constructor uses the file in the install folder when it exists there, otherwise the one next to
 * the executable, and starts a FileSystemWatcher on that file. Later writes from outside reload
 * the whole object. The public members read the in-memory object. AppSetting, AddValrelioApp and
 * ModifyDataBase change it under _lock and call Save. Save sets isSave so that the watcher event
 * raised by this process's own write does not trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALRELIO.Services.AccessGate.Common;
using VALRELIO.Services.AccessGate.Common.Queueger;

namespace VALRELIO.Services.AccessGate.Common.SysConfig
{
    /// <summary>
    ///  系统配置管理类
    /// </summary>
    public class SysConfigManager
    {
        /// <summary>
        /// Replaced as a whole on reload, so objects taken from an earlier instance, such as a
        /// DataService, still point into the old configuration.
        /// </summary>
        private static SysConfig _sysConfig;
        /// <summary>
        /// Set just before each write; the next Changed event clears it instead of reloading.
        /// </summary>
        private static bool isSave = false;
        /// <summary>
        /// Guards reloads and changes. C# locks are reentrant, so AppSetting can hold it and still
        /// read through the SysConfig getter.
        /// </summary>
        private static readonly object _lock = new object();

        private static string valrelioConfigPath;
        /// <summary>
        /// 获取系统配置
        /// </summary>
        private static SysConfig SysConfig
        {
            // The setter takes no lock; it is used only by the static constructor, before the
            // watcher starts.
            get { lock (_lock) { return _sysConfig; } }
            set { _sysConfig = value; }
        }

        /// <summary>
        /// Once set to true it is never cleared, so later edits to the default data source are not
        /// checked again.
        /// </summary>
        private static bool _isInstalledDefaultDataService = false;

        /// <summary>
        /// Kept in a static field so the watcher stays alive for the life of the process.
        /// </summary>
        private static FileSystemWatcher watch = new FileSystemWatcher();

        /// <summary>
        /// 构造函数模式
        /// </summary>
        private SysConfigManager()
        {
        }

        //单例初始化
        static SysConfigManager()
        {
            var configPath = ConfigConstString.ValrelioInstallPath;
            // Example: when the install folder holds no config file, the folder of the executable
            // is used for both the load and the watcher.
            if (!File.Exists(Path.Combine( configPath,ConfigConstString.ValrelioConfigFileName)))
            {
                configPath = ConfigConstString.ExecutablePath;
            }
            valrelioConfigPath = Path.Combine( configPath,ConfigConstString.ValrelioConfigFileName);

            SysConfig = Xml.XmlFileDeserialize<SysConfig>(valrelioConfigPath);

            watch.Path = configPath;
            watch.Filter = ConfigConstString.ValrelioConfigFileName;
            watch.NotifyFilter = NotifyFilters.LastWrite;
            watch.Changed += watch_Changed;
            // Events start only after the first load above has finished.
            watch.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Every Changed event but the one of this process's own save reloads the file. One write
        /// may raise Changed once (Mono) or more than once, and reloading again is harmless.
        /// </summary>
        private static void watch_Changed(object sender, FileSystemEventArgs e)
        {
            if (isSave)
            {
                isSave = false;
            }
            else
            {
                lock (SysConfigManager._lock)
                {
                    try
                    {
                        // On failure the exception is logged and the previous configuration stays
                        // in use.
                        _sysConfig = Xml.XmlFileDeserialize<SysConfig>(valrelioConfigPath);
                    }
                    catch (Exception ex)
                    {
                        new Queueger.Queueger(ConfigConstString.LogRoot, Queueger.LogType.Weekly).Write(ex,MsgType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// It reads only static state, and every caller shown holds _lock while calling it.
        /// </summary>
        private void Save() 
        {
            // The flag is set before the write so that it is already set when the Changed event of
            // this write arrives.
            isSave = true;
            SysConfig.LastWriteTime = DateTime.Now;
            
            Xml.XmlSerialize<SysConfig>(valrelioConfigPath, SysConfig, false, false);
        }

        /// <summary>
        /// 获取该类的单例对象
        /// </summary>
        public static SysConfigManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// 初始化类对象
        /// </summary>
        private static readonly SysConfigManager instance = new SysConfigManager();

        #region valrelioConfig的公开属性
        /// <summary>
        /// 数据库连接信息配置节
        /// </summary>
        [Obsolete("已经作废，原因:2011.7.27 RunTime组提出数据库XML配置结构改变")]
        public ConfigModule DataBase
        {
            get
            {
                // Each group without a PASSWORD entry gets an empty one. This changes the
                // in-memory config but does not save it.
                var module = SysConfig.GetModule("dataSource");
                if (module == null) return null;
                module.Group.ForEach(a =>
                                         {
                                             if (!a.ConfigKeyValue.ContainsKey(ConfigValue.DataBaseConstStr.PASSWORD))
                                                 a.ConfigValue.Add(new ConfigValue {Key = ConfigValue.DataBaseConstStr.PASSWORD});
                                         });
                return module;
            }
        }

        /// <summary>
        /// 获取Applications列表
        /// </summary>
        public List<ValrelioApp> Apps
        {
            get
            {
                // Never returns null. When the config has no list, a new empty list is kept in
                // SysConfig, so that what is added to it is saved.
                var apps = SysConfig.Apps;
                if (apps == null)
                {
                    apps = SysConfig.Apps = new List<ValrelioApp>();
                }
                return apps;
            }
        }

        /// <summary>
        /// 系统全局AppSetting(空则以空字符串返回)
        /// </summary>
        /// <param name="key">配置Key</param>
        /// <param name="value">配置Value</param>
        /// <returns></returns>
        public string AppSetting(string key, string value = null)
        {
            // Held across the change and its save, so that a reload of the file never swaps the
            // settings in between and never reads a half-written file.
            lock (_lock)
            {
                #region 判断
                // With no appSettings list, nothing is added or saved and null is returned, unlike
                // a missing key, which gives "".
                if (SysConfig.SystemConfig.AppSetting == null) 
                    return null;
                #endregion
                // Keys match without regard to letter case, under the current culture.
                var set = SysConfig.SystemConfig.AppSetting.FirstOrDefault(a => a.Name.Equals(key, StringComparison.CurrentCultureIgnoreCase));
                if (set == null)
                {
                    // A missing key is added with the given value, even a null one, and saved. The
                    // call still returns "": for AppSetting("X", "1") with no X, X=1 is stored and
                    // "" comes back.
                    SysConfig.SystemConfig.AppSetting.Add(new AppSetting() { Name = key,Value =  value });
                    Save();
                    return "";
                }
                else
                {
                    // A null value only reads. Passing the stored value again writes nothing. With
                    // X=1, AppSetting("X", "2") saves and returns "2", while AppSetting("X")
                    // returns "1".
                    if (value != null && set.Value != value)
                    {
                        set.Value = value;
                        Save();
                    }
                    return set.Value;
                }
            }
        }

        /// <summary>
        /// 增加Applications
        /// </summary>
        /// <param name="app"></param>
        public bool AddValrelioApp(ValrelioApp app)
        {
            lock (_lock)
            {
                // Duplicates are not checked; every call adds, saves and returns true.
                Apps.Add(app);
                Save();
                return true;
            }
        }

        /// <summary>
        /// 多数据库配置
        /// </summary>
        public DataService DataService
        {
            get { return SysConfig.DataService; }
        }

        /// <summary>
        /// 是否已经安装GTP4.0 default数据服务
        /// </summary>
        public KeyValuePair<bool, string> IsInstalledDefaultDataService
        {
            get
            {
                if (_isInstalledDefaultDataService) return new KeyValuePair<bool, string>(true, "系统已初始化过");
                var result = new KeyValuePair<bool, string>(false, "未找到default数据源配置");
                if (this.DataService != null && this.DataService.DataSources != null && this.DataService.DataSources.Count > 0)
                {
                    var ds = this.DataService.Default;
                    result = new KeyValuePair<bool, string>(ds != null, ds != null ? "" : "default数据源不存在");
                    if (ds == null) return result;
                    // PASSWORD may be empty. Any other empty property, or none at all, counts as
                    // not initialized.
                    if (ds.PropertyDictionary == null || ds.PropertyDictionary.Where(kv => kv.Key != ConfigValue.DataBaseConstStr.PASSWORD).Any(kv => string.IsNullOrEmpty(kv.Value)))
                    {
                        result = new KeyValuePair<bool, string>(false, "default数据源未正确配置或系统未完成初始化");
                    }
                    else
                    {
                        _isInstalledDefaultDataService = true;
                        result = new KeyValuePair<bool, string>(true, "default数据源配置格式正常");
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// system
        /// </summary>
        public ConfigModule System
        {
            get
            {
                return SysConfig.GetModule("system");
            }
        }

        /// <summary>
        /// 锁服务器地址
        /// </summary>
        public string LockServerAddress
        {
            get
            {
                // Reading goes through AppSetting, so reading a key that is not there adds it with
                // a null value and saves the file.
                return AppSetting("LockServerAddress", null);
            }
            set
            {
                AppSetting("LockServerAddress", value);
            }
        }

        #endregion

        /// <summary>
        /// 读出对应会话状态提供程序器
        /// </summary>
        /// <param name="dataBaseType"></param>
        /// <returns></returns>
        public static string GetSqlProvider(string dataBaseType)
        {
            // Names are compared ignoring letter case; any other database type gives an empty
            // provider name.
            if (string.Compare("Microsoft SQL Server", dataBaseType, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                return "System.Data.SqlClient";
            }
            if (string.Compare("Oracle", dataBaseType, StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                return "Oracle.DataAccess.Client";
            }
            return "";
        }

        /// <summary>
        /// 修改数据库连接
        /// </summary>
        /// <param name="dataSource"></param>
        public void ModifyDataBase(DataSource dataSource)
        {
            lock (_lock)
            {
                var isSaveAssignment = false;
                // dataSource.Name must name an entry that already exists, since ds is used below
                // without a null check.
                var ds = SysConfig.DataService.DataSources.FirstOrDefault(a => a.Name.Equals(dataSource.Name, StringComparison.CurrentCultureIgnoreCase));
                if (ds.ProviderName != dataSource.ProviderName || ds.Description != dataSource.Description)
                {
                    isSaveAssignment = true;
                }
                // The stored provider name is derived from DatabaseType, not copied; for example
                // "oracle" gives "Oracle.DataAccess.Client".
                ds.ProviderName = GetSqlProvider(dataSource.DatabaseType);
                ds.DatabaseType = dataSource.DatabaseType;
                ds.Description = dataSource.Description;
                foreach(var property in dataSource.Properties)
                {
                    if(property != null)
                    {
                        // A null password keeps the stored one; the properties after it still apply.
                        if (property.Name == ConfigValue.DataBaseConstStr.PASSWORD && property.Value == null) continue;
                        var sProperty = ds.Properties.FirstOrDefault(b => b.Name.Equals(property.Name, StringComparison.CurrentCultureIgnoreCase));
                        if(sProperty == null)
                        {
                            // New properties are added only when they have a value, and adding one
                            // is a change to save.
                            if (!string.IsNullOrEmpty(property.Value))
                            {
                                ds.Properties.Add(new Property { Name = property.Name, Value = property.Value });
                                isSaveAssignment = true;
                            }
                        }
                        else
                        {
                            if (sProperty.Value != property.Value)
                            {
                                isSaveAssignment = true;
                            }
                            // A stored property is overwritten even with an empty value; only the
                            // password skips a null.
                            sProperty.Value = property.Value;
                        }
                    }
                }
                // Writes only when the provider name, the description or a property value differed, or
                // a property was added.
                if(isSaveAssignment)
                    Save();
            }
        }
    }   
}
