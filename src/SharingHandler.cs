/*
 * Opens Android's share sheet for plain text through the JNI bridge. It works only in an Android
 * player.
 */
using UnityEngine;

public class SharingHandler
{
    public static void Share(string text)
    {
        AndroidJavaClass intentClass = new AndroidJavaClass("android.content.Intent");
        AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent");
        // setAction, putExtra and setType each return the Intent, which is why they are called
        // with an AndroidJavaObject result.
        intentObject.Call<AndroidJavaObject>("setAction", intentClass.GetStatic<string>("ACTION_SEND"));

        intentObject.Call<AndroidJavaObject>("putExtra", intentClass.GetStatic<AndroidJavaObject>("EXTRA_TEXT"), text);
        intentObject.Call<AndroidJavaObject>("setType", "text/plain");

        AndroidJavaClass unity = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject currentActivity = unity.GetStatic<AndroidJavaObject>("currentActivity");
        // The intent is started directly from Unity's current activity rather than through a
        // chooser.
        currentActivity.Call("startActivity", intentObject);
        
    }
}
