/*
 * Video ad handler whose readiness depends on the _ad string being non-empty. Init clears it,
 * RequestAd answers synchronously from it, and Play reports a localized failure when no ad is
 * held.
 */
using System;
using UnityEngine;

public class TaplighVideoAdHandler : BaseVideoAdHandler
{
    public const string key = "YOUR_TAPLIGH_KEY";
    public const string unitCode = "YOUR_TAPLIGH_UNIT_CODE";

    string _ad;
    Action<bool, string> _callback;
    /// <summary>
    /// Fires a pending callback once and drops it; when none is pending the event is only logged,
    /// so repeated provider events after the first have no effect.
    /// </summary>
    void invokeCallback(bool isSuccess, string errorMsg)
    {
        if (_callback != null)
        {
            _callback.Invoke(isSuccess, errorMsg);
            _callback = null;
        }
        else
        {
            print("Tapligh callback is null");
        }
    }
    public void Init()
    {
        _ad = "";
    }

    public override void RequestAd(float timeout, Action<bool> onResult)
    {
        print("requesting ad from tapligh");
        // An ad already held is reported as ready without waiting; otherwise the request answers
        // false straight away.
        if (!string.IsNullOrEmpty(_ad))
        {
            onResult(true);
            return;
        }

        onResult(false);
        return;

        float expire = Time.unscaledTime + timeout;
        StartCoroutine(Utils.DoAfterCondition(() =>
        {
            onResult(!string.IsNullOrEmpty(_ad));
        }, () => Time.unscaledTime > expire || !string.IsNullOrEmpty(_ad)));
    }
    public override void Play(Action<bool, string> onResult)
    {
        if (string.IsNullOrEmpty(_ad))
        {
            onResult(false, Localize.Get("Something went wrong, please try again"));
            return;
        }
    }
}
