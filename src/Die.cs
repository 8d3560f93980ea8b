using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The die of the board: each team's die model (its die style), shown for the team whose turn it
/// is, touchable when the local player may roll, rolling until it is told the face it lands on
/// </summary>
public class Die : MonoBehaviour
{
    public Transform diePlace;
    public float touchScale = 1.3f;

    public bool isRolling { get; private set; }

    private DieController[] dice = new DieController[4];
    private int[] dieTypes = new int[4];
    private int currentTeam;
    private bool touchable;

    private DieController current => dice[currentTeam];

    public void initializeAllDice(int[] dieTypes)
    {
        this.dieTypes = dieTypes;
        for (int i = 0; i < dieTypes.Length && i < dice.Length; i++)
        {
            if (dice[i] != null)
                Destroy(dice[i].gameObject);
            var model = Instantiate(ResourceManager.LoadDie(dieTypes[i]), diePlace, false);
            model.name = "Die-t" + i;
            dice[i] = model.GetComponent<DieController>();
            dice[i].init(touchScale, i);
            model.SetActive(false);
        }
    }

    public void SetTouchable(bool state, int teamIndex)
    {
        touchable = state;
        currentTeam = teamIndex;
        for (int i = 0; i < dice.Length; i++)
            if (dice[i] != null)
                dice[i].gameObject.SetActive(i == teamIndex);
        if (current == null)
            return;
        current.appear(teamIndex);
        current.showTouchable(state);
    }

    public void StartRoll()
    {
        isRolling = true;
        AudioManager.PlayDieRoll();
        if (current != null)
            current.startRoll();
    }

    /// <summary>
    /// Lands the rolling die on the number after the delay
    /// </summary>
    public void StopRoll(int number, float delay = 0)
    {
        StartCoroutine(Utils.DoDelayed(delay, () =>
        {
            if (current != null)
                current.setRollValue(number);
            isRolling = false;
        }));
    }

    public void Roll(int number, float delay)
    {
        StartRoll();
        StopRoll(number, delay);
    }

    public bool IsFlipping()
    {
        return current != null && current.rotating;
    }

    /// <summary>
    /// Gives every team the next die style of the catalog
    /// </summary>
    public void change()
    {
        var catalog = APIConnector.Catalog.instance;
        var ids = catalog.dice == null ? new List<int> { 0 } : catalog.GetDiceIds();
        initializeAllDice(dieTypes.Select(x => ids[(ids.IndexOf(x) + 1) % ids.Count]).ToArray());
        SetTouchable(touchable, currentTeam);
    }

    void OnMouseDown()
    {
        if (touchable)
            GameController.Instance.DieTouched();
    }
}
