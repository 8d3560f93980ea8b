// Stand-in of the game's server: its state in memory and the data files it ships with.
using System;
using System.Collections.Generic;
using System.IO;
using APIConnector;
using EvvodexUnity.Internal;
using Newtonsoft.Json;

namespace Server
{
    /// <summary>
    /// A player's account: the game's own profile classes hold what the client is sent.
    /// Each area adds what it keeps in a part of its own.
    /// </summary>
    public partial class Account
    {
        public string UserId;
        public UserProfile Profile;
        public PrivelixGameCenter.IGCProfile Igc;
    }

    public class Session
    {
        public string UserId;
        public DateTime ValidUntil;
    }

    /// <summary>
    /// Everything the server knows; guard every read and write with Lock. Each area adds what it
    /// keeps in a part of its own.
    /// </summary>
    public partial class ServerState
    {
        public readonly object Lock = new object();
        public readonly string DataDir;
        public readonly string ApiUrl;
        public readonly Catalog Catalog;
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public readonly Dictionary<string, Session> Tokens = new Dictionary<string, Session>();

        public ServerState(string dataDir, string apiUrl)
        {
            DataDir = dataDir;
            ApiUrl = apiUrl.TrimEnd('/');
            Catalog = Read<Catalog>("catalog.json");
        }

        public T Read<T>(string file) =>
            JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(DataDir, file)), Api.Settings);

        public Account Find(string userId)
        {
            lock (Lock)
                return userId != null && Accounts.TryGetValue(userId, out var account) ? account : null;
        }

        public static string NewId() => Guid.NewGuid().ToString("N");
    }
}
