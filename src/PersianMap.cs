/*
 * Works in two passes. FixPersian walks the string in logical order and replaces each letter found
 * in forms by the form chosen from whether its nearest non-diacritic neighbours join it, and it
 * merges lam with a following alef. Characters not in the table pass through unchanged. If reverse
 * is set, toVisualOrder then rewrites each line right to left, keeping Latin and digit runs in
 * reading order and swapping brackets.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Shapes Persian text for a renderer that draws letters one by one: each letter becomes the
/// presentation form that fits its neighbours (isolated, final, initial or medial), lam and alef
/// become one ligature, and on request each line is put in visual (right to left) order
/// </summary>
public static class PersianMap
{
    // isolated, final, initial, medial; letters that join only to the previous letter have no
    // initial and medial forms
    private static readonly Dictionary<char, char[]> forms = new Dictionary<char, char[]>
    {
        { '\u0621', new[] { '\uFE80' } },
        { '\u0622', new[] { '\uFE81', '\uFE82' } },
        { '\u0623', new[] { '\uFE83', '\uFE84' } },
        { '\u0624', new[] { '\uFE85', '\uFE86' } },
        { '\u0625', new[] { '\uFE87', '\uFE88' } },
        { '\u0626', new[] { '\uFE89', '\uFE8A', '\uFE8B', '\uFE8C' } },
        { '\u0627', new[] { '\uFE8D', '\uFE8E' } },
        { '\u0628', new[] { '\uFE8F', '\uFE90', '\uFE91', '\uFE92' } },
        { '\u0629', new[] { '\uFE93', '\uFE94' } },
        { '\u062A', new[] { '\uFE95', '\uFE96', '\uFE97', '\uFE98' } },
        { '\u062B', new[] { '\uFE99', '\uFE9A', '\uFE9B', '\uFE9C' } },
        { '\u062C', new[] { '\uFE9D', '\uFE9E', '\uFE9F', '\uFEA0' } },
        { '\u062D', new[] { '\uFEA1', '\uFEA2', '\uFEA3', '\uFEA4' } },
        { '\u062E', new[] { '\uFEA5', '\uFEA6', '\uFEA7', '\uFEA8' } },
        { '\u062F', new[] { '\uFEA9', '\uFEAA' } },
        { '\u0630', new[] { '\uFEAB', '\uFEAC' } },
        { '\u0631', new[] { '\uFEAD', '\uFEAE' } },
        { '\u0632', new[] { '\uFEAF', '\uFEB0' } },
        { '\u0633', new[] { '\uFEB1', '\uFEB2', '\uFEB3', '\uFEB4' } },
        { '\u0634', new[] { '\uFEB5', '\uFEB6', '\uFEB7', '\uFEB8' } },
        { '\u0635', new[] { '\uFEB9', '\uFEBA', '\uFEBB', '\uFEBC' } },
        { '\u0636', new[] { '\uFEBD', '\uFEBE', '\uFEBF', '\uFEC0' } },
        { '\u0637', new[] { '\uFEC1', '\uFEC2', '\uFEC3', '\uFEC4' } },
        { '\u0638', new[] { '\uFEC5', '\uFEC6', '\uFEC7', '\uFEC8' } },
        { '\u0639', new[] { '\uFEC9', '\uFECA', '\uFECB', '\uFECC' } },
        { '\u063A', new[] { '\uFECD', '\uFECE', '\uFECF', '\uFED0' } },
        { '\u0641', new[] { '\uFED1', '\uFED2', '\uFED3', '\uFED4' } },
        { '\u0642', new[] { '\uFED5', '\uFED6', '\uFED7', '\uFED8' } },
        { '\u0643', new[] { '\uFED9', '\uFEDA', '\uFEDB', '\uFEDC' } },
        { '\u0644', new[] { '\uFEDD', '\uFEDE', '\uFEDF', '\uFEE0' } },
        { '\u0645', new[] { '\uFEE1', '\uFEE2', '\uFEE3', '\uFEE4' } },
        { '\u0646', new[] { '\uFEE5', '\uFEE6', '\uFEE7', '\uFEE8' } },
        { '\u0647', new[] { '\uFEE9', '\uFEEA', '\uFEEB', '\uFEEC' } },
        { '\u0648', new[] { '\uFEED', '\uFEEE' } },
        { '\u064A', new[] { '\uFEF1', '\uFEF2', '\uFEF3', '\uFEF4' } },
        { '\u067E', new[] { '\uFB56', '\uFB57', '\uFB58', '\uFB59' } },
        { '\u0686', new[] { '\uFB7A', '\uFB7B', '\uFB7C', '\uFB7D' } },
        { '\u0698', new[] { '\uFB8A', '\uFB8B' } },
        { '\u06A9', new[] { '\uFB8E', '\uFB8F', '\uFB90', '\uFB91' } },
        { '\u06AF', new[] { '\uFB92', '\uFB93', '\uFB94', '\uFB95' } },
        { '\u06CC', new[] { '\uFBFC', '\uFBFD', '\uFBFE', '\uFBFF' } },
    };

    // lam followed by these alefs: isolated and final ligature
    private static readonly Dictionary<char, char[]> lamAlef = new Dictionary<char, char[]>
    {
        { '\u0622', new[] { '\uFEF5', '\uFEF6' } },
        { '\u0623', new[] { '\uFEF7', '\uFEF8' } },
        { '\u0625', new[] { '\uFEF9', '\uFEFA' } },
        { '\u0627', new[] { '\uFEFB', '\uFEFC' } },
    };

    public static bool IsPersianChar(char c)
    {
        // Covers the Arabic block and both Arabic Presentation Forms blocks, so text that has
        // already been shaped still counts.
        return (c >= '\u0600' && c <= '\u06FF') || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
    }

    public static bool HasPersianChar(string text)
    {
        if (text == null)
            return false;
        foreach (var c in text)
            if (IsPersianChar(c))
                return true;
        return false;
    }

    /// <summary>
    /// Arabic vowel marks; they are skipped when looking for neighbours and copied through
    /// unchanged.
    /// </summary>
    private static bool isDiacritic(char c) => c >= '\u064B' && c <= '\u0652';

    /// <summary>
    /// True only for letters with all four forms, which are the ones that let the following letter
    /// take a final or medial form; '\0' and characters outside the table give false.
    /// </summary>
    private static bool joinsForward(char c) => forms.TryGetValue(c, out var f) && f.Length == 4;

    /// <summary>
    /// Whether c can take a join from the letter before it: any letter in the table except U+0621,
    /// whose single form never connects.
    /// </summary>
    private static bool joins(char c) => forms.ContainsKey(c) && c != '\u0621';

    public static string FixPersian(string text, bool reverse)
    {
        // Also returns null unchanged, since HasPersianChar is false for null.
        if (!HasPersianChar(text))
            return text;

        var shaped = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (!forms.TryGetValue(c, out var f))
            {
                shaped.Append(c);
                continue;
            }

            // Neighbours skip diacritics, so a vowel mark between two letters does not break their
            // join; past either end of the string the neighbour is '\0', which joins nothing.
            var previous = neighbour(text, i, -1);
            var next = neighbour(text, i, 1);
            var joinedBefore = joinsForward(previous);

            if (c == '\u0644' && lamAlef.TryGetValue(next, out var ligature))
            {
                // Picks the final ligature when the letter before joins forward, otherwise the
                // isolated one.
                shaped.Append(ligature[joinedBefore ? 1 : 0]);
                // next is the first non-diacritic after i, so IndexOf lands on that alef, and the
                // loop's i++ moves past it; any diacritics between lam and alef are dropped.
                i = text.IndexOf(next, i + 1);
                continue;
            }

            // Needs both conditions: this letter must join forward and the next must accept a
            // join, so a letter before a space or U+0621 keeps its final or isolated form.
            var joinedAfter = f.Length == 4 && joins(next);
            // For example, with three four-form letters in a row, the first has only joinedAfter
            // and gets f[2], the middle has both and gets f[3], and the last has only joinedBefore
            // and gets f[1]; U+0621 always falls through to f[0].
            if (joinedBefore && joinedAfter) shaped.Append(f[3]);
            else if (joinedAfter) shaped.Append(f[2]);
            else if (joinedBefore && f.Length > 1) shaped.Append(f[1]);
            else shaped.Append(f[0]);
        }

        if (!reverse)
            return shaped.ToString();

        // Each line is reversed on its own, so line breaks stay where they were.
        var lines = shaped.ToString().Split('\n');
        for (int i = 0; i < lines.Length; i++)
            lines[i] = toVisualOrder(lines[i]);
        return string.Join("\n", lines);
    }

    private static char neighbour(string text, int index, int step)
    {
        // Steps in the given direction past diacritics and returns '\0' once it leaves the string.
        for (int i = index + step; i >= 0 && i < text.Length; i += step)
            if (!isDiacritic(text[i]))
                return text[i];
        return '\0';
    }

    /// <summary>
    /// Right to left: the line is reversed, but runs of digits and Latin text keep their order
    /// </summary>
    private static string toVisualOrder(string line)
    {
        var result = new StringBuilder(line.Length);
        // Reads from the last character backwards; right-to-left characters are appended one at a
        // time, mirrored, so they come out reversed.
        int i = line.Length - 1;
        while (i >= 0)
        {
            if (!isLeftToRight(line[i]))
            {
                result.Append(mirror(line[i]));
                i--;
                continue;
            }
            int end = i;
            // A run goes back over left-to-right characters, and over any space that has such a
            // character right before it, so separate Latin words stay one run. For example, P1 P2
            // space a b space 1 2 becomes "ab 12", then a space, then P2 and P1.
            while (i >= 0 && (isLeftToRight(line[i]) || (line[i] == ' ' && i > 0 && isLeftToRight(line[i - 1]))))
                i--;
            // The run is copied forward from i + 1, keeping its characters in their original
            // order.
            result.Append(line, i + 1, end - i);
        }
        return result.ToString();
    }

    /// <summary>
    /// Letters and digits outside the Arabic blocks keep their order, and so do the Persian digits
    /// U+06F0 to U+06F9, which lie inside the block and need this explicit range.
    /// </summary>
    private static bool isLeftToRight(char c) => char.IsLetterOrDigit(c) && !IsPersianChar(c) || (c >= '\u06F0' && c <= '\u06F9');

    /// <summary>
    /// Reversing the line flips which way each bracket faces, so swapping them keeps each opening
    /// bracket in front of its text on screen.
    /// </summary>
    private static char mirror(char c)
    {
        switch (c)
        {
            case '(': return ')';
            case ')': return '(';
            case '[': return ']';
            case ']': return '[';
            case '<': return '>';
            case '>': return '<';
            default: return c;
        }
    }
}
