// Stand-in of the Unity engine (UnityEngine): coroutines, yield instructions and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        enum WaitKind { Frame, Seconds, EndOfFrame, Coroutine, Operation }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        WaitKind kind;
        int frame;
        float until;
        object target;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            root = routine;
            this.methodName = methodName;
            stack.Push(routine);
        }

        // Records what the coroutine waits for; false when it goes on at once.
        internal bool Wait(object y)
        {
            frame = Engine.frameCount;
            switch (y)
            {
                case WaitForSeconds w:
                    kind = WaitKind.Seconds;
                    until = Engine.time + w.seconds;
                    return true;
                case WaitForEndOfFrame _:
                    kind = WaitKind.EndOfFrame;
                    return true;
                case Coroutine c:
                    if (c.finished) return false;
                    kind = WaitKind.Coroutine;
                    target = c;
                    return true;
                case AsyncOperation op:
                    kind = WaitKind.Operation;
                    target = op;
                    return true;
                case IEnumerator nested:
                    stack.Push(nested);
                    return false;
                default:
                    kind = WaitKind.Frame;
                    return true;
            }
        }

        internal bool Ready(bool endOfFrame)
        {
            if (endOfFrame) return kind == WaitKind.EndOfFrame;
            switch (kind)
            {
                case WaitKind.Frame: return Engine.frameCount > frame;
                case WaitKind.Seconds: return Engine.frameCount > frame && Engine.time >= until;
                case WaitKind.Coroutine: return ((Coroutine)target).finished;
                case WaitKind.Operation: return ((AsyncOperation)target).isDone;
                default: return false;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        float m_Progress;

        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : m_Progress;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        internal void SetProgress(float p) => m_Progress = p;
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            var c = m_Completed;
            m_Completed = null;
            if (c == null) return;
            foreach (Action<AsyncOperation> h in c.GetInvocationList())
            {
                try { h(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
