/*
 * Holds the controls of one join request row and styles its piece from the requester's profile.
 */
using UnityEngine;
using UnityEngine.UI;
using APIConnector;

public class JoinRequestItem : MonoBehaviour
{
    public PersianText Username;
    public Button AcceptButton;
    public Button DenyButton;

    [SerializeField]
    private PieceStyler Piece;

    public void SetBadge(APIConnector.UserProfile profile) {
		Piece.setStyle(profile.GetGamePlayClone(0));
    }
}
