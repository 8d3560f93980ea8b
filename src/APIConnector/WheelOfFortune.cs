/*
 * Answers wheel-of-fortune timing questions from the current user's profile. The static members
 * read UserProfile.instance.wheelOfFortune, not the instance they are called on. isAvailable is
 * true only once nextAvailableDate is strictly earlier than the current UTC time.
 */
using System;

namespace APIConnector
{
    [Serializable]
    public class UserWheelOfFortune
    {
        public DateTime nextAvailableDate;
        public int item;

        public static bool isAvailable
        {
            get { return UserProfile.instance.wheelOfFortune.nextAvailableDate < ApiConnector.CurrentUtc; }
        }

        public static string GetRemainingTimeString()
        {
            return (UserProfile.instance.wheelOfFortune.nextAvailableDate - ApiConnector.CurrentUtc).ToFormattedString("HH:mm:ss");
        }
    }
}
