/*
 * Finds out at startup which parts of the running game and Unity that the mod depends on are
 * missing, and keeps the rest of the mod running when features fail. GameCheck.Run makes four
 * checks in order: skipped patch names, game members looked up by name, accessors reported by
 * Game.CheckAccessors, and Unity APIs checked by reflection. Each failing check adds a feature
 * name to a shared sorted set, which TickNotice later shows once in a level. A Unity API entry
 * that carries a guard name also calls Guard.DisableForSession. Guard keeps per-feature failure
 * counts that Fail, NewLevel and TickNotice all share. MenuLibCheck separately logs which MenuLib
 * copies are installed and which one loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG;

/// <summary>
/// Checks once at startup whether this game version still has the parts the mod reads or patches:
/// skipped patches, game fields/properties looked up by name, accessors and the Unity API the mod calls.
/// Anything missing is logged and listed as off; a notice is shown once in a level.
/// </summary>
internal static class GameCheck
{
    // Patch names that may be skipped, with the feature that goes missing without them.
    private static readonly Dictionary<string, string> PatchFeature = new()
    {
        { "PlayerHurtPatch", "damage reduction and death saves" },
        { "EnemyDeathPatch", "kill XP" },
        { "RevivePatch", "revive XP and heals" },
        { "ExtractionPatch", "extraction XP" },
        { "LevelCompletePatch", "level-complete XP" },
        { "LevelStartPatch", "level start / cleanup" },
        { "RunResetPatch", "run reset" },
        { "PlayerDeathPatch", "death cleanup" },
        { "EnemyHurtPatch", "elite damage reduction, Pacify waking" },
        { "WeaponHitPatch", "weapon damage bonuses" },
        { "HeldItemBreakPatch", "item protection, Restorer / Insurer ledger" },
        { "StealthNoisePatch", "Stealth, Thrown Voice, silent doors" },
        { "EliteStunPatch", "Unstoppable elites" },
        { "MenuCameraFreezePatch", "camera freeze while the menu is open" },
        { "MenuManagerPause", "menu pause handling" },
        { "MenuButtonPointerBlock", "modal menu (game buttons blocked)" },
        { "ShopUpgradePatch", "shared upgrades" },
        { "GameSavePatch", "saving runs with the game save" },
        { "GameLoadPatch", "loading runs with the game save" },
        { "GameSaveDeletePatch", "deleting runs with the game save" },
        { "StaminaRegenPatch", "stamina regen bonuses" },
        { "DemolitionistBlastPatch", "Demolitionist explosions" },
        { "ValuableDestroyPatch", "valuable-destroyed effects (bets, Policies, Insurance)" },
        { "ExtractionBetPatch", "Double or Nothing payouts" },
        { "OldVersionKickGuard", "old-version kick guard" },
        { "KillColliderPatch", "lethal falls" },
        { "ShepherdVisionPatch", "Shepherd's Calm Presence and Pacify" },
        { "InsurerHaulCheckPatch", "Insurer Policy payouts" },
        { "InsurerExtractPatch", "Insurer Policy payouts" },
        { "GunsmithBatteryDrainPatch", "Gunsmith battery saving" },
        { "GunsmithBatteryBarPatch", "Gunsmith battery saving" },
        { "TransitionStartPatch", "closing the mod menu when a level change starts" },
        { "SprintDrainPatch", "sprint stamina effects and the sprint drain floor" },
        { "CartSteerBoostPatch", "Cartwright cart speed with CartSpeedSync" },
        { "ValueScalePatch", "valuable value scaling (normalize, value multiplier)" },
    };

    // Game fields/properties the mod reads through AccessTools by name: type, member, feature.
    private static readonly (string Type, string Name, string Feature)[] Members =
    {
        ("PhysGrabber", "grabbed", "held-item effects"),
        ("PhysGrabber", "grabbedPhysGrabObject", "held-item effects"),
        ("ValuableObject", "dollarValueCurrent", "valuable values"),
        ("ValuableObject", "dollarValueOriginal", "valuable values"),
        ("ValuableObject", "dollarValueSet", "Scavenger finds"),
        ("PhysGrabCart", "itemsInCart", "cart effects"),
        ("RoundDirector", "currentHaul", "Insurer Policy payouts"),
        ("RoundDirector", "totalHaul", "Insurer Policy payouts"),
        ("RoomVolume", "Truck", "Scavenger rooms / Drop Pad"),
        ("ValuableObject", "volumeType", "Courier Dispatch / Drop Pad"),
        ("ExtractionPoint", "extractionArea", "Courier Dispatch"),
        ("ExtractionPoint", "currentState", "Courier Dispatch"),
        ("ExtractionPoint", "haulGoal", "Courier Dispatch"),
        ("RoundDirector", "extractionPointActive", "Courier Dispatch"),
        ("RoundDirector", "extractionPointCurrent", "Courier Dispatch"),
        ("PlayerAvatar", "isSprinting", "Courier Sure-Footed"),
        ("HurtCollider", "enemyHost", "Instigator Bad Blood"),
        ("Enemy", "StateInvestigate", "Instigator fights"),
        ("Enemy", "HasStateInvestigate", "Instigator fights"),
        ("Enemy", "EnemyParent", "Instigator fights"),
        ("EnemyParent", "Spawned", "Instigator fights"),
        ("PlayerAvatar", "RoomVolumeCheck", "unentered-room tracking"),
        ("PhysGrabObject", "roomVolumeCheck", "Scavenger rooms"),
        ("RoomVolumeCheck", "CurrentRooms", "unentered-room tracking"),
        ("PhysGrabHinge", "closed", "Scavenger doors"),
        ("PlayerAvatar", "voiceChat", "Thrown Voice"),
        ("PlayerVoiceChat", "isTalking", "Thrown Voice"),
        ("PlayerVoiceChat", "clipLoudness", "Herald's Inspire"),
        ("EnemyVision", "Enemy", "Pacify"),
        ("EnemyVision", "DisableTimer", "Pacify"),
        ("Enemy", "Vision", "Pacify"),
        ("Enemy", "DisableChaseTimer", "Pacify"),
        ("Enemy", "NavMeshAgent", "Pacify / monster fights"),
        ("EnemyNavMeshAgent", "DefaultSpeed", "Pacify / monster fights"),
        ("EnemyParent", "enemyName", "threat labels"),
        ("EnemyParent", "difficulty", "threat labels"),
        ("ItemGun", "shootCooldown", "Gunsmith"),
        ("ItemGun", "gunRecoilForce", "Gunsmith"),
        ("ItemGun", "gunRange", "Gunsmith"),
        ("ItemBattery", "batteryLife", "battery effects"),
        ("ValuableDirector", "tinyValuables", "Scavenger finds"),
        ("ValuableDirector", "smallValuables", "Scavenger finds"),
        ("PlayerController", "EnergyCurrent", "stamina effects"),
        ("PlayerController", "EnergySprintDrain", "sprint stamina effects"),
        ("PlayerAvatar", "spawned", "late join spawn check"),
        ("PlayerAvatar", "isDisabled", "late join spawn check"),
        ("PlayerController", "InputDisableTimer", "late join spawn check"),
        ("StatsManager", "dictionaryOfDictionaries", "upgrade level checks"),
        ("PlayerController", "EnergyStart", "stamina effects"),
        ("PhysGrabObject", "impactDetector", "Freight Line synergy"),
        ("RoundDirector", "allExtractionPointsCompleted", "end-of-level highlights"),
        ("RoundDirector", "haulGoal", "Big Haul team contract"),
        ("PhysGrabObject", "massOriginal", "Mover's set"),
        ("PhysGrabObjectImpactDetector", "inCart", "Freight Line synergy"),
        ("ValuableObject", "dollarValueOverride", "valuable value scaling"),
        ("ValuableObject", "volumeType", "valuable value scaling"),
        ("RunManager", "levels", "valuable catalog"),
        ("Level", "ValuablePresets", "valuable catalog"),
        ("LevelValuables", "tiny", "valuable catalog"),
    };

    // Unity API the mod calls directly (not Harmony patches): type, kind ('p' property, 'f' field, 'e' event,
    // else method), name, return type, parameter type names, the feature, and the Guard feature switched off
    // for the rest of the session when the member is gone (empty: every call is caught).
    private static readonly (string Type, char Kind, string Name, string Returns, string[] Args, string Feature,
        string Guard)[] UnityApis =
    {
        ("UnityEngine.SceneManagement.SceneManager", 'e', "sceneLoaded", "", Array.Empty<string>(),
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.SceneManagement.Scene", 'p', "name", "System.String", Array.Empty<string>(),
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.Object", 'm', "FindObjectsByType", "UnityEngine.Object[]",
            new[] { "System.Type", "UnityEngine.FindObjectsSortMode" },
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.Physics", 'm', "Raycast", "System.Boolean",
            new[] { "UnityEngine.Vector3", "UnityEngine.Vector3", "UnityEngine.RaycastHit&", "System.Single",
                "System.Int32", "UnityEngine.QueryTriggerInteraction" },
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.Physics", 'm', "Linecast", "System.Boolean",
            new[] { "UnityEngine.Vector3", "UnityEngine.Vector3", "System.Int32",
                "UnityEngine.QueryTriggerInteraction" },
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.Physics", 'm', "OverlapCapsuleNonAlloc", "System.Int32",
            new[] { "UnityEngine.Vector3", "UnityEngine.Vector3", "System.Single", "UnityEngine.Collider[]",
                "System.Int32", "UnityEngine.QueryTriggerInteraction" },
            "extra spawn points (big lobbies)", "SpawnPointsPatch"),
        ("UnityEngine.Rigidbody", 'p', "linearVelocity", "UnityEngine.Vector3", Array.Empty<string>(),
            "physics effects (cart driving, throws, door braces, pulls)", ""),
        ("UnityEngine.Rigidbody", 'p', "angularVelocity", "UnityEngine.Vector3", Array.Empty<string>(),
            "cart driving", ""),
        ("UnityEngine.Collider", 'p', "material", "UnityEngine.PhysicsMaterial", Array.Empty<string>(),
            "cart driving (grip)", ""),
        ("UnityEngine.Object", 'm', "GetInstanceID", "System.Int32", Array.Empty<string>(),
            "level and object tracking", ""),
        ("UnityEngine.Object", 'm', "FindFirstObjectByType", "UnityEngine.Object",
            new[] { "System.Type" }, "heal feedback", ""),
        ("UnityEngine.Camera", 'm', "WorldToViewportPoint", "UnityEngine.Vector3",
            new[] { "UnityEngine.Vector3" }, "health bars and world markers", ""),
        ("UnityEngine.Resources", 'm', "FindObjectsOfTypeAll", "UnityEngine.Object[]",
            new[] { "System.Type" }, "menu font and theme", ""),
    };

    /// <summary>
    /// Feature names switched off by any check in Run. Being a sorted set, it stores each name
    /// once, so five missing "Courier Dispatch" members add one entry, and TickNotice lists the
    /// names alphabetically.
    /// </summary>
    private static readonly SortedSet<string> Off = new();
    /// <summary>
    /// Set the first time TickNotice shows its popup and never reset here, so the notice appears at
    /// most once per session.
    /// </summary>
    private static bool _noticeShown;

    // Empty return: the member exists with the right return type; otherwise the problem.
    private static string CheckApi(string type, char kind, string member, string returns, string[] args)
    {
        // A null result means the type itself is gone, and that is reported before any member
        // lookup.
        var t = AccessTools.TypeByName(type);
        if (t == null) return $"type {type} is missing";
        // Covers public and non-public, instance and static members, so a change of visibility or
        // staticness alone is not reported.
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        if (kind == 'p')
        {
            var pr = t.GetProperty(member, All);
            if (pr == null) return $"{type}.{member} is missing";
            // Compared by full type name, so Rigidbody.linearVelocity must be exactly
            // "UnityEngine.Vector3". A property found with another type is reported with both type
            // names.
            return pr.PropertyType.FullName == returns ? "" : $"{type}.{member} is {pr.PropertyType.FullName}, not {returns}";
        }
        // Fields are checked the same way as properties, against FieldType.FullName.
        if (kind == 'f')
        {
            var fi = t.GetField(member, All);
            if (fi == null) return $"{type}.{member} is missing";
            return fi.FieldType.FullName == returns ? "" : $"{type}.{member} is {fi.FieldType.FullName}, not {returns}";
        }
        if (kind == 'e')
        {
            // Events are checked for presence only and the Returns string is ignored, which is why
            // the sceneLoaded entry passes an empty one.
            return t.GetEvent(member, All) != null ? "" : $"event {type}.{member} is missing";
        }
        // A method overload set: match the name and argument list. A same-named/same-argument method whose
        // return type differs is reported as such rather than as found.
        var argText = string.Join(", ", args);
        // Holds the return type of the last overload whose name and parameters matched but whose
        // return type didn't. It stays empty when no overload matches at all.
        var wrongReturn = "";
        foreach (var m in t.GetMethods(All))
        {
            // Generic method definitions are skipped, so a generic overload with the same name can
            // neither satisfy an entry nor set wrongReturn.
            if (m.Name != member || m.IsGenericMethodDefinition) continue;
            // A by-ref parameter's full name ends in '&', which is why the Raycast entry lists
            // "UnityEngine.RaycastHit&". When FullName is null, the short name is used instead.
            var names = m.GetParameters().Select(p => p.ParameterType.FullName ?? p.ParameterType.Name).ToArray();
            // Exact, order-sensitive string comparison: the four-argument Linecast entry won't
            // match a Linecast overload taking three arguments.
            if (string.Join(", ", names) != argText) continue;
            // The first exact match returns at once, so a correct overload wins even if a wrongly
            // typed one was seen earlier in the loop.
            if (m.ReturnType.FullName == returns) return "";
            wrongReturn = m.ReturnType.FullName ?? "";
        }
        // Produces, for example, "UnityEngine.Camera.WorldToViewportPoint(UnityEngine.Vector3) is
        // missing" or "... returns X, not Y".
        return wrongReturn == ""
            ? $"{type}.{member}({argText}) is missing"
            : $"{type}.{member}({argText}) returns {wrongReturn}, not {returns}";
    }

    /// <summary>
    /// Off is never cleared here, so a second call would log everything again and only re-add the
    /// same names.
    /// </summary>
    public static void Run(IEnumerable<string> skippedPatches)
    {
        foreach (var name in skippedPatches)
        {
            // A patch name missing from PatchFeature is used as its own feature name, so unknown
            // patches still appear in Off and in the notice.
            var feature = PatchFeature.TryGetValue(name, out var f) ? f : name;
            Off.Add(feature);
            Plugin.Log.LogWarning($"[compat] patch {name} not applied (the game method changed or is missing): '{feature}' is off.");
        }
        foreach (var (type, member, feature) in Members)
        {
            var t = AccessTools.TypeByName(type);
            // A member counts as present if either a field or a property with that name exists, so
            // a field that became a property still passes; its type is not checked.
            var found = t != null && (AccessTools.Field(t, member) != null || AccessTools.Property(t, member) != null);
            if (!found)
            {
                // Missing members are only logged as "may not work"; unlike guarded Unity API
                // entries, they don't switch anything off in Guard.
                Off.Add(feature);
                Plugin.Log.LogWarning($"[compat] game member {type}.{member} is missing (game update?): '{feature}' may not work.");
            }
        }
        // Each pair is an accessor that couldn't be built, together with the feature it serves.
        foreach (var (type, reason) in Game.CheckAccessors())
        {
            Off.Add(reason);
            Plugin.Log.LogWarning($"[compat] accessor for {type} couldn't be made (game update?): '{reason}' is off.");
        }
        // Counts Unity API entries that passed; the count appears only in the all-clear message.
        var okApis = 0;
        foreach (var (type, kind, member, returns, args, feature, guard) in UnityApis)
        {
            string problem;
            // Any reflection exception, such as an ambiguous match from GetProperty, becomes the
            // problem text, so one bad entry can't stop the loop.
            try { problem = CheckApi(type, kind, member, returns, args); }
            catch (Exception e) { problem = e.Message; }
            // An empty string from CheckApi means success; any other text is the problem.
            if (problem == "") { okApis++; continue; }
            Off.Add(feature);
            // Entries with a guard name switch that feature off for the session. Entries with an
            // empty guard leave the feature running and rely on the calls being caught, as the log
            // text says.
            if (guard != "") Guard.DisableForSession(guard);
            Plugin.Log.LogWarning($"[compat] Unity API changed in this game version ({Application.unityVersion}): " +
                $"{problem}. '{feature}' is off" + (guard != "" ? "." : $" where it's used (errors are caught).") +
                " An updated RepoRPG is needed.");
        }
        // The all-clear is logged only when none of the four checks added a feature.
        if (Off.Count == 0)
            Plugin.Log.LogInfo($"[compat] every patched method, game member, accessor and Unity API ({okApis}) the mod uses was found (Unity {Application.unityVersion}).");
    }

    /// <summary>
    /// Safe to call repeatedly: it returns early until a runtime instance exists and a level is
    /// loaded, then shows one popup.
    /// </summary>
    public static void TickNotice()
    {
        if (_noticeShown || Off.Count == 0 || RpgRuntime.Instance == null || !Game.InLevel()) return;
        // Set before Notify, so an exception from Notify doesn't make later calls retry the popup.
        _noticeShown = true;
        // At most six names are listed. With nine features off, the text is the first six
        // alphabetically followed by " and 3 more".
        var list = string.Join(", ", Off.Take(6)) + (Off.Count > 6 ? $" and {Off.Count - 6} more" : "");
        RpgRuntime.Instance.Notify(RpgRuntime.PopupKind.Other,
            "RepoRPG: this game version changed something - off: " + list + ". See the log.",
            new Color(1f, 0.7f, 0.4f), "");
    }
}

/// <summary>
/// Last-resort safety net: an exception a feature throws is logged ONCE and the rest of the mod keeps
/// running. A feature that keeps failing is switched off until the next level; features the game broke
/// for good (GameCheck) stay off for the session.
/// </summary>
internal static class Guard
{
    /// <summary>
    /// Per-feature bookkeeping, created on the first Fail or DisableForSession for that name.
    /// </summary>
    private sealed class State
    {
        public int Total;      // all failures this session
        public int ThisLevel;  // failures in the current level
        public bool Off;       // switched off
        public bool Announced; // the notice was queued
        public bool Permanent; // off for the whole session
    }

    /// <summary>
    /// Keyed by feature name and shared by On, Fail, NewLevel, DisableForSession and Summary.
    /// </summary>
    private static readonly Dictionary<string, State> States = new();
    /// <summary>
    /// Features switched off by Fail whose popup hasn't been shown yet; TickNotice empties it.
    /// </summary>
    private static readonly List<string> Pending = new();
    /// <summary>
    /// Number of failures within one level that switches a feature off.
    /// </summary>
    private const int FailLimit = 5;

    /// <summary>
    /// An unknown feature counts as on; only an existing state with Off set returns false.
    /// </summary>
    public static bool On(string feature) => !(States.TryGetValue(feature, out var s) && s.Off);

    public static void Fail(string feature, Exception e)
    {
        // The whole body is wrapped so that recording a failure can never itself throw into the
        // feature's caller.
        try
        {
            if (!States.TryGetValue(feature, out var s)) States[feature] = s = new State();
            s.Total++;
            s.ThisLevel++;
            // Only the session's first failure logs the full exception; later ones are just
            // counted, so a repeating error doesn't flood the log.
            if (s.Total == 1)
                Plugin.Log.LogError($"[{feature}] error (logged once; the game carries on): {e}");
            // With FailLimit 5, the fifth failure in one level turns the feature off; further
            // failures keep counting without re-announcing.
            if (!s.Off && s.ThisLevel >= FailLimit)
            {
                s.Off = true;
                // Announced is never cleared, so the warning and popup come only the first time a
                // feature is switched off in a session; later levels switch it off silently.
                if (!s.Announced)
                {
                    s.Announced = true;
                    Plugin.Log.LogWarning($"[{feature}] failed {s.ThisLevel} times: switched off until the next level. Everything else keeps working.");
                    Pending.Add(feature);
                }
            }
        }
        catch { }
    }

    // A new level: errors caused by the old level's state get another chance.
    public static void NewLevel()
    {
        // Total is kept, so the full exception isn't logged again. The per-level count restarts at
        // zero, and only non-permanent features are switched back on.
        foreach (var s in States.Values)
        {
            if (!s.Permanent) s.Off = false;
            s.ThisLevel = 0;
        }
    }

    // The game changed something for good (GameCheck): the feature stays off this session.
    public static void DisableForSession(string feature)
    {
        if (!States.TryGetValue(feature, out var s)) States[feature] = s = new State();
        // Announced is set so Fail never queues a popup for a feature GameCheck already reported.
        // Total stays 0, so the first real exception afterwards is still logged once.
        s.Off = s.Permanent = s.Announced = true;
    }

    public static void TickNotice()
    {
        // Returns before clearing when there is no runtime instance, so queued names wait until
        // one exists.
        if (Pending.Count == 0 || RpgRuntime.Instance == null) return;
        var names = string.Join(", ", Pending);
        // Cleared before Notify, so if Notify throws, those names are dropped rather than retried.
        Pending.Clear();
        try
        {
            RpgRuntime.Instance.Notify(RpgRuntime.PopupKind.Other,
                $"RepoRPG: '{names}' hit an error and was switched off until the next level. The rest of the mod keeps working.",
                new Color(1f, 0.6f, 0.4f), "");
        }
        catch { }
    }

    /// <summary>
    /// One entry per feature that ever failed or was disabled, for example "Pacify x3,
    /// SpawnPointsPatch x0 (off)". A session-disabled feature shows x0 if it never threw.
    /// </summary>
    public static string Summary()
    {
        if (States.Count == 0) return "no errors";
        var parts = new List<string>();
        foreach (var kv in States)
            parts.Add($"{kv.Key} x{kv.Value.Total}{(kv.Value.Off ? " (off)" : "")}");
        return string.Join(", ", parts);
    }
}

/// <summary>
/// RepoRPG needs MenuLib (package "MenuLib by REPOModding"). The deprecated nickklmao package uses the same
/// plugin id, so BepInEx loads only one of them. This logs which copies are installed and which one loaded.
/// </summary>
internal static class MenuLibCheck
{
    /// <summary>
    /// Key for looking up the loaded MenuLib in Chainloader.PluginInfos.
    /// </summary>
    public const string Guid = "nickklmao.menulib";
    public const string Package = "MenuLib by REPOModding";
    public const string DeprecatedPackage = "nickklmao-MenuLib";
    /// <summary>
    /// Makes CheckLoaded do its work only once per session.
    /// </summary>
    private static bool _checked;

    /// <summary>Logs every MenuLib.dll in the plugins folder that points to a wrong install.</summary>
    public static void CheckInstall()
    {
        try
        {
            // The search below covers every subfolder of BepInEx's plugins folder.
            var root = Paths.PluginPath;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            var all = new List<string>();
            foreach (var f in Directory.GetFiles(root, "MenuLib.dll", SearchOption.AllDirectories)) all.Add(f);
            // A copy counts as deprecated when its path contains "nickklmao" in any letter case,
            // for example a folder named after the deprecated package.
            var nick = all.FindAll(f => f.IndexOf("nickklmao", StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (var f in nick)
                Plugin.Log.LogWarning($"[MenuLib] The deprecated MenuLib by nickklmao is installed ({Relative(root, f)}). " +
                    $"Uninstall \"{DeprecatedPackage}\" in your mod manager and keep \"{Package}\" (REPOModding-MenuLib). Both use the same id, so BepInEx loads only one of them.");
            // The "several copies" warning is given only when no copy was flagged as deprecated,
            // because that case already got its own message above.
            if (all.Count > 1 && nick.Count == 0)
                Plugin.Log.LogWarning($"[MenuLib] {all.Count} copies of MenuLib.dll are installed ({string.Join(", ", all.ConvertAll(c => Relative(root, c)))}). " +
                    $"Keep only \"{Package}\" (REPOModding-MenuLib) and remove the others.");
        }
        catch (Exception e) { Plugin.Log.LogInfo($"[MenuLib] couldn't check the installed copies: {e.Message}"); }
    }

    /// <summary>Logs, once, which MenuLib actually loaded.</summary>
    public static void CheckLoaded(bool available)
    {
        if (_checked) return;
        // Set before the work, so a failure inside isn't retried on a later call.
        _checked = true;
        try
        {
            if (!available)
                Plugin.Log.LogWarning($"[MenuLib] MenuLib isn't installed (or failed to load). It's a listed dependency of RepoRPG (\"{Package}\", REPOModding-MenuLib 2.6.0 or newer); install it from your mod manager's Online tab. Nothing is missing meanwhile: RepoRPG's menu opens with the K key (View on a controller).");
            else if (Chainloader.PluginInfos.TryGetValue(Guid, out var info) && info != null)
            {
                // Location may be null; an empty path then simply fails the nickklmao test.
                var path = info.Location ?? "";
                Plugin.Log.LogInfo($"[MenuLib] using MenuLib {info.Metadata?.Version} ({path}).");
                if (path.IndexOf("nickklmao", StringComparison.OrdinalIgnoreCase) >= 0)
                    Plugin.Log.LogWarning($"[MenuLib] the loaded MenuLib is the deprecated nickklmao package. Install \"{Package}\" (REPOModding-MenuLib) and uninstall \"{DeprecatedPackage}\".");
                // Version text that doesn't parse skips the age check silently. "2.5.1" parses and
                // is below 2.6.0, so it triggers the warning.
                if (info.Metadata != null && Version.TryParse(info.Metadata.Version?.ToString() ?? "", out var v) && v < new Version(2, 6, 0))
                    Plugin.Log.LogWarning($"[MenuLib] MenuLib {info.Metadata.Version} is older than 2.6.0 (the version for R.E.P.O. 0.5.0): update \"{Package}\".");
            }
        }
        catch (Exception e) { Plugin.Log.LogInfo($"[MenuLib] couldn't read the loaded plugin list: {e.Message}"); }
    }

    private static string Relative(string root, string path)
    {
        // Paths under the plugins folder are shown as "plugins" followed by the rest of the path
        // after the root; any other path is returned whole, including when the comparison throws.
        try { return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? "plugins" + path.Substring(root.Length) : path; }
        catch { return path; }
    }
}
