/*
 * Holds the full state of a four-seat race board game. Pieces leave a base on a 6, travel a shared
 * 40-cell ring that starts ten cells later for each seat, and finish on private end cells. A
 * driver calls getFirstTurn, then for each turn getDieNumber and rollDie, and, when rollDie opens
 * a move phase, movePiece followed by finishMove; timeOut and kickTeam handle absent players. Ring
 * cells are shared by reference across teams, and each Cell records one occupying Piece, which
 * Piece.setCell keeps in step with currentCell. GetSync and sync convert the whole state to and
 * from per-team path indexes.
 */
using APIConnector;
using EvvodexUnity.Models;
using System.Collections.Generic;
using UnityEngine;

public class GameLogic
{
    /// <summary>
    /// Outcome of an action: whether it was rejected, whether the current team was just removed,
    /// whose turn is next and whether that turn starts with a die roll.
    /// </summary>
    public class ActionResult
    {
        public bool illegal;

        public bool teamKicked;

        public int nextTurn;

        public bool nextIsDieRoll;

        public ActionResult()
        {
        }

        public ActionResult(bool illegal, int nextTurn, bool nextIsDieRoll)
        {
            this.illegal = illegal;
            this.nextTurn = nextTurn;
            this.nextIsDieRoll = nextIsDieRoll;
            if (illegal)
            {
                Debug.LogError("Illegal action!");
            }
        }
    }

    public class Piece
    {
        public int pieceIndex;

        public Team team;

        public Cell currentCell;

        public Piece(int pieceIndex, Team team, Cell currentCell)
        {
            this.pieceIndex = pieceIndex;
            this.team = team;
            this.currentCell = currentCell;
        }

        /// <summary>
        /// Moves the piece and updates both cells' occupant links. The old cell is cleared only
        /// while it still points at this piece, because another piece may already have been placed
        /// there (as when sync repositions pieces one by one); clearing it would erase that
        /// occupant.
        /// </summary>
        public void setCell(Cell cell)
        {
            if (currentCell != null && currentCell.currentPiece == this)
            {
                currentCell.currentPiece = null;
            }
            currentCell = cell;
            cell.currentPiece = this;
        }

        /// <summary>
        /// A move of moveCount is allowed only if the target exists on this team's path and does
        /// not hold a piece of the same team. It is also refused when the target holds an opponent
        /// standing on that opponent's own start cell (path index 0), which protects that piece
        /// from capture. A piece in base may leave only on a 6.
        /// </summary>
        public bool isMoveAllowed(int moveCount)
        {
            Cell targetCell = getTargetCell(moveCount);
            if (targetCell == null)
            {
                return false;
            }
            if (targetCell.currentPiece != null)
            {
                if (targetCell.currentPiece.team == team)
                {
                    return false;
                }
                if (targetCell.indexes[targetCell.currentPiece.team.teamIndex] == 0)
                {
                    return false;
                }
            }
            if (currentCell.baseCell && moveCount != 6)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds moveCount to the current path position and returns null past the last end cell.
        /// Base cells carry the piece index as their path index, so the overflow check uses that
        /// small number before the result is forced to the start cell; for example, piece 2 in base
        /// with a 6 checks 8 against the limit and returns pathCells[0].
        /// </summary>
        public Cell getTargetCell(int moveCount)
        {
            int pathIndex = currentCell.indexes[team.teamIndex] + moveCount;
            if (pathIndex > team.pathCells.Length - 1)
            {
                return null;
            }
            if (currentCell.baseCell || pathIndex < 0)
            {
                pathIndex = 0;
            }
            return team.pathCells[pathIndex];
        }

        public void goToBase()
        {
            setCell(team.baseCells[pieceIndex]);
        }
    }

    /// <summary>
    /// One seat: its pieces, private base cells, its view of the route, turn deadline and warning
    /// count.
    /// </summary>
    public class Team
    {
        public int warnings;

        public Piece[] pieces;

        public int teamIndex;

        public Cell[] baseCells;

        public Cell[] pathCells;

        /// <summary>
        /// Deadline in milliseconds on the same clock as getTime.
        /// </summary>
        public long timeoutTs;

        public GameLogic parent;

