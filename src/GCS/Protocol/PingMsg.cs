/*
 * Message with no payload, tagged with type code 2.
 */
namespace GCS.Protocol
{
    public class PingMsg : BaseMsg
    {

        new public int __type = (int)MsgType.PingMsg;

        public PingMsg()
        {
        }
    }

}
