// Stand-in of the game's server: the match rooms, which run the game's own GameLogic.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using APIConnector;
using EvvodexUnity.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameEvent = APIConnector.NetworkHandler.GameEvent;

namespace Server
{
    public partial class ServerState
    {
        public readonly Dictionary<string, Room> OpenRooms = new Dictionary<string, Room>();
        public readonly List<JObject> ChatReports = new List<JObject>();

        /// <summary>
        /// The rules of a room: a turn's time, the count-down before the first turn, how long the
        /// players have to join, how long an ended room stays to answer late reconnects
        /// </summary>
        public int TurnTimeMs = 15000;
        public int StartDelayMs = 3000;
        public double RoomJoinSeconds = 10;
        public double RoomKeepSeconds = 60;
        public Random Dice = new Random();
        /// <summary>
        /// Ends the rooms' clocks when the server stops
        /// </summary>
        public CancellationToken Stopping;
    }

    /// <summary>
    /// A player's place in a room: the reliable messages not yet acknowledged, and the socket now
    /// open, if any
    /// </summary>
    public class Seat
    {
        public GamePlayUserProfile Profile;
        public string UserId => Profile.userId;
        public int Team => Profile.teamIndex;
        public RoomConnection Connection;
        public ulong LastSentId, LastReceivedId;
        public readonly List<(ulong id, string data)> Unacked = new List<(ulong, string)>();
        public bool Playing, Left, Counted;
        public int Score;
    }

    /// <summary>
    /// One open room socket; frames go out in order through its outbox
    /// </summary>
    public class RoomConnection
    {
        public readonly WebSocket Socket;
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>();

        public RoomConnection(WebSocket socket)
        {
            Socket = socket;
            _ = pump();
        }

        public void Send(string frame) => outbox.Writer.TryWrite(frame);

        async Task pump()
        {
            await foreach (var frame in outbox.Reader.ReadAllAsync())
            {
                try
                {
                    if (Socket.State == WebSocketState.Open)
                        await Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
                {
                }
            }
        }

        public void Abort()
        {
            outbox.Writer.TryComplete();
            Socket.Abort();
        }

        public Task<string> Receive() => PushConnection.ReceiveText(Socket);
    }

    /// <summary>
    /// A match room: waits for its players, starts the game with those who came (taking the
    /// entry), rolls the die, checks each action against its GameLogic, keeps the turns and their
    /// time, and ends with the winner and the prize. Guarded by the server's Lock.
    /// </summary>
    public class Room
    {
        public enum Stage { Joining, Starting, Playing, Over }

        public static readonly Dictionary<string, int> DefaultScores = new Dictionary<string, int>
        {
            { "Roll-6", 6 }, { "Roll-1", 1 }, { "Hit", 20 }, { "Piece-In", 10 }, { "Piece-End", 30 }
        };

        public readonly string Id;
        public readonly string Address;
        public readonly Match Match;
        public readonly EventGame Event;
        public readonly List<Seat> Seats;
        public readonly ServerState State;
        /// <summary>
        /// A clan match: no entry, no win or loss counted here; OnEnd hears the winning team
        /// </summary>
        public bool IsClan;
        public Action<Room, int> OnEnd;

        public Stage Now { get; private set; } = Stage.Joining;
        public bool IsOver => Now == Stage.Over;
        public GameLogic Logic { get; private set; }
        public long TurnId { get; private set; }
        public Dictionary<string, int> Scores;

        readonly int turnTimeMs, startDelayMs;
        DateTime joinDeadline, playAt, endAt, removeAt, moveDeadline, startedAt;
        int movingTeam = -1;
        bool removed;

        public Room(ServerState state, Match match, EventGame eventGame, IEnumerable<GamePlayUserProfile> players)
        {
            State = state;
            Id = ServerState.NewId();
            Address = state.ApiUrl + "/room/" + Id;
            Match = match;
            Event = eventGame;
            Seats = players.Select(x => new Seat { Profile = x }).ToList();
            turnTimeMs = state.TurnTimeMs;
            startDelayMs = state.StartDelayMs;
            joinDeadline = DateTime.UtcNow.AddSeconds(state.RoomJoinSeconds);
            if (match.id == (int)MatchId.scoreEvent)
                Scores = eventGame?.parms?["scores"]?.ToObject<Dictionary<string, int>>() ?? DefaultScores;
        }

