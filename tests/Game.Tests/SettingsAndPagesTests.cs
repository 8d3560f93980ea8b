/*
 * Drives an offline Phone with "call Class.method args" commands, then checks its screen text,
 * static fields read through Get, and the last URL it opened. Each test starts its own Phone and
 * disposes it at the end. The restart test keeps the data directory and opens a second Phone on it
 * to see which settings were saved. WaitFor is used after each action that reloads the menu.
 */
using System.IO;
using Xunit;

// The settings, the tutorial, the About links and the support mail of the menu, reached from the
// offline page as a player without the server reaches them.
public class SettingsAndPagesTests
{
    [Fact]
    public void SettingsAreKeptAcrossARestart()
    {
        // Declared outside the first using block so the second phone can open the same saved data
        // once the first is disposed.
        string dataDir;
        using (var phone = Phone.Offline())
        {
            dataDir = phone.DataDir;
            phone.Do("call Menu.pushMenu Menu/Settings");
            var screen = phone.Screen();
            Assert.Contains("Menu/Settings/muteText: \"On\"", screen);
            Assert.Contains("Menu/Settings/lowBatteryModeText: \"Off\"", screen);

            // Each toggle flips a value shown on the first screen, and battery mode also changes
            // Application.targetFrameRate, which is checked next.
            phone.Do("call SettingsMenu.toggleSounds");
            phone.Do("call SettingsMenu.toggleBatteryMode");
            Assert.Equal(45, (int)phone.Get("UnityEngine.Application", "targetFrameRate"));
            // The language toggle relabels the settings texts at once, before anything is
            // confirmed.
            phone.Do("call SettingsMenu.toggleLanguage");
            screen = phone.Screen();
            Assert.Contains("Menu/Settings/languageText: \"فارسی\"", screen);
            Assert.Contains("Menu/Settings/muteText: \"خاموش\"", screen);

            // a changed language reloads
            phone.Do("call SettingsMenu.confirm");
            Assert.True(phone.WaitFor("V 1.0.0"));
        }

        // Opening without Offline means GoOfflineOnly has to be called, and Player2 on screen
        // shows the offline menu is up.
        using (var phone = new Phone(dataDir))
        {
            Assert.True(phone.WaitFor("V 1.0.0"));
            Assert.Equal(45, (int)phone.Get("UnityEngine.Application", "targetFrameRate"));
            Assert.Equal("persian", phone.Get("Localize", "CurrentLanguage").ToString());
            phone.Do("call Initializer.GoOfflineOnly");
            Assert.True(phone.WaitFor("Player2"));
            phone.Do("call Menu.pushMenu Menu/Settings");
            Assert.Contains("Menu/Settings/muteText: \"خاموش\"", phone.Screen());
            // Mute is checked on the config as well as on its label, so the saved value is tested
            // and not only the text.
            Assert.True((bool)phone.Get("Legacy.Config", "isMute"));
        }
    }

    [Fact]
    public void ClosingTheSettingsUndoesTheLanguage()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.pushMenu Menu/Settings");
        phone.Do("call SettingsMenu.toggleLanguage");
        // Closing instead of confirming must drop the language toggled just before.
        phone.Do("call SettingsMenu.close");
        Assert.Equal("english", phone.Get("Localize", "CurrentLanguage").ToString());
    }

    [Fact]
    public void TheTutorialPagesGoForwardAndBack()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.showTutorial");
        var screen = phone.Screen();
        Assert.Contains("Menu/Tutorial/PrevButton [button disabled]", screen);
        Assert.Contains("Menu/Tutorial/NextButton [button]", screen);

        // Four steps take the first page to the last, where Next becomes disabled.
        for (int i = 0; i < 4; i++)
            phone.Do("call TutorialMenu.NextPage");
        screen = phone.Screen();
        Assert.Contains("Menu/Tutorial/NextButton [button disabled]", screen);
        Assert.Contains("Menu/Tutorial/PrevButton [button]", screen);

        phone.Do("call TutorialMenu.PrevPage");
        Assert.Contains("Menu/Tutorial/NextButton [button]", phone.Screen());

        // without the server, the menu is the offline one, whose pages go back through a reload
        phone.Do("call TutorialMenu.EndTutorial");
        Assert.True(phone.WaitFor("V 1.0.0"));
    }

    [Fact]
    public void TheAboutLinksAndTheSupportMailOpenTheirUrls()
    {
        using var phone = Phone.Offline();
        phone.Do("call Menu.pushMenu Menu/About");
        phone.Do("call About.website");
        Assert.Equal("http://examplestudio.example", phone.OpenedUrl);

        // the app's link first, and its page on the web when the app did not open
        phone.Do("call About.insta");
        Assert.Equal("instagram://user?username=examplestudio", phone.OpenedUrl);
        // The wait gives the web fallback time to replace the app link.
        phone.Wait(1);
        Assert.Equal("https://www.instagram.com/examplestudio/", phone.OpenedUrl);

        phone.Do("call Menu.SendSupportMail");
        Assert.StartsWith("mailto:support@studio.example?subject=", phone.OpenedUrl);
        // The mail subject carries the app version between dashes.
        Assert.Contains("-1.0.0-", phone.OpenedUrl);
    }
}
