/*
 * Declares and loads every user-tunable setting of the mod from a BepInEx ConfigFile, then brings
 * a file written in an earlier format, or edited by hand, up to the current format. The
 * constructor binds each ConfigEntry field to a section and key, with a default and sometimes an
 * accepted range or list, and lets two helper types bind their own entries on the same file. Once
 * everything is bound, Migrate checks every entry against its accepted values and resets bad ones
 * to their defaults. It then runs the format steps the stored ConfigVersion has not had yet,
 * including DropRetired and SlowerLeveling, and stamps the new format number.
 */
namespace RepoRPG {
  using System.Collections.Generic;
  using UnityEngine;

  using BepInEx.Configuration;
  /// <summary>
  /// Holds one ConfigEntry per setting. The fields are readonly, so only the constructor can assign
  /// them, and other code reads each entry's Value. Several declaration lines declare more than one
  /// field, so the number of lines is not the number of settings. Where a field name and its file
  /// key differ (UiTextSize is stored as Controls/TextSizePreset, ExtractionXp as XP
  /// Sources/ExtractionXpFirst), the key string in the Bind call is what users see and what
  /// Migrate's warnings print. Changing that string leaves a user's stored value behind under the
  /// old key.
  /// </summary>
  internal sealed class ModConfig
  {
      /// <summary>
      /// Bound under Controls with KeyCode.K, KeyCode.F and true as defaults. KeyCode entries carry
      /// no accepted-value list, so Migrate's validity pass never resets them. When two actions end
      /// up on the same key, only the explicit key moves in Migrate's format-4 step change
      /// anything.
      /// </summary>
      public readonly ConfigEntry<KeyCode> MenuKey;
      public readonly ConfigEntry<KeyCode> AbilityKey;
      public readonly ConfigEntry<bool> ShowHud;
      /// <summary>
      /// Free text with no accepted list. The default 'auto' or any font name the user types is
      /// kept as typed, because Migrate has nothing to check it against.
      /// </summary>
      public readonly ConfigEntry<string> UiFont;
      public readonly ConfigEntry<bool> UiSounds;
      /// <summary>
      /// Bound under the key TextSizePreset. The constructor uses it once to carry a non-Medium
      /// choice over into UiTextScale. After that it is set back to Medium, so the carry-over
      /// cannot fire again on a later start.
      /// </summary>
      public readonly ConfigEntry<TextSize> UiTextSize;
      public readonly ConfigEntry<bool> FitTextToBoxes;
      /// <summary>
      /// Range 0.75 to 2, default 1. The constructor's carry-over from UiTextSize only happens
      /// while this still equals 1, so a scale the user already chose is never overwritten.
      /// </summary>
      public readonly ConfigEntry<float> UiTextScale;
      public readonly ConfigEntry<bool> ReducedEffects;
      /// <summary>
      /// Enum entry stored as Notifications/HealingFeedback. Its description marks it as a personal
      /// setting.
      /// </summary>
      public readonly ConfigEntry<HealFeedbackLevel> HealFeedback;
      public readonly ConfigEntry<bool> HealSounds;
      /// <summary>
      /// Integer range 5 to 100, default 25. A hand-edited 3 fails the range check in Migrate and
      /// comes back as 25, with a warning naming Notifications/LargeHealThreshold.
      /// </summary>
      public readonly ConfigEntry<int> LargeHealThreshold;
      public readonly ConfigEntry<bool> PopupsEnabled;
      public readonly ConfigEntry<bool> PopupXp;
      public readonly ConfigEntry<bool> PopupLevel;
      public readonly ConfigEntry<bool> PopupLoot;
      public readonly ConfigEntry<bool> PopupContracts;
      public readonly ConfigEntry<bool> PopupPerks;
      public readonly ConfigEntry<bool> PopupOther;
      /// <summary>
      /// Range 1 to 8 seconds, default 2.5. The next field, MaxStack, is an integer range 1 to 8
      /// with default 5.
      /// </summary>
      public readonly ConfigEntry<float> PopupDuration;
      public readonly ConfigEntry<int> PopupMaxStack;
      /// <summary>
      /// Range 1 to 2. The default 1.35 lets boxed text grow up to 35 percent when FitTextToBoxes
      /// is on.
      /// </summary>
      public readonly ConfigEntry<float> MaxTextGrow;
      /// <summary>
      /// Controller entries are plain strings with no accepted list. Button names and '+'
      /// combinations such as lb+select pass through Migrate unchecked, whatever they contain.
      /// </summary>
      public readonly ConfigEntry<string> PadMenuButton;
      /// <summary>
      /// No range is attached, so any float the file holds is kept. The default is 0.5 seconds, and
      /// 0 is described as instant.
      /// </summary>
      public readonly ConfigEntry<float> PadMenuHoldSeconds;
      public readonly ConfigEntry<string> PadAbilityButton;
      /// <summary>
      /// Stored as Controller/UseXInput with default true.
      /// </summary>
      public readonly ConfigEntry<bool> PadUseXInput;
      /// <summary>
      /// Keyboard menu navigation, all in Controls: MenuConfirm defaults to Return, MenuBack to
      /// Escape, MenuTabLeft to Q, MenuTabRight to E and MenuSecondary to R.
      /// </summary>
      public readonly ConfigEntry<KeyCode> MenuConfirmKey;
      public readonly ConfigEntry<KeyCode> MenuBackKey;
      public readonly ConfigEntry<KeyCode> MenuTabLeftKey;
      public readonly ConfigEntry<KeyCode> MenuTabRightKey;
      public readonly ConfigEntry<KeyCode> MenuSecondaryKey;
      /// <summary>
      /// Controller menu navigation defaults: a, b, lb, rb, x and ls. The main-tab pair (lt/rt) is
      /// separate from the sub-tab pair (lb/rb), so the two levels of tabs never share a default.
      /// </summary>
      public readonly ConfigEntry<string> PadConfirmButton;
      public readonly ConfigEntry<string> PadBackButton;
      public readonly ConfigEntry<string> PadTabLeftButton;
      public readonly ConfigEntry<string> PadTabRightButton;
      public readonly ConfigEntry<string> PadSecondaryButton;
      public readonly ConfigEntry<string> PadSearchButton;
      public readonly ConfigEntry<string> PadMainTabLeftButton;
      public readonly ConfigEntry<string> PadMainTabRightButton;
      /// <summary>
      /// Stored as Controls/AttributesConfirm (F) and Controls/AttributesReset (X). F is also
      /// AbilityKey's default, and X is also the default of SalvageKey and NoticeDismissKey.
      /// </summary>
      public readonly ConfigEntry<KeyCode> MenuAttrConfirmKey;
      public readonly ConfigEntry<KeyCode> MenuAttrResetKey;
      /// <summary>
      /// Class-specific keys. Their defaults are C, J, U and N, and HumKey, HandOffKey and
      /// MimicSwapKey are among the keys Migrate moves off their earlier defaults for files below
      /// format 4.
      /// </summary>
      public readonly ConfigEntry<KeyCode> HumKey;
      public readonly ConfigEntry<KeyCode> HandOffKey;
      public readonly ConfigEntry<KeyCode> MimicSwapKey;
      public readonly ConfigEntry<KeyCode> CartFollowKey;
      /// <summary>
      /// Controller counterparts of the class keys, on the d-pad: down, left, right and up.
      /// PadCallOutButton also defaults to left.
      /// </summary>
      public readonly ConfigEntry<string> PadHumButton;
      public readonly ConfigEntry<string> PadHandOffButton;
      public readonly ConfigEntry<string> PadMimicSwapButton;
      public readonly ConfigEntry<string> PadCartFollowButton;
      /// <summary>
      /// Range 0.005 to 0.3, default 0.03. It is read as a microphone loudness threshold.
      /// </summary>
      public readonly ConfigEntry<float> HeraldVoiceThreshold;
      /// <summary>
      /// Stored as Controller/AttributesConfirm (y) and Controller/AttributesReset (x). They are
      /// distinct from the Controls entries of the same key name because a BepInEx definition is
      /// section plus key. x is also PadSecondaryButton's default, and y is also
      /// PadHighlightsButton's.
      /// </summary>
      public readonly ConfigEntry<string> PadAttrConfirmButton;
      public readonly ConfigEntry<string> PadAttrResetButton;
      // Progression
      public readonly ConfigEntry<int> MaxLevel;
      /// <summary>
      /// XpCurveBase and XpCurvePerLevel have no range, so Migrate keeps any integer here,
      /// including zero or negatives. SlowerLeveling treats the two as a pair and only rewrites
      /// them when both match one row of its table.
      /// </summary>
      public readonly ConfigEntry<int> XpCurveBase;
      public readonly ConfigEntry<int> XpCurvePerLevel;
      /// <summary>
      /// Neither has a range. BonusPointEvery at 0 is the described off value.
      /// </summary>
      public readonly ConfigEntry<int> PointsPerLevel;
      public readonly ConfigEntry<int> BonusPointEvery;
      /// <summary>
      /// No range. It is separate from MaxXpBonus, which caps the sum of the other XP bonuses.
      /// </summary>
      public readonly ConfigEntry<float> XpMultiplier;
      /// <summary>
      /// Range 0 to 10, default 1.2. SlowerLeveling writes it together with the base and slope, so
      /// all three curve numbers change in one step.
      /// </summary>
      public readonly ConfigEntry<float> XpCurveSquare;
      /// <summary>
      /// Range 0 to 500 percent, default 75.
      /// </summary>
      public readonly ConfigEntry<float> MaxXpBonus;
      // XP sources
      public readonly ConfigEntry<int> KillXp;
      /// <summary>
      /// Stored as ExtractionXpFirst. With its neighbours KillXp, LevelCompleteXp and ReviveXp, an
      /// exact match on the old value listed in SlowerLeveling is reset to the default here, for
      /// example 30 becomes 18.
      /// </summary>
      public readonly ConfigEntry<int> ExtractionXp;
      /// <summary>
      /// Falloff and floor have no range. With defaults 0.75 and 0.40, the described series for
      /// ExtractionXp 18 is 18, 13.5, 10.1, then held at the floor of 7.2.
      /// </summary>
      public readonly ConfigEntry<float> ExtractionXpFalloff;
      public readonly ConfigEntry<float> ExtractionXpFloor;
      public readonly ConfigEntry<int> LevelCompleteXp;
      public readonly ConfigEntry<int> ReviveXp;
      /// <summary>
      /// Share radii in metres, with no range attached.
      /// </summary>
      public readonly ConfigEntry<float> KillShareRadius;
      public readonly ConfigEntry<float> ReviveShareRadius;
      /// <summary>
      /// Bound in the Rules section even though it sits among the XP fields here.
      /// </summary>
      public readonly ConfigEntry<bool> LethalFalls;
      /// <summary>
      /// Diagnostic switches in the Debug section, all false by default.
      /// </summary>
      public readonly ConfigEntry<bool> HudDiagnostics;
      public readonly ConfigEntry<bool> AbilityDiagnostics;
      /// <summary>
      /// Range 0 to 100 percent, default 0, which turns the drop test off.
      /// </summary>
      public readonly ConfigEntry<float> NetDropPercent;
      // Rules
      public readonly ConfigEntry<float> MaxTotalDamageReduction;
      /// <summary>
      /// Range 0 to 99 percent. This cap applies to an ability buff, while MaxTotalDamageReduction
      /// (default 85) covers every source together.
      /// </summary>
      public readonly ConfigEntry<float> MaxActiveDamageReduction;
      /// <summary>
      /// Range 0 to 500 percent, default 100.
      /// </summary>
      public readonly ConfigEntry<float> MaxSpeedBonus;
      /// <summary>
      /// Range 1 to 10, default 3.5. It is a separate entry from BetMaxMultiplier (range 1 to 6,
      /// default 3), which sets the full-risk multiplier before this final cap.
      /// </summary>
      public readonly ConfigEntry<float> MaxBetMultiplier;
      /// <summary>
      /// Debug entry, integer range 0 to 20000 milliseconds, default 0.
      /// </summary>
      public readonly ConfigEntry<int> NetDelayMs;
      /// <summary>
      /// Stored as Carts/PlayerSprintSpeed, range 2 to 12 m/s. Follow and Overdrive speeds are
      /// given as multiples of it: at the defaults, 1.15 × 5 = 5.75 m/s top follow speed and 1.3 ×
      /// 5 = 6.5 m/s Overdrive.
      /// </summary>
      public readonly ConfigEntry<float> CartSprintSpeed;
      public readonly ConfigEntry<float> CartFollowDistance;
      public readonly ConfigEntry<float> CartFollowCatchUp;
      public readonly ConfigEntry<float> CartFollowMaxSpeed;
      public readonly ConfigEntry<float> CartOverdriveSpeed;
      public readonly ConfigEntry<float> CartAccelTime;
      /// <summary>
      /// Range 0 to 25 percent, default 20. Together with FullLoadMass (default 60) it describes
      /// how the speed penalty scales with the cart's load.
      /// </summary>
      public readonly ConfigEntry<float> CartLoadPenalty;
      public readonly ConfigEntry<float> CartFullLoadMass;
      public readonly ConfigEntry<float> CartCornerAngle;
      public readonly ConfigEntry<float> CartCornerMinSpeed;
      /// <summary>
      /// Range 3 to 20 m/s, default 9. It is described as a final cap on any self-driving cart, and
      /// SpeedBonusCap (default 60 percent) limits the talent bonus before it.
      /// </summary>
      public readonly ConfigEntry<float> CartMaxSpeed;
      public readonly ConfigEntry<float> CartSpeedBonusCap;
      /// <summary>
      /// Debug logging entry, bound in the Debug section.
      /// </summary>
      public readonly ConfigEntry<bool> CartSpeedLog;
      /// <summary>
      /// Carts behaviour switches. All default to true and are stored without the Cart prefix
      /// (FollowTrail, ParkBeside, MakeWay, AvoidMonsters, LootAssist, WaitAtExtraction).
      /// </summary>
      public readonly ConfigEntry<bool> CartFollowTrail;
      public readonly ConfigEntry<bool> CartParkBeside;
      public readonly ConfigEntry<bool> CartMakeWay;
      public readonly ConfigEntry<bool> CartAvoidMonsters;
      public readonly ConfigEntry<bool> CartLootAssist;
      public readonly ConfigEntry<bool> CartWaitAtExtraction;
      /// <summary>
      /// Range 1 to 12 m, default 4. MonsterWaitMax (1 to 60 s, default 8) limits how long that
      /// wait lasts.
      /// </summary>
      public readonly ConfigEntry<float> CartMonsterRadius;
      public readonly ConfigEntry<float> CartMonsterWaitMax;
      /// <summary>
      /// Range 0 to 30 m, default 12. It applies while WaitAtExtraction is on.
      /// </summary>
      public readonly ConfigEntry<float> CartExtractionWaitRange;
      /// <summary>
      /// Range 20 to 100 percent, default 55.
      /// </summary>
      public readonly ConfigEntry<float> CartDoorwaySpeed;
      /// <summary>
      /// Both are Debug entries stored as CartDebugDraw and CartDoorwayReport.
      /// </summary>
      public readonly ConfigEntry<bool> CartDebugDraw, CartDoorwayReport;
      /// <summary>
      /// Stored under Carts with different key names: EdgeMemory, DoorwayLeadIn, LookAheadMin,
      /// LookAheadMax, LookAheadTight, FrameNudge, ProbeMax and StuckSeconds. Each has its own
      /// range. LookAheadMax's range (0.3 to 5) is wider than LookAheadMin's (0.3 to 3), and the
      /// two ranges are checked independently of each other.
      /// </summary>
      public readonly ConfigEntry<float> CartEdgeMemory, CartLeadIn, CartLookMin, CartLookMax, CartLookTight, CartNudge, CartProbeMax, CartStuckSeconds;
      /// <summary>
      /// Range 0 to 600 pixels on a 1080p layout, default 0.
      /// </summary>
      public readonly ConfigEntry<float> ContractsHudOffset;
      /// <summary>
      /// Scan settings are bound in the Classes section, with HUD-side toggles of similar names
      /// (HudScanMarkers, HudScanOutlines) bound separately under Interface.
      /// </summary>
      public readonly ConfigEntry<bool> ScanMarkers;
      public readonly ConfigEntry<bool> ScanOutlines;
      public readonly ConfigEntry<bool> ShareScanMarkers;
      /// <summary>
      /// Range 0 to 10 seconds, default 0, which adds no linger.
      /// </summary>
      public readonly ConfigEntry<float> ScanLingerSeconds;
      /// <summary>
      /// ShareScanRange is in metres (2 to 60, default 15). ScanCopyRange is a percentage (10 to
      /// 100, default 70), not a distance.
      /// </summary>
      public readonly ConfigEntry<float> ShareScanRange;
      public readonly ConfigEntry<float> ScanCopyRange;
      /// <summary>
      /// Bound in the Controls section, both true by default.
      /// </summary>
      public readonly ConfigEntry<bool> TriageBars;
      public readonly ConfigEntry<bool> TriageList;
      /// <summary>
      /// Debug entries, all false by default.
      /// </summary>
      public readonly ConfigEntry<bool> UiDiagnostics;
      public readonly ConfigEntry<bool> TriageDebug;
      public readonly ConfigEntry<bool> ContractDebug;
      public readonly ConfigEntry<bool> ForceWaitTimeouts;
      /// <summary>
      /// Range 20 to 500 ms, default 70. It limits menu hover and navigation sounds.
      /// </summary>
      public readonly ConfigEntry<float> HoverSoundMs;
      /// <summary>
      /// Salvage numbers are in the Shop section. SalvageMaxOfSpent is range 0 to 90 percent
      /// (default 50), so it always stays below 100.
      /// </summary>
      public readonly ConfigEntry<int> SalvageExtraLineScrap;
      public readonly ConfigEntry<int> SalvageUniqueScrap;
      public readonly ConfigEntry<float> SalvageMaxOfSpent;
      public readonly ConfigEntry<bool> SalvageGivesXp;
      /// <summary>
      /// The only string entry with an AcceptableValueList. Any text other than Rare+, All or None
      /// fails Migrate's validity check and is reset to Rare+.
      /// </summary>
      public readonly ConfigEntry<string> SalvageConfirm;
      /// <summary>
      /// Controller and keyboard salvage bindings. The defaults are rs and X; rs is also
      /// PadClassViewButton's default.
      /// </summary>
      public readonly ConfigEntry<string> PadSalvageButton;
      public readonly ConfigEntry<KeyCode> SalvageKey;
      /// <summary>
      /// TriageRange is 5 to 120 m (default 30). TriageListY is 60 to 900 px (default 150) and is
      /// bound in the Controls section, not Classes.
      /// </summary>
      public readonly ConfigEntry<float> TriageRange;
      public readonly ConfigEntry<float> TriageListY;
      /// <summary>
      /// Range 0 to 100 percent, default 50.
      /// </summary>
      public readonly ConfigEntry<float> RestorerMaxPercent;
      /// <summary>
      /// ScavengerFindValue is 10 to 100 percent (default 50) and ScavengerFragility is 100 to 300
      /// percent (default 150), so a find is never less fragile than a normal item.
      /// </summary>
      public readonly ConfigEntry<float> ScavengerFindValue;
      public readonly ConfigEntry<float> ScavengerFragility;
      /// <summary>
      /// InsurerMaxCover is 0 to 50 percent (default 25). InsurerPolicyDistance is 0 to 100 m
      /// (default 20).
      /// </summary>
      public readonly ConfigEntry<float> InsurerMaxCover;
      public readonly ConfigEntry<float> InsurerPolicyDistance;
      /// <summary>
      /// Range 0 to 6 seconds, default 3.
      /// </summary>
      public readonly ConfigEntry<float> ShepherdMaxDelay;
      /// <summary>
      /// GrapplerSmallMass is 0.5 to 20 kg (default 4). GrapplerYankGuard is 0 to 6 s (default
      /// 1.5), and 0 is the described no-guard value.
      /// </summary>
      public readonly ConfigEntry<float> GrapplerSmallMass;
      public readonly ConfigEntry<float> GrapplerYankGuard;
      /// <summary>
      /// Range 1 to 30 seconds, default 4.
      /// </summary>
      public readonly ConfigEntry<float> LookoutPingCooldown;
      /// <summary>
      /// Range 1 to 10 seconds, default 4. It is bound just after the helper binds in the
      /// constructor.
      /// </summary>
      public readonly ConfigEntry<float> RummageSeconds;
      /// <summary>
      /// HookPullSpeed is 4 to 30 m/s (default 12). HookMaxClimb is 0.5 to 6 m (default 3).
      /// HookDebug is a Debug entry.
      /// </summary>
      public readonly ConfigEntry<float> HookPullSpeed;
      public readonly ConfigEntry<float> HookMaxClimb;
      public readonly ConfigEntry<bool> HookDebug;
      /// <summary>
      /// Integer range 0 to 30, default 6.
      /// </summary>
      public readonly ConfigEntry<int> ScavengerFindsPerLevel;
      /// <summary>
      /// Both true by default and bound in Classes.
      /// </summary>
      public readonly ConfigEntry<bool> EchoSound;
      public readonly ConfigEntry<bool> ThreatLabels;
      /// <summary>
      /// ResupplyCharges is 1 to 10 (default 2). The paid price fields are 0 to 1000: with the
      /// defaults 20 and 15, paid uses in one level are described as costing 20, 35, 50 and so on.
      /// </summary>
      public readonly ConfigEntry<int> ResupplyCharges;
      public readonly ConfigEntry<int> ResupplyScrapPrice;
      public readonly ConfigEntry<int> ResupplyScrapPriceStep;
      /// <summary>
      /// Integer range 1 to 5, default 1.
      /// </summary>
      public readonly ConfigEntry<int> BetUsesPerLevel;
      /// <summary>
      /// Both 5 to 100 percent, with defaults 50 and 80. They are independent ranges, so nothing
      /// here stops a restore value above its own cap.
      /// </summary>
      public readonly ConfigEntry<float> ResupplyRestorePercent;
      public readonly ConfigEntry<float> ResupplyMaxRestorePercent;
      /// <summary>
      /// False by default. The Scrap prices above describe this paid mode.
      /// </summary>
      public readonly ConfigEntry<bool> ResupplyBuyWithScrap;
      /// <summary>
      /// Timer 30 to 600 s (default 150). Arm time 0 to 120 s (default 20).
      /// </summary>
      public readonly ConfigEntry<float> BetTimerSeconds;
      public readonly ConfigEntry<float> BetArmSeconds;
      /// <summary>
      /// Min 1 to 5 (default 1.5) and max 1 to 6 (default 3) are separate ranges, checked
      /// independently.
      /// </summary>
      public readonly ConfigEntry<float> BetMinMultiplier;
      public readonly ConfigEntry<float> BetMaxMultiplier;
      /// <summary>
      /// Loss percent 0 to 200 (default 50) and loss cap 0 to 100 (default 30). As described, a
      /// 200-value valuable lost by a Gambler holding 100 Scrap would cost min(100, 30) = 30.
      /// </summary>
      public readonly ConfigEntry<float> BetLossPercent;
      public readonly ConfigEntry<float> BetLossCapPercent;
      /// <summary>
      /// Lure radius 0 to 40 m (default 12), lure interval 1 to 60 s (default 6), danger target 1
      /// to 500 (default 30).
      /// </summary>
      public readonly ConfigEntry<float> BetLureRadius;
      public readonly ConfigEntry<float> BetLureEvery;
      public readonly ConfigEntry<float> BetDangerForMax;
      /// <summary>
      /// AllowRespec is in Rules. ShopClassReminder, ShowMenuHint and MenuHintInLevels are bound in
      /// other sections (Classes and Interface).
      /// </summary>
      public readonly ConfigEntry<bool> AllowRespec;
      public readonly ConfigEntry<bool> AllowClassSwitchInLevel;
      public readonly ConfigEntry<bool> ShopClassReminder;
      public readonly ConfigEntry<bool> ShowMenuHint;
      public readonly ConfigEntry<bool> MenuHintInLevels;
      /// <summary>
      /// No range, default 70. It is a separate entry from MaxTotalDamageReduction.
      /// </summary>
      public readonly ConfigEntry<float> MaxDamageReduction;
      /// <summary>
      /// Dodge, cooldown, held-item and appraise caps are plain percentages with no range attached,
      /// so Migrate keeps any value.
      /// </summary>
      public readonly ConfigEntry<float> MaxDodgeChance;
      public readonly ConfigEntry<float> MaxCooldownReduction;
      public readonly ConfigEntry<float> MaxHeldItemProtection;
      public readonly ConfigEntry<float> MaxAppraiseBonus;
      /// <summary>
      /// StaminaRegenBonusScale has no range; 1 leaves the bonuses as described and 0 switches them
      /// off. MaxStaminaRegenBonus (default 20) is per second.
      /// </summary>
      public readonly ConfigEntry<float> StaminaRegenBonusScale;
      public readonly ConfigEntry<float> MaxStaminaRegenBonus;
      /// <summary>
      /// MaxStaminaBonus is 0 to 500 percent (default 100). MaxStaminaDrainReduction is 0 to 100
      /// (default 60). MinSprintDrain is 0 to 100 (default 40), and 0 is the described no-floor
      /// value.
      /// </summary>
      public readonly ConfigEntry<float> MaxStaminaBonus;
      public readonly ConfigEntry<float> MaxStaminaDrainReduction;
      public readonly ConfigEntry<float> MinSprintDrain;
      /// <summary>
      /// Rules entry, true by default. StaminaDebug is a Debug entry.
      /// </summary>
      public readonly ConfigEntry<bool> FixDoubleSharedUpgrades;
      public readonly ConfigEntry<bool> StaminaDebug;
      /// <summary>
      /// Ability-specific caps in Rules, as plain percentages with no range attached.
      /// </summary>
      public readonly ConfigEntry<float> MaxShieldWall;
      public readonly ConfigEntry<float> MaxStabilize;
      public readonly ConfigEntry<float> MaxScarTissue;
      public readonly ConfigEntry<float> MaxMarkDamage;
      public readonly ConfigEntry<float> MaxNoiseReduction;
      public readonly ConfigEntry<float> MaxScrapBonus;
      // Healing caps
      public readonly ConfigEntry<float> MaxHealthRegen;
      /// <summary>
      /// Healing entries carry no ranges. RegenDelay is in seconds (default 6), and
      /// MaxAllyHealPerPulse is per 3-second pulse (default 3).
      /// </summary>
      public readonly ConfigEntry<float> RegenDelay;
      public readonly ConfigEntry<float> MaxAllyHealPerPulse;
      public readonly ConfigEntry<float> MaxHealOnKill;
      public readonly ConfigEntry<float> MaxLifesteal;
      public readonly ConfigEntry<float> MaxReviveHeal;
      public readonly ConfigEntry<float> MaxExtractionHeal;
      /// <summary>
      /// No range, default 0.5.
      /// </summary>
      public readonly ConfigEntry<float> HealPowerScaling;
      // RPG systems
      public readonly ConfigEntry<int> AttributePointsPerLevel;
      /// <summary>
      /// InventorySize (default 16) has no range.
      /// </summary>
      public readonly ConfigEntry<int> InventorySize;
      /// <summary>
      /// GearChanceOnExtraction is a percentage (default 35) with no range attached.
      /// </summary>
      public readonly ConfigEntry<float> GearChanceOnExtraction;
      /// <summary>
      /// Integer multiplier with no range, default 2.
      /// </summary>
      public readonly ConfigEntry<int> EliteXpMultiplier;
      /// <summary>
      /// Host-side switches, both true by default.
      /// </summary>
      public readonly ConfigEntry<bool> ValuableRarity;
      public readonly ConfigEntry<bool> EliteEnemies;
      /// <summary>
      /// Elite chance percentages with no range. With defaults 15 and 2.5, the described chance
      /// reaches the 50 cap after 14 completed levels (15 + 14 × 2.5 = 50).
      /// </summary>
      public readonly ConfigEntry<float> EliteBaseChance;
      public readonly ConfigEntry<float> EliteChancePerLevel;
      public readonly ConfigEntry<float> EliteMaxChance;
      public readonly ConfigEntry<int> ContractsPerLevel;
      /// <summary>
      /// PerkEvery (default 5) and PerkChoices (default 3) have no range, and PerkEvery 0 is the
      /// described off value.
      /// </summary>
      public readonly ConfigEntry<int> PerkEvery;
      public readonly ConfigEntry<int> PerkChoices;
      /// <summary>
      /// Perk switches in the Perks section, stored as CursedPerks, Evolutions and TagBonuses.
      /// </summary>
      public readonly ConfigEntry<bool> CursedPerks;
      public readonly ConfigEntry<bool> PerkEvolutions;
      public readonly ConfigEntry<bool> PerkTagBonuses;
      /// <summary>
      /// RerollStep is 0 to 500 (default 15). Banishes is 0 to 5 (default 1).
      /// </summary>
      public readonly ConfigEntry<int> PerkRerollStep;
      public readonly ConfigEntry<int> PerkBanishes;
      /// <summary>
      /// Attribute switches, stored as Attributes/Milestones and Attributes/Pairings.
      /// </summary>
      public readonly ConfigEntry<bool> AttrMilestones;
      public readonly ConfigEntry<bool> AttrPairings;
      /// <summary>
      /// Loot multipliers and chances. BehaviorAffixChance (0 to 3) and AttunementSpeed (0 to 5)
      /// are multipliers; UniqueChance is a percentage (0 to 100, default 100).
      /// </summary>
      public readonly ConfigEntry<float> BehaviorAffixChance;
      public readonly ConfigEntry<float> UniqueChance;
      public readonly ConfigEntry<float> AttunementSpeed;
      /// <summary>
      /// ModuleDropChance is 0 to 100 percent (default 15). ModuleRemoveCost is 0 to 500 Scrap
      /// (default 20).
      /// </summary>
      public readonly ConfigEntry<float> ModuleDropChance;
      public readonly ConfigEntry<int> ModuleRemoveCost;
      /// <summary>
      /// Stored as Shop/RotationSize, integer range -2 to 3, default 0. It is one of the few
      /// entries whose range allows negatives.
      /// </summary>
      public readonly ConfigEntry<int> ShopRotationSize;
      /// <summary>
      /// ConsumablesPerLevel is 0 to 6 (default 3). LockFee is 0 to 200 (default 10).
      /// </summary>
      public readonly ConfigEntry<int> ShopConsumablesPerLevel;
      public readonly ConfigEntry<int> ShopLockFee;
      /// <summary>
      /// PriceMultiplier is 0.25 to 4. ReputationSpeed is 0 to 5.
      /// </summary>
      public readonly ConfigEntry<float> ShopPriceMultiplier;
      public readonly ConfigEntry<float> ShopReputationSpeed;
      public readonly ConfigEntry<bool> ShopCrates;
      /// <summary>
      /// Stored as Attributes/MilestoneStrength, range 0.25 to 2.
      /// </summary>
      public readonly ConfigEntry<float> AttrMilestoneStrength;
      /// <summary>
      /// RPG entry with no range, default 24. SlowerLeveling resets an exact 40 to this default.
      /// </summary>
      public readonly ConfigEntry<int> UpgradeXp;
      public readonly ConfigEntry<bool> UpgradeRarity;
      /// <summary>
      /// Shop switches. ShopAnywhere defaults to false, ShowPurchases to true.
      /// </summary>
      public readonly ConfigEntry<bool> ShopAnywhere;
      public readonly ConfigEntry<bool> ShowPurchases;
      /// <summary>
      /// Debug entries. DebugTools is described as host-only and never synced.
      /// </summary>
      public readonly ConfigEntry<bool> DebugTools;
      public readonly ConfigEntry<bool> LogContrast;
      /// <summary>
      /// Shop prices in Scrap, stored under keys ending in Scrap (GearCrateScrap,
      /// PremiumCrateScrap, GearRerollScrap, GearUpgradeScrap, PerkRerollScrap, RespecScrap). None
      /// has a range.
      /// </summary>
      public readonly ConfigEntry<int> PriceGearCrate;
      public readonly ConfigEntry<int> PricePremiumCrate;
      public readonly ConfigEntry<int> PriceGearReroll;
      public readonly ConfigEntry<int> PriceGearUpgrade;
      public readonly ConfigEntry<int> PricePerkReroll;
      public readonly ConfigEntry<int> PriceRespec;
      // Currency
      public readonly ConfigEntry<string> CurrencyName;
      /// <summary>
      /// Currency names are free text with no accepted list. Migrate only rewrites Name, and only
      /// for files below format 2 holding the one exact name it checks.
      /// </summary>
      public readonly ConfigEntry<string> CurrencyShort;
      public readonly ConfigEntry<string> CurrencySymbol;
      /// <summary>
      /// Stored as Currency/Percent, range 0 to 100, default 10.
      /// </summary>
      public readonly ConfigEntry<float> ScrapPercent;
      /// <summary>
      /// Enum entry stored as Currency/SplitMode, default Equal.
      /// </summary>
      public readonly ConfigEntry<ScrapSplitMode> ScrapSplit;
      /// <summary>
      /// Stored as Currency/StartingAmount with no range.
      /// </summary>
      public readonly ConfigEntry<int> StartingScrap;
      public readonly ConfigEntry<bool> AllowGifting;
      public readonly ConfigEntry<bool> PopupCurrency;  // Scrap earnings pop-ups
      /// <summary>
      /// Notification toggle bound in the Notifications section.
      /// </summary>
      public readonly ConfigEntry<bool> PopupResearch;
      /// <summary>
      /// Stored as Internal/ConfigVersion, default 0. A file without this entry therefore loads as
      /// 0, and Migrate treats that as a fresh file.
      /// </summary>
      public readonly ConfigEntry<int> ConfigVersion;
      /// <summary>
      /// Team features in the Team section, all true by default. SynergyHud is bound in Controls
      /// instead.
      /// </summary>
      public readonly ConfigEntry<bool> Synergies, Highlights, CallOuts;
      public readonly ConfigEntry<bool> SynergyHud;
      /// <summary>
      /// Range 3 to 60 m, default 15.
      /// </summary>
      public readonly ConfigEntry<float> SynergyRange;
      /// <summary>
      /// HighlightSeconds is 5 to 30 (default 10). CallOutCooldown is 3 to 60 (default 10).
      /// </summary>
      public readonly ConfigEntry<float> HighlightSeconds, CallOutCooldown;
      /// <summary>
      /// Range 0 to 200 percent, default 60.
      /// </summary>
      public readonly ConfigEntry<float> ClutchReviveBonus;
      /// <summary>
      /// HighlightCount is 1 to 6 (default 4). CallOutMax is 1 to 10 (default 3).
      /// </summary>
      public readonly ConfigEntry<int> HighlightCount, CallOutMax;
      public readonly ConfigEntry<KeyCode> CallOutKey, HighlightsKey, TeamPanelKey;
      /// <summary>
      /// Mixed sections: LobbyRoster, Nameplates, NameplatesThroughWalls, TeamPanel and BossMarker
      /// are Interface entries, while RosterInShop and VotesShowWho are Team entries.
      /// </summary>
      public readonly ConfigEntry<bool> LobbyRoster, RosterInShop, Nameplates, NameplatesThroughWalls, TeamPanel, BossMarker, VotesShowWho;
      /// <summary>
      /// NameplateRange is 5 to 60 m and BossMarkerRange is 10 to 200 m, both Interface.
      /// OverclockBatteryCost is a Classes percentage, 0 to 100 with default 0.
      /// </summary>
      public readonly ConfigEntry<float> NameplateRange, BossMarkerRange, OverclockBatteryCost;
      /// <summary>
      /// Enum entry, default TeamSort.Level.
      /// </summary>
      public readonly ConfigEntry<TeamSort> TeamPanelSort;
      /// <summary>
      /// Declared together but unrelated: PadCallOutButton is Controller/CallOutButton (left),
      /// while LastGuideTopic is Internal/LastGuideTopic (start).
      /// </summary>
      public readonly ConfigEntry<string> PadCallOutButton, LastGuideTopic;
      /// <summary>
      /// Controller defaults are y and lb+x.
      /// </summary>
      public readonly ConfigEntry<string> PadHighlightsButton, PadTeamPanelButton;
      /// <summary>
      /// Feature switches in three sections: Bosses/Bosses, Loot/CraftingParts and
      /// TeamContracts/TeamContracts.
      /// </summary>
      public readonly ConfigEntry<bool> Bosses, CraftingParts, TeamContracts;
      /// <summary>
      /// Integer ranges: BossEvery 1 to 20, FirstBossLevel 1 to 50, BossModifiers 1 to 5,
      /// MaxCraftsPerItem 1 to 20, MaxRarityUpgrades 0 to 4.
      /// </summary>
      public readonly ConfigEntry<int> BossEvery, FirstBossLevel, BossModifiers, MaxCraftsPerItem, MaxRarityUpgrades;
      /// <summary>
      /// Stored as Starters/Gear and Starters/Tools.
      /// </summary>
      public readonly ConfigEntry<bool> StartersGear, StartersTools;
      /// <summary>
      /// Stored as Elements/Enabled. ElementStrength is 0 to 300 percent.
      /// </summary>
      public readonly ConfigEntry<bool> ElementsOn;
      public readonly ConfigEntry<float> ElementStrength;
      /// <summary>
      /// The field has the same name as its enum type, so the constructor writes
      /// RepoRPG.ElementVfx.Full to reach the type instead of the field.
      /// </summary>
      public readonly ConfigEntry<ElementVfx> ElementVfx;
      /// <summary>
      /// Stored as Ascension/Enabled and Ascension/Source.
      /// </summary>
      public readonly ConfigEntry<bool> AscensionOn;
      public readonly ConfigEntry<AscensionSource> AscSource;
      /// <summary>
      /// Each is 0 to 20 percent per Ascension level, with defaults 4, 5 and 5.
      /// </summary>
      public readonly ConfigEntry<float> AscXpPerLevel, AscScrapPerLevel, AscDataPerLevel;
      /// <summary>
      /// Stored as Research/Enabled and Research/LobbyRule.
      /// </summary>
      public readonly ConfigEntry<bool> ResearchOn;
      public readonly ConfigEntry<ResearchLobbyRule> ResearchLobby;
      /// <summary>
      /// DataMultiplier is 0 to 5. CostScale is 10 to 500 percent. SampleChance is 0 to 100
      /// percent.
      /// </summary>
      public readonly ConfigEntry<float> ResearchDataMult, ResearchCostScale, ResearchSampleChance;
      /// <summary>
      /// Stored as Research/SamplesPerLevel, integer range 0 to 3, default 1.
      /// </summary>
      public readonly ConfigEntry<int> ResearchSamplesMin;
      public readonly ConfigEntry<bool> MarketOn;
      /// <summary>
      /// Market ranges: Volatility 0 to 3, MinMultiplier 0.2 to 1, MaxMultiplier 1 to 3. The min
      /// and max ranges only touch at 1, so a valid file always has min at or below max.
      /// </summary>
      public readonly ConfigEntry<float> MarketVolatility, MarketMin, MarketMax, MarketEventChance, MarketRecovery, MarketRequestScrap;
      /// <summary>
      /// Stored as Bosses/CursedGear, true by default.
      /// </summary>
      public readonly ConfigEntry<bool> CursedGear;
      /// <summary>
      /// Enum entry stored as Bosses/KilledBossRespawn, default StayDead.
      /// </summary>
      public readonly ConfigEntry<KilledBossRespawn> BossRespawnRule;
      /// <summary>
      /// ElitesStayDead is in Bosses. BossDebug is in Debug.
      /// </summary>
      public readonly ConfigEntry<bool> ElitesStayDead, BossDebug;
      /// <summary>
      /// CursedDropChance is 0 to 100 (default 8), the per-chapter bonus 0 to 20 (default 2), and
      /// the bonus cap 0 to 50 (default 10). At the defaults the bonus stops growing after five
      /// chapters (5 × 2 = 10).
      /// </summary>
      public readonly ConfigEntry<float> CursedDropChance, CursedMilestoneBonus, CursedMilestoneBonusMax;
      /// <summary>
      /// Player-count buckets stored as BossHealthSolo, BossHealth2to3, BossHealth4to6 and
      /// BossHealth7to10. The two larger buckets are the BossHealth15 and BossHealth20 fields
      /// declared further down. Each is 1 to 10.
      /// </summary>
      public readonly ConfigEntry<float> BossHealth1, BossHealth3, BossHealth6, BossHealth10;
      /// <summary>
      /// Range 0 to 100 percent, default 25.
      /// </summary>
      public readonly ConfigEntry<float> BossUniqueChance;
      /// <summary>
      /// Loot percentages: SetPieceChance 0 to 100 (default 15). PartLifetime on the next line is
      /// 15 to 600 seconds (default 90).
      /// </summary>
      public readonly ConfigEntry<float> SetPieceChance;
      public readonly ConfigEntry<float> PartLifetime;
      /// <summary>
      /// VoteSeconds is 10 to 180 (default 40). StakeScale is 0.25 to 4 (default 1).
      /// </summary>
      public readonly ConfigEntry<float> TeamVoteSeconds, TeamStakeScale;
      /// <summary>
      /// Enum entry stored as TeamContracts/VoteMode, default Majority.
      /// </summary>
      public readonly ConfigEntry<TeamVote> TeamVoteMode;
      /// <summary>
      /// Stored as Contracts/BoardSize (3 to 8), RerollScrap (0 to 200), RerollStep (0 to 100) and
      /// ContractSlots (1 to 5). With defaults 15 and 10, rerolls in one visit are described as
      /// costing 15, 25, 35.
      /// </summary>
      public readonly ConfigEntry<int> ContractBoardSize, ContractRerollScrap, ContractRerollStep, ContractSlots;
      /// <summary>
      /// Contracts switch, true by default.
      /// </summary>
      public readonly ConfigEntry<bool> RivalContracts;
      /// <summary>
      /// LateJoin switches stored as Enabled, AllowTruck, AllowShop, AllowLevels, ClassPickOnJoin
      /// and AnnounceJoins, all true by default.
      /// </summary>
      public readonly ConfigEntry<bool> LateJoin, LateJoinTruck, LateJoinShop, LateJoinLevels, LateJoinClassPick, LateJoinAnnounce;
      /// <summary>
      /// Enum entry stored as LateJoin/JoinSpawn, default Truck.
      /// </summary>
      public readonly ConfigEntry<JoinSpawn> LateJoinSpawn;
      /// <summary>
      /// SpawnShield is 0 to 30 s. CatchUpShare is 0 to 100 percent with default 80, and Migrate
      /// may overwrite it from LateJoinCatchUp for files below format 6.
      /// </summary>
      public readonly ConfigEntry<float> LateJoinShield, CatchUpShare;
      /// <summary>
      /// Stored as LateJoin/CatchUpXp, default CatchUp.Off. Migrate converts a non-Off value into
      /// CatchUpShare and then sets this back to Off.
      /// </summary>
      public readonly ConfigEntry<CatchUp> LateJoinCatchUp;
      /// <summary>
      /// Stored as Contracts/RewardMultiplier, range 0 to 4.
      /// </summary>
      public readonly ConfigEntry<float> ContractRewardMultiplier;
      /// <summary>
      /// MaxPlayers is Players/MaxPlayers, 1 to 20, default 6. ThreatGraceLevels is
      /// Threat/GraceLevels, 0 to 20.
      /// </summary>
      public readonly ConfigEntry<int> MaxPlayers, ThreatGraceLevels;
      /// <summary>
      /// Stored as Threat/Enabled and Threat/Bosses.
      /// </summary>
      public readonly ConfigEntry<bool> ThreatEnabled, ThreatBosses;
      /// <summary>
      /// Enum entry stored as Threat/WithMutators, default SkipThreat.
      /// </summary>
      public readonly ConfigEntry<MutatorMode> WithMutators;
      /// <summary>
      /// Stored as Speed (0.1 to 5), MaxRating (0 to 20), and Monsters, Health, Damage, Elites,
      /// Loot and Rewards (each 0 to 200 percent). SlowerLeveling may rewrite Speed for files below
      /// format 8.
      /// </summary>
      public readonly ConfigEntry<float> ThreatSpeed, ThreatCap, ThreatMonsters, ThreatHealth, ThreatDamage, ThreatElites, ThreatLoot, ThreatRewards;
      /// <summary>
      /// ScalingEnabled and ScaleSmallLobbies are in the Scaling section as Enabled and
      /// ScaleSmallLobbies. NetMeter is a Debug entry.
      /// </summary>
      public readonly ConfigEntry<bool> ScalingEnabled, ScaleSmallLobbies, NetMeter;
      /// <summary>
      /// Scaling percentages, each 0 to 200 and stored without the Scale prefix (Strength,
      /// Monsters, Health, Damage, Valuables, HaulGoal, Elites, Economy). Damage defaults to 0; the
      /// rest default to 100.
      /// </summary>
      public readonly ConfigEntry<float> ScalingStrength, ScaleMonsters, ScaleHealth, ScaleDamage, ScaleValuables, ScaleHaulGoal, ScaleElites, ScaleEconomy;
      /// <summary>
      /// Stored as BossHealth11to15 and BossHealth16to20, each 1 to 10. They complete the
      /// player-count buckets started by BossHealth1 to BossHealth10.
      /// </summary>
      public readonly ConfigEntry<float> BossHealth15, BossHealth20;
      /// <summary>
      /// Enum entry stored as Lobby/VersionMismatch, default PauseMod.
      /// </summary>
      public readonly ConfigEntry<MismatchMode> VersionMismatch;
      /// <summary>
      /// Account section switches, all true by default.
      /// </summary>
      public readonly ConfigEntry<bool> AccountProgress, StartingUnlocks, PrestigeTrees, AlternatePassives;
      /// <summary>
      /// Difficulty modifiers, each stored in Difficulty without the Mod prefix and false by
      /// default.
      /// </summary>
      public readonly ConfigEntry<bool> ModHardcore, ModGlassCannon, ModNoShop, ModFragileGoods, ModEliteSwarm, ModLoneWolves,
          ModThinWallets, ModIronBodies, ModShortFuse, ModBlackout;
      /// <summary>
      /// Both enum entries are in Difficulty. Tier defaults to Standard and Preset to Normal.
      /// </summary>
      public readonly ConfigEntry<DifficultyTier> Tier;
      public readonly ConfigEntry<DifficultyPreset> Preset;
      /// <summary>
      /// MonsterCount, MonsterHealth and MonsterDamage are Difficulty percentages from 25 to 300.
      /// RareOdds is a Loot entry with the same range. BossLegendaryChance (Bosses) is 0 to 100.
      /// SalvageMultiplier (Shop) is 0 to 300.
      /// </summary>
      public readonly ConfigEntry<float> MonsterCount, MonsterHealth, MonsterDamage, RareOdds, BossLegendaryChance, SalvageMultiplier;
      /// <summary>
      /// Stored as Valuables/MaxAboveVanilla, range 1 to 10.
      /// </summary>
      public readonly ConfigEntry<float> ValueMaxAboveVanilla;
      /// <summary>
      /// Stored as Valuables/ValueMultiplier, range 0.25 to 3.
      /// </summary>
      public readonly ConfigEntry<float> ValueMultiplier;
      /// <summary>
      /// ValueNormalize is Valuables/Normalize. MilestonesOn and StreaksOn are stored as Enabled in
      /// their own sections.
      /// </summary>
      public readonly ConfigEntry<bool> ValueNormalize, MilestonesOn, StreaksOn;
      /// <summary>
      /// Integer ranges: MilestoneEvery 2 to 20, MilestoneBossMods 0 to 4, MilestonePayout 0 to
      /// 2000, StreakCap 0 to 30, StreakDeath 0 to 10, SeasonChapters 3 to 20.
      /// </summary>
      public readonly ConfigEntry<int> MilestoneEvery, MilestoneBossMods, MilestonePayout, StreakCap, StreakDeath, SeasonChapters;
      /// <summary>
      /// Each is stored as Enabled in its own section (Season, Routes, Heat).
      /// </summary>
      public readonly ConfigEntry<bool> SeasonOn, RoutesOn, HeatOn;
      /// <summary>
      /// Enum entry stored as Season/Length, default Standard.
      /// </summary>
      public readonly ConfigEntry<RunLength> SeasonLength;
      /// <summary>
      /// Milestone and streak floats. MilestoneBossHealth is 1 to 5 with 0.25 added per chapter by
      /// default, so the description gives 1.5 in the first chapter and 2.0 in the third.
      /// </summary>
      public readonly ConfigEntry<float> MilestoneBossHealth, MilestoneBossHealthStep, MilestonePayoutStep, ChapterThreat,
          ChapterRewards, StreakXp, StreakScrap, StreakLuck, StreakMaxBonus;
      /// <summary>
      /// Enum entry stored as Streaks/FailMode, default Reset.
      /// </summary>
      public readonly ConfigEntry<StreakFail> StreakFailMode;
      /// <summary>
      /// Stored as Boons/BossVoteChance, 0 to 100 percent.
      /// </summary>
      public readonly ConfigEntry<float> BossVoteChance;
      /// <summary>
      /// Stored as Crew/XpScale, 0 to 400 percent.
      /// </summary>
      public readonly ConfigEntry<float> CrewXpScale;
      /// <summary>
      /// Stored as LateJoin/BehindXpBonus, 0 to 100 percent, default 25.
      /// </summary>
      public readonly ConfigEntry<float> BehindXpBonus;
      /// <summary>
      /// CrewOn is Crew/Enabled and ShowBoons is an Interface entry. StartGear is
      /// LateJoin/StartGear.
      /// </summary>
      public readonly ConfigEntry<bool> CrewOn, ShowBoons, StartGear;
      /// <summary>
      /// Stored as LateJoin/StartScrapPerLevel, integer 0 to 100, default 20.
      /// </summary>
      public readonly ConfigEntry<int> StartScrapPerLevel;
      /// <summary>
      /// Stored as Unlocks/LevelShift, integer -5 to 10, default 0.
      /// </summary>
      public readonly ConfigEntry<int> UnlockShift;
      /// <summary>
      /// UnlocksOn is Unlocks/Enabled. SwitchAtMilestones and AllowDuplicates are Classes entries.
      /// </summary>
      public readonly ConfigEntry<bool> UnlocksOn, SwitchAtMilestones, AllowDuplicates;
      /// <summary>
      /// UnlockModChance is Unlocks/ModifierChance (0 to 100). SwitchShare is Classes/SwitchShare
      /// (0 to 100, default 70).
      /// </summary>
      public readonly ConfigEntry<float> UnlockModChance, SwitchShare;
      /// <summary>
      /// Stored as Valuables/LeaveAlone. It is a comma-separated string with no accepted list, and
      /// the empty default means nothing is excluded.
      /// </summary>
      public readonly ConfigEntry<string> ValueLeaveAlone;
      /// <summary>
      /// GuideSeen is Internal. ReducedMotion and ColorblindMode are Controls entries.
      /// </summary>
      public readonly ConfigEntry<bool> GuideSeen, ReducedMotion, ColorblindMode;
      /// <summary>
      /// Internal entries holding menu state, with defaults Class and empty.
      /// </summary>
      public readonly ConfigEntry<string> LastTab, LastClassViewed;
      /// <summary>
      /// Stored as Controls/MenuUndo, default Z.
      /// </summary>
      public readonly ConfigEntry<KeyCode> MenuUndoKey;
      /// <summary>
      /// Range 1 to 1.6, so the HUD card can only be kept at or above normal size.
      /// </summary>
      public readonly ConfigEntry<float> HudScale;
      /// <summary>
      /// Stored in Interface, range 0 to 1, default 0.55.
      /// </summary>
      public readonly ConfigEntry<float> HudBackgroundOpacity;
      public readonly ConfigEntry<bool> HudCompact;
      /// <summary>
      /// Enum entries stored as Interface/HudCard (default Always), HudClassLines (Always) and
      /// HudContracts (LevelsOnly).
      /// </summary>
      public readonly ConfigEntry<HudShow> HudCardShow, HudClassLines, HudContracts;
      /// <summary>
      /// HUD element toggles, all true by default. Some file keys differ from the field names:
      /// HudIdentity is HudClassAndLevel, the first seven chips are RunChip... keys, and HudAlerts
      /// is Notices/Panel.
      /// </summary>
      public readonly ConfigEntry<bool> HudIdentity, HudScrap, HudXpBar, HudAbility, HudAbilityName, HudExtraKeys,
          HudChipChapter, HudChipStreak, HudChipHeat, HudChipAscension, HudChipCrew, HudChipPayout, HudChipMapMod, HudChipRoute,
          HudChipPoints, HudChipCatchUp, HudAlerts, HudScanMarkers, HudScanOutlines, HudElementIcons, HudThreatLabels,
          HudHighlights, HudEliteLines, HudBeams;
      /// <summary>
      /// Debug string entry. The empty default means no probe point.
      /// </summary>
      public readonly ConfigEntry<string> HudProbePoint;
      // Performance
      public readonly ConfigEntry<PerfPreset> PerfPreset;
      /// <summary>
      /// Performance/AutoPicked, whose empty default means Auto has not picked a preset yet.
      /// </summary>
      public readonly ConfigEntry<string> PerfAutoPicked;
      /// <summary>
      /// Performance ranges: HealthBarRange is 10 to 120 m. FloorRings (next line) is an integer
      /// from 4 to 12.
      /// </summary>
      public readonly ConfigEntry<float> PerfBarRange;
      public readonly ConfigEntry<int> PerfFxRings;
      /// <summary>
      /// Debug entry, false by default.
      /// </summary>
      public readonly ConfigEntry<bool> PerfProbe;
      /// <summary>
      /// Notices switches. Key names differ for NoticeOpenToTab (OpenToNotice) and the Hide...
      /// fields (HideVotes, HideChoices, HideReminders).
      /// </summary>
      public readonly ConfigEntry<bool> NoticeBanner, NoticeSound, NoticeOpenToTab, NoticeFinalReminder,
          NoticeHideVotes, NoticeHideChoices, NoticeHideReminders;
      /// <summary>
      /// Stored as Notices/AutoHideSeconds, range 0 to 120, and 0 turns auto-hiding off.
      /// </summary>
      public readonly ConfigEntry<float> NoticeAutoHide;
      /// <summary>
      /// Keyboard default X. The controller default lb+y on the next line is a two-button
      /// combination.
      /// </summary>
      public readonly ConfigEntry<KeyCode> NoticeDismissKey;
      public readonly ConfigEntry<string> PadNoticeDismissButton;
      /// <summary>
      /// Enum entry stored as Notices/ListPosition, default AboveHud.
      /// </summary>
      public readonly ConfigEntry<NoticeListPosition> NoticeListPos;
      /// <summary>
      /// Stored as Controls/NoticeCycleKey, default O.
      /// </summary>
      public readonly ConfigEntry<KeyCode> NoticeCycleKey;
      /// <summary>
      /// Stored as Controls/MenuClassView, default V. The earlier CallOutKey default that Migrate
      /// moves away from is also V.
      /// </summary>
      public readonly ConfigEntry<KeyCode> MenuClassViewKey;
      /// <summary>
      /// Enum entry stored as Interface/ClassTabOpensOn, default Talents.
      /// </summary>
      public readonly ConfigEntry<ClassTabStartView> ClassTabStart;
      /// <summary>
      /// Enum entry stored as Interface/RunStatusLine, default Always.
      /// </summary>
      public readonly ConfigEntry<RunLineShow> RunLineMode;
      public readonly ConfigEntry<bool> RunSummaryCard;
      /// <summary>
      /// Stored as Interface/AbilityRingTimer (true) and Interface/AbilityReadySound (false).
      /// </summary>
      public readonly ConfigEntry<bool> AbilityRingSeconds;
      public readonly ConfigEntry<bool> AbilityReadySound;
      /// <summary>
      /// Controller defaults lb+b and rs.
      /// </summary>
      public readonly ConfigEntry<string> PadNoticeCycleButton;
      public readonly ConfigEntry<string> PadClassViewButton;
      /// <summary>
      /// The format this code writes. Migrate logs this constant as the target, while its own
      /// version comparisons and the final write use the number 8 directly. A new format step has
      /// to touch both.
      /// </summary>
      public const int CurrentConfigVersion = 8;

