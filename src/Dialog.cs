/*
 * Builds modal pop-ups from a list of text and button elements. The static Open helpers
 * instantiate the dialog prefab under DialogContainer, and Init clones a text or button template
 * for each element in order. StackCount tracks how many dialogs are open: Open raises it, and
 * Close lowers it while destroying the dialog.
 */
using UnityEngine;
using UnityEngine.UI;

public class Dialog : MonoBehaviour
{
    [Header("References")]
    public DialogTextBehaviour dialogTextPrefab;
    public DialogButtonBehaviour dialogButtonPrefab;

    [HideInInspector]
    public DialogElement[] elements;

    /// <summary>
    /// Shared by all dialogs; only Open and Close change it.
    /// </summary>
    public static int StackCount;

    public static DialogText GetTextElement(string text)
    {
        return new DialogText(text);
    }


    public static DialogButton GetButtonElement(string text, System.Action action = null, bool autoClose = true)
    {
        return new DialogButton(text, action, autoClose);
    }

    public static Dialog Open(params DialogElement[] elements)
    {
        Dialog diag = GameObject.Instantiate(DialogContainer.Instance.dialogPrefab, DialogContainer.Instance.transform, false);
        diag.Init(elements);
        StackCount ++;
        return diag;
    }
    public static Dialog OpenDefault(string text, string closeText = null, System.Action closeAction = null){
        closeText = closeText == null? Localize.Get("OK") : closeText;
        return Open(GetTextElement(text), GetButtonElement(closeText, closeAction));
    }

    public static Dialog OpenDefaultWithAction(string text, string actionButtonText, System.Action action, string closeText = null){
        closeText = closeText == null? Localize.Get("Close") : closeText;
        // Buttons appear in element order, so the close button comes before the action button, and
        // OpenDefaultYesNo likewise puts No before Yes.
        return Open(GetTextElement(text), GetButtonElement(closeText), GetButtonElement(actionButtonText, action));
    }

    public static Dialog OpenDefaultYesNo(string text, System.Action yesAction, System.Action noAction = null){
        return Open(GetTextElement(text), GetButtonElement(Localize.Get("No"), noAction), GetButtonElement(Localize.Get("Yes"), yesAction));
    }

    public void Init(DialogElement[] elements)
    {
        this.elements = elements;
        transform.SetAsLastSibling();
        foreach (DialogElement elem in elements)
        {
            DialogElementBehaviour beh = null;
            if (elem is DialogButton)
            {
                DialogButton button = elem as DialogButton;
                // A null action is replaced with an empty one so that Close can be appended and
                // the click handler can always invoke it.
                if (button.action == null)
                {
                    button.action = () => { };
                }
                // With autoClose set, Close runs after the caller's action in the same click.
                if (button.autoClose) button.action += Close;
                // Each clone is appended to the template's own parent, so elements stack in the
                // order given.
                beh = GameObject.Instantiate(dialogButtonPrefab, dialogButtonPrefab.transform.parent);
            }
            else if (elem is DialogText)
            {
                beh = GameObject.Instantiate(dialogTextPrefab, dialogTextPrefab.transform.parent);
            }
            if (beh != null)
            {
                beh.gameObject.SetActive(true);
                beh.Init(elem);
            }
        }
        // Puts the buttons' container last among its siblings, below the text.
        dialogButtonPrefab.transform.parent.SetAsLastSibling();
    }



    public void Close()
    {
        StackCount--;
        GameObject.Destroy(gameObject);
    }

    public void Close(float delaySeconds)
    {
        // Closes after the delay through Utils.DoDelayed, and the count drops only then.
        StartCoroutine(Utils.DoDelayed(delaySeconds, Close));
    }

}
