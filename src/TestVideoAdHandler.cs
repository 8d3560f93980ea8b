/*
 * Handler that synchronously reports every ad request as ready and every playback as successful,
 * with no error message.
 */
using System;
using UnityEngine;

public class TestVideoAdHandler : BaseVideoAdHandler
{
    public override void Init()
    {
        Debug.Log("Initialized TestVideoAdHandler");
    }

    public override void RequestAd(float timeout, Action<bool> onResult)
    {
        onResult(true);
    }
    public override void Play(Action<bool, string> onResult)
    {
        onResult(true, null);
    }
}
