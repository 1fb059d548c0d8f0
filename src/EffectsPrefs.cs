/*
 * Persists whether the Total Effects view was open in a config entry; Get returns false and Set
 * does nothing until Bind has run.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace RepoRPG;

internal static class EffectsPrefs
{
	public static ConfigEntry<bool> Open;

	public static void Bind(ConfigFile c)
	{
		Open = c.Bind("Internal", "EffectsOpen", false, "Class tab: the Total Effects view was open last time (reopened with the menu; managed by the mod).");
	}

	public static bool Get() => Open != null && Open.Value;

	public static void Set(bool on)
	{
		// An unchanged value returns early, so no save happens.
		if (Open == null || Open.Value == on)
		{
			return;
		}
		try { SettingsSync.SaveLocalChange(() => Open.Value = on); }
		catch { }
	}
}