        public Team(int teamIndex, int pieceCount, GameLogic parent)
        {
            this.teamIndex = teamIndex;
            this.parent = parent;
            // Each seat enters the ring ten cells after the previous one, so seat 1's path starts
            // at main cell 10.
            int startCell = teamIndex * 10;
            pieces = new Piece[pieceCount];
            baseCells = new Cell[pieceCount];
            // The path has forty ring cells plus one private end cell per piece; with four pieces
            // the path indexes run from 0 to 43.
            pathCells = new Cell[40 + pieceCount];
            for (int i = 0; i < baseCells.Length; i++)
            {
                baseCells[i] = new Cell(i, true, false);
                baseCells[i].baseCell = true;
            }
            for (int j = 0; j < pieces.Length; j++)
            {
                pieces[j] = new Piece(j, this, null);
                pieces[j].setCell(baseCells[j]);
            }
            for (int k = 0; k < pathCells.Length; k++)
            {
                // The first 40 entries reference the shared board cells rotated by startCell, so
                // seat 2's entry 35 is main cell (35+20)%40 = 15. This requires parent.board to
                // exist already.
                if (k < parent.board.mainCells.Length)
                {
                    pathCells[k] = parent.board.mainCells[(k + startCell) % parent.board.mainCells.Length];
                    continue;
                }
                // The remaining entries are new end cells reachable only by this team; their path
                // index k is stored in every slot of indexes.
                Cell cell = new Cell(k, false, true);
                cell.endCell = true;
                pathCells[k] = cell;
            }
        }

        public Piece[] getMovablePieces(int moveCount)
        {
            List<Piece> list = new List<Piece>();
            foreach (Piece piece in pieces)
            {
                if (piece.isMoveAllowed(moveCount))
                {
                    list.Add(piece);
                }
            }
            return list.ToArray();
        }

        public void resetTimer()
        {
            timeoutTs = parent.getTime() + parent.turnTime;
        }

        /// <summary>
        /// latencyMs is added to the clock, so a positive latency makes the deadline count as
        /// passed earlier.
        /// </summary>
        public bool isTimedOut(int latencyMs)
        {
            return parent.getTime() + latencyMs > timeoutTs;
        }

        public bool isKicked()
        {
            return warnings >= maxWarnings;
        }
    }

    /// <summary>
    /// A square of the board. indexes holds, for each seat, how far along that seat's path the
    /// square lies; only one piece is tracked per cell.
    /// </summary>
    public class Cell
    {
        public int[] indexes;

        public Piece currentPiece;

        public bool baseCell;

        public bool endCell;

        public Cell(int baseIndex, bool isBase, bool isEnd)
        {
            indexes = new int[4];
            for (int i = 0; i < indexes.Length; i++)
            {
                if (isBase || isEnd)
                {
                    indexes[i] = baseIndex;
                }
                else
                {
                    // Ring cell b lies at (b - 10i) mod 40 on seat i's path. Main cell 5 is index
                    // 5 for seat 0 and (5-10+40)%40 = 35 for seat 1, which matches the rotation in
                    // the Team constructor. Base and end cells use one value for all seats.
                    indexes[i] = (baseIndex - i * 10 + 40) % 40;
                }
            }
        }
    }

    public class Board
    {
        public Cell[] mainCells = new Cell[40];

        public Board()
        {
            for (int i = 0; i < mainCells.Length; i++)
            {
                mainCells[i] = new Cell(i, false, false);
            }
        }
    }

    /// <summary>
    /// Warning count at which a team counts as kicked; changeTurn and checkWin skip such teams.
    /// </summary>
    public const int maxWarnings = 3;

    /// <summary>
    /// Always four slots indexed by seat. Seats not passed to the constructor stay null, and loops
    /// over teams skip them.
    /// </summary>
    public Team[] teams;

    public Board board;

    /// <summary>
    /// Starts at -1, so the first changeTurn lands on seat 0 or the next active seat after it.
    /// </summary>
    public int currentTurn = -1;

    public int currentDieNumber;

    /// <summary>
    /// True while the current team is expected to roll and false while it must move a piece;
    /// GetSync sends this as state 0 or 1.
    /// </summary>
    public bool currentIsDieRoll;

    /// <summary>
    /// Extra rolls used this turn while all pieces are in base; see rollDie.
    /// </summary>
    public int turnTryCount;

    public bool isCoOp;

