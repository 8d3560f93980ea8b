/*
 * Sweeps a UI element across its parent once. bloom activates the object, puts it at the parent's
 * right edge and lerps x to the mirrored value over time. It then destroys or deactivates the
 * object. OnDisable destroys the object unless the last bloom call asked to keep it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Bloomer : MonoBehaviour {
    bool keepAlive;

    [ContextMenu("1")]
    public void test(){
        bloom();
    }

    public void bloom(GameObject parent = null, float time = 1f, bool destroyAfter = false){
        if (parent == null){
            // With no parent given, this transform's parent is used, so the object must have one.
            parent = this.gameObject.transform.parent.gameObject;
        }

        keepAlive = !destroyAfter;
        this.gameObject.SetActive(true);
        StartCoroutine(bloomEffect(parent.transform as RectTransform, time, destroyAfter));
    }

    IEnumerator bloomEffect(RectTransform parent, float time, bool destroyAfter){
        RectTransform rt = transform as RectTransform;
        Vector2 pos = rt.anchoredPosition;
        // Example: a parent xMax of 200 gives a sweep from x 200 to x -200.
        pos.x = parent.rect.xMax;
        rt.anchoredPosition = pos;

        float startX = pos.x;

        yield return StartCoroutine(Utils.DoOverTime(time, delegate (float t)
        {
            pos.x = Mathf.Lerp(startX, -startX, t);
            rt.anchoredPosition = pos;
        }, delegate
        {
            pos.x = -startX;
            rt.anchoredPosition = pos;
            if(destroyAfter){
                Destroy(this.gameObject);
            }
            else{
                this.gameObject.SetActive(false);
            }
        }));
    }

    void OnDisable(){
        if (!keepAlive){
            Destroy(this.gameObject);
        }
    }
}
