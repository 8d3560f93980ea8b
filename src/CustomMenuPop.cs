/*
 * Holds an action and an IgnoreCustom flag for other code to read.
 */
using UnityEngine;

public class CustomMenuPop : MonoBehaviour
{
    public System.Action popAction;
    public bool IgnoreCustom;

}
