/*
 * Holds one inbox message: sender, title and body text, an untyped meta payload, and RemoteButton
 * actions that start as an empty list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace APIConnector
{
    public class InboxMessage
    {
        public string id;

        public DateTime createdAt;

        public string sender;

        public string title;
        public string body;
        public JToken meta;
        public List<RemoteButton> buttons = new List<RemoteButton>();
    }
}
