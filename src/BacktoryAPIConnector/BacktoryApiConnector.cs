/*
 * Connects the game's account, social, matchmaking, store and news features to the Backtory
 * backend, mostly by calling named cloud-code functions through wrapCloudCode, which runs them one
 * at a time behind a shared static lock. Realtime services carry direct messages and challenge
 * events. They are started after init data or a login and stopped on pause or logout, and they
 * feed invitationCache and profile state. Purchases and prize claims change UserProfile locally
 * first and queue the server call in a file-backed queue, which processCachedRequests drains in
 * order once gotInitData is set. CheckRecovery fills profileMap, which the recovery and login
 * calls then read.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Text;
using Newtonsoft.Json;
using System.IO;
using APIConnector;
using System.Linq;
using System.Collections.Generic;
using GCS.Common;
using Newtonsoft.Json.Linq;
using System.Globalization;
using GCS.PrivelixGameCenter;
using GCS.PrivelixGameCenter.IgcAuthentication;
using Random = System.Random;
using Backtory.Core.Public;

namespace BacktoryAPIConnector {
	public class BacktoryApiConnector : ApiConnector {
		/// <summary>
		/// Rebuilt by every startRealtimeService call and disposed before replacement or on stop,
		/// so at most one wrapper pings at a time.
		/// </summary>
		ReconnectionWrapper reconnection;

		/// <summary>
		/// Static, so one lock covers every cloud-code call in the process. It is true while a call
		/// is in flight, and wrapCloudCode waits for it to be false before starting the next call.
		/// </summary>
		static bool cloudCodeLock = false;

		/// <summary>
		/// Non-null only from RequestMatch until a found, not-found or successful-cancel outcome.
		/// OnDestroy and OnApplicationPause check it to cancel a running search.
		/// </summary>
		BacktoryMatchMaking currentMatchMaking;
		/// <summary>
		/// Set by RequestMatch so that OnApplicationPause can report a forced cancellation to the
		/// waiting caller. It is cleared together with currentMatchMaking.
		/// </summary>
		Action<BacktoryError> onMatchMakingError;
		/// <summary>
		/// Lets resolveTransactions queue at most one resolvePendingTransactions request until
		/// processCachedRequests takes it up and clears the flag.
		/// </summary>
		bool resolveTransactionsPending = false;

		/// <summary>
		/// Ids of direct messages already handled. onDirectMessage skips repeats, such as one
		/// message arriving both live and from the offline fetch. Entries are never removed.
		/// </summary>
		List<string> directMessageIds = new List<string>();

		/// <summary>
		/// Filled by CheckRecovery and keyed by user id. Login, LoginWithTempPassword and
		/// RequestRecovery fail with an unknown error for ids missing here, so CheckRecovery has to
		/// run first.
		/// </summary>
		Dictionary<string, BacktoryUserProfile> profileMap = new Dictionary<string, BacktoryUserProfile> ();

		/// <summary>
		/// Invitations keyed by challenge id. Challenge listeners, GetInvitations and
		/// RequestFriendlyMatch add entries, and GetInvitations also drops ids the server no longer
		/// lists.
		/// </summary>
		Dictionary<string, BacktoryMatchInvitation> invitationCache = new Dictionary<string, BacktoryMatchInvitation> ();

		/// <summary>
		/// Replaces any existing wrapper before creating a new one. The round-trip probe and the
		/// forced-reconnect hook are wired before the service starts, and pinging begins only after
		/// StartRealtimeService is called.
		/// </summary>
		void startRealtimeService() {
			if (reconnection != null) {
				reconnection.Dispose();
				reconnection = null;
			}
			reconnection = ReconnectionWrapper.Create(10 * 1000);
			reconnection.RTD = (cb) => {
				BacktoryConnectivityMonitor.RTD(cb);
			};
			reconnection.ForceClose = BacktoryClient.ReconnectRealtimeService;
			BacktoryConnectionStatusListener listener = new BacktoryConnectionStatusListener()
			{
				OnOpen = () => {
					reconnection.HandleOpen();
					Debug.Log("RealtimeServices connected");
					getOfflineMessages((bool success, BacktoryError error) => {
						if(error == null){
							Debug.Log("Got offline messages");
						}else{
							Debug.LogWarning("Error in getting offline messages: " + error);
						}
						// Keys are copied before GetInvitations runs, because that call adds new
						// challenges to the cache and drops stale ones. Comparing against this
						// snapshot raises OnMatchInvitation only for invitations unknown before
						// this connection.
						List<string> currentInvIds = new List<string>(invitationCache.Keys);
						GetInvitations((Error err, List<MatchInvitation> invs) => {
							if(err != null){
								Debug.LogWarning(err + "");
							}else{
								foreach(MatchInvitation inv in invs){
									if(currentInvIds.Contains(inv.invitationId)){
										continue;
									}
									if(OnMatchInvitation != null){
										wrapCallBack(OnMatchInvitation);
									}
								}
							}
						});
					});
				},
				OnClose = () => {
					reconnection.HandleClose();
					Debug.Log("RealtimeServices disconnected");
				},
				OnError = (msg) => {
					Debug.LogWarning("Error in connection to realtime services");
				}
			};
			BacktoryClient.StartRealtimeService(listener);
			reconnection.StartPing();
		}

		/// <summary>
		/// Disposes the wrapper first so it stops pinging or forcing reconnects, then stops the
		/// client's realtime service.
		/// </summary>
		void stopRealtimeService(){
			if (reconnection != null) {
				reconnection.Dispose();
				reconnection = null;
			}
			BacktoryClient.StopRealtimeService();
		}

		/// <summary>
		/// Static. It is set true only when GetInitData succeeds, and it gates both
		/// processCachedRequests and the first offline-message fetch in Start.
		/// </summary>
		static bool gotInitData = false;

		/// <summary>
		/// Starts the cached-request coroutine, which idles until init data arrives, and registers
		/// the challenge and inbox listeners. The direct-message listener is deferred until init
		/// data and the offline backlog are in.
		/// </summary>
		protected override void Start(){
			base.Start();
			StartCoroutine(processCachedRequests());

			#region Challenges 
			// Wraps the challenge in a BacktoryMatchInvitation and stores it under the challenge
			// id, replacing any older entry, before notifying listeners.
			BacktoryChallenge.SetOnChallengeInvitationListener((BacktoryChallenge challenge) => {
				wrapCallBack(() => {
					MatchInvitation inv = new BacktoryMatchInvitation();
					inv.Init(challenge);
					Utils.UpdateValue(invitationCache, challenge.ChallengeId, inv);
					if(OnMatchInvitation != null){
						wrapCallBack(OnMatchInvitation);
					}
				});
			});
			// Finds the invitation, refreshing from the server on a cache miss. Each challenged
			// user's state becomes Accepted or Rejected, and any other state stays Pending. The
			// accepting participant is looked up (null if absent), then the response handler gets
			// true and the status-changed event fires.
			BacktoryChallenge.SetOnChallengeAcceptedListener((BacktoryChallengeAcceptedMessage obj) => {
				wrapCallBack(() => {
					getCachedInvitation(obj.ChallengeId, (inv, err) => {
						if(err != null){
							Debug.LogError(err.err);
						}else{
							foreach(ChallengedUserInfo challenged in obj.ChallengedUsers){
								MatchInvitation.Status status = MatchInvitation.Status.Pending;
								if(challenged.State == UserChallengeState.ACCEPTED){
									status = MatchInvitation.Status.Accepted;
								}else if(challenged.State == UserChallengeState.REJECTED){
									status = MatchInvitation.Status.Rejected;
								}
								Utils.UpdateValue(inv.participantsStatus, challenged.UserId, status);
							}
							GamePlayUserProfile acceptingUser = null;
							foreach(GamePlayUserProfile user in inv.participants){
								if(user.userId == obj.AcceptingUserId){
									acceptingUser = user;
									break;
								}
							}
							inv._invokeUserResponse(true, acceptingUser);
							inv._invokeParticipantsStatusChanged();
						}
					});
				});
			});
			// Mirrors the accepted handler but passes false and the rejecting user. Here the
			// lookup runs first and only its callback is wrapped against exceptions.
			BacktoryChallenge.SetOnChallengeRejectedListener((BacktoryChallengeRejectedMessage obj) => {
				getCachedInvitation(obj.ChallengeId, (inv, err) => {
					wrapCallBack(() => {
						if(err != null){
							Debug.LogError(err.err);
						}else{
							foreach(ChallengedUserInfo challenged in obj.ChallengedUsers){
								MatchInvitation.Status status = MatchInvitation.Status.Pending;
								if(challenged.State == UserChallengeState.ACCEPTED){
									status = MatchInvitation.Status.Accepted;
								}else if(challenged.State == UserChallengeState.REJECTED){
									status = MatchInvitation.Status.Rejected;
								}
								Utils.UpdateValue(inv.participantsStatus, challenged.UserId, status);
							}
							GamePlayUserProfile rejectingUser = null;
							foreach(GamePlayUserProfile user in inv.participants){
								if(user.userId == obj.RejectingUserId){
									rejectingUser = user;
									break;
								}
							}
							inv._invokeUserResponse(false, rejectingUser);
							inv._invokeParticipantsStatusChanged();
						}					
					});
				});
			});
			// Builds a network match from the server match and the invitation's own matchId, then
			// hands it to the invitation's ready handler.
			BacktoryChallenge.SetOnChallengeReadyListener((BacktoryMatch obj) => {
				wrapCallBack(() => {
					getCachedInvitation(obj.MatchRequestId, (inv, err) => {
						wrapCallBack(() => {
							if(err != null){
								Debug.LogError(err.err);
							}else{
								Debug.Log("ChallengeReady: " + JsonConvert.SerializeObject(obj));
								BacktoryNetworkMatch nMatch = new BacktoryNetworkMatch();
								nMatch.Init(obj, inv.matchId);
								inv._invokeReadyToStart(nMatch);
							}
						});
					});
				});
			});
			// Turns the failure cause into a localized error. Causes other than the four listed
			// keep only the err code, with en and fa unset. Whether or not the lookup succeeded,
			// the cache entry is then removed with its listeners.
			BacktoryChallenge.SetOnChallengeFailedListener((BacktoryChallengeFailedMessage obj) => {
				Debug.Log("challenge failed: " + JsonConvert.SerializeObject(obj));
				getCachedInvitation(obj.ChallengeId, (inv, err) => {
					wrapCallBack(() => {
						if(err != null){
                            Debug.LogError(err.err);
						}else{
	                        BacktoryError berr = new BacktoryError();
	                        berr.err = obj.Cause + "";
	                        if(obj.Cause == BacktoryChallengeFailureCause.SENDER_CANCELLED){
	                        	berr.en = "Invitation has been cancelled by sender";
	                        	berr.fa = "این دعوتنامه لغو شده";
	                        } else if(obj.Cause == BacktoryChallengeFailureCause.EXPIRED) {
		                        berr.en = "Invitation has been expired";
	                        	berr.fa = "مدت استفاده از این دعوتنامه به پایان رسیده";
	                        }else if(obj.Cause == BacktoryChallengeFailureCause.ALREADY_PLAYED){
		                        berr.en = "This match is closed";
	                        	berr.fa = "این بازی بسته شده است";
		                    }else if(obj.Cause == BacktoryChallengeFailureCause.MATCH_UNAVAILABLE){
		                        berr.en = "Starting this match is not possible";
	                        	berr.fa = "شروع این بازی امکانپذیر نیست";
		                    }
	                        inv._invokeFailed(berr.ConvertToGCSError());
						}
						RemoveInvitationCache(obj.ChallengeId);
					});
				});

			});
			// Forwards every inbox change to OnInboxMessagesChanged when someone is subscribed.
			BacktoryInboxMessage.OnChanged = (msg) => {
				if(OnInboxMessagesChanged != null){
					OnInboxMessagesChanged();
				}
			};
			#endregion
			// Waits for init data, then drains offline messages. The live listener is registered
			// only after that drain finishes, successfully or not, so the backlog is handled
			// before live messages.
			StartCoroutine(Utils.DoAfterCondition(() => {
				getOfflineMessages((bool success, BacktoryError error) => {
					if(error == null){
						Debug.Log("Got offline messages");
					}else{
						Debug.LogWarning("Error in getting offline messages: " + error);
					}
					BacktoryChat.Direct.SetOnReceivingMessageListener(onDirectMessage);
				});
			}, () => (gotInitData)));
		}

		/// <summary>
		/// Content is a JSON object. An optional "id" is used for de-duplication and "type" picks
		/// the handler: inbox, session, challengeReady or transaction. Other or missing types are
		/// ignored. Any exception, such as bad JSON or a missing key, is logged and the message is
		/// dropped.
		/// </summary>
		void onDirectMessage(BacktoryDirectChatMessage msg){
			try{
				Dictionary<string, object> map = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg.Content);
				// Messages without an id are never de-duplicated.
				if(map.ContainsKey("id")){
					string msgId = map["id"].ToString();
					if(directMessageIds.Contains(msgId)){
						return;
					}else{
						directMessageIds.Add(msgId);
					}
				}
				if(!map.ContainsKey("type")){
					return;
				}
				string type = map["type"].ToString();
				if(type == "inbox"){
					BacktoryInboxMessage._handleMessage(map["sender"].ToString(), map["data"].ToString(), Utils.TimeStampMillisecondsToDateTime(msg.Date));
				}else if(type == "session"){
					string sender = map["sender"].ToString();
					string data = map["data"].ToString();
					// Computes the base64 SHA-256 of this device's unique identifier. A session
					// message from the current user carrying a different value logs the user out,
					// and Initializer.Reload runs once CurrentUser becomes null.
					string sha = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier)));
					if(sender == BasicUserProfile.instance.userId && data.Trim() != sha.Trim()){
						Debug.LogWarning("Invalid session, logging out...");
						BacktoryUser.LogoutInBackground();
						StartCoroutine(Utils.DoAfterCondition(() => {
                            Initializer.Reload();
						}, () => (BacktoryUser.CurrentUser == null)));
					}else{
						Debug.Log("Session data received, valid session");
					}
				}else if(type == "challengeReady"){
					string sender = map["sender"].ToString();
					// Accepted only from the "<server>" sender. Its data is a nested JSON string,
					// and matchName must be a MatchId enum name, otherwise Enum.Parse throws into
					// the catch. Only invitations already cached are notified.
					if(sender == "<server>"){
						Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(map["data"].ToString());
						string matchAddress = data["address"].ToString();
						string matchId = data["matchId"].ToString();
						List<BacktoryMatchParticipant> participants = JsonConvert.DeserializeObject<List<BacktoryMatchParticipant>>(data["participants"].ToString());
	                    string extraMessage = data["extraMessage"].ToString();
	                    string matchRequestId = data["matchRequestId"].ToString();
	                    string matchName = data["matchName"].ToString();
	                    if(invitationCache.ContainsKey(matchRequestId)){
		                    BacktoryMatch bma = new BacktoryMatch(matchAddress, matchId, participants, extraMessage, matchRequestId);
		                    BacktoryNetworkMatch nMatch = new BacktoryNetworkMatch();
		                    nMatch.Init(bma, (MatchId) Enum.Parse(typeof(MatchId), matchName));
		                    invitationCache[matchRequestId]._invokeReadyToStart(nMatch);
						}
					}
				}else if(type == "transaction"){
					// Queues a server-side transaction resolution through the request cache.
					resolveTransactions();
				}
			}catch(Exception e){
				Debug.LogWarning(e + "");
			}
		}

		/// <summary>
		/// Fetches offline messages page by page. A page of 25 or more triggers another fetch, so
		/// onResult fires once at the end, or once with false on the first failure. For example,
		/// pages of 25 then 3 give two fetches and one callback. Only direct messages are
		/// processed.
		/// </summary>
		void getOfflineMessages(Action<bool, BacktoryError> onResult){
			BacktoryChat.OfflineMessages((IBacktoryResponse<IList<AbsChatMessage>> obj) => {
				if(!obj.Successful){
					wrapCallBack<bool, BacktoryError>(onResult, false, BacktoryError.getDefault(obj.Message));
				}else{
					foreach(AbsChatMessage msg in obj.Body){
						if(msg is BacktoryDirectChatMessage){
							onDirectMessage((BacktoryDirectChatMessage) msg);
						}
					}
					if(obj.Body.Count >= 25){
						getOfflineMessages(onResult);
					}else{
						wrapCallBack<bool, BacktoryError>(onResult, true, null);
					}
				}
			});
		}

		/// <summary>
		/// Answers synchronously from the messages BacktoryInboxMessage already holds, without a
		/// server call.
		/// </summary>
		public override void GetInboxMessages (Action<Error, List<InboxMessage>> onResult)
		{
			List<InboxMessage> list = (from x in BacktoryInboxMessage.currentMessages select x.ToGCSInboxMessage()).ToList();
			onResult(null, list);
		}

		/// <summary>
		/// Queues the call on ApiConnector.Instance until the lock is free, then takes the lock and
		/// releases it as soon as the response arrives, before onResult runs. A failed call's
		/// message is parsed as a BacktoryError JSON, falling back to a default error when that
		/// throws. If onResult itself throws, it is called a second time with an
		/// exception-in-callback error.
		/// </summary>
		public static void wrapCloudCode<T> (string method, object args, Action<T, BacktoryError> onResult){
			ApiConnector.Instance.StartCoroutine(Utils.DoAfterCondition(() => {
				cloudCodeLock = true;
				BacktoryCloudcode.RunInBackground<T>(method, args, (IBacktoryResponse<T> obj) => {
					cloudCodeLock = false;
					try {
						if(obj.Successful){
							onResult(obj.Body, null);
						}else{
							try{
								onResult(default(T), JsonConvert.DeserializeObject<BacktoryError>(obj.Message));
							}catch{
								onResult(default(T), BacktoryError.getDefault(obj.Message));
							}
						}
					} catch (Exception e) {
						Debug.LogError("Error in wrapCloudCode, method: " + method + ", " + e);
						onResult(default(T), new BacktoryError(){
							err = "exception-in-callback: " + e,
							en = Localize.Get("Unexpected Error")
						});
					}
				});
			}, () => (!cloudCodeLock)));
		}

		/// <summary>
		/// Runs the callback and logs and swallows any exception, so it doesn't escape into SDK
		/// callbacks or coroutines. The other two overloads do the same.
		/// </summary>
		public static void wrapCallBack<T1, T2> (Action<T1, T2> onResult, T1 arg1, T2 arg2){
			try {
				onResult(arg1, arg2);
			} catch (Exception e) {
				Debug.LogError("Exception in callback, arg1: " + arg1 + ", arg2: " + arg2 + ", exception: " + e);
			}
		}

		public static void wrapCallBack<T> (Action<T> onResult, T arg){
			try {
				onResult(arg);
			} catch (Exception e) {
				Debug.LogError("Exception in callback, arg: " + arg + ", exception: " + e);
			}
		}

		public static void wrapCallBack (Action onResult){
			try {
				onResult();
			} catch (Exception e) {
				Debug.LogError("Exception in callback, exception: " + e);
			}
		}

		string hideIdentity(string text, char? separator = null) {
			string[] parts = separator != null ? text.Split(separator.Value) : new string[]{text};
			string account = parts[0];
			int hideIndex = Mathf.Clamp(account.Length / 2, 0, 4);
			bool hideEnd = hideIndex == 4;
			string result = string.Empty;
			for(int i = 0; i < account.Length; i++){
				result += (i < hideIndex || (hideEnd && i == account.Length - 1)) ? account[i] : '*';
			}
			parts[0] = result;
			return separator != null ? string.Join(separator.Value.ToString(), parts) : result;
		}

		/// <summary>
		/// UUID isn't listed here, although CheckRecovery can still offer it as a fallback.
		/// </summary>
		public override List<RecoveryMethod> GetAvailableRecoveryMethods ()
		{
			List<RecoveryMethod> methods = new List<RecoveryMethod>();
			methods.Add(RecoveryMethod.Email);
			methods.Add(RecoveryMethod.Telegram);
			return methods;
		}

		/// <summary>
		/// Sends the email when given, otherwise the user id, under "username". Email options are
		/// masked and matched only on an exact string match with the supplied email. Telegram is
		/// never marked matched. A profile with no options gets a UUID option marked matched. Each
		/// profile goes into profileMap for the later login calls.
		/// </summary>
		public override void CheckRecovery (string userId, string email, string telegramUsername, Action<Error, List<RecoveryUser>> onResult)
		{
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("username", (email == null) ? userId : email);
			args.Add("uuid", SystemInfo.deviceUniqueIdentifier);
			wrapCloudCode<List<BacktoryUserProfile>>("checkForRecovery", args, (List<BacktoryUserProfile> result, BacktoryError error) => {
				if(error == null){
					List<RecoveryUser> users = new List<RecoveryUser>();
					foreach(BacktoryUserProfile profile in result){
						RecoveryUser user = new RecoveryUser();
						user.userId = profile.userId;
						user.options = new List<RecoveryOption>();
						user.matched = new List<RecoveryMethod>();
						if(profile.uuidMatched){
							user.matched.Add(RecoveryMethod.UUID);
						}
						if(!string.IsNullOrEmpty(profile.email)){
							user.options.Add(new RecoveryOption(){
								method = RecoveryMethod.Email,
								matched = profile.email == email,
								displayData = hideIdentity(profile.email, '@'),
								displayField = "email"
							});
							if(profile.email == email){
								user.matched.Add(RecoveryMethod.Email);
							}
						}
						if(profile.telegramLinked){
							user.options.Add(new RecoveryOption(){
								method = RecoveryMethod.Telegram,
								matched = false,
								displayData = profile.username,
								displayField = "username"
							});
						}
						if(user.options.Count == 0){
							user.options.Add(new RecoveryOption(){
								method = RecoveryMethod.UUID,
								displayData = profile.username,
								displayField = "username",
								matched = true
							});
						}
						users.Add(user);
						Utils.UpdateValue(profileMap, profile.userId, profile);
					}
					onResult(null, users);
				}else{
					onResult(error.ConvertToGCSError(), null);
				}
			});
		}

		/// <summary>
		/// Picks one of four flows in order: UUID (device proof), Telegram, an empty user id
		/// (legacy lookup by referral code and email), and otherwise email.
		/// </summary>
		public override void RequestRecovery (RecoveryMethod method, RecoveryUser user, Action<Error, RecoveryResponse> onResult)
		{
			bool isTelegram = method == RecoveryMethod.Telegram;
			if(method == RecoveryMethod.UUID){
				// key is built character by character from kk and is then hashed together with a
				// fresh random token and the device identifier.
				string kk = "DEVICE_RECOVERY_KEY_PLACEHOLDER";
				string key = string.Empty;
				foreach(int k in kk){
					key += (char) k;
				}
				// A 16-byte random token is base64-encoded. The hash is the base64 SHA-256 of key
				// + token + uuid and is sent along with the token and uuid.
				byte[] bytes = new byte[16];
				System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(bytes);
				string uuid = SystemInfo.deviceUniqueIdentifier;
				string tok = Convert.ToBase64String(bytes);
				byte[] hashed = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key + tok + uuid));
				Dictionary<string, object> args = new Dictionary<string, object>();
				args.Add("token", tok);
				args.Add("uuid", uuid);
				args.Add("userId", user.userId);
				args.Add("hash", Convert.ToBase64String(hashed));
				wrapCloudCode<Dictionary<string, object>>("recoverDevice", args, (Dictionary<string, object> resp, BacktoryError err) => {
					if(err == null){
						// A null user means no account is tied to this device, which is reported
						// as an unknown error. Otherwise the temporary password's expiry is one
						// day from the device clock rather than from CurrentUtc.
						if(resp["user"] != null){
							BasicUserProfile profile = JsonConvert.DeserializeObject<BasicUserProfile>(resp["user"].ToString());
							string tempPass = resp["code"].ToString();
							onResult(null, new RecoveryResponse(){
								tempPass = tempPass,
			                    tempPassExpiration = DateTime.UtcNow.AddDays(1),
			                    userId = profile.userId
							});
						}else{
							onResult(Error.CreateUnknownError(), null);
						}
					}else{
						onResult(err.ConvertToGCSError(), null);
					}
				});
			}else if(isTelegram){
                Dictionary<string, object> args = new Dictionary<string, object>();
                args.Add("userId", user.userId);

                wrapCloudCode<string>("recoverUsingTelegram", args, (string result, BacktoryError error) => {
                    if (error == null) {
                        // No temporary password comes back here. Expiry is 12 hours after the
                        // server-synced CurrentUtc.
                        onResult(null, new RecoveryResponse {
                            tempPassExpiration = CurrentUtc.AddHours(12),
                            userId = user.userId
                        });
                    } else {
                        onResult(error.ConvertToGCSError(), null);
                    }
                });
			}else if(string.IsNullOrEmpty(user.userId)){
				if(!profileMap.ContainsKey(user.userId)){
					onResult(Error.CreateUnknownError(), null);
					return;
				}
				BacktoryUserProfile profile = profileMap[user.userId];
				Dictionary<string, object> args = new Dictionary<string, object>();
				// The stored referral code is sent under the "menchId" key.
				args.Add("menchId", profile.referralCode);
				args.Add("email", profile.email);
				wrapCloudCode<string>("recoverLegacyUser", args, (string result, BacktoryError error) => {
					if(error == null){
						onResult(null, new RecoveryResponse(){
							tempPassExpiration = CurrentUtc.AddHours(12),
							userId = user.userId
						});
					}else{
						onResult(error.ConvertToGCSError(), null);
					}
				});
			}else{
				Dictionary<string, object> args = new Dictionary<string, object>();
				args.Add("userId", user.userId);

				// A "temp" result counts as success directly. Any other successful result falls
				// back to the SDK's forgot-password for the email kept in profileMap, where a 404
				// becomes a not-found error.
				wrapCloudCode<string>("recoverUsingEmail", args, (string result, BacktoryError err) => {
					if(err != null){
						onResult(err.ConvertToGCSError(), null);
					}else if(result == "temp"){
						onResult(null, new RecoveryResponse(){
							tempPassExpiration = CurrentUtc.AddHours(12),
							userId = user.userId
						});
					}else{
						if(!profileMap.ContainsKey(user.userId)){
							onResult(Error.CreateUnknownError(), null);
							return;
						}
						BacktoryUserProfile profile = profileMap[user.userId];
						BacktoryUser.ForgotPasswordInBackground(profile.email, obj => {
							if(obj.Successful){
								onResult(null, new RecoveryResponse(){
									tempPassExpiration = CurrentUtc.AddHours(12),
									userId = user.userId
								});
							} else if(obj.Code == 404){
								var error = new BacktoryError{
									err = "not-found",
									en = "This Username or Email does not exist",
									fa = "این نام کاربری یا ایمیل وجود ندارد"
								};
								onResult(error.ConvertToGCSError(), null);
							} else {
								onResult(BacktoryError.getDefault(obj.Message).ConvertToGCSError(), null);
							}
						});
					}
				});
			}
		}

		/// <summary>
		/// Copies BacktoryUserProfile fields into its IgcProfile, creating one if missing. The
		/// games map is replaced by one verified entry for the current game key, and pendingEmail
		/// and telegramUsername are cleared. It does nothing for other profile types, and callers
		/// save afterwards.
		/// </summary>
		void updateIgcProfile(){
			if(UserProfile.instance is BacktoryUserProfile){
				BacktoryUserProfile profile = UserProfile.instance as BacktoryUserProfile;
				if(profile.igcProfile == null){
					profile.igcProfile = new IgcProfile();
				}
				profile.igcProfile.uuid = SystemInfo.deviceUniqueIdentifier;
				profile.igcProfile.userId = profile.userId;
				profile.igcProfile.createdAt = profile.createdAt;
				profile.igcProfile.email = profile.email;
				profile.igcProfile.games = new Dictionary<string, IgcGame>(){
					{IgcAuthentication.GameKey, new IgcGame(){
							verified = true
						}}
				};
				profile.igcProfile.pendingEmail = null;
				profile.igcProfile.guest = profile.guest;
				profile.igcProfile.telegramLinked = profile.telegramLinked;
				profile.igcProfile.telegramUsername = null;
				profile.igcProfile.updatedAt = CurrentUtc;
			}
		}

		/// <summary>
		/// Turns the user id into a username through profileMap, which CheckRecovery filled.
		/// </summary>
		public override void Login (string userId, string password, Action<Error, bool> onResult)
		{
			if(!profileMap.ContainsKey(userId)){
				onResult(Error.CreateUnknownError(), false);
				return;
			}
			BacktoryUserProfile profile = profileMap[userId];
			loginWithPassword(profile.username, password, onResult);
		}
		
		/// <summary>
		/// Passes the profile's referral code as menchId, so profiles that have one take the legacy
		/// branch of loginWithTempPassword.
		/// </summary>
		public override void LoginWithTempPassword (string userId, string password, Action<Error, bool> onResult)
		{
			if(!profileMap.ContainsKey(userId)){
				onResult(Error.CreateUnknownError(), false);
				return;
			}
			BacktoryUserProfile profile = profileMap[userId];
			loginWithTempPassword(profile.userId, profile.username, profile.referralCode, password, onResult);
		}

		public override bool isLoggedIn => BacktoryUser.CurrentUser != null;

        /// <summary>
        /// Stops realtime and starts the SDK logout, then waits until CurrentUser is null before
        /// calling onResult and then OnLogout.
        /// </summary>
        public override void Logout (Action onResult)
		{
			base.Logout(onResult);
			stopRealtimeService();
			BacktoryUser.LogoutInBackground();
			StartCoroutine(Utils.DoAfterCondition(() => {
				if (onResult != null)
					onResult();
				if (OnLogout != null)
					OnLogout();
			}, () => BacktoryUser.CurrentUser == null));
		}

		/// <summary>
		/// Non-empty menchId marks a legacy user, whose returned password is stored in a
		/// LegacyUserProfile and reported as success without an SDK login. Other users get the
		/// result back as a real password, which is passed to loginWithPassword.
		/// </summary>
		void loginWithTempPassword (string userId, string username, string menchId, string tempPassword, Action<Error, bool> onResult){
			Dictionary<string, object> args = new Dictionary<string, object>();
			bool legacyUser = !string.IsNullOrEmpty(menchId);
			args.Add("tempPassword", tempPassword);
			if(!string.IsNullOrEmpty(userId)){
				args.Add("userId", userId);
			}
			if(!string.IsNullOrEmpty(username)){
				args.Add("username", username);
			}
			if(!string.IsNullOrEmpty(menchId)){
				args.Add("menchId", menchId);
			}
			BacktoryApiConnector.wrapCloudCode<string>("loginWithTempPass", args, (string result, BacktoryError err) => {
				if(err == null){
					if(legacyUser){
						LegacyUserProfile profile = new LegacyUserProfile{
							menchId = menchId,
							name = username,
							password = result
						};
						profile.Save();
						
						onResult(null, true);
					}else{
						loginWithPassword(username, result, onResult);
					}
				}else {
					onResult(err.ConvertToGCSError(), false);		
				}
			});
		}

		/// <summary>
		/// When a user is already logged in, doLogin becomes Logout's callback, so the new login
		/// starts only after CurrentUser is null. Success starts realtime services, and a 401 maps
		/// to an invalid-credentials error.
		/// </summary>
		void loginWithPassword (string username, string password, Action<Error, bool> onResult){
			Action doLogin = () => {
				BacktoryUser.LoginInBackground(username, password, resp => {
					if(resp.Successful){
						onResult(null, true);
						AnalyticsHandler.AccountRecovery();
						startRealtimeService();
					}else{
						BacktoryError err = null;
						if(resp.Code == 401){
							err = new BacktoryError{
								err = "invalid-credentials",
								en = "Invalid Username or Password",
								fa = "نام کاربری یا رمز اشتباه است"
							};
						}else{
							err = BacktoryError.getDefault(resp.Message);
						}
						onResult(err.ConvertToGCSError(), false);
					}
				});
			};
			if (isLoggedIn) {
				Logout(doLogin);
			}else {
				doLogin();
			}
		}
		
		/// <summary>
		/// Creates a new guest account through the SDK.
		/// </summary>
		void signUpNew (Action<Error, bool> onResult)
		{
			BacktoryUser.LoginAsGuestInBackground(obj => {
				if(obj.Successful){
					onResult(null, true);
				}else{
					onResult(BacktoryError.getDefault(obj.Message).ConvertToGCSError(), false);
				}
			});
		}

		/// <summary>
		/// First asks recoverDevice, without a user id, whether an account is tied to this device.
		/// A null user creates a new guest. Otherwise it logs in with the returned temporary
		/// password, using the referral code (legacy path) when the profile has no userId.
		/// </summary>
		public override void SignUp (Action<Error, bool> onResult)
		{
			string kk = "DEVICE_RECOVERY_KEY_PLACEHOLDER";
			string key = string.Empty;
			foreach(int k in kk){
				key += (char) k;
			}
			byte[] bytes = new byte[16];
			System.Security.Cryptography.RandomNumberGenerator.Create().GetBytes(bytes);
			string uuid = SystemInfo.deviceUniqueIdentifier;
			string tok = Convert.ToBase64String(bytes);
			byte[] hashed = System.Security.Cryptography.SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(key + tok + uuid));
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("token", tok);
			args.Add("uuid", uuid);
			args.Add("hash", Convert.ToBase64String(hashed));
			wrapCloudCode<Dictionary<string, object>>("recoverDevice", args, (Dictionary<string, object> resp, BacktoryError err) => {
				if(err == null){
					if(resp["user"] == null){
						signUpNew(onResult);
					}else{
						BasicUserProfile profile = JsonConvert.DeserializeObject<BasicUserProfile>(resp["user"].ToString());
						string tempPass = resp["code"].ToString();
						string userId = null;
						string referralCode = null;
						string username = profile.username;
						if(string.IsNullOrEmpty(profile.userId)){
							referralCode = profile.referralCode;
						}else{
							userId = profile.userId;
						}
						loginWithTempPassword(userId, username, referralCode, tempPass, onResult);
					}
				}else{
					onResult(err.ConvertToGCSError(), false);
				}
			});
		}

		/// <summary>
		/// Gets a link token, opens the bot link carrying the user id and token, and checks the
		/// link after the app resumes. onResult reports true even when the check says the account
		/// is not linked; telegramLinked then stores that.
		/// </summary>
		public override void LinkTelegram (Action<Error, bool> onResult)
		{
			wrapCloudCode<string>("getTelegramToken", new Dictionary<string, object>(), (string resp, BacktoryError err) => {
				if(err == null){
					string botName = "mencherz_bot";
					string url = "https://t.me/" + botName + "?start=l_" + UserProfile.instance.userId + "_" + resp;
					Debug.Log("openning " + url);
					Application.OpenURL(url);
					DoAfterUnpause(() => {
						wrapCloudCode<string>("checkTelegramLinked", new Dictionary<string, object>(), (string resp2, BacktoryError err2) => {
							if(err2 == null){
								if(UserProfile.instance is BacktoryUserProfile){
									BacktoryUserProfile profile = UserProfile.instance as BacktoryUserProfile;
									profile.telegramLinked = resp2 == "true";
									updateIgcProfile();
									profile.Save();
								}
								onResult(null, true);
							}else{
								onResult(err2.ConvertToGCSError(), false);
							}
						});
					});
				}else{
					onResult(err.ConvertToGCSError(), false);
				}
			});
		}
		
		/// <summary>
		/// Always false, so callers don't ask for email verification; VerifyEmail matches by
		/// succeeding at once.
		/// </summary>
		public override bool IsEmailVerificationRequired ()
		{
			return false;
		}

		/// <summary>
		/// Null becomes an empty string and the address is lowercased before validation. After
		/// editEmail returns "true", the local profile is updated and saved, then the SDK user, and
		/// onResult(null, null) waits for the SDK update.
		/// </summary>
		public override void EditEmail (string email, Action<Error, LinkEmailResponse> onResult)
		{
			if(email == null){
				email = string.Empty;
			}
			email = email.ToLower();
			if(!IsEmailValid(email)){
				BacktoryError err = new BacktoryError(){
					err = "invalid-email",
					en = "Invalid email",
					fa = "ایمیل وارد شده نامعتبر است"
				};
				onResult(err.ConvertToGCSError(), null);
				return;
			}
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("email", email);
			wrapCloudCode<string>("editEmail", args, (string result, BacktoryError error) => {
				if(error == null){
					if(result == "true"){
						BacktoryUser user = BacktoryUser.CurrentUser;
						if(UserProfile.instance is BacktoryUserProfile){
							BacktoryUserProfile profile = UserProfile.instance as BacktoryUserProfile;
							profile.email = email;
							updateIgcProfile();
							profile.Save();
 						}
						user.Email = email;
						user.UpdateUserInBackground((resp) => {
							if(resp.Successful){
								onResult(null, null);
							}else{
								onResult(BacktoryError.getDefault(resp.Message).ConvertToGCSError(), null);
							}
						});
					}else{
						onResult(BacktoryError.getDefault("Edit email was not successful").ConvertToGCSError(), null);
					}
				}else{
					onResult(error.ConvertToGCSError(), null);
				}
			});
		}

		public override void VerifyEmail (string verificationToken, Action<Error, bool> onResult)
		{
			onResult(null, true);
		}

		/// <summary>
		/// Checks the word filter locally first. A "true" result renames the current account,
		/// clears guest and reports 1. Any other result is used as the password of an existing
		/// account with that username; the app logs into it and reports 0.
		/// </summary>
		public override void EditUsername (string newUsername, Action<Error, int> onResult)
		{
			if(WordChecker.CheckWord(newUsername) != WordChecker.Restriction.OK){
				BacktoryError err = new BacktoryError(){
					err = "invalid-username",
					en = "You cannot use this name as username",
					fa = "نمیتوانید از این نام استفاده کنید"
				};
				onResult(err.ConvertToGCSError(), 0);
				return;				
			}
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("username", newUsername);
			wrapCloudCode<string>("editUsername", args, (string result, BacktoryError error) => {
				if(error == null){
					if(result == "true"){
						BacktoryUser user = BacktoryUser.CurrentUser;
						UserProfile.instance.username = newUsername;
						UserProfile.instance.guest = false;
						UserProfile.instance.Save();
						user.Username = UserProfile.instance.username;
						user.UpdateUserInBackground((resp) => {
							if(resp.Successful){
								onResult(null, 1);
							}else{
								onResult(BacktoryError.getDefault(resp.Message).ConvertToGCSError(), 0);
							}
						});
					}else{
						BacktoryUser.LoginInBackground(newUsername, result, (resp) => {
							wrapCallBack(() => {
								if(resp.Successful){
									UserProfile.instance.username = BacktoryUser.CurrentUser.Username;
									UserProfile.instance.guest = BacktoryUser.CurrentUser.Guest;
									UserProfile.instance.Save();
									onResult(null, 0);
								}else{
									onResult(BacktoryError.getDefault(resp.Message).ConvertToGCSError(), 0);
								}
							});
						});						
					}
				}else{
					onResult(error.ConvertToGCSError(), 0);
				}
			});
		}

		/// <summary>
		/// Uppercases the code. On "true" the catalog's referral prize is added to the local coins
		/// and the profile is marked as having used a referral.
		/// </summary>
		public override void UseReferralCode (string referralCode, Action<Error, bool> onResult)
		{
			base.UseReferralCode(referralCode, onResult);
			referralCode = referralCode.ToUpper();
			var args = new Dictionary<string, object>();
			args.Add("referralCode", referralCode);
			wrapCloudCode<string>("useReferralCode", args, (string result, BacktoryError error) => {
				if(error == null){
					if(result == "true"){
						UserProfile.instance.coins += Catalog.instance.referralPrize;
						UserProfile.instance.usedReferral = true;
						UserProfile.instance.Save();
						onResult(null, true);
						AnalyticsHandler.EditProfile(true);
					}else{
						onResult(BacktoryError.getDefault("Unknown error").ConvertToGCSError(), false);
					}
				}else{
					onResult(error.ConvertToGCSError(), false);
				}
			});
		}

		/// <summary>
		/// "since" is the newest notice time stored so far, sent with device, version, platform,
		/// catalog version, segment and language details.
		/// </summary>
		public override void GetInitData (Action<Error, List<Notice>> onResult)
		{
			base.GetInitData(onResult);
			DateTime since = Config.GetPref<DateTime>("Backtory.NoticeSince");
			var args = new Dictionary<string, object>();
			args.Add("uuid", SystemInfo.deviceUniqueIdentifier);
			args.Add("version", Application.version);
			args.Add("platform", Platform);
			args.Add("catalogVersion", Catalog.instance.version);
			args.Add("since", since);
			args.Add("segment", RemoteSettings.GetString("segment", "X"));
			args.Add("language", $"{Localize.CurrentLanguage}");
			wrapCloudCode<BacktoryInitData>("getInitData", args, (BacktoryInitData result, BacktoryError err) => {
				if(err != null){
					// An error missing either localized text is rebuilt as a default error from
					// its code.
					if(string.IsNullOrEmpty(err.fa) || string.IsNullOrEmpty(err.en)){
						err = BacktoryError.getDefault(err.err);
					}
					// The server doesn't know this user, so the local session is logged out.
					if(err.err == "user-not-found"){
						BacktoryUser.LogoutInBackground();
					}
					onResult(err.ConvertToGCSError(), new List<Notice>());
				}else{
					// A missing language defaults to Persian before being applied.
					if(result.language == null){
						result.language = Localize.Language.Persian;
					}
					Localize.CurrentLanguage = (Localize.Language) result.language;
					FriendsLimit = result.friendsLimit;
					// Realtime services are started on every successful init.
					startRealtimeService();
					if(result.notices == null){
						result.notices = new List<BacktoryNotice>();
					}
					if(result.catalog != null){
						Catalog.instance = result.catalog;
					}
					// Every notice newer than the fixed since value overwrites the pref, so the
					// pref ends as the last such notice in list order.
					foreach(BacktoryNotice notice in result.notices){
						if(notice.createdAt > since){
							Config.SetPref("Backtory.NoticeSince", notice.createdAt);
						}
					}
					BacktoryUserProfile profile = result.profile;
					profile.username = BacktoryUser.CurrentUser.Username;
					profile.userId = BacktoryUser.CurrentUser.UserId;
					profile.guest = BacktoryUser.CurrentUser.Guest;
					profile.email = BacktoryUser.CurrentUser.Email;
					if(profile.guest){
						// Parses the referral code from its fourth character as hex. For example
						// "ABC1A" gives "1A" = 26, so the name is "guest26".
						int suffix = int.Parse(profile.referralCode.Substring(3), NumberStyles.HexNumber);
						result.profile.displayName = "guest" + suffix;
					}else{
						result.profile.displayName = profile.username;
					}
					// Pro means at least three finished games: 2 wins and 1 loss qualifies. The
					// pro prize is Ready until the BecomePro free package is used, and Claimed
					// after.
					profile.isPro = (profile.wins + profile.loses) >= 3;
					if(!profile.isPro){
						profile.proPrizeState = ProPrizeState.NotReady;
					}else{
						if(!profile.IsFreePackageUsed(Catalog.FreePackage.BecomePro)){
							profile.proPrizeState = ProPrizeState.Ready;
						}else{
							profile.proPrizeState = ProPrizeState.Claimed;
						}
					}
					result.profile.Save();
					updateIgcProfile();
					UserProfile.instance.Save();
					// Server time replaces the local clock estimate before any notice timestamps
					// are built from CurrentUtc.
					CurrentUtc = result.serverTime;

					// Unblocks processCachedRequests and the deferred offline-message fetch.
					gotInitData = true;
					List<Notice> notices = new List<Notice>();
					foreach(BacktoryNotice notice in result.notices){
						notices.Add(notice.ConvertToGCSNotice());
					}
					// Banned accounts get an extra local notice at the end of the list.
					if(profile.banned){
						notices.Add(new Notice{
							createdAt = CurrentUtc,
							body = Localize.Get("This account is banned, please contact support@privelix.com"),
							buttons = new List<RemoteButton>()
						});
					}
					onResult(null, notices);
					// Falls back to two default ad providers when the catalog lists none, before
					// the ad wrapper is initialized.
					if(Catalog.instance.videoAdProviders == null){
						Catalog.instance.videoAdProviders = new List<VideoAdProvider>(){
							VideoAdProvider.UnityAds, VideoAdProvider.Tapsell
						};
					}
					VideoAdWrapper.Init();
				}
			});
		}
		
		/// <summary>
		/// Saves the step locally and queues the server update so it survives restarts and offline
		/// use.
		/// </summary>
		public override void UpdateTutorialStep ()
		{
			UserProfile.instance.Save();
			string method = "setTutorialStep";
			var args = new Dictionary<string, object>();
			args.Add("step", UserProfile.instance.tutorialStep);
			cacheRequest(method, args);
		}

		/// <summary>
		/// Cancels any matchmaking without waiting for the result, then stops realtime if
		/// connected, logging any exception.
		/// </summary>
		protected override void OnDestroy(){
			if(currentMatchMaking != null){
				CancelMatchMaking((err, success) => {
				});
			}
			try{
				if(BacktoryClient.IsRealtimeServiceConnected()){
					BacktoryClient.StopRealtimeService();
				}
			}catch(Exception exc){
				Debug.LogWarning(exc);
			}
		}

		/// <summary>
		/// An empty id list returns an empty result at once, without a cloud call.
		/// </summary>
		public void GetProfiles(List<string> userIds, Action<List<BasicUserProfile>, BacktoryError> onResult){
			if(userIds.Count == 0){
				wrapCallBack(onResult, new List<BasicUserProfile>(), null);
			}else{
				Dictionary<string, object> args = new Dictionary<string, object>();
				args.Add("userIds", userIds);
				wrapCloudCode("getProfiles", args, onResult);
			}
		}

		public override void SearchUsers (string keyword, int page, int pageSize, Action<Error, List<BasicUserProfile>> onResult)
		{
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("keyword", keyword);
			args.Add("page", page);
			args.Add("pageSize", pageSize);
			wrapCloudCode<List<BasicUserProfile>>("searchUsers", args, (List<BasicUserProfile> res, BacktoryError err) => {
				onResult(err.ConvertToGCSError(), res);
			});
		}

		/// <summary>
		/// Reports success at once without fetching; friends are read from the local profile.
		/// </summary>
		public override void GetFriends (Action<Error, bool> onResult)
		{
			onResult(null, true);
		}

		/// <summary>
		/// An existing friend is reported as success without a server call. A friend is added
		/// locally only when the server answers "true".
		/// </summary>
		public override void AddFriend (BasicUserProfile user, Action<Error, bool> onResult)
		{
			base.AddFriend(user, onResult);
			if(!UserProfile.instance.IsFriendsWith(user.userId)){
				Dictionary<string, object> args = new Dictionary<string, object>();
				args.Add("friendUserId", user.userId);
				wrapCloudCode<string>("addFriend", args, (string result, BacktoryError err) => {
					if(err == null){
						if(result == "true"){
							UserProfile.instance.friends.Add(user);
							UserProfile.instance.Save();
						}
						onResult(null, result == "true");
					}else{
						onResult(err.ConvertToGCSError(), false);
					}
				});
			}else{
				wrapCallBack<Error, bool>(onResult, null, true);
			}
		}

		/// <summary>
		/// Friendship is checked again in the callback, since the local list may have changed while
		/// waiting.
		/// </summary>
		public override void RemoveFriend (string userId, Action<Error, bool> onResult)
		{
			base.RemoveFriend(userId, onResult);
			if(UserProfile.instance.IsFriendsWith(userId)){
				Dictionary<string, object> args = new Dictionary<string, object>();
				args.Add("friendUserId", userId);
				wrapCloudCode<string>("removeFriend", args, (string result, BacktoryError err) => {
					if(err == null){
						if(result == "true" && UserProfile.instance.IsFriendsWith(userId)){
							BasicUserProfile remProfile = null;
							foreach(BasicUserProfile profile in UserProfile.instance.friends){
								if(profile.userId == userId){
									remProfile = profile;
									break;
								}
							}
							UserProfile.instance.friends.Remove(remProfile);
							UserProfile.instance.Save();
						}
						onResult(null, result == "true");
					}else{
						onResult(err.ConvertToGCSError(), false);
					}
				});
			}else{
				wrapCallBack<Error, bool>(onResult, null, true);
			}
		}

		/// <summary>
		/// Clears the map first. The friend list is copied so positions stay fixed: stat[i] belongs
		/// to profiles[i]. For example, friends [a, b] and a response [true, false] mean a is
		/// online and b is not.
		/// </summary>
		protected override void refreshFriendsOnlineStatus (Dictionary<string, bool> onlineStats, Action<Error> onResult)
		{
			onlineStats.Clear();
			List<BasicUserProfile> profiles = new List<BasicUserProfile>(UserProfile.instance.friends);
			List<string> userIds = new List<string>();
			foreach(BasicUserProfile prof in profiles){
				userIds.Add(prof.userId);
			}
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("userIds", userIds);
			wrapCloudCode<List<bool>>("checkOnline", args, (List<bool> stat, BacktoryError err) => {
				if(err != null){
					onResult(err.ConvertToGCSError());
				}else{
					for(int i=0; i<profiles.Count; i++){
						Utils.UpdateValue(onlineStats, profiles[i].userId, stat[i]);
					}
					onResult(null);
				}
			});
		}

		/// <summary>
		/// endTime starts at CurrentUtc, so the countdown reads 0 until the request is accepted,
		/// and then becomes now + preMatchSeconds. matchResultArrived lets only the first found or
		/// not-found event count.
		/// </summary>
		public override void RequestMatch (MatchId matchId, Action<Error, NetworkMatch> onResult, Action<int, List <GamePlayUserProfile>> onUpdate){
			DateTime endTime = CurrentUtc;
			bool matchResultArrived = false;
			if(BacktoryClient.IsRealtimeServiceConnected()){
				currentMatchMaking = new BacktoryMatchMaking(matchId + "", (int) matchId);
				currentMatchMaking.OnMatchFound = (bma) => {
					if(matchResultArrived){
						return;
					}
					matchResultArrived = true;
					currentMatchMaking = null;
					onMatchMakingError = null;
					BacktoryNetworkMatch nMatch = new BacktoryNetworkMatch();
					nMatch.Init(bma, matchId);
					wrapCallBack<Error, NetworkMatch>(onResult, null, nMatch);
					AnalyticsHandler.MatchmakingEnded(AnalyticsHandler.MatchmakingResult.found);
				};
				currentMatchMaking.OnMatchNotFound = (obj) => {
					if(matchResultArrived){
						return;
					}
					matchResultArrived = true;
					currentMatchMaking = null;
					onMatchMakingError = null;
					wrapCallBack<Error, NetworkMatch>(onResult, Error.CreateLocalError(Localize.Get("No match found")), null);
					AnalyticsHandler.MatchmakingEnded(AnalyticsHandler.MatchmakingResult.not_found);
				};
				currentMatchMaking.OnMatchmakingUpdate = (obj) => {
					if(matchResultArrived){
						return;
					}
					List<GamePlayUserProfile> newProfs = null;
					try{
						// ExtraMessage holds the current lobby profiles, and the current user's
						// entry is marked local. If parsing fails, the error is logged and null is
						// passed.
						newProfs = JsonConvert.DeserializeObject<List<GamePlayUserProfile>>(obj.ExtraMessage);
						foreach(GamePlayUserProfile user in newProfs){
							if(user.isCurrentProfile()){
								user.local = true;
								break;
							}
						}
					}catch(Exception e){
						Debug.LogError(e);
					}
					// Remaining seconds are endTime minus CurrentUtc: with preMatchSeconds 30, an
					// update 12 seconds after acceptance reports 18.
					wrapCallBack<int, List<GamePlayUserProfile>>(onUpdate, (int) (endTime - CurrentUtc).TotalSeconds, newProfs);
				};
				currentMatchMaking.Request(UserProfile.instance.username, (IBacktoryResponse obj) => {
					if(!obj.Successful){
						wrapCallBack<Error, NetworkMatch>(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), null);
					}else{
						endTime = CurrentUtc.AddSeconds(Catalog.Match.GetById(matchId).preMatchSeconds);
					}
				});
				onMatchMakingError = (BacktoryError bErr) => {
					wrapCallBack<Error, NetworkMatch>(onResult, bErr.ConvertToGCSError(), null);
				};
			}else{
				// Without a realtime connection the caller gets an error at once, and the service
				// is started for a later attempt.
				Debug.LogWarning("Realtime service is not started yet");
				wrapCallBack(onResult, BacktoryError.getDefault("realtime service is not started yet").ConvertToGCSError(), null);
				startRealtimeService();
			}
		}

		public override void JoinMatch (NetworkMatch nmatch, Action<Error, bool> onResult)
		{
			BacktoryNetworkMatch bmatch = nmatch as BacktoryNetworkMatch;
			// Expects a BacktoryNetworkMatch and lets it connect and report through onResult.
			bmatch.Connect(onResult);	
		}

		/// <summary>
		/// With no active search this reports success at once. Matchmaking state is cleared only
		/// when the server confirms the cancel.
		/// </summary>
		public override void CancelMatchMaking (Action<Error, bool> onResult)
		{
			if(currentMatchMaking == null){
				wrapCallBack(onResult, null, true);
				return;
			}
			currentMatchMaking.Cancel((obj) => {
				if(obj.Successful){
					currentMatchMaking = null;
					onMatchMakingError = null;
					wrapCallBack(onResult, null, true);
					AnalyticsHandler.MatchmakingEnded(AnalyticsHandler.MatchmakingResult.cancelled);
				}else{
					wrapCallBack(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), false);
				}
			});
		}

		public override void RequestFriendlyMatch (List<GamePlayUserProfile> users, Action<Error, MatchInvitation> onResult)
		{
			// Invitations the current user sent earlier are cancelled without waiting for the
			// result.
			foreach(BacktoryMatchInvitation invitation in invitationCache.Values){
				if(invitation.sender.isCurrentProfile()){
					invitation.Cancel((e, r) => {
						if(e != null){
							Debug.LogWarning("Error in cancelling previous invitations: " + e);
						}
					});
				}
			}
			// The current user comes first, then the invitees, and the list length is the
			// challenge size. meta is that list as JSON, and message is the serialized start
			// deadline CurrentUtc + preMatchSeconds.
			int preMatchSeconds = Catalog.Match.GetById(MatchId.friendly).preMatchSeconds;
			List<GamePlayUserProfile> profiles = new List<GamePlayUserProfile>();
			profiles.Add(UserProfile.instance.GetGamePlayClone());
			List<string> userIds = new List<string>();
			foreach(GamePlayUserProfile user in users){
				userIds.Add(user.userId);
				profiles.Add(user);
			}
			string meta = JsonConvert.SerializeObject(profiles);
			string message = JsonConvert.SerializeObject(CurrentUtc.AddSeconds(preMatchSeconds));
			BacktoryChallenge.CreateNew(userIds, profiles.Count, preMatchSeconds, (IBacktoryResponse<BacktoryChallenge> obj) => {
				wrapCallBack(() => {
					if(obj.Successful){
						obj.Body.ChallengerMetaData = meta;
						MatchInvitation inv = new BacktoryMatchInvitation();
						inv.Init(obj.Body, message);
						// The invitation is cached and returned before challengeFriends runs. That
						// call's outcome is only logged.
						Utils.UpdateValue(invitationCache, inv.invitationId, inv);
						wrapCallBack<Error, MatchInvitation>(onResult, null, inv);
						string method = "challengeFriends";
						Dictionary<string, object> args = new Dictionary<string, object>();
						args.Add("friendIds", userIds);
						wrapCloudCode<string>(method, args, (string resp, BacktoryError err) => {
							if(err != null){
								Debug.LogWarning(err.err);
							}else if(resp == "true"){
								Debug.Log("informed users");
							}
						});
					}else{
						wrapCallBack<Error, MatchInvitation>(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), null);
					}
				});
			}, MatchId.friendly + "", meta, message);
		}

		/// <summary>
		/// Syncs the cache with the server's active challenges. New ones are added, and existing
		/// entries keep the same object so their listeners survive. Cached ids the server no longer
		/// lists are removed. The result leaves out invitations the current user sent.
		/// </summary>
		public override void GetInvitations (Action<Error, List<MatchInvitation>> onResult)
		{
			BacktoryChallenge.ActiveChallenges((IBacktoryResponse<IList<BacktoryChallenge>> resp) => {
				wrapCallBack(() => {
					if(resp.Successful){
						List<MatchInvitation> result = new List<MatchInvitation>();
						List<string> currentIds = new List<string>();
						foreach(BacktoryChallenge challenge in resp.Body){
							bool invalid = false;
							if(!invitationCache.ContainsKey(challenge.ChallengeId)){
								MatchInvitation inv = new BacktoryMatchInvitation();
								inv.Init(challenge);
								invitationCache.Add(challenge.ChallengeId, (BacktoryMatchInvitation) inv);
								if(!inv.sender.isCurrentProfile() && !invalid){
									result.Add(inv);
								}
							}else{
								BacktoryMatchInvitation inv = invitationCache[challenge.ChallengeId];
								if(!inv.sender.isCurrentProfile() && !invalid){
									result.Add(inv);
								}
							}
							currentIds.Add(challenge.ChallengeId);
						}
						// Stale ids are collected first and removed afterwards, because the
						// dictionary can't be changed while its keys are being enumerated.
						List<string> allRemainingIds = new List<string>();
						foreach(string key in invitationCache.Keys){
							if(!currentIds.Contains(key)){
								allRemainingIds.Add(key);
							}
						}
						foreach(string remId in allRemainingIds){
							invitationCache.Remove(remId);
						}
						wrapCallBack<Error, List<MatchInvitation>>(onResult, null, result);
					}else{
						wrapCallBack<Error, List<MatchInvitation>>(onResult, BacktoryError.getDefault(resp.Message).ConvertToGCSError(), null);
					}
				});
			});
		}

		public bool IsCachedInvitation (string challengeId){
			return invitationCache.ContainsKey(challengeId);
		}

		/// <summary>
		/// On a cache miss, a full GetInvitations refresh runs before the second lookup. If the id
		/// is still missing, the result is an invitation-not-found error.
		/// </summary>
		void getCachedInvitation (string challengeId, Action<BacktoryMatchInvitation, BacktoryError> onResult){
			if(invitationCache.ContainsKey(challengeId)){
				onResult(invitationCache[challengeId], null);
			}else{
				GetInvitations((e, l) => {
					if(e != null){
						onResult(null, BacktoryError.fromGCSError(e));
					}else{
						if(invitationCache.ContainsKey(challengeId)){
							onResult(invitationCache[challengeId], null);
						}else{
							onResult(null, BacktoryError.getDefault("invitation-not-found"));
						}
					}
				});
			}
		}

		/// <summary>
		/// Removes the invitation's listeners before dropping it, so a removed invitation no longer
		/// fires its events.
		/// </summary>
		public void RemoveInvitationCache (string challengeId){
            if (invitationCache.ContainsKey(challengeId)) {
                invitationCache[challengeId].RemoveAllListeners();
                invitationCache.Remove(challengeId);
			}
		}

		/// <summary>
		/// Fetches a language-specific JSON file. The millisecond timestamp query makes each URL
		/// unique so an older cached copy isn't served. On error onResult runs first, then
		/// ForcedServerMessage is cleared.
		/// </summary>
		public override void CheckForcedServerMessage (Action<Error> onResult)
		{
			string lang = Localize.CurrentLanguage.ToString().ToLowerInvariant();
			string url = "https://storage.backtory.com/mencherz/public/server-message." + lang + ".json?" + Utils.ToTimeStampMilliseconds(DateTime.UtcNow);
			GCS.Common.Utils.SendAsyncRequest<string>("GET", url, null, (err,  notice) => {
				if(err != null){
					onResult(err);
					ForcedServerMessage = null;
					return;
				}
				ForcedServerMessage = notice;
				onResult(null);
			});
		}

		public override void GetNews(Action<Error, List<News>> onResult){
			var lastReadDate = Config.GetPref<DateTime>("Backtory.News.LastRead");
			BacktoryQuery news = new BacktoryQuery("News");
			// The timestamp is written with a literal "UTC" suffix and compared against
			// "expiration", so only unexpired news remains. Results are filtered by the user's
			// segment and sorted newest first.
			string now = CurrentUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + "UTC";
			news = news.WhereGreaterThanOrEqualTo("expiration", now);
			news = news.OrderByDescending("createdAt");
			news = news.WhereEqualTo("segments", UserProfile.instance.segment);
			news.FindInBackground(resp => {
				wrapCallBack(() => {
					if(resp.Successful){
						List<News> result = new List<News>();
						foreach(var news1 in resp.Body){
							var keys = new Dictionary<string, object>();
							foreach(string key in news1.Keys){
								object val = news1.Get<object>(key);
								Utils.UpdateValue(keys, key, val);
							}
							// Each record's fields are copied into a dictionary, and the "UTC"
							// suffix on createdAt and expiration becomes "Z". The record is then
							// round-tripped through JSON into BacktoryNews.
							Utils.UpdateValue(keys, "createdAt", news1.CreatedAt.Replace("UTC", "Z"));
							if(keys.ContainsKey("expiration")){
								keys["expiration"] = keys["expiration"].ToString().Replace("UTC", "Z");
							}
							BacktoryNews obj = JsonConvert.DeserializeObject<BacktoryNews>(JsonConvert.SerializeObject(keys));
							// An item counts as read when it was created no later than the stored
							// last-read time.
							obj.isRead = lastReadDate >= obj.createdAt;
							result.Add(obj.ConvertToGCSNews());
						}
						onResult(null, result);
					}else{
						onResult(BacktoryError.getDefault(resp.Message).ConvertToGCSError(), null);
					}
				});
			});
		}

		public override void SetNewsRead(DateTime last){
			Config.SetPref("Backtory.News.LastRead", last);
		}

		/// <summary>
		/// Skipped when logged out. The server time may arrive as bare text, so it is wrapped in
		/// quotes to form a JSON string that deserializes to DateTime.
		/// </summary>
		protected override void updateUtc ()
		{
			if(isLoggedIn){
				wrapCloudCode<string>("getServerTime", new Dictionary<string, object>(), (string res, BacktoryError err) => {
					if(err == null){
						if(!res.StartsWith("\"") || !res.EndsWith("\"")){
							res = "\"" + res + "\"";
						}
						CurrentUtc = JsonConvert.DeserializeObject<DateTime>(res);
					}else{
						Debug.LogWarning(err.err);
					}
				});
			}
		}

		/// <summary>
		/// Purchase, then server verification with the token and market added to the purchase
		/// metadata, then consume. Coins are credited locally only after that, as amount + extra:
		/// 100 + 20 credits 120. Only a "true" verification consumes the purchase.
		/// </summary>
		public override void BuyCoinPackage (string sku, Action<Error, int?> onResult)
		{
			Debug.Log("starting purchase");
			IAPHandler.Instance.PurchaseItem(sku, new JObject(){
				{"userId", UserProfile.instance.userId}
			}, (iapErr, iapPurchase) => {
				if(iapErr != null){
					onResult(Error.CreateLocalError(iapErr + ""), null);
				}else{
					iapPurchase.meta["token"] = iapPurchase.token;
					iapPurchase.meta["market"] = iapPurchase.market;
					wrapCloudCode<string>("buyCoinPackage", iapPurchase.meta, (verifySuccess, verifyError) => {
						Debug.Log("verification result: " + verifySuccess);
						if(verifySuccess == "true"){
							Debug.Log("consuming purchase");
							IAPHandler.Instance.ConsumeItem(sku, iapPurchase, consumeErr => {
								if(consumeErr != null){
									onResult(Error.CreateLocalError(consumeErr + ""), null);
								}else{
									Catalog.CoinPackage pack = Catalog.instance.coinPackages[sku];
									int amount = pack.amount + pack.extra;
									UserProfile.instance.coins += amount;
									UserProfile.instance.Save();
									onResult(null, amount);
								}
							});
						}else{
							onResult((verifyError ?? new BacktoryError{
								en = "Verification error",
								fa = "خطا در تایید خرید",
								err = "not-verified"
							}).ConvertToGCSError(), null);
						}
					});
				}
			});
		}

		/// <summary>
		/// Verification returns the wheel result as an integer string. A verification error reports
		/// -1, and purchase or consume failures report 0.
		/// </summary>
		public override void BuyPremiumWheelOfFortune (Action<Error, int> onResult)
		{
			var sku = Catalog.instance.premiumWheelOfFortune.sku;
			Debug.Log("starting purchase");
			IAPHandler.Instance.PurchaseItem(sku, new JObject(){
				{"userId", UserProfile.instance.userId}
			}, (iapErr, iapPurchase) => {
				if(iapErr != null){
					onResult(Error.CreateLocalError(iapErr + ""), 0);
					return;
				}
				Debug.Log("verifying purchase");
				iapPurchase.meta["token"] = iapPurchase.token;
				iapPurchase.meta["market"] = iapPurchase.market;
				wrapCloudCode<string>("usePremiumWOF", iapPurchase.meta, (verifyResult, verifyError) => {
					if(verifyError == null){
						Debug.Log("consuming purchase");
						IAPHandler.Instance.ConsumeItem(sku, iapPurchase, consumeErr => {
							if(consumeErr != null){
								onResult(Error.CreateLocalError(consumeErr + ""), 0);
							}else{
								onResult(null, int.Parse(verifyResult));
							}
						});
					}else{
						onResult(verifyError.ConvertToGCSError(), -1);
					}
				});
			});
		}

		/// <summary>
		/// The server returns the credited amount as a string, which is parsed and added to the
		/// local coins.
		/// </summary>
		public override void UseGiftCode (string code, Action<Error, int?> onResult)
		{
			Dictionary<string, object> args = new Dictionary<string, object>();
			args.Add("code", code);
			wrapCloudCode<string>("useGiftCode", args, (amount, error) => {
				if(error == null){
					int intAmount = int.Parse(amount);
					UserProfile.instance.coins += intAmount;
					UserProfile.instance.Save();
					AnalyticsHandler.EarnedCoins(intAmount, AnalyticsHandler.CoinEarnChannel.gift_code);
					onResult(null, intAmount);
				}else{
					onResult(error.ConvertToGCSError(), 0);
				}
			});
		}

		/// <summary>
		/// Within the video allowance, the prize is credited locally and the claim queued; if the
		/// server later answers "false", processCachedRequests takes the prize back. Past the
		/// limit, the hours until the next video are rounded up, with a negative value counted as
		/// 1: 2.3 becomes "3 hours".
		/// </summary>
		public override void WatchVideo (Action<Error, bool> onResult)
		{
			if(UserProfile.instance.GetRemainingVideoCount() > 0){
				VideoAdWrapper.PlayVideo(((err, provider, success) => {
					if(err != null){
						onResult(err, false);
						return;
					}
					if(success){
						UserProfile.instance.coins += Catalog.instance.videoAdPrize;
						UserProfile.instance.videoAdCounter += 1;
						UserProfile.instance.Save();
						AnalyticsHandler.WatchedVideoAd(provider + "");
						AnalyticsHandler.EarnedCoins(Catalog.instance.videoAdPrize, AnalyticsHandler.CoinEarnChannel.video_ad);
						var args = new Dictionary<string, object>();
						args.Add("meta", new JObject{
							{"provider", provider.ToString().ToLowerInvariant()}
						});
						cacheRequest("claimVideoAdPrize", args);
						wrapCallBack(onResult, null, true);
					}else{
						onResult(err, success);
					}
				}));
			}else{
				double remHours = (UserProfile.instance.nextAvailableVideo - CurrentUtc).TotalHours;
				if(remHours < 0) remHours = 1;
				var remainingHours = Mathf.CeilToInt((float) remHours);
				var error = new BacktoryError{
					err = "video-ad-limit-reached",
					en = "You've reached the limit of watching videos, please try again in " + remainingHours + " hour" + (remainingHours > 1 ? "s" : string.Empty),
					fa = "شما تا # ساعت دیگر امکان دیدن ویدیو ندارید".Replace("#", remainingHours + string.Empty)
				};
				wrapCallBack(onResult, error.ConvertToGCSError(), false);
			}
		}

		/// <summary>
		/// The prize is the catalog price at the profile's wheel item index, and the next spin is
		/// set to CurrentUtc + durationHours. The queued claim's response later replaces the local
		/// wheel state.
		/// </summary>
		public override void ClaimWheelOfFortune ()
		{
			var price = Catalog.instance.wheelOfFortune.items[UserProfile.instance.wheelOfFortune.item];
			UserProfile.instance.wheelOfFortune.nextAvailableDate =
				CurrentUtc.AddHours(Catalog.instance.wheelOfFortune.durationHours);
			UserProfile.instance.coins += price;
			UserProfile.instance.Save();
			AnalyticsHandler.EarnedCoins(price, AnalyticsHandler.CoinEarnChannel.wheel_of_fortune);
			var args = new Dictionary<string, object>();
			cacheRequest("claimWheelOfFortune", args);
		}

		/// <summary>
		/// Each pack can be claimed once. BecomePro is marked used but grants no coins here. The
		/// analytics channel is instagram unless the pack is Twitter or Telegram.
		/// </summary>
		public override void ClaimFreePackage (Catalog.FreePackage pack)
		{
			if(!UserProfile.instance.IsFreePackageUsed(pack)){
				UserProfile.instance.usedFreePackages.Add(pack);
				if(pack != Catalog.FreePackage.BecomePro){
					var amount = Catalog.instance.GetFreePackagePrize(pack);
					UserProfile.instance.coins += amount;
					var channel = AnalyticsHandler.CoinEarnChannel.instagram;
					if(pack == Catalog.FreePackage.Twitter) channel = AnalyticsHandler.CoinEarnChannel.twitter;
					else if(pack == Catalog.FreePackage.Telegram) channel = AnalyticsHandler.CoinEarnChannel.telegram;
					AnalyticsHandler.EarnedCoins(amount, channel);
				}
				UserProfile.instance.Save();
				var args = new Dictionary<string, object>();
				args.Add("pack", (int) pack);
				cacheRequest("claimFreePackage", args);
			}else{
				Debug.LogWarning("This package is already used: " + pack);
			}
		}

		/// <summary>
		/// Marks the prize claimed, then records BecomePro as a used free package through the
		/// normal claim path.
		/// </summary>
		public override void ClaimProPrize ()
		{
			UserProfile.instance.proPrizeState = ProPrizeState.Claimed;
			ClaimFreePackage(Catalog.FreePackage.BecomePro);
		}

		/// <summary>
		/// Does nothing for an owned part. The owned list is picked by type, with shapes as the
		/// default, the price is deducted locally and the server purchase is queued.
		/// </summary>
		public override void BuyPiecePart (PiecePartType type, int id)
		{
			if(!UserProfile.instance.HasPiecePart(type, id)){
				List<int> items = UserProfile.instance.ownedShapes;
				if(type == PiecePartType.Sigil)
					items = UserProfile.instance.ownedSigils;
				else if(type == PiecePartType.Gem)
					items = UserProfile.instance.ownedGems;
				items.Add(id);
				UserProfile.instance.coins -= Catalog.PiecePart.GetById(type, id).price;
				UserProfile.instance.Save();
				var args = new Dictionary<string, object>();
				args.Add("itemType", type.ToString().ToLower());
				args.Add("itemId", id);
				cacheRequest("buyPiecePart", args);
				AnalyticsHandler.BoughtPiecePart(type, id, Catalog.PiecePart.GetById(type, id).price);
				var pro = UserProfile.instance.isPro;
				var chan = AnalyticsHandler.SpentCoinsChannel.piece_shape;
				if(type == PiecePartType.Sigil) chan = AnalyticsHandler.SpentCoinsChannel.piece_sigil;
				else if(type == PiecePartType.Gem) chan = AnalyticsHandler.SpentCoinsChannel.piece_gem;
				AnalyticsHandler.SpentCoins(Catalog.PiecePart.GetById(type, id).price, chan, pro);
			}
		}

		/// <summary>
		/// The pro flag for spending analytics comes from whether BecomePro has been claimed.
		/// </summary>
		public override void BuyChatPackage (int id)
		{
			if(!UserProfile.instance.HasChatPackage(id)){
				UserProfile.instance.ownedChatPackages.Add(id);
				UserProfile.instance.coins -= Catalog.ChatPackage.GetById(id).price;
				UserProfile.instance.Save();
				var args = new Dictionary<string, object>();
				args.Add("itemId", id);
				cacheRequest("buyChatPackage", args);
				AnalyticsHandler.BoughtChatPackage(id, Catalog.ChatPackage.GetById(id).price);
				AnalyticsHandler.SpentCoins(Catalog.ChatPackage.GetById(id).price, AnalyticsHandler.SpentCoinsChannel.chat_pack, UserProfile.instance.IsFreePackageUsed(Catalog.FreePackage.BecomePro));
			}
		}

		/// <summary>
		/// An unchanged combination returns at once. Otherwise each part is bought first (a no-op
		/// when owned), then equipped and saved, and the customization is queued.
		/// </summary>
		public override void CustomizePiece (int shape, int sigil, int gem)
		{
			if(UserProfile.instance.shape == shape && UserProfile.instance.sigil == sigil && 
				UserProfile.instance.gem == gem){
				return;
			}
			BuyPiecePart(PiecePartType.Shape, shape);
			BuyPiecePart(PiecePartType.Sigil, sigil);
			BuyPiecePart(PiecePartType.Gem, gem);
			UserProfile.instance.shape = shape;
			UserProfile.instance.sigil = sigil;
			UserProfile.instance.gem = gem;
			UserProfile.instance.Save();
			var args = new Dictionary<string, object>();
			args.Add("shape", shape);
			args.Add("sigil", sigil);
			args.Add("gem", gem);
			cacheRequest("customizePiece", args);
			AnalyticsHandler.CustomizedPiece(shape, sigil, gem);
		}
		
		public override void BuyDie (int id)
		{
			if(!UserProfile.instance.HasDie(id)){
				Catalog.Die die = Catalog.Die.GetById(id);
				UserProfile.instance.coins -= die.price;
				UserProfile.instance.ownedDice.Add(id);
				UserProfile.instance.Save();
				var args = new Dictionary<string, object>();
				args.Add("itemId", id);
				cacheRequest("buyDie", args);
				AnalyticsHandler.BoughtDie(id, Catalog.Die.GetById(id).price);
				AnalyticsHandler.SpentCoins(Catalog.Die.GetById(id).price, AnalyticsHandler.SpentCoinsChannel.die, UserProfile.instance.IsFreePackageUsed(Catalog.FreePackage.BecomePro));
			}
		}
		
		public override void EquipDie (int id)
		{
			// Buys the die first, a no-op if owned, so equipping an unowned die also charges for
			// it.
			BuyDie(id);
			UserProfile.instance.die = id;
			UserProfile.instance.Save();
			var args = new Dictionary<string, object>();
			args.Add("itemId", id);
			cacheRequest("equipDie", args);
			AnalyticsHandler.EquippedDie(id);
		}

		void resolveTransactions(){
			if(!resolveTransactionsPending){
				resolveTransactionsPending = true;
				// Sends an empty argument map; the server works out what is pending.
				cacheRequest("resolvePendingTransactions", new Dictionary<string, string>());
			}
		}
		
		/// <summary>
		/// Serialized to the cache file. tries counts counted failures, and at maxTries (3) the
		/// request is dropped.
		/// </summary>
		[Serializable]
		public class CachedRequest {
			public string method;
			public object args;
			public int tries = 0;
			public int maxTries = 3;
		}

		/// <summary>
		/// Loaded lazily from disk on first access through requestCache.
		/// </summary>
		Queue<CachedRequest> _requestCache = null;
		Queue<CachedRequest> requestCache {
			get{
				if(_requestCache == null){
					loadRequestCache();
				}
				return _requestCache;
			}
		}

		/// <summary>
		/// Reading this property may load the queue from disk.
		/// </summary>
		public override bool HasPendingRequest {
			get {
				return requestCache.Count > 0;
			}
		}

		/// <summary>
		/// Persists right after enqueuing, so queued calls survive an app restart.
		/// </summary>
		void cacheRequest (string method, object args){
			requestCache.Enqueue(new CachedRequest(){
				method = method,
				args = args
			});
			saveRequestCache();
		}

		/// <summary>
		/// A missing file creates an empty queue and file. An unreadable file is logged and
		/// replaced with an empty queue. A file holding JSON null also ends as an empty queue.
		/// </summary>
		void loadRequestCache (){
			string path = Path.Combine(Application.persistentDataPath, ".requestCache");
			if(!File.Exists(path)){
				_requestCache = new Queue<CachedRequest>();
				saveRequestCache();
				return;
			}
			try{
				List<CachedRequest> list = JsonConvert.DeserializeObject<List<CachedRequest>>(File.ReadAllText(path, Encoding.UTF8));
				_requestCache = new Queue<CachedRequest>(list);
			}catch(Exception e){
				Debug.LogError("Error in loading cached requests: " + e);
				_requestCache = new Queue<CachedRequest>();
				saveRequestCache();
			}
			if(_requestCache == null){
				_requestCache = new Queue<CachedRequest>();
				saveRequestCache();
			}
		}

		/// <summary>
		/// Writes the whole queue as a JSON list. Every call inside loadRequestCache comes after
		/// _requestCache is set, so the requestCache getter doesn't load again.
		/// </summary>
		void saveRequestCache (){
			string path = Path.Combine(Application.persistentDataPath, ".requestCache");
			try{
				List<CachedRequest> list = new List<CachedRequest>(requestCache);
				File.WriteAllText(path, JsonConvert.SerializeObject(list));
			}catch(Exception e){
				Debug.LogError("Error in saving cached requests: " + e);
			}
		}

		/// <summary>
		/// Filled in by the cloud-code callback and polled each frame by coroutines until isDone.
		/// </summary>
		public class RequestProcessOperation<T> {
			public bool isDone;
			public bool isSuccess;
			public bool permanentFail;
			public T result;
		}

		/// <summary>
		/// Failures raise the try count, except name-resolution failures, which count as no
		/// network. The updated count is saved since req is the queued object itself. The third
		/// counted failure reaches 3 ≥ 3 and sets permanentFail.
		/// </summary>
		RequestProcessOperation<T> processRequest<T>(CachedRequest req){
			Debug.Log("Processing cached request: " + JsonConvert.SerializeObject(req));
			var op = new RequestProcessOperation<T>{
				isDone = false,
				isSuccess = false,
				permanentFail = false
			};
			wrapCloudCode<T> (req.method, req.args, (resp, err) => {
				if(err != null){
					Debug.LogWarning("Error in cached request, request: " + JsonConvert.SerializeObject(req) + ", error: " + err.err + " -> " + err.en);
					if(err.err != "Error: NameResolutionFailure"){
						if(++req.tries >= req.maxTries){
							op.permanentFail = true;						
						}
						saveRequestCache();
					}
					op.isSuccess = false;
				}else{
					op.result = resp;
					op.isSuccess = true;
					Debug.Log("Processed cached request, result: " + JsonConvert.SerializeObject(op.result));
				}
				op.isDone = true;
			});
			return op;
		}

		/// <summary>
		/// Waits for init data, then handles the queue head one at a time, first in first out. A
		/// transient failure leaves the head in place and retries it at once, and the loop yields a
		/// frame whenever the queue is empty.
		/// </summary>
		IEnumerator processCachedRequests(){
			while(!gotInitData){
				yield return null;
			}
			while(true){
				while(requestCache.Count > 0){
					CachedRequest req = requestCache.Peek();
					if(req.method == "claimWheelOfFortune"){
						var op = processRequest<UserWheelOfFortune>(req);
						while(!op.isDone){
							yield return null;
						}
						if(!op.isSuccess) {
							if(op.permanentFail){
								requestCache.Dequeue();
								saveRequestCache();
							}
							continue;
						}
						// The server's wheel state replaces the optimistic local one.
						UserProfile.instance.wheelOfFortune = op.result;
						UserProfile.instance.Save();
						requestCache.Dequeue();
						saveRequestCache();
					}else if(req.method == "claimVideoAdPrize"){
						var op = processRequest<string>(req);
						while(!op.isDone){
							yield return null;
						}
						if(!op.isSuccess) {
							if(op.permanentFail){
								requestCache.Dequeue();
								saveRequestCache();
							}
							continue;
						}
						// "false" means the server refused the video prize, so the local credit is
						// reversed.
						if(op.result == "false"){
							UserProfile.instance.coins -= Catalog.instance.videoAdPrize;
							UserProfile.instance.Save();
						}
						requestCache.Dequeue();
						saveRequestCache();
					}else if(req.method == "resolvePendingTransactions"){
						// Cleared before sending, so a transaction message arriving meanwhile can
						// queue another resolution.
						resolveTransactionsPending = false;
						var op = processRequest<Dictionary<string, object>>(req);
						while(!op.isDone){
							yield return null;
						}
						if(!op.isSuccess) {
							if(op.permanentFail){
								requestCache.Dequeue();
								saveRequestCache();
							}
							continue;
						}
						requestCache.Dequeue();
						saveRequestCache();
						// changedFields are applied to the profile only when no other request is
						// queued. A missing or false "end" value turns into "false" and requests
						// another round.
						if(op.result != null && requestCache.Count == 0){
							if(op.result.ContainsKey("changedFields")){
								JsonConvert.PopulateObject(op.result["changedFields"].ToString(), UserProfile.instance);
							}
							if(Utils.Get(op.result, "end", false).ToString().ToLower() == "false"){
								resolveTransactions();
							}
						}
					}else{
						var op = processRequest<string>(req);
						while(!op.isDone){
							yield return null;
						}
						// Other methods are dropped on success or permanent failure. Transient
						// failures stay at the head.
						if(op.isSuccess || op.permanentFail){
							requestCache.Dequeue();
							saveRequestCache();
						}
					}
				}
				yield return null;
			}
		}

		/// <summary>
		/// Asks for the top 10 and two entries around the user; items[0] is the top list and
		/// items[1] the surrounding list. Profiles are fetched for unique ids other than the
		/// current user, whose own profile is added to the map, and entries without a profile are
		/// skipped.
		/// </summary>
		public override void GetLeaderboard (bool weekly, Action<Error, MencherzLeaderboard> onResult)
		{
			int topCount = 10;
			int aroundOffset = 2;
			var args = new Dictionary<string, object>();
			args.Add("weekly", weekly);
			args.Add("topCount", topCount);
			args.Add("aroundOffset", aroundOffset);
			wrapCloudCode<List<List<LeaderboardUserProfile>>>("getLeaderboard", args, (items, error) => {
				if(error != null) {
					onResult(error.ConvertToGCSError(), null);
					return;
				}
				List<string> userIds = new List<string>();
				var tops = items[0];
				var arounds = items[1];
				foreach(List<LeaderboardUserProfile> lst in items){
					foreach(LeaderboardUserProfile pro in lst){
						if(!userIds.Contains(pro.userId) && UserProfile.instance.userId != pro.userId){
							userIds.Add(pro.userId);
						}
					}
				}
				GetProfiles(userIds, (profiles, error2) => {
					if(error2 != null){
						onResult(error2.ConvertToGCSError(), null);
						return;
					}
					var profMap = new Dictionary<string, BasicUserProfile>();
					foreach(BasicUserProfile bpro in profiles){
						if(bpro != null){
							Utils.UpdateValue(profMap, bpro.userId, bpro);
						}
					}
					Utils.UpdateValue(profMap, UserProfile.instance.userId, UserProfile.instance);
					var topList = new List<LeaderboardUserProfile>();
					foreach(LeaderboardUserProfile pro2 in tops){
						BasicUserProfile realPro = pro2;
						if(profMap.ContainsKey(pro2.userId)){
							realPro = profMap[pro2.userId];
						}else{
							Debug.LogWarning("UserId " + pro2.userId + " is in leaderboard items, but not in the profiles");
							continue;
						}
						var leaderUser = LeaderboardUserProfile.CreateFromProfile(realPro, pro2.rank);
						leaderUser.wins = pro2.wins;
						topList.Add(leaderUser);
					}
					var aroundList = new List<LeaderboardUserProfile>();
					foreach(LeaderboardUserProfile pro2 in arounds){
						BasicUserProfile realPro = pro2;
						if(profMap.ContainsKey(pro2.userId)){
							realPro = profMap[pro2.userId];
						}else{
							Debug.LogWarning("UserId " + pro2.userId + " is in leaderboard items, but not in the profiles");
							continue;
						}
						int rank = 0;
						if(realPro.isCurrentProfile()){
							rank = pro2.rank;
						}
						// Entries around the user show rank 0, except the current user's own
						// entry, which keeps its real rank.
						var leaderUser = LeaderboardUserProfile.CreateFromProfile(realPro, rank);
						leaderUser.wins = pro2.wins;
						aroundList.Add(leaderUser);
					}
					var now = CurrentUtc;
					// Next weekly reset is Friday 20:30 on CurrentUtc's clock. Wednesday (3) gives
					// (5 - 3 + 7) % 7 = 2 days, Sunday gives 5, and Friday after 20:30 gives 0 and
					// then moves on 7 days. Non-weekly boards report a default reset time.
					int addDays = (5 - (int) now.DayOfWeek + 7) % 7;
					var next = now.Date.AddHours(20).AddMinutes(30).AddDays(addDays);
					if(now > next){
						next = next.AddDays(7);
					}
					onResult(null, new MencherzLeaderboard{
						nextReset = weekly ? next : default(DateTime),
						topUsers = topList,
						aroundUsers = aroundList
					});
				});
			});
		}

		public override void OnMenuLoaded ()
		{
			base.OnMenuLoaded ();
			// Each menu load queues a pending-transaction resolution.
			resolveTransactions();
		}

		/// <summary>
		/// Only one registration coroutine runs at a time; later ones wait until it finishes.
		/// </summary>
		bool registeringPush = false;
		protected override void registerPushToken (string fcmToken){
			base.registerPushToken(fcmToken);
			StartCoroutine(registerPushTokenBacktory(fcmToken));
		}

		/// <summary>
		/// Waits until the user is logged in and no other registration runs. It retries directly,
		/// without the file queue, until success or a permanent failure.
		/// </summary>
		IEnumerator registerPushTokenBacktory(string fcmToken){
			while(registeringPush || !isLoggedIn){
				yield return null;
			}
			registeringPush = true;
			CachedRequest req = new CachedRequest{
				method = "registerPushToken",
				args = new Dictionary<string, object>{
					{"fcmToken", fcmToken}
				}
			};
			while(true){
				var op = processRequest<string>(req);
				while(!op.isDone){
					yield return null;
				}
				if(op.isSuccess || op.permanentFail){
					break;
				}
				yield return null;
			}
			registeringPush = false;
		}

		/// <summary>
		/// On pause, a running search first reports a force-cancelled error to the RequestMatch
		/// caller, then is cancelled, and realtime stops afterwards. On resume, a logged-in user
		/// gets realtime restarted and the server time synced again, with the same quoting as
		/// updateUtc.
		/// </summary>
		protected override void OnApplicationPause (bool pause)
		{
			base.OnApplicationPause (pause);
			if(pause){
				if(currentMatchMaking != null){
					Debug.LogWarning("Going into background with active matchmaking, cancelling...");
					if(onMatchMakingError != null){
						wrapCallBack(onMatchMakingError, BacktoryError.getDefault("force-cancelled"));
					}
					CancelMatchMaking((e, r) => {
						if(e != null){
							Debug.LogWarning(e);
						}
						if(BacktoryClient.IsRealtimeServiceConnected()){
							stopRealtimeService();
						}
					});
				}else if(BacktoryClient.IsRealtimeServiceConnected()){
					stopRealtimeService();
				}
			}else{
				if(isLoggedIn){
					startRealtimeService();
					wrapCloudCode<string>("getServerTime", new Dictionary<string, object>(), (string res, BacktoryError err) => {
						if(err == null){
							if(!res.StartsWith("\"") || !res.EndsWith("\"")){
								res = "\"" + res + "\"";
							}
							CurrentUtc = JsonConvert.DeserializeObject<DateTime>(res);
						}else{
							Debug.LogWarning(err.err);
						}
					});
				}
			}
		}
	}
}
