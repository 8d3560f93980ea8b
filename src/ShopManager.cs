/*
 * Runs a three-tab shop: piece customization is tab 0, dice tab 1 and coin packages tab 2. initTab
 * greys out and shrinks every tab and hides every container, then highlights the chosen tab and
 * fills its content. The piece tab depends on three SelectorScrolls: Update recomputes the accept
 * button each frame while that tab shows and all three are ready. acceptCustomization and
 * assignIfApplicable send the chosen shape, sigil and gem through ApiConnector.CustomizePiece and
 * then rerun initPiece. The dice and coin lists are destroyed and rebuilt every time their tab
 * opens.
 */
using System;
using System.Collections.Generic;
using APIConnector;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

public class ShopManager : MonoBehaviour
{
    /// <summary>
    /// Tab headers; tabs[i] pairs with containers[i], so both arrays need the same length and an
    /// index covering tabIndex.
    /// </summary>
    [Header("Tabs")] 
    public Image[] tabs;

    public GameObject[] containers;

    public CurrencyItem currency;
    public CurrencyItem clanCurrency;

    [Header("piece")]
    public SelectorScroll[] selectorScrolls;
    public PieceStyler piece;
    public Button acceptButton;
    public Text acceptButtonText;
    public Image acceptButtonCoinIcon;
    public GameObject selectedPieceText;

    [Header("dice")]
    public Transform diceShopContainer;
    public RectTransform diceShopViewPort;
    public DiceShopItem DiceShopItemPrefab;
    public DiceShopItem currentDice;
    public DiceShopItem animatedDice;
    public GameObject dieShopBack;

    [Header("shop")]
    public Transform shopContainer;
    public Transform shopSpecialOfferContainer;
    public IAPItem shopItemPrefab;
    public IAPItem specialOfferPrefab;
    /// <summary>
    /// Holds only the regular coin-package items; the free-coin entry and the special offer are
    /// never added.
    /// </summary>
    public List<IAPItem> allIAPItems;
    
    public void OpenTab(int tabIndex)
    {
        // The panel is pushed onto the menu stack before its content is built.
        Menu.Instance.pushMenu(gameObject);
        initTab(tabIndex);
    }

    public void initTab(int tabIndex = 0)
    {
        AudioManager.PlayClick();

        // When a forced reload is pending, nothing is restyled or rebuilt.
        if (Menu.Instance.CheckForceReload()) return;

        // Resets every tab to the unselected look: grey 0.85 tint, height 100, hidden container
        // and disabled text colour.
        for (var i = 0; i < tabs.Length; i++)
        {
            tabs[i].color = new Color(0.85f, 0.85f, 0.85f);
            RectTransform tabRect = tabs[i].rectTransform;
            tabRect.sizeDelta = new Vector2(tabRect.sizeDelta.x, 100);
            containers[i].SetActive(false);
            tabs[i].GetComponentInChildren<ColorSetter>().color = ColorPallete.UITextDisable;
            tabs[i].GetComponentInChildren<ColorSetter>().Refresh();
        }

        // The chosen tab is then raised to height 150, tinted white and given its container, so it
        // stands 50 units taller than the rest.
        tabs[tabIndex].color = Color.white;
        RectTransform selectedTabRect = tabs[tabIndex].rectTransform;
        selectedTabRect.sizeDelta = new Vector2(selectedTabRect.sizeDelta.x, 150);
        containers[tabIndex].SetActive(true);

        tabs[tabIndex].GetComponentInChildren<ColorSetter>().color = ColorPallete.UIText;
        tabs[tabIndex].GetComponentInChildren<ColorSetter>().Refresh();

        switch (tabIndex)
        {
            case 0: //init piece
                initPiece();
                break;
            case 1: //init dice
                // Destroy only takes effect at the end of the frame, so the old items stay under
                // the container until then, next to the new ones.
                foreach (Transform item in diceShopContainer)
                {
                    Destroy(item.gameObject);
                }

                // Catalog dice are listed with their catalog price. The item whose id matches
                // UserProfile.instance.die becomes currentDice.
                foreach (var id in Catalog.instance.GetDiceIds())
                {
                    var die = Catalog.Die.GetById(id);

                    var item = Instantiate(DiceShopItemPrefab, diceShopContainer);
                    if (UserProfile.instance.die == id)
                        currentDice = item;
                    item.init(id, die.price, this);
                }

                // Owned dice missing from the catalog are added after the catalog list with price
                // 0. For example, an owned special die outside the catalog gets one extra free
                // entry.
                foreach (var id in UserProfile.instance.ownedDice)
                {
                    if (!Catalog.instance.GetDiceIds().Contains(id))
                    {
                        print(">> user has special die: "+id);
                        var item = Instantiate(DiceShopItemPrefab, diceShopContainer);
                        if (UserProfile.instance.die == id)
                            currentDice = item;
                        item.init(id, 0, this);
                    }
                }

                break;
            case 2: //init shop
                initShop();

                break;
        }
    }

