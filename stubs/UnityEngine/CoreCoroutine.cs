// Stand-in for Unity's coroutine types (YieldInstruction, Coroutine, WaitForSeconds, AsyncOperation) and the stepping of running coroutines once per frame after Update.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    /// <summary>Handle of a running coroutine; yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal object m_wait;
        internal int m_waitFrame;
        internal double m_waitUntil;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_root = routine;
            m_stack.Push(routine);
        }

        internal void Stop()
        {
            m_done = true;
            CoroutineRunner.Forget(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>A background operation; coroutines yielding it resume once isDone. Stand-ins finish it with Complete().</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool m_isDone;
        private float m_progress;

        public bool isDone => m_isDone;

        internal void Complete()
        {
            m_isDone = true;
            m_progress = 1f;
        }
    }

    internal static class CoroutineRunner
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Forget(Coroutine co)
        {
            s_running.Remove(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (ReferenceEquals(co.m_owner, owner))
                {
                    co.Stop();
                }
            }
        }

        /// <summary>Resumes every coroutine whose wait is over (called once per frame after Update).</summary>
        internal static void StepAll()
        {
            foreach (Coroutine co in s_running.ToArray())
            {
                if (co.m_done)
                {
                    continue;
                }
                if (!co.m_owner || !co.m_owner.gameObject.activeInHierarchy)
                {
                    co.Stop();
                    continue;
                }
                if (Ready(co))
                {
                    Advance(co);
                }
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (Time.frameCount <= co.m_waitFrame)
            {
                return false;
            }
            switch (co.m_wait)
            {
                case WaitForSeconds _:
                    return Time.s_time >= co.m_waitUntil - 1e-7;
                case AsyncOperation op:
                    return op.isDone;
                // Any other yielded value resumes on the next frame. That includes null, a
                // Coroutine handle and WaitForEndOfFrame. Unity waits for a yielded Coroutine to
                // finish and resumes WaitForEndOfFrame at the end of the same frame.
                default:
                    return true;
            }
        }

        // Runs the innermost routine until it yields something to wait for; finished nested routines hand back to their parent at once.
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    EngineLoop.ReportException(e);
                    co.Stop();
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!more)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0)
                    {
                        co.Stop();
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_stack.Push(nested);
                    continue;
                }
                co.m_wait = yielded;
                co.m_waitFrame = Time.frameCount;
                if (yielded is WaitForSeconds w)
                {
                    co.m_waitUntil = Time.s_time + w.m_Seconds;
                }
                return;
            }
        }
    }
}
