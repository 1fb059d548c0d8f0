using HarmonyLib;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// Battery cost per round for supported weapons: an overclocked
    /// holder pays the configured Overclock cost, Efficient Rounds save a
    /// share of it, and everything else pays full price.
    /// </summary>
    internal static class BatteryRule
    {
        public static float CostMult(UnityEngine.Component battery, out string why)
        {
            why = "";
            PlayerAvatar h = OverclockState.Holder(battery);
            if (h == null) return 1f;
            PhysGrabObject g = battery.GetComponent<PhysGrabObject>() ?? battery.GetComponentInParent<PhysGrabObject>();
            if (g == null || !OverclockWeapons.Supported(g, out _)) return 1f;
            float m2, p2;
            if (ClassHost.Overclocked(h, out m2, out p2))
            {
                why = "Overclock";
                return Mathf.Clamp01(Plugin.Cfg.OverclockBatteryCost.Value / 100f);
            }
            float save = GunTuner.BatterySave(battery);
            if (save > 0f) { why = "Efficient Rounds"; return 1f - save / 100f; }
            return 1f;
        }

        /// <summary>
        /// Per battery, how much of a bar block the reduced costs have
        /// saved so far; SkipBar reports a skip each time a whole block has
        /// been saved.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, float> BarAcc = new System.Collections.Generic.Dictionary<int, float>();
        private static readonly System.Collections.Generic.Dictionary<int, int> Logged = new System.Collections.Generic.Dictionary<int, int>();

        public static bool SkipBar(UnityEngine.Component battery, float mult)
        {
            if (mult <= 0.001f) return true;          // free round: no blocks
            if (mult >= 0.999f) return false;         // full price: one per block
            int id = battery.GetInstanceID();
            BarAcc.TryGetValue(id, out float acc);
            acc += (1f - mult) * 100f;
            bool cross = acc >= 100f;
            if (cross) acc -= 100f;
            BarAcc[id] = acc;
            if (BarAcc.Count > 256) BarAcc.Clear();
            return cross;
        }

        public static void Note(UnityEngine.Component gun, string path, float before, float after, float mult, string why)
        {
            if (why != "Overclock") return;
            int k = gun.GetInstanceID() ^ Mathf.FloorToInt(Time.time / 10f);
            Logged.TryGetValue(k, out int n);
            if (n >= 5) return;
            Logged[k] = n + 1;
            if (Logged.Count > 256) Logged.Clear();
            Plugin.Log.LogInfo($"[overclock] battery {gun.name}: {before:0.##} -> {after:0.##} ({path}, cost x{mult:0.##}).");
        }

        public static void Reset()
        {
            BarAcc.Clear();
            Logged.Clear();
        }

        /// <summary>
        /// Whether a held object counts as a cart battery: it has a battery
        /// with charge left, and is neither a gun, a cart, nor a weapon we
        /// track.
        /// </summary>
        public static bool IsCartBattery(PhysGrabObject o, out ItemBattery bat)
        {
            bat = null;
            if (o == null || o.GetComponent<ItemGun>() != null || o.GetComponent<PhysGrabCart>() != null) return false;
            bat = o.GetComponent<ItemBattery>() ?? o.GetComponentInChildren<ItemBattery>();
            if (bat == null || Life(bat) <= 0.5f) { bat = null; return false; }
            if (OverclockWeapons.Supported(o, out _)) { bat = null; return false; }
            return true;
        }
        public static float Life(ItemBattery b) => Game.Get<float>(b, "batteryLife", 0f);

        /// <summary>
        /// Collects the batteries among a cart's items and returns their
        /// total charge.
        /// </summary>
        public static float CartBatteries(PhysGrabCart cart, System.Collections.Generic.List<ItemBattery> into)
        {
            into.Clear();
            float total = 0f;
            if (cart == null) return 0f;
            System.Collections.IList items = Game.Get<object>(cart, "itemsInCart", null) as System.Collections.IList;
            if (items == null) return 0f;
            foreach (object o in items)
                if ((o is PhysGrabObject po) && IsCartBattery(po, out ItemBattery b) && b != null && !into.Contains(b))
                {
                    into.Add(b); total += Life(b);
                }
            return total;
        }

        public static float MoveInto(ItemBattery gun, System.Collections.Generic.List<ItemBattery> from, float want)
        {
            float have = Life(gun);
            want = Mathf.Min(want, 100f - have);
            float took = 0f;
            foreach (ItemBattery b in from)
            {
                if (want - took < 0.5f) break;
                if (b == null || b == gun) continue;
                float l = Life(b), give = Mathf.Min(l, want - took);
                if (give < 0.5f) continue;
                int keep = Mathf.Clamp(Mathf.RoundToInt(l - give), 0, 100);
                b.SetBatteryLife(keep);
                took += l - keep;
            }
            if (took > 0f) gun.SetBatteryLife(Mathf.Clamp(Mathf.RoundToInt(have + took), 0, 100));
            return took;
        }
    }

    /// <summary>
    /// Each shot comes out of the weapon's own battery (ShootRPC). The
    /// charge before the shot is remembered, and afterwards the part of
    /// the spent cost that the cost multiplier waives is given back.
    /// </summary>
    [HarmonyPatch]
    internal static class GunShotBatteryPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        { return AccessTools.Method(typeof(ItemGun), "ShootRPC"); }
        [HarmonyPrepare] private static bool Prepare() { return TargetMethod() != null; }

        // Remembers the battery charge before the shot.
        [HarmonyPrefix]
        private static void Prefix(ItemGun __instance, out float __state)
        {
            __state = -1f;
            try
            {
                ItemBattery bat = Game.Get<ItemBattery>(__instance, "itemBattery", null);
                if (bat != null) __state = Game.Get<float>(bat, "batteryLife", -1f);
            }
            catch { }
        }

        [HarmonyPostfix]
        private static void Postfix(ItemGun __instance, float __state)
        {
            if (__state < 0f || !Guard.On(nameof(GunShotBatteryPatch))) return;
            try
            {
                ItemBattery bat = Game.Get<ItemBattery>(__instance, "itemBattery", null);
                if (bat == null) return;
                float now = Game.Get<float>(bat, "batteryLife", __state);
                float cost = __state - now;
                if (cost <= 0.0001f) return;                    // no shot fired
                float mult = BatteryRule.CostMult(bat, out string why);
                if (mult >= 0.999f) return;           // full price: the game's cost stands
                float r = now + cost * (1f - mult);
                Game.Set<float>(bat, "batteryLife", r);
                BatteryRule.Note(__instance, "shot", __state, r, mult, why);
            }
            catch (System.Exception ex) { Guard.Fail(nameof(GunShotBatteryPatch), ex); }
        }
    }
}
