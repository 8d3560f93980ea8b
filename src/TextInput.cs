/*
 * Opens the on-screen keyboard as a coroutine and, once the keyboard closes, passes the entered
 * text to onEnd, or null when it was cancelled.
 */
using System.Collections;
using UnityEngine;

public class TextInput
{
    public static IEnumerator GetText(string placeholder, System.Action<string> onEnd)
    {
        // The keyboard's own limit is 250 characters while the loop below keeps 160 by trimming
        // one character per frame, so longer pasted text shrinks over several frames.
        var tk = new TouchScreenKeyboard("", TouchScreenKeyboardType.Default, false, false, false, false, placeholder, 250);

        while (tk.active)
        {
            if (tk.text.Length > 160)
            {
                tk.text = tk.text.Remove(tk.text.Length - 1);
            }
            if (tk.text.Length > 0)
            {
                var arr = tk.text.ToCharArray();

                for (int i = 0; i < arr.Length - 1; i++)
                {
                    var category = char.GetUnicodeCategory(arr[i]);

                    // Characters in these categories, such as the surrogate halves of emoji, are
                    // removed. Replace strips every occurrence of the character, not just the one
                    // at position i.
                    if (category == System.Globalization.UnicodeCategory.NonSpacingMark ||
                        category == System.Globalization.UnicodeCategory.Surrogate ||
                        category == System.Globalization.UnicodeCategory.ModifierSymbol ||
                        category == System.Globalization.UnicodeCategory.OtherSymbol)
                        tk.text = tk.text.Replace(arr[i].ToString(), "");
                }
            }
            yield return null;
        }

        if (tk.wasCanceled)
        {
            onEnd?.Invoke(null);
            yield break;
        }

        // If the keyboard closes neither cancelled nor done, onEnd is never called.
        if (tk.done)
            onEnd?.Invoke(tk.text);
    }
}
