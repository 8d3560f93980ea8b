/*
 * A horizontal strip for choosing one kind of customization part, player or clan. Start builds one
 * CustomizeItem per catalog id, plus owned special shapes, one per frame. It marks the currently
 * equipped part as selected and only then sets isReady. Buttons and drags move selectedIndex and
 * call updatePreview, which keeps images loaded only near the selection and copies the selection
 * into the preview images or clan badge. Update eases the strip so the selected item slides toward
 * the parent's x. OnScroll fires on each scroll step and on item purchases.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using APIConnector;
using UnityEngine.EventSystems;

public class SelectorScroll : MonoBehaviour
{
    /// <summary>
    /// Filled in the same order as the children are made, so selectedIndex indexes both this list
    /// and transform children.
    /// </summary>
    List<CustomizeItem> allItems = new List<CustomizeItem>();
    public PiecePartType populateType;
    public GameObject ItemPrefab;
    public Image[] PreviewImage;
    public ClanBadge PreviewBadge;
    public Action OnScroll;
    public int selectedIndex;

    [HideInInspector] public CustomizeItem currentItem;
    Vector2 posOnDragStart;
    Vector2 dragStartPos;
    bool dragging;
    int currentDragStep;
    float dragOffset;
    /// <summary>
    /// Caps how many items a single drag can step through in either direction.
    /// </summary>
    int maxDragSteps = 4;

    [HideInInspector] public bool isReady;

    /// <summary>
    /// On the first enable nothing has been built, so Unity's own Start call does the population.
    /// Later enables rebuild the strip.
    /// </summary>
    void OnEnable()
    {
        if (!isReady && allItems.Count == 0) return;
        StartCoroutine(Start());
    }

    IEnumerator Start()
    {
        isReady = false;
        // Destroy is deferred to frame end; the per-item yields below let the old children go
        // before GetChild(selectedIndex) is read.
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i) != null)
                Destroy(transform.GetChild(i).gameObject);
        }

        currentItem = null;
        selectedIndex = 0;
        allItems.Clear();

        bool isClan = populateType == PiecePartType.ClanShape || populateType == PiecePartType.ClanGem || populateType == PiecePartType.ClanSigil;

        var ids = Catalog.instance.GetPiecePartIds(populateType);
        // Owned shapes missing from the catalog are loaded and appended, so the player can select
        // special shapes that the shop list does not contain.
        if (populateType == PiecePartType.Shape)
        {
            foreach (var specialId in UserProfile.instance.ownedShapes)
            {
                if (!Catalog.instance.GetPiecePartIds(PiecePartType.Shape).Contains(specialId))
                {
                    print(">> user has special frame: " + specialId);
                    ResourceManager.LoadShape(specialId);
                    ids.Add(specialId);
                }
            }
        }
        
        if (populateType == PiecePartType.ClanShape && UserProfile.instance.clan != null)
        {
            foreach (var specialId in UserProfile.instance.clan.ownedClanShapes)
            {
                if (!Catalog.instance.GetPiecePartIds(PiecePartType.ClanShape).Contains(specialId))
                {
                    ids.Add(specialId);
                }
            }
        }

        // Iterates over a snapshot of the id list.
        foreach (var id in ids.ToArray())
        {
            var item = Instantiate(ItemPrefab).GetComponent<CustomizeItem>();
            item.transform.SetParent(transform, false);
            item.itemType = populateType;
            item.itemId = id;
            item.isClanItem = isClan;

            item.buyDone += OnScroll;
            // A clan gem id of 0 is stored on the item as -1.
            if (isClan && populateType == PiecePartType.ClanGem && item.itemId == 0)
                item.itemId = -1;
            if (isClan)
            {
                if (item.itemType == PiecePartType.ClanGem)
                    item.transform.localScale = new Vector3(.5f, .5f, .5f);
                if (item.itemType == PiecePartType.ClanShape)
                    item.transform.localScale = new Vector3(.7f, .7f, .7f);
            }

            // The equipped part becomes the selection. allItems.Count before the Add below equals
            // this item's index.
            if ((populateType == PiecePartType.Shape && UserProfile.instance.shape == id) ||
                populateType == PiecePartType.Sigil && UserProfile.instance.sigil == id ||
                populateType == PiecePartType.Gem && UserProfile.instance.gem == id)
            {
                currentItem = item;
                selectedIndex = allItems.Count;
            }

            if (UserProfile.instance.clan != null)
            {
                if ((populateType == PiecePartType.ClanGem && UserProfile.instance.clan.badge_items[BuyableItem.BuyableItemType.ClanGem] == id)
                    || (populateType == PiecePartType.ClanShape && UserProfile.instance.clan.badge_items[BuyableItem.BuyableItemType.ClanShape] == id)
                    || (populateType == PiecePartType.ClanSigil && UserProfile.instance.clan.badge_items[BuyableItem.BuyableItemType.ClanSigil] == id))
                {
                    currentItem = item;
                    selectedIndex = allItems.Count;
                }
            }

            // Special shapes outside the catalog get price 0; catalog ids read their price through
            // GetById.
            int price = 0;
            if ((populateType == PiecePartType.Shape &&
                 !Catalog.instance.GetPiecePartIds(PiecePartType.Shape).Contains(id))
                || (populateType == PiecePartType.ClanShape &&
                    !Catalog.instance.GetPiecePartIds(PiecePartType.ClanShape).Contains(id)))
            {
                price = 0;
            }
            else
            {
                price = Catalog.PiecePart.GetById(populateType, id).price;
            }

            item.price = price;
            item.updateUI();
            allItems.Add(item);
            // Builds one item per frame, so large catalogs fill in over several frames while
            // isReady stays false.
            yield return null;
        }

        isReady = true;
        // Selection is taken from the child list; with no equipped match it stays at index 0.
        currentItem = transform.GetChild(selectedIndex).GetComponent<CustomizeItem>();
        updatePreview();
    }

    public void ScrollRight()
    {
        if (!isReady) return;
        // Clamped at both ends, so at the last item the selection stays put but OnScroll still
        // fires.
        selectedIndex = Mathf.Clamp(selectedIndex + 1, 0, transform.childCount - 1);
        currentItem = transform.GetChild(selectedIndex).GetComponent<CustomizeItem>();
        updatePreview();
        OnScroll?.Invoke();
    }

    public void ScrollLeft()
    {
        if (!isReady) return;
        selectedIndex = Mathf.Clamp(selectedIndex - 1, 0, transform.childCount - 1);
        currentItem = transform.GetChild(selectedIndex).GetComponent<CustomizeItem>();
        updatePreview();
        OnScroll?.Invoke();
    }

    public void OnBeginDrag(BaseEventData eventData)
    {
        if (!isReady) return;
        dragging = true;

        posOnDragStart = transform.position;
        // Drag positions are compared in world space through the main camera.
        dragStartPos = Camera.main.ScreenToWorldPoint(((PointerEventData) eventData).position);
        currentDragStep = 0;
    }

    public void OnDrag(BaseEventData eventData)
    {
        if (!isReady) return;
        var pos = posOnDragStart;
        PointerEventData ped = (PointerEventData) eventData;
        var d = ((Vector2) Camera.main.ScreenToWorldPoint(ped.position) - dragStartPos);
        pos.x = posOnDragStart.x + d.x;
        transform.position = pos;

        // The drag distance is truncated to whole world units and limited to ±4. Dragging left
        // (negative) moves right through the items. Each event moves currentDragStep by one toward
        // the target, so a fast drag of -2.3 units takes two events to step twice.
        var step = Mathf.Clamp((int) d.x, -maxDragSteps, maxDragSteps);
        if (Mathf.Abs(step) <= maxDragSteps)
        {
            if (step < currentDragStep)
            {
                currentDragStep--;
                ScrollRight();
                return;
            }

            if (step > currentDragStep)
            {
                currentDragStep++;
                ScrollLeft();
                return;
            }
        }
    }

    public void OnEndDrag(BaseEventData eventData)
    {
        dragging = false;
        currentDragStep = 0;
    }

    /// <summary>
    /// Shows the selected item and three on each side; items farther away have their children
    /// hidden and image assets unloaded.
    /// </summary>
    void updatePreview()
    {
        for (int i = selectedIndex; i < allItems.Count; i++)
        {
            foreach (Transform child in allItems[i].transform)
                child.gameObject.SetActive(i < selectedIndex + 4);
            if (i < selectedIndex + 4)
            {
                allItems[i].updateUI();
                allItems[i].updateImage();
            }
            else allItems[i].unloadImageAsset();
        }

        for (int i = selectedIndex - 1; i >= 0; i--)
        {
            foreach (Transform child in allItems[i].transform)
                child.gameObject.SetActive(i > selectedIndex - 4);
            if (i > selectedIndex - 4)
            {
                allItems[i].updateUI();
                allItems[i].updateImage();
            }
            else allItems[i].unloadImageAsset();
        }

        // Clan parts write the selected id into the preview badge's current setup and restyle it;
        // nothing happens while the badge has no setup.
        if (populateType == PiecePartType.ClanGem || populateType == PiecePartType.ClanShape || populateType == PiecePartType.ClanSigil)
        {
            if (PreviewBadge.currentBadge != null)
            {
                switch (populateType)
                {
                    case PiecePartType.ClanGem:
                        PreviewBadge.currentBadge[BuyableItem.BuyableItemType.ClanGem] = currentItem.itemId;
                        PreviewBadge.SetStyle(PreviewBadge.currentBadge);
                        break;
                    case PiecePartType.ClanShape:
                        PreviewBadge.currentBadge[BuyableItem.BuyableItemType.ClanShape] = currentItem.itemId;
                        PreviewBadge.SetStyle(PreviewBadge.currentBadge);
                        break;
                    case PiecePartType.ClanSigil:
                        PreviewBadge.currentBadge[BuyableItem.BuyableItemType.ClanSigil] = currentItem.itemId;
                        PreviewBadge.SetStyle(PreviewBadge.currentBadge);
                        break;
                }
            }
        }
        else if (populateType != PiecePartType.Gem)
        {
            for (int i = 0; i < PreviewImage.Length; i++)
                PreviewImage[i].sprite = currentItem.image.sprite;
        }
        else
        {
            for (int i = 0; i < PreviewImage.Length; i++)
            {
                PreviewImage[i].sprite = currentItem.gemImage.sprite;
                PreviewImage[i].enabled = PreviewImage[i].sprite != null;
            }
        }
    }

    /// <summary>
    /// Each frame the strip moves by a fraction of the selected item's offset from the parent; an
    /// offset of 2 at 60 fps moves it 2 × 1/60 × 5 ≈ 0.167 units. While dragging, the pointer moves
    /// it instead.
    /// </summary>
    void Update()
    {
        if (!isReady || dragging) return;
        var parentPos = transform.parent.position.x;
        var targetPos = (Vector2) transform.position;
        var delta = (currentItem.transform.position.x - parentPos) * Time.deltaTime * 5;
        targetPos.x -= delta;
        transform.position = targetPos;
    }
}
