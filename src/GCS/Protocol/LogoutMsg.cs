/*
 * Type code 6 message with no payload, derived directly from BaseMsg.
 */
namespace GCS.Protocol
{
    public class LogoutMsg : BaseMsg
    {
        new public int __type = (int)MsgType.LogoutMsg;
    }

}
