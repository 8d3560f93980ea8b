using Newtonsoft.Json.Linq;
using static EvvodexUnity.Internal.PrivelixGameCenter;
using EvvodexUnity.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Firebase.Analytics;
using Firebase;
using Firebase.Messaging;
using Newtonsoft.Json;
using EvvodexUnity;
using System.Text.RegularExpressions;


namespace APIConnector
{
    public class ApiConnector : MonoBehaviour
    {
        protected bool gotInitData;
        public Action<string> OnConnectionStatusChange;
        public Action OnLogout;
        private Dictionary<string, bool> friendsStatusCache = new Dictionary<string, bool>();
        private DateTime lastFriendsStatusRefresh = DateTime.MinValue;
        public string ForcedServerMessage;
        private DateTime nextForcedMessageCheck = DateTime.MinValue;
        public Action OnInboxMessagesChanged;
        public Action OnMatchInvitation;

        private const string inboxMsgId_claimProPrize = "local.claim-pro-prize";
        private const string inboxMsgId_linkAccountToGetPrize = "local.link-to-get-pro-prize";

        public const int ProPrizeMinThreshold = 3;
        public Action OnEconomyConflict;

        private List<Action> unpauseActions = new List<Action>();

        public enum InitializeStatus
        {
            Ready,
            Error,
            OldClientVersion
        }

        public class BackgroundTask
        {
            public string func;
            public JToken body;
            public int triesLeft = 10;

            public BackgroundTask(string func, JToken body, int tries = 10)
            {
                this.func = func;
                this.body = body;
                this.triesLeft = tries;
            }
        }

        public class TaskResult<T>
        {
            public T Result;
        }


        public static ApiConnector Instance;
        public static string debugURL;

        public static DateTime CurrentUtc
        {
            get
            {
                return DateTime.UtcNow + utcOffset;
            }
            protected set
            {
                utcOffset = value - DateTime.UtcNow;
            }
        }

        public static string Platform
        {
            get
            {
#if UNITY_ANDROID
                return "android";
#elif UNITY_IOS
                return "ios";
#else
                return "android";
#endif
            }
        }

        public static int FriendsLimit = 100;

        private static TimeSpan utcOffset = new TimeSpan(0);

        private static Regex emailRe = new Regex(@"^[a-zA-Z0-9_.+-]+@[a-zA-Z0-9-]+\.[a-zA-Z0-9-.]+$");

        public static void Initialize(Action<ApiException, InitializeStatus> onResult)
        {
            if (Instance != null)
                Instance.Dispose();
            var ao = new GameObject("ApiConnector");
            Instance = ao.AddComponent<NDradaFen.EVVODEXApiConnector>();
            DontDestroyOnLoad(ao);

            Instance.instanceInit();

            onResult(null, InitializeStatus.Ready);
        }

        protected virtual void instanceInit()
        {
            StartCoroutine(checkForcedMessage());
        }


        protected virtual void Start()
        {
            StartCoroutine(IWaitForLoginForFirebase());
        }

        private IEnumerator IWaitForLoginForFirebase()
        {
            while (!EvvodexClient.Instance.Authentication.IsLoggedIn)
            {
                yield return null;
            }

            setupFirebase();
        }

        protected virtual void updateUtc()
        {

        }

        protected void invokeConnectionStatusChanged(string type)
        {
            OnConnectionStatusChange?.Invoke(type);
        }

        public virtual bool isLoggedIn => false;

        public string LoadLegacyToken()
        {
            try
            {
                var p = Path.Combine(Application.persistentDataPath, "Backtory.setting").Replace("\\", "/");
                if (File.Exists(p))
                {
                    var o = JsonConvert.DeserializeObject<JObject>((string)JsonConvert.DeserializeObject<JObject>(File.ReadAllText(p))["login info"]);
                    var accessToken = (string)o["access_token"];
                    return accessToken;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.ToString());
            }
            return null;
        }

