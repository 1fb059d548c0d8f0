/*
 * Plugin is the BepInEx entry point, and Awake sets everything up in a fixed order. Old data and
 * settings files are migrated first, then ModConfig is built from Config, then each data store
 * loads. Next, every Harmony patch class is applied one at a time. Finally, a hidden object that
 * survives scene loads hosts the runtime components before networking starts. The Harmony instance
 * is kept so ReportPatchNeighbours can later list other mods that touch the same methods, and a
 * config change handler marks synced settings for re-sending on the master.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "rpgmod.semibotrpg";
        public const string Name = "RepoRPG";
        public const string Version = "1.0.88";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ModConfig Cfg;
        internal static ClassDatabase Db;
        internal static RpgData Rpg;
        private Harmony _harmony;

        private void Awake()
        {
            // Instance and Log are set first because the migration and patching helpers below log
            // through Log.
            Instance = this;
            Log = Logger;
            RenameMigration.MigrateData();
            RenameMigration.CheckOldInstall();
            // Runs before ModConfig is built at the next step, so Config already holds the
            // carried-over settings when it is handed over.
            MigrateOldConfig();

            MenuLibCheck.CheckInstall();

            Cfg = new ModConfig(Config);
            // A failed preset table check only logs a warning, and startup continues.
            try { DifficultyPresets.Validate(); }
            catch (Exception e) { Log.LogWarning("[difficulty] preset table check failed: " + e.Message); }
            VanillaStyle.LoadSaved();
            Db = ClassDatabase.Load();
            Rpg = ClassDatabase.LoadRpgData();
            GearSets.Load();
            GearX.Load();
            Market.Load();
            Research.Load();
            ShopX.Load();
            Perks.Load();
            AttrBonus.Load();
            Synergies.Load();
            Account.Load();
            Guide.Load();
            Bosses.Load();
            RunShape.Load();
            Season.Load();
            Routes.Load();
            Heat.Load();
            RunDepth.Load();
            TeamContracts.Load();
            ContractBoard.Load();
            Log.LogInfo($"Loaded {Db.Classes.Count} classes, {Rpg.attributes.Length} attributes, {Rpg.slots.Length} gear slots.");

            // The Harmony id is Guid, and ReportPatchNeighbours compares patch owners against it
            // to leave out this plugin's own patches.
            _harmony = new Harmony(Guid);
            PatchAllSafely(_harmony);

            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps its components alive across level changes.
            var host = new GameObject("RepoRPG.Runtime");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<RpgRuntime>();
            host.AddComponent<HostDirector>();
            host.AddComponent<ClassHost>();
            Net.Init();
            NetCodeCheck.RunSoon();
            // Re-pushes only when a synced setting is actually changed.
            Config.SettingChanged += (_, e) =>
            {
                // Skipped while SettingsSync.Applying is set, and for entries SettingsSync doesn't
                // count as synced.
                if (SettingsSync.Applying || !SettingsSync.IsSynced(e.ChangedSetting.Definition)) return;
                // Only the master marks settings dirty, and not while SettingsSync.Overridden is
                // set; the ?. covers a runtime that doesn't exist yet.
                if (Game.IsMaster() && !SettingsSync.Overridden) RpgRuntime.Instance?.MarkSettingsDirty();
            };

            Log.LogInfo($"{Name} {Version} ready. Menu: {Cfg.MenuKey.Value}, ability: {Cfg.AbilityKey.Value}.");
        }

        // Reports other mods that patch the same methods (compatible coexistence is logged).
        internal static void ReportPatchNeighbours()
        {
            var harmony = Instance._harmony;
            // _harmony stays null until Awake creates it, and then nothing is reported.
            if (harmony == null) return;
            int reported = 0;
            try
            {
                foreach (var method in harmony.GetPatchedMethods())
                {
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    // A set, so a mod with several patches on one method is named only once.
                    var others = new HashSet<string>();
                    bool risky = false;
                    // Risky kinds are wrappers whose result changes what the base method itself does or returns (a prefix returning bool, or a code rewrite); observers just run alongside.
                    foreach (var p in info.Prefixes)
                        if (p.owner != Guid) { others.Add(p.owner); if (p.PatchMethod.ReturnType == typeof(bool)) risky = true; }
                    foreach (var p in info.Transpilers)
                        if (p.owner != Guid) { others.Add(p.owner); risky = true; }
                    foreach (var p in info.Postfixes)
                        if (p.owner != Guid) others.Add(p.owner);
                    foreach (var p in info.Finalizers)
                        if (p.owner != Guid) others.Add(p.owner);
                    if (others.Count == 0) continue;
                    // reported counts shared methods, not mods.
                    reported++;
                    string name = method.DeclaringType?.Name + "." + method.Name;
                    string who = string.Join(", ", others);
                    if (risky)
                        Log.LogWarning(name + " is also changed by " + who + " in a way that can skip or rewrite it. "
                            + "If a RepoRPG feature tied to it stops working, that mod is the likely cause.");
                    else
                        Log.LogInfo(name + " is also patched by " + who + " (compatible: both run).");
                }
            }
            catch (Exception e) { Log.LogDebug("Patch report skipped: " + e.Message); }
            if (reported == 0) Log.LogInfo("No other mod patches the same game methods as RepoRPG.");
        }

        // Copies the old settings file over the new one unless the new one already holds settings, then moves the old file into a backup.
        private void MigrateOldConfig()
        {
            try
            {
                string configDir = BepInEx.Paths.ConfigPath;
                string oldFile = Path.Combine(configDir, "briletro.semibotrpg.cfg");
                string newFile = Config.ConfigFilePath;
                if (!File.Exists(oldFile)) return;
                // Compared case-insensitively; if the old name already is this plugin's file,
                // there is nothing to move.
                bool sameFile = string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase);
                if (sameFile) return;
                // A new file over 200 bytes counts as already holding settings and is kept. A
                // missing or smaller one is overwritten, and Config is reloaded from it.
                if (!(File.Exists(newFile) && new FileInfo(newFile).Length > 200L))
                {
                    File.Copy(oldFile, newFile, overwrite: true);
                    Config.Reload();
                    Log.LogInfo("[config] settings carried over from the old settings file to " + Guid + ".cfg.");
                }
                string backupDir = Path.Combine(BepInEx.Paths.ConfigPath, Name);
                Directory.CreateDirectory(backupDir);
                string backup = Path.Combine(backupDir, "old-settings.cfg.bak");
                // An earlier backup is deleted because File.Move throws when the destination
                // already exists.
                if (File.Exists(backup)) File.Delete(backup);
                File.Move(oldFile, backup);
            }
            catch (Exception e)
            {
                // Any failure leaves the old file in place, so the next start tries again; by then
                // a copied new file over 200 bytes is no longer overwritten.
                Log.LogWarning("[config] couldn't carry over the old settings file (" + e.Message + "); defaults are used.");
            }
        }

        // Protects against class patches that don't match the current game version (each skipped patch disables its own feature).
        private static void PatchAllSafely(Harmony harmony)
        {
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types fail to load; the types
            // that did load are still patched.
            try { types = typeof(Plugin).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }
            var failed = new List<string>();
            // Each patch class is processed on its own, so one that throws or resolves to nothing
            // is added to failed without stopping the rest.
            foreach (var type in Array.FindAll(types, t => Attribute.IsDefined(t, typeof(HarmonyPatch), true)))
            {
                try
                {
                    var result = harmony.CreateClassProcessor(type).Patch();
                    // Nothing patched because the class's attributes didn't resolve against this game version.
                    if (result == null || result.Count == 0) { failed.Add(type.Name); }
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Patch {type.Name} skipped (game may have changed): {e.GetBaseException().Message}");
                    failed.Add(type.Name);
                }
            }
            // GameCheck.Run receives the names of every skipped patch class.
            GameCheck.Run(failed);
            // If scene hooks can't be installed, SpawnPointsPatch is turned off for the session
            // through Guard.
            try { BigLobby.HookScenes(); }
            catch (Exception e) { Guard.DisableForSession(nameof(SpawnPointsPatch)); Log.LogWarning("[compat] couldn't watch scene loads (" + e.Message + "): extra spawn points are off."); }
        }
    }
}
