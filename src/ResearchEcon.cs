/*
 * Adds research-driven shop content and pricing. That means six consumables, the rule for which of
 * them appear in the regular shop, prices for futures and gun bench keys, and the pawn counter,
 * where the host books a per-run price for each player's pawned item. It also maps module stats to
 * text and proto-mech behaviors to gear slots. Futures and gun bench prices pass through Scale, so
 * the ShopX.Mult multiplier applies to both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

internal static class ResearchEcon
{
    public static void AddConsumables(List<ConsumableDef> list)
    {
        // Skips ids already in the list, so a repeat call adds no duplicates and keeps existing
        // definitions.
        void Add(ConsumableDef c)
        {
            if (!list.Exists(x => x.id == c.id)) list.Add(c);
        }

        Add(new ConsumableDef
        {
            id = "smoke", name = "Smoke Canister", price = 30,
            desc = "The first time your health drops below 50% in a level, smoke bursts: monsters within 8 m lose sight of you for 6 s.",
            effects = new[] { new EffectDef { stat = "shop.smoke", value = 1 } }
        });
        Add(new ConsumableDef
        {
            id = "decoy", name = "Decoy Whistle", price = 25,
            desc = "The first time a monster comes within 6 m of you in a level, you throw a whistle 10 m ahead: monsters within 20 m go to check it out.",
            effects = new[] { new EffectDef { stat = "shop.decoy", value = 1 } }
        });
        Add(new ConsumableDef
        {
            id = "flash", name = "Flash Charge", price = 30,
            desc = "The first time a monster comes within 3 m of you in a level, a flash stuns monsters within 5 m for 2.5 s.",
            effects = new[] { new EffectDef { stat = "shop.flash", value = 1 } }
        });
        Add(new ConsumableDef
        {
            id = "gun_suppressor", name = "Suppressor", price = GunBenchPrice,
            desc = "Gun Bench: monsters barely hear the shots of guns you hold (next level).",
            effects = new[] { new EffectDef { stat = "shop.gun_quiet", value = 1 } }
        });
        Add(new ConsumableDef
        {
            id = "gun_choke", name = "Scatter Choke", price = GunBenchPrice,
            desc = "Gun Bench: guns you hold fire one extra pellet per shot, with a much wider spread (next level).",
            effects = new[] { new EffectDef { stat = "shop.gun_choke", value = 1 } }
        });
        Add(new ConsumableDef
        {
            id = "gun_stock", name = "Stock", price = GunBenchPrice,
            desc = "Gun Bench: guns you hold kick 70% less (next level).",
            effects = new[] { new EffectDef { stat = "shop.gun_stock", value = 1 } }
        });
    }

    public const int GunBenchPrice = 35;
    public static readonly string[] GunMods = { "gun_suppressor", "gun_choke", "gun_stock" };
    public static bool IsGunMod(string id) => id is not null && id.StartsWith("gun_", StringComparison.Ordinal);
    private static readonly string[] NewCons = { "smoke", "decoy", "flash" };

    /// <summary>
    /// Gun mods never appear in the regular list. Smoke, decoy and flash appear only once
    /// consumables2 is researched, and any other id always appears.
    /// </summary>
    public static bool ConsOffered(string id)
    {
        return !IsGunMod(id) && (Array.IndexOf(NewCons, id) < 0 || Research.Has("consumables2"));
    }

    /// <summary>
    /// Applies the shop multiplier and rounds, never going below 1.
    /// </summary>
    private static int Scale(float v)
    {
        return Mathf.Max(1, Mathf.RoundToInt(v * ShopX.Mult));
    }

    // ---- Futures and Gun Bench prices ----
    private static readonly int[] GearPrice = { 20, 35, 70, 140, 280 };

    /// <summary>
    /// Returns -1 for any key it cannot price. "futures:3" needs futures in the lobby and a rarity
    /// within 1..Gear.MaxRarity, and costs 90% of 140 = 126 before the multiplier. "gunbench:"
    /// followed by a gun_ id the shop knows costs 35 before the multiplier.
    /// </summary>
    public static int BasePrice(string key)
    {
        if (key.StartsWith("futures:", StringComparison.Ordinal))
        {
            if (!Research.Lobby("futures") || !int.TryParse(key.Substring(8), out var r) || r < 1 || r > Gear.MaxRarity) return -1;
            return Scale(GearPrice[Mathf.Clamp(r, 0, GearPrice.Length - 1)] * 0.9f);
        }

        if (key.StartsWith("gunbench:", StringComparison.Ordinal))
        {
            var cid = key.Substring(9);
            if (!IsGunMod(cid) || ShopX.Cons(cid) == null) return -1;
            return Scale(GunBenchPrice);
        }

        return -1;
    }

    // ---- Pawn Counter (host book per run) ----
    public static int PawnPay(int salvageValue)
    {
        // Pays 60% of the salvage value, with negative values counted as 0, so 100 pays 60.
        return Mathf.RoundToInt(Mathf.Max(0, salvageValue) * 0.6f);
    }

    /// <summary>
    /// Buying back costs 80%, but always at least one more than the payout. So 100 costs 80, 1
    /// costs 2 (payout 1) and 0 costs 1.
    /// </summary>
    public static int PawnPrice(int salvageValue)
    {
        var lo = PawnPay(salvageValue);
        return Mathf.Max(lo + 1, Mathf.RoundToInt(Mathf.Max(0, salvageValue) * 0.8f));
    }

    /// <summary>
    /// The price each item was pawned at, keyed "steamId|uid" and cleared when the run id changes.
    /// PawnBack holds settled keys, for which no price is returned.
    /// </summary>
    private static readonly Dictionary<string, int> PawnBook = new();
    private static readonly HashSet<string> PawnBack = new();
    private static string _pawnRun = "\u0001";
    private static void PawnRunCheck()
    {
        if (_pawnRun == RunInfo.RunId) return;
        _pawnRun = RunInfo.RunId;
        PawnBook.Clear();
        PawnBack.Clear();
    }

    /// <summary>
    /// Booking the same key again also removes any earlier settled mark for it.
    /// </summary>
    public static void HostNotePawn(string steamId, string uid, int price)
    {
        PawnRunCheck();
        PawnBook[steamId + "|" + uid] = price;
        PawnBack.Remove(steamId + "|" + uid);
    }

    /// <summary>
    /// Returns -1 when the pawn counter is not in the lobby or the key is settled. Otherwise it
    /// returns the booked price, or the runtime fallback when there is no entry.
    /// </summary>
    public static int HostPawnPrice(int actor, string uid)
    {
        if (!Research.Lobby("pawn_counter")) return -1;
        PawnRunCheck();
        var s = Net.ResSteamIdE(actor);
        var key = s + "|" + uid;
        if (PawnBack.Contains(key)) return -1;
        if (PawnBook.TryGetValue(key, out var p)) return p;
        return RpgRuntime.HostPawnFallbackE(actor, s, uid);
    }

    /// <summary>
    /// Drops the booked price and marks the key settled, so later price queries for it return -1.
    /// </summary>
    public static void HostForgetPawn(int actor, string uid)
    {
        var key = Net.ResSteamIdE(actor) + "|" + uid;
        PawnBook.Remove(key);
        PawnBack.Add(key);
        if (PawnBack.Count > 500) PawnBack.Clear(); // session housekeeping only
    }

    public static string ModuleText(string stat)
    {
        switch (stat)
        {
            case "gear.tracer":
                return "Monsters you hit are marked for the team for 3 s";
            case "gear.spotter":
                return "Aim at a valuable to see its value";
            case "gear.tether":
                return "Items you let go float for 1 s";
            default:
                return "";
        }
    }

    // ---- Proto-mechs ----
    public static bool IsProto(GearItem g) => g != null && g.behavior != null && g.behavior.StartsWith("proto_", StringComparison.Ordinal);

    /// <summary>
    /// Unknown behaviors default to the weapon slot.
    /// </summary>
    public static string ProtoSlot(string behaviorId)
    {
        switch (behaviorId)
        {
            case "proto_mender":
                return "plating";
            case "proto_bulwark":
                return "plating";
            case "proto_static":
                return "core";
            case "proto_medic":
                return "core";
            case "proto_surge":
                return "servos";
            default:
                return "weapon";
        }
    }
}
