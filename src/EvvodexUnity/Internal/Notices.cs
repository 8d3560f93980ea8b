/*
 * Fetches pop-up notices and news lists from the API. Each request carries the running client
 * version and EvvodexClient.Platform as query parameters, and the API task is returned without
 * awaiting it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using APIConnector;
using EvvodexUnity.Internal;
using EvvodexUnity.Models;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    public class Notices
    {
        private EvvodexClient client;

        public Notices(EvvodexClient client)
        {
            this.client = client;
        }

        public Task<List<NoticeMessage>> GetPopUpsAsync()
        {
            var url = $"/general/notices/popup?clientVersion={Application.version}&platform={EvvodexClient.Platform}";
            return client.ApiGetAsync<List<NoticeMessage>>(url);
        }

        public Task<List<News>> GetNewsAsync()
        {
            var url = $"/general/notices/news?clientVersion={Application.version}&platform={EvvodexClient.Platform}";
            return client.ApiGetAsync<List<News>>(url);
        }
    }
}
