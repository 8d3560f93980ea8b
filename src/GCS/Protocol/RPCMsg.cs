/*
 * Reliable message, type code 7, carrying a request id, a function name and a JSON body.
 */
using Newtonsoft.Json.Linq;

namespace GCS.Protocol
{
    public class RPCMsg : ReliableMsg
    {

        new public int __type = (int)MsgType.RPCMsg;

        public string reqId;
        public string func;

        public JToken body;
    }

}
