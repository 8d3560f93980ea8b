/*
 * Drives the menu's social pages end to end. Each test starts a TestServer and one or more
 * MenuPhone instances, issues text commands through Do, and checks the screen text or the
 * server-side accounts. Server state is set up directly: wins and the league end under
 * server.State.Lock, and the friends limit and extra accounts without it. Restarting a phone from
 * the same DataDir checks what is kept between starts. The helpers Leaderboard, Player and Search
 * hold the connector reflection, the server-only accounts and the search-box steps that several
 * tests share.
 */
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using Server;
using Xunit;

// The inbox and news, the league and the leaderboards of the menu against the server stand-in, as
// a player uses them in the Player.
public class MenuSocialTests
{
    [Fact]
    public void TheInboxShowsTheMessagesAndTheNewsWhichAreReadOnceOpened()
    {
        // The server lives for the whole method, across both phone starts, so the second start
        // meets the same accounts and messages.
        using var server = new TestServer();
        // Declared outside the using block so that the restart below can reuse the first phone's
        // data after that phone is disposed.
        string dataDir;
        using (var phone = MenuPhone.Start())
        {
            dataDir = phone.DataDir;
            phone.Do("call Menu.pushMenu Menu/NewsLetter");
            // Waiting for the second message's title means the list is filled before the screen is
            // read; #2 tells the second Message(Clone) from the first.
            Assert.True(phone.WaitFor("Message(Clone)#2/Title: \"The league is on\""));
            var screen = phone.Screen();
            Assert.Contains("Menu/NewsLetter/Messages/Message(Clone)/Title: \"Welcome!\"", screen);
            Assert.Contains("Menu/NewsLetter/Messages/Message(Clone)/Note: \"Support\"", screen);
            // At this point only the second message carries the New note.
            Assert.Contains("Menu/NewsLetter/Messages/Message(Clone)#2/Note: \"New\"", screen);

            // The second message's button opens a link, which the phone records in OpenedUrl.
            phone.Do("click Menu/NewsLetter/Messages/Message(Clone)#2/Button1");
            Assert.Equal("https://studio.example/league", phone.OpenedUrl);
            phone.Do("click Menu/NewsLetter/Messages/Message(Clone)/Button1");
            // The first message's button leads to the free-coins page instead of to a link.
            Assert.True(phone.WaitFor("Menu/FreeCoins/videoPrize"));
        }

        // A restart from the same DataDir shows whether opening the inbox was saved: no message
        // may carry the New note now.
        using var again = MenuPhone.Start(dataDir);
        again.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(again.WaitFor("The league is on"));
        Assert.DoesNotContain("\"New\"", again.Screen());
    }

    [Fact]
    public void AMessageTheServerSendsReachesTheOpenInboxAndIsKept()
    {
        using var server = new TestServer();
        // This phone opens its inbox first, so the page is already showing when the server's
        // message arrives.
        using var friend = MenuPhone.Start();
        friend.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(friend.WaitFor("Welcome!"));
        // A second phone on a new account redeems the first phone's referral code, read from that
        // account's server-side profile.
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        phone.Do("call FreeCoinMenu.toggleReferralCodeWindow");
        phone.Do("type Menu/FreeCoins/ReferralCodeWindow/Code " + MenuPhone.Account(server, friend).Profile.referralCode);
        phone.Do("call FreeCoinMenu.redeemReferralCode");

        // The message appears without the inbox being reopened.
        Assert.True(friend.WaitFor("used your referral code: you got 100 coins!"));
        Assert.Contains("Menu/NewsLetter/Messages/Message(Clone)/Title: \"Referral\"", friend.Screen());

        // and it is in the inbox at the next start
        var dataDir = friend.DataDir;
        // Disposed explicitly, so the first instance is closed before a second one starts on the
        // same DataDir.
        friend.Dispose();
        using var again = MenuPhone.Start(dataDir);
        again.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(again.WaitFor("used your referral code"));
    }

    [Fact]
    public void TheLeagueShowsTheGroupsByStarsAndItsPrizeIsClaimedOnceItEnds()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        Assert.True(phone.WaitFor("Menu/Main/League/Timer: \"League ends in 4 days\""));
        Assert.Contains("Menu/Main/League/Name: \"Bronze\"", phone.Screen());
        var account = MenuPhone.Account(server, phone);
        // These are changed under the server state's lock because the server also reads them; an
        // end date a minute in the past makes the league prize claimable.
        lock (server.State.Lock)
        {
            // Two more wins show below as Stars "2".
            account.Profile.wins += 2;
            server.State.League.endDate = DateTime.UtcNow.AddMinutes(-1);
        }