    public int pieceCount = 4;

    public int turnTime = 15000;

    public GameLogic(int[] teamIndexes, int turnTime, bool isCoOp, int pieceCount)
    {
        // The board is created before the teams because each Team constructor reads
        // parent.board.mainCells.
        board = new Board();
        teams = new Team[4];
        this.turnTime = turnTime;
        this.isCoOp = isCoOp;
        this.pieceCount = pieceCount;
        foreach (int teamIndex in teamIndexes)
        {
            teams[teamIndex] = new Team(teamIndex, pieceCount, this);
        }
    }

    public long getTime()
    {
        // Current ApiConnector.CurrentUtc in milliseconds, the clock used for all deadlines.
        return Utils.ToTimeStampMilliseconds(APIConnector.ApiConnector.CurrentUtc);
    }

    public int getDieNumber()
    {
        // Random.Range with int bounds excludes the upper bound, so this yields 1 to 6 and stores
        // it for rollDie and movePiece.
        return currentDieNumber = Random.Range(1, 7);
    }

    private void changeTurn()
    {
        // Steps forward at most four seats and stops on the first seat that exists and has fewer
        // than maxWarnings; from seat 3 with seat 0 empty it goes to seat 1. The new turn starts
        // with no retries and a fresh deadline.
        for (int i = 0; i < 4; i++)
        {
            currentTurn = (currentTurn + 1) % teams.Length;
            if (teams[currentTurn] != null && teams[currentTurn].warnings < maxWarnings)
            {
                break;
            }
        }
        turnTryCount = 0;
        teams[currentTurn].resetTimer();
    }

    private bool allInBase(int teamIndex)
    {
        Team team = teams[teamIndex];
        for (int i = 0; i < team.pieces.Length; i++)
        {
            if (!team.pieces[i].currentCell.baseCell)
            {
                return false;
            }
        }
        return true;
    }

    private int getTeamMate(int teamIndex)
    {
        // In co-op play, seats across the board are partners: 0 with 2, and 1 with 3.
        return (teamIndex + 2) % 4;
    }

    /// <summary>
    /// Returns true when no rival remains, counting as rivals only seats that exist, are not
    /// kicked, and are neither the current seat nor, in co-op, its partner. It also returns true
    /// when every piece of the current team stands on an end cell. Only the current team's pieces
    /// are checked, not the partner's.
    /// </summary>
    public bool checkWin()
    {
        int opponents = 0;
        int teamMate = isCoOp ? getTeamMate(currentTurn) : currentTurn;
        for (int i = 0; i < teams.Length; i++)
        {
            if (teams[i] != null && currentTurn != i && teamMate != i && teams[i].warnings < maxWarnings)
            {
                opponents++;
            }
        }
        if (opponents == 0)
        {
            return true;
        }
        foreach (Piece piece in teams[currentTurn].pieces)
        {
            if (!piece.currentCell.endCell)
            {
                return false;
            }
        }
        return true;
    }

    public bool checkTimeout(int latencyMs)
    {
        return teams[currentTurn].isTimedOut(latencyMs);
    }

    public int getRemainingTimeMs()
    {
        // Clamped to int.MaxValue above and to zero below, so an expired deadline reads as 0.
        int remainingMs = (int)System.Math.Min(teams[currentTurn].timeoutTs - getTime(), int.MaxValue);
        if (remainingMs < 0)
        {
            remainingMs = 0;
        }
        return remainingMs;
    }

    /// <summary>
    /// Starts play by choosing the first active seat; the first action is a die roll.
    /// </summary>
    public ActionResult getFirstTurn()
    {
        changeTurn();
        currentIsDieRoll = true;
        return new ActionResult(false, currentTurn, true);
    }

