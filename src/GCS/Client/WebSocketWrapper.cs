/*
 * Wraps a websocket-sharp WebSocket so it can be polled from Unity: socket callbacks, which may
 * arrive off the main thread, become WebSocketEvent objects in a ConcurrentQueue, and DequeueEvent
 * hands them out one at a time. The constructor starts connecting at once. Incoming frames are
 * unwrapped with LZ4Codec and deserialized into a BaseMsg. Outgoing messages are serialized and
 * wrapped the same way, and are sent only while the socket is open. Dispose closes the socket and
 * adds a synthetic CloseEvent so the poller sees the end without waiting for the library.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using GCS.Protocol;
using WebSocketSharp;
using WebSocketSharp.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using Newtonsoft.Json;

namespace GCS.Client
{
    public class WebSocketWrapper
    {
        public class WebSocketEvent { }
        public class OpenEvent : WebSocketEvent { }
        public class MessageEvent : WebSocketEvent
        {
            public BaseMsg msg;
        }
        public class CloseEvent : WebSocketEvent
        {
            public int code;
            public string reason;
        }

        WebSocket socket;
        public ConcurrentQueue<WebSocketEvent> eventQ = new ConcurrentQueue<WebSocketEvent>();


        public WebSocketWrapper(string url, List<Cookie> cookies)
        {
            socket = new WebSocket(url);

            // Secure connections use TLS 1.2 only, skip revocation checks, and accept a
            // certificate only if there are no policy errors.
            if(url.StartsWith("wss", StringComparison.InvariantCultureIgnoreCase))
            {
                socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                socket.SslConfiguration.CheckCertificateRevocation = false;

                socket.SslConfiguration.ServerCertificateValidationCallback = 
                    new RemoteCertificateValidationCallback (
                        delegate(object x, X509Certificate y, X509Chain z, SslPolicyErrors t) 
                { 
                    return t == SslPolicyErrors.None; 
                });
            }

            foreach (var cookie in cookies)
            {
                // Null cookies, such as an absent sticky cookie, are skipped.
                if (cookie == null) continue;

                socket.SetCookie(cookie);
                Debug.LogFormat("Setting cookie: {0}", cookie.Name);
            }
            socket.OnOpen += Socket_OnOpen;
            socket.OnClose += Socket_OnClose;
            socket.OnMessage += Socket_OnMessage;

            // Returns at once; the result arrives later as an OpenEvent or a CloseEvent.
            socket.ConnectAsync();
        }

        /// <summary>
        /// Returns null when no cookie has that name or reading the cookies throws.
        /// </summary>
        public Cookie GetCookie(string cookieName)
        {
            try
            {
                return socket.Cookies.FirstOrDefault(x => x.Name == cookieName);
            }
            catch(Exception ex)
            {
                Debug.LogError(ex + string.Empty);
            }

            return null;
        }

        void Socket_OnOpen(object sender, EventArgs e)
        {
            eventQ.Enqueue(new OpenEvent());
        }

        void Socket_OnClose(object sender, CloseEventArgs e)
        {
            eventQ.Enqueue(new CloseEvent
            {
                code = e.Code,
                reason = e.Reason
            });
        }

        void Socket_OnMessage(object sender, MessageEventArgs e)
        {
            try
            {
                // A frame that fails to unwrap or deserialize is logged and produces no event.
                var raw = LZ4.LZ4Codec.Unwrap(e.RawData);
                BaseMsg msg = BaseMsg.DeserializeTyped(raw) as BaseMsg;
                eventQ.Enqueue(new MessageEvent
                {
                    msg = msg
                });
            }
            catch (Exception ex)
            {
                Debug.LogWarning(ex + string.Empty);
            }
        }

        /// <summary>
        /// Returns null when the queue is empty, so callers can poll every frame.
        /// </summary>
        public WebSocketEvent DequeueEvent()
        {
            WebSocketEvent evnt;
            if (eventQ.TryDequeue(out evnt))
            {
                return evnt;
            }
            return null;
        }

        public void Send(BaseMsg msg)
        {
            try
            {
                // Messages sent while the socket is not open are discarded here without an error.
                if (socket.ReadyState == WebSocketState.Open)
                {

                    var raw = MessageConvert.SerializeGCS(msg);
                    raw = LZ4.LZ4Codec.Wrap(raw, 0, raw.Length);
                    socket.SendAsync(raw, 
                        (success) => 
                        { 
                            
                        });
                }
            }
            catch(Exception ex)
            {
                Debug.LogWarning(ex + string.Empty);
            }
        }


        /// <summary>
        /// Handlers are detached so late library callbacks add nothing after the synthetic
        /// CloseEvent with code -1 and reason "force-close".
        /// </summary>
        public void Dispose()
        {
            if(socket != null)
            {
                try
                {
                    socket.CloseAsync();
                }
                catch { }
                try
                {
                    socket.OnOpen -= Socket_OnOpen;
                    socket.OnClose -= Socket_OnClose;
                    socket.OnMessage -= Socket_OnMessage;
                }
                catch { }

                eventQ.Enqueue(new CloseEvent
                {
                    code = -1,
                    reason = "force-close"
                });
            }
        }

    }
}
