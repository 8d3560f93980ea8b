using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Internal;
using EvvodexUnity.Utils;
using UnityEngine;
using UnityEngine.Networking;

namespace EvvodexUnity.Models
{
    public class LeaderboardItem
    {
        public string userId;
        public long rank, index, score;
    }

    public class MatchParticipant<T>
    {
        public string userId;
        public int playerIndex;
        public T metaData;
        public bool reject, pending;
    }

    public class MatchMakingTracker<T>
    {
        public string id;
        public int version;
        public int mmr;
        public MatchMakingOptions options;
        public DateTime expiry;
        public bool ended, matched;
        public System.Collections.Generic.List<MatchParticipant<T>> participants;
    }

    public class MencherzMatchMakingTracker : MatchMakingTracker<APIConnector.GamePlayUserProfile>
    {
        public APIConnector.NetworkMatch networkMatch;
    }

    public class MatchMakingTracker : MatchMakingTracker<JToken>
    {
    }

    public class MatchMakingOptions
    {
        public string category;
        public int offset;
        public int minCount, maxCount;
        public TimeSpan timeout;
    }

    public class NoticeMessage
    {
        public DateTime createdAt;
        public string id;
        public DateTime? expiry;
        public System.Collections.Generic.List<NoticeButton> buttons;
        public System.Collections.Generic.Dictionary<string, string> title;
        public System.Collections.Generic.Dictionary<string, string> message;
        public string imageUrl;

        public string GetTitle(string language)
        {
            if (title == null || title.Count == 0) return null;
            if (!title.TryGetValue(language, out var result) && !title.TryGetValue("english", out result))
                result = title.First().Value; // on failed both language and english get value by index
            return result;
        }

        public string GetMessage(string language)
        {
            if (message == null || message.Count == 0) return null;
            if (!message.TryGetValue(language, out var result) && !message.TryGetValue("english", out result))
                result = message.First().Value; // on failed both language and english get value by index
            return result;
        }

        public async Task<Sprite> LoadImageAsync()
        {
            if (imageUrl == null) return null;
            return await Internal.Utils.LoadRemoteImageAsync(imageUrl);
        }
    }

    /// <summary>
    /// Button that notice message contains. </br>
    /// Behaviours: </br>
    /// - None: Does nothing, cannot have any data </br>
    /// - Close: Closes the notice modal, cannot have any data </br>
    /// - OpenUrl: Opens the given url data (string) in the browser, also closes the notice modal </br>
    /// - CallApi: Call's the given api data property, and closes modal afterwards </br>
    /// - GoToMenu: Goes to the given Menu, and closes modal afterwards, cannot have any data </br>
    /// - Custom: Inkove's the OnNoticeCustomButton function call with any given data, modal is not
    ///           automatically closed, this is provided for other behaviours. </br>
    /// </summary>
    public class NoticeButton
    {
        private static System.Collections.Generic.Dictionary<NoticeButton.BehaviourType, Type> typeMap;

        public System.Collections.Generic.Dictionary<string, string> title;
        public NoticeButton.BehaviourType behaviour;
        public JObject data;

        public string GetTitle(string language)
        {
            if (title == null || title.Count == 0) return null;
            if (!title.TryGetValue(language, out var result) && !title.TryGetValue("english", out result))
                result = title.First().Value; // on failed both language and english get value by index
            return result;
        }
        /// <summary>
        /// Gets behaviour data in an object deserialized to proper type
        /// </summary>
        /// <returns>Typed behaviour data object, or null if type mapping is wrong or does not exist</returns>
        public NoticeBehaviourData GetBehaviourData()
        {
            if (!NoticeButton.typeMap.TryGetValue(this.behaviour, out var type)) type = typeof(NoticeBehaviourData.None);

            return (this.data ?? new JObject()).ToObject(type) as NoticeBehaviourData;
        }
        public void SetBehaviourData(NoticeBehaviourData behaviourData)
        {
            this.data = JObject.FromObject(behaviourData);
        }

        static NoticeButton()
        {
            // Setting up class to type data mapping for behaviours
            NoticeButton.typeMap = new System.Collections.Generic.Dictionary<NoticeButton.BehaviourType, Type>()
            {
                { NoticeButton.BehaviourType.None, typeof(NoticeBehaviourData.None) },
                { NoticeButton.BehaviourType.Close, typeof(NoticeBehaviourData.Close) },
                { NoticeButton.BehaviourType.OpenUrl, typeof(NoticeBehaviourData.OpenUrl) },
                { NoticeButton.BehaviourType.CallApi, typeof(NoticeBehaviourData.CallApi) },
                { NoticeButton.BehaviourType.GoToMenu, typeof(NoticeBehaviourData.GoToMenu) },
                { NoticeButton.BehaviourType.Custom, typeof(NoticeBehaviourData.Custom) },
            };
        }

