/*
 * Reliable message, type code 8, with a string type and a free-form JSON body.
 */
using Newtonsoft.Json.Linq;

namespace GCS.Protocol
{
    public class DirectMsg : ReliableMsg
    {
        new public int __type = (int)MsgType.DirectMsg;

        public string type;
        public JToken body;
    }

}
