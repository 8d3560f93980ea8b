/*
 * Defines plain data types for the start-up payload: the user profile, server time, notices,
 * catalog, friends limit and optional language. BacktoryNotice turns a server notice into the
 * app's Notice, and ToString on the init data gives an indented JSON dump for logging.
 */
using APIConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BacktoryAPIConnector {
    public class BacktoryInitData {
        public BacktoryUserProfile profile;
        public DateTime serverTime;
        public List<BacktoryNotice> notices;
        public Catalog catalog;
        public int friendsLimit;
        public Localize.Language? language;
        public override string ToString()
        {
            return "[BacktoryInitData]: " + JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
    public class BacktoryNotice
    {
        public DateTime createdAt;
        public string title;
        public string message;
        public bool skippable;
        public bool showOnce;
        public string tag;
        public string androidLink;
        public string iosLink;
        public string buttonTitle;
        /// <summary>
        /// The conversion fixes the language to Persian and builds buttons in order: a Close button
        /// if skippable, then an open-link button titled buttonTitle if androidLink is set. A
        /// notice with neither gets an empty button list.
        /// </summary>
        public Notice ConvertToGCSNotice()
        {
            var notice = new Notice() {
                title = this.title,
                body = this.message,
                buttons = new List<RemoteButton>(),
                createdAt = this.createdAt,
                language = Localize.Language.Persian,
                showOnce = this.showOnce
            };
            if(this.skippable) {
                notice.buttons.Add(new RemoteButton() {
                    behaviour = RemoteButton.Behaviour.CloseDialog,
                    text = Localize.Get("Close")
                });
            }
            if(!string.IsNullOrEmpty(this.androidLink)) {
                notice.buttons.Add(new RemoteButton() {
                    behaviour = RemoteButton.Behaviour.OpenLink,
                    text = this.buttonTitle,
                    data = this.androidLink
                });
            }
            return notice;
        }
    }
}
