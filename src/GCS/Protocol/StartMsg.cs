/*
 * Start message holding user, credential and session fields.
 */
using Newtonsoft.Json;
namespace GCS.Protocol
{
	public class StartMsg : BaseMsg
	{
		public string userId;
		public string loginToken;
		public string jwt;
		public string sessionId;
		public ulong token;
		/// <summary>
		/// Hides BaseMsg's __type with the StartMsg code.
		/// </summary>
		new public int __type = (int)MsgType.StartMsg;
	}
}
