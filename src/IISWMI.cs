/*
 * Manages local IIS through the WMI namespace root\WebAdministration and the Windows service
 * controller. Each site is paired with an application pool of the same name. Create makes both and
 * points the site's default pool at the new one, and Remove, Stop and Start act on the site and
 * then on the pool by that shared name. Status maps the site's GetState code to IISStatus, and
 * Stop and Start consult it to skip a site already in the wanted state. Whole-server control
 * starts and stops the IISADMIN and W3SVC services, and ResetIIS polls between the two.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;

namespace VALRELIO.Services.AccessGate.Common
{
    public class IISWMI : InterfaceIIS
    {
        /// <summary>
        /// 创建站点，并创建同名的应用程序池作为站点的池
        /// </summary>
        public void Create(string name, string bindingProtocol, string bindingInformation, string physicalPath, string runtimeVersion = "v4.0")
        {
            try
            {
                // Each call opens its own connection to the local WebAdministration namespace;
                // nothing is cached between calls.
                var scope = new ManagementScope(@"\\.\root\WebAdministration");
                scope.Connect();

                // The site gets a single BindingElement. IIS reads BindingInformation as
                // address:port:host, so "*:8080:" listens on every address at port 8080 with no
                // host name.
                var binding = new ManagementClass(scope, new ManagementPath("BindingElement"), null).CreateInstance();
                binding["BindingInformation"] = bindingInformation;
                binding["Protocol"] = bindingProtocol;

                var siteClass = new ManagementClass(scope, new ManagementPath("Site"), null);
                ManagementBaseObject inParams = siteClass.GetMethodParameters("Create");
                inParams["Name"] = name;
                inParams["Bindings"] = new ManagementBaseObject[] { binding };
                inParams["PhysicalPath"] = physicalPath;
                siteClass.InvokeMethod("Create", inParams, null);

                // The pool is created only after the site exists. If this call fails, the site
                // remains without its pool, and the error, like a failure of the site call,
                // surfaces as IISException.
                CreateApplicationPool(name, true, runtimeVersion);

                // The site is fetched again by name so that its embedded ApplicationDefaults
                // object can be edited. SetPropertyValue changes only the local copy; Put writes
                // it to the server.
                var site = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:Site.Name='{0}'", name));
                var applicationDefaults = (ManagementBaseObject)site.GetPropertyValue("ApplicationDefaults");
                applicationDefaults["ApplicationPool"] = name;
                site.SetPropertyValue("ApplicationDefaults", applicationDefaults);
                site.Put();
            }
            catch (ManagementException e)
            {
                // Only ManagementException is wrapped; exceptions of other types pass through
                // unchanged.
                throw new IISException("操作站点【" + name + "】时出现异常:" + e.Message, e);
            }
        }

        /// <summary>
        /// 删除站点及同名的应用程序池
        /// </summary>
        public void Remove(string siteName)
        {
            // The objects are addressed by key path, and no WMI call happens until Delete. The
            // site is deleted first, so if that throws the pool is left in place; if the pool
            // delete throws, the site is already gone.
            var siteRoot = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:Site.Name='{0}'", siteName));
            var siteRootPool = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:ApplicationPool.Name='{0}'", siteName));

            try
            {
                siteRoot.Delete();
                siteRootPool.Delete();
            }
            catch (ManagementException e)
            {
                throw new IISException("操作站点【" + siteName + "】时出现异常:" + e.Message, e);
            }
        }

        /// <summary>
        /// 停止指定站点 和 池
        /// </summary>
        /// <param name="siteName">站点名称</param>
        public void Stop(string siteName)
        {
            //检查站点是否被停止了
            if (Status(siteName) == IISStatus.Stopped)
                return;

            //站点 和 池
            var siteRoot = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:Site.Name='{0}'", siteName));
            var siteRootPool = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:ApplicationPool.Name='{0}'", siteName));

            // A site reported as Starting, Stopping or Unknown is not skipped above and comes
            // through these calls. A site that does not exist reports Unknown, reaches this point,
            // and its failure is wrapped below.
            try
            {
                //停止服务
                siteRoot.InvokeMethod("Stop", new object[] { });
                // Clearing ServerAutoStart keeps the site from starting again when IIS restarts,
                // and AutoStart does the same for the pool below.
                siteRoot.SetPropertyValue("ServerAutoStart", false);
                siteRoot.Put();

                //停止池
                siteRootPool.InvokeMethod("Stop", new object[] { });
                siteRootPool.SetPropertyValue("AutoStart", false);
                siteRootPool.Put();
            }
            catch (ManagementException e)
            {
                throw new IISException("操作站点【" + siteName + "】时出现异常:" + e.Message, e);
            }
        }

        /// <summary>
        /// 启动指定站点
        /// </summary>
        /// <param name="siteName">站点名称</param>
        public void Start(string siteName)
        {
            //检查站点是否被开启了
            if (Status(siteName) == IISStatus.Started)
                return;

            //站点 和 池
            var siteRoot = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:Site.Name='{0}'", siteName));
            var siteRootPool = new ManagementObject(String.Format("\\\\.\\root\\WebAdministration:ApplicationPool.Name='{0}'", siteName));

            try
            {
                //启动服务
                siteRoot.InvokeMethod("Start", new object[] { });
                // Setting both auto-start flags back to true undoes what Stop cleared, so the site
                // and its pool also come up again with IIS.
                siteRoot.SetPropertyValue("ServerAutoStart", true);
                siteRoot.Put();

                //启动池
                siteRootPool.InvokeMethod("Start", new object[] { });
                siteRootPool.SetPropertyValue("AutoStart", true);
                siteRootPool.Put();
            }
            catch (ManagementException e)
            {
                throw new IISException("操作站点【" + siteName + "】时出现异常:" + e.Message, e);
            }
        }

        /// <summary>
        /// 重启站点
        /// </summary>
        /// <param name="siteName">站点名称</param>
        public void Reset(string siteName)
        {
            // Stop returns after its WMI calls without waiting for the Stopped state. The fixed
            // one-second pause is the only wait before Start, which skips only a site already
            // Started.
            Stop(siteName);
            Thread.Sleep(1000);
            Start(siteName);
        }

        /// <summary>
        /// 获取指定站点的状态
        /// </summary>
        /// <param name="siteName">站点名称</param>
        /// <returns>状态枚举</returns>
        public IISStatus Status(string siteName)
        {
            var site = new ManagementObject("\\\\.\\root\\WebAdministration:site.name='" + siteName + "'");
            uint result;

            try
            {
                // GetState takes no parameters, and its code comes back as the call result. A
                // missing site or any other WMI failure yields Unknown instead of an exception.
                result = (uint)site.InvokeMethod("GetState", null);
            }
            catch (ManagementException)
            {
                return IISStatus.Unknown;
            }
            // Codes 0 to 3 map to Starting, Started, Stopping and Stopped; 4 and every other value
            // give Unknown.
            switch (result)
            {
                case 0:
                    return IISStatus.Starting;

                case 1:
                    return IISStatus.Started;

                case 2:
                    return IISStatus.Stopping;

                case 3:
                    return IISStatus.Stopped;

                case 4:
                    return IISStatus.Unknown;

                default:
                    return IISStatus.Unknown;
            }
        }

        /// <summary>
        /// 创建一个新的应用程序池
        /// </summary>
        /// <param name="name">名字</param>
        /// <param name="runtimeVersion">.Net版本</param>
        public void CreateApplicationPool(string name,bool isSave = false, string runtimeVersion = "v4.0")
        {
            // Nothing here catches ManagementException, so a caller other than Create sees raw WMI
            // errors.
            var scope = new ManagementScope(@"\\.\root\WebAdministration");
            scope.Connect();

            //connect to Application Pool WMI class
            var appPoolClass = new ManagementClass(scope, new ManagementPath("ApplicationPool"), null);

            ManagementBaseObject inParams = appPoolClass.GetMethodParameters("Create");
            // Writes the name of each Create parameter to the console; the loop does not change
            // what is sent.
            foreach (PropertyData p in inParams.Properties)
            {
                Console.WriteLine(p.Name);
            }

            inParams["AutoStart"] = true;//开机自启动
            inParams["Name"] = name;

            // Only the name and auto-start go through Create. Runtime version, 32-bit support and
            // pipeline mode are then set on the new pool object and saved by a single Put.
            appPoolClass.InvokeMethod("Create", inParams, null);

            var appPool = new ManagementObject(string.Format("\\\\.\\root\\WebAdministration:ApplicationPool.Name='{0}'", name));
            // runtimeVersion is stored as given, for example the default "v4.0". The 32-bit and
            // pipeline values are passed as strings.
            appPool.SetPropertyValue("ManagedRuntimeVersion", runtimeVersion);
            appPool.SetPropertyValue("Enable32BitAppOnWin64",@"True");//支持32位系统
            appPool.SetPropertyValue("managedPipelineMode",  @"0");//将托管管道模式 为 集成(0集成,1经典)
            
            appPool.Put();
        }

        /// <summary>
        /// 增加应用程序
        /// </summary>
        /// <param name="siteName">站点名称</param>
        /// <param name="path">程序相对于站点的URL路径，以/做为根 eg:/my</param>
        /// <param name="physicalPath">程序的物理路径</param>
        /// <param name="applicationPoolName">程序应用池名称</param>
        public void AddApplication(string siteName, string path, string physicalPath, string applicationPoolName = null)
        {
            var scope = new ManagementScope(@"\\.\root\WebAdministration");
            scope.Connect();

            //connect to Application WMI class
            var applicationClass = new ManagementClass(scope, new ManagementPath("application"), null);
            ManagementBaseObject inParams = applicationClass.GetMethodParameters("Create");
            inParams["ApplicationPath"] = path;
            inParams["PhysicalPath"] = physicalPath;
            inParams["SiteName"] = siteName;

            // Afterwards the application is addressed by its Path and SiteName keys. Without a
            // pool name, this method leaves the application's pool untouched.
            applicationClass.InvokeMethod("Create", inParams, null);
            //set the app pool
            if (!String.IsNullOrEmpty(applicationPoolName))
            {
                var application = new ManagementObject(string.Format("\\\\.\\root\\WebAdministration:Application.Path='{0}',SiteName='{1}'", path, siteName));
                application.SetPropertyValue("applicationPool", applicationPoolName);
                application.Put();
            }
        }

        /// <summary>
        /// 增加虚拟目录
        /// </summary>
        /// <param name="siteName">站点名称</param>
        /// <param name="path">虚拟目录的地址</param>
        /// <param name="physicalPath">虚拟目录的物理地址</param>
        public void CreateVirtualDir(string siteName,string path, string physicalPath, string applicationPath = "/")
        {
            var scope = new ManagementScope(@"\\.\root\WebAdministration");
            scope.Connect();

            //connect to Virtual Directory WMI class
            var virtualDirClass = new ManagementClass(scope, new ManagementPath("VirtualDirectory"), null);
            
            ManagementBaseObject inParams = virtualDirClass.GetMethodParameters("Create");
            // With the default applicationPath "/", the directory belongs to the site's root
            // application, and VirtualDirectoryPath is taken under that application.
            inParams["ApplicationPath"] = applicationPath;
            inParams["PhysicalPath"] = physicalPath;
            inParams["SiteName"] = siteName;
            inParams["VirtualDirectoryPath"] = path;

            virtualDirClass.InvokeMethod("Create", inParams, null);
        }

        /// <summary>
        /// 修改虚拟目录
        /// </summary>
        /// <param name="siteName">站点名称</param>
        /// <param name="path">虚拟目录的地址</param>
        /// <param name="physicalPath">虚拟目录的物理地址</param>
        public void ModifyVirtualDir(string siteName, string path, string physicalPath, string applicationPath = "/")
        {
            //get the Virtual Directory WMI object
            var virtualDir = new ManagementObject(string.Format("\\\\.\\root\\WebAdministration:VirtualDirectory.ApplicationPath='{2}',Path='{0}',SiteName='{1}'", path, siteName, applicationPath));
            // The object path keys ApplicationPath, Path and SiteName are filled from
            // applicationPath, path and siteName through the {2}, {0}, {1} placeholders. Only
            // PhysicalPath changes, and Put saves it.
            virtualDir.SetPropertyValue("PhysicalPath", physicalPath);
            virtualDir.Put();
        }

        public int GetVirtualDirCount(string siteName, string path = "/", bool searchChildren = false, string applicationPath = "/")
        {
            var scope = new ManagementScope(@"\\.\root\WebAdministration");
            scope.Connect();

            // WQL LIKE with a trailing % makes this a prefix match. Path "/FileStorage/" counts
            // "/FileStorage/1" and "/FileStorage/a/b" but not "/FileStorage" itself. Only
            // directories of the application at applicationPath are counted.
            var objectQuery = new ObjectQuery(String.Format("select * from virtualDirectory where sitename='{0}' and Path like '{1}%' and ApplicationPath='{2}'", siteName, path, applicationPath));

            using (var query = new ManagementObjectSearcher(scope, objectQuery))
            using (var results = query.Get())
            {
                // Count enumerates the results, so the query runs in full before the collection
                // and the searcher are disposed.
                return results.Count;
            }
        }

        public int GetApplicationCount(string siteName, string path = "/")
        {
            var scope = new ManagementScope(@"\\.\root\WebAdministration");
            scope.Connect();

            // Uses the same prefix match over the site's applications, with no filter on a parent
            // application.
            var objectQuery = new ObjectQuery(String.Format("select * from application where sitename='{0}' and Path like '{1}%'", siteName, path));

            using (var query = new ManagementObjectSearcher(scope, objectQuery))
            using (var results = query.Get())
            {
                return results.Count;
            }
        }

        /// <summary>
        /// Adds the virtual directories under the root application and the applications whose path
        /// starts with "/FileStorage/", then adds one. With two such directories and one
        /// application, the result is 4.
        /// </summary>
        public int GetNextVirtualDirIndex(string siteName)
        {
            int order = GetVirtualDirCount(siteName, "/FileStorage/");
            order += GetApplicationCount(siteName, "/FileStorage/");

            return order + 1;
        }

        #region IIS操作

        public void StartIIS()
        {
            // IISADMIN is handled before W3SVC, and a service already Running or StartPending is
            // left alone. Refresh makes Status current, and Start only requests the start without
            // waiting for Running.
            using (var serverAdmin = new ServiceController("IISADMIN"))
            {
                serverAdmin.Refresh();
                if (serverAdmin.Status != ServiceControllerStatus.Running && serverAdmin.Status != ServiceControllerStatus.StartPending)
                    serverAdmin.Start();
            }

            using (var world = new ServiceController("W3SVC"))
            {
                world.Refresh();
                if (world.Status != ServiceControllerStatus.Running && world.Status != ServiceControllerStatus.StartPending)
                    world.Start();
            }
        }

        public void StopIIS()
        {
            // Skips a service already Stopped or StopPending. Stop returns without waiting, so
            // ResetIIS polls afterwards until both services report Stopped.
            using (var serverAdmin = new ServiceController("IISADMIN"))
            {
                serverAdmin.Refresh();
                if (serverAdmin.Status != ServiceControllerStatus.Stopped && serverAdmin.Status != ServiceControllerStatus.StopPending)
                    serverAdmin.Stop();
            }

            using (var world = new ServiceController("W3SVC"))
            {
                world.Refresh();
                if (world.Status != ServiceControllerStatus.Stopped && world.Status != ServiceControllerStatus.StopPending)
                    world.Stop();
            }
        }

        public void ResetIIS()
        {
            StopIIS();
            
            // TimerProc runs at once and then every 100 ms on a thread-pool thread, and sets the
            // event when both services report Stopped. The wait gives up after 10 seconds.
            var signal = new AutoResetEvent(false);
            var t = new Timer(TimerProc, signal, 0, 100);
            bool isStop = signal.WaitOne(10000, false);
            // The timer is disposed either way, before StartIIS so polling ends before the
            // restart, and the event once no callback runs any more.
            using (var disposed = new ManualResetEvent(false))
            {
                if (t.Dispose(disposed))
                    disposed.WaitOne();
            }
            signal.Dispose();
            // If the services did not stop in time, iisreset runs in a hidden window and this
            // method returns without waiting for it. Disposing the Process object releases only
            // its handle. Otherwise StartIIS restarts both services.
            if (!isStop)
            {
                //通过命令重启IIS
                var info = new ProcessStartInfo("iisreset") { WindowStyle = ProcessWindowStyle.Hidden };
                using (Process.Start(info))
                {
                }
            }
            else
            {
                StartIIS();
            }
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// Each tick opens fresh controllers and refreshes both. The event is only ever set here,
        /// and the AutoResetEvent lets the single waiter in ResetIIS take that signal.
        /// </summary>
        private void TimerProc(object state)
        {
            var signal = (AutoResetEvent)state;

            using (var serverAdmin = new ServiceController("IISADMIN"))
            using (var world = new ServiceController("W3SVC"))
            {
                serverAdmin.Refresh();
                world.Refresh();

                if (serverAdmin.Status == ServiceControllerStatus.Stopped && world.Status == ServiceControllerStatus.Stopped)
                    signal.Set();
            }
        }

        #endregion

    }
}
