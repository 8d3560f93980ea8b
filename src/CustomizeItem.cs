/*
 * A shop tile for one piece decoration (a shape, sigil or gem, in normal or clan form) with a
 * price. It shows a price tag until the item is owned, loads its sprite on demand and unloads it
 * when disabled. Buying goes through a yes/no dialog: BuyItem awaits the server purchase, which
 * deducts the coins locally (a clan item's only in the counter animation's final action), animates
 * the coin counter down, and then calls buyDone.
 */
using APIConnector;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public class CustomizeItem : MonoBehaviour {
    public Text priceText;
    public GameObject priceTag;

    public Image image;
    public Image gemImage;
    public Sprite gemArrange;

    public PiecePartType itemType;
    public int itemId;
    public int price;

    public bool isClanItem;

    public System.Action buyDone;

    /// <summary>
    /// Set once sprites are loaded so updateImage loads only once; unloadImageAsset clears it so
    /// the next call reloads.
    /// </summary>
    bool imageLoaded;

    /// <summary>
    /// The setter ignores its value and only refreshes the price tag. Ownership is read from the
    /// profile, and free items always count as owned.
    /// </summary>
    public bool Unlocked {
        set {
            updateUI();
        }

        get {
            if (price == 0) {
                return true;
            }
            return UserProfile.instance.HasPiecePart(itemType, itemId);
        }
    }

    async Task buyAndUnlock() {
        if (!isClanItem) {
            // Refreshes the tile before the server call, which deducts the coins.
            Unlocked = true;
            Menu.Instance.shopManager.assignIfApplicable();
            await ApiConnector.Instance.BuyPiecePart(itemType, itemId);
            Menu.Instance.shopManager.currency.AnimateChange(UserProfile.instance.coins + price, UserProfile.instance.coins, () => {
                UserProfile.instance.Save();
            });
            updateUI();
        } else {
            // Clan items are bought for the player's current clan and animate the clan counter
            // instead.
            await ClanManager.Instance.BuyClanItem(itemType, itemId, UserProfile.instance.clan.id);
            Menu.Instance.shopManager.clanCurrency.AnimateChange(UserProfile.instance.coins, UserProfile.instance.coins - price, () => {
                UserProfile.instance.coins -= price;
                UserProfile.instance.Save();
            });
            Unlocked = true;
            updateUI();
        }
    }

    public void OpenConfirmationDialog() {
        // A positive shortfall means too few coins, e.g. price 500 with 300 coins. Having exactly
        // enough, 300 with 300, opens the dialog.
        if (price - UserProfile.instance.coins > 0) {
            Menu.Instance.showNotEnoughCoin(true);
        } else {
            var message = Localize.Get("Do you want to get this item with {0} coins?", price);
            openYesNoDialog(message, BuyItem);
        }
    }

    public async void BuyItem() {
        await buyAndUnlock();
        buyDone?.Invoke();
    }

    public void updateUI() {
        priceText.text = price.ToString();
        priceTag.SetActive(!Unlocked);
    }
    /// <summary>
    /// Sigils are tinted frame yellow. Gems put the gem sprite on gemImage and the shared
    /// gemArrange backdrop on image, while clan gems leave image empty. Each image is shown only
    /// when it received a sprite.
    /// </summary>
    public void updateImage() {
        if (imageLoaded) {
            return;
        }
        imageLoaded = true;
        switch (itemType) {
            case PiecePartType.Shape:
                image.sprite = ResourceManager.LoadShape(itemId);
                break;

            case PiecePartType.Sigil:
                image.sprite = ResourceManager.LoadSigil(itemId);
                image.color = ColorSetter.GetColor(ColorPallete.frameYellow);
                break;

            case PiecePartType.Gem:
                gemImage.sprite = ResourceManager.LoadGem(itemId);
                gemImage.enabled = gemImage.sprite != null;
                image.sprite = gemArrange;
                break;

            case PiecePartType.ClanShape:
                image.sprite = ResourceManager.LoadClanShape(itemId);
                break;

            case PiecePartType.ClanSigil:
                image.sprite = ResourceManager.LoadClanSigil(itemId);
                break;

            case PiecePartType.ClanGem:
                gemImage.sprite = ResourceManager.LoadClanGem(itemId);
                gemImage.enabled = gemImage.sprite != null;
                image.sprite = null;
                break;
        }

        image.enabled = image.sprite != null;
    }
    void openYesNoDialog(string message, System.Action onYes) {
        Dialog.OpenDefaultYesNo(message, onYes);
    }
    public float GetWidth() {
        return (transform as RectTransform).rect.size.x;
    }
    private void OnEnable() {
        updateUI();
    }
    private void OnDisable() {
        unloadImageAsset();
    }

    /// <summary>
    /// Only the Shape, Sigil and Gem sprites are released with Resources.UnloadAsset; clan sprites
    /// and gemArrange stay loaded.
    /// </summary>
    public void unloadImageAsset() {
        Sprite asset = null;
        switch (itemType) {
            case PiecePartType.Shape:
            case PiecePartType.Sigil:
                asset = image.sprite;
                break;

            case PiecePartType.Gem:
                asset = gemImage.sprite;
                break;
        }
        if (asset != null) {
            Resources.UnloadAsset(asset);
        }
        imageLoaded = false;
    }
}
