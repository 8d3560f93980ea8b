/*
 * Time-based coroutine helpers move, rotate or scale transforms, or report progress, by
 * interpolating from values captured at start toward targets. Each frame they apply either a
 * linear fraction or its square root. After the loop they snap to the exact target and then invoke
 * an optional callback. The callers must run these enumerators as Unity coroutines, for example
 * through StartCoroutine. Also here are delay and frame-wait helpers, Unix-epoch conversions for
 * DateTime, non-generic dictionary extensions and a debug cross drawer.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Events;

using UnityEngine.UI;

public static class Utils
{
    /// <summary>
    /// Each entry of targets is read at the same index as items, so targets needs at least
    /// items.Length entries. If duration is zero or negative, the loops are skipped and the items
    /// snap to their targets and the callback fires on the first step, without waiting a frame.
    /// </summary>
    public static IEnumerator MoveItems(Transform[] items, Vector3[] targets, float duration, Action onEnd = null, bool smooth = false)
    {
        // Elapsed time is measured from Time.time, which is scaled, so with Time.timeScale at 0
        // the tween stalls while frames keep passing.
        float time = Time.time;
        float t = 0;
        Vector3[] starts = new Vector3[items.Length];
        for (int i = 0; i < items.Length; i++)
            starts[i] = items[i].position;

        if (smooth)
            while (t < duration)
            {
                for (int i = 0; i < items.Length; i++)
                    items[i].position = Vector3.Lerp(starts[i], targets[i], Mathf.Sqrt(t / duration));

                // Elapsed time is updated after the yield, so the first frame shows fraction 0 and
                // the loop ends once elapsed reaches duration, before a fraction of 1 is ever
                // applied.
                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                for (int i = 0; i < items.Length; i++)
                    items[i].position = Vector3.Lerp(starts[i], targets[i], t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }

        // This final assignment lands every item exactly on its target, because the loop stops
        // short of a fraction of 1.
        for (int i = 0; i < items.Length; i++)
            items[i].position = targets[i];

        onEnd?.Invoke();
    }
    /// <summary>
    /// Single-transform version of MoveItems with the same timing, easing and snapping rules,
    /// working in world position.
    /// </summary>
    public static IEnumerator MoveItem(Transform item, Vector3 target, float duration, Action onEnd = null, bool smooth = false)
    {
        float time = Time.time;
        float t = 0;
        Vector3 start = item.position;

        if (smooth)
            while (t < duration)
            {
                item.position = Vector3.Lerp(start, target, Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                item.position = Vector3.Lerp(start, target, t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }


        item.position = target;

        onEnd?.Invoke();
    }
    /// <summary>
    /// Position and rotation are driven by the same fraction each frame, so the transform arrives
    /// at both targets on the same frame.
    /// </summary>
    public static IEnumerator MoveAndRotateItem(Transform item, Vector3 target, Quaternion targetRotation, float duration, Action onEnd = null, bool smooth = false)
    {
        float time = Time.time;
        float t = 0;
        Vector3 start = item.position;
        Quaternion startRot = item.rotation;

        if (smooth)
            while (t < duration)
            {
                item.position = Vector3.Lerp(start, target, Mathf.Sqrt(t / duration));
                item.rotation = Quaternion.Lerp(startRot, targetRotation, Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                item.position = Vector3.Lerp(start, target, t / duration);
                item.rotation = Quaternion.Lerp(startRot, targetRotation, t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }


        item.position = target;
        item.rotation = targetRotation;

        onEnd?.Invoke();
    }
    /// <summary>
    /// Only the rotation is interpolated and snapped; the position is left as it is.
    /// </summary>
    public static IEnumerator RotateItem(Transform item, Quaternion targetRotation, float duration, Action onEnd = null, bool smooth = false)
    {
        float time = Time.time;
        float t = 0;
        Vector3 pos = item.position;
        Quaternion startRot = item.rotation;

        if (smooth)
            while (t < duration)
            {
                item.rotation = Quaternion.Lerp(startRot, targetRotation, Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                item.rotation = Quaternion.Lerp(startRot, targetRotation, t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }


        item.rotation = targetRotation;

        onEnd?.Invoke();
    }
    /// <summary>
    /// WaitForSecondsRealtime ignores Time.timeScale, unlike the scaled-time tweens above, so the
    /// action still runs while the game is paused.
    /// </summary>
    public static IEnumerator DoDelayed(float delay, Action action)
    {
        yield return new WaitForSecondsRealtime(delay);

        action();
    }
    /// <summary>
    /// Works on localScale, so the target is relative to the parent's scale.
    /// </summary>
    public static IEnumerator ScaleItem(Transform item, Vector3 targetScale, float duration, Action onEnd = null, bool smooth = false)
    {
        float time = Time.time;
        float t = 0;
        Vector3 start = item.localScale;

        if (smooth)
            while (t < duration)
            {
                item.localScale = Vector3.Lerp(start, targetScale, Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                item.localScale = Vector3.Lerp(start, targetScale, t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }


        item.localScale = targetScale;

        onEnd?.Invoke();
    }
    /// <summary>
    /// onChange receives fractions from 0 up to but never equal to 1, because the loop exits first.
    /// onEnd only signals completion, and either callback may be null.
    /// </summary>
    public static IEnumerator DoOverTime(float duration, Action<float> onChange, Action onEnd = null, bool smooth = false)
    {
        float time = Time.time;
        float t = 0;

        if (smooth)
            while (t < duration)
            {
                onChange?.Invoke(Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }
        else
            while (t < duration)
            {
                onChange?.Invoke(t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.time - time;
            }

        onEnd?.Invoke();
    }
    /// <summary>
    /// Same as DoOverTime, but it is timed with Time.unscaledTime, so progress continues when
    /// Time.timeScale is 0.
    /// </summary>
    public static IEnumerator DoOverUnscaledTime(float duration, Action<float> onChange, Action onEnd = null, bool smooth = false)
    {
        float time = Time.unscaledTime;
        float t = 0;

        if (smooth)
            while (t < duration)
            {
                onChange?.Invoke(Mathf.Sqrt(t / duration));

                yield return new WaitForEndOfFrame();
                t = Time.unscaledTime - time;
            }
        else
            while (t < duration)
            {
                onChange?.Invoke(t / duration);

                yield return new WaitForEndOfFrame();
                t = Time.unscaledTime - time;
            }

        onEnd?.Invoke();
    }
    /// <summary>
    /// Polls once per frame; a zero or negative duration finishes on the first step without
    /// yielding.
    /// </summary>
    public static IEnumerator WaitForSecondsUnscaled(float duration)
    {
        float time = Time.unscaledTime;

        while (Time.unscaledTime - time < duration)
            yield return null;
    }
    /// <summary>
    /// The condition is evaluated once per frame; if it is already true, the action runs
    /// immediately on the first step.
    /// </summary>
    public static IEnumerator DoAfterCondition(Action action, Func<bool> condition)
    {
        while (!condition())
            yield return null;

        action();
    }
    /// <summary>
    /// WaitForEndOfFrame resumes at the end of the current frame, after rendering, so the action
    /// runs later in the same frame cycle and not at the start of the next one.
    /// </summary>
    public static IEnumerator DoNextFrame(Action action)
    {
        yield return new WaitForEndOfFrame();

        action();
    }
    /// <summary>
    /// A frameCount of zero or less runs the action at once; 3 waits through three end-of-frame
    /// points.
    /// </summary>
    public static IEnumerator DoAfterFrames(Action action, int frameCount)
    {
        for (int i = 0; i < frameCount; i++)
            yield return new WaitForEndOfFrame();

        action();
    }

    /// <summary>
    /// converts timestamps to DateTime objects
    /// </summary>
    /// <param name="sec">total seconds passed from 1/1/1970</param>
    public static DateTime TimeStampToDateTime(long sec) => new DateTime(1970, 1, 1).AddSeconds(sec);
    /// <summary>
    /// The epoch DateTime is built with Kind Unspecified, so the returned value has Kind
    /// Unspecified too.
    /// </summary>
    public static DateTime TimeStampMillisecondsToDateTime(long ms) => new DateTime(1970, 1, 1).AddMilliseconds(ms);

    /// <summary>
    /// Converts a DateTime object to a time stamp
    /// </summary>
    public static long ToTimeStamp(this DateTime dt) => (long)(dt - new DateTime(1970, 1, 1)).TotalSeconds;
    /// <summary>
    /// DateTime subtraction uses raw ticks regardless of Kind, and the cast truncates toward zero,
    /// so 1.9 seconds past the epoch gives 1.
    /// </summary>
    public static long ToTimeStampMilliseconds(this DateTime dt) => (long)(dt - new DateTime(1970, 1, 1)).TotalMilliseconds;

    /// <summary>
    /// Tim span formatting
    /// </summary>
    public static string ToFormattedString(this TimeSpan ts, string format)
    {
        // Adds the span to the default DateTime, which is midnight of its first day, so a zero or
        // negative span formats as that midnight. With format "HH:mm", 90 minutes gives "01:30".
        // Whole days move into the day field, so "HH" alone wraps after 24 hours.
        DateTime dt = new DateTime();
        if (ts.TotalMilliseconds > 0)
            dt = dt.AddMilliseconds(ts.TotalMilliseconds);
        return dt.ToString(format);
    }

    //dictionary extentions
    public static void UpdateValue(this System.Collections.IDictionary dct, object key, object val)
    {
        // Upsert: overwrites the value of an existing key and adds a missing one.
        if (dct.Contains(key)) dct[key] = val;
        else dct.Add(key, val);
    }
    public static object Get(this System.Collections.IDictionary dct, object key, object defaultValue)
    {
        // The default is returned only when the key is absent; a key stored with a null value
        // returns null.
        if (dct.Contains(key)) return dct[key];
        else return defaultValue;
    }

    /// <summary>
    /// Draws the two diagonals of a square centred on point, reaching len out along each axis, so
    /// with len 0.5 the cross spans one unit; both lines sit at z 0.
    /// </summary>
    public static void DebugDrawX(Vector2 point, Color? color = null, float? duration = null, float len = 0.5f)
    {
        // https://answers.unity3d.com/questions/812157/how-do-i-draw-a-x-at-a-specific-position.html
        Vector2 xStart = new Vector2(point.x - len, point.y + len);
        Vector2 xEnd = new Vector2(point.x + len, point.y - len);
        //Second line           
        Vector2 x2Start = new Vector2(point.x + len, point.y + len);
        Vector2 x2End = new Vector2(point.x - len, point.y - len);
        // A duration is used only when a color is also given; a duration without a color falls
        // through to the plain call.
        if (color != null && duration != null)
        {
            Debug.DrawLine(xStart, xEnd, color.Value, duration.Value);
            Debug.DrawLine(x2Start, x2End, color.Value, duration.Value);
        }
        else if (color != null)
        {
            Debug.DrawLine(xStart, xEnd, color.Value);
            Debug.DrawLine(x2Start, x2End, color.Value);
        }
        else
        {
            Debug.DrawLine(xStart, xEnd);
            Debug.DrawLine(x2Start, x2End);
        }
    }
}
