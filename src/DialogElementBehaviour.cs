/*
 * Base for dialog element views. Dialog.Init calls Init on each clone, and this default does
 * nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogElementBehaviour : MonoBehaviour {
    public virtual void Init(DialogElement elem)
    {

    }
}
