using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The score card of one team in a score match: how often each action happened and what it earned
/// </summary>
public class ScoreHistoryContainer : MonoBehaviour
{
    public PersianText[] rows;
    public PersianText total;

    public void Init(Dictionary<string, int> history, Dictionary<string, int> actionScores)
    {
        int i = 0, sum = 0;
        foreach (var item in history)
        {
            int points = 0;
            if (actionScores != null && actionScores.TryGetValue(item.Key, out var score))
                points = item.Value * score;
            sum += points;
            if (i < rows.Length)
                rows[i++].text = Localize.Get("{0}: {1} x = {2}", Localize.Get(item.Key), item.Value, points);
        }
        total.text = sum.ToString();
    }
}
