/*
 * Maps a class's complexity number to a rating and label, and keeps the Total Effects open state
 * in a BepInEx config entry.
 */
using UnityEngine;

namespace RepoRPG;

/// <summary>The class complexity rating (1 Easy / 2 Medium / 3 Hard).</summary>
static class Complexity
{
    public static readonly string[] Names = { "Unrated", "Easy", "Medium", "Hard" };
    public static readonly string[] Filters = { "All", "Easy", "Medium", "Hard" };
    /// <summary>
    /// Zero or negative counts as 2 and anything above 3 as 3, so complexity 0 reads Medium and 7
    /// reads Hard.
    /// </summary>
    public static int Of(ClassDef c) => Mathf.Clamp(c.complexity <= 0 ? 2 : c.complexity, 1, 3);
    public static string Name(ClassDef c) => Names[Of(c)];
    /// <summary>
    /// A class tip, when present, follows the label after a colon, as in "Hard: " plus the tip.
    /// </summary>
    public static string TipLine(ClassDef c) => string.IsNullOrEmpty(c.complexityTip) ? Name(c) : Name(c) + ": " + c.complexityTip;
}

/// <summary>Whether the Class tab's Total Effects view was left open; remembered in the config.</summary>
static class EffectsPrefs
{
    public static BepInEx.Configuration.ConfigEntry<bool> Open;
    /// <summary>
    /// Must run before Get and Set; until then Get returns false and Set does nothing.
    /// </summary>
    public static void Bind(BepInEx.Configuration.ConfigFile c) => Open = c.Bind("Internal",
        "EffectsOpen", false, "Class tab: the Total Effects view was open last time (reopened with the menu; managed by the mod).");
    public static bool Get() => Open != null && Open.Value;
    public static void Set(bool on)
    {
        if (Open == null || Open.Value == on) return;
        // Skipped when the stored value already matches. Exceptions from the save are swallowed,
        // so a failed save never reaches the caller.
        try { SettingsSync.SaveLocalChange(() => Open.Value = on); } catch { }
    }
}
