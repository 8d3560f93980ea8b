/*
 * Places the object at the from transform on Start. animate then blends scale, position and
 * rotation toward to over a span of 1 through Utils.DoOverTime. When that ends, it sets
 * Menu.transitMenu and asks Initializer to load the menu.
 */
using System;
using UnityEngine;

public class testScript : MonoBehaviour
{
    private Vector3 pos;
    private Vector3 scale;
    private Vector3 rot;
    public Transform from, to;
    private static Action wx;


    void Start()
    {
        init();
    }

    public void init()
    {
        gameObject.transform.localScale = from.localScale;
        gameObject.transform.position = from.position;
        gameObject.transform.rotation = from.rotation;
    }

    public void animate()
    {
        StartCoroutine(Utils.DoOverTime(1, t =>
        {
            gameObject.transform.localScale = Vector3.Lerp(from.localScale, to.localScale, t);
            gameObject.transform.position = Vector3.Lerp(from.position, to.position, t);
            transform.rotation = Quaternion.Lerp(from.rotation, to.rotation, t);
        }, () =>
        {
            Menu.transitMenu = true;
            Initializer.instance.loadMenu(false);
        }, false));

    }
}
