using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // The attribute wing's payoff schedule. The wing pays at fixed thresholds - bonus sets per
    // attribute and per attribute PAIR - and a per-class affinity shaves a point off the favored
    // attributes' bonuses, so identical point totals on different classes build different things.
    // Shipped as embedded "attrbonus" data (overridable); effects go through the shared frame.
    public class AttrMilestone
    {
        public int at;                 // points in this attribute
        public string attr = "";       // attribute id
        public string name = "";
        public string desc = "";
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }
    public class AttrPairing
    {
        public string id = "";
        public string a = "";          // both attributes at >= at =>
        public string b = "";
        public string name = "";
        public string desc = "";
        public int at = 8;
        public EffectDef[] effects = Array.Empty<EffectDef>();
    }
    public class AttrAffinity
    {
        public string @class = "";
        public string[] attrs = Array.Empty<string>();  // favored: -1 needed on its bonuses
    }
    public class AttrBonusFile
    {
        public int version;
        public AttrMilestone[] milestones = Array.Empty<AttrMilestone>();
        public AttrPairing[] pairings = Array.Empty<AttrPairing>();
        public AttrAffinity[] affinity = Array.Empty<AttrAffinity>();
    }

    internal static class AttrBonus
    {
        public static readonly List<AttrMilestone> Milestones = new List<AttrMilestone>();
        public static readonly List<AttrPairing> Pairings = new List<AttrPairing>();
        private static readonly Dictionary<string, string[]> Favored = new Dictionary<string, string[]>();
        private static ModConfig C => Plugin.Cfg;
        public static bool MilestonesOn => C.AttrMilestones.Value;
        public static bool PairingsOn => C.AttrPairings.Value;
        /// <summary>The strength setting for milestones and pairings, clamped to 0.25-2.</summary>
        public static float Strength => Mathf.Clamp(C.AttrMilestoneStrength.Value, 0.25f, 2f);

        public static void Load()
        {
            Milestones.Clear(); Pairings.Clear(); Favored.Clear();
            string txt = ClassDatabase.ReadEmbedded("attrbonus");
            AttrBonusFile file = null;
            try { file = Json.Deserialize<AttrBonusFile>(ClassDatabase.ReadWithOverride("attrbonus", txt)); }
            catch (Exception e) { Plugin.Log.LogError("attrbonus data parse error: " + e.Message); }
            if (file == null || (file.milestones?.Length ?? 0) == 0)
                try { file = Json.Deserialize<AttrBonusFile>(txt); } catch { file = new AttrBonusFile(); }
            if (file == null) return;
            foreach (var m in file.milestones ?? Array.Empty<AttrMilestone>())
                if (m != null && AttributeAlloc.Find(m.attr) != null)
                {
                    m.effects ??= Array.Empty<EffectDef>();
                    ClassDatabase.ResolveAll("milestone " + m.name, m.effects);
                    Milestones.Add(m);
                }
            Milestones.Sort((a, b) => a.at.CompareTo(b.at));
            foreach (var p in file.pairings ?? Array.Empty<AttrPairing>())
                if (p != null && AttributeAlloc.Find(p.a) != null && AttributeAlloc.Find(p.b) != null)
                {
                    p.effects ??= Array.Empty<EffectDef>();
                    ClassDatabase.ResolveAll("pairing " + p.id, p.effects);
                    Pairings.Add(p);
                }
            foreach (var af in file.affinity ?? Array.Empty<AttrAffinity>())
                if (af != null && af.@class != "") Favored[af.@class] = af.attrs ?? Array.Empty<string>();
        }

        public static bool IsFavored(string classId, string attrId) =>
            classId != null && Favored.TryGetValue(classId, out var f) && Array.IndexOf(f, attrId) >= 0;
        public static string[] FavoredOf(string classId) =>
            classId != null && Favored.TryGetValue(classId, out var f) ? f : Array.Empty<string>();
        /// <summary>Needed points for a milestone, with the class's favored attribute one point shorter.</summary>
        public static int Needed(string classId, AttrMilestone m) =>
            m.at - (IsFavored(classId, m.attr) ? 1 : 0);

        /// <summary>Milestones specific to one attribute (ascending by `at`).</summary>
        public static IEnumerable<AttrMilestone> MilestonesOf(string attrId)
        {
            foreach (var m in Milestones) if (m.attr == attrId) yield return m;
        }
        /// <summary>Pairings involving an attribute (either side) - for the wing's "what pairs with this" line.</summary>
        public static IEnumerable<AttrPairing> PairingsOf(string attrId)
        {
            foreach (var p in Pairings) if (p.a == attrId || p.b == attrId) yield return p;
        }

        /// <summary>(key, name, desc, effects) for every milestone/pairing the track has earned.</summary>
        public static List<(string key, string name, string desc, EffectDef[] effects)> Active(RunSave run, string classId)
            => Active(id => run.AttributePoints(id), classId);

        /// <summary>(key, name, desc, effects) for every milestone/pairing threshold the given
        /// per-attribute points cross, class affinity included.</summary>
        public static List<(string key, string name, string desc, EffectDef[] effects)> Active(Func<string, int> pts, string classId)
        {
            var r = new List<(string, string, string, EffectDef[])>();
            if (MilestonesOn)
                foreach (var m in Milestones)
                    if (pts(m.attr) >= Needed(classId, m))
                        r.Add(("m:" + m.attr + m.at, m.name, m.desc, m.effects));
            if (PairingsOn)
                foreach (var p in Pairings)
                    if (pts(p.a) >= p.at && pts(p.b) >= p.at)
                        r.Add(("p:" + p.id, p.name, p.desc, p.effects));
            return r;
        }

        /// <summary>A title for the track's build: the dominant investment earns a name.
        /// A big share across two lines earns the hybrid name instead ("Bruiser", "Ghost").</summary>
        public static string Title(Func<string, int> pts)
        {
            var att = Plugin.Rpg.attributes;
            int total = 0;
            bool Half(string[] ids) { int s = 0; foreach (var id in ids) s += pts(id); return total > 0 && s * 2 >= total; }
            int top = 0, over = 0; string on = "";
            foreach (var d in att) { int v = pts(d.id); total += v; if (v >= 2) over++; if (v > top) { top = v; on = d.id; } }
            if (total < 5) return "Unspent Potential";
            if (Half(new[] { "weapon", "vitality" })) return "Bruiser";
            if (Half(new[] { "stealth", "agility" })) return "Ghost";
            if (Half(new[] { "grip", "finesse", "endurance" })) return "Pack Rat";
            if (on == "fortune" && top >= 8) return "Lucky Devil";
            if (Half(new[] { "throw", "reach" })) return "Marksman";
            if (on == "focus" && top >= 8) return "Spellslinger";
            if (Half(new[] { "recovery", "vitality" }) && pts("recovery") >= 6) return "Field Medic";
            if (Half(new[] { "agility", "leap" })) return "Acrobat";
            if (top * 10 >= total * 6) return "Specialist";
            if (on == "vitality" && top >= 8) return "Tank";
            if (over >= 8) return "Jack of All Trades";
            return "Balanced";
        }
    }
}
