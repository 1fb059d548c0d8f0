using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

/// <summary>Class renames shipped across updates: rename in place, keep the level, hand back any spent skill points, carry alternate-passive records to the new class, drop any contract pinned to the old id, and never touch titles. The rename table is shared by the run save and the account file.</summary>
internal static class ClassMigration
{
    public static readonly (string from, string to, string oldName)[] Renamed =
    {
        ("lamplighter", "courier", "Lamplighter"),
        ("locksmith", "instigator", "Locksmith"),
    };

    /// <summary>Set by an account migration: the summary of the moved class records.</summary>
    public static string AccountNote = "";

    private static string NewName(string id) => Plugin.Db.Get(id)?.name ?? id;

    public static bool MigrateRun(RunSave run)
    {
        if (run == null) return false;
        bool changed = false;
        var notes = new List<string>();
        int top = 0;
        foreach (var (from, to, oldName) in Renamed)
        {
            var states = run.classes.Find(s => s.classId == from);
            if (states != null)
            {
                int spent = states.SpentPoints();
                var toState = run.classes.Find(s => s.classId == to);
                if (toState == null)
                {
                    states.classId = to;
                    states.ranks.Clear();
                    toState = states;
                }
                else
                {
                    // A run holding both: the higher level wins.
                    if (states.level > toState.level || states.level == toState.level && states.xp > toState.xp)
                    {
                        toState.level = states.level;
                        toState.xp = states.xp;
                        toState.ranks.Clear();
                    }
                    run.classes.Remove(states);
                }

                top = Mathf.Max(top, toState.level);
                notes.Add($"The {oldName} was replaced by the {NewName(to)}: your Lv {toState.level} carries over" +
                          (spent > 0 ? $" and your {spent} skill point{(spent == 1 ? "" : "s")} are back to spend." : "."));
                changed = true;
            }

            if (run.selectedClass == from) { run.selectedClass = to; changed = true; }
            if (run.altClasses.Remove(from)) { if (!run.altClasses.Contains(to)) run.altClasses.Add(to); changed = true; }
            if (run.contracts.RemoveAll(c => c.cls == from || c.obj == "cls." + from) > 0) changed = true; // pinned to the old identity
        }

        if (notes.Count > 0)
        {
            run.repickLevel = Mathf.Max(run.repickLevel, top); // the new class is unlearned: one free re-pick
            run.migrationNote = string.Join(" ", notes);
            run.repickSeen = false;
            Plugin.Log.LogInfo($"[migrate] run save converted: {run.migrationNote} Free re-pick at Lv {run.repickLevel}.");
        }

        return changed;
    }

    public static void MigrateAccount(AccountFile data)
    {
        var notes = new List<string>();
        foreach (var (from, to, oldName) in Renamed)
        {
            var old = data.classes.Find(c => c.id == from);
            if (old == null) continue;
            var neo = data.classes.Find(c => c.id == to);
            if (neo == null) old.id = to;
            else
            {
                // Both existed: mastery XP pooled, the better records kept.
                neo.masteryXp = (int)Mathf.Min(2147483000f, neo.masteryXp + (long)old.masteryXp);
                neo.bestLevel = Mathf.Max(neo.bestLevel, old.bestLevel);
                if (neo.masteredAt == "" || (old.masteredAt != "" && string.CompareOrdinal(old.masteredAt, neo.masteredAt) < 0))
                    neo.masteredAt = old.masteredAt;
                neo.alt |= old.alt;
                data.classes.Remove(old);
            }

            var now = neo ?? old;
            notes.Add(oldName + " -> " + NewName(to) +
                      (now.masteredAt != "" ? " (mastered, alternate passive included)" : $" (best Lv {now.bestLevel})"));
        }

        if (notes.Count == 0) return;
        AccountNote = "Account: your class records moved with the replaced classes: " + string.Join(", ", notes) + ". Titles are unchanged.";
        Account.MarkDirty();
        Plugin.Log.LogInfo("[migrate] " + AccountNote);
    }
}
