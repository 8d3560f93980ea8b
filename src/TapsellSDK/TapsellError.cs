/*
 * Serializable record of an error message and the zone it came from.
 */
using System;

namespace TapsellSDK
{
    [Serializable]
    public class TapsellError
    {

        public string error;
        public string zoneId;

    }
}
