/*
 * Edits planet-style gravity on the map. It turns a selection's bounds into a spherical gravity
 * zone, moves a zone's planet effect onto a selected object, and sets up scatters that spread over
 * a planet's surface instead of a flat box. Planet scatters share PlanetBox, Round3 and
 * PlanetScatterArea: the field center and reach come from ResolveField or from a zone's radial
 * planet effect, the view box is derived from them, and the count is scaled from the estimated
 * surface area. RescatterArea rebuilds one scatter, either replaying it in place or building it
 * fresh. While it runs, colliders of later overlapping scatters and nearby items are switched off
 * between HideLaterScatters and ShowAgain.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Zorro.Core;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal static partial class EditorSession
    {
        // Um die Auswahl eine neue Effektzone mit Anziehung legen, so gross wie
        // ihr Umfang. Die neue Zone wird ausgewaehlt.
        internal static int MakePlanetZone()
        {
            // Rounds to one decimal, for example 12.34 becomes 123.4, then 123, then 12.3.
            float R1(float v) { return Mathf.Round(v * 10f) / 10f; }
            // Returns -1 to tell the caller that no zone was made.
            if (!HasMap || Selection.Count == 0) return -1;

            Bounds? total = null;
            foreach (var sel in Selection)
            {
                if (sel.Kind == ForgeTag.Kind.Hazard || sel.Kind == ForgeTag.Kind.Marker
                    || sel.Kind == ForgeTag.Kind.Segment) continue;  // ohne Raum
                // Entries without usable bounds give null and are skipped.
                var b = PlanetBoundsOf(sel);
                if (!b.HasValue) continue;
                // Bounds is a struct, so it is copied out, grown and written back. The first
                // bounds seeds the total, because encapsulating into a default box would stretch
                // it to the origin.
                if (total == null) total = b; else { var t = total.Value; t.Encapsulate(b.Value); total = t; }
            }
            if (total == null) return -1;
            var box = total.Value;
            // The zone is a cube of edge 2r with a planet effect of radius r, so r = 15 gives Size
            // 30, 30, 30. Only the position is rounded.
            float r = PlanetRadiusFor(box);

            Map.Hazards.Add(new HazardSpec
            {
                Type = "zone", Template = "Effektzone", Segment = -1,
                Pos = new[] { R1(box.center.x), R1(box.center.y), R1(box.center.z) },
                Rot = new float[] { 0, 0, 0 },
                Size = new[] { r * 2f, r * 2f, r * 2f },
                Effects = new List<EffectSpec> { new EffectSpec { Kind = "planet", Amount = 1, Radius = r, Edge = 10f } }
            });
            // Add appends, so the new zone is the last hazard.
            int zone = Map.Hazards.Count - 1;
            // The selection is replaced by the new zone before committing, so the rebuild shows it
            // selected.
            ClearSelection();
            Selection.Add(new Sel(ForgeTag.Kind.Hazard, zone));
            CommitAndRebuild(false);
            return zone;
        }

        // Die Zone mit Anziehung, deren Mitte nahe genug an der Auswahl liegt,
        // oder -1.
        internal static int PlanetFieldOfSelection()
        {
            if (!HasMap || Selection.Count == 0 || Map.Hazards == null) return -1;
            // Only the first selected entry's position is compared.
            var at = PositionOf(Selection[0]);
            if (!at.HasValue) return -1;
            for (int i = 0; i < Map.Hazards.Count; i++)
            {
                var h = Map.Hazards[i];
                if (h?.Effects == null || h.Pos == null || h.Pos.Length < 3) continue;
                foreach (var e in h.Effects)
                {
                    if (e == null || e.Kind != "planet") continue;
                    // The radius is the positive explicit Radius, else half the smallest Size
                    // axis, else 10. For example, Size 20, 8, 30 with no Radius gives 4.
                    float rad = e.Radius.HasValue && e.Radius.Value > 0f ? e.Radius.Value
                        : h.Size != null && h.Size.Length >= 3 ? Mathf.Min(h.Size[0], Mathf.Min(h.Size[1], h.Size[2])) * 0.5f : 10f;
                    // The threshold is 60% of the radius but at least 2, so radius 4 gives 2.4 and
                    // radius 2 gives 2. The first match in hazard order wins.
                    if (Vector3.Distance(TerrainBuilder.Vec(h.Pos), at.Value) < Mathf.Max(2f, rad * 0.6f)) return i;
                }
            }
            return -1;
        }

        // Die Anziehung einer Zone an die Auswahl haengen: aus dem Effekt wird der
        // Planet des Eintrags (bei einer Einheit ihr groesstes Mitglied). Bleibt
        // die Zone danach leer und ohne Musik, faellt sie weg.
        internal static bool AttachZonePlanet(int hazard)
        {
            // Rejects out-of-range hazard indices before indexing.
            if (!HasMap || Map.Hazards == null || hazard < 0 || hazard >= Map.Hazards.Count || Selection.Count == 0) return false;
            var zone = Map.Hazards[hazard];
            // Only the first planet effect of the zone is moved.
            var eff = zone?.Effects?.FirstOrDefault(x => x != null && x.Kind == "planet");
            if (eff == null) return false;
            var sel = Selection[0];
            string unit = SelectedUnit();
            // For a unit, its largest member replaces the selection when LargestMember succeeds.
            if (unit != null && LargestMember(unit, out var biggest, out _, out _)) sel = biggest;
            if (!CanHavePlanet(sel)) return false;
            var tr = ObjectOf(sel)?.transform;
            if (tr == null) return false;

            // A sphere planet takes the explicit positive radius, or half the diameter of a
            // sphere-shaped zone. Otherwise it keeps the zone's Size as a box.
            bool round = eff.Radius.HasValue && eff.Radius.Value > 0f;
            float? radius = round ? eff.Radius : null;
            if (!round && HazardBuilder.IsSphereZone(zone))
            {
                round = true;
                radius = HazardBuilder.SphereDiameter(zone) * 0.5f;
            }
            Vector3 center;
            // The effect Center is an offset in the zone's frame, turned only by the zone's yaw.
            // With Pos 10, 0, 0, yaw 90 and Center 1, 0, 0, the world center is 10, 0, -1.
            if (eff.Center != null && eff.Center.Length >= 3)
                center = TerrainBuilder.Vec(zone.Pos)
                    + Quaternion.Euler(0f, zone.Rot != null && zone.Rot.Length >= 2 ? zone.Rot[1] : 0f, 0f)
                    * new Vector3(eff.Center[0], eff.Center[1], eff.Center[2]);
            else
            {
                // Without an effect center, the selection's planet center from its bounds is used,
                // or the zone position if it has no bounds.
                var box = PlanetBoundsOf(sel);
                center = box.HasValue ? PlanetCenterOf(sel, box.Value) : TerrainBuilder.Vec(zone.Pos);
            }
            var planet = new PlanetSpec
            {
                Radius = radius,
                Size = round || zone.Size == null ? null : (float[])zone.Size.Clone(),
                Center = PlanetOffset(tr, center),
                Amount = eff.Amount, Edge = eff.Edge, Walk = eff.Walk
            };
            // The planet is set on the object before the effect leaves the zone.
            SetPlanetOf(sel, planet);
            zone.Effects.Remove(eff);
            // Removing the hazard shifts the indices of all later hazards down by one.
            if (zone.Effects.Count == 0 && (zone.Music == null || !zone.Music.HasTrack))
                Map.Hazards.RemoveAt(hazard);
            // Rebuild runs only when Commit reports success.
            if (Commit()) Rebuild();
            return true;
        }

        // Die Zone, die Anziehung fuer den von der Auswahl aus gewaehlten
        // Planeten ausuebt.
        static LorviNex.Build.ForgeEffectZone PlanetZoneOf(string unit)
        {
            if (!HasMap || Selection.Count == 0) return null;
            var sel = Selection[0];
            if (unit != null)
            {
                // Ein Planet, der an der Einheit selbst haengt, geht vor.
                foreach (var p in ForgePlanet.All)
                    if (p != null && p.Zone != null && p.Unit == unit) return p.Zone;
                // Sonst das Mitglied der Einheit, das den Planeten traegt.
                var owned = PlanetMemberOf(unit);
                // If no member of the unit carries a planet, nothing is returned. There is no
                // fallback to the first selected entry.
                if (owned.HasValue) sel = owned.Value; else return null;
            }
            // Matches planets not bound to a unit by their tag kind and index against the chosen
            // entry.
            foreach (var p in ForgePlanet.All)
                if (p != null && p.Zone != null && p.Unit == null
                    && p.Tag != null && p.Tag.kind == sel.Kind && p.Tag.index == sel.Index)
                    return p.Zone;
            return null;
        }

        /// <summary>
        /// Finds the first radial planet effect of a zone and gives its gravity center and reach.
        /// Effects with a three-part Dir are skipped. Returns false when none remains.
        /// </summary>
        static bool PlanetFieldOf(LorviNex.Build.ForgeEffectZone zone, out Vector3 center, out float reach)
        {
            // The out values must be set before any return, so they start at zero.
            center = default; reach = 0;
            if (zone?.Effects == null) return false;
            foreach (var e in zone.Effects)
            {
                if (e == null || e.Kind != "planet") continue;
                if (e.Dir != null && e.Dir.Length >= 3) continue;
                center = LorviNex.Build.ForgeEffectZone.GravityCenter(zone, e);
                // A null Radius compares as false with > 0, so it falls back to the zone's
                // OuterRadius just as zero does.
                reach = e.Radius > 0 ? e.Radius.Value : zone.OuterRadius;
                return true;
            }
            return false;
        }

        // Streut auf dem Planeten der Auswahl selbst, ohne erst ein
        // Zielgebiet zu verlangen.
        internal static int MakePlanetScatter(string unit)
        {
            // Returns -1 when the selection has no planet zone, or when the zone has only
            // directional effects.
            var zone = PlanetZoneOf(unit);
            if (zone == null || !PlanetFieldOf(zone, out var c, out var rr)) return -1;
            // An owner of "?" is stored as a null Of.
            string who = LorviNex.Build.ForgePlanet.OwnerOf(zone, Map);
            // The scatter starts with no prefabs. Random.Range with int bounds excludes the upper
            // bound, so the seed is at least 1.
            var sc = new ScatterSpec
            {
                Name = UniqueId("planet_flaeche_1"), Prefabs = new string[0],
                Planet = new ScatterPlanetSpec { Of = who == "?" ? null : who, Center = Round3(c) },
                Mode = "top-down", Chance = 1f, Seed = Random.Range(1, int.MaxValue),
                Segment = SegmentFocus.Focus, Group = ActiveGroup, Layer = ActiveEbene
            };
            PlanetBox(sc, c, rr);
            // One object per 40 square units, kept between 50 and 6000. An area of 80000 gives
            // 2000, and an area of 1000 gives 25, raised to 50.
            sc.Count = Mathf.Clamp(Mathf.RoundToInt(PlanetScatterArea(sc) / 40f), 50, 6000);
            Map.Scatters.Add(sc);
            int idx = Map.Scatters.Count - 1;
            // Selects the new scatter, then rebuilds only that scatter instead of the whole map.
            Select(ForgeTag.Kind.Scatter, idx, false);
            Commit(); RebuildOne(new Sel(ForgeTag.Kind.Scatter, idx), false);
            return idx;
        }

        // Eine fertige Flaeche dem naechsten Planeten zuordnen. Die Dichte
        // bleibt, Anzahl, Blatt und Kasten wechseln.
        internal static bool MakeScatterPlanet(ScatterSpec s)
        {
            // Fails without a map or when no planet zones exist.
            if (!HasMap || s == null || !LorviNex.Build.ForgeEffectZone.HasPlanets) return false;
            Vector3 at = TerrainBuilder.Vec(s.Center);
            LorviNex.Build.ForgeEffectZone best = null; float bd = float.MaxValue; float br = 0;
            Vector3 bc = default;
            foreach (var zone in LorviNex.Build.ForgeEffectZone.Planets)
                if (PlanetFieldOf(zone, out var c, out var rr))
                {
                    // Entfernung relativ zum eigenen Radius, sonst gewinnt immer
                    // der kleinste Planet, wenn das Ziel zwischen zweien liegt.
                    float d = Vector3.Distance(at, c) / Mathf.Max(1f, rr);
                    if (d < bd) { bd = d; best = zone; bc = c; br = rr; }
                }
            if (best == null) return false;
            // Dichte der bisherigen Flaeche erhalten.
            float f = Mathf.Max(1f, TopDownArea(s));
            float dens = s.Count / f;
            string who = LorviNex.Build.ForgePlanet.OwnerOf(best, Map);
            // The whole Planet spec is replaced, so earlier Dir, Points or ray settings are
            // dropped.
            s.Planet = new LorviNex.Format.ScatterPlanetSpec { Of = who == "?" ? null : who, Center = Round3(bc) };
            s.Mode = "top-down";
            // Eine Polygonmaske passt im Planeten-Raum nicht mehr.
            s.Constraints?.RemoveAll(j => string.Equals(j?.Value<string>("type"), "ForgePolygonMask", System.StringComparison.OrdinalIgnoreCase));
            // The box is set before the new area is measured.
            PlanetBox(s, bc, br);
            s.Count = Mathf.Clamp(Mathf.RoundToInt(dens * PlanetScatterArea(s)), 1, 20000);
            return true;
        }

        internal static bool PlanetFit(ScatterSpec s, out Vector3 center, out float reach, out string owner)
        {
            // The return value is ResolveField's result. center, reach and owner are its outputs
            // even when it fails.
            bool z = LorviNex.Build.ForgePlanetSpawner.ResolveField(s, Map, out center, out reach, out owner);
            // Fehlt der Ursprung, wird er aus dem Feld uebernommen; ein gesetzter bleibt.
            if (s.Planet != null && (s.Planet.Center == null || s.Planet.Center.Length < 3))
                s.Planet.Center = Round3(center);
            // Of is filled only when empty, and never with the "?" placeholder.
            if (s.Planet != null && string.IsNullOrWhiteSpace(s.Planet.Of) && owner != null && owner != "?") s.Planet.Of = owner;
            // The box uses RayFrom when it is set, else the field reach.
            PlanetBox(s, center, s.Planet?.RayFrom ?? reach);
            return z;
        }

        // Sichtkasten um den Planeten: Mitte im Schwerpunkt, doppelt so breit
        // wie die Reichweite, die Strahlen starten eine Reichweite darueber.
        static void PlanetBox(ScatterSpec s, Vector3 c, float reach)
        {
            // For reach 12.3, the box is 25 by 25, rays start 13 above the center, and RayLength
            // is 25.
            float wide = Mathf.Ceil(reach * 2f);
            s.Center = Round3(c); s.Size = new[] { wide, wide };
            s.HeightAboveCenter = Mathf.Ceil(reach); s.RayLength = wide;
        }

        static float[] Round3(Vector3 v)
        {
            // Rounds each axis to two decimals.
            return new[] { Mathf.Round(v.x * 100f) / 100f, Mathf.Round(v.y * 100f) / 100f, Mathf.Round(v.z * 100f) / 100f };
        }

        // Grundflaeche einer Top-down-Flaeche: die Polygonmaske nach der
        // Trapezformel, sonst der Kasten.
        internal static float TopDownArea(ScatterSpec s)
        {
            // The mask is found by its "type" value, ignoring case.
            var mask = s.Constraints?.FirstOrDefault(j => string.Equals(j?.Value<string>("type"), "ForgePolygonMask", System.StringComparison.OrdinalIgnoreCase));
            // Points are flat x, y pairs, so 6 numbers are three vertices. An odd trailing number
            // is dropped by Count / 2.
            if (mask?["points"] is JArray pts && pts.Count >= 6)
            {
                int n = pts.Count / 2; double sum = 0;
                // Shoelace formula: j trails i and starts at the last vertex, which closes the
                // ring. The square 0,0 10,0 10,10 0,10 gives 100. Abs removes the winding sign.
                for (int i = 0, j = n - 1; i < n; j = i, i++)
                    sum += (double)(float)pts[2 * j] * (float)pts[2 * i + 1]
                         - (double)(float)pts[2 * i] * (float)pts[2 * j + 1];
                return (float)System.Math.Abs(sum * 0.5);
            }
            // Without a mask, the area is the box's width times depth, or 2500 when Size is
            // missing.
            return s.Size != null && s.Size.Length >= 2 ? s.Size[0] * s.Size[1] : 2f * 1250f;
        }

        // Der Punkt unter der Bildmitte. Trifft der Strahl keinen Boden, die
        // Kameraposition.
        static bool ViewPoint(out Vector3 point, out bool hit)
        {
            // Returns false only when there is no camera. Otherwise point is set, and hit tells
            // whether ground was found.
            point = default; hit = false;
            var cam = EditorMode.Instance?.CameraRig?.Cam;
            if (cam == null) return false;
            // Casts through the screen center up to 5000 units against the terrain layer, ignoring
            // triggers.
            if (Physics.Raycast(cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out var hitInfo, 5000f,
                    (int)HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap), QueryTriggerInteraction.Ignore))
            { point = hitInfo.point; hit = true; }
            else point = cam.transform.position;
            return true;
        }

        // Planet.Dir wird in die Sichtrichtung gedreht, damit die Kappe unter
        // der Kamera liegt. false, wenn es keine Kamera gibt oder der Punkt im
        // Schwerpunkt liegt.
        internal static bool PlanetCapToView(ScatterSpec s)
        {
            if (s?.Planet == null || !ViewPoint(out var from, out bool hit)) return false;
            // The field center comes from ResolveField, whose result is not checked here.
            LorviNex.Build.ForgePlanetSpawner.ResolveField(s, Map, out var center, out _, out _);
            var seen = from - center;
            // A squared length below 1e-4 is a distance under about 0.01, too short to give a
            // direction.
            if (seen.sqrMagnitude < 1e-4f) return false;
            seen.Normalize();
            // Each component is rounded to three decimals, so the stored vector is only about unit
            // length.
            s.Planet.Dir = new[] { Mathf.Round(seen.x * 1000f) / 1000f, Mathf.Round(seen.y * 1000f) / 1000f, Mathf.Round(seen.z * 1000f) / 1000f };
            return true;
        }

        // Eine Ecke des Randes dort anhaengen, wo die Bildmitte den Boden trifft.
        // Ohne Treffer wird nichts angehaengt.
        internal static bool PlanetCornerAtView(ScatterSpec s)
        {
            // Needs a real ground hit. Falling back to the camera position is not enough here.
            if (s?.Planet == null || !ViewPoint(out var from, out bool hit) || !hit) return false;
            // Points is a flat list of x, y, z triples, so each corner adds three values.
            var pts = s.Planet.Points != null ? s.Planet.Points.ToList() : new List<float>();
            pts.Add(Mathf.Round(from.x * 10f) / 10f);
            pts.Add(Mathf.Round(from.y * 10f) / 10f);
            pts.Add(Mathf.Round(from.z * 10f) / 10f);
            s.Planet.Points = pts.ToArray();
            return true;
        }

        // Abstand der Oberflaeche vom Schwerpunkt entlang dir, von aussen nach
        // innen abgetastet; ohne Treffer ein Schaetzwert.
        internal static float PlanetSurfaceRadius(Vector3 center, Vector3 dir, float from, float to)
        {
            // The line runs from the outer point at distance from, inward to distance to (never
            // past the center). The first terrain hit is therefore the outermost surface.
            var u = HelperFunctions.LineCheck(center + dir * from, center + dir * Mathf.Max(0f, to),
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            // With no hit, the estimate is two thirds of from, at least 1. For example, from 30
            // gives 20.
            if (!u.transform) return Mathf.Max(1f, from / 1.5f);
            return Vector3.Distance(u.point, center);
        }

        // Die Blattpunkte als Richtungen um den Schwerpunkt, oder null, wenn es
        // noch weniger als drei sind (dann gilt der Winkel rundum).
        internal static List<Vector3> PlanetCorners(ScatterPlanetSpec p, Vector3 center)
        {
            // Fewer than 9 numbers means fewer than three points.
            if (p?.Points == null || p.Points.Length < 9) return null;
            var dirs = new List<Vector3>();
            for (int i = 0; i + 2 < p.Points.Length; i += 3)
            {
                Vector3 d = new Vector3(p.Points[i], p.Points[i + 1], p.Points[i + 2]) - center;
                // Points lying on the center have no direction and are skipped, which can bring
                // the count below three.
                if (d.sqrMagnitude > 1e-6f) dirs.Add(d.normalized);
            }
            return dirs.Count < 3 ? null : dirs;
        }

        // Flaeche eines Planeten-Scatters als Punktmaske: Summe der Dreiecke vom
        // ersten zu je zwei weiteren Blattpunkten, auf der Kugel mit dem Radius
        // der Oberflaeche. Ohne Blatt bleibt die Kugelzone aus den Winkeln.
        internal static float PlanetScatterArea(ScatterSpec s)
        {
            var p = s?.Planet;
            if (p == null) return 0f;
            LorviNex.Build.ForgePlanetSpawner.ResolveField(s, Map, out var center, out var reach, out _);
            // RayFrom counts only above 0.5. Otherwise the field reach is the outer start of the
            // probe.
            float from = p.RayFrom.HasValue && p.RayFrom.Value > 0.5f ? p.RayFrom.Value : reach;
            var corners = PlanetCorners(p, center);
            Vector3 dir;
            if (corners != null)
            {
                Vector3 m = Vector3.zero;
                foreach (var d in corners) m += d;
                // The mean of the corner directions aims the probe. If they cancel out, the first
                // corner is used.
                dir = m.sqrMagnitude > 1e-8f ? m.normalized : corners[0];
            }
            else
                dir = p.Dir != null && p.Dir.Length >= 3 && new Vector3(p.Dir[0], p.Dir[1], p.Dir[2]).sqrMagnitude > 1e-8f
                    ? new Vector3(p.Dir[0], p.Dir[1], p.Dir[2]).normalized : Vector3.up;
            // The surface radius is sampled along that one direction and applied to the whole
            // area.
            float radius = PlanetSurfaceRadius(center, dir, from, p.RayTo);
            if (corners != null)
            {
                double area = 0;
                // Fans triangles from corner 0. Each solid angle uses tan(half angle) = det / (1 +
                // a·b + b·c + c·a). The three unit axes give det 1 and den 1, so the angle is
                // pi/2, one octant.
                for (int i = 1; i + 1 < corners.Count; i++)
                {
                    var a = corners[0]; var b = corners[i]; var c = corners[i + 1];
                    double det = Vector3.Dot(a, Vector3.Cross(b, c));
                    double den = 1 + Vector3.Dot(a, b) + Vector3.Dot(b, c) + Vector3.Dot(c, a);
                    area += 2.0 * System.Math.Atan2(det, den);
                }
                // The solid angle times r squared gives surface area. Abs drops the sign from the
                // winding order.
                return (float)(System.Math.Abs(area) * radius * radius);
            }
            // The inner angle is clamped to the outer one, so the zone area is never negative.
            float a0 = Mathf.Clamp(p.Angle, 0f, 180f) * Mathf.Deg2Rad;
            float a1 = Mathf.Clamp(p.InnerAngle, 0f, Mathf.Clamp(p.Angle, 0f, 180f)) * Mathf.Deg2Rad;
            // Kugelzone zwischen Innen- und Aussenwinkel.
            return 2f * Mathf.PI * radius * radius * (Mathf.Cos(a1) - Mathf.Cos(a0));
        }

        // Eine Streuflaeche neu ziehen. Mit vorgemerkten Aenderungen wird sie
        // moeglichst am Platz wiedergegeben, sonst ganz neu gebaut. Spaeter
        // gestreute Flaechen im selben Bereich sind dabei ohne Kollision.
        internal static RescatterResult RescatterArea(int index, ScatterDirty dirty)
        {
            // An empty result is returned for a missing map or a bad index.
            var r = new RescatterResult();
            if (!HasMap || index < 0 || index >= Map.Scatters.Count) return r;
            var sel = new Sel(ForgeTag.Kind.Scatter, index);
            var spec = Map.Scatters[index];
            var parent = LorviNex.Build.MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
            // Without a map root, the whole map is rebuilt instead.
            if (parent == null) { Rebuild(); return r; }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Quiet and the hidden colliders are reset in finally, so an exception cannot leave
            // them changed.
            LorviNex.Build.BuildReport.Quiet = true;
            var hidden = HideLaterScatters(index);
            try
            {
                var old = ObjectOf(sel);
                var oldSp = old != null ? old.GetComponent<ForgeSpawner>() : null;
                var oldTb = old != null ? old.transform : null;
                ScatterReplay replay = null;
                // Takes the first reason that applies: everything marked dirty, nothing built, no
                // spawner of its own, or a changed rock box. Only otherwise is a replay attempted,
                // and it may still give null with a reason.
                if (dirty == null) r.Why = "ganz vorgemerkt";
                else if (oldSp == null) r.Why = old == null ? "noch nicht gebaut" : "kein eigener Streuer";
                // Hat sich der Kasten des Felsens geaendert, passt keine Wiedergabe;
                // dann frisch ziehen.
                else if (oldSp is ForgeSurfaceSpawner rock && rock.rockColliders != null
                    && !ScatterBuilder.RefreshRock(rock, spec))
                    r.Why = "Kasten der Felsmasse hat sich geändert";
                else
                    replay = ScatterReplay.Create(oldSp, spec, dirty, Map, index, out r.Why);
                if (replay != null)
                {
                    // The replay is attached before the seeded run and finished in finally, even
                    // when the run throws.
                    oldSp.Replay = replay;
                    try
                    {
                        // Brings the physics scene up to date with moved transforms before the
                        // seeded run.
                        Physics.SyncTransforms();
                        ScatterBuilder.RunSeeded(oldSp, spec, null, -1);
                    }
                    finally { replay.Finish(); }
                    r.Local = true;
                    r.Changed = replay.ChangedBounds;
                    r.Kept = replay.Kept; r.Searched = replay.Searched; r.ChangedCount = replay.Changed;
                    if (replay.Columns > 0)
                        r.Why = string.Format("Oberfläche: {0} von {1} Säulen geändert, {2:0.#} Züge je Versuch",
                            replay.ChangedColumns, replay.Columns, replay.Checked > 0 ? (double)replay.Draws / replay.Checked : 0);
                    r.Objects = oldSp.transform.childCount;
                }
                else
                {
                    Bounds? changed = null;
                    // The old objects' bounds are taken before they are destroyed, so Changed
                    // covers both the removed and the new objects.
                    if (old != null) changed = Encapsulate(changed, old.transform);
                    if (old != null) LorviNex.Build.MapBuilder.DestroyPlaced(old);
                    var go = LorviNex.Build.MapBuilder.BuildScatter(Map, index, parent, new BuildReport());
                    Physics.SyncTransforms();
                    // From here oldTb points at the new object, so FillNew works on the rebuilt
                    // scatter. It is null if the build failed.
                    oldTb = go != null ? go.transform : null;
                    if (go != null)
                    {
                        ScatterBuilder.RunSeeded(go.GetComponent<PropSpawner>(), spec, null, -1);
                        changed = Encapsulate(changed, go.transform);
                        r.Objects = go.transform.childCount;
                    }
                    r.Changed = changed;
                }
                // Den Eintrag als von Hand gestreut vermerken.
                LorviNex.Build.ScatterCache.NoteManualScatter(Map, index);
                Physics.SyncTransforms();
                // Runs after the final sync, so the fill sees the placed objects.
                ForgeSpawnerFill.FillNew(oldTb);
            }
            catch (System.Exception ex) { Say(Loc.Tr("Neu streuen fehlgeschlagen: ", "Rescatter failed: ") + ex.Message, 8f, true); Plugin.Log.LogError(ex); }
            finally
            {
                ShowAgain(hidden);
                LorviNex.Build.BuildReport.Quiet = false;
                InvalidateObjects();
            }

            // Units are synced outside the try, after the colliders are restored.
            if (UnitOf(sel) != null) SyncUnits();
            // The time covers the whole operation, including restoring visibility.
            r.Ms = sw.Elapsed.TotalMilliseconds;
            return r;
        }

        // Schaltet die Kollision spaeter gestreuter Flaechen, deren Kasten den
        // eigenen schneidet, und der Gegenstaende darin ab, damit der neue Wurf
        // nicht auf ihnen landet. ShowAgain schaltet sie wieder ein.
        internal static List<Collider> HideLaterScatters(int index)
        {
            var hidden = new List<Collider>();
            if (!HasMap || index < 0 || index >= Map.Scatters.Count) return hidden;
            // A scatter counts as later if its order tier is higher, or if the tier is the same
            // and its index is larger. Only later scatters are hidden.
            var myTier = LorviNex.Build.MapBuilder.OrderOf(Map.Scatters[index]);
            // The box is widened by 60 units per side.
            var mine = BoxOf(Map.Scatters[index], 60f);
            for (int j = 0; j < Map.Scatters.Count; j++)
            {
                if (j == index) continue;
                var sj = Map.Scatters[j];
                int tj = LorviNex.Build.MapBuilder.OrderOf(sj);
                if (tj < myTier || (tj == myTier && j < index)) continue;
                // The boxes are 100000 tall, so the overlap test is in effect horizontal.
                if (!BoxOf(sj, 60f).Intersects(mine)) continue;
                var go = ObjectOf(new Sel(ForgeTag.Kind.Scatter, j));
                if (go == null) continue;
                // Only enabled colliders are recorded, so ShowAgain does not switch on ones that
                // were already off.
                foreach (var col in go.GetComponentsInChildren<Collider>())
                    if (col.enabled) { col.enabled = false; hidden.Add(col); }
            }
            // Gegenstaende des Spiels sind keine Scatter-Objekte; auch ihre Kollisoren abschalten.
            foreach (var it in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
            {
                if (it == null) continue;
                var ip = it.transform.position;
                // Items are tested by their x and z position against this scatter's widened box.
                if (ip.x < mine.min.x || ip.x > mine.max.x || ip.z < mine.min.z || ip.z > mine.max.z) continue;
                foreach (var col in it.GetComponentsInChildren<Collider>())
                    if (col.enabled) { col.enabled = false; hidden.Add(col); }
            }
            return hidden;
        }

        internal static void ShowAgain(List<Collider> hidden)
        {
            if (hidden == null) return;
            // Colliders destroyed in the meantime compare equal to null and are skipped. Clearing
            // the list keeps a second call from acting again.
            foreach (var c in hidden) if (c != null) c.enabled = true;
            hidden.Clear();
        }

        static Bounds BoxOf(ScatterSpec s, float margin)
        {
            // Defaults are the origin as center and a width of 50.
            var c = s.Center != null && s.Center.Length >= 3 ? new Vector3(s.Center[0], s.Center[1], s.Center[2]) : Vector3.zero;
            float w = s.Size != null && s.Size.Length >= 2 ? Mathf.Max(s.Size[0], s.Size[1]) : 50f;
            // Ohne Drehung oder um 90 Grad gekippt deckt der Kasten die Flaeche
            // selbst; sonst die groesste Breite samt Strahllaenge rundum.
            bool overHead = (s.Rotation == null || s.Rotation.Length < 3
                || (Mathf.Abs(s.Rotation[0] - 90f) < 0.5f && Mathf.Abs(s.Rotation[2]) < 0.5f))
                && s.Size != null && s.Size.Length >= 2;
            // Bounds takes full sizes, so Size 40, 20 gives 40 by 20. Rotated with RayLength 30,
            // it gives 70 by 70.
            var ext = overHead
                ? new Vector3(s.Size[0], 100000f, s.Size[1])
                : new Vector3(w + s.RayLength, 100000f, w + s.RayLength);
            var b = new Bounds(c, ext);
            // Expand grows the total size, so margin * 2 adds the margin on each side: 60 per side
            // for a margin of 60.
            b.Expand(new Vector3(margin * 2f, 0f, margin * 2f));
            return b;
        }

        /// <summary>
        /// Skipped while _stepBuilding is set.
        /// </summary>
        internal static void ApplyVisibility() { if (!_stepBuilding) Sichtbarkeit.Anwenden(); }

        // Die Weltkaesten aller Kinder eines Streuers in den Kasten aufnehmen.
        static Bounds? Encapsulate(Bounds? into, Transform spawner)
        {
            // Grows the box by each child's world bounds. With no children, the input is returned
            // unchanged, possibly still null.
            for (int i = 0; i < spawner.childCount; i++)
            {
                var b = ScatterReplay.WorldBounds(spawner.GetChild(i).gameObject);
                if (into.HasValue) { var t = into.Value; t.Encapsulate(b); into = t; }
                else into = b;
            }
            return into;
        }
    }
}
