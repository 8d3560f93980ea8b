// Stand-in of the game's server: the game center (/v1/*): sign-up, login tokens, recovery, e-mail and Telegram links, payments.
// Its error messages are keys of the game's language packs, which the client's PrivelixGameCenter translates.
// What the real one sends by mail or Telegram (codes) it prints on the console; its Telegram links point at
// /telegram/start here, and opening one (e.g. with curl) stands in for pressing Start in the Telegram bot.
// Its payment gateway takes no payment: every payment stays unpaid unless code among the tests sets it paid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using static EvvodexUnity.Internal.PrivelixGameCenter;

namespace Server
{
    public partial class Account
    {
        public readonly List<string> Uuids = new List<string>();
        public string Password, LoginToken;
        public DateTime LastLogin;

        /// <summary>
        /// A one-time password: handed out for a login by the device, or a recovery code
        /// </summary>
        public string TempPass;
        public DateTime TempPassExpiry;

        public string EmailCode;
        public DateTime EmailCodeExpiry, EmailResendAfter;
    }

    /// <summary>
    /// A Telegram confirmation waiting for its link to be opened: a recovery (SSO) of a device or
    /// a link to an account; Username is the Telegram user who confirmed
    /// </summary>
    public class TelegramRequest
    {
        public string Uuid, UserId, Username;
    }

    public class PaymentRecord
    {
        public string UserId;
        public ZarinpalHelper.Payment Payment;
    }

    public partial class ServerState
    {
        public readonly Dictionary<string, TelegramRequest> TelegramRequests = new Dictionary<string, TelegramRequest>();
        public readonly Dictionary<string, PaymentRecord> Payments = new Dictionary<string, PaymentRecord>();
        public TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
        public TimeSpan EmailResendWait = TimeSpan.FromMinutes(2);
        int nextReferral = 0x1000;

        /// <summary>
        /// A code as the player types it from a mail or Telegram
        /// </summary>
        public static string NewCode() => System.Random.Shared.Next(100000, 1000000).ToString();

        public string NewReferralCode()
        {
            lock (Lock)
                return "MNZ" + (nextReferral += System.Random.Shared.Next(1, 64)).ToString("X");
        }
    }

    public static class GameCenter
    {
        public static void Map(WebApplication app)
        {
            Api.Post(app, "/v1/auth/sign-up", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var uuid = Required(body, "uuid");
                var gameKey = Required(body, "gameKey");
                var state = Api.State(context);
                var account = General.NewAccount(state, uuid, gameKey);
                return new SignUpResponse { userId = account.UserId, password = account.Password, loginToken = account.LoginToken, newUser = true };
            });

            Api.Post(app, "/v1/auth/check-recovery", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var userId = (string)body["userId"];
                var email = ((string)body["email"])?.Trim();
                var telegram = TelegramName((string)body["telegramUsername"]);
                var uuid = (string)body["uuid"];
                var byDevice = userId == null && email == null && telegram == null;
                var state = Api.State(context);
                lock (state.Lock)
                    return state.Accounts.Values
                        .Where(x => byDevice ? x.Uuids.Contains(uuid)
                            : x.UserId == userId || SameEmail(x.Igc.email, email) || x.Igc.telegramLinked && x.Igc.telegramUsername == telegram)
                        .OrderByDescending(x => x.LastLogin)
                        .Select(x => RecoveryUserOf(x, uuid, email, telegram))
                        .ToList();
            });

