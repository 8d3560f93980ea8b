/*
 * Displays a match invitation and rewrites its remaining time as mm:ss every frame, so inv must be
 * set before the first Update.
 */
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class Invitation : MonoBehaviour
{
    [HideInInspector]
    public MatchInvitation inv;
    public Button acceptButton;
    public Button rejectButton;
    public Text topTitleText;
    public Text remainingTimeText;
    public GameObject otherPlayersContainer;
    public Text[] otherPlayersText;

    void Update()
    {
        remainingTimeText.text = (inv.expirationTime - ApiConnector.CurrentUtc).ToFormattedString("mm:ss");
    }
}
