/*
 * Turns guide topics into a flat list of pre-measured rows and draws that list in the menu.
 * EnsureGuideView builds the list only when its cache key changes, or every half second on the
 * stats page. It expands each authored block, or each live data list, into GItem rows whose height
 * is measured at the same width the draw code later uses. DrawGuideItems walks the rows with a
 * running y offset. Its buttons switch tabs, start the walkthrough, open a class page or pick a
 * role filter, and picking a filter clears the key so the next build runs. CfgValue keeps a map of
 * config entries that is dropped at the start of every build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace RepoRPG
{
    // The guide: a wiki-style reference for every system, the full class index with synergy links, and
    // walkthrough buttons. Body text goes through ResolveGuide.
    internal sealed partial class RpgRuntime
    {
        // ---------- guide items: paragraphs, callouts, term rows, buttons, filter, class cards ----------

        // Draws the built guide rows top to bottom.
        private void DrawGuideItems(float w)
        {
            // Running top edge of the current row. It advances by each row's stored height plus a
            // fixed gap, so rows never overlap however tall the wrapped text is.
            float y = 0f;

            // Only the Tip and Note callouts read the palette, to tint their background.
            ClassTheme.Palette p = ClassTheme.Cur;

            foreach (GItem it in _gItems)
            {
                // Full-width rect at the height the builder measured, shared by the focus ring,
                // hover and click tests.
                Rect r = new Rect(0f, y, w, it.Height);

                switch (it.Kind)
                {
                    case GKind.Head:
                        // Drawn 4px lower and 4px shorter, so the heading stays inside the LineH +
                        // 8 height that Add gives a Head row.
                        ShadowLabel(new Rect(0f, y + 4f, w, it.Height - 4f), it.Text, _bodyB, AccentSoft, 2f);
                        break;

                    case GKind.Text:
                        FocusRing(r);

                        Label(r, it.Text, _body);
                        break;

                    case GKind.Bullet:
                        FocusRing(r);

                        // The bullet glyph sits in an 18px column at x = 6. The text starts at x =
                        // 26, which matches the w - 26 width the bullets are measured at in
                        // EnsureGuideView, so the wrapped lines fit the measured height.
                        ShadowLabel(new Rect(6f, y, 18f, LineH(_body)), "•", _body, Accent, 1f);
                        Label(new Rect(26f, y, w - 26f, it.Height), it.Text, _body);
                        break;

                    case GKind.Tip:
                    case GKind.Note:
                        {
                            bool tip = it.Kind == GKind.Tip;

                            // One colour per callout kind, used for the left stripe, the tinted
                            // background and the label.
                            Color c = tip ? new Color(0.35f, 0.85f, 0.45f) : new Color(1f, 0.75f, 0.3f);

                            // Background is the panel colour pushed 12% toward the callout colour,
                            // then a solid 4px stripe on the left edge.
                            Fill(r, Color.Lerp(p.Panel, c, 0.12f));
                            Fill(new Rect(r.x, r.y, 4f, r.height), c);
                            FocusRing(r);

                            // The label column width uses the same formula as AddBox, sized from
                            // "NOTE" for both kinds. The text rect (width - 24 - lw, height - 20)
                            // is therefore exactly the area the height was measured for. If "NOTE"
                            // measures 40px, lw = max(64, 56) = 64.
                            float lw = Mathf.Max(64f, TextW("NOTE", _bodyB) + 16f);

                            ShadowLabel(new Rect(r.x + 12f, r.y + 10f, lw, LineH(_bodyB)), tip ? "TIP" : "NOTE", _bodyB, c, 2f);
                            Label(new Rect(r.x + 12f + lw, r.y + 10f, r.width - 24f - lw, r.height - 20f), it.Text, _body);
                            break;
                        }

                    case GKind.Term:
                        FocusRing(r);

                        // Term column is 30% of the width, capped at 220px. For example, w = 600
                        // gives 180 and w = 1000 gives 220. AddTerm repeats this formula so the
                        // meaning wraps at the measured width.
                        float tw = Mathf.Min(220f, w * 0.3f);

                        // Text holds the term, already uppercased by AddTerm, drawn in the row's
                        // own colour. Meaning holds the wrapped meaning to its right.
                        ShadowLabel(new Rect(0f, y, tw, LineH(_bodyB) + 2f), it.Text, _bodyB, it.Color, 2f);
                        Label(new Rect(tw + 10f, y, w - tw - 10f, it.Height), it.Meaning, _body);
                        break;

                    case GKind.Row:
                        FocusRing(r);

                        Label(r, it.Text, _small);
                        break;

                    case GKind.Goto:
                    case GKind.Walk:
                        // Width is measured on the "> " prefixed, uppercased label plus 34px of
                        // padding, and capped at the page width.
                        float bw = Mathf.Min(w, TextW("> " + it.Text.ToUpperInvariant(), _btn) + 24f + 10f);

                        if (Btn(new Rect(0f, y + 4f, bw, BtnH), it.Text, true))
                        {
                            // A walkthrough button restarts the walkthrough at its first step.
                            if (it.Kind == GKind.Walk)
                            {
                                _guideWalk = true;
                                _guideStep = 0;
                            }
                            else
                            {
                                // A goto button looks its Target up by exact name in TabNames. An
                                // unknown tab name makes the button do nothing.
                                int gi = Array.IndexOf(TabNames, it.Target);

                                if (gi >= 0)
                                {
                                    SwitchTabTo(gi);
                                }
                            }
                        }

                        break;

                    case GKind.Filter:
                        // Filter buttons flow left to right and wrap to a new line, BtnH + 4
                        // lower, when the next one would pass the right edge.
                        float fx = 0f;
                        float fy = y;

                        for (int fi = 0; fi < RoleFilters.Length; fi++)
                        {
                            // The selected filter gets a "▸ " prefix and is measured with it. That
                            // is why AddDynamic reserves rows using that prefix on every filter.
                            string f = (fi == _guideRole ? "▸ " : "") + RoleFilters[fi];
                            float fw = Mathf.Max(96f, TextW("> " + f.ToUpperInvariant(), _btn) + 24f);

                            // The fx > 0 test keeps the first button on each line from wrapping,
                            // so a button wider than the page still gets placed instead of looping
                            // to empty lines.
                            if (fx > 0f && fx + fw > w)
                            {
                                fx = 0f;
                                fy += BtnH + 4f;
                            }

                            if (Btn(new Rect(fx, fy, fw, BtnH), f, true))
                            {
                                _guideRole = fi;
                                // Clearing the key forces EnsureGuideView to rebuild the class
                                // list for the new filter on its next call.
                                _gKey = "";
                            }

                            fx += fw + 6f;
                        }
                        break;

                    case GKind.ClassRow:
                        // A class card is a hover-highlighted box. Clicking it opens that class by
                        // id on the "Class" tab.
                        bool hov = Hover(r);

                        Box(r, false, hov, false);
                        Label(new Rect(r.x + 12f, r.y + 10f, r.width - 24f, r.height - 20f), it.Text, _small);

                        if (Clicked(r))
                        {
                            ClassDef cd = Plugin.Db.Get(it.Target);
                            int ti = Array.IndexOf(TabNames, "Class");

                            // If the class id is not in the database or there is no "Class" tab,
                            // the click is ignored and _viewClass is left unchanged.
                            if (cd != null && ti >= 0)
                            {
                                _viewClass = cd;

                                SwitchTabTo(ti);
                            }
                        }

                        break;

                    case GKind.Space:
                        break;
                }

                y += it.Height + GuideGap(it.Kind);
            }
        }

        // Bullets, terms and stat rows sit 4px apart so lists read as one block. Every
        // other kind gets 8px.
        private static float GuideGap(GKind kind) => kind == GKind.Bullet || kind == GKind.Term || kind == GKind.Row ? 4f : 8f;

        // Focus ring for the guide rows a pad can step through.
        private void FocusRing(Rect r)
        {
            // RegisterFocus is called first on every event, so the row stays in the pad's focus
            // order. The border is drawn only when it reports focus and only during Repaint.
            if (!RegisterFocus(r) || Event.current.type != EventType.Repaint)
            {
                return;
            }

            // The ring is drawn just outside the row: 3px wider on each side and 2px taller at top
            // and bottom.
            Border(new Rect(r.x - 3f, r.y - 2f, r.width + 6f, r.height + 4f), Accent, 2f);
        }

        // ---------- building (only when the key changes) ----------

        private void EnsureGuideView(GuideTopic t, float w)
        {
            // The stats page is rebuilt at most every 0.5s of unscaled time, even when nothing
            // else in the key changed, so its numbers stay live while the game is paused.
            bool statsLive = t.id == "mystats" && Time.unscaledTime >= _gNextStats;

            // Everything the body reads goes in the key (ResolveGuide/Cfg read the config themselves):
            // layout (text wraps), parse version, cfg version, prompt device, role filter.
            string key = t.id + "|" + Mathf.RoundToInt(w) + "|" + _layoutVersion + "|" + _cfgVersion + "|"
                         + (_promptDevice == NavDevice.Pad && Pad.Connected ? Pad.Kind : "kb")
                         + "|" + _guideRole + "|" + Plugin.Db.Classes.Count
                         + "|" + ((t.id == "difficulty" || t.id == "teamcontracts" || t.id == "contracts") ? RunInfo.LevelIndex : 0); // scale(level) in the key

            // The key joins topic id, rounded width, layout and config versions, prompt device,
            // role filter, class count, and the level index on level-scaled pages, for example
            // "contracts|640|3|7|kb|0|24|2". A rebuild happens only when one of these changes or a
            // stats refresh is due.
            if (key == _gKey && !statsLive)
            {
                return;
            }

            _gKey = key;

            if (t.id == "mystats")
            {
                // Schedules the next live refresh of the stats page.
                _gNextStats = Time.unscaledTime + 0.5f;
            }

            _gItems.Clear();

            // Dropping the config map makes CfgValue re-read the live config entries during this
            // build.
            _cfgCache = null;

            // Null blocks and unknown block types add nothing. Blocks are expanded in authored
            // order.
            foreach (GuideBlock b in t.blocks)
            {
                if (b == null)
                {
                    continue;
                }

                switch (b.type)
                {
                    case "bullets":
                        if (b.title != "")
                        {
                            // Section titles pass through ResolveGuide and are uppercased before
                            // they are measured.
                            Add(GKind.Head, ResolveGuide(b.title).ToUpperInvariant(), w);
                        }

                        foreach (string bullet in b.items)
                        {
                            // Bullets are measured 26px narrower to match the text's x offset in
                            // DrawGuideItems.
                            Add(GKind.Bullet, ResolveGuide(bullet), w - 26f);
                        }

                        // A fixed 4px spacer after each list, on top of the normal row gap.
                        Add(GKind.Space, "", w, 4f);
                        break;

                    case "text":
                        Add(GKind.Text, ResolveGuide(b.text), w);
                        break;

                    case "tip":
                        AddBox(GKind.Tip, ResolveGuide(b.text), w);
                        break;

                    case "note":
                        AddBox(GKind.Note, ResolveGuide(b.text), w);
                        break;

                    case "terms":
                        if (b.title != "")
                        {
                            Add(GKind.Head, ResolveGuide(b.title).ToUpperInvariant(), w);
                        }

                        foreach (GuideTerm tm in b.terms)
                        {
                            if (tm != null)
                            {
                                AddTerm(ResolveGuide(tm.term), ResolveGuide(tm.meaning), w, Accent);
                            }
                        }

                        Add(GKind.Space, "", w, 4f);
                        break;

                    case "goto":
                        // A goto button with no label falls back to "Go to " plus the target tab
                        // name.
                        _gItems.Add(new GItem { Kind = GKind.Goto, Text = b.label != "" ? b.label : "Go to " + b.tab, Target = b.tab, Height = BtnH + 8f });
                        break;

                    case "walkthrough":
                        _gItems.Add(new GItem { Kind = GKind.Walk, Text = b.label != "" ? b.label : "Show the walkthrough", Height = BtnH + 8f });
                        break;

                    case "dynamic":
                        AddDynamic(b.name, w);
                        break;
                }
            }

            // Total scroll height: each row plus the same gap DrawGuideItems uses, and 16px of
            // padding at the bottom.
            _gTotalH = 0f;

            foreach (GItem it in _gItems)
            {
                _gTotalH += it.Height + GuideGap(it.Kind);
            }

            _gTotalH += 16f;
        }

        // ---------- item builders, text height must match the drawn width exactly ----------

        private void Add(GKind k, string text, float w, float h = -1f)
        {
            // With no explicit height, a heading is one bold line plus 8px. A stat row is measured
            // in the small style and anything else in the body style, wrapped at w. Spacers pass
            // their height in directly.
            if (h < 0f)
            {
                h = k == GKind.Head ? LineH(_bodyB) + 8f : TextH(text, k == GKind.Row ? _small : _body, w);
            }

            _gItems.Add(new GItem { Kind = k, Text = text, Height = h });
        }

        private void AddBox(GKind k, string text, float w)
        {
            float lw = Mathf.Max(64f, TextW("NOTE", _bodyB) + 16f);

            // At least one bold line tall so the label always fits, plus 20px for the 10px padding
            // above and below the text.
            float h = Mathf.Max(LineH(_bodyB), TextH(text, _body, w - 24f - lw)) + 20f;

            _gItems.Add(new GItem { Kind = k, Text = text, Height = h });
        }

        private void AddTerm(string term, string meaning, float w, Color c)
        {
            float tw = Mathf.Min(220f, w * 0.3f);

            // The meaning wraps in the width left after the term column and a 10px gap. The row is
            // never shorter than one bold line.
            float h = Mathf.Max(LineH(_bodyB), TextH(meaning, _body, w - tw - 10f));

            // The term is uppercased here, so the draw code uses it as is.
            _gItems.Add(new GItem { Kind = GKind.Term, Text = term.ToUpperInvariant(), Meaning = meaning, Color = c, Height = h });
        }

        // Runtime color (live palette field) -> rich text hex inside a guide string.
        private static string Hex(Color c)
        {
            // ToHtmlStringRGB returns RRGGBB without alpha or a leading '#', so the '#' is added
            // for rich-text tags.
            return "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(c);
        }

        // A palette hex string ("#9d6bff" or "9d6bff") as a rich-text color.
        private static string Hex(string hex)
        {
            return hex.StartsWith("#") ? hex : "#" + hex;
        }

        // ---------- dynamic pages: the lists are authored as data and read live ----------

        private void AddDynamic(string name, float w)
        {
            switch (name)
            {
                case "classes":
                    // One filter line is BtnH + 4 tall, the same step DrawGuideItems uses when its
                    // filter buttons wrap.
                    float rowH = BtnH + 4f;

                    float fx = 0f;

                    // Repeats the draw-time wrap to count filter lines. Every filter is measured
                    // with the "▸ " prefix, so the reserved height holds whichever filter is
                    // selected.
                    int frows = 1;

                    for (int i = 0; i < RoleFilters.Length; i++)
                    {
                        float fw = Mathf.Max(96f, TextW("> ▸ " + RoleFilters[i].ToUpperInvariant(), _btn) + 24f);

                        if (fx > 0f && fx + fw > w)
                        {
                            fx = 0f;
                            frows++;
                        }

                        fx += fw + 6f;
                    }

                    // The filter row carries no text; DrawGuideItems draws it straight from
                    // RoleFilters.
                    _gItems.Add(new GItem { Kind = GKind.Filter, Height = frows * rowH });

                    // Recommended classes are suggested only under filter 0, and only when at
                    // least one class is marked recommended.
                    if (_guideRole == 0)
                    {
                        List<string> star = new List<string>();

                        foreach (ClassDef cc in Plugin.Db.Classes)
                        {
                            if (cc.recommended)
                            {
                                star.Add("<color=" + Hex(cc.color) + "><b>" + cc.name + "</b></color>");
                            }
                        }

                        if (star.Count > 0)
                        {
                            Add(GKind.Text, "<color=#ffd75a><b>NEW TO REPORPG? TRY:</b></color>  "
                                + string.Join(", ", star) + ". Complexity (Easy / Medium / Hard) says how hard a class is to play well - it's not the run's difficulty.", w);
                        }
                    }

                    // With a role filter chosen, a group is kept only when its name matches that
                    // filter's label, ignoring case.
                    foreach ((string g, List<ClassDef> set) in ClassGroups())
                    {
                        if (_guideRole > 0 && !string.Equals(g, RoleFilters[_guideRole], StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        foreach (ClassDef c in set)
                        {
                            // Synergy partners, with the synergy name in parentheses
                            List<string> partners = new List<string>();

                            // Partners come from every synergy that includes this class. A partner
                            // id missing from the database is left out.
                            foreach (SynergyDef s in Synergies.For(c.id))
                            {
                                ClassDef o = Plugin.Db.Get(s.PartnerOf(c.id));

                                if (o != null)
                                {
                                    partners.Add("<color=" + Hex(o.color) + ">" + o.name + "</color> (" + s.name + ")");
                                }
                            }

                            // Card text: coloured name, group and role, complexity, summary, then
                            // the active with its cooldown rounded to whole seconds. The tip and
                            // partner lines are added only when they have content.
                            string body = "<b><color=" + Hex(c.color) + ">" + c.name.ToUpperInvariant() + "</color></b>   <color=#ffb21e>"
                                          + c.group.ToUpperInvariant() + " · " + c.role + "</color>   <color=#c8cacd>Complexity: "
                                          + Complexity.Name(c) + "</color>\n" + ClassSummary(c)
                                          + $"\n<b>Active:</b> {c.active.name} ({c.active.cooldown:0}s cooldown)"
                                          + (c.complexityTip != "" ? "\n<b>Tip:</b> " + c.complexityTip : "")
                                          + (partners.Count > 0 ? "\n<b>Synergy partners:</b> " + string.Join(", ", partners) : "");

                            // Measured at the card's inner width (w - 24) plus 20px of padding,
                            // matching the label rect in DrawGuideItems.
                            float ch = TextH(body, _small, w - 24f) + 20f;

                            _gItems.Add(new GItem { Kind = GKind.ClassRow, Text = body, Target = c.id, Height = ch });
                        }
                    }
                    break;

                case "depth":
                    Add(GKind.Text, DepthGuideText(), w);
                    break;

                case "boons":
                    // Rarity is clamped to 0..2 before indexing. For example, a rarity of 5 shows
                    // "very rare" and -1 shows "common".
                    string[] rar = { "common", "rare", "very rare" };

                    foreach (BoonDef b in RunShape.Data.boons)
                    {
                        if (b == null)
                        {
                            continue;
                        }

                        // A boon's description stays hidden until the account has seen it or the
                        // current run holds it.
                        bool seen = Account.SawBoon(b.id) || RunShape.Has(b.id);

                        // An unparsable boon colour falls back to Accent.
                        if (!ColorUtility.TryParseHtmlString(b.color, out Color bc))
                        {
                            bc = Accent;
                        }

                        AddTerm("[" + b.code + "] " + b.name, "<color=#9a9ca0>" + rar[Mathf.Clamp(b.rarity, 0, 2)] + "</color>  "
                            + (seen ? b.desc : "<color=#9a9ca0>Win it once to see what it does.</color>"), w, bc);
                    }
                    break;

                case "synergies":
                    Add(GKind.Head, $"ALL {Synergies.All.Count} SYNERGIES", w);

                    foreach (SynergyDef s in Synergies.All)
                    {
                        ClassDef a = Plugin.Db.Get(s.a);
                        ClassDef b = Plugin.Db.Get(s.b);

                        // A synergy that names a class missing from the database is skipped, but
                        // the heading count still includes it.
                        if (a == null || b == null)
                        {
                            continue;
                        }

                        // A locked synergy names the research it needs, falling back to the raw
                        // research id when no definition is found.
                        string req = Synergies.Locked(s)
                            ? "  <color=#9a9ca0>(Requires research: " + (Research.Def(s.research)?.name ?? s.research) + ")</color>"
                            : "";

                        AddTerm(s.name, "<color=" + Hex(a.color) + ">" + a.name + "</color> + <color=" + Hex(b.color) + ">" + b.name + "</color>: " + s.Text + req, w, Accent);
                    }
                    break;

                case "unlocks":
                    Add(GKind.Head, $"ALL {Account.Unlocks.Count} UNLOCKS", w);

                    foreach (UnlockDef u in Account.Unlocks)
                    {
                        // Owned unlocks get a star and a gold term colour; the rest use the main
                        // text colour.
                        AddTerm((Account.Has(u.id) ? "★ " : "") + u.name, u.gives + "  <color=#9a9ca0>(" + u.how + ")</color>", w, Account.Has(u.id) ? new Color(1f, 0.82f, 0.35f) : TextMain);
                    }
                    break;

                case "alts":
                    Add(GKind.Head, "ALTERNATE PASSIVES", w);

                    // A few classes trade their passive for another the player earns; this is that list.
                    foreach (ClassDef altc in Plugin.Db.Classes)
                    {
                        // Only classes with an alternate-passive definition are listed.
                        AltPassiveDef altd = Account.AltDef(altc.id);

                        if (altd != null)
                        {
                            AddTerm(altc.name, "<b>" + altd.name + "</b> (replaces " + altd.replaces + "): " + altd.desc, w, ParseColor(altc.color));
                        }
                    }
                    break;

                case "sets":
                    Add(GKind.Head, $"ALL {GearSets.All.Count} SETS", w);

                    foreach (SetDef sd in GearSets.All)
                    {
                        AddTerm(sd.name, "<b>2 pieces:</b> " + sd.twoDesc + "\n<b>4 pieces:</b> " + sd.fourDesc, w, ParseColor(sd.color));
                    }
                    break;

                case "teamcontracts":
                    // The kinds, their goals, and the stakes at this moment's levels (level-scaled).
                    float tfrac = TeamContracts.Scale(Mathf.Max(0, RunInfo.LevelIndex));

                    Add(GKind.Head, "EVERY TEAM CONTRACT (STAKES FOR THIS LEVEL)", w);

                    foreach (TeamContractDef tc in TeamContracts.Data.contracts)
                    {
                        if (tc != null)
                        {
                            // Boss-only contracts get a suffix. Reward and loss texts use the
                            // level-scaled fraction.
                            AddTerm(tc.name, TeamContracts.Goal(tc, tc.target) + (tc.bossOnly ? " (boss levels)" : "")
                                + $"\n<color=#ffb21e>Reward</color> {TeamContracts.RewardText(tc, tfrac)}  ·  <color=#ff7a6b>Fail</color> {TeamContracts.LossText(tc, tfrac)}", w, Accent);
                        }
                    }
                    break;

                case "highlights":
                    // The moments TeamPlay spotlights
                    foreach ((string nm, string desc) in TeamPlay.Pool)
                    {
                        // Each spotlight pair from TeamPlay.Pool becomes one term row in pool
                        // order.
                        AddTerm(nm, desc, w, AccentSoft);
                    }
                    break;

                case "threat":
                    Add(GKind.Head, "RUN PROGRESS", w);

                    // With threat disabled, a single row is shown. The break leaves only the
                    // switch, so the closing spacer is still added.
                    if (!Plugin.Cfg.ThreatEnabled.Value)
                    {
                        AddTerm("This host", "The threat rating is off.", w, TextMain);

                        break;
                    }

                    float rate = RunThreat.Rating;

                    AddTerm("This run", RunThreat.BannerText(), w, Accent);
                    // A rating at or below 0.001 counts as no extra threat.
                    AddTerm("Next level", rate > 0.001f ? RunThreat.Describe(rate) : "No extra threat yet.", w, AccentSoft);

                    System.Text.StringBuilder curve = new System.Text.StringBuilder();

                    // Samples the rating at fixed cleared-level counts with one decimal, for
                    // example "2 cleared: 1.0  ·  4 cleared: 2.5".
                    foreach (int k in new[] { 2, 4, 6, 10, 15, 20, 30 })
                    {
                        curve.Append(curve.Length > 0 ? "  ·  " : "").Append($"{k} cleared: {RunThreat.RatingAt(k):0.0}");
                    }

                    AddTerm("The curve", curve.ToString(), w, TextMain);
                    break;

                case "rarities":
                    Add(GKind.Head, "RARITIES", w);

                    foreach (RarityDef r in Plugin.Rpg.rarities)
                    {
                        // Stat lines take a plural "s" unless there is exactly one.
                        AddTerm(r.name, $"stats x{r.mult:0.##}, {r.affixes} stat line{(r.affixes == 1 ? "" : "s")}, salvages for {r.salvageScrap} Scrap",
                                w, ParseColor(r.color));
                    }
                    break;

                // Every contract, one line each: objective at normal (hard/brutal), where it's from, the
                // carried bonus.
                case "contracts":
                    // The level index is floored at 0 before it scales the objectives.
                    int lv = Mathf.Max(0, RunInfo.LevelIndex);

                    foreach (string kind in new[] { "personal", "rival", "class" })
                    {
                        Add(GKind.Head, kind == "personal" ? "PERSONAL CONTRACTS (EASY / HARD / BRUTAL)"
                            : kind == "rival" ? "RIVAL CONTRACTS" : "CLASS CONTRACTS (EASY / HARD / BRUTAL)", w);

                        List<ContractDef> rows = new List<ContractDef>();

                        foreach (ContractDef cd in ContractBoard.All)
                        {
                            if (cd.kind == kind)
                            {
                                rows.Add(cd);
                            }
                        }

                        if (kind == "class")
                        {
                            // Class contracts are ordered by class id with ordinal comparison. The
                            // other kinds keep ContractBoard.All order.
                            rows.Sort((a, b) => string.CompareOrdinal(a.cls, b.cls));
                        }

                        foreach (ContractDef cd in rows)
                        {
                            // Rivals are built with 1 as Make's second argument and the rest with
                            // 0. When targets[0] and targets[2] differ, the Hard and Brutal
                            // targets (indices 1 and 2) are appended. For example, targets 5/8/12
                            // adds "(8 / 12 at Hard / Brutal)".
                            string obj = kind == "rival"
                                ? ContractBoard.Objective(ContractBoard.Make(cd, 1, false, lv))
                                : ContractBoard.Objective(ContractBoard.Make(cd, 0, false, lv))
                                  + (cd.targets[0] != cd.targets[2]
                                      ? $"  ({cd.targets[1]:N0} / {cd.targets[2]:N0} at Hard / Brutal)" : "");

                            // An unknown giver leaves the source name empty.
                            string fromNm = ContractBoard.Giver(cd.giver)?.name ?? "";

                            // Class contracts are prefixed with the class name, or the raw class
                            // id when the class is not in the database.
                            string whoNm = cd.cls != "" ? (Plugin.Db.Get(cd.cls)?.name ?? cd.cls) + ": " : "";

                            string extra = (cd.bonusDesc != "" ? "\n<color=#ffd75a>Bonus</color> " + cd.bonusDesc : "")
                                           + (cd.mp ? "  (needs teammates)" : "");

                            AddTerm(whoNm + cd.name, obj + "  -  " + fromNm + extra, w, ContractBoard.GiverColor(cd.giver));
                        }
                    }

                    Add(GKind.Head, "CHAINS", w);

                    foreach (ChainDef ch in ContractBoard.Data.chains)
                    {
                        List<string> steps = new List<string>();

                        for (int i = 0; i < ch.steps.Length; i++)
                        {
                            steps.Add($"{i + 1}. {ch.steps[i].desc}");
                        }

                        // Chain steps are numbered from 1, one per line, and the final reward
                        // closes the row.
                        AddTerm(ch.name, $"{ContractBoard.Giver(ch.giver)?.name} (reputation 6+)\n" +
                            string.Join("\n", steps) + $"\n<color=#ffb21e>Final reward</color> {ch.rewardDesc}", w, ContractBoard.GiverColor(ch.giver));
                    }
                    break;

                case "hostsettings":
                    // Live read (this client's settings, or the lobby's when overridden).
                    Add(GKind.Head, SettingsSync.Overridden ? "THIS LOBBY'S SETTINGS (FROM THE HOST)" :
                        Game.IsMultiplayer() ? "YOUR SETTINGS (YOU'RE THE HOST)" : "YOUR SETTINGS", w);

                    foreach (GuideSetting se in Guide.Data.hostSettings)
                    {
                        if (se == null)
                        {
                            continue;
                        }

                        // Only settings whose key exists in the live config are listed; unknown
                        // keys are dropped silently.
                        string val = CfgValue(se.key, out bool found);

                        if (found)
                        {
                            AddTerm(se.label, val, w, Accent);
                        }
                    }
                    break;

                case "controls":
                    AddControls(w);
                    break;

                case "mystats":
                    foreach (string line in StatSheetLines())
                    {
                        Add(GKind.Row, line, w);
                    }
                    break;
            }

            // A little room at the end of every guide page
            Add(GKind.Space, "", w, 4f);
        }

        // The controls on the guide page, read from the config (nothing is retyped).
        private void AddControls(float w)
        {
            // KeyCode.None reads as "unbound" instead of a key name.
            string K(KeyCode k) => k == KeyCode.None ? "unbound" : KeyLabel(k);
            ModConfig c = Plugin.Cfg;

            bool pad = _promptDevice == NavDevice.Pad && Pad.Connected;
            string kind = Pad.Kind;

            // A blank pad chord reads as "unbound". A chord containing '+' is marked as buttons
            // pressed together.
            string P(string chord) => string.IsNullOrWhiteSpace(chord) ? "unbound"
                : PadLabel(chord, kind) + (chord.Contains("+") ? " (together)" : "");

            void Row(string what, string kb, string pd)
            {
                // The binding for the current prompt device is shown first; the other device's
                // binding follows in grey.
                string btn = pad ? pd : kb;
                string other = pad ? "Keyboard: " + kb : Pad.Connected ? "Controller: " + pd : "Controller: " + pd;

                AddTerm(what, "<b><color=" + Hex(Accent) + ">[" + btn + "]</color></b>   <color=#9a9ca0>" + other + "</color>", w, TextMain);
            }

            Add(GKind.Head, "PLAYING", w);

            // The pad menu entry also shows how long the button must be held, with at most one
            // decimal.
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
            Row("Tabs", K(c.MenuTabLeftKey.Value) + " / " + K(c.MenuTabRightKey.Value) + ", 1-9",
                P(c.PadTabLeftButton.Value) + " / " + P(c.PadTabRightButton.Value));
            Row("Action", K(c.MenuSecondaryKey.Value), P(c.PadSecondaryButton.Value));
            Row("Apply", K(c.MenuAttrConfirmKey.Value), P(c.PadAttrConfirmButton.Value));
            Row("Reset", K(c.MenuAttrResetKey.Value), P(c.PadAttrResetButton.Value));
            Row("Undo", K(c.MenuUndoKey.Value), "-");
            Row("Salvage", K(c.SalvageKey.Value), P(c.PadSalvageButton.Value));
            Row("Search (Host, Guide)", "/ or CTRL+F", P(c.PadSearchButton.Value));
            Row("Scroll", "WHEEL / PAGE UP / PAGE DOWN", "R-STICK");
        }

        // The bound value of a mod setting, read through the live config entry.
        private string CfgValue(string key, out bool found)
        {
            found = false;

            // Cache the definition -> entry map ONCE per index rebuild (_cfgCache = null).
            if (_cfgCache == null)
            {
                // Entries are keyed "Section/Key", ignoring case. An exception while walking the
                // config is swallowed and leaves whatever was mapped so far. The map lives until
                // the next guide build clears it.
                _cfgCache = new Dictionary<string, ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);

                try
                {
                    foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in Plugin.Instance.Config)
                    {
                        _cfgCache[kv.Key.Section + "/" + kv.Key.Key] = kv.Value;
                    }
                }
                catch
                {
                }
            }

            // An unknown key returns "?" with found left false, so callers can skip it.
            if (!_cfgCache.TryGetValue(key, out ConfigEntryBase e))
            {
                return "?";
            }

            found = true;

            object v = e.BoxedValue;

            // Booleans read "on"/"off". Floats and doubles use at most two decimals with the
            // invariant culture, so 1.5f gives "1.5" and 2f gives "2". Null gives "" and anything
            // else uses ToString.
            return v is bool b ? (b ? "on" : "off") : v is float f ? f.ToString("0.##", CultureInfo.InvariantCulture)
                    : v is double d ? d.ToString("0.##", CultureInfo.InvariantCulture) : v == null ? "" : v.ToString();
        }

        private bool CfgBool(string key)
        {
            // Reads only the existing map and never builds it. It returns false before CfgValue
            // has filled the map, for an unknown key, or for a non-boolean entry.
            return _cfgCache != null
                   && _cfgCache.TryGetValue(key, out ConfigEntryBase e)
                   && e.BoxedValue is bool b && b;
        }
    }
}
