/*
 * Plays offline games on a phone started by Phone.Offline. Tests start a game with
 * Menu.playOffline, a player count and a flag that seats computer players when true, then drive
 * turns by reading the screen text and calling GameController's touch methods. Game state is read
 * by member name through GameController's live instance (gameLogic, boardManager, cellManager).
 * PlayUntil is the shared loop: each step reads the screen, tracks which pieces are off their
 * bases to count captures, and then rolls or touches the first highlighted piece.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The offline game from the start screen, as a player plays it in the Player: the scene's
// buttons through `call`, the die's and the pieces' touches through GameController.
public class OfflineGameTests
{
    /// <summary>
    /// May return null before a game exists, which PlayUntil allows for.
    /// </summary>
    static dynamic Logic(Phone phone) => phone.Get("GameController", "_instance", "gameLogic");

    /// <summary>
    /// Plays the turns of the local players by touch, as the tip asks, until the screen shows the
    /// text; counts the pieces sent home by a capture on the way
    /// </summary>
    static string PlayUntil(Phone phone, string text, ref int captures) =>
        PlayUntil(phone, screen => screen.Contains(text), ref captures);

    static string PlayUntil(Phone phone, Func<string, bool> done, ref int captures, int maxSteps = 20000)
    {
        // onBoard[t, p] remembers whether piece p of team t was off its base at the previous step.
        var onBoard = new bool[4, 4];
        // Each step does at most one roll or touch; maxSteps bounds the loop.
        for (int step = 0; step < maxSteps; step++)
        {
            var screen = phone.Screen();
            // The condition is checked before acting, so a screen that already matches returns at
            // once.
            if (done(screen))
                return screen;

            var logic = Logic(phone);
            if (logic != null)
                for (int t = 0; t < 4; t++)
                    for (int p = 0; logic.teams[t] != null && p < logic.teams[t].pieces.Length; p++)
                    {
                        bool isOnBoard = !logic.teams[t].pieces[p].currentCell.baseCell;
                        // A piece that was on the board and is now on a base counts as a capture,
                        // unless its team is kicked, so pieces sent home that way are not counted.
                        if (onBoard[t, p] && !isOnBoard && !logic.teams[t].isKicked())
                            captures++;
                        onBoard[t, p] = isOnBoard;
                    }

            // "Roll" means the die waits for a touch; "Move your token" means a piece must be
            // chosen.
            if (screen.Contains("\"Roll\""))
                phone.Do("call GameController.DieTouched");
            else if (screen.Contains("\"Move your token\""))
            {
                dynamic team = phone.Get("GameController", "_instance", "boardManager", "teams");
                // Only a piece whose Highlight is active can move; the first one found is touched
                // through its scene path, and the next step reads the new screen.
                foreach (var piece in team[logic.currentTurn].pieces)
                    if (piece.Highlight.activeSelf)
                    {
                        phone.Do("call GameController.PieceTouched " + phone.PathOf(piece.gameObject));
                        break;
                    }
            }
        }
        // Reached only if no screen matched within maxSteps.
        throw new TimeoutException();
    }

    [Fact]
    public void TheOfflineButtonOpensOnlyTheOfflinePageWhoseBackReloads()
    {
        using var phone = Phone.Offline();
        var screen = phone.Screen();
        Assert.Contains("Menu/Offline/Back [button]", screen);
        Assert.DoesNotContain("Menu/Main", screen);

        // Popping the offline page brings back the start screen's version text and status line.
        phone.Do("call Menu.popMenu Menu/Offline");
        Assert.True(phone.WaitFor("V 1.0.0"));
        Assert.Contains("Canvas/Status", phone.Screen());
    }

    [Fact]
    public void AGameAgainstTheComputerIsPlayedToItsWinnerAndBackToTheMenu()
    {
        using var phone = Phone.Offline();
        // Two players, the second a computer shown as Bot 1.
        phone.Do("call Menu.playOffline 2 true");
        Assert.True(phone.WaitFor("Bot 1"));

        int captures = 0;
        var end = PlayUntil(phone, "Winner is", ref captures);
        // The pattern accepts Bot 1 or an empty name before a literal backslash-n, which is how
        // the screen text writes the line break.
        Assert.Matches(@"Winner is (Bot 1)?\\nGame time", end);
        // A full game is expected to contain at least one capture.
        Assert.True(captures > 0);

        // The path of the Main menu button is the first word of its screen line.
        var button = end.Split('\n').First(x => x.Contains("[button] \"Main menu\"")).Trim().Split(' ')[0];
        phone.Do("click " + button);
        Assert.True(phone.WaitFor("V 1.0.0"));
    }

    [Fact]
    public void ThreePlayersSitAtTheFirstThreeSeats()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 3 true");
        Assert.True(phone.WaitFor("Bot 2"));
        var screen = phone.Screen();
        Assert.Contains("Board/teams[1].nameText: \"Bot 1\"", screen);
        Assert.Contains("Board/teams[2].nameText: \"Bot 2\"", screen);
        // With three players, the fourth team slot stays null.
        Assert.Null(Logic(phone).teams[3]);
    }

    [Fact]
    public void OnOnePhoneEveryPlayerWaitsForTheTouchAndTheGameEnds()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 2 false");
        Assert.True(phone.WaitFor("Roll"));

        // nobody touches the die: the turn stays
        phone.Wait(20);
        Assert.Contains("\"Roll\"", phone.Screen());
        Assert.DoesNotContain("[touch]", phone.Screen());
        Assert.True((bool)Logic(phone).currentIsDieRoll);

        int captures = 0;
        Assert.Contains("Winner is", PlayUntil(phone, "Winner is", ref captures));
    }

    [Fact]
    public void TheComputerPlaysItsTurnByItself()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 2 true");
        Assert.True(phone.WaitFor("Roll"));

        // the player plays until the turn passes to the computer, then touches nothing
        int captures = 0;
        // Plays until currentTurn is 2, the computer's seat here, and then touches nothing.
        PlayUntil(phone, _ => (int)Logic(phone).currentTurn == 2, ref captures);
        Assert.DoesNotContain("\"Roll\"", phone.Screen());
        // The computer rolls and moves by itself until the turn is back at seat 0 with Roll
        // showing.
        Assert.True(phone.WaitFor("Roll", 30));
        Assert.Equal(0, (int)Logic(phone).currentTurn);
    }

    [Fact]
    public void ASyncThatMovesThePieceElsewhereStopsTheRunningMove()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 2 false");
        int captures = 0;
        PlayUntil(phone, "Move your token", ref captures);
        var logic = Logic(phone);
        int team = logic.currentTurn;
        // the cell the piece leaves its base for has a place of its own on the board
        dynamic start = ((dynamic)phone.Get("GameController", "_instance", "cellManager", "MainPoints"))[team * 10];
        // Built with Activator because the position type is known only at run time; the three
        // floats are x, y and z, so the cell now sits at x = 3.
        start.position = Activator.CreateInstance(start.position.GetType(), 3f, 0f, 0f);
        OnlinePlayTests.TouchMovablePiece(phone);

        // a sync from the server while the piece moves puts it five cells on: the move stops there, unfinished
        dynamic sync = logic.GetSync();
        sync.pieces[team][0] = 5;
        // The parameter and event types are nested in NetworkHandler and found by name, and the
        // event is delivered through OnNetworkEvent by reflection.
        dynamic param = Activator.CreateInstance(phone.Type("APIConnector.NetworkHandler+SyncParams"));
        param.sync = sync;
        var controller = phone.Get("GameController", "_instance");
        controller.GetType().GetMethod("OnNetworkEvent").Invoke(controller,
            new object[] { Enum.Parse(phone.Type("APIConnector.NetworkHandler+GameEvent"), "Sync"), param });
        phone.Wait(3);
        Assert.False((bool)logic.currentIsDieRoll);
        Assert.Equal(team, (int)logic.currentTurn);
        Assert.Contains("[touch]", phone.Screen());
        dynamic piece = ((dynamic)phone.Get("GameController", "_instance", "boardManager", "teams"))[team].pieces[0];
        // The piece stays at x = 0: it never reached the moved cell at x = 3, and the same team
        // must still touch a piece.
        Assert.Equal(0f, (float)piece.transform.position.x);
    }

    [Fact]
    public void LeavingAGameGoesBackBeforeTheEnd()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 4 true");
        Assert.True(phone.WaitFor("Roll"));

        // Leaving a four-player game partway through returns to the start screen.
        phone.Do("call GameController.GoToMainMenu");
        Assert.True(phone.WaitFor("V 1.0.0"));
    }

    [Fact]
    public void InGameTipsTurnOffAndStayOff()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.playOffline 2 false");
        Assert.True(phone.WaitFor("Roll"));

        phone.Do("call InGameTipToggle.Toggle");
        Assert.Contains("\"Tips off\"", phone.Screen());
        phone.Do("call GameController.DieTouched");
        phone.Wait(5);
        Assert.DoesNotContain("\"Roll\"", phone.Screen());
        // The setting is saved as 0 in PlayerPrefs.json in the phone's data directory.
        Assert.Contains("\"Config.inGameTipEnabled\": 0", File.ReadAllText(Path.Combine(phone.DataDir, "PlayerPrefs.json")));

        phone.Do("call InGameTipToggle.Toggle");
        Assert.Contains("\"Tips on\"", phone.Screen());

        // a tip shown over another keeps its whole second: the one it replaced hides nothing
        phone.Wait(0.5f);
        phone.Do("call InGameTipToggle.Toggle");
        phone.Wait(0.7f);
        Assert.Contains("\"Tips off\"", phone.Screen());
    }
}
