/*
 * Animates a six-sided die through a roll and drives its hover scale and shadow. startRoll sets it
 * spinning freely, and setRollValue then picks the resting orientation for the result. Update
 * turns the die toward that orientation and calls finishedRoll once it arrives. showTouchable sets
 * scale and shadow targets that Update eases toward every frame. showCaseRoll runs an endless slow
 * spin for display, and for the changeColor type also cycles the material through team colours on
 * a coroutine hosted by Menu.Instance.
 */
using System.Collections;
using UnityEngine;

public class DieController : MonoBehaviour
{
    public DieController.Type type;

    public int rolledValue;

    /// <summary>
    /// Multiplied by speed this gives the settling rate, 8 * 100 = 800 degrees per second.
    /// </summary>
    private int speed = 8;
    private int speedMultiplier = 100;
    public bool rotating;
    public bool waitingOnDice;

    /// <summary>
    /// The Euler orientation Update settles toward once waitingOnDice is false; it is set only by
    /// setRollValue.
    /// </summary>
    private Vector3 toRot = new Vector3(0, 0, 0);

    // Rolled Results Rotations
    private Vector3 rot1 = new Vector3(270, 0, 0);
    private Vector3 rot2 = new Vector3(0, 0, 0);
    private Vector3 rot3 = new Vector3(0, 270, 0);
    private Vector3 rot4 = new Vector3(0, 90, 0);
    private Vector3 rot5 = new Vector3(0, 180, 0);
    private Vector3 rot6 = new Vector3(90, 0, 0);

    public Vector3 randomRotation = new Vector3(150, 300, 60);

    public Material changeColorMat;
    public ParticleSystem finishRolllParticle;

    private Vector3 defaultScale = Vector3.one;
    private Vector3 targetScale = Vector3.one;

    private float scaleFactor;

    private Vector3 targetShadowScale = Vector3.one;
    /// <summary>
    /// Update compares only the x component against this, so a target differing only in y or z is
    /// not applied.
    /// </summary>
    private Vector3 targetShadowPosition = Vector3.one;
    [HideInInspector]
    public Transform currentShadow;
    [HideInInspector]
    public bool ignoreTargetScale;

    private Coroutine changeColorRoutine;
    /// <summary>
    /// Stores the factor that showTouchable multiplies the default scale by; call it before
    /// showTouchable(true), or the target scale becomes zero.
    /// </summary>
    public void init(float scaleFactor, int teamIndex)
    {
        this.scaleFactor = scaleFactor;
    }

    public void appear(int teamIndex)
    {
        if (type == Type.changeColor)
        {
            changeColorMat.color = ColorSetter.getTeamColor(teamIndex);
        }
    }

    private void Start()
    {
        defaultScale = transform.localScale;
        targetScale = defaultScale;

        showTouchable(false);
    }

    private void Update()
    {
        if (rotating)
        { 
            if (type == Type.cubic || type == Type.cubicSharpEdged || type == Type.cubicOnFire || type == Type.changeColor || type == Type.cubicWithThrowParticle)
            {
                // While waiting for a result the die spins freely at randomRotation * speed
                // degrees per second on each axis.
                if (waitingOnDice)
                {
                    transform.Rotate(randomRotation * Time.deltaTime * speed);
                }
                else
                {
                    // The Euler angles are compared as reported by the transform, in the 0 to 360
                    // range, which is why the targets use 270 rather than -90.
                    if (Vector3.Distance(transform.eulerAngles, toRot) > 0.05f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.Euler(toRot.x, toRot.y, toRot.z), Time.deltaTime * speed * speedMultiplier);
                    else
                    {
                        transform.rotation = Quaternion.Euler(toRot.x, toRot.y, toRot.z);
                        rotating = false;
                        // Runs exactly once per roll, because rotating is cleared first and Update
                        // skips this block afterwards.
                        finishedRoll();
                    }
                }
            }
        } 

        if (!ignoreTargetScale && !Mathf.Approximately(transform.localScale.x, targetScale.x))
        {
            // Moves a fixed fraction of the remaining gap each frame, so the approach slows as it
            // nears the target; at 60 fps that is about 0.17 of the gap per frame.
            transform.localScale = Vector3.Lerp(transform.localScale, targetScale, Time.deltaTime * 10f);
        }

        if (currentShadow != null)
        {
            if (!Mathf.Approximately(currentShadow.localScale.x, targetShadowScale.x))
            {
                currentShadow.localScale = Vector3.Lerp(currentShadow.localScale, targetShadowScale, Time.deltaTime * 10f);
            }
            if (!Mathf.Approximately(currentShadow.position.x, targetShadowPosition.x))
            {
                currentShadow.position = Vector3.Lerp(currentShadow.position, targetShadowPosition, Time.deltaTime * 10f);
            }
        }
    }