        public enum BehaviourType
        {
            None,
            Close,
            OpenUrl,
            CallApi,
            GoToMenu,
            Custom
        }
    }

    public class NoticeBehaviourData
    {
        /// <summary>
        /// Dummy class for None behaviour type
        /// </summary>
        public class None : NoticeBehaviourData { }

        /// <summary>
        /// Dummy class for Close behaviour type
        /// </summary>
        public class Close : NoticeBehaviourData { }

        public class OpenUrl : NoticeBehaviourData
        {
            public string url;
        }

        public class CallApi : NoticeBehaviourData
        {
            public string method, url;
            public JToken data;
        }

        public class GoToMenu : NoticeBehaviourData
        {
            public string path;
        }

        public class Custom : NoticeBehaviourData
        {
            public JToken data;
        }
    }

    public class PurchaseReceipt
    {
        public string app;
        public string sku;
        public string token;
        public string market;
        public JToken metaData;

        public static PurchaseReceipt CreateForTestMarket(string sku)
        {
            return new PurchaseReceipt()
            {
                app = Application.identifier,
                market = "test",
                sku = sku,
            };
        }

        public static PurchaseReceipt CreateInvalidFakeReceipt()
        {
            return new PurchaseReceipt()
            {
                app = Application.identifier,
                market = "fake-market",
                sku = "fake-sku",
                token = "fake-" + Guid.NewGuid().ToString("N"),
            };
        }

        public static PurchaseReceipt CreateForCafeBazaar(string sku, string token, string developerPayload)
        {
            return new PurchaseReceipt()
            {
                app = Application.identifier,
                market = "cafebazaar",
                metaData = new JObject() { { "payload", developerPayload } },
                sku = sku,
                token = token,
            };
        }

        public static PurchaseReceipt CreateForCustomMarket(string market, string sku, string token, JToken metaData)
        {
            return new PurchaseReceipt()
            {
                app = Application.identifier,
                market = market,
                metaData = metaData,
                sku = sku,
                token = token,
            };
        }
    }

    /// <summary>
    /// A message that is sent across peers
    /// </summary>
    public struct RoomMessage
    {
        /// <summary>
        /// Reliable message
        /// </summary>
        public const char RELIABLE = 'R';
        /// <summary>
        /// Unreliable message
        /// </summary>
        public const char UNRELIABLE = 'I';
        /// <summary>
        /// Ping request
        /// </summary>
        public const char PING = 'P';
        /// <summary>
        /// Ping response
        /// </summary>
        public const char PONG = 'O';
        /// <summary>
        /// Configuration data
        /// </summary>
        public const char CONFIG = 'C';

        /// <summary>
        /// Message sequential id
        /// </summary>
        public ulong _id;
        /// <summary>
        /// Latest acknowledged received message id
        /// </summary>
        public ulong _ack;
        /// <summary>
        /// Message type, either <c>RELIABLE</c> or <c>UNRELIABLE</c>
        /// </summary>
        public char _type;
        /// <summary>
        /// The data of the message
        /// </summary>
        public string Data;

        /// <summary>
        /// If the message is reliable or not
        /// </summary>
        public bool IsReliable => _type == RELIABLE;

        /// <summary>
        /// Parses a string into RoomMessage
        /// </summary>
        public static RoomMessage Parse(string str)
        {
            var buffer = new StringCursor(str);
            var message = new RoomMessage();

            message._type = buffer.Read(1)[0];
            message._id = ulong.Parse(buffer.ReadTo(';'), System.Globalization.NumberStyles.HexNumber);
            message._ack = ulong.Parse(buffer.ReadTo(';'), System.Globalization.NumberStyles.HexNumber);
            if (!buffer.IsEnded)
                message.Data = buffer.ReadToEnd();

            return message;
        }

        /// <summary>
        /// Creates a new RoomMessage
        /// </summary>
        /// <param name="isReliable"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static RoomMessage Create(bool isReliable, string data) => new RoomMessage {
            _type = isReliable ? RELIABLE : UNRELIABLE,
            Data = data
        };

        /// <summary>
        /// Serializes a RoomMessage to a string
        /// </summary>
        public string Serialize() => _type + _id.ToString("X") + ';' + _ack.ToString("X") + ';' + Data;
    }
}
