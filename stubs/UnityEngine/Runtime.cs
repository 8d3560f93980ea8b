// Stand-in of the Unity engine (UnityEngine): project settings, Application, Screen, SystemInfo, Time, PlayerPrefs, Debug.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    internal static class ProjectSettings
    {
        internal static string Root = ".", DataDir = ".";
        internal static string Identifier = "", Version = "", ProductName = "", CompanyName = "";
        internal static int ScreenWidth = 1080, ScreenHeight = 1920;
        internal static string[] Scenes = new string[0];
        // Host names the device resolves elsewhere (name -> host[:port]), as a phone's hosts file would
        internal static Dictionary<string, string> Hosts = new Dictionary<string, string>();
        internal static Assembly[] ScriptAssemblies = new Assembly[0];

        internal static void Load(string root, string dataDir, Assembly[] scripts)
        {
            Root = Path.GetFullPath(root);
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            ScriptAssemblies = scripts ?? new Assembly[0];
            string file = Path.Combine(Root, "ProjectSettings", "ProjectSettings.json");
            var json = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            Identifier = (string)json["identifier"] ?? "";
            Version = (string)json["version"] ?? "";
            ProductName = (string)json["productName"] ?? "";
            CompanyName = (string)json["companyName"] ?? "";
            ScreenWidth = (int?)json["screenWidth"] ?? 1080;
            ScreenHeight = (int?)json["screenHeight"] ?? 1920;
            Scenes = (json["scenes"] as JArray)?.ToObject<string[]>() ?? new string[0];
            Hosts = (json["hosts"] as JObject)?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum SystemLanguage { English = 10, Persian = 41, Unknown = 43 }

    public static class Application
    {
        internal static bool quitRequested;
        internal static string lastOpenedUrl;

        public static string identifier => ProjectSettings.Identifier;
        public static string version => ProjectSettings.Version;
        public static string productName => ProjectSettings.ProductName;
        public static string companyName => ProjectSettings.CompanyName;
        public static string persistentDataPath => ProjectSettings.DataDir;
        /// <summary>
        /// These are fixed answers whatever the host machine: a playing Android build that is not
        /// the editor, on a local network, set to English.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => true;
        public static RuntimePlatform platform => RuntimePlatform.Android;
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// This only records the URL and prints it, where Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url)
        {
            lastOpenedUrl = url;
            Console.WriteLine("OpenURL: " + url);
        }
        /// <summary>
        /// This only sets quitRequested here, where Unity shuts the player down.
        /// </summary>
        public static void Quit() => quitRequested = true;

        internal static void Reset()
        {
            quitRequested = false;
            lastOpenedUrl = null;
            runInBackground = false;
            targetFrameRate = -1;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Screen
    {
        public static int width => ProjectSettings.ScreenWidth;
        public static int height => ProjectSettings.ScreenHeight;
        /// <summary>
        /// The dpi is fixed, width and height come from the project settings rather than a real
        /// display, and the setters below only store values.
        /// </summary>
        public static float dpi => 420f;
        public static bool fullScreen { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public static class SystemInfo
    {
        static string deviceId;

        /// <summary>
        /// The identifier is kept as a random hex GUID in DeviceId.txt under the data folder, so it
        /// lasts across runs until that file is removed, whereas Unity derives it from the device.
        /// </summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                if (deviceId != null) return deviceId;
                string file = Path.Combine(ProjectSettings.DataDir, "DeviceId.txt");
                if (File.Exists(file)) deviceId = File.ReadAllText(file).Trim();
                if (string.IsNullOrEmpty(deviceId))
                {
                    deviceId = Guid.NewGuid().ToString("N");
                    File.WriteAllText(file, deviceId);
                }
                return deviceId;
            }
        }
        public static string deviceModel => "Stand-in Phone";
        public static string operatingSystem => "Android OS 10 / API-29";

        internal static void Reset() => deviceId = null;
    }

    public static class Time
    {
        public static float time => Engine.time;
        public static float deltaTime => Engine.deltaTime;
        public static float unscaledTime => Engine.unscaledTime;
        public static float unscaledDeltaTime => Engine.unscaledDeltaTime;
        public static float realtimeSinceStartup => Engine.fixedStep > 0f ? Engine.realtime : (float)Engine.clock.Elapsed.TotalSeconds;
        public static int frameCount => Engine.frameCount;
        public static float timeScale
        {
            get => Engine.timeScale;
            set => Engine.timeScale = Math.Max(0f, value);
        }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static string File_ => Path.Combine(ProjectSettings.DataDir, "PlayerPrefs.json");

        internal static void Load()
        {
            lock (values)
            {
                values.Clear();
                if (!File.Exists(File_)) return;
                foreach (var p in JObject.Parse(File.ReadAllText(File_)))
                    values[p.Key] = p.Value.Type == JTokenType.Integer ? (object)(int)p.Value
                        : p.Value.Type == JTokenType.Float ? (float)p.Value : (string)p.Value;
            }
        }

        /// <summary>
        /// This writes PlayerPrefs.json in the data folder instead of the platform store that Unity
        /// uses.
        /// </summary>
        public static void Save()
        {
            lock (values)
            {
                var json = new JObject();
                foreach (var p in values) json[p.Key] = JToken.FromObject(p.Value);
                File.WriteAllText(File_, json.ToString(Formatting.Indented));
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }
        static void Set(string key, object value)
        {
            lock (values) values[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static bool HasKey(string key) { lock (values) return values.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (values) values.Remove(key); }
        public static void DeleteAll() { lock (values) values.Clear(); }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object gate = new object();
        internal static bool print = true;
        internal static event Action<LogType, string> logged;

        internal static void Write(LogType type, string message)
        {
            if (print)
                lock (gate) Console.WriteLine($"[{type}] {message}");
            logged?.Invoke(type, message);
        }

        static string Text(object message) => message?.ToString() ?? "Null";

        public static void Log(object message) => Write(LogType.Log, Text(message));
        /// <summary>
        /// The context object is ignored here, whereas in the Unity editor it highlights that
        /// object when the message is selected.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString());
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception.ToString());
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message)); }
        /// <summary>
        /// This draws nothing here, whereas Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f) { }
    }
}
