using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RepoRPG
{
    // One run per game save. The host owns every copy, keyed by Steam identity
    // and bound to the save.
    internal static class SaveBook
    {
        public const int Version = 3;

        [Serializable]
        public class FileData
        {
            public int version = Version;
            public string saveId = "";
            // The run inside this save file. A deleted-and-recreated save can reuse the
            // same save id; the run id changes on every fresh run and is checked on
            // every read, so leftover progress is never handed to a new character.
            public string runId = "";
            public string updatedUtc = "";
            public List<PlayerEntry> players = new List<PlayerEntry>();
        }

        [Serializable]
        public class PlayerEntry
        {
            public double scrap;
            public bool scrapStarted;
            public string steamId = "";
            public string name = "";
            public RunSave run = new RunSave();
            // True once the player has actually begun this run. Scrap alone
            // cannot tell a new character from one who hasn't started yet.
            public bool hasRun = true;
            // Items this player has already been given. Not class progress: a
            // different player joining the same save is separately entitled.
            public AbilityLedger ledger = new AbilityLedger();
        }

        private static FileData _book;
        private static string _saveId = "";
        private static bool _dirty;
        private static float _nextWrite;
        // Save ids the game ended this session. Remembered so a later report does
        // not reopen the deleted save and bring the character back.
        private static readonly HashSet<string> Ended = new HashSet<string>();

        public static string Folder => Path.Combine(ClassDatabase.Folder, "saves");
        private static string PathFor(string saveId) =>
            Path.Combine(Folder, RunStore.Safe(saveId) + ".json");

        public static string CurrentId => _saveId;

        public static void Open(string saveId)
        {
            if (RunStore.IsTempKey(saveId) || saveId == _saveId) return;
            WriteNow();             // flush the previous book's file before this one opens
            _saveId = saveId;
            _dirty = false;
            Directory.CreateDirectory(Folder);
            // Finish any pending background write before reading the file.
            SaveWriter.Flush();
            _book = SaveWriter.ReadWithBackup<FileData>(PathFor(saveId), "save data");
            if (_book != null)
            {
                Migrate(_book);
                Plugin.Log.LogInfo($"Save '{saveId}': progress for {_book.players.Count} player(s) loaded.");
            }
            else
            {
                // No book for this save yet: bring in any runs stored in the old format.
                _book = new FileData { saveId = saveId };
                ImportOldRuns(_book);
            }
            if (string.IsNullOrEmpty(_book.runId))
            {
                _book.runId = NewRunId();
                _dirty = true;
            }
        }

        public static string NewRunId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        // The current run id for a save, for anything that needs to ask "is this
        // player's data from THIS run" (a cache copy, or a result from the host).
        public static string RunIdFor(string saveId)
        {
            if (RunStore.IsTempKey(saveId) || Ended.Contains(saveId)) return "";
            Open(saveId);
            return _book != null && _saveId == saveId ? _book.runId : "";
        }

        // A brand-new character for this save: fresh player data and a fresh run id,
        // so no leftover progress can ever attach to the new run.
        public static string StartNewRun(string saveId)
        {
            if (RunStore.IsTempKey(saveId)) return "";
            bool deleted = Ended.Remove(saveId);
            if (_saveId != saveId) WriteNow();
            _saveId = saveId;
            _book = new FileData { saveId = saveId, runId = NewRunId() };
            _dirty = !deleted;     // a deleted save's file stays gone
            return _book.runId;
        }

        private static void Migrate(FileData b)
        {
            if (b.players == null) b.players = new List<PlayerEntry>();
            b.players.RemoveAll(p => p == null || string.IsNullOrEmpty(p.steamId));
            foreach (PlayerEntry p in b.players)
            {
                if (p.run == null) p.run = new RunSave();
                RunStore.Normalize(p.run);
                if (p.ledger == null) p.ledger = new AbilityLedger();
                if (p.ledger.supplied == null) p.ledger.supplied = new List<string>();
            }
            if (b.version > Version)
                Plugin.Log.LogWarning($"Save data was written by a newer RepoRPG (v{b.version}); reading what this version understands.");
            b.version = Version;
        }

        private static void ImportOldRuns(FileData b)
        {
            try
            {
                string runs = Path.Combine(ClassDatabase.Folder, "runs");
                if (!Directory.Exists(runs)) return;
                string wanted = RunStore.Safe(b.saveId) + ".json";
                foreach (DirectoryInfo dir in new DirectoryInfo(runs).GetDirectories())
                {
                    string file = Path.Combine(dir.FullName, wanted);
                    if (!File.Exists(file)) continue;
                    RunSave data = SaveWriter.ReadWithBackup<RunSave>(file, "old run file");
                    if (data == null) continue;
                    RunStore.Normalize(data);
                    // The old format kept one folder per player; its name is used as the steam id.
                    b.players.Add(new PlayerEntry { steamId = dir.Name, run = data });
                }
                if (b.players.Count > 0)
                {
                    _dirty = true;
                    Plugin.Log.LogInfo($"Save '{b.saveId}': brought in {b.players.Count} player(s) from the old save format.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read old run files: {e.Message}"); }
        }

        public static RunSave Get(string saveId, string steamId)
        {
            Open(saveId);
            if (_book == null || saveId != _saveId || Ended.Contains(saveId)) return null;
            foreach (PlayerEntry p in _book.players)
            {
                if (p.steamId != steamId) continue;
                if (!p.hasRun) return null;            // scrap-only record, no run yet
                if (string.IsNullOrEmpty(p.run.runId)) p.run.runId = _book.runId;   // a save from before run ids
                if (p.run.runId != _book.runId)
                {
                    // A run from a previous character must never be handed to a new one.
                    Plugin.Log.LogWarning($"[run] {steamId}'s stored progress is from run '{p.run.runId}', not the current run '{_book.runId}': not used.");
                    return null;
                }
                return p.run;
            }
            return null;
        }

        private static PlayerEntry Entry(string saveId, string steamId, bool create, string name = "")
        {
            if (string.IsNullOrEmpty(steamId) || Ended.Contains(saveId) || RunStore.IsTempKey(saveId)) return null;
            Open(saveId);
            if (_book == null || saveId != _saveId) return null;
            PlayerEntry entry = null;
            foreach (PlayerEntry p in _book.players)
                if (p.steamId == steamId) { entry = p; break; }
            if (entry == null)
            {
                if (!create) return null;
                entry = new PlayerEntry { steamId = steamId, name = name, hasRun = false };
                _book.players.Add(entry);
                _dirty = true;
            }
            // Scrap has its own start flag so the starting amount always
            // arrives once, even if hasRun was already true while it stayed at 0.
            if (!entry.scrapStarted)
            {
                entry.scrap = Math.Max(0, Plugin.Cfg.StartingScrap.Value);
                entry.scrapStarted = true;
                _dirty = true;
            }
            return entry;
        }

        public static AbilityLedger Ledger(string saveId, string steamId, string name = "")
        {
            PlayerEntry e = Entry(saveId, steamId, true, name);
            if (e == null) return null;
            if (e.ledger == null) e.ledger = new AbilityLedger();
            if (e.ledger.supplied == null) e.ledger.supplied = new List<string>();
            return e.ledger;
        }

        public static void MarkDirty() => _dirty = true;

        public static double GetScrap(string saveId, string steamId)
        {
            PlayerEntry e = Entry(saveId, steamId, false, "");
            return e == null ? Math.Max(0, Plugin.Cfg.StartingScrap.Value) : e.scrap;
        }
        public static double AddScrap(string saveId, string steamId, double amount, string name = "")
        {
            PlayerEntry e = Entry(saveId, steamId, true, name);
            if (e == null) return 0;
            e.scrap = Math.Max(0, e.scrap + amount);
            _dirty = true;
            return e.scrap;
        }

        public static void Put(string saveId, string steamId, RunSave run, string name = "")
        {
            if (string.IsNullOrEmpty(steamId) || Ended.Contains(saveId)) return;
            Open(saveId);
            // A run from an earlier run id (the save was deleted or restarted) is never written into this one.
            if (_book == null || saveId != _saveId || run.runId != "" && run.runId != _book.runId) return;
            run.runId = _book.runId;     // every stored run is bound to THIS save's run id
            foreach (PlayerEntry p in _book.players)
            {
                if (p.steamId != steamId) continue;
                p.run = run;
                p.hasRun = true;
                if (name != "") p.name = name;
                _dirty = true;
                return;
            }
            _book.players.Add(new PlayerEntry { steamId = steamId, name = name, run = run,
                scrap = Math.Max(0, Plugin.Cfg.StartingScrap.Value), scrapStarted = true });
            _dirty = true;
        }

        public static void Tick()
        {
            if (!_dirty || Time.unscaledTime < _nextWrite) return;
            WriteNow();
        }

        public static void WriteNow()
        {
            if (_book == null || _saveId == "" || !_dirty || Ended.Contains(_saveId)) return;
            _dirty = false;
            _nextWrite = Time.unscaledTime + 10f;
            _book.updatedUtc = DateTime.UtcNow.ToString("o");
            _book.version = Version;
            try
            {
                // Queued for the background writer, so the game does not wait on the disk.
                SaveWriter.Queue(PathFor(_saveId), Json.Serialize(_book));
            }
            catch (Exception e) { Plugin.Log.LogError($"Could not save run data: {e.Message}"); }
        }

        // The game decides when a save is over and deletes its file.
        // Client and host both reach this patch.
        public static void Delete(string saveId)
        {
            if (RunStore.IsTempKey(saveId)) return;
            if (Game.IsMaster() && saveId == RunInfo.Key)
                PatchGuard.Run("run recap (game over)", RunShape.HostRunOver);
            Ended.Add(saveId);
            if (saveId == _saveId) { _book = null; _saveId = ""; _dirty = false; }
            SaveWriter.Delete(PathFor(saveId));
            RunInfo.ForgetSave(saveId);
            try
            {
                // also remove any old-format per-run files belonging to this save
                string runs = Path.Combine(ClassDatabase.Folder, "runs");
                if (Directory.Exists(runs))
                    foreach (DirectoryInfo dir in new DirectoryInfo(runs).GetDirectories())
                        SaveWriter.Delete(Path.Combine(dir.FullName, RunStore.Safe(saveId) + ".json"));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Couldn't remove old run files for '{saveId}': {e.Message}"); }
            Plugin.Log.LogInfo($"Save '{saveId}' was deleted by the game (run over): its RPG progress was removed too.");
            if (Game.IsMaster())
                PatchGuard.Run("new run", () => RunReset.HostNewRun(saveId, "the game deleted the save (run over)"));
        }

        // Lets a save id that was ended this session be opened again.
        public static void Revive(string saveId) => Ended.Remove(saveId);
    }
}
