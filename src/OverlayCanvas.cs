/*
 * A scene-persistent overlay singleton that shows a loading page, a connection-status dialogue, a
 * short timed message and a dismissable message box. Connection changes arrive from ApiConnector
 * once it exists. connectionStateUp tracks whether the connection dialogue is hidden, and the
 * coroutine fields let a newer message cancel a pending auto-hide.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class OverlayCanvas : MonoBehaviour
{
    public GameObject loadingPage;
    public GameObject touchBlocker;
    public GameObject Rotator;
    public GameObject connectionDialogue;
    public Text connectionDialogueText;
    public TransitionHelper connectionDialogueTransitor;

    public ReferenceHelper messageDialogue;
    public TransitionHelper messageDialogueTransitor;

    public static OverlayCanvas instance;

    private bool connectionStateUp = true;
    private bool showConnectionState;
    private bool firstTimeConnecting = true;
    private Coroutine dialogueCoroutine;
    private Coroutine messageBoxCoroutine;
    private bool canDiscard;

    void Awake()
    {
        // The newest instance wins, and any earlier one is destroyed.
        if (instance != null)
        {
            Destroy(instance.gameObject);
        }
        instance = this;
        DontDestroyOnLoad(gameObject);
        connectionDialogueTransitor.gameObject.SetActive(false);

        Localize.SetDefaultLanguage(Localize.Language.persian);
    }

    public static void setLoading(bool state)
    {
        instance.loadingPage.SetActive(state);
        // Moving it to the last sibling draws the loading page above its siblings.
        instance.loadingPage.transform.SetAsLastSibling();
    }

    IEnumerator Start()
    {
        // Polls once per frame until the connector exists. The assignment replaces any handler set
        // before.
        while (APIConnector.ApiConnector.Instance == null)
        {
            yield return null;
        }
        APIConnector.ApiConnector.Instance.OnConnectionStatusChange = (o) => { setState(o); };
    }

    public void setState(string state)
    {
        this.Rotator?.SetActive(true);
        if (state == "Disconnected")
        {
            connectionDialogueText.text = Localize.Get("Disconnected!");
        }

        // The first "Connected" only arms showConnectionState, so the initial connect shows no
        // dialogue. Later ones hide the dialogue if it is showing.
        if (state == "Connected")
        {
            connectionDialogueText.text = Localize.Get("Connected");
            if (showConnectionState)
            {
                if (!connectionStateUp)
                {
                    connectionStateUp = true;
                    connectionDialogueTransitor.transit(false);
                }
            }
            else
            {
                showConnectionState = true;
            }
        }
        else
        {
            // Any state other than "Connected" opens the dialogue, but only if it is hidden and
            // the first connect has already happened.
            if (connectionStateUp)
            {
                if (showConnectionState)
                {
                    connectionDialogueTransitor.gameObject.SetActive(true);
                    connectionStateUp = false;
                    connectionDialogueTransitor.transit(true);
                }
            }
        }
    }

    public void showMessage(string message, bool showLoadingSprite = false)
    {
        if (dialogueCoroutine != null)
        {
            // Stops a pending auto-hide from an earlier message so it cannot close this one early.
            StopCoroutine(dialogueCoroutine);
        }

        this.Rotator.gameObject.SetActive(showLoadingSprite);

        connectionDialogueText.text = message;
        connectionDialogueTransitor.gameObject.SetActive(true);
        // Marks the dialogue as shown, so a following "Connected" state will also hide it.
        connectionStateUp = false;
        connectionDialogueTransitor.transit(true, null, () =>
        {
            // The two-second hide timer is started in the callback given to transit.
            dialogueCoroutine = StartCoroutine(Utils.DoDelayed(2, () =>
            {
                connectionStateUp = true;
                connectionDialogueTransitor.transit(false);
            }));
        });
    }

    #region Message Box

    public static void showMessageBox(string msg, float timeOut = 3f, Sprite spr = null)
    {
        instance.messageDialogue.gameObject.SetActive(true);
        instance.messageDialogue.texts[0].text = msg;

        // With no sprite given, the image keeps whatever sprite it had before.
        if (spr != null)
        {
            instance.messageDialogue.images[0].sprite = spr;
        }

        // Discarding stays blocked until the show transition's callback runs.
        instance.canDiscard = false;
        if (instance.messageBoxCoroutine != null)
        {
            instance.StopCoroutine(instance.messageBoxCoroutine);
        }

        // Removing before adding keeps exactly one discard listener on the button across repeated
        // calls.
        instance.messageDialogue.buttons[0].onClick.RemoveListener(instance.discardMessageBox);
        instance.messageDialogue.buttons[0].onClick.AddListener(instance.discardMessageBox);
        instance.messageDialogueTransitor.transit(true, null, () =>
        {
            instance.canDiscard = true;
            // A timeOut of zero or less means the box stays open until the button is pressed.
            if (timeOut > 0)
            {
                instance.messageBoxCoroutine = instance.StartCoroutine(Utils.DoDelayed(timeOut, () => { instance.discardMessageBox(); }));
            }
        });
    }

    public void discardMessageBox()
    {
        // The guard ignores clicks during the show transition and a second discard while the box
        // is already closing.
        if (canDiscard)
        {
            canDiscard = false;
            messageDialogueTransitor.transit(false, null, () => { messageDialogue.gameObject.SetActive(false); });
        }
    }

    #endregion

    [ContextMenu("Clear Data")]
    public void ClearData()
    {
        // Wipes every stored preference and writes the change to disk, from the inspector context
        // menu.
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void putDialogueOnLoading(Dialog d)
    {
        // Reparented under the loading page, the dialog shows and hides together with it.
        d.transform.SetParent(this.loadingPage.transform);
    }
}
