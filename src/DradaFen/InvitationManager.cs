/*
 * Keeps friendly-match invitations in a static map keyed by invitation id and relays the server's
 * push events to them. UpdateInvitation stores the menu's callback, subscribes to the push socket
 * and fetches the received invitations, passing each one to the callback. Push messages are parsed
 * as DirectMessage and dispatched by type. A new invitation triggers a refetch, and an answer is
 * handed to the matching invitation. A finish or cancel removes the invitation from the map,
 * informs it, and then calls the callback with null. Answers, finishes and cancels for ids not in
 * the map are ignored.
 */
using System;
using System.Collections.Generic;
using APIConnector;
using EvvodexUnity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NextGcsCore.Common;

namespace DradaFen
{
    /// <summary>
    /// The friendly match invitations the player has sent or received, by id, and the menu's
    /// callback that shows them. The server's invitation events arrive on the push socket: a new
    /// invitation, a participant's answer, the end of the invitation (the match ready, or not
    /// possible) and its cancelling by the sender.
    /// </summary>
    public class InvitationManager
    {
        /// <summary>
        /// The map is static, so every use shares it and it outlives any callback set by
        /// UpdateInvitation.
        /// </summary>
        public static readonly Dictionary<string, GCSMatchInvitation> InvitationMap = new Dictionary<string, GCSMatchInvitation>();

        private static InvitationManager instance;
        public static InvitationManager Instance => instance ?? (instance = new InvitationManager());

        private Action<MatchInvitation> onInvitation;

        /// <summary>
        /// Registers the callback and hands it each received invitation the server has
        /// </summary>
        public void UpdateInvitation(Action<MatchInvitation> onInvitation)
        {
            // A later call replaces the callback, so only the last one registered is told of
            // changes.
            this.onInvitation = onInvitation;
            var push = EvvodexClient.Instance.EventPush;
            if (push != null)
            {
                // Removing the handler first keeps it subscribed only once, however often
                // UpdateInvitation is called.
                push.OnEventReceived -= handleEvent;
                push.OnEventReceived += handleEvent;
            }
            fetch();
        }

        private void fetch()
        {
            ApiConnector.Instance.GetInvitations((error, invitations) =>
            {
                // On error the callback is not called at all.
                if (error != null)
                    return;
                foreach (var invitation in invitations)
                    this.onInvitation?.Invoke(invitation);
                // After the list, and after each removal from the map, the callback gets one call
                // with null.
                this.onInvitation?.Invoke(null);
            });
        }

        public void HandleInvitationExpire(string invitationId)
        {
            InvitationMap.Remove(invitationId);
            onInvitation?.Invoke(null);
        }

        private void handleEvent(string data)
        {
            DirectMessage msg;
            try
            {
                msg = JsonConvert.DeserializeObject<DirectMessage>(data);
            }
            catch (JsonException)
            {
                // Data that is not valid JSON is dropped. A null message or an unknown type
                // matches no case of the switch.
                return;
            }

            switch (msg?.type)
            {
                case "matchInvitationNew":
                    fetch();
                    break;
                case "matchInvitationUpdate":
                {
                    var invitationId = (string)msg.body["invitationId"];
                    var userId = (string)msg.body["userId"];
                    if (InvitationMap.TryGetValue(invitationId, out var invitation))
                        invitation._handleParticipantResponse(userId, (bool)msg.body["accept"]);
                    break;
                }
                case "matchInvitationFinish":
                {
                    var invitationId = (string)msg.body["invitationId"];
                    var finishStatus = msg.body["finishStat"].ToObject<GCSMatchInvitation.FinishStatus>();
                    var token = msg.body["networkMatch"];
                    // A missing or JSON-null networkMatch gives null.
                    var networkMatch = token == null || token.Type == JTokenType.Null ? null : token.ToObject<NetworkMatch>();
                    if (InvitationMap.TryGetValue(invitationId, out var invitation))
                    {
                        InvitationMap.Remove(invitationId);
                        invitation._handleFinish(finishStatus, networkMatch);
                        onInvitation?.Invoke(null);
                    }
                    break;
                }
                case "matchInvitationCancel":
                {
                    // For a cancel, the body is the invitation id itself rather than an object.
                    var invitationId = (string)msg.body;
                    if (InvitationMap.TryGetValue(invitationId, out var invitation))
                    {
                        InvitationMap.Remove(invitationId);
                        invitation._handleCancel();
                        onInvitation?.Invoke(null);
                    }
                    break;
                }
            }
        }
    }
}
