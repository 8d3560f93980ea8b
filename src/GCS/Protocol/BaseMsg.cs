/*
 * Base class for the client's protocol messages. It adds msgId and ackId to the type tag and lists
 * every message type code. DeserializeTyped reads the numeric __type from a UTF-8 JSON payload,
 * then parses the same bytes again as the matching class. A new message type therefore needs both
 * an enum entry and a branch there.
 */
using UnityEngine;

namespace GCS.Protocol
{
    public class BaseMsg : BaseProtocolMsg
    {
        /// <summary>
        /// Values count up from 0 to 13 in this order, and ForceLogoutMsg is fixed at 100.
        /// Inserting or reordering entries changes the codes on the wire.
        /// </summary>
        new public enum MsgType
        {
            BaseProtocol = 0,
            BaseMsg,
            PingMsg,
            ReliableMsg,
            StartMsg,
            ConnectionSettingsMsg,
            LogoutMsg,
            RPCMsg,
            DirectMsg,
            RoomMsg,
            ImmediateRoomMsg,
            RoomNotFoundMsg,
            NotMemberOfRoomMsg,
            RoomCheckMsg,
            ForceLogoutMsg = 100
        }

        /// <summary>
        /// Hides the base field; each message class declares its own __type with its own code, here
        /// 1.
        /// </summary>
        new public int __type = (int) MsgType.BaseMsg;

        public int msgId;
        public int ackId;
        
        public BaseMsg()
        {
        }

        /// <summary>
        /// For example, a payload with "__type":9 comes back as a RoomMsg, and a code such as 14
        /// returns null. This method hides the base version, so a call made through BaseProtocolMsg
        /// recognizes only code 0.
        /// </summary>
        new public static BaseProtocolMsg DeserializeTyped(byte[] data)
        {
            MsgType type = (MsgType)GetType(data);

            if (type == MsgType.BaseProtocol)
                return MessageConvert.DeserializeGCS<BaseProtocolMsg>(data);

            else if (type == MsgType.BaseMsg)
                return MessageConvert.DeserializeGCS<BaseMsg>(data);

            else if (type == MsgType.PingMsg)
                return MessageConvert.DeserializeGCS<PingMsg>(data);

            else if (type == MsgType.ReliableMsg)
                return MessageConvert.DeserializeGCS<ReliableMsg>(data);

            else if (type == MsgType.StartMsg)
                return MessageConvert.DeserializeGCS<StartMsg>(data);

            else if (type == MsgType.ConnectionSettingsMsg)
                return MessageConvert.DeserializeGCS<ConnectionSettingsMsg>(data);

            else if (type == MsgType.LogoutMsg)
                return MessageConvert.DeserializeGCS<LogoutMsg>(data);

            else if (type == MsgType.RPCMsg)
                return MessageConvert.DeserializeGCS<RPCMsg>(data);

            else if (type == MsgType.DirectMsg)
                return MessageConvert.DeserializeGCS<DirectMsg>(data);

            else if (type == MsgType.RoomMsg)
                return MessageConvert.DeserializeGCS<RoomMsg>(data);

            else if (type == MsgType.ImmediateRoomMsg)
                return MessageConvert.DeserializeGCS<ImmediateRoomMsg>(data);

            else if (type == MsgType.RoomNotFoundMsg)
                return MessageConvert.DeserializeGCS<RoomNotFoundMsg>(data);

            else if (type == MsgType.NotMemberOfRoomMsg)
                return MessageConvert.DeserializeGCS<NotMemberOfRoomMsg>(data);

            else if (type == MsgType.RoomCheckMsg)
                return MessageConvert.DeserializeGCS<RoomCheckMsg>(data);

            else if (type == MsgType.ForceLogoutMsg)
                return MessageConvert.DeserializeGCS<ForceLogoutMsg>(data);

            else
                return null;
        }

    }
}