        public void DeleteLegacyToken()
        {
            try
            {
                Debug.Log("Removing legacy token");
                var p = Path.Combine(Application.persistentDataPath, "Backtory.setting").Replace("\\", "/");
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex.ToString());
            }
        }

        public static bool IsEmailValid(string email)
        {
            return emailRe.IsMatch(email);
        }

        public virtual void LinkTelegram(Action<ApiException, bool> onResult)
        {
        }

        public virtual bool IsEmailVerificationRequired()
        {
            return false;
        }

        public virtual void VerifyEmail(string verificationToken, Action<ApiException, bool> onResult)
        {
        }

        public virtual void EditEmail(string email, Action<ApiException, LinkEmailResponse> onResult)
        {
        }

        public virtual bool IsUsernameChangeLimited
        {
            get { return false; }
        }

        public virtual void EditUsername(string newUsername, Action<ApiException, int> onResult)
        {
        }

        public virtual void CheckRecovery(
            string userId,
            string email,
            string telegramUsername,
            Action<ApiException, List<RecoveryUser>> onResult)
        {
        }

        public virtual void RequestRecovery(
            RecoveryMethod method,
            RecoveryUser user,
            Action<ApiException, RecoveryResponse> onResult)
        {
        }

        public virtual bool IsSsoSupported(RecoveryMethod method)
        {
            return false;
        }

        public virtual void RequestSsoRecovery(
          RecoveryMethod method,
          Action<ApiException, RecoveryResponse> onResult)
        {
        }

        public virtual void RequestLegacyRecovery(
            string legacyToken,
            Action<ApiException, RecoveryResponse> onResult)
        {
            onResult(null, null);
        }

        public virtual void Login(string userId, string password, Action<ApiException, bool> onResult)
        {
        }

        public virtual void LoginWithTempPassword(string userId, string password, Action<ApiException, bool> onResult)
        {
        }

        public virtual List<RecoveryMethod> GetAvailableRecoveryMethods()
        {
            return new List<RecoveryMethod> { RecoveryMethod.Email, RecoveryMethod.Telegram };
        }

        public virtual void Logout(Action onResult, bool keepClient = false)
        {
        }

        public virtual async Task SignUp()
        {

        }

        protected virtual void registerPushToken(string fcmToken)
        {

        }

        public void GetFriendsOnlineStatus(Action<ApiException, Dictionary<string, bool>> onResult)
        {
            var currentFriends = new List<BasicUserProfile>(UserProfile.instance.friends);
            if (currentFriends.Count == 0)
            {
                friendsStatusCache.Clear();
                onResult(null, friendsStatusCache);
                return;
            }
            bool shouldRefresh = false;
            if (friendsStatusCache.Count != currentFriends.Count || lastFriendsStatusRefresh.AddSeconds(10) < CurrentUtc)
            {
                shouldRefresh = true;
            }
            else
            {
                foreach (var x in currentFriends)
                {
                    if (!friendsStatusCache.ContainsKey(x.userId))
                    {
                        shouldRefresh = true;
                        break;
                    }
                }
            }
            if (shouldRefresh)
            {
                friendsStatusCache.Clear();
                refreshFriendsOnlineStatus(friendsStatusCache, (err, data) =>
                {
                    if (err != null)
                    {
                        onResult(err, null);
                    }
                    else
                    {
                        lastFriendsStatusRefresh = CurrentUtc;
                        friendsStatusCache = data;
                        onResult(null, data);
                    }
                });
            }
            else
            {
                onResult(null, friendsStatusCache);
            }
        }

        protected virtual void refreshFriendsOnlineStatus(Dictionary<string, bool> onlineStats, Action<ApiException, Dictionary<string, bool>> onResult)
        {

        }

        public virtual void GetFriends(Action<ApiException, bool> onResult)
        {

        }

        public virtual void AddFriend(BasicUserProfile user, Action<ApiException, bool> onResult)
        {

        }

