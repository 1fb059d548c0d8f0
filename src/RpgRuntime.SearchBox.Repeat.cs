using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>The on-screen keyboard: one button per preset key, then Space, Delete, Clear and Done, laid out up to
        /// 18 columns wide.</summary>
        private float DrawSearchKeys(Rect area, float y, ref string query, int maxLen)
        {
            // Sized so the keyboard spans the panel width instead of leaving a wide empty band on the right.
            float padIn = PadIn;
            float avail = area.width - 2f * padIn;
            float kw = Mathf.Max(BtnH * 1.1f, TextW("> W", _btn) + S4);
            int wide = Mathf.Clamp(Mathf.FloorToInt((avail + 4f) / (kw + 4f)), 4, 18);
            if (wide * (kw + 4f) - 4f > avail) kw = (avail - (wide - 1) * 4f) / wide;
            int keyRows = (PresetKeys.Length + wide - 1) / wide;
            float wideBtn = Mathf.Max(kw * 2f, TextW("> DELETE", _btn) + S4);
            int specialsOn = 4;
            int specialRows = Mathf.Max(1, Mathf.CeilToInt(specialsOn * (wideBtn + 4f) / Mathf.Max(1f, avail + 4f)));
            float totalH = 2f * padIn + keyRows * (BtnH + 4f) + specialRows * (BtnH + 4f) - 4f;
            Rect frame = new Rect(area.x, y, area.width, totalH);
            Box(frame);
            float bx = frame.x + padIn;
            float by = frame.y + padIn;
            for (int i = 0; i < PresetKeys.Length; i++)
            {
                int row = i / wide, col = i % wide;
                Rect k = new Rect(bx + col * (kw + 4f), by + row * (BtnH + 4f), kw, BtnH);
                if (i == 0 && _oskFocusPending && Event.current.type == EventType.Repaint) { _focusKey = KeyFor(k); _oskFocusPending = false; }
                if (Btn(k, PresetKeys[i])
                    && query.Length < maxLen) query += char.ToLowerInvariant(PresetLetters[i]);
            }
            by += keyRows * (BtnH + 4f);
            var special = new[] { "Space", "Delete", "Clear", "Done" };
            float x = bx;
            for (int i = 0; i < special.Length; i++)
            {
                if (x + wideBtn > frame.xMax - padIn + 0.5f) { x = bx; by += BtnH + 4f; }
                Rect k = new Rect(x, by, wideBtn, BtnH);
                x += wideBtn + 4f;
                switch (i)
                {
                    case 0: if (Btn(k, "Space", query.Length > 0 && query.Length < maxLen)) query += " "; break;
                    case 1: if (Btn(k, "Delete", query.Length > 0)) query = query.Substring(0, query.Length - 1); break;
                    case 2: if (Btn(k, "Clear", query.Length > 0)) query = ""; break;
                    case 3: if (Btn(k, "Done")) { _osk = false; _searchFocusReq = true; } break;
                }
            }
            return frame.yMax + 8f;
        }

        /// <summary>Ctrl+F or "/" opens search on a tab that has one.</summary>
        private bool SearchShortcutKey(Event e)
        {
            if (!_menuOpen || _dialogOpen || _rebind != Rebind.None || _numEditKey != 0) return false;
            bool slash = !e.control && (e.keyCode == KeyCode.Slash || e.keyCode == KeyCode.KeypadDivide);
            bool ctrlF = e.control && e.keyCode == KeyCode.F;
            if (!(slash || ctrlF) || !TabHasSearch) return false;
            FocusSearch(false);
            return true;
        }

        /// <summary>Tabs with a searchable pane.</summary>
        private bool TabHasSearch
        {
            get { string t = _tab < TabNames.Length ? TabNames[_tab] : ""; return t == "Host" || t == "Guide"; }
        }

        /// <summary>Opens the search. <paramref name="pad"/> shows the on-screen keyboard with focus on its first key;
        /// otherwise the search box takes typed text straight away.</summary>
        private void FocusSearch(bool pad)
        {
            CancelNumEdit(); // taking focus out of a number-edit box cancels the edit
            if (_presetTyping) { _presetTyping = false; _searching = false; }
            _searchFocusReq = true;
            if (pad) { _searching = false; _osk = true; _oskFocusPending = true; }
            else { _osk = false; _searching = true; }
            MenuSound(UiSound.Click);
        }

        /// <summary>Leaves text entry and moves the focus from the search box down into the results.</summary>
        private void SearchToResults()
        {
            _searching = false;
            EnterFocusMode(NavDevice.Keyboard);
            _padMode = true;
            if (_searchBoxKey != 0) _focusKey = _searchBoxKey;
            MoveFocus(new Vector2(0f, 1f));
        }

        /// <summary>Registers a Controls category header and reports whether it is the selected one.</summary>
        private bool CtlCat(string name)
        {
            _ctlCats.Add(name);
            _ctlOn = _ctlCats.Count - 1 == _ctlCat;
            if (_ctlOn) _ctlCurName = name;
            return _ctlOn;
        }

        /// <summary>True when this section is the selected one in the shown category list.</summary>
        private bool CtlShowing(string name) { return _ctlCat < _ctlCatsShown.Count && _ctlCatsShown[_ctlCat] == name; }

        /// <summary>The settings field behind a row label; an unknown label comes back null.</summary>
        private ConfigEntryBase SettingByLabel(string label)
        {
            if (_setByLabel == null)
            {
                var c = Plugin.Cfg;
                _setByLabel = new Dictionary<string, ConfigEntryBase>
                {
                    ["TEXT SIZE"] = c.UiTextScale, ["HUD SIZE"] = c.HudScale, ["LIST"] = c.NoticeListPos,
                    ["CLASS TAB"] = c.ClassTabStart, ["RUN STATUS"] = c.RunLineMode,
                    ["AUTO-HIDE"] = c.NoticeAutoHide, ["ASK BEFORE SALVAGE"] = c.SalvageConfirm, ["DURATION"] = c.PopupDuration, ["MAX SHOWN"] = c.PopupMaxStack,
                    ["FEEDBACK"] = c.HealFeedback, ["BIG HEAL"] = c.LargeHealThreshold, ["MENU BUTTON HOLD TIME"] = c.PadMenuHoldSeconds,
                };
            }
            ConfigEntryBase e;
            return _setByLabel.TryGetValue(label, out e) ? e : null;
        }

        /// <summary>Called from a settings row on repaint: when the row is focused, or hovered by the mouse outside pad mode,
        /// it becomes the setting shown in the detail pane.</summary>
        private void NoteSetting(Rect r, string label, ConfigEntryBase entry, string boundTo = "")
        {
            if (_probeOn || Event.current.type != EventType.Repaint) return;
            if (!IsFocused(r) && (_padMode || !r.Contains(Event.current.mousePosition))) return;
            if (ReferenceEquals(label, _setPickRaw) && ReferenceEquals(entry, _setPickEntry) && boundTo == _setPickBound && _setPickCat == _ctlCurName) return;
            _setPickRaw = label;
            _setPickBound = boundTo;
            _setPickLabel = label.Length > 1 && label == label.ToUpperInvariant() ? label[0] + label.Substring(1).ToLowerInvariant() : label;
            _setPickEntry = entry;
            _setPickCat = _ctlCurName;
            _setPickExtra = boundTo != "" ? "Bound to: " + boundTo : "";
        }

        private static string FmtSetting(object v)
        {
            switch (v)
            {
                case null: return "-";
                case bool b: return b ? "On" : "Off";
                case float f: return f.ToString("0.##", CultureInfo.InvariantCulture);
                case double d: return d.ToString("0.##", CultureInfo.InvariantCulture);
                case KeyCode k: return k == KeyCode.None ? "Unbound" : k.ToString();
                case string s: return s == "" ? "-" : s;
                default: return v.ToString() ?? "-";
            }
        }

        /// <summary>The Controls sidebar: the category buttons at the top, and the count of unsaved changes once there are any.</summary>
        private void DrawSettingsSide(Rect side)
        {
            _ctlCatsShown.Clear(); _ctlCatsShown.AddRange(_ctlCats);
            float ch = Mathf.Max(BtnH - 4f, LineH(_bodyB) + 16f);
            float cy = side.y;
            for (int i = 0; i < _ctlCatsShown.Count; i++)
            {
                Rect r = new Rect(side.x, cy, side.width, ch);
                if (r.yMax > side.yMax) break;
                bool sel = i == _ctlCat, hot = Hover(r);
                Card(r, sel, hot && !sel);
                float icon = Mathf.Round(LineH(_bodyB) * 0.95f);
                DrawIcon(new Rect(r.x + PadIn, r.y + (ch - icon) / 2f, icon, icon), _ctlCatsShown[i], sel ? ClassTheme.Cur.AccentText : TextSecondary);
                float tx = r.x + PadIn + icon + 8f;
                ShadowLabel(new Rect(tx, r.y + (ch - LineH(_bodyB)) / 2f, r.xMax - PadIn - tx, LineH(_bodyB) + 2f), _ctlCatsShown[i].ToUpperInvariant(), _bodyB, sel ? ClassTheme.Cur.AccentText : TextMain);
                if (Clicked(r) && i != _ctlCat) { _ctlCat = i; _controlsScroll = Vector2.zero; MenuSound(UiSound.Tick); }
                cy += ch + 4f;
            }
            int n = SettingsSync.Unsaved ? SettingsSync.UnsavedCount() : 0;
            if (n > 0 && cy + LineH(_smallLine) <= side.yMax)
            {
                // Icon sized and centred on the small line beside it.
                float ms = LineH(_smallLine), mic = Mathf.Round(ms * 0.8f);
                cy += 8f;
                StatusIcon(new Rect(side.x, cy + (ms - mic) / 2f, mic, mic), UiStatus.Pending);
                Label(new Rect(side.x + mic + 4f, cy, side.width - mic - 4f, ms + 2f), string.Format("{0} change{1} not saved", n, n == 1 ? "" : "s"), _smallLine);
            }
        }

        /// <summary>Height of one unboxed settings row.</summary>
        private float SettingRowH { get => Mathf.Max(BtnH, LineH(_bodyB) + 16f); }

        /// <summary>An all-caps label with only its first letter kept upper case; any other label is returned as it is.
        /// Memoised per raw label.</summary>
        private string NiceLabel(string label)
        {
            string s;
            if (_niceLabel.TryGetValue(label, out s)) return s;
            s = label.Length > 1 && label == label.ToUpperInvariant() ? label[0] + label.Substring(1).ToLowerInvariant() : label;
            _niceLabel[label] = s;
            return s;
        }

        /// <summary>One setting's description as a single short line: a short leading "label: " prefix dropped, cut at the
        /// first sentence end. Memoised per entry.</summary>
        private string SettingSummary(ConfigEntryBase e)
        {
            if (e == null) return "";
            string s;
            if (_setSummary.TryGetValue(e, out s)) return s;
            // Drop a short leading prefix, so the meaning survives the column being cut short.
            string t = e.Description?.Description ?? "";
            int n = t.IndexOf(": ", StringComparison.Ordinal);
            if (n > 0 && n < 24) t = t.Substring(n + 2);
            int i = t.IndexOf(". ", StringComparison.Ordinal);
            if (i > 0) t = t.Substring(0, i);
            t = t.TrimEnd('.');
            if (t.Length > 0) t = char.ToUpperInvariant(t[0]) + t.Substring(1);
            _setSummary[e] = t;
            return t;
        }

        /// <summary>The common frame of an unboxed settings row: its card, the setting's name, a "Changed" tag when the entry
        /// is unsaved, and a one-line summary in the room left. Callers reserve room on the right for their control.</summary>
        private void SettingRowFrame(Rect left, Rect row, string name, ConfigEntryBase e)
        {
            bool hover = Hover(row);
            object orig;
            bool unsaved = e != null && SettingsSync.Unsaved && (orig = SettingsSync.OriginalOf(e)) != null && !Equals(orig, e.BoxedValue);
            Card(row, false, hover);
            float nameW = Mathf.Clamp(row.width * 0.3f, 150f, 260f);
            float bodyH = LineH(_bodyB), smallH = LineH(_smallLine);
            ShadowLabel(new Rect(left.x + PadIn, row.y + (row.height - bodyH) / 2f, nameW, bodyH + 2f), FitWidth("sn|" + name + nameW.ToString("0"), name.ToUpperInvariant(), _bodyB, nameW), _bodyB, TextMain);
            float sx = left.x + PadIn + nameW + 8f;
            float rEdge = left.xMax - 8f;
            if (unsaved) { float cw = ChipW("Changed", true); Chip(rEdge - cw, row.y + (row.height - ChipH) / 2f, UiStatus.Pending, "Changed"); rEdge -= cw + 8f; }
            string note = SettingSummary(e);
            float slack = rEdge - sx;
            if (note != "" && slack > 50f) Label(new Rect(sx, row.y + (row.height - smallH) / 2f, slack, smallH + 2f), FitWidth("ss|" + name + slack.ToString("0"), note, _smallLine, slack), _smallLine);
        }

        /// <summary>One boolean row: the frame above and an ON/OFF toggle; a click or left/right calls <c>flip</c>.</summary>
        private void SettingRowToggle(Rect r, string name, ConfigEntry<bool> entry, bool on, bool enabled, Action flip)
        {
            float tw = Mathf.Max(64f, TextW("OFF", _smallLine) + 52f);
            Rect lbl = new Rect(r.x, r.y, r.width - tw - 8f, r.height);
            SettingRowFrame(lbl, r, name, entry);
            float dh = Mathf.Round(Mathf.Min(22f, r.height - PadIn)), dw = dh * 1.9f;
            Rect g = new Rect(r.xMax - PadIn - dw, r.y + (r.height - dh) / 2f, dw, dh);
            var cl = ClassTheme.Cur;
            Fill(g, enabled ? (on ? Accent : cl.PanelHi) : cl.PanelDim);
            Border(g, cl.Line);
            float pd = dh - 6f;
            Fill(new Rect(on ? g.xMax - 3f - pd : g.x + 3f, g.y + 3f, pd, pd), on ? cl.OnAccent : TextMuted);
            string lblTxt = on ? "ON" : "OFF";
            float lw = TextW(lblTxt, _smallLine);
            Label(new Rect(g.x - 8f - lw, r.y + (r.height - LineH(_smallLine)) / 2f, lw + 2f, LineH(_smallLine) + 2f), lblTxt, _smallLine);
            if (!enabled)
            {
                if (Clicked(r)) MenuSound(UiSound.Error);
                return;
            }
            if (Clicked(r)) flip();
            // Left and right both flip it.
            AdjustHandlers(r, flip, flip);
        }

        /// <summary>The detail pane for the picked setting: its description, current value, unsaved change, default and
        /// config location, with a Default action for settings that are not host-synced.</summary>
        private DetailInfo SettingsDetail()
        {
            DetailInfo d = _setDetail;
            if (_setPickLabel == "")
            {
                // Stable text so the detail does not rebuild every frame.
                if (d.Name != "" || d.EmptyTitle == "") { d.Begin(""); d.EmptyTitle = "Select a setting"; d.EmptyText = "What it does, its default and what you changed show here."; }
                return d;
            }
            ConfigEntryBase e = _setPickEntry;
            object cur = e != null ? e.BoxedValue : null, orig = e != null ? SettingsSync.OriginalOf(e) : null;
            bool unsaved = e != null && orig != null && !Equals(orig, cur);
            int setSig = HashCode.Combine(_setPickLabel, _setPickCat, _setPickExtra, FmtSetting(cur), unsaved, SettingsSync.History.Count, _layoutVersion);
            if (setSig == _setDetailSig && d.Name != "") return d;
            _setDetailSig = setSig;
            d.Begin(setSig.ToString());
            bool hostSetting = e != null && SettingsSync.IsSynced(e.Definition);
            d.Type = "Setting · " + _setPickCat + " · " + (hostSetting ? "host setting" : "your game only");
            d.Name = _setPickLabel;
            if (unsaved) d.Status.Add((UiStatus.Pending, "Changed, not saved"));
            string desc = e?.Description?.Description ?? "";
            d.Now = (desc != "" ? desc : _setPickLabel + ".") + (_setPickExtra != "" ? "\n" + _setPickExtra : "") + (e != null ? "\n<color=#9a9ca0>Now: " + FmtSetting(cur) + "</color>" : "");
            if (unsaved) d.Next.Add((_setPickLabel, FmtSetting(orig), FmtSetting(cur), true));
            if (e != null) d.Needs = "Default: " + FmtSetting(e.DefaultValue) + ". Saved in the config file under [" + e.Definition.Section + "] " + e.Definition.Key + ".";
            if (e != null && !hostSetting)
            {
                var ent = e;
                d.Act("Default", BtnKind.Secondary, !Equals(e.DefaultValue, cur), () => SettingsSync.SaveLocalChange(() => ent.BoxedValue = ent.DefaultValue), "Already the default.");
            }
            return d;
        }

        /// <summary>Save, Undo, this section's own reset, and the destructive reset-everything one, which asks first.</summary>
        private void SettingsActionBar()
        {
            bool u = SettingsSync.Unsaved;
            BarAct("Save", BtnKind.Primary, u, () => { SettingsSync.SaveAll(); MenuSound(UiSound.Confirm); Toast("Settings saved", Good); }, false, "Nothing changed yet.");
            BarAct("Undo", BtnKind.Secondary, u, () => { SettingsSync.UndoLast(); MenuSound(UiSound.Back); }, false, "Nothing to undo.");
            Action reset = _ctlReset;
            BarAct("Reset section", BtnKind.Secondary, reset != null, () => { if (reset != null) { SettingsSync.SaveLocalChange(reset); MenuSound(UiSound.Back); } }, false, "This section has nothing to reset.");
            // Resets every setting and binding at once, so it needs its own confirmation.
            BarAct("Reset all", BtnKind.Danger, true, () => AskConfirm("RESET ALL SETTINGS?", "Every one of your own settings and key bindings goes back to its default. Undo takes it back until you save.", "Reset all", () =>
            {
                SettingsSync.SaveLocalChange(ResetAllSettings);
                _rebind = Rebind.None;   // drops out of a rebind that may have just been reset under it
                MenuSound(UiSound.Back);
            }, true), true, "");
            int n = u ? SettingsSync.UnsavedCount() : 0;
            BarNote(n > 0 ? string.Format("{0} change{1} not saved · they apply now, Undo takes them back", n, n == 1 ? "" : "s") : "Your own settings: they only change your game");
        }

        /// <summary>Every setting the player tunes themselves and every key binding, put back to its default.
        /// Host-wide rules are left alone.</summary>
        private static void ResetAllSettings()
        {
            ModConfig c = Plugin.Cfg;
            Reset(c.MenuKey); Reset(c.AbilityKey);
            Reset(c.PadMenuButton); Reset(c.PadAbilityButton);
            Reset(c.PadMenuHoldSeconds);
            Reset(c.MenuConfirmKey); Reset(c.MenuBackKey); Reset(c.MenuTabLeftKey); Reset(c.MenuTabRightKey); Reset(c.MenuSecondaryKey);
            Reset(c.PadConfirmButton); Reset(c.PadBackButton); Reset(c.PadTabLeftButton); Reset(c.PadTabRightButton); Reset(c.PadSecondaryButton);
            Reset(c.PadMainTabLeftButton); Reset(c.PadMainTabRightButton);
            Reset(c.MenuAttrConfirmKey); Reset(c.MenuAttrResetKey);
            Reset(c.PadAttrConfirmButton); Reset(c.PadAttrResetButton);
            Reset(c.HumKey); Reset(c.HandOffKey); Reset(c.MimicSwapKey); Reset(c.CartFollowKey); Reset(c.PadCartFollowButton);
            Reset(c.SalvageKey); Reset(c.PadSalvageButton);
            Reset(c.PadHumButton); Reset(c.PadHandOffButton); Reset(c.PadMimicSwapButton);
            Reset(c.CallOutKey); Reset(c.PadCallOutButton);
            Reset(c.HighlightsKey); Reset(c.PadHighlightsButton);
            Reset(c.TeamPanelKey); Reset(c.PadTeamPanelButton);
            Reset(c.NoticeCycleKey); Reset(c.PadNoticeCycleButton);
            Reset(c.NoticeDismissKey); Reset(c.PadNoticeDismissButton);
            Reset(c.MenuClassViewKey); Reset(c.PadClassViewButton);
            Reset(c.UiTextScale); Reset(c.FitTextToBoxes); Reset(c.MaxTextGrow); Reset(c.ReducedEffects);
            Reset(c.PopupsEnabled); Reset(c.PopupXp); Reset(c.PopupLevel); Reset(c.PopupLoot); Reset(c.PopupContracts); Reset(c.PopupPerks); Reset(c.PopupOther);
            Reset(c.PopupCurrency);
            Reset(c.PopupDuration); Reset(c.PopupMaxStack); Reset(c.HealFeedback); Reset(c.HealSounds); Reset(c.LargeHealThreshold);
            Reset(c.MenuUndoKey);
            Reset(c.HudScale); Reset(c.ColorblindMode); Reset(c.ReducedMotion); Reset(c.ShowHud); Reset(c.UiSounds);
            Reset(c.NoticeListPos); Reset(c.ClassTabStart); Reset(c.RunLineMode); Reset(c.NoticeAutoHide); Reset(c.SalvageConfirm);
        }

        // ------------------------------------------------------------------ menu panes --

        /// <summary>The research section: both research groups in one box, scrolled when they no longer fit the area.</summary>
        private void DrawShopResearch(Rect area)
        {
            bool overflow = area.height < _shopResH;   // one frame late, the footer test already used in other panes
            Rect box = area;
            if (overflow)
            {
                _shopResScroll = BeginScroll(ScrollShopResearch, area, _shopResScroll, new Rect(0f, 0f, ScrollW(area), _shopResH));
                box = new Rect(0f, 0f, ScrollW(area), _shopResH);   // y 0 in scroll space: nothing important above the first row
            }
            float y = box.y;
            if (ShopResearchAnyE()) y = DrawShopResearchE(box, y);
            if (ShopResearchAnyC()) y = DrawShopResearchC(box, y);
            if (overflow) EndScroll();
            if (Event.current.type == EventType.Repaint) _shopResH = Mathf.Max(40f, Mathf.Ceil(y - box.y));
        }

        /// <summary>Whether an individual shop section is currently locked, and why. Tier-gated sections lock below their
        /// reputation tier; others lock when their feature is off in the lobby or not yet reached.</summary>
        private bool SectionLocked(int s, out string why)
        {
            why = "";
            int tier = ShopTier;
            if (s == 2 && tier < 2) { why = "Unlocks at Regular reputation"; return true; }
            if (s == 7 && tier < 1) { why = "Unlocks at Customer reputation"; return true; }
            if (s == 5 && !Plugin.Cfg.ShopCrates.Value) { why = "Crates are turned off in this lobby"; return true; }
            if (s == 9 && !RunDepth.Unlocked("blackmarket")) { why = RunDepth.Enabled ? string.Format("Unlocks at level {0}", RunDepth.LevelOf("blackmarket")) : "Deep-run content is off in this lobby"; return true; }
            if (s == 11 && !Market.On) { why = "The market is turned off in this lobby"; return true; }
            if (s == 12 && !ShopResearchAnyE() && !ShopResearchAnyC()) { why = Research.On ? "Research unlocks (Pawn Counter, Futures, Gun Bench, Gear Exchange) show here" : "Research is turned off in this lobby"; return true; }
            if (s == 10 && !RunDepth.Unlocked("contraband")) { why = RunDepth.Enabled ? string.Format("Unlocks at level {0}", RunDepth.LevelOf("contraband")) : "Deep-run content is off in this lobby"; return true; }
            return false;
        }

        /// <summary>The stock entries that belong to one section: featured stock for section 0, the black market and
        /// contraband by their section tag, and the plain sections by kind.</summary>
        private List<ShopEntry> SectionEntries(RunSave run, int s)
        {
            var list = new List<ShopEntry>();
            foreach (var ent in run.shopStock)
            {
                if (s == 0) { if (ent.featured) list.Add(ent); }
                else if (s == 9 || s == 10) { if (ent.section == (s == 9 ? "black" : "contra")) list.Add(ent); }
                else if (ent.section == "") { if (s == 1 && ent.kind == "gear" && !ent.featured) list.Add(ent); else if (s == 2 && ent.kind == "module") list.Add(ent); else if (s == 3 && ent.kind == "cons") list.Add(ent); }
            }
            return list;
        }

        /// <summary>Draws the shop tab; when its body showed no detail of its own, a placeholder detail is shown.</summary>
        private void DrawShopTab(Rect area)
        {
            _shopShown = null;
            DrawShopTabBody(area);
            if (_shopShown == null) ShowDetail(TabDetail("Point at something", "An item, a service or a vote shows in full here."));
        }

        /// <summary>The shop tab itself: reputation, the cart, the vendor line and votes at the top, then the section tabs and
        /// the selected section's page, with the hovered or selected item shown in the detail pane.</summary>
        private void DrawShopTabBody(Rect area)
        {
            RunSave run = _store.Data;
            bool open = Shop.OpenNow;
            _tip = default;
            float rowH = BtnH;
            int tier = ShopTier, next = tier + 1 < ShopX.TierAt.Length ? ShopX.TierAt[tier + 1] : -1;
            // The cart's action buttons sized to what they say at this scale, so nothing reads as cut short.
            float cartW = Mathf.Min(area.width * 0.36f, Mathf.Max(300f, TextW("> BUY CART: 10  (9,999 SCRAP)", _btn) + TextW("> CLEAR", _btn) + 48f));
            float statW = Mathf.Max(120f, area.xMax - cartW - 16f - area.x);
            string unlocks = next > 0 ? "next (" + ShopX.TierNames[tier + 1] + "): " + ShopX.TierUnlocks[tier + 1] : "every tier unlocked";
            Label(new Rect(area.x, area.y + 2f, statW, LineH(_smallLine) + 2f), "<color=#ffd75a>REPUTATION: " + ShopX.TierNames[tier].ToUpperInvariant() + "</color>  " + (next > 0 ? string.Format("{0}/{1}", run.shopRep, next) : "max") + "  <color=#9a9ca0>· " + unlocks + "</color>", _smallLine);
            float frac = next > 0 ? (float)(run.shopRep - ShopX.TierAt[tier]) / (next - ShopX.TierAt[tier]) : 1f;
            Bar(new Rect(area.x, area.y + LineH(_smallLine) + 8f, statW, 5f), frac, new Color(1f, 0.74f, 0.22f));
            float bx = area.xMax - cartW;
            string cartLab = _cart.Count == 0 ? "Cart: empty" : string.Format("Buy cart: {0}  ({1})", _cart.Count, Scrap.Price(CartTotal()));
            float clearW = Mathf.Max(90f, TextW("> CLEAR", _btn) + S4);
            if (Btn(new Rect(bx, area.y, cartW - clearW - 4f, rowH), cartLab, _cart.Count > 0 && open)) BuyCart();
            if (Btn(new Rect(area.xMax - clearW, area.y, clearW, rowH), "Clear", _cart.Count > 0)) _cart.Clear();
            float sy = area.y + rowH + 4f;
            string openLine = open ? "<color=#73ff66>SHOP OPEN</color> · restocks next shop visit" : "<color=#9a9ca0>SHOP CLOSED</color> - it opens in the shop between levels";
            if (UnityEngine.Time.unscaledTime - _vendorLineAt > 20f) Vendor(ShopX.VendorBrowse);
            Label(new Rect(area.x, sy, area.width, LineH(_smallLine) + 2f), openLine + "     <color=#ffb21e><b>RIVET:</b></color> <i>\"" + _vendorLine + "\"</i>", _smallLine);
            sy += LineH(_smallLine) + 8f;
            sy = DrawShopVoteStrip(area, sy);                 // votes lead the screen
            if (_shopVote != "")
            {
                DrawShopVoteView(new Rect(area.x, sy, area.width, area.yMax - sy));
                return;
            }
            sy = DrawShopSectionTabs(area, sy, run);
            Rect strip = new Rect(area.x, sy, area.width, area.yMax - sy);
            string locWhy;
            if (SectionLocked(_shopSection, out locWhy)) { EmptyState(strip, "crate", ShopSections[_shopSection] + " is locked", locWhy); return; }
            switch (_shopSection)
            {
                case 4: DrawShopServices(strip); return;
                case 5: DrawShopCrates(strip, run, open); return;
                case 6: DrawShopBuyback(strip, run, open); return;
                case 7: DrawShopWishlist(strip, run); return;
                case 8: DrawShopBoons(strip); return;
                case 11: DrawShopMarket(strip); return;
                case 12: DrawShopResearch(strip); return;   // own overflow-scroll path: independent of the grid's
            }
            List<ShopEntry> items = SectionEntries(run, _shopSection);
            if (run.shopStock.Count == 0 || items.Count == 0)
            {
                EmptyState(strip, "crate", run.shopStock.Count == 0 ? "No stock yet" : "Sold out",
                    "Rivet restocks every time the team reaches the shop between levels.");
                return;
            }
            if (Event.current.type == EventType.Repaint) _shopHover = -1;   // recomputed by DrawShopGrid just below
            DrawShopGrid(strip, run, items, open);
            // A cell under the pointer takes the detail pane, otherwise the selection does; with neither a placeholder shows.
            int pick = (_shopHoverShown >= 0 && _shopHoverShown < items.Count) ? _shopHoverShown : _shopSel;
            if (pick >= 0 && pick < items.Count) { _shopShown = ShopEntryDetail(run, items[pick], open); ShowDetail(_shopShown); }
            else { _shopShown = TabDetail("Select an item", "Its details, a comparison, and Buy, Add to cart and Lock show here."); ShowDetail(_shopShown); }
        }
    }
}
