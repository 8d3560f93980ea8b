/*
 * Reliable message with a room id, tagged with type code 11.
 */
namespace GCS.Protocol
{
    public class RoomNotFoundMsg : ReliableMsg
    {
        new public int __type = (int)MsgType.RoomNotFoundMsg;
        public string roomId;
    }
}
