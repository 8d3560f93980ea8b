/*
 * UI row for one user in the online-play friend list. It adds and removes friends through
 * ApiConnector and toggles the user in and out of the invite selection held by the shared
 * PlayOnline script: selectedUserItems holds up to three rows, invitedSeats marks which of three
 * seat indices are taken, and selectionIndex is the seat this row occupies. changeColor lets a row
 * take another seat, swapping with whichever selected row held it. Selection changes animate the
 * piece, colour picker and name, and edit mode turns the row's tap into an unfriend prompt.
 */
using System.Collections.Generic;
using APIConnector;
using EvvodexUnity.Models;
using UnityEngine;
using UnityEngine.UI;

public class UserItem : MonoBehaviour
{
    public GameObject infoDialogPrefab;
    public Image bg;
    public Text displayName;
    public PieceStyler piece;
    /// <summary>
    /// Index 0 is the piece's spot when unselected, index 1 when selected.
    /// </summary>
    public Transform[] piecePositions;
    public Button[] colors;
    public bool isSelected;
    public ColorSelect[] colorSelects;
    public Transform colorcontainer;
    public GrayoutEffect onlineIndicator;
        
    [HideInInspector]
    public int selectionIndex;

    public Text rightSideText;
    private bool isInEditMode;

    [HideInInspector]
    public BasicUserProfile info;
    public GameObject addButton;
    public GameObject tick;
    public PlayOnline playOnlineScript;

    /// <summary>
    /// Shows the loading overlay during the request; on success, if the row belongs to a PlayOnline
    /// list, closes the search box and appends a new friend row for the same profile.
    /// </summary>
    public void add()
    {
        Menu.Instance.setLoading(true);
        ApiConnector.Instance.AddFriend(info, (error, success) =>
        {
            Menu.Instance.setLoading(false);
            if (success)
            {
                if (playOnlineScript != null)
                {
                    playOnlineScript.toggleSearchBox(false);
                    var o = Instantiate(playOnlineScript.friendPrefab, playOnlineScript.container, false);
                    var userItem = o.GetComponent<UserItem>();
                    userItem.displayName.text = info.displayName ?? "";
                    userItem.info = info;
                    userItem.playOnlineScript = playOnlineScript;
                    // The new row's piece is styled from the profile and then given the gray
                    // background used for unselected rows.
                    userItem.piece.setStyle(GamePlayUserProfile.CreateFromProfile(info, 0));
                    userItem.piece.bg.color = Color.gray;
                    playOnlineScript.allFriends.Add(userItem);
                }
            }
            else
            {
                // A null error shows an empty message.
                Dialog.OpenDefault(error?.ToString() ?? "");
            }
        });
    }

    /// <summary>
    /// Each time an unselected row becomes active it is reset to the collapsed look: gray
    /// background, yellow sigil, colour picker squashed to zero height. Rows without a piece are
    /// left untouched.
    /// </summary>
    private void OnEnable()
    {
        if (!isSelected && piece != null)
        {
            bg.color = Color.gray;
            piece.sigil.color = ColorSetter.GetColor(ColorPallete.frameYellow);
            colorcontainer.localScale = new Vector3(1, 0, 1);
        }
    }
    
    Coroutine animating;
    /// <summary>
    /// Any running selection animation is stopped first so two coroutines never drive the same
    /// transforms. Deselecting moves the piece to piecePositions[0], collapses the colour picker
    /// and shows the name; selecting does the reverse. Each step lerps from the current value, and
    /// the second callback sets the exact end values.
    /// </summary>
    public void setSelectionState(bool status)
    {
        if (animating != null)
        {
            StopCoroutine(animating);
        }

        if (!status)
        {
            bg.color = Color.gray;
            piece.bg.color = Color.gray;
            animating = StartCoroutine(Utils.DoOverTime(2, t =>
            {
                piece.transform.position = Vector3.Lerp(piece.transform.position, piecePositions[0].position, t);
                colorcontainer.localScale = Vector3.Lerp(colorcontainer.localScale, new Vector3(1, 0, 1), t);
                displayName.transform.localScale = Vector3.Lerp(displayName.transform.localScale, new Vector3(1, 1, 1), t);
            }, () =>
            {
                piece.transform.position = piecePositions[0].position;
                colorcontainer.localScale = new Vector3(1, 0, 1);
                displayName.transform.localScale = new Vector3(1, 1, 1);
            }));
        }
        else
        {
            bg.color = Color.white;
            piece.setStyle(GamePlayUserProfile.CreateFromProfile(info, 0));
            animating = StartCoroutine(Utils.DoOverTime(2, t =>
            {
                piece.transform.position = Vector3.Lerp(piece.transform.position, piecePositions[1].position, t);
                colorcontainer.localScale = Vector3.Lerp(colorcontainer.localScale, new Vector3(1, 1, 1), t);
                displayName.transform.localScale = Vector3.Lerp(displayName.transform.localScale, new Vector3(1, 0, 1), t);
            }, () =>
            {
                piece.transform.position = piecePositions[1].position;
                colorcontainer.localScale = new Vector3(1, 1, 1);
                displayName.transform.localScale = new Vector3(1, 0, 1);
            }));
        }

        // The flag changes at once, before the animation ends.
        isSelected = status;
    }

