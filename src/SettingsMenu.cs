/*
 * Runs a settings panel that toggles sound, language and a low-battery mode, and redraws its
 * labels and icons from Config and Localize after each change. Opening the panel raises
 * Menu.Instance.LockBack. Both confirm and close lower it again before they pop the panel, except
 * when confirm reloads through Initializer.Reload instead. The changeLang and modeChanged flags
 * flip on every toggle, so toggling the same setting twice cancels out and confirm then just
 * closes the panel.
 */
using Legacy;
using UnityEngine;
using UnityEngine.UI;

public class SettingsMenu : MonoBehaviour
{
    public MuteHandler muteHandler;
    public PersianText muteText;
    public Image languageFlag;
    public PersianText languageText;
    public Sprite persianFlag;
    public Sprite englishFlag;
    /// <summary>
    /// True after an odd number of language toggles, meaning the language differs from the one that
    /// was active when the panel opened.
    /// </summary>
    bool changeLang;
    public PersianText lowBatteryModeText;
    public Image batteryIcon;
    public Sprite lowBatOn;
    public Sprite lowBatOff;

    /// <summary>
    /// Parity flag for toggleBatteryMode, read only by confirm to decide whether a reload is
    /// needed.
    /// </summary>
    bool modeChanged;

    private void OnEnable()
    {
        Menu.Instance.LockBack++;
        init();
    }

    private void init()
    {
        // A true Config.isMute shows "Off", so the label shows whether sound is playing.
        muteText.text = Config.isMute ? Localize.Get(@"Off") : Localize.Get(@"On");

        updateBatteryModeVisual();
        initLangFlag();
    }


    public void toggleSounds()
    {
        muteHandler.Toggle();
        muteText.text = Config.isMute ? Localize.Get(@"Off") : Localize.Get(@"On");
    }


    public void initLangFlag()
    {
        languageFlag.sprite = Localize.CurrentLanguage == Localize.Language.english ? englishFlag : persianFlag;
        languageText.text = Localize.CurrentLanguage == Localize.Language.english ? "English" : "فارسی";
    }


    public void toggleLanguage()
    {
        changeLang = !changeLang;
        // English becomes Persian, and any other value becomes English.
        Localize.CurrentLanguage = Localize.CurrentLanguage == Localize.Language.english ? Localize.Language.persian : Localize.Language.english;
        // Existing LocalizationTextSetter labels and the top bar are retranslated before init
        // redraws this panel's own labels in the new language.
        liveTranslationAttempt();
        init();
    }


    private void liveTranslationAttempt()
    {
        foreach (var textSetter in FindObjectsOfType<LocalizationTextSetter>())
        {
            textSetter.Translate();
        }

        Menu.Instance.initTopBar();
    }


    public void confirm()
    {
        // A reload happens only when the language or battery mode still differs from its state at
        // opening.
        if (changeLang || modeChanged)
            Initializer.Reload();
        else
        {
            Menu.Instance.LockBack--;
            Menu.Instance.popMenu(gameObject);
        }
    }


    public void close()
    {
        // Undoes an uncommitted language switch; toggleLanguage also flips changeLang back to
        // false.
        if (changeLang)
            toggleLanguage();

        Menu.Instance.LockBack--;
        Menu.Instance.popMenu(gameObject);
    }


    public void toggleBatteryMode()
    {
        Config.isLowBatteryMode = !Config.isLowBatteryMode;
        modeChanged = !modeChanged;
        // Low-battery mode caps the game at 45 fps instead of 60. A masterTextureLimit of 1 drops
        // the top mipmap, so textures render at half resolution.
        Application.targetFrameRate = Config.isLowBatteryMode ? 45 : 60;
        QualitySettings.masterTextureLimit = Config.isLowBatteryMode ? 1 : 0;
        updateBatteryModeVisual();
    }

    private void updateBatteryModeVisual()
    {
        lowBatteryModeText.text = Config.isLowBatteryMode == false ? Localize.Get(@"Off") : Localize.Get(@"On");
        batteryIcon.sprite = Config.isLowBatteryMode ? lowBatOn : lowBatOff;
    }
}
