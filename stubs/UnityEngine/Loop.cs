// Stand-in for Unity's player loop, Time and Debug: written from how the mod and the game's stand-in
// use them. Loop.Frame is the one call the host makes per frame: it advances Time, runs Start,
// FixedUpdate in 0.02 s steps with the physics step, Update, coroutines, LateUpdate, OnGUI and
// then the destroys queued during the frame; behaviours run in their scripts' execution order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float realtimeSinceStartup => s_frameTime;
        public static int frameCount { get; internal set; }

        internal static float s_frameTime;
    }

    public static class Loop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<float, Action>> s_later = new List<KeyValuePair<float, Action>>();

        /// <summary>The exceptions the frame loop caught and logged, as Unity logs them and goes on.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static void Register(MonoBehaviour b) { s_behaviours.Add(b); }

        internal static void StartCoroutine(Coroutine co)
        {
            // Like Unity, the routine runs at once up to its first yield.
            if (Step(co)) s_coroutines.Add(co);
        }

        internal static void Later(float seconds, Action a)
        {
            s_later.Add(new KeyValuePair<float, Action>(Time.time + seconds, a));
        }

        /// <summary>Runs frames for the given span of game time.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            float end = Time.s_frameTime + seconds - dt * 0.5f;
            while (Time.s_frameTime < end) Frame(dt);
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.s_frameTime += dt;
            Input.BeginFrame();

            foreach (MonoBehaviour b in s_behaviours.ToList())
            {
                if (b.m_destroyed || b.m_started || !b.isActiveAndEnabled) continue;
                b.m_started = true;
                Messages.Send(b, "Start");
            }

            Time.deltaTime = Time.fixedDeltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.s_frameTime + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                foreach (MonoBehaviour b in Live()) Messages.Send(b, "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }

            Time.time = Time.s_frameTime;
            Time.deltaTime = dt;
            foreach (MonoBehaviour b in Live()) Messages.Send(b, "Update");
            RunCoroutines();
            RunLater();
            foreach (MonoBehaviour b in Live()) Messages.Send(b, "LateUpdate");
            IMGUI.Frame(() => { foreach (MonoBehaviour b in Live()) Messages.Send(b, "OnGUI"); });
            Object.FlushDestroys();
            s_behaviours.RemoveAll(b => b.m_destroyed);
        }

        // In the order of their scripts' DefaultExecutionOrder (0 without one), then as they woke.
        private static List<MonoBehaviour> Live()
        {
            return s_behaviours.Where(b => !b.m_destroyed && b.m_started && b.isActiveAndEnabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToList())
            {
                if (co.Owner == null || !co.Owner.isActiveAndEnabled) { s_coroutines.Remove(co); continue; }
                if (Time.time < co.WaitUntil) continue;
                if (!Step(co)) s_coroutines.Remove(co);
            }
        }

        // Advances a routine to its next yield; false once it has finished.
        private static bool Step(Coroutine co)
        {
            try
            {
                while (co.Stack.Count > 0)
                {
                    IEnumerator top = co.Stack.Peek();
                    if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                    object y = top.Current;
                    if (y is WaitForSeconds w) { co.WaitUntil = Time.time + w.Seconds; return true; }
                    if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                    co.WaitUntil = 0f;
                    return true;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            return false;
        }

        private static void RunLater()
        {
            foreach (var kv in s_later.ToList())
            {
                if (Time.time < kv.Key) continue;
                s_later.Remove(kv);
                kv.Value();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }

    // Unity's messages (Awake, Update, OnGUI, ...) are found by name, whatever their access.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            if (target.m_destroyed) return;
            MethodInfo m = Find(target.GetType(), message);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (s_cache.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_cache[(type, message)] = m;
            return m;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }

        public static void LogException(Exception e)
        {
            Loop.Errors.Add(e);
            Console.WriteLine("Exception: " + e);
        }
    }
}
