using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

// ---------------------------------------------------------------------------
// Boss name data: first names and epithets.
// ---------------------------------------------------------------------------
[Serializable]
public class BossFile
{
    public int version = 1;
    public string[] first = Array.Empty<string>();
    public string[] epithet = Array.Empty<string>();
}

// ---------------------------------------------------------------------------
// Boss levels: the strongest monster is promoted to a boss with a name and
// random extra modifiers. Killing it pays Scrap and Research.
// ---------------------------------------------------------------------------
internal static class Bosses
{
    static BossFile _names = new BossFile();

    public static void Load()
    {
        string embedded = ClassDatabase.ReadEmbedded("bosses");
        try { _names = Json.Deserialize<BossFile>(ClassDatabase.ReadWithOverride("bosses", embedded)) ?? new BossFile(); }
        catch (Exception ex) { Plugin.Log.LogError("bosses data parse error: " + ex.Message); }
        if (_names.first == null || _names.first.Length == 0 ||
            _names.epithet == null || _names.epithet.Length == 0)
        {
            try { _names = Json.Deserialize<BossFile>(embedded) ?? new BossFile(); }
            catch { _names = new BossFile(); }
        }
    }

    // Every Nth level from the first boss level on, plus every milestone level.
    public static bool IsBossLevel(int levelIndex)
    {
        var cfg = Plugin.Cfg;
        if (!cfg.Bosses.Value || !cfg.EliteEnemies.Value) return false;
        // Milestone levels always have a boss.
        if (RunShape.IsMilestoneLevel(levelIndex)) return true;
        int depth = levelIndex + 1;                       // 1-based
        int start = Mathf.Max(1, cfg.FirstBossLevel.Value);
        int every = Mathf.Max(1, Difficulty.BossEvery(Mathf.Max(1, cfg.BossEvery.Value)) -
                                 RunThreat.BossEveryCut(levelIndex == RunInfo.LevelIndex && Game.InLevel()
                                     ? RunThreat.Fixed : RunThreat.RatingAt(levelIndex)));
        return depth >= start && (depth - start) % every == 0;
    }

    // ---------------------------------------------------------------------------
    // Names
    // ---------------------------------------------------------------------------
    public static int BossId { get; private set; }

    // Some levels have two bosses.
    public static bool Twin => RunDepth.TwinBosses(RunInfo.LevelIndex);

    public static string NameFor(int viewId)
    {
        if (Season.IsFinaleLevel(RunInfo.LevelIndex) && !Season.Won && (BossId == 0 || BossId == viewId))
            return "The Liquidator";
        var first = _names.first;
        var eps = _names.epithet;
        if (first == null || first.Length == 0 || eps == null || eps.Length == 0) return "The Boss";
        var rng = RunInfo.RngFor(viewId * 7349 + RunInfo.LevelIndex * 613 + 17);
        return first[rng.Next(first.Length)] + " the " + eps[rng.Next(eps.Length)];
    }

    // ---------------------------------------------------------------------------
    // Health scale by player count, from the config, clamped to 1-10.
    // ---------------------------------------------------------------------------
    public static float HealthScale(int players)
    {
        var cfg = Plugin.Cfg;
        return Mathf.Clamp(players <= 1 ? cfg.BossHealth1.Value
                         : players <= 3 ? cfg.BossHealth3.Value
                         : players <= 6 ? cfg.BossHealth6.Value
                         : players <= 10 ? cfg.BossHealth10.Value
                         : players <= 15 ? cfg.BossHealth15.Value
                         : cfg.BossHealth20.Value, 1f, 10f);
    }

    public static float SpawnedAt { get; private set; } = -1f;
    public static float KilledAt { get; private set; } = -1f;
    public static void NewLevel()
    {
        BossGraveyard.NewLevel();
        BossId = 0;
        SpawnedAt = -1f;
        KilledAt = -1f;
        _liveAt = -1f;
        _picked = false;
        Season.NewLevel();
    }

    static bool _picked;
    static float _liveAt = -1f;

    public static void HostTick(System.Random rng)
    {
        Season.HostTick();
        if (_picked || !Game.IsMaster() || !IsBossLevel(RunInfo.LevelIndex)) return;
        // Wait until the regular monsters have spawned.
        if (_liveAt < 0f) { _liveAt = Time.time; return; }
        if (Time.time - _liveAt < 20f) return;
        // Pick the two strongest monsters that aren't elites or already killed.
        EnemyHealth best = null, second = null;
        int bestTier = -1, secondTier = -1;
        foreach (var eh in Game.LivingEnemies())
        {
            if (eh == null || Elites.TryGet(eh, out _) || BossGraveyard.IsRetired(eh)) continue;
            int tier = Game.EnemyTier(eh);
            if (tier > bestTier) { second = best; secondTier = bestTier; bestTier = tier; best = eh; }
            else if (tier > secondTier) { secondTier = tier; second = eh; }
        }
        _picked = true;
        if (best == null) { Plugin.Log.LogInfo("[boss] no eligible monster this level."); return; }
        Promote(rng, best);
        // Twin levels get a second boss.
        if (Twin && second != null) Promote(rng, second);
    }

