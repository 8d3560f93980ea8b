/*
 * Sets up four board slots. Each slot has a mode that clicks cycle through 0 (empty, hidden,
 * half-transparent back), 1 and 2 (both shown), plus a shape, sigil and gem style. The style goes
 * to the slot's PieceStyler along with whether the mode is 2. For Offline and Friendly setups,
 * OnEnable resets every slot, names it and puts the user's profile into slot 0; Online setups only
 * clear the modes.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameBoardStyler : MonoBehaviour {

	public PieceStyler[] pieces = new PieceStyler[4];
	public InputField[] usernameFields = new InputField[4];
	public StylingType stylingType = StylingType.Offline;

	[HideInInspector]
	public int[] pieceModes = new int[4];
	[HideInInspector]
	public PieceStyle[] styles = new PieceStyle[4];

	public enum StylingType { Offline, Online, Friendly };

	public struct PieceStyle {
		public int shape;
		public int sigil;
		public int gem;
	}
	void OnEnable() {
		pieceModes = new int[4];
		if (stylingType == StylingType.Online) return;
		for(int i = 0; i < usernameFields.Length; i++) {
			styles[i].shape = 0;
			styles[i].sigil = 0;
			styles[i].gem = 0;
			usernameFields[i].text = "Player" + (i + 1);
			// Friendly setups leave every name blank instead of using "Player1" to "Player4".
			if (stylingType == StylingType.Friendly) usernameFields[i].text = "";

			pieceModes[i] = 0;
			pieces[i].setStyle(i, styles[i].shape, styles[i].sigil, styles[i].gem, false);
			SetPieceState(i, pieceModes[i]);
		}
		// Slot 0 starts in mode 1 and, when a profile is loaded, takes its name and style.
		pieceModes[0] = 1;
		SetPieceState(0, pieceModes[0]);
		if (APIConnector.UserProfile.instance != null) {
			usernameFields[0].text = APIConnector.UserProfile.instance.displayName;
			styles[0].shape = APIConnector.UserProfile.instance.shape;
			styles[0].sigil = APIConnector.UserProfile.instance.sigil;
			styles[0].gem = APIConnector.UserProfile.instance.gem;
		}
		applyStyles();

	}

	void applyStyles() {
		for (int i = 0; i < pieces.Length; i++) {
			pieces[i].setStyle(i, styles[i].shape, styles[i].sigil, styles[i].gem, pieceModes[i] == 2);
		}
	}

	public void SetStyle(int index, PieceStyle style, string username) {
		styles[index] = style;
		usernameFields[index].text = username;
	}

	public void SetPieceState(int index, int state, bool initStyle = true) {
		pieceModes[index] = state;
		// Names are editable only for non-empty slots, and never in Friendly setups.
		usernameFields[index].interactable = pieceModes[index] != 0 && stylingType != StylingType.Friendly;
		if (pieceModes[index] == 0) {
			styles[index].shape = 0;
			styles[index].sigil = 0;
			styles[index].gem = 0;
			if (stylingType == StylingType.Friendly) usernameFields[index].text = "";
			pieces[index].setBackAlpha(0.5f);
			pieces[index].setHidden(true);
		}
		else {
			pieces[index].setBackAlpha(1f);
			pieces[index].setHidden(false);
			// Passing initStyle false keeps whatever style is already stored for the slot.
			if (initStyle) {
				styles[index].sigil = 0;
				styles[index].shape = 0;
				styles[index].gem = 0;
				if (index == 0 && APIConnector.UserProfile.instance != null) {
					styles[index].shape = APIConnector.UserProfile.instance.shape;
					styles[index].sigil = APIConnector.UserProfile.instance.sigil;
					styles[index].gem = APIConnector.UserProfile.instance.gem;
				}
			}
		}
		pieces[index].setStyle(index, styles[index].shape, styles[index].sigil, styles[index].gem, pieceModes[index] == 2);
	}

	void changePieceState(int index) {
		// Cycles 0 → 1 → 2 → 0, so a third click empties the slot.
		SetPieceState(index, (pieceModes[index] + 1) % 3);
	}

	public void PieceClicked(PieceStyler piece) {
		int index = getIndex(piece);
		changePieceState(index);
	}
	int getIndex(PieceStyler piece) {
		for (int i = 0; i < pieces.Length; i++) {
			if (pieces[i] == piece) {
				return i;
			}
		}
		// -1 means the piece is not in the array.
		return -1;
	}
}
