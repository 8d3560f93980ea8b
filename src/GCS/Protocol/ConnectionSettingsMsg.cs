/*
 * Message with type code 5. It carries a session id, ping and session timing values, a token, a
 * JWT and a server string.
 */
namespace GCS.Protocol
{
    public class ConnectionSettingsMsg : BaseMsg
    {
        new public int __type = (int)MsgType.ConnectionSettingsMsg;

        public string sessionId;
        public int pingInterval;
        public int pingTimeout;
        public int sessionTimeout;
        public ulong token;
        public string jwt;
        public string server;
    }

}