    static void Promote(System.Random rng, EnemyHealth best)
    {
        int count = Mathf.Clamp(Difficulty.BossMods(Plugin.Cfg.BossModifiers.Value), 1, 5)
            + (PlayerScaling.BossExtraModifier ? 1 : 0) + RunThreat.ExtraBossModifiers(RunThreat.Fixed)
            // Milestone levels add their own modifiers.
            + (RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? Mathf.Clamp(Plugin.Cfg.MilestoneBossMods.Value, 0, 4) : 0)
            // The finale level adds the finale's modifiers.
            + (Season.IsFinaleLevel(RunInfo.LevelIndex) ? Season.FinaleMods : 0)
            + Season.EndlessBossMods(RunInfo.LevelIndex)
            + Heat.BossMods + Ascension.BossExtraMods;
        // At most 7 modifiers on the finale (or after the season is won), 5 on milestone levels, 6 otherwise.
        EliteMod mods = RollMods(rng, Mathf.Clamp(count, 1,
            (Season.IsFinaleLevel(RunInfo.LevelIndex) || Season.Won) ? 7 : RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? 5 : 6));
        // The finale boss always gets the same modifiers.
        if (Season.IsFinaleLevel(RunInfo.LevelIndex) && !Season.Won)
            mods = Ascension.FinaleMods | (Ascension.BossExtraMods > 0 ? RollMods(rng, 1) : EliteMod.None);
        int viewId = Elites.ViewId(best);
        if (BossId == 0) BossId = viewId; // the first one, for everything that scales off "THE boss".
        SpawnedAt = Time.time;
        Elites.Set(viewId, mods, 3);
        Net.BroadcastElite(viewId, mods, 3);
        HostDirector.Instance?.TrackElite(best, viewId);
        Plugin.Log.LogInfo($"[boss] {(RunShape.IsMilestoneLevel(RunInfo.LevelIndex) ? "milestone boss " : "")}{NameFor(viewId)} ({Elites.Describe(mods)}) on {best.name}.");
    }

    // Draws count distinct modifiers from the boss pool; Armored and Stalwart exclude each other.
    static EliteMod RollMods(System.Random rng, int count)
    {
        var pool = RunDepth.BossPool();
        EliteMod acc = EliteMod.None;
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            int k = rng.Next(pool.Count);
            var m = pool[k];
            pool.RemoveAt(k);
            acc |= m;
            if (m == EliteMod.Armored) pool.Remove(EliteMod.Stalwart);
            if (m == EliteMod.Stalwart) pool.Remove(EliteMod.Armored);
        }
        return acc;
    }

    // ---------------------------------------------------------------------------
    // Kill rewards
    // ---------------------------------------------------------------------------
    /// <summary>Debug page: the host makes the nearest living monster that is no elite a boss, with the usual modifiers.</summary>
    public static string DebugPromoteNearest(Vector3 at)
    {
        if (!Game.IsMaster()) return "Only the host can promote a boss";
        EnemyHealth best = null;
        float bestD = float.MaxValue;
        foreach (var eh in Game.LivingEnemies())
        {
            if (eh == null || Elites.TryGet(eh, out _) || BossGraveyard.IsRetired(eh)) continue;
            float d = (eh.transform.position - at).sqrMagnitude;
            if (d < bestD) { bestD = d; best = eh; }
        }
        if (best == null) return "No monster to promote";
        Promote(new System.Random(), best);
        return NameFor(Elites.ViewId(best)) + " is now a boss";
    }

    public static bool IsBoss(EnemyHealth eh)
        => eh != null && Elites.TryGet(eh, out var info) && info.Tier >= 3;

    public static void HostOnKilled(EnemyHealth eh)
    {
        if (!Game.IsMaster() || !Elites.TryGet(eh, out var info) || info.Tier < 3) return;
        // Only the first death call of this boss pays the rewards.
        if (!BossGraveyard.FirstReward(Elites.ViewId(eh)))
        {
            Plugin.Log.LogInfo($"[boss] {NameFor(Elites.ViewId(eh))}: a second death call - its rewards were already paid.");
            return;
        }
        KilledAt = Time.time;
        // Every player gets Scrap; the Bounty Board doubles it.
        bool haveBoard = RunShape.Has("bounty_board");
        foreach (var pa in Game.Players())
            if (pa != null) Scrap.HostGrant(pa, 30 + (haveBoard ? 30 : 0), haveBoard ? "Boss kill (Bounty Board)" : "Boss kill");
        RunShape.HostBossKilled(RunShape.IsMilestoneLevel(RunInfo.LevelIndex), NameFor(Elites.ViewId(eh)));
        TeamContracts.HostOnBossKilled();
        PatchGuard.Run("cursed drops", () => Cursed.HostRollDrops(eh));
        bool milestone = RunShape.IsMilestoneLevel(RunInfo.LevelIndex);
        Research.HostGrantAll(Season.IsFinaleLevel(RunInfo.LevelIndex) ? 150f : milestone ? 80f : 60f, "Boss core");
    }
}

