/*
 * Draws the shop's row of section tabs and builds and paints the Total Effects panel, then tracks
 * teammates' health. The tabs either all fit and share the spare width, or a window of them
 * scrolls between two arrow buttons, with LastFitting deciding which tabs fit. For the panel,
 * Ability turns a stat sheet into ability numbers, and SheetFor builds three sheets: untalented at
 * the same level, current, and with pending picks. BuildEffects chains those numbers into lines
 * and records where the right column starts, and DrawTalentEffects rebuilds them only when a
 * signature string changes. Health pushes update a per-actor mate table, and a mate entering
 * critical raises a rate-limited warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // ---------- shop sections ----------
    // Section the tab window was last brought into view for; -1 before the first draw.
    int _shopSecSeen = -1;

    float DrawShopSectionTabs(Rect area, float y, RunSave run)
    {
        // Each width is measured with a "> " prefix and the lock mark added, so a tab is as wide
        // whether or not it is locked, and never narrower than 90. A 4-unit gap is counted after
        // every tab.
        int n = ShopSections.Length;
        float pad = S4;
        var sw = new float[n];
        float total = 0f;
        for (int i = 0; i < n; i++)
        { sw[i] = Mathf.Max(90f, TextW("> " + SectionLabel(i, run).ToUpperInvariant() + " ✖", _btn) + pad); total += sw[i] + 4f; }
        // The loop counted a gap after the last tab too, which has none.
        total -= 4f;
        if (total <= area.width)
        {
            // All tabs fit, so the leftover width is split evenly. For example, 600 wide with 500
            // used by 5 tabs gives each tab 20 extra.
            float extra = (area.width - total) / n;
            float x = area.x;
            for (int i = 0; i < n; i++)
            { DrawSectionTab(new Rect(x, y, sw[i] + extra, BtnH), i, run); x += sw[i] + extra + 4f; }
            // Returns the y below the tab row plus an 8-unit gap, where the caller's next row
            // starts.
            return y + BtnH + 8f;
        }

        // The tabs don't fit: render a window of them between the two arrow buttons,
        // so a newly selected tab is brought into view.
        float arrowW = BtnH;
        // Room left between the two arrows, each BtnH wide with a 4-unit gap.
        float inner = area.width - 2f * (arrowW + 4f);
        // The window start is clamped, then pulled left when a newly selected section lies before it.
        _shopSecFirst = Mathf.Clamp(_shopSecFirst, 0, n - 1);
        bool selMoved = _shopSection != _shopSecSeen;
        _shopSecSeen = _shopSection;
        if (selMoved && _shopSection < _shopSecFirst) _shopSecFirst = _shopSection;
        int last = LastFitting(sw, _shopSecFirst, inner);
        // While a newly selected section lies past the last fitting tab, the window moves right one
        // tab at a time and the fit is recomputed, stopping at the final section.
        while (selMoved && _shopSection > last && _shopSecFirst < n - 1)
        { _shopSecFirst++; last = LastFitting(sw, _shopSecFirst, inner); }

        // Each arrow is enabled only when some tabs are hidden on its side, and a click moves the
        // window start by one.
        if (Btn(new Rect(area.x, y, arrowW, BtnH), "‹", _shopSecFirst > 0)) _shopSecFirst--;
        if (Btn(new Rect(area.xMax - arrowW, y, arrowW, BtnH), "›", last < n - 1)) _shopSecFirst++;
        float vis = 0f;
        for (int i = _shopSecFirst; i <= last; i++) vis += sw[i] + 4f;
        // Spare room is shared over the visible tabs. The +4 cancels the trailing gap counted in
        // vis, and the share never goes negative: inner 400 with vis 364 over 3 tabs gives each
        // 40/3.
        float extraV = last >= _shopSecFirst ? Mathf.Max(0f, (inner - vis + 4f) / (last - _shopSecFirst + 1)) : 0f;
        float xv = area.x + arrowW + 4f;
        for (int i = _shopSecFirst; i <= last; i++) { DrawSectionTab(new Rect(xv, y, sw[i] + extraV, BtnH), i, run); xv += sw[i] + extraV + 4f; }
        return y + BtnH + 8f;
    }

    // Last section that fits in `inner` starting from `first` (shared by both
    // the size check and the render above so they agree on which tabs show).
    static int LastFitting(float[] widths, int first, float inner)
    {
        float used = 0f;
        // last starts at first, so the result is never before first, even when that one tab alone
        // is wider than inner.
        int last = first;
        for (int i = first; i < widths.Length; i++)
        {
            if (used + widths[i] > inner && i > first) break;   // always at least the one selected
            used += widths[i] + 4f;
            last = i;
        }
        return last;
    }

    /// <summary>
    /// Section 6 shows the buyback count in its label, e.g. "(3)", only while the run has buyback
    /// entries.
    /// </summary>
    string SectionLabel(int i, RunSave run)
        => i == 6 && run.buyback.Count > 0 ? $"{ShopSections[i]} ({run.buyback.Count})" : ShopSections[i];

    void DrawSectionTab(Rect br, int i, RunSave run)
    {
        // SectionLocked hands back its reason in why, which is used only for the tooltip.
        bool locked = SectionLocked(i, out string why);
        string label = SectionLabel(i, run);
        bool click = Btn(br, locked ? label + " ✖" : label, true);
        // Switching sections clears the selected item (-1) and the grid scroll. Entering section 0
        // also calls Vendor with ShopX.VendorFeatured.
        if (click && _shopSection != i) { _shopSection = i; _shopSel = -1; _shopGridScroll = Vector2.zero; if (i == 0) Vendor(ShopX.VendorFeatured); }
        // A 3-unit accent strip along the bottom edge marks the selected tab.
        if (_shopSection == i) Fill(new Rect(br.x, br.yMax - 3f, br.width, 3f), Accent);
        // The lock tooltip is set only on Repaint, when the mouse hovers outside pad mode or when
        // the tab has focus.
        if (locked && Event.current.type == EventType.Repaint
            && ((!_padMode && br.Contains(Event.current.mousePosition)) || IsFocused(br)))
            SetTip(br, $"{ShopSections[i].ToUpperInvariant()} (LOCKED)", why, "");
    }

    // ---------- Talent effects ----------
    bool _showEffects
    {
        // No field holds this flag: both reads and writes go through EffectsPrefs.
        get => EffectsPrefs.Get();
        set => EffectsPrefs.Set(value);
    }

    /// <summary>
    /// Values within 0.005 of a whole number print as that integer; others print with up to two
    /// decimals, always in invariant culture. So 2.999 gives "3", 2.5 gives "2.5" and 1.234 gives
    /// "1.23".
    /// </summary>
    static string FormatNumber(float v)
        => Mathf.Abs(v - Mathf.Round(v)) < 0.005f ? Mathf.Round(v).ToString("0", CultureInfo.InvariantCulture) : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>One ability, computed from a stat sheet by the shared building block. A copied
    /// ability runs at the copy's strength and with its cooldown penalty, and brings no riders.</summary>
    static AbilityNums Ability(ClassDef c, ClassDef copy, StatSheet s, float cdMult)
    {
        // Mods always come from the class's own active, so its talent mods also apply to a copied
        // ability.
        ActiveMods mods = c.active.mods;
        ActiveDef active = copy != null ? copy.active : c.active;
        bool copied = copy != null;
        // Copy strength is a percent clamped to 10–100, so 60 becomes 0.6; an uncopied ability
        // keeps 1.
        float scale = copied ? Mathf.Clamp(s.Custom("mimic.copy_power"), 10f, 100f) / 100f : 1f;
        // The copy's cooldown grows by the penalty percent, with negatives ignored: 20 s with 50
        // gives 30 s. A value of -1 marks "not copied".
        float copyCd = copied ? copy.active.cooldown * (1f + Mathf.Max(0f, s.Custom("mimic.copy_cdpenalty")) / 100f) : -1f;
        var nums = new AbilityNums { Scale = scale };
        // Always at least one charge, plus the floored extra charges: 1.7 extra gives 2 charges.
        nums.Charges = 1 + Mathf.Max(0, Mathf.FloorToInt(s[Stat.AbilityCharges] + s.Custom(mods.charges)));
        // Charge rate counts as cooldown reduction only when there is more than one charge,
        // clamped to 0–30.
        float chargeRate = nums.Charges > 1 ? Mathf.Clamp(s.Custom("perk.charge_rate"), 0f, 30f) : 0f;
        float cdr = s[Stat.CooldownReduction] + s.Custom(mods.cooldown) + chargeRate;
        float cdrCap = Plugin.Cfg.MaxCooldownReduction.Value;
        // CdrCapped is set once the total reaches the configured cap (within 0.001), but never for
        // a zero total. Cdr itself is then limited to the cap.
        nums.CdrCapped = cdr >= cdrCap - 0.001f && cdr > 0f;
        nums.Cdr = Mathf.Min(cdr, cdrCap);
        float baseCd = (copyCd > 0f ? copyCd : active.cooldown) * cdMult;
        // Example: a 30 s base, cdMult 1.25 and Cdr 40 give 37.5 × 0.6 = 22.5 s. The result is
        // never below 1 s.
        nums.Cd = Mathf.Max(1f, baseCd * (1f - nums.Cdr / 100f));
        float power = s[Stat.ActivePower] + s.Custom(mods.power);
        // For example, 50 power at copy scale 0.6 gives 1.5 × 0.6 = 0.9.
        nums.Power = (1f + power / 100f) * scale;
        // Healing gets only the configured fraction (clamped to 0–1) of the power bonus, so power
        // 50 at scaling 0.5 gives 1.25.
        nums.HealPower = (1f + power / 100f * Mathf.Clamp01(Plugin.Cfg.HealPowerScaling.Value)) * scale;
        // durMult is kept separately because StunEnemies scales by duration rather than power.
        float durMult = 1f + (s[Stat.ActiveDuration] + s.Custom(mods.duration)) / 100f;
        nums.Dur = active.duration * durMult;
        nums.Radius = active.radius * (1f + (s[Stat.ActiveArea] + s.Custom(mods.area)) / 100f);
        // When copied, these action types also shrink the radius by the copy scale, and
        // BreachCharge shrinks the duration too.
        if (copied)
            foreach (var act in active.actions)
            {
                if (act.type == "BreachCharge" || act.type == "ZeroGField" || act.type == "DecoyBeacon") nums.Radius *= scale;
                if (act.type == "BreachCharge") nums.Dur *= scale;
            }
        // Acts holds (label, value) pairs in action order, and BuildEffects pairs them by index
        // across sheets. Item counts are never below 1, while whole damage and ally heals are
        // rounded.
        foreach (var act in active.actions)
        {
            switch (act.type)
            {
                case "ScanValuables": nums.Acts.Add(("items", Mathf.Max(1, Mathf.RoundToInt(act.value * nums.Power)))); break;
                case "DamageEnemies": nums.Acts.Add(("damage", Mathf.RoundToInt(act.value * nums.Power))); break;
                case "BreachCharge": nums.Acts.Add(("damage", act.value * nums.Power)); break;
                // Stun scales with duration and, when copied, with the copy scale. Only herald's
                // own ability adds herald.rally_stun.
                case "StunEnemies": nums.Acts.Add(("s stun", act.value * durMult * (copied ? scale : 1f) + (copied || c.id != "herald" ? 0f : s.Custom("herald.rally_stun")))); break;
                case "HealSelfPct": nums.Acts.Add(("% self heal", act.value * nums.HealPower)); break;
                case "HealAllies": nums.Acts.Add(("HP ally heal", Mathf.RoundToInt(act.value * nums.HealPower))); break;
                case "HealOverTime": nums.Acts.Add(("% heal over time", act.value * nums.HealPower)); break;
                case "RallyCry": nums.Acts.Add(("rally strength", act.value * nums.Power)); break;
                // Revive health stays within 1–100 percent.
                case "Reboot": nums.Acts.Add(("% revive health", Mathf.Clamp(act.value * nums.Power, 1f, 100f))); break;
            }
        }
        // Riders are listed only for the class's own ability, and only when their stat is
        // positive. A space is put before each inner capital, so "HealAllies" reads "Heal Allies";
        // an empty action reads "bonus buff".
        if (!copied)
            foreach (var rider in active.riders)
                if (s.Custom(rider.stat) > 0f)
                    nums.Riders.Add(rider.action != "" ? Regex.Replace(rider.action, "(?<!^)([A-Z])", " $1") : "bonus buff");
        return nums;
    }

    /// <summary>A class's stat sheet at the given progress, plus the current class's own
    /// run-time extras (this level's blessings and curse, scrap bonus).</summary>
    StatSheet SheetFor(ClassDef c, ClassProgress prog, RunSave run)
    {
        var sheet = new StatSheet();
        // Rebuild gives the base sheet, and the extras below apply only to the current class.
        sheet.Rebuild(c, prog, run, Plugin.Rpg);
        if (c == Current && c.id == "gambler")
        {
            // Blessings and curse count only when the stored key matches this run's key and level
            // index.
            if (run.gambleKey == RunInfo.Key + ":" + RunInfo.LevelIndex)
            {
                // The bless multiplier turns 25 into 1.25. The curse is softened by its percent,
                // so 30 gives 0.7, and it is never below 0.
                float bless = 1f + Mathf.Max(0f, sheet.Custom("gambler.bless_power")) / 100f;
                float curse = Mathf.Max(0f, 1f - Mathf.Max(0f, sheet.Custom("gambler.curse_soft")) / 100f);
                foreach (string id in run.gambleBless)
                {
                    PerkDef b = Find(Plugin.Rpg.blessings, id);
                    if (b != null) sheet.AddPermEffects(b.effects, bless);
                }
                PerkDef cu = Find(Plugin.Rpg.curses, run.gambleCurse);
                if (cu != null) sheet.AddPermEffects(cu.effects, curse);
            }
            // Gear find is added whether or not this level's gamble applies.
            sheet.AddPerm(Stat.GearFind, sheet.Custom("gambler.gear_find"));
        }
        if (c == Current && c.id == "quartermaster")
            sheet.AddPerm(Stat.ScrapBonus, sheet.Custom("quartermaster.scrap"));
        return sheet;
    }

    /// <summary>A chained number: dim "without talents" → now when they differ, then the
    /// pending value tinted when it differs from now. Empty when nothing moved.</summary>
    static string Chain(float without, float now, float pending, bool hasPending, string unit, string col)
    {
        // Differences of 0.004 or less count as unchanged, so float noise never makes a line.
        bool moved = Mathf.Abs(now - without) > 0.004f;
        bool upTo = hasPending && Mathf.Abs(pending - now) > 0.004f;
        if (!moved && !upTo) return "";           // untouched ability: no line
        // Example: without 30, now 22.5, pending 18 with unit " s" reads a dim "30 s", then a
        // white "22.5 s", then a tinted "→ 18 s".
        string s = moved ? $"<color=#a4a6aa>{FormatNumber(without)}{unit}</color> → <color=#ffffff>{FormatNumber(now)}{unit}</color>" : $"<color=#ffffff>{FormatNumber(now)}{unit}</color>";
        return upTo ? s + $" <color={col}>→ {FormatNumber(pending)}{unit}</color>" : s;
    }

    static float CapOf(Stat s)
    {
        // Caps maps a stat to a ModConfig field name, and reflection reads that config entry's
        // boxed value. A missing field, a non-entry value or a failed conversion all give -1,
        // meaning no cap.
        if (!Caps.TryGetValue(s, out var field)) return -1f;              // one hard ceiling per stat
        try
        {
            var f = typeof(ModConfig).GetField(field);
            return f?.GetValue(Plugin.Cfg) is ConfigEntryBase cv ? Convert.ToSingle(cv.BoxedValue, CultureInfo.InvariantCulture) : -1f;
        }
        catch { return -1f; }
    }
    /// <summary>True when a total reaches its stat's cap (damage taken and the drains carry a negative sign, so they're compared flipped).</summary>
    static bool IsCapped(Stat s, float total)
    {
        float c = CapOf(s);
        // Only positive caps count, within 0.001. For example, DamageTaken -40 against a cap of 40
        // flips to 40 and reads as capped.
        return c > 0 && (s == Stat.DamageTaken || s == Stat.StaminaDrain || s == Stat.HoldingStaminaDrain ? -total : total) >= c - 0.001f;
    }

    /// <summary>One node's effects at a given rank: its own words (or its described effects when
    /// it has none); for rank 2+ each number matching one of the node's effect values is
    /// multiplied by the rank.</summary>
    static string NodeAt(NodeDef n, int rank)
    {
        string d = (n.desc ?? "").Replace("CAPSTONE: ", "");  // badge shows already
        if (d == "")                                          // describe each effect instead
        {
            // With no description, each effect that has a stat is described at value × rank;
            // effects without a stat are skipped.
            var bits = new List<string>();
            foreach (var e in n.effects)
                if (e.StatIndex >= 0) bits.Add(StatInfo.Describe((Stat)e.StatIndex, e.value * rank));
            return string.Join(", ", bits);
        }
        if (rank <= 1) return d;
        // Each number Num matches is parsed. When it equals some effect's absolute value (within
        // 0.001), it is replaced by v × rank, so "5% damage" from an effect of 5 at rank 3 reads
        // "15% damage". Other numbers stay as written.
        return Num.Replace(d, m =>
        {
            if (!float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return m.Value;
            foreach (var ef in n.effects)
                if (Mathf.Abs(Mathf.Abs(ef.value) - v) < 0.001f) return FormatNumber(v * rank);
            return m.Value;
        });
    }

    /// <summary>Builds the effect lines: the ability as one line through the shared Ability()
    /// building block (without talents, now, and with the pending picks), the passives talents
    /// change, then the invested tree branch by branch. Lines from _effectsSplit on form the
    /// right column.</summary>
    void BuildEffects(ClassDef vc, ClassProgress vp, ClassProgress shown, bool isCurrent, float wLeft, float wRight)
    {
        float w = wLeft;                                      // width the lines are measured at
        void tn(string t, GUIStyle st) { var lay = new EffectsLayout { w = w }; AddEffectLine(t, st, ref lay); }
        _effectsLines.Clear();
        // int.MaxValue means no split, so an early return leaves every line in the left column.
        _effectsSplit = int.MaxValue;
        RunSave run = _store.Data;
        // Tint for pending values: the class colour passed through ClassTheme.Readable against the
        // panel colour.
        string col = "#" + ColorUtility.ToHtmlStringRGB(ClassTheme.Readable(ParseColor(vc.color), ClassTheme.Cur.Panel, 4.5f));
        // Pending applies only to the current class, and only when shown is a different object
        // from vp.
        bool pending = isCurrent && shown != vp;
        bool any = false;
        int nb = Math.Min(vc.branches.Length, Account.PrestigeUsable(vc.id) ? 4 : 3);  // the prestige tree only while the buff is active
        // Counts a talent either held now or pending; with none at all, only the hint is shown.
        for (int bi = 0; bi < nb; bi++) foreach (var n in vc.branches[bi].nodes) if (shown.RankOf(n.id) > 0 || vp.RankOf(n.id) > 0) any = true;
        if (!any) { tn("<color=#9a9ca0>No talents yet: spend skill points in any tree to see their effects here.</color>", _small); return; }

        var zeroed = new ClassProgress { classId = vc.id, level = vp.level };   // SAME levels as now (level-scaled abilities would otherwise read as gains), just untalented
        // When nothing is pending, pendS is the same sheet as with, so the chains show no pending
        // step.
        StatSheet without = SheetFor(vc, zeroed, run), with = SheetFor(vc, vp, run), pendS = pending ? SheetFor(vc, shown, run) : with;

        // --- one line for the ability: each number in its own words with a chained change ---
        tn("YOUR ABILITIES NOW", _bodyB);
        tn("<color=#9a9ca0>Without talents → now" + (pending ? $" <color={col}>→ after Confirm</color>" : "") + ". Ability numbers include gear, perks and attributes; passives show what talents add.</color>", _small);
        // Same status the ring/buttons show: team contracts, Short Fuse, synergy
        float cdMult = 1f;
        // Only the current class gets the live multipliers: synergy, the Drained curse (×1.2) and
        // Short Fuse (×1.25). Both of the last two together give 1.5.
        if (vc == Current) { cdMult *= SynergyCooldownMult(vc.id); if (TeamContracts.CurseNow == "Drained") cdMult *= 1.2f; if (Difficulty.ShortFuse) cdMult *= 1.25f; }
        // mimic's copy: what it holds and at what strength
        ClassDef copy = null;
        // The copy is resolved only for the current mimic; other views show the mimic's own
        // ability.
        if (vc.id == "mimic" && isCurrent)
        {
            copy = MimicCopy();
            float strength = Mathf.Clamp(with.Custom("mimic.copy_power"), 10f, 100f);
            if (copy != null) tn($"<b>{vc.active.name}</b>: copying <color={copy.color}>{copy.name}</color>'s {copy.active.name} at <b>{FormatNumber(strength)}%</b> strength", _small);
            else tn($"<b>{vc.active.name}</b>: copy strength <b>{FormatNumber(strength)}%</b> (no ability copied yet)", _small);
        }
        ActiveDef active = copy != null ? copy.active : vc.active;
        // The three results share the same copy and cdMult and differ only in their sheet.
        AbilityNums an = Ability(vc, copy, without, cdMult), at = Ability(vc, copy, with, cdMult), ap = pending ? Ability(vc, copy, pendS, cdMult) : at;
        var abParts = new List<string>();
        // Actions are paired by index up to the shorter of now and without, and the pending value
        // falls back to now when its list is shorter. Labels starting with "%" or "s " are joined
        // directly, others after a space: "8% self heal", "12 damage".
        for (int ai = 0; ai < at.Acts.Count && ai < an.Acts.Count; ai++)
        {
            string what = at.Acts[ai].Item1; string w2 = what.StartsWith("%") || what.StartsWith("s ") ? what : " " + what;
            string c = Chain(an.Acts[ai].Item2, at.Acts[ai].Item2, ai < ap.Acts.Count ? ap.Acts[ai].Item2 : at.Acts[ai].Item2, pending, w2, col);
            if (c != "") abParts.Add(c);
        }
        // Range and duration appear only for abilities that have them.
        if (active.radius > 0) { string c = Chain(an.Radius, at.Radius, ap.Radius, pending, " m range", col); if (c != "") abParts.Add(c); }
        if (active.duration > 0) { string c = Chain(an.Dur, at.Dur, ap.Dur, pending, " s", col); if (c != "") abParts.Add(c); }
        {
            string c = Chain(an.Cd, at.Cd, ap.Cd, pending, " s cooldown", col);
            if (c != "") abParts.Add(c + (at.CdrCapped ? " <color=#ffcc66>(cooldown reduction capped)</color>" : ""));
        }
        {
            // The unit follows the current charge count: "1 charge", "2 charges".
            string c = Chain(an.Charges, at.Charges, ap.Charges, pending, at.Charges == 1 ? " charge" : " charges", col);
            if (c != "") abParts.Add(c);
        }
        // Power as a percent bonus, without the copy's strength scaling
        float baseP = (an.Power / an.Scale - 1f) * 100f, poweredP = (at.Power / at.Scale - 1f) * 100f, pendP = (ap.Power / ap.Scale - 1f) * 100f;
        {
            string c = Chain(baseP, poweredP, pendP, pending, "% power", col);
            if (c != "") abParts.Add(c);
        }
        // Current riders are listed plainly, and riders new in the pending picks are tinted;
        // riders the pending picks drop are not listed.
        foreach (string r in at.Riders) abParts.Add("adds <b>" + r + "</b>");
        if (pending) foreach (string r in ap.Riders) if (!at.Riders.Contains(r)) abParts.Add($"<color={col}>adds " + r + "</color>");
        tn($"<b>{active.name}</b>: " + (abParts.Count > 0 ? string.Join("  ·  ", abParts) : "<color=#9a9ca0>no changes from talents yet</color>"), _small);

        // native passives (or the alternative that replaces one) - what talents add to them
        AltPassiveDef alt = Account.AltInRun(run, vc.id) ? Account.AltDef(vc.id) : null;
        foreach (var p in vc.passives)
        {
            var effs = alt != null && alt.replaces == p.name ? alt.effects : p.effects; string nm = alt != null && alt.replaces == p.name ? alt.name : p.name;
            var bits = new List<string>();
            foreach (var e in effs)
            {
                if (e.StatIndex < 0) continue;                                                  // only numbers that move the game
                Stat s = (Stat)e.StatIndex;
                // Talent additions now and pending, chained onto the passive's base value. A base
                // of 10 with +5 now and +8 pending reads "10% → 15% → 18%"; effects that talents
                // don't touch are skipped.
                float d0 = TalentSum(vc, vp, e.stat, nb), d1 = pending ? TalentSum(vc, shown, e.stat, nb) : d0;
                if (Mathf.Abs(d0) < 0.001f && Mathf.Abs(d1) < 0.001f) continue;
                string unit = StatUnit(s);
                string lbl = Chain(e.value, e.value + d0, e.value + d1, pending, unit, col);
                // The cap is checked against the current sheet's permanent total.
                if (lbl != "") bits.Add(StatName(s) + " " + lbl + (IsCapped(s, with.Perm(s)) ? " <color=#ffcc66>(capped)</color>" : ""));
            }
            if (bits.Count > 0) tn($"<b>{nm}</b>: " + string.Join("  ·  ", bits), _small);
        }
        // Abilities and passives go in the left column; the branch list starts the right one.
        _effectsSplit = _effectsLines.Count;
        w = wRight;
        // --- the invested tree, grouped by branch like the Talents tab ---
        for (int bi = 0; bi < nb; bi++)
        {
            var br = vc.branches[bi];
            // Points now and pending per branch; branches with neither are skipped.
            int spent = 0, spentPend = 0;
            foreach (var nd in br.nodes) { spent += vp.RankOf(nd.id); spentPend += shown.RankOf(nd.id); }
            if (spent == 0 && spentPend == 0) continue;
            // Branches from index 3 get the prestige prefix, and a header reads like "(4 PTS → 6)"
            // when pending picks change it.
            tn((bi >= 3 ? "PRESTIGE: " : "") + br.name.ToUpperInvariant() + $"  ({spent} PTS{(spentPend != spent ? $" <color={col}>→ {spentPend}</color>" : "")})", _bodyB);
            foreach (var nd in br.nodes)
            {
                int rank = vp.RankOf(nd.id), npend = shown.RankOf(nd.id);
                if (rank == 0 && npend == 0) continue;
                string mark = nd.capstone ? "<color=#ffd75a>★ CAPSTONE</color>  " : "";
                string namePart = nd.capstone ? $"<color=#ffd75a><b>{nd.name}</b></color>" : $"<b>{nd.name}</b>";
                string rankPart = npend != rank ? $"({rank}/{nd.maxRank} <color={col}>→ {npend}/{nd.maxRank}</color>)" : $"({rank}/{nd.maxRank})";
                // An unchanged rank shows its own text. A node taken only in the pending picks
                // shows tinted as PENDING, and a changed rank shows old → new.
                string words = npend != rank
                    ? (rank > 0 ? NodeAt(nd, rank) + $" <color={col}>→ " + NodeAt(nd, npend) + "  PENDING</color>" : $"<color={col}>" + NodeAt(nd, npend) + "  PENDING</color>")
                    : NodeAt(nd, rank);
                // one of this node's stats has reached its cap
                var ints = pending ? pendS : with;
                string capPart = ""; foreach (var ef in nd.effects) if (ef.StatIndex >= 0 && IsCapped((Stat)ef.StatIndex, ints.Perm((Stat)ef.StatIndex))) { capPart = " <color=#ffcc66>(capped)</color>"; break; }
                tn(mark + namePart + " " + rankPart + ": " + words + capPart, _small);
            }
        }
    }

    /// <summary>Total of a class's talent bonus on one stat across its first nb branches.</summary>
    static float TalentSum(ClassDef c, ClassProgress prog, string stat, int nb)
    {
        // Sums value × rank over nodes whose stat name matches (ignoring case) in the first nb
        // branches. Rank 3 with value 2 adds 6.
        float total = 0f;
        for (int b = 0; b < nb; b++)
            foreach (var n in c.branches[b].nodes)
            {
                int r = prog.RankOf(n.id);
                if (r <= 0) continue;
                foreach (var e in n.effects)
                    if (string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase)) total += e.value * r;
            }
        return total;
    }

    // stat name / unit: pulled out of StatInfo's "+1unit Name" so the sentence can read "8%
    // swing & slam attacks damage" without the +1 clutter
    static string StatName(Stat s) { var t = StatInfo.Describe(s, 1f); return Regex.Replace(t, @"^\+1(m|s|%)?\s*", ""); }
    /// <summary>
    /// The unit is "m", "s", "%" or empty when the description has none after "+1".
    /// </summary>
    static string StatUnit(Stat s) { var m = Regex.Match(StatInfo.Describe(s, 1f), @"^\+1(m|s|%)"); return m.Success ? m.Groups[1].Value : ""; }

    /// <summary>The Total Effects panel: a title with shortcut buttons to the Gear, Perks and
    /// Attributes tabs, then the effect lines in one or two columns (scrolling when they don't
    /// fit). The lines are rebuilt only when something they depend on changes.</summary>
    void DrawTalentEffects(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shown, bool isCurrent)
    {
        float pad = PadIn;
        float headH = Mathf.Max(LineH(_h2), BtnH);
        var body = new Rect(area.x + pad, area.y + pad + headH + 8f, area.width - 2f * pad, area.height - 2f * pad - headH - 8f);
        // Two columns once the body width reaches 900 scaled by the font multiplier (taken as at
        // least 1).
        bool twoCols = body.width >= 900f * Mathf.Max(1f, _fontMul);
        float viewW = ScrollW(body);
        // Columns are separated by a 16-unit gap.
        float colW = twoCols ? (viewW - 16f) / 2f : viewW;

        int pendHash = 0;
        if (isCurrent)
            foreach (var kv in _talentPending) pendHash += kv.Key.GetHashCode() * 397 ^ kv.Value;
        // Every input the lines depend on goes into this string, including the column width, font
        // size, mimic copy, curse and Short Fuse, so a change to any of them triggers a rebuild.
        string sig = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7:0.00}|{8}|{9}|{10}",
            vc.id, vp.SpentPoints(), shown.SpentPoints(), pendHash, _statsVersion, Mathf.RoundToInt(colW), twoCols, _fontMul,
            vc.id == "mimic" ? MimicCopy()?.id : "", TeamContracts.CurseNow, Difficulty.ShortFuse);
        if (sig != _effectsSig)
        {
            _effectsSig = sig;
            _effectsTwoCols = twoCols;
            BuildEffects(vc, vp, shown, isCurrent, colW, colW);
            _effectsLeftH = _effectsRightH = 0f;
            for (int li = 0; li < _effectsLines.Count; li++)
            {
                var line = _effectsLines[li];
                // Line height mirrors the draw loop: 4 for a blank line, otherwise its height,
                // plus 4 spacing, plus 8 above each header after the first.
                float lh = (line.Item1 == "" ? 4f : line.Item3) + 4f + (line.Item2 == _bodyB && li > 0 ? 8f : 0f);
                if (li < _effectsSplit) _effectsLeftH += lh; else _effectsRightH += lh;
            }
            // Two columns take the taller one; a single column stacks both with a 16-unit gap when
            // the right part has lines.
            _effectsH = twoCols ? Mathf.Max(_effectsLeftH, _effectsRightH) : _effectsLeftH + (_effectsRightH > 0f ? 16f + _effectsRightH : 0f);
        }

        Box(area, false, false, false);
        ShadowLabel(new Rect(area.x + pad, area.y + pad + (headH - LineH(_h2)) / 2f, area.width * 0.4f, LineH(_h2)), "TOTAL EFFECTS", _h2, Accent, 2f);
        float minX = area.x + pad + TextW("TOTAL EFFECTS", _h2) + 16f;
        float bx = area.xMax - pad;
        // Buttons are placed right to left and stop before overlapping the title, so on a narrow
        // panel Attributes is dropped first, then Perks.
        foreach (string tab in new[] { "Gear", "Perks", "Attributes" })
        {
            float bw = Mathf.Max(110f, TextW("> " + tab.ToUpperInvariant(), _btn) + S4);
            if (bx - bw < minX) break;
            bx -= bw;
            if (Btn(new Rect(bx, area.y + pad, bw, BtnH), tab, true))
            {
                // The tab is found by name, and a name not in TabNames is ignored.
                int ti = Array.IndexOf(TabNames, tab);
                if (ti >= 0) SwitchTabTo(ti);
            }
            bx -= 8f;
        }
        Fill(new Rect(area.x + pad, body.y - 4f - 1f, area.width - 2f * pad, 1f), new Color(Accent.r, Accent.g, Accent.b, 0.35f));

        // Scrolls only when the content is more than 1 unit taller than the body; inside the
        // scroll view, coordinates start at 0.
        bool scroll = _effectsH > body.height + 1f;
        if (scroll) _effectsScroll = BeginScroll(ScrollEffects, body, _effectsScroll, new Rect(0f, 0f, viewW, _effectsH));
        float x0 = scroll ? 0f : body.x, y0 = scroll ? 0f : body.y;
        float y = y0, x = x0;
        for (int li = 0; li < _effectsLines.Count; li++)
        {
            // At the split, two columns jump to the right column's top, while one column just adds
            // a 16-unit gap.
            if (li == _effectsSplit)
            {
                if (_effectsTwoCols) { x = x0 + colW + 16f; y = y0; }
                else if (_effectsRightH > 0f) y += 16f;
            }
            var (text, style, h) = _effectsLines[li];
            if (text == "") { y += 8f; continue; }
            if (style == _bodyB)
            {
                // Headers get 8 units above them except at the top of a column.
                if (y > y0 + 1f) y += 8f;
                ShadowLabel(new Rect(x, y, colW, h), text, _bodyB, Accent, 1f);
            }
            else Label(new Rect(x, y, colW, h + 1f), text, style);
            y += h + 4f;
        }
        if (scroll) EndScroll();
    }

    // ---------- mates' health ----------
    bool SeesTeamHealth => CurrentId == "medic" || (CurrentId == "mimic" && ClassStat("mimic.triage") > 0f);

    /// <summary>One health push: body HP, max and downed per actor. Mates missing from it are dropped.</summary>
    public void OnTeamHealth(int[] actors, int[] hp, int[] max, int[] down)
    {
        // Time of the last push.
        _matesAt = Time.unscaledTime;
        int self = ClassClaims.LocalActor;
        var seen = new HashSet<int>();
        // The loop stops at the shortest array, and the local player is skipped.
        for (int i = 0; i < actors.Length && i < hp.Length && i < max.Length && i < down.Length; i++)
        {
            int actor = actors[i];
            if (actor == self) continue;
            seen.Add(actor);
            if (!_mates.TryGetValue(actor, out var m))
            {
                m = new Mate { Actor = actor };
                _mates[actor] = m;
                _mateOrderDirty = true;
            }
            // Hp is never below 0 and max never below 1, so Frac never divides by zero.
            int nowHp = Mathf.Max(0, hp[i]), nowMax = Mathf.Max(1, max[i]);
            bool nowDown = down[i] != 0;
            // Texts are rebuilt only on a change or for a new mate (empty BarText). ListText is
            // cleared for a later rebuild, and CheckCritical runs only on a change.
            if (nowHp != m.Hp || nowMax != m.Max || nowDown != m.Down || m.BarText == "")
            {
                m.Hp = nowHp;
                m.Max = nowMax;
                m.Down = nowDown;
                m.BarText = m.Down ? "X DOWN" : $"{m.Hp}/{m.Max}";
                m.ListText = "";
                _mateOrderDirty = true;
                CheckCritical(m);
            }
        }
        // The keys are copied first because a dictionary can't be changed while it is being
        // enumerated.
        foreach (int actor in new List<int>(_mates.Keys))
            if (!seen.Contains(actor)) { _mates.Remove(actor); _mateOrderDirty = true; }
    }

    /// <summary>
    /// A downed mate reads 0.
    /// </summary>
    static float Frac(Mate m) => m.Down ? 0f : Mathf.Clamp01((float)m.Hp / m.Max);

    /// <summary>
    /// Critical means below a quarter of max and not downed.
    /// </summary>
    static bool Critical(Mate m) => !m.Down && Frac(m) < 0.25f;

    // Pops a warning once when a mate turns critical (at most every 20s per mate).
    void CheckCritical(Mate m)
    {
        float now = Time.unscaledTime;
        // Leaving critical resets CriticalSince, so only a fresh entry can warn again.
        if (!Critical(m)) { m.CriticalSince = -1f; return; }
        if (m.CriticalSince >= 0f) return;
        m.CriticalSince = now;
        // The popup also needs team-health sight, being in a level, and 20 s since this mate's
        // last popup. CriticalSince is set even when the popup is suppressed, so a mate
        // re-entering critical at 10 s stays silent until the next entry.
        if (SeesTeamHealth && Game.InLevel() && now - m.LastCriticalPop > 20f)
        {
            m.LastCriticalPop = now;
            // A missing name forces an avatar refresh first; if it is still empty, the message
            // reads "A teammate".
            if (m.Name == "") RefreshMateAvatars(true);
            Notify(PopupKind.Other, (m.Name == "" ? "A teammate" : m.Name) + " is critical", HealthColor(m), "critical:" + m.Actor);
        }
    }

    void RefreshMateAvatars(bool force = false)
    {
        // Throttled to once per second unless forced.
        if (!force && Time.unscaledTime < _mateAvatarsAt) return;
        _mateAvatarsAt = Time.unscaledTime + 1f;
        foreach (PlayerAvatar p in Game.Players())
        {
            // Only players already in the mate table are matched, and "?" is passed as the name
            // fallback.
            if (p == null || !_mates.TryGetValue(Game.ActorNumber(p), out var m)) continue;
            m.Avatar = p;
            string name = Game.Get<string>(p, "playerName", "?");
            if (name != m.Name)
            {
                m.Name = name;
                m.ListText = "";
                _mateOrderDirty = true;
            }
        }
    }

    Color HealthColor(Mate m)
    {
        // Downed is grey, under a quarter is red, under half is amber, otherwise blue.
        if (m.Down) return new Color(0.6f, 0.6f, 0.62f);
        float f = Frac(m);
        if (f < 0.25f)
        {
            // Red pulses between 0.6 and 1.0 alpha, and stays steady with reduced effects.
            float alpha = Plugin.Cfg.ReducedEffects.Value ? 1f : 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 6f);
            return new Color(1f, 0.3f, 0.3f, alpha);
        }
        if (f < 0.5f) return new Color(1f, 0.72f, 0.2f);
        return new Color(0.35f, 0.8f, 1f);
    }

    /// <summary>
    /// Same thresholds as HealthColor: "X" for downed, "!!" under a quarter, "!" under half.
    /// </summary>
    static string Mark(Mate m)
    {
        if (m.Down) return "X ";
        if (Frac(m) < 0.25f) return "!! ";
        if (Frac(m) < 0.5f) return "! ";
        return "";
    }
}
