/*
 * Holds values in memory, each with a UTC expiry, and moves the whole set to and from one JSON
 * file under Application.persistentDataPath. Set stamps an expiry of now plus the time to live,
 * and GetOrDefault returns a value only before that moment. Restore replaces the dictionary with
 * the file's contents and Dump overwrites the file, so the caller decides when to load and when to
 * save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    /// <summary>
    /// Values that expire after their time to live, kept in a file of the data folder between runs
    /// </summary>
    public class TimedCache<TKey, TValue>
    {
        public class Entry
        {
            public TValue value;
            public DateTime expiry;
        }

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly string path;
        /// <summary>
        /// Restore swaps in a new dictionary, so entries Set before a successful Restore are lost.
        /// </summary>
        private Dictionary<TKey, Entry> entries = new Dictionary<TKey, Entry>();

        public TimedCache(string fileName)
        {
            path = Path.Combine(Application.persistentDataPath, fileName);
        }

        public TValue GetOrDefault(TKey key)
        {
            // Both this check and Set use UtcNow, so expiries do not depend on the time zone; an
            // entry expiring exactly now counts as expired.
            if (entries.TryGetValue(key, out var entry) && entry.expiry > DateTime.UtcNow)
                return entry.value;
            // Remove does nothing for a missing key, so this one line serves both the absent and
            // the expired case; expired entries are purged only when read.
            entries.Remove(key);
            return default;
        }

        public void Set(TKey key, TValue value, TimeSpan ttl)
        {
            // Replaces any earlier entry for the key; a zero or negative ttl stores an entry that
            // is already expired.
            entries[key] = new Entry { value = value, expiry = DateTime.UtcNow + ttl };
        }

        public void Restore()
        {
            if (!File.Exists(path))
                return;
            try
            {
                // A file holding JSON null leaves the current entries in place.
                entries = JsonConvert.DeserializeObject<Dictionary<TKey, Entry>>(File.ReadAllText(path), settings) ?? entries;
            }
            catch (JsonException e)
            {
                // Only JSON errors are caught here; file read errors reach the caller.
                Debug.LogWarning("TimedCache.Restore: " + e.Message);
            }
        }

        public void Dump()
        {
            // Writes every entry, including expired ones, because nothing prunes them first.
            File.WriteAllText(path, JsonConvert.SerializeObject(entries, settings));
        }
    }
}
