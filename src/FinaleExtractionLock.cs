using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// On the season's finale level the extraction point can't be used
    /// while a top-tier elite is still alive; the player is told why, at
    /// most once every three seconds.
    /// </summary>
    [HarmonyPatch]
    internal static class FinaleExtractionLock
    {
        private static float _toldAt = -9f;

        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.Method(typeof(ExtractionPoint), "OnClick"); }
        [HarmonyPrepare] private static bool Prepare() { return TargetMethod() != null; }

        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                if (!Season.On || Season.Won || !Season.IsFinaleLevel(RunInfo.LevelIndex) || !Game.InLevel()) return true;
                foreach (var kv in Elites.All)
                {
                    if (kv.Value.Tier < 3) continue;
                    if (Time.unscaledTime - _toldAt > 3f)
                    {
                        _toldAt = Time.unscaledTime;
                        RpgRuntime.Instance?.Toast("Defeat The Liquidator first: the extraction is sealed", new Color(1f, 0.55f, 0.45f), 3f);
                    }
                    return false;
                }
            }
            catch (System.Exception ex) { Guard.Fail(nameof(FinaleExtractionLock), ex); }
            return true;
        }
    }
}
