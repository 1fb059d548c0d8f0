// Stand-in for Unity's Input System package (UnityEngine.InputSystem): keyboard and mouse read UnityEngine.Input; no gamepad is plugged in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;
        public ReadOnlyArray(TValue[] array) { _array = array ?? new TValue[0]; }
        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Key names as the Input System has them; each maps to the KeyCode of the same key.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public abstract class InputDevice
    {
        public string displayName { get; protected set; }
        public string name => displayName;
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard Current = new Keyboard { displayName = "Keyboard" };
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current => Current;
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl(key, CodeOf(key));
        /// <summary>
        /// anyKey never reports a release here: its wasReleasedThisFrame is always false, unlike
        /// the Input System's anyKey, which reports one.
        /// </summary>
        public ButtonControl anyKey { get; } = new ButtonControl(() => Input.anyKey, () => Input.anyKeyDown, () => false);
        internal static KeyCode CodeOf(Key key)
        {
            if (key >= Key.Digit1 && key <= Key.Digit9) return KeyCode.Alpha1 + (key - Key.Digit1);
            if (key >= Key.Numpad0 && key <= Key.Numpad9) return KeyCode.Keypad0 + (key - Key.Numpad0);
            switch (key)
            {
                case Key.Digit0: return KeyCode.Alpha0;
                case Key.Enter: return KeyCode.Return;
                case Key.Backquote: return KeyCode.BackQuote;
                case Key.LeftCtrl: return KeyCode.LeftControl;
                case Key.RightCtrl: return KeyCode.RightControl;
                case Key.NumLock: return KeyCode.Numlock;
                case Key.PrintScreen: return KeyCode.Print;
                case Key.ContextMenu: return KeyCode.Menu;
                case Key.None: return KeyCode.None;
            }
            return Enum.TryParse(key.ToString().Replace("Numpad", "Keypad"), out KeyCode c) ? c : KeyCode.None;
        }
    }

    public class Mouse : InputDevice
    {
        private static readonly Mouse Current = new Mouse { displayName = "Mouse" };
        public static Mouse current => Current;
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
        public Vector2Control scroll { get; } = new Vector2Control(() => Input.mouseScrollDelta * 120f);
        public ButtonControl leftButton { get; } = Mouse.Button(0);
        public ButtonControl rightButton { get; } = Mouse.Button(1);
        private static ButtonControl Button(int b) => new ButtonControl(() => Input.GetMouseButton(b), () => Input.GetMouseButtonDown(b), () => Input.GetMouseButtonUp(b));
    }

    // The Host has no gamepad: current stays null.
    public class Gamepad : InputDevice
    {
        public static Gamepad current => null;
    }

    public class InputSettings
    {
        public ReadOnlyArray<string> supportedDevices { get; set; } = new ReadOnlyArray<string>(new string[0]);
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();
        /// <summary>
        /// The device list here is always exactly the keyboard and mouse. The Input System lists
        /// whatever devices are connected.
        /// </summary>
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(new InputDevice[] { Keyboard.current, Mouse.current });
    }

    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public InputBinding(string path) : this() { this.path = path; }
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type;
            if (binding != null) _bindings.Add(new InputBinding(binding));
        }
        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));
        /// <summary>
        /// Enable and Disable only set the flag. Bindings are never resolved, the action has no
        /// value or callbacks, and the interactions, processors and control type passed to the
        /// constructor are dropped, unlike the Input System's InputAction.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly Func<bool> _pressed, _down, _up;
        internal ButtonControl(Func<bool> pressed, Func<bool> down, Func<bool> up) { _pressed = pressed; _down = down; _up = up; }
        public bool isPressed => _pressed();
        public bool wasPressedThisFrame => _down();
        public bool wasReleasedThisFrame => _up();
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }
        internal KeyControl(Key key, KeyCode code) : base(() => Input.GetKey(code), () => Input.GetKeyDown(code), () => Input.GetKeyUp(code)) { keyCode = key; }
    }

    public class Vector2Control
    {
        private readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) { _read = read; }
        public Vector2 ReadValue() => _read();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}
