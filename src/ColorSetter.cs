/*
 * Holds a fixed palette of named colours built from hex codes, plus static helpers that convert
 * between hex strings and Colors, look up palette entries with fallbacks and pick team colours. An
 * instance tints one target, a Graphic, Shadow or TrailRenderer, with its chosen palette entry
 * when Refresh is called.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ColorSetter : MonoBehaviour
{

    /// <summary>
    /// Built once when the class loads. CodeToColor reads only the first six hex digits, so the
    /// alpha pair of an eight-digit code is dropped and every entry is opaque.
    /// </summary>
    public static Dictionary<ColorPallete, Color> Pallete = new Dictionary<ColorPallete, Color>(){
            {ColorPallete.BGColor, CodeToColor("24525e")},
            {ColorPallete.UIText, CodeToColor("F6D15EFF")},
            {ColorPallete.UITextDark, CodeToColor("54311B")},
            {ColorPallete.UITextDisable, CodeToColor("A37D06")},
            {ColorPallete.team0, CodeToColor("00667f")},
            {ColorPallete.team1, CodeToColor("116a00")},
            {ColorPallete.team2, CodeToColor("6f0d7b")},
            {ColorPallete.team3, CodeToColor("b9190b")},
            {ColorPallete.disabledPiece, CodeToColor("C8C8C8FF")},
            {ColorPallete.notificationText, CodeToColor("fdc51a")},
            {ColorPallete.team0light, CodeToColor("56d0f5")},
            {ColorPallete.team1light, CodeToColor("3eed80")},
            {ColorPallete.team2light, CodeToColor("f15aff")},
            {ColorPallete.team3light, CodeToColor("ff6c7b")},
            {ColorPallete.frameYellow, CodeToColor("facc6d")},
            {ColorPallete.frameWhite, CodeToColor("ffffff")},

    };

    public ColorPallete color;
    public Component target;

    /// <summary>
    /// Falls back to the default entry and then to white, so a missing key never throws here.
    /// </summary>
    public static Color GetColor(ColorPallete col, ColorPallete defaultColor = ColorPallete.BGColor)
    {
        if (Pallete.ContainsKey(col))
        {
            return Pallete[col];
        }
        else if (Pallete.ContainsKey(defaultColor))
        {
            return Pallete[defaultColor];
        }
        return Color.white;
    }

    public static ColorPallete GetColorSafe(int colorId, ColorPallete defaultColor = ColorPallete.BGColor)
    {
        try {
            return (ColorPallete)colorId;
        }
        catch {
            return defaultColor;
        }
    }

    /// <summary>
    /// Parses two hex digits per channel and divides each by 255, e.g. "FF8000" gives r 1, g about
    /// 0.502 and b 0. Alpha is always 1, and the string needs at least six characters.
    /// </summary>
    public static Color CodeToColor(string rgbCode)
    {
        return new Color()
        {
            r = int.Parse(rgbCode.Substring(0, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
            g = int.Parse(rgbCode.Substring(2, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
            b = int.Parse(rgbCode.Substring(4, 2), System.Globalization.NumberStyles.HexNumber) / 255f,
            a = 1
        };
    }
    /// <summary>
    /// Rounds each channel to 0-255 and writes it as two uppercase hex digits, e.g. (1, 0.5, 0, 1)
    /// gives "FF8000FF". With hasAlpha false the last pair is left off.
    /// </summary>
    public static string ColorToCode(Color col, bool hasAlpha = true)
    {
        string hexCode = "";
        hexCode += Mathf.Clamp(Mathf.RoundToInt(col.r * 255), 0, 255).ToString("X2");
        hexCode += Mathf.Clamp(Mathf.RoundToInt(col.g * 255), 0, 255).ToString("X2");
        hexCode += Mathf.Clamp(Mathf.RoundToInt(col.b * 255), 0, 255).ToString("X2");
        if (hasAlpha)
        {
            hexCode += Mathf.Clamp(Mathf.RoundToInt(col.a * 255), 0, 255).ToString("X2");
        }
        return hexCode;
    }

    /// <summary>
    /// Looks up the entry named "team" plus index and falls back to team0. Enum.Parse throws if no
    /// enum member has that name. The light form doubles every channel, alpha included.
    /// </summary>
    public static Color getTeamColor(int index, bool light = false){
        if(!light)
        return GetColor((ColorPallete)System.Enum.Parse(typeof(ColorPallete), "team"+index),ColorPallete.team0);
        else return GetColor((ColorPallete)System.Enum.Parse(typeof(ColorPallete), "team" + index), ColorPallete.team0)*2;
    }

    public void Refresh()
    {
        if (target == null)
        {
            // With no target set, the component's own Graphic is used; if there is none, nothing
            // is tinted.
            target = GetComponent<Graphic>();
            if (target == null)
            {
                return;
            }
        }
        if (target is Graphic)
        {
            (target as Graphic).color = Pallete[color];
        }
        else if (target is Shadow)
        {

            (target as Shadow).effectColor = Pallete[color];
        }else if(target is TrailRenderer)
        {
            // Trails start at half opacity and fade to fully transparent in the palette colour.
            Color tmpCol = Pallete[color];
            tmpCol.a = 0.5f;
            (target as TrailRenderer).startColor = tmpCol;
            tmpCol.a = 0f;
            (target as TrailRenderer).endColor = tmpCol;
        }
    }

}
