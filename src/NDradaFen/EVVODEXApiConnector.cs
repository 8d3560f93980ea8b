/*
 * Binds the game's ApiConnector operations to a backend client singleton. Each operation builds a
 * JSON body and awaits a post or get on the client. It then copies the outcome into the shared
 * UserProfile.instance, usually followed by Save, and reports through an onResult callback whose
 * first argument is the error or null. GetInitData calls initClient, which sets global JSON
 * defaults, initializes the client, attaches push handlers, starts the socket and fetches remote
 * settings; it then loads profile, catalog, notices and server time and sets gotInitData, which
 * updateUtc checks. Store purchases go through IAPHandler first, then the server credits the
 * receipt token, and only then is the store item consumed. Push messages arrive as JSON strings on
 * one event, read by a general handler and by a per-request matchmaking handler kept in the
 * requestHandler field.
 */
using APIConnector;
using GCS.Common;
using DradaFen;
using NDradaFen;
using NextGcsCore;
using static EvvodexUnity.Internal.PrivelixGameCenter;
using EvvodexUnity.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace NDradaFen
{
    /// <summary>
    /// Methods declared async void cannot be awaited by their callers, so their outcome arrives
    /// only through the onResult callback. Within them, each catch handles only an ApiException
    /// type. Any other exception is raised on Unity's synchronization context instead of reaching
    /// the callback.
    /// </summary>
    public class EVVODEXApiConnector : ApiConnector
    {
        /// <summary>
        /// Every use in this class goes through this property, so each access reads the current
        /// singleton. The null checks in Logout, updateUtc and OnDestroy test whatever instance
        /// exists at that moment.
        /// </summary>
        EvvodexUnity.EvvodexClient Client => EvvodexUnity.EvvodexClient.Instance;

        /// <summary>
        /// Hides the base Instance with a typed view. The cast throws InvalidCastException if the
        /// registered base instance is some other ApiConnector subclass.
        /// </summary>
        public new static EVVODEXApiConnector Instance => (EVVODEXApiConnector) ApiConnector.Instance;

        /// <summary>
        /// Filled by GetCLeaguesData with the first league of a non-empty result. When a response
        /// has no leagues it keeps its previous value.
        /// </summary>
        CLeagueData currentLeagueData;

        /// <summary>
        /// No catch here, so authentication failures propagate to whoever awaits the returned Task.
        /// </summary>
        public override async Task SignUp () => await Client.Authentication.SignUpAsync ();

        public override bool isLoggedIn => Client.Authentication.IsLoggedIn;

        public override bool IsEmailVerificationRequired ()
        {
            return true;
        }

        /// <summary>
        /// Changes the email in two steps. The address is stored as pendingEmail here, and
        /// VerifyEmail later moves it into email once the server confirms the token.
        /// </summary>
        public override async void EditEmail (string email, Action<ApiException, LinkEmailResponse> onResult)
        {
            // An invalid address is rejected locally with a localized error and a null response,
            // and no request is sent.
            if (!IsEmailValid (email))
            {
                onResult (
                    ApiException.CreateLocalError (
                        Localize.Get ("Invalid Email")),
                    null);
                return;
            }

            // The body carries the current session's userId and loginToken from the authentication
            // state, so it reflects whichever user is logged in when this runs.
            Dictionary<object, object> data = new() { { "userId", Client.Authentication.UserId },
                { "loginToken", Client.Authentication.LoginToken },
                { "email", email },
                { "useCode", true } };

            try
            {
                var result = await Client.gameCenter.CallApiPost<LinkEmailResponse> ("/v1/auth/link-email/", JToken.FromObject (data));
                // pendingEmail is written and saved before the callback runs, so code in the
                // callback already sees it. On an ApiException the profile is left untouched.
                UserProfile.instance.igcProfile.pendingEmail = email;
                UserProfile.instance.Save ();
                onResult (
                    null, result);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// The token returned by GetLoginToken is not inspected here. Reaching the next line
        /// without an ApiException is reported as success (true).
        /// </summary>
        public override async void Login (string userId, string password, Action<ApiException, bool> onResult)
        {
            try
            {
                await Client.Authentication.GetLoginToken (userId, password);
                onResult (
                    null, true);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    false);
            }
        }

        /// <summary>
        /// Same callback contract as Login, but it authenticates through LoginWithPasswordAsync.
        /// </summary>
        public override async void LoginWithTempPassword (string userId, string password,
            Action<ApiException, bool> onResult)
        {
            try
            {
                await Client.Authentication.LoginWithPasswordAsync (userId, password);
                onResult (
                    null, true);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    false);
            }
        }

        /// <summary>
        /// Requests a link URL from the server and opens it outside the app. When DoAfterUnpause
        /// runs its action, it re-reads the profile, and the callback receives the server's
        /// telegramLinked flag. A false result with a null error means the profile says not linked,
        /// not that a request failed.
        /// </summary>
        public override async void LinkTelegram (Action<ApiException, bool> onResult)
        {
            Dictionary<string, object> data = new Dictionary<string, object> ();
            data.Add ("userId", Client.Authentication.UserId);
            data.Add ("loginToken", Client.Authentication.LoginToken);
            // The callback URL is the application identifier used as a URI scheme followed by
            // ://callback, so the external flow can hand control back to this app.
            data.Add ("callbackUrl", $"{Application.identifier}://callback");
            try
            {
                JToken response = await Client.gameCenter.CallApiPost<JToken> ("/v1/auth/link-telegram/",
                    JToken.FromObject (data));
                // The server response is read as a loose JToken, and only its "url" property is
                // used.
                string deepLink = (string) response["url"];

                Debug.Log ("Opening " + deepLink);
                Application.OpenURL (deepLink);

                // The profile check is handed to DoAfterUnpause instead of running right after
                // OpenURL, so the linked state is read only when that action fires.
                DoAfterUnpause (() =>
                {
                    GetProfile (Client.Authentication.UserId,
                        (err2, prof) =>
                        {
                            if (err2 != null)
                            {
                                onResult (
                                    err2,
                                    false);
                                return;
                            }

                            onResult (
                                null, prof.telegramLinked);
                        });
                });
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    false);
            }
        }

        /// <summary>
        /// Posts to the profile endpoint with no body. On success it returns the server profile; on
        /// an ApiException it returns a null profile.
        /// </summary>
        public async void GetProfile (string userId, Action<ApiException, IGCProfile> onResult)
        {
            try
            {
                var profile = await Client.ApiPostAsync<IGCProfile> ("/general/get-profile");
                onResult (
                    null,
                    profile);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// The server answers with a plain string. "OK" completes the pending email change, and any
        /// other text is returned to the caller as a local error message.
        /// </summary>
        public override async void VerifyEmail (string verificationToken, Action<ApiException, bool> onResult)
        {
            try
            {
                Dictionary<object, object> data = new() { { "userId", Client.Authentication.UserId }, { "token", verificationToken } };
                var result = await Client.gameCenter.CallApiPost<string> ("/v1/auth/verify-email/",
                    JToken.FromObject (data));

                // Example: with pendingEmail set to a new address and result "OK", email takes
                // that address, pendingEmail becomes null, guest becomes false and updatedAt
                // becomes CurrentUtc, then the profile is saved. A result of "expired" would
                // instead produce a local error with message "expired" and false.
                if (result == "OK")
                {
                    UserProfile.instance.igcProfile.email = UserProfile.instance.igcProfile.pendingEmail;
                    UserProfile.instance.igcProfile.pendingEmail = null;
                    UserProfile.instance.igcProfile.guest = false;
                    UserProfile.instance.igcProfile.updatedAt = CurrentUtc;
                    UserProfile.instance.Save ();
                    onResult (
                        null,
                        true);
                    return;
                }

                onResult (
                    ApiException.CreateLocalError (result),
                    false);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    false);
            }
        }

        /// <summary>
        /// The arguments are forwarded in the order userId, telegramUsername, email, which differs
        /// from this method's parameter order.
        /// </summary>
        public override async void CheckRecovery (string userId, string email, string telegramUsername,
            Action<ApiException, List<RecoveryUser>> onResult)
        {
            try
            {
                var result = await Client.Authentication.CheckRecovery (userId, telegramUsername, email);
                onResult (
                    null,
                    result);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Only user.userId and the chosen method are sent; the rest of the RecoveryUser is not
        /// used here.
        /// </summary>
        public override async void RequestRecovery (RecoveryMethod method, RecoveryUser user,
            Action<ApiException, RecoveryResponse> onResult)
        {
            try
            {
                var result = await Client.Authentication.RequestRecovery (user.userId, method);
                onResult (
                    null,
                    result);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Reports every recovery method as not supporting single sign-on.
        /// </summary>
        public override bool IsSsoSupported (EvvodexUnity.Internal.PrivelixGameCenter.RecoveryMethod method)
        {
            return false;
        }

        /// <summary>
        /// Hands the callback straight to the authentication client, so errors and results come
        /// from there unchanged.
        /// </summary>
        public override void RequestSsoRecovery (RecoveryMethod method,
            Action<ApiException, RecoveryResponse> onResult)
        {
            Client.Authentication.RequestSSORecovery (method, onResult);
        }

        public override void RequestLegacyRecovery (string legacyToken, Action<ApiException, RecoveryResponse> onResult)
        {
        }

        /// <summary>
        /// Authentication is logged out first. The client is disposed only when keepClient is
        /// false, so passing true keeps the same client instance usable afterwards. onResult may be
        /// null.
        /// </summary>
        public override void Logout (Action onResult, bool keepClient = false)
        {
            Client.Authentication.Logout ();

            if (Client != null && !keepClient)
                Client.Dispose ();

            if (onResult != null)
                onResult ();
        }

        /// <summary>
        /// Prepares the client in a fixed order. JSON defaults come first, then the awaited client
        /// initialization, event hookups, socket start, and finally a remote settings fetch that is
        /// not awaited.
        /// </summary>
        async Task initClient ()
        {
            // These defaults apply process-wide to JsonConvert and to JToken.FromObject, which
            // builds its serializer from them. Enum values such as BuyableItemType and FreePackage
            // therefore serialize as their names, and reference loops are skipped instead of
            // throwing.
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
                {
                    Converters = {
                        new Newtonsoft.Json.Converters.StringEnumConverter ()
                    },
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                };

            // Awaited before any EventPush use, so handlers attach to an initialized client.
            await Client.InitializeAsync ();
            Debug.Log ("Client Init Done.");

            // Connection changes reach listeners as the plain strings "Connected" and
            // "Disconnected".
            Client.EventPush.OnConnect += () => { invokeConnectionStatusChanged ("Connected"); };
            // On disconnect, any exception thrown by status listeners is caught and only logged.
            // This keeps a disconnect from surfacing as an error inside the push client.
            Client.EventPush.OnDisconnect += () =>
            {
                try
                {
                    invokeConnectionStatusChanged ("Disconnected");
                }
                catch
                {
                    Debug.Log ("avoiding exception due to destroyed GO");
                }
            };

            // once, though the init data is fetched again after a reload
            Client.EventPush.OnEventReceived -= GeneralEventHandler;
            // Removing a handler that was never added does nothing, so this remove-then-add pair
            // also works on the first run.
            Client.EventPush.OnEventReceived += GeneralEventHandler;

            // The socket starts only after the handlers above are attached, so the first pushed
            // events already have receivers.
            Client.EventPush.StartSocket ();

            // This call is not awaited, so initClient finishes without waiting for the remote
            // settings reply.
            refreshRemoteSettings ();


            Debug.Log ("Client Init Complete");
        }

        /// <summary>
        /// Parses each pushed string as a DirectMessage and dispatches on its type. Types other
        /// than the two handled here are ignored. Any exception, including malformed JSON, is
        /// logged together with the raw message instead of propagating.
        /// </summary>
        void GeneralEventHandler (string m)
        {
            try
            {
                NextGcsCore.Common.DirectMessage msg = JsonConvert.DeserializeObject<NextGcsCore.Common.DirectMessage> (m);

                switch (msg.type)
                {
                    case "profileUpdate":
                        // The pushed body is applied onto the existing profile singleton via
                        // Populate.
                        UserProfile.instance.Populate (msg.body);

                        Debug.Log ("profile updated! \n" + msg.body);
                        break;
                    case "NewInboxMessage":
                        // The body is turned back into text and deserialized as an InboxMessage,
                        // then handed to the menu's newsletter.
                        InboxMessage message =
                            JsonConvert.DeserializeObject<InboxMessage> (msg.body.ToString ());
                        Menu.Instance.newsLetter.NewInboxMessageReceived (message);
                        Debug.Log ("New Inbox Message Imported!");
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.Log ("Handled Exception in General Event Handler : " + e.Message + "\n" + e.StackTrace +
                           "\nMESSAGE WAS : #############" + m);
            }
        }


        /// <summary>
        /// initClient is awaited outside the try block, so its failures do not reach onResult. The
        /// init request is sent only after the client is ready.
        /// </summary>
        public override async void GetInitData (Action<ApiException, List<Notice>> onResult)
        {
            await initClient ();

            InitDataRequest request = new InitDataRequest ();
            // The platform value sent is the base Platform string with a fixed suffix appended.
            request.platform = Platform + "-myket";
            request.app = Application.identifier;
            request.uuid = Client.Authentication.Uuid;
            request.clientVersion = Application.version;
            request.catalogVersion = Catalog.instance.version;
            request.language = Localize.CurrentLanguage;

            InitData result;
            List<Notice> notice;
            try
            {
                result = await Client.ApiPostAsync<InitData> ("/general/getInitData", JToken.FromObject (request));
                // A null reply is turned into a generic localized error, and nothing from it is
                // applied.
                if (result == null)
                {
                    onResult (
                        new ApiException ("error", Localize.Get ("Something went wrong!")),
                        null);
                    return;
                }

                // The server profile is applied only when igcProfile is present. The muted and
                // reported user lists and the pending room values are copied onto it before it is
                // saved, so the saved profile still carries the local lists.
                if (result.igcProfile != null)
                {
                    result.profile.igcProfile = result.igcProfile;
                    result.profile.mutedUsers = UserProfile.instance.mutedUsers;
                    result.profile.reportedClanUsers = UserProfile.instance.reportedClanUsers;
                    result.profile.reportedGameUsers = UserProfile.instance.reportedGameUsers;
                    result.profile.pendingRoomId = result.PendingRoomId;
                    result.profile.PendingRoomTimeout = result.PendingRoomTimeout;
                    result.profile.Save ();
                }

                // The catalog is replaced only when the reply includes one; otherwise the existing
                // Catalog.instance stays.
                if (result.catalog != null)
                    Catalog.instance = result.catalog;


                SpecialPackage.data = result.specialPackages;
                EventGame.Manager.data = result.events;

                // A fixed early default date is used when no date has been stored yet, so every
                // show-once notice passes the filter on the first run.
                DateTime since = Config.GetPref (key: "DradaFen.NoticeSince",
                    new DateTime (
                        2001,
                        1,
                        1));
                // A notice is kept when it is not show-once, or when it was created strictly after
                // the stored date. Example: with a stored time T, a show-once notice created at T
                // is dropped and one created an hour later is kept.
                notice = result.notices.FindAll (x => !x.showOnce || x.createdAt > since);

                // The stored date becomes the newest createdAt among all received notices,
                // including ones filtered out above. Show-once notices seen now are therefore
                // skipped on later starts.
                if (result.notices.Count > 0)
                {
                    Config.SetPref ("DradaFen.NoticeSince",
                        result.notices.Max (x => x.createdAt));
                }

                FriendsLimit = result.friendsLimit;
                CurrentUtc = result.serverTime;

                // The callback runs before VideoAdWrapper.Init and before gotInitData is set, so
                // code inside it still sees gotInitData as false.
                onResult (
                    null,
                    notice);

                VideoAdWrapper.Init ();

                // Setting this flag opens updateUtc, which returns early until init data has been
                // loaded once.
                gotInitData = true;

            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.Log (e.Message);
                onResult (
                    e,
                    null);
            }
        }

        public override bool IsUsernameChangeLimited => true;

        /// <summary>
        /// Sends an empty league request. When the reply has at least one league, the first is
        /// cached in currentLeagueData before the callback sees the result.
        /// </summary>
        public async void GetCLeaguesData (Action<ApiException, CLeagueResult> onResult)
        {
            try
            {
                CLeagueRequest request = new CLeagueRequest ();

                var result = await Client.ApiPostAsync<CLeagueResult> ("/leaderboard/CLeagueRequest",
                    JToken.FromObject (request));
                if (result != null && result.cLeagues != null && result.cLeagues.Count > 0)
                {
                    currentLeagueData = result.cLeagues[0];
                }

                onResult (
                    null,
                    result);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Posts the requested league id and passes the detail reply through unchanged.
        /// </summary>
        public async void GetCLeagueDetail (string cleagueId, Action<ApiException, CLeagueDetailResult> onResult)
        {
            try
            {
                CLeagueDetailRequest request = new CLeagueDetailRequest ();
                request.cLeagueId = cleagueId;

                var result = await Client.ApiPostAsync<CLeagueDetailResult> ("/leaderboard/cLeagueDetailRequest",
                    JToken.FromObject (request));

                onResult (
                    null,
                    result);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// After the server accepts the claim, the returned addedCoin amount is added to the local
        /// coin balance before the callback runs.
        /// </summary>
        public async void claimCLeagueData (string cLeagueId, Action<ApiException, CLeaguePrizeClaimResult> onResult)
        {
            try
            {
                CLeaguePrizeClaim request = new CLeaguePrizeClaim ();
                request.cLeagueId = cLeagueId;

                var result =
                    await Client.ApiPostAsync<CLeaguePrizeClaimResult> ("/leaderboard/cLeaguePrizeClaim",
                        JToken.FromObject (request));
                UserProfile.instance.coins += result.addedCoin;
                onResult (
                    null,
                    result);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Builds a fixed sample league result and invokes the callback synchronously without any
        /// network call, with a null error.
        /// </summary>
        public void GetCLeagueDataStub (Action<ApiException, CLeagueResult> onResult)
        {
            CLeagueResult result = new CLeagueResult () {
                cLeagues = new List<CLeagueData> () {
                    new CLeagueData ()
                    {
                        // The sample places the player in group 3, and the group ids 1 to 7 in
                        // config.groups line up with those in groups.
                        state = CLeagueData.State.runing,
                        yourPrize = 123L,
                        yourStar = 21L,
                        yourGroupId = 3,
                        bests = new List<string> { "nafar1", "nafar2", "nafar3" },

                        config = new CLeagueEntity
                        {
                            name = "ddd",
                            startDate = new DateTime (2020,
                                1,
                                1),
                            showDate = new DateTime (2020,
                                1,
                                1),
                            endDate = new DateTime (2022,
                                1,
                                1),
                            expiryDate = new DateTime (2022,
                                1,
                                1),
                            groups = new List<CLeagueEntity.Groups> () {
                                new CLeagueEntity.Groups ()
                                {
                                    // Each config group pairs an id with a display name and an
                                    // icon index.
                                    id = 1,
                                    name = "group 1",
                                    iconId = 0,
                                },
                                new CLeagueEntity.Groups ()
                                {
                                    id = 2,
                                    name = "group 2",
                                    iconId = 1,
                                },
                                new CLeagueEntity.Groups ()
                                {
                                    id = 3,
                                    name = "group 3",
                                    iconId = 2,
                                },
                                new CLeagueEntity.Groups ()
                                {
                                    id = 4,
                                    name = "group 4",
                                    iconId = 3,
                                },

                                new CLeagueEntity.Groups ()
                                {
                                    id = 5,
                                    name = "group 5",
                                    iconId = 4,
                                },
                                new CLeagueEntity.Groups ()
                                {
                                    id = 6,
                                    name = "group 6",
                                    iconId = 5,
                                },
                                new CLeagueEntity.Groups ()
                                {
                                    id = 7,
                                    name = "group 7",
                                    iconId = 6,
                                },
                            },
                        },


                        groups = new List<CLeagueData.GroupsData> () {
                            new CLeagueData.GroupsData ()
                            {
                                // Groups 1 to 3 carry prizes in this sample; the rest leave prize
                                // unset.
                                id = 1,
                                star = 12345,
                                prize = 1000,
                                size = 1423
                            },
                            new CLeagueData.GroupsData ()
                            {
                                id = 2,
                                star = 12344,
                                prize = 900,
                                size = 1423
                            },
                            new CLeagueData.GroupsData ()
                            {
                                id = 3,
                                star = 12343,
                                prize = 500,
                                size = 1423
                            },
                            new CLeagueData.GroupsData ()
                            {
                                id = 4,
                                star = 12342,
                                size = 1423
                            },

                            new CLeagueData.GroupsData ()
                            {
                                id = 5,
                                star = 12340,
                                size = 1423
                            },
                            new CLeagueData.GroupsData ()
                            {
                                id = 6,
                                star = 12330,
                                size = 1423
                            },
                            new CLeagueData.GroupsData ()
                            {
                                id = 7,
                                star = 12320,
                                size = 1423
                            },
                        },
                    },
                },
            };

            onResult (
                null,
                result);
        }

        /// <summary>
        /// Names whose lowercase form begins with "guest" are rejected locally with 0 remaining
        /// changes. Example: "GuestStar" lowercases to "gueststar", which matches, so no request is
        /// sent.
        /// </summary>
        public override async void EditUsername (string newUsername, Action<ApiException, int> onResult)
        {
            if (newUsername.ToLowerInvariant ().StartsWith ("guest", StringComparison.Ordinal))
            {
                onResult (
                    ApiException.CreateLocalError (Localize.Get (
                        "You cannot use this name")),
                    0);
                return;
            }

            try
            {
                // The raw name string is the request body. The server's returned name, which may
                // differ from the requested one, is written to both username and displayName along
                // with the remaining change count.
                var result = await Client.ApiPostAsync<EditNameResult> ("/general/editName", newUsername);
                UserProfile.instance.username = result.newName;
                UserProfile.instance.displayName = result.newName;
                UserProfile.instance.nameChangesRemaining = result.nameChangesRemaining;
                UserProfile.instance.Save ();
                onResult (
                    null,
                    result.nameChangesRemaining);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                // On error the callback receives 0, which is a placeholder rather than the real
                // remaining count.
                onResult (
                    e,
                    0);
            }
        }

        /// <summary>
        /// Refreshes CurrentUtc from the server clock, but only after GetInitData has succeeded and
        /// while a client exists. Failures are logged as warnings and the old time is kept.
        /// </summary>
        protected override async void updateUtc ()
        {
            if (!gotInitData || Client == null)
                return;
            try
            {
                CurrentUtc = (await Client.ApiGetAsync<DateTime?> ("/general/utc")).Value;
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogWarning (e.Message);
            }
        }

        /// <summary>
        /// Sends the push token as the raw request body. Failures are only logged, and no caller is
        /// notified.
        /// </summary>
        protected override async void registerPushToken (string fcmToken)
        {
            try
            {
                await Client.ApiPostAsync<string> ("/general/registerFcmToken", fcmToken);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogWarning ("registerPushToken error:" + e.Message);
            }
        }

        /// <summary>
        /// The server's prize is added to the coin balance and saved, and the callback receives it
        /// narrowed to int. Example: a prize of 500 raises coins by 500 and reports 500.
        /// </summary>
        public override async void UseGiftCode (string code, Action<ApiException, int?> onResult)
        {
            try
            {
                var prize = await Client.ApiPostAsync<long?> ("/general/useGiftCode", code);
                UserProfile.instance.coins += prize.Value;
                UserProfile.instance.Save ();
                onResult (
                    null,
                    (int) prize);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// On success the profile is marked as having used a referral, the returned prize is added
        /// to the coins, and the profile is saved.
        /// </summary>
        public override async void UseReferralCode (string referralCode, Action<ApiException, bool> onResult)
        {
            try
            {
                var prize = await Client.ApiPostAsync<int?> ("/general/useReferralCode", referralCode);
                UserProfile.instance.usedReferral = true;
                UserProfile.instance.coins += prize.Value;
                UserProfile.instance.Save ();

                onResult (
                    null,
                    true);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    false);
            }
        }

        /// <summary>
        /// Sends the profile's current tutorialStep. The profile is saved only after the server
        /// accepts it; failures are only logged.
        /// </summary>
        public override async void UpdateTutorialStep ()
        {
            JObject request = new JObject () {
                { "step", UserProfile.instance.tutorialStep }
            };

            try
            {
                await Client.ApiPostAsync<JToken> ("general/updateTutorialStep",
                    request);
                UserProfile.instance.Save ();
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("Error in Updating Tutorial Step : " + e.Message);
            }
        }

        /// <summary>
        /// Returns at once if the die is already owned. Otherwise it asks the server to buy it and,
        /// on success, updates the local profile. A failed purchase is logged and shown in a
        /// dialog, and the Task still completes normally, so callers check ownership afterwards.
        /// </summary>
        public override async Task BuyDie (int id)
        {
            if (UserProfile.instance.ownedDice.Contains (id))
                return;

            try
            {
                await Client.ApiPostAsync<JToken> ("/general/buyItem", new JObject () {
                    { "type", JToken.FromObject (APIConnector.BuyableItem.BuyableItemType.Die) },
                    { "id", id }
                });

                // The price deducted comes from the local catalog entry for this id, not from the
                // server reply.
                var price = Catalog.instance.dice[id].price;
                UserProfile.instance.coins -= price;
                UserProfile.instance.ownedDice.Add (id);
                UserProfile.instance.Save ();

                AnalyticsHandler.BoughtDie (id, price);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("There was an error in buying Die : " + e.Message);

                Dialog.OpenDefault (e.Message);
            }
        }

        /// <summary>
        /// Selects the owned list, item type and catalog price that match the part type, then buys
        /// only when the id is not yet owned. Errors are shown in a dialog and the Task completes
        /// normally.
        /// </summary>
        public override async Task BuyPiecePart (PiecePartType type, int id)
        {
            List<int> lst = null;
            APIConnector.BuyableItem.BuyableItemType ttype =
                APIConnector.BuyableItem.BuyableItemType.Shape;
            int price = 0;

            switch (type)
            {
                case PiecePartType.Shape:
                    lst = UserProfile.instance.ownedShapes;
                    ttype = APIConnector.BuyableItem.BuyableItemType.Shape;
                    // The catalog price is read before the ownership check, so the catalog lookup
                    // for this id happens even when the part is already owned.
                    price = Catalog.instance.shapes[id].price;
                    break;
                case PiecePartType.Sigil:
                    lst = UserProfile.instance.ownedSigils;
                    ttype = APIConnector.BuyableItem.BuyableItemType.Sigil;
                    price = Catalog.instance.sigils[id].price;
                    break;
                case PiecePartType.Gem:
                    lst = UserProfile.instance.ownedGems;
                    ttype = APIConnector.BuyableItem.BuyableItemType.Gem;
                    price = Catalog.instance.gems[id].price;
                    break;
            }

            if (lst.Contains (id))
                return;

            try
            {
                await Client.ApiPostAsync<JToken> ("/general/buyItem", new JObject () {
                    { "type", JToken.FromObject (ttype) },
                    { "id", id }
                });
                // Ownership is recorded and coins deducted only after the server call returns
                // without an ApiException.
                lst.Add (id);
                UserProfile.instance.coins -= price;
                UserProfile.instance.Save ();

                AnalyticsHandler.BoughtPiecePart (type,
                    id,
                    price);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("There was an error in buying Die : " + e.Message);

                Dialog.OpenDefault (e.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as BuyDie for chat packages, using the chatPackages catalog for
        /// the price.
        /// </summary>
        public override async void BuyChatPackage (int id)
        {
            if (UserProfile.instance.ownedChatPackages.Contains (id))
                return;

            try
            {
                await Client.ApiPostAsync<JToken> ("/general/buyItem", new JObject () {
                    { "type", JToken.FromObject (APIConnector.BuyableItem.BuyableItemType.ChatPack) },
                    { "id", id }
                });

                var price = Catalog.instance.chatPackages[id].price;
                UserProfile.instance.coins -= price;
                UserProfile.instance.ownedChatPackages.Add (id);
                UserProfile.instance.Save ();

                AnalyticsHandler.BoughtDie (id, price);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("There was an error in buying Die : " + e.Message);

                Dialog.OpenDefault (e.Message);
            }
        }

        /// <summary>
        /// Asks the server to equip an item without reporting back. Because it is async void,
        /// callers continue at once and set local state before this request finishes. Failures are
        /// logged and shown in a dialog.
        /// </summary>
        private async void equipItem (APIConnector.BuyableItem.BuyableItemType type, int id)
        {
            try
            {
                await Client.ApiPostAsync<JToken> ("/general/equipItem", new JObject () {
                    { "type", JToken.FromObject (type) },
                    { "id", id }
                }, false);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("There was an error in buying Die : " + e.Message);

                Dialog.OpenDefault (e.Message);
            }
        }

        /// <summary>
        /// Runs the base logic first, then buys any missing shape, sigil or gem one after another.
        /// If any part is still not owned, for example because a purchase failed, nothing is
        /// equipped or saved.
        /// </summary>
        public override async Task CustomizePiece (int shape, int sigil, int gem)
        {
            await base.CustomizePiece (shape, sigil, gem);

            var prof = UserProfile.instance;
            if (!prof.ownedShapes.Contains (shape))
                await BuyPiecePart (PiecePartType.Shape, shape);
            if (!prof.ownedSigils.Contains (sigil))
                await BuyPiecePart (PiecePartType.Sigil, sigil);
            if (!prof.ownedGems.Contains (gem))
                await BuyPiecePart (PiecePartType.Gem, gem);
            // Example: the shape is owned but the sigil is not; the sigil purchase fails,
            // ownedSigils still lacks it, and the method returns here.
            if (!prof.ownedShapes.Contains (shape) || !prof.ownedSigils.Contains (sigil) || !prof.ownedGems.Contains (gem))
                return;

            // Only parts that differ from the currently equipped ones are sent to the server. The
            // local profile is then set to all three values right away, without awaiting those
            // requests.
            if (prof.shape != shape)
                equipItem (APIConnector.BuyableItem.BuyableItemType.Shape, shape);
            if (prof.sigil != sigil)
                equipItem (APIConnector.BuyableItem.BuyableItemType.Sigil, sigil);
            if (prof.gem != gem)
                equipItem (APIConnector.BuyableItem.BuyableItemType.Gem, gem);
            UserProfile.instance.shape = shape;
            UserProfile.instance.sigil = sigil;
            UserProfile.instance.gem = gem;

            UserProfile.instance.Save ();

            AnalyticsHandler.CustomizedPiece (shape,
                sigil,
                gem);
        }

        /// <summary>
        /// Buys the die first when it is not owned, then re-checks ownership so a failed purchase
        /// leaves the equipped die unchanged.
        /// </summary>
        public override async void EquipDie (int id)
        {
            if (!UserProfile.instance.ownedDice.Contains (id))
                await BuyDie (id);
            if (!UserProfile.instance.ownedDice.Contains (id))
                return;

            // The equip request is not awaited; the local die and save follow immediately.
            equipItem (APIConnector.BuyableItem.BuyableItemType.Die, id);

            UserProfile.instance.die = id;
            UserProfile.instance.Save ();

            AnalyticsHandler.EquippedDie (id);
        }

        /// <summary>
        /// The prize is read from the catalog using the wheel's current item index before the claim
        /// is sent. Example: an item index of 2 with catalog items [10, 20, 50] adds 50 coins once
        /// the server accepts.
        /// </summary>
        public override async void ClaimWheelOfFortune ()
        {
            int index = UserProfile.instance.wheelOfFortune.item;
            int prize = Catalog.instance.wheelOfFortune.items[index];
            try
            {
                JToken result = await Client.ApiPostAsync<JToken> ("/general/claimWheelOfFortune");
                UserProfile.instance.coins += prize;

                // Only the wheelOfFortune part of the profile returned by the server is copied
                // into the local profile.
                UserProfile newData = result["profile"].ToObject<UserProfile> ();
                UserProfile.instance.wheelOfFortune = newData.wheelOfFortune;

                UserProfile.instance.Save ();

                AnalyticsHandler.EarnedCoins (prize,
                    AnalyticsHandler.CoinEarnChannel.wheel_of_fortune);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("Error in Claiming Wheel of Fortune : " + e.Message);
            }
        }

        /// <summary>
        /// Claims each free package at most once on this client. BecomePro returns here without a
        /// request; ClaimProPrize grants that package's prize.
        /// </summary>
        public override async void ClaimFreePackage (Catalog.FreePackage pack)
        {
            if (pack == Catalog.FreePackage.BecomePro)
            {
                return;
            }

            // The if has no braces and covers the whole try and catch, and the else below pairs
            // with this if.
            if (!UserProfile.instance.IsFreePackageUsed (pack))
                try
                {
                    await Client.ApiPostAsync<JToken> ("/general/claimFreePackage", JToken.FromObject (pack));
                    UserProfile.instance.usedFreePackages.Add (pack);

                    var prize = Catalog.instance.GetFreePackagePrize (pack);
                    UserProfile.instance.coins += prize;

                    // Any package other than Twitter or Telegram is reported to analytics under
                    // the instagram channel.
                    var channel = AnalyticsHandler.CoinEarnChannel.instagram;
                    if (pack == Catalog.FreePackage.Twitter)
                        channel = AnalyticsHandler.CoinEarnChannel.twitter;
                    else if (pack == Catalog.FreePackage.Telegram)
                        channel = AnalyticsHandler.CoinEarnChannel.telegram;

                    AnalyticsHandler.EarnedCoins (prize,
                        channel);

                    UserProfile.instance.Save ();
                    Debug.Log ("successfully claim this free pack : " + pack);
                }
                catch (Exception e)
                {
                    Debug.Log ("There was an error claiming this free pack : " + pack + "\'\n" + e.Message);
                }
            else
            {
                Debug.LogWarning ("This package is already used: " + pack);
            }
        }

        /// <summary>
        /// Marks the pro prize as claimed and adds its catalog prize after server success. Save
        /// runs after the try either way, so a failed claim still saves the current profile.
        /// </summary>
        public override async Task ClaimProPrize ()
        {
            try
            {
                await Client.ApiPostAsync<JToken> ("/general/claimProPrize", "");
                UserProfile.instance.proPrizeState = ProPrizeState.Claimed;

                var prize = Catalog.instance.GetFreePackagePrize (Catalog.FreePackage.BecomePro);
                UserProfile.instance.coins += prize;
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                Debug.LogError ("Error in Claiming ProPrize : " + e.Message);
            }

            UserProfile.instance.Save ();
        }

        /// <summary>
        /// Runs in three stages: the store purchase via IAPHandler, a server request that credits
        /// the coins for the receipt token, then consuming the store item. A store error ends the
        /// flow with a local error and no server call.
        /// </summary>
        public override void BuyCoinPackage (string sku, Action<ApiException, int?> onResult)
        {
            IAPHandler.Instance.PurchaseItem (sku,
                new JObject { { "userId", UserProfile.instance.userId } },
                (IAPHandler.IAPError iapErr, IAPHandler.PurchaseResponse iapPurchase) =>
                {
                    if (iapErr != null)
                    {
                        onResult (
                            ApiException.CreateLocalError (iapErr?.ToString () ?? ""),
                            null);
                        return;
                    }

                    // The local function below performs the server stage for a successful store
                    // purchase.
                    ProcessPurchase (iapPurchase);
                });
            async void ProcessPurchase (IAPHandler.PurchaseResponse iapPurchase)
            {
                try
                {
                    // The server receives the sku, the purchase token, the store market and any
                    // purchase metadata, and replies with the number of coins it added.
                    var result = await Client.ApiPostAsync<BuyCoinPackageResponse> ("/general/buyCoinPackageRequest",
                        JToken.FromObject (new BuyCoinPackageRequest
                        {
                            sku = sku,
                            token = iapPurchase.token,
                            metaData = iapPurchase.meta != null ? JToken.FromObject (iapPurchase.meta) : null,
                            market = iapPurchase.market,
                        }));

                    // The balance is saved before the item is consumed. Consume errors are only
                    // logged, and the callback still reports the added coins.
                    UserProfile.instance.coins += result.addedCoin;
                    UserProfile.instance.Save ();
                    if (result.addedCoin > 0)
                        AnalyticsHandler.EarnedCoins (result.addedCoin,
                            AnalyticsHandler.CoinEarnChannel.in_app_purchase);

                    IAPHandler.Instance.ConsumeItem (sku, iapPurchase,
                        consumeErr => Debug.LogWarning (consumeErr?.ToString () ?? ""));

                    onResult (
                        null,
                        result.addedCoin);
                }
                catch (ApiException e)
                {
                    onResult (
                        e,
                        null);
                }
            }
        }

        /// <summary>
        /// Uses the same store, server and consume sequence as BuyCoinPackage, but the server reply
        /// can also grant items and updates the list of bought special packages.
        /// </summary>
        public void buySpecialPackage (SpecialPackage pack,
            Action<ApiException, BuySpecialPackageResponse> onResult)
        {
            IAPHandler.Instance.PurchaseItem (pack.targetSku,
                new JObject { { "userId", UserProfile.instance.userId } },
                (IAPHandler.IAPError iapErr, IAPHandler.PurchaseResponse iapPurchase) =>
                {
                    if (iapErr != null)
                    {
                        onResult (
                            ApiException.CreateLocalError (iapErr?.ToString () ?? ""),
                            null);
                        return;
                    }

                    ProcessPurchase (iapPurchase);
                });

            async void ProcessPurchase (IAPHandler.PurchaseResponse iapPurchase)
            {
                try
                {
                    var result = await Client.ApiPostAsync<BuySpecialPackageResponse> ("/general/specialBuyRequest",
                        JToken.FromObject (new BuySpecialPackageRequest ()
                        {
                            packId = pack.id,
                            sku = pack.targetSku,
                            token = iapPurchase.token,
                            metaData = iapPurchase.meta != null ? JToken.FromObject (iapPurchase.meta) : null,
                            market = iapPurchase.market
                        }));

                    UserProfile.instance.coins += result.addedCoin;
                    UserProfile.instance.Save ();

                    if (result.addedCoin > 0)
                        AnalyticsHandler.EarnedCoins (result.addedCoin,
                            AnalyticsHandler.CoinEarnChannel.in_app_purchase);

                    IAPHandler.Instance.ConsumeItem (pack.targetSku, iapPurchase,
                        consumeErr => Debug.LogWarning (consumeErr?.ToString () ?? ""));

                    UserProfile.instance.bought_special_packages = result.bought_special_packages;

                    // Each granted item is added to the owned list that matches its type; item
                    // types not checked here are ignored.
                    foreach (var item in result.addedItems)
                    {
                        if (item.type == APIConnector.BuyableItem.BuyableItemType.ChatPack)
                            UserProfile.instance.ownedChatPackages.Add (item.id);
                        if (item.type == APIConnector.BuyableItem.BuyableItemType.Die)
                            UserProfile.instance.ownedDice.Add (item.id);
                        if (item.type == APIConnector.BuyableItem.BuyableItemType.Gem)
                            UserProfile.instance.ownedGems.Add (item.id);
                        if (item.type == APIConnector.BuyableItem.BuyableItemType.Shape)
                            UserProfile.instance.ownedShapes.Add (item.id);
                        if (item.type == APIConnector.BuyableItem.BuyableItemType.Sigil)
                            UserProfile.instance.ownedSigils.Add (item.id);
                    }

                    onResult (
                        null,
                        result);
                }
                catch (ApiException e)
                {
                    onResult (
                        e,
                        null);
                }
            }
        }

        /// <summary>
        /// Buys a premium wheel spin through the store using the catalog's sku. The server's
        /// "index" value is returned to the caller; this method does not change coins.
        /// </summary>
        public override void BuyPremiumWheelOfFortune (Action<ApiException, int> onResult)
        {
            string sku = Catalog.instance.premiumWheelOfFortune.sku;
            IAPHandler.Instance.PurchaseItem (sku,
                new JObject { { "userId", UserProfile.instance.userId } },
                (IAPHandler.IAPError iapErr, IAPHandler.PurchaseResponse iapPurchase) =>
                {
                    if (iapErr != null)
                    {
                        onResult (
                            ApiException.CreateLocalError (iapErr?.ToString () ?? ""),
                            0);
                        return;
                    }

                    ProcessPurchase (iapPurchase);
                });

            async void ProcessPurchase (IAPHandler.PurchaseResponse iapPurchase)
            {
                try
                {
                    JObject body = new JObject {
                        { "sku", sku },
                        { "token", iapPurchase.token },
                        { "metaData", iapPurchase.meta },
                        { "market", iapPurchase.market },
                    };
                    var result = await Client.ApiPostAsync<JObject> ("/general/buyPremiumWOF", body);

                    // The index comes from the server reply. The store item is consumed after it
                    // is read and before the callback.
                    int index = 0;
                    index = (int) result["index"];

                    IAPHandler.Instance.ConsumeItem (sku, iapPurchase,
                        consumeErr => Debug.LogWarning (consumeErr?.ToString () ?? ""));

                    onResult (
                        null,
                        index);
                }
                catch (ApiException e)
                {
                    onResult (
                        e,
                        0);
                }
            }
        }

        /// <summary>
        /// Plays a rewarded video, then claims its prize from the server only when playback reports
        /// success. A player error is passed on unchanged.
        /// </summary>
        public override void WatchVideo (Action<ApiException, bool> onResult)
        {
            VideoAdWrapper.PlayVideo (async (err, provider, success) =>
            {
                if (err != null)
                {
                    onResult (
                        err,
                        false);
                    return;
                }

                if (success)
                {
                    try
                    {
                        var prize =
                            await Client.ApiPostAsync<int?> ("/general/claimVideoAdPrize",
                                new JObject { { "provider", provider.ToString () } });
                        // Coins grow by the amount the server returns, and the watched-video
                        // counter increases by one before saving.
                        UserProfile.instance.coins += prize.Value;
                        UserProfile.instance.videoAdCounter++;
                        UserProfile.instance.Save ();

                        AnalyticsHandler.EarnedCoins (Catalog.instance.videoAdPrize,
                            AnalyticsHandler.CoinEarnChannel.video_ad);

                        // The callback fires before WatchedVideoAd analytics are recorded.
                        onResult (
                            null,
                            success);

                        AnalyticsHandler.WatchedVideoAd (provider.ToString ());
                    }
                    catch (ApiException e)
                    {
                        onResult (
                            e,
                            false);
                    }
                }
                else
                {
                    // An unsuccessful playback without an error reaches the callback as a null
                    // error and false.
                    onResult (
                        err,
                        success);
                }
            });
        }

        /// <summary>
        /// Fetches news and marks each item read when its createdAt is at or before the stored
        /// last-read time. Example: with a last-read time of 10:00, items at 09:59 and 10:00 are
        /// read, and one at 10:01 is unread.
        /// </summary>
        public override async void GetNews (Action<ApiException, List<News>> onResult)
        {
            DateTime lastRead = Config.GetPref<DateTime> ("DradaFen.News.Last");

            try
            {
                List<News> result = await Client.Notices.GetNewsAsync ();

                foreach (var item in result)
                {
                    item.isRead = lastRead >= item.createdAt;
                }

                onResult (
                    null,
                    result);
            }
            catch (ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Stores the last-read time that GetNews compares against.
        /// </summary>
        public override void SetNewsRead (DateTime last)
        {
            Config.SetPref ("DradaFen.News.Last", last);
        }

        /// <summary>
        /// Remote settings live in prefs rather than a field. Each get reads the stored JObject,
        /// defaulting to an empty object, and each set writes it back.
        /// </summary>
        private JObject remoteSettings
        {
            get { return Config.GetPref ("DradaFen.RemoteSettings", new JObject ()); }
            set
            {
                Config.SetPref ("DradaFen.RemoteSettings", value);
            }
        }

        /// <summary>
        /// Prevents overlapping fetches from initClient, OnMenuLoaded and the retry timer.
        /// </summary>
        private bool refreshingRemoteSettings;

        /// <summary>
        /// Fetches remote settings and stores them in prefs. On failure the flag is cleared first
        /// and the fetch is retried after 30 seconds by a coroutine on this component, repeating
        /// until a fetch succeeds.
        /// </summary>
        private async void refreshRemoteSettings ()
        {
            if (refreshingRemoteSettings)
            {
                return;
            }
            refreshingRemoteSettings = true;

            try
            {
                remoteSettings = await Client.ApiPostAsync<JObject> ("/general/getRemoteSettings", "");
                refreshingRemoteSettings = false;
            }
            catch (ApiException e)
            {
                refreshingRemoteSettings = false;
                Debug.LogWarningFormat ("Problem in fetching remote settings, retrying in 30 seconds: {0}", e);
                StartCoroutine (
                    Utils.DoDelayed (30f,
                    () => refreshRemoteSettings ()));
            }
        }

        /// <summary>
        /// Looks up a key in the stored settings and returns defaultValue when the settings are
        /// null or the key is absent.
        /// </summary>
        public override JToken GetRemoteSettings (string key, JToken defaultValue = null)
        {
            if (remoteSettings == null)
                return defaultValue;
            return remoteSettings[key] ?? defaultValue;
        }

        /// <summary>
        /// Sets ForcedServerMessage to the first popup message with text in the current language,
        /// or null when none has text or the request fails.
        /// </summary>
        public override async void CheckForcedServerMessage (Action<ApiException> onResult)
        {
            try
            {
                var popups = await Client.Notices.GetPopUpsAsync ();
                ForcedServerMessage = popups.Select (x => x.GetMessage (Localize.CurrentLanguage.ToString ()))
                    .FirstOrDefault (x => !string.IsNullOrEmpty (x));
                onResult (null);
            }
            catch (ApiException e)
            {
                ForcedServerMessage = null;
                onResult (e);
            }
        }

        /// <summary>
        /// Each menu load refreshes remote settings after the base handling.
        /// </summary>
        public override void OnMenuLoaded ()
        {
            base.OnMenuLoaded ();
            refreshRemoteSettings ();
        }

        /// <summary>
        /// Server inbox messages are fetched once and kept in inboxMessages; later calls reuse
        /// them, and nothing in this class clears that cache. The returned list always starts with
        /// the local messages followed by the server ones.
        /// </summary>
        public override async void GetInboxMessages (Action<ApiException, List<InboxMessage>> onResult)
        {
            if (inboxMessages == null)
            {
                try
                {
                    var result = await Client.ApiPostAsync<List<InboxMessage>> ("/general/getInboxMessages",
                        new JObject ());

                    // A null reply reports ApiException.UnknownError and leaves the cache empty,
                    // so the next call fetches again.
                    if (result == null)
                    {
                        onResult (
                            ApiException.UnknownError,
                            null);
                        return;
                    }

                    inboxMessages = result;

                    // A new list is built each time, so callers can modify the result without
                    // touching either stored list.
                    List<InboxMessage> final = new (localInboxMessages);
                    final.AddRange (inboxMessages);

                    onResult (
                        null,
                        final);
                }
                catch (ApiException e)
                {
                    onResult (
                        e,
                        null);
                }
            }
            else
            {
                List<InboxMessage> final = new (localInboxMessages);
                final.AddRange (inboxMessages);
                onResult (
                    null,
                    final);
            }

        }

        /// <summary>
        /// Checks only local messages, not the ones fetched from the server.
        /// </summary>
        public override bool HasLocalInboxMessage (string id)
        {
            return localInboxMessages.Any (x => x.id == id);
        }

        /// <summary>
        /// Local messages are added by AddLocalInboxMessage and are merged ahead of server messages
        /// in GetInboxMessages.
        /// </summary>
        List<InboxMessage> localInboxMessages = new ();
        private List<InboxMessage> inboxMessages;
        /// <summary>
        /// Set by RequestMatch to the tracker id from the server, and set to an empty string when
        /// that request fails. LeaveMatchMaking puts it in the cancel path.
        /// </summary>
        private string currentTrackerId;

        /// <summary>
        /// Adding a local message raises OnInboxMessagesChanged so listeners can reload the inbox.
        /// </summary>
        public override void AddLocalInboxMessage (InboxMessage message)
        {
            localInboxMessages.Add (message);
            OnInboxMessagesChanged?.Invoke ();
        }

        /// <summary>
        /// Removes every local message with this id; server messages are not affected.
        /// </summary>
        public override void RemoveLocalInboxMessage (string id)
        {
            localInboxMessages.RemoveAll (x => x.id == id);
        }

        /// <summary>
        /// Requests a leaderboard by name and passes the reply through unchanged.
        /// </summary>
        public override async void GetLeaderboard (string id, Action<ApiException, MencherzLeaderboard> onResult)
        {
            try
            {
                var result = await Client.ApiPostAsync<MencherzLeaderboard> ("/leaderboard/getLeaderboard",
                    JToken.FromObject (new LeaderBoardRequest () { name = id }));
                onResult (
                    null,
                    result);
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                onResult (
                    e,
                    null);
            }
        }

        /// <summary>
        /// Reset by each RequestMatch and set when a participant update arrives. If an update
        /// arrives before the HTTP reply, the reply's initial onUpdate is skipped so it does not
        /// overwrite newer participants.
        /// </summary>
        private static bool tracker_updated = false;

        /// <summary>
        /// Starts matchmaking for a match, and optionally an event, by subscribing a push handler
        /// and then posting the request. The server's reply gives the tracker and initial
        /// participants; push messages later deliver participant updates, the final NetworkMatch,
        /// or an abort.
        /// </summary>
        public override async void RequestMatch (EventGame eventGame, Match match,
            Action<ApiException, NetworkMatch> onResult,
            Action<int, List<GamePlayUserProfile>> onUpdate)
        {
            NetworkMatch nmatch = new NetworkMatch ();
            nmatch.connectionMode = NetworkMatch.ConnectionMode.GCS_Room;
            nmatch.match = match;

            tracker_updated = false;

            EvvodexUnity.Models.MencherzMatchMakingTracker tracker = new ();

            try
            {
                // the handler of an earlier request is replaced
                Client.EventPush.OnEventReceived -= requestHandler;
                // A new lambda is created per call, capturing this call's nmatch, tracker and
                // callbacks.
                requestHandler = m => HandleMatchRequestEvent(m);

                //register listener
                if (Client.EventPush.OnEventReceived.GetInvocationList ().All (x => !x.Equals (requestHandler)))
                {
                    // The handler is subscribed before the HTTP request is sent, so result events
                    // that arrive before the reply still reach it.
                    Client.EventPush.OnEventReceived += requestHandler;
                }

                // eventId is null when no event game is given.
                var result = await Client.ApiPostAsync<EvvodexUnity.Models.MencherzMatchMakingTracker> (
                    "/matchmaking/request",
                    JToken.FromObject (new RequestMatch () { matchId = match.id, eventId = eventGame?.id }));
                // The handler captures the tracker variable itself, so later participant updates
                // compute time left from the server's expiry assigned here.
                tracker = result;
                currentTrackerId = tracker.id;

                //request was successful and we are waiting for more participants
                if (!tracker_updated)
                {
                    // Time left is the expiry minus the current server time in whole seconds.
                    // Example: expiry 12:00:30 with CurrentUtc 12:00:00 gives 30.
                    onUpdate?.Invoke (
                        (int) (tracker.expiry - CurrentUtc).TotalSeconds,
                        tracker.participants.Select (s => s.metaData).ToList ());
                }
            }
            catch (EvvodexUnity.Models.ApiException e)
            {
                // On a failed request the tracker id is cleared, so a later LeaveMatchMaking sends
                // an empty id.
                currentTrackerId = "";
                onResult (
                    e,
                    null);
            }

            // Handles Match Request Event
            async void HandleMatchRequestEvent (string m)
            {
                // Handles three push types for this request: the final match result, participant
                // updates and abort. Other types are ignored, and exceptions are logged instead of
                // propagating.
                try
                {
                    // Message Deserialization
                    NextGcsCore.Common.DirectMessage msg = JsonConvert.DeserializeObject<NextGcsCore.Common.DirectMessage> (m);

                    // If message type is RequestMatchResult
                    if (msg.type == "RequestMatchResult")
                    {
                        // Deserialize message body to NetworkMatch object
                        nmatch = JsonConvert.DeserializeObject<NetworkMatch> (msg.body.ToString ());

                        // Unregister the event handler if it's registered
                        if (Client.EventPush.OnEventReceived.GetInvocationList ()
                            .Any (x => x.Equals (requestHandler)))
                        {
                            // The handler unsubscribes itself on a result. onUpdate then gets 0
                            // seconds and the final participants before onResult delivers the
                            // match.
                            Client.EventPush.OnEventReceived -= requestHandler;
                        }

                        // Invoke onUpdate with 0 and participant profiles
                        onUpdate?.Invoke (0, nmatch.participants);
                        // Invoke onResult with null exception and network match
                        onResult (null, nmatch);
                    }

                    // If message type is RequestMatchUpdateParticipants
                    if (msg.type == "RequestMatchUpdateParticipants")
                    {
                        // Set tracker updated to true
                        tracker_updated = true;

                        // Deserialize message body to participant profiles
                        var participants = JsonConvert.DeserializeObject<List<GamePlayUserProfile>> (msg.body.ToString ());

                        // Log debug message
                        Debug.Log ("#$#$# Tracker Participant Update : \n" + msg.body);

                        // Invoke onUpdate with expiry and participants
                        onUpdate?.Invoke ((int) (tracker.expiry - CurrentUtc).TotalSeconds, participants);
                    }

                    // If message type is RequestMatchAbort
                    if (msg.type == "RequestMatchAbort")
                    {
                        // Unregister the event handler if it's registered
                        if (Client.EventPush.OnEventReceived.GetInvocationList ()
                            .Any (x => x.Equals (requestHandler)))
                        {
                            // An abort also unsubscribes the handler and reports a localized "No
                            // match found" error.
                            Client.EventPush.OnEventReceived -= requestHandler;
                        }

                        // Invoke onResult with API exception and null network match
                        onResult (new ApiException ("error", Localize.Get ("No match found")), null);
                    }
                }
                catch (Exception e)
                {
                    Debug.Log ("Prevented Exception on request match event handler : \n" + e.Message);
                }
            }
        }

        // Variable to hold the request handler
        private Action<string> requestHandler;


        public override void RequestEventMatch (int eventId, Action<ApiException, NetworkMatch> onResult,
            Action<int, List<GamePlayUserProfile>> onUpdate)
        {
        }

        /// <summary>
        /// Does not contact the server; it returns the address already stored in the NetworkMatch.
        /// </summary>
        public override async void JoinMatch (NetworkMatch nmatch, Action<ApiException, string> onResult)
        {
            onResult (
                null,
                nmatch.address);
        }

        /// <summary>
        /// Cancels matchmaking for the tracker saved by RequestMatch and passes the server's
        /// boolean reply to the optional callback.
        /// </summary>
        public override async void LeaveMatchMaking (Action<ApiException, bool> onResult)
        {
            try
            {
                var res = await Client.ApiPostAsync<bool> ($"/matchmaking/cancelMatchmaking/{currentTrackerId}");
                onResult?.Invoke (null, res);
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (ex, false);
            }
        }

        
        /// <summary>
        /// The friend list is fetched once. When it is already non-null the callback gets success
        /// without a request, so new server-side changes are not picked up here.
        /// </summary>
        public override async void GetFriends (Action<ApiException, bool> onResult)
        {
            if (UserProfile.instance.friends != null)
            {
                onResult (null, true);
                return;
            }

            try
            {
                var res = await Client.ApiPostAsync<List<BasicUserProfile>> ("/friendList/getFriends", "");
                UserProfile.instance.friends = res;
                UserProfile.instance.Save ();
                onResult (null, true);
            }
            catch (ApiException ex)
            {
                onResult (ex, false);
            }
        }

        /// <summary>
        /// Returns without calling onResult when no friend list is loaded. Otherwise it replaces
        /// the passed dictionary with one that starts every friend as offline, overlays the
        /// server's online flags and fills in any friend still missing.
        /// </summary>
        protected override async void refreshFriendsOnlineStatus (Dictionary<string, bool> onlineStats,
            Action<ApiException, Dictionary<string, bool>> onResult)
        {
            if (UserProfile.instance.friends == null)
                return;

            try
            {
                // Example: friends A and B with a server reply of {A: true} produce {A: true, B:
                // false}.
                onlineStats = UserProfile.instance.friends.ToDictionary (s => s.userId, s => false);

                var onlines = await Client.ApiPostAsync<Dictionary<string, bool>> ("/friendList/checkFriendsOnline", 0);

                foreach (var i in onlines)
                    Utils.UpdateValue (onlineStats,
                        i.Key,
                        i.Value);

                foreach (var friend in UserProfile.instance.friends)
                {
                    if (!onlineStats.ContainsKey (friend.userId))
                    {
                        onlineStats.Add (friend.userId, false);
                    }
                }

                onResult (null, onlineStats);
            }
            catch (ApiException ex)
            {
                onResult (ex, null);
            }
        }

        /// <summary>
        /// Sends the keyword with page and page size and returns the matching users.
        /// </summary>
        public override async void SearchUsers (string keyword, int page, int pageSize,
            Action<ApiException, List<BasicUserProfile>> onResult)
        {
            try
            {
                JObject request = new () {
                    { "keyword", keyword }, { "page", page }, { "pageSize", pageSize }
                };
                var res =
                    await Client.ApiPostAsync<List<BasicUserProfile>> ("/friendList/searchUsers", request);
                onResult (
                    null,
                    res);
            }
            catch (ApiException ex)
            {
                onResult (
                    ex,
                    null);
            }
        }

        /// <summary>
        /// The user is added to the local friend list and saved only after the server accepts the
        /// change.
        /// </summary>
        public override async void AddFriend (BasicUserProfile user, Action<ApiException, bool> onResult)
        {
            try
            {
                await Client.ApiPostAsync<string> ("/friendList/editFriends", new JObject () {
                    { "add", true }, { "friendId", user.userId }
                });
                UserProfile.instance.friends.Add (user);
                UserProfile.instance.Save ();
                onResult (null, true);
            }
            catch (ApiException ex)
            {
                onResult (ex, false);
            }
        }

        /// <summary>
        /// Removes every local entry with this userId after the server accepts the removal.
        /// </summary>
        public override async void RemoveFriend (string userId, Action<ApiException, bool> onResult)
        {
            try
            {
                await Client.ApiPostAsync<string> ("/friendList/editFriends", new JObject () {
                    { "add", false }, { "friendId", userId }
                });
                UserProfile.instance.friends.RemoveAll (x => x.userId == userId);
                UserProfile.instance.Save ();
                onResult (null, true);
            }
            catch (ApiException ex)
            {
                onResult (ex, false);
            }
        }

        /// <summary>
        /// The callback reports true only when the server replies "OK". An ApiException reports
        /// false.
        /// </summary>
        public async void CancelMatchInvitation (string invitationId, Action<ApiException, bool> onResult)
        {
            try
            {
                JObject request = new () { { "invitationId", invitationId } };

                var res = await Client.ApiPostAsync<string> ("/FriendlyMatch/cancelFriendlyMatch", request);
                if (res == "OK")
                {
                    onResult?.Invoke (null, true);
                }
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (ex, false);
            }
        }

        /// <summary>
        /// Sends the accept or decline choice. The callback reports true only on an "OK" reply.
        /// </summary>
        public async void RespondMatchInvitation (string invitationId, bool accept,
            Action<ApiException, bool> onResult)
        {
            try
            {
                JObject request = new () {
                    { "invitationId", invitationId }, { "accept", accept }
                };

                var res = await Client.ApiPostAsync<string> ("/FriendlyMatch/respondFriendlyMatch", request);
                if (res == "OK")
                    onResult?.Invoke (null, true);
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (ex, false);
            }
        }

        /// <summary>
        /// The callback reports true only on an "OK" reply; an ApiException reports false.
        /// </summary>
        public async void FinalizeMatchInvitation (string invitationId, Action<ApiException, bool> onResult)
        {
            try
            {
                JObject request = new () { { "invitationId", invitationId } };

                var res = await Client.ApiPostAsync<string> ("/FriendlyMatch/finalizeInvitation", request);
                if (res == "OK")
                    onResult?.Invoke (null, true);
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (ex, false);
            }
        }

        /// <summary>
        /// Builds a participant array indexed by teamIndex, sized by the highest teamIndex plus
        /// one, and skips null users. Slot 0 is always set to the current user. Example: users at
        /// teamIndex 1 and 3 give [me, user1, null, user3].
        /// </summary>
        public override async void RequestFriendlyMatch (List<GamePlayUserProfile> users,
            Action<ApiException, MatchInvitation> onResult)
        {
            JObject request = new () {
                { "matchId", JToken.FromObject (MatchId.friendly) }
            };
            string[] participants = new string[users.Max (x => x == null ? 0 : x.teamIndex) + 1];
            foreach (var user in users)
            {
                if (user != null)
                {
                    participants[user.teamIndex] = user.userId;
                }
            }

            participants[0] = UserProfile.instance.userId;
            request.Add ("participants", JToken.FromObject (participants));
            try
            {
                var res = await Client.ApiPostAsync<MatchInvitation> (
                    "/FriendlyMatch/requestFriendlyMatch",
                    request);

                // A null reply calls the callback with two nulls, so no error and no invitation.
                if (res == null)
                {
                    onResult (null, null);
                    return;
                }

                // A successful invitation is registered in InvitationManager under its id, so
                // GetInvitations can later find and update it.
                var ginv = GCSMatchInvitation.CreateFromBase (res);
                InvitationManager.InvitationMap.Add (res.invitationId, ginv);

                onResult?.Invoke (null, res);
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (ex, null);
            }
        }

        /// <summary>
        /// Syncs the local invitation map with the server list. Known invitations receive
        /// participant status changes, unknown ones are created and initialized, and local ones
        /// missing from the server are removed and cancelled. The callback gets every remaining
        /// invitation not sent by the current profile.
        /// </summary>
        public override async void GetInvitations (
            Action<ApiException, List<MatchInvitation>> onResult)
        {
            IEnumerable<MatchInvitation> response = null;
            try
            {
                response = await Client.ApiPostAsync<IEnumerable<MatchInvitation>> (
                    "/FriendlyMatch/getMatchInvitations",
                    "");

                // A null reply is treated as an empty list and leaves the local map unchanged.
                if (response == null)
                {
                    onResult?.Invoke (null, new List<MatchInvitation> ());
                    return;
                }

                var invsSet = new HashSet<string> (response.Select (x => x.invitationId));

                foreach (var inv in response)
                {
                    if (InvitationManager.InvitationMap.ContainsKey (inv.invitationId))
                    {
                        var gInv = InvitationManager.InvitationMap[inv.invitationId];
                        foreach (var status in gInv.participantsStatus)
                        {
                            // Only transitions away from Pending are forwarded, so a participant's
                            // answer is handled once even when this method runs repeatedly.
                            if (status.Value == MatchInvitation.Status.Pending && inv.participantsStatus[status.Key] != MatchInvitation.Status.Pending)
                            {
                                gInv._handleParticipantResponse (status.Key, inv.participantsStatus[status.Key]);
                            }
                        }
                    }
                    else
                    {
                        var gInv = GCSMatchInvitation.CreateFromBase (inv);
                        gInv.Init ();
                        InvitationManager.InvitationMap.Add (gInv.invitationId, gInv);
                    }

                }
                // The invitations to remove are copied into an array first, so the dictionary is
                // not modified while it is being enumerated.
                var matchesToRemove = new GCSMatchInvitation[InvitationManager.InvitationMap.Values.Where (x => !invsSet.Contains (x.invitationId)).Count ()];
                InvitationManager.InvitationMap.Values.Where (x => !invsSet.Contains (x.invitationId)).ToList ()
                    .CopyTo (matchesToRemove);

                foreach (var invite in matchesToRemove)
                {
                    InvitationManager.InvitationMap.Remove (invite.invitationId);
                    invite._handleCancel ();
                }

                onResult?.Invoke (
                    null,
                    InvitationManager.InvitationMap.Values.Where (x => !x.sender.isCurrentProfile ()).ToList<MatchInvitation> ());
            }
            catch (ApiException ex)
            {
                onResult?.Invoke (
                    ex,
                    null);
            }
        }

        /// <summary>
        /// Sends the report with the reporter, reported user, room and time. The server's boolean
        /// reply is not inspected; finishing without an ApiException counts as success.
        /// </summary>
        public override async Task ReportPlayer (string userId, string reportedUserId, string roomId, DateTime reportOn,
            Action<ApiException, bool> onResult)
        {
            try
            {
                Dictionary<object, object> data = new () { { "userId", userId }, { "reportedUserId", reportedUserId }, { "roomId", roomId },
                { "reportOn", reportOn } };

                await Client.ApiPostAsync<bool?> ("/general/chat-report/",
                    JToken.FromObject (data));
                onResult?.Invoke (null, true);
            }
            catch (ApiException e)
            {
                onResult?.Invoke (e, false);
            }
        }

        public override void ForceClose ()
        {
        }

        /// <summary>
        /// Runs the base cleanup first, then disposes the shared client if one still exists.
        /// </summary>
        protected override void OnDestroy ()
        {
            base.OnDestroy ();

            if (Client != null)
                Client.Dispose ();
        }
    }
}
