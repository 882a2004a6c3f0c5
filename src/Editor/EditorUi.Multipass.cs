/*
 * Draws the multipass part of the map editor panel. It has a reachability check from the player to
 * the highest terrain piece, an openness and lighting section that shows sky-openness readings and
 * starts light bakes, and a segment plan that picks each segment's biome, island mode, chapter
 * title, start and ending. Every picker goes through MpChips, which lays chips out in wrapped rows
 * and runs the click callback only after all rows are drawn. Plan edits are either committed at
 * once or deferred with Later, and several display strings are cached in fields and rebuilt only
 * when their inputs change. MpRefreshMaps reloads the map list only during a Layout event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using Unity.Mathematics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Editor;

internal sealed partial class EditorUi
{
    // Ergebnis der Erreichbarkeitspruefung.
    private void MpCheckReach(PeakMap map)
    {
        var character = Character.localCharacter;
        // Both the local character and at least one terrain piece are needed: the character gives
        // the start point and the terrain list gives the goal.
        if (character == null || map.Terrain.Count == 0)
        {
            EditorSession.Say(Loc.Tr("Dafür braucht es den Spieler im Level und mindestens ein Geländestück.",
                "This needs the player in the level and at least one terrain piece."), 4f, error: true);
            return;
        }
        // Prueft das hoechste Stueck an seiner eigenen Oberkante.
        TerrainSpec goal = map.Terrain.OrderByDescending(t => t.Origin[1]).First();
        // The goal is the piece with the largest Origin[1]; OrderByDescending is stable, so on
        // equal heights the earliest piece in the list wins. The target point sits half a metre
        // above that origin, and the jump, climb and fall limits of 3, 12 and 8 are fixed here.
        var res = ReachValidator.Run(map, character.Center,
            TerrainBuilder.Vec(goal.Origin) + Vector3.up * 0.5f,
            jump: 3f, climb: 12f, fall: 8f);
        Plugin.Log.LogInfo($"[Forge/Reach] Start {character.Center}, {res.GroundNodes} Bodenpunkte, {res.Milliseconds} ms.");
        // Every German hint goes to the log, while only the first localized hint appears in the
        // on-screen message.
        foreach (var hint in res.HintsDe) Plugin.Log.LogInfo("[Forge/Reach] " + hint);
        string head = res.GoalReached
            ? Loc.Tr("Ziel „" + goal.Id + "“ erreichbar. ", "Goal “" + goal.Id + "” is reachable. ")
            : Loc.Tr("Ziel „" + goal.Id + "“ NICHT erreichbar. ", "Goal “" + goal.Id + "” is NOT reachable. ");
        string fields = Loc.Tr($"{res.ReachablePieces.Count} Stücke erreichbar, {res.UnreachablePieces.Count} nicht",
                               $"{res.ReachablePieces.Count} pieces reachable, {res.UnreachablePieces.Count} not");
        // With 3 hints this yields " (+2 more in the log)", with 0 or 1 hint it is empty, because
        // the first hint is already shown inline.
        string more = res.Hints.Count > 1 ? Loc.Tr($" (+{res.Hints.Count - 1} weitere im Log)", $" (+{res.Hints.Count - 1} more in the log)") : "";
        // The message uses the error flag and 12 seconds whether or not the goal was reached.
        EditorSession.Say(head + fields + (res.Hints.Count > 0 ? " – " + res.Hints[0] : "") + more, 12f, error: true);
    }

    // -------------------------------------------------------------- offenheit / licht

    private void DrawSkyBake(PeakMap map)
    {
        float openness = 0f;
        // openness stays 0 when there is no camera or the camera is outside the light volume;
        // inside then decides whether the header shows a number.
        bool inside = Camera != null && LightVolumeExtender.Openness(Camera.transform.position, out openness);
        // When the section is collapsed the method returns before EndSection, so EndSection is
        // only called for an opened section.
        if (!BeginSection("mp.open", Loc.Tr("Offenheit / Licht", "Openness / Lighting"),
                          inside ? UiNum(openness, "0.00") : null, defaultOpen: false, icon: IconId.Wind))
            return;

        // RefreshSky returns a message or null; on null the text explains the empty result,
        // depending on whether base.skyBake is on (no own terrain or no light volume) or off.
        if (Button(Loc.Tr("Offenheit & Nebel neu berechnen", "Recalculate openness & fog"),
                   Btn.Normal, IconId.Refresh,
                   Loc.Tr(
                       "Rechnet sofort neu, ohne die Karte neu zu bauen (rund eine Sekunde): Offenheit und das Lichtvolumen, das auch den Nebel bestimmt – steht ein Teil der Karte im Spiel im Nebel, hilft das.",
                       "Recalculates right away without rebuilding the map (about a second): openness and the light volume, which also drives the fog – if part of the map sits in fog in-game, this fixes it.")))
            EditorSession.Say(EditorSession.RefreshSky(false) ?? (map.Base.SkyBake
                ? Loc.Tr("Offenheit: nichts zu backen – kein eigenes Gelände oder kein Lichtvolumen.", "Openness: nothing to bake – the map has no terrain of its own, or there is no light volume.")
                : Loc.Tr("Offenheit: nichts zu backen – base.skyBake ist aus.", "Openness: nothing to bake – base.skyBake is off.")), 8f, error: true);

        MpLight(map);
        DrawStrays(map, SmallSize);

        KeyValue(Loc.Tr("Raster", "Grid"), MpGridText());
        KeyValue(Loc.Tr("Kamera", "Camera"), MpOpenText(inside, openness));
        Vector3? hover = Tools.HoverPoint;
        float hoverOpen = 0f;
        // The pointer reading is taken 2 m above the hovered point; without a hover point the row
        // shows a dash.
        bool hoverIn = hover.HasValue && LightVolumeExtender.Openness(hover.Value + Vector3.up * 2f, out hoverOpen);
        KeyValue(Loc.Tr("Zeiger + 2 m", "Pointer + 2 m"), hover.HasValue ? MpOpenText(hoverIn, hoverOpen) : Mut("–"));
        Hint(Loc.Tr(
            "1 = freier Himmel, 0 = dicht. Sturm, Kälte, Hall und Pilze hängen daran; jeder Neuaufbau rechnet sie mit.",
            "1 = open sky, 0 = enclosed. Storm, cold, echo and mushrooms depend on it; every rebuild recalculates it."));
        EndSection();
    }

    // Zeile „Licht“ + Knopf: das Backen der EIGENEN Spielfläche – Himmelssicht plus
    // Licht der Lampen – landet in cache/light.pmfc und reist mit der Karte.
    private void MpLight(PeakMap map)
    {
        string dir = EditorSession.MapDir;
        string state = LightBakeService.StateText(map, dir, out bool stale);
        bool warn = stale && !LightBakeService.Running;
        // The shown text is rebuilt only when StateText hands back a different string instance or
        // the warning state flips. A new but equal string also causes a rebuild, which only costs
        // one call to Acc.
        if (!ReferenceEquals(state, _mpLightState) || warn != _mpLightWarn)
        {
            _mpLightState = state;
            _mpLightWarn = warn;
            // The accented form marks a stale bake, but not while a bake is running.
            _mpLightShown = warn ? Acc(state) : state;
        }
        KeyValue(Loc.Tr("Licht", "Lighting"), _mpLightShown);
        KeyValue(Loc.Tr("Rechenweg", "Backend"), LightBakeCompute.UiText());
        bool ready = LightBakeService.CanBakeHere(dir, out string reason);
        // GUI.enabled is saved and restored after the bake button, so the disabled state does not
        // leak into later controls.
        bool prev = GUI.enabled;
        GUI.enabled = prev && ready && !LightBakeService.Running;
        var bakeLabel = LightBakeService.Running
            ? Loc.Tr("Licht wird gebacken …", "Baking lighting …")
            : Loc.Tr("Licht backen (Grafikkarte)", "Bake lighting (GPU)");
        string bakeTip = Loc.Tr(
            "Backt Licht und Schatten der eigenen Spielfläche wie das Spiel seine Inseln (Himmelssicht über 256 Strahlen je 5-m-Voxel, dazu das Licht der Lampen – Höhlenlichter, Fackeln, Lava – mit Schatten; im Hintergrund, mit Raytracing-Grafikkarte (DXR) oder ohne über Compute – langsamer, gleiches Ergebnis; [Light] Backend). Das Ergebnis liegt als cache/light.pmfc in der Karte und reist mit – Spieler laden es nur. Mit Vanilla-Etappen gilt es nur für dieselbe Spielversion und Biom-Wahl; nach einem Spiel-Update neu backen.",
            "Bakes light and shadow of your own play area the way the game bakes its islands (sky visibility from 256 rays per 5 m voxel, plus the light of lamps – cave lights, torches, lava – with shadows; in the background, on a ray-tracing GPU (DXR) or without one via compute – slower, same result; [Light] Backend). The result is stored as cache/light.pmfc in the map and ships with it – players just load it. With vanilla stages it only holds for the same game version and biome choice; bake again after a game update.");
        // The button keeps its warning style whenever the bake is stale, even while it is
        // disabled. The start is deferred with Later so it runs outside the GUI pass.
        if (Button(bakeLabel, stale ? Btn.Warn : Btn.Normal, IconId.Sun, bakeTip))
            Later(() => LightBakeService.Start(map, dir, Loc.Tr("Knopf", "button")));
        GUI.enabled = prev;
        // The reason from CanBakeHere is shown only when baking is not possible here and a reason
        // was given.
        if (!ready && !string.IsNullOrEmpty(reason)) Muted(reason);
        // Short-circuiting means the reset button is not drawn at all while the ladder is clean or
        // a bake is running.
        if (!LightBakeCompute.LadderClean && !LightBakeService.Running
            && Button(Loc.Tr("Absturz-Leiter zurücksetzen", "Reset crash ladder"), Btn.Normal, IconId.Refresh,
                      Loc.Tr(
                          "Ist ein Bake abgestürzt (Spiel weg), rechnet der nächste vorsichtiger: mehr Abschnitte, halb so viele Strahlen, kleinere Dispatches – ein Backend, das selbst auf der vorsichtigsten Stufe abstürzt, bleibt aus. Zurücksetzen, wenn der Absturz eine andere Ursache hatte.",
                          "If a bake crashed (game gone), the next one runs more carefully: more sections, half the rays, smaller dispatches – a backend that crashes even on its most careful level stays off. Reset if the crash had another cause.")))
            Later(() => LightBakeCompute.ResetLadder());
        bool onSave = Toggle(Loc.Tr("Beim Speichern backen", "Bake on save"), LightBakeService.BakeOnSave,
                             Loc.Tr("Nach dem Speichern im Hintergrund neu backen, wenn sich seit dem letzten Backen etwas geändert hat.",
                                    "After saving, re-bake in the background if anything changed since the last bake."));
        // The setting is written, deferred, only when the toggle returned a value different from
        // the current one.
        if (onSave != LightBakeService.BakeOnSave) Later(() => LightBakeService.BakeOnSave = onSave);
    }

    private string MpGridText()
    {
        // Without a grid the row shows a dash and the cache is left untouched.
        if (!ForgeSkyField.Grid(out int3 r, out _, out float sp)) return Mut("–");
        // The cached text is reused while resolution, spacing and the language version all match;
        // a language change rebuilds it.
        if (_mpGridText != null && r.Equals(_mpGridRes) && sp == _mpGridSpacing && _mpGridLoc == Loc.Version) return _mpGridText;
        _mpGridRes = r; _mpGridSpacing = sp; _mpGridLoc = Loc.Version;
        string base_ = $"{UiNum(sp, "0.#")} m · {r.x}×{r.y}×{r.z}";
        // Spacing 7.5 with resolution 40,20,40 gives the grid text plus the coarse-grid note. The
        // 5.001 threshold keeps an exact 5 m grid from getting the note.
        _mpGridText = sp > 5.001f ? base_ + "  " + Mut(Loc.Tr("große Karte, gröber als 5 m", "large map, coarser than 5 m")) : base_;
        return _mpGridText;
    }

    private string MpOpenText(bool inside, float value)
    {
        if (!inside) return Mut(Loc.Tr("außerhalb des Lichtvolumens", "outside the light volume"));
        // Inside the volume the value is bold, followed by the wind text for that value.
        return "<b>" + UiNum(value, "0.00") + "</b>  " + Mut(LightVolumeExtender.WindText(value));
    }

    // -------------------------------------------------------------------- biomplan

    // Welches Biom eine Plan-Zeile spielt: bei Zeilen ohne eigenen Platz das Finalbiom,
    // sonst die einzige Wahl des Platzes bzw. das eingetragene Biom.
    private static string MpPlanBiome(PeakMap map, int row)
    {
        // MpPlanSlots maps a plan row to a slot index; a negative slot marks the row that has no
        // slot of its own.
        int slot = MpPlanSlots[row];
        if (slot < 0) return BiomePlan.FinalBiome(map.Base);
        var opts = RuntimeGenerator.SlotOptions;
        // If the slot's option list has exactly one entry, that entry wins over map.Base.Biomes.
        // For example, opts[2] = {"Alpine"} yields Alpine whatever Biomes[2] holds.
        return slot < opts.Count && opts[slot].Length == 1 ? opts[slot][0] : map.Base.Biomes[slot];
    }

    // Darstellung: Nummer und Biom.
    private static string MpPlanLabel(PeakMap map, int row)
    {
        string biome = MpPlanBiome(map, row);
        // Rows are shown one-based: row 0 becomes "1 " followed by the biome label.
        return $"{row + 1} {ScatterPresets.BiomeLabel(biome)}";
    }

    // Kurzfassung der Karten-Zusammenstellung für die zugeklappte Zeile.
    private static string PlanSummary(PeakMap map)
    {
        // Five segments are counted. With 0 gone the summary reads original island, with 5 all
        // empty, and with 2 it reads "2 empty".
        int gone = 0, n = 5;
        for (int i = 0; i < n; i++) if (NativeStripper.IslandGone(BiomePlan.ModeOf(map, i))) gone++;
        string s = gone == 0 ? Loc.Tr("Insel original", "original island")
                 : gone == n ? Loc.Tr("alles leer", "all empty")
                 : Loc.Tr($"{gone} leer", $"{gone} empty");
        // Start and end are shown one-based and only when they differ from the default.
        // StartSegment 2 adds " · start 3", and EndSegment -1 adds nothing.
        if (map.Base.StartSegment > 0) s += Loc.Tr($" · Start {map.Base.StartSegment + 1}", $" · start {map.Base.StartSegment + 1}");
        if (map.Base.EndSegment >= 0) s += Loc.Tr($" · Ende {map.Base.EndSegment + 1}", $" · end {map.Base.EndSegment + 1}");
        return s;
    }

    // Was jeder Insel-Zustand im Spiel tut.
    private static string MpModeTip(string mode) => mode switch
    {
        "props" => Loc.Tr("Das Gelände bleibt, die Streuobjekte der Insel verschwinden.", "The terrain stays; the island's scattered objects are removed."),
        "all" => Loc.Tr("Leeres Blatt zum Selbstbauen – Start- und Zielplateaus bleiben.", "A blank slate to build on – the start and goal plateaus stay."),
        "naked" => Loc.Tr("Komplett leer: kein Boden, kein Plateau, kein Wetter, kein Lagerfeuer, kein Gipfel. Lagerfeuer (Welt › Etappen), Ziel, Spawns und Wetter setzt du selbst.", "Completely empty: no ground, no plateau, no weather, no campfire, no summit. You place campfires (World › Stages), goal, spawns and weather yourself."),
        _ => Loc.Tr("Die Insel bleibt, wie das Spiel sie baut.", "The island stays as the game builds it."),
    };

    private void DrawBiomePlan(PeakMap map)
    {
        var opts = RuntimeGenerator.SlotOptions;
        // A missing or short biome array is replaced in place with four defaults, so slot indices
        // 0 to 3 used below stay in range.
        if (map.Base.Biomes == null || map.Base.Biomes.Length < 4)
            map.Base.Biomes = new[] { "Shore", "Tropics", "Alpine", "Volcano" };
        // Both dictionaries are created if absent, because the loop below reads from them and
        // writes to them.
        map.Base.Segments ??= new();
        map.Base.SegmentNames ??= new();

        Muted(Loc.Tr("Biome, Insel und Start gelten ab dem nächsten Spielstart.", "Biomes, island and start take effect after the next game start."));
        // The warning appears when the strip mode the session booted with differs from the plan's
        // StripNative, with a null StripNative counted as "none".
        if (EditorSession.BootStripMode is { } mounted && mounted != (map.Base.StripNative ?? "none"))
            Callout(Loc.Tr("Geladen ist noch der alte Plan – die Änderung ist erst nach dem nächsten Spielstart zu sehen.", "The old plan is still loaded – the change becomes visible after the next game start."), CalloutKind.Warn);
        Hint(Loc.Tr("Je Segment: welches Biom dort liegt und wie viel von der Originalinsel bleibt. Beim Überfahren erklären sich die Knöpfe.",
                    "Per segment: which biome sits there and how much of the original island stays. Hover the buttons for details."));
        bool anyNaked = false;
        // Each row index also serves as the segment index, and the segment name from SegmentFocus
        // is the key into Segments and SegmentNames.
        for (int row = 0; row < MpPlanSlots.Length; row++)
        {
            int slot = MpPlanSlots[row];
            int seg = row;
            string key = SegmentFocus.SegmentNames[seg];
            string mode = BiomePlan.ModeOf(map, seg);
            if (mode == "naked") anyNaked = true;
            string[] choices = null;
            var tags = new List<string>(3);
            if (slot >= 0)
            {
                // A slot offers its option list when it has entries, or else only the biome stored
                // for it.
                choices = slot < opts.Count && opts[slot].Length > 0 ? opts[slot] : new[] { map.Base.Biomes[slot] };
                // The segment name is added as a tag only when it differs from the biome the row
                // plays, compared case-insensitively.
                if (!string.Equals(key, MpPlanBiome(map, row), StringComparison.OrdinalIgnoreCase)) tags.Add(key);
                if (choices.Length <= 1) tags.Add(Loc.Tr("fest", "fixed"));
                // Slot 3 carries a tag naming the partner biome that row 5 will then play.
                if (slot == 3) tags.Add(Loc.Tr("→ 5 " + BiomePlan.PartnerOf(map.Base.Biomes[3]), "→ 5 " + BiomePlan.PartnerOf(map.Base.Biomes[3])));
            }
            else
            {
                // The slotless row offers the partners of slot 3's options, falling back to
                // Volcano and Swamp, with entries that have no partner dropped.
                choices = ((opts.Count > 3 && opts[3].Length > 0) ? opts[3] : new[] { "Volcano", "Swamp" })
                    .Select(BiomePlan.PartnerOf).Where(x => x != null).ToArray();
                tags.Add(Loc.Tr("gehört zu 4", "tied to 4"));
            }
            if (mode == "off") tags.Add(Loc.Tr("abgeschaltet", "switched off"));

            BeginCard();
            // Tags are joined with " · " and shown right-aligned; with no tags only the title is
            // drawn.
            MpCardTitle(MpPlanLabel(map, seg), tags.Count > 0 ? string.Join(" · ", tags) : null);
            // Nur echte Wahlen traegt die Reihe – verdrahtete Plaetze zeigt die Zeilenbeschriftung.
            if (choices != null && choices.Length > 1)
                MpChips(choices, ScatterPresets.BiomeLabel,
                        x => string.Equals(x, MpPlanBiome(map, seg), StringComparison.OrdinalIgnoreCase),
                        x =>
                        {
                            string partner = BiomePlan.PartnerOf(x);
                            if (partner == null) return null;
                            return seg < 4
                                ? Loc.Tr("Danach kommt fest " + partner + ".", "Always followed by " + partner + ".")
                                : Loc.Tr("Stellt Segment 4 auf " + ScatterPresets.BiomeLabel(partner) + " – beide gehören im Spiel zusammen.",
                                         "Also sets segment 4 to " + ScatterPresets.BiomeLabel(partner) + " – the game ties both together.");
                        },
                        x =>
                        {
                            // Picking the biome already played does nothing; any other pick is
                            // written through SetBiome and committed at once, not deferred.
                            if (string.Equals(x, MpPlanBiome(map, seg), StringComparison.OrdinalIgnoreCase)) return;
                            BiomePlan.SetBiome(map.Base, seg, x);
                            EditorSession.Commit();
                        },
                        Loc.Tr("Biom", "Biome"));
            // Island mode changes are deferred with Later and stored under the segment key. The
            // key is a per-iteration local, so each closure writes its own segment.
            MpChips(BiomePlan.IslandModes, BiomePlan.ModeLabel, m => m == mode, MpModeTip, m =>
            {
                if (m == mode) return;
                Later(() => { map.Base.Segments[key] = m; EditorSession.Commit(); });
            }, Loc.Tr("Insel", "Island"));
            // Kapitel: leer entfernt den Namen des Segments.
            map.Base.SegmentNames.TryGetValue(key, out string cur);
            // The control id includes the segment index, so each chapter field keeps its own edit
            // state.
            string next = TextRow(Loc.Tr("Kapitel", "Chapter"), cur ?? "", $"mp_segname{seg}");
            if (next != (cur ?? ""))
            {
                // A blank or whitespace-only title removes the entry instead of storing an empty
                // name.
                if (string.IsNullOrWhiteSpace(next)) map.Base.SegmentNames.Remove(key);
                else map.Base.SegmentNames[key] = next;
                Change();
            }
            EndCard();
        }
        Hint(Loc.Tr("Kapitel = Titel, der beim Betreten des Segments eingeblendet wird (leer = Name des Spiels).", "Chapter = the title shown when entering the segment (empty = the game's name)."));
        // The warning is shown once, after the loop, if any segment is bare.
        if (anyNaked)
            Callout(Loc.Tr("„Nackt“ braucht eigenen Boden unter den Spawnpunkten (oder verschobene Spawnpunkte) – sonst fällt man ins Meer.", "“Bare” needs your own ground under the spawn points (or moved spawn points) – otherwise players fall into the sea."), CalloutKind.Warn);

        Heading(Loc.Tr("Schnellwahl", "Quick setup"), null);
        // The active test is always false, so no preset chip is ever highlighted.
        MpChips(new[] { "none", "all", "naked", "first", "firstNaked" }, MpQuickLabel, x => false, MpQuickTip, x =>
        {
            Later(() =>
            {
                // Per-segment overrides are cleared first, so a preset replaces the whole plan.
                map.Base.Segments.Clear();
                // "first" and "firstNaked" set StripNative to none and override only Beach. Any
                // other preset name goes into StripNative as is, so "naked" leaves Segments empty
                // and StripNative "naked".
                if (x == "first") { map.Base.StripNative = "none"; map.Base.Segments["Beach"] = "all"; }
                else if (x == "firstNaked") { map.Base.StripNative = "none"; map.Base.Segments["Beach"] = "naked"; }
                else map.Base.StripNative = x;
                EditorSession.Commit();
            });
        });

        Heading(Loc.Tr("Start-Segment", "Start segment"), null);
        Hint(Loc.Tr("Wo die Spieler beginnen – so wird aus der Insel ein einzelnes Biom.", "Where players start – this is how the island becomes a single biome."));
        // Changing the start segment is committed at once; choosing the current one does nothing.
        MpChips(Indices(MpPlanSlots.Length), s => MpPlanLabel(map, s), s => map.Base.StartSegment == s,
                s => Loc.Tr($"Die Spieler starten in „{MpPlanLabel(map, s)}“. Beispiel „nur Alpin“: Segment 3 auf „leer“, Start-Segment 3.", $"Players start in “{MpPlanLabel(map, s)}”. Example “Alpine only”: segment 3 on “Empty”, start segment 3."),
                s => { if (map.Base.StartSegment == s) return; map.Base.StartSegment = s; EditorSession.Commit(); });

        Heading(Loc.Tr("Ende", "Ending"), null);
        // Summit (-1) is always offered. Segments 0 to 3 are offered unless switched off, but the
        // current end stays listed even when off: with segment 2 off and the end at 1, the options
        // are -1, 0, 1 and 3. A new end is applied deferred, with commit and rebuild.
        MpChips(new[] { -1, 0, 1, 2, 3 }.Where(e => e < 0 || e == map.Base.EndSegment || !SegmentChain.IsOff(map, e)).ToArray(),
                e => e < 0 ? Loc.Tr("Gipfel (Original)", "Summit (original)") : Loc.Tr("nach " + MpPlanLabel(map, e), "After " + MpPlanLabel(map, e)),
                e => map.Base.EndSegment == e,
                e => e < 0 ? Loc.Tr("Wie im Spiel: oben am Gipfel (" + BiomePlan.FinalBiome(map.Base) + ").", "As in the game: at the summit (" + BiomePlan.FinalBiome(map.Base) + ").")
                           : Loc.Tr("Die Karte endet am Lagerfeuer nach „" + MpPlanLabel(map, e) + "“. Beispiel „zwei Biome“: Start 1, Ende nach 2, Segmente 3–5 „nackt“.", "The map ends at the campfire after “" + MpPlanLabel(map, e) + "”. Example “two biomes”: start 1, end after 2, segments 3–5 “Bare”."),
                e => { if (map.Base.EndSegment == e) return; Later(() => { map.Base.EndSegment = e; EditorSession.CommitAndRebuild(true); }); });
        // The ending type picker appears only when the map ends before the summit.
        if (map.Base.EndSegment >= 0)
        {
            // The mode is read once per draw; a different pick is passed to GmSetEnding through
            // Later.
            string endMode = EndingPlacer.Mode(map);
            MpChips(new[] { "helicopter", "nadir" }, m => m == "nadir" ? "Nadir" : Loc.Tr("Helikopter", "Helicopter"),
                    m => m == endMode, m => m == "nadir"
                        ? Loc.Tr("Anzünden warpt alle ins Void des Spiels – mit dessen eigenem Ausgang (Tor).", "Lighting the campfire warps everyone into the game's Void – with its own exit gate.")
                        : Loc.Tr("Eine Leuchtfackel am Lagerfeuer ruft den Helikopter.", "A flare at the campfire calls the helicopter."),
                    m => { if (m == endMode) return; Later(() => GmSetEnding(m)); }, Loc.Tr("Art", "Type"));
            Hint(Loc.Tr("Am End-Lagerfeuer gibt es keinen Segmentwechsel mehr – das letzte Biom bleibt stehen.", "The end campfire no longer switches segments – the last biome stays in place."));
        }
        Hint(Loc.Tr("Die Reihenfolge der Segmente gibt das Spiel vor – Beispiele im Tooltip von Start und Ende.", "The game sets the segment order – hover Start and Ending for examples."));
    }

    /// <summary>
    /// Any unknown preset, including "none", falls back to the original label; MpQuickTip below
    /// does the same.
    /// </summary>
    private static string MpQuickLabel(string preset) => preset switch
    {
        "all" => Loc.Tr("alles leer", "All empty"),
        "naked" => Loc.Tr("alles nackt", "All bare"),
        "first" => Loc.Tr("nur 1 leer", "Only 1 empty"),
        "firstNaked" => Loc.Tr("nur 1 nackt", "Only 1 bare"),
        _ => Loc.Tr("alles Original", "All original"),
    };

    private static string MpQuickTip(string preset) => preset switch
    {
        "all" => Loc.Tr("Alle Segmente auf „leer“.", "Every segment set to “Empty”."),
        "naked" => Loc.Tr("Alle Segmente auf „nackt“.", "Every segment set to “Bare”."),
        "first" => Loc.Tr("Nur Segment 1 auf „leer“, der Rest bleibt original.", "Only segment 1 set to “Empty”; the rest stays original."),
        "firstNaked" => Loc.Tr("Nur Segment 1 auf „nackt“, der Rest bleibt original.", "Only segment 1 set to “Bare”; the rest stays original."),
        _ => Loc.Tr("Alle Segmente wie im Spiel.", "Every segment as in the game."),
    };

    // Kartenkopf der Segment-Karte: Name + dezenter Status rechts.
    private void MpCardTitle(string title, string detail)
    {
        // Line reserves the row in every event so the layout stays stable, but drawing happens
        // only during repaint.
        Rect r = Line(22f);
        if (!IsRepaint) return;
        // The detail width is capped at 55 % of the row and is 0 when there is no detail. On a
        // 300-wide row a 200-wide detail gets 165, leaving 129 for the title after the 6 px gap.
        float dw = string.IsNullOrEmpty(detail) ? 0f : Mathf.Min(SizeOf(_rowDetail, detail).x, r.width * 0.55f);
        Lbl(new Rect(r.x, r.y, r.width - dw - 6f, r.height), title, OlBold);
        if (dw > 0f) Lbl(new Rect(r.xMax - dw, r.y, dw, r.height), detail, _rowDetail);
    }

    // Legt eine Auswahl in Zeilen auf die verfuegbare Breite: die erste und jede volle Zeile
    // verteilen den Rest gleich, eine angebrochene letzte Zeile behaelt die natuerlichen Breiten.
    private void MpChips<T>(IList<T> items, Func<T, string> label, Func<T, bool> active,
                            Func<T, string> tip, Action<T> onClick, string rowLabel = null)
    {
        // A null or empty list draws nothing and reserves no space.
        if (items == null || items.Count == 0) return;
        var widths = ChipWidths(items.Count);
        float sum = 0f;
        for (int i = 0; i < items.Count; i++)
        {
            // Each chip starts at its label width plus 4; the sum adds a 4 px gap between chips
            // and decides whether the row label fits inline.
            widths[i] = SizeOf(_chip, label(items[i])).x + 4f;
            sum += widths[i] + (i > 0 ? 4f : 0f);
        }
        float start = 0f;
        if (!string.IsNullOrEmpty(rowLabel))
        {
            // If every chip fits next to the label column, the label goes inline and the chips
            // start at LabelW. Otherwise the label takes its own line above and the chips start at
            // 0.
            if (sum <= _w - LabelW) start = LabelW;
            else Lbl(Line(18f), rowLabel, _status);       // zu voll: Zeilenbeschriftung ueber der Reihe
        }
        float avail = _w - start;
        // Clamping to the available width keeps a single wide chip from running past the panel
        // edge.
        for (int i = 0; i < items.Count; i++) widths[i] = Mathf.Min(widths[i], avail);
        T click = default;
        bool hit = false;
        for (int i = 0; i < items.Count;)                  // Umbruch nach ECHTER Chipbreite
        {
            int j = i;
            float x0 = 0f;
            // Chips are packed greedily: the first chip of a row is always taken, and each next
            // one joins while it plus a 4 px gap still fits.
            while (j < items.Count && (j == i || x0 + 4f + widths[j] <= avail)) { x0 += (j == i ? 0f : 4f) + widths[j]; j++; }
            bool last = j >= items.Count;
            // Full rows, and a first row that is also the last, share the leftover width equally;
            // a partial later last row keeps its natural widths. Two chips of 80 alone with 300
            // available get an extra 68 each, so both become 148.
            float extra = !last || i == 0 ? Mathf.Max(0f, avail - x0) / (j - i) : 0f;
            // Non-last rows get 4 px more height, which becomes the gap between rows.
            Rect row = Line(24f + (last ? 0f : 4f));
            // The inline row label is drawn only beside the first chip row, 6 px narrower than its
            // column.
            if (i == 0 && start > 0f) Lbl(new Rect(row.x, row.y, start - 6f, 24f), rowLabel, _status);
            float x = row.x + start;
            for (int k = i; k < j; k++)
            {
                float cw = widths[k] + extra;
                var rr = new Rect(x, row.y, cw, 24f);
                // Tooltips nur im Repaint.
                if (tip != null && IsRepaint && Hover(rr)) Tip(rr, tip(items[k]));
                // A click is only recorded here; if several chips report a click, the last one
                // wins.
                if (UiButton(rr, label(items[k]), active(items[k]) ? _chipActive : _chip)) { click = items[k]; hit = true; }
                x += cw + (k < j - 1 ? 4f : 0f);
            }
            i = j;
        }
        LayoutSpace(2f);
        // The callback runs after all rows are laid out, so a change it makes cannot alter the
        // layout partway through the pass.
        if (hit) onClick(click);
    }

    // Liest die Kartenliste neu, wenn sie fehlt oder der Editor ohne Liste offen war;
    // neu gelesen wird nur im Layout-Durchlauf.
    private void MpRefreshMaps()
    {
        // If more than one frame has passed since the last call, the list was not shown meanwhile,
        // so it is marked stale.
        if (Time.frameCount > _mpMapsFrame + 1) _mpMapsStale = true;   // Editor ohne Liste offen
        _mpMapsFrame = Time.frameCount;
        // Reloading happens when no list exists yet, or when it is stale and this is a Layout
        // event. The Layout event and the events after it in the same frame then work on the same
        // list.
        if (_maps == null || (_mpMapsStale && Event.current.type == EventType.Layout))
        {
            _maps = EditorSession.ListMaps();
            _mpRoot = EditorSession.MapsRoot();
            _mpMapsStale = false;
        }
    }
}
