// Stand-in for the Unity engine: the frame loop, input state, time, screen and logging.
// The host drives it: it sets input, then runs PlayerLoop.RunFrame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in for the engine's player loop: component messages and the per-frame Update.</summary>
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Send(Component c, string message)
        {
            Type t = c.GetType();
            if (!Messages.TryGetValue((t, message), out MethodInfo m))
            {
                for (Type x = t; x != null && m == null && x != typeof(MonoBehaviour); x = x.BaseType)
                    m = x.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(t, message)] = m;
            }
            try
            {
                m?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb) Behaviours.Add(mb);
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void Disable(Component c)
        {
            if (c is Behaviour b && b.enabled) Send(c, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.components)
                if (c is Behaviour b && b.enabled) Send(c, nowActive ? "OnEnable" : "OnDisable");
            foreach (Transform child in new List<Transform>(go.transform.children))
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, nowActive);
        }

        /// <summary>One frame: the event system handles the pointer, then every active behaviour's
        /// Update runs; input that went down this frame is then no longer "down".</summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            EventSystems.EventSystem.current?.Process();
            Behaviours.RemoveAll(b => b.destroyed);
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1920 by 1080 here, unlike Unity, where Screen.width and
        /// Screen.height report the current window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Input state that the host sets; a key or button that goes down is "down" for one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<int> Held = new HashSet<int>();
        private static readonly HashSet<int> Down = new HashSet<int>();

        public static Vector3 mousePosition { get; private set; }

        public static void SetMouse(Vector2 position) => mousePosition = position;

        public static void SetMouseButton(int button, bool pressed) => Set(-1 - button, pressed);

        public static void SetKey(KeyCode key, bool pressed) => Set((int)key, pressed);

        private static void Set(int code, bool pressed)
        {
            if (pressed && Held.Add(code)) Down.Add(code);
            if (!pressed) Held.Remove(code);
        }

        internal static void EndFrame() => Down.Clear();

        public static bool GetMouseButton(int button) => Held.Contains(-1 - button);

        public static bool GetMouseButtonDown(int button) => Down.Contains(-1 - button);

        public static bool GetKey(KeyCode key) => Held.Contains((int)key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains((int)key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Info   :Unity] " + message);

        public static void LogWarning(object message) => Console.WriteLine("[Warning:Unity] " + message);

        public static void LogError(object message) => Console.WriteLine("[Error  :Unity] " + message);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components on the objects from GameObject.All are collected, so GameObjects,
            // assets and other non-component objects are never returned. Unity returns every
            // loaded object of the type, assets included.
            var found = new List<T>();
            foreach (GameObject go in GameObject.All())
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            return found.ToArray();
        }

        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue(path, out Object o))
            {
                // Any path gives a new empty object of T, created once and then cached by path.
                // Unity loads one of its built-in assets instead and gives null with an error for
                // an unknown path.
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = path;
                Builtin[path] = o;
            }
            return (T)o;
        }
    }

    public sealed class Font : Object { }

    public class Sprite : Object { }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    /// <summary>Holds the data last set; nothing runs on a GPU.</summary>
    public sealed class ComputeBuffer
    {
        public ComputeBuffer(int count, int stride) { this.count = count; }

        public int count { get; }

        public Array Data { get; private set; }

        public void SetData(Array data) => Data = (Array)data.Clone();
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The camera argument is ignored and the point is tested against the world rect as
            // given. Unity projects the point through the camera for camera-space and world-space
            // canvases.
            return rect != null && rect.WorldRect.Contains(screenPoint);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This always succeeds and only subtracts the rect's position, ignoring rotation,
            // scale and the camera. Unity maps the point onto the rect's plane and returns false
            // when that fails.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var b = new Bounds();
            bool any = false;
            foreach (RectTransform rt in child.GetComponentsInChildren<RectTransform>(false))
            {
                Rect w = rt.WorldRect;
                Vector3 min = root.InverseTransformPoint(new Vector3(w.xMin, w.yMin, 0f));
                Vector3 max = root.InverseTransformPoint(new Vector3(w.xMax, w.yMax, 0f));
                if (!any) { b = new Bounds { min = min, max = max }; any = true; }
                else b = new Bounds { min = Vector3.Min(b.min, min), max = Vector3.Max(b.max, max) };
            }
            return b;
        }
    }
}
