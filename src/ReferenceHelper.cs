/*
 * Exposes inspector-assigned arrays of buttons, texts and images on one component, with no
 * behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using EvvodexUnity;
using APIConnector;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using DG.Tweening;

public class ReferenceHelper : MonoBehaviour
{
    public Button[] buttons;
    public Text[] texts;
    public Image[] images;
}
