/*
 * A colour swatch that, when chosen, passes its colorIndex to the linked UserItem's changeColor
 * with false.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorSelect : MonoBehaviour
{
    public Image glow;
    public Image color;
    public int colorIndex;
    public UserItem userItem;
    public void setColor()
    {
        userItem.changeColor(colorIndex, false);
    }
}
