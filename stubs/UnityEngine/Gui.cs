// Stand-in for Unity's IMGUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): lays out and records what is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, DragExited = 15, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum FocusType { Passive = 2, Keyboard = 1 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip, Ellipsis }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }

    public sealed class Event
    {
        static Event s_current = new Event { type = EventType.Ignore };
        public static Event current { get => s_current; set => s_current = value ?? new Event { type = EventType.Ignore }; }
        EventType m_type;
        public EventType type { get => m_type; set { m_type = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public EventModifiers modifiers { get; set; }
        public Vector2 delta { get; set; }
        public string commandName { get; set; } = "";
        internal Vector2 screenMouse;
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        public bool shift { get => Mod(EventModifiers.Shift) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); set => SetMod(EventModifiers.Shift, value); }
        public bool control { get => Mod(EventModifiers.Control) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); set => SetMod(EventModifiers.Control, value); }
        public bool alt { get => Mod(EventModifiers.Alt) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt); set => SetMod(EventModifiers.Alt, value); }
        public bool command { get => Mod(EventModifiers.Command); set => SetMod(EventModifiers.Command, value); }
        public bool capsLock => Mod(EventModifiers.CapsLock);
        public bool functionKey => Mod(EventModifiers.FunctionKey);
        bool Mod(EventModifiers m) => (modifiers & m) != 0;
        void SetMod(EventModifiers m, bool on) => modifiers = on ? modifiers | m : modifiers & ~m;
        public bool isKey => m_type == EventType.KeyDown || m_type == EventType.KeyUp;
        public bool isMouse => m_type == EventType.MouseDown || m_type == EventType.MouseUp || m_type == EventType.MouseMove || m_type == EventType.MouseDrag || m_type == EventType.ContextClick;
        public bool isScrollWheel => m_type == EventType.ScrollWheel;
        public EventType GetTypeForControl(int controlID) => m_type;
        public void Use() { if (m_type == EventType.Repaint || m_type == EventType.Layout) return; m_type = EventType.Used; }
        public static Event KeyboardEvent(string key) => new Event { type = EventType.KeyDown, keyCode = Enum.TryParse<KeyCode>(key, true, out var k) ? k : KeyCode.None };
        public override string ToString() => $"Event:{type}";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
        public override string ToString() => text;
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    [Serializable]
    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle { name = "none" };
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);

        internal int Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
        public float lineHeight => Mathf.Round(Size * 1.15f);
        static readonly Regex tags = new Regex("<[^<>]+>");
        internal string Plain(string t) => t == null ? "" : richText ? tags.Replace(t, "") : t;
        float CharW => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);
        float Width(string line) => line.Length * CharW;
        IEnumerable<string> Lines(string t, float wrapWidth)
        {
            foreach (var raw in Plain(t).Split('\n'))
            {
                if (!wordWrap || wrapWidth <= 0 || Width(raw) <= wrapWidth) { yield return raw; continue; }
                var line = "";
                foreach (var w in raw.Split(' '))
                {
                    var next = line.Length == 0 ? w : line + " " + w;
                    if (line.Length > 0 && Width(next) > wrapWidth) { yield return line; line = w; } else line = next;
                }
                yield return line;
            }
        }
        public Vector2 CalcSize(GUIContent content)
        {
            var text = content?.text ?? "";
            var lines = Plain(text).Split('\n');
            float w = lines.Max(l => Width(l)), h = lines.Length * lineHeight;
            if (content?.image != null) { w += content.image.width; h = Mathf.Max(h, content.image.height); }
            w += padding.horizontal; h += padding.vertical;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            return Lines(content?.text ?? "", width - padding.horizontal).Count() * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            minWidth = wordWrap ? Plain(content?.text ?? "").Split(' ', '\n').Select(x => Width(x)).DefaultIfEmpty(0).Max() + padding.horizontal : maxWidth;
        }
        public Vector2 GetCursorPixelPosition(Rect position, GUIContent content, int cursorStringIndex) => new Vector2(position.x + padding.left + cursorStringIndex * CharW, position.y + padding.top);
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record("box", position, null, false);
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) => GUI.Record("label", position, content?.text, false, this);
        public void Draw(Rect position, GUIContent content, int controlID) => GUI.Record("label", position, content?.text, false, this);
        public void Draw(Rect position, GUIContent content, int controlID, bool on) => GUI.Record("label", position, content?.text, false, this);
        public override string ToString() => $"GUIStyle '{name}'";
    }

    [Serializable]
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = Color.white;
        public float cursorFlashSpeed { get; set; } = -1;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f);
    }

    public sealed class GUISkin : ScriptableObject
    {
        static GUIStyle S(string n, int pad, TextAnchor a = TextAnchor.UpperLeft, bool wrap = false) => new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2, pad / 2), margin = new RectOffset(4, 4, 2, 2), alignment = a, wordWrap = wrap };
        public Font font { get; set; }
        public GUIStyle box { get; set; } = S("box", 4, TextAnchor.UpperCenter, true);
        public GUIStyle label { get; set; } = S("label", 2, TextAnchor.UpperLeft, true);
        public GUIStyle textField { get; set; } = S("textfield", 3);
        public GUIStyle textArea { get; set; } = S("textarea", 3, TextAnchor.UpperLeft, true);
        public GUIStyle button { get; set; } = S("button", 6, TextAnchor.MiddleCenter);
        public GUIStyle toggle { get; set; } = S("toggle", 3);
        public GUIStyle window { get; set; } = S("window", 8, TextAnchor.UpperCenter);
        public GUIStyle horizontalSlider { get; set; } = S("horizontalslider", 0);
        public GUIStyle horizontalSliderThumb { get; set; } = S("horizontalsliderthumb", 0);
        public GUIStyle verticalSlider { get; set; } = S("verticalslider", 0);
        public GUIStyle verticalSliderThumb { get; set; } = S("verticalsliderthumb", 0);
        public GUIStyle horizontalScrollbar { get; set; } = S("horizontalscrollbar", 0);
        public GUIStyle horizontalScrollbarThumb { get; set; } = S("horizontalscrollbarthumb", 0);
        public GUIStyle verticalScrollbar { get; set; } = S("verticalscrollbar", 0);
        public GUIStyle verticalScrollbarThumb { get; set; } = S("verticalscrollbarthumb", 0);
        public GUIStyle scrollView { get; set; } = S("scrollview", 0);
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
        public GUISettings settings { get; } = new GUISettings();
        IEnumerable<GUIStyle> All() => new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb, horizontalScrollbar, horizontalScrollbarThumb, verticalScrollbar, verticalScrollbarThumb, scrollView }.Concat(customStyles ?? new GUIStyle[0]);
        public GUIStyle FindStyle(string styleName) => All().FirstOrDefault(s => s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase));
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? GUIStyle.none;
    }

    public class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        internal static int nextId;
        public static int GetControlID(FocusType focus) => ++nextId;
        public static int GetControlID(int hint, FocusType focus) => ++nextId;
        public static int GetControlID(FocusType focus, Rect position) => ++nextId;
        public static int GetControlID(int hint, FocusType focusType, Rect rect) => ++nextId;
        public static int GetControlID(GUIContent contents, FocusType focus) => ++nextId;
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.ToLocal(screenPoint);
        public static Rect GUIToScreenRect(Rect guiRect) => GUI.ScreenRect(guiRect);
        public static Rect ScreenToGUIRect(Rect screenRect) { var a = ScreenToGUIPoint(screenRect.min); var b = ScreenToGUIPoint(screenRect.max); return Rect.MinMaxRect(a.x, a.y, b.x, b.y); }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GUIToScreenPoint(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var p = GUIToScreenPoint(pivotPoint);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public class GUI
    {
        internal sealed class Drawn { public string kind, text; public Rect screenRect; public bool clickable; }
        static List<Drawn> drawn = new List<Drawn>();
        static bool repaint;
        static readonly Stack<(Vector2, Rect)> clips = new Stack<(Vector2, Rect)>();
        static Vector2 offset;
        static Rect visible = new Rect(0, 0, Screen.width, Screen.height);
        static string nextName, focusedName;
        static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        static GUISkin s_skin, defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => s_skin ?? (s_skin = defaultSkin ?? (defaultSkin = new GUISkin { name = "GameSkin" })); set => s_skin = value; }

        internal static void BeginPass(bool isRepaint) { repaint = isRepaint; if (isRepaint) drawn = new List<Drawn>(); names.Clear(); }
        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity; s_skin = null;
            clips.Clear(); offset = Vector2.zero; visible = new Rect(0, 0, Screen.width, Screen.height); GUIUtility.nextId = 0; GUILayout.Reset();
        }
        internal static List<Drawn> TakeDrawn() { var d = drawn; drawn = new List<Drawn>(); return d; }
        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint(p + offset);
        internal static Vector2 ToLocal(Vector2 s) => (Vector2)matrix.inverse.MultiplyPoint(s) - offset;
        internal static Rect ScreenRect(Rect r)
        {
            var ps = new[] { ToScreen(r.min), ToScreen(r.max), ToScreen(new Vector2(r.xMin, r.yMax)), ToScreen(new Vector2(r.xMax, r.yMin)) };
            return Rect.MinMaxRect(ps.Min(p => p.x), ps.Min(p => p.y), ps.Max(p => p.x), ps.Max(p => p.y));
        }
        internal static void Record(string kind, Rect r, string text, bool clickable, GUIStyle style = null)
        {
            if (!repaint || color.a * contentColor.a <= 0 || !clickable && text != null && style != null && style.normal.textColor.a <= 0) return;
            if (style != null && text != null) text = style.Plain(text);
            var d = new Drawn { kind = kind, text = text, screenRect = ScreenRect(r), clickable = clickable && enabled };
            if (!d.screenRect.Overlaps(visible) && d.screenRect.width > 0) return;
            // text drawn twice a few pixels apart (a drop shadow) reads as one line
            var last = drawn.Count > 0 ? drawn[drawn.Count - 1] : null;
            if (last != null && text != null && last.text == text && last.kind == kind && (last.screenRect.position - d.screenRect.position).sqrMagnitude <= 16 && last.screenRect.size == d.screenRect.size) drawn[drawn.Count - 1] = d;
            else drawn.Add(d);
        }
        static bool Hit(Rect r, out Event e)
        {
            e = Event.current;
            return enabled && e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition);
        }
        static int Id() { var id = GUIUtility.GetControlID(FocusType.Passive); if (nextName != null) { names[id] = nextName; nextName = null; } return id; }
        static string T(GUIContent c) => c?.text;

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, Texture image) => Label(position, new GUIContent(image), skin.label);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, Texture image, GUIStyle style) => Label(position, new GUIContent(image), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Id(); Record("label", position, T(content), false, style); }
        public static void Box(Rect position, string text) => Box(position, new GUIContent(text), skin.box);
        public static void Box(Rect position, Texture image) => Box(position, new GUIContent(image), skin.box);
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Box(position, new GUIContent(text), style);
        public static void Box(Rect position, Texture image, GUIStyle style) => Box(position, new GUIContent(image), style);
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Id(); Record("box", position, T(content), false, style); }

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, Texture image) => Button(position, new GUIContent(image), skin.button);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Button(position, new GUIContent(image), style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Id(); Record("button", position, T(content), true, style);
            if (!Hit(position, out var e)) return false;
            e.Use(); changed = true; return true;
        }
        public static bool RepeatButton(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool RepeatButton(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => Button(position, content, style);

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content) => Toggle(position, value, content, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Toggle(position, value, new GUIContent(text), style);
        public static bool Toggle(Rect position, bool value, Texture image, GUIStyle style) => Toggle(position, value, new GUIContent(image), style);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            Id(); Record("toggle", position, (value ? "[x] " : "[ ] ") + T(content), true, style);
            if (!Hit(position, out var e)) return value;
            e.Use(); changed = true; return !value;
        }
        public static int Toolbar(Rect position, int selected, string[] texts) => Toolbar(position, selected, texts, skin.button);
        public static int Toolbar(Rect position, int selected, string[] texts, GUIStyle style)
        {
            if (texts == null || texts.Length == 0) return selected;
            float w = position.width / texts.Length;
            for (int i = 0; i < texts.Length; i++) if (Button(new Rect(position.x + i * w, position.y, w, position.height), texts[i], style)) selected = i;
            return selected;
        }
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount) => SelectionGrid(position, selected, texts, xCount, skin.button);
        public static int SelectionGrid(Rect position, int selected, string[] texts, int xCount, GUIStyle style)
        {
            if (texts == null || texts.Length == 0) return selected;
            xCount = Math.Max(1, xCount); int rows = (texts.Length + xCount - 1) / xCount; float w = position.width / xCount, h = position.height / rows;
            for (int i = 0; i < texts.Length; i++) if (Button(new Rect(position.x + i % xCount * w, position.y + i / xCount * h, w, h), texts[i], style)) selected = i;
            return selected;
        }

        static string Field(Rect position, string text, int maxLength, GUIStyle style, bool multiline, bool password)
        {
            var id = Id(); text = text ?? "";
            Record("field", position, password ? new string('*', text.Length) : text, true, null);
            var e = Event.current;
            if (Hit(position, out _)) { GUIUtility.keyboardControl = id; focusedName = names.TryGetValue(id, out var n) ? n : null; e.Use(); }
            else if (e.type == EventType.MouseDown && GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            if (enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                var t = text;
                if (e.keyCode == KeyCode.Backspace) { if (t.Length > 0) t = t.Substring(0, t.Length - 1); }
                else if (e.character == '\n') { if (multiline) t += "\n"; else return text; }
                else if (e.character >= ' ') t += e.character;
                else return text;
                if (maxLength > 0 && t.Length > maxLength) t = t.Substring(0, maxLength);
                e.Use(); if (t != text) changed = true; return t;
            }
            return text;
        }
        public static string TextField(Rect position, string text) => Field(position, text, -1, skin.textField, false, false);
        public static string TextField(Rect position, string text, int maxLength) => Field(position, text, maxLength, skin.textField, false, false);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(position, text, -1, style, false, false);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength, style, false, false);
        public static string TextArea(Rect position, string text) => Field(position, text, -1, skin.textArea, true, false);
        public static string TextArea(Rect position, string text, int maxLength) => Field(position, text, maxLength, skin.textArea, true, false);
        public static string TextArea(Rect position, string text, GUIStyle style) => Field(position, text, -1, style, true, false);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength, style, true, false);
        public static string PasswordField(Rect position, string password, char maskChar) => Field(position, password, -1, skin.textField, false, true);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => Field(position, password, maxLength, skin.textField, false, true);

        static float Slider(Rect position, float value, float a, float b, bool horizontal)
        {
            Id(); Record("slider", position, null, false);
            var e = Event.current;
            if (enabled && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && e.button == 0 && position.Contains(e.mousePosition))
            {
                var p = e.mousePosition; var t = horizontal ? (p.x - position.x) / Math.Max(1, position.width) : (p.y - position.y) / Math.Max(1, position.height);
                var v = Mathf.LerpUnclamped(a, b, Mathf.Clamp01(t)); e.Use(); if (v != value) changed = true; return v;
            }
            return value;
        }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slider(position, value, leftValue, rightValue, true);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, leftValue, rightValue, true);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue) => Slider(position, value, topValue, bottomValue, false);
        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb) => Slider(position, value, topValue, bottomValue, false);
        public static float HorizontalScrollbar(Rect position, float value, float size, float leftValue, float rightValue) => Slider(position, value, leftValue, rightValue - size, true);
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) => Slider(position, value, topValue, bottomValue - size, false);

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) => BeginClip(position);
        public static void BeginGroup(Rect position, string text) { Box(position, text); BeginClip(position); }
        public static void BeginGroup(Rect position, GUIStyle style) => BeginClip(position);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) { Box(position, content, style); BeginClip(position); }
        public static void EndGroup() => EndClip();
        public static void BeginClip(Rect position) => BeginClip(position, Vector2.zero, Vector2.zero, false);
        public static void BeginClip(Rect position, Vector2 scrollOffset, Vector2 renderOffset, bool resetOffset)
        {
            clips.Push((offset, visible));
            var sr = ScreenRect(position);
            visible = Rect.MinMaxRect(Math.Max(visible.xMin, sr.xMin), Math.Max(visible.yMin, sr.yMin), Math.Min(visible.xMax, sr.xMax), Math.Min(visible.yMax, sr.yMax));
            offset += position.position + scrollOffset;
        }
        public static void EndClip() { if (clips.Count > 0) (offset, visible) = clips.Pop(); }

        static readonly Stack<Rect> scrollViews = new Stack<Rect>();
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, skin.horizontalScrollbar, skin.verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar, skin.scrollView);
        static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect viewRect, bool h, bool v, GUIStyle hs, GUIStyle vs, GUIStyle bg)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && position.Contains(e.mousePosition))
            {
                scroll += e.delta * 20f; e.Use();
            }
            scroll.x = Mathf.Clamp(scroll.x, 0, Math.Max(0, viewRect.width - position.width));
            scroll.y = Mathf.Clamp(scroll.y, 0, Math.Max(0, viewRect.height - position.height));
            scrollViews.Push(position);
            BeginClip(position, -scroll - viewRect.position, Vector2.zero, false);
            return scroll;
        }
        public static void EndScrollView() => EndScrollView(true);
        public static void EndScrollView(bool handleScrollWheel) { if (scrollViews.Count > 0) scrollViews.Pop(); EndClip(); }
        public static void ScrollTo(Rect position) { }

        public delegate void WindowFunction(int id);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, new GUIContent(text), skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content, skin.window);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, new GUIContent(text), style);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style)
        {
            Box(clientRect, title, style);
            BeginClip(clientRect);
            try { func?.Invoke(id); } finally { EndClip(); }
            return clientRect;
        }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text, style);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Window(id, clientRect, func, content, style);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void BringWindowToFront(int windowID) { }
        public static void FocusWindow(int windowID) { }
        public static void UnfocusWindow() { }

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl == 0 ? "" : focusedName ?? "";
        public static void FocusControl(string name) { focusedName = name; var id = names.FirstOrDefault(kv => kv.Value == name).Key; GUIUtility.keyboardControl = id != 0 ? id : name == null ? 0 : -1; }
    }

    public class GUILayoutOption
    {
        internal enum K { Width, Height, MinWidth, MaxWidth, MinHeight, MaxHeight, ExpandWidth, ExpandHeight }
        internal readonly K kind; internal readonly float value;
        internal GUILayoutOption(K kind, float value) { this.kind = kind; this.value = value; }
    }

    // Automatic layout: controls flow down (vertical groups) or across (horizontal groups) from the current area.
    public class GUILayout
    {
        sealed class Group { public bool horizontal; public Rect area; public float cursor; public float extent; public Vector2 scroll; public bool isScroll; }
        static readonly Stack<Group> groups = new Stack<Group>();
        static Group Top => groups.Count > 0 ? groups.Peek() : (Reset0());
        static Group Reset0() { var g = new Group { area = new Rect(0, 0, Screen.width, Screen.height) }; groups.Push(g); return g; }
        internal static void Reset() { groups.Clear(); }
        static float Opt(GUILayoutOption[] o, GUILayoutOption.K k, float d) { if (o != null) foreach (var x in o) if (x != null && x.kind == k) return x.value; return d; }
        static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top; style = style ?? GUI.skin.label;
            var size = style.CalcSize(content ?? GUIContent.none);
            float w = Opt(options, GUILayoutOption.K.Width, g.horizontal ? size.x : Math.Max(size.x, g.area.width));
            w = Mathf.Clamp(w, Opt(options, GUILayoutOption.K.MinWidth, 0), Opt(options, GUILayoutOption.K.MaxWidth, float.MaxValue));
            if (!g.horizontal && style.wordWrap && content != null) size.y = style.CalcHeight(content, w);
            float h = Opt(options, GUILayoutOption.K.Height, size.y);
            h = Mathf.Clamp(h, Opt(options, GUILayoutOption.K.MinHeight, 0), Opt(options, GUILayoutOption.K.MaxHeight, float.MaxValue));
            return Place(g, w, h, style.margin);
        }
        static Rect Place(Group g, float w, float h, RectOffset m)
        {
            m = m ?? new RectOffset();
            Rect r;
            if (g.horizontal) { r = new Rect(g.area.x + g.cursor + m.left, g.area.y + m.top, w, h); g.cursor += w + m.horizontal; g.extent = Math.Max(g.extent, h + m.vertical); }
            else { r = new Rect(g.area.x + m.left, g.area.y + g.cursor + m.top, Math.Min(w, Math.Max(0, g.area.width - m.horizontal)), h); g.cursor += h + m.vertical; g.extent = Math.Max(g.extent, w + m.horizontal); }
            return r;
        }
        static GUIContent C(string t) => new GUIContent(t);

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Next(C(text), GUI.skin.label, options), text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.Label(Next(content, GUI.skin.label, options), content);
        public static void Label(Texture image, params GUILayoutOption[] options) => GUI.Label(Next(new GUIContent(image), GUI.skin.label, options), image);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(C(text), style, options), text, style);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(content, style, options), content, style);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Next(C(text), GUI.skin.box, options), text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Next(C(text), style, options), text, style);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Box(Next(content, style, options), content, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(C(text), GUI.skin.button, options), text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => GUI.Button(Next(content, GUI.skin.button, options), content);
        public static bool Button(Texture image, params GUILayoutOption[] options) => GUI.Button(Next(new GUIContent(image), GUI.skin.button, options), image);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(C(text), style, options), text, style);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Next(content, style, options), content, style);
        public static bool RepeatButton(string text, params GUILayoutOption[] options) => GUI.RepeatButton(Next(C(text), GUI.skin.button, options), text);
        public static bool RepeatButton(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.RepeatButton(Next(C(text), style, options), text, style);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(C("[x] " + text), GUI.skin.toggle, options), value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Next(C("[x] " + text), style, options), value, text, style);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => GUI.Toggle(Next(content, GUI.skin.toggle, options), value, content);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.TextField(Next(C(text + " "), GUI.skin.textField, options), text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => GUI.TextField(Next(C(text + " "), GUI.skin.textField, options), text, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(Next(C(text + " "), style, options), text, style);
        public static string TextArea(string text, params GUILayoutOption[] options) => GUI.TextArea(Next(C(text + " "), GUI.skin.textArea, options), text);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.TextArea(Next(C(text + " "), style, options), text, style);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.HorizontalSlider(Next(C(""), GUI.skin.horizontalSlider, Concat(options, Height(12))), value, leftValue, rightValue);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Toolbar(Next(C(string.Join("  ", texts)), GUI.skin.button, options), selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => GUI.SelectionGrid(Next(C(string.Join("  ", texts.Take(Math.Max(1, xCount)))), GUI.skin.button, options), selected, texts, xCount);
        static GUILayoutOption[] Concat(GUILayoutOption[] a, GUILayoutOption b) => (a ?? new GUILayoutOption[0]).Concat(new[] { b }).ToArray();

        public static void Space(float pixels) { var g = Top; g.cursor += pixels; }
        public static void FlexibleSpace() { }
        static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            var g = Top;
            float w = Opt(options, GUILayoutOption.K.Width, g.horizontal ? 0 : g.area.width), h = Opt(options, GUILayoutOption.K.Height, 0);
            Rect r = g.horizontal ? new Rect(g.area.x + g.cursor, g.area.y, w, h) : new Rect(g.area.x, g.area.y + g.cursor, w, h);
            var pad = style?.padding ?? new RectOffset();
            groups.Push(new Group { horizontal = horizontal, area = new Rect(r.x + pad.left, r.y + pad.top, Math.Max(0, r.width - pad.horizontal), r.height) });
        }
        static void End()
        {
            if (groups.Count <= 1) return;
            var c = groups.Pop(); var g = Top;
            float w = c.horizontal ? c.cursor : c.extent, h = c.horizontal ? c.extent : c.cursor;
            if (c.area.height > 0 && !c.isScroll) h = Math.Max(h, c.area.height);
            if (c.isScroll) { GUI.EndScrollView(); w = c.area.width; h = c.area.height; }
            if (g.horizontal) { g.cursor += w; g.extent = Math.Max(g.extent, h); } else { g.cursor += h; g.extent = Math.Max(g.extent, w); }
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) => Begin(true, style, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false, style, options);
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { Begin(false, style, options); Label(text, style); }
        public static void EndVertical() => End();
        public static void BeginArea(Rect screenRect) { groups.Push(new Group { area = screenRect }); }
        public static void BeginArea(Rect screenRect, string text) { GUI.Box(screenRect, text); BeginArea(screenRect); }
        public static void BeginArea(Rect screenRect, GUIStyle style) { GUI.Box(screenRect, "", style); BeginArea(style?.padding?.Remove(screenRect) ?? screenRect); }
        public static void BeginArea(Rect screenRect, string text, GUIStyle style) { GUI.Box(screenRect, text, style); BeginArea(screenRect); }
        public static void EndArea() { if (groups.Count > 0) groups.Pop(); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => BeginScrollView(scrollPosition, false, false, options);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            var g = Top;
            float w = Opt(options, GUILayoutOption.K.Width, g.horizontal ? 200 : g.area.width), h = Opt(options, GUILayoutOption.K.Height, Math.Max(0, g.area.yMax - (g.area.y + g.cursor)));
            Rect r = g.horizontal ? new Rect(g.area.x + g.cursor, g.area.y, w, h) : new Rect(g.area.x, g.area.y + g.cursor, w, h);
            var s = GUI.BeginScrollView(r, scrollPosition, new Rect(0, 0, w, 100000));
            groups.Push(new Group { area = new Rect(0, 0, w, 100000), isScroll = true });
            return s;
        }
        public static void EndScrollView() => End();
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Place(Top, Opt(options, GUILayoutOption.K.Width, width), Opt(options, GUILayoutOption.K.Height, height), null);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Next(content, style, options);
        public static Rect GetLastRect() => Rect.zero;
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) => GUI.Window(id, screenRect, i => { BeginArea(new Rect(0, 20, screenRect.width, screenRect.height - 20)); func(i); EndArea(); }, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Window(id, screenRect, i => { BeginArea(new Rect(0, 20, screenRect.width, screenRect.height - 20)); func(i); EndArea(); }, text, style);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.K.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.K.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.K.MinWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.K.MaxWidth, maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.K.MinHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.K.MaxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.K.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.K.ExpandHeight, expand ? 1 : 0);
    }
}
