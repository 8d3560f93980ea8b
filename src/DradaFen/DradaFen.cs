/*
 * Connects the game to its server through one GCS websocket Client that GetInitData creates and
 * connects on first use. Account operations go through IgcAuthentication, while profile, shop,
 * inbox, news, leaderboard, friends and matchmaking requests are sent as named RPCs on that
 * client. Many purchases and claims change the cached UserProfile and save it at once, then queue
 * the server call as a background task that processBackgroundTask runs later through
 * sendRpcCoroutine. Server pushes arrive as direct messages and are routed by type to matchmaking
 * handlers keyed by track id, to the inbox cache, to the profile, or to the tracked friendly-match
 * invitations. Logout clears these caches and disposes the client, so the next GetInitData builds
 * a fresh one; the other RPC methods expect a client to exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using APIConnector;
using GCS.Client;
using GCS.Common;
using GCS.PrivelixGameCenter;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DradaFen
{
    /// <summary>
    /// Holds one Client per login session; the fields below are session caches that Logout resets.
    /// </summary>
    public class DradaFen : ApiConnector
    {
        /// <summary>
        /// Created only by initClient, which GetInitData calls while this is null; Logout sets it
        /// back to null so the next GetInitData reconnects with the credentials cached at that
        /// point.
        /// </summary>
        private Client client;
        /// <summary>
        /// Guards refreshRemoteSettings so that overlapping calls from initClient and OnMenuLoaded
        /// send one getRemoteSettings request at a time; both reply paths clear it.
        /// </summary>
        private bool refreshingRemoteSettings = false;
        /// <summary>
        /// Server inbox cache; null means not fetched this session, so GetInboxMessages requests
        /// it, and pushed inboxMessage events are not stored until it is loaded.
        /// </summary>
        private List<InboxMessage> inboxMessages = null;
        /// <summary>
        /// Client-side messages added through AddLocalInboxMessage; they are listed before server
        /// messages and are never sent to the server.
        /// </summary>
        private List<InboxMessage> localInboxMessages = new List<InboxMessage>();

        /// <summary>
        /// Matchmaking progress handlers keyed by the track id that RequestMatch generates; a
        /// matchmakingUpdate push whose trackId has no entry is dropped.
        /// </summary>
        private Dictionary<string, Action<JToken>> registeredCallbacks = new Dictionary<string,Action<JToken>>();
        /// <summary>
        /// Friendly-match invitations this client follows, keyed by invitation id;
        /// RequestFriendlyMatch and GetInvitations add entries, and declines, cancels, finishes or
        /// absence from the server list remove them.
        /// </summary>
        private Dictionary<string, GCSMatchInvitation> invitationMap = new Dictionary<string, GCSMatchInvitation>();

        public override void SignUp(Action<Error, bool> onResult)
        {
            IgcAuthentication.SignUp(
                (err, pass) =>
                {
                    // Success is reported purely as the absence of an error; the second value from
                    // IgcAuthentication.SignUp is not passed on.
                    onResult(err, err == null);
                }
            );
        }

        public override bool isLoggedIn
        {
            get { return IgcAuthentication.IsLoggedIn; }
        }

        public override bool IsEmailVerificationRequired()
        {
            // This connector always asks callers to verify email addresses.
            return true;
        }

        public override void EditEmail(string email, Action<Error, IgcAuthentication.LinkEmailResponse> onResult)
        {
            // A malformed address is rejected locally with a localized error and a null response,
            // without any request.
            if (!IsEmailValid(email))
            {
                onResult(Error.CreateLocalError(Localize.Get("Invalid Email")), null);
                return;
            }
            IgcAuthentication.LinkEmail(
                email, true,
                (err, result) =>
                {
                    // Only the pending address is stored here; it becomes the profile's email only
                    // after VerifyEmail succeeds with the token sent to it.
                    if (err == null)
                    {
                        UserProfile.instance.igcProfile.pendingEmail = email;
                        UserProfile.instance.Save();
                    }
                    onResult(err, result);
                }
            );
        }

        public override void Login(string userId, string password, Action<Error, bool> onResult)
        {
            IgcAuthentication.GetLoginToken(
                userId, password,
                (err, loginToken) =>
                {
                    // Success means a non-empty login token came back; initClient later builds the
                    // client from IgcAuthentication.cachedUserId and cachedLoginToken.
                    onResult(err, !string.IsNullOrEmpty(loginToken));
                }
            );
        }

        public override void LoginWithTempPassword(string userId, string password, Action<Error, bool> onResult)
        {
            // A temporary password goes through the same token request as a normal login.
            Login(userId, password, onResult);
        }

        public override void LinkTelegram(Action<Error, bool> onResult)
        {
            IgcAuthentication.LinkTelegram(
                (err, result) =>
                {
                    // The profile changes only when the call had no error and reported true; a
                    // linked Telegram account also clears the guest flag, and updatedAt takes the
                    // server-synced CurrentUtc.
                    if (err == null && result)
                    {
                        UserProfile.instance.igcProfile.telegramLinked = result;
                        UserProfile.instance.igcProfile.guest = false;
                        UserProfile.instance.igcProfile.updatedAt = CurrentUtc;
                        UserProfile.instance.Save();
                    }
                    onResult(err, result);
                }
            );
        }

        public override void VerifyEmail(string verificationToken, Action<Error, bool> onResult)
        {
            IgcAuthentication.VerifyEmail(
                verificationToken,
                (err, result) =>
                {
                    if (err == null && result)
                    {
                        // Completes the EditEmail flow: the address EditEmail stored as
                        // pendingEmail is promoted to email and then cleared, and the profile
                        // stops being a guest.
                        UserProfile.instance.igcProfile.email = UserProfile.instance.igcProfile.pendingEmail;
                        UserProfile.instance.igcProfile.pendingEmail = null;
                        UserProfile.instance.igcProfile.guest = false;
                        UserProfile.instance.igcProfile.updatedAt = CurrentUtc;
                        UserProfile.instance.Save();
                    }
                    onResult(err, result);
                }
            );
        }

        public override void CheckRecovery(string userId, string email, string telegramUsername, Action<Error, List<IgcAuthentication.RecoveryUser>> onResult)
        {
            IgcAuthentication.CheckRecovery(userId, email, telegramUsername, onResult);
        }

        public override void RequestRecovery(IgcAuthentication.RecoveryMethod method, IgcAuthentication.RecoveryUser user, Action<Error, IgcAuthentication.RecoveryResponse> onResult)
        {
            // Only the user's id is forwarded; the rest of the RecoveryUser returned by
            // CheckRecovery is not sent.
            IgcAuthentication.RequestRecovery(user.userId, method, onResult);
        }

        public override bool IsSsoSupported(IgcAuthentication.RecoveryMethod method)
        {
            return IgcAuthentication.IsSsoSupported(method);
        }

        public override void RequestSsoRecovery(IgcAuthentication.RecoveryMethod method, Action<Error, IgcAuthentication.RecoveryResponse> onResult)
        {
            IgcAuthentication.RequestSsoRecovery(method, onResult);
        }

        public override void RequestLegacyRecovery(string legacyToken, Action<Error, IgcAuthentication.RecoveryResponse> onResult)
        {
            IgcAuthentication.RequestLegacyRecovery(legacyToken, onResult);
        }

        public override List<IgcAuthentication.RecoveryMethod> GetAvailableRecoveryMethods()
        {
            List<IgcAuthentication.RecoveryMethod> availableRecoveryMethods = new List<IgcAuthentication.RecoveryMethod>();
            // Offers Email and Telegram, in that order; a new list is built on each call, so
            // callers may change it freely.
            availableRecoveryMethods.Add(IgcAuthentication.RecoveryMethod.Email);
            availableRecoveryMethods.Add(IgcAuthentication.RecoveryMethod.Telegram);
            return availableRecoveryMethods;
        }

        public override void Logout(Action onResult)
        {
            // Session caches are cleared before any callback runs, so handlers already see an
            // empty inbox and no invitations; disposing and nulling the client makes GetInitData
            // build a new one after the next login.
            IgcAuthentication.Logout();
            inboxMessages = null;
            localInboxMessages.Clear();
            invitationMap.Clear();
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
            // onResult is optional; OnLogout subscribers are notified after it.
            if (onResult != null)
            {
                onResult();
            }
            if (OnLogout != null)
            {
                OnLogout();
            }
        }

        private void initClient()
        {
            // Replaces Newtonsoft's process-wide default settings: enums serialize as strings and
            // reference loops are skipped instead of throwing, which affects every JsonConvert
            // call using defaults, not just this client.
            JsonConvert.DefaultSettings = () =>
            {
                var settings = new JsonSerializerSettings();
                settings.Converters.Add(new StringEnumConverter());
                settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                return settings;
            };
            // The client authenticates with whatever user id and login token IgcAuthentication has
            // cached when GetInitData first runs.
            client = new Client(IgcAuthentication.cachedUserId, IgcAuthentication.cachedLoginToken);
            client.allowParallelRPC = true;
            
            // Each connection-state event is forwarded unchanged through
            // invokeConnectionStatusChanged, so listeners see the same sequence the client
            // reports.
            client.AddListener(Client.ClientEventType.Disconnected, (args) =>
            {
                invokeConnectionStatusChanged(Client.ClientEventType.Disconnected);
            });
            client.AddListener(Client.ClientEventType.Connecting, (args) =>
            {
                invokeConnectionStatusChanged(Client.ClientEventType.Connecting);
            });
            client.AddListener(Client.ClientEventType.Connected, (args) =>
            {
                invokeConnectionStatusChanged(Client.ClientEventType.Connected);
            });
            client.AddListener(Client.ClientEventType.StartingSession, (args) =>
            {
                invokeConnectionStatusChanged(Client.ClientEventType.StartingSession);
            });
            client.AddListener(Client.ClientEventType.SessionStarted, (args) =>
            {
                invokeConnectionStatusChanged(Client.ClientEventType.SessionStarted);
            });
            // A server-forced logout runs the full Logout, which disposes this client from inside
            // its own listener; the empty callback only fills the parameter.
            client.AddListener(Client.ClientEventType.ForceLogout, (args) =>
            {
                Logout(() =>
                {

                });
            });

            // Routes server pushes by their type string; types not listed here are ignored.
            client.AddListener(Client.ClientEventType.DirectMessage, (args) =>
            {
                var msg = (Client.DirectMessageEventArgs) args;
                // Progress is delivered to the handler RequestMatch registered under the same
                // trackId; updates arriving after that request has finished find no entry and are
                // dropped.
                if (msg.type == "matchmakingUpdate")
                {
                    string trackId = (string)msg.body["trackId"];

                    if (registeredCallbacks.ContainsKey(trackId))
                    {
                        registeredCallbacks[trackId](msg.body);
                    }
                }
                else if (msg.type == "inboxMessage")
                {
                    // A pushed message goes to the front of the cache only if the cache is loaded
                    // and its id is new; otherwise the next getInboxMessages fetch picks it up.
                    // Listeners are notified in either case.
                    var m = msg.body.ToObject<InboxMessage>();
                    if (inboxMessages != null)
                    {
                        if( !inboxMessages.Any(x => x.id == m.id))
                        {
                            inboxMessages.Insert(0, m);                            
                        }
                    }
                    if( OnInboxMessagesChanged != null)
                    {
                        OnInboxMessagesChanged();
                    }
                }
                else if (msg.type == "profileUpdate")
                {
                    // The push body is handed to UserProfile.instance.Populate; no Save follows
                    // here, unlike the conflict path in processBackgroundTask.
                    UserProfile.instance.Populate(msg.body);
                }
                else if (msg.type == "matchInvitationNew")
                {
                    // The body is only the invitation id and it is not stored; listeners get no
                    // arguments, so the new invitation reaches invitationMap only through
                    // GetInvitations.
                    var invitationId = (string)msg.body;
                    if (OnMatchInvitation != null)
                    {
                        OnMatchInvitation();
                    }
                }
                else if (msg.type == "matchInvitationUpdate")
                {
                    // The participant's answer is read from the accept key and applied through the
                    // same path RespondMatchInvitation uses.
                    string invitationId = (string)msg.body["invitationId"];
                    string userId = (string)msg.body["userId"];
                    bool accepted = (bool)msg.body["accept"];
                    _handleInvitationUpdate(invitationId,userId,accepted);
                }
                else if (msg.type == "matchInvitationFinish")
                {
                    string invitationId = (string)msg.body["invitationId"];
                    // The status is read from the finishStat key; networkMatch is optional and a
                    // missing key yields a null match.
                    GCSMatchInvitation.FinishStatus finishStatus = msg.body["finishStat"].ToObject<GCSMatchInvitation.FinishStatus>();
                    JToken nmToken;
                    NetworkMatch nm = ((nmToken = msg.body["networkMatch"]) == null)? null : nmToken.ToObject<NetworkMatch>() ;
                    _handleInvitationFinish(invitationId,finishStatus,nm);
                }
                else if (msg.type == "matchInvitationCancel")
                {
                    string invitationId = (string)msg.body;
                    _handleInvitationCancel(invitationId);
                }
            
                
            });

            // Connection starts at once, and each newly built client also triggers a
            // remote-settings refresh.
            client.Connect(GCS.Common.Config.wsUrl);
            refreshRemoteSettings();
        }
        /// <summary>
        /// Returns the session client, which is null before GetInitData or after Logout.
        /// </summary>
        public GCS.Client.Client GetClient() { return client; }

        public override void GetInitData(Action<Error, List<Notice>> onResult)
        {
            // The first call after login creates and connects the client; later calls reuse it.
            if (client == null)
            {
                initClient();
            }

            // Sends platform, device UUID, app version, catalog version and language; the language
            // value is turned into a string by concatenating an empty string.
            client.SendRPC<InitData>(
                "getInitData",
                JObject.FromObject(new
                {
                    platform = Platform,
                    uuid = IgcAuthentication.GetUUID(),
                    clientVersion = Application.version,
                    catalogVersion = Catalog.instance.version,
                    language = Localize.CurrentLanguage + string.Empty,
                }),
                (err, result) =>
                {
                    if (err != null)
                    {
                        onResult(err, null);
                    }
                    else
                    {
                        // The IGC profile arrives as a separate field and is attached to the
                        // returned profile before it is saved.
                        result.profile.igcProfile = result.igcProfile;
                        result.profile.Save();
                        // A null catalog keeps the existing Catalog.instance.
                        if (result.catalog != null)
                        {
                            Catalog.instance = result.catalog;
                        }
                        // Notices not marked showOnce are always kept; showOnce ones only when
                        // newer than the stored mark, which has a fixed early default. For
                        // example, with showOnce notices from day 5 and day 9 and a mark of day 5,
                        // only the day-9 notice is returned, the mark moves to day 9, and the same
                        // list next time returns none.
                        var since = Config.GetPref<DateTime>("DradaFen.NoticeSince", new DateTime(2001, 1, 1));
                        var notices = result.notices.FindAll((x) => (!x.showOnce || x.createdAt > since));
                        // The mark moves to the newest createdAt in the full list, including
                        // filtered-out notices; Max throws on an empty sequence, so the update
                        // needs at least one notice.
                        if (result.notices.Count > 0)
                        {
                            Config.SetPref("DradaFen.NoticeSince", result.notices.Max((x) => x.createdAt));
                        }
                        // Server time seeds CurrentUtc; updateUtc keeps it current once _isInit is
                        // set below.
                        FriendsLimit = result.friendsLimit;
                        CurrentUtc = result.serverTime;
                        // onResult runs before ad setup and before _isInit is set, so code in the
                        // callback still sees _isInit as false.
                        onResult(null, notices);
                        VideoAdWrapper.Init();
                        _isInit = true;
                    }
                }, 
                false
            );
        }

        public override bool IsUsernameChangeLimited
        {
            get { return true; }
        }

        public override void EditUsername(string newUsername, Action<Error, int> onResult)
        {
            // Names starting with guest in any letter case are rejected locally, returning 0 and
            // sending nothing.
            if (newUsername.ToLowerInvariant().StartsWith("guest", StringComparison.Ordinal))
            {
                onResult(Error.CreateLocalError(Localize.Get("You cannot use this name")), 0);
            }
            else
            {
                // On success both username and display name become the new name, and the int from
                // editName goes to onResult; with an error, 0 is passed.
                client.SendRPC<int?>(
                    "editName",
                    JToken.FromObject(newUsername),
                    (err, result) =>
                    {
                        if (err == null)
                        {
                            UserProfile.instance.username = newUsername;
                            UserProfile.instance.displayName = newUsername;
                            UserProfile.instance.Save();
                        }
                        onResult(err, (err == null) ? result.Value : 0);
                    },
                    false
                );
            }
        }

        /// <summary>
        /// Sends any named RPC and reports only success or failure; the reply body is discarded.
        /// </summary>
        public override void CallDynamicRpc(string func, JToken body, Action<Error, bool> onResult)
        {
            client.SendRPC<JToken>(
                func, body,
                (err, result) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                    }
                    else
                    {
                        onResult(null, true);
                    }
                },
                false
            );
        }

        protected override void updateUtc()
        {
            // Does nothing before GetInitData has completed or while no client exists, so calls
            // made before initialization or after logout have no effect.
            if (_isInit && client != null)
            {
                client.SendRPC<DateTime?>(
                    "getUtc",
                    JToken.FromObject(string.Empty),
                    (err, res) =>
                    {
                        // A failed time request only logs a warning and leaves CurrentUtc
                        // unchanged.
                        if (err != null)
                        {
                            Debug.LogWarning(err + string.Empty);
                        }
                        else
                        {
                            ApiConnector.CurrentUtc = res.Value;
                        }
                    },
                    true
                );
            }
        }

        protected override void registerPushToken(string fcmToken)
        {
            // Registration failures are only logged; nothing retries here.
            client.SendRPC<string>(
                "registerFcmToken",
                JToken.FromObject(fcmToken),
                (err, res) =>
                {
                    if (err != null)
                    {
                        Debug.LogWarning("registerPushToken error: " + err);
                    }
                },
                false
            );
        }

        /// <summary>
        /// Runs one queued background task as an RPC and waits for it through sendRpcCoroutine; an
        /// RPC error is stored in result, while a successful task leaves result unset.
        /// </summary>
        protected override IEnumerator processBackgroundTask(BackgroundTask task, TaskResult<Error> result)
        {
            var rpcResult = new TaskResult<Client.RPCResponse<JToken>>();
            yield return StartCoroutine(sendRpcCoroutine(task.func, task.body, rpcResult));
            if (rpcResult.Result.error != null)
            {
                result.Result = rpcResult.Result.error;
            }
            else
            {
                try
                {
                    var body = rpcResult.Result.result;
                    // A missing conflict key counts as no conflict. With conflict true, the
                    // server's profile, when present, replaces the local data and is saved, then
                    // OnEconomyConflict is raised.
                    if(body["conflict"] != null && (bool)body["conflict"])
                    {
                        if (body["profile"] != null)
                        {
                            UserProfile.instance.Populate(body["profile"]);
                            UserProfile.instance.Save();
                        }
                        if (OnEconomyConflict != null)
                        {
                            OnEconomyConflict();
                        }
                    }
                    else if(task.func == "claimWheelOfFortune")
                    {
                        // For a wheel claim only the wheelOfFortune state is copied from the
                        // server profile, so the coins ClaimWheelOfFortune already added locally
                        // stay as they are.
                        var profile = body["profile"].ToObject<UserProfile>();
                        UserProfile.instance.wheelOfFortune = profile.wheelOfFortune;
                        UserProfile.instance.Save();
                    }


                }
                catch(Exception e)
                {
                    // A malformed reply, such as a wheel claim with no profile, is logged and
                    // reported as a localized generic error instead of escaping the coroutine.
                    Debug.LogError(e + string.Empty);
                    result.Result = Error.CreateLocalError(Localize.Get("Unexpected Error"));
                }
            }
        }

        /// <summary>
        /// Adapts callback-style SendRPC to a coroutine: the callback fills result, and the loop
        /// polls it every frame, so the coroutine ends only after the callback has run.
        /// </summary>
        private IEnumerator sendRpcCoroutine<T>(string func, JToken body, TaskResult<Client.RPCResponse<T>> result)
        {
            // Logs each outgoing RPC name together with its body re-serialized to JSON.
            Debug.Log($"--> sending rpc: {func}, {JToken.FromObject(body)}");
            client.SendRPC<T>(
                func, body,
                (err, res) =>
                {
                    Debug.Log("--> rpc result came: " + func + " -> err: " + err);
                    result.Result = new Client.RPCResponse<T>() { error = err, result = res, };
                },
                false
            );
            while (result.Result == null)
            {
                yield return null;
            }
        }

        public override void UseGiftCode(string code, Action<Error, int?> onResult)
        {
            client.SendRPC<int?>(
                "useGiftCode",
                JToken.FromObject(code),
                (err, res) =>
                {
                    // Gift-code coins are added from the server's returned amount, and onResult
                    // receives that same amount.
                    if (err == null)
                    {
                        UserProfile.instance.coins += res.Value;
                        UserProfile.instance.Save();
                    }
                    onResult(err, res);
                },
                false
            );
        }

        public override void UseReferralCode(string referralCode, Action<Error, bool> onResult)
        {
            client.SendRPC<int?>(
                "useReferralCode",
                JToken.FromObject(referralCode),
                (err, result) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                        return;
                    }
                    // On success the profile is marked as having used a referral and credited with
                    // the returned coin amount.
                    UserProfile.instance.usedReferral = true;
                    UserProfile.instance.coins += result.Value;
                    UserProfile.instance.Save();
                    onResult(null, true);
                },
                false
            );
        }

        public override void UpdateTutorialStep()
        {
            // The step comes from the profile the caller has already updated; the server update is
            // queued while the profile is saved straight away.
            var body = JObject.FromObject(new
            {
                step = UserProfile.instance.tutorialStep,
            });
            enqueueBackgroundTask(new BackgroundTask("updateTutorialStep", body, 5));
            UserProfile.instance.Save();
        }

        public override void BuyDie(int id)
        {
            // Dice already owned are ignored, so a repeated call neither queues a request nor
            // spends coins.
            if (!UserProfile.instance.ownedDice.Contains(id))
            {
                var body = JObject.FromObject(new
                {
                    type = BuyableItemType.Die,
                    id = id,
                });
                // The buyItem request is queued and coins, ownership and save happen locally
                // without waiting; for example, a die priced 300 takes a 500-coin balance to 200
                // at once. A later conflict reply is handled by processBackgroundTask.
                enqueueBackgroundTask(new BackgroundTask("buyItem", body, 10));
                var price = Catalog.instance.dice[id].price;
                UserProfile.instance.coins -= price;
                UserProfile.instance.ownedDice.Add(id);
                UserProfile.instance.Save();
                AnalyticsHandler.BoughtDie(id, price);
            }
        }

        public override void BuyPiecePart(PiecePartType type, int id)
        {
            // Chooses the profile's owned list, the item type sent to the server and the catalog
            // price according to the part kind.
            List<int> owned = null;
            BuyableItemType buyableItemType = BuyableItemType.Shape;
            int price = 0;
            if( type == PiecePartType.Shape)
            {
                owned = UserProfile.instance.ownedShapes;
                buyableItemType = BuyableItemType.Shape;
                price = Catalog.instance.shapes[id].price;
            }
            else if( type == PiecePartType.Sigil)
            {
                owned = UserProfile.instance.ownedSigils;
                buyableItemType = BuyableItemType.Sigil;
                price = Catalog.instance.sigils[id].price;
            }
            else if( type == PiecePartType.Gem)
            {
                owned = UserProfile.instance.ownedGems;
                buyableItemType = BuyableItemType.Gem;
                price = Catalog.instance.gems[id].price;
            }

            if (!owned.Contains(id))
            {
                var body = JObject.FromObject(new
                {
                    type = buyableItemType,
                    id = id
                });
                // Same local-first flow as BuyDie, though this buyItem task is queued without the
                // extra argument the die purchase passes.
                enqueueBackgroundTask(new BackgroundTask("buyItem", body));
                owned.Add(id);
                UserProfile.instance.coins -= price;
                UserProfile.instance.Save();
                AnalyticsHandler.BoughtPiecePart(type, id, price);
            }
        }

        public override void BuyChatPackage(int id)
        {
            if (!UserProfile.instance.ownedChatPackages.Contains(id))
            {
                var body = JObject.FromObject(new
                {
                    type = BuyableItemType.ChatPack,
                    id = id
                });
                enqueueBackgroundTask(new BackgroundTask("buyItem", body, 10));
                var price = Catalog.instance.chatPackages[id].price;
                UserProfile.instance.coins -= price;
                UserProfile.instance.ownedChatPackages.Add(id);
                UserProfile.instance.Save();
                AnalyticsHandler.BoughtDie(id, price);
            }
        }

        /// <summary>
        /// Queues an equip request only; callers set the profile's equipped fields themselves.
        /// </summary>
        private void equipItem(BuyableItemType type, int id)
        {
            var body = JObject.FromObject(new
            {
                type = type,
                id = id
            });
            enqueueBackgroundTask(new BackgroundTask("equipItem", body));
        }

        /// <summary>
        /// Parts not yet owned are bought first, then an equip request is queued only for parts
        /// that differ from the profile's current ones, so a buy task always precedes the equip
        /// task for the same item. Changing only the gem to an unowned one queues buyItem and
        /// equipItem for the gem and nothing else.
        /// </summary>
        public override void CustomizePiece(int shape, int sigil, int gem)
        {
            base.CustomizePiece(shape, sigil, gem);
            var profile = UserProfile.instance;
            if (!profile.ownedShapes.Contains(shape))
            {
                BuyPiecePart(PiecePartType.Shape, shape);
            }
            if (!profile.ownedSigils.Contains(sigil))
            {
                BuyPiecePart(PiecePartType.Sigil, sigil);
            }
            if (!profile.ownedGems.Contains(gem))
            {
                BuyPiecePart(PiecePartType.Gem, gem);
            }
            if (profile.shape != shape)
            {
                equipItem(BuyableItemType.Shape, shape);
            }
            if (profile.sigil != sigil)
            {
                equipItem(BuyableItemType.Sigil, sigil);
            }
            if (profile.gem != gem)
            {
                equipItem(BuyableItemType.Gem, gem);
            }
            // The profile takes all three values even when unchanged, then is saved once.
            UserProfile.instance.shape = shape;
            UserProfile.instance.sigil = sigil;
            UserProfile.instance.gem = gem;
            UserProfile.instance.Save();
            AnalyticsHandler.CustomizedPiece(shape, sigil, gem);
        }

        public override void EquipDie(int id)
        {
            // An unowned die is bought first; the equip request is queued even when the die is
            // already equipped.
            if (!UserProfile.instance.ownedDice.Contains(id))
            {
                BuyDie(id);
            }
            equipItem(BuyableItemType.Die, id);
            UserProfile.instance.die = id;
            UserProfile.instance.Save();
            AnalyticsHandler.EquippedDie(id);
        }
        
        public override void ClaimWheelOfFortune()
        {
            // The winning slot comes from the profile's wheel state and indexes the catalog prize
            // list; coins are credited locally before the server replies.
            int slotIndex = UserProfile.instance.wheelOfFortune.item;
            var prize = Catalog.instance.wheelOfFortune.items[slotIndex];

            // The request carries no data; processBackgroundTask later copies the server's
            // wheelOfFortune state into the profile.
            var body = new JObject();
            enqueueBackgroundTask(new BackgroundTask("claimWheelOfFortune", body, 10));
            UserProfile.instance.coins += prize;
            // The next spin date is computed from the catalog's wheel settings at claim time.
            UserProfile.instance.wheelOfFortune.nextAvailableDate = Catalog.instance.wheelOfFortune.getNextAvailableDate();
            UserProfile.instance.Save();
            AnalyticsHandler.EarnedCoins(prize, AnalyticsHandler.CoinEarnChannel.wheel_of_fortune);
        }

        public override void ClaimFreePackage(Catalog.FreePackage pack)
        {
            // BecomePro is not claimable here; ClaimProPrize credits it, using the same catalog
            // prize lookup.
            if (pack == Catalog.FreePackage.BecomePro)
            {
                return;
            }

            if (!UserProfile.instance.IsFreePackageUsed(pack))
            {
                // The pack is marked used before crediting and saving, so a second call for it
                // only logs a warning.
                UserProfile.instance.usedFreePackages.Add(pack);
                var prize = Catalog.instance.GetFreePackagePrize(pack);
                UserProfile.instance.coins += prize;
                // The analytics channel defaults to instagram for any pack other than Twitter or
                // Telegram.
                var channel = AnalyticsHandler.CoinEarnChannel.instagram;
                if( pack == Catalog.FreePackage.Twitter)
                {
                    channel = AnalyticsHandler.CoinEarnChannel.twitter;
                }
                else if( pack == Catalog.FreePackage.Telegram)
                {
                    channel = AnalyticsHandler.CoinEarnChannel.telegram;
                }
                AnalyticsHandler.EarnedCoins(prize, channel);
                UserProfile.instance.Save();

                var body = JObject.FromObject(new
                {
                    pack = pack,
                });
                enqueueBackgroundTask(new BackgroundTask("claimFreePackage", body, 10));
            }
            else
            {
                Debug.LogWarning("This package is already used: " + pack);
            }
        }

        public override void ClaimProPrize()
        {
            // Marks the pro prize claimed and credits it unconditionally, then queues the claim
            // with an empty-string body.
            UserProfile.instance.proPrizeState = ProPrizeState.Claimed;
            var prize = Catalog.instance.GetFreePackagePrize(Catalog.FreePackage.BecomePro);
            UserProfile.instance.coins += prize;
            enqueueBackgroundTask(new BackgroundTask("claimProPrize", string.Empty, 10));
            UserProfile.instance.Save();
        }

        /// <summary>
        /// The store purchase comes first; its token, metadata and market then go to
        /// buyCoinPackage, and coins are credited from the amount the server returns. The store
        /// item is consumed only after that RPC succeeds, so a failed RPC leaves the purchase
        /// unconsumed.
        /// </summary>
        public override void BuyCoinPackage(string sku, Action<Error, int?> onResult)
        {
            IAPHandler.Instance.PurchaseItem(
                sku,
                JObject.FromObject(new
                {
                    userId = UserProfile.instance.userId,
                }),
                (iapErr, iapPurchase) =>
                {
                    if (iapErr != null)
                    {
                        // Store errors are wrapped as local errors carrying the store's message
                        // text.
                        onResult(Error.CreateLocalError(iapErr + string.Empty), null);
                    }
                    else
                    {
                        client.SendRPC<int?>(
                            "buyCoinPackage",
                            JToken.FromObject(new
                            {
                                sku = sku,
                                token = iapPurchase.token,
                                metaData = iapPurchase.meta,
                                market = iapPurchase.market,
                            }),
                            (err, res) =>
                            {
                                if (err != null)
                                {
                                    onResult(err, null);
                                }
                                else
                                {
                                    UserProfile.instance.coins += res.Value;
                                    UserProfile.instance.Save();
                                    // Analytics records the purchase only when the server returned
                                    // a positive amount.
                                    if (res.Value > 0)
                                    {
                                        AnalyticsHandler.EarnedCoins(res.Value, AnalyticsHandler.CoinEarnChannel.in_app_purchase);
                                    }
                                    // Consumption is not awaited: onResult runs right after, and
                                    // the consume callback just logs whatever value it receives as
                                    // a warning.
                                    IAPHandler.Instance.ConsumeItem(sku, iapPurchase,
                                        (consumeErr) =>
                                        {
                                            Debug.LogWarning(consumeErr + string.Empty);
                                        }
                                    );
                                    onResult(err, res);
                                }
                            },
                            false
                        );
                    }
                }
            );
        }

        public override void BuyPremiumWheelOfFortune(Action<Error, int> onResult)
        {
            // The SKU comes from the catalog's premium wheel entry.
            var sku = Catalog.instance.premiumWheelOfFortune.sku;
            IAPHandler.Instance.PurchaseItem(
                sku,
                JObject.FromObject(new
                {
                    userId = UserProfile.instance.userId,
                }),
                (iapErr, iapPurchase) =>
                {
                    if (iapErr != null)
                    {
                        onResult(Error.CreateLocalError(iapErr + string.Empty), 0);
                    }
                    else
                    {
                        client.SendRPC<JObject>(
                            "buyPremiumWOF",
                            JToken.FromObject(new
                            {
                                sku = sku,
                                token = iapPurchase.token,
                                metaData = iapPurchase.meta,
                                market = iapPurchase.market,
                            }),
                            (err, res) =>
                            {
                                if (err != null)
                                {
                                    onResult(err, 0);
                                }
                                else
                                {
                                    var index = 0;
                                    if (err == null)
                                    {
                                        // The server reply holds the won slot under index; that
                                        // index goes to the caller after the store item is handed
                                        // off for consumption, and the profile is not changed
                                        // here.
                                        index = (int) res["index"];
                                        IAPHandler.Instance.ConsumeItem(sku, iapPurchase,
                                            (consumeErr) =>
                                            {
                                                Debug.LogWarning(consumeErr + string.Empty);
                                            }
                                        );
                                    }
                                    onResult(err, index);
                                }
                            },
                            false
                        );
                    }
                }
            );
        }

        public override void WatchVideo(Action<Error, bool> onResult)
        {
            // Only a completed view claims the prize, naming the ad provider; the coins credited
            // are the server's amount, and the profile's video counter is incremented.
            VideoAdWrapper.PlayVideo((err, provider, success) =>
            {
                if (err != null)
                {
                    onResult(err, false);
                    return;
                }
                if (success)
                {
                    client.SendRPC<int?>(
                        "claimVideoAdPrize",
                        JToken.FromObject(new
                        {
                            provider = provider + string.Empty
                        }),
                        (err2, prize) =>
                        {
                            if (err2 != null)
                            {
                                onResult(err2, false);
                                return;
                            }
                            UserProfile.instance.coins += prize.Value;
                            UserProfile.instance.videoAdCounter++;
                            UserProfile.instance.Save();
                            AnalyticsHandler.EarnedCoins(Catalog.instance.videoAdPrize, AnalyticsHandler.CoinEarnChannel.video_ad);
                            onResult(null, success);
                        },
                        false
                    );
                    // The view is recorded in analytics when the claim is sent, before its reply
                    // arrives.
                    AnalyticsHandler.WatchedVideoAd(provider.ToString());
                }
                else
                {
                    // An unfinished video reports false and sends nothing to the server.
                    onResult(err, success);
                }
            });
        }

        public override void GetNews(Action<Error, List<News>> onResult)
        {
            // News created at or before the stored last-read time is marked read; SetNewsRead
            // moves that mark.
            var lastRead = Config.GetPref<DateTime>("DradaFen.News.Last");
            client.SendRPC<List<News>>(
                "getNews",
                new JObject(),
                (err, res) =>
                {
                    if (err == null)
                    {
                        foreach (var n in res)
                        {
                            n.isRead = lastRead >= n.createdAt;
                        }
                    }
                    onResult(err, res);
                },
                false
            );
        }

        public override void SetNewsRead(DateTime last)
        {
            Config.SetPref("DradaFen.News.Last", last);
        }

        #region Remote settings
        /// <summary>
        /// Backed by the DradaFen.RemoteSettings preference rather than a field; a read falls back
        /// to an empty object when nothing was stored.
        /// </summary>
        private JObject remoteSettings
        {
            get { return Config.GetPref<JObject>("DradaFen.RemoteSettings", new JObject()); } 
            set { Config.SetPref("DradaFen.RemoteSettings", value); }
        }

        /// <summary>
        /// Fetches settings into preferences and retries every 30 seconds after a failure until a
        /// request succeeds. The flag is cleared before the retry is scheduled, so a call from
        /// OnMenuLoaded during the wait can start its own request.
        /// </summary>
        private void refreshRemoteSettings()
        {
            if (refreshingRemoteSettings)
            {
                return;
            }
            refreshingRemoteSettings = true;
            client.SendRPC<JObject>(
                "getRemoteSettings",
                JToken.FromObject(string.Empty),
                (err, res) =>
                {
                    if (err != null)
                    {
                        Debug.LogWarningFormat("Problem in fetching remote settings, retrying in 30 seconds: {0}", err);
                        refreshingRemoteSettings = false;
                        StartCoroutine(Utils.DoDelayed(30, refreshRemoteSettings));
                    }
                    else
                    {
                        remoteSettings = res;
                        refreshingRemoteSettings = false;
                    }
                },
                false
            );
        }

        public override JToken GetRemoteSettings(string key, JToken defaultValue = null)
        {
            // Each call re-reads the preference; keys that are missing give defaultValue.
            return remoteSettings[key] ?? defaultValue;
        }

        public override void OnMenuLoaded()
        {
            base.OnMenuLoaded();
            // Every menu load refetches settings, unless a fetch is already running.
            refreshRemoteSettings();
        }
        #endregion

        /// <summary>
        /// Local messages always come first, followed by the server list, which is fetched once per
        /// session and then served from the cache that inboxMessage pushes extend. A new list is
        /// built on each call, so callers cannot change the cached lists through it.
        /// </summary>
        public override void GetInboxMessages(Action<Error, List<InboxMessage>> onResult)
        {
            if (inboxMessages == null)
            {
                client.SendRPC<List<InboxMessage>>(
                    "getInboxMessages",
                    new JObject(),
                    (err, msgs) =>
                    {
                        if(err != null)
                        {
                            onResult(err, null);
                        }
                        else
                        {
                            inboxMessages = msgs;
                            var list = new List<InboxMessage>(localInboxMessages);
                            list.AddRange(inboxMessages);
                            onResult(null, list);
                        }
                    },
                    false
                );
            }
            else
            {
                var list = new List<InboxMessage>(localInboxMessages);
                list.AddRange(inboxMessages);
                onResult(null, list);
            }
        }

        public override bool HasLocalInboxMessage(string id)
        {
            // Matches by id only.
            return localInboxMessages.Any(x => x.id == id);
        }

        public override void AddLocalInboxMessage(InboxMessage message)
        {
            // Local messages are not deduplicated: adding the same id twice stores both, and
            // listeners are notified each time.
            localInboxMessages.Add(message);
            if( OnInboxMessagesChanged != null)
            {
                OnInboxMessagesChanged();
            }
        }

        public override void RemoveLocalInboxMessage(string id)
        {
            // Removes every local message with the id and does not notify listeners.
            localInboxMessages.RemoveAll(x => x.id == id);
        }

        public override void GetLeaderboard(bool weekly, Action<Error, MencherzLeaderboard> onResult)
        {
            // The leaderboard reply is passed straight to onResult.
            client.SendRPC<MencherzLeaderboard>(
                "getLeaderboard",
                new JObject()
                {
                    {"weekly", weekly}
                },
                onResult,
                false
            );
        }

        public override void RequestMatch(MatchId matchId, Action<Error, NetworkMatch> onResult, Action<int, List<GamePlayUserProfile>> onUpdate )
        {
            // A fresh 32-hex-digit id (Guid format N) links the server's matchmakingUpdate pushes
            // to this request. The handler is registered before the RPC is sent, so early updates
            // are not lost.
            string trackId = Guid.NewGuid().ToString("N");
            registeredCallbacks.Add(trackId, (msgBody) =>
            {
                // Each update carries remaining seconds and the current participants; local marks
                // the entry for this user.
                int remainingSeconds = (int)msgBody["remainingSeconds"];
                List<GamePlayUserProfile> participants = msgBody["participants"].ToObject<List<GamePlayUserProfile>>();
                foreach (var p in participants)
                {
                    p.local = p.isCurrentProfile();
                }
                onUpdate(remainingSeconds, participants);
            });
            client.SendRPC<NetworkMatch>(
                "requestMatch",
                new JObject
                {
                    {"trackId", trackId},
                    {"matchId", JToken.FromObject(matchId) }
                },
                120,
                (err, result) =>
                {
                    // Participants are marked local only on a successful non-null result; the
                    // handler is removed after onResult, so onUpdate stops once the final result
                    // is delivered.
                    if (err == null && result != null)
                    {
                        foreach (var p in result.participants)
                        {
                            p.local = p.isCurrentProfile();
                        }
                    }
                    onResult(err, result);
                    registeredCallbacks.Remove(trackId);
                },
                false
            );
        }

        public override void JoinMatch(NetworkMatch nmatch, Action<Error, bool> onResult)
        {
            // BRT matches are converted to the Backtory form, and the handler's Init reports the
            // result; connection modes other than BRT, GCS and GCS_Room call no callback.
            if( nmatch.connectionMode == NetworkMatch.ConnectionMode.BRT)
            {
                BacktoryAPIConnector.BacktoryNetworkMatch bm= BacktoryAPIConnector.BacktoryNetworkMatch.FromGcsNetworkMatch(nmatch);
                NetworkHandler.Create<BacktoryAPIConnector.BRTNetworkHandler>(bm);
                NetworkHandler.instance.Init(onResult);
            }
            else if(nmatch.connectionMode == NetworkMatch.ConnectionMode.GCS || nmatch.connectionMode == NetworkMatch.ConnectionMode.GCS_Room)
            {
                // For GCS modes the handler's Init result is ignored; the join is sent over the
                // handler's own client, and success means the reply was exactly OK.
                NetworkHandler.Create<GCSNetworkHandler>(nmatch);
                NetworkHandler.instance.Init((e, s) => { });
                var gcsh = (GCSNetworkHandler)NetworkHandler.instance;
                // This local is the match handler's connection, shadowing the session client
                // field.
                var client = gcsh.client;
                client.SendRPC<string>(
                    "joinRoom",
                    new JObject
                    {
                        {"roomId", nmatch.roomId},
                    },
                    (err, res) =>
                    {
                        onResult(err, res == "OK");
                    },
                    false
                );
            }
        }

        public override void LeaveMatch(string roomId, Action<Error, bool> onResult)
        {
            // Leaves through the session client rather than the match handler's client that
            // JoinMatch used; success means the reply was exactly OK.
            client.SendRPC<string>(
                "leaveRoom",
                new JObject()
                {
                    {"roomId", roomId}
                },
                (err, res) =>
                {
                    onResult(err, res == "OK");
                },
            false);
        }
        
        public override void CancelMatchMaking(Action<Error, bool> onResult)
        {
            client.SendRPC<bool?>(
                "cancelMatchmaking",
                new JObject(),
                (err, res) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                    }
                    else
                    {
                        // Passes on the server's boolean answer to the cancel request.
                        onResult(null, res.Value);
                    }
                },
                true
            );
        }

        public override void GetFriends(Action<Error, bool> onResult)
        {
            // Friends are fetched once and kept in the profile; while the list is non-null no
            // request is sent.
            if (UserProfile.instance.friends != null)
            {
                onResult(null, true);
                return;
            }
            client.SendRPC<List<BasicUserProfile>>(
                "getFriends",
                0,
                (err, result) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                    }
                    else
                    {
                        UserProfile.instance.friends = result;
                        UserProfile.instance.Save();
                        onResult(null, true);
                    }
                },
                false
            );
        }

        protected override void refreshFriendsOnlineStatus(Dictionary<string, bool> onlineStats, Action<Error> onResult)
        {
            // Fills the caller's dictionary: ids returned by checkFriendsOnline are set to true,
            // and cached friends not yet present are added as false. Friends already in the
            // dictionary are left as they are.
            client.SendRPC<List<string>>(
                "checkFriendsOnline",
                0,
                (err, result) =>
                {
                    if(err != null)
                    {
                        onResult(err);
                        return;
                    }

                    foreach (var entry in result)
                    {
                        onlineStats.UpdateValue(entry, true);
                    }
                    if(UserProfile.instance.friends != null)
                    {
                        foreach (var f in UserProfile.instance.friends)
                        {
                            if (!onlineStats.ContainsKey(f.userId))
                            {
                                onlineStats.Add(f.userId, false);
                            }
                        }
                    }
                    onResult(null);
                },
                false
            );
        }

        public override void SearchUsers(string keyword, int page, int pageSize, Action<Error, List<BasicUserProfile>> onResult)
        {
            // Keyword, page and page size are sent as given, and the result list is passed
            // straight to onResult.
            client.SendRPC<List<BasicUserProfile>>(
                "searchUsers",
                new JObject
                {
                    {"keyword",keyword},
                    {"page",page},
                    {"pageSize",pageSize}
                },
                onResult,
                false
            );
        }

        public override void AddFriend(BasicUserProfile user, Action<Error, bool> onResult)
        {
            // Needs the friends list loaded by GetFriends. The friend is added and saved locally
            // and success is reported immediately, while editFriends is queued; server failures
            // surface only through the background task.
            UserProfile.instance.friends.Add(user);
            UserProfile.instance.Save();
            enqueueBackgroundTask(
                new BackgroundTask(
                    "editFriends",
                    new JObject
                    {
                        {"add", true},
                        {"friendId", user.userId}
                    }
                )
            );
            onResult(null, true);
        }

        public override void RemoveFriend(string userId, Action<Error, bool> onResult)
        {
            // Removes every cached entry with that id, then queues the matching editFriends
            // request and reports success immediately.
            UserProfile.instance.friends.RemoveAll(x => x.userId == userId);
            UserProfile.instance.Save();
            enqueueBackgroundTask(
                new BackgroundTask(
                    "editFriends",
                    new JObject
                    {
                        {"add", false},
                        {"friendId", userId}
                    }
                )
            );
            onResult(null, true);
        }
        

        public void CancelMatchInvitation(string invitationId, Action<Error, bool> onResult)
        {
            // After the server accepts the cancel, the invitation goes through
            // _handleInvitationCancel, the same path a matchInvitationCancel push takes.
            client.SendRPC<string>(
                "cancelFriendlyMatch",
                new JObject
                {
                    {"invitationId", invitationId }
                },
                (err, res) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                        return;
                    }

                    this._handleInvitationCancel(invitationId);
                    
                    onResult(err, true);
                },
                false
            );
        
        }

        public void RespondMatchInvitation(string invitationId,bool accept, Action<Error, bool> onResult)
        {
            // A successful reply is applied as this user's own response, as if a
            // matchInvitationUpdate push had arrived for them.
            client.SendRPC<string>(
                "respondFriendlyMatch",
                new JObject
                {
                    {"invitationId", invitationId},
                    {"accept", accept}
                },
                (err, res) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                        return;
                    } 


                    this._handleInvitationUpdate(invitationId,UserProfile.instance.userId,accept);
                        
                    onResult(err, true);

                    
                },
                false
            );
        }
       
        public void FinalizeMatchInvitation(string invitationId, Action<Error, bool> onResult)
        {
            // Reports only success; the invitation stays in invitationMap until a finish push or
            // GetInvitations removes it.
            client.SendRPC<string>(
                "finalizeInvitation",
                new JObject
                {
                    {"invitationId", invitationId},
                },
                (err, res) =>
                {
                    if (err != null)
                    {
                        onResult(err, false);
                        return;
                    } 
                    onResult(err, true);    
                },
                false
            );
        }
         /// <summary>
         /// Drops the invitation from the map without notifying it; unknown ids are ignored.
         /// </summary>
         public void _handleInvitationExpire(string invitationId)
        {   
            if(this.invitationMap.ContainsKey(invitationId))
                {
                    var inv = this.invitationMap[invitationId];
                    this.invitationMap.Remove(invitationId);
                }
        }
        /// <summary>
        /// A decline removes the invitation from the map but still forwards the response to it,
        /// while an accept keeps it tracked; unknown ids are ignored.
        /// </summary>
        private void _handleInvitationUpdate( string invId ,string userId,bool accept){

            if(this.invitationMap.ContainsKey(invId))
                {
                    var inv = this.invitationMap[invId];
                    if(!accept)
                        {this.invitationMap.Remove(invId);}
                    inv._handleParticipantResponse(userId, accept);                    
                }
        }
        /// <summary>
        /// The entry is removed before _handleCancel runs, so handlers reacting to the cancel
        /// already see it gone.
        /// </summary>
        private void _handleInvitationCancel( string invId){

            if(this.invitationMap.ContainsKey(invId))
                {
                    var inv = this.invitationMap[invId];
                    this.invitationMap.Remove(invId);
                    inv._handleCancel();                    
                }
        }
        /// <summary>
        /// Removed before _handleFinish runs, so code reacting to the finish no longer finds it in
        /// the map.
        /// </summary>
        private void _handleInvitationFinish( string invId ,GCSMatchInvitation.FinishStatus finishStatus,NetworkMatch networkMatch){

            if(this.invitationMap.ContainsKey(invId))
                {
                    var inv = this.invitationMap[invId];
                    this.invitationMap.Remove(invId);
                    inv._handleFinish(finishStatus,networkMatch);                    
                }
        }

        public override void RequestFriendlyMatch(List<GamePlayUserProfile> users, Action<Error, MatchInvitation> onResult)
        {
            var body = new JObject();
            body.Add("matchId", JToken.FromObject(MatchId.friendly));
            // The participants array is indexed by team slot: its length is the highest teamIndex
            // plus one, null users are skipped, empty slots stay null, and slot 0 is always this
            // user. Users at teamIndex 1 and 3 give a four-slot array holding this user, user1,
            // null and user3.
            string[] parts = new string[users.Max(x => x == null ? 0 : x.teamIndex) + 1];
            foreach (var up in users)
            {
                if (up == null)
                {
                    continue;
                }
                parts[up.teamIndex] = up.userId;
            }
            parts[0] = UserProfile.instance.userId;
            body.Add("participants",JToken.FromObject(parts));
            client.SendRPC<GCSMatchInvitation>(
                 "requestFriendlyMatch",
                 body,
                 (err, inv) =>
                 {
                     if (err != null)
                     {
                         onResult(err, null);
                         return;
                     }
                     // The returned invitation is initialized and tracked so that later pushes for
                     // its id reach it; Dictionary.Add throws if the id is already tracked.
                     inv.Init();
                     invitationMap.Add(inv.invitationId, inv);
                     onResult(null, inv);
                 }, false
             );
        }

        public override void GetInvitations(Action<Error, List<MatchInvitation>> onResult)
        {
            // Reconciles invitationMap with the server list: for tracked invitations, each
            // participant still Pending locally but answered on the server is forwarded; untracked
            // ones are initialized and added; tracked ones absent from the list are removed and
            // canceled.
            client.SendRPC<List<GCSMatchInvitation>>(
                "getMatchInvitations", string.Empty,
                (err, invs) =>
                {
                    if (err != null)
                    {
                        onResult(err, null);
                        return;
                    }
                    var invsSet = new HashSet<string>(invs.Select(x => x.invitationId));
                    foreach (var inv in invs)
                    {
                        if (this.invitationMap.ContainsKey(inv.invitationId))
                        {
                            var oldInv = this.invitationMap[inv.invitationId];
                            foreach (var p in oldInv.participantsStatus)
                            {
                                if (p.Value == MatchInvitation.Status.Pending && inv.participantsStatus[p.Key] != MatchInvitation.Status.Pending)
                                {
                                    oldInv._handleParticipantResponse(p.Key, inv.participantsStatus[p.Key]);
                                }
                            }
                        }
                        else
                        {
                            inv.Init();
                            invitationMap.Add(inv.invitationId, inv);
                        }
                    }
                    var oldInvitations = invitationMap.Values.Where(x => !invsSet.Contains(x.invitationId)).ToList();
                    foreach (var inv in oldInvitations)
                    {
                        invitationMap.Remove(inv.invitationId);
                        inv._handleCancel();
                    }

                    // The caller receives only invitations sent by other users, though the map
                    // also keeps this user's own.
                    onResult(null, invitationMap.Values.Where(x => !x.sender.isCurrentProfile()).ToList<MatchInvitation>());
                }, false
                
            );

            
        }

        public override void ForceClose()
        {
            // Force-closes the session client.
            client.ForceClose();
        }

        protected override void OnDestroy()
        {
            // The client is disposed when the component is destroyed, but the field is not
            // cleared.
            base.OnDestroy();
            if (client != null)
            {
                client.Dispose();
            }
        }
    }
}
