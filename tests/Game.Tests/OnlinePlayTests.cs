using System;
using System.Linq;
using APIConnector;
using Xunit;

// Online play: two phones against the server stand-in on loopback, each driven as a player would
// (the menu's pages, the die and the pieces through GameController), the server rolling the die
// and keeping the turns in its room.
public class OnlinePlayTests
{
    /// <summary>
    /// A phone logged in to the server and on the main menu
    /// </summary>
    internal static Phone Online(string dataDir = null)
    {
        var phone = new Phone(dataDir);
        Assert.True(phone.WaitFor("Menu/Main/MatchMaking"));
        return phone;
    }

    internal static string UserId(Phone phone) => (string)phone.Get("APIConnector.UserProfile", "instance", "userId");

    internal static long Coins(Phone phone) => (long)phone.Get("APIConnector.UserProfile", "instance", "coins");

    /// <summary>
    /// Runs both phones' frames until the condition holds
    /// </summary>
    internal static bool Both(Phone a, Phone b, Func<bool> condition, float seconds = 30) =>
        a.Until(() => { b.Frame(); return condition(); }, seconds);

    internal static bool Shows(Phone phone, string text) => phone.Screen().Contains(text);

    internal static dynamic Logic(Phone phone) => phone.Get("GameController", "_instance", "gameLogic");

    /// <summary>
    /// Opens the match page and touches the play button of the match
    /// </summary>
    internal static void Play(Phone phone, string match)
    {
        phone.Do("call Menu.pushMenu Menu/MatchMaking");
        phone.Do($"click Menu/MatchMaking/Matches/{match}/Play");
        Assert.True(phone.WaitFor("Your color is"));
    }