    public void initShop()
    {
        // The list is cleared first because every item it refers to is destroyed just below.
        allIAPItems.Clear();
        foreach (Transform item in shopContainer)
        {
            Destroy(item.gameObject);
        }

        foreach (Transform item in shopSpecialOfferContainer)
        {
            Destroy(item.gameObject);
        }

        shopSpecialOfferContainer.gameObject.SetActive(false);
        // The free-coin item always comes first. It gets no shopManager reference and is kept out
        // of allIAPItems.
        IAPItem temp = Instantiate(shopItemPrefab, shopContainer);
        temp.isFreeCoin = true;
        temp.init();
        bool specialOfferExists = false;

        // Adds one item per key of coinPackages, in the dictionary's enumeration order.
        foreach (var coinPackage in Catalog.instance.coinPackages)
        {
            temp = Instantiate(shopItemPrefab, shopContainer);
            temp.isFreeCoin = false;
            temp.package = coinPackage.Key;
            temp.shopManager = this;
            allIAPItems.Add(temp);
            temp.init();
        }

        var specialOffer = SpecialPackage.getFirst();

        // The special offer appears only if it exists, is published and expires later than
        // ApiConnector.CurrentUtc.
        if (specialOffer != null && specialOffer.published && specialOffer.expiryDate > ApiConnector.CurrentUtc)
        {
            temp = Instantiate(specialOfferPrefab, shopSpecialOfferContainer);
            specialOfferExists = true;
            temp.shopManager = this;
            temp.initSpecialItem(specialOffer);
        }

        // Both containers stay hidden until one frame later, after the Destroy calls above have
        // completed. The special-offer container then reappears only if an offer was built.
        shopContainer.gameObject.SetActive(false);
        shopSpecialOfferContainer.gameObject.SetActive(false);
        StartCoroutine(Utils.DoAfterFrames(() =>
        {
            shopSpecialOfferContainer.gameObject.SetActive(specialOfferExists);
            shopContainer.gameObject.SetActive(true);
        }, 1));
    }

    private void initPiece()
    {
        // The preview piece background uses team colour 0, unhighlighted.
        piece.bg.color = ColorSetter.getTeamColor(0, false);

        // The loading overlay stays up until all three selector scrolls report isReady.
        Menu.Instance.setLoading(true);
        StartCoroutine(Utils.DoAfterCondition(() => { Menu.Instance.setLoading(false); }, () => { return selectorScrolls[0].isReady && selectorScrolls[1].isReady && selectorScrolls[2].isReady; }));
    }

    private void Update()
    {
        // Skips the work while the piece tab is hidden or any of the first three scrolls is still
        // loading.
        if (containers[0].activeInHierarchy && selectorScrolls[0].isReady && selectorScrolls[1].isReady && selectorScrolls[2].isReady)
            updateCustomizationAcceptButton();
    }

    /// <summary>
    /// Chooses among three button states. All parts owned and equipped shows the selected-piece
    /// text. All parts owned but not equipped shows a coinless Confirm. Otherwise the price of the
    /// unowned parts is summed: for example, an unowned shape at 100, an owned sigil and an unowned
    /// gem at 50 read "Buy with 150". If every unowned part is free, the label reads Confirm.
    /// </summary>
    public void updateCustomizationAcceptButton()
    {
        bool newOwned = true;
        bool newEquipped = true;

        foreach (var selectorScroll in selectorScrolls)
        {
            newOwned = newOwned && UserProfile.instance.HasPiecePart(selectorScroll.populateType, selectorScroll.currentItem.itemId);
            newEquipped = newEquipped && UserProfile.instance.IsCurrentPiecePart(selectorScroll.populateType, selectorScroll.currentItem.itemId);
        }

        if (newOwned)
        {
            if (newEquipped)
            {
                selectedPieceText.SetActive(true);
                acceptButton.gameObject.SetActive(false);
            }
            else
            {
                acceptButton.gameObject.SetActive(true);
                acceptButtonText.text = Localize.Get(@"Confirm");
                acceptButtonCoinIcon.gameObject.SetActive(false);
                selectedPieceText.SetActive(false);
            }
        }
        else //need to buy some part
        {
            acceptButton.gameObject.SetActive(true);
            selectedPieceText.SetActive(false);
            int totalPrice = 0;

            foreach (var selectorScroll in selectorScrolls)
            {
                if (!UserProfile.instance.HasPiecePart(selectorScroll.populateType, selectorScroll.currentItem.itemId))
                {
                    totalPrice += selectorScroll.currentItem.price;
                }
            }

            if (totalPrice > 0)
            {
                acceptButtonText.text=Localize.Get("Buy with {0}", totalPrice);
                acceptButtonCoinIcon.gameObject.SetActive(true);
                
            }
            else //free
            {
                acceptButtonText.text = Localize.Get("Confirm");
                acceptButtonCoinIcon.gameObject.SetActive(false);
            }
        }


    }

