// Stand-in for UnityEngine's Time, Debug, Application, Input, KeyCode, Cursor, Screen, PlayerPrefs, SystemInfo, QualitySettings.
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
        public static double timeAsDouble => time;
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - levelStart;
        internal static float levelStart;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = Engine.Step;
        public static float fixedTime => time;
        public static float fixedUnscaledTime => unscaledTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float step)
        {
            frameCount++; unscaledDeltaTime = step; deltaTime = step * timeScale;
            time += deltaTime; unscaledTime += step; realtimeSinceStartup += step;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static string S(object m) => m?.ToString() ?? "Null";
        static void W(string prefix, string s, LogType t) { Engine.Write(prefix + s); Application.Logged(s, t); }
        public static void Log(object message) => W("", S(message), LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => W("[Warning] ", S(message), LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => W("[Error] ", S(message), LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void LogException(Exception exception) => W("[Exception] ", exception.ToString(), LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) LogError("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogError("Assertion failed: " + S(message)); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static bool isDebugBuild => false;
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public static string persistentDataPath => Dir("persistent");
        public static string dataPath => Dir("Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Dir("cache");
        static string Dir(string sub) { var d = Path.Combine(Engine.DataPath, sub); Directory.CreateDirectory(d); return d; }
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.21f1";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier => companyName + "." + productName;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        internal static bool isQuitting;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseQuitting() { quitting?.Invoke(); }
        public static void Quit() { if (wantsToQuit == null || wantsToQuit.GetInvocationList().All(d => ((Func<bool>)d)())) Engine.Quit(); }
        public static void Quit(int exitCode) => Quit();
        public static void OpenURL(string url) => Engine.Write("OpenURL " + url);
        internal static void Logged(string s, LogType t) => logMessageReceived?.Invoke(s, "", t);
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
        static string typed = "";
        internal static void BeginFrame(HashSet<KeyCode> held, HashSet<KeyCode> pressed)
        {
            before = now; now = new HashSet<KeyCode>(held); now.UnionWith(pressed);
            bool shift = now.Contains(KeyCode.LeftShift) || now.Contains(KeyCode.RightShift);
            typed = new string(now.Except(before).Select(k => CharOf(k, shift)).Where(c => c != '\0').ToArray());
        }
        internal static void EndFrame() { mouseScrollDelta = Vector2.zero; }
        internal static char CharOf(KeyCode k, bool shift)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)(shift ? k - 32 : k);
            if (k >= KeyCode.Space && k <= KeyCode.At || k >= KeyCode.LeftBracket && k <= KeyCode.BackQuote) return (char)k;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
            if (k == KeyCode.Backspace) return '\b';
            return '\0';
        }
        static KeyCode Code(string name)
        {
            var n = name.Trim().ToLowerInvariant();
            switch (n)
            {
                case "left shift": return KeyCode.LeftShift; case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl; case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt; case "right alt": return KeyCode.RightAlt;
                case "enter": case "return": return KeyCode.Return; case "escape": return KeyCode.Escape; case "space": return KeyCode.Space;
                case "up": return KeyCode.UpArrow; case "down": return KeyCode.DownArrow; case "left": return KeyCode.LeftArrow; case "right": return KeyCode.RightArrow;
                case "tab": return KeyCode.Tab; case "backspace": return KeyCode.Backspace;
                case "mouse 0": return KeyCode.Mouse0; case "mouse 1": return KeyCode.Mouse1; case "mouse 2": return KeyCode.Mouse2;
            }
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 1) return (KeyCode)n[0];
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (Enum.TryParse<KeyCode>(name.Replace(" ", ""), true, out var k)) return k;
            throw new ArgumentException($"Input Key named: {name} is unknown");
        }
        public static bool GetKey(KeyCode key) => now.Contains(key);
        public static bool GetKeyDown(KeyCode key) => now.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !now.Contains(key) && before.Contains(key);
        public static bool GetKey(string name) => GetKey(Code(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Code(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Code(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool GetButton(string buttonName) => GetKey(Button(buttonName));
        public static bool GetButtonDown(string buttonName) => GetKeyDown(Button(buttonName));
        public static bool GetButtonUp(string buttonName) => GetKeyUp(Button(buttonName));
        static KeyCode Button(string b) { switch (b) { case "Fire1": return KeyCode.Mouse0; case "Fire2": return KeyCode.Mouse1; case "Fire3": return KeyCode.Mouse2; case "Jump": return KeyCode.Space; case "Submit": return KeyCode.Return; case "Cancel": return KeyCode.Escape; default: return Code(b); } }
        public static float GetAxis(string axisName) => GetAxisRaw(axisName);
        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
                case "Mouse ScrollWheel": return mouseScrollDelta.y * 0.1f;
                default: return 0;
            }
        }
        public static bool anyKey => now.Count > 0;
        public static bool anyKeyDown => now.Except(before).Any();
        public static string inputString => typed;
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool mousePresent => true;
        public static string[] GetJoystickNames() => new string[0];
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static void ResetInputAxes() { before = new HashSet<KeyCode>(now); }
    }
    public enum IMECompositionMode { Auto, On, Off }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; public int refreshRate; public override string ToString() => $"{width} x {height} @ {refreshRate}Hz"; }
    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> data;
        static string File => Path.Combine(Engine.DataPath, "playerprefs.txt");
        static Dictionary<string, string> D
        {
            get
            {
                if (data != null) return data;
                data = new Dictionary<string, string>();
                if (System.IO.File.Exists(File))
                    foreach (var line in System.IO.File.ReadAllLines(File)) { var i = line.IndexOf('\t'); if (i > 0) data[Unescape(line.Substring(0, i))] = Unescape(line.Substring(i + 1)); }
                return data;
            }
        }
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
        public static void SetString(string key, string value) => D[key] = "s" + value;
        public static void SetInt(string key, int value) => D[key] = "i" + value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => D[key] = "f" + value.ToString("R", CultureInfo.InvariantCulture);
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => D.TryGetValue(key, out var v) && v[0] == 's' ? v.Substring(1) : defaultValue;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => D.TryGetValue(key, out var v) && v[0] == 'i' ? int.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => D.TryGetValue(key, out var v) && v[0] == 'f' ? float.Parse(v.Substring(1), CultureInfo.InvariantCulture) : defaultValue;
        public static bool HasKey(string key) => D.ContainsKey(key);
        public static void DeleteKey(string key) => D.Remove(key);
        public static void DeleteAll() => D.Clear();
        internal static void SaveIfLoaded() { if (data != null) Save(); }
        public static void Save()
        {
            Directory.CreateDirectory(Engine.DataPath);
            System.IO.File.WriteAllLines(File, D.Select(kv => Escape(kv.Key) + "\t" + Escape(kv.Value)));
        }
    }

    public static class SystemInfo
    {
        public static int systemMemorySize => 16384;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Generic CPU";
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "Null Device";
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => Environment.MachineName.GetHashCode().ToString("x8");
    }

    public static class QualitySettings
    {
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static int level = 3;
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => SetQualityLevel(index);
        public static int vSyncCount { get; set; } = 1;
        public static float shadowDistance { get; set; } = 150f;
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int pixelLightCount { get; set; } = 4;
    }
}
