/*
 * Screens usernames and text for disallowed words by breaking each line into Latin-like and
 * Persian-script tokens and testing each token separately. CensorText first maps Arabic letter
 * forms to Persian ones, then splits the text into lines. censorLine finds the tokens, and
 * censorWord turns look-alike symbols into letters, lowercases the token, checks exemption
 * patterns, collapses repeated characters and searches for list entries as substrings. A token
 * that matches is replaced whole with "****". CheckWord reuses censorLine, so a username is
 * flagged whenever censoring would change it.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Text.RegularExpressions;

class WordChecker
{
    public enum WordState
    {
        Usable,
        BadWord,
        InvalidFormat
    }

    /// <summary>
    /// Filled lazily and decoded on first access through the badWords1 and badWords2 properties,
    /// then shared by all callers.
    /// </summary>
    static List<string> _badWords1 = null;
    static List<string> _badWords2 = null;
    /// <summary>
    /// Public and mutable, so a caller can add patterns that exempt tokens. The first pattern
    /// exempts tokens whose only letters are "pass", such as "pass123". The second has no anchors
    /// and exempts any token that contains it.
    /// </summary>
    static public List<string> ignoreRegex = new List<string>()
    {
        @"^[^a-z]*pass[^a-z]*$",
        "samplename"
    };

    static string filterSingleRep(string input) {
        // Collapses each run of one repeated character to a single copy, so "aaab" becomes "ab".
        var regex = new Regex(@"(.)\1+");
        return regex.Replace(input, m => m.Value[0].ToString());
    }

    static string filterDualRep(string input) {
        // Shortens each run to two copies, so "aaab" becomes "aab", while a run of exactly two
        // stays as it is.
        var regex = new Regex(@"(.)\1+");
        return regex.Replace(input, m => m.Value[0].ToString() + m.Value[0].ToString());
    }

    public static string FixUsername(string username) {
        // Uppercase letters are also outside the allowed set, so "Ab-c" becomes "_b_c".
        var regex = new Regex(@"[^a-z0-9_]");
        return regex.Replace(username, "_");
    }

    public static bool IsAllUnderline(string username) {
        // An empty string does not match, because at least one underscore is required.
        var regex = new Regex(@"^_+$");
        return regex.IsMatch(username);
    }

    public static bool IsPersian(string username) {
        var chars = "ئءؤرلایيةوزژظشسيبپلاتنمكکگطضصثقفغعهخحچجدذْلآآلأأـلإإًٌٍَُِّْٰ";
        var regex = new Regex("[" + chars + "]");
        return regex.IsMatch(username);
    }

    static public WordState CheckWord(string word) {
        // Allows only 4 to 20 ASCII letters, digits or underscores, so "abc" is InvalidFormat. The
        // word-list check then runs on tokens separated by underscores, because englishRE excludes
        // them.
        var regex = new Regex(@"^[A-Za-z0-9_]{4,20}$");

        if (!regex.IsMatch(word))
            return WordState.InvalidFormat;

        if (word != censorLine(word))
            return WordState.BadWord;

        return WordState.Usable;
    }

    /// <summary>
    /// Rotates ASCII letters 13 places and keeps their case, for example 'a' to 'n' and 'n' back to
    /// 'a', so applying it twice restores the input. Other characters pass through unchanged.
    /// </summary>
    static string rot13(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        char[] result = new char[input.Length];

        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];

            if (c >= 'a' && c <= 'z')
            {
                result[i] = (char)(((c - 'a' + 13) % 26) + 'a');
            }
            else if (c >= 'A' && c <= 'Z')
            {
                result[i] = (char)(((c - 'A' + 13) % 26) + 'A');
            }
            else
            {
                result[i] = c;
            }
        }

        return new string(result);
    }

    public static List<string> badWords1 {
        get {
            // The list is decoded in place only once, and the cached instance is returned
            // afterward, so any edit a caller makes to it persists.
            if (_badWords1 == null) {
                _badWords1 = new List<string>() {"xve", "xbf", "znzr", "crfgba", "crfgna", "znuory", "wrafv", "frk", "shpx", "oybjwbo", "nany", "wraqr", "oernfg", "gbxuznz", "gbxuzv", "dav", "xha", "qnlbf", "snurfur", "snurpur", "unebzmnqr", "phag", "ihyin", "ubeal", "wnxrfu", "chfl", "juber" };
                for (var i = 0; i < _badWords1.Count; i++) {
                    _badWords1[i] = rot13(_badWords1[i]);
                }
            }
            return _badWords1;
        }
    }

    public static List<string> badWords2 {
        get {
            if (_badWords2 == null) {
                // This list is checked against the forms that keep up to two repeats, because an
                // entry with a doubled letter could never be found in the single-collapsed text.
                _badWords2 = new List<string>() {"xbba", "obbo", "nff" };
                for (var i = 0; i < _badWords2.Count; i++) {
                    _badWords2[i] = rot13(_badWords2[i]);
                }
            }
            return _badWords2;
        }
    }
    static List<string> badWordsPersian = new List<string>() { "کیر", "کُس", "مهبل", "ممه", "پستون", "پستان", "سکس", "فاک", "جنده", "تخمم", "تخمی", "کیونی", "کونی", "کون", "دیوس", "دیوث", "فاحشه", "حرومزاده", "حرامزاده", "واژن", "حشری", "جاکش", "کسکش", "کُسکش", "کس\u200Cکش", "کُس\u200Cکش", "مادرجنده", "خوارکسده", "خارکسده", "کیرم", "بکیرم", "کیری", "قحبه", "قَحبه", "کونت", "کونها", "کونکش", "کیونت", "کیونکش", "کسلیس", "گایی", "میگام" };

    static Dictionary<char, char> persianUnifiers = new Dictionary<char, char>() {
        {'ك', 'ک' }, { 'ي', 'ی' }, { 'ى', 'ی' }, { 'ئ', 'ی' }, { 'أ', 'ا' }, { 'إ', 'ا' }
    };
    /// <summary>
    /// Extends the Persian mappings with digit and symbol look-alikes, such as '$' to 's' and '0'
    /// to 'o'.
    /// </summary>
    static Dictionary<char, char> unifiers = new Dictionary<char, char>() {
        {'ك', 'ک' }, { 'ي', 'ی' }, { 'ى', 'ی' }, { 'ئ', 'ی' }, { 'أ', 'ا' }, { 'إ', 'ا' },
        {'$', 's'}, { '5', 's' }, { '@', 'a' }, { '3', 'e' }, { '1', 'l' }, { '0', 'o' }, { '4', 'a' },
        {'6', 'b'}, {'2', 'z'}, {'!', 'i'}, {'7', 't'}, {'9', 'g'}, {'ö', 'o'}, {'ü', 'u'}

    };

    static string persianChars = "ئءؤرلایيةوزژظشسيبپلاتنمكکگطضصثقفغعهخحچجدذْلآآلأأـلإإًٌٍَُِّْٰ";
    /// <summary>
    /// Covers every symbol key in unifiers, so look-alike characters stay inside a token and reach
    /// unify.
    /// </summary>
    static Regex englishRE = new Regex(@"([A-Za-z0-9$@!üö]+)");
    static Regex persianRE = new Regex(@"([" + persianChars + @"]+)");

    static string unify(string txt, bool persianOnly)
    {
        // Carriage returns are dropped, so "\r\n" line endings come out as "\n".
        string unified = "";
        var chars = txt.ToCharArray();
        for (int i = 0; i < chars.Length; i++) {
            var ch = chars[i];
            if (ch != '\r') {
                if (persianOnly ? persianUnifiers.ContainsKey(ch) : unifiers.ContainsKey(ch))
                    unified += (persianOnly ? persianUnifiers[ch] : unifiers[ch]).ToString();
                else
                    unified += ch.ToString();
            }
        }
        return unified;
    }

    public static string CensorText(string txt)
    {
        // A null input throws here on Length, and an empty one is returned unchanged.
        if (txt.Length == 0)
            return txt;

        // push to persian unified

        txt = unify(txt, true);

        var lines = txt.Split('\n');

        List<string> censored = new List<string>();
        foreach (var line in lines) {
            censored.Add(censorLine(line));
        }
        return string.Join("\n", censored.ToArray());
    }

    static string censorLine(string line)
    {
        string result = line;
        // English tokens are replaced first; the resulting "****" contains no Persian-script
        // characters, so the second pass leaves it alone.
        result = englishRE.Replace(result, m => censorWord(m.Value));
        result = persianRE.Replace(result, m => censorWord(m.Value, isPersian: true));
        return result;
    }

    static string censorWord(string word, bool isPersian = false) {
        // replace some symbols with english alphabets

        var unified = unify(word, false);
        var unifiedLower = unified.ToLowerInvariant();

        // test exceptions
        foreach (var r in ignoreRegex) {
            if (Regex.IsMatch(unifiedLower, r))
                return word;
        }

        // A variant with 'u' turned into 'o' is also tested, so spellings that differ only in
        // those vowels match the same entry.
        var uUnifiedLower = unifiedLower.Replace("u", "o");

        var singesed = filterSingleRep(unifiedLower);
        var doublesed = filterDualRep(unifiedLower);

        var usingedSinged = filterSingleRep(uUnifiedLower);
        var usingedDoubled = filterDualRep(uUnifiedLower);

        // Persian tokens are checked only against the single-collapsed form, since the 'u' variant
        // and the doubled forms apply only to Latin spelling.
        if (isPersian) {
            foreach (var b in badWordsPersian) {
                if (singesed.Contains(b))
                    return "****";
            }
        }
        else {
            foreach (var b in badWords1) {
                if (singesed.Contains(b) || usingedSinged.Contains(b))
                    return "****";
            }

            foreach (var b in badWords2) {
                if (doublesed.Contains(b) || usingedDoubled.Contains(b))
                    return "****";
            }
        }
        return word;
    }
}
