/*
 * Converts wire messages to and from UTF-8 JSON bytes. DeserializeGCS reverses SerializeGCS, and
 * ToBase64 renders byte arrays as Base64 text. BaseMsg.DeserializeTyped uses DeserializeGCS for
 * every message type.
 */
using System.Text;
using Newtonsoft.Json;

namespace GCS.Protocol
{
    public static class MessageConvert
    {
        public static byte[] SerializeGCS(this object obj)
        {
            string json = JsonConvert.SerializeObject(obj);
            return Encoding.UTF8.GetBytes(json);
        }

        public static T DeserializeGCS<T>(this byte[] data)
        {
            string json = Encoding.UTF8.GetString(data);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToBase64(this byte[] data)
        {
            return System.Convert.ToBase64String(data);
        }
    }

}
