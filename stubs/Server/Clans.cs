// Stand-in of the game's server: clans (members with roles, join requests, chat, badge items), clan
// tickets, the clans leaderboard and the clan match, which pairs clan match requests into rooms.
// Clans are kept as the game's own Clan class; its rules are in Data/clans.json.
using System;
using System.Collections.Generic;
using System.Linq;
using APIConnector;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Role = Clan.ClanRoleEnum;
using ItemType = APIConnector.BuyableItem.BuyableItemType;

namespace Server
{
    public class ClanRules
    {
        public int maxClanSize, maxCoLeaders;
        public int nameMinLength, nameMaxLength, descriptionMaxLength;
        public int chatMinLength, chatMaxLength, chatHistory;
        public double chatCooldownSeconds;
        public int listSize, leaderboardSize;
        public double teammateWaitSeconds, opponentWaitSeconds;
        public int trophiesPerWin;
        public Dictionary<int, List<TempTrophies>> leaderboardPrizes;
    }

    public partial class Account
    {
        public DateTime LastClanChat;
    }

    /// <summary>
    /// A clan match request: a member waiting for a teammate of the clan, a team of two waiting
    /// for another clan's team, or a solo player waiting for another clan's solo player
    /// </summary>
    public class ClanTracker
    {
        public enum Stage { Teammate, Team, Solo }

        public readonly string Id = ServerState.NewId();
        public readonly Stage Phase;
        public readonly long ClanId;
        public readonly List<string> UserIds;
        public DateTime Expiry;
        public Room Room;

        public ClanTracker(Stage phase, long clanId, params string[] userIds)
        {
            Phase = phase;
            ClanId = clanId;
            UserIds = userIds.ToList();
        }

        public EvvodexUnity.Models.MencherzMatchMakingTracker ToClient(ServerState state) => new EvvodexUnity.Models.MencherzMatchMakingTracker
        {
            id = Id,
            expiry = Expiry,
            matched = Room != null,
            participants = UserIds.Select((x, i) => new EvvodexUnity.Models.MatchParticipant<GamePlayUserProfile>
            {
                userId = x, playerIndex = i, metaData = GamePlayUserProfile.CreateFromProfile(Clans.Public(state.Find(x).Profile), i * 2)
            }).ToList()
        };
    }

    public partial class ServerState
    {
        public readonly Dictionary<long, Clan> Clans = new Dictionary<long, Clan>();
        public readonly Dictionary<string, ClanTracker> ClanTrackers = new Dictionary<string, ClanTracker>();
        /// <summary>
        /// The trackers that found their match, by id
        /// </summary>
        public readonly Dictionary<string, ClanTracker> ClanMatches = new Dictionary<string, ClanTracker>();
        public long LastClanId;
        ClanRules clanRules;
        DateTime clanWeekEnd;

        public ClanRules ClanRules
        {
            get
            {
                lock (Lock)
                    return clanRules ??= Read<ClanRules>("clans.json");
            }
        }

        /// <summary>
        /// The end of the clans' week: WeeklyWins count up to it, then the top clans get their
        /// prizes and a new week starts (Saturday 00:00 UTC)
        /// </summary>
        public DateTime ClanWeekEnd
        {
            get
            {
                lock (Lock)
                {
                    if (clanWeekEnd == default)
                    {
                        var today = DateTime.UtcNow.Date;
                        var days = ((int)DayOfWeek.Saturday - (int)today.DayOfWeek + 7) % 7;
                        clanWeekEnd = today.AddDays(days == 0 ? 7 : days);
                    }
                    while (DateTime.UtcNow >= clanWeekEnd)
                    {
                        Server.Clans.EndWeek(this);
                        clanWeekEnd = clanWeekEnd.AddDays(7);
                    }
                    return clanWeekEnd;
                }
            }
        }
    }