        public NetworkMatch NetworkMatch() => new NetworkMatch
        {
            connectionMode = APIConnector.NetworkMatch.ConnectionMode.GCS_Room,
            address = Address,
            roomId = Id,
            match = Match,
            participants = Seats.Select(x => x.Profile).ToList()
        };

        internal async Task Run()
        {
            while (!removed && !State.Stopping.IsCancellationRequested)
            {
                await Task.Delay(50);
                lock (State.Lock)
                    tick();
            }
        }

        // ---- sockets ----

        /// <summary>
        /// The seat of the player, or null when the room does not let them in
        /// </summary>
        internal Seat Join(string userId, RoomConnection connection)
        {
            var seat = Seats.FirstOrDefault(x => x.UserId == userId);
            if (seat == null || seat.Left || (Now != Stage.Joining && !seat.Playing))
                return null;
            seat.Connection?.Abort();
            seat.Connection = connection;
            foreach (var (id, data) in seat.Unacked)
                connection.Send(frame(RoomMessage.RELIABLE, id, seat, data));
            return seat;
        }

        internal void Disconnected(Seat seat, RoomConnection connection)
        {
            if (seat.Connection == connection)
                seat.Connection = null;
        }

        static string frame(char type, ulong id, Seat seat, string data) =>
            new RoomMessage { _type = type, _id = id, _ack = seat.LastReceivedId, Data = data }.Serialize();

        void send(Seat seat, NetworkHandler.NetworkMessage message)
        {
            var data = JsonConvert.SerializeObject(message, Api.Settings);
            var id = ++seat.LastSentId;
            seat.Unacked.Add((id, data));
            seat.Connection?.Send(frame(RoomMessage.RELIABLE, id, seat, data));
        }

        void broadcast(GameEvent cmd, JToken meta = null, NetworkHandler.GameSync sync = null, string senderId = null, Seat except = null)
        {
            foreach (var seat in Seats.Where(x => x != except && !x.Left && (x.Playing || Now == Stage.Joining)))
                send(seat, message(cmd, meta, sync, senderId));
        }

        NetworkHandler.NetworkMessage message(GameEvent cmd, JToken meta = null, NetworkHandler.GameSync sync = null, string senderId = null) =>
            new NetworkHandler.NetworkMessage { cmd = cmd, meta = meta, sync = sync, senderId = senderId, turnId = TurnId };

        internal void Receive(Seat seat, string text)
        {
            RoomMessage packet;
            try
            {
                packet = RoomMessage.Parse(text);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)
            {
                return;
            }
            seat.Unacked.RemoveAll(x => x.id <= packet._ack);
            if (packet._type == RoomMessage.PING)
            {
                // the answer carries the acknowledgement and lets the client measure its latency
                seat.Connection?.Send(frame(RoomMessage.PONG, 0, seat, ""));
                return;
            }
            if (packet._type == RoomMessage.RELIABLE)
            {
                if (packet._id <= seat.LastReceivedId)
                    return;
                seat.LastReceivedId = packet._id;
            }
            else if (packet._type != RoomMessage.UNRELIABLE)
                return;

            NetworkHandler.NetworkMessage msg;
            try
            {
                msg = JsonConvert.DeserializeObject<NetworkHandler.NetworkMessage>(packet.Data ?? "", Api.Settings);
            }
            catch (JsonException)
            {
                return;
            }
            if (msg != null && !seat.Left)
                handle(seat, msg);
        }

        // ---- the game ----

