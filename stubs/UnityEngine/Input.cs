// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the real size of the game window here. This stub always gives 1920 by
        /// 1080.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), taps = new HashSet<KeyCode>();
        static readonly bool[] buttons = new bool[3], buttonsDown = new bool[3], buttonsUp = new bool[3];

        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetMouseButton(int button) { return button >= 0 && button < 3 && buttons[button]; }
        public static bool GetMouseButtonDown(int button) { return button >= 0 && button < 3 && buttonsDown[button]; }
        public static bool GetMouseButtonUp(int button) { return button >= 0 && button < 3 && buttonsUp[button]; }

        // Host-facing: the state is seen from the next frame on; the one-frame flags end with that frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed) { if (held.Add(key)) down.Add(key); }
            else held.Remove(key);
        }

        // A key tapped with modifiers: all held for one frame, the key down in that frame, then released.
        public static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            foreach (KeyCode m in modifiers) { SetKey(m, true); taps.Add(m); }
            SetKey(key, true); taps.Add(key);
        }

        public static void SetMouse(Vector3 position) { mousePosition = position; }

        public static void SetMouseButton(int button, bool pressed)
        {
            if (pressed && !buttons[button]) buttonsDown[button] = true;
            if (!pressed && buttons[button]) buttonsUp[button] = true;
            buttons[button] = pressed;
        }

        // Called by GUIHost.Pass at the end of each frame.
        internal static void EndFrame()
        {
            down.Clear();
            for (int i = 0; i < 3; i++) buttonsDown[i] = buttonsUp[i] = false;
            held.ExceptWith(taps);
            taps.Clear();
        }
    }
}
