// Stand-in of the game's server: the general api: login, init data, remote settings, server time, notices and the profile;
// the install report of the start screen; and /admin/*, standing in for the operators' panel (settings, notices, bans, events).
// Its messages are in the language the request names, from the game's language packs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using APIConnector;
using EvvodexUnity.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static EvvodexUnity.Internal.PrivelixGameCenter;

namespace Server
{
    public partial class Account
    {
        public string FcmToken;
    }

    public partial class ServerState
    {
        public TimeSpan TokenLifetime = TimeSpan.FromHours(12);

        /// <summary>
        /// Parts other areas add to each getInitData answer (special offers, events, the clan, a
        /// pending room); each runs inside Lock
        /// </summary>
        public readonly List<Action<Account, InitData>> InitDataParts = new List<Action<Account, InitData>>();

        List<Notice> notices;
        List<NoticeMessage> popups;
        Dictionary<string, JObject> remoteSettings;

        /// <summary>
        /// The notices shown at the start (Data/notices.json)
        /// </summary>
        public List<Notice> Notices
        {
            get
            {
                lock (Lock)
                {
                    if (notices == null)
                    {
                        notices = Read<List<Notice>>("notices.json");
                        notices.Where(x => x.createdAt == default).ToList().ForEach(x => x.createdAt = DateTime.UtcNow);
                    }
                    return notices;
                }
            }
            set { lock (Lock) notices = value; }
        }

        /// <summary>
        /// The pop-ups whose message is the forced server message (Data/popups.json)
        /// </summary>
        public List<NoticeMessage> Popups
        {
            get { lock (Lock) return popups ??= Read<List<NoticeMessage>>("popups.json"); }
            set { lock (Lock) popups = value; }
        }

        /// <summary>
        /// The remote settings by id; the game reads "default" (Data/remote-settings.json)
        /// </summary>
        public Dictionary<string, JObject> RemoteSettings
        {
            get { lock (Lock) return remoteSettings ??= Read<Dictionary<string, JObject>>("remote-settings.json"); }
        }

        /// <summary>
        /// The install reports: device id, market and app
        /// </summary>
        public readonly List<string[]> Installs = new List<string[]>();

        public Account FindByIdOrReferralCode(string id)
        {
            lock (Lock)
                return Find(id) ?? Accounts.Values.FirstOrDefault(x => string.Equals(x.Profile.referralCode, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class General
    {
        public static void Map(WebApplication app)
        {
            Api.Post(app, "/core/auth/login", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                var account = state.Find((string)body["userId"]);
                lock (state.Lock)
                {
                    if (account == null || account.LoginToken != (string)body["loginToken"])
                        throw new ApiError(401, "invalid-login", Say(context, "Login failed, please sign in again"));
                    CheckBan(context, account);
                    var token = ServerState.NewId();
                    var session = new Session { UserId = account.UserId, ValidUntil = DateTime.UtcNow + state.TokenLifetime };
                    state.Tokens[token] = session;
                    account.LastLogin = DateTime.UtcNow;
                    return new { token, validUntil = session.ValidUntil };
                }
            });

            Api.Post(app, "/general/getInitData", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<InitDataRequest>(context) ?? new InitDataRequest();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    CheckBan(context, account);
                    var data = new InitData
                    {
                        profile = account.Profile,
                        igcProfile = account.Igc,
                        serverTime = DateTime.UtcNow,
                        notices = state.Notices.Where(x => x.language == request.language &&
                            Versions.Within(request.clientVersion, x.minVersion, x.maxVersion) && OnPlatform(x.platforms, request.platform)).ToList(),
                        catalog = request.catalogVersion == state.Catalog.version ? null : state.Catalog,
                        friendsLimit = state.FriendsLimit,
                        specialPackages = new List<SpecialPackage>(),
                        events = new List<EventGame>()
                    };
                    foreach (var part in state.InitDataParts)
                        part(account, data);
                    return Copy(data);
                }
            });

            Api.Post(app, "/general/getRemoteSettings", context => Settings(context, "default"));
            Api.Get(app, "/core/general/remote-settings/{id}", context => Settings(context, (string)context.Request.RouteValues["id"]));

            Api.Get(app, "/general/utc", context => Task.FromResult<object>(DateTime.UtcNow));

            Api.Get(app, "/general/notices/popup", context =>
            {
                var state = Api.State(context);
                lock (state.Lock)
                    return Task.FromResult<object>(Copy(state.Popups.Where(x => x.expiry == null || x.expiry > DateTime.UtcNow).ToList()));
            });

            Api.Post(app, "/general/get-profile", context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                    return Task.FromResult<object>(Copy(account.Igc));
            });

            Api.Post(app, "/general/editName", async context =>
            {
                var account = Api.User(context);
                var name = ((string)await Api.Body(context) ?? "").Trim();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var profile = account.Profile;
                    if (name.Length < 3 || name.Length > 20)
                        throw new ApiError(400, "invalid-name", Say(context, "The name must have 3 to 20 letters"));
                    if (name.StartsWith("guest", StringComparison.OrdinalIgnoreCase))
                        throw new ApiError(400, "invalid-name", Say(context, "You cannot use this name"));
                    if (profile.nameChangesRemaining <= 0)
                        throw new ApiError(400, "no-name-changes", Say(context, "You cannot change your name anymore"));
                    if (state.Accounts.Values.Any(x => x != account && string.Equals(x.Profile.username, name, StringComparison.OrdinalIgnoreCase)))
                        throw new ApiError(400, "name-taken", Say(context, "This name is taken, please choose another one"));
                    profile.username = profile.displayName = name;
                    profile.guest = false;
                    profile.nameChangesRemaining--;
                    return new EditNameResult { newName = name, nameChangesRemaining = profile.nameChangesRemaining };
                }
            });

