using System.Collections.Generic;
using System.Linq;
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A page of online play: as the friends page it lists the friends to invite, with their seats,
/// sends the invitation and shows the received ones; as the match page it lists the catalog's
/// matches and, in its event menu, the event games, each with its play button
/// </summary>
public class PlayOnline : MonoBehaviour
{
    public NotificationIcon notif;

    [Header("Friends")]
    public UserItem friendPrefab;
    public Transform container;
    public GameObject searchBox;
    public InputField searchInput;
    public Transform searchResults;
    public Text selectionHint;

    [HideInInspector] public List<UserItem> allFriends = new List<UserItem>();
    [HideInInspector] public List<UserItem> selectedUserItems = new List<UserItem>();
    [HideInInspector] public bool[] invitedSeats = new bool[3];

    [Header("Invitations")]
    public Invitation invitationPrefab;
    public Transform invitationContainer;

    [Header("Matches")]
    public ReferenceHelper matchPrefab;
    public Transform matchContainer;

    [Header("Events")]
    public GameObject eventMenu;
    public EventButton eventButtonPrefab;
    public Transform eventContainer;

    void OnEnable()
    {
        if (Menu.Instance == null)
            return;
        if (this == Menu.Instance.MatchMakingPage)
            initMatches();
        else if (this == Menu.Instance.PWF)
        {
            initFriends();
            initInvitations();
        }
    }

    /// <summary>
    /// A row for each friend; touching a row chooses that friend (and a free seat) for the game
    /// </summary>
    public void initFriends()
    {
        selectedUserItems.Clear();
        invitedSeats = new bool[3];
        allFriends.Clear();
        updateSelectionHint();
        ApiConnector.Instance.GetFriends((error, success) =>
        {
            if (!success || this == null)
                return;
            foreach (Transform item in container)
                Destroy(item.gameObject);
            foreach (var friend in UserProfile.instance.friends)
            {
                var userItem = createUserItem(friend, container);
                userItem.GetComponent<Button>()?.onClick.AddListener(userItem.selectForGame);
                userItem.gameObject.SetActive(true);
                allFriends.Add(userItem);
            }
            ApiConnector.Instance.GetFriendsOnlineStatus((error2, online) =>
            {
                if (error2 != null || this == null)
                    return;
                foreach (var userItem in allFriends.Where(x => x != null))
                    userItem.onlineIndicator.GrayOut = !(online.TryGetValue(userItem.info.userId, out var isOnline) && isOnline);
            });
        });
    }

    /// <summary>
    /// A row for each user whose name has the typed text (or whose referral code it is): a friend
    /// is ticked, anyone else can be added while the friends list has room
    /// </summary>
    public void searchUsers()
    {
        Menu.Instance.setLoading(true);
        ApiConnector.Instance.SearchUsers(searchInput.text, 0, 20, (error, users) =>
        {
            Menu.Instance.setLoading(false);
            if (error != null)
            {
                Dialog.OpenDefault(error.Message);
                return;
            }
            foreach (Transform item in searchResults)
                Destroy(item.gameObject);
            var full = UserProfile.instance.friends.Count >= ApiConnector.FriendsLimit;
            foreach (var user in users)
            {
                var userItem = createUserItem(user, searchResults);
                userItem.tick.SetActive(UserProfile.instance.IsFriendsWith(user.userId));
                userItem.addButton.SetActive(!userItem.tick.activeSelf);
                userItem.addButton.GetComponent<Button>().interactable = !full;
                userItem.gameObject.SetActive(true);
            }
        });
    }

    UserItem createUserItem(BasicUserProfile user, Transform parent)
    {
        var userItem = Instantiate(friendPrefab, parent, false);
        userItem.name = user.displayName;
        userItem.displayName.text = user.displayName ?? "";
        userItem.info = user;
        userItem.playOnlineScript = this;
        userItem.piece.setStyle(GamePlayUserProfile.CreateFromProfile(user, 0));
        return userItem;
    }

    public void toggleSearchBox(bool state)
    {
        searchBox.SetActive(state);
    }

    public void updateSelectionHint()
    {
        selectionHint.text = Localize.Get("{0} of 3 seats invited", selectedUserItems.Count);
    }

