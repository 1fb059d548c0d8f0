using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RepoRPG
{
    /// <summary>
    /// Writes mod saves on a background worker, one writer at a time, and never lets an
    /// older snapshot of a path overwrite a newer one.
    /// </summary>
    internal static class SaveWriter
    {
        private static readonly object Lock = new object();
        private static readonly object WriteLock = new object();
        private static readonly Dictionary<string, (string json, long seq)> Pending
            = new Dictionary<string, (string, long)>();
        private static readonly Dictionary<string, long> Written = new Dictionary<string, long>();
        private static long _seq;
        private static bool _busy;

        /// <summary>Queue a save (latest for a path). A null json deletes the file instead.</summary>
        public static void Queue(string path, string json) => Enqueue(path, json);

        /// <summary>Queue a deletion, ordered after any write for the same path.</summary>
        public static void Delete(string path) => Enqueue(path, null);

        private static void Enqueue(string path, string json)
        {
            lock (Lock)
            {
                Pending[path] = (json, ++_seq);
                if (_busy) return;
                _busy = true;
            }
            if (!System.Threading.ThreadPool.QueueUserWorkItem(_ => Run()))
            {
                lock (Lock) { _busy = false; }   // let the next queue retry
                // Couldn't queue: don't lose the save.
                Flush();
            }
        }

        private static void Run()
        {
            while (true)
            {
                string path; string json; long seq;
                lock (WriteLock)
                {
                    lock (Lock)
                    {
                        if (Pending.Count == 0) { _busy = false; break; }
                        var first = Pending.First();
                        path = first.Key; (json, seq) = first.Value;
                        Pending.Remove(path);
                    }
                    ApplyNewest(path, json, seq);
                }
            }
        }

        /// <summary>Synchronous flush: pending writes must not be lost on quit.</summary>
        public static void Flush()
        {
            List<KeyValuePair<string, (string json, long seq)>> batch;
            lock (Lock) { batch = new List<KeyValuePair<string, (string, long)>>(Pending); Pending.Clear(); }
            lock (WriteLock)
                foreach (var kv in batch) ApplyNewest(kv.Key, kv.Value.json, kv.Value.seq);
        }

        /// <summary>Never let an OLDER snapshot reach the disk after a newer one.</summary>
        private static void ApplyNewest(string path, string json, long seq)
        {
            if (Written.TryGetValue(path, out var done) && done > seq) return;
            Written[path] = seq;
            Apply(path, json);
        }

        private static void Apply(string path, string json)
        {
            try
            {
                if (json == null)
                {
                    foreach (var p in new[] { path, path + ".bak", path + ".tmp" })
                        if (File.Exists(p)) File.Delete(p);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json);
                // Never lose the last good copy: keep the previous file as a fallback.
                if (File.Exists(path))
                {
                    try { File.Replace(tmp, path, path + ".bak"); return; }
                    catch { File.Copy(path, path + ".bak", true); File.Delete(path); }
                }
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Could not write {Path.GetFileName(path)}: {ex.Message}");
            }
        }

        /// <summary>Read <paramref name="path"/>, falling back to its backup (then null).</summary>
        public static T ReadWithBackup<T>(string path, string what) where T : class, new()
        {
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var v = Json.Deserialize<T>(File.ReadAllText(candidate));
                    if (v != null)
                    {
                        if (candidate != path) Plugin.Log.LogWarning($"{what}: {Path.GetFileName(path)} was unreadable, using the previous copy.");
                        return v;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"{what}: {Path.GetFileName(candidate)} is unreadable ({ex.Message}); kept as .bad.");
                    try { File.Copy(candidate, candidate + ".bad", true); } catch { }
                }
            }
            return null;
        }
    }
}
