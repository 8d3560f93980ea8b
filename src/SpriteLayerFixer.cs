/*
 * Gives renderers under this object a sorting layer and increasing sorting orders in depth-first
 * order, so parents draw below their children and earlier siblings below later ones.
 */
using UnityEngine;

public class SpriteLayerFixer : MonoBehaviour
{
    public string LayerName = "Default";
    
    [ContextMenu("Sort Layers")]
    public void SortLayers()
    {
        int index = 0;
        fixChildren(transform, ref index);
        // The printed value is the number of transforms visited, one more than the highest order
        // assigned.
        print("Sorting complete, max order: " + index);
    }

    public void ChangeLayerName(string layerName)
    {
        // Inactive children are included. Only SpriteRenderers change, and the LayerName field is
        // not updated.
        var renderers = GetComponentsInChildren<SpriteRenderer>(true);
        foreach(var el in renderers)
        {
            el.sortingLayerName = layerName;
        }
    }

    private void fixChildren(Transform t, ref int startIndex)
    {
        // Pre-order numbering: the root gets 0, its first child 1, that child's child 2, then the
        // second child 3. Transforms without a renderer still use up an index.
        setLayer(t, startIndex++);
        for(int i = 0; i< t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            fixChildren(c, ref startIndex);
        }
    }

    private void setLayer(Transform t,int order)
    {
        Renderer rend = t.GetComponent<Renderer>();
        if (rend != null)
        {
            rend.sortingLayerName = LayerName;
            rend.sortingOrder = order;
        }
        else
        {
            // Only inactive objects without a renderer are reported.
            if (!t.gameObject.activeInHierarchy)
            {
                Debug.LogWarning(t.gameObject + " is not active!");
            }
        }
    }
}
