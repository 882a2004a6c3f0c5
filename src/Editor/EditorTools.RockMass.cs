/*
 * Provides the rock-mass editing tools: drawing a new rock mass as an outline plus a dragged
 * height, drilling tubes through an existing one, and carving rooms into it. UpdateRockTools
 * dispatches each frame on the current tool, and the rock-mass drawing moves RockDrawStage through
 * 0, 1 and 2 before CreateRockMass adds a RockSpec holding one additive op. Drill and room edits
 * pick a rock with RockAt and enlarge its box with GrowRockBox so the carved shape fits. They then
 * append a subtractive RockOp whose positions are relative to the box centre and commit. When
 * GrowRockBox moves the centre, it shifts the existing ops and scatter paint points so they keep
 * their world positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor;

internal sealed partial class EditorTools : MonoBehaviour
{
    /// <summary>Nächster Treffer des Strahls auf der gebauten Felsmasse <paramref name="rock"/>;
    /// trifft er sie nicht (oder gibt es sie nicht), null.</summary>
    private Vector3? RockHit(int rock, Ray ray, out Vector3 normal)
    {
        // The normal defaults to up, so the out value is defined even when the method returns
        // null.
        normal = Vector3.up;
        var map = EditorSession.Map;
        if (map?.Rocks == null || rock < 0 || rock >= map.Rocks.Count) return null;
        var mesh = RockSurface.Built(map.Rocks[rock].Id);
        if (mesh == null) return null;
        // The hits land in the shared PaintHits buffer in no guaranteed order, so the loop below
        // keeps the nearest qualifying one.
        int n = Physics.RaycastNonAlloc(ray, PaintHits, 5000f, GroundMask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        Vector3? hit = null;
        for (int k = 0; k < n; k++)
        {
            var col = PaintHits[k].collider;
            if (col == null || PaintHits[k].distance >= best) continue;
            // Only colliders under this rock's built mesh count; other geometry in GroundMask is
            // skipped even if it is closer.
            if (!col.transform.IsChildOf(mesh.transform)) continue;
            best = PaintHits[k].distance;
            hit = PaintHits[k].point;
            // The normal is flipped to point against the ray, so a back-facing hit still yields a
            // normal facing the viewer.
            normal = Vector3.Dot(PaintHits[k].normal, ray.direction) > 0f ? -PaintHits[k].normal : PaintHits[k].normal;
        }
        return hit;
    }

    /// <summary>
    /// Every shape grows except "smooth" and a subtractive "lift"; an additive "lift" does grow.
    /// </summary>
    private static bool StrokeGrows(RockOp s) => s.Shape != "smooth" && !(s.Shape == "lift" && s.Op == "sub");
    /// <summary>Wie weit die Spitze des Striches (Blend rundet nach außen) in den Gestein reicht.</summary>
    private float StrokeReach(RockOp s) => s.Shape == "lift" ? (s.Height ?? 1f) * 2f + 2f : _strokeRadius * 1.5f + s.Blend;

    /// <summary>Der Punkt, an dem der Bohrer sitzt: in Bohrer-Entfernung vor der Kamera.</summary>
    internal Vector3? DrillTarget(Ray ray)
    {
        var cam = Camera != null ? Camera.Cam : null;
        if (cam == null) return null;
        // The point comes from the camera position and forward axis rather than from a surface
        // hit, so it can lie inside solid rock.
        return cam.transform.position + cam.transform.forward * DrillDepth;
    }

    private void UpdateRockTools(Ray ray, bool pressed)
    {
        LastRay = ray;
        if (Current is Tool.Drill or Tool.RockRoom) UpdateRockPreview(ray);
        switch (Current)
        {
            case Tool.RockMass:
                UpdateRockMassDraw(ray, pressed);
                break;
            case Tool.Drill:
                if (pressed && DrillTarget(ray) is { } center)
                {
                    // The first point fixes the rock and the drill direction, and later points
                    // reuse both, so one tunnel stays within a single rock.
                    if (DrillPoints.Count == 0)
                    {
                        DrillRock = RockAt(center);
                        _drillDir = CamForward();
                    }
                    // When the first click finds no rock, the point is not stored and the count
                    // stays 0, so the next click tries RockAt again.
                    if (DrillRock < 0)
                    {
                        EditorSession.Say(Loc.Tr("Hier ist keine Felsmasse – erst mit „Felsmasse“ einen Block setzen.", "No rock mass here – place a block with “Rock mass” first."), 3f, true);
                        break;
                    }
                    DrillPoints.Add(center);
                    EditorSession.Say(Loc.Tr($"{DrillPoints.Count} Punkt(e) – weiterfliegen und klicken, Enter bohrt. Strg+Rad Abstand {Num(DrillDepth, "0.#")} m, Umschalt+Rad Radius {Num(DrillRadius, "0.#")} m.",
                        $"{DrillPoints.Count} point(s) – fly on and click, Enter drills. Ctrl+wheel distance {Num(DrillDepth, "0.#")} m, Shift+wheel radius {Num(DrillRadius, "0.#")} m."), 4f, true);
                }
                break;
            case Tool.RockRoom:
                if (pressed && DrillTarget(ray) is { } rc)
                {
                    // After the first corner, the room is tied to the rock chosen then, not to
                    // whatever lies under later clicks.
                    int rrock = RoomPoints.Count > 0 ? DrillRock : RockAt(rc);
                    if (rrock < 0) { EditorSession.Say(Loc.Tr("Hier ist keine Felsmasse.", "No rock mass here."), 3f, true); break; }
                    DrillRock = rrock;
                    // Das Grundstück ist flach: alle Ecken auf dieselbe Höhe, damit der Boden im Raum eben bleibt
                    if (Room == RoomShape.Free)
                    {
                        // For example, with a first corner at y 10, a later click at y 12.4 is
                        // stored with y 10.
                        RoomPoints.Add(RoomPoints.Count == 0 ? rc : new Vector3(rc.x, RoomPoints[0].y, rc.z));
                        EditorSession.Say(Loc.Tr($"{RoomPoints.Count} Ecke(n) – Enter hebt den Raum aus ({Num(RoomHeight, "0.#")} m hoch, Umschalt+Rad).",
                            $"{RoomPoints.Count} corner(s) – Enter carves the room ({Num(RoomHeight, "0.#")} m high, Shift+wheel)."), 4f, true);
                    }
                    else AddRoom(rrock, rc);
                }
                break;
        }
    }

    /// <summary>Die Felsmasse, in deren Kasten dieser Punkt liegt (-1 wenn keine). Hat man gerade selbst eine
    /// gewählt, gilt sie auch ohne Treffer; sonst die nächste in höchstens 15 m Abstand.</summary>
    internal static int RockAt(Vector3 p)
    {
        var map = EditorSession.Map;
        if (map?.Rocks == null) return -1;
        // Lookup order is: the selected rock if its box holds p, then the first rock in list order
        // whose box holds p, then the selected rock regardless, then the nearest box.
        var selected = EditorSession.Selection.FirstOrDefault(s => s.Kind == ForgeTag.Kind.Rock);
        if (selected.Kind == ForgeTag.Kind.Rock && selected.Index < map.Rocks.Count && Box(map.Rocks[selected.Index]).Contains(p))
            return selected.Index;
        for (int i = 0; i < map.Rocks.Count; i++)
            if (map.Rocks[i] != null && Box(map.Rocks[i]).Contains(p)) return i;
        // The selected rock is returned even when p lies outside every box, which is the "chosen
        // without a hit" case.
        if (selected.Kind == ForgeTag.Kind.Rock && selected.Index < map.Rocks.Count) return selected.Index;
        int best = -1;
        float bestD = 15f;
        for (int i = 0; i < map.Rocks.Count; i++)
        {
            if (map.Rocks[i] == null) continue;
            // SqrDistance is 0 inside the box and otherwise measures to its surface; the
            // comparison is strict, so a box exactly 15 m away is not picked.
            float d = Mathf.Sqrt(Box(map.Rocks[i]).SqrDistance(p));
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Pos is the box centre and Size its full extent on each axis.
    /// </summary>
    private static Bounds Box(RockSpec r) => new(TerrainBuilder.Vec(r.Pos), TerrainBuilder.Vec(r.Size));

    /// <summary>
    /// Gives the offset from the box centre rounded to 0.1 m; for example, world x 12.34 with
    /// centre x 10 gives 2.3.
    /// </summary>
    private static float[] Rel(RockSpec r, Vector3 world)
    {
        var c = TerrainBuilder.Vec(r.Pos);
        return new[] { Round1(world.x - c.x), Round1(world.y - c.y), Round1(world.z - c.z) };
    }
    private static float Round1(float v) => Mathf.Round(v * 10f) / 10f;

    /// <summary>Erweitert den Kasten gegebenenfalls so weit, dass eine Aushöhlung bei <paramref name="world"/>
    /// mit Reichweite <paramref name="reach"/> ganz hineinpasst. Die Ops und die Farbpunkte der Streuungen
    /// werden um dieselbe Verschiebung nachgeführt, damit sie in der Welt an ihrem Platz bleiben.</summary>
    /// <returns>Hat sich der Kasten verändert?</returns>
    internal static bool GrowRockBox(int rockIndex, Vector3 world, float reach)
    {
        var map = EditorSession.Map;
        if (map?.Rocks == null || rockIndex < 0 || rockIndex >= map.Rocks.Count || map.Rocks[rockIndex] == null) return false;
        var r = map.Rocks[rockIndex];
        // The cell size is clamped to 0.5–8 m and serves as the margin unit below.
        float d = Mathf.Clamp(r.Cell, 0.5f, 8f);
        var oldC = TerrainBuilder.Vec(r.Pos);
        var old = TerrainBuilder.Vec(r.Size);
        // Required half-extent around the point, for example reach 4, Rough 1 and Cell 2 give 4 +
        // 3 + 4 = 11 m.
        float need = reach + Mathf.Max(0f, r.Rough) * 3f + d * 2f;
        // The usable interior is the box shrunk by one cell on every side; a size of 20 with cell
        // 2 gives an inner half-extent of 8.
        var inner = old * 0.5f - Vector3.one * d;
        var innLo = oldC - inner; var innHi = oldC + inner;
        var lo = world - Vector3.one * need; var hi = world + Vector3.one * need;
        // If the cube of half-width need already fits inside the interior, nothing changes and no
        // shift happens.
        if (lo.x >= innLo.x && lo.y >= innLo.y && lo.z >= innLo.z && hi.x <= innHi.x && hi.y <= innHi.y && hi.z <= innHi.z) return false;
        // Über das Gebrauchte hinaus etwas Luft lassen
        float pad = Mathf.Max(8f, reach * 2f);
        // Per axis, only a side that is exceeded moves outward, to the needed bound plus pad; the
        // other side stays at the interior bound.
        var nLo = new Vector3(lo.x < innLo.x ? lo.x - pad : innLo.x, lo.y < innLo.y ? lo.y - pad : innLo.y, lo.z < innLo.z ? lo.z - pad : innLo.z);
        var nHi = new Vector3(hi.x > innHi.x ? hi.x + pad : innHi.x, hi.y > innHi.y ? hi.y + pad : innHi.y, hi.z > innHi.z ? hi.z + pad : innHi.z);
        var center = (nLo + nHi) * 0.5f;
        // The centre is rounded to 0.1 m, and half takes the larger distance on each side so
        // rounding never cuts off a bound.
        center = new Vector3(Round1(center.x), Round1(center.y), Round1(center.z));
        var half = Vector3.Max(nHi - center, center - nLo);
        // The one-cell margin is added back on both sides and rounded up to whole metres, then
        // capped per axis at MaxRockSize.
        var size = new Vector3(Mathf.Ceil(half.x * 2f + d * 2f), Mathf.Ceil(half.y * 2f + d * 2f), Mathf.Ceil(half.z * 2f + d * 2f));
        size = Vector3.Min(size, Vector3.one * MaxRockSize);
        // The grid point count is the product of size/cell + 1 per axis; for example, 200 m at
        // cell 1 gives 201³ ≈ 8.1 million, which passes.
        double now = Math.Ceiling(size.x / d + 1) * Math.Ceiling(size.y / d + 1) * Math.Ceiling(size.z / d + 1);
        // Above about 11.4 million points the growth is refused before anything is modified, so
        // the rock stays as it was.
        if (now > 1.14e7)
        {
            EditorSession.Say(Loc.Tr($"Der Kasten kann nicht weiter wachsen ({now / 1e6:0.#} Mio Punkte) – Raster gröber stellen oder eine zweite Felsmasse anlegen.",
                $"The box can't grow further ({now / 1e6:0.#} M points) – make the grid coarser or start a second rock mass."), 5f, true);
            return false;
        }
        // Ops are stored relative to the box centre, so moving the centre by delta means shifting
        // every op and tube point by -delta to keep them fixed in the world.
        var delta = center - oldC;
        var back = -delta;
        r.Pos = new[] { center.x, center.y, center.z };
        r.Size = new[] { size.x, size.y, size.z };
        // A null Ops list is treated as empty.
        foreach (var op in r.Ops ?? new List<RockOp>())
        {
            if (op == null) continue;
            op.Pos = Add(op.Pos, ref back);
            if (op.Points != null) for (int i = 0; i < op.Points.Count; i++) op.Points[i] = Add(op.Points[i], ref back);
        }
        // Paint values are read in groups of four, and only the first three of each group are
        // shifted; a trailing incomplete group is left alone.
        foreach (int si in EditorSession.RockScattersOf(r.Id))
        {
            var sct = map.Scatters[si];
            var paint = sct.Rock?.Paint;
            if (paint != null)
                for (int k = 0; k + 3 < paint.Length; k += 4)
                {
                    paint[k] -= delta.x;
                    paint[k + 1] -= delta.y;
                    paint[k + 2] -= delta.z;
                }
            EditorSession.RockBox(sct, r);
        }
        EditorSession.Say(Loc.Tr($"Kasten erweitert auf {size.x:0} × {size.y:0} × {size.z:0} m.", $"Box expanded to {size.x:0} × {size.y:0} × {size.z:0} m."), 2.5f, true);
        return true;
    }

    /// <summary>
    /// This is true only in Round shape with the sphere option set, and it switches both the
    /// default height and the primary op.
    /// </summary>
    internal bool RockSphereNow => Shape == DrawShape.Round && RockSphere;
    private void UpdateRockMassDraw(Ray ray, bool pressed)
    {
        var mouse = Mouse.current;
        if (RockDrawStage == 2) // Höhe ziehen
        {
            // senkrechte Ebene durch die Felsmassen-Mitte, der Treffer über dem Grund ergibt die Höhe
            var fwd = ray.direction; fwd.y = 0;
            // When looking straight down the horizontal direction vanishes, so a fixed axis keeps
            // the plane valid.
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            var plane = new Plane(-fwd.normalized, RockDrawCenter);
            if (plane.Raycast(ray, out float enter))
            {
                var hit = ray.GetPoint(enter);
                // The height snaps to 0.5 m; for example, a hit at y 17.3 over ground 10 gives 7.3
                // → 14.6 → 15 → 7.5 m, clamped to 3–MaxRockSize.
                RockDrawHeight = Mathf.Clamp(Mathf.Round((hit.y - RockGroundY) * 2f) / 2f, 3f, MaxRockSize);
            }
            // In stage 2, a click places the rock with the last computed height.
            if (pressed) CreateRockMass();
            return;
        }
        if (Shape == DrawShape.Free)
        {
            if (pressed && HoverPoint is { } c)
            {
                // The first corner of a free outline also captures the drawing frame from this
                // ray.
                if (AreaPoints.Count == 0) CaptureDrawFrame(ray);
                AreaPoints.Add(c);
                RockDrawStage = 1;
                EditorSession.Say(Loc.Tr($"{AreaPoints.Count} Ecke(n) – Enter schließt den Grundriss, dann Höhe ziehen.",
                    $"{AreaPoints.Count} corner(s) – Enter closes the outline, then drag the height."), 3f, true);
            }
            return;
        }
        if (pressed && HoverPoint is { } c2)
        {
            // The press only starts the drag; the outline is evaluated on release.
            DrawStart = c2; _dragging = true;
            RockDrawStage = 1; // Grundriss wird gerade im Viewport gezogen
            return;
        }
        if (mouse != null && mouse.leftButton.wasReleasedThisFrame && DrawStart is { } s1)
        {
            _dragging = false;
            // Without a ground point under the cursor, the end equals the start, so the size check
            // below rejects the drag.
            var e2 = HoverPoint ?? s1;
            DrawStart = null;
            // A side shorter than 3 m on either axis drops the draft back to stage 0.
            if (Mathf.Abs(s1.x - e2.x) < 3f || Mathf.Abs(s1.z - e2.z) < 3f)
            {
                RockDrawStage = 0;
                EditorSession.Say(Loc.Tr("Zu klein – mindestens 3 × 3 m ziehen.", "Too small – drag at least 3 × 3 m."), 2f, true);
            }
            else BeginRockHeight(DraftOutline(s1, e2, Shift));
        }
    }

    /// <summary>Freier Grundriss fertig: weiter zum Höhe-Ziehen.</summary>
    internal void FinishRockOutline()
    {
        // With too few corners, the points are kept so the user can add more.
        if (AreaPoints.Count < 3) { EditorSession.Say(Loc.Tr("Mindestens drei Ecken.", "At least three corners."), 2f, true); return; }
        // A copy is passed, and AreaPoints is then cleared for the next outline.
        BeginRockHeight(new List<Vector3>(AreaPoints));
        AreaPoints.Clear();
    }

    /// <summary>Gemeinsamer Übergang: Umriss ist fertig, jetzt die Höhe ziehen (Standard: halbe Grundfläche – ein blockiger Felsen).</summary>
    private void BeginRockHeight(List<Vector3> outline)
    {
        RockOutline.Clear();
        RockOutline.AddRange(outline);
        // The lowest outline point becomes the ground level, and the height is measured from it.
        RockGroundY = outline.Min(p => p.y);
        RockDrawCenter = new Vector3((outline.Min(p => p.x) + outline.Max(p => p.x)) * 0.5f, RockGroundY,
            (outline.Min(p => p.z) + outline.Max(p => p.z)) * 0.5f);
        float reach = outline.Max(p => p.x) - outline.Min(p => p.x);
        float reachZ = outline.Max(p => p.z) - outline.Min(p => p.z);
        // For example, a 30 × 20 m footprint gives a 20 m default for a sphere and 10 m for a
        // block.
        RockDrawHeight = RockSphereNow
            ? Mathf.Round(Mathf.Clamp(Mathf.Min(reach, reachZ), 3f, 400f))
            : Mathf.Round(Mathf.Clamp(Mathf.Min(reach, reachZ) * 0.5f, 6f, 40f));
        RockDrawStage = 2;
        EditorSession.Say(Loc.Tr("Höhe hochziehen, klicken setzt die Felsmasse · Esc bricht ab.", "Drag the height up, click places the rock mass · Esc cancels."), 4f, true);
    }

    private void CreateRockMass()
    {
        var map = EditorSession.Map;
        map.Rocks ??= new List<RockSpec>();
        // The first id is "fels", and n is pre-incremented, so the next free ids are "fels_2",
        // "fels_3" and so on.
        string id = "fels"; int n = 1;
        while (map.Rocks.Any(r => r?.Id == id)) id = "fels_" + ++n;
        float minX = RockOutline.Min(p => p.x), maxX = RockOutline.Max(p => p.x);
        float minZ = RockOutline.Min(p => p.z), maxZ = RockOutline.Max(p => p.z);
        float w = maxX - minX, d = maxZ - minZ, h = RockDrawHeight;
        // The box centre sits halfway up the height above the lowest outline point.
        var center = new Vector3((minX + maxX) * 0.5f, RockGroundY + h * 0.5f, (minZ + maxZ) * 0.5f);
        RockOp primary;
        // The sphere fills the full w × h × d extent around the box centre.
        if (RockSphereNow)
            primary = new RockOp
            {
                Op = "add", Shape = "sphere", Pos = new float[3],
                Size = new[] { Round1(w), Round1(h), Round1(d) }, Blend = 1.5f
            };
        else if (Shape == DrawShape.Round)
            // Ein Ei aufrecht auf dem Grund
            primary = new RockOp
            {
                Op = "add", Shape = "sphere", Pos = new[] { 0f, Round1(-h * 0.5f - 1f), 0f },
                Size = new[] { Round1(w), Round1(h * 2f + 2f), Round1(d) }, Blend = 1.5f
            };
        else if (Shape == DrawShape.Free)
        {
            // Freier Grundriss: die gesetzten Ecken als Vieleck, nach oben gezogen
            var ol = new List<float>();
            // Corners are stored as flat x,z pairs relative to the centre, rounded to 0.1 m.
            foreach (var q in RockOutline) { ol.Add(Round1(q.x - center.x)); ol.Add(Round1(q.z - center.z)); }
            // Lowering the shape by 1 m while adding 2 m of height leaves the top where an h-high
            // shape would end and pushes the base 2 m below ground.
            primary = new RockOp
            {
                Op = "add", Shape = "prism", Pos = new[] { 0f, -1f, 0f },
                Size = new[] { 0f, Round1(h + 2f), 0f },
                Outline = ol.ToArray(), Round = 2f, Blend = 1.5f
            };
        }
        else
            primary = new RockOp
            {
                Op = "add", Shape = "box", Pos = new[] { 0f, -1f, 0f },
                Size = new[] { Round1(w), Round1(h + 2f), Round1(d) },
                // Kanten leicht weich – sonst ist schon das Rohmaterial eckig
                Round = Mathf.Min(4f, Mathf.Min(w, Mathf.Min(d, h)) * 0.25f), Blend = 1.5f
            };
        // The cell is chosen for the box including 3 m of air on each side, the same extents used
        // for Size below.
        float cell = AutoCell(w + 6f, h + 6f, d + 6f); // Kasten mit Luft ringsum
        var spec = new RockSpec
        {
            Id = id, Pos = new[] { Round1(center.x), Round1(center.y), Round1(center.z) },
            Cell = cell,
            Size = new[] { Mathf.Ceil(w + 6f), Mathf.Ceil(h + 6f), Mathf.Ceil(d + 6f) },
            Group = EditorSession.ActiveGroup ?? "", Ebene = EditorSession.ActiveEbene,
            Segment = SegmentFocus.Focus,
            Ops = new List<RockOp> { primary }
        };
        // The index is taken right after Add, and selection, commit and rebuild all refer to that
        // new entry.
        map.Rocks.Add(spec);
        int idx = map.Rocks.Count - 1;
        RockDrawStage = 0;
        RockOutline.Clear();
        EditorSession.Select(ForgeTag.Kind.Rock, idx, false);
        EditorSession.Commit();
        EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Rock, idx), false);
        SetTool(Tool.Select);
        if (RockSphereNow)
            EditorSession.Say(Loc.Tr($"Kugel {Num(w, "0.#")} × {Num(h, "0.#")} × {Num(d, "0.#")} m gesetzt – zum Planeten: „Planet daraus machen“ im Inspektor.",
                $"Sphere {Num(w, "0.#")} × {Num(h, "0.#")} × {Num(d, "0.#")} m placed – for a planet: “Make it a planet” in the Inspector."), 5f, true);
        else EditorSession.Say(Loc.Tr($"Felsmasse {Num(w, "0.#")} × {Num(h, "0.#")} × {Num(d, "0.#")} m gesetzt – jetzt „Tunnel bohren“ oder „Raum“.",
            $"Rock mass {Num(w, "0.#")} × {Num(h, "0.#")} × {Num(d, "0.#")} m placed – now “Drill” or “Room”."), 4f, true);
    }

    /// <summary>Kleinste Zelle in Halbmeter-Schritten (ab 1 m, höchstens 8 m), bei der das Gitter den Kasten
    /// in höchstens 6 Mio. Punkten abdeckt.</summary>
    internal static float AutoCell(float w, float h, float d)
    {
        // Tries 1, 1.5, … 7.5 m; for example, 300 m cubed fails at 1 (27.3 M) and 1.5 (8.1 M) and
        // returns 2 (151³ ≈ 3.4 M).
        for (float c = 1f; c < 8f; c += 0.5f)
            if ((Mathf.Ceil(w / c) + 1) * (Mathf.Ceil(h / c) + 1) * (Mathf.Ceil(d / c) + 1) <= 6e6f) return c;
        return 8f;
    }

    internal void FinishDrill()
    {
        var map = EditorSession.Map;
        // An invalid state discards the collected points without changing the map.
        if (DrillPoints.Count == 0 || DrillRock < 0 || map?.Rocks == null || DrillRock >= map.Rocks.Count)
        {
            DrillPoints.Clear(); return;
        }
        var r = map.Rocks[DrillRock];
        // The box grows once per point, and only then is the op built, so Rel uses the final
        // centre and no later growth shifts it.
        foreach (var p in DrillPoints) GrowRockBox(DrillRock, p, DrillRadius * 1.5f + 1f);
        r.Ops.Add(DrillOp(r, DrillPoints));
        // The count is read before clearing, for the message.
        int points = DrillPoints.Count;
        DrillPoints.Clear();
        Commit(DrillRock);
        PreviewTaken();
        EditorSession.Say(Loc.Tr($"Tunnel gebohrt ({points} Punkt(e), Radius {Num(DrillRadius, "0.#")} m) – Strg+Z nimmt ihn zurück.",
            $"Tunnel drilled ({points} point(s), radius {Num(DrillRadius, "0.#")} m) – Ctrl+Z undoes it."), 4f, true);
    }

    private RockOp DrillOp(RockSpec r, List<Vector3> points)
    {
        // The points become centre-relative tube points with one radius, rounded to 0.1 m.
        var op = new RockOp
        {
            Op = "sub", Shape = "tube", Blend = 1f, Profile = RockProfile,
            Points = points.Select(p => Rel(r, p)).ToList(),
            Radii = new[] { Round1(DrillRadius) },
            Dir = points.Count == 1 && RockProfile != null ? Round3(points.Count == 1 && DrillPoints.Count == 1 ? _drillDir : CamForward()) : null
        };
        return op;
    }

    /// <summary>
    /// Without a camera, world forward is used.
    /// </summary>
    private Vector3 CamForward() => Camera != null && Camera.Cam != null ? Camera.Cam.transform.forward : Vector3.forward;

    private static float[] Round3(Vector3 v)
    {
        // A near-zero vector falls back to forward, and each component is then quantised to steps
        // of 1/SculptRockSmoothMax.
        var n = v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        return new[]
        {
            Mathf.Round(n.x * SculptRockSmoothMax) / SculptRockSmoothMax,
            Mathf.Round(n.y * SculptRockSmoothMax) / SculptRockSmoothMax,
            Mathf.Round(n.z * SculptRockSmoothMax) / SculptRockSmoothMax,
        };
    }

    private RockOp RoomOp(RockSpec r, Vector3 center)
    {
        float s = RoomSize;
        // Every shape except Box carves a soft ellipsoid; s = 10 gives 10 × 6 × 10, and the height
        // never drops below 3.
        if (Room != RoomShape.Box)
            return new RockOp
            {
                Op = "sub", Shape = "sphere", Pos = Rel(r, center), Size = new[] { s, Mathf.Max(3f, s * 0.6f), s },
                Blend = 2f // weiche Kugel
            };
        return new RockOp
        {
            Op = "sub", Shape = "box", Pos = Rel(r, center), Size = new[] { s, RoomHeight, s },
            Round = 1.5f, Blend = 1.5f // Kanten weich
        };
    }
    private void AddRoom(int rock, Vector3 center)
    {
        // GrowRockBox changes this same object in place, so r stays current after growth.
        var r = EditorSession.Map.Rocks[rock];
        float s = RoomSize;
        // A box room uses half its diagonal, for example 8 × 4 × 8 gives √144 / 2 = 6 m, while a
        // sphere uses half its width.
        var over = Room == RoomShape.Box ? new Vector3(s, RoomHeight, s).magnitude * 0.5f : s * 0.5f;
        // Growth happens before RoomOp computes Rel, so the op is relative to the updated centre.
        GrowRockBox(rock, center, over + 2f);
        r.Ops.Add(RoomOp(r, center));
        Commit(rock);
        PreviewTaken();
        EditorSession.Say(Loc.Tr("Raum ausgehoben (" + (Room == RoomShape.Box ? "eckig" : "rund") + ", " + Num(s, "0.#") + " m).",
            "Room carved (" + (Room == RoomShape.Box ? "box" : "round") + ", " + Num(s, "0.#") + " m)."), 3f, true);
    }
}
