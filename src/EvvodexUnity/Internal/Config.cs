/*
 * Provides the SDK settings as a ScriptableObject asset holding several profiles; currentProfile
 * picks the active one, and every getter reads through GetCurrentProfile, so changing that index
 * switches URLs, logging level and storage settings at once.
 */
using ULog;
using ULog.Loggers;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    [CreateAssetMenu(fileName = "EvvodexConfig", menuName = "Create EVVODEX Config")]
    public class Config : ScriptableObject
    {
        public class ConfiProfileDummy : ScriptableObject
        {
            public ConfigProfile profile;
        }

        [System.Serializable]
        public class ConfigProfile
        {
            public string key;
            [Header("Logging")]
            public LogLevel logLevel;
            [Header("URLs")]
            public string apiUrl = "http://localhost:4000";
            public string gamecenterUrl = "http://localhost:3000";
            [Header("Misc")]
            public string dataFileName = ".evvodex";
            public string uuidPrefix = "";
            public string callbackUrlBase = "com.company.app://evvodex";
        }

        public int currentProfile;
        public ConfigProfile[] profiles;

        public ConfigProfile GetCurrentProfile()
        {
            // An index outside the profiles array throws rather than falling back to another
            // profile.
            return profiles[currentProfile];
        }

        public string GetApiUrl()
        {
            return GetCurrentProfile().apiUrl;
        }

        public string GetGameCenterUrl()
        {
            return GetCurrentProfile().gamecenterUrl;
        }

        public string dataFileName => GetCurrentProfile().dataFileName;
        public string uuidPrefix => GetCurrentProfile().uuidPrefix;
        public string callbackUrlBase => GetCurrentProfile().callbackUrlBase;
        public LogLevel logLevel => GetCurrentProfile().logLevel;

        private static Config _instance;

        /// <summary>
        /// Loaded lazily from a Resources asset named EvvodexConfig and cached; if no such asset
        /// loads, null is returned and the load is tried again on the next access.
        /// </summary>
        public static Config Instance => _instance ?? (_instance = Resources.Load("EvvodexConfig") as Config);
    }
}
