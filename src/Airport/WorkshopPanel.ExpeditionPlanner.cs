/*
 * Draws the expedition tab of the workshop panel with Unity's immediate-mode GUI: a title field,
 * the chain of stages from crash to summit, height profile and totals, saved plans, a vanilla
 * biome picker and a paged, filtered pool of biomes. Each section method takes a position and
 * returns the height it used, and ExpeditionBody stacks sections by adding those heights to y.
 * Clicks that change the plan or the panel state are handed to Later as closures rather than
 * applied during the draw. Drag-and-drop state lives in the _xpDrag fields and spans several GUI
 * events: a press over a slot arms it, movement past a small threshold starts the drag, and the
 * release queues MoveStageTo. Filter, sort and page of the biome pool persist in _xpPool fields
 * between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Bridge;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // Der Expeditions-Tab: Plan aus Biomen vom Absturz zum Gipfel.
        private float ExpeditionBody(float x, float y, float w)
        {
            Label(new Rect(x, y, w, 44f), Loc.Tr("EXPEDITION PLANEN", "PLAN AN EXPEDITION"), St(F.Title, 32, Ws.Text));
            Label(new Rect(x, y + 42f, w, 22f),
                Loc.Tr("Biome hintereinander von der Absturzstelle bis zum Gipfel – wie ein Vanilla-Aufstieg, nur mit anderen Biomen.",
                       "Biomes in a row from the crash site to the summit – like a vanilla climb, just with other biomes."),
                St(F.Body, 14, Ws.Muted));
            // Skips the 42 px title offset plus the 22 px subtitle (64 px) and leaves 16 px of
            // spacing.
            y += 80f;

            Caps(new Rect(x, y, 300f, 16f), Loc.Tr("Titel", "Title"));
            // Field returns the edited text each frame, so the result is written straight back;
            // the box is 420 px wide at most, or 45% of a narrower panel.
            _xp.Title = Field(new Rect(x, y + 20f, Mathf.Min(420f, w * 0.45f), 38f), _xp.Title, "xp_title",
                Loc.Tr("z. B. „Marathon der Gummibären“", "e.g. “Gummy bear marathon”"), Icon.None, 14);

            // Set on every draw, so any plan shown in this tab carries Fog = true whatever it was
            // loaded with.
            _xp.Fog = true;
            // 20 px caption offset plus the 38 px field plus 18 px spacing.
            y += 76f;

            // ExpeditionChain returns the height of all slot rows, including rows added by
            // wrapping.
            y += ExpeditionChain(x, y, w) + Gap;

            // One entry per stage, in chain order; StageInfo can give null for a stage, which the
            // sums below treat as zero.
            List<XpInfo> xpInfos = _xp.Stages.Select(StageInfo).ToList();
            if (xpInfos.Count > 0)
            {
                // The chart needs at least two profile points; a single point draws nothing and
                // adds no height.
                List<float?> profile = ChainProfile(xpInfos);
                if (profile.Count > 1) y += BiomeProfileChart(new Rect(x, y, w, 120f), profile, null) + 10f;

                // Kenndaten des Aufstiegs.
                float totalLen = xpInfos.Sum(i => i?.Length ?? 0f);
                // Stages without info add 0 to length, gain and minutes, so the totals cover only
                // stages that resolved.
                float totalGain = xpInfos.Sum(i => i?.Gain ?? 0f);
                float totalMin = xpInfos.Sum(i => i?.Minutes ?? 0f);
                Label(new Rect(x, y, w, 22f),
                    Loc.Tr($"{xpInfos.Count} Biome · Länge {totalLen:0} m · +{totalGain:0} m · etwa {FormatMinutes(totalMin)}",
                           $"{xpInfos.Count} biomes · length {totalLen:0} m · +{totalGain:0} m · about {FormatMinutes(totalMin)}"),
                    St(F.Body, 15, Ws.Text));
                y += 28f;

                // Unterwegsregeln, gerechnet aus den Kenndaten.
                foreach ((string text, bool bad) in ExpeditionRules(xpInfos, totalLen, totalGain, totalMin))
                {
                    // Rule text is escaped before display; rules flagged bad get a warning mark
                    // and red text, the others a dot and muted text.
                    Label(new Rect(x, y, w, 20f), (bad ? "⚠ " : "· ") + TerminalText.Esc(text), St(F.Body, 13, bad ? Ws.Red : Ws.Muted));
                    y += 22f;
                }
                y += 10f;
            }

            y += RollBox(x, y, w) + 24f;

            // Saved plans are read on every draw; only the first ten become chips.
            List<ExpeditionPlan> saved = ExpeditionComposer.Plans();
            if (saved.Count > 0)
            {
                y += SectionTitle(x, y, w, Loc.Tr("Gespeicherte Expeditionen", "Saved expeditions")) + 8f;
                float px = x;
                var chipStyle = St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true);
                foreach (ExpeditionPlan p in saved.Take(10))
                {
                    // Lange Titel kürzen und die Stufenzahl anhängen.
                    string label = $"{p.Title} · {p.Stages.Count}";
                    // Truncation example: when title plus count is wider than 320 px, the title
                    // loses one trailing character per pass until title + "… · " + count fits, but
                    // it never drops below 4 characters, so a chip can still end up wider than 320
                    // px.
                    if (Measure(chipStyle, label) > 320f)
                    {
                        string shown = p.Title ?? "";
                        while (shown.Length > 4 && Measure(chipStyle, shown + "… · " + p.Stages.Count) > 320f)
                            shown = shown.Substring(0, shown.Length - 1);
                        label = shown.TrimEnd() + $"… · {p.Stages.Count}";
                    }
                    // Chip width is the text plus 36 px padding; the row wraps when the chip plus
                    // the 2 px gap and 32 px trash button would pass the right edge.
                    float cw = Measure(chipStyle, label) + 36f;
                    if (px + cw + 34f > x + w) { px = x; y += 40f; }
                    Rect chip = new Rect(px, y, cw, 32f);
                    // The chip of the plan currently being edited is drawn as primary, matched by
                    // Id.
                    if (Button(chip, TerminalText.Esc(label), _xp.Id == p.Id ? Btn.Primary : Btn.Secondary, Icon.None, true, 14))
                    {
                        ExpeditionPlan pp = p;
                        // Loading replaces _xp with the chosen plan and reports it as a non-error
                        // status.
                        Later(() => { _xp = pp; _xpStatus = Loc.Tr($"„{pp.Title}“ geladen.", $"Loaded “{pp.Title}”."); _xpStatusBad = false; });
                    }
                    if (IconButton(new Rect(chip.xMax + 2f, y, 32f, 32f), Icon.Trash, Btn.Ghost))
                    {
                        ExpeditionPlan pp = p;
                        // Deletion goes through AskDeletePlan instead of removing the plan
                        // directly.
                        Later(() => AskDeletePlan(pp));
                    }
                    // 44 px covers the 2 px gap, the 32 px trash button and 10 px before the next
                    // chip.
                    px += cw + 44f;
                }
                y += 50f;
            }

            // Vanilla-Biome – aus den realen Tageskarten des Spiels: Biom wählen, Variante wählen, anhängen.
            y += SectionTitle(x, y, w, Loc.Tr("Vanilla-Biome", "Vanilla biomes"), Loc.Tr("aus echten Tageskarten – Biom wählen, dann Variante", "from real daily maps – pick a biome, then a variant")) + 10f;
            {
                float rx = x;
                foreach (VanillaCatalog.Piece piece in VanillaCatalog.Selectable)
                {
                    Rect b = new Rect(rx, y, 168f, 48f);
                    // The wrap check runs after b is built, so b is rebuilt on the new row.
                    if (rx + 168f > x + w) { rx = x; y += 56f; b = new Rect(rx, y, 168f, 48f); }
                    // Clicking the open piece again clears the pick; clicking another piece
                    // switches to it.
                    bool open = string.Equals(_xpVanillaPick, piece.Key, StringComparison.Ordinal);
                    VanillaCatalog.Piece built = piece;
                    // A piece with Then names a follow-up piece, which the button shows as "A +
                    // B".
                    VanillaCatalog.Piece next = piece.Then != null ? VanillaCatalog.Find(piece.Then) : null;
                    if (Button(b, Loc.Tr(piece.De, piece.En) + (next != null ? " + " + Loc.Tr(next.De, next.En) : ""),
                               open ? Btn.Primary : Btn.Secondary, Icon.Flag, true, 14))
                        Later(() => _xpVanillaPick = open ? null : built.Key);
                    rx += 176f;
                }
                y += 58f;

                VanillaCatalog.Piece pick = VanillaCatalog.Find(_xpVanillaPick);
                if (pick != null)
                {
                    List<string> wvars = VanillaCatalog.Variants(pick);
                    // The count comes from Levels with a null variant and is shown as the number
                    // of daily maps for the biome.
                    int count = VanillaCatalog.Levels(pick, null).Count;
                    Label(new Rect(x, y, w, 22f),
                        Loc.Tr($"{pick.De}: {count} Tageskarten · Variante wählen (angehängt wird hinten):",
                               $"{pick.En}: {count} daily maps · choose a variant (added at the end):"),
                        St(F.Body, 13, Ws.Muted));
                    y += 28f;

                    rx = x;
                    var chipStyle = St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true);
                    // The leading null stands for a random variant; it is the only chip drawn as
                    // primary.
                    List<string> strip = new List<string> { null };
                    strip.AddRange(wvars);
                    foreach (string v in strip)
                    {
                        string label = v == null ? Loc.Tr("Zufällig", "Random") : VanillaCatalog.Pretty(v) + $" ({VanillaCatalog.Levels(pick, v).Count})";
                        // 52 px leaves room for the plus icon and padding around the label.
                        float cw = Measure(chipStyle, label) + 52f;
                        if (rx + cw > x + w) { rx = x; y += 42f; }
                        string vv = v;
                        if (Button(new Rect(rx, y, cw, 34f), label, v == null ? Btn.Primary : Btn.Secondary, Icon.Plus, true, 14))
                            Later(() => AddVanilla(pick, vv));
                        rx += cw + 8f;
                    }
                    // Printed right after the Random chip, filling the rest of the row.
                    if (wvars.Count == 0) Label(new Rect(rx, y, w - (rx - x), 34f), Loc.Tr("– dieses Biom hat keine Varianten", "– this biome has no variants"), St(F.Body, 12, Ws.Muted));
                    y += 48f;
                }
            }
            // Shown below the picker whenever the catalog holds no levels.
            if (VanillaCatalog.LevelCount == 0)
            {
                Label(new Rect(x, y, w, 22f), Loc.Tr("Die Tageskarten des Spiels sind gerade nicht lesbar – Vanilla-Biome gehen erst wieder nach einem Neustart.", "The game's daily maps can't be read right now – vanilla biomes work again after a restart."), St(F.Body, 13, Ws.Red));
                y += 28f;
            }

            y += 14f;
            y += SectionTitle(x, y, w, Loc.Tr(BiomeCat, "Biomes"), Loc.Tr("Auswählen = hinten anhängen", "Choose = add at the end")) + 10f;

            // With an empty pool the filter bar and grid are skipped and the tab ends here.
            List<WorkshopLibrary.Entry> pool = BiomePool();
            if (pool.Count == 0)
            {
                Label(new Rect(x, y, w, 40f), Loc.Tr("Noch keine Biome. Lege eins an (Karte erstellen › Biom) oder lade Biome aus dem Workshop.", "No biomes yet. Create one (Create map › Biome) or download biomes from the workshop."), St(F.Body, 14, Ws.Muted, wrap: true));
                return y + 50f;
            }

            // PoolFilterBar draws the controls and hands back the filtered, sorted list through
            // the out parameter.
            y += PoolFilterBar(x, y, w, pool, out List<WorkshopLibrary.Entry> filtered) + 14f;
            if (filtered.Count == 0)
            {
                Label(new Rect(x, y, w, 30f), Loc.Tr("Kein Biom passt zu Suche und Filter.", "No biome matches the search and filters."), St(F.Body, 14, Ws.Muted));
                // Filters that exclude everything end the tab without the grid or pager.
                return y + 40f;
            }

            // Column count is how many 300 px cards plus gaps fit, clamped to 2–6; with a Gap of
            // 10, w = 1000 gives floor(1010 / 310) = 3.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + Gap) / (300f + Gap)), 2, 6); // auch in schmalen Fenstern zwei Spalten
            // Cards stretch so the columns and their gaps fill the full width.
            float cw3 = (w - Gap * (cols - 1)) / cols;
            float chh = CardH(cw3);
            // 44 px below each card holds the 8 px offset and the 34 px button row.
            float cell = chh + 44f;
            // A page shows three rows.
            int per = cols * 3;
            // Ceiling division: 13 biomes with 3 columns (9 per page) give 2 pages; Max keeps at
            // least one page.
            int pages = Mathf.Max(1, (filtered.Count + per - 1) / per);
            // The stored page is pulled back into range when the filtered list shrank since the
            // last frame.
            _xpPoolPage = Mathf.Clamp(_xpPoolPage, 0, pages - 1);
            List<WorkshopLibrary.Entry> slice = filtered.Skip(_xpPoolPage * per).Take(per).ToList();
            for (int i = 0; i < slice.Count; i++)
            {
                WorkshopLibrary.Entry e = slice[i];
                // Index i sits in column i % cols and row i / cols.
                Rect b = new Rect(x + (i % cols) * (cw3 + Gap), y + (i / cols) * (cell + Gap), cw3, chh);
                MapCard(b, e, null, false);
                // Two buttons split the card width with an 8 px gap between them.
                float hw = (cw3 - 8f) * 0.5f;
                if (Button(new Rect(b.x, b.yMax + 8f, hw, 34f), Loc.Tr("Auswählen", "Choose"), Btn.Primary, Icon.Plus, true, 14))
                {
                    WorkshopLibrary.Entry entry = e;
                    // Choosing appends the biome as a new stage at the end of the chain.
                    Later(() => AddStage(entry));
                }
                if (Button(new Rect(b.x + hw + 8f, b.yMax + 8f, hw, 34f), Loc.Tr("Details", "Details"), Btn.Secondary, Icon.Eye, true, 14))
                {
                    WorkshopLibrary.Entry entry = e;
                    Later(() => OpenMap(entry));
                }
            }
            // Rows actually used on this page, rounded up, so a partial last page takes less
            // height.
            int rows = (slice.Count + cols - 1) / cols;
            y += rows * (cell + Gap) + 6f;
            // The pager callback writes the chosen page straight into _xpPoolPage.
            if (pages > 1) y += Pager(x, y, w, _xpPoolPage, pages, p => _xpPoolPage = p) + 10f;
            return y + 10f;
        }

        // Suche, Größe, Herkunft, Sortierung über allen Biomen. Gibt seine Höhe zurück; das Gelistete liegt in `shown`.
        private float PoolFilterBar(float x, float y, float w, List<WorkshopLibrary.Entry> all, out List<WorkshopLibrary.Entry> shown)
        {
            // Search box is 340 px wide at most, or 28% of a narrower panel.
            float boxW = Mathf.Min(340f, w * 0.28f);
            _xpPoolQuery = Field(new Rect(x, y, boxW, 38f), _xpPoolQuery, "xp_pool_q", Loc.Tr("Biome suchen …", "Search biomes …"), Icon.Search, 14);

            // Größen: mehrere zugleich.
            float sx = x + boxW + Gap;
            Label(new Rect(sx, y, 60f, 38f), Loc.Tr("Größe", "Size"), St(F.Body, 13, Ws.Muted));
            sx += 52f;
            // Each size chip toggles its size in _xpPoolSizes, so several sizes can be active at
            // once.
            foreach (string size in BiomeRules.Sizes)
            {
                bool on = _xpPoolSizes.Contains(size);
                if (Chip(new Rect(sx, y + 4f, 44f, 30f), size, on))
                {
                    if (on) _xpPoolSizes.Remove(size);
                    else _xpPoolSizes.Add(size);
                }
                sx += 48f;
            }

            sx += 14f;
            // The chip index is stored in _xpPoolOrigin; FilterPool reads 1 as own biomes and 2 as
            // workshop biomes.
            string[] sources = { Loc.Tr("Alle", "All"), Loc.Tr("Eigene", "Mine"), Loc.Tr("Workshop", "Workshop") };
            for (int i = 0; i < sources.Length; i++)
            {
                float cw = ChipWidth(sources[i]);
                if (Chip(new Rect(sx, y + 4f, cw, 30f), sources[i], _xpPoolOrigin == i)) _xpPoolOrigin = i;
                sx += cw + 6f;
            }

            sx += 14f;
            // The chip index is stored in _xpPoolSort and matches the switch cases in FilterPool.
            string[] sorts = { "A–Z", Loc.Tr("Neueste", "Newest"), Loc.Tr("Bewertung", "Rating") };
            for (int i = 0; i < sorts.Length; i++)
            {
                float cw = ChipWidth(sorts[i]);
                if (Chip(new Rect(sx, y + 4f, cw, 30f), sorts[i], _xpPoolSort == i)) _xpPoolSort = i;
                sx += cw + 6f;
            }

            // Filtering runs after this frame's clicks, so the list already reflects them.
            shown = FilterPool(all);
            // Filter oder Sortierung geändert → zurück auf Seite 1 (sonst steckt man hinter einer leeren, nachträglich zurückgesetzten Seite fest).
            string key = (_xpPoolQuery ?? "").Trim() + "|" + string.Join(",", _xpPoolSizes.OrderBy(s => s)) + "|" + _xpPoolOrigin + "|" + _xpPoolSort;
            // Any change to query, sizes, origin or sort sends the pool back to the first page.
            if (key != _xpPoolKey) { _xpPoolKey = key; _xpPoolPage = 0; }
            Label(new Rect(x + w - 220f, y, 220f, 38f),
                shown.Count == all.Count
                    ? Loc.Tr($"{all.Count} Biome", $"{all.Count} biomes")
                    : Loc.Tr($"{shown.Count} von {all.Count} Biomen", $"{shown.Count} of {all.Count} biomes"),
                St(F.Body, 13, Ws.Muted, TextAnchor.MiddleRight));
            // The bar is always one 38 px row; the chips do not wrap.
            return 38f;
        }

        private List<WorkshopLibrary.Entry> FilterPool(List<WorkshopLibrary.Entry> all)
        {
            // An empty or blank query skips the text filter.
            string q = (_xpPoolQuery ?? "").Trim();
            IEnumerable<WorkshopLibrary.Entry> rest = all;
            // Case-insensitive substring match on title, author or any tag; a null title or author
            // counts as empty.
            if (q.Length > 0)
                rest = rest.Where(e => (e.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       (e.Author ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                       e.Tags.Any(t => t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0));
            // No size selected means every size passes; an entry without a size passes only if the
            // empty string is in the set.
            if (_xpPoolSizes.Count > 0)
                rest = rest.Where(e => _xpPoolSizes.Contains(e.BiomeSize ?? ""));
            // Own means created here and not downloaded; Workshop is the exact complement, so
            // every entry falls into one of the two.
            if (_xpPoolOrigin == 1) rest = rest.Where(e => e.Mine && !e.Downloaded);
            else if (_xpPoolOrigin == 2) rest = rest.Where(e => !e.Mine || e.Downloaded);

            switch (_xpPoolSort)
            {
                // Newest first by modification time.
                case 1: return rest.OrderByDescending(e => e.Modified).ToList();
                // Highest Score of average and vote count first; equal scores fall back to title
                // order, ignoring case.
                case 2: return rest.OrderByDescending(e => Score(e.Average, e.VoteCount)).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();
                // Index 0 and any value other than 1 or 2 sort by title, ignoring case.
                default: return rest.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        // Die Kette vom Absturz bis zum Gipfel – gezogen wird am Slot selbst.
        private float ExpeditionChain(float x, float y, float w)
        {
            const float slotW = 220f;
            const float slotH = 74f;
            const float gap = 10f;
            float top = y;
            float cx = x;

            // The local function shares cx and y with the method, so each marker advances the same
            // cursor as the slots.
            void Marker(string text, Icon icon)
            {
                Fill(new Rect(cx, y, slotW, slotH), Ws.CardHover, 12f);
                Label(new Rect(cx, y + 14f, slotW, 28f), text, St(F.Title, 20, Ws.Accent, TextAnchor.MiddleCenter));
                cx += slotW + gap;
            }

            // The crash marker is always first, at the left edge of the first row.
            Marker(Loc.Tr("Absturz", "Crash"), Icon.Flame);

            // Slot rectangles are collected in stage order for DragSlots and DropIndex.
            List<Rect> slots = new List<Rect>(_xp.Stages.Count);
            bool hide = _xp.HideStages;
            for (int i = 0; i < _xp.Stages.Count; i++)
            {
                // Reihe umbrechen, sobald der Slot nicht mehr in die Breite passt.
                if (cx + slotW > x + w) { cx = x; y += slotH + gap; }
                LorviNex.Format.ExpeditionPlanStage st = _xp.Stages[i];
                Rect r = new Rect(cx, y, slotW, slotH);
                slots.Add(r);

                // The slot being dragged draws only an empty panel; DragSlots draws its content at
                // the cursor.
                bool dragging = _xpDragging && i == _xpDragFrom;
                Fill(r, dragging ? Ws.Panel : Ws.Card, 12f);
                if (!dragging) DrawSlot(r, i, st, hide);

                int idx = i;
                // The arrow and delete buttons sit in the bottom 26 px, the strip DragSlots leaves
                // for clicks.
                Rect left = new Rect(r.x + 40f, r.yMax - 26f, 30f, 22f);
                Rect right = new Rect(left.xMax + 4f, left.y, 30f, 22f);
                Rect del = new Rect(r.xMax - 40f, left.y, 30f, 22f);
                // Reorder and delete buttons are hidden while a drag is in progress.
                if (!_xpDragging)
                {
                    // links und rechts rücken die Etappe um einen Platz, ✕ wirft sie ganz raus
                    if (i > 0 && Button(left, "", Btn.Ghost, Icon.ChevL, true, 14)) Later(() => MoveStage(idx, -1));
                    // The left arrow is skipped for the first stage and the right arrow for the
                    // last.
                    if (i < _xp.Stages.Count - 1 && Button(right, "", Btn.Ghost, Icon.ChevR, true, 14)) Later(() => MoveStage(idx, 1));
                    // The removal uses the index captured at draw time and runs when Later
                    // executes it.
                    if (Button(del, "", Btn.Ghost, Icon.Cross, true, 14)) Later(() => { _xp.Stages.RemoveAt(idx); _xpStatus = Loc.Tr("Etappe entfernt.", "Stage removed."); _xpStatusBad = false; });
                }

                cx += slotW + gap;
            }

            // The summit marker follows the last stage without a wrap check.
            Marker(Loc.Tr("Gipfel", "Summit"), Icon.Flag);
            // Called after all slots are drawn, so the insertion mark and dragged card appear on
            // top of them.
            DragSlots(slots, hide);
            // Height from the first row's top to the bottom of the last row.
            return y + slotH - top;
        }

        // Eine Etappe im Band: Platz, dann Karte; geheim und noch nicht aufgelöst zeigt nur den Platz.
        private void DrawSlot(Rect r, int i, ExpeditionPlanStage st, bool hide)
        {
            // Slots are numbered from 1.
            Label(new Rect(r.x + 12f, r.y + 6f, 30f, 24f), (i + 1).ToString(), St(F.Title, 18, Ws.Accent));
            // Hidden plans show only the number and a placeholder, even for stages that did not
            // resolve.
            if (hide) // versteckt heißt, nichts verraten – auch ein „fehlt" nicht
            {
                Label(new Rect(r.x + 40f, r.y + 6f, r.width - 50f, 24f), "?", St(F.Title, 18, Ws.Text));
                Label(new Rect(r.x + 40f, r.y + 28f, r.width - 50f, 18f), Loc.Tr("verborgen – zeigt sich unterwegs", "hidden – revealed on the way"), St(F.Body, 11, Ws.Muted));
                return;
            }

            XpInfo info = StageInfo(st);
            // The title falls back from the resolved info to the stage's own title, then its Id,
            // then "?".
            Label(new Rect(r.x + 40f, r.y + 6f, r.width - 50f, 24f), TerminalText.Esc(info?.Title ?? st.Title ?? st.Id ?? "?"), St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true));
            // Stages without info show a red "missing"; others list size, length and gain, plus
            // "online" for workshop stages that are not local.
            string meta = info == null
                ? Loc.Tr("fehlt", "missing")
                : $"{info.Size} · {info.Length:0} m · +{info.Gain:0} m" + ((info.Local || st.Kind != "workshop") ? "" : Loc.Tr(" · online", " · online"));
            Label(new Rect(r.x + 40f, r.y + 28f, r.width - 50f, 18f), TerminalText.Esc(meta), St(F.Body, 11, info == null ? Ws.Red : Ws.Muted));
        }

        // Ziehen und Sortieren: eine Etappe am Slot packen und an eine andere Stelle legen. Während des Ziehens folgt die
        // Karte dem Cursor, und an der Ziel-Lücke steht ein Strich – beim Loslassen wird umgeordnet.
        private void DragSlots(List<Rect> slots, bool hide)
        {
            Event e = Event.current;
            // Without a current event there is nothing to handle or draw.
            if (e == null) return;
            Vector2 m = e.mousePosition;

            switch (e.type)
            {
                case EventType.MouseDown:
                    // Only the left button arms a drag.
                    if (e.button != 0) break;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        // oben an der Karte wird gezogen – unten sitzen die Pfeile
                        if (!slots[i].Contains(m) || m.y >= slots[i].yMax - 28f) continue;
                        _xpDragFrom = i;
                        _xpDragStart = m;
                        _xpDragging = false;
                        break;
                    }
                    break;
                case EventType.MouseDrag:
                    if (_xpDragFrom >= 0)
                    {
                        // 36 is the squared distance, so the drag starts after the cursor moves
                        // more than 6 px.
                        if (!_xpDragging && (m - _xpDragStart).sqrMagnitude > 36f) _xpDragging = true; // kleine Schwelle, damit Klicks Klicks bleiben
                        // Once dragging, drag events are consumed so other controls do not react
                        // to them.
                        if (_xpDragging) e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (_xpDragFrom >= 0)
                    {
                        if (_xpDragging)
                        {
                            int from = _xpDragFrom, to = DropIndex(slots, m);
                            // The drop target is computed at release and the move is queued for
                            // later.
                            Later(() => MoveStageTo(from, to));
                            e.Use();
                        }
                        // Every release ends the press, whether it became a drag or stayed a
                        // click.
                        _xpDragFrom = -1;
                        _xpDragging = false;
                    }
                    break;
            }

            // Beyond this point only an active drag with an index still inside both the slot list
            // and the stage list draws feedback.
            if (!_xpDragging || _xpDragFrom < 0 || _xpDragFrom >= slots.Count || _xpDragFrom >= _xp.Stages.Count) return;

            _xpDragTo = DropIndex(slots, m);

            // Einfügemarke an der Lücke: links vom Zielslot, oder hinter den letzten
            Rect anchor = _xpDragTo < slots.Count ? slots[_xpDragTo] : slots[slots.Count - 1];
            Rect marker = new Rect(_xpDragTo < slots.Count ? anchor.x - 6f : anchor.xMax + 4f, anchor.y, 3f, anchor.height);
            Fill(marker, Ws.Accent, 1.5f);

            // Die gezogene Karte folgt dem Cursor.
            Rect origin = slots[_xpDragFrom];
            // The card keeps the grab offset: grabbed 30 px right of its left edge, the card's
            // left edge stays 30 px left of the cursor.
            Rect ghost = new Rect(m.x - (_xpDragStart.x - origin.x), m.y - (_xpDragStart.y - origin.y), origin.width, origin.height);
            Fill(ghost, Ws.CardHover, 12f);
            // The dragged stage is redrawn with its original number and the same hidden flag.
            DrawSlot(ghost, _xpDragFrom, _xp.Stages[_xpDragFrom], hide);
        }

        // Zielslot wählen: welcher Slot liegt dem Cursor am nächsten (Reihenfolge = Index).
        private static int DropIndex(List<Rect> slots, Vector2 m)
        {
            // With no slots the gap at the end, index 0, is returned.
            int best = slots.Count;       // ohne Treffer: ans Ende
            float bestDist = float.MaxValue;
            for (int i = 0; i < slots.Count; i++)
            {
                Rect r = slots[i];
                // dy is the vertical distance outside the slot's row band, and 0 when the cursor
                // is level with the slot.
                float dy = m.y < r.y ? r.y - m.y : m.y > r.yMax ? m.y - r.yMax : 0f;
                // Vertical distance counts four times, so slots in the cursor's row win: level
                // with slot 2 and 50 px left of its center scores 50, while a slot one row up 30
                // px away and 10 px off-center scores 130.
                float dist = dy * 4f + Mathf.Abs(m.x - r.center.x);
                // The gap before the nearest slot is chosen when the cursor is left of its center,
                // the gap after it otherwise.
                if (dist < bestDist) { bestDist = dist; best = m.x < r.center.x ? i : i + 1; }
            }
            return best;
        }

        // Etappe von `from` an die Lücke `to` legen (Lücke vor dem Slot mit diesem Index).
        private void MoveStageTo(int from, int to)
        {
            // An invalid source index leaves the chain unchanged.
            if (from < 0 || from >= _xp.Stages.Count) return;
            // to is a gap index, so Count itself is valid and means after the last stage.
            to = Mathf.Clamp(to, 0, _xp.Stages.Count);
            // The gaps directly before and after the stage would put it back in the same place.
            if (to == from || to == from + 1) return; // Lücke direkt vor oder hinter der Etappe: bleibt, wo sie ist

            LorviNex.Format.ExpeditionPlanStage st = _xp.Stages[from];
            _xp.Stages.RemoveAt(from);
            // Removing the stage shifts later gaps down by one: with five stages, moving index 1
            // to gap 4 inserts at 3, just before the stage that was at index 4.
            if (to > from) to--;
            _xp.Stages.Insert(to, st);
            // Hidden plans report only slot numbers so the status does not reveal the stage's
            // title.
            _xpStatus = _xp.HideStages
                ? Loc.Tr($"Platz {from + 1} → {to + 1}.", $"Slot {from + 1} → {to + 1}.")
                : Loc.Tr($"„{st.Title ?? st.Id}“ auf Platz {to + 1}.", $"“{st.Title ?? st.Id}” moved to slot {to + 1}.");
            _xpStatusBad = false;
        }
    }
}
