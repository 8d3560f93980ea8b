/*
 * Exercises GameLogic directly, with no phone or server. NewGame builds a game for the given team
 * numbers, 0 and 1 by default, and calls getFirstTurn, which these tests expect to give the first
 * turn to team 0. Roll sets currentDieNumber before rollDie, so each throw is chosen by the test.
 * Place sets a piece on a cell of its own team's path by index. The last tests turn a game into a
 * GameSync, pass it through JSON, and apply it with sync.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

// The rules every game rests on, through GameLogic the way GameController drives it:
// rollDie after the die is thrown, movePiece and finishMove for a move, timeOut when a turn runs out.
public class GameLogicTests
{
    static GameLogic NewGame(params int[] teams)
    {
        var logic = new GameLogic(teams.Length == 0 ? new[] { 0, 1 } : teams, 15000, false, 4);
        logic.getFirstTurn();
        return logic;
    }

    /// <summary>
    /// rollDie reads currentDieNumber, so setting it first fixes the throw; the roll is made for
    /// whichever team currently has the turn.
    /// </summary>
    static GameLogic.ActionResult Roll(GameLogic logic, int die)
    {
        logic.currentDieNumber = die;
        return logic.rollDie(logic.currentTurn);
    }

    /// <summary>
    /// Path index 0 is the cell a piece reaches on leaving base. The tests below treat 40 to 43 as
    /// the home cells, and 43 as the last cell a piece can reach.
    /// </summary>
    static void Place(GameLogic logic, int team, int piece, int pathIndex)
    {
        var t = logic.teams[team];
        t.pieces[piece].setCell(t.pathCells[pathIndex]);
    }

    [Fact]
    public void PiecesLeaveBaseOnlyOnASix()
    {
        var logic = NewGame();
        // With all four pieces in base, a 5 moves none of them.
        Assert.Empty(logic.teams[0].getMovablePieces(5));

        var result = Roll(logic, 6);
        // A six leaves a move to choose, so the next step is a move, not another roll.
        Assert.False(result.nextIsDieRoll);
        Assert.Equal(4, logic.teams[0].getMovablePieces(6).Length);

        logic.movePiece(0, 2, out var path, out var hit);
        Assert.Null(hit);
        Assert.Same(logic.teams[0].pathCells[0], logic.teams[0].pieces[2].currentCell);
        // Leaving base takes a single step, onto path index 0.
        Assert.Single(path);
    }

    [Fact]
    public void ATeamWithAllPiecesInBaseHasThreeTries()
    {
        var logic = NewGame();
        Assert.Equal(0, logic.currentTurn);

        var first = Roll(logic, 2);
        var second = Roll(logic, 3);
        // The first two failed tries keep the turn with team 0. The third passes it to team 1 and
        // resets the try count.
        Assert.Equal(0, first.nextTurn);
        Assert.Equal(0, second.nextTurn);
        Assert.True(second.nextIsDieRoll);

        var third = Roll(logic, 4);
        Assert.Equal(1, third.nextTurn);
        Assert.Equal(0, logic.turnTryCount);
    }

    [Fact]
    public void NoMovePassesTheEndOrLandsOnAnOwnPiece()
    {
        var logic = NewGame();
        Place(logic, 0, 0, 40);
        // From index 40, a 4 would go past 43, while a 3 lands exactly on it.
        Assert.False(logic.teams[0].pieces[0].isMoveAllowed(4));
        Assert.True(logic.teams[0].pieces[0].isMoveAllowed(3));

        Place(logic, 0, 1, 10);
        Place(logic, 0, 2, 13);
        // 10 plus 3 is 13, where the team's own piece 2 stands.
        Assert.False(logic.teams[0].pieces[1].isMoveAllowed(3));

        // with no piece able to move, the turn passes after the roll
        Place(logic, 0, 3, 41);
        Place(logic, 0, 2, 42);
        Place(logic, 0, 1, 43);
        // With pieces on 40 to 43, no piece can move 5, so the roll alone passes the turn.
        var result = Roll(logic, 5);
        Assert.Equal(1, result.nextTurn);
        Assert.True(result.nextIsDieRoll);
    }

    [Fact]
    public void ACaptureSendsTheOtherPieceHomeButNotFromItsStart()
    {
        var logic = NewGame();
        Place(logic, 0, 0, 5);
        // team 1's path starts ten cells further on, so its index 0 is team 0's index 10
        Place(logic, 1, 3, 0);
        logic.currentDieNumber = 5;
        // 5 plus 5 is team 0's index 10, which is team 1's start cell with team 1's piece on it,
        // so the move is refused.
        Assert.False(logic.teams[0].pieces[0].isMoveAllowed(5));

        // Team 1's index 1 is team 0's index 11. A 6 from 5 reaches it in a path of six cells and
        // sends that piece to base.
        Place(logic, 1, 3, 1);
        logic.currentDieNumber = 6;
        logic.movePiece(0, 0, out var path, out var hit);
        Assert.Same(logic.teams[1].pieces[3], hit);
        Assert.True(logic.teams[1].pieces[3].currentCell.baseCell);
        Assert.Same(logic.teams[0].pathCells[11], logic.teams[0].pieces[0].currentCell);
        Assert.Equal(6, path.Count);
    }

    [Fact]
    public void ASixGivesAnotherTurn()
    {
        var logic = NewGame();
        Place(logic, 0, 0, 3);
        Roll(logic, 6);
        logic.movePiece(0, 0, out _, out _);
        // After a six, finishing the move keeps the turn with the same team.
        Assert.Equal(0, logic.finishMove(0).nextTurn);

        Roll(logic, 2);
        logic.movePiece(0, 0, out _, out _);
        var result = logic.finishMove(0);
        // After a 2, the turn passes to team 1, which starts with a roll.
        Assert.Equal(1, result.nextTurn);
        Assert.True(result.nextIsDieRoll);
    }

    [Fact]
    public void ATeamWinsWithAllPiecesHomeOrAsTheLastOneLeft()
    {
        var logic = NewGame(0, 1, 2);
        for (int i = 0; i < 3; i++)
            Place(logic, 0, i, 40 + i);
        // Three pieces home are not enough; the fourth on 43 makes the win.
        Assert.False(logic.checkWin());
        Place(logic, 0, 3, 43);
        Assert.True(logic.checkWin());

        var other = NewGame(0, 1, 2);
        // With three teams, kicking one leaves two, and only kicking a second leaves a single
        // team, which wins.
        other.kickTeam(1);
        Assert.False(other.checkWin());
        other.kickTeam(2);
        Assert.True(other.checkWin());
    }

    [Fact]
    public void ThreeTimeoutsKickATeamAndSendItsPiecesHome()
    {
        var logic = NewGame(0, 1, 2);
        Place(logic, 0, 0, 7);
        // Turns rotate 0, 1, 2, 0, 1, 2, so six timeouts give each team two warnings. The seventh
        // is team 0's third and kicks it.
        for (int i = 0; i < 6; i++)
            Assert.False(logic.timeOut().teamKicked);
        Assert.Equal(2, logic.teams[0].warnings);

        var kicked = logic.timeOut();
        Assert.True(kicked.teamKicked);
        Assert.True(logic.teams[0].isKicked());
        Assert.True(logic.teams[0].pieces[0].currentCell.baseCell);
        Assert.Equal(1, kicked.nextTurn);

        // the kicked team's turn is skipped from now on
        logic.currentDieNumber = 3;
        // With a 3 the turn passes on: from team 1 to team 2, then from team 2 past the kicked
        // team 0 back to team 1.
        Assert.Equal(2, logic.finishMove(1).nextTurn);
        Assert.Equal(1, logic.finishMove(2).nextTurn);
    }

    [Fact]
    public void AStateSurvivesGetSyncAndSync()
    {
        // The team numbers 0 and 2 are not consecutive, and teams are indexed by team number, so
        // teams[2] is the second team.
        var logic = NewGame(0, 2);
        Place(logic, 0, 1, 12);
        Place(logic, 2, 0, 41);
        logic.teams[2].warnings = 1;
        Roll(logic, 6);

        // The state goes through JSON, as it would over the network, before it is applied to a new
        // game built for the same teams.
        var sync = Newtonsoft.Json.JsonConvert.DeserializeObject<APIConnector.NetworkHandler.GameSync>(
            Newtonsoft.Json.JsonConvert.SerializeObject(logic.GetSync()));
        var copy = new GameLogic(new[] { 0, 2 }, 15000, false, 4);
        // sync returns true when it changes the game; applying the same state again returns false.
        Assert.True(copy.sync(sync));

        Assert.Equal(logic.currentTurn, copy.currentTurn);
        Assert.Equal(6, copy.currentDieNumber);
        // The six was rolled and not yet used, so the copy also waits for a move.
        Assert.False(copy.currentIsDieRoll);
        Assert.Equal(1, copy.teams[2].warnings);
        Assert.Same(copy.teams[0].pathCells[12], copy.teams[0].pieces[1].currentCell);
        Assert.Same(copy.teams[2].pathCells[41], copy.teams[2].pieces[0].currentCell);
        Assert.True(copy.teams[0].pieces.Where((p, i) => i != 1).All(p => p.currentCell.baseCell));
        Assert.False(copy.sync(sync));
    }

    [Fact]
    public void WhileAPieceMovesTheTurnDoesNotRunOut()
    {
        var logic = NewGame();
        Roll(logic, 6);
        logic.movePiece(0, 0, out _, out _);
        // While a piece is moving, both the remaining time and the synced timeout are
        // int.MaxValue.
        Assert.Equal(int.MaxValue, logic.getRemainingTimeMs());
        Assert.Equal(int.MaxValue, logic.GetSync().timeout);
    }

    [Fact]
    public void ASyncThatCapturesKeepsTheCapturerOnItsCell()
    {
        var logic = NewGame();
        Place(logic, 1, 3, 1);
        var sync = logic.GetSync();
        // team 0's piece comes to team 1's index 1 (its own 11), listed before team 1's piece goes home
        sync.pieces[0][0] = 11;
        sync.pieces[1][3] = -1;
        // The capturer takes cell 11 even though the captured piece's move to base comes later in
        // the list, and the piece stays there afterwards.
        Assert.True(logic.sync(sync));
        Assert.Same(logic.teams[0].pieces[0], logic.teams[0].pathCells[11].currentPiece);
    }
}
