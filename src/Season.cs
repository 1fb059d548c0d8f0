using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>A chapter's preset: the town milestone banner and the summary line use its name and flavor.</summary>
[Serializable]
public class SeasonChapterDef
{
    public string name = "";
    public string flavor = "";
}

/// <summary>The final level's presence: a health multiplier, extra boss modifiers, a second phase, and an elite escort.</summary>
[Serializable]
public class SeasonFinaleDef
{
    public int extraModifiers = 1;       // on top of normal boss scaling
    public float healthMult = 1.5f;      // on top of everything else
    public float secondPhaseAt = 0.5f;   // health fraction that triggers the enrage
    public int escortModifiers = 2;      // how many modifiers the escort that answers the call gets
}

/// <summary>season.json: the run's shape, and what ending or continuing asks of a newly won save.</summary>
[Serializable]
public class SeasonFile
{
    public int version = 1;
    public SeasonChapterDef[] chapters = Array.Empty<SeasonChapterDef>();
    public SeasonChapterDef endless = new SeasonChapterDef { name = "Endless" };
    public SeasonFinaleDef finale = new SeasonFinaleDef();
    public int victoryScrap = 150;
    public float endlessThreatPerChapter = 1f;  // each chapter past the last: extra threat rating
    public int endlessBossModsPerChapter = 1;   // and another boss modifier
}

/// <summary>
/// SEASONS: the run as a saga with a shape - LevelsPerChapter×Chapters levels, and the last level is the finale. Endless past the last chapter keeps counting the same way: each chapter past it adds threat and another boss modifier.
/// </summary>
internal static class Season
{
    public const int VoteId = 9000;
    public const string OptEnd = "season:end";
    public const string OptEndless = "season:endless";
    public const string OptAscend = "season:ascend";

    private static ModConfig C => Plugin.Cfg;

    public static SeasonFile Data = new SeasonFile();

    public static void Load()
    {
        try { Data = Json.Deserialize<SeasonFile>(ClassDatabase.ReadWithOverride("season", ClassDatabase.ReadEmbedded("season"))) ?? new SeasonFile(); }
        catch (Exception e) { Plugin.Log.LogError("season data parse error: " + e.Message); Data = new SeasonFile(); }
        Data.chapters ??= Array.Empty<SeasonChapterDef>();
        Data.endless ??= new SeasonChapterDef { name = "Endless" };
        Data.finale ??= new SeasonFinaleDef();
    }

    // ---- shape ----------------------------------------------------------

    public static bool On => C.SeasonOn.Value && C.MilestonesOn.Value; // a milestone-free run has no boundaries for the shape to hang off

    /// <summary>Levels per chapter - set by SeasonLength (Custom uses MilestoneEvery).</summary>
    public static int LevelsPerChapter => C.SeasonLength.Value switch
    {
        RunLength.Short => 5, RunLength.Standard => 5, RunLength.Marathon => 7,
        _ => Mathf.Clamp(C.MilestoneEvery.Value, 2, 20),
    };

    /// <summary>CHAPTERS - set by SeasonLength (Custom uses SeasonChapters). With LevelsPerChapter: 5×5=25 Short, 10×5=50 Standard, 10×7=70 Marathon, MilestoneEvery×SeasonChapters Custom.</summary>
    public static int Chapters => C.SeasonLength.Value switch
    {
        RunLength.Short => 5, RunLength.Standard => 10, RunLength.Marathon => 10,  // 5×5=25, 10×5=50, 10×7=70
        _ => Mathf.Clamp(C.SeasonChapters.Value, 3, 20),
    };

    /// <summary>Total main-campaign levels (chapters × levels-per-chapter).</summary>
    public static int Levels => Chapters * LevelsPerChapter;

    public static bool Won => RunShape.Cur.SeasonWon;     // main run complete
    public static bool Endless => RunShape.Cur.Endless;   // past the win, playing on

    public static bool IsFinaleLevel(int levelIndex) => On && !Won && levelIndex == Levels - 1;

    /// <summary>How many chapters past the last the run has played: 0 in the main run, then 1, 2, ... once the run is won.</summary>
    public static int ChaptersPast(int levelIndex)
        => On && Won ? Mathf.Max(0, RunShape.ChapterAt(levelIndex) - Chapters) : 0;

    public static string ChapterName(int chapter)
    {
        if (On && chapter > Chapters) return Data.endless.name != "" ? Data.endless.name : "Endless";
        var a = Data.chapters;
        return a.Length == 0 ? "" : a[Mathf.Clamp(chapter - 1, 0, a.Length - 1)].name;
    }

    public static string ChapterFlavor(int chapter)
    {
        if (On && chapter > Chapters) return Data.endless.flavor;
        var a = Data.chapters;
        return a.Length == 0 ? "" : a[Mathf.Clamp(chapter - 1, 0, a.Length - 1)].flavor;
    }

    /// <summary>"Chapter 6/25" in the main run, "Endless 12" past it.</summary>
    public static string ChapterLabel(int chapter)
    {
        if (!On) return "";
        return chapter > Chapters ? $"Endless {chapter - Chapters}" : $"Chapter {chapter}/{Chapters}";
    }

    /// <summary>How much the unlock thresholds stretch with the run's length: 1 for a 25-level run or shorter, then in proportion to the level count.</summary>
    public static float UnlockStretch
    {
        get { if (!On) return 1f; return Mathf.Max(1f, Levels / 25f); }
    }

