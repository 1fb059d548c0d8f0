/*
 * While Recording is set, records each drawn item with its screen rect, tint, current section and
 * the first calling method that is not a drawing helper. It also keeps one rect per section. Items
 * stops growing at 4000 entries, and Areas keeps only the last rect given for each section.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace RepoRPG
{
    // Rendering trace for DEBUG PALETTE: what each drawn item is and which class draws it. Rects are
    // recorded in screen coordinates.
    internal static class HudTrace
    {
        /// <summary>
        /// Note and Area do nothing while this is false, so nothing is recorded outside a
        /// recording.
        /// </summary>
        public static bool Recording;
        public static string Section = "";
        public static readonly List<Item> Items = new List<Item>();
        public static readonly Dictionary<string, Rect> Areas = new Dictionary<string, Rect>();

        public static readonly HashSet<string> Free = new HashSet<string>
        {
            "nameplates", "scan markers", "team health", "third wave", "cart charger", "research prompts",
            "elements", "world marks", "bet marks", "heal feedback", "cart debug"
        };

        public struct Item { public int N; public string Section, Kind, Creator, Text; public Rect R; public Color C; }

        public static void Note(string kind, Rect gui, Color c, string text = "")
        {
            if (!Recording || Items.Count >= 4000) return;
            var r = ToScreen(gui);
            string who = "?";
            try
            {
                // Skipping two frames leaves out Note and the method that called it. The next
                // frames, up to eight, are searched for the first one that is not a drawing
                // helper, giving "Type.Method". The result is "?" when no such frame is found or
                // the stack walk fails.
                var st = new StackTrace(2, false);
                for (int i = 0; i < st.FrameCount && i < 8; i++)
                {
                    var m = st.GetFrame(i)?.GetMethod();
                    if (m == null) continue;
                    var n = m.Name;
                    if (n == "Fill" || n == "Border" || n == "ShadowLabel" || n == "Label" || n == "DrawIcon" || n == "Note")
                        continue;
                    who = m.DeclaringType?.Name + "." + n;
                    break;
                }
            }
            catch { }
            // N is the 1-based draw order. The colour is multiplied by GUI.color so it records the
            // tint actually applied.
            Items.Add(new Item { N = Items.Count + 1, Section = Section == "" ? "(none)" : Section,
                Kind = kind, Creator = who, Text = text ?? "", R = r, C = c * GUI.color });
        }

        public static void Area(string section, Rect gui)
        {
            if (Recording) Areas[section] = ToScreen(gui);
        }

        /// <summary>
        /// Converts both corners separately, then re-orders them into min and max. A flipped or
        /// scaled GUI matrix therefore still yields a rect with positive width and height.
        /// </summary>
        public static Rect ToScreen(Rect gui)
        {
            var a = GUIUtility.GUIToScreenPoint(new Vector2(gui.xMin, gui.yMin));
            var b = GUIUtility.GUIToScreenPoint(new Vector2(gui.xMax, gui.yMax));
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }
    }
}
