/*
 * Holds the team-layer pieces of the runtime: the team contract's HUD lines and vote box, class
 * synergy multipliers, dead players' call-outs, the synergy list and the end-of-run highlights
 * card. The team contract UI reads shared fields (_tcDef, _tcLevel, _tcState, _tcVoted) and hides
 * anything tagged with another level index. Call-outs flow from TryCallOut through Net.SendCallOut
 * and OnCallOut into _callOuts, which DrawCallOuts prunes each frame. Highlights pass from
 * ShowHighlights into _cardWaiting, and TickHighlightsCard promotes them to _card once the shop
 * level is up. OnLevelStartTeam resets the per-level state of all of these.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Appends team lines to the caller's list: an active curse first, then, only for a live
        /// contract of this level, a state-coloured header, the goal while voting or accepted, the
        /// haul once voting is over and a vote prompt while voting.
        /// </summary>
        private void TeamContractHudLines(List<(string, Color)> lines)
        {
            string curse = TeamContracts.CurseNow;
            // The curse line sits before the contract gate, so a curse shows even when there is no
            // team contract.
            if (curse != "")
                lines.Add(("CURSED: " + curse.ToUpperInvariant() + " - " + TeamContracts.CurseDesc(curse).ToUpperInvariant(), new Color(1f, 0.45f, 0.4f)));
            // A contract whose _tcLevel differs from the current index belongs to an earlier level
            // and is hidden. Declined ones leave the HUD, though the box below still shows them.
            if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || _tcState == TeamContracts.Declined) return;
            Color rule = new Color(1f, 0.8f, 0.35f);
            string head;
            // Declined already returned above, so every state other than Voting, Accepted and
            // Success gets the failed header.
            switch (_tcState)
            {
                case TeamContracts.Voting: head = "TEAM: " + _tcDef.name.ToUpperInvariant() + "  (" + TeamVoteCount().ToUpperInvariant() + ")"; break;
                // An accepted contract is marked "NOT IN IT" when IsTeamParticipant is false,
                // which the box text explains as having joined after the vote.
                case TeamContracts.Accepted: head = "TEAM: " + _tcDef.name.ToUpperInvariant() + (IsTeamParticipant() ? "" : "  (NOT IN IT)"); break;
                case TeamContracts.Success: head = "[done] TEAM: " + _tcDef.name.ToUpperInvariant(); break;
                default: head = "[failed] TEAM: " + _tcDef.name.ToUpperInvariant(); break;
            }
            // Grey for failed, green for success, and the amber rule colour for voting and
            // accepted.
            lines.Add((head, _tcState == TeamContracts.Failed ? new Color(0.6f, 0.6f, 0.6f) : _tcState == TeamContracts.Success ? new Color(0.6f, 1f, 0.6f) : rule));
            if (_tcState == TeamContracts.Voting || _tcState == TeamContracts.Accepted)
                lines.Add((TeamContracts.Goal(_tcDef, _tcTarget).ToUpperInvariant(), new Color(0.95f, 0.85f, 0.6f)));
            string haul = TeamHaulLine();
            // The haul is left off the HUD while voting, although the box body does show it then.
            if (haul != "" && _tcState != TeamContracts.Voting)
                lines.Add((_tcDef.name.ToUpperInvariant() + ": " + haul.ToUpperInvariant(), rule));
            // After the local vote goes out the prompt becomes "VOTE SENT". The key label comes
            // from the configured call-out key.
            if (_tcState == TeamContracts.Voting)
                lines.Add((_tcVoted ? "VOTE SENT" : "HOLD [" + KeyLabel(Plugin.Cfg.CallOutKey.Value) + "] TO ACCEPT, OR CONTRACTS TAB", rule));
        }

        /// <summary>
        /// Builds the box's rich text: goal and optional giver, reward and stakes scaled by
        /// _tcScale, then status, voters and, while voting, who is still awaited. It reads _tcDef
        /// without a null check, and both of its callers gate on _tcDef first.
        /// </summary>
        private string TeamBoxBody()
        {
            var def = _tcDef;
            string status;
            switch (_tcState)
            {
                // Board votes close at level start. Otherwise the seconds left until _tcVoteEnd
                // are clamped at zero and shown with no decimals, so 12.4 s left reads "12s".
                case TeamContracts.Voting: status = "VOTING: " + TeamVoteCount() + "  ·  " + (_tcBoardVote ? "closes when the level starts" : $"{Mathf.Max(0f, _tcVoteEnd - Time.time):0}s left") + "  ·  " + VoteRuleText(); break;
                case TeamContracts.Accepted: status = IsTeamParticipant() ? "ACCEPTED - you're in" : "ACCEPTED - you joined after the vote: no reward, no loss"; break;
                case TeamContracts.Success: status = "<color=#73ff66>COMPLETE</color>"; break;
                case TeamContracts.Failed: status = "<color=#ff6152>FAILED</color>"; break;
                default: status = "<color=#9a9ca0>DECLINED - discarded: no reward, no stakes</color>"; break;
            }
            string haul = TeamHaulLine();
            // The haul is put above the status only in the four listed states, so a declined
            // contract never shows it.
            if (haul != "" && (_tcState == TeamContracts.Accepted || _tcState == TeamContracts.Voting || _tcState == TeamContracts.Success || _tcState == TeamContracts.Failed))
                status = $"<color=#ffd75a>{haul}</color>\n{status}";
            // A giver lookup that yields null gives an empty name, which also drops the grey
            // parenthesised giver after the goal.
            string giver = ContractBoard.Giver(ContractBoard.TeamGiver(def.id))?.name ?? "";
            return $"<b>{TeamContracts.Goal(def, _tcTarget)}</b>{(giver != "" ? $"  <color=#9a9ca0>({giver})</color>" : "")}\n" +
                   $"<color=#ffb21e>REWARD</color>  {TeamContracts.RewardText(def, _tcScale)} (everyone in it)\n" +
                   $"<color=#ff7a6b>STAKES</color>  {TeamContracts.LossText(def, _tcScale)}\n" +
                   status + (TeamVoters() != "" ? $"\n{TeamVoters()}" : "") +
                   (_tcState == TeamContracts.Voting ? WaitingFor("team", _tcVotes, TeamContracts.Voted) is string hang && hang != "" ? $"\n{hang}" : "" : "");
        }

        /// <summary>
        /// Reserves the box height. The gate, widths and formula must stay identical to
        /// DrawTeamContractBox, or the reserved space and the drawn box drift apart. It returns 0
        /// when the box will not draw.
        /// </summary>
        private float TeamBoxH(float w)
        {
            if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || (!Game.InLevel() && !Game.ClassSelectionOpen())) return 0f;
            // The button column is at least 160 wide, or wider when "> DECLINE" in the button
            // style plus 24 padding needs more.
            float acceptW = Mathf.Max(160f, TextW("> DECLINE", _btn) + 24f);
            // Buttons appear only while voting and before the local player has voted. Otherwise
            // the body takes the full width.
            bool votable = TeamVoting && !_tcVoted;
            // For example, w = 600 with a 160-wide column gives a body width of 600 - 24 - 168 =
            // 408.
            float bodyW = w - 24f - (votable ? acceptW + 8f : 0f);
            // The max keeps the two stacked buttons (24 + 2·BtnH + 8) inside the box even when the
            // body text is short.
            return Mathf.Max(24f + LineH(_h2) + 4f + TextH(TeamBoxBody(), _small, bodyW), votable ? 24f + 2f * BtnH + 8f : 0f);
        }

        /// <summary>
        /// Draws the box at y and returns the y below it, box height plus a 16 gap. When gated out
        /// it returns y unchanged and takes no space.
        /// </summary>
        private float DrawTeamContractBox(Rect area, float y)
        {
            if (_tcDef == null || _tcLevel != RunInfo.LevelIndex || (!Game.InLevel() && !Game.ClassSelectionOpen())) return y;
            var def = _tcDef;
            string body = TeamBoxBody();
            float acceptW = Mathf.Max(160f, TextW("> DECLINE", _btn) + 24f);
            bool votable = TeamVoting && !_tcVoted;
            float bodyW = area.width - 24f - (votable ? acceptW + 8f : 0f);
            float tH = LineH(_h2), bH = TextH(body, _small, bodyW);
            float h = Mathf.Max(24f + tH + 4f + bH, votable ? 24f + 2f * BtnH + 8f : 0f);
            var box = new Rect(area.x, y, area.width, h);
            Color team;
            // The background is the class panel colour tinted 18% toward dark red.
            Fill(box, Color.Lerp(ClassTheme.Cur.Panel, new Color(0.6f, 0.15f, 0.1f), 0.18f));
            // The border colour is assigned inline and reused for the title.
            Border(box, team = new Color(1f, 0.75f, 0.3f), 2f);
            ShadowLabel(new Rect(box.x + PadIn, box.y + PadIn, bodyW, tH + 2f), "TEAM CONTRACT: " + def.name.ToUpperInvariant(), _h2, team, 2f);
            Label(new Rect(box.x + PadIn, box.y + PadIn + tH + 4f, bodyW, bH + 2f), body, _small);
            if (votable)
            {
                // Accept sits top-right and Decline 8 below it, the same 2·BtnH + 8 stack that the
                // height formula reserves.
                var accept = new Rect(box.xMax - PadIn - acceptW, box.y + PadIn, acceptW, BtnH);
                if (Btn(accept, "Accept"))
                    VoteTeam(true);
                if (Btn(new Rect(accept.x, accept.yMax + 8f, acceptW, BtnH), "Decline"))
                    VoteTeam(false);
                // The notice highlight gets the "team" key, the whole box and the Accept rect.
                NoticeHighlight("team", box, accept);
            }
            return y + h + 16f;
        }

        /// <summary>
        /// Extends a class ability's duration: juggernaut with reinforced or gunsmith with
        /// kill_zone gets the synergy value clamped to 0–5 s. Any other class or missing synergy
        /// gets 0.
        /// </summary>
        private float SynergyDuration(PlayerAvatar local, string cls)
        {
            if (cls == "juggernaut" && Synergies.Has(local, "reinforced")) return Mathf.Clamp(Synergies.V("reinforced"), 0f, 5f);
            if (cls == "gunsmith" && Synergies.Has(local, "kill_zone")) return Mathf.Clamp(Synergies.V("kill_zone"), 0f, 5f);
            return 0f;
        }

        /// <summary>
        /// The synergy and research multipliers are multiplied, so 0.8 × 0.9 gives 0.72.
        /// </summary>
        private float SynergyCooldownMult(string cls)
        {
            return SynergyCooldownMultBase(cls) * ResearchCooldownMultC(cls);
        }

        /// <summary>
        /// The cooldown cut is clamped to 30%, so the factor never drops below 0.7. A value of 20
        /// gives 0.8. With no local player, or no matching class and synergy, the factor is 1.
        /// </summary>
        private float SynergyCooldownMultBase(string cls)
        {
            PlayerAvatar local = Game.LocalPlayer();
            if (local == null) return 1f;
            if (cls == "mimic" && Synergies.Has(local, "spare_parts"))
                return 1f - Mathf.Clamp(Synergies.V("spare_parts"), 0f, 30f) / 100f;
            if (cls == "grappler" && Synergies.Has(local, "free_runners"))
                return 1f - Mathf.Clamp(Synergies.V("free_runners"), 0f, 30f) / 100f;
            return 1f;
        }

        private float SynergyHealMult(PlayerAvatar local, PlayerAvatar target)
        {
            // Heal bonuses apply only when the local class is medic.
            if (CurrentId != "medic") return 1f;
            float alt = Mathf.Clamp(ClassStat("medic.alt_triage"), 0f, 80f);
            // Health·100 < max·30 means below 30% of max without dividing. Alt triage wins over
            // the class bonuses below, so alt 40 on a 25/100 target gives 1.4.
            if (alt > 0f && target.playerHealth != null && Game.Health(target.playerHealth) * 100f < Game.MaxHealth(target.playerHealth) * 30f) return 1f + alt / 100f;
            string cls = ClassStats.ClassOf(target);
            if (cls == "juggernaut" && Synergies.Has(local, "frontline_care")) return 1f + Mathf.Clamp(Synergies.V("frontline_care"), 0f, 50f) / 100f;
            // Transfusion takes its percentage from V2, not V, clamped to 50.
            if (cls == "bloodbound" && Synergies.Has(local, "transfusion")) return 1f + Mathf.Clamp(Synergies.V2("transfusion"), 0f, 50f) / 100f;
            return 1f;
        }

        /// <summary>Local class damage taken/dealt - synergy scaling and the research extra-damage perks.</summary>
        private float SynergyDamageMult(PlayerAvatar me)
        {
            // Factors multiply into m, starting from 1. The two class branches cannot both match,
            // so at most one synergy factor applies before research.
            float m = 1f;
            string cls = CurrentId;
            if (cls == "juggernaut" || cls == "brute")
            {
                // Shoulder cuts damage by up to 20%. A value of 15 gives m = 0.85.
                if (Synergies.Has(me, "shoulder")) m *= 1f - Mathf.Clamp(Synergies.V("shoulder"), 0f, 20f) / 100f;
            }
            if (cls == "bloodbound" || cls == "survivor")
            {
                if (Synergies.Has(me, "scar_bond") && me.playerHealth != null)
                {
                    // The max health is floored at 1 so the percentage below cannot divide by
                    // zero.
                    int mh = Mathf.Max(1, Game.MaxHealth(me.playerHealth));
                    // Scar bond applies only below the V2 health percentage. At 25/100 health with
                    // V2 40 it applies, and a V of 10 gives m × 0.9.
                    if (Game.Health(me.playerHealth) * 100f / mh < Synergies.V2("scar_bond")) m *= 1f - Mathf.Clamp(Synergies.V("scar_bond"), 0f, 20f) / 100f;
                }
            }
            // Research: per-fragment extra-damage upgrades bend the same hit.
            m *= ResearchDamageMultC(me, cls);
            // Research is applied last, so research scaling multiplies whatever the synergies
            // left.
            return m;
        }

        /// <summary>Phantom Misdirection: seconds of name shown while a ventriloquist of the same team is talking.</summary>
        private float MisdirectionSeconds()
        {
            PlayerAvatar me = Game.LocalPlayer();
            // It is zero unless the local player is a phantom holding misdirection.
            if (me == null || CurrentId != "phantom" || !Synergies.Has(me, "misdirection")) return 0f;
            foreach (var p in Game.Players())
            {
                // Only other players whose class is ventriloquist are checked. The player's
                // voiceChat object and its isTalking flag are read by name with defaults.
                if (p == null || p == me || ClassStats.ClassOf(p) != "ventriloquist") continue;
                object vc = Game.Get<object>(p, "voiceChat", null);
                if (vc != null && Game.Get<bool>(vc, "isTalking", false))
                    return Mathf.Clamp(Synergies.V("misdirection"), 0f, 3f);
            }
            return 0f;
        }

        /// <summary>Configured Momentum cap for the local scout (+momentum research and the Free Runners partner bonus count).</summary>
        private int MomentumCap()
        {
            // The stat is rounded and clamped to 0–12. A cap of 0 stays 0, because the bonus below
            // needs cap > 0.
            int cap = Mathf.Clamp(Mathf.RoundToInt(_stats[Stat.MomentumMax]), 0, 12);
            PlayerAvatar me = Game.LocalPlayer();
            if (cap > 0 && CurrentId == "scout" && me != null && Synergies.Has(me, "free_runners"))
                cap = Mathf.Min(12, cap + Mathf.RoundToInt(Mathf.Clamp(Synergies.V2("free_runners"), 0f, 3f)));
            return cap;
        }

        // Partner synergies: Not Today re-arms the local survivor's save once after a used revive.
        private void NotTodayOnRevived(PlayerAvatar local)
        {
            // The save is re-armed at most once per level, because _notTodayUsed is only cleared
            // in OnLevelStartTeam.
            if (CurrentId != "survivor" || _notTodayUsed || !Synergies.Has(local, "not_today")) return;
            // The player must have at least one death save from stats, and none left
            // (DeathSavesLeft 0), before the extra save is granted.
            if (Mathf.FloorToInt(_stats[Stat.DeathSaves]) <= 0) return;
            if (DeathSavesLeft > 0) return; // the used revive must be gone first
            _notTodayUsed = true;
            _notTodaySaves = 1;
            Toast("Not Today: Last Stand is ready again", new Color(1f, 0.85f, 0.3f), 3f);
        }

        private void OnLevelStartTeam()
        {
            // Clears per-level survivor, call-out, card and synergy state.
            _notTodaySaves = 0;
            _notTodayUsed = false;
            _callOutsThisDeath = 0;
            _nextCallOut = 0f;
            _callOuts.Clear();
            _callOutSeen.Clear();
            _card = null;
            // With _synSig emptied, the next refresh rebuilds the lines for any non-empty synergy
            // set. An empty set's signature is also empty and correctly leaves no lines.
            _synLines.Clear(); _synSig = "";
            TeamContractLevelReset();
        }

        /// <summary>New death: a fresh allowance of call-outs.</summary>
        public void OnLocalDiedTeam() { _callOutsThisDeath = 0; }

        /// <summary>The dead player's call for help: their corpse head marks the spot for the whole team for a few seconds.</summary>
        private void TryCallOut()
        {
            PlayerAvatar me = Game.LocalPlayer();
            // Call-outs are only for dead players, in a level, with the feature on and no menu,
            // chat, loading or transition in the way.
            if (me == null || _menuOpen || !Plugin.Cfg.CallOuts.Value || !Game.InLevel() || Game.IsLoading() || _transitioning) return;
            if (Game.IsAlive(me) || ChatOpen.Value()) return;
            PlayerDeathHead dh = Game.DeathHead(me);
            if (dh == null) return;
            float now = Time.time;
            int max = Mathf.Clamp(Plugin.Cfg.CallOutMax.Value, 1, 10);
            // The per-death limit is checked before the cooldown, so a player who is out hears
            // that first. The limit is clamped to 1–10.
            if (_callOutsThisDeath >= max) { Toast("No call-outs left until you're revived", Color.gray, 2f); return; }
            if (now < _nextCallOut) { Toast($"Call out again in {_nextCallOut - now:0} s", Color.gray, 1.5f); return; }
            // The count and the cooldown (clamped 3–60 s) are committed before the network send.
            _callOutsThisDeath++;
            _nextCallOut = now + Mathf.Clamp(Plugin.Cfg.CallOutCooldown.Value, 3f, 60f);
            Vector3 pos = dh.transform.position;
            Net.SendCallOut(pos);
            // The local player handles their own call directly as well as sending it. With max 3,
            // the first call reports "2 left".
            OnCallOut(Game.ActorNumber(me), pos);
            Toast($"You called for help ({max - _callOutsThisDeath} left)", new Color(1f, 0.5f, 0.4f), 2f);
        }

        /// <summary>Incoming call (or our own): light the spot and pick up a few seconds later.</summary>
        public void OnCallOut(int actor, Vector3 pos)
        {
            // Handles both remote and local calls.
            if (!Plugin.Cfg.CallOuts.Value || !Game.InLevel() || Game.IsLoading()) return;
            PlayerAvatar who = null;
            foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == actor) { who = p; break; }
            // Unknown actors and living players are ignored.
            if (who == null || Game.IsAlive(who)) return; // they are back up
            float now = Time.time;
            // A 2.5 s per-actor debounce keyed by actor number, which also drops a repeat arriving
            // through another path.
            if (_callOutLast.TryGetValue(actor, out float prev) && now - prev < 2.5f) return;
            _callOutLast[actor] = now;
            // Each actor keeps one entry. When the list is at 10, the oldest entry is dropped
            // before adding, and each entry lasts 6 s.
            _callOuts.RemoveAll(c => c.Actor == actor);
            if (_callOuts.Count >= 10) _callOuts.RemoveAt(0);
            string name = Game.Get<string>(who, "playerName", "?");
            _callOuts.Add(new CallOut { Actor = actor, Name = name, Pos = pos, Until = now + 6f });
            // Remote callers use their peer's flare flag. The local player needs the flare_callout
            // unlock and the account setting enabled. Marked calls get a larger, pale-yellow
            // effect.
            bool mark = who != Game.LocalPlayer() ? Account.PeerOf(actor)?.Flare == true : Account.Has("flare_callout") && Account.Data.flareCallout;
            ClassFx.Show(pos, mark ? 1.8f : 1.3f, 6f, mark ? new Color(1f, 0.95f, 0.6f) : new Color(1f, 0.35f, 0.3f), 1f);
            // HashSet.Add is false for an actor already seen, so the popup fires once per actor
            // until OnLevelStartTeam clears the set.
            if (who != Game.LocalPlayer() && _callOutSeen.Add(actor))
                Notify(PopupKind.Other, $"{name} is calling for help!", new Color(1f, 0.5f, 0.4f), "callout:" + actor);
        }

        private void DrawCallOuts(float vw, float vh)
        {
            if (_callOuts.Count == 0) return;
            Camera cam = Camera.main;
            PlayerAvatar me = Game.LocalPlayer();
            if (cam == null || me == null) return;
            float now = Time.time, s = Mathf.Max(0.01f, _lastUiScale);
            float H = 24f * _fontMul;
            // It walks backward so RemoveAt does not skip entries.
            for (int i = _callOuts.Count - 1; i >= 0; i--)
            {
                CallOut c = _callOuts[i];
                PlayerAvatar who = null;
                foreach (var p in Game.Players()) if (p != null && Game.ActorNumber(p) == c.Actor) { who = p; break; }
                // An entry goes when it expires, its player leaves or its player is revived.
                if (now >= c.Until || who == null || Game.IsAlive(who)) { _callOuts.RemoveAt(i); continue; } // expired or back up
                PlayerDeathHead dh = Game.DeathHead(who);
                if (dh != null) c.Pos = dh.transform.position;
                Vector3 sp = Game.ToScreen(cam, c.Pos + Vector3.up * 0.6f);
                // Screen coordinates are divided by the UI scale and flipped to GUI's top-left
                // origin.
                var spot = new Vector2(sp.x / s, (Screen.height - sp.y) / s);
                // A point behind the camera (z < 0) is mirrored horizontally and pinned near the
                // bottom edge.
                if (sp.z < 0f) { spot.x = vw - spot.x; spot.y = vh - 40f; }
                // The label is clamped to 90/60 margins so it stays on screen.
                spot.x = Mathf.Clamp(spot.x, 90f, vw - 90f);
                spot.y = Mathf.Clamp(spot.y, 60f, vh - 60f);
                float dist = Vector3.Distance(me.transform.position, c.Pos);
                string caption = $"HELP: {c.Name}  {dist:0}m";
                // The label blinks 70% on per half-second cycle. Reduced effects or motion keep it
                // fully opaque.
                bool on = Plugin.Cfg.ReducedEffects.Value || Plugin.Cfg.ReducedMotion.Value || Mathf.Repeat(now * 2f, 1f) < 0.7f;
                Color col = new Color(1f, 0.45f, 0.4f, on ? 1f : 0.6f);
                string shown = Plugin.Cfg.ColorblindMode.Value ? "(!) " + caption : caption;
                _measure.text = shown;
                float w = _smallRight.CalcSize(_measure).x + 16f;
                ShadowLabel(new Rect(spot.x - w / 2f, spot.y - H / 2f, w, H), shown, _smallCenter, col);
            }
        }

        // Active class synergies, bottom-right list above the contracts grid. Refreshed on a
        // slow timer and only when the set changes, so no strings get built per frame.
        private void UpdateSynergyLines(float now)
        {
            // Refreshes at most every 0.5 s.
            if (now < _synNext) return;
            _synNext = now + 0.5f;
            PlayerAvatar me = Game.LocalPlayer();
            // Passes null when the synergy HUD is off or the player is not in a level.
            Synergies.ActiveFor(Plugin.Cfg.SynergyHud.Value && Game.InLevel() ? me : null, _synActive);
            var sb = new System.Text.StringBuilder();
            foreach (var s in _synActive) sb.Append(s.id).Append('|'); // id only - a name containing the separator cannot alias the key
            string sig = sb.ToString();
            if (sig == _synSig) return;
            _synSig = sig;
            _synLines.Clear();
            foreach (var s in _synActive)
            {
                // At most three lines are built.
                if (_synLines.Count >= 3) break; // the most relevant synergies, anything beyond a few lines is noise
                var ca = Plugin.Db.Get(s.a); var cb = Plugin.Db.Get(s.b);
                // Each line carries the two classes' colours from the database, with white when a
                // class or colour is missing.
                _synLines.Add(("Synergy: " + s.name, ParseColor(ca?.color ?? "#FFFFFF"), ParseColor(cb?.color ?? "#FFFFFF")));
            }
        }

        private void DrawSynergyLines(float vw, float vh)
        {
            // It uses unscaled time, so the refresh keeps running while the game is paused.
            UpdateSynergyLines(Time.unscaledTime);
            if (_synLines.Count == 0) return;
            float H = 20f * _fontMul, w = 520f * _fontMul, sw = 7f * _fontMul;
            float offset = Mathf.Clamp(Plugin.Cfg.ContractsHudOffset.Value, 0f, 600f);
            float y = vh - S4 - offset + 2f;
            // If the list would run past the bottom edge, it is moved to end 4 above the contracts
            // rect, or above the offset baseline when that rect has no height.
            if (y + _synLines.Count * H > vh - 2f)
                y = (_contractsRect.height > 0f ? _contractsRect.y : vh - S4 - offset) - _synLines.Count * H - 4f;
            var prevCol = GUI.color;
            foreach (var (text, a, b) in _synLines)
            {
                _measure.text = text;
                // Text is right-aligned. Its measured width (capped at w) places the two colour
                // bars just left of the text.
                float tw = Mathf.Min(w, _smallRight.CalcSize(_measure).x + 4f), rx = vw - S4 - tw;
                ShadowLabel(new Rect(vw - S4 - w, y, w, H), text, _smallRight, new Color(0.92f, 0.92f, 0.92f));
                GUI.color = a; GUI.DrawTexture(new Rect(rx - sw * 2f - 6f, y + (H - sw * 1.6f) / 2f, sw, sw * 1.6f), _texWhite);
                GUI.color = b; GUI.DrawTexture(new Rect(rx - sw - 3f, y + (H - sw * 1.6f) / 2f, sw, sw * 1.6f), _texWhite);
                // GUI.color is restored after each pair of bars so the next label is not tinted.
                GUI.color = prevCol;
                y += H;
            }
        }

        // ---------------- highlights (end-of-run team recap) ----------------

        public void ShowHighlights(List<TeamPlay.Entry> entries, float seconds)
        {
            // Queues the recap rather than showing it, and TickHighlightsCard later promotes it.
            // The display time is clamped to 1–30 s.
            if (!Plugin.Cfg.Highlights.Value || entries == null || entries.Count == 0) return;
            _cardWaiting = entries;
            _cardWaitingSecs = Mathf.Clamp(seconds, 1f, 30f);
            _card = null; // a fresh recap replaces one still showing
            PlayerAvatar me = Game.LocalPlayer();
            // int.MinValue stands in for "no local actor" when matching entries.
            int mine = me != null ? Game.ActorNumber(me) : int.MinValue;
            // Highlights are counted once per level index, once for each entry belonging to the
            // local actor.
            if (_cardCountedLevel != RunInfo.LevelIndex)
            {
                _cardCountedLevel = RunInfo.LevelIndex;
                foreach (var e in entries)
                    if (e.Actor == mine) Account.Count("highlights", 1);
            }
        }

        private void TickHighlightsCard()
        {
            if (_card == null && _cardWaiting == null) return;
            if (_menuOpen) { _card = null; _cardWaiting = null; return; } // the menu has priority for input
            float now = Time.unscaledTime;
            if (_cardWaiting != null)
            {
                // A queued card waits until the shop level is up and any loading or transition has
                // finished.
                if (!Game.InShopLevel() || Game.IsLoading() || _transitioning) return; // the summary comes up last
                _card = _cardWaiting; _cardWaiting = null;
                _cardShownAt = now; _cardSecs = _cardWaitingSecs; _cardUntil = now + _cardSecs;
                _cardKeyDownAt = -1f; _cardPaused = false;
            }
            if (_card == null) return;
            if (!Game.InShopLevel() || _transitioning) { _card = null; return; } // left the level mid-display: gone, not frozen
            // Hold input comes from the configured key or gamepad chord, and is ignored while chat
            // is open.
            bool held = !ChatOpen.Value() && (_held.Contains(Plugin.Cfg.HighlightsKey.Value) || (Pad.Connected && Pad.ChordHeld(Plugin.Cfg.PadHighlightsButton.Value)));
            if (held)
            {
                if (_cardKeyDownAt < 0f) _cardKeyDownAt = now;
                // Holding 0.35 s or more pauses the card, keeping it up at least 1.5 s past now
                // for as long as it is held.
                if (now - _cardKeyDownAt >= 0.35f)
                {
                    _cardPaused = true;
                    _cardUntil = Mathf.Max(_cardUntil, now + 1.5f); // keep it up for as long as its read
                }
            }
            else if (_cardKeyDownAt >= 0f)
            {
                bool quick = now - _cardKeyDownAt < 0.35f;
                _cardKeyDownAt = -1f;
                _cardPaused = false;
                // A tap shorter than 0.35 s dismisses the card, but only after it has shown for
                // 0.3 s, so an early press does nothing.
                if (quick && now - _cardShownAt > 0.3f) { _card = null; return; }
            }
            if (now >= _cardUntil) _card = null;
        }
    }
}
