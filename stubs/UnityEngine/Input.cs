// Stand-in for UnityEngine's Input and KeyCode (the Unity engine is not available here): it holds
// what the host set for the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> heldLastFrame = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();
        static float mouseX, mouseY, scroll;
        static Vector2 rightStick;

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);

        // Mouse buttons are the keys Mouse0, Mouse1, ...
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static Vector2 mouseScrollDelta => new Vector2(0f, scroll);

        // No smoothing: the axes read as their raw values.
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return mouseX;
                case "Mouse Y": return mouseY;
                // The gamepad's right stick, as the game's input settings name its axes.
                case "Right Stick X": return rightStick.x;
                case "Right Stick Y": return rightStick.y;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        // Host-only: holds or releases a key (or mouse button) from the next frame on.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) heldKeys.Add(key);
            else heldKeys.Remove(key);
        }

        // Host-only: mouse movement read by the axes "Mouse X"/"Mouse Y" in the next frame.
        public static void SetMouseMove(float dx, float dy)
        {
            mouseX += dx;
            mouseY += dy;
        }

        // Host-only: the wheel's mouseScrollDelta.y for the next frame.
        public static void SetScroll(float delta)
        {
            scroll += delta;
        }

        // Host-only: the right stick stays where it is put until it is moved again.
        public static void SetRightStick(float x, float y)
        {
            rightStick = new Vector2(x, y);
        }

        // Frame step 2: key edges against the previous frame.
        internal static void BeginFrame()
        {
            down.Clear();
            up.Clear();
            foreach (KeyCode k in heldKeys)
            {
                if (!heldLastFrame.Contains(k)) down.Add(k);
            }
            foreach (KeyCode k in heldLastFrame)
            {
                if (!heldKeys.Contains(k)) up.Add(k);
            }
            heldLastFrame.Clear();
            heldLastFrame.UnionWith(heldKeys);
        }

        // Frame step 10: movement and wheel last one frame.
        internal static void EndFrame()
        {
            mouseX = mouseY = scroll = 0f;
        }
    }

    // Unity's names and numbers.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9, JoystickButton10,
    }
}
