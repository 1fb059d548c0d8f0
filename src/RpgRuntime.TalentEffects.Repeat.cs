/*
 * Computes and draws a "total effects" panel showing how a class's talents change its active
 * ability, passives and talent nodes, and tracks teammates' health for the triage display.
 * BuildEffects builds three stat sheets through SheetFor: one with no talent ranks, one with the
 * saved ranks and one with pending ranks. It runs Ability on each sheet and passes the values
 * through Chain, then stores the measured lines in _effectsLines, with _effectsSplit marking where
 * the left column ends. DrawTalentEffects rebuilds those lines only when its signature string
 * changes, then lays them out in one or two columns. OnTeamHealth keeps _mates in step with each
 * host message, and DrawTeamHealth sorts those mates before drawing bars and a list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Every number the active ability produces, recomputed per ClassDef so the same code prices both
        // the power now and the power after a Confirm. Mimic uses the copied class's ability and cooldown
        // (plus a cooldown penalty), scaled by the copy strength.
        private sealed class AbilityNums
        {
            /// <summary>
            /// One (unit label, magnitude) entry per recognised action, in the order of the source
            /// actions. BuildEffects pairs entries by index across sheets, which works because
            /// every call for the same class uses the same action list.
            /// </summary>
            public List<(string, float)> Acts = new List<(string, float)>();
            public List<string> Riders = new List<string>();
            /// <summary>
            /// Cdr is a percentage after the cap is applied. Power and HealPower are multipliers.
            /// Scale is the copy strength as a fraction from 0.1 to 1 for a copy, and 1 otherwise.
            /// </summary>
            public float Cd, Cdr, Power, HealPower, Dur, Radius, Scale;
            public int Charges;
            /// <summary>
            /// True only when the raw reduction is positive and has reached the configured cap.
            /// </summary>
            public bool CdrCapped;
        }

        /// <summary>
        /// The mods always come from c's own active ability, even while copying, so the class's own
        /// stat keys still apply to a copied ability. The cooldown also takes cdMult, which lets
        /// the caller apply run-wide multipliers.
        /// </summary>
        private static AbilityNums Ability(ClassDef c, ClassDef copy, StatSheet s, float cdMult)
        {
            ActiveMods m = c.active.mods;
            ActiveDef src = copy != null ? copy.active : c.active;
            bool mimic = copy != null;
            // Copy strength is a percentage clamped to 10..100. For example, 40 gives 0.4 and 5
            // gives 0.1.
            float scale = mimic ? Mathf.Clamp(s.Custom("mimic.copy_power"), 10f, 100f) / 100f : 1f;
            // -1 marks "no copy". For example, a copied cooldown of 20 with a 50 penalty gives 30.
            float baseCd = mimic ? copy.active.cooldown
                * (1f + Mathf.Max(0f, s.Custom("mimic.copy_cdpenalty")) / 100f) : -1f;
            var n = new AbilityNums { Scale = scale };
            // Extra charges are floored and never negative, so the count is at least 1. For
            // example, 1.7 extra charges gives 1 + 1 = 2.
            n.Charges = 1 + Math.Max(0, Mathf.FloorToInt(s[Stat.AbilityCharges] + s.Custom(m.charges)));
            // The charge-rate perk only adds cooldown reduction once there is more than one
            // charge, and it is limited to 30 points.
            float chargeSynergy = n.Charges > 1 ? Mathf.Clamp(s.Custom("perk.charge_rate"), 0f, 30f) : 0f;
            float cdrRaw = s[Stat.CooldownReduction] + s.Custom(m.cooldown) + chargeSynergy;
            float cdrCap = Plugin.Cfg.MaxCooldownReduction.Value;
            // The 0.001 tolerance lets a float sum that lands just under the cap still count as
            // capped.
            n.CdrCapped = cdrRaw >= cdrCap - 0.001f && cdrRaw > 0f;
            n.Cdr = Mathf.Min(cdrRaw, cdrCap);
            // A non-positive baseCd falls back to the source ability's own cooldown.
            float baseCooldown = (baseCd > 0f ? baseCd : src.cooldown) * cdMult;
            // Example: a base of 30 with cdMult 1.25 and 40 reduction gives 37.5 × 0.6 = 22.5 s.
            // The result never drops below 1 s.
            n.Cd = Mathf.Max(1f, baseCooldown * (1f - n.Cdr / 100f));
            float pw = s[Stat.ActivePower] + s.Custom(m.power); // flat power points, like the sheet shows
            // Example: 25 power points at copy scale 0.5 gives 1.25 × 0.5 = 0.625.
            n.Power = (1f + pw / 100f) * scale;
            // Same base off the same points; only the heal scaling factor differs.
            n.HealPower = (1f + pw / 100f * Mathf.Clamp01(Plugin.Cfg.HealPowerScaling.Value)) * scale;
            // The duration multiplier is kept on its own because the stun case reuses it.
            float dur = 1f + (s[Stat.ActiveDuration] + s.Custom(m.duration)) / 100f;
            n.Dur = src.duration * dur;
            n.Radius = src.radius * (1f + (s[Stat.ActiveArea] + s.Custom(m.area)) / 100f);
            // Only a copy shrinks the radius (and, for BreachCharge, the duration) by copy
            // strength. The shrink is applied once for each matching action in the list.
            if (mimic) foreach (ActionDef a in src.actions)
            {
                if (a.type == "BreachCharge" || a.type == "ZeroGField" || a.type == "DecoyBeacon") n.Radius *= scale;
                if (a.type == "BreachCharge") n.Dur *= scale;
            }
            foreach (ActionDef a in src.actions)
            {
                // Unknown action types add no entry. Labels that start with "%" or "s " are later
                // used without a leading space.
                switch (a.type)
                {
                    case "ScanValuables":
                        // Item counts are rounded and never fall below 1.
                        n.Acts.Add(("items", Mathf.Max(1, Mathf.RoundToInt(a.value * n.Power)))); break;
                    case "DamageEnemies":
                        n.Acts.Add(("damage", Mathf.RoundToInt(a.value * n.Power))); break;
                    case "BreachCharge":
                        // Unlike DamageEnemies, this damage is left unrounded.
                        n.Acts.Add(("damage", a.value * n.Power)); break;
                    case "StunEnemies":
                        // Stun uses the raw duration multiplier, plus copy scale on a copy. Herald
                        // adds a flat bonus only on its own ability. Example: a value of 2 with
                        // multiplier 1.5 at copy scale 0.5 gives 1.5 s.
                        n.Acts.Add(("s stun", a.value * dur * (mimic ? scale : 1f)
                            + (!mimic && c.id == "herald" ? s.Custom("herald.rally_stun") : 0f))); break;
                    case "HealSelfPct":
                        n.Acts.Add(("% self heal", a.value * n.HealPower)); break;
                    case "HealAllies":
                        n.Acts.Add(("HP ally heal", Mathf.RoundToInt(a.value * n.HealPower))); break;
                    case "HealOverTime":
                        n.Acts.Add(("% heal over time", a.value * n.HealPower)); break;
                    case "RallyCry":
                        n.Acts.Add(("rally strength", a.value * n.Power)); break;
                    case "Reboot": // magnitude is the revive health percent, clamped 1..100
                        n.Acts.Add(("% revive health", Mathf.Clamp(a.value * n.Power, 1f, 100f))); break;
                }
            }
            if (!mimic) foreach (RiderDef r in src.riders)
            { // riders only on the class's own ability, never on a copy
                // A rider is listed only when its stat is positive. The regex puts a space before
                // each inner capital, so "BreachCharge" becomes "Breach Charge"; an empty action
                // becomes "bonus buff".
                if (s.Custom(r.stat) > 0f)
                    n.Riders.Add(r.action != "" ? Regex.Replace(r.action, "(?<!^)([A-Z])", " $1") : "bonus buff");
            }
            return n;
        }

        /// <summary>
        /// Builds a sheet from the given progress, then adds permanent effects that apply only to
        /// the class currently played.
        /// </summary>
        private StatSheet SheetFor(ClassDef c, ClassProgress prog, RunSave run)
        {
            var s = new StatSheet();
            s.Rebuild(c, prog, run, Plugin.Rpg);
            if (c == Current && c.id == "gambler")
            {
                // Blessings and curse count only when the stored gamble key matches the current
                // run key and level index, meaning they were rolled for this level.
                if (run.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex)
                {
                    // The bless multiplier grows with bless_power; for example, 20 gives 1.2. The
                    // curse factor shrinks with curse_soft; for example, 30 gives 0.7, and 100 or
                    // more removes the curse entirely.
                    float pb = 1f + Mathf.Max(0f, s.Custom("gambler.bless_power")) / 100f;
                    float cd = Mathf.Max(0f, 1f - Mathf.Max(0f, s.Custom("gambler.curse_soft")) / 100f);
                    foreach (string id in run.gambleBless)
                    {
                        // Ids that are not found in the blessing or curse lists are skipped.
                        PerkDef pk = Find(Plugin.Rpg.blessings, id);
                        if (pk != null) s.AddPermEffects(pk.effects, pb);
                    }
                    PerkDef cu = Find(Plugin.Rpg.curses, run.gambleCurse);
                    if (cu != null) s.AddPermEffects(cu.effects, cd);
                }
                // Gear find is added whether or not a gamble was rolled this level.
                s.AddPerm(Stat.GearFind, s.Custom("gambler.gear_find"));
            }
            if (c == Current && c.id == "quartermaster") s.AddPerm(Stat.ScrapBonus, s.Custom("quartermaster.scrap"));
            return s;
        }

        // "was → now" with the old value dimmed, and the value after Confirm in the class colour.
        private static string Chain(float without, float now, float pending, bool hasPending, string unit, string col)
        {
            // Changes of 0.004 or less count as equal, which hides float noise. When neither step
            // changes, an empty string is returned and callers drop the row.
            bool changed = Mathf.Abs(now - without) > 0.004f;
            bool pend = hasPending && Mathf.Abs(pending - now) > 0.004f;
            if (!changed && !pend) return "";
            // Example: without 10, now 8, pending 6 with unit " s" shows "10 s → 8 s → 6 s". If
            // only the pending value differs, it shows "8 s → 6 s".
            string c = changed
                ? "<color=#a4a6aa>" + FormatNumber(without) + unit + "</color> → <color=#ffffff>" + FormatNumber(now) + unit + "</color>"
                : "<color=#ffffff>" + FormatNumber(now) + unit + "</color>";
            if (pend) c += " <color=" + col + ">→ " + FormatNumber(pending) + unit + "</color>";
            return c;
        }

        /// <summary>
        /// Looks up the config field name for the stat in Caps and reads that entry's value through
        /// reflection. It returns -1 when there is no mapping, the field is missing or the value
        /// can't be converted.
        /// </summary>
        private static float CapOf(Stat s)
        {
            if (!Caps.TryGetValue(s, out string field)) return -1f;
            try
            {
                var e = typeof(ModConfig).GetField(field)?.GetValue(Plugin.Cfg) as ConfigEntryBase;
                return e == null ? -1f
                    : Convert.ToSingle(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return -1f; }
        }

        private static bool IsCapped(Stat s, float total)
        {
            float cap = CapOf(s);
            // A cap of zero or below means the stat is uncapped.
            if (cap <= 0f) return false;
            // For these three stats the check uses the negated total. For example, a total of -30
            // against a cap of 30 counts as capped.
            bool max = s == Stat.DamageTaken || s == Stat.StaminaDrain || s == Stat.HoldingStaminaDrain;
            return max ? -total >= cap - 0.001f : total >= cap - 0.001f;
        }

        // A node's effect line at a given rank, recomputed from its effects (fixed text is scaled like them).
        private static string NodeAt(NodeDef n, int rank)
        {
            // With no description, the line is built from the node's stat effects, each multiplied
            // by rank.
            string raw = (n.desc ?? "").Replace("CAPSTONE: ", "");
            if (raw == "")
            {
                var parts = new List<string>();
                foreach (EffectDef e in n.effects)
                    if (e.StatIndex >= 0) parts.Add(StatInfo.Describe((Stat)e.StatIndex, e.value * rank));
                return string.Join(", ", parts);
            }
            // Rank 0 or 1 shows the written text unchanged.
            if (rank <= 1) return raw;
            // Each number matched by Num that equals the size of one of the node's effect values
            // is multiplied by rank. Other numbers stay as written. For example, "5% damage" with
            // an effect of 5 at rank 3 becomes "15% damage".
            return Num.Replace(raw, m =>
            {
                if (!float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return m.Value;
                foreach (EffectDef e in n.effects)
                    if (Mathf.Abs(Mathf.Abs(e.value) - v) < 0.001f) return FormatNumber(v * rank);
                return m.Value;
            });
        }

        // What the class's talents do to its abilities and passives: ability numbers include gear, perks
        // and attributes; passives and talents show the change they make. The ability and passives fill
        // the left column, the branches the right one.
        private void BuildEffects(ClassDef vc, ClassProgress vp, ClassProgress shown,
            bool isCurrent, float wLeft, float wRight)
        {
            // L captures w, so setting w later makes the following lines measure at the right
            // column's width.
            float w = wLeft;
            void L(string t, GUIStyle st)
            {
                // Each line's height is measured once here so the draw pass can lay out lines
                // without measuring again.
                _effectsLines.Add((t, st, st.CalcHeight(new GUIContent(t), w)));
            }
            _effectsLines.Clear();
            // The split stays at MaxValue until the left column is finished, so an early return
            // leaves every line in the left column.
            _effectsSplit = int.MaxValue;
            RunSave run = _store.Data;
            // The class colour is passed through ClassTheme.Readable against the panel colour
            // before it is used for pending values.
            string col = "#" + ColorUtility.ToHtmlStringRGB(ClassTheme.Readable(
                ParseColor(vc.color), ClassTheme.Cur.Panel, 4.5f));

            // Pending numbers are shown only for the current class, and only when shown is a
            // different progress object from the saved one.
            bool pending = isCurrent && shown != vp;
            bool any = false;
            // The fourth branch (prestige) is counted only when prestige is usable for the class.
            int nb = Mathf.Min(vc.branches.Length, Account.PrestigeUsable(vc.id) ? 4 : 3);
            for (int b = 0; b < nb; b++)
                foreach (NodeDef n in vc.branches[b].nodes)
                    if (shown.RankOf(n.id) > 0 || vp.RankOf(n.id) > 0) any = true;
            if (!any)
            {
                L("<color=#9a9ca0>No talents yet: spend skill points in any tree to see their effects here.</color>", _small);
                return;
            }

            // A fresh progress with the same level and no ranks gives the "without talents"
            // baseline.
            StatSheet sVp = SheetFor(vc, new ClassProgress { classId = vc.id, level = vp.level }, run);
            StatSheet sSaved = SheetFor(vc, vp, run);
            StatSheet sShown = pending ? SheetFor(vc, shown, run) : sSaved;
            L("YOUR ABILITIES NOW", _bodyB);
            L("<color=#9a9ca0>Without talents → now" + (pending ? " <color="+col+">→ after Confirm</color>" : "")
                + ". Ability numbers include gear, perks and attributes; passives show what talents add.</color>", _small);


            // Cooldown multipliers apply only to the class being played: synergy, 1.2 under the
            // Drained curse and 1.25 with ShortFuse. With both, the result is 1.5 times the
            // synergy value.
            float abMul = 1f;
            if (vc == Current)
            {
                abMul *= SynergyCooldownMult(vc.id);
                if (TeamContracts.CurseNow == "Drained") abMul *= 1.20f;
                if (Difficulty.ShortFuse) abMul *= 1.25f;
            }
            ClassDef mimicCopy = null;
            if (vc.id == "mimic" && isCurrent)
            {
                mimicCopy = MimicCopy();
                // Clamped the same way as in Ability, so the shown strength matches the one used
                // in the numbers.
                float cp = Mathf.Clamp(sSaved.Custom("mimic.copy_power"), 10f, 100f);
                if (mimicCopy != null)
                    L("<b>" + vc.active.name + "</b>: copying <color=" + mimicCopy.color + ">"
                        + mimicCopy.name + "</color>'s " + mimicCopy.active.name
                        + " at <b>" + FormatNumber(cp) + "%</b> strength", _small);
                else
                    L("<b>" + vc.active.name + "</b>: copy strength <b>" + FormatNumber(cp)
                        + "%</b> (no ability copied yet)", _small);
            }
            ActiveDef rowAct = mimicCopy != null ? mimicCopy.active : vc.active;
            // nowA is the talent-free baseline, savedA holds the saved ranks and shownA the
            // pending ones. Each Chain call below takes them in that order.
            AbilityNums nowA = Ability(vc, mimicCopy, sVp, abMul);
            AbilityNums savedA = Ability(vc, mimicCopy, sSaved, abMul);
            AbilityNums shownA = pending ? Ability(vc, mimicCopy, sShown, abMul) : savedA;

            var rows = new List<string>();
            // Entries are paired by index, and the loop stops at the shorter list.
            for (int i = 0; i < savedA.Acts.Count && i < nowA.Acts.Count; i++)
            {
                string u = savedA.Acts[i].Item1;
                // A label such as "damage" becomes " damage", while "% self heal" and "s stun" are
                // used as they are.
                string unit = u.StartsWith("%") || u.StartsWith("s ") ? u : " " + u;
                string ch = Chain(nowA.Acts[i].Item2, savedA.Acts[i].Item2,
                    i < shownA.Acts.Count ? shownA.Acts[i].Item2 : savedA.Acts[i].Item2, pending, unit, col);
                if (ch != "") rows.Add(ch);
            }
            // Range and duration rows appear only when the ability defines a base radius or
            // duration.
            if (rowAct.radius > 0f)
            {
                string ch = Chain(nowA.Radius, savedA.Radius, shownA.Radius, pending, " m range", col);
                if (ch != "") rows.Add(ch);
            }
            if (rowAct.duration > 0f)
            {
                string ch = Chain(nowA.Dur, savedA.Dur, shownA.Dur, pending, " s", col);
                if (ch != "") rows.Add(ch);
            }
            {
                string ch = Chain(nowA.Cd, savedA.Cd, shownA.Cd, pending, " s cooldown", col);
                // The cap note comes from the saved numbers, not the pending ones.
                if (ch != "") rows.Add(ch + (savedA.CdrCapped ? " <color=#ffcc66>(cooldown reduction capped)</color>" : ""));
            }
            {
                string ch = Chain(nowA.Charges, savedA.Charges, shownA.Charges, pending,
                    savedA.Charges == 1 ? " charge" : " charges", col);
                if (ch != "") rows.Add(ch);
            }
            // Dividing by Scale undoes copy strength, which shows talent power points. For
            // example, Power 0.625 at Scale 0.5 gives 25%. Scale is never zero, because it is at
            // least 0.1.
            float P(AbilityNums a) => (a.Power / a.Scale - 1f) * 100f;
            {
                string ch = Chain(P(nowA), P(savedA), P(shownA), pending, "% power", col);
                if (ch != "") rows.Add(ch);
            }
            // Saved riders are listed plainly, and pending riders are listed in the class colour
            // only when they are new.
            foreach (string r in savedA.Riders) rows.Add("adds <b>" + r + "</b>");
            if (pending) foreach (string r in shownA.Riders)
                if (!savedA.Riders.Contains(r)) rows.Add("<color=" + col + ">adds " + r + "</color>");
            L("<b>" + rowAct.name + "</b>: " + (rows.Count > 0 ? string.Join("  ·  ", rows)
                : "<color=#9a9ca0>no changes from talents yet</color>"), _small);

            // Passives: only what the talents add on top of their base values
            AltPassiveDef altUsed = Account.AltInRun(run, vc.id) ? Account.AltDef(vc.id) : null;
            foreach (PassiveDef p in vc.passives)
            {
                // An alternate passive used in this run swaps both the effects and the name of the
                // passive whose name it replaces.
                EffectDef[] effs = altUsed != null && altUsed.replaces == p.name ? altUsed.effects : p.effects;
                string pname = altUsed != null && altUsed.replaces == p.name ? altUsed.name : p.name;
                var rows2 = new List<string>();
                foreach (EffectDef e in effs)
                {
                    if (e.StatIndex < 0) continue;
                    Stat st = (Stat)e.StatIndex;
                    // The passive's base value serves as "without"; the talent sums for the saved
                    // and pending ranks are added on top.
                    float sumV = TalentSum(vc, vp, e.stat, nb);
                    float sumP = pending ? TalentSum(vc, shown, e.stat, nb) : sumV;
                    // Effects that no talent touches are left out.
                    if (Mathf.Abs(sumV) < 0.001f && Mathf.Abs(sumP) < 0.001f) continue;
                    string u = StatUnit(st);
                    string ch = Chain(e.value, e.value + sumV, e.value + sumP, pending, u, col);
                    if (ch == "") continue;
                    // The cap mark is checked against the saved sheet's permanent total.
                    rows2.Add(StatName(st) + " " + ch + (IsCapped(st, sSaved.Perm(st)) ? " <color=#ffcc66>(capped)</color>" : ""));
                }
                if (rows2.Count > 0) L("<b>" + pname + "</b>: " + string.Join("  ·  ", rows2), _small);
            }

            // Lines added from here on go to the right column and are measured at the right
            // column's width.
            _effectsSplit = _effectsLines.Count;
            w = wRight;

            // Branches: what each talent becomes, before → after.
            for (int b = 0; b < nb; b++)
            {
                BranchDef br = vc.branches[b];
                int spent = 0, newspent = 0;
                // Ranks spent in this branch before and after Confirm. The branch is skipped when
                // both are zero.
                foreach (NodeDef n in br.nodes) { spent += vp.RankOf(n.id); newspent += shown.RankOf(n.id); }
                if (spent == 0 && newspent == 0) continue;
                // Branch index 3 and above is the prestige branch.
                string hdr = (b >= 3 ? "PRESTIGE: " : "") + br.name.ToUpperInvariant()
                    + string.Format("  ({0} PTS{1})", spent, newspent != spent ? string.Format(" <color={0}>→ {1}</color>", col, newspent) : "");
                L(hdr, _bodyB);
                foreach (NodeDef n in br.nodes)
                {
                    int r = vp.RankOf(n.id), r2 = shown.RankOf(n.id);
                    if (r == 0 && r2 == 0) continue;
                    string star = n.capstone ? "<color=#ffd75a>★ CAPSTONE</color>  " : "";
                    string nm = n.capstone ? "<color=#ffd75a><b>" + n.name + "</b></color>" : "<b>" + n.name + "</b>";
                    string rk = r2 != r
                        ? string.Format("({0}/{1} <color={2}>→ {3}/{4}</color>)", r, n.maxRank, col, r2, n.maxRank)
                        : string.Format("({0}/{1})", r, n.maxRank);
                    // Changed ranks show "old → new PENDING", and a node that is new this time
                    // shows only its pending text.
                    string desc = r2 != r
                        ? (r > 0 ? NodeAt(n, r) + " <color=" + col + ">→ " + NodeAt(n, r2) + "  PENDING</color>"
                            : "<color=" + col + ">" + NodeAt(n, r2) + "  PENDING</color>")
                        : NodeAt(n, r);
                    string cap = "";
                    // The first capped effect adds the mark. The check uses the pending sheet
                    // whenever changes are pending.
                    foreach (EffectDef ef in n.effects)
                        if (ef.StatIndex >= 0 && IsCapped((Stat)ef.StatIndex, (pending ? sShown : sSaved).Perm((Stat)ef.StatIndex)))
                        { cap = " <color=#ffcc66>(capped)</color>"; break; }
                    L(star + nm + " " + rk + ": " + desc + cap, _small);
                }
            }
        }

        /// <summary>
        /// Sums value × rank over the first nb branches for effects whose stat matches, ignoring
        /// case.
        /// </summary>
        private static float TalentSum(ClassDef c, ClassProgress prog, string stat, int nb)
        {
            float s = 0f;
            for (int b = 0; b < nb; b++)
                foreach (NodeDef n in c.branches[b].nodes)
                {
                    int r = prog.RankOf(n.id);
                    if (r > 0)
                        foreach (EffectDef e in n.effects)
                            if (string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase)) s += e.value * r;
                }
            return s;
        }

        // The human name of a stat, taken from StatInfo.Describe's own text.
        private static string StatName(Stat s)
        {
            // Strips the leading "+1", an optional m, s or % unit and the spaces after it from the
            // stat's description at value 1, leaving only the name.
            return Regex.Replace(StatInfo.Describe(s, 1f), @"^\+1(m|s|%)?\s*", "");
        }

        private static string StatUnit(Stat s)
        {
            // Returns "m", "s" or "%" when the description at value 1 carries that unit, and ""
            // otherwise.
            Match m = Regex.Match(StatInfo.Describe(s, 1f), @"^\+1(m|s|%)");
            return m.Success ? m.Groups[1].Value : "";
        }

        private void DrawTalentEffects(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shown, bool isCurrent)
        {
            float pad = PadIn;
            float hdrH = Mathf.Max(LineH(_h2), BtnH);
            var rect = new Rect(area.x + pad, area.y + pad + hdrH + 8f,
                area.width - 2f * pad, area.height - 2f * pad - hdrH - 8f);
            // Two columns only when wide enough
            bool two = rect.width >= 900f * Mathf.Max(1f, _fontMul);
            // colW is the usable width inside the scroll area.
            float colW = ScrollW(rect);
            // Two columns share the width, with a 16 px gap between them.
            float wH = two ? (colW - 16f) / 2f : colW;
            // Hashing the pending entries makes a different pending allocation with the same point
            // total still trigger a rebuild.
            int cph = 0;
            if (isCurrent)
                foreach (KeyValuePair<string, int> kv in _talentPending)
                    cph += kv.Key.GetHashCode() * 397 ^ kv.Value;
            // Holds every input BuildEffects and the layout depend on. Any change rebuilds the
            // lines; otherwise the cached lines are reused every frame.
            string sig = $"{vc.id}|{vp.SpentPoints()}|{shown.SpentPoints()}|{cph}|{_statsVersion}|" +
                         $"{Mathf.RoundToInt(wH)}|{two}|{_fontMul:0.00}|{(vc.id == "mimic" ? MimicCopy()?.id : "")}|{TeamContracts.CurseNow}|{Difficulty.ShortFuse}";
            if (sig != _effectsSig)
            {
                _effectsSig = sig;
                _effectsTwoCols = two;
                BuildEffects(vc, vp, shown, isCurrent, wH, wH);
                _effectsLeftH = _effectsRightH = 0f;
                for (int i = 0; i < _effectsLines.Count; i++)
                {
                    // Mirrors the draw loop's spacing: an empty line takes 4 plus the 4 gap, each
                    // line gets 4 below it, and each heading after the first gets 8 above it.
                    float hh = (_effectsLines[i].Item1 == "" ? 4f : _effectsLines[i].Item3)
                        + 4f + (_effectsLines[i].Item2 == _bodyB && i > 0 ? 8f : 0f);
                    if (i < _effectsSplit) _effectsLeftH += hh; else _effectsRightH += hh;
                }
                // In two columns the panel is as tall as the taller column; in one column the two
                // parts are stacked with a 16 px gap.
                _effectsH = two ? Mathf.Max(_effectsLeftH, _effectsRightH)
                    : _effectsLeftH + (_effectsRightH > 0f ? 16f + _effectsRightH : 0f);
            }

            Box(area, false, false, false);
            ShadowLabel(new Rect(area.x + pad, area.y + pad + (hdrH - LineH(_h2)) / 2f,
                area.width * 0.4f, LineH(_h2)), "TOTAL EFFECTS", _h2, Accent, 2f);
            // Tab buttons are placed from the right edge leftwards and stop before one would
            // overlap the title.
            float rx2 = area.x + pad + TextW("TOTAL EFFECTS", _h2) + 16f;
            float ctr = area.xMax - pad;
            foreach (string tabn in new[] { "Gear", "Perks", "Attributes" })
            {
                float w = Mathf.Max(110f, TextW("> " + tabn.ToUpperInvariant(), _btn) + S4);
                if (ctr - w < rx2) break;
                ctr -= w;
                if (Btn(new Rect(ctr, area.y + pad, w, BtnH), tabn, true))
                {
                    // Names that are missing from TabNames are ignored.
                    int ti = Array.IndexOf(TabNames, tabn);
                    if (ti >= 0) SwitchTabTo(ti);
                }
                ctr -= 8f;
            }

            // A soft rule under the total-effects title, then the scrollable area.
            Fill(new Rect(area.x + pad, rect.y - 4f - 1f, area.width - 2f * pad, 1f), new Color(Accent.r, Accent.g, Accent.b, 0.35f));
            // Scrolling is used only when the content is taller than the area. Inside the scroll
            // view, coordinates start at 0.
            bool scroll = _effectsH > rect.height + 1f;
            if (scroll)
                _effectsScroll = BeginScroll(ScrollEffects, rect, _effectsScroll,
                    new Rect(0, 0, colW, _effectsH));
            float left = scroll ? 0f : rect.x;
            float y = scroll ? 0f : rect.y;
            float y2 = y;
            float x2 = left;
            for (int i = 0; i < _effectsLines.Count; i++)
            {
                // At the split, two-column mode moves to the right column and resets y to the top,
                // while one-column mode adds a 16 px gap if there is right-column content.
                if (i == _effectsSplit)
                {
                    if (_effectsTwoCols) { x2 = left + wH + 16f; y2 = y; }
                    else if (_effectsRightH > 0f) y2 += 16f;
                }
                var (t, st2, lh) = _effectsLines[i];
                if (t == "") { y2 += 8; continue; }
                if (st2 == _bodyB) // section heading, with a gap above it
                {
                    // The heading gap is skipped at the top of a column.
                    if (y2 > y + 1f) y2 += 8;
                    ShadowLabel(new Rect(x2, y2, wH, lh), t, _bodyB, Accent, 1f);
                }
                else Label(new Rect(x2, y2, wH, lh + 1f), t, st2);
                y2 += lh + 4;
            }
            if (scroll) EndScroll();
        }

        // ------------------------------ triage ------------------------------

        private bool SeesTeamHealth => CurrentId == "medic" || (CurrentId == "mimic" && ClassStat("mimic.triage") > 0f);

        /// <summary>
        /// The four arrays are read together up to the shortest length. The local actor is skipped,
        /// and teammates missing from this message are removed afterwards.
        /// </summary>
        public void OnTeamHealth(int[] actors, int[] hp, int[] max, int[] down)
        {
            _matesAt = Time.unscaledTime;
            int mine = ClassClaims.LocalActor;
            var had = new HashSet<int>();
            for (int i = 0; i < actors.Length && i < hp.Length && i < max.Length && i < down.Length; i++)
            {
                int a = actors[i];
                if (a == mine) continue; // skip yourself
                had.Add(a);
                if (!_mates.TryGetValue(a, out Mate m)) { m = new Mate { Actor = a }; _mates[a] = m; _mateOrderDirty = true; }
                // Health is clamped to at least 0 and max to at least 1, which keeps Frac from
                // dividing by zero.
                int newHp = Math.Max(0, hp[i]), newMax = Math.Max(1, max[i]);
                bool wasDown = down[i] != 0;
                // The bar text, sort order and critical check are refreshed only when a value
                // changes or the bar text is still empty.
                if (newHp != m.Hp || newMax != m.Max || wasDown != m.Down || m.BarText == "")
                {
                    m.Hp = newHp;
                    m.Max = newMax;
                    m.Down = wasDown;
                    m.BarText = m.Down ? "X DOWN" : m.Hp + "/" + m.Max;
                    m.ListText = "";
                    _mateOrderDirty = true;
                    CheckCritical(m);
                }
            }
            var gone = new List<int>();
            foreach (int a in _mates.Keys)
                if (!had.Contains(a)) gone.Add(a);
            foreach (int a in gone)
            {
                _mates.Remove(a);
                _mateOrderDirty = true;
            }
        }

        /// <summary>
        /// A downed teammate counts as zero health.
        /// </summary>
        private static float Frac(Mate m) => m.Down ? 0f : Mathf.Clamp01((float)m.Hp / m.Max);
        /// <summary>
        /// Below 25% health counts as critical only while the teammate is not down.
        /// </summary>
        private static bool Critical(Mate m) => !m.Down && Frac(m) < 0.25f;

        /// <summary>
        /// CriticalSince is -1 while the teammate is not critical, so the popup fires only on
        /// entering the critical state. It is then held back for 20 s per teammate, and it appears
        /// only in a level for classes that see team health.
        /// </summary>
        private void CheckCritical(Mate m)
        {
            float now = Time.unscaledTime;
            if (!Critical(m)) { m.CriticalSince = -1f; return; }
            if (m.CriticalSince >= 0f) return;
            m.CriticalSince = now;
            if (SeesTeamHealth && Game.InLevel() && now - m.LastCriticalPop > 20f)
            {
                m.LastCriticalPop = now;
                // The name is fetched straight away so the popup can name the teammate.
                if (m.Name == "") RefreshMateAvatars(true);
                Notify(PopupKind.Other, (m.Name == "" ? "A teammate" : m.Name) + " is critical",
                    HealthColor(m), "critical:" + m.Actor);
            }
        }

        private void RefreshMateAvatars(bool force = false)
        {
            // Runs at most once per second unless force is set.
            if (!force && Time.unscaledTime < _mateAvatarsAt) return;
            _mateAvatarsAt = Time.unscaledTime + 1f;

            foreach (PlayerAvatar player in Game.Players())
            {
                if (player == null) continue;
                if (!_mates.TryGetValue(Game.ActorNumber(player), out Mate m)) continue;
                m.Avatar = player;
                string name = Game.Get(player, "playerName", "?");
                if (name != m.Name) { m.Name = name; m.ListText = ""; _mateOrderDirty = true; }
            }
        }

        // Stages: healthy, under half, under a quarter, down. Below a quarter it pulses.
        private Color HealthColor(Mate m)
        {
            // Grey while down and red below 25%. With effects not reduced, the red's alpha pulses
            // between 0.6 and 1.0; with reduced effects it stays at 1. Amber is used below 50% and
            // blue otherwise.
            if (m.Down) return new Color(.6f, .6f, .62f);
            float f = Frac(m);
            if (f < 0.25f)
            {
                float pulse = Plugin.Cfg.ReducedEffects.Value ? 1f : 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 6f);
                return new Color(1f, 0.3f, 0.3f, pulse);
            }
            if (f < 0.5f) return new Color(1f, 0.72f, 0.2f);
            return new Color(0.35f, 0.8f, 1f);
        }

        private static string Mark(Mate m)
        {
            // Uses the same thresholds as HealthColor.
            if (m.Down) return "X ";
            if (Frac(m) < 0.25f) return "!! ";
            if (Frac(m) < 0.5f) return "! ";
            return "";
        }

        private void DrawTeamHealth(float vw, float vh)
        {
            _triageRect = Rect.zero;
            // Diagnostics log only when enabled in config, during a Repaint event and at most
            // every three seconds.
            bool diag = Plugin.Cfg.TriageDebug.Value
                && Event.current.type == EventType.Repaint && Time.unscaledTime >= _triageDiagAt;
            void Why(string s) { if (diag) Plugin.Log.LogInfo("[triage] " + s); }
            if (diag)
            {
                _triageDiagAt = Time.unscaledTime + 3f; // about once every three seconds
                _triageDiag.Clear();
            }
            // Each early return logs its reason only when diagnostics are on for this pass.
            if (!SeesTeamHealth) { Why("1 activation: off - class '" + CurrentId
                + "' (Medic, or Mimic with mimic.triage " + ClassStat("mimic.triage").ToString("0.#") + ")"); return; }
            if (!Game.InLevel()) { Why("1 activation: not in a level"); return; }
            if (_mates.Count == 0)
                { Why("3 health data: nothing from the host yet (last message "
                    + (Time.unscaledTime - _matesAt).ToString("0.0") + "s ago; solo = no teammates)"); return; }
            // Nothing is drawn when the host's data is more than 6 s old.
            if (Time.unscaledTime - _matesAt > 6f)
                { Why("3 health data: stale (" + (Time.unscaledTime - _matesAt).ToString("0.0")
                    + "s since the host's last update)"); return; }

            RefreshMateAvatars();
            Camera cam = Camera.main;
            PlayerAvatar mine = Game.LocalPlayer();
            if (mine == null) { Why("2 creation: no local player"); return; }
            if (diag)
            {
                int avs = 0;
                foreach (Mate m in _mates.Values) if (m.Avatar != null) avs++;
                Why("ok: " + _mates.Count + " teammate(s) from the host, " + avs + " avatar(s) found"
                    + ", bars " + (Plugin.Cfg.TriageBars.Value ? "on" : "OFF in Controls")
                    + ", list " + (Plugin.Cfg.TriageList.Value ? "on" : "off")
                    + ", camera " + (cam == null ? "MISSING" :
                        cam.name + (cam.targetTexture != null
                            ? " (renders " + cam.targetTexture.width + "x" + cam.targetTexture.height
                                + ", screen " + Screen.width + "x" + Screen.height + ")" : ""))
                    + ", range " + Mathf.Clamp(Plugin.Cfg.TriageRange.Value + ClassStat("medic.triage_range"), 5f, 120f).ToString("0") + "m");
            }
            _triageDiagOn = diag;

            // Down teammates first, then lowest health first.
            if (_mateOrderDirty)
            {
                _mateOrderDirty = false;
                _mateOrder.Clear();
                _mateOrder.AddRange(_mates.Values);
                // Re-sorted only when marked dirty: downed teammates first, then by ascending
                // health fraction.
                _mateOrder.Sort((a, b) => a.Down == b.Down ? Frac(a).CompareTo(Frac(b)) : (a.Down ? -1 : 1));
            }
            EnsureScanTextures();
            if (Plugin.Cfg.TriageBars.Value && cam != null) DrawMateBars(cam, mine, vw, vh);
            if (Plugin.Cfg.TriageList.Value) DrawMateList(mine, vw, vh);
        }

        // Where a teammate is: their death head while down, otherwise their avatar.
        private Vector3 MatePos(Mate m)
        {
            // Returns the origin when the teammate's avatar hasn't been found yet.
            if (m.Avatar == null) return Vector3.zero;
            PlayerDeathHead dh = m.Down ? Game.DeathHead(m.Avatar) : null;
            return dh != null ? dh.transform.position : m.Avatar.transform.position;
        }
    }
}
