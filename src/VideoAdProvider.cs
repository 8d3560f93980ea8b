/// <summary>
/// Rewarded-video ad networks; VideoAdWrapper.create maps each one to its handler type.
/// </summary>
public enum VideoAdProvider
{
    Tapsell,
    UnityAds,
    AdColony,
    Tapligh,
    Test
}
