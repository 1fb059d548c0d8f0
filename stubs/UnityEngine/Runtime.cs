// Stand-in for UnityEngine's Time, Debug, Application, KeyCode, Input, Cursor, Screen, SystemInfo and QualitySettings (Unity engine).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = Engine.Step;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Time moves only when this is called, and then by the given step, so realtimeSinceStartup
        /// counts simulated steps; in Unity it reads the wall clock.
        /// </summary>
        internal static void Advance(float step)
        {
            frameCount++; unscaledDeltaTime = step; deltaTime = step * timeScale;
            time += deltaTime; unscaledTime += step; realtimeSinceStartup += step;
        }
    }


    public static class Debug
    {
        static string S(object m) => m?.ToString() ?? "Null";
        static void W(string prefix, string s) => Engine.Write(prefix + s);
        public static void Log(object message) => W("", S(message));
        public static void LogWarning(object message) => W("[Warning] ", S(message));
        public static void LogError(object message) => W("[Error] ", S(message));
        public static void LogException(Exception exception) => W("[Exception] ", exception.ToString());
        /// <summary>
        /// The context is dropped here; Unity uses it to link the message to that object in the
        /// Console.
        /// </summary>
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }


    public static class Application
    {
        public static string persistentDataPath => Dir("persistent");
        static string Dir(string sub) { var d = Path.Combine(Engine.DataPath, sub); Directory.CreateDirectory(d); return d; }
        /// <summary>
        /// This is a fixed string here, where Unity reports the version of the engine that is
        /// running.
        /// </summary>
        public static string unityVersion => "2022.3.21f1";
        public static int targetFrameRate { get; set; } = -1;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44,
        Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightMeta = 309, RightCommand = 309, RightApple = 309, LeftMeta = 310, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335, JoystickButton6 = 336, JoystickButton7 = 337,
        JoystickButton8 = 338, JoystickButton9 = 339, JoystickButton10 = 340, JoystickButton11 = 341, JoystickButton12 = 342, JoystickButton13 = 343, JoystickButton14 = 344, JoystickButton15 = 345,
        JoystickButton16 = 346, JoystickButton17 = 347, JoystickButton18 = 348, JoystickButton19 = 349,
    }

    public static class Input
    {
        static HashSet<KeyCode> now = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        internal static Vector2 wheel;
        internal static void BeginFrame(HashSet<KeyCode> held, HashSet<KeyCode> pressed)
        {
            before = now; now = new HashSet<KeyCode>(held); now.UnionWith(pressed); mouseScrollDelta = wheel; wheel = Vector2.zero;
        }
        internal static char CharOf(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)(shift ? k - 32 : k);
            if (k >= KeyCode.Space && k <= KeyCode.At || k >= KeyCode.LeftBracket && k <= KeyCode.BackQuote) return (char)k;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            if (k == KeyCode.Backspace) return '\b';
            return '\0';
        }
        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !now.Contains(key) && before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        // The Host moves no pointer or stick between frames, so every axis rests at 0.
        public static float GetAxis(string axisName) => 0f;
        public static bool anyKey => now.Count > 0;
        public static bool anyKeyDown => now.Except(before).Any();
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; } // set by Engine.Scroll for one frame
        public static string[] GetJoystickNames() => new string[0];
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// This stays at 1920x1080 unless it is set internally, and safeArea is always the whole
        /// screen; Unity reads the real display and can report a smaller safe area on devices with
        /// notches.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static Rect safeArea => new Rect(0, 0, width, height);
    }


    public static class SystemInfo
    {
        /// <summary>
        /// The memory size and device name are fixed here, unlike Unity, which reads them from the
        /// machine.
        /// </summary>
        public static int systemMemorySize => 16384;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Generic CPU";
        public static string graphicsDeviceName => "Null Device";
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = 3;
        /// <summary>
        /// This always returns 3 here, while Unity returns the quality level currently selected.
        /// </summary>
        public static int GetQualityLevel() => level;
        public static int vSyncCount { get; set; } = 1;
    }
}
