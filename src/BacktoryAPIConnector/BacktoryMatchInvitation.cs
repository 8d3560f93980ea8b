/*
 * Adapts a BacktoryChallenge to the game's MatchInvitation. Init builds participants, the sender,
 * per-user statuses and the expiry from the challenge. Accept, Reject, Cancel and EarlyStart call
 * the challenge and report through onResult, mostly via wrapCallBack. participantsStatus, keyed by
 * user id, is the state they all share with the _invoke methods, which update it and raise the
 * invitation's events; the failed and ready-to-start events also remove all listeners.
 */
using System;
using System.Collections.Generic;
using Backtory.Core.Public;
using GCS.Common;
using APIConnector;
using Newtonsoft.Json;
using UnityEngine;

namespace BacktoryAPIConnector
{
	public class BacktoryMatchInvitation : MatchInvitation
	{
		public BacktoryChallenge _backtoryChallenge;

		/// <summary>
		/// args[0] must be the challenge. args[1], when present, is the expiry JSON; otherwise
		/// ChallengeMessage is used. ChallengeName must name a MatchId member, since Enum.Parse
		/// throws on anything else.
		/// </summary>
		public override void Init(object[] args)
		{
			var bcl = args[0] as BacktoryChallenge;
			var ep = args.Length > 1 ? (string) args[1] : bcl.ChallengeMessage;

			this._backtoryChallenge = bcl;
			this.invitationId = _backtoryChallenge.ChallengeId;
			this.matchId = (MatchId) Enum.Parse(typeof(MatchId), _backtoryChallenge.ChallengeName);
			this.participants = JsonConvert.DeserializeObject<List<GamePlayUserProfile>>(bcl.ChallengerMetaData);

			foreach (var user in participants)
			{
				if (user.userId == bcl.ChallengerUserId)
					this.sender = user;
			}

			foreach (var user in bcl.ChallengedUsers)
			{
				// Any challenge state other than Accepted or Rejected counts as Pending.
				var status = Status.Pending;
				if (user.State == UserChallengeState.Accepted)
					status = Status.Accepted;
				else if (user.State == UserChallengeState.Rejected)
					status = Status.Rejected;
				Utils.UpdateValue(participantsStatus, user.UserId, status);
			}

			// The sender is set to Accepted after the loop, so this overrides any entry the sender
			// had among the challenged users.
			Utils.UpdateValue(participantsStatus, sender.userId, Status.Accepted);

			// ep is parsed as JSON, so it must be a quoted date string, not a bare date.
			this.expirationTime = JsonConvert.DeserializeObject<DateTime>(ep);
		}

