/*
 * Board piece view that animates a GameLogic move as a hop from cell to cell, plays the capture
 * effect, sends a hit piece home and forwards taps to GameController. While moving it detaches
 * from its parent and draws on a higher sorting layer, then rejoins its base parent when it goes
 * home. Init must run first to record that parent and apply the team style.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Header("References")]
    public Collider2D touchCollider;

    public GameObject Highlight;

    public Transform baseParent;

    public PieceStyler styler;

    public int TeamIndex;

    public int PieceIndex;

    public SpriteRenderer hitJuiceImage;

    private SpriteRenderer[] sprens;

    private const string piece_over_layer = "PieceOver";

    private const string piece_layer = "Piece";

    /// <summary>
    /// Renderers are collected once, inactive ones included; children added later are not affected.
    /// </summary>
    private void setSortingLayer(string layer)
    {
        if (sprens == null)
        {
            sprens = GetComponentsInChildren<SpriteRenderer>(true);
        }
        foreach (SpriteRenderer spriteRenderer in sprens)
        {
            spriteRenderer.sortingLayerName = layer;
        }
    }

    public void Init(int teamIndex, int pieceIndex)
    {
        baseParent = transform.parent;
        TeamIndex = teamIndex;
        PieceIndex = pieceIndex;
        styler.setStyle(TeamIndex);
        TeamColorSetter teamColorSetter = GetComponentInChildren<TeamColorSetter>(true);
        if (teamColorSetter != null)
        {
            teamColorSetter.teamIndex = teamIndex;
            teamColorSetter.UpdateColor();
        }
    }

    /// <summary>
    /// Enables tapping and the highlight together and, when enabling, runs the jolly effect on the
    /// sigil, shape and gem sprites.
    /// </summary>
    public void SetTouchable(bool state)
    {
        touchCollider.enabled = state;
        Highlight.SetActive(state);
        if (state)
        {
            StartCoroutine(GameController.Instance.jollyEffect(styler.sigilSP.gameObject, 0.02f, null, 3));
            StartCoroutine(GameController.Instance.jollyEffect(styler.shapeSP.gameObject, 0.02f, null, 3));
            StartCoroutine(GameController.Instance.jollyEffect(styler.gemSP.gameObject, 0.02f, null, 3));
        }
    }

    /// <summary>
    /// Plays a path from GameLogic.movePiece, turning each cell into a position through cellManager
    /// for this team. After the last step a captured piece gets the hit effect, the board shakes,
    /// and the mover waits until the captured piece is back in base. A null path leaves the piece
    /// in place.
    /// </summary>
    public IEnumerator Move(List<GameLogic.Cell> path, Piece hit)
    {
        // An inactive piece waits one frame before continuing.
        if (!gameObject.activeInHierarchy)
        {
            yield return null;
        }
        setSortingLayer(piece_over_layer);
        if (path != null)
        {
            if (path.Count == 0)
            {
                yield break;
            }
            GameController.Instance.highlightCell(transform.position, TeamIndex);
            foreach (GameLogic.Cell cell in path)
            {
                Vector2 cellPosition = GameController.Instance.cellManager.GetCellPosition(TeamIndex, cell);
                yield return moveToCell(cellPosition);
                GameController.Instance.highlightCell(cellPosition, TeamIndex);
            }
            if (hit != null)
            {
                AudioManager.PlayHit();
                hit.hitJuice();
                GameController.Instance.shakeBoard();
                yield return hit.MoveToBase();
            }
            setSortingLayer(piece_layer);
        }
    }

    /// <summary>
    /// The effect sprite is placed at the piece and detached, so it stays put while the piece
    /// moves; the second coroutine's completion callback hides it again.
    /// </summary>
    public void hitJuice()
    {
        hitJuiceImage.gameObject.SetActive(true);
        hitJuiceImage.transform.position = transform.position;
        hitJuiceImage.transform.SetParent(null, true);
        Color colorA = Color.white;
        colorA.a = 0f;
        Color colorB = Color.white;
        colorB.a = 1f;
        hitJuiceImage.color = colorA;
        StartCoroutine(Utils.DoOverTime(0.4f, delegate (float t)
        {
            hitJuiceImage.color = Color.Lerp(colorA, colorB, t);
        }, delegate
        {
            hitJuiceImage.color = colorB;
        }));
        StartCoroutine(Utils.DoOverTime(0.4f, delegate (float t)
        {
            hitJuiceImage.color = Color.Lerp(colorB, colorA, t);
        }, delegate
        {
            hitJuiceImage.color = colorA;
            hitJuiceImage.gameObject.SetActive(false);
        }));
    }

    /// <summary>
    /// Detaching keeps the world position, so the piece can cross the board without following its
    /// parent.
    /// </summary>
    private IEnumerator moveToCell(Vector2 pos)
    {
        if (transform.parent != null)
        {
            transform.SetParent(null, true);
        }
        yield return Utils.MoveItem(transform, pos, 0.3f, null, true);
        AudioManager.PlayPieceMove();
    }

    /// <summary>
    /// Base slots come from cellManager by team and piece index, matching GameLogic's one base cell
    /// per piece.
    /// </summary>
    public IEnumerator MoveToBase()
    {
        setSortingLayer(piece_over_layer);
        Vector3 position = GameController.Instance.cellManager.teamPoints[TeamIndex].BasePoints[PieceIndex].position;
        yield return Utils.MoveItem(transform, position, 0.3f, null, false);
        setSortingLayer(piece_layer);
        AudioManager.PlayPieceMove();
        if (transform.parent == null)
        {
            transform.SetParent(baseParent, true);
        }
    }

    public void OnPieceTouched()
    {
        GameController.Instance.PieceTouched(this);
    }
}