      /// <summary>
      /// Binds every entry in the order shown, which matters in three places. The UiTextSize
      /// carry-over needs both text-size entries bound first. EffectsPrefs and HookCfg must bind
      /// before Migrate so their entries are in the file when Migrate enumerates it. Migrate must
      /// come last so every field is set and every still-used key is bound before retired keys are
      /// dropped.
      /// </summary>
      public ModConfig(ConfigFile c)
      {
          // Each Bind returns the value already stored in the file for that section and key if
          // there is one, otherwise the default given here. A plain string as the fourth argument
          // becomes a description with no accepted values.
          MenuKey = c.Bind("Controls", "MenuKey", KeyCode.K, "Open the class / skill tree menu.");
          AbilityKey = c.Bind("Controls", "AbilityKey", KeyCode.F, "Use your class's active ability.");
          ShowHud = c.Bind("Controls", "ShowHud", true, "Show class, level, XP and ability cooldown on screen.");
          // Bound in the Interface section although it sits among Controls entries. The section
          // string, not the position in this list, decides where the entry appears in the file.
          ShowMenuHint = c.Bind("Interface", "ShowMenuHint", true, "In the lobby and the shop, show a small hint with the key that opens the RepoRPG menu.");
          MenuHintInLevels = c.Bind("Interface", "MenuHintInLevels", false, "Also show the menu key hint during levels.");
          // The only AcceptableValueList in this constructor. The three strings must match what
          // the salvage prompt code compares against, since Migrate resets anything else to Rare+.
          SalvageConfirm = c.Bind("Controls", "SalvageConfirm", "Rare+",
              new ConfigDescription("Ask before salvaging: Rare+ (Rare and above), All, or None.",
                  new AcceptableValueList<string>("Rare+", "All", "None")));
          SalvageKey = c.Bind("Controls", "SalvageKey", KeyCode.X, "Gear tab: salvage the selected item.");
          // Controller entries use the section Controller and keyboard entries use Controls. Equal
          // key names in the two sections (MenuConfirm, AttributesConfirm and others) are separate
          // definitions.
          PadSalvageButton = c.Bind("Controller", "SalvageButton", "rs", "Gear tab: salvage the selected item.");
          TriageBars = c.Bind("Controls", "TriageBars", true, "Medic: health bars over teammates' heads (through walls, within range).");
          TriageList = c.Bind("Controls", "TriageList", true, "Medic: the team health list (left side, lowest health first).");
          // An AcceptableValueRange is what Migrate later checks with IsValid. A stored 40 here is
          // outside 60 to 900 and gets reset to 150, with a warning.
          TriageListY = c.Bind("Controls", "TriageListY", 150f, new ConfigDescription("Medic: how far down (px, 1080p layout) the team list starts - below the game's own health display.", new AcceptableValueRange<float>(60f, 900f)));
          ContractsHudOffset = c.Bind("Controls", "ContractsHudOffset", 0f, new ConfigDescription("Moves the contracts list (bottom right) up by this many pixels (1080p layout), e.g. if another mod's HUD sits there.", new AcceptableValueRange<float>(0f, 600f)));
          // The description names the fallback behaviour. The entry itself holds only text.
          UiFont = c.Bind("Controls", "UiFont", "auto", "Menu font: 'auto' uses the game's font when possible, else Bahnschrift/Impact. Or type any installed font name.");
          UiSounds = c.Bind("Controls", "UiSounds", true, "Play the game's menu hover/click sounds in the mod menu.");
          HoverSoundMs = c.Bind("Controls", "HoverSoundMs", 70f, new ConfigDescription("Mod menu: at most one hover / navigation sound every this many milliseconds (a new one replaces the last, never stacks).", new AcceptableValueRange<float>(20f, 500f)));
          // Debug entries log on a timer when switched on and default to false.
          UiDiagnostics = c.Bind("Debug", "UiDiagnostics", false, "Logs a timed profile of the mod's UI every 10s as [ui]: frame time, memory and garbage collections, OnGUI passes, UI sounds played / rate-limited, AudioSource and GameObject counts.");
          // The field name and the file key differ. The key TextSizePreset keeps a value written
          // under that name.
          UiTextSize = c.Bind("Controls", "TextSizePreset", TextSize.Medium, "Old setting, replaced by UiTextScale (kept so an older choice carries over).");
          // Bound before the carry-over check below, which reads and writes it.
          UiTextScale = c.Bind("Controls", "UiTextScale", 1f, new ConfigDescription("Text size of the mod's menus and HUD, on top of the automatic sizing to your screen (0.75 = 75%, 2 = 200%). Also in the Controls tab.", new AcceptableValueRange<float>(0.75f, 2f)));
          ReducedEffects = c.Bind("Controls", "ReducedEffects", false, "For weaker PCs: no menu button animation, slower HUD refresh. Gameplay is unchanged.");
          // Stored as Notifications/HealingFeedback. The enum value names in the description are
          // the ones BepInEx writes to the file.
          HealFeedback = c.Bind("Notifications", "HealingFeedback", HealFeedbackLevel.Standard, "Off / Minimal (green glow on the health display) / Standard (glow + one \"+X HP\" number; pop-ups for teammate heals, big heals and revives) / Detailed (also a pop-up per healing source). Personal, never synced.");
          HealSounds = c.Bind("Notifications", "HealingSounds", true, "A short, quiet sound when a teammate heals or revives you. Small and over-time heals are always silent.");
          // Integer range check: values outside 5 to 100 are reset by Migrate to 25.
          LargeHealThreshold = c.Bind("Notifications", "LargeHealThreshold", 25, new ConfigDescription("An instant heal of at least this many HP gets a pop-up (Standard).", new AcceptableValueRange<int>(5, 100)));
          PopupsEnabled = c.Bind("Notifications", "Enabled", true, "Show the small notifications above your class / XP meter.");
          PopupXp = c.Bind("Notifications", "XpGains", true, "XP gains, with their source.");
          PopupLevel = c.Bind("Notifications", "LevelUps", true, "Level ups and points earned.");
          PopupLoot = c.Bind("Notifications", "Loot", true, "Gear found, rarity upgrades, appraisals.");
          PopupContracts = c.Bind("Notifications", "Contracts", true, "New and completed contracts.");
          PopupPerks = c.Bind("Notifications", "Perks", true, "Perk picks and unlocks.");
          PopupOther = c.Bind("Notifications", "Other", true, "Mod shop purchases and other small notices.");
          PopupCurrency = c.Bind("Notifications", "Currency", true, "Currency earned (and gifts).");
          PopupResearch = c.Bind("Notifications", "Research", true, "Research Data earned and research projects finished.");
          PopupDuration = c.Bind("Notifications", "Duration", 2.5f, new ConfigDescription("Seconds each notification stays.", new AcceptableValueRange<float>(1f, 8f)));
          PopupMaxStack = c.Bind("Notifications", "MaxStack", 5, new ConfigDescription("Most notifications shown at once.", new AcceptableValueRange<int>(1, 8)));
          // Carry-over from the retired preset. It runs only when the preset is not Medium and the
          // scale still equals 1 (Mathf.Approximately absorbs float noise from the file). A user
          // who already set a scale keeps it.
          if (UiTextSize.Value != TextSize.Medium && Mathf.Approximately(UiTextScale.Value, 1f))
          {
              // Converts the enum choice through TextSizes.Scale. The stored scale now replaces
              // the preset as the setting in effect.
              UiTextScale.Value = TextSizes.Scale(UiTextSize.Value);
              // Resetting to Medium makes the condition above false on every later start, so the
              // conversion runs at most once per file.
              UiTextSize.Value = TextSize.Medium;
          }
          // FitTextToBoxes and MaxTextGrow work together: with fitting off, the grow limit is
          // described as having no effect.
          FitTextToBoxes = c.Bind("Controls", "FitTextToBoxes", true, "Text inside boxes (class cards, perks, skill nodes, gear) grows to fill spare room and shrinks when space is tight. Off = fixed size, only shrinking when it wouldn't fit.");
          MaxTextGrow = c.Bind("Controls", "MaxTextGrow", 1.35f, new ConfigDescription("How much text in boxes may grow when there's room (1.35 = up to 35% bigger).", new AcceptableValueRange<float>(1f, 2f)));
          // Keyboard menu keys. Tab, Shift+Tab and 1-4 for main tabs are described as fixed and
          // have no entries here.
          MenuConfirmKey = c.Bind("Controls", "MenuConfirm", KeyCode.Return, "Menu: select / confirm.");
          MenuBackKey = c.Bind("Controls", "MenuBack", KeyCode.Escape, "Menu: back one level (cancel, then tab bar, then close).");
          // Q and E move between sub-tabs. They are separate from the controller's lb/rb and lt/rt
          // entries.
          MenuTabLeftKey = c.Bind("Controls", "MenuTabLeft", KeyCode.Q, "Menu: previous sub-tab (inside Character, Loot, Run or Options). Tab / Shift+Tab and 1-4 switch the main tabs.");
          MenuTabRightKey = c.Bind("Controls", "MenuTabRight", KeyCode.E, "Menu: next sub-tab (inside Character, Loot, Run or Options). Tab / Shift+Tab and 1-4 switch the main tabs.");
          MenuSecondaryKey = c.Bind("Controls", "MenuSecondary", KeyCode.R, "Menu: the selected item's extra action (shown in the prompts).");
          // HumKey and HandOffKey default to C and J. A file below format 4 that still holds H or
          // G for them is moved to these defaults by Migrate.
          HumKey = c.Bind("Controls", "HumKey", KeyCode.C, "Herald: hold to hum (builds Inspire without a microphone, more slowly).");
          HandOffKey = c.Bind("Controls", "HandOffKey", KeyCode.J, "Quartermaster: give the item you're holding to the teammate you're looking at.");
          MimicSwapKey = c.Bind("Controls", "MimicSwapKey", KeyCode.U, "Mimic (Dual Memory): switch between your two copied abilities.");
          CartFollowKey = c.Bind("Controls", "CartFollowKey", KeyCode.N, "Cartwright: turn Loyal Cart's following on / off (off: the cart parks and stays a normal cart until you turn it back on).");
          PadHumButton = c.Bind("Controller", "HumButton", "down", "Herald: hold to hum.");
          PadCartFollowButton = c.Bind("Controller", "CartFollowButton", "up", "Cartwright: turn Loyal Cart's following on / off.");
          PadHandOffButton = c.Bind("Controller", "HandOffButton", "left", "Quartermaster: hand off the held item.");
          PadMimicSwapButton = c.Bind("Controller", "MimicSwapButton", "right", "Mimic: switch copied ability.");
          HeraldVoiceThreshold = c.Bind("Controls", "HeraldVoiceThreshold", 0.03f, new ConfigDescription("Herald: how loud your microphone must be to count as talking (quiet hiss below this is ignored).", new AcceptableValueRange<float>(0.005f, 0.3f)));
          // F also defaults for AbilityKey, and X also for SalvageKey and NoticeDismissKey. The
          // descriptions tie these to particular tabs or to the closed menu.
          MenuAttrConfirmKey = c.Bind("Controls", "AttributesConfirm", KeyCode.F, "Class, Attributes and Perks tabs: confirm that tab's pending changes (works from anywhere on the tab).");
          MenuAttrResetKey = c.Bind("Controls", "AttributesReset", KeyCode.X, "Class, Attributes and Perks tabs: clear that tab's pending changes (back to the confirmed state).");
          PadAttrConfirmButton = c.Bind("Controller", "AttributesConfirm", "y", "Class, Attributes and Perks tabs: confirm that tab's pending changes.");
          // The description says x is shared with the secondary action: PadSecondaryButton's
          // default is also x, and the talent case decides which one acts.
          PadAttrResetButton = c.Bind("Controller", "AttributesReset", "x", "Class, Attributes and Perks tabs: clear that tab's pending changes. (Shares X with the secondary action: on a talent with pending points, X takes one point back instead.)");
          PadConfirmButton = c.Bind("Controller", "MenuConfirm", "a", "Menu: select / confirm.");
          PadBackButton = c.Bind("Controller", "MenuBack", "b", "Menu: back one level.");
          PadTabLeftButton = c.Bind("Controller", "MenuTabLeft", "lb", "Menu: previous sub-tab.");
          PadTabRightButton = c.Bind("Controller", "MenuTabRight", "rb", "Menu: next sub-tab.");
          PadMainTabLeftButton = c.Bind("Controller", "MenuMainTabLeft", "lt", "Menu: previous main tab (Character, Loot, Run, Options).");
          PadMainTabRightButton = c.Bind("Controller", "MenuMainTabRight", "rt", "Menu: next main tab (Character, Loot, Run, Options).");
          PadSecondaryButton = c.Bind("Controller", "MenuSecondary", "x", "Menu: the selected item's extra action.");
          // Controller search button, default ls. The keyboard shortcuts it mentions (/ and
          // Ctrl+F) have no entries here.
          PadSearchButton = c.Bind("Controller", "SearchButton", "ls", "Menu: jump to the search box on the Host tab and the Guide (opens the on-screen keyboard). Keyboard: / or Ctrl+F.");
          // Combination syntax: button names joined with '+'. The string is stored unchecked.
          PadMenuButton = c.Bind("Controller", "MenuButton", "select", "Controller button(s) to hold to open/close the menu. Names: a b x y lb rb lt rt start select ls rs up down left right. Combine with +, e.g. lb+select.");
          // Plain float with no range. Negative values are kept by Migrate.
          PadMenuHoldSeconds = c.Bind("Controller", "MenuHoldSeconds", 0.5f, "How long to hold MenuButton (0 = instant).");
          // Default lb+rb is a two-button combination. It shares lb with PadTabLeftButton and
          // several lb+ combinations below.
          PadAbilityButton = c.Bind("Controller", "AbilityButton", "lb+rb", "Controller button(s) for your active ability, e.g. lb+rb or rs.");
          PadUseXInput = c.Bind("Controller", "UseXInput", true, "Read Xbox controllers directly through Windows (works even if the game ignores controllers). Turn off only if your controller acts strangely.");
          // Integer range 5 to 100. A file holding 3 is reset to 30.
          MaxLevel = c.Bind("Leveling", "MaxLevel", 30, new ConfigDescription("Class level cap.", new AcceptableValueRange<int>(5, 100)));
          // No range on the base or slope. SlowerLeveling compares the stored pair against its
          // old-curve table and the format-5 step checks for 30/12, so editing these defaults
          // changes what those steps move values to.
          XpCurveBase = c.Bind("Leveling", "XpCurveBase", 80, "XP to next level = XpCurveBase + XpCurvePerLevel x level + XpCurveSquare x level squared. (Normal difficulty; 130 before 1.0.55.)");
          XpCurvePerLevel = c.Bind("Leveling", "XpCurvePerLevel", 65, "See XpCurveBase. (Normal difficulty; 60 before 1.0.55.)");
          XpCurveSquare = c.Bind("Leveling", "XpCurveSquare", 1.2f, new ConfigDescription("See XpCurveBase: makes later class levels take noticeably longer than early ones (Normal difficulty; new in 1.0.55).", new AcceptableValueRange<float>(0f, 10f)));
          // Range 0 to 500. The description lists which bonuses fall inside this cap and which sit
          // outside it.
          MaxXpBonus = c.Bind("Leveling", "MaxXpBonus", 75f, new ConfigDescription("Cap (%) on all XP bonuses together: perks, gear, attributes, class passives, streak, chapter, crew, map modifiers and gear like the Ledger of Debts. Not capped: the difficulty's XpMultiplier and the catch-up bonus for players behind the team.", new AcceptableValueRange<float>(0f, 500f)));
          PointsPerLevel = c.Bind("Leveling", "PointsPerLevel", 1, "Skill points gained per level.");
          // No range. The described 0 turns the bonus point off.
          BonusPointEvery = c.Bind("Leveling", "BonusPointEvery", 10, "Extra skill point every N levels (0 = off).");
          XpMultiplier = c.Bind("Leveling", "XpMultiplier", 1.0f, "Global XP multiplier (the difficulty's; outside the MaxXpBonus cap).");
          // Defaults here are the targets SlowerLeveling writes: 15 for kill, 18 for extraction,
          // 70 for level complete, 50 for revive. It casts DefaultValue to int, so these must stay
          // int entries.
          KillXp = c.Bind("XP Sources", "KillXp", 15, "XP per enemy kill near you, multiplied by enemy tier (1-3).");
          // Field ExtractionXp is stored as ExtractionXpFirst.
          ExtractionXp = c.Bind("XP Sources", "ExtractionXpFirst", 18, "XP for every player for the first extraction point completed in a level.");
          ExtractionXpFalloff = c.Bind("XP Sources", "ExtractionXpFalloff", 0.75f, "Each further extraction in the same level gives this much of the previous one (0.75 = 75%).");
          // Floor as a share of the first extraction, 0.40 by default, with no range attached.
          ExtractionXpFloor = c.Bind("XP Sources", "ExtractionXpFloor", 0.40f, "Extraction XP never drops below this share of the first one (0.4 = 40%).");
          LevelCompleteXp = c.Bind("XP Sources", "LevelCompleteXp", 70, "XP for every player when a level is completed.");
          ReviveXp = c.Bind("XP Sources", "ReviveXp", 50, "XP when a teammate is revived near you.");
          KillShareRadius = c.Bind("XP Sources", "KillShareRadius", 25f, "Kills within this many meters of you count for you.");
          ReviveShareRadius = c.Bind("XP Sources", "ReviveShareRadius", 15f, "Revives within this many meters of you count for you.");
          // Rules entry. The description ties it to the death-save items.
          LethalFalls = c.Bind("Rules", "LethalFalls", true, "Falling off the level kills (vanilla just returns you to the truck). A death save (Second Chance, Phoenix Plate, Last Stand) catches the fall and uses its charge; you go back to the truck at 1 HP.");
          // First of the Classes entries. Most class numbers carry a range, so Migrate resets
          // out-of-range edits.
          TriageRange = c.Bind("Classes", "TriageRange", 30f, new ConfigDescription("Medic (Field Triage): range (m) of the health bars over teammates' heads (talents can add more). The team list shows everyone.", new AcceptableValueRange<float>(5f, 120f)));
          // Range 0 to 100 percent, default 50.
          RestorerMaxPercent = c.Bind("Classes", "RestorerMaxPercent", 50f, new ConfigDescription("Restorer: the most of a valuable's lost value that can ever be won back (%, all sources together; never above its original value).", new AcceptableValueRange<float>(0f, 100f)));
          ScavengerFindsPerLevel = c.Bind("Classes", "ScavengerFindsPerLevel", 6, new ConfigDescription("Scavenger: most valuables one Scavenger can turn up per level (Keen Eye and Rummage together; talents add a few).", new AcceptableValueRange<int>(0, 30)));
          ScavengerFindValue = c.Bind("Classes", "ScavengerFindValue", 50f, new ConfigDescription("Scavenger: what a find is worth, as % of the item's normal value (talents add more, up to 100).", new AcceptableValueRange<float>(10f, 100f)));
          ScavengerFragility = c.Bind("Classes", "ScavengerFragility", 150f, new ConfigDescription("Scavenger: finds lose this % of the normal value per hit (150 = 1.5x as fragile; talents reduce it).", new AcceptableValueRange<float>(100f, 300f)));
          InsurerMaxCover = c.Bind("Classes", "InsurerMaxCover", 25f, new ConfigDescription("Insurer: cap on Coverage (% of lost value paid back as team Scrap).", new AcceptableValueRange<float>(0f, 50f)));
          // Range 0 to 100 m, default 20.
          InsurerPolicyDistance = c.Bind("Classes", "InsurerPolicyDistance", 20f, new ConfigDescription("Insurer: a Policy only pays if the item was carried / moved this far (m) after tagging and then destroyed by a monster, hazard, fall or explosion - never by a player.", new AcceptableValueRange<float>(0f, 100f)));
          LookoutPingCooldown = c.Bind("Classes", "LookoutPingCooldown", 4f, new ConfigDescription("Lookout: seconds between alerts from the same Watchpost.", new AcceptableValueRange<float>(1f, 30f)));
          ShepherdMaxDelay = c.Bind("Classes", "ShepherdMaxDelay", 3.0f, new ConfigDescription("Shepherd: cap on Calm Presence (seconds before monsters react to teammates near the Shepherd).", new AcceptableValueRange<float>(0f, 6f)));
          GrapplerSmallMass = c.Bind("Classes", "GrapplerSmallMass", 4f, new ConfigDescription("Grappler: what counts as a small item (kg, the item's physics mass) for Long Reach and Hook (talents add a few kg).", new AcceptableValueRange<float>(0.5f, 20f)));
          GrapplerYankGuard = c.Bind("Classes", "GrapplerYankGuard", 1.5f, new ConfigDescription("Grappler: seconds a yanked item can't break (0 = it takes impact damage normally).", new AcceptableValueRange<float>(0f, 6f)));
          HookPullSpeed = c.Bind("Classes", "HookPullSpeed", 12f, new ConfigDescription("Grappler: Hook pull speed (m/s) at full strength; it eases in and slows near the end.", new AcceptableValueRange<float>(4f, 30f)));
          HookMaxClimb = c.Bind("Classes", "HookMaxClimb", 3f, new ConfigDescription("Grappler: how far above the spot the line hits Hook looks for a ledge top to stand on (m).", new AcceptableValueRange<float>(0.5f, 6f)));
          HookDebug = c.Bind("Debug", "HookDebug", false, "Grappler Hook: draws the aim ray, hit point, ledge top and path (green = OK, red = refused) for a few seconds and logs each step as [hook].");
          ForceWaitTimeouts = c.Bind("Debug", "ForceWaitTimeouts", false, "For testing: every wait RepoRPG has (answers from the host, a late joiner's level building) gives up almost at once, to check the game carries on without it.");
          ContractDebug = c.Bind("Debug", "ContractDebug", false, "Logs every step of a contract completing and being paid, as [contracts] with a timestamp (ms) and frame number.");
          TriageDebug = c.Bind("Debug", "TriageDebug", false, "Medic Field Triage: logs every 3 s as [triage] each step of the health bars over teammates (class check, settings, health from the host, avatars found, camera, each teammate's screen position, distance and why it's hidden).");
          // Helper types bind their own entries on the same file here, before Migrate runs.
          // Entries bound after the constructor would miss Migrate's validity pass.
          EffectsPrefs.Bind(c);
          // Same as the line above, for HookCfg's entries.
          HookCfg.Bind(c);
          RummageSeconds = c.Bind("Classes", "RummageSeconds", 4f, new ConfigDescription("Scavenger: how long Rummage takes (standing still).", new AcceptableValueRange<float>(1f, 10f)));
          EchoSound = c.Bind("Classes", "EchoSound", true, "Ventriloquist: play the Echo's muffled stand-in noise at the beacon (made from game-style noise, never anyone's real voice). Off = the ring only. No real audio is ever recorded or sent.");
          ThreatLabels = c.Bind("Classes", "ThreatLabels", true, "Lookout (Spotter): show monster names and threat over their heads.");
          // Host-side percentage, 0 to 100, default 0. Described as the free-shot setting.
          OverclockBatteryCost = c.Bind("Classes", "OverclockBatteryCost", 0f, new ConfigDescription("Host: Gunsmith Overclock (and a Mimic's copy) - battery a shot costs while it lasts (% of normal; 0 = free shots).", new AcceptableValueRange<float>(0f, 100f)));
          ScanMarkers = c.Bind("Classes", "ScanMarkers", true, "Appraisal Scan: a marker on each tracked valuable (value, distance, floor), through walls, while the scan lasts.");
          ScanOutlines = c.Bind("Classes", "ScanOutlines", true, "Appraisal Scan: tracked valuables are highlighted through walls in their rarity colour (off with Reduced effects too).");
          // Range 0 to 10 s. The default 0 means no linger beyond the scan.
          ScanLingerSeconds = c.Bind("Classes", "ScanLingerSeconds", 0f, new ConfigDescription("Appraisal Scan: seconds tracked items stay marked after the scan ends (talents can add more).", new AcceptableValueRange<float>(0f, 10f)));
          ShareScanMarkers = c.Bind("Classes", "ShareScanMarkers", false, "Appraisal Scan: teammates near the Appraiser see the same markers.");
          ShareScanRange = c.Bind("Classes", "ShareScanRange", 15f, new ConfigDescription("Appraisal Scan: how near (m) a teammate must be to get shared markers.", new AcceptableValueRange<float>(2f, 60f)));
          ScanCopyRange = c.Bind("Classes", "ScanCopyRange", 70f, new ConfigDescription("Appraisal Scan copied by a Mimic: % of the range (it also tracks fewer items, by its copy strength).", new AcceptableValueRange<float>(10f, 100f)));
          // Integer range 1 to 10, so at least one charge is always configured.
          ResupplyCharges = c.Bind("Classes", "ResupplyCharges", 2, new ConfigDescription("Quartermaster: Resupply uses per level (refilled when a level starts). Talents can add one.", new AcceptableValueRange<int>(1, 10)));
          ResupplyRestorePercent = c.Bind("Classes", "ResupplyRestorePercent", 50f, new ConfigDescription("Quartermaster: how much of each battery Resupply restores (% of a full battery).", new AcceptableValueRange<float>(5f, 100f)));
          ResupplyMaxRestorePercent = c.Bind("Classes", "ResupplyMaxRestorePercent", 80f, new ConfigDescription("Quartermaster: cap on Resupply's restore with every talent (% of a full battery).", new AcceptableValueRange<float>(5f, 100f)));
          // Stays false unless changed. The price and step entries bound next are described as
          // applying only to this paid mode.
          ResupplyBuyWithScrap = c.Bind("Classes", "ResupplyBuyWithScrap", false, "Quartermaster: once Resupply is out of charges, it can still be used by paying the Quartermaster's own Scrap (price rises each time that level).");
          ResupplyScrapPrice = c.Bind("Classes", "ResupplyScrapPrice", 20, new ConfigDescription("Quartermaster: Scrap price of the first paid Resupply in a level.", new AcceptableValueRange<int>(0, 1000)));
          ResupplyScrapPriceStep = c.Bind("Classes", "ResupplyScrapPriceStep", 15, new ConfigDescription("Quartermaster: how much the paid Resupply price rises after each paid use that level.", new AcceptableValueRange<int>(0, 1000)));
          // Integer range 1 to 5, default 1.
          BetUsesPerLevel = c.Bind("Classes", "BetUsesPerLevel", 1, new ConfigDescription("Gambler: Double or Nothing uses per level (refilled when a level starts). Talents and blessings can add one.", new AcceptableValueRange<int>(1, 5)));
          BetTimerSeconds = c.Bind("Classes", "BetTimerSeconds", 150f, new ConfigDescription("Gambler: seconds to extract the marked valuable before the bet is lost.", new AcceptableValueRange<float>(30f, 600f)));
          BetArmSeconds = c.Bind("Classes", "BetArmSeconds", 20f, new ConfigDescription("Gambler: the bet only pays once it has been live this long (no instant payout from marking next to an extraction).", new AcceptableValueRange<float>(0f, 120f)));
          BetMinMultiplier = c.Bind("Classes", "BetMinMultiplier", 1.5f, new ConfigDescription("Gambler: value multiplier for a bet that took no risk at all.", new AcceptableValueRange<float>(1f, 5f)));
          BetMaxMultiplier = c.Bind("Classes", "BetMaxMultiplier", 3f, new ConfigDescription("Gambler: value multiplier at full risk (talents and blessings can add a little).", new AcceptableValueRange<float>(1f, 6f)));
          BetLossPercent = c.Bind("Classes", "BetLossPercent", 50f, new ConfigDescription("Gambler: a lost bet costs this % of the valuable's value, in Scrap.", new AcceptableValueRange<float>(0f, 200f)));
          // A percentage of the Gambler's own Scrap, range 0 to 100.
          BetLossCapPercent = c.Bind("Classes", "BetLossCapPercent", 30f, new ConfigDescription("Gambler: one lost bet never takes more than this % of the Gambler's Scrap (and Scrap never goes below 0).", new AcceptableValueRange<float>(0f, 100f)));
          BetLureRadius = c.Bind("Classes", "BetLureRadius", 12f, new ConfigDescription("Gambler: the marked valuable hums, pulling in monsters from this far (m).", new AcceptableValueRange<float>(0f, 40f)));
          BetLureEvery = c.Bind("Classes", "BetLureEvery", 6f, new ConfigDescription("Gambler: seconds between hums.", new AcceptableValueRange<float>(1f, 60f)));
          BetDangerForMax = c.Bind("Classes", "BetDangerForMax", 30f, new ConfigDescription("Gambler: danger needed for the full multiplier (1 per second a monster is within 10m of the valuable, 1 per 5 HP the Gambler loses while it's marked; time alone gives up to half).", new AcceptableValueRange<float>(1f, 500f)));
          // Range 0 to 99, so a valid file can never configure full immunity through this cap.
          MaxTotalDamageReduction = c.Bind("Rules", "MaxTotalDamageReduction", 85f, new ConfigDescription("Cap (%) on damage reduction from everything together: passives, gear, attributes, perks, abilities and allies' auras. (Phase Out's immunity is separate.)", new AcceptableValueRange<float>(0f, 99f)));
          MaxActiveDamageReduction = c.Bind("Rules", "MaxActiveDamageReduction", 80f, new ConfigDescription("Cap (%) on the damage reduction of an ability's buff after Ability Power (e.g. Iron Wall).", new AcceptableValueRange<float>(0f, 99f)));
          MaxSpeedBonus = c.Bind("Rules", "MaxSpeedBonus", 100f, new ConfigDescription("Cap (%) on the total walk / sprint speed bonus from every source together.", new AcceptableValueRange<float>(0f, 500f)));
          // Range 1 to 10. It is distinct from BetMaxMultiplier's 1 to 6 range.
          MaxBetMultiplier = c.Bind("Rules", "MaxBetMultiplier", 3.5f, new ConfigDescription("Cap on Double or Nothing's multiplier after every talent and blessing.", new AcceptableValueRange<float>(1f, 10f)));
          AllowRespec = c.Bind("Rules", "AllowRespec", true, "Allow refunding all skill points for free.");
          ShopClassReminder = c.Bind("Classes", "ShopClassReminder", true, "In the shop, remind players who haven't picked a class yet with a pop-up.");
          AllowClassSwitchInLevel = c.Bind("Rules", "AllowClassSwitchInLevel", false, "No longer used: classes are picked only in the lobby and the shop level.");
          // No range here, unlike MaxTotalDamageReduction and MaxActiveDamageReduction. Migrate
          // leaves any number in place.
          MaxDamageReduction = c.Bind("Rules", "MaxDamageReduction", 70f, "Cap (%) on permanent damage reduction from passives + skills. Active abilities can exceed it.");
          MaxDodgeChance = c.Bind("Rules", "MaxDodgeChance", 50f, "Cap (%) on dodge chance.");
          MaxCooldownReduction = c.Bind("Rules", "MaxCooldownReduction", 60f, "Cap (%) on cooldown reduction.");
          MaxHeldItemProtection = c.Bind("Rules", "MaxHeldItemProtection", 70f, "Cap (%) on how much less value an item loses when it gets damaged while you hold it (Hauler talents).");
          MaxAppraiseBonus = c.Bind("Rules", "MaxAppraiseBonus", 40f, "Cap (%) on how much value an Appraiser adds to each valuable in their aura.");
          // No range. Described with 1 as neutral and 0 as off.
          StaminaRegenBonusScale = c.Bind("Rules", "StaminaRegenBonusScale", 1f, "Multiplier on every stamina regen bonus (perks, attributes, gear, talents, Power Link). 1 = as described; 0 = off. Bonuses only apply while the game itself is recharging stamina.");
          MaxStaminaRegenBonus = c.Bind("Rules", "MaxStaminaRegenBonus", 20f, "Cap on the total extra stamina per second from regen bonuses.");
          MaxStaminaBonus = c.Bind("Rules", "MaxStaminaBonus", 100f, new ConfigDescription("Cap (%) on the total max stamina bonus from every source together (perks, attributes, gear, talents, sets).", new AcceptableValueRange<float>(0f, 500f)));
          MaxStaminaDrainReduction = c.Bind("Rules", "MaxStaminaDrainReduction", 60f, new ConfigDescription("Cap (%) on how much less stamina sprinting / carrying costs, from every source together. (Featherlight's free first seconds of a sprint are separate.)", new AcceptableValueRange<float>(0f, 100f)));
          // Range 0 to 100 percent of the game's sprint cost, default 40.
          MinSprintDrain = c.Bind("Rules", "MinSprintDrain", 40f, new ConfigDescription("Floor (% of vanilla) for the sprint stamina cost after everything - RepoRPG's effects and upgrade mods (MoreUpgrades' Sprint Usage) together - so sprinting always costs something. (Featherlight's free first seconds are separate.) 0 = no floor.", new AcceptableValueRange<float>(0f, 100f)));
          // Rules entry, true by default and host-side per its description.
          FixDoubleSharedUpgrades = c.Bind("Rules", "FixDoubleSharedUpgrades", true, "Host: when one upgrade purchase gives a player more than one level (it's shared by more than one mod: the game, MoreUpgrades' team setting, a shared-upgrades mod), keep one level and log which mods share it.");
          StaminaDebug = c.Bind("Debug", "StaminaDebug", false, "Logs every 2 s while you sprint, as [stamina]: max and current stamina, the measured drain per second, the drain the game uses, every stamina bonus and its cap, the regen bonus and the frame rate.");
          MaxShieldWall = c.Bind("Rules", "MaxShieldWall", 35f, "Cap (%) on Juggernaut Shield Wall damage reduction for allies.");
          MaxStabilize = c.Bind("Rules", "MaxStabilize", 50f, "Cap (%) on Medic Stabilize damage reduction for low-HP allies.");
          MaxScarTissue = c.Bind("Rules", "MaxScarTissue", 30f, "Cap (%) on Survivor Scar Tissue damage reduction.");
          MaxMarkDamage = c.Bind("Rules", "MaxMarkDamage", 60f, "Cap (%) on extra damage Warden-Marked enemies take.");
          MaxNoiseReduction = c.Bind("Rules", "MaxNoiseReduction", 40f, "Cap (%) on how much quieter Stealth (and gear) can make a player.");
          MaxScrapBonus = c.Bind("Rules", "MaxScrapBonus", 25f, "Cap (%) on the Fortune bonus on top of a player's currency share.");
          // Healing caps carry no ranges, so Migrate does not touch them.
          MaxHealthRegen = c.Bind("Healing", "MaxHealthRegen", 0.6f, "Cap on your HP regeneration per second from all sources.");
          RegenDelay = c.Bind("Healing", "RegenDelay", 6f, "Seconds after taking damage before regeneration starts again.");
          MaxAllyHealPerPulse = c.Bind("Healing", "MaxAllyHealPerPulse", 3f, "Cap on HP a healing aura gives each ally every 3 seconds.");
          MaxHealOnKill = c.Bind("Healing", "MaxHealOnKill", 20f, "Cap on HP healed when an enemy dies near you.");
          MaxLifesteal = c.Bind("Healing", "MaxLifesteal", 3f, "Cap on HP healed per weapon hit.");
          MaxReviveHeal = c.Bind("Healing", "MaxReviveHeal", 35f, "Cap on bonus HP given to an ally revived near you.");
          MaxExtractionHeal = c.Bind("Healing", "MaxExtractionHeal", 25f, "Cap on HP healed when an extraction point completes.");
          HealPowerScaling = c.Bind("Healing", "HealPowerScaling", 0.5f, "How much of Ability Power applies to ability heals (1 = all of it, 0.5 = half).");
          AttributePointsPerLevel = c.Bind("RPG", "AttributePointsPerLevel", 2, "Attribute points per class level.");
          // Range-free integer, default 16.
          InventorySize = c.Bind("RPG", "InventorySize", 16, "Gear you can carry; when full, the weakest item is salvaged for XP.");
          GearChanceOnExtraction = c.Bind("RPG", "GearChanceOnExtraction", 35f, "% chance per player to find gear when an extraction point completes.");
          EliteXpMultiplier = c.Bind("RPG", "EliteXpMultiplier", 2, "Kill XP multiplier for Champions (Overlords get one more).");
          ValuableRarity = c.Bind("RPG", "ValuableRarity", true, "Host: valuables roll Common-Legendary and Rare+ ones are worth more.");
          EliteEnemies = c.Bind("RPG", "EliteEnemies", true, "Host: some enemies spawn as elites with modifiers.");
          EliteBaseChance = c.Bind("RPG", "EliteBaseChance", 15f, "% chance an enemy is elite on the first level.");
          EliteChancePerLevel = c.Bind("RPG", "EliteChancePerLevel", 2.5f, "Extra elite % per completed level.");
          EliteMaxChance = c.Bind("RPG", "EliteMaxChance", 50f, "Cap on elite %.");
          ContractsPerLevel = c.Bind("RPG", "ContractsPerLevel", 3, "Not used since 1.0.20: contracts come from the contract board ([Contracts]).");
          // Range-free integer. The description names 0 as off.
          PerkEvery = c.Bind("Perks", "PerkEvery", 5, "Earn a perk pick every N levels of your best class this run (0 = perks off).");
          PerkChoices = c.Bind("Perks", "PerkChoices", 3, "How many perks are offered per pick.");
          CursedPerks = c.Bind("Perks", "CursedPerks", true, "Cursed perks (a strong bonus with a real drawback) can turn up in perk offers. Off: never offered, and cursed perks already owned do nothing.");
          PerkEvolutions = c.Bind("Perks", "Evolutions", true, "Evolving perks: some perks grow into a stronger version after a challenge during the run.");
          PerkTagBonuses = c.Bind("Perks", "TagBonuses", true, "Tag bonuses: owning 3 or 5 perks with the same tag adds a bonus.");
          // Stored as Perks/RerollStep, integer 0 to 500. Contracts/RerollStep further down is a
          // separate entry in another section.
          PerkRerollStep = c.Bind("Perks", "RerollStep", 15, new ConfigDescription("Each perk reroll in the same level costs this much more Scrap (the first costs Shop > PerkRerollScrap).", new AcceptableValueRange<int>(0, 500)));
          AttrMilestones = c.Bind("Attributes", "Milestones", true, "Attribute milestones: 5, 10 and 15 points in an attribute add a bonus (a class's favored attributes reach them a point sooner).");
          AttrPairings = c.Bind("Attributes", "Pairings", true, "Attribute pairings: 8 points in both attributes of a pair adds a combo bonus.");
          AttrMilestoneStrength = c.Bind("Attributes", "MilestoneStrength", 1f, new ConfigDescription("Multiplies every milestone and pairing number.", new AcceptableValueRange<float>(0.25f, 2f)));
          // Stored as Perks/Banishes, 0 to 5. Bound after the attribute entries above it, which
          // does not change anything because order inside the constructor only matters where
          // noted.
          PerkBanishes = c.Bind("Perks", "Banishes", 1, new ConfigDescription("Perks each player can banish per run (a banished perk is never offered again). 0 = off.", new AcceptableValueRange<int>(0, 5)));
          UpgradeXp = c.Bind("RPG", "UpgradeXp", 24, "Mod XP for using a shop upgrade (x1.5 per rarity tier, x2 for your class's favourite upgrades).");
          UpgradeRarity = c.Bind("RPG", "UpgradeRarity", true, "Shop upgrades roll a rarity: Rare+ also give an attribute point, Epic+ gear, Legendary a perk pick.");
          ShopAnywhere = c.Bind("Shop", "ShopAnywhere", false, "Allow mod shop purchases outside the game's shop.");
          ShowPurchases = c.Bind("Shop", "ShowPurchases", true, "Show everyone a message when someone buys something in the mod shop.");
          LogContrast = c.Bind("Debug", "LogContrast", false, "Logs (once each) any mod UI text whose colour fails the contrast minimum (4.5:1 text, 3:1 headings) against the theme's panels.");
          HudDiagnostics = c.Bind("Debug", "HudDiagnostics", false, "Logs what could make the HUD flicker: font texture rebuilds, the HUD hiding / showing, run data reloading, class / theme changes (with counts every 10s), and every change to what the contracts panel draws (frame number, what changed, stack trace), double draws, extra instances and other UI overlapping it. Logs a lot: testing only.");
          AbilityDiagnostics = c.Bind("Debug", "AbilityDiagnostics", false, "Logs every stage of using a class ability (key, checks, what the host was asked, what it did) - for tracking down an ability that does nothing.");
          NetDropPercent = c.Bind("Debug", "NetDropPercent", 0f, new ConfigDescription("Testing only: drops this % of the RepoRPG messages your game receives, to check everything that waits on another player times out cleanly. 0 = off.", new AcceptableValueRange<float>(0f, 100f)));
          // Carts section begins. Follow and Overdrive speeds below are multiples of this value.
          CartSprintSpeed = c.Bind("Carts", "PlayerSprintSpeed", 5f, new ConfigDescription("A player's sprint speed in m/s, used until the host has measured real sprinting (the measured speed is used after that; see CartSpeedLog). Follow and Overdrive speeds are set relative to it.", new AcceptableValueRange<float>(2f, 12f)));
          CartFollowDistance = c.Bind("Carts", "FollowDistance", 2.6f, new ConfigDescription("Loyal Cart: how far behind you (m, from the cart's front) it settles. It slows smoothly as it gets there.", new AcceptableValueRange<float>(1f, 8f)));
          CartFollowCatchUp = c.Bind("Carts", "FollowCatchUp", 0.8f, new ConfigDescription("Loyal Cart: extra speed (m/s) for every meter it is behind the follow distance, on top of matching your speed - the farther behind, the faster.", new AcceptableValueRange<float>(0f, 5f)));
          CartFollowMaxSpeed = c.Bind("Carts", "FollowMaxSpeed", 1.15f, new ConfigDescription("Loyal Cart: top catch-up speed, as a multiple of sprint speed.", new AcceptableValueRange<float>(0.5f, 2f)));
          CartOverdriveSpeed = c.Bind("Carts", "OverdriveSpeed", 1.3f, new ConfigDescription("Cart Overdrive: base driving speed, as a multiple of sprint speed (before talents and ability power).", new AcceptableValueRange<float>(0.5f, 3f)));
          CartAccelTime = c.Bind("Carts", "AccelerationTime", 1f, new ConfigDescription("Seconds a self-driving cart takes to reach full speed (it brakes 1.5x as fast).", new AcceptableValueRange<float>(0.2f, 5f)));
          // Range 0 to 25, matching the description's statement that a full cart keeps at least 75
          // percent of its speed.
          CartLoadPenalty = c.Bind("Carts", "LoadPenalty", 20f, new ConfigDescription("% speed lost with a full load (at most 25%, so a full cart keeps at least 75% of its speed). Scales with the load's mass.", new AcceptableValueRange<float>(0f, 25f)));
          CartFullLoadMass = c.Bind("Carts", "FullLoadMass", 60f, new ConfigDescription("Load mass (the game's mass units) that counts as a full load for LoadPenalty.", new AcceptableValueRange<float>(5f, 500f)));
          CartCornerAngle = c.Bind("Carts", "CornerAngle", 40f, new ConfigDescription("Turns sharper than this (degrees) slow the cart; smaller path adjustments don't.", new AcceptableValueRange<float>(10f, 120f)));
          CartCornerMinSpeed = c.Bind("Carts", "CornerMinSpeed", 45f, new ConfigDescription("% of its speed the cart keeps through the sharpest turns.", new AcceptableValueRange<float>(15f, 100f)));
          // Final speed cap in m/s, range 3 to 20.
          CartMaxSpeed = c.Bind("Carts", "MaxSpeed", 9f, new ConfigDescription("Safety cap (m/s) on any self-driving cart, whatever the talents and ability power, so loads stay in.", new AcceptableValueRange<float>(3f, 20f)));
          CartSpeedBonusCap = c.Bind("Carts", "SpeedBonusCap", 60f, new ConfigDescription("Cap (%) on the Cartwright's cart-speed talents (Teamster, Momentum Cart, Tight Turns...) added to both follow and Overdrive.", new AcceptableValueRange<float>(0f, 200f)));
          CartFollowTrail = c.Bind("Carts", "FollowTrail", true, "Loyal Cart drives along the path you actually walked (same doors, same corners) instead of heading straight for where you are.");
          CartParkBeside = c.Bind("Carts", "ParkBeside", true, "When you stop, Loyal Cart parks beside / behind you wherever there's room - never in a doorway or narrow spot, never next to a monster.");
          CartMakeWay = c.Bind("Carts", "MakeWay", true, "When you walk back toward Loyal Cart it pulls aside to let you past instead of blocking the corridor.");
          CartAvoidMonsters = c.Bind("Carts", "AvoidMonsters", true, "Loyal Cart waits while a monster is near the next stretch of its route (it keeps moving if the monster is already on top of it).");
          CartMonsterRadius = c.Bind("Carts", "MonsterRadius", 4f, new ConfigDescription("How close (m) a monster must be to the cart's route to make it wait.", new AcceptableValueRange<float>(1f, 12f)));
          CartMonsterWaitMax = c.Bind("Carts", "MonsterWaitMax", 8f, new ConfigDescription("Longest it waits for a monster (s) before following anyway.", new AcceptableValueRange<float>(1f, 60f)));
          CartLootAssist = c.Bind("Carts", "LootAssist", true, "When you hold a valuable and stand still, Loyal Cart comes round in front of you so you can drop it in.");
          CartWaitAtExtraction = c.Bind("Carts", "WaitAtExtraction", true, "A cart at an open extraction point stays there while you haul nearby (within ExtractionWaitRange), and follows again when you go farther.");
          CartExtractionWaitRange = c.Bind("Carts", "ExtractionWaitRange", 12f, new ConfigDescription("How far (m) you can go from a cart waiting at an extraction point before it follows you again.", new AcceptableValueRange<float>(0f, 30f)));
          CartDoorwaySpeed = c.Bind("Carts", "DoorwaySpeed", 55f, new ConfigDescription("% of its speed a self-driving cart keeps while lining up for and driving through a doorway or narrow walkway.", new AcceptableValueRange<float>(20f, 100f)));
          // Debug entries for carts, both false by default.
          CartDebugDraw = c.Bind("Debug", "CartDebugDraw", false, "Host: draws each self-driving cart's footprint (cyan), route (green, opening centres yellow), ground probes (green floor, red drop, blue wall beside), side grazes (orange) and blocking hits (red), and logs every reason it stops as [cart stop].");
          CartDoorwayReport = c.Bind("Debug", "CartDoorwayReport", false, "Host: logs every doorway and narrow walkway a self-driving cart passes (gap, clearance each side, speed) and every reason it stops, as [cart doorway], without CartDebugDraw's drawing.");
          // Range 0 to 120 s. The described 0 turns the memory off.
          CartEdgeMemory = c.Bind("Carts", "EdgeMemory", 60f, new ConfigDescription("Seconds a self-driving cart remembers a ledge, step or drop it braked at; a route past a spot met twice is refused meanwhile (0 = off).", new AcceptableValueRange<float>(0f, 120f)));
          CartLeadIn = c.Bind("Carts", "DoorwayLeadIn", 1.2f, new ConfigDescription("How far (m) before a doorway or narrow walkway the route lines the cart up with the opening's centre.", new AcceptableValueRange<float>(0.3f, 3f)));
          CartLookMin = c.Bind("Carts", "LookAheadMin", 1f, new ConfigDescription("Steering look-ahead (m) along the route at low speed; it grows with speed up to LookAheadMax.", new AcceptableValueRange<float>(0.3f, 3f)));
          CartLookMax = c.Bind("Carts", "LookAheadMax", 2.5f, new ConfigDescription("Steering look-ahead (m) at full speed (never below LookAheadMin).", new AcceptableValueRange<float>(0.3f, 5f)));
          CartLookTight = c.Bind("Carts", "LookAheadTight", 0.6f, new ConfigDescription("Steering look-ahead (m) near walls and when lining up to follow a player: shorter keeps corners tight.", new AcceptableValueRange<float>(0.2f, 2f)));
          CartNudge = c.Bind("Carts", "FrameNudge", 0.15f, new ConfigDescription("How far (m) a cart shifts away from a door frame beside it, per hit (two steps at most either way).", new AcceptableValueRange<float>(0.05f, 1f)));
          CartProbeMax = c.Bind("Carts", "ProbeMax", 3f, new ConfigDescription("Longest obstacle check ahead of a self-driving cart (m); it grows with speed up to this.", new AcceptableValueRange<float>(1f, 6f)));
          CartStuckSeconds = c.Bind("Carts", "StuckSeconds", 3f, new ConfigDescription("Seconds without progress before a cart backs up and re-routes (the third time it gives up as stuck).", new AcceptableValueRange<float>(1f, 10f)));
          CartSpeedLog = c.Bind("Debug", "CartSpeedLog", false, "Logs self-driving carts twice a second: target and actual speed, applied velocity change, mass, load, drag, what is slowing it, and measured player speeds. Clients log the speed they see.");
          // Debug integer, 0 to 20000 ms.
          NetDelayMs = c.Bind("Debug", "NetDelayMs", 0, new ConfigDescription("Testing only: delays every RepoRPG message your game receives by this many milliseconds. 0 = off.", new AcceptableValueRange<int>(0, 20000)));
          // False by default. Described as host-only and never synced to clients.
          DebugTools = c.Bind("Debug", "DebugTools", false, "Host only: adds a Debug tab with test tools (XP, levels, gear, elites, money, skip level, class switch, set level, skill points, run any active, simulated deaths, stat breakdown) and logs each ability stage. Never synced to clients.");
          PriceGearCrate = c.Bind("Shop", "GearCrateScrap", 40, "Price in Scrap: random gear, Uncommon or better.");
          SalvageExtraLineScrap = c.Bind("Shop", "SalvageExtraLineScrap", 1, "Salvage: extra Scrap per stat line beyond the rarity's usual count (base Scrap per rarity is salvageScrap in rpg.json).");
          SalvageUniqueScrap = c.Bind("Shop", "SalvageUniqueScrap", 3, "Salvage: extra Scrap for gear with a unique effect.");
          SalvageMaxOfSpent = c.Bind("Shop", "SalvageMaxOfSpent", 50f, new ConfigDescription("Salvage: the part of an item's value bought with Scrap (crates, rerolls, upgrades) pays back at most this % of the Scrap spent - so buying to salvage always loses Scrap.", new AcceptableValueRange<float>(0f, 90f)));
          SalvageGivesXp = c.Bind("Shop", "SalvageGivesXp", true, "Salvage also gives the rarity's salvage XP, as before.");
          PricePremiumCrate = c.Bind("Shop", "PremiumCrateScrap", 100, "Price in Scrap: random gear, Rare or better.");
          PriceGearReroll = c.Bind("Shop", "GearRerollScrap", 30, "Price in Scrap: reroll a gear item's stats (same rarity).");
          PriceGearUpgrade = c.Bind("Shop", "GearUpgradeScrap", 80, "Price in Scrap: reroll a gear item one rarity higher.");
          PricePerkReroll = c.Bind("Shop", "PerkRerollScrap", 30, "Price in Scrap: new perk choices.");
          // Integer range -2 to 3. Negative values take stock slots away, as described.
          ShopRotationSize = c.Bind("Shop", "RotationSize", 0, new ConfigDescription("Gear slots added to (or taken from) each player's rotating stock.", new AcceptableValueRange<int>(-2, 3)));
          ShopPriceMultiplier = c.Bind("Shop", "PriceMultiplier", 1.0f, new ConfigDescription("Multiplies the prices of stock, modules, consumables, services and crates.", new AcceptableValueRange<float>(0.25f, 4f)));
          ShopReputationSpeed = c.Bind("Shop", "ReputationSpeed", 1.0f, new ConfigDescription("Reputation per Scrap spent in the mod shop.", new AcceptableValueRange<float>(0f, 5f)));
          ShopCrates = c.Bind("Shop", "Crates", true, "Sell Mystery Crates.");
          ShopConsumablesPerLevel = c.Bind("Shop", "ConsumablesPerLevel", 3, new ConfigDescription("Different consumables a player can buy per shop visit (1 of each).", new AcceptableValueRange<int>(0, 6)));
          ShopLockFee = c.Bind("Shop", "LockFee", 10, new ConfigDescription("Scrap to lock a stock item so it stays for the next rotation.", new AcceptableValueRange<int>(0, 200)));
          // Stored as Shop/RespecScrap with no range. The description names 0 as free.
          PriceRespec = c.Bind("Shop", "RespecScrap", 20, "Price in Scrap to refund skill or attribute points (0 = free, anywhere).");
          CurrencyName = c.Bind("Currency", "Name", "RPG Scrap", "Full name of the mod's currency.");
          CurrencyShort = c.Bind("Currency", "ShortName", "Scrap", "Short name shown next to amounts.");
          CurrencySymbol = c.Bind("Currency", "Symbol", "S", "One or two characters shown in the currency badge.");
          // Stored as Currency/Percent, 0 to 100. As described, $100 of team money at 100 percent
          // gives 1, so at the default 10 percent $1000 gives 1.
          ScrapPercent = c.Bind("Currency", "Percent", 10f, new ConfigDescription("Bonus currency created when the team earns money, as a % of it ($100 of team money = 1 at 100%). Team money is never reduced.", new AcceptableValueRange<float>(0f, 100f)));
          // Enum entry stored as Currency/SplitMode.
          ScrapSplit = c.Bind("Currency", "SplitMode", ScrapSplitMode.Equal, "Equal: everyone in the game gets the same share. ByContribution: half is shared equally, half by the value of the valuables each player carried out this level.");
          // Stored as Currency/StartingAmount with no range.
          StartingScrap = c.Bind("Currency", "StartingAmount", 0, "Balance for players new to a save (including ones who join mid-run).");
          AllowGifting = c.Bind("Currency", "AllowGifting", false, "Let players give some of their currency to teammates (in the Shop tab).");
          // Internal entries hold menu state the mod writes itself, such as the last tab and the
          // last class viewed.
          GuideSeen = c.Bind("Internal", "GuideSeen", false, "The getting-started guide was shown (set to false to see it again on the next menu open; it's always in the Guide tab).");
          LastTab = c.Bind("Internal", "LastTab", "Class", "The menu tab you had open last (reopened next time).");
          LastClassViewed = c.Bind("Internal", "LastClassViewed", "", "The class you were looking at last in the menu.");
          MenuUndoKey = c.Bind("Controls", "MenuUndo", KeyCode.Z, "Menu: undo the last pending point (Class and Attributes tabs).");
          ReducedMotion = c.Bind("Controls", "ReducedMotion", false, "Accessibility: no tab fades, colour fades or pulsing (Reduced effects also turns these off).");
          ColorblindMode = c.Bind("Controls", "ColorblindMode", false, "Accessibility: things shown by colour also get a letter or shape (rarity letters on markers, status symbols).");
          HudScale = c.Bind("Controls", "HudScale", 1f, new ConfigDescription("Accessibility: size of the bottom-left HUD card (1 = normal), separate from the text size.", new AcceptableValueRange<float>(1f, 1.6f)));
          HudBackgroundOpacity = c.Bind("Interface", "HudBackgroundOpacity", 0.55f, new ConfigDescription("Bottom-left HUD card: how dark its background is (0 = none, 1 = solid).", new AcceptableValueRange<float>(0f, 1f)));
          HudCompact = c.Bind("Interface", "HudCompact", false, "Bottom-left HUD card: compact mode - short status icons, no class status lines.");
          HudCardShow = c.Bind("Interface", "HudCard", HudShow.Always, "Bottom-left HUD card: where it shows - Always, TruckAndShop, LevelsOnly or Never.");
          HudIdentity = c.Bind("Interface", "HudClassAndLevel", true, "HUD card: your class and level.");
          HudScrap = c.Bind("Interface", "HudScrap", true, "HUD card: your Scrap.");
          HudXpBar = c.Bind("Interface", "HudXpBar", true, "HUD card: the XP bar.");
          HudAbility = c.Bind("Interface", "HudAbility", true, "HUD card: the ability row (key, ring and cooldown).");
          HudAbilityName = c.Bind("Interface", "HudAbilityName", true, "HUD card: the ability's name in its row.");
          HudExtraKeys = c.Bind("Interface", "HudExtraKeys", true, "HUD card: your class's extra keys (cart follow, hum, hand off, swap copy) and their state.");
          HudClassLines = c.Bind("Interface", "HudClassLines", HudShow.Always, "HUD card: the class status lines - Always, TruckAndShop, LevelsOnly or Never (never in compact mode).");
          HudContracts = c.Bind("Interface", "HudContracts", HudShow.LevelsOnly, "The contracts panel: where it shows - Always, TruckAndShop, LevelsOnly or Never.");
          HudChipChapter = c.Bind("Interface", "RunChipChapter", true, "Run status line: chapter and next milestone.");
          HudChipStreak = c.Bind("Interface", "RunChipStreak", true, "Run status line: the team streak.");
          HudChipHeat = c.Bind("Interface", "RunChipHeat", true, "Run status line: heat.");
          HudChipAscension = c.Bind("Interface", "RunChipAscension", true, "Run status line: the Ascension level.");
          HudChipCrew = c.Bind("Interface", "RunChipCrew", true, "Run status line: the crew level.");
          HudChipPayout = c.Bind("Interface", "RunChipPayout", true, "Run status line: the payout tier.");
          HudChipMapMod = c.Bind("Interface", "RunChipMapModifier", true, "Run status line: this level's map modifier.");
          HudChipRoute = c.Bind("Interface", "HudChipRoute", true, "HUD card: the route chosen for this level (in levels).");
          HudChipPoints = c.Bind("Interface", "HudChipPoints", true, "HUD card: a chip when you have skill or attribute points to spend.");
          HudChipCatchUp = c.Bind("Interface", "HudChipCatchUp", true, "HUD card: a chip while you get catch-up XP (behind the team's level).");
          // Bound in the Notices section under the key Panel, though the field is named HudAlerts.
          HudAlerts = c.Bind("Notices", "Panel", true, "Action needed: the banner and the compact list above the HUD card. Off keeps the tab badges and a vote's last reminder.");
          HudScanMarkers = c.Bind("Interface", "HudScanMarkers", true, "Appraisal Scan markers on your screen (Classes/ScanMarkers is the host's switch).");
          HudScanOutlines = c.Bind("Interface", "HudScanOutlines", true, "Appraisal Scan outlines on your screen (Classes/ScanOutlines is the host's switch). Costly on weak PCs.");
          HudElementIcons = c.Bind("Interface", "HudElementIcons", true, "Element status icons over monsters.");
          HudThreatLabels = c.Bind("Interface", "HudThreatLabels", true, "Lookout threat labels over monsters on your screen (Classes/ThreatLabels is the host's switch).");
          HudHighlights = c.Bind("Interface", "HudHighlights", true, "The end-of-level highlights card on your screen (Team/Highlights is the host's switch).");
          HudEliteLines = c.Bind("Interface", "HudEliteLines", true, "HUD: a line for each boss, and each elite within 20 m (tier, modifiers, distance).");
          HudBeams = c.Bind("Interface", "HudBeams", true, "Light beams marking class effects in the world (e.g. a Drop Pad or a recall). Costly on weak PCs.");
          // Debug string entry. Empty means no extra probe point.
          HudProbePoint = c.Bind("Debug", "HudProbePoint", "", "HUD probe: one more point to list what is drawn under, as screen percentages \"x,y\" (e.g. 50,25). Empty = none.");
          // The field has the same name as its enum type, so the default must be written as
          // RepoRPG.PerfPreset.Auto to reach the type and not the field.
          PerfPreset = c.Bind("Performance", "Preset", RepoRPG.PerfPreset.Auto, "Visuals preset for slower computers: Auto (picks Low, Medium or High after your first minute in a level), Low, Medium, High, or Custom (set one by one). Only how things look; gameplay is the same.");
          // Written by the mod. Empty means Auto has not chosen yet.
          PerfAutoPicked = c.Bind("Performance", "AutoPicked", "", "The preset Auto picked (managed by the mod; empty = not yet).");
          PerfBarRange = c.Bind("Performance", "HealthBarRange", 60f, new ConfigDescription("Longest distance (m) teammates' health bars show (Medic's Field Triage range applies too).", new AcceptableValueRange<float>(10f, 120f)));
          PerfFxRings = c.Bind("Performance", "FloorRings", 8, new ConfigDescription("Most effect rings on the floor at once (auras, pads, pings).", new AcceptableValueRange<int>(4, 12)));
          PerfProbe = c.Bind("Debug", "PerfProbe", false, "Measures what RepoRPG costs on your computer: once a minute writes BepInEx/config/RepoRPG_perf.txt (frame rate, the mod's own time per frame and where it goes, allocations, heap, network rate) and a summary line to the log.");
          NoticeBanner = c.Bind("Notices", "Banner", true, "Action needed: a banner near the top middle when a vote or choice arrives (then it stays in the compact list until it's done).");
          NoticeListPos = c.Bind("Notices", "ListPosition", NoticeListPosition.AboveHud, "Action needed: where the compact list sits - AboveHud (just above the HUD card), LeftMiddle, or BottomCentre.");
          NoticeSound = c.Bind("Notices", "Sound", true, "Action needed: a short alert sound when a vote or choice arrives (not for reminders).");
          NoticeFinalReminder = c.Bind("Notices", "FinalReminder", true, "Action needed: a vote you dismissed comes back once, with a short reminder, when about 10 seconds are left.");
          NoticeAutoHide = c.Bind("Notices", "AutoHideSeconds", 0f, new ConfigDescription("Action needed: alerts leave the on-screen list after this many seconds (0 = off) and only show as the count on the menu hint and the tab badges. Deadline reminders still come back.", new AcceptableValueRange<float>(0f, 120f)));
          NoticeHideVotes = c.Bind("Notices", "HideVotes", false, "Action needed: don't show team votes in the on-screen list (they stay in the menu, with the tab badge).");
          NoticeHideChoices = c.Bind("Notices", "HideChoices", false, "Action needed: don't show your own choices (rewards, perk picks, class) in the on-screen list.");
          NoticeHideReminders = c.Bind("Notices", "HideReminders", false, "Action needed: don't show minor reminders (unspent skill / attribute points, the class switch) in the on-screen list.");
          NoticeOpenToTab = c.Bind("Notices", "OpenToNotice", true, "Action needed: the menu key opens the menu on the tab that needs you (the most important vote or choice), with it selected.");
          // Enum entry stored as Interface/RunStatusLine, default Always.
          RunLineMode = c.Bind("Interface", "RunStatusLine", RunLineShow.Always, "The run status chips on the bottom-left HUD card (chapter, next milestone, streak, boons, heat, crew, payout, map modifier): Always, TruckAndShop (not in levels), or Never. The full details are in the team panel and Account > Runs.");
          RunSummaryCard = c.Bind("Interface", "RunSummaryCard", false, "A short run summary card for a few seconds when you reach the truck or shop, only when something changed (a new chapter, the threat rating went up, a new boon, more heat, crew level).");
          AbilityRingSeconds = c.Bind("Interface", "AbilityRingTimer", true, "HUD card: the time left in the middle of the ability circle (cooldown, next charge, or the effect running out). Off: a plain ring.");
          AbilityReadySound = c.Bind("Interface", "AbilityReadySound", false, "A quiet sound when your ability (or a charge) is ready again.");
          // Enum entry stored as Interface/ClassTabOpensOn, default Talents.
          ClassTabStart = c.Bind("Interface", "ClassTabOpensOn", ClassTabStartView.Talents, "Class tab: what the right side opens on - Talents (the trees), TalentsWhenPoints (the trees when you have skill points, else as you left it), or Overview (Total Effects). The class column is always shown.");
          MenuClassViewKey = c.Bind("Controls", "MenuClassView", KeyCode.V, "Class tab: switch between the talent trees and Total Effects.");
          PadClassViewButton = c.Bind("Controller", "ClassViewButton", "rs", "Class tab: switch between the talent trees and Total Effects.");
          NoticeCycleKey = c.Bind("Controls", "NoticeCycleKey", KeyCode.O, "Action needed: step through what's waiting (the menu key then opens on it).");
          PadNoticeCycleButton = c.Bind("Controller", "NoticeCycleButton", "lb+b", "Action needed: step through what's waiting.");
          NoticeDismissKey = c.Bind("Controls", "NoticeDismissKey", KeyCode.X, "Action needed: hide the selected alert from the on-screen list (hold: all of them). It stays in the menu; nothing is voted or chosen for you. Only while the menu is closed.");
          PadNoticeDismissButton = c.Bind("Controller", "NoticeDismissButton", "lb+y", "Action needed: hide the selected alert (hold: all of them).");
          Synergies = c.Bind("Team", "Synergies", true, "Team synergies: pairs of classes near each other get a small bonus (table in synergies.json).");
          SynergyRange = c.Bind("Team", "SynergyRange", 15f, new ConfigDescription("Team synergies: how close (m) two partner classes must be.", new AcceptableValueRange<float>(3f, 60f)));
          Highlights = c.Bind("Team", "Highlights", true, "End-of-level highlights card (Most valuable carried, Clutch revive, ...).");
          HighlightCount = c.Bind("Team", "HighlightCount", 4, new ConfigDescription("How many highlights the card shows.", new AcceptableValueRange<int>(1, 6)));
          HighlightSeconds = c.Bind("Team", "HighlightSeconds", 10f, new ConfigDescription("How long the highlights card stays up in the shop (seconds). Each player can hide it early or hold its key to keep it.", new AcceptableValueRange<float>(5f, 30f)));
          CallOuts = c.Bind("Team", "CallOuts", true, "Death heads can call out: a marker teammates can see.");
          CallOutCooldown = c.Bind("Team", "CallOutCooldown", 10f, new ConfigDescription("Seconds between call-outs from one death head.", new AcceptableValueRange<float>(3f, 60f)));
          CallOutMax = c.Bind("Team", "CallOutMax", 3, new ConfigDescription("Call-outs per death.", new AcceptableValueRange<int>(1, 10)));
          ClutchReviveBonus = c.Bind("Team", "ClutchReviveBonus", 60f, new ConfigDescription("Medic / Undertaker: extra revive XP (%) for a revive within 20 s of the death (falls to 20% at 45 s and 0 at 90 s).", new AcceptableValueRange<float>(0f, 200f)));
          CallOutKey = c.Bind("Controls", "CallOutKey", KeyCode.Y, "While you're a death head: call out (a marker your team can see).");
          PadCallOutButton = c.Bind("Controller", "CallOutButton", "left", "While you're a death head: call out.");
          HighlightsKey = c.Bind("Controls", "HighlightsKey", KeyCode.I, "Highlights card in the shop: tap to hide it, hold to keep it up.");
          PadHighlightsButton = c.Bind("Controller", "HighlightsButton", "y", "Highlights card in the shop: tap to hide it, hold to keep it up.");
          SynergyHud = c.Bind("Controls", "SynergyHud", true, "Show 'Synergy: Name' on the HUD while a synergy is on.");
          LobbyRoster = c.Bind("Interface", "LobbyRoster", true, "The class roster in the pre-game lobby (right middle): who picked which class, and who still has to.");
          RosterInShop = c.Bind("Team", "RosterInShop", false, "Host: also show the class roster in the shop level.");
          Nameplates = c.Bind("Interface", "Nameplates", true, "A small tag over each teammate's head with their class and level (\"Courier Lv 7\").");
          NameplateRange = c.Bind("Interface", "NameplateRange", 20f, new ConfigDescription("Nameplate tags: how far away (metres) they show; they fade out toward the edge.", new AcceptableValueRange<float>(5f, 60f)));
          NameplatesThroughWalls = c.Bind("Interface", "NameplatesThroughWalls", false, "Nameplate tags: also show teammates behind walls.");
          BossMarker = c.Bind("Interface", "BossMarker", true, "Mark each boss: a gold ring pulsing at its feet and \"BOSS  Name\" with a health bar above it, seen through walls.");
          BossMarkerRange = c.Bind("Interface", "BossMarkerRange", 60f, new ConfigDescription("Boss marker: how far away (metres) the label shows.", new AcceptableValueRange<float>(10f, 200f)));
          TeamPanel = c.Bind("Interface", "TeamPanel", true, "Hold the team panel key to see every player's class, level and XP.");
          TeamPanelSort = c.Bind("Interface", "TeamPanelSort", TeamSort.Level, "Team panel order: by class level (highest first) or by join order.");
          VotesShowWho = c.Bind("Team", "VotesShowWho", true, "Vote cards show who voted for which option (off: only how many have voted). Team contract votes always show it.");
          TeamPanelKey = c.Bind("Controls", "TeamPanelKey", KeyCode.L, "Hold to show the team panel (every player's class, level and XP).");
          PadTeamPanelButton = c.Bind("Controller", "TeamPanelButton", "lb+x", "Hold to show the team panel.");
          LastGuideTopic = c.Bind("Internal", "LastGuideTopic", "start", "The Guide topic shown last (managed by the mod).");
          // Boss entries begin. The health multipliers are split across player-count buckets,
          // finished later by BossHealth15 and BossHealth20.
          Bosses = c.Bind("Bosses", "Bosses", true, "A named boss (an elite above Overlord) every few levels, with a Legendary drop for every player (Epic when BossLegendaryChance misses).");
          BossEvery = c.Bind("Bosses", "BossEvery", 3, new ConfigDescription("A boss every N levels.", new AcceptableValueRange<int>(1, 20)));
          FirstBossLevel = c.Bind("Bosses", "FirstBossLevel", 3, new ConfigDescription("The first level with a boss (1 = the first level).", new AcceptableValueRange<int>(1, 50)));
          BossModifiers = c.Bind("Bosses", "BossModifiers", 3, new ConfigDescription("Modifiers a boss rolls.", new AcceptableValueRange<int>(1, 5)));
          // Stored as BossHealthSolo. The following entries cover 2-3, 4-6 and 7-10 players, and
          // each is checked against 1 to 10.
          BossHealth1 = c.Bind("Bosses", "BossHealthSolo", 2.0f, new ConfigDescription("Boss effective health with 1 player (x).", new AcceptableValueRange<float>(1f, 10f)));
          BossHealth3 = c.Bind("Bosses", "BossHealth2to3", 2.5f, new ConfigDescription("Boss effective health with 2-3 players (x).", new AcceptableValueRange<float>(1f, 10f)));
          BossHealth6 = c.Bind("Bosses", "BossHealth4to6", 3.0f, new ConfigDescription("Boss effective health with 4-6 players (x).", new AcceptableValueRange<float>(1f, 10f)));
          BossHealth10 = c.Bind("Bosses", "BossHealth7to10", 3.5f, new ConfigDescription("Boss effective health with 7-10 players (x).", new AcceptableValueRange<float>(1f, 10f)));
          BossUniqueChance = c.Bind("Bosses", "BossUniqueChance", 25f, new ConfigDescription("Chance (%) a boss's Legendary drop is a Unique.", new AcceptableValueRange<float>(0f, 100f)));
          StartersGear = c.Bind("Starters", "Gear", true, "Class starter gear: each class gets one small, class-bound Common item once per run (it can't be salvaged for Scrap or rerolled).");
          StartersTools = c.Bind("Starters", "Tools", true, "Class starter tools: Medic, Trickster, Demolitionist and Gunsmith also get a shop item next to them at their first level of the run (25 Scrap instead if the item isn't in the game).");
          ElementsOn = c.Bind("Elements", "Enabled", true, "Elemental weapons: Fire, Shock, Frost, Corrosive and Void from Weapon Module affixes, element modules and shop coatings; statuses on monsters, combos, elite resistances and weaknesses.");
          ElementStrength = c.Bind("Elements", "Strength", 100f, new ConfigDescription("How strong elemental effects are (% of normal: damage, stacks' effect, stun and freeze times).", new AcceptableValueRange<float>(0f, 300f)));
          // Written as RepoRPG.ElementVfx.Full because the field ElementVfx shares its enum type's
          // name.
          ElementVfx = c.Bind("Elements", "Vfx", RepoRPG.ElementVfx.Full, "Elemental visuals: Full (weapon glow and status icons), Reduced (status icons only), Off (status icons only, no glow). Reduced effects also turns the glow off.");
          AscensionOn = c.Bind("Ascension", "Enabled", true, "Ascension: win a run (beat the finale), then replay at higher Ascension levels (up to 20) - each adds a modifier on top of the lower ones, and gives better rewards.");
          AscSource = c.Bind("Ascension", "Source", AscensionSource.Host, "Which Ascension levels the host can pick: Host = up to the host's highest win + 1; Anyone = up to anyone in the lobby's highest win + 1.");
          AscXpPerLevel = c.Bind("Ascension", "XpPerLevel", 4f, new ConfigDescription("Extra XP (%) per Ascension level (outside the XP bonus cap, like the difficulty).", new AcceptableValueRange<float>(0f, 20f)));
          AscScrapPerLevel = c.Bind("Ascension", "ScrapPerLevel", 5f, new ConfigDescription("Extra haul Scrap (%) per Ascension level.", new AcceptableValueRange<float>(0f, 20f)));
          AscDataPerLevel = c.Bind("Ascension", "DataPerLevel", 5f, new ConfigDescription("Extra Research Data (%) per Ascension level.", new AcceptableValueRange<float>(0f, 20f)));
          ResearchOn = c.Bind("Research", "Enabled", true, "Research: earn Research Data in runs (samples, bosses, milestones, some contracts) and spend it on projects that unlock new mechanics for good (kept with your account, never reset by a run).");
          ResearchLobby = c.Bind("Research", "LobbyRule", ResearchLobbyRule.Host, "Lobby-wide unlocks (map features, shop sections, extraction rules...): Host = the host's research decides; Anyone = anything anyone in the lobby has researched.");
          ResearchDataMult = c.Bind("Research", "DataMultiplier", 1f, new ConfigDescription("Research Data from every source (set by the difficulty: Relaxed 0.5, Easy 0.75, Normal 1, Hard 1.35, Brutal 1.75).", new AcceptableValueRange<float>(0f, 5f)));
          ResearchCostScale = c.Bind("Research", "CostScale", 100f, new ConfigDescription("Research project costs (% of normal).", new AcceptableValueRange<float>(10f, 500f)));
          ResearchSampleChance = c.Bind("Research", "SampleChance", 50f, new ConfigDescription("Chance (%) of one more research sample on a level (a third one: more likely deeper in the run and on harder difficulties). Every level has at least SamplesPerLevel.", new AcceptableValueRange<float>(0f, 100f)));
          ResearchSamplesMin = c.Bind("Research", "SamplesPerLevel", 1, new ConfigDescription("Research samples every level has at least (1-3 per level in all).", new AcceptableValueRange<int>(0, 3)));
          MarketOn = c.Bind("Market", "Enabled", true, "The living economy: each valuable category's price moves with what the team extracts (and recovers), shop prices follow what's bought, a market request each level, and market events announced at the shop.");
          MarketVolatility = c.Bind("Market", "Volatility", 1f, new ConfigDescription("How far prices move per level (set by the difficulty: Relaxed 0.5, Easy 0.75, Normal 1, Hard 1.25, Brutal 1.5).", new AcceptableValueRange<float>(0f, 3f)));
          MarketMin = c.Bind("Market", "MinMultiplier", 0.6f, new ConfigDescription("Lowest a category's price can go (x normal).", new AcceptableValueRange<float>(0.2f, 1f)));
          MarketMax = c.Bind("Market", "MaxMultiplier", 1.6f, new ConfigDescription("Highest a category's price can go (x normal).", new AcceptableValueRange<float>(1f, 3f)));
          MarketEventChance = c.Bind("Market", "EventChance", 25f, new ConfigDescription("Chance (%) at each shop visit that a market event is announced (one at a time).", new AcceptableValueRange<float>(0f, 100f)));
          MarketRecovery = c.Bind("Market", "RecoverySpeed", 15f, new ConfigDescription("How much of the way back to normal prices recover each level (%).", new AcceptableValueRange<float>(0f, 100f)));
          MarketRequestScrap = c.Bind("Market", "RequestScrap", 15f, new ConfigDescription("Scrap each player gets when the team fills a market request (scaled by how wanted the category is).", new AcceptableValueRange<float>(0f, 500f)));
          // Enum entry stored as Bosses/KilledBossRespawn.
          BossRespawnRule = c.Bind("Bosses", "KilledBossRespawn", KilledBossRespawn.StayDead, "A killed boss (milestone, named or finale): StayDead = the game's respawn of that monster is blocked for the rest of the level; AsNormalMonster = it comes back as an ordinary monster (no boss modifiers, name or drops). Either way it is never a boss or elite again that level.");
          ElitesStayDead = c.Bind("Bosses", "ElitesStayDead", false, "Apply KilledBossRespawn to killed elites (Champions and Overlords) too.");
          BossDebug = c.Bind("Debug", "BossDebug", false, "Logs every blocked or allowed respawn of a killed boss as [boss].");
          CursedGear = c.Bind("Bosses", "CursedGear", true, "Cursed gear: bosses can drop a cursed item (a strong benefit with a real drawback) for each player, on top of the normal drop. Never from crates, contracts or the shop.");
          CursedDropChance = c.Bind("Bosses", "CursedDropChance", 8f, new ConfigDescription("Chance (%) per player that a boss drops a cursed item (set by the difficulty: Relaxed 3, Easy 4, Normal 8, Hard 12, Brutal 16).", new AcceptableValueRange<float>(0f, 100f)));
          CursedMilestoneBonus = c.Bind("Bosses", "CursedMilestoneBonus", 2f, new ConfigDescription("Extra cursed drop chance (%) per chapter reached (later bosses drop more often).", new AcceptableValueRange<float>(0f, 20f)));
          CursedMilestoneBonusMax = c.Bind("Bosses", "CursedMilestoneBonusMax", 10f, new ConfigDescription("Most extra chance (%) from chapters.", new AcceptableValueRange<float>(0f, 50f)));
          BehaviorAffixChance = c.Bind("Loot", "BehaviorAffixChance", 1f, new ConfigDescription("Multiplies the chance a gear drop has a behavior affix (Uncommon 15%, Rare 30%, Epic 50%, Legendary 60%).", new AcceptableValueRange<float>(0f, 3f)));
          UniqueChance = c.Bind("Loot", "UniqueChance", 100f, new ConfigDescription("Chance (%) a Legendary drop is a Unique (when its slot has one).", new AcceptableValueRange<float>(0f, 100f)));
          AttunementSpeed = c.Bind("Loot", "AttunementSpeed", 1f, new ConfigDescription("Multiplies the attunement points equipped gear earns.", new AcceptableValueRange<float>(0f, 5f)));
          ModuleDropChance = c.Bind("Loot", "ModuleDropChance", 15f, new ConfigDescription("Chance (%) an elite kill drops a module (gear crates: two thirds of this; bosses always drop one).", new AcceptableValueRange<float>(0f, 100f)));
          ModuleRemoveCost = c.Bind("Loot", "ModuleRemoveCost", 20, new ConfigDescription("Scrap to take a module back out of its socket.", new AcceptableValueRange<int>(0, 500)));
          SetPieceChance = c.Bind("Loot", "SetPieceChance", 15f, new ConfigDescription("Chance (%) a Rare-or-better gear drop is a set piece.", new AcceptableValueRange<float>(0f, 100f)));
          CraftingParts = c.Bind("Loot", "CraftingParts", true, "Monsters drop crafting parts (Sinew, Core Shard, Prime Essence, Boss Heart); craft in the Gear tab.");
          PartLifetime = c.Bind("Loot", "PartLifetime", 90f, new ConfigDescription("Seconds a part drop stays before it fades.", new AcceptableValueRange<float>(15f, 600f)));
          MaxCraftsPerItem = c.Bind("Loot", "MaxCraftsPerItem", 3, new ConfigDescription("Crafts allowed on one item.", new AcceptableValueRange<int>(1, 20)));
          MaxRarityUpgrades = c.Bind("Loot", "MaxRarityUpgrades", 1, new ConfigDescription("Rarity upgrades allowed on one item (crafting).", new AcceptableValueRange<int>(0, 4)));
          TeamContracts = c.Bind("TeamContracts", "TeamContracts", true, "Each level offers one optional, risky team contract the lobby votes on.");
          // Enum entry stored as TeamContracts/VoteMode, default Majority.
          TeamVoteMode = c.Bind("TeamContracts", "VoteMode", TeamVote.Majority, "Majority: more than half of the votes cast (a tie declines). Unanimous: every player in the lobby votes yes. Host: only the host's vote counts.");
          TeamVoteSeconds = c.Bind("TeamContracts", "VoteSeconds", 40f, new ConfigDescription("Seconds to vote after the level starts.", new AcceptableValueRange<float>(10f, 180f)));
          TeamStakeScale = c.Bind("TeamContracts", "StakeScale", 1f, new ConfigDescription("Multiplies every team contract reward and loss.", new AcceptableValueRange<float>(0.25f, 4f)));
          ContractBoardSize = c.Bind("Contracts", "BoardSize", 5, new ConfigDescription("Contracts offered on each player's board per visit (personal, class, rival, chain).", new AcceptableValueRange<int>(3, 8)));
          ContractRerollScrap = c.Bind("Contracts", "RerollScrap", 15, new ConfigDescription("Scrap for the first board reroll each visit.", new AcceptableValueRange<int>(0, 200)));
          ContractRerollStep = c.Bind("Contracts", "RerollStep", 10, new ConfigDescription("Extra Scrap for each further reroll in the same visit.", new AcceptableValueRange<int>(0, 100)));
          ContractSlots = c.Bind("Contracts", "ContractSlots", 2, new ConfigDescription("Contracts a player can take into a level (Contractor's License adds one).", new AcceptableValueRange<int>(1, 5)));
          RivalContracts = c.Bind("Contracts", "RivalContracts", true, "Offer rival contracts (friendly competition, 2+ players).");
          ContractRewardMultiplier = c.Bind("Contracts", "RewardMultiplier", 1f, new ConfigDescription("Multiplies the Scrap every board contract pays.", new AcceptableValueRange<float>(0f, 4f)));
          // Stored as LateJoin/Enabled. The Allow... entries bound next refine where joining is
          // permitted.
          LateJoin = c.Bind("LateJoin", "Enabled", true, "Players can join after the run started (where the Allow settings below permit). Turns itself off when another late-join mod is installed.");
          LateJoinTruck = c.Bind("LateJoin", "AllowTruck", true, "Joining while the team is in the truck between levels.");
          LateJoinShop = c.Bind("LateJoin", "AllowShop", true, "Joining in the shop.");
          LateJoinLevels = c.Bind("LateJoin", "AllowLevels", true, "Joining in the middle of a level.");
          LateJoinSpawn = c.Bind("LateJoin", "JoinSpawn", JoinSpawn.Truck, "Where a late joiner appears: by the truck, or next to the host.");
          LateJoinShield = c.Bind("LateJoin", "SpawnShield", 5f, new ConfigDescription("Seconds a late joiner can't be hurt after spawning in.", new AcceptableValueRange<float>(0f, 30f)));
          LateJoinClassPick = c.Bind("LateJoin", "ClassPickOnJoin", true, "A player who joins mid-level gets 60 s to pick a class (else the next lobby or shop).");
          // Kept so Migrate can read a stored Half or other non-Off choice and convert it into
          // CatchUpShare. The default Off makes the conversion skip new files.
          LateJoinCatchUp = c.Bind("LateJoin", "CatchUpXp", CatchUp.Off, "Replaced by CatchUpShare (kept so an older file's Half / ThreeQuarters converts once).");
          // Range 0 to 100, default 80. For files below format 6, Migrate may overwrite it with 50
          // or 75.
          CatchUpShare = c.Bind("LateJoin", "CatchUpShare", 80f, new ConfigDescription("A new joiner's first class starts at this share (%) of the team's average class level, with its points to spend (0 = off). Once per player per run.", new AcceptableValueRange<float>(0f, 100f)));
          StartScrapPerLevel = c.Bind("LateJoin", "StartScrapPerLevel", 20, new ConfigDescription("A new joiner's starting Scrap: this much per level the team has cleared (at most 300). Once per player per run.", new AcceptableValueRange<int>(0, 100)));
          StartGear = c.Bind("LateJoin", "StartGear", true, "A new joiner gets one item per gear slot, rarer the deeper the run (Common, then Uncommon from level 3, Rare from 7, Epic from 13).");
          BehindXpBonus = c.Bind("LateJoin", "BehindXpBonus", 25f, new ConfigDescription("Bonus XP (%) for a player whose class level is more than 2 below the team's average (e.g. after being dead for levels), until they're within 1 level.", new AcceptableValueRange<float>(0f, 100f)));
          LateJoinAnnounce = c.Bind("LateJoin", "AnnounceJoins", true, "A pop-up for everyone when someone joins mid-run.");
          // Integer range 1 to 20, default 6.
          MaxPlayers = c.Bind("Players", "MaxPlayers", 6, new ConfigDescription("Lobby size (players). 6 = vanilla. Set before hosting; changing it in a lobby applies at once. Everyone needs RepoRPG. Stands down when another more-players mod is installed.", new AcceptableValueRange<int>(1, 20)));
          // Scaling section. Entries below are percentages of each category's default curve.
          ScalingEnabled = c.Bind("Scaling", "Enabled", true, "Scale difficulty by the number of players, worked out at the start of each level (1.0 at 4 players or fewer).");
          ScaleSmallLobbies = c.Bind("Scaling", "ScaleSmallLobbies", false, "Also scale below 4 players (fewer monsters, fewer valuables, a lower goal).");
          ScalingStrength = c.Bind("Scaling", "Strength", 100f, new ConfigDescription("Master strength of the scaling (%), on every category.", new AcceptableValueRange<float>(0f, 200f)));
          ScaleMonsters = c.Bind("Scaling", "Monsters", 100f, new ConfigDescription("Monster count and respawn rate (% of the default curve: x2.2 at 20 players).", new AcceptableValueRange<float>(0f, 200f)));
          ScaleHealth = c.Bind("Scaling", "Health", 100f, new ConfigDescription("Monster health (% of the default curve: x1.6 at 20 players).", new AcceptableValueRange<float>(0f, 200f)));
          ScaleDamage = c.Bind("Scaling", "Damage", 0f, new ConfigDescription("Monster damage (% of the default curve: x1.4 at 20 players). Off by default.", new AcceptableValueRange<float>(0f, 200f)));
          ScaleValuables = c.Bind("Scaling", "Valuables", 100f, new ConfigDescription("Valuable count and value (% of the default curve: x2.5 at 20 players).", new AcceptableValueRange<float>(0f, 200f)));
          ScaleHaulGoal = c.Bind("Scaling", "HaulGoal", 100f, new ConfigDescription("Haul goal (% of the default curve: x2.2 at 20 players).", new AcceptableValueRange<float>(0f, 200f)));
          ScaleElites = c.Bind("Scaling", "Elites", 100f, new ConfigDescription("Elite chance (% of the default curve: x1.6 at 20 players; the elite cap stays), and a boss's extra modifier at 12+ players.", new AcceptableValueRange<float>(0f, 200f)));
          ScaleEconomy = c.Bind("Scaling", "Economy", 100f, new ConfigDescription("Scrap from the haul: 100 = each player earns about what they would in a 4-player game. 0 = the haul is split as usual.", new AcceptableValueRange<float>(0f, 200f)));
          // Completes the player-count buckets for boss health: 11-15 and 16-20 players, each 1 to
          // 10.
          BossHealth15 = c.Bind("Bosses", "BossHealth11to15", 4.0f, new ConfigDescription("Boss effective health with 11-15 players (x).", new AcceptableValueRange<float>(1f, 10f)));
          BossHealth20 = c.Bind("Bosses", "BossHealth16to20", 4.5f, new ConfigDescription("Boss effective health with 16-20 players (x).", new AcceptableValueRange<float>(1f, 10f)));
          // Enum entry stored as Lobby/VersionMismatch, default PauseMod.
          VersionMismatch = c.Bind("Lobby", "VersionMismatch", MismatchMode.PauseMod, "Host only: a player whose RepoRPG version differs from yours. PauseMod: their mod pauses in your lobby (they're told why). Kick: they're removed from the room.");
          NetMeter = c.Bind("Debug", "NetMeter", false, "Logs every 30 s as [netmeter]: RepoRPG's messages and bytes per second (sent / received, by type), Photon's message rate, FPS, worst frame and the mod's own frame cost. For measuring big lobbies.");
          ThreatGraceLevels = c.Bind("Threat", "GraceLevels", 2, new ConfigDescription("Levels cleared before the rating starts rising.", new AcceptableValueRange<int>(0, 20)));
          ThreatEnabled = c.Bind("Threat", "Enabled", true, "Run progress: every level cleared raises a threat rating (applied from the next level): tougher, busier levels with better rewards.");
          ThreatBosses = c.Bind("Threat", "Bosses", true, "Bosses: an extra modifier at threat 5 and 8, and a boss a level sooner from threat 7.");
          WithMutators = c.Bind("Threat", "WithMutators", MutatorMode.SkipThreat, "With the Mutators mod, on a level that has a mutator: Stack = RepoRPG scales as usual; SkipThreat = no run-progress threat that level (its rewards neither); SkipDanger = also no player-count danger (more monsters, health, damage, elites) that level - loot and the goal still scale.");
          ThreatSpeed = c.Bind("Threat", "Speed", 0.6f, new ConfigDescription("How fast the threat rating rises per level cleared (1 = about +1 a level at first, slowing down near the cap). Normal: 0.6 since 1.0.55, so monsters toughen at the pace class levels come.", new AcceptableValueRange<float>(0.1f, 5f)));
          // Stored as Threat/MaxRating, 0 to 20. The described 0 turns it off.
          ThreatCap = c.Bind("Threat", "MaxRating", 10f, new ConfigDescription("The highest the threat rating can go (0 = off). At 10: monsters x1.4, health x1.5, elites x1.6, loot x1.3, rewards x1.4.", new AcceptableValueRange<float>(0f, 20f)));
          ThreatMonsters = c.Bind("Threat", "Monsters", 100f, new ConfigDescription("Monster count and respawn rate per threat point (% of +4%).", new AcceptableValueRange<float>(0f, 200f)));
          ThreatHealth = c.Bind("Threat", "Health", 100f, new ConfigDescription("Monster health per threat point (% of +5%).", new AcceptableValueRange<float>(0f, 200f)));
          ThreatDamage = c.Bind("Threat", "Damage", 0f, new ConfigDescription("Monster damage per threat point (% of +3%). Off by default.", new AcceptableValueRange<float>(0f, 200f)));
          ThreatElites = c.Bind("Threat", "Elites", 100f, new ConfigDescription("Elite chance per threat point (% of +6%; the elite cap stays).", new AcceptableValueRange<float>(0f, 200f)));
          ThreatLoot = c.Bind("Threat", "Loot", 100f, new ConfigDescription("Valuables and the haul goal together per threat point (% of +3%): the goal stays the same share of the map.", new AcceptableValueRange<float>(0f, 200f)));
          ThreatRewards = c.Bind("Threat", "Rewards", 100f, new ConfigDescription("Scrap, contract Scrap (% of +4% per point), gear drop and shop luck (+1 per point).", new AcceptableValueRange<float>(0f, 200f)));
          AccountProgress = c.Bind("Account", "AccountProgress", true, "Account progress in this lobby: Mastery XP, unlocks earned (each player's own file).");
          StartingUnlocks = c.Bind("Account", "StartingUnlocks", true, "Unlocks with a gameplay effect work here: Wider pick, Second opinion, Contract board, Starter kit, Seed money, Field kit.");
          PrestigeTrees = c.Bind("Account", "PrestigeTrees", true, "Mastered classes get their 4th (prestige) talent tree.");
          AlternatePassives = c.Bind("Account", "AlternatePassives", true, "Mastered classes can swap in their alternate passive.");
          // Enum entry stored as Difficulty/Tier, default Standard.
          Tier = c.Bind("Difficulty", "Tier", DifficultyTier.Standard, "Payout tier: extra risk for extra reward, on top of the difficulty preset (the presets leave it alone). Relaxed x0.8, Standard x1, Hard x1.3, Brutal x1.7, Nightmare x2.2 payout.");
          ModHardcore = c.Bind("Difficulty", "Hardcore", false, "Modifier: one death save per level at most (+0.2 payout).");
          ModGlassCannon = c.Bind("Difficulty", "GlassCannon", false, "Modifier: everyone deals 30% more damage and takes 30% more (+0.15).");
          ModNoShop = c.Bind("Difficulty", "NoShop", false, "Modifier: the mod shop is closed all run (+0.2).");
          ModFragileGoods = c.Bind("Difficulty", "FragileGoods", false, "Modifier: valuables take 25% more break damage (+0.15).");
          ModEliteSwarm = c.Bind("Difficulty", "EliteSwarm", false, "Modifier: elite chance doubled (+0.25).");
          ModLoneWolves = c.Bind("Difficulty", "LoneWolves", false, "Modifier: no team synergies (+0.1).");
          ModThinWallets = c.Bind("Difficulty", "ThinWallets", false, "Modifier: Scrap from the haul halved (+0.1, doesn't raise Scrap).");
          ModIronBodies = c.Bind("Difficulty", "IronBodies", false, "Modifier: no healing from abilities or gear, regen off (+0.25).");
          ModShortFuse = c.Bind("Difficulty", "ShortFuse", false, "Modifier: ability cooldowns 25% longer (+0.15).");
          ModBlackout = c.Bind("Difficulty", "Blackout", false, "Modifier: threat labels, scan markers and Watchpost pings off (+0.1).");
          // Enum entry stored as Difficulty/Preset. It is described as remembering which preset
          // was picked, not as holding values itself.
          Preset = c.Bind("Difficulty", "Preset", DifficultyPreset.Normal, "The difficulty preset picked with the Difficulty selector (Relaxed, Easy, Normal, Hard, Brutal). Picking one loads its values into the host settings; this entry only remembers which one it was (the selector shows \"Custom (based on ...)\" once a setting differs from it).");
          MonsterCount = c.Bind("Difficulty", "MonsterCount", 100f, new ConfigDescription("Monster count and respawn rate on every level (%), before player-count scaling and run progress.", new AcceptableValueRange<float>(25f, 300f)));
          MonsterHealth = c.Bind("Difficulty", "MonsterHealth", 100f, new ConfigDescription("Monster health on every level (%), before player-count scaling and run progress.", new AcceptableValueRange<float>(25f, 300f)));
          MonsterDamage = c.Bind("Difficulty", "MonsterDamage", 100f, new ConfigDescription("Monster damage to players on every level (%), before player-count scaling, run progress and the payout tier.", new AcceptableValueRange<float>(25f, 300f)));
          RareOdds = c.Bind("Loot", "RareOdds", 100f, new ConfigDescription("Gear rarity odds (%): above 100 every tier above Common gets more likely (more so the higher the tier), below 100 less likely.", new AcceptableValueRange<float>(25f, 300f)));
          BossLegendaryChance = c.Bind("Bosses", "BossLegendaryChance", 100f, new ConfigDescription("Chance (%) a boss's drop is Legendary (else Epic).", new AcceptableValueRange<float>(0f, 100f)));
          SalvageMultiplier = c.Bind("Shop", "SalvageMultiplier", 100f, new ConfigDescription("Salvage: multiplies the Scrap every salvaged item pays (%).", new AcceptableValueRange<float>(0f, 300f)));
          // Valuables section. Normalize and MaxAboveVanilla work together, with LeaveAlone
          // listing exceptions.
          ValueNormalize = c.Bind("Valuables", "Normalize", true, "Host: modded valuables worth far more than vanilla valuables of the same size are scaled down toward the vanilla range (a valuable at or below vanilla's values is left alone).");
          ValueMaxAboveVanilla = c.Bind("Valuables", "MaxAboveVanilla", 1.5f, new ConfigDescription("Normalize: how far above vanilla's top value for its size a modded valuable may go (1.5 = up to 1.5x the most valuable vanilla item of that size).", new AcceptableValueRange<float>(1f, 10f)));
          ValueMultiplier = c.Bind("Valuables", "ValueMultiplier", 1f, new ConfigDescription("Every valuable's value (after Normalize), and the level's value budget with it: the same number of valuables, each worth this much more or less. Haul goals follow.", new AcceptableValueRange<float>(0.25f, 3f)));
          ValueLeaveAlone = c.Bind("Valuables", "LeaveAlone", "", "Normalize: valuables to leave untouched, comma-separated: a mod's name (its asset bundle, as the report lists it under Source) or a valuable's name; parts of names work.");
          SeasonOn = c.Bind("Season", "Enabled", true, "The Season: a run is a set number of chapters with a finale boss at the end. Win it, then vote to end the run or keep going (Endless). Off: chapters go on with no finish line, as before.");
          // Enum entry stored as Season/Length. Custom takes its chapter count from
          // SeasonChapters.
          SeasonLength = c.Bind("Season", "Length", RunLength.Standard, "Run length: Short 5 chapters x 5 levels (25), Standard 10 x 5 (50), Marathon 10 x 7 (70), or Custom (Season/Chapters x Milestones/Every).");
          SeasonChapters = c.Bind("Season", "Chapters", 10, new ConfigDescription("Custom length: how many chapters (each Milestones/Every levels).", new AcceptableValueRange<int>(3, 20)));
          HeatOn = c.Bind("Heat", "Enabled", true, "Heat: after each milestone boss the team votes on a heat card (or Skip). Heat only goes up during a run; each point gives more haul Scrap and more gear and shop luck.");
          RoutesOn = c.Bind("Routes", "Enabled", true, "Route choice: after each normal level the team votes on the next level's route - Safe, or one of two risky routes (a risk and a reward each). Off: map modifiers come at random, as before.");
          MilestonesOn = c.Bind("Milestones", "Enabled", true, "Run milestones: every few levels a milestone level with a milestone boss; after it each player picks a reward, the team votes on a run boon, and a new chapter (a step up in difficulty and rewards) starts.");
          StreaksOn = c.Bind("Streaks", "Enabled", true, "Team streak: every level cleared in a row adds to the streak; each streak level gives more XP, Scrap and luck, up to the cap. Deaths take some off, a lost level resets it.");
          // Stored as Milestones/Every, 2 to 20, default 5.
          MilestoneEvery = c.Bind("Milestones", "Every", 5, new ConfigDescription("A milestone every this many levels (levels 5, 10, 15 ... at 5).", new AcceptableValueRange<int>(2, 20)));
          MilestoneBossMods = c.Bind("Milestones", "BossModifiers", 2, new ConfigDescription("Extra modifiers a milestone boss rolls on top of a normal boss's (a boss has 5 at most).", new AcceptableValueRange<int>(0, 4)));
          MilestoneBossHealth = c.Bind("Milestones", "BossHealth", 1.5f, new ConfigDescription("A milestone boss's effective health, x a normal boss's.", new AcceptableValueRange<float>(1f, 5f)));
          MilestoneBossHealthStep = c.Bind("Milestones", "BossHealthPerChapter", 0.25f, new ConfigDescription("Added to BossHealth for every chapter after the first.", new AcceptableValueRange<float>(0f, 2f)));
          MilestonePayout = c.Bind("Milestones", "ScrapPayout", 150, new ConfigDescription("The milestone reward's Scrap payout (per player), at the first milestone.", new AcceptableValueRange<int>(0, 2000)));
          MilestonePayoutStep = c.Bind("Milestones", "PayoutPerChapter", 25f, new ConfigDescription("The payout grows this much (%) for every milestone after the first.", new AcceptableValueRange<float>(0f, 200f)));
          ChapterThreat = c.Bind("Milestones", "ChapterThreat", 1f, new ConfigDescription("Each chapter after the first adds this to the run-progress threat rating (a clear step up).", new AcceptableValueRange<float>(0f, 5f)));
          ChapterRewards = c.Bind("Milestones", "ChapterRewards", 10f, new ConfigDescription("Each chapter after the first: this much more XP and Scrap (%), and +1 gear and shop luck.", new AcceptableValueRange<float>(0f, 50f)));
          StreakXp = c.Bind("Streaks", "XpPerLevel", 4f, new ConfigDescription("XP bonus (%) per streak level.", new AcceptableValueRange<float>(0f, 20f)));
          StreakScrap = c.Bind("Streaks", "ScrapPerLevel", 4f, new ConfigDescription("Scrap bonus from the haul (%) per streak level.", new AcceptableValueRange<float>(0f, 20f)));
          StreakLuck = c.Bind("Streaks", "LuckPerLevel", 0.5f, new ConfigDescription("Gear and shop luck per streak level.", new AcceptableValueRange<float>(0f, 5f)));
          StreakCap = c.Bind("Streaks", "Cap", 8, new ConfigDescription("Streak levels that count for the bonus (the streak itself keeps counting).", new AcceptableValueRange<int>(0, 30)));
          StreakDeath = c.Bind("Streaks", "DeathPenalty", 1, new ConfigDescription("Streak levels lost when a player dies (a death save doesn't count).", new AcceptableValueRange<int>(0, 10)));
          // Enum entry stored as Streaks/FailMode, default Reset.
          StreakFailMode = c.Bind("Streaks", "FailMode", StreakFail.Reset, "A lost level (the team didn't extract): Reset = streak back to 0, Halve = halved.");
          StreakMaxBonus = c.Bind("Streaks", "MaxTotalBonus", 60f, new ConfigDescription("Cap (%) on the streak, chapter and crew XP / Scrap bonuses together.", new AcceptableValueRange<float>(0f, 200f)));
          BossVoteChance = c.Bind("Boons", "BossVoteChance", 25f, new ConfigDescription("Chance (%) that a regular boss kill (not a milestone boss) starts a team vote on a run boon.", new AcceptableValueRange<float>(0f, 100f)));
          CrewOn = c.Bind("Crew", "Enabled", true, "Crew level: a shared team level for the run (1-10) from everything the team does; each level adds a small team-wide bonus.");
          CrewXpScale = c.Bind("Crew", "XpScale", 100f, new ConfigDescription("Crew XP gained (%).", new AcceptableValueRange<float>(0f, 400f)));
          UnlocksOn = c.Bind("Unlocks", "Enabled", true, "Deep-run content: some elite types, boss twists, Uniques, map modifiers, a contract giver and shop sections only appear after enough levels cleared (unlocks.json). Off: none of them appear.");
          // Stored as Unlocks/LevelShift, integer -5 to 10.
          UnlockShift = c.Bind("Unlocks", "LevelShift", 0, new ConfigDescription("Moves every unlock this many levels later (or earlier, negative).", new AcceptableValueRange<int>(-5, 10)));
          UnlockModChance = c.Bind("Unlocks", "ModifierChance", 35f, new ConfigDescription("Chance (%) that a level rolls a map modifier, once they're unlocked (from level 30: every level, two can stack).", new AcceptableValueRange<float>(0f, 100f)));
          SwitchAtMilestones = c.Bind("Classes", "SwitchAtMilestones", true, "In the shop right after a milestone, switching class carries progress over: the new class starts at SwitchShare % of your current class level (once per milestone).");
          SwitchShare = c.Bind("Classes", "SwitchShare", 70f, new ConfigDescription("Milestone class switch: the new class starts at this share (%) of the current class level.", new AcceptableValueRange<float>(0f, 100f)));
          AllowDuplicates = c.Bind("Classes", "AllowDuplicates", false, "More than one player can play the same class.");
          ShowBoons = c.Bind("Interface", "ShowBoons", true, "Show the team's run boons as short codes on the HUD.");
          // Bound last so Migrate reads the format stored in the file. A file without this key
          // loads 0.
          ConfigVersion = c.Bind("Internal", "ConfigVersion", 0, "Format of this file (managed by the mod; don't edit). New options are added with their defaults and your settings are kept.");
          // Runs after every Bind, so the validity pass sees all entries and DropRetired only
          // removes keys that nothing bound above.
          Migrate(c);
      }

