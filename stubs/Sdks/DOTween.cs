// Stand-in of the DOTween SDK (DG.Tweening): tweens interpolated over frames, sequences, loops, easing and callbacks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// DOTween's Ease has many more curves, such as Sine, Cubic, Expo, Elastic, Bounce and Back.
    /// This stub offers only these four plus Unset, and Easing.Evaluate handles just these.
    /// </summary>
    public enum Ease { Unset, Linear, InQuad, OutQuad, InOutQuad }

    public enum LoopType { Restart, Yoyo, Incremental }

    /// <summary>
    /// DOTween's RotateMode also has WorldAxisAdd and LocalAxisAdd. This stub has only the two
    /// modes that DORotate handles.
    /// </summary>
    public enum RotateMode { Fast, FastBeyond360 }

    public delegate void TweenCallback();

    /// <summary>
    /// A tween: waits its delay, then plays one loop of LoopDuration seconds per loop, the eased time
    /// handed to Render. Stand-alone tweens are driven by DOTween.Tick; sequenced ones by their sequence.
    /// </summary>
    public abstract class Tween
    {
        internal object target;
        internal float delay;
        internal int loops = 1;                 // -1: forever
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = Ease.Unset;
        internal bool isRelative;
        internal TweenCallback onComplete;
        internal bool active = true;
        internal bool isSequenced;
        internal bool started;
        internal float elapsed;                 // time since the tween was created (includes the delay)
        internal bool completeFired;            // for sequenced tweens: OnComplete fired in the current loop

        internal abstract float LoopDuration { get; }
        internal abstract Ease DefaultEase { get; }
        /// <summary>Captures start values (first time the tween is reached).</summary>
        internal abstract void Startup();
        /// <summary>Shows the state at time <paramref name="t"/> (0..LoopDuration, already eased) of loop <paramref name="loop"/>.</summary>
        internal abstract void Render(float t, int loop);
        internal abstract bool TargetDestroyed();
        internal virtual void OnKilled() { }

        internal int FiniteLoops => loops < 0 ? 1 : loops;
        /// <summary>Delay plus all loops; infinite for endless loops of a stand-alone tween.</summary>
        internal float FullDuration => loops < 0 && !isSequenced ? float.PositiveInfinity : delay + LoopDuration * FiniteLoops;

        /// <summary>Moves the tween to <paramref name="position"/> seconds after its creation.</summary>
        internal void Goto(float position)
        {
            if (position < delay)
            {
                if (started) RenderLoopTime(0, 0);
                return;
            }
            if (!started) { started = true; Startup(); }
            float p = position - delay, d = LoopDuration;
            int count = isSequenced ? FiniteLoops : loops;
            if (d <= 0) { RenderLoopTime(d, Math.Max(0, count - 1)); return; }
            int loop = (int)Math.Floor(p / d);
            float local = p - loop * d;
            if (count >= 0 && loop >= count) { loop = count - 1; local = d; }
            RenderLoopTime(local, loop);
        }

        private void RenderLoopTime(float local, int loop)
        {
            float d = LoopDuration;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) local = d - local;
            float t = d <= 0 ? d : d * Easing.Evaluate(ease == Ease.Unset ? DefaultEase : ease, local / d);
            Render(t, loop);
        }

        internal void FireComplete()
        {
            if (onComplete == null) return;
            try { onComplete(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Advances a stand-alone tween; false once it is finished or killed.</summary>
        internal bool Advance(float dt)
        {
            if (!active) return false;
            if (TargetDestroyed()) { Kill(); return false; }
            elapsed += dt;
            if (elapsed < delay) return true;
            Goto(elapsed);
            if (!active) return false;             // killed by a callback
            if (elapsed >= FullDuration)
            {
                active = false;
                OnKilled();
                FireComplete();
                return false;
            }
            return true;
        }

        internal void CompleteNow()
        {
            if (!active || loops < 0) return;
            elapsed = FullDuration;
            Goto(elapsed);
            active = false;
            OnKilled();
            FireComplete();
        }

        public void Kill(bool complete = false)
        {
            if (complete) CompleteNow();
            if (!active) return;
            active = false;
            OnKilled();
        }
    }

    /// <summary>A tween of one value between a start read from the target and an end value.</summary>
    public abstract class Tweener : Tween { }

    internal sealed class ValueTweener<T> : Tweener
    {
        private readonly Func<T> getter;
        private readonly Action<T> setter;
        private readonly T endValue;
        private readonly float duration;
        private readonly Func<T, T, float, T> lerp;
        private readonly Func<T, T, T> add;
        private readonly Func<T, T, T> subtract;
        private readonly Func<T, T, T> adjustEnd;   // (start, end) → end actually tweened to (e.g. shortest rotation)
        private T from, to;

        public ValueTweener(object target, Func<T> getter, Action<T> setter, T endValue, float duration,
            Func<T, T, float, T> lerp, Func<T, T, T> add, Func<T, T, T> subtract, Func<T, T, T> adjustEnd = null)
        {
            this.target = target; this.getter = getter; this.setter = setter; this.endValue = endValue;
            this.duration = duration; this.lerp = lerp; this.add = add; this.subtract = subtract; this.adjustEnd = adjustEnd;
        }

        internal override float LoopDuration => duration;
        /// <summary>
        /// OutQuad is DOTween's default ease as well, but here it is fixed, because this stub has
        /// no DOTween.defaultEaseType setting to change it.
        /// </summary>
        internal override Ease DefaultEase => Ease.OutQuad;

        internal override void Startup()
        {
            from = getter();
            to = isRelative ? add(from, endValue) : endValue;
            if (adjustEnd != null) to = adjustEnd(from, to);
        }

        internal override void Render(float t, int loop)
        {
            T a = from, b = to;
            if (loopType == LoopType.Incremental && loop > 0)
            {
                T change = subtract(to, from);
                for (int i = 0; i < loop; i++) { a = add(a, change); b = add(b, change); }
            }
            setter(duration <= 0 ? b : lerp(a, b, t / duration));
        }

        internal override bool TargetDestroyed() => target is UnityEngine.Object o && o == null;
    }

    /// <summary>Tweens placed on a time line, played as one tween.</summary>
    public sealed class Sequence : Tween
    {
        private sealed class Item { public Tween tween; public float start; }

        private readonly List<Item> items = new List<Item>();
        private float duration;
        private float lastAppendStart;
        private int renderedLoop = -1;

        internal override float LoopDuration => duration;
        internal override Ease DefaultEase => Ease.Linear;
        internal override void Startup() { }

        private Sequence Add(Tween tween, float start)
        {
            if (tween == null || tween == this) return this;
            DOTween.Unregister(tween);
            tween.isSequenced = true;
            if (tween.loops < 0) tween.loops = 1;
            items.Add(new Item { tween = tween, start = start });
            duration = Math.Max(duration, start + tween.FullDuration);
            return this;
        }

        public Sequence Append(Tween t) { lastAppendStart = duration; return Add(t, duration); }
        public Sequence Join(Tween t) => Add(t, lastAppendStart);
        public Sequence AppendInterval(float interval) { duration += interval; return this; }

        public Sequence PrependInterval(float interval)
        {
            foreach (var item in items) item.start += interval;
            lastAppendStart += interval;
            duration += interval;
            return this;
        }

        internal override void Render(float t, int loop)
        {
            if (renderedLoop >= 0 && loop != renderedLoop)
            {
                // finish the loop that was playing before going into the new one
                if (loopType != LoopType.Yoyo || renderedLoop % 2 == 0) RenderTime(duration);
                else RenderTime(0);
                foreach (var item in items) item.tween.completeFired = false;
            }
            renderedLoop = loop;
            RenderTime(t);
        }

        private void RenderTime(float t)
        {
            // back to front: tweens not reached yet at time t go back to their start
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (t < item.start && item.tween.started) { item.tween.Goto(0); item.tween.completeFired = false; }
            }
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (t < item.start) continue;
                float full = item.tween.FullDuration;
                float local = Math.Min(t - item.start, full);
                item.tween.Goto(local);
                if (local >= full && !item.tween.completeFired)
                {
                    item.tween.completeFired = true;
                    item.tween.FireComplete();
                }
            }
        }

        internal override bool TargetDestroyed()
        {
            foreach (var item in items) if (item.tween.TargetDestroyed()) return true;
            return false;
        }

        internal override void OnKilled()
        {
            foreach (var item in items) item.tween.active = false;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            if (!t.started) t.loops = loops == 0 ? 1 : loops < 0 ? -1 : loops;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loopType = loopType;
            return t.SetLoops(loops);
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (!t.started) t.delay = Math.Max(0, delay);
            return t;
        }

        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween
        {
            if (!t.started) t.isRelative = isRelative;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }

    public static class DOTween
    {
        private static readonly List<Tween> running = new List<Tween>();

        public static Sequence Sequence()
        {
            var s = new Sequence();
            Register(s);
            return s;
        }

        internal static T Register<T>(T tween) where T : Tween
        {
            running.Add(tween);
            SdkStandIns.SdkRunner.Ensure();
            return tween;
        }

        internal static void Unregister(Tween tween) => running.Remove(tween);

        /// <summary>Advances every stand-alone tween (called once a frame by the runner).</summary>
        internal static void Tick(float deltaTime)
        {
            var now = running.ToArray();
            foreach (var tween in now)
            {
                bool alive;
                try { alive = tween.Advance(deltaTime); }
                catch (Exception e) { Debug.LogException(e); alive = false; tween.active = false; }
                if (!alive) running.Remove(tween);
            }
        }

        internal static int KillByTarget(object target, bool complete)
        {
            int n = 0;
            foreach (var tween in running.ToArray())
            {
                if (!tween.active || !ReferenceEquals(tween.target, target)) continue;
                tween.Kill(complete);
                running.Remove(tween);
                n++;
            }
            return n;
        }
    }

    internal static class Easing
    {
        public static float Evaluate(Ease ease, float x)
        {
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            switch (ease)
            {
                case Ease.Linear: return x;
                case Ease.InQuad: return x * x;
                case Ease.OutQuad: return x * (2 - x);
                case Ease.InOutQuad: return x < 0.5f ? 2 * x * x : -1 + (4 - 2 * x) * x;
                default: return x * (2 - x);
            }
        }
    }

    /// <summary>The DO… shortcuts the game uses.</summary>
    public static class ShortcutExtensions
    {
        private static float LerpF(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// DOTween's DOAnchorPos and DOAnchorPosY also take an optional snapping flag that rounds
        /// the tweened values to integers. This stub has no such parameter, so values always stay
        /// fractional.
        /// </summary>
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            return DOTween.Register(new ValueTweener<Vector2>(target,
                () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration,
                (a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b));
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration)
        {
            return DOTween.Register(new ValueTweener<float>(target,
                () => target.anchoredPosition.y,
                v => { var p = target.anchoredPosition; p.y = v; target.anchoredPosition = p; },
                endValue, duration, LerpF, (a, b) => a + b, (a, b) => a - b));
        }

        /// <summary>Rotates to the given euler angles (world rotation). Fast takes the shortest way on each
        /// axis; FastBeyond360 turns through the full difference, so 360 is a whole turn.</summary>
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Func<Vector3, Vector3, Vector3> adjust = null;
            if (mode == RotateMode.Fast)
                adjust = (a, b) => new Vector3(a.x + Mathf.DeltaAngle(a.x, b.x), a.y + Mathf.DeltaAngle(a.y, b.y), a.z + Mathf.DeltaAngle(a.z, b.z));
            return DOTween.Register(new ValueTweener<Vector3>(target,
                () => target.eulerAngles, v => target.rotation = Quaternion.Euler(v), endValue, duration,
                (a, b, t) => a + (b - a) * t, (a, b) => a + b, (a, b) => a - b, adjust));
        }

        /// <summary>Kills the running tweens whose target is this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.KillByTarget(target, complete);
    }
}
