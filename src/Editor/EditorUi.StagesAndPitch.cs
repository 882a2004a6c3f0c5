/*
 * Draws two editor panels: a pitch builder and a stage-route checklist. GmPitch edits the shared
 * _pitch settings. It hands the build to GmCreatePitchAhead, which places the pitch on the ground
 * in front of the camera. WoStages collects the campfire kits, sorts them by play order and counts
 * the missing pieces. It then draws one row each for the start, every campfire and the goal
 * through WoStageRow. That row returns an action index (0 place, 1 select and fly, 2 reset), which
 * the caller turns into a deferred action through Later. The static helpers work out stage names
 * and the end and summit conditions from map.Base.
 */
using System;
using System.Linq;
using UnityEngine;
using Zorro.Core;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using OrderChains = LorviNex.Build.SegmentChain;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        private void GmPitch()
        {
            // The frameless goal-zone list is fetched before BeginSection, so the header can show
            // its count. It is reused for the warning further down.
            var openless = EditorSession.GoalZonesWithoutFrame();
            // The header text is built only on repaint passes and is null otherwise. It is an
            // empty string when every goal zone has a frame.
            var stat = IsRepaint ? (openless.Count > 0 ? Loc.Tr($"{openless.Count} Tor(e) ohne Gestell", $"{openless.Count} goal(s) without frame") : "") : null;
            // When BeginSection returns false, the method returns at once and never reaches
            // EndSection.
            if (!BeginSection("gm.pitch", Loc.Tr("Spielfeld bauen", "Build a pitch"), stat, false, IconId.Grid)) return;
            Muted(Loc.Tr("Legt ein ganzes Feld dort an, wohin die Kamera schaut (Längsachse = Blickrichtung): Rasen in Streifen, Kreidelinien, Eckfahnen, zwei Tore mit Gestell, Netz und Zone, den Anstoßpunkt und die Team-Spawns. Am besten auf flachem Boden.",
                          "Builds a whole pitch where the camera looks (long axis = view direction): striped grass, chalk lines, corner flags, two goals with frame, net and zone, the kick-off spot and the team spawns. Best on flat ground."));
            var p = _pitch;
            // Length and width snap to whole metres within the slider ranges (20–140 m and 12–90
            // m).
            p.Length       = Mathf.Round(Slider(Loc.Tr("Länge", "Length"), p.Length, 20f, 140f, "m"));
            p.Width        = Mathf.Round(Slider(Loc.Tr("Breite", "Width"), p.Width, 12f, 90f, "m"));
            // Snaps to half metres: a slider value of 7.3 becomes 14.6, rounds to 15, and ends as
            // 7.5.
            p.GoalWidth    = Mathf.Round(Slider(Loc.Tr("Torbreite", "Goal width"), p.GoalWidth, 2f, 14f, "m") * 2f) / 2f;
            // Snaps to tenths: 2.44 becomes 24.4, rounds to 24, and ends as 2.4. Goal depth below
            // uses the same scheme.
            p.GoalHeight   = Mathf.Round(Slider(Loc.Tr("Torhöhe", "Goal height"), p.GoalHeight, 1.2f, 6f, "m") * 10f) / 10f;
            p.GoalDepth    = Mathf.Round(Slider(Loc.Tr("Tortiefe", "Goal depth"), p.GoalDepth, 0.8f, 5f, "m") * 10f) / 10f;
            // The float slider is rounded to a whole spawn count from 0 to 6.
            p.SpawnsPerTeam = Mathf.RoundToInt(Slider(Loc.Tr("Spawns je Team", "Spawns per team"), p.SpawnsPerTeam, 0f, 6f, ""));
            p.Stripes = Toggle(Loc.Tr("Rasen in Streifen", "Striped grass"), p.Stripes);
            // A choice shows as selected only when both of its grass colours match the current
            // pair. A click writes both colours to _pitch through Later rather than inside the
            // draw code.
            if (p.Stripes) Grid(PitchGrassChoices, 3, c => Loc.Tr(c.labelDe, c.labelEn),
                c => c.a == p.GrassA && c.b == p.GrassB, c => Later(() => { _pitch.GrassA = c.a; _pitch.GrassB = c.b; }));
            p.Lines = Toggle(Loc.Tr("Kreidelinien", "Chalk lines"), p.Lines);
            p.Flags = Toggle(Loc.Tr("Eckfahnen (Teamfarben)", "Corner flags (team colours)"), p.Flags);
            p.Goals = Toggle(Loc.Tr("Tore mit Gestell und Zone", "Goals with frame and zone"), p.Goals);
            if (p.Goals)
            {
                InCaption(Loc.Tr("Torgestell", "Goal frame"));
                // Post and net choices match on their material alone. The grids appear only while
                // goals are enabled.
                Grid(GoalPostChoices, 3, ChoiceLabel, c => c.mat == p.PostMaterial,
                    c => Later(() => _pitch.PostMaterial = c.mat));
                Grid(GoalNetChoices, 3, ChoiceLabel, c => c.mat == p.NetMaterial,
                    c => Later(() => _pitch.NetMaterial = c.mat));
            }
            p.Kickoff = Toggle(Loc.Tr("Anstoßpunkt (falls noch keiner)", "Kick-off spot (if none yet)"), p.Kickoff);
                // Feldplan-Knopf im Primärstil.
            if (Button(Loc.Tr("Spielfeld hier anlegen", "Build pitch here"), Btn.Primary, IconId.Plus, null, 28f))
                Later(GmCreatePitchAhead);

            // The warning and the repair button appear only when at least one goal zone has no
            // frame.
            if (openless.Count > 0)
            {
                Callout(Loc.Tr($"{openless.Count} Tor-Zone(n) ohne sichtbares Gestell – im Spiel sieht man das Tor nicht.",
                              $"{openless.Count} goal zone(s) without a visible frame – players won't see the goal."), CalloutKind.Warn);
                if (Button(Loc.Tr("Gestelle für alle Tor-Zonen bauen", "Build frames for all goal zones"), Btn.Normal, IconId.Box, null, 28f))
                    Later(() =>
                    {
                        // The list is fetched again inside the deferred action, so it reflects the
                        // zones at the time the action runs. n counts only the frames
                        // BuildGoalFrame actually returned, so failed builds are not reported.
                        int n = 0;
                        foreach (int z in EditorSession.GoalZonesWithoutFrame())
                            if (EditorSession.BuildGoalFrame(z, _pitch) != null) n++;
                        EditorSession.Say(Loc.Tr($"{n} Torgestell(e) gebaut – Maße aus den Zonen.",
                                                $"{n} goal frame(s) built – sized from the zones."), 4);
                    });
            }
            EndSection();
        }

        private void GmCreatePitchAhead()
        {
            // Both the camera and a resolved ground point are required. Either can be missing, and
            // then nothing is built.
            var cam = Camera != null ? Camera.Cam : null;
            Vector3? ground = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint(null) : null;
            if (ground == null || cam == null)
            {
                EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Stelle schauen, wo das Feld hin soll.",
                                        "No ground in sight – look at the spot where the pitch should go first."), 4);
                return;
            }
            // Only the camera's yaw is used, so camera pitch and roll do not tilt the pitch. The
            // yaw is rounded to the nearest 5°: 93.4 becomes 18.68, rounds to 19, and ends as 95.
            float yaw = cam.transform.eulerAngles.y;
            yaw = Mathf.Round(yaw / 5f) * 5f;                // hübsch in 5°-Schritten
            // CreatePitch returns a message or null. The undo hint is shown only alongside a
            // non-null message.
            string line = EditorSession.CreatePitch(ground.Value, yaw, _pitch);
            if (line != null) EditorSession.Say(line + Loc.Tr(" Strg+Z nimmt es zurück.", " Ctrl+Z undoes it."), 6);
        }

        private void WoStages(PeakMap map)
        {
            // Kits without a Fire object are dropped, so every row below has a real campfire
            // behind it.
            var fires = StageFires.All
                .Where(k => k != null && k.Fire != null)
                .ToList();
            // The play order drives the sort below. A slot that is absent from the order gets an
            // IndexOf of -1 and sorts ahead of all ordered slots.
            var order = OrderChains.PlayOrder(map, false);
            // Die Stationen in Spielreihenfolge.
            fires.Sort((x, y) => order.IndexOf(x.Slot).CompareTo(order.IndexOf(y.Slot)));
            // The spawn count is zero when Spawns or its Points list is null.
            int spawnCount = map.Spawns?.Points?.Count ?? 0;
            // The start segment is clamped to 0–4 before its mode is checked, so 7 is checked as 4
            // and -1 as 0.
            int etappe = Mathf.Clamp(map.Base.StartSegment, 0, 4);
            bool nakedStart = NativeStripper.IsNaked(BiomePlan.ModeOf(map, etappe));
            // The start counts as missing only when there are no custom spawns and the starting
            // stage is bare.
            bool openless = spawnCount == 0 && nakedStart;
            // The missing count adds three parts: one for a missing start, one per bare unplaced
            // campfire that the map still needs, and one for a missing summit. For example, a bare
            // start with no spawns, two bare unplaced fires and a missing summit gives 4.
            int missing = (openless ? 1 : 0) + fires.Count(k => k.Naked && !k.Placed && !IsEndOnlyStation(map, k))
                        + (SummitMissing(map) ? 1 : 0);
            string stat = missing > 0 ? Loc.Tr($"{missing} fehlt", $"{missing} missing") : Loc.Tr("vollständig", "complete");
            // The section header is flagged whenever something is missing.
            if (!BeginSection("wo.stages", Loc.Tr("Etappen: Start, Lagerfeuer, Ziel", "Stages: start, campfires, goal"), stat, missing > 0, IconId.Route)) return;
            Hint(Loc.Tr("Der Weg deiner Karte: Start → Lagerfeuer jeder Etappe (Anzünden schaltet weiter) → Gipfel. „Setzen“ und dann in die Welt klicken.",
                        "Your map's route: start → each stage's campfire (lighting it moves on) → summit. Press “Place”, then click into the world."));
            if (missing > 0)
                Callout(Loc.Tr("Rot = fehlt noch. Bei „nackt“ bringt eine Etappe nichts mit – Spawnpunkte, Lagerfeuer und Gipfel setzt du selbst.",
                              "Red = still missing. On “Bare” a stage brings nothing – you place spawn points, campfires and the summit yourself."), CalloutKind.Warn);

            // Start
            string spawnState = spawnCount > 0
                ? Loc.Tr($"{spawnCount} eigene", $"{spawnCount} custom")
                : openless ? Loc.Tr("fehlt (Spiel-Spawns im Leeren)", "missing (game spawns in the void)")
                : Loc.Tr("Spiel-Standard", "game default");
            // This is the first spawn-point marker, or -1 if there is none. Only a found marker
            // enables the fly button.
            int spawnIndex = EditorSession.Markers.FindIndex(m => m.Type == ForgeTag.MarkerType.SpawnPoint);
            // The start row has no reset. Its state is green with custom spawns, red when missing,
            // and neutral while the game default applies.
            int a = WoStageRow(IconId.Person, Loc.Tr("Start (Spawnpunkte)", "Start (spawn points)"), spawnState,
                spawnCount > 0 ? StageState.Ok : openless ? StageState.Missing : StageState.Neutral,
                canFly: spawnIndex >= 0, canReset: false,
                tip: Loc.Tr("Neuen Spawnpunkt setzen: in die Welt klicken. Spieler 1 startet an Spawn 1, Spieler 2 an Spawn 2 …",
                            "Place a new spawn point: click into the world. Player 1 starts at spawn 1, player 2 at spawn 2 …"));
            if (a == 0) Later(() => Tools?.BeginPlaceSpecial("spawn"));
            else if (a == 1) Later(() => SelectFromList(ForgeTag.Kind.Marker, spawnIndex));

            // Lagerfeuer je Abschnitt
            foreach (var kit in fires)
            {
                bool isEndOnly = IsEndOnlyStation(map, kit);           // eigener Zielpunkt: das Lagerfeuer braucht keine Pflege
                bool isEnd = IsEndStation(map, kit);                    // die Station, an der die Etappe dieser Karte endet
                // Each title carries the stage number and either the map's custom name or the
                // biome label.
                string title = Loc.Tr("Lagerfeuer " + WoStageName(map, kit.Slot), "Campfire " + WoStageName(map, kit.Slot));
                string state;
                StageState st;
                // The checks run in order of precedence: placed, then original, then not needed
                // because the goal is an own point, then missing. Only the last one turns the row
                // red.
                if (kit.Placed) { state = Loc.Tr("gesetzt", "placed"); st = StageState.Ok; }
                else if (!kit.Naked) { state = Loc.Tr("Original", "original"); st = StageState.Neutral; }
                else if (isEndOnly) { state = Loc.Tr("nicht nötig (Ziel = eigener Punkt)", "not needed (goal = own point)"); st = StageState.Neutral; }
                else { state = Loc.Tr("fehlt (unsichtbar)", "missing (invisible)"); st = StageState.Missing; }
                if (isEnd) state += Loc.Tr(" · Ende", " · end");
                // The marker is matched to the kit by stage key, ignoring case.
                int markerIndex = EditorSession.Markers.FindIndex(m => m.IsStageFire &&
                    string.Equals(m.StageKey, kit.Key, System.StringComparison.OrdinalIgnoreCase));
                // Reset is offered only for a placed fire, because clearing an unplaced one would
                // change nothing.
                int act = WoStageRow(IconId.Fire, title, state, st,
                    canFly: markerIndex >= 0, canReset: kit.Placed,
                    tip: isEnd
                        ? Loc.Tr("Das Lagerfeuer am Ende der Karte: Leuchtfackel hier ruft den Helikopter (oder Warp in den Nadir).",
                                 "The campfire at the end of the map: a flare here calls the helicopter (or warps to the Nadir).")
                        : Loc.Tr("Anzünden schaltet in die nächste Etappe (Kapitel, Himmel, Nebel). Proviant kommt mit; eine Statue zum Wiederbeleben setzt du als „RespawnChest“ aus dem Katalog.",
                                 "Lighting it moves on to the next stage (chapter, sky, fog). Its food comes along; place a revive statue as “RespawnChest” from the catalog."));
                // The key is copied now, so the deferred action uses this kit's key. Reset clears
                // the fire's placement with null and default values, then commits and refreshes
                // the marker list.
                if (act == 0) { var key = kit.Key; Later(() => Tools?.BeginPlaceSpecial("fire:" + key)); }
                else if (act == 1) { int idx = markerIndex; Later(() => SelectFromList(ForgeTag.Kind.Marker, idx)); }
                else if (act == 2) { var key = kit.Key; Later(() => { StageFires.Set(map, key, null, default); EditorSession.Commit(); EditorSession.RefreshMarkers(); }); }
            }

            // Ziel
            bool hasOwnPoint = map.Base.EndPoint != null && map.Base.EndPoint.Length >= 3;
            // The goal state follows a fixed order. An own end point (at least three values) comes
            // first. Next is an end segment of 0 or more, which ends at that segment's last
            // campfire. Then comes a missing summit, and otherwise the original summit of the
            // final biome.
            string goalState;
            StageState goalStage;
            if (hasOwnPoint) { goalState = Loc.Tr("eigener Punkt", "own point"); goalStage = StageState.Ok; }
            else if (map.Base.EndSegment >= 0) { goalState = Loc.Tr("am Lagerfeuer " + WoStageName(map, OrderChains.LastStation(map.Base.EndSegment)), "at campfire " + WoStageName(map, OrderChains.LastStation(map.Base.EndSegment))); goalStage = StageState.Neutral; }
            else if (SummitMissing(map)) { goalState = Loc.Tr("fehlt (Gipfel unsichtbar)", "missing (summit invisible)"); goalStage = StageState.Missing; }
            else { goalState = Loc.Tr("Original-Gipfel (" + BiomePlan.FinalBiome(map.Base) + ")", "original summit (" + BiomePlan.FinalBiome(map.Base) + ")"); goalStage = StageState.Neutral; }
            // This is the first summit marker, or -1. It is used for the fly button.
            int summitIndex = EditorSession.Markers.FindIndex(m => m.IsSummit);
            // Reset applies only to an own end point.
            int f = WoStageRow(IconId.Target, Loc.Tr("Ziel (Gipfel)", "Goal (summit)"), goalState, goalStage,
                canFly: summitIndex >= 0, canReset: hasOwnPoint,
                tip: Loc.Tr("Hier endet die Karte: Eine gezündete Leuchtfackel im Umkreis von 45 m ruft den Helikopter – Seil hoch, Sieg.",
                            "The map ends here: a lit flare within 45 m calls the helicopter – up the rope, victory."));
            if (f == 0) Later(() => Tools?.BeginPlaceSpecial("summit"));
            else if (f == 1) Later(() => SelectFromList(ForgeTag.Kind.Marker, summitIndex));
            else if (f == 2) Later(() =>
            {
                // Clearing the summit is committed before EndingPlacer runs again. A failure there
                // is only logged as a warning, and the markers are refreshed either way.
                SummitMarker.Set(map, null);
                EditorSession.Commit();
                try { EndingPlacer.Apply(map, MapHandler.Instance); } catch (System.Exception e) { Plugin.Log.LogWarning($"[Forge/Editor] Ende: {e.Message}"); }
                EditorSession.RefreshMarkers();
            });

            // This hint shows only when no campfires were found and the start is below segment 4.
            if (fires.Count == 0 && map.Base.StartSegment < 4)
                Muted(Loc.Tr("Keine Lagerfeuer gefunden – sie entstehen beim Aufbau; nach dem nächsten Spielstart stehen sie hier.",
                             "No campfires found – they are created during the build; after the next game start they show up here."));
            EndSection();
        }

        private int WoStageRow(IconId icon, string title, string state, StageState st, bool canFly, bool canReset, string tip)
        {
            // Each row is 56 px tall. The title and the Place button share the top half, while the
            // state text and the two small buttons share the bottom half.
            Rect r = Line(56f);
            Color dot = st == StageState.Missing ? Pal.Red : st == StageState.Ok ? Pal.Green : Pal.Muted;
            const float flyW = 24f;
            // The Place button takes 32% of the row width, capped at 98 px. A 250 px row gives 80
            // px, and a 400 px row gives 98.
            float okW = Mathf.Min(98f, r.width * 0.32f);
            // This reserves room for two 24 px icon buttons with 4 px gaps, 56 px in total.
            float flyRight = (flyW + 4) * 2;
            float okLeft = r.xMax - okW - 6;
            float textLeft = r.x + 32;
            // The title stops before the Place button, and the state text stops before the icon
            // buttons. With x = 0 and xMax = 400: textLeft is 32, textW is 264, and stateW is 400
            // − 56 − 4 − 32 = 308.
            float textW = okLeft - textLeft;
            float stateW = r.xMax - flyRight - 4 - textLeft;
            // Drawing happens only on repaint passes, while the buttons below are handled on every
            // event.
            if (IsRepaint)
            {
                _card.Draw(r, GUIContent.none, false, false, false, false);
                var old = GUI.color; GUI.color = dot;
                // A 3 px bar on the left edge is tinted with the state colour.
                GUI.DrawTexture(new Rect(r.x + 4, r.y + 6, 3, r.height - 12), Texture2D.whiteTexture);
                GUI.color = old;
                Icon(new Rect(r.x + 11, r.y + 7, 16, 16), icon, dot);
                Lbl(new Rect(textLeft, r.y + 3, textW, 24), title, _rowLabel);
                // The hex strings are computed on first use and cached in _woHexRed and
                // _woHexGreen. Ok states also get a check mark.
                string stateText = st == StageState.Missing ? "<color=#" + (_woHexRed ??= ColorUtility.ToHtmlStringRGB(Pal.Red)) + ">" + state + "</color>"
                                 : st == StageState.Ok ? "<color=#" + (_woHexGreen ??= ColorUtility.ToHtmlStringRGB(Pal.Green)) + ">✓ " + state + "</color>"
                                 : state;
                Lbl(new Rect(textLeft, r.y + 27, stateW, 24), stateText, _status);
            }
            // The tooltip area covers the left part of the row up to the end of the state text,
            // leaving out the buttons.
            var region = new Rect(r.x, r.y, stateW + textLeft - r.x, r.height);
            if (IsRepaint && Hover(region)) Tip(region, title + " · " + state + "\n" + tip);

            // The result stays -1 when no button was clicked.
            int act = -1;
            // Platz setzen
            if (ButtonAt(new Rect(r.xMax - okW - 3, r.y + 3, okW, 24), Loc.Tr("Setzen", "Place"),
                         st == StageState.Missing ? _primary : _button, IconId.Target,
                         Loc.Tr("Setzen: nächster Klick in die Welt (auf eigenen Boden) · Esc bricht ab", "Place: next click into the world (on your own ground) · Esc cancels"), TextAnchor.MiddleCenter))
                act = 0;
            // The outer enabled state is saved and combined with each flag, so an already disabled
            // GUI stays disabled. It is restored at the end so the change does not leak into later
            // controls.
            bool was = GUI.enabled;
            float y2 = r.y + 27;
            GUI.enabled = was && canFly;
            if (ButtonAt(new Rect(r.xMax - flyW - 3, y2, flyW, 22), "", _ghost, IconId.Camera, Loc.Tr("Auswählen und hinfliegen", "Select and fly there"), TextAnchor.MiddleCenter)) act = 1;
            GUI.enabled = was && canReset;
            // The reset button sits left of the fly button. Its left edge is at xMax − 55, while
            // the fly button starts at xMax − 27.
            if (ButtonAt(new Rect(r.xMax - flyRight - 3 + 4, y2, flyW, 22), "", _ghost, IconId.Undo,
                         Loc.Tr("Eigenen Platz entfernen (bei „nackt“ wieder unsichtbar)", "Remove the own place (invisible again on “Bare”)"), TextAnchor.MiddleCenter)) act = 2;
            GUI.enabled = was;
            LayoutSpace(3);
            return act;
        }

        // ───────────────────────────────────── Hilfen: Etappennamen, Farbe je Zustand, Warnhinweis ──────────────────────────────────

        private static string WoStageName(PeakMap map, int slot)
        {
            // A non-blank custom name stored under the segment's name takes priority. Otherwise
            // the biome of the base slot is shown, and slots of 5 and above are marked as copies.
            string name = SegmentPlacer.Name(slot);
            if (map.Base.SegmentNames != null && map.Base.SegmentNames.TryGetValue(name, out var custom) && !string.IsNullOrWhiteSpace(custom))
                return SegmentFocus.NumberOf(slot) + " " + custom;                  // eigener Name aus der Karte
            int baseSlot = SegmentPlacer.BaseSlotOf(slot);
            string biome = BiomePlan.BiomeOfRow(map.Base, baseSlot, name);
            return SegmentFocus.NumberOf(slot) + " " + ScatterPresets.BiomeLabel(biome)
                   + (slot >= 5 ? Loc.Tr(" (Kopie)", " (copy)") : "");
        }

        private static bool IsEndStation(PeakMap map, StageFires.Kit kit)
        {
            // All three conditions must hold: an end segment is set, the kit's base slot is that
            // segment, and the kit is the segment's last station.
            return map.Base.EndSegment >= 0
                && SegmentPlacer.BaseSlotOf(kit.Slot) == map.Base.EndSegment
                && OrderChains.LastStation(map.Base.EndSegment) == kit.Slot;
        }

        /// <summary>
        /// An end station is "end only" when the map also has its own end point. Its campfire then
        /// no longer counts as missing.
        /// </summary>
        private static bool IsEndOnlyStation(PeakMap map, StageFires.Kit kit)
            => IsEndStation(map, kit) && map.Base.EndPoint != null && map.Base.EndPoint.Length >= 3;

        /// <summary>Kein eigenes Ziel gesetzt, die Gipfel-Etappe ist aktiv und „nackt“? Dann ist „Ziel“ Rot.</summary>
        private static bool SummitMissing(PeakMap map)
        {
            // An end segment or an own end point means the goal lies elsewhere. Segment 4 is the
            // stage checked here, and when it is switched off nothing is missing.
            if (map.Base.EndSegment >= 0 || (map.Base.EndPoint != null && map.Base.EndPoint.Length >= 3)) return false;
            if (SegmentChain.IsOff(map, 4)) return false;
            return NativeStripper.IsNaked(BiomePlan.ModeOf(map, 4));
        }

        /// <summary>
        /// Wraps s in a fixed rich-text colour tag. Acc below does the same with another colour.
        /// </summary>
        private static string Mut(string s) => "<color=#a89a8a>" + s + "</color>";          // gedämpft
        private static string Acc(string s) => "<color=#f8b344>" + s + "</color>";         // Akzent
    }
}