    /// <summary>
    /// Gathers the selected ids per part type and the total price of the unowned ones. A paid
    /// change that costs more than the user's coins shows the not-enough-coins prompt. Otherwise it
    /// asks for confirmation first. A free change is sent at once, with no dialog and no loading
    /// overlay.
    /// </summary>
    public async void acceptCustomization()
    {
        int totalPrice = 0;
        // A part type with no matching scroll is sent as id 0.
        int shape= 0;
        int sigil = 0;
        int gem = 0;

        foreach (var selectorScroll in selectorScrolls)
        {
            if (!UserProfile.instance.HasPiecePart(selectorScroll.populateType, selectorScroll.currentItem.itemId))
            {
                totalPrice += selectorScroll.currentItem.price;
            }
            
            switch (selectorScroll.populateType)
            {
                case PiecePartType.Shape:
                    shape = selectorScroll.currentItem.itemId;
                    break;
                case PiecePartType.Sigil:
                    sigil = selectorScroll.currentItem.itemId;
                    break;
                case PiecePartType.Gem:
                    gem = selectorScroll.currentItem.itemId;
                    break;
            }
        }

        if (totalPrice > 0)
        {
            if (totalPrice > UserProfile.instance.coins)
            {
                Menu.Instance.showNotEnoughCoin(true);
                return;
            }

            Dialog.OpenDefaultYesNo(Localize.Get("Do you want to apply changes by spending {0} coins?",totalPrice), async () =>
            {
                var beforeCoins = UserProfile.instance.coins;
                // Freezes the shop's coin display until AnimateChange finishes counting down from
                // beforeCoins to beforeCoins minus totalPrice. For example, 500 coins and a price
                // of 150 animate down to 350.
                Menu.Instance.shopManager.currency.lockUpdate = true;
                Menu.Instance.setLoading(true);
                await ApiConnector.Instance.CustomizePiece(shape, sigil, gem);
                Menu.Instance.setLoading(false);
                Menu.Instance.shopManager.currency.AnimateChange(beforeCoins,beforeCoins-totalPrice, ()=> {Menu.Instance.shopManager.currency.lockUpdate=false;});
                
                foreach (var selectorScroll in selectorScrolls)
                {
                    // The shown items are marked unlocked here on the client, so the re-run
                    // initPiece treats them as owned.
                    selectorScroll.currentItem.Unlocked = true;
                }
                
                initPiece();
            });
        }
        else //free
        {
            await ApiConnector.Instance.CustomizePiece(shape, sigil, gem);
            initPiece();
        }
    }

    /// <summary>
    /// Starts from the user's current shape, sigil and gem. It overrides each one with the selected
    /// part when that part is owned or costs 0. A selected part that is unowned and paid keeps the
    /// current value. For example, an owned shape 3, an unowned sigil at 200 and an unowned free
    /// gem 5 send shape 3, the current sigil and gem 5.
    /// </summary>
    public async void assignIfApplicable()
    {
        int totalPrice = 0;

        Dictionary<PiecePartType, int> profile = new Dictionary<PiecePartType, int>();
        profile.Add(PiecePartType.Shape, UserProfile.instance.shape);
        profile.Add(PiecePartType.Sigil, UserProfile.instance.sigil);
        profile.Add(PiecePartType.Gem, UserProfile.instance.gem);
        
        foreach (var selectorScroll in selectorScrolls)
        {
            if (!UserProfile.instance.HasPiecePart(selectorScroll.populateType, selectorScroll.currentItem.itemId))
            {
                totalPrice += selectorScroll.currentItem.price;
                if (selectorScroll.currentItem.price == 0)
                {
                    Utils.UpdateValue(profile, selectorScroll.populateType, selectorScroll.currentItem.itemId);
                }
            }
            else
            {
                Utils.UpdateValue(profile, selectorScroll.populateType, selectorScroll.currentItem.itemId);
            }
        }

        // The request is sent even when the result equals the current profile.
        await ApiConnector.Instance.CustomizePiece(profile[PiecePartType.Shape], profile[PiecePartType.Sigil], profile[PiecePartType.Gem]);
        initPiece();
    }
}
