/*
 * Sends JSON requests to the game-center service through one HttpClient and deserializes the
 * replies into the caller's type. CallApi builds the URL from the configured base, serializes any
 * body and tags each request with the current language. It maps failures to ApiException, with -1
 * for connection errors and the HTTP status otherwise. The Get, Delete, Post and Put helpers only
 * fix the method. The nested enums and serializable classes are plain data shapes with no logic.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using EvvodexUnity.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ULog;

namespace EvvodexUnity.Internal
{
    public class PrivelixGameCenter
    {
        public async Task<T> CallApi<T>(HttpMethod method, string endpoint, object body = null)
        {
            string url = GetApiUrl(endpoint);

            // The body is serialized once, so the logged text matches what is sent.
            string bodyStr = null;
            if (body != null)
                bodyStr = JsonConvert.SerializeObject(body);

            logger.Trace("Sending {0} request to {1}{2}", method.Method, url, body == null ? "" : " with body: " + bodyStr);

            HttpResponseMessage response;
            using (var requestMessage = new HttpRequestMessage(method, url))
            {
                requestMessage.Headers.Add("lang", Localize.CurrentLanguage.ToString());

                if (body != null)
                    requestMessage.Content = new StringContent(bodyStr, Encoding.UTF8,
                        "application/json");

                try
                {
                    // Only HttpRequestException becomes the connection-error ApiException with
                    // code -1; other exceptions, such as a cancelled request, propagate unchanged.
                    response = await httpClient.SendAsync(requestMessage);
                }
                catch (HttpRequestException e)
                {
                    throw new ApiException(-1, "connection-error", e.Message);
                }
            }

            string text = await response.Content.ReadAsStringAsync();

            logger.Trace("Response: {0}", text);

            // Success responses are deserialized straight into T.
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(text);
            }
            else
            {
                try
                {
                    var ex = JObject.Parse(text);
                    throw new ApiException((int)response.StatusCode, (string)ex["detail"],
                        (string)ex["message"]);
                }
                catch (Exception e)
                {
                    // Any exception from the parse or the throw above lands here. The caller then
                    // receives this ApiException with the status code and raw response text. Its
                    // message is the Localize text when e.Message is a key there, otherwise
                    // ApiException.UnknownError.Message.
                    logger.Error("GameCenter API Error - " + e);
                    throw new ApiException((int)response.StatusCode, text,
                        Localize.HasKey(e.Message) ? Localize.Get(e.Message) : ApiException.UnknownError.Message);
                }
            }
        }

        public enum Market
        {
            Test,
            Bazaar,
            ZarinPal,
            AppStore,
            GooglePlay,
            Myket,
            IgcWebMarket,
            Gift,
        }

        [Serializable]
        public class IGCProfile
        {
            public DateTime createdAt;
            public DateTime updatedAt;
            public string userId;
            public string email;
            public string pendingEmail;
            public string uuid;
            public string telegramUsername;
            public bool telegramLinked;
            public bool guest;
            public string game;
        }

        [Serializable]
        public class IGCPurchase
        {
            public string userId;
            public string token;
            public DateTime createdAt;
            public string market;
            public string app;
            public string sku;
            public int price;
            public string currency;
            public bool consumed;
            public JToken metaData;
            public JToken trackingData;
        }

        [Serializable]
        public class VerifyIAPResult
        {
            public bool verified;
            public bool consumed;
        }

        [Serializable]
        public class PurchaseReceipt
        {
            public string market;
            public string userId;
            public string appPackage;
            public string sku;
            public string token;
            public JToken metaData;
            public int toman;
            public int cents;
        }

        [Serializable]
        public class SignUpResponse
        {
            public string userId;
            public string password;
            public string loginToken;
            public bool newUser;
        }

        [Serializable]
        public class LoginTokenResponse
        {
            public string loginToken;
            public string newPassword;
        }

        [Serializable]
        public class RecoveryUser
        {
            public string userId;
            public List<RecoveryOption> options;
            public List<RecoveryMethod> matched;
        }

        [Serializable]
        public class RecoveryOption
        {
            public RecoveryMethod method;
            public bool matched;

            public string displayData;

            public string displayField;
        }

        public enum RecoveryMethod
        {
            Telegram,
            Email,
            UUID,
            Unverified,
        }

        [Serializable]
        public class RecoveryResponse
        {
            public string userId;
            public string tempPass;
            public DateTime tempPassExpiration;
        }

        [Serializable]
        public class LinkEmailResponse
        {
            public long resendLimitExpiresInMS;
            public long tokenExpiresInMS;
        }

        /// <summary>
        /// One HttpClient is kept per instance and reused for every call.
        /// </summary>
        private HttpClient httpClient = new HttpClient();
        private ULogger logger = LogManager.GetLogger<PrivelixGameCenter>();

        public string GetApiUrl(string endpoint)
        {
            // Trailing slashes on the base are trimmed, so endpoints must begin with a slash: a
            // base ending "/v1/" plus "/profile" gives ".../v1/profile".
            return Config.Instance.GetGameCenterUrl().TrimEnd('/') + endpoint;
        }

        public Task<T> CallApiGet<T>(string endpoint)
        {
            return CallApi<T>(HttpMethod.Get, endpoint);
        }

        public Task<T> CallApiDelete<T>(string endpoint)
        {
            return CallApi<T>(HttpMethod.Delete, endpoint);
        }


        public Task<T> CallApiPost<T>(string endpoint, object body)
        {
            return CallApi<T>(HttpMethod.Post, endpoint, body);
        }

        public Task<T> CallApiPut<T>(string endpoint, object body)
        {
            return CallApi<T>(HttpMethod.Put, endpoint, body);
        }
    }
}
