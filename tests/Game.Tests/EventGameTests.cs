/*
 * Drives phones against a TestServer through the match page's event menu. OpenEvents pushes the
 * match-making menu and then toggles its event list, so the list exists before any Play button is
 * clicked. The first test changes an event's finish date in the server state while the page is
 * already open, which tests the server's own check. The second test opens the score event on two
 * phones and compares the winner with the room's seats that the server holds.
 */
using System;
using System.Linq;
using APIConnector;
using Xunit;
using static OnlinePlayTests;

// Event games on the match page's event menu: open only inside their window; the score event is
// played as a score match whose points come from the room.
public class EventGameTests
{
    /// <summary>
    /// The menu must be pushed first; toggling the event menu then shows the list under
    /// Menu/MatchMaking/Events.
    /// </summary>
    static void OpenEvents(Phone phone)
    {
        phone.Do("call Menu.pushMenu Menu/MatchMaking");
        phone.Do("call PlayOnline.ToggleEventMenu");
    }

    [Fact]
    public void EventGamesArePlayableOnlyInsideTheirWindow()
    {
        using var server = new TestServer();
        using var a = Online();
        OpenEvents(a);
        Assert.True(a.WaitFor("Event ends in 6 days"));
        var screen = a.Screen();
        Assert.Contains("Menu/MatchMaking/Events/List/Event2/Timer: \"Event starts in 23 hours\"", screen);
        Assert.Contains("Menu/MatchMaking/Events/List/Event2/Play [button disabled]", screen);

        // the event closes while the page is open: the server refuses it
        server.State.Events[0].finishDate = DateTime.UtcNow.AddSeconds(-1);
        // The page still offers Event1 as playable, so only the server sees that it has closed.
        a.Do("click Menu/MatchMaking/Events/List/Event1/Play");
        Assert.True(a.WaitFor("This event is not open now"));
        a.Do("click " + DialogButton(a, "OK"));
        Assert.True(a.WaitFor("Menu/MatchMaking/Events/List/Event1/Play"));
        Assert.Equal(500, Coins(a));
    }

    [Fact]
    public void AScoreMatchCountsTheRoomsPointsAndItsBestScoreWinsWhenTimeIsUp()
    {
        using var server = QuickServer();
        server.State.Catalog.matches[MatchId.scoreEvent].timerSeconds = 8;
        using var a = Online();
        using var b = Online();
        foreach (var phone in new[] { a, b })
        {
            OpenEvents(phone);
            phone.Do("click Menu/MatchMaking/Events/List/Event1/Play");
        }
        Assert.True(Both(a, b, () => Shows(a, "\"Roll\"")));
        // The timer counts down from the 8 seconds set above, so the pattern accepts any reading
        // from 00:08 down to 00:00.
        Assert.Matches("ScoreGame/Canvas/Timer: \"00:0[0-8]\"", a.Screen());

        PlayUntil(() => Won(a) || Won(b), a, b);
        var room = server.State.OpenRooms.Values.Single();
        // The expected winner is the highest score, and on equal scores the lower team number;
        // that seat's user id then picks which phone must show the win.
        var best = room.Seats.OrderByDescending(x => x.Score).ThenBy(x => x.Team).First();
        Assert.True(Won(best.UserId == UserId(a) ? a : b));
        Assert.True(best.Score > 0);

        a.Do($"call ScoreGameController.OpenPlayerScoreHistory {best.Team}");
        // Each history row is expected to read as a name followed by a count, an x and a total.
        Assert.Matches($"ScoreGame/Canvas/History/{best.Team}/rows\\[\\d\\]: \".+: \\d+ x = \\d+\"", a.Screen());
        Assert.Contains($"ScoreGame/Canvas/Scores/{best.Team}: \"", a.Screen());
    }
}
