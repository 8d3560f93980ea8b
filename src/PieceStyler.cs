/*
 * Styles a game piece, with shape, sigil, gem and a team-coloured background, on UI Images and/or
 * SpriteRenderers. A null slot is skipped. The last style applied is kept in currentStyle so that
 * OnEnable can re-apply it when any part has lost its sprite. Alpha, hidden state and material are
 * tracked separately so that later restyling keeps them.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class PieceStyler : MonoBehaviour
{
    [Header("References")]
    public bool ignoreRefresh;
    public Sprite CpuIcon;

    public Material darkMaterial;
    public Material defaultMaterial;

    private float currentBackAlpha = 1;


    [Header("UI")]
    public Image bg;

    public Image sigil;
    public Image shape;
    public Image gem;

    [Header("Game Play")]
    public SpriteRenderer bgSP;

    public SpriteRenderer sigilSP;
    public SpriteRenderer shapeSP;
    public SpriteRenderer gemSP;

    public Bloomer2 bloomer;

    public SpriteRenderer coOpFlag;

    private APIConnector.GamePlayUserProfile currentStyle = new APIConnector.GamePlayUserProfile();

    private bool isHidden = false;

    /// <summary>
    /// دارای اسپرایت نمی باشد false کمپوننت
    /// </summary>
    /// <returns></returns>
    bool checkForReload(Component com)
    {
        // Returns true only for a non-null SpriteRenderer or Image whose sprite is null. Any other
        // component type returns false.
        if (com != null)
        {
            if (com is SpriteRenderer)
            {
                if ((com as SpriteRenderer).sprite == null)
                {
                    return true;
                }
            }
            else if (com is Image)
            {
                if ((com as Image).sprite == null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    void OnEnable()
    {
        if (!ignoreRefresh)
        {
            RefreshStyle();
        }
    }

    public void RefreshStyle()
    {
        // Restyles only if at least one part lost its sprite, using the last stored values.
        if (checkForReload(shape) || checkForReload(shapeSP) ||
            checkForReload(sigil) || checkForReload(sigilSP) ||
            checkForReload(gem) || checkForReload(gemSP))
        {
            setStyle(currentStyle);
        }
    }

    private void setSprite(SpriteRenderer spr, Image img, Sprite sp)
    {
        if (spr != null)
            spr.sprite = sp;

        if (img != null)
        {
            img.sprite = sp;
            // Images are shown only when they have a sprite and the piece is not hidden.
            // SpriteRenderer visibility is left as is.
            img.enabled = sp != null && !isHidden;
        }
    }

    public void setStyle(int teamIndex, int shapeId = 0, int sigilId = 0, int gemId = 0, bool isCpu = false)
    {
        setSprite(shapeSP, shape, ResourceManager.LoadShape(shapeId));
        // CPU players show CpuIcon in place of the loaded sigil.
        setSprite(sigilSP, sigil, isCpu ? CpuIcon : ResourceManager.LoadSigil(sigilId));
        setSprite(gemSP, gem, ResourceManager.LoadGem(gemId));
        if (bgSP != null)
            bgSP.color = ColorSetter.getTeamColor(teamIndex);
        if (bg != null)
            bg.color = ColorSetter.getTeamColor(teamIndex);
        // The team colour overwrites alpha, so the stored back alpha is re-applied, for example
        // 0.5 stays 0.5 after a restyle.
        setBackAlpha(currentBackAlpha);
        // Stored so that RefreshStyle can rebuild the same look later.
        currentStyle.shape = shapeId;
        currentStyle.sigil = sigilId;
        currentStyle.gem = gemId;
        currentStyle.cpu = isCpu;
        currentStyle.teamIndex = teamIndex;
    }

    public void setStyle(APIConnector.GamePlayUserProfile info)
    {
        setStyle(info.teamIndex, info.shape, info.sigil, info.gem, info.cpu);
    }

    public void setBackAlpha(float alpha)
    {
        // Kept so that later setStyle calls restore this alpha.
        currentBackAlpha = alpha;
        if (bgSP != null)
        {
            Color c = bgSP.color;
            c.a = alpha;
            bgSP.color = c;
        }

        if (bg != null)
        {
            Color c = bg.color;
            c.a = alpha;
            bg.color = c;
        }
    }

    private void setHidden(SpriteRenderer spr, Image img, bool state)
    {
        if (spr != null)
            spr.enabled = !state;
        if (img != null)
            img.enabled = !state;
    }

    public void setHidden(bool state)
    {
        // Remembered so that setSprite keeps Images hidden when the style changes.
        isHidden = state;
        setHidden(shapeSP, shape, state);
        setHidden(sigilSP, sigil, state);
        setHidden(gemSP, gem, state);
    }

    public void setDark(bool state)
    {
        // On first use, the default material is captured from the background, taking the
        // SpriteRenderer over the Image.
        if (defaultMaterial == null)
        {
            if (bgSP != null)
            {
                defaultMaterial = bgSP.material;
            }
            else if (bg != null)
                defaultMaterial = bg.material;
        }

        // Dark mode falls back to the default material when no dark material is set.
        Material m =  !state? defaultMaterial : (darkMaterial ?? defaultMaterial);

        setMaterial(bg, m);
        setMaterial(bgSP, m);

        setMaterial(shape, m);
        setMaterial(shapeSP, m);

        setMaterial(sigil, m);
        setMaterial(sigilSP, m);

        setMaterial(gem, m);
        setMaterial(gemSP, m);
    }

    private void setMaterial(Component part, Material mat)
    {
        if (part == null || mat == null) return;
        // Any part that is not an Image is treated as a SpriteRenderer.
        if (part is Image)
        {
            (part as Image).material = mat;
        }
        else
        {
            (part as SpriteRenderer).material = mat;
        }
    }
}
