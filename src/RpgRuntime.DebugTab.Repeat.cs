/*
 * Holds the host-side death and debug tooling of the runtime. RepairHeads relinks death heads and,
 * on the host only, spawns any that are missing. The death logging writes a snapshot of death
 * state at once and again 1.5 s and 5.5 s later. DrawDebugTab draws a four-page IMGUI panel whose
 * pages call helpers that give XP, levels, gear, contracts, scrap and money, run class actives
 * without cost, fire simulated lethal hits and break a stat down by source. Changes to progress
 * are saved through _store, and _statsDirty marks the stats for rebuilding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoRPG;

// ---------------------------------------------------------------------------
// Death diagnostics and debug tools
// ---------------------------------------------------------------------------

internal sealed partial class RpgRuntime
{
    // ---- Death heads ---------------------------------------------------------

    private static void RepairHeads()
    {
        // Relinking runs on every client, but only the host goes on to create missing heads, so
        // clients never spawn networked objects here.
        RelinkHeads();
        if (!Game.IsMaster()) return;

        LevelGenerator gen = LevelGenerator.Instance;
        // The head prefab is read by field name from the level generator; with no generator the
        // prefab stays null and the method stops below.
        GameObject prefab = gen != null ? Game.Get<GameObject>(gen, "PlayerDeathHeadPrefab", null) : null;
        object assets = null;
        try
        {
            // The asset manager singleton is found by reflection, and any lookup failure is
            // swallowed so that assets stays null and the guard below handles it.
            assets = AccessTools.Field(AccessTools.TypeByName("AssetManager"), "instance")?.GetValue(null);
        }
        catch
        {
        }
        if (prefab == null || assets == null)
        {
            Plugin.Log.LogWarning("[death] can't make missing heads: the game's head prefab wasn't found.");
            return;
        }

        // New heads are placed at the position the asset manager reports for disabled physics
        // objects, or at the origin if that field can't be read.
        Vector3 parked = Game.Get<Vector3>(assets, "physDisabledPosition", Vector3.zero);
        // Players that already have a head are skipped, so calling this again only fills gaps.
        foreach (PlayerAvatar p in Game.Players())
        {
            if (p == null || Game.DeathHead(p) != null) continue;
            // In multiplayer the head goes through PhotonNetwork.Instantiate by prefab name so
            // every client gets it, while a single-player game uses a plain local Instantiate.
            GameObject obj = Game.IsMultiplayer()
                ? PhotonNetwork.Instantiate(prefab.name, parked, Quaternion.identity)
                : Instantiate(prefab, parked, Quaternion.identity);
            PlayerDeathHead head = obj != null ? obj.GetComponent<PlayerDeathHead>() : null;
            if (head == null)
            {
                Plugin.Log.LogWarning("[death] the new head object has no PlayerDeathHead.");
                continue;
            }
            // The head and the avatar are linked in both directions, since either side alone would
            // leave the other unable to find its partner.
            Game.Set<PlayerAvatar>(head, "playerAvatar", p);
            Game.Set<PlayerDeathHead>(p, "playerDeathHead", head);
            Plugin.Log.LogWarning("[death] made a missing death head for " + Game.Get<string>(p, "playerName", "?") + " (the game's level start didn't).");
        }
    }

    private static bool DeathDiag => Plugin.Cfg.HudDiagnostics.Value;

    private void LogDeathSequence(PlayerAvatar me)
    {
        Plugin.Log.LogInfo("[death] local player died: " + DeathState(me));
        StartCoroutine(DeathFollowUp(me));
    }

    /// <summary>
    /// The delays add up, so the two snapshots land 1.5 s and 5.5 s after the death; it stops early
    /// if the avatar is gone or the level has ended.
    /// </summary>
    private IEnumerator DeathFollowUp(PlayerAvatar me)
    {
        foreach (float wait in new[] { 1.5f, 4f })
        {
            yield return new WaitForSeconds(wait);
            if (me == null || !Game.InLevel()) yield break;
            // The second wait is 4 s, so the label is the running total (1.5 + 4 = 5.5) rather
            // than the wait itself.
            Plugin.Log.LogInfo(string.Format("[death] +{0:0.#}s: {1}", wait > 2f ? 5.5f : 1.5f, DeathState(me)));
        }
    }

    private static string DeathState(PlayerAvatar me)
    {
        // Any exception while reading state is turned into an "unreadable" string, so a diagnostic
        // log line can never throw into the death handling.
        try
        {
            PlayerDeathHead head = Game.DeathHead(me);
            SpectateCamera spectate = SpectateCamera.instance;
            Camera cam = Camera.main;
            return "death head " + (head != null ? (head.gameObject.activeInHierarchy ? "active" : "inactive") : "MISSING") + ", "
                + $"deadSet {Game.Get<bool>(me, "deadSet", false)}, disabled {Game.Get<bool>(me, "isDisabled", false)}, avatar active {me.gameObject.activeInHierarchy}, "
                + "spectate camera " + (spectate != null ? "on" : "off")
                + ", main camera " + (cam != null ? cam.name : "none")
                + ", player controller " + (PlayerController.instance != null && Game.Get<Component>(PlayerController.instance, "playerAvatarScript", null) != null ? "ok" : "MISSING");
        }
        catch (Exception e)
        {
            return "unreadable (" + e.GetBaseException().Message + ")";
        }
    }

    // ---- Debug tab -----------------------------------------------------------

    public bool DebugAvailable => Plugin.Cfg.DebugTools.Value && Game.IsMaster();

    /// <summary>
    /// Zero or negative amounts are ignored, so this path can only add XP.
    /// </summary>
    public void DebugXp(int amount)
    {
        if (amount > 0) GiveXp(amount, null, "debug");
    }

    private void DrawDebugTab(Rect area)
    {
        if (!DebugAvailable) return;

        Label(new Rect(area.x, area.y, area.width, 26),
            "<color=#ff6152><b>HOST DEBUG TOOLS</b></color> - for testing. Turn off DebugTools in the config before normal play.", _body);

        string[] pages = { "General", "Class & ability", "Death tests", "Stat breakdown" };
        // Four page buttons share the width with three 10-pixel gaps; for example an area 830 wide
        // gives buttons (830 - 30) / 4 = 200 wide.
        float pw = (area.width - 30) / 4f;
        for (int i = 0; i < pages.Length; i++)
        {
            // The selected page gets bracket marks around its label, and clicking a button just
            // stores its index for the next frame.
            if (Btn(new Rect(area.x + i * (pw + 10), area.y + 32, pw, 34), _debugPage == i ? "[ " + pages[i] + " ]" : pages[i], true))
                _debugPage = i;
        }

        Rect body = new Rect(area.x, area.y + 78, area.width, area.height - 78);
        // Any page index other than 1 to 3 falls back to the General page.
        switch (_debugPage)
        {
            case 1: DrawDebugClass(body); break;
            case 2: DrawDebugDeaths(body); break;
            case 3: DrawDebugStats(body); break;
            default: DrawDebugGeneral(body); break;
        }
    }

    // ---- General ---------------------------------------------------------

    private void DrawDebugGeneral(Rect area)
    {
        // Four columns with three 14-pixel gaps form the button grid; rows are 52 high plus the
        // same gap.
        float cw = (area.width - 42) / 4f;
        float ch = 52;
        int i = 0;

        // Each call returns the next grid cell and advances i, so the buttons fill left to right
        // and then wrap; for example i = 5 lands at column 1, row 1.
        Rect Next()
        {
            Rect at = new Rect(area.x + (i % 4) * (cw + 14), area.y + (i / 4) * (ch + 14), cw, ch);
            i++;
            return at;
        }

        if (Btn(Next(), "+500 XP (me)"))
        {
            DebugLog("XP");
            GiveXp(500, null, "debug");
        }
        if (Btn(Next(), "+500 XP (everyone)"))
        {
            DebugLog("XP all");
            Net.DebugGiveEveryoneXp(500);
        }
        if (Btn(Next(), "Level up", CurrentProgress != null && CurrentProgress.level < Leveling.MaxLevel))
        {
            DebugLog("level up");
            // The XP needed is what remains to the next level: if XpToNext gives 1000 and the
            // class has 400, then 600 is added, which lands exactly on the level boundary.
            int need = Leveling.XpToNext(CurrentProgress.level) - CurrentProgress.xp;
            Leveling.AddXp(CurrentProgress, need);
            _statsDirty = true;
            // Perk milestones are checked straight after the level change, and the save is written
            // at once instead of waiting for a dirty flush.
            CheckPerkMilestones();
            _store.SaveNow();
            Toast($"Debug: level {CurrentProgress.level}", Accent);
        }
        if (Btn(Next(), "+3 reputation (all givers)", RunReady))
        {
            DebugLog("reputation");
            foreach (ContractGiverDef g in ContractBoard.Data.givers)
                if (g != null) ChangeRep(g.id, 3, "debug");
        }
        if (Btn(Next(), "Grant perk pick"))
        {
            DebugLog("perk pick");
            // A pending pick is counted and the choices are built for it at once, so the perk
            // screen has options to show.
            _store.Data.perkPicksPending++;
            EnsurePerkChoices();
            _store.MarkDirty();
        }
        if (Btn(Next(), "Spawn gear"))
        {
            DebugLog("gear");
            FindGear(0, "debug");
        }
        if (Btn(Next(), "Spawn Legendary"))
        {
            DebugLog("legendary");
            FindGear(Gear.MaxRarity, "debug");
        }
        if (Btn(Next(), "Spawn cursed item"))
        {
            DebugLog("cursed");
            PlayerAvatar me = Game.LocalPlayer();
            // The position goes out as "x|y|z" with invariant culture, so the decimal separator is
            // a dot on any locale; with no local player an empty string is passed.
            OnCursedDrop(me == null ? "" : me.transform.position.x.ToString(CultureInfo.InvariantCulture) + "|" + me.transform.position.y.ToString(CultureInfo.InvariantCulture) + "|" + me.transform.position.z.ToString(CultureInfo.InvariantCulture));
        }

        if (Btn(Next(), "+100 Research Data (everyone)", Research.On))
        {
            DebugLog("research data");
            foreach (PlayerAvatar p in Game.Players())
                if (p != null) Net.SendResearchData(p, 100f, "debug");
        }
        if (Btn(Next(), "Element coating: " + DbgElemName))
        {
            DebugLog("element coating");
            DebugGiveCoating();
        }
        if (Btn(Next(), "Element module: " + DbgElemName))
        {
            DebugLog("element module");
            DebugGiveElementModule();
        }
        if (Btn(Next(), "Element Weapon Module: " + DbgElemName))
        {
            DebugLog("element affix");
            DebugGiveElementAffix();
        }
        if (Btn(Next(), "Nearest enemy -> elite", Game.InLevel()))
        {
            DebugLog("elite");
            PlayerAvatar me = Game.LocalPlayer();
            // The toast only appears when the director exists and reports that no enemy was made
            // elite.
            if (me != null && HostDirector.Instance != null && !HostDirector.Instance.DebugMakeElite(me.transform.position))
                Toast("No enemy found", Color.gray);
        }
        if (Btn(Next(), "Complete contracts", _store.Data.contracts.Count > 0))
        {
            DebugLog("contracts");
            List<ContractState> levelDone = new();
            // A copy of the list is walked, so the loop stays valid even if completing a contract
            // changes the list.
            foreach (ContractState ct in _store.Data.contracts.ToArray())
            {
                // Only active contracts are touched, and collect-run contracts are left alone.
                if (ct.status != (int)ContractStatus.Active || ct.kind == (int)ContractKind.CollectRun) continue;
                // Board contracts are filled and completed one at a time; every other kind is
                // filled, set to WaitingHost and then rewarded together in one batch after the
                // loop.
                if (ct.type == "Board") { ct.progress = ct.target; CompleteContract(ct); }
                else { ct.progress = ct.target; ct.status = (int)ContractStatus.WaitingHost; levelDone.Add(ct); }
            }
            RewardContracts(levelDone);
        }
        if (Btn(Next(), "+$10K team money"))
        {
            DebugLog("money");
            if (!Shop.DebugAdd(10))
                Toast("Team money not available here", Color.gray);
        }
        if (Btn(Next(), "+100 " + Scrap.Short + " (me)"))
        {
            DebugLog("scrap");
            PlayerAvatar me = Game.LocalPlayer();
            // Scrap is booked under the player's Steam id, or under "local" when there is no
            // player or no id.
            string sid = me == null ? "" : Game.SteamId(me);
            double granted = SaveBook.AddScrap(RunInfo.Key, sid == "" ? "local" : sid, 100);
            // The granted amount and the 100 asked for are both passed along, so the message can
            // show when less was actually added.
            Scrap.Tell(ClassClaims.LocalActor, sid == "" ? "local" : sid, granted, 100, "Debug");
        }
        if (Btn(Next(), "Skip to next level", Game.InLevel()))
        {
            DebugLog("skip level");
            try
            {
                // Any exception from the level change becomes a toast instead of escaping the GUI
                // callback.
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
            }
            catch (Exception e)
            {
                Toast("Skip failed: " + e.GetBaseException().Message, Bad);
            }
            // The menu closes whether or not the skip worked.
            SetMenuOpen(false);
        }

        if (Btn(Next(), "Reset this run"))
        {
            DebugLog("reset run");
            // The run is reset, old trees are refunded and ability state is cleared before the
            // stored class is selected again from a null Current.
            _store.ResetRun();
            RefundOldTrees();
            ResetAbilityState(false);
            Current = null;
            SelectClass(_store.Data.selectedClass, false);
            Toast("Debug: run reset", Accent);
        }

        if (Btn(Next(), "Check text contrast"))
        {
            // Every failure is logged as an error and the toast only reports the count, pointing
            // the user to the log.
            List<string> checkFailures = ClassTheme.CheckAll();
            foreach (string f in checkFailures) Plugin.Log.LogError("[contrast] " + f);
            Plugin.Log.LogInfo("[contrast] check: " + (checkFailures.Count == 0 ? "every theme passes" : checkFailures.Count + " failure(s)"));
            Toast(checkFailures.Count == 0 ? "Contrast check: 0 failures" : $"Contrast check: {checkFailures.Count} failure(s) - see the log",
                checkFailures.Count == 0 ? Good : Bad);
        }

        if (Btn(Next(), "Check skill trees"))
        {
            // The result is kept in a field so it stays on screen on later frames; attribute
            // problems are appended to the class-exclusivity problems.
            _treeCheck = ClassDatabase.ValidateExclusive(Plugin.Db.Classes);
            _treeCheck.AddRange(ClassDatabase.ValidateAttributes(Plugin.Rpg));
            foreach (string f in _treeCheck) Plugin.Log.LogError("[skill trees] " + f);
            Plugin.Log.LogInfo("[skill trees] check: " + (_treeCheck.Count == 0 ? "all effects are class-exclusive" : _treeCheck.Count + " problem(s)"));
        }
        // While a layout check runs, the button is disabled and shows its step out of sizes times
        // scales.
        if (Btn(Next(), LayoutCheckRunning ? $"Layout check: {_lcStep}/{CheckSizes.Length * CheckScales.Length}" : "Layout check (every tab)", !LayoutCheckRunning))
            StartLayoutCheck();

        // Each Btn call runs Next() whether or not it is drawn active, so 21 cells always exist;
        // (21 + 3) / 4 rounds up to 6 rows, and the note goes below them.
        float y = area.y + ((i + 3) / 4) * (ch + 14) + 10;
        Label(new Rect(area.x, y, area.width, 44), "XP to everyone also works for players with the mod; everything else affects only you or the host's world (elites, money, level skip)." +
            (LayoutCheckSummary == "" ? "" : "  <color=#ffd75a>Layout check:</color> " + LayoutCheckSummary), _small);
        if (_treeCheck != null)
        {
            Rect resultArea = new Rect(area.x, y + 48, area.width, area.yMax - y - 48);
            string msg = _treeCheck.Count == 0
                ? "<color=#73ff66>Check passed: every tree effect belongs to one class, and no attribute gives a class signature.</color>"
                : "<color=#ff6152>Skill tree check found " + _treeCheck.Count + " problem(s):</color>\n" + string.Join("\n", _treeCheck.GetRange(0, Mathf.Min(6, _treeCheck.Count)));
            Label(resultArea, msg, _small);
        }
    }

    // ---- Class & ability --------------------------------------------------

    private void DrawDebugClass(Rect area)
    {
        List<ClassDef> classes = Plugin.Db.Classes;
        if (classes.Count == 0) return;
        // The index wraps in both directions even when negative: with 5 classes, -1 becomes ((-1 %
        // 5) + 5) % 5 = 4, and 5 becomes 0.
        _dbgClass = ((_dbgClass % classes.Count) + classes.Count) % classes.Count;
        ClassDef cls = classes[_dbgClass];

        float w = (area.width - 42) / 4f;
        const float rowH = 46;
        float y = area.y;

        // Class picker
        if (Btn(new Rect(area.x, y, w, rowH), "< Previous", true)) _dbgClass--;
        Label(new Rect(area.x + w + 14, y + 12, w * 2 + 14, rowH),
            "<b>" + cls.name + "</b>  -  active: " + cls.active.name, _body);
        if (Btn(new Rect(area.x + 3 * (w + 14), y, w, rowH), "Next >", true)) _dbgClass++;

        y += rowH + 12;
        // Switching is disabled when the shown class is already the current one, and it saves at
        // once.
        if (Btn(new Rect(area.x, y, w, rowH), "Switch to this class", Current != cls))
        {
            DebugLog("switch class " + cls.id);
            SelectClass(cls.id, true);
            _store.SaveNow();
        }
        // Both cast buttons need the local player to be alive in a level, which DebugRunActive
        // checks again.
        bool canCast = Game.InLevel() && Game.LocalPlayer() != null && Game.IsAlive(Game.LocalPlayer());
        if (Btn(new Rect(area.x + w + 14, y, w, rowH), "Run its active (full)", canCast))
            DebugRunActive(cls, false);
        if (Btn(new Rect(area.x + 2 * (w + 14), y, w, rowH), "Run as Mimic copy", canCast))
            DebugRunActive(cls, true);
        if (Btn(new Rect(area.x + 3 * (w + 14), y, w, rowH), "Refill ability"))
        {
            DebugLog("refill");
            // Charges go to the maximum and the cooldown end moves to 0, so the ability can be
            // used straight away.
            _charges = MaxCharges;
            _cooldownEnd = 0;
        }

        y += rowH + 12;
        ClassProgress prog = CurrentProgress;
        bool haveProg = prog != null;
        // Each level button hands off to DebugSetLevel, which clamps the level and repairs any
        // spending the new level can no longer cover.
        if (Btn(new Rect(area.x, y, w, rowH), "Level -1", haveProg && prog.level > 1)) DebugSetLevel(prog.level - 1);
        if (Btn(new Rect(area.x + w + 14, y, w, rowH), "Level +1", haveProg && prog.level < Leveling.MaxLevel)) DebugSetLevel(prog.level + 1);
        if (Btn(new Rect(area.x + 2 * (w + 14), y, w, rowH), "Max level", haveProg && prog.level < Leveling.MaxLevel)) DebugSetLevel(Leveling.MaxLevel);
        if (Btn(new Rect(area.x + 3 * (w + 14), y, w, rowH), "+1 skill point", haveProg))
        {
            DebugLog("skill point");
            // Debug points are kept in bonusPoints apart from earned points, so the removal button
            // below can take them back.
            prog.bonusPoints++;
            _store.MarkDirty();
            _store.SaveNow();
            Toast($"Debug: {Leveling.AvailablePoints(prog)} skill point(s) free", Accent);
        }

        y += rowH + 12;
        if (Btn(new Rect(area.x, y, w, rowH), "+5 skill points", haveProg))
        {
            DebugLog("skill points x5");
            prog.bonusPoints += 5;
            _store.MarkDirty();
            _store.SaveNow();
            Toast($"Debug: {Leveling.AvailablePoints(prog)} skill point(s) free", Accent);
        }
        if (Btn(new Rect(area.x + w + 14, y, w, rowH), "Remove debug points", haveProg && prog.bonusPoints > 0))
        {
            DebugLog("remove debug points");
            // Removing the bonus points can leave more spent than available, so pending talent
            // picks are dropped and FixOverspend refunds the tree if needed.
            prog.bonusPoints = 0;
            _talentPending.Clear();
            if (Leveling.FixOverspend(prog)) Toast("Skill tree refunded", Color.white);
            _statsDirty = true;
            _store.MarkDirty();
            _store.SaveNow();
        }

        y += rowH + 18;
        Label(new Rect(area.x, y, area.width, area.yMax - y),
            (haveProg
                ? $"Current: {Current.name}, level {prog.level}, {Leveling.AvailablePoints(prog)} skill point(s) free ({prog.bonusPoints} from debug).\n"
                : "No class picked.\n")
            + "Running an active here spends no charge and ignores the cooldown; it still runs every normal check (targets, range, host rules), so a refusal shows its usual message. The host's class-owner check is skipped for these test runs only. With AbilityDiagnostics or DebugTools on, each stage is written to the log as [ability].", _small);
    }

    private void DebugSetLevel(int level)
    {
        ClassProgress prog = CurrentProgress;
        if (prog == null) return;
        DebugLog($"set level {level}");
        // The level is kept within 1 to MaxLevel and XP restarts at 0 for that level.
        prog.level = Mathf.Clamp(level, 1, Leveling.MaxLevel);
        prog.xp = 0;
        _talentPending.Clear();
        // Lowering the level can leave the tree and the attributes overspent: the tree is fixed by
        // FixOverspend, while attributes are cleared in full once their free points go below zero.
        if (Leveling.FixOverspend(prog)) Toast("Skill tree refunded (fewer points at this level)", Color.white);
        if (Leveling.AvailableAttributePoints(prog, _store.Data) < 0)
        {
            _store.Data.attributes.Clear();
            Toast("Attribute points refunded", Color.white);
        }
        _statsDirty = true;
        CheckPerkMilestones();
        _store.MarkDirty();
        _store.SaveNow();
        Toast($"Debug: level {prog.level}", Accent);
    }

    // ---- Ability test ------------------------------------------------------

    // Runs one class's active (or a copy of it, at the same power Mimic gets)
    // immediately, without spending a charge or waiting out the cooldown.
    private void DebugRunActive(ClassDef src, bool asCopy)
    {
        // A missing class gets a toast; when debug tools are unavailable the call returns
        // silently.
        if (!DebugAvailable || Current == null) { if (Current == null) Toast("Pick a class first", Color.gray); return; }
        PlayerAvatar me = Game.LocalPlayer();
        if (me == null || !Game.IsAlive(me) || !Game.InLevel()) { Toast("Only in a level, alive", Color.gray); return; }

        // It only counts as the player's own active when the source is the current class and it
        // isn't run as a copy.
        bool own = src == Current && !asCopy;
        float scale = 1f;
        if (asCopy)
        {
            // A Mimic player uses its live copy power; otherwise, or when that is zero, the stat
            // is summed from Mimic's base sources.
            float power = CurrentId == "mimic" ? ClassStat("mimic.copy_power") : 0;
            if (power <= 0)
            {
                ClassDef mimic = Plugin.Db.Get("mimic");
                foreach ((string _, float amount) in StatSheet.Explain("mimic.copy_power", mimic, null, null, null))
                    power += amount;
            }
            // Power is clamped to 10 to 100 percent: 60 gives a scale of 0.6, 0 gives 0.1 and 150
            // gives 1.0.
            scale = Mathf.Clamp(power, 10, 100) / 100f;
        }

        DebugLog($"run active {src.active.name} ({(asCopy ? $"copy at {scale:P0}" : "full")})");
        AbilityDiag($"debug run: {src.id} {(asCopy ? "as a copy" : own ? "as own class" : "as another class")}, scale {scale:0.00}");

        // The flags are set before the run and reset in finally, so a throwing active can't leave
        // the host's class-owner bypass switched on or keep a pending refund.
        _refundAfterUse = false;
        _inActive = true;
        ClassHost.DebugAnyClass = true; // skip the host's class-owner check for this test run only
        bool ok;
        try
        {
            // The last argument is true whenever the run is a copy or uses another class's active.
            ok = ExecuteActive(me, src.active, scale, !own);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[debug] {src.active.name} threw: {e}");
            Toast(src.active.name + " threw - see the log", Bad);
            ok = false;
        }
        finally
        {
            _inActive = false;
            ClassHost.DebugAnyClass = false;
            _refundAfterUse = false;
            // Any rally refund built up during the test run is discarded, so it doesn't carry over
            // to a real use.
            _rallyRefund = 0;
        }
        AbilityDiag(ok ? $"debug run: {src.active.name} ran" : $"debug run: {src.active.name} refused (see the message)");
        // Refused runs show only the active's own refusal message; success toasts in the class's
        // colour.
        if (ok) Toast("Debug: " + src.active.name + (asCopy ? " (copy)" : ""), ParseColor(src.color));
    }

    // ---- Death tests --------------------------------------------------------

    private void DrawDebugDeaths(Rect area)
    {
        float w = (area.width - 42) / 4f;
        const float rowH = 52;

        PlayerAvatar me = Game.LocalPlayer();
        // All death buttons need a health component, a level and a living local player.
        bool canDo = me?.playerHealth != null && Game.InLevel() && Game.IsAlive(me);
        string[] kinds = { "fall", "pit", "monster", "explosion" };
        string[] labels = { "Lethal fall", "Pit / kill zone", "Monster hit (lethal)", "Explosion (lethal)" };
        for (int i = 0; i < 4; i++)
        {
            if (Btn(new Rect(area.x + i * (w + 14), area.y, w, rowH), labels[i], canDo))
                DebugDeath(kinds[i]);
        }

        // The reset is offered only once at least one death save has been used, and it saves at
        // once.
        if (Btn(new Rect(area.x, area.y + rowH + 14, w, rowH), "Reset death saves", _store.Data.deathSavesUsed > 0))
        {
            DebugLog("reset death saves");
            _store.Data.deathSavesUsed = 0;
            _store.MarkDirty();
            _store.SaveNow();
        }

        float y = area.y + 2 * (rowH + 14) + 4;
        Label(new Rect(area.x, y, area.width, area.yMax - y),
            $"Death saves: {DeathSavesLeft} left this level (of {Mathf.FloorToInt(_stats[Stat.DeathSaves])}).\n" +
            "Each button sends a hit that would kill you down the same path the real thing uses:\n" +
            " - Lethal fall: the fall guard's decision (a save leaves 1 HP; without one you die). You aren't moved - in a real fall the game's truck return places you.\n" +
            " - Pit / kill zone: a kill-collider hit (no dodge or damage reduction; only a death save stops it).\n" +
            " - Monster hit / Explosion: a normal lethal hit (dodge, damage reduction and caps apply, then a death save). Both reach the mod the same way; a real explosion also has the Demolitionist's blast rules applied before it.\n" +
            "Watch the log for \"Death save used (...)\" lines.", _small);
    }

    // Sends one lethal hit of the given kind to the local player through the
    // game's own damage path.
    private void DebugDeath(string kind)
    {
        PlayerAvatar me = Game.LocalPlayer();
        PlayerHealth hp = me?.playerHealth;
        // The same conditions as the buttons are checked again, because the state can change
        // between drawing and clicking.
        if (!DebugAvailable || me == null || hp == null || !Game.IsAlive(me) || !Game.InLevel()) return;
        DebugLog("simulate death: " + kind);

        // If the game would ignore the hit anyway, nothing is sent, so a test never looks survived
        // because of invulnerability.
        if (GameIgnoresHurt(me, hp))
        {
            Toast("The game is ignoring hits right now (invulnerable)", Color.gray);
            return;
        }
        // Current health sets the size of the lethal hits below.
        int before = Game.Health(hp);

        try
        {
            switch (kind)
            {
                case "fall":
                    // A fall goes through the fall guard's decision instead of Hurt, and the
                    // player isn't moved.
                    ResolveFall(hp);
                    break;
                case "pit":
                    // KillHit marks this hit as a kill-zone hit for the mod's damage handling, and
                    // finally clears it even if Hurt throws, so later hits aren't treated as
                    // kill-zone hits.
                    KillHit = true;
                    try { hp.Hurt(before + 100, false, -1, false); }
                    finally { KillHit = false; }
                    break;
                default: // monster hits and explosions
                    // Damage is three times current health and at least 200: 50 HP takes 200, 120
                    // HP takes 360, so dodge-free reduction is unlikely to leave the player alive.
                    hp.Hurt(Mathf.Max(before * 3, 200), false, -1, false);
                    break;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"[debug] simulated {kind} threw: {e}");
        }
    }

    // ---- Stat breakdown ------------------------------------------------------

    private void DrawDebugStats(Rect area)
    {
        // Built-in stats come first in enum order, then the current class's own stats sorted by
        // name.
        List<string> names = new();
        foreach (Stat s in Enum.GetValues(typeof(Stat))) names.Add(s.ToString());
        if (Current != null)
        {
            // The class's custom stats with its id prefix are written into _dbgCustom and their
            // keys are listed after the enum names.
            _stats.CustomWithPrefix(Current.id + ".", _dbgCustom);
            List<string> own = new(_dbgCustom.Keys);
            own.Sort();
            names.AddRange(own);
        }
        // The selection wraps the same way as the class picker; the << and >> buttons step by 10
        // and rely on this wrap next frame.
        _dbgStat = ((_dbgStat % names.Count) + names.Count) % names.Count;
        string name = names[_dbgStat];

        float w = (area.width - 42) / 4f;
        const float rowH = 40;
        if (Btn(new Rect(area.x, area.y, w * 0.5f, rowH), "<<", true)) _dbgStat -= 10;
        if (Btn(new Rect(area.x + w * 0.5f + 6, area.y, w * 0.5f, rowH), "<", true)) _dbgStat--;
        Label(new Rect(area.x + w + 20, area.y + 8, area.width - 2 * w - 40, rowH),
            $"<b>{name}</b>  ({_dbgStat + 1}/{names.Count})", _body);
        if (Btn(new Rect(area.xMax - w, area.y, w * 0.5f - 3, rowH), ">", true)) _dbgStat++;
        if (Btn(new Rect(area.xMax - w * 0.5f + 3, area.y, w * 0.5f - 3, rowH), ">>", true)) _dbgStat += 10;

        List<string> lines = new();
        float sum = 0;
        // Each source line shows its signed amount, and the amounts are summed to compare against
        // the live totals.
        foreach ((string source, float amount) in StatSheet.Explain(name, Current, CurrentProgress, _store.Data, Plugin.Rpg))
        {
            lines.Add(Signed(amount) + "   " + source);
            sum += amount;
        }
        // A negative result means the name isn't a built-in stat, so the custom-stat branch below
        // is used.
        int stat = StatInfo.Parse(name);
        if (stat >= 0)
        {
            float perm = _stats.Perm((Stat)stat);
            float temp = _stats.Temp((Stat)stat);
            float dyn = _stats.Dyn((Stat)stat);
            // Any gap between the permanent value and the listed sources is shown as its own line:
            // sources summing to 0.15 against a permanent 0.25 give a +0.10 extras line.
            if (Mathf.Abs(perm - sum) > 0.001f)
                lines.Add(Signed(perm - sum) + "   Class extras (Gambler's blessings/curse this level, class bonus to a shared stat)");
            if (Mathf.Abs(temp) > 0.001f) lines.Add(Signed(temp) + "   Active ability buff (scaled by ability power)");
            if (Mathf.Abs(dyn) > 0.001f) lines.Add(Signed(dyn) + "   Class signature right now (Momentum, Frenzy, Shadowstep, Inspire...)");
            if (lines.Count == 0) lines.Add("(nothing gives this stat)");
            // The total line uses the live stat value, which includes the buff and signature parts
            // listed above it, followed by the cap notes.
            lines.Add("<b>= " + Signed(_stats[(Stat)stat]) + "</b>   " + StatInfo.Describe((Stat)stat, _stats[(Stat)stat]));
            lines.AddRange(DebugCapNotes((Stat)stat));
        }
        else
        {
            if (lines.Count == 0) lines.Add("(nothing gives this stat)");
            lines.Add("<b>= " + Signed(_stats.Custom(name)) + "</b>   (class stat; each ability clamps its own range where it's used)");
        }
        float y = area.y + rowH + 14;
        // At most 22 lines fit on the page; the rest are left off.
        Label(new Rect(area.x, y, area.width, area.yMax - y), string.Join("\n", lines.GetRange(0, Mathf.Min(lines.Count, 22))), _small);
    }
}
