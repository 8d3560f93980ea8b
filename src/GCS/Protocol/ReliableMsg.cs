/*
 * Base for the reliable message types; its own type code is 3.
 */
namespace GCS.Protocol
{
    public class ReliableMsg : BaseMsg
    {
        new public int __type = (int)MsgType.ReliableMsg;

        public ReliableMsg()
        {
        }
    }

}
