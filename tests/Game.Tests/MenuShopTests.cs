/*
 * Gives menu tests a Myket store that accepts every payment, helpers that drive a phone on the
 * main menu and read the server's side, and tests that follow the shop and the free-coins pages
 * through to the server's accounts. PayWithMyket loads PaidMyketStore into the phone's own load
 * context and points its static Paid callback at the server's receipts, so tokens it hands out
 * pass the server's check. Each test starts a TestServer and a phone, calls client methods or
 * touches buttons, and answers dialogs through MenuPhone.Answer. It then checks the coins and
 * items in both the client's profile and the server's account. The server's state is changed only
 * under server.State.Lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Loader;
using System.Text;
using APIConnector;
using MyketPlugin;
using Newtonsoft.Json;
using Server;
using Xunit;

/// <summary>
/// A Myket store that takes every payment; like Myket's own records, the server's receipts get
/// each purchase token it hands out
/// </summary>
public sealed class PaidMyketStore : IMyketStore
{
    /// <summary>
    /// Purchase calls this without a null check, so it must be set before any purchase;
    /// PayWithMyket sets it on the copy loaded into the phone's context, not on this one.
    /// </summary>
    public static Action<string, string> Paid;

    /// <summary>
    /// Returns null, as Purchase and Consume also do on every call; with this store installed, the
    /// tests see purchases succeed.
    /// </summary>
    public string Connect(string publicKey) => null;

    public string Purchase(string productId, string developerPayload, out MyketPurchase purchase)
    {
        // The product id and payload are passed back unchanged, and the token is a new GUID in "N"
        // form (32 hex digits, no hyphens), so no two purchases share a token.
        purchase = new MyketPurchase { ProductId = productId, DeveloperPayload = developerPayload, PurchaseToken = Guid.NewGuid().ToString("N") };
        // The token is reported before Purchase returns, so it is already in the server's receipts
        // when the client sends it for checking.
        Paid(productId, purchase.PurchaseToken);
        return null;
    }

    /// <summary>
    /// The consumed purchase carries only the product id, with no token or payload.
    /// </summary>
    public string Consume(string productId, out MyketPurchase purchase)
    {
        purchase = new MyketPurchase { ProductId = productId };
        return null;
    }
}

/// <summary>
/// What the menu's tests share: a phone on the main menu, its dialogs and the server's side
/// </summary>
static class MenuPhone
{
    /// <summary>
    /// Passing the DataDir of a disposed phone starts the app again on the same saved data, which
    /// the tests use as a restart; the assertion prints the screen if the top bar never shows.
    /// </summary>
    public static Phone Start(string dataDir = null)
    {
        var phone = new Phone(dataDir);
        Assert.True(phone.WaitFor("Menu/Main/TopBar"), phone.Screen());
        return phone;
    }

    /// <summary>
    /// Looks up the server's account by the userId the client holds; tests keep its Profile and
    /// poll it, so later server changes are seen through the same object.
    /// </summary>
    public static Account Account(TestServer server, Phone phone) =>
        server.State.Find((string)phone.Get("APIConnector.UserProfile", "instance", "userId"));

    /// <summary>
    /// Waits until the shop's three part selectors have their tiles
    /// </summary>
    public static void PiecesReady(Phone phone)
    {
        // Index 0 to 2 are the three selectors; the tests then scroll their tiles, which needs
        // them ready.
        dynamic scrolls = phone.Get("Menu", "_instance", "shopManager", "selectorScrolls");
        Assert.True(phone.Until(() => scrolls[0].isReady && scrolls[1].isReady && scrolls[2].isReady));
    }

    /// <summary>
    /// Waits until the page transitions are over and touches reach the menu again
    /// </summary>
    public static void Idle(Phone phone) =>
        Assert.True(phone.Until(() => !(bool)phone.Get("OverlayCanvas", "instance", "touchBlocker", "activeSelf")));

    /// <summary>
    /// The coins as the client knows them, which can differ from the server's account until the
    /// client refreshes.
    /// </summary>
    public static long Coins(Phone phone) => (long)phone.Get("APIConnector.UserProfile", "instance", "coins");

    /// <summary>
    /// Waits for a dialog with the text and touches its button with the label
    /// </summary>
    public static void Answer(Phone phone, string text, string button)
    {
        // WaitFor first, so the screen read next already holds the dialog; the screen is the
        // failure message.
        Assert.True(phone.WaitFor(text), phone.Screen());
        // Screen lines read as "path [button] "label"", and requiring "Dialogs/" keeps a button
        // with the same label elsewhere on screen from being picked; First throws if no dialog
        // button has the label.
        var line = phone.Screen().Split('\n').First(x => x.Contains("Dialogs/") && x.Contains($"[button] \"{button}\""));
        // The path is the first space-separated word of the trimmed line.
        phone.Do("click " + line.Trim().Split(' ')[0]);
    }

    /// <summary>
    /// Posts to the api as the player, as a client other than the game could
    /// </summary>
    public static (int, string) Post(TestServer server, Account account, string path, object body)
    {
        // Read under the lock because the server changes its tokens while the test runs.
        string token;
        lock (server.State.Lock)
            token = server.State.Tokens.First(x => x.Value.UserId == account.UserId && x.Value.ValidUntil > DateTime.UtcNow).Key;
        // A synchronous send, so the status and body are known when the helper returns; a null
        // body is serialized as the JSON text null.
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, server.State.ApiUrl + path)
        {
            Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
        };
        // The bearer token makes the server treat the request as the player's, just as the game's
        // own calls are.
        request.Headers.Add("Authorization", "Bearer " + token);
        using var response = http.Send(request);
        // The status is returned as a number and the body as text, so tests can check both a 400
        // and the server's error message.
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>
    /// Installs the paid store in the phone's billing, through the phone's own copy of the types
    /// </summary>
    public static void PayWithMyket(Phone phone, TestServer server)
    {
        // Taken from the phone, so the store is loaded into the same load context that holds the
        // phone's IMyketStore.
        var iab = phone.Type("MyketPlugin.MyketIAB");
        // Loading this test assembly again into the phone's context gives a PaidMyketStore that
        // implements that context's IMyketStore; the test's own type counts as a different
        // interface there, and the property set would fail.
        var store = AssemblyLoadContext.GetLoadContext(iab.Assembly).LoadFromAssemblyPath(typeof(PaidMyketStore).Assembly.Location)
            .GetType(typeof(PaidMyketStore).FullName);
        // The copy has its own static field, so Paid is set through reflection on it; setting
        // PaidMyketStore.Paid here would leave the copy's field null.
        store.GetField(nameof(PaidMyketStore.Paid)).SetValue(null, new Action<string, string>((sku, token) =>
        {
            // The callback runs while the server may be reading receipts, so it takes the same
            // lock the server state uses.
            lock (server.State.Lock)
            {
                // The first token of a sku creates its set; later tokens are added to it, and an
                // existing token is ignored by the HashSet.
                if (!server.State.MyketReceipts.TryGetValue(sku, out var tokens))
                    server.State.MyketReceipts[sku] = tokens = new HashSet<string>();
                tokens.Add(token);
            }
        }));
        // Store is a static property, so the phone's billing uses this store for every later
        // purchase.
        iab.GetProperty("Store").SetValue(null, Activator.CreateInstance(store));
    }
}

// The shop and the free coins of the menu against the server stand-in, as a player uses them in
// the Player: the shop's tabs, pieces, dice and coin packages, purchases through the billing
// stand-in, videos, social pages, codes, the wheel of fortune and the pro prize.
public class MenuShopTests
{
    /// <summary>
    /// Shows the coin packages, the special offer's countdown and removal at expiry, and the switch
    /// to the dice tab.
    /// </summary>
    [Fact]
    public void TheShopListsThePackagesAndTheSpecialOfferUntilItExpires()
    {
        using var server = new TestServer();
        // Six seconds ahead, so the timer reads between 00:00:00 and 00:00:06 and the offer is
        // gone within the wait below.
        server.State.SpecialPackages[0].expiryDate = DateTime.UtcNow.AddSeconds(6);
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.openShop");
        var screen = phone.Screen();
        // The first package costs nothing; touching its Free button opens the free-coins page.
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)/Price: \"Free\"", screen);
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)#3/Prize/Amount: \"1500\"", screen);
        // Package #3 shows 1500 coins with 300 more free, which
        // PaidPurchasesBringCoinsAndTheOfferItsItems credits as 1800.
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)#3/Prize/Ribbon/Text: \"+300Free coin\"", screen);
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)#3/Price: \"50000 T\"", screen);
        Assert.Contains("Menu/Shop/Coins/Special/Offer(Clone)/Coins: \"2000\"", screen);
        Assert.Contains("Menu/Shop/Coins/Special/Offer(Clone)/Die/Name: \"Dark soul\"", screen);
        Assert.Matches("Offer\\(Clone\\)/Timer: \"00:00:0[0-6]\"", screen);

        // The longer wait gives the six-second offer time to run out.
        Assert.True(phone.Until(() => !phone.Screen().Contains("Special/Offer"), 20));
        // The package list is still there once the offer leaves.
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)#4/Prize/Amount: \"5000\"", phone.Screen());

        // Tab 1 is the dice, where the second die costs 300.
        phone.Do("call ShopManager.initTab 1");
        Assert.DoesNotContain("Menu/Shop/Coins/", phone.Screen());
        Assert.Contains("Menu/Shop/Dice/List/Die(Clone)#2/Buy [button] \"300\"", phone.Screen());
    }

    /// <summary>
    /// A part bought through Accept is paid for and equipped at once; a tile's own price tag buys a
    /// part too.
    /// </summary>
    [Fact]
    public void APieceIsBoughtWithCoinsAndEquipped()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.openShop");
        phone.Do("call ShopManager.initTab 0");
        // the dice tab touched while the parts load, then the pieces again
        phone.Do("call ShopManager.initTab 1");
        phone.Do("call ShopManager.initTab 0");
        MenuPhone.PiecesReady(phone);
        // One step right on the sigils reaches a sigil priced 100.
        phone.Do("call Menu/Shop/Pieces/Sigils/SelectorScroll.ScrollRight");
        Assert.Contains("Menu/Shop/Pieces/Accept [button] \"Buy with 100\"", phone.Screen());

        phone.Do("call ShopManager.acceptCustomization");
        MenuPhone.Answer(phone, "Do you want to apply changes by spending 100 coins?", "Yes");
        // 500 starting coins minus 100 leaves 400, first in the client's profile and then in the
        // shop's coin text.
        Assert.True(phone.Until(() => MenuPhone.Coins(phone) == 400));
        Assert.True(phone.WaitFor("Menu/Shop/Currency/coinText: \"400\""));
        var profile = MenuPhone.Account(server, phone).Profile;
        // Sigil 1 is equipped as well as owned.
        Assert.True(phone.Until(() => profile.sigil == 1));
        Assert.Equal(400, profile.coins);
        Assert.Contains(1, profile.ownedSigils);
        Assert.DoesNotContain("Menu/Shop/Pieces/Accept", phone.Screen());

        // a tile's own price tag buys it as well
        phone.Do("call Menu/Shop/Pieces/Gems/Part(Clone)#2/CustomizeItem.OpenConfirmationDialog");
        MenuPhone.Answer(phone, "Do you want to get this item with 150 coins?", "Yes");
        Assert.True(phone.Until(() => profile.ownedGems.Contains(1)));
        Assert.True(phone.WaitFor("Menu/Shop/Currency/coinText: \"250\""));
        Assert.Equal(250, MenuPhone.Coins(phone));
        Assert.Equal(250, profile.coins);
    }

    /// <summary>
    /// The server keeps the item and coins when its account has fewer coins than the phone shows,
    /// and the phone itself sends the player to the coins tab for a price above its coins.
    /// </summary>
    [Fact]
    public void TooFewCoinsOpenTheShopAndTheServerKeepsTheItemAndCoins()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.openShop");
        phone.Do("call ShopManager.initTab 0");
        MenuPhone.PiecesReady(phone);
        // Five steps right on the first selector reach shape 5, priced 500, which equals the
        // phone's 500 coins.
        for (int i = 0; i < 5; i++)
            phone.Do("call SelectorScroll.ScrollRight");
        Assert.Contains("Menu/Shop/Pieces/Accept [button] \"Buy with 500\"", phone.Screen());

        // the price is the player's coins: the phone lets it through, the server has fewer coins
        var account = MenuPhone.Account(server, phone);
        // Only the server's coins drop to 50; the phone still shows 500, so it lets the purchase
        // through and the server has to refuse it.
        lock (server.State.Lock)
            account.Profile.coins = 50;
        phone.Do("call ShopManager.acceptCustomization");
        MenuPhone.Answer(phone, "Do you want to apply changes by spending 500 coins?", "Yes");
        MenuPhone.Answer(phone, "Not enough coins", "OK");
        // The server's refusal leaves its coins, owned shapes and equipped shape as they were.
        Assert.Equal(50, account.Profile.coins);
        Assert.DoesNotContain(5, account.Profile.ownedShapes);
        Assert.Equal(0, account.Profile.shape);
        // The client also keeps shape 0 after the refusal.
        Assert.Equal(0, (int)phone.Get("APIConnector.UserProfile", "instance", "shape"));

        // more than the player's coins: the shop's coins tab instead
        phone.Do("call SelectorScroll.ScrollRight");
        phone.Do("call Menu/Shop/Pieces/Gems/SelectorScroll.ScrollRight");
        phone.Do("call ShopManager.acceptCustomization");
        MenuPhone.Answer(phone, "Not enough coins", "Shop");
        // The Shop button opens the coins tab and leaves the pieces page.
        Assert.True(phone.WaitFor("Menu/Shop/Coins/List/Package(Clone)#2/Price"));
        Assert.DoesNotContain("Menu/Shop/Pieces/", phone.Screen());

        // a die the server's coins do not cover is neither bought nor equipped
        phone.Do("call ShopManager.initTab 1");
        // The second die costs 300, which the server's 50 coins do not cover.
        phone.Do("call Menu/Shop/Dice/List/Die(Clone)#2/DiceShopItem.buy");
        MenuPhone.Answer(phone, "Do you want to buy this dice?", "Yes");
        MenuPhone.Answer(phone, "Not enough coins", "OK");
        // Until must return false: the client's die stays 0 for the whole wait.
        Assert.False(phone.Until(() => (int)phone.Get("APIConnector.UserProfile", "instance", "die") != 0, 3));
        Assert.Equal(0, account.Profile.die);
    }

    /// <summary>
    /// Buying a die equips it, another die can be previewed, and an owned die can be equipped
    /// again.
    /// </summary>
    [Fact]
    public void ADieIsBoughtEquippedAndPreviewed()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.openShop");
        phone.Do("call ShopManager.initTab 1");
        // 500 coins minus the die's 300 leaves 200.
        phone.Do("call Menu/Shop/Dice/List/Die(Clone)#2/DiceShopItem.buy");
        MenuPhone.Answer(phone, "Do you want to buy this dice?", "Yes");
        var profile = MenuPhone.Account(server, phone).Profile;
        // die becomes 1, so the bought die is equipped without a separate Equip.
        Assert.True(phone.Until(() => profile.die == 1));
        Assert.Contains(1, profile.ownedDice);
        Assert.Equal(200, profile.coins);
        // The first die, no longer equipped, now shows Equip, and the bought die shows no Buy
        // button.
        Assert.True(phone.WaitFor("Menu/Shop/Dice/List/Die(Clone)/Equip [button]"));
        Assert.DoesNotContain("Die(Clone)#2/Buy", phone.Screen());

        // The third die is previewed in the animated view by its name without buying it.
        phone.Do("call Menu/Shop/Dice/List/Die(Clone)#3/DiceShopItem.toggleActive");
        Assert.Equal("Dark soul", phone.Get("Menu", "_instance", "shopManager", "animatedDice", "infoText", "text"));

        phone.Do("call Menu/Shop/Dice/List/Die(Clone)/DiceShopItem.EquipDie");
        // Equipping the first die sets die back to 0 on the server, and the second die then shows
        // Equip.
        Assert.True(phone.Until(() => profile.die == 0));
        Assert.True(phone.WaitFor("Menu/Shop/Dice/List/Die(Clone)#2/Equip [button]"));

        // too few coins for the next die: the shop's coins tab
        phone.Do("call Menu/Shop/Dice/List/Die(Clone)#3/DiceShopItem.buy");
        MenuPhone.Answer(phone, "Not enough coins", "Shop");
        Assert.True(phone.WaitFor("Menu/Shop/Coins/List/Package(Clone)#2/Price"));
    }

    /// <summary>
    /// With no paid store installed, every paid purchase fails and the coins and offers stay as
    /// they were.
    /// </summary>
    [Fact]
    public void AnUnpaidPurchaseFailsAndLeavesTheCoins()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.openShop");
        phone.Do("call Menu/Shop/Coins/List/Package(Clone)#2/IAPItem.buyGold");
        MenuPhone.Answer(phone, "Purchase is not available, please make sure you have the Myket app installed", "OK");
        phone.Do("call Menu/Shop/Coins/Special/Offer(Clone)/IAPItem.buySpecialPackage");
        MenuPhone.Answer(phone, "Purchase is not available", "OK");
        MenuPhone.Idle(phone);
        // The first package's Free button opens the free-coins page, where a coin package fails
        // the same way.
        phone.Do("click Menu/Shop/Coins/List/Package(Clone)/Free");
        phone.Do("call Menu/FreeCoins/Coins/coins_5000/CoinShopItem.buy");
        MenuPhone.Answer(phone, "Purchase is not available", "OK");
        // The coins stay at the starting 500 on both sides, and no special package is recorded.
        Assert.Equal(500, MenuPhone.Coins(phone));
        Assert.Equal(500, MenuPhone.Account(server, phone).Profile.coins);
        Assert.Empty(MenuPhone.Account(server, phone).Profile.bought_special_packages);
    }

    /// <summary>
    /// Paid purchases add the package's coins, the offer adds its coins and items, and a replayed
    /// purchase token is refused.
    /// </summary>
    [Fact]
    public void PaidPurchasesBringCoinsAndTheOfferItsItems()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        // Installed before the first purchase, so the server's receipts get the token.
        MenuPhone.PayWithMyket(phone, server);
        phone.Do("call Menu.openShop");
        phone.Do("call Menu/Shop/Coins/List/Package(Clone)#3/IAPItem.buyGold");
        MenuPhone.Answer(phone, "Purchase Successful", "OK");
        var profile = MenuPhone.Account(server, phone).Profile;
        // 500 plus package #3's 1500 and its 300 free coins gives 2300.
        Assert.Equal(2300, profile.coins);
        Assert.Equal(2300, MenuPhone.Coins(phone));

        phone.Do("call Menu/Shop/Coins/Special/Offer(Clone)/IAPItem.buySpecialPackage");
        MenuPhone.Answer(phone, "Purchase Successful", "OK");
        // The offer's 2000 coins bring 2300 to 4300, along with die 2 and shape 3.
        Assert.Equal(4300, profile.coins);
        Assert.Contains(2, profile.ownedDice);
        Assert.Contains(3, profile.ownedShapes);
        Assert.Equal(new[] { "1" }, profile.bought_special_packages);
        // A bought offer leaves the shop.
        Assert.True(phone.Until(() => !phone.Screen().Contains("Special/Offer")));
        Assert.Contains(2, (List<int>)phone.Get("APIConnector.UserProfile", "instance", "ownedDice"));

        // a purchase token counts once
        var token = server.State.UsedPurchaseTokens.First();
        var account = MenuPhone.Account(server, phone);
        var (status, answer) = MenuPhone.Post(server, account, "/general/buyCoinPackageRequest",
            new BuyCoinPackageRequest { sku = "coins_1500", token = token, market = "myket" });
        Assert.Equal(400, status);
        Assert.Contains("Invalid Transaction", answer);
        Assert.Equal(4300, profile.coins);
    }

    [Fact]
    public void APurchaseLeftPendingWhenTheAppClosedResumesAtTheNextStart()
    {
        // A purchase pending in the saved prefs when the app closed is finished at the next start.
        using var server = new TestServer();
        string dataDir;
        // The first phone only creates the data directory and account; disposing it stands for the
        // app closing.
        using (var first = MenuPhone.Start())
            dataDir = first.DataDir;
        // the app closed while the store was open
        var prefsFile = System.IO.Path.Combine(dataDir, "PlayerPrefs.json");
        var prefs = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(prefsFile));
        prefs["PendingPurchase"] = "coins_500";
        System.IO.File.WriteAllText(prefsFile, prefs.ToString());

        // Built directly rather than through Start, so the paid store is in place before the
        // pending purchase resumes.
        using var phone = new Phone(dataDir);
        MenuPhone.PayWithMyket(phone, server);
        MenuPhone.Answer(phone, "Purchase Successful", "OK");
        // Package #2 is the 500-coin package, so 500 plus 500 gives 1000.
        Assert.Contains("Menu/Shop/Coins/List/Package(Clone)#2/Prize/Amount: \"500\"", phone.Screen());
        Assert.Equal(1000, MenuPhone.Coins(phone));
        Assert.Equal(1000, MenuPhone.Account(server, phone).Profile.coins);
    }

    /// <summary>
    /// With the web gateway, coins come only once the server marks the payment paid, and the
    /// payment is then consumed.
    /// </summary>
    [Fact]
    public void WithTheWebGatewayAPaymentCountsOnceItIsPaid()
    {
        using var server = new TestServer();
        // Under the lock because the server reads the remote settings while it runs.
        lock (server.State.Lock)
            server.State.RemoteSettings["default"]["forceZarinpalOnMyket"] = true;
        string dataDir;
        using (var first = MenuPhone.Start())
            dataDir = first.DataDir;
        // The handler is checked on a second start from the same data directory.
        using var phone = MenuPhone.Start(dataDir);
        Assert.Equal("ZarinpalIAPHandler", phone.Get("IAPHandler", "Instance").GetType().Name);
        phone.Do("call Menu.openShop");
        phone.Do("call Menu/Shop/Coins/List/Package(Clone)#2/IAPItem.buyGold");
        // The purchase opens the gateway's payment page instead of the store.
        Assert.True(phone.Until(() => phone.OpenedUrl?.Contains("/v1/payment/pay/") == true), phone.OpenedUrl);
        // Single also checks that this purchase created exactly one payment.
        var payment = server.State.Payments.Values.Single().Payment;
        Assert.Equal("coins_500", payment.sku);

        // back from the gateway's page without paying
        phone.Do("pause");
        phone.Do("resume");
        MenuPhone.Answer(phone, "Payment incomplete, please close the payment page and start a new purchase.", "OK");
        Assert.Equal(500, MenuPhone.Account(server, phone).Profile.coins);

        // paid in the browser this time
        phone.Do("call Menu/Shop/Coins/List/Package(Clone)#2/IAPItem.buyGold");
        // The server's payment is marked paid directly, as the gateway would after a payment.
        payment.state = ZarinpalHelper.PaymentStatus.Valid;
        phone.Do("pause");
        phone.Do("resume");
        MenuPhone.Answer(phone, "Purchase Successful", "OK");
        Assert.Equal(1000, MenuPhone.Account(server, phone).Profile.coins);
        Assert.Equal(1000, MenuPhone.Coins(phone));
        // Once credited, the payment is consumed, so the same payment does not add coins again.
        Assert.True(phone.Until(() => payment.state == ZarinpalHelper.PaymentStatus.Consumed));
    }

    /// <summary>
    /// Videos pay 25 coins until the server's daily count reaches five, and after a restart the
    /// client refuses on its own.
    /// </summary>
    [Fact]
    public void AVideoBringsItsPrizeUntilTheDailyLimit()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        var profile = MenuPhone.Account(server, phone).Profile;
        lock (server.State.Lock)
        {
            // Three videos already counted today, under the lock because the server updates these
            // fields.
            profile.videoAdCounter = 3;
            profile.nextAvailableVideo = DateTime.UtcNow.AddHours(20);
        }
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        Assert.Contains("Menu/FreeCoins/videoPrize: \"+25\"", phone.Screen());
        phone.Do("call FreeCoinMenu.PlayVideo");
        MenuPhone.Answer(phone, "You got 25 coins!", "OK");
        Assert.Equal(525, profile.coins);
        Assert.Equal(525, MenuPhone.Coins(phone));
        Assert.True(phone.WaitFor("Menu/FreeCoins/currency/coinText: \"525\""));
        // the video shown is spent: the next one is asked for anew
        var tapsell = ((System.Collections.IList)phone.Get("VideoAdWrapper", "handlers"))[0];
        tapsell = Phone.Member(tapsell.GetType(), "Value", tapsell);
        Assert.Null(Phone.Member(tapsell.GetType(), "_ad", tapsell));

        // the phone counts one video; the server counts the fifth of the day
        phone.Do("call FreeCoinMenu.PlayVideo");
        MenuPhone.Answer(phone, "You got 25 coins!", "OK");
        phone.Do("call FreeCoinMenu.PlayVideo");
        MenuPhone.Answer(phone, "You have reached your daily limit for video ads", "OK");
        Assert.Equal(550, profile.coins);
        Assert.Equal(550, MenuPhone.Coins(phone));

        // after a restart the phone knows the day's count and plays no video
        var dataDir = phone.DataDir;
        phone.Dispose();
        using var again = MenuPhone.Start(dataDir);
        again.Do("call Menu.pushMenu Menu/FreeCoins");
        again.Do("call FreeCoinMenu.PlayVideo");
        Assert.Contains("You have reached your daily limit for video ads", again.Screen());
        // The restarted client refused without asking the server, so the server's count is still
        // 5.
        Assert.Equal(5, profile.videoAdCounter);
    }

    /// <summary>
    /// The first visit to a social page gives 50 coins once, and sharing sends the player's
    /// referral code.
    /// </summary>
    [Fact]
    public void FollowingASocialPageRewardsOnceAndTheReferralCodeIsShared()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        var profile = MenuPhone.Account(server, phone).Profile;
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        // Page 2 opens its link, and the reward comes on returning to the app.
        phone.Do("call FreeCoinMenu.OpenSocialPage 2");
        Assert.True(phone.Until(() => phone.OpenedUrl == "https://t.me/privelix"));
        phone.Do("pause");
        phone.Do("resume");
        MenuPhone.Answer(phone, "You got 50 coins", "OK");
        // 500 plus 50 gives 550, and the used free package is recorded so it is not paid again.
        Assert.True(phone.Until(() => profile.coins == 550));
        Assert.Equal(new[] { Catalog.FreePackage.Telegram }, profile.usedFreePackages);
        Assert.True(phone.Until(() => MenuPhone.Coins(phone) == 550));

        // A second visit and return gives no dialog and no coins.
        phone.Do("call FreeCoinMenu.OpenSocialPage 2");
        phone.Do("pause");
        phone.Do("resume");
        phone.Wait(1);
        Assert.DoesNotContain("You got", phone.Screen());
        Assert.Equal(550, profile.coins);

        phone.Do("call FreeCoinMenu.ShareWithFriends");
        MenuPhone.Answer(phone, "you both get 100 coins", "Yes");
        // The last activity the host started holds the share intent with the player's referral
        // code.
        var shared = (string)phone.Get("UnityEngine.StandIn.Host", "LastStartedActivity");
        Assert.Contains("action: ACTION_SEND", shared);
        Assert.Contains("referral code: " + profile.referralCode, shared);
    }

    /// <summary>
    /// A gift code counts once per player whatever its case, and a wrong code shows the server's
    /// message.
    /// </summary>
    [Fact]
    public void AGiftCodeCountsOncePerPlayerAndAWrongCodeShowsTheServersError()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        // The same code in lower case counts as used, so only the first adds 200: 500 becomes 700.
        foreach (var (code, answer) in new[] { ("WELCOME", "You got 200 coins"), ("welcome", "You have already used this gift code"), ("NOPE", "Invalid gift code") })
        {
            phone.Do("call FreeCoinMenu.toggleGiftCodeWindow true");
            phone.Do("type Menu/FreeCoins/GiftCodeWindow/Code " + code);
            phone.Do("call FreeCoinMenu.redeemGift");
            MenuPhone.Answer(phone, answer, "OK");
            // Every answer, good or bad, closes the code window.
            Assert.DoesNotContain("GiftCodeWindow", phone.Screen());
        }
        Assert.Equal(700, MenuPhone.Account(server, phone).Profile.coins);
        Assert.Equal(700, MenuPhone.Coins(phone));

        // a code in Persian digits is the same code
        phone.Do("call FreeCoinMenu.toggleGiftCodeWindow true");
        phone.Do("type Menu/FreeCoins/GiftCodeWindow/Code ۱۲۳۴");
        phone.Do("call FreeCoinMenu.redeemGift");
        MenuPhone.Answer(phone, "You got 50 coins", "OK");
    }

    /// <summary>
    /// A friend's referral code gives both players 100 once; a wrong code and the player's own code
    /// are refused.
    /// </summary>
    [Fact]
    public void AReferralCodeRewardsBothPlayersOnce()
    {
        using var server = new TestServer();
        using var friend = MenuPhone.Start();
        var code = MenuPhone.Account(server, friend).Profile.referralCode;
        using var phone = MenuPhone.Start();
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        // Only the third try, the friend's code, succeeds, so each player goes from 500 to 600.
        foreach (var (typed, answer) in new[] { ("NOPE", "Invalid referral code"), (MenuPhone.Account(server, phone).Profile.referralCode, "You cannot use your own referral code"), (code, "You got 100 coins") })
        {
            phone.Do("call FreeCoinMenu.toggleReferralCodeWindow");
            phone.Do("type Menu/FreeCoins/ReferralCodeWindow/Code " + typed);
            phone.Do("call FreeCoinMenu.redeemReferralCode");
            MenuPhone.Answer(phone, answer, "OK");
        }
        Assert.Equal(600, MenuPhone.Account(server, phone).Profile.coins);
        Assert.Equal(600, MenuPhone.Account(server, friend).Profile.coins);
        // The friend's client learns its coins later, so it is polled.
        Assert.True(friend.Until(() => MenuPhone.Coins(friend) == 600));

        // the window stays closed now; another client is refused by the server
        phone.Do("call FreeCoinMenu.toggleReferralCodeWindow");
        Assert.DoesNotContain("ReferralCodeWindow", phone.Screen());
        var (status, answer2) = MenuPhone.Post(server, MenuPhone.Account(server, phone), "/general/useReferralCode", code);
        Assert.Equal(400, status);
        Assert.Contains("You have already used a referral code", answer2);
        Assert.Equal(600, MenuPhone.Account(server, friend).Profile.coins);
    }

    /// <summary>
    /// The free wheel pays the prize the server chose in advance, the premium wheel is bought
    /// through the store, and the free wheel then waits a day.
    /// </summary>
    [Fact]
    public void TheWheelGivesTheServersPrizeThenWaitsAndThePremiumWheelIsBought()
    {
        using var server = new TestServer();
        using var phone = MenuPhone.Start();
        var profile = MenuPhone.Account(server, phone).Profile;
        // The server's account already holds the index of the next prize, so the won amount is
        // known before the spin.
        var prize = server.State.Catalog.wheelOfFortune.items[profile.wheelOfFortune.item];
        phone.Do("call Menu.pushMenu Menu/FreeCoins");
        MenuPhone.Idle(phone);
        phone.Do("call FreeCoinMenu.openWOF");
        Assert.True(phone.WaitFor("Menu/WheelOfFortune/priceText: \"Free\""));
        phone.Do("call WheelOfFortuneMenu.RotateWheel");
        MenuPhone.Answer(phone, $"You have won {prize} coins!", "OK");
        Assert.True(phone.Until(() => MenuPhone.Coins(phone) == 500 + prize));
        Assert.Equal(500 + prize, profile.coins);
        // The next free spin is set more than 23 hours ahead.
        Assert.True(profile.wheelOfFortune.nextAvailableDate > DateTime.UtcNow.AddHours(23));

        // the premium wheel: unpaid, then paid
        Assert.True(phone.WaitFor("Menu/WheelOfFortune/priceText: \"30000 T\""));
        phone.Do("call WheelOfFortuneMenu.RotateWheel");
        MenuPhone.Answer(phone, "Do you want to try your luck in the premium wheel of fortune with 30000 T", "Yes");
        // Without the paid store the premium spin fails and the coins stay as they were.
        MenuPhone.Answer(phone, "Purchase is not available", "OK");
        Assert.Equal(500 + prize, profile.coins);
        MenuPhone.PayWithMyket(phone, server);
        phone.Do("call WheelOfFortuneMenu.RotateWheel");
        MenuPhone.Answer(phone, "premium wheel of fortune", "Yes");
        Assert.True(phone.WaitFor("You have won"));
        // The premium prize is the coins added beyond the start and the free prize, and it must be
        // one of the premium wheel's items.
        var won = profile.coins - 500 - prize;
        Assert.Contains((int)won, server.State.Catalog.premiumWheelOfFortune.items);
        MenuPhone.Answer(phone, $"You have won {won} coins!", "OK");
        Assert.Equal(profile.coins, MenuPhone.Coins(phone));

        // the free wheel waits for its time, and the server refuses it before
        phone.Do("key Escape");
        MenuPhone.Idle(phone);
        // The free-coins page counts down the 23 to 24 hours left, and the wheel does not open
        // before then.
        Assert.Matches("Menu/FreeCoins/TimerText: \"2[34]:[0-9]{2}:[0-9]{2}\"", phone.Screen());
        phone.Do("call FreeCoinMenu.openWOF");
        Assert.DoesNotContain("Menu/WheelOfFortune", phone.Screen());
        var coins = profile.coins;
        // A direct claim before the time is refused with 400, and the coins stay as they were.
        var (status, answer) = MenuPhone.Post(server, MenuPhone.Account(server, phone), "/general/claimWheelOfFortune", null);
        Assert.Equal(400, status);
        Assert.Contains("The wheel of fortune is not ready yet", answer);
        Assert.Equal(coins, profile.coins);
    }

    /// <summary>
    /// The pro prize needs a linked email or Telegram; a pro guest is refused and a linked player
    /// gets 300 coins once.
    /// </summary>
    [Fact]
    public void TheProPrizeIsClaimedFromTheInboxByALinkedPlayer()
    {
        using var server = new TestServer();
        string dataDir;
        Account account;
        // The first phone only creates the account and data directory for the later starts.
        using (var first = MenuPhone.Start())
        {
            dataDir = first.DataDir;
            account = MenuPhone.Account(server, first);
        }
        // three online games made the player pro
        lock (server.State.Lock)
            account.Profile.isPro = true;
        // A pro player still marked as a guest sees the link prompt and no reward button.
        using (var guest = MenuPhone.Start(dataDir))
        {
            guest.Do("call Menu.pushMenu Menu/NewsLetter");
            Assert.True(guest.WaitFor("by linking your Email or Telegram and get 300 coins"));
            Assert.DoesNotContain("Get Reward", guest.Screen());
            // The server also refuses a direct claim while the player is a guest.
            var (status, answer) = MenuPhone.Post(server, account, "/general/claimProPrize", "");
            Assert.Equal(400, status);
            Assert.Contains("Link your Email or Telegram first", answer);
        }

        // The account is marked as linked to an email, then the app is started again to read it.
        lock (server.State.Lock)
        {
            account.Igc.guest = false;
            account.Igc.email = "player@example.com";
        }
        using var phone = MenuPhone.Start(dataDir);
        phone.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(phone.WaitFor("You are now a pro mencher, tap the button below and get 300 coins"));
        var button = phone.Screen().Split('\n').First(x => x.Contains("[button] \"Get Reward\"")).Trim().Split(' ')[0];
        phone.Do("click " + button);
        // 500 plus the prize's 300 gives 800, and the prize is marked claimed so its button goes
        // away.
        Assert.True(phone.Until(() => MenuPhone.Coins(phone) == 800));
        Assert.Equal(800, account.Profile.coins);
        Assert.Equal(ProPrizeState.Claimed, account.Profile.proPrizeState);
        Assert.True(phone.Until(() => !phone.Screen().Contains("Get Reward")));
    }
}