        phone.Do("click Menu/Main/League/Button");
        // The league page is reached through a dialogue whose Start button opens it.
        phone.Do("click Menu/LeagueDialogue/Start");
        Assert.True(phone.WaitFor("Menu/League/MyLeague/Stars: \"2\""));
        var screen = phone.Screen();
        Assert.Contains("Menu/League/MyLeague/Name: \"Bronze\"", screen);
        Assert.Contains("Menu/League/MyLeague/Rank: \"1\"", screen);
        Assert.Contains("Menu/League/Groups/Group(Clone)/Title: \"Bronze\"", screen);
        Assert.Contains("Menu/League/Groups/Group(Clone)/Prize: \"1000\"", screen);
        Assert.Contains("Menu/League/Groups/Group(Clone)#2/Title: \"Silver\"", screen);
        // Only the first group, the player's own, offers Claim; the second group has none.
        Assert.Contains("Menu/League/Groups/Group(Clone)/Claim [button]", screen);
        Assert.DoesNotContain("Group(Clone)#2/Claim", screen);

        phone.Do("call Menu/League/Groups/Group(Clone)/LeagueLeaderboardItem.claimPrize");
        // The prize dialog is answered before the coins are checked.
        MenuPhone.Answer(phone, "You got 1000 coins!", "OK");
        // 1500 is the starting 500 plus the 1000 Bronze prize, checked both on the server account
        // and in the phone's own count.
        Assert.Equal(1500, account.Profile.coins);
        Assert.Equal(1500, MenuPhone.Coins(phone));
        // The Claim button goes away once the claim succeeds, without the page being reopened.
        Assert.True(phone.Until(() => !phone.Screen().Contains("Group(Clone)/Claim")));

