/*
 * Exercises the shared CacheManager<T>.Instance singletons, one per type argument. The tests show
 * that keys are scoped to the calling method. A key set in one method is not found from another,
 * and the several-key Get names its results by the caller's full type name, method name and an
 * underscore before the key.
 */
using System;
using System.Runtime.Caching;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class CacheManagerTests
    {
        private static CacheManager<string> Cache
        {
            get { return CacheManager<string>.Instance; }
        }

        [Fact]
        public void SetGetContainsRemoveFromOneMethod()
        {
            Cache.Set("job", "value");

            Assert.True(Cache.Contains("job"));
            Assert.Equal("value", Cache.Get("job"));
            Assert.Equal("value", Cache["job"]);
            // Remove hands back the value it took out, so one call both deletes and reads.
            Assert.Equal("value", Cache.Remove("job"));
            Assert.False(Cache.Contains("job"));
            Assert.Null(Cache.Get("job"));
        }

        [Fact]
        public void DefaultExpiryGivesALiveEntry()
        {
            Cache.Set("default", "value", 1, ExpireType.Default);

            Assert.Equal("value", Cache.Get("default"));
        }

        [Fact]
        public void SeveralKeysComeBackUnderTheCallersPrefix()
        {
            Cache.Set("a", "1");
            Cache.Set("b", "2");

            // "missing" has no entry and is left out of the result instead of coming back with a
            // null value, so the count is 2, not 3.
            var values = Cache.Get("a", "b", "missing");

            // For key a this gives
            // VALRELIO.Services.AccessGate.Common.Tests.CacheManagerTests.SeveralKeysComeBackUnderTheCallersPrefix_a.
            var prefix = typeof(CacheManagerTests).FullName + "." + nameof(SeveralKeysComeBackUnderTheCallersPrefix) + "_";
            Assert.Equal(2, values.Count);
            Assert.Equal("1", values[prefix + "a"]);
            Assert.Equal("2", values[prefix + "b"]);
            // When none of the keys is found, the result is an empty collection, not null.
            Assert.Empty(Cache.Get("missing1", "missing2"));
        }

        [Fact]
        public void SlidingEntryIsKeptAndItsCallbackIsSet()
        {
            CacheEntryRemovedArguments removed = null;
            // The cast picks the Set overload that takes a sliding TimeSpan and a
            // CacheEntryRemovedCallback.
            Cache.Set("sliding", "value", TimeSpan.FromMinutes(1), (CacheEntryRemovedCallback)(a => removed = a));

            Assert.Equal("value", Cache.Get("sliding"));
            // The assertions right after Remove expect the callback to have run by the time Remove
            // returns, with reason Removed and not Expired.
            Cache.Remove("sliding");
            Assert.NotNull(removed);
            Assert.Equal(CacheEntryRemovedReason.Removed, removed.RemovedReason);
        }

        [Fact]
        public void GetOfTypeListsTheCachedValuesOfTOnly()
        {
            var other = new Uri("http://localhost/");
            Cache.Set("listed", "listed value");
            // A second type argument shows that GetOfType filters by T. The Uri cache must list
            // exactly this one Uri, while the string listing only has to include its value.
            CacheManager<Uri>.Instance.Set("other", other);

            Assert.Contains("listed value", Cache.GetOfType());
            Assert.Equal(new[] { other }, CacheManager<Uri>.Instance.GetOfType());
        }

        [Fact]
        public void ValueStoredFromOneMethodIsNotFoundFromAnother()
        {
            // StoreElsewhere sets the key under its own method's scope, so the lookups below, made
            // from this method, miss.
            StoreElsewhere();

            Assert.False(Cache.Contains("elsewhere"));
            Assert.Null(Cache.Get("elsewhere"));
        }

        private static void StoreElsewhere()
        {
            Cache.Set("elsewhere", "value");
        }
    }
}
