/*
 * Turns editor-bridge requests into map edits. BuildScatter checks a JSON request and builds a
 * ScatterSpec from prefab names or a scatter preset. It then overrides scale, spacing and slope
 * rules and picks a placement mode: top-down, custom ray, planet field or rock surface. It appends
 * the spec to the map, commits, rebuilds only that scatter and reports the result with a hint
 * through job.Complete. Theme appends generated terrain, props and hazards and rebuilds the whole
 * map, while SlotArg turns a segment argument into a slot index. Both scatter branches and Theme
 * work on the map returned by RequireMap and on EditorSession state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using static LorviNex.Build.Themes;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// Die Werkbank-Befehle für den externen Editor. Jede Methode meldet ihr Ergebnis über das Job-Objekt zurück.
    internal static partial class BridgeMethods
    {
        // ---- Streufeld anlegen ----

        private static void BuildScatter(JObject p, EditorBridge.Job job)
        {
            var map = RequireMap();
            // The planet spec is read only when "planet" is a JSON object; any other value leaves
            // it null, so no planet branch runs.
            var planet = p["planet"] is JObject pJ ? pJ.ToObject<ScatterPlanetSpec>() : null;
            // A planet request must be locatable by an explicit pos, a center with at least three
            // components, or an Of reference; otherwise it fails before the map is touched.
            if (planet != null && p["pos"] == null && (planet.Center == null || planet.Center.Length < 3)
                && string.IsNullOrWhiteSpace(planet.Of))
                throw new ArgumentException("planet braucht of (z. B. \"rock:Planet\", siehe planet.fields), planet.center oder pos.");
            ScatterRockSpec rock = null;
            RockSpec built = null;
            var rockJ = p["rock"] as JObject;
            if (rockJ != null)
            {
                // Works on a copy so that removing "facing" below does not change the caller's
                // request object.
                rockJ = (JObject)rockJ.DeepClone();
                // facing als Begriff ("overhang"/"walls"/"top"/"bottom"/"all") wird in ein
                // Winkel-Fenster [min, max] übersetzt.
                var facingPreset = rockJ["facing"]?.Type == JTokenType.String ? rockJ.Value<string>("facing") : null;
                // The word is taken out before ToObject, so Facing only ever holds a numeric array
                // set by the code below or given as one.
                if (facingPreset != null) rockJ.Remove("facing");
                rock = rockJ.ToObject<ScatterRockSpec>();
                // A null result means no rock mass matches rock.Of, which aborts the request.
                built = RockSurface.Spec(map, rock.Of, out _);
                if (built == null) throw new ArgumentException($"rock.of: Felsmasse '{rock.Of}' gibt es nicht – map.get listet rocks[].id.");
                rock.Of = built.Id;                  // Aliase normalisieren
                if (facingPreset != null)
                {
                    // FirstOrDefault on the tuple list yields a default tuple whose kind is null
                    // when no preset name matches, and that null is what the next check catches.
                    var (kind, min, max) = RockSurface.FacingPresets.FirstOrDefault(
                        x => string.Equals(x.Item1, facingPreset, StringComparison.OrdinalIgnoreCase));
                    if (kind == null) throw new ArgumentException("rock.facing: all | top | walls | overhang | bottom oder [min, max] in Grad.");
                    rock.Facing = kind == "all" ? null : new[] { min, max };   // preset "all" = kein Facing-Filter
                }
                // rock hat Vorrang vor planet
                planet = null;
            }
            // The center is chosen in order: explicit pos, then the rock mass position, then a
            // three-component planet center, and otherwise the origin.
            var center = p["pos"] != null ? Vec(p["pos"])
                       : built != null ? TerrainBuilder.Vec(built.Pos)
                       : planet?.Center != null && planet.Center.Length >= 3 ? new Vector3(planet.Center[0], planet.Center[1], planet.Center[2])
                       : Vector3.zero;
            // Ausdehnung des Feldes um die Mitte
            float width = F(p, "width", 40), depth = F(p, "depth", 40);
            // Streu-Vorlagen des Plugins (catalog.scatterPresets): Bausteine + fertige Modifier-Lagen
            var scatterPresets = ScatterPresets.Everything();
            var presetId = p.Value<string>("preset");
            var preset = string.IsNullOrEmpty(presetId) ? null
                       : scatterPresets.FirstOrDefault(x => string.Equals(x.Id, presetId, StringComparison.OrdinalIgnoreCase));
            // A named preset that does not exist is an error rather than silently falling back to
            // prefabs.
            if (!string.IsNullOrEmpty(presetId) && preset == null)
                throw new ArgumentException($"Vorlage '{presetId}' unbekannt – catalog.scatterPresets listet sie.");
            var prefArr = p["prefabs"] as JArray;
            // Either a non-empty prefabs array or a preset that carries its own prefab list is
            // required.
            if ((prefArr == null || prefArr.Count <= 0) && preset?.Prefabs == null)
                throw new ArgumentException("prefabs[] oder preset angeben.");
            // An explicit prefabs list wins over the preset's list.
            var names = prefArr != null && prefArr.Count > 0 ? prefArr.Select(t => t.ToString()).ToArray() : preset.Prefabs;
            // Every name is checked, so all unknown names are reported together in one error.
            var missing = names.Where(n => !PrefabCatalog.TryGet(n, out _)).ToList();
            if (missing.Count > 0) throw new ArgumentException("Unbekannte Bausteine: " + string.Join(", ", missing) + " – catalog.prefabs listet die Namen.");

            // ein Spec mit dem Profil der gewählten Bausteine als Ausgangslage für Modifier und Constraints
            var spec = new ScatterSpec { Modifiers = new List<JObject>(), Constraints = new List<JObject>() };
            // This first spec only supplies default modifiers and constraints from the profile of
            // all chosen prefabs; when a preset is given, its lists are used instead.
            PlacementSetup.ApplyProfile(spec, PlacementProfiles.ForAll(names));
            spec.Prefabs = names;
            PlacementSetup.FitDefaults(spec);
            // Preset lists are deep-cloned so the RemoveAll and Add calls below cannot alter the
            // shared preset.
            var mods = preset != null ? preset.Modifiers.Select(m => (JObject)m.DeepClone()).ToList() : spec.Modifiers;
            var constraints = preset != null ? preset.Constraints.Select(c => (JObject)c.DeepClone()).ToList() : spec.Constraints;
            // scaleMin/scaleMax ersetzen die Skalierungs-Modifier, minDistance den Mindestabstand,
            // maxSlope den Neigungs-Constraint
            var scaleMin = p.Value<float?>("scaleMin");
            var scaleMax = p.Value<float?>("scaleMax");
            if (scaleMin != null || scaleMax != null)
            {
                // Both scale modifiers are dropped so that only the single random scale added
                // below remains.
                mods.RemoveAll(m => string.Equals(m.Value<string>("type"), "PSM_RandomScale", StringComparison.OrdinalIgnoreCase));
                mods.RemoveAll(m => string.Equals(m.Value<string>("type"), "ForgeFitSize", StringComparison.OrdinalIgnoreCase));
                // The range is kept ordered. With only scaleMin 2, a and b are both 2. With only
                // scaleMax 0.5, a is 1 and b is raised to 1.
                float a = scaleMin ?? 1f, b = Mathf.Max(scaleMax ?? a, a);
                mods.Add(M("PSM_RandomScale", ("minScaleMult", a), ("maxScaleMult", b), ("randomPow", 1f)));
            }
            var minDistance = p.Value<float?>("minDistance");
            if (minDistance != null)
            {
                constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_SameTypeDistance", StringComparison.OrdinalIgnoreCase));
                // A minDistance of zero or less removes the spacing constraint without adding a
                // new one.
                if (minDistance.Value > 0f) constraints.Add(M("PSC_SameTypeDistance", ("minDistance", minDistance.Value)));
            }
            var maxSlope = p.Value<float?>("maxSlope");
            if (maxSlope != null)
            {
                float slope = maxSlope.Value;
                constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase));
                // The angle is clamped to 1..89, so a maxSlope of 120 becomes 89.
                constraints.Add(M("PSC_Normal", ("minAngle", 0f), ("maxAngle", Mathf.Clamp(slope, 1f, 89f))));
            }
            var custom = string.Equals(p.Value<string>("mode"), "custom", StringComparison.OrdinalIgnoreCase);
            // Strahl-Richtung aus rot[pitch,yaw,roll] (sonst [90,yaw,0])
            var rot = p["rot"] is JArray rJ && rJ.Count >= 3
                ? new[] { rJ[0].Value<float>(), rJ[1].Value<float>(), rJ[2].Value<float>() } : new[] { 90f, F(p, "yaw", 0), 0f };
            // läuft der Strahl im custom-Modus deutlich schräg, fällt PSC_Normal weg
            if (custom && Mathf.Abs((Quaternion.Euler(rot[0], rot[1], rot[2]) * Vector3.up).y) < .7f)
                constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase));
            // An explicit count is used as given and clamped in the spec. Otherwise the count
            // comes from a density per 100 m² times the field area; for example, 3 per 100 m² on
            // 40×40 gives 3·1600/100 = 48.
            int count = p.Value<int?>("count")
                      ?? Mathf.Clamp(Mathf.RoundToInt((p.Value<float?>("per100m2") ?? (preset != null ? preset.Count / 36f : 3)) * width * depth / 100f), 1, 5000);

            // Top-down mode uses a fixed start height of 150 and a ray of 400. Only custom mode
            // reads heightAboveCenter and rayLength from the request. Without a seed, a random one
            // is drawn.
            var spec2 = new ScatterSpec
            {
                Name = EditorSession.UniqueId((preset?.Id ?? "streu") + "_1"),
                Prefabs = names,
                Count = Mathf.Clamp(count, 1, 5000),
                Center = new[] { center.x, center.y, center.z },
                Size = new[] { Mathf.Clamp(width, 3, 600), Mathf.Clamp(depth, 3, 600) },
                Mode = custom ? "custom" : "top-down",
                Rotation = rot,
                HeightAboveCenter = custom ? F(p, "heightAboveCenter", 25) : 150,
                RayLength = custom ? F(p, "rayLength", 60) : 400f,
                Chance = 1f,
                LayerType = "TerrainMap",
                Modifiers = mods,
                Constraints = constraints,
                Seed = p.Value<int?>("seed") ?? UnityEngine.Random.Range(1, int.MaxValue),
                Segment = SegmentFocus.Focus,                  // gehört auf seine Insel
                Reroll = p.Value<bool?>("reroll") == true ? true : (bool?)null,
                StableSeed = p.Value<bool?>("stableSeed") ?? true,    // gleicher Seed → gleiches Bild
            };
            // Planet and rock metadata stay null unless their branch runs. Because a rock request
            // sets planet to null, at most one of the two branches runs.
            JObject planetMeta = null;
            if (planet != null)                          // Planetenfeld: Mitte und Strahlstart aus dem Feld
            {
                // A planet field forces top-down mode and recomputes the count from the fitted
                // field area, with a higher cap of 20000.
                spec2.Planet = planet;
                spec2.Mode = "top-down";
                // found is false when no planet field fits; this is reported, and the last hint is
                // switched further down.
                bool found = EditorSession.PlanetFit(spec2, out var mid, out float rayFrom, out string owner);
                float area = EditorSession.PlanetScatterArea(spec2);     // Anzahl nach der Feldfläche
                count = p.Value<int?>("count")
                      ?? Mathf.Clamp(Mathf.RoundToInt((p.Value<float?>("per100m2") ?? (preset != null ? preset.Count / 36f : 3)) * area / 100f), 1, 20000);
                spec2.Count = Mathf.Clamp(count, 1, 20000);
                planetMeta = new JObject
                {
                    ["found"] = found, ["of"] = planet.Of, ["center"] = Vec(mid),
                    ["rayFrom"] = Math.Round(planet.RayFrom ?? rayFrom, 1), ["rayTo"] = planet.RayTo,
                    ["area"] = Math.Round(area), ["owner"] = owner,
                };
            }
            JObject rockMeta = null;
            if (rock != null)                            // auf der Fläche der Felsmasse
            {
                // Surface mode drops the slope and polygon-mask constraints and sizes the scatter
                // box to the rock mass before the area-based count is taken.
                spec2.Rock = rock;
                spec2.Mode = "surface";
                spec2.Constraints.RemoveAll(c => string.Equals(c.Value<string>("type"), "PSC_Normal", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(c.Value<string>("type"), "ForgePolygonMask", StringComparison.OrdinalIgnoreCase));
                EditorSession.RockBox(spec2, built);                     // Streubereich an die Felsmasse anpassen
                float area = EditorSession.RockScatterArea(spec2);       // Anzahl nach der Felsfläche
                count = p.Value<int?>("count")
                      ?? Mathf.Clamp(Mathf.RoundToInt((p.Value<float?>("per100m2") ?? (preset != null ? preset.Count / 36f : 3)) * area / 100f), 1, 20000);
                spec2.Count = Mathf.Clamp(count, 1, 20000);
                rockMeta = new JObject
                {
                    ["of"] = rock.Of, ["built"] = RockSurface.Built(rock.Of) != null, ["whole"] = rock.Whole,
                    ["strokes"] = rock.Paint != null ? rock.Paint.Length / 4 : 0, ["facing"] = rock.Facing != null ? new JArray(rock.Facing) : null,
                    ["align"] = rock.Align, ["area"] = Math.Round(area),
                };
            }
            // The new scatter is always the last entry, so its index is Count - 1. It is selected
            // and committed, and then only that scatter is rebuilt.
            map.Scatters.Add(spec2);
            int idx = map.Scatters.Count - 1;
            EditorSession.Select(ForgeTag.Kind.Scatter, idx);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, idx));
            var obj = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, idx));
            // Placed objects are counted as children of the built object, or -1 when no object
            // exists. For example, a count of 48 with 20 placed is under half and triggers the
            // shortfall hint.
            int placed = obj != null ? obj.transform.childCount : -1;
            var res = new JObject
            {
                ["index"] = idx, ["name"] = spec2.Name, ["count"] = spec2.Count, ["placed"] = placed,
                ["prefabs"] = new JArray((object[])names), ["seed"] = spec2.Seed, ["reroll"] = spec2.Rerolls,
                ["hint"] = placed >= 0 && placed < spec2.Count / 2
                    ? "Deutlich weniger gesetzt als gewünscht: Fläche zu steil, zu wenig Boden oder Mindestabstand zu groß (minDistance senken, maxSlope erhöhen)."
                    : "Mit map.update (kind scatter) lassen sich count, prefabs, seed und reroll nachträglich ändern."
            };
            // Later hints replace earlier ones, so the rock hint hides the shortfall hint, and a
            // planet field that was not found replaces it as well.
            if (rockMeta != null)
            {
                res["rock"] = rockMeta;
                res["hint"] = "Felsmassen-Fläche: rock.paint bemalt sie (points, radius, erase, facing, align), rock.scatter prüft sie (onRock, sides, tilt).";
            }
            if (planetMeta != null)
            {
                res["planet"] = planetMeta;
                if (!planetMeta.Value<bool>("found"))
                    res["hint"] = "Kein Planetenfeld gefunden – die Fläche streut rund um planet.center/pos. planet.fields listet die Felder (owner für planet.of).";
            }
            job.Complete(res);
        }

        // ---- ein Modifier/Constraint-JSON der Map: type bestimmt die Felder ----
        private static JObject M(string type, params (string, object)[] fields)
        {
            // Each value goes through JToken.FromObject, so the tuples' floats and other values
            // become JSON tokens under their field names.
            var o = new JObject { ["type"] = type };
            foreach (var (name, value) in fields) o[name] = JToken.FromObject(value);
            return o;
        }
        // ---- Theme-Ausgabe in die Map legen, neu bauen ----

        private static void Theme(EditorBridge.Job job, Build.Themes.Output output)
        {
            var map = RequireMap();
            // The sizes are taken before appending, so the reported first indices point at the
            // first newly added item of each list.
            int t0 = map.Terrain.Count, p0 = map.Props.Count, h0 = map.Hazards.Count;
            map.Terrain.AddRange(output.Terrain);
            map.Props.AddRange(output.Props);
            map.Hazards.AddRange(output.Hazards);
            // The selection is cleared before the full rebuild, which replaces all map objects,
            // not just the new ones.
            EditorSession.ClearSelection();
            EditorSession.Commit();
            EditorSession.Rebuild();
            job.Complete(new JObject
            {
                ["terrain"] = output.Terrain.Count, ["props"] = output.Props.Count, ["hazards"] = output.Hazards.Count,
                ["firstTerrainIndex"] = t0, ["firstPropIndex"] = p0, ["firstHazardIndex"] = h0,
                ["center"] = Vec(output.Bounds.center), ["size"] = Vec(output.Bounds.size),
                ["missing"] = new JArray((object)output.Missing), ["notes"] = new JArray((object)output.Notes),
                ["hint"] = (output.Missing.Count > 0
                    ? "Fehlende Bausteine: das Bundle liegt nicht in maps/_assets (AssetKit → Bundles bauen) oder ist noch nicht geladen (Bausteine → neu laden)."
                    : "Zum Ansehen view.screenshot (Draufsicht: pos hoch über center, lookAt center), dann validate.reach.")
            });
        }

        /// Segment-Argument: der Schlitz 0..4 (0 Beach … 4 Kiln) oder Name (Beach|Tropics|Alpine|Caldera|TheKiln).
        private static int SlotArg(JObject p)
        {
            var raw = p["segment"];
            if (raw == null) throw new ArgumentException("'segment' fehlt (0 Beach … 4 Kiln oder Name Beach|Tropics|Alpine|Caldera|TheKiln).");
            // A string is resolved by name through SlotOfName, and any other token is read as an
            // integer. Both results go through the same range check.
            int slot = raw.Type == JTokenType.String ? SegmentPlacer.SlotOfName(raw.Value<string>()) : raw.Value<int>();
            if (slot < 0 || slot >= SegmentFocus.Count) throw new ArgumentException($"Segment '{raw}' unbekannt – 0 … {SegmentFocus.Count - 1} oder Beach|Tropics|Alpine|Caldera|TheKiln.");
            // The level check comes after argument validation, so a bad segment is reported even
            // when no level has been built.
            if (!SegmentPlacer.Remembered) throw new InvalidOperationException("Kein Level aufgebaut – erst am Kiosk einchecken.");
            return slot;
        }
    }
}
