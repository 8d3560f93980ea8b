/*
 * Wraps a ClientWebSocket for text messages. Headers must be filled in before ConnectAsync, which
 * copies them into the request. Process is then awaited as a receive loop. It joins frames into
 * whole messages, calls OnMessage for each one, and returns the close description, an empty
 * string, or "TIME-OUT". Send may be called at any time meanwhile. Dispose aborts the socket,
 * which ends a pending receive.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvvodexUnity.Utils
{
    /// <summary>
    /// A text web socket: connect with headers, then Process hands each message to OnMessage
    /// until the socket closes, and returns the reason it closed with
    /// </summary>
    public class WebSocketAdapter : IDisposable
    {
        public Dictionary<string, string> headers = new Dictionary<string, string>();
        /// <summary>
        /// A new timer starts for every receive, so this limits the silence between frames, not the
        /// length of a session.
        /// </summary>
        public TimeSpan readTimeout = TimeSpan.FromMinutes(1);
        public Action<string> OnMessage;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so concurrent Send calls wait their turn
        /// here.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private bool disposed;

        public bool IsOpen => !disposed && socket.State == WebSocketState.Open;

        public async Task ConnectAsync(Uri uri)
        {
            foreach (var header in headers)
                socket.Options.SetRequestHeader(header.Key, header.Value);
            await socket.ConnectAsync(uri, CancellationToken.None);
        }

        public async Task<string> Process()
        {
            // A frame longer than 8192 bytes arrives over several receives, and each piece is
            // appended to message until EndOfMessage.
            var buffer = new byte[8192];
            var message = new StringBuilder();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                using (var timeout = new CancellationTokenSource(readTimeout))
                {
                    try
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    }
                    catch (OperationCanceledException) when (timeout.IsCancellationRequested && !disposed)
                    {
                        // Only a cancellation from this timer becomes TIME-OUT; after Dispose the
                        // exception passes to whoever awaits Process.
                        return "TIME-OUT";
                    }
                }

                if (result.MessageType == WebSocketMessageType.Close)
                    return result.CloseStatusDescription ?? "";

                message.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (result.EndOfMessage)
                {
                    var text = message.ToString();
                    message.Clear();
                    OnMessage?.Invoke(text);
                }
            }

            // Reached when the socket stops being open between receives without a Close frame
            // having been read.
            return "";
        }

        /// <summary>
        /// As async void it cannot be awaited, so a send is fire and forget, and sends go out in
        /// the order they acquire the semaphore.
        /// </summary>
        public async void Send(string text)
        {
            if (!IsOpen)
                return;
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
                // a socket that closed meanwhile ends Process, which reports it
            }
            finally
            {
                sendLock.Release();
            }
        }

        public void Dispose()
        {
            if (disposed)
                return;
            // Set before Abort, so the receive that Abort cancels is not reported as a time-out,
            // and IsOpen is false at once.
            disposed = true;
            socket.Abort();
            socket.Dispose();
        }
    }
}
