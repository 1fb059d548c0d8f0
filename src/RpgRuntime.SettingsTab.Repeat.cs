/*
 * Draws one pass of the settings tab: a category column on the left and, on the right, sections of
 * toggles, stepped value pickers and key-binding rows. Each section is drawn only when its
 * category check passes. Most sections register cell widths with FlowCell, let FlowRow place the
 * cells and advance y, then draw each control into the rect that _flowR holds for that cell's
 * index. Step buttons are closures over the value read during this call, and they write the new
 * value inside SettingsSync.SaveLocalChange. The drawn height is kept in _controlsContentH and
 * read on the next call to decide whether to scroll, so scrolling follows a change in height one
 * call later. The category side, the detail pane and the action bar are drawn after the content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Lays out the tab into area, keeping the running vertical position in y. Each section
        /// advances y by what it drew plus a gap, so the final y gives the content height used for
        /// scrolling.
        /// </summary>
        private void DrawControlsTab(Rect area)
        {
            ModConfig context = Plugin.Cfg;
            // The category column takes a fifth of the width, kept between 170 and 230 pixels. For
            // example, a 1000-pixel area gives 200 and a 600-pixel area gives 170. The content
            // area is whatever remains after a 16-pixel gap.
            float catsWidth = Mathf.Clamp(area.width * 0.20f, 170f, 230f);
            Rect cats = new Rect(area.x, area.y, catsWidth, area.height);
            area = new Rect(cats.xMax + 16f, area.y, area.width - catsWidth - 16f, area.height);
            _ctlCats.Clear();
            _ctlReset = null;
            // Stays true for the whole content pass and is set back to false before the side
            // column, detail and action bar are drawn.
            _setRowsMode = true;
            // If the remembered category index is past the end of the shown-category list, it
            // falls back to the first entry. An empty list leaves the index as it is.
            if (_ctlCatsShown.Count > 0 && _ctlCat >= _ctlCatsShown.Count) _ctlCat = 0;
            // _controlsContentH is the height measured at the end of the previous call, so the
            // scroll decision uses that call's content rather than this one's.
            float _csavc = _controlsContentH;
            bool _cscroll = area.height < _csavc;
            // Inside the scroll view, drawing restarts at 0,0 with the full content height. That
            // is why area is replaced here, and why the height measured at the end subtracts
            // area.y.
            if (_cscroll) { _controlsScroll = BeginScroll(ScrollControls, area, _controlsScroll, new Rect(0f, 0f, ScrollW(area), _csavc)); area = new Rect(0f, 0f, ScrollW(area), _csavc); }
            float y = area.y;
            // Each CtlCat call names a category, and its block is drawn only when the call returns
            // true.
            if (CtlCat("Lobby"))
            {
                y = DrawDifficultySelector(area, y, true);
                y = DrawAscensionPicker(area, y);
            }
            if (CtlCat("Interface"))
            {
                // The reset delegate restores every setting that this section draws.
                SectionWithReset(area, ref y, "INTERFACE", "Text size and how text fits", delegate { Reset(context.UiTextScale); Reset(context.FitTextToBoxes); Reset(context.MaxTextGrow); Reset(context.ReducedEffects); });
                // The value is clamped so that a config value outside 75%–200% still displays and
                // steps from the nearest limit.
                float ws = Mathf.Clamp(context.UiTextScale.Value, 0.75f, 2f);
                // Steps are 0.10, snapped to a 0.05 grid. For example, 1.00 goes to 1.10 up or
                // 0.90 down, and 0.80 down gives 0.70, which is raised to the 0.75 floor. The 0.76
                // and 1.99 thresholds sit just inside the limits, so a value at a limit gets a
                // null action for that direction.
                System.Action wsDown = ws > 0.76f ? delegate { SettingsSync.SaveLocalChange(delegate { context.UiTextScale.Value = Mathf.Max(0.75f, Mathf.Round((ws - 0.10f) * 20f) / 20f); }); } : (System.Action)null;
                System.Action wsUp = ws < 1.99f ? delegate { SettingsSync.SaveLocalChange(delegate { context.UiTextScale.Value = Mathf.Min(2f, Mathf.Round((ws + 0.10f) * 20f) / 20f); }); } : (System.Action)null;
                // Cells must be registered before FlowRow places them. Each FlowCell returns the
                // index into _flowR where that cell's rect is found after FlowRow. The text-size
                // cell is measured with "200%", the widest value it can show.
                FlowBegin();
                int wTextSize = FlowCell(ValueGroupW("TEXT SIZE", "200%"));
                int wFit = FlowCell(ToggleW("Fit to boxes"));
                int wFx = FlowCell(ToggleW("Reduced effects"));
                FlowRow(area, ref y);
                // Typed input is in percent (75 to 200) and is stored divided by 100, so typing
                // 125 stores 1.25.
                ValueGroup(_flowR[wTextSize], "TEXT SIZE", string.Format("{0}%", Mathf.RoundToInt(ws * 100f)), wsDown, wsUp, delegate (double d) { SetTyped(d, 75, 200, 0, delegate (double v) { context.UiTextScale.Value = (float)(v / 100d); }); }, Mathf.RoundToInt(ws * 100f).ToString(), null);
                Toggle(_flowR[wFit], "Fit to boxes", context.FitTextToBoxes);
                Toggle(_flowR[wFx], "Reduced effects", context.ReducedEffects);
                y += 16f;
            }
            if (CtlCat("HUD"))
            {
                SectionWithReset(area, ref y, "HUD", "What shows on screen while you play", delegate { Reset(context.ShowHud); Reset(context.HudScale); Reset(context.TriageBars); Reset(context.TriageList); Reset(context.ShowMenuHint); Reset(context.MenuHintInLevels); Reset(context.ShowBoons); });
                // HUD scale steps by 0.1 on a 0.1 grid between 1.0 and 1.6, so 1.2 up gives 1.3. A
                // typed 155 stores 1.55, and the next up step is held at 1.6 by the Min. The 1.01
                // and 1.59 thresholds drop the step action at each limit.
                float hsv = Mathf.Clamp(context.HudScale.Value, 1f, 1.6f);
                FlowBegin();
                int wHud = FlowCell(ToggleW("Show HUD"));
                int wHudSize = FlowCell(ValueGroupW("HUD SIZE", "160%"));
                int wBars = FlowCell(ToggleW("Medic: bars over heads"));
                int wList = FlowCell(ToggleW("Medic: team list"));
                int wHint = FlowCell(ToggleW("Menu key hint"));
                int wHintLevels = FlowCell(ToggleW("Hint in levels too"));
                int wBoonsOn = FlowCell(ToggleW("Run boons on the HUD"));
                FlowRow(area, ref y);
                Toggle(_flowR[wHud], "Show HUD", context.ShowHud);
                ValueGroup(_flowR[wHudSize], "HUD SIZE", string.Format("{0}%", Mathf.RoundToInt(hsv * 100f)), hsv > 1.01f ? delegate { SettingsSync.SaveLocalChange(delegate { context.HudScale.Value = Mathf.Max(1f, Mathf.Round((hsv - 0.1f) * 10f) / 10f); }); } : (System.Action)null, hsv < 1.59f ? delegate { SettingsSync.SaveLocalChange(delegate { context.HudScale.Value = Mathf.Min(1.6f, Mathf.Round((hsv + 0.1f) * 10f) / 10f); }); } : (System.Action)null, delegate (double d) { SetTyped(d, 100, 160, 0, delegate (double v) { context.HudScale.Value = (float)(v / 100d); }); }, Mathf.RoundToInt(hsv * 100f).ToString(), null);
                Toggle(_flowR[wBars], "Medic: bars over heads", context.TriageBars);
                Toggle(_flowR[wList], "Medic: team list", context.TriageList);
                Toggle(_flowR[wHint], "Menu key hint", context.ShowMenuHint);
                Toggle(_flowR[wHintLevels], "Hint in levels too", context.MenuHintInLevels);
                Toggle(_flowR[wBoonsOn], "Run boons on the HUD", context.ShowBoons);
                y += 16f;
            }
            if (CtlCat("Action needed"))
            {
                SectionWithReset(area, ref y, "ACTION NEEDED", "Votes and choices that wait on you", delegate { Reset(context.NoticeBanner); Reset(context.NoticeListPos); Reset(context.NoticeSound); Reset(context.NoticeOpenToTab); Reset(context.ClassTabStart); Reset(context.RunLineMode); Reset(context.RunSummaryCard); Reset(context.AbilityRingSeconds); Reset(context.AbilityReadySound); Reset(context.NoticeFinalReminder); Reset(context.NoticeAutoHide); Reset(context.NoticeHideVotes); Reset(context.NoticeHideChoices); Reset(context.NoticeHideReminders); });
                // npUp adds one and npDown adds two modulo 3, which is one step back, so both wrap
                // around the three positions. From 2, up gives 0; from 0, down gives 2. The
                // arithmetic relies on NoticeListPosition having the values 0, 1 and 2.
                NoticeListPosition npos = context.NoticeListPos.Value;
                // Any value other than Above or LeftMiddle is shown as BOTTOM CENTRE.
                string npName = npos == NoticeListPosition.Above ? "ABOVE HUD" : npos == NoticeListPosition.LeftMiddle ? "LEFT MIDDLE" : "BOTTOM CENTRE";
                System.Action npUp = delegate { SettingsSync.SaveLocalChange(delegate { context.NoticeListPos.Value = (NoticeListPosition)(((int)npos + 1) % 3); }); };
                System.Action npDown = delegate { SettingsSync.SaveLocalChange(delegate { context.NoticeListPos.Value = (NoticeListPosition)(((int)npos + 2) % 3); }); };
                FlowBegin();
                int wNbOn = FlowCell(ToggleW("Banner"));
                int wNbSound = FlowCell(ToggleW("Alert sound"));
                int wNbTab = FlowCell(ToggleW("Menu key opens it"));
                int wNbPos = FlowCell(ValueGroupW("LIST", "BOTTOM CENTRE"));
                // _cvDown adds one and _cvUp adds two, which is one step back. The ValueGroup call
                // for this picker passes _cvUp in the decreasing slot and _cvDown in the
                // increasing and final slots, so forward is +1.
                ClassTabStartView _cv = context.ClassTabStart.Value;
                string _cvName = _cv == ClassTabStartView.Talents ? "TALENTS" : _cv == ClassTabStartView.TalentsWhenPoints ? "TALENTS IF POINTS" : "OVERVIEW";
                System.Action _cvDown = delegate { SettingsSync.SaveLocalChange(delegate { context.ClassTabStart.Value = (ClassTabStartView)(((int)_cv + 1) % 3); }); };
                System.Action _cvUp = delegate { SettingsSync.SaveLocalChange(delegate { context.ClassTabStart.Value = (ClassTabStartView)(((int)_cv + 2) % 3); }); };
                // The cell index in wRunLine holds the CLASS TAB picker, and the one in wRunStatus
                // holds RUN STATUS.
                int wRunLine = FlowCell(ValueGroupW("CLASS TAB", "TALENTS IF POINTS"));
                // Same pattern over three values: _rlDown adds one, and _rlUp adds two modulo 3 to
                // move one back.
                RunLineShow _rl = context.RunLineMode.Value;
                string _rlName = _rl == RunLineShow.Always ? "ALWAYS" : _rl == RunLineShow.TruckAndShop ? "TRUCK & SHOP" : "NEVER";
                System.Action _rlDown = delegate { SettingsSync.SaveLocalChange(delegate { context.RunLineMode.Value = (RunLineShow)(((int)_rl + 1) % 3); }); };
                System.Action _rlUp = delegate { SettingsSync.SaveLocalChange(delegate { context.RunLineMode.Value = (RunLineShow)(((int)_rl + 2) % 3); }); };
                int wRunStatus = FlowCell(ValueGroupW("RUN STATUS", "TRUCK & SHOP"));
                int wSummaryCard = FlowCell(ToggleW("Run summary card"));
                int wAbilityRing = FlowCell(ToggleW("Ability seconds"));
                int wAbilitySound = FlowCell(ToggleW("Ability ready sound"));
                int wReminder0 = FlowCell(ToggleW("Deadline reminder"));
                int wHideVotes0 = FlowCell(ToggleW("Hide votes"));
                int wHideChoices0 = FlowCell(ToggleW("Hide choices"));
                int wHideReminders0 = FlowCell(ToggleW("Hide reminders"));
                // Auto-hide uses fixed steps in seconds, where 0 means off.
                float ahv = context.NoticeAutoHide.Value;
                float[] ahSteps = new float[] { 0f, 10f, 20f, 30f, 60f };
                int ahI = 0;
                // Finds the step within half a second of the stored value. A value off the list,
                // such as 45, leaves ahI at 0, so up then goes to 10 and down goes to 60.
                for (int ahJ = 0; ahJ < ahSteps.Length; ahJ++) if (Mathf.Abs(ahSteps[ahJ] - ahv) < 0.5f) ahI = ahJ;
                // Whole seconds are shown, so 20 becomes "20 S"; anything under half a second
                // reads OFF.
                string ahName = ahv < 0.5f ? "OFF" : string.Format("{0:0} S", ahv);
                // Up wraps from 60 back to 0 (OFF). Down adds Length minus one before the modulo,
                // so index 0 moves to the last step instead of going negative.
                System.Action ahUp = delegate { SettingsSync.SaveLocalChange(delegate { context.NoticeAutoHide.Value = ahSteps[(ahI + 1) % ahSteps.Length]; }); };
                System.Action ahDown = delegate { SettingsSync.SaveLocalChange(delegate { context.NoticeAutoHide.Value = ahSteps[(ahI + ahSteps.Length - 1) % ahSteps.Length]; }); };
                // Measured with "60 S", the longest label the steps produce.
                int wAutoHide = FlowCell(ValueGroupW("AUTO-HIDE", "60 S"));
                FlowRow(area, ref y);
                Toggle(_flowR[wNbOn], "Banner", context.NoticeBanner);
                Toggle(_flowR[wNbSound], "Alert sound", context.NoticeSound);
                Toggle(_flowR[wNbTab], "Menu key opens it", context.NoticeOpenToTab);
                // These fixed-choice pickers take no typed input (null and empty text) and pass
                // their forward step again as the final argument.
                ValueGroup(_flowR[wNbPos], "LIST", npName, npDown, npUp, null, string.Empty, npUp);
                ValueGroup(_flowR[wRunLine], "CLASS TAB", _cvName, _cvUp, _cvDown, null, string.Empty, _cvDown);
                ValueGroup(_flowR[wRunStatus], "RUN STATUS", _rlName, _rlUp, _rlDown, null, string.Empty, _rlDown);
                Toggle(_flowR[wSummaryCard], "Run summary card", context.RunSummaryCard);
                Toggle(_flowR[wAbilityRing], "Ability timer", context.AbilityRingSeconds);
                Toggle(_flowR[wAbilitySound], "Ability ready sound", context.AbilityReadySound);
                Toggle(_flowR[wReminder0], "Deadline reminder", context.NoticeFinalReminder);
                Toggle(_flowR[wHideVotes0], "Hide votes", context.NoticeHideVotes);
                Toggle(_flowR[wHideChoices0], "Hide choices", context.NoticeHideChoices);
                Toggle(_flowR[wHideReminders0], "Hide reminders", context.NoticeHideReminders);
                ValueGroup(_flowR[wAutoHide], "AUTO-HIDE", ahName, ahDown, ahUp, null, string.Empty, ahUp);
                // The note builds its text from the current key bindings, so it reflects a rebind
                // on the next draw.
                y = Note(area, y, KeyName(context.MenuKey.Value) + " opens the tab that needs you, " + KeyName(context.NoticeCycleKey.Value) + " goes to the next one, " + KeyName(context.NoticeDismissKey.Value) + " hides one (hold: all). Hidden ones still wait in the menu.");
                y += 8f;
            }
            if (CtlCat("Accessibility"))
            {
                SectionWithReset(area, ref y, "ACCESSIBILITY", "Easier to read and calmer to look at", delegate { Reset(context.ColorblindMode); Reset(context.ReducedMotion); });
                FlowBegin();
                int wCb = FlowCell(ToggleW("Colorblind-friendly"));
                int wMotion = FlowCell(ToggleW("Reduced motion"));
                FlowRow(area, ref y);
                Toggle(_flowR[wCb], "Colorblind-friendly", context.ColorblindMode);
                Toggle(_flowR[wMotion], "Reduced motion", context.ReducedMotion);
                // Points to the Interface and HUD sections for size, rather than repeating those
                // controls here.
                y = Note(area, y, "Reduced motion stops fades, slides and pulsing. Bigger text: Interface > Text size. Bigger HUD: HUD > HUD size.");
                y += 8f;
            }
            if (CtlCat("Audio"))
            {
                SectionWithReset(area, ref y, "AUDIO", "Heal sounds are under Notifications", delegate { Reset(context.UiSounds); });
                FlowBegin();
                int wUiSd = FlowCell(ToggleW("Menu sounds"));
                FlowRow(area, ref y);
                Toggle(_flowR[wUiSd], "Menu sounds", context.UiSounds);
                y += 16f;
            }
            if (CtlCat("Gameplay"))
            {
                SectionWithReset(area, ref y, "GAMEPLAY", null, delegate { Reset(context.SalvageConfirm); });
                FlowBegin();
                int wSalvageAsk = FlowCell(ValueGroupW("ASK BEFORE SALVAGE", "RARE+"));
                FlowRow(area, ref y);
                // SalvageConfirm is a free string. Up cycles Rare+ to All to None to Rare+, and
                // down goes the other way. Any other stored string moves to Rare+ in both
                // directions, and it is shown exactly as stored until then.
                string sa = context.SalvageConfirm.Value;
                System.Action saUp = delegate { SettingsSync.SaveLocalChange(delegate { context.SalvageConfirm.Value = sa == "Rare+" ? "All" : sa == "All" ? "None" : "Rare+"; }); };
                System.Action saDown = delegate { SettingsSync.SaveLocalChange(delegate { context.SalvageConfirm.Value = sa == "Rare+" ? "None" : sa == "None" ? "All" : "Rare+"; }); };
                // The value shown is the raw stored string, while the cell was measured with
                // "RARE+".
                ValueGroup(_flowR[wSalvageAsk], "ASK BEFORE SALVAGE", sa, saDown, saUp, null, string.Empty, saUp);
                y += 16f;
            }
            // Host settings draw their own section and advance y through the ref.
            if (CtlCat("Host settings")) DrawHostSettings(area, ref y);
            if (CtlCat("Notifications"))
            {
                SectionWithReset(area, ref y, "NOTIFICATIONS", null, delegate { Reset(context.PopupsEnabled); Reset(context.PopupXp); Reset(context.PopupLevel); Reset(context.PopupLoot); Reset(context.PopupContracts); Reset(context.PopupPerks); Reset(context.PopupOther); Reset(context.PopupCurrency); Reset(context.PopupDuration); Reset(context.PopupMaxStack); Reset(context.HealFeedback); Reset(context.HealSounds); Reset(context.LargeHealThreshold); });
                // Read once before drawing, so every step closure below works from the values
                // shown in this call.
                bool fxOn = context.PopupsEnabled.Value;
                float dur = context.PopupDuration.Value;
                int stack = context.PopupMaxStack.Value;
                FlowBegin();
                int wPopOn = FlowCell(ToggleW("Notifications"));
                int wPopDur = FlowCell(ValueGroupW("DURATION", "8.5S"));
                int wPopMax = FlowCell(ValueGroupW("MAX SHOWN", "8"));
                FlowRow(area, ref y);
                Toggle(_flowR[wPopOn], "Notifications", context.PopupsEnabled);
                // Duration steps by 0.5 s within 1–8, snapped to halves: 2.5 down gives 2.0, and
                // 7.5 up gives 8.0. The typed-field text uses the invariant culture, so its
                // decimal mark is always a dot.
                ValueGroup(_flowR[wPopDur], "DURATION", string.Format("{0:0.#}S", dur), dur > 1.01f ? delegate { SettingsSync.SaveLocalChange(delegate { context.PopupDuration.Value = Mathf.Max(1f, Mathf.Round((dur - 0.5f) * 2f) / 2f); }); } : (System.Action)null, dur < 7.99f ? delegate { SettingsSync.SaveLocalChange(delegate { context.PopupDuration.Value = Mathf.Min(8f, Mathf.Round((dur + 0.5f) * 2f) / 2f); }); } : (System.Action)null, delegate (double d) { SetTyped(d, 1, 8, 1, delegate (double v) { context.PopupDuration.Value = (float)v; }); }, dur.ToString("0.#", CultureInfo.InvariantCulture), null);
                // Max shown steps by one within 1–8. A typed value is cast to int when stored.
                ValueGroup(_flowR[wPopMax], "MAX SHOWN", stack.ToString(), stack > 1 ? delegate { SettingsSync.SaveLocalChange(delegate { context.PopupMaxStack.Value = Mathf.Max(1, stack - 1); }); } : (System.Action)null, stack < 8 ? delegate { SettingsSync.SaveLocalChange(delegate { context.PopupMaxStack.Value = Mathf.Min(8, stack + 1); }); } : (System.Action)null, delegate (double d) { SetTyped(d, 1, 8, 0, delegate (double v) { context.PopupMaxStack.Value = (int)v; }); }, stack.ToString(), null);
                y += 8f;
                // Each entry pairs a label with its config entry. Scrap.Short supplies the
                // currency label, and the array order sets both the cell order and the drawing
                // order.
                var pk = new[] { ("XP", context.PopupXp), ("Level ups", context.PopupLevel), ("Loot", context.PopupLoot), ("Contracts", context.PopupContracts), ("Perks", context.PopupPerks), (Scrap.Short, context.PopupCurrency), ("Other", context.PopupOther) };
                FlowBegin();
                foreach (var p in pk) FlowCell(ToggleW(p.Item1));
                FlowRow(area, ref y);
                // Uses i directly as the cell index, relying on FlowBegin restarting indices at 0
                // and on each FlowCell taking the next one. The master Notifications value fxOn is
                // passed to every per-kind toggle.
                for (int i = 0; i < pk.Length; i++) Toggle(_flowR[i], pk[i].Item1, pk[i].Item2, fxOn);
                y += 8f;
                HealFeedbackLevel lvl = context.HealFeedback.Value;
                int big = context.LargeHealThreshold.Value;
                // Up from Detailed wraps to Off, and down from Off wraps to Detailed; otherwise
                // the value moves one enum step. This assumes the values between Off and Detailed
                // are consecutive.
                System.Action hUp = delegate { SettingsSync.SaveLocalChange(delegate { context.HealFeedback.Value = lvl >= HealFeedbackLevel.Detailed ? HealFeedbackLevel.Off : lvl + 1; }); };
                System.Action hDown = delegate { SettingsSync.SaveLocalChange(delegate { context.HealFeedback.Value = lvl <= HealFeedbackLevel.Off ? HealFeedbackLevel.Detailed : lvl - 1; }); };
                FlowBegin();
                // The label cell is measured in the _bodyB style plus 8 pixels of padding.
                int wHealLbl = FlowCell(TextW("HEALING", _bodyB) + 8f);
                int wHealLvl = FlowCell(ValueGroupW("FEEDBACK", "DETAILED"));
                int wHealSnd = FlowCell(ToggleW("Heal sounds"));
                int wHealBig = FlowCell(ValueGroupW("BIG HEAL", "100 HP"));
                FlowRow(area, ref y);
                FlowLabel(_flowR[wHealLbl], "HEALING");
                // The level is shown by its enum name through ToString.
                ValueGroup(_flowR[wHealLvl], "FEEDBACK", lvl.ToString(), hDown, hUp, null, string.Empty, hUp);
                Toggle(_flowR[wHealSnd], "Heal sounds", context.HealSounds);
                // The big-heal threshold steps by 5 HP within 5–100, so 100 has no up step and 5
                // has no down step. A typed value is cast to int when stored.
                ValueGroup(_flowR[wHealBig], "BIG HEAL", big.ToString() + " HP", big > 5 ? delegate { SettingsSync.SaveLocalChange(delegate { context.LargeHealThreshold.Value = Mathf.Max(5, big - 5); }); } : (System.Action)null, big < 100 ? delegate { SettingsSync.SaveLocalChange(delegate { context.LargeHealThreshold.Value = Mathf.Min(100, big + 5); }); } : (System.Action)null, delegate (double d) { SetTyped(d, 5, 100, 0, delegate (double v) { context.LargeHealThreshold.Value = (int)v; }); }, big.ToString(), null);
                y += 16f;
            }
            if (CtlCat("Keyboard"))
            {
                // SectionHeader returns the height it used, which is added to y. Each BindRow
                // returns the y just below its row.
                y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "CONTROLS - KEYBOARD & MOUSE", null);
                // Each row shows the current key name and passes the Rebind id for that action.
                y = BindRow(area, y, "Open / close menu", KeyName(context.MenuKey.Value), Rebind.KeyMenu);
                y = BindRow(area, y, "Use class ability", KeyName(context.AbilityKey.Value), Rebind.KeyAbility);
                y = Note(area, y, "Inside the menu: WASD / arrows move.  Space and Backspace always work as confirm / back, Tab / Shift+Tab switch tabs, Page Up / Down scroll.");
                y = BindRow(area, y, "Menu: confirm / select", KeyName(context.MenuConfirmKey.Value), Rebind.KeyConfirm);
                y = BindRow(area, y, "Menu: back / cancel", KeyName(context.MenuBackKey.Value), Rebind.KeyBack);
                y = BindRow(area, y, "Menu: previous sub-tab", KeyName(context.MenuTabLeftKey.Value), Rebind.KeyTabL);
                y = BindRow(area, y, "Menu: next sub-tab", KeyName(context.MenuTabRightKey.Value), Rebind.KeyTabR);
                y = BindRow(area, y, "Menu: secondary action", KeyName(context.MenuSecondaryKey.Value), Rebind.KeySecondary);
                y = BindRow(area, y, "Confirm changes (Class / Attributes / Perks)", KeyName(context.MenuAttrConfirmKey.Value), Rebind.KeyAttrConfirm);
                y = BindRow(area, y, "Reset changes (Class / Attributes / Perks)", KeyName(context.MenuAttrResetKey.Value), Rebind.KeyAttrReset);
                y = BindRow(area, y, "Herald: hum (no mic)", KeyName(context.HumKey.Value), Rebind.KeyHum);
                y = BindRow(area, y, "Quartermaster: hand off item", KeyName(context.HandOffKey.Value), Rebind.KeyHandOff);
                y = BindRow(area, y, "Mimic: swap copied ability", KeyName(context.MimicSwapKey.Value), Rebind.KeyMimicSwap);
                y = BindRow(area, y, "Cartwright: cart follow on / off", KeyName(context.CartFollowKey.Value), Rebind.KeyCartFollow);
                y = BindRow(area, y, "Gear tab: salvage selected item", KeyName(context.SalvageKey.Value), Rebind.KeySalvage);
                y = BindRow(area, y, "Death head: call out for help", KeyName(context.CallOutKey.Value), Rebind.KeyCallOut);
                y = BindRow(area, y, "Shop highlights: hide (hold: keep up)", KeyName(context.HighlightsKey.Value), Rebind.KeyHighlights);
                y = BindRow(area, y, "Team panel (hold)", KeyName(context.TeamPanelKey.Value), Rebind.KeyTeamPanel);
                y = BindRow(area, y, "Action needed: next notice", KeyName(context.NoticeCycleKey.Value), Rebind.KeyNotice);
                y = BindRow(area, y, "Action needed: dismiss (hold: all)", KeyName(context.NoticeDismissKey.Value), Rebind.KeyNoticeDismiss);
                y = BindRow(area, y, "Class tab: Talents / Overview", KeyName(context.MenuClassViewKey.Value), Rebind.KeyClassView);
                // The undo key only appears in this note and has no BindRow here.
                y = Note(area, y, "Also: 1-4 open Character, Loot, Run and Options; 5-9 jump to Gear, Shop, Votes, Contracts and Settings; Tab / Shift+Tab switch main tabs. [" + KeyName(context.MenuUndoKey.Value) + "] undoes the last pending point (change it in the config file).");
            }
            if (CtlCat("Controller"))
            {
                // The header subtitle uses rich-text colour tags: green with Pad.Source and
                // Pad.Kind when a pad is connected, red with a hint otherwise.
                y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "CONTROLLER", Pad.Connected ? "<color=#73ff66>CONTROLLER CONNECTED</color> - " + Pad.Source + " (" + Pad.Kind + ")" : "<color=#ff6152>NO CONTROLLER DETECTED</color> - press a button on it; if it still isn't found, see the README");
                // Pad rows format their bindings with PrettyChord instead of KeyName.
                y = BindRow(area, y, "Open / close menu (hold)", PrettyChord(context.PadMenuButton.Value), Rebind.PadMenu);
                y = BindRow(area, y, "Use class ability", PrettyChord(context.PadAbilityButton.Value), Rebind.PadAbility);
                y = Note(area, y, "Inside the menu: D-pad / left stick move, right stick scrolls.");
                y = BindRow(area, y, "Menu: confirm / select", PrettyChord(context.PadConfirmButton.Value), Rebind.PadConfirm);
                y = BindRow(area, y, "Menu: back / cancel", PrettyChord(context.PadBackButton.Value), Rebind.PadBack);
                y = BindRow(area, y, "Menu: previous sub-tab", PrettyChord(context.PadTabLeftButton.Value), Rebind.PadTabL);
                y = BindRow(area, y, "Menu: next sub-tab", PrettyChord(context.PadTabRightButton.Value), Rebind.PadTabR);
                y = BindRow(area, y, "Menu: previous main tab", PrettyChord(context.PadMainTabLeftButton.Value), Rebind.PadMainL);
                y = BindRow(area, y, "Menu: next main tab", PrettyChord(context.PadMainTabRightButton.Value), Rebind.PadMainR);
                y = BindRow(area, y, "Menu: secondary action", PrettyChord(context.PadSecondaryButton.Value), Rebind.PadSecondary);
                y = BindRow(area, y, "Confirm changes (Class / Attributes / Perks)", PrettyChord(context.PadAttrConfirmButton.Value), Rebind.PadAttrConfirm);
                y = BindRow(area, y, "Reset changes (Class / Attributes / Perks)", PrettyChord(context.PadAttrResetButton.Value), Rebind.PadAttrReset);
                y = BindRow(area, y, "Herald: hum (no mic)", PrettyChord(context.PadHumButton.Value), Rebind.PadHum);
                y = BindRow(area, y, "Quartermaster: hand off item", PrettyChord(context.PadHandOffButton.Value), Rebind.PadHandOff);
                y = BindRow(area, y, "Mimic: swap copied ability", PrettyChord(context.PadMimicSwapButton.Value), Rebind.PadMimicSwap);
                y = BindRow(area, y, "Cartwright: cart follow on / off", PrettyChord(context.PadCartFollowButton.Value), Rebind.PadCartFollow);
                y = BindRow(area, y, "Gear tab: salvage selected item", PrettyChord(context.PadSalvageButton.Value), Rebind.PadSalvage);
                y = BindRow(area, y, "Death head: call out for help", PrettyChord(context.PadCallOutButton.Value), Rebind.PadCallOut);
                y = BindRow(area, y, "Shop highlights: hide (hold: keep up)", PrettyChord(context.PadHighlightsButton.Value), Rebind.PadHighlights);
                y = BindRow(area, y, "Team panel (hold)", PrettyChord(context.PadTeamPanelButton.Value), Rebind.PadTeamPanel);
                y = BindRow(area, y, "Action needed: next notice", PrettyChord(context.PadNoticeCycleButton.Value), Rebind.PadNotice);
                y = BindRow(area, y, "Action needed: dismiss (hold: all)", PrettyChord(context.PadNoticeDismissButton.Value), Rebind.PadNoticeDismiss);
                y = BindRow(area, y, "Class tab: Talents / Overview", PrettyChord(context.PadClassViewButton.Value), Rebind.PadClassView);
                // Hold time runs from 0 to 2 s in 0.1 steps. At or below 0.001 it reads INSTANT
                // and has no down step, so 0.1 down gives 0, which displays as INSTANT.
                float holdSeconds = context.PadMenuHoldSeconds.Value;
                FlowBegin();
                int wPadHold = FlowCell(ValueGroupW("MENU BUTTON HOLD TIME", "INSTANT"));
                FlowRow(area, ref y);
                ValueGroup(_flowR[wPadHold], "MENU BUTTON HOLD TIME", holdSeconds <= 0.001f ? "INSTANT" : string.Format("{0:0.0}S", holdSeconds), holdSeconds > 0.001f ? delegate { SettingsSync.SaveLocalChange(delegate { context.PadMenuHoldSeconds.Value = Mathf.Max(0f, Mathf.Round((holdSeconds - 0.1f) * 10f) / 10f); }); } : (System.Action)null, holdSeconds < 1.999f ? delegate { SettingsSync.SaveLocalChange(delegate { context.PadMenuHoldSeconds.Value = Mathf.Min(2f, Mathf.Round((holdSeconds + 0.1f) * 10f) / 10f); }); } : (System.Action)null, delegate (double d) { SetTyped(d, 0, 2, 1, delegate (double v) { context.PadMenuHoldSeconds.Value = (float)v; }); }, holdSeconds.ToString("0.0", CultureInfo.InvariantCulture), null);
                y += 8f;
            }
            // Binding clashes are listed once under whichever binding category is showing, each in
            // red.
            if (CtlShowing("Keyboard") || CtlShowing("Controller"))
            {
                List<string> clashes = BindClashes();
                foreach (string c in clashes) y = Note(area, y, "<color=#ff6152>" + c + "</color>");
                // Leaves a larger gap after a non-empty clash list.
                y += clashes.Count > 0 ? 8f : 4f;
            }
            if (CtlShowing("Keyboard")) y = Note(area, y, "Menu keys only apply while this menu is open - they're taken from the game then, and given back when it closes.") + 16f;
            // Height of what was drawn, measured from the top of the area used. It replaces the
            // stored height only when it differs by more than a pixel. Example: content grows to
            // 900 in a 700-high area; this call draws without scrolling and stores 900, and the
            // next call scrolls.
            float _ch = y - area.y;
            if (Mathf.Abs(_ch - _controlsContentH) > 1f) _controlsContentH = _ch;
            // EndScroll runs only when BeginScroll ran above, keeping the two paired.
            if (_cscroll) EndScroll();
            _setRowsMode = false;
            // The side column uses the cats rect computed at the start, and is drawn after the
            // content pass.
            DrawSettingsSide(cats);
            ShowDetail(SettingsDetail());
            SettingsActionBar();
        }
    }
}
