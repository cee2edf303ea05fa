// Stand-in for Unity's player loop and Time: EngineLoop is driven by the host (Step/Run) and sends the
// script messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time;
        internal static double s_fixedTime;
        internal static double s_unscaledTime;
        internal static float s_deltaTime;
        internal static float s_unscaledDeltaTime;
        internal static int s_frameCount;
        internal static bool s_inFixedStep;
        private static float s_timeScale = 1f;
        private static float s_fixedDeltaTime = 0.02f;

        /// <summary>Scaled seconds since the loop started (the fixed-step time inside FixedUpdate).</summary>
        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);

        /// <summary>Scaled length of this frame (fixedDeltaTime inside FixedUpdate).</summary>
        public static float deltaTime => s_inFixedStep ? s_fixedDeltaTime : s_deltaTime;

        public static float fixedDeltaTime
        {
            get => s_fixedDeltaTime;
            set => s_fixedDeltaTime = Math.Max(0.0001f, value);
        }

        public static int frameCount => s_frameCount;

        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = Math.Max(0f, value);
        }
    }

    /// <summary>The frame loop the host drives. One Step is one rendered frame.</summary>
    public static class EngineLoop
    {
        private static readonly List<Component> s_components = new List<Component>();
        private static int s_deadComponents;
        private static readonly List<Component> s_pendingStart = new List<Component>();
        private static readonly List<(Object obj, double due)> s_destroyQueue = new List<(Object, double)>();
        private static readonly List<Exception> s_exceptions = new List<Exception>();
        private static bool s_inStep;

        /// <summary>Raised each frame after FixedUpdate and before the Update messages.</summary>
        public static event Action BeforeUpdate;

        /// <summary>
        /// One frame: advance Time; pending Awake/OnEnable already ran on activation, so run pending Start; FixedUpdate
        /// for each elapsed 0.02 s step; BeforeUpdate; Update; coroutines; LateUpdate; OnGUI; then due destroys.
        /// </summary>
        public static void Step(float dt = 1f / 60f)
        {
            if (s_inStep)
            {
                throw new InvalidOperationException("EngineLoop.Step cannot be called from inside a frame.");
            }
            if (dt < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(dt));
            }
            s_inStep = true;
            try
            {
                Time.s_frameCount++;
                Time.s_unscaledDeltaTime = dt;
                Time.s_unscaledTime += dt;
                // deltaTime is dt times timeScale with no upper limit, so a long Step moves
                // Time.time by the whole amount. Unity caps this with Time.maximumDeltaTime, which
                // is a third of a second by default.
                Time.s_deltaTime = dt * Time.timeScale;
                Time.s_time += Time.s_deltaTime;

                RunStarts();

                // Every fixed step that has fallen due runs here, with no limit on how many. For
                // example, Step(1f) with fixedDeltaTime 0.02 and timeScale 1 runs 50 FixedUpdate
                // passes. Unity stops catching up at maximumDeltaTime.
                while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7)
                {
                    Time.s_fixedTime += Time.fixedDeltaTime;
                    Time.s_inFixedStep = true;
                    try
                    {
                        Broadcast(m => m.FixedUpdate);
                    }
                    finally
                    {
                        Time.s_inFixedStep = false;
                    }
                }

                Action before = BeforeUpdate;
                if (before != null)
                {
                    foreach (Action handler in before.GetInvocationList())
                    {
                        try
                        {
                            handler();
                        }
                        catch (Exception e)
                        {
                            ReportException(e);
                        }
                    }
                }

                Broadcast(m => m.Update);
                CoroutineRunner.StepAll();
                Broadcast(m => m.LateUpdate);

                try
                {
                    GUI.BeginFrame();
                }
                catch (Exception e)
                {
                    ReportException(e);
                }
                // OnGUI is sent once per frame in this stub. Unity calls OnGUI several times per
                // frame, once for each GUI event such as Layout and Repaint.
                Broadcast(m => m.OnGUI);

                ProcessDestroyQueue();
            }
            finally
            {
                s_inStep = false;
            }
        }

        /// <summary>Steps frames of <paramref name="dt"/> until <paramref name="seconds"/> (unscaled) have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            if (dt <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(dt));
            }
            int frames = (int)Math.Ceiling(seconds / dt - 1e-4);
            for (int i = 0; i < frames; i++)
            {
                Step(dt);
            }
        }

        internal static void RegisterComponent(Component c)
        {
            s_components.Add(c);
        }

        internal static void ComponentDestroyed()
        {
            s_deadComponents++;
            if (s_deadComponents > 64 && s_deadComponents * 2 > s_components.Count)
            {
                s_components.RemoveAll(c => c.m_coreDestroyed);
                s_deadComponents = 0;
            }
        }

        internal static void QueueStart(Component c)
        {
            if (!s_pendingStart.Contains(c))
            {
                s_pendingStart.Add(c);
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            s_destroyQueue.Add((obj, Time.s_time + Math.Max(0f, delay)));
        }

        internal static void ReportException(Exception e)
        {
            s_exceptions.Add(e);
            Debug.LogException(e);
        }

        private static void RunStarts()
        {
            for (int round = 0; round < 100 && s_pendingStart.Count > 0; round++)
            {
                Component[] batch = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                foreach (Component c in batch)
                {
                    if (c.m_coreDestroyed || c.m_coreStarted || !c.CoreMessagesEnabled || !c.m_coreGameObject.activeInHierarchy)
                    {
                        // Not ready: Activate queues it again when it is enabled/activated.
                        continue;
                    }
                    c.m_coreStarted = true;
                    object result = Lifecycle.Send(c, Lifecycle.For(c.GetType()).Start);
                    if (result is IEnumerator routine && c is MonoBehaviour mb && !mb.m_coreDestroyed && mb.gameObject.activeInHierarchy)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }
        }

        private static void Broadcast(Func<Lifecycle.Messages, MethodInfo> pick)
        {
            Component[] snapshot = s_components.ToArray();
            foreach (Component c in snapshot)
            {
                if (c.m_coreDestroyed || !c.m_coreStarted)
                {
                    continue;
                }
                MethodInfo m = pick(Lifecycle.For(c.GetType()));
                if (m == null || !c.CoreMessagesEnabled || !c.m_coreGameObject.activeInHierarchy)
                {
                    continue;
                }
                Lifecycle.Send(c, m);
            }
        }

        private static void ProcessDestroyQueue()
        {
            for (int round = 0; round < 100; round++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_destroyQueue.Count; i++)
                {
                    if (s_destroyQueue[i].due <= Time.s_time + 1e-7)
                    {
                        due.Add(s_destroyQueue[i].obj);
                        s_destroyQueue.RemoveAt(i);
                        i--;
                    }
                }
                if (due.Count == 0)
                {
                    return;
                }
                foreach (Object o in due)
                {
                    if (o)
                    {
                        Lifecycle.DestroyNow(o);
                    }
                }
            }
        }
    }

    /// <summary>Message lookup and the activation / destruction rules shared by GameObject, Behaviour and the loop.</summary>
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public MethodInfo Awake;
            public MethodInfo OnEnable;
            public MethodInfo Start;
            public MethodInfo Update;
            public MethodInfo FixedUpdate;
            public MethodInfo LateUpdate;
            public MethodInfo OnGUI;
            public MethodInfo OnDisable;
            public MethodInfo OnDestroy;
        }

        private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (!s_cache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnGUI = Find(type, "OnGUI"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                };
                s_cache[type] = m;
            }
            return m;
        }

        // Most derived parameterless instance method of that name, private or inherited.
        private static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters)
                {
                    return m;
                }
            }
            return null;
        }

        internal static object Send(Object target, MethodInfo m)
        {
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                EngineLoop.ReportException(e.InnerException ?? e);
                return null;
            }
        }

        /// <summary>Component's object is active: Awake once, OnEnable if enabled, and queue Start.</summary>
        internal static void Activate(Component c)
        {
            if (c.m_coreDestroyed || c is Transform)
            {
                return;
            }
            Messages m = For(c.GetType());
            if (!c.m_coreAwoken)
            {
                c.m_coreAwoken = true;
                Send(c, m.Awake);
                if (c.m_coreDestroyed || !c.m_coreGameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (c.CoreMessagesEnabled && !c.m_coreEnableSent)
            {
                c.m_coreEnableSent = true;
                Send(c, m.OnEnable);
                if (c.m_coreDestroyed)
                {
                    return;
                }
            }
            if (!c.m_coreStarted && c.CoreMessagesEnabled)
            {
                EngineLoop.QueueStart(c);
            }
        }

        internal static void SendDisable(Component c)
        {
            if (c.m_coreEnableSent)
            {
                c.m_coreEnableSent = false;
                Send(c, For(c.GetType()).OnDisable);
            }
        }

        private static void Deactivate(Component c)
        {
            SendDisable(c);
            if (c is MonoBehaviour mb)
            {
                CoroutineRunner.StopAll(mb);
            }
        }

        /// <summary>Called after activeSelf or the parent changed: wakes or disables the subtree when its state flipped.</summary>
        internal static void HierarchyActivityChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now != wasActive)
            {
                Propagate(go, now);
            }
        }

        internal static void ActivateTree(GameObject root)
        {
            if (root.activeInHierarchy)
            {
                Propagate(root, true);
            }
        }

        private static void Propagate(GameObject go, bool active)
        {
            foreach (Component c in go.m_coreComponents.ToArray())
            {
                if (active)
                {
                    if (go.activeInHierarchy)
                    {
                        Activate(c);
                    }
                }
                else
                {
                    Deactivate(c);
                }
            }
            foreach (Transform child in go.transform.m_coreChildren.ToArray())
            {
                if (child.m_coreGameObject.m_coreActiveSelf && !child.m_coreDestroyed)
                {
                    Propagate(child.m_coreGameObject, active);
                }
            }
        }

        internal static void WakeScriptable(ScriptableObject so)
        {
            Messages m = For(so.GetType());
            Send(so, m.Awake);
            if (!so.m_coreDestroyed)
            {
                so.m_coreEnableSent = true;
                Send(so, m.OnEnable);
            }
        }

        /// <summary>Destroys now: OnDisable, then OnDestroy (for components that woke), then marks dead.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_coreDestroyed || obj.m_coreDestroying)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. Destroy the GameObject instead.");
                    break;
                case Component c:
                    Component dependant = Dependant(c);
                    if (dependant != null)
                    {
                        Debug.LogError("Can't remove " + c.GetType().Name + " because " + dependant.GetType().Name + " depends on it");
                        break;
                    }
                    c.m_coreDestroying = true;
                    Deactivate(c);
                    if (c.m_coreAwoken)
                    {
                        Send(c, For(c.GetType()).OnDestroy);
                    }
                    c.m_coreGameObject.m_coreComponents.Remove(c);
                    c.CoreMarkDestroyed();
                    EngineLoop.ComponentDestroyed();
                    break;
                case ScriptableObject so:
                    so.m_coreDestroying = true;
                    if (so.m_coreEnableSent)
                    {
                        so.m_coreEnableSent = false;
                        Send(so, For(so.GetType()).OnDisable);
                    }
                    Send(so, For(so.GetType()).OnDestroy);
                    so.CoreMarkDestroyed();
                    break;
                default:
                    obj.m_coreDestroying = true;
                    Send(obj, For(obj.GetType()).OnDestroy);
                    obj.CoreMarkDestroyed();
                    break;
            }
        }

        // Another live component on the same object whose [RequireComponent] needs c (and that c is the only one of).
        private static Component Dependant(Component c)
        {
            GameObject go = c.m_coreGameObject;
            foreach (Component other in go.m_coreComponents)
            {
                if (ReferenceEquals(other, c) || other.m_coreDestroyed || other.m_coreDestroying)
                {
                    continue;
                }
                foreach (Type required in RequireComponent.RequiredBy(other.GetType()))
                {
                    if (required.IsInstanceOfType(c) && CountOf(go, required) < 2)
                    {
                        return other;
                    }
                }
            }
            return null;
        }

        private static int CountOf(GameObject go, Type type)
        {
            int n = 0;
            foreach (Component c in go.m_coreComponents)
            {
                if (type.IsInstanceOfType(c) && !c.m_coreDestroyed && !c.m_coreDestroying)
                {
                    n++;
                }
            }
            return n;
        }

        private static void DestroyGameObject(GameObject go)
        {
            MarkDestroying(go);
            if (go.activeInHierarchy)
            {
                DisableTree(go);
            }
            SendDestroyTree(go);
            MarkTreeDestroyed(go);
            Transform parent = go.transform.m_coreParent;
            if (!(parent is null))
            {
                parent.m_coreChildren.Remove(go.transform);
            }
        }

        private static void MarkDestroying(GameObject go)
        {
            go.m_coreDestroying = true;
            foreach (Transform child in go.transform.m_coreChildren)
            {
                MarkDestroying(child.m_coreGameObject);
            }
        }

        private static void DisableTree(GameObject go)
        {
            foreach (Component c in go.m_coreComponents.ToArray())
            {
                Deactivate(c);
            }
            foreach (Transform child in go.transform.m_coreChildren.ToArray())
            {
                if (child.m_coreGameObject.m_coreActiveSelf)
                {
                    DisableTree(child.m_coreGameObject);
                }
            }
        }

        private static void SendDestroyTree(GameObject go)
        {
            foreach (Component c in go.m_coreComponents.ToArray())
            {
                if (c.m_coreAwoken && !c.m_coreDestroyed)
                {
                    c.m_coreDestroying = true;
                    Send(c, For(c.GetType()).OnDestroy);
                }
            }
            foreach (Transform child in go.transform.m_coreChildren.ToArray())
            {
                SendDestroyTree(child.m_coreGameObject);
            }
        }

        private static void MarkTreeDestroyed(GameObject go)
        {
            foreach (Component c in go.m_coreComponents.ToArray())
            {
                if (!c.m_coreDestroyed)
                {
                    c.CoreMarkDestroyed();
                    EngineLoop.ComponentDestroyed();
                }
            }
            foreach (Transform child in go.transform.m_coreChildren.ToArray())
            {
                MarkTreeDestroyed(child.m_coreGameObject);
            }
            go.CoreMarkDestroyed();
        }
    }
}
