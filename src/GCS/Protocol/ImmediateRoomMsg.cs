/*
 * Type code 10: room id, sender id and JSON body. It derives from BaseMsg rather than ReliableMsg.
 */
using Newtonsoft.Json.Linq;

namespace GCS.Protocol
{
    public class ImmediateRoomMsg : BaseMsg
    {
        new public int __type = (int)MsgType.ImmediateRoomMsg;

        public string roomId;
        public string senderId;
        public JToken body;
    }
}
