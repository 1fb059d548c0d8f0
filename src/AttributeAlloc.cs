/*
 * Handles, on the host, a player's request to spend attribute points. HostHandle decodes the
 * "id=amount;id=amount" payload with Decode and loads the player's saved run. Validate then checks
 * the request against the attribute definitions and the points left, and Apply adds the amounts
 * and uses Encode to write the new totals in the same format. The run is saved only after that.
 * Apply does no checks of its own, so Validate must pass first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RepoRPG
{
    /// <summary>ATTR requests and their validation.</summary>
    internal static class AttributeAlloc
    {
        /// <summary>
        /// Decode refuses any payload with more than this many ';'-separated parts.
        /// </summary>
        public const int MaxEntries = 64;

        /// <summary>
        /// Linear search over the configured attributes by exact, case-sensitive id; returns null
        /// when nothing matches.
        /// </summary>
        public static AttributeDef Find(string id)
        {
            foreach (var d in Plugin.Rpg.attributes)
                if (d.id == id) return d;
            return null;
        }

        /// <summary>
        /// Joins "id=amount" pairs with ';' in dictionary order, e.g. {str:3, dex:1} gives
        /// "str=3;dex=1"; an empty map gives "".
        /// </summary>
        public static string Encode(Dictionary<string, int> alloc)
        {
            var sb = new StringBuilder();
            foreach (var kv in alloc)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return sb.ToString();
        }

        public static Dictionary<string, int> Decode(string s)
        {
            var r = new Dictionary<string, int>();
            // A null or empty payload decodes to an empty map, which Validate then refuses as
            // "nothing to apply"; null means the whole request is malformed.
            if (string.IsNullOrEmpty(s)) return r;
            var parts = s.Split(';');
            if (parts.Length > MaxEntries) return null;
            foreach (var p in parts)
            {
                int eq = p.IndexOf('=');
                // Rejects a part with no '=' or an empty id, such as "=5" or "str"; a trailing ';'
                // leaves an empty part, which fails here too.
                if (eq <= 0) return null;
                string id = p.Substring(0, eq);
                if (!int.TryParse(p.Substring(eq + 1), out int amt)) return null;
                // A repeated id rejects the whole request instead of adding the amounts together.
                if (r.ContainsKey(id)) return null;
                r[id] = amt;
            }
            return r;
        }

        /// <summary>"" when the request is fine; otherwise a message for the chat.</summary>
        public static string Validate(RunSave run, Dictionary<string, int> alloc)
        {
            if (alloc.Count == 0) return "nothing to apply";
            int spend = 0;
            foreach (var kv in alloc)
            {
                var def = Find(kv.Key);
                if (def == null) return "unknown attribute (" + kv.Key + ")";
                // Amounts must be 1 to 1000; with at most 64 entries, the running spend cannot
                // overflow.
                if (kv.Value <= 0 || kv.Value > 1000) return "invalid amount";
                // Checks current points plus the request, e.g. 8 held plus 3 asked against a cap
                // of 10 is refused.
                if (run.AttributePoints(def.id) + kv.Value > def.maxPoints)
                    return def.name + " would go past its cap of " + def.maxPoints;
                spend += kv.Value;
            }
            // The total spend is compared only after every entry has passed, e.g. spend 5 with 1
            // available gives "only 1 attribute point left".
            int avail = Leveling.AvailableAttributePoints(null, run);
            if (spend > avail) return avail > 0 ? "only " + avail + " attribute point" + (avail == 1 ? "" : "s") + " left" : "no attribute points left";
            return "";
        }

        /// <summary>Adds the allocation to the run and returns the new totals in ALLOC's payload format.</summary>
        public static string Apply(RunSave run, Dictionary<string, int> alloc)
        {
            var totals = new Dictionary<string, int>();
            foreach (var kv in alloc)
            {
                int now = run.AttributePoints(kv.Key) + kv.Value;
                run.SetAttribute(kv.Key, now);
                totals[kv.Key] = now;
            }
            return Encode(totals);
        }

        /// <summary>Host side of an ATTR request: decode, validate, apply and save. Returns "" with
        /// <paramref name="totals"/> set on success, otherwise the reason it was refused.</summary>
        public static string HostHandle(string key, string steamId, string playerName, string payload, out string totals)
        {
            totals = "";
            // Refuses when the requester's save key is not the host's current run, or when the key
            // is a temporary one.
            if (key != RunInfo.Key || RunStore.IsTempKey(key)) return "the host is on a different save";
            if (string.IsNullOrEmpty(steamId)) return "not verified";
            var alloc = Decode(payload);
            if (alloc == null) return "invalid request";
            var run = SaveBook.Get(key, steamId);
            if (run == null) return "the host doesn't have your progress yet - try again in a moment";
            string why = Validate(run, alloc);
            if (why != "") return why;
            totals = Apply(run, alloc);
            // Saves only on success; a refused request leaves the run untouched and totals "".
            SaveBook.Put(key, steamId, run, playerName);
            return "";
        }
    }
}