        public virtual void RemoveFriend(string userId, Action<ApiException, bool> onResult)
        {

        }

        public virtual void SearchUsers(string keyword, int page, int pageSize, Action<ApiException, List<BasicUserProfile>> onResult)
        {

        }

        public virtual void GetInitData(Action<ApiException, List<Notice>> onResult)
        {
            gotInitData = true;
        }

        public virtual void CheckForcedServerMessage(Action<ApiException> onResult)
        {
            onResult(null);
        }

        public virtual void UpdateTutorialStep()
        {

        }

        public virtual void OnMenuLoaded()
        {
            CheckForcedServerMessage((err) =>
            {
            });
        }

        public virtual void GetNews(Action<ApiException, List<News>> onResult)
        {

        }
        public virtual void SetNewsRead(DateTime last)
        {

        }

        public virtual JToken GetRemoteSettings(string key, JToken defaultValue = null)
        {
            return defaultValue;
        }

        public void GetSpriteFromUrl(string url, Action<ApiException, Sprite> onResult)
        {
            StartCoroutine(downloadImage(url, onResult));
        }

        private IEnumerator checkForcedMessage()
        {
            while (true)
            {
                if (CurrentUtc >= nextForcedMessageCheck)
                {
                    CheckForcedServerMessage((err) =>
                    {
                    });
                    nextForcedMessageCheck = CurrentUtc.AddMinutes(5);
                }
                yield return new WaitForSeconds(1);
            }
        }

