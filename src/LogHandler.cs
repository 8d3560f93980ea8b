/*
 * Holds one inspector-set width value, default 20.
 */
using UnityEngine;

public class LogHandler : MonoBehaviour
{
    public float scrollBarWidth = 20;
}
