// Stand-in for Unity's engine, written for this project: the frame loop (a host API of this
// stand-in, not Unity's). It keeps the scene's objects, calls the script messages in Unity's order,
// runs coroutines on a virtual 1/60 s clock and destroys objects at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        public const float FrameSeconds = 1f / 60f;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int serial;

        /// <summary>True while the start runs the loop; Application.isPlaying reads it.</summary>
        public static bool IsPlaying { get; set; }
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        internal static IEnumerable<GameObject> Objects => objects.ToArray();
        internal static int NextSerial() { return ++serial; }
        internal static void Register(GameObject go) { objects.Add(go); }
        static readonly Dictionary<Type, int> live = new Dictionary<Type, int>();
        internal static void Count(Object target, int change) { live.TryGetValue(target.GetType(), out int n); live[target.GetType()] = n + change; }
        /// <summary>How many objects of type T were made and are not destroyed yet.</summary>
        public static int Live<T>() where T : Object { live.TryGetValue(typeof(T), out int n); return n; }
        /// <summary>Runs after the end-of-frame coroutines, before destruction (ScreenCapture writes here).</summary>
        internal static event Action EndOfFrame;

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                // Only parameterless methods match, so a message method that takes arguments,
                // which Unity would still call, is never found or called here.
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            methods[(type, name)] = found;
            return found;
        }

        internal static bool Has(Object target, string message) { return Method(target.GetType(), message) != null; }

        /// <summary>Calls a script message; an exception is logged and the loop goes on.</summary>
        internal static void SendMessage(Object target, string message)
        {
            MethodInfo method = Method(target.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                // Any message whose method returns an IEnumerator is started as a coroutine here
                // when the target is a MonoBehaviour; Unity allows this only for some messages
                // such as Start and reports an error for Update.
                if (result is IEnumerator routine && target is MonoBehaviour behaviour) StartCoroutine(behaviour, routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int ExecutionOrder(Component c)
        {
            if (orders.TryGetValue(c.GetType(), out int order)) return order;
            var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(c.GetType(), typeof(DefaultExecutionOrder));
            return orders[c.GetType()] = attribute == null ? 0 : attribute.order;
        }

        internal static void RefreshActivation(GameObject go, Component only = null)
        {
            if (go is null || go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in only != null ? new[] { only } : go.components.ToArray())
            {
                if (c.destroyed || c is Transform) continue;
                if (active && !c.awoken) { c.awoken = true; SendMessage(c, "Awake"); }
                bool shouldBeEnabled = c.ShouldBeEnabled;
                if (shouldBeEnabled != c.enabledState && (c.awoken || !shouldBeEnabled))
                {
                    c.enabledState = shouldBeEnabled;
                    SendMessage(c, shouldBeEnabled ? "OnEnable" : "OnDisable");
                }
            }
            if (only == null) foreach (Transform child in go.transform.children.ToArray()) RefreshActivation(child.gameObject);
        }

        internal static void QueueDestroy(Object target) { if (!pendingDestroy.Contains(target)) pendingDestroy.Add(target); }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            // A Transform goes with its GameObject, which counts it below.
            if (!(target is Transform)) Count(target, -1);
            switch (target)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                    go.transform.parent?.children.Remove(go.transform);
                    go.destroyed = true;
                    Count(go.transform, -1); go.transform.destroyed = true;
                    objects.Remove(go);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c.enabledState) { c.enabledState = false; SendMessage(c, "OnDisable"); }
                    c.destroyed = true;
                    if (c.awoken) SendMessage(c, "OnDestroy");
                    c.gameObject.components.Remove(c);
                    break;
                case ScriptableObject so:
                    SendMessage(so, "OnDisable");
                    so.destroyed = true;
                    SendMessage(so, "OnDestroy");
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            coroutine.Step(false);
            return coroutine;
        }

        static List<Behaviour> Ordered()
        {
            var list = new List<Behaviour>();
            foreach (GameObject go in objects.ToArray())
                if (go.activeInHierarchy) foreach (Component c in go.components) if (c is Behaviour b && b.enabledState) list.Add(b);
            return list.OrderBy(ExecutionOrder).ThenBy(b => b.order).ToList();
        }

        static void Call(string message)
        {
            foreach (Behaviour b in Ordered()) if (b.enabledState && !b.destroyed && b.started) SendMessage(b, message);
        }

        /// <summary>Runs one frame: input, Start, Update, coroutines, LateUpdate, OnGUI, end of frame, destruction.</summary>
        public static void RunFrame()
        {
            IsPlaying = true;
            Time.BeginFrame();
            Screen.ApplyPending();
            List<Event> events = Input.BeginFrame();
            foreach (Behaviour b in Ordered()) if (!b.started && b.enabledState) { b.started = true; SendMessage(b, "Start"); }
            Call("Update");
            ResumeCoroutines(false);
            Call("LateUpdate");
            GUI.RunOnGUI(Ordered().Where(b => b.started && Has(b, "OnGUI")).ToList(), events);
            ResumeCoroutines(true);
            EndOfFrame?.Invoke();
            foreach (Object target in pendingDestroy.ToArray()) DestroyNow(target);
            pendingDestroy.Clear();
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToArray()) if (!c.finished) c.Step(endOfFrame);
            coroutines.RemoveAll(c => c.finished);
        }

        /// <summary>Ends the run as Unity's player does: OnApplicationQuit, then PlayerPrefs are saved.</summary>
        public static void Shutdown()
        {
            foreach (Behaviour b in Ordered()) SendMessage(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        internal static void Quit(int code) { QuitRequested = true; ExitCode = code; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    /// <summary>
    /// This derives from YieldInstruction and is recognised by type in Coroutine.Ready, whereas
    /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction that can also be stepped as an
    /// IEnumerator.
    /// </summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }

    /// <summary>A running coroutine: a stack of enumerators, the innermost resumed when its wait is over.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waiting;
        float resumeAt;
        int yieldFrame;
        internal bool stopped, finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        bool Ready(bool endOfFrame)
        {
            switch (waiting)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.frameCount > yieldFrame && Time.time >= resumeAt;
                case WaitForSecondsRealtime _: return !endOfFrame && Time.frameCount > yieldFrame && Time.realtimeSinceStartup >= resumeAt;
                case Coroutine other: return other.finished;
                default: return !endOfFrame && Time.frameCount > yieldFrame;
            }
        }

        /// <summary>Runs until the next wait; the first step runs at once, as StartCoroutine does.</summary>
        internal void Step(bool endOfFrame)
        {
            // Deactivation is noticed only when the coroutine is next stepped, and a coroutine
            // started on an inactive object just finishes silently; Unity stops coroutines at the
            // moment the object is deactivated and logs an error for a start on an inactive
            // object.
            if (stopped || !owner || !owner.gameObject.activeInHierarchy) { finished = true; return; }
            if (stack.Count == 0 || (waiting != null || endOfFrame) && !Ready(endOfFrame)) return;
            waiting = null;
            while (stack.Count > 0)
            {
                bool moved;
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); finished = true; return; }
                if (stopped) { finished = true; return; }
                if (!moved) { stack.Pop(); continue; }
                object current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = current ?? new object();
                yieldFrame = Time.frameCount;
                if (current is WaitForSeconds ws) resumeAt = Time.time + ws.seconds;
                if (current is WaitForSecondsRealtime wr) resumeAt = Time.realtimeSinceStartup + wr.seconds;
                if (current is Coroutine other && other.finished) { waiting = null; continue; }
                return;
            }
            finished = true;
        }
    }
}