            Api.Post(app, "/general/registerFcmToken", async context =>
            {
                var account = Api.User(context);
                var token = (string)await Api.Body(context);
                if (string.IsNullOrWhiteSpace(token))
                    throw new ApiError(400, "invalid-token", Say(context, "Invalid request"));
                lock (Api.State(context).Lock)
                    account.FcmToken = token;
                Console.WriteLine($"[Push token] {account.UserId}: {token}");
                return "OK";
            });

            Api.Post(app, "/general/updateTutorialStep", async context =>
            {
                var account = Api.User(context);
                var step = (int?)(await Api.Body<JObject>(context))?["step"] ?? throw new ApiError(400, "invalid-step", Say(context, "Invalid request"));
                lock (Api.State(context).Lock)
                    account.Profile.tutorialStep = step;
                return new { tutorialStep = step };
            });

            // The install report of DownloadSubmit: 32 key bytes, then "uid;market;app" (each in
            // base64) scrambled with the key
            app.MapPost("/notification/submit_user", async context =>
            {
                var body = new MemoryStream();
                await context.Request.Body.CopyToAsync(body);
                var fields = Install(body.ToArray());
                if (fields == null)
                {
                    context.Response.StatusCode = 400;
                    await context.Response.WriteAsync("INVALID");
                    return;
                }
                var state = Api.State(context);
                lock (state.Lock)
                    state.Installs.Add(fields);
                Console.WriteLine($"[Install] device {fields[0]}, market {fields[1]}, app {fields[2]}");
                await context.Response.WriteAsync("OK");
            });

            MapAdmin(app);
        }

        /// <summary>
        /// The operators' panel: change the remote settings, the notices and pop-ups, ban a player,
        /// send a player an event. A player is named by user id or referral code.
        /// </summary>
        static void MapAdmin(WebApplication app)
        {
            Api.Post(app, "/admin/remote-settings/{id}", async context =>
            {
                var changes = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var id = (string)context.Request.RouteValues["id"];
                    if (!state.RemoteSettings.TryGetValue(id, out var settings))
                        state.RemoteSettings[id] = settings = new JObject();
                    foreach (var change in changes)
                        if (change.Value.Type == JTokenType.Null)
                            settings.Remove(change.Key);
                        else
                            settings[change.Key] = change.Value;
                    return settings.DeepClone();
                }
            });

            Api.Post(app, "/admin/notices", async context =>
            {
                var notices = await Api.Body<List<Notice>>(context) ?? new List<Notice>();
                notices.Where(x => x.createdAt == default).ToList().ForEach(x => x.createdAt = DateTime.UtcNow);
                var state = Api.State(context);
                lock (state.Lock)
                    state.Notices = notices;
                return notices.Count;
            });

            Api.Post(app, "/admin/popups", async context =>
            {
                var popups = await Api.Body<List<NoticeMessage>>(context) ?? new List<NoticeMessage>();
                var state = Api.State(context);
                lock (state.Lock)
                    state.Popups = popups;
                return popups.Count;
            });

            Api.Post(app, "/admin/ban/{user}", async context =>
            {
                var banned = (bool?)await Api.Body(context) ?? true;
                var state = Api.State(context);
                var account = Admin(context);
                lock (state.Lock)
                    account.Profile.banned = banned;
                return new { account.UserId, banned };
            });

