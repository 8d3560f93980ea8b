/*
 * Walks a player through account recovery: checkRecovery looks up accounts for the typed text,
 * processUserRecoveryOptions fixes the user and route, recoveryRequest asks for a code, and
 * verifyCode logs in with it and reloads. The route is kept in the recovery PlayerPrefs key: 0
 * none, 1 password by email, 2 temporary code by Telegram, 3 temporary code otherwise. A
 * two-minute deadline is kept in recoveryTimer, so a pending recovery resumes on the next enable.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using APIConnector;
using Newtonsoft.Json;
using System.Collections.Generic;

public class RecoveryDialog : MonoBehaviour
{
    public Transform userChoiceContainer;
    public ReferenceHelper recoveryUserPrefab;

    public GameObject signInOptions;
    public GameObject signInContainer;
    public GameObject recoveryContainer;
    public GameObject verificationContainer;
    public PersianText verificationText;
    public InputField verificationCode;
    public InputField recoveryInput;
    public Text verificationTime;
    public GameObject cancelButton;

    private UserProfile recoveryUser;
    public GameObject checkRecoveryButton;
    public GameObject telegramRecoveryButton;
    public GameObject emailRecoveryButton;
    public GameObject userMultiChoice;

    /// <summary>
    /// Cleared by startTimer while the deadline runs and set again when it expires; cancel and
    /// backToSignInOptions drop the stored mode only while it is true.
    /// </summary>
    bool isCancelAllowed = true;

    void OnEnable()
    {
        // A nonzero mode means a code was already sent, so the dialog reopens on the code entry
        // box; only mode 2 shows the Telegram wording.
        if (PlayerPrefs.GetInt("recovery", 0) > 0)
        {
            showVerificationBox(true, PlayerPrefs.GetInt("recovery") == 2);
        }
    }

    /// <summary>
    /// Sends dialogs to Initializer.instance when no Menu.Instance exists and to the menu
    /// otherwise; setLoading picks its target the same way.
    /// </summary>
    void openDialogue(string message, string b1Text = "", System.Action onButton1Pressed = null, string b2Text = "", System.Action onButton2Pressed = null)
    {
        //If Recovery Dialog is running first time.
        if (Menu.Instance == null)
        {
            Initializer.instance.openDialogue(message, b1Text, onButton1Pressed, b2Text, onButton2Pressed);
        }
        else
        {
            Menu.Instance.openDialogue(message, b1Text, onButton1Pressed, b2Text, onButton2Pressed);
        }
    }

    void setLoading(bool state)
    {
        //If Recovery Dialog is running first time.
        if (Menu.Instance == null)
        {
            Initializer.instance.loadingPage.SetActive(state);
        }
        else
        {
            Menu.Instance.setLoading(state);
        }
    }

    #region UX functions

    /// <summary>
    /// go back to the previous menu
    /// </summary>
    public void backToSignInOptions()
    {
        if (isCancelAllowed)
        {
            cancel();
        }
        else
        {
            // While the deadline runs, leaving returns to the sign-in options but keeps the stored
            // mode, so the pending code can still be entered later.
            signInOptions.SetActive(true);
            signInContainer.SetActive(true);
            verificationContainer.SetActive(false);
        }
    }
    #endregion

    #region HTTP Requests

    /// <summary>
    /// sends a request to reset password with verification code
    /// </summary>
    /// <param name="useTelegram">Use telegram or email for verification code?</param>
    public void recoveryRequest(bool useTelegram)
    {
        if (recoveryUser == null)
        {
            Debug.LogError("recoveryUser is null!");
        }

        setLoading(true);

        ApiConnector.Instance.RecoverAccount(recoveryUser, useTelegram, (isTempPass, err) =>
        {
            setLoading(false);
            if (err == null)
            {
                print("recovery mode is set");
                // Without a userId the code is treated as a temporary password. With one, Telegram
                // gives mode 2, and email gives 3 for a temporary password or 1 for the account's
                // own password.
                if (string.IsNullOrEmpty(recoveryUser.userId))
                {
                    PlayerPrefs.SetInt("recovery", 3);
                }
                else if (isTempPass)
                {
                    PlayerPrefs.SetInt("recovery", useTelegram ? 2 : 3);
                }
                else
                {
                    PlayerPrefs.SetInt("recovery", useTelegram ? 2 : 1);
                }

                // The deadline is two minutes after ApiConnector.CurrentUtc, stored as JSON so
                // startTimer and later sessions read the same instant.
                PlayerPrefs.SetString("recoveryTimer", JsonConvert.SerializeObject(ApiConnector.CurrentUtc.AddMinutes(2)));
                PlayerPrefs.Save();
                showVerificationBox(true, useTelegram);
            }
            else
            {
                openDialogue(err.fa + string.Empty, "باشه");
            }
        });
    }
    #endregion

    #region Verification

    /// <summary>
    /// Show or hide the verification box
    /// </summary>
    /// <param name="show"></param>
    /// <param name="telegram">is the verification message sent to telegram or email</param>
    public void showVerificationBox(bool show, bool telegram)
    {
        if (show)
        {
            recoveryContainer.SetActive(false);
            if (telegram)
            {
                verificationText.text = "کد ورود به تلگرام شما ارسال شد.";
            }
            else
            {
                verificationText.text = "کد ورود به ایمیل شما ارسال شده است. ممکن است فرایند ارسال کمی طول بکشد و یا در پوشه ی اسپم ایمیل شما باشد.";
            }
            verificationContainer.SetActive(true);
            // Starting the countdown here is what blocks cancelling until the stored deadline
            // passes.
            StartCoroutine(startTimer());
        }
        else
        {
            verificationContainer.SetActive(false);
            recoveryContainer.SetActive(true);
        }
    }

    /// <summary>
    /// sends final request for reseting password to log in again
    /// </summary>
    public void verifyCode()
    {
        if (verificationCode.text.Length < 2)
        {
            return;
        }

        setLoading(true);
        // Modes 2 and 3 send the code as a temporary password; mode 1 sends it as the password of
        // the username ApiConnector holds as pending.
        var useTelegram = PlayerPrefs.GetInt("recovery") == 2;
        var tempPassword = PlayerPrefs.GetInt("recovery") == 3;
        if (useTelegram || tempPassword)
        {
            var tempPassCode = string.Empty;
            foreach (var c in verificationCode.text)
            {
                // Persian digits U+06F0 to U+06F9 are mapped to ASCII by offset; for example, '۵'
                // (1781) becomes 1781 - 1776 + 48 = 53, which is '5'. Other characters pass
                // through unchanged.
                if (c >= '۰' && c <= '۹')
                {
                    tempPassCode += (char) (c - 1776 + 48);
                }
                else
                {
                    tempPassCode += c;
                }
            }

            verificationCode.text = tempPassCode;

            ApiConnector.Instance.LoginWithTempPassword(verificationCode.text, (success, err) =>
            {
                setLoading(false);
                if (success)
                {
                    // Clearing the mode before Initializer.Reload keeps the reloaded dialog from
                    // reopening the code box.
                    PlayerPrefs.SetInt("recovery", 0);
                    PlayerPrefs.Save();
                    Initializer.Reload();
                }
                else
                {
                    openDialogue(err + string.Empty, "باشه");
                }
            });
        }
        else
        {

            ApiConnector.Instance.LoginWithPassword(ApiConnector.Instance.GetRecoveryPendingUsername(), verificationCode.text, (success, err) =>
            {
                setLoading(false);
                if (success)
                {
                    PlayerPrefs.SetInt("recovery", 0);
                    PlayerPrefs.Save();
                    Initializer.Reload();
                }
                else
                {
                    openDialogue(err + string.Empty, "باشه");
                }
            });
        }
    }

    /// <summary>
    /// Exits the recovery mode
    /// </summary>
    public void cancel()
    {
        // Once the deadline has passed the mode is cleared; before that the view closes but the
        // pending recovery remains.
        if (isCancelAllowed)
        {
            PlayerPrefs.SetInt("recovery", 0);
            PlayerPrefs.Save();
        }
        showVerificationBox(false, false);
        // With an Initializer present, the dialog swaps back to the sign-in container; otherwise
        // it is removed through Menu.Instance.popMenu.
        if (Initializer.instance != null)
        {
            recoveryContainer.SetActive(false);
            signInContainer.SetActive(true);
        }
        else
        {
            Menu.Instance.popMenu(gameObject);
        }
    }
    #endregion

    #region Multi user choice functions


    public void processUserRecoveryOptions(UserProfile selectedUser)
    {
        // Hides the lookup button and locks its input, then shows a button for each route the
        // chosen user has: Telegram when linked, email when one is set.
        userMultiChoice.SetActive(false);

        recoveryInput.interactable = false;
        checkRecoveryButton.SetActive(false);

        recoveryUser = selectedUser;

        if (selectedUser.telegramLinked)
        {
            telegramRecoveryButton.SetActive(true);
        }

        if (!string.IsNullOrEmpty(selectedUser.email))
        {
            emailRecoveryButton.SetActive(true);
        }

        // With no route, the check button comes back. With exactly one (XOR), the request goes out
        // at once. With both, the player picks a button.
        if (!telegramRecoveryButton.activeInHierarchy && !emailRecoveryButton.activeInHierarchy)
        {
            openDialogue("این حساب کاربری به تلگرام و یا ایمیل متصل نیست.", "باشه");
            checkRecoveryButton.SetActive(true);
        }
        else if (telegramRecoveryButton.activeInHierarchy ^ emailRecoveryButton.activeInHierarchy)
        {
            if (telegramRecoveryButton.activeInHierarchy)
            {
                print("trying recovery with telegram automatically!");
                recoveryRequest(true);
            }
            else
            {
                print("trying recovery with email automatically!");
                recoveryRequest(false);
            }
        }
    }
    #endregion

    IEnumerator startTimer()
    {
        isCancelAllowed = false;
        string DTS = PlayerPrefs.GetString("recoveryTimer");
        DateTime dt = JsonConvert.DeserializeObject<DateTime>(DTS);

        while (true)
        {
            // Takes the deadline minus now, truncated to whole seconds; below one second the text
            // clears and cancelling is allowed again.
            int remainingSeconds = (int)(dt - ApiConnector.CurrentUtc).TotalSeconds;
            if (remainingSeconds < 1)
            {
                verificationTime.text = string.Empty;
                isCancelAllowed = true;
                break;
            }
            // The seconds are added to DateTime's zero value and formatted as a time of day; for
            // example, 95 seconds shows 00:01:35.
            verificationTime.text = string.Empty + new DateTime().AddSeconds(remainingSeconds).ToString("HH:mm:ss");
            yield return new WaitForSeconds(1);
        }
    }

    public void checkRecovery()
    {
        // Text shorter than two characters is ignored without a message.
        if (recoveryInput.text.Length < 2)
        {
            return;
        }

        setLoading(true);

        ApiConnector.Instance.CheckForRecovery(recoveryInput.text, (users, err) =>
        {
            setLoading(false);

            if (err != null)
            {
                openDialogue(err.fa, "باشه");
                return;
            }

            // Several matches rebuild the choice list, destroying old entries first, with one
            // button per user that continues with that user; no match does nothing.
            if (users.Count > 1)
            {
                userMultiChoice.SetActive(true);

                foreach (Transform child in userChoiceContainer.transform)
                {
                    GameObject.Destroy(child.gameObject);
                }

                foreach (var u in users)
                {
                    var newInstance = GameObject.Instantiate<ReferenceHelper>(recoveryUserPrefab, userChoiceContainer, false);

                    newInstance.texts[0].text = u.username;
                    newInstance.buttons[0].onClick.AddListener(() =>
                    {
                        processUserRecoveryOptions(u);
                    });
                }
                return;
            }
            else if (users.Count == 1)
            {
                processUserRecoveryOptions(users[0]);
            }
        });
    }
}
