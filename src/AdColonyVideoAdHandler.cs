/*
 * Video ad handler for the BaseVideoAdHandler contract; Init, RequestAd and Play are overridden
 * with empty bodies, so none of them calls its result callback.
 */
using System;
using UnityEngine;

public class AdColonyVideoAdHandler : BaseVideoAdHandler
{
    Action<bool, string> _callback;
    /// <summary>
    /// Hands the stored callback its result at most once, then clears it so later calls do nothing.
    /// </summary>
    void invokeCallback(bool isSuccess, string errorMsg)
    {
        if (_callback != null)
        {
            _callback.Invoke(isSuccess, errorMsg);
            _callback = null;
        }
    }

    const string zoneId = "YOUR_ADCOLONY_ZONE_ID";
    const string zoneId2 = "YOUR_ADCOLONY_ZONE_ID_2";
    const string appId = "YOUR_ADCOLONY_APP_ID";

    public override void Init()
    {
    }

    bool waitingForAd = false;
    public override void RequestAd(float timeout, Action<bool> onResult)
    {
    }
    public override void Play(Action<bool, string> onResult)
    {
    }
}