    public void startRoll()
    {
        rotating = true; waitingOnDice = true;

        if (type == Type.cubic || type == Type.cubicOnFire || type == Type.changeColor)
        {
            // Each of x and y picks a positive or negative spin direction with equal chance, and z
            // gets a smaller signed spin.
            randomRotation = new Vector3((Random.Range(0, 2) < 1) ? Random.Range(120, 180) : Random.Range(-120, -180), (Random.Range(0, 2) < 1) ? Random.Range(150, 300) : Random.Range(-150, -300), Random.Range(-90, 90));
        }
        else if (type == Type.cubicSharpEdged)
        {
            int rand = Random.Range(70, 120);
            // Using the same value on all three axes gives this type a uniform tumble.
            randomRotation = new Vector3(rand, rand, rand);
        }
    }

    public void finishedRoll()
    {
        if (type == Type.cubicWithThrowParticle)
        {
            ParticleSystem.EmissionModule em = finishRolllParticle.emission;
            em.rate = new ParticleSystem.MinMaxCurve(10f);
            // Rolling a six (rot6) gives a denser burst: 120 instead of 10.
            if (toRot == rot6)
                em.rate = new ParticleSystem.MinMaxCurve(120f);

            finishRolllParticle.Play();
        }
    }

    public void showTouchable(bool state)
    {
        // With state true and scaleFactor 1.2, a default scale of 1 grows to 1.2; with state false
        // it returns to the default.
        targetScale = state ? defaultScale * scaleFactor : defaultScale;
        targetShadowScale = state ? new Vector3(0.7f, 0.7f, 0.7f) : new Vector3(0.6f, 0.6f, 0.6f);
        targetShadowPosition = state ? new Vector3(-0.7f, -1.5f, -2.04f) : new Vector3(-0.252f, -1.01f, -2.04f);
    }

    // Types
    public enum Type
    {
        cubic,
        cubicSharpEdged,
        cubicOnFire,
        changeColor,
        other,
        cubicWithThrowParticle
    }

    public void setRollValue(int val)
    {
        rolledValue = val;
        // Clearing this switches Update from free spinning to settling toward toRot.
        waitingOnDice = false;

        switch (val)
        {
            case 1:
                toRot = rot1;
                break;
            case 2:
                toRot = rot2;
                break;
            case 3:
                toRot = rot3;
                break;
            case 4:
                toRot = rot4;
                break;
            case 5:
                toRot = rot5;
                break;
            case 6:
                toRot = rot6;
                break;
            // Values outside 1 to 6 leave toRot at its previous target, but waitingOnDice is
            // already cleared, so the die settles there.
            default:
                return;
        }
    }

    public void showCaseRoll(bool status = true)
    {
        // This slow fixed spin replaces any random roll rotation. Because waitingOnDice stays
        // true, the die never settles and finishedRoll is not called.
        rotating = status; waitingOnDice = status; randomRotation = new Vector3(6, 14, 4);

        if (type == Type.changeColor)
        {
            // The coroutine runs on Menu.Instance rather than on this object. Its handle is kept
            // so that the routine is started at most once and can be stopped here or in OnDestroy.
            if (status && changeColorRoutine == null)
                changeColorRoutine = Menu.Instance.StartCoroutine(changeColor(0.5f));
            else if (!status && changeColorRoutine != null)
            {
                Menu.Instance.StopCoroutine(changeColorRoutine);
                changeColorRoutine = null;
            }
        }
    }

    private void OnDestroy()
    {
        if (changeColorRoutine != null && Menu.Instance != null)
            Menu.Instance.StopCoroutine(changeColorRoutine);
    }

    IEnumerator changeColor(float timeOut)
    {
        int teamIndex = 0;
        while (true)
        {
            changeColorMat.color = ColorSetter.getTeamColor(teamIndex);
            yield return new WaitForSeconds(timeOut);
            // Cycles team indices 0, 1, 2, 3 and wraps back to 0, changing every timeOut seconds.
            if (++teamIndex == 4)
                teamIndex = 0;
        }
    }

    public void playDieRoll()
    {
        AudioManager.PlayDieRoll();
    }

    public void playExistanceSFX()
    {
    }
}
