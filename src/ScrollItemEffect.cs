/*
 * Each frame, sizes and fades a scroll item by its horizontal distance from the centre, largest
 * and fully opaque at zero offset.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollItemEffect : MonoBehaviour
{
    public Image image;
    public LayoutElement layoutElement;
    public float MaxDeltaX = 100;
    public float MinSize = 80;
    public float MaxSize = 128;

    void Update()
    {
        var rt = transform as RectTransform;
        var parentRt = transform.parent as RectTransform;
        // The offset is the item's x plus its parent's x; with MaxDeltaX 100, an offset of 50
        // gives d = 0.5, size 104 and alpha 0.675.
        var d = Mathf.InverseLerp(MaxDeltaX, 0, Mathf.Abs(rt.anchoredPosition.x + parentRt.anchoredPosition.x));
        var size = Mathf.Lerp(MinSize, MaxSize, d);
        layoutElement.preferredHeight = size;
        layoutElement.preferredWidth = size;
        var color = image.color;
        color.a = Mathf.Lerp(0.35f, 1, d);
        image.color = color;
    }
}
