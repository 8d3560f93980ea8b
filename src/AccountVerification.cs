/*
 * Runs a two-page verification UI: page1 asks for an email and page2 asks for a code. Each Ask
 * method shows its own page, hides the other, and wires the caller's action to that page's button.
 * It also sets the button label, using the localized "Confirm" when btnText is null or empty.
 * InputField1OnEdit grays or ungrays the first button from the email field's length.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Page for acount verification
/// </summary>
public class AccountVerification : MonoBehaviour {
    public GameObject page1;
    public InputField inputField1;
    public Text infoText1;
    public Button button1;
    public Text buttonText1;
    public GrayoutEffect grayoutTarget1;

    public GameObject page2;
    public InputField inputField2;
    public Text infoText2;
    public Button button2;
    public Text buttonText2;
    public GrayoutEffect grayoutTarget2;
    public Text hintText;

    public void AskForEmailInput(Action action, string btnText = ""){
        page2.SetActive(false);
        page1.SetActive(true);

        infoText1.text = Localize.Get("Please enter your email below");

        // Clearing first ensures that showing the page again runs only the newest action, not
        // every earlier one too.
        button1.onClick.RemoveAllListeners();
        button1.onClick.AddListener(() => action());

        if (!string.IsNullOrEmpty(btnText))
            buttonText1.text = btnText;
        else
            buttonText1.text = Localize.Get("Confirm");

        if (grayoutTarget1 != null){
            grayoutTarget1.GrayOut = true;
            // The first button starts grayed with dim text until InputField1OnEdit sees enough
            // input.
            buttonText1.color = new Color(.3f, .3f, .3f, 1);
        }
    }

    public void InputField1OnEdit(){
        // Only length is checked: 8 characters ungray the button, and 7 or fewer keep it grayed.
        if (inputField1.text.Length > 7){
            if (grayoutTarget1 != null){
                grayoutTarget1.GrayOut = false;
                buttonText1.color = ColorSetter.GetColor(ColorPallete.UITextDark);
            }
        }

        else{
            if (grayoutTarget1 != null){
                grayoutTarget1.GrayOut = true;
                buttonText1.color = new Color(.3f, .3f, .3f, 1);
            }
        }
    }

    public void AskForVerificationInput(Action action, string email, string btnText = ""){
        page2.SetActive(true);
        page1.SetActive(false);

        // The rich text color tags make the email stand out where it fills {0} in the localized
        // sentence.
        string coloredEmail = "<color=\"#ffffff\">" + email + "</color>";
        infoText2.text = Localize.Get("Please enter the code emailed to\n{0}", coloredEmail);

        button2.onClick.RemoveAllListeners();
        button2.onClick.AddListener(() => action());

        if (!string.IsNullOrEmpty(btnText))
            buttonText2.text = btnText;
        else
            buttonText2.text = Localize.Get("Confirm");
    }
}
