/*
 * Keeps a session with a server alive over a WebSocketWrapper, run by the runStateMachine
 * coroutine on a MonoHost that handles one socket event per frame. The state goes Disconnected,
 * Connecting, then Connected on open, which sends a StartMsg and waits in StartingSession until a
 * ConnectionSettingsMsg makes it SessionStarted. A close or a receive timeout drops it back to
 * Disconnected so it reconnects. Outgoing messages are numbered, and reliable ones stay in sendQ
 * until an incoming ackId covers them. RPC replies find their callbacks by request id, each with a
 * timeout coroutine, and listeners hear events through callEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GCS.Common;
using GCS.Protocol;
using GCS.PrivelixGameCenter;
using WebSocketSharp.Net;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GCS.Client
{
	public class Client
	{
		/// <summary>
		/// Disconnected through SessionStarted are also the values SessionState moves through, and
		/// each change is raised as an event of the same value; the other members are raised only
		/// as message events.
		/// </summary>
		public enum ClientEventType
		{
			Disconnected,
			Connecting,
			Connected,
			StartingSession,
			SessionStarted,
			SessionReset,
			ForceLogout,
			RoomMessage,
			DirectMessage,
			RoomError
		}

		public enum RoomErrorType
		{
			NotFound,
			NotMember
		}

		public class ClientEventArgs
		{
		}

		public class DirectMessageEventArgs : ClientEventArgs
		{
			public string type;
			public JToken body;
		}
		public class RoomMessageEventArgs : ClientEventArgs
		{
			public string roomId;
			public string senderId;
			public JToken message;
		}
		public class RoomErrorEventArgs : ClientEventArgs
		{
			public string roomId;
			public RoomErrorType error;
		}

		/// <summary>
		/// Shape a reply body is deserialized into; a local timeout reply fills only error.
		/// </summary>
		public class RPCResponse<T>
		{
			public T result;
			public Error error;
		}

		/// <summary>
		/// Defaults that a ConnectionSettingsMsg replaces; pingInterval is how long send or receive
		/// silence lasts before a ping is sent.
		/// </summary>
		public float pingInterval = 10.0f;
		public float pingTimeout = 3.0f;

		/// <summary>
		/// Allows one outstanding ping; any received socket event clears it.
		/// </summary>
		bool pingSent;
		public bool allowParallelRPC = true;
		/// <summary>
		/// Grows on each pass through Disconnected and is reset only by a ConnectionSettingsMsg, so
		/// it counts attempts that never reached a session.
		/// </summary>
		int consecutiveFails;
		bool connected, connecting;
		/// <summary>
		/// STICKYCOOKIE from the last opened socket, sent again on each reconnect.
		/// </summary>
		Cookie stickyCookie;
		int latencyMs;

		MonoHost monoHost;
		WebSocketWrapper socket;

		Dictionary<ClientEventType, List<Action<ClientEventArgs>>> listeners = new Dictionary<ClientEventType, List<Action<ClientEventArgs>>>();
		Dictionary<string, Action<JToken>> rpcCallbacks = new Dictionary<string, Action<JToken>>();
		Dictionary<string, Coroutine> rpcTimeoutRoutines = new Dictionary<string, Coroutine>();
		Queue<BaseMsg> sendQ = new Queue<BaseMsg>();
		Queue<RPCMsg> rpcQ = new Queue<RPCMsg>();
		
		ClientEventType _sessionState;
		/// <summary>
		/// sendSeq numbers outgoing messages; recSeq is the last accepted incoming msgId and is
		/// sent back as ackId.
		/// </summary>
		int sendSeq, recSeq;

		public string UserId;
		string loginToken, url;
		/// <summary>
		/// Server the next reconnect targets; null means fall back to url.
		/// </summary>
		string reconnectionServer;
		int rpcSeq;
		/// <summary>
		/// token and sessionId are sent in StartMsg so the server can resume the same session.
		/// </summary>
		ulong token;
		string sessionId;
		float lastSent;

		public Client(string userId, string loginToken)
		{
			this.UserId = userId;
			this.loginToken = loginToken;
			monoHost = MonoHost.GetNew("GCSClientDispatcher");
		}

		/// <summary>
		/// With the defaults, 10 + 3 = 13 seconds without any received event forces Disconnected.
		/// </summary>
		float idleTimeout => pingInterval + pingTimeout;

		public bool IsConnected => connected;
		public int LatencyMs => latencyMs;

		public ClientEventType SessionState {
			get {
				return _sessionState;
			}
			// Listeners fire only on a real change, so setting the same state twice raises one
			// event.
			private set {
				if (_sessionState != value)
				{
					Debug.LogFormat("Changing SessionState from {0} to {1}", _sessionState, value);
					_sessionState = value;
					callEvent(value, new ClientEventArgs());
				}
			}
		}

		public void Connect(string url)
		{
			if (!url.StartsWith("ws://", StringComparison.InvariantCultureIgnoreCase) && !url.StartsWith("wss://", StringComparison.InvariantCultureIgnoreCase))
			{
				url = "wss://" + url;
			}
			this.url = url;
			this.reconnectionServer = url;

			monoHost.StartCoroutine(runStateMachine());
		}

		IEnumerator runStateMachine()
		{
			float lastReceived = Time.unscaledTime;
			lastSent = Time.unscaledTime;
			while (true)
			{
				switch (SessionState)
				{
					case ClientEventType.Disconnected:

						// Backoff uses the count before the increment, so passes wait 0, 1, 2, 3,
						// 4, then 5 seconds each time after.
						yield return new WaitForSecondsRealtime(Mathf.Clamp(consecutiveFails++, 0, 5));
						if (socket != null)
						{
							try
							{
								socket.Dispose();
							}
							catch { }
						}

						// After five failed passes the server sent by the last
						// ConnectionSettingsMsg is dropped and the url given to Connect is used.
						if (consecutiveFails >= 5)
						{
							reconnectionServer = null;
						}

						string reconnUrl = reconnectionServer ?? url;
						Debug.Log("Connecting to " + reconnUrl);
						List<Cookie> cookies = new List<Cookie>
						{
							new Cookie("lang", Localize.CurrentLanguage + string.Empty)
						};
						if (stickyCookie != null) cookies.Add(stickyCookie);
						socket = new WebSocketWrapper(reconnUrl, cookies);

						// Timers restart so the idle timeout measures this attempt, not the
						// silence before it.
						lastReceived = Time.unscaledTime;
						lastSent = Time.unscaledTime;

						// Connecting has no case; the loop only polls until an open or close
						// event, or the idle timeout, moves it on.
						SessionState = ClientEventType.Connecting;
						break;


					case ClientEventType.Connected:

						// send lets a StartMsg through even though the session has not started
						// yet.
						send(new StartMsg()
						{
							userId = UserId,
							loginToken = loginToken,
							token = token,
							sessionId = sessionId,
							jwt = IgcAuthentication.JwtToken
						});

						SessionState = ClientEventType.StartingSession;
						break;
				}
				
				// Only one event is taken per frame, so a burst of messages is spread over several
				// frames.
				WebSocketWrapper.WebSocketEvent evnt = socket.DequeueEvent();
				if (evnt != null)
				{
					lastReceived = Time.unscaledTime;
					pingSent = false;
					if (evnt is WebSocketWrapper.OpenEvent)
					{
						Debug.Log("onOpen");
						SessionState = ClientEventType.Connected;
						if (socket != null)
						{
							// Keeps the earlier cookie when the new socket returns none.
							stickyCookie = socket.GetCookie("STICKYCOOKIE") ?? stickyCookie;
						}
					}
					else if (evnt is WebSocketWrapper.CloseEvent)
					{
						Debug.Log("onClose: " + (evnt as WebSocketWrapper.CloseEvent).code);
						SessionState = ClientEventType.Disconnected;
					}
					else if (evnt is WebSocketWrapper.MessageEvent)
					{
						onMessage((evnt as WebSocketWrapper.MessageEvent).msg);
					}
				}
				
				float delta = Time.unscaledTime - lastReceived;
				float deltaSend = Time.unscaledTime - lastSent;
				if (delta > pingInterval || deltaSend > pingInterval)
				{
					// Pings go out only in an active session, and only one at a time until a reply
					// or other event clears pingSent.
					if (SessionState == ClientEventType.SessionStarted && !pingSent)
					{
						pingSent = true;
						send(new PingMsg());
					}
				}
				// Receive silence longer than idleTimeout drops the session; the next frame runs
				// the Disconnected case and reconnects.
				if (delta > idleTimeout)
				{
					SessionState = ClientEventType.Disconnected;
				}
				yield return null;
			}
		}

		//#################################################
		//#######           Event Handling         ########
		//#################################################

		public void AddListener(ClientEventType type, Action<ClientEventArgs> action)
		{
			// Duplicates are allowed, so a delegate added twice is called twice per event.
			List<Action<ClientEventArgs>> list;
			if (listeners.ContainsKey(type))
			{
				list = listeners[type];
			}
			else
			{
				list = new List<Action<ClientEventArgs>>();
				listeners.Add(type, list);
			}
			list.Add(action);
		}

		/// <summary>
		/// Removes one occurrence, and drops the type entry once its list is empty.
		/// </summary>
		public void RemoveListener(ClientEventType type, Action<ClientEventArgs> action)
		{
			if (listeners.ContainsKey(type))
			{
				List<Action<ClientEventArgs>> list = listeners[type];
				if (list.Contains(action))
				{
					list.Remove(action);
				}
				if (list.Count == 0)
				{
					listeners.Remove(type);
				}
			}
		}

		public void RemoveListeners(ClientEventType type)
		{
			if (listeners.ContainsKey(type))
			{
				listeners.Remove(type);
			}
		}

		public void RemoveAllListeners()
		{
			listeners.Clear();
		}

		void callEvent(ClientEventType type, ClientEventArgs args)
		{
			if (listeners.ContainsKey(type))
			{
				// Dispatch iterates over a copy, so a listener may add or remove listeners, and an
				// exception in one is logged without stopping the rest.
				foreach (Action<ClientEventArgs> action in new List<Action<ClientEventArgs>>(listeners[type]))
				{
					try
					{
						action(args);
					}
					catch (Exception ex)
					{
						Debug.LogError("Exception in listener with type " + type + " -> " + ex);
					}
				}
			}
		}

		/// <summary>
		/// Ids with no callback, such as a reply arriving after its timeout already fired, are
		/// ignored; after the callback runs, its timeout coroutine is stopped.
		/// </summary>
		void invokeRpc(string reqId, JToken data)
		{
			try
			{
				if (rpcCallbacks.ContainsKey(reqId))
				{
					rpcCallbacks[reqId](data);
					rpcCallbacks.Remove(reqId);
					if (rpcTimeoutRoutines.ContainsKey(reqId))
					{
						Coroutine routine = rpcTimeoutRoutines[reqId];
						if (routine != null)
						{
							monoHost.StopCoroutine(routine);
						}
						rpcTimeoutRoutines.Remove(reqId);
					}
				}
			}
			catch (Exception ex)
			{
				Debug.LogError(ex + string.Empty);
			}
		}

		void callRPCAction<T>(Action<Error, T> action, T res, Error err = null)
		{
			try
			{
				action(err, res);
			}
			catch (Exception ex)
			{
				Debug.LogError("Exception in RPC action: " + ex);
			}
		}

		void resendPacket(BaseMsg packet)
		{
			// The original msgId is kept so the server can spot duplicates; only the ack is
			// brought up to date.
			packet.ackId = recSeq;
			sendRaw(packet);
		}

		void onMessage(BaseMsg msg)
		{
			Debug.Log("onMessage: [" + msg + "] " + msg.ToJson());
			// Acks are processed before the duplicate check, so even a dropped message still frees
			// sendQ.
			handleAck(msg.ackId);

			// Only reliable messages are filtered: with recSeq 7, a reliable msgId 7 is dropped,
			// while other kinds always pass and overwrite recSeq.
			if (msg.msgId <= recSeq && msg is ReliableMsg)
			{
				Debug.LogWarning("Old msg_id received: " + msg.msgId);
				return;
			}
			recSeq = msg.msgId;
			if (msg is ImmediateRoomMsg)
			{
				ImmediateRoomMsg roomMsg = msg as ImmediateRoomMsg;
				callEvent(ClientEventType.RoomMessage, new RoomMessageEventArgs
				{
					roomId = roomMsg.roomId,
					message = roomMsg.body,
					senderId = roomMsg.senderId
				});
			}
			else if (msg is RoomMsg)
			{
				RoomMsg roomMsg = msg as RoomMsg;
				callEvent(ClientEventType.RoomMessage, new RoomMessageEventArgs
				{
					roomId = roomMsg.roomId,
					message = roomMsg.body,
					senderId = roomMsg.senderId
				});
			}
			else if (msg is RoomNotFoundMsg)
			{
				RoomNotFoundMsg roomMsg = msg as RoomNotFoundMsg;
				callEvent(ClientEventType.RoomError, new RoomErrorEventArgs
				{
					roomId = roomMsg.roomId,
					error = RoomErrorType.NotFound
				});
			}
			else if (msg is NotMemberOfRoomMsg)
			{
				NotMemberOfRoomMsg roomMsg = msg as NotMemberOfRoomMsg;
				callEvent(ClientEventType.RoomError, new RoomErrorEventArgs
				{
					roomId = roomMsg.roomId,
					error = RoomErrorType.NotMember
				});
			}
			else if (msg is ConnectionSettingsMsg)
			{
				// Session established: a different sessionId first resets local state and fails
				// pending RPCs, then unacked reliable messages are resent before SessionStarted is
				// raised.
				consecutiveFails = 0;
				ConnectionSettingsMsg connSettings = msg as ConnectionSettingsMsg;
				pingInterval = connSettings.pingInterval;
				pingTimeout = connSettings.pingTimeout;
				if (connSettings.sessionId != sessionId)
				{
					resetSession();
				}
				sessionId = connSettings.sessionId;
				token = connSettings.token;
				reconnectionServer = connSettings.server;
				IgcAuthentication.JwtToken = connSettings.jwt;
				foreach (var packet in sendQ)
				{
					resendPacket(packet);
				}
				SessionState = ClientEventType.SessionStarted;
			}
			else if (msg is RPCMsg)
			{
				RPCMsg rpcMsg = msg as RPCMsg;
				invokeRpc(rpcMsg.reqId, rpcMsg.body);
			}
			else if (msg is LogoutMsg)
			{
				// The session is cleared before closing, so the reconnect starts with no sessionId
				// or token.
				resetSession();
				ForceClose();
			}
			else if (msg is PingMsg)
			{
				pingSent = false;
			}
			else if (msg is DirectMsg)
			{
				var dmsg = msg as DirectMsg;
				callEvent(ClientEventType.DirectMessage, new DirectMessageEventArgs
				{
					type = dmsg.type,
					body = dmsg.body
				});
			}
			else if (msg is ForceLogoutMsg)
			{
				callEvent(ClientEventType.ForceLogout, new ClientEventArgs());
			}
		}

		void resetSession()
		{
			// Does nothing when no session exists, so the first ConnectionSettingsMsg does not
			// raise SessionReset.
			if (!string.IsNullOrEmpty(sessionId))
			{
				sessionId = string.Empty;
				recSeq = 0;
				sendSeq = 0;
				token = 0;
				reconnectionServer = null;
				sendQ.Clear();
				// Keys are copied because each timeout removes its entry from rpcCallbacks.
				var rpcList = new List<string>(rpcCallbacks.Keys);
				foreach (string reqId in rpcList)
				{
					invokeRpcTimeout(reqId);
				}
				callEvent(ClientEventType.SessionReset, new ClientEventArgs());
			}
		}

		void invokeRpcTimeout(string reqId)
		{
			if (rpcCallbacks.ContainsKey(reqId))
			{
				// Builds a reply of the form {"error": ...} with a local error of code 100, so
				// callers see timeouts like server errors.
				JObject resp = new JObject();
				resp.Add("error", JToken.FromObject(Error.CreateLocalError(Localize.Get("No response from server"))));
				invokeRpc(reqId, resp);
			}
		}

		void send(BaseMsg msg)
		{
			msg.ackId = recSeq;
			// Every message uses a sequence number, reliable or not.
			msg.msgId = ++sendSeq;
			if (msg is ReliableMsg)
			{
				// Reliable messages are queued before the state check, so ones sent while
				// disconnected go out on the next session start; others are simply not sent.
				sendQ.Enqueue(msg);
			}
			if (SessionState == ClientEventType.SessionStarted || msg is StartMsg)
			{
				sendRaw(msg);
			}
		}

		IEnumerator handleRpcTimeout(string reqId, int timeout)
		{
			yield return new WaitForSecondsRealtime(timeout);
			if (rpcTimeoutRoutines.ContainsKey(reqId))
			{
				// Removes its own entry first so invokeRpc does not try to stop the coroutine that
				// is running.
				rpcTimeoutRoutines.Remove(reqId);
			}
			invokeRpcTimeout(reqId);
		}

		public void SendRPC<T>(string func, JToken body, int timeoutSeconds, Action<Error, T> onResult, bool bypassParallelCheck = false)
		{
			bool parallel = allowParallelRPC || bypassParallelCheck;

			// Ids are rpcSeq in hexadecimal, e.g. the 10th call uses "A" and the 255th "FF".
			string reqId = (++rpcSeq).ToString("X");
			RPCMsg rpcMsg = new RPCMsg()
			{
				reqId = reqId,
				func = func,
				body = body
			};
			// In serial mode only the queue head is in flight; a call is sent at once only if it
			// is alone in rpcQ, and each reply sends the next.
			if (!parallel)
			{
				rpcQ.Enqueue(rpcMsg);
			}
			if (parallel || rpcQ.Count == 1)
			{
				send(rpcMsg);
			}

			if (!rpcCallbacks.ContainsKey(reqId))
			{
				rpcCallbacks.Add(reqId, (resp) =>
				{
					if (!parallel)
					{
						rpcQ.Dequeue();
						if (rpcQ.Count > 0)
						{
							send(rpcQ.Peek());
						}
					}

					try
					{
						RPCResponse<T> res = JsonConvert.DeserializeObject<RPCResponse<T>>(resp.ToJson());
						try
						{
							callRPCAction(onResult, res.result, res.error);
						}
						catch (Exception resEx)
						{
							Debug.LogWarning("Action invoke error: " + resEx);
							callRPCAction(onResult, default(T), new Error
							{
								code = -1,
								detail = "action-invoke-error",
								message = Localize.Get("Unexpected Error")
							});
						}
					}
					catch (Exception ex)
					{
						Debug.LogWarning("Response parse error: " + ex);
						callRPCAction(onResult, default(T), new Error
						{
							code = -1,
							detail = "response-parse-error",
							message = Localize.Get("Invalid Response")
						});
					}
				});
				// The timeout starts now, so time spent waiting in rpcQ counts against it.
				monoHost.StartCoroutine(handleRpcTimeout(reqId, timeoutSeconds));
			}
		}

		public void SendRPC<T>(string func, JToken body, Action<Error, T> onResult, bool bypassParallelCheck = false)
		{
			// Uses a 35 second timeout.
			SendRPC<T>(func, body, 35, onResult, bypassParallelCheck);
		}


		public void SendRoomMessage(string roomId, JToken message, bool immediate = false)
		{
			BaseMsg msg;
			if (immediate)
			{
				msg = new ImmediateRoomMsg
				{
					roomId = roomId,
					body = message
				};
			}
			else
			{
				msg = new RoomMsg
				{
					roomId = roomId,
					body = message
				};
			}
			send(msg);
		}
		public void SendRoomCheckMessage(string roomId)
		{
			send(new RoomCheckMsg
			{
				roomId = roomId
			});
		}

		/// <summary>
		/// Closing the socket makes the loop reconnect, now to the new server; null or the same
		/// server leaves the connection alone.
		/// </summary>
		public void SwitchServer(string serverAddress)
		{
			if (serverAddress != null && reconnectionServer != serverAddress)
			{
				reconnectionServer = serverAddress;
				ForceClose();
			}
		}

		/// <summary>
		/// Acks are cumulative: with queued msgIds 3, 4 and 6, ack 4 removes 3 and 4 and keeps 6.
		/// </summary>
		void handleAck(int seq)
		{
			while (sendQ.Count > 0)
			{
				if (seq >= sendQ.Peek().msgId)
				{
					sendQ.Dequeue();
				}
				else
				{
					break;
				}
			}
		}

		void sendRaw(BaseMsg msg)
		{
			Debug.Log("Sending [" + msg + "] " + msg.ToJson());
			// lastSent moves even when the socket is null or not open, which also holds back the
			// next ping.
			lastSent = Time.unscaledTime;
			if (socket != null)
			{
				socket.Send(msg);
			}
			else
			{
				Debug.LogWarning("socket is null");
			}
		}

		/// <summary>
		/// The wrapper posts a force-close event, so the loop treats this as a drop and reconnects.
		/// </summary>
		public void ForceClose()
		{
			if (socket != null)
			{
				socket.Dispose();
			}
		}

		public void Dispose()
		{
			Debug.Log("Disposing client");
			if (socket != null)
			{
				// LogoutMsg goes through send, so it is transmitted only in an active session; the
				// coroutines are then stopped, which ends the loop.
				send(new LogoutMsg());
				socket.Dispose();
			}
			if (monoHost != null)
			{
				monoHost.StopAllCoroutines();
				monoHost.Destroy();
			}
		}
	}
}
