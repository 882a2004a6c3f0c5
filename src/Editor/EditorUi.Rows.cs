/*
 * Draws part of the editor's multiplayer panel with Unity's immediate-mode GUI. It covers a tool
 * that docks a vanilla biome against the camp platform map, two sub-tabs that switch between the
 * map and game-mode pages, the game-mode tab with its start-and-goal section, and a routine that
 * switches a map's ending. The draw methods read state from PlatformDock, EditorSession and the
 * map. User actions are handed to Later as closures rather than applied while drawing. Fields such
 * as _dockPiece, _dockEnd, _dockVariant, _dockStep, _mpSub and _mpSubScroll carry selections from
 * frame to frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi
    {
        /// <summary>
        ///     Andockpunkt-Werkzeug: wählt das Vanilla-Biom und die Seite, lädt das Biom so, dass es am
        ///     Andockpunkt an der Plattform liegt, und erlaubt das Nachstellen und Speichern des Ankers.
        /// </summary>
        private void DrawDockSection(PeakMap map)
        {
            // The dock tool applies only to the platform map. On any other map the whole section
            // is skipped, header included.
            if (!CampPlatform.IsPlatformMap(map)) return;
            // Header summary: while PlatformDock holds a root it shows the loaded piece and its
            // level, for example "X · Level_3"; otherwise it shows a localized placeholder.
            var biome = PlatformDock.Root != null
                ? $"{PlatformDock.Piece} · Level_{PlatformDock.Level}"
                : Loc.Tr("kein Biom geladen", "no biome loaded");
            // When BeginSection returns false the method returns at once and does not call
            // EndSection, the same pattern the other sections here follow.
            if (!BeginSection("mp.dock",
                Loc.Tr("Andocken an Vanilla-Biome", "Dock to vanilla biomes"),
                biome, true, IconId.Island)) return;

            Hint(Loc.Tr(
                "Alles auf dieser Karte ist die Lager-Plattform der Expeditionen: Sie steht an jedem Lager " +
                "(Lagerfeuer und Truhe nur dort) und an der Absturzstelle, ihre Startpunkte gelten dort. " +
                "Andockpunkt = (0, 0, 0); steht das Lagerfeuer woanders, rechnet die Expedition alles samt " +
                "Ankern aufs Feuer um. +Z zeigt zum nächsten Biom. Spiel-Objekte, Grundformen und ihre " +
                "Flächen kommen mit. Der Fels der Plattform nimmt den Fels des Vanilla-Bioms an, das sie " +
                "berührt (sonst den häufigsten im Biom) – so auch hier beim Andocken.",
                "Everything on this map is the expeditions' camp platform: it stands at every camp " +
                "(campfire and chest only there) and at the crash site, where its spawn points apply. " +
                "Dock point = (0, 0, 0); if the campfire stands elsewhere, the expedition shifts everything " +
                "including the anchors onto the fire. +Z points to the next biome. Game objects, primitives " +
                "and their scatter areas are carried over. The platform's rock takes on the rock of the " +
                "vanilla biome it touches (otherwise the most common one in the biome) – here while docking too."));

            // One chip per catalog piece, highlighted when its key equals _dockPiece. Picking a
            // piece clears the variant, because variants belong to a piece. Picking an ascent
            // piece also forces the goal side, since an ascent can only be set at its goal.
            MpChips(VanillaCatalog.Pieces.ToList(), p => Loc.Tr(p.De, p.En), p => p.Key == _dockPiece,
                p => p.Ascent ? Loc.Tr("Aufstieg nach dem Lagerfeuer davor – nur das Ziel ist einstellbar",
                    "Ascent after the campfire before – only the goal can be set") : null,
                p => Later(() =>
                {
                    _dockPiece = p.Key;
                    _dockVariant = null;
                    if (p.Ascent) _dockEnd = true;
                }), Loc.Tr("Biom", "Biome"));

            // If the catalog has no piece for _dockPiece (for example before anything is picked),
            // only the biome chips are shown and the section is closed here.
            var piece = VanillaCatalog.Find(_dockPiece);
            if (piece == null)
            {
                EndSection();
                return;
            }

            // Aufstieg: nur am Ziel möglich (darunter liegt das Lagerfeuer davor).
            var sides = PlatformDock.SideLocked(piece) ? new[] { true } : new[] { false, true };
            // When SideLocked holds, only the goal chip is offered. This line does not force
            // _dockEnd. For ascent pieces the biome pick above already set it to true.
            MpChips(sides, e => e ? Loc.Tr("Ziel (Lagerfeuer)", "Goal (campfire)") : Loc.Tr("Eingang", "Entrance"),
                e => e == _dockEnd,
                e => e
                    ? Loc.Tr("Plattform am Ende des Bioms – dort brennt das Lagerfeuer",
                        "Platform at the end of the biome – the campfire burns there")
                    : Loc.Tr("Plattform am Eingang – hier endet das Biom davor",
                        "Platform at the entrance – the biome before ends here"),
                e => Later(() => _dockEnd = e), Loc.Tr("Seite", "Side"));

            // The leading null entry stands for "Random". The row appears only when the piece has
            // at least one named variant. A piece without variants therefore shows no variant row
            // and leaves _dockVariant as it is, which is null after a biome pick.
            var variants = new List<string> { null };
            variants.AddRange(VanillaCatalog.Variants(piece));
            if (variants.Count > 1)
            {
                // Each named variant's tooltip gives the number of daily maps (levels) that carry
                // that variant for this piece.
                MpChips(variants, v => v == null ? Loc.Tr("Zufällig", "Random") : VanillaCatalog.Pretty(v),
                    v => v == _dockVariant,
                    v => v == null ? null : Loc.Tr($"{VanillaCatalog.Levels(piece, v).Count} Tageskarten",
                        $"{VanillaCatalog.Levels(piece, v).Count} daily maps"),
                    v => Later(() => _dockVariant = v), Loc.Tr("Variante", "Variant"));
            }

            // Am Ende einer Gruppe ohne Lagerfeuer bleibt alles, wo es in Vanilla steht:
            // die Expedition macht keine Plattform, der Anker da ist inaktiv – als Hinweis direkt neben
            // der Seite, nicht versteckt unter "Gespeichert".
            if (piece.Then != null && _dockEnd)
            {
                // Find(piece.Then) can yield null. The null-conditional then contributes null, and
                // string concatenation turns it into empty text instead of throwing.
                Callout(Loc.Tr(
                    "In der Expedition steht am Ziel von " + piece.De + " keine Plattform: Lagerfeuer und " +
                    "Statue bleiben, wo sie in Vanilla stehen, danach geht es direkt in " +
                    VanillaCatalog.Find(piece.Then)?.De + " weiter. Ein Anker hier wird nicht benutzt.",
                    "In an expedition there is no platform at the goal of " + piece.En + ": campfire and " +
                    "statue stay where they are in vanilla, then it goes straight into " +
                    VanillaCatalog.Find(piece.Then)?.En + ". An anchor here is not used."), CalloutKind.Info);
            }

            // Shows the saved anchor for the selected piece and side, or the measured default with
            // a suffix. See AnchorText.
            KeyValue(Loc.Tr("Gespeichert", "Saved"), AnchorText(piece, _dockEnd));
            bool busy = PlatformDock.Busy;
            // sameBiome means the loaded biome matches both the selected piece and the selected
            // side; the variant is not compared. The button is then relabelled to load another
            // daily map instead of the biome.
            bool sameBiome = PlatformDock.Root != null && PlatformDock.Piece == piece.Key
                                                      && PlatformDock.End == _dockEnd;
            // While a load is running, its status replaces the load button, so no second load can
            // be started from this section.
            if (busy) Callout(PlatformDock.Status, CalloutKind.Info);
            else if (Button(
                         sameBiome ? Loc.Tr("Andere Tageskarte laden", "Load another daily map")
                                   : Loc.Tr("Biom laden", "Load biome"),
                         Btn.Primary, IconId.Island,
                         Loc.Tr("Lädt das Biom einer zufälligen Tageskarte (mit der gewählten Variante) so, " +
                                "dass sein Andockpunkt auf dem der Plattform liegt. 5–10 s, solange nichts " +
                                "anderes.",
                             "Loads the biome of a random daily map (with the chosen variant) so that its " +
                             "dock point sits on the platform's. 5–10 s, nothing else meanwhile.")))
            {
                // The selection is copied into locals at click time. The deferred closure then
                // loads exactly what was chosen, even if the fields change before Later runs it.
                string pk = piece.Key, pv = _dockVariant;
                bool pe = _dockEnd;
                Later(() => PlatformDock.Load(pk, pv, pe));
            }

            // The adjustment controls appear only once a biome is loaded and no load is in
            // progress.
            if (PlatformDock.Root != null && !busy)
            {
                if (!string.IsNullOrEmpty(PlatformDock.Status)) Callout(PlatformDock.Status, CalloutKind.Info);
                if (!string.IsNullOrEmpty(PlatformDock.Look))
                    KeyValue(Loc.Tr("Fels der Plattform", "Platform rock"), PlatformDock.Look);

                Vector3 typed = PlatformDock.Anchor;
                // changed is true when nothing is saved yet, or when the live anchor differs from
                // the saved one by a squared distance above 1e-6. That threshold is about 1 mm,
                // since sqrt(1e-6) = 0.001 m. The flag labels the heading and makes the save
                // button primary.
                bool changed = !PlatformDock.Saved.HasValue
                               || (PlatformDock.Saved.Value - typed).sqrMagnitude > 1e-6f;
                Heading(Loc.Tr("Plattform gegen das Biom verschieben", "Move the platform against the biome"),
                    changed ? Loc.Tr("geändert", "changed") : null);
                // Step chips are matched against _dockStep with a 0.0001 tolerance because both
                // are floats. The chosen step sets how far each minus or plus click in the axis
                // rows moves the anchor.
                MpChips(DockSteps, s => UiNum(s, "0.#") + " m", s => Mathf.Abs(s - _dockStep) < 0.0001f,
                    null, s => Later(() => _dockStep = s), Loc.Tr("Schritt", "Step"));
                DockAxisRow("X", Vector3.right, Loc.Tr("links / rechts", "left / right"));
                DockAxisRow("Y", Vector3.up, Loc.Tr("tiefer / höher", "lower / higher"));
                DockAxisRow("Z", Vector3.forward,
                    Loc.Tr("zurück / vor (Richtung Biom-Ende)", "back / forward (towards the biome's end)"));
                // BiomeVecRow returns the possibly edited vector. An absolute edit here goes
                // through SetAnchor, while the axis rows above apply relative nudges.
                Vector3 tv = BiomeVecRow(Loc.Tr("Andockpunkt in Tageskarten-Lage",
                        "Dock point in daily-map coordinates"),
                    typed, "mp_dock",
                    Loc.Tr("Punkt des Bioms, der auf dem Andockpunkt der Plattform liegt (aufs Lagerfeuer der " +
                           "Tageskarte normiert – gilt für jede Tageskarte).",
                        "Point of the biome that sits on the platform's dock point (normalised to the daily " +
                        "map's campfire – valid for every daily map)."));
                // Unity's Vector3 inequality is approximate, so typed edits below roughly 1e-5 m
                // count as no change and are not applied.
                if (tv != typed) Later(() => PlatformDock.SetAnchor(tv));

                if (Button(Loc.Tr("Boden auf Plattformhöhe", "Floor to platform height"), Btn.Normal,
                        IconId.Floor,
                        Loc.Tr("Sucht den Boden des Bioms direkt unter dem Andockpunkt (±30 m) und hebt bzw. " +
                               "senkt das Biom, bis er auf Höhe der Oberfläche liegt.",
                            "Finds the biome's floor right below the dock point (±30 m) and raises or lowers " +
                            "the biome until it is level with the top surface.")))
                    Later(() =>
                    {
                        // SnapFloor returns false when it finds no biome floor. On success the
                        // message shows d negated, so d = 1.5 is reported as "Moved the biome by
                        // -1.5 m".
                        if (PlatformDock.SnapFloor(out float d))
                            EditorSession.Say(Loc.Tr("Biom um " + UiNum(-d, "0.##") + " m verschoben.",
                                "Moved the biome by " + UiNum(-d, "0.##") + " m."), 3f, true);
                        else
                            EditorSession.Say(Loc.Tr("Kein Boden des Bioms unter dem Andockpunkt.",
                                "No biome floor below the dock point."), 3f, true);
                    });
                // Saving persists the live anchor. The button turns primary while changed is true,
                // to point at unsaved edits.
                if (Button(Loc.Tr("Andockpunkt speichern", "Save dock point"), changed ? Btn.Primary : Btn.Normal,
                        IconId.Save,
                        Loc.Tr("Ab dem nächsten Zusammensetzen dockt die Expedition so an (Werkstatt " +
                               "maps/_platform/anchors.json).",
                            "From the next composition on, the expedition docks like this (workshop " +
                            "maps/_platform/anchors.json).")))
                    Later(() => PlatformDock.Save());
                // Reset discards the saved anchor for this biome and side, so AnchorText falls
                // back to the measured value.
                if (Button(Loc.Tr("Zurück auf die gemessene Lage", "Back to the measured position"),
                        Btn.Normal, IconId.Undo,
                        Loc.Tr("Verwirft den gespeicherten Andockpunkt dieses Bioms und dieser Seite.",
                            "Discards the saved dock point of this biome and side."))) Later(
                    () => PlatformDock.Reset());
                // Unloading clears PlatformDock's loaded biome. Once Root is null, this whole
                // adjustment block is hidden.
                if (Button(Loc.Tr("Biom entfernen", "Remove biome"), Btn.Normal, IconId.Trash,
                        Loc.Tr("Gibt den Speicher wieder frei.", "Frees the memory again.")))
                    Later(() => PlatformDock.Unload());
            }

            // Closes the section opened by BeginSection. It is reached on every path where
            // BeginSection returned true.
            EndSection();
        }

        /// <summary>Eine Versetz-Zeile: Schritt rein bzw. raus in die Achse, Wert in der Mitte.</summary>
        private void DockAxisRow(string axis, Vector3 dir, string tip)
        {
            // One 28-pixel row: a 44-pixel minus button on the left, the value label between them
            // with 6-pixel gaps, and a 44-pixel plus button on the right.
            var r = Line(28f);
            float bw = 44f;
            // The current offset is the anchor projected onto dir. Since dir is a unit axis, this
            // is simply the anchor's x, y or z component.
            float cur = Vector3.Dot(PlatformDock.Anchor, dir);
            if (ButtonAt(new Rect(r.x, r.y, bw, r.height), "−", _button, IconId.None, tip))
            {
                // Minus moves the anchor one step against dir; for example, step 0.5 on Y gives
                // (0, -0.5, 0). The offset is computed now, so a later step change does not alter
                // this click.
                Vector3 by = -dir * _dockStep;
                Later(() => PlatformDock.Nudge(by));
            }

            // The label gets the remaining width: a 300-pixel row leaves 300 − 88 − 12 = 200
            // pixels, showing for example "Y  1.25 m".
            GUI.Label(new Rect(r.x + bw + 6f, r.y, r.width - 2f * bw - 12f, r.height),
                axis + "  " + UiNum(cur, "0.00") + " m", _rowLabel);
            if (ButtonAt(new Rect(r.xMax - bw, r.y, bw, r.height), "+", _button, IconId.None, tip))
            {
                // Plus is the mirror of minus: one step along dir, also computed at click time.
                Vector3 by = dir * _dockStep;
                Later(() => PlatformDock.Nudge(by));
            }
        }

        /// <summary>Menschenlesbare Anzeige des Andockpunkts (gespeichert, sonst das gemessene Standard).</summary>
        private static string AnchorText(VanillaCatalog.Piece piece, bool end)
        {
            // A local spec is built around the anchors read from storage, only so that
            // CampPlatform.Anchor can look up this piece and side.
            var sp = new CampPlatformSpec { Anchors = CampPlatform.ReadAnchors() };
            var a = CampPlatform.Anchor(sp, piece.Key, end);
            // a is nullable. Without a saved anchor, the catalog's measured End or Start point is
            // used depending on the side, and the text gets a "(measured)" suffix.
            var p = a ?? (end ? piece.End : piece.Start);
            // Formats as three numbers with up to two decimals, for example "1.5 | 0 | -12.25".
            return UiNum(p.x, "0.##") + " | " + UiNum(p.y, "0.##") + " | " + UiNum(p.z, "0.##")
                   + (a != null ? "" : Loc.Tr(" (gemessen)", " (measured)"));
        }

        /// <summary>
        ///     Die beiden Unterreiter: Karte und Spielmodus. Beim Wechsel merkt sich jeder Reiter
        ///     seine eigene Scroll-Position.
        /// </summary>
        private void MpSubTabs()
        {
            // Two equal tabs with a 4-pixel gap. Each is (width − 4) / 2 wide, so a 300-pixel row
            // gives 148-pixel tabs, the second starting at x + 152.
            var r = Line(30f);
            float tw = (r.width - 4f) / 2f;
            var tabs = new (string, IconId, int)[]
            {
                (Loc.Tr("Karte", "Map"), IconId.Map, 0),
                (Loc.Tr(OlKatSpielmodus, "Game mode"), IconId.Target, 1)
            };
            for (int i = 0; i < tabs.Length; i++)
            {
                // The code is the value stored in _mpSub: 0 for the map page and 1 for the
                // game-mode page.
                var (label, icon, code) = tabs[i];
                var tr = new Rect(r.x + i * (tw + 4f), r.y, tw, r.height);
                bool on = _mpSub == code;
                // Clicking the tab that is already active does nothing, because of && !on.
                if (ButtonAt(tr, label, on ? _tabActive : _tab, icon,
                    code == 1
                        ? Loc.Tr("Modus, Regeln, Teams und was die Karte dafür braucht",
                            "Mode, rules, teams and what the map needs for it")
                        : Loc.Tr("Name, Kartenseite, Biom-Plan, Himmel, Karten wechseln",
                            "Name, map page, biome plan, sky, switch maps")) && !on)
                {
                    int target = code;
                    Later(() =>
                    {
                        // Order matters here. The outgoing tab's scroll position is stored under
                        // the old _mpSub before _mpSub changes, and then the target tab's stored
                        // position is restored. Reversing these steps would save into the wrong
                        // slot.
                        _mpSubScroll[_mpSub] = _leftScroll;
                        _mpSub = target;
                        _leftScroll = _mpSubScroll[target];
                    });
                }
            }

            // A small gap between the tab row and the page content.
            Spacer(4f);
        }

        /// <summary>
        /// Spielmodus: Modus-Auswahl, Ablauf (Start und Ziel), Prüfliste, Regeln, Runden, Zähler,
        /// Teams und was der Host darf.
        /// </summary>
        private void DrawGameModeTab(PeakMap map)
        {
            // derived is set when the spec is not taken directly from the map but resolved for it.
            // The callout below then tells a map without Teams (the default is shown) apart from
            // one whose older rules the spec was derived from.
            var spec = GameSpec.Resolve(map, out var derived);
            var info = spec.Info;

            // Die Prüfliste nur im Layout-Pass neu berechnen, damit alle folgenden Pässe dieselbe Liste zeichnen.
            if (Event.current.type == EventType.Layout) _gmChecks = GmChecks(map, spec);

            if (derived)
                Callout(map.Teams == null
                            ? Loc.Tr(
                                "Noch kein Spielmodus festgelegt – gezeigt wird die Vorgabe (Aufstieg, " +
                                "Koop). Sobald du hier etwas wählst, gilt er verbindlich.",
                                "No game mode set yet – showing the default (Ascent, co-op). As soon as you " +
                                "pick something here, it becomes binding.")
                            : Loc.Tr(
                                "Abgeleitet aus den alten Spielregeln dieser Karte. Die erste Änderung hier " +
                                "speichert den Spielmodus neu.",
                                "Derived from this map's old game rules. The first change here saves the " +
                                "game mode anew."), CalloutKind.Info);

            // Sections are drawn in a fixed order, and some appear only for matching specs. The
            // pitch appears for soccer, waves for the waves, scenario and objective engines, and
            // teams only for the teams lineup.
            GmModeSection(map, spec, info);
            GmFlow(map, spec);
            GmChecklist();
            if (spec.Mode == "soccer") GmPitch();
            GmRules(map, spec);
            if (spec.Engine == "waves" || spec.Engine == "scenario" || spec.Engine == "objective") DrawWaves(map);
            GmRound(map, spec);
            GmCounters(map);
            if (spec.Lineup == "teams") GmTeams(map, spec);
            GmHostMay(spec);
        }

        /// <summary>
        /// Ablauf: Spawns (wo es losgeht) und Ziel (wo es endet). Spawnpunkte lassen sich hier
        /// setzen, per Klick platzieren oder als Kreis um den Blickpunkt anlegen; beim Klettern
        /// kommt das Ende der Karte dazu (Gipfel/Helikopter oder Nadir).
        /// </summary>
        private void GmFlow(PeakMap map, GameSpec g)
        {
            // sp is the number of stored spawn points, or 0 when Spawns or Points is null. n is
            // the player target: the map's maximum, 4 if none is set, but at least 2 for team
            // play. For example, a maximum of 1 with team play gives 2.
            int sp = map.Spawns?.Points?.Count ?? 0;
            int n = System.Math.Max(g.IsTeamPlay ? 2 : 1, map.Players?.Max ?? 4);
            // A goal is required only for the climb engine with goal "end" when the map's end mode
            // is not nadir, compared case-insensitively.
            bool needGoal = g.Engine == "climb" && g.ClimbR.Goal == "end" &&
                            !string.Equals(map.Base?.EndMode, "nadir", StringComparison.OrdinalIgnoreCase);
            // A custom goal counts only when EndPoint is an array with at least three values.
            bool hasGoal = map.Base?.EndPoint is { Length: >= 3 };
            // The summary is built only when IsRepaint holds and is null otherwise. For example, 3
            // spawns with a required but missing goal reads "3 spawns · goal open".
            string sum = !IsRepaint ? null : Loc.Tr($"{sp} Spawns", $"{sp} spawns")
                + (needGoal ? (hasGoal ? Loc.Tr(" · Ziel ✓", " · goal ✓") : Loc.Tr(" · Ziel offen", " · goal open")) : "");
            if (!BeginSection("gm.flow", Loc.Tr("Ablauf: Start und Ziel", "Flow: start and goal"),
                sum, true, IconId.Route)) return;

            // --- Spawns: eigene Zeile; ohne welche starten alle am Strand (Spiel-Spawns) --------------
            InCaption(Loc.Tr($"Start – Spawnpunkte ({sp})", $"Start – spawn points ({sp})"));
            // The index passed is the marker's position in the full session list, not its position
            // among spawns.
            var markers = EditorSession.Markers;
            for (int i = 0; i < markers.Count; i++)
                if (markers[i].Type == ForgeTag.MarkerType.Spawn) WoMarkerRow(markers[i], i);

            // Three buttons share the row in thirds with 4-pixel gaps, each (width − 8) / 3 wide.
            var hr = Line(28f);
            float hw = (hr.width - 8f) / 3f;
            if (ButtonAt(new Rect(hr.x, hr.y, hw, hr.height), Loc.Tr("Hier", "Here"), _primary, IconId.Plus,
                    Loc.Tr("Ein Spawnpunkt, wohin die Kamera schaut.",
                        "One spawn point where the camera looks.")))
                Later(WoAddSpawnAhead);
            if (ButtonAt(new Rect(hr.x + hw + 4f, hr.y, hw, hr.height), Loc.Tr("Klicken", "Click"), _button,
                    IconId.Cursor,
                    Loc.Tr("Werkzeug: in die Welt klicken setzt einen Spawnpunkt (Umschalt hält das " +
                           "Werkzeug für weitere).",
                        "Tool: clicking into the world places a spawn point (Shift keeps the tool for more).")))
                Later(() => Tools?.BeginPlaceSpecial("spawn"));
            // missing is never negative. With n = 4 and sp = 1 the button offers "Ring +3"; once
            // nothing is missing it falls back to adding 4.
            int missing = System.Math.Max(0, n - sp);
            if (ButtonAt(new Rect(hr.x + 2f * (hw + 4f), hr.y, hw, hr.height),
                    missing > 0 ? Loc.Tr($"Kreis +{missing}", $"Ring +{missing}") : Loc.Tr("Kreis +4", "Ring +4"),
                    _button, IconId.Person,
                    Loc.Tr($"Setzt Spawnpunkte im Kreis um den Blickpunkt, alle zur Mitte gewandt – bis " +
                           $"{n} Spieler (Spieleranzahl der Karte).",
                        $"Places spawn points in a ring around the view point, all facing the centre – up to " +
                        $"{n} players (the map's player count).")))
            {
                // The count is fixed at click time, so the deferred ring uses the number that was
                // shown.
                int count = missing > 0 ? missing : 4;
                Later(() => GmSpawnRing(count));
            }

            // No spawns means the game's beach spawns are used. Fewer spawns than n only triggers
            // a note, not an error.
            if (sp == 0)
                Muted(Loc.Tr("Ohne eigene Spawns starten alle an den Spawns des Spiels (Strand).",
                    "Without own spawns everyone starts at the game's spawns (beach)."));
            else if (sp < n)
                Muted(Loc.Tr($"Die Karte ist für bis zu {n} Spieler – je Spieler ein eigener Spawn.",
                    $"The map is for up to {n} players – one spawn each."));

            // --- Ziel: Klettern (End-Markierung) ------------------------------------------------------
            if (g.Engine == "climb" && g.ClimbR.Goal != "hold")
            {
                // This block shows for the climb engine unless the goal is "hold". It also shows
                // for nadir endings, where needGoal is false.
                InCaption(Loc.Tr("Ziel – Ende der Karte", "Goal – end of the map"));
                bool nadir = string.Equals(map.Base?.EndMode, "nadir", StringComparison.OrdinalIgnoreCase);
                // The chip matching the current end mode is highlighted. Picking either option
                // calls GmSetEnding, even for the mode that is already set.
                WoChoiceRow(Loc.Tr("Ende", "Ending"), new[] { "helicopter", "nadir" },
                    m => m == "nadir" ? "Nadir" : Loc.Tr("Gipfel / Helikopter", "Summit / helicopter"),
                    m => m == (nadir ? "nadir" : "helicopter"),
                    m => Later(() => GmSetEnding(m)),
                    m => m == "nadir"
                        ? Loc.Tr("Das End-Lagerfeuer warpt beim Anzünden alle ins Void des Spiels – mit " +
                                 "dessen eigenem Ausgang (Tor).",
                            "Lighting the end campfire warps everyone into the game's Void – with its own " +
                            "exit gate.")
                        : Loc.Tr("Eine gezündete Leuchtfackel am Ziel ruft den Helikopter: Er fliegt an und " +
                                 "lässt das Seil herab.",
                            "A lit flare at the goal calls the helicopter: it flies in and lowers the rope."));
                if (!nadir)
                {
                    // The goal text uses the own point first. Otherwise it uses the campfire after
                    // plan segment EndSegment when that index is 0 or more, and otherwise the
                    // game's original summit.
                    string at = hasGoal ? Loc.Tr("eigener Punkt", "own point")
                        : map.Base != null && map.Base.EndSegment >= 0
                            ? Loc.Tr("Lagerfeuer nach " + MpPlanLabel(map, map.Base.EndSegment),
                                "campfire after " + MpPlanLabel(map, map.Base.EndSegment))
                            : Loc.Tr("Original-Gipfel des Spiels", "the game's original summit");
                    KeyValue(Loc.Tr("Ziel", "Goal"), at);
                    var sr = Line(28f);
                    // With a custom goal the row splits into thirds to fit the reset button;
                    // without one, two halves.
                    float sw = hasGoal ? (sr.width - 8f) / 3f : (sr.width - 4f) / 2f;
                    if (ButtonAt(new Rect(sr.x, sr.y, sw, sr.height), Loc.Tr("Klicken", "Click"), _primary,
                            IconId.Target,
                            Loc.Tr("In die Welt klicken: Hier ruft die Leuchtfackel den Helikopter.",
                                "Click into the world: the flare calls the helicopter here.")))
                        Later(() => Tools?.BeginPlaceSpecial("summit"));
                    if (ButtonAt(new Rect(sr.x + sw + 4f, sr.y, sw, sr.height), Loc.Tr("Hier", "Here"), _button,
                            IconId.Plus,
                            Loc.Tr("Ziel dorthin, wohin die Kamera schaut.",
                                "Goal where the camera looks.")))
                        Later(GmGoalAhead);
                    // Short-circuit: without a custom goal the reset button is not drawn at all.
                    if (hasGoal && ButtonAt(new Rect(sr.x + 2f * (sw + 4f), sr.y, sw, sr.height),
                            Loc.Tr("Zurück", "Reset"), _button, IconId.Undo,
                            Loc.Tr("Eigenen Punkt löschen – dann gilt wieder das Ende laut Biom-Plan.",
                                "Delete the own point – the biome plan's end applies again.")))
                        Later(() =>
                        {
                            // The own point is cleared and committed, and then the ending is
                            // placed again. A failing placement is only logged, so the markers are
                            // still refreshed afterwards.
                            SummitMarker.Set(EditorSession.Map, null);
                            EditorSession.Commit();
                            try
                            {
                                Build.EndingPlacer.Apply(EditorSession.Map,
                                    Zorro.Core.Singleton<MapHandler>.Instance);
                            }
                            catch (Exception e)
                            {
                                Plugin.Log.LogWarning("[Forge/Editor] Ende: " + e.Message);
                            }

                            EditorSession.RefreshMarkers();
                        });
                    // The radius is formatted with "0", so the text reads "45 m".
                    Hint(Loc.Tr($"Eine gezündete Leuchtfackel im Umkreis von " +
                                $"{45f:0} m ruft den Helikopter; wer oben " +
                                "ist, zählt als gerettet.",
                        $"A lit flare within {45f:0} m calls the " +
                        "helicopter; whoever is up there counts as rescued."));
                    // Campfires configured to lead into the Nadir are listed as an alternative
                    // ending next to the helicopter goal.
                    var fires = GmNadirFires(map);
                    if (fires.Count > 0)
                        Muted(Loc.Tr("Alternatives Ende: Lagerfeuer " +
                                     string.Join(", ", fires.Select(f => GmFireName(map, f)))
                                     + " führt ins Nadir (am Lagerfeuer einstellbar).",
                            "Alternative ending: campfire " +
                            string.Join(", ", fires.Select(f => GmFireName(map, f)))
                            + " leads into the Nadir (set at the campfire)."));
                }
                else GmNadir(map);
            }

            // Closes the flow section on every path where BeginSection returned true.
            EndSection();
        }

        /// <summary>
        /// Das Ende der Karte setzen oder wechseln – Gipfel/Helikopter oder das Nadir. Danach wird die
        /// Karte gespeichert und neu aufgebaut und das Ende neu platziert.
        /// </summary>
        private void GmSetEnding(string mode)
        {
            // Without a map or its Base, nothing changes and nothing is committed.
            var map = EditorSession.Map;
            if (map?.Base == null) return;
            // The old mode is read before EndMode is overwritten. The helicopter branch needs it
            // to decide whether to drop the Nadir.
            bool wasNadir = string.Equals(map.Base.EndMode, "nadir", StringComparison.OrdinalIgnoreCase);
            if (mode == "nadir")
            {
                // Starts from the campfires already configured for the Nadir. If there are none,
                // one stage fire is chosen below as a fallback.
                var fires = GmNadirFires(map);
                if (fires.Count == 0)
                {
                    // Ohne eigenes Ziellager: das Staffelfeuer nehmen, sichtbare zuerst, dann das höchste.
                    var eigen = StageFires.All.Where(k => k.Fire != null).OrderByDescending(k => k.Visible)
                        .ThenByDescending(k => k.Slot).FirstOrDefault();
                    // If no stage fire has a Fire, the list stays empty.
                    if (eigen != null) fires.Add(eigen.Key);
                }

                // A NadirSpec with way "fire" is created only when none exists. An existing fire
                // list is kept, and only a missing or empty one is replaced, with null when no
                // fire was found.
                map.Base.Nadir ??= new NadirSpec { Way = "fire" };
                if (map.Base.Nadir.Fires == null || map.Base.Nadir.Fires.Count == 0)
                    map.Base.Nadir.Fires = fires.Count > 0 ? fires : null;
                // The end mode is set only after the Nadir data is in place.
                map.Base.EndMode = mode;
                // Eigener Gipfelpunkt und Nadir schließen sich aus.
                if (map.Base.EndPoint != null)
                {
                    // Setting the nadir ending removes a custom summit point, and the message
                    // tells the user.
                    map.Base.EndPoint = null;
                    EditorSession.Say(Loc.Tr("Nadir: der eigene Gipfelpunkt ist entfernt – das Ende ist " +
                                             "jetzt das Nadir.",
                        "Nadir: the own summit point was removed – the end is now the Nadir."), 5f, true);
                }
            }
            else
            {
                // The Nadir is removed only when the map was nadir before. Choosing helicopter on
                // a helicopter map leaves any existing Nadir data alone.
                map.Base.EndMode = mode;
                // Helikopter: das Nadir wieder aus der Karte nehmen.
                if (wasNadir && map.Base.Nadir != null)
                {
                    map.Base.Nadir = null;
                    EditorSession.Say(Loc.Tr("Helikopter: das Nadir ist wieder aus der Karte (nur wenn " +
                                             "gewählt, bleibt es drin).",
                        "Helicopter: the Nadir is out of the map again (it only stays when chosen)."), 5f, true);
                }
            }

            // The map is committed and rebuilt first, and then the ending is placed on the current
            // MapHandler. A failure in placement is logged as a warning and does not stop the
            // marker refresh.
            EditorSession.CommitAndRebuild(true);
            try
            {
                Build.EndingPlacer.Apply(map, Zorro.Core.Singleton<MapHandler>.Instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Editor] Ende: " + e.Message);
            }

            // Markers are refreshed last, so the editor reflects the ending as it now stands.
            EditorSession.RefreshMarkers();
        }
    }
}
