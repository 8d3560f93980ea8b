/*
 * Shows a four-team board for testing: each piece is animated to its cell by a coroutine, and the
 * turn, warning counts, die face and a countdown are also displayed. At most one move coroutine
 * runs per piece.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using APIConnector;
using FullSerializer;
using GCS.Connectivity.NetworkClient;
using UnityEngine;
using UnityEngine.UI;

public class TestFieldController : MonoBehaviour
{
    [Serializable]
    public class Team
    {
        public Transform[] pieces;
    }

    public Team[] teams;

    public GrayoutEffect[] turnIndicators;
    public Text[] warningsLabels;

    public Image dieImage;

    public Sprite[] dieNumbers;

    public Text timerText;

    /// <summary>
    /// Absolute UTC deadline; Update shows the time left until it.
    /// </summary>
    private DateTime currentTimeStamp = ApiConnector.CurrentUtc;

    public CellManager cellManager;

    /// <summary>
    /// Fixed at 4 by 4, so team and piece indexes must be 0 to 3.
    /// </summary>
    private Coroutine[,] moveRoutines = new Coroutine[4, 4];

    private List<GameObject> currentMapItems = new List<GameObject>();
    
    public void MovePiece(int team, int piece, int targetCell)
    {
        // Stops any move still in flight so the new target replaces it.
        if (moveRoutines[team, piece] != null)
            StopCoroutine(moveRoutines[team, piece]);

        var target = cellManager.teamPoints[team].BasePoints[piece].position;

        if (targetCell >= 0)
        {
            // Cells 0 to 39 are a shared track offset by 10 per team, so team 2 at cell 35 goes to
            // (35+20)%40 = 15. Cells 40 and above map to end points, so 42 uses EndPoints[2], and
            // negative cells keep the base point.
            if (targetCell < 40)
                target = cellManager.CellPoints[(targetCell + (10 * team)) % 40];
            else
                target = cellManager.teamPoints[team].EndPoints[targetCell - 40];
        }

        moveRoutines[team, piece] = StartCoroutine(movePiece(team, piece, target));
    }

    private IEnumerator movePiece(int team, int piece, Vector2 target)
    {
        yield return Utils.MoveItem(teams[team].pieces[piece], target, 0.5f);

        moveRoutines[team, piece] = null;
    }

    public void SetWarnings(int team, int count)
    {
        warningsLabels[team].text = "" + count;
    }

    public void SetTurn(int team)
    {
        for (int i = 0; i < turnIndicators.Length; i++)
        {
            turnIndicators[i].GrayOut = i != team;
        }
    }

    public void SetDieNumber(int num)
    {
        // Face num uses sprite num-1, so 1 maps to index 0 and 0 throws.
        dieImage.sprite = dieNumbers[num - 1];
    }

    public void SetTimer(int remainingMs)
    {
        // Stores a deadline rather than a duration, so the countdown continues without further
        // calls.
        currentTimeStamp = ApiConnector.CurrentUtc.AddMilliseconds(remainingMs);
    }

    private void Update()
    {
        TimeSpan ts = currentTimeStamp - ApiConnector.CurrentUtc;
        // F0 prints whole seconds, so 1800 ms left shows "2"; past the deadline the value turns
        // negative.
        timerText.text = ts.TotalSeconds.ToString("F0");
    }
}
