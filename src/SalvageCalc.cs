using System;
using UnityEngine;

namespace RepoRPG;

/// <summary>The one place a piece of gear's GROSS Scrap is written - the double-click salvage (<see cref="Gear.Salvage"/>) and the loot mule's recycle bank (<see cref="Stash"/>) both call it, so the formula can't drift between them. GROSS is the pot before the free-first split (<see cref="GearItem.freeValue"/> paid out first and free, the sell-share <see cref="GearItem.scrapIn"/> cut after) and before the salvage cut (<see cref="Value"/>).</summary>
internal static class SalvageCalc
{
    /// <summary>GROSS Scrap one salvage pays: the rarity's base, plus per extra effect line beyond the rarity's standard ones, plus a flat amount for a unique.</summary>
    public static int Gross(GearItem g)
    {
        var rd = Gear.Rarity(g.rarity);
        if (Starters.Is(g)) return 0; // a starter's just spare kit - clears nothing
        if (Cursed.Is(g)) return Math.Max(0, Mathf.RoundToInt(Gear.Rarity(Gear.MaxRarity).salvageScrap * 1.5f)
                                             * (GearX.Has(g, "gear.salvager") ? 2 : 1)); // a brand's worth of Scrap - nothing else clears as much - and the salvager's doubling applies
        int extra = Math.Max(0, g.effects.Length - rd.affixes - GearX.BehaviorExtraLines(g));
        int gross = rd.salvageScrap
                  + extra * Math.Max(0, Plugin.Cfg.SalvageExtraLineScrap.Value)
                  + (string.IsNullOrEmpty(g.unique) ? 0 : Math.Max(0, Plugin.Cfg.SalvageUniqueScrap.Value));
        // The salvager's mark: converting doubles this.
        if (GearX.Has(g, "gear.salvager")) gross *= 2;
        return Math.Max(0, gross);
    }

    /// <summary>The host's Scrap for one conversion: the free share first, the sold share after, scaled by the player's own Scrap bonus (clamped to ±50%), with the sold share capped at an extraction refund (<see cref="Plugin.Cfg.SalvageMaxOfSpent"/>) of what went in.</summary>
    public static int Value(GearItem g, float scrapBonusPct)
    {
        float m = 1f + Mathf.Clamp(scrapBonusPct, -50f, 50f) / 100f;
        int gross = Mathf.RoundToInt(Gross(g) * m);
        int freePart = g.freeValue < 0 ? gross : Mathf.Min(gross, Mathf.RoundToInt(g.freeValue * m));
        int soldPart = gross - freePart;
        int refund = Mathf.FloorToInt(Mathf.Max(0, g.scrapIn) * Mathf.Clamp(Plugin.Cfg.SalvageMaxOfSpent.Value, 0f, 90f) / 100f);
        int upkeep = GearUp.SalvageBonus(g); // flat Scrap up the bearer's upkeep band - added AFTER the scrap-bonus multiplier, so the band can't be scaled away
        float global = Mathf.Clamp(Plugin.Cfg.SalvageMultiplier.Value, 0f, 300f) / 100f; // the overall dial - on the upkeep add it's CLAMPED at 1, so the dial can never scale the band up
        return Mathf.Max(0, Mathf.RoundToInt((freePart + Mathf.Min(soldPart, refund)) * global + upkeep * Mathf.Min(1f, global)));
    }

    /// <summary>Whether a conversion should ask first (the scrap-pile "?" preview). Sets and uniques always do - they're never worth throwing away by accident.</summary>
    public static bool NeedsConfirm(GearItem g)
    {
        string mode = Plugin.Cfg.SalvageConfirm.Value.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(g.set) && GearSets.Get(g.set) != null) return true;
        if (!string.IsNullOrEmpty(g.unique) || GearX.Tier(g) >= 1 || Cursed.Is(g)) return true;
        if (mode == "none") return false;
        if (mode == "all") return true;
        return g.rarity >= 2; // rare and better
    }
}
