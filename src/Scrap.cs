using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal static class Scrap
{
    /// <summary>The customer-facing currency name. Default: Scrap.</summary>
    public static string Name   => Plugin.Cfg.CurrencyName.Value;
    public static string Short  => Plugin.Cfg.CurrencyShort.Value;
    public static string Symbol => Plugin.Cfg.CurrencySymbol.Value;
    public static readonly Color Color = new Color(0.55f, 0.95f, 0.75f);

    /// <summary>Local mirror (each client's own pool, as last told by the host).</summary>
    public static double Local { get; private set; }
    public static bool Known { get; private set; }

    public static string Format(double v) => Math.Floor(v + 1e-6).ToString("N0");
    public static string Price(int amount) => $"{amount:N0} {Short}";

    // ---- host detection: the vanilla shop money stat -------------------------

    private static float _nextPoll;              // the 1s poll backstop
    private static int _lastMoney = -1;
    private static string _lastKey = "";
    public static bool Suppress;                 // auto-buy loop guard

    // When the last extraction and the last level completion happened: money that
    // lands shortly after one of them is labelled by it.
    private static float _extractedAt = -99f;
    private static float _levelDoneAt = -99f;

    /// <summary>An extraction just paid out: money that lands within the next few seconds is credited as "Valuables extracted".</summary>
    public static void NoteExtraction() => _extractedAt = Time.unscaledTime;

    /// <summary>The level's exit started: money that lands within the next few seconds is credited as the level haul.</summary>
    public static void NoteLevelComplete() => _levelDoneAt = Time.unscaledTime;

    /// <summary>A new level: forget the old baseline so the restored balance doesn't read as fresh earnings. The next poll re-seeds the baseline.</summary>
    public static void ResetBaseline() => _lastMoney = -1;

    /// <summary>Host, postfix on <c>SemiFunc.StatSetRunCurrency</c>: the shop money stat went from <paramref name="before"/> to <paramref name="after"/>.</summary>
    public static void HostMoneyChanged(int before, int after)
    {
        if (!Game.IsMaster()) return;
        if (Suppress || before < 0 || RunInfo.Key != _lastKey) { _lastKey = RunInfo.Key; _lastMoney = after; return; } // our own spend, a new run, or first sight - never a payout
        if (after > before) Earn(after - before);
        _lastMoney = after;
    }

    /// <summary>Host, per frame: keep the baseline fresh between stat writes (money payouts from code paths the patch doesn't cover). The stat patch usually beats this poll to any delta it measures.</summary>
    public static void HostPoll()
    {
        if (!Game.IsMaster() || Time.unscaledTime < _nextPoll) return;
        _nextPoll = Time.unscaledTime + 1f;
        if (RunInfo.Key != _lastKey) { _lastKey = RunInfo.Key; _lastMoney = -1; }
        int now = Shop.GetCurrency();
        if (now < 0) return;
        if (_lastMoney >= 0 && now > _lastMoney && !Suppress && !RunStore.IsTempKey(RunInfo.Key))
            Earn(now - _lastMoney);   // no-save snapshot stats don't earn - nothing there to be credited to
        _lastMoney = now;
    }

    /// <summary>Convert a shop-currency delta to the custom currency and distribute it.</summary>
    private static void Earn(int deltaK)
    {
        // A temp-keyed run has no save to credit.
        if (deltaK <= 0 || RunStore.IsTempKey(RunInfo.Key)) return;
        // Shop money comes in thousands. ScrapPercent scales the whole faucet (0 turns it off).
        double sum = deltaK * 1000.0 * Mathf.Clamp(Plugin.Cfg.ScrapPercent.Value, 0f, 100f) / 100.0 / 100.0 * Difficulty.ScrapMult()
                   * PlayerScaling.Economy * RunThreat.HaulRewardMult(RunThreat.Fixed)
                   * RunShape.HaulScrapMult * RunDepth.ScrapMult * Heat.ScrapMult;
        if (sum <= 0) return;
        float now = Time.unscaledTime;
        string reason = now - _extractedAt < 8f ? "Valuables extracted" : now - _levelDoneAt < 15f ? "Level haul" : "Team earnings";
        Distribute(sum, reason);
        Plugin.Log.LogInfo($"Team earned ${deltaK}K: {sum:0.##} {Short} split between the players ({reason}).");
    }

    private static void Distribute(double total, string reason)
    {
        var players = new List<(string id, int actor, string name)>();
        foreach (var p in Game.Players())
        {
            if (p == null) continue;
            string id = Game.SteamId(p);
            if (string.IsNullOrEmpty(id)) id = Game.IsMultiplayer() ? "" : "local"; // single player has no SteamId - its save row's key is "local"
            if (id == "") continue; // not verified yet: no safe key
            players.Add((id, Game.ActorNumber(p), Game.Get<string>(p, "playerName", "")));
        }
        if (players.Count == 0) return;
        var contrib = HostDirector.Instance?.Contributions();
        if (contrib != null) contrib = new Dictionary<string, double>(contrib);
        // Courier gear weighs the carrier's contribution up.
        if (contrib != null) foreach (var pl in players) if (contrib.TryGetValue(pl.id, out double c))
            contrib[pl.id] = c * (1.0 + Mathf.Clamp(GearOf(pl.actor, "gear.courier"), 0f, 25f) / 100.0);
        double wSum = 0;
        if (Plugin.Cfg.ScrapSplit.Value == ScrapSplitMode.ByContribution && contrib != null)
            foreach (var pl in players) wSum += contrib.TryGetValue(pl.id, out double c) ? c : 0;
        foreach (var pl in players)
        {
            double share = total / players.Count;
            if (wSum > 0) share = total * 0.5 / players.Count + total * 0.5 * (contrib.TryGetValue(pl.id, out double c) ? c : 0) / wSum;
            double m = 1.0 + Mathf.Clamp(BonusOf(pl.actor), 0f, Plugin.Cfg.MaxScrapBonus.Value) / 100.0;
            if (reason == "Valuables extracted" && WindfallRoll(pl.actor))
            {
                share *= 2;
                HostNoticeTo(pl.actor, "Windfall! Double Scrap from that extraction");
            }
            // Ledger's tax: on the extraction haul only
            if (reason == "Valuables extracted") share *= 1.0 + Mathf.Clamp(GearOf(pl.actor, "gear.tax"), 0f, 10f) / 100.0;
            HostAdd(pl.id, pl.actor, share * m, reason, pl.name);
        }
    }

    /// <summary>The player's own <paramref name="key"/> gear trait right now (host-side only).</summary>
    private static float GearOf(int actor, string key)
    {
        foreach (var p in Game.Players())
            if (p != null && Game.ActorNumber(p) == actor) return ClassStats.Get(p, key);
        return 0f;
    }

    /// <summary>The scavenger's Windfall roll: a <c>attr.windfall</c> chance (clamped 0-15%) on this credit (host-side only).</summary>
    private static bool WindfallRoll(int actor)
    {
        foreach (var p in Game.Players())
            if (p != null && Game.ActorNumber(p) == actor)
            {
                float c = Mathf.Clamp(ClassStats.Get(p, "attr.windfall"), 0f, 15f); // the cap
                return c > 0f && UnityEngine.Random.value * 100f < c;
            }
        return false;
    }

    private static void HostNoticeTo(int actor, string text)
    {
        foreach (var p in Game.Players())
            if (p != null && Game.ActorNumber(p) == actor) { Net.SendNotice(p, Notice.Text, 0f, text); return; }
    }

    /// <summary>Host: a player's computed Scrap-earned bonus percentage (their class perks + gear).</summary>
    internal static float BonusOf(int actor)
    {
        foreach (var p in Game.Players())
            if (p != null && Game.ActorNumber(p) == actor)
                return HostDirector.Instance?.CombatOf(p).ScrapBonus ?? 0f;
        return 0f;
    }

    /// <summary>Host only: the authoritative balance for a human.</summary>
    public static double HostBalance(string steamId) => SaveBook.GetScrap(RunInfo.Key, steamId);

    /// <summary>Host only: change a player's pool and tell them.</summary>
    private static void HostAdd(string steamId, int actor, double amount, string reason, string name = "")
    {
        if (amount == 0) return;
        if (amount > 0 && !reason.StartsWith("Gift") && Game.InLevel()) TeamPlay.HostAdd(actor, TeamPlay.Ev.Scrap, (float)amount); // team score: only REAL mid-level Scrap, not spending, gifts or between-level payouts
        double nb = SaveBook.AddScrap(RunInfo.Key, steamId, amount, name);
        Tell(actor, steamId, nb, amount, reason);
    }

    /// <summary>Host: Scrap value of shop dollars at the ScrapPercent rate, without the run multipliers <c>Earn</c> applies.</summary>
    public static double FromDollars(float dollars) => Math.Max(0, dollars * Mathf.Clamp(Plugin.Cfg.ScrapPercent.Value, 0f, 100f) / 100.0 / 100.0);

    /// <summary>Host: the stable key for a player (verified SteamId, or the single-player placeholder).</summary>
    private static string IdOf(PlayerAvatar p)
    {
        string id = Game.SteamId(p);
        if (string.IsNullOrEmpty(id)) id = Game.IsMultiplayer() ? "" : "local";
        return id;
    }

    /// <summary>Host: grant Scrap for a non-money source (a chest's salvage refund).</summary>
    public static void HostGrant(PlayerAvatar p, double amount, string reason)
    { if (!Game.IsMaster() || amount <= 0 || RunStore.IsTempKey(RunInfo.Key)) return; string id = IdOf(p); if (id == "") return; Ascension.NoteScrap(p, amount); HostAdd(id, Game.ActorNumber(p), amount, reason, Game.Get<string>(p, "playerName", "")); }

    /// <summary>Host: take Scrap from a player. Returns nothing; just clamps at zero.</summary>
    public static void HostTake(PlayerAvatar p, double amount, string reason)
    { if (!Game.IsMaster() || amount <= 0 || RunStore.IsTempKey(RunInfo.Key)) return; string id = IdOf(p); if (id == "") return; double have = HostBalance(id); double cut = Math.Min(amount, have); if (cut > 0) HostAdd(id, Game.ActorNumber(p), -cut, reason); }

    /// <summary>Host: take Scrap from a player identified by their saved key.</summary>
    public static void HostTakeId(string steamId, int actor, double amount, string reason)
    { if (!Game.IsMaster() || amount <= 0 || string.IsNullOrEmpty(steamId) || RunStore.IsTempKey(RunInfo.Key)) return; double have = HostBalance(steamId); double cut = Math.Min(amount, have); if (cut > 0) HostAdd(steamId, actor, -cut, reason); }

    /// <summary>Host: spend Scrap for a purchase. False - and the purchase must refuse - when unaffordable or when no save is loaded.</summary>
    public static bool HostTrySpend(string steamId, int actor, int cost)
    {
        if (cost <= 0) return true;
        if (string.IsNullOrEmpty(steamId) || RunStore.IsTempKey(RunInfo.Key)) return false;
        if (HostBalance(steamId) + 1e-6 < cost) return false;
        HostAdd(steamId, actor, -cost, "");
        return true;
    }

    /// <summary>Host: validate and move Scrap between two players. Returns "" on success, else the reason for the refusal.</summary>
    public static string HostGift(string fromId, int fromActor, int toActor, int amount)
    {
        if (!Plugin.Cfg.AllowGifting.Value) return "gifting is turned off by the host";
        if (amount <= 0 || amount > 100000) return "invalid amount";
        if (RunStore.IsTempKey(RunInfo.Key)) return "no save loaded";
        if (string.IsNullOrEmpty(fromId)) return "not verified";
        // Target by ACTOR: the live avatar's actor number is the seat.
        string toId = ""; string toName = "";
        foreach (var p in Game.Players())
            if (p != null && Game.ActorNumber(p) == toActor) { toId = Game.SteamId(p); toName = ClassClaims.NameOf(toActor); }
        if (toId == "" || toId == fromId) return "that player isn't here";
        if (HostBalance(fromId) + 1e-6 < amount) return "not enough " + Short;
        string fromName = ClassClaims.NameOf(fromActor);
        HostAdd(fromId, fromActor, -amount, "Gift to " + toName);
        HostAdd(toId, toActor, amount, "Gift from " + fromName);
        return "";
    }

    /// <summary>Host: tell one player their balance (or apply it locally when they're us).</summary>
    public static void Tell(int actor, string steamId, double balance, double delta, string reason)
    {
        if (!Game.IsMultiplayer() || actor == ClassClaims.LocalActor
            || (actor < 0 && steamId == LocalId())) { OnBalance(balance, delta, reason); return; }
        Net.SendBalance(actor, balance, delta, reason);
    }

    /// <summary>Host: deliver a rejoining player their stored balance.</summary>
    public static void HostSendBalance(string steamId, int actor)
        => Tell(actor, steamId, HostBalance(steamId), 0, "");

    private static string LocalId()
    {
        var p = Game.LocalPlayer();
        string id = p == null ? "" : Game.SteamId(p);
        return string.IsNullOrEmpty(id) ? "local" : id;
    }

    /// <summary>Every client: the authoritative balance arrived.</summary>
    public static void OnBalance(double balance, double delta, string reason)
    {
        // Anything that lands on a client is REAL team earnings - except a gift landing in someone's pouch (that's a gift, not earnings).
        if (delta > 0 && !reason.StartsWith("Gift"))
            Account.Count("scrap", (int)Math.Round(delta));
        Local = balance; Known = true;
        if (delta > 0.0001 && reason != "") RpgRuntime.Instance?.PopupScrap(delta, reason);
        else if (delta < -0.0001 && reason != "") RpgRuntime.Instance?.Notify(RpgRuntime.PopupKind.Other, $"-{Format(-delta)} {Short} – {reason}", Color, "");
    }

    /// <summary>The local player's balance, whichever role we're in.</summary>
    public static double Mine => Game.IsMaster() && !RunStore.IsTempKey(RunInfo.Key) ? HostBalance(LocalId()) : Local;

    public static void ForgetLocal() { Local = 0; Known = false; }

}

/// <summary>Host: every write to the shop money stat, so the team's earnings are credited as Scrap the moment they land.</summary>
[HarmonyPatch]
internal static class TeamMoneyPatch
{
    static MethodBase TargetMethod()
    {
        MethodInfo m = AccessTools.Method(typeof(SemiFunc), "StatSetRunCurrency");
        if (m == null || m.GetParameters().Length != 1 || m.GetParameters()[0].ParameterType != typeof(int)) return null;
        return m;
    }

    [HarmonyPrepare]
    static bool Prepare() => TargetMethod() != null;

    /// <summary>The money stat before the write (host only; -1 elsewhere).</summary>
    [HarmonyPrefix]
    static void Prefix(out int __state) => __state = Game.IsMaster() ? Shop.GetCurrency() : -1;

    [HarmonyPostfix]
    static void Postfix(int __0, int __state)
    {
        try { Scrap.HostMoneyChanged(__state, __0); }
        catch (Exception e) { Game.WarnOnce("Scrap payout skipped: " + e.Message); }
    }
}
