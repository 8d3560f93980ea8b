/*
 * A single scene-wide holder of the dialog prefab, also used as the parent for opened dialogs.
 * Instance finds the object lazily if it is read before Start, and is cleared on destroy so a
 * later scene finds its own.
 */
using UnityEngine;

public class DialogContainer : MonoBehaviour {

    public Dialog dialogPrefab;

    private void Start()
    {
        _instance = this;
    }

    private static DialogContainer _instance;
    public static DialogContainer Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<DialogContainer>();
            }
            return _instance;
        }
    }

    private void OnDestroy()
    {
        _instance = null;
    }

}
