/*
 * Pulses the target's alpha between minAlpha and maxAlpha; PingPong repeats every 2/speed seconds.
 * A target that is neither SpriteRenderer nor Graphic is left unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class FadeEffect : MonoBehaviour
{
    public Component target;

    public float minAlpha = 0f;
    public float maxAlpha = 1f;
    public float speed = 1f;

    void Update()
    {
        Color c = getColor();
        c.a = Mathf.Lerp(minAlpha, maxAlpha, Mathf.PingPong(Time.time * speed, 1f));
        setColor(c);
    }

    void setColor(Color c)
    {
        if (target is SpriteRenderer)
        {
            (target as SpriteRenderer).color = c;
        }
        else if (target is Graphic)
        {
            (target as Graphic).color = c;
        }
    }

    Color getColor()
    {
        if (target is SpriteRenderer)
        {
            return (target as SpriteRenderer).color;
        }
        else if (target is Graphic)
        {
            return (target as Graphic).color;
        }

        return Color.white;
    }
}
