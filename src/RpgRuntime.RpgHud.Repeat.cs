/*
 * Draws the class-tree pieces and the in-run HUD with Unity's immediate-mode GUI: branch headers,
 * compact node cards with rank pips, hover tooltips, complexity pips, the top-right info block and
 * the bottom-right contracts block. Text too long for its space is cut by FitLines or FitWidth,
 * which binary-search the longest prefix that fits with an ellipsis and cache the result in
 * _fitText. Tooltips are recorded by SetTip in screen coordinates while cards are laid out, then
 * drawn later by DrawClassTip, which maps them back. _sigSb is one StringBuilder shared by
 * UpdateContractLines, BlockStyle and ContractsDiag, so each clears it before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    /// <summary>
    /// Header row for one branch: an optional prestige prefix, the upper-cased name, then a smaller
    /// tail with points spent and capstone state. Ranks come from shownProg, but the level check
    /// uses vp.level, so the two progress objects may differ.
    /// </summary>
    private void DrawTreeHeader(Rect r, ClassDef vc, BranchDef b, ClassProgress vp, ClassProgress shownProg, bool prestige)
    {
        int pts = 0;
        // Points shown are the sum of shownProg's rank in every node of the branch.
        foreach (NodeDef n in b.nodes) pts += shownProg.RankOf(n.id);
        (int have, int need) = CapstoneNeed(b, shownProg);
        // A have of 0 reads as taken; otherwise the level part is added only while vp.level is
        // below need, e.g. have 3, need 10, level 7 gives "  ★ IN 3, LV 10".
        string cap = have == 0 ? "  ★ TAKEN" : $"  ★ IN {have}{(vp.level < need ? $", LV {need}" : "")}";
        string title = (prestige ? "PRESTIGE: " : "") + b.name.ToUpperInvariant()
                       + $"  <size={Mathf.RoundToInt(MinTextPx * _fontMul)}>{pts} PTS{cap}</size>";
        var row = new Rect(r.x, r.y, r.width, LineH(_bodyB) + 2f);
        // The cache key holds the title and the rounded width, because FitWidth does not add the
        // width itself; when the row is too wide, FitWidth drops the smaller size-tagged tail
        // first.
        ShadowLabel(row, FitWidth("hd|" + title + "|" + r.width.ToString("0"), title, _bodyB, r.width), _bodyB, Accent, 2f);
        // A 2px half-alpha accent rule sits one pixel below the title line.
        Fill(new Rect(r.x, r.y + LineH(_bodyB) + 1f, r.width, 2f), new Color(Accent.r, Accent.g, Accent.b, 0.5f));
        // The tooltip is set only on Repaint, outside pad mode, with the mouse anywhere in r, and
        // only for a branch with a description.
        if (b.desc != "" && !_padMode && r.Contains(Event.current.mousePosition) && Event.current.type == EventType.Repaint)
            SetTip(r, b.name.ToUpperInvariant(), b.desc, "");
    }

    /// <summary>
    /// Cuts text so its measured height at width w fits in the given number of lines. Width, line
    /// count and font multiplier go into the key, so a change to any of them measures again.
    /// </summary>
    private string FitLines(string key, string text, GUIStyle st, float w, int lines)
    {
        key = key + "|" + w.ToString("0") + "|" + lines + "|" + _fontMul.ToString("0.00");
        if (_fitText.TryGetValue(key, out string fit)) return fit;
        // The height limit is that of a LinesProbe string with the same line count, plus 1px of
        // tolerance.
        float max = TextH(LinesProbe(lines), st, w) + 1f;
        if (TextH(text, st, w) <= max) fit = text;
        else
        {
            // Binary search over prefix length; left always holds a length known to fit (or 0).
            int left = 0, right = text.Length;
            while (left < right)
            {
                // Rounding mid up keeps left = mid making progress; e.g. left 4, right 5 gives mid
                // 5, and either branch ends the loop.
                int mid = (left + right + 1) / 2;
                if (TextH(text.Substring(0, mid).TrimEnd() + "…", st, w) <= max) left = mid; else right = mid - 1;
            }
            // If no prefix fits, left stays 0 and the result is the ellipsis alone.
            fit = text.Substring(0, left).TrimEnd() + "…";
        }
        // The cache is shared with FitWidth and cleared whole once it passes 6000 entries, rather
        // than evicting single entries.
        if (_fitText.Count > 6000) _fitText.Clear();
        _fitText[key] = fit;
        return fit;
    }

    // Single-line version: clip a piece of text to a pixel width.
    private string FitWidth(string key, string text, GUIStyle st, float w)
    {
        // The "w|" prefix keeps single-line entries apart from FitLines entries in the shared
        // cache.
        key = "w|" + key + "|" + _fontMul.ToString("0.00");
        if (_fitText.TryGetValue(key, out string fit)) return fit;
        if (TextW(text, st) <= w) fit = text;
        else
        {
            // Drops any trailing rich-text span first.
            int lt = text.IndexOf('<');
            // Only a '<' after the first character cuts; text that starts with '<' goes to the
            // search whole.
            string baseText = lt > 0 ? text.Substring(0, lt).TrimEnd() : text;
            if (TextW(baseText, st) <= w) fit = baseText;
            else
            {
                // Same upper-biased binary search as FitLines, measured by width instead of
                // height.
                int left = 0, right = baseText.Length;
                while (left < right)
                {
                    int mid = (left + right + 1) / 2;
                    if (TextW(baseText.Substring(0, mid).TrimEnd() + "…", st) <= w) left = mid; else right = mid - 1;
                }
                fit = baseText.Substring(0, left).TrimEnd() + "…";
            }
        }
        if (_fitText.Count > 6000) _fitText.Clear();
        _fitText[key] = fit;
        return fit;
    }

    /// <summary>
    /// Rank pips sit right-aligned on the name row, the name fills the rest, then optional effect
    /// lines and a status line or coloured strip at the bottom. rank is the committed rank and now
    /// includes pending points: pips below rank are solid, those below now are half-alpha with a
    /// border, the rest faint.
    /// </summary>
    private void DrawCompactNode(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now, ClassDatabase.RankBlock block)
    {
        float pad = _treeLayout.Pad, inner = r.width - 2f * pad;
        // Pip size is 9px times the font multiplier capped at 1.5, rounded; each slot adds 4px of
        // spacing. At _fontMul 2 that gives 14px pips in 18px slots.
        float px = Mathf.Round(9f * Mathf.Min(_fontMul, 1.5f)), slot = px + 4f;
        float nameH = LineH(_bodyB);
        for (int i = 0; i < n.maxRank; i++)
        {
            // Pips count back from the right edge by (maxRank - i) slots, with the +4 putting each
            // slot's spacing on its left; they are centred on the name line.
            var cell = new Rect(r.xMax - pad - (n.maxRank - i) * slot + 4f, r.y + pad + (nameH - px) / 2f, px, px);
            if (i < rank) Fill(cell, Accent);
            else if (i < now) { Fill(cell, new Color(Accent.r, Accent.g, Accent.b, 0.35f)); Border(cell, Accent, 1.5f); }
            else Fill(cell, new Color(1f, 1f, 1f, 0.18f));
        }
        // The name gets the inner width left after every pip slot and a further 4px gap.
        float nw = inner - n.maxRank * slot - 4f;
        string nt = (n.capstone ? "★ " : "") + n.name.ToUpperInvariant();
        ShadowLabel(new Rect(r.x + pad, r.y + pad, nw, nameH + 2f), FitWidth("n|" + n.id + "|" + nw.ToString("0"), nt, _bodyB, nw), _bodyB,
            n.capstone ? new Color(1f, 0.75f, 0.2f) : TextMain, 1f);
        float y = r.y + pad + nameH;
        if (_treeLayout.EffectLines > 0)
        {
            y += 4f;
            // The effect area's height is measured from one to three lines of "Ag"; any
            // EffectLines value other than 2 or 3 reserves one line.
            float eh = _treeLayout.EffectLines == 3 ? TextH("Ag\nAg\nAg", _small, inner) : _treeLayout.EffectLines == 2 ? TextH("Ag\nAg", _small, inner) : TextH("Ag", _small, inner);
            Label(new Rect(r.x + pad, y, inner, eh + 2f), FitLines("e|" + n.id, NodeText(n), _small, inner, _treeLayout.EffectLines), _small);
            y += eh;
        }
        // Status is computed even when the status line is hidden, because its colour drives the
        // strip fallback below.
        string status = NodeStatus(c, b, n, interactive, rank, now, block, out Color sc);
        if (_treeLayout.Status)
            Label(new Rect(r.x + pad, r.yMax - pad - LineH(_smallLine), inner, LineH(_smallLine) + 2f),
                (n.capstone ? "CAPSTONE  " : $"T{n.tier}  ") + status, _smallLine);
        else if (sc.a > 0f)
            Fill(new Rect(r.x + 1f, r.yMax - 4f, r.width - 2f, 3f), sc);
    }

    /// <summary>
    /// Returns rich-text status and a colour, Color.clear where nothing is signalled. A pending
    /// point on an interactive node wins over any block; NoPoints shows "Rank now/max" only when
    /// now is above 0 and keeps the clear colour.
    /// </summary>
    private string NodeStatus(ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now, ClassDatabase.RankBlock block, out Color col)
    {
        col = Color.clear;
        if (now > rank && interactive)
        {
            col = Accent;
            return $"<color=#ffb21e>RANK {rank} → {now}</color>  <color=#9a9ca0>(pending)</color>";
        }
        switch (block)
        {
            case ClassDatabase.RankBlock.Maxed: col = new Color(0.6f, 1f, 0.6f); return "<color=#99ff99>MAXED</color>";
            case ClassDatabase.RankBlock.LevelTooLow: col = new Color(1f, 0.6f, 0.6f, 0.7f); return $"<color=#ff9999>Unlocks at level {ClassDatabase.UnlockLevel(n)}</color>";
            case ClassDatabase.RankBlock.NeedsPrevious:
            {
                col = new Color(1f, 0.6f, 0.6f, 0.7f);
                NodeDef req = ClassDatabase.RequiredNode(c, b, n);
                return "<color=#ff9999>Requires " + req?.name + "</color>";
            }
            case ClassDatabase.RankBlock.NoPoints:
                return now > 0 ? $"<color=#d9d9d9>Rank {now}/{n.maxRank}</color>" : "";
        }
        // Reached with no block or any block value the switch does not handle; only interactive
        // nodes say they can take a point.
        if (interactive) { col = new Color(Accent.r, Accent.g, Accent.b, 0.6f); return "<color=#ffb21e>▲ CAN ADD</color>"; }
        return "";
    }

    /// <summary>
    /// The rect is kept in screen coordinates so DrawClassTip can map it back into its own GUI
    /// space; the latest call overwrites the tooltip, and none is set while _probeOn.
    /// </summary>
    private void SetTip(Rect r, string title, string body, string foot)
    {
        if (_probeOn) return;
        _tip = new ClassTip
        {
            On = true,
            Min = GUIUtility.GUIToScreenPoint(new Vector2(r.x, r.y)),
            Max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax)),
            Title = title, Body = body, Foot = foot
        };
    }

    private void TipForNode(Rect r, ClassDef c, BranchDef b, NodeDef n, bool interactive, int rank, int now, ClassDatabase.RankBlock block)
    {
        string title = (n.capstone ? "★ " : "") + n.name.ToUpperInvariant()
                       + $"   <size={Mathf.RoundToInt(MinTextPx * _fontMul)}>{(n.capstone ? "CAPSTONE" : "T" + n.tier)} · RANK {now}/{n.maxRank}</size>";
        // The values line is added only when NodeValues at the current rank is non-empty.
        string body = NodeText(n) + (NodeValues(n, now) is var nv && nv != "" ? "\n<color=#d9d9d9>" + nv + "</color>" : "");
        string status = NodeStatus(c, b, n, interactive, rank, now, block, out _);
        int lvl = ClassDatabase.UnlockLevel(n);
        NodeDef req = ClassDatabase.RequiredNode(c, b, n);
        // E.g. a required node "Guard" and level 5 give "Needs a point in Guard · class level 5";
        // a level of 1 or below is left out.
        string need = (req != null ? "Needs a point in " + req.name : "") + (lvl > 1 ? (req != null ? " · " : "") + $"class level {lvl}" : "");
        string hint = interactive ? (_padMode ? "" : "Click: add a point · right-click: take a pending one back") : "";
        // Joining the three parts and then trimming and collapsing newlines drops the empty ones,
        // e.g. status "", need "x", hint "" becomes just "x".
        string foot = string.Join("\n", new[] { status, need != "" ? "<color=#9a9ca0>" + need + "</color>" : "", hint != "" ? "<color=#9a9ca0>" + hint + "</color>" : "" }).Trim('\n').Replace("\n\n", "\n");
        SetTip(r, title, body, foot);
    }

    /// <summary>
    /// Draws the recorded tooltip only on Repaint and not while probing or a dialog is open.
    /// </summary>
    private void DrawClassTip(Rect win)
    {
        if (_probeOn || !_tip.On || _dialogOpen || Event.current.type != EventType.Repaint) return;
        Vector2 a = GUIUtility.ScreenToGUIPoint(_tip.Min);
        Vector2 b = GUIUtility.ScreenToGUIPoint(_tip.Max);
        var card = new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        // Width is 420px scaled by the font multiplier capped at 1.6, but at most 45% of the
        // window.
        float maxW = Mathf.Min(420f * Mathf.Min(_fontMul, 1.6f), win.width * 0.45f);
        float pad = 12f, inner = maxW - 2 * pad;
        float h1 = TextH(_tip.Title, _bodyB, inner), h2 = _tip.Body != "" ? TextH(_tip.Body, _small, inner) : 0f,
              h3 = _tip.Foot != "" ? TextH(_tip.Foot, _small, inner) : 0f;
        // Height is padding plus the title, plus each non-empty body and foot with a 4px gap
        // before it.
        float total = 2 * pad + h1 + (h2 > 0 ? 4 + h2 : 0) + (h3 > 0 ? 4 + h3 : 0);
        // Placed 8px right of the card; if that overflows it flips to the left, and if that passes
        // the left edge it is clamped at the card's x. E.g. window 0–1000, card 700–900, width
        // 420: 908 overflows, so x becomes 272.
        float x = card.xMax + 8f;
        if (x + maxW > win.xMax - 8f) x = card.x - 8f - maxW;
        if (x < win.x + 8f) x = Mathf.Clamp(card.x, win.x + 8f, win.xMax - 8f - maxW);
        // Top aligns with the card, clamped between _rMain.y and the lower limit minus the tip's
        // height; the Max keeps the range valid when the tip is taller than the space.
        float y = Mathf.Clamp(card.y, _rMain.y, Mathf.Max(_rMain.y, (_tplOn ? _rActions.y : _contentBottom) - total - 4f));
        var rect = new Rect(x, y, maxW, total);

        ClassTheme.Palette pp = ClassTheme.Cur;
        // A dark copy offset by 3px acts as a drop shadow.
        Fill(new Rect(rect.x + 3, rect.y + 3, rect.width, rect.height), new Color(0f, 0f, 0f, 0.45f));
        Fill(rect, Color.Lerp(pp.Bg, pp.Panel, 0.7f));
        Border(rect, Accent, 2f);
        float yy = rect.y + pad;
        Label(new Rect(rect.x + pad, yy, inner, h1 + 2), _tip.Title, _bodyB); yy += h1;
        if (h2 > 0) { yy += 4; Label(new Rect(rect.x + pad, yy, inner, h2 + 2), _tip.Body, _small); yy += h2; }
        if (h3 > 0) { yy += 4; Label(new Rect(rect.x + pad, yy, inner, h3 + 2), _tip.Foot, _small); }
    }

    /// <summary>
    /// Width of the three pips alone, using the same formula as DrawComplexityBadge, so space can
    /// be reserved without drawing; the two must stay in step. A 24px line gives 10px pips, 4px
    /// gaps and 38px.
    /// </summary>
    private float ComplexityPipsW(GUIStyle st)
    {
        float lh = LineH(st);
        float d = Mathf.Max(6f, Mathf.Round(lh * 0.42f)), gap = Mathf.Max(2f, d * 0.4f);
        return 3f * d + 2f * gap;
    }

    /// <summary>
    /// Draws three pips with the first Complexity.Of(c) filled and returns the width used. cx is
    /// also an index into Complexity.Names, so it must be in range.
    /// </summary>
    private float DrawComplexityBadge(Rect r, ClassDef c, GUIStyle st, bool label = true)
    {
        int cx = Complexity.Of(c);
        float lh = LineH(st);
        float d = Mathf.Max(6f, Mathf.Round(lh * 0.42f)), gap = Mathf.Max(2f, d * 0.4f);
        // Pips are centred vertically on the first line of r.
        float pipsTop = r.y + (Mathf.Min(r.height, lh) - d) / 2f;
        Color full = TextMain, empty = new Color(TextMain.r, TextMain.g, TextMain.b, 0.35f);
        for (int i = 0; i < 3; i++)
        {
            var pip = new Rect(r.x + i * (d + gap), pipsTop, d, d);
            if (i < cx) Fill(pip, full);
            // Filled pips get a dark outline, empty ones a faint outline in the text colour.
            Border(pip, i < cx ? new Color(0, 0, 0, 0.6f) : empty, 1f);
        }
        float pipsW = 3f * d + 2f * gap;
        if (!label) return pipsW;
        string txt = Complexity.Names[cx].ToUpperInvariant();
        float tw = TextW(txt, st) + 4;
        ShadowLabel(new Rect(r.x + pipsW + gap * 2f, r.y, tw, Mathf.Min(r.height, lh + 2f)), txt, st, TextMain, 1f);
        // The label starts two gaps past the pips; the returned width includes it.
        return pipsW + gap * 2f + tw;
    }

    /// <summary>
    /// Returns whether the contracts block should show, including a short hold. Team lines refresh
    /// at most every 0.25s in a level; outside one the condition forces a refresh that leaves them
    /// empty.
    /// </summary>
    private bool UpdateContractLines(float now)
    {
        RunSave run = _store.Data;
        bool inLevel = Game.InLevel();
        if (now >= _teamLinesNext || !inLevel)
        {
            _teamLinesNext = now + 0.25f;
            _teamLines.Clear();
            if (inLevel) TeamContractHudLines(_teamLines);
        }
        // Own contracts count only when they belong to the current level index and exist.
        bool own = inLevel && run.contractLevel == RunInfo.LevelIndex && run.contracts.Count > 0;
        bool show = own || _teamLines.Count > 0;
        string levelKey = RunInfo.Key + "#" + RunInfo.LevelIndex;
        if (show)
        {
            _contractLastHave = now;
            // The signature is rebuilt every 0.25s, or at once when the level key changes.
            if (now >= _contractNextCheck || levelKey != _contractLevelKey)
            {
                _contractNextCheck = now + 0.25f;
                // The theme version is in the signature, so a theme change also rebuilds the
                // lines.
                _sigSb.Clear().Append(levelKey).Append('@').Append(ClassTheme.Version);
                foreach (ContractState c in run.contracts)
                    _sigSb.Append('|').Append(c.type).Append(c.id).Append(':').Append(c.status).Append(':').Append(c.progress).Append('/').Append(c.target)
                        .Append(':').Append(c.bonusState);
                // The team lines are in the signature: they can change text the rest of the signature cannot see.
                foreach ((string line, _) in _teamLines) _sigSb.Append('#').Append(line);
                string sig = _sigSb.ToString();
                if (sig != _contractSig)
                {
                    if (HudDiag) Plugin.Log.LogInfo($"[hud contracts] frame {Time.frameCount}: lines rebuilt ({(_contractSig == "" ? "first build" : levelKey != _contractLevelKey ? "new level" : "a contract changed")}): {sig}");
                    _contractSig = sig;
                    _contractLevelKey = levelKey;
                    // BuildContractLines clears the list itself before team lines are put in
                    // front.
                    BuildContractLines(_contractsBlock.Lines, run);
                    // Team lines go above the own contract lines.
                    _contractsBlock.Lines.InsertRange(0, _teamLines);
                }
            }
        }
        // Held briefly past a frame without lines, but cleared at once on leaving the level or changing level.
        bool showNext = show || (_contractsBlock.Lines.Count > 0 && levelKey == _contractLevelKey && inLevel && now - _contractLastHave < 1.5f);
        // Clearing _contractSig makes the next show count as a first build.
        if (!showNext && _contractsBlock.Lines.Count > 0 && (!inLevel || levelKey != _contractLevelKey))
        {
            if (HudDiag) Plugin.Log.LogInfo($"[hud contracts] frame {Time.frameCount}: cleared ({(!inLevel ? "left the level" : "new level")})");
            _contractsBlock.Lines.Clear();
            _contractSig = "";
        }
        return showNext;
    }

    /// <summary>
    /// A header plus one upper-cased line per contract, coloured green when done, grey when failed,
    /// pale gold otherwise. Nothing is added if the contracts are for another level.
    /// </summary>
    private void BuildContractLines(List<(string, Color)> lines, RunSave run)
    {
        lines.Clear();
        if (run.contractLevel != RunInfo.LevelIndex || run.contracts.Count == 0) return;
        lines.Add(("CONTRACTS", Accent));
        // With more than four contracts, board lines drop their objective text to stay short.
        bool dense = run.contracts.Count > 4;
        foreach (ContractState x in run.contracts)
        {
            string mark = x.status == Contracts.Done ? "[done] " : x.status == Contracts.Failed ? "[failed] " : "";
            string text;
            if (x.type == "Board")
            {
                // The running count is appended to the name, only while the contract is active.
                string n = x.status == Contracts.Active ? HudCount(x) : "";
                // No bonus gives no suffix; bonusState 1 gives "+BONUS", 2 gives nothing, any
                // other value " (+bonus)".
                string b = x.bonus == "" ? "" : x.bonusState == 1 ? " +BONUS" : x.bonusState == 2 ? "" : " (+bonus)";
                text = dense || x.status != Contracts.Active
                    ? mark + ContractBoard.Name(x) + n + b
                    : mark + ContractBoard.Name(x) + ": " + ContractBoard.Objective(x) + n + b;
            }
            else
            {
                // A tally shows only on active contracts with a target above 1 that are not
                // Speedrun, e.g. " (2/5)".
                string tally = x.status == Contracts.Active && x.target > 1 && x.type != "Speedrun" ? $" ({x.progress}/{x.target})" : "";
                text = mark + Contracts.Title(x) + tally;
            }
            lines.Add((text.ToUpperInvariant(),
                x.status == Contracts.Done ? new Color(0.6f, 1f, 0.6f) : x.status == Contracts.Failed ? new Color(0.6f, 0.6f, 0.6f) : new Color(0.95f, 0.85f, 0.6f)));
        }
    }

    // Running count for a board contract's HUD line, empty where a count means nothing.
    private static string HudCount(ContractState x)
    {
        // Timing and no-death objectives get no count; unscathed shows damage; value-type ones
        // show money with group separators, e.g. " ($12,500/$40,000)" in a culture that uses
        // commas.
        switch (x.obj)
        {
            case "speed":
            case "speedall":
            case "nodeath":
                return "";
            case "unscathed":
                return $" ({x.progress}/{x.target} DMG)";
            case "value":
            case "strictvalue":
            case "cls.appraiser":
            case "cls.restorer":
                return $" (${x.progress:N0}/${x.target:N0})";
        }
        // Otherwise rivals get no count, nor do targets of 1 or less unless the bonus is "double".
        return x.kind == ContractKind.Rival || (x.target <= 1 && x.bonus != "double") ? "" : $" ({x.progress}/{x.target})";
    }

    /// <summary>
    /// Picks one style for the whole block: the smallest size any line needs to fit, so all lines
    /// share it. The cached style is reused while each line's DigitShape form, the width (within
    /// 0.5) and the base style are unchanged.
    /// </summary>
    private GUIStyle BlockStyle(HudBlock b, GUIStyle baseStyle, float width, float lineH)
    {
        _sigSb.Clear();
        foreach ((string text, _) in b.Lines) _sigSb.Append(DigitShape(text)).Append('\n');
        string shape = _sigSb.ToString();
        if (b.Style != null && shape == b.Shape && Mathf.Abs(b.StyleFor - width) < 0.5f && b.Base == baseStyle) return b.Style;
        b.Shape = shape; b.Base = baseStyle; b.StyleFor = width;
        var uniform = baseStyle;
        foreach ((string text, _) in b.Lines)
        {
            GUIStyle s = FitStyle(baseStyle, text, new Rect(0, 0, width, lineH));
            // Keeps the smallest fitted size seen so far.
            if (s.fontSize < uniform.fontSize) uniform = s;
        }
        b.Style = uniform;
        // Both calls run only when the style is rebuilt, not every frame.
        NoteHudSize(uniform);
        PrewarmHudFont();
        return uniform;
    }

    private void DrawRpgHud(float vw, float vh)
    {
        if (_hudRebuild)
        {
            // Lines are copied in only when text or colour changed, so an unchanged block keeps
            // its cached style.
            BuildRpgHudLines(_hudRight);
            // Only swap in fresh lines when the text actually changed.
            if (!SameLines(_rightBlock.Lines, _hudRight))
            {
                _rightBlock.Lines.Clear();
                _rightBlock.Lines.AddRange(_hudRight);
            }
        }
        float now = Time.unscaledTime;
        // Block width and line height are 520 and 24 scaled by the font multiplier, with a 24px
        // right margin.
        float w = 520f * _fontMul, line = 24f * _fontMul;
        float xr = vw - w - 24f;
        // With no lines, RightBlockTop is not called and _rightRect is zero.
        float rTop = _rightBlock.Lines.Count > 0 ? RightBlockTop(now, vw, w) : RightTopMin;
        _rightRect = _rightBlock.Lines.Count > 0 ? new Rect(xr, rTop, w, _rightBlock.Lines.Count * line) : Rect.zero;
        if (_rightBlock.Lines.Count > 0)
        {
            GUIStyle rs = BlockStyle(_rightBlock, _smallRight, w, line);
            float ry = rTop;
            foreach ((string text, Color col) in _rightBlock.Lines)
            {
                ShadowLabel(new Rect(vw - w - 24f, ry, w, line), text, rs, col, 2f);
                ry += line;
            }
        }
        // The contracts block sits at the bottom right, lifted by the configured offset, and fades in and out.
        float want = UpdateContractLines(now) ? 1f : 0f;
        float was = _contractsAlpha;
        // With reduced effects the alpha jumps; otherwise it moves 1/0.2 per second, a full fade
        // in 0.2s.
        _contractsAlpha = Plugin.Cfg.ReducedEffects.Value ? want
            : Mathf.MoveTowards(_contractsAlpha, want, Time.unscaledDeltaTime / 0.2f);
        if (HudDiag && (was > 0f) != (_contractsAlpha > 0f)) Plugin.Log.LogInfo(
            $"[hud contracts] frame {Time.frameCount}: {(_contractsAlpha > 0f ? "shown" : "hidden")} (in level {Game.InLevel()}, contracts for level {_store.Data.contractLevel} vs level {RunInfo.LevelIndex}, {_store.Data.contracts.Count} contracts)\n{new StackTrace(1, false)}");
        // Nothing is drawn at zero alpha or with no lines, and _contractsRect is reset to zero.
        if (_contractsAlpha <= 0f || _contractsBlock.Lines.Count == 0) { _contractsRect = Rect.zero; ContractsDiag(false, "not shown", Rect.zero, null); return; }
        GUIStyle cSt = BlockStyle(_contractsBlock, _smallRight, w, line);
        float off = Mathf.Clamp(Plugin.Cfg.ContractsHudOffset.Value, 0f, 600f);
        // The block's top is the bottom margin, offset and height above the view bottom, e.g. 1080
        // − 24 − 0 − 3×24 = 984.
        float cy = vh - 24f - off - _contractsBlock.Lines.Count * line;
        var panel = new Rect(vw - w - 24f, cy, w, _contractsBlock.Lines.Count * line);
        _contractsRect = panel;
        // Alpha is applied by scaling GUI.color, which is restored after the lines.
        Color gc = GUI.color; GUI.color = new Color(gc.r, gc.g, gc.b, gc.a * _contractsAlpha);
        foreach ((string text, Color col) in _contractsBlock.Lines)
        {
            ShadowLabel(new Rect(panel.x, cy, w, line), text, cSt, col, 2f);
            cy += line;
        }
        GUI.color = gc;
        ContractsDiag(true, "", panel, cSt);
    }

    // The right block moves down so it never sits on other UI text already in the top right corner.
    private float RightBlockTop(float now, float vw, float w)
    {
        // Recomputed at most every 0.5s; in between the last value is returned.
        if (now < _rightTopNext) return _rightTop;
        _rightTopNext = now + 0.5f;
        // uiScale turns GUI units into screen pixels; the 0.01 floor avoids dividing by zero.
        float uiScale = Mathf.Max(0.01f, _lastUiScale);
        float rightmost = (vw - w - 24f) * uiScale;
        // Only text in the top 45% of the screen can push the block down.
        float deckBand = Screen.height * 0.45f;
        float blockScreenY = 0f;
        try
        {
            // Every active root canvas that is not world-space is scanned, which is why the check
            // is throttled.
            Canvas[] canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i] == null || !canvases[i].isActiveAndEnabled || !canvases[i].isRootCanvas) continue;
                if (canvases[i].renderMode == RenderMode.WorldSpace) continue;
                Camera cam = canvases[i].renderMode == RenderMode.ScreenSpaceCamera
                    ? canvases[i].worldCamera : (Camera)null;
                float px = 1f, py = 1f;
                // A camera rendering to a texture has its points scaled from texture pixels to
                // screen pixels.
                if (cam != null && cam.targetTexture != null && cam.pixelWidth > 0 && cam.pixelHeight > 0)
                {
                    px = (float)Screen.width / cam.pixelWidth;
                    py = (float)Screen.height / cam.pixelHeight;
                }
                RectTransform[] rects = canvases[i].GetComponentsInChildren<RectTransform>(false);
                for (int j = 0; j < rects.Length; j++)
                {
                    RectTransform r = rects[j];
                    if (r == null || r == canvases[i].transform || TextOf(r) == "") continue;
                    r.GetWorldCorners(_rtCorners);
                    // Corners 0 and 2 are the bottom-left and top-right; screen y grows upward
                    // here.
                    Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, _rtCorners[0]);
                    Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, _rtCorners[2]);
                    lo.x *= px; lo.y *= py; hi.x *= px; hi.y *= py;
                    float rt = Mathf.Max(lo.x, hi.x), top = Mathf.Min(lo.y, hi.y), bot = Mathf.Max(lo.y, hi.y);
                    if (rt <= rightmost) continue;                // left of the right block: not standing in it
                    if (rt - Mathf.Min(lo.x, hi.x) < 1f) continue; // sub-pixel strip
                    // Screen.height minus y flips to top-down: gy is the element's top and g2y its
                    // bottom.
                    float gy = Screen.height - bot, g2y = Screen.height - top;
                    if (gy > deckBand || g2y > deckBand + 120f) continue; // bottom of the screen: nothing to move to
                    if (g2y > blockScreenY) blockScreenY = g2y;          // the lowest marked bottom edge
                }
            }
        }
        catch
        {
            return _rightTop;
        }
        // The new top sits 8px below the lowest such bottom edge, in GUI units, at least
        // RightTopMin; e.g. 300px at scale 1.5 gives 208.
        float want = Mathf.Max(RightTopMin, blockScreenY / uiScale + 8f);
        // Hold the lower position for a few seconds before going back up.
        if (want >= _rightTop) _rightHighAt = now;
        else if (now - _rightHighAt < 3f) want = _rightTop;
        if (Mathf.Abs(want - _rightTop) > 0.5f && HudDiag)
            Plugin.Log.LogInfo($"[hud right] block moved to y {want:0} (other text in the corner down to {blockScreenY:0}px)");
        _rightTop = want;
        return _rightTop;
    }

    /// <summary>
    /// Ordered comparison of text and colour; the same lines in another order count as different.
    /// </summary>
    private static bool SameLines(List<(string, Color)> a, List<(string, Color)> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (a[i].Item1 != b[i].Item1 || a[i].Item2 != b[i].Item2) return false;
        return true;
    }

    // Diagnostic for the contracts block: logs its draw state only when it changes, along with font texture
    // rebuilds, periodic overlap scans and a check that exactly one HUD instance exists.
    private void ContractsDiag(bool drawn, string why, Rect panel, GUIStyle st)
    {
        // All work here runs only with HudDiag on.
        if (!HudDiag) return;
        int frame = Time.frameCount;
        if (drawn)
        {
            // A second draw in the same frame is counted and warned about.
            if (frame == _cDiagFrame) Plugin.Log.LogWarning($"[hud contracts] frame {frame}: drawn {++_cDiagDraws} times in one frame");
            else { _cDiagFrame = frame; _cDiagDraws = 1; }
        }
        _sigSb.Clear();
        _sigSb.Append(drawn ? "drawn" : "not drawn (" + why + ")");
        if (drawn && st != null)
        {
            _sigSb.Append($" | alpha {(_contractsAlpha < 1f ? "fading" : "1")} | font {(st.font != null ? st.font.name : "default")} {st.fontSize}px {st.fontStyle}")
                .Append($" | rect {panel.x:0},{panel.y:0} {panel.width:0}x{panel.height:0} | GUI depth {GUI.depth} | ui scale {_lastUiScale:0.###} x{_fontMul:0.##}");
            foreach ((string text, Color col) in _contractsBlock.Lines)
                _sigSb.Append("\n    ").Append(text).Append("  #").Append(ColorUtility.ToHtmlStringRGBA(col));
        }
        string sig = _sigSb.ToString();
        // Each font rebuild counted elsewhere is logged once by comparing with the last count
        // seen.
        if (_diagFontRebuilds != _cDiagFontAt)
        {
            _cDiagFontAt = _diagFontRebuilds;
            Plugin.Log.LogInfo($"[hud contracts] frame {frame}: the font texture was rebuilt (glyphs drawn earlier this frame can blank)");
        }
        // The state line and a stack trace are logged only when the state text changes.
        if (sig != _cDiagLast)
        {
            Plugin.Log.LogInfo($"[hud contracts] frame {frame}: {sig}\n{new StackTrace(1, false)}");
            _cDiagLast = sig;
        }
        // The panel's rect in screen pixels, for the overlap scan.
        float now = Time.unscaledTime;
        if (drawn)
        {
            float us = Mathf.Max(0.01f, _lastUiScale);
            // The panel is stored in screen pixels with y flipped to bottom-up; it is kept after
            // the block hides, so scans go on using the last drawn rect.
            _cDiagPanelScreen = new Rect(panel.x * us, Screen.height - panel.yMax * us, panel.width * us, panel.height * us);
        }
        if (now >= _cDiagNextScan && _cDiagPanelScreen.width > 0f)
        {
            _cDiagNextScan = now + 0.25f;
            // The overlap scan runs at most every 0.25s.
            ScanOverlaps(frame);
        }
        if (now >= _cDiagNextInstances)
        {
            _cDiagNextInstances = now + 2f;
            // The instance count is checked every 2s and warned about when it is not 1.
            if (_instances != 1) Plugin.Log.LogWarning($"[hud contracts] {_instances} RepoRPG HUD instances exist (should be 1)");
        }
    }
}
