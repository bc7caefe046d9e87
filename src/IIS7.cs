/*
 * Controls IIS sites, application pools and virtual directories through
 * Microsoft.Web.Administration, editing the applicationHost.config file named by the constant. All
 * edits go to the single ServerManager field, and every method that changes configuration ends
 * with CommitChanges, except CreateApplicationPool, which does so only when isSave is true.
 * CommitChanges saves and then swaps in a fresh manager, so objects fetched before a commit belong
 * to the old one. Sites and pools are looked up by name, and each site's pool shares the site's
 * name. The service methods work on IISADMIN and W3SVC directly, outside ServerManager.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;

namespace VALRELIO.Services.AccessGate.Common {
    /// <summary>
    /// 该IIS控制方法在站点部署在IIS Express 上运行时，存在问题或不可用。
    /// </summary>
    [Obsolete("该IIS控制方法在站点部署在IIS Express 上运行时，存在问题或不可用。")]
    public class IIS7 : InterfaceIIS {
        private const string ApplicationHostConfigPath = @"%systemroot%\System32\inetsrv\config\applicationHost.config";
        private ServerManager serverManager = new ServerManager(false, ApplicationHostConfigPath);

        /// <summary>
        /// A committed manager's configuration is read-only, so the next change goes to a new one.
        /// </summary>
        private void CommitChanges() {
            serverManager.CommitChanges();
            // Any Site or Application fetched before this point belongs to the discarded manager,
            // so later edits to it are not saved.
            serverManager = new ServerManager(false, ApplicationHostConfigPath);
        }

        public void Create(string name, string bindingProtocol, string bindingInformation, string physicalPath, string runtimeVersion = "v4.0") {
            // A protocol and binding string such as "http" and "*:8080:" create the site together
            // with a root application at physicalPath.
            Site newsite = serverManager.Sites.Add(name, bindingProtocol, bindingInformation, physicalPath);
            // The pool named after the site is added unsaved, so the single commit below writes
            // site and pool together; the site is also set not to start on its own.
            CreateApplicationPool(name, false, runtimeVersion);
            newsite.ServerAutoStart = false;
            newsite.ApplicationDefaults.ApplicationPoolName = name;
            CommitChanges();
        }

        public void Remove(string siteName) {
            // Both lookups by name return null when absent, and each part is removed only if
            // found, so a missing site or pool is skipped without error.
            Site site = serverManager.Sites[siteName];
            ApplicationPool pool = serverManager.ApplicationPools[siteName];

            if (site != null) {
                site.Stop();
                serverManager.Sites.Remove(site);
            }
            if (pool != null) {
                pool.Delete();
            }

            CommitChanges();
        }

        public void Stop(string siteName) {
            Site site = serverManager.Sites[siteName];
            ApplicationPool pool = serverManager.ApplicationPools[siteName];

            // Site and pool are stopped only when not already stopping or stopped; the site goes
            // first.
            if (site != null && site.State != ObjectState.Stopping && site.State != ObjectState.Stopped) {
                site.Stop();
            }

            if (pool != null && pool.State != ObjectState.Stopping && pool.State != ObjectState.Stopped) {
                pool.Stop();
            }

            CommitChanges();
        }

        public void Start(string siteName) {
            Site site = serverManager.Sites[siteName];

            if (site != null && site.State != ObjectState.Started && site.State != ObjectState.Starting) {
                site.Start();
            }

            // When no pool is named after the site, DefaultAppPool is started instead; Stop has no
            // such fallback.
            ApplicationPool pool = serverManager.ApplicationPools[siteName] ?? serverManager.ApplicationPools["DefaultAppPool"];
            if (pool != null && pool.State != ObjectState.Started && pool.State != ObjectState.Starting) {
                pool.Start();
            }

            CommitChanges();
        }

        public void Reset(string siteName) {
            Stop(siteName);
            System.Threading.Thread.Sleep(1000);
            Start(siteName);
        }

        public void CreateApplicationPool(string name, bool isSave = false, string runtimeVersion = "v4.0") {
            ApplicationPool newpool = serverManager.ApplicationPools.Add(name);
            newpool.Enable32BitAppOnWin64 = true;
            newpool.ManagedRuntimeVersion = runtimeVersion;
            //托管管道模式：经典
            newpool.ManagedPipelineMode = ManagedPipelineMode.Classic;
            newpool.AutoStart = true;

            // Create and AddApplication pass false, so the new pool is saved by their own later
            // commit.
            if (isSave) {
                CommitChanges();
            }
        }

        public void AddApplication(string siteName, string path, string physicalPath, string applicationPoolName = null) {
            Site site = serverManager.Sites[siteName];
            // site is null for an unknown name, so this Add throws before anything is created.
            Microsoft.Web.Administration.Application app = site.Applications.Add(path, physicalPath);

            if (!string.IsNullOrEmpty(applicationPoolName)) {
                ApplicationPool pool = serverManager.ApplicationPools[applicationPoolName];
                if (pool == null) {
                    // isSave stays false here: saving would swap in a new manager, and the pool
                    // name set on app below would then be lost.
                    CreateApplicationPool(applicationPoolName);
                }
                app.ApplicationPoolName = applicationPoolName;
            }
            CommitChanges();
        }

        public void CreateVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/") {
            // Applications[0] is the default, replaced whenever applicationPath is non-empty; that
            // path lookup gives null when no application has the path, and the Add below then
            // throws.
            Application app = serverManager.Sites[siteName].Applications[0];
            if (!string.IsNullOrEmpty(applicationPath)) {
                app = serverManager.Sites[siteName].Applications[applicationPath];
            }

            // "docs" becomes "/docs"; the path is relative to the chosen application.
            if (!path.StartsWith("/")) {
                path = "/" + path;
            }

            app.VirtualDirectories.Add(path, physicalPath);
            CommitChanges();
        }

        public void ModifyVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/") {
            Application app = serverManager.Sites[siteName].Applications[0];
            if (!string.IsNullOrEmpty(applicationPath)) {
                app = serverManager.Sites[siteName].Applications[applicationPath];
            }

            if (!path.StartsWith("/")) {
                path = "/" + path;
            }

            // Indexing a path that no virtual directory has gives null, so this throws and only
            // existing directories can be changed.
            app.VirtualDirectories[path].PhysicalPath = physicalPath;
            CommitChanges();
        }

        /// <summary>
        /// Counts the virtual directories of the application at applicationPath whose path starts
        /// with path.
        /// </summary>
        public int GetVirtualDirCount(string siteName, string path = "/", bool searchChildren = false, string applicationPath = "/") {
            Application app = serverManager.Sites[siteName].Applications[applicationPath];
            // A plain prefix test: with "/FileStorage/", "/FileStorage/a" counts but
            // "/FileStorage" and "/FileStorageX" do not.
            return app.VirtualDirectories.Count(a => a.Path.StartsWith(path));
        }

        /// <summary>
        /// One past the number of virtual directories plus applications under /FileStorage/.
        /// </summary>
        public int GetNextVirtualDirIndex(string siteName) {
            int order = GetVirtualDirCount(siteName, "/FileStorage/");
            // Applications are counted across the whole site, while the directories above come
            // only from the root application: two directories plus one application under
            // /FileStorage/ give 3, so the result is 4.
            order += serverManager.Sites[siteName].Applications.Count(a => a.Path.StartsWith("/FileStorage/"));
            return order + 1;
        }

        public IISStatus Status(string siteName) {
            Site site = serverManager.Sites[siteName];
            if (site != null) {
                // Any other state falls through to Unknown, as does a missing site.
                switch (site.State) {
                    case ObjectState.Started: return IISStatus.Started;
                    case ObjectState.Starting: return IISStatus.Starting;
                    case ObjectState.Stopped: return IISStatus.Stopped;
                    case ObjectState.Stopping: return IISStatus.Stopping;
                    case ObjectState.Unknown: return IISStatus.Unknown;
                }
            }
            return IISStatus.Unknown;
        }

        #region special

        /// <summary>
        /// 开启IIS服务
        /// </summary>
        public void StartIIS() {
            // Starts IISADMIN, then W3SVC, skipping any that is running or starting; nothing waits
            // for the start to finish.
            using (var ctl = new System.ServiceProcess.ServiceController("IISADMIN")) {
                ctl.Refresh();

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
            // Stops IISADMIN, then W3SVC, unless already stopped or stopping, without waiting.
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
            // Polls both services every 100 ms for at most 10 seconds; when they have not both
            // stopped by then, isStop is false and iisreset is launched instead of StartIIS.
            System.Threading.Timer myTimer = new System.Threading.Timer(TimerProc, autoEvent, 0, 100);
            bool isStop = autoEvent.WaitOne(10000, false);
            // The timer is disposed either way, and the event once no callback runs any more.
            using (var disposed = new System.Threading.ManualResetEvent(false)) {
                if (myTimer.Dispose(disposed)) {
                    disposed.WaitOne();
                }
            }
            autoEvent.Dispose();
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
            // Signals the waiting ResetIIS only once both services read Stopped.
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
