/*
 * Defines the XML-serialised configuration of the service engine: a list of polling dispatchers
 * and a list of external programs controlled through shared memory. Both lists are keyed by each
 * item's name. The program entries rewrite their run and param attributes when set, uppercasing
 * them and replacing placeholders, and insert the service name when read.
 */
namespace VALRELIO.Services.AccessGate.Common
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Serialization;
    using VALRELIO.Services.AccessGate.Common.SysConfig;
    using System.ServiceModel;
    using VALRELIO.Services.AccessGate.Common.ActivityEngine;

    /// <summary>
    /// 服务引擎(单例模式)的配置类
    /// </summary>
    [XmlRoot("serviceEngine")]
    public class ServiceEngineConfig
    {
        [XmlArray("activityEngines")]
        [XmlArrayItem("add")]
        public ActivitySubscriberConfigCollection ActivitySubscribers { get; set; }

        [XmlArrayItem("add")]
        [XmlArray("memoryMappedServices")]
        public MemoryMappedAppServiceCollection MemoryMappedAppServices { get; set; }
    }

    /// <summary>
    /// 活动订阅者配置项集合
    /// </summary>
    public class ActivitySubscriberConfigCollection : KeyedCollection<string, ActivitySubscriberConfig>
    {
        /// <summary>
        /// Items are keyed by Name, so adding a second entry with the same name throws.
        /// </summary>
        protected override string GetKeyForItem(ActivitySubscriberConfig item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// 活动订阅者配置项
    /// </summary>
    public class ActivitySubscriberConfig
    {
        public ActivitySubscriberConfig()
        {
            // Enabled defaults to true when the attribute is absent. Period stays 0, which the
            // dispatcher turns into 500 ms.
            Enabled = true;
        }
        /// <summary>
        /// 监听者名称
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 是否启用
        /// </summary>
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// 轮巡频率(毫秒)
        /// </summary>
        [XmlAttribute("period")]
        public int Period { get; set; }

        /// <summary>
        /// 调度器实现类
        /// </summary>
        [XmlAttribute("impType")]
        public string ImpType { get; set; }
    }

    /// <summary>
    /// 内存映射文件服务集合
    /// </summary>
    public class MemoryMappedAppServiceCollection : KeyedCollection<string, MemoryMappedAppService>
    {
        protected override string GetKeyForItem(MemoryMappedAppService item)
        {
            return item.Name;
        }
    }

    /// <summary>
    /// 内存映射文件服务
    /// </summary>
    public class MemoryMappedAppService
    {

        public MemoryMappedAppService()
        {
            Enabled = true;
            // The default timeout is 30000 ms, which at MemoryMappedService's 500 ms polling
            // allows about 60 checks.
            Timeout = 30 * 1000;
        }
        /// <summary>
        /// 服务名称
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// 是否启用
        /// </summary>
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// 操作超时时间(毫秒)
        /// </summary>
        [XmlAttribute("timeout")]
        public int Timeout { get; set; }

        private string run;
        [XmlAttribute("run")]
        public string Run
        {
            // The name is put in when read, since the config may list name after run.
            get { return run == null ? null : run.Replace("@NAME", this.Name); }
            set
            {
                // The whole value is uppercased first, so placeholders match in any case and the
                // stored result stays uppercase; the value must not be null. For example,
                // '$valrelio$\bin\@name.exe' becomes '$VALRELIO$\BIN\@NAME.EXE', the install path
                // then replaces the token, and the getter later puts in Name as written.
                var v = value.ToUpper();
                if (v.Contains("$VALRELIO$"))
                {
                    v = v.Replace("$VALRELIO$", ConfigConstString.ValrelioInstallPath);
                }
                if (v.Contains("$PLATCODE$"))
                {
                    v = v.Replace("$PLATCODE$", ConfigConstString.ApplicationPlatCode);
                }

                run = v;
            }
        }

        private string _param;
        /// <summary>
        /// 启动参数(添加文件路径如c:/server/server1.exe,可直接添加当前程序所在目录路径如*.exe约定参数以;前段为前缀,第2段为文件后缀(不含.)
        /// </summary>
        [XmlAttribute("param")]
        public string Param
        {
            // The setter has already uppercased the text, so an '@name' written in the config is
            // replaced as well.
            get { return _param == null ? null : _param.Replace("@NAME", this.Name); }
            set
            {
                var v = value.ToUpper();
                if (v.Contains("$VALRELIO$"))
                {
                    v = v.Replace("$VALRELIO$", ConfigConstString.ValrelioInstallPath);
                }
                if (v.Contains("$PLATCODE$"))
                {
                    v = v.Replace("$PLATCODE$", ConfigConstString.ApplicationPlatCode);
                }

                // Runs after the $VALRELIO$ replacement, which can't touch this pattern because
                // '$VALRELIO.' has no closing '$'. The value is already uppercase, so the captured
                // name is too: '$valrelio.config\appSetting[name='db']$' looks up AppSetting('DB',
                // null).
                Regex r = new Regex(@"\$valrelio\.config\\appSetting\[name='(\b\w+\b)'\]\$", RegexOptions.IgnoreCase);
                var matches = r.Matches(v);
                if (matches.Count > 0)
                {
                    string attrName;
                    foreach (Match match in matches)//遍历并数据库相关配置信息替换
                    {
                        attrName = match.Groups[1].Value;
                        // The setting's value replaces every copy of the match as returned,
                        // without uppercasing. A null result removes the match.
                        v = v.Replace(match.Value, SysConfigManager.Instance.AppSetting(attrName, null));
                    }
                }
                _param = v;
            }
        }


        /// <summary>
        /// 映射应用程序类型信息
        /// </summary>
        [XmlAttribute("memoryMappedServiceType")]
        public string MemoryMappedServiceType { get; set; }



    }
}
