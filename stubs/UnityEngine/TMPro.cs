// Stand-in for TextMesh Pro (TMPro): text components that hold their values, font assets.
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        // Size from the shown characters: half an em per character, 1.2 em per line.
        public Vector2 GetPreferredValues()
        {
            string shown = Tags.Replace(text ?? "", "");
            int widest = 0, lines = 0;
            foreach (var l in shown.Split('\n')) { widest = Math.Max(widest, l.Length); lines++; }
            return new Vector2(widest * fontSize * 0.5f, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
