/*
 * Renders a clan badge from a map of item type to part id: one gem sprite on every gem image, plus
 * a shape and a sigil. Missing keys fall back to -1 for the gem and 0 for the shape and sigil. A
 * null gem sprite hides all gems.
 */
using System.Collections.Generic;
using APIConnector;
using UnityEngine;
using UnityEngine.UI;

public class ClanBadge : MonoBehaviour
{
    [SerializeField] private Image[] Gems;
    [SerializeField] private Image Shape;
    [SerializeField] private Image Sigil;

    public Dictionary<BuyableItem.BuyableItemType, int> currentBadge = null;

    public void SetStyle(Dictionary<BuyableItem.BuyableItemType, int> badge_items)
    {
        // This copies the map, so later changes to the caller's dictionary leave currentBadge
        // alone.
        currentBadge = new Dictionary<BuyableItem.BuyableItemType, int>(badge_items);

        Sprite GemSprite = null;
        Sprite ShapeSprite = null;
        Sprite SigilSprite = null;

        GemSprite = ResourceManager.LoadClanGem(badge_items.ContainsKey(BuyableItem.BuyableItemType.ClanGem) ? badge_items[BuyableItem.BuyableItemType.ClanGem] : -1);
        ShapeSprite = ResourceManager.LoadClanShape(badge_items.ContainsKey(BuyableItem.BuyableItemType.ClanShape) ? badge_items[BuyableItem.BuyableItemType.ClanShape] : 0);
        SigilSprite = ResourceManager.LoadClanSigil(badge_items.ContainsKey(BuyableItem.BuyableItemType.ClanSigil) ? badge_items[BuyableItem.BuyableItemType.ClanSigil] : 0);
        for (int i = 0; i < Gems.Length; i++)
        {
            if (GemSprite == null)
            {
                Gems[i].enabled = false;
            } 
            else 
            {
                Gems[i].enabled = true;
                Gems[i].sprite = GemSprite;
            }
        }

        // Example: a shape id that is not in the catalog's clan shape list hides the gems and
        // sigil even when a gem sprite loaded. With no shape key, this check is skipped.
        if (badge_items.ContainsKey(BuyableItem.BuyableItemType.ClanShape) && !Catalog.instance.GetPiecePartIds(PiecePartType.ClanShape).Contains(badge_items[BuyableItem.BuyableItemType.ClanShape]))
        {
            foreach (Image gem in Gems)
            {
                gem.enabled = false;
            }
            Sigil.enabled = false;
        }
        else
        {
            // Gems are re-enabled only when a sprite exists, which keeps the earlier loop's hiding
            // for a null sprite.
            if (GemSprite != null)
            {
                foreach (Image gem in Gems)
                {
                    gem.enabled = true;
                }
            }
            Sigil.enabled = true;
        }

        Shape.sprite = ShapeSprite;
        Sigil.sprite = SigilSprite;
    }
}
