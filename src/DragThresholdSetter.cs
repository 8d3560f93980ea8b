/*
 * Raises the UI drag threshold in proportion to screen dpi over 160, never below its default.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragThresholdSetter : MonoBehaviour
{
    void Start()
    {
	    int defaultThreshold = EventSystem.current.pixelDragThreshold;
        EventSystem.current.pixelDragThreshold = Mathf.Max(defaultThreshold, (int)(defaultThreshold*Screen.dpi/160f));
    }
}
