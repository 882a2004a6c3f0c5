/*
 * Checks a built map scene and the active map description against a fixed set of rules and gathers
 * every outcome as a passed or failed label. Validate is the entry point. It first looks at the
 * live scene: MapHandler, segments, campfires, spawn points probed with physics, fog origins,
 * PhotonView IDs and the prop spawners that must fire. It then checks the data of
 * RuntimeGenerator.ActiveMap: teams, spawn capacity, game mode, stages, flags, loot, music, skies,
 * variants and the light volume. All checks write into one shared Result, mostly through Check.
 * MusicProblems, LootProblems, CheckTeams and GameIssues return plain lists of findings that need
 * no scene, and Log prints a finished Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Teams;
using LorviNex.Net;
using UnityEngine;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Build
{
    /// <summary>Strukturelle Prüfung des fertig gebauten Ziels gegen das Sollbild.</summary>
    internal static class MapValidator
    {
        /// <summary>
        /// A prop whose Unit starts with this prefix, compared case-insensitively, counts as a goal
        /// frame in GoalZonesWithoutFrame, so a zone needs no other props around it.
        /// </summary>
        internal const string GoalUnitPrefix = "tor_";

        /// <summary>
        /// Holds the labels of one validation run. Passed is only counted and logged; whether the
        /// run succeeded depends on Failed alone.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Derived from Failed only, so a Result that received no checks at all still reports
            /// Ok.
            /// </summary>
            internal bool Ok => Failed.Count == 0;
            internal readonly List<string> Passed = new List<string>();
            internal readonly List<string> Failed = new List<string>();
        }

        /// <summary>Läuft bei Verbose und im Edit-Start.</summary>
        internal static bool AutoRun => Plugin.Verbose.Value || LorviNex.Launch.LaunchPlan.FlightMode == "edit";

        /// <summary>
        /// Runs the checks in a fixed order and returns one Result. Only a missing MapHandler cuts
        /// the run short; every later check runs even when earlier ones failed. The map is read
        /// again before the team checks, and that second read is the value all data checks below
        /// receive.
        /// </summary>
        internal static Result Validate()
        {
            var result = new Result();

            // Many later checks read fields of this handler, which is why its absence ends the run
            // with a single failure and no passed labels.
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null)
            {
                result.Failed.Add("Kein MapHandler in der Scene.");
                return result;
            }

            // Inactive objects are included in the count, so a second MapHandler that is only
            // disabled still fails this rule.
            Check(result, "Genau ein MapHandler", Object.FindObjectsByType<MapHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length == 1);
            Check(result, "LevelGeneration vorhanden", Object.FindFirstObjectByType<LevelGeneration>() != null);
            Check(result, "PropGrouper auf dem Map-Root", handler.GetComponent<PropGrouper>() != null);
            Check(result, "MapHandler.globalParent gesetzt", handler.globalParent != null);

            // The expected segment count depends on whether the void biome exists in the scene.
            // With it present and five segments, the check fails with the detail "5 gefunden"; a
            // null array fails with "keine".
            var segments = handler.segments;
            var biomes = Peak.VoidBiome.instance != null;
            var expected = biomes ? 6 : 5;   // 5 Etappen + der Nadir (Void-Biom in der Szene)
            Check(result, biomes ? "5 Segmente + Nadir" : "Genau 5 Segmente",
                segments != null && segments.Length == expected,
                segments == null ? "keine" : $"{segments.Length} gefunden");

            // Used below only to ask whether a station is switched off; the data checks later read
            // the active map again.
            var map = RuntimeGenerator.ActiveMap;
            if (segments != null)
            {
                // Every entry, the Nadir included, must have a segmentParent; a null entry fails
                // its own numbered label.
                for (int i = 0; i < segments.Length; i++)
                {
                    var seg = segments[i];
                    Check(result, $"Segment {i} hat segmentParent", seg != null && seg.segmentParent != null);
                }

                // Only the first segment is required to carry wallNext; the others are not checked
                // for it.
                Check(result, "Segment 0 hat wallNext", segments.Length > 0 && segments[0] != null && segments[0].wallNext != null);

                // Only the first four segments are checked for a campfire, fewer if the array is
                // shorter, and switched-off stations are skipped. A missing segmentCampfire goes
                // straight into Failed with no passed counterpart, so the labels for that index
                // differ between the two cases.
                for (int i = 0; i < 4 && i < segments.Length; i++)
                {
                    if (SegmentChain.IsOff(map, i)) continue;   // leere Station: kein Feuer nötig
                    var seg = segments[i];
                    if (seg == null || seg.segmentCampfire == null)
                    {
                        result.Failed.Add($"Segment {i} hat kein segmentCampfire.");
                        continue;
                    }
                    // Inactive children are included, so a disabled second Campfire under the same
                    // root still makes the count 2 and fails the rule. Zero fires fails as well.
                    var fires = seg.segmentCampfire.GetComponentsInChildren<Campfire>(true);
                    Check(result, $"Segment {i} hat genau ein Lagerfeuer", fires.Length == 1);
                }
            }

            // --- Spawn-Punkte ---
            var spawns = SpawnPoint.allSpawnPoints.Where(sp => sp != null).ToArray();
            // With the map's own spawn points active, each point is probed for overlap with solid
            // layers. Otherwise only the number of spawn points found in the scene is checked.
            if (ForgeSpawns.Active)
            {
                Check(result, "Eigene Spawnpunkte vorhanden", spawns.Length > 0);
                // Ein Punkt im Fels oder in einer Wand schleudert den Spieler beim Start weg.
                int wall = LayerMask.GetMask("Terrain", "Map", "Default");
                // Collects the index of every point whose capsule hits something. Points are
                // visited in ascending index order, so the detail lists them sorted.
                var stuck = new List<int>();
                foreach (var sp in spawns.OrderBy(x => x.index))
                {
                    var o = sp.transform.position;
                    // The capsule runs from 0.9 to 1.7 m above the point with radius 0.35 m, so it
                    // covers roughly 0.55 to 2.05 m. The floor the point stands on is therefore
                    // not touched, while rock or a wall at body height is. Trigger colliders are
                    // ignored, and the Default layer is included here.
                    if (Physics.CheckCapsule(o + Vector3.up * 0.9f, o + Vector3.up * 1.7f, 0.35f, wall, QueryTriggerInteraction.Ignore))
                        stuck.Add(sp.index);
                }
                Check(result, "Spawnpunkte frei (nicht in Fels/Wand)", stuck.Count == 0,
                    stuck.Count == 0 ? null
                        : "Spawn " + string.Join(", ", stuck) + " steckt in etwas – der Spieler wird beim Start weggeschleudert");
            }
            else
            {
                // Without the map's own spawns, at least four spawn points from the scene are
                // required.
                Check(result, "Mindestens 4 SpawnPoints", spawns.Length >= 4);
            }
            // The ground probe uses only the Terrain and Map layers, unlike the capsule test
            // above, which also includes Default.
            int ground = LayerMask.GetMask("Terrain", "Map");
            // With no spawn points at all, floored stays 0 and the ground rule fails, and its
            // detail reads "0 von 0".
            int floored = 0;
            // Each ray starts 3 m above the point and reaches 400 m down. For a point at y = 100
            // it covers 103 down to −297, so ground up to 397 m below counts, and so does a
            // surface up to 3 m above the point.
            foreach (var sp in spawns)
            {
                if (sp == null) continue;
                // Ein Punkt unter der Welt lässt den Spieler beim Start ins Leere fallen.
                if (Physics.Raycast(sp.transform.position + Vector3.up * 3f, Vector3.down, 400f, ground, QueryTriggerInteraction.Ignore))
                    floored++;
            }
            // This passes only when every spawn point has ground below it. The message counts the
            // points that do not.
            Check(result, "Boden unter den Spawnpunkten", floored > 0 && floored == spawns.Length,
                $"{spawns.Length - floored} von {spawns.Length} Spawnpunkten hängen über dem Nichts");

            // Inactive fog origins are included in the count of four.
            var fogs = Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Check(result, "Mindestens 4 FogSphereOrigins", fogs.Length >= 4);
            // Only checks that the list exists and has at least one entry; its contents are not
            // inspected.
            Check(result, "MapHandler.biomes ist gefüllt", handler.biomes != null && handler.biomes.Count > 0);

            // Inactive views are included, so a disabled copy still takes part in the duplicate
            // search.
            var views = Object.FindObjectsByType<Photon.Pun.PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // A ViewID of 0 is skipped, so views without an ID never count as duplicates.
            var seen = new HashSet<int>();
            int dup = 0;
            foreach (var v in views)
            {
                if (v == null || v.ViewID == 0) continue;
                // Each repeat after the first counts once. Three views that share one ID give dup
                // = 2.
                if (!seen.Add(v.ViewID)) dup++;
            }
            Check(result, "Keine doppelten PhotonView-IDs", dup == 0, $"{dup} doppelte IDs");

            // --- Netz-IDs der Forge-Objekte ---
            var netAudit = NetViews.Audit(((Component)handler).transform, views);
            // The five network checks all read the counters of one audit over the views under the
            // map root. Start and Capacity in the labels come from the audit; the block end and
            // overflow start in the texts are fixed strings. Each detail names example paths taken
            // from the audit's lists.
            Check(result, "Keine Kopie mit geerbter Szenen-ID", netAudit.Inherited == 0,
                $"{netAudit.Inherited} Kopie(n) tragen die sceneViewId eines anderen Objekts – beim Einschalten zerstört PUN eines davon "
              + "(Kopie ohne NetViews.PrepareClone), z. B. " + string.Join("; ", netAudit.InheritedPaths));
            Check(result, "Forge-Views haben eine Netz-ID", netAudit.Missing == 0,
                $"{netAudit.Missing} von {netAudit.Candidates} ohne ID (kein Gegenstück beim Host, Block und Überlauf voll oder belegt), z. B. " + string.Join("; ", netAudit.MissingPaths));
            Check(result, $"Forge-Netz-IDs im Block ab {netAudit.Start} (bzw. im Überlauf) und angemeldet", netAudit.OutsideBlock == 0,
                $"{netAudit.OutsideBlock} außerhalb von Block bis 9999 und Überlauf ab 1000000001 oder bei Photon nicht auf sie angemeldet, z. B. " + string.Join("; ", netAudit.OutsidePaths));
            // Passes when the candidates fit the capacity. The difference is the number left
            // without a network ID; for example 130 candidates with a capacity of 120 gives 10.
            Check(result, $"Höchstens {netAudit.Capacity} vernetzte Forge-Objekte (Block {netAudit.Start}–9999 + Überlauf)", netAudit.Candidates <= netAudit.Capacity,
                $"{netAudit.Candidates} Forge-Views – zu viele Gegenstände, Koffer, Ranken, Wetterzonen; {netAudit.Candidates - netAudit.Capacity} bleiben ohne Netz-ID");
            Check(result, "Keine fremden Netz-IDs im Forge-Block", netAudit.Foreign == 0,
                $"{netAudit.Foreign} angemeldete Objekte anderer Herkunft im Block, z. B. " + string.Join("; ", netAudit.ForeignPaths));

            // --- Pflicht-Spawner (volle Chance) müssen etwas erzeugt haben; auf einer
            // nackten Karte zählen die unter „Global“ nicht ---
            var stripped = string.Equals(
                LorviNex.Generation.RuntimeGenerator.ActiveMap?.Base?.StripNative, "naked", StringComparison.OrdinalIgnoreCase);
            // A spawner counts as required when it is active in the hierarchy, has at least one
            // spawn set and a chance of 0.999 or more, yet has spawned nothing. On a map whose
            // StripNative is "naked" (case-insensitive), spawners whose direct parent is named
            // Global are left out; only the direct parent's name is compared.
            var required = Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(s => s != null && s.gameObject.activeInHierarchy
                            && s.nrOfSpawns > 0
                            && s.chanceToUseSpawner >= 0.999f
                            && s.currentSpawns == 0
                            && !(stripped && s.transform.parent != null && s.transform.parent.name == "Global"))
                .ToList();
            // The detail names at most the first three empty spawners, with the total in front.
            Check(result, "Alle Pflicht-Spawner haben etwas erzeugt", required.Count == 0,
                $"{required.Count} leer, z. B. " + string.Join(", ", required.Take(3).Select(s => s.name)));

            // --- Teams: eine ungültige Angabe wird übernommen, als wäre sie nicht da – das sieht
            // aus wie ein Fehler im Mechanismus. Hier bekommt der Gestalter den Grund.
            map = RuntimeGenerator.ActiveMap;
            // Team rules run only when the map uses teams at all. A clean result adds one passed
            // label; otherwise each finding becomes its own failed line prefixed with "Teams: ".
            if (UsesTeams(map))
            {
                var teamProblems = CheckTeams(map);
                if (teamProblems.Count == 0)
                    result.Passed.Add("Teams-Block gültig");
                else
                    foreach (var problem in teamProblems)
                        result.Failed.Add("Teams: " + problem);
            }

            // Spawnpunkte für die Spieler im Raum.
            CheckSpawnCapacity(result, map);

            // --- Spielmodus: was die Szene tragen muss, damit der Vertrag gilt ---
            CheckGame(result, map);

            // --- Etappen ---
            CheckStages(result, map);
            CheckFlags(result, map);
            CheckLoot(result, map);
            CheckMusic(result, map);
            CheckSkies(result, map);

            // --- Varianten ---
            CheckVariants(result, map);

            // The light volume check runs last and adds nothing when the build left no volume
            // data.
            CheckLightVolume(result, map);

            return result;
        }

        /// <summary>Verirrte Objekte und das Lichtvolumen: die Voxel-Rechnung hat eine feste
        /// 120-Millionen-Grenze – außerhalb fehlt die gebackene Beleuchtung.</summary>
        private static void CheckLightVolume(Result result, LorviNex.Format.PeakMap map)
        {
            // Without a map, or when the build recorded no full volume, no light label is added at
            // all, neither passed nor failed.
            if (map == null) return;
            // The stray list and the volume figures come from one call and are reported as two
            // separate rules.
            var ls = LightVolumeExtender.Strays(map);
            var s = ls.Volume;
            if (s.Full == null) return;   // keine Hinweise vom Bau

            var out_ = LightVolumeExtender.OutlierText(map, ls.Strays, 10, showOutside: true);
            // Passes only when there are no strays. The part about the shrunken volume is added to
            // the text only when the Outside list has entries. The link distance is printed in
            // whole meters.
            Check(result, "Keine verirrten Objekte oder Zonen weit abseits",
                ls.Strays.Count == 0,
                $"{ls.Strays.Count} Objekt(e)/Zone(n) über {ls.Link:0} m vom Rest der Karte entfernt"
                + (ls.Outside.Count > 0 ? " oder außerhalb des verkleinerten Lichtvolumens" : "")
                + ": " + out_ + " – löschen oder an ihren Platz setzen (Editor: oben in der Szene-Liste"
                + " oder Karte › Offenheit / Licht anklicken)");

            // A shrunken volume always files a failure. Voxel counts are printed in millions with
            // no decimals, so 183,400,000 reads "183". The text then says either that the box was
            // cut around the terrain (Clamped) or that strays were left out, with the coarser
            // spacing when one was used. Objects outside are named after it.
            if (s.Shrunk)
                Check(result, "Spielfläche passt ins Lichtvolumen", false,
                    $"ganze Hülle {s.FullVoxels / 1e6f:0} Mio. Voxel im 5-m-Raster (erlaubt 120 Mio.)"
                    + " – " + (s.Clamped ? $"selbst im {s.Spacing:0.#}-m-Raster zu groß, der Kasten wird um das Gelände gekappt"
                            : "gerechnet wird ohne die verirrten Objekte" + (s.Coarse ? $", im {s.Spacing:0.#}-m-Raster" : ""))
                    + (s.Outliers.Count > 0 ? "; ohne gebackenes Licht (nachts hell, kein Sturm/Nebel): " + LightVolumeExtender.OutlierText(map, s.Outliers, 10, showOutside: true) : ""));
            else
                result.Passed.Add("Spielfläche passt ins Lichtvolumen"
                    + (s.Coarse ? $" (große Karte: {s.Spacing:0.#}-m-Raster statt 5 m, {s.ChosenVoxels / 1e6f:0.0} Mio. Voxel)" : ""));
        }

        /// <summary>Prüft die benannten Verbünde: jede Variantengruppe braucht mindestens zwei
        /// Verbünde, und ein gewürfelter Verbund braucht eine Chance über 0 %.</summary>
        private static void CheckVariants(Result result, LorviNex.Format.PeakMap map)
        {
            // Maps without named units produce no variant labels at all.
            if (ForgeVariants.Count(map) == 0) return;
            // A group with only one member is reported by name, since nothing can be chosen in its
            // place.
            var orphaned = ForgeVariants.Groups(map)
                .Where(kv => kv.Value.Count < 2).Select(kv => kv.Key).ToList();
            Check(result, "Variantengruppen haben mindestens zwei Verbünde",
                orphaned.Count == 0, orphaned.Count == 0 ? null
                    : "allein (steht immer da): " + string.Join(", ", orphaned));

            // Covers rolled units that belong to no variant group and have a chance of 0.001 or
            // less; such a unit is treated as never present. The spec is looked up twice for each
            // name.
            var never = ForgeVariants.Rolled(map)
                .Where(n => string.IsNullOrWhiteSpace(ForgeUnits.SpecOf(map, n).Variant)
                         && ForgeUnits.SpecOf(map, n).Chance <= 0.001f).ToList();
            Check(result, "Kein Würfel-Verbund mit 0 %",
                never.Count == 0, never.Count == 0 ? null
                    : "nie da: " + string.Join(", ", never));
        }

        /// <summary>Himmel: je Etappe ein eigener (base.skies); Himmelszonen
        /// tauschen ihn am Ort (hazards[].effects kind sky). Ein Name, der nicht auf eine
        /// geladene Etappe passt, wirkt nie.</summary>
        private static void CheckSkies(Result result, LorviNex.Format.PeakMap map)
        {
            // Skies are collected from two sources, the per-stage table and sky effects in hazard
            // zones. A rule label is added only when at least one of them is present.
            if (map == null) return;
            var problems = new List<string>();
            bool present = false;

            // The pattern matches only a non-null table with at least one key; an empty table
            // counts as no skies.
            if (map.Base?.Skies is { Count: > 0 } skies)
            {
                present = true;
                foreach (var key in skies.Keys)
                {
                    // The key must name one of the five stages, slots 0 to 4. Per key only the
                    // first problem found is reported: unknown name, then stage switched off, then
                    // empty value.
                    int slot = SegmentPlacer.SlotOfName(key);
                    if (slot < 0 || slot >= 5) problems.Add(
                        "base.skies['" + key + "']: keine Etappe (Beach, Tropics, Alpine, Caldera, TheKiln)");
                    else if (SegmentChain.IsOff(map, slot)) problems.Add(
                        "base.skies['" + key + "']: Etappe ist nicht geladen (off) – der Himmel wirkt nie");
                    else if (skies[key] == null) problems.Add(
                        "base.skies['" + key + "']: leer");
                }
            }

            // Hazards of any type are scanned here. The kind is compared to "sky"
            // case-sensitively, while other checks in this class use the case-insensitive Same.
            if (map.Hazards != null)
                for (int i = 0; i < map.Hazards.Count; i++)
                {
                    var zone = map.Hazards[i];
                    if (zone?.Effects == null) continue;
                    foreach (var fx in zone.Effects)
                    {
                        if (fx == null || fx.Kind != "sky") continue;
                        present = true;
                        if (fx.Sky == null) problems.Add(
                            $"hazards[{i}]: Effekt sky ohne Himmel (effects[].sky fehlt)");
                    }
                }

            // Without stage skies and without sky effects the check is left out entirely, so maps
            // without skies show neither a pass nor a fail.
            if (!present) return;
            Check(result, "Himmel je Etappe und Himmelszonen gültig (base.skies, effects[].sky)",
                problems.Count == 0, string.Join("; ", problems));
        }

        /// <summary>Musik der Karte: eine Datei im Kartenordner in einem lesbaren Format
        /// (Melodie, Zone, Wetter); Zonenmusik nur am Typ Zone.</summary>
        private static void CheckMusic(Result result, LorviNex.Format.PeakMap map)
        {
            // A null list means the map has nothing music-related, and then no label is added.
            var problems = MusicProblems(map, RuntimeGenerator.ActiveMapDir);
            if (problems == null) return;
            Check(result, "Musik der Karte gültig (music, hazards[].music, scatters[].weather.music)",
                problems.Count == 0, string.Join("; ", problems));
        }

        /// <summary>Null, wenn die Karte keine Musik hat.</summary>
        internal static List<string> MusicProblems(LorviNex.Format.PeakMap map, string dir)
        {
            // Returns null for no map or no music, an empty list when everything fits, and one
            // message per problem otherwise.
            if (map == null) return null;

            // Each entry pairs a location label, used as the prefix of every message, with the
            // music spec found there: the map track, hazard music and scatter weather music.
            var specs = new List<(string Where, MusicSpec Spell)>();
            if (map.Music?.Track != null) specs.Add(("music.track", map.Music.Track));
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                if (map.Hazards[i]?.Music != null) specs.Add(($"hazards[{i}].music", map.Hazards[i].Music));
            for (int i = 0; i < (map.Scatters?.Count ?? 0); i++)
                if (map.Scatters[i]?.Weather?.Music != null)
                    specs.Add(($"scatters[{i}] '{map.Scatters[i].Name}'.weather.music", map.Scatters[i].Weather.Music));
            // A music block without any track, for example one that only lists gameOff, still gets
            // validated. Only a map with neither a block nor any track spec returns null.
            if (specs.Count == 0 && map.Music == null) return null;

            var problems = new List<string>();
            foreach (var (where, music) in specs)
            {
                // A spec without a track skips all file checks and the volume check, so it yields
                // exactly one message.
                if (!music.HasTrack) { problems.Add(where + ": track fehlt"); continue; }
                // Ein Name wird unterm Kartenordner nachgeschlagen – ein absoluter oder
                // hochgehender Pfad liegt außerhalb und wird im Spiel nicht gefunden.
                string path = ForgeMusic.PathOf(dir, music.Track);
                // A null path means the name resolves outside the map folder. The checks are tried
                // in order (outside, missing, wrong extension), and only the first that applies is
                // reported.
                if (path == null) problems.Add(where + ": '" + music.Track + "' liegt nicht im Kartenordner (Pfad wie sounds/stueck.ogg)");
                else if (!File.Exists(path)) problems.Add(where + ": Datei '" + music.Track + "' fehlt");
                else if (!ForgeMusic.Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                    problems.Add(where + ": '" + music.Track + "' – nur OGG, MP3, WAV");
                // Volume may be 0 or 1 exactly; only values outside that range are reported, and
                // this runs whatever the file checks found.
                if (music.Volume < 0f || music.Volume > 1f) problems.Add($"{where}: volume {music.Volume} (0–1)");
            }
            // The gameOff keys are matched case-insensitively, and the message lists every known
            // key.
            foreach (var key in map.Music?.GameOff ?? new List<string>())
                if (!GameMusic.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    problems.Add($"music.gameOff: '{key}' unbekannt (" + string.Join(", ", GameMusic.Keys) + ")");
            // Music on a hazard whose type is not "zone" is reported here in addition to the file
            // checks above.
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                if (map.Hazards[i]?.Music != null && !Same(map.Hazards[i].Type, "zone"))
                    problems.Add($"hazards[{i}]: music nur an type \"zone\"");
            return problems;
        }

        /// <summary>Inhalt der Koffer: jede Interaktion loot:pool braucht ihren Pool,
        /// Einträge, Gewichte und Anzahlen müssen stimmen.</summary>
        private static void CheckLoot(Result result, LorviNex.Format.PeakMap map)
        {
            // Detects interaction actions of the form "loot:<pool>", trimmed and matched
            // case-insensitively. These need pools even when the map defines no loot anywhere
            // else.
            bool lootKeys = map?.Props != null && map.Props.Any(p => p?.Interact?.Actions != null
                                                                  && p.Interact.Actions.Any(a => a != null
                                                                      && a.Trim().StartsWith("loot:", StringComparison.OrdinalIgnoreCase)));
            // With no pools, no loot actions and no prop loot, the check is left out and no label
            // appears.
            if (map == null || (map.LootPools == null && !lootKeys
                                && (map.Props == null || !map.Props.Any(p => p?.Loot != null))))
                return;
            var problems = LootProblems(map);
            Check(result, "Beutepools der Koffer gültig (props[].loot, lootPools)",
                problems.Count == 0, string.Join("; ", problems));
        }

        /// <summary>Befunde zu lootPools und props[].loot.</summary>
        internal static List<string> LootProblems(LorviNex.Format.PeakMap map)
        {
            // Findings come in three passes: the shared pools, the loot actions that refer to
            // them, and each prop's own loot.
            var problems = new List<string>();
            if (map == null) return problems;
            // Each shared pool is checked for a name and a value. A pool marked as a reference
            // gets a finding and is still run through the full pool check.
            foreach (var kv in map.LootPools ?? new Dictionary<string, LootSpec>())
            {
                string at = "lootPools." + kv.Key;
                if (string.IsNullOrWhiteSpace(kv.Key)) problems.Add("lootPools: Pool ohne Namen");
                if (kv.Value == null) problems.Add(at + ": leer (null)");
                else { if (kv.Value.IsRef) problems.Add(at + ": ref in einem gemeinsamen Pool wird ignoriert"); CheckPool(problems, at, kv.Value); }
            }
            // Only the key after the prefix matters: "  LOOT: gems " trims to "LOOT: gems",
            // Substring(5) gives " gems", and the second trim gives "gems". That key is then
            // looked up with map.LootPool.
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
                foreach (var action in map.Props[i]?.Interact?.Actions ?? new List<string>())
                    if (action != null && action.Trim().StartsWith("loot:", StringComparison.OrdinalIgnoreCase))
                    {
                        string key = action.Trim().Substring(5).Trim();
                        if (map.LootPool(key) == null)
                            problems.Add($"props[{i}] '{map.Props[i].Prefab}': Interaktion loot:{key} – Pool fehlt in lootPools, die Truhe bleibt leer");
                    }
            // Props without loot are skipped. A loot block with neither entries nor ref yields one
            // finding and skips the remaining checks for that prop.
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
            {
                var prop = map.Props[i];
                var loot = prop?.Loot;
                if (loot == null) continue;
                string at = $"props[{i}] '{prop.Prefab}'";
                if (!loot.IsSet) { problems.Add(at + ": loot ohne Einträge und ohne ref"); continue; }
                // Fixed items and loot on the same prop are reported; the message states that the
                // items take effect.
                if (prop.Items != null && prop.Items.Length > 0)
                    problems.Add(at + ": items und loot zugleich – es gelten die festen items");
                // Flagged only when the prefab is found in the catalog and has no Spawner in its
                // children, inactive ones included. Prefabs unknown to the catalog are not flagged
                // here.
                if (PrefabCatalog.TryGet(prop.Prefab, out var prefabGo) && prefabGo != null
                    && prefabGo.GetComponentInChildren<Spawner>(true) == null)
                    problems.Add(at + ": loot an einem Baustein ohne Koffer/Spawner");
                // For a reference, the shared pool must exist, and extra entries of its own are
                // reported as ignored. When Effective returns an object other than the shared
                // pool, only its count settings are checked, not its entries.
                if (loot.IsRef)
                {
                    if (map.LootPool(loot.Ref) == null) problems.Add($"{at}: gemeinsamer Pool '{loot.Ref}' fehlt in lootPools – der Koffer bleibt leer");
                    if (loot.HasEntries) problems.Add($"{at}: ref und eigene pool-Einträge – es gilt der gemeinsame Pool '{loot.Ref}'");
                    var pooled = loot.Effective(map);
                    if (pooled != null && !ReferenceEquals(pooled, map.LootPool(loot.Ref))) CheckCount(problems, at, pooled);
                }
                else
                {
                    // Loot without a reference gets the full entry and count check.
                    CheckPool(problems, at, loot);
                }
            }
            return problems;
        }

        /// <summary>
        /// Checks the entries of one pool and then its counts. An empty pool yields one finding and
        /// returns before the count check. Null entries are skipped, and a null item name is shown
        /// as "nichts" in the messages.
        /// </summary>
        private static void CheckPool(List<string> problems, string at, LootSpec loot)
        {
            if (!loot.HasEntries) { problems.Add(at + ": keine Einträge (pool leer)"); return; }
            foreach (var e in loot.Pool)
            {
                if (e == null) continue;
                if (e.Weight <= 0) problems.Add(at + ": '" + (e.Item ?? "nichts") + "' hat Gewicht " + e.Weight + " (muss > 0 sein)");
                if (e.Max.HasValue && e.Max.Value < 1) problems.Add(at + ": '" + (e.Item ?? "nichts") + "' max " + e.Max.Value + " (mindestens 1 oder weglassen)");
                // Entries marked as nothing and custom items skip the catalog lookup; every other
                // item must be found in the catalog by its trimmed name.
                if (!e.IsNothing && !Build.Items.CustomItems.IsCustom(e.Item)
                    && !ItemCatalog.TryGet(e.Item.Trim(), out _))
                    problems.Add($"{at}: Gegenstand '{e.Item}' unbekannt");
            }
            CheckCount(problems, at, loot);
        }

        /// <summary>
        /// Checks the count settings of a pool: a minimum above the maximum, a maximum above 24
        /// items per case, and for unique draws, whether enough distinct items exist.
        /// </summary>
        private static void CheckCount(List<string> problems, string at, LootSpec loot)
        {
            // Needs at least two values, read as [min, max]; [5, 2] is reported, and a single
            // value is never compared.
            if (loot.Count != null && loot.Count.Length > 1 && loot.Count[1] < loot.Count[0])
                problems.Add($"{at}: count [{loot.Count[0]}, {loot.Count[1]}] – min größer als max");
            if (loot.MaxCount > 24)
                problems.Add($"{at}: count {loot.MaxCount} – höchstens {24} Gegenstände je Koffer");
            // Ohne Zurücklegen: genug einmalige Einträge ohne „nichts“, sonst bleibt der Rest leer
            if (loot.IsUnique && loot.MinCount > 0 && loot.HasEntries)
            {
                // A positive-weight nothing entry can fill any remaining draws, so its presence
                // alone satisfies the unique rule.
                bool hasNothing = loot.Pool.Any(e => e != null && e.IsNothing && e.Weight > 0);
                // Distinct items ignore case and weight-zero entries. "rope", "Rope" and "axe"
                // give 2, so a unique pool with a minimum count of 3 is reported.
                int distinct = loot.Pool.Where(e => e != null && !e.IsNothing && e.Weight > 0).Select(e => e.Item.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (!hasNothing && distinct < loot.MinCount)
                    problems.Add($"{at}: unique mit {distinct} Gegenständen, aber count mindestens {loot.MinCount} – der Rest bleibt leer");
            }
        }

        /// <summary>Merker in der Welt: was verlangt wird (when, motion.clock), muss auf der Karte
        /// gesetzt werden.</summary>
        private static void CheckFlags(Result result, LorviNex.Format.PeakMap map)
        {
            // A null result means the map asks for no flags, and then no label is added.
            var problems = ForgeFlagGate.CheckMap(map);
            if (problems == null) return;
            Check(result, "Merker in der Welt werden gesetzt (when, motion.clock – durch Gespräch, Interaktion oder Zonen-Auslöser)",
                problems.Count == 0, string.Join("; ", problems));
        }

        /// <summary>Etappen: Lagerfeuer nackter Etappen gesetzt, Feuer auf Boden, ein Gipfel
        /// vorhanden und kein Wetter des Spiels auf nackten Etappen.</summary>
        private static void CheckStages(Result result, LorviNex.Format.PeakMap map)
        {
            // Without a base block, or before the stage fires are collected, none of the stage
            // checks run, including the floor, summit and weather checks.
            if (map?.Base == null || !StageFires.Collected) return;
            // Liegt das Ziel auf der letzten Station einer Etappe, braucht deren Feuer keinen Platz.
            bool goalKnown = map.Base.EndPoint != null && map.Base.EndPoint.Length >= 3;
            var missing = new List<string>();
            foreach (var kit in StageFires.All)
            {
                // Only naked kits that have no placement are candidates for the missing list.
                if (kit == null || !kit.Naked || kit.Placed) continue;
                // A kit is skipped only when four things hold together: the goal point is known,
                // EndSegment is set, the kit's slot maps to that segment, and it is that segment's
                // last station. In every other case an unplaced naked kit is listed.
                bool goalReachable = !(map.Base.EndSegment >= 0
                    && SegmentPlacer.BaseSlotOf(kit.Slot) == map.Base.EndSegment
                    && SegmentChain.LastStation(map.Base.EndSegment) == kit.Slot) || !goalKnown;
                if (!goalReachable) continue;
                missing.Add(kit.Key);
            }
            // The missing list is built for every map but reported only for maps that are neither
            // biome maps nor expeditions.
            if (!map.IsBiome && !LorviNex.Expedition.ExpeditionRun.IsExpedition(map))
                Check(result, "Lagerfeuer nackter Etappen gesetzt (base.stageFires)",
                    missing.Count == 0, "ungesetzt: " + string.Join(", ", missing)
                        + " – bei „nackt“ unsichtbar und nicht zu entzünden, die Etappe endet nie");

            // Das Feuer muss auf Boden stehen.
            var floating = new List<string>();
            int worldMask = LayerMask.GetMask("Terrain", "Map");
            // The hit buffer holds 16 hits; further hits of one ray are dropped.
            var hits = new RaycastHit[16];
            foreach (var kit in StageFires.All)
            {
                if (kit?.Fire == null || !kit.Visible) continue;
                // Each ray starts 1 m above the fire and reaches 4 m down, so ground up to 3 m
                // below the fire counts.
                int n = Physics.RaycastNonAlloc(kit.Fire.transform.position + Vector3.up, Vector3.down,
                                                hits, 4f, worldMask, QueryTriggerInteraction.Ignore);
                bool grounded = false;
                // A hit grounds the fire as soon as its collider belongs to anything other than
                // this fire's own kit, so the fire's own colliders are never taken as floor.
                for (int i = 0; i < n && !grounded; i++)
                    grounded = StageFires.KitOf(hits[i].collider.transform) != kit;  // das eigene Feuer zählt nicht als Boden
                if (!grounded) floating.Add(kit.Key);
            }
            Check(result, "Etappen-Feuer stehen auf Boden", floating.Count == 0,
                "ohne Boden darunter: " + string.Join(", ", floating)
              + " – eigenen Boden darunter bauen oder das Feuer versetzen (Welt › Etappen)");

            // The summit is reported missing only when no end segment and no goal point are set,
            // the stage at index 4 is loaded, and its mode is naked. It goes straight into Failed,
            // with no passed label when all is fine.
            if (map.Base.EndSegment < 0 && !goalKnown
                && !SegmentChain.IsOff(map, 4) && NativeStripper.IsNaked(LorviNex.Launch.BiomePlan.ModeOf(map, 4)))
                result.Failed.Add("Gipfel fehlt: Segment 5 ist nackt und base.endPoint leer – der Original-Gipfel ist unsichtbar, die Karte hat kein Ziel.");

            // Wetter des Spiels auf einer nackten Etappe bliebe sichtbar, obwohl die Etappe nackt ist.
            var leftover = new List<string>();
            // Each active weather object that NativeStripper considers stripped for this map is
            // listed by kind. It is named by its stage when a slot is found, otherwise by the
            // object's name.
            var handler = Singleton<MapHandler>.Instance;
            foreach (var w in MarkerOverrides.Weather())
            {
                if (w == null || !w.gameObject.activeInHierarchy) continue;
                int slot = NativeStripper.WeatherSlot(w, handler);
                if (!NativeStripper.WeatherStripped(map, w, handler)) continue;
                leftover.Add(MarkerOverrides.WeatherKind(w) + " (" + (slot >= 0 ? SegmentPlacer.Name(slot) : w.name) + ")");
            }
            // Repeated kind and stage pairs are shown once in the detail through Distinct.
            Check(result, "Kein Wetter des Spiels auf nackten Etappen", leftover.Count == 0,
                "noch aktiv: " + string.Join(", ", leftover.Distinct()) + " – Karte neu aufbauen");
        }

        // ----------------------------------------------------------------- Teams

        /// <summary>Spiel mit Teams? Ein Teams-Block, ein Players-Block oder eine Zone,
        /// deren Effekt ein Team meint.</summary>
        internal static bool UsesTeams(LorviNex.Format.PeakMap map)
            => map != null && (map.Teams != null
                               || map.Players != null
                               || ZoneEffects(map).Any(z => z.Fx is { Team: not null }));

        /// <summary>Prüft den Teams-Block: eine ungültige Angabe f&auml;llt hier auf, statt leise
        /// auf den Standard zu gehen.</summary>
        internal static List<string> CheckTeams(LorviNex.Format.PeakMap map)
        {
            // Collects team findings as plain sentences. Player counts are checked for every map;
            // the rest needs a teams block. The closing zone pass uses slots, which stays at 16
            // without a block.
            var problems = new List<string>();
            if (map == null) return problems;
            var spec = map.Teams;
            // The number of the map's own spawn points, 0 when none are defined. Every spawn index
            // check below uses it as the upper bound.
            int points = map.Spawns?.Points?.Count ?? 0;
            const int MaxPlayers = 16;
            // The mode as resolved from the block, which may be null. It drives whether the team
            // count is open or fixed.
            string mode = LorviNex.Format.TeamsSpec.EffectiveMode(spec);
            int slots = MaxPlayers;

            // Runs with or without a teams block, so player counts and spawn numbers are always
            // checked.
            CheckPlayers(problems, map, spec, mode, points);
            if (spec != null)
            {
                // Ein Block ohne eigenen Modus lässt die Teamzahl offen wie ffa.
                bool inheritsMode = !LorviNex.Format.TeamsSpec.SetsMode(spec);
                // An open setup has no fixed team count: ffa, or a block that does not set its own
                // mode.
                bool open = mode == "ffa" || inheritsMode;
                // The message names the mode that applies from enabled: true gives teams, false
                // gives coop, and unset leaves the choice to the host.
                if (spec.Mode != null && !LorviNex.Teams.TeamConfig.Modes.Any(m => Same(m, spec.Mode.Trim())))
                    problems.Add("teams.mode „" + spec.Mode + "“ ist unbekannt (coop | teams | ffa)"
                        + " – es gilt " + (spec.Enabled == true ? "teams" : spec.Enabled == false ? "coop" : "die Wahl des Hosts") + " (aus enabled).");
                // Allowed range is 0 to 36000 seconds, ten hours. NaN and infinity are reported,
                // and the printed value uses the invariant culture.
                if (spec.KothNeed is { } hrs && (float.IsNaN(hrs) || float.IsInfinity(hrs) || hrs < 0f || hrs > 36000f))
                    problems.Add("teams.kothNeed " + hrs.ToString(CultureInfo.InvariantCulture) +
                                 $" ist ungültig – Sekunden 0 (Zeit der hold-Zone) bis {36000f:0}.");
                if (spec.TimeLimit is { } tl && (float.IsNaN(tl) || float.IsInfinity(tl) || tl < 0f || tl > 36000f))
                    problems.Add("teams.timeLimit " + tl.ToString(CultureInfo.InvariantCulture) +
                                 $" ist ungültig – Sekunden 0 (kein Zeitlimit) bis {36000f:0}.");
                // timeWin is checked against its list only when it is given.
                if (spec.TimeWin != null) CheckChoice(problems, "teams.timeWin", spec.TimeWin,
                    LorviNex.Teams.TeamConfig.TimeWins);
                // A koth time win needs a zone with a hold effect, searched in hazard zones and
                // scatter weather.
                if (Same(spec.TimeWin, "koth")
                    && !ZoneEffects(map).Any(z => Same(z.Fx?.Kind, "hold")))
                    problems.Add("teams.timeWin „koth“ braucht eine Haltezone (Effekt „hold“) – ohne sie endet ein Zeitablauf unentschieden.");

                // The count is clamped to 2 to 8 and defaults to 8. A value of 1 becomes 2 and 12
                // becomes 8, and it is reported only when the setup is not open and the given
                // value was changed.
                int count = Math.Clamp(spec.Count ?? 8, 2, 8);
                // ffa kommt mit beliebig vielen Gruppen aus.
                if (!open && spec.Count != null && spec.Count != count)
                    problems.Add($"teams.count {spec.Count} liegt außerhalb {2}–{8} – übernommen wird {count}.");
                // With an open setup zone team indices may go up to 15; otherwise only up to count
                // − 1.
                slots = open ? MaxPlayers : count;

                // assign is checked even when it is null. A missing value then fails the match and
                // is reported with the first allowed value as the fallback, while win and kothRule
                // are checked only when set.
                CheckChoice(problems, "teams.assign", spec.Assign, LorviNex.Teams.TeamConfig.Assigns);
                if (spec.Win != null) CheckChoice(problems, "teams.win", spec.Win, LorviNex.Teams.TeamConfig.Wins);
                if (spec.KothRule != null) CheckChoice(problems, "teams.kothRule", spec.KothRule,
                    LorviNex.Teams.TeamConfig.KothRules);

                // Negative, NaN or infinite grace is reported as replaced by 0; values above 3600
                // s are reported as capped.
                if (float.IsNaN(spec.Grace) || float.IsInfinity(spec.Grace) || spec.Grace < 0f)
                    problems.Add("teams.grace " + spec.Grace.ToString(CultureInfo.InvariantCulture) + " ist ungültig – Schonzeit in Sekunden, ≥ 0 (übernommen wird 0).");
                else if (spec.Grace > 3600f)
                    problems.Add($"teams.grace {spec.Grace.ToString(CultureInfo.InvariantCulture)} s ist länger als {3600f:0} s – übernommen wird {3600f:0}.");

                // Entries beyond the count are reported only for fixed counts; open setups accept
                // any length.
                var list = spec.List ?? new List<TeamSpec>();
                if (!open && list.Count > count)
                    problems.Add($"teams.list hat {list.Count} Einträge, count ist {count} – Einträge ab Index {count} werden nicht benutzt.");

                // Spawn-Zuordnung: kein Punkt darf zwei Teams gehören.
                var owner = new Dictionary<int, int>();          // Spawn -> Team
                // Names are compared after cleaning and case-insensitively. Only teams within the
                // count take part unless the setup is open, and the first index keeps the name.
                var seenName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < list.Count; i++)
                {
                    var t = list[i];
                    string at = $"teams.list[{i}]";
                    if (t == null) { problems.Add(at + " ist leer (null) – es gelten die Vorgaben."); continue; }
                    // A blank color is allowed; only a non-blank value that TryColor rejects is
                    // reported.
                    if (!string.IsNullOrWhiteSpace(t.Color) && !LorviNex.Teams.TeamConfig.TryColor(t.Color, out _))
                        problems.Add(at + ".color „" + t.Color + "“ ist keine Farbe #RRGGBB – es gilt die Standardfarbe.");
                    string raw = t.Name?.Trim() ?? "";
                    string clean = LorviNex.Teams.TeamConfig.CleanName(t.Name);
                    // Reported whenever cleaning changes the trimmed name, so the designer sees
                    // the name that is actually used.
                    if (raw != clean) problems.Add($"{at}.name „{raw}“ wird zu „{clean}“ (höchstens {24} Zeichen, ohne Steuerzeichen und < >).");
                    if (clean.Length > 0 && (open || i < count))
                    {
                        if (seenName.TryGetValue(clean, out var first))
                            problems.Add($"Teamname „{clean}“ gibt es doppelt (Team {first} und {i}).");
                        else seenName[clean] = i;
                    }

                    // Spawn indices must lie in 0 to points − 1. With 4 points, index 4 is
                    // reported with "gültig 0–3". A map without points reports once per team and
                    // stops reading that team's list.
                    var mine = new HashSet<int>();
                    foreach (int s in t.Spawns ?? new List<int>())
                    {
                        if (points == 0) { problems.Add(at + ".spawns ist gesetzt, aber die Karte hat keine spawns.points – Team-Spawns brauchen eigene Spawnpunkte."); break; }
                        if (s < 0 || s >= points) { problems.Add($"{at}.spawns: Punkt {s} gibt es nicht (spawns.points hat {points}, gültig 0–{points - 1}; Editor „Spawn N“ = N−1)."); continue; }
                        if (!mine.Add(s)) { problems.Add($"{at}.spawns nennt Punkt {s} doppelt."); continue; }
                        // The first team to name a point keeps it; each later team naming the same
                        // point is reported against that first owner.
                        if (owner.TryGetValue(s, out var other)) problems.Add($"Spawnpunkt {s} gehört Team {other} und Team {i} – beide starten dort.");
                        else owner[s] = i;
                    }
                }

                // Ein Team ohne eigene Spawnpunkte mischt sich unter die anderen – erlaubt, aber
                // in einem bewusst getrennten Modus ein Fehler der Karte.
                if (!open && owner.Count > 0 && spec.Count != null)
                {
                    // Reported only for a fixed count given explicitly, and only when some team
                    // owns spawns. With count 3 and spawns for teams 0 and 1, the finding names
                    // team 2.
                    var bare = new List<string>();
                    for (int i = 0; i < count; i++)
                        if (!(i < list.Count && list[i]?.Spawns is { Count: > 0 })) bare.Add(i.ToString(CultureInfo.InvariantCulture));
                    if (bare.Count > 0)
                        problems.Add("Team " + string.Join(", ", bare) + " hat keine eigenen Spawns, andere Teams schon – es startet auf den allgemeinen Spawnpunkten.");
                }

                // Wer zum Gewinnen eine Zone braucht, braucht sie auch.
                if (mode != "coop")
                {
                    // A koth or first win needs a hold zone in every mode except coop.
                    if ((Same(spec.Win, "koth") || Same(spec.Win, "first"))
                        && !ZoneEffects(map).Any(z => Same(z.Fx?.Kind, "hold")))
                        problems.Add($"teams.win „{spec.Win}“ braucht eine Haltezone (Effekt „hold“ in einer Effektzone oder im Wetter einer Fläche) – die Karte hat keine.");
                }
            }

            // Eine Zone mit team muss ein Team meinen, das es gibt.
            foreach (var (at, fx) in ZoneEffects(map))
            {
                // A zone effect with a team index outside 0 to slots − 1 is reported. With a fixed
                // count of 4, team 4 is out of range.
                if (fx == null || fx.Team == null) continue;
                int c = fx.Team.Value;
                if (c < 0 || c >= slots)
                    problems.Add($"{at}: Effekt „{fx.Kind}“ mit team {c} – gültig 0–{slots - 1}; so wirkt er auf niemanden.");
            }

            return problems;
        }

        /// <summary>Alle Zonen der Karte: Liste der Zone und das Wetter jeder Fl&auml;che.</summary>
        private static IEnumerable<(string At, LorviNex.Format.EffectSpec Fx)> ZoneEffects(
            LorviNex.Format.PeakMap map)
        {
            // Yields effects from hazards of type "zone" and from scatter weather whose kind is
            // "zone" or unset, both case-insensitive. Null effects are yielded too and callers
            // skip them. The sequence is rebuilt on every enumeration, so each call reads the
            // current map.
            if (map == null) yield break;
            if (map.Hazards != null)
                for (int i = 0; i < map.Hazards.Count; i++)
                {
                    var h = map.Hazards[i];
                    if (h?.Effects != null && Same(h.Type, "zone"))
                        foreach (var fx in h.Effects) yield return ($"hazards[{i}]", fx);
                }
            if (map.Scatters != null)
                foreach (var s in map.Scatters)
                {
                    var w = s?.Weather;
                    if (w?.Effects == null) continue;
                    if (!Same(w.Kind ?? "zone", "zone")) continue;
                    foreach (var fx in w.Effects) yield return ($"Wetter der Fläche „{s.Name}“", fx);
                }
        }

        /// <summary>Spielerzahlen und Spawnpunkte: gilt immer, ob Teams oder nicht.</summary>
        private static void CheckPlayers(List<string> problems, LorviNex.Format.PeakMap map,
                                         LorviNex.Format.TeamsSpec spec, string mode, int points)
        {
            // Checks the players block, then whether the spawn points can take the players. This
            // runs for every map that reaches CheckTeams.
            var players = map.Players;
            const int MaxPlayers = 16;   // 0 ist „keine Angabe“
            if (players != null)
            {
                // Each of the four values must lie in 0 to 16, where 0 means not given.
                foreach (var (v, label) in new[] { (players.Min, "min"), (players.Max, "max"),
                                                   (players.RecommendedMin, "recommendedMin"),
                                                   (players.RecommendedMax, "recommendedMax") })
                    if (v < 0 || v > MaxPlayers)
                        problems.Add($"players.{label} {v} ist ungültig – 0 (keine Angabe) bis {MaxPlayers}.");
                // Only compared when both values are given, since 0 means unset.
                if (players.Min > 0 && players.Max > 0 && players.Min > players.Max)
                    problems.Add($"players.min {players.Min} ist größer als players.max {players.Max}.");
                if (players.RecommendedMin > 0 && players.RecommendedMax > 0 && players.RecommendedMin > players.RecommendedMax)
                    problems.Add($"players.recommendedMin {players.RecommendedMin} ist größer als players.recommendedMax {players.RecommendedMax}.");
                // Any mode other than coop reports a minimum of exactly 1; a minimum of 0 counts
                // as unset and passes.
                if (mode != "coop" && players.Min == 1)
                    problems.Add($"Modus {mode} braucht mindestens 2 Spieler – players.min ist 1.");
                // Compares the maximum players with the clamped team count. With max 3 and count
                // 4, at least one team stays empty.
                if (mode == "teams" && players.Max > 0 && spec != null && spec.Count is { } tc && players.Max < Math.Clamp(tc, 2, 8))
                    problems.Add($"players.max {players.Max} ist kleiner als teams.count {spec.Count} – mindestens ein Team bleibt leer.");
            }

            // Bis zu dieser Zahl Spieler muss es genug eigene Spawnpunkte geben, sonst stehen
            // mehrere am selben Punkt.
            int need = players != null && players.Max > 0 ? players.Max : 0;
            // In together mode all players share one point, so a single point is enough.
            bool together = Same(map.Spawns?.Mode, "together");   // alle zusammen: ein Punkt genügt
            // Reported only when more than one player is allowed and the map has some points, but
            // fewer than that maximum. For example, max 8 with 6 points is reported. No points at
            // all is handled by the next check.
            if (need > 1 && points > 0 && points < need && !together)
                problems.Add($"Für bis zu {need} Spieler (players.max) gibt es nur {points} Spawnpunkte – mehrere starten auf demselben Punkt.");
            if (mode != "coop" && points == 0)
                problems.Add($"Modus {mode} ohne eigene Spawnpunkte (spawns.points leer) – alle starten am Spawn des Spiels, Gegner direkt nebeneinander.");
            // Genug Punkte allein genügt nicht: jedes Team braucht genug eigene für seinen Anteil.
            if (mode == "teams" && need > 0 && points > 0 && spec?.List != null)
            {
                // The team count falls back to the list length and is clamped to 2 to 8.
                int teams = Math.Clamp(spec.Count ?? spec.List.Count, 2, 8);
                // Ceiling division gives each team's share. With max 10 and 3 teams, (10 + 2) / 3
                // = 4 players per team.
                int per = (need + teams - 1) / teams;
                for (int t = 0; t < teams && t < spec.List.Count; t++)
                {
                    // Only valid indices count. A team with no own spawns is skipped here, since
                    // the bare-team check covers it.
                    int own = spec.List[t]?.Spawns?.Count(s => s >= 0 && s < points) ?? 0;
                    if (own > 0 && own < per)
                        problems.Add($"Team {t} hat {own} eigene Spawns – bei players.max {need} sind es bis zu {per} Spieler je Team.");
                }
            }
        }

        /// <summary>
        /// Matches the trimmed value case-insensitively. If nothing matches, including when the
        /// value is null, the message names allowed[0] as the value that applies, so allowed must
        /// not be empty.
        /// </summary>
        private static void CheckChoice(List<string> problems, string field, string value, string[] allowed)
        {
            if (value != null && allowed.Any(a => Same(a, value.Trim()))) return;
            problems.Add(field + " „" + value + "“ ist unbekannt (" + string.Join(" | ", allowed)
                + ") – übernommen wird „" + allowed[0] + "“.");
        }

        /// <summary>
        /// Case-insensitive ordinal comparison; two nulls are equal, while null and any text are
        /// not.
        /// </summary>
        private static bool Same(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Spawnpunkt-Bedarf: die Spieler im Raum brauchen genug eigene Plätze.</summary>
        private static void CheckSpawnCapacity(Result result, LorviNex.Format.PeakMap map)
        {
            // Live check of the current room, skipped without the map's own spawns or when all
            // players start together.
            if (!ForgeSpawns.Active || ForgeSpawns.Mode == "together") return;

            List<Photon.Realtime.Player> members;
            // Outside a room the list is empty, and any exception while reading players ends the
            // check without a label.
            try { members = Photon.Pun.PhotonNetwork.InRoom ? TeamState.ActivePlayers() : new List<Photon.Realtime.Player>(); }
            catch { return; }
            // A single player can always start, so no label is added.
            if (members.Count <= 1) return;

            Check(result, "Genug Spawnpunkte für alle Spieler",
                ForgeSpawns.Count >= members.Count,
                $"{members.Count} Spieler, {ForgeSpawns.Count} Spawnpunkte – mehrere teilen sich einen Punkt");

            // The per-team check needs a team list in the map, active team rules and a live
            // configuration in teams mode.
            var teams = map?.Teams?.List;
            if (teams == null || !TeamRules.Active) return;
            var config = TeamState.Config;
            if (config.Mode != "teams") return;

            // Teams without their own spawns are skipped. For the others, the number of room
            // players on that team must not exceed its spawn count.
            for (int t = 0; t < config.Count && t < teams.Count; t++)
            {
                var mine = teams[t]?.Spawns;
                if (mine == null || mine.Count == 0) continue;
                int onTeam = members.Count(p => TeamRules.TeamOf(p) == t);
                Check(result, $"Team {t}: genug eigene Spawnpunkte", onTeam <= mine.Count,
                    $"{onTeam} Spieler, {mine.Count} Team-Spawns – mehrere teilen sich einen Punkt");
            }
        }

        /// <summary>
        /// Files the label as passed or failed. A non-empty detail is appended only on failure,
        /// after a dash.
        /// </summary>
        private static void Check(Result result, string label, bool ok, string detail = null)
        {
            if (ok) result.Passed.Add(label);
            else result.Failed.Add(label + (string.IsNullOrEmpty(detail) ? "" : " — " + detail));
        }

        /// <summary>
        /// On success it logs a single line with the number of rules. Otherwise it logs the counts
        /// and each failed label on its own line; passed labels are never listed.
        /// </summary>
        internal static void Log(Result result)
        {
            if (result.Ok)
            {
                Plugin.Log.LogInfo($"[Forge] Validierung: alle {result.Passed.Count} Regeln erfüllt.");
                return;
            }
            Plugin.Log.LogWarning($"[Forge] Validierung: {result.Passed.Count} erfüllt, " +
                                  $"{result.Failed.Count} verletzt:");
            foreach (var f in result.Failed) Plugin.Log.LogWarning($"[Forge]   ✗ {f}");
        }

        // ================================================================== Spielmodus

        /// <summary>Datenpr&uuml;fung des Spielmodus: der Baustein muss liefern, was sein
        /// Vertrag verlangt.</summary>
        internal static void CheckGame(Result result, LorviNex.Format.PeakMap map)
        {
            // Prefixes each finding with the resolved mode and lineup, marked as derived when the
            // mode was not given directly. A clean map gets a single passed line.
            if (map == null) return;
            var issues = GameIssues(map);
            var game = LorviNex.Format.GameSpec.Resolve(map, out var derived);
            string label = "Spielmodus " + game.Mode + "/" + game.Lineup + (derived ? " (abgeleitet)" : "");
            if (issues.Count == 0)
            {
                result.Passed.Add(label + ": alles da");
                return;
            }
            foreach (var issue in issues) result.Failed.Add(label + ": " + issue);
        }

        /// <summary>Einzelne Befunde zum Spielmodus der Karte.</summary>
        internal static List<string> GameIssues(LorviNex.Format.PeakMap map)
        {
            // Collects game-mode findings. First the words used in the game block are checked,
            // then what the resolved mode needs from the map's spawns, zones, NPCs and props.
            // Engines not named in the switch add nothing.
            var problems = new List<string>();
            if (map == null) return problems;

            // Stimmen die Wortmarken?
            if (map.Game != null)
            {
                // An unknown mode is reported; the message states that climb applies.
                if (!LorviNex.Format.GameModes.Known(map.Game.Mode))
                    problems.Add("game.mode „" + map.Game.Mode + "“ ist unbekannt – es gilt „climb“. "
                        + "Erlaubt: " + string.Join(", ", LorviNex.Format.GameModes.All.Select(m => m.Id)) + ".");
                var info = LorviNex.Format.GameModes.Get(map.Game.Mode);
                // The lineup is matched exactly, with case, against the lineups of the mode's
                // info; the first listed lineup is named as the fallback.
                if (map.Game.Lineup != null && !info.Lineups.Contains(map.Game.Lineup))
                    problems.Add($"game.lineup „{map.Game.Lineup}“ passt nicht zu {info.Id} – erlaubt: " +
                                 string.Join(", ", info.Lineups) + $" (es gilt {info.Lineups[0]}).");
                // Mutators and hostMay keys are matched exactly against their known lists.
                foreach (var mut in map.Game.Mutators ?? new List<string>())
                    if (!LorviNex.Format.GameModes.Mutators.Contains(mut))
                        problems.Add("game.mutators: „" + mut + "“ ist unbekannt (" + string.Join(", ", LorviNex.Format.GameModes.Mutators) + ").");
                foreach (var key in map.Game.HostMay ?? new List<string>())
                    if (!LorviNex.Format.GameModes.RuleKeys.Contains(key))
                        problems.Add("game.hostMay: „" + key + "“ ist kein Regelschlüssel (" + string.Join(", ", LorviNex.Format.GameModes.RuleKeys) + ").");
            }
            // Checks from here on use the resolved spec rather than the raw block, so a map
            // without a game block is still checked.
            var g = LorviNex.Format.GameSpec.Resolve(map, out var hinted);
            // Item folders can be checked only for the active map, whose folder is known; for any
            // other map src stays null and the check is skipped.
            string src = ReferenceEquals(map, LorviNex.Generation.RuntimeGenerator.ActiveMap)
                ? LorviNex.Generation.RuntimeGenerator.ActiveMapDir : null;
            // Each item id from equipment, weapon ladder or defuse kit must have a folder
            // items/<id> in the map folder.
            if (!string.IsNullOrEmpty(src))
                foreach (var id in GameItemIds(g))
                    if (!Directory.Exists(Path.Combine(src, "items", id)))
                        problems.Add("Item „item:" + id + "“ (Ausrüstung, Waffenleiter oder Entschärfer) "
                            + "liegt nicht in der Karte (items/" + id + ") – im Spiel bekommt es niemand. "
                            + "Im Editor neu eintragen (kopiert es mit) oder Workshop › Items › In Karte verwenden.");
            // Team play needs at least two of the map's own spawn points.
            int points = map.Spawns?.Points?.Count ?? 0;

            // Mehrspieler braucht je Spieler einen eigenen Spawnpunkt.
            if (g.IsTeamPlay && points < 2)
                problems.Add($"Wettkampf ({g.Lineup}) mit {points} eigenen Spawnpunkt(en) "
                    + "– jeder Spieler braucht einen eigenen (spawns.points).");
            if (g.Lineup == "teams" && map.Teams == null)
                problems.Add("Aufstellung teams ohne Block teams – Anzahl, Namen, Farben und Team-Spawns fehlen "
                    + "(Standard: 2 Teams).");

            // Counts effects of one kind in all zones, case-insensitively; every call walks the
            // zones again.
            int Zone(string kind) => ZoneEffects(map).Count(z => Same(z.Fx?.Kind, kind));
            switch (g.Engine)
            {
                case "koth":
                    if (Zone("hold") == 0)
                        problems.Add("King of the Hill ohne Haltezone (Effektzone mit „hold“) – "
                            + "niemand kann gewinnen, außer über Zeitlimit.");
                    // A rotating hill with one hold zone has nowhere to move to, so two are
                    // required.
                    if (g.KothR.Rotate > 0 && Zone("hold") < 2)
                        problems.Add("Wandernder Hügel (koth.rotate) braucht mindestens zwei Haltezonen.");
                    break;
                case "climb":
                    if (g.ClimbR.Goal == "hold" && Zone("hold") == 0)
                        problems.Add("Aufstieg mit Ziel „Zone halten“ ohne Haltezone (Effekt „hold“).");
                    break;
                // Waves need a hostile NPC type (faction compared case-sensitively) and enabled
                // waves; each missing part is reported separately.
                case "waves":
                    // Wellen schicken Gegner – braucht einen feindlichen NPC-Typ und npcs.waves
                    if (map.Npcs?.Types?.Any(t => t.Faction == "hostile") != true)
                        problems.Add("Zombie-Überleben ohne feindlichen NPC-Typ – die Wellen bleiben leer.");
                    if (map.Npcs?.Waves is not { Enabled: true })
                        problems.Add("Zombie-Überleben, aber npcs.waves fehlt oder ist aus.");
                    break;
                // A blank win condition is reported, yet both conditions are still parsed. Terms
                // with text but no flag are reported as unknown syntax; an empty flag and
                // waves_won are skipped. Every other flag must be set somewhere on the map.
                case "scenario":
                    if (string.IsNullOrWhiteSpace(g.ScenarioR.Win))
                        problems.Add("Szenario ohne Siegbedingung (game.scenario.win) – "
                            + "die Runde endet nur über Zeitlimit oder wie im Spiel.");
                    {
                        // Was ein Szenario verlangt, muss irgendwo auf der Karte gesetzt werden.
                        var set = ForgeFlagGate.FlagsSetByMap(map);
                        foreach (var cond in new[] { g.ScenarioR.Win, g.ScenarioR.Lose })
                            foreach (var term in ForgeFlagGate.Parse(cond))
                            {
                                if (term.Flag == null)
                                {
                                    if (!string.IsNullOrWhiteSpace(term.Text))
                                        problems.Add("Szenario-Bedingung „" + term.Text
                                            + "“ unbekannt (flag:x, !flag:x, count:x>=n) – zählt nie als erfüllt.");
                                    continue;
                                }
                                if (term.Flag.Length == 0 || term.Flag == "waves_won") continue;
                                if (!ForgeFlagGate.IsSet(set, term.Flag))
                                    problems.Add("Szenario-Bedingung „" + term.Text + "“ – "
                                        + "nichts auf der Karte setzt „" + term.Flag + "“ (Gespräch, Interaktion, Zonen-Auslöser).");
                            }
                    }
                    break;
                // Capture zones are grouped by letter, taken from the rounded amount with a
                // minimum of 1. Amounts 0, 1 and 1.4 all give letter 1, so they count as one
                // letter. Domination needs two distinct letters, assault one.
                case "domination":
                case "assault":
                    {
                        // Eroberungszonen je Buchstabe: ohne sie wird nichts gewertet
                        // (Herrschaft) bzw. kann der Angriff nicht gewinnen (Gipfelsturm).
                        var letters = new HashSet<int>(
                            ZoneEffects(map).Where(z => Same(z.Fx?.Kind, "capture"))
                                            .Select(z => Mathf.Max(1, Mathf.RoundToInt(z.Fx.Amount))));
                        if (g.Engine == "domination" && letters.Count < 2)
                            problems.Add($"Herrschaft mit {letters.Count} Eroberungszone(n) "
                                       + "(Effekt „capture“, amount = Buchstabe 1 = A …) – mindestens zwei.");
                        if (g.Engine == "assault" && letters.Count == 0)
                            problems.Add("Gipfelsturm ohne Eroberungszone (Effekt „capture“) – "
                                       + "die Angreifer können nichts erobern.");
                        // A teams block without a count counts as two teams, so only an explicit
                        // count other than 2 is reported.
                        if (g.Engine == "assault"
                            && map.Teams != null && (map.Teams.Count ?? 2) != 2)
                            problems.Add("Gipfelsturm ist für genau 2 Teams gebaut (Team 1 greift an, Team 2 verteidigt).");
                        break;
                    }
                // Capture the flag needs a base zone for each team from 0 up to the team count, at
                // least 2. A base effect without a team index matches no team.
                case "objects":
                    if (g.Mode == "ctf")
                        foreach (int team in Enumerable.Range(0, Math.Max(2, map.Teams?.Count ?? 2)))
                            if (!ZoneEffects(map).Any(z => Same(z.Fx?.Kind, "base") && z.Fx.Team == team))
                                problems.Add($"Flaggenraub: Team {team + 1} hat keine Basis " +
                                             $"(Effekt „base“ mit team {team}) – es bekommt keine Flagge.");
                    if (g.Mode == "treasure")
                    {
                        if (Zone("treasure") == 0)
                            problems.Add("Beutezug ohne Schatz-Fundorte (Effekt „treasure“).");
                        if (Zone("base") == 0)
                            problems.Add("Beutezug ohne Basis (Effekt „base“) – Schätze können nirgends abgeliefert werden.");
                    }
                    if (g.Mode == "soccer")
                    {
                        // Soccer needs a goal for teams 0 and 1. A goal effect without a team
                        // index counts as team 0 here.
                        for (int team = 0; team < 2; team++)
                            if (!ZoneEffects(map).Any(z => Same(z.Fx?.Kind, "goal") && z.Fx.Team.GetValueOrDefault() == team))
                                problems.Add($"Bergfußball: Team {team + 1} hat kein Tor " +
                                             $"(Effekt „goal“ mit team {team}).");
                        // Tor-Zone ohne Gestell: die Zone zählt, das Tor sieht man nicht.
                        int unframed = GoalZonesWithoutFrame(map).Count;
                        if (unframed > 0)
                            problems.Add($"Bergfußball: {unframed} Tor-Zone(n) ohne sichtbares Gestell – "
                                       + "im Spiel sieht man das Tor nicht (Editor: Karte › Spielmodus › "
                                       + "„Gestelle bauen“ bzw. Inspektor der Zone › Torgestell bauen).");
                        // Ball-Aussehen: ein unbekanntes ball.model rollt als Ersatzkugel.
                        string at = g.BallR.ModelOrDefault;
                        // A primitive ball model must have a mesh; any other name must be found in
                        // the prefab catalog.
                        bool known = Primitives.IsPrimitive(at)
                            ? Primitives.MeshOf(at) != null
                            : PrefabCatalog.TryGet(at, out _);
                        if (!known)
                            problems.Add($"Bergfußball: Ball-Aussehen „{at}“ steht nicht im Katalog – "
                                       + "im Spiel rollt eine braune Kugel.");
                    }
                    if (g.Mode == "rescue" && Zone("victim") == 0)
                        problems.Add("Bergung ohne Bergungsgut (Effekt „victim“).");
                    if (g.Mode == "rescue" && Zone("extract") == 0)
                        problems.Add("Bergung ohne Rettungszone (Effekt „extract“).");
                    break;
                // Hunt and vip need an extraction zone. With a teams lineup and a teams block,
                // only an explicit count other than 2 is reported.
                case "roles":
                    if ((g.Mode == "hunt" || g.Mode == "vip") && Zone("extract") == 0)
                        problems.Add(g.Mode + " ohne Rettungszone (Effekt „extract“) – "
                                   + "niemand kann entkommen, es entscheidet nur Ausschalten oder Zeitablauf.");
                    if (g.Lineup == "teams" && map.Teams != null && (map.Teams.Count ?? 2) != 2)
                        problems.Add(g.Mode + " ist für genau 2 Teams gebaut (Team 2 = besondere Rolle).");
                    if (g.Mode == "prophunt")
                    {
                        // Without a restricted prop list, hiders may take any object up to 3.5 m.
                        // With a list, each allowed key must appear among the props, and at least
                        // 10 props must be allowed.
                        var r = g.DisguiseR;
                        if (!r.Restricted)
                            problems.Add("Prop Hunt ohne erlaubte Objekte (game.disguise.props) – Versteckte können sich in jedes Objekt bis "
                                + "3,5 m verwandeln.");
                        else
                        {
                            foreach (var key in r.Props.Where(k => map.Props == null
                                                || !map.Props.Any(p => p != null && Same(p.Prefab, k))))
                                problems.Add($"Prop Hunt: erlaubtes Objekt „{key}“ steht nicht auf der Karte (props).");
                            int count = map.Props?.Count(p => p != null && r.Allows(p.Prefab)) ?? 0;
                            if (count < 10)
                                problems.Add($"Prop Hunt: nur {count} Verstecke aus erlaubten Objekten "
                                           + "– mindestens 10 gleiche machen das Suchen spannend.");
                        }
                        // Ohne Waffe und ohne Berührungswahl kann nie gefunden werden.
                        if (!g.RoleR.Touch && (g.RoleR.Loadout == null || g.RoleR.Loadout.Count == 0))
                            problems.Add("Prop Hunt: Sucher ohne Waffe (roles.loadout) und „Berührung zählt“ aus "
                                       + "– niemand kann gefunden werden.");
                    }
                    break;
                // Defend needs a defend zone. Escort needs two distinct waypoint numbers, taken
                // from amount the same way as capture letters.
                case "objective":
                    if (g.Mode == "defend" && Zone("defend") == 0)
                        problems.Add("Verteidigung ohne Zone „defend“ – es gibt nichts zu schützen.");
                    if (g.Mode == "escort")
                    {
                        // Mehrere Eskorte-Zonen (in Reihenfolge) ergeben einen Weg.
                        var legs = new HashSet<int>(ZoneEffects(map).Where(z => Same(z.Fx?.Kind, "escort"))
                                                                    .Select(z => Mathf.Max(1, Mathf.RoundToInt(z.Fx.Amount))));
                        if (legs.Count < 2)
                            problems.Add($"Eskorte mit {legs.Count} Wegpunkt(en) (Effekt „escort“, amount = Reihenfolge) – mindestens zwei.");
                    }
                    // Without a hostile NPC type, the waves are not checked; the waves finding
                    // appears only when a hostile type exists.
                    if (map.Npcs?.Types?.Any(t => t.Faction == "hostile") != true)
                        problems.Add(g.Mode + " ohne feindlichen NPC-Typ – niemand greift an.");
                    else if (map.Npcs?.Waves is not { Enabled: true })
                        problems.Add(g.Mode + ": npcs.waves fehlt oder ist aus – es kommen keine Gegner.");
                    break;
                case "rounds":
                    // Bomb needs at least one bombsite letter. Hostage needs victims and an
                    // extraction zone. Both expect exactly two teams when a count is given.
                    if (g.Mode == "bomb")
                    {
                        var letters = new HashSet<int>(
                            ZoneEffects(map).Where(z => Same(z.Fx?.Kind, "bombsite"))
                                            .Select(z => Mathf.Max(1, Mathf.RoundToInt(z.Fx.Amount))));
                        if (letters.Count == 0)
                            problems.Add("Sprengsatz ohne Bombenzone (Effekt „bombsite“, amount = Buchstabe 1 = A …) "
                                       + "– die Bombe lässt sich nirgends legen.");
                    }
                    if (g.Mode == "hostage" && Zone("victim") == 0)
                        problems.Add("Bergungsmission ohne Geiseln (Effekt „victim“).");
                    if (g.Mode == "hostage" && Zone("extract") == 0)
                        problems.Add("Bergungsmission ohne Rettungszone (Effekt „extract“).");
                    if ((g.Mode == "bomb" || g.Mode == "hostage")
                        && map.Teams != null && (map.Teams.Count ?? 2) != 2)
                        problems.Add(g.Mode + " ist für genau 2 Teams gebaut (Team 1 greift zuerst an, Team 2 verteidigt).");
                    // Money needs a prop with a price above 0. The weapons check below accepts any
                    // prop that has a price at all, whatever its value.
                    if (g.HasMoney && !(map.Props?.Any(p => p?.Interact?.Price != null
                                                               && p.Interact.Price.Value > 0) ?? false))
                        problems.Add("Geld an (game.money), aber keine Kauftheke (props[].interact.price) – das Geld lässt sich nicht ausgeben.");
                    // Ohne Kauftheke und ohne Startwaffen hat niemand eine Waffe.
                    if ((g.Combat.Loadout == null || g.Combat.Loadout.Count == 0)
                        && !(map.Props?.Any(p => p?.Interact?.Price != null) ?? false))
                        problems.Add("Taktik-Runden ohne Waffen: weder Startausrüstung (game.combat.loadout) noch Kauftheke.");
                    break;
                // Without a finish zone only the time limit can end a race.
                case "race":
                    if (Zone("finish") == 0)
                        problems.Add("Rennen ohne Zielzone (Effekt „finish“) – niemand kommt ins Ziel, nur das Zeitlimit entscheidet.");
                    break;
                // Combat checks whether the fall line lies above the spawns, the mode's required
                // zones and its required props.
                case "combat":
                    {
                        var combat = g.Combat;
                        // Fallgrenze über dem tiefsten Spawnpunkt: alle scheiden beim Start aus.
                        if (combat?.VoidY is { } voidLine)
                        {
                            // The lowest spawn height uses index 1 of each position with at least
                            // two values. With spawns at y 40 and 25 and voidY 30, 30 ≥ 25 is
                            // reported.
                            if (map.Spawns?.Points != null && map.Spawns.Points.Count > 0)
                            {
                                float lowest = float.MaxValue;
                                foreach (var sp in map.Spawns.Points)
                                    if (sp?.Pos is { Length: > 1 }) lowest = Mathf.Min(lowest, sp.Pos[1]);
                                if (lowest < float.MaxValue && combat.VoidY.Value >= lowest)
                                    problems.Add($"Fallgrenze (game.combat.voidY = {combat.VoidY.Value:0} m) liegt über dem tiefsten Spawnpunkt ({lowest:0} m) – alle wären beim Spawnen sofort raus.");
                            }
                        }
                        else if (g.Mode == "skywars")
                            problems.Add("Skywars ohne Fallgrenze (game.combat.voidY) – wer runterfällt, scheidet nicht aus.");
                        if (g.Mode == "gungame" && (combat?.Ladder == null || combat.Ladder.Count < 2))
                            problems.Add("Waffenleiter mit weniger als zwei Stufen (game.combat.ladder).");
                        // Sumo, shaky and endure need an elimination zone. Flood passes with
                        // either rising liquid or an elimination zone.
                        if ((g.Mode == "sumo" || g.Mode == "shaky" || g.Mode == "endure")
                            && Zone("eliminate") == 0)
                            problems.Add(g.Mode + " ohne Ausscheidezone (Effekt „eliminate“) – wer runterfällt, scheidet nicht aus.");
                        if (g.Mode == "flood"
                            && !(map.Hazards?.Any(h => h?.Liquid?.Rise != null) ?? false)
                            && Zone("eliminate") == 0)
                            problems.Add("Flut ohne steigendes Wasser/Lava (liquid.rise) und ohne Ausscheidezone.");
                        if (g.Mode == "shaky"
                            && !(map.Props?.Any(p => p?.Shaky != null) ?? false))
                            problems.Add("Wackelboden ohne Wackelblöcke (props[].shaky).");
                        if (g.Mode == "dodge"
                            && !(map.Props?.Any(p => p?.Emit != null) ?? false))
                            problems.Add("Steinschlag ohne Werfer (props[].emit).");
                        break;
                    }
            }
            return problems;
        }

        /// <summary>Tor-Zonen (Tor-Effekt) ohne sichtbares Gestell: in der Zone steht weder ein Baustein
        /// mit der Gestell-Kennung noch mindestens zwei andere Bausteine.</summary>
        internal static List<int> GoalZonesWithoutFrame(LorviNex.Format.PeakMap map)
        {
            // Returns the indices of goal zones that have no frame. Without hazards or without
            // props the list is empty, so no zone is reported when the map has no props at all.
            var result = new List<int>();
            if (map?.Hazards == null || map.Props == null) return result;
            for (int h = 0; h < map.Hazards.Count; h++)
            {
                var zone = map.Hazards[h];
                // Zones without a three-number position are skipped, as are zones without a goal
                // effect.
                if (zone?.Effects == null || zone.Pos == null || zone.Pos.Length < 3) continue;
                if (!zone.Effects.Any(e => e != null && Same(e.Kind, "goal"))) continue;
                var center = new Vector3(zone.Pos[0], zone.Pos[1], zone.Pos[2]);
                // The size defaults to 6 × 3 × 3 m when fewer than three values are given.
                var size = zone.Size != null && zone.Size.Length >= 3 ? new Vector3(zone.Size[0], zone.Size[1], zone.Size[2]) : new Vector3(6f, 3f, 3f);
                // The inverse rotation turns each prop's offset into the zone's own axes, so the
                // box test below works for rotated zones.
                var inverse = Quaternion.Inverse(Quaternion.Euler(zone.Rot != null && zone.Rot.Length >= 3 ? new Vector3(zone.Rot[0], zone.Rot[1], zone.Rot[2]) : Vector3.zero));
                int pieces = 0; bool marked = false;
                foreach (var prop in map.Props)
                {
                    if (prop?.Pos == null || prop.Pos.Length < 3) continue;
                    var delta = inverse * (new Vector3(prop.Pos[0], prop.Pos[1], prop.Pos[2]) - center);
                    // Each axis allows half the size plus 1.5 m. With the default size a prop must
                    // lie within ±4.5 m in x and ±3 m in y and z.
                    if (Mathf.Abs(delta.x) > size.x * 0.5f + 1.5f || Mathf.Abs(delta.y) > size.y * 0.5f + 1.5f || Mathf.Abs(delta.z) > size.z * 0.5f + 1.5f) continue;
                    // A frame marker ends the search for this zone at once; props counted before
                    // it do not matter.
                    if (prop.Unit != null && prop.Unit.StartsWith(GoalUnitPrefix, StringComparison.OrdinalIgnoreCase)) { marked = true; break; }
                    pieces++;
                }
                // A zone without a marker needs at least two other props inside the box to count
                // as framed.
                if (!marked && pieces < 2) result.Add(h);
            }
            return result;
        }

        /// <summary>Jede Gegenstandskennung (item:x, ohne Präfix, getrimmt) aus Ausrüstung, Waffenleiter und Entschärfer.</summary>
        internal static System.Collections.Generic.IEnumerable<string> GameItemIds(LorviNex.Format.GameSpec g)
        {
            // Gathers candidate strings from combat loadout and ladder, role loadout and the bomb
            // kit. Any of these may be missing.
            var src = new System.Collections.Generic.List<string>();
            if (g?.CombatRules?.Loadout != null) src.AddRange(g.CombatRules.Loadout);
            if (g?.CombatRules?.Ladder != null) src.AddRange(g.CombatRules.Ladder);
            if (g?.RoleRules?.Loadout != null) src.AddRange(g.RoleRules.Loadout);
            if (!string.IsNullOrEmpty(g?.BombRules?.Kit)) src.Add(g.BombRules.Kit);
            // Keeps entries that start with "item:" in any case, strips the prefix and trims,
            // drops empty ids and removes case-insensitive duplicates. "ITEM: Rope " becomes
            // "Rope", and a later "item:rope" is dropped.
            return src.Where(i => i != null && i.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
                      .Select(i => i.Substring("item:".Length).Trim()).Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        }
    }
}