    public static class Clans
    {
        public static void Map(WebApplication app)
        {
            // The profile's clan_id follows the membership; "0" is no clan
            var serverState = (ServerState)app.Services.GetService(typeof(ServerState));
            serverState.InitDataParts.Add((account, data) => data.profile.clan_id = ClanOf(serverState, account)?.id.ToString() ?? "0");

            Api.Post(app, "/clan/make-clan", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<Clan>(context) ?? throw new ApiError(400, "invalid-body", "Invalid request");
                var state = Api.State(context);
                var rules = state.ClanRules;
                var name = (request.name ?? "").Trim();
                var description = request.description ?? "";
                if (name.Length < rules.nameMinLength)
                    throw new ApiError(400, "name-too-short", $"Clan name cant be less than {rules.nameMinLength} characters");
                if (name.Length > rules.nameMaxLength)
                    throw new ApiError(400, "name-too-long", $"Clan name cant be more than {rules.nameMaxLength + 1} characters");
                CheckDescription(rules, description);
                lock (state.Lock)
                {
                    if (ClanOf(state, account) != null)
                        throw new ApiError(409, "already-in-clan", "you have to leave your current clan first");
                    if (state.Clans.Values.Any(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new ApiError(409, "name-taken", "A clan with this name already exists");
                    if (account.Profile.coins < state.Catalog.clanCreateCoins)
                        throw new ApiError(402, "not-enough-coins", "Not enough coins");
                    var clan = new Clan
                    {
                        name = name,
                        description = description,
                        level = 1,
                        owner = account.UserId,
                        MaxClanSize = rules.maxClanSize,
                        clantype = request.clantype,
                        ownedClanShapes = FreeParts(state.Catalog.clanShapes),
                        ownedClanSigils = FreeParts(state.Catalog.clanSigils),
                        ownedClanGems = FreeParts(state.Catalog.clanGems).Select(x => x == 0 ? -1 : x).ToList(),
                        badge_items = new Dictionary<ItemType, int> { { ItemType.ClanShape, 0 }, { ItemType.ClanSigil, 0 }, { ItemType.ClanGem, -1 } },
                        membersVm = new List<Clan.ClanMember> { new Clan.ClanMember { UserId = account.UserId, UserRole = Role.Leader } },
                        chats = new List<Clan.ClanMessage>(),
                        joinRequests = new List<Clan.ClanMemberJoinRequest>(),
                        ticketRequests = new List<Clan.ClanMemberTicketRequest>()
                    };
                    SetBadge(clan, request.badge_items, "This badge part has to be bought first: make the clan with a free one, then buy it from the clan's edit page");
                    account.Profile.coins -= state.Catalog.clanCreateCoins;
                    clan.id = ++state.LastClanId;
                    state.Clans[clan.id] = clan;
                    Join(state, clan, account);
                    return View(state, clan, true);
                }
            });

            Api.Post(app, "/clan/find", async context =>
            {
                Api.User(context);
                var query = ((string)(await Api.Body<JObject>(context))?["name"] ?? "").Trim();
                var state = Api.State(context);
                if (query.Length < state.ClanRules.nameMinLength)
                    throw new ApiError(400, "query-too-short", $"Search input cant be less than {state.ClanRules.nameMinLength} characters");
                lock (state.Lock)
                    return Ranked(state).Where(x => x.name.Contains(query, StringComparison.OrdinalIgnoreCase))
                        .Take(state.ClanRules.listSize).Select(x => View(state, x, false)).ToList();
            });

            Api.Get(app, "/clan/list", context =>
            {
                Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return Done(Ranked(state).Where(x => x.membersVm.Count < x.MaxClanSize)
                        .Take(state.ClanRules.listSize).Select(x => View(state, x, false)).ToList());
            });

            Api.Post(app, "/clan/get-clan", async context =>
            {
                Api.User(context);
                var state = Api.State(context);
                var id = await ClanId(context);
                lock (state.Lock)
                    return View(state, Find(state, id), false);
            });

            Api.Post(app, "/clan/get-full-clan", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                var id = await ClanId(context);
                lock (state.Lock)
                {
                    var clan = Find(state, id);
                    if (Member(clan, account.UserId) == null)
                        throw new ApiError(403, "not-a-member", "You are not a member of this clan");
                    return View(state, clan, true);
                }
            });

            Api.Post(app, "/clan/members-online", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return Done(MyClan(state, account).membersVm.ToDictionary(x => x.UserId, x => Push.IsOnline(state, x.UserId)));
            });

            Api.Get(app, "/clan/get-joinrequests", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return Done(state.Clans.Values.SelectMany(clan => Pending(clan).Where(x => x.UserId == account.UserId).Select(x => new Clan.SentJoinRequest
                    {
                        UserId = x.UserId,
                        RequestTime = x.RequestTime,
                        ClanId = clan.id,
                        ClanName = clan.name,
                        badge_items = clan.badge_items,
                        MemberCount = clan.membersVm.Count,
                        MaxClanSize = clan.MaxClanSize,
                        ClanAccessType = clan.clantype
                    })).ToList());
            });

            Api.Post(app, "/clan/send-message", async context =>
            {
                var account = Api.User(context);
                var message = await Api.Body<Clan.ClanMessage>(context) ?? throw new ApiError(400, "invalid-body", "Invalid request");
                var state = Api.State(context);
                lock (state.Lock)
                {
                    switch (message.MessageType)
                    {
                        case Clan.ClanMessageTypeEnum.Text:
                            Chat(state, account, message);
                            break;
                        case Clan.ClanMessageTypeEnum.JoinRequest:
                            RequestJoin(state, account, Find(state, message.ClanId));
                            break;
                        case Clan.ClanMessageTypeEnum.RevokeJoinRequest:
                            RevokeJoin(state, account, Find(state, message.ClanId));
                            break;
                        default:
                            throw new ApiError(400, "invalid-message-type", "This message can't be sent");
                    }
                    return true;
                }
            });