        void handle(Seat seat, NetworkHandler.NetworkMessage msg)
        {
            switch (msg.cmd)
            {
                case GameEvent.Chat:
                    broadcast(GameEvent.Chat, msg.meta, null, seat.UserId, seat);
                    return;
                case GameEvent.Sync:
                    if (Logic != null)
                        send(seat, message(GameEvent.Sync, null, Logic.GetSync()));
                    return;
                case GameEvent.GameLeave:
                    leave(seat);
                    return;
            }

            if (Now != Stage.Playing || !seat.Playing)
                return;
            // an action counts only from the team whose turn it is, for the turn it saw, while no move is running
            var free = seat.Team == Logic.currentTurn && msg.turnId == TurnId && movingTeam < 0;
            if (msg.cmd == GameEvent.DieRoll && free && Logic.currentIsDieRoll)
                roll(seat);
            else if (msg.cmd == GameEvent.Move && free && !Logic.currentIsDieRoll && move(seat, msg.meta))
                return;
            else if (msg.cmd == GameEvent.MoveFinished && seat.Team == movingTeam)
                finishMove();
            else if (msg.cmd == GameEvent.Timeout && free && Logic.getRemainingTimeMs() <= 1000)
                timeout();
            else
                // out of turn or no longer valid: the sender is shown the game as it is
                send(seat, message(GameEvent.Sync, null, Logic.GetSync()));
        }

        void tick()
        {
            var now = DateTime.UtcNow;
            switch (Now)
            {
                case Stage.Joining:
                    var present = Seats.Count(x => x.Connection != null && !x.Left);
                    if (present == Seats.Count(x => !x.Left) && present >= 2)
                        start();
                    else if (now >= joinDeadline)
                    {
                        if (present >= 2)
                            start();
                        else
                            cancel("Not enough players");
                    }
                    break;
                case Stage.Starting:
                    if (now >= playAt)
                    {
                        Now = Stage.Playing;
                        TurnId++;
                        broadcast(GameEvent.TurnChanged, null, Logic.GetSync());
                    }
                    break;
                case Stage.Playing:
                    if (Match.hasTimer && Match.timerSeconds > 0 && now >= endAt)
                        end(bestScore());
                    else if (movingTeam >= 0)
                    {
                        if (now >= moveDeadline)
                            finishMove();
                    }
                    else if (Logic.getRemainingTimeMs() == 0 && Logic.getTime() > Logic.teams[Logic.currentTurn].timeoutTs + 500)
                        timeout();
                    break;
                case Stage.Over:
                    if (now >= removeAt)
                        Remove();
                    break;
            }
        }

        void start()
        {
            var playing = Seats.Where(x => x.Connection != null && !x.Left).ToList();
            foreach (var seat in playing)
            {
                seat.Playing = true;
                if (!IsClan)
                    State.Find(seat.UserId).Profile.coins -= Match.entry;
            }

            var teams = playing.Select(x => x.Team).OrderBy(x => x).ToArray();
            Logic = new GameLogic(teams, turnTimeMs, Match.gameMode == Match.GameMode.coop, Match.pieceCount);
            Logic.getFirstTurn();
            Logic.teams[Logic.currentTurn].timeoutTs += startDelayMs;
            TurnId = 1;
            Now = Stage.Starting;
            startedAt = DateTime.UtcNow;
            playAt = startedAt.AddMilliseconds(startDelayMs);
            endAt = playAt.AddSeconds(Match.timerSeconds);

            broadcast(GameEvent.StartGame, JObject.FromObject(new { maxWarnings = GameLogic.maxWarnings, startDelayMs, teams, turnTimeMs }), Logic.GetSync());
            if (Scores != null)
                score(-1, "InitValues", JObject.FromObject(Scores), 0);
        }

        void cancel(string reason)
        {
            broadcast(GameEvent.GameCancelled, reason);
            Now = Stage.Over;
            removeAt = DateTime.UtcNow.AddSeconds(State.RoomKeepSeconds);
        }

        void roll(Seat seat)
        {
            var number = State.Dice.Next(1, 7);
            Logic.currentDieNumber = number;
            Logic.rollDie(seat.Team);
            TurnId++;
            broadcast(GameEvent.TurnChanged, null, Logic.GetSync(), seat.UserId);
            if (number == 6 || number == 1)
                score(seat.Team, "Roll-" + number);
        }