    /// <summary>
    /// Opens or closes the event games menu; its buttons are made as it opens, so their timers run
    /// </summary>
    public void ToggleEventMenu()
    {
        eventMenu.SetActive(!eventMenu.activeSelf);
        if (eventMenu.activeSelf)
            initEvents();
    }

    /// <summary>
    /// Shows a card for each invitation the menu holds: who invites, who else is invited, the time
    /// left; accepting goes to the game table, rejecting answers the sender and drops the card
    /// </summary>
    public void initInvitations()
    {
        foreach (Transform card in invitationContainer)
            Destroy(card.gameObject);
        foreach (var invitation in Menu.Instance.invitations)
        {
            var card = Instantiate(invitationPrefab, invitationContainer, false);
            card.inv = invitation;
            card.topTitleText.text = Localize.Get("{0} invites you to a game", invitation.sender.displayName);
            var others = invitation.participants.Where(x => x.userId != invitation.sender.userId && !x.isCurrentProfile()).ToList();
            card.otherPlayersContainer.SetActive(others.Count > 0);
            for (int i = 0; i < card.otherPlayersText.Length; i++)
                card.otherPlayersText[i].text = i < others.Count ? others[i].displayName : "";
            card.acceptButton.onClick.AddListener(() => GameController.StartFriendlyGame(invitation));
            card.rejectButton.onClick.AddListener(() => reject(invitation));
            card.gameObject.SetActive(true);
        }
    }

    void reject(MatchInvitation invitation)
    {
        invitation.Reject((error, success) =>
        {
            if (error != null)
                Dialog.OpenDefault(error.Message);
        });
        DradaFen.InvitationManager.InvitationMap.Remove(invitation.invitationId);
        Menu.Instance.invitations.Remove(invitation);
        initInvitations();
        Menu.Instance.updateInvitations();
    }

    /// <summary>
    /// Invites the chosen friends, each to the seat chosen for them (the sender sits at the first),
    /// and goes to the game table to wait for their answers
    /// </summary>
    public void sendInvitation()
    {
        if (selectedUserItems.Count == 0)
        {
            Dialog.OpenDefault(Localize.Get("{0} of 3 seats invited", 0));
            return;
        }

        var users = selectedUserItems.Select(x => GamePlayUserProfile.CreateFromProfile(x.info, x.selectionIndex + 1)).ToList();
        Menu.Instance.setLoading(true);
        ApiConnector.Instance.RequestFriendlyMatch(users, (error, invitation) =>
        {
            Menu.Instance.setLoading(false);
            if (error != null)
                Dialog.OpenDefault(error.Message);
            else if (invitation != null)
                GameController.StartFriendlyGame(invitation);
        });
    }

    /// <summary>
    /// A row for each open match of the catalog, and the event games if their menu is open
    /// </summary>
    public void initMatches()
    {
        foreach (Transform item in matchContainer)
            Destroy(item.gameObject);
        var matches = Catalog.instance.matches.Values
            .Where(x => x.active && x.id >= 0 && x.id < (int)MatchId.friendly).OrderBy(x => x.id);
        foreach (var match in matches)
        {
            var item = Instantiate(matchPrefab, matchContainer, false);
            item.name = match.name;
            item.texts[0].text = Localize.Get(match.name);
            item.texts[1].text = Localize.Get("entry") + " " + match.entry;
            item.texts[2].text = Localize.Get("prize") + " " + match.prize;
            item.buttons[0].onClick.AddListener(() => GameController.StartOnlineGame(match, null));
            item.gameObject.SetActive(true);
        }
        if (eventMenu.activeSelf)
            initEvents();
    }

    /// <summary>
    /// An event button for each event game: its window, entry and prize, and its play button
    /// </summary>
    public void initEvents()
    {
        foreach (Transform item in eventContainer)
            Destroy(item.gameObject);
        foreach (var game in EventGame.Manager.data ?? new List<EventGame>())
        {
            var button = Instantiate(eventButtonPrefab, eventContainer, false);
            button.name = "Event" + game.id;
            button.gameObject.SetActive(true);
            button.TitleText.text = game.description;
            button.Init(game);
            button.PlayButton.onClick.AddListener(() => GameController.StartOnlineGame(game.match, game));
        }
    }
}
