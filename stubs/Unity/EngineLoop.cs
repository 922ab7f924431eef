// Stand-in for the Unity player loop: the stand-in's own driver (not a Unity API), used by the host and
// the tests to run frames, plus UnityEngine's Time, Screen and Debug, written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Where "the screen" and the logs print.
        public static Action<string> Output = Console.WriteLine;

        internal static int Frame;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // Start (first time), Update, coroutines, OnGUI, deferred destroys; then key presses expire.
        public static void RunFrame()
        {
            Frame++;
            Keyboard.BeginFrame();
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!IsRunning(behaviour) || behaviour.started) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            // Unity's loop also sends FixedUpdate and LateUpdate and steps physics. This stub
            // sends only Start, Update and OnGUI, so those other methods never run and a
            // Rigidbody's velocities never move it.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (IsRunning(behaviour) && behaviour.started) Send(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
                if (coroutine.IsDue) coroutine.Step();
            Coroutines.RemoveAll(coroutine => coroutine.Done);
            // OnGUI is sent once per frame here. Unity sends it once for each GUI event, at least
            // a layout and a repaint pass per frame, so code that counts OnGUI calls sees fewer
            // here.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (IsRunning(behaviour) && behaviour.started) Send(behaviour, "OnGUI");
            GUI.EndPass();
            FlushDestroys();
            Keyboard.EndFrame();
        }

        // Destroys every object at once (OnDisable/OnDestroy run), so a test starts clean.
        public static void Reset()
        {
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parentTransform is null).ToArray())
                DestroyNow(root);
            foreach (Object other in Object.Live.ToArray()) DestroyNow(other);
            Object.Live.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            Keyboard.ResetKeys();
            GUI.ResetState();
        }

        static bool IsRunning(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.awoken && behaviour.isActiveAndEnabled;

        // Calls a Unity message (Awake, Start, Update, ...) declared anywhere in the class chain, any access.
        static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), message);
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException ?? exception); }
        }

        static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Messages[(type, message)] = found;
            return found;
        }

        // Awake once, then OnEnable if enabled: run when the behaviour's object is (or becomes) active.
        internal static void Awaken(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
            }
            if (behaviour.enabled && !behaviour.destroyed) Send(behaviour, "OnEnable");
        }

        // Awake and OnEnable for every behaviour of a new hierarchy that is active.
        internal static void Wake(GameObject root)
        {
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>())
                if (!behaviour.awoken) Awaken(behaviour);
        }

        internal static void EnabledChanged(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken || behaviour.owner == null || !behaviour.owner.activeInHierarchy) return;
            Send(behaviour, behaviour.enabled ? "OnEnable" : "OnDisable");
        }

        // Runs a change of activeSelf or parent, then Awake/OnEnable or OnDisable for what it switched.
        internal static void ChangeActivity(GameObject root, Action change)
        {
            if (root is null) { change(); return; }
            var before = new Dictionary<GameObject, bool>();
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
                before[node.gameObject] = node.gameObject.activeInHierarchy;
            change();
            foreach (KeyValuePair<GameObject, bool> pair in before)
            {
                bool now = pair.Key.activeInHierarchy;
                if (now == pair.Value) continue;
                foreach (MonoBehaviour behaviour in pair.Key.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (now) Awaken(behaviour);
                    else Disable(behaviour);
                }
            }
        }

        // Unity stops an object's coroutines when the object is deactivated.
        static void Disable(MonoBehaviour behaviour)
        {
            behaviour.StopAllCoroutines();
            if (behaviour.awoken && behaviour.enabled) Send(behaviour, "OnDisable");
        }

        internal static void DestroyLater(Object obj)
        {
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        static void FlushDestroys()
        {
            // OnDestroy may destroy more objects; they go in the same frame.
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject gameObject:
                    bool active = gameObject.activeInHierarchy;
                    gameObject.transform.Link(null, -1);
                    DestroyTree(gameObject, active);
                    break;
                case Transform _:
                    Debug.LogError("A Transform cannot be destroyed; destroy its GameObject.");
                    break;
                case Component component:
                    DestroyComponent(component, component.owner != null && component.owner.activeInHierarchy);
                    component.owner?.components.Remove(component);
                    break;
                default:
                    obj.destroyed = true;
                    Object.Live.Remove(obj);
                    break;
            }
        }

        static void DestroyTree(GameObject gameObject, bool active)
        {
            foreach (Transform child in gameObject.transform.children.ToArray())
                DestroyTree(child.gameObject, active && child.gameObject.activeSelf);
            foreach (Component component in gameObject.components.ToArray())
                DestroyComponent(component, active);
            gameObject.destroyed = true;
            Object.Live.Remove(gameObject);
        }

        static void DestroyComponent(Component component, bool active)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (active) Disable(behaviour);
                else behaviour.StopAllCoroutines();
                // Unity sends OnDestroy only to behaviours that were awoken.
                if (behaviour.awoken) Send(behaviour, "OnDestroy");
                Behaviours.Remove(behaviour);
            }
            component.destroyed = true;
            Object.Live.Remove(component);
        }
    }

    public static class Time
    {
        /// <summary>
        /// The clock is read live on every call, so the value moves within a frame. Unity's
        /// Time.unscaledTime stays at the time the current frame began.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Real seconds since the engine stand-in was loaded.
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;

        internal static double unscaledTimeAsDouble => Clock.Elapsed.TotalSeconds;
    }

    // A fixed 1080p screen.
    public static class Screen
    {
        /// <summary>
        /// Unity gives the current window or display size. These two values never change, whatever
        /// the host does.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Every level goes to the same Output sink and is told apart only by a text prefix,
        /// without the log type and stack trace that Unity's console records. When Output is null,
        /// messages are dropped.
        /// </summary>
        public static void Log(object message) => EngineLoop.Output?.Invoke(message?.ToString());

        public static void LogWarning(object message) => EngineLoop.Output?.Invoke("Warning: " + message);

        public static void LogError(object message) => EngineLoop.Output?.Invoke("Error: " + message);

        public static void LogException(Exception exception) => EngineLoop.Output?.Invoke("Exception: " + exception);
    }
}
