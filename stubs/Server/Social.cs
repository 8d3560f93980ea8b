// Stand-in of the game's server: friends, the inbox and news, the league and the leaderboards.
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnector;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Account
    {
        public readonly List<InboxMessage> Inbox = new List<InboxMessage>();
        public readonly List<string> Friends = new List<string>();
    }

    /// <summary>
    /// A news item of Data/news.json, published that many hours before the server started
    /// </summary>
    public class NewsItem : News
    {
        public double hoursAgo;
    }

    /// <summary>
    /// The league of Data/league.json: it started that many hours before the server, runs for
    /// its hours, and its prizes can be claimed for claimHours after it ends
    /// </summary>
    public class LeagueConfig
    {
        public int id;
        public string name;
        public double startedHoursAgo, hours, claimHours;
        public List<CLeagueEntity.Groups> groups;
        public List<int> prizes;
    }

    /// <summary>
    /// A player in the league: the group they joined, their wins when they joined (each win since
    /// is a star) and whether they claimed the prize
    /// </summary>
    public class LeagueMember
    {
        public int groupId;
        public int winsAtStart;
        public bool claimed;
    }

    public partial class ServerState
    {
        public int FriendsLimit = 100;
        List<InboxMessage> inboxForAll;
        List<NewsItem> news;
        CLeagueEntity league;
        public readonly Dictionary<string, LeagueMember> LeagueMembers = new Dictionary<string, LeagueMember>();

        /// <summary>
        /// The messages of Data/inbox.json, which every player finds in the inbox
        /// </summary>
        public List<InboxMessage> InboxForAll
        {
            get
            {
                lock (Lock)
                {
                    if (inboxForAll == null)
                    {
                        inboxForAll = Read<List<InboxMessage>>("inbox.json");
                        inboxForAll.ForEach(x => x.createdAt = DateTime.UtcNow);
                    }
                    return inboxForAll;
                }
            }
        }

        public List<NewsItem> News
        {
            get
            {
                lock (Lock)
                {
                    if (news == null)
                    {
                        news = Read<List<NewsItem>>("news.json");
                        news.ForEach(x => x.createdAt = DateTime.UtcNow.AddHours(-x.hoursAgo));
                    }
                    return news;
                }
            }
        }

        public CLeagueEntity League
        {
            get
            {
                lock (Lock)
                {
                    if (league == null)
                    {
                        var config = Read<LeagueConfig>("league.json");
                        var start = DateTime.UtcNow.AddHours(-config.startedHoursAgo);
                        league = new CLeagueEntity
                        {
                            id = config.id,
                            name = config.name,
                            publishDate = start,
                            showDate = start,
                            startDate = start,
                            fixDate = start.AddHours(config.hours),
                            endDate = start.AddHours(config.hours),
                            expiryDate = start.AddHours(config.hours + config.claimHours),
                            groups = config.groups,
                            prizes = config.prizes
                        };
                    }
                    return league;
                }
            }
        }
    }

    public static class Social
    {
        const string Sender = "Support";

        static readonly Dictionary<string, Func<UserProfile, long>> leaderboards = new Dictionary<string, Func<UserProfile, long>>
        {
            { "wins", x => x.wins },
            { "friendlyWins", x => x.friendlyWins },
        };

        public static void Map(WebApplication app)
        {
            var serverState = (ServerState)app.Services.GetService(typeof(ServerState));
            serverState.InitDataParts.Add((account, data) =>
                data.profile.friends = account.Friends.Select(x => Basic(serverState.Accounts[x].Profile)).ToList());

            Api.Post(app, "/general/getInboxMessages", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                var forAll = state.InboxForAll;
                lock (state.Lock)
                    return account.Inbox.Concat(forAll).OrderByDescending(x => x.createdAt).ToList();
            });

            Api.Get(app, "/general/notices/news", async context =>
            {
                Api.User(context);
                var state = Api.State(context);
                var language = (string)context.Request.Headers["lang"] ?? Localize.Language.english.ToString();
                var platform = (string)context.Request.Query["platform"] ?? "";
                var version = (string)context.Request.Query["clientVersion"] ?? "";
                return state.News
                    .Where(x => x.language.ToString() == language)
                    .Where(x => x.platforms == null || x.platforms.Any(p => string.Equals(p, platform, StringComparison.OrdinalIgnoreCase)))
                    .Where(x => (x.minVersion == null || ParseVersion(version) >= ParseVersion(x.minVersion)) && (x.maxVersion == null || ParseVersion(version) <= ParseVersion(x.maxVersion)))
                    .OrderByDescending(x => x.createdAt)
                    .Select(x => new { x.createdAt, x.language, x.minVersion, x.maxVersion, x.platforms, x.title, x.message, x.imageUrl, x.buttons })
                    .ToList();
            });

            Api.Post(app, "/leaderboard/CLeagueRequest", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                var league = state.League;
                if (league.expiryDate < DateTime.UtcNow)
                    return new CLeagueResult { cLeagues = new List<CLeagueData>() };
                return new CLeagueResult { cLeagues = new List<CLeagueData> { LeagueData(state, account) } };
            });

            Api.Post(app, "/leaderboard/cLeagueDetailRequest", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                var league = state.League;
                return new CLeagueDetailResult { cLeague = league.expiryDate < DateTime.UtcNow ? null : LeagueData(state, account) };
            });

            Api.Post(app, "/leaderboard/cLeaguePrizeClaim", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<CLeaguePrizeClaim>(context) ?? new CLeaguePrizeClaim();
                var state = Api.State(context);
                var league = state.League;
                var now = DateTime.UtcNow;
                if (now < league.endDate)
                    throw new ApiError(400, "league-running", "The league has not ended yet");
                if (now > league.expiryDate)
                    throw new ApiError(400, "league-expired", "The league prizes have expired");
                var data = LeagueData(state, account);
                lock (state.Lock)
                {
                    // The client names the player's group (their "league" on the screen)
                    var member = state.LeagueMembers[account.UserId];
                    if (request.cLeagueId != member.groupId.ToString())
                        throw new ApiError(404, "unknown-league", "This league is not available");
                    if (member.claimed)
                        throw new ApiError(400, "league-claimed", "You have already got your league prize");
                    if (data.yourPrize <= 0)
                        throw new ApiError(400, "no-league-prize", "Your league did not win a prize");
                    member.claimed = true;
                    account.Profile.coins += data.yourPrize;
                }
                data.state = CLeagueData.State.claimed;
                return new CLeaguePrizeClaimResult
                {
                    cLeagueId = request.cLeagueId,
                    done = true,
                    addedCoin = (int)data.yourPrize,
                    txt = $"You got {data.yourPrize} coins!",
                    league = data
                };
            });

            Api.Post(app, "/leaderboard/getLeaderboard", async context =>
            {
                var account = Api.User(context);
                var name = (await Api.Body<LeaderBoardRequest>(context))?.name ?? "";
                if (!leaderboards.TryGetValue(name, out var score))
                    throw new ApiError(404, "unknown-leaderboard", "This leaderboard does not exist");
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var rows = state.Accounts.Values.Where(x => x.Profile != null)
                        .OrderByDescending(x => score(x.Profile)).ThenBy(x => x.UserId)
                        .Select((x, i) => Row(x.Profile, i + 1, score(x.Profile))).ToList();
                    var mine = rows.FindIndex(x => x.userId == account.UserId);
                    return new MencherzLeaderboard
                    {
                        nextReset = DateTime.MaxValue,
                        endDate = DateTime.MaxValue,
                        topUsers = rows.Take(10).ToList(),
                        aroundUsers = rows.Skip(Math.Max(0, mine - 2)).Take(5).ToList(),
                        prizes = state.Catalog.leaderboardPrizes.OrderBy(x => x.Key).Select(x => x.Value).ToList()
                    };
                }
            });

            Api.Post(app, "/friendList/getFriends", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return account.Friends.Select(x => state.Accounts[x].Profile).Select(Basic).ToList();
            });

            Api.Post(app, "/friendList/checkFriendsOnline", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                List<string> friends;
                lock (state.Lock)
                    friends = account.Friends.ToList();
                return friends.ToDictionary(x => x, x => Push.IsOnline(state, x));
            });

            Api.Post(app, "/friendList/searchUsers", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var keyword = ((string)body["keyword"] ?? "").Trim();
                var page = Math.Max(0, (int?)body["page"] ?? 0);
                var pageSize = Math.Clamp((int?)body["pageSize"] ?? 20, 1, 50);
                var state = Api.State(context);
                if (keyword.Length == 0)
                    return new List<BasicUserProfile>();
                lock (state.Lock)
                    return state.Accounts.Values
                        .Where(x => x != account && x.Profile != null)
                        .Select(x => Basic(x.Profile))
                        .Where(x => x.displayName.Contains(keyword, StringComparison.OrdinalIgnoreCase) || string.Equals(x.referralCode, keyword, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.displayName)
                        .Skip(page * pageSize).Take(pageSize).ToList();
            });

            Api.Post(app, "/friendList/editFriends", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var add = (bool?)body["add"] ?? false;
                var friendId = (string)body["friendId"];
                var state = Api.State(context);
                lock (state.Lock)
                {
                    if (!add)
                    {
                        account.Friends.Remove(friendId);
                        return "OK";
                    }
                    if (friendId == null || friendId == account.UserId || !state.Accounts.ContainsKey(friendId))
                        throw new ApiError(404, "unknown-user", "User not found");
                    if (account.Friends.Contains(friendId))
                        return "OK";
                    if (account.Friends.Count >= state.FriendsLimit)
                        throw new ApiError(400, "friends-limit", "You have reached the maximum number of friends");
                    account.Friends.Add(friendId);
                    return "OK";
                }
            });
        }

        /// <summary>
        /// Puts a message in the player's inbox and sends it to them if they are online
        /// </summary>
        public static void SendInboxMessage(ServerState state, Account account, string title, string body)
        {
            var message = new InboxMessage { id = ServerState.NewId(), createdAt = DateTime.UtcNow, sender = Sender, title = title, body = body };
            lock (state.Lock)
                account.Inbox.Add(message);
            Push.Send(state, account.UserId, "NewInboxMessage", message);
        }

        /// <summary>
        /// The league as the player sees it: the groups ranked by the stars (wins since joining)
        /// of their members, the player's group, stars, prize and the best of their group
        /// </summary>
        static CLeagueData LeagueData(ServerState state, Account account)
        {
            var league = state.League;
            var now = DateTime.UtcNow;
            lock (state.Lock)
            {
                if (!state.LeagueMembers.TryGetValue(account.UserId, out var me))
                {
                    var sizes = league.groups.ToDictionary(x => x.id, x => state.LeagueMembers.Values.Count(m => m.groupId == x.id));
                    var group = league.groups.OrderBy(x => sizes[x.id]).ThenBy(x => x.id).First();
                    state.LeagueMembers[account.UserId] = me = new LeagueMember { groupId = group.id, winsAtStart = account.Profile.wins };
                }

                var members = state.LeagueMembers.Select(x => (profile: state.Accounts[x.Key].Profile, member: x.Value))
                    .Select(x => (x.profile, x.member, stars: Math.Max(0, x.profile.wins - x.member.winsAtStart))).ToList();
                var groups = league.groups.Select(g => new CLeagueData.GroupsData
                {
                    id = g.id,
                    size = members.Count(m => m.member.groupId == g.id),
                    star = members.Where(m => m.member.groupId == g.id).Sum(m => m.stars)
                }).OrderByDescending(x => x.star).ThenBy(x => x.id).ToList();
                for (int i = 0; i < groups.Count; i++)
                    groups[i].prize = i < league.prizes.Count ? league.prizes[i] : 0;

                return new CLeagueData
                {
                    id = league.id.ToString(),
                    config = league,
                    state = me.claimed ? CLeagueData.State.claimed : now < league.startDate ? CLeagueData.State.pending : now < league.endDate ? CLeagueData.State.runing : CLeagueData.State.closed,
                    groups = groups,
                    yourGroupId = me.groupId,
                    yourStar = Math.Max(0, account.Profile.wins - me.winsAtStart),
                    yourPrize = groups.First(x => x.id == me.groupId).prize,
                    bests = members.Where(m => m.member.groupId == me.groupId).OrderByDescending(m => m.stars).Take(3).Select(m => Basic(m.profile).displayName).ToList()
                };
            }
        }

        /// <summary>
        /// What other players see of a player
        /// </summary>
        public static BasicUserProfile Basic(UserProfile profile) => Basic(profile, new BasicUserProfile());

        /// <summary>
        /// Fills what other players see of the player into the profile given
        /// </summary>
        public static T Basic<T>(UserProfile profile, T to) where T : BasicUserProfile
        {
            to.userId = profile.userId;
            to.username = profile.username;
            to.displayName = string.IsNullOrEmpty(profile.username) && profile.referralCode == null ? "guest" : profile.displayName;
            to.guest = profile.guest;
            to.referralCode = profile.referralCode;
            to.wins = profile.wins;
            to.loses = profile.loses;
            to.shape = profile.shape;
            to.sigil = profile.sigil;
            to.gem = profile.gem;
            to.die = profile.die;
            to.clan_id = profile.clan_id;
            return to;
        }

        static LeaderboardUserProfile Row(UserProfile profile, int rank, long score)
        {
            var basic = Basic(profile);
            return new LeaderboardUserProfile
            {
                userId = basic.userId, username = basic.username, displayName = basic.displayName, guest = basic.guest,
                referralCode = basic.referralCode, wins = basic.wins, loses = basic.loses, shape = basic.shape,
                sigil = basic.sigil, gem = basic.gem, die = basic.die, clan_id = basic.clan_id, rank = rank, score = score
            };
        }

        static Version ParseVersion(string text) => System.Version.TryParse(text, out var v) ? v : new Version(0, 0);
    }
}