            Api.Post(app, "/admin/push/{user}", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var account = Admin(context);
                Push.Send(Api.State(context), account.UserId, (string)body["type"] ?? throw new ApiError(400, "missing-type", "Invalid request"), body["body"]);
                return new { sentTo = account.UserId, online = Push.IsOnline(Api.State(context), account.UserId) };
            });
        }

        static Account Admin(HttpContext context) =>
            Api.State(context).FindByIdOrReferralCode((string)context.Request.RouteValues["user"]) ?? throw new ApiError(404, "user-not-found", "No user found");

        /// <summary>
        /// A new account of the device: a guest with the profile of Data/new-profile.json
        /// </summary>
        public static Account NewAccount(ServerState state, string uuid, string gameKey)
        {
            var now = DateTime.UtcNow;
            var account = new Account
            {
                UserId = ServerState.NewId(),
                Password = ServerState.NewId(),
                LoginToken = ServerState.NewId(),
                LastLogin = now,
                Profile = state.Read<UserProfile>("new-profile.json"),
            };
            account.Uuids.Add(uuid);
            account.Igc = new IGCProfile { createdAt = now, updatedAt = now, userId = account.UserId, uuid = uuid, guest = true, game = gameKey };
            var profile = account.Profile;
            profile.userId = account.UserId;
            profile.createdAt = now;
            profile.guest = true;
            profile.referralCode = state.NewReferralCode();
            profile.igcProfile = account.Igc;
            lock (state.Lock)
                state.Accounts[account.UserId] = account;
            Console.WriteLine($"[Sign-up] new account {account.UserId}, referral code {profile.referralCode}");
            return account;
        }

        /// <summary>
        /// Sends the player's changed game center profile as a profileUpdate event
        /// </summary>
        public static void PushIgcProfile(ServerState state, Account account)
        {
            JToken igc;
            lock (state.Lock)
                igc = Copy(account.Igc);
            Push.Send(state, account.UserId, "profileUpdate", new JObject { ["igcProfile"] = igc });
        }

        /// <summary>
        /// The value as it is now, to be answered after the lock is left
        /// </summary>
        public static JToken Copy(object value) => value == null ? JValue.CreateNull() : JToken.FromObject(value, JsonSerializer.Create(Api.Settings));

        static void CheckBan(HttpContext context, Account account)
        {
            if (account.Profile.banned)
                throw new ApiError(403, "account-banned", Say(context, "Your account is blocked, contact support by email if needed"));
        }

        static readonly Dictionary<string, Dictionary<string, string>> packs = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The text in the language of the request (its lang header), from the game's language packs
        /// </summary>
        public static string Say(HttpContext context, string key)
        {
            var language = ((string)context.Request.Headers["lang"] ?? "").ToLowerInvariant();
            Dictionary<string, string> pack;
            lock (packs)
                if (!packs.TryGetValue(language, out pack))
                {
                    var file = Path.Combine(ServerApp.ProjectRoot(), "src", "Resources", "Localization", "Packs", language + ".json");
                    packs[language] = pack = language.All(char.IsLetter) && File.Exists(file)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
            return pack.TryGetValue(key, out var text) ? text : key;
        }

        static Task<object> Settings(HttpContext context, string id)
        {
            var state = Api.State(context);
            lock (state.Lock)
                return Task.FromResult<object>(state.RemoteSettings.TryGetValue(id, out var settings)
                    ? settings.DeepClone()
                    : throw new ApiError(404, "settings-not-found", "No such settings"));
        }

        static bool OnPlatform(List<string> platforms, string platform) =>
            platforms == null || platforms.Count == 0 || platforms.Any(x => (platform ?? "").StartsWith(x, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The three fields of an install report, or null when it is not one
        /// </summary>
        static string[] Install(byte[] body)
        {
            if (body.Length <= 32)
                return null;
            var key = body.Take(32).ToList();
            var text = body.Skip(32).ToArray();
            DownloadSubmit.recode(text, key);
            var parts = Encoding.UTF8.GetString(text).Split(';');
            if (parts.Length != 3)
                return null;
            try
            {
                var fields = parts.Select(x => Encoding.UTF8.GetString(Convert.FromBase64String(x))).ToArray();
                return fields[0].Length > 0 && fields[2].Length > 0 && Enum.IsDefined(typeof(DownloadSubmit.MarketType), int.TryParse(fields[1], out var market) ? market : -1)
                    ? fields
                    : null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }

    public static class Versions
    {
        /// <summary>
        /// Whether the version is within the bounds (either may be left out)
        /// </summary>
        public static bool Within(string version, string min, string max) =>
            (string.IsNullOrEmpty(min) || Compare(version, min) >= 0) && (string.IsNullOrEmpty(max) || Compare(version, max) <= 0);

        public static int Compare(string a, string b) =>
            Version.TryParse(a, out var x) && Version.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
    }
}
