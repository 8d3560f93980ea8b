/*
 * Shows the signed-in player's profile and runs the account sign-up and edit flow. init fills the
 * labels, piece and a fresh die copy from UserProfile.instance. It picks a sign-up layout when the
 * account has neither an email nor a Telegram link, and an edit layout otherwise. Email linking
 * can need a code, so linkEmail saves a pending email and a resend deadline in Config prefs;
 * openEmailInput uses them to resume verification, and resendLimitTimer clears them when time runs
 * out. setPage and nextPage step through the registration sub-pages, and step 0 submits a name
 * change. Every link path ends in updateTicks and CheckProPrize.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;
using System.Collections;
using EvvodexUnity.Models;
using static EvvodexUnity.Internal.PrivelixGameCenter;
using APIConnector;
using EvvodexUnity;
using GCS.Common;
using static Clan;
using UnityEngine.Events;

public class ProfileMenu : MonoBehaviour
{
    [Header("Login")] public Text username;
    public Text email;
    public Text winCount;
    public Text loseCount;
    public Text referralCode;
    public Text referralCodeTitle;
    public GameObject emailContainer;
    public GameObject accountIsRecoverable;
    public Text hintText;

    [Header("Piece")] public PieceStyler piece;

    [Header("Dice model")] public GameObject diceModelContainer;
    /// <summary>
    /// The die copy currently on display; init destroys it before making a new one, so repeated
    /// init calls never stack dice in the container.
    /// </summary>
    DieController dieModel;

    [Header("Register Panel")] public GameObject editButton;
    public GameObject[] newUserObjects;
    public GameObject editPage;
    public InputField usernameInput;
    public InputField emailInput;
    public InputField referralInput;
    public Text buttonText;
    public GameObject editPageButton;
    public GameObject emailTick;
    public GameObject telegramTick;
    public Text nextButtonText;

    public Text usernameEditErrorText;
    public Image[] pageIndicators;
    public Image[] indicators;

    [Header("Edit Email")] public GameObject editEmailContainer;
    public Button editEmailButton;
    public Text editEmailButtonText;
    public Text proPrizeText;
    public Button nextButton;
    public AccountVerification accountLinking;

    public GameObject registerationContainer;
    public GameObject[] registerationSubPages;
    /// <summary>
    /// Index of the visible registration sub-page; setPage writes it and nextPage branches on it.
    /// </summary>
    public int registerationStep = 0;
    /// <summary>
    /// Handle to the running countdown; each start first stops the previous one, so only one
    /// coroutine writes the hint text and closes the panel.
    /// </summary>
    Coroutine resendLimitTimerRoutine;

    private void OnEnable()
    {
        // init uses piece and many other references, so it runs on enable only when the piece is
        // assigned.
        if (piece != null)
            init();
    }

    public void init()
    {
        username.text = UserProfile.instance.displayName;
        referralCode.text = UserProfile.instance.referralCode ?? "";
        referralCodeTitle.text = Localize.Get("Referral code") + ":";
        winCount.text = Localize.Get("Wins") + ": " + UserProfile.instance.wins;
        loseCount.text = Localize.Get("Loses") + ": " + UserProfile.instance.loses;

        piece.setStyle(GamePlayUserProfile.CreateFromProfile(UserProfile.instance, 0, false, true));
        // Unity's Destroy is deferred, so the old die can last until frame end, but dieModel is
        // pointed at the new copy right after.
        if (dieModel != null) Destroy(dieModel.gameObject);
        diceModelContainer.SetActive(true);
        var diceCopy = Instantiate(ResourceManager.LoadDie(UserProfile.instance.die));
        // worldPositionStays is true, so the local position is zeroed next to centre the die in
        // the container.
        diceCopy.transform.SetParent(diceModelContainer.transform, true);
        diceCopy.transform.localPosition = new Vector3(0, 0, 0);
        // Multiplies the prefab's own scale, so a prefab at scale 1 shows at 3 and one at 0.5
        // shows at 1.5.
        diceCopy.transform.localScale *= 3;
        dieModel = diceCopy.GetComponent<DieController>();
        dieModel.ignoreTargetScale = true;
        nextButton.interactable = true;
        // Particle renderers are moved to the UI sorting layer, and the systems simulate in local
        // space, so the particles draw with the UI and move with the die instead of staying in
        // world space.
        var renderers = diceCopy.GetComponentsInChildren<ParticleSystemRenderer>();
        var systems = diceCopy.GetComponentsInChildren<ParticleSystem>();
        foreach (var r in renderers)
            r.sortingLayerName = "UI";
        foreach (var s in systems)
        {
            var main = s.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
        }

        // Guests get no prefilled name, so the input keeps its current text, and onUserNameEditEnd
        // treats any guest as having a new name.
        if (UserProfile.instance.guest == false)
            usernameInput.text = UserProfile.instance.displayName;
        email.text = UserProfile.instance.igcProfile.email ?? "";
        // With no email and no Telegram link the account counts as unregistered: the hint and
        // new-user objects are shown, the referral code and edit button are hidden, and the
        // edit-page button gets a bloom effect.
        if (String.IsNullOrEmpty(UserProfile.instance.igcProfile.email) && !UserProfile.instance.igcProfile.telegramLinked)
        {
            hintText.gameObject.SetActive(true);
            referralCode.gameObject.SetActive(false);
            referralCodeTitle.gameObject.SetActive(false);
            accountIsRecoverable.SetActive(false);
            editButton.SetActive(false);
            foreach (var go in newUserObjects) go.SetActive(true);
            buttonText.text = Localize.Get("Sign up");
            Menu.Instance.bloomEffect(editPageButton, 1);
        }
        else
        {
            buttonText.text = Localize.Get("Edit");
            hintText.gameObject.SetActive(false);
            accountIsRecoverable.SetActive(true);
            accountIsRecoverable.SetActive(true);
            editButton.SetActive(true);
            foreach (var go in newUserObjects) go.SetActive(false);
            referralCode.gameObject.SetActive(true);
            referralCodeTitle.gameObject.SetActive(true);
        }

        // Runs after the layout switch so the ticks and email label match the same profile state.
        updateTicks();

        if (UserProfile.instance.isPro)
        {
            proPrizeText.text = Localize.Get("Gift has been sent to you. If you haven't got the message please check and make sure your email and telegram are set correctly.");
        }
        else
        {
            // Counts down to a gift after three games in total; with 1 win and 1 loss, n = 3 - 1 -
            // 1 = 1.
            int n = 3 - UserProfile.instance.wins - UserProfile.instance.loses;
            proPrizeText.text = Localize.Get("Get a gift after playing {0} more games.", n);
        }
    }

    public void openCustomizationPage()
    {
        Menu.Instance.shopManager.OpenTab(0);
    }

    public void openDicePage()
    {
        Menu.Instance.shopManager.OpenTab(1);
    }

    /// <summary>
    /// Syncs the email and Telegram ticks with the profile. It can enable the next button but never
    /// disables it, so a link made here undoes the disable done in nextPage.
    /// </summary>
    void updateTicks()
    {
        if (!String.IsNullOrEmpty(UserProfile.instance.igcProfile.email))
        {
            emailTick.SetActive(true);
            nextButton.interactable = true;
            email.text = UserProfile.instance.igcProfile.email ?? "";
        }
        else
        {
            emailTick.SetActive(false);
            email.text = "";
        }

        if (UserProfile.instance.igcProfile.telegramLinked)
        {
            telegramTick.SetActive(true);
            nextButton.interactable = true;
        }
        else
        {
            telegramTick.SetActive(false);
        }
    }

    public void LinkTelegram()
    {
        // A confirm dialog comes first. Cancel has no action, and only Continue shows the loading
        // state and starts the link request.
        Dialog.Open(new DialogElement[]
        {
            Dialog.GetTextElement(Localize.Get("To link your account, when the bot page in Telegram app is opened, tap the Start button.")),
            Dialog.GetButtonElement(Localize.Get("Cancel")),
            Dialog.GetButtonElement(Localize.Get("Continue"), () =>
            {
                Menu.Instance.setLoading(true);

                ApiConnector.Instance.LinkTelegram(
                    delegate(ApiException error, bool isTelegramLinked)
                    {
                        // Loading is cleared before branching, so error, refusal and success all
                        // hide it.
                        Menu.Instance.setLoading(false);

                        if (error != null)
                        {
                            Dialog.OpenDefault(error + "");
                            updateTicks();
                            return;
                        }

                        // A reply with no error but a false flag gets its own failure message, and
                        // the ticks are still refreshed.
                        if (!isTelegramLinked)
                        {
                            Dialog.OpenDefault(Localize.Get("Telegram link failed"));
                            updateTicks();
                            return;
                        }

                        ApiConnector.Instance.CheckProPrize();
                        updateTicks();
                    });
            })
        });
    }

    public void openEmailInput()
    {
        // Holds back navigation while the email panel is open. closeEmailInput undoes it, so every
        // open must be matched by exactly one close.
        Menu.Instance.LockBack++;
        editEmailContainer.SetActive(true);
        var pendingEmailVerification =
            Config.GetPref("pendingEmailVerification", ApiConnector.CurrentUtc);
        var pendingEmail = Config.GetPref("pendingEmail", "");
        // An empty pending email means no verification is in progress, so a new address is asked
        // for. Otherwise the code prompt comes back for the saved address and the countdown
        // restarts from the stored deadline.
        if (String.IsNullOrEmpty(pendingEmail))
        {
            accountLinking.AskForEmailInput(() => linkEmail());
        }
        else
        {
            emailVerification();
            if (resendLimitTimerRoutine != null)
                StopCoroutine(resendLimitTimerRoutine);
            resendLimitTimerRoutine = StartCoroutine(resendLimitTimer());
        }

        // Prefills the current linked email; an unlinked profile gets an empty field.
        emailInput.text = UserProfile.instance.igcProfile.email ?? "";
    }

    public void closeEmailInput()
    {
        Menu.Instance.LockBack--;
        editEmailContainer.SetActive(false);
    }

    public void linkEmail()
    {
        // The format check happens locally, so a bad address never reaches the server or turns on
        // loading.
        if (!ApiConnector.IsEmailValid(emailInput.text))
        {
            Dialog.Open(new DialogElement[]
            {
                Dialog.GetTextElement(Localize.Get("Email is not entered correctly")),
                Dialog.GetButtonElement(Localize.Get("OK"))
            });
            return;
        }

        Menu.Instance.setLoading(true);
        ApiConnector.Instance.EditEmail(emailInput.text, (ApiException error, LinkEmailResponse result) =>
        {
            Menu.Instance.setLoading(false);

            if (error != null)
            {
                Dialog.OpenDefault(error.Message ?? "");
                return;
            }

            email.text = UserProfile.instance.igcProfile.email ?? "";

            // When a code is needed, the pending state is saved and the panel stays open on the
            // code prompt. Only when no code is needed does it close and refresh at once.
            if (ApiConnector.Instance.IsEmailVerificationRequired())
            {
                setPendingEmailVerification(result.resendLimitExpiresInMS, emailInput.text);
                emailVerification();
                if (resendLimitTimerRoutine != null)
                    StopCoroutine(resendLimitTimerRoutine);
                resendLimitTimerRoutine = StartCoroutine(resendLimitTimer());
                return;
            }

            closeEmailInput();

            updateTicks();
            ApiConnector.Instance.CheckProPrize();
        });
    }


    /// <summary>
    /// Stores the deadline as now plus resendLimitMs; for example, 90000 ms puts it 90 seconds
    /// ahead. It also stores the address that openEmailInput and emailVerification read back.
    /// </summary>
    public void setPendingEmailVerification(long resendLimitMs, string tmpEmail)
    {
        Config.SetPref("pendingEmailVerification",
            ApiConnector.CurrentUtc.AddMilliseconds(resendLimitMs));
        Config.SetPref("pendingEmail", tmpEmail);
    }

    /// <summary>
    /// Polls once a second until the stored deadline passes. It then clears pendingEmail, so the
    /// next openEmailInput asks for a fresh address, and closes the panel if it is showing.
    /// </summary>
    IEnumerator resendLimitTimer()
    {
        var dt = Config.GetPref("pendingEmailVerification", DateTime.Now);
        while (true)
        {
            // The cast truncates, so 59.9 seconds left becomes 59, and anything under one second
            // ends the loop.
            var sec = (int)(dt - ApiConnector.CurrentUtc).TotalSeconds;
            if (sec < 1)
            {
                Config.SetPref("pendingEmail", "");
                if (editEmailContainer.activeSelf)
                    closeEmailInput();
                break;
            }

            if (accountLinking.hintText != null)
                accountLinking.hintText.text = Localize.Get("You can edit your email in {0}",
                    new DateTime().AddSeconds(sec).ToString(Localize.Get("mm:ss")));
            yield return new WaitForSeconds(1);
        }
    }

    /// <summary>
    /// Shows the code prompt for the saved pending address, or "?" if none is stored. The submit
    /// callback sends the text of inputField2 as the code.
    /// </summary>
    void emailVerification()
    {
        accountLinking.AskForVerificationInput(() =>
        {
            Menu.Instance.setLoading(true);
            ApiConnector.Instance.VerifyEmail(accountLinking.inputField2.text,
                (error2, success2) =>
                {
                    Menu.Instance.setLoading(false);
                    if (error2 != null)
                    {
                        Dialog.OpenDefault(error2.Message ?? "");
                        return;
                    }

                    // A false result with no error does nothing, so the prompt stays open for
                    // another try.
                    if (success2)
                    {
                        print("verification done. account is linked");
                        // Clearing the pending email and stopping the countdown stop the timer
                        // from closing the panel later, and the next open starts from email entry.
                        Config.SetPref("pendingEmail", "");
                        if (resendLimitTimerRoutine != null)
                            StopCoroutine(resendLimitTimerRoutine);
                        closeEmailInput();
                        updateTicks();
                        ApiConnector.Instance.CheckProPrize();
                    }
                });
        },
            Config.GetPref("pendingEmail", "?")
            , "");
    }

    /// <summary>
    /// Relabels the next button from the edited name: "Accept" when the next press will submit a
    /// name (a guest, or a changed name), "Next" when it will only advance.
    /// </summary>
    public void onUserNameEditEnd()
    {
        usernameEditErrorText.text = "";
        if (UserProfile.instance.guest || UserProfile.instance.displayName != usernameInput.text)
        {
            nextButtonText.text = Localize.Get("Accept");
        }
        else
        {
            nextButtonText.text = Localize.Get("Next");
        }
    }

    /// <summary>
    /// Hides the die while the overlay is open; closeEditProfile calls init, which turns the
    /// container back on.
    /// </summary>
    public void openEditProfile(int index)
    {
        diceModelContainer.SetActive(false);
        Menu.Instance.pushMenuOverlay(registerationContainer);
        updateTicks();
        setPage(0);
        usernameEditErrorText.text = "";
    }

    public void closeEditProfile()
    {
        // Rebuilds the profile view and top bar, so a changed name or new link shows after leaving
        // the flow.
        Menu.Instance.popMenu(registerationContainer);
        init();
        Menu.Instance.initTopBar();
    }

    /// <summary>
    /// Resets every sub-page and indicator, then marks one. pageIndicators needs at least as many
    /// entries as registerationSubPages; indicators[0] gives the idle sprite and indicators[1] the
    /// active one.
    /// </summary>
    public void setPage(int index)
    {
        registerationStep = index;
        for (int i = 0; i < registerationSubPages.Length; i++)
        {
            registerationSubPages[i].SetActive(false);
            pageIndicators[i].sprite = indicators[0].sprite;
            pageIndicators[i].color = Color.white;
        }

        registerationSubPages[registerationStep].SetActive(true);
        pageIndicators[index].sprite = indicators[1].sprite;
        pageIndicators[index].color = Color.white;
    }

    /// <summary>
    /// On step 0 a changed name is submitted and the method returns without advancing, so the user
    /// presses again to move on. A confirmation appears only when 1 to 3 name changes remain.
    /// </summary>
    public void nextPage()
    {
        switch (registerationStep)
        {
            case 0:
                nextButton.interactable = true;
                if (UserProfile.instance.displayName != usernameInput.text)
                {
                    if (UserProfile.instance.nameChangesRemaining > 0 &&
                        UserProfile.instance.nameChangesRemaining < 4)
                    {
                        Dialog.OpenDefaultYesNo(
                            Localize.Get("You can change your name {0} more times, are you sure you want to change it now?",
                                UserProfile.instance.nameChangesRemaining), requestNameChange);
                    }
                    else
                    {
                        requestNameChange();
                    }

                    return;
                }
                else
                {
                    // With the name unchanged and no email or Telegram link, the method still
                    // advances, but the next button is disabled until updateTicks sees a link.
                    if (!UserProfile.instance.igcProfile.telegramLinked &&
                        string.IsNullOrEmpty(UserProfile.instance.igcProfile.email))
                    {
                        nextButton.interactable = false;
                    }
                }

                break;
            case 1:
                break;
            case 2:
                break;
            default:
                break;
        }

        // Closes once the step reaches the second-to-last index; with three sub-pages, step 0
        // moves to page 1 and step 1 closes the flow.
        if (registerationStep >= registerationSubPages.Length - 2)
        {
            closeEditProfile();
        }
        else setPage(registerationStep + 1);
    }

    /// <summary>
    /// On success the profile is marked non-guest and saved, and a green confirmation appears. On
    /// failure the error text is shown in red.
    /// </summary>
    void requestNameChange()
    {
        Menu.Instance.setLoading(true);
        ApiConnector.Instance.EditUsername(usernameInput.text, (error, remaining) =>
        {
            Menu.Instance.setLoading(false);
            if (error == null)
            {
                // Chooses the wording: more than one change left uses the counted text, exactly
                // one uses the singular text, and no limit or zero left gives the plain message.
                if (ApiConnector.Instance.IsUsernameChangeLimited && remaining > 0)
                {
                    string s;
                    if (remaining > 1)
                        s = Localize.Get("you can only change your username {0} more times",
                            remaining);
                    else
                        s = Localize.Get("you can only change your username one more time");
                    usernameEditErrorText.text = Localize.Get("You username is set, {0}", s);
                }
                else
                    usernameEditErrorText.text = Localize.Get("You username is set");

                UserProfile.instance.guest = false;
                UserProfile.instance.Save();
                usernameEditErrorText.color = Color.green;
                nextButtonText.text = Localize.Get("Next");

                Menu.Instance.initTopBar();
            }
            else
            {
                usernameEditErrorText.text = error + "";
                usernameEditErrorText.color = Color.red;
            }
        });
    }

    public void openRecovery()
    {
        // The account change runs only on Yes, behind a loading state.
        Dialog.OpenDefaultYesNo(Localize.Get("You are about to logout of your account, are you sure?"), () =>
        {
            Menu.Instance.setLoading(true);
            AnalyticsHandler.accountRecoveryInProfileYes();
            Initializer.StartChangeAccount();
        });
        // Runs as soon as the dialog opens, so the click is recorded whatever the answer.
        AnalyticsHandler.accountRecoveryClieckedInProfile();
    }
    
}
