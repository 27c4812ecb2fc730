// Stand-in for UnityEngine coroutines: Coroutine, YieldInstruction, WaitForSeconds,
// WaitForSecondsRealtime, WaitForEndOfFrame, CustomYieldInstruction and the
// scheduler the frame loop drives (resumes after Update; WaitForEndOfFrame after LateUpdate).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each coroutine keeps a stack of enumerators that Advance runs to its next yield, recording
    /// what it waits on; RunFrame and RunEndOfFrame, called by the frame loop, use that record to
    /// resume it, while a yielded IEnumerator is pushed on the stack and run in place.
    /// </summary>
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, Routine }

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_YieldFrame;
        internal float m_ResumeTime;
        internal Coroutine m_WaitingOn;

        internal Coroutine() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) Reset();
                return wait;
            }
        }

        public override void Reset() { m_WaitUntilTime = -1f; }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Active = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Active.Add(c);
            Advance(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Stack.Clear();
            c.m_Owner?.m_Coroutines.Remove(c);
        }

        internal static void StopAll(MonoBehaviour mb)
        {
            if (mb.m_Coroutines.Count == 0) return;
            foreach (var c in mb.m_Coroutines.ToArray()) Stop(c);
        }

        // Runs the coroutine until its next yield. A yielded IEnumerator (custom yield instructions
        // included) runs nested at once; when it ends the parent continues in the same frame.
        static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, c.m_Owner);
                    Stop(c);
                    return;
                }
                if (c.m_Done) return;
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0)
                    {
                        Stop(c);
                        ResumeWaiters(c);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                c.m_YieldFrame = Time.frameCount;
                c.m_WaitingOn = null;
                switch (y)
                {
                    case WaitForSeconds w:
                        c.m_Wait = Coroutine.Wait.Seconds;
                        c.m_ResumeTime = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        c.m_Wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case Coroutine other:
                        c.m_Wait = Coroutine.Wait.Routine;
                        c.m_WaitingOn = other;
                        return;
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    default:
                        c.m_Wait = Coroutine.Wait.Frame;
                        return;
                }
            }
        }

        // A coroutine that yielded this one continues as soon as it completes.
        static void ResumeWaiters(Coroutine finished)
        {
            foreach (var w in s_Active.ToArray())
                if (!w.m_Done && w.m_Wait == Coroutine.Wait.Routine && w.m_WaitingOn == finished && OwnerAlive(w)) Advance(w);
        }

        static bool OwnerAlive(Coroutine c) => c.m_Owner != null && !c.m_Owner.m_Destroyed && c.m_Owner.gameObject.IsLive;

        // After Update: resumes coroutines waiting a frame, for seconds or for another coroutine.
        internal static void RunFrame()
        {
            foreach (var c in s_Active.ToArray())
            {
                if (c.m_Done) continue;
                if (!OwnerAlive(c)) { Stop(c); continue; }
                if (c.m_YieldFrame >= Time.frameCount) continue;
                switch (c.m_Wait)
                {
                    case Coroutine.Wait.Frame:
                        Advance(c);
                        break;
                    case Coroutine.Wait.Seconds:
                        if (Time.time >= c.m_ResumeTime) Advance(c);
                        break;
                    case Coroutine.Wait.Routine:
                        if (c.m_WaitingOn == null || c.m_WaitingOn.m_Done) Advance(c);
                        break;
                }
            }
            s_Active.RemoveAll(c => c.m_Done);
        }

        // After LateUpdate: resumes WaitForEndOfFrame waits (including ones yielded this frame).
        internal static void RunEndOfFrame()
        {
            foreach (var c in s_Active.ToArray())
            {
                if (c.m_Done || c.m_Wait != Coroutine.Wait.EndOfFrame) continue;
                if (!OwnerAlive(c)) { Stop(c); continue; }
                Advance(c);
            }
            s_Active.RemoveAll(c => c.m_Done);
        }
    }
}
