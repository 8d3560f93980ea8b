// Stand-in of the TapsellPlus ad SDK (TapsellPlusSDK): shows no ad and reports every rewarded video as watched, on the next frame.
using System;
using UnityEngine;

namespace TapsellPlusSDK
{
    public class TapsellPlusAdModel
    {
        public string zoneId;
        public string responseId;
    }

    public class TapsellPlusErrorModel
    {
        public string zoneId;
        public string errorMessage;
        public override string ToString() => errorMessage;
    }

    public class TapsellPlusAdNetworkError
    {
        public string adNetworkName;
        public string errorMessage;
        public override string ToString() => adNetworkName + ": " + errorMessage;
    }

    public static class TapsellPlus
    {
        private const string AdNetworkName = "TapsellPlus";

        public static void Initialize(string appKey, Action<string> onSuccess, Action<TapsellPlusAdNetworkError> onError)
        {
            Later(() => onSuccess?.Invoke(AdNetworkName));
        }

        public static void SetGdprConsent(bool consent) { }

        /// <summary>Every request is filled at once with a new response id.</summary>
        public static void RequestRewardedVideoAd(string zoneId, Action<TapsellPlusAdModel> onRequestResponse, Action<string> onRequestError)
        {
            var ad = new TapsellPlusAdModel { zoneId = zoneId, responseId = Guid.NewGuid().ToString("N") };
            Later(() => onRequestResponse?.Invoke(ad));
        }

        /// <summary>Nothing is shown: opened, rewarded and closed are reported in that order.</summary>
        public static void ShowRewardedVideoAd(string responseId, Action<TapsellPlusAdModel> onAdOpened,
            Action<TapsellPlusAdModel> onAdRewarded, Action<TapsellPlusAdModel> onAdClosed, Action<TapsellPlusErrorModel> onShowError)
        {
            var ad = new TapsellPlusAdModel { responseId = responseId };
            Later(() =>
            {
                Debug.Log("[TapsellPlus] rewarded video " + responseId + " reported as watched (nothing is shown)");
                onAdOpened?.Invoke(ad);
                onAdRewarded?.Invoke(ad);
                onAdClosed?.Invoke(ad);
            });
        }

        private static void Later(Action action) => SdkStandIns.SdkRunner.NextFrame(action);
    }
}
