/*
 * Shapes the reply from get-profile. The games dictionary is keyed by the same value as
 * IgcAuthentication.GameKey.
 */
using System;
using System.Collections.Generic;
namespace GCS.PrivelixGameCenter
{
    public class IgcGame
    {
        public bool verified;
    }
    public class IgcProfile
    {
        public DateTime createdAt;
        public DateTime updatedAt;
        public string userId;
        public string email;
        public string pendingEmail;
        public string uuid;
        public string telegramUsername;
        public bool telegramLinked;
        public bool guest;
        public Dictionary<string, IgcGame> games;
        public bool IsRecoverable()
        {
            // Only a non-empty email or a linked Telegram account counts; pendingEmail does not.
            return !string.IsNullOrEmpty(email) || telegramLinked;
        }
    }
}
