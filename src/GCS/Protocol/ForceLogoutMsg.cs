/*
 * Reliable message with no fields beyond its tag; its type code is 100.
 */
namespace GCS.Protocol
{
    public class ForceLogoutMsg : ReliableMsg
    {
        new public int __type = (int)MsgType.ForceLogoutMsg;
    }
}
