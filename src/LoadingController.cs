/*
 * Cycles the target image through frames at framesPerSecond, derived from elapsed time.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingController : MonoBehaviour {
	public Image target;

	public Sprite[] frames;
	public int framesPerSecond = 15;
 
	void Update() {
		var index = (int)(Time.time * framesPerSecond) % frames.Length;
		target.sprite = frames[index];
	}
}
