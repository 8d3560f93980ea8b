/*
 * Reliable message carrying a room id; its type code is 12.
 */
namespace GCS.Protocol
{
    public class NotMemberOfRoomMsg : ReliableMsg
    {
        new public int __type = (int)MsgType.NotMemberOfRoomMsg;
        public string roomId;
    }
}
