using UnityEngine;

namespace RepoRPG;

/// <summary>
/// The single place where the local player's sprint drain (PlayerController.EnergySprintDrain) is
/// adjusted: the game's value is multiplied by RpgMult and raised to a floor (a config percent of the
/// vanilla drain) unless exempted. The value is swapped in before the game uses it and restored after.
/// </summary>
internal static class SprintDrain
{
    // Set for the frames in which the floor must not apply.
    public static bool FloorExempt;

    private static PlayerController _pc;
    private static float _vanilla = -1f;
    private static float _saved;
    private static float _wrote;
    private static bool _swapped;

    /// <summary>Vanilla/base drain per second, captured the first time the level's controller is seen.</summary>
    public static float Vanilla => _vanilla;
    /// <summary>The RepoRPG multiplier on the drain.</summary>
    public static float RpgMult = 1f;
    /// <summary>The game's drain seen last (-1 until the first capture).</summary>
    public static float LastGame { get; private set; } = -1f;
    /// <summary>The drain the mod used last (RepoRPG's part + the floor).</summary>
    public static float LastUsed { get; private set; } = -1f;
    public static bool LastFloored { get; private set; }

    private static float _logGame = -1f, _logMult = -1f;

    /// <summary>The sprint drain floor, in percent of vanilla.</summary>
    public static float FloorPct => Mathf.Clamp(Plugin.Cfg.MinSprintDrain.Value, 0f, 100f);

    // Remembers the controller and its base drain, and resets what was seen and logged.
    public static void Capture(PlayerController pc)
    {
        _pc = pc;
        _vanilla = Game.Get<float>(pc, "EnergySprintDrain");
        LastGame = -1f; LastUsed = -1f; _logGame = -1f; _logMult = -1f;
    }

    /// <summary>
    /// The drain to use: the game's drain times RpgMult, raised to FloorPct % of vanilla unless exempted.
    /// </summary>
    public static float Combine(float game, out bool floored)
    {
        floored = false;
        var rpg = game * Mathf.Max(0f, RpgMult);
        if (!FloorExempt && _vanilla > 0f)
        {
            var floor = _vanilla * FloorPct / 100f;
            if (rpg < floor) { rpg = floor; floored = true; }
        }
        return rpg;
    }

    public static void Before(PlayerController pc)
    {
        _swapped = false;
        if (pc == null || pc != PlayerController.instance) return; // the rest of the crew drains nothing locally
        if (pc != _pc || _vanilla <= 0f) Capture(pc);
        var game = Game.Get<float>(pc, "EnergySprintDrain");
        var used = Combine(game, out var floored);
        LastGame = game; LastUsed = used; LastFloored = floored;
        if (Mathf.Abs(game - _logGame) > 0.0001f ||
            (Plugin.Cfg.StaminaDebug.Value && Mathf.Abs(RpgMult - _logMult) > 0.02f)) LogChange(game, used, floored);
        if (Mathf.Abs(used - game) < 1e-6f) return;
        _saved = game; _wrote = used;
        Game.Set(pc, "EnergySprintDrain", used);
        _swapped = true;
    }

    public static void After(PlayerController pc)
    {
        if (!_swapped) return;
        _swapped = false;
        // restore only if the value is still the one written here
        if (Mathf.Abs(Game.Get<float>(pc, "EnergySprintDrain") - _wrote) < 1e-6f) Game.Set(pc, "EnergySprintDrain", _saved);
    }

    private static void LogChange(float game, float used, bool floored)
    {
        _logGame = game; _logMult = RpgMult;
        if (_vanilla <= 0f) return;
        var lv = Upgrades.StaminaLevelsText(Game.SteamId(Game.LocalPlayer()));
        Plugin.Log.LogInfo($"[stamina] sprint drain: vanilla {_vanilla:0.###}/s, after upgrade mods {game:0.###}/s (x{game / _vanilla:0.###}), " +
            $"RepoRPG x{RpgMult:0.###}{(FloorExempt ? " (Featherlight free)" : "")}, floor {FloorPct:0}% of vanilla = {_vanilla * FloorPct / 100f:0.###}/s " +
            $"-> uses {used:0.###}/s (x{used / _vanilla:0.###}{(floored ? ", at the floor" : "")}). {lv}");
    }
}
