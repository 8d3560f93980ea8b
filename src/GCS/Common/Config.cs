/*
 * Stores each preference as a JSON string under its PlayerPrefs key and flushes PlayerPrefs to
 * disk after every write or removal. Values are read back through the same Json.NET serializer. A
 * missing key or unparsable text yields the caller's default.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace GCS.Common
{
    /// <summary>
    /// Preferences of any type, kept as JSON in PlayerPrefs and saved on every change
    /// </summary>
    public static class Config
    {
        public static T GetPref<T>(string key, T defaultValue = default)
        {
            if (!PlayerPrefs.HasKey(key))
                return defaultValue;
            try
            {
                // A stored JSON null deserializes to default(T), not to defaultValue.
                return JsonConvert.DeserializeObject<T>(PlayerPrefs.GetString(key));
            }
            catch (JsonException e)
            {
                Debug.LogWarning("Config.GetPref " + key + ": " + e.Message);
                return defaultValue;
            }
        }

        public static void SetPref<T>(string key, T value)
        {
            PlayerPrefs.SetString(key, JsonConvert.SerializeObject(value));
            // Saving on every call costs a disk write each time, which matters for prefs set
            // often.
            PlayerPrefs.Save();
        }

        public static void RemovePref(string key)
        {
            PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
        }

        public static bool HasPref(string key)
        {
            return PlayerPrefs.HasKey(key);
        }
    }
}
