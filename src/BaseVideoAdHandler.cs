/*
 * Base component for video ad providers: Create spawns a GameObject carrying the chosen subclass,
 * and the virtual methods answer that no ad is available and that playing fails with a localized
 * message.
 */
using System;
using UnityEngine;

public class BaseVideoAdHandler : MonoBehaviour
{
    [HideInInspector]
    public string Provider;

    public static BaseVideoAdHandler Create<T>(string provider) where T : BaseVideoAdHandler
    {
        GameObject obj = new GameObject(typeof(T).Name);
        // The handler object survives scene loads, so one created at startup stays usable
        // everywhere.
        DontDestroyOnLoad(obj);
        var comp = obj.AddComponent<T>();
        comp.Provider = provider;

        return comp;
    }

    public virtual void Init()
    {
        Debug.Log("BaseVideoAdProvider.Init");
    }

    public virtual void RequestAd(float timeout, Action<bool> onResult)
    {
        onResult(false);
    }
    
    public virtual void Play(Action<bool,string> onResult)
    {
        onResult(false, Localize.Get("Not implemented"));
    }
}
