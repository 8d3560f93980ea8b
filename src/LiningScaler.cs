/*
 * Places and scales this object once at start according to the screen's aspect ratio.
 */
using UnityEngine;

public class LiningScaler : MonoBehaviour
{
    public Vector2 MinPos;

    public Vector2 MaxPos;

    public float MinScale;

    public float MaxScale;

    public float MinRatio = 0.5625f;

    public float MaxRatio = 0.75f;

    private void Start()
    {
        float screenRatio = (float)Screen.width / Screen.height;
        // A ratio of 0.75 gives t = 0 (MinPos, MinScale) and 0.5625 gives t = 1 (MaxPos,
        // MaxScale); InverseLerp clamps ratios outside that range.
        float t = Mathf.InverseLerp(MaxRatio, MinRatio, screenRatio);
        transform.localPosition = Vector2.Lerp(MinPos, MaxPos, t);
        Vector3 localScale = transform.localScale;
        localScale.x = (localScale.y = Mathf.Lerp(MinScale, MaxScale, t));
        transform.localScale = localScale;
    }
}
