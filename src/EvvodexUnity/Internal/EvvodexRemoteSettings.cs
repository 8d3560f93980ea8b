/*
 * Fetches server settings by id into EvvodexData, persists them and reads typed values back from
 * the stored JSON. A per-instance sequence number lets only the most recently started sync write
 * its result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvvodexUnity.Internal;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    public class EvvodexRemoteSettings
    {
        private EvvodexClient client;

        private long sequence;

        public EvvodexRemoteSettings(EvvodexClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Returns the ID from the latest settings this was last synced with, returns 'default'
        /// if was synced with default settings
        /// </summary>
        public string CurrentId
        {
            get => EvvodexData.Instance.remoteSettingsId ?? "default";
            // The setter starts a sync without awaiting it, so CurrentId returns the old id until
            // that request completes and passes the sequence check.
            set => SyncAsync(value);
        }

        public Task SyncAsync()
        {
            return SyncAsync(CurrentId);
        }

        public async Task SyncAsync(string id)
        {
            // Example: sync A takes 1 and sync B takes 2; if A's response arrives after B's, A
            // sees sequence 2, not 1, and drops its result.
            var ourSeqId = ++sequence;

            // A null response is stored as an empty settings object.
            var settings = await client.ApiGetAsync<JObject>($"/core/general/remote-settings/{id}") ?? new JObject();

            if (ourSeqId != sequence)
                return;

            EvvodexData.Instance.remoteSettingsId = id;
            EvvodexData.Instance.remoteSettings = settings;
            EvvodexData.Save();
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            return EvvodexData.Instance.remoteSettings.TryGetValue(key, out var token)
                ? token.ToObject<T>()
                : defaultValue;
        }

        public IEnumerable<KeyValuePair<string, JToken>> GetAll()
        {
            foreach (var pair in EvvodexData.Instance.remoteSettings)
            {
                yield return pair;
            }
        }
    }
}
