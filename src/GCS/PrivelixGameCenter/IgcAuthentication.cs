/*
 * Talks to the game-center auth service over HTTP POST and keeps the session on the device.
 * userId, loginToken and jwt are stored in Config prefs under the IGC.Auth. prefix, and fetched
 * profiles are stored in LocalCache as igcProfile:<userId>. SignUp or GetLoginToken fills the
 * prefs and most other calls read them, so one of those two must succeed first. Each request runs
 * as a coroutine on a hidden instance that survives scene loads. The Telegram and SSO flows open a
 * browser and finish from OnApplicationPause when the app resumes.
 */
using System;
using System.Collections.Generic;
using GCS.Common;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GCS.PrivelixGameCenter
{
    public class IgcAuthentication : MonoBehaviour
    {
        public class SignUpResponse
        {
            public string userId;
            public string password;
            public string loginToken;
            public bool newUser;
        }
        public class RecoveryUser
        {
            public string userId;
            public List<RecoveryOption> options;
            public List<RecoveryMethod> matched;
        }
        public class RecoveryOption
        {
            public RecoveryMethod method;
            public bool matched;
            public string displayData;
            public string displayField;
        }
        public class RecoveryResponse
        {
            public string userId;
            public string tempPass;
            public DateTime tempPassExpiration;
        }
        public class LinkEmailResponse
        {
            public long resendLimitExpiresInMS;
            public long tokenExpiresInMS;
        }
        /// <summary>
        /// Requests send these as the lowercased enum name, for example Telegram becomes telegram.
        /// </summary>
        public enum RecoveryMethod
        {
            Telegram,
            Email,
            UUID,
            Unverified,
        }

        /// <summary>
        /// Joined with a field name to form pref keys such as IGC.Auth.userId. The properties,
        /// Logout and the sign-in callbacks all use the same keys.
        /// </summary>
        private const string keyPrefix = "IGC.Auth.";
        public const string baseUrl = "https://api.games.example/v1";

        /// <summary>
        /// Set on the first GameKey read and kept for the rest of the process.
        /// </summary>
        private static string _gameKey;    
        private static IgcAuthentication _instance;
        /// <summary>
        /// A static queue that DoAfterUnpause fills. Only OnApplicationPause on the hidden instance
        /// drains it, so queued actions run only once that instance exists.
        /// </summary>
        private static List<Action> unpauseActions = new List<Action>();

        public static string GetUUID()
        {
            // Sends a Base64 SHA-256 hash of the device identifier instead of the raw identifier.
            // The same device always produces the same value.
            return SystemInfo.deviceUniqueIdentifier.HashSHA256();
        }

        /// <summary>
        /// Will run the action on the next app resume.
        /// Uses OnApplicationPause
        /// </summary>
        public static void DoAfterUnpause(Action action)
        {
            if (action == null) return;

            // Actions run in the order they were added, on the next resume. An action must not
            // call DoAfterUnpause synchronously, because that would change the list while
            // OnApplicationPause is looping over it.
            unpauseActions.Add(action);
        }
        public static string GameKey
        {
            get
            {
                // Computed once. For an identifier like com.studio.puzzle the key is puzzle, and
                // an identifier with no dots is used whole.
                if (string.IsNullOrEmpty(_gameKey))
                {
                    string[] p = Application.identifier.Split('.');
                    _gameKey = p[p.Length - 1];
                }

                return _gameKey;
            }
        }
        private static IgcAuthentication instance
        {
            get
            {
                // Unity's overloaded == also treats a destroyed component as null, so a new host
                // is created if the old one was destroyed.
                if(_instance == null)
                {
                    GameObject go = new GameObject("GCS.Auth");
                    _instance = go.AddComponent<IgcAuthentication>();
                    // Keeps the host and its running coroutines alive across scene loads.
                    DontDestroyOnLoad(_instance);
                }

                return _instance;
            }
        }

        public static bool IsSsoSupported(RecoveryMethod method)
        {
            return method == RecoveryMethod.Telegram;
        }
        public static bool IsLoggedIn
        {
            get
            {
                // Only checks that both prefs exist. The token is not validated with the server,
                // and the jwt pref is not required.
                return Config.HasPref(keyPrefix + "userId") && Config.HasPref(keyPrefix + "loginToken");
            }
        }
        public static void IsLoginVerified(Action<Error, bool> onResult)
        {
            GetProfile((err, prof) =>
            {
                if(err == null)
                {
                    // Goes through GetProfile, so a cached profile can answer; for the signed-in
                    // user it may be up to seven days old. Returns true only when the profile
                    // lists this game's key with verified set.
                    onResult(null, prof.games.ContainsKey(GameKey) && prof.games[GameKey].verified);
                }
                else
                {
                    onResult(err, false);
                }
            });
        }
        public static string cachedUserId
        {
            get { return Config.GetPref<string>(keyPrefix + "userId"); }
            set { Config.SetPref(keyPrefix + "userId", value); }
        }
        public static string cachedLoginToken
        {
            get { return Config.GetPref<string>(keyPrefix + "loginToken"); }
            set { Config.SetPref(keyPrefix + "loginToken", value); }
        }
        public static void Logout()
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            // Remote logout
            if (IsLoggedIn)
            {
                // The credentials are copied into the body here, before the prefs are removed
                // below. The remote logout therefore still carries them even though the coroutine
                // sends later.
                body.Add("userId", cachedUserId);
                body.Add("loginToken", cachedLoginToken);
                body.Add("game", GameKey);

                instance.StartCoroutine(Utils.SendRequest<string>("POST", baseUrl + "/auth/logout", body, (err, res) =>
                {
                    if (err != null)
                    {
                        // A remote failure is only logged; the local logout goes ahead either way.
                        Debug.LogWarning(err + string.Empty);
                    }
                }));
            }

            // Local state is cleared right away, without waiting for the server's reply.
            Config.RemovePref(keyPrefix + "userId");
            Config.RemovePref(keyPrefix + "loginToken");
            Config.RemovePref(keyPrefix + "jwt");
        }
        public static string JwtToken
        {
            get { return Config.GetPref<string>(keyPrefix + "jwt"); }
            set { Config.SetPref(keyPrefix + "jwt", value); }
        }

        public static void SignUp(Action<Error, string> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            body.Add("uuid", GetUUID());
            body.Add("game", GameKey);

            instance.StartCoroutine(Utils.SendRequest<JObject>("POST", baseUrl + "/auth/sign-up", body, (err, resp) =>
            {
                if(err != null)
                {
                    onResult(err, null);
                }
                else
                {
                    // Stores the new account's id and token, which makes IsLoggedIn true. The
                    // password goes only to the callback and is not saved here.
                    Config.SetPref(keyPrefix + "userId", resp["userId"].ToObject<string>());
                    Config.SetPref(keyPrefix + "loginToken", resp["loginToken"].ToObject<string>());
                    onResult(null, resp["password"].ToObject<string>());
                }
            }));
        }
        public static void GetLoginToken(string userId, string password, Action<Error, string> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            body.Add("uuid", GetUUID());
            body.Add("userId", userId);
            body.Add("password", password);
            body.Add("game", GameKey);

            // Removes any cached profile for this user before the request, whether or not the
            // request then succeeds, so the next GetProfile fetches fresh data.
            LocalCache.Delete("igcProfile:" + userId);
            instance.StartCoroutine(Utils.SendRequest<JObject>("POST", baseUrl + "/auth/get-login-token", body, (err, resp) =>
            {
                if(err != null)
                {
                    onResult(err, null);
                }
                else
                {
                    // Stores the userId the caller passed in, not one from the response, together
                    // with the returned token.
                    Config.SetPref(keyPrefix + "userId", userId);
                    Config.SetPref(keyPrefix + "loginToken", resp["loginToken"].ToObject<string>());   

                    // Passes newPassword to the callback when the server sends one, and null
                    // otherwise.
                    if(resp["newPassword"] != null)
                    {
                        onResult(null, resp["newPassword"].ToObject<string>());
                    }
                    else
                    {
                        onResult(null, null);
                    }
                }      
            }));
        }

        public static void GetProfile(string userId, Action<Error, IgcProfile> onResult)
        {
            IgcProfile cachedProfile;
            // On a cache hit, onResult runs synchronously before GetProfile returns. On a miss, it
            // runs later from the coroutine.
            if ((cachedProfile = LocalCache.Get<IgcProfile>("igcProfile:" + userId, null)) == null)
            {
                Dictionary<string, object> body = new Dictionary<string, object>();

                body.Add("userId", userId);

                // The token is attached only when asking for the signed-in user's profile; other
                // users' profiles are fetched without it.
                if (IsLoggedIn && IgcAuthentication.cachedUserId == userId)
                    body.Add("loginToken", cachedLoginToken);

                instance.StartCoroutine(Utils.SendRequest<IgcProfile>("POST", baseUrl + "/auth/get-profile", body, (err, profile) =>
                {
                    if (err == null && profile != null) {
                        // The signed-in user's profile is cached for seven days and other users'
                        // profiles for one hour. Errors and null profiles are not cached, so the
                        // next call tries again.
                        TimeSpan cacheDuration = TimeSpan.FromHours(1);
                        if (userId == IgcAuthentication.cachedUserId)
                            cacheDuration = TimeSpan.FromDays(7);
                        LocalCache.Put("igcProfile:" + userId, profile, cacheDuration);
                    }
                    onResult(err, profile);
                }));
            }
            else
            {
                onResult(null, cachedProfile);
            }            
        }
        public static void GetProfile(Action<Error, IgcProfile> onResult)
        {
            GetProfile(cachedUserId, onResult);
        }

        public static void LinkEmail(string email, bool useVerificationCode, Action<Error, LinkEmailResponse> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            body.Add("userId", cachedUserId);
            body.Add("loginToken", cachedLoginToken);

            body.Add("email", email);
            body.Add("useCode", useVerificationCode);

            instance.StartCoroutine(Utils.SendRequest<LinkEmailResponse>("POST", baseUrl + "/auth/link-email", body, (err, res) =>
            {
                // Clears the cached profile on every reply, error or not, so the next GetProfile
                // fetches it again.
                LocalCache.Delete("igcProfile:" + cachedUserId);

                onResult(err, res);
            }));
        }
        public static void LinkTelegram(Action<Error, bool> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            body.Add("userId", cachedUserId);
            body.Add("loginToken", cachedLoginToken);
            body.Add("callbackUrl", Application.identifier + "://telegram-callback");

            instance.StartCoroutine(Utils.SendRequest<JToken>("POST", baseUrl + "/auth/link-telegram", body, (err, res) =>
            {
                if(err != null)
                {
                    onResult(err, false);
                    return;
                }

                string url = (string)res["url"];

                Debug.Log("Openning " + url);
                Application.OpenURL(url);

                // The result is not known until the user comes back from the browser. On the next
                // resume the cached profile is dropped and fetched again, and telegramLinked from
                // the fresh profile is the answer.
                DoAfterUnpause(() =>
                {
                    LocalCache.Delete("igcProfile:" + cachedUserId);

                    GetProfile((err2, prof) =>
                    {
                        if (err2 != null)
                        {
                            onResult(err2, false);
                            return;
                        }

                        onResult(null, prof.telegramLinked);
                    });
                });   
            }));
        }

        public static void VerifyEmail(string verificationToken, Action<Error, bool> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            // Sends the stored userId with the token, but no loginToken.
            body.Add("userId", cachedUserId);
            body.Add("token", verificationToken);

            instance.StartCoroutine(Utils.SendRequest<string>("POST", baseUrl + "/auth/verify-email", body, (err, res) =>
            {
                LocalCache.Delete("igcProfile:" + cachedUserId);

                // True only when the reply parses to the exact string OK. On an error res is null,
                // so the result is false.
                onResult(err, res == "OK");
            }));
        }

        public static void CheckRecovery(string userId, string email, string telegramUsername, Action<Error, List<RecoveryUser>> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            // All three lookup fields are sent even when null, as JSON nulls under Json.NET's
            // default settings. The server's list of matches is passed straight to onResult.
            body.Add("uuid", GetUUID());
            body.Add("userId", userId);
            body.Add("email", email);
            body.Add("game", GameKey);
            body.Add("telegramUsername", telegramUsername);

            instance.StartCoroutine(Utils.SendRequest(
                "POST", 
                baseUrl + "/auth/check-recovery",
                body,
                onResult)
            );
        }
        public static void RequestRecovery(string userId, RecoveryMethod method, Action<Error, RecoveryResponse> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "uuid", GetUUID() },
                { "userId", userId },
                { "method", method.ToString().ToLowerInvariant() },
                { "game", GameKey }
            };
            instance.StartCoroutine(Utils.SendRequest(
                "POST", 
                baseUrl + "/auth/request-recovery",
                body, 
                onResult));
        }
        public static void RequestSsoRecovery(RecoveryMethod method, Action<Error, RecoveryResponse> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object> {
                { "uuid", GetUUID() },
                { "callbackUrl", Application.identifier + "://sso-callback" },
                { "method", method.ToString().ToLowerInvariant() }
            };

            // First step: the server returns a url to open and an ssoToken. The ssoToken is kept
            // and sent back in the second step.
            instance.StartCoroutine(Utils.SendRequest<JToken>("POST", baseUrl + "/auth/request-sso-login", body, (err, res) =>
            {
                if(err != null)
                {
                    onResult(err, null);
                    return;
                }

                string url = (string)res["url"];
                string ssoToken = (string)res["ssoToken"];

                Debug.Log("Openning " + url);
                Application.OpenURL(url);

                // Second step, on the next resume after the browser: prepare-sso-login receives
                // the same ssoToken, and its RecoveryResponse goes straight to onResult. No
                // credentials are stored here.
                DoAfterUnpause(() =>
                {
                    Dictionary<string, object> body2 = new Dictionary<string, object> {
                        { "uuid", GetUUID() },
                        { "method", method.ToString().ToLowerInvariant() },
                        { "ssoToken", ssoToken }
                    };
                    instance.StartCoroutine(Utils.SendRequest(
                        "POST", 
                        baseUrl + "/auth/prepare-sso-login",
                        body2, 
                        onResult));
                }); 
            }));
        }
        public static void RequestLegacyRecovery(string legacyToken, Action<Error, RecoveryResponse> onResult)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();

            body.Add("legacyToken", legacyToken);

            instance.StartCoroutine(Utils.SendRequest(
                "POST", 
                baseUrl + "/auth/request-legacy-recovery",
                body, 
                onResult));
        }
        void OnApplicationPause(bool pause)
        {
            // Unity calls this with true when the app goes to the background and with false when
            // it comes back; only coming back runs the queue.
            if (pause) return;

            foreach (Action a in unpauseActions)
            {
                a();
            }

            // The list is cleared after running, so each queued action fires only once.
            unpauseActions.Clear();
        }
    }
}