		/// <summary>
		/// base.Accept runs first in every case. A user already marked Accepted gets immediate
		/// success without a server call. On success, the local status and the status-changed event
		/// come before onResult. On failure, the server message becomes the error key.
		/// </summary>
		public override void Accept(Action<Error, bool> onResult)
		{
			base.Accept(onResult);
			if (participantsStatus.ContainsKey(UserProfile.instance.userId)
				&& participantsStatus[UserProfile.instance.userId] == Status.Accepted)
			{
				Debug.Log("Already accepted, ignoring accept");
				onResult(null, true);
				return;
			}

			_backtoryChallenge.Accept(
				null,
				(obj) =>
					BacktoryApiConnector.wrapCallBack(() =>
					{
						if (obj.Successful)
						{
							Utils.UpdateValue(participantsStatus, UserProfile.instance.userId, Status.Accepted);
							_invokeParticipantsStatusChanged();
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, null, true);
						}
						else
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), false);
					})
			);
		}

		/// <summary>
		/// Once the local user has accepted, rejection is refused locally with the key
		/// "already-accepted", and onResult is called directly. A successful server reject updates
		/// the status, reports success and then drops the cached invitation.
		/// </summary>
		public override void Reject(Action<Error, bool> onResult)
		{
			if (participantsStatus.ContainsKey(UserProfile.instance.userId)
			    && participantsStatus[UserProfile.instance.userId] == Status.Accepted)
			{
				Debug.Log("Already accepted, cannot reject");
				var error = new BacktoryError
				{
					en =
						"You already accepted this invitation, you cannot reject it. If you want to join the game hit Accept again.",
					fa =
						"شما یک بار این دعوت را پذیرفته‌اید و نمی‌توانید آن را رد کنید، می‌توانید مجددا گزینه پیوستن را انتخاب کنید",
					err = "already-accepted"
				};
				onResult(error.ConvertToGCSError(), false);
				return;
			}

			_backtoryChallenge.Reject(
				(obj) =>
					BacktoryApiConnector.wrapCallBack(() =>
					{
						if (obj.Successful)
						{
							Utils.UpdateValue(participantsStatus, UserProfile.instance.userId, Status.Rejected);
							_invokeParticipantsStatusChanged();
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, null, true);
							((BacktoryApiConnector) ApiConnector.Instance).RemoveInvitationCache(_backtoryChallenge.ChallengeId);
						}
						else
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), false);
					})
			);
		}

		/// <summary>
		/// Does not check any status. After success is reported and the cache entry is removed,
		/// every participant except the sender is told through the "cancelChallenge" cloud code.
		/// That call's result is only logged, because onResult has already run.
		/// </summary>
		public override void Cancel(Action<Error, bool> onResult)
		{
			_backtoryChallenge.Cancel(
				(obj) =>
					BacktoryApiConnector.wrapCallBack(() =>
					{
						if (obj.Successful)
						{
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, null, true);
							((BacktoryApiConnector) ApiConnector.Instance).RemoveInvitationCache(_backtoryChallenge.ChallengeId);

							var friendIds = new List<string>();
							foreach (var participant in participants)
							{
								if (participant.userId != sender.userId)
									friendIds.Add(participant.userId);
							}

							BacktoryApiConnector.wrapCloudCode<string>(
								"cancelChallenge",
								new Dictionary<string, object> {{"friendIds", friendIds}},
								(r, err) =>
								{
									if (err != null)
										Debug.LogWarning(err);
									else if (r == "true")
										Debug.Log("informed users");
								}
							);
						}
						else
							BacktoryApiConnector.wrapCallBack<Error, bool>(onResult, BacktoryError.getDefault(obj.Message).ConvertToGCSError(), false);
					})
			);
		}

		/// <summary>
		/// Works from invitationId alone, so it does not need the challenge object.
		/// </summary>
		public override void EarlyStart(Action<Error, bool> onResult)
		{
			BacktoryChallenge.ActivateChallenge(
				this.invitationId,
				(resp) =>
					BacktoryApiConnector.wrapCallBack(()=>
					{
						if (resp.Successful)
							onResult(null, true);
						else
							onResult(BacktoryError.getDefault(resp.Message).ConvertToGCSError(), false);
					})
			);
		}

		public void _invokeFailed(Error cause)
		{
			if (OnFailed != null)
				BacktoryApiConnector.wrapCallBack(OnFailed, cause);
			RemoveAllListeners();
		}

		/// <summary>
		/// The status is stored before either event fires, so handlers already see the new status.
		/// </summary>
		public void _invokeUserResponse(bool accept, GamePlayUserProfile relatedUser)
		{
			Utils.UpdateValue(
				participantsStatus,
				relatedUser.userId,
				accept ? Status.Accepted : Status.Rejected
			);
			_invokeParticipantsStatusChanged();
			if (OnUserResponse != null)
			{
				BacktoryApiConnector.wrapCallBack(OnUserResponse, accept, relatedUser);
			}
		}

		public void _invokeReadyToStart(NetworkMatch nmatch)
		{
			if (OnReadyToStart != null)
				BacktoryApiConnector.wrapCallBack(OnReadyToStart, nmatch);
			RemoveAllListeners();
		}

		/// <summary>
		/// Called directly rather than through wrapCallBack, so a handler's exception reaches the
		/// caller.
		/// </summary>
		public void _invokeParticipantsStatusChanged()
		{
			if (OnParticipantsStatusChanged != null)
				OnParticipantsStatusChanged();
		}
	}
}
