/*
 * Draws the plan editor part of the workshop panel with immediate-mode GUI calls. Each layout
 * method starts at a given x, y and width and returns the height it used, and the caller adds that
 * height to y. PlanEditor branches on _planKind: Shore shows mode cards, then either a biome
 * picker or an empty-map note, then the ending cards; Island shows three biome-variant rows; any
 * other kind falls through to AscentEditor. AscentEditor builds range selectors, preset chips and
 * a grid of StageCard boxes. Most click handlers hand their plan change to Later and set
 * _planDirty, but stopover name edits in StageCard write to the plan directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>The island modes as a grid of cards (two or four per row).</summary>
        private float ModeCards(float x, float y, float w, string current, Action<string> pick)
        {
            // Widths above 760 get four columns, anything else two. With w = 900, cols = 4 and
            // each card is (900 - 3 * 14) / 4 = 214.5 wide.
            int cols = w > 760f ? 4 : 2;
            const float gap = 14f;
            float cw = (w - gap * (cols - 1)) / cols;
            const float ch = 118f;
            for (int i = 0; i < IslandModes.Length; i++)
            {
                string mode = IslandModes[i];
                // Cards fill rows first: index i goes to column i % cols and row i / cols, so with
                // two columns index 3 lands in column 1 of row 1.
                Rect r = new Rect(x + (i % cols) * (cw + gap), y + (i / cols) * (ch + gap), cw, ch);
                bool hot = Hot(r), on = mode == current;
                Fill(r, hot || on ? Ws.CardHover : Ws.Card, 12);
                Rect ir = new Rect(r.x + 16, r.y + Gap, 42, 42);
                Fill(ir, on ? Ws.Accent : Ws.Button, 21);
                IconAt(new Rect(ir.x + 10, ir.y + 10, 22, 22), ModeIcon(mode), on ? Ws.Ink : Ws.Text);
                Label(new Rect(ir.xMax + 12, r.y + Gap, r.width - 90, 24), ModeTitle(mode), St(F.Title, 17, on ? Ws.Accent : Ws.Text, TextAnchor.MiddleLeft, false, false));
                Label(new Rect(ir.xMax + 12, r.y + 44, r.width - 84, 64), ModeBlurb(mode), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false));
                // Only the "all" mode card carries the extra "popular" tag in its bottom-left
                // corner.
                if (mode == "all") Label(new Rect(r.x + 16, r.yMax - 26, 60, 18), Loc.Tr("beliebt", "popular"), St(F.Hand, 14, Ws.Accent, TextAnchor.MiddleLeft, false, false));
                if (on) Stroke(r, Ws.Accent, 2, 12);
                else if (hot) Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, .5f), 1.5f, 12);
                // The pick callback is not run inline; it is passed to Later with the mode copied
                // into a local.
                if (Click(r))
                {
                    string m = mode;
                    Later(() => pick(m));
                }
            }
            // Returns the row count (ceiling of modes / cols) times the row pitch, minus the
            // trailing gap. Four modes in two columns give 2 * (118 + 14) - 14 = 250.
            return ((IslandModes.Length + cols - 1) / cols) * (ch + gap) - gap;
        }

        /// <summary>How the map ends: the summit flare, or a choice between helicopter and Nadir.</summary>
        private float EndingCards(float x, float y, float w)
        {
            BaseSpec b = _plan.Base;
            // When the plan ends on the last stage (index 4 of the five), there is no ending to
            // choose. A single line naming the final biome is drawn, and the fixed height 26 is
            // returned.
            if (PlanEnd(b) >= 4)
            {
                string last = BiomePlan.FinalBiome(b);
                Label(new Rect(x, y, w, 22), Loc.Tr("Die Karte endet wie im Spiel: Leuchtfackel oben am Gipfel (" + last + ").",
                    "The map ends as in the game: the flare at the summit (" + last + ")."), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, false));
                return 26;
            }
            // Two cards sit side by side with a 14-pixel gap, each taking half of what remains.
            float cw = (w - 14) / 2, ch = 86;
            var cards = new[]
            {
                ("helicopter", Icon.Flag, Loc.Tr("Helikopter", "Helicopter"), Loc.Tr("Leuchtfackel am letzten Lagerfeuer zünden – Helikopter, Seil, Sieg.",
                    "Light a flare at the last campfire – helicopter, rope, victory.")),
                ("nadir", Icon.Eye, "Nadir", Loc.Tr("Das letzte Lagerfeuer warpt alle ins Void des Spiels – mit eigenem Ausgang.",
                    "The last campfire warps everyone into the game’s Void – with its own exit.")),
            };
            // The highlighted card follows EndingPlacer.Mode for the whole plan, not b.EndMode
            // read directly.
            string current = EndingPlacer.Mode(_plan);
            for (int i = 0; i < cards.Length; i++)
            {
                var (m, icon, title, desc) = cards[i];
                Rect r = new Rect(x + i * (cw + 14), y, cw, ch);
                bool hot = Hot(r), on = current == m;
                Fill(r, hot || on ? Ws.CardHover : Ws.Card, 12);
                IconAt(new Rect(r.x + Gap, r.y + 20f, 30, 30f), icon, on ? Ws.Accent : Ws.Muted);
                Label(new Rect(r.x + 62, r.y + 14, r.width - 76, 24), title, St(F.Title, 17, on ? Ws.Accent : Ws.Text, TextAnchor.MiddleLeft, false, false));
                Label(new Rect(r.x + 62, r.y + 40, r.width - 76, 40), desc, St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false));
                if (on) Stroke(r, Ws.Accent, 2, 12);
                // Clicking the card that is already selected does nothing.
                if (Click(r) && !on)
                {
                    string key = m;
                    // Writes the chosen key into EndMode on the BaseSpec captured at draw time and
                    // marks the plan dirty.
                    Later(() => { b.EndMode = key; _planDirty = true; });
                }
            }
            return ch;
        }

        /// <summary>Segmented control: recessed tray, highlighted current segment.</summary>
        private int Segmented(Rect r, IList<string> labels, int current, Func<int, bool> enabled = null)
        {
            // pick stays -1 unless a segment is clicked that is enabled and not already current.
            // The caller treats -1 as "no change".
            int n = labels.Count, pick = -1;
            Fill(r, Ws.Inset, 9);
            // The tray is inset by 3 pixels on each side and split evenly. A 426-wide tray with
            // five labels gives (426 - 6) / 5 = 84 per segment.
            float cw = (r.width - 6) / n;
            for (int i = 0; i < n; i++)
            {
                Rect b = new Rect(r.x + 3 + i * cw, r.y + 3, cw, r.height - 6);
                // With no enabled callback, every segment counts as enabled. A disabled segment is
                // drawn faint, never shows hover and ignores clicks.
                bool ok = enabled == null || enabled(i);
                bool on = i == current, hot = ok && Hot(b);
                if (on) Fill(b, Ws.Accent, 7);
                else if (hot) Fill(b, Ws.ButtonHover, 7);
                Label(b, labels[i], St(F.Body, 13, on ? Ws.Ink : (ok ? Ws.Text : Ws.Faint), TextAnchor.MiddleCenter, false, on));
                // The current segment cannot be re-picked, so a returned index always differs from
                // current.
                if (ok && !on && Click(b)) pick = i;
            }
            return pick;
        }

        /// <summary>Plan editor: route preview, then the settings of the chosen map kind.</summary>
        private float PlanEditor(float x, float y, float w)
        {
            float yStart = y;
            BaseSpec b = _plan.Base;
            // The route preview panel is 138 high; advancing y by 168 leaves a 30-pixel gap before
            // the settings below.
            Fill(new Rect(x, y, w, 138), Ws.Panel, 14);
            Label(new Rect(x + 22, y + 12, 300, 22), Loc.Tr("So sieht deine Route aus", "This is your route"),
                St(F.Hand, 18, Ws.Accent, TextAnchor.MiddleLeft, false, false));
            DrawRoute(new Rect(x + 30, y + 34, w - 60, 100), b, false);
            y += 168;

            if (_planKind == MapKind.Shore)
            {
                // A shore map uses only the first stage. With no stages, st is null and the mode
                // falls back to "all".
                var st = Stages(b).FirstOrDefault();
                string mode = st?.Mode ?? "all";
                y += SectionTitle(x, y, w, Loc.Tr("Wie viel von der Insel bleibt?", "How much of the island stays?")) + 10;
                y += ModeCards(x, y, w, mode, m =>
                {
                    // Choosing an empty ("naked") mode rebuilds the plan through ApplySingle on
                    // Shore in three cases: there is no stage, the stage already sits on the Shore
                    // slot, or _planEditing is off. Otherwise the mode is set on the existing
                    // stage's segment, so a map on another slot stays there. EmptyMapNote then
                    // offers the move.
                    if (NativeStripper.IsNaked(m) && (st == null || st.Slot == SlotOf("Shore") || !_planEditing))
                    {
                        ApplySingle("Shore", m);
                        return;
                    }
                    // Falls back to the segment of slot 0 when there is no stage.
                    SetMode(b, NativeStripper.SegmentName(st?.Slot ?? 0), m);
                    _planDirty = true;
                }) + 30;
                // An empty mode has no biome to pick, so the note replaces the biome tiles.
                if (NativeStripper.IsNaked(mode))
                {
                    y += EmptyMapNote(x, y, w, st) + 30;
                }
                else
                {
                    y += SectionTitle(x, y, w, Loc.Tr("Welches Biom?", "Which biome?"),
                        Loc.Tr("bestimmt Boden, Wetter und Stimmung", "sets ground, weather and mood")) + 10;
                    // Choosing a biome rebuilds the single-stage plan through ApplySingle while
                    // keeping the current mode.
                    y += BiomeTiles(x, y, w, st?.Biome, bio => ApplySingle(bio, mode)) + 30;
                }
                // Ending cards appear only for a stage below slot 4, matching EndingCards, which
                // offers no choice once the plan ends at 4.
                if (st != null && st.Slot < 4)
                {
                    y += SectionTitle(x, y, w, Loc.Tr("Wie endet die Karte?", "How does the map end?")) + 10;
                    y += EndingCards(x, y, w) + 30;
                }
                if (st != null) y += StageExtras(x, y, w, st, false) + 10;
                return y - yStart;
            }
            if (_planKind == MapKind.Island)
            {
                y += SectionTitle(x, y, w, Loc.Tr("Biom-Varianten", "Biome variants"),
                    Loc.Tr("drei Etappen haben eine Alternative", "three stages have an alternative")) + 10;
                // Only slots 1 to 3 are offered; slot 0 has no variant row. Badges and labels show
                // slot + 1, so slot 3 reads "Stages 4 + 5".
                for (int slot = 1; slot <= 3; slot++)
                {
                    Rect r = new Rect(x, y, w, 56);
                    Fill(r, Ws.Card, 12);
                    Fill(new Rect(r.x + Gap, r.y + 16, 24, 24f), BiomeColor(BiomeAt(b, slot)), 12);
                    Label(new Rect(r.x + Gap, r.y + 16, 24, 24f), (slot + 1).ToString(),
                        St(F.Title, 13, new Color(.1f, .07f, .05f), TextAnchor.MiddleCenter, false, false));
                    Label(new Rect(r.x + 56, r.y, 200, 56), slot == 3 ? Loc.Tr("Etappe 4 + 5", "Stages 4 + 5") : Loc.Tr("Etappe " + (slot + 1), "Stage " + (slot + 1)),
                        St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, true));
                    string[] choices = SlotChoices[slot];
                    // A biome missing from the slot's choices gives -1, and then no segment is
                    // highlighted.
                    int current = Array.IndexOf(choices, BiomeAt(b, slot));
                    int s = slot;
                    // For slot 3, each label also names the biome PartnerOf returns for that
                    // choice, since picking slot 3 settles stage 5 too.
                    int pick = Segmented(new Rect(r.x + 240, r.y + 10, Mathf.Min(420, w - 260), 36), choices.Select(c =>
                        s == 3 ? ScatterPresets.BiomeLabel(c) + " → " + BiomePlan.PartnerOf(c) : ScatterPresets.BiomeLabel(c)).ToList(), current);
                    if (pick >= 0)
                    {
                        string bio = choices[pick];
                        Later(() => { BiomePlan.SetBiome(b, s, bio); _planDirty = true; });
                    }
                    y += 66;
                }
                y += 20;
                Label(new Rect(x, y, w, 40), Loc.Tr("Die Insel bleibt überall original. Willst du einzelne Etappen leeren oder weglassen, wähle oben „Aufstieg“.",
                    "The island stays original everywhere. To empty or skip individual stages, choose “Ascent” above."),
                    St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true, false));
                // Adds the 40-pixel height of the closing hint label to the height used.
                return y + 40 - yStart;
            }
            // Every other map kind is handled by the ascent builder below the route preview.
            return y - yStart + AscentEditor(x, y, w);
        }

        private float EmptyMapNote(float x, float y, float w, Stage stage)
        {
            // The note counts as moved when a stage exists on a slot other than Shore. The box
            // then grows from 84 to 124 to fit a second row with the move button.
            bool moved = stage != null && stage.Slot != SlotOf("Shore");
            float hBox = moved ? 124 : 84;
            Rect box = new Rect(x, y, w, hBox);
            Fill(box, Ws.Paper, 10);
            IconAt(new Rect(box.x + 20, box.y + 27, 30, 30f), Icon.Grid, Ws.PaperInk);
            Label(new Rect(box.x + 66, box.y + 10, box.width - 90, 64),
                Loc.Tr("Leere Karte – kein Biom zu wählen. Vom Spiel bleibt nichts: kein Boden, kein Wetter, kein Lagerfeuer, kein Start-Plateau. Boden, Himmel und Wetter, Lagerfeuer, Spawns und Ziel setzt du im Editor.",
                    "Empty map – no biome to pick. Nothing of the game stays: no ground, no weather, no campfire, no start plateau. You place ground, sky and weather, campfires, spawns and the goal in the editor."),
                St(F.Hand, 17, Ws.PaperInk, TextAnchor.MiddleLeft, true, false));
            if (moved)
            {
                Label(new Rect(box.x + 66, box.y + 80, box.width - 330, 32),
                    Loc.Tr("Diese Karte liegt noch auf „" + ScatterPresets.BiomeLabel(stage.Biome) + "“ (Etappe " + (stage.Slot + 1) + "). Eigene Bauten ziehen beim Umzug nicht mit.",
                        "This map still sits on “" + ScatterPresets.BiomeLabel(stage.Biome) + "” (stage " + (stage.Slot + 1) + "). Your builds don’t move along."),
                    St(F.Body, 12, Ws.PaperInk, TextAnchor.MiddleLeft, true, false));
                // Moving uses the same ApplySingle("Shore", "naked") call as picking the empty
                // mode on a fresh plan. The label above says own builds do not come along.
                if (Button(new Rect(box.xMax - 250, box.y + 80, 230, 32),
                    Loc.Tr("Auf Etappe 1 umziehen", "Move to stage 1"), Btn.Secondary, Icon.ChevR, true, 13))
                    Later(() => ApplySingle("Shore", "naked"));
            }
            return hBox;
        }

        /// <summary>Ascent builder: the stage range across the five biomes, one card per stage, and the ending.</summary>
        private float AscentEditor(float x, float y, float w)
        {
            float yStart = y;
            BaseSpec b = _plan.Base;
            // start and end are stage indices 0 to 4 across the five biomes.
            int start = PlanStart(b), end = PlanEnd(b);
            y += SectionTitle(x, y, w, Loc.Tr("Welche Etappen?", "Which stages?"),
                Loc.Tr("wie viele Biome, von wo bis wo", "how many biomes, from where to where")) + 10;
            // Builds five labels such as "1  " plus the biome label of that slot, shared by the
            // From and To rows.
            var names = Enumerable.Range(0, 5).Select(i =>
                (i + 1) + "  " + ScatterPresets.BiomeLabel(BiomeAt(b, i))).ToList();
            Label(new Rect(x, y, 60, 38), Loc.Tr("Von", "From"), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, true));
            int from = Segmented(new Rect(x + 60, y, w - 60, 38), names, start);
            // Picking a new start keeps the end at least as high. For example, with an end of 2
            // and a pick of 3, the range becomes 3..3.
            if (from >= 0) Later(() => ApplyRange(from, Mathf.Max(from, PlanEnd(b))));
            y += 46;
            Label(new Rect(x, y, 60, 38), Loc.Tr("Bis", "To"), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, true));
            // End segments before the current start are disabled, so the end cannot be set below
            // the start here.
            int to = Segmented(new Rect(x + 60, y, w - 60, 38), names, end, i => i >= start);
            // Reads PlanStart again when the queued action runs instead of reusing the drawn start
            // value.
            if (to >= 0) Later(() => ApplyRange(PlanStart(b), to));
            y += 46;
            var stages = Stages(b);
            int count = stages.Count;
            Label(new Rect(x + 60, y, w - 60, 22), Loc.Tr("= " + count + " Etappen · Presets: ", "= " + count + " stages · presets: "), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            // The preset chips begin 8 pixels after the measured width of the stage-count text, in
            // either language.
            float px = x + 60 + Measure(St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, false, false), Loc.Tr("= " + count + " Etappen · Presets: ", "= " + count + " stages · presets: ")) + 8;
            // Each preset is a fixed start/end pair. Its chip is shown selected only when the
            // current range matches both values exactly.
            foreach (var (label, s0, s1) in new (string, int, int)[]
            {
                (Loc.Tr("Ganzer Berg", "Whole mountain"), 0, 4), (Loc.Tr("Strand → Alpin", "Beach → alpine"), 0, 2),
                (Loc.Tr("Nur Mitte", "Middle only"), 1, 3), (Loc.Tr("Zwei Biome", "Two biomes"), 0, 1)})
            {
                float cw2 = ChipWidth(label, false);
                if (Chip(new Rect(px, y - 1, cw2, 24), label, start == s0 && end == s1))
                { int ss = s0, ee = s1; Later(() => ApplyRange(ss, ee)); }
                px += cw2 + 6;
            }
            y += 40;
            // Copies get no card of their own; StageCard lists them as stopovers under the stage
            // they copy.
            var real = stages.Where(st => !st.Copy).ToList();
            // Cards need about 290 pixels plus a 14-pixel gap. For w = 930, (930 + 14) / 304
            // floors to 3 columns, each (930 - 28) / 3 ≈ 300.7 wide. The column count is capped at
            // the number of cards.
            int per = Mathf.Clamp(Mathf.FloorToInt((w + 14) / 304f), 1, real.Count);
            float sw = (w - 14 * (per - 1)) / per;
            float top = y;
            for (int i = 0; i < real.Count; i++)
            {
                int col = i % per;
                // At the start of each new row, top moves down by the tallest card of the previous
                // row. Heights come from _boxH under "stage" plus the key, with 300 assumed until
                // a height is stored.
                if (col == 0 && i > 0)
                {
                    float rowH = 0f;
                    for (int j = i - per; j < i; j++)
                        rowH = Mathf.Max(rowH, _boxH.TryGetValue("stage" + real[j].Key, out float bh) ? bh : 300f);
                    top += rowH + 14;
                }
                // The badge number is the card's position in the full stage list, copies included,
                // plus one.
                StageCard(x + col * (sw + 14), top, sw, real[i],
                    stages.FindIndex(s => s.Key == real[i].Key) + 1);
            }
            float lastH = 0f;
            // Finds the first index of the last row. For example, 5 cards at 3 per row give (5 -
            // 1) / 3 * 3 = 3, so indices 3 and 4 set the last row's height.
            for (int j = (real.Count - 1) / per * per; j < real.Count; j++)
                lastH = Mathf.Max(lastH, _boxH.TryGetValue("stage" + real[j].Key, out float bh) ? bh : 300f);
            y = top + lastH + 22;
            Label(new Rect(x, y, 200, 26), Loc.Tr("Für alle übernehmen:", "Apply to all:"), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft, false, false));
            float ax = x + 150;
            foreach (string m in IslandModes)
            {
                string label = ModeTitle(m);
                float cw2 = ChipWidth(label, true);
                if (Chip(new Rect(ax, y, cw2, 26), label, false, null, ModeIcon(m)))
                {
                    string mo = m;
                    Later(() =>
                    {
                        // Apply-to-all runs over Stages(b) when the action executes, so copies
                        // receive the mode as well.
                        foreach (var st in Stages(b)) SetMode(b, st.Key, mo);
                        _planDirty = true;
                    });
                }
                ax += cw2 + 6;
            }
            y += 46;
            y += SectionTitle(x, y, w, Loc.Tr("Wie endet die Karte?", "How does the map end?")) + 10;
            y += EndingCards(x, y, w) + 10;
            return y - yStart;
        }

        private void StageCard(float x, float y, float w, Stage st, int number)
        {
            BaseSpec b = _plan.Base;
            // The same "stage" plus key string names the box for BoxBg and BoxEnd, and
            // AscentEditor uses it to look up heights in _boxH.
            string key = "stage" + st.Key;
            float yStart = y;
            BoxBg(key, x, y, w, Ws.Card, 12);
            Color acc = StageColor(st);
            Rect head = new Rect(x, y, w, 52f);
            // The tinted header is drawn only during repaint. The radius vector rounds just the
            // two top corners so the tint blends into the card.
            if (Repaint)
                GUI.DrawTexture(head, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    new Color(acc.r, acc.g, acc.b, .28f), Vector4.zero, new Vector4(12, 12, 0, 0));
            Rect nb = new Rect(x + 14, y + 11, 30, 30f);
            Fill(nb, acc, 15);
            Label(nb, number.ToString(), St(F.Title, 15, new Color(.1f, .07f, .05f), TextAnchor.MiddleCenter, false, false));
            // The stage name goes through TerminalText.Esc before it is shown.
            Label(new Rect(x + 54, y, w - 70, 52), TerminalText.Esc(st.Name), St(F.Title, 18, Ws.Text, TextAnchor.MiddleLeft, false, false));
            y += 62;
            float ix = x + 16, iw = w - 32;

            // Biome: a segmented row instead of a dropdown
            string[] choices = SlotChoices[st.Slot];
            // The biome row appears only when the slot has more than one choice and the stage is
            // not in an empty mode.
            if (choices.Length > 1 && !NativeStripper.IsNaked(st.Mode))
            {
                Caps(new Rect(ix, y, iw, 16), Loc.Tr("Biom", "Biome"));
                y += 20;
                // -1 when the stage's biome is not among the slot's choices, leaving no segment
                // highlighted.
                int idx = Array.IndexOf(choices, st.Biome);
                int pick = Segmented(new Rect(ix, y, iw, 32), choices.Select(ScatterPresets.BiomeLabel).ToList(), idx);
                if (pick >= 0)
                {
                    string bio = choices[pick];
                    int slot = st.Slot;
                    Later(() => { BiomePlan.SetBiome(b, slot, bio); _planDirty = true; });
                }
                y += 42;
                // Slots 3 and 4 are linked through PartnerOf. Slot 3 notes which biome must follow
                // it, and slot 4 notes which biome it belongs after.
                if (st.Slot >= 3)
                {
                    string partner = ScatterPresets.BiomeLabel(BiomePlan.PartnerOf(st.Biome));
                    string forced = st.Slot == 3
                        ? Loc.Tr("danach fest: " + partner, "always followed by: " + partner)
                        : Loc.Tr("gehört fest zu: " + partner, "always comes after: " + partner);
                    Label(new Rect(ix, y - 6, iw, 18), forced, St(F.Hand, 14, Ws.Faint, TextAnchor.MiddleLeft, false, false));
                    y += 16;
                }
            }

            // Island
            Caps(new Rect(ix, y, iw, 16), Loc.Tr("Insel", "Island"));
            y += 20;
            // The width is split into four buttons with three 6-pixel gaps, (iw - 18) / 4 each.
            float ccw = (iw - 18) / 4f;
            for (int i = 0; i < IslandModes.Length; i++)
            {
                string m = IslandModes[i];
                Rect r = new Rect(ix + i * (ccw + 6), y, ccw, 50);
                bool on = st.Mode == m, hot = Hot(r);
                Fill(r, on ? Ws.Accent : (hot ? Ws.ButtonHover : Ws.Button), 8);
                IconAt(new Rect(r.center.x - 9, r.y + 7, Gap, Gap), ModeIcon(m), on ? Ws.Ink : Ws.Text);
                Label(new Rect(r.x, r.y + 28, r.width, Gap), ModeTitle(m), St(F.Body, 10, on ? Ws.Ink : Ws.Muted, TextAnchor.MiddleCenter, false, on));
                if (!on && Click(r))
                {
                    string key2 = st.Key, mo = m;
                    Later(() => { SetMode(b, key2, mo); _planDirty = true; });
                }
            }
            y += 56;
            // The blurb height is measured with word wrap at the inner width so the card grows to
            // fit the text.
            float hBlurb = Height(St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false), ModeBlurb(st.Mode), iw);
            Label(new Rect(ix, y, iw, hBlurb), ModeBlurb(st.Mode), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false));
            y += hBlurb + 12;

            // Stopovers: listed in the stage colour, then an add button
            var copiesHere = b.Copies.Where(cp => cp != null && string.Equals(cp.Of, st.Key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (copiesHere.Count > 0)
            {
                Caps(new Rect(ix, y, iw, 16), Loc.Tr("Zwischenstationen", "Stopovers"));
                y += 20;
                foreach (var cp in copiesHere)
                {
                    // cur stays null when the copy has no custom name; the field then starts
                    // empty.
                    b.SegmentNames.TryGetValue(cp.Key ?? "", out string cur);
                    Fill(new Rect(ix, y + 10, 12, 12), Color.Lerp(acc, Color.white, .35f),
                        6);
                    string v2 = Field(new Rect(ix + 20, y, iw - 58, 32), cur ?? "", "cp_" + cp.Key,
                        Loc.Tr(ScatterPresets.BiomeLabel(st.Biome) + " (Kopie)", ScatterPresets.BiomeLabel(st.Biome) + " (copy)"), Icon.None, 13);
                    // Name edits are written straight into SegmentNames, not queued. Clearing the
                    // field removes the entry so no custom name remains.
                    if (v2 != (cur ?? ""))
                    {
                        if (string.IsNullOrWhiteSpace(v2)) b.SegmentNames.Remove(cp.Key);
                        else b.SegmentNames[cp.Key] = v2;
                        _planDirty = true;
                    }
                    if (IconButton(new Rect(ix + iw - 32, y, 32, 32), Icon.Cross, Btn.Ghost, false))
                    { CopySpec spec = cp; Later(() => { RemoveCopySpec(b, spec); _planDirty = true; }); }
                    y += 38;
                }
                y += 4;
            }
            // The last stage (slot 4) gets no button to add a stopover.
            if (st.Slot < 4)
            {
                if (Button(new Rect(ix, y, iw, 32), Loc.Tr("Zwischenstation hinzufügen", "Add stopover"), Btn.Ghost, Icon.Plus, true, 13))
                { int slot = st.Slot; Later(() => AddCopy(slot)); }
                y += 38;
            }

            // Stage extras
            y += StageExtras(ix, y, iw, st, true);
            y += 10;
            // Closes the box from yStart to the final y so the card background covers everything
            // drawn inside it.
            BoxEnd(key, yStart, y);
        }
    }
}
