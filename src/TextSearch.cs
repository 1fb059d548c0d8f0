using System;
using System.Collections.Generic;
using System.Text;

namespace RepoRPG
{
    /// <summary>
    /// An item's searchable text: the lower-cased text with related terms appended, and its
    /// distinct words of three or more letters or digits.
    /// </summary>
    internal sealed class SearchDoc
    {
        public string Hay = "";
        public string[] Words = Array.Empty<string>();
    }

    /// <summary>
    /// Search that survives small typos. Every search term must appear in the text, either
    /// exactly or, for longer terms, within a small edit distance of one of its words - so
    /// "teliport" still finds "teleport", while short terms stay exact so "ice" doesn't
    /// reach "ace".
    /// </summary>
    internal static class TextSearch
    {
        static readonly char[] Space = { ' ' };
        static readonly (string, string)[] Related =
        {
            ("scrap", "money currency coins cash"),
            ("currency", "money scrap coins cash"),
            ("price", "cost money buy"),
            ("shop", "store buy price"),
            ("xp", "experience exp leveling"),
            ("level", "xp leveling"),
            ("health", "hp heal"),
            ("hp", "health heal"),
            ("heal", "health hp healing"),
            ("revive", "revival respawn death dead"),
            ("death", "dead die revive"),
            ("elite", "elites champion monster enemy"),
            ("enem", "monster monsters enemy"),
            ("monster", "enemy enemies"),
            ("boss", "bosses"),
            ("player", "players lobby count"),
            ("lobby", "players"),
            ("stamina", "sprint energy run"),
            ("sprint", "stamina run energy"),
            ("upgrade", "upgrades"),
            ("cooldown", "ability cd"),
            ("abilit", "ability abilities skill cooldown"),
            ("contract", "contracts quest quests mission missions"),
            ("damage", "dmg"),
            ("threat", "difficulty hard"),
            ("difficult", "hard threat"),
            ("cap", "limit max maximum"),
            ("late join", "latejoin join joining"),
            ("carry", "carrying hold holding"),
            ("valuable", "loot items haul"),
            ("gear", "items equipment loot"),
            ("craft", "crafting parts"),
            ("perk", "perks"),
            ("attribute", "attributes stats"),
            ("chance", "odds probability"),
            ("percent", "%"),
            ("%", "percent"),
        };
        public static string[] Tokens(string query)
        {
            return string.IsNullOrEmpty(query) ? Array.Empty<string>()
                : query.ToLowerInvariant().Split(Space, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Lower-cased, with related terms appended for the words the text contains -
        /// so "coins" finds an item that mentions scrap - then split into distinct words of
        /// three or more letters or digits.</summary>
        public static SearchDoc Doc(string text, bool related = true)
        {
            string s = (text ?? "").ToLowerInvariant();
            if (related)
            {
                StringBuilder b = new StringBuilder(s);
                foreach ((string w, string extra) in Related)
                    if (s.Contains(w)) b.Append(' ').Append(extra);
                s = b.ToString();
            }
            List<string> words = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            int start = -1;
            for (int i = 0; i <= s.Length; i++)
            {
                if (i < s.Length && char.IsLetterOrDigit(s[i])) { if (start < 0) start = i; continue; }
                if (start >= 0)
                {
                    if (i - start >= 3)
                    {
                        string w = s.Substring(start, i - start);
                        if (seen.Add(w)) words.Add(w);
                    }
                    start = -1;
                }
            }
            return new SearchDoc { Hay = s, Words = words.ToArray() };
        }

        /// <summary>How far off a word may be and still count: 0 keeps short terms exact so a
        /// search for "ice" doesn't reach "ace", 1 up to six letters, 2 beyond that.</summary>
        public static int Tolerance(int len)
        {
            return len <= 3 ? 0 : len <= 6 ? 1 : 2;
        }
        public static bool Matches(SearchDoc d, string[] tokens)
        {
            foreach (string t in tokens)
                if (!TokenMatches(d, t)) return false;
            return true;
        }

        /// <summary>Whether one search term appears in the item. The exact substring scan comes
        /// first; only when that finds nothing is each word checked by edit distance, which
        /// forgives typos but is the expensive part.</summary>
        public static bool TokenMatches(SearchDoc d, string t)
        {
            if (d.Hay.IndexOf(t, StringComparison.Ordinal) >= 0) return true;
            int k = Tolerance(t.Length);
            if (k == 0) return false;
            foreach (string w in d.Words)
                if (Close(t, w, 0, w.Length, k)) return true;
            return false;
        }

        static bool Close(string t, string w, int from, int len, int k)
        {
            if (Math.Abs(len - t.Length) <= k && EditDistance(t, w, from, len, k) <= k) return true;
            for (int l = Math.Max(1, t.Length - 1); l <= t.Length + 1 && l < len; l++)
                if (EditDistance(t, w, from, l, k) <= k) return true;
            return false;
        }
        /// <summary>Damerau-Levenshtein distance against a slice of <paramref name="b"/>,
        /// stopping early once a whole row exceeds <paramref name="k"/>; the row buffers are
        /// reused across calls.</summary>
        static int[] _rowPrev = new int[64], _rowCur = new int[64], _rowPrev2 = new int[64];
        static int EditDistance(string a, string b, int from, int len, int k)
        {
            int n = a.Length, m = len;
            if (m + 1 > _rowPrev.Length) { _rowPrev = new int[m + 16]; _rowCur = new int[m + 16]; _rowPrev2 = new int[m + 16]; }
            int[] r2 = _rowPrev2, prev = _rowPrev, cur = _rowCur;
            for (int j = 0; j <= m; j++) prev[j] = j;
            for (int i = 1; i <= n; i++)
            {
                cur[0] = i;
                int best = i;
                for (int j = 1; j <= m; j++)
                {
                    int c = a[i - 1] == b[from + j - 1] ? 0 : 1;
                    int v = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + c);
                    if (i > 1 && j > 1 && a[i - 1] == b[from + j - 2] && a[i - 2] == b[from + j - 1])
                        v = Math.Min(v, r2[j - 2] + 1);
                    cur[j] = v;
                    if (v < best) best = v;
                }
                if (best > k) return k + 1;
                int[] t = r2; r2 = prev; prev = cur; cur = t;
            }
            return prev[m];
        }
        /// <summary>Wrap the stretches of <paramref name="text"/> that match <paramref name="tokens"/>
        /// in a colour, so a filtered card shows where the match is. Exact occurrences are marked;
        /// a term with no exact occurrence marks every whole word that is a close (typo) match.
        /// Given back unchanged when nothing matched.</summary>
        // One reusable mark array, cleared per call (this is single-threaded OnGUI work).
        static bool[] _mark = new bool[256];
        public static string Highlight(string text, string[] tokens, string hex)
        {
            if (string.IsNullOrEmpty(text) || tokens.Length == 0) return text;
            string lower = text.ToLowerInvariant();
            if (lower.Length != text.Length) return text;       // rare lower-casing length change: leave it alone
            if (_mark.Length < text.Length) _mark = new bool[text.Length + 64];
            Array.Clear(_mark, 0, text.Length);
            bool any = false;
            foreach (string t in tokens)
            {
                int pos = 0, hits = 0;
                while ((pos = lower.IndexOf(t, pos, StringComparison.Ordinal)) >= 0)
                {
                    for (int z = pos; z < pos + t.Length; z++) _mark[z] = true;
                    pos += Math.Max(1, t.Length);
                    hits++; any = true;
                }
                if (hits > 0) continue;                          // an exact match outranks a typo'd near-miss
                int kk = Tolerance(t.Length);
                if (kk == 0) continue;
                int ws = -1;
                for (int i2 = 0; i2 <= lower.Length; i2++)
                {
                    if (i2 < lower.Length && char.IsLetterOrDigit(lower[i2])) { if (ws < 0) ws = i2; continue; }
                    if (ws >= 0 && i2 - ws >= 3 && Close(t, lower, ws, i2 - ws, kk))
                    {
                        for (int z = ws; z < i2; z++) _mark[z] = true;
                        any = true;
                    }
                    ws = -1;
                }
            }
            if (!any) return text;
            StringBuilder b = new StringBuilder(text.Length + 32);
            bool open = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (_mark[i] && !open) { b.Append("<color=").Append(hex).Append('>'); open = true; }
                else if (!_mark[i] && open) { b.Append("</color>"); open = false; }
                b.Append(text[i]);
            }
            if (open) b.Append("</color>");
            return b.ToString();
        }
    }
}
