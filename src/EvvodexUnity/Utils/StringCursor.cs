namespace EvvodexUnity.Utils
{
    /// <summary>
    /// Reads a string from the front, piece by piece
    /// </summary>
    public class StringCursor : BRT.StringCursor
    {
        public StringCursor(string str) : base(str)
        {
        }

        public bool IsEnded => index >= length;

        /// <summary>
        /// Reads up to the separator and consumes it
        /// </summary>
        public string ReadTo(char separator)
        {
            return ReadTo(separator.ToString(), true);
        }
    }
}