      /// <summary>
      /// Called from Migrate for files in formats 1 to 7. It rewrites XP and threat values that
      /// exactly equal values from an earlier table and leaves any other value alone. Every change
      /// is collected into one log line.
      /// </summary>
      private void SlowerLeveling()
      {
          // Collects "what old -> new" strings so the summary below can report everything moved at
          // once.
          var moved = new List<string>();
          // Local helper: resets an int entry to its default only when it holds exactly the listed
          // old value.
          void MoveI(ConfigEntry<int> k, int old, string what)
          {
              // DefaultValue is boxed, so the cast to int requires an int entry. moved records the
              // value after the reset, for example "kill 25 -> 15".
              if (k.Value == old) { k.Value = (int)k.DefaultValue; moved.Add($"{what} {old} -> {k.Value}"); }
          }

          // KillXp 25 becomes 15, ExtractionXp 30 becomes 18, LevelCompleteXp 120 becomes 70,
          // ReviveXp 80 becomes 50 and UpgradeXp 40 becomes 24. A user's 26 stays 26.
          MoveI(KillXp, 25, "kill");
          MoveI(ExtractionXp, 30, "extraction");
          MoveI(LevelCompleteXp, 120, "level complete");
          MoveI(ReviveXp, 80, "revive");
          MoveI(UpgradeXp, 40, "upgrade");

          // Parallel tables indexed together: row i maps the pair (curveBases[i], curveSlopes[i])
          // to base curveToBase[i], slope curveToSlope[i] and square curveToSquare[i].
          int[] curveBases = { 50, 90, 130, 170, 290 };
          int[] curveSlopes = { 24, 40, 60, 76, 130 };
          // Every row maps to base 80, and only slope and square differ. For example, row 2 turns
          // 130 + 60 into 80 + 65 with square 1.2, which equals the defaults bound in the
          // constructor.
          int[] curveToBase = { 80, 80, 80, 80, 80 };
          int[] curveToSlope = { 30, 40, 65, 90, 130 };
          // Square terms per row, 0.8 to 1.6. They are all inside XpCurveSquare's 0 to 10 range,
          // so Migrate would not reset them.
          float[] curveToSquare = { 0.8f, 1.0f, 1.2f, 1.4f, 1.6f };
          // Checks each row in order and stops at the first pair that matches.
          for (int i = 0; i < curveBases.Length; i++)
          {
              // Both base and slope must match. A file with base 130 and slope 55 matches no row
              // and is left unchanged. The format-5 step in Migrate may already have changed 30/12
              // to 80/65, which matches no row here either.
              if (XpCurveBase.Value == curveBases[i] && XpCurvePerLevel.Value == curveSlopes[i])
              {
                  XpCurveBase.Value = curveToBase[i];
                  XpCurvePerLevel.Value = curveToSlope[i];
                  XpCurveSquare.Value = curveToSquare[i];
                  moved.Add($"XP curve {curveBases[i]} + {curveSlopes[i]}/level -> {curveToBase[i]} + {curveToSlope[i]}/level + {curveToSquare[i]:0.#}/level squared");
                  // Stops after one match, so a stored pair can only be rewritten once per call.
                  break;
              }
          }

          // Parallel tables: threatOlds[i] maps to threatNews[i], for example 1.0 becomes 0.6 and
          // 1.5 becomes 0.95.
          float[] threatOlds = { 0.6f, 0.8f, 1f, 1.2f, 1.5f };
          float[] threatNews = { 0.4f, 0.5f, 0.6f, 0.75f, 0.95f };
          for (int i = 0; i < threatOlds.Length; i++)
          {
              // Compares floats with a 0.001 tolerance, because a value parsed from the file may
              // not equal the literal exactly.
              if (System.Math.Abs(ThreatSpeed.Value - threatOlds[i]) < 0.001f)
              {
                  ThreatSpeed.Value = threatNews[i];
                  moved.Add($"threat speed {threatOlds[i]:0.##} -> {threatNews[i]:0.##}");
                  break;
              }
          }

          // Logs only when at least one value moved. A file with all custom values produces no
          // message.
          if (moved.Count > 0)
              RepoRPG.Plugin.Log.LogInfo("[config] slower class leveling (1.0.55): " + string.Join(", ", moved)
                  + ". Class levels in your saves are kept.");
      }

