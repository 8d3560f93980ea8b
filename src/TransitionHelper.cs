/*
 * Plays a menu out-and-in transition across a set of TransformManagers. Closing records each
 * transform's position, starts SetMovement(0, false) on each, and deactivates disableMenu once
 * every one reports done. Opening moves each one back to its recorded position. Second-step
 * transforms only start after the last main transform arrives, and action runs after every
 * movement has completed.
 */
using System.Collections.Generic;
using UnityEngine;

public class TransitionHelper : MonoBehaviour
{
    public TransformManager[] allTransforms;
    public TransformManager[] secondStepTransforms;


    /// <summary>
    /// Makes a repeated close call do nothing, so the saved positions are not overwritten with
    /// off-screen ones.
    /// </summary>
    public bool alreadyOut;

    /// <summary>
    /// Filled on close and used as targets on open. An open with nothing saved captures the current
    /// positions first.
    /// </summary>
    List<Vector2> openPositions = new List<Vector2>();

    public void transit(bool status = false, GameObject disableMenu = null, System.Action action = null)
    {
        if (!status) // transit closing
        {
            if (alreadyOut) return;

            alreadyOut = true;

            openPositions.Clear();

            int endCount = 0;
            int transformCount = allTransforms.Length; //count transforms on transit close

            foreach (var t in allTransforms)
            {
                openPositions.Add(t.gameObject.transform.position);
                t.SetMovement(0, false, () =>
                {
                    // The shared counter reaches transformCount only in the last completion
                    // callback. A null disableMenu just counts.
                    if (++endCount == transformCount && disableMenu != null)
                    {
                        disableMenu.SetActive(false);
                    }
                });
            }
        }
        else //transit opening
        {
            alreadyOut = false;

            AudioManager.PlayMenuTransition();

            if (openPositions.Count == 0)
            {
                foreach (var t in allTransforms)
                {
                    openPositions.Add(t.gameObject.transform.position);
                }
            }

            int endCount = 0;
            // For example, 4 main transforms and 2 second-step ones call action after the sixth
            // callback.
            int transformCount = openPositions.Count + secondStepTransforms.Length; //count transforms on transit open

            System.Action checkAndCall = () =>
            {
                if (++endCount == transformCount)
                {
                    action?.Invoke();
                }
            };

            for (int i = 0; i < openPositions.Count; i++)
            {
                // openPositions[i] is paired with allTransforms[i]. The last main transform's
                // arrival triggers the second step, after those transforms are snapped to the
                // start of their path.
                if(secondStepTransforms.Length != 0 && i == openPositions.Count-1)
                {
                    foreach (var tr in secondStepTransforms)
                    {
                        tr.transform.position = tr.path[0].position;
                    }

                    allTransforms[i].SetMovementFromToPosition(0, openPositions[i], () => {
                        checkAndCall();
                        foreach (var tr in secondStepTransforms)
                        {
                            tr.SetMovementFromTo(0, 1, checkAndCall);
                        }
                    });
                }
                else
                {
                    allTransforms[i].SetMovementFromToPosition(0, openPositions[i], checkAndCall);
                }
            }

        }
    }

    /// <summary>
    /// Exposes an opening transition in the component's Inspector context menu, with no menu to
    /// disable and no callback.
    /// </summary>
    [ContextMenu("back")]
    public void back()
    {
        transit(true);
    }
}
