/*
 * Keeps an in-memory XML copy of the application's appSettings and serves reads and writes to it
 * through one shared instance. The static constructor picks the backing file. It uses either the
 * process configuration file or the separate file named by the appSettings file attribute. It
 * creates that separate file if it is missing and then watches it for writes. Reads, edits,
 * reloads and saves all lock on the same object. Edits reach disk either at once or through a
 * five-second timer that DeferSave starts, and the watcher's reloads bring outside edits back into
 * memory.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;

namespace VALRELIO.Services.AccessGate.Common
{
    public class AppSettingConfig
    {
        /// <summary>
        /// Raises saveTimer_Elapsed; it stays idle until the first deferred save enables it.
        /// </summary>
        private static System.Timers.Timer saveTimer;

        private static readonly AppSettingConfig instance;

        private static FileSystemWatcher watch = new FileSystemWatcher();
        private static Object _lock = new Object();
        /// <summary>
        /// Set while watch_Changed reloads. It is read outside the lock, so a change event arriving
        /// mid-reload returns at once instead of queuing another reload.
        /// </summary>
        private static bool isRun = false;
        /// <summary>
        /// True from DeferSave until the timer's save of the document has succeeded.
        /// </summary>
        private static bool isNeedSave = false;

        /// <summary>
        /// With XmlResolver null, no external resources such as DTDs are fetched while the document
        /// loads.
        /// </summary>
        static XmlDocument cfgDoc = new XmlDocument { XmlResolver = null };
        /// <summary>
        /// Saves write to this path and reloads read from it; it is fixed once the static
        /// constructor has run.
        /// </summary>
        static string cfgFile = string.Empty;

        private AppSettingConfig()
        {
        }

        static AppSettingConfig()
        {
            instance = new AppSettingConfig();

            cfgFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            cfgDoc.Load(cfgFile);
            var appSettingNode = cfgDoc.SelectSingleNode("//appSettings");
            if (appSettingNode != null)
            {
                // GetAttribute returns an empty string when the attribute is absent. A config
                // without a file attribute therefore keeps the process configuration file as the
                // backing file and gets no watcher.
                var settingFile = ((XmlElement)appSettingNode).GetAttribute("file");
                if (!String.IsNullOrEmpty(settingFile))
                {
                    // For a desktop process the file is relative to
                    // ConfigConstString.ExecutablePath. In a web application it is mapped from the
                    // site root, so file="settings.config" becomes MapPath("/settings.config").
                    if (!ConfigConstString.IsWebApplication)
                        cfgFile = Path.Combine(ConfigConstString.ExecutablePath, settingFile);
                    else
                        cfgFile = HttpContext.Current.Server.MapPath(String.Format("/{0}", settingFile));

                    // A newly created file holds only an empty appSettings root, so the reload
                    // below finds that node.
                    if (!File.Exists(cfgFile))
                        File.AppendAllText(cfgFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?><appSettings></appSettings>");

                    cfgDoc.Load(cfgFile);
                    appSettingNode = cfgDoc.SelectSingleNode("//appSettings");
                    if (appSettingNode == null)
                    {
                        // An existing file without an appSettings element gets one under its root
                        // element, written at once so the file matches the document.
                        cfgDoc.DocumentElement.AppendChild(cfgDoc.CreateElement("appSettings"));
                        SaveConfigDoc();
                    }

                    // Only LastWrite changes to a file with this name inside ExecutablePath raise
                    // watch_Changed. Writes made by SaveConfigDoc count too, so a save can be
                    // followed by a reload of the file just written.
                    watch.Path = ConfigConstString.ExecutablePath;
                    watch.Filter = settingFile;
                    watch.NotifyFilter = NotifyFilters.LastWrite;
                    watch.Changed += watch_Changed;
                    watch.EnableRaisingEvents = true;
                }
            }
            // The timer is created disabled and DeferSave enables it. Once running, it writes the
            // document every 5000 ms if a change is pending.
            saveTimer = new System.Timers.Timer(5000) { AutoReset = true };
            saveTimer.Elapsed += saveTimer_Elapsed;
        }

        private static void watch_Changed(object sender, FileSystemEventArgs e)
        {
            // Checked before taking the lock, so Changed events that arrive while a reload is
            // running are dropped rather than each starting another reload.
            if (isRun)
                return;

            // Reads and changes take the same lock, so they never see a half-loaded document. A
            // change still waiting for the timer is kept: the timer's save writes it to the file.
            lock (_lock)
            {
                if (isNeedSave)
                    return;
                isRun = true;
                try
                {
                    byte[] buffer = Xml.ShareReadFile(cfgFile);
                    // An empty read is taken as a write still in progress, and up to five more
                    // reads follow, 50 ms apart, about 250 ms at most. If all of them are empty,
                    // Load gets an empty stream and throws, and the catch below swallows the
                    // error.
                    if (buffer.Length < 1)
                    {
                        for (int i = 0; i < 5; ++i)
                        {
                            buffer = Xml.ShareReadFile(cfgFile);
                            if (buffer.Length > 0)
                                break;
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                    cfgDoc.Load(new MemoryStream(buffer));
                }
                catch { }
                // Reached after a success or a swallowed error alike, so a failed reload never
                // blocks later ones.
                isRun = false;
            }
        }

        static void saveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Disabled while it works so a slow save cannot overlap the next tick. The finally
            // re-enables it, so once started the timer keeps ticking every five seconds even when
            // nothing is pending.
            saveTimer.Enabled = false;
            try
            {
                lock (_lock)
                {
                    if (isNeedSave)
                    {
                        // The flag is cleared once the write has succeeded, so a failed save is
                        // tried again on the next tick.
                        SaveConfigDoc();
                        isNeedSave = false;
                    }
                }
            }
            finally
            {
                saveTimer.Enabled = true;
            }
        }

        public static AppSettingConfig Instance
        {
            get
            {
                return instance;
            }
        }

        static void SaveConfigDoc()
        {
            // C# locks are re-entrant for the same thread, so callers that already hold _lock,
            // such as the timer and SetAppSettingKey, do not block here.
            lock (_lock)
            {
                // An XmlTextWriter with a null encoding writes UTF-8 and replaces the whole file
                // with the indented document.
                XmlTextWriter writer = new XmlTextWriter(cfgFile, null);
                writer.Formatting = Formatting.Indented;
                cfgDoc.WriteTo(writer);
                writer.Flush();
                writer.Close();
            }
        }

        void DeferSave()
        {
            // Called under _lock from SetAppSettingKey. Several edits made before the next tick
            // are written by one save.
            isNeedSave = true;
            saveTimer.Enabled = true;
        }

        public string this[string key]
        {
            get
            {
                // Returns an empty string when there is no appSettings element, no add element for
                // the key, or no value attribute, so a missing key and an empty value look the
                // same to callers.
                lock (_lock)
                {
                    var appSettingNode = cfgDoc.SelectSingleNode("//appSettings");
                    if (appSettingNode == null)
                        return "";
                    var xmlAppSetting = (XmlElement)appSettingNode.SelectSingleNode("//add[@key='" + key + "']");
                    if (xmlAppSetting == null)
                        return "";
                    return xmlAppSetting.GetAttribute("value");
                }
            }
        }

        /// <summary>
        /// With saveAtOnce the file is written now. Otherwise a changed or new value is left to the
        /// timer, and an unchanged value causes no write.
        /// </summary>
        public void SetAppSettingKey(string key, string value, bool saveAtOnce = false)
        {
            // The lookup and the edit both run under _lock, so a watcher reload cannot replace the
            // document between finding the element and changing it.
            lock (_lock)
            {
                var appSettingNode = cfgDoc.SelectSingleNode("//appSettings");
                if (appSettingNode == null)
                    appSettingNode = cfgDoc.DocumentElement.AppendChild(cfgDoc.CreateElement("appSettings"));

                bool deferSave = false;

                var xmlAppSetting = (XmlElement)appSettingNode.SelectSingleNode("//add[@key='" + key + "']");
                if (xmlAppSetting != null)
                {
                    // Example: with stored value "a", setting "a" writes nothing. Setting "b" with
                    // saveAtOnce saves now and returns. Setting "b" without it marks a deferred
                    // save.
                    if (xmlAppSetting.GetAttribute("value") == value)
                        deferSave = false;
                    else
                    {
                        xmlAppSetting.SetAttribute("value", value);
                        if (saveAtOnce)
                        {
                            SaveConfigDoc();
                            return;
                        }
                        deferSave = true;
                    }
                }
                else
                {
                    // A new key added without saveAtOnce is left to the timer, as a changed value
                    // is.
                    var xmlNode = cfgDoc.CreateElement("add");
                    xmlNode.SetAttribute("key", key);
                    xmlNode.SetAttribute("value", value);
                    appSettingNode.AppendChild(xmlNode);
                    if (saveAtOnce)
                        SaveConfigDoc();
                    // True only when the new key was not already written by the immediate save.
                    deferSave = !saveAtOnce;
                }
                if (deferSave)
                    DeferSave();
            }
        }
    }
}
