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
		public int __type = 4;
	}
}
