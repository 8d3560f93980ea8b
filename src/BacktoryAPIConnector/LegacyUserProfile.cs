/*
 * Stores a profile of name, id and password as BlowFish ECB-encrypted JSON in a hidden file under
 * the persistent data path. The key is the SHA-256 of the device unique identifier plus a fixed
 * suffix, so Load reads what Save wrote with the same identifier. Load returns null when the file
 * is missing or when any read, decrypt or parse step throws, and it fills an empty password from
 * the device id. Save logs rather than throws on failure, and Clear deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BlowFishCS;
using Newtonsoft.Json;
using UnityEngine;

namespace BacktoryAPIConnector
{
[Serializable]
public class LegacyUserProfile {
	public string name = null;
	public string menchId = null;
	public string password = null;

	/// <summary>
	/// Returns the Base64 text of the 32-byte digest, which is 44 characters long; Load keeps only
	/// its first 16.
	/// </summary>
	private static string hash(string data)
	{
		SHA256 sha256 = new SHA256Managed();
		byte[] hashValue = sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
		return Convert.ToBase64String(hashValue);
	}

	public static LegacyUserProfile Load()
	{
		var path = Application.persistentDataPath;
		var path2 = Path.Combine(path, ".mench.dat");
        // Backslashes are turned into forward slashes, so the path uses forward slashes only.
        var path3 = path2.Replace("\\", "/");
        Debug.Log( "Legacy path: " + path3);
		if (File.Exists(path3)) {
			var dataKey = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier + "mench"));
			var bf = new BlowFish(dataKey);
			try {
				var bytes = File.ReadAllBytes(path3);
				bytes = bf.Decrypt_ECB(bytes);
				var json = Encoding.UTF8.GetString(bytes);
				var result = JsonConvert.DeserializeObject<LegacyUserProfile>(json);
				if(string.IsNullOrEmpty(result.password)) {
					result.password = hash(SystemInfo.deviceUniqueIdentifier).Substring(0,16);
				}

				return result;
			} catch {
				Debug.LogError("Couldn't load legacy profile data");
			}
		}
		return null;
	}

	public void Save()
	{
		var path = Application.persistentDataPath;
		var path2 = Path.Combine(path, ".mench.dat");
        var path3 = path2.Replace("\\", "/");
        Debug.Log( "Legacy path: " + path3);
		try {
			var dataKey = SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(SystemInfo.deviceUniqueIdentifier + "mench"));
			var bf = new BlowFish(dataKey);
			var json = JsonConvert.SerializeObject(this);
			var bytes = Encoding.UTF8.GetBytes(json);
			bytes = bf.Encrypt_ECB(bytes);
			File.WriteAllBytes(path3, bytes);
		}
		catch {
			Debug.LogError("Couldn't save legacy profile data");
		}
	}

	public static void Clear()
	{
		var path = Application.persistentDataPath;
		var file = Path.Combine(path, ".mench.dat").Replace("\\", "/");

		try {
			if (File.Exists(file)) {
				File.Delete(file);
				Debug.Log("Cleared LegacyUserProfile");
			}
		} catch(Exception e) {
			Debug.LogError(e + "");
		}
	}
}
}
