/*
 * Runs the main menu scene as a stack of page GameObjects, where the last entry is the visible
 * page and pushMenu, pushOnMainWOT, pushMenuOverlay and popMenu add or remove entries while
 * TransitionHelper animations play. Start takes one of two paths: offline-only mode shows just the
 * offline page, while the full path applies decorations from remote settings, requests league
 * data, registers for invitations, follows the static autoNavigate target and checks for forced
 * reloads and server messages. LockBack and the overlay touch blocker act as shared busy guards:
 * transitions and loading raise them and completion callbacks lower them, and Update ignores
 * Escape until they clear. GetRemoteButtonAction turns server-sent button descriptions into
 * actions that open links, reload scenes, call APIs or claim prizes.
 */
using GCS.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EvvodexUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    /// <summary>
    /// Static so it survives a reload of menuScene: GetRemoteButtonAction sets it before reloading,
    /// and Start reads it once, acting on "Offline", "EventGames" or a child path, then resets it
    /// to "".
    /// </summary>
    public static string autoNavigate = "";
    /// <summary>
    /// When true, Start plays main's entry transition behind the touch blocker instead of just
    /// showing it.
    /// </summary>
    public static bool transitMenu = false;
    /// <summary>
    /// When true, Start shows only offlineMenu and skips all online setup, and popMenu reloads
    /// through Initializer instead of going back through the stack.
    /// </summary>
    public static bool offlineOnly = false;

    public GameObject main;

    /// <summary>
    /// Index 0 is the root page (main, or offlineMenu in offline mode) and the last element is the
    /// page on top; Back pops only while more than one entry remains.
    /// </summary>
    private List<GameObject> stack = new List<GameObject>();

    public Text topBarText;
    public Button topBarButton;

    public GameObject WOFShortCut, WOFShortCutIcon, VideoShortCut;

    public CurrencyItem currency;

    public GameObject tutorialPage;
    public GameObject freeCoinMenu;

    public GameObject TutorialButton;

    public GameObject LeagueButtonContainer;
    public Button LeagueButton;
    public Image LeagueIcon;
    public Text LeagueName;
    public Text LeagueTimer;

    public DialogueBox dialogueBox;

    /// <summary>
    /// Each invitation is added once by updateInvitations and removed by its own failure handler;
    /// the count drives both notification badges.
    /// </summary>
    [HideInInspector]
    public List<APIConnector.MatchInvitation> invitations = new List<APIConnector.MatchInvitation>();
    public GameBoardStyler offlineBoard;
    public GameObject offlineMenu, profileMenu;
    public PlayOnline PWF, MatchMakingPage;
    public LeagueController leagueController;
    public ShopManager shopManager;
    public WheelOfFortuneMenu WOF;
    public NewsLetter newsLetter;
    public GameObject newsLetterIcon;
    public NotificationIcon PWFNotification;
    private DateTime testTime = APIConnector.ApiConnector.CurrentUtc;
    public ReferenceHelper LeagueDialogueBox;

    [Header("Juice")]
    [Space(20)]
    public Image[] lightEffects;
    public GameObject fireParticle;
    public TransitionHelper emptyTransition;
    public GameObject[] playModeIcons;
    public Bloomer bloomer;
    public GameObject shopIcon;
    public GameObject profileIcon;
    public Button[] playModeContainers;
    public Text[] playModeTitles;
    public GameObject snowParticle;
    public Image[] snow;
    public Image grenade;
    public Image sabze;
    public GameObject fireworkParticle;
    public GameObject flameParticle;
    public Image[] leaves;
    public GameObject autumnLeavesParticle;
    public GameObject springLeavesParticle;
    public Image[] springImages;

    /// <summary>
    /// Searches the scene only while no instance is set; Awake assigns it directly, so static
    /// members such as GetRemoteButtonAction reach this scene's Menu through it.
    /// </summary>
    public static Menu Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<Menu>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// A counter rather than a flag, so nested operations keep Back disabled until every one has
    /// finished. Each transition or loading overlay adds one and its completion subtracts one, and
    /// Update ignores Escape while the counter is above zero.
    /// </summary>
    [HideInInspector] public int LockBack = 0;

    void Awake()
    {
        // Set before anything else so that other components' Start methods get this Menu without a
        // scene search.
        _instance = this;
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
        // Detect any standalone runs and take them to initializer.
        if (!Initializer.didInit)
        {
            // A menu launched without Initializer having run is sent to the loading scene first;
            // Unity performs the switch later, so the rest of Awake still runs.
            SceneManager.LoadScene("loadingScene");
        }

    }

    void Start()
    {
        // Resets the shared touch blocker and loading overlay so the menu starts out interactive.
        OverlayCanvas.instance.touchBlocker.SetActive(false);
        OverlayCanvas.setLoading(false);
        AudioManager.PlayMenuMusic();

        // The light flicker runs in both modes for as long as this component exists.
        StartCoroutine(FireLightEffect());
        // In offline-only mode, offlineMenu becomes the stack root and the early return skips
        // decorations, league, invitations, reload checks and server messages.
        if (offlineOnly)
        {
            main.SetActive(false);
            stack.Add(offlineMenu);
            offlineMenu.SetActive(true);
            return;
        }
        else
        {
            stack.Add(main);
            main.SetActive(true);
            // initialize runs before the autoNavigate handling, so the top bar, decorations and
            // league request exist before any page is pushed over main.
            initialize();

            newsLetter.Init();

            if (transitMenu)
            {
                // Touches stay blocked until main's entry animation reports completion.
                OverlayCanvas.instance.touchBlocker.SetActive(true);
                TransitionHelper helper = main.GetComponent<TransitionHelper>();
                if (helper != null)
                {
                    helper.transit(true, null, () =>
                    {
                        OverlayCanvas.instance.touchBlocker.SetActive(false);
                    });
                }
            }

            // A SKU stored under PendingPurchase decides where to land. The premium wheel SKU
            // routes to WheelOfFortune through autoNavigate, and a coin package SKU opens the shop
            // at once. Any other value is ignored, and the key is not removed here.
            if (PlayerPrefs.HasKey("PendingPurchase"))
            {
                var pendingSku = PlayerPrefs.GetString("PendingPurchase");
                if (pendingSku == APIConnector.Catalog.instance.premiumWheelOfFortune.sku)
                {
                    autoNavigate = "WheelOfFortune";
                }
                else if (APIConnector.Catalog.instance.coinPackages.ContainsKey(pendingSku))
                {
                    openShop();
                }
            }

            if (!string.IsNullOrEmpty(autoNavigate))
            {
                // "Offline" only replays main's entry animation under the blocker; it does not
                // push offlineMenu.
                if (autoNavigate == "Offline")
                {
                    OverlayCanvas.instance.touchBlocker.SetActive(true);
                    TransitionHelper t2 = main.GetComponent<TransitionHelper>();
                    if (t2 != null)
                    {
                        t2.transit(true, null, () =>
                        {
                            OverlayCanvas.instance.touchBlocker.SetActive(false);
                        });
                    }
                    else
                    {
                        OverlayCanvas.instance.touchBlocker.SetActive(false);
                    }
                }
                else if (autoNavigate == "EventGames")
                {
                    OverlayCanvas.instance.touchBlocker.SetActive(true);
                    // "EventGames" pushes the MatchMaking child. Once its animation ends, it
                    // toggles that page's event menu and releases the blocker.
                    Transform t2 = transform.Find("MatchMaking");
                    if (t2 != null)
                    {
                        pushOnMainWOT(t2.gameObject, () =>
                        {
                            t2.gameObject.GetComponent<PlayOnline>().ToggleEventMenu();
                            OverlayCanvas.instance.touchBlocker.SetActive(false);
                        });
                    }
                }
                else
                {
                    // Any other value is treated as a child path under this transform; a name that
                    // is not found is ignored.
                    Transform t = transform.Find(autoNavigate);
                    if (t != null)
                    {
                        pushOnMainWOT(t.gameObject);
                    }
                }
                // Cleared after use so that a later reload does not repeat the navigation.
                autoNavigate = "";
            }
        }

        // Releases assets that no loaded object still references once the menu is built.
        Resources.UnloadUnusedAssets();

        // The return value is ignored, so the calls below still run in this frame even when a
        // reload has been started.
        CheckForceReload();
        APIConnector.ApiConnector.Instance.OnMenuLoaded();
        APIConnector.ApiConnector.Instance.CheckProPrize();

        checkServerMessage();
    }

    /// <summary>
    /// Opens a short-lived room client for roomId, sends a single GameLeave message serialised with
    /// Json.NET, and disposes the client. Any exception is logged as a warning and swallowed, so a
    /// failed leave does not interrupt the menu.
    /// </summary>
    private void LeavePendingGame(string roomId)
    {
        try
        {
            var roomClient = EvvodexClient.Instance.CreateRoomClient(roomId);
            roomClient.Init();
            APIConnector.NetworkHandler.NetworkMessage message = new APIConnector.NetworkHandler.NetworkMessage() { cmd = APIConnector.NetworkHandler.GameEvent.GameLeave };
            roomClient.Send(JsonConvert.SerializeObject(message), true);
            roomClient.Dispose();
        }
        catch (System.Exception e)
        {
            Debug.LogWarning("Couldn't leave pending game : " + e.Message);
        }
    }

    /// <summary>
    /// Only fills GameController.sceneSetup with a network match for roomId and a normal-mode match
    /// on map 1; no scene is loaded here.
    /// </summary>
    private void GoToPendingGame(string roomId)
    {
        GameController.sceneSetup = new GameController.SceneSetup
        {
            networkMatch = new APIConnector.NetworkMatch
            {
                roomId = roomId
            },
            match = new APIConnector.Match
            {
                gameMode = APIConnector.Match.GameMode.normal,
                mapId = 1,
            }
        };
    }

    /// <summary>
    /// While ApiConnector holds a forced server message, shows a dialog whose Try Again button asks
    /// the server again under the loading overlay and then calls this method again. The dialog
    /// therefore reappears for as long as the message stays non-empty, and the error argument is
    /// ignored.
    /// </summary>
    void checkServerMessage()
    {
        if (!string.IsNullOrEmpty(APIConnector.ApiConnector.Instance.ForcedServerMessage))
        {
            Dialog.Open(
                Dialog.GetTextElement(APIConnector.ApiConnector.Instance.ForcedServerMessage),
                Dialog.GetButtonElement(Localize.Get("Try Again"), () =>
                {
                    setLoading(true);
                    APIConnector.ApiConnector.Instance.CheckForcedServerMessage((err) =>
                    {
                        setLoading(false);
                        checkServerMessage();
                    });
                })
            );
        }
    }

    /// <summary>
    /// Pushes a page directly over main, which is hidden at once without animating out. The blocker
    /// and LockBack are left to the caller, and transitEnded runs only when the page has a
    /// TransitionHelper.
    /// </summary>
    void pushOnMainWOT(GameObject menu, Action transitEnded = null)
    {
        AudioManager.PlayClick();
        main.SetActive(false);
        stack.Add(menu);
        menu.SetActive(true);
        TransitionHelper helper = menu.GetComponent<TransitionHelper>();
        if (helper != null)
        {
            helper.transit(true, null, () =>
            {
                transitEnded?.Invoke();
            });
        }
        else
        {
            Debug.LogError("transitor2 is null in push menu WOT!");
        }
        // Making the top page the last sibling draws it above the other pages under the same
        // parent.
        stack[stack.Count - 1].transform.SetAsLastSibling();
    }

    /// <summary>
    /// Adds a page on top while the current page stays visible beneath it, with no transition or
    /// locking; it is later removed through popMenu like any other page.
    /// </summary>
    public void pushMenuOverlay(GameObject menu)
    {
        AudioManager.PlayClick();
        stack.Add(menu);
        menu.SetActive(true);
        stack[stack.Count - 1].transform.SetAsLastSibling();
    }

    public void pushMenu(GameObject menu)
    {
        // An active touch blocker doubles as a busy flag, so a push requested during another
        // transition is dropped, not queued.
        if (OverlayCanvas.instance.touchBlocker.activeInHierarchy) { return; }
        OverlayCanvas.instance.touchBlocker.SetActive(true);
        // Balanced by the decrement in the new page's entry-animation callback.
        LockBack++;
        AudioManager.PlayClick();
        var helper = stack[stack.Count - 1].GetComponent<TransitionHelper>();
        if (helper != null)
        {
            // The outgoing page animates out; main passes no GameObject, while any other page
            // passes itself.
            helper.transit(false, stack[stack.Count - 1] == main ? null : helper.gameObject);
        }
        else
        {
            // Pages without a TransitionHelper are simply hidden.
            stack[stack.Count - 1].SetActive(false);
        }
        stack.Add(menu);
        menu.SetActive(true);
        TransitionHelper helper2 = menu.GetComponent<TransitionHelper>();
        if (helper2 != null)
        {
            // The blocker and LockBack are released only when the new page's entry animation ends.
            helper2.transit(true, null, () =>
            {
                OverlayCanvas.instance.touchBlocker.SetActive(false);
                LockBack--;
            });
        }
        else
        {
            Debug.LogError("transitor2 is null in push menu!");
        }
        stack[stack.Count - 1].transform.SetAsLastSibling();

        // Analytics interaction events go out only while the online match count (true argument) is
        // zero, with the pushed page matched by reference against the known pages.
        if (APIConnector.UserProfile.instance.GetOnlineMatchCount(true) == 0)
        {
            if (menu == shopManager.gameObject)
            {
                AnalyticsHandler.AppInteraction(AnalyticsHandler.AppInteractionType.shop);
            }
            else if (menu == offlineMenu)
            {
                AnalyticsHandler.AppInteraction(AnalyticsHandler.AppInteractionType.offline);
                AnalyticsHandler.AppInteractionGame(AnalyticsHandler.AppInteractionGameType.offline);
            }
            else if (menu == profileMenu)
            {
                AnalyticsHandler.AppInteraction(AnalyticsHandler.AppInteractionType.profile);
            }
            else if (menu == newsLetter.gameObject)
            {
                AnalyticsHandler.AppInteraction(AnalyticsHandler.AppInteractionType.newsletter);
            }
        }
    }

    /// <summary>
    /// Picks one way to leave, in priority order. A CustomMenuPop that does not set IgnoreCustom
    /// handles the pop itself and the stack is untouched; offline-only mode reloads; otherwise the
    /// last stack entry is removed. RemoveAt always drops the last entry, so the menu passed in
    /// must be the top of the stack.
    /// </summary>
    public void popMenu(GameObject menu)
    {
        var customMenuPop = menu.GetComponent<CustomMenuPop>();
        if (customMenuPop != null && !customMenuPop.IgnoreCustom)
        {
            customMenuPop.popAction.Invoke();
        }
        else if (offlineOnly)
        {
            setLoading(true);
            Initializer.Reload();
        }
        else
        {
            AudioManager.PlayClick();
            // With two entries this pop returns to the root page, so assets used only by the
            // closing page can be released.
            if (stack.Count == 2)
            {
                Resources.UnloadUnusedAssets();
            }
            // With a single entry nothing happens, so the root page can never be popped.
            if (stack.Count > 1)
            {
                OverlayCanvas.instance.touchBlocker.SetActive(true);
                LockBack++;
                TransitionHelper helper = menu.GetComponent<TransitionHelper>();
                // Without a transition, the page is hidden, the one beneath is shown, and both
                // locks are released at once.
                if (helper == null)
                {
                    menu.SetActive(false);
                    stack.RemoveAt(stack.Count - 1);
                    stack[stack.Count - 1].SetActive(true);
                    OverlayCanvas.instance.touchBlocker.SetActive(false);
                    LockBack--;
                    return;
                }
                // The closing page animates out while the page beneath is activated at once. Locks
                // are released when the revealed page's entry animation ends, or immediately if it
                // has none.
                helper.transit(false, menu);
                stack.RemoveAt(stack.Count - 1);
                stack[stack.Count - 1].SetActive(true);
                TransitionHelper helper2 = stack[stack.Count - 1].GetComponent<TransitionHelper>();
                if (helper2 != null)
                {
                    helper2.transit(true, null, () =>
                    {
                        OverlayCanvas.instance.touchBlocker.SetActive(false);
                        LockBack--;
                    });
                }
                else
                {
                    OverlayCanvas.instance.touchBlocker.SetActive(false);
                    LockBack--;
                }
            }
        }
    }

    /// <summary>
    /// Pairs the loading overlay with LockBack so Back is ignored while loading; true and false
    /// calls must be balanced, since an unmatched true leaves Back disabled.
    /// </summary>
    public void setLoading(bool show)
    {
        if (show)
        {
            LockBack++;
        }
        else
        {
            LockBack--;
        }

        OverlayCanvas.setLoading(show);
    }

    /// <summary>
    /// Runs each time the menu object becomes active, refreshing the invitation badge and the
    /// shortcuts.
    /// </summary>
    void OnEnable()
    {
        PWFNotification.SetNumber(invitations.Count);
        updateShortcuts();
    }

    /// <summary>
    /// Changes nothing for non-pro players. The wheel shortcut starts its bloom loop only when
    /// switching from hidden to shown, so repeated calls while it is visible do not start extra
    /// coroutines.
    /// </summary>
    public void updateShortcuts()
    {
        if (APIConnector.UserProfile.instance.isPro)
        {
            if (APIConnector.UserWheelOfFortune.isAvailable)
            {
                if (!WOFShortCut.activeInHierarchy)
                {
                    WOFShortCut.SetActive(true);
                    StartCoroutine(bloomRepeatedly(WOFShortCutIcon, 3));
                }
            }
            else
            {
                WOFShortCut.SetActive(false);
            }

            // Shown whenever at least one video remains.
            VideoShortCut.SetActive(APIConnector.UserProfile.instance.GetRemainingVideoCount() > 0);
        }
    }

    /// <summary>
    /// Guests see the localized welcome text and a bloom on the profile icon; other players see
    /// their display name, or an empty string when it is null.
    /// </summary>
    public void initTopBar()
    {
        if (APIConnector.UserProfile.instance.guest)
        {
            topBarMessage(Localize.Get("Welcome"));
            bloomEffect(profileIcon, 1f);
        }
        else
        {
            topBarMessage(APIConnector.UserProfile.instance.displayName ?? "");
        }
    }

    public void initialize()
    {
        initTopBar();
        PWF.notif.SetNumber(0);

        // The shop blooms when any coin package has extra > 0, or when the bloomShop remote
        // setting is true and at least one package exists, because the setting is checked only
        // inside the loop. For example, with two packages at extra 0 and the setting false,
        // nothing blooms.
        bool shallBloomShop = false;
        foreach (string key in APIConnector.Catalog.instance.coinPackages.Keys)
        {
            if ((APIConnector.Catalog.instance.coinPackages[key].extra > 0) ||
                (bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("bloomShop", false))
            {
                shallBloomShop = true;
            }
        }
        if (shallBloomShop)
        {
            StartCoroutine(bloomShop());
        }

        // Each decoration has its own boolean remote setting with default false, so several can
        // show at once; the casts expect the stored values to be bools.
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("snowParticle", false))
        {
            snowParticle.SetActive(true);
        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("snow", false))
        {
            // Sprites come from ResourceManager.LoadCosmetics by index; snow[2] and snow[3] load
            // the same index.
            snow[0].gameObject.SetActive(true);
            snow[0].sprite = ResourceManager.LoadCosmetics(1);
            snow[1].gameObject.SetActive(true);
            snow[1].sprite = ResourceManager.LoadCosmetics(2);
            snow[2].gameObject.SetActive(true);
            snow[2].sprite = ResourceManager.LoadCosmetics(3);
            snow[3].gameObject.SetActive(true);
            snow[3].sprite = ResourceManager.LoadCosmetics(3);

        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("anar", false))
        {
            grenade.gameObject.SetActive(true);
            grenade.sprite = ResourceManager.LoadCosmetics(0);
        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("fireworks", false))
        {
            fireworkParticle.SetActive(true);
        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("norooz", false))
        {
            sabze.gameObject.SetActive(true);
            sabze.sprite = ResourceManager.LoadCosmetics(4);
        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("spring", false))
        {
            springLeavesParticle.SetActive(true);
            springImages[0].gameObject.SetActive(true);
            springImages[0].sprite = ResourceManager.LoadCosmetics(12);
            springImages[1].sprite = ResourceManager.LoadCosmetics(11);
            springImages[1].gameObject.SetActive(true);
            springImages[2].sprite = ResourceManager.LoadCosmetics(10);
            springImages[2].gameObject.SetActive(true);
            springImages[3].sprite = ResourceManager.LoadCosmetics(9);
            springImages[3].gameObject.SetActive(true);
        }
        if ((bool)APIConnector.ApiConnector.Instance.GetRemoteSettings("autumn", false))
        {
            autumnLeavesParticle.SetActive(true);
            // Only leaves[0] receives a sprite here; the other three keep the sprites they already
            // have.
            leaves[0].gameObject.SetActive(true);
            leaves[0].sprite = ResourceManager.LoadCosmetics(5);
            leaves[1].gameObject.SetActive(true);
            leaves[2].gameObject.SetActive(true);
            leaves[3].gameObject.SetActive(true);
        }

        // When the catalog's friendly match entry is inactive, the second play-mode container is
        // greyed out, its title turned grey and its button disabled.
        if (!APIConnector.Catalog.instance.matches[APIConnector.MatchId.friendly].active)
        {
            // That returns an Array, not a List. wow.
            foreach (GrayoutEffect g in playModeContainers[1].GetComponentsInChildren<GrayoutEffect>())
            {
                g.GrayOut = true;
            }
            playModeTitles[1].color = Color.gray;
            playModeContainers[1].interactable = false;
        }

        // Registers updateInvitations as the invitation callback, then starts the league request,
        // which fills the league button asynchronously.
        DradaFen.InvitationManager.Instance.UpdateInvitation(updateInvitations);
        initLeagueButton();
    }

    /// <summary>
    /// Returns without changes for null data or a league past its expiry date. Groups are indexed
    /// by id to find the player's group, and a yourGroupId missing from config.groups throws
    /// KeyNotFoundException. The button appears only after startDate. After endDate, if the league
    /// is unclaimed, the icon blooms every 2 seconds, and leagueBloomRoutine keeps that loop to a
    /// single instance.
    /// </summary>
    public void initCleague(APIConnector.CLeagueData l)
    {
        if (l == null) return;
        if (l.config.expiryDate < APIConnector.ApiConnector.CurrentUtc) return;

        var g = new Dictionary<int, APIConnector.CLeagueEntity.Groups>();
        foreach (var gr in l.config.groups) g[gr.id] = gr;
        APIConnector.CLeagueEntity.Groups userGroup = g[l.yourGroupId];
        if (l.config.startDate < APIConnector.ApiConnector.CurrentUtc)
        {
            LeagueButtonContainer.SetActive(true);
            LeagueIcon.sprite = ResourceManager.LoadLeagueIcon(userGroup.iconId);
            LeagueName.text = userGroup.name;
            if (l.config.endDate < APIConnector.ApiConnector.CurrentUtc && l.state != APIConnector.CLeagueData.State.claimed && leagueBloomRoutine == null)
            {
                leagueBloomRoutine = StartCoroutine(Instance.bloomRepeatedly(LeagueIcon.gameObject, 2));
            }
        }

        // The previous countdown is stopped first, so repeated calls never leave two timers
        // writing LeagueTimer.
        if (leagueTimerRoutine != null) StopCoroutine(leagueTimerRoutine);
        leagueTimerRoutine = StartCoroutine(leagueController.leagueTimer(l, LeagueTimer));
        Instance.leagueController.init(l);
        Instance.leagueController.SetLeagueBanner(l.config.name);

        // Clearing listeners first leaves exactly one click handler after each call.
        LeagueButton.onClick.RemoveAllListeners();
        LeagueButton.onClick.AddListener(() =>
        {
            // A click runs processClick at once, then fetches fresh details and re-initialises the
            // controller with them; an error is shown in a dialog.
            OverlayCanvas.setLoading(true);
            Instance.leagueController.processClick();
            NDradaFen.EVVODEXApiConnector.Instance.GetCLeagueDetail("", (er2, res2) =>
                {
                    OverlayCanvas.setLoading(false);
                    if (er2 != null)
                    {
                        Dialog.OpenDefault(er2.Message);
                        return;
                    }
                    if (res2.cLeague != null)
                    {
                        Instance.leagueController.init(res2.cLeague);
                    }
                });
        });
    }

    public void initLeagueButton()
    {
        // The button stays hidden until a response arrives; only the first league in the list is
        // used, and an error or an empty list keeps it hidden.
        LeagueButtonContainer.SetActive(false);
        NDradaFen.EVVODEXApiConnector.Instance.GetCLeaguesData((er, res) =>
        {
            if (res != null && res.cLeagues != null && res.cLeagues.Count > 0)
            {
                var leagueData = res.cLeagues[0];
                initCleague(leagueData);
            }
        });
    }

    public void openPWF()
    {
        // Analytics fire only for players with no online matches; the gating below still applies
        // to everyone.
        if (APIConnector.UserProfile.instance.GetOnlineMatchCount(true) == 0)
        {
            AnalyticsHandler.AppInteraction(AnalyticsHandler.AppInteractionType.friendly);
            AnalyticsHandler.AppInteractionGame(AnalyticsHandler.AppInteractionGameType.friendly);
        }
        if (!APIConnector.UserProfile.instance.isPro)
        {
            // Matches needed is 3 minus the online match count with the false argument; for
            // example, one match gives "2 more".
            int matchesNeeded = 3 - APIConnector.UserProfile.instance.GetOnlineMatchCount(false);
            Dialog.OpenDefault(Localize.Get("With {0} more online games, become a pro player then you can challenge your friends!", matchesNeeded));
        }
        else if (!APIConnector.UserProfile.instance.igcProfile.telegramLinked && string.IsNullOrEmpty(APIConnector.UserProfile.instance.igcProfile.email))
        {
            Dialog.OpenDefaultWithAction(Localize.Get("Please complete your registration first"), Localize.Get("Profile"), () => { pushMenu(profileMenu); });
        }
        else
        {
            pushMenu(PWF.gameObject);
        }
    }

    /// <summary>
    /// Uses the same pro and registration gating as openPWF, without analytics, and pushes
    /// whichever menu is passed.
    /// </summary>
    public void openClan(GameObject menu)
    {
        if (!APIConnector.UserProfile.instance.isPro)
        {
            int matchesNeeded = 3 - APIConnector.UserProfile.instance.GetOnlineMatchCount(false);
            Dialog.OpenDefault(Localize.Get("With {0} more online games, become a pro player then you can use clan features", matchesNeeded));
        }
        else if (!APIConnector.UserProfile.instance.igcProfile.telegramLinked && string.IsNullOrEmpty(APIConnector.UserProfile.instance.igcProfile.email))
        {
            Dialog.OpenDefaultWithAction(Localize.Get("Please complete your registration first"), Localize.Get("Profile"), () => { pushMenu(profileMenu); });
        }
        else
        {
            pushMenu(menu);
        }
    }

    /// <summary>
    /// A null argument only refreshes both badges. A new invitation, detected with List.Contains,
    /// is added once and given an OnFailed handler that removes it and refreshes the list and the
    /// badge. The handler does nothing when no Menu exists.
    /// </summary>
    public void updateInvitations(APIConnector.MatchInvitation inv = null)
    {
        if (Instance == null) return;
        if (inv != null)
        {
            if (!invitations.Contains(inv))
            {
                invitations.Add(inv);
                PWF.initInvitations();
                inv.OnFailed = (err) =>
                {
                    if (Instance != null)
                    {
                        print(err?.ToString() ?? "");
                        if (invitations.Contains(inv))
                        {
                            invitations.Remove(inv);
                            PWF.initInvitations();
                            PWFNotification.SetNumber(invitations.Count);
                        }
                    }
                };
            }
        }
        PWFNotification.SetNumber(invitations.Count);
        PWF.notif.SetNumber(invitations.Count);
    }

    /// <summary>
    /// Overlays the tutorial page without hiding the current one and records tutorial step 1 on the
    /// server.
    /// </summary>
    public void showTutorial()
    {
        pushMenuOverlay(tutorialPage);
        APIConnector.UserProfile.instance.tutorialStep = 1;
        APIConnector.ApiConnector.Instance.UpdateTutorialStep();
    }

    /// <summary>
    /// Opens shop tab 2 directly through ShopManager rather than through pushMenu.
    /// </summary>
    public void openShop()
    {
        shopManager.OpenTab(2);
    }

    /// <summary>
    /// Waits until the async load finishes, then waits a further half second.
    /// </summary>
    IEnumerator loadScene(string sceneName)
    {
        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName);
        while (!op.isDone) { yield return null; }
        yield return new WaitForSeconds(0.5f);
    }

    /// <summary>
    /// Slot 0 is always the local user. Slots 1 to numberOfPLayers-1 get a random shape, sigil and
    /// gem from 0 to 4, since the integer Range excludes its maximum. With allCPU they are named
    /// "Bot 1", "Bot 2" and so on, otherwise "Player 1" and so on, as local players.
    /// </summary>
    public void playOffline(int numberOfPLayers, bool allCPU)
    {
        List<APIConnector.GamePlayUserProfile> Bots = new List<APIConnector.GamePlayUserProfile>();
        Bots.Add(APIConnector.GamePlayUserProfile.CreateFromProfile(APIConnector.UserProfile.instance, 0, false, true));
        for (int i = 1; i < numberOfPLayers; i++)
        {
             
            var bot = new APIConnector.GamePlayUserProfile()
            {
                shape = UnityEngine.Random.Range(0, 5),
                sigil = UnityEngine.Random.Range(0, 5),
                gem = UnityEngine.Random.Range(0, 5),
                cpu = allCPU, 
                username = (allCPU ? "Bot " : "Player ") + i.ToString(),
                local = true,
                referralCode = "",
                wins = 0,
                loses = 0,
                teamIndex = numberOfPLayers != 2 ? i : 2
            };
            Bots.Add(bot);
        }
        GameController.StartOfflineGame(Bots);
    }

    /// <summary>
    /// An endless flicker applied equally to the first three lightEffects images. Each cycle picks
    /// 40 to 59 frames for fading out, 40 to 59 for fading in, and a peak between 0.5 and 1. Alpha
    /// moves by 1/frames per frame and never drops below 0.3. With 50 fade-out frames, alpha falls
    /// by 0.02 per frame and reaches the 0.3 floor from 1.0 after 35 frames; a 0.7 peak then caps
    /// the fade-in at 0.7.
    /// </summary>
    public IEnumerator FireLightEffect()
    {
        Color newColor = lightEffects[0].color;
        int fadeOutframes = 10;
        int fadeInframes = 10;
        float fadeInMaxValue = 1;
        while (true)
        {
            fadeOutframes = UnityEngine.Random.Range(40, 60);
            fadeInframes = UnityEngine.Random.Range(40, 60);
            fadeInMaxValue = UnityEngine.Random.Range(0.5f, 1);
            for (int i = 0; i < fadeOutframes; i++)
            {
                newColor.a -= (1.0f / fadeOutframes);
                newColor.a = Mathf.Clamp(newColor.a, 0.3f, 1);
                lightEffects[0].color = newColor;
                lightEffects[1].color = newColor;
                lightEffects[2].color = newColor;
                yield return new WaitForEndOfFrame();
            }
            for (int i = 0; i < fadeInframes; i++)
            {
                newColor.a += (1.0f / fadeInframes);
                newColor.a = Mathf.Clamp(newColor.a, 0.3f, fadeInMaxValue);
                lightEffects[0].color = newColor;
                lightEffects[1].color = newColor;
                lightEffects[2].color = newColor;
                yield return new WaitForEndOfFrame();
            }
        }
    }

    /// <summary>
    /// Does nothing for inactive targets. A Mask is added once, so every Bloomer copy spawned under
    /// the target is clipped to the target's graphic, and each call instantiates a new copy from
    /// the bloomer template.
    /// </summary>
    public void bloomEffect(GameObject target, float time = 1)
    {
        if (!target.activeInHierarchy) return;
        if (target.GetComponent<Mask>() == null)
        {
            target.AddComponent<Mask>();
        }

        Bloomer blomer = Instantiate<Bloomer>(bloomer, target.transform);
        blomer.bloom(target, time, true);
    }

    /// <summary>
    /// Loops until the coroutine is stopped or the Menu is destroyed; while the target is inactive,
    /// bloomEffect returns early but the loop keeps waiting.
    /// </summary>
    public IEnumerator bloomRepeatedly(GameObject target, float delay)
    {
        while (true)
        {
            bloomEffect(target);
            yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// The flag is computed once, so when any coin package has extra &gt; 0 the shop icon blooms
    /// every 4 seconds for the life of the coroutine.
    /// </summary>
    IEnumerator bloomShop()
    {
        bool shallBloomShop = false;
        foreach (string key in APIConnector.Catalog.instance.coinPackages.Keys)
        {
            if (APIConnector.Catalog.instance.coinPackages[key].extra > 0)
            {
                shallBloomShop = true;
            }
        }
        while (shallBloomShop)
        {
            bloomEffect(shopIcon);
            yield return new WaitForSeconds(4);
        }
    }

    /// <summary>
    /// A null message becomes an empty string; without an action, a listener that does nothing is
    /// added.
    /// </summary>
    public void topBarMessage(string msg, Action action = null)
    {
        topBarText.text = msg ?? "";
        if (action != null)
        {
            topBarButton.onClick.AddListener(() =>
            {
                action();
            });
        }
        else
        {
            topBarButton.onClick.AddListener(() =>
            {
                return;
            });
        }
    }

    /// <summary>
    /// With justSwitchTab the Shop button only calls shopManager.initTab(2); otherwise it goes
    /// through openShop, which calls OpenTab(2).
    /// </summary>
    public void showNotEnoughCoin(bool justSwitchTab = false)
    {
        Dialog.OpenDefaultWithAction(Localize.Get("Not enough coins"), Localize.Get("Shop"), () => { if (justSwitchTab) shopManager.initTab(2); else openShop(); });
    }

    /// <summary>
    /// Returns true after starting a reload in either of two cases. The first is that
    /// Application.version is lower than the minAllowedVersion remote setting, part by part as
    /// numbers (1.0.10 is above 1.0.9).
    /// </summary>
    public bool CheckForceReload()
    {
        string version = (string)APIConnector.ApiConnector.Instance.GetRemoteSettings("minAllowedVersion", "0.0.0");
        if (new System.Version(Application.version).CompareTo(new System.Version(version)) < 0)
        {
            Initializer.Reload();
            return true;
        }
        // The second is that the remote forceCatalogReload number exceeds the stored pref. The
        // pref is updated before reloading, so each new number causes one reload: stored 3 and
        // remote 4 reloads once, and afterwards 4 < 4 is false.
        int forceCatalogVersion = (int)APIConnector.ApiConnector.Instance.GetRemoteSettings("forceCatalogReload", "0");
        if (Config.GetPref<int>("forceCatalogReload", 0) < forceCatalogVersion)
        {
            Config.SetPref("forceCatalogReload", forceCatalogVersion);
            Initializer.Reload();
            return true;
        }
        return false;
    }


    /// <summary>
    /// Returns an async lambda used as an Action that dispatches on the button's behaviour.
    /// GoToMenu stores the path in autoNavigate and reloads menuScene synchronously, so the next
    /// Start performs the navigation. Reload restarts through Initializer and then closes the
    /// dialog from getDialog, while Close only closes the dialog.
    /// </summary>
    public static Action GetRemoteButtonAction(APIConnector.RemoteButton remoteButton, Func<Dialog> getDialog = null)
    {
        return async () =>
        {
            if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.OpenUrl)
            {
                var behaviourData = (APIConnector.NoticeBehaviourData.OpenUrl)remoteButton.GetBehaviourData();
                Application.OpenURL(behaviourData.url);
            }
            else if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.GoToMenu)
            {
                var behaviourData = (APIConnector.NoticeBehaviourData.GoToMenu)remoteButton.GetBehaviourData();
                autoNavigate = behaviourData.path;
                reloadMenu(false);
            }
            else if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.Reload)
            {
                Initializer.Reload();
                if (getDialog != null)
                {
                    var dialog = getDialog();
                    if (dialog != null)
                    {
                        dialog.Close();
                    }
                }
            }
            else if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.Close)
            {
                if (getDialog != null)
                {
                    var dialog = getDialog();
                    if (dialog != null)
                    {
                        dialog.Close();
                    }
                }
            }
            else if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.CallApi)
            {
                var behaviourData = (APIConnector.NoticeBehaviourData.CallApi)remoteButton.GetBehaviourData();
                try
                {
                    OverlayCanvas.setLoading(true);
                    // The method name is compared in lower case, and only post and get are
                    // handled. The response body is ignored apart from showing a success dialog,
                    // and only ApiException is caught here.
                    switch (behaviourData.method.ToLower())
                    {
                        case "post":
                            await EvvodexClient.Instance.ApiPostAsync<JToken>(behaviourData.url, behaviourData.data);
                            OverlayCanvas.setLoading(false);
                            Dialog.OpenDefault(Localize.Get("Successful Operation!"));
                            break;
                        case "get":
                            await EvvodexClient.Instance.ApiGetAsync<JToken>(behaviourData.url);
                            OverlayCanvas.setLoading(false);
                            Dialog.OpenDefault(Localize.Get("Successful Operation!"));
                            break;
                    }
                }
                catch (EvvodexUnity.Models.ApiException e)
                {
                    Dialog.OpenDefault(e.Message ?? "");
                    OverlayCanvas.setLoading(false);
                }
            }
            else if (remoteButton.behaviour == APIConnector.RemoteButton.BehaviourType.Custom)
            {
                // The Custom behaviour reads actionName from data; only claimProPrize is handled.
                var actionName = (string)remoteButton.data["actionName"];
                var actionData = remoteButton.data["actionData"];
                if (actionName == "claimProPrize")
                {
                    Instance.setLoading(true);
                    // Coins are read before and after the claim, so the newsletter currency
                    // animates from the old value to the new one.
                    var oldCoin = APIConnector.UserProfile.instance.coins;
                    await APIConnector.ApiConnector.Instance.ClaimProPrize();
                    Instance.setLoading(false);
                    APIConnector.ApiConnector.Instance.CheckProPrize();
                    var newCoin = APIConnector.UserProfile.instance.coins;
                    Instance.newsLetter.currency.AnimateChange(oldCoin, newCoin, null);
                }
            }
        };
    }

    /// <summary>
    /// The async path shows the loading overlay and does not wait for the load; the synchronous
    /// path switches at the end of the frame.
    /// </summary>
    private static void reloadMenu(bool useAsync)
    {
        if (useAsync)
        {
            OverlayCanvas.setLoading(true);
            SceneManager.LoadSceneAsync("menuScene");
        }
        else
        {
            SceneManager.LoadScene("menuScene");
        }
    }

    void OnDestroy()
    {
        // Stops the menu music whenever this scene's Menu is destroyed, including on scene
        // changes.
        AudioManager.StopMenuMusic();
    }

    public void OpenRatePage()
    {
        print("Opened Rate page!");

    }
    public void OpenUrl(string url)
    {
        Application.OpenURL(url);
    }

    /// <summary>
    /// Builds a mailto link whose subject joins the display name, referral code, a game label, app
    /// version, device model, market label and operating system with hyphens. The name and code
    /// fall back to "unknown" when the profile or a field is missing.
    /// </summary>
    public void SendSupportMail()
    {
        string displayName = "unknown";
        string referralCode = "unknown";

        if (APIConnector.UserProfile.instance != null)
        {
            displayName = APIConnector.UserProfile.instance.displayName ?? displayName;
            referralCode = APIConnector.UserProfile.instance.referralCode ?? referralCode;
        }
        string localMarket = "";

        localMarket = "MYKET";


        Application.OpenURL("mailto:" + "support@studio.example" + "?subject=" +
        displayName
        + "-" + referralCode + "-" + "Mencherz" + "-" + Application.version + "-" + SystemInfo.deviceModel + "-" + localMarket + "-" + SystemInfo.operatingSystem);

    }

    void Update()
    {
        // Acts on key release. Escape is ignored while LockBack is raised or any dialog is open;
        // with pages above the root it pops the top page, and at the root it asks whether to quit.
        if (Input.GetKeyUp(KeyCode.Escape))
        {
            if (LockBack > 0 || Dialog.StackCount > 0)
            {
                return;
            }

            if (stack.Count > 1)
            {
                popMenu(stack[stack.Count - 1]);
            }
            else
            {
                Dialog.OpenDefaultWithAction(Localize.Get("Do you want to close the game?"), Localize.Get("Yes"),
                () => { Application.Quit(); }, Localize.Get("No"));
            }
        }
    }

    /// <summary>
    /// On resume, reloads when more than 6 hours have passed since Initializer.lastLoginTime by the
    /// local clock; a login at 09:00 resumed at 15:30 is 6.5 hours and reloads.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        if (!pause)
        {
            if ((DateTime.Now - Initializer.lastLoginTime).TotalHours > 6)
            {
                Initializer.Reload();
            }
        }
    }

    /// <summary>
    /// Backing field for Instance, assigned in Awake or found lazily.
    /// </summary>
    private static Menu _instance;
    /// <summary>
    /// Kept so initCleague can stop the previous countdown before starting a new one.
    /// </summary>
    Coroutine leagueTimerRoutine;
    /// <summary>
    /// Stays set once started, so initCleague never starts a second league bloom loop.
    /// </summary>
    Coroutine leagueBloomRoutine;
}
