/*
 * Mirrors the player's coin balance in a label every frame, and on request runs an animated count
 * from one value to another. While the animation runs, lockUpdate keeps the per-frame refresh from
 * overwriting the counted text. A rising balance also plays a coin particle effect.
 */
using APIConnector;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CurrencyItem : MonoBehaviour
{
    public Text coinText;
    public bool lockUpdate;

    /// <summary>
    /// The running count animation, kept so that a new request or disabling can stop it.
    /// </summary>
    Coroutine changeAnim;

    public ParticleSystem coinParticles;

    private void OnEnable()
    {
        // Disabling stops the coroutine mid-run, which can leave lockUpdate true, so clearing it
        // here brings back the live balance.
        changeAnim = null;
        lockUpdate = false;
    }

    void Update()
    {
        if (lockUpdate)
            return;
        coinText.text = UserProfile.instance.coins.ToString();
    }

    /// <summary>
    /// Only one animation runs at a time: a new call stops the previous one, and that one's action
    /// then never runs.
    /// </summary>
    public void AnimateChange(long fromVal, long toVal, Action action = null)
    {
        if (changeAnim != null)
        {
            StopAllCoroutines();
            var emission = coinParticles.emission;
            emission.enabled = false;
            coinParticles.transform.SetParent(transform);
        }
        changeAnim = StartCoroutine(changeAnimation(fromVal, toVal, action));
    }

    private void OnDisable()
    {
        if (changeAnim != null)
        {
            StopCoroutine(changeAnim);
            var emission = coinParticles.emission;
            emission.enabled = false;
        }
    }

    IEnumerator changeAnimation(long fromVal, long toVal, Action action = null)
    {
        lockUpdate = true;
        var emission = coinParticles.emission;
        if(fromVal < toVal)
        {
            // The particles move to the parent so the label's scaling does not scale them, and
            // they are put back once emission stops (disabling only stops their emission).
            coinParticles.transform.SetParent(transform.parent);
            coinParticles.transform.localScale = Vector3.one;
            emission.enabled = true;
        }
        coinText.text = fromVal.ToString();

        Vector2 startScale = new Vector2(1, 1);
        Vector2 targetScale = new Vector2(1.5f, 1.5f);

        for (int i=0;i<10; i++)
        {
            transform.localScale = Vector2.Lerp(startScale, targetScale, i / 10.0f);
            yield return new WaitForEndOfFrame();
        }
        transform.localScale = targetScale;
        yield return StartCoroutine(Utils.DoOverTime(0.5f, (t) => {
            // Over 0.5 s the label counts linearly, e.g. going from 100 to 300 it reads 200
            // halfway.
            float amount = Mathf.Lerp(fromVal,toVal,t);
            coinText.text = ((int)amount).ToString();
        }, () =>
        {
            // The final text comes from the profile rather than toVal, and the live refresh
            // resumes.
            coinText.text = UserProfile.instance.coins.ToString();
            transform.localScale = new Vector2(1, 1);
            coinText.color = ColorSetter.GetColor(ColorPallete.UIText);
            lockUpdate = false;
        }));
        for (int i = 0; i < 10; i++)
        {
            transform.localScale = Vector2.Lerp(targetScale, startScale, i / 10.0f);
            yield return new WaitForEndOfFrame();
        }
        transform.localScale = startScale;
        if (fromVal < toVal)
        {
            emission.enabled = false;
            coinParticles.transform.SetParent(transform);
            yield return new WaitForSeconds(0.5f);
        }

        if (action != null)
        {
            action();
        }
        
    }
}
