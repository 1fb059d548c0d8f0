/*
 * Keeps the on-screen queue of what the local player still has to act on, and shuts the menu down
 * around level changes. ProvideNotices is registered once with Notices and rebuilds the full set
 * of ActionNotice items on each refresh. TickNotices runs that refresh at most every half second
 * unless Notices is dirty, moves newly arrived important items into the banner id list, and raises
 * one last reminder for timed votes. DrawNotices runs in the GUI pass: it picks a HUD context,
 * draws the banner and the summary list, and returns the list's top so toasts can stack above it.
 * Dismissals are kept in _nDismissed, keyed by id for important notices and by id@level for minor
 * ones, and never remove anything from the queue itself. OnTransitionStart marks a transition and
 * closes the menu, and TickTransition ends the transition once the new scene settles or 45 seconds
 * pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    /// <summary>
    /// The unified actions-needed queue on screen. A centred banner shows what the player may miss,
    /// such as a vote that just opened or a pick that just arrived. A compact summary list shows
    /// everything still waiting. Both are drawn on the in-game HUD and never open the menu or take
    /// the mouse; opening the menu stays a manual keybind press. Also closes the menu safely when a
    /// level transition starts.
    /// </summary>
    internal sealed partial class RpgRuntime
    {
        // --- Level transitions ---

        /// <summary>A level transition started: the menu closes and the HUD waits for the new scene.</summary>
        internal static void OnTransitionStart(string what)
        {
            // LateJoinHost.OnTransition is wrapped and its failures are swallowed, so the
            // transition flags below are still set if it throws.
            try
            {
                LateJoinHost.OnTransition();
            }
            catch { }

            // These static flags are set before the Instance check, so a transition is still
            // tracked when no runtime instance exists. TickTransition clears _transitioning later.
            _transitioning = true;
            _transitionAt = Time.unscaledTime;
            _sceneLoadedSinceTransition = false;
            Game.SceneLoaded();   // the next level counts as loading from here, not from its scene load
            RpgRuntime rt = Instance;
            if (rt == null) return;
            // _card is cleared before the close attempt, so it is reset even when
            // CloseForTransition throws.
            rt._card = null;
            try
            {
                // A failure while closing is reported through Guard.Fail and does not reach the
                // caller of the transition hook.
                rt.CloseForTransition(what);
            }
            catch (System.Exception ex)
            {
                Guard.Fail("menu transition close", ex);
            }
        }

        private void CloseForTransition(string what)
        {
            // Resetting this flag lets MenuBlocked log and toast again after the transition,
            // instead of staying silent for the rest of the session.
            _blockedNoticeShown = false;
            // If the menu is shut and _esDisabled is empty there is nothing to close, and no
            // discard notice is flagged.
            if (!_menuOpen && _esDisabled.Count == 0) return;
            // Pending changes are only flagged here. TickTransition shows the toast about them
            // once the transition is over, so the message is not lost in the scene change.
            if (AnyPending) _discardedNotice = true;
            ForceCloseMenu("a level transition started (" + what + ")");
            // Search, numeric editing and the compare pick are reset so the next opening of the
            // menu starts fresh.
            _searching = false;
            CancelNumEdit();
            _comparePick = null;
            Plugin.Log.LogInfo("[menu] closed for a transition (" + what + ").");
        }

        private static void NoteSceneLoaded()
        {
            // This sets the flag that TickTransition requires before it can treat a transition as
            // settled.
            _sceneLoadedSinceTransition = true;
        }

        /// <summary>Ends the transition once the new scene is up (or after a timeout).</summary>
        private void TickTransition()
        {
            if (!_transitioning) return;
            // Settling needs a scene load since the transition began. Inside a level the level
            // must also report ready; outside a level the load alone is enough.
            bool settled = _sceneLoadedSinceTransition && (!Game.InLevel() || Game.LevelReady());
            // Without settling, the transition still ends 45 unscaled seconds after it began. For
            // example, a start at 100 s ends by 145 s at the latest. Unscaled time keeps a paused
            // or slowed time scale from stretching this.
            if (!settled && Time.unscaledTime - _transitionAt < 45f) return;
            _transitioning = false;
            if (_discardedNotice)
            {
                _discardedNotice = false;
                Toast("Unconfirmed changes were discarded when the level changed", new Color(1f, 0.75f, 0.45f), 5f);
            }
        }

        private void MenuBlocked(string why)
        {
            // Only the first blocked attempt logs and toasts; later presses stay quiet until
            // CloseForTransition resets the flag.
            if (_blockedNoticeShown) return;
            _blockedNoticeShown = true;
            Plugin.Log.LogInfo("[menu] can't open: " + why + ".");
            Toast("Menu unavailable while " + why, Color.gray, 2.5f);
        }

        /// <summary>Closes the menu once the level leaves its main state.</summary>
        private void WatchLevelEnd()
        {
            // Acts only while the menu is open inside a level.
            if (!_menuOpen || !Game.InLevel()) return;
            try
            {
                GameDirector d = GameDirector.instance;
                // The state check is skipped while loading. Any GameDirector state other than Main
                // then closes the menu, and exceptions from reading it are ignored so the watcher
                // never breaks the tick.
                if (d != null && !Game.IsLoading() && d.currentState != GameDirector.gameState.Main)
                    ForceCloseMenu("the level is ending");
            }
            catch { }
        }

        // --- Notices: the queue and what is shown ---

        /// <summary>Everything this player still owes the run, for the queue.</summary>
        private void ProvideNotices(System.Collections.Generic.List<ActionNotice> into)
        {
            // Nothing is added until the run is both ready and under way. Research notices are
            // added first, so they come before the votes in the order of the list.
            if (!RunReady || !RunUnderWay) return;
            ProvideResearchNotices(into);
            RunShape.State shape = RunShape.Cur;
            bool inLevel = Game.InLevel();
            // players is at least 1, so vote totals never fall to zero; an empty player list still
            // gives a Total of 1.
            int players = Mathf.Max(1, Game.Players().Count);
            RunSave save = _store.Data;

            // The season vote takes precedence. When Season is on and the open vote is a season
            // vote, the generic boon branch below is skipped, so the same vote is never queued
            // twice. Both branches need options, no vote yet from this player (MyVote < 0) and
            // being outside a level.
            if (Season.On && shape.VoteFor != 0 && Season.IsSeasonVote(shape.VoteFor) && shape.VoteOptions.Length != 0 && RunShape.MyVote < 0 && !inLevel)
            {
                into.Add(new ActionNotice
                {
                    Id = "vote.season", Title = "Vote: end the run or go Endless", Tab = "Votes", Anchor = "boon",
                    Kind = NoticeKind.Vote, Responded = shape.Votes, Total = Mathf.Max(1, shape.Voters)
                });
            }
            else if (shape.VoteFor != 0 && shape.VoteOptions.Length != 0 && RunShape.MyVote < 0 && !inLevel)
            {
                // The id carries VoteFor, so a later boon vote gets a different id from an earlier
                // one.
                into.Add(new ActionNotice
                {
                    Id = "vote.boon." + shape.VoteFor, Title = "Vote on a run boon", Tab = "Votes", Anchor = "boon",
                    Kind = NoticeKind.Vote, Responded = shape.Votes, Total = Mathf.Max(1, shape.Voters)
                });
            }

            // The Heat vote needs more than one offer. Its Total is the player count rather than
            // shape.Voters.
            if (Heat.On && shape.HeatFor != 0 && shape.HeatOffer.Length > 1 && RunShape.MyHeatVote < 0 && !inLevel)
            {
                into.Add(new ActionNotice
                {
                    Id = "vote.heat." + shape.HeatFor, Title = "Vote on Heat",
                    Detail = "Heat " + shape.Heat + ": raise it for better rewards, or Skip", Tab = "Votes", Anchor = "heat",
                    Kind = NoticeKind.Vote, Responded = shape.HeatVotes, Total = players
                });
            }

            // RouteFor is tested with >= 0, so route index zero counts. Once a route is chosen
            // (RouteChosen >= 0) the notice is no longer produced.
            if (Routes.On && shape.RouteFor >= 0 && shape.RouteChosen < 0 && shape.RouteOptions.Length > 1 && RunShape.MyRouteVote < 0 && !inLevel)
            {
                into.Add(new ActionNotice
                {
                    Id = "vote.route." + shape.RouteFor, Title = "Choose the next level's route", Tab = "Votes", Anchor = "route",
                    Kind = NoticeKind.Vote, Responded = shape.RouteVotes, Total = players
                });
            }

            // The team contract vote is not gated on being outside a level. A board vote has no
            // deadline (EndsAt -1). Otherwise the time left on the Time.time clock is moved onto
            // the unscaledTime clock that the countdowns read: _tcVoteEnd 30 s ahead gives EndsAt
            // = now + 30, and a passed deadline clamps to now.
            if (TeamVoting && !_tcVoted && _tcDef != null)
            {
                into.Add(new ActionNotice
                {
                    Id = "vote.team." + _tcLevel + "." + _tcDef.id, Title = "Vote on the team contract", Detail = _tcDef.name,
                    Tab = "Votes", Anchor = "team", Kind = NoticeKind.Vote, Responded = _tcVotes, Total = players,
                    EndsAt = _tcBoardVote ? -1f : Time.unscaledTime + Mathf.Max(0f, _tcVoteEnd - Time.time)
                });
            }

            // A missing class is queued both in and out of a level.
            if (Current == null)
                into.Add(new ActionNotice { Id = "class", Title = "Choose your class", Tab = "Class", Anchor = "class", Kind = NoticeKind.Choice });

            // The id uses the first owed milestone, so it changes once that one is chosen. The
            // title carries the count when more than one is owed.
            System.Collections.Generic.List<int> owed = RunShape.MyOwed();
            if (owed.Count > 0 && !inLevel)
            {
                into.Add(new ActionNotice
                {
                    Id = "milestone." + owed[0],
                    Title = owed.Count > 1 ? "Choose your milestone rewards (" + owed.Count + ")" : "Choose your milestone reward",
                    Tab = "Votes", Anchor = "milestone", Kind = NoticeKind.Choice
                });
            }

            // Contract rewards are queued whenever the save's reward queue is non-empty, in or out
            // of a level.
            if (save.rewardQueue.Count > 0)
            {
                into.Add(new ActionNotice
                {
                    Id = "reward",
                    Title = save.rewardQueue.Count > 1 ? "Choose contract rewards (" + save.rewardQueue.Count + ")" : "Choose a contract reward",
                    Tab = "Contracts", Anchor = "reward", Kind = NoticeKind.Choice
                });
            }

            // Perk picks are queued only once a class exists.
            if (save.perkPicksPending > 0 && Current != null)
            {
                into.Add(new ActionNotice
                {
                    Id = "perk",
                    Title = save.perkPicksPending > 1 ? "Pick your perks (" + save.perkPicksPending + ")" : "Pick a perk",
                    Tab = "Perks", Anchor = "perk", Kind = NoticeKind.Choice
                });
            }

            if (Current != null && CurrentProgress != null)
            {
                // Both point totals come from Leveling. They are Minor notices with a Short label
                // for the merged UNSPENT row. The plural follows the count: 1 gives "1 skill point
                // to spend", 3 gives "3 skill points to spend".
                int skill = Leveling.AvailablePoints(CurrentProgress);
                int attr = Leveling.AvailableAttributePoints(CurrentProgress, save);
                if (skill > 0)
                {
                    into.Add(new ActionNotice
                    {
                        Id = "points.skill", Title = skill + " skill point" + (skill == 1 ? "" : "s") + " to spend",
                        Short = skill + " SKILL", Tab = "Class", Anchor = "skill", Kind = NoticeKind.Minor
                    });
                }

                if (attr > 0)
                {
                    into.Add(new ActionNotice
                    {
                        Id = "points.attr", Title = attr + " attribute point" + (attr == 1 ? "" : "s") + " to spend",
                        Short = attr + " ATTR", Tab = "Attributes", Anchor = "attr", Kind = NoticeKind.Minor
                    });
                }

                int milestone;
                // The switch id carries the milestone number, so each milestone's switch is a
                // separate notice that can be dismissed on its own.
                if (MilestoneSwitchOpen(out milestone))
                {
                    into.Add(new ActionNotice
                    {
                        Id = "switch." + milestone, Title = "Milestone class switch available", Short = "SWITCH",
                        Tab = "Class", Anchor = "switch", Kind = NoticeKind.Minor
                    });
                }
            }
        }

        /// <summary>Whether the shop after a milestone level offers a class switch not yet used.</summary>
        private bool MilestoneSwitchOpen(out int milestone)
        {
            milestone = 0;
            // This is open only in a shop level whose previous level index is a milestone.
            // LevelIndex <= 0 returns early, so index -1 is never tested.
            if (!Plugin.Cfg.SwitchAtMilestones.Value || !Game.InShopLevel() || RunInfo.LevelIndex <= 0
                || !RunShape.IsMilestoneLevel(RunInfo.LevelIndex - 1)) return false;
            // The milestone number comes from integer division; for example, LevelIndex 7 with
            // Every 3 gives 2. The switch stays open while the saved switchMilestone is below it,
            // so each milestone's switch is used at most once.
            milestone = RunInfo.LevelIndex / RunShape.Every;
            return _store.Data.switchMilestone < milestone;
        }

        /// <summary>
        /// Refreshes the queue and tells the banner about what just arrived.
        /// </summary>
        private void TickNotices()
        {
            float now = Time.unscaledTime;
            // ProvideNotices is registered lazily on the first tick, and _nRegistered keeps it to
            // one registration.
            if (!_nRegistered)
            {
                _nRegistered = true;
                Notices.Register(ProvideNotices);
            }

            // Dismiss input is polled on every tick, before the refresh throttle, so a tap or hold
            // is never missed.
            TickNoticeDismiss();
            // The refresh runs when Notices is dirty or once _nTickAt has passed. A refresh at
            // 10.0 s sets the next one for 10.5 s.
            if (!Notices.Dirty && now < _nTickAt) return;
            _nTickAt = now + 0.5f;

            // After this call, _nArrived and _nClosed are read as the notices that appeared and
            // closed in this refresh.
            Notices.Refresh(now, _nArrived, _nClosed);
            bool running = RunUnderWay;
            // Every closed notice is announced with a "Vote closed" toast, but only while the run
            // is under way.
            if (running) foreach (ActionNotice c in _nClosed) Toast("Vote closed: " + c.Title, new Color(0.78f, 0.78f, 0.82f), 3f);
            bool bannerChanged = false;
            foreach (ActionNotice n in _nArrived)
            {
                // Only important arrivals feed the banner. The first one replaces the current set
                // if that set is a final reminder or is already on screen (_nbStart >= 0).
                // Otherwise it joins a banner that has not been shown yet, so arrivals close
                // together merge into one banner.
                if (!n.Important || !running) continue;
                if (!bannerChanged && (_nbFinal || _nbStart >= 0f)) _nbIds.Clear();
                bannerChanged = true;
                if (!_nbIds.Contains(n.Id)) _nbIds.Add(n.Id);
            }

            if (bannerChanged)
            {
                // Clearing the start and _nbBuilt makes DrawNoticeBanner restart the timer and
                // sound and rebuild its text.
                _nbStart = -1f;
                _nbFinal = false;
                _nbBuilt = -1;
            }

            // One last reminder as a timed vote gets close to ending.
            foreach (ActionNotice n in Notices.Active)
            {
                // A final reminder needs a timed vote that has not been reminded yet, with at most
                // 10.5 s left, and that has been active for at least 3 s, so a vote that arrives
                // near its end is not reminded at once. For example, EndsAt 100 at now 90 leaves
                // 10 s, and the reminder fires.
                if (!n.IsVote || n.EndsAt <= 0f || n.FinalReminded || n.EndsAt - now > 10.5f || now - n.Since < 3f) continue;
                // FinalReminded is set before the config check, so turning the option off still
                // uses up the reminder. Each notice gets at most one.
                n.FinalReminded = true;
                if (!Plugin.Cfg.NoticeFinalReminder.Value) continue;
                // A dismissed vote is brought back and recorded in _nRecalled. OnScreen then shows
                // it even when the settings hide votes or it has auto-hidden.
                if (_nDismissed.Remove(n.Id))
                {
                    _nRecalled.Add(n.Id);
                    Plugin.Log.LogInfo("[notices] " + n.Id + ": dismissed, back for its last seconds.");
                }

                // The reminder replaces the banner with this vote alone. _nbFinal shortens the
                // banner to 3 s and puts the seconds left in the title.
                _nbIds.Clear();
                _nbIds.Add(n.Id);
                _nbStart = -1f;
                _nbFinal = true;
                _nbBuilt = -1;
            }

            // Keep on-screen dismissals only while the notice exists; the minor ones are level-scoped.
            if (_nDismissed.Count > 0)
                _nDismissed.RemoveWhere(delegate(string id)
                    { return !id.Contains("@") && NoticeById(id) == null; });

            // The log is written only when something arrived or closed in this refresh.
            if (_nArrived.Count > 0 || _nClosed.Count > 0)
                Plugin.Log.LogInfo("[notices] " + Notices.Active.Count + " waiting (" + Notices.ImportantCount + " important)"
                    + (_nArrived.Count > 0 ? "; new: " + string.Join(", ",
                        _nArrived.ConvertAll(delegate(ActionNotice x) { return x.Id; }).ToArray()) : "")
                    + (_nClosed.Count > 0 ? "; closed: " + string.Join(", ",
                        _nClosed.ConvertAll(delegate(ActionNotice x) { return x.Id; }).ToArray()) : ""));
        }

        /// <summary>The live notice with this id (kept across rebuilds), or null once it resolved.</summary>
        private static ActionNotice NoticeById(string id)
        {
            foreach (ActionNotice n in Notices.Active)
                if (n.Id == id) return n;
            return null;
        }

        /// <summary>The HUD context right now: 1 while spectating (votes only), 2 otherwise, 0 none.</summary>
        private int NoticeContext()
        {
            // Context 0 hides everything: HUD off, menu open, a transition, no run under way, the
            // lobby menu, or no local player.
            if (!Plugin.Cfg.ShowHud.Value || _menuOpen || _transitioning || !RunUnderWay || Game.InLobbyMenu()) return 0;
            if (Game.LocalPlayer() == null) return 0;
            if (Game.InLevel())
            {
                // A transition slept through or mispredicted must not leak into the level.
                if (Game.IsLoading()) return 0;
                // Inside a level, any GameDirector state other than Main hides the HUD. Exceptions
                // while reading it are ignored, and the check falls through.
                try
                {
                    GameDirector d = GameDirector.instance;
                    if (d != null && d.currentState != GameDirector.gameState.Main) return 0;
                }
                catch { }

                // A downed local player sees votes only, and only while a spectate camera exists;
                // otherwise nothing is shown.
                if (LocalDown()) return SpectateCamera.instance == null ? 0 : 1;
            }

            return 2;
        }

        private string NoticeCyclePrompt
        {
            // The prompt shows the pad button while a pad is connected and the keyboard key
            // otherwise.
            get { return Pad.Connected ? PadButtons(Plugin.Cfg.PadNoticeCycleButton.Value) : KeyLabel(Plugin.Cfg.NoticeCycleKey.Value); }
        }

        /// <summary>Where to act on a notice, for the banner.</summary>
        private string NoticeWhere(ActionNotice n)
        {
            return "Open [" + MenuPrompt + "] RepoRPG → " + TabPath(n.Tab);
        }

        /// <summary>Who has voted and how long is left, or "".</summary>
        private static string Countdown(ActionNotice n)
        {
            var parts = new System.Collections.Generic.List<string>(2);
            // Responded is capped at Total: Responded 5 with Total 4 reads "4/4 voted". A negative
            // Responded leaves the part out.
            if (n.Total > 0 && n.Responded >= 0) parts.Add(Mathf.Min(n.Responded, n.Total) + "/" + n.Total + " voted");
            // Seconds are rounded up, so 2.1 s left reads "3s left", and a passed deadline reads
            // "0s left". With neither part the result is "".
            if (n.EndsAt > 0f) parts.Add(Mathf.Max(0, Mathf.CeilToInt(n.EndsAt - Time.unscaledTime)) + "s left");
            return string.Join(" · ", parts.ToArray());
        }

        private static Color NoticeColor(ActionNotice n)
        {
            return n.Kind == NoticeKind.Vote ? NoticeVoteCol : (n.Kind == NoticeKind.Choice ? NoticeChoiceCol : NoticeMinorCol);
        }

        /// <summary>The glyph the queue shows: "!" is a vote, "•" is a choice, "·" is a reminder.</summary>
        private static string NoticeMark(ActionNotice n)
        {
            return n.Kind == NoticeKind.Vote ? "!" : (n.Kind == NoticeKind.Choice ? "•" : "·");
        }

        // --- Notices: drawing ---

        /// <summary>
        /// Draws the HUD prompt, and returns the top of the summary queue's box in GUI units for the
        /// toast stack to stand above, or a negative number when there is nothing for the toasts to
        /// stand above, so the toasts just sit at the bottom as before.
        /// </summary>
        private float DrawNotices(float vw, float vh)
        {
            // IMGUI calls the GUI pass for several event types. Only Repaint does any work; the
            // others get the last returned top, so every event in a frame sees the same value.
            if (Event.current.type != EventType.Repaint) return _nlLastTop;
            _nContext = NoticeContext();
            // With nothing to show, resolved ids are still pruned from the banner, so a stale
            // banner does not appear later.
            if (_nContext == 0 || Notices.Active.Count == 0)
            {
                _nlLastTop = -1f;
                _nlShown = false;
                DropBannerIfResolved();
                return -1f;
            }

            // Alerts off draws no box and pops no banner, but the final-seconds reminder is a news
            // item, so it still gets its own short, once-per-vote banner.
            if (!Plugin.Cfg.HudAlerts.Value)
            {
                if (_nbFinal)
                {
                    try { DrawNoticeBanner(vw, vh); }
                    catch (System.Exception ex) { UiDiag.Error(ex); }
                }
                else if (_nbIds.Count > 0)
                {
                    // With alerts off, a pending banner that is not a final reminder is dropped
                    // rather than kept for later.
                    _nbIds.Clear();
                    _nbStart = -1f;
                }

                _nlLastTop = -1f;
                _nlShown = false;
                return -1f;
            }

            // The banner and the list each have their own try, so a failure in one does not stop
            // the other. A failed list reports -1, which sends the toasts back to the bottom.
            try { DrawNoticeBanner(vw, vh); }
            catch (System.Exception ex) { UiDiag.Error(ex); }
            try { _nlLastTop = DrawNoticeList(vw, vh); }
            catch (System.Exception ex)
            {
                UiDiag.Error(ex);
                _nlLastTop = -1f;
            }

            return _nlLastTop;
        }

        /// <summary>A banner left at "spend it now" that nothing unresolved still refers to is dropped.</summary>
        private void DropBannerIfResolved()
        {
            if (_nbIds.Count == 0) return;
            // Once nothing is left, the start is cleared so the next banner gets a fresh timer and
            // sound.
            _nbIds.RemoveAll(id => NoticeById(id) == null);
            if (_nbIds.Count == 0) _nbStart = -1f;
        }

        /// <summary>
        /// The centred banner for what just arrived: a short title over a line that says where to go.
        /// It fades out after a few seconds, and the opt-out disables it.
        /// </summary>
        private void DrawNoticeBanner(float vw, float vh)
        {
            if (_nbIds.Count == 0) return;
            float now = Time.unscaledTime;

            _nbNow.Clear();
            // The loop runs backwards so ids can be removed in place. Each removal forces the text
            // to be rebuilt.
            for (int i = _nbIds.Count - 1; i >= 0; i--)
                if (NoticeById(_nbIds[i]) == null) { _nbIds.RemoveAt(i); _nbBuilt = -1; }

            foreach (string id in _nbIds)
            {
                ActionNotice n = NoticeById(id);
                if (n == null) continue;
                // Outside context 2 only votes are shown. Filtered and dismissed items are left
                // out of _nbNow but stay in _nbIds.
                if (_nContext != 2 && !n.IsVote) continue;
                if (IsDismissed(n)) continue;
                _nbNow.Add(n);
            }

            // When every id has resolved, the banner resets. When ids remain but none can be shown
            // here, the timer is not started, so the banner waits until the context allows it.
            if (_nbIds.Count == 0) { _nbStart = -1f; return; }
            if (_nbNow.Count == 0) return;
            // The timer and the sound start on the first frame the banner is drawn, not when the
            // notice arrives.
            if (_nbStart < 0f)
            {
                _nbStart = now;
                if (Plugin.Cfg.NoticeSound.Value)
                {
                    try { UiAudio.Play(UiSound.Confirm); }
                    catch { }
                }
            }

            // A final reminder lasts 3 s and a normal banner 4.5 s. On expiry the ids are cleared
            // so the banner does not come back.
            float dur = _nbFinal ? 3f : 4.5f;
            if (now >= _nbStart + dur)
            {
                _nbIds.Clear();
                _nbStart = -1f;
                return;
            }

            // With the banner option off, the timer still runs and expires; only the drawing is
            // skipped.
            if (!Plugin.Cfg.NoticeBanner.Value) return;

            int second = Mathf.FloorToInt(now);
            // The cached text is rebuilt when Notices.Version changes, on each new whole second
            // for the countdowns, or when the cache is empty.
            if (_nbBuilt != Notices.Version || _nbSecond != second || _nbLines.Count == 0)
            {
                _nbBuilt = Notices.Version;
                _nbSecond = second;
                _nbLines.Clear();
                ActionNotice lead = _nbNow[0];
                _nbColor = NoticeColor(lead);
                if (_nbNow.Count == 1)
                {
                    string count = Countdown(lead);
                    // With 7.2 s left, a final reminder reads "8 SECONDS LEFT: " followed by the
                    // upper-cased title.
                    _nbTitle = (_nbFinal ? Mathf.Max(0, Mathf.CeilToInt(lead.EndsAt - now)) + " SECONDS LEFT: " : "")
                        + lead.Title.ToUpperInvariant();
                    if (lead.Detail != "") _nbLines.Add(lead.Detail);
                    _nbLines.Add(NoticeWhere(lead) + (count != "" ? "   ·   " + count : ""));
                }
                else
                {
                    // Several items give at most four rows plus a "+N more" line: 6 items show 4
                    // rows and "+2 more", then a line with the open and next prompts.
                    _nbTitle = _nbNow.Count + " ACTIONS NEEDED";
                    for (int i = 0; i < _nbNow.Count && i < 4; i++)
                    {
                        ActionNotice n = _nbNow[i];
                        string count = Countdown(n);
                        _nbLines.Add(NoticeMark(n) + " " + n.Title + " → " + TabPath(n.Tab) + (count != "" ? "  (" + count + ")" : ""));
                    }

                    if (_nbNow.Count > 4) _nbLines.Add("+" + (_nbNow.Count - 4) + " more");
                    _nbLines.Add("Open [" + MenuPrompt + "] RepoRPG  ·  [" + NoticeCyclePrompt + "] next");
                }
            }

            // The banner fades in over 0.2 s and out over its last 0.5 s, and alpha is the smaller
            // of the two. At 4.25 s into a 4.5 s banner, fadeOut is 0.5. Reduced motion keeps full
            // alpha until the end and no movement.
            float fadeIn = Mathf.Clamp01((now - _nbStart) / 0.2f);
            float fadeOut = Mathf.Clamp01((_nbStart + dur - now) / 0.5f);
            float a = ReducedMotion ? (fadeOut > 0f ? 1f : 0f) : Mathf.Min(fadeIn, fadeOut);
            float w = Mathf.Min(vw - 32f, 760f * _fontMul);
            float ls = LineH(_small) + 2f;
            float lt = LineH(_h2) + 4f;
            float h = S4 + lt + _nbLines.Count * ls;
            // The banner sits at a tenth of the screen height, lowered by a heading line plus 16
            // while BannerShowing is true.
            float bannerTop = vh * 0.1f + (BannerShowing ? LineH(_h2) + 16f : 0f);
            // As it fades out, the banner drifts down by up to 24 px.
            float rise = ReducedMotion ? 0f : (1f - fadeOut) * 24f;
            var r = new Rect((vw - w) / 2f, bannerTop + rise, w, h);

            // GUI.color carries the fade alpha and is restored at the end, so later GUI drawing is
            // not faded.
            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, a);
            Fill(r, new Color(ClassTheme.Cur.Panel.r * 0.6f, ClassTheme.Cur.Panel.g * 0.6f, ClassTheme.Cur.Panel.b * 0.6f, 0.92f));
            Border(r, _nbColor, 2f);
            Fill(new Rect(r.x, r.y, 6f, r.height), _nbColor);
            ShadowLabel(new Rect(r.x + PadIn, r.y + PadIn, r.width - S4, lt), _nbTitle, _h2Center, _nbColor, 2f);
            float y = r.y + PadIn + lt;
            foreach (string line in _nbLines)
            {
                ShadowLabel(new Rect(r.x + PadIn, y, r.width - S4, ls), line, _smallCenter, TextMain);
                y += ls;
            }

            GUI.color = prev;
        }

        /// <summary>
        /// The list on the HUD: the queue in short, then the minor reminders with where they live,
        /// each row with an X while the cursor is free. Returns the top of its box in GUI units for
        /// the toasts to stack above when it sits at its default place, or a negative number
        /// otherwise, so the toasts sit where they always have.
        /// </summary>
        private float DrawNoticeList(float vw, float vh)
        {
            // hasTimed makes the cache rebuild every second only while some notice has a
            // countdown.
            int sec = Mathf.FloorToInt(Time.unscaledTime);
            bool hasTimed = false;
            foreach (ActionNotice n in Notices.Active)
                if (n.EndsAt > 0f) { hasTimed = true; break; }
            if (_nlBuilt != Notices.Version || _nlContext != _nContext || _nlSelBuilt != _nSelId || (hasTimed && _nlSecond != sec) || _nlRows.Count == 0)
            {
                _nlBuilt = Notices.Version;
                _nlContext = _nContext;
                _nlSelBuilt = _nSelId;
                _nlSecond = sec;
                BuildNoticeRows();
            }

            // With no rows (everything hidden or dismissed), _nlShown is false; TickNoticeDismiss
            // then ignores the dismiss key.
            if (_nlRows.Count == 0) { _nlShown = false; return -1f; }
            _nlShown = true;

            float ls = LineH(_small) + 3f;
            float head = LineH(_small) + 4f;
            // The height is padding, the header, one line per row, and one more line for the
            // footer.
            float h = PadIn + head + _nlRows.Count * ls + ls;
            // X buttons appear only while the cursor is visible, and the width grows by one button
            // for them.
            bool ourCursor = Cursor.visible;
            float w = Mathf.Min(_nlWidth + S4 + PadIn + (ourCursor ? LineH(_small) + 6f : 0f), vw - 48f);

            NoticeListPosition pos = Plugin.Cfg.NoticeListPos.Value;
            float x, y;
            float rowsTop = -1f;
            // Only the default position sets rowsTop. The other positions return -1, so the toasts
            // stay where they usually are.
            switch (pos)
            {
                case NoticeListPosition.LeftMiddle:
                    x = PopupX;
                    y = vh * 0.42f - h / 2f;
                    break;
                case NoticeListPosition.BottomCentre:
                    // Clear of the run hints at the foot of the screen.
                    x = (vw - w) / 2f;
                    y = vh - h - (MenuHintVisible() ? GlyphRowH + 34f : 18f) - 8f;
                    break;
                default:
                    // The default box ends above _hudTopY when it is set, else 20 above the screen
                    // bottom. _blockedTopPx is in pixels and is divided by the UI scale into GUI
                    // units; the 0.01 floor keeps the division away from zero.
                    float bottom = _hudTopY > 0f ? _hudTopY : vh - 20f;
                    if (_blockedTopPx > 0f) bottom = Mathf.Min(bottom, _blockedTopPx / Mathf.Max(0.01f, _lastUiScale));
                    x = PopupX;
                    y = bottom - 8f - h;
                    rowsTop = y;
                    break;
            }

            var r = new Rect(x, y, w, h);
            HudTrace.Area("notices", r);
            Fill(r, new Color(ClassTheme.Cur.Panel.r * 0.6f, ClassTheme.Cur.Panel.g * 0.6f, ClassTheme.Cur.Panel.b * 0.6f,
                Mathf.Clamp(Plugin.Cfg.HudBackgroundOpacity.Value + 0.2f, 0.45f, 0.92f)));
            Border(r, new Color(Accent.r, Accent.g, Accent.b, 0.8f), 1f);

            y = r.y + 6f;
            float tx = r.x + PadIn;
            ShadowLabel(new Rect(tx, y, r.width - S4, head), _nlHead, _small, NoticeVoteCol);
            y += head;

            bool xHeld = ourCursor;
            _nlXRects.Clear();
            for (int i = 0; i < _nlRows.Count; i++)
            {
                (string line, Color col, bool sel) = _nlRows[i];
                if (sel)
                {
                    Fill(new Rect(r.x + 2f, y, r.width - 4f, ls), new Color(Accent.r, Accent.g, Accent.b, 0.22f));
                    Fill(new Rect(r.x + 2f, y, 3f, ls), Accent);
                }
                ShadowLabel(new Rect(tx, y, r.width - S4 - (xHeld ? ls : 0f), ls), line, _small, col);
                // Only rows with an id get an X, so the "+N more" row, whose id is "", gets none.
                // The rectangle and id are stored for NoticeMouseDismiss to test clicks against.
                if (xHeld && i < _nlRowIds.Count && _nlRowIds[i] != "")
                {
                    var bx = new Rect(r.xMax - ls - 4f, y + 1f, ls - 2f, ls - 2f);
                    Fill(bx, new Color(0f, 0f, 0f, 0.45f));
                    Border(bx, new Color(1f, 1f, 1f, 0.5f), 1f);
                    ShadowLabel(bx, "✖", _smallCenter, TextMain);
                    _nlXRects.Add((bx, _nlRowIds[i]));
                }

                y += ls;
            }

            ShadowLabel(new Rect(tx, y, r.width - S4, ls), _nlFoot, _small, TextMuted);
            return rowsTop;
        }

        /// <summary>Rebuilds the list's lines: the queue, then every other reminder with its tab.</summary>
        private void BuildNoticeRows()
        {
            _nlRows.Clear();
            _nlRowIds.Clear();
            int actions = 0;
            int shown = 0;
            const int maxRows = 5;
            var minor = new System.Text.StringBuilder();
            // In context 1 only votes are listed, and OnScreen drops anything hidden or dismissed.
            // Minor notices are merged into one string, using Short or else the upper-cased title.
            foreach (ActionNotice n in Notices.Active)
            {
                if (_nContext == 1 && !n.IsVote) continue;
                if (!OnScreen(n)) continue;
                if (!n.Important)
                {
                    minor.Append(minor.Length > 0 ? "  " : "").Append(n.Short != "" ? n.Short : n.Title.ToUpperInvariant());
                    continue;
                }

                // Every important notice is counted for the header, but at most five get rows.
                actions++;
                if (shown >= maxRows) continue;
                shown++;
                string count = Countdown(n);
                _nlRows.Add((NoticeMark(n) + " <b>" + n.Title + "</b>  → "
                    + TabPath(n.Tab) + (count != "" ? "  <color=#d8d8dc>(" + count + ")</color>" : ""),
                    NoticeColor(n), n.Id == _nSelId));
                _nlRowIds.Add(n.Id);
            }

            // Seven actions give five rows and "+2 more". Its empty id means it has no X and
            // nothing to dismiss.
            if (actions > shown) { _nlRows.Add(("+" + (actions - shown) + " more", TextMain, false)); _nlRowIds.Add(""); }
            if (minor.Length > 0)
            {
                // The merged minor row uses MinorRowId, so dismissing it hides every minor notice
                // for this level. It is highlighted whenever the selection is any minor notice.
                _nlRows.Add(("· UNSPENT: " + minor + "  → " + MinorTabs(), NoticeMinorCol, IsMinorSelected()));
                _nlRowIds.Add(MinorRowId);
            }

            _nlHead = actions > 0 ? "ACTION NEEDED (" + actions + ")" : "REMINDERS";
            _nlFoot = "[" + MenuPrompt + "] open   [" + NoticeCyclePrompt + "] next   [" + NoticeDismissPrompt + "] dismiss (hold: all)";

            // The width is the widest of the footer, the rows and the header.
            _nlWidth = TextW(_nlFoot, _small);
            foreach ((string line, Color c, bool sel) in _nlRows) _nlWidth = Mathf.Max(_nlWidth, TextW(line, _small));
            _nlWidth = Mathf.Max(_nlWidth, TextW(_nlHead, _small));
        }

        /// <summary>The tabs the minor reminders live on, once each.</summary>
        private string MinorTabs()
        {
            var tabs = new System.Collections.Generic.List<string>(3);
            // Lists the tabs of every active minor notice, in first-seen order: Class, then
            // Attributes, gives "Class / Attributes".
            foreach (ActionNotice n in Notices.Active)
                if (!n.Important && !tabs.Contains(n.Tab)) tabs.Add(n.Tab);
            return string.Join(" / ", tabs.ToArray());
        }

        private bool IsMinorSelected()
        {
            // True only when the selected notice still exists and is minor, which maps any minor
            // selection onto the merged row.
            ActionNotice sel = _nSelId != "" ? NoticeById(_nSelId) : null;
            return sel != null && !sel.Important;
        }

        // --- Notices: their own dismissal ---

        private string NoticeDismissPrompt
        {
            get { return Pad.Connected ? PadButtons(Plugin.Cfg.PadNoticeDismissButton.Value) : KeyLabel(Plugin.Cfg.NoticeDismissKey.Value); }
        }

        /// <summary>
        /// Whether the player hid this notice on screen: an important one until it resolves, a minor
        /// one for this level.
        /// </summary>
        private bool IsDismissed(ActionNotice n)
        {
            // A minor key looks like "points.skill@4" on level 4. On level 5 the key no longer
            // matches, so the reminder reappears.
            return n.Important ? _nDismissed.Contains(n.Id) : _nDismissed.Contains(n.Id + "@" + RunInfo.LevelIndex);
        }

        /// <summary>
        /// Whether a notice occupies the screen right now: not dismissed by the player and, unless
        /// recalled for its last seconds, not hidden by their settings.
        /// </summary>
        private bool OnScreen(ActionNotice n)
        {
            // Dismissal beats recall, and recall beats the hide settings and auto-hide. Auto-hide
            // values of 0.5 or less mean off; a value of 20 hides a notice 20 s after its Since.
            if (IsDismissed(n)) return false;
            if (_nRecalled.Contains(n.Id)) return true;
            ModConfig c = Plugin.Cfg;
            if (n.IsVote && c.NoticeHideVotes.Value) return false;
            if (n.Kind == NoticeKind.Choice && c.NoticeHideChoices.Value) return false;
            if (!n.Important && c.NoticeHideReminders.Value) return false;
            float auto = c.NoticeAutoHide.Value;
            if (auto > 0.5f && Time.unscaledTime - n.Since > auto) return false;
            return true;
        }

        /// <summary>Hides one notice on screen (its own row, or the minor reminders' one).</summary>
        private void DismissNotice(string id)
        {
            // "" is the id of the "+N more" row, so nothing happens.
            if (id == "") return;
            if (id == MinorRowId)
            {
                // The minor row hides every active minor notice for the current level only.
                foreach (ActionNotice n in Notices.Active)
                    if (!n.Important) _nDismissed.Add(n.Id + "@" + RunInfo.LevelIndex);
            }
            else _nDismissed.Add(id);
            // Clearing the recall, the selection and the banner entry, and setting both caches to
            // -1, forces a rebuild on the next draw.
            _nRecalled.Remove(id);
            if (_nSelId == id) _nSelId = "";
            _nbIds.Remove(id);
            _nbBuilt = -1;
            _nlBuilt = -1;
            MenuSound(UiSound.Tick);
            Plugin.Log.LogInfo("[notices] dismissed " + (id == MinorRowId ? "the reminders" : id)
                + " (hidden on screen only; still in the menu).");
        }

        /// <summary>
        /// Hides the selected notice (the top one while none is selected), so the rows underneath
        /// rise into view. Only what is on screen counts, and only actions in the current context.
        /// </summary>
        private void DismissSelected()
        {
            ActionNotice sel = _nSelId != "" ? NoticeById(_nSelId) : null;
            // A selected notice that is still on screen is dismissed, with minor ones mapped to
            // the merged row. Otherwise the first notice on screen in queue order is dismissed,
            // skipping non-votes while spectating.
            if (sel != null && OnScreen(sel)) { DismissNotice(sel.Important ? sel.Id : MinorRowId); return; }
            foreach (ActionNotice n in Notices.Active)
            {
                if (!OnScreen(n)) continue;
                if (_nContext == 1 && !n.IsVote) continue;
                DismissNotice(n.Important ? n.Id : MinorRowId);
                return;
            }
        }

        /// <summary>
        /// Hides every notice on screen. They fall out of OnScreen but stay in the queue, so the
        /// menu still has them.
        /// </summary>
        private void DismissAll()
        {
            int n = 0;
            // Every notice on screen is dismissed, skipping non-votes while spectating, with the
            // same key forms as DismissNotice. Recalls, the selection and the banner are all cleared.
            foreach (ActionNotice a in Notices.Active)
            {
                if (!OnScreen(a)) continue;
                if (_nContext == 1 && !a.IsVote) continue;
                if (a.Important) _nDismissed.Add(a.Id);
                else _nDismissed.Add(a.Id + "@" + RunInfo.LevelIndex);
                n++;
            }

            _nRecalled.Clear();
            _nSelId = "";
            _nbIds.Clear();
            _nbBuilt = -1;
            _nlBuilt = -1;
            // The sound and the log only happen when something was hidden.
            if (n > 0)
            {
                MenuSound(UiSound.Back);
                Plugin.Log.LogInfo("[notices] dismissed all (" + n + ") on screen; still in the menu.");
            }
        }

        /// <summary>
        /// The dismiss key and pad chord over the summary list: a tap hides the selected notice,
        /// holding it past the hide-all threshold hides every notice on screen. Works whenever the
        /// list is up.
        /// </summary>
        private void TickNoticeDismiss()
        {
            ModConfig c = Plugin.Cfg;
            // The key is read from the _held set, and the pad chord only while a pad is connected.
            bool keyHeld = c.NoticeDismissKey.Value != KeyCode.None && _held.Contains(c.NoticeDismissKey.Value);
            bool chordHeld = Pad.Connected && Pad.ChordHeld(c.PadNoticeDismissButton.Value);
            // Typing into the chat never dismisses alerts.
            bool down = !_menuOpen && !_dialogOpen && !ChatIsOpen() && (keyHeld || chordHeld);
            float now = Time.unscaledTime;
            if (down)
            {
                // The first held tick records the time and returns. Holding for 0.6 s hides
                // everything, once. Releasing before that counts as a tap and dismisses the
                // selected notice. For example, pressing at 10.0 and still holding at 10.6 calls
                // DismissAll, while releasing at 10.3 calls DismissSelected.
                if (_nDismissDownAt < 0f) { _nDismissDownAt = now; _nDismissAllDone = false; return; }
                if (!_nDismissAllDone && now - _nDismissDownAt >= 0.6f) { _nDismissAllDone = true; if (_nlShown) DismissAll(); }
                return;
            }

            // After a hold-all, the release does nothing more. _nDismissDownAt is reset, so the
            // next press starts a new timing.
            if (_nDismissDownAt >= 0f && !_nDismissAllDone && _nlShown) DismissSelected();
            _nDismissDownAt = -1f;
        }

        /// <summary>
        /// Lets a visible cursor dismiss a row by clicking its X. Consumes the click when this list
        /// handles it.
        /// </summary>
        private bool NoticeMouseDismiss(Event e)
        {
            // Only a left-button MouseDown is handled, only while the cursor is visible, and only
            // against the last drawn list's X rectangles, in GUI units: the pointer over the UI scale.
            if (e.type != EventType.MouseDown || e.button != 0 || _nlXRects.Count == 0 || !Cursor.visible) return false;
            foreach ((Rect xr, string id) in _nlXRects)
            {
                if (!xr.Contains(e.mousePosition / Mathf.Max(0.01f, _lastUiScale))) continue;
                DismissNotice(id);
                // The event is used so the click does not reach other GUI handlers.
                e.Use();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The notice to open for: whatever the player picked with the next-action shortcut, or the
        /// top important one.
        /// </summary>
        private ActionNotice NoticeToOpen()
        {
            // The selected notice wins while it still exists; otherwise Notices.TopImportant is
            // returned.
            ActionNotice sel = _nSelId != "" ? NoticeById(_nSelId) : null;
            return sel ?? Notices.TopImportant;
        }
    }
}
