using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A page of online play: as the friends page it lists the friends to invite, with their seats,
/// and the received invitations; as the match page it holds the event games menu
/// </summary>
public class PlayOnline : MonoBehaviour
{
    public NotificationIcon notif;

    [Header("Friends")]
    public UserItem friendPrefab;
    public Transform container;
    public GameObject searchBox;
    public Text selectionHint;

    [HideInInspector] public List<UserItem> allFriends = new List<UserItem>();
    [HideInInspector] public List<UserItem> selectedUserItems = new List<UserItem>();
    [HideInInspector] public bool[] invitedSeats = new bool[3];

    [Header("Invitations")]
    public Invitation invitationPrefab;
    public Transform invitationContainer;

    [Header("Events")]
    public GameObject eventMenu;

    public void toggleSearchBox(bool state)
    {
        searchBox.SetActive(state);
    }

    public void updateSelectionHint()
    {
        selectionHint.text = Localize.Get("{0} of 3 seats invited", selectedUserItems.Count);
    }

    public void ToggleEventMenu()
    {
        eventMenu.SetActive(!eventMenu.activeSelf);
    }

    /// <summary>
    /// Shows a card for each invitation the menu holds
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
            card.gameObject.SetActive(true);
        }
    }
}
