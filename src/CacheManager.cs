/*
 * Wraps MemoryCache.Default behind one singleton per T, prefixing every key with the full type
 * name and method name of the code that called into the manager, so one key string used from two
 * methods names two entries. Instance attaches the store to a static field that the other instance
 * members read, so it must be read before they are used and again after Reset. Get returns null
 * and Set stores nothing while IsRuntimeCaching is off; the indexer, Contains, Remove, GetCount
 * and GetOfType reach the store regardless. Each Set records the prefixed key, its lifetime and
 * the call time as a CacheInfo in CurrentCache under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Caching;

namespace VALRELIO.Services.AccessGate.Common
{
    /// <summary>
    /// 用于维护指定表的缓存失效时间
    /// </summary>
    public class CacheInfo
    {
        /// <summary>
        /// Stamps AddTime with local time at construction; Set builds a fresh CacheInfo on each
        /// call, so AddTime marks the latest Set for that key.
        /// </summary>
        public CacheInfo()
        {
            AddTime = DateTime.Now;
        }

        //缓存的有效期
        public TimeSpan SurvivalSpan;

        //缓存的Key
        public string Key;

        /// <summary>
        /// 当前缓存的添加时间
        /// </summary>
        public DateTime AddTime { get; private set; }

        /// <summary>
        /// 根据添加时间，获取当前缓存是否过期
        /// </summary>
        public bool IsExpire
        {
            get
            {
                // A record added at 10:00 with a 30-minute span reports true from 10:30 on; a
                // default zero span reports true at once.
                return (AddTime.Add(SurvivalSpan) <= DateTime.Now);
            }
        }
    }

    /// <summary>
    /// 缓存内容工具
    /// </summary>
    public class CacheManager<T> where T : class
    {
        /// <summary>
        /// 缓存信息，用于维护指定表的缓存失效时间
        /// </summary>
        public Dictionary<string, CacheInfo> CurrentCache = new Dictionary<string, CacheInfo>(100);

        #region 缓存实现
        /// <summary>
        /// 缓存识别码
        /// </summary>
        /// <param name="cacheKey">业务模块指定识别码</param>
        /// <returns></returns>
        private static string GetKey(string cacheKey)
        {
            // Frame 0 is GetKey, frame 1 the CacheManager member that called it, and frame 2 that
            // member's caller, so GetKey has to be called directly from the public member. A call
            // from Shop.OrderService.Load with key "list" gives "Shop.OrderService.Load_list", so
            // Set and Get reach the same entry only when made from the same method.
            var stack = new StackFrame(2);
            var method = stack.GetMethod();
            var type = method.DeclaringType;
            return string.Format("{0}.{1}_{2}", type.FullName, method.Name, cacheKey);
        }

        /// <summary>
        /// Static, so there is one field per closed CacheManager&lt;T&gt;; it stays null until
        /// Instance assigns MemoryCache.Default, the single process-wide cache that every T shares.
        /// </summary>
        private static ObjectCache cache;

        private static ObjectCache Cache
        {
            get
            {
                return cache;
            }
        }


        /// <summary>
        /// 序号缓存数据
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public T this[string cacheKey]
        {
            get
            {
                // Reads without checking IsRuntimeCaching; a missing entry or one holding another
                // type gives null.
                return Cache[GetKey(cacheKey)] as T;
            }
        }

        /// <summary>
        /// 判断当前的缓存是否存在
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public bool Contains(string cacheKey)
        {
            // True for any value under the prefixed key, even one that is not a T, and independent
            // of IsRuntimeCaching.
            return Cache.Contains(GetKey(cacheKey));
        }

        /// <summary>
        /// 获取缓存的数据
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public T Get(string cacheKey)
        {
            // With caching off this returns null, the same result as a miss.
            if (!ConfigConstString.IsRuntimeCaching)
            {
                return null;
            }
            return Cache.Get(GetKey(cacheKey)) as T;
        }

        /// <summary>
        /// 获取制定的key的缓存值
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public IDictionary<string, T> Get(params string[] cacheKey)
        {
            if (!ConfigConstString.IsRuntimeCaching)
            {
                return null;
            }
            var keys = new string[cacheKey.Length];
            // GetKey runs inside this method, so each key still gets the prefix of this method's
            // caller.
            for (int i = 0; i < keys.Length; i++) keys[i] = GetKey(cacheKey[i]);

            // The returned dictionary is keyed by the prefixed cache keys, not the names passed
            // in, and is empty when no key is found.
            return (Cache.GetValues(keys, null) ?? new Dictionary<string, object>()).ToDictionary(a => a.Key, b => b.Value as T);
        }

        /// <summary>
        /// 获取制定的key的缓存值
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public IDictionary<string, T> Get(string[] cacheKey, string regionName = null)
        {
            if (!ConfigConstString.IsRuntimeCaching)
            {
                return null;
            }
            var keys = new string[cacheKey.Length];
            for (int i = 0; i < keys.Length; i++) keys[i] = GetKey(cacheKey[i]);
            // For Get(someArray) with no region, C# prefers the params overload because it needs
            // no default argument, so this overload is chosen only when a region is passed.
            return (Cache.GetValues(keys, regionName) ?? new Dictionary<string, object>()).ToDictionary(a => a.Key, b => b.Value as T);
        }
        
        /// <summary>
        /// 移出指定的缓存
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <returns>返回被移除的值</returns>
        public T Remove(string cacheKey)
        {
            // Returns the removed value, or null when nothing was stored or it is not a T; the
            // record in CurrentCache stays.
            return Cache.Remove(GetKey(cacheKey)) as T;
        }

        /// <summary>
        /// 获取缓存的数量统计结果
        /// </summary>
        /// <returns></returns>
        public long GetCount()
        {
            // Counts every entry in the shared default cache, from all T and all callers.
            return Cache.GetCount();
        }

        /// <summary>
        /// 重置缓存
        /// </summary>
        public static void Reset()
        {
            // Only drops the reference; the next Instance read reattaches MemoryCache.Default with
            // its entries intact.
            cache = null;
        }

        /// <summary>
        /// 设置绝对过期时间
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="value"></param>
        public void Set(string cacheKey, T value, double addValue = 1, ExpireType expireType = ExpireType.Hour)
        {
            // A null value or disabled caching returns before the store or CurrentCache is
            // touched.
            if (value == null || !ConfigConstString.IsRuntimeCaching)
            {
                return;
            }

            // With the default amount and ExpireType.Default, the amount becomes a random fraction
            // of an hour in [0.167, 1), added as hours below.
            if (addValue == 1 && expireType == ExpireType.Default)
            {
                var rdm = new Random((int)DateTime.Now.Ticks);
                addValue = rdm.NextDouble();
                // A draw of 0.05 is raised to 0.167 hours, about ten minutes; a draw of 0.5 stays
                // and gives thirty minutes.
                if (addValue <= 0.167)
                {
                    addValue = 0.167;
                }
            }

            // GetKey is called directly from Set, so the prefix names Set's caller.
            cacheKey = GetKey(cacheKey);
            DateTime endTime = DateTime.Now;

            // With addValue 1.5, Day ends 36 hours from now and Minute ends 90 seconds from now.
            switch (expireType)
            {
                case ExpireType.Hour:
                case ExpireType.Default:
                    endTime = endTime.AddHours(addValue);
                    break;
                case ExpireType.Day:
                    endTime = endTime.AddDays(addValue);
                    break;
                case ExpireType.Minute:
                    endTime = endTime.AddMinutes(addValue);
                    break;
                case ExpireType.Month:
                    // AddMonths takes an int, so the amount is truncated: 1.9 gives one month and
                    // 0.5 gives none, leaving endTime at the current time, as an unlisted
                    // ExpireType also does.
                    endTime = endTime.AddMonths((int)addValue);
                    break;
                case ExpireType.Second:
                    endTime = endTime.AddSeconds(addValue);
                    break;
                default:
                    break;
            }
            Cache.Set(cacheKey, value, endTime);

            // DateTime.Now is read again here, so the recorded span is slightly shorter than the
            // requested amount.
            TimeSpan addSpan = endTime - DateTime.Now;
            // CurrentCache is a plain Dictionary, so every write to it takes the static lock
            // shared by the three Set overloads.
            lock (ThisLock)
            {
                // Replacing the record restarts AddTime from this call.
                if (CurrentCache.ContainsKey(cacheKey))
                {
                    CurrentCache[cacheKey] = new CacheInfo() { Key = cacheKey, SurvivalSpan = addSpan };
                }
                else
                {
                    CurrentCache.Add(cacheKey, new CacheInfo() { Key = cacheKey, SurvivalSpan = addSpan });
                }
            }

        }

        /// <summary>
        /// 设置滑动过期时间
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="value"></param>
        public void Set(string cacheKey, T value, TimeSpan slidingExpiration, CacheEntryUpdateCallback cacheEntryUpdateCallback = null, ChangeMonitor[] changeMonitor = null)
        {
            if (value == null || !ConfigConstString.IsRuntimeCaching)
            {
                return;
            }
            cacheKey = GetKey(cacheKey);
            var item = new CacheItemPolicy();
            item.SlidingExpiration = slidingExpiration;
            // Monitors are added in array order; a null or empty array adds none.
            if (changeMonitor != null && changeMonitor.Length > 0)
            {
                Array.ForEach(changeMonitor, (a) =>
                {
                    item.ChangeMonitors.Add(a);
                });
            }
            if (cacheEntryUpdateCallback != null)
            {
                item.UpdateCallback = cacheEntryUpdateCallback;
            }
            // With a sliding policy, each read of the entry pushes its expiry out by
            // slidingExpiration again.
            Cache.Set(cacheKey, value, item);

            lock (ThisLock)
            {
                if (CurrentCache.ContainsKey(cacheKey))
                {
                    // IsExpire for this record counts from this Set, not from the reads that keep
                    // a sliding entry alive.
                    CurrentCache[cacheKey] = new CacheInfo() { Key = cacheKey, SurvivalSpan = slidingExpiration };
                }
                else
                {
                    CurrentCache.Add(cacheKey, new CacheInfo() { Key = cacheKey, SurvivalSpan = slidingExpiration });
                }
            }

        }

        /// <summary>
        /// 设置滑动过期时间
        /// </summary>
        /// <param name="cacheKey"></param>
        /// <param name="value"></param>
        public void Set(string cacheKey, T value, TimeSpan slidingExpiration, CacheEntryRemovedCallback cacheEntryRemovedCallback = null, ChangeMonitor[] changeMonitor = null)
        {
            if (value == null || !ConfigConstString.IsRuntimeCaching)
            {
                return;
            }
            cacheKey = GetKey(cacheKey);
            var item = new CacheItemPolicy();
            item.SlidingExpiration = slidingExpiration;
            if (changeMonitor != null && changeMonitor.Length > 0)
            {
                Array.ForEach(changeMonitor, (a) =>
                {
                    item.ChangeMonitors.Add(a);
                });
            }
            // Same steps as the update-callback overload, except that the callback runs after
            // removal; the callback's type selects the overload.
            if (cacheEntryRemovedCallback != null)
            {
                item.RemovedCallback = cacheEntryRemovedCallback;
            }
            Cache.Set(cacheKey, value, item);

            lock (ThisLock)
            {
                if (CurrentCache.ContainsKey(cacheKey))
                {
                    CurrentCache[cacheKey] = new CacheInfo() { Key = cacheKey, SurvivalSpan = slidingExpiration };
                }
                else
                {
                    CurrentCache.Add(cacheKey, new CacheInfo() { Key = cacheKey, SurvivalSpan = slidingExpiration });
                }
            }
        }

        /// <summary>
        /// 返回可枚举的所有缓存
        /// </summary>
        /// <returns></returns>
        public IEnumerable<T> GetOfType()
        {
            // Enumerates the whole default cache and keeps the values that are a T, whatever key
            // or caller stored them.
            return Cache.Select(pair => pair.Value).OfType<T>();
        }

        /// <summary>
        /// Default to singleton
        /// </summary>
        public static CacheManager<T> Instance
        {
            get
            {
                // Lazily attaches the store; until this runs, the other members find Cache null.
                if (cache == null)
                {
                    cache = MemoryCache.Default;
                }
                return instance;
            }
        }
        #endregion

        #region 实例实现

        /// <summary>
        /// Built once by the static initializer; with the constructor private, Instance is the only
        /// way to reach it.
        /// </summary>
        private static readonly CacheManager<T> instance = new CacheManager<T>();

        // 构造函数
        private CacheManager() { }

        private static readonly object ThisLock = new object();
        #endregion
    }
}
