// Stand-in of the Unity engine API: the frame loop (EngineLoop, host-driven), coroutines and yield instructions, Time, Debug, Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_until;
                if (!wait) m_until = -1f;
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_until;
        internal bool m_done;
        internal bool m_endOfFrame;

        internal void Stop() { m_done = true; m_stack.Clear(); }

        // Runs the routine until its next wait; true while it is still running.
        internal void Advance()
        {
            m_wait = null;
            m_endOfFrame = false;
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    EngineLoop.Report(e);
                    Stop();
                    return;
                }
                if (m_done) return;
                if (!more) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) m_until = Time.time + ws.m_Seconds;
                if (y is WaitForEndOfFrame) m_endOfFrame = true;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) y = null;
                m_wait = y;
                return;
            }
        }

        internal bool Ready
        {
            get
            {
                switch (m_wait)
                {
                    case WaitForSeconds _: return Time.time >= m_until;
                    case CustomYieldInstruction cy: return !cy.keepWaiting;
                    case Coroutine c: return c.m_done;
                    default: return true;
                }
            }
        }
    }

    // Host-facing frame loop: one Step is one engine frame.
    public static class EngineLoop
    {
        static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_destroys = new List<(Object, float)>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        static float s_fixedAccum;

        class Invocation { public MonoBehaviour owner; public string method; public float at, rate; }

        // Exceptions thrown by engine-called methods and coroutines (they are logged and the loop goes on, as in the engine).
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static bool InFrame { get; private set; }

        public static void Step(float dt = 1f / 30f)
        {
            InFrame = true;
            try
            {
                Time.Advance(dt);
                Input.BeginFrame();
                RunDestroys(false);
                foreach (Behaviour b in s_behaviours.ToArray())
                {
                    if (!b.m_started && b.m_awake && b.isActiveAndEnabled) { b.m_started = true; Call(b, "Start"); }
                }
                s_fixedAccum += Time.deltaTime;
                float dtSave = Time.deltaTime;
                while (s_fixedAccum >= Time.fixedDeltaTime)
                {
                    s_fixedAccum -= Time.fixedDeltaTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    Each("FixedUpdate");
                }
                Time.deltaTime = dtSave;
                Each("Update");
                RunInvokes();
                ParticleSystem.StepAll(Time.deltaTime);
                foreach (Coroutine c in s_routines.ToArray())
                {
                    if (!c.m_done && !c.m_endOfFrame && c.Ready) Resume(c);
                }
                Each("LateUpdate");
                GUI.RunFrame(s_behaviours.ToArray());
                foreach (Coroutine c in s_routines.ToArray())
                {
                    if (!c.m_done && c.m_endOfFrame) Resume(c);
                }
                s_routines.RemoveAll(c => c.m_done);
                RunDestroys(false);
                Input.EndFrame();
            }
            finally
            {
                InFrame = false;
            }
        }

        // Runs a coroutine on; when it ends, those waiting for it go on in the same frame.
        static void Resume(Coroutine c)
        {
            c.Advance();
            if (!c.m_done) return;
            foreach (Coroutine w in s_routines.ToArray())
            {
                if (!w.m_done && w.m_wait == c) Resume(w);
            }
        }

        public static void Run(int frames, float dt = 1f / 30f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        public static void RunFor(float seconds, float dt = 1f / 30f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Step(dt);
        }

        // Destroys every object now and resets time and the engine's static state.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.m_destroyed && go.transform.m_parent == null) DestroyNow(go);
            }
            foreach (GameObject go in GameObject.s_all.ToArray()) if (!go.m_destroyed) DestroyNow(go);
            GameObject.s_all.Clear();
            s_behaviours.Clear();
            s_routines.Clear();
            s_destroys.Clear();
            s_invokes.Clear();
            s_fixedAccum = 0f;
            Exceptions.Clear();
            Time.Reset();
            Input.Reset();
            GUI.ResetAll();
            Graphics.ResetAll();
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Exceptions.Add(e);
            Debug.LogException(e);
        }

        internal static MethodInfo Find(Type type, string method)
        {
            if (s_methods.TryGetValue((type, method), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
            {
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            s_methods[(type, method)] = m;
            return m;
        }

        internal static void Call(Behaviour b, string method)
        {
            MethodInfo m = Find(b.GetType(), method);
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, null);
                if (r is IEnumerator e && method == "Start" && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        static void Each(string method)
        {
            foreach (Behaviour b in s_behaviours.ToArray())
            {
                if (b.m_started && b.isActiveAndEnabled && Find(b.GetType(), method) != null) Call(b, method);
            }
        }

        internal static void Register(Behaviour b) => s_behaviours.Add(b);

        // The GameObject became active in the hierarchy (or the behaviour was enabled there).
        internal static void Activate(Behaviour b)
        {
            if (!b.m_awake)
            {
                b.m_awake = true;
                Call(b, "Awake");
            }
            if (b.m_enabled && !b.m_onEnabled && !b.m_destroyed && b.gameObject.activeInHierarchy)
            {
                b.m_onEnabled = true;
                Call(b, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour b)
        {
            if (b.m_onEnabled)
            {
                b.m_onEnabled = false;
                Call(b, "OnDisable");
            }
            if (b is MonoBehaviour mb && !b.gameObject.activeInHierarchy) StopWhere(c => c.m_owner == mb);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_root = routine };
            c.m_stack.Push(routine);
            s_routines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopWhere(Predicate<Coroutine> match)
        {
            foreach (Coroutine c in s_routines) if (match(c)) c.Stop();
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float rate)
        {
            s_invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, rate = rate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string method)
        {
            s_invokes.RemoveAll(i => i.owner == owner && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour owner, string method) => s_invokes.Any(i => i.owner == owner && i.method == method);

        static void RunInvokes()
        {
            foreach (Invocation i in s_invokes.ToArray())
            {
                if (i.owner == null) { s_invokes.Remove(i); continue; }
                if (Time.time < i.at) continue;
                if (i.rate > 0f) i.at += i.rate;
                else s_invokes.Remove(i);
                Call(i.owner, i.method);
            }
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_destroys.Add((obj, Time.time + t));
        }

        static void RunDestroys(bool all)
        {
            if (s_destroys.Count == 0) return;
            var due = s_destroys.Where(d => all || d.at <= Time.time).ToList();
            s_destroys.RemoveAll(d => due.Contains(d));
            foreach (var d in due) if (!d.obj.m_destroyed) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    foreach (var (g, _) in GameObject.Snapshot(go.transform))
                    {
                        foreach (Component c in g.m_components.ToArray()) if (c is Behaviour b) Deactivate(b);
                    }
                }
                DestroyTree(go);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
            }
            else if (obj is Component comp)
            {
                if (comp is Transform) return;
                if (comp is Behaviour b)
                {
                    Deactivate(b);
                    DestroyComponent(b);
                }
                comp.m_destroyed = true;
                comp.m_gameObject?.m_components.Remove(comp);
            }
            else obj.m_destroyed = true;
        }

        static void DestroyTree(GameObject go)
        {
            foreach (Transform ch in go.transform.m_children.ToArray()) DestroyTree(ch.gameObject);
            foreach (Component c in go.m_components.ToArray())
            {
                if (c is Behaviour b) DestroyComponent(b);
                c.m_destroyed = true;
            }
            go.m_destroyed = true;
            GameObject.s_all.Remove(go);
        }

        static void DestroyComponent(Behaviour b)
        {
            if (b is MonoBehaviour mb)
            {
                StopWhere(c => c.m_owner == mb);
                CancelInvoke(mb, null);
            }
            if (b.m_awake) Call(b, "OnDestroy");
            b.m_destroyed = true;
            s_behaviours.Remove(b);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        /// <summary>
        /// Always equals Time.time here, since this stub has no scene loading; in Unity it restarts
        /// from zero when a new scene is loaded.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        /// <summary>
        /// Equal to Time.time in this stub; in Unity it is the time at which the latest FixedUpdate
        /// began, so within a frame it can lag Time.time.
        /// </summary>
        public static float fixedTime => time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // This is simulated time: it grows by the host's dt on each Step, ignores timeScale,
            // and never reads a real clock, unlike Unity's wall-clock value. So
            // WaitForSecondsRealtime counts stepped time, not elapsed time.
            realtimeSinceStartup += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Host-facing: every message logged through Debug; Echo writes them to standard error as well.
        public static event Action<LogType, string> Logged;
        public static bool Echo = true;

        static void Write(LogType type, string text)
        {
            Logged?.Invoke(type, text);
            if (Echo) System.Console.Error.WriteLine($"[Unity {type}] {text}");
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    public static class Application
    {
        /// <summary>
        /// Always true here; in Unity it is false in the editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;
        /// <summary>
        /// These properties are settable in this stub and start from fixed defaults and temp-folder
        /// paths. In Unity, isBatchMode, version, productName, persistentDataPath and dataPath are
        /// read-only and come from the build and the platform.
        /// </summary>
        public static bool isBatchMode { get; set; }
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        public static string dataPath { get; set; } = System.IO.Path.GetTempPath();
        public static int targetFrameRate { get; set; } = -1;
    }
}
