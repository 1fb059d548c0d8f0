/*
 * Builds and draws the Votes tab. BuildVoteCards turns the team-contract, milestone, run-shape and
 * crew state into a cached list of cards and rebuilds only when VoteSig changes. DrawVotesTab lays
 * the cards out in a grid, measuring them with GridH and CardHeight so the sizes match what
 * DrawVoteCard draws. A click on an option goes through CastVote, which stores the local choice,
 * passes it to Net and invalidates _vSig. The Note*Results methods compare old and new state and
 * append each decided vote, with a per-voter tally, to _voteResults, which the tab shows as a
 * footer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Vote cards as one list.
        void BuildVoteCards()
        {
            // The signature acts as a cache key, so the card list is only rebuilt when something
            // that feeds the cards has changed.
            var sig = VoteSig();
            if (sig == _vSig) return;
            // The option counter is reset together with the card list, because NewOpt fills
            // options from scratch on every rebuild.
            _vSig = sig; _vCards.Clear(); _vOptUsed = 0;
            // The voter count is at least 1, so a "x/y voted" line never shows zero players.
            var s = RunShape.Cur; bool inLevel = Game.InLevel(); int voters = Mathf.Max(1, Game.Players().Count);
            if (TeamVoting && _tcDef != null)
            {
                var d = _tcDef;
                var c = NewCard();
                c.Id = "team"; c.Kind = "Team contract"; c.Icon = "list"; c.Col = new Color(1f, 0.75f, 0.3f);
                c.Anchor = "team"; c.Title = d.name; c.Mine = !_tcVoted;
                // "countdown" is a marker that DrawVoteCard replaces each frame with the seconds
                // left before _tcVoteEnd.
                c.Deadline = _tcBoardVote ? "Closes when the level starts" : "countdown";
                c.Voters = voters; c.Votes = _tcYesBy.Length + _tcNoBy.Length;
                // By holds (voter, choice) pairs, with 0 for accept and 1 for decline; yes-voters
                // [3] and no-voters [5] give [3,0,5,1], the layout Tally reads.
                var by = new int[(_tcYesBy.Length + _tcNoBy.Length) * 2]; int bi = 0;
                foreach (var v in _tcYesBy) { by[bi++] = v; by[bi++] = 0; }
                foreach (var v in _tcNoBy) { by[bi++] = v; by[bi++] = 1; }
                c.By = by; c.Public = true;
                var goal = TeamContracts.Goal(d, _tcTarget);
                // Both options are enabled only until the local player has voted, and a disabled
                // option shows "You've voted." as its reason.
                NewOpt(c, "Accept", "Reward: " + StripRich(TeamContracts.RewardText(d, _tcScale)),
                    "<b>Accept</b>\n" + goal + "\n<color=#73ff66>Reward: " + TeamContracts.RewardText(d, _tcScale) + " (everyone in it)</color>\n<color=#ff9a8a>Stakes: " + TeamContracts.LossText(d, _tcScale) + "</color>", false, !_tcVoted, "You've voted.");
                NewOpt(c, "Decline", "No reward, no stakes", "<b>Decline</b>\nThe contract is discarded: no reward, no stakes.", false, !_tcVoted, "You've voted.");
                c.Rules = "Decided by vote: " + VoteRuleText() + ". Joining after the vote: no reward, no loss. In a level you can also hold the call-out key to accept.";
            }
            var mine = RunShape.MyOwed();
            if (mine.Count > 0)
            {
                // Only the oldest owed milestone gets a card. "asked" stays true only while the
                // player has already asked for this milestone and fewer than 10
                // seconds have passed.
                int ms = mine[0]; bool asked = _rsAsked.Contains(ms) && Time.unscaledTime - _rsAskedAt < 10f;
                int scr = RunShape.PayoutFor(ms);
                var c = NewCard();
                c.Id = "milestone"; c.Kind = "Milestone reward"; c.Icon = "loot"; c.Col = new Color(1f, 0.82f, 0.3f);
                c.Anchor = "milestone"; c.Personal = true; c.Mine = true;
                // Any further owed milestones only raise a count in the title; three owed give
                // "Milestone N reward (+2)".
                c.Title = "Milestone " + ms + " reward" + (mine.Count > 1 ? " (+" + (mine.Count - 1) + ")" : "");
                c.Deadline = inLevel ? "Pick it in the truck or shop" : "Yours to pick";
                // An empty reason means the player can choose now. In a level the truck/shop note
                // wins over the host wait.
                string why = inLevel ? "Pick it in the truck or the shop." : asked ? "Waiting for the host." : "";
                // An option is enabled exactly when why is empty; otherwise why becomes the toast
                // that CastVote shows on click.
                NewOpt(c, "A Unique", "Legendary, for a slot you lack", "<b>A Unique (Legendary)</b>\nA random Unique for one of your gear slots (one you don't have yet). The payout is gone once you take it.", false, why == "", why);
                NewOpt(c, scr + " " + Scrap.Short, "Paid now", "<b>" + scr + " " + Scrap.Short + "</b>\nPaid now. The Unique is gone once you take it.", false, why == "", why);
                c.Rules = "Your own choice - not a vote. One of the two; the other is gone once you pick.";
            }
            if (s.VoteFor != 0 && s.VoteOptions.Length > 0)
            {
                // A season vote reuses the same card slot but asks whether to end the run, so its
                // names come from Season instead of the boon table.
                bool sv = Season.IsSeasonVote(s.VoteFor);
                var c = NewCard();
                c.Id = "run"; c.Kind = sv ? "Run vote" : "Boon vote"; c.Icon = sv ? "risk" : "support";
                c.Col = sv ? new Color(1f, 0.82f, 0.3f) : new Color(0.6f, 0.9f, 1f);
                // Mine marks the card as needing this player while they have no vote recorded
                // (MyVote below 0).
                c.Anchor = "boon"; c.Mine = RunShape.MyVote < 0;
                c.Title = sv ? "End the run, or keep going?" : "Team boon (" + (s.VoteFrom != "" ? s.VoteFrom : "milestone " + s.VoteFor) + ")";
                c.Deadline = "Closes when the next level starts"; c.Votes = s.Votes;
                c.Voters = Mathf.Max(1, s.Voters); c.By = s.BoonBy;
                // At most three options are shown. The option that equals MyVote is flagged as the
                // player's, which CastVote treats as a no-op click.
                for (int i = 0; i < s.VoteOptions.Length && i < 3; i++)
                {
                    var o = s.VoteOptions[i]; var bd = RunShape.Boon(o);
                    var head = sv ? Season.OptionName(o) : (bd?.name ?? o);
                    // The rarity is clamped to 0–2 so an out-of-range value still picks a valid
                    // BoonRarityNames entry.
                    var hover = sv ? "" : bd != null ? BoonRarityNames[Mathf.Clamp(bd.rarity, 0, 2)] + " · " + StripRich(bd.desc) : "";
                    // Boon and run votes can't be cast during a level, so every option is disabled
                    // there with the truck/shop reason.
                    NewOpt(c, head, hover, VoteLine(s.VoteFor, o), RunShape.MyVote == i, !inLevel, "Votes are cast in the truck or the shop.");
                }
                c.Rules = sv ? "Decided when everyone has voted, or when the next level starts. A tie, or nobody voting, keeps the run going (Endless)."
                    : "One boon for the whole team, for the rest of the run. Decided when everyone has voted, or when the next level starts; a tie is settled at random.";
            }
            // The route card appears only while a route for an upcoming level is open and
            // undecided, there is a real choice (two or more options), and the player is outside a
            // level.
            if (Routes.On && s.RouteFor >= 0 && s.RouteOptions.Length > 1 && s.RouteChosen < 0 && !inLevel)
            {
                var c = NewCard();
                c.Id = "route"; c.Kind = "Route vote"; c.Icon = "mobility"; c.Col = new Color(0.55f, 0.9f, 0.75f);
                c.Anchor = "route"; c.Mine = RunShape.MyRouteVote < 0;
                // RouteFor is zero-based, so RouteFor 0 is shown as "level 1".
                c.Title = "Route for level " + (s.RouteFor + 1); c.Deadline = "Closes when the level starts";
                c.Votes = s.RouteVotes; c.Voters = voters; c.By = s.RouteBy;
                for (int i = 0; i < s.RouteOptions.Length && i < 4; i++)
                {
                    var o = s.RouteOptions[i];
                    string head, hover;
                    // "safe" and "expedition" have fixed texts. Any other id is split by
                    // Routes.Parse into two parts, and "?" is shown for a part that doesn't
                    // resolve.
                    if (o == "safe") { head = "Safe Route"; hover = "No risk, no extra reward"; }
                    else if (o == "expedition") { head = "Expedition"; hover = StripRich("<b>Expedition</b>\n<color=#ff9a8a>Risk: monsters +20%, haul goal +10%</color>\n<color=#73ff66>Reward: 40% more valuables and twice the research samples</color>").Replace('\n', ' '); }
                    else { var (mm, rr) = Routes.Parse(o); head = mm?.name ?? "?"; hover = (mm?.risk ?? "?") + " · Reward: " + (rr?.name ?? "?"); }
                    // Route options are always enabled, since the card only exists outside levels.
                    NewOpt(c, head, hover, Routes.Text(o), RunShape.MyRouteVote == i, true, "");
                }
                c.Rules = "Decided when everyone has voted, or when the next level starts. No votes = Safe; a tie goes to the safer route.";
            }
            // The heat card needs an open heat offer with at least two entries (for example a card
            // plus "skip") and is only shown outside levels.
            if (Heat.On && s.HeatFor != 0 && s.HeatOffer.Length > 1 && !inLevel)
            {
                var c = NewCard();
                c.Id = "heat"; c.Kind = "Heat vote"; c.Icon = "monster"; c.Col = new Color(1f, 0.55f, 0.3f);
                c.Anchor = "heat"; c.Mine = RunShape.MyHeatVote < 0;
                c.Title = "Heat " + s.Heat + ": raise it?"; c.Deadline = "Closes when the next level starts";
                c.Votes = s.HeatVotes; c.Voters = voters; c.By = s.HeatBy;
                for (int i = 0; i < s.HeatOffer.Length && i < 6; i++)
                {
                    // "skip" has no heat card, so its hover says the heat level stays where it is
                    // instead of showing a "+N heat" bonus.
                    var o = s.HeatOffer[i]; var h = o == "skip" ? null : Heat.Card(o);
                    var hover = h == null ? "Heat stays at " + s.Heat : "+" + h.heat + " heat · " + StripRich(h.desc);
                    NewOpt(c, Heat.Name(o), hover, Heat.Text(o), RunShape.MyHeatVote == i, true, "");
                }
                c.Rules = "A card stays all run; more heat pays more haul Scrap and luck. Decided when everyone has voted, or when the next level starts. No votes or a tie = Skip.";
            }
            // Crew drills and sponsors are only offered outside levels with Research on, and each
            // gets its own card when it has an open offer.
            if (!inLevel && Research.On)
            {
                var cs = ResearchCrew.Cur;
                if (cs.DrillFor != 0 && cs.DrillOffer.Length > 0)
                {
                    var c = NewCard();
                    c.Id = "drill"; c.Kind = "Crew drill"; c.Icon = "support"; c.Col = DrillCol;
                    c.Anchor = "drill"; c.Mine = ResearchCrew.MyDrillVote < 0;
                    c.Title = "Crew level " + cs.DrillFor + ": a crew drill";
                    c.Deadline = "Closes when the next level starts"; c.Votes = cs.DrillVotes; c.Voters = voters; c.By = cs.DrillBy;
                    // If DrillDef doesn't resolve, the raw drill id is used as the name and the
                    // hover is left empty.
                    for (int i = 0; i < cs.DrillOffer.Length && i < 4; i++)
                    { var d = ResearchCrew.DrillDef(cs.DrillOffer[i]); NewOpt(c, d?.Name ?? cs.DrillOffer[i], d != null ? StripRich(d.Desc) : "", CrewOptionText(true, cs.DrillOffer[i]), ResearchCrew.MyDrillVote == i, true, ""); }
                    c.Rules = "The drill is a team rule for the rest of the run. Decided when everyone has voted, or when the next level starts; a tie or no votes is settled at random.";
                }
                // The sponsor vote is open only while no sponsor is set; once one is chosen this
                // card disappears.
                if (cs.Sponsor == "" && cs.SponsorOffer.Length > 0)
                {
                    var c = NewCard();
                    c.Id = "sponsor"; c.Kind = "Sponsor vote"; c.Icon = "loot"; c.Col = SponsorCol;
                    c.Anchor = "sponsor"; c.Mine = ResearchCrew.MySponsorVote < 0;
                    c.Title = "The run's sponsor"; c.Deadline = "Closes when the next level starts";
                    c.Votes = cs.SponsorVotes; c.Voters = voters; c.By = cs.SponsorBy;
                    // The sponsor hover shows its goal scaled to the current voter count through
                    // TargetFor.
                    for (int i = 0; i < cs.SponsorOffer.Length && i < 4; i++)
                    { var id = cs.SponsorOffer[i]; NewOpt(c, ResearchCrew.SponsorName(id), StripRich(ResearchCrew.SponsorGoal(id, ResearchCrew.TargetFor(id, voters))), CrewOptionText(false, id), ResearchCrew.MySponsorVote == i, true, ""); }
                    c.Rules = "The sponsor's goal runs all run and pays at the end (half at half way). Decided when everyone has voted, or when the next level starts; a tie or no votes is settled at random.";
                }
            }
        }
        /// <summary>
        /// Applies a click on option opt of card c: it checks the option, then dispatches on the
        /// card id to the matching vote or confirm dialog.
        /// </summary>
        void CastVote(VCard c, int opt)
        {
            // Out-of-range indexes are ignored; this can happen if the card was rebuilt with fewer
            // options.
            if (opt < 0 || opt >= c.Opts.Count) return;
            var o = c.Opts[opt];
            // A disabled option gives feedback instead of a vote: its reason as a toast when there
            // is one, plus an error sound.
            if (!o.Enabled) { if (o.Why != "") Toast(o.Why, Color.gray, 3f); MenuSound(UiSound.Error); return; }
            // Clicking the option already chosen does nothing, so the same vote is never sent
            // twice.
            if (o.Mine) return;
            var s = RunShape.Cur;
            switch (c.Id)
            {
                // Option 0 is Accept and option 1 is Decline, in the order the team card adds
                // them.
                case "team": VoteTeam(opt == 0); break;
                case "milestone":
                {
                    // The owed list is read again because it may have changed since the card was
                    // built. The choice only happens once the confirm dialog is accepted.
                    var owed = RunShape.MyOwed();
                    if (owed.Count == 0) return;
                    int ms = owed[0]; int scr = RunShape.PayoutFor(ms);
                    if (opt == 0) AskConfirm("TAKE A UNIQUE?", "A random Unique for one of your gear slots (one you don't have yet).\n\nThe " + scr + " " + Scrap.Short + " payout is gone once you take it.", "Take it", () => TakeMilestone(ms, 0));
                    else AskConfirm("TAKE THE PAYOUT?", scr + " " + Scrap.Short + " now.\n\nThe Unique is gone once you take it.", "Take it", () => TakeMilestone(ms, 1));
                    // Milestone picks return early, so they don't play the confirm sound or
                    // invalidate the cards; that waits for TakeMilestone after confirmation.
                    return;
                }
                // The local vote is stored before it is sent, so the card shows the choice right
                // away without waiting for the network.
                case "run": Notices.ActedOn("boon"); RunShape.MyVote = opt; Net.SendBoonVote(s.VoteFor, opt); break;
                case "route": Notices.ActedOn("route"); RunShape.MyRouteVote = opt; Net.SendRouteVote(s.RouteFor, opt); break;
                case "heat": Notices.ActedOn("heat"); RunShape.MyHeatVote = opt; Net.SendHeatVote(s.HeatFor, opt); break;
                // Crew votes share one send call: kind 0 is a drill, tied to its crew level, and
                // kind 1 is the sponsor, which has no level and sends 0.
                case "drill": ResearchCrew.MyDrillVote = opt; Net.SendCrewVote(0, ResearchCrew.Cur.DrillFor, opt); break;
                case "sponsor": ResearchCrew.MySponsorVote = opt; Net.SendCrewVote(1, 0, opt); break;
                default: return;
            }
            // int.MinValue differs from any previous signature, so the next BuildVoteCards
            // rebuilds unless VoteSig itself returns that value.
            _vSig = int.MinValue;   // re-tally on the next draw
            MenuSound(UiSound.Confirm);
        }
        /// <summary>
        /// Two phases per level, the shop/truck and then the level: level 3 outside gives 6 and
        /// inside gives 7.
        /// </summary>
        static int VotePhase { get { return RunInfo.LevelIndex * 2 + (Game.InLevel() ? 1 : 0); } }
        void NoteVoteResult(string text, string detail)
        {
            _voteResults.Add(new VResult { Text = text, Detail = detail, Phase = VotePhase });
            // The history is capped at 10 entries by dropping the oldest entry.
            if (_voteResults.Count > 10) _voteResults.RemoveAt(0);
            _vSig = int.MinValue;
        }
        // A run vote just decided: record what won, and who picked it.
        void NoteRunShapeResults(RunShape.State old, RunShape.State s)
        {
            try
            {
                // A route result is noted only when the same route vote went from open to decided
                // with a valid index. The tally is read from the old state, which still holds the
                // ballots.
                if (old.RouteFor >= 0 && old.RouteChosen < 0 && s.RouteFor == old.RouteFor
                    && s.RouteChosen >= 0 && s.RouteChosen < s.RouteOptions.Length)
                    NoteVoteResult("Route: " + RouteShort(s.RouteOptions[s.RouteChosen]),
                        Routes.Text(s.RouteOptions[s.RouteChosen]) + Tally(old.RouteBy, old.RouteOptions, Routes.Name));
                // A heat vote closed when HeatFor drops to 0. If HeatCards grew, the newest card
                // is the winner; otherwise the vote was skipped.
                if (old.HeatFor != 0 && s.HeatFor == 0)
                {
                    var picked = s.HeatCards.Length > old.HeatCards.Length ? s.HeatCards[s.HeatCards.Length - 1] : "";
                    // If the picked card doesn't resolve, the title falls back to +1.
                    NoteVoteResult(picked == "" ? "Heat: skipped" : "Heat: " + Heat.Name(picked) + " (+" + (Heat.Card(picked)?.heat ?? 1) + ")",
                        (picked == "" ? "Heat stays at " + s.Heat + "." : Heat.Card(picked)?.desc ?? "") + Tally(old.HeatBy, old.HeatOffer, Heat.Name));
                }
                // A change of VoteFor means the boon or season vote was decided. For a season
                // vote, s.Complete tells whether the team ended the run.
                if (old.VoteFor != 0 && s.VoteFor != old.VoteFor)
                {
                    if (Season.IsSeasonVote(old.VoteFor))
                        NoteVoteResult(s.Complete ? "Run: end it" : "Run: keep going (Endless)",
                            (s.Complete ? "The team chose to end the run." : "Endless: the run goes on.") + Tally(old.BoonBy, old.VoteOptions, Season.OptionName));
                    else
                    {
                        // The winning boon is the one just added to Boons. If nothing was added,
                        // nothing is noted for this vote.
                        var b = RunShape.Boon(s.Boons.Length > old.Boons.Length ? s.Boons[s.Boons.Length - 1] : "");
                        if (b != null)
                            NoteVoteResult("Boon: " + b.name, b.desc + Tally(old.BoonBy, old.VoteOptions, BoonName));
                    }
                }
            }
            catch (Exception e) { UiDiag.Error(e); }
        }
        // Crew votes: drills and sponsor, should have results to show.
        void NoteCrewResults(ResearchCrew.State old, ResearchCrew.State s)
        {
            try
            {
                // A drill result needs the drill vote to have closed and the drill list to have
                // grown; the newest entry is the winner.
                if (old.DrillFor != 0 && s.DrillFor == 0 && s.Drills.Length > old.Drills.Length)
                {
                    var pic = s.Drills[s.Drills.Length - 1];
                    // If DrillDef returns null, the null description joins as an empty string, so
                    // only the tally remains.
                    NoteVoteResult("Crew drill: " + ResearchCrew.DrillName(pic), ResearchCrew.DrillDef(pic)?.Desc + Tally(old.DrillBy, old.DrillOffer, ResearchCrew.DrillName));
                }
                // The sponsor result is noted on the change from no sponsor to one, using the
                // offer and ballots from before the decision.
                if (old.Sponsor == "" && s.Sponsor != "")
                    NoteVoteResult("Sponsor: " + ResearchCrew.SponsorName(s.Sponsor), s.SponsorLine + Tally(old.SponsorBy, old.SponsorOffer, ResearchCrew.SponsorName));
            }
            catch (Exception e) { UiDiag.Error(e); }
        }
        // Team contract accept or decline
        void NoteTeamResult(int before, int state)
        {
            // Only the first change away from 0 (undecided) is recorded, so a later change of
            // state can't log a second result.
            if (before != TeamContracts.Voting || state == TeamContracts.Voting || _tcDef == null) return;
            // States 1 and 2 both count as accepted; any other nonzero state is shown as declined.
            bool accepted = state == TeamContracts.Accepted || state == TeamContracts.Success;
            NoteVoteResult("Team contract: " + _tcDef.name + " " + (accepted ? "accepted" : "declined"),
                TeamContracts.Goal(_tcDef, _tcTarget) + "\n" + (TeamVoters() != "" ? TeamVoters() : ""));
        }
        /// <summary>
        /// Uses the same fixed names as the route card. Other routes use the first part of
        /// Routes.Parse, or Routes.Name when that part doesn't resolve.
        /// </summary>
        static string RouteShort(string o) { return o == "safe" ? "Safe Route" : o == "expedition" ? "Expedition" : (Routes.Parse(o).Item1?.name ?? Routes.Name(o)); }
        /// <summary>
        /// Builds the "Votes:" suffix from (voter, option) pairs: either a plain count, or for each
        /// option the number of votes and the voters' names.
        /// </summary>
        static string Tally(int[] by, string[] options, Func<string, string> name)
        {
            // Fewer than two entries means not even one full pair, so no tally line is added.
            if (by.Length < 2) return "";
            var t = new StringBuilder("\n\n<color=#9a9ca0>Votes:</color> ");
            bool named = false;
            // The check stops at the first vote with an option index of 0 or more. When every
            // index is negative, only the ballot count is given, e.g. [3,-1,5,-1] gives "2 cast".
            for (int v = 1; v < by.Length; v += 2) if (by[v] >= 0) { named = true; break; }
            if (!named) return t.Append((by.Length / 2) + " cast").ToString();
            for (int o = 0; o < options.Length; o++)
            {
                var who = new List<string>();
                // Pairs are matched by option index. [3,0,5,1] with options a and b gives "a 1
                // (name of 3) · b 1 (name of 5)".
                for (int v = 0; v + 1 < by.Length; v += 2) if (by[v + 1] == o) who.Add(ClassClaims.NameOf(by[v]));
                if (who.Count == 0) continue;
                // The header alone is 32 characters, so the separator is only written after at
                // least one option entry.
                if (t.Length > 40) t.Append(" · ");
                t.Append(name(options[o]) + " " + who.Count + " (" + string.Join(", ", who) + ")");
            }
            return t.ToString();
        }
        // Votes tab: proposals and decisions as cards. Team proposals that are
        // still avoidable go first (they lose power when the level starts),
        // then what the host owes you
        void DrawVotesTab(Rect area)
        {
            BuildVoteCards();
            // _vtPinSeen is cleared only on Repaint, so a pin is only dropped after a full draw
            // pass has failed to find its card.
            bool draws = Event.current.type == EventType.Repaint;
            if (draws) _vtPinSeen = false;
            if (_padMode) _vtPin = "";
            // An outside request to show a card is used once: it pins that card unless pad mode is
            // on, then it is cleared.
            if (_voteSel != "") { if (!_padMode) _vtPin = "card:" + _voteSel; _voteSel = ""; }
            // Newest first, anything from this level or the one before it
            var shownResults = _vShownResults; shownResults.Clear();
            int phase = VotePhase;
            // At most four results are shown, newest first, from this phase or the one just before
            // it: at phase 7 (inside level 3), results from phase 6, the shop before it, still
            // show.
            for (int v = _voteResults.Count - 1; v >= 0 && shownResults.Count < 4; v--)
                if (_voteResults[v].Phase >= phase - 1) shownResults.Add(_voteResults[v]);
            float oneLine = LineH(_smallLine), twoLines = LineH(_bodyB), resRow = oneLine + 8f;
            float resH = shownResults.Count > 0 ? LineH(_metaB) + 4f + shownResults.Count * (resRow + 4f) : 0f;
            var footer = new Rect(area.x, area.yMax - resH, area.width, resH);
            // With results present, the card area leaves a 16-pixel gap above the footer; the
            // height never goes below zero.
            var body = new Rect(area.x, area.y, area.width, Mathf.Max(0f, area.height - (resH > 0f ? resH + 16 : 0)));
            if (shownResults.Count > 0) DrawVoteResults(footer, shownResults);
            if (_vCards.Count == 0)
            {
                EmptyState(body, "list", "No votes right now",
                    "Votes appear in the shop and between levels: the route, heat and boons, crew drills and sponsors, and team contracts at the start of a level.");
                // A pin whose card wasn't drawn during this repaint points at a vote that no
                // longer exists, so it is cleared.
                if (draws && _vtPin != "" && !_vtPinSeen) _vtPin = "";
                ShowDetail(TabDetail("No votes", "Open votes show here when they start."));
                return;
            }
            // Two columns when the box is wide enough to read columns.
            int cols = body.width >= 676f ? 2 : 1; float gap = 16f; bool twoLine = true;
            // Layout falls back step by step until the grid fits: gap 16 to 8, then single-line
            // options, then one column if that alone fits, and scrolling only as a last resort.
            float totalH = GridH(body.width, cols, gap, twoLine);
            if (totalH > body.height) { gap = 8f; totalH = GridH(body.width, cols, gap, twoLine); }
            if (totalH > body.height) { twoLine = false; totalH = GridH(body.width, cols, gap, twoLine); }
            if (totalH > body.height && cols == 2 && GridH(body.width, 1, gap, false) <= body.height) { cols = 1; totalH = GridH(body.width, 1, gap, false); }
            bool scroll = totalH > body.height;
            // When scrolling, the content width comes from ScrollW instead of the full body, and
            // the card width splits it evenly after the gaps.
            float contentW = scroll ? ScrollW(body) : body.width, cardW = (contentW - (cols - 1) * gap) / cols, x = body.x, y = body.y;
            if (scroll)
            {
                _voteScroll = BeginScroll(ScrollVotes, body, _voteScroll, new Rect(0, 0, contentW, totalH));
                // Inside the scroll view positions are relative to its content rectangle, so
                // drawing starts at the origin.
                x = 0f; y = 0f;
            }
            // Rows, each as tall as its tallest card
            for (int i = 0; i < _vCards.Count; i += cols)
            {
                float rowH = 0f;
                // Each row uses the height of its tallest card, the same rule GridH uses, so the
                // drawn grid matches the measured totalH.
                for (int c = i; c < i + cols && c < _vCards.Count; c++) rowH = Mathf.Max(rowH, CardHeight(_vCards[c], cardW, twoLine));
                for (int c = i; c < i + cols && c < _vCards.Count; c++)
                    DrawVoteCard(new Rect(x + (c - i) * (cardW + gap), y, cardW, rowH), c, twoLine);
                y += rowH + gap;
            }
            if (scroll) EndScroll();
            if (draws && _vtPin != "" && !_vtPinSeen) _vtPin = "";
            ShowDetail(TabDetail("Point at a vote", "Every option in full, the rules, who voted for what - and the Vote buttons. Click a vote to keep it here."));
        }
        // How tall the card grid is for a column count, gap and option line mode.
        float GridH(float width, int cols, float gap, bool shortLines)
        {
            // Only called with at least one card. The trailing gap is removed, so for 3 cards in 2
            // columns the height is row1 + gap + row2.
            float cw = (width - (cols - 1) * gap) / cols, h = 0f;
            for (int i = 0; i < _vCards.Count; i += cols)
            {
                float rowH = 0f;
                for (int c = i; c < i + cols && c < _vCards.Count; c++)
                    rowH = Mathf.Max(rowH, CardHeight(_vCards[c], cw, shortLines));
                h += rowH + gap;
            }
            return h - gap;
        }
        // True when all options (up to four) fit side by side in one row.
        bool OptsInRow(VCard c, float inner)
        {
            int n = c.Opts.Count;
            if (n == 0 || n > 4) return false;
            // Columns have 4 pixels between them: an inner width of 400 with 3 options gives
            // (400-8)/3 ≈ 130.7 each.
            float cw = (inner - (n - 1) * 4f) / n;
            // Each name, plus 16 of padding and one small line height, must fit its column, or the
            // options are stacked instead.
            foreach (var o in c.Opts) if (TextW(o.Name, _metaB) + 16 + LineH(_smallLine) > cw) return false;
            return cw >= 96f;   // columns narrower than this read worse than rows
        }
        // How tall a card draws at width w (matches DrawVoteCard's layout math)
        float CardHeight(VCard c, float w, bool shortLines)
        {
            // The inner width matches DrawVoteCard's inW (8 pixels of padding each side plus 3),
            // so both choose the same option layout.
            float inner = w - 16 - 3, oneLine = LineH(_smallLine), twoLines = LineH(_bodyB), resRow = LineH(_metaB);
            // In a row, the option height is one button, with an extra small line when shortLines
            // is on. Stacked, each option takes oneLine+12 minus the last 4-pixel gap, and the
            // extra 4 pixels after the stack are added back through the +8 below.
            float rows = OptsInRow(c, inner)
                ? 8 + resRow + (shortLines ? oneLine : 0f)
                : c.Opts.Count * (oneLine + 8 + 4) - 4;
            // Adds up top and bottom padding, the header, the deadline row, the options with the 8
            // after them, and the tally row, which is as tall as a small line or an icon,
            // whichever is larger.
            return 16 + twoLines + 4 + oneLine + 8 + rows + 8 + Mathf.Max(oneLine, IconSz);
        }
        /// <summary>
        /// Rounded to whole pixels so voter icons line up with the pixel grid.
        /// </summary>
        float IconSz { get { return Mathf.Round(LineH(_smallLine)); } }
        // One card: header (icon + kind + title), deadline row, a button per
        // option, and who-voted-what.
        void DrawVoteCard(Rect r, int index, bool shortLines)
        {
            var c = _vCards[index];
            string target = "card:" + c.Id;
            float oneLine = LineH(_smallLine), twoLines = LineH(_bodyB), resRow = LineH(_metaB);
            float inX = r.x + 8 + 3, inW = r.width - 16 - 3, rightX = inX + inW;
            // Hover and pinning only react to the header and deadline rows, so the option buttons
            // below handle their own clicks.
            bool hover = VtItem(new Rect(r.x, r.y, r.width, 8 + twoLines + 4 + oneLine + 4), target, _vSig, 0, index, -1, out bool curious);
            bool pinned = _vtPin == target;
            Card(r, pinned, hover && !pinned, false, c.Col);
            if (curious) MenuSound(UiSound.Error);
            // Header
            float iconSz = Mathf.Round(twoLines * 0.8f);
            DrawIcon(new Rect(inX, r.y + 8 + (twoLines - iconSz) / 2, iconSz, iconSz), c.Icon, c.Col);
            string kindText = c.Kind.ToUpperInvariant();
            // The kind label is capped at 40% of the inner width and cut to fit.
            float kindW = Mathf.Min(TextW(kindText, _metaB), inW * 0.4f);   // the title keeps at least 60%
            ShadowLabel(new Rect(rightX - kindW, r.y + 8 + (twoLines - resRow) / 2, kindW + 2, resRow + 2), Fit(kindText, _metaB, kindW + 1), _metaB, c.Col);
            float titleX = inX + iconSz + 8, titleW = rightX - kindW - 8 - titleX;
            ShadowLabel(new Rect(titleX, r.y + 8, titleW, twoLines + 2), Fit(c.Title.ToUpperInvariant(), _bodyB, titleW), _bodyB, TextMain);
            // Deadline / how close to decided
            float sy = r.y + 8 + twoLines + 4;
            // Only the team contract uses the live countdown, shown in whole seconds and never
            // below 0.
            string when = c.Deadline == "countdown" ? "Closes in " + Mathf.Max(0f, _tcVoteEnd - Time.time).ToString("0") + "s" : c.Deadline;
            // Personal cards say "Waiting for you", and shared votes still missing this player's
            // vote say their vote is needed.
            string waiting = c.Mine ? (c.Personal ? "Waiting for you" : "Your vote is needed") : "";  // needs an answer
            float waitW = waiting != "" ? TextW(waiting, _metaB) : 0f;
            Label(new Rect(inX, sy, inW - (waitW > 0 ? waitW + 8 : 0), oneLine + 2), Fit(when, _smallLine, inW - (waitW > 0 ? waitW + 8 : 0)), _smallLine);
            if (waiting != "") ShadowLabel(new Rect(rightX - waitW, sy, waitW + 2, oneLine + 2), waiting, _metaB, StPend);
            sy += oneLine + 8;
            // Options
            Rect firstOpt = Rect.zero; int clicked = -1;
            // Must make the same choice as CardHeight, or the options would overflow the card or
            // leave empty space.
            if (OptsInRow(c, inW))
            {
                int n = c.Opts.Count;
                // The row height matches CardHeight's in-row case: 8 + resRow, plus one small line
                // when shortLines is on.
                float cw = (inW - (n - 1) * 4f) / n, rowH = 8 + resRow + (shortLines ? oneLine : 0f);
                for (int o = 0; o < n; o++)
                {
                    var or = new Rect(inX + o * (cw + 4f), sy, cw, rowH);
                    if (o == 0) firstOpt = or;
                    if (DrawVoteOption(or, c, index, o, true, shortLines)) clicked = o;
                }
                sy += rowH + 8;
            }
            else
            {
                // Stacked options take one small line plus 8 pixels each, with 4 pixels between
                // them, matching CardHeight's stacked case.
                float oh = oneLine + 8;
                for (int o = 0; o < c.Opts.Count; o++)
                {
                    var or = new Rect(inX, sy, inW, oh);
                    if (o == 0) firstOpt = or;
                    if (DrawVoteOption(or, c, index, o, false, shortLines)) clicked = o;
                    sy += oh + 4;
                }
                sy += 4;
            }
            // Highlight while an answer is needed, then the vote count and voters
            if (c.Anchor != "" && c.Mine) NoticeHighlight(c.Anchor, r, firstOpt);
            // Personal cards aren't votes, so they show no count and no voter icons.
            if (!c.Personal)
            {
                string tally = c.Votes + "/" + c.Voters + " voted";
                float tallyW = TextW(tally, _metaB);
                ShadowLabel(new Rect(inX, sy, tallyW + 2, oneLine + 2), tally, _metaB, TextMain);
                DrawVoterIcons(new Rect(inX + tallyW + 8, sy, rightX - inX - tallyW - 8, IconSz), c, -1);
            }
            // The vote is cast after the whole card has been drawn, so the rest of the card uses
            // the state it started with, and the rebuild happens on the next BuildVoteCards call.
            if (clicked >= 0) CastVote(c, clicked);
        }
    }
}
