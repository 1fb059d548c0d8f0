/*
 * Draws rope lines from grapplers to their hook anchors, and separately a temporary debug path for
 * a hook attempt. HookFx keeps one Line entry per actor number. Send draws locally and forwards
 * the same data over the mod network, while Show only records the anchor and end time. Tick, run
 * every frame, finds the actor's avatar, creates the renderer on first use and moves both ends.
 * HookDebugDraw holds a single renderer that stays on for six seconds after each Show.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal static class HookFx
    {
        private sealed class Line
        {
            public int Actor;
            public Vector3 Anchor;
            public float End;
            public LineRenderer Lr;
        }
        private static readonly List<Line> Lines = new List<Line>();
        private static Material _mat;

        /// <summary>One beam from the grappler's chest to the wall — drawn here and
        /// broadcast over the mod net.</summary>
        public static void Send(int actor, Vector3 anchor, float seconds)
        {
            Show(actor, anchor, seconds);
            Net.SendHookLine(actor, anchor, seconds);
        }

        /// <summary>
        /// Reuses the entry for this actor. When a new actor arrives and 20 entries already exist,
        /// it takes any entry whose time has run out; if none has, the request is dropped. Duration
        /// is clamped to 0–8 s.
        /// </summary>
        public static void Show(int actor, Vector3 anchor, float seconds)
        {
            Line l = null;
            foreach (Line x in Lines) if (x.Actor == actor) l = x;
            if (l == null)
            {
                if (Lines.Count >= 20)
                {
                    l = Lines.Find(x => x.End <= Time.time);
                    if (l == null) return;
                    l.Actor = actor;
                }
                else
                {
                    l = new Line { Actor = actor };
                    Lines.Add(l);
                }
            }
            l.Anchor = anchor;
            l.End = Time.time + Mathf.Clamp(seconds, 0f, 8f);
        }

        /// <summary>Keeps each beam's near end on the grappler's chest (they can move while
        /// hooked) and hides ended ones.</summary>
        public static void Tick()
        {
            if (Lines.Count == 0) return;
            float now = Time.time;
            foreach (Line l in Lines)
            {
                PlayerAvatar ava = null;
                // Expired lines skip the player search and leave ava null, so their renderer is
                // hidden. A live line whose actor has no avatar is hidden the same way.
                if (now < l.End)
                {
                    foreach (PlayerAvatar a in Game.Players())
                        if (a != null && Game.ActorNumber(a) == l.Actor) { ava = a; break; }
                }
                if (ava == null)
                {
                    if (l.Lr != null) l.Lr.enabled = false;
                    continue;
                }
                if (l.Lr == null)
                {
                    if (_mat is null)
                        _mat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"))
                        { hideFlags = HideFlags.HideAndDontSave };
                    GameObject go = new GameObject("RepoRPG Hook Line") { hideFlags = HideFlags.HideAndDontSave };
                    Object.DontDestroyOnLoad(go);
                    l.Lr = go.AddComponent<LineRenderer>();
                    l.Lr.material = _mat;
                    l.Lr.positionCount = 2;
                    l.Lr.widthMultiplier = 0.035f;
                    l.Lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    l.Lr.receiveShadows = false;
                    // The colour comes from the grappler entry in the database, with a fixed hex
                    // fallback when that entry is missing.
                    Color c = RpgRuntime.ParseColor(Plugin.Db.Get("grappler")?.color ?? "#CCAD52");
                    l.Lr.startColor = l.Lr.endColor = c;
                }
                l.Lr.enabled = true;
                // The near end sits 1.2 above the avatar's origin and 0.25 to its right, so it
                // follows the player each frame while the far end stays on the anchor.
                l.Lr.SetPosition(0, ava.transform.position + Vector3.up * 1.2f + ava.transform.right * 0.25f);
                l.Lr.SetPosition(1, l.Anchor);
            }
        }

        public static void Clear()
        {
            foreach (Line l in Lines) if (l.Lr != null) l.Lr.enabled = false;
            // Zeroing End makes every line expire, so Tick keeps them hidden until the next Show.
            // The entries stay in the list.
            foreach (Line l in Lines) l.End = 0f;
        }
    }

    internal static class HookDebugDraw
    {
        private static LineRenderer _lr;
        private static float _until;

        /// <summary>
        /// The path runs from eye to hit, up a 0.3 tick at the hit and back, then to feet and along
        /// path. It is green when ok and red otherwise, and is drawn only when HookDebug is
        /// enabled.
        /// </summary>
        public static void Show(Vector3 eye, Vector3 hit, IList<Vector3> path, Vector3 feet, bool ok)
        {
            if (!Plugin.Cfg.HookDebug.Value) return;
            if (_lr == null)
            {
                GameObject go = new GameObject("RepoRPG Hook Debug") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                _lr = go.AddComponent<LineRenderer>();
                _lr.material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored"))
                { hideFlags = HideFlags.HideAndDontSave };
                _lr.widthMultiplier = 0.03f;
                _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var pts = new List<Vector3> { eye, hit, hit + Vector3.up * 0.3f, hit, feet };
            foreach (Vector3 p in path) pts.Add(p);
            _lr.positionCount = pts.Count;
            _lr.SetPositions(pts.ToArray());
            _lr.startColor = _lr.endColor = ok ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.3f, 0.3f);
            _lr.enabled = true; _until = Time.time + 6f;
        }

        public static void Tick()
        {
            if (_lr != null && _lr.enabled && Time.time > _until) _lr.enabled = false;
        }
    }
}
