/*
 * Builds each team's four pieces at its base points when the scene wakes, then keeps the board's
 * look in step with the game. SetTeamActive shows or hides a whole team, and SetTeamStyle applies
 * a player's name and style to the team's sign and pieces. Sync moves the pieces and updates the
 * warning gems and the turn timer to match a GameLogic, then asks GameController to recompute what
 * may be touched. Team pairs the inspector-set objects of a corner with runtime state filled in by
 * Awake and SetTeamActive.
 */
using System;
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The board and the four teams around it: their pieces, and each team's corner with its name,
/// status, turn timer, chat balloon, sign, clan badge, co-op flag and warning gems
/// </summary>
public class BoardManager : MonoBehaviour
{
    /// <summary>
    /// The NonSerialized fields are not saved with the scene; they are filled at runtime.
    /// </summary>
    [Serializable]
    public class Team
    {
        [NonSerialized] public int teamIndex;
        [NonSerialized] public Piece[] pieces;
        [NonSerialized] public bool isInGame;
        [NonSerialized] public DateTime reconnectionTimeStamp;

        public GameObject corner;
        public PersianText nameText;
        public PersianText statusText;
        public Image timerImage;
        public ChatBalloon chatBaloon;
        public Piece sign;
        public ClanBadge clanBadge;
        public SpriteRenderer coOpFlag;
        public GameObject[] gems;

        public void SetStatus(string status)
        {
            statusText.text = status;
            // An empty or null status hides the text object as well as clearing it.
            statusText.gameObject.SetActive(!string.IsNullOrEmpty(status));
        }
    }

    public SpriteRenderer board;
    public Piece PiecePrefab;
    public Transform[] containers;
    public Team[] teams;

    void Awake()
    {
        // Awake needs a CellManager in the scene. It also needs at least as many containers and
        // teamPoints entries as there are teams, because team i uses containers[i] and
        // teamPoints[i].
        var cellManager = FindObjectOfType<CellManager>();
        for (int i = 0; i < teams.Length; i++)
        {
            var team = teams[i];
            team.teamIndex = i;
            // Each team always gets four pieces, and piece j starts on base point j, so every
            // team's BasePoints needs at least four entries.
            team.pieces = new Piece[4];
            for (int j = 0; j < team.pieces.Length; j++)
            {
                var piece = Instantiate(PiecePrefab, containers[i], false);
                piece.name = "Piece" + j + "-t" + i;
                piece.transform.position = cellManager.teamPoints[i].BasePoints[j].position;
                piece.Init(i, j);
                // Pieces and the sign start untouchable; what may be touched is decided later,
                // through UpdateTouchables at the end of Sync.
                piece.SetTouchable(false);
                team.pieces[j] = piece;
            }
            team.sign.SetTouchable(false);
            team.clanBadge.gameObject.SetActive(false);
            team.coOpFlag.gameObject.SetActive(false);
            team.chatBaloon.gameObject.SetActive(false);
            team.SetStatus("");
        }
    }

    public void SetTeamActive(int teamIndex, bool active)
    {
        var team = teams[teamIndex];
        team.isInGame = active;
        team.corner.SetActive(active);
        team.sign.gameObject.SetActive(active);
        foreach (var piece in team.pieces)
            piece.gameObject.SetActive(active);
        // A team leaving the game also loses its status text; turning a team on leaves its status
        // as it was.
        if (!active)
            team.SetStatus("");
    }

    public void SetTeamStyle(GamePlayUserProfile profile)
    {
        var team = teams[profile.teamIndex];
        // The team is chosen by profile.teamIndex, and a null display name shows as empty.
        team.nameText.text = profile.displayName ?? "";
        team.sign.styler.setStyle(profile);
        foreach (var piece in team.pieces)
            piece.styler.setStyle(profile);
    }

    /// <summary>
    /// Shows the state of the game: pieces where the logic has them (moved at once when a sync
    /// found them elsewhere), the warning gems, the turn timer of the team whose turn it is, and
    /// what the local player may touch now
    /// </summary>
    public void Sync(GameLogic gameLogic, bool isSyncRequired)
    {
        var cellManager = GameController.Instance.cellManager;
        foreach (var logicTeam in gameLogic.teams)
        {
            // Null logic teams are skipped, and their board team is left as it is.
            if (logicTeam == null)
                continue;
            var team = teams[logicTeam.teamIndex];
            // Without isSyncRequired the pieces stay where they are; with it, each piece jumps to
            // its cell at once.
            if (isSyncRequired)
            {
                foreach (var logicPiece in logicTeam.pieces)
                {
                    var piece = team.pieces[logicPiece.pieceIndex];
                    // A piece in base goes under its baseParent, and any other piece is detached
                    // to the scene root. Passing true keeps the world position, which the next
                    // line then sets.
                    piece.transform.SetParent(logicPiece.currentCell.baseCell ? piece.baseParent : null, true);
                    piece.transform.position = cellManager.GetCellPosition(logicTeam.teamIndex, logicPiece.currentCell);
                }
            }
            SyncTeamGems(logicTeam.teamIndex, logicTeam.warnings);
            team.timerImage.gameObject.SetActive(logicTeam.teamIndex == gameLogic.currentTurn);
        }

        GameController.Instance.UpdateTouchables();
    }

    public void SyncTeamGems(int teamIndex, int warnings)
    {
        var gems = teams[teamIndex].gems;
        for (int i = 0; i < gems.Length; i++)
            gems[i].SetActive(i >= warnings);
    }

    public void DisableAllPiecesTouch()
    {
        foreach (var team in teams)
            foreach (var piece in team.pieces)
                piece.SetTouchable(false);
    }
}
