/*
 * Lays out and draws the in-game guide. EnsureGuideView turns a topic's blocks into a flat list of
 * measured GItem rows, with dynamic blocks filled from live game data by AddDynamic, and caches
 * that list under a key built from everything that affects layout. DrawGuideItems then walks the
 * same list top to bottom and draws each kind at the height measured when it was built. The build
 * and the draw share the per-kind gaps and column widths, so changing one side without the other
 * misplaces rows. CfgValue reads config values into a per-build cache that EnsureGuideView clears
 * before each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Draws the cached rows by stacking each at a running y, so every rectangle depends on the
    /// heights stored at build time. Layout arithmetic here mirrors the measuring in Add, AddBox,
    /// AddTerm and the "classes" filter estimate, so text wraps inside the space reserved for it.
    /// </summary>
    private void DrawGuideItems(float w)
    {
        float y = 0;
        ClassTheme.Palette pal = ClassTheme.Cur;
        foreach (GItem it in _gItems)
        {
            Rect r = new(0, y, w, it.Height);
            switch (it.Kind)
            {
                case GKind.Head:
                    // Headings sit 4 units down inside their row, which Add reserves by giving a
                    // heading LineH plus 8.
                    ShadowLabel(new Rect(0, y + 4, w, it.Height - 4), it.Text, _bodyB, AccentSoft, 2f);
                    break;
                case GKind.Text:
                    FocusRing(r);
                    Label(r, it.Text, _body);
                    break;
                case GKind.Bullet:
                    FocusRing(r);
                    // The bullet glyph takes the first 26 units, and the text column starts at 26
                    // with width w - 26. That matches the w - 26 width EnsureGuideView passes when
                    // it measures bullets.
                    ShadowLabel(new Rect(6, y, 18, LineH(_body)), "•", _body, Accent, 1f);
                    Label(new Rect(26, y, w - 26, it.Height), it.Text, _body);
                    break;
                case GKind.Tip:
                case GKind.Note:
                    // Tip and Note share one layout and differ only in the tint and the badge
                    // word.
                    bool tip = it.Kind == GKind.Tip;
                    Color tc = tip ? new Color(0.35f, 0.85f, 0.45f) : new Color(1f, 0.75f, 0.3f);
                    // The background is the panel colour pushed 12% toward the tint, with a solid
                    // 4-wide stripe on the left edge.
                    Fill(r, Color.Lerp(pal.Panel, tc, 0.12f));
                    Fill(new Rect(r.x, r.y, 4, r.height), tc);
                    FocusRing(r);
                    // Both badges are sized from "NOTE", so TIP and NOTE boxes start their text at
                    // the same x. AddBox computes the same labelW, so the text width here (r.width
                    // - 24 - labelW) equals the width it was measured at.
                    float labelW = Mathf.Max(64, TextW("NOTE", _bodyB) + 16);
                    ShadowLabel(new Rect(r.x + 12, r.y + 10, labelW, LineH(_bodyB)), tip ? "TIP" : "NOTE", _bodyB, tc, 2f);
                    Label(new Rect(r.x + 12 + labelW, r.y + 10, r.width - 24 - labelW, r.height - 20), it.Text, _body);
                    break;
                case GKind.Term:
                    FocusRing(r);
                    // The term column is 30% of the width, capped at 220. For example, w = 1000
                    // gives 220 and a 770-wide meaning; w = 500 gives 150 and a 340-wide meaning.
                    // AddTerm repeats this formula when measuring.
                    float tw = Mathf.Min(220, w * 0.3f);
                    ShadowLabel(new Rect(0, y, tw, LineH(_bodyB) + 2), it.Text, _bodyB, it.Color, 2f);
                    Label(new Rect(tw + 10, y, w - tw - 10, it.Height), it.Meaning, _body);
                    break;
                case GKind.Row:
                    FocusRing(r);
                    Label(r, it.Text, _small);
                    break;
                case GKind.Space:
                    break;
                case GKind.Goto:
                case GKind.Walk:
                    // The button is as wide as its uppercased text with a "> " prefix plus
                    // padding, and never wider than the row.
                    float gw = Mathf.Min(w, TextW("> " + it.Text.ToUpperInvariant(), _btn) + 24 + 10);
                    if (Btn(new Rect(0, y + 4, gw, BtnH), it.Text, true))
                    {
                        if (it.Kind == GKind.Walk)
                        {
                            _guideWalk = true;
                            _guideStep = 0;
                        }
                        else
                        {
                            // A target that is not in TabNames makes the click do nothing.
                            int ti = Array.IndexOf(TabNames, it.Target);
                            if (ti >= 0) SwitchTabTo(ti);
                        }
                    }
                    break;
                case GKind.Filter:
                    // Chips flow left to right and wrap to a new line when the next one would
                    // overflow. The first chip on a line is never wrapped, even if it is wider
                    // than w.
                    float fx = 0, fy = y;
                    for (int i = 0; i < RoleFilters.Length; i++)
                    {
                        string label = (i == _guideRole ? "▸ " : "") + RoleFilters[i];
                        float fw = Mathf.Max(96, TextW("> " + label.ToUpperInvariant(), _btn) + 24);
                        // For example, with w = 300 and chips 120 wide, the first sits at 0 and
                        // the second at 126. The third would end at 372, so it wraps to fy + BtnH
                        // + 4.
                        if (fx > 0 && fx + fw > w) { fx = 0; fy += BtnH + 4; }
                        if (Btn(new Rect(fx, fy, fw, BtnH), label, true))
                        {
                            _guideRole = i;
                            _gKey = ""; // Re-filter the class list.
                        }
                        fx += fw + 6;
                    }
                    break;
                case GKind.ClassRow:
                {
                    bool over = Hover(r);
                    Box(r, false, over, false);
                    Label(new Rect(r.x + 12, r.y + 10, r.width - 24, r.height - 20), it.Text, _small);
                    if (Clicked(r))
                    {
                        // A class row opens the Class tab on that class, but only if both the
                        // class and the tab can be found.
                        ClassDef pick = Plugin.Db.Get(it.Target);
                        int ci = Array.IndexOf(TabNames, "Class");
                        if (pick != null && ci >= 0) { _viewClass = pick; SwitchTabTo(ci); }
                    }
                    break;
                }
            }
            // Bullets, terms and stat rows are packed 4 apart and everything else 8 apart.
            // EnsureGuideView sums the same gaps into _gTotalH.
            bool pairedTerm = it.Kind == GKind.Term || it.Kind == GKind.Bullet || it.Kind == GKind.Row;
            y += it.Height + (pairedTerm ? 4f : 8f);
        }
    }

    /// <summary>
    /// Registers the rectangle as a focus stop on every GUI event. The accent border, drawn 3
    /// outside on the sides and 2 above and below, appears only on Repaint and only while
    /// RegisterFocus reports this stop as focused.
    /// </summary>
    private void FocusRing(Rect r)
    {
        if (RegisterFocus(r) && Event.current.type == EventType.Repaint)
            Border(new Rect(r.x - 3, r.y - 2, r.width + 6, r.height + 4), Accent, 2f);
    }
    /// <summary>
    /// Rebuilds the item list only when the cache key changes. The key folds in the topic id, the
    /// rounded width, the layout and config versions, the prompt device, the role filter, the class
    /// count, and the level index for level-dependent topics. Any of these changing forces a
    /// re-measure.
    /// </summary>
    private void EnsureGuideView(GuideTopic t, float w)
    {
        // The "mystats" topic also rebuilds on a timer, at most every half second of unscaled
        // time, so the sheet follows live values while paused.
        bool stats = t.id == "mystats" && Time.unscaledTime >= _gNextStats;
        string key = $"{t.id}|{Mathf.RoundToInt(w)}|{_layoutVersion}|{_cfgVersion}|{(_promptDevice == NavDevice.Pad && Pad.Connected ? Pad.Kind : "kb")}|{_guideRole}|{Plugin.Db.Classes.Count}|{((t.id == "difficulty" || t.id == "teamcontracts" || t.id == "contracts") ? RunInfo.LevelIndex : 0)}";
        if (key == _gKey && !stats) return;
        _gKey = key;
        if (t.id == "mystats") _gNextStats = Time.unscaledTime + 0.5f;
        _gItems.Clear();
        // Dropping the config cache makes each rebuild read fresh values through CfgValue.
        _cfgCache = null;
        foreach (GuideBlock b in t.blocks)
        {
            // Null blocks are skipped and unknown block types add nothing.
            if (b == null) continue;
            switch (b.type)
            {
                case "bullets":
                    // A section title is only emitted when non-empty, and is shown uppercased as a
                    // heading.
                    if (b.title != "") Add(GKind.Head, ResolveGuide(b.title).ToUpperInvariant(), w);
                    foreach (string s in b.items) Add(GKind.Bullet, ResolveGuide(s), w - 26);
                    Add(GKind.Space, "", w, 4);
                    break;
                case "text":
                    Add(GKind.Text, ResolveGuide(b.text), w);
                    break;
                case "tip": AddBox(GKind.Tip, ResolveGuide(b.text), w); break;
                case "note": AddBox(GKind.Note, ResolveGuide(b.text), w); break;
                case "terms":
                    if (b.title != "") Add(GKind.Head, ResolveGuide(b.title).ToUpperInvariant(), w);
                    foreach (GuideTerm tm in b.terms)
                        if (tm != null) AddTerm(ResolveGuide(tm.term), ResolveGuide(tm.meaning), w, Accent);
                    Add(GKind.Space, "", w, 4);
                    break;
                case "goto":
                    // A blank label falls back to a generated one. The row height is the button
                    // plus 8 to cover the 4-unit drop used when drawing.
                    _gItems.Add(new GItem { Kind = GKind.Goto, Text = b.label != "" ? b.label : "Go to " + b.tab, Target = b.tab, Height = BtnH + 8 });
                    break;
                case "walkthrough":
                    _gItems.Add(new GItem { Kind = GKind.Walk, Text = b.label != "" ? b.label : "Show the walkthrough", Height = BtnH + 8 });
                    break;
                case "dynamic":
                    AddDynamic(b.name, w);
                    break;
            }
        }
        _gTotalH = 0;
        // The total uses the same 4 and 8 gaps as the draw loop plus 16 of bottom padding, so the
        // scroll extent matches the drawn content.
        foreach (GItem it in _gItems) _gTotalH += it.Height + (it.Kind == GKind.Term || it.Kind == GKind.Bullet || it.Kind == GKind.Row ? 4 : 8);
        _gTotalH += 16;
    }

    /// <summary>
    /// A negative height means measure: headings take one bold line plus 8, rows are measured in
    /// the small style, and everything else in the body style at the given width.
    /// </summary>
    private void Add(GKind k, string text, float w, float h = -1)
    {
        if (h < 0) h = k == GKind.Head ? LineH(_bodyB) + 8 : TextH(text, k == GKind.Row ? _small : _body, w);
        _gItems.Add(new GItem { Kind = k, Text = text, Height = h });
    }
    private void AddBox(GKind k, string text, float w)
    {
        float labelW = Mathf.Max(64, TextW("NOTE", _bodyB) + 16);
        // The box is at least one bold line tall and gets 10 of padding above and below the
        // wrapped text.
        _gItems.Add(new GItem { Kind = k, Text = text, Height = Mathf.Max(LineH(_bodyB), TextH(text, _body, w - 24 - labelW)) + 20 });
    }
    private void AddTerm(string term, string meaning, float w, Color c)
    {
        float tw = Mathf.Min(220, w * 0.3f);
        // Terms are stored uppercased, and the row is as tall as the taller of the one-line term
        // and the wrapped meaning.
        _gItems.Add(new GItem { Kind = GKind.Term, Text = term.ToUpperInvariant(), Meaning = meaning, Color = c,
            Height = Mathf.Max(LineH(_bodyB), TextH(meaning, _body, w - tw - 10)) });
    }

    /// <summary>
    /// Produces an RGB hex code with no alpha for rich-text colour tags.
    /// </summary>
    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    /// <summary>
    /// Accepts colour strings with or without a leading '#'.
    /// </summary>
    private static string Hex(string hex) => hex.StartsWith("#") ? hex : "#" + hex;
    /// <summary>
    /// Expands a named dynamic block into rows built from live data, and always ends with a 4-unit
    /// spacer. Unknown names add only that spacer.
    /// </summary>
    private void AddDynamic(string name, float w)
    {
        switch (name)
        {
            case "classes":
                // Filter chips, then each class.
                float y = BtnH + 4, x = 0;
                foreach (string f in RoleFilters)
                {
                    float fw = Mathf.Max(96, TextW("> ▸ " + f.ToUpperInvariant(), _btn) + 24);
                    if (x > 0 && x + fw > w) { x = 0; y += BtnH + 4; }
                    x += fw + 6;
                }
                _gItems.Add(new GItem { Kind = GKind.Filter, Height = y });
                // The beginner recommendation only shows under the first filter, which also lists
                // every group.
                if (_guideRole == 0)
                {
                    List<string> tryIt = new();
                    foreach (ClassDef c in Plugin.Db.Classes) if (c.recommended) tryIt.Add($"<color={Hex(c.color)}><b>{c.name}</b></color>");
                    if (tryIt.Count > 0)
                        Add(GKind.Text, $"<color=#ffd75a><b>NEW TO REPORPG? TRY:</b></color>  {string.Join(", ", tryIt)}. "
                                      + "Complexity (Easy / Medium / Hard) says how hard a class is to play well - it's not the run's difficulty.", w);
                }
                foreach ((string group, List<ClassDef> list) in ClassGroups())
                {
                    // A non-zero filter keeps only groups whose name matches the chosen filter,
                    // ignoring case.
                    if (_guideRole > 0 && !string.Equals(group, RoleFilters[_guideRole], StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (ClassDef c in list)
                    {
                        // Synergy partners would otherwise need the player to cross-reference the full list by hand.
                        List<string> partners = new();
                        foreach (SynergyDef s in Synergies.For(c.id))
                        {
                            ClassDef p = Plugin.Db.Get(s.PartnerOf(c.id));
                            if (p != null) partners.Add($"<color={Hex(p.color)}>{p.name}</color> ({s.name})");
                        }
                        string text = $"<b><color={Hex(c.color)}>{c.name.ToUpperInvariant()}</color></b>   <color=#ffb21e>{c.group.ToUpperInvariant()} · {c.role}</color>   <color=#c8cacd>Complexity: {Complexity.Name(c)}</color>\n"
                                   + $"{ClassSummary(c)}\n<b>Active:</b> {c.active.name} ({c.active.cooldown:0}s cooldown)"
                                   + (c.complexityTip != "" ? $"\n<b>Tip:</b> {c.complexityTip}" : "")
                                   + (partners.Count > 0 ? $"\n<b>Synergy partners:</b> {string.Join(", ", partners)}" : "");
                        // Class rows are measured in the small style at w - 24 and given 20 of
                        // padding, matching the inset label drawn for ClassRow.
                        float h = TextH(text, _small, w - 24) + 20;
                        _gItems.Add(new GItem { Kind = GKind.ClassRow, Text = text, Target = c.id, Height = h });
                    }
                }
                break;
            case "depth":
                Add(GKind.Text, DepthGuideText(), w);
                break;
            case "boons":
            {
                // Rarity is clamped into the three labels, so 5 reads "very rare" and -1 reads
                // "common".
                string[] rare = { "common", "rare", "very rare" };
                BoonDef[] boons = RunShape.Data.boons;
                for (int i = 0; i < boons.Length; i++)
                {
                    BoonDef b = boons[i];
                    if (b == null) continue;
                    // A boon's effect is hidden until the account has seen it or the current run
                    // holds it.
                    bool seen = Account.SawBoon(b.id) || RunShape.Has(b.id);
                    string text = "<color=#9a9ca0>" + rare[Mathf.Clamp(b.rarity, 0, 2)] + "</color>  " + (seen ? b.desc : "<color=#9a9ca0>Win it once to see what it does.</color>");
                    // An unparsable boon colour falls back to the accent colour.
                    if (!ColorUtility.TryParseHtmlString(b.color, out Color bc)) bc = Accent;
                    AddTerm($"[{b.code}] {b.name}", text, w, bc);
                }
                break;
            }
            case "synergies":
                Add(GKind.Head, $"ALL {Synergies.All.Count} SYNERGIES", w);
                foreach (SynergyDef s in Synergies.All)
                {
                    ClassDef a = Plugin.Db.Get(s.a), b = Plugin.Db.Get(s.b);
                    // Synergies naming a class that is not loaded are left out, although the
                    // heading count still includes them.
                    if (a == null || b == null) continue;
                    // Locked synergies name the required research, or show the raw research id
                    // when no definition is found.
                    string req = Synergies.Locked(s) ? $"  <color=#9a9ca0>(Requires research: {Research.Def(s.research)?.name ?? s.research})</color>" : "";
                    AddTerm(s.name, $"<color={Hex(a.color)}>{a.name}</color> + <color={Hex(b.color)}>{b.name}</color>: {s.Text}{req}", w, Accent);
                }
                break;
            case "unlocks":
                Add(GKind.Head, $"ALL {Account.Unlocks.Count} UNLOCKS", w);
                foreach (UnlockDef u in Account.Unlocks)
                    AddTerm((Account.Has(u.id) ? "★ " : "") + u.name, u.gives + "  <color=#9a9ca0>(" + u.how + ")</color>", w,
                        Account.Has(u.id) ? new Color(1f, 0.82f, 0.35f) : TextMain);
                break;
            case "alts":
                Add(GKind.Head, "ALTERNATE PASSIVES", w);
                foreach (ClassDef c in Plugin.Db.Classes)
                {
                    AltPassiveDef a = Account.AltDef(c.id);
                    if (a != null) AddTerm(c.name, $"<b>{a.name}</b> (replaces {a.replaces}): {a.desc}", w, ParseColor(c.color));
                }
                break;
            case "sets":
                Add(GKind.Head, $"ALL {GearSets.All.Count} SETS", w);
                foreach (SetDef s in GearSets.All)
                    AddTerm(s.name, $"<b>2 pieces:</b> {s.twoDesc}\n<b>4 pieces:</b> {s.fourDesc}", w, ParseColor(s.color));
                break;
            case "teamcontracts":
                // Rewards and penalties are scaled for the current level, with a negative level
                // index treated as 0.
                float tcScale = TeamContracts.Scale(Mathf.Max(0, RunInfo.LevelIndex));
                Add(GKind.Head, "EVERY TEAM CONTRACT (STAKES FOR THIS LEVEL)", w);
                foreach (TeamContractDef d in TeamContracts.Data.contracts)
                    if (d != null)
                        AddTerm(d.name, TeamContracts.Goal(d, d.target) + (d.bossOnly ? " (boss levels)" : "")
                            + "\n<color=#ffb21e>Reward</color> " + TeamContracts.RewardText(d, tcScale) + "  ·  <color=#ff7a6b>Fail</color> " + TeamContracts.LossText(d, tcScale), w, Accent);
                break;
            case "highlights":
                foreach ((string nm, string desc) in TeamPlay.Pool)
                    AddTerm(nm, desc, w, AccentSoft);
                break;
            case "threat":
                Add(GKind.Head, "RUN PROGRESS", w);
                // When the threat rating is switched off in config, the section shows one
                // explanatory term and stops.
                if (!Plugin.Cfg.ThreatEnabled.Value)
                {
                    AddTerm("This host", "The threat rating is off.", w, TextMain);
                    break;
                }
                float th = RunThreat.Rating;
                AddTerm("This run", RunThreat.BannerText(), w, Accent);
                // A rating at or below 0.001 is treated as no threat.
                AddTerm("Next level", th <= 0.001f ? "No extra threat yet." : RunThreat.Describe(th), w, AccentSoft);
                // Where the ramp is headed, so the terms read as a curve and not a cliff.
                System.Text.StringBuilder ahead = new();
                // The rating is sampled at fixed cleared-level counts and printed to one decimal.
                int[] waypoints = { 2, 4, 6, 10, 15, 20, 30 };
                foreach (int lv in waypoints)
                    ahead.Append(ahead.Length > 0 ? "  ·  " : "").Append($"{lv} cleared: {RunThreat.RatingAt(lv):0.0}");
                AddTerm("The curve", ahead.ToString(), w, TextMain);
                break;
            case "rarities":
                Add(GKind.Head, "RARITIES", w);
                foreach (RarityDef r in Plugin.Rpg.rarities)
                    AddTerm(r.name, $"stats x{r.mult:0.##}, {r.affixes} stat line{(r.affixes == 1 ? "" : "s")}, salvages for {r.salvageScrap} Scrap", w, ParseColor(r.color));
                break;
            case "contracts":
            {
                int tier = Mathf.Max(0, RunInfo.LevelIndex);
                // Personal, rival and class contracts each get their own heading. Kinds outside
                // these three are not listed.
                string[] kinds = { "personal", "rival", "class" };
                foreach (string kind in kinds)
                {
                    Add(GKind.Head, kind == "personal" ? "PERSONAL CONTRACTS (EASY / HARD / BRUTAL)"
                                  : kind == "rival"    ? "RIVAL CONTRACTS" : "CLASS CONTRACTS (EASY / HARD / BRUTAL)", w);
                    List<ContractDef> rows = new();
                    foreach (ContractDef c in ContractBoard.All) if (c.kind == kind) rows.Add(c);
                    // Class contracts are ordered by class id with an ordinal comparison, so the
                    // same class's contracts sit together.
                    if (kind == "class") rows.Sort((a, b) => string.CompareOrdinal(a.cls, b.cls));
                    foreach (ContractDef c in rows)
                    {
                        // Rival objectives are built with 1 and the others with 0 as Make's second
                        // argument. When the first and third targets differ, the other two
                        // difficulty targets are appended.
                        string goal = kind == "rival"
                            ? ContractBoard.Objective(ContractBoard.Make(c, 1, false, tier))
                            : ContractBoard.Objective(ContractBoard.Make(c, 0, false, tier))
                              + (c.targets[0] != c.targets[2] ? $"  ({c.targets[1]:N0} / {c.targets[2]:N0} at Hard / Brutal)" : "");
                        string giver = ContractBoard.Giver(c.giver)?.name ?? "";
                        // The line is prefixed with the class's display name, or the raw class id
                        // if no such class is loaded.
                        string line = (c.cls != "" ? (Plugin.Db.Get(c.cls)?.name ?? c.cls) + ": " : "") + c.name;
                        string body = goal + "  -  " + giver
                                    + (c.bonusDesc != "" ? $"\n<color=#ffd75a>Bonus</color> {c.bonusDesc}" : "")
                                    + (c.mp ? "  (needs teammates)" : "");
                        AddTerm(line, body, w, ContractBoard.GiverColor(c.giver));
                    }
                }
                Add(GKind.Head, "CHAINS", w);
                foreach (ChainDef ch in ContractBoard.Data.chains)
                {
                    List<string> steps = new();
                    for (int i = 0; i < ch.steps.Length; i++) steps.Add($"{i + 1}. {ch.steps[i].desc}");
                    AddTerm(ch.name, $"{ContractBoard.Giver(ch.giver)?.name} (reputation {6}+)\n{string.Join("\n", steps)}\n<color=#ffb21e>Final reward</color> {ch.rewardDesc}", w,
                            ContractBoard.GiverColor(ch.giver));
                }
                break;
            }
            case "hostsettings":
                // The heading says whose settings are shown: the host's when synced settings
                // override local ones, your own as host in multiplayer, or plain local settings.
                Add(GKind.Head, SettingsSync.Overridden ? "THIS LOBBY'S SETTINGS (FROM THE HOST)"
                              : Game.IsMultiplayer() ? "YOUR SETTINGS (YOU'RE THE HOST)" : "YOUR SETTINGS", w);
                foreach (GuideSetting gs in Guide.Data.hostSettings)
                {
                    if (gs == null) continue;
                    // A setting this build does not have is dropped rather than rendered as a
                    // misleading value.
                    string v = CfgValue(gs.key, out bool gsFound);
                    if (gsFound) AddTerm(gs.label, v, w, Accent);
                }
                break;
            case "controls":
                AddControls(w);
                break;
            case "mystats":
                // One row per line of the character sheet.
                foreach (string ln in StatSheetLines()) Add(GKind.Row, ln, w);
                break;
        }
        Add(GKind.Space, "", w, 4);
    }

    /// <summary>
    /// Lists every binding with the active device's binding highlighted in brackets and the other
    /// device's in grey. Pad bindings are shown only when the prompt device is the pad and one is
    /// connected.
    /// </summary>
    private void AddControls(float w)
    {
        // A key bound to None reads "unbound".
        string K(KeyCode k) => k == KeyCode.None ? "unbound" : KeyLabel(k);
        ModConfig c = Plugin.Cfg;
        bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
        string kind = Pad.Kind;
        // A blank pad chord reads "unbound", and a chord containing '+' is marked as pressed
        // together.
        string P(string chord) => string.IsNullOrWhiteSpace(chord) ? "unbound" : PadLabel(chord, kind) + (chord.Contains("+") ? " (together)" : "");
        void Row(string what, string kb, string pd)
        {
            string shown = pad ? pd : kb;
            string other = pad ? "Keyboard: " + kb : Pad.Connected ? "Controller: " + pd : "Controller: " + pd;
            AddTerm(what, $"<b><color={Hex(Accent)}>[{shown}]</color></b>   <color=#9a9ca0>{other}</color>", w, TextMain);
        }
        Add(GKind.Head, "PLAYING", w);
        Row("Menu", K(c.MenuKey.Value), P(c.PadMenuButton.Value) + $" (hold {c.PadMenuHoldSeconds.Value:0.#}s)");
        Row("Ability", K(c.AbilityKey.Value), P(c.PadAbilityButton.Value));
        Row("Next notice", K(c.NoticeCycleKey.Value) + " (action needed)", P(c.PadNoticeCycleButton.Value));
        Row("Dismiss notice", K(c.NoticeDismissKey.Value) + " (hold: all)", P(c.PadNoticeDismissButton.Value));
        Row("Call out", K(c.CallOutKey.Value) + " (as a death head)", P(c.PadCallOutButton.Value));
        Row("Herald hum", K(c.HumKey.Value), P(c.PadHumButton.Value));
        Row("Hand-off", K(c.HandOffKey.Value) + " (Quartermaster)", P(c.PadHandOffButton.Value));
        Row("Mimic swap", K(c.MimicSwapKey.Value), P(c.PadMimicSwapButton.Value));
        Row("Cart follow", K(c.CartFollowKey.Value) + " (Cartwright)", P(c.PadCartFollowButton.Value));
        Add(GKind.Head, "IN THE MENU", w);
        Row("Move", "WASD / arrows", "D-PAD / L-STICK");
        Row("Select", K(c.MenuConfirmKey.Value), P(c.PadConfirmButton.Value));
        Row("Back", K(c.MenuBackKey.Value), P(c.PadBackButton.Value));
        Row("Tabs", K(c.MenuTabLeftKey.Value) + " / " + K(c.MenuTabRightKey.Value) + ", 1-9", P(c.PadTabLeftButton.Value) + " / " + P(c.PadTabRightButton.Value));
        Row("Action", K(c.MenuSecondaryKey.Value), P(c.PadSecondaryButton.Value));
        Row("Apply", K(c.MenuAttrConfirmKey.Value), P(c.PadAttrConfirmButton.Value));
        Row("Reset", K(c.MenuAttrResetKey.Value), P(c.PadAttrResetButton.Value));
        Row("Undo", K(c.MenuUndoKey.Value), "-");
        Row("Salvage", K(c.SalvageKey.Value), P(c.PadSalvageButton.Value));
        Row("Search (Host, Guide)", "/ or CTRL+F", P(c.PadSearchButton.Value));
        Row("Scroll", "WHEEL / PAGE UP / PAGE DOWN", "R-STICK");
    }

    /// <summary>
    /// Looks up a config entry by "Section/Key", ignoring case. It returns "?" with found false
    /// when the entry is missing.
    /// </summary>
    private string CfgValue(string key, out bool found)
    {
        found = false;
        // Every entry in the table, cached once: a guide page that names 40 settings would
        // otherwise copy the whole config table 40 times.
        if (_cfgCache == null)
        {
            // The cache lives until EnsureGuideView clears it on the next rebuild, so values are
            // re-read once per build.
            _cfgCache = new Dictionary<string, BepInEx.Configuration.ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
            // Any exception while enumerating the config is swallowed. Entries read before it stay
            // cached and the rest look missing.
            try { foreach (var kv in Plugin.Instance.Config) _cfgCache[kv.Key.Section + "/" + kv.Key.Key] = kv.Value; }
            catch { }
        }
        if (!_cfgCache.TryGetValue(key, out var match)) return "?";
        found = true;
        // Booleans show as on or off, and floats and doubles use up to two decimals in invariant
        // culture, so 1.5 reads "1.5", 2.0 reads "2" and 0.333 reads "0.33". A null value is an
        // empty string.
        return match.BoxedValue switch
        {
            bool b => b ? "on" : "off",
            float f => f.ToString("0.##", CultureInfo.InvariantCulture),
            double d => d.ToString("0.##", CultureInfo.InvariantCulture),
            null => "",
            var o => o.ToString()
        };
    }
    /// <summary>
    /// Returns true only when the cache has been built and holds the key with a boolean true value.
    /// It never fills the cache itself.
    /// </summary>
    private bool CfgBool(string key) => _cfgCache != null && _cfgCache.TryGetValue(key, out var e) && e.BoxedValue is true;
}
