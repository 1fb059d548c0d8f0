using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace RepoRPG
{
    // Research samples: a few valuables per level, picked by the host and marked
    // with a teal light and beam; extracting one grants research to the team.
    // Host picks them when the level generates; they sync by Photon view id.
    internal static class ResearchSamples
    {
        public static readonly Color Teal = new Color(0.25f, 0.95f, 0.85f);
        private static int _level = int.MinValue;
        private static readonly List<int> Ids = new List<int>();
        private static readonly HashSet<int> Credited = new HashSet<int>();
        private static readonly List<ValuableObject> Objs = new List<ValuableObject>();
        public static IReadOnlyList<ValuableObject> Live => Objs;

        private static int ViewIdOf(Component c)
        {
            PhotonView v = c.GetComponent<PhotonView>();
            return v != null ? v.ViewID : 0;
        }

        public static bool IsSample(ValuableObject v) => v != null && Objs.Contains(v);

        private static int _pickedFor;

        // Host-side, shortly after each level generates: roll samples among the live
        // valuables and tell the team. Runs until it has rolled once for this level.
        private static float _levelSeenAt;
        private static float _nextTick;
        private static int _levelKey;
        public static void HostTick()
        {
            if (!Game.IsMaster() || !Research.On || Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + 0.5f;
            if (!Game.InLevel() || Game.IsLoading())
            {
                return;
            }
            int key = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
            if (key != _levelKey)
            {
                _levelKey = key;
                _levelSeenAt = Time.time;
            }
            if (_pickedFor == key || Time.time - _levelSeenAt < 4f)
            {
                return; // once per level; wait for the map's valuables to finish placing
            }
            _pickedFor = key;
            List<int> pick = new List<int>();
            bool expedition = FieldResearch.IsExpedition(RunInfo.LevelIndex);
            // Deterministic per level.
            System.Random rng = new System.Random(unchecked(RunInfo.Seed * 17 + RunInfo.LevelIndex * 131));
            // A chance for a sample on top of the minimum, then a smaller one for a
            // second; that one grows with depth and the research data multiplier.
            float chance = Mathf.Clamp(Plugin.Cfg.ResearchSampleChance.Value, 0f, 100f) / 100f;
            float second = Mathf.Clamp01(0.05f * Mathf.Max(0, RunInfo.LevelIndex) + (Research.DataMult() - 1f) * 0.3f);
            int wanted = Mathf.Clamp(Plugin.Cfg.ResearchSamplesMin.Value, 0, 3);
            if (rng.NextDouble() < chance)
            {
                wanted += 1;
            }
            if (rng.NextDouble() < chance * second)
            {
                wanted += 1;
            }
            wanted = Mathf.Min(wanted, 3);
            if (expedition)
            {
                wanted = Mathf.Max(1, wanted) * 2;
            }
            if (wanted > 0)
            {
                Vector3 team = Vector3.zero;
                int n = 0;
                foreach (PlayerAvatar pl in Game.Players())
                {
                    if (pl != null)
                    {
                        team += pl.transform.position;
                        n++;
                    }
                }
                if (n > 0)
                {
                    team /= n;
                }
                List<ValuableObject> valuables = new List<ValuableObject>(UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None));
                valuables.RemoveAll(v => v == null || ViewIdOf(v) == 0 || Game.Get<int>(v, "dollarValueOverride", 0) != 0);
                // Farthest from the team first; pick at random among the farthest
                // fifth (at least as many as wanted).
                valuables.Sort((a, b) =>
                    (b.transform.position - team).sqrMagnitude.CompareTo((a.transform.position - team).sqrMagnitude));
                int take = Mathf.Min(valuables.Count, Mathf.Max(wanted, valuables.Count / 5));
                for (int k = 0; k < wanted && take > 0; k++, take--)
                {
                    int at = rng.Next(take);
                    pick.Add(ViewIdOf(valuables[at]));
                    valuables.RemoveAt(at);
                }
            }
            Net.SendSamples(RunInfo.LevelIndex, pick.ToArray(), -1);
            Plugin.Log.LogInfo($"[research] {pick.Count} research sample(s) this level (level {RunInfo.LevelIndex + 1}).");
        }

        // A late joiner missed the roll; resend this level's samples to them.
        public static void HostSendTo(int actor)
        {
            if (!Game.IsMaster() || _level != RunInfo.LevelIndex || Ids.Count <= 0)
            {
                return;
            }
            Net.SendSamples(_level, Ids.ToArray(), actor);
        }
        public static void Apply(int level, int[] ids)
        {
            if (level != _level)
            {
                Ids.Clear();
                Objs.Clear();
                Credited.Clear();
                _level = level;
            }
            foreach (int id in ids)
            {
                if (Ids.Contains(id))
                {
                    continue;
                }
                Ids.Add(id);
                PhotonView pv = PhotonView.Find(id);
                ValuableObject v = pv != null ? pv.GetComponent<ValuableObject>() : null;
                if (v == null)
                {
                    continue;
                }
                Objs.Add(v);
                try
                {
                    // A teal halo you can see from across a normal room.
                    GameObject halo = new GameObject("RepoRPG Sample Light");
                    halo.transform.SetParent(v.transform, false);
                    Light light = halo.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = Teal;
                    light.range = 3f;
                    light.intensity = 2.6f;
                    light.shadows = LightShadows.None;
                    // And a fading beam rising above it.
                    GameObject beam = new GameObject("RepoRPG Sample Beam");
                    beam.transform.SetParent(v.transform, false);
                    LineRenderer lr = beam.AddComponent<LineRenderer>();
                    lr.useWorldSpace = false;
                    lr.positionCount = 2;
                    lr.SetPosition(0, Vector3.zero);
                    lr.SetPosition(1, Vector3.up * 2.2f);
                    lr.startWidth = 0.06f; lr.endWidth = 0.01f;
                    Shader sh = Shader.Find("Sprites/Default");
                    if (sh != null)
                    {
                        lr.material = new Material(sh);
                    }
                    lr.startColor = new Color(Teal.r, Teal.g, Teal.b, 0.85f);
                    lr.endColor = new Color(Teal.r, Teal.g, Teal.b, 0f);
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                }
                catch { /* cosmetic only */ }
            }
        }

        // Extracting a sample grants research to the whole team, once per sample.
        public static void HostExtracted(ValuableObject v)
        {
            int id = v != null ? ViewIdOf(v) : 0;
            if (id == 0 || !Ids.Contains(id) || !Credited.Add(id))
            {
                return; // not a sample, or already counted this run
            }
            Research.HostGrantAll(15f, "Research sample");
        }

        public static void Reset()
        {
            Ids.Clear();
            Objs.Clear();
            Credited.Clear();
            _level = int.MinValue;
        }

        /// <summary>Debug page: the host makes the valuable nearest the point a research sample of this level.</summary>
        public static string DebugNearest(Vector3 at)
        {
            if (!Game.IsMaster() || !Research.On) return "Only the host can pick research samples";
            ValuableObject best = null;
            float bestD = float.MaxValue;
            foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
            {
                if (v == null || ViewIdOf(v) == 0 || Ids.Contains(ViewIdOf(v))) continue;
                float d = (v.transform.position - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = v; }
            }
            if (best == null) return "No valuable left to mark";
            Net.SendSamples(RunInfo.LevelIndex, new[] { ViewIdOf(best) }, -1);
            return best.name + " is now a research sample";
        }

        // Host only: makes a Scavenger's find a research sample on this level.
        public static void HostAdd(GameObject go)
        {
            if (!Game.IsMaster() || !Research.On || go == null || _level != RunInfo.LevelIndex)
            {
                return;
            }
            int id = ViewIdOf(go.transform);
            if (id == 0 || Ids.Contains(id))
            {
                return;
            }
            Net.SendSamples(RunInfo.LevelIndex, new[] { id }, -1);
            Plugin.Log.LogInfo("[research] a Scavenger's find is a research sample.");
        }

        public static int Left => Mathf.Max(0, Ids.Count - Credited.Count);
        public static int Count => Ids.Count;
    }

    // Haggle: a coin flip per actor per level on one shop key, for a discount or
    // a markup. It's rolled once per actor per level; a repeat roll on the same
    // key returns the same price, and on any other key returns 0.
    internal static class Haggle
    {
        private static readonly Dictionary<int, (string Key, float Mult, int Level, int RunHash)> Done = new Dictionary<int, (string, float, int, int)>();

        private static int RunHash() => (RunInfo.Key + "/" + RunInfo.RunId).GetHashCode();

        public static float HostRoll(int actor, string key)
        {
            if (Done.TryGetValue(actor, out var d) && d.Level == RunInfo.LevelIndex && d.RunHash == RunHash())
            {
                return d.Key == key ? d.Mult : 0f;
            }
            float mult = UnityEngine.Random.value < 0.5f ? 0.75f : 1.1f;
            Done[actor] = (key, mult, RunInfo.LevelIndex, RunHash());
            Plugin.Log.LogInfo($"[research] haggle by actor {actor} on {key}: x{mult:0.00}.");
            return mult;
        }

        public static float HostMult(int actor, string key)
        {
            return Done.TryGetValue(actor, out var d) && d.Level == RunInfo.LevelIndex && d.RunHash == RunHash() && d.Key == key ? d.Mult : 1f;
        }
    }
}
