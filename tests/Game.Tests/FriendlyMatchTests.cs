/*
 * Drives two or three phones against a TestServer through the play-with-friends flow. ProFriends
 * edits each account in the server state and pushes the same fields to its phone, so a test calls
 * it before the friends page can list anyone. Invite selects friends on that page and sends the
 * invitation, and Invitations reads how many invitations a receiving phone holds. The tests follow
 * an accept, a reject, a cancel by the sender and an early start, and afterwards check the profile
 * counters and chat reports kept in the server state.
 */
using System;
using System.Linq;
using APIConnector;
using Newtonsoft.Json.Linq;
using Xunit;
using static OnlinePlayTests;

// Friendly matches: the sender chooses friends and seats on the friends page, the receivers answer
// the invitation card, and the match is played in a room like any online match.
public class FriendlyMatchTests
{
    /// <summary>
    /// Makes the players pro, registered and friends of each other, as the server would tell them
    /// with a profile update
    /// </summary>
    internal static void ProFriends(TestServer server, params Phone[] phones)
    {
        // Each phone is handled in turn, and the next phone is only started once this one has
        // applied its update.
        foreach (var phone in phones)
        {
            var account = server.State.Find(UserId(phone));
            // All edits to the account and the friends' profiles are made under the state's lock.
            lock (server.State.Lock)
            {
                account.Profile.isPro = true;
                // Giving the account an email address is what makes it registered here.
                account.Igc.email = account.UserId + "@example.com";
                // Each other phone is added once; the Contains check keeps a second call for the
                // same players from adding duplicates.
                foreach (var other in phones.Where(x => x != phone))
                    if (!account.Friends.Contains(UserId(other)))
                        account.Friends.Add(UserId(other));
                // The profile's friend list is rebuilt from the whole Friends list as basic clones
                // of each friend's profile, so friends added earlier stay listed.
                account.Profile.friends = account.Friends.Select(x => server.State.Find(x).Profile.GetBasicClone()).ToList();
            }
            // The push carries the edited fields to the phone, and the wait below returns only
            // when the phone's UserProfile reports isPro, so later steps see the friends.
            Server.Push.Send(server.State, account.UserId, "profileUpdate",
                new JObject { ["isPro"] = true, ["igcProfile"] = JToken.FromObject(account.Igc), ["friends"] = JToken.FromObject(account.Profile.friends) });
            Assert.True(phone.Until(() => (bool)phone.Get("APIConnector.UserProfile", "instance", "isPro")));
        }
    }

    /// <summary>
    /// The display name is what the friends page uses in each friend's path.
    /// </summary>
    static string Name(Phone phone) => (string)phone.Get("APIConnector.UserProfile", "instance", "displayName");

    [Fact]
    public void AFriendIsInvitedAcceptsAndTheFriendlyMatchIsPlayed()
    {
        using var server = new TestServer();
        using var a = Online();
        using var b = Online();

        // only a pro player may challenge friends
        a.Do("call Menu.openPWF");
        // Before ProFriends the player is not pro, so opening the page shows this dialog instead;
        // its button closes it.
        Assert.True(a.WaitFor("With 3 more online games, become a pro player"));
        a.Do("click Dialogs/Dialog(Clone)/Buttons/Button(Clone)");
        ProFriends(server, a, b);

        a.Do("call Menu.openPWF");
        Assert.True(a.WaitFor($"Menu/PlayWithFriends/Friends/{Name(b)}"));
        a.Do($"click Menu/PlayWithFriends/Friends/{Name(b)}");
        // One chosen friend fills one of the three seats beside the sender.
        Assert.Contains("\"1 of 3 seats invited\"", a.Screen());
        a.Do("call PlayOnline.sendInvitation");
        Assert.True(a.WaitFor("Waiting for response"));

        // the friend's badge, then the card with its count-down
        Assert.True(b.WaitFor("Menu/Main/PlayWithFriendsNotification/numberText: \"1\""));
        b.Do("call Menu.openPWF");
        Assert.True(b.WaitFor($"{Name(a)} invites you to a game"));
        // The count-down is expected to show between 00:20 and 00:30 when the card first appears.
        Assert.Matches(@"Invitation\(Clone\)/Time: ""00:(2\d|30)""", b.Screen());
        b.Do("click Menu/PlayWithFriends/Invitations/Invitation(Clone)/Accept");

        // Requiring Logic(b) as well makes sure both phones have entered the game, not just the
        // sender.
        Assert.True(Both(a, b, () => Shows(a, "\"Roll\"") && Logic(b) != null));

        // a friendly table has free text chat, censored, and a player may be reported
        a.Do("call GameController.OpenChatBox");
        // The last word is expected back as asterisks of the same length.
        a.Do("type keyboard good game you sex");
        Assert.True(Both(b, a, () => Shows(b, "\"good game you ****\"")));
        b.Do("call GameController.openPlayerCard 0");
        Assert.Contains("Canvas/PlayerCard/Report [button]", b.Screen());
        b.Do("call PlayerCard.Report");
        b.Do("click " + DialogButton(b, "Yes"));
        Assert.True(b.WaitFor("Report submitted"));
        // The server holds exactly one report, and it names the sender as the reported user.
        Assert.Equal(UserId(a), (string)server.State.ChatReports.Single()["reportedUserId"]);
        b.Do("call PlayerCard.close");

        PlayUntil(() => Won(a) || Won(b), a, b);
        var (winner, loser) = Won(a) ? (a, b) : (b, a);
        Assert.True(loser.WaitFor("Winner is"));
        Assert.Equal(500, Coins(winner));
        // The win counts as a friendly win only; the ordinary win counter stays at 0.
        Assert.Equal((1, 0), (server.State.Find(UserId(winner)).Profile.friendlyWins, server.State.Find(UserId(winner)).Profile.wins));
        Assert.Equal(1, server.State.Find(UserId(loser)).Profile.friendlyLoses);
    }

