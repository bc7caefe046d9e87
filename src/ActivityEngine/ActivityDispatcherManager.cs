/*
 * Keeps the process-wide list of activity dispatchers and starts, stops or disposes them all
 * together. The single instance is built when the class is first used, and it takes its list from
 * ServiceEngineManager.Instance. After Dispose, Instance returns null.
 */
namespace VALRELIO.Services.AccessGate.Common.ActivityEngine
{
    using System.Collections.Generic;
    using System;

    /// <summary>
    /// 调度器管理者
    /// </summary>
    public class ActivityDispatcherManager : IDisposable
    {
        /// <summary>
        /// 调度器列表
        /// </summary>
        public List<IActivityDispatcher> ActivityDispatchers { get; private set; }

        private static ActivityDispatcherManager instance = new ActivityDispatcherManager();

        /// <summary>
        /// 调度器管理者(单例模式)
        /// </summary>
        public static ActivityDispatcherManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// 启动ActivityDispatcher
        /// </summary>
        public void StartUp()
        {
            // The list is null only after Dispose; in that case it is fetched again before
            // starting.
            if (ActivityDispatchers == null)
            {
                ActivityDispatchers = ServiceEngineManager.Instance.ActivityDispatchers;
            }

            ActivityDispatchers.ForEach(a =>
            {
                a.Dispatch();
            });
        }

        /// <summary>
        /// 停止ActivityDispatcher
        /// </summary>
        public void Stop()
        {
            if (ActivityDispatchers == null)
            {
                return;
            }

            ActivityDispatchers.ForEach(a =>
            {
                a.Stop();
            });
        }

        private ActivityDispatcherManager()
        {
            this.ActivityDispatchers = ServiceEngineManager.Instance.ActivityDispatchers;
        }


        /// <summary>
        /// 主动释放资源
        /// </summary>
        public void Dispose()
        {
            // Disposes every dispatcher, then clears both the list and the static instance, so
            // later calls through Instance get null.
            this.ActivityDispatchers.ForEach(a => a.Dispose());

            this.ActivityDispatchers = null;
            instance = null;
        }
    }
}
