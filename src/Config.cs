/*
 * Keeps player settings in PlayerPrefs and saves after every write. It also rations offline games
 * to three per six-hour window, whose start time is stored as JSON. The count is refilled only in
 * getRemainingOfflineGames, so that should run before useOfflineGameTicket reads the count.
 */
using System;
using APIConnector;
using Newtonsoft.Json;
using UnityEngine;

public class Config
{
	public static bool inGameTipEnabled
	{
		get
		{
			return PlayerPrefs.GetInt("Config.inGameTipEnabled", 1) == 1;
		}
		set
		{
			PlayerPrefs.SetInt("Config.inGameTipEnabled", value ? 1 : 0);
			PlayerPrefs.Save();
		}
	}

    public static int rateDialogShowCount
    {
        get
        {
            return PlayerPrefs.GetInt("Config.rateDialogShowCount", 0);
        }
        set
        {
            PlayerPrefs.SetInt("Config.rateDialogShowCount", value);
            PlayerPrefs.Save();
        }
    }

    public static bool isMute
    {
        get
        {
            return PlayerPrefs.GetInt("Config.isMute", 0) == 1;
        }
        set
        {
            PlayerPrefs.SetInt("Config.isMute", value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static int getRemainingOfflineGames()
    {
        int remaining = PlayerPrefs.GetInt("Config.ROffG", 3);
        // With nothing stored, the default is a far-past date, so a first check refills the count
        // to three.
        string DTS = PlayerPrefs.GetString("Config.LOffG", JsonConvert.SerializeObject(new DateTime(2001, 1, 1)));
        DateTime dt = JsonConvert.DeserializeObject<DateTime>(DTS);

        if (dt.AddHours(6) <= ApiConnector.CurrentUtc)
        {
            remaining = 3;
            PlayerPrefs.SetInt("Config.ROffG", remaining);
            PlayerPrefs.Save();
        }

        return remaining;
    }

    public static void useOfflineGameTicket()
    {
        int remaining = PlayerPrefs.GetInt("Config.ROffG", 3);

        // Only a spend from the full count stamps the window start. For example, spending at 10:00
        // with 3 left stores 10:00, and any check from 16:00 on resets the count to 3.
        if (remaining == 3)
        {
            PlayerPrefs.SetString("Config.LOffG", JsonConvert.SerializeObject(ApiConnector.CurrentUtc));
        }

        if (remaining > 0)
        {
            remaining--;
        }

        PlayerPrefs.SetInt("Config.ROffG", remaining);
        PlayerPrefs.Save();
    }

    public static TimeSpan getNextOfflineAvailableTime()
    {
        string DTS = PlayerPrefs.GetString("Config.LOffG", JsonConvert.SerializeObject(new DateTime(2001, 1, 1)));
        DateTime dt = JsonConvert.DeserializeObject<DateTime>(DTS);
        TimeSpan time = dt.AddHours(6) - ApiConnector.CurrentUtc;

        // Clamped to zero once the window is over; for example, a 10:00 start checked at 13:30
        // gives 2:30.
        if (time.TotalSeconds < 0)
        {
            time = new TimeSpan();
        }

        return time;
    }
}
