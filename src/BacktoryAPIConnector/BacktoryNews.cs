/*
 * Holds a news item in the backend's form, with a converter to the shared News type and an
 * indented JSON dump for logs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using APIConnector;

namespace BacktoryAPIConnector
{
    public class BacktoryNews
    {
        public DateTime createdAt;
        public DateTime expiration;
        public string title;
        public string body;
        public string buttonTitle;
        public string imageUrl;
        public bool isRead;

        /// <summary>
        /// The language comes from the current UI language at conversion time. Expiration and
        /// buttonTitle are not copied, and buttons start empty.
        /// </summary>
        public News ConvertToGCSNews()
        {
            var news = new News
            {
                title = title,
                body = body,
                createdAt = createdAt,
                imageUrl = imageUrl,
                isRead = isRead,
                language = Localize.CurrentLanguage,
                buttons = new List<RemoteButton>()
            };
            return news;
        }

        public override string ToString()
        {
            return "[BacktoryNews]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
