/*
 * Prices, stocks and polices a shop run by a host for each player. Generate builds a visit's entry
 * list and prices each entry through BasePrice, which reads a key string such as a StockKey,
 * "module", "cons:<id>" or "upg:..." and scales it by Mult. Host-side dictionaries keyed by actor
 * number hold what each player sold and bought during the current level; each one is wiped the
 * first time it is used after RunInfo.LevelIndex changes. Load must run before any consumable is
 * priced or sold, so that ResearchEcon knows the consumables and their effect stats are resolved.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal static class ShopX
{
    // ---------------- reputation tiers ----------------
    public static readonly int[]    TierAt   = { 0, 60, 150, 300, 500 };
    /// <summary>
    /// TierNames and TierUnlocks are indexed by the value Tier returns, so they must keep the same
    /// length and order as TierAt, whose thresholds must stay ascending.
    /// </summary>
    public static readonly string[] TierNames = { "Stranger", "Customer", "Regular", "Partner", "Shareholder" };
    public static readonly string[] TierUnlocks =
    {
        "3 gear slots, consumables, services, crates, buyback",
        "4 gear slots, item locks, wishlist",
        "the Modules section, better gear odds",
        "5 gear slots, 4 consumables, an Epic-or-better featured deal",
        "6 gear slots, Uniques in stock, a better chance of a featured Unique",
    };

    // ---------------- prices ----------------
    private static readonly int[] GearPrice = { 20, 35, 70, 140, 280 };
    /// <summary>
    /// A Unique's base is this flat price instead of the GearPrice entry for its rarity; the set,
    /// socket, discount and mark adjustments in BasePrice still apply.
    /// </summary>
    public const int UniquePrice = 400;
    public const int ModulePrice = 30;
    public const int AffixPrice = 20;
    public const int AttunePrice = 40;
    public const int PartsUpPrice = 50;

    /// <summary>
    /// Each id becomes a "cons:&lt;id&gt;" price key and a per-visit limit key. Ids starting with
    /// "coat_" are kept out of the random consumable draw in Generate.
    /// </summary>
    public static readonly List<ConsumableDef> Consumables = new()
    {
        new ConsumableDef { id = "padding", name = "Padding Kit", price = 25,
            desc = "The next 3 impacts on valuables you carry cause no value loss.",
            effects = new[] { new EffectDef { stat = "shop.padding", value = 3f } } },
        new ConsumableDef { id = "jammer", name = "Signal Jammer", price = 30,
            desc = "Monsters take 0.5 s longer to notice you.",
            effects = new[] { new EffectDef { stat = "shop.notice", value = 0.5f } } },
        new ConsumableDef { id = "fuse", name = "Four-Leaf Fuse", price = 20,
            desc = "+2 gear luck.",
            effects = new[] { new EffectDef { stat = "GearLuck", value = 2f } } },
        new ConsumableDef { id = "battery", name = "Spare Battery", price = 25,
            desc = "+1 ability charge.",
            effects = new[] { new EffectDef { stat = "AbilityCharges", value = 1f } } },
        new ConsumableDef { id = "medpatch", name = "Med Patch", price = 20,
            desc = "The first time you drop below 30% health, heal 20 HP.",
            effects = new[] { new EffectDef { stat = "shop.medpatch", value = 20f } } },
        new ConsumableDef { id = "coat_fire", name = "Incendiary Coating", price = 30,
            desc = "This level your weapon's hits Burn monsters. Coatings don't stack: the first in the list (Fire, Shock, Frost, Corrosive, Void) counts.",
            effects = new[] { new EffectDef { stat = "shop.coat_fire", value = 1f } } },
        new ConsumableDef { id = "coat_shock", name = "Voltaic Coating", price = 30,
            desc = "This level your weapon's hits Shock monsters (short stuns that sometimes jump).",
            effects = new[] { new EffectDef { stat = "shop.coat_shock", value = 1f } } },
        new ConsumableDef { id = "coat_frost", name = "Glacial Coating", price = 30,
            desc = "This level your weapon's hits Chill monsters (slower; enough hits freeze them).",
            effects = new[] { new EffectDef { stat = "shop.coat_frost", value = 1f } } },
        new ConsumableDef { id = "coat_rot", name = "Caustic Coating", price = 30,
            desc = "This level your weapon's hits Rot monsters (they take more damage from everything).",
            effects = new[] { new EffectDef { stat = "shop.coat_rot", value = 1f } } },
        new ConsumableDef { id = "coat_void", name = "Void Coating", price = 30,
            desc = "This level your weapon's hits Weaken monsters (they hit you softer).",
            effects = new[] { new EffectDef { stat = "shop.coat_void", value = 1f } } },
        new ConsumableDef { id = "funnel", name = "Coin Funnel", price = 30,
            desc = "+5% Scrap share.",
            effects = new[] { new EffectDef { stat = "ScrapBonus", value = 5f } } },
    };

    // ---------------- vendor lines ----------------
    public static readonly string[] VendorBrowse =
    {
        "Everything's ninety percent original parts. Some of them are even original.",
        "Take your time. I've got nowhere to be. Literally. My wheels are bolted down.",
        "Fresh stock! Well. Fresh-ish.",
        "If it hums, don't lick it.",
    };
    public static readonly string[] VendorBuy =
    {
        "Pleasure doing business. No refunds. Mostly.",
        "Treat it well. Or don't. I'm not your mother.",
        "Sold! Rivet thanks you for your patronage.",
    };
    public static readonly string[] VendorBroke =
    {
        "Ah. Come back with more Scrap and a better attitude.",
        "That's a 'look, don't touch' price for you, friend.",
        "My pity is free. The gear isn't.",
    };
    public static readonly string[] VendorFeatured =
    {
        "Fell off a truck. A very nice truck.",
        "Today only. Probably. I lose track of days.",
    };

    /// <summary>
    /// Short alias for the plugin's config; every read goes through Plugin.Cfg at call time.
    /// </summary>
    private static ModConfig C => Plugin.Cfg;

    /// <summary>
    /// ResearchEcon gets the list first, then each consumable's effect stats are resolved under a
    /// "consumable &lt;id&gt;" label.
    /// </summary>
    public static void Load()
    {
        ResearchEcon.AddConsumables(Consumables);
        foreach (var c in Consumables) ClassDatabase.ResolveAll("consumable " + c.id, c.effects);
    }

    public static ConsumableDef Cons(string id)
    {
        // Linear search that returns the first match by id, or null for an unknown id; BasePrice
        // turns that null into -1.
        foreach (var c in Consumables) if (c.id == id) return c;
        return null;
    }

    /// <summary>
    /// The config multiplier is clamped to 0.25–4 before the run, heat and ascension factors are
    /// applied. For example, 10 (clamped to 4) × 1 × 1.25 × 1 gives 5.
    /// </summary>
    public static float Mult => Mathf.Clamp(C.ShopPriceMultiplier.Value, 0.25f, 4f)
        * RunShape.CrewShopMult * Heat.ShopPrices * Ascension.ShopMult;

    /// <summary>
    /// Rounds to the nearest whole Scrap and never goes below 1, so even a heavily discounted item
    /// costs something.
    /// </summary>
    private static int Scale(float v) => Mathf.Max(1, Mathf.RoundToInt(v * Mult));

    /// <summary>
    /// Returns the last, and so highest, tier whose threshold rep reaches. Rep 149 gives 1, 150
    /// gives 2, and a negative rep stays at 0.
    /// </summary>
    public static int Tier(int rep) { int t = 0; for (int i = 0; i < TierAt.Length; i++) if (rep >= TierAt[i]) t = i; return t; }

    /// <summary>
    /// Base slots of 3, 4, 5 or 6 by tier, plus the configured rotation size, clamped to 1–9. Tier
    /// 3 with a rotation size of 2 gives 7.
    /// </summary>
    public static int GearSlots(int tier) => Mathf.Clamp((tier >= 4 ? 6 : tier >= 3 ? 5 : tier >= 1 ? 4 : 3)
        + C.ShopRotationSize.Value, 1, 9);

    // Stock keys: "stock:rarity:unique:set:sockets:discount", plus an optional 7th part for
    // marked stock: "bm" Black Market, "cb" contraband. Unmarked stock has no 7th part.
    public static string StockKey(GearItem g, bool discount, string mark = "")
        => $"stock:{g.rarity}:{(g.unique != "" ? 1 : 0)}:{(GearSets.Get(g.set) != null ? 1 : 0)}:{Mathf.Clamp(g.sockets, 0, 2)}:{(discount ? 1 : 0)}"
            + (mark != "" ? ":" + mark : "");
    /// <summary>
    /// Returns -1 for a key it cannot price. Worked stock key "stock:2:0:1:2:1": GearPrice[2] = 70,
    /// set ×1.2 = 84, two sockets +20 = 104, discount ×0.75 = 78, then ×Market.PriceMult and Mult
    /// through Scale.
    /// </summary>
    public static int BasePrice(string key)
    {
        if (key.StartsWith("stock:", StringComparison.Ordinal))
        {
            var p = key.Split(':');
            // Keys with fewer than six parts or a non-numeric rarity are rejected, and the rarity
            // is clamped into GearPrice's range, so an out-of-range value is priced as the nearest
            // tier.
            if (p.Length < 6 || !int.TryParse(p[1], out int rarity)) return -1;
            rarity = Mathf.Clamp(rarity, 0, GearPrice.Length - 1);
            float price = p[2] == "1" ? UniquePrice : GearPrice[rarity];
            if (p[3] == "1") price *= 1.2f;
            if (int.TryParse(p[4], out int sockets)) price += 10 * Mathf.Clamp(sockets, 0, 2);
            if (p[5] == "1") price *= 0.75f;
            // The seventh part is a mark: Black Market ×1.6, contraband ×1.2, anything else
            // unchanged.
            if (p.Length >= 7)
                price *= p[6] == "bm" ? 1.6f : p[6] == "cb" ? 1.2f : 1f;
            return Scale(price * Market.PriceMult(key));
        }
        if (key == "module") return Scale(ModulePrice * Market.PriceMult(key));
        if (key.StartsWith("cons:", StringComparison.Ordinal))
        {
            var c = Cons(key.Substring(5));
            return c == null ? -1 : Scale(c.price * Market.PriceMult(key));
        }
        // The lock fee comes straight from config, never scaled by Mult or the market, and a
        // negative setting becomes 0.
        if (key == "lock") return Mathf.Max(0, C.ShopLockFee.Value);
        // Services are scaled by Mult but not by Market.PriceMult.
        if (key == "svc:affix") return Scale(AffixPrice);
        if (key == "svc:attune") return Scale(AttunePrice);
        if (key == "svc:partsup") return Scale(PartsUpPrice);
        // GearUp.ScrapFor reports an unpriceable upgrade key with a negative value, which is
        // passed on as -1.
        if (key.StartsWith("upg:", StringComparison.Ordinal))
        {
            float u = GearUp.ScrapFor(key);
            return u < 0f ? -1 : Scale(u);
        }
        // Any other key is left to ResearchEcon to price.
        return ResearchEcon.BasePrice(key);
    }

    /// <summary>
    /// Uses the premium or standard crate price from config, with the market multiplier read under
    /// the key "premium" or "crate".
    /// </summary>
    public static int CratePrice(bool premium) => Scale((premium ? C.PricePremiumCrate.Value : C.PriceGearCrate.Value)
        * Market.PriceMult(premium ? "premium" : "crate"));

    // ---------------- buyback memory (host-side, per level) ----------------
    // What each player sold THIS shop visit -> scrap price offered, bought back at that price.
    // Cleared on level change so it can't leak into the next shop.
    private static readonly Dictionary<int, Dictionary<string, int>> Salvaged = new();
    /// <summary>
    /// Starts at int.MinValue, so the first note of a run always clears and tags the dictionary.
    /// </summary>
    private static int _salvagedLevel = int.MinValue;

    /// <summary>
    /// Ignored outside shop levels. A second sale of the same uid overwrites the stored price, and
    /// a negative price is stored as 0.
    /// </summary>
    public static void HostNoteSalvage(int actor, string uid, int scrap)
    {
        if (!Game.InShopLevel()) return;
        if (_salvagedLevel != RunInfo.LevelIndex) { Salvaged.Clear(); _salvagedLevel = RunInfo.LevelIndex; }
        if (!Salvaged.TryGetValue(actor, out var d)) Salvaged[actor] = d = new Dictionary<string, int>();
        d[uid] = Mathf.Max(0, scrap);
    }

    public static int HostBuybackPrice(int actor, string uid)
    {
        // Pawned items, with a "pawn:" prefix, are priced by ResearchEcon before the level check,
        // so they do not depend on this dictionary's lifetime.
        if (uid.StartsWith("pawn:", StringComparison.Ordinal)) return ResearchEcon.HostPawnPrice(actor, uid.Substring(5));
        // If the level has moved on since the last note, the stored prices belong to an earlier
        // shop and are treated as absent.
        if (_salvagedLevel != RunInfo.LevelIndex) return -1;
        if (!Salvaged.TryGetValue(actor, out var d) || !d.TryGetValue(uid, out int price)) return -1;
        return price;
    }

    /// <summary>
    /// Lets the same item be bought back only once. Pawn uids are forgotten in ResearchEcon with
    /// their prefix removed, and the plain dictionary is also tried under the full uid.
    /// </summary>
    public static void HostForgetBuyback(int actor, string uid)
    {
        if (uid.StartsWith("pawn:", StringComparison.Ordinal)) ResearchEcon.HostForgetPawn(actor, uid.Substring(5));
        if (Salvaged.TryGetValue(actor, out var d)) d.Remove(uid);
    }

    // ---------------- per-visit rules: one of each consumable, two locks ----------------
    // Host memory per player, cleared when the level changes (same lifetime as Salvaged).
    // Gatekept on the host so neither a modded client nor a stale card can slip an extra buy.
    private static readonly Dictionary<int, List<string>> Bought = new();
    /// <summary>
    /// Same int.MinValue start as _salvagedLevel, so the first lookup of a run clears Bought.
    /// </summary>
    private static int _boughtLevel = int.MinValue;
    /// <summary>
    /// Every host lookup goes through here, so the level check and clearing happen before any limit
    /// is read or written.
    /// </summary>
    private static List<string> BoughtOf(int actor)
    {
        if (_boughtLevel != RunInfo.LevelIndex) { Bought.Clear(); _boughtLevel = RunInfo.LevelIndex; }
        if (!Bought.TryGetValue(actor, out var l)) Bought[actor] = l = new List<string>();
        return l;
    }
    // "" allowed, otherwise the reason to refuse.
    public static string HostLimit(int actor, string key)
    {
        var l = BoughtOf(actor);
        if (key.StartsWith("cons:", StringComparison.Ordinal))
        {
            if (l.Contains(key)) return "one of each consumable per visit";
            // Counts every consumable already bought this visit against the configured cap; the
            // duplicate check above runs first, so a repeat reports that reason instead.
            int n = 0; foreach (var s in l) if (s.StartsWith("cons:", StringComparison.Ordinal)) n++;
            if (n >= C.ShopConsumablesPerLevel.Value) return "consumable limit reached";
        }
        if (key == "lock")
        {
            int n = 0; foreach (var s in l) if (s == "lock") n++;
            if (n >= 2) return "2 locks at most";
        }
        // One futures order per shop visit.
        if (key.StartsWith("futures:", StringComparison.Ordinal) && l.Exists(k => k.StartsWith("futures:", StringComparison.Ordinal)))
            return "one futures order per visit";
        return "";
    }
    /// <summary>
    /// Records only the key kinds that HostLimit checks, so other purchases never fill the list.
    /// </summary>
    public static void HostNoteBought(int actor, string key)
    {
        if (key.StartsWith("cons:", StringComparison.Ordinal) || key == "lock" || key.StartsWith("futures:", StringComparison.Ordinal))
            BoughtOf(actor).Add(key);
    }

    // ---------------- crate odds readout ----------------
    // Rarity weights from the floor upward, shifted by luck, as percentages.
    public static float[] CrateOdds(int floor, float luck)
    {
        // Weights below floor stay 0, so those rarities show 0%. Higher indices gain more from
        // luck: with luck 5, index 2 is multiplied by 1 + 5 × 0.08 × 2 = 1.8.
        var rs = Plugin.Rpg.rarities;
        double[] w = new double[rs.Length]; double sum = 0;
        for (int i = floor; i < rs.Length; i++)
        { w[i] = Math.Max(0f, rs[i].weight) * (1 + Math.Max(0f, luck) * 0.08 * i); sum += w[i]; }
        var o = new float[rs.Length];
        // If every weight is zero, for example when floor is past the last rarity, all odds are 0
        // instead of a division by zero.
        for (int i = 0; i < rs.Length; i++) o[i] = sum > 0 ? (float)(w[i] / sum * 100) : 0f;
        return o;
    }

    public static List<ShopEntry> Generate(System.Random rng, int tier, float luck, List<ShopEntry> old, string wishlist, out bool wished)
    {
        // Order matters for the result: carried-over entries come first, featured entries are
        // inserted at the front, then modules, marked stock and consumables are appended, and
        // scarcity trims last.
        wished = false;
        var list = new List<ShopEntry>();

        // Locked, unsold entries carry over first and take rotation slots;
        // featured ones don't count against the gear slots.
        foreach (var e in old) if (e.locked && !e.sold) { e.locked = false; list.Add(e); }

        int preserved = 0; foreach (var e in list) if (e.kind == "gear" && !e.featured) preserved++;
        int slots = GearSlots(tier);
        // When a wishlist is set from tier 1 up, there is a 10% chance that one rotation slot,
        // picked within the remaining slot count, tries the wish first.
        int wishIdx = wishlist != "" && tier >= 1 && rng.NextDouble() < 0.1 ? rng.Next(Mathf.Max(1, slots - preserved)) : -1;
        for (int i = 0; i < slots - preserved - Ascension.ShopFewer; i++)
        {
            int rarity = Gear.RollRarity(rng, luck, 1);
            // With a Unique, the rolled rarity is ignored and top rarity is used instead.
            bool unique = tier >= 4 && rng.NextDouble() < 0.05;   // tier-5 merchants only
            GearItem g;
            // If the wish cannot be made, for example a Unique wish below tier 4, the slot falls
            // back to an ordinary roll.
            if (i == wishIdx && TryWish(rng, wishlist, tier, false, out var wishG)) { g = wishG; wished = true; }
            else
            {
                g = Gear.RollExact(rng, unique ? Gear.MaxRarity : rarity, null, unique);
                // Only rarity 2 and up can become a set piece, at the configured percentage
                // chance.
                if (g.rarity >= 2 && rng.NextDouble() * 100 < C.SetPieceChance.Value) GearSets.MakeSetPiece(g, rng);
            }
            list.Add(GearEntry(g, false, false));
        }

        // Featured: 1 plus the crew bonus. Half of them get a rarity bump,
        // the other half are sold at a discount instead.
        int featuredTarget = 1 + RunShape.CrewFeatured;
        // Featured entries carried over from the last stock count toward the target, so a locked
        // featured deal stops a new one from being added.
        for (int have = list.FindAll(e => e.featured).Count; have < featuredTarget; have++)
        {
            // A featured slot first tries the wish (10%, only if no wish landed yet), then a
            // Unique (15% from tier 4, else 5%).
            float uniqueChance = tier >= 4 ? 0.15f : 0.05f;
            GearItem g;
            bool reduced = false;
            if (wishlist != "" && !wished && rng.NextDouble() < 0.1 && TryWish(rng, wishlist, tier, true, out var wishG)) { g = wishG; wished = true; }
            else if (rng.NextDouble() < uniqueChance) g = Gear.RollExact(rng, Gear.MaxRarity, null, true);
            else
            {
                // From tier 3 the featured roll uses 3 instead of 1 as its third argument to
                // RollRarity. A coin flip then either raises the rarity by one, capped at
                // MaxRarity, or keeps it and marks the entry for the 25% discount.
                int baseIdx = Gear.RollRarity(rng, luck, tier >= 3 ? 3 : 1);
                if (rng.NextDouble() < 0.5) baseIdx = Mathf.Min(baseIdx + 1, Gear.MaxRarity);
                else reduced = true;
                g = Gear.RollExact(rng, baseIdx, null, false);
            }
            list.Insert(0, GearEntry(g, true, reduced));
        }

        // Modules section (tier 2+): two module inserts. With elements on, the first pick
        // favours element modules.
        if (tier >= 2)
        {
            // A copy of the module list; each pick is removed from it, so the two modules differ.
            var pool = new List<GearModuleDef>(GearX.AllModules);
            for (int n = 0; n < 2 && pool.Count > 0; n++)
            {
                // The first pick draws only from ids ending in "_mod" when elements are on and
                // such ids exist; otherwise both picks use the whole pool.
                var theme = n == 0 && Elements.On ? pool.FindAll(x => x.id.EndsWith("_mod", StringComparison.Ordinal)) : null;
                var def = theme != null && theme.Count > 0 ? theme[rng.Next(theme.Count)] : pool[rng.Next(pool.Count)];
                pool.Remove(def);
                list.Add(new ShopEntry { kind = "module", id = def.id, key = "module", price = BasePrice("module") });
            }
        }

        // Black Market: a Unique at top rarity, a set piece, and one module, at Black Market prices.
        if (RunDepth.Unlocked("blackmarket"))
        {
            var bm = Gear.RollExact(rng, Gear.MaxRarity, null, true);
            list.Add(Marked(bm, "bm", "black"));
            // The set piece is rolled at rarity 3, or lower if MaxRarity is lower, before being
            // made a set piece.
            var set = Gear.RollExact(rng, Mathf.Min(3, Gear.MaxRarity), null, false);
            GearSets.MakeSetPiece(set, rng);
            list.Add(Marked(set, "bm", "black"));
            var bmModules = new List<GearModuleDef>(GearX.AllModules);
            if (bmModules.Count > 0)
            {
                var m = bmModules[rng.Next(bmModules.Count)];
                list.Add(new ShopEntry { kind = "module", id = m.id, key = "module", price = BasePrice("module"), section = "black" });
            }
        }

        // Contraband: two cursed pieces.
        if (RunDepth.Unlocked("contraband"))
            for (int i = 0; i < 2; i++)
                list.Add(Marked(Cursed(rng), "cb", "contra"));

        // Consumables: three per shop (4 at tier 3+). The elemental coatings aren't in that
        // pool: with elements on they all get their own rows instead.
        var pool2 = new List<ConsumableDef>(Consumables);
        // With elements on, each coating gets its own row, and the coatings never use up the
        // random consumable count.
        var coats = pool2.FindAll(c => c.id.StartsWith("coat_", StringComparison.Ordinal));
        pool2.RemoveAll(c => c.id.StartsWith("coat_", StringComparison.Ordinal));
        if (Elements.On) foreach (var co in coats)
            list.Add(new ShopEntry { kind = "cons", id = co.id, key = "cons:" + co.id, price = BasePrice("cons:" + co.id) });
        // Consumables that ResearchEcon does not offer are dropped before the random draw.
        pool2.RemoveAll(c => !ResearchEcon.ConsOffered(c.id));
        // Three picks below tier 3, four from tier 3, minus the ascension reduction, and fewer if
        // the pool runs out.
        int n2 = (tier >= 3 ? 4 : 3) - Ascension.ShopFewer;
        for (int i = 0; i < n2 && pool2.Count > 0; i++)
        {
            var def = pool2[rng.Next(pool2.Count)];
            pool2.Remove(def);
            list.Add(new ShopEntry { kind = "cons", id = def.id, key = "cons:" + def.id, price = BasePrice("cons:" + def.id) });
        }

        // Scarcity: a page the market marks as short keeps roughly the first half of its own
        // non-featured entries; the Black Market's and Contraband's (with a section) are left.
        for (int page = 0; page < 3; page++)
        {
            if (!Market.Short(page)) continue;
            // Page 0 is gear, 1 modules, 2 consumables.
            string kind = page == 0 ? "gear" : page == 1 ? "module" : "cons";
            // keep is half the matching entries rounded down, but at least 1. With 5 matching
            // entries, keep is 2, and the counter drops the third and later ones in list order.
            int n3 = 0, keep = Mathf.Max(1, list.FindAll(e => e.kind == kind && !e.featured && e.section == "").Count / 2);
            list.RemoveAll(e => e.kind == kind && !e.featured && e.section == "" && ++n3 > keep);
        }
        return list;
    }

    private static ShopEntry Marked(GearItem g, string mark, string section)
    {
        // freeValue is reset before the key and price are built, as GearEntry also does.
        g.freeValue = 0;
        // Marked stock is never discounted; the mark alone sets its price multiplier.
        string key = StockKey(g, false, mark);
        return new ShopEntry { kind = "gear", item = g, key = key, price = BasePrice(key), section = section };
    }

    // Contraband: a top-rarity roll, plus the first new effect stat from a second roll in the
    // same slot, plus a random curse's effects; the curse's description goes on the item.
    private static GearItem Cursed(System.Random rng)
    {
        var first = Gear.RollExact(rng, Gear.MaxRarity, null, false);
        // The second roll is forced into the first roll's slot, so its effects fit the same piece.
        var second = Gear.RollExact(rng, Gear.MaxRarity, first.slot, false);
        var effs = new List<EffectDef>(first.effects);
        // Skips the second roll's first effect when it has a base stat, then adds only the first
        // stat the first roll lacks and stops.
        for (int i = second.hasBase ? 1 : 0; i < second.effects.Length; i++)
        {
            var e = second.effects[i];
            if (!effs.Exists(x => x.stat == e.stat)) { effs.Add(new EffectDef { stat = e.stat, value = e.value, StatIndex = e.StatIndex }); break; }
        }
        var curses = Plugin.Rpg.curses;
        // With no curses defined, the item keeps its two-roll effects and description, but the
        // "Cursed" name below is still applied.
        if (curses != null && curses.Length > 0)
        {
            var curse = curses[rng.Next(curses.Length)];
            if (curse?.effects != null) foreach (var e in curse.effects) effs.Add(new EffectDef { stat = e.stat, value = e.value, StatIndex = e.StatIndex });
            first.uniqueDesc = "Cursed: " + (curse?.desc ?? "a curse");
        }
        first.effects = effs.ToArray();
        first.name = "Cursed " + first.name;
        return first;
    }

    private static ShopEntry GearEntry(GearItem g, bool featured, bool discount)
    {
        // Setting freeValue to 0 happens before pricing, so the key and price describe the item as
        // it is sold.
        g.freeValue = 0;
        string key = StockKey(g, discount, "");
        return new ShopEntry { kind = "gear", item = g, key = key, price = BasePrice(key), featured = featured };
    }

    /// <summary>A specific Unique by name, rolled until it sticks; otherwise built
    /// directly on a roll in its slot.</summary>
    public static GearItem? MakeUnique(System.Random rng, string name)
    {
        UniqueDef? def = null;
        // Returns null if no Unique has that exact name.
        foreach (var u in Plugin.Rpg.uniques) if (u.name == name) { def = u; break; }
        if (def == null) return null;
        // Tries up to 30 top-rarity Unique rolls in the Unique's slot and keeps the first that
        // lands on the wanted name.
        for (int i = 0; i < 30; i++)
        {
            var c = Gear.RollExact(rng, Gear.MaxRarity, def.slot, true);
            if (c.unique == name) return c;
        }
        // Fallback: the Unique's effects are appended to an ordinary roll and resolved, and its
        // identity fields are copied over.
        var g = Gear.RollExact(rng, Gear.MaxRarity, def.slot, false);
        var effs = new List<EffectDef>(g.effects);
        foreach (var e in def.effects) effs.Add(new EffectDef { stat = e.stat, value = e.value });
        g.effects = effs.ToArray(); ClassDatabase.ResolveAll("gear " + def.name, g.effects);
        g.unique = def.name; g.uniqueDesc = def.desc; g.flavor = def.flavor ?? ""; g.name = def.name;
        // A piece with no sockets gets one socket with an empty module entry, so the module array
        // matches the socket count.
        if (g.sockets == 0) { g.sockets = 1; g.modules = new[] { "" }; }
        return g;
    }

    private static bool TryWish(System.Random rng, string wish, int tier, bool featuredSlot, out GearItem g)
    {
        // g is set to null whenever false is returned.
        g = null!;
        if (wish.StartsWith("u:", StringComparison.Ordinal))
        {
            // Below tier 4, a Unique wish can only land in a featured slot.
            if (tier < 4 && !featuredSlot) return false;               // only tier-5 merchants stock Uniques (deal: they may)
            var u = MakeUnique(rng, wish.Substring(2));
            if (u == null) return false;
            g = u; return true;
        }
        if (wish.StartsWith("s:", StringComparison.Ordinal))
        {
            var def = GearSets.Get(wish.Substring(2));
            if (def == null) return false;
            // A set wish uses the rolled rarity but never less than 2, then sets the set id
            // directly.
            g = Gear.RollExact(rng, Mathf.Max(2, Gear.RollRarity(rng, 0, 2)), null, false);
            g.set = def.id;
            return true;
        }
        return false;
    }

    public static string WishName(string wish)
    {
        // Display name for a wish key: a "u:" name plus "(Unique)", a set's name plus "set", "?"
        // for an unknown set, and "nothing" otherwise.
        if (wish.StartsWith("u:", StringComparison.Ordinal)) return wish.Substring(2) + " (Unique)";
        if (wish.StartsWith("s:", StringComparison.Ordinal)) { var d = GearSets.Get(wish.Substring(2)); return d == null ? "?" : d.name + " set"; }
        return "nothing";
    }

    /// <summary>The wishlist option list: "" (none), then every Unique, then every set.</summary>
    public static List<string> WishOptions()
    {
        // Entries use the "u:" and "s:" prefixes that TryWish and WishName read; the leading ""
        // stands for no wish.
        var o = new List<string> { "" };
        foreach (var u in Plugin.Rpg.uniques) o.Add("u:" + u.name);
        foreach (var s in GearSets.All) o.Add("s:" + s.id);
        return o;
    }
}
