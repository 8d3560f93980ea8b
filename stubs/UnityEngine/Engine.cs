// Stand-in of the Unity engine (UnityEngine): the engine core (registry, lifecycle, destruction, coroutines, frame loop).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        static int nextHandle;
        internal readonly int handle = Interlocked.Increment(ref nextHandle);
        internal readonly string name;
        internal readonly int buildIndex;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal SceneData(string name, int buildIndex) { this.name = name; this.buildIndex = buildIndex; }
    }

    // The lifecycle messages of a script type, found by reflection as Unity does (any visibility, up the class chain).
    internal sealed class ScriptInfo
    {
        /// <summary>
        /// No FixedUpdate is looked up, so that message never runs in this stub, unlike Unity,
        /// which calls it on every fixed timestep.
        /// </summary>
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationPause, OnApplicationFocus, OnApplicationQuit;
        static readonly ConcurrentDictionary<Type, ScriptInfo> cache = new ConcurrentDictionary<Type, ScriptInfo>();

        internal static ScriptInfo Of(Type t) => cache.GetOrAdd(t, type => new ScriptInfo
        {
            Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
            Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), OnDisable = Find(type, "OnDisable"),
            OnDestroy = Find(type, "OnDestroy"), OnApplicationQuit = Find(type, "OnApplicationQuit"),
            OnApplicationPause = Find(type, "OnApplicationPause", true), OnApplicationFocus = Find(type, "OnApplicationFocus", true),
        });

        static MethodInfo Find(Type type, string name, bool boolArg = false)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition || m.IsAbstract) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || (boolArg && ps.Length == 1 && ps[0].ParameterType == typeof(bool))) return m;
                }
            return null;
        }
    }

    internal static class Engine
    {
        internal static SceneData ActiveScene = new SceneData("", -1);
        internal static SceneData DontDestroyScene = new SceneData("DontDestroyOnLoad", -1);
        internal static int Building;
        [ThreadStatic] internal static GameObject constructingFor;

        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> timedDestroy = new List<KeyValuePair<Object, float>>();
        internal static readonly List<Action> frameChecks = new List<Action>();

        // Time.
        internal static float fixedStep;
        internal static float time, deltaTime, unscaledTime, unscaledDeltaTime, timeScale = 1f, realtime;
        internal static int frameCount;
        internal static Stopwatch clock = Stopwatch.StartNew();
        static double lastFrameSeconds;

        internal static MainThreadContext Context;
        internal static Thread MainThread;

        internal static void Reset(float step)
        {
            // Everything left from a previous run goes without running scripts.
            foreach (var go in AllRoots()) MarkDestroyed(go);
            ActiveScene = new SceneData("", -1);
            DontDestroyScene = new SceneData("DontDestroyOnLoad", -1);
            Building = 0;
            behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); timedDestroy.Clear(); frameChecks.Clear();
            fixedStep = step;
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtime = 0f;
            timeScale = 1f;
            frameCount = 0;
            clock = Stopwatch.StartNew();
            lastFrameSeconds = 0;
            MainThread = Thread.CurrentThread;
            Context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
            foreach (var t in go.transform.children) MarkDestroyed(t.gameObject);
        }

        internal static IEnumerable<GameObject> AllRoots()
        {
            foreach (var g in ActiveScene.roots.ToArray()) yield return g;
            foreach (var g in DontDestroyScene.roots.ToArray()) yield return g;
        }

        internal static IEnumerable<Object> FindObjects(Type type)
        {
            foreach (var root in AllRoots())
                foreach (var c in root.EnumerateComponentsInChildren(typeof(Component), false))
                {
                    // Asking for Object yields only GameObjects here, unlike Unity, where
                    // FindObjectsOfType(typeof(Object)) also returns components and other loaded
                    // objects.
                    if (type == typeof(GameObject) || type == typeof(Object))
                    {
                        if (c is Transform) yield return c.gameObject;
                    }
                    else if (type.IsInstanceOfType(c)) yield return c;
                }
        }

        // ---- components and activation ----

        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            if (Object.IsNull(go)) throw new NullReferenceException("The GameObject has been destroyed.");
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError($"AddComponent asking for invalid type '{type}'");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && go.GetComponent(req) == null) AddComponent(go, req, lifecycle);
            var c = CreateComponent(go, type);
            if (c is MonoBehaviour mb && lifecycle && Building == 0 && go.activeInHierarchy) Activate(mb);
            return c;
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var saved = constructingFor;
            Component c;
            constructingFor = go;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { constructingFor = saved; }
            c.gameObject = go;
            go.components.Add(c);
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            return c;
        }

        // Brings every object of the subtree to the state its active flags call for.
        internal static void RefreshActivation(GameObject go)
        {
            if (Building > 0 || go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (active && go.activeInHierarchy) Activate(mb);
                    else if (!active) Deactivate(mb, true);
                }
            foreach (var child in go.transform.children.ToArray())
                if (!child.destroyed) RefreshActivation(child.gameObject);
        }

        internal static void Activate(MonoBehaviour mb)
        {
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, ScriptInfo.Of(mb.GetType()).Awake);
            }
            if (mb.enabled && !mb.live && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.live = true;
                Call(mb, ScriptInfo.Of(mb.GetType()).OnEnable);
            }
        }

        static void Deactivate(MonoBehaviour mb, bool objectInactive)
        {
            if (objectInactive) StopCoroutines(mb, c => true);
            if (!mb.live) return;
            mb.live = false;
            Call(mb, ScriptInfo.Of(mb.GetType()).OnDisable);
        }

        internal static void RefreshEnabled(MonoBehaviour mb)
        {
            if (Building > 0 || mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Activate(mb);
            else Deactivate(mb, false);
        }

        internal static object Call(object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
        }

        internal static void CallIfDeclared(Object target, string name)
        {
            var m = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null && m.DeclaringType.Assembly != typeof(Engine).Assembly) Call(target, m);
        }

        internal static MethodInfo FindMethod(Type type, string name, object arg)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg)))) return m;
                }
            return null;
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (Object.IsNull(obj)) return;
            if (delay > 0f) timedDestroy.Add(new KeyValuePair<Object, float>(obj, time + delay));
            else if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) DisableTree(go);
                    DestroyTree(go);
                    go.transform.Detach();
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) DestroyBehaviour(mb);
                    c.destroyed = true;
                    c.gameObject.components.RemoveAll(x => ReferenceEquals(x, c));
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DisableTree(GameObject go)
        {
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb) Deactivate(mb, true);
            foreach (var t in go.transform.children.ToArray())
                if (t.gameObject.activeSelf) DisableTree(t.gameObject);
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var t in go.transform.children.ToArray()) DestroyTree(t.gameObject);
            foreach (var c in go.components.ToArray())
            {
                if (c is MonoBehaviour mb) DestroyBehaviour(mb);
                c.destroyed = true;
            }
            go.destroyed = true;
        }

        static void DestroyBehaviour(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            Deactivate(mb, true);
            if (mb.awoken) Call(mb, ScriptInfo.Of(mb.GetType()).OnDestroy);
            mb.destroyed = true;
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (Object.IsNull(go)) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            if (go.scene == DontDestroyScene) return;
            go.scene.roots.Remove(go);
            DontDestroyScene.roots.Add(go);
            SetSceneTree(go, DontDestroyScene);
        }

        static void SetSceneTree(GameObject go, SceneData s)
        {
            go.scene = s;
            foreach (var t in go.transform.children) SetSceneTree(t.gameObject, s);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string name)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine, name);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (var co in coroutines.ToArray())
                if (!co.finished && ReferenceEquals(co.owner, owner) && match(co)) co.finished = true;
        }

        static void Step(Coroutine co)
        {
            while (!co.finished)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    co.finished = true;
                    Debug.LogException(e, co.owner);
                    return;
                }
                if (co.finished) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.finished = true;
                    continue;
                }
                if (co.Wait(top.Current)) return;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.finished) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.finished = true; continue; }
                if (co.Ready(endOfFrame)) Step(co);
            }
        }

        // ---- the frame ----

        /// <summary>
        /// Makes the calling thread this engine's main thread, with its SynchronizationContext
        /// (several engines, each in its own load context, may take turns on one thread)
        /// </summary>
        internal static void MakeCurrent()
        {
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(Context);
        }

        internal static void Frame()
        {
            MakeCurrent();
            frameCount++;
            // With a positive fixed step, each frame advances time by exactly that step and Pace
            // is skipped, unlike Unity, where frame time follows the wall clock unless a capture
            // frame rate is set.
            if (fixedStep > 0f)
            {
                unscaledDeltaTime = fixedStep;
                realtime += fixedStep;
            }
            else
            {
                double now = clock.Elapsed.TotalSeconds;
                if (frameCount == 1) lastFrameSeconds = now - 1.0 / 60;
                unscaledDeltaTime = (float)Math.Min(now - lastFrameSeconds, 0.3333);
                lastFrameSeconds = now;
                realtime = (float)now;
            }
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
            Input.BeginFrame();

            foreach (var mb in behaviours.ToArray())
                if (mb.live && !mb.started && !mb.destroyed)
                {
                    mb.started = true;
                    if (Call(mb, ScriptInfo.Of(mb.GetType()).Start) is IEnumerator routine && mb.live) StartCoroutine(mb, routine, null);
                }
            foreach (var mb in behaviours.ToArray())
                if (mb.live && mb.started && !mb.destroyed) Call(mb, ScriptInfo.Of(mb.GetType()).Update);
            foreach (var check in frameChecks.ToArray()) check();
            RunCoroutines(false);
            Context.Run();
            foreach (var mb in behaviours.ToArray())
                if (mb.live && mb.started && !mb.destroyed) Call(mb, ScriptInfo.Of(mb.GetType()).LateUpdate);
            EndOfFrame();

            if (fixedStep <= 0f) Pace();
        }

        static void EndOfFrame()
        {
            RunCoroutines(true);
            for (int i = timedDestroy.Count - 1; i >= 0; i--)
                if (timedDestroy[i].Value <= time)
                {
                    ScheduleDestroy(timedDestroy[i].Key, 0f);
                    timedDestroy.RemoveAt(i);
                }
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
            SceneLoader.SwitchIfPending();
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.finished);
        }

        static void Pace()
        {
            // A non-positive targetFrameRate paces the loop to 60 frames a second here, unlike
            // Unity on desktop, where the default of -1 leaves the rate uncapped when vSync is
            // off.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double next = lastFrameSeconds + 1.0 / fps;
            double wait = next - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }

        internal static void Broadcast(Func<ScriptInfo, MethodInfo> message, object arg, bool liveOnly)
        {
            foreach (var mb in behaviours.ToArray())
                if (!mb.destroyed && (!liveOnly || mb.live)) Call(mb, message(ScriptInfo.Of(mb.GetType())), arg);
        }
    }

    // Runs continuations posted from any thread once a frame on the main thread.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state, ManualResetEventSlim done)> queue =
            new ConcurrentQueue<(SendOrPostCallback, object, ManualResetEventSlim)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state, null));
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Engine.MainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                queue.Enqueue((d, state, done));
                done.Wait();
            }
        }
        public override SynchronizationContext CreateCopy() => this;

        internal void Run()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
            {
                try { item.callback(item.state); }
                catch (Exception e) { Debug.LogException(e); }
                finally { item.done?.Set(); }
            }
        }
    }
}
