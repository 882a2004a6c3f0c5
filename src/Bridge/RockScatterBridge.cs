/*
 * Handles two editor bridge calls for scatters that sit on a rock mass. Both calls first go
 * through RockScatter to check the map, the index and the rock. "rock.scatter" is read-only: it
 * gets the rock, the built rock object and the facing filter from EditorSession, then raycasts
 * each placed stone back onto the built rock to count which side it sits on and how far it tilts.
 * "rock.paint" changes the scatter's Rock settings (paint strokes, facing, toward, toward angle,
 * align), then selects, commits, optionally rebuilds and invalidates the preview. Both calls
 * return a JSON summary through job.Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Bridge
{
    internal static class RockScatterBridge
    {
        [BridgeMethod("rock.scatter")]
        static void Check(JObject p, EditorBridge.Job job)
        {
            var (i, sp) = RockScatter(p);
            // found only tells whether the named rock exists; built can still be null, which
            // leaves area and triangles at zero and puts every stone off the rock.
            var found = EditorSession.RockOfScatter(sp, out var rock, out var built);
            var filter = EditorSession.RockFilterOf(sp);
            var tris = 0;
            // The ForEach callback runs once per accepted triangle and only counts them; the
            // returned value is the area that gets reported.
            var area = built != null && filter != null
                ? RockSurface.ForEach(built, filter, (_, _, _, _, _) => tris++)
                : 0f;
            // Rounds to two decimals so the JSON report stays short.
            JArray V(Vector3 v) => new JArray(Math.Round(v.x, 2), Math.Round(v.y, 2), Math.Round(v.z, 2));

            var root = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i));
            // The match is case-insensitive; any align value other than "normal" measures tilt
            // against gravity instead of the surface normal.
            var wantNormal = string.Equals(sp.Rock.Align, "normal", StringComparison.OrdinalIgnoreCase);
            int placed = 0, onRock = 0, outside = 0, top = 0, walls = 0, overhang = 0, bottom = 0, over5 = 0, over20 = 0;
            double tiltSum = 0;
            float tiltMax = 0;
            var off = new JArray();
            if (root != null)
            {
                var tr = root.transform;
                for (int c = 0; c < tr.childCount; c++)
                {
                    var stone = tr.GetChild(c);
                    placed++;
                    var up = stone.up;
                    RaycastHit? hit = null;
                    var hitOn = "-";
                    // The ray starts 1.5 above the stone along its own up and is 4 long, so it
                    // covers from 1.5 above to 2.5 below. Hits are sorted because RaycastAll
                    // returns them in no set order, and the nearest rock hit should win.
                    foreach (var h in Physics.RaycastAll(stone.position + up * 1.5f, -up, 4f,
                                 ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore)
                                 .OrderBy(h => h.distance))
                    {
                        // Skips the stone's own colliders so it can't count as its own ground.
                        if (h.collider.transform.IsChildOf(stone)) continue;
                        if (built != null && h.collider.transform.IsChildOf(built.transform))
                        {
                            hit = h;
                            break;
                        }
                        // Keeps the path of the first collider that isn't the rock, so an off-rock
                        // stone shows what it landed on; "-" means nothing was hit.
                        if (hitOn == "-") hitOn = NetDiag.PathOf(h.collider.transform);
                    }
                    if (hit == null)
                    {
                        // Only the first five misses are listed; the full number is placed minus
                        // onRock.
                        if (off.Count < 5)
                            off.Add(new JObject { ["name"] = stone.name, ["pos"] = V(stone.position), ["on"] = hitOn });
                        continue;
                    }
                    onRock++;
                    var n = hit.Value.normal;
                    var grav = ForgeUp.GravityAt(hit.Value.point);
                    // Slope is the angle between the hit normal and ForgeUp.GravityAt. For
                    // example, 20° counts as top, 90° as walls, 130° as overhang and 170° as
                    // bottom.
                    var slope = Vector3.Angle(n, grav);
                    if (slope < 35f) top++;
                    else if (slope < 115f) walls++;
                    else if (slope < 155f) overhang++;
                    else bottom++;
                    // Allows 5° of slack. With a filter of 0–60, a slope of 64° is still inside
                    // and 66° is outside.
                    if (filter != null && (slope < filter.MinAngle - 5f || slope > filter.MaxAngle + 5f)) outside++;
                    var dev = Vector3.Angle(stone.up, wantNormal ? n : grav);
                    tiltSum += dev;
                    tiltMax = Mathf.Max(tiltMax, dev);
                    if (dev > 5f) over5++;
                    if (dev > 20f) over20++;
                }
            }
            // Paint is a flat array with four floats per stroke, and a negative fourth value marks
            // an erase stroke. A length of 8 gives 2 strokes, and the loop checks indices 3 and 7.
            var strokes = sp.Rock.Paint != null ? sp.Rock.Paint.Length / 4 : 0;
            var erasing = 0;
            if (sp.Rock.Paint != null)
                for (int i2 = 3; i2 < sp.Rock.Paint.Length; i2 += 4)
                    if (sp.Rock.Paint[i2] < 0f) erasing++;

            job.Complete(new JObject
            {
                ["index"] = i,
                ["name"] = sp.Name,
                ["of"] = sp.Rock.Of,
                ["found"] = found,
                ["built"] = built != null,
                ["rockCenter"] = rock != null ? V(TerrainBuilder.Vec(rock.Pos)) : null,
                ["whole"] = sp.Rock.Whole,
                ["strokes"] = strokes,
                ["erase"] = erasing,
                ["facing"] = filter != null ? new JArray(filter.MinAngle, filter.MaxAngle) : null,
                ["align"] = wantNormal ? "normal" : "up",
                ["area"] = Math.Round(area, 1),
                ["triangles"] = tris,
                ["count"] = sp.Count,
                ["placed"] = placed,
                ["onRock"] = onRock,
                ["off"] = off,
                ["outside"] = outside,
                ["sides"] = new JObject
                {
                    ["top"] = top, ["walls"] = walls, ["overhang"] = overhang, ["bottom"] = bottom,
                },
                ["tilt"] = new JObject
                {
                    ["mean"] = onRock > 0 ? Math.Round(tiltSum / onRock, 2) : 0,
                    ["max"] = Math.Round(tiltMax, 2),
                    ["over5"] = over5,
                    ["over20"] = over20,
                },
            });
        }

        [BridgeMethod("rock.paint")]
        static void Paint(JObject p, EditorBridge.Job job)
        {
            var (i, sp) = RockScatter(p);
            // Fails before anything changes if the scatter's rock is not on the map.
            if (!EditorSession.RockOfScatter(sp, out _, out _))
                throw new InvalidOperationException(
                    $"Felsmasse '{sp.Rock.Of}' gibt es auf der Karte nicht.");

            // whole is applied before clear, so a request with both runs both resets in that
            // order, and any new strokes land on the reset paint.
            if (p["whole"]?.Value<bool?>() == true) EditorSession.ResetRockPaint(sp, whole: true);
            if (p["clear"]?.Value<bool?>() == true) EditorSession.ResetRockPaint(sp, whole: false);

            // points: [x,y,z, …] – ein Strich – oder [[x,y,z], …] – mehrere.
            var radius  = p["radius"]?.Value<float?>() ?? 3f;
            var erase   = p["erase"]?.Value<bool?>() == true;
            var points  = new List<Vector3>();
            // A flat array is a single point and any values after the third are ignored. In a
            // nested array, each entry with fewer than three numbers is skipped.
            if (p["points"] is JArray raw && raw.Count > 0)
            {
                if (raw[0] is JArray _)
                {
                    foreach (var q in raw.OfType<JArray>())
                        if (q.Count >= 3)
                            points.Add(new Vector3(q[0].Value<float>(), q[1].Value<float>(), q[2].Value<float>()));
                }
                else if (raw.Count >= 3)
                    points.Add(new Vector3(raw[0].Value<float>(), raw[1].Value<float>(), raw[2].Value<float>()));
            }
            // Every point uses the same radius (3 if none is given) and the same erase flag.
            foreach (var q in points) EditorSession.PaintRockScatter(sp, q, radius, erase);

            // facing wie im Inspektor: Name, [min, max] oder weg.
            if (p["facing"] is JArray fa && fa.Count >= 2)
            {
                // Values are clamped to 0–180 and put in order, so [170, 10] is stored as [10,
                // 170]. A range covering 0.5–179.5 means every face and is stored as null, as is
                // [0, 180]. A string instead goes to SetRockFacing, and an unknown name throws.
                var a = Mathf.Clamp(fa[0].Value<float>(), 0f, 180f);
                var b = Mathf.Clamp(fa[1].Value<float>(), 0f, 180f);
                sp.Rock.Facing = Mathf.Min(a, b) <= 0.5f && Mathf.Max(a, b) >= 179.5f
                    ? null
                    : new[] { Mathf.Min(a, b), Mathf.Max(a, b) };
            }
            else if (p["facing"] != null && !EditorSession.SetRockFacing(sp, p.Value<string>("facing")))
                throw new ArgumentException("facing: all | top | walls | overhang | bottom oder [min, max] in Grad.");

            // toward: [x, y, z] | "camera" | null.
            if (p.ContainsKey("toward"))
            {
                // An array sets the direction directly. "camera" points horizontally back toward
                // the camera. An explicit null clears the direction. Anything else throws, and if
                // the key is missing the direction is left unchanged.
                if (p["toward"] is JArray tw && tw.Count >= 3)
                    sp.Rock.Toward = new[] { tw[0].Value<float>(), tw[1].Value<float>(), tw[2].Value<float>() };
                else if (string.Equals(p.Value<string>("toward"), "camera", StringComparison.OrdinalIgnoreCase))
                {
                    // zur Kamera hin, waagerecht (auf 1/100 gerundet)
                    var cam = EditorMode.Instance?.CameraRig != null ? EditorMode.Instance.CameraRig.Cam : Camera.main;
                    var d = cam != null ? -cam.transform.forward : Vector3.back;
                    d.y = 0f;
                    // Falls back to Vector3.back when there is no camera, or when the camera looks
                    // almost straight down and nothing horizontal is left.
                    d = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.back;
                    // Rounds to hundredths, so 0.7071 is stored as 0.71.
                    sp.Rock.Toward = new[] { Mathf.Round(d.x * 100f) / 100f, 0f, Mathf.Round(d.z * 100f) / 100f };
                }
                else if (p["toward"] == null || p["toward"].Type == JTokenType.Null)
                    sp.Rock.Toward = null;   // expliziter null löscht die Richtung
                else
                    throw new ArgumentException("toward: [x, y, z], \"camera\" oder null.");
            }
            // Clamped to 1–180. When no angle is stored but toward is set, the reply shows 60.
            if (p["towardAngle"] != null)
                sp.Rock.TowardAngle = Mathf.Clamp(p.Value<float>("towardAngle"), 1f, 180f);

            if (p["align"] != null)
            {
                // A missing or null align becomes an empty string and is rejected.
                var a = (p.Value<string>("align") ?? "").ToLowerInvariant();
                if (a != "up" && a != "normal") throw new ArgumentException("align: up | normal");
                sp.Rock.Align = a;
            }

            // The scatter is selected and committed before the rebuild. The rebuild runs unless
            // rebuild is explicitly false.
            EditorSession.Select(ForgeTag.Kind.Scatter, i);
            EditorSession.Commit();
            if (p["rebuild"]?.Value<bool?>() != false)
                EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, i));
            // Drops any cached preview so it is redrawn from the new settings.
            RockScatterPreview.Invalidate();

            // placed is -1 when the scatter has no scene object.
            var root = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i));
            // Dieselbe Maske wie der Bau (EditorSession.RockFilterOf).
            var filter = EditorSession.RockFilterOf(sp);
            job.Complete(new JObject
            {
                ["index"] = i,
                ["strokes"] = sp.Rock.Paint != null ? sp.Rock.Paint.Length / 4 : 0,
                ["whole"] = sp.Rock.Whole,
                ["facing"] = filter != null ? new JArray(filter.MinAngle, filter.MaxAngle) : null,
                ["align"] = sp.Rock.Align,
                ["toward"] = sp.Rock.Toward != null ? new JArray((object)sp.Rock.Toward) : null,
                ["towardAngle"] = sp.Rock.Toward != null ? (float?)(sp.Rock.TowardAngle ?? 60f) : null,
                ["area"] = Math.Round(EditorSession.RockScatterArea(sp), 1),
                ["placed"] = root != null ? root.transform.childCount : -1,
            });
        }

        /// <summary>
        /// Shared by both calls. It throws when no map is loaded, when the index is missing (it
        /// defaults to -1) or out of range, or when the scatter has no Rock block.
        /// </summary>
        static (int index, ScatterSpec sp) RockScatter(JObject p)
        {
            if (!EditorSession.HasMap) throw new InvalidOperationException("Keine Karte geladen.");
            var map = EditorSession.Map;
            var i = p?["index"]?.Value<int>() ?? -1;
            if (i < 0 || i >= map.Scatters.Count)
                throw new ArgumentException($"index {i} gibt es nicht (0 … {map.Scatters.Count - 1}).");
            var sp = map.Scatters[i];
            if (sp.Rock == null)
                throw new InvalidOperationException(
                    $"Fläche {i} ('{sp.Name}') liegt auf keiner Felsmasse (rock fehlt) – build.scatter mit rock {{of}} anlegen.");
            return (i, sp);
        }
    }
}
