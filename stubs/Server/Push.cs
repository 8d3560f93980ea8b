// Stand-in of the game's server: the push socket (/core/ws/event) that sends players their events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using NextGcsCore.Common;

namespace Server
{
    public partial class ServerState
    {
        public readonly Dictionary<string, List<PushConnection>> PushConnections = new Dictionary<string, List<PushConnection>>();
        public long LastEventId;
    }

    /// <summary>
    /// One open push socket; packets are a type letter, a hexadecimal id, ';' and the data
    /// </summary>
    public class PushConnection
    {
        readonly WebSocket socket;
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public PushConnection(WebSocket socket) => this.socket = socket;

        public async Task Send(char type, long id, string data)
        {
            var bytes = Encoding.UTF8.GetBytes(type + id.ToString("X") + ";" + data);
            await sendLock.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                sendLock.Release();
            }
        }

        public Task<string> Receive() => ReceiveText(socket);

        /// <summary>
        /// The next text message of the socket, whole; null once it closes
        /// </summary>
        public static async Task<string> ReceiveText(WebSocket socket)
        {
            var buffer = new byte[8192];
            using var message = new System.IO.MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }

    public static class Push
    {
        const int pingTimeoutMs = 60000;

        public static void Map(WebApplication app)
        {
            app.Map("/core/ws/event", async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                    throw new ApiError(400, "not-a-socket", "A web socket is expected");
                var account = Api.User(context);
                var state = Api.State(context);
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                using var stopping = app.Lifetime.ApplicationStopping.Register(socket.Abort);
                var connection = new PushConnection(socket);
                lock (state.Lock)
                {
                    if (!state.PushConnections.TryGetValue(account.UserId, out var list))
                        state.PushConnections[account.UserId] = list = new List<PushConnection>();
                    list.Add(connection);
                }

                try
                {
                    await connection.Send('S', 0, JsonConvert.SerializeObject(new Dictionary<string, string> { { "timeout", pingTimeoutMs.ToString() } }));
                    for (var packet = await connection.Receive(); packet != null; packet = await connection.Receive())
                        if (packet.StartsWith("P"))
                            await connection.Send('O', 0, "");
                }
                catch (WebSocketException)
                {
                }
                finally
                {
                    lock (state.Lock)
                        state.PushConnections[account.UserId].Remove(connection);
                }
            });

            Api.Post(app, "/core/general/events/check-online-receivers", async context =>
            {
                Api.User(context);
                var userIds = await Api.Body<List<string>>(context) ?? new List<string>();
                var state = Api.State(context);
                return userIds.Select(x => IsOnline(state, x)).ToList();
            });
        }

        public static bool IsOnline(ServerState state, string userId)
        {
            lock (state.Lock)
                return state.PushConnections.TryGetValue(userId, out var list) && list.Count > 0;
        }

        /// <summary>
        /// Sends the player an event: a DirectMessage of the type with the body
        /// </summary>
        public static void Send(ServerState state, string userId, string type, object body)
        {
            List<PushConnection> connections;
            long id;
            lock (state.Lock)
            {
                if (!state.PushConnections.TryGetValue(userId, out var list) || list.Count == 0)
                    return;
                connections = list.ToList();
                id = ++state.LastEventId;
            }
            var data = JsonConvert.SerializeObject(new DirectMessage { type = type, body = body == null ? null : Newtonsoft.Json.Linq.JToken.FromObject(body, JsonSerializer.Create(Api.Settings)) }, Api.Settings);
            foreach (var connection in connections)
                _ = connection.Send('E', id, data);
        }
    }
}
