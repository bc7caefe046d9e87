/*
 * Runs a subclass's HandleActivity over and over on a System.Threading.Timer, one cycle at a time,
 * with a configured gap between cycles. Dispatch arms the timer. Each tick disarms it, runs the
 * work, then re-arms it unless Stop or Dispose has set isStop. Stop and Dispose disarm it, and all
 * three touch the timer and isStop under timerLock. A failed cycle goes to HandleActivityException
 * and is not added to RunCount.
 */
namespace VALRELIO.Services.AccessGate.Common.ActivityEngine
{
    using System;
    using System.Threading;

    /// <summary>
    /// 轮询器的抽象类
    /// </summary>
    public abstract class AbstractActivityDispatcher : IActivityDispatcher
    {
        private Timer dequeueTimer;

        /// <summary>
        /// 轮询器名称
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// 轮询器状态
        /// </summary>
        public bool Enabled { get; private set; }

        private int period = 1000 * 60 * 1;
        /// <summary>
        /// Stays true until Dispatch runs; ActivityHandle re-arms the timer only while this is
        /// false.
        /// </summary>
        private bool isStop = true;
        /// <summary>
        /// Held while the timer is started, stopped or re-armed, so a Stop is never undone by a
        /// cycle that read the flag just before it.
        /// </summary>
        private readonly object timerLock = new object();

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="subscriberConfig">轮询器配置参数对象</param>
        protected AbstractActivityDispatcher(ActivitySubscriberConfig subscriberConfig)
        {
            this.Name = subscriberConfig.Name;
            this.Enabled = subscriberConfig.Enabled;
            //初始化定时调度器
            this.dequeueTimer = new Timer(this.ActivityHandle, null, Timeout.Infinite, Timeout.Infinite);
            // Periods of 100 ms or less, including an unset 0, become 500 ms. For example, a
            // configured 50 gives 500, while 2000 stays 2000.
            this.period = subscriberConfig.Period <= 100 ? 500 : subscriberConfig.Period;
        }

        /// <summary>
        /// 启动轮循器
        /// </summary>
        public void Dispatch()
        {
            lock (timerLock)
            {
                // Due time and period are both set, so the first cycle runs one period after
                // Dispatch; from then on ActivityHandle does the scheduling.
                dequeueTimer.Change(period, period);//开始轮循     
                isStop = false;
            }
            GC.KeepAlive(dequeueTimer);
        }

        /// <summary>
        /// 停止轮循器
        /// </summary>
        public void Stop()
        {
            lock (timerLock)
            {
                dequeueTimer.Change(Timeout.Infinite, Timeout.Infinite);//停止轮循
                isStop = true;
            }
        }

        /// <summary>
        /// 轮询逻辑的封装
        /// </summary>
        /// <param name="stateInfo"></param>
        private void ActivityHandle(object stateInfo)
        {
            //停止定时器
            dequeueTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // The timer was disarmed just above, so a cycle that lasts longer than the period is
            // never overlapped by the next tick, and the gap is counted from the end of each
            // cycle.
            try
            {
                //调用合作者代码，传入循环次数
                this.HandleActivity(Name, RunCount);
                //增加RunCount属性的值，即所谓的循环计数
                Interlocked.Increment(ref RunCount);
            }
            catch (Exception ex)
            {
                dequeueTimer.Change(Timeout.Infinite, Timeout.Infinite);

                //将异常转交给合作者代码的处理函数
                this.HandleActivityException(this.Name, RunCount, ex);
            }

            //重新开启定时器
            lock (timerLock)
            {
                if (!isStop)
                {
                    dequeueTimer.Change(period, period);
                }
            }
        }

        /// <summary>
        /// Called on a thread-pool thread with RunCount as cycleIndex, starting at 0. If it throws,
        /// RunCount is not incremented, so the next cycle gets the same index again.
        /// </summary>
        protected abstract void HandleActivity(string dispatcherName, int cycleIndex);

        /// <summary>
        /// 轮循器在每次循环中发生异常时执行的代码，默认只是简单的把异常输出到控制台。
        /// 可在子类中重写此方法以实现更为强大的异常处理机制
        /// </summary>
        /// <param name="dispatcherName">轮循器的名称</param>
        /// <param name="cycleIndex">发生异常时的循环次数</param>
        /// <param name="ex">捕获到的异常</param>
        protected virtual void HandleActivityException(string dispatcherName, int cycleIndex, Exception ex)
        {
            Console.BackgroundColor = ConsoleColor.Red;
            Console.WriteLine("【内置异常处理】 {0}在第{1}次循环时发生异常：{2}", dispatcherName, cycleIndex, ex);
            Console.ResetColor();
        }

        /// <summary>
        /// 调度器的运行次数记数
        /// </summary>
        public int RunCount;

        /// <summary>
        /// Sets isStop before disposing the timer, so a cycle already running does not re-arm a
        /// disposed timer.
        /// </summary>
        public void Dispose()
        {
            lock (timerLock)
            {
                isStop = true;
                this.dequeueTimer.Dispose();
            }
        }
    }
}