    /// <summary>
    /// Plays the turns of whichever phone's turn it is, as the tip asks, until the condition holds
    /// </summary>
    internal static void PlayUntil(Func<bool> done, params Phone[] phones)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 240, "the game did not end");
            foreach (var phone in phones)
            {
                var screen = phone.Screen();
                if (done())
                    return;
                if (screen.Contains("\"Roll\""))
                    phone.Do("call GameController.DieTouched");
                else if (screen.Contains("\"Move your token\""))
                    TouchMovablePiece(phone);
                else
                    phone.Frame();
            }
        }
    }

    internal static void TouchMovablePiece(Phone phone)
    {
        var logic = Logic(phone);
        dynamic teams = phone.Get("GameController", "_instance", "boardManager", "teams");
        foreach (var piece in teams[logic.currentTurn].pieces)
            if (piece.Highlight.activeSelf)
            {
                phone.Do("call GameController.PieceTouched " + phone.PathOf(piece.gameObject));
                return;
            }
    }

    /// <summary>
    /// The server stand-in with a short wait for opponents
    /// </summary>
    internal static TestServer QuickServer()
    {
        var server = new TestServer();
        foreach (var match in server.State.Catalog.matches.Values)
            match.preMatchSeconds = 2;
        return server;
    }

    /// <summary>
    /// Both phones ask for the quick match; returns once the first seat (a's) may roll
    /// </summary>
    internal static Server.Room Match(TestServer server, Phone a, Phone b)
    {
        Play(a, "Quick");
        Play(b, "Quick");
        Assert.True(Both(a, b, () => Shows(a, "\"Roll\"") && Logic(b) != null));
        lock (server.State.Lock)
            return server.State.OpenRooms.Values.Single(x => !x.IsOver);
    }

    internal static string DialogButton(Phone phone, string label) =>
        phone.Screen().Split('\n').First(x => x.Contains($"[button] \"{label}\"")).Trim().Split(' ')[0];

    internal static bool Won(Phone phone) => phone.Screen().Contains("Canvas/WinDialog/");

    [Fact]
    public void TwoPlayersAreMatchedPlayToAWinnerAndTheWinnerCollectsThePrize()
    {
        using var server = new TestServer();
        var quick = server.State.Catalog.matches[MatchId.matchMaking2];
        quick.preMatchSeconds = 3;
        using var a = Online();
        using var b = Online();

        Play(a, "Quick");
        Play(b, "Quick");
        Assert.True(Both(a, b, () => Shows(a, "Waiting for opponents") && Shows(b, "Waiting for opponents")));
        // the match, the room and the count-down: the first seat rolls first
        Assert.True(Both(a, b, () => Shows(a, "\"Roll\"")));
        Assert.Equal(500 - quick.entry, Coins(a));
        Assert.Equal(500 - quick.entry, server.State.Find(UserId(b)).Profile.coins);

        PlayUntil(() => Won(a) || Won(b), a, b);
        var (winner, loser) = Won(a) ? (a, b) : (b, a);
        Assert.True(Both(winner, loser, () => Shows(loser, "Winner is") && Shows(winner, $"\"{quick.prize}\"")));

        winner.Wait(1);
        winner.Do("call FinalDialog.collectReward");
        // back on the match page, where the game was chosen
        Assert.True(winner.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));
        Assert.Equal(500 - quick.entry + quick.prize, Coins(winner));
        var profile = server.State.Find(UserId(winner)).Profile;
        Assert.Equal((500 - quick.entry + quick.prize, 1), (profile.coins, profile.wins));
        Assert.Equal(1, server.State.Find(UserId(loser)).Profile.loses);
        Assert.Equal(1, (int)loser.Get("APIConnector.UserProfile", "instance", "loses"));
    }

    [Fact]
    public void ADieRollOrMoveOutOfTurnIsRefusedAndThatPhoneResynced()
    {
        using var server = QuickServer();
        using var a = Online();
        using var b = Online();
        var room = Match(server, a, b);
        var turnId = room.TurnId;

        // b touches the die and a piece while it is a's turn
        b.Do("call GameController.DieTouched");
        Assert.True(Both(b, a, () => Shows(b, "Synchronizing")));
        dynamic teams = b.Get("GameController", "_instance", "boardManager", "teams");
        b.Do("call GameController.PieceTouched " + b.PathOf(teams[2].pieces[0].gameObject));
        b.Wait(1);

        Assert.Equal(turnId, room.TurnId);
        Assert.Equal((0, true), ((int)room.Logic.currentTurn, (bool)room.Logic.currentIsDieRoll));
        Assert.False((bool)b.Get("GameController", "_instance", "die", "isRolling"));
        Assert.Contains("\"Roll\"", a.Screen());
    }

    [Fact]
    public void ATurnLeftToTimeOutCostsAWarningAndTheThirdKicksThePlayer()
    {
        using var server = QuickServer();
        server.State.TurnTimeMs = 1500;
        using var a = Online();
        using var b = Online();
        Match(server, a, b);

        // a lets its turns run out; b plays its own
        Assert.True(Both(a, b, () => (int)Logic(b).teams[0].warnings == 1 && (int)Logic(a).teams[0].warnings == 1));
        dynamic teams = b.Get("GameController", "_instance", "boardManager", "teams");
        dynamic gems = teams[0].gems;
        Assert.False((bool)gems[0].activeSelf);
        Assert.True((bool)gems[1].activeSelf);

        PlayUntil(() => Won(b), b);
        Assert.True(a.WaitFor("Winner is"));
        Assert.Equal(3, (int)Logic(b).teams[0].warnings);
        Assert.Equal(1, server.State.Find(UserId(a)).Profile.loses);
    }

    [Fact]
    public void APlayerLeavingDuringTheGameLosesAndTheOtherWins()
    {
        using var server = QuickServer();
        using var a = Online();
        using var b = Online();
        Match(server, a, b);

        a.Do("call GameController.GoToMainMenu");
        Assert.True(a.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));
        Assert.True(b.WaitFor("Left the game"));
        Assert.True(b.WaitFor("\"180\""));
        var leaver = server.State.Find(UserId(a)).Profile;
        Assert.Equal((1, 1, 400L), (leaver.loses, leaver.leaveCount, leaver.coins));
        Assert.Equal(1, (int)a.Get("APIConnector.UserProfile", "instance", "loses"));
        Assert.Equal(1, server.State.Find(UserId(b)).Profile.wins);
    }

    [Fact]
    public void LeavingWhileWaitingCancelsTheRequestButOnceMatchedAsksBeforeTheEntryIsLost()
    {
        using var server = QuickServer();
        using var a = Online();
        using var b = Online();

        Play(a, "Quick");
        a.Do("call GameController.GoToMainMenu");
        Assert.True(a.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));
        Assert.Empty(server.State.MatchRequests);

        Play(a, "Quick");
        Play(b, "Quick");
        Assert.True(Both(a, b, () => Shows(a, "Game starts in")));
        // the handler of the left request and that of the matched one are gone
        Delegate handlers = (Delegate)a.Get("EvvodexUnity.EvvodexClient", "instance", "EventPush", "OnEventReceived");
        Assert.DoesNotContain(handlers.GetInvocationList(), x => x.Method.Name.Contains("RequestMatch"));
        a.Do("call GameController.GoToMainMenu");
        Assert.True(a.WaitFor("you will lose your coins"), a.Screen());
        a.Do("click " + DialogButton(a, "Yes"));
        Assert.True(a.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));
        Assert.Equal(400, Coins(a));
    }

    [Fact]
    public void APhoneThatLosesTheRoomReconnectsAndResyncsAndOneBackFromPauseResyncs()
    {
        using var server = QuickServer();
        server.State.TurnTimeMs = 1500;
        using var a = Online();
        using var b = Online();
        var room = Match(server, a, b);

        // a's socket drops; a's turn times out meanwhile and a hears of it once back
        Server.Seat seat;
        lock (server.State.Lock)
        {
            seat = room.Seats.First(x => x.UserId == UserId(a));
            seat.Connection.Abort();
        }
        Assert.True(Both(a, b, () => room.Logic.teams[0].warnings == 1 && (int)Logic(a).teams[0].warnings == 1, 20));
        Assert.NotNull(seat.Connection);
        Assert.Equal((int)room.Logic.currentTurn, (int)Logic(a).currentTurn);

        a.Do("pause");
        a.Do("resume");
        Assert.True(a.WaitFor("Synchronizing"));
    }

    [Fact]
    public void AGameWithoutEnoughPlayersIsCancelledAndARoomThatIsGoneSendsThePlayersBack()
    {
        using var server = QuickServer();
        server.State.RoomJoinSeconds = 2;
        using var a = Online();
        using var b = Online();

        // b is matched but never comes to the room
        Play(a, "Quick");
        Play(b, "Quick");
        Assert.True(a.WaitFor("Game canceled because of : Not enough players"));
        a.Do("click " + DialogButton(a, "Main menu"));
        Assert.True(a.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));

        // a room the server no longer has
        b.Do("call GameController.GoToMainMenu");
        Assert.True(b.WaitFor("Menu/MatchMaking/Matches/Quick/Play"));
        var room = Match(server, a, b);
        room.Remove();
        Assert.True(Both(a, b, () => Shows(a, "Menu/MatchMaking/Matches") && Shows(b, "Menu/MatchMaking/Matches")));
    }
}
