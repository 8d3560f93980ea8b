/*
 * Wraps a WebSocketSharp socket so that its events reach Unity code on the main thread. The
 * socket's open, close and message handlers run off the main thread. They only enqueue closures
 * into dispatchQ under a lock, and a coroutine on a hidden MonoHost GameObject drains that queue
 * once per frame. The constructor's onResult callback is answered once: true on the first open, or
 * false if the socket closes before opening. After that, closes go to OnClose instead. Dispose
 * tears down the host and the socket handlers together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using WebSocketSharp;

namespace BRT
{
    public class WebSocketWrapper
    {
        private bool open;

        private WebSocket socket;

        public Action OnOpen;

        public Action<int, string> OnClose;

        public Action<string> OnMessage;

        private Queue<Action> dispatchQ;

        private MonoHost monoHost;

        private Action<bool> _pendingResult;

        public WebSocketWrapper(string url, Action<bool> onResult)
        {
            dispatchQ = new Queue<Action>();
            // Handlers are attached before ConnectAsync, so an early open or close is queued
            // rather than missed. The dispatcher coroutine started below drains whatever was
            // queued before it existed.
            socket = new WebSocket(url);
            socket.OnOpen += Socket_OnOpen;
            socket.OnClose += Socket_OnClose;
            socket.OnMessage += Socket_OnMessage;
            _pendingResult = onResult;
            socket.ConnectAsync();

            var go = new GameObject("socketDispatcher");
            this.monoHost = go.AddComponent<MonoHost>();
            this.monoHost.Init();
            this.monoHost.StartCoroutine(dispatch());
        }

        IEnumerator dispatch()
        {
            while (true) {
                if(dispatchQ.Count > 0) {
                    Queue<Action> actions;
                    lock (dispatchQ) {
                        // The queue is copied and cleared inside the lock, and the copy runs
                        // outside it, so socket threads are not held up while callbacks run.
                        actions = new Queue<Action>(dispatchQ);
                        dispatchQ.Clear();
                    }

                    foreach (var d in actions) {
                      try {
                          d();
                      } catch(System.Exception ex) {
                          Debug.LogError(ex + "");
                      }
                    }
                }
                yield return null;
            }
        }

        private void Socket_OnOpen(object sender, EventArgs e)
        {
            lock (dispatchQ) {
                dispatchQ.Enqueue(() => {
                    this.open = true;
                    if(this._pendingResult != null) {
                        this._pendingResult(true);
                        this._pendingResult = null;
                    }
                    if (this.OnOpen != null) this.OnOpen();
                });
            }
        }

        private void Socket_OnClose(object sender, CloseEventArgs e)
        {
            lock (dispatchQ) {
                dispatchQ.Enqueue(() => {
                    this.open = false;
                    // A close while the connect result is still pending is reported as a failed
                    // connect, not through OnClose.
                    if(this._pendingResult != null) {
                        this._pendingResult(false);
                        this._pendingResult = null;
                    } else if (this.OnClose != null) this.OnClose(e.Code, e.Reason);
                });
            }
        }

        private void Socket_OnMessage(object sender, MessageEventArgs e)
        {
            lock (dispatchQ) {
                dispatchQ.Enqueue(() => {
                    if (this.OnMessage != null) this.OnMessage(e.Data);
                });
            }
        }

        public void Send(string data)
        {
            // Data sent while the socket is not open is dropped without notice.
            if (this.socket.ReadyState != WebSocketState.Open) {
                return;
            }

            this.socket.SendAsync(data, (rc) => {
            });
        }

        public void Dispose()
        {
            if (this.monoHost != null) {
                this.monoHost.Destroy();
            }

            // Handlers are detached before CloseAsync, so the resulting close event is not queued
            // and OnClose is not raised.
            socket.OnOpen -= Socket_OnOpen;
            socket.OnClose -= Socket_OnClose;
            socket.OnMessage -= Socket_OnMessage;

            OnOpen = null;
            OnMessage = null;
            OnClose = null;
            _pendingResult = null;
            socket.CloseAsync();
        }
    }
}
