using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Bridge
{
    // Flughafen-Bauteile: Änderungen werden gespeichert und in der Flughafen-Scene aufgebaut.
    internal static partial class BridgeMethods
    {
        static JObject AirportInfo()
        {
            var d = AirportLayout.Doc;
            return new JObject
            {
                ["inAirport"] = AirportLayout.InAirport,
                ["file"] = AirportLayout.FilePath,
                ["built"] = AirportLayout.Built,
                ["pieces"] = new JArray(d.Pieces.Select(x =>
                {
                    // Bounds mitgeben: pos ist der Pivot, nicht die Box.
                    var o = JObject.FromObject(x);
                    var go = AirportLayout.Find(x.Id);
                    if (go != null && ScenePath.BoundsOf(go.transform) is { } bounds)
                        o["bounds"] = new JObject
                        {
                            ["center"] = Vec(bounds.center),
                            ["size"] = Vec(bounds.size),
                        };
                    return o;
                })),
                ["hidden"] = new JArray(d.Hidden),
                ["problems"] = new JArray(AirportLayout.LastProblems),
                ["hint"] = AirportLayout.InAirport
                    ? "Änderungen werden sofort aufgebaut und gespeichert; view.screenshot mit pos/lookAt zum Ansehen."
                    : "Nicht in der Flughafen-Scene – Änderungen werden gespeichert und beim nächsten Besuch aufgebaut.",
            };
        }

        static void AirportCommit()
        {
            AirportLayout.Save();
            AirportLayout.Apply(); // no-op ausserhalb der Flughafen-Scene
        }

        static void FillPiece(AirportPiece piece, JObject p)
        {
            if (p["source"] != null) piece.Source = p.Value<string>("source");
            if (p["pos"] != null)
            {
                var v = Vec(p["pos"]);
                piece.Pos = new[] { v.x, v.y, v.z };
            }
            if (p["rot"] != null)
            {
                var v = Vec(p["rot"]);
                piece.Rot = new[] { v.x, v.y, v.z };
            }
            if (p["scale"] != null)
            {
                // Einelementiges Array = gleichmäßige Skalierung, sonst ein Vektor.
                var v = p["scale"] is JArray one && one.Count == 1 ? Vector3.one * one[0].Value<float>() : Vec(p["scale"]);
                piece.Scale = new[] { v.x, v.y, v.z };
            }
            if (p["role"] != null) piece.Role = p.Value<string>("role") ?? "";
            if (p["active"] != null) piece.Active = p.Value<bool>("active");
            if (p["material"] != null) piece.Material = p.Value<string>("material");
            if (p["label"] != null) piece.Label = p.Value<string>("label") ?? "";
            if (p["texture"] != null) piece.Texture = p.Value<string>("texture");
            if (p["textureMaterial"] != null) piece.TextureMaterial = p.Value<string>("textureMaterial");
            if (p["textureProperty"] != null) piece.TextureProperty = p.Value<string>("textureProperty");
            if (p["collider"] != null) piece.Collider = p.Value<bool>("collider");
        }

        static void AirportAdd(JObject p, EditorBridge.Job job)
        {
            var doc = AirportLayout.Doc;
            var id = p.Value<string>("id");
            if (string.IsNullOrEmpty(id))
            {
                // Nächste freie laufende Nummer im gewohnten Muster.
                var n = doc.Pieces.Count + 1;
                do { id = $"teil_{n++}"; } while (doc.Pieces.Any(x => x.Id == id));
            }
            if (doc.Pieces.Any(x => x.Id == id))
                throw new ArgumentException($"Bauteil '{id}' gibt es schon – airport.update nehmen.");

            var piece = new AirportPiece { Id = id };
            FillPiece(piece, p);
            if (string.IsNullOrEmpty(piece.Source))
                throw new ArgumentException("'source' fehlt: Scene-Pfad zum Kopieren oder prim:cube|plane|cylinder|sphere|quad.");
            // Ohne pos/rot/scale übernimmt das Teil die Lage der Quelle; 'offset' verschiebt sie.
            if (!piece.Source.StartsWith("prim:", StringComparison.OrdinalIgnoreCase))
            {
                var src = ScenePath.Resolve(piece.Source)
                          ?? throw new ArgumentException($"Quelle '{piece.Source}' nicht in der Scene (scene.find).");
                if (p["pos"] == null)
                {
                    var o = src.position;
                    if (p["offset"] != null) o += Vec(p["offset"]);
                    piece.Pos = new[] { o.x, o.y, o.z };
                }

                if (p["rot"] == null)
                {
                    var rot = src.rotation.eulerAngles;
                    piece.Rot = new[] { rot.x, rot.y, rot.z };
                }

                if (p["scale"] == null)
                {
                    var s = src.lossyScale;
                    piece.Scale = new[] { s.x, s.y, s.z };
                }
            }
            doc.Pieces.Add(piece);
            AirportCommit();
            var go = AirportLayout.Find(id);
            var r = new JObject { ["id"] = id, ["piece"] = JObject.FromObject(piece), ["built"] = go != null };
            if (go != null) r["object"] = SceneNode(go.transform);
            job.Complete(r);
        }

        static void AirportUpdate(JObject p, EditorBridge.Job job)
        {
            var id = Req(p, "id");
            var doc = AirportLayout.Doc;
            var piece = doc.Pieces.FirstOrDefault(x => x.Id == id)
                        ?? throw new ArgumentException($"Bauteil '{id}' unbekannt.");
            FillPiece(piece, p);
            if (p["newId"] != null) piece.Id = p.Value<string>("newId");
            AirportCommit();
            var go = AirportLayout.Find(piece.Id);
            var r = new JObject { ["id"] = piece.Id, ["piece"] = JObject.FromObject(piece), ["built"] = go != null };
            if (go != null) r["object"] = SceneNode(go.transform);
            job.Complete(r);
        }

        // map.thumbnail: Vorschaubild thumb.png im Kartenordner.
        static void MapThumbnail(JObject p, EditorBridge.Job job)
        {
            var shotter = Screenshotter.Instance ?? throw new InvalidOperationException("Kein Screenshotter.");
            var id = p.Value<string>("id");
            // Das explizite 'id' gewinnt, sonst die geladene Karte.
            var dir = !string.IsNullOrEmpty(id) ? Path.Combine(EditorSession.MapsRoot(), id) : EditorSession.MapDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                throw new ArgumentException("Karte unbekannt – 'id' angeben oder eine Karte laden.");
            // pos+lookAt, pos+dir, sonst die Editor-Kamera oder die Hauptkamera.
            Vector3 pos; Quaternion rot;
            var rig = EditorMode.Instance?.CameraRig;
            if (p["pos"] != null && p["lookAt"] != null)
                (pos, rot) = (Vec(p["pos"]), Quaternion.LookRotation(Vec(p["lookAt"]) - Vec(p["pos"]), Vector3.up));
            else if (p["pos"] != null && p["dir"] != null)
                (pos, rot) = (Vec(p["pos"]), Quaternion.LookRotation(Vec(p["dir"]), Vector3.up));
            else if (rig != null)
                (pos, rot) = (rig.transform.position, rig.transform.rotation);
            else
            {
                var main = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
                (pos, rot) = (main.transform.position, main.transform.rotation);
            }

            // 640x360 (16:9).
            shotter.Capture(pos, rot, p.Value<float?>("fov") ?? 60, 640, 360,
                Path.Combine(dir, "thumb.png"), job);
        }

        // view.screenshot: Bild aus pos/lookAt, pos/dir oder der Editor-Kamera.
        static void ViewScreenshot(JObject p, EditorBridge.Job job)
        {
            var shotter = Screenshotter.Instance ?? throw new InvalidOperationException("Kein Screenshotter.");
            Vector3 pos; Quaternion rot;
            // Ohne pos die Editor-Kamera.
            var rig = EditorMode.Instance?.CameraRig;
            if (p["pos"] != null && p["lookAt"] != null)
                (pos, rot) = (Vec(p["pos"]), Quaternion.LookRotation(Vec(p["lookAt"]) - Vec(p["pos"]), Vector3.up));
            else if (p["pos"] != null && p["dir"] != null)
                (pos, rot) = (Vec(p["pos"]), Quaternion.LookRotation(Vec(p["dir"]), Vector3.up));
            else if (rig != null)
                (pos, rot) = (rig.transform.position, rig.transform.rotation);
            else
            {
                var m = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
                (pos, rot) = (m.transform.position, m.transform.rotation);
            }

            var file = p.Value<string>("file");
            if (string.IsNullOrEmpty(file))
                file = Path.Combine(EditorSession.MapsRoot(), "_shots", $"shot_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            else if (!Path.IsPathRooted(file))
                file = Path.Combine(EditorSession.MapsRoot(), "_shots", file);
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) file += ".png";

            if (p.Value<bool?>("screen") == true) shotter.CaptureScreen(file, job);
            else shotter.Capture(pos, rot, p.Value<float?>("fov") ?? 60,
                p.Value<int?>("width") ?? 960, p.Value<int?>("height") ?? 540, file, job);
        }

        // validate.check: statische Prüfung der geladenen Karte; liefert passed/failed/warnings.
        static void Validate(JObject _, EditorBridge.Job job)
        {
            RequireLevel();
            var r = MapValidator.Validate();
            var warnings = new JArray();
            var m = LorviNex.Editor.EditorSession.HasMap ? LorviNex.Editor.EditorSession.Map : null;
            if (m != null)
            {
                // Props ohne Boden darunter; Grundformen werden nur gezählt.
                var primitives = 0;
                for (var i = 0; i < m.Props.Count; i++)
                {
                    var b = TerrainBuilder.Vec(m.Props[i].Pos);
                    var onGround = Physics.Raycast(b + Vector3.up * 0.5f, Vector3.down, out var hit, 60f,
                        GroundMask, QueryTriggerInteraction.Ignore);
                    if (onGround && (hit.distance <= 4f || m.Props[i].SnapToGround)) continue;
                    if (Primitives.IsPrimitive(m.Props[i].Prefab)) { primitives++; continue; }
                    warnings.Add(onGround
                        ? $"prop {i} '{m.Props[i].Prefab}': {hit.distance:0.#} m über dem Boden (schwebt)"
                        : $"prop {i} '{m.Props[i].Prefab}' bei {b}: kein Boden innerhalb 60 m darunter (schwebt?)");
                }
                if (primitives > 0)
                    warnings.Add($"{primitives} Grundformen ohne Boden darunter (Plattformen, Wabenböden …) – nicht einzeln aufgeführt; Absicht? Sonst „Auf den Boden setzen“.");
                // Spawnpunkte, die fast im Boden stecken.
                foreach (var mk in LorviNex.Editor.EditorSession.Markers)
                    if (mk.Type == MapMarkerType.Spawn
                        && Physics.Raycast(mk.Position + Vector3.up * 0.2f, Vector3.down, out var h, 30f,
                            GroundMask, QueryTriggerInteraction.Ignore)
                        && h.distance < 0.6f)
                        warnings.Add($"Spawnpunkt '{mk.LabelDe}' steckt fast in der Fläche ({h.distance:0.##} m) – 1,2 m höher setzen");
                for (var i = 0; i < m.Terrain.Count; i++)
                    if (m.Terrain[i].Size[0] < 3 || m.Terrain[i].Size[1] < 3)
                        warnings.Add($"terrain {i} '{m.Terrain[i].Id}': sehr klein");

                // Biom-Prüfungen: Befunde, Budget, Stand von „Fertig rechnen“ und Weg zum Lagerfeuer.
                if (m.IsBiome)
                {
                    foreach (var f in BiomeCheck.Findings(m))
                        warnings.Add((f.Level == BiomeCheck.Level.Error ? "Biom-FEHLER: " : "Biom-Hinweis: ") + f.De);
                    foreach (var f in BiomeBudget.Findings(
                        BiomeBudget.Measure(m, LorviNex.Editor.EditorSession.MapDir)))
                        warnings.Add((f.Level == BiomeCheck.Level.Error ? "Biom-FEHLER: " : "Biom-Warnung: ") + f.De);
                    var st = BiomeFinish.StatusOf(m, LorviNex.Editor.EditorSession.MapDir, out var rec);
                    if (st != BiomeFinish.State.Done)
                        warnings.Add(st == BiomeFinish.State.Never
                            ? "Biom-Hinweis: noch nicht fertig gerechnet (Karte › Biom › „Fertig rechnen“)."
                            : "Biom-Hinweis: Fertig gerechnet ist veraltet – Inhalt seitdem geändert (Karte › Biom › „Fertig rechnen“).");

                    var reach = BiomeCheck.Reach(m);
                    if (!reach.GoalReached)
                        warnings.Add("Biom-Warnung: kein Weg von der Startplattform zum Lagerfeuer gefunden"
                            + (reach.HintsDe.Count > 0 ? " – " + reach.HintsDe[0] : ""));
                    else
                        r.Passed.Add("Biom: Weg von der Startplattform zum Lagerfeuer gefunden");
                }

                // Verirrte Objekte und Objekte außerhalb des Lichtvolumens (höchstens 20 einzeln).
                var strays = LightVolumeExtender.Strays(m);
                foreach (var s in strays.Strays.Take(20))
                    warnings.Add(LightVolumeExtender.OutlierLabel(m, s) + ": " + (strays.Outside.Contains(s)
                        ? "außerhalb des verkleinerten Lichtvolumens (dort kein gebackenes Licht, nachts hell)"
                        : $"verirrt – über {strays.Link:0} m vom Rest der Karte")
                        + "; löschen oder an seinen Platz setzen (Editor: oben in der Szene-Liste anklicken, Brücke editor.ui {stray: \"" + s + "\"})");
                if (strays.Strays.Count > 20)
                    warnings.Add($"… und {strays.Strays.Count - 20} weitere verirrte Objekte/Zonen.");
            }
            // Hinweis zu den Netzobjekten.
            var netLines = LorviNex.Net.NetViews.LoadText(LorviNex.Net.NetViews.Count,
                LorviNex.Net.NetViews.Unmatched, LorviNex.Net.NetViews.TopKinds, true);
            if (netLines != null)
                warnings.Add(netLines + $" ({LorviNex.Net.NetViews.InOverflow} im Überlauf ab {1000000001}.)");
            job.Complete(new JObject
            {
                ["ok"] = r.Ok && warnings.Count == 0,
                ["passed"] = new JArray(r.Passed),
                ["failed"] = new JArray(r.Failed),
                ["warnings"] = warnings,
            });
        }

        static float F(JObject p, string key, float fallback) => p.Value<float?>(key) ?? fallback;

        static bool Thick(JObject p)
        {
            LorviNex.Build.Generators.Thickness = F(p, "thickness", 0f);
            return true;
        }

        static void Build(EditorBridge.Job job, JObject p, string what, bool thick, List<TerrainSpec> specs) =>
            Build(job, p, what, specs);

        // Hängt die Terrain-Teile an die Karte, baut neu und meldet Ids und Lage.
        static void Build(EditorBridge.Job job, JObject p, string what, List<TerrainSpec> specs)
        {
            var map = RequireMap();
            var first = map.Terrain.Count;
            map.Terrain.AddRange(specs);
            EditorSession.ClearSelection();
            EditorSession.Commit();
            EditorSession.Rebuild();
            var ids = new JArray(specs.Select(s => s.Id));
            job.Complete(new JObject
            {
                ["built"] = what,
                ["pieces"] = specs.Count,
                ["firstIndex"] = first,
                ["ids"] = ids,
                ["bounds"] = specs.Count == 0 ? null : new JObject
                {
                    ["minY"] = Math.Round(specs.Min(s => s.Origin[1]), 1),
                    ["maxY"] = Math.Round(specs.Max(s => s.Origin[1]), 1),
                    ["center"] = new JArray(
                        Math.Round(specs.Average(s => s.Origin[0]), 1),
                        Math.Round(specs.Average(s => s.Origin[1]), 1),
                        Math.Round(specs.Average(s => s.Origin[2]), 1)),
                },
                ["hint"] = "Zum Ansehen: view.screenshot mit pos/lookAt; zum Prüfen: validate.reach.",
            });
        }
    }
}
