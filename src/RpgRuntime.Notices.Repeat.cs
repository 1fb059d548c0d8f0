/*
 * Manages the in-game menu and its heads-up extras: it shuts and blocks the menu during level
 * transitions, supplies and ticks the action notices, and draws slot icons, the market report, the
 * opener hint and the lobby banner. OnTransitionStart sets static transition flags and
 * force-closes the menu. NoteSceneLoaded and TickTransition later lift the block, and CanOpenMenu
 * calls TickTransition so a stale block clears on the next open attempt. TickNotices registers
 * ProvideNotices with Notices once, refreshes at most every half second unless the list is marked
 * dirty, and keeps the banner's id list that DrawNotices and DropBannerIfResolved then prune.
 * Market text is cached against Market.Cur.Seq, and OnMarketChanged resets that cache.
 */
using BepInEx;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Counts as blocking only while the menu is open and no transition is under way, so the game
    /// is not held up while a menu waits to be shut for a level change.
    /// </summary>
    public static bool MenuBlocksGame => MenuOpen && !_transitioning;

    // --- a level transition is under way ---
    // The level changes underneath whatever menu is open, so the menu stays shut for the change's whole life,
    // and an attempt to open it says why.
    internal static void OnTransitionStart(string what)
    {
        // Let the late-join host know a transition started.
        try
        {
            // The empty catch means a failure here cannot stop the transition flags below from
            // being set.
            RepoRPG.LateJoinHost.OnTransition();
        }
        catch
        {
        }

        // These static flags are set before the Instance check, so the block holds even when no
        // runtime instance exists. Unscaled time keeps the 45 s fallback in TickTransition from
        // stretching when the time scale changes.
        _transitioning = true;
        _transitionAt = Time.unscaledTime;
        // Cleared so that only a scene load after this start counts toward ending the transition.
        _sceneLoadedSinceTransition = false;
        var r = Instance;
        if (r == null)
        {
            return;
        }

        r._card = null;
        try
        {
            // A failure while closing is reported through Guard.Fail instead of escaping to the
            // code that announced the transition.
            r.CloseForTransition(what);
        }
        catch (Exception e)
        {
            Guard.Fail("menu transition close", e);
        }
    }

    // Shut everything down: close the menu, and drop the search box, number edits and the compare pick.
    private void CloseForTransition(string what)
    {
        // Reset at every transition start, so the first blocked open attempt during this
        // transition shows its toast again.
        _blockedNoticeShown = false;
        // With the menu already shut and nothing in _esDisabled, there is nothing to close, though
        // the notice flag above has still been reset.
        if (!_menuOpen && _esDisabled.Count == 0)
        {
            return;
        }

        // Records that pending changes existed when the menu was shut, so TickTransition can tell
        // the player once the level has settled rather than during the load.
        if (AnyPending)
        {
            _discardedNotice = true;
        }

        ForceCloseMenu("a level transition started (" + what + ")");
        // Search mode, any numeric edit and the compare pick are cleared after the forced close,
        // so the next open starts without them.
        _searching = false;
        CancelNumEdit();
        _comparePick = null;
        Plugin.Log.LogInfo("[menu] closed for a transition (" + what + ").");
    }

    // A scene load during a transition lets TickTransition finish it.
    private static void NoteSceneLoaded()
    {
        _sceneLoadedSinceTransition = true;
    }

    // Lift the block once a scene has loaded and any level is ready, or after 45 s, so a transition that went
    // nowhere can't lock the menu for good.
    private void TickTransition()
    {
        if (!_transitioning)
        {
            return;
        }

        // Waits while no scene has loaded yet, or while a level is loaded but not ready, and gives
        // up after 45 s either way. For example, with a start at t=100, a scene load at 103 and
        // the level ready at 110, the block lifts on the first tick at or after 110. If no scene
        // ever loads, it lifts at 145.
        if ((!_sceneLoadedSinceTransition || (Game.InLevel() && !Game.LevelReady()))
            && Time.unscaledTime - _transitionAt < 45f)
        {
            return;
        }

        _transitioning = false;
        // The discard toast is held until the block lifts, so it appears after the load and not
        // under it.
        if (_discardedNotice)
        {
            _discardedNotice = false;
            Toast("Unconfirmed changes were discarded when the level changed", new Color(1f, 0.75f, 0.45f), 5f);
        }
    }

    // Said once per transition, so repeated presses don't stack toasts.
    private void MenuBlocked(string why)
    {
        // Only CloseForTransition clears this flag, so at most one toast shows per transition
        // however often the player presses.
        if (_blockedNoticeShown)
        {
            return;
        }

        _blockedNoticeShown = true;
        Plugin.Log.LogInfo("[menu] can't open: " + why + ".");
        Toast("Menu unavailable while " + why, Color.gray, 2.5f);
    }

    // If the level ended while the menu was open, close it.
    private void WatchLevelEnd()
    {
        // Acts only while the menu is open inside a level.
        if (!_menuOpen || !Game.InLevel())
        {
            return;
        }

        try
        {
            var gd = GameDirector.instance;
            // Closes once the director has left its Main state. During a load this check is
            // skipped. The empty catch leaves the menu as it is if the director can't be read.
            if (gd != null && !Game.IsLoading() && gd.currentState != GameDirector.gameState.Main)
            {
                ForceCloseMenu("the level is ending");
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The notice provider registered with Notices. Each refresh rebuilds the whole list, and each
    /// notice's Id is how TickNotices, dismissals and the banner match it across refreshes. Ids
    /// carry the vote, level or milestone number, so a new round is a new notice.
    /// </summary>
    private void ProvideNotices(List<ActionNotice> into)
    {
        // Before the run is ready and under way, no notices are offered.
        if (!RunReady || !RunUnderWay)
        {
            return;
        }

        ProvideResearchNotices(into);

        var rs = RunShape.Cur;
        var inLevel = Game.InLevel();
        // total for team-wide vote tallies below
        var players = Mathf.Max(1, Game.Players().Count);
        var store = _store.Data;

        // A season vote and a boon vote share the boon anchor; only one of them is asked at a time.
        if (Season.On && rs.VoteFor != 0 && Season.IsSeasonVote(rs.VoteFor) && rs.VoteOptions.Length > 0
            && RunShape.MyVote < 0 && !inLevel)
        {
            into.Add(new ActionNotice { Id = "vote.season", Title = "Vote: end the run or go Endless", Tab = "Votes",
                Anchor = "boon", Kind = NoticeKind.Vote, Responded = rs.Votes, Total = Mathf.Max(1, rs.Voters) });
        }
        else if (rs.VoteFor != 0 && rs.VoteOptions.Length > 0 && RunShape.MyVote < 0 && !inLevel)
        {
            // The id includes VoteFor, so each new boon vote is a distinct notice and a dismissal
            // of an earlier one does not hide it.
            into.Add(new ActionNotice
            {
                Id = "vote.boon." + rs.VoteFor,
                Title = "Vote on a run boon",
                Tab = "Votes",
                Anchor = "boon",
                Kind = NoticeKind.Vote,
                Responded = rs.Votes,
                Total = Mathf.Max(1, rs.Voters),
            });
        }

        // Heat vote: raise it for better rewards, or skip.
        if (Heat.On && rs.HeatFor != 0 && rs.HeatOffer.Length > 1 && RunShape.MyHeatVote < 0 && !inLevel)
        {
            into.Add(new ActionNotice
            {
                Id = "vote.heat." + rs.HeatFor,
                Title = "Vote on Heat",
                Detail = $"Heat {rs.Heat}: raise it for better rewards, or Skip",
                Tab = "Votes", Anchor = "heat", Kind = NoticeKind.Vote, Responded = rs.HeatVotes, Total = players,
            });
        }

        // Route choice is teamwide policy, so it lives on the Votes page with the other shared votes.
        if (Routes.On && rs.RouteFor >= 0 && rs.RouteChosen < 0 && rs.RouteOptions.Length > 1
            && RunShape.MyRouteVote < 0 && !inLevel)
        {
            into.Add(new ActionNotice
            {
                Id = "vote.route." + rs.RouteFor, Title = "Choose the next level's route", Tab = "Votes", Anchor = "route",
                Kind = NoticeKind.Vote, Responded = rs.RouteVotes, Total = players,
            });
        }

        // EndsAt converts the remaining game-time deadline into unscaled time. With _tcVoteEnd 50,
        // Time.time 42 and unscaled now 100, EndsAt is 108. A passed deadline clamps to now, and a
        // board vote gets -1, meaning no countdown.
        if (TeamVoting && !_tcVoted && _tcDef != null)
        {
            into.Add(new ActionNotice
            {
                Id = $"vote.team.{_tcLevel}.{_tcDef.id}",
                Title = "Vote on the team contract", Detail = _tcDef.name, Tab = "Votes", Anchor = "team",
                Kind = NoticeKind.Vote, Responded = _tcVotes, Total = players,
                EndsAt = _tcBoardVote ? -1f : Time.unscaledTime + Mathf.Max(0f, _tcVoteEnd - Time.time),
            });
        }

        if (Current == null)
        {
            // The class notice is offered in and out of levels, unlike the votes above.
            into.Add(new ActionNotice { Id = "class", Title = "Choose your class", Tab = "Class", Anchor = "class", Kind = NoticeKind.Choice });
        }

        // One notice for every owed milestone, with the count in its title.
        var owed = RunShape.MyOwed();
        if (owed.Count > 0 && !inLevel)
        {
            into.Add(new ActionNotice
            {
                Id = "milestone." + owed[0],
                Title = owed.Count > 1 ? $"Choose your milestone rewards ({owed.Count})" : "Choose your milestone reward",
                Tab = "Votes", Anchor = "milestone", Kind = NoticeKind.Choice,
            });
        }

        // Contract rewards waiting in the queue.
        if (store.rewardQueue.Count > 0)
        {
            into.Add(new ActionNotice
            {
                Id = "reward",
                Title = store.rewardQueue.Count > 1 ? $"Choose contract rewards ({store.rewardQueue.Count})" : "Choose a contract reward",
                Tab = "Contracts",
                Anchor = "reward", Kind = NoticeKind.Choice,
            });
        }

        // Perk picks are only offered once a class is chosen.
        if (store.perkPicksPending > 0 && Current != null)
        {
            into.Add(new ActionNotice
            {
                Id = "perk",
                Title = store.perkPicksPending > 1 ? $"Pick your perks ({store.perkPicksPending})" : "Pick a perk",
                Tab = "Perks", Anchor = "perk", Kind = NoticeKind.Choice,
            });
        }

        if (Current != null && CurrentProgress != null)
        {
            // Skill and attribute points are Minor notices with a short label, so both can sit
            // beside each other in compact form.
            var skill = Leveling.AvailablePoints(CurrentProgress);
            var attr = Leveling.AvailableAttributePoints(CurrentProgress, _store.Data);
            if (skill > 0)
            {
                into.Add(new ActionNotice
                {
                    Id = "points.skill", Title = $"{skill} skill point{(skill == 1 ? "" : "s")} to spend",
                    Short = $"{skill} SKILL", Tab = "Class", Anchor = "skill", Kind = NoticeKind.Minor,
                });
            }

            if (attr > 0)
            {
                into.Add(new ActionNotice
                {
                    Id = "points.attr", Title = $"{attr} attribute point{(attr == 1 ? "" : "s")} to spend",
                    Short = $"{attr} ATTR", Tab = "Attributes", Anchor = "attr", Kind = NoticeKind.Minor,
                });
            }

            if (MilestoneSwitchOpen(out var swM))
            {
                into.Add(new ActionNotice
                {
                    Id = "switch." + swM, Title = "Milestone class switch available", Short = "SWITCH",
                    Tab = "Class", Anchor = "switch", Kind = NoticeKind.Minor,
                });
            }
        }
    }

    /// <summary>
    /// True only with the config option on, in a shop level, directly after a milestone level. The
    /// milestone number is LevelIndex divided by RunShape.Every using integer division. With Every
    /// at 5 and LevelIndex 10, the milestone is 2, and the switch is offered while switchMilestone
    /// is below 2.
    /// </summary>
    private bool MilestoneSwitchOpen(out int milestone)
    {
        milestone = 0;
        if (!Plugin.Cfg.SwitchAtMilestones.Value || !Game.InShopLevel()
            || RunInfo.LevelIndex <= 0 || !RunShape.IsMilestoneLevel(RunInfo.LevelIndex - 1))
        {
            return false;
        }

        milestone = RunInfo.LevelIndex / RunShape.Every;
        return _store.Data.switchMilestone < milestone;
    }

    // The notices refresh every half second, or sooner when marked dirty. Closed votes get a toast and important
    // arrivals go onto the banner while a run is under way.
    private void TickNotices()
    {
        // The provider is registered lazily on the first tick, and the flag keeps it from being
        // added twice.
        var now = Time.unscaledTime;
        if (!_nRegistered)
        {
            _nRegistered = true;
            Notices.Register(ProvideNotices);
        }

        // Dismissal handling runs every frame, ahead of the half-second throttle below.
        TickNoticeDismiss();
        // Without the dirty mark, the refresh waits until _nTickAt.
        if (!Notices.Dirty && now < _nTickAt)
        {
            return;
        }

        _nTickAt = now + 0.5f;
        // Refresh is handed the two lists, which the code below reads as this refresh's arrivals
        // and closures.
        Notices.Refresh(now, _nArrived, _nClosed);
        var inRun = RunUnderWay;
        if (inRun)
        {
            // Closure toasts are only shown while a run is under way.
            foreach (var c in _nClosed)
            {
                Toast("Vote closed: " + c.Title, new Color(0.78f, 0.78f, 0.82f), 3f);
            }
        }

        // A new batch replaces a banner already shown; arrivals in the same batch join it.
        var started = false;
        foreach (var n in _nArrived)
        {
            if (!n.Important)
            {
                continue;
            }

            if (inRun)
            {
                if (!started && (_nbFinal || _nbStart >= 0f))
                {
                    _nbIds.Clear();
                }

                started = true;
                if (!_nbIds.Contains(n.Id))
                {
                    _nbIds.Add(n.Id);
                }
            }
        }

        // Resetting the start time and the built marker to -1 makes the banner rebuild and start
        // over with this batch.
        if (started)
        {
            _nbStart = -1f;
            _nbFinal = false;                                                            // a fresh arrival, not the same one again
            _nbBuilt = -1;
        }

        // Every open vote that ends on a deadline gets its last seconds on the banner, unless the reminder is
        // turned off. The reminder first lifts an earlier dismissal of that vote.
        foreach (var n in Notices.Active)
        {
            // A vote qualifies once it has a positive deadline, has not been reminded yet, has at
            // most 10.5 s left, and has been active for at least 3 s. A vote that arrives with 8 s
            // left therefore waits until about 5 s remain.
            if (!n.IsVote || n.EndsAt <= 0f || n.FinalReminded || n.EndsAt - now > 10.5f || now - n.Since < 3f)
            {
                continue;
            }

            // Marked before the config check, so with the reminder off a vote is passed over once
            // and not checked again.
            n.FinalReminded = true;
            if (!Plugin.Cfg.NoticeFinalReminder.Value)
            {
                continue;
            }

            if (_nDismissed.Remove(n.Id))
            {
                _nRecalled.Add(n.Id);
                Plugin.Log.LogInfo("[notices] " + n.Id + ": dismissed, back for its last seconds.");
            }

            // The reminder replaces the whole banner with this single vote.
            _nbIds.Clear();
            _nbIds.Add(n.Id);
            _nbStart = -1f;
            _nbFinal = true;
            _nbBuilt = -1;
        }

        // Dismissals for votes/offers that are gone leave with them (the per-level batches clear on their own).
        if (_nDismissed.Count > 0)
        {
            // Ids without an "@" are dropped once no active notice carries them.
            _nDismissed.RemoveWhere(id => !id.Contains("@") && NoticeById(id) == null);
        }

        // Logs only on refreshes where something arrived or closed.
        if (_nArrived.Count > 0 || _nClosed.Count > 0)
        {
            Plugin.Log.LogInfo($"[notices] {Notices.Active.Count} waiting ({Notices.ImportantCount} important)"
                + (_nArrived.Count > 0 ? "; new: " + string.Join(", ", _nArrived.ConvertAll(x => x.Id)) : "")
                + (_nClosed.Count > 0 ? "; closed: " + string.Join(", ", _nClosed.ConvertAll(x => x.Id)) : ""));
        }
    }

    /// <summary>
    /// Linear search of the active notices. Returns null when the id is no longer active.
    /// </summary>
    private static ActionNotice NoticeById(string id)
    {
        foreach (var n in Notices.Active)
        {
            if (n.Id == id)
            {
                return n;
            }
        }

        return null;
    }

    // 0 = hidden, 1 = spectating while down, 2 = shown.
    private int NoticeContext()
    {
        // Hidden with the HUD off, the menu open, during a transition, outside a run, or in the
        // lobby menu.
        if (!Plugin.Cfg.ShowHud.Value || _menuOpen || _transitioning || !RunUnderWay || Game.InLobbyMenu())
        {
            return 0;
        }

        var me = Game.LocalPlayer();
        if (me == null)
        {
            return 0;
        }

        // Inside a level, the list is hidden while loading or once the director leaves Main. A
        // downed local player sees the spectating view only if a spectate camera exists. Outside a
        // level, any present local player gets the full view.
        if (Game.InLevel())
        {
            if (Game.IsLoading())
            {
                return 0;
            }

            try
            {
                var gd = GameDirector.instance;
                if (gd != null && gd.currentState != GameDirector.gameState.Main)
                {
                    return 0;
                }
            }
            catch
            {
            }

            if (LocalDown())
            {
                return SpectateCamera.instance != null ? 1 : 0;
            }
        }

        return 2;
    }

    /// <summary>
    /// The gamepad label is used whenever a pad is connected, otherwise the keyboard key.
    /// </summary>
    private string NoticeCyclePrompt =>
        Pad.Connected ? PadButtons(Plugin.Cfg.PadNoticeCycleButton.Value) : KeyLabel(Plugin.Cfg.NoticeCycleKey.Value);

    private string NoticeWhere(ActionNotice n)
    {
        return "Open [" + MenuPrompt + "] RepoRPG → " + TabPath(n.Tab);
    }

    /// <summary>
    /// Joins up to two parts. The tally clamps Responded to Total and is skipped when Responded is
    /// negative. Seconds round up and never go below zero, so 2.1 s reads "3s left". With neither
    /// part, the result is an empty string.
    /// </summary>
    private static string Countdown(ActionNotice n)
    {
        var parts = new List<string>(2);
        if (n.Total > 0 && n.Responded >= 0)
        {
            parts.Add($"{Mathf.Min(n.Responded, n.Total)}/{n.Total} voted");
        }

        if (n.EndsAt > 0f)
        {
            parts.Add($"{Mathf.Max(0, Mathf.CeilToInt(n.EndsAt - Time.unscaledTime))}s left");
        }

        return string.Join(" · ", parts);
    }

    private static Color NoticeColor(ActionNotice n)
    {
        // Any kind other than Vote and Choice falls to the minor color, and likewise to the minor
        // mark below.
        return n.Kind switch { NoticeKind.Vote => NoticeVoteCol, NoticeKind.Choice => NoticeChoiceCol, _ => NoticeMinorCol };
    }

    private static string NoticeMark(ActionNotice n)
    {
        return n.Kind switch { NoticeKind.Vote => "!", NoticeKind.Choice => "•", _ => "·" };
    }

    // Draws the notice banner and the waiting list on repaint. Returns how far down the list's rows go
    // (nothing waiting → -1).
    private float DrawNotices(float vw, float vh)
    {
        // Work happens only on Repaint. Other IMGUI events get the last result, so layout passes
        // see the same height as the paint.
        if (Event.current.type != EventType.Repaint)
        {
            return _nlLastTop;
        }

        // The context is stored in _nContext before drawing.
        _nContext = NoticeContext();
        if (_nContext == 0 || Notices.Active.Count == 0)
        {
            _nlLastTop = -1f;
            _nlShown = false;
            // Even when nothing is drawn, resolved ids are still pruned from the banner.
            DropBannerIfResolved();
            return -1f;
        }

        // The banner and the list each have their own try, so a banner failure does not skip the
        // list. A list failure reports -1 as if nothing were waiting.
        try
        {
            DrawNoticeBanner(vw, vh);
        }
        catch (Exception e)
        {
            UiDiag.Error(e);
        }

        try
        {
            _nlLastTop = DrawNoticeList(vw, vh);
        }
        catch (Exception e)
        {
            UiDiag.Error(e);
            _nlLastTop = -1f;
        }

        return _nlLastTop;
    }

    // End-of-batch housekeeping for the banner: anything in it that has now resolved is cut in place,
    // and a batch with nothing left lets go entirely.
    private void DropBannerIfResolved()
    {
        if (_nbIds.Count == 0)
        {
            return;
        }

        // An id drops out once its notice is no longer active. An emptied batch resets _nbStart,
        // so the next arrival starts a fresh banner.
        _nbIds.RemoveAll(id => NoticeById(id) == null);
        if (_nbIds.Count == 0)
        {
            _nbStart = -1f;
        }
    }

    // Item slot art: a weapon, plating, servos, a core, a list and a backpack, each on a dark plate with its accent — cells in the glyph font were unreadable.
    private void DrawSlotIcon(Rect r, string id, Color c)
    {
        // Shapes are laid out on a 10×10 unit grid with one unit equal to a tenth of the rect's
        // width, used for both axes. At 40 px wide, a unit is 4 px, so B(3.2, 1.6, 3.6, 2.2) fills
        // 14.4×8.8 px at (12.8, 6.4) inside the rect.
        Fill(r, new Color(0f, 0f, 0f, 0.35f));
        // The border uses the accent at 55% of its alpha, one twenty-fourth of the width thick but
        // at least 1 px.
        Border(r, new Color(c.r, c.g, c.b, c.a * 0.55f), Mathf.Max(1f, r.width / 24f));
        var u = r.width / 10f;
        void B(float x, float y, float w, float h, Color col) => Fill(new Rect(r.x + x * u, r.y + y * u, w * u, h * u), col);
        var dark = new Color(0f, 0f, 0f, 0.8f);
        // Any id not matched below, including null, draws the backpack.
        switch (id)
        {
            case "weapon":   // blade and grip
                B(3.2f, 1.6f, 3.6f, 2.2f, c);
                B(4.4f, 3.8f, 1.2f, 3f, c);
                B(3f, 6.6f, 4f, 0.9f, c);
                B(4.5f, 7.5f, 1f, 1.3f, c);
                break;
            case "plating":   // shield
                B(2.4f, 1.8f, 5.2f, 3.6f, c);
                B(3f, 5.4f, 4f, 1.3f, c);
                B(3.8f, 6.7f, 2.4f, 1f, c);
                B(4.5f, 7.7f, 1f, .6f, c);
                B(4.6f, 2.6f, .8f, 4f, dark);
                break;
            case "servos":   // angled joints in a ring
                B(2.9f, 2.9f, 4.2f, 4.2f, c);
                B(4.3f, 1.5f, 1.4f, 1.6f, c);
                B(4.3f, 6.9f, 1.4f, 1.6f, c);
                B(1.5f, 4.3f, 1.6f, 1.4f, c);
                B(6.9f, 4.3f, 1.6f, 1.4f, c);
                B(4.2f, 4.2f, 1.6f, 1.6f, dark);
                break;
            case "core":     // spark with rays
                B(4.3f, 1.6f, 1.4f, 1.2f, c);
                B(3.3f, 2.8f, 3.4f, 1.4f, c);
                B(2.1f, 4.2f, 5.8f, 1.6f, c);
                B(3.3f, 5.8f, 3.4f, 1.4f, c);
                B(4.3f, 7.2f, 1.4f, 1.2f, c);
                break;
            case "list":     // ticked rows (prior runs)
                // Four rows, 1.6 units apart, each a square tick followed by a bar.
                for (var i = 0; i < 4; i++)
                {
                    B(2.2f, 2.2f + i * 1.6f, 1f, 1f, c);
                    B(3.8f, 2.3f + i * 1.6f, 4f, 0.8f, c);
                }

                break;
            default:         // backpack
                B(1.8f, 3f, 6.4f, 5f, c);
                B(1.8f, 2f, 6.4f, 1f, c);
                B(1.8f, 4.8f, 6.4f, 0.6f, dark);
                B(4.4f, 3f, 1.2f, 5f, dark);
                break;
        }
    }

    public void OnMarketChanged()
    {
        // A -1 sequence can't match Market.Cur.Seq in the check in DrawShopMarket, so the market
        // text is rebuilt on its next draw. _runDetailsFor is also emptied.
        _marketTextSeq = -1;
        _runDetailsFor = "";
    }

    private void DrawShopMarket(Rect area)
    {
        // Rebuilt when the market sequence moves or the cached text is empty.
        if (_marketTextSeq != Market.Cur.Seq || _marketText == "")
        {
            _marketTextSeq = Market.Cur.Seq;
            _marketText = BuildMarketText();
        }

        Box(area, false, false, true);
        var inner = Inset(area, PadIn);
        var w = ScrollW(inner);
        var h = TextH(_marketText, _body, w);
        // The content is at least the view's height minus 2, so short text still fills the scroll
        // area.
        _marketScroll = BeginScroll(ScrollMarket, inner, _marketScroll,
            new Rect(0, 0, w, Mathf.Max(h + 4f, inner.height - 2f)));
        Label(new Rect(0, 0, w, h + 2f), _marketText, _body);
        // Only the top of the text, up to 40 px, is registered as the focus area.
        RegisterFocus(new Rect(0, 0, w, Mathf.Min(h, 40f)));
        EndScroll();
    }

    private static string BuildMarketText()
    {
        var S = Market.Cur;
        var sb = new StringBuilder();
        sb.Append("<b>THE MARKET</b>  <color=#9a9ca0>Valuables are worth more or less by category. What the team extracts gets cheaper, what nobody brings gets dearer, and prices drift back toward normal. Prices change between levels only, so a level's haul goal never moves.</color>\n\n");
        sb.Append("<b>Since last level:</b> " + Market.Movers(4) + "\n");
        var ev = Market.EventText(true);
        if (ev != "")
        {
            sb.Append("<color=#ffd75a><b>Event:</b> " + ev + "</color>\n");
        }

        var rq = Market.RequestText();
        if (rq != "")
        {
            sb.Append("<color=#99e6ff><b>Request:</b> " + rq + "</color>\n");
        }

        sb.Append('\n');
        // Eight categories, 0 to 7, each indexing Prev, Mult and Names.
        for (var c = 0; c < 8; c++)
        {
            var mult = Market.CatMult(c);
            var prev = S.Prev[c];
            // pct compares CatMult against normal, and delta compares the stored multiplier with
            // its previous value, floored at 0.01 to avoid dividing by zero. Prev 1.00 and Mult
            // 1.10 give "rising +10%". A CatMult of 1.25 reads "+25%".
            var pct = Mathf.RoundToInt((mult - 1f) * 100f);
            var delta = Mathf.RoundToInt((S.Mult[c] / Mathf.Max(0.01f, prev) - 1f) * 100f);
            var dir = delta > 0 ? $"<color=#73ff66>rising +{delta}%</color>" : delta < 0 ? $"<color=#ff8a7a>falling {delta}%</color>" : "<color=#9a9ca0>steady</color>";
            var rel = pct == 0 ? "normal" : $"{(pct > 0 ? "+" : "")}{pct}%";
            sb.Append($"<b>{Market.Names[c]}</b>  x{mult:0.00} ({rel})  {dir}\n");
        }

        var shopUp = new StringBuilder();
        var shopDown = new StringBuilder();
        // Runs to the shorter of the two arrays, so a length mismatch can't index past either one.
        for (var i = 0; i < S.DemandKeys.Length && i < S.DemandMult.Length; i++)
        {
            var dm = S.DemandMult[i];
            // Near-zero multipliers and those within 2.5% of normal are skipped. For example, 1.02
            // is skipped, 1.03 shows "+3%", and 0.80 shows "-20%", with the minus coming from the
            // rounded value.
            if (dm <= 0.01f || Mathf.Abs(dm - 1f) < 0.025f)
            {
                continue;
            }

            var key = DemandName(S.DemandKeys[i]);
            (dm > 1f ? shopUp : shopDown).Append(shopUp.Length > 0 && dm > 1f || shopDown.Length > 0 && dm < 1f
                ? ", " : "").Append($"{key} {(dm > 1f ? "+" : "")}{Mathf.RoundToInt((dm - 1f) * 100f)}%");
        }

        if (shopUp.Length > 0 || shopDown.Length > 0)
        {
            sb.Append("\n<b>SHOP DEMAND</b>  <color=#9a9ca0>What the team buys a lot costs more; what nobody buys goes on sale.</color>\n");
            if (shopUp.Length > 0)
            {
                sb.Append("<color=#ff8a7a>Dearer:</color> " + shopUp + "\n");
            }

            if (shopDown.Length > 0)
            {
                sb.Append("<color=#73ff66>On sale:</color> " + shopDown + "\n");
            }
        }

        return sb.ToString();
    }

    private static string DemandName(string key)
    {
        // A key like "gear2" whose suffix parses as an integer names Gear.Rarity(2) plus " gear".
        // Keys matching nothing below come back unchanged.
        if (key.StartsWith("gear", StringComparison.Ordinal) && int.TryParse(key.Substring(4), out var r))
        {
            return Gear.Rarity(r).name + " gear";
        }

        if (key == "unique")
        {
            return "Uniques";
        }

        if (key == "module")
        {
            return "Modules";
        }

        if (key == "crate")
        {
            return "Mystery Crates";
        }

        if (key == "premium")
        {
            return "Premium Crates";
        }

        if (key.StartsWith("cons:", StringComparison.Ordinal))
        {
            // Consumable keys match by id, and the first matching entry's name wins.
            foreach (var cd in ShopX.Consumables)
            {
                if ("cons:" + cd.id == key)
                {
                    return cd.name;
                }
            }
        }

        return key;
    }

    private static string MarketDetailsLine()
    {
        // With the market off, or while the sequence is still 0, there is no line.
        if (!Market.On || Market.Cur.Seq == 0)
        {
            return "";
        }

        var ev = Market.EventText(false);
        var rq = Market.RequestText();
        return "Market: " + Market.Movers(3)
               + (ev != "" ? "\n<color=#ffd75a>" + ev + "</color>" : "")
               + (rq != "" ? "\n" + rq : "");
    }

    // One market report per level index, the first time the team is back at the shop, so a repeated arrival
    // doesn't announce the same report again.
    private void TickMarketReport()
    {
        // Reports once per level index: a later visit at the same index finds _marketReportLevel
        // already equal and returns.
        if (!Market.On || !Game.InShopLevel() || Game.IsLoading()
            || _marketReportLevel == RunInfo.LevelIndex || Market.Cur.Seq == 0)
        {
            return;
        }

        _marketReportLevel = RunInfo.LevelIndex;
        var evText = Market.EventText(true);
        // The request category is range-checked against the eight names before indexing.
        var reqText = Market.Cur.ReqCat >= 0 && Market.Cur.ReqCat < 8
            ? "In demand: " + Market.Names[Market.Cur.ReqCat] : "";
        Notify(PopupKind.Other, "MARKET REPORT: " + Market.Movers(3)
            + (evText != "" ? "\n" + evText : "")
            + (reqText != "" ? "\n" + reqText : "")
            + "\n<color=#9a9ca0>Shop tab > Market for every price</color>",
            new Color(0.95f, 0.85f, 0.45f), "market");
    }

    private bool MenuHintVisible()
    {
        // Hidden while the hint is turned off or the menu or a dialog is open. It then needs
        // either the class picker or, with the option on, a ready level with the local player
        // alive.
        if (!Plugin.Cfg.ShowMenuHint.Value || _menuOpen || _dialogOpen)
        {
            return false;
        }

        var inPicker = Game.ClassPickOpen();
        var inWorld = Plugin.Cfg.MenuHintInLevels.Value && Game.LevelReady() && Game.IsAlive(Game.LocalPlayer());
        if (!inPicker && !inWorld)
        {
            return false;
        }

        if (ChatOpen.Value())
        {
            return false;
        }

        // "Nothing is covering that corner". Settled-state property — its check runs once per quarter second, not every frame.
        if (Time.unscaledTime >= _nextHintPageCheck)
        {
            _nextHintPageCheck = Time.unscaledTime + 0.25f;
            // In the lobby's class picker, the hint also shows while only a lobby page is up.
            // Everywhere else, any vanilla page being up hides it.
            _hintPageOk = inPicker ? (Game.InLobbyMenu() ? Game.LobbyPageOnly() || !VanillaPageUp() : !VanillaPageUp()) : !VanillaPageUp();
        }

        return _hintPageOk;
    }

    // The game's own menu page (settings / statistics), as distinct from our lobby pages — asked through the reflection
    // queries, since the field doesn't exist on every game version. Safe to call; any failure reads as "nothing".
    private static bool VanillaPageUp()
    {
        try
        {
            var m = MenuManager.instance;
            // Reads currentMenuPage by name with a null default, and treats any non-null value as
            // a page being up.
            return m != null && Game.Get<object>(m, "currentMenuPage", null) != null;
        }
        catch
        {
            return false;
        }
    }

    // The floating opener — always the game's chrome (label font + game UI color), keeping the menu's floor and glyphs.
    // Unread signals show as a small badge or dot.
    private void DrawMenuHint(float vw, float vh)
    {
        if (Event.current.type != EventType.Repaint || !MenuHintVisible())
        {
            return;
        }

        // Every half second, the dot is set by any inventory item whose uid is not in _seenGear
        // after SeedSeen, or by any active notice. The badge count comes from the important
        // notices.
        if (Time.unscaledTime >= _nextHintDotCheck)
        {
            _nextHintDotCheck = Time.unscaledTime + 0.5f;
            var dot = false;
            if (RunReady)
            {
                SeedSeen();
                foreach (var g in _store.Data.inventory)
                {
                    if (!_seenGear.Contains(g.uid))
                    {
                        dot = true;
                        break;
                    }
                }
            }

            _hintDot = dot || Notices.Active.Count > 0;
            _hintCount = Notices.ImportantCount;                    // the final-seconds reminder must surface on the collapsed tab too
        }

        var glyph = MenuPrompt;
        var label = Current == null ? "Choose your class" : "RepoRPG Menu";
        // The glyph, label and font multiplier form the cache key, so widths are only measured
        // again when one of them changes. Width is the glyph plus 16 px of padding, an 8 px gap,
        // the label, and 14 px.
        var key = glyph + "|" + label + "|" + _fontMul;
        if (key != _hintKey)
        {
            _hintKey = key;
            _hintGlyph = glyph;
            _hintLabel = label.ToUpperInvariant();
            _hintW = TextW(_hintGlyph, _tabStyle) + 16f + 8f + TextW(_hintLabel, _hud) + 14f;
        }

        var h = Mathf.Max(GlyphRowH, LineH(_hud)) + 8f;
        var x = (vw - _hintW) / 2f;
        // Sits 18 px from the top in the lobby, and 18 px from the bottom everywhere else.
        var r = new Rect(x, Game.InLobbyMenu() ? 18f : vh - h - 18f, _hintW, h);
        Fill(r, new Color(0, 0, 0, 0.45f));
        Border(r, new Color(Accent.r, Accent.g, Accent.b, 0.6f), 1f);
        var gr = new Rect(r.x + 6f, r.y + (h - GlyphRowH) / 2f, TextW(_hintGlyph, _tabStyle) + 12f, GlyphRowH);
        DrawGlyph(gr, _hintGlyph, true);
        ShadowLabel(new Rect(gr.xMax + 8f, r.y, r.xMax - gr.xMax - 8f, h), _hintLabel, _hud,
            Current == null ? Color.white : TextMain, 2f);
        // Waiting votes count here so the player sees them wherever they are.
        if (_hintCount > 0)
        {
            var bs = _hintCount.ToString();
            var bw = Mathf.Max(18f, TextW(bs, _small) + 8f);
            var bh = LineH(_small);
            // The badge is centered on the hint's top-right corner, at least 18 px wide.
            var br = new Rect(r.xMax - bw / 2f - 2f, r.y - bh / 2f, bw, bh);
            Fill(br, NoticeVoteCol);
            Border(br, Color.black, 1f);
            BadgeText(br, bs);
        }
        else if (_hintDot)
        {
            Fill(new Rect(r.xMax - 6f, r.y - 3f, 8f, 8f), new Color(1f, 0.7f, 0.12f));
        }
    }

    // The lobby banner: centered under the opener tab. Shown only in the lobby while nothing covers that corner.
    private void DrawLobbyBanner(float vw, float vh)
    {
        if (Event.current.type != EventType.Repaint || _menuOpen || _dialogOpen)
        {
            return;
        }

        var lobby = Game.InLobbyMenu();
        if (!lobby)
        {
            return;
        }

        // With lobby known to be true here, the banner hides when the last page check failed and
        // more than a lobby page is up.
        if (lobby ? !_hintPageOk && !Game.LobbyPageOnly() : VanillaPageUp())
        {
            return;
        }

        var b = PlayerScaling.Banner();
        if (b == "")
        {
            return;
        }

        var maxW = Mathf.Min(vw - 40f, 900f);
        // Size is measured again only when the text or font multiplier changes. Width is capped at
        // 900 px or the screen width less 40, and height wraps to that width.
        if (b != _bannerShown || _bannerMul != _fontMul)
        {
            _bannerShown = b;
            _bannerMul = _fontMul;
            _bannerW = Mathf.Min(maxW, TextW(b, _small) + 24f);
            _bannerH = TextH(b, _small, _bannerW - 24f) + 8f;
        }

        var prowH = Mathf.Max(GlyphRowH, LineH(_hud)) + 8f;
        var top = 18f + prowH + 6f;                // the opener's own footprint, whatever its width
        var br = new Rect((vw - _bannerW) / 2f, top, _bannerW, _bannerH);
        Fill(br, new Color(0, 0, 0, 0.5f));
        ShadowLabel(new Rect(br.x + PadIn, br.y + 4f, br.width - 24f, br.height - 8f), b, _small, TextMain, 2f);
    }

    private bool CanOpenMenu(out string why)
    {
        why = "";
        // TickTransition runs first, so a block that has run its course lifts at the moment of the
        // attempt. Each reason is worded to follow "Menu unavailable while" in MenuBlocked.
        TickTransition();
        if (_transitioning)
        {
            why = "a level is changing";
            return false;
        }

        if (Game.InLevel() && Game.IsLoading())
        {
            why = "the level is loading";
            return false;
        }

        try
        {
            var gd = GameDirector.instance;
            if (Game.InLevel() && gd != null && gd.currentState != GameDirector.gameState.Main)
            {
                why = "the level is ending";
                return false;
            }
        }
        catch
        {
        }

        return true;
    }

}
