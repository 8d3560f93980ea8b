// Stand-in of the Unity engine (UnityEngine.Networking, WWW): real HTTP through HttpClient, completed on the main thread.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        UnityWebRequestAsyncOperation operation;
        Task<(long code, byte[] body, string error, Result result)> task;

        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its method cannot be changed");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            var message = BuildMessage();
            int seconds = timeout;
            task = Task.Run(() => Send(message, seconds));
            Action check = null;
            check = () =>
            {
                if (!task.IsCompleted) return;
                Engine.frameChecks.Remove(check);
                Finish(task.Result);
            };
            Engine.frameChecks.Add(check);
            return operation;
        }

        HttpRequestMessage BuildMessage()
        {
            // The host is swapped through ProjectSettings.Hosts before sending, which Unity never
            // does. The mapped value brings its own port, and any port in the URL is dropped.
            var uri = new Uri(url);
            if (ProjectSettings.Hosts.TryGetValue(uri.Host, out var host))
                uri = new Uri(uri.Scheme + "://" + host + uri.PathAndQuery);
            var message = new HttpRequestMessage(new HttpMethod(method), uri);
            if (uploadHandler?.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType ?? "application/octet-stream");
            }
            // A header that the request headers refuse, such as Content-Type, goes on the content
            // instead, which gets an empty body if there was none.
            foreach (var h in headers)
            {
                if (message.Headers.TryAddWithoutValidation(h.Key, h.Value)) continue;
                if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                message.Content.Headers.Remove(h.Key);
                message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        static async Task<(long, byte[], string, Result)> Send(HttpRequestMessage message, int timeoutSeconds)
        {
            using (var cts = timeoutSeconds > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)) : new CancellationTokenSource())
            {
                try
                {
                    using (var response = await client.SendAsync(message, cts.Token).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                        int code = (int)response.StatusCode;
                        return code >= 400
                            ? (code, body, $"HTTP/1.1 {code} {response.ReasonPhrase}", Result.ProtocolError)
                            : (code, body, null, Result.Success);
                    }
                }
                catch (OperationCanceledException) { return (0, null, "Request timeout", Result.ConnectionError); }
                catch (HttpRequestException e) { return (0, null, "Cannot connect to destination host" + (e.Message != null ? ": " + e.Message : ""), Result.ConnectionError); }
                catch (Exception e) { return (0, null, e.Message, Result.ConnectionError); }
                finally { message.Dispose(); }
            }
        }

        void Finish((long code, byte[] body, string error, Result result) r)
        {
            responseCode = r.code;
            error = r.error;
            result = r.result;
            if (downloadHandler != null)
            {
                downloadHandler.m_Data = r.body;
                downloadHandler.isDone = true;
            }
            isDone = true;
            operation.Complete();
        }

        /// <summary>
        /// Dispose does nothing here, so the request runs on and its handlers stay readable,
        /// whereas Unity by default disposes the handlers with the request.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine
{
    // The old WWW: a yieldable request (GET, or POST when there is a body).
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly Networking.UnityWebRequest request;

        public WWW(string url) : this(url, null) { }
        public WWW(string url, byte[] postData)
        {
            request = new Networking.UnityWebRequest(url, postData == null ? "GET" : "POST") { downloadHandler = new Networking.DownloadHandlerBuffer() };
            if (postData != null) request.uploadHandler = new Networking.UploadHandlerRaw(postData) { contentType = "application/x-www-form-urlencoded" };
            request.SendWebRequest();
        }

        public override bool keepWaiting => !request.isDone;
        public bool isDone => request.isDone;
        public string error => request.isDone ? request.error : null;
        public byte[] bytes => request.downloadHandler.data ?? new byte[0];
        public string text => request.downloadHandler.text ?? "";
        public void LoadImageIntoTexture(Texture2D texture) => texture.LoadImage(bytes);
        public void Dispose() => request.Dispose();
    }
}
