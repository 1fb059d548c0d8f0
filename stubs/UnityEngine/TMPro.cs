// Stand-in for TextMesh Pro (TMPro): text components that hold their values, font assets, the input field.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4610, Capline = 8706
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { sourceFontFile = font, name = font.name };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public void SetText(string sourceText) => text = sourceText;
        // Size from the shown characters: half an em per character, 1.2 em per line.
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public Vector2 GetPreferredValues(string text)
        {
            string shown = richText ? Tags.Replace(text ?? "", "") : text ?? "";
            int widest = 0, lines = 0;
            foreach (var l in shown.Split('\n')) { widest = Math.Max(widest, l.Length); lines++; }
            return new Vector2(widest * fontSize * 0.5f, lines * fontSize * 1.2f);
        }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}
