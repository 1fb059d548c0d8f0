using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Run state lives in the save (SaveBook), one record per player.
    // This object holds the local player's current run; the rest of the mod reads
    // and writes it here, and it is saved on a timer while it has changes.
    internal sealed class RunStore
    {
        public RunSave Data { get; private set; } = new RunSave();
        public string OwnerId { get; private set; } = "";   // Steam ID
        public string RunKey { get; private set; } = "";
        public bool Loaded => OwnerId != "" && RunKey != "";

        private bool _dirty;
        private float _nextSave;
        // Cached run copies untouched for this many days are pruned.
        private const int UnusedRunDays = 120;

        private static string Dir(string owner)
        {
            string dir = Path.Combine(ClassDatabase.Folder, "runs", Safe(owner));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Safe(string s)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }

        // The local run copy is a cache and a fallback only, never the thing an entry
        // trusts. It carries the run id too, so a restarted run can never be resumed
        // from a copy of the old one.
        private static string CachePath(string owner, string runKey) =>
            Path.Combine(Dir(owner), Safe(runKey) + ".json");

        public static bool IsTempKey(string key) =>
            key == "" || key.StartsWith("session-") || key.StartsWith("nohost");

        public void Use(string ownerId, string runKey, RunSave data)
        {
            // Keep a menu choice made BEFORE this run ("your next character is X" — the
            // promise the class picker makes). A data-less use would otherwise silently
            // reset that promise to Unchosen.
            string promised = Loaded && IsTempKey(RunKey) ? Data.selectedClass : "";
            OwnerId = ownerId; RunKey = runKey;
            LoadedExisting = data != null;
            Data = data ?? new RunSave { runKey = runKey };
            Data.runKey = runKey;
            Normalize(Data);
            if (Data.selectedClass == "" && promised != "") Data.selectedClass = promised;
            _dirty = false;
            Plugin.Log.LogInfo($"Run '{runKey}' {(LoadedExisting ? "restored" : "started fresh")} for {ownerId}: " +
                $"class '{Data.selectedClass}', {Data.classes.Count} classes, {Data.inventory.Count} gear, {Data.perks.Count} perks.");
        }

        public bool LoadedExisting { get; private set; }

        // A fallback copy is used only when its run id matches the binder's current run.
        public static RunSave ReadCache(string ownerId, string runKey, string runId)
        {
            if (IsTempKey(runKey) || string.IsNullOrEmpty(runId)) return null;
            string path = CachePath(ownerId, runKey);
            SaveWriter.Flush();
            RunSave data = SaveWriter.ReadWithBackup<RunSave>(path, "run cache");
            if (data == null) return null;
            if (data.runId != runId)
            {
                Plugin.Log.LogInfo($"[run] your own copy of this save is from run '{data.runId}', not the current run '{runId}': not used.");
                return null;
            }
            Normalize(data);
            return data;
        }

        public static void DeleteCache(string ownerId, string runKey)
        {
            if (IsTempKey(runKey) || ownerId == "") return;
            SaveWriter.Delete(CachePath(ownerId, runKey));
        }

        public void ResetRun()
        {
            string keptClass = Data.selectedClass;
            Data = new RunSave { runKey = RunKey, selectedClass = keptClass };
            Normalize(Data);
            MarkDirty();
        }

        public static void Normalize(RunSave d)
        {
            d.version = Math.Max(d.version, 2);
            if (d.classes == null) d.classes = new List<ClassProgress>();
            if (d.attributes == null) d.attributes = new List<NodeRank>();
            if (d.inventory == null) d.inventory = new List<GearItem>();
            if (d.salvaged == null) d.salvaged = new List<string>();
            if (d.team == null) d.team = new TeamRunSave();
            if (d.team.boons == null) d.team.boons = new List<string>();
            if (d.team.voteOptions == null) d.team.voteOptions = new List<string>();
            if (d.team.owed == null) d.team.owed = new List<string>();
            if (d.team.players == null) d.team.players = new List<RunPlayerTotals>();
            if (d.team.boonFrom == null) d.team.boonFrom = new List<string>();
            if (d.team.voteFrom == null) d.team.voteFrom = "";
            if (d.team.catchUpGiven == null) d.team.catchUpGiven = new List<string>();
            while (d.team.boonFrom.Count < d.team.boons.Count) d.team.boonFrom.Add("");
            if (d.contracts == null) d.contracts = new List<ContractState>();
            if (d.perks == null) d.perks = new List<string>();
            if (d.perkChoices == null) d.perkChoices = new List<string>();
            if (d.perkChoiceSets == null) d.perkChoiceSets = new List<string>();
            if (d.gambleBless == null) d.gambleBless = new List<string>();
            if (d.gambleKey == null) d.gambleKey = "";
            if (d.gambleCurse == null) d.gambleCurse = "";
            if (d.upgradeBonus == null) d.upgradeBonus = new List<NodeRank>();
            if (d.banished == null) d.banished = new List<string>();
            if (d.perkProgress == null) d.perkProgress = new List<NodeRank>();
            d.perkProgress.RemoveAll(x => x == null);
            if (d.evolved == null) d.evolved = new List<string>();
            if (d.moduleBag == null) d.moduleBag = new List<string>();
            if (d.loadouts == null) d.loadouts = new List<GearLoadout>();
            d.loadouts.RemoveAll(x => x == null);
            foreach (GearLoadout lo in d.loadouts) { if (lo.uids == null) lo.uids = Array.Empty<string>(); if (lo.name == null) lo.name = ""; }   // saved name survives as written
            if (d.dieUp == null) d.dieUp = "";
            if (d.dieDown == null) d.dieDown = "";
            if (d.shopStock == null) d.shopStock = new List<ShopEntry>();
            d.shopStock.RemoveAll(x => x == null || (x.kind == "gear" && x.item == null));
            foreach (ShopEntry e in d.shopStock)
                if (e.item != null) { if (e.item.modules == null) e.item.modules = Array.Empty<string>(); if (e.item.hidden == null) e.item.hidden = Array.Empty<EffectDef>(); e.item.effects ??= Array.Empty<EffectDef>(); ClassDatabase.ResolveAll("shop", e.item.effects); ClassDatabase.ResolveAll("shop", e.item.hidden); }
            if (d.buyback == null) d.buyback = new List<BuybackEntry>();
            d.buyback.RemoveAll(x => x == null || x.item == null);
            foreach (BuybackEntry b in d.buyback) { if (b.item.modules == null) b.item.modules = Array.Empty<string>(); if (b.item.hidden == null) b.item.hidden = Array.Empty<EffectDef>(); b.item.effects ??= Array.Empty<EffectDef>(); ClassDatabase.ResolveAll("buyback", b.item.effects); ClassDatabase.ResolveAll("buyback", b.item.hidden); }
            if (d.wishlist == null) d.wishlist = "";
            if (d.consBought == null) d.consBought = new List<string>();
            if (d.consActive == null) d.consActive = new List<string>();
            if (d.attuneBoosted == null) d.attuneBoosted = new List<string>();
            foreach (GearItem g in d.inventory)
            {
                if (g == null) continue;
                if (g.behavior == null) g.behavior = "";
                if (g.flavor == null) g.flavor = "";
                if (g.hidden == null) g.hidden = Array.Empty<EffectDef>();
                if (g.modules == null) g.modules = Array.Empty<string>();
                g.sockets = Mathf.Clamp(g.sockets, 0, 2);
                if (g.modules.Length != g.sockets) { var m = new string[g.sockets]; for (int i = 0; i < m.Length; i++) m[i] = i < g.modules.Length ? g.modules[i] ?? "" : ""; g.modules = m; }
                g.attune = Mathf.Max(0, g.attune);
            }
            if (d.selectedClass == null) d.selectedClass = "";
            int slotCount = Plugin.Rpg.slots.Length;
            if (d.equipped == null || d.equipped.Length != slotCount)
            {
                string[] e = new string[slotCount];
                for (int i = 0; i < slotCount; i++) e[i] = d.equipped != null && i < d.equipped.Length ? d.equipped[i] ?? "" : "";
                d.equipped = e;
            }
            d.classes.RemoveAll(c => c == null);
            foreach (ClassProgress p in d.classes)
            {
                if (p.ranks == null) p.ranks = new List<NodeRank>();
                p.level = Mathf.Clamp(p.level, 1, Leveling.MaxLevel);
                if (p.level < Leveling.MaxLevel) p.xp = Mathf.Clamp(p.xp, 0, Leveling.XpToNext(p.level) - 1);
            }
            d.inventory.RemoveAll(g => g == null);
            // Validate effect ids: drop any the current class files don't define
            // (class removed or renamed), so modifier loops can never hit an unknown id.
            foreach (GearItem g in d.inventory)
            {
                ClassDatabase.ResolveAll("gear " + g.name, g.effects ??= Array.Empty<EffectDef>());
                ClassDatabase.ResolveAll("gear " + g.name, g.hidden ??= Array.Empty<EffectDef>());
                g.upFx ??= Array.Empty<EffectDef>(); g.upFxAt ??= Array.Empty<int>(); g.upOffer ??= Array.Empty<EffectDef>(); g.up = Mathf.Clamp(g.up, 0, GearUp.Max); GearUp.Resolve(g);
            }
        }

        // Removes cached run copies that have not been written for UnusedRunDays,
        // and the legacy checkpoints folder.
        public static void PruneCaches(string owner)
        {
            try
            {
                DirectoryInfo d = new(Dir(owner));
                foreach (var f in d.GetFiles("*.json*"))
                    if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-UnusedRunDays)) f.Delete();
                string ck = Path.Combine(Dir(owner), "checkpoints");   // legacy
                if (Directory.Exists(ck)) Directory.Delete(ck, true);
            }
            catch { }
        }

        public ClassProgress ProgressFor(string classId)
        {
            foreach (ClassProgress p in Data.classes) if (p.classId == classId) return p;
            ClassProgress np = new ClassProgress { classId = classId };
            Data.classes.Add(np);
            MarkDirty();
            return np;
        }

        public void MarkDirty() => _dirty = true;
        public bool Dirty => _dirty;

        public void Tick()
        {
            if (!_dirty || Time.unscaledTime < _nextSave) return;
            SaveNow();
        }

        // Saves at most every 20 seconds in a level and every 5 seconds elsewhere.
        public void SaveNow()
        {
            if (!Loaded) return;
            _dirty = false;
            _nextSave = Time.unscaledTime + (Game.InLevel() ? 20f : 5f);
            if (IsTempKey(RunKey)) return; // session-only: never touch the single / no-host fallback book
            try
            {
                if (Game.IsMaster())
                {
                    // Host has no player object for its own run data. This keeps it
                    // beside every remote player in the same shared save file.
                    SaveBook.Put(RunKey, OwnerId, Data);
                    SaveBook.WriteNow();
                }
                else
                {
                    // A client holds no save, so a copy is kept for crash recovery instead.
                    string json = Json.Serialize(Data);
                    Net.PushProgress(RunKey, OwnerId, json);             // host merges a copy; the local copy is only the fallback
                    SaveWriter.Queue(CachePath(OwnerId, RunKey), json);
                }
            }
            catch (Exception ex) { _dirty = true; Plugin.Log.LogError($"Could not save run: {ex.Message}"); }
        }
    }
}
