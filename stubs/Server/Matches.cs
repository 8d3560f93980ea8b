// Stand-in of the game's server: matchmaking, event games and friendly matches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using APIConnector;
using DradaFen;
using EvvodexUnity.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// Players waiting for the same match (and event) until the table is full or the wait ends
    /// </summary>
    public class MatchRequest
    {
        public string Id;
        public Match Match;
        public EventGame Event;
        public DateTime Expiry;
        public readonly List<GamePlayUserProfile> Players = new List<GamePlayUserProfile>();
        public Room Room;
    }

    /// <summary>
    /// A friendly match invitation: the sender sits at seat 0, each invited friend at the seat chosen
    /// </summary>
    public class FriendlyInvitation
    {
        public string Id;
        public GamePlayUserProfile Sender;
        public List<GamePlayUserProfile> Participants;
        public Dictionary<string, MatchInvitation.Status> Status;
        public DateTime Expiry;
        public Room Room;

        public MatchInvitation ToClient() => new MatchInvitation
        {
            invitationId = Id,
            sender = Sender,
            participants = Participants,
            participantsStatus = new Dictionary<string, MatchInvitation.Status>(Status),
            expirationTime = Expiry,
            matchId = MatchId.friendly
        };
    }

    /// <summary>
    /// An event game as the data file gives it: its window in minutes from the server's start
    /// </summary>
    public class EventGameData
    {
        public int id;
        public int matchId;
        public string description;
        public string leaderBoardName;
        public double showMinutes, startMinutes, finishMinutes;
        public JToken parms;
    }

    public partial class ServerState
    {
        /// <summary>
        /// Waiting requests by tracker id
        /// </summary>
        public readonly Dictionary<string, MatchRequest> MatchRequests = new Dictionary<string, MatchRequest>();

        public readonly Dictionary<string, FriendlyInvitation> Invitations = new Dictionary<string, FriendlyInvitation>();

        List<EventGame> events;

        /// <summary>
        /// The event games of Data/events.json, their windows counted from the server's start
        /// </summary>
        public List<EventGame> Events
        {
            get
            {
                lock (Lock)
                {
                    if (events == null)
                    {
                        var now = DateTime.UtcNow;
                        events = Read<List<EventGameData>>("events.json").Select(x => new EventGame
                        {
                            id = x.id,
                            matchId = x.matchId,
                            match = Catalog.matches[(MatchId)x.matchId],
                            description = x.description,
                            leaderBoardName = x.leaderBoardName,
                            showDate = now.AddMinutes(x.showMinutes),
                            startDate = now.AddMinutes(x.startMinutes),
                            finishDate = now.AddMinutes(x.finishMinutes),
                            parms = x.parms,
                            published = true
                        }).ToList();
                    }
                    return events;
                }
            }
        }
    }

    public static class Matches
    {
        static readonly int[] seatOrder = { 0, 2, 1, 3 };

        public static void Map(WebApplication app)
        {
            var serverState = (ServerState)app.Services.GetService(typeof(ServerState));
            serverState.InitDataParts.Add((account, data) =>
                data.events = serverState.Events.Where(x => x.showDate <= DateTime.UtcNow && DateTime.UtcNow <= x.finishDate).ToList());

            Api.Post(app, "/matchmaking/request", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<RequestMatch>(context) ?? new RequestMatch();
                var state = Api.State(context);
                return Request(state, account, request.matchId, request.eventId);
            });

            app.MapPost("/matchmaking/cancelMatchmaking/{trackerId?}", async context =>
            {
                var account = Api.User(context);
                await Api.Json(context, Cancel(Api.State(context), account, (string)context.Request.RouteValues["trackerId"]));
            });

            Api.Post(app, "/FriendlyMatch/requestFriendlyMatch", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var seats = body["participants"]?.ToObject<List<string>>() ?? new List<string>();
                return Invite(Api.State(context), account, seats);
            });

            Api.Post(app, "/FriendlyMatch/respondFriendlyMatch", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                return Respond(Api.State(context), account, (string)body["invitationId"], (bool?)body["accept"] ?? false);
            });

            Api.Post(app, "/FriendlyMatch/cancelFriendlyMatch", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                return CancelInvitation(Api.State(context), account, (string)body["invitationId"]);
            });

            Api.Post(app, "/FriendlyMatch/finalizeInvitation", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                return Finalize(Api.State(context), account, (string)body["invitationId"]);
            });

            Api.Post(app, "/FriendlyMatch/getMatchInvitations", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return state.Invitations.Values
                        .Where(x => x.Room == null && x.Status.TryGetValue(account.UserId, out var s) && s != MatchInvitation.Status.Rejected)
                        .Select(x => x.ToClient()).ToList();
            });
        }

        public static GamePlayUserProfile Player(Account account, int teamIndex) =>
            GamePlayUserProfile.CreateFromProfile(account.Profile.GetBasicClone(), teamIndex);

        // ---- matchmaking ----

        static MencherzMatchMakingTracker Request(ServerState state, Account account, int? matchId, int? eventId)
        {
            EventGame eventGame = null;
            if (eventId != null)
            {
                eventGame = state.Events.FirstOrDefault(x => x.id == eventId);
                var now = DateTime.UtcNow;
                if (eventGame == null || now < eventGame.startDate || now > eventGame.finishDate)
                    throw new ApiError(400, "event-closed", "This event is not open now");
                matchId ??= eventGame.matchId;
            }

            lock (state.Lock)
            {
                if (matchId == null || !state.Catalog.matches.TryGetValue((MatchId)matchId, out var match) || !match.active ||
                    match.id < 0 || match.id == (int)MatchId.friendly || match.id == (int)MatchId.coOp ||
                    (eventGame == null ? match.id >= (int)MatchId.matcher_2_2 : eventGame.matchId != match.id))
                    throw new ApiError(400, "invalid-match", "This match is not available");
                if (match.proRequired && !account.Profile.isPro)
                    throw new ApiError(403, "pro-required", "You are not yet a pro player");
                if (account.Profile.coins < match.entry)
                    throw new ApiError(400, "not-enough-coins", "Not enough coins");

                leaveWaiting(state, account.UserId);

                var request = state.MatchRequests.Values.FirstOrDefault(x => x.Match.id == match.id && x.Event?.id == eventGame?.id && x.Players.Count < 4);
                if (request == null)
                {
                    request = new MatchRequest
                    {
                        Id = ServerState.NewId(),
                        Match = match,
                        Event = eventGame,
                        Expiry = DateTime.UtcNow.AddSeconds(match.preMatchSeconds)
                    };
                    state.MatchRequests[request.Id] = request;
                    var id = request.Id;
                    _ = Task.Delay(TimeSpan.FromSeconds(match.preMatchSeconds)).ContinueWith(_ => expire(state, id));
                }

                var seat = seatOrder.First(x => request.Players.All(p => p.teamIndex != x));
                request.Players.Add(Player(account, seat));
                var tracker = trackerOf(request);
                updateOthers(state, request, account.UserId);

                if (request.Players.Count == 4)
                    form(state, request);
                return tracker;
            }
        }

        static MencherzMatchMakingTracker trackerOf(MatchRequest request) => new MencherzMatchMakingTracker
        {
            id = request.Id,
            expiry = request.Expiry,
            matched = request.Room != null,
            options = new MatchMakingOptions { category = request.Match.id.ToString(), minCount = 2, maxCount = 4, timeout = TimeSpan.FromSeconds(request.Match.preMatchSeconds) },
            participants = request.Players.Select((x, i) => new MatchParticipant<GamePlayUserProfile> { userId = x.userId, playerIndex = i, metaData = x }).ToList()
        };

        static void updateOthers(ServerState state, MatchRequest request, string userId)
        {
            foreach (var player in request.Players.Where(x => x.userId != userId))
                Push.Send(state, player.userId, "RequestMatchUpdateParticipants", request.Players);
        }

        /// <summary>
        /// Takes the player out of any request still waiting; the others see the seat free
        /// </summary>
        static bool leaveWaiting(ServerState state, string userId)
        {
            foreach (var request in state.MatchRequests.Values.Where(x => x.Players.Any(p => p.userId == userId)).ToList())
            {
                request.Players.RemoveAll(x => x.userId == userId);
                if (request.Players.Count == 0)
                    state.MatchRequests.Remove(request.Id);
                else
                    updateOthers(state, request, userId);
                return true;
            }
            return false;
        }

        static void expire(ServerState state, string id)
        {
            lock (state.Lock)
            {
                if (!state.MatchRequests.TryGetValue(id, out var request))
                    return;
                // a player whose push socket is gone cannot hear of the match
                request.Players.RemoveAll(x => !Push.IsOnline(state, x.userId));
                if (request.Players.Count >= 2)
                    form(state, request);
                else
                {
                    state.MatchRequests.Remove(id);
                    foreach (var player in request.Players)
                        Push.Send(state, player.userId, "RequestMatchAbort", id);
                }
            }
        }

        static void form(ServerState state, MatchRequest request)
        {
            state.MatchRequests.Remove(request.Id);
            state.FormedRequests[request.Id] = request;
            request.Room = Rooms.Create(state, request.Match, request.Event, request.Players);
            var networkMatch = request.Room.NetworkMatch();
            foreach (var player in request.Players)
                Push.Send(state, player.userId, "RequestMatchResult", networkMatch);
        }

        /// <summary>
        /// True when the player was only waiting (or in no match at all); false once the match is
        /// formed and its room not over, as leaving now loses the entry
        /// </summary>
        static bool Cancel(ServerState state, Account account, string trackerId)
        {
            lock (state.Lock)
            {
                if (trackerId != null && state.FormedRequests.TryGetValue(trackerId, out var formed) &&
                    formed.Players.Any(x => x.userId == account.UserId) && !formed.Room.IsOver)
                    return false;
                leaveWaiting(state, account.UserId);
                return true;
            }
        }

        // ---- friendly matches ----

        static MatchInvitation Invite(ServerState state, Account account, List<string> seats)
        {
            lock (state.Lock)
            {
                var match = state.Catalog.matches[MatchId.friendly];
                if (!match.active)
                    throw new ApiError(400, "invalid-match", "This match is not available");
                var participants = new List<GamePlayUserProfile> { Player(account, 0) };
                for (int seat = 1; seat < seats.Count && seat < 4; seat++)
                {
                    if (seats[seat] == null)
                        continue;
                    var friend = state.Find(seats[seat]);
                    if (friend == null || !account.Friends.Contains(friend.UserId) || participants.Any(x => x.userId == friend.UserId))
                        throw new ApiError(400, "invalid-participant", "You can only invite your friends");
                    participants.Add(Player(friend, seat));
                }
                if (participants.Count < 2)
                    throw new ApiError(400, "no-participants", "Invite at least one friend");

                foreach (var old in state.Invitations.Values.Where(x => x.Room == null && x.Sender.userId == account.UserId).ToList())
                    cancel(state, old);

                var invitation = new FriendlyInvitation
                {
                    Id = ServerState.NewId(),
                    Sender = participants[0],
                    Participants = participants,
                    Status = participants.ToDictionary(x => x.userId, x => x.userId == account.UserId ? MatchInvitation.Status.Accepted : MatchInvitation.Status.Pending),
                    Expiry = DateTime.UtcNow.AddSeconds(match.preMatchSeconds)
                };
                state.Invitations[invitation.Id] = invitation;
                var id = invitation.Id;
                _ = Task.Delay(TimeSpan.FromSeconds(match.preMatchSeconds)).ContinueWith(_ => expireInvitation(state, id));

                foreach (var friend in participants.Skip(1))
                    Push.Send(state, friend.userId, "matchInvitationNew", invitation.Id);
                return invitation.ToClient();
            }
        }

        static FriendlyInvitation find(ServerState state, Account account, string id)
        {
            if (id == null || !state.Invitations.TryGetValue(id, out var invitation) || !invitation.Status.ContainsKey(account.UserId))
                throw new ApiError(404, "Expired", "This invitation has been expired");
            if (invitation.Room != null)
                throw new ApiError(400, "FormedWithoutYou", "This match has been already started");
            return invitation;
        }

        static string Respond(ServerState state, Account account, string id, bool accept)
        {
            lock (state.Lock)
            {
                var invitation = find(state, account, id);
                if (invitation.Sender.userId == account.UserId || invitation.Status[account.UserId] != MatchInvitation.Status.Pending)
                    throw new ApiError(400, "already-responded", "You have already responded to this invitation");
                invitation.Status[account.UserId] = accept ? MatchInvitation.Status.Accepted : MatchInvitation.Status.Rejected;
                foreach (var player in invitation.Participants.Where(x => x.userId != account.UserId))
                    Push.Send(state, player.userId, "matchInvitationUpdate", new { invitationId = id, userId = account.UserId, accept });

                if (invitation.Status.Values.All(x => x != MatchInvitation.Status.Pending))
                    finish(state, invitation);
                return "OK";
            }
        }

        static string Finalize(ServerState state, Account account, string id)
        {
            lock (state.Lock)
            {
                var invitation = find(state, account, id);
                if (invitation.Sender.userId != account.UserId)
                    throw new ApiError(403, "not-sender", "Only the sender can start the match");
                if (invitation.Status.Values.Count(x => x == MatchInvitation.Status.Accepted) < 2)
                    throw new ApiError(400, "Impossible", "Not enough players to start the match");
                finish(state, invitation);
                return "OK";
            }
        }

        static string CancelInvitation(ServerState state, Account account, string id)
        {
            lock (state.Lock)
            {
                if (id != null && state.Invitations.TryGetValue(id, out var invitation) && invitation.Room == null)
                {
                    if (invitation.Sender.userId != account.UserId)
                        throw new ApiError(403, "not-sender", "Only the sender can cancel the invitation");
                    cancel(state, invitation);
                }
                return "OK";
            }
        }

        static void cancel(ServerState state, FriendlyInvitation invitation)
        {
            state.Invitations.Remove(invitation.Id);
            foreach (var player in invitation.Participants.Skip(1))
                Push.Send(state, player.userId, "matchInvitationCancel", invitation.Id);
        }

        static void expireInvitation(ServerState state, string id)
        {
            lock (state.Lock)
                if (state.Invitations.TryGetValue(id, out var invitation) && invitation.Room == null)
                    finish(state, invitation);
        }

        /// <summary>
        /// With two or more accepted the match starts for them, and those who did not answer are
        /// left out; with fewer it cannot start
        /// </summary>
        static void finish(ServerState state, FriendlyInvitation invitation)
        {
            var accepted = invitation.Participants.Where(x => invitation.Status[x.userId] == MatchInvitation.Status.Accepted).ToList();
            if (accepted.Count < 2)
            {
                state.Invitations.Remove(invitation.Id);
                foreach (var player in invitation.Participants)
                    Push.Send(state, player.userId, "matchInvitationFinish", new { invitationId = invitation.Id, finishStat = GCSMatchInvitation.FinishStatus.NotEnoughTeams });
                return;
            }

            invitation.Room = Rooms.Create(state, state.Catalog.matches[MatchId.friendly], null, accepted);
            var networkMatch = invitation.Room.NetworkMatch();
            foreach (var player in invitation.Participants)
            {
                var ready = accepted.Contains(player);
                if (ready || invitation.Status[player.userId] == MatchInvitation.Status.Pending)
                    Push.Send(state, player.userId, "matchInvitationFinish", new
                    {
                        invitationId = invitation.Id,
                        finishStat = ready ? GCSMatchInvitation.FinishStatus.Ready : GCSMatchInvitation.FinishStatus.ForceReject,
                        networkMatch = ready ? networkMatch : null
                    });
            }
        }
    }

    public partial class ServerState
    {
        /// <summary>
        /// Requests that became a match, by tracker id, so a late cancel knows the game is on
        /// </summary>
        public readonly Dictionary<string, MatchRequest> FormedRequests = new Dictionary<string, MatchRequest>();
    }
}
