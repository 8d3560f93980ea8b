/*
 * Reliable message with a room id, tagged with type code 13.
 */
namespace GCS.Protocol
{
    public class RoomCheckMsg : ReliableMsg
    {
        new public int __type = (int)MsgType.RoomCheckMsg;
        public string roomId;
    }
}
