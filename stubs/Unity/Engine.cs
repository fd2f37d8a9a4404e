// Stand-in for Unity's frame loop, with Time, Input and the immediate-mode GUI that it drives.
// Engine is the stand-in's own static: the host calls Engine.Step(seconds) for each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal sealed class Invocation
        {
            internal MonoBehaviour Owner;
            internal string Method;
            internal float Next;
            internal float Rate;
        }

        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: the clocks advance, the RPCs queued since the last step are delivered, due
        /// invokes fire, Update runs, coroutines whose wait is over resume, then LateUpdate and OnGUI.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += seconds;
            ZNet.Advance(seconds);
            ZNetView.DeliverQueued();

            foreach (Invocation invocation in s_invokes.ToArray())
            {
                if (!s_invokes.Contains(invocation) || Time.time < invocation.Next) continue;
                invocation.Next += Math.Max(invocation.Rate, 0.0001f);
                Call(invocation.Owner, invocation.Method);
            }

            ForEachRunning("Update");
            foreach (Coroutine coroutine in s_coroutines.ToArray())
                if (s_coroutines.Contains(coroutine) && Time.unscaledTime >= coroutine.ResumeAt) Resume(coroutine);
            ForEachRunning("LateUpdate");
            GUI.BeginFrame();
            ForEachRunning("OnGUI");
            Input.EndStep();
        }

        /// <summary>
        /// Ends the scene: every object is destroyed and the clocks start again at zero.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (go.transform.parent == null) Object.Destroy(go);
            s_objects.Clear();
            s_invokes.Clear();
            s_coroutines.Clear();
            ZNetView.s_queue.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0f;
            Time.timeScale = 1f;
        }

        private static void ForEachRunning(string method)
        {
            foreach (GameObject go in s_objects.ToArray())
                foreach (Component component in go.m_components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour.m_isEnabled && !behaviour.m_destroyed)
                        Call(behaviour, method);
        }

        internal static void Refresh(GameObject go)
        {
            foreach (Component component in go.m_components.ToArray())
                (component as MonoBehaviour)?.Refresh();
            foreach (Transform child in go.transform.m_children.ToArray())
                Refresh(child.gameObject);
        }

        internal static void Resume(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.Routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogError(exception);
                more = false;
            }
            if (!more)
            {
                s_coroutines.Remove(coroutine);
                return;
            }
            WaitForSecondsRealtime wait = coroutine.Routine.Current as WaitForSecondsRealtime;
            coroutine.ResumeAt = Time.unscaledTime + (wait != null ? wait.waitTime : 0f);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            s_coroutines.RemoveAll(c => c.Owner == owner);
        }

        internal static void Forget(MonoBehaviour owner)
        {
            StopCoroutines(owner);
            s_invokes.RemoveAll(i => i.Owner == owner);
        }

        /// <summary>
        /// Calls a message method such as Awake or Update by name, as Unity does, logging what it
        /// throws.
        /// </summary>
        internal static void Call(MonoBehaviour target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public enum KeyCode { None = 0, Escape = 27 }

    /// <summary>
    /// Key state is set by the host; GetKeyDown is true during the step in which a key went down.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key)) s_down.Add(key);
            if (!held) s_held.Remove(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        internal static void EndStep()
        {
            s_down.Clear();
        }
    }

    /// <summary>
    /// Box, Label and Button record what the last OnGUI drew; Button returns true once after the
    /// host pressed that label, if GUI is enabled then.
    /// </summary>
    public static class GUI
    {
        public static bool enabled = true;
        public static readonly List<string> drawn = new List<string>();
        private static readonly HashSet<string> s_pressed = new HashSet<string>();

        public static void Press(string label)
        {
            s_pressed.Add(label);
        }

        public static void Box(Rect position, string text)
        {
            drawn.Add(text);
        }

        public static void Label(Rect position, string text)
        {
            drawn.Add(text);
        }

        public static bool Button(Rect position, string text)
        {
            drawn.Add(text);
            return s_pressed.Remove(text) && enabled;
        }

        internal static void BeginFrame()
        {
            drawn.Clear();
            enabled = true;
        }
    }
}
