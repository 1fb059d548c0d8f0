/*
 * Every quarter second it looks at the object each player holds. If that player has any of the
 * three gun upgrades and the object is a gun, it rewrites the gun's noise radius, spread, bullet
 * count, camera shake and recoil. All values are scaled from originals captured the first time the
 * gun is tuned, so repeated ticks never compound. Guns that no upgraded player held this tick get
 * their original values written back and are forgotten.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Applies the shop's gun upgrades to the gun each player is holding, and puts
    // any gun nobody holds any more back exactly as found.
    internal static class GunBench
    {
        /// <summary>
        /// Original values per tuned gun, captured once; a gun's presence here means its fields may
        /// currently be altered.
        /// </summary>
        private static readonly Dictionary<ItemGun, Orig> Tuned = new Dictionary<ItemGun, Orig>();
        /// <summary>
        /// Scratch list, needed because entries cannot be removed from `Tuned` while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<ItemGun> Gone = new List<ItemGun>();
        /// <summary>
        /// Guns handled this tick. When two upgraded players hold one gun, only the first one
        /// processed applies its upgrades.
        /// </summary>
        private static readonly HashSet<ItemGun> Seen = new HashSet<ItemGun>();
        private static float _next;

        // "Quiet" cuts how far away the shot is heard. Choke widens the spread and
        // adds a pellet. Stock cuts the camera shake and the recoil.
        public static void Tick()
        {
            // Throttles the work to once per 0.25 seconds.
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 0.25f;

            // Work out which gun everyone is tuning, and put any gun nobody holds
            // any more back exactly as found.
            Seen.Clear();
            // Outside a level `Seen` stays empty, so every tuned gun is restored below.
            if (Game.InLevel())
            {
                foreach (PlayerAvatar pl in Game.Players())
                {
                    if (pl == null)
                    {
                        continue;
                    }
                    float quiet = ClassStats.Get(pl, "shop.gun_quiet");
                    float choke = ClassStats.Get(pl, "shop.gun_choke");
                    float stock = ClassStats.Get(pl, "shop.gun_stock");
                    // A player with no upgrade adds nothing to `Seen`, so a gun they hold goes
                    // back to its originals unless another player tunes it.
                    if (quiet <= 0f && choke <= 0f && stock <= 0f)
                    {
                        continue;
                    }
                    PhysGrabber pg = pl.physGrabber;
                    PhysGrabObject item = pg != null && Game.Get<bool>(pg, "grabbed", false)
                        ? Game.Get<PhysGrabObject>(pg, "grabbedPhysGrabObject", null) : null;
                    ItemGun gun = item != null ? item.GetComponent<ItemGun>() : null;
                    if (gun == null || Seen.Contains(gun))
                    {
                        continue;
                    }
                    // Later ticks reuse these originals. For example, with an original spread of 4
                    // the choke gives max(7.2, 12) = 12 on every tick, and never 12 then 21.6.
                    if (!Tuned.TryGetValue(gun, out Orig orig))
                    {
                        Tuned[gun] = orig = new Orig
                        {
                            Inv = Game.Get<float>(gun, "investigateRadius", 20f),
                            Spread = Game.Get<float>(gun, "gunRandomSpread", 0f),
                            Shake = Game.Get<float>(gun, "cameraShakeMultiplier", 1f),
                            Recoil = Game.Get<float>(gun, "gunRecoilForce", 1f),
                            Bullets = Game.Get<int>(gun, "numberOfBullets", 1)
                        };
                    }
                    // A gunsmith with the recoil perk leaves recoil untouched by the stock,
                    // whatever its current value.
                    bool gunsmith = ClassStats.ClassOf(pl) == "gunsmith"
                        && ClassStats.Get(pl, "gunsmith.recoil") > 0f;
                    Game.Set<float>(gun, "investigateRadius", quiet > 0f ? orig.Inv * 0.25f : orig.Inv);
                    // The choke takes the larger of +80% and +8: spread 20 becomes 36, while
                    // spread 4 becomes 12.
                    Game.Set<float>(gun, "gunRandomSpread", choke > 0f ? Mathf.Max(orig.Spread * 1.8f, orig.Spread + 8f) : orig.Spread);
                    Game.Set<int>(gun, "numberOfBullets", choke > 0f ? orig.Bullets + 1 : orig.Bullets);
                    Game.Set<float>(gun, "cameraShakeMultiplier", stock > 0f ? orig.Shake * 0.3f : orig.Shake);
                    // The stock also cuts the recoil, unless the holder is a gunsmith
                    // with the recoil perk; otherwise a cut recoil is put back.
                    if (stock > 0f && !gunsmith)
                    {
                        Game.Set<float>(gun, "gunRecoilForce", orig.Recoil * 0.3f);
                        orig.Recoiled = true;
                    }
                    else if (orig.Recoiled && !gunsmith)
                    {
                        Game.Set<float>(gun, "gunRecoilForce", orig.Recoil);
                        orig.Recoiled = false;
                    }
                    Seen.Add(gun);
                }
            }
            if (Tuned.Count == 0)
            {
                return;
            }
            Gone.Clear();
            foreach (var kv in Tuned)
            {
                if (!Seen.Contains(kv.Key))
                {
                    Gone.Add(kv.Key);
                }
            }
            // Each gun is removed from `Tuned` even when destroyed, and only a still-existing gun
            // is written back.
            foreach (ItemGun gun in Gone)
            {
                Orig orig = Tuned[gun];
                Tuned.Remove(gun);
                if (gun != null)
                {
                    Put(gun, orig);
                }
            }
        }

        /// <summary>
        /// Recoil is written back only if the bench cut it, so a recoil value it never changed is
        /// left alone.
        /// </summary>
        private static void Put(ItemGun gun, Orig o)
        {
            Game.Set<float>(gun, "investigateRadius", o.Inv);
            Game.Set<float>(gun, "gunRandomSpread", o.Spread);
            Game.Set<int>(gun, "numberOfBullets", o.Bullets);
            Game.Set<float>(gun, "cameraShakeMultiplier", o.Shake);
            if (o.Recoiled)
            {
                Game.Set<float>(gun, "gunRecoilForce", o.Recoil);
            }
        }

        private sealed class Orig
        {
            public float Inv, Spread, Shake, Recoil;
            public int Bullets;
            public bool Recoiled;
        }

        /// <summary>
        /// Restores every still-existing tuned gun and forgets all of them, whether or not anyone
        /// still holds it.
        /// </summary>
        public static void Reset()
        {
            foreach (var kv in Tuned)
            {
                if (kv.Key != null)
                {
                    Put(kv.Key, kv.Value);
                }
            }
            Tuned.Clear();
        }
    }
}