      // Removes orphaned entries (settings a newer version dropped): BepInEx keeps them
      // at the bottom of the file as "## Orphaned entries", which confuses anyone editing.
      // ConfigFile.OrphanedEntries is not public, so it's reached through its accessor.
      private static void DropRetired(ConfigFile c, params (string section, string key)[] keys)
      {
          // Everything in this block is wrapped so that a reflection or save failure only logs a
          // warning. The retired entries then stay in the file.
          try
          {
              // Looks the non-public property up through HarmonyLib's AccessTools, which returns
              // null when it is not found.
              var prop = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
              // No property means nothing can be removed. It returns quietly, without a warning.
              if (prop == null) return;
              // The property's value is used through the non-generic IDictionary interface, so no
              // BepInEx internal type has to be named. Any other type stops here.
              if (!(prop.GetValue(c) is System.Collections.IDictionary orphans)) return;
              var removed = new List<string>();
              foreach (var kv in keys)
              {
                  // A ConfigDefinition compares by section and key, so a new instance finds the
                  // stored orphan.
                  var def = new ConfigDefinition(kv.section, kv.key);
                  // Only keys the file actually holds as orphans are removed and reported. A key
                  // the user never had is skipped silently.
                  if (orphans.Contains(def))
                  {
                      orphans.Remove(def);
                      removed.Add(kv.section + "/" + kv.key);
                  }
              }
              // Nothing removed means no save and no log line.
              if (removed.Count == 0) return;
              // Saving rewrites the file from the dictionaries, so the removed orphans disappear
              // from disk.
              c.Save();
              RepoRPG.Plugin.Log.LogInfo("[config] removed settings that no longer do anything: "
                  + string.Join(", ", removed)
                  + ".");
          }
          catch (System.Exception ex)
          {
              // Catches any exception from reflection, removal or saving. The retired keys stay as
              // orphans and are still ignored.
              RepoRPG.Plugin.Log.LogWarning("[config] couldn't tidy retired settings (" + ex.Message + "); they're ignored.");
          }
      }