        bool move(Seat seat, JToken meta)
        {
            if (meta == null || meta.Type != JTokenType.Integer)
                return false;
            var pieceIndex = (int)meta;
            var pieces = Logic.teams[seat.Team].pieces;
            if (pieceIndex < 0 || pieceIndex >= pieces.Length)
                return false;
            var fromBase = pieces[pieceIndex].currentCell.baseCell;
            var result = Logic.movePiece(seat.Team, pieceIndex, out var path, out var hit);
            if (result.illegal || path == null)
                return false;

            movingTeam = seat.Team;
            moveDeadline = DateTime.UtcNow.AddMilliseconds(turnTimeMs);
            broadcast(GameEvent.Move, pieceIndex, null, seat.UserId, seat);
            if (hit != null)
                score(seat.Team, "Hit");
            if (fromBase)
                score(seat.Team, "Piece-In");
            if (pieces[pieceIndex].currentCell.endCell)
                score(seat.Team, "Piece-End");
            return true;
        }

        void finishMove()
        {
            var team = movingTeam;
            movingTeam = -1;
            if (Logic.checkWin())
            {
                end(Scores != null ? bestScore() : Logic.currentTurn);
                return;
            }
            Logic.finishMove(team);
            TurnId++;
            broadcast(GameEvent.TurnChanged, null, Logic.GetSync());
        }

        void timeout()
        {
            var seat = Seats.First(x => x.Playing && x.Team == Logic.currentTurn);
            Logic.timeOut();
            TurnId++;
            broadcast(GameEvent.Timeout, Logic.teams[seat.Team].warnings, null, seat.UserId);
            broadcast(GameEvent.Sync, null, Logic.GetSync());
            if (Logic.checkWin())
                end(Scores != null ? bestScore() : Logic.currentTurn);
        }

        void leave(Seat seat)
        {
            if (IsOver || seat.Left)
                return;
            seat.Left = true;
            seat.Connection?.Abort();
            seat.Connection = null;
            if (!seat.Playing)
                return;

            count(seat, false);
            State.Find(seat.UserId).Profile.leaveCount++;
            Logic.kickTeam(seat.Team);
            if (movingTeam == seat.Team)
                movingTeam = -1;
            TurnId++;
            broadcast(GameEvent.TeamLeft, null, Logic.GetSync(), seat.UserId);
            if (Scores != null)
                score(seat.Team, "Team-Left", null, -seat.Score);
            if (Now == Stage.Playing || Now == Stage.Starting)
            {
                var active = Seats.Where(x => x.Playing && Logic.teams[x.Team].warnings < GameLogic.maxWarnings).ToList();
                if (active.Count == 0 || active.All(x => x.Team % 2 == active[0].Team % 2 && (Logic.isCoOp || x == active[0])))
                    end(Scores != null ? bestScore() : active.Count > 0 ? active[0].Team : seat.Team);
            }
        }

        int bestScore() =>
            Seats.Where(x => x.Playing && !x.Left).OrderByDescending(x => x.Score).ThenBy(x => x.Team).Select(x => x.Team).DefaultIfEmpty(0).First();

        void score(int team, string reason, JToken meta = null, int? amount = null)
        {
            if (Scores == null)
                return;
            var seat = Seats.FirstOrDefault(x => x.Team == team);
            var points = amount ?? (Scores.TryGetValue(reason, out var value) ? value : 0);
            if (seat != null)
                seat.Score += points;
            broadcast(GameEvent.ModuleMessage, JObject.FromObject(new { Type = "ScoreModule", Amount = points, Reason = reason, Team = team, Meta = meta }));
        }

