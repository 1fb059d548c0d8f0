/*
 * Draws the settings page of the in-game menu: a category list on the left and the controls of one
 * category at a time. DrawControlsTab clears its per-frame state (category list, current reset
 * action, row look), draws only the selected category, and lays out each section with the flow
 * helpers: FlowBegin, one FlowCell per widget, FlowRow to place them, then drawing into _flowR by
 * the returned index. Every edit goes through SettingsSync.SaveLocalChange, using values read
 * earlier in the same frame. Content height is measured at the end of each frame and decides
 * scrolling on the next one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using TMPro;
using HarmonyLib;
using Photon.Pun;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Application = UnityEngine.Application;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using BepInEx;
using BepInEx.Configuration;
using RepoRPG;

namespace RepoRPG
{
    internal sealed partial class RpgRuntime : MonoBehaviour
    {
        /// <summary>
        /// Called once per GUI pass. Order matters: the category content is drawn first, then the
        /// side list, the detail panel and the action bar, so the bar ends up on top.
        /// </summary>
        private void DrawControlsTab(Rect area)
        {
            ModConfig cfg = Plugin.Cfg;
            // Left-hand category list; the settings content takes the rest of the width.
            float catsW = Mathf.Clamp(area.width * 0.20f, 170f, 230f);
            Rect catsArea = new Rect(area.x, area.y, catsW, area.height);
            // The content rect starts 16 past the list. For an area 1000 wide, 20% is 200, which
            // is inside the 170–230 clamp, so content starts at x + 216 and is 784 wide. For an
            // area 600 wide, 120 clamps up to 170.
            area = new Rect(catsArea.xMax + 16f, area.y, area.width - catsW - 16f, area.height);
            // Rebuild the category list every frame.
            _ctlCats.Clear(); _ctlReset = null; _setRowsMode = true;
            // The index can point past the list when the previous frame showed fewer categories,
            // so it falls back to the first one.
            if (_ctlCatsShown.Count > 0 && _ctlCat >= _ctlCatsShown.Count) _ctlCat = 0;
            // The height comes from the previous frame, so a page that grows only starts scrolling
            // one frame later.
            float contentH = _controlsContentH;            // measured at the end of the previous frame
            bool scroll = area.height < contentH;          // overflow test
            if (scroll)
            {
                // The view rect is the full measured height, so the scroll position can reach the
                // bottom of the content.
                _controlsScroll = BeginScroll(ScrollControls, area, _controlsScroll, new Rect(0f, 0f, ScrollW(area), contentH));
                // Inside the scroll view, coordinates restart at the origin. From here on, area
                // describes the scrolled content, not the screen.
                area = new Rect(0f, 0f, ScrollW(area), contentH);
            }
            // y is the running top edge. Every drawing helper below either returns the new y or
            // moves it by ref.
            float y = area.y;

            // ----- one category at a time -----
            if (CtlCat("Lobby"))
            {
            // DrawDifficultySelector returns the y below what it drew, and the ascension picker
            // continues from there.
            y = DrawDifficultySelector(area, y, true);
            y = DrawAscensionPicker(area, y);
            }//if Lobby
            // ----- INTERFACE ------------------------------------------------------------
            if (CtlCat("Interface")) {
            // The reset lambda is only stored here and runs when the user resets this category. It
            // covers MaxTextGrow, which has no widget in this section.
            SectionWithReset(area, ref y, "INTERFACE", "Text size and how text fits", () => { Reset(cfg.UiTextScale); Reset(cfg.FitTextToBoxes); Reset(cfg.MaxTextGrow); Reset(cfg.ReducedEffects); });
            // The stored value is clamped before display, so a config-file value like 3.0 shows as
            // 200% and stepping starts from 2.
            float tScale = Mathf.Clamp(cfg.UiTextScale.Value, 0.75f, 2f);
            // Steps snap to a 0.05 grid. From 1.03, down gives round(0.93 × 20) = 19, which stores
            // 0.95. A null action leaves that direction with nothing to do at 0.75.
            Action tDn = tScale > 0.76f ? () => SettingsSync.SaveLocalChange(() => cfg.UiTextScale.Value = Mathf.Max(0.75f, Mathf.Round((tScale - 0.1f) * 20f) / 20f)) : (Action)null;
            Action tUp = tScale < 1.99f ? () => SettingsSync.SaveLocalChange(() => cfg.UiTextScale.Value = Mathf.Min(2f, Mathf.Round((tScale + 0.1f) * 20f) / 20f)) : (Action)null;
            FlowBegin();
            // The widest sample text ("200%") fixes the cell width, so the row does not reflow as
            // the value changes.
            int iTs = FlowCell(ValueGroupW("TEXT SIZE", "200%")); int iFit = FlowCell(ToggleW("Fit to boxes")); int iRfx = FlowCell(ToggleW("Reduced effects"));
            FlowRow(area, ref y);
            // Typed input is in percent and the setter divides by 100, so typing 150 stores 1.5.
            // The last argument is the text shown for editing.
            ValueGroup(_flowR[iTs], "TEXT SIZE", $"{Mathf.RoundToInt(tScale * 100f)}%", tDn, tUp,
                (double d) => SetTyped(d, 75, 200, 0, x => cfg.UiTextScale.Value = (float)(x / 100d)), Mathf.RoundToInt(tScale * 100f).ToString());
            Toggle(_flowR[iFit], "Fit to boxes", cfg.FitTextToBoxes); Toggle(_flowR[iRfx], "Reduced effects", cfg.ReducedEffects);
            // The extra 16 spaces this section from whatever is drawn after it.
            y += 16f; }//if Interface
            // ----- HUD -------------------------------------------------------------------------
            if (CtlCat("HUD")) {
            DrawHudSettings(area, ref y);
            }//if HUD
            // ----- IN-WORLD ------------------------------------------------------
            if (CtlCat("In-world")) {
            DrawInWorldSettings(area, ref y);
            }//if In-world
            // ----- PANELS & NOTICES --------------------------------------------------------------
            if (CtlCat("Panels & notices")) {
            DrawPanelSettings(area, ref y);
            }//if Panels & notices
            // ----- PERFORMANCE --------------------------------------------------------------
            if (CtlCat("Performance")) {
            DrawPerfSettings(area, ref y);
            }//if Performance
            // ----- ACTION NEEDED -------------
            if (CtlCat("Action needed")) {
            // The reset covers every entry this category draws, including the auto-hide time and
            // the class-tab start view.
            SectionWithReset(area, ref y, "ACTION NEEDED", "Votes and choices that wait on you", () => { Reset(cfg.NoticeBanner); Reset(cfg.NoticeListPos); Reset(cfg.NoticeSound); Reset(cfg.NoticeOpenToTab); Reset(cfg.ClassTabStart); Reset(cfg.AbilityReadySound); Reset(cfg.NoticeFinalReminder); Reset(cfg.NoticeAutoHide); Reset(cfg.NoticeHideVotes); Reset(cfg.NoticeHideChoices); Reset(cfg.NoticeHideReminders); });
            NoticeListPosition nlPos = cfg.NoticeListPos.Value;
            // Any value that is neither AboveHud nor LeftMiddle is shown as BOTTOM CENTRE.
            string nlN = nlPos == NoticeListPosition.AboveHud ? "ABOVE HUD" : nlPos == NoticeListPosition.LeftMiddle ? "LEFT MIDDLE" : "BOTTOM CENTRE";
            // Adding 2 and taking mod 3 steps back one without going negative, so 0 goes to 2.
            // Both this and the next step assume the enum's three values are 0, 1 and 2.
            Action nlPrev = () => SettingsSync.SaveLocalChange(() => cfg.NoticeListPos.Value = (NoticeListPosition)(((int)nlPos + 2) % 3));
            Action nlNext = () => SettingsSync.SaveLocalChange(() => cfg.NoticeListPos.Value = (NoticeListPosition)(((int)nlPos + 1) % 3));
            ClassTabStartView ctvV = cfg.ClassTabStart.Value;
            string ctvN = ctvV == ClassTabStartView.Talents ? "TALENTS" : ctvV == ClassTabStartView.TalentsWhenPoints ? "TALENTS IF POINTS" : "OVERVIEW";
            // Same three-value cycle as the list position. ctvN2 goes forward and ctvP goes back.
            Action ctvN2 = () => SettingsSync.SaveLocalChange(() => cfg.ClassTabStart.Value = (ClassTabStartView)(((int)ctvV + 1) % 3));
            Action ctvP = () => SettingsSync.SaveLocalChange(() => cfg.ClassTabStart.Value = (ClassTabStartView)(((int)ctvV + 2) % 3));
            FlowBegin();
            int iNb = FlowCell(ToggleW("Banner")); int iNs = FlowCell(ToggleW("Alert sound")); int iNo = FlowCell(ToggleW("Menu key opens it"));
            int iNl = FlowCell(ValueGroupW("LIST", "BOTTOM CENTRE")); int iCt = FlowCell(ValueGroupW("CLASS TAB", "TALENTS IF POINTS")); int iNa = FlowCell(ToggleW("Ability ready sound"));
            int iNd = FlowCell(ToggleW("Deadline reminder")); int iNv = FlowCell(ToggleW("Hide votes")); int iNc = FlowCell(ToggleW("Hide choices")); int iNr = FlowCell(ToggleW("Hide reminders"));
            // Auto-hide: 0 (never) / 10 / 20 / 30 / 60 seconds
            float[] ahSteps = new float[] { 0f, 10f, 20f, 30f, 60f };
            // A value that matches no step, such as 45 typed into the config file, leaves ahI at
            // 0. Next then goes to 10 and previous to 60, while the label still shows "45 S".
            float ahCur = cfg.NoticeAutoHide.Value; int ahI = 0;
            for (int ahK = 0; ahK < ahSteps.Length; ahK++) if (Mathf.Abs(ahSteps[ahK] - ahCur) < 0.5f) ahI = ahK;
            // Values under half a second read as OFF. Otherwise the value is shown with no
            // decimals.
            string ahN = ahCur < 0.5f ? "OFF" : $"{ahCur:0} S";
            Action ahN2 = () => SettingsSync.SaveLocalChange(() => cfg.NoticeAutoHide.Value = ahSteps[(ahI + 1) % ahSteps.Length]);
            Action ahP = () => SettingsSync.SaveLocalChange(() => cfg.NoticeAutoHide.Value = ahSteps[(ahI + ahSteps.Length - 1) % ahSteps.Length]);
            // This cell is added after the other cells, so it is the last one placed when FlowRow
            // lays out the row.
            int iNa2 = FlowCell(ValueGroupW("AUTO-HIDE", "60 S"));
            FlowRow(area, ref y);
            Toggle(_flowR[iNb], "Banner", cfg.NoticeBanner); Toggle(_flowR[iNs], "Alert sound", cfg.NoticeSound); Toggle(_flowR[iNo], "Menu key opens it", cfg.NoticeOpenToTab);
            // The selector takes no typed input (null). The next-step action is also passed as the
            // last argument, next to the empty edit text.
            ValueGroup(_flowR[iNl], "LIST", nlN, nlPrev, nlNext, null, "", nlNext); ValueGroup(_flowR[iCt], "CLASS TAB", ctvN, ctvP, ctvN2, null, "", ctvN2); Toggle(_flowR[iNa], "Ability ready sound", cfg.AbilityReadySound);
            Toggle(_flowR[iNd], "Deadline reminder", cfg.NoticeFinalReminder); Toggle(_flowR[iNv], "Hide votes", cfg.NoticeHideVotes); Toggle(_flowR[iNc], "Hide choices", cfg.NoticeHideChoices); Toggle(_flowR[iNr], "Hide reminders", cfg.NoticeHideReminders);
            ValueGroup(_flowR[iNa2], "AUTO-HIDE", ahN, ahP, ahN2, null, "", ahN2);
            // The note is built from the current key bindings, so it follows any rebind.
            y = Note(area, y, KeyName(cfg.MenuKey.Value) + " opens the tab that needs you, " + KeyName(cfg.NoticeCycleKey.Value) + " goes to the next one, " + KeyName(cfg.NoticeDismissKey.Value) + " hides one (hold: all). Hidden ones still wait in the menu.");
            y += 8f; }//if Action needed
            // ----- ACCESSIBILITY ---------------------------------------------------------------
            if (CtlCat("Accessibility")) {
            SectionWithReset(area, ref y, "ACCESSIBILITY", "Easier to read and calmer to look at", () => { Reset(cfg.ColorblindMode); Reset(cfg.ReducedMotion); });
            FlowBegin();
            int iCb = FlowCell(ToggleW("Colorblind-friendly")); int iRm = FlowCell(ToggleW("Reduced motion"));
            FlowRow(area, ref y);
            Toggle(_flowR[iCb], "Colorblind-friendly", cfg.ColorblindMode); Toggle(_flowR[iRm], "Reduced motion", cfg.ReducedMotion);
            y = Note(area, y, "Reduced motion stops fades, slides and pulsing. Bigger text: Interface > Text size. Bigger HUD: HUD > HUD size.");
            y += 8f; }//if Accessibility
            // ----- AUDIO -----------------------------------------------------------------------
            if (CtlCat("Audio")) {
            // Menu sounds is the only entry this reset touches.
            SectionWithReset(area, ref y, "AUDIO", "Heal sounds are under Notifications", () => Reset(cfg.UiSounds));
            FlowBegin();
            int iAu = FlowCell(ToggleW("Menu sounds"));
            FlowRow(area, ref y);
            Toggle(_flowR[iAu], "Menu sounds", cfg.UiSounds);
            y += 16f; }//if Audio
            if (CtlCat("Gameplay")) {
            SectionWithReset(area, ref y, "GAMEPLAY", null, () => Reset(cfg.SalvageConfirm));
            FlowBegin();
            int iSc = FlowCell(ValueGroupW("ASK BEFORE SALVAGE", "RARE+"));
            FlowRow(area, ref y);
            // Values are compared exactly and case matters.
            string scV = cfg.SalvageConfirm.Value;
            // Previous cycles Rare+ → None → All → Rare+, and next runs the other way. Any other
            // stored string becomes Rare+ in both directions.
            Action scP = () => SettingsSync.SaveLocalChange(() => cfg.SalvageConfirm.Value = scV == "Rare+" ? "None" : scV == "None" ? "All" : "Rare+");
            Action scN = () => SettingsSync.SaveLocalChange(() => cfg.SalvageConfirm.Value = scV == "Rare+" ? "All" : scV == "All" ? "None" : "Rare+");
            ValueGroup(_flowR[iSc], "ASK BEFORE SALVAGE", scV, scP, scN, null, "", scN);
            y += 16f; }//if Gameplay
            if (CtlCat("Host settings")) {
            // The header note depends on whether this player is the host.
            DrawHostSettings(area, ref y);
            }//if Host settings
            // ----- NOTIFICATIONS -------------------------------------------------------------
            if (CtlCat("Notifications")) {
            // HealSounds is drawn in this category and is in this reset list.
            SectionWithReset(area, ref y, "NOTIFICATIONS", null, () => { Reset(cfg.PopupsEnabled); Reset(cfg.PopupXp); Reset(cfg.PopupLevel); Reset(cfg.PopupLoot); Reset(cfg.PopupContracts); Reset(cfg.PopupPerks); Reset(cfg.PopupOther); Reset(cfg.PopupCurrency); Reset(cfg.PopupResearch); Reset(cfg.PopupDuration); Reset(cfg.PopupMaxStack); Reset(cfg.HealFeedback); Reset(cfg.LargeHealThreshold); Reset(cfg.HealSounds); });
            // The closures below capture these values, so each click computes from the value read
            // this frame.
            float pDur = cfg.PopupDuration.Value; int pStk = cfg.PopupMaxStack.Value;
            FlowBegin();
            int iEn = FlowCell(ToggleW("Notifications")); int iDu = FlowCell(ValueGroupW("DURATION", "8.5S")); int iMs = FlowCell(ValueGroupW("MAX SHOWN", "8"));
            FlowRow(area, ref y);
            Toggle(_flowR[iEn], "Notifications", cfg.PopupsEnabled);
            // Duration moves in half-second steps between 1 and 8. From 3.2, up gives round(3.7 ×
            // 2) / 2 = 3.5. The edit text uses invariant culture, so the decimal point is always a
            // dot.
            ValueGroup(_flowR[iDu], "DURATION", $"{pDur:0.#}S", pDur > 1.01f ? () => SettingsSync.SaveLocalChange(() => cfg.PopupDuration.Value = Mathf.Max(1f, Mathf.Round((pDur - 0.5f) * 2f) / 2f)) : (Action)null,
                pDur < 7.99f ? () => SettingsSync.SaveLocalChange(() => cfg.PopupDuration.Value = Mathf.Min(8f, Mathf.Round((pDur + 0.5f) * 2f) / 2f)) : (Action)null,
                (double d) => SetTyped(d, 1, 8, 1, x => cfg.PopupDuration.Value = (float)x), pDur.ToString("0.#", CultureInfo.InvariantCulture));
            // Between 1 and 8, one at a time. The buttons that would leave the range are null.
            ValueGroup(_flowR[iMs], "MAX SHOWN", pStk.ToString(), pStk > 1 ? () => SettingsSync.SaveLocalChange(() => cfg.PopupMaxStack.Value = Mathf.Max(1, pStk - 1)) : (Action)null,
                pStk < 8 ? () => SettingsSync.SaveLocalChange(() => cfg.PopupMaxStack.Value = Mathf.Min(8, pStk + 1)) : (Action)null,
                (double d) => SetTyped(d, 1, 8, 0, x => cfg.PopupMaxStack.Value = (int)x), pStk.ToString());
            y += 8f;
            y = Note(area, y, "Which pop-ups show (XP, loot, research...): Settings > HUD.");
            HealFeedbackLevel hfV = cfg.HealFeedback.Value; int bigThr = cfg.LargeHealThreshold.Value;
            // The feedback level wraps through values 0–3. Next from 3 goes to 0, and previous
            // from 0 goes to 3. The label below is the enum's own name.
            Action hfN = () => SettingsSync.SaveLocalChange(() => cfg.HealFeedback.Value = (HealFeedbackLevel)((int)hfV >= 3 ? 0 : (int)hfV + 1));
            Action hfP = () => SettingsSync.SaveLocalChange(() => cfg.HealFeedback.Value = (HealFeedbackLevel)((int)hfV <= 0 ? 3 : (int)hfV - 1));
            FlowBegin();
            // The label cell is measured in _bodyB plus 8 of padding, so it sizes to the text like
            // the other cells.
            int iHh = FlowCell(TextW("HEALING", _bodyB) + 8f); // header-ish label keeps its own width
            int iHf = FlowCell(ValueGroupW("FEEDBACK", "DETAILED")); int iHs = FlowCell(ToggleW("Heal sounds")); int iHb = FlowCell(ValueGroupW("BIG HEAL", "100 HP"));
            FlowRow(area, ref y);
            FlowLabel(_flowR[iHh], "HEALING");
            ValueGroup(_flowR[iHf], "FEEDBACK", hfV.ToString(), hfP, hfN, null, "", hfN);
            Toggle(_flowR[iHs], "Heal sounds", cfg.HealSounds);
            // Big heal moves in steps of 5 between 5 and 100. From 7, down gives max(5, 2) = 5,
            // and up gives 12.
            ValueGroup(_flowR[iHb], "BIG HEAL", bigThr + " HP", bigThr > 5 ? () => SettingsSync.SaveLocalChange(() => cfg.LargeHealThreshold.Value = Mathf.Max(5, bigThr - 5)) : (Action)null,
                bigThr < 100 ? () => SettingsSync.SaveLocalChange(() => cfg.LargeHealThreshold.Value = Mathf.Min(100, bigThr + 5)) : (Action)null,
                (double d) => SetTyped(d, 5, 100, 0, x => cfg.LargeHealThreshold.Value = (int)x), bigThr.ToString());
            y += 16f; }//if Notifications
            if (CtlCat("Keyboard")) {
            // This uses a plain header and not SectionWithReset, so this category has no reset
            // action.
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "CONTROLS - KEYBOARD & MOUSE", null);
            // Each BindRow shows the current key (UNBOUND for None) and takes the Rebind id used
            // to capture a new one. It returns the y below the row.
            y = BindRow(area, y, "Open / close menu", KeyName(cfg.MenuKey.Value), Rebind.KeyMenu);
            y = BindRow(area, y, "Use class ability", KeyName(cfg.AbilityKey.Value), Rebind.KeyAbility);
            // Fixed menu keys aren't rebindable - a note instead.
            y = Note(area, y, "Inside the menu: WASD / arrows move.  Space and Backspace always work as confirm / back, Tab / Shift+Tab switch tabs, Page Up / Down scroll.");
            y = BindRow(area, y, "Menu: confirm / select", KeyName(cfg.MenuConfirmKey.Value), Rebind.KeyConfirm);
            y = BindRow(area, y, "Menu: back / cancel", KeyName(cfg.MenuBackKey.Value), Rebind.KeyBack);
            y = BindRow(area, y, "Menu: previous sub-tab", KeyName(cfg.MenuTabLeftKey.Value), Rebind.KeyTabL);
            y = BindRow(area, y, "Menu: next sub-tab", KeyName(cfg.MenuTabRightKey.Value), Rebind.KeyTabR);
            y = BindRow(area, y, "Menu: secondary action", KeyName(cfg.MenuSecondaryKey.Value), Rebind.KeySecondary);
            y = BindRow(area, y, "Confirm changes (Class / Attributes / Perks)", KeyName(cfg.MenuAttrConfirmKey.Value), Rebind.KeyAttrConfirm);
            y = BindRow(area, y, "Reset changes (Class / Attributes / Perks)", KeyName(cfg.MenuAttrResetKey.Value), Rebind.KeyAttrReset);
            y = BindRow(area, y, "Herald: hum (no mic)", KeyName(cfg.HumKey.Value), Rebind.KeyHum);
            y = BindRow(area, y, "Quartermaster: hand off item", KeyName(cfg.HandOffKey.Value), Rebind.KeyHandOff);
            y = BindRow(area, y, "Mimic: swap copied ability", KeyName(cfg.MimicSwapKey.Value), Rebind.KeyMimicSwap);
            y = BindRow(area, y, "Cartwright: cart follow on / off", KeyName(cfg.CartFollowKey.Value), Rebind.KeyCartFollow);
            y = BindRow(area, y, "Gear tab: salvage selected item", KeyName(cfg.SalvageKey.Value), Rebind.KeySalvage);
            y = BindRow(area, y, "Death head: call out for help", KeyName(cfg.CallOutKey.Value), Rebind.KeyCallOut);
            y = BindRow(area, y, "Shop highlights: hide (hold: keep up)", KeyName(cfg.HighlightsKey.Value), Rebind.KeyHighlights);
            y = BindRow(area, y, "Team panel (hold)", KeyName(cfg.TeamPanelKey.Value), Rebind.KeyTeamPanel);
            y = BindRow(area, y, "Action needed: next notice", KeyName(cfg.NoticeCycleKey.Value), Rebind.KeyNotice);
            y = BindRow(area, y, "Action needed: dismiss (hold: all)", KeyName(cfg.NoticeDismissKey.Value), Rebind.KeyNoticeDismiss);
            y = BindRow(area, y, "Class tab: Talents / Overview", KeyName(cfg.MenuClassViewKey.Value), Rebind.KeyClassView);
            // The undo key is shown here but has no BindRow, so it can only be changed in the
            // config file.
            y = Note(area, y, "Also: 1-4 open Character, Loot, Run and Options; 5-9 jump to Gear, Shop, Votes, Contracts and Settings; Tab / Shift+Tab switch main tabs. [" + KeyName(cfg.MenuUndoKey.Value) + "] undoes the last pending point (change it in the config file).");
            }//if Keyboard
            if (CtlCat("Controller")) {
            // The header note reports whether a pad is connected and, if so, its Source and Kind.
            y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), "CONTROLLER", Pad.Connected ? "<color=#73ff66>CONTROLLER CONNECTED</color> - " + Pad.Source + " (" + Pad.Kind + ")" : "<color=#ff6152>NO CONTROLLER DETECTED</color> - press a button on it; if it still isn't found, see the README");
            // Pad bindings are stored as chord strings and shown through PrettyChord.
            y = BindRow(area, y, "Open / close menu (hold)", PrettyChord(cfg.PadMenuButton.Value), Rebind.PadMenu);
            y = BindRow(area, y, "Use class ability", PrettyChord(cfg.PadAbilityButton.Value), Rebind.PadAbility);
            // Fixed pad moves (D-pad / left stick, right stick scroll) aren't rebindable - a note instead.
            y = Note(area, y, "Inside the menu: D-pad / left stick move, right stick scrolls.");
            y = BindRow(area, y, "Menu: confirm / select", PrettyChord(cfg.PadConfirmButton.Value), Rebind.PadConfirm);
            y = BindRow(area, y, "Menu: back / cancel", PrettyChord(cfg.PadBackButton.Value), Rebind.PadBack);
            y = BindRow(area, y, "Menu: previous sub-tab", PrettyChord(cfg.PadTabLeftButton.Value), Rebind.PadTabL);
            y = BindRow(area, y, "Menu: next sub-tab", PrettyChord(cfg.PadTabRightButton.Value), Rebind.PadTabR);
            y = BindRow(area, y, "Menu: previous main tab", PrettyChord(cfg.PadMainTabLeftButton.Value), Rebind.PadMainL);
            y = BindRow(area, y, "Menu: next main tab", PrettyChord(cfg.PadMainTabRightButton.Value), Rebind.PadMainR);
            y = BindRow(area, y, "Menu: secondary action", PrettyChord(cfg.PadSecondaryButton.Value), Rebind.PadSecondary);
            y = BindRow(area, y, "Confirm changes (Class / Attributes / Perks)", PrettyChord(cfg.PadAttrConfirmButton.Value), Rebind.PadAttrConfirm);
            y = BindRow(area, y, "Reset changes (Class / Attributes / Perks)", PrettyChord(cfg.PadAttrResetButton.Value), Rebind.PadAttrReset);
            y = BindRow(area, y, "Herald: hum (no mic)", PrettyChord(cfg.PadHumButton.Value), Rebind.PadHum);
            y = BindRow(area, y, "Quartermaster: hand off item", PrettyChord(cfg.PadHandOffButton.Value), Rebind.PadHandOff);
            y = BindRow(area, y, "Mimic: swap copied ability", PrettyChord(cfg.PadMimicSwapButton.Value), Rebind.PadMimicSwap);
            y = BindRow(area, y, "Cartwright: cart follow on / off", PrettyChord(cfg.PadCartFollowButton.Value), Rebind.PadCartFollow);
            y = BindRow(area, y, "Gear tab: salvage selected item", PrettyChord(cfg.PadSalvageButton.Value), Rebind.PadSalvage);
            y = BindRow(area, y, "Death head: call out for help", PrettyChord(cfg.PadCallOutButton.Value), Rebind.PadCallOut);
            y = BindRow(area, y, "Shop highlights: hide (hold: keep up)", PrettyChord(cfg.PadHighlightsButton.Value), Rebind.PadHighlights);
            y = BindRow(area, y, "Team panel (hold)", PrettyChord(cfg.PadTeamPanelButton.Value), Rebind.PadTeamPanel);
            y = BindRow(area, y, "Action needed: next notice", PrettyChord(cfg.PadNoticeCycleButton.Value), Rebind.PadNotice);
            y = BindRow(area, y, "Action needed: dismiss (hold: all)", PrettyChord(cfg.PadNoticeDismissButton.Value), Rebind.PadNoticeDismiss);
            y = BindRow(area, y, "Class tab: Talents / Overview", PrettyChord(cfg.PadClassViewButton.Value), Rebind.PadClassView);
            // Read once here. Both step actions and the typed setter below use this value.
            float holdSec = cfg.PadMenuHoldSeconds.Value;
            FlowBegin();
            int iHd = FlowCell(ValueGroupW("MENU BUTTON HOLD TIME", "INSTANT"));
            FlowRow(area, ref y);
            // The hold time moves in 0.1 s steps between 0 and 2, and 0 shows as INSTANT. From
            // 0.1, down gives round(0 × 10) / 10 = 0, after which the down action is null. Typing
            // allows 0–2 with one decimal.
            ValueGroup(_flowR[iHd], "MENU BUTTON HOLD TIME", holdSec <= 0.001f ? "INSTANT" : $"{holdSec:0.0}S",
                holdSec > 0.001f ? () => SettingsSync.SaveLocalChange(() => cfg.PadMenuHoldSeconds.Value = Mathf.Max(0f, Mathf.Round((holdSec - 0.1f) * 10f) / 10f)) : (Action)null,
                holdSec < 1.999f ? () => SettingsSync.SaveLocalChange(() => cfg.PadMenuHoldSeconds.Value = Mathf.Min(2f, Mathf.Round((holdSec + 0.1f) * 10f) / 10f)) : (Action)null,
                (double d) => SetTyped(d, 0, 2, 1, x => cfg.PadMenuHoldSeconds.Value = (float)x), holdSec.ToString("0.0", CultureInfo.InvariantCulture));
            y += 8f; }//if Controller
            // The clash check runs under either binding category, and each clash is printed as its
            // own red note.
            if (CtlShowing("Keyboard") || CtlShowing("Controller")) { // warn when two actions share a key/button (either can fire it)
                List<string> clashes = BindClashes();
                foreach (string c in clashes) y = Note(area, y, "<color=#ff6152>" + c + "</color>");
                // The gap is a little larger when warnings were drawn, which keeps them apart from
                // the next note.
                y += clashes.Count > 0 ? 8f : 4f;
            }
            // Explains that the menu keys are taken over only while this menu is open, followed by
            // a 16-unit bottom margin.
            if (CtlShowing("Keyboard")) y = Note(area, y, "Menu keys only apply while this menu is open - they're taken from the game then, and given back when it closes.") + 16f;
            // The height is only updated when it changes by more than 1. This keeps small float
            // differences from toggling scrolling or resizing the view every frame.
            float newH = y - area.y; if (Mathf.Abs(newH - _controlsContentH) > 1f) _controlsContentH = newH;
            // Ends the scroll view only if one was begun this frame, so Begin and End always pair
            // up.
            if (scroll) EndScroll();
            // Must come before the side panel, so that any Toggle drawn there uses the button look
            // and not the row look.
            _setRowsMode = false;                         // back to the hint-button look for the side panel
            DrawSettingsSide(catsArea);                    // category list
            ShowDetail(SettingsDetail());
            SettingsActionBar();                          // always drawn last (on top)
        }

        /// <summary>
        /// Stores the reset for the category being drawn, which is the one used for this frame's
        /// reset. It then moves y below the header plus a 4-unit gap.
        /// </summary>
        private void SectionWithReset(Rect area, ref float y, string title, string note, Action reset) { _ctlReset = reset; y = y + SectionHeader(new Rect(area.x, y, area.width, HeaderH), title, note) + 4f; }

        /// <summary>
        /// Shows the host-controlled values read-only. There is no editing here, only a summary
        /// line.
        /// </summary>
        private void DrawHostSettings(Rect area, ref float y)
        {
                ModConfig cfg = Plugin.Cfg;
                // A single-player game counts as host. In multiplayer, only the master client
                // does.
                bool isHost = !Game.IsMultiplayer() || Game.IsMaster();
                y = y + SectionHeader(new Rect(area.x, y, area.width, HeaderH), "HOST SETTINGS", isHost ? "<color=#ffb21e>HOST ONLY</color> - you're the host: change these in the config file (mod manager > Config editor > rpgmod.semibotrpg)" : "<color=#9a9ca0>HOST ONLY - set by the host, shown for reference</color>");
                // The summary is built from the local config values. The "lobby & shop only" part
                // is fixed text.
                string hostSummary = $"XP x{cfg.XpMultiplier.Value:0.##}   ·   Max level {cfg.MaxLevel.Value}   ·   Skill points per level {cfg.PointsPerLevel.Value}   ·   " +
                                     $"{Scrap.Short} bonus {cfg.ScrapPercent.Value:0.#}% ({cfg.ScrapSplit.Value})   ·   Respecs {(cfg.AllowRespec.Value ? "on" : "off")}   ·   " +
                                     $"Class picks: lobby & shop only   ·   Elites " + (cfg.EliteEnemies.Value ? "on" : "off");
                // Non-hosts see the same text, wrapped in a grey colour tag.
                string hostText = isHost ? hostSummary : "<color=#9a9ca0>" + hostSummary + "</color>";
                // The height is measured at the full width so wrapped lines get room. The label
                // rect adds 2 to that height.
                float hostH = TextH(hostText, _small, area.width);
                Label(new Rect(area.x, y, area.width, hostH + 2f), hostText, _small);
                y = y + hostH + 16f;
        }

        // ---- settings helpers ------------------------------------------
        private static string KeyName(KeyCode k) { return k == KeyCode.None ? "UNBOUND" : k.ToString().ToUpperInvariant(); }
        /// <summary>
        /// on is read once, so the flip writes !on even if it runs later in the frame. In row mode
        /// a row widget draws it. Otherwise a button does, with left and right adjust both flipping
        /// it. A disabled toggle still registers its note but gets no adjust handlers.
        /// </summary>
        private void Toggle(Rect r, string name, ConfigEntry<bool> entry, bool enabled = true) { bool on = entry.Value; NoteSetting(r, name, entry, ""); Action flip = () => SettingsSync.SaveLocalChange(() => entry.Value = !on); if (_setRowsMode) { SettingRowToggle(r, name, entry, on, enabled, flip); return; } if (Btn(r, name + (on ? ": on" : ": off"), enabled)) flip(); if (enabled) AdjustHandlers(r, flip, flip, null); }
        /// <summary>
        /// DefaultValue is an object and is cast back to T. The entry is assigned directly, not
        /// through SettingsSync.SaveLocalChange.
        /// </summary>
        private static void Reset<T>(ConfigEntry<T> e) { e.Value = (T)e.DefaultValue; }
        /// <summary>Turn a stored pad chord like "LT+RB" / "Start" into a readable label ("LT + RB", "MENU").</summary>
        private static string PadButtons(string chord)
        {
            // A null, empty or blank chord shows as "?".
            if (string.IsNullOrWhiteSpace(chord)) return "?";
            // Each '+'-separated part is mapped on its own, so "lt+start" gives "LT + MENU".
            string[] parts = chord.Split('+');
            for (int k = 0; k < parts.Length; k++)
            {
                // Parts are trimmed and lower-cased before matching, so " Start " and "START" map
                // the same way.
                string p = parts[k].Trim().ToLowerInvariant();
                // Unknown names are simply upper-cased. For example, "rb" becomes "RB".
                parts[k] = p == "select" ? "VIEW" : p == "start" ? "MENU" : p == "ls" ? "L-STICK" : p == "rs" ? "R-STICK" : p == "up" ? "D-PAD UP" : p == "down" ? "D-PAD DOWN" : p == "left" ? "D-PAD LEFT" : p == "right" ? "D-PAD RIGHT" : p.ToUpperInvariant();
            }
            // Joining with " + " adds spaces around every separator, whatever spacing was stored.
            return string.Join(" + ", parts);
        }
    }
}
