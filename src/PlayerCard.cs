/*
 * Profile card for another player, opened by init or, for clan members, by initClanCard. It shows
 * the player's name and piece style and offers adding as a friend, muting chat and reporting, with
 * button states read from UserProfile.instance. init raises Menu.Instance.LockBack and close
 * lowers it, so each opening needs a matching close.
 */
using APIConnector;
using System;
using UnityEngine;
using UnityEngine.UI;
using EvvodexUnity.Models;

public class PlayerCard : MonoBehaviour
{
    public PieceStyler piece;

    public Text displayName;

    public Image addToFriends;

    public PersianText addToFriendsText;

    public Image chatIcon;

    public Image chatOn;

    public Image chatOff;

    public PersianText ChatToggleButtonText;

    public PersianText ClanName;

    public Button PromoteButton;

    public Button AddToFriendButton;

    public PersianText PromoteButtonLabel;

    public Button FireButton;

    public GameObject ReportButton;

    [HideInInspector]
    public bool chatEnalbed;

    private bool pendingFriend;

    private GamePlayUserProfile currentProfile;

    private bool isClanCard;

    public void init(GamePlayUserProfile profile, bool isReportable)
    {
        displayName.text = profile.displayName ?? "";
        piece.setStyle(profile);
        currentProfile = profile;
        updateChatIcon();
        updateAddAsFriend();
        pendingFriend = false;
        updateReportButton(isReportable);
        if (Menu.Instance != null)
        {
            Menu.Instance.LockBack++;
        }
    }

    /// <summary>
    /// isClanCard is set before init, so the chat icon is left alone and report lookups use clan
    /// scope. Listeners are cleared first so that reusing the card does not stack callbacks.
    /// </summary>
    public void initClanCard(GamePlayUserProfile profile, Action promoteAction, Action fireAction, bool isReportable)
    {
        isClanCard = true;
        FireButton.onClick.RemoveAllListeners();
        PromoteButton.onClick.RemoveAllListeners();
        FireButton.onClick.AddListener(delegate
        {
            fireAction?.Invoke();
        });
        PromoteButton.onClick.AddListener(delegate
        {
            promoteAction?.Invoke();
        });
        ReportButton.gameObject.SetActive(isReportable);
        init(profile, isReportable);
    }

    /// <summary>
    /// Runs only when no request is pending, the friend limit is not reached and the user is not
    /// already a friend. pendingFriend stays true after success, so the button remains disabled;
    /// only a failure clears it and shows the error.
    /// </summary>
    public void addAsFriend()
    {
        if (!pendingFriend && UserProfile.instance.friends.Count < ApiConnector.FriendsLimit && UserProfile.instance.IsFriendsWith(currentProfile.userId) == false)
        {
            pendingFriend = true;
            ApiConnector.Instance.AddFriend(currentProfile, delegate (EvvodexUnity.Models.ApiException err, bool success)
            {
                if (!success)
                {
                    pendingFriend = false;
                    Dialog.OpenDefault(err.Message);
                }
                else
                {
                    Dialog.OpenDefault(currentProfile.username + " " + Localize.Get("added as friend"));
                }
                updateAddAsFriend();
            });
            updateAddAsFriend();
        }
    }

    /// <summary>
    /// Gray and disabled while pending or already friends, red and disabled at the limit, otherwise
    /// enabled.
    /// </summary>
    private void updateAddAsFriend()
    {
        if (pendingFriend || UserProfile.instance.IsFriendsWith(currentProfile.userId))
        {
            addToFriends.color = Color.gray;
            AddToFriendButton.interactable = false;
        }
        else if (UserProfile.instance.friends.Count >= ApiConnector.FriendsLimit)
        {
            addToFriends.color = Color.red;
            AddToFriendButton.interactable = false;
        }
        else
        {
            addToFriends.color = Color.white;
            AddToFriendButton.interactable = true;
            addToFriendsText.text = Localize.Get("Add to friend list");
        }
    }

    /// <summary>
    /// Unmuting removes the id from mutedUsers directly, while muting goes through MuteUser.
    /// </summary>
    public void toggleChat()
    {
        if (UserProfile.instance.IsUserMuted(currentProfile.userId))
        {
            UserProfile.instance.mutedUsers.Remove(currentProfile.userId);
        }
        else
        {
            UserProfile.instance.MuteUser(currentProfile.userId);
        }
        updateChatIcon();
    }

    private void updateChatIcon()
    {
        if (isClanCard)
        {
            return;
        }
        // The icon shows the action available: an unmuted user gets the chatOff sprite and a Mute
        // label.
        if (!UserProfile.instance.IsUserMuted(currentProfile.userId))
        {
            chatIcon.sprite = chatOff.sprite;
            ChatToggleButtonText.text = Localize.Get("Mute chat");
        }
        else
        {
            chatIcon.sprite = chatOn.sprite;
            ChatToggleButtonText.text = Localize.Get("Unmute chat");
        }
    }

    private void updateReportButton(bool isReportable)
    {
        // Hidden when reporting is not allowed or when this user is already recorded as reported
        // in this scope.
        ReportButton.SetActive(isReportable && !UserProfile.instance.IsUserReported(currentProfile.userId, isClanCard));
    }

    /// <summary>
    /// Asks for confirmation, then sends a report that carries the clan id for clan cards or the
    /// current room id otherwise.
    /// </summary>
    public void Report()
    {
        Action onYes = async delegate
        {
            await ApiConnector.Instance.ReportPlayer(UserProfile.instance.userId, currentProfile.userId,
                isClanCard ? UserProfile.instance.clan_id : GameController.sceneSetup?.networkMatch?.roomId, DateTime.Now, (EvvodexUnity.Models.ApiException exception, bool result) =>
                {
                    // On success the user is muted if needed and recorded locally as reported,
                    // which later hides the report button.
                    if (result)
                    {
                        OverlayCanvas.instance.showMessage(Localize.Get("Report submitted"), false);
                        if (!UserProfile.instance.IsUserMuted(currentProfile.userId))
                        {
                            UserProfile.instance.MuteUser(currentProfile.userId);
                        }
                        UserProfile.instance.ReportUser(currentProfile.userId, DateTime.Now, isClanCard);
                    }
                    else
                    {
                        Dialog.OpenDefault(exception.Message);
                    }
                });

            // Runs after the awaited ReportPlayer call returns: refreshes the report button and
            // chat icon and saves the profile.
            updateReportButton(isReportable: true);
            updateChatIcon();
            UserProfile.instance.Save();
        };
        Dialog.OpenDefaultYesNo(Localize.Get("Do you really want to report this user ?"), onYes);
    }

    public void close()
    {
        if (Menu.Instance != null)
        {
            Menu.Instance.LockBack--;
        }
        gameObject.SetActive(false);
    }
}
