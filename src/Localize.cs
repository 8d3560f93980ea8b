/*
 * Loads one JSON phrase pack per language from Resources on first use and serves translated
 * strings for the chosen language. Every public member except GetPacks and ClearPrefs reaches init
 * first, so packs load lazily and only once. The chosen language is kept in PlayerPrefs under
 * "Localize.language" and restored during init. Lookups fall back to the english pack, and a key
 * with no entry is returned as its own text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public class Localize
{
    public enum Language
    {
        english = 0,
        persian = 1,
        German = 2,
        French = 3,
        Spanish = 4,
        Turkish = 5,
        Arabic = 6,
        Chinese = 7,
        Japanese = 8
    }

    [Serializable]
    public class LocalizationSettings
    {
        public Language defaultLanguage;
    }

    public class LanguageProperties
    {
        public bool rtl;
    }

    private const string languagesDir = "Localization/Packs";

    private const string settingsPath = "Conf/Localization/settings";

    /// <summary>
    /// Keyed by language; holds only the languages whose pack asset was found.
    /// </summary>
    private static Dictionary<Language, Dictionary<string, string>> phrasePacks = new Dictionary<Language, Dictionary<string, string>>();

    private static Dictionary<string, string> currentPack = null;

    private static bool didInit = false;

    private static Language _currentLanguage = Language.english;

    public static Language CurrentLanguage
    {
        get
        {
            init();
            return _currentLanguage;
        }
        set
        {
            setLanguage(value);
            // Saves _currentLanguage after setLanguage, so the stored value is the requested
            // language even when its pack is missing and english text is shown.
            PlayerPrefs.SetInt("Localize.language", (int)_currentLanguage);
            PlayerPrefs.Save();
        }
    }

    private static void setLanguage(Language language)
    {
        init();
        _currentLanguage = language;
        // A missing pack falls back to english; with neither, currentPack is null and Get returns
        // keys unchanged.
        if (phrasePacks.ContainsKey(_currentLanguage))
        {
            currentPack = phrasePacks[_currentLanguage];
        }
        else if (phrasePacks.ContainsKey(Language.english))
        {
            currentPack = phrasePacks[Language.english];
        }
        else
        {
            currentPack = null;
        }
    }

    public static bool HasKey(string value)
    {
        init();
        return currentPack != null && currentPack.ContainsKey(value);
    }

    public static LanguageProperties GetProperties()
    {
        init();
        return GetProperties(CurrentLanguage);
    }

    public static LanguageProperties GetProperties(Language language)
    {
        init();
        LanguageProperties languageProperties = new LanguageProperties();
        // Only persian and Arabic count as right-to-left; each call builds a fresh object.
        if (language == Language.persian || language == Language.Arabic)
        {
            languageProperties.rtl = true;
        }
        return languageProperties;
    }

    public static Language Parse(string lang)
    {
        init();
        try
        {
            if (lang != null)
            {
                // Matches enum names case-sensitively and also accepts numeric strings, e.g. "3"
                // gives French; null gives english, as does an unknown name after a logged
                // warning.
                return (Language)Enum.Parse(typeof(Language), lang);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning(ex.ToString());
        }
        return Language.english;
    }

    private static void init()
    {
        if (didInit)
        {
            return;
        }
        // Set before loading, so the setLanguage call at the end, which calls init again, returns
        // at once instead of recursing.
        didInit = true;
        Language[] languages = (Language[])Enum.GetValues(typeof(Language));
        phrasePacks.Clear();
        foreach (Language language in languages)
        {
            // The path is the pack directory plus the enum name, e.g. Localization/Packs/French;
            // Replace turns any backslashes from Path.Combine into the forward slashes Resources
            // uses.
            TextAsset textAsset = Resources.Load<TextAsset>(Path.Combine(languagesDir, "" + language).Replace("\\", "/"));
            if (textAsset != null)
            {
                Dictionary<string, string> pack = JsonConvert.DeserializeObject<Dictionary<string, string>>(textAsset.text);
                phrasePacks.Add(language, pack);
            }
        }
        // GetInt returns 0 when nothing is stored, which maps to english.
        setLanguage((Language)PlayerPrefs.GetInt("Localize.language"));
    }

    public static void SetDefaultLanguage(Language language)
    {
        // Only the first default applies; once a language is stored, including by this call
        // through the setter, later calls change nothing.
        if (!PlayerPrefs.HasKey("Localize.language"))
        {
            CurrentLanguage = language;
        }
    }

    public static string Get(string key, params object[] args)
    {
        init();
        string text;
        if (currentPack != null && currentPack.ContainsKey(key))
        {
            text = currentPack[key];
        }
        else
        {
            text = key;
        }
        // The text always goes through string.Format, so an untranslated key with braces is
        // formatted too, and placeholders beyond the supplied args throw FormatException.
        return string.Format(text, args);
    }

    public static string Get(Language lang, string key, params object[] args)
    {
        init();
        // Reads the requested pack directly with no english fallback, so a language without a pack
        // returns the key.
        Dictionary<string, string> dictionary = (phrasePacks.ContainsKey(lang) ? phrasePacks[lang] : null);
        string text;
        if (dictionary != null && dictionary.ContainsKey(key))
        {
            text = dictionary[key];
        }
        else
        {
            text = key;
        }
        return string.Format(text, args);
    }

    public static string GetDynamic(Dictionary<Language, string> phraseMap)
    {
        init();
        if (phraseMap.ContainsKey(CurrentLanguage))
        {
            return phraseMap[CurrentLanguage];
        }
        if (phraseMap.ContainsKey(Language.english))
        {
            return phraseMap[Language.english];
        }
        if (phraseMap.Count > 0)
        {
            // When neither the current language nor english is present, the first entry the
            // dictionary enumerates is returned; an empty map gives null.
            foreach (KeyValuePair<Language, string> item in phraseMap)
            {
                return item.Value;
            }
        }
        return null;
    }

    public static Dictionary<Language, Dictionary<string, string>> GetPacks()
    {
        // Returns the shared dictionary itself without calling init, so it stays empty until
        // another member has loaded the packs.
        return phrasePacks;
    }

    public static void ClearPrefs()
    {
        // Only stored prefs are removed; the language already held in memory stays until it is set
        // again.
        PlayerPrefs.DeleteKey("Localize.language");
        PlayerPrefs.DeleteKey("Localize.preferred");
        PlayerPrefs.Save();
        Debug.Log("Cleared");
    }
}
