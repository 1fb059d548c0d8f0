/*
 * Loads the class definitions and the RPG data from JSON built into the assembly, or from an
 * override file in the config folder, and fills in missing fields. Stat names are turned into
 * indexes, and rule breaks go to the log. Load and LoadRpgData both read their text through
 * ReadEmbedded and ReadWithOverride. They fall back to the built-in text when the override fails
 * to parse, has too little content or carries an older layout version. Each class that Load keeps
 * runs through Prepare before ValidateExclusive checks that no two classes hand out the same
 * effect. RankUpBlock, RequiredNode and UnlockLevel then use the prepared, tier-sorted nodes to
 * decide whether a node can take a rank.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;

namespace RepoRPG
{
    /// <summary>The class definitions, editable at <c>BepInEx/config/RepoRPG/classes.override.json</c>.</summary>
    internal sealed class ClassDatabase
    {
        /// <summary>
        /// Spreads the tiers evenly up to about four levels below the cap. With MaxLevel 25 the
        /// step is (25-5)/4 = 5, so tiers 1 to 5 open at levels 1, 6, 11, 16 and 21. With MaxLevel
        /// 8 the step is 3/4 = 0, which is raised to 1, so the tiers open at levels 1 to 5.
        /// </summary>
        public static int TierUnlockLevel(int tier)
        {
            int max = Plugin.Cfg.MaxLevel.Value;
            // Tiers is a constant 5, so the divisor is always 4 and can never be zero.
            int step = Math.Max(1, (max - 5) / (Tiers - 1));
            return 1 + (tier - 1) * step;
        }

        public const int Tiers = 5;

        /// <summary>The node a rank in <paramref name="n"/> needs first. Usually the
        /// one in the tier below, but a node names whichever it depends on.</summary>
        public static NodeDef RequiredNode(ClassDef c, BranchDef b, NodeDef n)
        {
            // An explicit requirement is searched across every branch of the class, and the first
            // node with that id wins. If nothing matches, the code falls through to the previous
            // node in the same branch.
            if (!string.IsNullOrEmpty(n.requires))
                for (int k = 0; k < c.branches.Length; k++)
                    foreach (var m in c.branches[k].nodes)
                        if (m.id == n.requires) return m;
            return PreviousNode(b, n);
        }

        /// <summary>When a buff's first rank is available.</summary>
        public static int UnlockLevel(NodeDef n)
            => n.unlockLevel > 0 ? Math.Min(n.unlockLevel, Plugin.Cfg.MaxLevel.Value)
                                 : TierUnlockLevel(n.tier);

        /// <summary>Folder next to the config file.</summary>
        public static string Folder => Path.Combine(Paths.ConfigPath, "RepoRPG");

        /// <summary>What a rider actually edits, so two stats that do the same thing can
        /// be recognized. Ability stats all write through the same ability rider.</summary>
        private static string Underlying(ClassDef c, string stat)
        {
            // A name without a dot is a shared stat and is its own key.
            if (stat.IndexOf('.') < 0) return stat;
            var m = c.active.mods;
            // Ability mods are keyed by class id, so each class's ability power is a separate
            // claim in ValidateExclusive.
            if (stat == m.power) return c.id + ":ability power";
            if (stat == m.duration) return c.id + ":ability duration";
            if (stat == m.area) return c.id + ":ability area";
            if (stat == m.cooldown) return c.id + ":ability cooldown";
            if (stat == m.charges) return c.id + ":ability charges";
            // Rider keys use the same "action X" or "stat Y" form as the rider claims in
            // ValidateExclusive, so a node stat that feeds a rider clashes with another class's
            // rider on the same target. Prepare has already turned a null action into "", which
            // the comparison relies on.
            foreach (var r in c.active.riders)
                if (r.stat == stat) return r.action != "" ? "action " + r.action : "stat " + r.buff;
            // An unmatched name comes back unchanged, and ValidateExclusive reads that as "reaches
            // nothing".
            return stat;
        }

        /// <summary>Attributes are core combat stats on a random drop. Anything under a
        /// class name is something one class owns, and a signature stat belongs to one
        /// class too, so an attribute may give neither.</summary>
        public static List<string> ValidateAttributes(RpgData data)
        {
            // The checks run in a fixed order (signature, then class-only, then unknown), so each
            // effect reports at most one problem. StatIndex must already be resolved by
            // ResolveAll, which is why LoadRpgData resolves attributes before validating them.
            var problems = new List<string>();
            foreach (var a in data.attributes)
                foreach (var e in a.effects)
                {
                    // A null stat counts as empty, which is neither a signature stat nor dotted,
                    // so it is reported as unknown when its index is negative.
                    var stat = e.stat ?? "";
                    if (SignatureStats.Contains(stat))
                        problems.Add("attribute " + a.name + " gives class signature stat " + stat);
                    else if (stat.IndexOf('.') >= 0)
                        problems.Add("attribute " + a.name + " gives class-only stat " + stat);
                    else if (e.StatIndex < 0)
                        problems.Add("attribute " + a.name + ": unknown stat " + stat);
                }
            return problems;
        }

        /// <summary>Class-local stats that the code reads directly rather than through
        /// an ability stat or rider.</summary>
        private static readonly HashSet<string> CodeStats = new HashSet<string>
        {
            "survivor.save_window", "survivor.save_heal", "survivor.save_speed",
        };

        // Shared by every class already, and not something one tree gets to turn on.
        private static readonly HashSet<string> SharedStats = new HashSet<string>
        {
            "ActivePower", "ActiveDuration", "ActiveArea", "CooldownReduction", "AbilityCharges",
        };

        // Stats that belong to one class; attributes may not hand them out.
        private static readonly HashSet<string> SignatureStats = new HashSet<string>
        {
            "GuardAura", "GuardRadius", "StabilizeAura", "AllyRegen", "AuraRadius",
            "ReviveHeal", "MomentumPower", "MomentumMax", "MomentumGrace", "ExtraJumps",
            "HeldItemProtection", "FrenzyPower", "FrenzyMax", "HealOnKill", "LinkStamina",
            "LinkRadius", "ShadowstepSpeed", "DodgeRefund", "DodgeChance", "ScarTissue",
            "ScarTissueMax", "DeathSaves", "AppraiseValue", "AppraiseRareBonus",
            "AppraiseRadius", "EnemySense", "MarkDamage", "MarkDuration",
        };

        /// <summary>Reports anything in <paramref name="classes"/> that would let two
        /// trees overlap.</summary>
        public static List<string> ValidateExclusive(IEnumerable<ClassDef> classes)
        {
            var problems = new List<string>();
            // Maps each effect key to the first class and node that claimed it.
            var owner = new Dictionary<string, (string cls, string where)>();
            void Claim(string effect, ClassDef c, string where)
            {
                // A second claim from the same class is allowed and keeps the first record. A
                // claim from any other class is reported against the first owner.
                if (owner.TryGetValue(effect, out var prev) && prev.cls != c.id)
                    problems.Add("'" + effect + "' is in " + prev.cls + " (" + prev.where +
                                 ") and " + c.id + " (" + where + ")");
                else if (!owner.ContainsKey(effect)) owner[effect] = (c.id, where);
            }

            foreach (var c in classes)
            {
                // Three or four branches pass. Any other count is reported, including zero, which
                // is what Prepare leaves when branches were missing.
                if (c.branches.Length < 3 || c.branches.Length > 4)
                    problems.Add(c.id + " has " + c.branches.Length + " trees (needs 3)");
                foreach (var b in c.branches)
                    foreach (var n in b.nodes)
                        foreach (var e in n.effects)
                        {
                            var stat = e.stat ?? "";
                            // Shared stats are reported and never claimed.
                            if (SharedStats.Contains(stat))
                                problems.Add(c.id + " '" + n.name + "' uses shared stat " + stat);
                            else if (stat.IndexOf('.') >= 0)
                            {
                                // A foreign prefix is reported, but the stat still goes on to be
                                // checked and claimed.
                                if (!stat.StartsWith(c.id + "."))
                                    problems.Add(c.id + " '" + n.name + "' uses another class's stat " + stat);
                                // A class-local stat has to reach something, otherwise it is
                                // a number a tree hands out and nothing ever reads.
                                var under = Underlying(c, stat);
                                // A stat counts as known if Underlying mapped it to an ability or
                                // rider key, if the code reads it directly, or if the class lists
                                // it among its mechanics.
                                bool known = under != stat || CodeStats.Contains(stat) || Array.IndexOf(c.mechanics, stat) >= 0;
                                if (!known) problems.Add(c.id + " '" + n.name + "': " + stat + " does nothing (not an ability stat, rider or known mechanic)");
                                // The stat is claimed even when it was reported as doing nothing.
                                Claim(under, c, n.name);
                            }
                            else if (e.StatIndex < 0) problems.Add(c.id + " '" + n.name + "': unknown stat " + stat);
                            else Claim(stat, c, n.name);
                        }
                // Rider targets are claimed as well, so two classes whose riders drive the same
                // action or buff are reported.
                foreach (var r in c.active.riders)
                    Claim(r.action != "" ? "action " + r.action : "stat " + r.buff, c, c.active.name + " rider");
            }
            return problems;
        }

        /// <summary>
        /// Returns null for a null or unknown id instead of throwing.
        /// </summary>
        public ClassDef Get(string id) => id != null && _byId.TryGetValue(id, out var c) ? c : null;

        /// <summary>Version of the skill tree layout in the loaded class data.</summary>
        public int TreeVersion { get; private set; } = 1;

        /// <summary>The node before <paramref name="n"/> in its branch, which is sorted by tier.</summary>
        public static NodeDef PreviousNode(BranchDef b, NodeDef n)
        {
            // Relies on Prepare having sorted the nodes by tier. The match is by reference, so a
            // node from another branch returns null, and so does the branch's first node.
            NodeDef prev = null;
            foreach (var x in b.nodes)
            {
                if (ReferenceEquals(x, n)) return prev;
                prev = x;
            }
            return null;
        }

        /// <summary>For the tooltips and the Class tab.</summary>
        public enum RankBlock { None, Maxed, NoPoints, LevelTooLow, NeedsPrevious }

        public static ClassDatabase.RankBlock RankUpBlock(ClassDef c, BranchDef b, NodeDef n, ClassProgress p)
        {
            // The checks run in a fixed order, and the first failure is the one shown. A maxed
            // node with no points left reports Maxed, not NoPoints.
            if (p.RankOf(n.id) >= n.maxRank) return ClassDatabase.RankBlock.Maxed;
            if (Leveling.AvailablePoints(p) <= 0) return ClassDatabase.RankBlock.NoPoints;
            if (p.level < UnlockLevel(n)) return ClassDatabase.RankBlock.LevelTooLow;
            var need = RequiredNode(c, b, n);
            // A null requirement (a first-tier node) passes. Otherwise one rank in the required
            // node is enough.
            if (need != null && p.RankOf(need.id) <= 0) return ClassDatabase.RankBlock.NeedsPrevious;
            return ClassDatabase.RankBlock.None;
        }

        /// <summary>
        /// Keeps the order of the file. _byId indexes the same objects for Get.
        /// </summary>
        public readonly List<ClassDef> Classes = new List<ClassDef>();
        private readonly Dictionary<string, ClassDef> _byId = new Dictionary<string, ClassDef>();

        public static ClassDatabase Load()
        {
            // ReadEmbedded throws if the resource is missing, so there is nothing to fall back to
            // here.
            string embedded = ReadEmbedded("classes");
            // The result equals the embedded text when there is no override or the override can't
            // be read. The later checks that stored differs from embedded mean "an override is in
            // use".
            string stored = ReadWithOverride("classes", embedded);

            var db = new ClassDatabase();
            ClassDatabaseFile file = null;
            // A parse error leaves file null, and the empty-classes check below then switches to
            // the built-in data.
            try { file = Json.Deserialize<ClassDatabaseFile>(stored); }
            catch (Exception e) { Plugin.Log.LogError("Class data parse error: " + e.Message); }

            // An override made for an older tree layout is replaced whole, not merged.
            if (file != null && stored != embedded)
            {
                int built = 1;
                // If the built-in text can't be parsed, its version counts as 1.
                try { built = Json.Deserialize<ClassDatabaseFile>(embedded).treeVersion; } catch { }
                if (file.treeVersion < built)
                {
                    Plugin.Log.LogWarning("classes.override.json is for an older skill tree layout (v" +
                        file.treeVersion + ", now v" + built + "); ignoring it. Copy classes.default.json " +
                        "again and re-apply your changes.");
                    file = null;
                    // Resetting stored makes the following steps treat the data as built-in, so no
                    // override error is logged and no complexity fill runs.
                    stored = embedded;
                }
            }

            // A missing file or an empty class list both fall back. The error is logged only when
            // an override was in use.
            if (file?.classes == null || file.classes.Length == 0)
            {
                if (stored != embedded) Plugin.Log.LogError("classes.override.json has no usable classes, falling back to built-in classes.");
                file = Json.Deserialize<ClassDatabaseFile>(embedded);
            }
            // Even the built-in data can yield no classes. The database then loads empty instead
            // of failing.
            if (file.classes == null || file.classes.Length == 0)
            {
                Plugin.Log.LogError("Built-in class data could not be read; no classes available.");
                file.classes = Array.Empty<ClassDef>();
            }

            // A stored file may predate the difficulty bands, so what was deserialized
            // has no complexity. Filled in by id from the built-in data.
            if (stored != embedded && Array.Exists(file.classes, c => c != null && c.complexity <= 0))
                try
                {
                    // Parsed again from the embedded text. Any exception in this fill is
                    // swallowed, leaving the remaining classes without complexity.
                    var built = Json.Deserialize<ClassDatabaseFile>(embedded);
                    foreach (var c in file.classes)
                    {
                        if (c == null || c.complexity > 0) continue;
                        // Matched by id, and the first built-in class with that id is used.
                        // Classes that only exist in the override keep complexity 0.
                        var src = Array.Find(built.classes ?? Array.Empty<ClassDef>(), x => x.id == c.id);
                        if (src == null) continue;
                        c.complexity = src.complexity;
                        if (string.IsNullOrEmpty(c.complexityTip)) c.complexityTip = src.complexityTip;
                        // Combined with |, so a recommendation set in either file is kept.
                        c.recommended = c.recommended | src.recommended;
                    }
                }
                catch { }

            // A missing or zero treeVersion is stored as 1.
            db.TreeVersion = Math.Max(1, file.treeVersion);

            foreach (var c in file.classes)
            {
                // For a duplicate id the first class wins. Later classes with the same id are
                // skipped and never prepared.
                if (string.IsNullOrEmpty(c.id) || db._byId.ContainsKey(c.id))
                {
                    Plugin.Log.LogWarning("Skipping class with missing/duplicate id '" + c.id + "'.");
                    continue;
                }
                // Prepare runs before the class is stored, so every class in Classes has non-null
                // arrays for the validation and rank code to loop over.
                db.Prepare(c);
                db.Classes.Add(c);
                db._byId[c.id] = c;
            }
            // Overlapping trees would stack instead of switching, so they are reported.
            foreach (var problem in ValidateExclusive(db.Classes))
                Plugin.Log.LogError("[skill trees] " + problem);
            return db;
        }

        /// <summary>
        /// Replaces every null collection and string with an empty value so that later code can
        /// loop without null checks. It also resolves each effect's stat index.
        /// </summary>
        private void Prepare(ClassDef c)
        {
            if (c.passives == null) c.passives = Array.Empty<PassiveDef>();
            if (c.branches == null) c.branches = Array.Empty<BranchDef>();
            if (c.active == null) c.active = new ActiveDef();
            if (c.active.actions == null) c.active.actions = Array.Empty<ActionDef>();
            if (c.active.buffs == null) c.active.buffs = Array.Empty<EffectDef>();
            if (c.active.mods == null) c.active.mods = new ActiveMods();
            if (c.active.riders == null) c.active.riders = Array.Empty<RiderDef>();
            foreach (var r in c.active.riders)
            {
                if (r.stat == null) r.stat = "";
                if (r.action == null) r.action = "";
                if (r.buff == null) r.buff = "";
                // An empty buff gets index -1 without a warning. Only a named buff that fails to
                // parse is logged.
                r.BuffIndex = r.buff == "" ? -1 : StatInfo.Parse(r.buff);
                if (r.buff != "" && r.BuffIndex < 0)
                    Plugin.Log.LogWarning("[" + c.id + "] Rider buff '" + r.buff + "' is not a stat.");
            }
            if (c.affinities == null) c.affinities = Array.Empty<string>();
            if (c.group == null) c.group = "";
            if (c.mechanics == null) c.mechanics = Array.Empty<string>();

            foreach (var p in c.passives)
                ResolveAll(c.id, p.effects ?? (p.effects = Array.Empty<EffectDef>()));
            ResolveAll(c.id, c.active.buffs);

            for (int bi = 0; bi < c.branches.Length; bi++)
            {
                var b = c.branches[bi];
                if (b.nodes == null) b.nodes = Array.Empty<NodeDef>();
                // The tier sort is what PreviousNode and the default node ids depend on.
                // Array.Sort is not stable, so nodes that share a tier keep no guaranteed order.
                Array.Sort(b.nodes, (x, y) => x.tier.CompareTo(y.tier));
                foreach (var n in b.nodes)
                {
                    // For example, a node without an id in the first branch of class "survivor" at
                    // tier 3 becomes "survivor.b1.t3".
                    if (string.IsNullOrEmpty(n.id)) n.id = $"{c.id}.b{bi + 1}.t{n.tier}";
                    // Raising maxRank to at least 1 means a node is never reported as maxed before
                    // it has a rank.
                    if (n.maxRank < 1) n.maxRank = 1;
                    if (n.desc == null) n.desc = "";
                    // An empty requires makes RequiredNode use the previous node in the branch.
                    if (n.requires == null) n.requires = "";
                    // The ?? with assignment stores the empty array back on the node, so later
                    // readers see it too.
                    ResolveAll(c.id, n.effects ?? (n.effects = Array.Empty<EffectDef>()));
                }
            }
        }

        public static RpgData LoadRpgData()
        {
            string embedded = ReadEmbedded("rpg");
            RpgData d = null;
            try { d = Json.Deserialize<RpgData>(ReadWithOverride("rpg", embedded)); }
            catch (Exception e) { Plugin.Log.LogError("rpg data parse error: " + e.Message); }
            // Rarities and slots are the only fields whose absence rejects the data as a whole.
            // Other empty lists are filled further down.
            if (d?.rarities == null || d.rarities.Length == 0 || d.slots == null || d.slots.Length == 0)
                { Plugin.Log.LogError("rpg.override.json is invalid, falling back to built-in RPG data."); d = Json.Deserialize<RpgData>(embedded); }
            else
            {
                // An override made for older attributes is replaced by the built-in data.
                var builtIn = Json.Deserialize<RpgData>(embedded);
                // The built-in data is parsed up front so that its attributeVersion can be
                // compared. An older override is then dropped as a whole.
                if (d.attributeVersion < builtIn.attributeVersion)
                {
                    Plugin.Log.LogWarning("rpg.override.json is for the old attributes (v" +
                        d.attributeVersion + ", now v" + builtIn.attributeVersion + "); ignoring it. " +
                        "Copy rpg.default.json again and re-apply your changes.");
                    d = builtIn;
                }
            }
            if (d.attributes == null) d.attributes = Array.Empty<AttributeDef>();
            if (d.uniques == null) d.uniques = Array.Empty<UniqueDef>();
            // Attributes are resolved first because ValidateAttributes reads StatIndex.
            foreach (var a in d.attributes) { ResolveAll("attribute " + a.id, a.effects ?? (a.effects = Array.Empty<EffectDef>())); if (a.category == null) a.category = ""; }
            foreach (var problem in ValidateAttributes(d)) Plugin.Log.LogError("[attributes] " + problem);
            foreach (var u in d.uniques) ResolveAll("unique " + u.name, u.effects ?? (u.effects = Array.Empty<EffectDef>()));
            if (d.perks == null) d.perks = Array.Empty<PerkDef>();
            if (d.upgrades == null) d.upgrades = Array.Empty<UpgradeDef>();
            foreach (var u in d.upgrades) ResolveAll("upgrade " + u.key, u.effects ?? (u.effects = Array.Empty<EffectDef>()));
            foreach (var p in d.perks) ResolveAll("perk " + p.id, p.effects ?? (p.effects = Array.Empty<EffectDef>()));
            // Blessings and curses are filled separately. A non-empty list from the override is
            // kept, and only an empty one is taken from the built-in data.
            if (d.blessings == null || d.blessings.Length == 0 || d.curses == null || d.curses.Length == 0)
            {
                var builtIn = Json.Deserialize<RpgData>(embedded);
                d.blessings = d.blessings is { Length: > 0 } ? d.blessings : (builtIn.blessings ?? Array.Empty<PerkDef>());
                d.curses = d.curses is { Length: > 0 } ? d.curses : (builtIn.curses ?? Array.Empty<PerkDef>());
            }
            foreach (var p in d.blessings) ResolveAll("blessing " + p.id, p.effects ?? (p.effects = Array.Empty<EffectDef>()));
            foreach (var p in d.curses) ResolveAll("curse " + p.id, p.effects ?? (p.effects = Array.Empty<EffectDef>()));
            foreach (var s in d.slots)
            {
                // A slot without bases uses its own name as its only base.
                if (s.bases == null) s.bases = new[] { s.name };
                if (s.desc == null) s.desc = "";
                if (s.affixes == null) s.affixes = Array.Empty<AffixDef>();
                // Affix stats are only checked here. The parsed index isn't stored.
                foreach (var a in s.affixes)
                    if (StatInfo.Parse(a.stat) < 0)
                        Plugin.Log.LogWarning("[slot " + s.id + "] Unknown affix stat '" + a.stat + "'.");
            }
            return d;
        }

        /// <summary>
        /// The classId argument is only a label for the log. Callers pass things like "attribute x"
        /// or "perk y".
        /// </summary>
        public static void ResolveAll(string classId, EffectDef[] effects)
        {
            foreach (var e in effects)
            {
                e.StatIndex = StatInfo.Parse(e.stat ?? "");
                // A negative index on a dotted name is expected for class-local stats, which
                // ValidateExclusive checks instead, so only undotted names are warned about.
                if (e.StatIndex < 0 && (e.stat ?? "").IndexOf('.') < 0)
                    Plugin.Log.LogWarning("[" + classId + "] Unknown stat '" + e.stat + "' ignored.");
            }
        }

        internal static string ReadEmbedded(string stem)
        {
            var asm = typeof(ClassDatabase).Assembly;
            // The resource is looked up as "RepoRPG.<stem>.json". Guide loading uses the same
            // helper with the stem "guide".
            using (var s = asm.GetManifestResourceStream("RepoRPG." + stem + ".json")
                           ?? throw new InvalidOperationException("Embedded " + stem + ".json missing from build."))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Writes the current built-in text to &lt;stem&gt;.default.json on every call, so there is
        /// always a fresh copy to start an override from. A failed write only logs a warning.
        /// </summary>
        public static string ReadWithOverride(string stem, string embedded)
        {
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(Folder);
            try { File.WriteAllText(Path.Combine(Folder, stem + ".default.json"), embedded); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write " + stem + ".default.json: " + e.Message); }
            var path = Path.Combine(Folder, stem + ".override.json");
            // Without an override the embedded text is returned as is. A failed read also returns
            // it, after logging an error.
            if (!File.Exists(path)) return embedded;
            try { Plugin.Log.LogInfo("Using " + stem + ".override.json"); return File.ReadAllText(path); }
            catch (Exception e) { Plugin.Log.LogError(stem + ".override.json unreadable, using built-in data: " + e.Message); return embedded; }
        }
    }
}
