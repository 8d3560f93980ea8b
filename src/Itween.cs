/*
 * Moves this GameObject with a PositionTween that a coroutine steps once per end of frame.
 * activate starts that coroutine unless it is already running. When the tween reports it has
 * finished, the coroutine can switch the GameObject off and then runs the one-shot callback stored
 * by nextStep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Itween : MonoBehaviour
{
    public PositionTween refPositionTween;

    private bool work;
    private bool deactive;
    private Action selectedAction;

    void Awake()
    {
        refPositionTween = new PositionTween(this.transform);
    }

    IEnumerator update()
    {
        work = true;
        // This first wait lets a caller that calls activate before setting up and playing the
        // tween finish that setup in the same frame.
        yield return new WaitForEndOfFrame();
        while (refPositionTween.Update())
        {
            yield return new WaitForEndOfFrame();
        }
        work = false;
        if (deactive)
        {
            gameObject.SetActive(false);
        }
        if (selectedAction != null)
        {
            Action action = selectedAction;
            // The field is cleared before the call so the callback can register a new next step
            // without that step being wiped.
            selectedAction = null;
            action();
        }
    }

    void OnDisable()
    {
        // Deactivating the GameObject stops its coroutines, so the flag is reset here to let the
        // next activate start a new loop.
        work = false;
    }

    public void nextStep(Action action = null)
    {
        selectedAction = action;
    }

    public void activate(bool state)
    {
        // True means the GameObject is switched off once the current move ends.
        deactive = state;
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);
        if (!work)
            StartCoroutine(update());
    }

    private void OnDrawGizmos()
    {
        if (Application.isPlaying)
            refPositionTween.OnDrawGizmos();
    }
}
