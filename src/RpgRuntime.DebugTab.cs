/*
 * Draws the host-only debug page inside the runtime's menu and carries out what its buttons ask
 * for. DrawDebugTab draws a five-tab bar, hands pages 1 to 4 to their own draw methods and lays
 * out the General page's buttons itself. Each button runs its action on the frame it is clicked,
 * usually logging through DebugLog, changing the progress in _store, then saving it or marking it
 * dirty and showing a Toast. The fields _debugPage, _dbgClass and _dbgStat keep the chosen tab,
 * class and stat between frames. _treeCheck keeps the last skill-tree check so its result stays on
 * screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// The debug tools need both the DebugTools config switch and this client being the master
        /// client, so guests never see or run them.
        /// </summary>
        public bool DebugAvailable => Plugin.Cfg.DebugTools.Value && Game.IsMaster();

        /// <summary>
        /// Ignores zero and negative amounts and otherwise routes through the normal GiveXp path,
        /// tagged "debug" as its source.
        /// </summary>
        public void DebugXp(int amount)
        {
            if (amount <= 0) return;
            GiveXp(amount, null, "debug");
        }

        // The Debug page's contents. Host-only tools for testing: XP to self or everyone, level
        // controls, deaths without dying, spawning gear, elite conversion, refilling ability uses,
        // stat breakdowns.
        private void DrawDebugTab(Rect area)
        {
            if (!DebugAvailable) return;
            float bw; float bh;
            int i;
            // Places buttons in a four-column grid, reading bw, bh and i from the enclosing
            // method, which must set them before the first call. Button i goes in column i % 4 and
            // row i / 4, so i = 5 lands in column 1 of row 1. Every call moves to the next cell,
            // even for a disabled button.
            Rect Next()
            {
                Rect r = new Rect(area.x + (i % 4) * (bw + 14f),
                    area.y + 44f + (i / 4) * (bh + 14f), bw, bh);
                i++;
                return r;
            }
            Label(new Rect(area.x, area.y, area.width, 26f),
                "<color=#ff6152><b>HOST DEBUG TOOLS</b></color> - for testing. Turn off DebugTools in the config before normal play.", _body);
            // Five tabs so every sheet keeps its buttons fully inside the panel.
            string[] pages = { "General", "Class & ability", "Death tests", "Stat breakdown", "Features" };
            // Subtracts the four 10px gaps between the five tabs from the width. A 1040-wide area
            // gives tabs 200 wide, starting at offsets 0, 210, 420 and so on.
            float pw = (area.width - 40f) / pages.Length;
            for (int i2 = 0; i2 < pages.Length; i2++)
                if (Btn(new Rect(area.x + i2 * (pw + 10f), area.y + 32f, pw, 34f),
                    _debugPage == i2 ? "[ " + pages[i2] + " ]" : pages[i2])) _debugPage = i2;
            // The tab bar ends at 66 (32 + 34), so the page content starts 78 below the top of the
            // panel.
            Rect dArea = new Rect(area.x, area.y + 78f, area.width, area.height - 78f);
            // Pages 1 to 4 draw themselves and return, while page 0 (or any other value) falls
            // through to the General page below.
            switch (_debugPage)
            {
                case 1: DrawDebugClass(dArea); return;
                case 2: DrawDebugDeaths(dArea); return;
                case 3: DrawDebugStats(dArea); return;
                case 4: DrawDebugFeatures(dArea); return;
            }
            // General page reuses the full panel - its rows sit below the tab bar.
            area = new Rect(dArea.x, dArea.y - 44f, dArea.width, dArea.height + 44f);
            // Four columns with three 14px gaps between them.
            bw = (area.width - 42f) / 4f;
            bh = 52f;
            i = 0;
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
                // Adds exactly what is missing to reach the next level. With XpToNext 1000 and xp
                // 350, it adds 650. The button is disabled when there is no progress or the level
                // is at max, so CurrentProgress is not null here.
                int need = Leveling.XpToNext(CurrentProgress.level) - CurrentProgress.xp;
                Leveling.AddXp(CurrentProgress, need);
                _statsDirty = true;
                CheckPerkMilestones();
                _store.SaveNow();
                Toast($"Debug: level {CurrentProgress.level}", Accent);
            }
            if (Btn(Next(), "+3 reputation (all givers)", RunReady))
            {
                DebugLog("reputation");
                // Null givers are skipped, and every other giver gets +3 reputation.
                foreach (ContractGiverDef g in ContractBoard.Data.givers)
                    if (g != null) ChangeRep(g.id, 3, "debug");
            }
            if (Btn(Next(), "Grant perk pick"))
            {
                DebugLog("perk pick");
                // Adds a pending pick first and then calls EnsurePerkChoices, so there are choices
                // to offer for it.
                _store.Data.perkPicksPending++;
                EnsurePerkChoices();
                _store.MarkDirty();
            }
            if (Btn(Next(), "Spawn gear"))
            {
                DebugLog("gear");
                // Rarity 0 here, and Gear.MaxRarity for the Legendary button below.
                FindGear(0, "debug", false);
            }
            if (Btn(Next(), "Spawn Legendary"))
            {
                DebugLog("legendary");
                FindGear(Gear.MaxRarity, "debug", false);
            }
            if (Btn(Next(), "Spawn cursed item"))
            {
                DebugLog("cursed");
                PlayerAvatar l = Game.LocalPlayer();
                // Sends the local player's position as "x|y|z", formatted with the invariant
                // culture so the decimal separator is always '.'. It sends an empty string when
                // there is no local player.
                OnCursedDrop(l == null ? "" : l.transform.position.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                        l.transform.position.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
                        l.transform.position.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            if (Btn(Next(), "+100 Research Data (everyone)", Research.On))
            {
                DebugLog("research data");
                // Each player's 100 Research Data goes out through Net one player at a time, and
                // null entries are skipped.
                foreach (PlayerAvatar pl in Game.Players())
                    if (pl != null) Net.SendResearchData(pl, 100f, "debug");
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
                PlayerAvatar lp = Game.LocalPlayer();
                // "No enemy found" shows only when DebugMakeElite returns false. If the player or
                // the HostDirector is missing, nothing is shown at all.
                if (lp != null && HostDirector.Instance != null &&
                    !HostDirector.Instance.DebugMakeElite(lp.transform.position))
                    Toast("No enemy found", Color.gray);
            }
            if (Btn(Next(), "Complete contracts",
                _store.Data.contracts.Count > 0))
            {
                DebugLog("contracts");
                var done = new List<ContractState>();
                // Loops over a snapshot of the contract list, so the loop still works if
                // completing a contract changes the list. It skips contracts whose status is not 0
                // and those of kind 2. Board contracts finish one by one through CompleteContract.
                // Every other contract is marked status 1 and collected, so RewardContracts runs
                // once for all of them.
                foreach (ContractState c in _store.Data.contracts.ToArray())
                {
                    if (c.status != Contracts.Active || c.kind == ContractKind.Rival) continue;
                    if (c.type == "Board")
                    {
                        c.progress = c.target;
                        CompleteContract(c);
                    }
                    else
                    {
                        c.progress = c.target;
                        c.status = Contracts.Done;
                        done.Add(c);
                    }
                }
                RewardContracts(done);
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
                PlayerAvatar lp2 = Game.LocalPlayer();
                // Falls back to the key "local" when there is no local player or the Steam id is
                // empty. AddScrap and Tell use the same key, and Tell gets AddScrap's result
                // together with the 100 added.
                string sid = lp2 == null ? "" : Game.SteamId(lp2);
                Scrap.Tell(ClassClaims.LocalActor, (sid == "") ? "local" : sid, SaveBook.AddScrap(RunInfo.Key, (sid == "") ? "local" : sid, 100), 100, "Debug");
            }
            if (Btn(Next(), "Skip to next level", Game.InLevel()))
            {
                DebugLog("skip level");
                // A failed level change shows the innermost exception message. The menu closes
                // either way.
                try { RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); }
                catch (Exception e) { Toast("Skip failed: " + e.GetBaseException().Message, Bad); }
                SetMenuOpen(false);
            }
            if (Btn(Next(), "Reset this run"))
            {
                DebugLog("reset run");
                // Resets the stored run, refunds old trees and resets ability state, then clears
                // Current before SelectClass picks the saved class again from no class.
                _store.ResetRun();
                RefundOldTrees();
                ResetAbilityState((false));
                Current = null;
                SelectClass(_store.Data.selectedClass, false);
                Toast("Debug: run reset", Accent);
            }
            if (Btn(Next(), "Check text contrast"))
            {
                // Each contrast problem is logged as an error, followed by one summary line. The
                // toast is green when nothing failed and red otherwise.
                var problems = ClassTheme.CheckAll();
                foreach (string p in problems) Plugin.Log.LogError("[contrast] " + p);
                Plugin.Log.LogInfo("[contrast] check: " + (problems.Count == 0 ? "every theme passes" : problems.Count + " failure(s)"));
                Toast(problems.Count == 0 ? "Contrast check: 0 failures" : $"Contrast check: {problems.Count} failure(s) - see the log", problems.Count == 0 ? Good : Bad);
            }
            if (Btn(Next(), "Check skill trees"))
            {
                // Kept in a field so the result list stays drawn under the buttons on later
                // frames. It holds class-exclusivity problems followed by attribute problems.
                _treeCheck = ClassDatabase.ValidateExclusive(Plugin.Db.Classes);
                _treeCheck.AddRange(ClassDatabase.ValidateAttributes(Plugin.Rpg));
                foreach (string p in _treeCheck) Plugin.Log.LogError("[skill trees] " + p);
                Plugin.Log.LogInfo("[skill trees] check: " + (_treeCheck.Count == 0 ? "all effects are class-exclusive" : _treeCheck.Count + " problem(s)"));
            }
            // While a check is running, the button shows its progress out of sizes × scales steps
            // and is disabled, so a second check can't start.
            if (Btn(Next(), LayoutCheckRunning ?
                $"Layout check: {_lcStep}/{CheckSizes.Length * CheckScales.Length}" : "Layout check (every tab)", !LayoutCheckRunning))
                StartLayoutCheck();
            // (i + 3) / 4 rounds the number of rows up. The 21 buttons above give 6 rows, and the
            // note starts 10px below the last row.
            float y = area.y + 44f + ((i + 3) / 4) * (bh + 14f) + 10f;
            Label(new Rect(area.x, y, area.width, 44f),
                "XP to everyone also works for players with the mod; everything else affects only you or the host's world (elites, money, level skip)." +
                (LayoutCheckSummary != "" ? "  <color=#ffd75a>Layout check:</color> " + LayoutCheckSummary : ""), _small);
            // Shows at most the first six problems. The full list is in the log.
            if (_treeCheck != null)
                Label(new Rect(area.x, y + 48f, area.width, area.yMax - y - 48f), _treeCheck.Count == 0
                    ? "<color=#73ff66>Check passed: every tree effect belongs to one class, and no attribute gives a class signature.</color>"
                    : "<color=#ff6152>Skill tree check found " + _treeCheck.Count + " problem(s):</color>\n" +
                      string.Join("\n", _treeCheck.GetRange(0, Mathf.Min(6, _treeCheck.Count))), _small);
        }

        // Debug: the tab for testing classes. Shows one class at a time (prev/next) with the
        // same pick / level / active controls as the host tools and the wheel: "Run its active"
        // uses the real ability - full strength, no charge spent, no cooldown - so you can see
        // the effect with your own eyes and walk through every class in a few clicks. Max level
        // and a free skill point make sure every tree option can be tried.
        private void DrawDebugClass(Rect area)
        {
            List<ClassDef> classes = Plugin.Db.Classes;
            if (classes.Count == 0) return;
            // Wraps the index into range in both directions. With 12 classes, -1 becomes ((-1 %
            // 12) + 12) % 12 = 11, and 12 becomes 0.
            _dbgClass = ((_dbgClass % classes.Count) + classes.Count) % classes.Count;
            ClassDef src = classes[_dbgClass];
            // Despite its name, this is a quarter of the width: four columns with three 14px gaps.
            // The class label spans the two middle columns.
            float half = (area.width - 42f) / 4f;
            float d = 46f;
            float step = d + 12f;
            if (Btn(new Rect(area.x, area.y, half, d), "< Previous")) _dbgClass--;
            Label(new Rect(area.x + half + 14f, area.y + 12f, half * 2f + 14f, d),
                "<b>" + src.name + "</b>  -  active: " + src.active.name, _body);
            if (Btn(new Rect(area.x + 3f * (half + 14f), area.y, half, d), "Next >")) _dbgClass++;
            float y = area.y + step;
            // Disabled when the shown class is already the current one, compared by reference.
            if (Btn(new Rect(area.x, y, half, d), "Switch to this class", !ReferenceEquals(Current, src)))
            {
                DebugLog("switch class " + src.id);
                SelectClass(src.id, true);
                _store.SaveNow();
            }
            // Running an active requires being in a level with a living local player. Refilling
            // the ability has no such requirement.
            bool live = Game.InLevel() && Game.LocalPlayer() != null && Game.IsAlive(Game.LocalPlayer());
            if (Btn(new Rect(area.x + half + 14f, y, half, d), "Run its active (full)", live)) DebugRunActive(src, false);
            if (Btn(new Rect(area.x + 2f * (half + 14f), y, half, d), "Run as Mimic copy", live)) DebugRunActive(src, true);
            if (Btn(new Rect(area.x + 3f * (half + 14f), y, half, d), "Refill ability")) { DebugLog("refill"); _charges = MaxCharges; _cooldownEnd = 0f; }
            y += step;
            ClassProgress pr = CurrentProgress;
            bool can = pr != null;
            // The level buttons are enabled only while the result stays within 1 and
            // Leveling.MaxLevel.
            if (Btn(new Rect(area.x, y, half, d), "Level -1", can && pr.level > 1)) DebugSetLevel(pr.level - 1);
            if (Btn(new Rect(area.x + half + 14f, y, half, d), "Level +1", can && pr.level < Leveling.MaxLevel)) DebugSetLevel(pr.level + 1);
            if (Btn(new Rect(area.x + 2f * (half + 14f), y, half, d), "Max level", can && pr.level < Leveling.MaxLevel)) DebugSetLevel(Leveling.MaxLevel);
            if (Btn(new Rect(area.x + 3f * (half + 14f), y, half, d), "+1 skill point", can))
            {
                DebugLog("skill point");
                // Debug points are stored in bonusPoints, which the toast's AvailablePoints count
                // includes. The progress is saved at once.
                pr.bonusPoints++;
                _store.MarkDirty();
                _store.SaveNow();
                Toast($"Debug: {Leveling.AvailablePoints(pr)} skill point(s) free", Accent);
            }
            y += step;
            if (Btn(new Rect(area.x, y, half, d), "+5 skill points", can))
            {
                DebugLog("skill points x5");
                pr.bonusPoints += 5;
                _store.MarkDirty();
                _store.SaveNow();
                Toast($"Debug: {Leveling.AvailablePoints(pr)} skill point(s) free", Accent);
            }
            if (Btn(new Rect(area.x + half + 14f, y, half, d), "Remove debug points", can && pr.bonusPoints > 0))
            {
                DebugLog("remove debug points");
                // Drops every debug point and any pending talent picks. FixOverspend returns true
                // when the tree spent more than is now available and had to be refunded.
                pr.bonusPoints = 0;
                _talentPending.Clear();
                if (Leveling.FixOverspend(pr)) Toast("Skill tree refunded", Color.white);
                _statsDirty = true;
                _store.MarkDirty();
                _store.SaveNow();
            }
            y += step + 6f;
            Label(new Rect(area.x, y, area.width, area.yMax - y),
                (can ? $"Current: {Current.name}, level {pr.level}, {Leveling.AvailablePoints(pr)} skill point(s) free ({pr.bonusPoints} from debug).\n" : "No class picked.\n") +
                "Running an active here spends no charge and ignores the cooldown; it still runs every normal check (targets, range, host rules), " +
                "so a refusal shows its usual message. The host's class-owner check is skipped for these test runs only. " +
                "With AbilityDiagnostics or DebugTools on, each stage is written to the log as [ability].", _small);
        }

        /// <summary>
        /// Sets the current class's level directly, clamped to 1 to MaxLevel, with xp back to 0.
        /// Pending talents are cleared, and an overspent tree is refunded. If the attribute points
        /// go negative at the new level, every attribute is cleared. Stats are then rebuilt and
        /// perk milestones checked before saving.
        /// </summary>
        private void DebugSetLevel(int level)
        {
            ClassProgress pr = CurrentProgress;
            if (pr == null) return;
            DebugLog($"set level {level}");
            pr.level = Mathf.Clamp(level, 1, Leveling.MaxLevel);
            pr.xp = 0;
            _talentPending.Clear();
            if (Leveling.FixOverspend(pr)) Toast("Skill tree refunded (fewer points at this level)", Color.white);
            if (Leveling.AvailableAttributePoints(pr, _store.Data) < 0)
            {
                _store.Data.attributes.Clear();
                Toast("Attribute points refunded", Color.white);
            }
            _statsDirty = true;
            CheckPerkMilestones();
            _store.MarkDirty();
            _store.SaveNow();
            Toast($"Debug: level {pr.level}", Accent);
        }

        private void DebugRunActive(ClassDef src, bool asCopy)
        {
            // When the tools are unavailable it returns silently. The "Pick a class first" toast
            // shows only when no class is picked.
            if (!DebugAvailable || Current == null) { if (Current == null) Toast("Pick a class first", Color.gray); return; }
            PlayerAvatar me = Game.LocalPlayer();
            if (me == null || !Game.IsAlive(me) || !Game.InLevel()) { Toast("Only in a level, alive", Color.gray); return; }
            // A run counts as "own" only when the shown class is the current one and is not run as
            // a copy. !isOwn is passed on to ExecuteActive.
            bool isOwn = src == Current && !asCopy;
            float scale = 1f;
            if (asCopy)
            {
                // Mimic's copy strength - same formula IsActiveUnlocked uses (lower = stronger).
                float copy = CurrentId == "mimic" ? ClassStat("mimic.copy_power") : 0f;
                if (copy <= 0f)
                {
                    var perClass = StatSheet.Explain("mimic.copy_power", Plugin.Db.Get("mimic"), null, null, null);
                    foreach (var e in perClass) copy += e.Item2;
                }
                // Clamped to 10 to 100 percent. A copy power of 60 gives scale 0.6, 5 gives 0.1
                // and 150 gives 1.0.
                scale = Mathf.Clamp(copy, 10f, 100f) / 100f;
            }
            DebugLog($"run active {src.active.name} ({(asCopy ? $"copy at {scale:P0}" : "full")})");
            AbilityDiag($"debug run: {src.id} {(asCopy ? "as a copy" : isOwn ? "as own class" : "as another class")}, scale {scale:0.00}");
            _refundAfterUse = false;   // we don't own this class - never refund on a prompt cancel
            // These flags hold only while ExecuteActive runs. The finally block resets them even
            // when the ability throws, so DebugAnyClass never stays on past this call.
            _inActive = true;
            ClassHost.DebugAnyClass = true;
            bool ok = false;
            try { ok = ExecuteActive(me, src.active, scale, !isOwn); }
            catch (Exception e) { Plugin.Log.LogError($"[debug] {src.active.name} threw: {e}"); Toast($"{src.active.name} threw - see the log", Bad); }
            finally
            {
                _inActive = false;
                ClassHost.DebugAnyClass = false;
                _refundAfterUse = false;
                _rallyRefund = 0f;
            }
            AbilityDiag(ok ? $"debug run: {src.active.name} ran" : $"debug run: {src.active.name} refused (see the message)");
            // Shows a toast in the class's own color only when the ability actually ran. A refusal
            // leaves the ability's own message.
            if (ok) Toast($"Debug: {src.active.name}" + (asCopy ? " (copy)" : ""), ParseColor(src.color));
        }

        private void DrawDebugDeaths(Rect area)
        {
            float bw = (area.width - 42f) / 4f;
            float bh = 52f;
            PlayerAvatar lp = Game.LocalPlayer();
            // Every lethal-hit button needs a living local player with a PlayerHealth, inside a
            // level.
            bool ok = lp != null && lp.playerHealth != null && Game.InLevel() && Game.IsAlive(lp);
            // kinds and names are parallel arrays: button i shows names[i] and sends kinds[i].
            string[] kinds = { "fall", "pit", "monster", "explosion" };
            string[] names = { "Lethal fall", "Pit / kill zone", "Monster hit (lethal)", "Explosion (lethal)" };
            for (int i = 0; i < 4; i++)
                if (Btn(new Rect(area.x + i * (bw + 14f), area.y, bw, bh), names[i], ok)) DebugDeath(kinds[i]);
            // Clears the death saves used this level. The button is enabled only once at least one
            // has been used.
            if (Btn(new Rect(area.x, area.y + bh + 14f, bw, bh), "Reset death saves", _store.Data.deathSavesUsed > 0))
            {
                DebugLog("reset death saves");
                _store.Data.deathSavesUsed = 0;
                _store.MarkDirty();
                _store.SaveNow();
            }
            float y = area.y + 2f * (bh + 14f) + 4f;
            Label(new Rect(area.x, y, area.width, area.yMax - y),
                $"Death saves: {DeathSavesLeft} left this level (of {Mathf.FloorToInt(_stats[Stat.DeathSaves])}).\n" +
                "Each button sends a hit that would kill you down the same path the real thing uses:\n" +
                " - Lethal fall: the fall guard's decision (a save leaves 1 HP; without one you die). You aren't moved - " +
                "in a real fall the game's truck return places you.\n" +
                " - Pit / kill zone: a kill-collider hit (no dodge or damage reduction; only a death save stops it).\n" +
                " - Monster hit / Explosion: a normal lethal hit (dodge, damage reduction and caps apply, then a death save). " +
                "Both reach the mod the same way; a real explosion also has the Demolitionist's blast rules applied before it.\n" +
                "Watch the log for \"Death save used (...)\" lines.", _small);
        }

        private void DebugDeath(string kind)
        {
            PlayerAvatar pa = Game.LocalPlayer();
            PlayerHealth hp = pa == null ? null : pa.playerHealth;
            // Rechecks every requirement here, since the buttons only check them when drawn, and
            // returns silently if one fails.
            if (!DebugAvailable || pa == null || hp == null || !Game.IsAlive(pa) || !Game.InLevel()) return;
            DebugLog("simulate death: " + kind);
            // Stops before any damage when the game would ignore the hit, so the test doesn't
            // report a false save.
            if (GameIgnoresHurt(pa, hp))
            {
                Toast("The game is ignoring hits right now (invulnerable)", Color.gray);
                return;
            }
            int hp0 = Game.Health(hp);
            try
            {
                switch (kind)
                {
                    case "fall": ResolveFall(hp); break;
                    case "pit":
                        // KillHit is set only around this one Hurt call and cleared in finally,
                        // even if Hurt throws. The damage is current health plus 100.
                        KillHit = true;
                        try { hp.Hurt(hp0 + 100, false, -1, false); } finally { KillHit = false; }
                        break;
                    // Monster and explosion hits deal three times the current health and never
                    // less than 200. With 50 HP that is 200, and with 100 HP it is 300.
                    default: hp.Hurt(Mathf.Max(hp0 * 3, 200), false, -1, false); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[debug] simulated {kind} threw: {e}"); }
        }

        // Debug stat browser: every base Stat plus every custom stat id of the active class
        // (CustomWithPrefix over "ClassId."). Single arrows step one entry, double arrows jump 10.
        // The break-down lists sources top to bottom and ends at "= total".
        private void DrawDebugStats(Rect area)
        {
            // Lists every base Stat in enum order, followed by the current class's custom stat ids
            // in sorted order. _dbgCustom is filled with those ids, and the list starts with only
            // the base stats when no class is picked.
            var names = new List<string>();
            foreach (Stat s in Enum.GetValues(typeof(Stat))) names.Add(s.ToString());
            if (Current != null)
            {
                _stats.CustomWithPrefix(Current.id + ".", _dbgCustom);
                var ids = new List<string>(_dbgCustom.Keys);
                ids.Sort();
                names.AddRange(ids);
            }
            // Wraps the index in the same way as the class browser, so a jump of 10 also wraps.
            // With 30 entries, 25 + 10 becomes 5.
            _dbgStat = ((_dbgStat % names.Count) + names.Count) % names.Count;
            string name = names[_dbgStat];
            float w = (area.width - 42f) / 4f;
            float bh = 40f;
            if (Btn(new Rect(area.x, area.y, w * 0.5f, bh), "<<")) _dbgStat -= 10;
            if (Btn(new Rect(area.x + w * 0.5f + 6f, area.y, w * 0.5f, bh), "<")) _dbgStat--;
            Label(new Rect(area.x + w + 20f, area.y + 8f, area.width - 2f * w - 40f, bh),
                $"<b>{name}</b>  ({_dbgStat + 1}/{names.Count})", _body);
            if (Btn(new Rect(area.xMax - w, area.y, w * 0.5f - 3f, bh), ">")) _dbgStat++;
            if (Btn(new Rect(area.xMax - w * 0.5f + 3f, area.y, w * 0.5f - 3f, bh), ">>")) _dbgStat += 10;

            // Break-down: every source in the class (StatSheet.Explain), then class extras
            // (Gambler blessings/curse, bonuses to a shared stat), temporary, dynamic, then the
            // applied total.
            var lines = new List<string>();
            var parts = StatSheet.Explain(name, Current, CurrentProgress, _store.Data, Plugin.Rpg);
            // One line per source, showing the signed value before its name.
            foreach (var l in parts) lines.Add(Signed(l.Item2) + "   " + l.Item1);
            // A non-negative index means the name is a base Stat, and the rest are class custom
            // stats.
            int sIdx = StatInfo.Parse(name);
            if (sIdx >= 0)
            {
                Stat s = (Stat)sIdx;
                float attrT = _stats.Perm(s);
                float tempT = _stats.Temp(s);
                float dynT = _stats.Dyn(s);
                float example = 0f;
                foreach (var p in parts) example += p.Item2;
                // Any gap above 0.001 between the permanent total and the sum of the listed
                // sources is shown as one "class extras" line.
                if (Mathf.Abs(attrT - example) > 0.001f) lines.Add(Signed(attrT - example) + "   Class extras (Gambler's blessings/curse this level, class bonus to a shared stat)");
                if (Mathf.Abs(tempT) > 0.001f) lines.Add(Signed(tempT) + "   Active ability buff (scaled by ability power)");
                if (Mathf.Abs(dynT) > 0.001f) lines.Add(Signed(dynT) + "   Class signature right now (Momentum, Frenzy, Shadowstep, Inspire...)");
                // For a base stat the placeholder shows only when no source, extra, temporary or
                // dynamic part was added. The total line follows it either way.
                if (lines.Count == 0) lines.Add("(nothing gives this stat)");
                lines.Add("<b>= " + Signed(_stats[s]) + "</b>   " + StatInfo.Describe(s, _stats[s]));
                lines.AddRange(DebugCapNotes(s));
            }
            else
            {
                if (lines.Count == 0) lines.Add("(nothing gives this stat)");
                lines.Add("<b>= " + Signed(_stats.Custom(name)) + "</b>   (class stat; each ability clamps its own range where it's used)");
            }
            // Shows at most 22 lines, so a long breakdown can cut off the cap notes at the end.
            Label(new Rect(area.x, area.y + bh + 14f, area.width, area.yMax - area.y - bh - 14f),
                string.Join("\n", lines.GetRange(0, Mathf.Min(lines.Count, 22))), _small);
        }

        // Applied-vs-attribute notes for the stats whose values are NOT the raw sum: the
        // damage-taken formula and its total cap, the speed caps, the death-save use count, the
        // dodge cap and the discount cap - so the break-down explains what the player actually feels.
        private List<string> DebugCapNotes(Stat s)
        {
            var n = new List<string>();
            switch (s)
            {
                case Stat.DamageTaken:
                    PlayerAvatar pa = Game.LocalPlayer();
                    // Each part is clamped between minus its configured maximum reduction and
                    // +200. With a permanent -60 and a cap of 50, dr is -50, a factor of 0.5.
                    float dr = Mathf.Clamp(_stats.Perm(s), -Plugin.Cfg.MaxDamageReduction.Value, 200f);
                    float dra = Mathf.Clamp(_stats.Temp(s), -Plugin.Cfg.MaxActiveDamageReduction.Value, 200f);
                    float aura = pa != null && pa.playerHealth != null ? SignatureDamageMult(pa, pa.playerHealth) : 1f;
                    float buff = NewClassDamageMult();
                    // The parts multiply together. dr -50 and dra -20, with aura and buff at 1,
                    // give 0.5 × 0.8 = 0.4.
                    float taken = (1f + dr / 100f) * (1f + dra / 100f) * aura * buff;
                    // MaxTotalDamageReduction is clamped to 0 to 99, so at least 1% is always
                    // taken. A setting of 70 gives a floor of 0.3: a taken value of 0.4 applies as
                    // 0.4, while 0.2 is raised to 0.3.
                    float floor = 1f - Mathf.Clamp(Plugin.Cfg.MaxTotalDamageReduction.Value, 0f, 99f) / 100f;
                    n.Add("Permanent part after its cap: " + Signed(dr) + "%   active part after its cap: " + Signed(dra) + "%");
                    n.Add($"x{aura:0.###} Scar Tissue / Shield Wall / Stabilize auras   x{buff:0.###} ally buffs and class guards");
                    n.Add($"Damage taken: {taken * 100f:0.#}% before the total cap, <b>{Mathf.Max(taken, floor) * 100f:0.#}%</b> applied (cap: at least {floor * 100f:0.#}%)" +
                        (Time.time < _invulnUntil ? "   - invulnerable right now" : ""));
                    break;
                case Stat.MoveSpeed:
                case Stat.SprintSpeed:
                    // The speed cap only limits the top. A negative value passes through
                    // unchanged.
                    n.Add($"Applied: {Signed(Mathf.Min(_stats[s], Plugin.Cfg.MaxSpeedBonus.Value))}% (cap {Plugin.Cfg.MaxSpeedBonus.Value:0}%, low-HP speed counts toward it)");
                    break;
                case Stat.DodgeChance:
                    n.Add($"Applied: {Mathf.Min(_stats[s], Plugin.Cfg.MaxDodgeChance.Value):0.#}% (cap {Plugin.Cfg.MaxDodgeChance.Value:0}%)");
                    break;
                case Stat.DeathSaves: n.Add($"{DeathSavesLeft} left this level"); break;
                case Stat.ShopDiscount: n.Add($"Applied: at most {Shop.MaxLegitDiscount():0}% from this stat; 80% total with the Quartermaster's discount"); break;
            }
            return n;
        }

        /// <summary>
        /// Zero and positive values get a "+". Values with a fractional part above 0.001 get up to
        /// two decimals, and the rest are shown as integers: 2.5 gives "+2.5", -3 gives "-3" and
        /// 1.0004 gives "+1".
        /// </summary>
        private static string Signed(float v) => (v >= 0 ? "+" : "") +
            v.ToString(Mathf.Abs(v % 1f) > 0.001f ? "0.##" : "0", System.Globalization.CultureInfo.InvariantCulture);
    }
}
