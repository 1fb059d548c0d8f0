using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;

namespace RepoRPG
{
    /// <summary>
    /// The wiki, as data. Every page the player can open is a <see cref="GuideTopic"/>,
    /// and the screens that point at the guide only name a topic: what a page says,
    /// and which screen a page is about, are two different things, and one page can serve
    /// several screens.
    /// </summary>
    [Serializable] public class GuideTerm { public string term = ""; public string meaning = ""; }

    /// <summary>
    /// One thing on a page, with its <c>type</c>, text, list items and terms.
    /// </summary>
    [Serializable] public class GuideBlock
    {
        public string type = "";
        public string title = "";
        public string text = "";
        public string label = "";
        public string tab = "";
        public string name = "";
        public string[] items = Array.Empty<string>();
        public GuideTerm[] terms = Array.Empty<GuideTerm>();
    }

    [Serializable] public class GuideTopic
    {
        public string id = "";
        public string title = "";
        public string icon = "";
        public string summary = "";
        public string keywords = "";
        public GuideBlock[] blocks = Array.Empty<GuideBlock>();
        /// <summary>What search reads: title, summary, keywords and every word on the
        /// page, so looking "stat" up finds the stat page and every page that mentions one.</summary>
        [NonSerialized] public string Haystack = "";
    }

    [Serializable] public class GuideScreen { public string tab = ""; public string topic = ""; }
    [Serializable] public class GuideStep { public string title = ""; public string text = ""; }
    [Serializable] public class GuideSetting { public string key = ""; public string label = ""; }

    [Serializable] public class GuideFile
    {
        public int version = 1;
        public GuideScreen[] screens = Array.Empty<GuideScreen>();
        public GuideSetting[] hostSettings = Array.Empty<GuideSetting>();
        public GuideStep[] walkthrough = Array.Empty<GuideStep>();
        public GuideTopic[] topics = Array.Empty<GuideTopic>();
    }

    internal static class Guide
    {
        public static GuideFile Data = new();
        private static readonly Dictionary<string, GuideTopic> ById = new();

        public static void Load()
        {
            ById.Clear();
            string embedded = ClassDatabase.ReadEmbedded("guide");
            GuideFile g = null;
            try { g = Json.Deserialize<GuideFile>(ClassDatabase.ReadWithOverride("guide", embedded)); }
            catch (Exception e) { Plugin.Log.LogError("guide data parse error: " + e.Message); }
            if (g?.topics == null || g.topics.Length == 0)
            {
                try { g = Json.Deserialize<GuideFile>(embedded); }
                catch { g = new GuideFile(); }
            }
            Data = g ?? new GuideFile();

            var kept = new List<GuideTopic>();
            foreach (var t in Data.topics ?? Array.Empty<GuideTopic>())
            {
                if (t == null || t.id == "" || ById.ContainsKey(t.id)) continue;
                t.blocks ??= Array.Empty<GuideBlock>();
                var sb = new StringBuilder();
                sb.Append(t.title).Append(' ').Append(t.keywords).Append(' ').Append(t.summary);
                foreach (var b in t.blocks)
                {
                    if (b == null) continue;
                    b.items ??= Array.Empty<string>();
                    b.terms ??= Array.Empty<GuideTerm>();
                    sb.Append(' ').Append(b.title).Append(' ').Append(b.text);
                    foreach (var i in b.items) sb.Append(' ').Append(i);
                    foreach (var tm in b.terms) if (tm != null) sb.Append(' ').Append(tm.term).Append(' ').Append(tm.meaning);
                }
                t.Haystack = sb.ToString().ToLowerInvariant();
                ById[t.id] = t;
                kept.Add(t);
            }
            Data.topics = kept.ToArray();
            Data.walkthrough ??= Array.Empty<GuideStep>();
            Data.screens ??= Array.Empty<GuideScreen>();
            Data.hostSettings ??= Array.Empty<GuideSetting>();
        }

        public static IReadOnlyList<GuideTopic> Topics => Data.topics;
        /// <summary>A topic by id, or null. Deliberately not clamped: an unknown id has to
        /// be told apart from the default.</summary>
        public static GuideTopic Get(string id) => id != null && ById.TryGetValue(id, out var t) ? t : null;

        /// <summary>The topic a tab starts on. the first topic is used when nothing
        /// names one: a new screen that was not registered still opens somewhere sensible.</summary>
        public static string TopicForTab(string tab)
        {
            foreach (var s in Data.screens)
                if (s != null && string.Equals(s.tab, tab, StringComparison.OrdinalIgnoreCase)) return s.topic;
            return Data.topics.Length == 0 ? "" : Data.topics[0].id;
        }
    }
}
