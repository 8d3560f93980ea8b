/*
 * Defines the events, the parameter types and the state snapshot that a match handler passes to
 * the game, along with a base MonoBehaviour that keeps one current handler in a static field.
 * Create destroys the previous handler, builds the new one on its own GameObject and calls Init.
 * Listeners register per event with AddListener, and a subclass raises them through invokeListener
 * with the matching params object. The Handle and Request methods are the game's outgoing actions;
 * they do nothing here and are for a subclass to override. Update raises Ping whenever a
 * GCSNetworkHandler's client reports a changed LatencyMs.
 */
using System;
using System.Collections.Generic;
using EvvodexUnity.Models;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace APIConnector
{
    /// <summary>
    /// The base of the handler of a match room: the events of a game, their parameters, the
    /// listeners GameController registers per event, and the messages sent to the room.
    /// </summary>
    public class NetworkHandler : MonoBehaviour
    {
        /// <summary>
        /// Each value names an event that a subclass raises to listeners; the same values also
        /// serve as the cmd of a NetworkMessage.
        /// </summary>
        public enum GameEvent
        {
            Connected,
            Disconnected,
            IdleTimeout,
            Ping,
            StartGame,
            TeamJoined,
            TeamLeft,
            TurnChanged,
            DieRoll,
            Move,
            MoveFinished,
            Timeout,
            Sync,
            Chat,
            EndOfGame,
            GameCancelled,
            GameLeave,
            ModuleMessage
        }

        /// <summary>
        /// The state of a game: whose turn, the die, the tries, die roll (0) or move (1), the time
        /// left of the turn in ms, each team's warnings and each team's pieces (-1 in base, else
        /// the index on the team's path)
        /// </summary>
        public class GameSync
        {
            public int turn;
            public int die;
            public int tries;
            public int state;
            public int timeout;
            public List<int> warnings;
            public List<List<int>> pieces;
        }

        public class NetworkMessage
        {
            public GameEvent cmd;
            /// <summary>
            /// meta carries the event's extra data as raw JSON, left for the reader of the message
            /// to convert.
            /// </summary>
            public JToken meta;
            public GameSync sync;
            public long turnId;
            public string senderId;
        }

        public class BaseEventParams
        {
            /// <summary>
            /// One shared instance is passed for events that carry no data, as Update does for
            /// Ping, so nothing is allocated per event.
            /// </summary>
            public static readonly BaseEventParams Empty = new BaseEventParams();
        }

        public class TeamBasedParams : BaseEventParams
        {
            public int teamIndex;
        }

        public class StartGameParams : BaseEventParams
        {
            public int maxWarnings;
            public int startDelayMs;
            public List<int> teams;
            public int turn;
            public int turnTimeMs;
        }

        public class TeamJoinedParams : TeamBasedParams
        {
        }

        public class TeamLeftParams : TeamBasedParams
        {
            public GameSync sync;
        }

        public class ChatReceivedParams : TeamBasedParams
        {
            public string message;
        }

        public class DieRollParams : TeamBasedParams
        {
            public GameSync sync;
            public int dieNumber;
        }

        public class MoveParams : TeamBasedParams
        {
            public GameSync sync;
            public int pieceIndex;
        }

        public class TurnChangedParams : TeamBasedParams
        {
            public GameSync sync;
            public int dieNumber;
            public int timeoutTeamIndex;
            public bool isDieRoll;
        }

        public class EndOfGameParams : TeamBasedParams
        {
            public int prize;
            public TimeSpan duration;
        }

        public class GameCancelledParams : BaseEventParams
        {
            public string message;
        }

        public class SyncParams : BaseEventParams
        {
            public GameSync sync;
        }

        public class ModuleMessage : BaseEventParams
        {
            public string Type;
        }

        public class GameScoreModuleMessage : ModuleMessage
        {
            public int Amount;
            public string Reason;
            public int Team;
            public JToken Meta;
        }

        public static NetworkHandler instance;

        public NetworkMatch networkMatch;
        public int latencyMs;

        /// <summary>
        /// Holds one combined delegate per event; several listeners of the same event are chained
        /// into it.
        /// </summary>
        private readonly Dictionary<GameEvent, Action<GameEvent, BaseEventParams>> listeners =
            new Dictionary<GameEvent, Action<GameEvent, BaseEventParams>>();

        public static T Create<T>(NetworkMatch networkMatch) where T : NetworkHandler
        {
            // Only one handler is current at a time. The previous one is disposed first. Dispose
            // clears instance only for itself, and OnDestroy checks the same thing, so the old
            // handler's later destruction does not clear the new handler set below.
            instance?.Dispose();
            var handler = new GameObject(typeof(T).Name).AddComponent<T>();
            // networkMatch is set before Init so that an override can already use it while
            // initializing.
            handler.networkMatch = networkMatch;
            instance = handler;
            // Init's result only reaches the log: a failure becomes a warning. The handler is
            // returned either way, possibly before an asynchronous Init has finished.
            handler.Init((error, success) =>
            {
                if (error != null)
                    Debug.LogWarning("NetworkHandler.Init: " + error.Message);
            });
            return handler;
        }

        public void AddListener(GameEvent gameEvent, Action<GameEvent, BaseEventParams> listener)
        {
            listeners.TryGetValue(gameEvent, out var current);
            // Combining with a missing entry (null) just stores the listener. The same listener
            // added twice is called twice.
            listeners[gameEvent] = current + listener;
        }

        protected void invokeListener(GameEvent gameEvent, BaseEventParams parameters)
        {
            // An event with no registered listener is ignored.
            if (listeners.TryGetValue(gameEvent, out var listener))
                listener?.Invoke(gameEvent, parameters);
        }

        public virtual void Init(Action<ApiException, bool> onResult)
        {
            // The base handler needs no setup and reports success at once.
            onResult(null, true);
        }

        /// <summary>
        /// These outgoing actions do nothing in this class; a handler that talks to a room
        /// overrides them.
        /// </summary>
        public virtual void HandleChat(string msg)
        {
        }

        public virtual void HandleMoveFinished()
        {
        }

        public virtual void HandleTimeout()
        {
        }

        public virtual void HandleDieRoll()
        {
        }

        public virtual void HandleMove(int pieceIndex)
        {
        }

        public virtual void RequestSync()
        {
        }

        public virtual void RequestLeave()
        {
        }

        public void Dispose()
        {
            // A handler that is no longer the current one leaves instance untouched. Destroy
            // removes the GameObject at the end of the frame.
            if (instance == this)
                instance = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Follows the latency of the room's socket; listeners of Ping hear each change
        /// </summary>
        protected virtual void Update()
        {
            // In this class only a GCSNetworkHandler has a client. For any other handler client is
            // null and nothing happens.
            var client = (this as DradaFen.GCSNetworkHandler)?.Client;
            if (client != null && client.LatencyMs != latencyMs)
            {
                // latencyMs is stored before the event is raised so that Ping listeners read the
                // new value.
                latencyMs = client.LatencyMs;
                invokeListener(GameEvent.Ping, BaseEventParams.Empty);
            }
        }

        protected virtual void OnDestroy()
        {
            // Covers a handler that is destroyed without Dispose being called, for example
            // together with its scene.
            if (instance == this)
                instance = null;
        }

        protected virtual void OnApplicationPause(bool pause)
        {
        }
    }
}