      /// <summary>Normalises the file after a few hand edits: any option whose text has a fixed list of choices holds one of them (an unknown value falls back to its default and is rewritten), and the file gets its format version. A couple of old renamed option values are converted too, and clash-prone key defaults carry over to their new values.</summary>
      private void Migrate(ConfigFile c)
      {
          // Read before anything else changes it, so every step below compares against the format
          // the file actually had.
          int loadedVersion = ConfigVersion.Value;
          // Counts entries reset by the validity pass. The file is saved explicitly at the end
          // only when this is nonzero.
          int resets = 0;
          // Enumerates every entry bound on this file so far, including those bound by
          // EffectsPrefs and HookCfg. Each item pairs a ConfigDefinition with its entry.
          foreach (var kv in c)
          {
              var ce = kv.Value;
              // Entries bound with a plain string description have no AcceptableValues and are
              // skipped, so the check covers only entries given a range or a list.
              var acceptable = ce.Description?.AcceptableValues;
              // IsValid tests the boxed value against the range or list. For example, TriageListY
              // 40 or SalvageConfirm "Some" fails.
              if (acceptable != null && !acceptable.IsValid(ce.BoxedValue))
              {
                  RepoRPG.Plugin.Log.LogWarning($"[config] {kv.Key.Section}/{kv.Key.Key} = '{ce.BoxedValue}' isn't allowed ({acceptable.ToDescriptionString().Trim()}); reset to {ce.DefaultValue}.");
                  // Resets to the bound default. The warning above prints the section, key,
                  // rejected value, allowed values and the default it fell back to.
                  ce.BoxedValue = ce.DefaultValue;
                  resets++;
              }
          }

          // Steps run in ascending format order, so a file several formats behind gets each
          // missing step in turn. A fresh file (0) skips every step guarded by loadedVersion >= 1
          // and is only stamped.
          if (loadedVersion < 8)
          {
              // Applies to formats 0 and 1, and only when the name equals the exact string
              // checked. Any other custom name is kept.
              if (loadedVersion < 2 && CurrencyName.Value == "Semibot Scrap")
                  CurrencyName.Value = (string)CurrencyName.DefaultValue;
              // Formats 1 and 2: 8 seconds becomes 10. Mathf.Approximately tolerates float parsing
              // noise.
              if (loadedVersion >= 1 && loadedVersion < 3 && Mathf.Approximately(HighlightSeconds.Value, 8f))
                  HighlightSeconds.Value = 10f;
              // Formats 1 to 3: moves five keys off the exact old defaults listed below. A key the
              // user chose is kept.
              if (loadedVersion >= 1 && loadedVersion < 4)
              {
                  var moved = new List<string>();
                  // Same pattern as MoveI in SlowerLeveling, for KeyCode entries. The DefaultValue
                  // cast requires a KeyCode entry.
                  void Move(ConfigEntry<KeyCode> k, KeyCode old, string what)
                  {
                      if (k.Value == old) { k.Value = (KeyCode)k.DefaultValue; moved.Add($"{what} {old} -> {k.Value}"); }
                  }
                  // HandOffKey G becomes J, MimicSwapKey B becomes U and CallOutKey V becomes Y. V
                  // is also MenuClassViewKey's default.
                  Move(HandOffKey, KeyCode.G, "hand-off");
                  Move(MimicSwapKey, KeyCode.B, "Mimic swap");
                  Move(CallOutKey, KeyCode.V, "call out");
                  Move(HumKey, KeyCode.H, "hum");
                  // HumKey and HighlightsKey were both checked against H. They move independently,
                  // to C and I.
                  Move(HighlightsKey, KeyCode.H, "highlights");
                  if (moved.Count > 0)
                      RepoRPG.Plugin.Log.LogInfo("[config] keys that clashed with the game or other mods moved: " + string.Join(", ", moved) + ".");
              }
              // Formats 1 to 4: only the exact pair 30/12 becomes the current defaults 80/65.
              // XpCurveSquare is not touched here. SlowerLeveling later finds no matching row for
              // 80/65.
              if (loadedVersion >= 1 && loadedVersion < 5 && XpCurveBase.Value == 30 && XpCurvePerLevel.Value == 12)
              {
                  XpCurveBase.Value = (int)XpCurveBase.DefaultValue;
                  XpCurvePerLevel.Value = (int)XpCurvePerLevel.DefaultValue;
                  RepoRPG.Plugin.Log.LogInfo($"[config] XP curve moved to the Normal difficulty's: {XpCurveBase.Value} + {XpCurvePerLevel.Value} per level (was the old default 30 + 12).");
              }
              // Formats 1 to 5 with a non-Off choice: Half becomes 50 and any other non-Off value
              // becomes 75.
              if (loadedVersion >= 1 && loadedVersion < 6 && LateJoinCatchUp.Value != CatchUp.Off)
              {
                  // Writes the share before clearing the old entry, so the log line below reports
                  // the new percentage.
                  CatchUpShare.Value = LateJoinCatchUp.Value == CatchUp.Half ? 50f : 75f;
                  LateJoinCatchUp.Value = CatchUp.Off;
                  RepoRPG.Plugin.Log.LogInfo($"[config] late-join catch-up moved to LateJoin/CatchUpShare = {CatchUpShare.Value:0}%.");
              }
              // Formats 1 to 6: asks DropRetired to remove three Classes keys if they are still
              // listed as orphans.
              if (loadedVersion >= 1 && loadedVersion < 7)
                  DropRetired(c, ("Classes", "MaxLanterns"), ("Classes", "LanternIntensity"), ("Classes", "FlareIntensity"));
              // Formats 1 to 7: rescales XP and threat values that still hold exact earlier
              // numbers.
              if (loadedVersion >= 1 && loadedVersion < 8)
                  SlowerLeveling();
              // Logs the format change only for files that had a format. A new file stays quiet.
              if (loadedVersion > 0) RepoRPG.Plugin.Log.LogInfo($"[config] settings file updated from format {loadedVersion} to {CurrentConfigVersion}; your settings were kept.");
              // Stamping the format makes every step above skip on the next start, because each is
              // guarded by loadedVersion < 8.
              ConfigVersion.Value = 8;
          }
          else if (loadedVersion > 8)
          {
              RepoRPG.Plugin.Log.LogWarning($"[config] this settings file is from a newer RepoRPG (format {loadedVersion}); options this version doesn't know are kept untouched.");
          }
          // Saves once at the end when the validity pass reset anything, so the corrected values
          // are written to disk.
          if (resets > 0) { c.Save(); }
      }
  }
}
