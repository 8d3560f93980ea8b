/*
 * Shows a friend's piece and name in a dialog and can remove that friend, destroying both the list
 * entry and the dialog on success. The back action stays locked for the dialog's lifetime, because
 * Start increments Menu.Instance.LockBack and OnDestroy decrements it.
 */
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class InfoDialog : MonoBehaviour
{
    public PieceStyler infoDialogPiece;
    public Text infoDialogUsername;
    public Text infoDialogMenchId;
    public PersianText infoDialogWins;
    public PersianText infoDialogLoses;

    private UserItem currentUser;

    void Start()
    {
        Menu.Instance.LockBack++;
    }

    /// <summary>
    /// Must run before RemoveFromFriendList, which reads the stored currentUser.
    /// </summary>
    public void SetInfoDialog(UserItem user)
    {
        currentUser = user;
        infoDialogPiece.setStyle(GamePlayUserProfile.CreateFromProfile(user.info, 0, false, true));
        infoDialogUsername.text = user.info.displayName;
    }

    public void RemoveFromFriendList()
    {
        Menu.Instance.setLoading(true);
        APIConnector.ApiConnector.Instance.RemoveFriend(currentUser.info.userId, (EvvodexUnity.Models.ApiException error, bool success) =>
        {
            Menu.Instance.setLoading(false);

            // On failure the error text is shown, or an empty message when error is null.
            if (success)
            {
                Destroy(currentUser.gameObject);
                Destroy(gameObject);
               
            }
            else
                Dialog.OpenDefault(error?.ToString() ?? "", null, null);
        });
    }

    public void Close()
    {
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        Menu.Instance.LockBack--;
    }
}
