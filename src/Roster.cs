using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG
{
    // ===================================================================== roster
    // Everyone's class, level, unspent points and a 100-tick XP bar: G shows it
    // client-side, line 'L' carries the host's shape. The host resends it
    // every 10 seconds and at once on any change.
    internal static class Roster
    {
        internal sealed class Row
        {
            public int Actor;
            public string Name = "";
            public string Class = "";   // class known for this row ("" = unknown)
            public int Level;
            public float Xp;            // clamped 0 to 1, of the level's bar
            public int Unspent;
            // Show order: actor number as sent.
            public int Join;
            public bool Mastered;
            public bool Choosing;       // sitting on the class chooser right now
            public bool Host;
            public bool Down;           // in the level and downed right now
        }

        public static readonly List<Row> Rows = new List<Row>();
        // Bumped on every applied change AND every clear, so G only rebuilds
        // on an actual change instead of every frame it's open.
        public static int Version { get; private set; }

        private static string _applied = "";
        private static string _sent = "";
        private static float _nextBuild;
        private static float _nextResend;
        private static float _nextChoosing;
        private static bool _choosingSent;
        private static readonly Dictionary<int, bool> ChoosingOf = new Dictionary<int, bool>();
        private static readonly StringBuilder Sb = new StringBuilder();

        public static Row Of(int actor)
        {
            foreach (var r in Rows) if (r.Actor == actor) return r;
            return null;
        }

        // Host builds and broadcasts; everyone applies. Rebuilt on a half-second
        // throttle, sent on a change or every 10 seconds.
        public static void Tick()
        {
            float now = Time.unscaledTime;
            RpgRuntime rt = RpgRuntime.Instance;
            bool choosing = rt != null && rt.ChoosingClass;

            // The class-chooser flag is reported on every edge, with a 10s
            // heal cadence on top of the edges.
            bool canSetHere = !Game.IsMultiplayer() || !PhotonNetwork.InRoom;
            if (choosing != _choosingSent || now >= _nextChoosing)
            {
                _choosingSent = choosing;
                _nextChoosing = now + 10f;
                if (canSetHere || PhotonNetwork.IsMasterClient) ChoosingOf[ClassClaims.LocalActor] = choosing;
                else Net.SendRosterChoosing(choosing);
            }

            // Only the host, or a player in no room, builds the roster.
            if (!canSetHere && !PhotonNetwork.IsMasterClient) return;

            if (now < _nextBuild) return;
            _nextBuild = now + 0.5f;
            string text = Build();
            bool changed = text != _sent;
            if (changed) Apply(text);   // the host applies its own line too
            if (canSetHere)
            {
                _sent = text;  // single player: Apply already marked it applied; nothing is sent
            }
            else if (changed || now >= _nextResend)
            {
                _sent = text;
                _nextResend = now + 10f;
                Net.SendRoster(text);
            }
        }

        // Host only: somebody opened or closed the class chooser.
        public static void OnChoosing(int actor, bool on)
        {
            ChoosingOf[actor] = on;
        }

        public static void PlayerLeft(int actor) { ChoosingOf.Remove(actor); }

        // The wire format is tabs and newlines, so a name with any would
        // shift every field after it - scrub them out first.
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '); }

        private static string Build()
        {
            Sb.Clear();
            RpgRuntime rt = RpgRuntime.Instance;
            int local = ClassClaims.LocalActor;
            List<PlayerAvatar> avatars = Game.Players();
            // Below the title or in no room the rows the host builds are yours alone.
            if (!Game.IsMultiplayer() || !PhotonNetwork.InRoom)
            {
                PlayerAvatar mine = Game.LocalPlayer();
                Line(local, mine != null ? Game.Get<string>(mine, "playerName", "You") : "You", true, mine, rt, 0);
                return Sb.ToString();
            }
            int n = 0;
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                if (p == null || n >= 24) continue;
                PlayerAvatar av = null;
                foreach (PlayerAvatar a in avatars) if (a != null && Game.ActorNumber(a) == p.ActorNumber) { av = a; break; }
                Line(p.ActorNumber, p.NickName ?? "Player", p.IsMasterClient, av, rt, p.ActorNumber);
                n++;
            }
            return Sb.ToString();
        }

        private static void Line(int actor, string name, bool host, PlayerAvatar av, RpgRuntime rt, int join)
        {
            bool local = actor == ClassClaims.LocalActor || !Game.IsMultiplayer();
            // Your class from whatever I know about you; the level/XP bar from
            // your save any time you're actually in a level.
            string cls = local ? (rt?.CurrentId ?? "") : ClassClaims.ClassOf(actor);
            if (cls == "" && av != null) cls = ClassStats.ClassOf(av);
            int level = 0, unspent = 0, pct = 0;
            ClassProgress cp = null;
            if (cls != "")
            {
                if (local) cp = rt != null ? rt.CurrentProgress : null;
                else if (av != null)
                {
                    string id = Game.SteamId(av);
                    RunSave rs = id != "" ? SaveBook.Get(RunInfo.Key, id) : null;
                    cp = rs != null ? rs.classes.Find(c => c.classId == cls) : null;
                }
            }
            if (cp != null)
            {
                level = cp.level;
                unspent = Math.Max(0, Leveling.AvailablePoints(cp));
                // Integer division of xp-of-level by the level's bar; the
                // receiver divides back by 100 for a 0-1 fill.
                int bar = cp.level < Leveling.MaxLevel ? Math.Max(1, Leveling.XpToNext(cp.level)) : 0;
                pct = bar > 0 ? Mathf.Clamp(Mathf.RoundToInt(cp.xp * 100f / bar), 0, 100) : 100;
            }

            bool mastered = cls != "" && (local ? Account.Mastered(cls) : (Account.PeerOf(actor) is Account.Peer q && q.Mastered.Contains(cls)));
            ChoosingOf.TryGetValue(local ? ClassClaims.LocalActor : actor, out bool choosing);
            bool down = av != null && Game.InLevel() && !Game.IsAlive(av);
            int flags = (mastered ? 1 : 0) | ((choosing && cls == "") ? 2 : 0) | (host ? 4 : 0) | (down ? 8 : 0);

            Sb.Append(actor).Append('\t').Append(Clean(name)).Append('\t').Append(cls)
              .Append('\t').Append(level).Append('\t').Append(pct).Append('\t').Append(unspent)
              .Append('\t').Append(flags).Append('\t').Append(join).Append('\n');
        }

        public static void Apply(string text)
        {
            if (text == null || text.Length > 8000) return;
            if (text == _applied) return;
            _applied = text;

            Rows.Clear();
            foreach (string raw in text.Split('\n'))
            {
                string[] f = raw.Split('\t');
                if (f.Length < 8) continue;
                if (!int.TryParse(f[0], out int actor)) continue;
                int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level);
                int.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pct);
                int.TryParse(f[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int unspent);
                int.TryParse(f[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int flags);
                int.TryParse(f[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int join);
                string cls = Plugin.Db.Get(f[2]) != null ? f[2] : "";
                Rows.Add(new Row
                {
                    Actor = actor,
                    Name = f[1].Length > 32 ? f[1].Substring(0, 32) : f[1],
                    Class = cls,
                    Level = Mathf.Clamp(level, 0, 999),
                    Xp = Mathf.Clamp01(pct / 100f),
                    Unspent = Mathf.Clamp(unspent, 0, 999),
                    Join = join,
                    Mastered = (flags & 1) != 0,
                    Choosing = (flags & 2) != 0,
                    Host = (flags & 4) != 0,
                    Down = (flags & 8) != 0,
                });
                if (Rows.Count >= 24) break;
            }
            Version++;
        }

        // Drop whatever's left, so G reads "no rpg stats in this room"
        // instead of a ghost team from last time.
        public static void Clear()
        {
            Rows.Clear(); ChoosingOf.Clear();
            _applied = ""; _sent = ""; _nextResend = 0f;
            Version++;
        }
    }
}
