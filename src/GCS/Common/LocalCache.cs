/*
 * Keeps values in a process-wide dictionary as JSON text with an expiration time, so Get returns a
 * freshly deserialized copy of the requested type, not the stored object. Expired entries are
 * swept at most once a minute, and only when Has or Get is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

namespace GCS.Common
{
    public static class LocalCache
    {
        public class CacheItem
        {
            public DateTime expiration;
            public string val;

            public CacheItem() { }

            /// <summary>
            /// Serializes at once, so later changes to the object are not reflected; expiration is
            /// UTC now plus ttl.
            /// </summary>
            public static CacheItem Create(object val, TimeSpan ttl)
            {
                return new CacheItem
                {
                    val = JsonConvert.SerializeObject(val),
                    expiration = DateTime.UtcNow.Add(ttl)
                };
            }
        }

        private static string cachePath = ".igc_cache";
        private static Dictionary<string, CacheItem> _cache;
        /// <summary>
        /// Starts at the smallest DateTime, so the first sweep runs at once.
        /// </summary>
        private static DateTime lastEvict;

        private static Dictionary<string, CacheItem> cache
        {
            get
            {
                if (_cache == null)
                {
                    _cache = new Dictionary<string, CacheItem>();
                }
                return _cache;
            }
        }

        private static void evictExpired()
        {
            var now = DateTime.UtcNow;
            // If the last sweep was at time t, the next can run only after t plus one minute.
            if (lastEvict.AddMinutes(1) < now)
            {
                List<string> removeKeys = new List<string>();
                foreach (var item in cache)
                {
                    if (now > item.Value.expiration)
                    {
                        removeKeys.Add(item.Key);
                    }
                }
                foreach (var key in removeKeys)
                {
                    cache.Remove(key);
                }
                lastEvict = now;
                save();
            }
        }

        private static void save()
        {
        }

        /// <summary>
        /// Between sweeps this can still report an entry whose expiration has already passed.
        /// </summary>
        public static bool Has(string key)
        {
            evictExpired();
            return cache.ContainsKey(key);
        }

        public static void Put(string key, object val, TimeSpan ttl)
        {
            // Replacing a key also restarts its ttl.
            if (cache.ContainsKey(key))
            {
                cache[key] = CacheItem.Create(val, ttl);
            }
            else
            {
                cache.Add(key, CacheItem.Create(val, ttl));
            }
            save();
        }
        public static void Put(string key, object val)
        {
                // Defaults to a five minute ttl.
                Put(key, val, TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Returns defaultValue when the key is missing or its JSON does not deserialize to T; the
        /// failure is logged.
        /// </summary>
        public static T Get<T>(string key, T defaultValue)
        {
            evictExpired();
            T value = defaultValue;
            try
            {
                if (cache.ContainsKey(key))
                {
                    value = JsonConvert.DeserializeObject<T>(cache[key].val);
                }
            }
            catch(Exception ex)
            {
                Debug.LogWarning(ex + string.Empty);
            }
            return value;
        }

        /// <summary>
        /// A missing key is a no-op.
        /// </summary>
        public static void Delete(string key)
        {
            if (cache.ContainsKey(key))
            {
                cache.Remove(key);
                save();
            }
        }
    }
}
