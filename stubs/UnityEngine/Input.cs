// Stand-in for Unity's input (UnityEngine.Input, KeyCode, Cursor): the keys, buttons and mouse come
// from the host, which sets them between frames; Input reads them as held, down this frame or up
// this frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly List<(KeyCode key, bool press)> s_pending = new List<(KeyCode, bool)>();
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();
        private static float s_scroll, s_pendingScroll;

        public static Vector3 mousePosition { get; private set; } = new Vector3(960f, 540f, 0f);
        public static Vector2 mouseScrollDelta => new Vector2(0f, s_scroll);

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }

        internal static IEnumerable<KeyCode> DownThisFrame => s_down;

        // ---- the host's side: what the player does before the next frame ----

        /// <summary>Holds a key (or mouse button) down from the next frame on.</summary>
        public static void Press(KeyCode key) { s_pending.Add((key, true)); }

        /// <summary>Lets a held key go at the next frame.</summary>
        public static void Release(KeyCode key) { s_pending.Add((key, false)); }

        /// <summary>Down for the next frame only, up on the one after.</summary>
        public static void Tap(KeyCode key)
        {
            Press(key);
            s_tapped.Add(key);
        }

        /// <summary>Moves the mouse, in screen pixels counted from the bottom left.</summary>
        public static void MoveMouse(Vector2 screen) { mousePosition = new Vector3(screen.x, screen.y, 0f); }

        /// <summary>A click at a point given in GUI pixels (counted from the top left).</summary>
        public static void Click(Vector2 gui, int button = 0)
        {
            MoveMouse(new Vector2(gui.x, Screen.height - gui.y));
            Tap(KeyCode.Mouse0 + button);
        }

        public static void Scroll(float amount) { s_pendingScroll += amount; }

        /// <summary>Lets every key go at once, without key-up events.</summary>
        public static void ResetAll()
        {
            s_held.Clear(); s_down.Clear(); s_pending.Clear(); s_tapped.Clear();
            s_scroll = s_pendingScroll = 0f;
        }

        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (KeyCode k in new List<KeyCode>(s_held))
                if (s_tapped.Contains(k) && !s_pending.Contains((k, true))) { s_held.Remove(k); s_tapped.Remove(k); }
            foreach (var (key, press) in s_pending)
            {
                if (press && s_held.Add(key)) s_down.Add(key);
                else if (!press) s_held.Remove(key);
            }
            s_pending.Clear();
            s_scroll = s_pendingScroll;
            s_pendingScroll = 0f;
        }
    }
}
