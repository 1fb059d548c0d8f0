using System;
using System.IO;
using BepInEx;

namespace RepoRPG;

/// <summary>
/// "Semibot RPG" is now "RepoRPG". At startup the old config folder (BepInEx/config/SemibotRPG: account
/// progress, saved runs, presets) is copied into the new one, file by file, never overwriting files the
/// new folder already has, and a marker file makes it run once. The old folder is kept as a backup.
/// A failure is logged and touches nothing; the copy runs again next launch.
/// </summary>
internal static class RenameMigration
{
    public const string OldName = "Semibot RPG";
    private const string OldFolder = "SemibotRPG";
    private const string Marker = "migrated-from-SemibotRPG.txt";

    public static void MigrateData()
    {
        try
        {
            var oldDir = Path.Combine(Paths.ConfigPath, OldFolder);
            var newDir = ClassDatabase.Folder;
            if (!Directory.Exists(oldDir) || string.Equals(Path.GetFullPath(oldDir), Path.GetFullPath(newDir), StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(Path.Combine(newDir, Marker))) return;
            Directory.CreateDirectory(newDir);
            int copied = 0, skipped = 0;
            foreach (var file in Directory.GetFiles(oldDir, "*", SearchOption.AllDirectories))
            {
                var rel = file.Substring(oldDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var dest = Path.Combine(newDir, rel);
                if (File.Exists(dest)) { skipped++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest, false);
                copied++;
            }
            File.WriteAllText(Path.Combine(newDir, Marker),
                $"Copied from BepInEx/config/{OldFolder} on {DateTime.Now:yyyy-MM-dd HH:mm} when {OldName} became RepoRPG ({copied} files). " +
                "The old folder is kept as a backup and can be deleted once everything works.\n");
            Plugin.Log.LogInfo($"[rename] {OldName} is now RepoRPG: copied {copied} file(s) (account progress, saves, presets) from BepInEx/config/{OldFolder} " +
                $"to BepInEx/config/RepoRPG" + (skipped > 0 ? $" ({skipped} already there, kept)" : "") + ". The old folder stays as a backup.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[rename] couldn't copy your data from BepInEx/config/{OldFolder} to BepInEx/config/RepoRPG ({e.Message}). " +
                "Nothing was deleted: copy that folder's files over by hand, or start the game again to retry.");
        }
    }

    /// <summary>
    /// Warns when the old dll under its former name is still installed next to this one.
    /// </summary>
    public static void CheckOldInstall()
    {
        try
        {
            var root = Paths.PluginPath;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            foreach (var f in Directory.GetFiles(root, "SemibotRPG.dll", SearchOption.AllDirectories))
                Plugin.Log.LogWarning($"[rename] The old {OldName} is still installed ({f.Substring(root.Length).TrimStart('\\', '/')}). " +
                    $"It's the same mod under its old name: uninstall \"{OldFolder}\" in your mod manager and keep RepoRPG (BepInEx loads only one of the two).");
        }
        catch { }
    }
}
