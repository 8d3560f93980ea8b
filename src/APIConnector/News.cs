/*
 * A plain data holder with public fields and no methods; code that loads or shows a news item
 * reads and writes these fields directly.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Networking;

using Newtonsoft.Json;

namespace APIConnector {
    public class News {
        public DateTime createdAt;
        public Localize.Language language;

        public string minVersion, maxVersion;
        public List<string> platforms;

        public string title, message;
        public string imageUrl;
        public bool isRead;
        public Sprite sprite;
        /// <summary>
        /// Starts empty so buttons can be added without a null check, unlike platforms, which stays
        /// null until assigned.
        /// </summary>
        public List<RemoteButton> buttons = new List<RemoteButton>();
    }
}
