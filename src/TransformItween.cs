/*
 * Base stepper for transform tweens. play resets the state, each Update passes the running time to
 * Manager, and that time is stored until a subclass clears autoChange.
 */
using UnityEngine;

public class TransformItween
{
    protected bool autoChange;
    protected float changeSpeed;
    protected AnimationCurve changeCurve;
    protected float timer;
    protected bool fix;
    protected Vector2 from = Vector2.zero;
    protected Vector2 to = Vector2.zero;

    protected Transform refTransform;

    public bool Update()
    {
        if (autoChange)
        {
            timer = Manager(timer);
        }
        // True while the tween is still running. The Itween loop keeps stepping until this returns
        // false.
        return autoChange;
    }

    protected virtual float Manager(float time)
    {
        return time;
    }

    public void play()
    {
        timer = 0;
        // Clearing fix makes the subclass capture a fresh start point on the next step.
        fix = false;
        autoChange = true;
    }

    public void setDestination(Vector2 pos)
    {
        to = pos;
    }

    public void setAnimationCurve(AnimationCurve curve)
    {
        changeCurve = curve;
    }

    public void setSpeed(float speed)
    {
        changeSpeed = speed;
    }
}
