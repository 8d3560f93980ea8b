/*
 * Fills a cloned dialog button with its label. On click it plays the click sound, then runs the
 * element's action, which may include closing the dialog.
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogButtonBehaviour : DialogElementBehaviour
{

    public Text textComponent;
    public Button buttonComponent;

    public override void Init(DialogElement elem)
    {
        DialogButton elemButton = elem as DialogButton;
        textComponent.text = elemButton.text;
        buttonComponent.onClick.AddListener(() =>
        {
            AudioManager.PlayClick();
            elemButton.action();
        });
    }

}