// ---------------------------------------------------------------------------
// Killed bosses (and, if configured, killed elites) don't come back this level:
// either their respawn is blocked, or they come back as a normal monster.
// ---------------------------------------------------------------------------
internal static class BossGraveyard
{
    static readonly HashSet<int> Killed = new HashSet<int>();
    static readonly HashSet<int> Rewarded = new HashSet<int>();
    static readonly Dictionary<int, int> ParentToId = new Dictionary<int, int>();

    static bool DebugOn => Plugin.Cfg.BossDebug.Value;

    public static void NewLevel()
    {
        Killed.Clear();
        Rewarded.Clear();
        ParentToId.Clear();
        _blockLogged = 0;
    }
    static int _blockLogged;

    public static void HostOnDied(EnemyHealth eh)
    {
        if (!Game.IsMaster() || eh == null || !Elites.TryGet(eh, out var info)) return;
        bool isBoss = info.Tier >= 3;
        if (!isBoss && !Plugin.Cfg.ElitesStayDead.Value) return;
        int viewId = Elites.ViewId(eh);
        if (Killed.Add(viewId))
            Plugin.Log.LogInfo($"[boss] {(isBoss ? "boss " + Bosses.NameFor(viewId) : Elites.TierName(info.Tier) + " elite")} killed ({eh.name}, id {viewId}): " +
                (Plugin.Cfg.BossRespawnRule.Value == default(KilledBossRespawn) ? "it stays dead this level." : "it can come back only as a normal monster."));
    }

    public static bool IsRetired(int viewId) => Killed.Contains(viewId);

    public static bool IsRetired(EnemyHealth eh)
        => eh != null && Killed.Contains(Elites.ViewId(eh));

    /// The per-boss first-death gate. True exactly once per boss: the caller that wins it fans the
    /// boss's rewards out, every later death call returns false.
    public static bool FirstReward(int viewId) => Rewarded.Add(viewId);

    // Called before an EnemyParent spawns: false blocks the respawn of a killed boss or elite.
    internal static bool AllowSpawn(EnemyParent parent)
    {
        if (Killed.Count == 0 || parent == null || !Game.IsMaster()) return true;
        int key = parent.GetInstanceID();
        if (!ParentToId.TryGetValue(key, out int viewId))
        {
            var eh = parent.GetComponentInChildren<EnemyHealth>(true);
            viewId = eh != null ? Elites.ViewId(eh) : 0;
            ParentToId[key] = viewId;                 // 0 = a normal monster, never dead
        }
        if (viewId == 0 || !Killed.Contains(viewId)) return true;
        if (Plugin.Cfg.BossRespawnRule.Value == KilledBossRespawn.AsNormalMonster)
        {
            Elites.Remove(viewId);     // it respawns as an ordinary monster
            if (DebugOn) Plugin.Log.LogInfo($"[boss] {parent.name} (id {viewId}) respawns as a normal monster.");
            return true;
        }
        Game.Set<float>(parent, "DespawnedTimer", 100000f);
        if (DebugOn || _blockLogged++ < 3)
            Plugin.Log.LogInfo($"[boss] respawn of killed {parent.name} (id {viewId}) blocked: it stays dead this level.");
        return false;
    }
}

[HarmonyPatch(typeof(EnemyParent), "Spawn")]
internal static class KilledBossSpawnPatch
{
    [HarmonyPrefix]
    static bool Prefix(EnemyParent __instance)
    {
        if (!Guard.On("KilledBossSpawnPatch")) return true;
        try { return BossGraveyard.AllowSpawn(__instance); }
        catch (Exception ex)
        {
            Guard.Fail("KilledBossSpawnPatch", ex);
            return true;
        }
    }
}