    // ---- endless scaling, the clocks, the finale -------------------------

    /// <summary>How much threat the chapters past the last add on top of the rating.</summary>
    public static float EndlessThreatCap(int levelIndex) => ChaptersPast(levelIndex) * Mathf.Clamp(Data.endlessThreatPerChapter, 0f, 5f);

    /// <summary>How much boss pressure the chapters past the last add: the per-chapter boss modifiers (at most 3 each).</summary>
    public static int EndlessBossMods(int levelIndex) => ChaptersPast(levelIndex) * Mathf.Clamp(Data.endlessBossModsPerChapter, 0, 3);

    /// <summary>The finale's health multiplier, from season.json (1-5).</summary>
    public static float FinaleHealth => Mathf.Clamp(Data.finale.healthMult, 1f, 5f);

    public static int FinaleMods => Mathf.Clamp(Data.finale.extraModifiers, 0, 3);

    public static void NewLevel() { _phaseLevel = -1; }

    private static int _phaseLevel = -1;

    /// <summary>Host, every frame in-level: the finale's second phase. When the tier-3 boss drops to the configured health fraction, enrage it, make the nearest non-elite enemy a tier-2 escort with seed-picked modifiers, and draw enemies to the boss. Once per level.</summary>
    public static void HostTick()
    {
        if (!Game.IsMaster() || !IsFinaleLevel(RunInfo.LevelIndex) || _phaseLevel == RunInfo.LevelIndex) return;
        // The level's living tier-3 boss.
        EnemyHealth boss = null;
        foreach (var eh in Game.LivingEnemies())
            if (Elites.TryGet(eh, out var ei) && ei.Tier >= 3) { boss = eh; break; }
        if (boss == null) return;
        int hp = Game.Get<int>(boss, "health", 0), cur = Game.Get<int>(boss, "healthCurrent", 0);
        if (hp <= 0 || cur > hp * Mathf.Clamp(Data.finale.secondPhaseAt, 0.1f, 0.9f)) return;
        _phaseLevel = RunInfo.LevelIndex;
        try
        {
            int view = Elites.ViewId(boss);
            if (Elites.TryGet(view, out var ev) && (ev.Mods & EliteMod.Enraged) == 0)
            { Elites.Set(view, ev.Mods | EliteMod.Enraged, ev.Tier); Net.BroadcastElite(view, ev.Mods | EliteMod.Enraged, ev.Tier); }
            // Escort target: the nearest live non-retired non-elite enemy;
            // none left = boss-only.
            EnemyHealth target = null;
            float best = float.MaxValue;
            foreach (var eh in Game.LivingEnemies())
            {
                if (eh == boss || Elites.TryGet(eh, out _) || BossGraveyard.IsRetired(eh)) continue;
                float d = (eh.transform.position - boss.transform.position).sqrMagnitude;
                if (d < best) { best = d; target = eh; }
            }
            string escort = "";
            if (target != null)
            {
                var rng = new System.Random(RunInfo.Seed ^ RunInfo.LevelIndex * 7919);
                EliteMod mods = EliteMod.None;
                var pool = new List<EliteMod>(Elites.ModList);
                for (int i = 0; i < Mathf.Clamp(Data.finale.escortModifiers, 1, 3) && pool.Count > 0; i++)
                {
                    int pick = rng.Next(pool.Count);
                    mods |= pool[pick];
                    pool.RemoveAt(pick);
                }
                int escortView = Elites.ViewId(target);
                Elites.Set(escortView, mods, 2);
                Net.BroadcastElite(escortView, mods, 2);
                HostDirector.Instance?.TrackElite(target, escortView);
                ClassHost.Investigate(boss.transform.position, 40f);
                escort = ClassHost.EnemyName(target);
            }
            Plugin.Log.LogInfo($"[season] finale second phase: {Bosses.NameFor(view)} enraged{(escort != "" ? $", {escort} joins as an elite escort" : "")}.");
            RunShape.HostNote($"finale2|FINALE - SECOND PHASE: {Bosses.NameFor(view)} is enraged{(escort != "" ? $" and calls {escort} to its side!" : "!")}");
        }
        catch (Exception e) { Plugin.Log.LogWarning("[season] finale second phase failed: " + e.GetBaseException().Message); }
    }

    // ---- the win vote ----------------------------------------------------

    public static bool IsSeasonVote(int voteFor) => voteFor == VoteId;

    public static string OptionName(string id)
        => id == OptEnd ? "End the run" : id == OptEndless ? "Keep going (Endless)" : id == OptAscend ? $"Ascend (Ascension {Ascension.Level + 1})" : id;

    public static string OptionText(string id) => id switch
    {
        OptEnd => "<b>End the run.</b> It's complete: the win is on everyone's record, and everyone goes back to the main menu. (The save stays; loading it again carries on as Endless.)",
        OptAscend => $"<b>Ascend.</b> The run is complete as a win, and the next run starts at Ascension {Ascension.Level + 1}: one more modifier on top of the ones you have, and better rewards. Everyone goes back to the main menu; start the next run from there.",
        _ => "<b>Keep going: Endless.</b> Chapters keep coming. Each one past the last raises the threat cap and gives bosses another modifier. How deep can the team go?",
    };
}
