/*
 * Shared helpers: a Base64 SHA-256 digest of a string's UTF-8 bytes, and a download that turns a
 * remote image into a sprite through one HttpClient reused by every call.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace EvvodexUnity.Internal
{
    public static class Utils
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public static string HashSHA256(string str)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(str)));
        }

        public static async Task<Sprite> LoadRemoteImageAsync(string url)
        {
            var bytes = await httpClient.GetByteArrayAsync(url);
            // LoadImage resizes this 1x1 texture to the decoded image, and the sprite then covers
            // all of it, pivoted at its centre.
            var texture = new Texture2D(1, 1);
            texture.LoadImage(bytes);
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