    /// <summary>
    /// Each friend's entry is waited for before it is clicked, because the page may not list it yet
    /// right after opening.
    /// </summary>
    static void Invite(Phone sender, params Phone[] friends)
    {
        sender.Do("call Menu.openPWF");
        foreach (var friend in friends)
        {
            Assert.True(sender.WaitFor($"Menu/PlayWithFriends/Friends/{Name(friend)}"));
            sender.Do($"click Menu/PlayWithFriends/Friends/{Name(friend)}");
        }
        sender.Do("call PlayOnline.sendInvitation");
        Assert.True(sender.WaitFor("Waiting for response"));
    }

    /// <summary>
    /// The phone's Menu instance keeps its invitations in a private field; the count is taken
    /// through ICollection, whatever the collection's element type is.
    /// </summary>
    static int Invitations(Phone phone) => ((System.Collections.ICollection)phone.Get("Menu", "_instance", "invitations")).Count;

    [Fact]
    public void ARejectedInvitationLeavesTooFewPlayersToStart()
    {
        using var server = new TestServer();
        using var a = Online();
        using var b = Online();
        ProFriends(server, a, b);

        Invite(a, b);
        Assert.True(b.WaitFor("Menu/Main/PlayWithFriendsNotification/numberText: \"1\""));
        b.Do("call Menu.openPWF");
        b.Do("click Menu/PlayWithFriends/Invitations/Invitation(Clone)/Reject");
        // Both the stored invitation and the card's text must be gone.
        Assert.True(b.Until(() => Invitations(b) == 0 && !Shows(b, "invites you")));

        // The sender's board marks b's seat as rejected; with no other seat accepted, the match
        // cannot start.
        Assert.True(a.WaitFor("Board/teams[1].statusText: \"Rejected\""));
        Assert.True(a.WaitFor("Not enough players to start the match"));
        Assert.True(a.WaitFor($"Menu/PlayWithFriends/Friends/{Name(b)}"));
        // A match that never started records no friendly loss.
        Assert.Equal(0, server.State.Find(UserId(a)).Profile.friendlyLoses);
    }

    [Fact]
    public void TheSenderLeavingCancelsForAllAndStartingEarlyLeavesOutWhoDidNotAnswer()
    {
        using var server = new TestServer();
        using var a = Online();
        using var b = Online();
        using var c = Online();
        ProFriends(server, a, b, c);

        // b accepts and waits at the table, c has not answered, a leaves
        Invite(a, b, c);
        // c must have received the invitation before anything else happens, so the later checks
        // are not passing only because it never arrived.
        Assert.True(c.Until(() => Invitations(c) == 1));
        // news of an invitation makes the sender fetch its own again, whose seats are still awaited
        Server.Push.Send(server.State, UserId(a), "matchInvitationNew", "");
        // After a second for that fetch, no seat may read Rejected, because b and c have not
        // answered yet.
        a.Wait(1);
        Assert.DoesNotContain("Rejected", a.Screen());
        b.Do("call Menu.openPWF");
        Assert.True(b.WaitFor("invites you"));
        b.Do("click Menu/PlayWithFriends/Invitations/Invitation(Clone)/Accept");
        Assert.True(b.WaitFor("Waiting for opponents"));
        // The sender leaving the table is what cancels the invitation for everyone.
        a.Do("call GameController.GoToMainMenu");
        Assert.True(Both(b, a, () => Shows(b, "This invitation has been cancelled by sender")));
        // c's invitation, which was never answered, is withdrawn as well.
        Assert.True(c.Until(() => Invitations(c) == 0));
        Assert.True(b.WaitFor("Menu/PlayWithFriends"));

        // again; b accepts and a starts without c
        Assert.True(a.WaitFor($"Menu/PlayWithFriends/Friends/{Name(c)}"));
        // Closing the friends page lets Invite open it again from the start.
        a.Do("call Menu.popMenu Menu/PlayWithFriends");
        Invite(a, b, c);
        Assert.True(c.Until(() => Invitations(c) == 1));
        Assert.True(b.WaitFor("invites you"));
        b.Do("click Menu/PlayWithFriends/Invitations/Invitation(Clone)/Accept");
        // The early-start button appears once b has accepted, even though c has not answered.
        Assert.True(Both(a, b, () => Shows(a, "Canvas/EarlyStart [button]")));
        a.Do("click Canvas/EarlyStart");
        Assert.True(Both(a, b, () => Shows(a, "\"Roll\"")));
        // The seat left for c is not filled, so teams[3] holds no team.
        Assert.Null(Logic(a).teams[3]);
        // Starting the match withdraws the invitation that c never answered.
        Assert.True(c.Until(() => Invitations(c) == 0));
    }
}
