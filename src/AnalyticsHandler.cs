// Stand-in for the analytics services the game reports to: every event is only logged.
using UnityEngine;

/// <summary>
/// Every method forwards its own name, taken with nameof, and its arguments in order to log. Each
/// logged line therefore starts with the method name exactly as declared.
/// </summary>
public static class AnalyticsHandler
{
    public enum AppInteractionType { friendly, newsletter, offline, profile, shop }

    public enum AppInteractionGameType { friendly, offline }

    /// <summary>
    /// Enum values are logged by their member names, because string.Join turns each into text with
    /// ToString. For example, EarnedCoins(50, CoinEarnChannel.video_ad) logs "[Analytics]
    /// EarnedCoins 50, video_ad".
    /// </summary>
    public enum CoinEarnChannel { in_app_purchase, instagram, premium_wheel_of_fortune, telegram, twitter, video_ad, wheel_of_fortune, winning_prize }

    public enum SpentCoinsChannel { match }

    /// <summary>
    /// The values follow the name after one space, joined with ", ". With no values, as for
    /// OnLoginAttempt, the line ends with that trailing space.
    /// </summary>
    private static void log(string name, params object[] values)
    {
        Debug.Log("[Analytics] " + name + " " + string.Join(", ", values));
    }

    public static void AppInteraction(AppInteractionType type) => log(nameof(AppInteraction), type);
    public static void AppInteractionGame(AppInteractionGameType type) => log(nameof(AppInteractionGame), type);
    public static void BoughtDie(int id, long price) => log(nameof(BoughtDie), id, price);
    /// <summary>
    /// The part type is logged by its name, for example Gem or ClanSigil, before the id and the
    /// price.
    /// </summary>
    public static void BoughtPiecePart(APIConnector.PiecePartType type, int id, long price) => log(nameof(BoughtPiecePart), type, id, price);
    public static void CustomizedPiece(int shape, int sigil, int gem) => log(nameof(CustomizedPiece), shape, sigil, gem);
    public static void EarnedCoins(long amount, CoinEarnChannel channel) => log(nameof(EarnedCoins), amount, channel);
    public static void EquippedDie(int id) => log(nameof(EquippedDie), id);
    /// <summary>
    /// The bool is logged as True or False, as bool.ToString writes it.
    /// </summary>
    public static void FirstMatchAfterPro(string matchId, long coins, bool proPrizeClaimed) => log(nameof(FirstMatchAfterPro), matchId, coins, proPrizeClaimed);
    /// <summary>
    /// The double price is written with the current culture's ToString, so its decimal separator
    /// follows the device's settings.
    /// </summary>
    public static void InAppPurchase(string sku, double price, string currency) => log(nameof(InAppPurchase), sku, price, currency);
    public static void LeaveGame(string matchId, int minutes, int piecesInDestination) => log(nameof(LeaveGame), matchId, minutes, piecesInDestination);
    public static void OnLoginAttempt() => log(nameof(OnLoginAttempt));
    public static void OnLoginSuccess() => log(nameof(OnLoginSuccess));
    public static void SharedGame() => log(nameof(SharedGame));
    public static void SpentCoins(long amount, SpentCoinsChannel channel, bool proPrizeClaimed) => log(nameof(SpentCoins), amount, channel, proPrizeClaimed);
    public static void ViolationDetected(string identifier) => log(nameof(ViolationDetected), identifier);
    public static void WatchedVideoAd(string provider) => log(nameof(WatchedVideoAd), provider);
    public static void WinGame(string matchId, int minutes) => log(nameof(WinGame), matchId, minutes);
    public static void accountRecoveryClieckedInProfile() => log(nameof(accountRecoveryClieckedInProfile));
    public static void accountRecoveryInProfileYes() => log(nameof(accountRecoveryInProfileYes));
    public static void specialOfferClicked(string id) => log(nameof(specialOfferClicked), id);
    public static void specialOfferShowed(string id) => log(nameof(specialOfferShowed), id);
}
