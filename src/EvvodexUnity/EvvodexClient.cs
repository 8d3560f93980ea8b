/*
 * Holds one lazily created client. Once InitializeAsync has run, it owns the authentication, push
 * socket, notices and game center objects, and it sends every API call through one HttpClient.
 * Each call builds the URL from the configured base and adds the bearer token (except for login)
 * plus the language and client-version headers. A successful JSON reply is deserialized into the
 * requested type. A failed reply becomes an ApiException carrying the status code, plus the
 * server's detail and message when the body is JSON. Each reply's Date header also resets the
 * offset that Utc adds to the local clock.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using EvvodexUnity.Internal;
using EvvodexUnity.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EvvodexUnity
{
    /// <summary>
    /// The client of the game's api: login, push events, notices, game center and rooms
    /// </summary>
    public class EvvodexClient : IDisposable
    {
        private static EvvodexClient instance;
        /// <summary>
        /// Server time minus local time, measured at the last reply that had a Date header; it
        /// stays zero until then.
        /// </summary>
        private static TimeSpan utcOffset;

        public static EvvodexClient Instance => instance ?? (instance = new EvvodexClient());

        /// <summary>
        /// The server's time, as the Date of its last answer tells it
        /// </summary>
        public static DateTime Utc => DateTime.UtcNow + utcOffset;

        public static string Platform => APIConnector.ApiConnector.Platform;

        public Authentication Authentication { get; private set; }
        public EventPush EventPush { get; private set; }
        public Notices Notices { get; private set; }
        public PrivelixGameCenter gameCenter;

        /// <summary>
        /// The login is how a token is got, so it is sent without one
        /// </summary>
        private const string loginEndpoint = "/core/auth/login";

        private readonly HttpClient httpClient = new HttpClient();
        private Task initializeTask;

        public Task InitializeAsync()
        {
            // All callers share one initialization task. After Dispose clears it, the next call
            // runs initialize again.
            return initializeTask ?? (initializeTask = initialize());
        }

        private async Task initialize()
        {
            EvvodexData.Load();
            gameCenter = new PrivelixGameCenter();
            Authentication = new Authentication(this, gameCenter);
            EventPush = new EventPush(this);
            Notices = new Notices(this);
            await Task.CompletedTask;
        }

        public Task<T> ApiGetAsync<T>(string endpoint)
        {
            return callApi<T>(HttpMethod.Get, endpoint, null, true);
        }

        /// <summary>
        /// Posts the body as JSON; with retry, a request that could not reach the server is sent once more
        /// </summary>
        public Task<T> ApiPostAsync<T>(string endpoint, object body = null, bool retry = true)
        {
            return callApi<T>(HttpMethod.Post, endpoint, body, retry);
        }

        public RoomClient CreateRoomClient(string address)
        {
            return new RoomClient(this, address);
        }

        private async Task<T> callApi<T>(HttpMethod method, string endpoint, object body, bool retry)
        {
            // Trimming both sides gives exactly one slash between the base and the endpoint,
            // whichever of them already has one.
            var url = Config.Instance.GetApiUrl().TrimEnd('/') + "/" + endpoint.TrimStart('/');
            // Every endpoint but login reads Authentication, which only initialize creates, so
            // InitializeAsync must have run first.
            var token = endpoint == loginEndpoint ? null : await Authentication.GetTokenAsync();
            var bodyStr = body == null ? null : JsonConvert.SerializeObject(body);

            HttpResponseMessage response;
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    if (token != null)
                        request.Headers.Add("Authorization", "Bearer " + token);
                    request.Headers.Add("lang", Localize.CurrentLanguage.ToString());
                    request.Headers.Add("ClientVersion", Application.version);
                    if (bodyStr != null)
                        request.Content = new StringContent(bodyStr, Encoding.UTF8, "application/json");
                    response = await httpClient.SendAsync(request);
                }
            }
            catch (HttpRequestException e)
            {
                // Only a request that failed to reach the server is retried, and only once,
                // because the retry passes false.
                if (retry)
                    return await callApi<T>(method, endpoint, body, false);
                throw new ApiException(-1, "connection-error", e.Message);
            }

            // For example, a Date header 5 s ahead of the local clock makes Utc run 5 s ahead. The
            // header has whole-second resolution.
            if (response.Headers.Date.HasValue)
                utcOffset = response.Headers.Date.Value.UtcDateTime - DateTime.UtcNow;

            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return JsonConvert.DeserializeObject<T>(text);

            JObject error = null;
            try
            {
                // A body that is not JSON leaves error null. The raw text then becomes the detail,
                // and the message falls back to UnknownError's.
                error = JObject.Parse(text);
            }
            catch (JsonException)
            {
            }
            throw new ApiException((int)response.StatusCode, (string)error?["detail"] ?? text,
                (string)error?["message"] ?? ApiException.UnknownError.Message);
        }

        /// <summary>
        /// Stops the push socket; the next InitializeAsync sets the client up again
        /// </summary>
        public void Dispose()
        {
            EventPush?.Dispose();
            initializeTask = null;
        }
    }
}
