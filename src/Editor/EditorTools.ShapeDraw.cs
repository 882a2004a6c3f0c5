/*
 * Handles three pointer-driven drawing jobs in the editor: painting a scatter's ground area or
 * object choice, building a sphere-shaped hazard zone, and outlining round or free terrain pieces,
 * along with the cached status-line hint. Each Update method receives the pointer ray and press,
 * hold and release flags, and moves a small stage machine kept in shared fields (TerrainDrawStage,
 * HazardDrawStage, _painting) one step forward. A finished stage builds a spec, commits it and
 * rebuilds through EditorSession. SetShape and SetZoneSphere clear all draft state together, so
 * switching shape drops any half-drawn outline. The outline helpers work on the XZ plane at one
 * given height.
 */
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor
{
    internal sealed partial class EditorTools : MonoBehaviour
    {
        // -- ground painting ------------------------------------------------

        private void UpdateGroundPaint(ScatterSpec s, int index, Ray ray, bool pressed, bool released, bool shift)
        {
            // The scatter's own spawned object, if any, so hits on its children can be skipped
            // below.
            GameObject own = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, index));
            // Fills the shared PaintHits buffer with ground-layer hits up to 5000 units away,
            // ignoring triggers. Results come back unordered, so the loop finds the nearest hit
            // itself.
            int hitCount = Physics.RaycastNonAlloc(ray, PaintHits, 5000f, GroundMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                Collider collider = PaintHits[i].collider;
                // A hit is skipped when it has no collider or is not closer than the best hit
                // found so far.
                if (collider == null || PaintHits[i].distance >= nearest)
                    continue;

                // The scatter's own objects are not ground to paint on.
                if (own != null && collider.transform.IsChildOf(own.transform))
                    continue;

                nearest = PaintHits[i].distance;
                PaintHover = PaintHits[i].point;
                // The normal is flipped so it faces the ray's origin. For a ray pointing down
                // (0,-1,0) that hits a back face with normal (0,-1,0), the dot product is 1, so
                // the stored normal becomes (0,1,0).
                PaintNormal = Vector3.Dot(PaintHits[i].normal, ray.direction) > 0f
                    ? -PaintHits[i].normal
                    : PaintHits[i].normal;
            }

            if (pressed)
            {
                // A press with no ground under the cursor only shows a hint, and no stroke starts.
                if (!PaintHover.HasValue)
                {
                    EditorSession.Say(Loc.Tr("Auf den Boden malen.", "Paint on the ground."), 2f, true);
                    return;
                }

                _painting = true;
                _dragging = true;
                // Erase mode is fixed for the whole stroke at press time. PaintErasing reports
                // this value, so letting go of Shift in the middle of a stroke does not switch
                // modes.
                _paintErase = shift;
                // The scatter index is remembered so the release selects and rebuilds the scatter
                // the stroke began on.
                _paintScatter = index;
                // The stroke counts as first when there is no paint data yet or every stored
                // radius is zero or less.
                _paintFirst = s.Paint == null || !PaintRadii(s).Any(r => r > 0f);

                // Scatters that pick objects are switched into object painting before the "before"
                // snapshot is taken.
                if (EditorSession.PicksObjects(s))
                    s.PaintObjects = true;

                // A before-state snapshot is taken here: the chosen-object count in object mode,
                // or the painted area otherwise. The fit call on release receives it.
                if (EditorSession.PaintsObjects(s))
                    _paintObjectsBefore = EditorSession.StackPainted(s, out int _);
                else
                    _paintAreaBefore = EditorSession.PaintedArea(s);

                // The press itself lays the first dab at the hover point.
                EditorSession.PaintScatter(s, PaintHover.Value, PaintRadius, _paintErase);
                _paintLast = PaintHover.Value;
                StackPaintPreview.Invalidate();
            }

            // Every later step only runs while a stroke is in progress.
            if (!_painting)
                return;

            // A new dab is placed only after the cursor has moved farther than max(0.3, 0.35 ×
            // radius). With radius 4 that distance is 1.4 m. With radius 0.5 it would be 0.175, so
            // the 0.3 floor applies.
            if (PaintHover.HasValue &&
                (PaintHover.Value - _paintLast).magnitude > Mathf.Max(0.3f, PaintRadius * 0.35f))
            {
                EditorSession.PaintScatter(s, PaintHover.Value, PaintRadius, _paintErase);
                _paintLast = PaintHover.Value;
                StackPaintPreview.Invalidate();
            }

            if (!released)
                return;

            _painting = false;
            _dragging = false;
            // An erasing stroke never counts as the first stroke, even on an empty scatter.
            bool firstStroke = _paintFirst && !_paintErase;
            bool objects = EditorSession.PaintsObjects(s);

            // The paint box is fitted before Commit, so the committed state already includes the
            // fitted box.
            if (objects)
                EditorSession.FitObjectPaintBox(s, firstStroke, _paintObjectsBefore);
            else
                EditorSession.FitPaintBox(s, firstStroke, _paintAreaBefore);

            // Select, commit, then rebuild only this scatter. The release message tells the user
            // Ctrl+Z takes back the stroke.
            EditorSession.Select(ForgeTag.Kind.Scatter, _paintScatter, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, _paintScatter), false);
            StackPaintPreview.Invalidate();

            if (objects)
            {
                // The chosen count is returned directly and the total comes through the out
                // parameter. Both go into the message.
                int chosen = EditorSession.StackPainted(s, out int total);
                EditorSession.Say(Loc.Tr(
                    string.Format("{0} von {1} Objekten darunter gewählt – darauf wächst die Fläche. Umschalt radiert, Strg+Z nimmt den Strich zurück.", chosen, total),
                    string.Format("{0} of {1} objects below selected – the area grows on them. Shift erases, Ctrl+Z undoes the stroke.", chosen, total)), 4f, false);
                return;
            }

            // The area is read after the fit and commit. Only the first stroke gets the longer
            // message explaining that scattering is limited to the painted area.
            float area = EditorSession.PaintedArea(s);
            EditorSession.Say(firstStroke
                ? Loc.Tr("Fläche gemalt ≈ " + Num(area, "0") + " m² – nur hier wird gestreut. Umschalt radiert, Strg+Z nimmt den Strich zurück.",
                    "Area painted ≈ " + Num(area, "0") + " m² – scattering only happens here. Shift erases, Ctrl+Z undoes the stroke.")
                : Loc.Tr("Fläche ≈ " + Num(area, "0") + " m² – Strg+Z nimmt den Strich zurück.",
                    "Area ≈ " + Num(area, "0") + " m² – Ctrl+Z undoes the stroke."), 4f, false);
        }

        /// <summary>Every fourth value of the paint data is a brush radius.</summary>
        private static IEnumerable<float> PaintRadii(ScatterSpec s)
        {
            // A null spec or null paint data yields an empty sequence.
            if (s?.Paint == null)
                yield break;

            // The indices read are 3, 7, 11 and so on. A Paint array of length 8 yields Paint[3]
            // and Paint[7]. A trailing group of fewer than four values adds nothing.
            for (int i = 3; i < s.Paint.Length; i += 4)
                yield return s.Paint[i];
        }

        internal void ScalePaintRadius(float factor)
        {
            // The scaled radius goes through Round1 and is clamped to 0.5–40 m. A radius of 40 ×
            // 1.25 = 50 therefore stays at 40.
            PaintRadius = Mathf.Clamp(Round1(PaintRadius * factor), 0.5f, 40f);
            EditorSession.Say(Loc.Tr("Mal-Pinsel " + Num(PaintRadius, "0.#") + " m", "Paint brush " + Num(PaintRadius, "0.#") + " m"), 2f, false);
        }

        internal bool PaintErasing(bool shift)
        {
            // Outside a stroke, the live Shift state decides; during a stroke, the mode fixed at
            // press time decides.
            if (!_painting)
                return shift;
            return _paintErase;
        }

        // -- shapes ---------------------------------------------------------

        internal bool ShapeTool
        {
            get
            {
                // These are the tools whose draw shape Tab cycles; StatusHintNew adds the Tab hint
                // only for them.
                if (Current == Tool.DrawArea || Current == Tool.DrawTerrain)
                    return true;
                // Wall hazards are excluded, so only non-wall hazards take a shape.
                if (Current == Tool.DrawHazard && !HazardIsWall)
                    return true;
                return Current == Tool.RockMass;
            }
        }

        private bool HazardIsWall
        {
            // False when the current hazard template is not found in the catalog.
            get { return HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry entry) && entry.Kind == "wall"; }
        }

        private bool DragShape
        {
            // True for every shape except the free outline, that is, for the drag shapes.
            get { return Shape != DrawShape.Free; }
        }

        internal static string ShapeName(DrawShape s)
        {
            switch (s)
            {
                case DrawShape.Free:
                    return Loc.Tr("Frei", "Free");
                case DrawShape.Round:
                    return Loc.Tr("Rund", "Round");
            }
            // Every value other than Free and Round is named Rectangle.
            return Loc.Tr("Rechteck", "Rectangle");
        }

        internal void SetShape(DrawShape shape)
        {
            // Picking the same shape is a no-op unless the sphere flag is set. Choosing Round
            // while in sphere mode must still clear ZoneSphere.
            if (Shape == shape && !ZoneSphere)
                return;

            Shape = shape;
            ZoneSphere = false;
            // Every draft buffer and stage is reset so a half-drawn outline of the old shape is
            // never carried over.
            AreaPoints.Clear();
            TerrainDrawStage = 0;
            HazardDrawStage = 0;
            RockDrawStage = 0;
            RockOutline.Clear();
            DrawStart = null;
            _dragging = false;
            EditorSession.Say(Loc.Tr("Form: " + ShapeName(shape) + " – ", "Shape: " + ShapeName(shape) + " – ") + ShapeHowTo(), 4f, false);
        }

        /// <summary>Steps to the next shape; zones get the sphere after the free outline.</summary>
        internal void CycleShape()
        {
            // From the sphere, cycling returns to Rect.
            if (ZoneSphereNow)
            {
                SetShape(DrawShape.Rect);
                return;
            }
            // For zone hazards, the sphere is inserted right after the free outline.
            if (ZoneSphereAvailable && Shape == DrawShape.Free)
            {
                SetZoneSphere();
                return;
            }
            // Otherwise the cycle moves to the next of the first three DrawShape values and wraps
            // with % 3.
            SetShape((DrawShape)(((int)Shape + 1) % 3));
        }

        internal bool ZoneSphereAvailable
        {
            get
            {
                return Current == Tool.DrawHazard &&
                       HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry entry) &&
                       entry.Kind == "zone";
            }
        }

        internal bool ZoneSphereNow
        {
            // The flag alone is not enough: the shape must also be Round and a zone hazard must be
            // selected. A leftover flag after a tool or hazard change therefore has no effect.
            get { return ZoneSphere && Shape == DrawShape.Round && ZoneSphereAvailable; }
        }

        internal void SetZoneSphere()
        {
            // Unlike SetShape there is no early return, so calling this again still resets the
            // draft.
            Shape = DrawShape.Round;
            ZoneSphere = true;
            AreaPoints.Clear();
            TerrainDrawStage = 0;
            HazardDrawStage = 0;
            RockDrawStage = 0;
            RockOutline.Clear();
            DrawStart = null;
            _dragging = false;
            EditorSession.Say(Loc.Tr("Form: Kugel – ", "Shape: sphere – ") + ShapeHowTo(), 4f, false);
        }

        /// <summary>
        /// Sphere zone: press at the center, drag out the radius, then lift the center and click.
        /// </summary>
        private void UpdateSphereZoneDraw(Ray ray, bool pressed, bool held, bool released)
        {
            // Stage 0 waits for a press, stage 1 drags the radius, and stage 2 lifts the center.
            switch (HazardDrawStage)
            {
                case 0:
                    if (pressed && HoverPoint.HasValue)
                    {
                        // Both points start at the press point, so the radius starts at zero.
                        HazardDrawA = HazardDrawB = HoverPoint.Value;
                        ZoneSphereRadius = 0f;
                        ZoneSphereLift = 0f;
                        HazardDrawStage = 1;
                        _dragging = true;
                    }
                    break;

                case 1:
                    if (held && HoverPoint.HasValue)
                        HazardDrawB = HoverPoint.Value;

                    // The radius is the horizontal distance between the two points, clamped to
                    // 0–1000 and rounded to the nearest half metre. For example, 3.3 becomes 6.6 ×
                    // 2, rounds to 7, then halves to 3.5.
                    ZoneSphereRadius = Mathf.Round(Mathf.Clamp(Flat(HazardDrawB - HazardDrawA).magnitude, 0f, 1000f) * 2f) / 2f;

                    if (!released)
                        break;

                    _dragging = false;
                    // A click with almost no drag (under 1 m) gets a default radius. With pending
                    // effects it is max(2, half of PendingSize.x); otherwise it is 10 m.
                    if (ZoneSphereRadius < 1f)
                        ZoneSphereRadius = PendingEffects != null ? Mathf.Max(2f, PendingSize.x * 0.5f) : 10f;

                    // With pending effects the sphere is created at once with its center on the
                    // ground, and the lift stage is skipped.
                    if (PendingEffects != null)
                    {
                        HazardDrawStage = 0;
                        CreateHazardSphere(HazardDrawA, ZoneSphereRadius);
                        return;
                    }

                    HazardDrawStage = 2;
                    EditorSession.Say(Loc.Tr("Jetzt die Mitte der Kugel hochziehen und klicken (gleich klicken = Mitte am Boden). Esc bricht ab.",
                        "Now drag the sphere's center up and click (click right away = center on the ground). Esc cancels."), 5f, true);
                    break;

                case 2:
                    // The lift is read on a vertical plane through the center that faces the
                    // camera's horizontal direction. A camera looking straight down falls back to
                    // world forward.
                    Vector3 forward = Camera.transform.forward;
                    forward.y = 0f;
                    forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
                    var plane = new Plane(forward, HazardDrawA);

                    if (plane.Raycast(ray, out float distance) && distance < 5000f)
                        ZoneSphereLift = Mathf.Clamp(Mathf.Round((ray.GetPoint(distance).y - HazardDrawA.y) * 2f) / 2f, -ZoneSphereRadius, 1000f);

                    // Stage 1 reset the lift to zero, so clicking right away puts the center on
                    // the ground.
                    if (pressed)
                    {
                        HazardDrawStage = 0;
                        CreateHazardSphere(HazardDrawA + Vector3.up * ZoneSphereLift, ZoneSphereRadius);
                    }
                    break;
            }
        }

        private void CreateHazardSphere(Vector3 center, float radius)
        {
            if (!EditorSession.HasMap)
                return;

            // An unknown template only produces a message, and no hazard is added.
            if (!HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry entry))
            {
                CmSayUnknownHazard();
                return;
            }

            // The diameter is rounded to half metres and kept at least 1. Radius 3.5 gives 7.
            // Radius 0.2 gives 0.4, which rounds to 0.5 and is then raised to 1.
            float diameter = Mathf.Max(1f, Mathf.Round(radius * 2f * 2f) / 2f);
            PeakMap map = EditorSession.Map;
            // Position is rounded to centimetres, rotation is zero, and all three size axes equal
            // the diameter.
            var hazard = new HazardSpec
            {
                Group = EditorSession.ActiveGroup,
                Ebene = EditorSession.ActiveEbene,
                Type = entry.Kind,
                Template = entry.Name,
                Pos = new[]
                {
                    Mathf.Round(center.x * 100f) / 100f,
                    Mathf.Round(center.y * 100f) / 100f,
                    Mathf.Round(center.z * 100f) / 100f
                },
                Rot = new float[3],
                Size = new[] { diameter, diameter, diameter },
                Segment = SegmentFocus.Focus,
                Shape = "sphere"
            };

            // Pending effects are applied before the hazard is added. The result decides whether
            // the Inspector hint is shown.
            bool applied = ApplyPending(hazard);
            map.Hazards.Add(hazard);
            // The new hazard is appended, so its index is Count - 1 for both the selection and the
            // rebuild.
            EditorSession.Select(ForgeTag.Kind.Hazard, map.Hazards.Count - 1, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, map.Hazards.Count - 1), false);
            // Placing a sphere ends the drawing tool and returns to Select.
            SetTool(Tool.Select);

            if (applied)
                return;

            EditorSession.Say(Loc.Tr(
                string.Format("Kugel-Effektzone, Radius {0:0.#} m – im Inspektor Effekte hinzufügen.", diameter * 0.5f),
                string.Format("Sphere effect zone, radius {0:0.#} m – add effects in the Inspector.", diameter * 0.5f)), 4f, true);
        }

        // -- status line ----------------------------------------------------

        /// <summary>The hint for the status line, rebuilt only when the state it depends on changes.</summary>
        internal string StatusHint()
        {
            // Special modes bypass the cache completely.
            if (SpecialActive)
                return SpecialHint();

            bool shapeTool = ShapeTool;
            // Everything the hint text reads is packed into one key. Loc.Version sits above bit
            // 32, the tool at bit 24, the shape at bit 20 (3 stands for the sphere), DrawKind at
            // bit 16, the terrain stage in bits 8–15, the hazard stage in bits 1–7, and ShapeTool
            // in bit 0. The fields stay distinct while the tool fits in 8 bits and shape and
            // DrawKind fit in 4 bits each.
            long key = (long)Loc.Version << 32
                       | (long)(int)Current << 24
                       | (long)(ZoneSphereNow ? 3 : (int)Shape) << 20
                       | (long)(int)DrawKind << 16
                       | (long)(TerrainDrawStage & 255) << 8
                       | (long)(HazardDrawStage & 127) << 1
                       | (shapeTool ? 1L : 0L);

            // The hint is rebuilt only on the first call or when the key changes; otherwise the
            // cached string is returned.
            if (_statusHint == null || key != _statusKey)
            {
                _statusHint = StatusHintNew(shapeTool);
                _statusKey = key;
            }
            return _statusHint;
        }

        private string StatusHintNew(bool shapeTool)
        {
            // Terrain drawing uses its own hint entirely.
            if (Current == Tool.DrawTerrain)
                return TerrainDrawHint();

            if (Current == Tool.DrawArea && Shape != DrawShape.Free)
                return Loc.Tr("Fläche (0, " + ShapeName(Shape) + "): " + ShapeHowTo() + " · Tab = Form",
                    "Area (0, " + ShapeName(Shape) + "): " + ShapeHowTo() + " · Tab = shape");

            // The sphere check must come before the next branch, because the sphere's Round shape
            // would also match it.
            if (Current == Tool.DrawHazard && shapeTool && ZoneSphereNow)
            {
                if (HazardDrawStage != 2)
                    return Loc.Tr("Zone (Kugel): " + ShapeHowTo() + " · Tab = Form", "Zone (sphere): " + ShapeHowTo() + " · Tab = shape");
                return Loc.Tr("Kugel: Mitte hochziehen, klicken · Esc bricht ab", "Sphere: drag the center up, click · Esc cancels");
            }

            // Round and free zones get the shape instructions; rectangle zones fall through to the
            // plain tool hint.
            if (Current == Tool.DrawHazard && shapeTool && Shape != DrawShape.Rect)
            {
                if (HazardDrawStage != 2)
                    return Loc.Tr("Zone (" + ShapeName(Shape) + "): " + ShapeHowTo() + " · Tab = Form",
                        "Zone (" + ShapeName(Shape) + "): " + ShapeHowTo() + " · Tab = shape");
                return Loc.Tr("Zone: Höhe hochziehen, klicken · Esc bricht ab", "Zone: drag the height up, click · Esc cancels");
            }

            // Shape tools also get the Tab suffix.
            string hint = Hint(Current);
            if (!shapeTool)
                return hint;
            return hint + Loc.Tr(" · Tab = Form", " · Tab = shape");
        }

        internal string ShapeHowTo()
        {
            // The sphere is checked first because it shares the Round shape.
            if (ZoneSphereNow)
                return Loc.Tr("in der Mitte klicken und nach außen ziehen = Radius, dann die Mitte hochziehen",
                    "click the center and drag outward = radius, then drag the center up");

            if (Shape == DrawShape.Round)
                return Loc.Tr("Rechteck ziehen, darin liegt die Ellipse (Umschalt = Kreis)",
                    "drag a rectangle, the ellipse sits inside (Shift = circle)");

            if (Shape == DrawShape.Free)
                return Loc.Tr("Ecken klicken · Rücktaste = letzte weg · Enter oder Rechtsklick schließt",
                    "click the corners · Backspace = remove last · Enter or right-click closes");

            return Loc.Tr("Rechteck ziehen", "drag a rectangle");
        }

        // -- outlines -------------------------------------------------------

        /// <summary>The ellipse inside the rectangle spanned by two corners, at height <paramref name="y"/>.</summary>
        internal static List<Vector3> EllipseWorld(Vector3 a, Vector3 b, float y, bool circle)
        {
            // These are the half extents of the XZ rectangle. For a circle the larger one is used,
            // so the circle can reach past the rectangle on its shorter side.
            float radiusX = Mathf.Abs(a.x - b.x) * 0.5f;
            float radiusZ = Mathf.Abs(a.z - b.z) * 0.5f;
            if (circle)
                radiusX = radiusZ = Mathf.Max(radiusX, radiusZ);

            var center = new Vector2((a.x + b.x) * 0.5f, (a.z + b.z) * 0.5f);
            // The segment count is rounded up to a multiple of four: 13 becomes 16, and 16 stays
            // 16.
            int segments = (TerrainShape.Segments(radiusX, radiusZ) + 3) / 4 * 4;
            // TerrainShape works in 2D, so the point's y maps back to world z, and every point
            // gets the height y.
            return TerrainShape.Ellipse(center, radiusX, radiusZ, segments)
                .Select(p => new Vector3(p.x, y, p.y))
                .ToList();
        }

        internal static List<Vector3> RectWorld(Vector3 a, Vector3 b, float y)
        {
            // The corners run min-min, max-min, max-max, min-max, going around the rectangle
            // whichever corners a and b are.
            return new List<Vector3>
            {
                new Vector3(Mathf.Min(a.x, b.x), y, Mathf.Min(a.z, b.z)),
                new Vector3(Mathf.Max(a.x, b.x), y, Mathf.Min(a.z, b.z)),
                new Vector3(Mathf.Max(a.x, b.x), y, Mathf.Max(a.z, b.z)),
                new Vector3(Mathf.Min(a.x, b.x), y, Mathf.Max(a.z, b.z))
            };
        }

        internal List<Vector3> DraftOutline(Vector3 a, Vector3 b, bool shift)
        {
            // The outline sits at the lower of the two corner heights. Every shape other than
            // Round gets the rectangle.
            float y = Mathf.Min(a.y, b.y);
            if (Shape != DrawShape.Round)
                return RectWorld(a, b, y);
            return EllipseWorld(a, b, y, shift);
        }

        internal List<Vector3> FreePoints(bool withHover)
        {
            // The list is a copy, so the hover point is never appended to AreaPoints itself.
            var points = new List<Vector3>(AreaPoints);
            if (withHover && HoverPoint.HasValue)
                points.Add(HoverPoint.Value);
            return points;
        }

        private static bool ClosesOnFirst(IList<Vector3> pts)
        {
            // At least four points are needed, three corners plus one that returns to the first.
            // The last point must be within 2 m of the first, measured horizontally.
            if (pts.Count >= 4)
                return Flat(pts[pts.Count - 1] - pts[0]).magnitude < 2f;
            return false;
        }

        private static Vector3 Flat(Vector3 v)
        {
            // Vector3 is a struct, so the caller's vector keeps its y.
            v.y = 0f;
            return v;
        }

        internal static bool Shift
        {
            get
            {
                // When no keyboard is present, Shift reads as not pressed.
                return Keyboard.current != null &&
                       (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);
            }
        }

        private void UpdateAreaDrag(Ray ray, bool pressed, bool released)
        {
            // A press starts the drag from the hover point and calls CaptureDrawFrame with the
            // ray.
            if (pressed && HoverPoint.HasValue)
            {
                DrawStart = HoverPoint.Value;
                _dragging = true;
                CaptureDrawFrame(ray);
                return;
            }

            if (!released || !DrawStart.HasValue)
                return;

            _dragging = false;
            Vector3 start = DrawStart.Value;
            // A release with no hover point uses the start as the end. That gives zero size, so
            // the shape is rejected as too small.
            Vector3 end = HoverPoint.GetValueOrDefault(start);
            DrawStart = null;

            // Both horizontal sides must be at least 3 m, so a 5 × 2 m drag is rejected.
            if (Mathf.Abs(start.x - end.x) < 3f || Mathf.Abs(start.z - end.z) < 3f)
            {
                EditorSession.Say(Loc.Tr("Zu klein – größer aufziehen (mindestens 3 × 3 m).", "Too small – draw it larger (at least 3 × 3 m)."), 3f, true);
                return;
            }

            AreaPoints.Clear();
            // The finished outline replaces AreaPoints before FinishArea runs. Shift held at
            // release makes a round shape a circle.
            AreaPoints.AddRange(DraftOutline(start, end, Shift));
            FinishArea();
        }

        /// <summary>
        /// Round or free terrain: the outline first (stages 0 and 1), then the height (stage 2).
        /// </summary>
        private void UpdateShapedTerrainDraw(Ray ray, bool pressed, bool held, bool released)
        {
            // Stage 0 waits for the first input and stage 1 means an outline is in progress; both
            // go to the outline updaters.
            switch (TerrainDrawStage)
            {
                case 0:
                case 1:
                    if (Shape == DrawShape.Round)
                        UpdateRoundOutline(pressed, held, released);
                    else
                        UpdateFreeOutline(pressed);
                    break;

                case 2:
                    // The height plane passes through the middle of the outline's bounds at its
                    // lowest point and faces the camera horizontally.
                    Vector3 center = Center(_shapeOutline);
                    Vector3 forward = Camera.transform.forward;
                    forward.y = 0f;
                    forward = forward.sqrMagnitude < 0.001f ? Vector3.forward : forward.normalized;
                    var plane = new Plane(forward, center);

                    if (plane.Raycast(ray, out float distance) && distance < 5000f)
                        TerrainDrawHeight = Mathf.Clamp(Mathf.Round(ray.GetPoint(distance).y - center.y), 2f, 400f);

                    if (pressed)
                    {
                        // The stage is reset before the build, so a build that adds nothing still
                        // leaves the drawing ready for a new start.
                        TerrainDrawStage = 0;
                        CreateShaped(_shapeOutline, _shapeClosed, TerrainDrawHeight);
                    }
                    break;
            }
        }

        private void UpdateRoundOutline(bool pressed, bool held, bool released)
        {
            // A press in stage 0 starts the ellipse drag with both corners at the press point.
            if (TerrainDrawStage == 0 && pressed && HoverPoint.HasValue)
            {
                TerrainDrawA = TerrainDrawB = HoverPoint.Value;
                TerrainDrawStage = 1;
                _dragging = true;
                return;
            }

            if (TerrainDrawStage != 1)
                return;

            if (held && HoverPoint.HasValue)
                TerrainDrawB = HoverPoint.Value;

            if (!released)
                return;

            _dragging = false;
            // A drag under 3 m on either side drops back to stage 0 and discards the drag.
            if (Mathf.Abs(TerrainDrawA.x - TerrainDrawB.x) < 3f || Mathf.Abs(TerrainDrawA.z - TerrainDrawB.z) < 3f)
            {
                TerrainDrawStage = 0;
                EditorSession.Say(Loc.Tr("Zu klein – größer aufziehen (mindestens 3 × 3 m).", "Too small – draw it larger (at least 3 × 3 m)."), 3f, true);
                return;
            }

            // Shift held at release gives a circle. An ellipse is always a closed outline.
            _shapeOutline = EllipseWorld(TerrainDrawA, TerrainDrawB, Mathf.Min(TerrainDrawA.y, TerrainDrawB.y), Shift);
            _shapeClosed = true;
            AfterOutline();
        }

        private void UpdateFreeOutline(bool pressed)
        {
            if (!pressed || !HoverPoint.HasValue)
                return;

            // Clicking the first corner again closes the outline.
            if (AreaPoints.Count >= 3 && Flat(HoverPoint.Value - AreaPoints[0]).magnitude < 2f)
            {
                FinishFreeOutline(true);
                return;
            }

            // Each click adds a corner. Stage 1 marks the outline as in progress.
            AreaPoints.Add(HoverPoint.Value);
            TerrainDrawStage = 1;
            int count = AreaPoints.Count;
            // Walls offer closing from two points on; other kinds need three.
            EditorSession.Say(count < (DrawKind == TerrainKind.Wall ? 2 : 3)
                ? Loc.Tr(string.Format("{0} Ecke(n) – weiter klicken.", count), string.Format("{0} corner(s) – keep clicking.", count))
                : Loc.Tr(string.Format("{0} Ecken – Enter oder Rechtsklick schließt, Klick auf die erste Ecke ebenso.", count),
                    string.Format("{0} corners – Enter or right-click closes, so does clicking the first corner.", count)), 2f, false);
        }

        internal void FinishFreeOutline(bool closedByClick)
        {
            // A wall needs at least two points and every other kind needs three. With fewer,
            // nothing changes and the points are kept.
            int needed = DrawKind == TerrainKind.Wall ? 2 : 3;
            if (AreaPoints.Count < needed)
            {
                EditorSession.Say(needed == 2
                    ? Loc.Tr("Mindestens zwei Punkte setzen.", "Set at least two points.")
                    : Loc.Tr("Mindestens drei Ecken setzen.", "Set at least three corners."), 3f, true);
                return;
            }

            _shapeOutline = new List<Vector3>(AreaPoints);
            // Non-wall kinds are always closed. A wall is closed only when closed by a click on
            // the first corner, or when its last point landed within 2 m of the first.
            _shapeClosed = DrawKind != TerrainKind.Wall || closedByClick || ClosesOnFirst(_shapeOutline);
            // When the last point repeats the first, it is dropped. Points A, B, C, A′ with A′ 1 m
            // from A become A, B, C.
            if (_shapeClosed && ClosesOnFirst(_shapeOutline))
                _shapeOutline.RemoveAt(_shapeOutline.Count - 1);

            AreaPoints.Clear();
            AfterOutline();
        }

        internal List<Vector3> ShapeOutlinePreview
        {
            get { return _shapeOutline; }
        }

        /// <summary>A floor is built right away; everything else asks for a height first.</summary>
        private void AfterOutline()
        {
            // A floor is built immediately at zero height as a closed shape.
            if (DrawKind == TerrainKind.Floor)
            {
                TerrainDrawStage = 0;
                CreateShaped(_shapeOutline, true, 0f);
                return;
            }

            // Walls, rooms and ceilings move on to stage 2, where UpdateShapedTerrainDraw reads
            // the height from the pointer.
            TerrainDrawStage = 2;
            EditorSession.Say(DrawKind == TerrainKind.Wall
                ? Loc.Tr("Jetzt die Höhe der Wand hochziehen und klicken. Esc bricht ab.", "Now drag the wall's height up and click. Esc cancels.")
                : DrawKind == TerrainKind.Room
                    ? Loc.Tr("Jetzt die Raumhöhe hochziehen und klicken. Esc bricht ab.", "Now drag the room's height up and click. Esc cancels.")
                    : Loc.Tr("Jetzt die Höhe der Decke hochziehen und klicken. Esc bricht ab.", "Now drag the ceiling's height up and click. Esc cancels."), 5f, true);
        }

        /// <summary>The middle of the outline's bounds, on its lowest point.</summary>
        internal static Vector3 Center(IList<Vector3> pts)
        {
            // A null or empty list gives the zero vector.
            if (pts == null || pts.Count == 0)
                return Vector3.zero;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            float minY = float.MaxValue;
            foreach (Vector3 p in pts)
            {
                minX = Mathf.Min(minX, p.x);
                maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z);
                maxZ = Mathf.Max(maxZ, p.z);
                minY = Mathf.Min(minY, p.y);
            }
            // Points (0,1,0) and (10,3,4) give (5,1,2): the middle of x and z, at the lowest y.
            return new Vector3((minX + maxX) * 0.5f, minY, (minZ + maxZ) * 0.5f);
        }

        private void CreateShaped(List<Vector3> outline, bool closed, float height)
        {
            // Without a map, or with fewer than two outline points, nothing is built.
            if (!EditorSession.HasMap || outline == null || outline.Count < 2)
                return;

            bool round = Shape == DrawShape.Round;
            // Every point is flattened to the outline's lowest y, so the pieces rest on one level
            // base.
            float baseY = outline.Min(p => p.y);
            List<Vector3> flat = outline.Select(p => new Vector3(p.x, baseY, p.z)).ToList();
            var pieces = new List<int>();
            string message;

            // A floor sits at the base and a ceiling at base + height. A wall is a ring of pieces.
            // The default case, covering rooms and any other kind, builds a floor, a closed wall
            // ring and a ceiling.
            switch (DrawKind)
            {
                case TerrainKind.Floor:
                    pieces.Add(AddShapedPiece(flat, baseY, round, false, "boden_1"));
                    message = Loc.Tr((round ? "Runder" : "Freier") + " Boden", (round ? "Round" : "Free") + " floor");
                    break;

                case TerrainKind.Ceiling:
                    pieces.Add(AddShapedPiece(flat, baseY + height, round, true, "decke_1"));
                    message = Loc.Tr(string.Format("{0} Decke in {1:0} m Höhe", round ? "Runde" : "Freie", height),
                        string.Format("{0} ceiling at {1:0} m", round ? "Round" : "Free", height));
                    break;

                case TerrainKind.Wall:
                    // Round walls use the curved ring. Free walls pass the closed flag, so an open
                    // wall leaves its last gap unbuilt.
                    pieces.AddRange(round
                        ? AddCurvedRing(flat, baseY, height, "rundwand_1")
                        : AddWallRing(flat, closed, baseY, height, "mauer_1"));
                    message = Loc.Tr(string.Format("{0} Wand aus {1} Stücken, {2:0} m hoch", round ? "Runde" : "Freie", pieces.Count, height),
                        string.Format("{0} wall of {1} pieces, {2:0} m high", round ? "Round" : "Free", pieces.Count, height));
                    break;

                default:
                    pieces.Add(AddShapedPiece(flat, baseY, round, false, "raum_boden_1"));
                    List<int> walls = round
                        ? AddCurvedRing(flat, baseY, height, "raum_wand_1")
                        : AddWallRing(flat, true, baseY, height, "raum_wand_1");
                    pieces.AddRange(walls);
                    pieces.Add(AddShapedPiece(flat, baseY + height, round, true, "raum_decke_1"));
                    message = Loc.Tr(string.Format("{0} Raum: Boden, {1} Wandstücke, Decke – {2:0} m hoch", round ? "Runder" : "Freier", walls.Count, height),
                        string.Format("{0} room: floor, {1} wall pieces, ceiling – {2:0} m high", round ? "Round" : "Free", walls.Count, height));
                    break;
            }

            // Negative indices are dropped before the pieces are counted, grouped and selected.
            pieces.RemoveAll(i => i < 0);
            // If no piece was added, nothing is committed and the tool stays as it is.
            if (pieces.Count == 0)
                return;

            if (pieces.Count > 1)
            {
                // Several pieces are grouped as one unit named from "wand" or "raum". When no
                // group name comes back, the message gets no group suffix.
                string group = EditorSession.GroupAsUnit(
                    pieces.Select(i => new Sel(ForgeTag.Kind.Terrain, i)),
                    DrawKind == TerrainKind.Wall ? "wand" : "raum");
                if (group != null)
                    message += Loc.Tr(" (Verbund „" + group + "“)", " (group “" + group + "”)");
            }

            // The selection is replaced by exactly the new pieces.
            EditorSession.ClearSelection();
            foreach (int piece in pieces)
                EditorSession.Selection.Add(new Sel(ForgeTag.Kind.Terrain, piece));

            // Commit comes before the full rebuild, so the new pieces are part of the committed
            // state.
            EditorSession.Commit();
            EditorSession.Rebuild();
            // A single piece switches to Sculpt so the user can shape it; several pieces switch to
            // Select.
            SetTool(pieces.Count == 1 ? Tool.Sculpt : Tool.Select);
            EditorSession.Say(message + (pieces.Count > 1
                ? Loc.Tr(" – ein Klick wählt ihn ganz, 2 verschiebt ihn, Alt+Klick wählt ein Einzelteil.", " – a click selects all of it, 2 moves it, Alt+click picks a single part.")
                : Loc.Tr(" – B modelliert darauf.", " – B sculpts on it.")), 6f, true);
        }
    }
}
