/*
 * Switches a set of UI graphics between one shared gray material and each graphic's own default
 * material, and can disable a button while grayed. All of this is driven by the GrayOut property
 * setter. Because of ExecuteInEditMode, the component also runs in the editor.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class GrayoutEffect : MonoBehaviour {

	[HideInInspector]
	[SerializeField]
	private bool componentAdded = false;
	
	public Material grayMaterial;
    public Graphic target;
    public Graphic[] additionalTargets;
    public Button buttonToBeUninteractable;

    private bool _grayOut = false;
	public bool GrayOut {
        get
        {
            return _grayOut;
        }
        set
        {
            // Each assignment reapplies the materials even when the value is unchanged. Target and
            // every element of additionalTargets must be assigned, since none of them is
            // null-checked.
            _grayOut = value;
            if (value) {
                target.material = grayMaterial;

                foreach (Graphic grayableTarget in additionalTargets)
                {
                    grayableTarget.material = grayMaterial;
                }
                if (buttonToBeUninteractable != null)
                {
                    buttonToBeUninteractable.interactable = false;
                }
            }
            else
            {
                // Restoring uses defaultMaterial, so any custom material set before graying is not
                // brought back. The button is made interactable no matter what its state was
                // before.
                target.material = target.defaultMaterial;
                foreach (Graphic grayableTarget in additionalTargets)
                {
                    grayableTarget.material = grayableTarget.defaultMaterial;
                }
                if (buttonToBeUninteractable != null)
                {
                    buttonToBeUninteractable.interactable = true;
                }
            }

        }
    }
}