        // claimed: the server refuses a second claim
        phone.Do("call LeagueLeaderboardItem.claimPrize");
        MenuPhone.Answer(phone, "You have already got your league prize", "OK");
        Assert.Equal(1500, account.Profile.coins);
    }

    /// <summary>
    /// Asks the phone's connector for a leaderboard; GetLeaderboard is a call of the connector
    /// that no screen makes
    /// </summary>
    static (dynamic error, dynamic board) Leaderboard(Phone phone, string name)
    {
        // The callback fills these, and done tells the wait below that it has run.
        object error = null, board = null;
        bool done = false;
        var connector = phone.Get("APIConnector.ApiConnector", "Instance");
        // GetLeaderboard is found by reflection, so its callback type is needed only at run time.
        var method = connector.GetType().GetMethod("GetLeaderboard");
        // The second parameter is the callback delegate; its generic arguments give the two
        // parameter types that the built lambda must take.
        var callback = method.GetParameters()[1].ParameterType;
        // One expression parameter for each generic argument, in order: args[0] is the error and
        // args[1] the board, matching store's (e, b).
        var args = callback.GetGenericArguments().Select(Expression.Parameter).ToArray();
        var store = new Action<object, object>((e, b) => { error = e; board = b; done = true; });
        // Builds a lambda of exactly the callback's delegate type that boxes both arguments to
        // object and forwards them to store, so a plain Action can receive them.
        var lambda = Expression.Lambda(callback, Expression.Invoke(Expression.Constant(store),
            Expression.Convert(args[0], typeof(object)), Expression.Convert(args[1], typeof(object))), args);
        // The result does not come back from Invoke; it arrives later through the callback.
        method.Invoke(connector, new object[] { name, lambda.Compile() });
        // Until keeps the phone running until the callback sets done; if the callback never runs,
        // the assert fails.
        Assert.True(phone.Until(() => done));
        return (error, board);
    }

    [Fact]
    public void TheLeaderboardRanksThePlayersAroundThePlayer()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        // Twelve other accounts with 0 to 11 wins, so the top score is 11.
        for (int i = 0; i < 12; i++)
        {
            var other = General.NewAccount(server.State, "device" + i, "game");
            other.Profile.wins = i;
        }
        // The phone's own account gets 5 wins, inside that range, so there are players on both
        // sides of it; the account created with i = 5 also has 5 wins.
        MenuPhone.Account(server, phone).Profile.wins = 5;

        var (error, board) = Leaderboard(phone, "wins");
        Assert.Null(error);
        // The top list is cut to 10 entries even though more accounts exist.
        Assert.Equal(10, board.topUsers.Count);
        Assert.Equal(11L, board.topUsers[0].score);
        Assert.Equal(1L, board.topUsers[0].rank);
        // aroundUsers is read through IEnumerable and cast to dynamic so that LINQ can run over
        // it.
        var around = ((IEnumerable)board.aroundUsers).Cast<dynamic>().ToList();
        Assert.Equal(5, around.Count);
        var me = around.Single(x => x.userId == (string)phone.Get("APIConnector.UserProfile", "instance", "userId"));
        Assert.Equal(5L, me.score);
        // The player's rank equals that of the middle of the 5 around entries, index 2; the other
        // 5-win account may share that rank.
        Assert.Equal(around[2].rank, me.rank);
        Assert.Equal(new[] { 1000, 500, 250 }, ((IEnumerable)board.prizes).Cast<int>());

        // A board name the server does not know returns an error with this message and a null
        // board.
        var (unknown, none) = Leaderboard(phone, "coins");
        Assert.Null(none);
        Assert.Equal("This leaderboard does not exist", unknown.Message);
    }

    /// <summary>
    /// A player the server knows, who is not online
    /// </summary>
    static Account Player(TestServer server, string name)
    {
        // The account exists only on the server; no phone logs in as it.
        var account = General.NewAccount(server.State, name, "game");
        // Search matches this username, and the friends list shows it.
        account.Profile.username = name;
        account.Profile.guest = false;
        return account;
    }

    /// <summary>
    /// Searches the users and waits for the result rows that have the text
    /// </summary>
    static string Search(Phone phone, string keyword, string expected)
    {
        // The box is opened, filled and searched, in that order.
        phone.Do("call Menu/PlayWithFriends/PlayOnline.toggleSearchBox true");
        phone.Do("type Menu/PlayWithFriends/Search/Input " + keyword);
        phone.Do("call Menu/PlayWithFriends/PlayOnline.searchUsers");
        // The screen is passed as the assert's message, so a failure shows what was on the screen.
        Assert.True(phone.WaitFor(expected), phone.Screen());
        return phone.Screen();
    }

    [Fact]
    public void FriendsAreFoundAddedMarkedOnlineAndRemoved()
    {
        using var server = new TestServer();
        var bob = Player(server, "Bob");
        // The lowercase search "bob" must find "Bob" and "Bobby" but not "Alice", so it matches
        // part of the name regardless of case.
        Player(server, "Bobby");
        Player(server, "Alice");
        // A logged-in phone, unlike the server-only players, so it shows as online later.
        using var ann = MenuPhone.Start();
        var annName = Social.Basic(MenuPhone.Account(server, ann).Profile).displayName;
        using var phone = MenuPhone.Start();
        var me = MenuPhone.Account(server, phone);
        phone.Do("call Menu.pushMenu Menu/PlayWithFriends");
        MenuPhone.Idle(phone);

        // The test waits for the longer name's row, then checks the shorter one, so that both
        // results are listed.
        var screen = Search(phone, "bob", "Search/Results/Bobby [button] \"Bobby\"");
        Assert.Contains("Menu/PlayWithFriends/Search/Results/Bob/Add [button]", screen);
        Assert.DoesNotContain("Alice", screen);
        phone.Do("call Menu/PlayWithFriends/Search/Results/Bob/UserItem.add");
        // The add is checked first in the account's friends on the server, then on the page.
        Assert.True(phone.Until(() => me.Friends.Contains(bob.UserId)));
        Assert.True(phone.WaitFor("Menu/PlayWithFriends/Friends/Friend(Clone) [button] \"Bob\""));
        // Once a friend is added, the search results leave the screen.
        Assert.DoesNotContain("Search/Results", phone.Screen());

        // by the referral code too
        Search(phone, MenuPhone.Account(server, ann).Profile.referralCode, $"Search/Results/{annName}/Add");
        phone.Do($"call Menu/PlayWithFriends/Search/Results/{annName}/UserItem.add");
        Assert.True(phone.Until(() => me.Friends.Count == 2));
        Assert.True(phone.WaitFor($"Menu/PlayWithFriends/Friends/Friend(Clone)#2 [button] \"{annName}\""));

        // the list again: who is online, and a friend is ticked in the search
        phone.Do("key Escape");
        MenuPhone.Idle(phone);
        phone.Do("call Menu.pushMenu Menu/PlayWithFriends");
        // The server-only friend shows a disabled Online button, and the phone-backed friend shows
        // an enabled one.
        Assert.True(phone.WaitFor("Menu/PlayWithFriends/Friends/Bob/Online [button disabled]"));
        Assert.Contains($"Menu/PlayWithFriends/Friends/{annName}/Online [button]", phone.Screen());
        // A second search no longer offers Add on the existing friend but still offers it on the
        // other result.
        Assert.DoesNotContain("Results/Bob/Add", Search(phone, "bob", "Search/Results/Bobby/Add"));
        phone.Do("call Menu/PlayWithFriends/PlayOnline.toggleSearchBox false");

        // In edit mode the friend's Invite text reads Remove, and selectForGame asks to unfriend
        // instead of inviting.
        phone.Do("call Menu/PlayWithFriends/Friends/Bob/UserItem.switchToEditMode true");
        Assert.Contains("Menu/PlayWithFriends/Friends/Bob/Invite: \"Remove\"", phone.Screen());
        phone.Do("call Menu/PlayWithFriends/Friends/Bob/UserItem.selectForGame");
        MenuPhone.Answer(phone, "Are you sure you want to unfriend?", "Yes");
        Assert.True(phone.Until(() => !me.Friends.Contains(bob.UserId)));
        Assert.True(phone.Until(() => !phone.Screen().Contains("Friends/Bob")));

        // the friend's card: removed from there as well
        phone.Do($"call Menu/PlayWithFriends/Friends/{annName}/UserItem.openInfoDialog");
        Assert.Contains($"Menu/Info(Clone)/Name: \"{annName}\"", phone.Screen());
        phone.Do("call InfoDialog.RemoveFromFriendList");
        Assert.True(phone.Until(() => me.Friends.Count == 0));
        Assert.True(phone.Until(() => !phone.Screen().Contains(annName)));
    }

    [Fact]
    public void WithoutTheServerFriendsAreNeitherAddedNorRemovedAndTheLeagueShowsTheError()
    {
        // Not in a using: the server is disposed partway through the test to cut the phone off.
        var server = new TestServer();
        Player(server, "Bob");
        Player(server, "Ann");
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.pushMenu Menu/PlayWithFriends");
        MenuPhone.Idle(phone);
        Search(phone, "bob", "Search/Results/Bob/Add [button]");
        phone.Do("call Menu/PlayWithFriends/Search/Results/Bob/UserItem.add");
        Assert.True(phone.WaitFor("Menu/PlayWithFriends/Friends/Friend(Clone) [button] \"Bob\""));
        Search(phone, "ann", "Search/Results/Ann/Add [button]");

        // From here on, every call to the server fails with Connection refused.
        server.Dispose();
        phone.Do("call Menu/PlayWithFriends/Search/Results/Ann/UserItem.add");
        MenuPhone.Answer(phone, "Connection refused", "OK");
        phone.Do("call Menu/PlayWithFriends/Friends/Friend(Clone)/UserItem.switchToEditMode true");
        phone.Do("call Menu/PlayWithFriends/Friends/Friend(Clone)/UserItem.selectForGame");
        // Removing a friend asks for confirmation first, and only then meets the error.
        MenuPhone.Answer(phone, "Are you sure you want to unfriend?", "Yes");
        MenuPhone.Answer(phone, "Connection refused", "OK");
        // The phone's own profile still lists only the first friend: the failed add and the failed
        // removal left it unchanged.
        var friends = (IEnumerable)phone.Get("APIConnector.UserProfile", "instance", "friends");
        Assert.Equal(new[] { "Bob" }, friends.Cast<dynamic>().Select(x => (string)x.username));
        Assert.Contains("Menu/PlayWithFriends/Friends/Friend(Clone) [button] \"Bob\"", phone.Screen());

        phone.Do("key Escape");
        MenuPhone.Idle(phone);
        // The league button needs the server as well and shows the same error.
        phone.Do("click Menu/Main/League/Button");
        MenuPhone.Answer(phone, "Connection refused", "OK");
    }

    [Fact]
    public void AFullFriendsListAddsNoMore()
    {
        using var server = new TestServer();
        // With a limit of 1, the first add fills the list.
        server.State.FriendsLimit = 1;
        var bob = Player(server, "Bob");
        Player(server, "Bobby");
        using var phone = MenuPhone.Start();
        var me = MenuPhone.Account(server, phone);
        phone.Do("call Menu.pushMenu Menu/PlayWithFriends");
        MenuPhone.Idle(phone);
        Search(phone, "bob", "Search/Results/Bob/Add [button]");
        phone.Do("call Menu/PlayWithFriends/Search/Results/Bob/UserItem.add");
        Assert.True(phone.Until(() => me.Friends.Count == 1));
        Assert.True(phone.WaitFor("Menu/PlayWithFriends/Friends/Friend(Clone) [button] \"Bob\""));

        // With the list full, the other result's Add button is disabled.
        Search(phone, "bob", "Menu/PlayWithFriends/Search/Results/Bobby/Add [button disabled]");
        // A direct post to the endpoint checks that the server refuses the add too, not only the
        // disabled button.
        var (status, answer) = MenuPhone.Post(server, me, "/friendList/editFriends", new { add = true, friendId = server.State.Accounts.Values.Single(x => x.Profile.username == "Bobby").UserId });
        Assert.Equal(400, status);
        Assert.Contains("You have reached the maximum number of friends", answer);
        Assert.Equal(new[] { bob.UserId }, me.Friends);
    }
}
