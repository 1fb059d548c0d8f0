/*
 * Helpers for the class menu: they filter and group the class list, build short text for
 * summaries, synergies and the side-by-side compare, take search keystrokes, and switch tabs from
 * number keys. Several results are cached in fields (the visible groups under a filter key,
 * summaries and synergy lines by class id, node value text by node and rank), so repeated drawing
 * reuses strings rather than rebuilding them. A compare is two calls in order: StartCompare stores
 * the first class, then CheckCompare, on viewing a different class, fills both slots and opens the
 * dialog that DrawCompareDialog renders. The remaining helpers persist the last tab and class
 * through the config, undo pending talent and attribute spends per tab, and track gear and
 * contract levels already seen so new items can be flagged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime
    {
        private List<(string Role, List<ClassDef> Classes)> VisibleGroups()
        {
            // The cache key joins every input that changes the result, including the class count
            // so a reloaded database invalidates it; for example role 2, no complexity filter,
            // role order, query "tank" and 30 classes give "2|0|r|tank|30".
            string key = _roleFilter + "|" + _cxFilter + "|" + (_cxSort ? "s" : "r") + "|" + _classQuery + "|" + Plugin.Db.Classes.Count;
            if (_visibleGroups != null && key == _visibleKey)
            {
                return _visibleGroups;
            }

            List<(string, List<ClassDef>)> groups = new List<(string, List<ClassDef>)>();
            string qn = _classQuery.Trim().ToLowerInvariant();
            // Buckets indexed by complexity level, used only in sort mode; the loop below emits
            // levels 1 to 3 in that order.
            List<ClassDef>[] byCx = new List<ClassDef>[4];
            foreach ((string g, List<ClassDef> list) in ClassGroups())
            {
                // Filter 0 means all roles; any other index must name the group exactly, ignoring
                // case.
                if (_roleFilter > 0
                    && !string.Equals(g, RoleFilters[_roleFilter], StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The query matches name, role or complexity name as a lowercase substring; with
                // an empty query the group's own list is used without filtering.
                List<ClassDef> rows = qn == "" ? list : list.FindAll(c => c.name.ToLowerInvariant().Contains(qn) || c.role.ToLowerInvariant().Contains(qn) || Complexity.Name(c).ToLowerInvariant().Contains(qn));
                if (_cxFilter > 0)
                {
                    rows = rows.FindAll(c => Complexity.Of(c) == _cxFilter);
                }

                if (rows.Count == 0)
                {
                    continue;
                }

                // In role order each role keeps its own group; in complexity sort the role filter
                // still applies, but the survivors are pooled across roles into the complexity
                // buckets.
                if (!_cxSort)
                {
                    groups.Add((g, rows));
                    continue;
                }

                foreach (ClassDef c in rows)
                {
                    List<ClassDef>[] a = byCx;
                    int b = Complexity.Of(c);
                    (a[b] ?? (a[b] = new List<ClassDef>())).Add(c);
                }
            }

            if (_cxSort)
            {
                for (int i = 1; i <= 3; i++)
                {
                    if (byCx[i] != null)
                    {
                        groups.Add(("Complexity: " + Complexity.Names[i], byCx[i]));
                    }
                }
            }

            _visibleGroups = groups;
            _visibleKey = key;
            return groups;
        }

        private string ClassSummary(ClassDef c)
        {
            // Summaries are cached per class id and are never invalidated here.
            if (_classSummary.TryGetValue(c.id, out string cached))
            {
                return cached;
            }

            string s = c.desc ?? "";
            // The summary is the description up to its first period, semicolon or colon; a mark at
            // position 0 leaves the text uncut.
            int cut = s.IndexOfAny(new[] { '.', ';', ':' });
            if (cut > 0)
            {
                s = s.Substring(0, cut);
            }

            // Longer than 46 characters is cut to 44, trimmed and given an ellipsis, so a
            // 60-character sentence becomes at most 45 characters.
            if (s.Length > 46)
            {
                s = s.Substring(0, 44).TrimEnd() + "…";
            }

            // An empty description falls back to the role.
            cached = s == "" ? c.role : s;
            _classSummary[c.id] = cached;
            return cached;
        }

        private int SearchMaxLen
        {
            get
            {
                // Typing a preset name is limited to 24 characters; the other search field allows
                // 40 only on tabs with search.
                if (!_presetTyping)
                {
                    return TabHasSearch ? 40 : 24;
                }

                return 24;
            }
        }

        private bool SearchKey(Event e)
        {
            // Only key-down events reach the search while it is active in the open menu; returning
            // false leaves the event for other handlers.
            if (!_searching || !_menuOpen || e.type != EventType.KeyDown)
            {
                return false;
            }

            // A reference to whichever string is being edited, so the changes below write straight
            // into that field.
            ref string field = ref SearchTarget();
            if (e.keyCode == KeyCode.Escape || e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
            {
                _searching = false;
                // The ending key and frame are stored so other code can tell how and when the
                // search ended.
                _searchEnd = e.keyCode;
                _searchEndFrame = Time.frameCount;
                if (e.keyCode == KeyCode.Escape)
                {
                    // Escape discards the text; Return and keypad Enter keep it.
                    field = "";
                }

                MenuSound(UiSound.Back);
            }
            else if (e.keyCode == KeyCode.DownArrow && TabHasSearch && !_presetTyping)
            {
                SearchToResults();
            }
            else if (e.keyCode == KeyCode.Backspace)
            {
                if (field.Length > 0)
                {
                    field = field.Substring(0, field.Length - 1);
                }
            }
            else if (e.character != 0
                     && (char.IsLetterOrDigit(e.character) || e.character == ' ' || e.character == '-' || e.character == '_' || e.character == '%')
                     && field.Length < SearchMaxLen)
            {
                field += e.character;
            }
            else if (e.keyCode == KeyCode.None && e.character == 0)
            {
                return false;
            }

            e.Use();
            return true;
        }

        private void StartCompare(ClassDef a)
        {
            _comparePick = a;
            Toast("Compare: now select another class to compare with " + a.name, Accent, 4f);
        }

        private void CheckCompare(ClassDef viewed)
        {
            // Viewing the picked class again, or nothing, leaves the pick waiting for a second
            // class.
            if (_comparePick == null || viewed == null || viewed == _comparePick)
            {
                return;
            }

            _compareA = _comparePick;
            _compareB = viewed;
            _comparePick = null;
            OpenDialog(DialogKind.Compare);
        }

        private string SynergyLine(ClassDef c)
        {
            // The cache holds the line without its heading, so the heading below follows the
            // current synergy setting each time.
            if (!_synLineCache.TryGetValue(c.id, out string line))
            {
                _synLineCache[c.id] = line = BuildSynergyLine(c);
            }

            // An empty line means no synergy with a known partner, so no heading is added.
            if (line == "")
            {
                return line;
            }
            return (Plugin.Cfg.Synergies.Value ? "<color=#ffb21e><b>SYNERGIES</b></color>  " : "<color=#9a9ca0><b>SYNERGIES (off on this host)</b></color>  ") + line;
        }

        private static string BuildSynergyLine(ClassDef c)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Partners missing from the database are skipped; the separator goes only between
            // entries.
            foreach (SynergyDef s in Synergies.For(c.id))
            {
                ClassDef other = Plugin.Db.Get(s.PartnerOf(c.id));
                if (other != null)
                {
                    sb.Append(sb.Length == 0 ? "" : "   ·   ").Append("<b>" + s.name + "</b> with <color=" + other.color + "><b>" + other.name + "</b></color>: " + s.Text);
                }
            }

            return sb.ToString();
        }

        private static string WeaknessOf(ClassDef c)
        {
            // The first passive whose description contains the marker supplies the text after it;
            // the 9 skips the marker's nine characters.
            foreach (PassiveDef p in c.passives)
            {
                int w = p.desc.IndexOf("Weakness:", StringComparison.OrdinalIgnoreCase);
                if (w >= 0)
                {
                    return p.desc.Substring(w + 9).Trim();
                }
            }

            return "(see passives)";
        }
        // One column of the side-by-side compare: identity, the fighting kit,
        // synergies and trees, in rich text.
        private string CompareColumn(ClassDef c)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("<color=#ffb21e><b>ROLE</b></color>  " + c.group + " / " + c.role + "\n");
            sb.Append("<color=#ffb21e><b>COMPLEXITY</b></color>  " + Complexity.TipLine(c) + "\n");
            sb.AppendFormat("<color=#ffb21e><b>ACTIVE</b></color>  <b>{0}</b> ({1:0}s)\n{2}\n", c.active.name, c.active.cooldown, c.active.desc);
            foreach (PassiveDef p in c.passives)
            {
                string body = p.desc;
                // The marker and everything after it are cut from the passive text, since that
                // part is shown on its own line below; a passive holding only that part is left
                // out.
                int wk = body.IndexOf("Weakness:", StringComparison.OrdinalIgnoreCase);
                if (wk >= 0)
                {
                    body = body.Substring(0, wk).Trim();
                }

                if (body != "")
                {
                    sb.Append("<color=#ffb21e><b>PASSIVE</b></color>  <b>" + p.name + "</b>: " + body + "\n");
                }
            }

            sb.Append("<color=#ff9999><b>WEAKNESS</b></color>  " + WeaknessOf(c) + "\n");
            List<string> syns = new List<string>();
            foreach (SynergyDef s in Synergies.For(c.id))
            {
                ClassDef other = Plugin.Db.Get(s.PartnerOf(c.id));
                if (other != null)
                {
                    syns.Add(s.name + " (" + other.name + ")");
                }
            }

            if (syns.Count > 0)
            {
                sb.Append("<color=#ffb21e><b>SYNERGIES</b></color>  " + string.Join(" · ", syns) + "\n");
            }

            sb.Append("<color=#ffb21e><b>TREES</b></color>  ");
            // Tree names are joined with a dot, with none after the last.
            for (int i = 0; i < c.branches.Length; i++)
            {
                sb.Append(c.branches[i].name).Append(i < c.branches.Length - 1 ? " · " : "");
            }

            return sb.ToString();
        }

        private void DrawCompareDialog(Rect win)
        {
            // Without both classes the dialog has nothing to show and closes itself.
            if (_compareA == null || _compareB == null)
            {
                CloseDialog(DialogChoice.Cancel);
                return;
            }
            float pad = S4;
            // The box is at most 1100 wide with 20 on each side of the window; each column gets
            // half of what remains after both pads and a 16-wide gutter, whose divider sits 8 in.
            float w = Mathf.Min(1100f, win.width - 40f);
            float colW = (w - 2f * pad - 16f) / 2f;
            string colA = CompareColumn(_compareA);
            string colB = CompareColumn(_compareB);
            float nameH = LineH(_h2);
            float texts = Mathf.Max(TextH(colA, _small, colW), TextH(colB, _small, colW));
            // Room left for the columns after the window margin of 60 and the fixed parts: pads,
            // name row, gaps and button.
            float avail = win.height - 60f - (2f * pad + nameH + 8f + 16f + BtnH);
            // Column height is the taller column, capped by the room available but never below one
            // small line, so a short window clips the text rather than the button.
            texts = Mathf.Max(LineH(_small), Mathf.Min(texts, avail));
            float h = 2f * pad + nameH + 8f + texts + 16f + BtnH;
            Rect box = new Rect(win.x + (win.width - w) / 2f, win.y + (win.height - h) / 2f, w, h);
            Fill(win, new Color(0f, 0f, 0f, 0.55f));
            Fill(box, ClassTheme.Cur.Panel);
            Fill(new Rect(box.x, box.y, box.width, 3f), Accent);
            Border(box, ClassTheme.Cur.Line, 1f);
            ShadowLabel(new Rect(box.x + pad, box.y + pad, colW, nameH + 2f), _compareA.name.ToUpperInvariant(), _h2, ParseColor(_compareA.color), 2f);
            ShadowLabel(new Rect(box.x + pad + colW + 16f, box.y + pad, colW, nameH + 2f), _compareB.name.ToUpperInvariant(), _h2, ParseColor(_compareB.color), 2f);
            float ytop = box.y + pad + nameH + 8f;
            Label(new Rect(box.x + pad, ytop, colW, texts + 2f), colA, _small);
            Fill(new Rect(box.x + pad + colW + 8f, ytop, 1f, texts), ClassTheme.Cur.Line);
            Label(new Rect(box.x + pad + colW + 16f, ytop, colW, texts + 2f), colB, _small);
            Rect bCancel = new Rect(box.x + (w - 220f) / 2f, box.yMax - pad - BtnH, 220f, BtnH);
            // Focus moves to the Close button once per opening, on the first repaint, once its
            // rect is known.
            if (!_dialogFocusSet && Event.current.type == EventType.Repaint)
            {
                _focusKey = KeyFor(bCancel);
                _dialogFocusSet = true;
            }

            if (Btn(bCancel, "Close", true))
            {
                CloseDialog(DialogChoice.Cancel);
            }
        }

        // Nodes a branch still needs before its capstone, and the highest
        // unlock level on the way there.
        private static (int, int) CapstoneNeed(BranchDef b, ClassProgress shown)
        {
            int need = 0;
            int atLevel = 1;
            // Nodes are walked in order; each node not yet ranked counts toward the need, and the
            // walk stops at the first capstone, counting it only if unranked. For example ranked A
            // at level 2, unranked B at level 4 and an unranked capstone at 6 give (2, 6).
            foreach (NodeDef n in b.nodes)
            {
                int r = shown.RankOf(n.id);
                // The unlock level is taken before the capstone check, so the capstone's own level
                // counts; without a capstone every node is walked.
                atLevel = Mathf.Max(atLevel, ClassDatabase.UnlockLevel(n));
                if (n.capstone)
                {
                    if (r >= 1)
                    {
                        break;
                    }

                    need++;
                    break;
                }

                if (r < 1)
                {
                    need++;
                }
            }

            return (need, atLevel);
        }

        private string NodeValues(NodeDef n, int rank)
        {
            Func<int, string> fmt = r =>
            {
                List<string> parts = new List<string>();
                foreach (EffectDef ef in n.effects)
                {
                    // Each effect's value is scaled by rank; effects without a stat show a signed
                    // number, so 0.5 at rank 3 shows "+1.5".
                    parts.Add(ef.StatIndex >= 0 ? StatInfo.Describe((Stat)ef.StatIndex, ef.value * r) : (ef.value * r).ToString("+0.##;-0.##"));
                }

                return parts.Count > 0 ? string.Join(", ", parts) : "-";
            };
            // Single-rank nodes show no value line.
            if (n.maxRank <= 1)
            {
                return "";
            }

            if (_nodeValueText.TryGetValue((n, rank), out string vals))
            {
                return vals;
            }

            // Rank 0 previews rank 1, a maxed node shows only its current values, and ranks in
            // between show current and next.
            vals = rank <= 0 ? "Rank 1: " + fmt(1) : rank >= n.maxRank ? "Now: " + fmt(rank) : "Now: " + fmt(rank) + "  ·  Next: " + fmt(rank + 1);
            // The cache is emptied wholesale past 2000 entries to bound its size.
            if (_nodeValueText.Count > 2000)
            {
                _nodeValueText.Clear();
            }

            _nodeValueText[(n, rank)] = vals;
            return vals;
        }
        /// <summary>
        /// 1-9 switch the parent groups, then the direct tabs, while the
        /// menu is open and nothing else is capturing keys.
        /// </summary>
        private bool TabNumberKey(KeyCode k)
        {
            if (!_menuOpen || _dialogOpen || _searching || _rebind != Rebind.None)
            {
                return false;
            }

            // Keys 1 to 9 on the top row or the keypad map to 0 to 8; others give -1.
            int dig = k >= KeyCode.Alpha1 && k <= KeyCode.Alpha9 ? k - KeyCode.Alpha1
                : k >= KeyCode.Keypad1 && k <= KeyCode.Keypad9 ? k - KeyCode.Keypad1 : -1;
            if (dig < 0)
            {
                return false;
            }

            if (dig < NavGroups.Length)
            {
                SwitchMainTo(dig);
                return true;
            }

            // Digits past the parent groups index the direct tabs: with 3 groups, key 5 gives
            // digit 4 and direct tab 1.
            int di = dig - NavGroups.Length;
            if (di >= DirectTabs.Length)
            {
                return false;
            }

            // The direct tab is found by name among all tab names; a name not present is ignored.
            int idx = Array.IndexOf(TabNames, DirectTabs[di]);
            if (idx < 0)
            {
                return false;
            }

            SwitchTabTo(idx);
            return true;
        }

        /// <summary>
        /// Reopen the menu on the last tab and class viewed. Runs once per
        /// game session; a tab that no longer exists is ignored.
        /// </summary>
        private void RestoreTabMemory()
        {
            if (_tabMemoryRestored)
            {
                return;
            }

            _tabMemoryRestored = true;
            // A stored "Help" is read as "Guide"; the Debug tab is never restored.
            string t = Plugin.Cfg.LastTab.Value == "Help" ? "Guide" : Plugin.Cfg.LastTab.Value;
            int idx = Array.IndexOf(TabNames, t);
            if (idx >= 0 && TabNames[idx] != "Debug")
            {
                _tab = idx;
                NoteNavTab(idx);
            }

            // An id not in the database leaves the current view unchanged.
            ClassDef viewed = Plugin.Db.Get(Plugin.Cfg.LastClassViewed.Value);
            if (viewed != null)
            {
                _viewClass = viewed;
            }
        }

        /// <summary>Remember the current view for the next menu open.</summary>
        private void SaveTabMemory()
        {
            try
            {
                // An out-of-range tab index is stored as "Class".
                string tab = _tab < TabNames.Length ? TabNames[_tab] : "Class";
                // Each config value is written only when it differs, and an empty guide topic
                // never overwrites the stored one.
                if (Plugin.Cfg.LastTab.Value != tab)
                {
                    Plugin.Cfg.LastTab.Value = tab;
                }

                if (_guideTopic != "" && Plugin.Cfg.LastGuideTopic.Value != _guideTopic)
                {
                    Plugin.Cfg.LastGuideTopic.Value = _guideTopic;
                }

                string viewed = _viewClass?.id ?? "";
                if (Plugin.Cfg.LastClassViewed.Value != viewed)
                {
                    Plugin.Cfg.LastClassViewed.Value = viewed;
                }
            }
            catch
            {
            }
        }

        private bool ReducedMotion => Plugin.Cfg.ReducedMotion.Value || Plugin.Cfg.ReducedEffects.Value;

        private void DrawTabTransition(Rect content)
        {
            if (ReducedMotion || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Progress from 0 to 1 since the tab switch; outside that range, including a clock
            // reading before the switch, nothing is drawn.
            float fade = (Time.unscaledTime - _tabSwitchedAt) / DetailFadeTime;
            if (fade >= 1.0f || fade < 0.0f)
            {
                return;
            }

            Color c = Color.Lerp(ClassTheme.Cur.Bg, ClassTheme.Cur.Panel, 0.35f);
            // The overlay starts opaque and fades linearly: halfway through, its alpha is 0.5.
            Fill(content, new Color(c.r, c.g, c.b, 1f - fade));
        }
        // Undo of pending talent and attribute spends, capped at 200 entries.
        private void PushUndo(UndoKind kind, string id)
        {
            _undo.Add((kind, id));
            // The 201st entry drops the oldest one.
            if (_undo.Count > 200)
            {
                _undo.RemoveAt(0);
            }
        }

        private void UndoLast()
        {
            string tab = _tab < TabNames.Length ? TabNames[_tab] : "";
            if (tab != "Class" && tab != "Attributes")
            {
                return;
            }

            // Scans newest first for an entry of the kind matching the tab: talents on Class,
            // attributes on Attributes.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                (UndoKind kind, string id) = _undo[i];
                if (tab == "Class" && kind != UndoKind.Talent)
                {
                    continue;
                }

                if (tab == "Attributes" && kind != UndoKind.Attribute)
                {
                    continue;
                }

                // A matching entry is removed before its pending spend is checked, so entries
                // whose spend is already gone are discarded as the scan continues.
                _undo.RemoveAt(i);
                if (kind == UndoKind.Talent && Current != null && _talentPending.ContainsKey(id))
                {
                    NodeDef n = TalentAlloc.Find(Current, id).Item2;
                    if (n != null)
                    {
                        TalentRemove(n);
                        MenuSound(UiSound.Back);
                        return;
                    }
                }

                if (kind == UndoKind.Attribute && _attrPending.ContainsKey(id))
                {
                    AttributeDef a = AttributeAlloc.Find(id);
                    if (a != null)
                    {
                        AttrRemovePending(a);
                        MenuSound(UiSound.Back);
                        return;
                    }
                }
            }

            // The error sound means nothing on this tab could be undone.
            MenuSound(UiSound.Error);
        }

        private bool CanUndo
        {
            get
            {
                string tab = _tab < TabNames.Length ? TabNames[_tab] : "";
                foreach ((UndoKind kind, string id) in _undo)
                {
                    // Same tab and kind rules as UndoLast, and only entries whose pending spend
                    // still exists count.
                    if ((tab == "Class" && kind == UndoKind.Talent && _talentPending.ContainsKey(id)) ||
                        (tab == "Attributes" && kind == UndoKind.Attribute && _attrPending.ContainsKey(id)))
                    {
                        return true;
                    }
                }

                return false;
            }
        }
        // What the player already saw: the run's gear and the contract levels.
        // Anything beyond these sets, on a relevant tab, is announced.
        private void SeedSeen()
        {
            // Seeding happens once per run key; everything in the inventory at that moment counts
            // as seen.
            if (_seenRunKey == _store.RunKey)
            {
                return;
            }

            _seenRunKey = _store.RunKey;
            _seenGear.Clear();
            foreach (GearItem it in _store.Data.inventory)
            {
                _seenGear.Add(it.uid);
            }

            _seenContractLevel = _store.Data.contractLevel;
        }

        private bool GearHasNew()
        {
            if (!RunReady)
            {
                return false;
            }

            // Seeding first means a fresh run shows nothing as new.
            SeedSeen();
            foreach (GearItem it in _store.Data.inventory)
            {
                if (!_seenGear.Contains(it.uid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Whether the contracts tab has something waiting: contracts from a
        /// level not yet seen, queued rewards, or a new board while the
        /// board is open.
        /// </summary>
        private bool ContractsNew()
        {
            if (!RunReady)
            {
                return false;
            }

            // The first two clauses are joined by and before the ors: contracts from an unseen
            // level, any queued reward, or a board from an unseen level while the board is open.
            return _store.Data.contracts.Count > 0 && _store.Data.contractLevel != _seenContractLevel
                || _store.Data.rewardQueue.Count > 0
                || (_store.Data.board.Count > 0 && _store.Data.boardLevel != _seenBoardLevel && ContractBoardOpen);
        }

        /// <summary>
        /// Marks the run's gear as seen, noting each piece first seen in
        /// this view.
        /// </summary>
        private void MarkGearSeen()
        {
            SeedSeen();
            foreach (GearItem it in _store.Data.inventory)
            {
                // Adding to the set succeeds only for an id not already there, so only pieces
                // first seen in this view are noted.
                if (_seenGear.Add(it.uid))
                {
                    _newThisView.Add(it.uid);
                }
            }
        }

        /// <summary>One line of what is waiting to be spent, or "" when nothing is.</summary>
        private string UnspentText()
        {
            if (!RunReady || Current == null || CurrentProgress == null)
            {
                return "";
            }

            // Skill points, attribute points and perk picks are each listed only when positive,
            // with plurals: 1 and 3 give "Unspent: 1 skill point · 3 attribute points" followed by
            // the prompt.
            int skill = Leveling.AvailablePoints(CurrentProgress);
            int attrs = Leveling.AvailableAttributePoints(CurrentProgress, _store.Data);
            int picks = _store.Data.perkPicksPending;
            if (skill <= 0 && attrs <= 0 && picks <= 0)
            {
                return "";
            }

            List<string> parts = new List<string>();
            if (skill > 0)
            {
                parts.Add(skill + " skill point" + (skill == 1 ? "" : "s"));
            }

            if (attrs > 0)
            {
                parts.Add(attrs + " attribute point" + (attrs == 1 ? "" : "s"));
            }

            if (picks > 0)
            {
                parts.Add(picks + " perk pick" + (picks == 1 ? "" : "s"));
            }

            return "Unspent: " + string.Join(" · ", parts) + "  (" + MenuPrompt + ")";
        }

        /// <summary>
        /// The why-disabled line: closed first (it is the common cause),
        /// then the caller's own sold-out / not-available reason, then an
        /// affordability shortfall with the exact amount.
        /// </summary>
        private string ShopReason(int price, bool open, string otherReason)
        {
            if (!open)
            {
                return "Shop closed - it opens between levels";
            }

            if (otherReason != "")
            {
                return otherReason;
            }

            // A price of zero or less is never short; a balance no more than a millionth below the
            // price counts as enough.
            if (price > 0 && Scrap.Mine + 0.000001 < price)
            {
                return "Not enough " + Scrap.Short + " - "
                     + Scrap.Format(Math.Ceiling(price - Scrap.Mine)) + " more needed";
            }

            return "";
        }
    }
}
