/*
 * Connects one networked match to a BRT.Client room and translates between the game's GameEvent
 * codes and JSON room messages. Create replaces any existing handler and then calls initialize.
 * initialize builds the client, reports the connection outcome to onResult, and registers
 * listeners that turn client and room events into invokeListener calls. Incoming room messages are
 * parsed as Packet objects and dispatched by event code, updating the shared gameStarted,
 * gameEnded, joinedStates and lastSync state. Outgoing Handle* methods send {"cmd","data"} JSON
 * through _sendRawCmd, which stops sending once the game has ended.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace APIConnector
{
    public class BRTNetworkHandler : NetworkHandler
    {
        /// <summary>
        /// Shape of one incoming room message: cmd holds the numeric GameEvent as text, data and
        /// meta carry event-specific strings, and sync carries the game state snapshot.
        /// </summary>
        public class Packet
        {
            public string cmd;
            public string data;
            public string meta;
            public GameSync sync;

            public GameEvent GetCommand()
            {
                // Throws if cmd is null or not an integer; the room-message listener catches that
                // and logs it. For example cmd "3" becomes (GameEvent)3.
                return (GameEvent) int.Parse(cmd);
            }
            
            public static Packet Parse(string payload)
            {
                var packet = JsonConvert.DeserializeObject<Packet>(payload);
                return packet;
            }
        } // class Packet

        /// <summary>
        /// Created in initialize and null until then, which the send methods check before using it.
        /// </summary>
        private BRT.Client client;
        
        public BRTNetworkHandler()
        {
            
        }
        
        /// <summary>
        /// Stores the match, creates the client and wires every listener. onResult is called from
        /// the client's connect callback, either with true or with false and an unable-to-connect
        /// error.
        /// </summary>
        private void initialize(NetworkMatch nmatch, Action<bool, Error> onResult)
        {
            match = nmatch;
            client = new BRT.Client(nmatch.brtAccessToken, nmatch._backtoryMatch.MatchId, nmatch._backtoryMatch.Address, success =>
            {
                if (success)
                {
                    ApiConnector.wrapCallBack(onResult, true, null);
                }
                else
                {
                    ApiConnector.wrapCallBack(onResult, false, Error.getDefault("unable-to-connect"));
                }
            });
            client.SetListener(BRT.Client.ClientEventType.Connect, args =>
            {
                // Each connect also sends a RequestSync command so the server answers with a Sync.
                invokeListener(GameEvent.Connected, BaseEventParams.Empty);
                RequestSync();
            });
            client.SetListener(BRT.Client.ClientEventType.Disconnect, args =>
            {
                invokeListener(GameEvent.Disconnected, BaseEventParams.Empty);
            });
            client.SetListener(BRT.Client.ClientEventType.EndOfSession, args =>
            {
                // Once EndOfGame has been handled, the session ending is expected and is not
                // reported as an idle timeout.
                if (gameEnded)
                {
                    return;
                }
                invokeListener(GameEvent.IdleTimeout, BaseEventParams.Empty);
            });
            client.SetListener(BRT.Client.ClientEventType.LatencyUpdate, args =>
            {
                // The latency is copied into the field before Ping is raised, so listeners read
                // the new value.
                latencyMs = client.LatencyMs;
                invokeListener(GameEvent.Ping, BaseEventParams.Empty);
            });
            client.SetListener(BRT.Client.ClientEventType.ReconnectionFailedPermanently, args =>
            {
                invokeListener(GameEvent.IdleTimeout, BaseEventParams.Empty);
            });
            // Shared by several branches below; it raises TurnChanged from a sync snapshot and
            // does nothing when sync is null. The die number is passed only for die-roll events,
            // otherwise -1. A sync.state of 0 marks the new turn as waiting for a die roll.
            // timedOutTeam is -1 except for Timeout.
            Action<GameSync, int, bool> invokeTurnChanged = (sync, timedOutTeam, dieRollEvent) =>
            {
                if (sync != null)
                {
                    invokeListener(GameEvent.TurnChanged, new TurnChangedParams
                    {
                        dieNumber = dieRollEvent ? sync.die : -1,
                        isDieRoll = (sync.state == 0),
                        sync = sync,
                        teamIndex = sync.turn,
                        timeoutTeamIndex = timedOutTeam
                    });
                }
            };
            client.SetListener(BRT.Client.ClientEventType.RoomMessage, args =>
            {
                var argz = args as BRT.Client.RoomMessageEventArgs;                
                try
                {
                    var senderId = argz.senderId;
                    // The sender id "S" marks server messages, which belong to no team, so
                    // teamIndex stays -1 for them.
                    bool systemEvent = senderId == "S";
                    var pkt = Packet.Parse(argz.message);
                    var eventCode = pkt.GetCommand();
                    var data = pkt.data;
                    var sync = pkt.sync;
                    int teamIndex = -1;
                    if (!systemEvent)
                    {
                        teamIndex = nmatch.GetTeamIndex(senderId);
                    }

                    // data lists joined teams as one digit per team, e.g. "02" gives teams 0 and
                    // 2. joinedStates remembers each user, so TeamJoined is raised only the first
                    // time a user is seen, even when the server repeats the list.
                    if (eventCode == GameEvent.TeamJoined)
                    {
                        var teamIndices = new List<int>();
                        foreach (var c in data)
                        {
                            teamIndices.Add(c - '0');
                        }
                        foreach (var index in teamIndices)
                        {
                            var userId = nmatch.GetUserId(index);
                            var previousJoinState = (bool)joinedStates.Get(userId, false);
                            joinedStates.UpdateValue(userId, true);
                            if (!previousJoinState)
                            {
                                invokeListener(GameEvent.TeamJoined, new TeamJoinedParams
                                {
                                    teamIndex = index
                                });
                            }
                        }
                    }
                    else if (eventCode == GameEvent.StartGame)
                    {
                        // Records the start time that EndOfGame later subtracts to get the
                        // duration.
                        gameStarted = true;
                        gameStartTime = ApiConnector.CurrentUtc;
                        var s = JsonConvert.DeserializeObject<StartGameParams>(data);
                        invokeListener(GameEvent.StartGame, s);
                        // The first turn has no sync yet, so it is announced with sync null,
                        // isDieRoll true and the turn taken from the start parameters.
                        invokeListener(GameEvent.TurnChanged, new TurnChangedParams
                        {
                            dieNumber = -1,
                            isDieRoll = true,
                            sync = null,
                            teamIndex = s.turn,
                            timeoutTeamIndex = -1
                        });
                        // Deducts the match's entry fee from the local profile and saves it as
                        // soon as the game starts.
                        var entry = Catalog.Match.GetById(nmatch.matchId).entry;
                        UserProfile.instance.coins -= entry;
                        UserProfile.instance.Save();
                        var freePackageUsed = UserProfile.instance.IsFreePackageUsed(Catalog.FreePackage.BecomePro);
                        AnalyticsHandler.SpentCoins(entry, AnalyticsHandler.SpentCoinsChannel.match, freePackageUsed);
                        // This analytics event fires only when the profile has exactly three
                        // recorded wins plus losses.
                        if (UserProfile.instance.wins + UserProfile.instance.loses == 3)
                        {
                            AnalyticsHandler.FirstMatchAfterPro(nmatch.matchId + string.Empty, UserProfile.instance.coins, freePackageUsed);
                        }
                    }
                    else if (eventCode == GameEvent.Chat)
                    {
                        // Returning here leaves the lambda, so the lastSync update at the end is
                        // skipped for this message.
                        if (data == null)
                        {
                            Debug.LogWarning("Chat, msg is null!");
                            return;
                        }
                        // Incoming text is censored again on receipt, in addition to the
                        // sender-side censoring in HandleChat.
                        invokeListener(GameEvent.Chat, new ChatReceivedParams
                        {
                            teamIndex = teamIndex,
                            message = WordChecker.CensorText(data)
                        });
                    }
                    else if (eventCode == GameEvent.DieRoll)
                    {
                        invokeListener(eventCode, new DieRollParams
                        {
                            sync = sync,
                            teamIndex = teamIndex,
                            dieNumber = sync.die
                        });
                        invokeTurnChanged(sync, -1, true);
                    }
                    else if (eventCode == GameEvent.Move)
                    {
                        // A Move whose sender id equals the local user's id is not raised again.
                        if (senderId != UserProfile.instance.userId)
                        {
                            // The first character of data is the piece index as a digit, e.g. "2"
                            // gives piece 2.
                            invokeListener(eventCode, new MoveParams
                            {
                                sync = sync,
                                teamIndex = teamIndex,
                                pieceIndex = data[0] - '0'
                            });
                        }
                    }
                    else if (eventCode == GameEvent.MoveFinished)
                    {
                        invokeTurnChanged(sync, -1, false);
                    }
                    else if (eventCode == GameEvent.TeamLeft)
                    {
                        invokeListener(eventCode, new TeamLeftParams
                        {
                            teamIndex = teamIndex,
                            sync = sync
                        });
                        invokeTurnChanged(sync, -1, false);
                    }
                    else if (eventCode == GameEvent.Sync)
                    {
                        invokeListener(eventCode, new SyncParams
                        {
                            sync = sync
                        });
                    }
                    else if (eventCode == GameEvent.Timeout)
                    {
                        // The first digit of data names the team that timed out, passed on as
                        // timeoutTeamIndex.
                        var timedOutTeam = data[0] - '0';
                        invokeTurnChanged(sync, timedOutTeam, false);
                    }
                    else if (eventCode == GameEvent.GameCancelled)
                    {
                        invokeListener(GameEvent.GameCancelled, new GameCancelledParams());
                    }
                    else if (eventCode == GameEvent.EndOfGame && !gameEnded)
                    {
                        gameEnded = true;
                        invokeListener(eventCode, new EndOfGameParams
                        {
                            teamIndex = pkt.data[0] - '0',
                            duration = ApiConnector.CurrentUtc - gameStartTime,
                            prize = int.Parse(pkt.meta ?? "0")
                        });
                    }
                    // Runs after every branch that neither returns nor throws, including unhandled
                    // event codes and packets whose sync is null.
                    lastSync = sync;
                }
                catch (Exception e)
                {
                    // Any parse or dispatch failure, such as a non-numeric cmd or empty data, is
                    // logged and that message is dropped. The listener stays registered for later
                    // messages.
                    Debug.LogError(e + string.Empty);
                }
            });
        }

        /// <summary>
        /// Keeps a single active handler: an existing instance is disposed through
        /// NetworkHandler.Dispose before the new one is stored in instance and initialized.
        /// </summary>
        public static void Create(NetworkMatch nmatch, Action<bool, Error> onResult)
        {
            if (instance != null)
            {
                NetworkHandler.Dispose();
            }
            var nh = new BRTNetworkHandler();
            instance = nh;
            nh.initialize(nmatch, onResult);
        }

        public override void _sendRawCmd(string cmd)
        {
            // Sending stops once the game has ended, and is skipped before initialize has created
            // the client.
            if (gameEnded || client == null)
            {
                return;
            }
            // The wire format is {"cmd":"<code>"}, using the same key that Packet reads on the way
            // in.
            client.SendRoomMessage(JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"cmd", cmd}
            }), false);
        }

        /// <summary>
        /// Same as _sendRawCmd but adds a data field; e.g. HandleMove(2) sends the Move code as cmd
        /// and "2" as data.
        /// </summary>
        public void _sendRawCmdWithData(string cmd, string data)
        {
            if (gameEnded || client == null)
            {
                return;
            }
            client.SendRoomMessage(JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"cmd", cmd},
                {"data", data}
            }), false);
        }

        public override void HandleDieRoll()
        {
            _sendRawCmd(((int)GameEvent.DieRoll).ToString());
        }

        public override void HandleMove(int pieceIndex)
        {
            _sendRawCmdWithData(((int)GameEvent.Move).ToString(), pieceIndex.ToString());
        }

        public override void HandleMoveFinished()
        {
            _sendRawCmd(((int)GameEvent.MoveFinished).ToString());
        }

        public override void HandleTimeout()
        {
            _sendRawCmd(((int)GameEvent.Timeout).ToString());
        }

        public override void HandleChat(string msg)
        {
            // Text is censored before it is sent.
            _sendRawCmdWithData(((int)GameEvent.Chat).ToString(), WordChecker.CensorText(msg));
        }

        public override void HandlePing(int val = 0)
        {
            
        }

        /// <summary>
        /// Leaving a started, unfinished online game sends Leave to the room and, except in
        /// friendly matches, records a saved loss. In every case the handler is then disposed.
        /// </summary>
        private void handleLeave()
        {
            if (gameStarted && !gameEnded && match.matchId != MatchId.offline)
            {
                _sendRawCmd(((int)GameEvent.Leave).ToString());
                if (match.matchId != MatchId.friendly)
                {
                    UserProfile.instance.loses++;
                    UserProfile.instance.Save();
                }
            }

            dispose();
        }

        public override void RequestSync()
        {
            _sendRawCmd(((int)GameEvent.RequestSync).ToString());
        }

        /// <summary>
        /// Base cleanup runs first, then the client is disposed if one was ever created.
        /// </summary>
        protected override void dispose()
        {
            base.dispose();
            if (client != null)
            {
                client.Dispose();
            }
        }
    }
}
