// Stand-in for UnityEngine's Input, Time and Debug. The host presses keys and mouse buttons for
// one frame, and each frame advances time by a fiftieth of a second.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, Space, Return, Escape, Tab,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);

        /// <summary>Not a Unity API: the host holds these keys down for the next frame.</summary>
        public static void Press(params KeyCode[] keys) => Down.UnionWith(keys);

        /// <summary>Not a Unity API: the host clicks a mouse button for the next frame.</summary>
        public static void ClickMouse(int button) => Down.Add(KeyCode.Mouse0 + button);

        internal static void EndFrame() => Down.Clear();
    }

    public static class Time
    {
        public const float Step = 0.02f;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float deltaTime => Step;
        public static int frameCount { get; private set; }

        internal static void Advance() { time += Step; frameCount++; }
        internal static void Reset() { time = 0f; frameCount = 0; }
    }

    public static class Debug
    {
        /// <summary>Not a Unity API: every line logged, for the host's console.</summary>
        public static event Action<string> LogWritten;

        public static void Log(object message) => LogWritten?.Invoke(message?.ToString());
        public static void LogWarning(object message) => LogWritten?.Invoke("Warning: " + message);
        public static void LogError(object message) => LogWritten?.Invoke("Error: " + message);
    }
}
