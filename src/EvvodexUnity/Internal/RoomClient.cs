/*
 * Keeps one reconnecting websocket to a room address until Dispose. runLoop connects with the
 * bearer token, resends the reliable messages not yet acknowledged and starts a ping loop for that
 * socket. It then waits for the socket to close, and either stops on a refusal reason or waits
 * with a growing delay and tries again. Send numbers each reliable message and keeps it in
 * unacknowledged. Every outgoing message carries the last received id as its ack, and each
 * incoming ack drops the acknowledged messages. Reliable messages received are delivered at most
 * once, in increasing id order, and every callback is queued to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvvodexUnity.Models;
using EvvodexUnity.Utils;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    /// <summary>
    /// A socket to a match room. Messages are framed as RoomMessage; reliable ones carry ids, are
    /// acknowledged by the other side and sent again after a reconnect until they are.
    /// The server closes the socket with AUTH-FAILED, ROOM-NOT-FOUND or JOIN-REJECTED when it
    /// does not let the player in. Events are raised on the main thread. A ping every two seconds
    /// measures the latency.
    /// </summary>
    public class RoomClient : IDisposable
    {
        public Action<string, bool> OnMessage;
        public Action OnConnect;
        public Action OnDisconnect;
        public Action OnAuthorizationFailed;
        public Action OnRoomNotFound;
        public Action OnRoomJoinReject;

        private readonly EvvodexClient client;
        private readonly string address;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        /// <summary>
        /// Holds reliable messages sent but not yet acknowledged, in id order. The lock on this
        /// list also guards changes to the two id counters.
        /// </summary>
        private readonly List<RoomMessage> unacknowledged = new List<RoomMessage>();
        private WebSocketAdapter socket;
        private ulong lastSentId;
        private ulong lastReceivedId;
        private DateTime pingSentAt;

        public RoomClient(EvvodexClient client, string address)
        {
            this.client = client;
            this.address = address;
        }

        public bool IsConnected => socket != null && socket.IsOpen;

        /// <summary>
        /// The round trip of the last answered ping, in ms
        /// </summary>
        public int LatencyMs { get; private set; }

        public void Init()
        {
            _ = runLoop();
        }

        public void Send(string data, bool reliable)
        {
            var message = RoomMessage.Create(reliable, data);
            lock (unacknowledged)
            {
                if (reliable)
                {
                    // Ids start at 1 and grow by one per reliable message.
                    message._id = ++lastSentId;
                    unacknowledged.Add(message);
                }
                message._ack = lastReceivedId;
            }
            // With no socket yet, nothing is sent now. A reliable message still goes out with the
            // others once a socket connects.
            socket?.Send(message.Serialize());
        }

        private async Task runLoop()
        {
            int fails = 0;
            while (!cancel.IsCancellationRequested)
            {
                string reason = null;
                try
                {
                    using (socket = new WebSocketAdapter())
                    {
                        // The token is fetched anew for each connection attempt.
                        socket.headers.Add("Authorization", $"Bearer {await client.Authentication.GetTokenAsync()}");
                        socket.OnMessage = handleMessage;
                        await socket.ConnectAsync(new Uri(toWebSocketUri(address)));
                        // Dispose cancels the token, which disposes the current socket.
                        using (cancel.Token.Register(() => socket.Dispose()))
                        {
                            // A connection that opens resets the back-off, so the retry after a
                            // later drop waits 500 ms again.
                            fails = 0;
                            raise(OnConnect);
                            lock (unacknowledged)
                                foreach (var message in unacknowledged)
                                    socket.Send(message.Serialize());
                            _ = pingLoop(socket);
                            // The string result is compared with the refusal codes below. An
                            // exception leaves reason null.
                            reason = await socket.Process();
                        }
                    }
                }
                catch (Exception e)
                {
                    if (!cancel.IsCancellationRequested)
                        Debug.Log("RoomClient: " + e.Message);
                }

                if (cancel.IsCancellationRequested)
                    return;
                // These three refusals end the loop for good, raising their own event with no
                // reconnect.
                if (reason == "AUTH-FAILED") { raise(OnAuthorizationFailed); return; }
                if (reason == "ROOM-NOT-FOUND") { raise(OnRoomNotFound); return; }
                if (reason == "JOIN-REJECTED") { raise(OnRoomJoinReject); return; }
                // A failure with no reason, such as a connection that never opened, retries
                // without raising OnDisconnect.
                if (reason != null)
                    raise(OnDisconnect);

                fails++;
                // The wait grows by 500 ms per failure in a row and stops at 5000 ms: 500, 1000,
                // 1500, and so on, reaching the cap on the tenth try.
                await Task.Delay(Math.Min(5000, fails * 500));
            }
        }

        private async Task pingLoop(WebSocketAdapter current)
        {
            // Each socket has its own ping loop, which ends once that socket closes, so an old
            // loop never pings a new socket.
            while (current.IsOpen && !cancel.IsCancellationRequested)
            {
                // Only the latest ping's send time is kept, so a late pong is measured from a
                // newer ping.
                pingSentAt = DateTime.UtcNow;
                current.Send(RoomMessage.PING + "0;" + lastReceivedId.ToString("X") + ";");
                await Task.Delay(2000);
            }
        }

        private void handleMessage(string text)
        {
            var message = RoomMessage.Parse(text);
            // Any message's ack drops every pending reliable message up to that id. With 5, 6 and
            // 7 pending, ack 6 leaves only 7.
            lock (unacknowledged)
                unacknowledged.RemoveAll(x => x._id <= message._ack);

            switch (message._type)
            {
                case RoomMessage.PING:
                    socket?.Send(RoomMessage.PONG + "0;" + lastReceivedId.ToString("X") + ";");
                    break;
                case RoomMessage.PONG:
                    LatencyMs = (int)(DateTime.UtcNow - pingSentAt).TotalMilliseconds;
                    break;
                case RoomMessage.RELIABLE:
                    lock (unacknowledged)
                    {
                        // An id at or below the last received one is dropped, so a message sent
                        // again after a reconnect is delivered only once.
                        if (message._id <= lastReceivedId)
                            return;
                        lastReceivedId = message._id;
                    }
                    deliver(message);
                    break;
                case RoomMessage.UNRELIABLE:
                    deliver(message);
                    break;
            }
        }

        private void deliver(RoomMessage message)
        {
            ExecuteOnMainThread.RunOnMainThread.Enqueue(() => OnMessage?.Invoke(message.Data, message.IsReliable));
        }

        private void raise(Action action)
        {
            ExecuteOnMainThread.RunOnMainThread.Enqueue(() => action?.Invoke());
        }

        private static string toWebSocketUri(string uri)
        {
            // "http" becomes "ws" and "https" becomes "wss", because everything after the first
            // four letters is kept; any other address is used as given.
            return uri.StartsWith("http", StringComparison.Ordinal) ? "ws" + uri.Substring(4) : uri;
        }

        public void Dispose()
        {
            // Cancelling happens only once, and it also disposes an open socket through the
            // registration in runLoop.
            if (!cancel.IsCancellationRequested)
                cancel.Cancel();
        }
    }
}
