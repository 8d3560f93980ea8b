/*
 * Feeds time values to each target's material: Update sends the current time every frame, and
 * bloom stamps start times 0.1 seconds apart.
 */
using UnityEngine;

public class Bloomer2 : MonoBehaviour {
    bool animate;

    public SpriteRenderer[] targetRenderers;

    public void bloom(){
        for (int i = 0; i < targetRenderers.Length; i++){
            targetRenderers[i].material.SetFloat("kt", Time.time + i*0.1f);
        }
    }

    void Update(){
        foreach(var sr in targetRenderers){
            sr.material.SetFloat("unityTime", Time.time);
        }
    }
}
