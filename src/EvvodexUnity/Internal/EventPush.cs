/*
 * Keeps one websocket open to the API's event endpoint, reconnecting after a growing delay, and
 * turns incoming text packets into callbacks run on Unity's main thread. StartSocket launches
 * runLoop and a timer that pings through whichever socket runLoop last stored in socketAdapter.
 * StopSocket cancels the loop's token, whose registration disposes that socket so Process returns.
 * handleMessage answers pings and acknowledgements, adopts a server-supplied ping timeout and
 * forwards event payloads to OnEventReceived. IsConnected gates invokeConnect and invokeDisconnect
 * so OnConnect and OnDisconnect fire only on a change of state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using NextGcsCore.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Internal;
using EvvodexUnity.Utils;
using UnityEngine;
using ULog;

namespace EvvodexUnity.Internal
{
    public class EventPush : IDisposable
    {
        public struct EventPushMessage
        {
            public string sender;
            public long id;
            public bool ack;
            public string name;
            public JToken data;
        }

        public struct EventAckMessage
        {
            public string sender;
            public long id;
        }

        /// <summary>
        /// Set from the socket loop, so a main-thread reader can see it change before the queued
        /// OnConnect or OnDisconnect has run.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Receives packet.data for E, A, Q and R packets, or the raw text of a packet of any other
        /// unlisted type longer than one character; it is only invoked through the main-thread
        /// queue.
        /// </summary>
        public Action<string> OnEventReceived;
        public Action OnConnect;
        public Action OnDisconnect;

        private ULogger logger = LogManager.GetLogger<EventPush>();

        private EvvodexClient evvodexClient;
        private Task socketTask;
        /// <summary>
        /// Starts at one minute and is replaced by the timeout an S packet carries; half of it is
        /// the ping period and all of it is the socket's read timeout.
        /// </summary>
        private TimeSpan pingTimeout = TimeSpan.FromMinutes(1);
        private Timer timer;
        private CancellationTokenSource cancelSource;
        /// <summary>
        /// Socket of the current connection attempt, replaced on each retry; the ping timer and
        /// handleMessage send through it, and their null-conditional sends do nothing before the
        /// first socket exists.
        /// </summary>
        private WebSocketAdapter socketAdapter;

        public EventPush(EvvodexClient client)
        {
            evvodexClient = client;
            // Created without a schedule; it first ticks once StartSocket or an S packet calls
            // Change.
            timer = new Timer(timerCallback);
        }

        public void StartSocket()
        {
            // A running loop is recognised by socketTask, so repeated calls start no second loop
            // until StopSocket clears it.
            if (socketTask == null)
            {
                socketTask = runLoop();
                // With the default one-minute timeout, the first ping and the period are both
                // 30000 ms.
                timer.Change((int)pingTimeout.TotalMilliseconds / 2,
                    (int)pingTimeout.TotalMilliseconds / 2);
            }
        }

        public void StopSocket()
        {
            if (socketTask == null)
                return;

            // Cancelling fires the registration in runLoop that disposes the live socket; the loop
            // then passes through its back-off delay and its while condition ends it.
            if (cancelSource != null && !cancelSource.IsCancellationRequested)
            {
                cancelSource.Cancel();
            }

            // Clearing the task lets StartSocket begin a new loop at once, even while the
            // cancelled one is still in its delay.
            socketTask = null;

            // A due time and period of int.MaxValue milliseconds, about 24.8 days, park the timer
            // instead of disposing it, so StartSocket can reschedule it.
            timer.Change(int.MaxValue, int.MaxValue);
            logger.Debug("Stopped event push socket");
        }

        private void timerCallback(object state)
        {
            // Runs on a thread-pool thread, every half timeout.
            socketAdapter?.Send(NetworkEventPacket.Ping().Serialize());
        }

        private async Task runLoop()
        {
            logger.Debug("Starting event push socket");

            // the loop keeps its own source and socket, so a loop started after a stop does not share them
            var cancel = cancelSource = new CancellationTokenSource();
            using (cancel)
            {
                // Continuously retry to open socket until stopped
                int fails = 0;

                // Ends only when cancellation is requested; every failure or closed connection
                // goes round again.
                while (!cancel.IsCancellationRequested)
                {
                    try
                    {
                        // Construct uri and connect to server
                        var url = getWebSocketUri(Config.Instance.GetApiUrl() + "/core/ws/event");
                        // The URL is rebuilt from Config on each attempt, so every reconnect uses
                        // whatever GetApiUrl returns at that moment.
                        logger.Debug("EventPush: Connecting to {0}", url);

                        // Storing the socket before connecting points the ping timer and
                        // handleMessage at this attempt's socket.
                        using (var socket = socketAdapter = new WebSocketAdapter())
                        {
                            // The token is requested again on every attempt rather than reused
                            // from an earlier connection.
                            socket.headers.Add("Authorization", $"Bearer {await evvodexClient.Authentication.GetTokenAsync()}");
                            socket.headers.Add("X-Language", "english");
                            socket.headers.Add("ClientVersion", Application.version);
                            socket.readTimeout = pingTimeout;

                            await socket.ConnectAsync(new Uri(url));

                            // Closes the socket connection when cancelled (since socket.Process() doesn't respect cancellation)
                            cancel.Token.Register(() =>
                            {
                                // Process does not observe the token, so disposing the socket is
                                // what makes it return after StopSocket cancels.
                                socket.Dispose();
                            });

                            // A successful connect resets the back-off, so after a later drop the
                            // loop waits only 500 ms before retrying.
                            fails = 0;

                            invokeConnect();

                            // Run process function
                            socket.OnMessage = handleMessage;
                            // Blocks until the connection ends. After MOVE the loop waits 7000 ms
                            // here plus the 500 ms back-off (fails is 1 after the reset), 7500 ms
                            // in all before reconnecting.
                            var closeReason = await socket.Process();
                            // The second invokeDisconnect after this block has no further effect,
                            // because the method returns early once IsConnected is false.
                            if (closeReason == "FORCE-CLOSE")
                                invokeDisconnect();
                            if (closeReason == "MOVE")
                                await Task.Delay(7000);
                            if (closeReason == "TIME-OUT")
                                invokeDisconnect();
                        }
                    }
                    catch (TimeoutException timeout)
                    {
                        // Timeouts, websocket errors and cancellation are logged only at trace
                        // level and other exceptions as warnings; none of them leave the loop.
                        logger.Trace(timeout);
                    }
                    catch (WebSocketException wex)
                    {
                        logger.Trace(wex);
                    }
                    catch (OperationCanceledException e)
                    {
                        logger.Trace(e);
                    }
                    catch (Exception ex)
                    {
                        logger.Warning(ex);
                    }

                    invokeDisconnect();

                    // If could not connect to socket then wait some time and then try again to connect
                    fails++;
                    // Grows by 500 ms per consecutive failure up to 5000 ms: 500, 1000, 1500 and
                    // so on, reaching the cap on the tenth failure.
                    await Task.Delay(Math.Min(5000, fails * 500));
                }
            }
        }

        private void invokeConnect()
        {
            // The flag turns repeated calls into no-ops, so OnConnect is queued once for each
            // connection.
            if (IsConnected)
                return;

            logger.Debug("EventPush: Connected");

            IsConnected = true;

            // invokeConnect could also get called by eventPushThread, so we need to set UnityThread
            // by queueing the callback to the main unity thread queue
            try
            {
                ExecuteOnMainThread.RunOnMainThread.Enqueue(() => OnConnect?.Invoke());
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private void invokeDisconnect()
        {
            // OnDisconnect is queued only when a connection had been reported.
            if (!IsConnected)
                return;

            logger.Debug("EventPush: Disconnected");

            IsConnected = false;

            // invokeDisconnect could also get called by eventPushThread, so we need to set UnityThread
            // by queueing the callback to the main unity thread queue
            try
            {
                ExecuteOnMainThread.RunOnMainThread.Enqueue(() => OnDisconnect?.Invoke());
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private void handleMessage(String str)
        {
            // NetworkEventPacket parses the text, and its single-character type chooses what to
            // do.
            var packet = new NetworkEventPacket(str);
            switch (packet.type)
            {
                case 'P':
                    socketAdapter?.Send(NetworkEventPacket.Pong().Serialize());
                    break;
                case 'S':
                    // The data must hold a timeout in milliseconds that int.Parse accepts. For
                    // example, 20000 sets a 20 s read timeout and pings after 1000 ms, then every
                    // 10000 ms.
                    var dataDict = packet.GetDataDictionary();
                    pingTimeout = TimeSpan.FromMilliseconds(int.Parse(dataDict["timeout"]));
                    socketAdapter.readTimeout = pingTimeout;
                    timer.Change(1000, (int)pingTimeout.TotalMilliseconds / 2);
                    break;
                // E packets are only forwarded. A, Q and R packets are forwarded first and then
                // answered with an EventAck, QueryAck or Query built from packet.id, and the last
                // two also carry the authenticated user id.
                case 'E':
                    invokeCallback(packet.data);
                    break;
                case 'A':
                    invokeCallback(packet.data);
                    socketAdapter?.Send(NetworkEventPacket.EventAck(packet.id).Serialize());
                    break;
                case 'Q':
                    invokeCallback(packet.data);
                    socketAdapter?.Send(NetworkEventPacket.QueryAck(packet.id, evvodexClient.Authentication.UserId).Serialize());
                    break;
                case 'R':
                    invokeCallback(packet.data);
                    socketAdapter?.Send(NetworkEventPacket.Query(packet.id, evvodexClient.Authentication.UserId).Serialize());
                    break;
                case 'O':
                    // Do nothing
                    break;
                default:
                    // A lone character of an unlisted type is dropped; longer text is forwarded
                    // whole.
                    if (str.Length > 1)
                        invokeCallback(str);
                    break;
            }
        }

        /// <summary>
        /// May split list into several requests if necessary
        /// Returns a list of (userId, isOnline) entries
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public async Task<List<KeyValuePair<string, bool>>> CheckOnlineReceiversAsync(List<string> userIds)
        {
            // Ids go out in slices of 100 and each reply is paired by position with its slice. For
            // example, 250 ids make three POSTs of 100, 100 and 50, and an empty list makes none
            // and returns an empty list.
            var result = new List<KeyValuePair<string, bool>>();
            for (int i = 0; i < userIds.Count;)
            {
                var lst = userIds.Skip(i).Take(100).ToArray();
                var lstOfBools = await evvodexClient.ApiPostAsync<List<bool>>("/core/general/events/check-online-receivers", lst);
                // The index j into lst does the pairing, so the server's list must follow the
                // order of the ids sent.
                result.AddRange(lstOfBools.Select((x, j) => new KeyValuePair<string, bool>(lst[j], x)));
                i += 100;
            }

            return result;
        }

        /// <summary>
        /// Any string starting with http and longer than four characters loses those four
        /// characters, so a URL already using another scheme passes through unchanged.
        /// </summary>
        private string getWebSocketUri(string uri)
        {
            // Convert http(s)://example.com -> ws(s)://example.com
            if (uri.StartsWith("http", StringComparison.Ordinal) && uri.Length > 4)
                return "ws" + uri.Substring(4);

            return uri;
        }

        private void invokeCallback(string data)
        {
            // Callbacks are always called in Unity's main thread
            try
            {
                // Enqueue failures are logged here rather than thrown back into handleMessage.
                ExecuteOnMainThread.RunOnMainThread.Enqueue(() => OnEventReceived?.Invoke(data));
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// After this the timer is disposed, so StartSocket can no longer reschedule pings on this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            StopSocket();
            OnEventReceived = null;
            timer?.Dispose();
        }
    }
}
