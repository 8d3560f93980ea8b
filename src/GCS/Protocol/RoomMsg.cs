/*
 * Reliable room message, type code 9, holding a room id, a sender id and a JSON body.
 */
using Newtonsoft.Json.Linq;

namespace GCS.Protocol
{
    public class RoomMsg : ReliableMsg
    {

        new public int __type = (int)MsgType.RoomMsg;

        public string roomId;
        public string senderId;

        public JToken body;
    }

}
