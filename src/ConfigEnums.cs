namespace RepoRPG
{
    // The choices of ModConfig's enum settings. The .cfg file stores the member names, so they stay as the
    // descriptions name them; the order is what the menus' cycling and the < / >= comparisons rely on.

    /// <summary>Old text size preset (TextSizePreset), carried over into UiTextScale.</summary>
    public enum TextSize { Small, Medium, Large }

    /// <summary>Off / Minimal (glow) / Standard (glow, "+X HP", pop-ups for teammate, big and revive heals) /
    /// Detailed (also a pop-up per source). Compared with &lt; and &gt;=: Numbers and Popups are where the number
    /// and the pop-ups start (Standard), Full is the most there is (Detailed).</summary>
    public enum HealFeedbackLevel { Off, Minimal, Standard, Detailed, Numbers = Standard, Popups = Standard, Full = Detailed }

    public enum ScrapSplitMode { Equal, ByContribution }

    /// <summary>Team panel order: by class level (highest first) or by join order.</summary>
    public enum TeamSort { Level, JoinOrder }

    public enum ElementVfx { Full, Reduced, Off }

    public enum AscensionSource { Host, Anyone }

    public enum ResearchLobbyRule { Host, Anyone }

    public enum KilledBossRespawn { StayDead = 0, AsNormalMonster }

    public enum TeamVote { Majority, Unanimous, Host }

    /// <summary>Where a late joiner appears: by the truck, or next to the host.</summary>
    public enum JoinSpawn { Truck, Host }

    /// <summary>Old late-join catch-up (LateJoin/CatchUpXp), converted once into CatchUpShare.</summary>
    public enum CatchUp { Off, Half, ThreeQuarters }

    /// <summary>With the Mutators mod: Stack (also Ignore: mutators aren't looked at) scales as usual.</summary>
    public enum MutatorMode { Stack, SkipThreat, SkipDanger, Ignore = Stack }

    public enum MismatchMode { PauseMod, Kick }

    /// <summary>Payout tier, in rising order (the code compares with &gt;=).</summary>
    public enum DifficultyTier { Relaxed, Standard, Hard, Brutal, Nightmare }

    /// <summary>Same order as DifficultyPresets.Names: the value indexes its table columns.</summary>
    public enum DifficultyPreset { Relaxed, Easy, Normal, Hard, Brutal }

    public enum RunLength { Short, Standard, Marathon, Custom }

    public enum StreakFail { Reset, Halve }

    public enum NoticeListPosition { AboveHud, LeftMiddle, BottomCentre }

    public enum ClassTabStartView { Talents, TalentsWhenPoints, Overview }

    public enum RunLineShow { Always, TruckAndShop, Never }

    /// <summary>Where a HUD element shows (HudVis.On).</summary>
    public enum HudShow { Always, TruckAndShop, LevelsOnly, Never }

    /// <summary>HUD preset buttons (HudVis): Custom is "matches none".</summary>
    public enum HudPreset { Full, Minimal, Clean, Custom }

    /// <summary>Performance presets (PerfVis): Auto picks one after the first minute in a level; Custom is "matches none".</summary>
    public enum PerfPreset { Auto, Low, Medium, High, Custom }
}
