/*
 * Colors UI graphics and sprites with the team color from ColorSetter on Start, or on demand
 * through the Preview Color context menu.
 */
using UnityEngine;
using UnityEngine.UI;

public class TeamColorSetter : MonoBehaviour
{
    public int teamIndex;
    public bool useAlpha;

    public float multiplier = 1;
    public float alpha = 1;

    public SpriteRenderer[] targetsSp;

    public Graphic[] targets;

    void Start()
    {
        UpdateColor();
    }

    [ContextMenu("Preview Color")]
    public void UpdateColor()
    {
        if (targets != null)
        {
            foreach (var item in targets)
            {
                // Multiplying a Unity Color by a float scales alpha as well. Multiplier 0.5 on
                // opaque white gives 0.5 in all four channels unless useAlpha resets alpha to the
                // alpha field.
                var c = ColorSetter.getTeamColor(teamIndex) * multiplier;
                if (useAlpha)
                    c.a = alpha;
                item.color = c;
            }
        }

        if (targetsSp != null)
        {
            foreach (var item in targetsSp)
            {
                var c = ColorSetter.getTeamColor(teamIndex) * multiplier;
                if (useAlpha)
                    c.a = alpha;
                item.color = c;
            }
        }
    }
}
