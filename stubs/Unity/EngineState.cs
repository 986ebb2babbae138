// Stand-in for the Unity engine (UnityEngine Time, Input, Screen, Application, Cursor, Debug, GUI): engine state set by FrameDriver and its caller.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The frame clock, advanced by FrameDriver.</summary>
    public static class Time
    {
        private static int s_FrameCount;
        private static float s_Time;
        private static float s_DeltaTime;

        public static int frameCount => s_FrameCount;
        public static float time => s_Time;
        public static float deltaTime => s_DeltaTime;

        internal static void Advance(float dt)
        {
            s_FrameCount++;
            s_DeltaTime = dt;
            s_Time += dt;
        }

        internal static void Reset()
        {
            s_FrameCount = 0;
            s_Time = 0f;
            s_DeltaTime = 0f;
        }
    }

    public enum KeyCode
    {
        Return = 13,
        Y = 121,
        Z = 122,
        Delete = 127,
        RightControl = 305,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
    }

    /// <summary>Input as the code reads it; the caller of FrameDriver sets it (FrameDriver.SetMousePosition...).</summary>
    public static class Input
    {
        internal static Vector3 s_MousePosition;
        internal static float s_Scroll;
        private static Vector3 s_LastFrameMouse;
        private static Vector3 s_MouseDelta;
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly object s_Lock = new object();

        public static Vector3 mousePosition => s_MousePosition;

        /// <summary>How far the mouse moved since the last frame.</summary>
        public static Vector3 mousePositionDelta => s_MouseDelta;

        internal static KeyCode MouseKey(int button) => KeyCode.Mouse0 + button;

        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));

        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));

        public static bool GetMouseButtonUp(int button)
        {
            lock (s_Lock)
            {
                return s_Up.Contains(MouseKey(button));
            }
        }

        public static bool GetKey(KeyCode key)
        {
            lock (s_Lock)
            {
                return s_Held.Contains(key);
            }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            lock (s_Lock)
            {
                return s_Down.Contains(key);
            }
        }

        /// <summary>Only the axis the code reads, "Mouse ScrollWheel", exists.</summary>
        public static float GetAxisRaw(string axisName)
        {
            if (axisName == "Mouse ScrollWheel")
            {
                return s_Scroll;
            }
            throw new ArgumentException($"Input Axis {axisName} is not setup.");
        }

        internal static void Press(KeyCode key)
        {
            lock (s_Lock)
            {
                if (s_Held.Add(key))
                {
                    s_Down.Add(key);
                }
            }
        }

        internal static void Release(KeyCode key)
        {
            lock (s_Lock)
            {
                if (s_Held.Remove(key))
                {
                    s_Up.Add(key);
                }
            }
        }

        internal static void BeginFrame()
        {
            s_MouseDelta = s_MousePosition - s_LastFrameMouse;
        }

        /// <summary>Clears what lasts one frame: button/key down and up, and the scroll.</summary>
        internal static void EndFrame()
        {
            lock (s_Lock)
            {
                s_Down.Clear();
                s_Up.Clear();
            }
            s_Scroll = 0f;
            s_LastFrameMouse = s_MousePosition;
        }

        internal static void Reset()
        {
            lock (s_Lock)
            {
                s_Held.Clear();
                s_Down.Clear();
                s_Up.Clear();
            }
            s_Scroll = 0f;
            s_MousePosition = Vector3.zero;
            s_LastFrameMouse = Vector3.zero;
            s_MouseDelta = Vector3.zero;
        }
    }

    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }

    /// <summary>Screen size in pixels, set with FrameDriver.SetScreenSize (default 1920x1080).</summary>
    public static class Screen
    {
        internal const int DefaultWidth = 1920;
        internal const int DefaultHeight = 1080;
        internal static int s_Width = DefaultWidth;
        internal static int s_Height = DefaultHeight;

        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// These two properties are independent here; in Unity, setting one also changes the other.
        /// </summary>
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        internal static void Reset()
        {
            s_Width = DefaultWidth;
            s_Height = DefaultHeight;
            fullScreen = true;
            fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        IPhonePlayer = 8,
        Android = 11,
        VisionOS = 47,
    }

    public static class Application
    {
        /// <summary>The product's platform.</summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;

        /// <summary>
        /// This is always true here; in Unity it is false in the Editor outside Play mode.
        /// </summary>
        public static bool isPlaying => true;

        /// <summary>Ends FrameDriver.Run.</summary>
        public static void Quit()
        {
            // This only sets a flag that stops FrameDriver.Run before its next frame; a Unity
            // player shuts down instead.
            FrameDriver.QuitRequested = true;
        }
    }

    public enum CursorMode
    {
        Auto = 0,
    }

    public static class Cursor
    {
        /// <summary>The texture and hotspot of the last SetCursor (stand-in state).</summary>
        public static Texture2D CurrentTexture { get; private set; }

        public static Vector2 CurrentHotspot { get; private set; }

        /// <summary>
        /// This only records the texture and hotspot and ignores cursorMode; Unity changes the
        /// cursor on screen.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            CurrentTexture = texture;
            CurrentHotspot = hotspot;
        }

        internal static void Reset()
        {
            CurrentTexture = null;
            CurrentHotspot = Vector2.zero;
        }
    }

    /// <summary>Writes to the console and keeps nothing.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    /// <summary>Immediate-mode GUI: nothing is drawn (OnGUI is not run by the stand-in).</summary>
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Nothing is drawn here; in Unity this draws the image in the given rectangle during
        /// OnGUI.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }
}
