/*
 * Connects a networked board-game match to a realtime room client and translates between game
 * events and room messages. Init builds a fresh handler, registers it as NetworkHandler.instance
 * and has it create the client, whose connect result comes back as an error plus a success flag.
 * Incoming room messages are JSON packets whose cmd is the integer value of a GameEvent; each is
 * parsed and re-raised through invokeListener with typed parameters, and its sync is kept in
 * lastSync. Outgoing actions are serialized the same way. gameStarted and gameEnded, set by
 * StartGame and EndOfGame packets, gate leaving, end-of-game handling and sending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using APIConnector;

namespace BacktoryAPIConnector
{
    public class BRTNetworkHandler : NetworkHandler
    {
        BRT.Client client;
        NetworkMatch match;
        /// <summary>
        /// Remembers, per user id, whether a TeamJoined event has already been raised, so repeated
        /// join lists do not announce the same team twice.
        /// </summary>
        Dictionary<string, bool> joinedStates = new Dictionary<string, bool>();
        DateTime gameStartTime;
        bool gameEnded;
        bool gameStarted;
        bool canSend;
        bool isConnected;
        GameSync lastSync;
        /// <summary>
        /// Shape of a room message: cmd holds a GameEvent as its integer text, data and meta are
        /// command-specific strings, and sync is the game state snapshot carried with it.
        /// </summary>
        public class Packet
        {
            public string cmd;
            public string data;
            public string meta;
            public GameSync sync;

            public GameEvent GetCommand()
            {
                // A non-numeric cmd makes int.Parse throw; in the room message listener that
                // exception is caught and logged.
                return (GameEvent) int.Parse(cmd);
            }

            public static Packet Parse(string payload)
            {
                return JsonConvert.DeserializeObject<Packet>(payload);
            }
        }

        private void initialize(NetworkMatch nmatch, Action<bool, BacktoryError> onResult)
        {
            match = nmatch;
            var bmatch = nmatch as BacktoryNetworkMatch;

            client = new BRT.Client(
                bmatch.brtAccessToken,
                bmatch._backtoryMatch.MatchId,
                bmatch._backtoryMatch.Address,
                (success) => {
                    if(success) {
                        BacktoryApiConnector.wrapCallBack(onResult, true, null);
                    } else {
                        BacktoryApiConnector.wrapCallBack(onResult, false, BacktoryError.getDefault("unable-to-connect"));
                    }
                });

            // On connect, the Connected event is raised first, then a Sync is requested so the
            // current game state is fetched.
            client.SetListener(BRT.Client.ClientEventType.Connect, (args) => {
                invokeListener(GameEvent.Connected, BaseEventParams.Empty);
                RequestSync();
            });

            client.SetListener(BRT.Client.ClientEventType.Disconnect, (args) => {
                invokeListener(GameEvent.Disconnected, BaseEventParams.Empty);
            });

            // An end of session after EndOfGame is ignored. Otherwise it is reported as
            // IdleTimeout, as is a permanent reconnection failure.
            client.SetListener(BRT.Client.ClientEventType.EndOfSession, (args) => {
                if (gameEnded) {
                    return;
                }
                invokeListener(GameEvent.IdleTimeout, BaseEventParams.Empty);
            });

            client.SetListener(BRT.Client.ClientEventType.LatencyUpdate, (args) => {
                latencyMs = client.LatencyMs;
                invokeListener(GameEvent.Ping, BaseEventParams.Empty);
            });

            client.SetListener(BRT.Client.ClientEventType.ReconnectionFailedPermanently, (args) => {
                invokeListener(GameEvent.IdleTimeout, BaseEventParams.Empty);
            });

            // Shared by DieRoll, MoveFinished, TeamLeft and Timeout. It does nothing for a null
            // sync, reports the die only for die-roll packets (otherwise -1), and marks a die roll
            // as due when sync.state is 0.
            var invokeTurnChanged = new Action<GameSync, int, bool>((sync, timedOutTeam, dieRollEvent) => {
                if (sync != null) {
                    invokeListener(GameEvent.TurnChanged, new TurnChangedParams() {
                        dieNumber = dieRollEvent ? sync.die : -1,
                        isDieRoll = sync.state == 0,
                        sync = sync,
                        teamIndex = sync.turn,
                        timeoutTeamIndex = timedOutTeam,
                    });
                }
            });

            client.SetListener(BRT.Client.ClientEventType.RoomMessage, (args) => {
                var msg = args as BRT.Client.RoomMessageEventArgs;
                try {
                    var senderId = msg.senderId;
                    // Messages from the server carry the sender id "S" and keep senderIndex at -1;
                    // any other sender is mapped to its team index.
                    var isFromServer = senderId == "S";
                    var packet = Packet.Parse(msg.message);
                    var cmd = packet.GetCommand();
                    var data = packet.data;
                    var sync = packet.sync;
                    int senderIndex = -1;
                    if(!isFromServer) {
                        senderIndex = nmatch.GetTeamIndex(senderId);
                    }
                    if (cmd == GameEvent.TeamJoined) {
                        var joinedTeams = new List<int>();
                        // data is a string of single-digit team indices; for example, "02" gives
                        // teams 0 and 2 via c - '0'.
                        foreach (var c in data) {
                            joinedTeams.Add(c - '0');
                        }

                        foreach (var o in joinedTeams) {
                            var userId = nmatch.GetUserId(o);
                            var isJoined = (bool) Utils.Get(joinedStates, userId, false);
                            Utils.UpdateValue(joinedStates, userId, true);
                            if (!isJoined) {
                                invokeListener(GameEvent.TeamJoined, new TeamJoinedParams() {
                                    teamIndex = o,
                                });
                            }
                        }
                    }

                    else if (cmd == GameEvent.StartGame) {
                        gameStarted = true;
                        // The start time is stored for the duration reported at EndOfGame.
                        gameStartTime = ApiConnector.CurrentUtc;

                        var d = JsonConvert.DeserializeObject<StartGameParams>(data);
                        ApiConnector.Instance.StartMatchEconomy(match.match);
                        invokeListener(GameEvent.StartGame, d);
                        // The first turn has no sync yet, so it is announced as a die roll for
                        // d.turn with sync null and no timed-out team.
                        invokeListener(GameEvent.TurnChanged, new TurnChangedParams() {
                            dieNumber = -1,
                            isDieRoll = true,
                            sync = null,
                            teamIndex = d.turn,
                            timeoutTeamIndex = -1,
                        });
                    }

                    else if (cmd == GameEvent.Chat) {
                        if (data == null) {
                            Debug.LogWarning("Chat, msg is null!");
                            // This return leaves the lambda before lastSync is updated.
                            return;
                        }
                        invokeListener(GameEvent.Chat, new ChatReceivedParams() {
                            teamIndex = senderIndex,
                            message = WordChecker.CensorText(data),
                        });
                    }

                    else if (cmd == GameEvent.DieRoll) {
                        invokeListener(cmd, new DieRollParams() {
                            sync = sync,
                            teamIndex = senderIndex,
                            dieNumber = sync.die,
                        });
                        invokeTurnChanged(sync, -1, true);
                    }

                    else if (cmd == GameEvent.Move) {
                        // Moves sent by the local user are not raised again. Only other players'
                        // moves are passed on, with the piece index read from the first digit of
                        // data.
                        if (senderId != UserProfile.instance.userId) {
                            var pieceIndex = data[0] - '0';
                            invokeListener(cmd, new MoveParams() {
                                sync = sync,
                                teamIndex = senderIndex,
                                pieceIndex = pieceIndex,
                            });
                        }
                    }

                    else if (cmd == GameEvent.MoveFinished) {
                        invokeTurnChanged(sync, -1, false);
                    }

                    else if (cmd == GameEvent.TeamLeft) {
                        invokeListener(cmd, new TeamLeftParams() {
                            teamIndex = senderIndex,
                            sync = sync,
                        });
                        invokeTurnChanged(sync, -1, false);
                    }

                    else if (cmd == GameEvent.Sync) {
                        invokeListener(cmd, new SyncParams() {
                            sync = sync,
                        });
                    }

                    else if (cmd == GameEvent.Timeout) {
                        // data[0] is the digit of the team whose turn timed out, passed on as
                        // timeoutTeamIndex.
                        var timouedInTeam = data[0] - '0';
                        invokeTurnChanged(sync, timouedInTeam, false);

                    } else if (cmd == GameEvent.GameCancelled) {
                        invokeListener(GameEvent.GameCancelled, new GameCancelledParams(){});
                    }
                    else if (cmd == GameEvent.EndOfGame && isFromServer && !gameEnded) {
                        gameEnded = true;

                        var winner = packet.data[0] - '0';
                        var dt = (ApiConnector.CurrentUtc - gameStartTime);
                        // meta carries the prize; when it is absent, the prize counts as 0.
                        var prize = int.Parse(packet.meta ?? "0");

                        var winnerPlayer = nmatch.participants.Find(x => x.teamIndex == winner);
                        var localPlayer = nmatch.participants.Find(x => x.isCurrentProfile());
                        var isWinner = winnerPlayer.isCurrentProfile();
                        // In co-op, if the winner's GetTeamMateIndex equals the local player's
                        // team index, the local player also counts as a winner.
                        if (match.match.id == MatchId.coOp) {
                            if (winnerPlayer.GetTeamMateIndex() == localPlayer.teamIndex) {
                                isWinner = true;
                            }
                        }
                        ApiConnector.Instance.EndMatchEconomy(match.match, prize, isWinner, dt);

                        invokeListener(GameEvent.EndOfGame, new EndOfGameParams() {
                            teamIndex = winner,
                            duration = dt,
                            prize = prize,
                        });
                    }
                    // Every packet that gets this far overwrites lastSync, with null if it carried
                    // no sync.
                    lastSync = sync;
                } catch(Exception e) {
                    Debug.LogError(e + "");
                }
            });
        }

        /***************************
        // Init
        ***************************/

        public override void Init(Action<GCS.Common.Error, bool> onResult)
        {
            base.Init(onResult);

            if (NetworkHandler.instance != null) {
                this.Dispose();
            }
            // A new handler becomes the shared instance and receives this.networkMatch. It reports
            // through onResult, with any connector error converted to the common error type.
            var handler = new BRTNetworkHandler();
            NetworkHandler.instance = handler;
            handler.initialize(this.networkMatch, (success, bErr) => {
                if(bErr == null) {
                    onResult(null, success);
                } else {
                    onResult(bErr.ConvertToGCSError(), success);
                }
            });
        }

        public void _sendRawCmd(string cmd)
        {
            if (gameEnded || client == null) {
                return;
            }
            // Commands go out as JSON objects with string values; for example, HandleMove(3) sends
            // cmd set to the Move value and data "3".
            client.SendRoomMessage(JsonConvert.SerializeObject(new Dictionary<string, string>{
                { "cmd", cmd }
            }), false);
        }

        public void _sendRawCmdWithData(string cmd, string data)
        {
            if (gameEnded || client == null) {
                return;
            }
            client.SendRoomMessage(JsonConvert.SerializeObject(new Dictionary<string, string>{
                { "cmd", cmd },
                { "data", data },
            }), false);
        }

        public override void HandleDieRoll()
        {
            _sendRawCmd(((int) GameEvent.DieRoll).ToString());
        }

        public override void HandleMove(int pieceIndex)
        {
            _sendRawCmdWithData(((int) GameEvent.Move).ToString(), pieceIndex.ToString());
        }

        public override void HandleMoveFinished()
        {
            _sendRawCmd(((int) GameEvent.MoveFinished).ToString());
        }

        public override void HandleTimeout()
        {
            _sendRawCmd(((int) GameEvent.Timeout).ToString());
        }

        public override void HandleChat(string msg)
        {
            // Chat text is censored before sending, and received chat is censored again.
            _sendRawCmdWithData(((int) GameEvent.Chat).ToString(), WordChecker.CensorText(msg));
        }

        void handleLeave()
        {
            // Leaving a started, unfinished online match tells the room that the team left. Except
            // in friendly matches, it also records a loss in the saved profile. The handler is
            // disposed in every case.
            if (gameStarted && !gameEnded && match.match.id != MatchId.offline) {
                _sendRawCmd(((int) GameEvent.TeamLeft).ToString());
                if(match.match.id != MatchId.friendly) {
                    UserProfile.instance.loses++;
                    UserProfile.instance.Save();
                }


            }
            this.Dispose();
        }


        public override void RequestSync()
        {
            _sendRawCmd(((int) GameEvent.Sync).ToString());
        }

        protected override void OnApplicationPause(bool pause)
        {
            base.OnApplicationPause(pause);
            // After the app resumes, a Sync is requested to refresh the game state.
            if (!pause) {
                RequestSync();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The client exists only after initialize, so it may still be null here.
            if (client != null) {
                client.Dispose();
            }
        }
    }
}
