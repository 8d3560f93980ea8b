/*
 * Drives a teammate-search popup. Init shows the clan and the first player, slides the panel in,
 * spins a placeholder logo, counts down 60 seconds in TopText and reveals the solo button after
 * 30. TeammateFound or SoloMode then replace that state and stop the countdown coroutines stored
 * on the instance. GotTrackerTimer runs a separate countdown in BottomText. Close slides the panel
 * out and deactivates it once the slide ends.
 */
using System;
using System.Collections.Generic;
using APIConnector;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class TeamFinderPopupController : MonoBehaviour
{
    public RectTransform Container;
    public ClanBadge ClanBadge;
    public PersianText ClanName;

    public PersianText Player1Name;
    public PieceStyler Player1Piece;

    public PersianText Player2Name;
    public PieceStyler Player2Piece;

    public Button CancelButton;
    public Button SoloButton;

    public PersianText TopText;
    public Image EmptyLogo;

    public PersianText BottomText;

    /// <summary>
    /// Coroutine handles are kept so later states can stop them. StopSelfCoroutine ignores the ones
    /// still null.
    /// </summary>
    public Coroutine soloButtonTimer;
    private Coroutine topTextCoroutine;
    private Coroutine bottomTextCoroutine;

    [SerializeField] private Image touchBlocker;

    public void Init(GamePlayUserProfile player1Profile, Dictionary<BuyableItem.BuyableItemType, int> clanBadge,
        string clanName)
    {
        ClanBadge.SetStyle(clanBadge);
        ClanName.text = clanName;
        Player1Name.text = player1Profile.username;

        Player1Piece.setStyle(player1Profile);
        // The touch blocker catches input while the popup is open; Close releases it as soon as
        // the slide-out starts.
        touchBlocker.raycastTarget = true;
        gameObject.SetActive(true);
        // After a 0.5 s delay, the panel slides to y 170 over 0.7 s.
        Container.DOAnchorPos(new Vector2(0, 170), .7f).SetDelay(.5f);
        // Adds 360 degrees every 5 s with linear easing and endless loops, until the DOKill in
        // TeammateFound.
        EmptyLogo.transform.DORotate(new Vector3(0, 0, 360), 5f, RotateMode.FastBeyond360).SetEase(Ease.Linear)
            .SetLoops(-1).SetRelative(true);
        soloButtonTimer = StartCoroutine(Utils.DoDelayed(30, () =>
        {
            SoloButton.gameObject.SetActive(true);
        }));
        topTextCoroutine = StartCoroutine(Utils.DoOverTime(60, f =>
        {
            // The label reads 60 minus 60f, floored. With f at 0.25 it shows 45.
            TopText.text = Localize.Get("Looking For Teammate {0}", Mathf.FloorToInt(60 - (f * 60)));
        }, null, false));
    }

    public void TeammateFound(GamePlayUserProfile player2Profile)
    {
        Player2Name.text = player2Profile.username;
        Player2Piece.setStyle(player2Profile);
        Player2Piece.gameObject.SetActive(true);
        // The endless rotation tween is killed before the logo is hidden.
        EmptyLogo.transform.DOKill();
        EmptyLogo.gameObject.SetActive(false);
        StopSelfCoroutine(topTextCoroutine);
        StopSelfCoroutine(soloButtonTimer);
        TopText.text = Localize.Get(@"Teammate found");
        CancelButton.gameObject.SetActive(false);
        BottomText.gameObject.SetActive(true);
    }

    public void StopSelfCoroutine(Coroutine coroutine)
    {
        if (coroutine != null)
            StopCoroutine(coroutine);
    }

    public void SoloMode(DateTime timerEnd)
    {
        StopSelfCoroutine(topTextCoroutine);
        StopSelfCoroutine(bottomTextCoroutine);
        SoloButton.gameObject.SetActive(false);
        EmptyLogo.gameObject.SetActive(false);
        // The parent of the second player's name is hidden, which hides the whole teammate slot.
        Player2Name.transform.parent.gameObject.SetActive(false);
        TopText.text = "";
        // The remaining time is measured against EvvodexClient.Utc once, so the countdown length
        // is fixed when the call is made.
        var timeSpan = timerEnd - EvvodexUnity.EvvodexClient.Utc;
        topTextCoroutine = StartCoroutine(Utils.DoOverTime((float)timeSpan.TotalSeconds, f =>
        {
            // Counts down from the remaining seconds: with 20 s left and f at 0.5 the label shows
            // 10.
            TopText.text = Localize.Get("Looking for opponents {0}", Mathf.FloorToInt((float)timeSpan.TotalSeconds * (1 - f)));
        }, null, false));
    }

    public void GotTrackerTimer(DateTime timerEnd)
    {
        var timeSpan = timerEnd - EvvodexUnity.EvvodexClient.Utc;
        bottomTextCoroutine = StartCoroutine(Utils.DoOverTime((float)timeSpan.TotalSeconds, f =>
        {
            BottomText.text = Localize.Get("Looking for opponents {0}", Mathf.FloorToInt((float)timeSpan.TotalSeconds * (1 - f)));
        }, null, false));
    }

    public void Close()
    {
        // Slides the panel up to y 1571 over 0.7 s and deactivates it only when the tween
        // completes.
        Container.DOAnchorPos(new Vector2(0, 1571), .7f)
            .OnComplete(() => { gameObject.SetActive(false); });
        touchBlocker.raycastTarget = false;
    }
}
