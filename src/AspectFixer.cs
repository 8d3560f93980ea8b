/*
 * At start, on screens narrower than ReferenceRatio, zooms out an orthographic camera on this
 * object and makes a Canvas here world-space with width equal to height times the ratio.
 */
using UnityEngine;

public class AspectFixer : MonoBehaviour
{
	public Vector2 ReferenceRatio = new Vector2(9, 16);

	void Start()
	{
		float screenAspectRatio = (float)Screen.width/Screen.height;
		float myAspectRatio = ReferenceRatio.x/ReferenceRatio.y;
		if(screenAspectRatio < myAspectRatio) {
			// E.g. a 0.5625 reference on a 0.4615 screen gives a scale of about 1.22.
			float scale = myAspectRatio/screenAspectRatio;
			
			Camera camera = GetComponent<Camera>();
			if(camera != null) {
				camera.orthographicSize *= scale;
			}
			
			Canvas canvas = GetComponent<Canvas>();
			if(canvas != null) {
				canvas.renderMode = RenderMode.WorldSpace;
				RectTransform rectTransf = canvas.transform as RectTransform;
				Vector2 newSize = rectTransf.sizeDelta;
				newSize.x = newSize.y*myAspectRatio;
				rectTransf.sizeDelta = newSize;
			}
		}
	}
}