    /// <summary>
    /// Moves piece pieceIndex of teamIndex by currentDieNumber. A wrong seat or a disallowed move
    /// returns an illegal result and changes nothing. movePath lists the cells the view should
    /// animate through.
    /// </summary>
    public ActionResult movePiece(int teamIndex, int pieceIndex, out List<Cell> movePath, out Piece hit)
    {
        movePath = null;
        hit = null;
        if (teamIndex != currentTurn)
        {
            return new ActionResult(true, currentTurn, true);
        }
        Piece piece = teams[teamIndex].pieces[pieceIndex];
        if (piece.isMoveAllowed(currentDieNumber))
        {
            Cell targetCell = piece.getTargetCell(currentDieNumber);
            if (targetCell.currentPiece != null)
            {
                hit = targetCell.currentPiece;
                // The opponent is sent home before the mover's setCell, so the target cell ends up
                // owned by the mover.
                targetCell.currentPiece.goToBase();
            }
            movePath = new List<Cell>();
            // Leaving base is a single jump to the start cell.
            if (piece.currentCell.baseCell)
            {
                movePath.Add(targetCell);
            }
            else
            {
                // Walks steps 1 to currentDieNumber and leaves out cells that still hold a piece,
                // so the animation skips over them. The target is already empty here after the
                // capture above.
                for (int i = 1; i <= currentDieNumber; i++)
                {
                    Cell pathCell = piece.getTargetCell(i);
                    if (pathCell.currentPiece == null)
                    {
                        movePath.Add(pathCell);
                    }
                }
            }
            piece.setCell(targetCell);
        }
        else
        {
            return new ActionResult(true, currentTurn, true);
        }
        // Twice the current timestamp lies far beyond any turn length, so isTimedOut stays false
        // until finishMove resets the deadline.
        teams[currentTurn].timeoutTs = getTime() * 2;
        currentIsDieRoll = false;
        return new ActionResult(false, currentTurn, false);
    }

    /// <summary>
    /// Ends the move phase. After a 6 or a win the same team keeps the turn; otherwise play passes
    /// on. In every case the next action is a roll with a fresh deadline.
    /// </summary>
    public ActionResult finishMove(int teamIndex)
    {
        if (teamIndex != currentTurn)
        {
            return new ActionResult(true, currentTurn, true);
        }
        if (currentDieNumber != 6 && !checkWin())
        {
            changeTurn();
        }
        teams[currentTurn].resetTimer();
        currentIsDieRoll = true;
        return new ActionResult(false, currentTurn, true);
    }

    /// <summary>
    /// Applies currentDieNumber, which getDieNumber or sync must set beforehand; this method draws
    /// no number itself.
    /// </summary>
    public ActionResult rollDie(int teamIndex)
    {
        if (teamIndex != currentTurn)
        {
            return new ActionResult(true, currentTurn, true);
        }
        // With every piece in base, only a 6 helps. Otherwise the team may roll again while
        // turnTryCount is below 2, giving three rolls in all (tries 0, 1 and 2) before the turn
        // passes.
        if (allInBase(teamIndex))
        {
            if (currentDieNumber == 6)
            {
                teams[currentTurn].resetTimer();
                turnTryCount = 0;
                currentIsDieRoll = false;
                return new ActionResult(false, currentTurn, false);
            }
            if (turnTryCount < 2)
            {
                turnTryCount++;
                teams[currentTurn].resetTimer();
                currentIsDieRoll = true;
                return new ActionResult(false, currentTurn, true);
            }
            changeTurn();
            teams[currentTurn].resetTimer();
            currentIsDieRoll = true;
            return new ActionResult(false, currentTurn, true);
        }
        // When no piece can move, a 6 still grants the same team another roll; any other number
        // passes the turn.
        if (teams[teamIndex].getMovablePieces(currentDieNumber).Length == 0)
        {
            if (currentDieNumber != 6)
            {
                changeTurn();
            }
            teams[currentTurn].resetTimer();
            currentIsDieRoll = true;
            return new ActionResult(false, currentTurn, true);
        }
        teams[currentTurn].resetTimer();
        currentIsDieRoll = false;
        return new ActionResult(false, currentTurn, false);
    }

    /// <summary>
    /// Called when the deadline passes and adds a warning. At the third warning the team's pieces
    /// return to base and changeTurn skips the team from then on. Play moves to the next active
    /// seat.
    /// </summary>
    public ActionResult timeOut()
    {
        teams[currentTurn].warnings++;
        ActionResult actionResult = new ActionResult();
        actionResult.illegal = false;
        actionResult.teamKicked = teams[currentTurn].warnings >= maxWarnings;
        if (actionResult.teamKicked)
        {
            foreach (Piece piece in teams[currentTurn].pieces)
            {
                piece.setCell(teams[currentTurn].baseCells[piece.pieceIndex]);
            }
        }
        changeTurn();
        actionResult.nextTurn = currentTurn;
        actionResult.nextIsDieRoll = true;
        currentIsDieRoll = true;
        teams[currentTurn].resetTimer();
        return actionResult;
    }

