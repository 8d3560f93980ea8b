/*
 * Measures round-trip latency on a persistent GameObject and forces a close when a ping goes
 * unanswered. While HandleOpen has flagged the connection open and RTD is set, the coroutine
 * started by StartPing calls RTD once per interval. Each positive reply is averaged into
 * latencyMs; when no reply arrives, it raises OnPingTimeout and runs ForceClose. HandleClose
 * pauses pinging without ending the coroutine, and StopPing ends it.
 */
using System;
using System.Collections;
using System.Threading;
using System.Timers;
using UnityEngine;

public class ReconnectionWrapper : MonoBehaviour {
    private int _latencyMs = 0;
    private int pingInterval = 5000;
    private bool isConnected = false;

    public int latencyMs {
        get {
            return _latencyMs;
        }
        // Every assignment raises OnLatencyUpdated, even when the value is unchanged.
        private set {
            _latencyMs = value;
            if(this.OnLatencyUpdated != null) {
                this.OnLatencyUpdated(value);
            }
        }
    }

    public Action<Action<int>> RTD;
    public Action ForceClose;
    public Action OnPingTimeout;
    public Action<int> OnLatencyUpdated;

    public static ReconnectionWrapper Create(int pingIntervalMs = 5000)
    {
        var go = new GameObject("ReconnectionWrapper");
        var wrapper = go.AddComponent<ReconnectionWrapper>();
        wrapper.pingInterval = pingIntervalMs;
        DontDestroyOnLoad(go);
        return wrapper;
    }

    public void HandleClose()
    {
        isConnected = false;
    }

    public void HandleOpen()
    {
        isConnected = true;
    }

    public void StartPing()
    {
        StartCoroutine(ping());
    }

    IEnumerator ping()
    {
        while (true) {
            if (RTD != null && isConnected) {
                int? result = null;
                var time = Time.unscaledTime;
                RTD((delay) => {
                    // Only the first reply to a ping is kept.
                    if(!result.HasValue) {
                        result = delay;
                    }
                });

                // With the default 5000 ms, this waits 5 s of unscaled real time, so a reply
                // arriving later counts as a timeout.
                yield return new WaitForSecondsRealtime(this.pingInterval / 1000f);
                while((Time.unscaledTime - time) * 1000 < this.pingInterval && !result.HasValue) {
                    yield return null;
                }

                if(!result.HasValue) {
                    result = this.pingInterval;
                    if(this.OnPingTimeout != null) {
                        OnPingTimeout();
                    }

                    if(ForceClose != null) {
                        Debug.Log("Ping timeout, Force-Closing the socket");
                        // ForceClose runs on a background thread so that the coroutine and the
                        // main thread do not wait on it.
                        var thread = new Thread(() => ForceClose());
                        thread.IsBackground = true;
                        thread.Start();
                    }

                } else if(result.HasValue && result.Value > 0) {
                    // A reply is averaged with the previous value; for example, 100 ms and a 60 ms
                    // reply give 80 ms. Replies of 0 or less are ignored.
                    latencyMs = (latencyMs + result.Value ) / 2;
                }
            }
            
            yield return null;
        }
    }
    
    public void StopPing()
    {
        StopAllCoroutines();
    }
    
    public void Dispose()
    {
        Destroy(gameObject);
    }
}
