// Stand-in for Unity's frame loop and global state: Time, Input with KeyCode, Cursor, Screen, and
// EngineLoop, the host's handle that runs a frame (Update on every live behaviour, then one OnGUI pass).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> PressedOnce = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        /// <summary>Host: the key is down for the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            if (!Held.Contains(key)) PressedOnce.Add(key);
            Held.Add(key);
            Down.Add(key);
        }

        /// <summary>Host: the key stays held until released.</summary>
        public static void Hold(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
            PressedOnce.Remove(key);
        }

        public static void Release(KeyCode key)
        {
            Held.Remove(key);
            PressedOnce.Remove(key);
        }

        internal static void EndFrame()
        {
            Down.Clear();
            foreach (KeyCode key in PressedOnce) Held.Remove(key);
            PressedOnce.Clear();
        }

        internal static void Reset()
        {
            Held.Clear();
            Down.Clear();
            PressedOnce.Clear();
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Host side of the engine: behaviours added to game objects are kept here in creation order.
    /// Awake runs from AddComponent, OnDestroy from Object.Destroy.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(Behaviour behaviour) => Behaviours.Add(behaviour);

        internal static void Invoke(object target, string methodName)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, methodName), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, methodName)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException ?? ex; }
        }

        /// <summary>Advances time by deltaTime, runs Update on each live behaviour, then one GUI pass.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Behaviours.RemoveAll(b => b.Destroyed);
            foreach (Behaviour behaviour in Behaviours.ToList())
                if (!behaviour.Destroyed && behaviour.isActiveAndEnabled) Invoke(behaviour, "Update");
            GUI.BeginPass();
            foreach (Behaviour behaviour in Behaviours.ToList())
                if (!behaviour.Destroyed && behaviour.isActiveAndEnabled) Invoke(behaviour, "OnGUI");
            GUI.EndPass();
            Input.EndFrame();
        }

        /// <summary>Destroys every object of the scene; time keeps running, as in one process.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList())
                Object.Destroy(go);
            foreach (Object obj in Object.Live.ToList()) Object.Destroy(obj);
            Behaviours.Clear();
            Input.Reset();
            GUI.Reset();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
