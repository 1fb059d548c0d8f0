/*
 * Lays out and draws the talent-tree columns. DrawTalentTrees chooses the branches to show: the
 * three main branches, a fourth prestige column when it is usable, or the prestige branch alone on
 * its tab when PrestigeTight reports too little width. LayoutTrees fits the rows to the card
 * height by trying denser tiers and falls back to scrolling. The fitted layout is kept in _treeLayout and
 * rebuilt only when its key changes. _treeLayoutActive is true only while nodes are drawn, and NodeRect
 * reads _treeLayout's node height and gap.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RepoRPG
{
    // ---------------------------------------------------------------------
    //  The talent trees: column choice and width, the row layout fitted to
    //  the card height, the parent links and the nodes.
    // ---------------------------------------------------------------------
    internal sealed partial class RpgRuntime
    {
        // True when the prestige branch is usable but four columns would be too narrow,
        // so it goes on its own tab.
        private bool PrestigeTight(ClassDef vc, float rw)
        {
            // The check is false without a usable prestige branch or when the class has fewer than
            // four branches.
            if (!Account.PrestigeUsable(vc.id) || vc.branches.Length < 4) { return false; }
            // Four columns share rw minus 48px, and each needs 230px at the current font scale.
            // For example, rw = 900 gives 213px, which is tight, while rw = 968 gives exactly 230,
            // which fits.
            return (rw - 48f) / 4f < 230f * _fontMul;
        }

        private void DrawTalentTrees(Rect area, ClassDef vc, ClassProgress vp, ClassProgress shownProg, bool isCurrent)
        {
            // Columns: the three main branches, plus the prestige branch when it is
            // usable; on a narrow card the prestige branch gets its own tab.
            _cols.Clear();
            bool hasPrestige = Account.PrestigeUsable(vc.id) && vc.branches.Length >= 4;
            // On a tight card the prestige tab shows branch 3 alone, and the main tab shows
            // branches 0 to 2.
            if (hasPrestige && PrestigeTight(vc, area.width))
            { if (_prestigeTab) { _cols.Add(3); } else { for (int c = 0; c < 3; c++) { _cols.Add(c); } } }
            else
            {
                // Without a usable prestige branch at most three columns are shown, even if the
                // class defines more.
                int mainCols = Mathf.Min(vc.branches.Length, hasPrestige ? 4 : 3);
                for (int c = 0; c < mainCols; c++) { _cols.Add(c); }
            }
            if (_cols.Count == 0) { return; }
            int rows = 1;
            // The grid has as many rows as the longest chosen branch, and at least one.
            foreach (int b in _cols) { rows = Mathf.Max(rows, vc.branches[b].nodes.Length); }
            float colGap = 16f;

            // Columns share the width evenly; a lone column is capped and centred.
            Func<float, float> colWidth = width =>
            {
                float cw = (width - (_cols.Count - 1) * colGap) / _cols.Count;
                // A single column is capped at 520px (scaled by _fontMul), so the prestige tab
                // does not stretch across the card.
                return _cols.Count == 1 ? Mathf.Min(cw, 520f * _fontMul) : cw;
            };
            float colW = colWidth(area.width);
            float gridW = _cols.Count * colW + (_cols.Count - 1) * colGap;
            // The grid is centred horizontally in the area, which matters when a lone column is
            // capped.
            float left = area.x + (area.width - gridW) / 2f;
            string key = string.Format("{0}|{1}|{2}|{3:0}|{4:0}|{5:0.00}|{6}",
                vc.id, _cols.Count, rows, area.width, area.height, _fontMul, _builtStyle);
            // The key covers class, column count, rows, area size, font scale and _builtStyle. The
            // layout is refitted only when one of these changes.
            if (_treeLayout.Key != key)
            { _treeLayout = LayoutTrees(key, area.height, rows); }

            float originX = left;
            float originY = area.y;
            if (_treeLayout.Scroll)     // the rows no longer fit, so the trees scroll
            {
                // When scrolling, the content is 20px narrower than the area and as tall as the
                // layout's ContentH. Column widths are recomputed for that narrower width.
                _treeScroll = BeginScroll(ScrollTree, area, _treeScroll, new Rect(0, 0, area.width - 20, _treeLayout.ContentH));
                colW = colWidth(area.width - 20);
                originX = (area.width - 20 - (_cols.Count * colW + (_cols.Count - 1) * colGap)) / 2f;
                // Inside the scroll view coordinates are relative to the content, so drawing
                // starts at y = 0.
                originY = 0f;
            }
            _treeLayoutActive = true;   // node drawing reads the fitted layout in here
            try
            {
            for (int c = 0; c < _cols.Count; c++)
            {
                int colIdx = _cols[c];
                var branch = vc.branches[colIdx];
                float x = originX + c * (colW + colGap);

                DrawTreeHeader(new Rect(x, originY, colW, _treeLayout.HeadH), vc, branch, vp, shownProg, colIdx == 3);
                float top = originY + _treeLayout.HeadH;

                // Links first: a vertical bar between each node and its required
                // parent, lit once the parent has a rank.
                for (int r = 0; r < branch.nodes.Length; r++)
                {
                    var parent = ClassDatabase.RequiredNode(vc, branch, branch.nodes[r]);
                    int p = parent == null ? -1 : Array.IndexOf(branch.nodes, parent);
                    // Links are skipped for nodes with no required parent, a parent outside this
                    // branch (IndexOf gives -1), or a node that names itself.
                    if (p < 0 || p == r) { continue; }
                    var pr = NodeRect(x, top, colW, p);
                    var cr = NodeRect(x, top, colW, r);
                    bool lit = shownProg.RankOf(parent.id) > 0;
                    // The link bar runs 1.5 px left of the column centre.
                    float leg = x + colW / 2f - 1.5f;
                    float y0 = Mathf.Min(pr.yMax, cr.y);
                    float y1 = Mathf.Max(pr.yMax, cr.y);
                    // If the parent is below the child, the bar runs from the child's bottom to
                    // the parent's top.
                    if (p > r) { y0 = cr.yMax; y1 = pr.y; }
                    // Mathf.Max keeps the height at zero or more when the rects touch or overlap.
                    // The bar uses Accent once the parent has a rank, otherwise faint white.
                    Fill(new Rect(leg, y0, 3f, Mathf.Max(0f, y1 - y0)), lit ? Accent : new Color(1f, 1f, 1f, 0.22f));
                }

                for (int r = 0; r < branch.nodes.Length; r++)
                {
                    DrawNode(NodeRect(x, top, colW, r), vc, branch, branch.nodes[r], vp, shownProg, isCurrent);
                }
            }
            }
            finally { _treeLayoutActive = false; }
            if (_treeLayout.Scroll)
            { EndScroll(); }
        }

        // A node's rect in its column.
        private Rect NodeRect(float x, float top, float bw, int row)
        {
            // Rows are spaced by NodeH plus Gap. For example, with NodeH 80 and Gap 10, row 2
            // starts 180px below top.
            return new Rect(x, top + row * (_treeLayout.NodeH + _treeLayout.Gap), bw, _treeLayout.NodeH);
        }

        private TreeLayout LayoutTrees(string key, float height, int rows)
        {
            // Node content heights per pad: name row over up to three effect lines,
            // then the status line.
            float nameH = LineH(_bodyB), stH = LineH(_smallLine);
            // e1 to e3 are the heights of one to three lines of small text, measured at 400px so
            // the sample never wraps.
            float e1 = TextH("Ag", _small, 400), e2 = TextH("Ag\nAg", _small, 400), e3 = TextH("Ag\nAg\nAg", _small, 400);
            // A node's height is the name row plus both pads, plus each optional section with 4px
            // before it. For example, two effect lines, a status line and pad 8 give 16 + nameH +
            // 4 + e2 + 4 + stH.
            Func<int, bool, float, float> h = (eff, st, pad) => 2 * pad + nameH
                + (eff > 0 ? 4 + (eff == 3 ? e3 : eff == 2 ? e2 : e1) : 0f)
                + (st ? 4 + stH : 0f);
            // Tiers run from roomiest to tightest, dropping effect lines, then padding and gap,
            // then the status line. The first tier that fits is used.
            var tiers = new (int EffectLines, bool Status, float Pad, float Gap)[]
            {
                (3, true, PadIn, 14f),
                (3, true, 8f, 8f), (2, true, 8f, 8f),
                (2, true, 6f, 6f), (1, true, 6f, 6f),
                (1, true, 5f, 4f), (0, true, 5f, 4f),
                (0, false, 5f, 4f),
            };
            float headH = LineH(_bodyB) + 4 + 2;
            // Only the band below the column header is available for rows.
            float vis = height - headH;            // the band below the header
            foreach (var t in tiers)
            {
                float nh = h(t.EffectLines, t.Status, t.Pad);
                float need = rows * nh + (rows - 1) * t.Gap;
                if (need <= vis)
                {
                    // Grow the gap to use the spare height, up to a cap.
                    float gap = rows > 1 ? Mathf.Min(t.Gap + (vis - need) / (rows - 1), 36f) : t.Gap;
                    return new TreeLayout { Key = key, EffectLines = t.EffectLines, Status = t.Status, Pad = t.Pad,
                        NodeH = nh, Gap = gap, HeadH = headH, ContentH = height, Scroll = false };
                }
            }
            // Nothing fits: scroll with small cards.
            float minNh = h(1, true, 6f);
            return new TreeLayout { Key = key, EffectLines = 1, Status = true, Pad = 6f, NodeH = minNh, Gap = 6f,
                HeadH = headH, ContentH = headH + rows * minNh + (rows - 1) * 6f + PadIn, Scroll = true };
        }

    }
}
