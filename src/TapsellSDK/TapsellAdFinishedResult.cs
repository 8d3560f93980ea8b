/*
 * Serializable outcome of a shown ad: its ids plus completed and rewarded flags.
 */
using System;

namespace TapsellSDK
{
    [Serializable]
    public class TapsellAdFinishedResult
    {

        public string adId;
        public string zoneId;
        public bool completed;
        public bool rewarded;

    }
}
