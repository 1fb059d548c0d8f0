/*
 * Builds the settings pages for the HUD card, in-world marks and notice panels, plus a probe that
 * audits what the HUD drew this frame. WriteHudProbe reads the items and section areas recorded in
 * HudTrace and sorts them with FloatReason and Ungrouped. It writes a text report and log lines,
 * then fills _hpShown and _hpShowUntil, which DrawHudProbeOverlay outlines on screen. The settings
 * pages share one flow layout: FlowBegin, then FlowCell for each control's width, then FlowRow to
 * place the cells and advance y, and finally drawing into _flowR by the returned indices. Every
 * edit goes through SettingsSync.SaveLocalChange, and the preset row resets _hcPrevBuiltAt so the
 * preview card rebuilds at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Returns why an item is misplaced, or an empty string when it is fine. An item with no
    /// section counts only when it is class-coloured. An item whose section has no entry in
    /// HudTrace.Areas is never flagged here; Ungrouped reports the class-coloured ones among those.
    /// </summary>
    private static string FloatReason(HudTrace.Item it, Color cls)
    {
        if (it.Section == "(none)")
        {
            return Themed(it.C, cls) ? "class colour, drawn outside every HUD section" : "";
        }

        if (!HudTrace.Areas.TryGetValue(it.Section, out Rect a))
        {
            return "";
        }

        // Allows 2px of slack on every side, and both corners must fall inside. For an area at
        // 100,100 sized 50x20, the box runs from 98 to 152 across and 98 to 122 down. An item
        // ending at x 151 passes, and one ending at x 153 is flagged.
        Rect r = new Rect(a.x - 2, a.y - 2, a.width + 4, a.height + 4);
        return r.Contains(it.R.min) && r.Contains(it.R.max) ? "" : $"outside its '{it.Section}' area";
    }

    // A class-coloured mark in a section with no defined area: invisible to FloatReason, and the
    // very thing the class-coloured list exists to catch. Free sections are never reportable.
    private static bool Ungrouped(HudTrace.Item it, Color cls) =>
        it.Section != "(none)" && !HudTrace.Free.Contains(it.Section)
        && !HudTrace.Areas.ContainsKey(it.Section) && Themed(it.C, cls);

    /// <summary>
    /// Write every HUD element recorded this frame, with its rectangle, colour and the section that
    /// drew it, to BepInEx/config/RepoRPG_hud_probe.txt. Floating elements are flagged, and what
    /// sits under the centre of the screen, the configured probe point and the mouse pointer is
    /// listed as well. The themed and floating elements are then outlined on screen.
    /// </summary>
    private void WriteHudProbe()
    {
        List<HudTrace.Item> items = HudTrace.Items;
        // With no class picked the name is empty, so Themed compares against the menu Accent
        // colour instead.
        Color cls = _hc.Name != "" ? _hc.Col : Accent;
        Vector2 centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
        // An extra probe point from Debug/HudProbePoint, as screen percentages "x,y";
        // empty or unreadable means none.
        Vector2? wanted = null;
        // A null setting becomes an empty string, which splits into one piece and so gives no
        // probe point. For example, "50,25" on a 1920x1080 screen becomes the point (960, 270).
        // Invariant culture makes the parse accept a dot as the decimal mark in every locale.
        string[] bits = (Plugin.Cfg.HudProbePoint.Value ?? "").Split(',');
        if (bits.Length == 2 && float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
            && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float py))
        {
            wanted = new Vector2(px / 100f * Screen.width, py / 100f * Screen.height);
        }
        Vector3 m = Input.mousePosition;
        // Input.mousePosition counts y from the bottom, while the recorded rectangles count from
        // the top, so y is flipped. On a 1080-high screen, a mouse y of 1000 becomes 80.
        Vector2 mouse = new Vector2(m.x, Screen.height - m.y);
        StringBuilder sb = new StringBuilder();

        // Every element sitting under one point, in this frame's paint order.
        void Under(string what, Vector2 at)
        {
            sb.AppendLine();
            sb.AppendLine($"UNDER {what} ({at.x:0}, {at.y:0})");
            // Under closes over sb and items, and prints every item whose rectangle contains the
            // point, in recorded order. When nothing is there it writes "nothing" so the section
            // is never left blank.
            int n = 0;
            foreach (HudTrace.Item it in items)
            {
                if (it.R.Contains(at))
                {
                    sb.AppendLine("  " + Line(it));
                    n++;
                }
            }
            if (n == 0)
            {
                sb.AppendLine("  nothing");
            }
        }
        // The location is chosen by testing level, then shop, then lobby, so the first test that
        // holds names the place.
        sb.AppendLine($"RepoRPG {Plugin.Version} HUD probe, {DateTime.Now:yyyy-MM-dd HH:mm:ss}. Screen {Screen.width}x{Screen.height}, class '{CurrentId}' " +
            $"(colour #{ColorUtility.ToHtmlStringRGB(cls)}), HUD scale {Plugin.Cfg.HudScale.Value:0.##}, compact {HcCompact}, " +
            $"{(Game.InLevel() ? "in a level" : Game.InShopLevel() ? "in the shop" : Game.InLobby() ? "in the truck" : "elsewhere")}.");
        sb.AppendLine($"{items.Count} elements recorded. Rectangles are screen pixels from the top-left: x, y, width x height.");
        sb.AppendLine(); sb.AppendLine("SECTION AREAS");
        foreach (KeyValuePair<string, Rect> kv in HudTrace.Areas)
        {
            sb.AppendLine($"  {kv.Key,-14} {RectText(kv.Value)}");
        }
        // Floaters are collected before anything is written so their count can head the FLOATING
        // section. The same list also feeds the log, the summary and the layout report.
        List<(HudTrace.Item, string)> floaters = new List<(HudTrace.Item, string)>();
        foreach (HudTrace.Item it in items)
        {
            string s = FloatReason(it, cls);
            if (s != "")
            {
                floaters.Add((it, s));
            }
        }
        sb.AppendLine(); sb.AppendLine($"FLOATING ({floaters.Count})" + (floaters.Count == 0 ? ": none" : ""));
        foreach ((HudTrace.Item it, string why) in floaters)
        {
            sb.AppendLine("  " + Line(it) + "   <- " + why);
        }
        // Class-coloured marks in a section with no defined area never show up as floaters above,
        // so they get their own list.
        sb.AppendLine(); sb.AppendLine("CLASS-COLOURED, IN A SECTION WITHOUT A DEFINED AREA (check these if a mark isn't listed above)");
        int unowned = 0;
        foreach (HudTrace.Item it in items)
        {
            if (Ungrouped(it, cls))
            {
                sb.AppendLine("  " + Line(it));
                unowned++;
            }
        }
        if (unowned == 0)
        {
            sb.AppendLine("  none");
        }
        // The screen centre is always listed. The probe point is listed only when both parts
        // parsed, and the mouse only when Cursor.visible is true.
        Under("THE SCREEN CENTRE", centre);
        if (wanted.HasValue)
        {
            Under("Debug/HudProbePoint", wanted.Value);
        }
        if (Cursor.visible)
        {
            Under("THE MOUSE", mouse);
        }
        sb.AppendLine(); sb.AppendLine("EVERYTHING (class-coloured ones marked *)");
        foreach (HudTrace.Item it in items)
        {
            sb.AppendLine((Themed(it.C, cls) ? "* " : "  ") + Line(it));
        }
        // WriteAllText replaces the report from any earlier probe, so the file always shows the
        // latest run only.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "RepoRPG_hud_probe.txt"), sb.ToString());

        // The outline list is rebuilt from scratch on each probe. It keeps only class-coloured or
        // floating items, using the same tests as the report, so the numbers on screen match the
        // report.
        _hpShown.Clear();
        foreach (HudTrace.Item it in items)
        {
            // Themed or floating only, so the marks left over are what to look at.
            if (Themed(it.C, cls) || FloatReason(it, cls) != "")
            {
                _hpShown.Add(it);
            }
        }
        // The outlines stay for 12 seconds of unscaled time, which keeps counting even while the
        // game's time scale is zero.
        _hpShowUntil = Time.unscaledTime + 12f;
        _hpSummary = floaters.Count == 0 ? "HUD probe: no floating HUD elements" : $"HUD probe: {floaters.Count} floating element(s)";
        Plugin.Log.LogInfo($"[hud probe] {items.Count} elements, {floaters.Count} floating. Report: BepInEx/config/RepoRPG_hud_probe.txt");
        foreach ((HudTrace.Item it, string why) in floaters)
        {
            Plugin.Log.LogWarning("[hud probe] FLOATING " + Line(it) + " <- " + why);
        }
        // While the layout self-check runs, the floating elements go into its report as well.
        if (_hpForLayout)
        {
            // Appending to the layout-check file is best-effort: any exception is swallowed, so
            // the log lines already written and the toast below still go out.
            try
            {
                string path = Path.Combine(Paths.ConfigPath, "RepoRPG_layout_check.txt");
                StringBuilder lc = new StringBuilder().AppendLine().AppendLine($"HUD: floating elements ({floaters.Count})" + (floaters.Count == 0 ? ": none" : ""));
                foreach ((HudTrace.Item it, string why) in floaters)
                {
                    lc.AppendLine("  " + Line(it) + "   <- " + why);
                }
                File.AppendAllText(path, lc.ToString());
                // This adds a short HUD line to the running summary of the layout check.
                LayoutCheckSummary += floaters.Count == 0 ? "  HUD: no floating elements." : $"  HUD: {floaters.Count} floating element(s).";
            }
            catch
            {
                // best-effort
            }
        }
        // The toast is green (Good) when nothing floats and red (Bad) otherwise, and it stays for
        // 3 seconds.
        Toast(_hpSummary + " - numbers on screen match the report", floaters.Count == 0 ? Good : Bad, 3f);
    }

    private static string RectText(Rect r) => $"{r.x:0}, {r.y:0}, {r.width:0}x{r.height:0}";

    /// <summary>
    /// Text longer than 40 characters is cut to 40 plus "...". Newlines become spaces so each item
    /// stays on one report line, and the quoted text is left out entirely when it is empty.
    /// </summary>
    private static string Line(HudTrace.Item it)
    {
        string txt = it.Text.Length <= 40 ? it.Text : it.Text.Substring(0, 40) + "...";
        // The fields are padded to fixed widths (number 4, section 14, kind 5, rectangle 22) so
        // that the report lines up in columns.
        return $"#{it.N,-4} {it.Section,-14} {it.Kind,-5} {RectText(it.R),-22} #{ColorUtility.ToHtmlStringRGBA(it.C)}  {it.Creator}"
            + (txt != "" ? "  \"" + txt.Replace("\n", " ") + "\"" : "");
    }

    /// <summary>
    /// Outline every HUD element the last probe picked out, in screen space, each box 1px magenta
    /// with its number beside it. The GUI matrix and colour are restored on the way out.
    /// </summary>
    private void DrawHudProbeOverlay()
    {
        // The identity matrix is used because the recorded rectangles are screen pixels, while the
        // menu may be drawing under a scaled GUI.matrix.
        Matrix4x4 oldMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.identity;
        Color oldColor = GUI.color;
        try
        {
            foreach (HudTrace.Item it in _hpShown)
            {
                HudTrace.Item p = it;
                // Each box grows by 2px on every side and is at least 4px across, so a zero-size
                // item still gets a visible box. A width of 0 gives a 4px-wide box.
                Rect r = new Rect(p.R.x - 2, p.R.y - 2, Mathf.Max(4f, p.R.width + 4f), Mathf.Max(4f, p.R.height + 4f));
                Color border = new Color(1f, 0f, 1f, 0.9f);
                GUI.color = border; // top, bottom, left, right
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), _texWhite);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1f), _texWhite);
                GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), _texWhite);
                GUI.DrawTexture(new Rect(r.xMax - 1, r.y, 1f, r.height), _texWhite);
                GUI.color = Color.white;
                // The element's number, so it matches the #number in the HUD probe report.
                Rect tag = new Rect(r.xMax + 2, r.y - 2, 60f, 18f);
                // A dark 34x16 backing sits behind the number so it stays readable over any
                // colour. The label itself uses the wider tag rectangle.
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.DrawTexture(new Rect(tag.x, tag.y, 34f, 16f), _texWhite);
                GUI.color = new Color(1f, 0.4f, 1f);
                GUI.Label(tag, "#" + p.N);
            }
        }
        finally
        {
            // Restoring in finally keeps a failed draw from leaving the rest of the GUI
            // identity-scaled or magenta.
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }
    }

    // A HudShow setting as a value group: the arrows, or a click on it, step through the four choices.
    private void HudChoice(Rect r, string label, ConfigEntry<HudShow> e, bool enabled = true)
    {
        // Both actions step from the value read at draw time. Adding 1 mod 4 moves forward, and
        // adding 3 mod 4 moves one step back, so 0 goes back to 3. A click on the value acts like
        // the forward arrow. When the control is disabled, all three actions are null.
        HudShow cur = e.Value;
        Action next = () => SettingsSync.SaveLocalChange(() => e.Value = (HudShow)(((int)cur + 1) % 4));
        Action prev = () => SettingsSync.SaveLocalChange(() => e.Value = (HudShow)(((int)cur + 3) % 4));
        ValueGroup(r, label, HudVis.Name(cur).ToUpperInvariant(), enabled ? prev : null, enabled ? next : null,
            null, "", enabled ? next : null);
    }

    /// <summary>
    /// The toggles are laid out in two passes. The first measures each label with FlowCell, then
    /// FlowRow places the cells and advances y. The second draws each row into _flowR[i]. The index
    /// i matches a row only because FlowBegin starts the cell list afresh. The third field of each
    /// tuple enables that toggle.
    /// </summary>
    private void HudToggles(Rect area, ref float y, (string, ConfigEntry<bool>, bool)[] rows)
    {
        FlowBegin();
        foreach ((string label, _, _) in rows)
        {
            FlowCell(ToggleW(label));
        }
        FlowRow(area, ref y);
        for (int i = 0; i < rows.Length; i++)
        {
            Toggle(_flowR[i], rows[i].Item1, rows[i].Item2, rows[i].Item3);
        }
    }

    /// <summary>
    /// Leaves an 8px gap, then moves y past the header's returned height plus 4px.
    /// </summary>
    private void HudGroup(Rect area, ref float y, string title, string note)
    {
        y += 8f;
        y += SectionHeader(new Rect(area.x, y, area.width, HeaderH), title, note) + 4f;
    }

    private void DrawHudSettings(Rect area, ref float y)
    {
        ModConfig cfg = Plugin.Cfg;
        SectionWithReset(area, ref y, "HUD", "What you see while you play. Only for you; hiding something only hides it",
            () => { HudVis.ResetAll(); });
        DrawHudPresetRow(area, ref y);
        y = DrawHudPreview(area, y);

        bool card = cfg.ShowHud.Value;
        // The card's own rows are editable only while the HUD is on and the HUD card setting is
        // not Never.
        bool rows = card && cfg.HudCardShow.Value != HudShow.Never;

        HudGroup(area, ref y, "BOTTOM-LEFT CLUSTER", "The card, the pop-ups above it and Action needed. Hidden rows take no space");
        // Clamped to 1 through 1.6, so the value shown and the arrow limits stay in range even if
        // the stored value is outside it.
        float sc = Mathf.Clamp(cfg.HudScale.Value, 1f, 1.6f);
        FlowBegin();
        int iOn = FlowCell(ToggleW("Show HUD"));
        // Each cell is measured with its longest value text, so the row layout does not shift as
        // the value changes.
        int iWhere = FlowCell(ValueGroupW("HUD CARD", "TRUCK & SHOP"));
        int iScale = FlowCell(ValueGroupW("HUD SIZE", "160%"));
        int iComp = FlowCell(ToggleW("Compact card"));
        FlowRow(area, ref y);
        Toggle(_flowR[iOn], "Show HUD", cfg.ShowHud, true);
        HudChoice(_flowR[iWhere], "HUD CARD", cfg.HudCardShow, card);
        // The arrows step by 0.1, rounded to one decimal: 1.3 minus one step gives Round(12)/10 =
        // 1.2. Each arrow is dropped at its end of the range. Typed input is taken from 100 to 160
        // percent and divided by 100, so 125 becomes 1.25.
        ValueGroup(_flowR[iScale], "HUD SIZE", $"{Mathf.RoundToInt(sc * 100)}%",
            sc > 1.01f ? () => SettingsSync.SaveLocalChange(() =>
                cfg.HudScale.Value = Mathf.Max(1f, Mathf.Round((sc - 0.1f) * 10f) / 10f)) : null,
            sc < 1.59f ? () => SettingsSync.SaveLocalChange(() =>
                cfg.HudScale.Value = Mathf.Min(1.6f, Mathf.Round((sc + 0.1f) * 10f) / 10f)) : null,
            d => SetTyped(d, 100, 160, 0, x => cfg.HudScale.Value = (float)(x / 100d)), $"{Mathf.RoundToInt(sc * 100)}");
        Toggle(_flowR[iComp], "Compact card", cfg.HudCompact, rows);

        HudToggles(area, ref y, new[] {
            ("Class and level", cfg.HudIdentity, rows),
            (Scrap.Short, cfg.HudScrap, rows),
            ("XP bar", cfg.HudXpBar, rows),
            ("Ability row", cfg.HudAbility, rows),
            ("Ability timer", cfg.AbilityRingSeconds, rows && cfg.HudAbility.Value),
            ("Ability name", cfg.HudAbilityName, rows && cfg.HudAbility.Value),
            ("Class's extra keys", cfg.HudExtraKeys, rows),
        });
        FlowBegin();
        int iLines = FlowCell(ValueGroupW("CLASS LINES", "TRUCK & SHOP"));
        // The run line has three values. rlBack adds 1 mod 3, and rlFwd adds 2 mod 3, which is one
        // step back. rlFwd is handed to the left arrow, while rlBack serves the right arrow and
        // the click.
        RunLineShow rl = cfg.RunLineMode.Value;
        string mode = rl == RunLineShow.Always ? "ALWAYS" : rl == RunLineShow.TruckAndShop ? "TRUCK & SHOP" : "NEVER";
        Action rlBack = () => SettingsSync.SaveLocalChange(() => cfg.RunLineMode.Value = (RunLineShow)(((int)rl + 1) % 3));
        Action rlFwd = () => SettingsSync.SaveLocalChange(() => cfg.RunLineMode.Value = (RunLineShow)(((int)rl + 2) % 3));
        int iRun = FlowCell(ValueGroupW("RUN STATUS", "TRUCK & SHOP"));
        FlowRow(area, ref y);
        // The class lines are moot on the compact card.
        HudChoice(_flowR[iLines], "CLASS LINES", cfg.HudClassLines, rows && !cfg.HudCompact.Value);
        ValueGroup(_flowR[iRun], "RUN STATUS", mode, rows ? rlFwd : null, rows ? rlBack : null,
            null, "", rows ? rlBack : null);

        // Most chips appear only when the run line is not Never. The last four in the list depend
        // on the card alone.
        bool chips = card && rl != RunLineShow.Never;
        HudGroup(area, ref y, "STATUS CHIPS", "The small chips at the top of the card");
        HudToggles(area, ref y, new[] {
            ("Chapter and milestone", cfg.HudChipChapter, chips),
            ("Streak", cfg.HudChipStreak, chips),
            ("Run boons", cfg.ShowBoons, chips),
            ("Heat", cfg.HudChipHeat, chips),
            ("Ascension", cfg.HudChipAscension, chips),
            ("Crew level", cfg.HudChipCrew, chips),
            ("Payout tier", cfg.HudChipPayout, chips),
            ("Map modifier", cfg.HudChipMapMod, chips),
            ("Route", cfg.HudChipRoute, card),
            ("Points to spend", cfg.HudChipPoints, card),
            ("Synergy", cfg.SynergyHud, card),
            ("Catch-up XP", cfg.HudChipCatchUp, card),
        });

        // The pop-up kinds are editable only while both the card and pop-ups are on. The Pop-ups
        // master switch itself needs only the card.
        bool pops = card && cfg.PopupsEnabled.Value;
        HudGroup(area, ref y, "POP-UPS AND ALERTS", "Pop-ups stack above the card. How long they stay: Notifications");
        HudToggles(area, ref y, new[] {
            ("Pop-ups", cfg.PopupsEnabled, card),
            ("XP", cfg.PopupXp, pops),
            ("Level ups", cfg.PopupLevel, pops),
            ("Loot and upgrades", cfg.PopupLoot, pops),
            ("Contracts", cfg.PopupContracts, pops),
            ("Perks", cfg.PopupPerks, pops),
            (Scrap.Short, cfg.PopupCurrency, pops),
            ("Research", cfg.PopupResearch, pops),
            ("Other", cfg.PopupOther, pops),
        });
        // healBack raises the level and wraps from Detailed to Off. healFwd lowers it and wraps
        // from Off to Detailed. healFwd goes to the left arrow, while healBack serves the right
        // arrow and the click.
        HealFeedbackLevel lvl = cfg.HealFeedback.Value;
        Action healBack = () => SettingsSync.SaveLocalChange(() =>
            cfg.HealFeedback.Value = lvl >= HealFeedbackLevel.Detailed ? HealFeedbackLevel.Off : (HealFeedbackLevel)((int)lvl + 1));
        Action healFwd = () => SettingsSync.SaveLocalChange(() =>
            cfg.HealFeedback.Value = lvl <= HealFeedbackLevel.Off ? HealFeedbackLevel.Detailed : (HealFeedbackLevel)((int)lvl - 1));
        FlowBegin();
        int iHeal = FlowCell(ValueGroupW("HEALING POP-UPS", "DETAILED"));
        int iAlerts = FlowCell(ToggleW("Action needed panel"));
        FlowRow(area, ref y);
        ValueGroup(_flowR[iHeal], "HEALING POP-UPS", lvl.ToString().ToUpperInvariant(), healFwd, healBack, null, "", healBack);
        Toggle(_flowR[iAlerts], "Action needed panel", cfg.HudAlerts, card);
        // The note changes with the Action needed toggle. When the panel is off, it also reflects
        // whether the deadline reminder is on.
        y = Note(area, y, cfg.HudAlerts.Value
            ? "Action needed: the banner and the list above the card. Off keeps the tab badges and a vote's last reminder."
            : "Action needed is hidden: tabs still show a badge, and a vote with a deadline comes back once near its end"
              + (cfg.NoticeFinalReminder.Value ? "." : " (Deadline reminder is off, so not even that).")); y += 16f;
    }

    // The HUD page's preset row: one button per preset with the current one selected, a Custom chip
    // when the settings match no preset, and a button that resets the whole HUD.
    private void DrawHudPresetRow(Rect area, ref float y)
    {
        float rowH = SettingRowH;
        Rect r = new Rect(area.x, y, area.width, rowH);
        HudPreset cur = HudVis.Current();
        Card(r);
        float cap = LineH(_bodyB);
        // The PRESET label takes 20% of the row, held between 110 and 200px. An 800px row gives
        // 160px.
        float lw = Mathf.Clamp(r.width * 0.2f, 110f, 200f);
        ShadowLabel(new Rect(r.x + PadIn, r.y + (rowH - cap) / 2f, lw, cap + 2f), "PRESET", _bodyB, TextMain);
        float x = r.x + PadIn + lw, ch = BtnH - 4f;
        float by = r.y + (rowH - ch) / 2f;
        foreach (HudPreset p in HudPresets)
        {
            string name = p.ToString();
            float w = BtnW(name, 96f);
            Rect br = new Rect(x, by, w, ch);
            NoteSetting(br, "Preset: " + name);
            if (UBtn(br, name, cur == p ? BtnKind.Selected : BtnKind.Secondary))
            {
                // Clicking the preset that is already selected does nothing, with no sound and no
                // toast.
                if (cur != p)
                {
                    HudVis.Apply(p);
                    // Setting this to -10 makes now minus it exceed 0.25 on the next draw, so the
                    // preview card is rebuilt at once.
                    _hcPrevBuiltAt = -10f;
                    MenuSound(UiSound.Confirm);
                    Toast("HUD preset: " + name, Good, 2f);
                }
            }
            x += w + 8f;
        }
        // The Custom chip is drawn only when it fits before the Reset HUD button with 16px to
        // spare. Otherwise it is skipped.
        if (cur == HudPreset.Custom && x + ChipW("Custom", true) < r.xMax - BtnW("Reset HUD", 110f) - 16f)
        {
            Chip(x, r.y + (rowH - ChipH) / 2f, UiStatus.Pending, "Custom");
        }
        float rw = BtnW("Reset HUD", 110f);
        Rect rr = new Rect(r.xMax - PadIn - rw, by, rw, ch);
        NoteSetting(rr, "Reset HUD to default");
        if (UBtn(rr, "Reset HUD", BtnKind.Secondary))
        {
            // The reset runs inside SaveLocalChange, like every other edit, so it goes through the
            // same save path that the toast's Undo refers to.
            SettingsSync.SaveLocalChange(HudVis.ResetAll);
            _hcPrevBuiltAt = -10f;
            MenuSound(UiSound.Back);
            Toast("HUD back to default (Undo takes it back)", Good, 2.5f);
        }
        y += rowH + 4f;
    }

    // The card as it actually looks right here, right now, built from the live class, chips and boons.
    private float DrawHudPreview(Rect area, float y)
    {
        ModConfig cfg = Plugin.Cfg;
        float cap = LineH(_smallLine);
        Label(new Rect(area.x, y, area.width, cap + 2f), "PREVIEW - the card as it looks here, now", _smallLine);
        y += cap + 4f;
        // While _probeOn is set, only 120px of space is kept and nothing is built or drawn.
        float now = Time.unscaledTime;
        // While the probe is on, only the space is kept.
        if (_probeOn) { return y + 120f; }
        // Rebuilt at most every 0.25 seconds, or at once when a new layout is owed.
        if (now - _hcPrevBuiltAt > 0.25f || _hcLayoutMul < 0f)
        {
            _hcPrevBuiltAt = now;
            // The card's contents are not rebuilt on the lobby menu, but the layout is still
            // redone. Its width is the screen width divided by the UI scale, which is floored at
            // 0.01 to avoid dividing by zero.
            if (!Game.InLobbyMenu())
            {
                BuildHudCard();
            }
            HcLayout(Screen.width / Mathf.Max(0.01f, _lastUiScale));
            _hcLayoutMul = -1f;
        }
        // The first reason that holds wins, in order: HUD off, card hidden here, nothing to show,
        // or every row hidden. An empty result means a real card is drawn.
        string why = !cfg.ShowHud.Value ? "The HUD is off (Show HUD)."
            : !HudVis.Card ? "The card is hidden here (HUD card: " + HudVis.Name(cfg.HudCardShow.Value) + ")."
            : _hc.Message == "" && _hc.Name == "" ? "Nothing to show yet: pick a class."
            : _hcEmpty && _hc.Message == "" ? "Every row is hidden: no card." : "";
        if (why != "")
        {
            // Fixed, not _hcH: two rows no matter how little the card's rows left room for.
            Rect pr = new Rect(area.x, y, area.width, cap * 2f + 16f);
            Card(pr);
            Label(new Rect(pr.x + PadIn, pr.y + (pr.height - cap) / 2f, pr.width - S4, cap + 2f), why, _smallLine);
            return pr.yMax + 8f;
        }
        // The card is painted only on Repaint events. The returned height is the same for every
        // event type, so layout stays in step.
        if (Event.current.type == EventType.Repaint)
        {
            float oldH = _hcShownH, oldTop = _hudTopY; // DrawCardAt changes both; put them back after
            // The shown height is set to the full _hcH so the preview draws the whole card rather
            // than a height left over from the last frame.
            _hcShownH = _hcH;
            try
            {
                DrawCardAt(area.x, y, now, ReducedMotion);
            }
            finally
            {
                _hcShownH = oldH;
                _hudTopY = oldTop;
            }
        }
        // Advances by the card's full height plus an 8px gap. _hcH comes from the layout done
        // above.
        return y + _hcH + 8f;
    }

    // The in-world display settings, reset together by the IN-WORLD section.
    private static ConfigEntryBase[] InWorldEntries => new ConfigEntryBase[] {
        Plugin.Cfg.Nameplates, Plugin.Cfg.TriageBars, Plugin.Cfg.TriageList, Plugin.Cfg.HudScanMarkers,
        Plugin.Cfg.HudScanOutlines, Plugin.Cfg.HudElementIcons, Plugin.Cfg.HudThreatLabels,
        Plugin.Cfg.SynergyHud, Plugin.Cfg.BossMarker, Plugin.Cfg.HudEliteLines, Plugin.Cfg.HudBeams };

    /// <summary>
    /// The reset sets every entry listed in InWorldEntries back to its DefaultValue. That property
    /// builds a new array on each access, so adding a setting there is enough to have it reset.
    /// </summary>
    private void DrawInWorldSettings(Rect area, ref float y)
    {
        ModConfig cfg = Plugin.Cfg;
        SectionWithReset(area, ref y, "IN-WORLD", "Labels and marks over players, monsters and loot. Only for you",
            () => { foreach (ConfigEntryBase e in InWorldEntries) { e.BoxedValue = e.DefaultValue; } });
        HudToggles(area, ref y, new[] {
            ("Teammate nameplates", cfg.Nameplates, true),
            ("Medic: bars over heads", cfg.TriageBars, true),
            ("Medic: team health list", cfg.TriageList, true),
            ("Appraiser: scan markers", cfg.HudScanMarkers, true),
            ("Appraiser: outlines", cfg.HudScanOutlines, true),
            ("Monster element icons", cfg.HudElementIcons, true),
            ("Lookout: threat labels", cfg.HudThreatLabels, true),
            ("Synergy indicator", cfg.SynergyHud, true),
            ("Boss marker", cfg.BossMarker, true),
            ("Boss and elite text", cfg.HudEliteLines, true),
            ("Light beams", cfg.HudBeams, true),
        });
        y = Note(area, y, "Hiding these never turns the feature off: scans still find loot, elements still apply, "
            + "a hidden beam's item is still there. The host's own switches (Host settings) decide whether a feature is on at all.");
        y += 16f;
    }

    private void DrawPanelSettings(Rect area, ref float y)
    {
        ModConfig cfg = Plugin.Cfg;
        // The reset covers exactly these six entries, which are the ones this page edits.
        SectionWithReset(area, ref y, "PANELS & NOTICES", "Cards and hints around the screen. Only for you", () =>
        {
            Reset(cfg.LobbyRoster); Reset(cfg.ShowMenuHint); Reset(cfg.MenuHintInLevels);
            Reset(cfg.HudHighlights); Reset(cfg.HudContracts); Reset(cfg.RunSummaryCard);
        });
        FlowBegin();
        int iCon = FlowCell(ValueGroupW("CONTRACTS PANEL", "TRUCK & SHOP"));
        FlowRow(area, ref y);
        HudChoice(_flowR[iCon], "CONTRACTS PANEL", cfg.HudContracts, true);
        HudToggles(area, ref y, new[] {
            ("Lobby class roster", cfg.LobbyRoster, true),
            ("Menu key hint", cfg.ShowMenuHint, true),
            ("Hint in levels too", cfg.MenuHintInLevels, cfg.ShowMenuHint.Value),
            ("Highlights card", cfg.HudHighlights, true),
            ("Run summary card", cfg.RunSummaryCard, true),
        });
        y = Note(area, y, "Contracts only exist in levels, so \"Truck & shop\" hides the panel in practice. Hidden contracts still count and pay. The action needed panel is under HUD."); y += 16f;
    }

    private static bool HudDiag => Plugin.Cfg.HudDiagnostics.Value;

    /// <summary>
    /// Every destroyed instance lowers the count. Only the current Instance restores UI input,
    /// shuts down the menu audio and clears itself. The font handler is removed only if _fontHooked
    /// shows it was added.
    /// </summary>
    private void OnDestroy()
    {
        _instances--;
        if (Instance == this)
        {
            RestoreUiInput();
            UiAudio.Shutdown();
        }
        if (Instance == this)
        {
            Instance = null;
        }
        if (_fontHooked)
        {
            Font.textureRebuilt -= OnFontTextureRebuilt;
        }
    }
}