    /// <summary>
    /// In edit mode a tap asks to unfriend instead. Otherwise it toggles selection: deselecting
    /// frees the seat, selecting is refused once three rows are chosen and otherwise takes a free
    /// seat and applies its colour. The selection hint is refreshed after either change.
    /// </summary>
    public void selectForGame()
    {
        if (isInEditMode)
        {
            removeFriend();
            return;
        }

        if (isSelected)
        {
            playOnlineScript.selectedUserItems.Remove(this);
            playOnlineScript.invitedSeats[selectionIndex] = false;
            setSelectionState(false);
        }
        else
        {
            if (playOnlineScript.selectedUserItems.Count >= 3)
            {
                Dialog.OpenDefault(Localize.Get("No room left"));
                return;
            }

            playOnlineScript.selectedUserItems.Add(this);
            // Takes the lowest free seat; e.g. with seats [true, false, true] the row gets index
            // 1.
            for(int i = 0; i < 3; ++i)
            {
                if(!playOnlineScript.invitedSeats[i])
                {
                    playOnlineScript.invitedSeats[i] = true;
                    selectionIndex = i;
                    break;
                }
            }
            setSelectionState(true);
            // Here colorIndex equals the row's own seat, so this only lights the glow, colours the
            // piece and re-sorts the list.
            changeColor(selectionIndex);
        }

        playOnlineScript.updateSelectionHint();
    }

    /// <summary>
    /// Moves this row to seat colorIndex, lighting that picker's glow and colouring the piece. A
    /// user call (correction false) frees the old seat and sends any selected row already on
    /// colorIndex to this row's old seat with correction true, which does not recurse further.
    /// Example: A on seat 0 picks 2, held by B; B moves to 0 and A takes 2.
    /// </summary>
    public void changeColor(int colorIndex, bool correction = false)
    {
        foreach(var colorselect in colorSelects)
        {
            if(colorselect.colorIndex != colorIndex)
            {
                colorselect.glow.gameObject.SetActive(false);
            }
            else
            {
                colorselect.glow.gameObject.SetActive(true);
                piece.bg.color = colorselect.color.color;
                if(correction == false)
                {
                    playOnlineScript.invitedSeats[selectionIndex] = false;
                    foreach(var o in playOnlineScript.selectedUserItems)
                    {
                        if(o.selectionIndex == colorIndex)
                        {
                            o.changeColor(selectionIndex, true);
                        }
                    }
                }
                selectionIndex = colorIndex;
                playOnlineScript.invitedSeats[selectionIndex] = true;

                if (!correction)
                {
                    // Keeps selectedUserItems ordered by seat index after a swap.
                    playOnlineScript.selectedUserItems.Sort((x, y) => x.selectionIndex.CompareTo(y.selectionIndex));
                }
            }
        }
    }
    /// <summary>
    /// Spawns the info dialog under the menu root and passes it this row.
    /// </summary>
    public void openInfoDialog()
    {
        Instantiate(infoDialogPrefab, Menu.Instance.transform, false).GetComponent<InfoDialog>().SetInfoDialog(this);
    }

    /// <summary>
    /// Edit mode relabels the row action as a red Remove and drops the row from the selection
    /// first, freeing its seat and refreshing the hint; leaving edit mode restores a white Invite.
    /// </summary>
    public void switchToEditMode(bool editMode)
    {
        isInEditMode = editMode;
        if (editMode)
        {
            rightSideText.color = Color.red;
            rightSideText.text = Localize.Get("Remove");
            
            if (isSelected)
            {
                playOnlineScript.selectedUserItems.Remove(this);
                playOnlineScript.invitedSeats[selectionIndex] = false;
                setSelectionState(false);
                playOnlineScript.updateSelectionHint();
            }
        }
        else
        {
            rightSideText.color = Color.white;
            rightSideText.text = Localize.Get("Invite");
        }
    }

    /// <summary>
    /// Asks for confirmation, then calls RemoveFriend behind the loading overlay and deactivates
    /// the row when the server reports success.
    /// </summary>
    public void removeFriend()
    {
        Dialog.OpenDefaultYesNo(Localize.Get("Are you sure you want to unfriend?"), () =>
        {
            Menu.Instance.setLoading(true);
            ApiConnector.Instance.RemoveFriend(info.userId, (err, sucess) =>
            {
                Menu.Instance.setLoading(false);
                if (sucess)
                {
                    gameObject.SetActive(false);
                }
                
                // The error is shown independently of the success flag.
                if (err != null)
                    Dialog.OpenDefault(err?.ToString() ?? "");
            });
        }, null);
    }
}