        /// <summary>
        /// Counts a finished game in the player's profile as the client does: coins and wins for
        /// a win, a loss otherwise (friendly games apart), nothing for a clan match
        /// </summary>
        void count(Seat seat, bool didWin)
        {
            if (seat.Counted || IsClan)
                return;
            seat.Counted = true;
            var profile = State.Find(seat.UserId).Profile;
            var friendly = Match.id == (int)MatchId.friendly;
            if (didWin)
            {
                profile.coins += Match.prize;
                if (friendly) profile.friendlyWins++; else profile.wins++;
            }
            else if (friendly) profile.friendlyLoses++;
            else profile.loses++;
            profile.totalPlayMinutes += (long)Math.Round((DateTime.UtcNow - startedAt).TotalMinutes);
            profile.isPro = profile.GetOnlineMatchCount(false) >= 3;
        }

        void end(int winner)
        {
            Now = Stage.Over;
            removeAt = DateTime.UtcNow.AddSeconds(State.RoomKeepSeconds);
            foreach (var seat in Seats.Where(x => x.Playing && !x.Left))
            {
                var didWin = seat.Team == winner || (Logic.isCoOp && seat.Team % 2 == winner % 2);
                count(seat, didWin);
                send(seat, message(GameEvent.EndOfGame, JObject.FromObject(new { winner, prize = didWin ? Match.prize : 0, didWin }), Logic.GetSync()));
            }
            OnEnd?.Invoke(this, winner);
        }

        /// <summary>
        /// Closes the room: its sockets drop and a player who comes back finds no room
        /// </summary>
        public void Remove()
        {
            lock (State.Lock)
            {
                removed = true;
                State.OpenRooms.Remove(Id);
                foreach (var seat in Seats)
                    seat.Connection?.Abort();
            }
        }
    }

    public static class Rooms
    {
        /// <summary>
        /// Opens a room for the players (each at their teamIndex); they join it at its address
        /// </summary>
        public static Room Create(ServerState state, Match match, EventGame eventGame, IEnumerable<GamePlayUserProfile> players, bool isClan = false, Action<Room, int> onEnd = null)
        {
            var room = new Room(state, match, eventGame, players) { IsClan = isClan, OnEnd = onEnd };
            lock (state.Lock)
                state.OpenRooms[room.Id] = room;
            _ = room.Run();
            return room;
        }

        public static void Map(WebApplication app)
        {
            ((ServerState)app.Services.GetService(typeof(ServerState))).Stopping = app.Lifetime.ApplicationStopping;

            app.Map("/room/{roomId}", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                    throw new ApiError(400, "not-a-socket", "A web socket is expected");
                var state = Api.State(context);
                Account account;
                try
                {
                    account = Api.User(context);
                }
                catch (ApiError)
                {
                    account = null;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                using var stopping = app.Lifetime.ApplicationStopping.Register(socket.Abort);
                var connection = new RoomConnection(socket);
                Room room = null;
                Seat seat = null;
                lock (state.Lock)
                {
                    if (account != null && state.OpenRooms.TryGetValue((string)context.Request.RouteValues["roomId"], out room))
                        seat = room.Join(account.UserId, connection);
                }
                if (seat == null)
                {
                    var reason = account == null ? "AUTH-FAILED" : room == null ? "ROOM-NOT-FOUND" : "JOIN-REJECTED";
                    try
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
                    }
                    catch (Exception e) when (e is WebSocketException || e is OperationCanceledException)
                    {
                    }
                    return;
                }

                try
                {
                    for (var text = await connection.Receive(); text != null; text = await connection.Receive())
                        lock (state.Lock)
                            room.Receive(seat, text);
                }
                catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is ObjectDisposedException)
                {
                }
                finally
                {
                    lock (state.Lock)
                        room.Disconnected(seat, connection);
                    connection.Abort();
                }
            });

            Api.Post(app, "/general/chat-report/", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                var reported = state.Find((string)body["reportedUserId"]);
                if (reported == null || reported == account)
                    throw new ApiError(404, "unknown-user", "User not found");
                body["userId"] = account.UserId;
                lock (state.Lock)
                    state.ChatReports.Add(body);
                Console.WriteLine($"Chat report: {account.UserId} reported {reported.UserId} in room {body["roomId"]}");
                return true;
            });
        }
    }
}
