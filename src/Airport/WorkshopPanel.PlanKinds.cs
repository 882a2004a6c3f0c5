/*
 * Helpers that switch a map plan between four kinds (single area, multi-biome ascent, whole
 * island, expedition biome) and draw the cards, biome tiles and route preview used to choose them.
 * The plan's BaseSpec addresses segments by slot 0–4 through NativeStripper.SegmentName. It keeps
 * per-segment modes, copies and per-key moves, names and fog in dictionaries that must stay in
 * step. EnsurePlan fills any missing collections, NormalizePlan reconciles "off" markers and
 * copies with the start/end range, and the Apply methods rewrite _plan.Base directly and set
 * _planDirty. Clicks on cards and tiles hand the chosen value to Later instead of invoking the
 * callback mid-draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Compares the key case-insensitively against the five segment slot names and returns the
        /// matching slot, or -1 when none matches.
        /// </summary>
        private static int SlotOfKey(string key)
        {
            for (int i = 0; i < 5; i++)
                if (string.Equals(NativeStripper.SegmentName(i), key, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// The default arm labels Island and any other kind not listed.
        /// </summary>
        private static string KindLabel(MapKind k) => k switch
        {
            MapKind.Biome => Loc.Tr("Biom", BiomeCat),
            MapKind.Ascent => Loc.Tr("Aufstieg", "Ascent"),
            MapKind.Single => Loc.Tr("Eine Karte", "Single map"),
            _ => Loc.Tr("Original-Insel", "Original island"),
        };

        /// <summary>
        /// When BiomeRules.Box has no value the dimensions are left out. A box of (40, 30, 50)
        /// appends " · 40 × 30 × 50 m". The size text is escaped before it is joined.
        /// </summary>
        private static string BiomeKindLine(WorkshopLibrary.Entry e)
        {
            var box = BiomeRules.Box(e.BiomeSize);
            string dims = box.HasValue ? $" · {box.Value.x:0} × {box.Value.y:0} × {box.Value.z:0} m" : "";
            return Loc.Tr("Biom für Expeditionen · Größe ", "Biome for expeditions · size ") + TerminalText.Esc(e.BiomeSize) + dims;
        }

        /// <summary>
        /// Stages in a naked mode share one fixed colour whatever their biome.
        /// </summary>
        private static Color StageColor(Stage st)
            => NativeStripper.IsNaked(st.Mode) ? NakedColor : BiomeColor(st.Biome);

        /// <summary>
        /// Creates the Base and every collection the other helpers index without null checks.
        /// Calling it again changes nothing once they exist, except that a biome array shorter than
        /// four entries is replaced by the default four.
        /// </summary>
        private static void EnsurePlan(PeakMap map)
        {
            BaseSpec b = map.Base ?? (map.Base = new BaseSpec());
            if (b.Biomes == null || b.Biomes.Length < 4)
                b.Biomes = new[] { "Shore", "Tropics", "Alpine", "Volcano" };
            b.Segments ??= new Dictionary<string, string>();
            b.SegmentNames ??= new Dictionary<string, string>();
            b.Fog ??= new Dictionary<string, FogSpec>();
            b.Copies ??= new List<CopySpec>();
            b.SegmentMoves ??= new Dictionary<string, SegmentMove>();
        }

        /// <summary>
        /// Expects EnsurePlan to have run, since Base and its dictionaries are dereferenced
        /// directly.
        /// </summary>
        private static void NormalizePlan(PeakMap map)
        {
            BaseSpec b = map.Base!;
            int start = PlanStart(b), end = PlanEnd(b);
            // An inverted range collapses to the start slot: start 3, end 1 becomes 3..3. A slot
            // above 3 is stored as -1, the same encoding used for an end at slot 4 everywhere
            // else.
            if (end < start) { end = start; b.EndSegment = end <= 3 ? end : -1; }

            for (int i = 0; i < 5; i++)
            {
                string key = NativeStripper.SegmentName(i);
                bool active = i >= start && i <= end;
                // Only the literal "off" counts as removed; any other stored mode is treated as
                // present.
                bool removed = b.Segments.TryGetValue(key, out string? mode) && mode == "off";
                // An inactive slot is marked "off" even if it held another mode, overwriting that
                // mode. A slot that re-enters the range loses only the "off" marker.
                if (!active && !removed) b.Segments[key] = "off";
                else if (active && removed) b.Segments.Remove(key);
                if (!active)
                {
                    // The matches are copied with ToList because RemoveCopySpec removes from
                    // b.Copies, which cannot change while it is being enumerated.
                    foreach (var c in b.Copies.Where(c => c != null && string.Equals(c.Of, key, StringComparison.OrdinalIgnoreCase)).ToList())
                        RemoveCopySpec(b, c);
                }
            }
            // Copies saved without a key get one here, so later per-key dictionary entries have
            // something to attach to.
            foreach (var c in b.Copies)
                if (c != null && string.IsNullOrWhiteSpace(c.Key)) c.Key = SegmentChain.NextKey(map, c.Of);
        }

        /// <summary>
        /// A mode equal to the default is stored by absence. With StripNative empty the default is
        /// "none": setting "none" removes the key, while setting "props" stores it.
        /// </summary>
        private static void SetMode(BaseSpec b, string key, string mode)
        {
            string def = string.IsNullOrEmpty(b.StripNative) ? "none" : b.StripNative!;
            if (mode == def) b.Segments.Remove(key);
            else b.Segments[key] = mode;
        }

        private static void RemoveCopySpec(BaseSpec b, CopySpec spec)
        {
            // The copy's moves, names, modes and fog live in separate dictionaries under its key,
            // so all of them are cleared with it. A key-less copy owns no such entries.
            b.Copies.Remove(spec);
            if (string.IsNullOrEmpty(spec.Key)) return;
            b.SegmentMoves.Remove(spec.Key);
            b.SegmentNames.Remove(spec.Key);
            b.Segments.Remove(spec.Key);
            b.Fog.Remove(spec.Key);
        }

        private void AddCopy(int slot)
        {
            var b = _plan!.Base!;
            string of = NativeStripper.SegmentName(slot);
            var spec = new CopySpec { Of = of, Key = SegmentChain.NextKey(_plan!, of) };
            b.Copies.Add(spec);
            // The count includes the copy just added, so the first copy of a slot is offset by
            // CopySpacing along x and the second by twice that. Copies of one source therefore
            // line up without overlapping.
            int n = b.Copies.Count(c => string.Equals(c.Of, of, StringComparison.OrdinalIgnoreCase));
            b.SegmentMoves[spec.Key] = new SegmentMove { Offset = new[] { CopySpacing * n, 0f, 0f }, Yaw = 0f };
            // Fog is written on the source slot, not on the copy key. A missing or null entry
            // becomes explicitly disabled, and an entry with Enabled unset is set to false. An
            // explicit true or false is left alone.
            if (!b.Fog.TryGetValue(of, out var fog) || fog == null) b.Fog[of] = new FogSpec { Enabled = false };
            else if (!fog.Enabled.HasValue) fog.Enabled = false;
            _planDirty = true;
        }

        /// <summary>
        /// Reduces the plan to one slot holding the given biome with the given mode and no copies.
        /// </summary>
        private void ApplySingle(string biome, string mode)
        {
            var b = _plan!.Base!;
            int slot = SlotOf(biome);
            BiomePlan.SetBiome(b, slot, biome);
            foreach (var c in b.Copies.ToList()) RemoveCopySpec(b, c);
            b.StartSegment = slot;
            b.EndSegment = slot <= 3 ? slot : -1;
            // All five base modes are cleared first so no earlier "off" or other mode survives on
            // neighbouring slots. SetMode then stores the chosen mode only if it differs from the
            // default.
            for (int i = 0; i < 5; i++) b.Segments.Remove(NativeStripper.SegmentName(i));
            SetMode(b, NativeStripper.SegmentName(slot), mode);
            _planDirty = true;
        }

        /// <summary>
        /// Start 0 with end -1 spans every slot. Clearing every base mode leaves each segment on
        /// the default, which is how the whole island comes back unchanged.
        /// </summary>
        private void ApplyIsland()
        {
            var b = _plan!.Base!;
            foreach (var c in b.Copies.ToList()) RemoveCopySpec(b, c);
            b.StartSegment = 0;
            b.EndSegment = -1;
            for (int i = 0; i < 5; i++) b.Segments.Remove(NativeStripper.SegmentName(i));
            _planDirty = true;
        }

        /// <summary>
        /// Clamping end to at least start means ApplyRange(3, 1) yields 3..3 and ApplyRange(-2, 9)
        /// yields 0..4, stored as end -1.
        /// </summary>
        private void ApplyRange(int start, int end)
        {
            var b = _plan!.Base!;
            start = Mathf.Clamp(start, 0, 4);
            end = Mathf.Clamp(end, start, 4);
            b.StartSegment = start;
            b.EndSegment = end <= 3 ? end : -1;
            for (int i = 0; i < 5; i++)
            {
                string k = NativeStripper.SegmentName(i);
                // Only "off" markers are cleared, so modes chosen for slots inside the new range
                // and existing copies are kept. NormalizePlan re-marks slots outside the range.
                if (b.Segments.TryGetValue(k, out string? m) && m == "off") b.Segments.Remove(k);
            }
            _planDirty = true;
        }

        private void SwitchKind(MapKind kind)
        {
            if (_plan == null) return;
            // Switching to Biome records the kind only and leaves the plan data untouched.
            if (kind == MapKind.Biome) { _planKind = kind; return; }

            var b = _plan.Base!;
            var stages = Stages(b);
            if (kind == MapKind.Single)
            {
                var first = stages.FirstOrDefault();
                string biome = first?.Biome ?? "Shore";
                // The first stage's mode is kept only when the plan is already Single. Coming from
                // another kind the area starts as a blank slate ("all"). Without any stages the
                // biome falls back to Shore.
                ApplySingle(biome, _planKind == MapKind.Single && first != null ? first.Mode : "all");
            }
            else if (kind == MapKind.Island) { ApplyIsland(); }
            else
            {
                // The remaining branch handles Ascent. Staying on Ascent changes nothing.
                int start = PlanStart(b), end = PlanEnd(b);
                if (_planKind != MapKind.Ascent)
                {
                    // A one-slot plan widens to three slots. Slot 3 becomes 2..4, and slot 0
                    // becomes 0..2.
                    if (start == end) { start = Mathf.Min(start, 2); end = Mathf.Min(4, start + 2); }
                    // Leaving Island always resets to slots 0..2. This runs after the widening
                    // above and overrides it.
                    if (_planKind == MapKind.Island) { start = 0; end = 2; }
                    ApplyRange(start, end);
                }
            }
            // Assigned last because the branches above compare against the previous kind.
            _planKind = kind;
        }

        /// <summary>
        /// Unknown biome names get an empty blurb.
        /// </summary>
        private static string BiomeBlurb(string biome) => biome switch
        {
            "Shore" => Loc.Tr("Strand mit Flugzeugwrack, Palmen und Klippen.", "Beach with the plane wreck, palms and cliffs."),
            "Tropics" => Loc.Tr("Dichter Dschungel, Ranken und Hängebrücken.", "Dense jungle, vines and rope bridges."),
            "Roots" => Loc.Tr("Riesige Wurzeln und dunkler Wald.", "Giant roots and a dark forest."),
            "Alpine" => Loc.Tr("Schnee, Eis und Schneesturm.", "Snow, ice and blizzards."),
            "Mesa" => Loc.Tr("Wüste, Tafelberge und sengende Sonne.", "Desert, mesas and scorching sun."),
            "Volcano" => Loc.Tr("Caldera mit Lava, Asche und Glut – danach kommt immer der Kiln.", "Caldera with lava, ash and embers – always followed by the Kiln."),
            "Swamp" => Loc.Tr("Sumpf mit Nebel und Gift – danach kommt immer die Citadel.", "Swamp with fog and poison – always followed by the Citadel."),
            "Kiln" => Loc.Tr("Der Gipfel im Inneren des Vulkans – gehört fest zur Caldera.", "The summit inside the volcano – always comes after the Caldera."),
            "Citadel" => Loc.Tr("Die Tempelfestung über dem Sumpf, der Nebel steigt – gehört fest zum Sumpf.", "The temple fortress above the swamp, the gloom rises – always comes after the Swamp."),
            _ => ""
        };
        /// <summary>
        /// Any mode not listed, including "none", is shown as the unchanged original.
        /// </summary>
        private static string ModeTitle(string mode) => mode switch
        {
            "props" => Loc.Tr("Ohne Streu", "No scatter"),
            "all" => Loc.Tr("Leeres Blatt", "Blank slate"),
            "naked" => Loc.Tr("Nackt", "Bare"),
            _ => "Original"
        };
        private static string ModeBlurb(string mode) => mode switch
        {
            "props" => Loc.Tr("Gelände bleibt, Bäume, Felsen und Pilze verschwinden.", "Terrain stays; trees, rocks and mushrooms are gone."),
            "all" => Loc.Tr("Nur Start- und Zielplateau bleiben – du baust alles selbst.", "Only the start and goal plateaus stay – you build everything."),
            "naked" => Loc.Tr("Komplett leer: kein Biom, kein Boden, kein Wetter, kein Lagerfeuer – alles setzt du selbst.", "Completely empty: no biome, no ground, no weather, no campfire – you place everything."),
            _ => Loc.Tr("Die Insel bleibt, wie das Spiel sie baut.", "The island stays as the game builds it.")
        };
        private static Icon ModeIcon(string mode) => mode switch
        {
            "props" => Icon.Mountain,
            "all" => Icon.Grid,
            "naked" => Icon.Flame,
            _ => Icon.Layers
        };
        /// <summary>
        /// Draws the stages as numbered dots on a line. Compact mode is a small left-aligned strip,
        /// and full mode is centred with links, mode titles and start/goal captions.
        /// </summary>
        private void DrawRoute(Rect r, BaseSpec b, bool compact)
        {
            var stages = Stages(b);
            int n = stages.Count;
            if (n == 0) return;
            b = b ?? new BaseSpec();
            float d = compact ? 22f : 40f;
            // Spacing is capped at 96 or 190 px. At width 800 with four stages, (800−40)/3 ≈ 253
            // is capped to 190, giving a total of 3·190+40 = 610 px centred in the rect.
            float step = n > 1 ? Mathf.Min((r.width - d) / (n - 1), compact ? 96f : 190f) : 0f;
            float total = (n - 1) * step + d;
            float x = compact ? r.x : r.x + (r.width - total) * 0.5f;
            float y = r.y + (compact ? 12f : 42f);
            // The connecting bar runs from the first dot centre to the last, so it is drawn only
            // when there are at least two stages.
            if (n > 1) Fill(new Rect(x + d * 0.5f, y - 1.5f, (n - 1) * step, 3f), Ws.Line, 1.5f);
            bool nadir = string.Equals(b.EndMode, "nadir", StringComparison.OrdinalIgnoreCase);
            for (int i = 0; i < n; i++)
            {
                Stage st = stages[i];
                float cx = x + d * 0.5f + i * step;
                // Flame link markers sit halfway between neighbouring dots in full mode, and only
                // when there is more than 70 px between them.
                if (i < n - 1 && !compact && step > 70f)
                {
                    var link = new Rect(cx + step * 0.5f - 10, y - 10, 20, 20);
                    Fill(new Rect(link.x - 3, link.y - 3, 26, 26), Ws.Panel, 13);
                    IconAt(link, Icon.Flame, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.85f));
                }
                // Copied stages are drawn at 78% of the dot size. The fill behind each dot adds a
                // 3 px ring in the background colour so the connecting bar appears to stop at the
                // dot.
                float size = st.Copy ? d * 0.78f : d;
                var dot = new Rect(cx - size * 0.5f, y - size * 0.5f, size, size);
                Fill(new Rect(dot.x - 3, dot.y - 3, dot.width + 6, dot.height + 6), compact ? Ws.Panel : Ws.Window, (size + 6) * 0.5f);
                Fill(dot, StageColor(st), size * 0.5f);
                Label(dot, (i + 1).ToString(), St(F.Title, compact ? 12 : 18, new Color(0.1f, 0.07f, 0.05f), TextAnchor.MiddleCenter));
                // Compact routes skip names once stages are closer than 64 px. The name box is at
                // least d+30 wide, so it may overlap its neighbours.
                if (!compact || step >= 64f)
                {
                    float tw = Mathf.Max(step, d + 30f);
                    Label(new Rect(cx - tw * 0.5f, y + size * 0.5f + (compact ? 3f : 8f), tw, Gap), TerminalText.Esc(Clip(st.Name, compact ? 12 : 22)),
                        St(F.Body, compact ? 11 : 13, Ws.Text, TextAnchor.MiddleCenter, false, !compact));
                    if (!compact) Label(new Rect(cx - tw * 0.5f, y + size * 0.5f + 27f, tw, 16), ModeTitle(st.Mode), St(F.Body, 11, Ws.Faint, TextAnchor.MiddleCenter));
                }
            }
            if (!compact)
            {
                // ey is the x coordinate of the last dot's centre, where the goal caption is
                // anchored.
                float ey = x + d * 0.5f + (n - 1) * step;
                // A plan ending at slot 4 shows the summit. Otherwise EndMode "nadir" selects
                // NADIR, and any other value shows the helicopter goal.
                string goal = PlanEnd(b) == 4 ? Loc.Tr("GIPFEL", "SUMMIT") : nadir ? "NADIR" : Loc.Tr("ZIEL · HELI", "GOAL · HELI");
                if (n == 1)
                {
                    // With a single stage, start and goal would overlap, so one centred "START →
                    // goal" caption is drawn with rich-text colours and the method returns.
                    Label(new Rect(ey - 110, y - d * 0.5f - 34, 220, 20), Loc.Tr("START", "START") + "  <color=#" + ColorUtility.ToHtmlStringRGB(Ws.Faint) + ">→</color>  <color=#" + ColorUtility.ToHtmlStringRGB(Ws.Accent) + ">" + goal + "</color>", St(F.Body, 11, Ws.Muted, TextAnchor.MiddleCenter, false, true));
                    return;
                }
                Label(new Rect(x - 40, y - d * 0.5f - 34, d + 80, 20), Loc.Tr("START", "START"), St(F.Body, 11, Ws.Muted, TextAnchor.MiddleCenter, false, true));
                Label(new Rect(ey - 60, y - d * 0.5f - 34, 120, 20), goal, St(F.Body, 11, Ws.Accent, TextAnchor.MiddleCenter, false, true));
            }
        }

        /// <summary>
        /// Lays out one card per kind across width w and returns the fixed card height h for the
        /// caller's layout. The Biome card appears only when withBiome is set.
        /// </summary>
        private float KindCards(float x, float y, float w, MapKind current, bool chosen, Action<MapKind> pick, float h = 290f, bool withBiome = false)
        {
            MapKind[] kinds = withBiome ? new[] { MapKind.Single, MapKind.Ascent, MapKind.Island, MapKind.Biome } : new[] { MapKind.Single, MapKind.Ascent, MapKind.Island };
            int n = kinds.Length;
            // For example, with w = 900, three cards and a gap of 18, each card is (900−36)/3 =
            // 288 wide.
            float cw = (w - Gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
            {
                MapKind k = kinds[i];
                var r = new Rect(x + i * (cw + Gap), y, cw, h);
                bool hot = Hot(r);
                // No card is highlighted until chosen is true, even if current already holds a
                // kind.
                bool on = chosen && k == current;
                // Hovered cards are drawn 3 px higher with a deeper shadow. Click is still tested
                // on the unlifted rect r, so the hit area does not move.
                var lifted = hot ? new Rect(r.x, r.y - 3, r.width, r.height) : r;
                Shadow(lifted, 14, hot ? 1.8f : 1f, hot ? 8f : 4f);
                Fill(lifted, hot || on ? Ws.CardHover : Ws.Card, 14);
                var art = new Rect(lifted.x + 14, lifted.y + 14, lifted.width - 28, Mathf.Round(h * 0.46f));
                KindArt(art, k);
                float ty = art.yMax + 16f;
                Label(new Rect(lifted.x + 22, ty, lifted.width - 44, 30), KindLabel(k).ToUpperInvariant(), St(F.Title, 22, on ? Ws.Accent : Ws.Text));
                ty += 34f;
                string desc = k switch
                {
                    MapKind.Biome => Loc.Tr("Eine Etappe für Expeditionen: fester Bau-Kasten, Start- und Zielplattform mit Lagerfeuer.", "One stage for expeditions: a fixed build box, start and goal platform with a campfire."),
                    MapKind.Ascent => Loc.Tr("Mehrere Biome hintereinander wie im Spiel – Lagerfeuer verbinden die Etappen.", "Several biomes in a row like the game – campfires link the stages."),
                    MapKind.Single => Loc.Tr("Ein einziges Gebiet mit einem Biom. Du baust darauf, was du willst.", "A single area with one biome. Build whatever you like on it."),
                    _ => Loc.Tr("Die ganze Insel, wie das Spiel sie baut. Du setzt nur Eigenes dazu.", "The whole island as the game builds it. You only add your own things.")
                };
                Label(new Rect(lifted.x + 22, ty, lifted.width - 44, 44), desc, St(F.Body, 13, Ws.Muted, TextAnchor.UpperLeft, true));
                string meta = k switch
                {
                    MapKind.Biome => Loc.Tr("Expeditionen · Biom-Kette", "expeditions · biome chain"),
                    MapKind.Ascent => Loc.Tr("eigene Kletter-Route · Marathon", "custom climbing route · marathon"),
                    MapKind.Single => Loc.Tr("Arena · Parkour · Minispiel", "Arena · parkour · minigame"),
                    _ => Loc.Tr("Schatzsuche · Deko · Mods testen", "treasure hunt · decor · testing")
                };
                Label(new Rect(lifted.x + 22, lifted.yMax - 34, lifted.width - 44, 22), meta, St(F.Hand, 16, Ws.Accent));
                if (on)
                {
                    Stroke(lifted, Ws.Accent, 2f, 14);
                    var badge = new Rect(lifted.xMax - 40, lifted.y + 22, 26, 26);
                    Fill(badge, Ws.Accent, 13);
                    IconAt(new Rect(badge.x + 5, badge.y + 5, 16, 16), Icon.Check, Ws.Ink);
                }
                else if (hot) Stroke(lifted, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.5f), 1.5f, 14);
                // The kind is copied to a local before being captured so the deferred callback
                // receives this card's value.
                if (Click(r)) { var pk = k; Later(() => pick(pk)); }
            }
            return h;
        }

        /// <summary>
        /// Paints a small scene per kind: sky, a sand gradient and a sun, then kind-specific
        /// mountains, flags and flames.
        /// </summary>
        private void KindArt(Rect r, MapKind k)
        {
            Fill(r, new Color(0.4f, 0.62f, 0.86f), 10);
            // The rounded gradient texture is drawn only when Repaint is true, so other GUI events
            // skip this draw.
            if (Repaint) GUI.DrawTexture(new Rect(r.x, r.y + r.height * 0.45f, r.width, r.height * 0.55f), FadeUp, ScaleMode.StretchToFill, true, 0, new Color(0.98f, 0.86f, 0.66f, 0.8f), Vector4.zero, new Vector4(0, 0, 10, 10));
            Tex(new Rect(r.xMax - r.height * 0.55f, r.y + 8, r.height * 0.4f, r.height * 0.4f), Radial, new Color(1f, 0.96f, 0.8f, 0.9f));
            float ground = r.yMax - 6;
            if (k == MapKind.Single)
            {
                float h = r.height * 0.8f;
                IconAt(new Rect(r.center.x - h * 0.6f, ground - h, h * 1.2f, h), Icon.Mountain, BiomeColor("Tropics") * 0.9f);
                Fill(new Rect(r.x + 10, ground - 8, r.width - 20, 6), new Color(0.95f, 0.82f, 0.48f), 3);
                IconAt(new Rect(r.center.x - 8, ground - h * 0.5f, 16, 16), Icon.Flag, Color.white);
            }
            else if (k == MapKind.Ascent)
            {
                string[] biomes = { "Shore", "Tropics", "Alpine", "Volcano" };
                float bw = r.width / 4.4f;
                for (int i = 0; i < 4; i++)
                {
                    // The four peaks grow from 35% to 86% of the art height in steps of 17%. Each
                    // is 1.3 slot widths wide, so neighbours overlap, and flames sit between the
                    // first three and their successors.
                    float h = r.height * (0.35f + i * 0.17f);
                    var b = new Rect(r.x + 10 + i * bw, ground - h, bw * 1.3f, h);
                    IconAt(b, Icon.Mountain, BiomeColor(biomes[i]));
                    if (i < 3) IconAt(new Rect(b.x + bw * 0.9f, ground - 20, 16, 16), Icon.Flame, Ws.Accent);
                }
            }
            else if (k == MapKind.Biome)
            {
                // The Biome art shows an outlined build box with a low start platform flagged on
                // the left and a higher campfire platform on the right.
                var field = new Rect(r.x + Gap, r.y + 12, r.width - 36, r.height - Gap);
                Stroke(field, new Color(1f, 1f, 1f, 0.85f), 1.5f, 4);
                float ps = field.width * 0.2f;
                var port = new Rect(field.x + 8, field.yMax - field.height * 0.3f, ps, 6);
                var star = new Rect(field.xMax - 8 - ps, field.yMax - field.height * 0.72f, ps, 6);
                float th = field.height * 0.62f;
                IconAt(new Rect(field.center.x - th * 0.7f, field.yMax - th, th * 1.4f, th), Icon.Mountain, BiomeColor("Alpine"));
                Fill(port, new Color(0.75f, 0.75f, 0.78f), 2);
                Fill(star, new Color(0.55f, 0.47f, 0.4f), 2);
                IconAt(new Rect(star.center.x - 8, star.y - 17, 16, 16), Icon.Flame, Ws.Accent);
                IconAt(new Rect(port.center.x - 7, port.y - 16, 14, 14), Icon.Flag, Color.white);
            }
            else
            {
                // The island art stacks three overlapping mountains, the tallest with a snowcap,
                // over a sand strip.
                float h = r.height * 0.92f;
                IconAt(new Rect(r.center.x - h * 0.75f, ground - h * 0.62f, h * 0.9f, h * 0.62f), Icon.Mountain, BiomeColor("Tropics"));
                IconAt(new Rect(r.center.x - h * 0.1f, ground - h * 0.7f, h * 0.9f, h * 0.7f), Icon.Mountain, BiomeColor("Mesa"));
                var peak = new Rect(r.center.x - h * 0.55f, ground - h, h * 1.1f, h);
                IconAt(peak, Icon.Mountain, BiomeColor("Kiln"));
                IconAt(peak, Icon.Snowcap, Color.white);
                Fill(new Rect(r.x + 10, ground - 8, r.width - 20, 6), new Color(0.95f, 0.82f, 0.48f), 3);
            }
        }

        /// <summary>
        /// Draws a grid of biome tiles, defaulting to AllBiomes, and returns the grid height so the
        /// caller can place what follows.
        /// </summary>
        private float BiomeTiles(float x, float y, float w, string selected, Action<string> pick, IList<string>? biomes = null)
        {
            biomes = biomes ?? AllBiomes;
            // Columns are about 204 px each including the 14 px gap, clamped to between 2 and 8.
            // Width 900 gives floor(914/204) = 4 columns of (900−42)/4 = 214.5 px.
            int cols = Mathf.Clamp(Mathf.FloorToInt((w + 14) / 204f), 2, 8);
            float cw = (w - 14.0f * (cols - 1)) / cols, h = 150.0f;
            for (int i = 0; i < biomes.Count; i++)
            {
                string b = biomes[i];
                var r = new Rect(x + (i % cols) * (cw + 14.0f), y + (i / cols) * (h + 14.0f), cw, h);
                bool hot = Hot(r);
                bool on = b == selected;
                Color c = BiomeColor(b);
                Fill(r, hot || on ? Ws.CardHover : Ws.Card, 12);
                var art = new Rect(r.x + 8, r.y + 8, r.width - 16, 66);
                Fill(art, Color.Lerp(c, Color.white, 0.25f), 9);
                if (Repaint) GUI.DrawTexture(art, FadeUp, ScaleMode.StretchToFill, true, 0, c * 0.75f, Vector4.zero, new Vector4(9, 9, 9, 9));
                IconAt(new Rect(art.center.x - 42, art.yMax - 56, 84, 56), Icon.Mountain, Color.Lerp(c, Color.black, 0.35f));
                // Alpine and Kiln tiles add a snowcap over the mountain icon.
                if (b == "Alpine" || b == "Kiln") IconAt(new Rect(art.center.x - 42, art.yMax - 56, 84, 56), Icon.Snowcap, Color.white);
                Label(new Rect(r.x + 14, art.yMax + 8, r.width - 28, 24), ScatterPresets.BiomeLabel(b), St(F.Title, 18, on ? Ws.Accent : Ws.Text));
                Label(new Rect(r.x + 14, art.yMax + 32, r.width - 28, 36), BiomeBlurb(b), St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, true));
                if (on)
                {
                    Stroke(r, Ws.Accent, 2f, 12);
                    var check = new Rect(r.xMax - 30, r.y + 14, 22, 22);
                    Fill(check, Ws.Accent, 11);
                    IconAt(new Rect(check.x + 4, check.y + 4, 14, 14), Icon.Check, Ws.Ink);
                }
                else if (hot) Stroke(r, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, 0.5f), 1.5f, 12);
                // The biome name is copied to a local so the deferred pick receives this tile's
                // biome.
                if (Click(r)) { string id = b; Later(() => pick(id)); }
            }
            // The row count rounds up, and the trailing gap is dropped. For example, 9 biomes in 4
            // columns take 3 rows: 3·164 − 14 = 478.
            return (biomes.Count + cols - 1) / cols * (h + 14.0f) - 14.0f;
        }
    }
}
