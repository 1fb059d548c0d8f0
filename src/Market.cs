/*
 * Keeps a price index per valuable category, a demand multiplier per shop group, one timed event
 * and one collector request, all stored in the master's TeamRunSave. HostTick or HostEnsureCurrent
 * notices level changes and runs one step per level crossed, up to three. It then posts a request
 * and broadcasts a State snapshot, which clients take into Cur through Apply. HostExtracted and
 * HostBought record extractions and purchases that the next step consumes. CatMult, ValueMult,
 * PriceMult and the text readouts read only Cur and the current level index, so every machine
 * prices from the snapshot it last received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Random = System.Random;

namespace RepoRPG
{
    /// <summary>The market: values carry a category with its own index, index drifts per run from what the
    /// team hauls, a rotating event colours the whole level, shop prices track each group's demand, and a
    /// collector posts a paying request on the board. All of it replicates from one master-owned state.</summary>
    internal static class Market
    {
        /// <summary>
        /// Count of categories. Ids, Names and every per-category array in State and TeamRunSave
        /// are indexed 0..N-1 in this order, so the literal indexes used below (2 Electronics, 4
        /// Fragile, 5 Heavy, 6 Curiosities, 7 Junk) depend on it.
        /// </summary>
        public const int N = 8;
        /// <summary>
        /// Category definitions in the market file must use these ids exactly. Override categories
        /// are lowercased before the lookup.
        /// </summary>
        public static readonly string[] Ids = { "art", "antiques", "electronics", "tech", "fragile", "heavy", "curiosities", "junk" };
        public static readonly string[] Names = { "Art", "Antiques", "Electronics", "Tech", "Fragile", "Heavy", "Curiosities", "Junk" };

        /// <summary>One event a day at most; the list is what the announcement rolls from.</summary>
        public sealed class EventDef
        {
            public string Id = "";
            public string Name = "";
            public string Desc = "";
            /// <summary>
            /// Number of consecutive levels the event lasts; BeginEvent sets EventUntil to
            /// EventFrom plus this.
            /// </summary>
            public int Levels = 1;
            /// <summary>
            /// Tells BeginEvent what to roll for the placeholder: a category index, a section
            /// index, or a valuable name.
            /// </summary>
            public bool NeedsCat, NeedsSection, NeedsItem;
        }

        /// <summary>
        /// HostStep picks from this list uniformly by index, and DebugNextEvent cycles through it
        /// in order. The percentages in Desc are display text; the real factors are applied in
        /// CatMult, ValueMult, PriceMult, HaulScrapMult, ContractMult and BeginEvent.
        /// </summary>
        public static readonly EventDef[] Events =
        {
            new EventDef{Id="boom",Name="Boom",Desc="{cat} is worth 50% more.",Levels=2,NeedsCat=true},
            new EventDef{Id="crash",Name="Crash",Desc="{cat} is worth 40% less.",Levels=2,NeedsCat=true},
            new EventDef{Id="shortage",Name="Shortage",Desc="The shop's {sec} section has half its stock, at 25% more.",Levels=2,NeedsSection=true},
            new EventDef{Id="frenzy",Name="Collector Frenzy",Desc="{item} is worth double, and a collector wants it.",Levels=1,NeedsItem=true},
            new EventDef{Id="recession",Name="Recession",Desc="Every valuable is worth 10% less; contracts pay 25% more.",Levels=2},
            new EventDef{Id="clearance",Name="Clearance Sale",Desc="The shop's {sec} section is 30% off.",Levels=1,NeedsSection=true},
            new EventDef{Id="fragile_premium",Name="Fragile Premium",Desc="Fragile goods are worth 40% more, everything else 5% less.",Levels=2},
            new EventDef{Id="scrap_drive",Name="Scrap Drive",Desc="Junk is worth double.",Levels=1},
            new EventDef{Id="tech_rush",Name="Tech Rush",Desc="Electronics and Tech are worth 30% more; Art and Antiques 15% less.",Levels=2},
            new EventDef{Id="stimulus",Name="Stimulus",Desc="Every price resets to normal, and the haul pays 10% more Scrap.",Levels=1},
        };

        /// <summary>The four shop sections the events read ({sec}).</summary>
        public static readonly string[] Sections = { "gear", "modules", "consumables", "crates" };
        /// <summary>
        /// Parallel to Sections; SectionOf and EventSec index into both.
        /// </summary>
        public static readonly string[] SectionNames = { "Gear", "Modules", "Consumables", "Crates" };

        static ModConfig C => Plugin.Cfg;
        public static bool On => C.MarketOn.Value;
        /// <summary>
        /// Replaced wholesale by Load; Classify walks its categories in file order.
        /// </summary>
        static MarketFile _file = new MarketFile();
        /// <summary>
        /// Caches each name's category. It is case-insensitive, so names differing only in case
        /// share an entry, and Load clears it so edited keywords take effect.
        /// </summary>
        static readonly Dictionary<string, int> CatCache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a valuable name to a category index from the file's overrides; consulted before any
        /// keyword.
        /// </summary>
        static readonly Dictionary<string, int> Overrides = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Unscaled time before which HostTick does nothing.
        /// </summary>
        static float _nextTick;

        public static void Load()
        {
            string baseline = ClassDatabase.ReadEmbedded("market");
            // A parse failure or a null result leaves an empty MarketFile, so every name then
            // falls through to the size rules in Classify.
            try { _file = Json.Deserialize<MarketFile>(ClassDatabase.ReadWithOverride("market", baseline)) ?? new MarketFile(); }
            catch (Exception ex) { Plugin.Log.LogError("market data parse error: " + ex.Message); _file = new MarketFile(); }
            // Null arrays from the JSON are replaced so the loops in Load and Classify need no
            // null checks.
            if (_file.categories == null) _file.categories = Array.Empty<MarketCatDef>();
            if (_file.overrides == null) _file.overrides = Array.Empty<MarketOverride>();
            // Both tables were built from the previous file, so they are emptied before
            // rebuilding.
            Overrides.Clear(); CatCache.Clear();
            foreach (MarketOverride o in _file.overrides)
            {
                // An override with a null entry, a category not in Ids, or an empty valuable name
                // is dropped. A later override for the same name replaces an earlier one.
                int i = Array.IndexOf(Ids, (o?.category ?? "").ToLowerInvariant());
                if (o != null && i >= 0 && o.valuable != "") Overrides[o.valuable] = i;
            }
        }

        // ---------- category ----------

        /// <summary>An in-run valuable's category; cached per name. Only the order matters — an earlier
        /// category keeps a name away from a broader later one. Name beats size beats Curiosities.</summary>
        public static int CategoryOf(string name)
        {
            // A cache hit returns at once. The cache stops growing at 2000 names; past that, new
            // names are classified on every call and never stored.
            if (CatCache.TryGetValue(name, out int c)) return c;
            c = Classify(name);
            if (CatCache.Count < 2000) CatCache[name] = c;
            return c;
        }

        static int Classify(string name)
        {
            if (Overrides.TryGetValue(name, out int o)) return o;
            // The name is lowercased, "valuable" is replaced by a space, and the result is padded
            // with spaces: "ValuableVase" becomes "  vase ". The padding lets a keyword written
            // with spaces match only at word edges.
            string n = " " + name.ToLowerInvariant().Replace("valuable", " ") + " ";
            foreach (MarketCatDef g in _file.categories)
            {
                // A category with an unknown id or no keyword list is skipped. The first category
                // in file order with a matching keyword wins, and the match is ordinal, so
                // keywords must be lowercase to hit.
                int id = Array.IndexOf(Ids, g.id);
                if (id < 0 || g.keywords == null) continue;
                foreach (string k in g.keywords)
                    if (k != "" && n.IndexOf(k, StringComparison.Ordinal) >= 0) return id;
            }
            // No keyword matched, so the fallback uses the valuable's size and value range, if
            // ValueScale knows the name.
            ValueScale.Item it = ValueScale.Find(name);
            if (it != null)
            {
                if (it.Size >= 3) return 5; // Heavy
                float top = ValueScale.VanillaTopOf(it.Size);
                // Example: if the top vanilla value for this size is 1000, an item whose Max is
                // below 350 counts as Junk.
                if (top > 0 && it.Max < top * 0.35f) return 7; // Junk: low-value within its size
            }
            return 6; // Curiosities
        }

        /// <summary>
        /// Gives each category its share of known valuables, used to renormalise the index in
        /// HostStep. Empty categories get 0.25 so each still counts a little, and the result sums
        /// to 1. Example: counts 6 and 2 with six empty categories give a total of 6 + 2 + 1.5 =
        /// 9.5, so Art weighs about 0.63.
        /// </summary>
        static float[] Weights()
        {
            float[] w = new float[N];
            float total = 0;
            foreach (ValueScale.Item it in ValueScale.AllItems) w[CategoryOf(it.Name)]++;
            for (int i = 0; i < N; i++) { if (w[i] <= 0) w[i] = 0.25f; total += w[i]; }
            for (int i = 0; i < N; i++) w[i] /= total;
            return w;
        }

        /// <summary>
        /// Linear lookup by id; an empty or unknown id gives null, which the readouts treat as no
        /// event.
        /// </summary>
        public static EventDef EventOf(string id)
        {
            foreach (EventDef e in Events) if (e.Id == id) return e;
            return null;
        }

        static float[] Fill(float v) { var f = new float[N]; for (int i = 0; i < N; i++) f[i] = v; return f; }

        // ---------- live state, as clients read it ----------

        public sealed class State
        {
            /// <summary>
            /// This level's index per category. Apply rejects a state whose arrays are not N long.
            /// </summary>
            public float[] Mult = Fill(1f);
            /// <summary>
            /// The index before the last step, kept so Movers can compare against it.
            /// </summary>
            public float[] Prev = Fill(1f);
            // the day's event, active while RunInfo.LevelIndex sits between From and Until
            public string Event = ""; public string EventItem = "";
            /// <summary>
            /// -1 means unset. EventUntil is exclusive, so From 4 with Until 6 covers levels 4 and
            /// 5.
            /// </summary>
            public int EventCat = -1, EventSec = -1, EventFrom = -1, EventUntil = -1;
            // the board request, extracting Need of Cat pays Reward each
            public int ReqCat = -1, ReqNeed, ReqHave, ReqReward, ReqLevel = -1;
            public string ReqGiver = "";
            // group demand: parallel keys and multipliers
            public string[] DemandKeys = Array.Empty<string>();
            public float[] DemandMult = Array.Empty<float>();
            public int Seq;            // bumps on host broadcasts only; Seq 0 is the blank default
        }

        /// <summary>
        /// Only Apply and Reset replace this, and no field of it is assigned here, so readers
        /// always see one whole snapshot.
        /// </summary>
        public static State Cur = new State();

        /// <summary>
        /// True only while the market is on and the current level lies in [EventFrom, EventUntil).
        /// </summary>
        public static bool EventActive(string id) =>
            On && Cur.Event == id && RunInfo.LevelIndex >= Cur.EventFrom && RunInfo.LevelIndex < Cur.EventUntil;

        public static bool EventAnnounced => On && Cur.Event != "" && RunInfo.LevelIndex < Cur.EventFrom;

        /// <summary>The category index's multiplier for this level: the index itself, plus any event that
        /// colours the category.</summary>
        public static float CatMult(int c)
        {
            // A switched-off market or an out-of-range category gives 1. Event factors multiply
            // in, then the product is clamped to the configured range. Example: index 1.2 for Tech
            // under Tech Rush gives 1.2 × 1.3 = 1.56, which a MaxMult of 1.5 trims to 1.5.
            if (!On || c < 0 || c >= N) return 1f;
            float m = Cur.Mult[c];
            if (EventActive("boom") && Cur.EventCat == c) m *= 1.5f;
            if (EventActive("crash") && Cur.EventCat == c) m *= 0.6f;
            if (EventActive("recession")) m *= 0.9f;
            if (EventActive("fragile_premium")) m *= c == 4 ? 1.4f : 0.95f;
            if (EventActive("scrap_drive") && c == 7) m *= 2f;
            // Electronics and Tech go up, Art and Antiques go down, and every other category is
            // untouched.
            if (EventActive("tech_rush")) m *= c == 2 || c == 3 ? 1.3f : c == 0 || c == 1 ? 0.85f : 1f;
            return Mathf.Clamp(m, MinMult, MaxMult);
        }

        /// <summary>
        /// The configured floor is held within 0.2–1 and the ceiling within 1–3, so MinMult ≤ 1 ≤
        /// MaxMult always holds and the clamps never invert.
        /// </summary>
        public static float MinMult => Mathf.Clamp(C.MarketMin.Value, 0.2f, 1f);
        public static float MaxMult => Mathf.Clamp(C.MarketMax.Value, 1f, 3f);

        /// <summary>Full multiplier on one valuable name: category index (with events) times Collector
        /// Frenzy's doubling of that one name.</summary>
        public static float ValueMult(string name)
        {
            if (!On) return 1f;
            // Frenzy doubles after CatMult's clamp, so a frenzied item can reach twice MaxMult.
            float m = CatMult(CategoryOf(name));
            if (EventActive("frenzy") && Cur.EventItem != "" && string.Equals(name, Cur.EventItem, StringComparison.OrdinalIgnoreCase))
                m *= 2f;
            return m;
        }

        /// <summary>Scrap-side multiplier on a whole haul (the stimulus event) and on a contract reward
        /// (recession).</summary>
        public static float HaulScrapMult => EventActive("stimulus") ? 1.1f : 1f;
        public static float ContractMult => EventActive("recession") ? 1.25f : 1f;

        /// <summary>"Art +18%" when the level is colouring a valuable's price, else just the category name.</summary>
        public static string Tag(string name)
        {
            if (!On) return "";
            int c = CategoryOf(name);
            // Example: a ValueMult of 1.18 rounds to 18 and gives "Art +18%". A value of 0.85
            // gives "Art -15%", the sign coming from the number. A value of 0.998 rounds to 0 and
            // gives just "Art".
            int pct = Mathf.RoundToInt((ValueMult(name) - 1f) * 100f);
            return pct == 0 ? Names[c] : Names[c] + " " + (pct > 0 ? "+" : "") + pct + "%";
        }

        // ---------- group demand ----------

        /// <summary>A catalog pick's market group: "gearN" or "unique" for stock picks, any other key as is.</summary>
        public static string Group(string key)
        {
            // Stock keys split on ':'. "stock:2" becomes "gear2", "stock:2:1" becomes "unique",
            // and "stock:" alone becomes "gear".
            if (key.StartsWith("stock:", StringComparison.Ordinal))
            {
                string[] p = key.Split(':');
                return p.Length > 2 && p[2] == "1" ? "unique" : "gear" + (p.Length > 1 ? p[1] : "0");
            }
            // Consumable, service and any other keys come back unchanged, so each is its own
            // group.
            if (key.StartsWith("cons:", StringComparison.Ordinal)) return key;
            if (key.StartsWith("svc:", StringComparison.Ordinal)) return key;
            return key;
        }

        /// <summary>The section a group belongs to for the events that read {sec}, or -1 if the group is in
        /// none.</summary>
        public static int SectionOf(string group)
        {
            // The "gear" prefix covers every rarity group from Group. Services and unknown groups
            // get -1, so section events never touch them.
            if (group.StartsWith("gear", StringComparison.Ordinal) || group == "unique") return 0;
            if (group == "module") return 1;
            if (group.StartsWith("cons:", StringComparison.Ordinal)) return 2;
            if (group == "crate" || group == "premium") return 3;
            return -1;
        }

        /// <summary>The group's demand multiplier with any section event on it, clamped 0.5-1.6.</summary>
        public static float PriceMult(string key)
        {
            // The "lock" key always prices at 1.
            if (!On || key == "lock") return 1f;
            string g = Group(key);
            float m = 1f;
            int i = Array.IndexOf(Cur.DemandKeys, g);
            // A group has no row until HostStep adds one, so until then it prices at 1.
            if (i >= 0 && i < Cur.DemandMult.Length && Cur.DemandMult[i] > 0.01f) m = Cur.DemandMult[i];
            int sec = SectionOf(g);
            // Shortage and clearance apply only to groups in the rolled section. The final 0.5–1.6
            // clamp is wider than the 0.75–1.3 demand range HostStep keeps, leaving room for these
            // factors.
            if (sec >= 0 && sec == Cur.EventSec)
            {
                if (EventActive("shortage")) m *= 1.25f;
                if (EventActive("clearance")) m *= 0.7f;
            }
            return Mathf.Clamp(m, 0.5f, 1.6f);
        }

        /// <summary>
        /// True while a shortage covers this section index.
        /// </summary>
        public static bool Short(int section) => EventActive("shortage") && Cur.EventSec == section;

        // ---------- host ticks ----------

        static TeamRunSave Team => RpgRuntime.Instance?.HostRun?.team;

        /// <summary>
        /// Pads the save's lists to their required lengths (N per category, one per demand key) so
        /// the indexing below cannot run past them. Existing values are kept.
        /// </summary>
        static void Ensure(TeamRunSave t)
        {
            while (t.market.Count < N) t.market.Add(1f);
            while (t.marketPrev.Count < N) t.marketPrev.Add(1f);
            while (t.marketDelta.Count < N) t.marketDelta.Add(0f);
            while (t.marketTaken.Count < N) t.marketTaken.Add(0);
            while (t.demandMult.Count < t.demandKeys.Count) t.demandMult.Add(1f);
            while (t.demandIdle.Count < t.demandKeys.Count) t.demandIdle.Add(0);
        }

        /// <summary>Runs at most once a second on the host only.</summary>
        public static void HostTick()
        {
            // Clients return here. On the host, the check is throttled to once a second on
            // unscaled time, so a time scale of zero does not stop it.
            if (!Game.IsMaster() || Time.unscaledTime < _nextTick) return;
            _nextTick = Time.unscaledTime + 1f;
            HostEnsureCurrent();
        }

        /// <summary>Synchronous catch-up: resets on a fresh run, rolls the index forward after a level
        /// boundary, posts the day's request and broadcasts.</summary>
        public static void HostEnsureCurrent()
        {
            TeamRunSave t = Team;
            // Nothing happens on a client or before a host run exists.
            if (t == null || !Game.IsMaster() || !RunReady()) return;
            Ensure(t);
            int lvl = RunInfo.LevelIndex;
            // marketLevel -1 marks a save never stepped, and a level below the stored one means a
            // new climb began. Either way everything is wiped and the first request posted without
            // any drift step.
            if (t.marketLevel < 0 || lvl < t.marketLevel) // a fresh climb: back to the defaults
            {
                for (int i = 0; i < N; i++) { t.market[i] = 1f; t.marketPrev[i] = 1f; t.marketDelta[i] = 0f; t.marketTaken[i] = 0; }
                t.marketEvent = ""; t.marketEventCat = t.marketEventSec = t.marketEventFrom = t.marketEventUntil = -1;
                t.marketEventItem = ""; t.demandKeys.Clear(); t.demandMult.Clear(); t.demandIdle.Clear();
                t.reqCat = -1; t.reqLevel = -1;
                t.marketLevel = lvl;
                HostNewRequest(t, lvl);
                HostBroadcast();
                return;
            }
            if (lvl == t.marketLevel)
            {
                if (Cur.Seq == 0) HostBroadcast(); // nothing local yet on this client either
                return;
            }
            // Each skipped level counts, up to three: going from level 2 to level 7 runs three
            // steps, not five.
            int steps = Mathf.Clamp(lvl - t.marketLevel, 1, 3);
            for (int i = 0; i < steps; i++) HostStep(t);
            t.marketLevel = lvl;
            HostNewRequest(t, lvl);
            RpgRuntime.Instance?.MarkRunDirty();
            HostBroadcast();
        }

        static bool RunReady() => RpgRuntime.Instance?.HostRun != null;

        /// <summary>One level's step: the category indexes drift and renormalise, group demand moves,
        /// events expire and a new one may be announced.</summary>
        static void HostStep(TeamRunSave t)
        {
            // Volatility scales both the extraction pressure and the upward drift. Recovery is the
            // percentage of the distance to 1 removed each step.
            float vol = Mathf.Clamp(C.MarketVolatility.Value, 0f, 3f);
            float rec = Mathf.Clamp01(C.MarketRecovery.Value / 100f);
            for (int i = 0; i < N; i++) t.marketPrev[i] = t.market[i];
            for (int i = 0; i < N; i++)
            {
                float v = t.market[i] + t.marketDelta[i] * vol;
                if (t.marketTaken[i] == 0) v += 0.03f * vol; // untouched category drifts up
                // Example with volatility 1 and recovery 20%: index 1.10 with delta -0.04 becomes
                // 1.06, then 1 + 0.06 × 0.8 = 1.048.
                v = 1f + (v - 1f) * (1f - rec);
                t.market[i] = Mathf.Clamp(v, MinMult, MaxMult);
                // Extraction tallies are consumed here, so they only ever cover the time since the
                // previous step.
                t.marketDelta[i] = 0f;
                t.marketTaken[i] = 0;
            }
            // Dividing by the valuable-weighted average pulls the mean back toward 1. Example:
            // with an average of 1.05, an index of 1.26 becomes 1.2. The clamp afterwards can
            // leave the mean slightly off.
            float[] w = Weights();
            float avg = 0f;
            for (int i = 0; i < N; i++) avg += w[i] * t.market[i];
            if (avg > 0.01f) for (int i = 0; i < N; i++) t.market[i] = Mathf.Clamp(t.market[i] / avg, MinMult, MaxMult);

            // Groups bought this visit and every known group get a row at 1, with all three demand
            // lists growing together so they stay parallel.
            foreach (string k in BoughtThisVisit) // a group bought at least once this visit gets a row
                if (!t.demandKeys.Contains(k)) { t.demandKeys.Add(k); t.demandMult.Add(1f); t.demandIdle.Add(0); }
            foreach (string k in KnownGroups())
                if (!t.demandKeys.Contains(k)) { t.demandKeys.Add(k); t.demandMult.Add(1f); t.demandIdle.Add(0); }
            for (int i = 0; i < t.demandKeys.Count; i++)
            {
                // Demand moves 20% of the way back to 1, then each purchase adds 0.05. A group
                // unbought for two steps running loses an extra 0.1 and its idle count restarts.
                // Example: 1.2 with two buys gives 1.16 + 0.10 = 1.26; 1.0 on its second idle step
                // gives 0.9.
                float m = 1f + (t.demandMult[i] - 1f) * 0.8f, extra = 0;
                int got = 0;
                foreach (string k in BoughtThisVisit) if (k == t.demandKeys[i]) got++;
                if (got > 0) { m += 0.05f * got; t.demandIdle[i] = 0; }
                else if (++t.demandIdle[i] >= 2) { extra = 0.1f; t.demandIdle[i] = 0; } // idle two visits
                t.demandMult[i] = Mathf.Clamp(m - extra, 0.75f, 1.3f);
            }
            // Cleared only here and in Reset, so each purchase is counted in exactly one step.
            BoughtThisVisit.Clear();

            // An event ends once the level reaches its exclusive end. EventFrom and EventUntil
            // keep their old values.
            if (t.marketEvent != "" && RunInfo.LevelIndex >= t.marketEventUntil)
            {
                Plugin.Log.LogInfo("[market] event over: " + t.marketEvent);
                t.marketEvent = ""; t.marketEventCat = t.marketEventSec = -1; t.marketEventItem = "";
            }
            // Seeded from the run seed and the level index, so the same run and level give the
            // same roll. A new event is rolled only when none is running.
            var rng = new Random(RunInfo.Seed * 31 + RunInfo.LevelIndex * 7919);
            // MarketEventChance is a percentage, clamped to 0–100.
            if (t.marketEvent == "" && rng.NextDouble() * 100 < Mathf.Clamp(C.MarketEventChance.Value, 0f, 100f))
            {
                EventDef d = Events[rng.Next(Events.Length)];
                BeginEvent(t, d, rng);
                Plugin.Log.LogInfo($"[market] event announced: {t.marketEvent} (cat {t.marketEventCat}, section {t.marketEventSec}, item '{t.marketEventItem}') for levels {t.marketEventFrom + 1}-{t.marketEventUntil}.");
            }
            var sb = new StringBuilder("[market] after level ").Append(RunInfo.LevelIndex).Append(':');
            for (int i = 0; i < N; i++) sb.Append(' ').Append(Names[i]).Append(' ').Append(t.market[i].ToString("0.00", CultureInfo.InvariantCulture));
            Plugin.Log.LogInfo(sb.ToString());
            Tuning.Note("market", sb.ToString());
        }

        /// <summary>
        /// Lists every group the shop prices: one gear group per rarity from 0 to Gear.MaxRarity
        /// inclusive, the fixed groups, and each consumable except gun mods. Each is named as Group
        /// would return it.
        /// </summary>
        static IEnumerable<string> KnownGroups()
        {
            for (int i = 0; i <= Gear.MaxRarity; i++) yield return "gear" + i;
            yield return "unique"; yield return "module"; yield return "crate"; yield return "premium";
            foreach (ConsumableDef cd in ShopX.Consumables)
                if (!ResearchEcon.IsGunMod(cd.id)) yield return "cons:" + cd.id;
        }

        static string PickValuable(Random rng)
        {
            var names = new List<string>();
            foreach (ValueScale.Item it in ValueScale.AllItems) names.Add(it.Name);
            // Picks uniformly from known valuables; with none known it returns an empty name,
            // which BeginEvent turns into a Boom.
            return names.Count == 0 ? "" : names[rng.Next(names.Count)];
        }

        static void HostNewRequest(TeamRunSave t, int lvl)
        {
            if (!On) { t.reqCat = -1; return; }
            int best = 0;
            // The request goes to the category with the highest index. During a Frenzy it goes to
            // the frenzied item's category instead. The second test reads the save directly
            // because Cur may not yet hold an event BeginEvent has just started.
            for (int i = 1; i < N; i++) if (t.market[i] > t.market[best]) best = i; // '>' lowest category index on a tie
            if (EventActive("frenzy") || (t.marketEvent == "frenzy" && lvl >= t.marketEventFrom && lvl < t.marketEventUntil))
                best = CategoryOf(t.marketEventItem);
            t.reqCat = best; t.reqNeed = 3; t.reqHave = 0;
            t.reqLevel = lvl; t.reqPaid = false;
            // The reward is the configured Scrap, clamped to 0–500, times that category's index:
            // 100 at an index of 1.3 pays 130.
            t.reqReward = Mathf.RoundToInt(Mathf.Clamp(C.MarketRequestScrap.Value, 0f, 500f) * t.market[best]);
            ContractGiverDef[] givers = ContractBoard.Data.givers;
            // The giver is chosen from seed plus level, so it changes per level but repeats in the
            // same run.
            t.reqGiver = givers.Length == 0 ? "A collector" : givers[Mathf.Abs(RunInfo.Seed + lvl) % givers.Length].name;
        }

        /// <summary>A sold pop feeds the score walk and, when it fills the day's request, pays once per
        /// listed player.</summary>
        public static void HostExtracted(ValuableObject v, float value)
        {
            TeamRunSave t = Team;
            if (!On || t == null || v == null) return;
            Ensure(t);
            // Each extraction pushes its category's index down for the next step. The push is 2%
            // of the item's value divided by the level average (at least 1000), capped at 0.06 per
            // item. Example: a value of 1500 against an average of 1000 subtracts 0.03.
            int c = CategoryOf(ValueScale.CleanName(v.gameObject.name));
            t.marketTaken[c]++;
            float avg = Mathf.Max(1000f, ValueScale.LevelAverage);
            t.marketDelta[c] -= Mathf.Min(0.06f, 0.02f * value / avg);
            // Only this level's request counts, and it pays once. Every listed player gets the
            // full reward.
            if (t.reqCat == c && t.reqLevel == RunInfo.LevelIndex && !t.reqPaid)
            {
                t.reqHave++;
                if (t.reqHave >= t.reqNeed)
                {
                    t.reqPaid = true;
                    foreach (PlayerAvatar p in Game.Players()) if (p != null) Scrap.HostGrant(p, t.reqReward, "Market request (" + Names[c] + ")");
                    Plugin.Log.LogInfo($"[market] request done: {t.reqNeed} {Names[c]} for {t.reqGiver}, {t.reqReward} Scrap each.");
                }
                // Broadcasts only when the request count moved; other extractions wait for the
                // next step's broadcast.
                HostBroadcast();
            }
        }

        /// <summary>
        /// Holds the group keys bought since the last step. Duplicates are kept so HostStep can
        /// count repeat purchases, and it is capped at 200 entries.
        /// </summary>
        static readonly List<string> BoughtThisVisit = new List<string>();
        public static void HostBought(string key) { if (!On || BoughtThisVisit.Count >= 200) return; BoughtThisVisit.Add(Group(key)); }

        public static void HostBroadcast()
        {
            TeamRunSave t = Team;
            if (t == null || !Game.IsMaster()) return;
            Ensure(t);
            // Seq counts up from the local Cur, and the state is applied locally before being sent
            // to everyone (-1).
            var s = new State
            {
                Mult = t.market.ToArray(), Prev = t.marketPrev.ToArray(),
                Event = t.marketEvent, EventItem = t.marketEventItem, EventCat = t.marketEventCat, EventSec = t.marketEventSec,
                EventFrom = t.marketEventFrom, EventUntil = t.marketEventUntil,
                ReqCat = t.reqCat, ReqNeed = t.reqNeed, ReqHave = t.reqHave, ReqReward = t.reqReward, ReqLevel = t.reqLevel, ReqGiver = t.reqGiver,
                DemandKeys = t.demandKeys.ToArray(), DemandMult = t.demandMult.ToArray(), Seq = Cur.Seq + 1,
            };
            Apply(s);
            Net.SendMarket(s, -1);
        }

        /// <summary>
        /// Resends the current snapshot to one actor number, host only.
        /// </summary>
        public static void HostSendTo(int actor) { if (Game.IsMaster() && Team != null) Net.SendMarket(Cur, actor); }

        /// <summary>Debug page: the host starts the event after the current one in Events, from this level on.</summary>
        public static string DebugNextEvent()
        {
            TeamRunSave t = Team;
            if (t == null || !Game.IsMaster()) return "Only the host can start a market event";
            Ensure(t);
            int at = 0;
            // Starts the event after the current one, wrapping at the end of the list; with no
            // event running, the first event starts.
            for (int i = 0; i < Events.Length; i++) if (Events[i].Id == t.marketEvent) at = i + 1;
            EventDef d = Events[at % Events.Length];
            // Unseeded, so debug rolls do not follow the run seed.
            var rng = new Random();
            BeginEvent(t, d, rng);
            RpgRuntime.Instance?.MarkRunDirty();
            HostBroadcast();
            return "Market event started: " + (EventOf(t.marketEvent)?.Name ?? t.marketEvent);
        }

        /// <summary>Starts event <paramref name="d"/> at this level, with its category, section or item rolled.</summary>
        static void BeginEvent(TeamRunSave t, EventDef d, Random rng)
        {
            // From is the current level index and Until is exclusive.
            t.marketEvent = d.Id; t.marketEventFrom = RunInfo.LevelIndex; t.marketEventUntil = t.marketEventFrom + d.Levels;
            t.marketEventCat = d.NeedsCat ? rng.Next(N) : -1;
            t.marketEventSec = d.NeedsSection ? rng.Next(Sections.Length) : -1;
            t.marketEventItem = d.NeedsItem ? PickValuable(rng) : "";
            // A Frenzy with no valuable to name becomes a Boom on a random category.
            if (d.Id == "frenzy" && t.marketEventItem == "") { t.marketEvent = "boom"; t.marketEventCat = rng.Next(N); }
            // Stimulus sets the save's indexes to 1 at once. Prev and the extraction tallies are
            // left as they were.
            if (d.Id == "stimulus") for (int i = 0; i < N; i++) t.market[i] = 1f;
        }

        /// <summary>Takes a received state as current, ignoring one with the wrong number of categories.</summary>
        public static void Apply(State s)
        {
            // Only the array lengths are checked; every other field, including Seq, is taken as
            // sent.
            if (s.Mult.Length != N || s.Prev.Length != N) return;
            Cur = s;
            RpgRuntime.Instance?.OnMarketChanged();
        }

        /// <summary>Back to the 1.0 defaults a fresh run starts on.</summary>
        public static void Reset() { Cur = new State(); BoughtThisVisit.Clear(); }

        // ---------- readouts ----------

        /// <summary>The one-liner: the most-moved categories this visit, or "steady".</summary>
        public static string Movers(int count = 3)
        {
            var idx = new List<int>();
            for (int i = 0; i < N; i++) idx.Add(i);
            // Sorts categories by how far the index moved since the previous step, largest first.
            // Up to count of them with a nonzero rounded percentage make the line.
            idx.Sort((a, b) => Mathf.Abs(Cur.Mult[b] - Cur.Prev[b]).CompareTo(Mathf.Abs(Cur.Mult[a] - Cur.Prev[a])));
            var parts = new List<string>();
            foreach (int i in idx)
            {
                // The percentage is relative to the previous index: 1.0 to 1.12 shows +12%. Prev
                // is floored at 0.01 so the division stays finite.
                int pct = Mathf.RoundToInt((Cur.Mult[i] / Mathf.Max(0.01f, Cur.Prev[i]) - 1f) * 100);
                if (pct != 0 && parts.Count < count) parts.Add($"<color={(pct > 0 ? "#73ff66" : "#ff8a7a")}>{Names[i]} {(pct > 0 ? "+" : "")}{pct}%</color>");
            }
            return parts.Count == 0 ? "Prices steady" : string.Join("  ·  ", parts);
        }

        public static string EventText(bool withTiming = true)
        {
            EventDef ed = EventOf(Cur.Event);
            // No text for an unknown event or a switched-off market. A placeholder with an
            // out-of-range index shows "?".
            if (ed == null || !On) return "";
            string desc = ed.Desc
                .Replace("{cat}", Cur.EventCat >= 0 && Cur.EventCat < N ? Names[Cur.EventCat] : "?")
                .Replace("{sec}", Cur.EventSec >= 0 && Cur.EventSec < SectionNames.Length ? SectionNames[Cur.EventSec] : "?")
                .Replace("{item}", ValueScale.ShortName(Cur.EventItem));
            if (!withTiming) return ed.Name + ": " + desc;
            int now = RunInfo.LevelIndex;
            // Before the event starts, its full length is shown; once running, the levels left
            // including this one. Example: with Until 6, level 4 reads "2 more levels" and level 5
            // reads "this level".
            string when = now < Cur.EventFrom
                ? (Cur.EventUntil - Cur.EventFrom == 1 ? "next level" : $"from the next level, {Cur.EventUntil - Cur.EventFrom} levels")
                : (Cur.EventUntil - now <= 1 ? "this level" : $"{Cur.EventUntil - now} more levels");
            return ed.Name + " (" + when + "): " + desc;
        }

        public static string RequestText()
        {
            // Shown only for the current level's valid request. "Each" in the text reflects that
            // HostExtracted pays every player.
            if (!On || Cur.ReqCat < 0 || Cur.ReqCat >= N || Cur.ReqLevel != RunInfo.LevelIndex) return "";
            return Cur.ReqHave < Cur.ReqNeed
                ? $"{Cur.ReqGiver} wants {Names[Cur.ReqCat]}: extract {Cur.ReqNeed} ({Cur.ReqHave}/{Cur.ReqNeed}) for +{Cur.ReqReward} {Scrap.Short} each"
                : $"{Cur.ReqGiver}'s request for {Names[Cur.ReqCat]} done (+{Cur.ReqReward} {Scrap.Short} each)";
        }
    }
}
