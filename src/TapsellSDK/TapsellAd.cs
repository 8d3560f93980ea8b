/*
 * Serializable record pairing an ad id with its zone id.
 */
using System;

namespace TapsellSDK
{
    [Serializable]
    public class TapsellAd
    {

        public string adId;
        public string zoneId;

    }
}
