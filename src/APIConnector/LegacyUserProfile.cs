/*
 * Reads, writes and deletes an older profile record stored as Blowfish-ECB-encrypted JSON in
 * .mench.dat under Unity's persistent data path. The key is the SHA-256 hash of the device's
 * unique identifier followed by "mench", so reading the file back needs the same device
 * identifier. Load returns null when the file is missing or cannot be decrypted or parsed. Save
 * and Clear log failures instead of throwing.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Text;
using UnityEngine;

namespace APIConnector
{
    [System.Serializable]
    public class LegacyUserProfile
    {
        public string name;
        public string menchId;
        public string password;

        public static LegacyUserProfile Load()
        {
            var localAppDataPath = Application.persistentDataPath;
            // Backslashes are turned into forward slashes so the path uses one separator style on
            // every platform.
            var path = System.IO.Path.Combine(localAppDataPath, ".mench.dat").Replace("\\", "/");
            Debug.Log("Legacy path: " + path);
            if (System.IO.File.Exists(path))
            {
                var blowfish = new BlowFishCS.BlowFish(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier + "mench")));
                try
                {
                    var bin = System.IO.File.ReadAllBytes(path);
                    bin = blowfish.Decrypt_ECB(bin);
                    var json = Encoding.UTF8.GetString(bin);
                    var parsed = JsonConvert.DeserializeObject<LegacyUserProfile>(json);
                    if (string.IsNullOrEmpty(parsed.password))
                    {
                        // A profile without a password gets one derived from the device id: the
                        // first 16 characters of the 44-character Base64 SHA-256 hash. The
                        // filled-in value is returned but not written back to the file.
                        parsed.password = hash(SystemInfo.deviceUniqueIdentifier).Substring(0, 16);
                    }
                    return parsed;
                }
                catch
                {
                    Debug.LogError("Couldn't load legacy profile data");
                }
            }
            return null;
        }

        private static string hash(string data)
        {
            return System.Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// Overwrites the whole file with the current fields, encrypted with the same key that Load
        /// uses.
        /// </summary>
        public void Save()
        {
            var localAppDataPath = Application.persistentDataPath;
            var path = System.IO.Path.Combine(localAppDataPath, ".mench.dat").Replace("\\", "/");
            Debug.Log("Legacy path: " + path);
            try
            {
                var blowfish = new BlowFishCS.BlowFish(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier + "mench")));
                var json = JsonConvert.SerializeObject(this);
                var bin = Encoding.UTF8.GetBytes(json);
                bin = blowfish.Encrypt_ECB(bin);
                System.IO.File.WriteAllBytes(path, bin);
            }
            catch
            {
                Debug.LogError("Couldn't save legacy profile data");
            }
        }

        /// <summary>
        /// Removes the file only if it exists; any error is logged.
        /// </summary>
        public static void Clear()
        {
            var localAppDataPath = Application.persistentDataPath;
            var path = System.IO.Path.Combine(localAppDataPath, ".mench.dat").Replace("\\", "/");
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                    Debug.Log("Cleared LegacyUserProfile");
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError(e + string.Empty);
            }
        }
    } // class LegacyUserProfile
}
