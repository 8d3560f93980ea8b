/*
 * Shows one member row's online state, badge and trophy, and removes itself from the shared
 * memberItemList by UserId when destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MemberListItem : MonoBehaviour
{

    public PersianText Username;
    public PersianText Score;

    [SerializeField]
    private PieceStyler Badge;
    [SerializeField]
    private Image TrophyImage;

    public Sprite[] Trophies;

    public Button ShowCardButton;

    public Image BackgroundImage;
    public Image OnlineBadge;
    public Image RoleIcon;
    public Sprite LeaderIcon;
    public Sprite CoLeaderIcon;


    [HideInInspector]
    public string UserId;

    public Dictionary<string, MemberListItem> memberItemList;

    public void RefreshOnlineUsers(bool isOnline)
    {

        OnlineBadge.gameObject.SetActive(true);
        OnlineBadge.color = (isOnline ? Color.green : Color.gray);
    }

    public void SetBadge(APIConnector.UserProfile profile)
    {
        Badge.setStyle(profile.GetGamePlayClone(0));
    }

    public void SetTrophy(int level)
    {
        // level indexes Trophies directly and must be within the array's bounds.
        TrophyImage.sprite = Trophies[level];
        TrophyImage.enabled = true;
    }


    void OnDestroy()
    {
        // Only the entry keyed by this row's UserId is removed, so the dictionary no longer holds
        // the destroyed row.
        if (memberItemList != null && memberItemList.ContainsKey(UserId))
            memberItemList.Remove(UserId);
    }
}
