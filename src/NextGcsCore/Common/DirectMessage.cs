using Newtonsoft.Json.Linq;

namespace NextGcsCore.Common
{
    /// <summary>
    /// An event pushed to the player: its type and body
    /// </summary>
    public class DirectMessage
    {
        public string type;
        public JToken body;
    }
}
