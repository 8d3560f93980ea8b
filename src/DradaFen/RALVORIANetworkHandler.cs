/*
 * Bridges a room connection and the game. OnRoomMessage turns each incoming NetworkMessage into a
 * typed params object for invokeListener. The Handle and Request methods build outgoing messages
 * that sendMessage serializes to JSON and sends through Client. The turnId of the latest non-chat
 * message is stored and stamped on every outgoing message. startTime, reset on StartGame, gives
 * the match duration at EndOfGame, which also ends the match economy, and lastSync lets
 * TurnChanged look at the previous state.
 */
using APIConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Internal;
using EvvodexUnity.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Events;

namespace DradaFen
{
    public class GCSNetworkHandler : NetworkHandler
    {
        /// <summary>
        /// Must be set before any send or OnDestroy, both of which use it directly.
        /// </summary>
        public RoomClient Client;

        DateTime startTime;
        /// <summary>
        /// Previous sync, used by TurnChanged; StartGame never replaces it.
        /// </summary>
        GameSync lastSync = null;
        bool ended;
        long turnId;

        /// <summary>
        /// Sets a provisional start time and reports success at once; StartGame sets startTime
        /// again.
        /// </summary>
        public override async void Init(Action<ApiException, bool> onResult)
        {
            startTime = ApiConnector.CurrentUtc;

            onResult.Invoke(null, true);
        }

        public void OnRoomMessage(string senderId, NetworkMessage packet)
        {
            // Resolved for every message, chat included, from the sender's id.
            int senderTeamIndex = networkMatch.GetTeamIndex(senderId);
            GameEvent cmd = packet.cmd;
            if (cmd == GameEvent.Chat)
            {
                invokeListener(cmd, new ChatReceivedParams()
                {
                    teamIndex = senderTeamIndex,
                    message = (string)packet.meta
                });
            }
            else
            {
                GameSync sync = packet.sync;
                // Overwritten by every non-chat message, even for commands no branch handles.
                turnId = packet.turnId;

                if (cmd == GameEvent.StartGame)
                {
                    startTime = ApiConnector.CurrentUtc;
                    // The economy starts before listeners hear of StartGame.
                    ApiConnector.Instance.StartMatchEconomy(networkMatch.match, GameController.sceneSetup.isClanMatch);

                    // When a meta value is null, maxWarnings falls back to 3, startDelayMs to 0
                    // and turnTimeMs to 15. teams and sync.turn have no fallback.
                    invokeListener(cmd, new StartGameParams()
                    {
                        maxWarnings = (int)(packet.meta["maxWarnings"] ?? 3),
                        startDelayMs = (int)(packet.meta["startDelayMs"] ?? 0),
                        teams = packet.meta["teams"].ToObject<List<int>>(),
                        turn = sync.turn,
                        turnTimeMs = (int)(packet.meta["turnTimeMs"] ?? 15),
                    });
                }
                else if (cmd == GameEvent.TeamLeft)
                {
                    invokeListener(cmd, new TeamLeftParams()
                    {
                        sync = sync,
                        teamIndex = senderTeamIndex,
                    });
                }
                else if (cmd == GameEvent.DieRoll)
                {
                    invokeListener(cmd, new DieRollParams()
                    {
                        teamIndex = senderTeamIndex,
                        sync = sync,
                        dieNumber = (int)packet.meta
                    });
                }
                else if (cmd == GameEvent.Move)
                {
                    invokeListener(cmd, new MoveParams()
                    {
                        teamIndex = senderTeamIndex,
                        sync = sync,
                        pieceIndex = (int)packet.meta
                    });
                }
                else if (cmd == GameEvent.EndOfGame)
                {
                    // Only the first EndOfGame is handled; a repeat returns before lastSync is
                    // touched, so the economy is ended once.
                    if (ended)
                        return;
                    ended = true;

                    int winner = (int)packet.meta["winner"];
                    int prize = (int)packet.meta["prize"];
                    bool didWin = (bool)packet.meta["didWin"];
                    // Measured from the last StartGame; a start 450 s earlier gives a 7.5-minute
                    // duration.
                    TimeSpan duration = ApiConnector.CurrentUtc - startTime;

                    invokeListener(cmd, new EndOfGameParams()
                    {
                        teamIndex = winner,
                        prize = prize,
                        duration = duration
                    });

                    // Runs after the listeners, with the prize and didWin flag taken from the
                    // message meta.
                    ApiConnector.Instance.EndMatchEconomy(networkMatch.match, prize, didWin,
                        GameController.sceneSetup.isClanMatch, duration);
                }
                else if (cmd == GameEvent.GameCancelled)
                {
                    invokeListener(cmd, new GameCancelledParams()
                    {
                        message = packet.meta.ToString()
                    });
                }
                else if (cmd == GameEvent.Sync)
                {
                    invokeListener(cmd, new SyncParams()
                    {
                        sync = sync
                    });
                }
                else if (cmd == GameEvent.Timeout)
                {
                    invokeListener(cmd, new TeamBasedParams()
                    {
                        teamIndex = senderTeamIndex
                    });
                }
                else if (cmd == GameEvent.TurnChanged)
                {
                    invokeListener(cmd, new TurnChangedParams()
                    {
                        dieNumber = (lastSync != null && lastSync.state == 0) ? sync.die : -1,
                        sync = sync,
                        teamIndex = sync.turn,
                        timeoutTeamIndex = -1,
                        isDieRoll = sync.state == 0
                    });
                }
                else if (cmd == GameEvent.ModuleMessage)
                {
                    // Only "ScoreModule" yields a GameScoreModuleMessage; any other Type is passed
                    // on as an empty ModuleMessage.
                    string type = (string)packet.meta["Type"];
                    ModuleMessage msg = new ModuleMessage();
                    switch (type)
                    {
                        case "ScoreModule":
                            msg = new GameScoreModuleMessage()
                            {
                                Amount = (int)packet.meta["Amount"],
                                Reason = (string)packet.meta["Reason"],
                                Team = (int)packet.meta["Team"],
                                Meta = packet.meta["Meta"],
                                Type = type
                            };
                            break;
                    }
                    invokeListener(cmd, msg);
                }

                // Every non-chat message carrying a sync updates lastSync, except StartGame.
                if (sync != null && cmd != GameEvent.StartGame)
                    lastSync = sync;
            }
        }

        #region Send Messages to Server
        public override void HandleChat(string msg)
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.Chat,
                meta = msg
            });
        }

        public override void HandleMoveFinished()
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.MoveFinished
            });
        }

        public override void HandleTimeout()
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.Timeout
            });
        }

        public override void HandleDieRoll()
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.DieRoll
            });
        }

        /// <summary>
        /// The piece index travels in meta, matching how incoming Move messages read it.
        /// </summary>
        public override void HandleMove(int pieceIndex)
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.Move,
                meta = pieceIndex

            });
        }

        public override void RequestSync()
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.Sync
            });
        }

        public override void RequestLeave()
        {
            sendMessage(new NetworkMessage()
            {
                cmd = GameEvent.GameLeave
            });
        }
        #endregion

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Client.Dispose();
        }

        /// <summary>
        /// Sends a Sync request only when the app resumes, not when it pauses.
        /// </summary>
        protected override void OnApplicationPause(bool pause)
        {
            base.OnApplicationPause(pause);
            if (pause == false)
                RequestSync();
        }

        private void sendMessage(NetworkMessage message)
        {
            // Stamps the last received turnId; it stays 0 until a non-chat message arrives.
            message.turnId = turnId;
            Client.Send(JsonConvert.SerializeObject(message), true);
        }
    }
}
