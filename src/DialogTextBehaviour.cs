/*
 * Copies a dialog text element's string into its label; Init expects a DialogText.
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogTextBehaviour : DialogElementBehaviour
{

    public Text textComponent;

    public override void Init(DialogElement elem)
    {
        DialogText elemText = elem as DialogText;
        textComponent.text = elemText.text;
    }
}
