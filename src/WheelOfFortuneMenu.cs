/*
 * Wheel of fortune menu with a free wheel and a paid premium wheel. Start lays out eight equal
 * sectors and their prize labels, sets the price text and resumes a purchase still marked pending
 * in PlayerPrefs. RotateWheel spins the free wheel to the prize index the profile already holds,
 * or on the premium wheel asks for confirmation and buys a spin whose prize index comes from the
 * server. rotate turns the wheel onto the prize sector and claims it, prizeJuice shakes the view
 * and announces the prize, and flip swaps between the two wheel faces. handleTimeout offers to
 * keep waiting while a purchase stays pending, carrying its count across an app pause.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using APIConnector;
using DG.Tweening;
using Newtonsoft.Json.Linq;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class WheelOfFortuneMenu : MonoBehaviour
{
    /// <summary>
    /// Degrees turned per 0.02 s tick at spin start; the step eases to finalRotationStep over
    /// minRotationDuration seconds.
    /// </summary>
    public float initialRotationStep = 22f;
	public float finalRotationStep = 5f;
	public float minRotationDuration = 2f;
	/// <summary>
	/// The arrow animation speed runs from 3x down to 0.5x this value as the spin slows.
	/// </summary>
	public float indicatorAnimationMultiplier = 2f;
    public PersianText priceText;
    public Animator indicatorArrow;
    public GameObject prizeParticles;
    public ParticleSystem indicatorSpark;
    public GameObject container;
    public Transform wheel;
    public CurrencyItem currency;
	public Image frameImage;
	public Image wheelImage;
	public Sprite normalFrameSprite;
	public Sprite normalWheelSprite;
	public Sprite premiumFrameSprite;
	public Sprite premiumWheelSprite;
	private bool premiumWheel = false;
    
    /// <summary>
    /// Centre angle of each of the eight sectors, filled in Start.
    /// </summary>
    private float[] angles;
    private string priceTagStr; //I have to store price when premium wheel is shown in 'priceText' because 'Purchasing fail' translation which is seted 
    //on price text could be wrong if the User press 'Purchase' button before 'Unity ads' add sdk initialize completly and purchase system can find the item in play store. 
    //In that case I must recover price text if it is stolen by it's translation raw text. : )
    private float RemainingAngle;
    private float CurrentRemainingAngle;
    private float Step;
    public PersianText[] itemTexts = new PersianText[8];

    /// <summary>
    /// Coroutines started for spins, prizes and flips are recorded here.
    /// </summary>
    private List<Coroutine> onDisableRoutines = new List<Coroutine>();
    
    /// <summary>
    /// Every activation starts on the free wheel and reruns Start's setup.
    /// </summary>
    private void OnEnable()
    {
        premiumWheel = false;
        Start();
    }
    private void Start()
    {
        angles = new float[8];
        // Eight sectors of 45 degrees, each angle a sector centre; e.g. sector 0 sits at 22.5 and
        // sector 7 at 337.5.
        float angle = 360f / angles.Length;
        for (int i = 0; i < angles.Length; i++)
        {
            angles[i] = i * angle + angle / 2;
        }
        for (int i = 0; i < itemTexts.Length; i++)
        {
            // Labels and catalog items share indices, so the catalog list needs at least as many
            // entries as itemTexts.
            itemTexts[i].text = Catalog.instance.wheelOfFortune.items[i].ToString() ?? "";
        }
        
        priceText.text = Localize.Get("Free");
        // A premium purchase whose server reply never cleared the pending key is retried: the
        // wheel flips to premium, the purchase runs again and the timeout watch restarts.
        if (PlayerPrefs.GetString("PendingPurchase", "") == Catalog.instance.premiumWheelOfFortune.sku)
        {
            changeWheel(true);
            purchaseAndUse();
            handleTimeoutHelper(20);
        }

        updatePriceTag();
    }
    
    /// <summary>
    /// Builds a fallback price from the catalog, in toman or in dollars from cents (e.g. 199 cents
    /// gives "$ 1.99"), then asks IAPHandler for the store price.
    /// </summary>
    private void updatePriceTag()
    {
        string priceTag = "?";
        var item = Catalog.instance.premiumWheelOfFortune;
        if (IAPHandler.Instance.IsToman)
        {
            priceTag = Localize.Get("{0} T", item.toman);
        }
        else
        {
            priceTag = $"$ {(item.cents / 100f).ToString("F2")}";
        }
        priceTagStr = priceTag;
        
        IAPHandler.Instance.GetPriceTag(Catalog.instance.premiumWheelOfFortune.sku, priceTag, priceTag2 =>
        {
            // Unity's overloaded comparison makes this false once the menu has been destroyed, so
            // a late reply does nothing; the visible text changes only while the premium wheel is
            // shown, otherwise flip applies priceTagStr later.
            if (this != null && priceText != null)
            {
                priceTagStr = priceTag2;
                if(premiumWheel)
                    priceText.text = priceTag2;
            }
        });
    }

    /// <summary>
    /// Marks the premium SKU pending before calling the server, so Start can resume the purchase if
    /// no reply arrives; the key is cleared on any reply. On success the server's item index
    /// chooses the premium prize.
    /// </summary>
    private void purchaseAndUse()
    {
        Menu.Instance.setLoading(true);
        PlayerPrefs.SetString("PendingPurchase", Catalog.instance.premiumWheelOfFortune.sku);
        PlayerPrefs.Save();
        handleTimeoutHelper(20);
        ApiConnector.Instance.BuyPremiumWheelOfFortune((error, itemIndex) =>
        {
            Menu.Instance.setLoading(false);
            PlayerPrefs.DeleteKey("PendingPurchase");
            PlayerPrefs.Save();
            if (error == null)
            {
                onDisableRoutines.Add(StartCoroutine(rotate(itemIndex)));
            }
            else
            {
                Dialog.OpenDefault(error?.ToString() ?? "");
            }
        });
    }

    /// <summary>
    /// Ignored while a spin runs. Free spins use the prize index stored in the profile; premium
    /// spins need confirmation, and declining closes the menu.
    /// </summary>
    public void RotateWheel()
    {
        if (isRotating)
            return;

        if (premiumWheel)
        {
            var priceTag = priceText.RawText;
            Dialog.OpenDefaultYesNo(Localize.Get("Do you want to try your luck in the premium wheel of fortune with {0}", 
                priceTag),
                purchaseAndUse, () =>
                {
                    Menu.Instance.popMenu(gameObject);
                });
        }
        else
        {
            onDisableRoutines.Add(StartCoroutine(rotate(UserProfile.instance.wheelOfFortune.item)));
        }
    }

    bool isRotating = false;
    /// <summary>
    /// Spins in two phases at one tick per 0.02 s of real time: first for minRotationDuration
    /// seconds with an easing step, then slowing towards the prize sector's centre before snapping
    /// onto it. A click, arrow trigger and spark fire whenever the wheel passes a sector divider.
    /// </summary>
    private IEnumerator rotate(int prizeIndex)
    {
        isRotating = true;
        var prize = premiumWheel ? 
            Catalog.instance.premiumWheelOfFortune.items[prizeIndex] : 
            Catalog.instance.wheelOfFortune.items[prizeIndex];
        var triggerHash = Animator.StringToHash("move");
        wheel.eulerAngles = Vector3.zero;
        wheel.gameObject.SetActive(true);

        float t = Time.unscaledTime;
        float elapsedTime = 0;
        
        float step = initialRotationStep;
        float dividerStep = 360f/angles.Length;

        while (elapsedTime < minRotationDuration)
        {
            var angles = wheel.localEulerAngles;
            angles.z += step;
            wheel.localEulerAngles = angles;
            // A divider was crossed this tick when the angle modulo 45 is at most the step; e.g.
            // step 22 and angle 48 give 3, so a click plays.
            if (angles.z % dividerStep <= step)
            {
                AudioManager.PlayWheel();
                // At the initial step InverseLerp gives 0 and the arrow runs at 3x the multiplier;
                // at the final step it runs at 0.5x.
                indicatorArrow.speed =
                    indicatorAnimationMultiplier *
                    Mathf.Lerp(3f, 0.5f, Mathf.InverseLerp(initialRotationStep, finalRotationStep, step));
                indicatorArrow.SetTrigger(triggerHash);
                indicatorSpark.Emit(1);
            }

            yield return new WaitForSecondsRealtime(0.02f);

            elapsedTime = Time.unscaledTime - t;
            // Step eases linearly with elapsed real time; e.g. halfway through 2 s, with steps 22
            // and 5, it is 13.5.
            step = Mathf.Lerp(initialRotationStep, finalRotationStep, elapsedTime / minRotationDuration);
            Step = step;
        }

        // Absolute shortest angle between the wheel and the prize sector's centre; e.g. wheel at
        // 300 and target 22.5 give 82.5. It scales the slowdown below.
        var remainingAngle = Mathf.Abs(Mathf.DeltaAngle(wheel.localEulerAngles.z, angles[prizeIndex]));

        var currentRemainingAngle = remainingAngle;
        float stopStep = step;
        // The loop ends once the remaining distance fits within one step.
        while (currentRemainingAngle > step)
        {
            var angles = wheel.localEulerAngles;
            // Step shrinks with the remaining distance, from the first phase's last step down to
            // 0.15 degrees; e.g. 45 of 90 degrees left with stopStep 5 gives 2.575. Lerp clamps
            // the ratio, so while the distance exceeds the starting one the step stays at full
            // speed.
            step = Mathf.Lerp(0.15f, stopStep, currentRemainingAngle / remainingAngle);
            Step = step;
            RemainingAngle = remainingAngle;
            CurrentRemainingAngle = currentRemainingAngle;
            angles.z += step;
            wheel.localEulerAngles = angles;
            if (angles.z % dividerStep <= step)
            {
                AudioManager.PlayWheel();
                indicatorArrow.SetTrigger(triggerHash);
                indicatorSpark.Emit(1);
            }

            yield return new WaitForSecondsRealtime(0.02f);

            // this.angles is the sector table; the loop's local angles hides it.
            currentRemainingAngle = Mathf.Abs(Mathf.DeltaAngle(wheel.localEulerAngles.z, this.angles[prizeIndex]));
        }
        
        var finalAngles = wheel.localEulerAngles;
        // Snaps onto the exact sector centre, removing any leftover fraction of a step.
        finalAngles.z = angles[prizeIndex];
        wheel.localEulerAngles = finalAngles;

        // The coin display's lockUpdate is set before the claim; prizeJuice later animates the
        // coins from the old total to the new one.
        currency.lockUpdate = true;
        if (premiumWheel)
            ApiConnector.Instance.UsePremiumWheelOfFortuneEconomy(prizeIndex);
        else
            ApiConnector.Instance.ClaimWheelOfFortune();
        onDisableRoutines.Add(StartCoroutine(prizeJuice(prize)));
        // isRotating stays true for one more second, so no new spin starts while the prize is
        // announced.
        yield return new WaitForSecondsRealtime(1f);

        isRotating = false;
    }

    /// <summary>
    /// After a short pause plays the prize sounds, shakes the container for about 0.2 s, restores
    /// its position, then shows the prize dialog; a zero prize is announced as empty.
    /// </summary>
    private IEnumerator prizeJuice(int prize)
    {
        yield return new WaitForSecondsRealtime(0.2f);
        AudioManager.PlayWOFPrize();
        prizeParticles.SetActive(true);

        AudioManager.PlayNotification();
        float duration = 0.2f;
        float magnitude = 0.1f;
        float elapsed = 0.0f;
        Vector3 originalWOFPos = container.transform.position;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Offset lies between -0.05 and 0.05; x accumulates offsets while y jitters around the
            // original, and both are reset after the loop.
            float offset = (Random.value * magnitude) - magnitude / 2;
            container.transform.position = new Vector3(container.transform.position.x + offset, originalWOFPos.y + offset,
                container.transform.position.z);

            yield return new WaitForEndOfFrame();
        }

        container.transform.position = originalWOFPos;

        yield return new WaitForSecondsRealtime(0.5f);
        
        Menu.Instance.WOFShortCut.SetActive(false);
        
        var message = Localize.Get("You have won {0} coins!", prize);

        if (prize == 0)
        {
            message = Localize.Get("Empty!");
        }

        // Confirming a non-zero prize animates coins from coins minus prize up to coins; a premium
        // prize then closes the menu, and after a free spin the wheel flips to the premium face.
        Dialog.OpenDefault(message, Localize.Get("OK"), () =>
        {
            if (prize != 0)
            {
                AudioManager.PlayBuyCoin();
                if (premiumWheel)
                {
                    OverlayCanvas.instance.touchBlocker.SetActive(true);
                    currency.AnimateChange(UserProfile.instance.coins - prize, UserProfile.instance.coins, () =>
                    {
                        Menu.Instance.popMenu(this.gameObject);
                    });
                }
                else
                    currency.AnimateChange(UserProfile.instance.coins - prize, UserProfile.instance.coins);
                prizeParticles.SetActive(false);
            }

            if (!premiumWheel)
            {
                // premiumWheel is false here, so this always flips to premium.
                changeWheel(!premiumWheel);
            }
        });
    }

    /// <summary>
    /// premiumWheel is set at once so flip, reading it midway, writes the matching price text.
    /// </summary>
    public void changeWheel(bool toPremium)
    {
        premiumWheel = toPremium;
        if(toPremium)
        {
            onDisableRoutines.Add(StartCoroutine(flip(premiumWheelSprite, premiumFrameSprite, Catalog.instance.premiumWheelOfFortune.items)));
        }
        else
        {
            onDisableRoutines.Add(StartCoroutine(flip(normalWheelSprite, normalFrameSprite, Catalog.instance.wheelOfFortune.items)));
        }
    }

    /// <summary>
    /// Turns the container 90 degrees about Y over six frames until edge-on, swaps sprites, prize
    /// labels and price text while hidden, then turns back over six frames. The angle is snapped to
    /// 90 and then 0 after each half.
    /// </summary>
    private IEnumerator flip(Sprite targetWheel, Sprite targetFrame, List<int> targetPrize)
    {
        int frames = 6;
        Vector3 wofAngles = container.transform.eulerAngles;
        for(int i = 0; i < frames; ++i)
        {
            container.transform.Rotate(Vector3.up, (90/frames));
            yield return new WaitForEndOfFrame();
        }
     
        wofAngles.y = 90;
        container.transform.eulerAngles = wofAngles;
        wheelImage.sprite = targetWheel;
        frameImage.sprite = targetFrame;

        for (int i = 0; i < itemTexts.Length; i++)
        {
            itemTexts[i].text = targetPrize[i].ToString() ?? "";
        }
        if(premiumWheel)
        {
            priceText.text = priceTagStr;
        }
        else
        {
            priceText.text = Localize.Get("Chance");
        }

        for(int i = 0; i < frames; ++i)
        {
            container.transform.Rotate(Vector3.up, (-90/frames));
            yield return new WaitForEndOfFrame();
        }
        wofAngles.y = 0;
        container.transform.eulerAngles = wofAngles;
    }

    private Coroutine timeoutRoutine;
    /// <summary>
    /// Does nothing when the remote setting ignoreTimeOutHelper is true; otherwise restarts the
    /// watch, stopping any earlier one so only one runs.
    /// </summary>
    public void handleTimeoutHelper(int timeout)
    {
        bool ignoreTimeOutHelper = (bool)ApiConnector.Instance.GetRemoteSettings("ignoreTimeOutHelper", false);
        if (ignoreTimeOutHelper)
            return;
        
        if (timeoutRoutine != null)
            StopCoroutine(timeoutRoutine);
        timeoutRoutine = StartCoroutine(handleTimeout(timeout));
    }
    /// <summary>
    /// Waits timeout seconds, then up to timeout more seconds checking once a second for an app
    /// pause; on pause it records the seconds left (e.g. 20 at i = 5 leaves 15) and stops counting.
    /// Then, if loading is still shown and the premium purchase is pending, it asks whether to
    /// wait: yes restarts the watch, no drops the pending key and hides loading.
    /// </summary>
    private IEnumerator handleTimeout(int timeout)
    {
        yield return new WaitForSeconds(timeout);
        for (int i = 0; i < timeout; i++)
        {
            yield return new WaitForSeconds(1);
            if(isPaused)
            {
                timerAfterFocus = timeout - i;
                break;
            }
        }
        if (OverlayCanvas.instance.loadingPage.activeInHierarchy && PlayerPrefs.GetString("PendingPurchase", "") == Catalog.instance.premiumWheelOfFortune.sku)
        {
            var d = Dialog.OpenDefaultYesNo(Localize.Get("Do you want to wait more?"), () =>
            {
                handleTimeoutHelper(timeout);
            }, () =>
            {
                PlayerPrefs.DeleteKey("PendingPurchase");
                PlayerPrefs.Save();
                OverlayCanvas.setLoading(false);
            });
            OverlayCanvas.instance.putDialogueOnLoading(d);
        }
    }

    bool isPaused = false;
    int timerAfterFocus = 0;
    /// <summary>
    /// Only records the pause; resuming is handled when focus returns.
    /// </summary>
    private void OnApplicationPause(bool isGamePause)
    {
        if(isGamePause)
        {
            isPaused = true;
        }
    }

    /// <summary>
    /// After a pause, focus restarts the watch with the seconds handleTimeout recorded, provided a
    /// purchase is still pending.
    /// </summary>
    private void OnApplicationFocus(bool isGameFocus)
    {
        if(isGameFocus && isPaused)
        {
            isPaused = false;
            if(timerAfterFocus > 0)
            {
                if(PlayerPrefs.HasKey("PendingPurchase"))
                {
                    handleTimeoutHelper(timerAfterFocus);
                }
            }
        }
    }
}
