/*
 * Wraps a MatchInvitation and drives it on the client. Init arms an expiry coroutine and marks the
 * local profile. The _handle methods update participant status, start the match or report failure.
 * Cancel, Accept, Reject and EarlyStart forward invitationId to EVVODEXApiConnector. Outcomes run
 * one frame later on ApiConnector.Instance and reach both the invitation's own events and, when a
 * GameController exists, the scene's friendlyInvitation handlers. The finish and cancel paths can
 * stop expiry only after Init has stored the coroutine.
 */
using System;
using APIConnector;
using NDradaFen;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.Events;

namespace DradaFen
{
    public class GCSMatchInvitation : MatchInvitation
    {
        /// <summary>
        /// Ready starts the match; NotEnoughTeams reports "Impossible" and ForceReject reports
        /// "FormedWithoutYou" through _invokeFailed.
        /// </summary>
        public enum FinishStatus
        {
            Ready,
            NotEnoughTeams,
            ForceReject,
        }

        /// <summary>
        /// Null until Init runs, in which case the finish and cancel paths skip StopCoroutine.
        /// </summary>
        Coroutine expirationRoutine = null;

        /// <summary>
        /// Collections are assigned, not cloned, so participants and participantsStatus are the
        /// same objects the base invitation holds.
        /// </summary>
        public static GCSMatchInvitation CreateFromBase(MatchInvitation baseInvitation)
        {
            return new GCSMatchInvitation()
            {
                sender = baseInvitation.sender,
                participants = baseInvitation.participants,
                participantsStatus = baseInvitation.participantsStatus,
                expirationTime = baseInvitation.expirationTime,
                invitationId = baseInvitation.invitationId,
                matchId = baseInvitation.matchId,
            };
        }

        public override void Init(params object[] args)
        {
            // Seconds left until expirationTime plus one; an expiry 30.4 s away gives a 31.4 s
            // delay.
            float expire = (float)(expirationTime - ApiConnector.CurrentUtc).TotalSeconds + 1;
            // The coroutine runs on ApiConnector.Instance, since this invitation is not a
            // component. When it fires, InvitationManager is told first and then "Expired" is
            // reported.
            expirationRoutine = ApiConnector.Instance.StartCoroutine(Utils.DoDelayed(expire, () =>
            {
                InvitationManager.Instance.HandleInvitationExpire(invitationId);
                _invokeFailed("Expired");
            }));

            // Requires the current profile to be the sender or a participant; otherwise Find
            // returns null and setting local throws.
            if (sender.isCurrentProfile())
                sender.local = true;
            else
                participants.Find(x => x.isCurrentProfile()).local = true;
        }

        /// <summary>
        /// Maps true to Accepted and false to Rejected, then defers to the Status overload.
        /// </summary>
        public void _handleParticipantResponse(string userId, bool accept)
        {
            _handleParticipantResponse(userId, accept ? Status.Accepted : Status.Rejected);
        }

        public void _handleParticipantResponse(string userId, Status stat)
        {
            // The status write and the callback both happen a frame later. The callback gets the
            // accepted flag and the participant with that userId, or null if none matches.
            ApiConnector.Instance.StartCoroutine(Utils.DoNextFrame(() =>
            {
                participantsStatus[userId] = stat;

                if (GameController.Instance != null && GameController.sceneSetup.friendlyInvitation.OnUserResponse != null)
                    GameController.sceneSetup.friendlyInvitation.OnUserResponse
                        .Invoke(stat == Status.Accepted, participants.Find(x => x.userId == userId));
            }));
        }

        /// <summary>
        /// networkMatch is read only in the Ready case, so the other cases may leave it null.
        /// </summary>
        public void _handleFinish(FinishStatus finishStatus, NetworkMatch networkMatch = null)
        {
            switch (finishStatus)
            {
                case FinishStatus.Ready:
                    if (expirationRoutine != null)
                        ApiConnector.Instance.StopCoroutine(expirationRoutine);

                    ApiConnector.Instance.StartCoroutine(Utils.DoNextFrame(() =>
                    {
                        // The local flag is set on the new match's participants before any
                        // listener sees the match.
                        networkMatch.participants.Find(x => x.isCurrentProfile()).local = true;

                        if (OnReadyToStart != null)
                            OnReadyToStart.Invoke(networkMatch);

                        if (GameController.Instance != null && GameController.sceneSetup.friendlyInvitation.OnReadyToStart != null)
                            GameController.sceneSetup.friendlyInvitation.OnReadyToStart.Invoke(networkMatch);
                    }));
                    break;
                case FinishStatus.NotEnoughTeams:
                    if (expirationRoutine != null)
                        ApiConnector.Instance.StopCoroutine(expirationRoutine);

                    _invokeFailed("Impossible");
                    break;
                case FinishStatus.ForceReject:
                    if (expirationRoutine != null)
                        ApiConnector.Instance.StopCoroutine(expirationRoutine);

                    _invokeFailed("FormedWithoutYou");
                    break;
            }
        }

        public void _handleCancel()
        {
            if (expirationRoutine != null)
                ApiConnector.Instance.StopCoroutine(expirationRoutine);

            _invokeFailed("Canceled");
        }

        /// <summary>
        /// Unrecognised detail codes fall back to "Unknown Error". Each receiver gets its own
        /// ApiException with code -1, carrying the raw detail and the localized text.
        /// </summary>
        void _invokeFailed(string detail)
        {
            ApiConnector.Instance.StartCoroutine(Utils.DoNextFrame(() =>
            {
                string errStr = Localize.Get("Unknown Error");
                if (detail == "Expired")
                    errStr = Localize.Get("This invitation has been expired");
                else if (detail == "Canceled")
                    errStr = Localize.Get("This invitation has been cancelled by sender");
                else if (detail == "FormedWithoutYou")
                    errStr = Localize.Get("This match has been already started");
                else if (detail == "Impossible")
                    errStr = Localize.Get("Not enough players to start the match");

                if (GameController.Instance != null && GameController.sceneSetup.friendlyInvitation.OnFailed != null)
                    GameController.sceneSetup.friendlyInvitation.OnFailed.Invoke(new ApiException(-1, detail, errStr));

                if (OnFailed != null)
                    OnFailed.Invoke(new ApiException(-1, detail, errStr));
            }));
        }

        /// <summary>
        /// ApiConnector.Instance must be an EVVODEXApiConnector, or the cast throws
        /// InvalidCastException.
        /// </summary>
        public override void Cancel(Action<ApiException, bool> onResult)
        {
            ((EVVODEXApiConnector)ApiConnector.Instance).CancelMatchInvitation(invitationId, onResult);
        }

        /// <summary>
        /// Accept and Reject share RespondMatchInvitation and differ only in the boolean.
        /// </summary>
        public override void Accept(Action<ApiException, bool> onResult)
        {
            ((EVVODEXApiConnector)ApiConnector.Instance).RespondMatchInvitation(invitationId, true, onResult);
        }

        public override void Reject(Action<ApiException, bool> onResult)
        {
            ((EVVODEXApiConnector)ApiConnector.Instance).RespondMatchInvitation(invitationId, false, onResult);
        }

        /// <summary>
        /// Asks the server to finalize the invitation without waiting for it to fill or expire.
        /// </summary>
        public override void EarlyStart(Action<ApiException, bool> onResult)
        {
            ((EVVODEXApiConnector)ApiConnector.Instance).FinalizeMatchInvitation(invitationId, onResult);
        }
    }
}
