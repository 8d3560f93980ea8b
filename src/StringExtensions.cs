/// <summary>
/// This class provide string extentions for various purpose.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// This method revrse the whole string.
    /// </summary>
    /// <param name="str"> string to be reversed. </param>
    /// <returns> reversed string. </returns>
    public static string Reverse(this string str)
    {
        if (str.Length <= 1)
        {
            return str;
        }

        char[] charArray = new char[str.Length];

        for (int i = 0; i < charArray.Length; i++)
        {
            charArray[i] = str[str.Length - i - 1];
        }

        return new string(charArray);
    }

    /// <summary>
    /// This method reverse all line seperately with their character ordering
    /// intact. This type of string could be pased to a Text component with
    /// no needs for character level different formatting.
    /// </summary>
    /// <param name="str"> string to be reversed lines. </param>
    /// <returns> reversed lines. </returns>
    public static string ReverseLines(this string str)
    {
        string[] lstr = str.Replace("\r\n", "\n").Split('\r', '\n');

        string[] rlstr = new string[lstr.Length];

        for (int i = 0; i < lstr.Length; i++)
        {
            rlstr[i] = lstr[lstr.Length - i - 1];
        }

        return string.Join("\n", rlstr);
    }

    /// <summary>
    /// This method reverse all line characters seperately and do not deal
    /// with line order. For RTL character reversing you should use octet
    /// interpolation.
    /// </summary>
    /// <param name="str"> The string to be reversed each line. </param>
    /// <returns> reversed each line. </returns>
    public static string ReverseEachLine(this string str)
    {
        string[] lstr = str.Replace("\r\n", "\n").Split('\r', '\n');

        string[] rlstr = new string[lstr.Length];

        for (int i = 0; i < lstr.Length; i++)
        {
            rlstr[i] = lstr[i].Reverse();
        }

        return string.Join("\n", rlstr);
    }

}
