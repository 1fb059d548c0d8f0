/*
 * Maps Stat values to and from text: Count sizes per-stat arrays, Parse turns a name into an
 * index, and Describe renders a signed value as a readable bonus line.
 */
using System;
using System.Globalization;

namespace RepoRPG;

internal static class StatInfo
{
    /// <summary>
    /// Number of declared Stat members, counted through Enum.GetValues; StatSheet allocates its
    /// arrays with this length and indexes them by the enum's integer value.
    /// </summary>
    public static readonly int Count = Enum.GetValues(typeof(Stat)).Length;

    /// <summary>
    /// Case-insensitive name lookup that returns -1 on failure. Enum.TryParse also accepts numeric
    /// text, so IsDefined is what rejects a string such as "999" that parses but names no member.
    /// </summary>
    public static int Parse(string name)
    {
        return !Enum.TryParse(name, ignoreCase: true, out Stat result) || !Enum.IsDefined(typeof(Stat), result) ? -1 : (int)result;
    }

    public static string Describe(Stat s, float v)
    {
        // Zero counts as non-negative and gets "+"; negative values take their minus sign from the
        // number formatting instead.
        var sign = v >= 0f ? "+" : "";
        // Whole numbers print without decimals and others with up to two: 3 gives "3", 2.5 gives
        // "2.5", 1.333 gives "1.33". Math.Abs covers the negative remainder, e.g. -2.5 % 1 is
        // -0.5. Invariant culture keeps the decimal separator a dot.
        string Num(float x) => x.ToString(Math.Abs(x % 1f) > 0.001f ? "0.##" : "0", CultureInfo.InvariantCulture);
        var val = sign + Num(v);
        // Count-style stats add a plural "s" unless the magnitude is exactly 1, so 1 reads "+1
        // extra jump" while 0 and 2 read "+0 extra jumps" and "+2 extra jumps". NoiseReduction
        // flips the displayed sign: 10 reads "-10% noise you make" and -5 reads "+5% noise you
        // make". Any stat without a case falls back to the value followed by the enum name.
        return s switch
        {
            Stat.MaxHealth => val + "% max health",
            Stat.DamageTaken => val + "% damage taken",
            Stat.MoveSpeed => val + "% walk speed",
            Stat.SprintSpeed => val + "% sprint speed",
            Stat.CrouchSpeed => val + "% crouch speed",
            Stat.JumpForce => val + "% jump force",
            Stat.ExtraJumps => val + " extra jump" + (Math.Abs(v) == 1f ? "" : "s"),
            Stat.MaxStamina => val + "% max stamina",
            Stat.StaminaDrain => val + "% sprint stamina drain",
            Stat.StaminaRegen => val + " stamina/s",
            Stat.GrabStrength => val + "% grab strength",
            Stat.GrabRange => val + "% grab range",
            Stat.ThrowStrength => val + "% throw strength",
            Stat.HealthRegen => val + " HP/s regen",
            Stat.DodgeChance => val + "% dodge chance",
            Stat.LowHealthSpeed => val + "% speed below 35% HP",
            Stat.HoldingStaminaDrain => val + "% stamina drain while carrying",
            Stat.DeathSaves => val + " death save per level",
            Stat.AllyRegen => val + " HP to nearby allies every 3s",
            Stat.AuraRadius => val + "m aura radius",
            Stat.ReviveHeal => val + " HP to allies revived near you",
            Stat.HealOnKill => val + " HP when an enemy dies near you",
            Stat.EnemySense => val + "m enemy sense range",
            Stat.CooldownReduction => val + "% ability cooldown reduction",
            Stat.ActiveDuration => val + "% ability duration",
            Stat.ActivePower => val + "% ability power",
            Stat.ActiveArea => val + "% ability radius",
            Stat.XpGain => val + "% all XP",
            Stat.KillXp => val + "% kill XP",
            Stat.ExtractXp => val + "% extraction XP",
            Stat.ReviveXp => val + "% revive XP",
            Stat.LevelXp => val + "% level-complete XP",
            Stat.WeaponDamage => val + "% weapon damage",
            Stat.BleedOnHit => val + "% bleed chance on hit",
            Stat.StunOnHit => val + "% stun chance on hit",
            Stat.Lifesteal => val + " HP per weapon hit",
            Stat.GearLuck => val + " gear luck",
            Stat.AbilityCharges => val + " ability charge" + (Math.Abs(v) == 1f ? "" : "s"),
            Stat.KillCooldownRefund => val + "s ability cooldown per nearby kill",
            Stat.GearFind => val + "% gear find on extraction",
            Stat.EliteExtraDrop => val + "% extra elite gear drop",
            Stat.ExtractionHeal => val + " HP when an extraction completes",
            Stat.ShopDiscount => val + "% mod shop discount",
            Stat.HeldItemProtection => val + "% less damage to items you hold",
            Stat.AppraiseValue => val + "% value to valuables you appraise",
            Stat.AppraiseRadius => val + "m appraisal radius",
            Stat.GuardAura => val + "% less damage for allies near you",
            Stat.GuardRadius => val + "m Shield Wall radius",
            Stat.StabilizeAura => val + "% less damage for low-HP allies in your aura",
            Stat.MomentumPower => val + "% sprint speed per Momentum stack",
            Stat.MomentumMax => val + " max Momentum stack" + (Math.Abs(v) == 1f ? "" : "s"),
            Stat.MomentumGrace => val + "s Momentum hold after you stop",
            Stat.FrenzyPower => val + "% throw & weapon damage per Frenzy stack",
            Stat.FrenzyMax => val + " max Frenzy stack" + (Math.Abs(v) == 1f ? "" : "s"),
            Stat.LinkStamina => val + " stamina/s for allies near you",
            Stat.LinkRadius => val + "m Power Link radius",
            Stat.ShadowstepSpeed => val + "% speed for 3s after a dodge",
            Stat.DodgeRefund => val + "s ability cooldown per dodge",
            Stat.ScarTissue => val + "% Scar Tissue per hit taken",
            Stat.ScarTissueMax => val + "% max Scar Tissue",
            Stat.MarkDamage => val + "% damage to Marked enemies",
            Stat.MarkDuration => val + "s Mark duration",
            Stat.NoiseReduction => (v > 0 ? "-" : v < 0 ? "+" : "") + Num(v).TrimStart('-') + "% noise you make",
            Stat.ScrapBonus => val + "% bonus currency share",
            Stat.AppraiseRareBonus => val + "% more for Rare+ valuables you appraise",
            _ => $"{val} {s}",
        };
    }
}
