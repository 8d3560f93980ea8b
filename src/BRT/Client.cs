/*
 * Runs one room session over a WebSocket. Each connection opens with a JSON handshake, and after
 * that the two sides exchange frames that start with a one-letter command. Reliable frames carry a
 * hex sequence number and a hex acknowledgement number; each one stays in sendQ until an ack at or
 * above its sequence arrives, and the whole queue is resent after every handshake reply. A
 * MonoHost object created by the constructor runs the coroutines: the ping loop, which measures
 * latency and detects dead links, and the reconnection loop. Incoming frames become events for
 * listeners stored one per event type. Dispose stops reconnection, sends the end-session command
 * and destroys the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

namespace BRT
{
    public class Client
    {
        /// <summary>
        /// All timings are seconds of real time read from Time.unscaledTime, so pausing or scaling
        /// game time does not stretch pings, timeouts or reconnection.
        /// </summary>
        public const float pingInterval = 5f;
        public const float pingTimeout = 5f;
        public const float reconnectionTimeout = 10f;
        public const float sessionReconnectionTimeout = 60f;
        /// <summary>
        /// Whenever any ack arrives, handleAck resends queued unacknowledged frames older than this
        /// many seconds.
        /// </summary>
        private const float resendThresholdTime = 10f;

        /// <summary>
        /// Cleared by sendPing before each ping and set by onMessage when the ping reply comes
        /// back.
        /// </summary>
        private bool pingReceived;
        private bool connected;
        private int latencyMs;
        private MonoHost monoHost;
        private WebSocketWrapper socket;
        /// <summary>
        /// Last sequence number given to an outgoing reliable frame. It starts at 0, so the first
        /// frame gets 1.
        /// </summary>
        private int sendSeq;
        /// <summary>
        /// Highest incoming sequence number accepted. It goes out as the ack in every outgoing
        /// frame, and it is reset to 0 when a handshake reply is not RECONNECTED.
        /// </summary>
        private int recSeq;
        private string url;
        private string roomId;
        private string accessToken;
        /// <summary>
        /// True from the handshake until the next incoming message. That message is taken as the
        /// handshake reply, not parsed as a command, and the ping loop idles meanwhile.
        /// </summary>
        private bool waitingForHandshake;
        private Dictionary<string, Action> pendingActions = new Dictionary<string, Action>();
        private Dictionary<ClientEventType, Action<ClientEventArgs>> listeners = new Dictionary<ClientEventType, Action<ClientEventArgs>>();
        /// <summary>
        /// Kept in ascending seq order because seq is incremented at each enqueue; handleAck
        /// depends on this order to stop early.
        /// </summary>
        private Queue<PendingMessage> sendQ = new Queue<PendingMessage>();
        /// <summary>
        /// shouldReconnect is cleared only by Dispose. newSession becomes false after the first
        /// handshake reply, so every later handshake asks the server to reconnect.
        /// </summary>
        private bool shouldReconnect = true;
        private bool newSession = true;

        /// <summary>
        /// onResult receives the outcome of this first connection attempt only.
        /// </summary>
        public Client(string accessToken, string roomId, string url, Action<bool> onResult)
        {
            if (!url.StartsWith("ws://") && !url.StartsWith("wss://"))
                url = "wss://" + url;
            this.accessToken = accessToken;
            this.roomId = roomId;
            this.url = url;
            var dispatcher = new GameObject("NetworkClientDispatcher");
            monoHost = dispatcher.AddComponent<MonoHost>();
            // The ping loop starts before connecting and idles until the client is connected and
            // the handshake has been answered.
            monoHost.StartCoroutine(sendPing());
            connect(onResult);
        }

        public bool IsConnected
        {
            get { return connected; }
        }

        public int LatencyMs
        {
            get { return latencyMs; }
        }

        /// <summary>
        /// Disposes any existing socket before creating a new one, so reconnect attempts never
        /// leave two sockets open. Exceptions thrown by onResult are logged here and not passed on.
        /// </summary>
        private void connect(Action<bool> onResult)
        {
            if (socket != null)
            {
                socket.Dispose();
                socket = null;
            }

            socket = new WebSocketWrapper(url, (success) =>
            {
                try
                {
                    onResult(success);
                }
                catch (Exception e)
                {
                    Debug.LogError(e + "");
                }
            })
            {
                OnOpen = onOpen,
                OnClose = onClose,
                OnMessage = onMessage
            };
            Debug.Log("Connecting to " + url);
        }

        /// <summary>
        /// The map holds one action per event type, so each type has at most one listener.
        /// </summary>
        public void SetListener(ClientEventType type, Action<ClientEventArgs> action)
        {
            Utils.UpdateValue(listeners, type, action);
        }

        public void UnsetListener(ClientEventType type)
        {
            if (listeners.ContainsKey(type))
                listeners.Remove(type);
        }

        public void UnsetAllListeners()
        {
            listeners.Clear();
        }

        /// <summary>
        /// A listener's exception is logged, so socket callbacks and coroutines that raise events
        /// keep running.
        /// </summary>
        private void callEvent(ClientEventType type, ClientEventArgs args)
        {
            if (listeners.ContainsKey(type))
            {
                try
                {
                    listeners[type](args);
                }
                catch (Exception e)
                {
                    Debug.LogError("Exception in listener with type " + type + " -> " + e);
                }
            }
        }

        /// <summary>
        /// The handshake goes out raw, outside the sequence numbering. Its reconnect flag is true
        /// for every handshake after the first reply.
        /// </summary>
        private void sendHandshake()
        {
            waitingForHandshake = true;
            var handshake = new Dictionary<string, object>
            {
                {"accessToken", accessToken},
                {"roomId", roomId},
                {"reconnect", !newSession}
            };
            sendRaw(JsonConvert.SerializeObject(handshake));
        }

        private void onOpen()
        {
            Debug.Log("onOpen");
            // The connected check keeps a repeated open from sending a second handshake. The
            // Connect event fires as soon as the handshake is sent, before the server has
            // answered.
            if (!connected)
            {
                sendHandshake();
                connected = true;
                callEvent(ClientEventType.Connect, new ClientEventArgs());
            }
        }

        /// <summary>
        /// Does nothing unless the client was connected. Closes from failed reconnect attempts are
        /// therefore ignored, and the reconnect loop relies on its own result instead. Code 4002
        /// starts no reconnection; it raises EndOfSession and then disposes the client.
        /// </summary>
        private void onClose(int code, string reason)
        {
            Debug.Log("onClose: " + code);
            if (connected)
            {
                connected = false;
                callEvent(ClientEventType.Disconnect, new ClientEventArgs());
                if (shouldReconnect && code != 4002)
                {
                    if (monoHost == null)
                        return;
                    monoHost.StartCoroutine(reconnect());
                }

                if (code == 4002)
                {
                    callEvent(ClientEventType.EndOfSession, new ClientEventArgs());
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Waits 1 s, tries to connect, then waits up to 10 s for the outcome, repeating until
        /// success or until 60 s have passed since the loop began. If every attempt times out, they
        /// run at about 0–11 s, 12–22 s, 23–33 s, 34–44 s, 45–55 s and 56–66 s, which makes six
        /// attempts before the loop gives up.
        /// </summary>
        private IEnumerator reconnect()
        {
            bool? result = null;
            float t = Time.unscaledTime;
            while (shouldReconnect && result != true && Time.unscaledTime - t < sessionReconnectionTimeout)
            {
                yield return new WaitForSecondsRealtime(1f);
                Debug.Log("Reconnecting");
                // Cleared before each attempt so that null still means "no answer" (a timeout) and
                // false means a reported failure.
                result = null;
                float tc = Time.unscaledTime;
                float dt = 0f;
                connect((success) => result = success);
                while (shouldReconnect && !result.HasValue && dt < reconnectionTimeout)
                {
                    yield return null;
                    dt = Time.unscaledTime - tc;
                }

                if (result != true)
                {
                    if (!result.HasValue)
                        Debug.Log("Reconnection timed out");
                    else
                        Debug.Log("Reconnection failed");
                }
            }

            // Reached without success only when the time ran out; the client then raises
            // ReconnectionFailedPermanently and disposes itself.
            if (result != true)
            {
                Debug.Log("Session reconnection timed out");
                callEvent(ClientEventType.ReconnectionFailedPermanently, new ClientEventArgs());
                Dispose();
            }
        }

        /// <summary>
        /// Keeps the frame's original seq but uses the current recSeq, so each resend also carries
        /// the newest ack. For example, cmd "R", seq 26, recSeq 10 and data "hi" give "R1A;A;hi".
        /// </summary>
        private void resendPacket(PendingMessage packet)
        {
            var raw = packet.cmd + packet.seq.ToString("X") + ";" + recSeq.ToString("X") + ";" + packet.data;
            sendRaw(raw);
        }

        private void onMessage(string msg)
        {
            Debug.Log("onMessage: " + msg);
            // A RECONNECTED reply keeps the incoming numbering. Any other reply means a new server
            // session, so recSeq restarts at 0. In both cases every still-unacknowledged frame is
            // resent with its original seq.
            if (waitingForHandshake)
            {
                waitingForHandshake = false;
                var reconnected = msg == "RECONNECTED";
                if (!reconnected)
                    recSeq = 0;
                foreach (var packet in sendQ)
                    resendPacket(packet);
                newSession = false;
            }
            else
            {
                var cursor = new StringCursor(msg);
                // The first character of every frame is the command letter.
                var cmd = cursor.Read(1);
                // Immediate frames have no seq or ack. For example, "Iu1;hello" gives sender "u1"
                // and message "hello".
                if (cmd == Commands.immediateRoomMessage)
                {
                    var senderId = cursor.ReadTo(";", true);
                    var message = cursor.ReadToEnd();
                    callEvent(ClientEventType.RoomMessage, new RoomMessageEventArgs {senderId = senderId, message = message});
                }
                else if (cmd == Commands.endSession)
                {
                    callEvent(ClientEventType.EndOfSession, new ClientEventArgs());
                    Dispose();
                }
                else if (cmd == Commands.ping)
                {
                    pingReceived = true;
                    // A ping reply carries only the server's ack, in hex, after the command
                    // letter.
                    var ack = int.Parse(cursor.ReadToEnd(), NumberStyles.HexNumber);
                    handleAck(ack);
                }
                else
                {
                    // Reliable frames have the form cmd seq;ack;payload. A frame whose seq is not
                    // above recSeq is dropped, ack included. With recSeq 5, "R5;…" is ignored,
                    // while "R6;3;u1;hi" sets recSeq to 6, acks everything up to 3 and delivers
                    // "hi" from "u1".
                    var seq = int.Parse(cursor.ReadTo(";", true), NumberStyles.HexNumber);
                    if (seq > recSeq)
                    {
                        recSeq = seq;
                        var ack = int.Parse(cursor.ReadTo(";", true), NumberStyles.HexNumber);
                        handleAck(ack);
                        // Reliable commands other than room messages only advance recSeq and
                        // process the ack.
                        if (cmd == Commands.roomMessage)
                        {
                            var senderId = cursor.ReadTo(";", true);
                            var message = cursor.ReadToEnd();
                            callEvent(ClientEventType.RoomMessage, new RoomMessageEventArgs {senderId = senderId, message = message});
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each cycle waits pingInterval, sends a ping, and then checks once per frame for the
        /// reply, for up to pingTimeout.
        /// </summary>
        private IEnumerator sendPing()
        {
            while (true)
            {
                if (connected && !waitingForHandshake)
                {
                    yield return new WaitForSecondsRealtime(pingInterval);
                    pingReceived = false;
                    send(Commands.ping, string.Empty);
                    // The socket is captured here so that a timeout noticed after a reconnect has
                    // replaced the socket does not close the new connection.
                    var pingSocket = socket;
                    float t = Time.unscaledTime;
                    float dt = 0f;
                    while (!pingReceived && dt < pingTimeout)
                    {
                        yield return null;
                        dt = Time.unscaledTime - t;
                    }

                    if (pingReceived)
                    {
                        // Moving average that gives the new sample a weight of 0.25. For example,
                        // with 100 ms stored and a 0.2 s reply, 75 + 50 gives 125 ms. The sample
                        // is measured in frame steps, so it includes up to one frame of delay.
                        latencyMs = Mathf.CeilToInt(latencyMs * 0.75f + dt * 1000f * 0.25f);
                        callEvent(ClientEventType.LatencyUpdate, new ClientEventArgs());
                    }
                    else if (connected && socket == pingSocket)
                        ForceClose();
                }
                else
                    yield return null;
            }
        }

        /// <summary>
        /// Immediate frames are just the letter plus data. Ping and end-session frames carry only
        /// recSeq as the ack. Every other command gets the next seq and is queued for ack and
        /// resend. For example, with sendSeq 9 and recSeq 255, send("R", "x") produces "RA;FF;x".
        /// </summary>
        private void send(string cmd, string data = "")
        {
            var raw = string.Empty;
            if (cmd == Commands.immediateRoomMessage)
                raw = cmd + data;
            else if (cmd == Commands.ping || cmd == Commands.endSession)
                raw = cmd + recSeq.ToString("X");
            else
            {
                var seq = ++sendSeq;
                raw = cmd + seq.ToString("X") + ";" + recSeq.ToString("X") + ";" + data;
                // The timestamp records the first send; handleAck compares it against the resend
                // threshold.
                sendQ.Enqueue(new PendingMessage {seq = seq, cmd = cmd, data = data, timestamp = Time.unscaledTime});
            }

            // With no socket, the frame is dropped. Reliable frames are still queued and go out
            // again after the next handshake reply.
            sendRaw(raw);
        }

        /// <summary>
        /// Immediate messages skip the sequence and the queue, so they are never resent.
        /// </summary>
        public void SendRoomMessage(string message, bool immediate = false)
        {
            send(immediate ? Commands.immediateRoomMessage : Commands.roomMessage, message);
        }

        /// <summary>
        /// Removes every queued frame from the front whose seq is at or below the ack. It then
        /// resends queued frames from the front while they are older than 10 s and stops at the
        /// first newer one. For example, with ack 4 and a queue of 3, 4, 5 and 6, only 5 and 6
        /// remain; if 5 was sent 12 s ago and 6 was sent 3 s ago, only 5 is resent. Resent frames
        /// keep their first timestamp, so they are resent again on each later ack until they are
        /// acknowledged.
        /// </summary>
        private void handleAck(int seq)
        {
            var threshold = Time.unscaledTime - resendThresholdTime;
            while (sendQ.Count > 0)
            {
                if (seq >= sendQ.Peek().seq)
                    sendQ.Dequeue();
                else
                    break;
            }

            foreach (var packet in sendQ)
            {
                if (packet.timestamp < threshold)
                    resendPacket(packet);
                else
                    break;
            }
        }

        private void sendRaw(string msg)
        {
            if (socket != null)
                socket.Send(msg);
        }

        /// <summary>
        /// Drops the socket and then runs the normal close path with code -1, so a forced close
        /// starts reconnection just as a dropped link does.
        /// </summary>
        public void ForceClose()
        {
            if (socket != null)
            {
                socket.Dispose();
                socket = null;
            }

            if (connected)
                onClose(-1, "force-close");
        }

        /// <summary>
        /// Clears shouldReconnect first so that reconnection stops. The end-session letter is sent
        /// raw, without an ack number, just before the socket is closed. Stopping all coroutines
        /// ends the ping and reconnect loops before the host object is destroyed. No Disconnect
        /// event is raised.
        /// </summary>
        public void Dispose()
        {
            Debug.Log("Disposing client");
            shouldReconnect = false;
            if (socket != null)
            {
                sendRaw(Commands.endSession);
                socket.Dispose();
                socket = null;
            }
            connected = false;

            if (monoHost != null)
            {
                monoHost.StopAllCoroutines();
                monoHost.Destroy();
            }
        }

        /// <summary>
        /// One-letter prefixes that open every frame.
        /// </summary>
        private class Commands
        {
            public const string ping = "P";
            public const string immediateRoomMessage = "I";
            public const string roomMessage = "R";
            public const string endSession = "E";
        }

        public class ClientEventArgs
        {
        }

        public class RoomMessageEventArgs : ClientEventArgs
        {
            public string senderId;
            public string message;
        }

        public enum ClientEventType
        {
            Connect,
            Disconnect,
            EndOfSession,
            ReconnectionFailedPermanently,
            RoomMessage,
            LatencyUpdate,
        }

        /// <summary>
        /// Holds what resendPacket needs to rebuild a frame, plus the time it was first sent.
        /// </summary>
        private struct PendingMessage
        {
            public int seq;
            public string cmd;
            public string data;
            public float timestamp;
        }
    }
}