            Api.Post(app, "/v1/auth/request-recovery", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                var account = state.Find((string)body["userId"]) ?? throw new ApiError(404, "user-not-found", "No user found");
                var uuid = (string)body["uuid"];
                var method = Enum.TryParse<RecoveryMethod>((string)body["method"], true, out var m) ? m : (RecoveryMethod?)null;
                var code = ServerState.NewCode();
                lock (state.Lock)
                {
                    switch (method)
                    {
                        case RecoveryMethod.UUID when account.Uuids.Contains(uuid):
                            account.TempPass = ServerState.NewId();
                            account.TempPassExpiry = DateTime.UtcNow + state.CodeLifetime;
                            return new RecoveryResponse { userId = account.UserId, tempPass = account.TempPass, tempPassExpiration = account.TempPassExpiry };
                        case RecoveryMethod.Email when account.Igc.email != null:
                            Console.WriteLine($"[E-mail to {account.Igc.email}] Your recovery code: {code}");
                            break;
                        case RecoveryMethod.Telegram when account.Igc.telegramLinked:
                            Console.WriteLine($"[Telegram to @{account.Igc.telegramUsername}] Your recovery code: {code}");
                            break;
                        default:
                            throw new ApiError(400, "method-not-available", "This way of recovery is not available for this account");
                    }
                    account.TempPass = code;
                    account.TempPassExpiry = DateTime.UtcNow + state.CodeLifetime;
                    return new RecoveryResponse { userId = account.UserId, tempPassExpiration = account.TempPassExpiry };
                }
            });

            Api.Post(app, "/v1/auth/get-login-token", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                var account = state.Find((string)body["userId"]) ?? throw new ApiError(404, "user-not-found", "No user found");
                var password = ((string)body["password"])?.Trim();
                var uuid = (string)body["uuid"];
                lock (state.Lock)
                {
                    if (password == null || password != account.Password && password != account.TempPass)
                        throw new ApiError(401, "wrong-password", "The code is not correct");
                    if (password == account.TempPass)
                    {
                        account.TempPass = null;
                        if (account.TempPassExpiry < DateTime.UtcNow)
                            throw new ApiError(401, "code-expired", "The code has expired, please ask for a new one");
                    }
                    if (uuid != null && !account.Uuids.Contains(uuid))
                        account.Uuids.Add(uuid);
                    return new LoginTokenResponse { loginToken = account.LoginToken };
                }
            });

            Api.Post(app, "/v1/auth/request-sso-login", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                if (!string.Equals((string)body["method"], "telegram", StringComparison.OrdinalIgnoreCase))
                    throw new ApiError(400, "method-not-available", "Invalid request");
                var (token, url) = TelegramLink(context, new TelegramRequest { Uuid = Required(body, "uuid") });
                return new { url, ssoToken = token };
            });

            Api.Post(app, "/v1/auth/prepare-sso-login", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var token = (string)body["ssoToken"] ?? "";
                    if (!state.TelegramRequests.TryGetValue(token, out var request) || request.Uuid != (string)body["uuid"])
                        throw new ApiError(404, "sso-not-found", "This login has expired, please try again");
                    if (request.Username == null)
                        throw new ApiError(400, "sso-not-confirmed", "The login was not confirmed in Telegram");
                    state.TelegramRequests.Remove(token);
                    var account = state.Accounts.Values.FirstOrDefault(x => x.Igc.telegramLinked && x.Igc.telegramUsername == request.Username)
                        ?? throw new ApiError(404, "user-not-found", "No account is linked to this Telegram account");
                    account.TempPass = ServerState.NewId();
                    account.TempPassExpiry = DateTime.UtcNow + state.CodeLifetime;
                    return new RecoveryResponse { userId = account.UserId, tempPass = account.TempPass, tempPassExpiration = account.TempPassExpiry };
                }
            });

            Api.Post(app, "/v1/auth/link-telegram", async context =>
            {
                var account = User(context, await Api.Body<JObject>(context));
                return new { TelegramLink(context, new TelegramRequest { UserId = account.UserId }).url };
            });

            // The Telegram bot's Start button: confirms a recovery or a link as the Telegram user
            // of the query (username, "player" when left out)
            app.MapGet("/telegram/start", async context =>
            {
                var state = Api.State(context);
                var username = TelegramName(context.Request.Query["username"]) ?? "player";
                string answer, pushTo = null;
                lock (state.Lock)
                {
                    if (!state.TelegramRequests.TryGetValue(context.Request.Query["token"].ToString(), out var request))
                        answer = "This link has expired.";
                    else if (request.UserId == null)
                    {
                        request.Username = username;
                        answer = $"Telegram user @{username} confirmed the login. Go back to the game.";
                    }
                    else if (state.Accounts.Values.Any(x => x.UserId != request.UserId && x.Igc.telegramLinked && x.Igc.telegramUsername == username))
                        answer = $"Telegram user @{username} is already linked to another account.";
                    else
                    {
                        var igc = state.Accounts[request.UserId].Igc;
                        igc.telegramLinked = true;
                        igc.telegramUsername = username;
                        igc.guest = false;
                        igc.updatedAt = DateTime.UtcNow;
                        state.TelegramRequests.Remove(context.Request.Query["token"]);
                        pushTo = request.UserId;
                        answer = $"Telegram user @{username} is now linked to the account. Go back to the game.";
                    }
                }
                if (pushTo != null)
                    General.PushIgcProfile(state, state.Find(pushTo));
                Console.WriteLine("[Telegram] " + answer);
                await context.Response.WriteAsync(answer + "\n");
            });

            Api.Post(app, "/v1/auth/link-email", async context =>
            {
                var body = await Api.Body<JObject>(context);
                var account = User(context, body);
                var email = ((string)body["email"])?.Trim() ?? "";
                var state = Api.State(context);
                if (!APIConnector.ApiConnector.IsEmailValid(email))
                    throw new ApiError(400, "invalid-email", "Invalid Email");
                var code = ServerState.NewCode();
                lock (state.Lock)
                {
                    if (state.Accounts.Values.Any(x => x != account && SameEmail(x.Igc.email, email)))
                        throw new ApiError(400, "email-taken", "This email is linked to another account");
                    if (account.EmailResendAfter > DateTime.UtcNow)
                        throw new ApiError(429, "resend-limit", "Please wait before asking for another code");
                    account.Igc.pendingEmail = email;
                    account.EmailCode = code;
                    account.EmailCodeExpiry = DateTime.UtcNow + state.CodeLifetime;
                    account.EmailResendAfter = DateTime.UtcNow + state.EmailResendWait;
                    Console.WriteLine($"[E-mail to {email}] Your verification code: {code}");
                    return new LinkEmailResponse
                    {
                        resendLimitExpiresInMS = (long)state.EmailResendWait.TotalMilliseconds,
                        tokenExpiresInMS = (long)state.CodeLifetime.TotalMilliseconds
                    };
                }
            });

            Api.Post(app, "/v1/auth/verify-email", async context =>
            {
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                var account = state.Find((string)body["userId"]) ?? throw new ApiError(404, "user-not-found", "No user found");
                lock (state.Lock)
                {
                    if (account.EmailCode == null || account.Igc.pendingEmail == null || ((string)body["token"])?.Trim() != account.EmailCode)
                        throw new ApiError(400, "wrong-code", "The code is not correct");
                    if (account.EmailCodeExpiry < DateTime.UtcNow)
                        throw new ApiError(400, "code-expired", "The code has expired, please ask for a new one");
                    account.Igc.email = account.Igc.pendingEmail;
                    account.Igc.pendingEmail = null;
                    account.Igc.guest = false;
                    account.Igc.updatedAt = DateTime.UtcNow;
                    account.EmailCode = null;
                }
                // after the answer, so the phone's own update of the profile comes first
                context.Response.OnCompleted(() => { General.PushIgcProfile(state, account); return Task.CompletedTask; });
                return "OK";
            });

            MapPayments(app);
        }

        static void MapPayments(WebApplication app)
        {
            Api.Post(app, "/v1/payment/request", async context =>
            {
                var body = await Api.Body<JObject>(context);
                var account = User(context, body);
                var state = Api.State(context);
                var id = ServerState.NewId();
                var payment = new ZarinpalHelper.Payment
                {
                    paymentId = id,
                    paymentUrl = $"{context.Request.Scheme}://{context.Request.Host}/v1/payment/pay/{id}",
                    app = (string)body["appPackage"],
                    sku = Required(body, "sku"),
                    token = ServerState.NewId(),
                    state = ZarinpalHelper.PaymentStatus.Pending
                };
                lock (state.Lock)
                    state.Payments[id] = new PaymentRecord { UserId = account.UserId, Payment = payment };
                return payment;
            });

            // The gateway's page: no payment is taken here
            app.MapGet("/v1/payment/pay/{id}", context =>
                context.Response.WriteAsync("The payment gateway is a stand-in and takes no payment: this payment stays unpaid.\n"));

            Api.Post(app, "/v1/payment/verify", async context => Payment(context, await Api.Body<JObject>(context)).Payment);

            Api.Post(app, "/v1/payment/consume", async context =>
            {
                var record = Payment(context, await Api.Body<JObject>(context));
                var state = Api.State(context);
                lock (state.Lock)
                {
                    if (record.Payment.state == ZarinpalHelper.PaymentStatus.Consumed)
                        throw new ApiError(400, "payment-consumed", "Invalid Transaction");
                    if (record.Payment.state != ZarinpalHelper.PaymentStatus.Valid)
                        throw new ApiError(400, "payment-not-paid", "Payment incomplete, please close the payment page and start a new purchase.");
                    record.Payment.state = ZarinpalHelper.PaymentStatus.Consumed;
                    return new { done = true };
                }
            });

            Api.Post(app, "/v1/payment/get-pending-payments", async context =>
            {
                var body = await Api.Body<JObject>(context);
                var account = User(context, body);
                var state = Api.State(context);
                lock (state.Lock)
                    return state.Payments.Values
                        .Where(x => x.UserId == account.UserId && x.Payment.app == (string)body["app"] &&
                            (x.Payment.state == ZarinpalHelper.PaymentStatus.Pending || x.Payment.state == ZarinpalHelper.PaymentStatus.Valid))
                        .Select(x => x.Payment)
                        .ToList();
            });
        }

        /// <summary>
        /// The account of the userId and loginToken of a game center request
        /// </summary>
        public static Account User(HttpContext context, JObject body)
        {
            var account = Api.State(context).Find((string)body?["userId"]);
            if (account == null || account.LoginToken != (string)body["loginToken"])
                throw new ApiError(401, "unauthorized", General.Say(context, "Please log in again"));
            return account;
        }

        static PaymentRecord Payment(HttpContext context, JObject body)
        {
            var account = User(context, body);
            var state = Api.State(context);
            lock (state.Lock)
                return state.Payments.TryGetValue((string)body["paymentId"] ?? "", out var record) && record.UserId == account.UserId
                    ? record
                    : throw new ApiError(404, "payment-not-found", "Invalid Transaction");
        }

        static string Required(JObject body, string name) =>
            string.IsNullOrWhiteSpace((string)body[name]) ? throw new ApiError(400, "missing-" + name, "Invalid request") : (string)body[name];

        /// <summary>
        /// Keeps the request and answers the link of the Telegram bot that confirms it
        /// </summary>
        static (string token, string url) TelegramLink(HttpContext context, TelegramRequest request)
        {
            var state = Api.State(context);
            var token = ServerState.NewId();
            lock (state.Lock)
                state.TelegramRequests[token] = request;
            var url = $"{context.Request.Scheme}://{context.Request.Host}/telegram/start?token={token}";
            Console.WriteLine($"[Telegram] open {url} to confirm (add &username=NAME to confirm as another Telegram user than @player)");
            return (token, url);
        }

        static string TelegramName(string name) => string.IsNullOrWhiteSpace(name) ? null : name.Trim().TrimStart('@');

        static bool SameEmail(string a, string b) => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        static RecoveryUser RecoveryUserOf(Account account, string uuid, string email, string telegram)
        {
            var options = new List<RecoveryOption>();
            if (account.Uuids.Contains(uuid))
                options.Add(new RecoveryOption { method = RecoveryMethod.UUID, matched = true });
            if (account.Igc.email != null)
                options.Add(new RecoveryOption { method = RecoveryMethod.Email, matched = SameEmail(account.Igc.email, email), displayData = Mask(account.Igc.email), displayField = "email" });
            if (account.Igc.telegramLinked)
                options.Add(new RecoveryOption { method = RecoveryMethod.Telegram, matched = account.Igc.telegramUsername == telegram, displayData = "@" + account.Igc.telegramUsername, displayField = "telegramUsername" });
            return new RecoveryUser { userId = account.UserId, options = options, matched = options.Where(x => x.matched).Select(x => x.method).ToList() };
        }

        /// <summary>
        /// An e-mail shown to whoever asks for a recovery: j***@example.com
        /// </summary>
        static string Mask(string email)
        {
            var at = email.IndexOf('@');
            return email.Substring(0, 1) + "***" + email.Substring(at);
        }
    }

    /// <summary>
    /// The web payments of the game center's gateway, as the shop checks a purchase made with one
    /// </summary>
    public static class Payments
    {
        /// <summary>
        /// Whether the token names a paid payment of the player for the SKU
        /// </summary>
        public static bool IsPaid(ServerState state, Account account, string sku, string token)
        {
            lock (state.Lock)
                return token != null && state.Payments.TryGetValue(token, out var record) && record.UserId == account.UserId &&
                    record.Payment.sku == sku &&
                    (record.Payment.state == ZarinpalHelper.PaymentStatus.Valid || record.Payment.state == ZarinpalHelper.PaymentStatus.Consumed);
        }
    }
}
