/*
 * A scroller cell that shows one server message in the current language, or the first entry when
 * no translation matches.
 */
using UnityEngine;
using UnityEngine.UI;
using EnhancedUI.EnhancedScroller;
using System.Collections.Generic;
using System.Linq;
using static Clan;

public class ServerMessageBubble : EnhancedScrollerCellView
{
    public PersianText Message;

    public void SetMessage(List<Clan.ServerMessage> messages)
    {
        string lang = Localize.CurrentLanguage.ToString();
        // An empty list leaves the previous text in place.
        if (messages.Count > 0)
        {
            Message.text = messages.Exists(x => x.lang == lang) ? messages.First(x => x.lang == lang).message : messages[0].message;
        }
    }
}
