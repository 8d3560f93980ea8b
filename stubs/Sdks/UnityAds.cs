// Stand-in of the Unity Ads SDK (UnityEngine.Advertisements): ready once initialized, shows nothing and reports every video as finished.
using System;
using UnityEngine;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback { get; set; }
    }

    public static class Advertisement
    {
        private static bool initialized;

        public static void Initialize(string gameId, bool testMode)
        {
            initialized = true;
        }

        public static bool IsReady(string placementId) => initialized;

        /// <summary>Nothing is shown; the result (Finished, or Failed before Initialize) comes on the next frame.</summary>
        public static void Show(string placementId, ShowOptions showOptions)
        {
            var result = initialized ? ShowResult.Finished : ShowResult.Failed;
            var callback = showOptions?.resultCallback;
            SdkStandIns.SdkRunner.NextFrame(() =>
            {
                Debug.Log("[UnityAds] " + placementId + ": " + result + " (nothing is shown)");
                callback?.Invoke(result);
            });
        }
    }
}
