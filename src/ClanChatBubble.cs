/*
 * Fills one chat row from a clan message. The sender is looked up among the current clan members
 * to show their username and badge. When no member matches, the raw user id and a zeroed default
 * badge are shown.
 */
using System;
using UnityEngine;
using Newtonsoft.Json;
using EnhancedUI.EnhancedScroller;

public class ClanChatBubble : EnhancedScrollerCellView
{

    [Header("General")]
    public PersianText Username;
    public PersianText SentTime;
    public PieceStyler UserBadge;
    [Header("Text")]
    public PersianText ChatMessage;


    public void Init(Clan.ClanMessage message)
    {
        var matchMember = APIConnector.UserProfile.instance.clan.membersVm.Find(x=>x.UserId == message.OwnerUserId);
        if(matchMember != null)
            Username.text = matchMember.UserProfile.username;
        else
            Username.text = message.OwnerUserId;

        ChatMessage.text = message.Data.ToString();

        SentTime.text = TimeStampToString(message.CreateTime);
        if(matchMember!=null)
            UserBadge.setStyle(matchMember.UserProfile.GetGamePlayClone(0));
        else
            UserBadge.setStyle(0,0,0,0,false);
    }

    string TimeStampToString(DateTime time)
    {
        // Age is measured against client UTC: under 2 minutes shows "Just now", under an hour
        // shows whole minutes, and anything else shows whole hours. There is no day unit, so 30
        // hours shows 30.
        TimeSpan interval = EvvodexUnity.EvvodexClient.Utc - time;
        if(interval.TotalMinutes<2)
            return Localize.Get("Just now");

        if(interval.TotalHours < 1)
            return Localize.Get("{0} Minutes ago",(int)interval.TotalMinutes);
        
        return Localize.Get("{0} Hours ago", (int)interval.TotalHours);
    }
}
