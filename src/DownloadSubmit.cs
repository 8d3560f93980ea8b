/*
 * Reports the install once per device: Start checks a stored preference flag, and a coroutine
 * posts the device id, market number and app key, scrambled with a time-derived key. Only an "OK"
 * reply clears the flag and removes the object, so a failed post leaves the flag set and is
 * retried on a later launch.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public class DownloadSubmit : MonoBehaviour
{
    static MD5 md5 = MD5.Create();

    public bool FirstRun
    {
        // True while the key is absent; the stored value itself is never read.
        get { return !PlayerPrefs.HasKey("DownloadSubmit_FirstRun"); }
        set
        {
            if (value == false)
                PlayerPrefs.SetInt("DownloadSubmit_FirstRun", 0);
            else
                PlayerPrefs.DeleteKey("DownloadSubmit_FirstRun");

            PlayerPrefs.Save();
        }
    }

    public string AppKey = "Mencherz";
    const MarketType CurrentMarket = MarketType.GooglePlay;
    // Use this for initialization
    void Start()
    {
        if (FirstRun)
        {
            this.StartCoroutine(submitDownloader((int)CurrentMarket, SystemInfo.deviceUniqueIdentifier, AppKey));
            // Keeps the object alive across scene loads so the request can finish.
            DontDestroyOnLoad(this.gameObject);
        }
    }


    public static void recode(byte[] input, System.Collections.Generic.List<byte> key)
    {
        for (int i = 0; i < input.Length; i++)
        {
            // Applying recode twice with the same key restores the input: key byte 97 turns input
            // 81 into 113, and 113 back into 81.
            input[i] = (byte)((2 * key[i % key.Count] - input[i] + 256) % 256);
        }
    }

    IEnumerator submitDownloader(int marketId, string uid, string appName)
    {
        var key = new System.Collections.Generic.List<byte>();
        key.AddRange(md5.ComputeHash(BitConverter.GetBytes(DateTime.Now.Ticks)));
        string keyHex = string.Empty;
        foreach (var c in key)
        {
            keyHex += c.ToString("x2");
        }
        key.Clear();
        // The key becomes the 32 UTF-8 bytes of the hash's hex text.
        key.AddRange(Encoding.UTF8.GetBytes(keyHex));

        var elements = new[]
                {
                    uid,
                    marketId.ToString(),
                    appName
                };
        var enc = string.Empty;
        for (int i = 0; i < elements.Length; i++)
        {
            var res = Convert.ToBase64String(Encoding.UTF8.GetBytes(elements[i]));
            enc += res;
            if (i != elements.Length - 1)
                enc += ";";
        }
        var payload = Encoding.UTF8.GetBytes(enc);
        recode(payload, key);

        // The body is the 32 key bytes followed by the scrambled text, so the receiver can run
        // recode again to recover it.
        key.AddRange(payload);


        WWW www = new WWW("http://gameservice.example/notification/submit_user/", key.ToArray());


        yield return www;

        if (string.IsNullOrEmpty(www.error) && www.text == "OK")
        {
            print("First run init ok!");
            FirstRun = false;
            Destroy(this.gameObject);
        }
        www.Dispose();
    }

    /// <summary>
    /// Members are sent by position (GooglePlay is 4), so reordering them changes the number sent.
    /// </summary>
    public enum MarketType
    {
        Bazaar,
        Sibche,
        Myket,
        AppStore,
        GooglePlay
    }
}
