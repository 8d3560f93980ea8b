/*
 * Plain data for dialog contents. A text element carries a string; a button carries a label, an
 * action, and whether clicking also closes the dialog, which defaults to true.
 */
using UnityEngine;

public class DialogElement {

}

public class DialogText : DialogElement {
    public string text;
    public DialogText(string text)
    {
        this.text = text;
    }
}

public class DialogButton : DialogElement
{
    public string text;
    public System.Action action;
    public bool autoClose;
    public DialogButton(string text, System.Action action = null, bool autoClose = true)
    {
        this.text = text;
        this.action = action;
        this.autoClose = autoClose;
    }
}
