/*
 * Shows the end-of-match win dialog. ShowDialog chooses clan or normal artwork, fills the time
 * text and winner name, plays a win or lose sound, activates the dialog and starts winAnimation.
 * Enabling and disabling the object switches the background blur on and off. winAnimation pops the
 * panel in, shakes it, reveals the prize with a shrinking zoom and particles, then sets
 * allowedToCollect. collectReward acts once after that: clan dialogs go straight to the main menu,
 * while normal ones first run collectCoin's coin count-up.
 */
using APIConnector;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using static Localize;

public class FinalDialog : MonoBehaviour
{
    public Text TimeText, PrizeText;
    [SerializeField]
    Image MainImage;
    public Sprite MainWinSprite, ClanWinSprite;
    int prize;
    public Text WinnerUsername;
    public GameObject container, prizeParticles;
    public CurrencyItem currency;
    bool allowedToCollect;
    public Image PrizeIcon;
    public Sprite TrophyIcon, CoinIcon, NormalWinCoin, ClanWinChest;
    public Image WinBoxImage;

    bool isClanDialog;
    public GameObject englishWinRibbon;
    public BlurOptimized blur;

    /// <summary>
    /// Call this before anything else, because prize and isClanDialog are stored here for
    /// winAnimation, collectReward and collectCoin.
    /// </summary>
    public void ShowDialog(int localTeamIndex, GamePlayUserProfile winnerTeam, Match match, int prize, int totalMinutes, bool isClan)
    {
        MainImage.sprite = isClan ? ClanWinSprite : MainWinSprite;
        this.prize = prize;
        isClanDialog = isClan;
        PrizeIcon.sprite = isClan ? TrophyIcon : CoinIcon;
        WinBoxImage.sprite = isClan ? ClanWinChest : NormalWinCoin;
        // For example, 45 gives "45", while 420 or more gives "?".
        string maxMinutesMsg = (totalMinutes < 420) ? totalMinutes.ToString() : "?";
        TimeText.text = Get("Game time: {0} minutes", maxMinutesMsg);
        // The ribbon is only ever switched on here, so for Persian it keeps whatever state it had
        // in the scene.
        if (CurrentLanguage != Language.persian)
        {
            englishWinRibbon.SetActive(true);
        }
        // Cleared so the amount appears only when winAnimation reveals it.
        PrizeText.text = "";
        // && binds tighter than ||, so the test is: (winner is local, or the local index matches
        // the winner's teammate in coop), and the game is not offline.
        if ((winnerTeam.local || localTeamIndex == winnerTeam.GetTeamMateIndex() && match.gameMode == Match.GameMode.coop) && GameController.sceneSetup.isOffline == false)
        {
            AudioManager.PlayWinGame();
            WinnerUsername.text = winnerTeam.displayName + "";
        }
        else
        {
            Debug.LogError("wrong game end result! we shouldn't be here");
            if (GameController.sceneSetup.isOffline)
            {
                AudioManager.PlayWinGame();
            }
            else
            {
                AudioManager.PlayLoseGame();
            }
            WinnerUsername.text = winnerTeam.displayName + "\n";
            WinnerUsername.gameObject.SetActive(true);
        }
        // The object is activated before StartCoroutine because Unity cannot start a coroutine on
        // an inactive object; activating it also runs OnEnable, which turns the blur on.
        gameObject.SetActive(true);
        StartCoroutine(winAnimation());
    }

    void OnEnable()
    {
        blur.enabled = true;
    }

    void OnDisable()
    {
        if (blur != null)
        {
            blur.enabled = false;
        }
    }

    IEnumerator winAnimation()
    {
        var normalScale = container.transform.localScale;
        // x and y start at zero and z stays at 1, so the panel grows from a point.
        var zoomedScale = new Vector3(0, 0, 1);
        container.transform.localScale = zoomedScale;
        const float zoomTime = 0.3f;
        yield return StartCoroutine(Utils.DoOverTime(zoomTime, t => { container.transform.localScale = Vector3.Lerp(zoomedScale, normalScale, t); }, () => { container.transform.localScale = normalScale; }));

        float duration = 0.2f;
        float magnitude = 0.1f;
        float elapsed = 0.0f;
        Vector3 originalPos = container.transform.position;
        // Each frame adds the same random offset in [-0.05, 0.05] to x and y, so the shake is
        // diagonal; it runs for about 0.2 seconds of scaled deltaTime.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float offsetX = UnityEngine.Random.value * magnitude - magnitude / 2;
            container.transform.position = new Vector3(originalPos.x + offsetX, originalPos.y + offsetX, container.transform.position.z);

            yield return new WaitForEndOfFrame();
        }
        container.transform.position = originalPos;
        // A realtime pause, so it is unaffected by Time.timeScale, unlike the shake loop.
        yield return new WaitForSecondsRealtime(0.2f);
        normalScale = PrizeText.transform.localScale;
        // The prize text starts at 5x and shrinks to its saved scale.
        zoomedScale = new Vector3(5, 5, 1);
        PrizeText.transform.localScale = zoomedScale;
        PrizeText.text = prize.ToString();
        yield return StartCoroutine(Utils.DoOverTime(zoomTime, t => { PrizeText.transform.localScale = Vector3.Lerp(zoomedScale, normalScale, t); }, () => { PrizeText.transform.localScale = normalScale; prizeParticles.SetActive(true); }));

        duration = 0.2f;
        magnitude = 0.1f;
        elapsed = 0.0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float offsetX = UnityEngine.Random.value * magnitude - magnitude / 2;
            container.transform.position = new Vector3(originalPos.x + offsetX, originalPos.y + offsetX, container.transform.position.z);

            yield return new WaitForEndOfFrame();
        }
        container.transform.position = originalPos;

        // Set only after every animation step, so earlier collectReward calls do nothing.
        allowedToCollect = true;
    }

    public void collectReward()
    {
        if (allowedToCollect) {
            // Cleared first, so repeated taps cannot start a second coroutine or navigation.
            allowedToCollect = false;
            if (isClanDialog == false)
            {
                StartCoroutine(collectCoin());
            }
            else
            {
                GameController.Instance.GoToMainMenu();
            }
        }
    }

    IEnumerator collectCoin()
    {
        currency.lockUpdate = true;
        currency.gameObject.SetActive(true);
        var normalScale = currency.transform.localScale;
        var zoomedScale = new Vector3(0, 0, 1);
        currency.transform.localScale = zoomedScale;
        // Treats the profile balance as already including the prize. With 150 coins and a prize of
        // 50, it shows 100 and then animates up to 150.
        currency.coinText.text = (UserProfile.instance.coins - prize).ToString();
        yield return StartCoroutine(Utils.DoOverTime(0.2f, t => { currency.transform.localScale = Vector3.Lerp(zoomedScale, normalScale, t); }, () => { currency.transform.localScale = normalScale; }));

        AudioManager.PlayBuyCoin();
        // The main menu loads only from AnimateChange's completion callback.
        currency.AnimateChange(UserProfile.instance.coins - prize, UserProfile.instance.coins, () => GameController.Instance.GoToMainMenu());
    }
}
