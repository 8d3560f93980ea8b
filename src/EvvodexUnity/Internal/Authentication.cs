/*
 * Manages the player's sign-in against two backends: the game-center service issues user ids and
 * login tokens through sign-up, recovery and SSO, and the client API turns a user id plus login
 * token into a session token. Every credential lives in the shared EvvodexData singleton, so each
 * property here reads and writes that store, LoginAsync and SignUpAsync save it, and Logout clears
 * it. Recovery paths end in LoginWithPasswordAsync, which trades a password for a login token and
 * then calls LoginAsync. GetTokenAsync renews the session by repeating LoginAsync with the stored
 * login token once the expiry has passed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Models;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    public class Authentication
    {
        private EvvodexClient client;
        private PrivelixGameCenter gameCenter;
        public Action OnLogout;

        private string googleLoginCallbackUrl => Config.Instance.callbackUrlBase + "/auth/google-link";

        private ULog.ULogger logger = ULog.LogManager.GetLogger<Authentication>();

        public Authentication(EvvodexClient client, PrivelixGameCenter gameCenter)
        {
            this.client = client;
            this.gameCenter = gameCenter;
        }

        /// <summary>
        /// Takes the last dot-separated segment of the application identifier, so
        /// "com.studio.puzzle" yields "puzzle"; an identifier without dots is returned whole.
        /// </summary>
        public string GetGameKey()
        {
            return Application.identifier.Split('.').Last();
        }

        public string Token
        {
            get => EvvodexData.Instance.token;
            private set => EvvodexData.Instance.token = value;
        }

        public string LoginToken
        {
            get => EvvodexData.Instance.loginToken;
            private set => EvvodexData.Instance.loginToken = value;
        }

        public DateTime TokenExpiry
        {
            get => EvvodexData.Instance.tokenExpiry;
            private set => EvvodexData.Instance.tokenExpiry = value;
        }

        public string UserId
        {
            get => EvvodexData.Instance.userId;
            private set => EvvodexData.Instance.userId = value;
        }

        /// <summary>
        /// A stored user id counts as logged in even when no session token is held or the token has
        /// expired.
        /// </summary>
        public bool IsLoggedIn => UserId != null;

        /// <summary>
        /// Derived per device: the configured prefix is joined to Unity's device identifier and
        /// hashed, so changing uuidPrefix in the active profile yields a different Uuid on the same
        /// device.
        /// </summary>
        public string Uuid => Utils.HashSHA256(Config.Instance.uuidPrefix + SystemInfo.deviceUniqueIdentifier);

        /// <summary>
        /// Returns null when no session exists; otherwise an expired token is first replaced
        /// through RenewToken, and an exception there reaches the caller instead of the stale token
        /// being returned.
        /// </summary>
        public async Task<string> GetTokenAsync()
        {
            if (Token == null) return null;
            if (TokenExpiry < EvvodexClient.Utc) await RenewToken();
            return Token;
        }

        /// <summary>
        /// All filters are optional; the device Uuid and game key are always sent, so a call with
        /// no arguments looks up accounts tied to this device, as LoginWithUuidAsync does.
        /// </summary>
        public Task<System.Collections.Generic.List<PrivelixGameCenter.RecoveryUser>> CheckRecovery(string userId = null, string telegramUsername = null, string email = null)
        {
            return gameCenter.CallApiPost<System.Collections.Generic.List<PrivelixGameCenter.RecoveryUser>>("/v1/auth/check-recovery", new {
                userId = userId,
                telegramUsername = telegramUsername,
                email = email,
                uuid = Uuid,
                gameKey = GetGameKey()
            });
        }

        public Task<PrivelixGameCenter.RecoveryResponse> RequestRecovery(string userId, PrivelixGameCenter.RecoveryMethod method)
        {
            return gameCenter.CallApiPost<PrivelixGameCenter.RecoveryResponse>("/v1/auth/request-recovery", new
            {
                userId = userId,
                uuid = Uuid,
                gameKey = GetGameKey(),
                method = method.ToString().ToLowerInvariant()
            });
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; outcomes, including API errors, arrive
        /// through onResult, either right away when the first request fails or later after the app
        /// resumes.
        /// </summary>
        public async void RequestSSORecovery(PrivelixGameCenter.RecoveryMethod method, Action<ApiException, PrivelixGameCenter.RecoveryResponse> onResult)
        {
            string url = "";
            string ssoToken = "";
            try
            {
                // The server returns the provider URL to open and an ssoToken that links the later
                // prepare-sso-login call to this request; the callback URL uses the application
                // identifier as its scheme.
                var ssoResponse = await gameCenter.CallApiPost<JToken>("/v1/auth/request-sso-login", new
                {
                    callbackUrl = Application.identifier + "://callback",
                    uuid = Uuid,
                    gameKey = GetGameKey(),
                    method = method.ToString().ToLowerInvariant()
                });
                url = (string)ssoResponse["url"];
                ssoToken = (string)ssoResponse["ssoToken"];
            }
            catch (ApiException ex)
            {
                onResult(ex, null);
                return;
            }


            Debug.Log("Openning " + url);
            Application.OpenURL(url);

            // Opening the URL leaves the app, so the follow-up request is deferred until the app
            // is unpaused and presents the ssoToken kept from the first response.
            APIConnector.ApiConnector.Instance.DoAfterUnpause(async () =>
            {
                Debug.Log("unpaused");
                try
                {
                    var response = await gameCenter.CallApiPost<PrivelixGameCenter.RecoveryResponse>("/v1/auth/prepare-sso-login", new
                    {
                        uuid = Uuid,
                        method = method.ToString().ToLowerInvariant(),
                        ssoToken = ssoToken
                    });
                    onResult(null, response);
                }
                catch (ApiException ex)
                {
                    onResult(ex, null);
                }
            });
        }

        /// <summary>
        /// Returns false when no account offers UUID recovery or the server issues no temporary
        /// password; otherwise it logs in with that password and returns true.
        /// </summary>
        public async Task<bool> LoginWithUuidAsync()
        {
            var users = await CheckRecovery();
            // When several accounts qualify, the first one in the server's order is used.
            var user = users.FirstOrDefault(x => x.options.Any(y => y.method == PrivelixGameCenter.RecoveryMethod.UUID));
            if (user == null) return false;
            var response = await RequestRecovery(user.userId, PrivelixGameCenter.RecoveryMethod.UUID);
            if (response.tempPass == null) return false;
            await LoginWithPasswordAsync(user.userId, response.tempPass);
            return true;
        }

        public Task<PrivelixGameCenter.LoginTokenResponse> GetLoginToken(string userId, string password)
        {
            return this.gameCenter.CallApiPost<PrivelixGameCenter.LoginTokenResponse>("/v1/auth/get-login-token", new
            {
                userId = userId,
                password = password,
                uuid = this.Uuid,
                gameKey = this.GetGameKey()
            });
        }

        public async Task LoginWithPasswordAsync(string userId, string password)
        {
            var response = await GetLoginToken(userId, password);
            await LoginAsync(userId, response.loginToken);
        }

        /// <summary>
        /// The login request completes before any state changes, so a failing request leaves stored
        /// credentials untouched; on success the user id, login token, session token and its
        /// validUntil expiry are written together and saved.
        /// </summary>
        public async Task LoginAsync(string userId, string loginToken)
        {
            var result = await this.client.ApiPostAsync<JObject>("/core/auth/login", new { userId, loginToken });
            UserId = userId;
            LoginToken = loginToken;
            Token = (string)result["token"];
            TokenExpiry = result["validUntil"].ToObject<DateTime>();
            EvvodexData.Save();
        }

        /// <summary>
        /// Repeats LoginAsync with the stored user id and login token, so no password is needed to
        /// refresh the session.
        /// </summary>
        public Task RenewToken()
        {
            return LoginAsync(UserId, LoginToken);
        }

        public async Task SignUpAsync()
        {
            var result = await gameCenter.CallApiPost<JObject>("/v1/auth/sign-up", new
            {
                uuid = Uuid,
                gameKey = GetGameKey()
            });
            UserId = (string)result["userId"];
            LoginToken = (string)result["loginToken"];
            // Saved before logging in so the new account's id and login token persist even if the
            // following LoginAsync fails.
            EvvodexData.Save();

            await LoginAsync(UserId, LoginToken);
        }

        /// <summary>
        /// Stops the event socket unless keepSocket is set, wipes stored data, then runs OnLogout;
        /// an exception from a handler is logged and swallowed, so it does not escape Logout.
        /// </summary>
        public void Logout(bool invokeCallback = true, bool keepSocket = false)
        {
            if (!keepSocket) EvvodexClient.Instance.EventPush.StopSocket();
            EvvodexData.Clear();
            try
            {
                if (invokeCallback) OnLogout?.Invoke();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex);
            }
        }
    }
}
