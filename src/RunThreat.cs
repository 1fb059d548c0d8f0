using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

/// <summary>Self-escalating difficulty: the longer the team has been running, the tougher the next level gets.</summary>
internal static class RunThreat
{
    private static ModConfig C => Plugin.Cfg;

    /// <summary>Levels already cleared (0 for the first level of the run).</summary>
    public static int LevelsCleared => Mathf.Max(0, RunInfo.LevelIndex);

    /// <summary>The threat rating for a given number of cleared levels: 0 early on, then it closes in on <c>ThreatCap</c> without ever quite reaching it.</summary>
    public static float RatingAt(int cleared)
    {
        if (!C.ThreatEnabled.Value) return 0f;
        float cap = Mathf.Clamp(C.ThreatCap.Value, 0f, 20f);
        if (cap <= 0f) return 0f;
        float eff = Mathf.Max(0, cleared - Mathf.Clamp(C.ThreatGraceLevels.Value, 0, 20));
        float k = Mathf.Clamp(C.ThreatSpeed.Value, 0.1f, 5f);
        return Mathf.Min(30f, cap * (1f - Mathf.Exp(-k * eff / cap)) + RunShape.ChapterThreatAt(cleared) + Season.EndlessThreatCap(cleared));
    }

    /// <summary>The live threat rating: how far the run is along.</summary>
    public static float Rating => RatingAt(LevelsCleared);

    /// <summary>The rating every client agrees on: the host's, set at level start.</summary>
    public static float Fixed => PlayerScaling.Known ? PlayerScaling.Current.Threat : Rating;

    /// <summary>The rating the next level will read, for the summary screen that's still up.</summary>
    public static float Ahead => Rating;

    private static float Mult(float perPoint, float pct, float rating)
        => 1f + perPoint / 100f * rating * Mathf.Clamp(pct, 0f, 200f) / 100f;

    public static float Monsters(float r) => Mult(4f, C.ThreatMonsters.Value, r);
    public static float Health(float r)   => Mult(5f, C.ThreatHealth.Value, r);
    public static float Damage(float r)   => Mult(3f, C.ThreatDamage.Value, r);
    public static float Elites(float r)   => Mult(6f, C.ThreatElites.Value, r);
    public static float Loot(float r)     => Mult(3f, C.ThreatLoot.Value, r);

    /// <summary>Bosses carry extra modifiers once the run is deep enough: +1 past threat 5, +2 past 8.</summary>
    public static int ExtraBossModifiers(float r)
        => C.ThreatBosses.Value ? (r >= 8f ? 2 : r >= 5f ? 1 : 0) : 0;

    /// <summary>Rating 7+ with boss threat on: 1, else 0.</summary>
    public static int BossEveryCut(float r)
        => C.ThreatBosses.Value && r >= 7f ? 1 : 0;
    public static float RewardMult(float r) => Mult(4f, C.ThreatRewards.Value, r);
    /// <summary>The haul-price threat factor: the reward multiplier over the loot multiplier (the levels already carry more loot), never below 1.</summary>
    public static float HaulRewardMult(float r) => Mathf.Max(1f, RewardMult(r) / Mathf.Max(1f, Loot(r)));
    public static float LuckBonus(float r) => r * Mathf.Clamp(C.ThreatRewards.Value, 0f, 200f) / 100f;

    public static string Describe(float r)
        => $"Threat {r:0.0}: monsters x{Monsters(r):0.##}, health x{Health(r):0.##}"
           + (C.ThreatDamage.Value > 0 ? $", damage x{Damage(r):0.##}" : "")
           + $", elites x{Elites(r):0.##}, loot and goal x{Loot(r):0.##}, rewards x{RewardMult(r):0.##}";

    private static int _seenLevel = -1;

    private static float _seenRating;

    /// <summary>Clients: once a level starts, call out that the run got harder.</summary>
    public static void Tick()
    {
        int cleared = LevelsCleared;
        if (cleared == _seenLevel) return;
        float rating = Rating;
        bool notify = _seenLevel >= 0 && cleared == _seenLevel + 1 && rating > _seenRating + 0.05f;
        _seenLevel = cleared;
        _seenRating = rating;
        if (notify) RpgRuntime.Instance?.Notify(RpgRuntime.PopupKind.Other,
            $"Threat rating up: {rating:0.0} after {cleared} level{(cleared == 1 ? "" : "s")} cleared - tougher monsters, better rewards",
            new Color(1f, 0.55f, 0.3f), "threat");
    }

    /// <summary>Lobby/summary banner text; empty when the dial is off or there's nothing to report yet.</summary>
    private static string _banner = "";
    private static int _bannerLv = -1;
    private static float _bannerKey = -1f;

    public static string BannerText()
    {
        if (!C.ThreatEnabled.Value) return "";
        int cleared = LevelsCleared;
        if (cleared <= 0) return "";
        float r = Rating;
        float cap = Mathf.Clamp(C.ThreatCap.Value, 0f, 20f);
        float key = r * 1000f + cap;
        if (cleared != _bannerLv || Mathf.Abs(key - _bannerKey) > 0.001f)
        {
            _bannerLv = cleared; _bannerKey = key;
            _banner = $"Levels cleared: {cleared}  ·  Threat rating: {r:0.0} / {cap:0}";
        }
        return _banner;
    }
}
