// Stand-in of the game's server: request and answer helpers shared by every area.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Server
{
    /// <summary>
    /// An error answered in the shape the client parses: {"detail","message"} with a non-2xx status
    /// </summary>
    public class ApiError : Exception
    {
        public readonly int Status;
        public readonly string Detail;

        public ApiError(int status, string detail, string message) : base(message)
        {
            Status = status;
            Detail = detail;
        }
    }

    public static class Api
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static ServerState State(HttpContext context) => (ServerState)context.Items[nameof(ServerState)];

        /// <summary>
        /// The JSON body, or null when there is none
        /// </summary>
        public static async Task<JToken> Body(HttpContext context)
        {
            using var reader = new StreamReader(context.Request.Body);
            var text = await reader.ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text))
                return null;
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonException)
            {
                throw new ApiError(400, "invalid-body", "Invalid request");
            }
        }

        public static async Task<T> Body<T>(HttpContext context)
        {
            var body = await Body(context);
            return body == null || body.Type == JTokenType.Null ? default : body.ToObject<T>(JsonSerializer.Create(Settings));
        }

        public static Task Json(HttpContext context, object value, int status = 200)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(JsonConvert.SerializeObject(value, Settings));
        }

        public static Task WriteError(HttpContext context, ApiError error) =>
            Json(context, new { detail = error.Detail, message = error.Message }, error.Status);

        /// <summary>
        /// The account of the bearer token of the request
        /// </summary>
        public static Account User(HttpContext context)
        {
            var header = (string)context.Request.Headers["Authorization"];
            var token = header != null && header.StartsWith("Bearer ") ? header.Substring(7) : null;
            var state = State(context);
            lock (state.Lock)
            {
                if (token != null && state.Tokens.TryGetValue(token, out var session) && session.ValidUntil > DateTime.UtcNow)
                    return state.Accounts[session.UserId];
            }
            throw new ApiError(401, "unauthorized", General.Say(context, "Please log in again"));
        }

        public static void Post(WebApplication app, string path, Func<HttpContext, Task<object>> handler) =>
            app.MapPost(path, async context => await Json(context, await handler(context)));

        public static void Get(WebApplication app, string path, Func<HttpContext, Task<object>> handler) =>
            app.MapGet(path, async context => await Json(context, await handler(context)));
    }
}
