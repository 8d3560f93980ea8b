/*
 * Fades a SpriteRenderer's alpha in, out, or in, hold and out, and uses the fading flag to ignore
 * new requests while one runs. Each fade records the renderer's current color, ramps alpha between
 * zero and that color's alpha, then sets the color back. Fading out therefore hides the renderer
 * without losing its alpha for the next fade in.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorFader : MonoBehaviour
{
	public SpriteRenderer target;
	
	bool fading = false;
	
	public void FadeIn(float duration)
    {
        if (fading)
        {
            return;
        }

	    // The alpha captured here is the ramp's end point; e.g. alpha 0.8 reaches 0.4 halfway
	    // through.
	    defaultColor = target.color;
        fading = true;
		target.enabled = true;

        StartCoroutine(Utils.DoOverTime(duration,
        (float dt) =>
        {
            Color color = defaultColor;
            color.a = Mathf.Lerp(0.0f, defaultColor.a, dt);
            target.color = color;
        }

        , () =>
        {
            fading = false;
            target.color = defaultColor;
        }
        ));	

    }
	
    public void FadeOut(float duration)
    {
        if (fading)
        {
            return;
        }

        defaultColor = target.color;
        fading = true;

        StartCoroutine(Utils.DoOverTime(duration,
        (float dt) =>
        {
            Color color = defaultColor;
            color.a = Mathf.Lerp(defaultColor.a, 0.0f, dt);
            target.color = color;
        }

        , () =>
        {
            fading = false;
            // The renderer is hidden by disabling it, so restoring the color doesn't make it
            // visible again.
            target.enabled = false;
            target.color = defaultColor;
        }
        ));	

    }
	
    public void FadeInOut(float inTime, float remainTime, float outTime)
    {
        if (fading)
        {
            return;
        }

    	defaultColor = target.color;
        fading = true;
		target.enabled = true;
      	
        StartCoroutine(Utils.DoOverTime(inTime,
        (float dt) =>
        {
            Color color = defaultColor;
            color.a = Mathf.Lerp(0.0f, defaultColor.a, dt);
            target.color = color;
        }

        , () =>
        {
            target.color = defaultColor;
            // Holds fully visible for remainTime before fading out; fading stays true throughout.
            StartCoroutine(Utils.DoDelayed(remainTime, () =>
            {
                StartCoroutine(Utils.DoOverTime(outTime,
                (float dt) =>
                {
                    Color color = defaultColor;
                    color.a = Mathf.Lerp(defaultColor.a, 0.0f, dt);
                    target.color = color;
                }

                , () =>
                {
                    fading = false;
                    target.enabled = false;
                    target.color = defaultColor;
                }
                ));
            }));
        }
        ));	

    }
    Color defaultColor = Color.white;
}
