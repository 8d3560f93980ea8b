/*
 * Opens the studio's social profiles, trying each app's URL scheme first and then falling back to
 * a web page. tw and insta open an app link and start CheckApp with an index into webURLs. If
 * OnApplicationPause has not fired within half a second, the app is taken as not launched and the
 * matching web URL opens.
 */
using System.Collections;
using UnityEngine;

public class About : MonoBehaviour {
    /// <summary>
    /// CheckApp reads this by index, 0 from tw and 1 from insta, so the order must match.
    /// </summary>
    string[] webURLs = new string[]{

        "https://www.twitter.com/examplestudio",

        "https://www.instagram.com/examplestudio/"

    };

    bool launchedApp;

    public void tw(){
        Application.OpenURL("twitter://user?user_id=examplestudio");
        StartCoroutine(CheckApp(0));
    }

    public void insta(){
        Application.OpenURL("instagram://user?username=examplestudio");
        StartCoroutine(CheckApp(1));
    }

    public void website(){
        Application.OpenURL("http://examplestudio.example");
    }

    public void aparat(){
        Application.OpenURL("http://www.aparat.com/examplestudio");
    }

    void OnApplicationPause () {
        launchedApp = true;
    }

    IEnumerator CheckApp(int index){
        // The unscaled wait still elapses when Time.timeScale is zero.
        yield return StartCoroutine(Utils.WaitForSecondsUnscaled(.5f));
        if(!launchedApp)
            Application.OpenURL(webURLs[index]);
    }
}
