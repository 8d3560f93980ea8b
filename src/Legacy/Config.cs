/*
 * Keeps settings in PlayerPrefs, saving on every write, and limits offline games to three per
 * six-hour window that opens when the first of the three is used. Only getRemainingOfflineGames
 * refills an expired window, so call it before useOfflineGameTicket, or a count of zero stays at
 * zero. getNextOfflineAvailableTime reads the same stored start time.
 */
using UnityEngine;
using System;
using Newtonsoft.Json;


namespace Legacy
{
    public class Config
    {
        #region Properties

        public static bool inGameTipEnabled
        {
            get { return (PlayerPrefs.GetInt("Config.inGameTipEnabled", 1) == 1); }
            set { PlayerPrefs.SetInt("Config.inGameTipEnabled", value ? 1 : 0); PlayerPrefs.Save(); }
        }
        public static int rateDialogShowCount
        {
            get { return (PlayerPrefs.GetInt("Config.rateDialogShowCount", 0)); }
            set { PlayerPrefs.SetInt("Config.rateDialogShowCount", value); PlayerPrefs.Save(); }
        }

        public static bool isMute
        {
            get { return (PlayerPrefs.GetInt("Config.isMute", 0) == 1); }
            set { PlayerPrefs.SetInt("Config.isMute", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static bool isLowBatteryMode
        {
            get { return (PlayerPrefs.GetInt("Config.isLowBatteryMode", 0) == 1); }
            set { PlayerPrefs.SetInt("Config.isLowBatteryMode", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        #endregion
        #region Offline Tickets

        public static int getRemainingOfflineGames()
        {
            int remaining = PlayerPrefs.GetInt("Config.ROffG", 3);
            // A missing start time falls back to 2001, which has already expired, so the first run
            // refills the count to three.
            DateTime LastOfflineGame = JsonConvert.DeserializeObject<DateTime>(PlayerPrefs.GetString("Config.LOffG", JsonConvert.SerializeObject(new DateTime(2001, 1, 1))));

            if (LastOfflineGame.AddHours(6) <= APIConnector.ApiConnector.CurrentUtc)
            {
                remaining = 3;
                PlayerPrefs.SetInt("Config.ROffG", 3);
                PlayerPrefs.Save();
            }

            return remaining;
        }

        public static void useOfflineGameTicket()
        {
            int remaining = PlayerPrefs.GetInt("Config.ROffG", 3);

            // The stored time moves only when a full count is spent, so the six hours run from the
            // first of the three games.
            if (remaining == 3)
                PlayerPrefs.SetString("Config.LOffG", JsonConvert.SerializeObject(APIConnector.ApiConnector.CurrentUtc));

            // The count stops at zero rather than going negative.
            if (remaining > 0)
                remaining--;

            PlayerPrefs.SetInt("Config.ROffG", remaining);
            PlayerPrefs.Save();
        }

        public static TimeSpan getNextOfflineAvailableTime()
        {
            DateTime LastOfflineGame = JsonConvert.DeserializeObject<DateTime>(PlayerPrefs.GetString("Config.LOffG", JsonConvert.SerializeObject(new DateTime(2001, 1, 1))));
            TimeSpan remainingTime = LastOfflineGame.AddHours(6) - APIConnector.ApiConnector.CurrentUtc;

            // For example, a start at 10:00 with now at 17:00 gives −1h, shown as zero; with now
            // at 13:00 it gives 3h.
            if (remainingTime.TotalSeconds < 0)
                remainingTime = new TimeSpan();

            return remainingTime;
        }
        #endregion

    }

}
