using System;
using System.Collections.Generic;
using APIConnector;

namespace DradaFen
{
    /// <summary>
    /// The friendly match invitations the player has sent or received, by id, and the menu's
    /// callback that shows them
    /// </summary>
    public class InvitationManager
    {
        public static readonly Dictionary<string, GCSMatchInvitation> InvitationMap = new Dictionary<string, GCSMatchInvitation>();

        private static InvitationManager instance;
        public static InvitationManager Instance => instance ?? (instance = new InvitationManager());

        private Action<MatchInvitation> onInvitation;

        /// <summary>
        /// Registers the callback and hands it each received invitation the server has
        /// </summary>
        public void UpdateInvitation(Action<MatchInvitation> onInvitation)
        {
            this.onInvitation = onInvitation;
            ApiConnector.Instance.GetInvitations((error, invitations) =>
            {
                if (error != null)
                    return;
                foreach (var invitation in invitations)
                    this.onInvitation?.Invoke(invitation);
                this.onInvitation?.Invoke(null);
            });
        }

        public void HandleInvitationExpire(string invitationId)
        {
            InvitationMap.Remove(invitationId);
            onInvitation?.Invoke(null);
        }
    }
}
