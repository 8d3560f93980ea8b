using System;
using System.Linq;
using Xunit;
using static OnlinePlayTests;

// Chat during an online game: the pre-written messages and stickers of the chat packs, and the
// player card of an opponent (mute, report, add as friend).
public class InGameChatTests
{
    /// <summary>
    /// The path of the pre-written message with that text in the open chat panel
    /// </summary>
    static string Message(Phone phone, string text) =>
        phone.Screen().Split('\n').First(x => x.Contains($"/Message: \"{text}\"")).Trim().Split(':')[0];

    static string Balloon(Phone phone, int team)
    {
        dynamic teams = phone.Get("GameController", "_instance", "boardManager", "teams");
        var balloon = teams[team].chatBaloon;
        return !balloon.gameObject.activeSelf ? null : balloon.sticker.gameObject.activeSelf ? "sticker" : (string)balloon.messageText.text;
    }

    [Fact]
    public void PlayersChatWithPackMessagesAndStickersAndMuteOrBefriendFromThePlayerCard()
    {
        using var server = QuickServer();
        using var a = Online();
        using var b = Online();
        Match(server, a, b);

        // the quick table has no free text: the chat button opens the packs
        a.Do("call GameController.OpenChatBox");
        a.Do("call GameController.SendTextMessage " + Message(a, "Hello"));
        Assert.True(Both(b, a, () => Balloon(b, 0) == "Hello"));
        a.Do("call GameController.OpenChatBox");
        a.Do("call GameController.SendTextMessage " + Message(a, "Sticker.1"));
        Assert.True(Both(b, a, () => Balloon(b, 0) == "sticker"));

        // the pack for sale is locked, and only a pro may buy it
        a.Do("call GameController.OpenChatBox");
        a.Do("call GamePlayChats.SelectTab Canvas/Chats/Tabs/Tab(Clone)#2");
        var buy = a.Screen().Split('\n').First(x => x.Contains("[button] \"Buy with 200 coins\"")).Trim().Split(' ')[0];
        a.Do("click " + buy);
        Assert.True(a.WaitFor("You are not yet a pro Mencher"));
        a.Do("click " + DialogButton(a, "OK"));
        FriendlyMatchTests.ProFriends(server, a);
        a.Do("click " + buy);
        Assert.True(a.Until(() => Coins(a) == 200));
        Assert.Contains(1, server.State.Find(UserId(a)).Profile.ownedChatPackages);
        Assert.Equal(200, server.State.Find(UserId(a)).Profile.coins);
        Assert.DoesNotContain("Buy with 200 coins", a.Screen());

        b.Do("call GameController.openPlayerCard 0");
        var card = b.Screen();
        Assert.Contains("Canvas/PlayerCard/Mute [button] \"Mute chat\"", card);
        // only a table with free text chat lets players report each other
        Assert.DoesNotContain("Canvas/PlayerCard/Report", card);
        b.Do("call PlayerCard.toggleChat");
        Assert.Contains("\"Unmute chat\"", b.Screen());
        b.Wait(5);
        a.Do("call GameController.OpenChatBox");
        a.Do("call GamePlayChats.SelectTab Canvas/Chats/Tabs/Tab(Clone)#3");
        a.Do("call GameController.SendTextMessage " + Message(a, "Good luck"));
        a.Wait(1);
        b.Wait(1);
        Assert.Null(Balloon(b, 0));

        b.Do("call PlayerCard.addAsFriend");
        Assert.True(b.WaitFor("added as friend"));
        Assert.Contains(UserId(a), server.State.Find(UserId(b)).Friends);
    }
}
