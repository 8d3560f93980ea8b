// Stand-in of the Unity engine (UnityEngine): Input keys fed by the host, and the on-screen keyboard.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Menu = 319, Mouse0 = 323,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> queued = new HashSet<KeyCode>();

        // A host key press is a tap within one frame: down, held and up during the next frame.
        internal static void Press(KeyCode key) => queued.Add(key);
        internal static void BeginFrame()
        {
            pressed.Clear();
            pressed.UnionWith(queued);
            queued.Clear();
        }
        internal static void Reset() { pressed.Clear(); queued.Clear(); }

        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// In Unity GetKeyUp comes in a later frame than GetKeyDown; here all three are true in the
        /// same frame.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => pressed.Contains(key);
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress, Social = 9, Search = 10 }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }

        internal static TouchScreenKeyboard open;
        string m_Text;
        readonly int characterLimit;

        /// <summary>
        /// The autocorrection, multiline, secure and alert arguments are ignored here, while Unity
        /// hands them to the platform keyboard.
        /// </summary>
        public TouchScreenKeyboard(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit)
        {
            this.characterLimit = characterLimit;
            this.text = text;
            type = keyboardType;
            placeholder = textPlaceholder ?? "";
            if (open != null) open.Close(Status.LostFocus);
            open = this;
        }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true,
            bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0) =>
            new TouchScreenKeyboard(text, keyboardType, autocorrection, multiline, secure, alert, textPlaceholder, characterLimit);

        /// <summary>
        /// Always true here; Unity gives true only on platforms with an on-screen keyboard.
        /// </summary>
        public static bool isSupported => true;
        internal TouchScreenKeyboardType type { get; }
        internal string placeholder { get; }
        public Status status { get; private set; } = Status.Visible;
        public bool done => status == Status.Done;
        public bool wasCanceled => status == Status.Canceled;
        public bool active
        {
            get => status == Status.Visible;
            set { if (!value && active) Close(Status.LostFocus); }
        }
        public string text
        {
            get => m_Text;
            set
            {
                m_Text = value ?? "";
                if (characterLimit > 0 && m_Text.Length > characterLimit) m_Text = m_Text.Substring(0, characterLimit);
            }
        }

        internal void Close(Status how)
        {
            status = how;
            if (open == this) open = null;
        }
    }
}
