// Stand-in of the game's server: the shop: items, coin packages and special offers, free coins, video ads, the wheel of fortune, the pro prize.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using APIConnector;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Server
{
    public partial class Account
    {
        public readonly HashSet<string> UsedGiftCodes = new HashSet<string>();
        public readonly HashSet<string> ClaimedGiftSkus = new HashSet<string>();
    }

    /// <summary>
    /// A special offer of Data/offers.json: it expires that many hours after the server starts
    /// </summary>
    public class Offer : SpecialPackage
    {
        public double hours;
    }

    public class GiftCode
    {
        public string code;
        public int coins;
        public int uses;
    }

    public partial class ServerState
    {
        List<SpecialPackage> specialPackages;
        List<GiftCode> giftCodes;

        /// <summary>
        /// Purchase tokens already turned into coins or items: each counts once
        /// </summary>
        public readonly HashSet<string> UsedPurchaseTokens = new HashSet<string>();

        /// <summary>
        /// Stands in for Myket's purchase verification: the tokens Myket issued for each SKU. The
        /// billing stand-in never issues one; a paid store of the tests records its purchases here.
        /// </summary>
        public readonly Dictionary<string, HashSet<string>> MyketReceipts = new Dictionary<string, HashSet<string>>();

        public List<SpecialPackage> SpecialPackages
        {
            get
            {
                lock (Lock)
                    return specialPackages ??= Read<List<Offer>>("offers.json").Select(x =>
                    {
                        x.expiryDate = DateTime.UtcNow.AddHours(x.hours);
                        return (SpecialPackage)x;
                    }).ToList();
            }
        }

        public List<GiftCode> GiftCodes
        {
            get
            {
                lock (Lock)
                    return giftCodes ??= Read<List<GiftCode>>("giftCodes.json");
            }
        }
    }

    public static class Shop
    {
        public static void Map(WebApplication app)
        {
            var serverState = (ServerState)app.Services.GetService(typeof(ServerState));
            serverState.InitDataParts.Add((account, data) => data.specialPackages = serverState.SpecialPackages.Where(x => x.published).ToList());
            // a player who became pro in their games has the pro prize to claim
            serverState.InitDataParts.Add((account, data) =>
            {
                if (account.Profile.isPro && account.Profile.proPrizeState == ProPrizeState.NotPro)
                    account.Profile.proPrizeState = ProPrizeState.Ready;
            });

            Api.Post(app, "/general/buyItem", async context =>
            {
                var account = Api.User(context);
                var (type, id) = await Item(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var owned = Owned(account.Profile, type);
                    var price = Price(state.Catalog, type, id);
                    if (owned.Contains(id))
                        throw new ApiError(400, "already-owned", "You already have this item");
                    if (account.Profile.coins < price)
                        throw new ApiError(400, "not-enough-coins", "Not enough coins");
                    account.Profile.coins -= price;
                    owned.Add(id);
                    return new { done = true, coins = account.Profile.coins };
                }
            });

            Api.Post(app, "/general/equipItem", async context =>
            {
                var account = Api.User(context);
                var (type, id) = await Item(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var profile = account.Profile;
                    if (!Owned(profile, type).Contains(id) && Price(state.Catalog, type, id) > 0)
                        throw new ApiError(400, "not-owned", "You do not have this item");
                    switch (type)
                    {
                        case BuyableItem.BuyableItemType.Shape: profile.shape = id; break;
                        case BuyableItem.BuyableItemType.Sigil: profile.sigil = id; break;
                        case BuyableItem.BuyableItemType.Gem: profile.gem = id; break;
                        case BuyableItem.BuyableItemType.Die: profile.die = id; break;
                        default: throw new ApiError(400, "invalid-item", "This item cannot be equipped");
                    }
                    return new { done = true };
                }
            });

            Api.Post(app, "/general/buyCoinPackageRequest", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<BuyCoinPackageRequest>(context) ?? new BuyCoinPackageRequest();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    if (request.sku == null || !state.Catalog.coinPackages.TryGetValue(request.sku, out var package) || !package.active)
                        throw new ApiError(404, "unknown-package", "This package is not available");
                    Verify(state, account, request.market, request.sku, request.token, package.toman);
                    var added = package.amount + package.extra;
                    account.Profile.coins += added;
                    return new BuyCoinPackageResponse { done = true, addedCoin = added };
                }
            });

            Api.Post(app, "/general/specialBuyRequest", async context =>
            {
                var account = Api.User(context);
                var request = await Api.Body<BuySpecialPackageRequest>(context) ?? new BuySpecialPackageRequest();
                var state = Api.State(context);
                var offers = state.SpecialPackages;
                lock (state.Lock)
                {
                    var pack = offers.FirstOrDefault(x => x.id == request.packId && x.published);
                    if (pack == null || pack.targetSku != request.sku)
                        throw new ApiError(404, "unknown-offer", "This offer is not available");
                    if (pack.expiryDate <= DateTime.UtcNow)
                        throw new ApiError(400, "offer-expired", "This offer has expired");
                    var bought = account.Profile.bought_special_packages ??= new List<string>();
                    if (bought.Contains(pack.id.ToString()))
                        throw new ApiError(400, "offer-bought", "You have already bought this offer");
                    Verify(state, account, request.market, request.sku, request.token, pack.toman);

                    var response = new BuySpecialPackageResponse { done = true, addedItems = new List<BuyableItem>() };
                    foreach (var item in pack.items)
                    {
                        if (item.type == SpecialPackage.Item.Type.Coin)
                            response.addedCoin += item.coins ?? 0;
                        else if (item.bitem != null && !Owned(account.Profile, item.bitem.type).Contains(item.bitem.id))
                        {
                            Owned(account.Profile, item.bitem.type).Add(item.bitem.id);
                            response.addedItems.Add(item.bitem);
                        }
                    }
                    account.Profile.coins += response.addedCoin;
                    bought.Add(pack.id.ToString());
                    response.bought_special_packages = bought.ToList();
                    return response;
                }
            });

            Api.Post(app, "/general/claimVideoAdPrize", async context =>
            {
                var account = Api.User(context);
                var provider = (string)(await Api.Body<JObject>(context))?["provider"];
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var catalog = state.Catalog;
                    if (!catalog.videoAdProviders.Any(x => x.ToString() == provider))
                        throw new ApiError(400, "unknown-provider", "Unknown video provider");
                    var profile = account.Profile;
                    if (DateTime.UtcNow >= profile.nextAvailableVideo)
                    {
                        profile.videoAdCounter = 0;
                        profile.nextAvailableVideo = DateTime.UtcNow.AddHours(24);
                    }
                    if (profile.videoAdCounter >= catalog.videoAdDailyLimit)
                        throw new ApiError(400, "video-limit", "You have reached your daily limit for video ads");
                    profile.videoAdCounter++;
                    profile.coins += catalog.videoAdPrize;
                    return catalog.videoAdPrize;
                }
            });

            Api.Post(app, "/general/claimFreePackage", async context =>
            {
                var account = Api.User(context);
                var pack = await Api.Body<Catalog.FreePackage>(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var used = account.Profile.usedFreePackages ??= new List<Catalog.FreePackage>();
                    if (pack == Catalog.FreePackage.BecomePro || !Enum.IsDefined(typeof(Catalog.FreePackage), pack))
                        throw new ApiError(400, "invalid-package", "This package cannot be claimed here");
                    if (used.Contains(pack))
                        throw new ApiError(400, "package-used", "You have already got this prize");
                    used.Add(pack);
                    account.Profile.coins += state.Catalog.GetFreePackagePrize(pack);
                    return new { done = true };
                }
            });

            Api.Post(app, "/general/useGiftCode", async context =>
            {
                var account = Api.User(context);
                var code = ((string)await Api.Body(context) ?? "").Trim();
                var state = Api.State(context);
                var codes = state.GiftCodes;
                lock (state.Lock)
                {
                    var gift = codes.FirstOrDefault(x => string.Equals(x.code, code, StringComparison.OrdinalIgnoreCase));
                    if (gift == null)
                        throw new ApiError(404, "invalid-gift-code", "Invalid gift code");
                    if (account.UsedGiftCodes.Contains(gift.code))
                        throw new ApiError(400, "gift-code-used", "You have already used this gift code");
                    if (gift.uses <= 0)
                        throw new ApiError(400, "gift-code-expired", "This gift code has expired");
                    gift.uses--;
                    account.UsedGiftCodes.Add(gift.code);
                    account.Profile.coins += gift.coins;
                    return (long)gift.coins;
                }
            });

            Api.Post(app, "/general/useReferralCode", async context =>
            {
                var account = Api.User(context);
                var code = ((string)await Api.Body(context) ?? "").Trim();
                var state = Api.State(context);
                Account referrer;
                int prize;
                lock (state.Lock)
                {
                    referrer = state.Accounts.Values.FirstOrDefault(x => string.Equals(x.Profile?.referralCode, code, StringComparison.OrdinalIgnoreCase));
                    if (code.Length == 0 || referrer == null)
                        throw new ApiError(404, "invalid-referral-code", "Invalid referral code");
                    if (referrer == account)
                        throw new ApiError(400, "own-referral-code", "You cannot use your own referral code");
                    if (account.Profile.usedReferral)
                        throw new ApiError(400, "referral-used", "You have already used a referral code");
                    prize = state.Catalog.referralPrize;
                    account.Profile.usedReferral = true;
                    account.Profile.coins += prize;
                    referrer.Profile.coins += prize;
                }
                Push.Send(state, referrer.UserId, "profileUpdate", new { coins = referrer.Profile.coins });
                Social.SendInboxMessage(state, referrer, "Referral", $"{account.Profile.displayName} used your referral code: you got {prize} coins!");
                return prize;
            });

            Api.Post(app, "/general/claimWheelOfFortune", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var wheel = account.Profile.wheelOfFortune ??= new UserWheelOfFortune();
                    var catalog = state.Catalog.wheelOfFortune;
                    if (wheel.nextAvailableDate > DateTime.UtcNow)
                        throw new ApiError(400, "wheel-not-ready", "The wheel of fortune is not ready yet");
                    account.Profile.coins += catalog.items[wheel.item];
                    wheel.item = Random.Shared.Next(catalog.items.Count);
                    wheel.nextAvailableDate = DateTime.UtcNow.AddHours(catalog.durationHours);
                    return new { profile = new { coins = account.Profile.coins, wheelOfFortune = wheel } };
                }
            });

            Api.Post(app, "/general/buyPremiumWOF", async context =>
            {
                var account = Api.User(context);
                var body = await Api.Body<JObject>(context) ?? new JObject();
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var wheel = state.Catalog.premiumWheelOfFortune;
                    if ((string)body["sku"] != wheel.sku)
                        throw new ApiError(404, "unknown-package", "This package is not available");
                    Verify(state, account, (string)body["market"], wheel.sku, (string)body["token"], wheel.toman);
                    var index = Random.Shared.Next(wheel.items.Count);
                    account.Profile.coins += wheel.items[index];
                    return new { index };
                }
            });

            Api.Post(app, "/general/claimProPrize", async context =>
            {
                var account = Api.User(context);
                var state = Api.State(context);
                lock (state.Lock)
                {
                    var profile = account.Profile;
                    if (profile.isPro && profile.proPrizeState == ProPrizeState.NotPro)
                        profile.proPrizeState = ProPrizeState.Ready;
                    if (profile.proPrizeState != ProPrizeState.Ready)
                        throw new ApiError(400, "no-pro-prize", profile.proPrizeState == ProPrizeState.Claimed ? "You have already got this prize" : "Play more online games to become a pro player");
                    if (account.Igc?.guest ?? profile.guest)
                        throw new ApiError(400, "guest", "Link your Email or Telegram first to get this prize");
                    profile.proPrizeState = ProPrizeState.Claimed;
                    profile.coins += state.Catalog.GetFreePackagePrize(Catalog.FreePackage.BecomePro);
                    return new { done = true };
                }
            });
        }

        /// <summary>
        /// Checks a purchase the client made in a store before it turns into coins or items: a
        /// gift SKU is free once per player; a Myket token must be one Myket issued for the SKU; a
        /// web payment must be a paid payment of the player for the SKU. Each token counts once.
        /// Call inside the state's lock.
        /// </summary>
        static void Verify(ServerState state, Account account, string market, string sku, string token, int toman)
        {
            if (market == "gift")
            {
                if (!sku.Contains("gift") || toman != 0)
                    throw new ApiError(400, "invalid-purchase", "Invalid Transaction");
                if (!account.ClaimedGiftSkus.Add(sku))
                    throw new ApiError(400, "gift-used", "You have already got this gift");
                return;
            }
            if (string.IsNullOrEmpty(token) || state.UsedPurchaseTokens.Contains(token))
                throw new ApiError(400, "invalid-purchase", "Invalid Transaction");
            bool paid = market switch
            {
                "myket" => state.MyketReceipts.TryGetValue(sku, out var tokens) && tokens.Contains(token),
                "igcwebmarket" => Payments.IsPaid(state, account, sku, token),
                _ => false
            };
            if (!paid)
                throw new ApiError(400, "invalid-purchase", "Invalid Transaction");
            state.UsedPurchaseTokens.Add(token);
        }

        static int Price(Catalog catalog, BuyableItem.BuyableItemType type, int id)
        {
            var found = type switch
            {
                BuyableItem.BuyableItemType.Shape => catalog.shapes.TryGetValue(id, out var p) ? p.price : (int?)null,
                BuyableItem.BuyableItemType.Sigil => catalog.sigils.TryGetValue(id, out var p) ? p.price : null,
                BuyableItem.BuyableItemType.Gem => catalog.gems.TryGetValue(id, out var p) ? p.price : null,
                BuyableItem.BuyableItemType.Die => catalog.dice.TryGetValue(id, out var d) ? d.price : null,
                BuyableItem.BuyableItemType.ChatPack => catalog.chatPackages.TryGetValue(id, out var c) ? c.price : null,
                _ => null
            };
            return found ?? throw new ApiError(404, "unknown-item", "This item is not in the shop");
        }

        /// <summary>
        /// The item a buy or equip request names
        /// </summary>
        static async Task<(BuyableItem.BuyableItemType type, int id)> Item(HttpContext context)
        {
            var body = await Api.Body<JObject>(context) ?? new JObject();
            return (body["type"].ToObject<BuyableItem.BuyableItemType>(Newtonsoft.Json.JsonSerializer.Create(Api.Settings)), (int)body["id"]);
        }

        /// <summary>
        /// The player's list of owned items of the type
        /// </summary>
        public static List<int> Owned(UserProfile profile, BuyableItem.BuyableItemType type) => type switch
        {
            BuyableItem.BuyableItemType.Shape => profile.ownedShapes ??= new List<int>(),
            BuyableItem.BuyableItemType.Sigil => profile.ownedSigils ??= new List<int>(),
            BuyableItem.BuyableItemType.Gem => profile.ownedGems ??= new List<int>(),
            BuyableItem.BuyableItemType.Die => profile.ownedDice ??= new List<int>(),
            BuyableItem.BuyableItemType.ChatPack => profile.ownedChatPackages ??= new List<int>(),
            _ => throw new ApiError(400, "invalid-item", "This item is not sold here")
        };
    }
}
