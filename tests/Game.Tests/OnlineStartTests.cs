/*
 * Runs the game in a Phone against a TestServer and checks the online start: sign-up, login,
 * notices, errors, remote settings, push events, recovery, profile editing, the menu stack and the
 * install report. Each test changes the server's State directly and checks three things: the
 * phone's screen dump, static members read by reflection through Phone.Get, and the server's
 * accounts. A server must exist before a phone that should reach it. A restart passes the first
 * phone's DataDir to the next one, so saved prefs and the login file carry over, and deleting
 * ".evvodex" there makes the next start act like a fresh install.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using APIConnector;
using EvvodexUnity.Models;
using Newtonsoft.Json.Linq;
using Server;
using Xunit;

// The online start against the server stand-in: sign-up and login, the init data and the
// notices, errors at the start, remote settings and server messages, push events, recovery, the
// profile, the menu's page stack and the install report, as a player does them in the Player.
public class OnlineStartTests
{
    /// <summary>
    /// Starts the phone and waits for the main menu
    /// </summary>
    internal static Phone Start(string dataDir = null)
    {
        // With no folder given the phone gets a new empty data folder, which means a first start.
        // Passing an earlier phone's DataDir restarts the same install.
        var phone = new Phone(dataDir);
        // The screen dump is the failure message, so a timeout shows what the phone was showing
        // instead of the main menu.
        Assert.True(phone.WaitFor("Menu/Main/TopBar"), phone.Screen());
        return phone;
    }

    /// <summary>
    /// Single throws unless there is exactly one account, so each use also asserts that only one
    /// sign-up happened.
    /// </summary>
    internal static Account Only(TestServer server) => server.State.Accounts.Values.Single();

    /// <summary>
    /// Touches the button of the screen that has the label
    /// </summary>
    internal static void Click(Phone phone, string label)
    {
        // Screen lines look like `Menu/Main/TopBar [button] "Welcome"`. The first matching line
        // wins, and the text before its first space is used as the path to click.
        var line = phone.Screen().Split('\n').FirstOrDefault(x => x.Contains($"[button] \"{label}\""));
        Assert.True(line != null, label + " not in\n" + phone.Screen());
        phone.Do("click " + line.Trim().Split(' ')[0]);
    }

    static string Get(string url)
    {
        // Tests run synchronously, so the request blocks until the whole body has arrived.
        using var http = new HttpClient();
        return http.GetStringAsync(url).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A button with no data still gets an empty JObject. Anonymous objects such as new { url = ...
    /// } become JSON through JObject.FromObject.
    /// </summary>
    static RemoteButton Button(string text, RemoteButton.BehaviourType behaviour, object data = null) =>
        new RemoteButton { text = text, behaviour = behaviour, data = data == null ? new JObject() : JObject.FromObject(data) };

    [Fact]
    public void TheFirstStartSignsUpAndShowsTheGuestWelcomeAndCoins()
    {
        // The server starts before the phone, so the phone's first start reaches it and signs up.
        using var server = new TestServer();
        using var phone = Start();
        var screen = phone.Screen();
        Assert.Contains("Menu/Main/TopBar [button] \"Welcome\"", screen);
        Assert.Contains("Menu/Main/Currency/coinText: \"500\"", screen);

        var account = Only(server);
        // Phone.Get follows the static instance and then its fields by reflection. The user id the
        // client holds must match the one account the server created.
        Assert.Equal(account.UserId, phone.Get("APIConnector.UserProfile", "instance", "userId"));
        // The client's catalog version must be the one the server holds, which shows the init data
        // was loaded.
        Assert.Equal(server.State.Catalog.version, (int)phone.Get("APIConnector.Catalog", "instance", "version"));
        Assert.True((bool)phone.Get("APIConnector.UserProfile", "instance", "igcProfile", "guest"));
    }

    [Fact]
    public void LaterStartsLogInToTheSameAccountAndKeepIt()
    {
        using var server = new TestServer();
        string dataDir;
        // Disposing the phone quits it before the server-side profile is changed, so the next
        // start has to read the new values from the server.
        using (var phone = Start())
            dataDir = phone.DataDir;
        var account = Only(server);
        // Changing the server-side profile between starts proves the next start shows server data:
        // 750 coins and die 2 would not appear from a local copy.
        account.Profile.coins = 750;
        account.Profile.ownedDice.Add(2);

        // a restart keeps the saved login, and the same version is no update
        using (var phone = Start(dataDir))
        {
            Assert.Contains("coinText: \"750\"", phone.Screen());
            Assert.False((bool)phone.Get("EvvodexUnity.Internal.EvvodexData", "Instance", "firstOpenAfterUpdate"));
        }

        // without the saved login (the app reinstalled) the device logs in again by its uuid
        File.Delete(Path.Combine(dataDir, ".evvodex"));
        using (var phone = Start(dataDir))
        {
            // The reinstalled phone gets back the same user id instead of a new account.
            Assert.Equal(account.UserId, phone.Get("APIConnector.UserProfile", "instance", "userId"));
            Assert.Contains(2, (System.Collections.Generic.List<int>)phone.Get("APIConnector.UserProfile", "instance", "ownedDice"));
        }
        // Neither restart may create a second account.
        Assert.Single(server.State.Accounts);
    }

    [Fact]
    public void ARefusedLoginOffersRetryAndPlayOfflineAndRetryStartsOver()
    {
        // no server to reach at the first start
        using (var phone = new Phone())
        {
            // No TestServer exists yet, so the first call fails and the error dialog offers its
            // choices.
            Assert.True(phone.WaitFor("Connection refused"));
            Click(phone, "Play Offline");
            Assert.True(phone.WaitFor("Menu/Offline/Back"));
        }

        string dataDir;
        using (var server = new TestServer())
        {
            using (var phone = Start())
                dataDir = phone.DataDir;
            var account = Only(server);
            // The ban is set after sign-up. With the login file deleted, the next start must log
            // in again and the server refuses it.
            account.Profile.banned = true;
            File.Delete(Path.Combine(dataDir, ".evvodex"));

            using var again = new Phone(dataDir);
            Assert.True(again.WaitFor("Your account is blocked"));
            Assert.Contains("[button] \"Play Offline\"", again.Screen());
            // The ban is lifted before Retry, so the repeated start succeeds. This shows that
            // Retry runs the whole start again rather than only showing the menu.
            account.Profile.banned = false;
            Click(again, "Retry");
            Assert.True(again.WaitFor("Menu/Main/TopBar"));
        }

        // a server that does not know the saved login (it forgot its accounts)
        using (var server = new TestServer())
        using (var phone = new Phone(dataDir))
        {
            // A new TestServer has no accounts, so the login saved in dataDir names an account it
            // does not know.
            Assert.True(phone.WaitFor("Please log in again"));
            Click(phone, "Play Offline");
            Assert.True(phone.WaitFor("Menu/Offline/Back"));
        }
    }

    [Fact]
    public void TheNoticesShowOneByOneAndTheirButtonsAct()
    {
        using var server = new TestServer();
        // Three once-only notices each carry a different button behaviour. The fourth is limited
        // to Persian, and the English phone must never show it.
        server.State.Notices = new System.Collections.Generic.List<Notice>
        {
            new Notice { createdAt = DateTime.UtcNow, title = "New version", showOnce = true, buttons = { Button("Download", RemoteButton.BehaviourType.OpenUrl, new { url = "https://example.com/new" }) } },
            new Notice { createdAt = DateTime.UtcNow, title = "A gift", showOnce = true, buttons = { Button("Claim", RemoteButton.BehaviourType.CallApi, new { method = "POST", url = "/general/updateTutorialStep", data = new { step = 2 } }) } },
            new Notice { createdAt = DateTime.UtcNow, title = "Restart", showOnce = true, buttons = { Button("Restart", RemoteButton.BehaviourType.Reload) } },
            new Notice { createdAt = DateTime.UtcNow, title = "Persian only", language = Localize.Language.persian },
        };
        string dataDir;
        using (var phone = new Phone())
        {
            dataDir = phone.DataDir;
            Assert.True(phone.WaitFor("New version"));
            // Only one notice is up at a time: the second must not be on screen while the first is
            // showing.
            Assert.DoesNotContain("A gift", phone.Screen());
            Click(phone, "Download");
            // The host records the URL the game asked to open, so the OpenUrl button is checked
            // without a browser.
            Assert.Equal("https://example.com/new", phone.OpenedUrl);

            Assert.True(phone.WaitFor("A gift"));
            Click(phone, "Claim");
            // The CallApi button sends its method, path and data to the server, which sets
            // tutorial step 2 on the account.
            Assert.True(phone.WaitFor("Successful Operation!"));
            Assert.Equal(2, Only(server).Profile.tutorialStep);
            Click(phone, "OK");

            // the reload starts over: the notices shown once are not shown again
            Assert.True(phone.WaitFor("Restart"));
            Click(phone, "Restart");
            Assert.True(phone.WaitFor("Menu/Main/TopBar"));
            // After the reload no dialog remains: the once-only notices were already seen, and the
            // Persian one is filtered out by language.
            Assert.DoesNotContain("[dialog]", phone.Screen());
        }

        // These notices are added between starts, without showOnce, and the same dataDir is
        // reused, so the earlier seen records still apply.
        server.State.Notices.Add(new Notice { createdAt = DateTime.UtcNow, title = "Welcome back", buttons = { Button("Later", RemoteButton.BehaviourType.Close) } });
        server.State.Notices.Add(new Notice { createdAt = DateTime.UtcNow, title = "Your profile", buttons = { Button("Open", RemoteButton.BehaviourType.GoToMenu, new { path = "Profile" }) } });
        using (var phone = new Phone(dataDir))
        {
            Assert.True(phone.WaitFor("Welcome back"));
            Click(phone, "Later");
            Assert.True(phone.WaitFor("Your profile"));
            Click(phone, "Open");
            // A GoToMenu button with path "Profile" opens the profile page.
            Assert.True(phone.WaitFor("Menu/Profile/Username"));
        }
    }

    [Fact]
    public void ThePushTokenIsRegisteredAfterTheLogin()
    {
        using var server = new TestServer();
        string dataDir;
        using (var phone = Start())
            dataDir = phone.DataDir;
        // The second start uses the saved login instead of signing up, so the token is sent after
        // a login.
        using (var phone = Start(dataDir))
        {
            var token = (string)phone.Get("Firebase.Messaging.FirebaseMessaging", "token");
            // The token arrives asynchronously, so the test polls. If it fails, the message shows
            // what the server stored instead.
            Assert.True(phone.Until(() => Only(server).FcmToken == token), Only(server).FcmToken);
        }
    }

    [Fact]
    public void TheForcedServerMessageStaysUntilTheServerDropsIt()
    {
        using var server = new TestServer();
        // The popup has a text for each language. The phone is set to English, so only the English
        // text is expected.
        server.State.Popups.Add(new NoticeMessage { message = new System.Collections.Generic.Dictionary<string, string> { { "english", "Down for maintenance" }, { "persian", "..." } } });
        using var phone = new Phone();
        Assert.True(phone.WaitFor("Down for maintenance"));
        Click(phone, "Try Again");
        // Try Again asks the server again, and while the popup is still on the server it comes
        // back.
        Assert.True(phone.WaitFor("Down for maintenance"));

        server.State.Popups.Clear();
        Click(phone, "Try Again");
        // Once the server drops the popup, the next try closes the dialog and the start goes on.
        Assert.True(phone.Until(() => !phone.Screen().Contains("[dialog]")));
    }

    [Fact]
    public void TheRemoteSettingsReloadForACatalogChangeOnceAndForATooOldVersionAlways()
    {
        using var server = new TestServer();
        server.State.Notices.Add(new Notice { createdAt = DateTime.UtcNow, title = "Hello", buttons = { Button("Close", RemoteButton.BehaviourType.Close) } });
        // This remote setting should make the game reload once: the notice appears at the start
        // and again after the reload, and then the menu settles.
        server.State.RemoteSettings["default"]["forceCatalogReload"] = 3;
        string dataDir;
        using (var phone = new Phone())
        {
            dataDir = phone.DataDir;
            Assert.True(phone.WaitFor("Hello"));
            // The game saves remote settings as JSON in PlayerPrefs. Polling waits until the saved
            // copy holds the server's value.
            Assert.True(phone.Until(() => (int?)RemoteSettings(phone)?["forceCatalogReload"] == 3));
            Click(phone, "Close");
            Assert.True(phone.WaitFor("Hello"));
            Click(phone, "Close");
            // Counts the distinct Menu instances seen in four seconds. A count of 1 means no
            // further reload followed the second Close.
            Assert.Equal(1, MenusWithin(phone, 4));
        }

        // A minimum version above the app's version reloads on every start. The loop checks that
        // the notice keeps coming back after two Closes.
        server.State.RemoteSettings["default"]["minAllowedVersion"] = "1.0.1";
        using (var phone = new Phone(dataDir))
        {
            Assert.True(phone.WaitFor("Hello"));
            Assert.True(phone.Until(() => (string)RemoteSettings(phone)?["minAllowedVersion"] == "1.0.1"));
            for (int i = 0; i < 2; i++)
            {
                Click(phone, "Close");
                Assert.True(phone.WaitFor("Hello"));
            }
        }

        // versions compare part by part as numbers: 1.0.10 is not older than 1.0.9
        server.State.RemoteSettings["default"]["minAllowedVersion"] = "1.0.9";
        using (var phone = new Phone(dataDir))
        {
            // Overwrites the app version through its private static field. Compared part by part,
            // 1.0.10 against 1.0.9 gives 1=1, 0=0, 10>9, so the app is not too old. A plain string
            // compare would rank "1.0.10" below "1.0.9".
            phone.Type("UnityEngine.ProjectSettings").GetField("Version", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "1.0.10");
            Assert.True(phone.WaitFor("Hello"));
            Assert.True(phone.Until(() => (string)RemoteSettings(phone)?["minAllowedVersion"] == "1.0.9"));
            Click(phone, "Close");
            Assert.True(phone.WaitFor("Menu/Main/TopBar"));
            // Two more seconds of game time still showing the main menu shows that no reload loop
            // started.
            phone.Wait(2);
            Assert.Contains("Menu/Main/TopBar", phone.Screen());
        }
    }

    /// <summary>
    /// Returns null while PlayerPrefs has no string under that key, so callers use ?. until the
    /// settings are saved.
    /// </summary>
    static JObject RemoteSettings(Phone phone) =>
        Prefs(phone)["DradaFen.RemoteSettings"] is string json ? JObject.Parse(json) : null;

    /// <summary>
    /// How many menus the phone loads in that many seconds of real time
    /// </summary>
    static int MenusWithin(Phone phone, float seconds)
    {
        var menus = new System.Collections.Generic.HashSet<object>();
        // The condition always returns false, so Until runs frames for the whole time and records
        // the static Menu instance after each frame.
        phone.Until(() => { var menu = phone.Get("Menu", "_instance"); if (menu != null) menus.Add(menu); return false; }, seconds);
        return menus.Count;
    }

    [Fact]
    public void ResumingTakesTheServerTimeAndReloadsAfterSixHours()
    {
        using var server = new TestServer();
        using var phone = Start();
        // A one-day clock offset is planted so that a resume must visibly replace it with one
        // taken from the server's time.
        var offset = phone.Type("APIConnector.ApiConnector").GetField("utcOffset", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        offset.SetValue(null, TimeSpan.FromDays(1));
        var menu = phone.Get("Menu", "_instance");
        var lastLogin = phone.Type("Initializer").GetField("lastLoginTime");

        // A login five hours ago is under the six-hour mark, so the resume only resyncs the clock
        // and keeps the same Menu instance.
        lastLogin.SetValue(null, DateTime.Now.AddHours(-5));
        phone.Do("pause");
        phone.Do("resume");
        // Duration takes the absolute value, so an offset within a minute either way counts as
        // resynced.
        Assert.True(phone.Until(() => ((TimeSpan)offset.GetValue(null)).Duration() < TimeSpan.FromMinutes(1)));
        Assert.Same(menu, phone.Get("Menu", "_instance"));

        // A login seven hours ago is past the mark, so the resume reloads. The check waits for a
        // new Menu instance whose main object is active.
        lastLogin.SetValue(null, DateTime.Now.AddHours(-7));
        phone.Do("pause");
        phone.Do("resume");
        Assert.True(phone.Until(() => phone.Get("Menu", "_instance") != menu && (bool)phone.Get("Menu", "_instance", "main", "activeSelf")));

        // after the reload a message the server sends is in the inbox once
        Push.Send(server.State, Only(server).UserId, "NewInboxMessage", new InboxMessage { id = "m1", title = "Hello there", body = "News", createdAt = DateTime.UtcNow });
        // The Player's call command pushes the newsletter page directly, without tapping through
        // the menu.
        phone.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(phone.WaitFor("Hello there"));
        // A second message clone with the same title would mean the message had been added to the
        // inbox twice.
        Assert.DoesNotContain("Message(Clone)#2/Title: \"Hello there\"", phone.Screen());
    }

    [Fact]
    public void PushEventsUpdateTheProfileAndTheInboxAndTheConnectionStateShows()
    {
        // There is no using here because the test disposes this server itself partway through to
        // cut the connection.
        var server = new TestServer();
        using var phone = Start();
        var account = Only(server);
        // The push socket must be connected before events are sent, or Send would have no
        // connection to reach.
        Assert.True(phone.Until(() => Push.IsOnline(server.State, account.UserId)));
        // A profileUpdate event carries only the changed fields, and the coin text must follow it.
        Push.Send(server.State, account.UserId, "profileUpdate", new { coins = 1234 });
        Assert.True(phone.WaitFor("coinText: \"1234\""));
        Push.Send(server.State, account.UserId, "NewInboxMessage", new InboxMessage { id = "m1", title = "Hello there", body = "News", createdAt = DateTime.UtcNow });
        phone.Do("call Menu.pushMenu Menu/NewsLetter");
        Assert.True(phone.WaitFor("Hello there"));

        // the server goes away and comes back with what it knew
        var tokens = server.State.Tokens.ToList();
        server.Dispose();
        Assert.True(phone.WaitFor("OverlayCanvas/ConnectionDialogue/Text: \"Disconnected!\""));
        using var again = new TestServer();
        // The new server gets the same Account object and tokens, so the phone reconnects without
        // logging in again.
        again.State.Accounts[account.UserId] = account;
        tokens.ForEach(x => again.State.Tokens[x.Key] = x.Value);
        Assert.True(phone.WaitFor("OverlayCanvas/ConnectionDialogue/Text: \"Connected\""));

        // the socket stopped and started again at once, as a logout and a login do: one socket stays
        dynamic push = phone.Get("EvvodexUnity.EvvodexClient", "Instance", "EventPush");
        push.StopSocket();
        push.StartSocket();
        // Until with five seconds returns false if the server never sees more than one connection
        // for the user, so the assertion requires a single socket.
        Assert.False(phone.Until(() => again.State.PushConnections[account.UserId].Count > 1, 5));
        Assert.True(Push.IsOnline(again.State, account.UserId));
    }

    /// <summary>
    /// Signs up a phone, lets the test set up its account, and quits it
    /// </summary>
    static Account Other(TestServer server, Action<Account> setUp)
    {
        // The existing ids are recorded so that the account created by this sign-up can be told
        // apart.
        var before = server.State.Accounts.Keys.ToList();
        // The phone signs up and quits at once, leaving an account on the server that no running
        // phone is logged into.
        using (Start()) { }
        var account = server.State.Accounts.Values.Single(x => !before.Contains(x.UserId));
        // setUp changes the account on the server before the test's own phone starts as a
        // different device.
        setUp(account);
        return account;
    }

    static void OpenRecovery(Phone phone)
    {
        phone.Do("call Menu.pushMenu Menu/Profile");
        phone.Do("call ProfileMenu.openRecovery");
        // Recovery asks for confirmation before it shows the options.
        Click(phone, "Yes");
        Assert.True(phone.WaitFor("Recover with Telegram"));
    }

    /// <summary>
    /// The dump tells same-named siblings apart with a #2 suffix: the first option is the email
    /// one, the second the Telegram one.
    /// </summary>
    const string emailOption = "Canvas/RecoveryOptions/Options/RecoveryOption(Clone)/buttons[0]";
    const string telegramOption = "Canvas/RecoveryOptions/Options/RecoveryOption(Clone)#2/buttons[0]";

    [Fact]
    public void AnAccountIsRecoveredByEmailAfterAnUnknownEmailAndAWrongCode()
    {
        using var server = new TestServer();
        // Alice is set up as a non-guest with an email and 900 coins. The test's phone then
        // recovers her account from another device.
        var alice = Other(server, x => { x.Igc.email = "alice@example.com"; x.Igc.guest = false; x.Profile.coins = 900; });
        using var phone = Start();
        OpenRecovery(phone);
        phone.Do("click " + emailOption);
        Assert.True(phone.WaitFor("Enter your email to send code"));

        phone.Do("type Canvas/InputPage/Input alice@");
        phone.Do("click Canvas/InputPage/buttons[0]");
        // An incomplete address gets the format error.
        Assert.True(phone.WaitFor("Email is not entered correctly"));
        Click(phone, "OK");
        phone.Do("type Canvas/InputPage/Input nobody@example.com");
        phone.Do("click Canvas/InputPage/buttons[0]");
        // A well-formed address that no account has is refused.
        Assert.True(phone.WaitFor("No user found"));
        Click(phone, "Try again");

        phone.Do("type Canvas/InputPage/Input alice@example.com");
        phone.Do("click Canvas/InputPage/buttons[0]");
        // The verification page shows the address partly masked.
        Assert.True(phone.WaitFor("Email a***@example.com"));
        phone.Do("type Canvas/VerificationPage/Code 000000");
        phone.Do("click Canvas/VerificationPage/buttons[0]");
        Assert.True(phone.WaitFor("The code is not correct"));
        Click(phone, "Try again");

        // The test reads the code straight from the server's account.
        phone.Do("type Canvas/VerificationPage/Code " + alice.TempPass);
        phone.Do("click Canvas/VerificationPage/buttons[0]");
        // After recovery the phone is logged into Alice's account: her 900 coins and her user id
        // replace its own.
        Assert.True(phone.WaitFor("coinText: \"900\""));
        Assert.Equal(alice.UserId, phone.Get("APIConnector.UserProfile", "instance", "userId"));
    }

    [Fact]
    public void AnAccountIsRecoveredByTelegramConfirmedOnItsLink()
    {
        using var server = new TestServer();
        var alice = Other(server, x => { x.Igc.telegramLinked = true; x.Igc.telegramUsername = "alice"; x.Profile.coins = 900; });
        using var phone = Start();
        OpenRecovery(phone);
        phone.Do("click " + telegramOption);
        // The Telegram option opens a link on the server's telegram start path.
        Assert.True(phone.Until(() => phone.OpenedUrl?.StartsWith("http://localhost:3000/telegram/start") == true));

        // confirmed in Telegram by its user, then back in the game
        Assert.Contains("@alice confirmed", Get(phone.OpenedUrl + "&username=alice"));
        // The game checks the recovery result when it comes back to the foreground.
        phone.Do("pause");
        phone.Do("resume");
        Assert.True(phone.WaitFor("coinText: \"900\""));
        Assert.Equal(alice.UserId, phone.Get("APIConnector.UserProfile", "instance", "userId"));
    }

    [Fact]
    public void CancellingARecoveryGoesBackToTheOldLogin()
    {
        using var server = new TestServer();
        Other(server, x => x.Igc.email = "alice@example.com");
        using var phone = Start();
        var mine = phone.Get("APIConnector.UserProfile", "instance", "userId");
        OpenRecovery(phone);
        phone.Do("click " + emailOption);
        phone.Do("type Canvas/InputPage/Input alice@example.com");
        phone.Do("click Canvas/InputPage/buttons[0]");
        Assert.True(phone.WaitFor("A verification code has been sent"));

        // Cancelling asks for confirmation, and the answer is lowercase "yes" here.
        phone.Do("call Initializer.cancel");
        Click(phone, "yes");
        Assert.True(phone.WaitFor("Menu/Main/TopBar"));
        // Cancelling restores the login the phone had before recovery.
        Assert.Equal(mine, phone.Get("APIConnector.UserProfile", "instance", "userId"));
    }

    [Fact]
    public void ARecoveryWithoutTheServerShowsTheError()
    {
        // This server is disposed once recovery is open, so the next request fails.
        var server = new TestServer();
        using var phone = Start();
        OpenRecovery(phone);
        server.Dispose();
        phone.Do("click " + emailOption);
        phone.Do("type Canvas/InputPage/Input alice@example.com");
        phone.Do("click Canvas/InputPage/buttons[0]");
        Assert.True(phone.WaitFor("Connection refused"));
        Assert.Contains("[button] \"Try again\"", phone.Screen());
    }

    static void TypeName(Phone phone, string name)
    {
        // Typing alone does not submit the name: the edit-end handler and then nextPage run the
        // check.
        phone.Do("type Menu/Profile/Registration/Name/Input " + name);
        phone.Do("call ProfileMenu.onUserNameEditEnd");
        phone.Do("call ProfileMenu.nextPage");
    }

    [Fact]
    public void TheNameIsSetWithinItsQuotaAndChecked()
    {
        using var server = new TestServer();
        // Another account takes "Bob", so the test phone can hit the taken-name error.
        Other(server, x => x.Profile.username = "Bob");
        using var phone = Start();
        phone.Do("call Menu.pushMenu Menu/Profile");
        phone.Do("call ProfileMenu.openEditProfile 0");

        TypeName(phone, "guest7");
        Assert.True(phone.WaitFor("You can change your name 3 more times"));
        Click(phone, "Yes");
        // A refused name does not use up a change. The count goes from 3 to 2 only when "Alice" is
        // accepted.
        Assert.True(phone.WaitFor("Name/Error: \"You cannot use this name\""));

        TypeName(phone, "Alice");
        Click(phone, "Yes");
        Assert.True(phone.WaitFor("You username is set, you can only change your username 2 more times"));
        phone.Do("call ProfileMenu.closeEditProfile");
        Assert.Contains("Menu/Main/TopBar [button] \"Alice\"", phone.Screen());
        Assert.Contains("Menu/Profile/Username: \"Alice\"", phone.Screen());

        phone.Do("call ProfileMenu.openEditProfile 0");
        TypeName(phone, "Bob");
        Click(phone, "Yes");
        // A taken name is refused and also leaves the count at 2.
        Assert.True(phone.WaitFor("This name is taken"));
        // "Alicia" leaves 1 change and "Ali" leaves 0.
        foreach (var name in new[] { "Alicia", "Ali" })
        {
            TypeName(phone, name);
            Click(phone, "Yes");
            Assert.True(phone.WaitFor("Name/Error: \"You username is set"));
        }
        // no changes left: no question, and the server refuses
        TypeName(phone, "Alison");
        Assert.True(phone.WaitFor("You cannot change your name anymore"));
        // The lookup by name also asserts that exactly one account is called Ali, so "Alison" was
        // never applied.
        Assert.Equal("Ali", Only(server, "Ali").Profile.username);
    }

    /// <summary>
    /// Single throws unless exactly one account has the name.
    /// </summary>
    static Account Only(TestServer server, string name) => server.State.Accounts.Values.Single(x => x.Profile.username == name);

    static void OpenLinks(Phone phone)
    {
        phone.Do("call Menu.pushMenu Menu/Profile");
        phone.Do("call ProfileMenu.openEditProfile 0");
        // Switches the profile editor to page 1, where the email and Telegram links are.
        phone.Do("call ProfileMenu.setPage 1");
    }

    [Fact]
    public void AnEmailIsLinkedWithTheCodeAfterAWrongOneAndWaitsBeforeAnother()
    {
        using var server = new TestServer();
        using var phone = Start();
        var account = Only(server);
        OpenLinks(phone);
        phone.Do("call ProfileMenu.openEmailInput");
        phone.Do("type Menu/Profile/EditEmail/Page1/Input bob@mail");
        // The field's edit handler is called explicitly, as typing alone does not run it.
        phone.Do("call AccountVerification.InputField1OnEdit");
        phone.Do("click Menu/Profile/EditEmail/Page1/Confirm");
        Assert.True(phone.WaitFor("Email is not entered correctly"));
        Click(phone, "OK");

        phone.Do("type Menu/Profile/EditEmail/Page1/Input bob@example.com");
        phone.Do("click Menu/Profile/EditEmail/Page1/Confirm");
        // Matching only "01:5" accepts any countdown value from 01:50 to 01:59, whatever time has
        // passed.
        Assert.True(phone.WaitFor("You can edit your email in 01:5"));
        phone.Do("type Menu/Profile/EditEmail/Page2/Code 000000");
        phone.Do("click Menu/Profile/EditEmail/Page2/Confirm");
        Assert.True(phone.WaitFor("The code is not correct"));
        Click(phone, "OK");

        // The right code is read from the server's account.
        phone.Do("type Menu/Profile/EditEmail/Page2/Code " + account.EmailCode);
        phone.Do("click Menu/Profile/EditEmail/Page2/Confirm");
        Assert.True(phone.WaitFor("Link/EmailTick"));
        Assert.Equal("bob@example.com", account.Igc.email);
        // Linking an email turns the guest account into a non-guest one.
        Assert.False(account.Igc.guest);

        // the linked email is no longer pending: the editor asks for an email again
        phone.Do("call ProfileMenu.openEmailInput");
        Assert.Contains("Menu/Profile/EditEmail/Page1/Input", phone.Screen());
    }

    [Fact]
    public void AnEmailEditorClosedWhileItsCodeIsAwaitedLeavesBackFreeAfterTheWait()
    {
        using var server = new TestServer();
        // The resend wait is cut to three seconds to keep the test short.
        server.State.EmailResendWait = TimeSpan.FromSeconds(3);
        using var phone = Start();
        OpenLinks(phone);
        phone.Do("call ProfileMenu.openEmailInput");
        phone.Do("type Menu/Profile/EditEmail/Page1/Input bob@example.com");
        phone.Do("call AccountVerification.InputField1OnEdit");
        phone.Do("click Menu/Profile/EditEmail/Page1/Confirm");
        Assert.True(phone.WaitFor("Menu/Profile/EditEmail/Page2/Code"));
        phone.Do("call ProfileMenu.closeEmailInput");
        // The test sleeps in real time past the three-second wait and then runs two seconds of
        // frames so the wait's end is handled. LockBack must then be back at 0.
        System.Threading.Thread.Sleep(3500);
        phone.Wait(2);
        Assert.Equal(0, phone.Get("Menu", "_instance", "LockBack"));
    }

    [Fact]
    public void TelegramIsLinkedWhenItsLinkIsConfirmed()
    {
        using var server = new TestServer();
        using var phone = Start();
        OpenLinks(phone);
        phone.Do("call ProfileMenu.LinkTelegram");
        Click(phone, "Continue");
        // The opened link must point at the server's telegram start path.
        Assert.True(phone.Until(() => phone.OpenedUrl?.Contains("/telegram/start") == true));
        // Fetching the link with username bob confirms the link as that Telegram user.
        Assert.Contains("now linked", Get(phone.OpenedUrl + "&username=bob"));
        phone.Do("pause");
        phone.Do("resume");
        Assert.True(phone.WaitFor("Link/TelegramTick"));
        Assert.Equal("bob", Only(server).Igc.telegramUsername);
    }

    [Fact]
    public void TheMenuPushesAndPopsPagesAndBackAsksToCloseAtTheRoot()
    {
        using var server = new TestServer();
        using var phone = Start();
        phone.Do("call Menu.pushMenu Menu/Profile");
        phone.Wait(1);
        Assert.Contains("Menu/Profile/Username", phone.Screen());
        // Escape pops the profile page and returns to the main page.
        phone.Do("key Escape");
        phone.Wait(1);
        Assert.DoesNotContain("Menu/Profile/Username", phone.Screen());

        // an overlay keeps the page beneath
        phone.Do("call Menu.showTutorial");
        Assert.Contains("Menu/Tutorial/", phone.Screen());
        Assert.Contains("Menu/Main/TopBar", phone.Screen());
        // Opening the tutorial sends step 1 to the server.
        Assert.True(phone.Until(() => Only(server).Profile.tutorialStep == 1));
        phone.Do("key Escape");
        phone.Wait(1);
        Assert.DoesNotContain("Menu/Tutorial/", phone.Screen());

        // At the root page, Escape asks to close the game instead of popping.
        phone.Do("key Escape");
        Assert.True(phone.WaitFor("Do you want to close the game?"));
        Click(phone, "No");
        phone.Do("key Escape");
        Click(phone, "Yes");
        // The Yes answer asks the host to quit, which sets its QuitRequested flag.
        Assert.True((bool)phone.Get("UnityEngine.StandIn.Host", "QuitRequested"));
    }

    [Fact]
    public void TheInstallIsReportedOnceAndStaysDueWithoutAnAnswer()
    {
        string dataDir;
        using (var phone = new Phone())
        {
            dataDir = phone.DataDir;
            // With no server running, three seconds of frames must not set the install flag.
            phone.Until(() => false, 3);
            Assert.False(Prefs(phone).Contains("DownloadSubmit_FirstRun"));
        }

        using var server = new TestServer();
        using (var phone = Start(dataDir))
        {
            // Once the server answers, the flag is saved.
            Assert.True(phone.Until(() => Prefs(phone).Contains("DownloadSubmit_FirstRun")));
            var report = server.State.Installs.Single();
            // The report is compared field by field: the device id first, then the two fixed
            // values.
            Assert.Equal(new[] { (string)phone.Get("UnityEngine.SystemInfo", "deviceUniqueIdentifier"), "4", "Mencherz" }, report);
        }
        using (var phone = Start(dataDir))
            phone.Until(() => false, 2);
        Assert.Single(server.State.Installs);
    }

    /// <summary>
    /// Reads the private store of PlayerPrefs inside the phone's load context.
    /// </summary>
    static System.Collections.IDictionary Prefs(Phone phone) => (System.Collections.IDictionary)phone.Get("UnityEngine.PlayerPrefs", "values");

    [Fact]
    public void AnExpiredTokenIsRenewedBeforeTheNextCall()
    {
        using var server = new TestServer();
        // Tokens expire after two seconds, so one issued at login is stale a few seconds later.
        server.State.TokenLifetime = TimeSpan.FromSeconds(2);
        using var phone = Start();
        var token = phone.Get("EvvodexUnity.Internal.EvvodexData", "Instance", "token");
        // Runs five seconds of frames so that the token expires.
        phone.Until(() => false, 5);

        phone.Do("call Menu.showTutorial");
        Assert.True(phone.Until(() => Only(server).Profile.tutorialStep == 1));
        // The call succeeded with a different token, so it was renewed before the request was
        // sent.
        Assert.NotEqual(token, phone.Get("EvvodexUnity.Internal.EvvodexData", "Instance", "token"));
    }
}
