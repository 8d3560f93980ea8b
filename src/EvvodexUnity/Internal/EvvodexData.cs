/*
 * Holds the app's client state in one static instance and stores it as a Blowfish-encrypted JSON
 * file under Unity's persistent data path. Load must run first: it fixes the file path, reads the
 * length-prefixed key and ciphertext, then decrypts and deserializes them. It also marks a first
 * open after an update when the stored client version differs from Application.version. Save
 * serializes the current Instance with a new random key on each call. The extra helpers change
 * only memory, while Clear also saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ULog;
using UnityEngine;
using Object = System.Object;

namespace EvvodexUnity.Internal
{
    public class EvvodexData
    {
        /// <summary>
        /// Replaced wholesale by Load and Clear, so code holding an earlier reference keeps the
        /// previous object.
        /// </summary>
        public static EvvodexData Instance  = new EvvodexData();

        public string userId;
        public string token;
        public string loginToken;
        public DateTime tokenExpiry;
        public string clientVersion;

        public JObject remoteSettings = new JObject();
        public string remoteSettingsId = "default";
        public Dictionary<string, JToken> extra = new Dictionary<string, JToken>();

        private static ULogger logger = LogManager.GetLogger<EvvodexData>();
        private static string path;

        /// <summary>
        /// Private, so Json.NET's default settings leave it out of the file; it is true only in
        /// memory, for the run in which Load saw a version change.
        /// </summary>
        private bool firstOpenAfterUpdate;

        public bool IsFirstOpenAfterUpdate()
        {
            return firstOpenAfterUpdate;
        }

        public static void Load()
        {
            // The file name is the configured data file name followed by the uuid prefix, with
            // backslashes turned into forward slashes.
            path = Path.Combine(Application.persistentDataPath, Config.Instance.dataFileName + Config.Instance.uuidPrefix).Replace("\\", "/");

            logger.Trace("Loading data from: {0}", path);

            if (File.Exists(path))
            {
                try
                {
                    using (var fs = File.OpenRead(path))
                    {
                        // The layout read back is a 4-byte length, that many key bytes, another
                        // 4-byte length, then the ciphertext; a short read at any step throws into
                        // the catch below.
                        byte[] bytes = new byte[4];
                        if (fs.Read(bytes, 0, bytes.Length) < bytes.Length)
                            throw new ArgumentOutOfRangeException();
                        bytes = new byte[BitConverter.ToInt32(bytes, 0)];
                        if (fs.Read(bytes, 0, bytes.Length) < bytes.Length)
                            throw new ArgumentOutOfRangeException();
                        byte[] iv = bytes;
                        bytes = new byte[4];
                        if (fs.Read(bytes, 0, bytes.Length) < bytes.Length)
                            throw new ArgumentOutOfRangeException();
                        bytes = new byte[BitConverter.ToInt32(bytes, 0)];
                        if (fs.Read(bytes, 0, bytes.Length) < bytes.Length)
                            throw new ArgumentOutOfRangeException();
                        byte[] encrypted = bytes;

                        var blowFish = new BlowFishCS.BlowFish(iv);
                        encrypted = blowFish.Decrypt_ECB(encrypted);

                        // A JSON null deserializes to null, which is replaced by a default object.
                        Instance = JsonConvert.DeserializeObject<EvvodexData>(Encoding.UTF8.GetString(encrypted)) ?? new EvvodexData();
                    }

                    // The new version is saved at once, so the flag is raised only on the first
                    // Load after an update.
                    if (Application.version != Instance.clientVersion)
                    {
                        Instance.firstOpenAfterUpdate = true;
                        Instance.clientVersion = Application.version;
                        Save();
                    }
                }
                catch (Exception e)
                {
                    // Any read, decrypt or parse failure overwrites the file with whatever
                    // Instance holds, which is the defaults if nothing was loaded.
                    Debug.LogWarning("EvvodexData.Read: " + e);
                    Save();
                }
            }
            else
            {
                // Storing the current version on first run keeps the next Load from treating it as
                // an update.
                Instance.clientVersion = Application.version;
                Save();
            }
        }

        public static void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(Instance);
                // OpenWrite does not truncate, so a shorter write leaves old bytes past its end;
                // Load follows the stored lengths and never reads them.
                using (FileStream file = File.OpenWrite(path))
                {
                    // Each save draws 32 new random bytes, written after their length and then
                    // passed to the cipher, which Load reads back in the same order.
                    byte[] bytes = new byte[32];
                    using (var rng = new RNGCryptoServiceProvider())
                        rng.GetBytes(bytes);

                    var lengthBytes = BitConverter.GetBytes(bytes.Length);
                    file.Write(lengthBytes, 0, lengthBytes.Length);
                    file.Write(bytes, 0, bytes.Length);

                    var blowFish = new BlowFishCS.BlowFish(bytes);
                    var encrypted = blowFish.Encrypt_ECB(Encoding.UTF8.GetBytes(json));

                    lengthBytes = BitConverter.GetBytes(encrypted.Length);
                    file.Write(lengthBytes, 0, lengthBytes.Length);
                    file.Write(encrypted, 0, encrypted.Length);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged, and that includes a Save called before Load has set
                // path.
                logger.Error(e);
            }
        }

        public static void SetExtra(string key, Object val)
        {
            Instance.extra[key] = JToken.FromObject(val);
        }

        /// <summary>
        /// A missing key gives defaultValue; a present one goes through ToObject, which throws if
        /// the stored JSON does not fit T.
        /// </summary>
        public static T GetExtra<T>(string key, T defaultValue = default)
        {
            if (Instance.extra.TryGetValue(key, out var token))
                return token.ToObject<T>();
            return defaultValue;
        }

        public static bool RemoveExtra(string key)
        {
            return Instance.extra.Remove(key);
        }

        public static bool HasExtra(string key)
        {
            return Instance.extra.ContainsKey(key);
        }

        public static void Clear()
        {
            // Keeping clientVersion stops the next Load from reporting an update after a clear.
            Instance = new EvvodexData { clientVersion = Application.version };
            Save();
        }
    }
}
