/*
 * Drives game clients (Phone) through the clan screens against a TestServer, and checks each
 * outcome on the phone, through its screen text or profile read with Get, and in the server's
 * State. Each test builds its players with Member, which waits for the main page and then edits
 * the loaded profile and the matching server account together under the state lock, so later steps
 * need no reload. Steps are sent as Do commands ("call", "click", "type") and followed by WaitFor
 * or Until; tests with several phones use All so the other phones keep running frames too. Row,
 * Answer and Card find element paths in the text Screen returns, and Call invokes ClanManager
 * methods directly for checks the buttons don't allow.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Xunit;

// Clans against the server stand-in, as players reach them in the Player: the main page's clan
// button (Menu.openClan), the clan screen's tabs, buttons and popups, the editor-wired handlers
// through `call`, and the pushes the server sends each member.
public class ClanTests
{
    /// <summary>
    /// A new phone on the main page, its player made a registered pro (the clan screen's checks)
    /// with the coins given; with no name the player stays a guest who linked an e-mail
    /// </summary>
    static Phone Member(TestServer server, string name, long coins = 2000)
    {
        var phone = new Phone();
        // The main page must be showing before the profile is read and edited, and the returned
        // phone is then ready for Open.
        Assert.True(phone.Until(() => phone.Screen().Contains("Menu/Main/Clan [button]")));
        dynamic profile = phone.Get("APIConnector.UserProfile", "instance");
        var account = server.State.Find((string)profile.userId);
        // Under the server's state lock, each field is set on the server account and on the
        // phone's profile in one chained assignment, so both sides hold the same value without the
        // phone asking the server again.
        lock (server.State.Lock)
        {
            account.Profile.isPro = profile.isPro = true;
            // With a null name only isPro, coins and the e-mail change, so the account keeps the
            // guest flag and names the server gave it.
            if (name != null)
            {
                account.Profile.username = profile.username = name;
                account.Profile.displayName = profile.displayName = name;
                account.Profile.guest = profile.guest = false;
            }
            account.Profile.coins = profile.coins = coins;
            // A null name puts the account's UserId in front of the address, so the guest still
            // gets an address built from a value it already has.
            account.Igc.email = profile.igcProfile.email = (name ?? account.UserId) + "@example.com";
        }
        return phone;
    }

    /// <summary>
    /// The main page's clan button; waits for a tab of the screen
    /// </summary>
    static void Open(Phone phone, string tab)
    {
        // Calls Menu.openClan with Menu/Clan as its argument; the tab argument is any text the
        // expected page shows, such as a tab label or a clan name on the list.
        phone.Do("call Menu.openClan Menu/Clan");
        Assert.True(phone.WaitFor(tab));
    }

    /// <summary>
    /// The create page filled and confirmed, the rules accepted; ends on My Clan, its tutorial closed
    /// unless told to leave it open
    /// </summary>
    static void CreateClan(Phone phone, string name, bool isPrivate = false, bool endTutorial = true)
    {
        Open(phone, "Create");
        // initTab 1 brings up the create page, whose Name and Description fields are typed into
        // next.
        phone.Do("call ClanUIController.initTab 1");
        phone.Do("type Menu/Clan/Create/Name " + name);
        phone.Do("type Menu/Clan/Create/Description \"We roll sixes\"");
        // The access type starts as Public, as the creation test checks, so a single toggle makes
        // the clan private.
        if (isPrivate)
            phone.Do("call ClanUIController.ChangeClanAccessType");
        phone.Do("call ClanUIController.CreateClan");
        phone.Do("call ClanUIController.RulesAccepted");
        // The success dialog is dismissed first; the tutorial's text then confirms the phone has
        // moved to My Clan with the tutorial open.
        Answer(phone, "Clan was Created Successfully");
        Assert.True(phone.WaitFor("Clan members play the clan game"));
        if (endTutorial)
            phone.Do("call ClanTutorial.EndTutorial");
    }

    /// <summary>
    /// The list's View of the clan, then the info popup's Join
    /// </summary>
    static void AskToJoin(Phone phone, string clan)
    {
        // The clan name must be on the list before Row can find its row, since Row throws when no
        // line under the list content shows it.
        Assert.True(phone.WaitFor(clan));
        phone.Do("click " + Row(phone, "Menu/Clan/List/Content", clan) + "/Button");
        Assert.Contains("Menu/Clan/Info/Name: \"" + clan + "\"", phone.Screen());
        phone.Do("click Menu/Clan/Info/Join");
    }

    /// <summary>
    /// Joins the public clan from the list and closes the clan tutorial
    /// </summary>
    static void Join(Phone phone, string clan)
    {
        Open(phone, clan);
        AskToJoin(phone, clan);
        // Only a public clan lets this wait succeed, since a private one answers the Join with a
        // request-sent dialog instead.
        Assert.True(phone.WaitFor("Menu/Clan/MyClan/Name"));
        phone.Do("call ClanTutorial.EndTutorial");
    }

    /// <summary>
    /// Runs the frames of every phone until the condition holds
    /// </summary>
    static bool All(Phone[] phones, Func<bool> condition, float seconds = 30) =>
        phones[0].Until(() =>
        {
            // Each check steps every phone but the first one frame before testing the condition,
            // while phones[0].Until drives the first, so all phones advance together, as
            // matchmaking across phones needs.
            foreach (var phone in phones.Skip(1))
                phone.Frame();
            return condition();
        }, seconds);

    /// <summary>
    /// Read by reflection from GameController._instance; used as the condition that a match has
    /// begun.
    /// </summary>
    static bool Started(Phone phone) => (bool)phone.Get("GameController", "_instance", "gameStarted");

    /// <summary>
    /// The path of the row under the content that shows the text
    /// </summary>
    static string Row(Phone phone, string content, string text)
    {
        // Takes the first screen line under the content whose quoted value is exactly the text and
        // keeps the first path segment after the content; for Menu/Clan/List/Content and the line
        // 'Menu/Clan/List/Content/ClanItem(Clone)/Name: "Alphas"' it returns
        // Menu/Clan/List/Content/ClanItem(Clone). First throws when no line matches. A button
        // label is a quoted value too, so "Cancel" finds the row of a pending request.
        var line = phone.Screen().Split('\n').First(x => x.StartsWith(content + "/") && x.Contains("\"" + text + "\""));
        return content + "/" + line.Substring(content.Length + 1).Split('/')[0];
    }

    /// <summary>
    /// Clicks a button of the open dialog that says the text (its only or named button)
    /// </summary>
    static void Answer(Phone phone, string text, string button = null)
    {
        // The failure message carries the whole screen, so a missing dialog can be diagnosed from
        // the test output.
        Assert.True(phone.WaitFor(text), text + " not shown:\n" + phone.Screen());
        var lines = phone.Screen().Split('\n');
        // Dialog paths come from lines ending in " [dialog]", with those nine characters cut off;
        // their children are lines indented by two spaces. Last picks the latest listed dialog
        // whose children contain the text, so with two dialogs open the text decides which one is
        // answered.
        var dialog = lines.Where(x => x.EndsWith(" [dialog]")).Select(x => x.Substring(0, x.Length - 9))
            .Last(d => lines.Any(x => x.StartsWith("  " + d + "/") && x.Contains(text)));
        // With no button name the dialog's first button line is taken; otherwise the line must end
        // with the quoted label, such as Yes or No.
        var line = lines.First(x => x.StartsWith("  " + dialog + "/") && x.Contains("[button]") && (button == null || x.EndsWith("\"" + button + "\"")));
        // The path is what precedes " [button]" on the trimmed line: '  Dlg/Yes [button] "Yes"'
        // gives Dlg/Yes.
        phone.Do("click " + line.Trim().Split(" [button]")[0]);
    }

    /// <summary>
    /// The member row's card on the My Clan page
    /// </summary>
    static void Card(Phone phone, string username)
    {
        Assert.True(phone.WaitFor(username));
        // The card opens from the member's row on My Clan; the two-second wait checks that it
        // shows that username, with the screen as the failure message.
        phone.Do("click " + Row(phone, "Menu/Clan/MyClan/Members", username) + "/ShowCardButton");
        Assert.True(phone.WaitFor("Menu/Clan/PlayerCard/Name: \"" + username + "\"", 2), phone.Screen());
    }

    /// <summary>
    /// Calls a method of the phone's ClanManager and runs frames until its callback answers
    /// </summary>
    static object[] Call(Phone phone, string method, params object[] args)
    {
        var type = phone.Type("ClanManager");
        var m = type.GetMethod(method);
        // The method's last parameter is taken to be its callback; its delegate type shapes the
        // lambda built below.
        var callback = m.GetParameters().Last().ParameterType;
        object[] result = null;
        Action<object[]> done = x => result = x;
        // For that delegate type, builds a lambda that boxes each argument into one object[]
        // passed to done: a callback (Exception e, T data) becomes (e, data) => done(new object[]
        // { e, data }), so result[0] is the error and result[1] the data, as the tests read them.
        var parameters = callback.GetMethod("Invoke").GetParameters().Select(x => Expression.Parameter(x.ParameterType)).ToArray();
        var body = Expression.Invoke(Expression.Constant(done), Expression.NewArrayInit(typeof(object), parameters.Select(x => Expression.Convert(x, typeof(object)))));
        // The arguments are given in the method's order with the compiled callback appended, and
        // the method runs on the value of the static Instance property.
        m.Invoke(type.GetProperty("Instance").GetValue(null), args.Append(Expression.Lambda(callback, body, parameters).Compile()).ToArray());
        // The array is never null once the callback runs, even when all its arguments are null, so
        // a success with a null error still ends the wait.
        Assert.True(phone.Until(() => result != null));
        return result;
    }

    /// <summary>
    /// Looked up afresh on each call, so it reflects the server after the last step; tests expect
    /// null for an account that is in no clan.
    /// </summary>
    static Clan ClanOf(TestServer server, Phone phone) =>
        Server.Clans.ClanOf(server.State, server.State.Find((string)phone.Get("APIConnector.UserProfile", "instance", "userId")));

    /// <summary>
    /// The server account whose id matches the phone's profile userId, read at call time.
    /// </summary>
    static Server.Account Account(TestServer server, Phone phone) => server.State.Find((string)phone.Get("APIConnector.UserProfile", "instance", "userId"));

    /// <summary>
    /// How many open popups and loads keep the phone's Back from leaving the page
    /// </summary>
    static int LockBack(Phone phone) => (int)phone.Get("Menu", "_instance", "LockBack");

    [Fact]
    public void TheScreenShowsTheListTabsOrMyClanWithItsTutorialOnce()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        // With no clan yet the screen opens on the Create tab, and no My Clan page is shown.
        Open(a, "Create");
        var screen = a.Screen();
        Assert.Contains("Menu/Clan/Tabs/Clans/Label: \"Clans\"", screen);
        Assert.Contains("Menu/Clan/Tabs/Search/Label: \"Search\"", screen);
        Assert.DoesNotContain("My Clan", screen);

        // The tutorial stays open here so its pages can be stepped through below.
        CreateClan(a, "Alphas", isPrivate: true, endTutorial: false);
        // the matchmaking page's demo searches again each time it starts over
        a.Do("call ClanTutorial.NextPage");
        a.Do("call ClanTutorial.NextPage");
        a.Wait(9);
        // ClanTutorial is a type of the game that the phone resolves, so FindObjectOfType(Type) is
        // called through reflection with it.
        dynamic tutorial = a.Type("UnityEngine.Object").GetMethod("FindObjectOfType", new[] { typeof(Type) }).Invoke(null, new object[] { a.Type("ClanTutorial") });
        // After the nine-second wait the demo is expected back at its search: the empty logo shown
        // and no teammate piece.
        Assert.True((bool)tutorial.PageThreeEmptyLogo.activeSelf);
        Assert.False((bool)tutorial.PageThreeTeammatePiece.gameObject.activeSelf);
        a.Do("call ClanTutorial.EndTutorial");
        screen = a.Screen();
        Assert.Contains("Menu/Clan/MyClan/Name: \"Alphas\"", screen);
        Assert.Contains("Menu/Clan/Tabs/Requests/Label", screen);
        Assert.DoesNotContain("Menu/Clan/Tabs/Create", screen);
        Assert.DoesNotContain("Menu/Clan/Tutorial", screen);

        // Leaving and reopening the screen checks the tutorial is shown once: it stays closed and
        // the seenClanTut pref is set.
        a.Do("call Menu.popMenu Menu/Clan");
        a.Wait(2);
        Open(a, "Alphas");
        a.Wait(1);
        Assert.DoesNotContain("Menu/Clan/Tutorial", a.Screen());
        Assert.True((bool)a.Type("GCS.Common.Config").GetMethod("HasPref").Invoke(null, new object[] { "seenClanTut" }));
    }

    [Fact]
    public void TheListPutsMyRequestsFirstAndSearchFindsClansByName()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        // A private clan keeps bobby's request pending, so the list shows it under Active Requests
        // with a Cancel button.
        CreateClan(a, "Alphas", isPrivate: true);
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        Answer(b, "Join request sent successfully");
        Assert.True(b.WaitFor("Active Requests"));
        Assert.Contains("[button] \"Cancel\"", b.Screen());

        // initTab 2 is the search page; the three searches check the five-character minimum (alph
        // has four), a name matching nothing, and a match that ignores case, ALPHA finding Alphas.
        b.Do("call ClanUIController.initTab 2");
        b.Do("type Menu/Clan/Search/Name alph");
        b.Do("call ClanUIController.FindClan");
        Answer(b, "Search input cant be less than 5 characters");
        b.Do("type Menu/Clan/Search/Name zzzzz");
        b.Do("call ClanUIController.FindClan");
        Answer(b, "No Results Were Found");
        b.Do("type Menu/Clan/Search/Name ALPHA");
        b.Do("call ClanUIController.FindClan");
        Assert.True(b.WaitFor("Alphas"));
        // 1/30 counts only the leader; bobby's pending request doesn't add to it.
        Assert.Contains("Menu/Clan/Search/Results/ClanItem(Clone)/MemberCount: \"1/30\"", b.Screen());
    }

    [Fact]
    public void CreatingAClanCostsItsCoinsOnceTheRulesAreAccepted()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        Open(a, "Create");
        a.Do("call ClanUIController.initTab 1");
        // The price is on the confirm button before anything is typed.
        Assert.Contains("Menu/Clan/Create/Confirm [button] \"Create with 500 coins\"", a.Screen());
        a.Do("type Menu/Clan/Create/Name Alphas");
        a.Do("call ClanUIController.CreateClan");
        Assert.Contains("Menu/Clan/Rules/Text", a.Screen());
        // Denying the rules closes them without creating anything: no clan on the server, and the
        // Back counter at zero, so each popup that raised it also lowered it.
        a.Do("call ClanUIController.RulesDenied");
        Assert.DoesNotContain("Menu/Clan/Rules/Text", a.Screen());
        Assert.Equal(0, LockBack(a));
        Assert.Empty(server.State.Clans);

        a.Do("call ClanUIController.CreateClan");
        a.Do("call ClanUIController.RulesAccepted");
        Answer(a, "Clan was Created Successfully");
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Name"));
        // 2000 starting coins minus the 500 price leaves 1500, on the phone and on the server
        // alike.
        Assert.Equal(1500L, (long)a.Get("APIConnector.UserProfile", "instance", "coins"));
        Assert.Equal(1500L, Account(server, a).Profile.coins);
        var clan = server.State.Clans.Values.Single();
        // With the access type never toggled the clan is public, and its creator is its only
        // member, as Leader.
        Assert.Equal(Clan.ClanAccessTypeEnum.Public, clan.clantype);
        Assert.Equal(Clan.ClanRoleEnum.Leader, clan.membersVm.Single().UserRole);
    }

    [Fact]
    public void ACreationIsRefusedWithoutTheCoinsOrUnderATakenName()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby", coins: 100);
        CreateClan(a, "Alphas");
        Open(b, "Create");
        b.Do("call ClanUIController.initTab 1");
        b.Do("type Menu/Clan/Create/Name Betas");
        b.Do("call ClanUIController.CreateClan");
        b.Do("call ClanUIController.RulesAccepted");
        // bobby has 100 coins, under the 500 price.
        Answer(b, "Not enough coins");
        // Only the server account is raised to 1000; the phone's profile keeps 100.
        Account(server, b).Profile.coins = 1000;
        b.Do("type Menu/Clan/Create/Name alphas");
        b.Do("call ClanUIController.CreateClan");
        b.Do("call ClanUIController.RulesAccepted");
        // alphas differs from Alphas only in case and is still refused as taken.
        Answer(b, "A clan with this name already exists");
        Assert.Single(server.State.Clans);
        // Neither refusal charged anything: the server still holds the 1000 set above.
        Assert.Equal(1000L, Account(server, b).Profile.coins);
    }

    [Fact]
    public void TheNameDescriptionAndChatLengthsAreChecked()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        Open(a, "Create");
        a.Do("call ClanUIController.initTab 1");
        a.Do("type Menu/Clan/Create/Name Abcd");
        a.Do("call ClanUIController.CreateClan");
        // Four characters are under the five-character minimum.
        Answer(a, "Clan name cant be less than 5 characters");
        a.Do("type Menu/Clan/Create/Name " + new string('A', 20));
        a.Do("call ClanUIController.CreateClan");
        Answer(a, "Clan name cant be more than 20 characters");
        // Nineteen characters pass, so twenty is the shortest refused name; the description
        // follows the same pattern, 200 refused and 199 accepted.
        a.Do("type Menu/Clan/Create/Name " + new string('A', 19));
        a.Do("type Menu/Clan/Create/Description " + new string('d', 200));
        a.Do("call ClanUIController.CreateClan");
        Answer(a, "Clan description cant be more than 200 characters");
        // A refused form never reaches the rules popup.
        Assert.DoesNotContain("Menu/Clan/Rules/Text", a.Screen());

        a.Do("type Menu/Clan/Create/Description " + new string('d', 199));
        a.Do("call ClanUIController.CreateClan");
        a.Do("call ClanUIController.RulesAccepted");
        Answer(a, "Clan was Created Successfully");
        Assert.True(a.WaitFor("Clan members play the clan game"));
        a.Do("call ClanTutorial.EndTutorial");
        a.Do("call ClanUIController.initTab 4");
        // A one-character message is refused as empty, and nothing reaches the server's chat list.
        a.Do("type Menu/Clan/Chat/Message x");
        a.Do("call ClanUIController.SendChat");
        Assert.True(a.WaitFor("Cant send empty message"));
        Assert.Empty(ClanOf(server, a).chats);
    }

    [Fact]
    public void APublicClanIsJoinedAtOnceThroughItsUpdatePush()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        // The public clan takes bobby without the leader, and his profile's clan_id becomes the
        // clan's id as a string.
        Assert.True(b.WaitFor("Menu/Clan/MyClan/Name"));
        Assert.Contains("Menu/Clan/MyClan/MemberCount: \"2/30\"", b.Screen());
        Assert.Equal(ClanOf(server, a).id.ToString(), (string)b.Get("APIConnector.UserProfile", "instance", "clan_id"));
        // alice makes no call here; her screen moves to two members through the server's push.
        Assert.True(a.WaitFor("2/30"));
        Assert.Contains("bobby", a.Screen());
    }

    [Fact]
    public void AClanWithAGuestMemberIsViewed()
    {
        using var server = new TestServer();
        // alice stays a guest here; the test passes if bobby can still join and see the clan,
        // through the waits inside Join.
        using var a = Member(server, null);
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Join(b, "Alphas");
    }

    [Fact]
    public void APrivateClanNeedsTheLeadersAcceptance()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas", isPrivate: true);
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        Answer(b, "Join request sent successfully");
        // Until the leader acts, the request gives bobby no clan on the server.
        Assert.Null(ClanOf(server, b));

        // initTab 5 is the leader's requests page, whose rows carry Accept and Deny buttons.
        a.Do("call ClanUIController.initTab 5");
        Assert.True(a.WaitFor("bobby"));
        a.Do("click " + Row(a, "Menu/Clan/Requests/Content", "bobby") + "/AcceptButton");
        Assert.True(a.WaitFor("Request Accepted"));
        // bobby's phone reaches My Clan without any step of its own once the leader accepts.
        Assert.True(b.WaitFor("Menu/Clan/MyClan/Name"));
        Assert.Equal(2, ClanOf(server, b).membersVm.Count);
    }

    [Fact]
    public void ADeniedRequestIsToldAndACancelledOneLeavesTheLeadersList()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas", isPrivate: true);
        // The leader's requests page is open before the request is sent, so bobby's row must
        // arrive while it is showing.
        a.Do("call ClanUIController.initTab 5");
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        Answer(b, "Join request sent successfully");
        Assert.True(a.WaitFor("bobby"));

        Assert.True(b.WaitFor("\"Cancel\""));
        // Row finds bobby's list row by its Cancel label, and the click goes to that row's Button.
        b.Do("click " + Row(b, "Menu/Clan/List/Content", "Cancel") + "/Button");
        Assert.True(b.WaitFor("Join Request Canceled"));
        Assert.True(a.Until(() => !a.Screen().Contains("bobby")));
        Assert.Empty(ClanOf(server, a).joinRequests);

        // After the cancel the row's button reads View again, so the same clan can be asked once
        // more.
        Assert.True(b.Until(() => b.Screen().Contains("[button] \"View\"")));
        AskToJoin(b, "Alphas");
        Answer(b, "Join request sent successfully");
        Assert.True(a.WaitFor("bobby"));
        a.Do("click " + Row(a, "Menu/Clan/Requests/Content", "bobby") + "/DenyButton");
        Assert.True(a.WaitFor("Request Rejected"));
        // The rejection reaches bobby as a dialog naming the clan, and he stays without a clan.
        Answer(b, "Your request to join Alphas was rejected");
        Assert.Null(ClanOf(server, b));
    }

    [Fact]
    public void ChatMessagesReachEveryMemberAfterASendCooldown()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Join(b, "Alphas");
        b.Do("call ClanUIController.initTab 4");
        a.Do("call ClanUIController.initTab 4");
        // Both members on the chat page count as online: 2 of 2.
        Assert.True(b.WaitFor("Online Users: 2/2"));

        a.Do("type Menu/Clan/Chat/Message \"hello team\"");
        a.Do("call ClanUIController.SendChat");
        // Sending disables Send at once; it is enabled again only after alice's own message shows
        // and one more second passes.
        Assert.Contains("Menu/Clan/Chat/Send [button disabled] \"Send\"", a.Screen());
        Assert.True(b.WaitFor("hello team"));
        var bubble = Row(b, "Menu/Clan/Chat/Messages/Container", "hello team");
        // The sender and time are read under the bubble row that Row finds by the message text.
        Assert.Contains(bubble + "/Username: \"alice\"", b.Screen());
        Assert.Contains(bubble + "/SentTime: \"Just now\"", b.Screen());
        Assert.True(a.WaitFor("hello team"));
        a.Wait(1);
        Assert.Contains("Menu/Clan/Chat/Send [button] \"Send\"", a.Screen());
        // The server keeps the message as a Text entry whose data is the typed words.
        Assert.Contains(ClanOf(server, a).chats, x => x.MessageType == Clan.ClanMessageTypeEnum.Text && (string)x.Data == "hello team");
    }

    [Fact]
    public void TheLeaderPromotesDemotesAndKicksAndAMemberReportsFromTheCard()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        // A plain member's edit button reads Leave Clan; after promotion it reads Edit.
        Assert.True(b.WaitFor("Menu/Clan/MyClan/EditButton [button] \"Leave Clan\""));
        b.Do("call ClanTutorial.EndTutorial");

        Card(b, "alice");
        // Report asks for confirmation, and Yes files one report on the server.
        b.Do("call PlayerCard.Report");
        Answer(b, "Do you really want to report this user ?", "Yes");
        Assert.True(b.WaitFor("Report submitted"));
        Assert.Single(server.State.ChatReports);
        b.Do("call PlayerCard.close");

        // days later the report is forgotten: she may be reported again, and the card then hides Report
        var reported = (System.Collections.Generic.Dictionary<string, DateTime>)b.Get("APIConnector.UserProfile", "instance", "reportedClanUsers");
        // The profile keeps the time of each report per reported user; moving it three days back
        // lets the card offer Report again.
        reported[reported.Keys.Single()] = DateTime.Now.AddDays(-3);
        Card(b, "alice");
        b.Do("call PlayerCard.Report");
        Answer(b, "Do you really want to report this user ?", "Yes");
        Assert.True(b.Until(() => !b.Screen().Contains("Menu/Clan/PlayerCard/Report"), 10));
        Assert.Equal(2, server.State.ChatReports.Count);
        b.Do("call PlayerCard.close");

        Card(a, "bobby");
        // The leader's card for a member offers Promote; for a co-leader the same button reads
        // Demote.
        Assert.Contains("Menu/Clan/PlayerCard/Promote [button] \"Promote\"", a.Screen());
        a.Do("click Menu/Clan/PlayerCard/Promote");
        Assert.True(a.WaitFor("bobby promoted"));
        Assert.True(b.WaitFor("Menu/Clan/MyClan/EditButton [button] \"Edit\""));
        // Promotion changes bobby's role on the server, not only his label.
        Assert.Equal(Clan.ClanRoleEnum.CoLeadere, ClanOf(server, b).membersVm.Single(x => x.UserId == Account(server, b).UserId).UserRole);

        Card(a, "bobby");
        Assert.Contains("Menu/Clan/PlayerCard/Promote [button] \"Demote\"", a.Screen());
        a.Do("click Menu/Clan/PlayerCard/Promote");
        Assert.True(a.WaitFor("bobby demoted"));
        Assert.True(b.WaitFor("Menu/Clan/MyClan/EditButton [button] \"Leave Clan\""));

        Card(a, "bobby");
        // The kick shows the leader a success dialog and bobby a notice, sends him back to the
        // Create tab and leaves alice alone in the clan.
        a.Do("click Menu/Clan/PlayerCard/Kick");
        Answer(a, "Member was kicked successfully");
        Answer(b, "You have been kicked from your clan");
        Assert.True(b.WaitFor("Menu/Clan/Tabs/Create"));
        Assert.Single(ClanOf(server, a).membersVm);
    }

    [Fact]
    public void AMemberCannotKickTheLeaderNorACoLeaderAnother()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        using var c = Member(server, "carol");
        CreateClan(a, "Alphas");
        foreach (var p in new[] { b, c })
        {
            Open(p, "Alphas");
            AskToJoin(p, "Alphas");
            Assert.True(p.WaitFor("Menu/Clan/MyClan/Name"));
            p.Do("call ClanTutorial.EndTutorial");
        }
        // bobby's screen must show three members before his card of the leader is checked.
        Assert.True(b.WaitFor("3/30"));
        Card(b, "alice");
        var screen = b.Screen();
        // A member's card of the leader offers neither Kick nor Promote.
        Assert.DoesNotContain("Menu/Clan/PlayerCard/Kick", screen);
        Assert.DoesNotContain("Menu/Clan/PlayerCard/Promote", screen);
        var leader = Account(server, a).UserId;
        // With no button to press, KickUser is called directly on bobby's ClanManager; the
        // server's error comes back as the callback's first argument.
        var kick = Call(b, "KickUser", leader);
        Assert.Equal("Only the leader and co-leaders can do this", ((Exception)kick[0]).Message);

        foreach (var name in new[] { "bobby", "carol" })
        {
            Card(a, name);
            a.Do("click Menu/Clan/PlayerCard/Promote");
            Assert.True(a.WaitFor(name + " promoted"));
        }
        // Once promoted, bobby is a co-leader, yet below he can kick neither carol, also a
        // co-leader, nor the leader, and the clan keeps three members.
        Assert.True(b.WaitFor("Menu/Clan/MyClan/EditButton [button] \"Edit\""));
        // The card opened before the promotions is closed before carol's is opened.
        b.Do("call PlayerCard.close");
        Card(b, "carol");
        Assert.DoesNotContain("Menu/Clan/PlayerCard/Kick", b.Screen());
        Assert.Equal("You can't kick this member", ((Exception)Call(b, "KickUser", Account(server, c).UserId)[0]).Message);
        Assert.Equal("The leader can't be kicked", ((Exception)Call(b, "KickUser", leader)[0]).Message);
        Assert.Equal(3, ClanOf(server, a).membersVm.Count);
    }

    [Fact]
    public void TheLeaderEditsTheClanBuyingItsBadgePartsAndTheMembersSeeIt()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        Assert.True(b.WaitFor("Menu/Clan/MyClan/Name"));

        a.Do("click Menu/Clan/MyClan/EditButton");
        a.Wait(1);
        // Only the leader's edit page offers Remove Clan.
        Assert.Contains("Menu/Clan/Edit/Remove [button] \"Remove Clan\"", a.Screen());
        a.Do("type Menu/Clan/Edit/Description \"Sixes only\"");
        a.Do("call ClanUIController.ChangeClanAccessType");
        // One step of the shape selector picks a shape the clan doesn't own, priced on the confirm
        // button at 200 coins.
        a.Do("call Menu/Clan/Edit/Shapes/Scroll/SelectorScroll.ScrollRight");
        Assert.Contains("Menu/Clan/Edit/Confirm [button] \"Buy with 200 coins\"", a.Screen());
        a.Do("call ClanUIController.ClanEditDone");
        Answer(a, "Clan Updated Successfully");
        Assert.True(b.WaitFor("Sixes only"));
        var clan = ClanOf(server, a);
        Assert.Equal(1, clan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape]);
        Assert.Equal(Clan.ClanAccessTypeEnum.Private, clan.clantype);
        // 2000 - 500 for the clan - 200 for the shape leaves 1300, and badge_items records the
        // chosen shape.
        Assert.Equal(1300L, Account(server, a).Profile.coins);
        Assert.Equal(1300L, (long)a.Get("APIConnector.UserProfile", "instance", "coins"));

        // a gem bought from its tile, without saving the badge
        a.Do("click Menu/Clan/MyClan/EditButton");
        a.Wait(1);
        Assert.Contains("Menu/Clan/Edit/Gems/Scroll/Part(Clone)#2/PriceTag/Price: \"300\"", a.Screen());
        a.Do("call Menu/Clan/Edit/Gems/Scroll/Part(Clone)#2/CustomizeItem.OpenConfirmationDialog");
        Answer(a, "Do you want to get this item with 300 coins?", "Yes");
        // Once owned the tile loses its price tag, and the coins drop from 1300 to 1000, first on
        // the server and then on the phone.
        Assert.True(a.Until(() => !a.Screen().Contains("Part(Clone)#2/PriceTag")));
        Assert.Contains(1, ClanOf(server, a).ownedClanGems);
        Assert.Equal(1000L, Account(server, a).Profile.coins);
        Assert.True(a.Until(() => (long)a.Get("APIConnector.UserProfile", "instance", "coins") == 1000));

        // a shape bought and a gem refused, the coins spent elsewhere: the update fails, the shape
        // is paid once and the popup lets Back go
        Account(server, a).Profile.coins = 500;
        // The server holds 500 while the phone still shows 1000; one more shape step and two gem
        // steps price the edit at 1000 coins in all.
        a.Do("call Menu/Clan/Edit/Shapes/Scroll/SelectorScroll.ScrollRight");
        a.Do("call Menu/Clan/Edit/Gems/Scroll/SelectorScroll.ScrollRight");
        a.Do("call Menu/Clan/Edit/Gems/Scroll/SelectorScroll.ScrollRight");
        Assert.Contains("Menu/Clan/Edit/Confirm [button] \"Buy with 1000 coins\"", a.Screen());
        a.Do("call ClanUIController.ClanEditDone");
        Answer(a, "This badge part has to be bought first");
        Answer(a, "Not enough coins");
        // The shape cost 400: the phone goes from 1000 to 600 and the server from 500 to 100, too
        // little for the 600 left of the edit's price.
        Assert.Equal(600L, (long)a.Get("APIConnector.UserProfile", "instance", "coins"));
        Assert.Equal(100L, Account(server, a).Profile.coins);
        // Both dialogs answered, no popup is left holding Back.
        Assert.Equal(0, LockBack(a));
    }

    [Fact]
    public void AMemberLeavesAndTheLeadersRemovalTellsTheOthers()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        Open(b, "Alphas");
        AskToJoin(b, "Alphas");
        Assert.True(b.WaitFor("Menu/Clan/MyClan/EditButton [button] \"Leave Clan\""));
        b.Do("call ClanTutorial.EndTutorial");
        b.Do("click Menu/Clan/MyClan/EditButton");
        // Leaving asks for confirmation and then reports success; bobby returns to the Create tab
        // and alice's count drops to 1/30.
        Answer(b, "Are you sure you want to leave your clan ?", "Yes");
        Answer(b, "Left Clan Successfully");
        Assert.True(b.WaitFor("Menu/Clan/Tabs/Create"));
        Assert.True(a.WaitFor("1/30"));
        // An account in no clan holds clan_id "0" on the server.
        Assert.Equal("0", Account(server, b).Profile.clan_id);

        // bobby is still on the clan list after leaving, so he asks again without reopening the
        // screen.
        AskToJoin(b, "Alphas");
        Assert.True(b.WaitFor("Menu/Clan/MyClan/Name"));
        a.Do("click Menu/Clan/MyClan/EditButton");
        a.Do("click Menu/Clan/Edit/Remove");
        // Answering No closes the prompt with the Back counter back at zero.
        Answer(a, "Are you sure you want to delete your clan ?", "No");
        Assert.Equal(0, LockBack(a));
        a.Do("click Menu/Clan/MyClan/EditButton");
        a.Do("click Menu/Clan/Edit/Remove");
        Answer(a, "Are you sure you want to delete your clan ?", "Yes");
        Answer(a, "Clan Removed Successfully");
        // The remaining member gets the server's notice and returns to the Create tab, and no clan
        // is left.
        Answer(b, "Alphas has been deleted by its owner");
        Assert.True(b.WaitFor("Menu/Clan/Tabs/Create"));
        Assert.Empty(server.State.Clans);
    }

    [Fact]
    public void AClanIsRemovedByTheIdGivenBeforeTheClanScreenLoadsIt()
    {
        using var server = new TestServer();
        // Not under using: this phone is disposed by hand so a second one can start on its data
        // directory.
        var a = Member(server, "alice");
        CreateClan(a, "Alphas");
        var id = ClanOf(server, a).id;
        a.Dispose();
        // The new phone starts from the same saved data and is brought only to the main page,
        // never to the clan screen.
        using var again = new Phone(a.DataDir);
        Assert.True(again.Until(() => again.Screen().Contains("Menu/Main/Clan [button]")));
        // RemoveClan gets the id read from the server; a null error and an empty clan table show
        // the removal works with the clan screen never opened.
        Assert.Null(Call(again, "RemoveClan", id)[0]);
        Assert.Empty(server.State.Clans);
    }

    [Fact]
    public void TicketsComeOneAClaimAndWithoutOneThereIsNoMatch()
    {
        using var server = new TestServer();
        using var a = Member(server, "alice");
        CreateClan(a, "Alphas");
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Game/Title: \"Clan Game\""));
        // A member starts with three tickets, on the server and on the phone.
        Assert.Equal(3, Account(server, a).Profile.tickets);
        Assert.Equal(3, (int)a.Get("APIConnector.UserProfile", "instance", "tickets"));

        // the last ticket was spent almost an hour ago: the next one comes in three seconds
        dynamic profile = a.Get("APIConnector.UserProfile", "instance");
        // 59 minutes 57 seconds ago, so with a ticket due an hour after the last one, the next
        // comes in three seconds.
        var spent = DateTime.UtcNow.AddMinutes(-60).AddSeconds(3);
        // Both copies are zeroed and back-dated under the lock, as in Member.
        lock (server.State.Lock)
        {
            Account(server, a).Profile.tickets = profile.tickets = 0;
            Account(server, a).Profile.last_ticket = profile.last_ticket = spent;
        }
        a.Do("call ClanUIController.initTab 3");
        // The countdown shows less than ten seconds left.
        Assert.Contains("Clan Game - Next Ticket 00:00:0", a.Screen());
        a.Do("call ClanUIController.PlayClanGame");
        // Played before the ticket arrives, the game is refused.
        Answer(a, "you don't have enough tickets to play");
        // Once the ticket arrives the countdown starts over near an hour, and both sides count one
        // ticket.
        Assert.True(a.WaitFor("Next Ticket 00:59"));
        Assert.Equal(1, Account(server, a).Profile.tickets);
        Assert.Equal(1, (int)a.Get("APIConnector.UserProfile", "instance", "tickets"));

        // a phone that still counts a spent ticket is refused by the server
        Account(server, a).Profile.tickets = 0;
        // Only the server is zeroed, so the phone still counts one ticket and sends the request;
        // the server refuses it, the phone returns to My Clan and no tracker is made.
        a.Do("call ClanUIController.PlayClanGame");
        Answer(a, "you don't have enough tickets to play");
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Name"));
        Assert.Empty(server.State.ClanTrackers);
    }

    [Fact]
    public void TwoTeamsOfTwoClansPlayACoOpRoomAndTheWinnersEarnTheirClanATrophyEach()
    {
        using var server = new TestServer();
        // With 90 seconds to find opponents, the countdown read below is between 80 and 99.
        server.State.ClanRules.opponentWaitSeconds = 90;
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        using var c = Member(server, "carol");
        using var d = Member(server, "david");
        var all = new[] { a, b, c, d };
        CreateClan(a, "Alphas");
        Join(b, "Alphas");
        CreateClan(c, "Betas");
        Join(d, "Betas");

        a.Do("call ClanUIController.PlayClanGame");
        Assert.True(a.WaitFor("Looking For Teammate"));
        b.Do("call ClanUIController.PlayClanGame");
        // All keeps every phone running until alice's team finder shows bobby as Player2 and
        // bobby's shows Teammate found.
        Assert.True(All(all, () => a.Screen().Contains("Canvas/TeamFinder/Container/Player2/Name: \"bobby\"") && b.Screen().Contains("Teammate found")));
        Assert.True(a.WaitFor("Looking for opponents"));
        Assert.Matches("Canvas/TeamFinder/Container/Bottom: \"Looking for opponents [89]\\d\"", a.Screen());
        c.Do("call ClanUIController.PlayClanGame");
        d.Do("call ClanUIController.PlayClanGame");
        // carol and david form the other team; the wait ends when all four phones report a started
        // game.
        Assert.True(All(all, () => all.All(Started)));
        var screen = a.Screen();
        // On alice's board, seat 3 is bobby, marked as her teammate.
        Assert.Contains("GameController/coOpPlayerHints[3]: \"Teammate\"", screen);
        Assert.Contains("Board/teams[3].nameText: \"bobby\"", screen);
        // Starting cost each player one ticket: 3 down to 2.
        Assert.All(all, x => Assert.Equal(2, Account(server, x).Profile.tickets));
        Assert.All(all, x => Assert.Equal(2, (int)x.Get("APIConnector.UserProfile", "instance", "tickets")));

        foreach (var phone in all)
            phone.Wait(5);
        // The Betas players leave for the main menu after the five seconds, which ends the match
        // with alice and bobby as winners.
        c.Do("call GameController.GoToMainMenu");
        d.Do("call GameController.GoToMainMenu");
        Assert.True(All(all, () => a.Screen().Contains("Canvas/WinDialog/PrizeText: \"1\"") && b.Screen().Contains("Canvas/WinDialog/PrizeText: \"1\"")));
        var alphas = ClanOf(server, a);
        // One win and no loss for Alphas, and two trophies, one per winning member; Betas records
        // the loss.
        Assert.Equal((1, 0, 2), (alphas.wins, alphas.loses, Server.Clans.Trophies(alphas)));
        Assert.Equal(1, ClanOf(server, c).loses);

        a.Wait(3);
        // Collecting the reward after three seconds brings alice back to My Clan showing the two
        // trophies.
        a.Do("call FinalDialog.collectReward");
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Trophies: \"2\""));
        // The leaderboard is the callback's second argument.
        var board = Call(a, "GetClanLeaderboard")[1] as dynamic;
        Assert.Equal("Alphas", (string)board.topClans[0].clan.name);
        Assert.Equal(2L, (long)board.topClans[0].score);
        Assert.Equal(1L, (long)board.aroundClans[0].rank);
    }

    [Fact]
    public void AMemberWithNoTeammateGoesSoloAgainstAnotherClansSoloPlayer()
    {
        using var server = new TestServer();
        server.State.ClanRules.opponentWaitSeconds = 90;
        using var a = Member(server, "alice");
        using var b = Member(server, "bobby");
        CreateClan(a, "Alphas");
        // Each player leads a clan of one, so neither can find a teammate.
        CreateClan(b, "Betas");
        foreach (var phone in new[] { a, b })
        {
            phone.Do("call ClanUIController.PlayClanGame");
            Assert.True(phone.WaitFor("Looking For Teammate"));
            // Solo isn't offered at first; it shows after the 31-second wait.
            Assert.DoesNotContain("Canvas/TeamFinder/Container/Solo", phone.Screen());
            phone.Wait(31);
            phone.Do("click Canvas/TeamFinder/Container/Solo");
            if (phone == a)
            {
                // alice, first to go solo, waits for opponents with the countdown on the Top
                // label; bobby's solo search then finds her.
                Assert.True(a.WaitFor("Looking for opponents"));
                Assert.Matches("Canvas/TeamFinder/Container/Top: \"Looking for opponents [89]\\d\"", a.Screen());
            }
        }
        Assert.True(All(new[] { a, b }, () => Started(a) && Started(b)));
        var screen = a.Screen();
        Assert.Contains("nameText: \"bobby\"", screen);
        // A solo match seats only the two players, with no teams[1] or teams[3] on the board.
        Assert.DoesNotContain("Board/teams[1]", screen);
        Assert.DoesNotContain("Board/teams[3]", screen);
        Assert.True((bool)a.Get("GameController", "sceneSetup", "isSoloClanMatch"));

        a.Wait(5);
        b.Do("call GameController.GoToMainMenu");
        // bobby's leaving gives alice the win: one trophy for Alphas and none for Betas.
        Assert.True(All(new[] { a, b }, () => a.Screen().Contains("Canvas/WinDialog/PrizeText: \"1\"")));
        Assert.Equal(1, Server.Clans.Trophies(ClanOf(server, a)));
        Assert.Equal(0, Server.Clans.Trophies(ClanOf(server, b)));
    }

    [Fact]
    public void CancellingTheSearchOrFindingNoTeammateReturnsToTheClanPage()
    {
        using var server = new TestServer();
        // A three-second teammate search lets the second attempt run out quickly.
        server.State.ClanRules.teammateWaitSeconds = 3;
        using var a = Member(server, "alice");
        CreateClan(a, "Alphas");
        a.Do("call ClanUIController.PlayClanGame");
        // Cancel is pressed only once the phone holds a tracker id, so a search exists on the
        // server to cancel.
        Assert.True(a.Until(() => a.Get("ClanManager", "Instance", "currentTrackerId") != null));
        a.Do("click Canvas/TeamFinder/Container/Cancel");
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Name"));
        Assert.Empty(server.State.ClanTrackers);
        // Cancelling costs no ticket and leaves no tracker.
        Assert.Equal(3, Account(server, a).Profile.tickets);

        a.Wait(2);
        a.Do("call ClanUIController.PlayClanGame");
        Assert.True(a.WaitFor("Looking For Teammate"));
        Assert.True(a.Until(() => server.State.ClanTrackers.Count == 1));
        // With no teammate in three seconds the phone goes back to My Clan within 15, the tracker
        // is removed and the ticket count is still 3.
        Assert.True(a.WaitFor("Menu/Clan/MyClan/Name", 15));
        Assert.Empty(server.State.ClanTrackers);
        Assert.Equal(3, Account(server, a).Profile.tickets);
    }
}
