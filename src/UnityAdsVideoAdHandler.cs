/*
 * Plays rewarded Unity Ads videos and turns each show result into a success flag plus a localized
 * message. RequestAd waits for readiness up to a timeout. Play keeps the caller's callback in a
 * field that invokeCallback fires once and then clears.
 */
using System;
using UnityEngine;
using UnityEngine.Advertisements;

public class UnityAdsVideoAdHandler : BaseVideoAdHandler
{
    private Action<bool /* success */, string /* error */> _callback;
    private const string gameId = "YOUR_UNITY_ADS_GAME_ID";

    /// <summary>
    /// Clearing the callback after the call means each Play delivers at most one result, and any
    /// later call does nothing.
    /// </summary>
    private void invokeCallback(bool isSuccess, string errorMsg)
    {
        if (_callback != null)
        {
            _callback.Invoke(isSuccess, errorMsg);
            _callback = null;
        }
    }

    public override void Init()
    {
        Advertisement.Initialize(gameId, false);
    }

    public override void RequestAd(float timeout, Action<bool /* is ready */> onResult)
    {
        print("> unity ad req");
        // Unscaled time ignores Time.timeScale, so a paused game still times out; a timeout of 5
        // at time 10 expires at 15.
        float expire = Time.unscaledTime + timeout;

        StartCoroutine(Utils.DoAfterCondition(() =>
        {
            // Readiness is read again here, so a wait that ended by timeout reports false.
            onResult(Advertisement.IsReady("rewardedVideo"));
        }, () => Time.unscaledTime > expire || Advertisement.IsReady("rewardedVideo")));
    }

    public override void Play(Action<bool /* is done */ , string /* error or warning */> onResult)
    {
        print("> unity ad play");
        _callback = onResult;
        ShowOptions options = new ShowOptions();
        options.resultCallback = res =>
        {
            if (res == ShowResult.Finished)
                invokeCallback(true, null);
            else if (res == ShowResult.Failed)
                invokeCallback(false, Localize.Get("Something went wrong, please try again"));
            else if (res == ShowResult.Skipped)
                invokeCallback(false, Localize.Get("You should watch video till the end to get reward"));
            else // default
                invokeCallback(false, Localize.Get("Something went wrong, please try again"));
        };
        Advertisement.Show("rewardedVideo", options);
    }
}
