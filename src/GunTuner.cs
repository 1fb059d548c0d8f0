/*
 * Adjusts ItemGun stats for gunsmith-class players and gives their held items battery savings.
 * Tick runs at most every 0.25 s. It records a held gun's original cooldown, recoil and range in
 * Tuned the first time it sees the gun, writes stats scaled from those originals, and marks the
 * gun in Seen. After that, every Tuned gun missing from Seen is restored and dropped. BatterySave
 * supplies a percentage, and SkipBar turns it into a true result on a share of calls for each
 * battery. Reset restores all tuned guns and forgets battery progress.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Gunsmith holders get reduced recoil and longer range on the gun they grip, from one throttled pass per tick; guns no longer tuned get their original stats back.
    internal static class GunTuner
    {
        private static float _next;

        /// <summary>
        /// Looks for the PhysGrabObject on the component itself, then on its parents, and returns
        /// the first non-null avatar among its grabbers; returns null when nothing grabs it.
        /// </summary>
        private static PlayerAvatar Holder(Component c)
        {
            var g = c.GetComponent<PhysGrabObject>() ?? c.GetComponentInParent<PhysGrabObject>();
            if (g == null || g.playerGrabbing == null) return null;
            foreach (var pg in g.playerGrabbing)
                if (pg != null && pg.playerAvatar != null) return pg.playerAvatar;
            return null;
        }

        // 0-60 battery drain reduction.
        public static float BatterySave(Component battery)
        {
            var holder = Holder(battery);
            // Non-gunsmith holders and batteries nobody grabs get 0.
            if (holder == null || ClassStats.ClassOf(holder) != "gunsmith") return 0f;
            var item = battery.GetComponent<PhysGrabObject>() ?? battery.GetComponentInParent<PhysGrabObject>();
            // The item must also pass OverclockWeapons.Supported, and the clamp caps any stat
            // value above 60.
            if (item == null || !OverclockWeapons.Supported(item, out _)) return 0f;
            return Mathf.Clamp(ClassStats.Get(holder, "gunsmith.battery_save"), 0f, 60f);
        }

        private static readonly Dictionary<int, float> BarAcc = new Dictionary<int, float>();

        // Adds save% per call for this battery and returns true once per 100% accumulated, carrying the leftover over the 100 boundary (save 50 = every 2nd call, save 25 = every 4th).
        public static bool SkipBar(Component battery, float save)
        {
            int id = battery.GetInstanceID();
            // A battery not seen before starts at 0. With save 30 the sums run 30, 60, 90, then
            // 120, which returns true and keeps 20; the next true comes at 110 on the seventh
            // call.
            BarAcc.TryGetValue(id, out float acc);
            acc += save;
            bool flash = acc >= 100f;
            if (flash) acc -= 100f;
            BarAcc[id] = acc;
            // Past 256 tracked batteries the whole map is emptied, so every battery's partial
            // progress restarts at 0.
            if (BarAcc.Count > 256) BarAcc.Clear();
            return flash;
        }

        // Every quarter second: tunes each gun a gunsmith grips and restores the original stats of guns that were not tuned this pass.
        public static void Tick()
        {
            // _next throttles the passes. Seen is emptied on every pass, so outside a level
            // nothing is seen and every tuned gun is restored below.
            if (Time.time < _next) return;
            _next = Time.time + 0.25f;
            Seen.Clear();
            if (Game.InLevel())
            {
                foreach (var player in Game.Players())
                {
                    if (player == null) continue;
                    var grabber = player.physGrabber;
                    // A gun counts only while the grabber's grabbed flag is true and the grabbed
                    // object carries an ItemGun.
                    var held = grabber != null && Game.Get<bool>(grabber, "grabbed", false)
                        ? Game.Get<PhysGrabObject>(grabber, "grabbedPhysGrabObject", null) : null;
                    var gun = held != null ? held.GetComponent<ItemGun>() : null;
                    if (gun == null) continue;
                    bool gunsmith = ClassStats.ClassOf(player) == "gunsmith";
                    float fireRate = 0f;
                    float recoil = gunsmith ? Mathf.Clamp(ClassStats.Get(player, "gunsmith.recoil"), 0f, 60f) : 0f;
                    float range = gunsmith ? Mathf.Clamp(ClassStats.Get(player, "gunsmith.range"), 0f, 40f) : 0f;
                    if (fireRate <= 0f && recoil <= 0f && range <= 0f) continue;
                    // Originals are captured only on first sight, so repeated passes scale from
                    // them and never compound. Recoil 40 on a force of 1 gives 0.6; range 25 on a
                    // gunRange of 10 gives 12.5.
                    if (!Tuned.TryGetValue(gun, out var orig))
                    {
                        orig = new Orig
                        {
                            Cooldown = Game.Get<float>(gun, "shootCooldown", 0.1f),
                            Recoil = Game.Get<float>(gun, "gunRecoilForce", 1f),
                            Range = Game.Get<float>(gun, "gunRange", 10f)
                        };
                        Tuned[gun] = orig;
                    }
                    Put(gun, orig.Cooldown / (1f + Mathf.Clamp(fireRate, 0f, 100f) / 100f),
                        orig.Recoil * (1f - recoil / 100f), orig.Range * (1f + range / 100f));
                    Seen.Add(gun);
                }
            }
            if (Tuned.Count == 0) return;
            // Removals are gathered in Gone first because Tuned can't be changed while it is being
            // enumerated.
            Gone.Clear();
            foreach (var pair in Tuned)
                if (!Seen.Contains(pair.Key)) Gone.Add(pair.Key);
            foreach (var gone in Gone)
            {
                var orig = Tuned[gone];
                Tuned.Remove(gone);
                // A destroyed gun is still removed from Tuned but gets no stat write.
                if (gone != null) Put(gone, orig.Cooldown, orig.Recoil, orig.Range);
            }
        }

        private static readonly Dictionary<ItemGun, Orig> Tuned = new Dictionary<ItemGun, Orig>();
        private static readonly List<ItemGun> Gone = new List<ItemGun>();
        private static readonly HashSet<ItemGun> Seen = new HashSet<ItemGun>();

        private static void Put(ItemGun gun, float cooldown, float recoil, float range)
        {
            Game.Set(gun, "shootCooldown", cooldown);
            Game.Set(gun, "gunRecoilForce", recoil);
            Game.Set(gun, "gunRange", range);
        }

        /// <summary>
        /// Restores every tuned gun and empties Tuned and BarAcc; _next is left as it is.
        /// </summary>
        public static void Reset()
        {
            foreach (var pair in Tuned)
                if (pair.Key != null) Put(pair.Key, pair.Value.Cooldown, pair.Value.Recoil, pair.Value.Range);
            Tuned.Clear();
            BarAcc.Clear();
        }

        private sealed class Orig { public float Cooldown, Recoil, Range; }
    }
}
