/*
 * Rewarded video handler built on the TapsellPlus SDK. Init starts the SDK and sets GDPR consent,
 * RequestAd loads an ad and polls until it arrives, fails or times out, and Play shows the held ad
 * and then forgets it. SDK show events reach the caller through invokeCallback, which fires at
 * most once per stored callback.
 */
using System;
using TapsellPlusSDK;
using UnityEngine;

public class TapsellVideoAdHandler : BaseVideoAdHandler
{
	public const string key = "YOUR_TAPSELL_KEY";
	public const string zoneId = "YOUR_TAPSELL_ZONE_ID";
	public const string nativeBannerZoneId = "YOUR_TAPSELL_NATIVE_BANNER_ZONE_ID";

	TapsellPlusAdModel _ad;
	Action<bool,string> _callback;
	void invokeCallback(bool isSuccess, string errorMsg)
    {
		if(_callback != null)
        {
			_callback.Invoke(isSuccess, errorMsg);
			_callback = null;
		}
		else
        {
			print("Tapsell callback is null");
        }
	}
	public override void Init()
    {
		TapsellPlus.Initialize(key, adNetworkName =>
	{

		Debug.Log(adNetworkName + " Initialized Successfully.");

	}, error =>
	{

		Debug.Log("Tapsell Failed to init : " + error);
	});
		
		TapsellPlus.SetGdprConsent(true);
	}

    public override void RequestAd(float timeout, Action<bool> onResult)
    {
		// A loaded but unshown ad is reused, so no new request is sent.
		if(_ad != null)
        {
			onResult(true);
			return;
        }

		// Captured by the error lambda so the polling condition can stop early when the request
		// fails.
		bool failed = false;
		TapsellPlus.RequestRewardedVideoAd(zoneId, ad =>
		{
			_ad = ad;
		},
		error =>
		{
			failed = true;
		});
		
		// Unscaled time keeps the timeout running while Time.timeScale is zero; e.g. timeout 5 at
		// time 10 stops waiting after 15. The result is just whether an ad arrived, so a failure
		// or timeout reports false.
		float expire = Time.unscaledTime + timeout;
		StartCoroutine(Utils.DoAfterCondition(() =>
		{
			onResult(_ad != null);
		}, () => Time.unscaledTime > expire || _ad != null || failed));
	}
    public override void Play(Action<bool, string> onResult)
    {
        if (_ad == null)
        {
			onResult(false, Localize.Get("Something went wrong, please try again"));
			return;
        }

		// Stored before showing so the reward, close and error events can all answer through
		// invokeCallback.
		_callback = onResult;
		print("Tapsell play > going to show ad");
        TapsellPlus.ShowRewardedVideoAd(_ad.responseId, null, ad =>
		{
			invokeCallback(true, null);
		},
        ad =>
        {
            // Closing the ad before it finishes counts as a failed play with a reward hint.
            invokeCallback(false, Localize.Get("You should watch video till the end to get reward"));
        },
        error =>
        {
            invokeCallback(false, Localize.Get(EvvodexUnity.Models.ApiException.UnknownError.Message));
        });
        // Cleared right after the show call, so the next Play fails until RequestAd loads a fresh
        // ad.
        _ad = null;
    }
}
