using UnityEngine;

/// <summary>
/// A star with the points a move earned, rising from the piece and fading out
/// </summary>
public class ScoreFadeObject : MonoBehaviour
{
    public PersianText amountText;
    public SpriteRenderer star;
    public float duration = 1f;
    public float rise = 1f;

    public void Init(Transform target, int amount)
    {
        StopAllCoroutines();
        gameObject.SetActive(true);
        amountText.text = "+" + amount;
        var start = target.position;
        transform.position = start;
        StartCoroutine(Utils.DoOverTime(duration, t =>
        {
            transform.position = start + Vector3.up * rise * t;
            var color = star.color;
            color.a = 1 - t;
            star.color = color;
        }, () => gameObject.SetActive(false)));
    }
}
