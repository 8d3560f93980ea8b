/*
 * Tweens a transform's x and y from wherever it is when the move starts toward the destination,
 * following an animation curve, with z kept unchanged.
 */
using UnityEngine;

public class PositionTween : TransformItween
{
    public PositionTween(Transform trans)
    {
        refTransform = trans;
    }

    protected override float Manager(float time)
    {
        // changeSpeed is the move's duration in seconds. With 2 and a frame time of 0.02, time
        // grows by 0.01 per frame, so it reaches 1 after 100 frames.
        time += (Time.deltaTime) / changeSpeed;
        float y = changeCurve.Evaluate(time);
        float z = refTransform.position.z;
        // The start point is captured on the first step after play, so a position set just before
        // play becomes the origin.
        if (!fix)
        {
            from = new Vector3(refTransform.position.x, refTransform.position.y, z);
            fix = true;
        }
        float dX = to.x - from.x;
        float dY = to.y - from.y;
        refTransform.position = new Vector3(from.x + y * dX, from.y + y * dY, z);
        // The tween stops only once the curve evaluates to exactly 1.
        if (y == 1) autoChange = false;
        return time;
    }

    public void OnDrawGizmos()
    {
        Gizmos.color = Color.blue;
        Gizmos.DrawLine(from, to);
    }
}
