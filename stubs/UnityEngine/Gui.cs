// Stand-in for Unity's IMGUI (GUI, GUIStyle, GUIContent, GUISkin, GUIUtility, Event): lays out and records what is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    public sealed class Event
    {
        static Event s_current = new Event { type = EventType.Ignore };
        /// <summary>
        /// Reading current never gives null here, because a null assignment is replaced by an
        /// Ignore event. Unity's Event.current is null outside OnGUI.
        /// </summary>
        public static Event current { get => s_current; set => s_current = value ?? new Event { type = EventType.Ignore }; }
        EventType m_type;
        public EventType type { get => m_type; set { m_type = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        internal Vector2 screenMouse;
        // the pointer in the coordinates of the current GUI.matrix and clip
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        /// <summary>
        /// Shift and control are read from the keys held in Input at the moment of reading. Unity's
        /// Event instead carries modifier flags captured with the event.
        /// </summary>
        public bool shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        public bool control => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        public bool isKey => m_type == EventType.KeyDown || m_type == EventType.KeyUp;
        public void Use() { if (m_type == EventType.Repaint || m_type == EventType.Layout) return; m_type = EventType.Used; }
        public override string ToString() => $"Event:{type}";
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent("");
        public override string ToString() => text;
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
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
        public float fixedWidth { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; fixedWidth = other.fixedWidth;
        }
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        public static GUIStyle none => new GUIStyle { name = "none" };

        // Measures: a character is about half the font size wide, a line 1.15 font sizes high.
        int Size => fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13;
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
        /// <summary>
        /// Unlike Unity, which measures each glyph of the font, every character here counts the
        /// same width. Measured sizes are therefore only estimates, and a style with fontSize 0 and
        /// no font measures as size 13.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content?.text).Split('\n');
            float w = lines.Max(l => Width(l)), h = lines.Length * lineHeight;
            return new Vector2(fixedWidth > 0 ? fixedWidth : w + padding.horizontal, h + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width) => Lines(content?.text, width - padding.horizontal).Count() * lineHeight + padding.vertical;
        public override string ToString() => $"GUIStyle '{name}'";
    }

    /// <summary>
    /// This skin holds only the label and verticalScrollbar styles. Unity's GUISkin also has
    /// button, box, textField and many other styles.
    /// </summary>
    public sealed class GUISkin : Object
    {
        static GUIStyle S(string n, int pad, TextAnchor a, bool wrap) => new GUIStyle { name = n, padding = new RectOffset(pad, pad, pad / 2, pad / 2), margin = new RectOffset(4, 4, 2, 2), alignment = a, wordWrap = wrap };
        public GUIStyle label { get; set; } = S("label", 2, TextAnchor.UpperLeft, true);
        public GUIStyle verticalScrollbar { get; set; } = S("verticalscrollbar", 0, TextAnchor.UpperLeft, false);
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public static class GUIUtility
    {
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GUI.ToScreen(guiPoint);
        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GUI.ToLocal(screenPoint);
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
    }

    // Draws nothing: records each label's and button's text and screen rect during Repaint for Engine.Screen/Click.
    public class GUI
    {
        internal sealed class Drawn { public string kind, text; public Rect screenRect, clip; public bool clickable; }
        static List<Drawn> drawn = new List<Drawn>();
        static bool repaint;
        static readonly Stack<(Vector2, Rect)> clips = new Stack<(Vector2, Rect)>();
        static Vector2 offset;
        static Rect visible;
        static GUISkin s_skin, defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get => s_skin ?? (s_skin = defaultSkin ?? (defaultSkin = new GUISkin { name = "GameSkin" })); set => s_skin = value; }

        internal static void BeginPass(bool isRepaint) { repaint = isRepaint; if (isRepaint) drawn = new List<Drawn>(); }
        internal static void ResetState()
        {
            color = backgroundColor = Color.white; enabled = true; depth = 0; matrix = Matrix4x4.identity; s_skin = null;
            clips.Clear(); offset = Vector2.zero; visible = new Rect(0, 0, Screen.width, Screen.height);
        }
        internal static List<Drawn> TakeDrawn() { var d = drawn; drawn = new List<Drawn>(); return d; }
        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint(p + offset);
        internal static Vector2 ToLocal(Vector2 s) => (Vector2)matrix.inverse.MultiplyPoint(s) - offset;
        static Rect ScreenRect(Rect r)
        {
            var ps = new[] { ToScreen(r.min), ToScreen(r.max), ToScreen(new Vector2(r.xMin, r.yMax)), ToScreen(new Vector2(r.xMax, r.yMin)) };
            return Rect.MinMaxRect(ps.Min(p => p.x), ps.Min(p => p.y), ps.Max(p => p.x), ps.Max(p => p.y));
        }
        static void Record(string kind, Rect r, string text, bool clickable, GUIStyle style)
        {
            if (!repaint || color.a <= 0 || !clickable && text != null && style != null && style.normal.textColor.a <= 0) return;
            if (style != null && text != null) text = style.Plain(text);
            var d = new Drawn { kind = kind, text = text, screenRect = ScreenRect(r), clip = visible, clickable = clickable && enabled };
            if (!d.screenRect.Overlaps(visible) && d.screenRect.width > 0) return;
            // text drawn twice a few pixels apart (a drop shadow) reads as one line
            var last = drawn.Count > 0 ? drawn[drawn.Count - 1] : null;
            if (last != null && text != null && last.text == text && last.kind == kind && (last.screenRect.position - d.screenRect.position).sqrMagnitude <= 16 && (last.screenRect.size - d.screenRect.size).sqrMagnitude < 0.25f) drawn[drawn.Count - 1] = d;
            else drawn.Add(d);
        }

        public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("label", position, content?.text, false, style);

        // true for a left-button MouseDown inside the rect and inside the visible area of the clip it lies in (the click Engine.Click queues)
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // Unity's GUI.Button reports a click when the mouse is released over it. This one
            // reports it on the press, so the MouseUp that Engine.Click queues after it changes
            // nothing.
            Record("button", position, content?.text, true, style);
            var e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || e.button != 0 || !position.Contains(e.mousePosition) || !visible.Contains(e.screenMouse)) return false;
            e.Use(); return true;
        }

        /// <summary>
        /// Every DrawTexture and DrawTextureWithTexCoords overload draws and records nothing,
        /// unlike Unity, so a texture never shows up in Engine.Screen or Engine.Click.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginClip(Rect position) => BeginClip(position, Vector2.zero);
        static void BeginClip(Rect position, Vector2 scrollOffset)
        {
            clips.Push((offset, visible));
            var sr = ScreenRect(position);
            visible = Rect.MinMaxRect(Math.Max(visible.xMin, sr.xMin), Math.Max(visible.yMin, sr.yMin), Math.Min(visible.xMax, sr.xMax), Math.Min(visible.yMax, sr.yMax));
            offset += position.position + scrollOffset;
        }
        public static void EndClip() { if (clips.Count > 0) (offset, visible) = clips.Pop(); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            var e = Event.current; // the wheel over the view moves it 20 px a step, as Unity's does
            if (e.type == EventType.ScrollWheel && ScreenRect(position).Contains(e.screenMouse)) { scrollPosition += e.delta * 20f; e.Use(); }
            // No scrollbars are drawn or recorded, and the alwaysShow flags and scrollbar styles
            // are ignored. Unity draws scrollbars when the content is larger than the view or when
            // asked to.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height));
            BeginClip(position, -scrollPosition - viewRect.position);
            return scrollPosition;
        }
        public static void EndScrollView() => EndClip();
    }

    // Unity's automatic layout; the code names the type (an alias) and calls none of it.
    public class GUILayout { }
}
