/*
 * Pulses a sprite or transform by scaling its x and y between maxScale and minScale, taking 0.7 s
 * each way, for as long as the object stays enabled.
 */
using System.Collections;
using UnityEngine;

public class Highlight : MonoBehaviour
{
    public SpriteRenderer glowItem;

    public Transform glowTransform;

    public float minScale;

    public float maxScale;

    private void OnEnable()
    {
        if (glowItem != null || glowTransform != null)
        {
            StartCoroutine(glow());
        }
    }

    /// <summary>
    /// glowItem's transform takes precedence over glowTransform. The scale snaps to maxScale first,
    /// so the first shrink starts from the top, and z is never changed. Unity stops the coroutine
    /// when the object is disabled, and OnEnable starts a new one.
    /// </summary>
    private IEnumerator glow()
    {
        Transform gtransform = glowTransform;
        if (glowItem != null)
        {
            gtransform = glowItem.transform;
        }
        Vector3 scale = gtransform.localScale;
        scale.x = maxScale;
        scale.y = maxScale;
        gtransform.localScale = scale;
        while (true)
        {
            yield return StartCoroutine(Utils.DoOverTime(0.7f, delegate(float dt)
            {
                scale = gtransform.localScale;
                scale.x = Mathf.Lerp(maxScale, minScale, dt);
                scale.y = scale.x;
                gtransform.localScale = scale;
            }, null));
            yield return StartCoroutine(Utils.DoOverTime(0.7f, delegate(float dt)
            {
                scale = gtransform.localScale;
                scale.x = Mathf.Lerp(minScale, maxScale, dt);
                scale.y = scale.x;
                gtransform.localScale = scale;
            }, null));
        }
    }
}
