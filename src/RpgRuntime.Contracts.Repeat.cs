/*
 * Runs the per-character progression prompts and the contract system inside the runtime's update
 * loop. Attunement unlocks and the class-pick window are watched by comparing each tick's state
 * with what was remembered last tick. The contract board is rebuilt per level while the class
 * picker is open, and offers, rerolls and pay claims go to the host as numbered requests held in
 * _ctRequests until a reply or a timeout. Gameplay events enter through OnContractEvent, are
 * serialized by CEv so nested events queue instead of recursing, and advance, complete or fail
 * active contracts. A completion sends a claim, and the host's answer leads to Paid, which grants
 * XP, reputation and the reward step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    // Main runtime: class-pick reminders, attunement notes and the contract board.
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        // Tells you when attuning gives you something new: a pairing or a card milestone just unlocked.
        private void AttrNoteUnlocks()
        {
            // Diffs the active bonus keys against the set remembered from the previous call, so
            // only keys that newly appeared produce a pop-up and a flash.
            List<(string key, string title, string desc, EffectDef[] effects)> now =
                AttrBonus.Active(_store.Data, Current?.id);
            // Keys alone are kept as the remembered set for the next call.
            HashSet<string> nowKeys = new HashSet<string>();

            foreach ((string key, string _, string _, EffectDef[] _) in now) nowKeys.Add(key);

            // Forget the known set on a character switch or a new level (the key embeds RunInfo.Key for that).
            string sig = (Current?.id) + "|" + RunInfo.Key;

            // A changed signature means a different character or level, so the remembered set is
            // thrown away.
            if (sig != _attrKnownFor)
            {
                _attrKnownFor = sig;
                // With a null set the loop below is skipped: the first call after a switch only
                // records a baseline, so keys already active (for example three pairings on a
                // fresh level) announce nothing.
                _attrKnownActive = null;
            }

            if (_attrKnownActive != null)
            {
                foreach ((string key, string title, string desc, EffectDef[] _) in now)
                {
                    if (!_attrKnownActive.Contains(key))
                    {
                        // Keys with the "p:" prefix are reported as pairings, all others as
                        // milestones.
                        Notify(PopupKind.Level, (key.StartsWith("p:") ? "Pairing" : "Milestone")
                            + " unlocked: " + title + " – " + desc, new Color(1f, 0.85f, 0.35f));
                        // The unlock time is stored so the key can be highlighted for a while
                        // after it appeared.
                        _attrFlash[key] = Time.unscaledTime;
                    }
                }
            }

            // The current set replaces the old one even when nothing was announced, so a key that
            // goes inactive and comes back later is announced again.
            _attrKnownActive = nowKeys;
        }

        /// <summary>
        /// Watches the game's class picker for open and close edges and turns them into reminders;
        /// it relies on _classWindowOpen holding last check's state.
        /// </summary>
        private void TickClassWindow()
        {
            // 4x a second, on unscaled time.
            if (Time.unscaledTime < _nextClassWindowCheck)
                return;

            // Throttles the check to one sample every 0.25 s of unscaled time, so pausing or
            // slowing time does not stall it.
            _nextClassWindowCheck = Time.unscaledTime + 0.25f;

            // Sampled once and compared with _classWindowOpen below to detect the moment the
            // picker opens or closes.
            bool open = Game.ClassPickOpen();

            // ESC in the picker closes it without choosing: close the play-as dialog with it.
            if (_classWindowOpen && !open && _dialogOpen && _dialogKind == DialogKind.PlayAs)
            {
                // Picker went from open to closed while the play-as dialog was up: the dialog is
                // cancelled and the drop is remembered for the toast once the level is ready.
                CloseDialog(DialogChoice.Cancel);
                _classPickDropped = true;
            }

            // Only the closed-to-open edge triggers this, and only without a class and with the
            // run ready, so the reminder is not repeated every tick while the picker stays open.
            if (!_classWindowOpen && open && Current == null && RunReady &&
                (!Game.InShopLevel() || Plugin.Cfg.ShopClassReminder.Value))
                // In the shop only when Cfg.ShopClassReminder is on; on its own key so other pop-ups don't rate-limit it.
                Notify(PopupKind.Other, Pad.Connected
                    ? "Choose your class - " + MenuPrompt
                    : "Choose your class - press " + MenuPrompt, Accent, "chooseclass");

            // Remembered for the next call's edge detection; it must be stored after both edge
            // checks above.
            _classWindowOpen = open;

            // Once the level is ready: say once that the pick was dropped, and once that there is no class this level.
            if (Game.LevelReady())
            {
                // Dropping the pick (ESC / Pass) leaves no class: say so once.
                if (_classPickDropped)
                {
                    // Reset before the toast so the message appears once per drop.
                    _classPickDropped = false;
                    Toast("Your class pick wasn't confirmed before the shop closed - pick again in the next shop.", Color.white, 5f);
                }

                // Told once per level through _classlessToldThisLevel, and not while the picker is
                // still open.
                if (Current == null && RunReady && !_classlessToldThisLevel && !Game.ClassPickOpen())
                {
                    _classlessToldThisLevel = true;
                    Toast("You can pick a class in the next shop.", new Color(0.8f, 0.8f, 0.8f), 4f);
                }
            }
        }

        ///The contract state lives in the run save.
        private RunSave CtRun => _store.Data;
        ///The board is open while the character picker is (lobby and shop only).
        public bool ContractBoardOpen => Game.ClassSelectionOpen();
        ///Accepted contracts and ones waiting to be accepted both take a slot.
        private int CtUsedSlots => CtRun.accepted.Count + PendingAccepts();
        /// <summary>
        /// Counts requests still waiting for the host whose kind is 1, the accept request, so an
        /// offer being accepted already holds a slot; for example, 2 accepted and 1 pending use 3
        /// slots.
        /// </summary>
        private int PendingAccepts()
        {
            int n = 0;

            foreach (CtRequest r in _ctRequests.Values)
                if (r.What == 1) n++;

            return n;
        }

        ///Ticked once a second: board upkeep, claim retries, timers and class contracts sampled over time.
        private void TickContracts(PlayerAvatar local)
        {
            // Runs at most once per second of unscaled time; everything below samples at that
            // rate.
            if (Time.unscaledTime < _ctNextTick)
                return;

            _ctNextTick = Time.unscaledTime + 1f;

            RunSave run = CtRun;

            // Only the master client runs the host side of the board upkeep.
            if (Game.IsMaster()) TeamContracts.HostBoardTick();

            // The board lives in the lobby and the shop: a new level is a new board.
            if (ContractBoardOpen)
            {
                if (Game.IsMaster())
                    ContractHost.HostNoteBoard();

                // The board is tied to a level index: entering the lobby or shop of a new level
                // builds a new board, while a class change on the same level only swaps the class
                // offer.
                if (run.boardLevel != RunInfo.LevelIndex)
                    NewBoard(false);
                else if (run.boardClass != CurrentId)
                    RefreshClassOffer();                    // your class (or none) never carries over
            }

            // Outside a level, or when the running contracts belong to another level, there is
            // nothing to time or sample; the stored position is dropped so the next sprint sample
            // doesn't measure across the gap.
            if (!Game.InLevel() || run.contractLevel != RunInfo.LevelIndex)
            {
                _ctHavePos = false;
                return;
            }

            // Seconds since the level started, compared with minute targets below.
            float sec = LevelElapsed;

            for (int i = 0; i < run.contracts.Count; i++)
            {
                ContractState c = run.contracts[i];

                // Only contracts of type "Board" are handled by this loop.
                if (c.type != "Board") continue;

                // A completion whose pay has not come through yet: keep asking.
                if (c.status == Contracts.Done && !c.claimed && c.kind != ContractKind.Rival) RetryClaim(c);
                // Anything not active is skipped: done, failed and claimed contracts need no
                // timing.
                if (c.status != Contracts.Active) continue;

                if (c.obj == "speed" || c.obj == "speedall")
                {
                    // Targets for speed contracts are minutes: a target of 4 fails once more than
                    // 240 s have passed.
                    if (sec > c.target * 60f)
                        FailContract(c, "out of time");
                }
            }

            // A dead player contributes no sprint or proximity samples, and the position is
            // forgotten so the first sample after revival doesn't count the distance moved
            // meanwhile.
            if (!Game.IsAlive(local))
            {
                _ctHavePos = false;
                return;
            }

            // Scout: sprint distance, from the game's own sprint flag sampled once a second (capped per sample).
            if (CurrentId == "scout" && HasActive("cls.scout"))
            {
                PlayerController pc = PlayerController.instance;
                // The sprint state is read from the controller's "sprinting" member through
                // Game.Get.
                bool sprinting = pc != null && Game.Get<bool>(pc, "sprinting");
                Vector3 here = local.transform.position;

                // Distance is only added when there is a previous sample; each sample adds at most
                // 15 units, so a teleport or respawn jump of 80 units still counts as 15.
                if (sprinting && _ctHavePos)
                    CEv("cls.scout", Mathf.Min(15f, Vector3.Distance(here, _ctLastPos)));

                // The position is stored whether or not the player was sprinting, so the next
                // sample measures only the last second.
                _ctLastPos = here;
                _ctHavePos = true;
            }

            // Engineer: seconds spent close to living teammates, one count per teammate in range.
            if (CurrentId == "engineer" && HasActive("cls.engineer") && _stats[Stat.LinkStamina] > 0f)
            {
                // Radius is at least 1, and squared distances are compared to avoid a square root:
                // with a radius of 6, teammates within 36 squared units count.
                float r = Mathf.Max(1f, _stats[Stat.LinkRadius]);
                int near = 0;

                foreach (PlayerAvatar p in Game.Players())
                {
                    if (p != null && p != local && Game.IsAlive(p) &&
                        (p.transform.position - local.transform.position).sqrMagnitude <= r * r)
                        near++;
                }

                // Two teammates in range for one sample add 2 to the objective.
                if (near > 0) CEv("cls.engineer", near);
            }
        }

        // A claim that has not been settled yet: asking again is free, the host answers "paid" if it already paid.
        private void RetryClaim(ContractState c)
        {
            // A claim the host refused for a reason other than "paid" is never asked again this
            // level.
            if (_ctRefused.Contains(c.uid))
                return;

            // One already in the air: wait for its answer (or its timeout).
            foreach (CtRequest r in _ctRequests.Values)
                if (r.Uid == c.uid)
                    return;

            // _ctClaimRetry holds the earliest time of the next attempt, so repeated claims for
            // one contract are at least 10 s apart.
            if (_ctClaimRetry.TryGetValue(c.uid, out float at) && Time.unscaledTime < at)
                return;

            _ctClaimRetry[c.uid] = Time.unscaledTime + 10f;
            SendClaim(c);
        }

        /// <summary>
        /// Sends a pay claim and registers it as request kind 4, so its reply reaches
        /// OnContractReply and a missing reply is resent by TickContractRequests.
        /// </summary>
        private void SendClaim(ContractState c)
        {
            string uid = c.uid;
            bool bonus = c.bonusState == 1;
            // The contract's fields are copied into locals so a resend carries the same values
            // even if the contract changes meanwhile.
            int tier = c.tier, kind = c.kind, req = 0;

            // Every claim is a new request of its own.
            req = CtSend(4, uid, () => Net.SendContractClaim(req, uid, bonus, tier, kind));
            Net.SendContractClaim(req, uid, bonus, tier, kind);
        }

        /// Whether an active board contract with this objective is running.
        private bool HasActive(string obj)
        {
            // Linear scan over the running contracts; any active Board contract with a matching
            // objective counts.
            foreach (ContractState c in CtRun.contracts)
                if (c.type == "Board" && c.status == Contracts.Active && c.obj == obj) return true;

            return false;
        }

        /// <summary>
        /// Builds a fresh board for the current level and class; reroll distinguishes a paid reroll
        /// from a level's first board.
        /// </summary>
        private void NewBoard(bool reroll)
        {
            RunSave run = CtRun;

            // A level's first board resets the reroll count so RerollPrice starts again from zero;
            // a reroll keeps the count OnContractReply just raised.
            if (!reroll) run.boardRerolls = 0;

            run.boardLevel = RunInfo.LevelIndex;
            run.boardClass = CurrentId;

            // Taken contracts are not offered again.
            HashSet<string> taken = new HashSet<string>();

            foreach (ContractState c in run.accepted) taken.Add(c.id);

            // The player count passed on is at least 1 even when the game reports no players.
            List<ContractState> board = ContractBoard.Generate(new System.Random(), run, CurrentId,
                RunInfo.LevelIndex, Mathf.Max(1, Game.Players().Count));

            // Offers already accepted are removed by id, so a contract held in a slot can't appear
            // twice.
            board.RemoveAll(c => taken.Contains(c.id));
            run.board = board;
            _store.MarkDirty();

            // Only a fresh board is announced: a reroll is already reported by its reply handler.
            if (!reroll && board.Count > 0)
                Notify(PopupKind.Contract, "New contracts on the board (" + MenuPrompt + ")", CtGold, "board");
        }

        /// Swaps the class offer on the board for the newly picked class (old one leaves the board, taken kept).
        private void RefreshClassOffer()
        {
            RunSave run = CtRun;

            run.boardClass = CurrentId;
            run.board.RemoveAll(c => c.kind == ContractKind.Class);

            // An empty class id means no class, which leaves no class offer on the board.
            if (CurrentId != "")
            {
                foreach (ContractDef d in ContractBoard.All)
                {
                    if (d.kind != "class" || d.cls != CurrentId) continue;
                    if (Game.Players().Count < 2 && d.mp) continue;
                    if (run.accepted.Exists(a => a.id == d.id)) break;

                    // The class offer is put first on the board.
                    run.board.Insert(0, ContractBoard.Roll(new System.Random(), d, run, RunInfo.LevelIndex));
                    break;
                }
            }

            _store.MarkDirty();
        }

        /// Registers a question to the host: it is sent again once, then dropped if no reply comes in time.
        private int CtSend(byte what, string uid, Action resend)
        {
            int id = ++_ctNextReq;

            _ctRequests[id] = new CtRequest
            {
                What = what, Uid = uid, SentAt = Time.unscaledTime, Resend = resend
            };

            return id;
        }

        /// <summary>
        /// Resends or drops host questions that got no answer: a request older than 5 s with no
        /// resend yet is sent again with its clock restarted, and one already resent is dropped and
        /// reported.
        /// </summary>
        private void TickContractRequests()
        {
            if (_ctRequests.Count == 0) return;

            List<int> timedOut = null;
            float now = Time.unscaledTime;

            foreach (KeyValuePair<int, CtRequest> kv in _ctRequests)
            {
                CtRequest r = kv.Value;

                // A request younger than 5 s is left waiting.
                if (now - r.SentAt < 5f) continue;

                if (r.Tries < 1)
                {
                    r.Tries++;
                    r.SentAt = now;

                    r.Resend();
                }
                else
                {
                    (timedOut ?? (timedOut = new List<int>())).Add(kv.Key);
                }
            }

            if (timedOut == null) return;

            foreach (int id in timedOut)
            {
                CtRequest r = _ctRequests[id];

                _ctRequests.Remove(id);
                // Kind 4 is the pay claim; every other kind gets the generic retry message.
                Toast(r.What == 4
                    ? "Couldn't reach the host - contract not paid"
                    : "Couldn't reach the host - try again", Color.gray, 3f);
            }
        }

        /// Whether a board offer can be taken now, and why not.
        public bool CanAccept(ContractState c, out string why)
        {
            why = "";

            if (!ContractBoardOpen)
            {
                why = "The board is open in the lobby and shop";
                return false;
            }

            // Matched by uid, the per-offer identity, not by the definition id.
            if (CtRun.accepted.Exists(a => a.uid == c.uid))
            {
                why = "Accepted";
                return false;
            }

            // Pending accepts count against the slots too, so two quick clicks can't overfill
            // them.
            if (CtUsedSlots >= ContractBoard.Slots)
            {
                why = string.Format("All {0} slots used", ContractBoard.Slots);
                return false;
            }

            if (c.kind == ContractKind.Class && c.cls != CurrentId)
            {
                why = "For another class";
                return false;
            }

            if (c.kind == ContractKind.Rival && Game.Players().Count < 2)
            {
                why = "Needs 2+ players";
                return false;
            }

            // Any request in the air for this offer, of any kind, blocks a second accept.
            foreach (CtRequest r in _ctRequests.Values)
            {
                if (r.Uid == c.uid)
                {
                    why = "Waiting for the host";
                    return false;
                }
            }

            return true;
        }

        /// Takes a board offer (lobby or shop). It moves to the accepted list when the host's answer comes back.
        public void AcceptOffer(ContractState c)
        {
            if (!CanAccept(c, out string why))
            {
                Toast(why, Color.gray, 3f);
                MenuSound(RpgRuntime.UiSound.Error);
                return;
            }

            // Values are copied out of the offer so the resend closure sends exactly what was
            // first sent, level index included.
            string uid = c.uid;
            string id = c.id;
            int tier = c.tier;
            int level = RunInfo.LevelIndex;
            int slots = ContractBoard.Slots;
            int req = 0;

            req = CtSend(1, uid, () => Net.SendContractAccept(req, uid, id, tier, level, slots));
            Net.SendContractAccept(req, uid, id, tier, level, slots);
        }

        /// Drop (a taken contract comes back). Only when the board is open.
        public void DropAccepted(ContractState c)
        {
            if (!ContractBoardOpen) return;

            RunSave run = CtRun;

            // Nothing happens when the contract is not in the accepted list, so a repeated drop
            // sends nothing.
            if (!run.accepted.Remove(c)) return;

            Net.SendContractDrop(c.uid);

            // The dropped contract goes back on the board only while the board holds fewer than
            // BoardSize + 2 offers.
            if (run.board.Count < ContractBoard.BoardSize + 2) run.board.Add(c);
            _store.MarkDirty();
            MenuSound(RpgRuntime.UiSound.Back);
        }

        /// Price of the next reroll of this level's board.
        public int RerollPrice => ContractBoard.RerollPrice(CtRun.boardLevel == RunInfo.LevelIndex ? CtRun.boardRerolls : 0);

        /// Reroll the board for Scrap.
        public void RerollBoard()
        {
            if (!ContractBoardOpen) return;

            // One board question at a time: no reroll while a reroll or an accept is still waiting for the host.
            foreach (CtRequest q in _ctRequests.Values)
                if (q.What == 3 || q.What == 1)
                {
                    Toast("Waiting for the host - try again in a moment", Color.gray, 3f);
                    return;
                }

            int req = 0;

            // The reroll is not tied to an offer, so its uid is empty.
            req = CtSend(3, "", () => Net.SendContractReroll(req));
            Net.SendContractReroll(req);
        }

        /// <summary>
        /// Handles the host's answer to a numbered request; what is the request kind (1 accept, 3
        /// reroll, 4 claim).
        /// </summary>
        public void OnContractReply(int req, byte what, bool ok, int value, string reason)
        {
            // Replies to unknown ids, such as a request already dropped by timeout or answered
            // twice, are ignored.
            if (!_ctRequests.TryGetValue(req, out CtRequest request)) return;

            // Removed first, so the slot it held and the "waiting" checks are freed whatever the
            // outcome.
            _ctRequests.Remove(req);
            RunSave run = CtRun;

            switch (what)
            {
                case 1:
                {
                    // Looked up by the uid this question left with.
                    ContractState got = run.board.Find(c => c.uid == request.Uid);

                    if (!ok)
                    {
                        string why;

                        switch (reason)
                        {
                            case "closed": why = "the board is closed"; break;
                            case "full": why = "no free slot"; break;
                            case "stale": why = "the board changed"; break;
                            case "rivals off": why = "rivals are off in this lobby"; break;
                            case "solo": why = "needs 2+ players"; break;
                            case "dup": why = "already taken"; break;
                            // An unknown reason code is shown as it was received.
                            default: why = reason; break;
                        }

                        Toast("Contract not accepted: " + why, Color.gray, 3f);
                        MenuSound(RpgRuntime.UiSound.Error);
                        break;
                    }

                    // Accepted by the host but no longer on our board: give it back.
                    if (got == null)
                    {
                        // The host counted the accept but the offer is gone locally, so the drop
                        // is sent to free the host's slot.
                        Net.SendContractDrop(request.Uid);
                        break;
                    }

                    run.board.Remove(got);
                    // Progress starts from zero and the contract is bound to the current level;
                    // ContractsLevelStart later activates only contracts whose level matches.
                    got.status = Contracts.Active;
                    got.progress = 0;
                    got.level = RunInfo.LevelIndex;
                    run.accepted.Add(got);

                    // A chain contract starts chain tracking only when no chain is running, so a
                    // second chain offer doesn't reset the first one's step.
                    if (got.kind == ContractKind.Chain && run.chain == "")
                    {
                        run.chain = got.chain;
                        run.chainStep = 0;
                        run.chainRetried = false;
                        run.chainStory.Clear();
                    }

                    _ctFlash[got.uid] = Time.unscaledTime;

                    ContractGiverDef tk = ContractBoard.Giver(got.giver);

                    Notify(PopupKind.Contract, "Accepted: " + ContractBoard.Name(got)
                        + (tk != null ? " - " + tk.name + ": \"" + ContractBoard.Line(tk.accept,
                            RunInfo.StableHash(got.uid)) + "\"" : ""),
                        ContractBoard.GiverColor(got.giver));
                    MenuSound(RpgRuntime.UiSound.Confirm);
                    _store.MarkDirty();
                    break;
                }

                case 3:
                    if (!ok)
                    {
                        Toast(reason == "not enough"
                            ? "Not enough " + Scrap.Short + " to reroll"
                            : "Couldn't reroll: " + reason, Color.gray, 3f);
                        MenuSound(RpgRuntime.UiSound.Error);
                        break;
                    }

                    // The count is raised before NewBoard(true), which keeps it, so the next
                    // RerollPrice is one step higher.
                    run.boardRerolls++;
                    NewBoard(true);
                    MenuSound(RpgRuntime.UiSound.Confirm);

                    // A free reroll, where value is 0, shows no cost pop-up.
                    if (value > 0)
                        Notify(PopupKind.Currency, "Board rerolled (-" + Scrap.Price(value) + ")", CtGold);
                    break;

                case 4:
                {
                    // Claims are matched by uid against the running contracts; one already claimed
                    // or no longer present is ignored.
                    ContractState done = run.contracts.Find(c => c.uid == request.Uid);

                    if (done == null || done.claimed) break;

                    if (!ok)
                    {
                        // "paid": the answer to a repeated claim after an answer that was lost (the host settled it).
                        if (reason == "paid")
                        {
                            // Marked claimed and paid with 0 Scrap: the host already settled, so
                            // XP and reputation are still granted locally once.
                            done.claimed = true;
                            Paid(done, 0);
                        }
                        else
                        {
                            // Recorded so RetryClaim stops asking for this contract for the rest
                            // of the level.
                            _ctRefused.Add(done.uid);      // not re-asked
                            Notify(PopupKind.Contract, "The host didn't pay " + ContractBoard.Name(done) + " (" + reason + ")",
                                Color.gray);
                            AddHistory(done, "Not paid", reason);
                        }

                        break;
                    }

                    done.claimed = true;
                    Paid(done, value);
                    break;
                }
            }
        }

        ///Level start: unfinished contracts from before end, and accepted ones for this level become active.
        private void ContractsLevelStart(RunSave run)
        {
            foreach (ContractState c in run.contracts)
            {
                if (c.type != "Board" || c.status != Contracts.Active) continue;

                // A rival contract still active at this point has no result and is voided rather
                // than failed through FailContract.
                if (c.kind == ContractKind.Rival) { c.status = Contracts.Failed; AddHistory(c, "Void", "no result"); }
                else FailContract(c, "the level ended");
            }

            List<ContractState> mine = new List<ContractState>();
            int expired = 0;

            foreach (ContractState c in run.accepted)
            {
                // Accepted for a different level index: counted as expired and left out of the new
                // running list.
                if (c.level != RunInfo.LevelIndex)
                {
                    expired++;
                    continue;
                }

                // Accepted for another class.
                if (c.kind == ContractKind.Class && c.cls != CurrentId)
                {
                    expired++;
                    continue;
                }

                // State is fully reset so nothing from the board or an earlier activation carries
                // over: no progress, no bonus, unclaimed and no finish time.
                c.status = Contracts.Active;
                c.progress = 0;
                c.bonusState = 0;
                c.claimed = false;
                c.doneAt = -1f;

                mine.Add(c);
            }

            // Everything accepted is either running now or expired, so the slots start empty.
            run.accepted.Clear();

            // An extract target above the level's extraction points is capped to them.
            int points = ExtractionPointCount();

            foreach (ContractState c in mine)
                if (c.obj == "extract" && points > 0 && c.target > points) c.target = points;

            // The previous level's running contracts are replaced, not merged.
            run.contracts = mine;

            // Runtime-only trackers die with the level.
            _ctKillTimes.Clear();
            _ctCopied.Clear();
            _ctHavePos = false;
            _ctScanned.Clear();
            _ctClaimRetry.Clear();
            _ctPaid.Clear();
            _ctEvQueue.Clear();
            _ctRefused.Clear();
            // The fractional damage remainder is cleared too, so a part unit doesn't carry into
            // the next level.
            _ctJugAcc = 0f;

            if (expired > 0)
                Notify(PopupKind.Contract,
                    string.Format("{0} accepted contract{1} expired (for another level or class)", expired, expired == 1 ? "" : "s"), Color.gray);

            if (mine.Count > 0)
                Notify(PopupKind.Contract, string.Format("{0} contract{1} active ({2})", mine.Count, mine.Count == 1 ? "" : "s", MenuPrompt), CtGold);
        }

        /// How many extraction points this level has: 0 if it cannot be read.
        private static int ExtractionPointCount()
        {
            // Any failure while reading the field gives 0, which ContractsLevelStart treats as "no
            // cap".
            try
            {
                RoundDirector rd = RoundDirector.instance;

                if (rd == null) return 0;

                // The count is read from the round director's "extractionPoints" member through
                // Game.Get and converted, so any numeric type works.
                object value = Game.Get<object>(rd, "extractionPoints");

                return value == null ? 0 : Convert.ToInt32(value);
            }
            catch { return 0; }
        }

        ///Level end: the end-of-level contracts are judged, anything else unfinished fails.
        private void ContractsLevelEnd()
        {
            // Judges all active contracts when the level ends; it is a no-op when the running
            // contracts belong to another level.
            RunSave run = CtRun;

            if (run.contractLevel != RunInfo.LevelIndex) return;

            float sec = LevelElapsed;

            // A snapshot array is iterated, so changes to run.contracts made while completing or
            // failing don't disturb the loop.
            foreach (ContractState c in run.contracts.ToArray())
            {
                if (c.type != "Board" || c.status != Contracts.Active) continue;

                switch (c.obj)
                {
                    case "speed":
                    case "speedall":
                        // The same minute rule as TickContracts: a 4-minute target completes at
                        // 240 s or less.
                        if (sec <= c.target * 60f) CompleteContract(c);
                        else FailContract(c, "out of time");
                        break;

                    case "unscathed":
                        // For unscathed, progress counts damage taken: staying under the target
                        // completes it.
                        if (c.progress < c.target) CompleteContract(c);
                        else FailContract(c, "too much damage");
                        break;

                    case "nodeath":
                        // An active nodeath contract has seen no death, since a death fails it in
                        // CEvOne, so reaching the end completes it.
                        CompleteContract(c);
                        break;

                    case "cls.survivor":
                        // Survivor needs at least target death saves by the end.
                        if (c.progress >= c.target) CompleteContract(c);
                        else FailContract(c, "not enough death saves");
                        break;

                    default:
                        // Rival contracts are left untouched here.
                        if (c.kind == ContractKind.Rival) break;

                        // Event objectives complete as soon as they reach their goal, so one still
                        // active here has fallen short, except a "double" bonus contract that
                        // reached the base target but not twice it, which still completes.
                        if (c.bonus == "double" && c.progress >= c.target) CompleteContract(c);
                        else FailContract(c, "not finished");
                        break;
                }
            }
        }

        public void OnContractEvent(string key, float amount, int a, int b)
        {
            // The whole entry is gated by Guard's "contracts" switch, and any exception is passed
            // to Guard.Fail instead of escaping into the caller.
            if (!Guard.On("contracts")) return;

            try
            {
                // "leveldone" triggers the end-of-level judging instead of counting as a progress
                // event.
                if (key == "leveldone") { ContractsLevelEnd(); return; }

                // Juggernaut: damage accrues fractionally, only whole units count.
                if (key == "cls.juggernaut")
                {
                    // Fractions are kept across calls: three hits of 0.4 make 1.2, which counts 1
                    // and keeps 0.2.
                    _ctJugAcc += amount;
                    int whole = Mathf.FloorToInt(_ctJugAcc);

                    // Less than one whole unit so far: nothing is reported yet.
                    if (whole < 1) return;

                    _ctJugAcc -= whole;
                    amount = whole;
                }

                CEv(key, amount, a, b);
            }
            catch (Exception exc)
            {
                Guard.Fail("contracts", exc);
            }
        }

        ///Types judged only at the end of the level, never on an event.
        private static bool EndType(string obj) =>
            obj == "speed" || obj == "speedall" || obj == "unscathed" || obj == "nodeath" ||
            obj == "cls.survivor" || obj.StartsWith("rival.", StringComparison.Ordinal);

        // An event fired from inside an event waits its turn in the queue.
        private void CEv(string key, float amount = 1f, int a = 0, int b = 0)
        {
            if (_ctInEv)
            {
                // The queue holds at most CtEvBurstLimit events; any beyond that are dropped with
                // a single warning.
                if (_ctEvQueue.Count < CtEvBurstLimit)
                    _ctEvQueue.Enqueue((key, amount, a, b));
                else
                    Game.WarnOnce("[contracts] too many contract events at once: the extra ones were dropped.");
                return;
            }

            _ctInEv = true;

            try
            {
                // The first event is handled directly, then queued ones in arrival order,
                // including ones queued while the queue is drained.
                CEvOne(key, amount, a, b);

                int n = 0;

                // At most CtEvBurstLimit queued events run per outer call, which bounds a chain of
                // events that keep queuing more.
                while (_ctEvQueue.Count > 0 && n++ < CtEvBurstLimit)
                {
                    (string ek, float ea, int eA, int eB) = _ctEvQueue.Dequeue();

                    CEvOne(ek, ea, eA, eB);
                }

                // Whatever is left over after the limit is discarded rather than run on a later
                // call.
                _ctEvQueue.Clear();
            }
            catch (Exception exc)
            {
                Guard.Fail("contracts", exc);
                _ctEvQueue.Clear();
            }
            finally
            {
                // Reset in finally, so an exception can't leave every later event stuck in the
                // queue.
                _ctInEv = false;
            }
        }

        /// <summary>
        /// Applies one event to every active Board contract: updates progress or bonus state, fails
        /// what the event breaks, and completes what reached its goal.
        /// </summary>
        private void CEvOne(string key, float amount, int a, int b)
        {
            RunSave run = CtRun;

            // Events outside a level, for another level's contracts, or with no contracts do
            // nothing.
            if (!Game.InLevel() || run.contractLevel != RunInfo.LevelIndex || run.contracts.Count == 0) return;

            if (key == "kill")
            {
                // Kills are timed with scaled game time and kept only for 30 s, so the list size
                // is the number of kills in the last 30 s.
                float now = Time.time;
                _ctKillTimes.Add(now);
                _ctKillTimes.RemoveAll(t => now - t > 30f);
            }

            // Mimic copies counted once per type per level.
            if (key == "cls.mimic")
            {
                // a is the copied type: 0 is ignored, and a type already copied this level counts
                // nothing more; a new type counts as 1 whatever amount was sent.
                if (a == 0 || !_ctCopied.Add(a.ToString())) return;
                amount = 1;
            }

            bool changed = false;

            // A snapshot is iterated because completion or failure during the loop may change the
            // list.
            foreach (ContractState c in run.contracts.ToArray())
            {
                if (c.type != "Board" || c.status != Contracts.Active) continue;

                // Old values are kept to detect whether this event changed anything worth saving.
                int oldProgress = c.progress;
                int oldBonus = c.bonusState;

                switch (key)
                {
                    case "kill":
                        if (c.obj == "kill") Step(c, 1);
                        else if (c.obj == "killburst") c.progress = Mathf.Max(c.progress, Mathf.Min(c.target, _ctKillTimes.Count));
                        break;

                    case "elite":
                        if (c.obj == "elite" || c.obj == "trophy") Step(c, 1);
                        break;

                    // A boss counts double for the trophy contract.
                    case "boss":
                        if (c.obj == "trophy") Step(c, 2);
                        break;

                    case "valuable":
                    {
                        // amount carries the value, a == 1 marks a clean delivery, and b is
                        // compared with 2 for rarecarry.
                        int value = Mathf.RoundToInt(amount);
                        bool cleanv = a == 1;

                        // Value contracts add the rounded value, the carry ones add 1 per
                        // qualifying item: a 12000 clean item counts for bigclean, a 2500 item not
                        // for cls.hauler.
                        if (c.obj == "value" || c.obj == "strictvalue") Step(c, value);
                        else if (c.obj == "carry") Step(c, 1);
                        else if (c.obj == "cleancarry" && cleanv) Step(c, 1);
                        else if (c.obj == "rarecarry" && b >= 2) Step(c, 1);
                        else if (c.obj == "bigclean" && cleanv && amount >= 10000f) Step(c, 1);
                        else if (c.obj == "cls.hauler" && amount >= 3000f) Step(c, 1);
                        break;
                    }

                    case "broke":
                        // Setting bonusState to 2 marks the bonus as spoiled; BonusMet then
                        // returns false for it.
                        if (c.bonus == "nobreak") c.bonusState = 2;
                        // Failure marks the change and skips the completion check below with
                        // continue.
                        if (c.obj == "strictvalue") { FailContract(c, "a valuable broke"); changed = true; continue; }
                        break;

                    case "damage":
                        if (c.bonus == "nodamage") c.bonusState = 2;
                        if (c.obj == "unscathed")
                        {
                            // Every damage event counts at least 1, so a hit of 0.3 still adds 1.
                            c.progress += Mathf.Max(1, Mathf.RoundToInt(amount));
                            if (c.progress >= c.target) { FailContract(c, "too much damage"); changed = true; continue; }
                        }
                        break;

                    case "deathsave":
                        if (c.bonus == "nosave") c.bonusState = 2;
                        // Death saves count up to the target, never beyond.
                        if (c.obj == "cls.survivor") c.progress = Mathf.Min(c.target, c.progress + 1);
                        break;

                    case "death":
                        if (c.bonus == "nodeath") c.bonusState = 2;
                        if (c.obj == "nodeath" || c.obj == "speedall") { FailContract(c, "someone died"); changed = true; continue; }
                        break;

                    case "revive":
                        if (c.obj == "revive")
                        {
                            // a == 1 marks a fast revive.
                            if (a == 1 && c.bonus == "fastrevive") c.bonusState = 1;
                            Step(c, 1);
                        }
                        break;

                    default:
                        // Any other key advances contracts whose objective equals the key, by at
                        // least 1.
                        if (c.obj == key) Step(c, Mathf.Max(1, Mathf.RoundToInt(amount)));
                        break;
                }

                if (c.progress != oldProgress || c.bonusState != oldBonus)
                    changed = true;

                // Completion on reaching Goal only applies to types not judged at level end, and
                // only if still active after this event.
                if (c.status == Contracts.Active && !EndType(c.obj) && c.progress >= Goal(c)) CompleteContract(c);
            }

            // The save is marked dirty only when some contract changed.
            if (changed) _store.MarkDirty();
        }

        /// How far progress runs for a contract (a "double" bonus is the double count).
        private static int Goal(ContractState c) => c.bonus == "double" ? c.target * 2 : c.target;

        /// Progress clamps at the goal.
        private static void Step(ContractState c, int n) => c.progress = Mathf.Min(Goal(c), c.progress + Mathf.Max(0, n));

        /// Whether the contract's optional bonus landed at the moment of completion.
        private bool BonusMet(ContractState c) => c.bonus switch
        {
            "" => false,
            "within" => c.doneAt >= 0f && c.doneAt <= c.bonusArg * 60f,
            "fastrevive" => c.bonusState == 1,
            "double" => c.progress >= c.target * 2,
            _ => c.bonusState != 2
        };

        /// Trace of the completion and payout steps (Cfg.ContractDebug).
        private void CtTrace(string what)
        {
            // Only logs when Cfg.ContractDebug is on; the timestamp is real time since startup in
            // milliseconds.
            if (Plugin.Cfg.ContractDebug.Value)
                Plugin.Log.LogInfo(string.Format("[contracts] t={0:0} ms (frame {1}): {2}",
                    Time.realtimeSinceStartup * 1000f, Time.frameCount, what));
        }

        private void CompleteContract(ContractState c)
        {
            // Only an active contract completes, so a second completion of the same contract does
            // nothing.
            if (c.status != Contracts.Active) return;

            try
            {
                CompleteContractCore(c);
            }
            catch (Exception exc)
            {
                Guard.Fail("contracts", exc);
            }
        }

        /// <summary>
        /// Marks the contract done, fixes the bonus, announces it and claims the pay from the host,
        /// in that order, so BonusMet sees the finish time just set.
        /// </summary>
        private void CompleteContractCore(ContractState c)
        {
            CtTrace("complete " + c.id + " (" + c.uid + "): start");
            // Status is set first, so a nested call during the steps below returns early in
            // CompleteContract.
            c.status = Contracts.Done;
            c.doneAt = LevelElapsed;

            if (c.bonus != "")
                c.bonusState = BonusMet(c) ? 1 : 2;

            _ctFlash[c.uid] = Time.unscaledTime;

            ContractGiverDef cd = ContractBoard.Giver(c.giver);

            Notify(PopupKind.Contract, "Contract complete: " + ContractBoard.Name(c)
                + (c.bonusState == 1 ? " + bonus!" : "")
                + (cd != null ? " - \"" + ContractBoard.Line(cd.done, RunInfo.StableHash(c.uid)) + "\"" : ""),
                CtGood);
            MenuSound(RpgRuntime.UiSound.Confirm);

            // Team play credit is only given when the completion happens inside a level.
            if (Game.InLevel()) TeamPlay.Add(TeamPlay.Ev.Contracts, 1f);

            _store.MarkDirty();

            // Claim the pay from the host; RetryClaim asks again later if no answer lands.
            _ctClaimRetry[c.uid] = Time.unscaledTime + 10f;
            CtTrace("complete " + c.id + ": marked done, pop-up shown, claim sent");
            SendClaim(c);
        }

        private void Paid(ContractState c, int scrap)
        {
            // Paid once per contract, however many answers arrive.
            if (!_ctPaid.Add(c.uid)) { CtTrace("paid " + c.id + ": already paid, ignored"); return; }

            try
            {
                PaidCore(c, scrap);
            }
            catch (Exception exc)
            {
                Guard.Fail("contracts", exc);
            }
        }

        /// <summary>
        /// Grants XP, then reputation, then either advances the chain or queues the reward pick,
        /// and finally saves.
        /// </summary>
        private void PaidCore(ContractState c, int scrap)
        {
            RunSave run = CtRun;

            CtTrace(string.Format("paid {0}: {1} Scrap, {2} XP", c.id, scrap, c.rewardXp));
            GiveXp(c.rewardXp, null, "contract");
            Account.Count("contracts", 1);
            CtTrace("paid " + c.id + ": XP given");

            // Chain and rival contracts always use reputation row 1; others use their tier clamped
            // to 0..2, so a tier of 5 uses row 2.
            ChangeRep(c.giver, ContractBoard.TierRep[c.kind == ContractKind.Chain || c.kind == ContractKind.Rival ? 1 : Mathf.Clamp(c.tier, 0, 2)],
                ContractBoard.Name(c));
            CtTrace("paid " + c.id + ": reputation done");

            // The Scrap part is shown only when Scrap was paid: a "paid" retry with 0 shows only
            // XP.
            string pay = (scrap > 0 ? Scrap.Price(scrap) + " + " : "") + c.rewardXp + " XP";

            if (c.kind == ContractKind.Chain)
            {
                AddHistory(c, "Complete", pay);
                AdvanceChain(c);
                CtTrace("paid " + c.id + ": chain advanced");
            }
            else
            {
                // The reward pick is queued once even if this contract is paid through more than
                // one path.
                if (!run.rewardQueue.Contains(c)) run.rewardQueue.Add(c);

                AddHistory(c, "Complete", pay + " + pick waiting");
                Notify(PopupKind.Contract, "Reward waiting: choose it on the Contracts tab (" + MenuPrompt + ")", CtGold, "ctreward");
            }

            // Inside a level the save is only marked dirty; outside it is written at once.
            if (Game.InLevel())
            {
                _store.MarkDirty();
            }
            else
            {
                _store.SaveNow();
            }

            CtTrace("paid " + c.id + ": done");
        }
    }
}
