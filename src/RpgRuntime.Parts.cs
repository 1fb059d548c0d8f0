/*
 * Covers three jobs: drawing timed world labels with distances, showing class-migration notices
 * and managing the one-time free class re-pick, and keeping the run's four part counters. Parts
 * come from level drops, dodges and salvage. For a drop, TickParts asks the host when the local
 * player is within 1.5 m. The host's reply arrives in OnPartGrant, which marks the drop taken,
 * retries on "far", and credits parts through AddParts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime
{
    private void DrawWorldMarks(float vw, float vh)
    {
        if (_worldMarks.Count == 0) return;
        Camera cam = Camera.main;
        PlayerAvatar me = Game.LocalPlayer();
        if (cam == null || me == null) return;
        float now = UnityEngine.Time.time;
        float scale = Mathf.Max(0.01f, _lastUiScale);
        float lh = 22f * _fontMul;
        // The loop runs backwards so RemoveAt on expired marks doesn't skip the next entry.
        for (int i = _worldMarks.Count - 1; i >= 0; i--)
        {
            WorldMark m = _worldMarks[i];
            if (now >= m.Until) { _worldMarks.RemoveAt(i); continue; }
            float dist = Vector3.Distance(me.transform.position, m.Pos);
            // Marks beyond 60 m are only hidden and stay in the list until they expire.
            if (dist > 60f) continue;
            Vector3 sp = Game.ToScreen(cam, m.Pos + Vector3.up * 0.4f);
            if (sp.z < 0f) continue;
            // Screen y starts at the bottom and GUI y at the top, and both are divided by the UI
            // scale. With a 1080 px screen, sp.y 1000 and scale 1.5, the GUI y is 80/1.5 ≈ 53.
            var at = new Vector2(sp.x / scale, (Screen.height - sp.y) / scale);
            if (at.x < 0f || at.x > vw || at.y < 0f || at.y > vh) continue;
            string text = $"{m.Text}  {dist:0}m";
            _measure.text = text;
            float w = _smallRight.CalcSize(_measure).x + 16f;
            ShadowLabel(new Rect(at.x - w / 2f, at.y - lh / 2f, w, lh), text, _smallCenter, m.Color, 2f);
        }
    }

    private void TickMigration()
    {
        // Throttled to two checks a second on unscaled time, so it keeps running while the game is
        // paused.
        if (UnityEngine.Time.unscaledTime < _migrateTickAt) return;
        _migrateTickAt = UnityEngine.Time.unscaledTime + 0.5f;
        // The account note is shown once in the lobby, shop or a level, then cleared.
        if (ClassMigration.AccountNote != "" && (Game.InLobby() || Game.InShopLevel() || Game.InLevel()))
        {
            Notify(PopupKind.Other, ClassMigration.AccountNote, new Color(1f, 0.82f, 0.35f), "migrate-account");
            ClassMigration.AccountNote = "";
        }
        if (!RunReady) return;
        RunSave run = _store.Data;
        if (run.migrationNote != "" && (Game.InLobby() || Game.InShopLevel()))
        {
            // Showing the run note sets repickSeen. The expiry below therefore only triggers after
            // the player has seen the offer.
            string text = run.migrationNote + $" You can keep it, or pick any other class once for free here: it starts at Lv {run.repickLevel} ({MenuPrompt}).";
            Banner("CLASS REPLACED - FREE RE-PICK", new Color(1f, 0.82f, 0.35f), 7f);
            Notify(PopupKind.Level, text, new Color(1f, 0.82f, 0.35f), "migrate-run");
            MenuSound(UiSound.Confirm);
            run.migrationNote = "";
            run.repickSeen = true;
            _store.MarkDirty();
        }
        // An offer that was seen but not used expires as soon as a level starts.
        if (run.repickLevel > 0 && run.repickSeen && Game.InLevel())
        {
            run.repickLevel = 0;
            run.repickSeen = false;
            _store.MarkDirty();
            Plugin.Log.LogInfo("[migrate] the free re-pick was not used (the next level started).");
        }
    }

    private bool RepickSwitch(ClassDef target, out int toLevel)
    {
        toLevel = 0;
        RunSave run = _store.Data;
        // The re-pick is allowed only while a repick level is pending, for a class other than the
        // current one, in the lobby or shop.
        if (run.repickLevel <= 0 || ReferenceEquals(target, Current) || !Game.InLobby() && !Game.InShopLevel()) return false;
        ClassProgress prog = run.classes.Find(x => x.classId == target.id);
        int level = Mathf.Clamp(run.repickLevel, 1, Leveling.MaxLevel);
        // The re-pick never lowers a class. With repickLevel 12, a class at level 8 moves to 12,
        // while one at 15 is refused.
        if (prog != null && prog.level >= level) return false;
        toLevel = level;
        return true;
    }

    // ------------------------------------------------------------------ parts & crafting

    private int[] Parts
    {
        // The saved array is grown to four entries, keeping old values: [5,2] becomes [5,2,0,0].
        // The saved array itself is returned, so callers' writes change the save.
        get
        {
            RunSave run = _store.Data;
            if (run.parts == null || run.parts.Length < 4)
            {
                var grown = new int[4];
                if (run.parts != null) Array.Copy(run.parts, grown, run.parts.Length);
                run.parts = grown;
            }
            return run.parts;
        }
    }

    public string PartsShort()
    {
        int[] p = Parts;
        return $"{Crafting.Short[0]}{p[0]} {Crafting.Short[1]}{p[1]} {Crafting.Short[2]}{p[2]} {Crafting.Short[3]}{p[3]}";
    }

    public void OnPartDrop(int id, Vector3 pos, int[] counts, float seconds)
    {
        if (!Game.InLevel() || counts == null || counts.Length < 4) return;
        // The table is capped by clearing it whenever it reaches 60 entries.
        if (_partDrops.Count >= 60) ClearPartDrops();
        _partDrops[id] = new PartDrop { Pos = pos, Counts = counts, Until = UnityEngine.Time.time + Mathf.Clamp(seconds, 5f, 600f) };
        int biggest = 0;
        // This picks the highest index with a non-zero count. For counts {2,0,1,0}, index 2 is
        // chosen, and the total of 3 adds " +".
        for (int i = 0; i < 4; i++) if (counts[i] > 0) biggest = i;
        // The radar mark takes the name and colour of the rarest part in the bundle.
        AddWorldMark("part:" + id, pos, Crafting.Names[biggest] + (counts[0] + counts[1] + counts[2] + counts[3] > 1 ? " +" : ""), Crafting.Colors[biggest], seconds);
    }

    private void TickParts(PlayerAvatar local)
    {
        if (_partDrops.Count == 0 || UnityEngine.Time.time < _nextPartCheck) return;
        _nextPartCheck = UnityEngine.Time.time + 0.25f; // about four checks a second, not sixty
        if (!Game.IsAlive(local) || !Game.InLevel() || Game.IsLoading()) return;
        float now = UnityEngine.Time.time;
        var done = new List<int>();
        foreach (var kv in _partDrops)
        {
            PartDrop d = kv.Value;
            // Finished drops are collected and removed after the loop, since the dictionary can't
            // change during enumeration.
            if (now >= d.Until || d.Taken) { done.Add(kv.Key); continue; }
            if (now - d.AskedAt < 5f) continue; // the host says "too far" when it refuses
            // The squared-distance check tests a 1.5 m radius without a square root.
            if ((local.transform.position - d.Pos).sqrMagnitude > 1.5f * 1.5f) continue;
            d.AskedAt = now;
            // The host takes the drop directly, and clients send a request.
            if (Game.IsMaster()) Crafting.HostTake(Game.ActorNumber(local), kv.Key);
            else Net.SendPartTake(kv.Key);
        }
        foreach (int k in done) { _partDrops.Remove(k); RemoveWorldMark("part:" + k); }
    }

    public void OnPartGrant(int id, int[] counts, string reason)
    {
        // "far" = the host says we're too far away yet: keep retrying until we get close enough.
        if (id >= 0 && _partDrops.TryGetValue(id, out PartDrop st))
        {
            // Moving AskedAt back 4 s lets the 5 s retry gap in TickParts allow the next request
            // about a second later.
            if (reason == "far") { st.AskedAt = UnityEngine.Time.time - 4f; return; }
            st.Taken = true;
            RemoveWorldMark("part:" + id);
        }
        if (reason == "gone" || reason == "taken") return; // somebody else got there
        // Grants with a negative id, or for a drop not tracked here, still credit parts.
        AddParts(counts, reason);
    }

    private void AddParts(int[] counts, string reason)
    {
        if (!Plugin.Cfg.CraftingParts.Value || counts == null) return;
        int[] p = Parts;
        bool any = false;
        for (int i = 0; i < 4 && i < counts.Length; i++)
        {
            // Each grant counts at most 50 per part, and totals stop at 9999. Nothing is shown
            // when every count is zero or less.
            int c = Mathf.Clamp(counts[i], 0, 50);
            if (c <= 0) continue;
            p[i] = Mathf.Min(9999, p[i] + c);
            any = true;
        }
        if (!any) return;
        Notify(PopupKind.Loot, "+" + Crafting.Describe(counts) + (reason != "" && reason != "pickup" ? $" ({reason})" : ""), Crafting.Colors[1], "parts");
        // The store is only marked dirty here; nothing is saved immediately.
        _store.MarkDirty();
    }

    /// <summary>Resets the per-level caps when the level changes.</summary>
    private void PartLevelCheck()
    {
        RunSave run = _store.Data;
        // Nothing is reset while the level index is unchanged. PartsOnDodge calls this first, so
        // counters reset on the first dodge of a new level.
        if (run.partBonusLevel == RunInfo.LevelIndex) return;
        run.partBonusLevel = RunInfo.LevelIndex;
        run.dodgesThisLevel = 0;
        run.dodgePartGiven = false;
        run.lurePartGiven = false;
    }

    private void PartsOnDodge()
    {
        if (!Game.InLevel()) return;
        PartLevelCheck();
        RunSave run = _store.Data;
        run.dodgesThisLevel++;
        // One part at index 1 is given on the fifth dodge, once per level.
        if (run.dodgesThisLevel >= 5 && !run.dodgePartGiven)
        {
            run.dodgePartGiven = true;
            AddParts(new[] { 0, 1, 0, 0 }, "5 dodges"); // an Uncommon part for dodging five times this level
        }
    }

    private void PartsOnSalvage(int rarity)
    {
        // Rarity 2 gives one part at index 0, rarity 3 gives two at index 0, and rarity 4 and up
        // gives one at index 1. Anything below 2 gives nothing.
        if (rarity == 2) AddParts(new[] { 1, 0, 0, 0 }, "salvage");
        else if (rarity == 3) AddParts(new[] { 2, 0, 0, 0 }, "salvage");
        else if (rarity >= 4) AddParts(new[] { 0, 1, 0, 0 }, "salvage");
    }

    private void ClearPartDrops()
    {
        // Each drop's world mark is removed before the table is emptied.
        foreach (int k in _partDrops.Keys) RemoveWorldMark("part:" + k);
        _partDrops.Clear();
    }
}