        private IEnumerator downloadImage(string url, Action<ApiException, Sprite> onResult)
        {
            Texture2D texture = new Texture2D(1, 1);
            var www = new WWW(url);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                var err = new ApiException(400, "Error", Localize.Get("Unexpected Error"));
                Destroy(texture);
                onResult(err, null);
            }
            else
            {
                www.LoadImageIntoTexture(texture);
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                onResult(null, sprite);
            }
            www.Dispose();
        }

        public virtual void GetInboxMessages(Action<ApiException, List<InboxMessage>> onResult)
        {

        }

        public virtual bool HasLocalInboxMessage(string id)
        {
            return false;
        }

        public virtual void AddLocalInboxMessage(InboxMessage message)
        {

        }

        public virtual void RemoveLocalInboxMessage(string id)
        {

        }

        public virtual void RequestMatch(EventGame eventGame, Match match, Action<ApiException, NetworkMatch> onResult, Action<int, List<GamePlayUserProfile>> onUpdate)
        {
        }

        public virtual void RequestEventMatch(int matchId, Action<ApiException, NetworkMatch> onResult, Action<int, List<GamePlayUserProfile>> onUpdate)
        {
        }

        public virtual void CancelFriendlyMatch(Action<ApiException, bool> onResult)
        {
        }

        public virtual void JoinMatch(NetworkMatch nmatch, Action<ApiException, string> onResult)
        {
        }

        public virtual void LeaveMatchMaking(Action<ApiException, bool> onResult)
        {
        }

        public virtual void RequestFriendlyMatch(List<GamePlayUserProfile> users, Action<ApiException, MatchInvitation> onResult)
        {
        }

        public virtual void GetInvitations(Action<ApiException, List<MatchInvitation>> onResult)
        {
        }

        public virtual void GetLeaderboard(string id, Action<ApiException, MencherzLeaderboard> onResult)
        {

        }

        public virtual void UseReferralCode(string referralCode, Action<ApiException, bool> onResult)
        {
        }

        public void CheckProPrize()
        {
            if (UserProfile.instance.proPrizeState == ProPrizeState.Claimed || UserProfile.instance.proPrizeState == ProPrizeState.NotPro)
            {
                RemoveLocalInboxMessage(inboxMsgId_claimProPrize);
                RemoveLocalInboxMessage(inboxMsgId_linkAccountToGetPrize);
                OnInboxMessagesChanged?.Invoke();
            }
            else if (UserProfile.instance.proPrizeState == ProPrizeState.Ready)
            {
                if (UserProfile.instance.igcProfile.guest)
                {
                    if (!HasLocalInboxMessage(inboxMsgId_linkAccountToGetPrize))
                    {
                        var price = Catalog.instance.GetFreePackagePrize(Catalog.FreePackage.BecomePro);
                        var body = Localize.Get("Great! You can now make your account recoverable by linking your Email or Telegram and get {0} coins!", price);
                        var msg = new InboxMessage()
                        {
                            id = inboxMsgId_linkAccountToGetPrize,
                            body = body,
                            title = Localize.Get("Pro Prize"),
                            createdAt = CurrentUtc,
                            sender = Localize.Get("Mencherz")
                        };
                        AddLocalInboxMessage(msg);
                        OnInboxMessagesChanged?.Invoke();
                    }
                }
                else
                {
                    if (!HasLocalInboxMessage(inboxMsgId_claimProPrize))
                    {
                        RemoveLocalInboxMessage(inboxMsgId_linkAccountToGetPrize);
                        var price = Catalog.instance.GetFreePackagePrize(Catalog.FreePackage.BecomePro);
                        var body = Localize.Get("You are now a pro mencher, tap the button below and get {0} coins", price);
                        var msg = new InboxMessage()
                        {
                            id = inboxMsgId_claimProPrize,
                            body = body,
                            title = Localize.Get("Pro Prize"),
                            createdAt = CurrentUtc,
                            sender = Localize.Get("Mencherz"),
                            buttons = new List<RemoteButton>
                            {
                                new RemoteButton
                                {
                                    text = Localize.Get("Get Reward"),
                                    behaviour = RemoteButton.BehaviourType.Custom,
                                    data = new JObject
                                    {
                                        ["actionName"] = "claimProPrize",
                                    }
                                }
                            }
                        };
                        AddLocalInboxMessage(msg);
                        OnInboxMessagesChanged?.Invoke();
                    }
                }
            }
        }

        public virtual async Task ClaimProPrize()
        {

        }

        public virtual void BuyCoinPackage(string sku, Action<ApiException, int?> onResult)
        {
        }

        public virtual void BuyPremiumWheelOfFortune(Action<ApiException, int> onResult)
        {
        }

        public void UsePremiumWheelOfFortuneEconomy(int index)
        {
            var item = Catalog.instance.premiumWheelOfFortune.items[index];
            AnalyticsHandler.EarnedCoins(item, AnalyticsHandler.CoinEarnChannel.premium_wheel_of_fortune);
            UserProfile.instance.coins += item;
            UserProfile.instance.Save();
        }

        public virtual void UseGiftCode(string code, Action<ApiException, int?> onResult)
        {
        }

        public virtual void WatchVideo(Action<ApiException, bool> onResult)
        {
        }

        public virtual void ClaimWheelOfFortune()
        {

        }

        public virtual void ClaimFreePackage(Catalog.FreePackage pack)
        {
        }

        public virtual async Task BuyPiecePart(PiecePartType type, int id)
        {
        }

        public virtual void BuyChatPackage(int id)
        {
        }

        public virtual async Task CustomizePiece(int shape, int sigil, int gem)
        {
        }

        public virtual async Task BuyDie(int id)
        {
        }

        public virtual void EquipDie(int id)
        {
        }

        public virtual async Task ReportPlayer(string userId, string reportedUserId, string roomId, DateTime reportOn, Action<ApiException, bool> onResult)
        {
        }

        public void StartMatchEconomy(Match match, bool isClan)
        {
            int entry = match.entry;
            if (!isClan)
                UserProfile.instance.coins -= entry;
            UserProfile.instance.Save();
            var isProPrizeClaimed = UserProfile.instance.proPrizeState == ProPrizeState.Claimed;
            AnalyticsHandler.SpentCoins(entry, AnalyticsHandler.SpentCoinsChannel.match, isProPrizeClaimed);
            if (UserProfile.instance.isPro)
            {
                AnalyticsHandler.FirstMatchAfterPro($"{match.id}", UserProfile.instance.coins, isProPrizeClaimed);
            }
        }

        public void EndMatchEconomy(Match match, int prize, bool didWin, bool clanMatch, TimeSpan duration)
        {
            int id = match.id;
            if (id != (int)MatchId.offline && !clanMatch)
            {
                if (didWin)
                {
                    UserProfile.instance.coins += prize;
                    if (id != (int)MatchId.friendly)
                    {
                        UserProfile.instance.wins++;
                    }
                    else
                    {
                        UserProfile.instance.friendlyWins++;
                    }
                    AnalyticsHandler.EarnedCoins(prize, AnalyticsHandler.CoinEarnChannel.winning_prize);
                }
                else
                {
                    if (id != (int)MatchId.friendly)
                    {
                        UserProfile.instance.loses++;
                    }
                    else
                    {
                        UserProfile.instance.friendlyLoses++;
                    }
                }
            }
            UserProfile.instance.totalPlayMinutes += Mathf.RoundToInt((float)duration.TotalMinutes);
            UserProfile.instance.Save();
            if (id == (int)MatchId.offline || (didWin && !clanMatch))
            {
                AnalyticsHandler.WinGame($"{id}", Mathf.CeilToInt((float)duration.TotalMinutes));
            }
            UserProfile.instance.isPro = (UserProfile.instance.GetOnlineMatchCount(false) >= ProPrizeMinThreshold);
            UserProfile.instance.Save();
        }

        public void LeaveMatchEconomy(int matchId, TimeSpan duration, int piecesInDestination, bool isClanMatch)
        {
            if (duration.TotalMinutes < 0.0)
            {
                duration = default(TimeSpan);
            }
            UserProfile.instance.leaveCount++;
            if (!isClanMatch)
            {
                if (matchId != (int)MatchId.friendly)
                {
                    if (matchId != (int)MatchId.offline)
                    {
                        UserProfile.instance.loses++;
                    }
                }
                else
                {
                    UserProfile.instance.friendlyLoses++;
                }
            }
            UserProfile.instance.isPro = (UserProfile.instance.GetOnlineMatchCount(false) >= ProPrizeMinThreshold);
            UserProfile.instance.Save();
            AnalyticsHandler.LeaveGame($"{matchId}", Mathf.RoundToInt((float)duration.TotalMinutes), piecesInDestination);
        }

        public static bool firebaseReady = false;
        public async void setupFirebase()
        {
            Debug.Log("Checking firebase dependencies");
            var status = await FirebaseApp.CheckAndFixDependenciesAsync();
            if (status == DependencyStatus.Available)
            {
                Debug.LogWarning("Firebase dependencies are available");
                firebaseReady = true;
                try
                {
                    FirebaseMessaging.TokenReceived += (object sender, TokenReceivedEventArgs e) =>
                    {
                        Debug.Log($"FCM token received: {e.Token}");

                        registerPushToken(e.Token);
                    };

                    await FirebaseMessaging.SubscribeAsync($"/topics/news");
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
            }
            else
            {
                Debug.LogWarning($"Firebase dependencies are not available: {status}");
                firebaseReady = false;
            }
        }

        public void DoAfterUnpause(Action action)
        {
            if (action != null)
            {
                unpauseActions.Add(action);
            }
        }

        public virtual void Dispose()
        {
            Destroy(gameObject);
        }



        protected virtual void OnApplicationPause(bool pauseStatus)
        {
            if (!pauseStatus)
            {
                updateUtc();

                foreach (var a in unpauseActions)
                {
                    try
                    {
                        a();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError(ex);
                    }
                }
                unpauseActions.Clear();
            }
        }

        public virtual void ForceClose()
        {

        }

        protected virtual void OnDestroy()
        {
        }
    }
}
