/*
 * Display options for showing an ad, with rotation modes given as integer codes 1 to 5.
 */
namespace TapsellSDK
{
    public class TapsellShowOptions
    {

        public static int ROTATION_LOCKED_PORTRAIT = 1;
        public static int ROTATION_LOCKED_LANDSCAPE = 2;
        public static int ROTATION_UNLOCKED = 3;
        public static int ROTATION_LOCKED_REVERSED_PORTRAIT = 4;
        public static int ROTATION_LOCKED_REVERSED_LANDSCAPE = 5;

        public bool backDisabled = false;
        public bool immersiveMode = false;
        /// <summary>
        /// The defaults leave back enabled, immersive mode off, rotation unlocked and no dialog.
        /// </summary>
        public int rotationMode = ROTATION_UNLOCKED;
        public bool showDialog = false;
    }
}
