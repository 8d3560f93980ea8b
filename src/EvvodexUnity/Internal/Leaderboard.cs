/*
 * Wraps leaderboard API queries in a disk-backed TimedCache. Each method builds a cache key from
 * its arguments and returns a cached value when one is present. Otherwise it fetches the value,
 * stores it for the caller's TTL and dumps the whole cache to disk. The cache is restored at
 * construction from a file named after the configured data file.
 */
using System;
using System.Threading.Tasks;
using EvvodexUnity.Internal;
using EvvodexUnity.Models;

namespace EvvodexUnity.Internal
{
    public class Leaderboard
    {
        private EvvodexClient client;

        public TimedCache<string, object> cache;

        public Leaderboard(EvvodexClient client)
        {
            this.client = client;

            cache = new TimedCache<string, object>(Config.Instance.dataFileName + ".leaderboard");
            cache.Restore();
        }

        public async Task<LeaderboardResult> GetRangeAsync(string leaderboardId, long offset, int count, TimeSpan cacheTtl, bool ascending = false)
        {
            // count above 100 is rejected before any cache lookup; smaller values, including zero,
            // are not checked.
            if (count > 100)
                throw new ArgumentOutOfRangeException(nameof(count), "Argument could not be more than 100");
            // Example: offset 0, count 10, descending, board weekly gives
            // "range;0;10;False;weekly"; any argument that differs misses the cache.
            var cacheKey = $"range;{offset};{count};{ascending};{leaderboardId}";
            var cachedData = cache.GetOrDefault(cacheKey) as LeaderboardResult;
            if (cachedData == null)
            {
                var url = $"/core/leaderboard/{leaderboardId}/range?offset={offset}&count={count}&ascending={ascending}";
                cachedData = await client.ApiGetAsync<LeaderboardResult>(url);
                cache.Set(cacheKey, cachedData, cacheTtl);
                // The cache is written to disk after every fetch, not only at shutdown.
                cache.Dump();
            }

            return cachedData;
        }

        public async Task<LeaderboardResult> GetAroundAsync(string leaderboardId, string userId, int sideCount, TimeSpan cacheTtl, bool ascending = false)
        {
            // sideCount above 50 is rejected before any cache lookup.
            if (sideCount > 50)
                throw new ArgumentOutOfRangeException(nameof(sideCount), "Argument could not be more than 50");
            var cacheKey = $"around;{userId};{sideCount};{ascending};{leaderboardId}";
            var cachedData = cache.GetOrDefault(cacheKey) as LeaderboardResult;
            if (cachedData == null)
            {
                var url = $"/core/leaderboard/{leaderboardId}/around?userId={userId}&sideCount={sideCount}&ascending={ascending}";
                cachedData = await client.ApiGetAsync<LeaderboardResult>(url);
                cache.Set(cacheKey, cachedData, cacheTtl);
                cache.Dump();
            }

            return cachedData;
        }

        public async Task<LeaderboardItem> GetPositionAsync(string leaderboardId, string userId, TimeSpan cacheTtl, bool ascending = false)
        {
            var cacheKey = $"position;{userId};{ascending};{leaderboardId}";
            var cachedData = cache.GetOrDefault(cacheKey) as LeaderboardItem;
            if (cachedData == null)
            {
                var url = $"/core/leaderboard/{leaderboardId}/position?userId={userId}&ascending={ascending}";
                cachedData = await client.ApiGetAsync<LeaderboardItem>(url);
                cache.Set(cacheKey, cachedData, cacheTtl);
                cache.Dump();
            }

            return cachedData;
        }

        public async Task<long> GetCountAsync(string leaderboardId, TimeSpan cacheTtl, long? minScore = null, long? maxScore = null)
        {
            // Null bounds print as empty text in both the key and the query, giving
            // "count;;;weekly" and "minScore=&maxScore=".
            var cacheKey = $"count;{minScore};{maxScore};{leaderboardId}";
            var cachedData = cache.GetOrDefault(cacheKey);
            if (cachedData == null)
            {
                var url = $"/core/leaderboard/{leaderboardId}/count?minScore={minScore}&maxScore={maxScore}";
                cachedData = await client.ApiGetAsync<long>(url);
                cache.Set(cacheKey, cachedData, cacheTtl);
                cache.Dump();
            }

            // The cached value is a boxed long, which this cast unboxes.
            return (long)cachedData;
        }
    }
}
