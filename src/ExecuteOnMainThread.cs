/*
 * Runs actions queued from any thread on the main thread, draining the whole queue each frame in
 * Update; the object persists across scene loads.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;

public class ExecuteOnMainThread : MonoBehaviour
{
    public static readonly ConcurrentQueue<Action> RunOnMainThread = new ConcurrentQueue<Action>();

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
    }

    async void Update()
    {
        if (!RunOnMainThread.IsEmpty)
        {
            while (RunOnMainThread.TryDequeue(out var action))
            {
                if (action != null)
                {
                    action();
                }
            }
        }
    }
}