    /// <summary>
    /// Removes a team at once by setting its warnings to the maximum. Returns null when it was not
    /// that team's turn, since the turn does not change.
    /// </summary>
    public ActionResult kickTeam(int teamIndex)
    {
        teams[teamIndex].warnings = maxWarnings;
        foreach (Piece piece in teams[teamIndex].pieces)
        {
            piece.setCell(teams[teamIndex].baseCells[piece.pieceIndex]);
        }
        if (currentTurn == teamIndex)
        {
            changeTurn();
            currentIsDieRoll = true;
            return new ActionResult(false, currentTurn, true);
        }
        return null;
    }

    /// <summary>
    /// Overwrites local state with a received snapshot. It returns false without changes for a
    /// missing snapshot or an invalid or empty turn seat; otherwise it returns true only if some
    /// piece changed cell. The deadline is rebuilt as now plus the remaining milliseconds in the
    /// snapshot.
    /// </summary>
    public bool sync(NetworkHandler.GameSync sync)
    {
        if (sync == null || sync.pieces == null || sync.turn < 0 || sync.turn >= teams.Length || teams[sync.turn] == null)
        {
            return false;
        }
        currentTurn = sync.turn;
        currentDieNumber = sync.die;
        turnTryCount = sync.tries;
        currentIsDieRoll = sync.state == 0;
        teams[sync.turn].timeoutTs = getTime() + sync.timeout;
        bool result = false;
        for (int i = 0; i < sync.pieces.Count && i < teams.Length; i++)
        {
            if (teams[i] == null)
            {
                continue;
            }
            List<int> list = sync.pieces[i];
            if (sync.warnings != null && i < sync.warnings.Count)
            {
                teams[i].warnings = sync.warnings[i];
            }
            if (list == null)
            {
                continue;
            }
            for (int j = 0; j < list.Count && j < teams[i].pieces.Length; j++)
            {
                Piece piece = teams[i].pieces[j];
                int pathIndex = list[j];
                // -1 means the piece is in its base. Any other value outside the path is ignored
                // and leaves that piece where it is.
                if (pathIndex != -1 && (pathIndex < 0 || pathIndex >= teams[i].pathCells.Length))
                {
                    continue;
                }
                Cell cell = pathIndex != -1 ? teams[i].pathCells[pathIndex] : teams[i].baseCells[j];
                if (piece.currentCell != cell)
                {
                    result = true;
                }
                piece.setCell(cell);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds the snapshot that sync reads. Each seat gets a list of pieceCount values: -1 for a
    /// piece in base or for an empty seat, otherwise the piece's index on that seat's own path.
    /// Empty seats report maxWarnings, so they read as kicked.
    /// </summary>
    public NetworkHandler.GameSync GetSync()
    {
        NetworkHandler.GameSync gameSync = new NetworkHandler.GameSync
        {
            turn = currentTurn,
            die = currentDieNumber,
            tries = turnTryCount,
            state = (currentIsDieRoll ? 0 : 1),
            timeout = (int)System.Math.Min(teams[currentTurn].timeoutTs - getTime(), int.MaxValue),
            warnings = new List<int>()
        };
        gameSync.pieces = new List<List<int>>();
        for (int i = 0; i < teams.Length; i++)
        {
            Team team = teams[i];
            List<int> list = new List<int>();
            gameSync.pieces.Add(list);
            if (team != null)
            {
                gameSync.warnings.Add(team.warnings);
            }
            else
            {
                gameSync.warnings.Add(maxWarnings);
            }
            for (int j = 0; j < pieceCount; j++)
            {
                if (team == null)
                {
                    list.Add(-1);
                    continue;
                }
                Piece piece = team.pieces[j];
                if (piece.currentCell.baseCell)
                {
                    list.Add(-1);
                }
                else
                {
                    // indexes[i] converts the shared cell to seat i's path position, which sync
                    // uses directly as an index into pathCells.
                    list.Add(piece.currentCell.indexes[i]);
                }
            }
        }
        return gameSync;
    }
}
