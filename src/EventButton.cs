/*
 * Shows one timed event on a button. Init writes the entry fee and prize, reddens the fee when the
 * user's coins fall short, and starts a looping slide of the title and timer. It grays the button
 * out when server time is outside the event's start–finish window. StartTimer, a coroutine sharing
 * m_Game with Init, rewrites the countdown each second. Init can run again for a new game because
 * it first kills the old animation and stops the old countdown.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class EventButton : MonoBehaviour {
    public Button PlayButton;
    public PersianText EntryText;
    public PersianText PrizeText;
    public PersianText TimerText;
    public PersianText TitleText;

    public Button InfoButton;
    public GrayoutEffect GrayoutEffect;

    bool showingTimer = false;
    APIConnector.EventGame m_Game;
    /// <summary>
    /// Handle to the running StartTimer coroutine, so a later Init or an already finished event can
    /// stop it.
    /// </summary>
    Coroutine timerRoutine;
    /// <summary>
    /// Kept so the next Init can kill this looping sequence instead of stacking a second one on the
    /// same transforms.
    /// </summary>
    Sequence m_Sequence;

    public void Init(APIConnector.EventGame game) {
        m_Game = game;
        EntryText.text = Localize.Get("entry") + " " + game.match.entry.ToString();
        PrizeText.text = Localize.Get("prize") + " " + game.match.prize.ToString();
        EntryText.color = APIConnector.UserProfile.instance.coins >= game.match.entry ? ColorSetter.GetColor(ColorPallete.UIText, ColorPallete.BGColor) : Color.red; 

        RectTransform timerTransform = TimerText.GetComponent<RectTransform>();
		RectTransform titleTransform = TitleText.GetComponent<RectTransform>();

		m_Sequence?.Kill();

        m_Sequence = DOTween.Sequence();
        m_Sequence.Append(titleTransform.DOAnchorPosY(-172.13f, 0.7f));
        m_Sequence.Join(timerTransform.DOAnchorPosY(0, 0.7f));
        // One cycle is a 10 s pause, the 0.7 s slide and then a 1.5 s hold, 12.2 s in all. Restart
        // loops it forever, and each cycle returns both texts to their starting positions.
        m_Sequence.PrependInterval(10);
        m_Sequence.AppendInterval(1.5f);
        m_Sequence.SetLoops(-1, LoopType.Restart);

        System.DateTime currentUtc = APIConnector.ApiConnector.CurrentUtc;

        if (currentUtc < m_Game.startDate || currentUtc > m_Game.finishDate) {
            GrayoutEffect.GrayOut = true;
        }

        if (timerRoutine != null) {
            StopCoroutine(timerRoutine);
        }

        timerRoutine = StartCoroutine(StartTimer());

        if (currentUtc < m_Game.startDate) {
            // Days < 1 means the start is under 24 hours away. For example, a start 5 h ahead
            // schedules the un-grayout after 18000 s, while starts further off get no delayed
            // call.
            if ((m_Game.startDate - currentUtc).Days < 1) {
                StartCoroutine(Utils.DoDelayed((float) (m_Game.startDate - currentUtc).TotalSeconds, () => { GrayoutEffect.GrayOut = false; }));
            }
        }

        if (currentUtc > m_Game.finishDate) {
            TimerText.text = Localize.Get("Event ended");
            if (timerRoutine != null) {
                StopCoroutine(timerRoutine);
            }
        }
    }

    private IEnumerator StartTimer() {
        System.DateTime now = APIConnector.ApiConnector.CurrentUtc;
        // Keeps ticking while server time is before either date, re-reading it after each
        // one-second wait.
        while (now < m_Game.startDate || now < m_Game.finishDate) {
            if (now < m_Game.startDate) {
                var timeUntilStart = m_Game.startDate - now;
                string toDisplay = "";
                // Shows only the largest whole unit. For example, 2 days 5 h gives "2 days" and 3
                // h 20 min gives "3 hours"; because Minutes must exceed 1, 1 min 30 s falls
                // through to seconds as "90 second".
                if (timeUntilStart.Days > 0) {
                    toDisplay = timeUntilStart.Days.ToString() + " " + (timeUntilStart.Days > 1 ? Localize.Get("days") : Localize.Get("day"));
                }
                else if (timeUntilStart.Hours > 0) {
                    toDisplay = timeUntilStart.Hours.ToString() + " " + (timeUntilStart.Hours > 1 ? Localize.Get("hours") : Localize.Get("hour"));
                }
                else if (timeUntilStart.Minutes > 1) {
                    toDisplay = timeUntilStart.Minutes.ToString() + " " + Localize.Get("minutes");
                }
                else {
                    toDisplay = ((int)timeUntilStart.TotalSeconds).ToString() + " " + Localize.Get("second");
                }
                TimerText.text = Localize.Get("Event starts in {0}", toDisplay);
            }
            else if (now < m_Game.finishDate) {
                var timeUntilEnd = m_Game.finishDate - now;
                string toDisplay = "";
                if (timeUntilEnd.Days > 0) {
                    toDisplay = timeUntilEnd.Days.ToString() + " " + (timeUntilEnd.Days > 1 ? Localize.Get("days") : Localize.Get("day"));
                }
                else if (timeUntilEnd.Hours > 0) {
                    toDisplay = timeUntilEnd.Hours.ToString() + " " + (timeUntilEnd.Hours > 1 ? Localize.Get("hours") : Localize.Get("hour"));
                }
                else if (timeUntilEnd.Minutes > 1) {
                    toDisplay = timeUntilEnd.Minutes.ToString() + " " + Localize.Get("minutes");
                }
                else {
                    toDisplay = ((int)timeUntilEnd.TotalSeconds).ToString() + " " + Localize.Get("second");
                }
                TimerText.text = Localize.Get("Event ends in {0}", toDisplay);
            }
            yield return new WaitForSeconds(1);
            now = APIConnector.ApiConnector.CurrentUtc;
        }
    }
}
