// Stand-in helper shared by the SDK stand-ins (no SDK of its own): a hidden object that runs their per-frame work.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SdkStandIns
{
    /// <summary>
    /// Created on first use and kept across scenes. Each Update it advances the DOTween stand-in
    /// by Time.deltaTime and runs the callbacks the other stand-ins queued for "the next frame".
    /// </summary>
    public sealed class SdkRunner : MonoBehaviour
    {
        private static SdkRunner instance;
        private static readonly object gate = new object();
        private static List<Action> queued = new List<Action>();

        /// <summary>Makes sure the runner exists (call from the main thread).</summary>
        public static void Ensure()
        {
            if (instance != null) return;
            var go = new GameObject("[SDK stand-ins]");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<SdkRunner>();
        }

        /// <summary>Runs the action on the main thread during the next frame's Update.</summary>
        public static void NextFrame(Action action)
        {
            if (action == null) return;
            lock (gate) queued.Add(action);
            Ensure();
        }

        private void Update()
        {
            DG.Tweening.DOTween.Tick(Time.deltaTime);

            List<Action> now;
            lock (gate)
            {
                if (queued.Count == 0) return;
                now = queued;
                queued = new List<Action>();
            }
            foreach (var action in now)
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
