/*
 * Keeps per-team scores for four teams, shows them with a crown on the leader, counts how often
 * each scoring reason occurred per team, shows that count in a popup, and drives a countdown
 * label. Init must run before TeamScore or OpenPlayerScoreHistory, because it creates the score
 * array and the history tables. InitValues supplies the action score table that is passed to each
 * popup.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class ScoreGameController : MonoBehaviour
{
    [SerializeField]
    private GameObject ScoreCanvas;
    [SerializeField]
    private PersianText[] ScoresText;
    [SerializeField]
    private GameObject[] Crowns;
    [SerializeField]
    private PersianText Timer;

    [SerializeField]
    private ScoreHistoryContainer[] ScoreHistoryContainers;


    private int[] Scores;
    private List<Dictionary<string, int>> ScoreHistory;
    private Dictionary<string, int> ActionScores;
    private Coroutine hideContainerRoutine;
    private bool _isContainerActive;
    public void Init()
    {
        ScoreCanvas.SetActive(true);

        // One zeroed table per team for the five known reasons, indexed by team 0 to 3.
        ScoreHistory = new List<Dictionary<string, int>>();

        ScoreHistory.Add(new Dictionary<string, int>()
        {
            {"Roll-6",0 },
            {"Roll-1",0 },
            {"Hit",0 },
            {"Piece-In",0 },
            {"Piece-End",0 }
        });

        ScoreHistory.Add(new Dictionary<string, int>()
        {
            {"Roll-6",0 },
            {"Roll-1",0 },
            {"Hit",0 },
            {"Piece-In",0 },
            {"Piece-End",0 }
        });

        ScoreHistory.Add(new Dictionary<string, int>()
        {
            {"Roll-6",0 },
            {"Roll-1",0 },
            {"Hit",0 },
            {"Piece-In",0 },
            {"Piece-End",0 }
        });

        ScoreHistory.Add(new Dictionary<string, int>()
        {
            {"Roll-6",0 },
            {"Roll-1",0 },
            {"Hit",0 },
            {"Piece-In",0 },
            {"Piece-End",0 }
        });


        Scores = new int[4];
    }
    public void InitValues(Dictionary<string, int> values)
    {
        ActionScores = values;
    }

    public void StartTimer(int timerSeconds)
    {
        StartCoroutine(Utils.DoOverTime(timerSeconds, f =>
        {
            // Remaining time is timerSeconds minus f times timerSeconds: 120 seconds at f 0.25
            // gives 90 seconds, shown as 01:30. mm holds only the minutes part, so a time of an
            // hour or more loses its hours.
            TimeSpan t = TimeSpan.FromSeconds(timerSeconds - (f * timerSeconds));

            Timer.text = t.ToString(@"mm\:ss");

        }));

    }

    public void OpenPlayerScoreHistory(int teamIndex)
    {
        // Acts as a toggle: while any popup is open, a call for any team closes all of them and
        // cancels the auto-hide instead of opening the requested one.
        if (_isContainerActive)
        {
            for (int i = 0; i < ScoreHistoryContainers.Length; i++)
            {
                ScoreHistoryContainers[i].gameObject.SetActive(false);
            }
            _isContainerActive = false;
            if (hideContainerRoutine != null)
                StopCoroutine(hideContainerRoutine);
            return;
        }


        ScoreHistoryContainers[teamIndex].gameObject.SetActive(true);


        ScoreHistoryContainers[teamIndex].Init(ScoreHistory[teamIndex], ActionScores);
        _isContainerActive = true;

        // An earlier hide timer is stopped so it cannot close this popup early; the new timer
        // hides it after the delay of 5 given to Utils.DoDelayed.
        if (hideContainerRoutine != null)
            StopCoroutine(hideContainerRoutine);

        hideContainerRoutine = StartCoroutine(Utils.DoDelayed(5, () =>
        {
            ScoreHistoryContainers[teamIndex].gameObject.SetActive(false);
            _isContainerActive = false;
        }));
    }

    public void TeamScore(int team, int amount, string reason)
    {
        Localize.Get(reason + "{0} ", amount);


        // TryGetValue leaves count at 0 for a reason not yet in the table, so a new reason starts
        // at 1.
        ScoreHistory[team].TryGetValue(reason, out var count);
        ScoreHistory[team][reason] = count + 1;

        // The comparison is made before adding, so a tie moves the crown to the scorer. With
        // scores 5,3,0,0 and team 1 gaining 2, the check is 5 <= 5, which crowns team 1.
        if (Scores.Max() <= Scores[team] + amount)
            SetCrown(team);

        Scores[team] += amount;
        ScoresText[team].text = Scores[team].ToString();
    }

    public void SetCrown(int index)
    {
        // Shows only the crown at index; an index outside the array hides all crowns.
        for (int i = 0; i < Crowns.Length; i++)
            Crowns[i].SetActive(i == index);
    }
}
