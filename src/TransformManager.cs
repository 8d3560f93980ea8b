/*
 * Drives the Itween on the same object between waypoints. path, movementSpeed and movementCurve
 * are parallel arrays read at the same index, and each call sets the destination, duration and
 * curve, then restarts the tween. activate is called before play, which the Itween coroutine's
 * first end-of-frame wait allows.
 */
using UnityEngine;

[RequireComponent(typeof(Itween))]
public class TransformManager : MonoBehaviour
{
    private Itween t;

    [Header("Position")]
    public Transform[] path;
    public float[] movementSpeed;
    public AnimationCurve[] movementCurve;

    void OnEnable()
    {
        if (t == null)
            t = GetComponent<Itween>();
    }

    /// <summary>
    /// وضعیت انجام حرکت
    /// </summary>
    /// <returns></returns>
    public bool GetOnWork()
    {
        return t.enabled;
    }
    
    public void SetMovement(int index, bool status,System.Action onEnd = null)
    {
        // The guard returns early when called before OnEnable has found the Itween.
        if (t == null) return;
        // This always overwrites the pending callback, so passing null clears any earlier one.
        t.nextStep(onEnd);
        // status true switches the object off once the move ends.
        t.activate(status);
        t.refPositionTween.setDestination(path[index].position);
        t.refPositionTween.setSpeed(movementSpeed[index]);
        t.refPositionTween.setAnimationCurve(movementCurve[index]);
        t.refPositionTween.play();
    }

    public void SetMovement(int index)
    {
        // Keeps the object active and leaves any pending callback in place.
        t.activate(false);
        t.refPositionTween.setDestination(path[index].position);
        t.refPositionTween.setSpeed(movementSpeed[index]);
        t.refPositionTween.setAnimationCurve(movementCurve[index]);
        t.refPositionTween.play();
    }

    /// <summary>
    /// از یک مکان به یک مکان دیگر حرکت می کند
    /// </summary>
    public void SetMovementFromTo(int indexFrom, int indexTo, System.Action action = null)
    {
        t.activate(false);
        // Teleports to the start waypoint before play, so the tween begins from there. Speed and
        // curve come from the destination index.
        t.transform.position = path[indexFrom].position;
        if(action != null) { t.nextStep(action); }
        t.refPositionTween.setDestination(path[indexTo].position);
        t.refPositionTween.setSpeed(movementSpeed[indexTo]);
        t.refPositionTween.setAnimationCurve(movementCurve[indexTo]);
        t.refPositionTween.play();
    }

    /// <summary>
    /// از یک مکان به یک مکان دیگر حرکت می کند
    /// </summary>
    public void SetMovementFromToPosition(int indexFrom, Vector2 target, System.Action action = null)
    {
        t.activate(false);
        
        if (action != null) { t.nextStep(action); }
        t.transform.position = path[indexFrom].position;
        t.refPositionTween.setDestination(target);
        // Speed and curve come from the start index, since the target is a free position.
        t.refPositionTween.setSpeed(movementSpeed[indexFrom]);
        t.refPositionTween.setAnimationCurve(movementCurve[indexFrom]);
        t.refPositionTween.play();
    }

    /// <summary>
    /// از یک مکان به یک مکان دیگر حرکت می کند با سرعت دلخواه
    /// </summary>
    public void SetMovementFromToPositionWithSpeed(int indexFrom, Vector2 target, float speed)
    {
        t.activate(false);

        t.transform.position = path[indexFrom].position;
        t.refPositionTween.setDestination(target);
        // The given speed is a duration in seconds, as in PositionTween. The pending callback is
        // left unchanged.
        t.refPositionTween.setSpeed(speed);
        t.refPositionTween.setAnimationCurve(movementCurve[indexFrom]);
        t.refPositionTween.play();
    }
}
