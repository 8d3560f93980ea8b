/*
 * Holds the UI references for one clan search row. SetBadge hands the badge items to its
 * ClanBadge, which copies them and updates its images.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using APIConnector;

public class ClanSearchResultItem : MonoBehaviour
{

    public PersianText Name;
    public PersianText MemberCount;
    public long clanId;
    public Button Button;
    public PersianText ButtonText;
    public PersianText AccessTypeText;
    public GameObject PrivateClanIcon;
    public ClanBadge Badge;

    public void SetBadge(Dictionary<BuyableItem.BuyableItemType, int> badgeItems)
    {
        Badge.SetStyle(badgeItems);
    }
}
