/*
 * Two sample dispatchers that print each cycle and start throwing at a chosen cycle, to drive the
 * base class's error path.
 */
namespace VALRELIO.Services.AccessGate.Common.ActivityEngine
{
    using System;

    /// <summary>
    /// 测试调度器
    /// </summary>
    [Obsolete("测试调度器")]
    public class ListenerDispatcher : AbstractActivityDispatcher
    {
        public ListenerDispatcher(ActivitySubscriberConfig subscriberConfig)
            : base(subscriberConfig)
        {
        }

        protected override void HandleActivity(string dispatcherName, int cycleIndex)
        {
            Console.WriteLine("{0} 第{1}次循环", dispatcherName, cycleIndex);

            // Throws from cycle 7 on. A failed cycle does not advance RunCount, so every later
            // cycle also gets index 7 and throws again.
            if (cycleIndex > 6)
            {
                throw new Exception("异常");
            }
        }

        protected override void HandleActivityException(string dispatcherName, int cycleIndex, Exception ex)
        {
            Console.WriteLine("[重写了的异常处理]{0} 在第{1}次循环时发生异常:{2}", dispatcherName, cycleIndex, ex);
        }
    }
    /// <summary>
    /// 测试调度器
    /// </summary>
    [Obsolete("测试调度器")]
    public class ListenerDispatcher2 : AbstractActivityDispatcher
    {
        public ListenerDispatcher2(ActivitySubscriberConfig subscriberConfig) : base(subscriberConfig) { }

        protected override void HandleActivity(string dispatcherName, int cycleIndex)
        {
            Console.WriteLine("{0} 第{1}次循环", dispatcherName, cycleIndex);

            // Throws from cycle 2 on. With no override here, each failure is reported by the base
            // class's red console output.
            if (cycleIndex > 1)
            {
                throw new Exception("异常");
            }
        }
    }
}
