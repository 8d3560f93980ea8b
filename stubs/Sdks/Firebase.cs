// Stand-in of the Firebase SDK (Firebase, Firebase.Messaging, Firebase.Analytics): dependencies available, a generated messaging token, no push, analytics only logged.
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus { Available, UnavailableOther }

    public sealed class FirebaseApp
    {
        /// <summary>Nothing to fix here: the dependencies are always available.</summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
    }
}

namespace Firebase.Messaging
{
    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public TokenReceivedEventArgs(string token) { Token = token; }
        public string Token { get; private set; }
    }

    /// <summary>
    /// Hands out a registration token made for this run of the app (no push is ever sent).
    /// Every handler added to TokenReceived gets the token on the next frame, as the real SDK
    /// delivers it once registration is done.
    /// </summary>
    public static class FirebaseMessaging
    {
        private static readonly string token = "standin-" + Guid.NewGuid().ToString("N");
        private static EventHandler<TokenReceivedEventArgs> tokenReceived;

        public static event EventHandler<TokenReceivedEventArgs> TokenReceived
        {
            add
            {
                tokenReceived += value;
                var handler = value;
                SdkStandIns.SdkRunner.NextFrame(() =>
                {
                    if (tokenReceived == null || Array.IndexOf(tokenReceived.GetInvocationList(), handler) < 0) return;
                    handler(null, new TokenReceivedEventArgs(token));
                });
            }
            remove { tokenReceived -= value; }
        }

        public static Task SubscribeAsync(string topic)
        {
            Debug.Log("[Firebase] subscribed to topic " + topic + " (no push is sent here)");
            return Task.CompletedTask;
        }
    }
}

namespace Firebase.Analytics
{
    public sealed class Parameter
    {
        public Parameter(string name, string value) { Name = name; Value = value; }
        public Parameter(string name, long value) { Name = name; Value = value; }
        public Parameter(string name, double value) { Name = name; Value = value; }
        internal string Name { get; }
        internal object Value { get; }
        public override string ToString() => Name + "=" + Value;
    }

    /// <summary>Events are only written to the log.</summary>
    public static class FirebaseAnalytics
    {
        public static void LogEvent(string name) => Debug.Log("[Analytics] " + name);

        public static void LogEvent(string name, params Parameter[] parameters)
        {
            Debug.Log("[Analytics] " + name + (parameters == null || parameters.Length == 0 ? "" : " " + string.Join(", ", (object[])parameters)));
        }
    }
}
