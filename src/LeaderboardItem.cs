/*
 * Holds Inspector-assigned references to one row's UI objects and has no logic of its own, so
 * other scripts must fill and toggle them.
 */
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardItem : MonoBehaviour
{
    public PieceStyler pieace;
    public Text rank;
    public Text displayName;
    public Text score;
    public GameObject highlight;
    public Image rank1;
    public Image rank2;
    public Image rank3;
    public ClanBadge clanBadge;
    public GameObject inside;
    public GameObject separator;
    public Text separatorText;
    public GameObject darkener;
}
