/*
 * Sets the target frame rate at start: 45 in low-battery mode, otherwise 60.
 */
using UnityEngine;
using UnityEngine.UI;

public class FrameRateSetter : MonoBehaviour
{
	void Start()
	{
        Application.targetFrameRate = Legacy.Config.isLowBatteryMode ? 45 : 60;
	}
}