            Api.Post(app, "/clan/response-join", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var userId = (string)body["userId"];
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = Find(state, (long?)body["clanId"] ?? 0);
                    Manager(clan, account);
                    var request = Pending(clan).FirstOrDefault(x => x.UserId == userId)
                                  ?? throw new ApiError(404, "request-not-found", "This join request is no longer available");
                    var requester = state.Find(userId);
                    if ((bool?)body["accept"] == true)
                    {
                        if (clan.membersVm.Count >= clan.MaxClanSize)
                            throw new ApiError(409, "clan-full", "The clan is full");
                        clan.joinRequests.Remove(request);
                        if (ClanOf(state, requester) != null)
                        {
                            SendUpdate(state, clan);
                            throw new ApiError(409, "already-in-clan", "This player has already joined a clan");
                        }
                        Join(state, clan, requester);
                    }
                    else
                    {
                        clan.joinRequests.Remove(request);
                        Push.Send(state, userId, "ClanJoinRequestReject", $"Your request to join {clan.name} was rejected");
                        SendUpdate(state, clan);
                    }
                    return true;
                }
            });

            Api.Post(app, "/clan/assign-role", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = MyClan(state, account);
                    Manager(clan, account);
                    var target = Member(clan, (string)body["userId"]) ?? throw new ApiError(404, "not-a-member", "This player is not a member of your clan");
                    var role = (Role)((int?)body["role"] ?? -1);
                    if (target.UserId == account.UserId || target.UserRole == Role.Leader)
                        throw new ApiError(403, "not-allowed", "The role of this member can't be changed");
                    if (role != Role.Member && role != Role.CoLeadere)
                        throw new ApiError(400, "invalid-role", "Invalid role");
                    if (role == Role.CoLeadere && target.UserRole != Role.CoLeadere && clan.membersVm.Count(x => x.UserRole == Role.CoLeadere) >= state.ClanRules.maxCoLeaders)
                        throw new ApiError(409, "too-many-coleaders", $"A clan can have at most {state.ClanRules.maxCoLeaders} co-leaders");
                    if (role != target.UserRole)
                    {
                        target.UserRole = role;
                        ServerMessage(state, clan, Name(state, target.UserId) + (role == Role.CoLeadere ? " was promoted to co-leader" : " was demoted to member"));
                        SendUpdate(state, clan);
                    }
                    return true;
                }
            });

            Api.Post(app, "/clan/members-kik", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = MyClan(state, account);
                    var me = Manager(clan, account);
                    var target = Member(clan, (string)body["kikUserId"]) ?? throw new ApiError(404, "not-a-member", "This player is not a member of your clan");
                    if (target.UserRole == Role.Leader)
                        throw new ApiError(403, "not-allowed", "The leader can't be kicked");
                    if (target.UserId == account.UserId || me.UserRole == Role.CoLeadere && target.UserRole == Role.CoLeadere)
                        throw new ApiError(403, "not-allowed", "You can't kick this member");
                    Remove(state, clan, target);
                    Push.Send(state, target.UserId, "ClanKickedMember", new { clanId = clan.id });
                    ServerMessage(state, clan, Name(state, target.UserId) + " was kicked from the clan");
                    SendUpdate(state, clan);
                    return true;
                }
            });

            Api.Post(app, "/clan/leave-clan", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = MyClan(state, account);
                    var me = Member(clan, account.UserId);
                    Remove(state, clan, me);
                    if (clan.membersVm.Count == 0)
                    {
                        state.Clans.Remove(clan.id);
                        return Done(true);
                    }
                    if (me.UserRole == Role.Leader)
                    {
                        var next = clan.membersVm.OrderByDescending(x => x.UserRole).ThenByDescending(x => x.WeeklyWins).First();
                        next.UserRole = Role.Leader;
                        clan.owner = next.UserId;
                    }
                    ServerMessage(state, clan, Name(state, account.UserId) + " left the clan");
                    SendUpdate(state, clan);
                    return Done(true);
                }
            });

            Api.Post(app, "/clan/remove-clan", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = Find(state, (long?)body["clanId"] ?? 0);
                    if (Member(clan, account.UserId)?.UserRole != Role.Leader)
                        throw new ApiError(403, "not-the-leader", "Only the leader can remove the clan");
                    foreach (var member in clan.membersVm.ToList())
                    {
                        Remove(state, clan, member);
                        if (member.UserId != account.UserId)
                            Push.Send(state, member.UserId, "ClanDeleteEvent", new { clanId = clan.id, clan.name });
                    }
                    state.Clans.Remove(clan.id);
                    return true;
                }
            });

            Api.Post(app, "/clan/update-clan", async context =>
            {
                var account = Api.User(context);
                var edited = await Api.Body<Clan>(context) ?? throw new ApiError(400, "invalid-body", "Invalid request");
                var state = Api.State(context);
                CheckDescription(state.ClanRules, edited.description ?? "");
                lock (state.Lock)
                {
                    var clan = Find(state, edited.id);
                    Manager(clan, account);
                    SetBadge(clan, edited.badge_items, "This badge part has to be bought first");
                    clan.description = edited.description ?? "";
                    clan.clantype = edited.clantype;
                    SendUpdate(state, clan);
                    return true;
                }
            });

            Api.Post(app, "/general/buyClanItem", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<Clan.ClanBuyableItemRequest>(context) ?? throw new ApiError(400, "invalid-body", "Invalid request");
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = Find(state, request.clanId);
                    Manager(clan, account);
                    var (parts, owned) = Parts(state, clan, request.type);
                    var catalogId = request.type == ItemType.ClanGem && request.id == -1 ? 0 : request.id;
                    if (!parts.TryGetValue(catalogId, out var part))
                        throw new ApiError(404, "item-not-found", "Item not found");
                    if (owned.Contains(request.id))
                        throw new ApiError(409, "already-owned", "Your clan already has this item");
                    if (account.Profile.coins < part.price)
                        throw new ApiError(402, "not-enough-coins", "Not enough coins");
                    account.Profile.coins -= part.price;
                    owned.Add(request.id);
                    SendUpdate(state, clan);
                    return new { coins = account.Profile.coins };
                }
            });

            Api.Post(app, "/general/getTickets", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return Done(ClaimTicket(state, account.Profile));
            });

            Api.Get(app, "/leaderboard/getClansLeaderboard", context =>
            {
                Account account = null;
                try
                {
                    account = Api.User(context);
                }
                catch (ApiError)
                {
                }
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var end = state.ClanWeekEnd;
                    var rows = Ranked(state).Select((x, i) => new LeaderboardClanProfile { clan = View(state, x, false), rank = i + 1, score = Trophies(x) }).ToList();
                    var mine = account == null ? null : rows.FirstOrDefault(x => Member(state.Clans[x.clan.id], account.UserId) != null);
                    return Done(new MencherzClanLeaderboard
                    {
                        nextReset = end,
                        endDate = end,
                        topClans = rows.Take(state.ClanRules.leaderboardSize).ToList(),
                        aroundClans = mine == null ? new List<LeaderboardClanProfile>() : rows.Skip((int)Math.Max(0, mine.rank - 3)).Take(5).ToList(),
                        prizes = state.ClanRules.leaderboardPrizes
                    });
                }
            });

            MapMatch(app);
        }

        static System.Threading.Tasks.Task<object> Done(object value) => System.Threading.Tasks.Task.FromResult(value);

        static async System.Threading.Tasks.Task<long> ClanId(HttpContext context)
        {
            var body = await Api.Body(context);
            return body != null && long.TryParse((string)body, out var id) ? id : throw new ApiError(400, "invalid-clan-id", "Invalid clan");
        }

        static void CheckDescription(ClanRules rules, string description)
        {
            if (description.Length > rules.descriptionMaxLength)
                throw new ApiError(400, "description-too-long", $"Clan description cant be more than {rules.descriptionMaxLength + 1} characters");
        }

        static List<int> FreeParts(Dictionary<int, Catalog.PiecePart> parts) => parts.Where(x => x.Value.price == 0).Select(x => x.Key).ToList();

        /// <summary>
        /// The catalog's parts of a clan item type and the clan's list of those it owns (gems by
        /// the client's ids, where -1 is the catalog's free gem 0: no gem)
        /// </summary>
        static (Dictionary<int, Catalog.PiecePart>, List<int>) Parts(ServerState state, Clan clan, ItemType type) => type switch
        {
            ItemType.ClanShape => (state.Catalog.clanShapes, clan.ownedClanShapes),
            ItemType.ClanSigil => (state.Catalog.clanSigils, clan.ownedClanSigils),
            ItemType.ClanGem => (state.Catalog.clanGems, clan.ownedClanGems),
            _ => throw new ApiError(400, "not-a-clan-item", "This is not a clan item")
        };

        /// <summary>
        /// Takes the badge parts given, each of which the clan must own
        /// </summary>
        static void SetBadge(Clan clan, Dictionary<ItemType, int> badge, string notOwned)
        {
            foreach (var part in badge ?? new Dictionary<ItemType, int>())
            {
                var owned = part.Key switch
                {
                    ItemType.ClanShape => clan.ownedClanShapes,
                    ItemType.ClanSigil => clan.ownedClanSigils,
                    ItemType.ClanGem => clan.ownedClanGems,
                    _ => throw new ApiError(400, "not-a-clan-item", "This is not a clan item")
                };
                if (!owned.Contains(part.Value))
                    throw new ApiError(402, "not-owned", notOwned);
            }
            foreach (var part in badge ?? new Dictionary<ItemType, int>())
                clan.badge_items[part.Key] = part.Value;
        }

        public static Clan Find(ServerState state, long id)
        {
            lock (state.Lock)
                return state.Clans.TryGetValue(id, out var clan) ? clan : throw new ApiError(404, "clan-not-found", "Clan not found");
        }

        public static Clan.ClanMember Member(Clan clan, string userId) => clan.membersVm.FirstOrDefault(x => x.UserId == userId);

        /// <summary>
        /// The clan the player is a member of, or null
        /// </summary>
        public static Clan ClanOf(ServerState state, Account account)
        {
            lock (state.Lock)
                return state.Clans.Values.FirstOrDefault(x => Member(x, account.UserId) != null);
        }

        static Clan MyClan(ServerState state, Account account) =>
            ClanOf(state, account) ?? throw new ApiError(404, "no-clan", "You are not a member of a clan");

        /// <summary>
        /// The player as a leader or co-leader of the clan
        /// </summary>
        static Clan.ClanMember Manager(Clan clan, Account account)
        {
            var me = Member(clan, account.UserId);
            if (me == null || me.UserRole == Role.Member)
                throw new ApiError(403, "not-allowed", "Only the leader and co-leaders can do this");
            return me;
        }

        static string Name(ServerState state, string userId) => Public(state.Find(userId)?.Profile ?? new UserProfile { username = "?" }).displayName;

        public static int Trophies(Clan clan) => clan.membersVm.Sum(x => x.WeeklyWins);

        static IEnumerable<Clan> Ranked(ServerState state) =>
            state.Clans.Values.OrderByDescending(Trophies).ThenByDescending(x => x.wins).ThenBy(x => x.id);

        static IEnumerable<Clan.ClanMemberJoinRequest> Pending(Clan clan) =>
            clan.joinRequests.Where(x => DateTime.UtcNow < x.RequestTime.Add(Clan.JoinRequestExpiryTime)).ToList();

        /// <summary>
        /// What other players see of a player's profile
        /// </summary>
        public static UserProfile Public(UserProfile profile) => Social.Basic(profile, new UserProfile { isPro = profile.isPro });

        /// <summary>
        /// The clan as the client is sent it: members with their profiles; the full view adds the
        /// chat and the pending join requests
        /// </summary>
        public static Clan View(ServerState state, Clan clan, bool full)
        {
            lock (state.Lock)
            {
                _ = state.ClanWeekEnd;
                var view = new Clan
                {
                    id = clan.id, name = clan.name, level = clan.level, minlevel = clan.minlevel, wins = clan.wins, loses = clan.loses,
                    owner = clan.owner, MaxClanSize = clan.MaxClanSize, description = clan.description, clantype = clan.clantype,
                    badge_items = new Dictionary<ItemType, int>(clan.badge_items),
                    ownedClanShapes = clan.ownedClanShapes.ToList(),
                    ownedClanSigils = clan.ownedClanSigils.ToList(),
                    ownedClanGems = clan.ownedClanGems.ToList()
                };
                view.membersVm = clan.membersVm.Select(x => new Clan.ClanMember
                {
                    UserId = x.UserId, UserRole = x.UserRole, WeeklyWins = x.WeeklyWins, UserProfile = Public(state.Find(x.UserId).Profile)
                }).ToList();
                view.chats = full ? clan.chats.ToList() : null;
                view.joinRequests = full ? Pending(clan).Select(x => new Clan.ClanMemberJoinRequest
                {
                    UserId = x.UserId, Username = x.Username, RequestTime = x.RequestTime, UserProfile = Public(state.Find(x.UserId).Profile)
                }).ToList() : null;
                view.ticketRequests = full ? new List<Clan.ClanMemberTicketRequest>() : null;
                return view;
            }
        }

        /// <summary>
        /// Sends every member the clan as it is now
        /// </summary>
        static void SendUpdate(ServerState state, Clan clan)
        {
            var view = View(state, clan, true);
            foreach (var member in clan.membersVm)
                Push.Send(state, member.UserId, "UpdateClan", view);
        }

        static void Post(ServerState state, Clan clan, Clan.ClanMessage message, IEnumerable<string> to = null)
        {
            if (message.MessageType == Clan.ClanMessageTypeEnum.Text || message.MessageType == Clan.ClanMessageTypeEnum.Server)
            {
                clan.chats.Add(message);
                clan.chats.RemoveRange(0, Math.Max(0, clan.chats.Count - state.ClanRules.chatHistory));
            }
            foreach (var userId in (to ?? clan.membersVm.Select(x => x.UserId)).ToList())
                Push.Send(state, userId, "ClanMessage", message);
        }

        /// <summary>
        /// A line of the server in the clan's chat
        /// </summary>
        static void ServerMessage(ServerState state, Clan clan, string text) => Post(state, clan, new Clan.ClanMessage
        {
            OwnerUserId = "server",
            MessageType = Clan.ClanMessageTypeEnum.Server,
            CreateTime = DateTime.UtcNow,
            ClanId = clan.id,
            Data = JArray.FromObject(new[] { new Clan.ServerMessage { lang = "english", message = text } })
        });

        static void Chat(ServerState state, Account account, Clan.ClanMessage message)
        {
            var clan = Find(state, message.ClanId);
            if (Member(clan, account.UserId) == null)
                throw new ApiError(403, "not-a-member", "You are not a member of this clan");
            var rules = state.ClanRules;
            var text = message.Data?.Type == JTokenType.String ? ((string)message.Data).Trim() : "";
            if (text.Length < rules.chatMinLength)
                throw new ApiError(400, "message-too-short", "Cant send empty message");
            if (text.Length > rules.chatMaxLength)
                throw new ApiError(400, "message-too-long", $"A message can't be longer than {rules.chatMaxLength} characters");
            if (DateTime.UtcNow < account.LastClanChat.AddSeconds(rules.chatCooldownSeconds))
                throw new ApiError(429, "too-fast", "Please wait a moment before sending another message");
            account.LastClanChat = DateTime.UtcNow;
            Post(state, clan, new Clan.ClanMessage
            {
                OwnerUserId = account.UserId, MessageType = Clan.ClanMessageTypeEnum.Text, CreateTime = DateTime.UtcNow, ClanId = clan.id, Data = text
            });
        }

        static void RequestJoin(ServerState state, Account account, Clan clan)
        {
            if (ClanOf(state, account) != null)
                throw new ApiError(409, "already-in-clan", "you have to leave your current clan first");
            if (clan.membersVm.Count >= clan.MaxClanSize)
                throw new ApiError(409, "clan-full", "The clan is full");
            if (clan.clantype == Clan.ClanAccessTypeEnum.Public)
            {
                Join(state, clan, account);
                return;
            }
            if (Pending(clan).Any(x => x.UserId == account.UserId))
                throw new ApiError(409, "already-requested", "You have already asked to join this clan");
            clan.joinRequests.RemoveAll(x => x.UserId == account.UserId);
            var request = new Clan.ClanMemberJoinRequest { UserId = account.UserId, Username = account.Profile.username, RequestTime = DateTime.UtcNow };
            clan.joinRequests.Add(request);
            Post(state, clan, new Clan.ClanMessage
            {
                OwnerUserId = account.UserId,
                MessageType = Clan.ClanMessageTypeEnum.JoinRequest,
                CreateTime = request.RequestTime,
                ClanId = clan.id,
                Data = JToken.FromObject(new Clan.ClanMemberJoinRequest
                {
                    UserId = request.UserId, Username = request.Username, RequestTime = request.RequestTime, UserProfile = Public(account.Profile)
                }, JsonSerializer.Create(Api.Settings))
            }, Managers(clan));
            SendUpdate(state, clan);
        }

        static void RevokeJoin(ServerState state, Account account, Clan clan)
        {
            if (clan.joinRequests.RemoveAll(x => x.UserId == account.UserId) == 0)
                throw new ApiError(404, "request-not-found", "This join request is no longer available");
            Post(state, clan, new Clan.ClanMessage
            {
                OwnerUserId = account.UserId,
                MessageType = Clan.ClanMessageTypeEnum.RevokeJoinRequest,
                CreateTime = DateTime.UtcNow,
                ClanId = clan.id,
                Data = JObject.FromObject(new Dictionary<string, string> { { "UserId", account.UserId } })
            }, Managers(clan));
            SendUpdate(state, clan);
        }

        static IEnumerable<string> Managers(Clan clan) => clan.membersVm.Where(x => x.UserRole != Role.Member).Select(x => x.UserId);

        /// <summary>
        /// Adds the player to the clan (dropping their requests to other clans) and tells the
        /// members, the new one included
        /// </summary>
        static void Join(ServerState state, Clan clan, Account account)
        {
            foreach (var other in state.Clans.Values)
                other.joinRequests.RemoveAll(x => x.UserId == account.UserId);
            if (Member(clan, account.UserId) == null)
                clan.membersVm.Add(new Clan.ClanMember { UserId = account.UserId, UserRole = Role.Member });
            account.Profile.clan_id = clan.id.ToString();
            if (clan.membersVm.Count > 1)
            {
                ServerMessage(state, clan, Name(state, account.UserId) + " joined the clan");
                SendUpdate(state, clan);
            }
        }

        static void Remove(ServerState state, Clan clan, Clan.ClanMember member)
        {
            clan.membersVm.Remove(member);
            var account = state.Find(member.UserId);
            if (account != null)
                account.Profile.clan_id = "0";
        }

        /// <summary>
        /// A clan ticket, when the next one is due: they come one a claim, one every
        /// clanTicketGenInMinutes since last_ticket, up to maxclanTicket
        /// </summary>
        public static bool ClaimTicket(ServerState state, UserProfile profile)
        {
            var catalog = state.Catalog;
            var every = TimeSpan.FromMinutes(catalog.clanTicketGenInMinutes);
            var now = DateTime.UtcNow;
            if (profile.tickets >= catalog.maxclanTicket || now < profile.last_ticket.Add(every))
                return false;
            var owedSince = now - TimeSpan.FromTicks(every.Ticks * (catalog.maxclanTicket - profile.tickets));
            var since = profile.last_ticket > owedSince ? profile.last_ticket : owedSince;
            profile.tickets++;
            profile.last_ticket = profile.tickets >= catalog.maxclanTicket ? now : since.Add(every);
            return true;
        }

        /// <summary>
        /// Spends a ticket of the player; a full stock starts generating again from now
        /// </summary>
        public static void SpendTicket(ServerState state, UserProfile profile)
        {
            if (profile.tickets >= state.Catalog.maxclanTicket)
                profile.last_ticket = DateTime.UtcNow;
            profile.tickets = Math.Max(0, profile.tickets - 1);
        }

        /// <summary>
        /// The end of a week: the top clans get the prizes of their rank, and weekly wins start
        /// over
        /// </summary>
        internal static void EndWeek(ServerState state)
        {
            var rank = 0;
            foreach (var clan in Ranked(state).Where(x => Trophies(x) > 0).ToList())
            {
                rank++;
                if (state.ClanRules.leaderboardPrizes.TryGetValue(rank, out var prizes))
                    foreach (var prize in prizes)
                    {
                        var owned = prize.type switch
                        {
                            TempTrophies.TempBuyableItemType.ClanShape => clan.ownedClanShapes,
                            TempTrophies.TempBuyableItemType.ClanSigil => clan.ownedClanSigils,
                            TempTrophies.TempBuyableItemType.ClanGem => clan.ownedClanGems,
                            _ => null
                        };
                        if (owned != null && !owned.Contains(prize.id))
                            owned.Add(prize.id);
                    }
            }
            foreach (var member in state.Clans.Values.SelectMany(x => x.membersVm))
                member.WeeklyWins = 0;
        }

        // ---- the clan match ----

        static void MapMatch(WebApplication app)
        {
            Api.Post(app, "/clan/requestMatch", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = MyClan(state, account);
                    CheckTicket(account);
                    LeaveWaiting(state, account.UserId);
                    var mate = state.ClanTrackers.Values.FirstOrDefault(x => x.Phase == ClanTracker.Stage.Teammate && x.ClanId == clan.id);
                    if (mate == null)
                        return Done(Track(state, new ClanTracker(ClanTracker.Stage.Teammate, clan.id, account.UserId), state.ClanRules.teammateWaitSeconds).ToClient(state));
                    state.ClanTrackers.Remove(mate.Id);
                    var team = new ClanTracker(ClanTracker.Stage.Team, clan.id, mate.UserIds[0], account.UserId);
                    Track(state, team, state.ClanRules.opponentWaitSeconds);
                    foreach (var (me, other) in new[] { (team.UserIds[0], team.UserIds[1]), (team.UserIds[1], team.UserIds[0]) })
                    {
                        Push.Send(state, me, "ClanMatchTeammateFound", new EvvodexUnity.Models.MatchParticipant<GamePlayUserProfile> { userId = other, playerIndex = 2, metaData = Player(state, clan, other, 2) });
                        Push.Send(state, me, "ClanMatchFinalTracker", team.ToClient(state));
                    }
                    var opponents = state.ClanTrackers.Values.FirstOrDefault(x => x.Phase == ClanTracker.Stage.Team && x.ClanId != clan.id && state.Clans.ContainsKey(x.ClanId));
                    if (opponents != null)
                        Open(state, team, opponents);
                    return Done(team.ToClient(state));
                }
            });

            Api.Post(app, "/clan/requestMatchSolo", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var clan = MyClan(state, account);
                    CheckTicket(account);
                    LeaveWaiting(state, account.UserId);
                    var solo = Track(state, new ClanTracker(ClanTracker.Stage.Solo, clan.id, account.UserId), state.ClanRules.opponentWaitSeconds);
                    var opponent = state.ClanTrackers.Values.FirstOrDefault(x => x.Phase == ClanTracker.Stage.Solo && x.ClanId != clan.id && state.Clans.ContainsKey(x.ClanId));
                    var tracker = solo.ToClient(state);
                    if (opponent != null)
                        Open(state, opponent, solo);
                    return Done(tracker);
                }
            });

            app.MapPost("/clan/cancelMatchmaking/{trackerId?}", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                bool cancelled;
                lock (state.Lock)
                {
                    // a match found (or a team formed) cannot be left here; any request still
                    // waiting for the player is dropped
                    var id = (string)context.Request.RouteValues["trackerId"];
                    var tracker = id == null ? null : state.ClanTrackers.GetValueOrDefault(id) ?? state.ClanMatches.GetValueOrDefault(id);
                    cancelled = tracker == null || !tracker.UserIds.Contains(account.UserId) || tracker.Phase != ClanTracker.Stage.Team && tracker.Room == null;
                    if (cancelled)
                        LeaveWaiting(state, account.UserId);
                }
                await Api.Json(context, cancelled);
            });
        }

        static void CheckTicket(Account account)
        {
            if (account.Profile.tickets <= 0)
                throw new ApiError(400, "no-ticket", "you don't have enough tickets to play");
        }

        static void LeaveWaiting(ServerState state, string userId)
        {
            foreach (var tracker in state.ClanTrackers.Values.Where(x => x.UserIds.Contains(userId) && x.Phase != ClanTracker.Stage.Team).ToList())
                state.ClanTrackers.Remove(tracker.Id);
        }

        static ClanTracker Track(ServerState state, ClanTracker tracker, double seconds)
        {
            tracker.Expiry = DateTime.UtcNow.AddSeconds(seconds);
            state.ClanTrackers[tracker.Id] = tracker;
            _ = System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
            {
                lock (state.Lock)
                {
                    if (!state.ClanTrackers.Remove(tracker.Id))
                        return;
                    foreach (var userId in tracker.UserIds)
                        Push.Send(state, userId, "RequestMatchAbort", tracker.Id);
                }
            });
            return tracker;
        }

        /// <summary>
        /// A player of the clan at a seat of a clan match, with the clan's badge
        /// </summary>
        static GamePlayUserProfile Player(ServerState state, Clan clan, string userId, int seat)
        {
            var player = GamePlayUserProfile.CreateFromProfile(Public(state.Find(userId).Profile), seat);
            player.clanBadgeItems = new Dictionary<ItemType, int>(clan.badge_items);
            return player;
        }

        /// <summary>
        /// Opens the room of two teams (each clan's pair at seats two apart) or of two solo
        /// players (seats 0 and 2); each player spends a ticket and is sent the match
        /// </summary>
        static void Open(ServerState state, ClanTracker first, ClanTracker second)
        {
            var isTeam = first.Phase == ClanTracker.Stage.Team;
            var seats = isTeam ? new[] { (first, 0, 0), (first, 1, 2), (second, 0, 1), (second, 1, 3) } : new[] { (first, 0, 0), (second, 0, 2) };
            var players = seats.Select(x => Player(state, state.Clans[x.Item1.ClanId], x.Item1.UserIds[x.Item2], x.Item3)).ToList();
            var catalogMatch = state.Catalog.matches[MatchId.coOp];
            var match = JsonConvert.DeserializeObject<Match>(JsonConvert.SerializeObject(catalogMatch, Api.Settings), Api.Settings);
            match.prize = state.ClanRules.trophiesPerWin;
            if (!isTeam)
                match.gameMode = Match.GameMode.normal;
            var byTeam = players.ToDictionary(x => x.teamIndex, x => seats.First(s => s.Item3 == x.teamIndex).Item1.ClanId);
            var room = Rooms.Create(state, match, null, players, true, (r, winner) => Ended(state, r, byTeam, winner));
            foreach (var tracker in new[] { first, second })
            {
                state.ClanTrackers.Remove(tracker.Id);
                tracker.Room = room;
                state.ClanMatches[tracker.Id] = tracker;
            }
            foreach (var player in players)
                SpendTicket(state, state.Find(player.userId).Profile);
            var networkMatch = room.NetworkMatch();
            foreach (var player in players)
                Push.Send(state, player.userId, isTeam ? "ClanMatchTeamResult" : "ClanMatchSoloResult", networkMatch);
        }

        /// <summary>
        /// The end of a clan match: the winning clan's players earn their clan trophies (weekly
        /// wins) and a win, the other clan a loss
        /// </summary>
        static void Ended(ServerState state, Room room, Dictionary<int, long> clanOfTeam, int winner)
        {
            foreach (var tracker in state.ClanMatches.Values.Where(x => x.Room == room).ToList())
                state.ClanMatches.Remove(tracker.Id);
            _ = state.ClanWeekEnd;
            var winningClan = clanOfTeam.GetValueOrDefault(winner);
            foreach (var clanId in clanOfTeam.Values.Distinct())
            {
                if (!state.Clans.TryGetValue(clanId, out var clan))
                    continue;
                if (clanId == winningClan)
                {
                    clan.wins++;
                    foreach (var seat in room.Seats.Where(x => clanOfTeam[x.Team] == clanId && x.Playing && !x.Left))
                        if (Member(clan, seat.UserId) is Clan.ClanMember member)
                            member.WeeklyWins += state.ClanRules.trophiesPerWin;
                }
                else
                    clan.loses++;
                SendUpdate(state, clan);
            }
        }
    }
}
