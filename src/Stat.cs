namespace RepoRPG
{
    /// <summary>The base stats, in the order StatInfo.Describe lists them; the values are array indices in
    /// StatSheet and on the wire (SettingsSync reads 42 as ShopDiscount), so new stats go at the end.</summary>
    public enum Stat
    {
        MaxHealth, DamageTaken, MoveSpeed, SprintSpeed, CrouchSpeed, JumpForce, ExtraJumps, MaxStamina,
        StaminaDrain, StaminaRegen, GrabStrength, GrabRange, ThrowStrength, HealthRegen, DodgeChance,
        LowHealthSpeed, HoldingStaminaDrain, DeathSaves, AllyRegen, AuraRadius, ReviveHeal, HealOnKill, EnemySense,
        CooldownReduction, ActiveDuration, ActivePower, ActiveArea, XpGain, KillXp, ExtractXp, ReviveXp, LevelXp,
        WeaponDamage, BleedOnHit, StunOnHit, Lifesteal, GearLuck, AbilityCharges, KillCooldownRefund, GearFind,
        EliteExtraDrop, ExtractionHeal, ShopDiscount, HeldItemProtection, AppraiseValue, AppraiseRadius, GuardAura,
        GuardRadius, StabilizeAura, MomentumPower, MomentumMax, MomentumGrace, FrenzyPower, FrenzyMax, LinkStamina,
        LinkRadius, ShadowstepSpeed, DodgeRefund, ScarTissue, ScarTissueMax, MarkDamage, MarkDuration,
        NoiseReduction, ScrapBonus, AppraiseRareBonus,
    }
}
