using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvvodexUnity.Utils
{
    /// <summary>
    /// A packet of the push socket: a type letter, a hexadecimal id, ';' and the data
    /// (P ping, O pong, S settings, E event, A event to acknowledge, Q query, R query reply, K acknowledgement)
    /// </summary>
    public class NetworkEventPacket
    {
        public char type;
        public long id;
        public string data;

        public NetworkEventPacket(char type, long id, string data)
        {
            this.type = type;
            this.id = id;
            this.data = data;
        }

        public NetworkEventPacket(string str)
        {
            var cursor = new StringCursor(str);
            type = cursor.IsEnded ? ' ' : cursor.Read(1)[0];
            var idText = cursor.ReadTo(';');
            id = idText.Length > 0 ? long.Parse(idText, System.Globalization.NumberStyles.HexNumber) : 0;
            data = cursor.ReadToEnd();
        }

        public static NetworkEventPacket Ping() => new NetworkEventPacket('P', 0, "");

        public static NetworkEventPacket Pong() => new NetworkEventPacket('O', 0, "");

        public static NetworkEventPacket EventAck(long id) => new NetworkEventPacket('K', id, "");

        public static NetworkEventPacket QueryAck(long id, string userId) => new NetworkEventPacket('K', id, userId);

        public static NetworkEventPacket Query(long id, string userId) => new NetworkEventPacket('R', id, userId);

        public Dictionary<string, string> GetDataDictionary()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
        }

        public string Serialize() => type + id.ToString("X") + ';' + data;
    }
}
