/*
 * Drives a tabbed group screen whose contents depend on whether the player belongs to a group.
 * OnEnable loads the player's group through ClanManager when clan_id is not "0", then ArrangeTabs
 * decides which tabs are visible and initTab shows one container and fills it.
 * APIConnector.UserProfile.instance.clan and clan_id are the shared state: create, leave, remove,
 * kick and push-event paths update them and then call OnEnable or UpdateClan to redraw. Push
 * events reach EventHandler through EvvodexClient's EventPush. Every popup that opens raises
 * Menu.Instance.LockBack and the matching close lowers it, so each open must be paired with
 * exactly one close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NextGcsCore.Common;
using EvvodexUnity;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class ClanUIController : MonoBehaviour
{
    [Header("General")]
    public PlayerCard ClanPlayerCard;
    
    [Header("Main Clan Page")]
    public Image[] Tabs;
    public GameObject[] Containers;
    /// <summary>
    /// Index 0 is the unselected tab sprite and index 1 is the selected one, as initTab applies
    /// them.
    /// </summary>
    public Sprite[] TabSprite;

    /// <summary>
    /// Holds the last index passed to initTab. OnEnable reopens this tab and treats 0 as "nothing
    /// chosen yet", sending members to tab 3 instead.
    /// </summary>
    int currentActiveTab;
    /// <summary>
    /// One-shot tab override that OnEnable's load callback reads and then resets to 0.
    /// RulesAccepted sets it to 3 so a new group opens on its own page.
    /// </summary>
    int forceTab;

    #region CLan Search Page

    [Header("Clan Search")]
    public InputField ClanFindInput;
    public ClanSearchResultItem ClanSearchResultItem;
    public GameObject ClanSearchContent;

    #endregion

    #region Clan Create Page
    [Header("Clan Create")]
    public InputField ClanCreateName;
    public InputField ClanCreateDescription;
    public PersianText ClanAccessTypeLabel;
    public ClanBadge ClanCreateBadge;
    public GameObject RulesPopup;
    public PersianText RulesText;
    public PersianText ClanCreateAccessTypeDisclaimer;
    public PersianText ClanCreateConfirmButtonText;

    /// <summary>
    /// Shared by the create page and the edit popup. ChangeClanAccessType toggles it, and
    /// OpenClanEdit resets it from the stored group before editing.
    /// </summary>
    Clan.ClanAccessTypeEnum m_ClanAccessType;
    /// <summary>
    /// CreateClan stages the group here while the rules popup is open. RulesAccepted sends it, and
    /// RulesDenied or a successful creation clears it.
    /// </summary>
    Clan clanToCreate;
    #endregion

    #region Select Clan Badge popup

    [Header("Select Badge Popup")] 
    public GameObject ClanBadgeSelectPopup;
    public SelectorScroll ClanShapeScroll;
    public SelectorScroll ClanGemScroll;
    public SelectorScroll ClanSigilScroll;
    public GameObject ClanShapeScrollParent;
    public GameObject ClanGemScrollParent;
    public GameObject ClanSigilScrollParent;
    public ClanBadge BadgeSelectBadge;

    #endregion

    #region Select Clan List
    [Header("Clan List")]
    public GameObject ClanListContent;
    public ClanSearchResultHeader ClanSearchResultHeader;
    #endregion

    #region My Clan
    [Header("My Clan")]
    public PersianText ClanName;
    public PersianText MemberCount;
    public Image MyClanPrivateClanIcon;
    public PersianText MyClanDescription;
    public ClanBadge MyClanBadge;
    public PersianText MyClanOnlineUsers;
    public PersianText MyClanEditButtonLabel;
    public Button MyClanEditButton;
    public MemberListItem MemberListPrefab;
    public GameObject MemberListContent;
    public GameObject BadgeSelectPage;
    public PersianText MyClanTrophyCount;
    public PersianText ClanGameTitleAndTimer;
    /// <summary>
    /// Gets a fresh list only in InitMyClanPage, just before the first SetTicketBar call, which
    /// appends one image per ticket slot to it.
    /// </summary>
    List<Image> Tickets;
    public Image TicketPrefab;
    public Transform TicketsContainer;

    /// <summary>
    /// Keeps the running countdown so SetTicketBar can stop the previous one before starting
    /// another, which leaves at most one timer writing the title.
    /// </summary>
    Coroutine ticketTimerCoroutine;
    #endregion

    #region Chat Page
    [Header("Chat")]
    public PersianText ChatOnlineUsers;
    public InputField ClanMessageInputField;
    public GameObject ChatMessageContent;
    public ClanChatBubble ChatBubblePrefab;
    public ServerMessageBubble ServerMessageBubblePrefab;
    public Image ChatBlocker;
    public Button SendChatMessageButton;
    public PersianText ChatLimitCounter;
    public ClanChatScrollController ChatScroll;
    #endregion

    #region Requests Page
    [Header("Requests")]
    public PersianText RequestsClanName;
    public PersianText RequestsClanTrophyCount;
    public PersianText RequestsOnlineCount;
    public JoinRequestItem JoinRequestItemPrefab;
    public GameObject JoinRequestContent;
    public ClanBadge RequestsBadge;
    public GameObject RequestsTabNotificationIcon;
    public GameObject RequestsPrivateLockIcon;
    /// <summary>
    /// Holds the user ids of join-request rows already built. CreateRequestItem uses it to skip
    /// duplicates, and it is reset in OnEnable and InitRequestsPage along with the rows.
    /// </summary>
    List<String> createdRequestItems;
    #endregion

    #region Clan Info popup
    [Header("Clan Info Popup")]
    public GameObject ClanInfoPopup;

    public PersianText ClanInfoClanName;
    public PersianText ClanInfoClanMemberCount;
    public Text ClanInfoClanDescription;
    public GameObject ClanInfoClanMemberListContent;
    public Button ClanInfoJoinButton;
    public Button ClanInfoCloseButton;
    public PersianText ClanInfoTrophyCount;
    public PersianText ClanInfoJoinText;
    public GameObject ClanInfoAccessTypeLockIcon;
    public ClanBadge ClanInfoBadge;
#endregion

    #region Clan Edit popup
    [Header("Clan Edit Popup")]
    public GameObject ClanEditPopup;
    public InputField ClanEditDescription;
    public PersianText ClanEditAccessType;
    public ClanBadge ClanEditBadge;
    public PersianText ClanEditRemoveButtonLabel;
    public Button ClanEditRemoveButton;
    public SelectorScroll ClanEditShapeScroll;
    public SelectorScroll ClanEditGemScroll;
    public PersianText ClanEditConfirmButtonText;
    public PersianText ClanEditTypeDisclaimer;
    public Button ClanEditConfirmButton;

    /// <summary>
    /// Working copy of the group while the edit popup is open. Update and ChangeClanAccessType
    /// write into it, and ClanEditDone sends it.
    /// </summary>
    Clan editedClan;
    /// <summary>
    /// While true, Update copies edit inputs into editedClan every frame. OpenClanEdit sets it
    /// last, after editedClan exists.
    /// </summary>
    bool isEditMode = false;
    #endregion

    [Header("Clan Game")]
    [SerializeField]
    TransitionHelper ClanMenuTransitionHelper;
    public Button ClanPlayButton;
    public Button ClanCreateButton;
    public GameObject ClanTutorialPopup;
        
    /// <summary>
    /// Also serves as the general "reload everything" entry point: create, leave, remove, kick,
    /// delete and resume all call it again after changing the profile's group.
    /// </summary>
    public void OnEnable() {
	    createdRequestItems = new List<String>();
	    #region handle push notifications
	    // Subscription happens only when OnEventReceived already has handlers. The name check
	    // stops repeated OnEnable calls from adding EventHandler a second time, which would
	    // otherwise handle every push twice.
	    if (EvvodexClient.Instance.EventPush != null && EvvodexClient.Instance.EventPush.OnEventReceived != null) {
		    var invocationList = EvvodexClient.Instance.EventPush.OnEventReceived.GetInvocationList();
		    if (invocationList.All(x => x.Method.Name != "EventHandler")) {
			    EvvodexClient.Instance.EventPush.OnEventReceived += EventHandler;
		    }
	    }
	    #endregion
	    // A clan_id of "0" means the player has no group, so only the other branch runs and no
	    // group is fetched.
	    if (APIConnector.UserProfile.instance.clan_id != "0") {
		    OverlayCanvas.setLoading(true);
		    ClanManager.Instance.GetClanFull(APIConnector.UserProfile.instance.clan_id, (exception, clan) => {
			    OverlayCanvas.setLoading(false);
			    ArrangeTabs();
			    // The error dialog pops this menu when dismissed, but execution carries on to the
			    // check below. That check reads the profile's clan, not the clan argument passed
			    // to this callback.
			    if (exception != null || clan == null) {
				    if (exception != null)
					    Debug.Log("Exception was not null : " + exception);
				    if (clan == null)
					    Debug.Log("Clan was null");
				    Dialog.OpenDefault(exception == null ? ApiException.UnknownError.Message : exception.Message, Localize.Get("Ok"), () => {
					    Menu.Instance.popMenu(gameObject);
				    });

			    }
			    if (APIConnector.UserProfile.instance.clan != null) {
				    // The tutorial popup shows once per device, because the preference is set as
				    // soon as it appears.
				    if(!GCS.Common.Config.GetPref("seenClanTut", false)) {
					    ClanTutorialPopup.gameObject.SetActive(true);
					    GCS.Common.Config.SetPref("seenClanTut", true);
				    }
				    // Example: with forceTab 0 and currentActiveTab 0 this opens tab 3. With
				    // currentActiveTab 4 it reopens chat. With forceTab 3 it opens tab 3 and
				    // clears forceTab, so later reloads fall back to currentActiveTab.
				    if (forceTab == 0)
				    {
					    if (currentActiveTab == 0)
						    initTab(3);
					    else
						    initTab(currentActiveTab);
				    }
				    else
				    {
					    initTab(forceTab);
					    forceTab = 0;
				    }
				    
			    } else {
				    Dialog.OpenDefault(ApiException.UnknownError.Message, Localize.Get("Ok"), () => {
					    Menu.Instance.popMenu(gameObject);
				    });
			    }
		    });
	    } else {

		    // Without a group, ArrangeTabs shows tabs 0 to 2 and initTab() opens tab 0, the group
		    // list.
		    ArrangeTabs();
		    initTab();

		    // A catalog creation cost of zero or less disables the create button.
		    if (APIConnector.Catalog.instance.clanCreateCoins <= 0) {
			    ClanCreateButton.interactable = false;
		    }
	    }
    }
    void Update()
    {

        // Rewriting editedClan every frame keeps Confirm in step with the inputs. It is enabled
        // only while CompareClans finds a difference from the stored group in type, description,
        // gem or shape.
        if (isEditMode)
        {
            editedClan.badge_items = ClanEditBadge.currentBadge;
            editedClan.description = ClanEditDescription.text;
            ClanEditConfirmButton.interactable = !CompareClans(APIConnector.UserProfile.instance.clan, editedClan);
        }

        // Releasing P runs the resume path, which calls OnEnable and reloads the screen.
        if (Input.GetKeyUp(KeyCode.P)) {
            OnApplicationPause(false);
        }
    }

    public void FindClan()
    {

        string clanName = ClanFindInput.text;
        // Names of four characters or fewer are rejected, so a search needs at least five
        // characters.
        if (clanName.Length <= 4)
        {
            Dialog.OpenDefault(Localize.Get("Search input cant be less than 5 characters"), null, null);
            return;
        }

        Menu.Instance.setLoading(true);
        ClanManager.Instance.SearchClan(clanName, (exception, result) =>
        {
            // Old results are cleared before the error checks, so a failed or empty search leaves
            // the list empty. Unity defers Destroy to the end of the frame, so childCount stays
            // fixed while this loop runs.
            for (int i = 0; i < ClanSearchContent.transform.childCount; i++)
            {
                Destroy(ClanSearchContent.transform.GetChild(i).gameObject);
            }

            if (exception != null)
            {
                Dialog.OpenDefault(exception.Message, null, null);
                Menu.Instance.setLoading(false);
                return;
            }

            if (result.Count == 0)
            {

                Dialog.OpenDefault(Localize.Get("No Results Were Found"), null, null);
                Menu.Instance.setLoading(false);
                return;
            }

            foreach (var clan in result)
            {
                var item = Instantiate(ClanSearchResultItem, ClanSearchContent.transform, false);
                // The click listener captures localClan, so each View button opens the popup for
                // its own row's group.
                var localClan = clan;
               item.SetBadge(clan.badge_items);
               item.MemberCount.text = string.Format( "{0}/{1}", clan.membersVm.Count.ToString(), clan.MaxClanSize.ToString() );
               item.Name.text = clan.name;
               item.clanId = clan.id;
               item.MemberCount.text = clan.membersVm.Count.ToString() + "/" + clan.MaxClanSize.ToString();
               item.AccessTypeText.text =  Localize.Get(localClan.clantype.ToString());
               item.PrivateClanIcon.SetActive(localClan.clantype == Clan.ClanAccessTypeEnum.Private);
               item.AccessTypeText.alignment = clan.clantype == Clan.ClanAccessTypeEnum.Private ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
               item.ButtonText.text = Localize.Get("View");
               item.Button.onClick.RemoveAllListeners();
               item.Button.onClick.AddListener(() =>{ OpenClanInfoPopup(localClan); });
               // The View button is disabled on the player's own group. The "0" check comes first
               // so long.Parse only sees a real id.
               if (APIConnector.UserProfile.instance.clan_id != "0" && localClan.id == long.Parse( APIConnector.UserProfile.instance.clan_id )){ item.Button.interactable = false; }
            }

            Menu.Instance.setLoading(false);
        });
    }

    public void
        CreateClan() {
	    String clanName = ClanCreateName.text;
            string clanDescription = ClanCreateDescription.text;
            Clan.ClanAccessTypeEnum accessType = m_ClanAccessType;
            Dictionary<APIConnector.BuyableItem.BuyableItemType, int> badges = new Dictionary<APIConnector.BuyableItem.BuyableItemType, int>();

            // The name must be 5 to 19 characters long: "Alpha" passes, and a 20-character name
            // hits the second check. The description must stay under 200 characters.
            if (clanName.Length <= 4) {
                Dialog.OpenDefault(Localize.Get("Clan name cant be less than 5 characters"), null, null);
                return;
            }

            if (clanName.Length >= 20) {
                Dialog.OpenDefault(Localize.Get("Clan name cant be more than 20 characters"), null, null);
                return;
            }
            
            if (clanDescription.Length >= 200) {
                Dialog.OpenDefault(Localize.Get("Clan description cant be more than 200 characters"), null, null);
                return;
            }

	    // A gem id of -1 stands for "no gem selected" and a shape id of 0 for the default shape.
	    // No sigil entry is sent, unlike the three-key dictionaries used to reset the preview
	    // badge.
	    badges.Add(APIConnector.BuyableItem.BuyableItemType.ClanGem, ClanGemScroll.currentItem != null ? ClanGemScroll.currentItem.itemId : -1);
	    badges.Add(APIConnector.BuyableItem.BuyableItemType.ClanShape, ClanShapeScroll.currentItem != null ? ClanShapeScroll.currentItem.itemId : 0);

	    Clan localClan = new Clan {
				name = clanName,
				description = clanDescription,
				clantype = accessType,
				badge_items = badges
	    };
	    clanToCreate = localClan;
            // The raised LockBack is lowered in RulesAccepted or RulesDenied. The rules text takes
            // the remote setting clanRequestMinPlayTime, defaulting to 0, as its {0} argument.
            Menu.Instance.LockBack++;
            RulesText.text = Localize.Get(
                "1- Clan name can not be changed. Please choose your clan name carefully.\nIn case " +
                "of inappropriate clan name, creator of the clan will be banned and clan itself will " +
                "be deleted.\n2- The description field is available for everyone to see.\nIn case of" +
                " inappropriate description, creator of the clan will be banned and clan itself will be " +
                "deleted.\n3- Clan leader is held responsible for chats sent in the clan.\nIn case of " +
                "repeated reports being received regarding inappropriate chats (insults, violence, racism)" +
                " in addition to the sender, creator of the clan will also be banned.\n4- In case of clan " +
                "being deleted because of these violations, coins will not be refunded.\n5-If a member leaves the Clan, the player's trophies will be zero and will be removed from the total trophies of the clan.\n6. To create a group, you must play {0} minutes at other tables",  APIConnector.ApiConnector.Instance.GetRemoteSettings("clanRequestMinPlayTime", 0));
            RulesPopup.SetActive(true);
        }

    /// <summary>
    /// Drops the staged group so a later RulesAccepted call logs an error instead of sending stale
    /// data, and lowers the LockBack raised in CreateClan.
    /// </summary>
    public void RulesDenied() {

        clanToCreate = null;
        Menu.Instance.LockBack--;
        RulesPopup.SetActive(false);
    }

    public void RulesAccepted() {

        if (clanToCreate == null) {
            Debug.LogError("Clan To Create was null");
            return;
        }
        Menu.Instance.setLoading(true);
        // The creation cost is subtracted from the local coin count only when the player taps Ok
        // on the success dialog. That dialog's callback runs the coin animation and the profile
        // save.
        ClanManager.Instance.CreateClan(clanToCreate, (exception, result) => {
            if (exception != null) {
                Dialog.OpenDefault(exception.Message, null, null);
                Menu.Instance.setLoading(false);
                return;
            }
            Dialog.OpenDefault(Localize.Get("Clan was Created Successfully"), Localize.Get("Ok"), () => {

                Menu.Instance.shopManager.clanCurrency.AnimateChange(
                    APIConnector.UserProfile.instance.coins,
                    APIConnector.UserProfile.instance.coins - APIConnector.Catalog.instance.clanCreateCoins);
                APIConnector.UserProfile.instance.coins -= APIConnector.Catalog.instance.clanCreateCoins;
                APIConnector.UserProfile.instance.Save();
                
            });
            
            // The new group is stored in the profile, and forceTab 3 makes the OnEnable reload
            // land on the group's own page. The create form and badge preview are reset
            // afterwards.
            APIConnector.UserProfile.instance.clan = result;
            APIConnector.UserProfile.instance.clan_id = result.id.ToString();
            forceTab = 3;
            OnEnable();
            clanToCreate = null;
            ClanCreateName.text = "";
            ClanCreateDescription.text = "";
            ClanCreateBadge.SetStyle(new Dictionary<APIConnector.BuyableItem.BuyableItemType, int>{
                { APIConnector.BuyableItem.BuyableItemType.ClanGem, 0 },
                { APIConnector.BuyableItem.BuyableItemType.ClanSigil, 0 },
                { APIConnector.BuyableItem.BuyableItemType.ClanShape, 0 }
            });
            Menu.Instance.setLoading(false);
        });
        // These two lines run as soon as the request is sent, not when the reply arrives, because
        // the callback above runs later.
        Menu.Instance.LockBack--;
        RulesPopup.SetActive(false);
       
    }
        
    /// <summary>
    /// Flips Private and Public. Any other enum value falls through the switch unchanged. Both the
    /// create and edit labels are updated because they share m_ClanAccessType.
    /// </summary>
    public void ChangeClanAccessType() {
        String message;
        switch (m_ClanAccessType)
        {
            case Clan.ClanAccessTypeEnum.Private:
                m_ClanAccessType = Clan.ClanAccessTypeEnum.Public;
                break;
            case Clan.ClanAccessTypeEnum.Public:
                m_ClanAccessType = Clan.ClanAccessTypeEnum.Private;
                break;
        }

        ClanAccessTypeLabel.text = Localize.Get(m_ClanAccessType.ToString());
        ClanEditAccessType.text = Localize.Get(m_ClanAccessType.ToString());
        if (m_ClanAccessType == Clan.ClanAccessTypeEnum.Private)
            message = Localize.Get("To join a private clan, the owner's permission is required");
        else
            message = Localize.Get("Everyone can join a public clan");

        ClanEditTypeDisclaimer.text = message;
        ClanCreateAccessTypeDisclaimer.text = message;

        // In edit mode the new type goes into editedClan so Update's comparison can enable
        // Confirm.
        if (isEditMode)
        {
            editedClan.clantype = m_ClanAccessType;
        }
    }
    /// <summary>
    /// Pending join requests are fetched first, and the group list is fetched inside that callback.
    /// Groups the player has already asked to join are listed first with a Cancel button, and their
    /// ids are collected so the second section skips them.
    /// </summary>
    public void GetClanList()
    {
	    List<long> requestedClans = new List<long>();
	    Menu.Instance.setLoading(true);
	    ClanManager.Instance.GetJoinRequests((joinRequestsException, joinRequests) => {
		    // A failed request fetch shows a dialog but still goes on to fetch the list.
		    if (joinRequestsException != null) {
			    Dialog.OpenDefault(Localize.Get("Something went wrong while getting pending join requests"), null, null);
			    joinRequests = new List<Clan.SentJoinRequest>();
		    }
                ClanManager.Instance.GetClanList((clanListException, clanList) =>
                {
                    Menu.Instance.setLoading(false);
                    for (int i = 0; i < ClanListContent.transform.childCount; i++)
                    {
                        Destroy(ClanListContent.transform.GetChild(i).gameObject);
                    }

                    // Example: requests to groups 7 and 9 and a list of [7, 9, 12] give an "Active
                    // Requests" header, two Cancel rows, a "Groups List" header, and one View row
                    // for 12.
                    if (joinRequests.Count > 0) {
                        
                        var header = Instantiate(ClanSearchResultHeader, ClanListContent.transform, false);
                        header.HeaderText.text = Localize.Get("Active Requests");
                    }
                    
                    foreach (var joinRequest in joinRequests) {
                        var item = Instantiate(ClanSearchResultItem, ClanListContent.transform, false);
                        item.Name.text = joinRequest.ClanName;
                        item.SetBadge(joinRequest.badge_items);
                        item.clanId = joinRequest.ClanId;
                        item.MemberCount.text = joinRequest.MemberCount.ToString() + "/" + joinRequest.MaxClanSize.ToString();
                        item.AccessTypeText.text = Localize.Get(joinRequest.ClanAccessType.ToString());
                        item.PrivateClanIcon.SetActive(joinRequest.ClanAccessType == Clan.ClanAccessTypeEnum.Private);
                        item.AccessTypeText.alignment = joinRequest.ClanAccessType == Clan.ClanAccessTypeEnum.Private ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
                        
                        item.ButtonText.text = Localize.Get("Cancel");
                        // Cancel passes the row's own GameObject so CancelJoinRequest can destroy
                        // it once the revoke succeeds.
                        item.Button.onClick.AddListener(() => {
                            CancelJoinRequest(item.clanId, item.gameObject );
                        });
                        requestedClans.Add(item.clanId);
                        
                    }

                    if (clanListException == null && clanList != null)
                    {
                        // The second header appears only when both sections have rows. A plain
                        // list with no requests has no headers.
                        if (clanList.Count > 0 && requestedClans.Count > 0) {
                            var header = Instantiate(ClanSearchResultHeader, ClanListContent.transform, false);
                            header.HeaderText.text = Localize.Get("Groups List");
                        }
                        foreach (var clan in clanList)
                        {
                            if (!requestedClans.Contains(clan.id)) {
                                var item = Instantiate(ClanSearchResultItem, ClanListContent.transform, false);
                                var localClan = clan;
                                item.Name.text = clan.name;
                                item.clanId = clan.id;
                                item.SetBadge(clan.badge_items);
                                item.MemberCount.text = clan.membersVm.Count.ToString() + "/" + clan.MaxClanSize.ToString();
                                item.AccessTypeText.text = Localize.Get(clan.clantype.ToString());
                                item.PrivateClanIcon.SetActive(clan.clantype == Clan.ClanAccessTypeEnum.Private);
                                item.AccessTypeText.alignment = clan.clantype == Clan.ClanAccessTypeEnum.Private
                                    ? TextAnchor.MiddleLeft
                                    : TextAnchor.MiddleCenter;
                                item.Button.onClick.RemoveAllListeners();
                                item.ButtonText.text = Localize.Get("View");
                                item.Button.onClick.AddListener(() => {
                                    OpenClanInfoPopup(localClan);
                                });
                            }
                        }

                } else {
                        Dialog.OpenDefault(clanListException != null ? clanListException.Message : ApiException.UnknownError.Message, null, null);
                        Menu.Instance.setLoading(false);
                    }
                });
		    
	    });
    }

    public void SendChat()
    {
        // Fewer than two characters counts as empty, so one-character messages are rejected as
        // well.
        if (ClanMessageInputField.text.Count() < 2)
        {
            OverlayCanvas.instance.showMessage(Localize.Get("Cant send empty message"));
            return;
        }

        Clan.ClanMessage message = new Clan.ClanMessage
        {
            OwnerUserId = APIConnector.UserProfile.instance.userId,
            Data = JToken.FromObject(ClanMessageInputField.text),
            CreateTime = DateTime.Now,
            ClanId = APIConnector.UserProfile.instance.clan.id,
            MessageType = Clan.ClanMessageTypeEnum.Text
        };

        // The send is not awaited. The input is cleared and the button locked right away, and a
        // failure only shows a dialog later.
        ClanManager.Instance.SendClanMessage(message, (exception, result) =>
        {
            if (!result)
            {
                Dialog.OpenDefault(exception.Message, null, null);
                return;
            }
        });

        ClanMessageInputField.text = "";
        ChatBlocker.fillAmount = 1;
        SendChatMessageButton.interactable = false;

        // Starts a one-second cooldown. The blocker fill is 1 minus the progress value the helper
        // passes in, and at the end it is forced to 0 and the send button is enabled again.
        StartCoroutine(Utils.DoOverTime(1f,
            time => { ChatBlocker.fillAmount = 1 - time; }, () =>
            {
                ChatBlocker.fillAmount = 0;
                SendChatMessageButton.interactable = true;
            }, true));
    }
    /// <summary>
    /// Shows "length/limit", for example "45/100", and turns red once the text is longer than the
    /// field's characterLimit.
    /// </summary>
    public void ChatInputChange(){
        ChatLimitCounter.text = ClanMessageInputField.text.Length.ToString() + "/" + ClanMessageInputField.characterLimit.ToString();
        if(ClanMessageInputField.text.Length > ClanMessageInputField.characterLimit)
            ChatLimitCounter.color = Color.red;
        else
            ChatLimitCounter.color = Color.white;
    }

    /// <summary>
    /// Balances the LockBack raised in OpenSelectBadge and points the shape scroll's preview back
    /// at the create-page badge.
    /// </summary>
    public void CloseClanBadge()
    {
        Menu.Instance.LockBack--;
        ClanShapeScroll.PreviewBadge = ClanCreateBadge;
        ClanBadgeSelectPopup.SetActive(false);
    }

    /// <summary>
    /// Uses the same defaults as CreateClan, gem -1 and shape 0, when a scroll has nothing
    /// selected. In edit mode the edit badge is also updated, and Update then copies it into
    /// editedClan.
    /// </summary>
    public void SetClanBadge()
    {

        Dictionary<APIConnector.BuyableItem.BuyableItemType, int> badges = new Dictionary<APIConnector.BuyableItem.BuyableItemType, int>();

        badges.Add(APIConnector.BuyableItem.BuyableItemType.ClanGem, ClanGemScroll.currentItem != null ? ClanGemScroll.currentItem.itemId : -1);
        badges.Add(APIConnector.BuyableItem.BuyableItemType.ClanShape, ClanShapeScroll.currentItem != null ? ClanShapeScroll.currentItem.itemId : 0);

        ClanCreateBadge.SetStyle(badges);
        if (isEditMode)
        {
            ClanEditBadge.SetStyle(badges);
        }
    }

    public void OpenClanEdit()
    {
        // A new dictionary holding only gem and shape is built, so later edits never touch the
        // stored group's dictionary. The indexers throw if the stored group lacks either key.
        editedClan = new Clan
        {
            clantype = APIConnector.UserProfile.instance.clan.clantype,
            badge_items = new Dictionary<APIConnector.BuyableItem.BuyableItemType, int> {
                {
                    APIConnector.BuyableItem.BuyableItemType.ClanGem,
                    APIConnector.UserProfile.instance.clan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem]
                }, {
                    APIConnector.BuyableItem.BuyableItemType.ClanShape,
                    APIConnector.UserProfile.instance.clan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape]
                }
            },
            description = APIConnector.UserProfile.instance.clan.description
        };

        Menu.Instance.LockBack++;
        ClanEditPopup.SetActive(true);
        m_ClanAccessType = APIConnector.UserProfile.instance.clan.clantype;
        ClanEditAccessType.text = Localize.Get(m_ClanAccessType.ToString());
        ClanEditDescription.text = APIConnector.UserProfile.instance.clan.description;
        ClanEditBadge.SetStyle(APIConnector.UserProfile.instance.clan.badge_items);
        ClanEditAccessType.text = Localize.Get(m_ClanAccessType.ToString());
        string message;
        if (m_ClanAccessType == Clan.ClanAccessTypeEnum.Private)
            message = Localize.Get("To join a private clan, the owner's permission is required");
        else
            message = Localize.Get("Everyone can join a public clan");

        ClanEditTypeDisclaimer.text = message;

        // Co-leaders get a Leave button here. Anyone else who reaches this popup gets Remove Clan.
        // InitMyClanPage wires the edit button only for leaders and co-leaders.
        bool isCoLeader = APIConnector.UserProfile.instance.clan.membersVm.FindAll(x => x.UserRole == Clan.ClanRoleEnum.CoLeadere).Exists(x => x.UserId == APIConnector.UserProfile.instance.userId );
        ClanEditRemoveButtonLabel.text = isCoLeader ? Localize.Get("Leave") : Localize.Get("Remove Clan");

        // The popup's button is reused, so old listeners are cleared before the new one is added,
        // keeping each open to a single action.
        ClanEditRemoveButton.onClick.RemoveAllListeners();
        ClanEditRemoveButton.onClick.AddListener(() => {
            if (isCoLeader)
            {
                LeaveClan();
                Menu.Instance.LockBack--;
                ClanEditPopup.SetActive(false);
                isEditMode = false;
                return;
            }

            RemoveClan();
            ClanEditPopup.SetActive(false);
            isEditMode = false;

        });

        // Adds up the prices of the selected gem and shape that are still locked. Example: a
        // locked gem priced 50 and an unlocked shape show "Buy with 50 coins"; with both unlocked
        // the button reads "Confirm".
        Action refreshButton = () => {
                    int count = (ClanEditGemScroll.currentItem.Unlocked ? 0 : ClanEditGemScroll.currentItem.price) + (ClanEditShapeScroll.currentItem.Unlocked ? 0 : ClanEditShapeScroll.currentItem.price);

                    if (count > 0) {
                        ClanEditConfirmButtonText.text = Localize.Get("Buy with {0} coins", count);
                    }
                    else {
                        ClanEditConfirmButtonText.text = Localize.Get("Confirm");
                    }
                };

        ClanEditGemScroll.OnScroll = refreshButton;
        ClanEditShapeScroll.OnScroll = refreshButton;
        // Set last, so Update starts comparing only after editedClan and the popup fields are
        // filled.
        isEditMode = true;
    }
    /// <summary>
    /// Balances the LockBack raised in OpenClanEdit and stops Update's per-frame copying.
    /// </summary>
    public  void CloseClanEdit()
    {
        Menu.Instance.LockBack--;
        ClanEditPopup.SetActive(false);
        isEditMode = false;
    }

    public async void ClanEditDone() {
	    // The description limit here matches CreateClan: 200 characters or more is rejected.
	    if (ClanEditDescription.text.Length >= 200)
	    {
		    Dialog.OpenDefault(Localize.Get("Clan description cant be more than 200 characters"), null, null);
		    return;
	    }
	    editedClan.description = ClanEditDescription.text;
	    editedClan.id = APIConnector.UserProfile.instance.clan.id;
	    // When a scroll has no selection, the stored group's current value is kept for that part.
	    editedClan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem] = ClanEditGemScroll.currentItem != null
		    ? ClanEditGemScroll.currentItem.itemId : APIConnector.UserProfile.instance.clan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem];
	    editedClan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape] = ClanEditShapeScroll.currentItem != null
		    ? ClanEditShapeScroll.currentItem.itemId : APIConnector.UserProfile.instance.clan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape];
	    List<CustomizeItem> items = new List<CustomizeItem>();
	    List<int> boughtItems = new List<int>(); 
	    // Only locked parts need buying. Example: a locked shape at 30 and a locked gem at 20 need
	    // 50 coins, so a balance of 40 stops here before anything is sent.
	    if (ClanEditShapeScroll.currentItem != null && !ClanEditShapeScroll.currentItem.Unlocked)
	    {
		    items.Add(ClanEditShapeScroll.currentItem);
	    }
	    if (ClanEditGemScroll.currentItem != null && !ClanEditGemScroll.currentItem.Unlocked)
	    {
		    items.Add(ClanEditGemScroll.currentItem);
	    }
	    
	    if(items.Sum(t => t.price) > APIConnector.UserProfile.instance.coins){
		    
		    Dialog.OpenDefault(Localize.Get("Not enough coins"), null, null);
		    return;
	    }
	    Menu.Instance.setLoading(true);
	    // Purchases are awaited one after another. A failed purchase shows a dialog and returns
	    // from its callback only, so the loop continues and UpdateClan still runs.
	    foreach (var item in items)
	    {
		    await ClanManager.Instance.BuyClanItem(item.itemType, item.itemId, APIConnector.UserProfile.instance.clan.id, (exception, result) => {
			    if (exception != null)
			    {
				    Dialog.OpenDefault(exception.Message, Localize.Get("Ok"), () => {
					    if(boughtItems.Count > 0){
						    Menu.Instance.shopManager.clanCurrency.AnimateChange(
							    APIConnector.UserProfile.instance.coins,
							    APIConnector.UserProfile.instance.coins - boughtItems.Sum());
						    APIConnector.UserProfile.instance.coins -= boughtItems.Sum();
						    APIConnector.UserProfile.instance.Save();
						    boughtItems.Clear();
					    }
				    });

				    return;
			    }
			    
			    // A successful purchase marks the part unlocked and records its price. The running
			    // total in boughtItems is what later gets subtracted from the local coin count, once:
			    // the first dialog closed subtracts it and empties the list.
			    item.Unlocked = true;
			    boughtItems.Add(item.price);
			    // The purchase callback switches on a PiecePartType, and each case writes into the
			    // matching BuyableItemType key of editedClan.
			    switch(item.itemType){

				    case APIConnector.PiecePartType.ClanGem:
					    editedClan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem] = item.itemId;
					    break;
				    case APIConnector.PiecePartType.ClanShape:
					    editedClan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape] = item.itemId;
					    break;
				    case APIConnector.PiecePartType.ClanSigil:
					    editedClan.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanSigil] = item.itemId;
					    break;
			    }
		    });
	    }
	    
	    // Whether the update succeeds or fails, coins for parts already bought are subtracted
	    // locally when the player closes the dialog, and the popup closes with LockBack lowered.
	    ClanManager.Instance.UpdateClan(editedClan, (exception, clan) => {
		    Menu.Instance.setLoading(false);
		    if (exception == null) {
			    Menu.Instance.LockBack--;
			    Dialog.OpenDefault(Localize.Get("Clan Updated Successfully"), Localize.Get("Ok"),
				    () => {

					    if(boughtItems.Count > 0){
						    Menu.Instance.shopManager.clanCurrency.AnimateChange(
							    APIConnector.UserProfile.instance.coins,
							    APIConnector.UserProfile.instance.coins - boughtItems.Sum());
						    APIConnector.UserProfile.instance.coins -= boughtItems.Sum();
						    APIConnector.UserProfile.instance.Save();
						    boughtItems.Clear();
					    }
				    });

			    ClanEditPopup.gameObject.SetActive(false);
		    } else {
			   
			    Menu.Instance.LockBack--;
			    Dialog.OpenDefault(exception.Message, Localize.Get("Ok"),
				    () => {

					    if (boughtItems.Count > 0) {
						    Menu.Instance.shopManager.clanCurrency.AnimateChange(
							    APIConnector.UserProfile.instance.coins,
							    APIConnector.UserProfile.instance.coins - boughtItems.Sum());
						    APIConnector.UserProfile.instance.coins -= boughtItems.Sum();
						    APIConnector.UserProfile.instance.Save();
						    boughtItems.Clear();
					    }
				    });

			    ClanEditPopup.gameObject.SetActive(false);
			    
		    } 
	    });
	    // Runs right after the update is sent, so Update stops copying into editedClan before the
	    // reply arrives.
	    isEditMode = false;
    }

    /// <summary>
    /// After confirmation and a successful delete, the profile is reset to no group and OnEnable
    /// redraws the screen as groupless. LockBack is lowered to match OpenClanEdit whether the
    /// player confirms or not and whether the delete succeeds or fails.
    /// </summary>
    public void RemoveClan()
    {
        Dialog.OpenDefaultYesNo(Localize.Get("Are you sure you want to delete your clan ?"), () =>
        {
            Menu.Instance.setLoading(true);
            ClanManager.Instance.RemoveClan(APIConnector.UserProfile.instance.clan.id, (exception, result) =>
            {
                if (exception == null)
                {
                    APIConnector.UserProfile.instance.clan = null;
                    APIConnector.UserProfile.instance.clan_id = "0";
                    Menu.Instance.LockBack--;
                    ClanEditPopup.gameObject.SetActive(false);
                    OnEnable();
                    Dialog.OpenDefault(Localize.Get("Clan Removed Successfully"), null, null);
                    Menu.Instance.setLoading(false);
                }
                else
                {
                    Menu.Instance.LockBack--;
                    Dialog.OpenDefault(exception.Message, null, null);
                    Menu.Instance.setLoading(false);
                }
            });
        }, () => Menu.Instance.LockBack--);
    }

    /// <summary>
    /// Success is decided by the result flag. On failure the exception's message is shown.
    /// </summary>
    public void LeaveClan()
    {
        Dialog.OpenDefaultYesNo(Localize.Get("Are you sure you want to leave your clan ?"), () =>
        {
            Menu.Instance.setLoading(true);
            ClanManager.Instance.LeaveClan((exception, result) =>
            {
                if (result)
                {
                    Dialog.OpenDefault(Localize.Get("Left Clan Successfully"), null, null);
                    APIConnector.UserProfile.instance.clan = null;
                    APIConnector.UserProfile.instance.clan_id = "0";
                    OnEnable();
                    Menu.Instance.setLoading(false);
                }
                else
                {
                    Dialog.OpenDefault(exception.Message, null, null);
                    Menu.Instance.setLoading(false);
                }
            });
        });
    }

    public void PlayClanGame()
    {
        // At least one ticket is needed. The play button is disabled before the game starts so a
        // second tap cannot start another.
        if (APIConnector.UserProfile.instance.tickets > 0)
        {
            ClanMenuTransitionHelper.transit();
            ClanPlayButton.interactable = false;
            GameController.StartClanGame();
        }
        else
        {
            Dialog.OpenDefault(Localize.Get("you don't have enough tickets to play"), null,null);
        }
    }
    /// <summary>
    /// Raises LockBack, which CloseClanBadge lowers. The shape scroll previews onto the popup
    /// badge, which is reset to all-zero parts, and the gem scroll is shown only when hasGem is
    /// true.
    /// </summary>
    public void OpenSelectBadge(bool hasGem){
        Menu.Instance.LockBack++;
        ClanShapeScroll.PreviewBadge = BadgeSelectBadge;
        var badgeToPop = ClanShapeScroll.PreviewBadge;
        badgeToPop.currentBadge = new Dictionary<APIConnector.BuyableItem.BuyableItemType, int>{
                { APIConnector.BuyableItem.BuyableItemType.ClanShape, 0}
        ,{APIConnector.BuyableItem.BuyableItemType.ClanGem , 0}
        ,{APIConnector.BuyableItem.BuyableItemType.ClanSigil,0}};
        ClanBadgeSelectPopup.SetActive(true);
        ClanGemScrollParent.SetActive(hasGem);
    }
    /// <summary>
    /// Decodes each push as a DirectMessage and switches on its type string. Any exception is
    /// caught and logged together with the raw text, including bad JSON or a missing group when a
    /// chat event arrives.
    /// </summary>
    void EventHandler(string s){
	    
	    try {
		    var message =
			    JsonConvert.DeserializeObject<DirectMessage>(s);
		    if (message != null) {
			    switch (message.type) {
				    case "ClanMessage":
					    // The body is decoded a second time as a group message. Text and Server
					    // messages are appended to the cached chats and the chat view reloads from
					    // that list.
					    var clanMessage = JsonConvert.DeserializeObject<Clan.ClanMessage>(message.body.ToString());
					    switch (clanMessage.MessageType) {
						    case Clan.ClanMessageTypeEnum.Text:
							    APIConnector.UserProfile.instance.clan.chats.Add(clanMessage);
							    ChatScroll.ReloadData(APIConnector.UserProfile.instance.clan.chats);
							    break;
						    case Clan.ClanMessageTypeEnum.JoinRequest:
							    Debug.Log("Request Event");
							    // Join requests are added to the profile's requests and build a row
							    // directly, and CreateRequestItem skips users who already have one.
							    var request = JsonConvert.DeserializeObject<Clan.ClanMemberJoinRequest>(clanMessage.Data.ToString());
							    APIConnector.UserProfile.instance.clan.joinRequests.Add(request);
							    CreateRequestItem(request);
							    break;
						    case Clan.ClanMessageTypeEnum.Server:

							    APIConnector.UserProfile.instance.clan.chats.Add(clanMessage);
							    ChatScroll.ReloadData(APIConnector.UserProfile.instance.clan.chats);
							    break;

						    case Clan.ClanMessageTypeEnum.RevokeJoinRequest:
							    // Removes the request whose user id matches the one in the message
							    // data. This is the same {"UserId": id} shape that
							    // CancelJoinRequest sends. A request with no match is ignored.
							    var item = APIConnector.UserProfile.instance.clan.joinRequests.Find(x =>
								    x.UserId == (string) clanMessage.Data["UserId"]);
							    if (item == null)
								    break;
							    APIConnector.UserProfile.instance.clan.joinRequests.Remove(item);
							    ArrangeTabs();
							    OnEnable();
							    break;
					    }

					    break;
				    
				    case "UpdateClan":
					    var clan = JsonConvert.DeserializeObject<Clan>(
						    message.body.ToString());
					    UpdateClan(clan);
					    break;

				    case "ClanKickedMember":
					    // Being kicked clears the profile's group and reloads the screen as
					    // groupless.
					    APIConnector.UserProfile.instance.clan_id = "0";
					    APIConnector.UserProfile.instance.clan = null;
					    Dialog.OpenDefault(Localize.Get("You have been kicked from your clan"), null, null);
					    OnEnable();
					    break;
				    
				    case "ClanJoinRequestReject":
					    Dialog.OpenDefault(message.body.ToString(), null, null);
					    break;
				    case "ClanDeleteEvent":
					    // The group name is read before the profile's group is cleared on the next
					    // lines.
					    Dialog.OpenDefault(APIConnector.UserProfile.instance.clan.name + " " + Localize.Get("has been deleted by its owner"), null, null);
					    APIConnector.UserProfile.instance.clan_id = "0";
					    APIConnector.UserProfile.instance.clan = null;
					    OnEnable();
					    break;
			    }
		    }
	    } catch (Exception e) {
            Debug.Log("ClanUIController : " + e.Message + "\n" + e.StackTrace + "###### Message Was : " + s);
	    }
    }

    /// <summary>
    /// With no current group, an update is treated as joining: the group is stored with its id and
    /// the screen fully reloads. Otherwise the group is replaced and only the visible tab is
    /// redrawn.
    /// </summary>
    void UpdateClan(Clan clan) {
        Debug.Log("Clan Update Received");
        if (APIConnector.UserProfile.instance.clan == null) {
            APIConnector.UserProfile.instance.clan = clan;
            APIConnector.UserProfile.instance.clan_id = clan.id.ToString();
            OnEnable();
            return;
        }
        
        APIConnector.UserProfile.instance.clan = clan;
        ArrangeTabs();
        initTab(currentActiveTab);
    }
    
    /// <summary>
    /// Members see tabs 2 to 4, plus tab 5 only when they are a leader or co-leader of a private
    /// group. Players without a group see tabs 0 to 2.
    /// </summary>
    private void ArrangeTabs() {
        Clan localClan = APIConnector.UserProfile.instance.clan;

        if (localClan != null)
        {
            Tabs[0].gameObject.SetActive(false);
            Tabs[1].gameObject.SetActive(false);
            Tabs[2].gameObject.SetActive(true);
            Tabs[3].gameObject.SetActive(true);
            Tabs[4].gameObject.SetActive(true);

            var isleader = localClan.membersVm.FindAll(x => x.UserRole == Clan.ClanRoleEnum.CoLeadere || x.UserRole == Clan.ClanRoleEnum.Leader).Exists(
                x => x.UserId == APIConnector.UserProfile.instance.userId);

            if (isleader && localClan.clantype == Clan.ClanAccessTypeEnum.Private) {
                Tabs[5].gameObject.SetActive(true);
                // The notification icon shows when requests are pending. When joinRequests is null
                // the icon is left as it was.
                if (localClan.joinRequests != null) {
                    RequestsTabNotificationIcon.SetActive(localClan.joinRequests.Count > 0);
                }
            } else {
                Tabs[5].gameObject.SetActive(false);
            }


        }
        else
        {
            Tabs[0].gameObject.SetActive(true);
            Tabs[1].gameObject.SetActive(true);
            Tabs[2].gameObject.SetActive(true);
            Tabs[3].gameObject.SetActive(false);
            Tabs[4].gameObject.SetActive(false);
            Tabs[5].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds one ticket image per slot. Example: with a maximum of 5 and 3 tickets, slots 0 to 2
    /// are white and slots 3 and 4 are gray.
    /// </summary>
    void SetTicketBar() {

	    for (int i = 0; i < TicketsContainer.childCount; i++) {
		    Destroy(TicketsContainer.GetChild(i).gameObject);
	    }
	    for (int i = 0; i < APIConnector.Catalog.instance.maxclanTicket; i++) {
		    var ticket = Instantiate(TicketPrefab, TicketsContainer, false);
		    ticket.color = i +1 <= APIConnector.UserProfile.instance.tickets ? Color.white : Color.gray;
		    Tickets.Add(ticket);
	    }

	    // The next ticket is due clanGenTicket minutes after last_ticket. If that time has passed,
	    // a claim is sent and the bar is rebuilt whatever the result (a refused claim counts the
	    // next ticket from now). Otherwise a countdown starts.
	    if (APIConnector.UserProfile.instance.tickets < APIConnector.Catalog.instance.maxclanTicket) {
		    var NextTicketDateTime = APIConnector.UserProfile.instance.last_ticket.AddMinutes(
			    APIConnector.Catalog.instance.clanTicketGenInMinutes
			    
		    );
		    if (( NextTicketDateTime - EvvodexClient.Utc ).TotalSeconds <= 0) {
			    ClanManager.Instance.ClaimTicket((exception, claimed) => {
				    if (exception == null & claimed) {
					    Debug.Log("successfully claimed tickets");
					    APIConnector.UserProfile.instance.tickets++;
					    SetTicketBar();
				    } else {
					    Debug.Log("Error claiming tickets" + exception?.Message);
					    APIConnector.UserProfile.instance.last_ticket = EvvodexClient.Utc;
					    SetTicketBar();
				    }
			    });
		    } else {
			    if (ticketTimerCoroutine != null)
				    StopCoroutine(ticketTimerCoroutine);
			    ticketTimerCoroutine = StartCoroutine(clanGameTitleTimerEnumerator(NextTicketDateTime));
		    }
		    
	    }
	    else {
		    // With every slot full there is no countdown, and the title shows just the game name.
		    ClanGameTitleAndTimer.text = Localize.Get("Clan Game");
	    }
    }

    /// <summary>
    /// Refreshes the title every frame with the time left, formatted by the localized pattern.
    /// Example: due at 10:05:00 with the clock at 10:00:30 shows 00:04:30. When the time is
    /// reached, SetTicketBar rebuilds the bar and claims the ticket.
    /// </summary>
    IEnumerator clanGameTitleTimerEnumerator(DateTime nextTicketTime) {
		
	    while (EvvodexClient.Utc < nextTicketTime) {
		    ClanGameTitleAndTimer.text = Localize.Get("Clan Game - Next Ticket {0}", (nextTicketTime - EvvodexClient.Utc).ToString(Localize.Get("hh\\:mm\\:ss")));
            yield return new WaitForEndOfFrame();
		    
	    }
	    SetTicketBar();
	    
    }

    private void InitMyClanPage() {
        ClanName.text = APIConnector.UserProfile.instance.clan.name;
        MemberCount.text = APIConnector.UserProfile.instance.clan.membersVm.Count.ToString() + "/" + APIConnector.UserProfile.instance.clan.MaxClanSize.ToString();
        MyClanBadge.SetStyle(APIConnector.UserProfile.instance.clan.badge_items);
        MyClanDescription.text = APIConnector.UserProfile.instance.clan.description;
        // The group's trophy total is the sum of every member's WeeklyWins.
        MyClanTrophyCount.text = APIConnector.UserProfile.instance.clan.membersVm.Sum((x => x.WeeklyWins)).ToString();
        MyClanPrivateClanIcon.gameObject.SetActive( APIConnector.UserProfile.instance.clan.clantype == Clan.ClanAccessTypeEnum.Private);
        // This dictionary is still empty while the rows are built, so the online check in the loop
        // never enables a badge. Online state arrives later through RefreshOnlineUsers in the
        // callback below.
        var onlineUsers = new Dictionary<String, Boolean>();

        Tickets = new List<Image>();
        SetTicketBar();
        
        bool isLeaderOrCoLeader = APIConnector.UserProfile.instance.clan.membersVm
            .FindAll(x => x.UserRole == Clan.ClanRoleEnum.CoLeadere || x.UserRole == Clan.ClanRoleEnum.Leader)
            .Exists(
                x => x.UserId == APIConnector.UserProfile.instance.userId);
        
        bool isUserCoLeader = APIConnector.UserProfile.instance.clan.membersVm.Exists(x =>
            x.UserId == APIConnector.UserProfile.instance.userId && x.UserRole == Clan.ClanRoleEnum.CoLeadere);
        
        if (isLeaderOrCoLeader) {
            MyClanEditButtonLabel.text = Localize.Get("Edit");
            MyClanEditButton.onClick.RemoveAllListeners();
            MyClanEditButton.onClick.AddListener(OpenClanEdit);
        } else {
            MyClanEditButtonLabel.text = Localize.Get("Leave Clan");
            MyClanEditButton.onClick.RemoveAllListeners();
            MyClanEditButton.onClick.AddListener(LeaveClan);
        }

        for (int i = 0; i < MemberListContent.transform.childCount; i++)
        {
            Destroy(MemberListContent.transform.GetChild(i).gameObject);
        }


        // The original list is kept so the profile can be given it back after the rows are built
        // in sorted order.
        var members = APIConnector.UserProfile.instance.clan.membersVm;
        var membersItem = new Dictionary<string, MemberListItem>();
        // Sorting ascending and then reversing gives descending WeeklyWins. Example: wins [3, 9,
        // 5] produce rows 9, 5, 3. Members with equal wins end up in reverse of their sorted
        // order.
        APIConnector.UserProfile.instance.clan.membersVm = APIConnector.UserProfile.instance.clan.membersVm
            .OrderBy(x => x.WeeklyWins).ToList();
        APIConnector.UserProfile.instance.clan.membersVm.Reverse();
        for (int i = 0; i < APIConnector.UserProfile.instance.clan.membersVm.Count; i++)
        {
            var member = APIConnector.UserProfile.instance.clan.membersVm[i];
            var item = Instantiate(MemberListPrefab, MemberListContent.transform, false);
            item.Score.text = member.WeeklyWins.ToString();
            item.Username.text = member.UserProfile.username;
            item.SetBadge(member.UserProfile);
            item.UserId = member.UserId;
            // Every row shares the same userId-to-row dictionary. Add throws if two members have
            // the same UserId.
            item.memberItemList = membersItem;
            membersItem.Add(member.UserId, item);
            if (member.UserId == APIConnector.UserProfile.instance.userId) {
	            item.BackgroundImage.color = new Color(0.796875f, 0.74609375f, 0.74609375f, 0.3f);
            }
            if (onlineUsers != null){
                if (onlineUsers.ContainsKey(member.UserId) && onlineUsers[member.UserId]){
                    item.OnlineBadge.enabled = true;
                }
            }
            
            // Co-leaders get the co-leader icon at 0.8 scale and the leader gets the leader icon
            // at full size. Other members get no icon.
            bool isCoLeader = APIConnector.UserProfile.instance.clan.membersVm.Exists(x =>
                x.UserId == member.UserId && x.UserRole == Clan.ClanRoleEnum.CoLeadere );
            if (isCoLeader || APIConnector.UserProfile.instance.clan.membersVm
                .FindAll(x => x.UserRole == Clan.ClanRoleEnum.Leader)
                .Exists(x => x.UserId == member.UserId)) {

                item.RoleIcon.sprite = isCoLeader ? item.CoLeaderIcon : item.LeaderIcon;
                item.RoleIcon.enabled = true;
                item.RoleIcon.transform.localScale = isCoLeader ? new Vector3(0.8f,0.8f,0.8f) : Vector3.one;
            }
            
            {
		            // Only other members' rows open an action card. The roles used by the card
		            // were captured when the list was built.
		            if (APIConnector.UserProfile.instance.userId != member.UserId) {
			            item.ShowCardButton.onClick.AddListener(() => {
				            ClanPlayerCard.gameObject.SetActive(true);
				            ClanPlayerCard.PromoteButtonLabel.text = isCoLeader
					            ? Localize.Get("Demote")
					            : Localize.Get("Promote");
				            // The promote action toggles the role: a co-leader is set to Member,
				            // and anyone else is set to CoLeadere.
				            ClanPlayerCard.initClanCard(member.UserProfile.GetGamePlayClone(0), () => {
					            Promote(member.UserId, member.UserProfile.username,
						            isCoLeader ? Clan.ClanRoleEnum.Member : Clan.ClanRoleEnum.CoLeadere);
				            }, () => {
					            Kick(member.UserId);
				            }, true);
				            // Viewers who are neither leader nor co-leader get a card with both
				            // action buttons hidden.
				            if (!isLeaderOrCoLeader) {
					            ClanPlayerCard.FireButton.gameObject.SetActive(false);
					            ClanPlayerCard.PromoteButton.gameObject.SetActive(false);
					            return;
				            }

				            ClanPlayerCard.FireButton.gameObject.SetActive(true);
				            ClanPlayerCard.PromoteButton.gameObject.SetActive(false);
				            // The kick button is hidden for the leader, and for co-leaders when
				            // the viewer is also a co-leader.
				            if (member.UserRole == Clan.ClanRoleEnum.Leader || isCoLeader && isUserCoLeader) {
					            ClanPlayerCard.FireButton.gameObject.SetActive(false);
				            }

				            Clan.ClanRoleEnum localUserRole = APIConnector.UserProfile.instance.clan.membersVm
					            .Find(x => x.UserId == APIConnector.UserProfile.instance.userId).UserRole;

				            int CoLeaderCount = APIConnector.UserProfile.instance.clan.membersVm.Count(x =>
					            x.UserRole == Clan.ClanRoleEnum.CoLeadere);

				            if (localUserRole == Clan.ClanRoleEnum.Leader ||
				                localUserRole == Clan.ClanRoleEnum.CoLeadere) {
					            if (member.UserRole != Clan.ClanRoleEnum.Leader) {
						            // Promote is shown when fewer than 3 co-leaders exist, or when
						            // the target is already a co-leader so the button demotes.
						            // Example: with 3 co-leaders, a plain member gets no button
						            // and a co-leader gets Demote.
						            if (CoLeaderCount < 3 || member.UserRole == Clan.ClanRoleEnum.CoLeadere) {
							            ClanPlayerCard.PromoteButton.gameObject.SetActive(true);
						            }
					            }
				            }
				            
				            
			            });
		            }
	            }
        }

        // Online state is applied to rows by user id through the shared dictionary. The count
        // shows online members over the group size.
        ClanManager.Instance.GetOnlineMembers((exception, users) => {
            if (exception != null) {
                MyClanOnlineUsers.text = "";
            }
            onlineUsers = users;
            if(users != null){
	            MyClanOnlineUsers.text = users.Count(x => x.Value).ToString() + "/" + APIConnector.UserProfile.instance.clan.membersVm.Count.ToString();
                var keys = users.Keys.ToList();
                for (int i = 0; i < users.Keys.Count; i++)
                {
	                if (membersItem.ContainsKey( keys[i] )) {
		                membersItem[keys[i]].RefreshOnlineUsers(users[keys[i]]);
	                }
                }
            }
        });
        
        // The profile gets its original member list back, so only the rows follow the sorted
        // order.
        APIConnector.UserProfile.instance.clan.membersVm = members;
    }

    private void InitChatPage()
    {
        // The chat view reloads from the cached chats immediately. The online counter fills in
        // later, when this call returns.
        ClanManager.Instance.GetOnlineMembers((exception, users) => {
            if (exception != null) {
                ChatOnlineUsers.text = "";
                return;
            }
            if (users != null)
	            ChatOnlineUsers.text = Localize.Get("Online Users") + ": " + users.Count(x => x.Value) + "/" + APIConnector.UserProfile.instance.clan.membersVm.Count.ToString();
        });
        
        ChatScroll.ReloadData(APIConnector.UserProfile.instance.clan.chats);
    }

    private void InitRequestsPage()
    {
        RequestsClanName.text = APIConnector.UserProfile.instance.clan.name;
        RequestsBadge.SetStyle(APIConnector.UserProfile.instance.clan.badge_items);
        RequestsOnlineCount.text = APIConnector.UserProfile.instance.clan.membersVm.Count.ToString() + "/" + APIConnector.UserProfile.instance.clan.MaxClanSize.ToString();
        // RequestsClanTrophyCount is given the localized access type, with its alignment and the
        // lock icon following whether the group is private.
        RequestsClanTrophyCount.text = Localize.Get( APIConnector.UserProfile.instance.clan.clantype.ToString());
        RequestsClanTrophyCount.alignment = APIConnector.UserProfile.instance.clan.clantype == Clan.ClanAccessTypeEnum.Private ? TextAnchor.MiddleLeft : TextAnchor.LowerCenter;
        RequestsPrivateLockIcon.SetActive( APIConnector.UserProfile.instance.clan.clantype == Clan.ClanAccessTypeEnum.Private);

        for (int i = 0; i < JoinRequestContent.transform.childCount; i++)
        {
            Destroy(JoinRequestContent.transform.GetChild(i).gameObject);
        }

        // Rows and the id list are cleared together so the duplicate check matches what is on
        // screen.
        createdRequestItems.Clear();
        foreach (var request in APIConnector.UserProfile.instance.clan.joinRequests){

            CreateRequestItem(request);
        }
        
    }

    private void CreateRequestItem(Clan.ClanMemberJoinRequest request) {

        // One row per user id. A repeated push for the same user adds nothing.
        if (createdRequestItems.Contains(request.UserId)) {
            return;
        }
        var item = Instantiate(JoinRequestItemPrefab, JoinRequestContent.transform, false);
        item.Username.text = request.Username;
        item.SetBadge(request.UserProfile);
        createdRequestItems.Add( request.UserId);
        // Re-runs ArrangeTabs so tab visibility and the notification icon are refreshed from the
        // profile's joinRequests.
        ArrangeTabs();
        Action<bool> respond = accept => {
            Menu.Instance.setLoading(true);
            ClanManager.Instance.RespondToJoinRequest(request.UserId, APIConnector.UserProfile.instance.clan.id, accept, (exception, response) => {
                if (response) {
                    OverlayCanvas.instance.showMessage(!accept ? Localize.Get("Request Rejected") : Localize.Get("Request Accepted"));
                    ArrangeTabs();
                    // Unity reports destroyed objects as null, so a row removed by a redraw in the
                    // meantime is skipped. On success the request is dropped from the profile, the
                    // current tab is redrawn through UpdateClan, and the row is destroyed.
                    if (item != null && item.gameObject != null) {
                        APIConnector.UserProfile.instance.clan.joinRequests.RemoveAll(x => x.UserId == request.UserId);
                        UpdateClan(APIConnector.UserProfile.instance.clan);
                        if (createdRequestItems.Contains(request.UserId)) {
                            createdRequestItems.Remove(request.UserId);
                        }

                        Destroy(item.gameObject );

                    }

                } else {
                    Dialog.OpenDefault(exception.Message, null, null);
                }

                Menu.Instance.setLoading(false);
            });
        };
        item.AcceptButton.onClick.AddListener(() => {
            respond.Invoke( true);
        });
        item.DenyButton.onClick.AddListener(() => {
            respond.Invoke(false);
        });
    }

    /// <summary>
    /// The card closes and LockBack is lowered right away, without waiting for the server. The
    /// toast says promoted when the target role is CoLeadere and demoted otherwise.
    /// </summary>
    private void Promote(string userId, string username, Clan.ClanRoleEnum role)
    {
        Menu.Instance.setLoading(true);
        ClanManager.Instance.PromoteUser(userId, role, (exception, response) => {
            if (response){
                OverlayCanvas.instance.showMessage( role == Clan.ClanRoleEnum.CoLeadere ? username + " " + Localize.Get("promoted") : username + " " + Localize.Get("demoted"));
            }
            else{
                Dialog.OpenDefault(exception.Message, null, null);
            }
            Menu.Instance.setLoading(false);
        });
        ClanPlayerCard.gameObject.SetActive(false);
        Menu.Instance.LockBack--;
    }

    /// <summary>
    /// The card closes and LockBack is lowered only when the kick succeeds. On failure the card
    /// stays open behind the error dialog.
    /// </summary>
    private void Kick(string userId)
    {
        Menu.Instance.setLoading(true);
        ClanManager.Instance.KickUser(userId, (exception, result) =>
        {
            if (exception == null)
            {
                Dialog.OpenDefault(Localize.Get("Member was kicked successfully"), null, null);
                ClanPlayerCard.gameObject.SetActive(false);
                Menu.Instance.LockBack--;
            }
            else
            {
                Dialog.OpenDefault(exception.Message, null, null);
            }
            Menu.Instance.setLoading(false);

        });
    }

    private void RequestJoin(long clanId, bool isPublic)
    {
        // A player already in a group is blocked before any request is built.
        if (APIConnector.UserProfile.instance.clan != null)
        {
            Dialog.OpenDefault(Localize.Get("you have to leave your current clan first"), null, null);
            return;
        }

        Clan.ClanMessage message = new Clan.ClanMessage();
        Clan.ClanMemberJoinRequest request = new Clan.ClanMemberJoinRequest
        {
            UserId = APIConnector.UserProfile.instance.userId,
            Username = APIConnector.UserProfile.instance.username,
            RequestTime = DateTime.Now,
            UserProfile = APIConnector.UserProfile.instance
        };

        // The request, including the player's full profile, travels as the message data with type
        // JoinRequest, which is the type that EventHandler decodes into a request row.
        message.Data = JToken.FromObject(request);
        message.MessageType = Clan.ClanMessageTypeEnum.JoinRequest;
        message.CreateTime = DateTime.Now;
        message.ClanId = clanId;
        message.OwnerUserId = APIConnector.UserProfile.instance.userId;

        Menu.Instance.setLoading(true);
        ClanManager.Instance.SendClanMessage(message, (exception, result) =>
        {
            if (!result)
            {
                Dialog.OpenDefault(exception.Message, null, null);
            }
            else
            {
                // Success closes the info popup and lowers the LockBack raised by
                // OpenClanInfoPopup. For a private group the list is refreshed so the group moves
                // under "Active Requests".
                Menu.Instance.LockBack--;
                ClanInfoPopup.gameObject.SetActive(false);
                // For a public group nothing else happens here. An UpdateClan push arriving while
                // the profile has no group is adopted by UpdateClan, which then reloads the
                // screen.
                if (!isPublic) {
                    Dialog.OpenDefault(Localize.Get("Join request sent successfully"), null, null);
                    GetClanList();
                }
            }
            Menu.Instance.setLoading(false);
        });
    }

    private void CancelJoinRequest(long clanId, GameObject requestItem)
    {
        // A revoke carries only the player's user id, as {"UserId": id}, addressed to the group
        // being cancelled.
        Clan.ClanMessage message = new Clan.ClanMessage() {
            MessageType = Clan.ClanMessageTypeEnum.RevokeJoinRequest,
            Data = JToken.FromObject(new Dictionary<string, string> { { "UserId", APIConnector.UserProfile.instance.userId } }),
            CreateTime = DateTime.Now,
            ClanId = clanId,
            OwnerUserId = APIConnector.UserProfile.instance.userId
        };
        Menu.Instance.setLoading(true);
        ClanManager.Instance.SendClanMessage(message, (exception, result) => {
            if (!result) {
                Dialog.OpenDefault(exception.Message, null, null);
                Menu.Instance.setLoading(false);
                return;
            } 
            OverlayCanvas.instance.showMessage(Localize.Get("Join Request Canceled"));
            Destroy(requestItem);
            GetClanList();
            Menu.Instance.setLoading(false);
        });
    }

    /// <summary>
    /// Raises LockBack, which the close button or a successful RequestJoin lowers. The buttons are
    /// reused, so their listeners are cleared before new ones are added.
    /// </summary>
    private void OpenClanInfoPopup(Clan clan)
    {
        Menu.Instance.LockBack++;
        ClanInfoClanDescription.text = clan.description;
        ClanInfoClanMemberCount.text = clan.membersVm.Count.ToString() + "/" + clan.MaxClanSize.ToString();
        ClanInfoClanName.text = clan.name;
        ClanInfoBadge.SetStyle(clan.badge_items);
        ClanInfoTrophyCount.text = clan.membersVm.Sum((x => x.WeeklyWins)).ToString();
        ClanInfoAccessTypeLockIcon.SetActive(clan.clantype == Clan.ClanAccessTypeEnum.Private);
        
        ClanInfoJoinButton.onClick.RemoveAllListeners();
        ClanInfoCloseButton.onClick.RemoveAllListeners();
        
        ClanInfoJoinButton.onClick.AddListener(() =>
        {
            // The flag passed is true for public groups, so RequestJoin shows the "request sent"
            // message only for private ones.
            RequestJoin(clan.id,clan.clantype == Clan.ClanAccessTypeEnum.Public);
        });
        
        ClanInfoCloseButton.onClick.AddListener(() =>
        {
            Menu.Instance.LockBack--;
            ClanInfoPopup.gameObject.SetActive(false);
        });

        for (int i = 0; i < ClanInfoClanMemberListContent.transform.childCount; i++)
        {
            Destroy(ClanInfoClanMemberListContent.transform.GetChild(i).gameObject);
        }

        // Sorts the passed group's own member list by WeeklyWins descending and does not restore
        // it afterwards, unlike InitMyClanPage.
        clan.membersVm = clan.membersVm.OrderBy(x => x.WeeklyWins).ToList();
        clan.membersVm.Reverse();
        for (int i = 0; i < clan.membersVm.Count; i++)
        {
            var member = clan.membersVm[i];
            var item = Instantiate(MemberListPrefab, ClanInfoClanMemberListContent.transform, false);
            item.Score.text = member.WeeklyWins.ToString();
            item.Username.text = member.UserProfile.username;
            item.SetBadge(member.UserProfile);
            item.OnlineBadge.gameObject.SetActive(false);

            bool isCoLeader = clan.membersVm.Exists(x => x.UserId == member.UserId && x.UserRole == Clan.ClanRoleEnum.CoLeadere );
            if (isCoLeader || clan.membersVm
                .FindAll(x => x.UserRole == Clan.ClanRoleEnum.Leader)
                .Exists(x => x.UserId == member.UserId)) {

                item.RoleIcon.sprite = isCoLeader ? item.CoLeaderIcon : item.LeaderIcon;
                item.RoleIcon.enabled = true;
                item.RoleIcon.transform.localScale = isCoLeader ? new Vector3(0.8f,0.8f,0.8f) : Vector3.one;
            }
            
            // Cards opened from this popup are read-only: no promote or kick callbacks are given
            // and both buttons are hidden.
            item.ShowCardButton.onClick.AddListener(() => {
                ClanPlayerCard.gameObject.SetActive(true);
                ClanPlayerCard.initClanCard(member.UserProfile.GetGamePlayClone(0), null, null, false);
                ClanPlayerCard.FireButton.gameObject.SetActive(false);
                ClanPlayerCard.PromoteButton.gameObject.SetActive(false);
            });

            // The three members with the most wins get trophy markers 0, 1 and 2 in that order.
            // The others get none.
            if (i == 0){
                item.SetTrophy(0);
            }
            else if (i == 1){
                item.SetTrophy(1);
            }
            else if (i == 2){
                item.SetTrophy(2);
            }
        }
        ClanInfoPopup.gameObject.SetActive(true);
    }
    
    /// <summary>
    /// Returns true when type, description, gem and shape all match. Other fields such as sigil are
    /// ignored. Both dictionaries must contain the gem and shape keys, or the indexer throws.
    /// </summary>
    bool CompareClans(Clan clan1, Clan clan2)
    {
        if (clan1.clantype != clan2.clantype)
        {
            return false;
        }

        if (clan1.description != clan2.description)
        {
            return false;
        }

        if (clan1.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem] != clan2.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanGem])
        {
            return false;
        }

        if (clan1.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape] != clan2.badge_items[APIConnector.BuyableItem.BuyableItemType.ClanShape])
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Every tab is first reset to sprite 0, height 100, disabled text color and a hidden
    /// container. The chosen tab then gets sprite 1, height 150 and its container. The click sound
    /// plays on every call, including ones made from code.
    /// </summary>
    public void initTab(int tabIndex = 0)
    {
        currentActiveTab = tabIndex;
        AudioManager.PlayClick();
        for (int i = 0; i < Tabs.Length; i++)
        { 
            Tabs[i].sprite = TabSprite[0];
            var rectTransform = Tabs[i].rectTransform;
            var size = rectTransform.sizeDelta;
            rectTransform.sizeDelta = new Vector2(size.x, 100);
            Containers[i].SetActive(false);
            Tabs[i].GetComponentInChildren<ColorSetter>(true).color = ColorPallete.UITextDisable;
            Tabs[i].GetComponentInChildren<ColorSetter>(true).Refresh();
        }

        Tabs[tabIndex].color = Color.white;
        Tabs[tabIndex].sprite = TabSprite[1];
        var selectedRectTransform = Tabs[tabIndex].rectTransform;
        var selectedSize = selectedRectTransform.sizeDelta;
        selectedRectTransform.sizeDelta = new Vector2(selectedSize.x, 150);
        Containers[tabIndex].SetActive(true);
        
        Tabs[tabIndex].GetComponentInChildren<ColorSetter>().color = ColorPallete.UIText;
        Tabs[tabIndex].GetComponentInChildren<ColorSetter>().Refresh();
        
        switch (tabIndex)
        {
            case 0:{
                GetClanList();
                break;
            }

            case 1:{
                // The create page starts with gem -1 (no gem) and the current access type. The
                // price shown on the button comes from the catalog.
                ClanAccessTypeLabel.SetterText = Localize.Get(m_ClanAccessType.ToString());
                ClanCreateBadge.SetStyle(new Dictionary<APIConnector.BuyableItem.BuyableItemType, int>{
                    { APIConnector.BuyableItem.BuyableItemType.ClanSigil, 0 },
                    { APIConnector.BuyableItem.BuyableItemType.ClanGem, -1 },
                    { APIConnector.BuyableItem.BuyableItemType.ClanShape, 0 }
                });
                ClanCreateConfirmButtonText.text = Localize.Get("Create with {0} coins", APIConnector.Catalog.instance.clanCreateCoins);
                break;
            }
            
            case 2:{
                for (int i = 0; i < ClanSearchContent.transform.childCount; i++)
                {
                    Destroy(ClanSearchContent.transform.GetChild(i).gameObject);
                }
                ClanFindInput.text = "";
                break;
            }

            
            case 3:{
                // The rows are cleared here and again inside InitMyClanPage. Destroy is deferred,
                // so the second pass sees the same children.
                for (int i = 0; i < MemberListContent.transform.childCount; i++)
                {
                    if (MemberListContent.transform.GetChild(i) != null)
                    {
                        Destroy(MemberListContent.transform.GetChild(i).gameObject);
                    }
                }
                InitMyClanPage();
                break;
            }
            
            case 4:{
                InitChatPage();
                break;
            }
            
            case 5:{
                InitRequestsPage();
                break;
            }
        }
    }
    
    /// <summary>
    /// Removes EventHandler when the object is destroyed. Until then pushes keep arriving even
    /// while the screen is inactive. The EvvodexClient null check covers the case where it is gone
    /// during shutdown.
    /// </summary>
    void OnDestroy()
    {
	    if (EvvodexClient.Instance != null) {
		    if (EvvodexClient.Instance.EventPush != null && EvvodexClient.Instance.EventPush.OnEventReceived != null) {
			    var invocationList = EvvodexClient.Instance.EventPush.OnEventReceived.GetInvocationList();
			    if (invocationList.Any(x => x.Method.Name == "EventHandler")) {
				    EvvodexClient.Instance.EventPush.OnEventReceived -= EventHandler;
			    }
		    }
	    }
    }
    void OnApplicationPause(bool isPaused)
    {
	    // On resume the whole screen reloads through OnEnable, so the group, the ticket bar and
	    // the tabs reflect server state again.
	    if (!isPaused) {
		    OnEnable();
            }

        
    }
}
