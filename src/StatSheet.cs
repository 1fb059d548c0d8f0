/*
 * Holds a player's per-stat totals in three float layers plus a dictionary for dotted custom keys,
 * and the indexer adds the three layers together. Rebuild wipes and refills the permanent layer
 * and the custom keys from class passives, talents, attributes, attribute bonuses, gear, the die,
 * consumables, gear sets, upgrades and perks. Explain walks the same sources in the same order for
 * one stat name and returns a labelled contribution from each. Values added through AddPerm or
 * AddPermEffects last only until the next Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoRPG;

internal sealed class StatSheet
{
    /// <summary>
    /// Permanent layer; Rebuild clears and refills it.
    /// </summary>
    private readonly float[] _perm = new float[StatInfo.Count];
    /// <summary>
    /// Buff layer; SetTemp replaces it wholesale and AddTemp adds to single entries.
    /// </summary>
    private readonly float[] _temp = new float[StatInfo.Count];
    /// <summary>
    /// Per-update layer, reset by ClearDyn and filled by AddDyn.
    /// </summary>
    private readonly float[] _dyn = new float[StatInfo.Count];
    /// <summary>
    /// Only permanent effects whose stat name has no enum index and contains a dot land here.
    /// </summary>
    private readonly Dictionary<string, float> _custom = new();

    /// <summary>
    /// Null, empty and unknown names all read as 0.
    /// </summary>
    public float Custom(string name)
    {
        return string.IsNullOrEmpty(name) || !_custom.TryGetValue(name, out var v) ? 0f : v;
    }

    /// <summary>
    /// A negative index, such as the -1 StatInfo.Parse returns for an unknown name, is ignored.
    /// </summary>
    public void AddTemp(int statIndex, float v)
    {
        if (statIndex >= 0)
        {
            _temp[statIndex] += v;
        }
    }

    public float Perm(Stat s) => _perm[(int)s];
    public float Temp(Stat s) => _temp[(int)s];
    /// <summary>
    /// Example: perm 10, temp 5 and dyn -3 read as 12.
    /// </summary>
    public float this[Stat s] => _perm[(int)s] + _temp[(int)s] + _dyn[(int)s];
    public float Dyn(Stat s) => _dyn[(int)s];
    public void ClearDyn() => Array.Clear(_dyn, 0, _dyn.Length);
    public void AddDyn(Stat s, float v) => _dyn[(int)s] += v;

    public void Rebuild(ClassDef cls, ClassProgress prog, RunSave run, RpgData data)
    {
        Array.Clear(_perm, 0, _perm.Length);
        _custom.Clear();
        if (cls != null)
        {
            // An alternate passive, when active for this class in the run, is used in place of the
            // passive whose name matches alt.replaces.
            var alt = Account.AltInRun(run, cls.id) ? Account.AltDef(cls.id) : null;
            foreach (var p in cls.passives)
            {
                foreach (var e in alt != null && alt.replaces == p.name ? alt.effects : p.effects)
                {
                    Add(_perm, e, 1f);
                }
            }

            if (prog != null)
            {
                for (var b = 0; b < cls.branches.Length; b++)
                {
                    // Branches 0 to 2 always count; branches from index 3 on count only while the
                    // class's prestige is usable.
                    if (b < 3 || Account.PrestigeUsable(cls.id))
                    {
                        foreach (var n in cls.branches[b].nodes)
                        {
                            // Talent effects scale by rank: a value of 2 at rank 3 adds 6.
                            var r = prog.RankOf(n.id);
                            if (r > 0)
                            {
                                foreach (var e in n.effects)
                                {
                                    Add(_perm, e, r);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Without run data, only class passives and talents contribute.
        if (run == null || data == null)
        {
            return;
        }

        foreach (var a in data.attributes)
        {
            var pts = run.AttributePoints(a.id);
            if (pts > 0)
            {
                // Raw attribute points pass through EffectivePoints, and the result is used as the
                // multiplier for every effect of that attribute.
                var eff = a.EffectivePoints(pts);
                foreach (var e in a.effects)
                {
                    Add(_perm, e, eff);
                }
            }
        }

        // Every active milestone and pairing bonus is scaled by the same AttrBonus.Strength.
        var strength = AttrBonus.Strength;
        foreach (var (_, _, _, effs) in AttrBonus.Active(run, cls?.id))
        {
            foreach (var e in effs)
            {
                Add(_perm, e, strength);
            }
        }

        // GearX.Effective appends each equipped item's effects with their multipliers to one
        // shared list, which is summed afterwards.
        var roll = new List<(EffectDef, float)>();
        foreach (var it in run.EquippedItems())
        {
            GearX.Effective(it, roll);
        }

        foreach (var (e, mult) in roll)
        {
            Add(_perm, e, mult);
        }

        DieEffects(run);
        foreach (var ck in run.consActive)
        {
            var c = ShopX.Cons(ck);
            if (c != null)
            {
                foreach (var e in c.effects)
                {
                    Add(_perm, e, 1f);
                }
            }
        }

        foreach (var (_, _, effs) in GearSets.Active(run.EquippedItems()))
        {
            foreach (var e in effs)
            {
                Add(_perm, e, 1f);
            }
        }

        // Upgrades scale by rank; an unknown id or a rank of 0 or less adds nothing.
        foreach (var bonus in run.upgradeBonus)
        {
            var u = data.Upgrade(bonus.id);
            if (u != null && bonus.rank > 0)
            {
                foreach (var e in u.effects)
                {
                    Add(_perm, e, bonus.rank);
                }
            }
        }

        foreach (var id in run.perks)
        {
            var p = data.Perk(id);
            // Perks that Perks.Counts rejects add nothing, and an evolved perk adds its evolve
            // effects on top of its base effects.
            if (Perks.Counts(p))
            {
                foreach (var e in p.effects)
                {
                    Add(_perm, e, 1f);
                }

                if (Perks.IsEvolved(run, id))
                {
                    foreach (var e in p.evolveEffects)
                    {
                        Add(_perm, e, 1f);
                    }
                }
            }
        }

        foreach (var (_, _, effs, _) in Perks.ActiveTags(run.perks))
        {
            foreach (var e in effs)
            {
                Add(_perm, e, 1f);
            }
        }
    }

    /// <summary>
    /// Lists each source's contribution to one stat name, matched case-insensitively, with labels
    /// for display. Sources whose total stays within 0.0001 of zero are left out. Because it
    /// matches names rather than indexes, it also reports dotted custom keys.
    /// </summary>
    public static List<(string, float)> Explain(string stat, ClassDef cls, ClassProgress prog, RunSave run, RpgData data)
    {
        var list = new List<(string, float)>();
        // Sums the matching effects from one source times mult, then records the total under one
        // label.
        void Sr(string src, IEnumerable<EffectDef> effects, float mult)
        {
            float v = 0f;
            if (effects != null)
            {
                foreach (var e in effects)
                {
                    if (e != null && string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase))
                    {
                        v += e.value * mult;
                    }
                }
            }
            if (Math.Abs(v) > 0.0001f)
            {
                list.Add((src, v));
            }
        }

        if (cls != null)
        {
            var alt = Account.AltInRun(run, cls.id) ? Account.AltDef(cls.id) : null;
            foreach (var p in cls.passives)
            {
                if (alt != null && alt.replaces == p.name)
                {
                    Sr("Alternate passive: " + alt.name, alt.effects, 1f);
                }
                else
                {
                    Sr("Passive: " + p.name, p.effects, 1f);
                }
            }

            if (prog != null)
            {
                for (var b = 0; b < cls.branches.Length; b++)
                {
                    if (b >= 3 && !Account.PrestigeUsable(cls.id))
                    {
                        continue;
                    }

                    foreach (var n in cls.branches[b].nodes)
                    {
                        var r = prog.RankOf(n.id);
                        if (r > 0)
                        {
                            Sr($"Talent: {n.name} (rank {r})", n.effects, r);
                        }
                    }
                }
            }
        }

        if (run == null || data == null)
        {
            return list;
        }

        foreach (var a in data.attributes)
        {
            var pts = run.AttributePoints(a.id);
            if (pts > 0)
            {
                Sr($"Attribute: {a.name} ({pts} pts)", a.effects, a.EffectivePoints(pts));
            }
        }

        foreach (var (key, lbl, _, effs) in AttrBonus.Active(run, cls?.id))
        {
            // Keys starting with "p:" are labelled as pairings; all others are labelled as
            // milestones.
            Sr((key.StartsWith("p:") ? "Pairing: " : "Milestone: ") + lbl, effs, AttrBonus.Strength);
        }

        foreach (var it in run.EquippedItems())
        {
            // Each item gets its own list so that it yields one summed entry; this loop does not
            // go through Sr because each rolled effect carries its own multiplier.
            var roll = new List<(EffectDef, float)>();
            GearX.Effective(it, roll);
            var gv = 0f;
            foreach (var (e, mult) in roll)
            {
                if (string.Equals(e.stat, stat, StringComparison.OrdinalIgnoreCase))
                {
                    gv += e.value * mult;
                }
            }

            if (Math.Abs(gv) > 0.0001f)
            {
                list.Add(("Gear: " + it.name, gv));
            }
        }

        foreach (var (item, effect, mult) in DieRolls(run))
        {
            // Each die line is reported separately, the lowered one with its -0.5 multiplier
            // already applied.
            Sr("Die: " + item.name, new[] { effect }, mult);
        }

        foreach (var ck in run.consActive)
        {
            var c = ShopX.Cons(ck);
            if (c != null)
            {
                Sr("Consumable: " + c.name, c.effects, 1f);
            }
        }

        foreach (var (def, cnt, effs) in GearSets.Active(run.EquippedItems()))
        {
            Sr($"Set: {def.name} {cnt}-piece", effs, 1f);
        }

        foreach (var bonus in run.upgradeBonus)
        {
            var u = data.Upgrade(bonus.id);
            if (u != null && bonus.rank > 0)
            {
                Sr($"Upgrade: {u.name} x{bonus.rank}", u.effects, bonus.rank);
            }
        }

        foreach (var pid in run.perks)
        {
            var p = data.Perk(pid);
            if (Perks.Counts(p))
            {
                Sr("Perk: " + p.name, p.effects, 1f);
                if (Perks.IsEvolved(run, pid))
                {
                    Sr("Evolved: " + p.evolveName, p.evolveEffects, 1f);
                }
            }
        }

        foreach (var (t, cnt, effs, _) in Perks.ActiveTags(run.perks))
        {
            Sr($"Tag bonus: {t.tag} x{cnt}", effs, 1f);
        }

        return list;
    }

    private void DieEffects(RunSave run)
    {
        foreach (var (_, effect, mult) in DieRolls(run))
        {
            Add(_perm, effect, mult);
        }
    }

    /// <summary>The die's two rolled lines this level, dieUp at full strength and dieDown at minus half: the equipped
    /// item each key names, and that item's effect at the key's index. Nothing when the die is not worn or rolled for
    /// another level.</summary>
    private static IEnumerable<(GearItem Item, EffectDef Effect, float Mult)> DieRolls(RunSave run)
    {
        // The rolls apply only on the level they were made for; a negative dieLevel means there is
        // no roll.
        if (run.dieLevel != RunInfo.LevelIndex || run.dieLevel < 0)
        {
            yield break;
        }

        // At least one equipped item must carry the "gear.die" tag.
        var has = run.EquippedItems().Any(it => GearX.Has(it, "gear.die"));
        if (!has)
        {
            yield break;
        }

        // Each key reads "itemId#effectIndex": the raised line counts fully, the lowered one at
        // minus half. For "abc#2", h is 3, the item id is "abc" and i is 2. An h of -1 (no '#') or
        // 0 (empty id) and non-numeric index text are skipped.
        foreach (var (key, mult) in new[] { (run.dieUp, 1f), (run.dieDown, -0.5f) })
        {
            var h = key.IndexOf('#');
            if (h <= 0 || !int.TryParse(key.Substring(h + 1), out var i))
            {
                continue;
            }

            var it = run.FindItem(key.Substring(0, h));
            // The named item must still be equipped and the index must point at an effect with a
            // stat index, so die lines never reach the custom keys.
            if (it == null || !run.IsEquipped(it) || i < 0 || i >= it.effects.Length || it.effects[i].StatIndex < 0)
            {
                continue;
            }

            yield return (it, it.effects[i], mult);
        }
    }

    /// <summary>
    /// Writes into the permanent layer, so the next Rebuild discards these values.
    /// </summary>
    public void AddPermEffects(EffectDef[] effects, float mult)
    {
        foreach (var e in effects)
        {
            Add(_perm, e, mult);
        }
    }

    public void AddPerm(Stat s, float v)
    {
        _perm[(int)s] += v;
    }

    /// <summary>
    /// Clears the target first and then copies every custom key starting with the prefix, using
    /// ordinal comparison.
    /// </summary>
    public void CustomWithPrefix(string prefix, Dictionary<string, float> into)
    {
        into.Clear();
        foreach (var kv in _custom)
        {
            if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
            {
                into[kv.Key] = kv.Value;
            }
        }
    }

    /// <summary>
    /// Replaces the whole buff layer, including anything AddTemp added; null buffs just clear it.
    /// </summary>
    public void SetTemp(EffectDef[] buffs, float scale)
    {
        Array.Clear(_temp, 0, _temp.Length);
        if (buffs == null)
        {
            return;
        }

        foreach (var e in buffs)
        {
            Add(_temp, e, scale);
        }
    }

    /// <summary>
    /// Indexed stats go to the given array. Named-only stats reach the custom dictionary only from
    /// the permanent layer and only when the name contains a dot, so a temp buff on "x.y" or a
    /// permanent effect on an undotted unknown name is dropped.
    /// </summary>
    private void Add(float[] arr, EffectDef e, float mult)
    {
        if (e.StatIndex >= 0)
        {
            arr[e.StatIndex] += e.value * mult;
        }
        else if (arr == _perm && !string.IsNullOrEmpty(e.stat) && e.stat.IndexOf('.') >= 0)
        {
            // A missing key leaves v at 0, so the first write stores value times mult.
            _custom.TryGetValue(e.stat, out var v);
            _custom[e.stat] = v + e.value * mult;
        }
    }
}
