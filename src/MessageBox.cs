/*
 * Shows messages one at a time in a text box and runs its coroutines on GameController.Instance.
 */
using System.Collections;
using UnityEngine;

public class MessageBox : MonoBehaviour
{
    public PersianText MessageText;

    private Coroutine routine;

    private bool isShowing;

    /// <summary>
    /// Each call waits until any timed message has finished. ignoreOld stops only the most recently
    /// started routine, so the new text appears at once.
    /// </summary>
    public void ShowMessageBox(string message, float duration, bool ignoreOld = false)
    {
        if (ignoreOld && isShowing && routine != null)
        {
            GameController.Instance.StopCoroutine(routine);
            isShowing = false;
        }
        routine = GameController.Instance.StartCoroutine(showMessageBox(message, duration));
    }

    private IEnumerator showMessageBox(string message, float duration)
    {
        while (isShowing)
        {
            yield return null;
        }
        gameObject.SetActive(true);
        MessageText.text = message;
        // A duration of zero or less leaves the text up until another message replaces it, and an
        // empty message hides the box.
        if (duration > 0f)
        {
            isShowing = true;
            yield return new WaitForSecondsRealtime(duration);
            isShowing = false;
            gameObject.SetActive(false);
        }
        else
        {
            isShowing = false;
            if (message == "")
            {
                gameObject.SetActive(false);
            }
            yield return null;
        }
    }
}
