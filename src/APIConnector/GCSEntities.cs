/*
 * Defines request and result types for init, purchases, leagues, leaderboards and name changes,
 * plus the match, invitation and notice models. RemoteButton turns its untyped data payload into a
 * typed NoticeBehaviourData subclass chosen by its behaviour value. UserProfile holds the local
 * player's state as a static instance, loaded from and saved to Unity PlayerPrefs as JSON and
 * updated in place by Populate. Its helpers answer questions about ownership, friends, muting,
 * reporting and video-ad counts. Profiles are copied by a JSON round-trip rather than field by
 * field, so only members Json.NET serializes carry over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using EvvodexUnity.Models;

namespace APIConnector
{
    /// <summary>
    /// Base for results that report success through done.
    /// </summary>
    public class BoleanResponse
    {
        public bool done;
    }

    public class InitDataRequest
    {
        public string platform;
        public string app;
        public string uuid;
        public string clientVersion;
        public int catalogVersion;
        public Localize.Language language;
        
        public override string ToString()
        {
            return "[InitDataRequest]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class InitData
    {
        public TimeSpan PendingRoomTimeout = TimeSpan.FromSeconds(10);
        public UserProfile profile;
        public DateTime serverTime;
        public List<Notice> notices;
        public Catalog catalog;
        public EvvodexUnity.Internal.PrivelixGameCenter.IGCProfile igcProfile;
        public int friendsLimit;

        public List<SpecialPackage> specialPackages;

        public List<EventGame> events;

        public Clan clan;
        public string PendingRoomId;  
        public int PendingVersion;   
        
        public override string ToString()
        {
            return "[InitData]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class BuyCoinPackageRequest
    {
        public string token;
        public string sku;
        public Newtonsoft.Json.Linq.JToken metaData;
        public string market;
    }

    public class BuyCoinPackageResponse : BoleanResponse
    {
        public int addedCoin;
    }

    public class BuySpecialPackageRequest
    {
        public int packId;
        public string token;
        public string sku;
        public Newtonsoft.Json.Linq.JToken metaData;
        public string market;
    }

    public class BuySpecialPackageResponse : BoleanResponse
    {
        public int addedCoin;
        public List<BuyableItem> addedItems;
        public List<string> bought_special_packages;
    }

    public class RequestMatch
    {
        public string trackId;
        public int? eventId;
        public int? matchId;
    }

    public class EditNameRequest
    {
        public string newName;
    }

    public class EditNameResult
    {
        public string newName;
        public int nameChangesRemaining;
    }
    
    public class LeaderBoardRequest
    {
        public string name;
    }

    public class CLeagueRequest
    {
        public State state;

        public enum State
        {
            HaveNothing = 0,
            InitMenu = 1,
            ClickOnIcon = 2,
            AfterWin = 3
        }
    }

    public class CLeagueEntity
    {
        public int id;
        public DateTime publishDate;
        public DateTime showDate;
        public DateTime fixDate;
        public DateTime startDate;
        public DateTime endDate;
        public DateTime expiryDate;
        public List<CLeagueEntity.Groups> groups;
        public List<int> prizes;
        public string name;

        public class Groups
        {
            public int id;
            public string name;
            public int iconId;
        }
    }

    public class CLeagueData
    {
        /// <summary>
        /// Keeps runing when a payload omits state, because Json.NET leaves the initializer's value
        /// in place.
        /// </summary>
        public State state = State.runing;
        public string id;
        public CLeagueEntity config;
        public List<GroupsData> groups;
        public long yourStar;
        public long yourPrize;
        public List<string> bests;
        public int yourGroupId;

        public class GroupsData
        {
            public int id;
            public int star;
            public int prize;
            public int size;
        }

        public enum State
        {
            pending = 1,
            runing = 2,
            closed = 3,
            claimed = 4,
            removed = 5


        }
    }

    public class CLeagueResult
    {
        public List<CLeagueData> cLeagues;
    }

    public class CLeagueDetailRequest
    {
        public string cLeagueId;
        public CLeagueRequest.State state;
    }

    public class CLeagueDetailResult
    {
        public CLeagueData cLeague;
    }

    public class CLeaguePrizeClaim
    {
        public string cLeagueId;
    }

    public class CLeaguePrizeClaimResult
    {
        public string cLeagueId;
        public bool done;
        public string txt;
        public int addedCoin;
        public CLeagueData league;
    }

    public enum MatchId
    {
        matchMaking0 = 0,
        matchMaking1 = 1,
        matchMaking2 = 2,
        matchMakingVIP = 3,

        friendly = 100,
        
        coOp = 101,

        matcher_2_2 = 500,
        matcher_48_64 = 501,

        /// <summary>
        /// Uses -1, the same id that Catalog.getMatch gives its placeholder match and stores under
        /// this key.
        /// </summary>
        offline = -1,

        scoreEvent = 1010,
    }

    public class Match : BaseEntity
    {
        [DbName(isPk = true)] public int id;

        [DbName] public string name;

        [DbName] public bool active;

        [DbName] public int entry;

        [DbName] public int prize;

        [DbName] public int preMatchSeconds;

        [DbName] public GameMode gameMode;

        [DbName] public int mapId;
        [DbName] public bool textChatOpen;

        [DbName] public bool proRequired;

        [DbName] public bool hasTimer;
        [DbName] public int timerSeconds;
        /// <summary>
        /// Not DbName-marked; stays 4 unless a payload sets it.
        /// </summary>
        public int pieceCount = 4;

        private static string table_names = "match";

        public enum GameMode
        {
            normal = 0,
            coop = 1
        }
    }

    public class MatchInvitation
    {
        public GamePlayUserProfile sender;
        public List<GamePlayUserProfile> participants;
        public DateTime expirationTime;
        public string invitationId;
        public MatchId matchId;


        /// <summary>
        /// Starts empty, so status entries can be added without a null check.
        /// </summary>
        public Dictionary<string, Status> participantsStatus = new Dictionary<string, Status>();


        public Action<bool, GamePlayUserProfile> OnUserResponse;
        public Action<NetworkMatch> OnReadyToStart;
        public Action OnParticipantsStatusChanged;
        public Action<ApiException> OnFailed;

        /// <summary>
        /// Clears all four callbacks at once, so handlers attached earlier stop receiving events.
        /// Any code invoking them afterwards has to null-check.
        /// </summary>
        public void RemoveAllListeners()
        {
            OnFailed = null;
            OnUserResponse = null;
            OnReadyToStart = null;
            OnParticipantsStatusChanged = null;
        }

        /// <summary>
        /// Does nothing here and ignores args.
        /// </summary>
        public virtual void Init(params object[] args)
        {
        }

        /// <summary>
        /// Accept, Reject, Cancel and EarlyStart have empty bodies here, so on a plain
        /// MatchInvitation onResult is never invoked. Behaviour comes only from an overriding
        /// class.
        /// </summary>
        public virtual void Accept(Action<ApiException, bool> onResult)
        {
        }

        public virtual void Reject(Action<ApiException, bool> onResult)
        {
        }

        public virtual void Cancel(Action<ApiException, bool> onResult)
        {
        }

        public virtual void EarlyStart(Action<ApiException, bool> onResult)
        {
        }


        public enum Status
        {
            Pending,
            Accepted,
            Rejected
        }
    }

    public class MencherzLeaderboard
    {
        public DateTime nextReset;
        public DateTime endDate;
        public List<LeaderboardUserProfile> topUsers;
        public List<LeaderboardUserProfile> aroundUsers;
        public List<int> prizes;
    }
    
    public class MencherzClanLeaderboard
    {
        public DateTime nextReset;
        public DateTime endDate;
        public List<LeaderboardClanProfile> topClans;
        public List<LeaderboardClanProfile> aroundClans;
        public Dictionary<int,List<TempTrophies>> prizes;
    }

    public class TempTrophies
    {
        public enum TempBuyableItemType
        {
            Shape,
            Sigil,
            Gem,
            Die,
            ChatPack,
            ClanShape,
            ClanSigil,
            ClanGem,
            Coin,
            ClanBadge
        }

        public TempBuyableItemType type;
        public int id;
    }

    public class NetworkMatch
    {
        public enum ConnectionMode
        {
            GCS_Normal,
            GCS_Room
        }

        public ConnectionMode connectionMode;
        public string address;
        public string roomId;
        public Match match;
        public List<GamePlayUserProfile> participants;

        /// <summary>
        /// Linear scan that returns the first participant with that userId, or -1 when none
        /// matches. A null participants list throws.
        /// </summary>
        public int GetTeamIndex(string userId)
        {
            foreach (var profile in participants)
            {
                if (profile.userId == userId)
                {
                    return profile.teamIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reverse lookup that returns the first match when several share a team index. It returns
        /// an empty string, not null, when none matches.
        /// </summary>
        public string GetUserId(int teamIndex)
        {
            foreach (var profile in participants)
            {
                if (profile.teamIndex == teamIndex)
                {
                    return profile.userId;
                }
            }

            return "";
        }
    }

    public class Notice
    {
        public DateTime createdAt;
        public Localize.Language language;
        public string minVersion;
        public string maxVersion;
        public List<string> platforms;
        public string title;
        public string body;
        public bool showOnce;
        /// <summary>
        /// Defaults to empty, so a notice without buttons can be iterated directly.
        /// </summary>
        public List<RemoteButton> buttons = new List<RemoteButton>();
    }

    public class RemoteButton
    {
        public enum BehaviourType
        {
            None,
            Close,
            OpenUrl,
            CallApi,
            GoToMenu,
            Custom,
            Reload
        }

        public BehaviourType behaviour;
        public string text;
        public Newtonsoft.Json.Linq.JToken data;

        /// <summary>
        /// Maps each BehaviourType to the NoticeBehaviourData subclass its data payload is read
        /// into.
        /// </summary>
        private static readonly Dictionary<BehaviourType, Type> typeMap = new Dictionary<BehaviourType, Type>
        {
            {BehaviourType.None, typeof(NoticeBehaviourData.None)},
            {BehaviourType.Close, typeof(NoticeBehaviourData.Close)},
            {BehaviourType.OpenUrl, typeof(NoticeBehaviourData.OpenUrl)},
            {BehaviourType.CallApi, typeof(NoticeBehaviourData.CallApi)},
            {BehaviourType.GoToMenu, typeof(NoticeBehaviourData.GoToMenu)},
            {BehaviourType.Custom, typeof(NoticeBehaviourData.Custom)},
            {BehaviourType.Reload, typeof(NoticeBehaviourData.Reload)}
        };

        /// <summary>
        /// Takes the target type from typeMap, falling back to None for a value missing from the
        /// map, then has Json.NET convert data into it. For example, OpenUrl with data holding a
        /// url property yields an OpenUrl whose url is set. A null data field throws
        /// NullReferenceException, since ToObject is called on it.
        /// </summary>
        public NoticeBehaviourData GetBehaviourData()
        {
            if (!typeMap.TryGetValue(behaviour, out var type))
                type = typeof(NoticeBehaviourData.None);
            return data.ToObject(type) as NoticeBehaviourData;
        }
    }

    /// <summary>
    /// Base for button payloads; each concrete subclass carries the fields its behaviour uses.
    /// </summary>
    public class NoticeBehaviourData
    {
        public class None : NoticeBehaviourData
        {
        }

        public class Close : NoticeBehaviourData
        {
        }

        public class OpenUrl : NoticeBehaviourData
        {
            public string url;
        }

        public class CallApi : NoticeBehaviourData
        {
            public string method;
            public string url;
            public Newtonsoft.Json.Linq.JToken data;
        }

        public class GoToMenu : NoticeBehaviourData
        {
            public string path;
        }

        public class Custom : NoticeBehaviourData
        {
            public Newtonsoft.Json.Linq.JToken data;
        }

        public class Reload : NoticeBehaviourData
        {
        }
    }

    public class SpecialPackage
    {
        public int id;
        public List<Item> items;
        public int toman;
        public int cents;
        public bool published;
        public string targetSku;
        public DateTime expiryDate;
        /// <summary>
        /// Shared list of offered packages; getFirst returns null while it is unset.
        /// </summary>
        public static List<SpecialPackage> data;

        /// <summary>
        /// Walks data in order and returns the first package whose id, as a string, is not in the
        /// current user's bought_special_packages. A null bought list lets the first package
        /// through. For example, ids 3 and 5 with bought ["3"] return package 5, and with both
        /// bought it returns null.
        /// </summary>
        public static SpecialPackage getFirst()
        {
            if (data == null)
                return null;
            foreach (var p in data)
            {
                if (UserProfile.instance.bought_special_packages != null)
                    if (UserProfile.instance.bought_special_packages.Contains(p.id.ToString()))
                        continue;
                return p;
            }

            return null;
        }

        public class Item
        {
            public Type type;

            public int? coins;
            public BuyableItem bitem;

            public enum Type
            {
                Coin = 1,
                BuyableItem = 2,
            }
        }
    }

    public class BasicUserProfile
    {
        public string userId;
        public string username;
        /// <summary>
        /// Starts empty rather than null; SpecialPackage.getFirst reads it on the current profile.
        /// </summary>
        public List<string> bought_special_packages = new List<string>();

        private string _displayName;

        /// <summary>
        /// Computed on first read and cached while non-empty. A guest gets "guest" plus the decimal
        /// value of referralCode from its fourth character on, read as hex: "abc1F" gives "1F", 31,
        /// "guest31". Others get username. Parsing throws when referralCode is null, three
        /// characters or fewer, or not hex from there on. Json.NET reads this public property when
        /// serializing, so it also runs during ToString, Save and the clone methods.
        /// </summary>
        public string displayName
        {
            get
            {
                if (string.IsNullOrEmpty(_displayName))
                    _displayName = guest ? "guest" + int.Parse(referralCode.Substring(3), System.Globalization.NumberStyles.HexNumber) : username;
                return _displayName;
            }
            set => _displayName = value;
        }

        public bool guest;
        public string referralCode;

        public int wins;

        public int loses;

        public int shape;
        public int sigil;
        public int gem;
        public int die;
        public string clan_id;

        public Clan clan;

        /// <summary>
        /// Compares with whatever UserProfile.instance returns, so it throws if that is null.
        /// </summary>
        public bool isCurrentProfile()
        {
            return userId == UserProfile.instance.userId;
        }

        public override string ToString()
        {
            return "[BasicUserProfile]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Copies through a JSON round-trip into a separate GamePlayUserProfile, so only members
        /// serialized here that also exist on the target carry over. It then sets teamIndex, which
        /// is 0 by default.
        /// </summary>
        public GamePlayUserProfile GetGamePlayClone(int teamIndex = 0)
        {
            var result = JsonConvert.DeserializeObject<GamePlayUserProfile>(JsonConvert.SerializeObject(this));
            result.teamIndex = teamIndex;
            return result;
        }
    }

    public class UserProfile : BasicUserProfile
    {
        public DateTime createdAt;

        public EvvodexUnity.Internal.PrivelixGameCenter.IGCProfile igcProfile;
        public long sequenceId;

        public int friendlyWins;

        public int friendlyLoses;

        public int leaveCount;
        public bool isPro;
        public ProPrizeState proPrizeState;
        public long totalPlayMinutes;

        public string clan_id;
        

        public long coins;
        public int tickets;
        public DateTime last_ticket;
        public int tutorialStep;
        public bool banned;
        public bool usedReferral;
        public string segment;
        public int videoAdCounter;
        public DateTime nextAvailableVideo;
        public int nameChangesRemaining;

        public List<int> ownedShapes;
        public List<int> ownedSigils;
        public List<int> ownedGems;
        public List<int> ownedClanShapes;
        public List<int> ownedClanSigils;
        public List<int> ownedClanGems;
        public List<int> ownedChatPackages;

        public List<int> ownedDice;

        public List<string> mutedUsers;
        /// <summary>
        /// Maps a user id to its report time; IsUserReported drops entries older than two whole
        /// days.
        /// </summary>
        public Dictionary<string, DateTime> reportedClanUsers;
        public Dictionary<string, DateTime> reportedGameUsers;

        public string pendingRoomId;
        public int PendingVersion;
        public TimeSpan PendingRoomTimeout = TimeSpan.FromSeconds(10);

        public UserWheelOfFortune wheelOfFortune;

        public List<Catalog.FreePackage> usedFreePackages;

        public List<BasicUserProfile> friends;

        private static UserProfile _instance;

        /// <summary>
        /// Reads the JSON stored under "APIConnector.UserProfile", the key that Save writes. With
        /// no stored key, it creates an empty placeholder profile. If the stored text fails to
        /// deserialize, it logs a warning and returns null; _instance stays null, so the next read
        /// tries again.
        /// </summary>
        public static UserProfile instance
        {
            get
            {
                if (_instance == null)
                {
                    if (UnityEngine.PlayerPrefs.HasKey(nameof(APIConnector) + "." + nameof(UserProfile)))
                    {
                        try
                        {
                            _instance = JsonConvert.DeserializeObject<UserProfile>(
                                UnityEngine.PlayerPrefs.GetString(nameof(APIConnector) + "." + nameof(UserProfile)));
                        }
                        catch (Exception e)
                        {
                            UnityEngine.Debug.LogWarning("Could not load cached user profile: " + e);
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("Using a placeholder user profile");
                        _instance = new UserProfile();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Overwrites this object's members from the token in place. With Replace, lists and
        /// dictionaries in the token replace the existing ones instead of being merged into them.
        /// Members absent from the token keep their values, and nothing is saved.
        /// </summary>
        public void Populate(Newtonsoft.Json.Linq.JToken profile)
        {
            var serializer = Newtonsoft.Json.JsonSerializer.CreateDefault();
            serializer.ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace;
            using (var reader = profile.CreateReader())
            {
                serializer.Populate(reader, this);
            }
        }

        /// <summary>
        /// Also true for the placeholder profile; false when stored profile text could not be
        /// turned into a profile.
        /// </summary>
        public static bool hasCachedProfile
        {
            get { return instance != null; }
        }

        /// <summary>
        /// For example, 3 wins, 2 losses, 1 friendly win and 1 friendly loss give 7 with friendly
        /// matches and 5 without.
        /// </summary>
        public int GetOnlineMatchCount(bool includeFriendlyMatches)
        {
            return includeFriendlyMatches ? wins + loses + friendlyWins + friendlyLoses : wins + loses;
        }

        /// <summary>
        /// Works on the static instance, not this object. Once the 24-hour window has passed, it
        /// zeroes the counter, starts a new window 24 hours from now and saves. The result is the
        /// daily limit minus the counter, clamped to 0..limit, so limit 5 with counter 7 gives 0.
        /// </summary>
        public int GetRemainingVideoCount()
        {
            if (ApiConnector.CurrentUtc >= instance.nextAvailableVideo)
            {
                instance.videoAdCounter = 0;
                instance.nextAvailableVideo = ApiConnector.CurrentUtc.AddHours(24);
                instance.Save();
            }

            return UnityEngine.Mathf.Clamp(Catalog.instance.videoAdDailyLimit - instance.videoAdCounter, 0,
                Catalog.instance.videoAdDailyLimit);
        }

        public bool IsFreePackageUsed(Catalog.FreePackage pack)
        {
            return usedFreePackages.Contains(pack);
        }

        /// <summary>
        /// Creates and saves a missing friends list, then searches it linearly by userId.
        /// </summary>
        public bool IsFriendsWith(string userId)
        {
            if (friends == null)
            {
                friends = new List<BasicUserProfile>();
                Save();
            }

            foreach (var friend in friends)
            {
                if (friend.userId == userId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Personal parts are checked against this profile's owned lists. Clan parts are checked
        /// against the clan of the static instance, and give false when that profile has no clan.
        /// Any other type gives false.
        /// </summary>
        public bool HasPiecePart(PiecePartType type, int id)
        {
            switch (type)
            {
                case PiecePartType.Shape:
                    return ownedShapes.Contains(id);
                case PiecePartType.Sigil:
                    return ownedSigils.Contains(id);
                case PiecePartType.Gem:
                    return ownedGems.Contains(id);
                case PiecePartType.ClanShape:
                    if (instance.clan == null) return false;
                    return instance.clan.ownedClanShapes.Contains(id);
                case PiecePartType.ClanSigil:
                    if (instance.clan == null) return false;
                    return instance.clan.ownedClanSigils.Contains(id);
                case PiecePartType.ClanGem:
                    if (instance.clan == null) return false;
                    return instance.clan.ownedClanGems.Contains(id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only Shape and Sigil have their own checks; every other type, clan types included, is
        /// compared with gem.
        /// </summary>
        public bool IsCurrentPiecePart(PiecePartType type, int id)
        {
            if (type == PiecePartType.Shape)
                return shape == id;
            if (type == PiecePartType.Sigil)
                return sigil == id;
            return gem == id;
        }

        public bool HasChatPackage(int id)
        {
            return ownedChatPackages.Contains(id);
        }

        public bool HasDie(int id)
        {
            return ownedDice.Contains(id);
        }


        /// <summary>
        /// Makes this object the shared instance, writes its JSON under the key the instance getter
        /// reads, and flushes PlayerPrefs to disk.
        /// </summary>
        public void Save()
        {
            _instance = this;

            UnityEngine.PlayerPrefs.SetString(nameof(APIConnector) + "." + nameof(UserProfile),
                JsonConvert.SerializeObject(this));
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>
        /// Calling twice adds the same id twice, and the change is not saved.
        /// </summary>
        public void MuteUser(string userId)
        {
            if (mutedUsers == null) mutedUsers = new List<string>();

            mutedUsers.Add(userId);
        }

        public bool IsUserMuted(string userId)
        {
            if (mutedUsers == null)
            {
                mutedUsers = new List<string>();
                return false;
            }

            return mutedUsers.Contains(userId);
        }

        /// <summary>
        /// Creates both dictionaries first when missing. Dictionary.Add throws ArgumentException if
        /// the user is already in the chosen dictionary, and nothing is saved.
        /// </summary>
        public void ReportUser(string userId, DateTime time, bool clanReport)
        {
            if (reportedClanUsers == null) reportedClanUsers = new Dictionary<string, DateTime>();
            if (reportedGameUsers == null) reportedGameUsers = new Dictionary<string, DateTime>();

            if (clanReport)
                reportedClanUsers.Add(userId, time);
            else
                reportedGameUsers.Add(userId, time);
        }

        /// <summary>
        /// Purges stale entries from the chosen dictionary before the lookup and stores the purged
        /// copy back in its field.
        /// </summary>
        public bool IsUserReported(string userId, bool clanReport)
        {
            if (reportedClanUsers == null) reportedClanUsers = new Dictionary<string, DateTime>();
            if (reportedGameUsers == null) reportedGameUsers = new Dictionary<string, DateTime>();

            var selectedUsersList = clanReport ? reportedClanUsers : reportedGameUsers;

            if (selectedUsersList.Count > 0)
            {
                selectedUsersList = purgeReportedUsers(selectedUsersList);
                if (clanReport)
                    reportedClanUsers = selectedUsersList;
                else
                    reportedGameUsers = selectedUsersList;
            }

            return selectedUsersList.ContainsKey(userId);
        }

        /// <summary>
        /// Drops entries whose age in whole days exceeds 1: a report 47 hours old has Days 1 and
        /// stays, while one 48 hours old has Days 2 and goes. Removal is done on a copy, because
        /// removing from the dictionary being enumerated would throw InvalidOperationException.
        /// </summary>
        private Dictionary<string, DateTime> purgeReportedUsers(Dictionary<string, DateTime> old)
        {
            var newdictionary = new Dictionary<string, DateTime>(old);

            foreach (var keyValuePair in old)
            {
                if ((ApiConnector.CurrentUtc - keyValuePair.Value).Days > 1) newdictionary.Remove(keyValuePair.Key);
            }

            return newdictionary;
        }

        public override string ToString()
        {
            return "[UserProfile]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Uses the same JSON round-trip as GetGamePlayClone, keeping only members BasicUserProfile
        /// declares.
        /// </summary>
        public BasicUserProfile GetBasicClone()
        {
            return JsonConvert.DeserializeObject<BasicUserProfile>(JsonConvert.SerializeObject(this));
        }
    }
}
