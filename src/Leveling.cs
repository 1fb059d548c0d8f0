using System;

namespace RepoRPG
{
    // Player progression math, kept pure so it is easy to tune and easy to explain to
    // modders who want to change the XP curve or the point rate.
    internal static class Leveling
    {
        // Per-contract XP grows 4% each level.
        public const float ContractXpGrowth = 0.04f;

        public static int MaxLevel => Plugin.Cfg.MaxLevel.Value;

        public static int XpToNext(int level) => Math.Max(1,
            (int)Math.Round(Plugin.Cfg.XpCurveBase.Value
                          + Plugin.Cfg.XpCurvePerLevel.Value * level
                          + Math.Max(0f, Plugin.Cfg.XpCurveSquare.Value) * level * level));

        public static int EarnedPoints(int level)
        {
            int pts = (level - 1) * Math.Max(0, Plugin.Cfg.PointsPerLevel.Value);
            int bonusEvery = Plugin.Cfg.BonusPointEvery.Value;
            if (bonusEvery > 0) pts += level / bonusEvery;
            return pts;
        }

        public static int AvailablePoints(ClassProgress p) =>
            EarnedPoints(p.level) + Math.Max(0, p.bonusPoints) - p.SpentPoints();

        // Attribute points, the class-independent currency. They advance with the run's
        // character level rather than with any class, so the budget is the same on every
        // class and a second class does not buy a second one.
        public static int EarnedAttributePoints(ClassProgress p, RunSave run)
        {
            int level = 1;
            foreach (ClassProgress c in run.classes) level = Math.Max(level, c.level);
            return (level - 1) * Math.Max(0, Plugin.Cfg.AttributePointsPerLevel.Value)
                 + run.bonusAttributePoints;
        }

        public static int AvailableAttributePoints(ClassProgress p, RunSave run) =>
            EarnedAttributePoints(p, run) - run.SpentAttributePoints();

        // Settings can change after points were spent. Keep the loadout valid by clearing
        // that class respec instead of leaving unresolved ranks.
        public static bool FixOverspend(ClassProgress p)
        {
            if (AvailablePoints(p) >= 0) return false;
            p.ranks.Clear();
            return true;
        }

        public static int AddXp(ClassProgress p, int amount)
        {
            int gained = 0;
            if (amount <= 0 || p.level >= MaxLevel) return 0;
            p.xp += amount;
            while (p.level < MaxLevel && p.xp >= XpToNext(p.level))
            {
                p.xp -= XpToNext(p.level);
                p.level++;
                gained++;
            }
            if (p.level >= MaxLevel) p.xp = 0;
            return gained;
        }
    }
}
