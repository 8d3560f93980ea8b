/*
 * Root of the wire message hierarchy. It holds only the integer __type tag, which every subclass
 * declares again. GetType parses the payload once just to read that tag, and this root
 * DeserializeTyped recognizes only code 0.
 */
using Newtonsoft.Json;

namespace GCS.Protocol
{
    public class BaseProtocolMsg
    {
        public enum MsgType
        {
            BaseProtocol = 0
        }

        public int __type;

        public BaseProtocolMsg()
        {

        }

        public static int GetType(byte[] data)
        {
            BaseProtocolMsg msg = MessageConvert.DeserializeGCS<BaseProtocolMsg>(data);
            return msg.__type;
        }

        public static BaseProtocolMsg DeserializeTyped(byte[] data)
        {
            MsgType type = (MsgType) GetType(data);

            if (type == MsgType.BaseProtocol)
                return MessageConvert.DeserializeGCS<BaseProtocolMsg>(data);
            else
                return null;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

}
