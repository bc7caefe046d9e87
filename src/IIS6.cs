using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALRELIO.Services.AccessGate.Common {
    public class IIS6 : InterfaceIIS {
        /// <summary>
        /// The w3svc root of HostName, bound with the credentials set at the time of use.
        /// </summary>
        private DirectoryEntry RootEntry {
            // Each read binds a new DirectoryEntry with its own property cache, so a change made
            // through one read is not in the cache of the next.
            get { return GetDirectoryEntry(RootPath); }
        }

        private string RootPath {
            get { return string.Format("IIS://{0}/w3svc", this.HostName); }
        }
        /// <summary>
        /// 站点所在的主机名，默认localhost
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// When UserName is null, entries bind with the process's own credentials and Password is
        /// ignored.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }

        public IIS6() {
            HostName = "localhost";
        }

        /// <summary>
        /// Returns true when no IIsWebServer child has ServerBindings equal to bindStr, and false
        /// as soon as one does. Children of other schema classes and sites with no bindings never
        /// count as a match. The test is an exact, case-sensitive string comparison, so ":80:" and
        /// ": 80:" differ. With several bindings Value is an object array whose ToString is its
        /// type name, so such a site never matches.
        /// </summary>
        private bool Contains(string bindStr) {
            using (var rootEntry = GetDirectoryEntry(RootPath)) {
                return rootEntry.Children.Cast<DirectoryEntry>()
                    .All(child => child.SchemaClassName != "IIsWebServer" || child.Properties["ServerBindings"].Value == null ||
                                  child.Properties["ServerBindings"].Value.ToString() != bindStr);
            }
        }

        private string NewWebSiteId() {

            var ids = new List<int>(20);
            foreach (DirectoryEntry obj in RootEntry.Children) {
                if (obj.SchemaClassName.Equals("IIsWebServer")) {
                    int id = 0;
                    // A name that is not a whole number leaves id at 0, so it cannot raise the
                    // maximum.
                    int.TryParse(obj.Name, out id);

                    ids.Add(id);
                }
            }
            // The next id is one past the largest: ids 1, 2 and 5 give "6", and no sites at all
            // give "1"; gaps are never reused.
            return ((ids.Count == 0 ? 0 : ids.Max()) + 1).ToString();
        }

        /// <summary>
        /// siteName must equal a site's whole bindings or ServerComment; "web" does not match a
        /// comment of "myweb". Bindings are tested before ServerComment, the first site in
        /// enumeration order wins, and the method throws when nothing matches.
        /// </summary>
        private string GetWebSiteId(string siteName) {
            // Escaping makes every character literal, so a name such as "a.b" matches only "a.b"
            // and not "axb".
            var regex = new Regex("^" + Regex.Escape(siteName) + "$");

            foreach (DirectoryEntry obj in RootEntry.Children) {
                if (obj.SchemaClassName.Equals("IIsWebServer")) {
                    // With more than one binding Value is an array and its string form is a type
                    // name, so such a site can be matched only through ServerComment.
                    object value = obj.Properties["ServerBindings"].Value;
                    if (value != null && regex.Match(value.ToString()).Success) {
                        return obj.Name;
                    }
                    value = obj.Properties["ServerComment"].Value;
                    if (value != null && regex.Match(value.ToString()).Success) {
                        return obj.Name;
                    }
                }
            }
             
            // Remove, Stop, Start, Status and the directory methods call this before changing
            // anything, so an unknown name aborts them with nothing altered.
            throw new Exception("没有找到我们想要的站点"+siteName);
        }

        private DirectoryEntry GetDirectoryEntry(string path) {
            // An empty but non-null UserName still takes the credentialed branch with Secure
            // authentication.
            return UserName == null
                    ? new DirectoryEntry(path)
                    : new DirectoryEntry(path, UserName, Password, AuthenticationTypes.Secure);
        }

        /// <summary>
        /// Walks every site, each virtual directory directly under it, and the children of those,
        /// and points every child named appname at the pool of the same name, committing each
        /// separately. A name found under several sites is changed in all of them.
        /// </summary>
        private void SetAppToPool(string appname) {
            foreach (DirectoryEntry root in RootEntry.Children) {
                if (root.SchemaClassName.Equals("IIsWebServer")) {
                    foreach (DirectoryEntry applModule in root.Children) {
                        if (applModule.SchemaClassName.Equals("IIsWebVirtualDir")) {
                            foreach (DirectoryEntry appl in applModule.Children) {
                                if (appl.Name.Equals(appname)) {
                                    //仅应用于 IIS 6.0。如果要应用程序在 IIS 5.0 隔离模式中运行，请将该属性设置为空字符串（）。如果要应用程序在 IIS 5.0 进程内模式中运行，请将该属性设置为 MemoryBuffer。
                                    appl.Properties["AppPoolId"].Value = appname;
                                    appl.CommitChanges();
                                }
                            }
                        }
                    }
                }
            }
        }
        #region website

        /// <param name="name">站点名称</param>
        /// <param name="bindingInformation">端口绑定IP地址:端口:域名，如果不包含= 该机器上的IP都能访问此端口</param>
        public void Create(string name, string bindingProtocol, string bindingInformation, string physicalPath, string runtimeVersion = "v4.0") {
            // Contains is false when a site already has exactly this binding string, so a
            // duplicate binding stops here before any id is used.
            if (!Contains(bindingInformation)) {
                throw new Exception("已经有了这样的网站了");
            }

            // The id comes from NewWebSiteId, so the new site is numbered one past the highest
            // existing one.
            DirectoryEntry site = RootEntry.Children.Add(NewWebSiteId(), "IIsWebServer");
            // The empty site is committed on its own first, so the metabase holds it before its
            // properties and its root child are written.
            site.CommitChanges();

            site.Properties["ServerBindings"].Value = bindingInformation;
            //格式为："IP地址：端口号：主机头名（通常为域名）"
            site.Properties["ServerComment"].Value = name;
            site.Properties["AccessFlags"].Value = 513;
            site.CommitChanges();

            // AddApplication, CreateVirtualDir and the count methods all work below this child.
            DirectoryEntry root = site.Children.Add("root", "IIsWebVirtualDir");
            root.CommitChanges();

            // name is passed as the pool argument, matching the AppPools path that Stop, Start and
            // Remove build from the site name.
            root.Invoke("AppCreate3", 2, name, true);//最后一个参数指示这个应用程序是否拥有自己独立的应用程序池
            root.Properties["Path"].Value = physicalPath;
            //根目录的应用程序路径,不能带有空格等非法字符。
            root.Properties["AppFriendlyName"].Value = name;
            // One commit writes the application, its physical path and its friendly name together.
            root.CommitChanges();
        }

        public void Remove(string siteName) {
            string webSiteId = GetWebSiteId(siteName);
            string appPath = string.Format("{0}/{1}", RootPath, webSiteId);
            DirectoryEntry webEntry = GetDirectoryEntry(appPath);
            // The site's whole subtree is removed through the root's Children; the pool step below
            // runs only after this succeeds.
            RootEntry.Children.Remove(webEntry);

            DirectoryEntry poolEntry = GetDirectoryEntry(RootPath + "/AppPools");
            foreach (DirectoryEntry entry in poolEntry.Children) {
                // Only a pool whose name equals siteName exactly is deleted, with everything under
                // it; a site whose pool has another name keeps that pool.
                if (entry.Name.Equals(siteName)) {
                    entry.DeleteTree();
                }
            }

            RootEntry.CommitChanges();
            //CommitChanges 为目录条目中的属性所作的更改保存在的缓存中 ADSI 提供。 这是将属性更改提交到目录中对象所必需的。
        }

        public void Stop(string siteName) {
            string webSiteId = GetWebSiteId(siteName);
            string appPath = string.Format("{0}/{1}", RootPath, webSiteId);
            DirectoryEntry webEntry = GetDirectoryEntry(appPath);

            // The pool path assumes a pool named after the site, as Create sets up through
            // AppCreate3.
            string poolPath = string.Format("{0}/AppPools/{1}", RootPath, siteName);
            DirectoryEntry poolEntry = GetDirectoryEntry(poolPath);

            // The site is stopped before its pool.
            webEntry.Invoke("Stop");
            webEntry.CommitChanges();

            // Any COMException from the pool step, such as for a pool named otherwise, is
            // swallowed, so the site stays stopped and the call returns normally.
            try {
                poolEntry.Invoke("Stop");
                poolEntry.CommitChanges();
            } catch (System.Runtime.InteropServices.COMException) {

            }
        }

        public void Start(string siteName) {
            string webSiteId = GetWebSiteId(siteName);
            string appPath = string.Format("{0}/{1}", RootPath, webSiteId);
            DirectoryEntry webEntry = GetDirectoryEntry(appPath);

            string poolPath = string.Format("{0}/AppPools/{1}", RootPath, siteName);
            DirectoryEntry poolEntry = GetDirectoryEntry(poolPath);

            webEntry.Invoke("Start");
            webEntry.CommitChanges();

            // As in Stop, a COMException from the pool is ignored, leaving the site started even
            // when its pool is not.
            try {
                poolEntry.Invoke("Start");
                poolEntry.CommitChanges();
            } catch (System.Runtime.InteropServices.COMException) {

            }
        }

        public void Reset(string siteName) {
            Stop(siteName);
            // Stop and Start are called with a fixed one-second pause between them; the pause does
            // not check Status.
            System.Threading.Thread.Sleep(1000);
            Start(siteName);
        }

        public IISStatus Status(string siteName) {
            DirectoryEntry rootEntry = GetDirectoryEntry(RootPath);

            IEnumerator e = rootEntry.Children.GetEnumerator();
            string siteId = GetWebSiteId(siteName);
            while (e.MoveNext()) {
                DirectoryEntry entry = (DirectoryEntry)e.Current;
                // Matches the child whose name equals the resolved id; if that child is gone by
                // the time this loop runs, Unknown is returned.
                if (entry.SchemaClassName.Equals("IIsWebServer") && entry.Name == siteId) {
                    // ServerState is converted to int and cast straight to IISStatus, so the
                    // result relies on that enum's numbers lining up with the metabase's; a null
                    // ServerState becomes 0.
                    int intState = Convert.ToInt32(entry.Properties["ServerState"].Value);
                    return (IISStatus)intState;
                }
            }
            return IISStatus.Unknown;
        }

        #endregion

        #region application pool

        /// <summary>
        /// Adds a pool called name under AppPools with UserName and Password as its WAM account and
        /// commits it at once.
        /// </summary>
        public void CreateApplicationPool(string name, bool isSave = false, string runtimeVersion = "v4.0") {
            DirectoryEntry newpool;

            DirectoryEntry pools = GetDirectoryEntry(RootPath + "/AppPools");
            newpool = pools.Children.Add(name, "IIsApplicationPool");

            newpool.Properties["WAMUserName"][0] = UserName;
            newpool.Properties["WAMUserPass"][0] = Password;

            newpool.Properties["AppPoolIdentityType"][0] = "3";
            newpool.CommitChanges();
        }

        #endregion

        #region virtual dir application

        /// <summary>
        /// Creates a directory under the site's Root and makes it an application, allowing read and
        /// write with execute, script and logging off, in applicationPoolName when one is given.
        /// The child is committed before the parent.
        /// </summary>
        public void AddApplication(string siteName, string path, string physicalPath, string applicationPoolName = null) {
            DirectoryEntry newDir;
            string siteId = GetWebSiteId(siteName);
            string appPath = string.Format("{0}/{1}/Root", RootPath, siteId);

            DirectoryEntry parent = GetDirectoryEntry(appPath);

            newDir = parent.Children.Add(path, "IIsWebVirtualDir");
            newDir.Invoke("AppCreate", new object[] { true });
            if (!string.IsNullOrEmpty(applicationPoolName)) {
                // Nothing here checks that the named pool exists or creates it.
                newDir.Properties["AppPoolId"][0] = applicationPoolName;
            }

            newDir.Properties["Path"][0] = physicalPath;
            newDir.Properties["AccessRead"][0] = true;
            newDir.Properties["AccessWrite"][0] = true;
            newDir.Properties["AccessExecute"][0] = false;
            newDir.Properties["AccessScript"][0] = false;
            newDir.Properties["DontLog"][0] = true;

            newDir.Properties["AuthFlags"][0] = 3;
            newDir.CommitChanges();
            parent.CommitChanges();
        }

        public void CreateVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/") {
            DirectoryEntry newDir;
            string siteId = GetWebSiteId(siteName);
            string appPath = string.Format("{0}/{1}/Root", RootPath, siteId);

            DirectoryEntry parent = GetDirectoryEntry(appPath);
            // Same settings as AddApplication but without AppCreate or a pool, so the new
            // directory is not an application of its own.
            newDir = parent.Children.Add(path, "IIsWebVirtualDir");

            newDir.Properties["Path"][0] = physicalPath;
            newDir.Properties["AccessRead"][0] = true;
            newDir.Properties["AccessWrite"][0] = true;
            newDir.Properties["AccessExecute"][0] = false;
            newDir.Properties["AccessScript"][0] = false;
            newDir.Properties["DontLog"][0] = true;
            newDir.Properties["AuthFlags"][0] = 3;
            newDir.CommitChanges();
            parent.CommitChanges();
        }

        public void ModifyVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/") {
            string siteId = GetWebSiteId(siteName);
            // path is appended after Root/, so a nested value such as FileStorage/a reaches a
            // deeper directory; only Path changes, and a missing entry fails on first access to
            // its properties.
            string virtualDirPath = string.Format("{0}/{1}/Root/{2}", RootPath, siteId, path);
            var app = GetDirectoryEntry(virtualDirPath);

            app.Properties["Path"][0] = physicalPath;
            app.CommitChanges();
        }

        /// <summary>
        /// 获取当前站点下所有的虚拟目录个数
        /// </summary>
        public int GetVirtualDirCount(string siteName, string path = "/", bool searchChildren = false, string applicationPath = "/") {
            string siteId = GetWebSiteId(siteName);
            // path is appended right after Root, so it should begin with "/": for site 3, "/"
            // gives .../w3svc/3/Root/ and the trim leaves .../w3svc/3/Root, while "/FileStorage"
            // gives .../w3svc/3/Root/FileStorage.
            string virtualDirPath = string.Format("{0}/{1}/Root{2}", RootPath, siteId, path);
            virtualDirPath = virtualDirPath.TrimEnd('/');

            // Returns -1 when that path does not exist in the metabase.
            return GetIIsWebVirtualDirCount(virtualDirPath, searchChildren);
        }

        /// <param name="path">要查询虚拟路径的全路径，例如"IIS://localhost/w3svc/1/Root"</param>
        /// <param name="searchChildren">是否搜索子目录</param>
        private int GetIIsWebVirtualDirCount(string path, bool searchChildren = false) {
            int result = 0;
            DirectoryEntry directory;
            try {
                directory = GetDirectoryEntry(path);
                // The entry binds only when first used; this binds it, so a missing path throws
                // here.
                directory.RefreshCache();
            } catch (System.Runtime.InteropServices.COMException) {
                return -1;
            }

            // Only direct children are counted; with searchChildren each IIsWebDirectory child
            // adds its own direct virtual directories, and the recursive call passes false, so the
            // search goes one level deep.
            foreach (DirectoryEntry virtualDirOrfolder in directory.Children) {
                if (virtualDirOrfolder.SchemaClassName == "IIsWebVirtualDir") {
                    result++;
                } else if (searchChildren && virtualDirOrfolder.SchemaClassName == "IIsWebDirectory") {
                    result += GetIIsWebVirtualDirCount(virtualDirOrfolder.Path, false);//搜索子目录
                }
            }

            return result;
        }

        /// <summary>
        /// 获取下一个虚拟目录的序号，按站点根目录下 FileStorage 中的虚拟目录个数计算
        /// </summary>
        public int GetNextVirtualDirIndex(string siteName) {
            // Three virtual directories under FileStorage give 4; a missing FileStorage gives -1
            // and so 0.
            int nextIndex = GetVirtualDirCount(siteName, "/FileStorage");
            return nextIndex + 1;
        }
        #endregion

        #region special

         
        /// <summary>
        /// 开启IIS服务
        /// </summary>
        public void StartIIS() {
            // IISADMIN is started before W3SVC; Start only requests the start, and the method does
            // not wait for either service to reach Running.
            using (var ctl = new System.ServiceProcess.ServiceController("IISADMIN")) {
                ctl.Refresh();

                // A service already running or starting is left alone, since
                // ServiceController.Start throws for a service that is already running.
                if (ctl.Status != System.ServiceProcess.ServiceControllerStatus.Running && ctl.Status != System.ServiceProcess.ServiceControllerStatus.StartPending) {
                    ctl.Start();
                }
            }

            using (var ctl2 = new System.ServiceProcess.ServiceController("W3SVC")) {
                ctl2.Refresh();

                if (ctl2.Status != System.ServiceProcess.ServiceControllerStatus.Running && ctl2.Status != System.ServiceProcess.ServiceControllerStatus.StartPending) {
                    ctl2.Start();
                }
            }
        }
        /// <summary>
        /// 停止IIS服务
        /// </summary>
        public void StopIIS() {
            // Stops IISADMIN, then W3SVC, again without waiting; services already stopped or
            // stopping are skipped.
            using (var ctl = new System.ServiceProcess.ServiceController("IISADMIN")) {
                ctl.Refresh();

                if (ctl.Status != System.ServiceProcess.ServiceControllerStatus.Stopped && ctl.Status != System.ServiceProcess.ServiceControllerStatus.StopPending) {
                    ctl.Stop();
                }
            }

            using (var ctl2 = new System.ServiceProcess.ServiceController("W3SVC")) {
                ctl2.Refresh();

                if (ctl2.Status != System.ServiceProcess.ServiceControllerStatus.Stopped && ctl2.Status != System.ServiceProcess.ServiceControllerStatus.StopPending) {
                    ctl2.Stop();
                }
            }
        }

        /// <summary>
        /// 重置IIS
        /// </summary>
        public void ResetIIS() {
            StopIIS();

            System.Threading.AutoResetEvent autoEvent = new System.Threading.AutoResetEvent(false);
            // The timer fires TimerProc at once and then every 100 ms, and WaitOne allows up to 10
            // seconds: if both services report Stopped after, say, 2 s, isStop is true; if they
            // are still stopping at 10 s, it is false.
            System.Threading.Timer myTimer = new System.Threading.Timer(TimerProc, autoEvent, 0, 100);
            bool isStop = autoEvent.WaitOne(10000, false);
            // The timer is disposed either way, and the event once no callback runs any more.
            using (var disposed = new System.Threading.ManualResetEvent(false)) {
                if (myTimer.Dispose(disposed)) {
                    disposed.WaitOne();
                }
            }
            autoEvent.Dispose();
            // A completed stop is followed by StartIIS; otherwise the iisreset tool is launched
            // hidden and its process handle released without waiting for it to finish.
            if (isStop) {
                StartIIS();
            } else {
                var info = new System.Diagnostics.ProcessStartInfo("iisreset") { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                using (System.Diagnostics.Process.Start(info)) {
                }
            }
        }

        /// <summary>
        /// 重置定时事件
        /// </summary>
        /// <param name="state"></param>
        private void TimerProc(object state) {
            // Runs on a thread-pool thread and signals only when both services read Stopped at the
            // same refresh; a repeated Set on an already signalled event changes nothing.
            System.Threading.AutoResetEvent autoEvent = (System.Threading.AutoResetEvent)state;

            using (var ctl = new System.ServiceProcess.ServiceController("IISADMIN"))
            using (var ctl2 = new System.ServiceProcess.ServiceController("W3SVC")) {
                ctl.Refresh();
                ctl2.Refresh();

                if (ctl.Status == System.ServiceProcess.ServiceControllerStatus.Stopped && ctl2.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) {
                    autoEvent.Set();
                }
            }
        }

        #endregion
    }
}
