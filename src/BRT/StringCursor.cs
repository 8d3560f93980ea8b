/*
 * Reads a string forward from a moving index, so protocol frames can be split into fields by
 * length or by separator.
 */
namespace BRT
{
    public class StringCursor
    {
        public string data;
        public int index;
        public int length;

        public StringCursor(string str)
        {
            data = str;
            length = str.Length;
        }

        public int GetRemainingCount()
        {
            return length - index;
        }

        public string Read(int size)
        {
            var newIndex = index + size;
            var result = data.Substring(index, size);
            if (result.Length != size)
                newIndex -= size - result.Length;
            index = newIndex;
            return result;
        }

        public string ReadToEnd()
        {
            var result = data.Substring(index);
            index = length;
            return result;
        }

        /// <summary>
        /// Searches only the unread part, and the found position is relative to index, so
        /// Read(position) takes exactly the text before the separator. Without a match, the rest of
        /// the string is returned. For example, at index 1 of "R1A;A;hi", ReadTo(";", true) returns
        /// "1A" and leaves index at 4.
        /// </summary>
        public string ReadTo(string s, bool consumeSearchPhrase = false, bool includeSearchPhrase = false)
        {
            var position = data.Substring(index).IndexOf(s);
            if (position < 0)
                return ReadToEnd();
            var result = Read(position);
            if (consumeSearchPhrase)
            {
                Read(s.Length);
                if (includeSearchPhrase)
                    result += s;
            }
            return result;
        }
    }
}
