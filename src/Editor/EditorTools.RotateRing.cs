using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Photon.Pun;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor;

// Editor tools: rock preview, rooms, rotation rings and scatter painting.
internal sealed partial class EditorTools : MonoBehaviour
{
    // Rock preview: rebuilt at most every 0.05 s, and only when the pending
    // operation or the preview switch changes
    private void UpdateRockPreview(Ray ray)
    {
        var map = EditorSession.Map;
        RockOp desired = null;
        var target = -1;
        var point = DrillTarget(ray);
        if ((Current == Tool.Drill
             || (Current == Tool.RockRoom && Room != RoomShape.Free)) && point != null)
        {
            if (map?.Rocks != null)
            {
                // While a tunnel line is in progress the rock is fixed to DrillRock, so later
                // points stay on the rock the line began on.
                target = Current == Tool.Drill && DrillPoints.Count > 0
                    ? DrillRock : RockAt(point.Value);
                if (target >= 0 && target < map.Rocks.Count)
                {
                    var rock = map.Rocks[target];
                    desired = Current == Tool.Drill
                        ? DrillOp(rock, [.. DrillPoints, point.Value])
                        : RoomOp(rock, point.Value);
                }
                else
                {
                    // An index outside the rock list counts as no target, which also clears any
                    // existing preview below.
                    target = -1;
                }
            }
        }
        // The key holds the rock index, the preview switch and the serialized op, so any change to
        // size, points or target yields a new key and a rebuild.
        var pkey = desired == null ? null
            : target + "|" + (RockPreview ? "p|" : "")
              + JsonConvert.SerializeObject(desired);
        // An unchanged key returns before the throttle, so a steady pointer costs nothing; a
        // changed key seen inside the 0.05 s window is retried on a later frame because
        // _previewKey is not yet updated.
        if (pkey == _previewKey) return;
        if (Time.unscaledTime < _previewAt) return;
        _previewAt = Time.unscaledTime + 0.05f;
        _previewKey = pkey;
        if (desired != null && target >= 0)
        {
            // PreviewDepth and PreviewReach are filled even with the preview switch off, so the
            // readout works without a rebuild.
            PreviewDepth = Build.RockBuilder.DistanceAt(map.Rocks[target], point.Value);
            PreviewReach = Current == Tool.Drill ? DrillRadius
                : Room == RoomShape.Box
                    ? new Vector3(RoomSize, RoomHeight, RoomSize).magnitude * 0.5f
                    : RoomSize * 0.5f;
        }
        else
        {
            PreviewDepth = null;
        }
        // The old preview is reset when the target rock changes, the op disappears or previews are
        // switched off, so no rock keeps showing a carve it will not get.
        if (_previewRock >= 0 && (_previewRock != target || desired == null || !RockPreview))
        {
            ClearRockPreview();
        }
        if (desired == null || !RockPreview)
        {
            return;
        }
        // The op is added only for the preview build and removed right after
        var trial = map.Rocks[target];
        trial.Ops.Add(desired);
        try
        {
            EditorSession.PreviewRock(target, live: true);
        }
        finally
        {
            // Removing in finally keeps the stored ops unchanged even when the preview build
            // throws; only the built mesh shows the trial op.
            trial.Ops.Remove(desired);
        }
        _previewOp = desired;
        _previewRock = target;
    }

    internal void ClearRockPreview()
    {
        var rock = _previewRock;
        _previewRock = -1;
        _previewOp = null;
        _previewKey = null;
        if (rock >= 0)
        {
            EditorSession.PreviewRock(rock, live: false);
        }
    }

    // Forgets the preview without rebuilding the rock
    private void PreviewTaken() { _previewRock = -1; _previewOp = null; }

    internal void FinishFreeRoom()
    {
        var map = EditorSession.Map;
        // Fewer than three points give no area; the points are dropped in every early exit so a
        // stale outline never carries over.
        if (RoomPoints.Count < 3 || DrillRock < 0
            || map?.Rocks == null || DrillRock >= map.Rocks.Count)
        {
            RoomPoints.Clear();
            return;
        }
        var rock = map.Rocks[DrillRock];
        // The outline lies in a horizontal plane through the clicked points
        var center = new Vector3(
            RoomPoints.Average(p => p.x),
            RoomPoints[0].y + RoomHeight * 0.5f - 1f,
            RoomPoints.Average(p => p.z));
        var pts = new List<float>();
        foreach (var p in RoomPoints)
        {
            // Outline points are stored relative to the centre as x,z pairs rounded to one
            // decimal; three points make an array of six floats.
            pts.Add(Round1(p.x - center.x));
            pts.Add(Round1(p.z - center.z));
        }
        rock.Ops.Add(new RockOp
        {
            Op = "sub",
            Shape = "prism",
            Pos = Rel(rock, center),
            Size = [0, RoomHeight, 0],
            Outline = pts.ToArray(),
            Round = 1,
            Blend = 1.5f,
        });
        RoomPoints.Clear();
        // Commit selects the rock before committing so the change is recorded against that rock,
        // then rebuilds only it.
        Commit(DrillRock);
        EditorSession.Say(Loc.Tr("Raum mit freiem Grundriss ausgehoben.",
            "Free-shape room carved."), 3, log: true);
    }

    private static void Commit(int rock)
    {
        EditorSession.Select(ForgeTag.Kind.Rock, rock, false);
        EditorSession.Commit();
        EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Rock, rock), false);
    }

    // Wheel with Shift sizes brush, paint radius, tunnel and room; with Ctrl
    // the distance in front of the camera
    private bool RockWheel(float wheel, bool ctrl, bool shift)
    {
        if (Current == Tool.RockBrush && shift)
        {
            // Each wheel notch scales the radius by 12 %, rounded to 0.1 m and kept between 0.5 m
            // and RockBrushMax.
            RockBrushRadius = Mathf.Clamp(Round1(RockBrushRadius * (wheel > 0 ? 1.12f : 1 / 1.12f)),
                0.5f, RockBrushMax);
            EditorSession.Say(Loc.Tr("Pinsel " + Num(RockBrushRadius, "0.#") + " m",
                "Brush " + Num(RockBrushRadius, "0.#") + " m"), 2, log: true);
            return true;
        }
        if (Current == Tool.ScatterPaint && shift)
        {
            ScalePaintRadius(wheel > 0 ? 1.12f : 1 / 1.12f);
            return true;
        }
        // Without Ctrl or Shift, or in other tools, the wheel is left to the caller.
        if ((Current != Tool.Drill && Current != Tool.RockRoom) || (!ctrl && !shift))
        {
            return false;
        }
        var scale = wheel > 0 ? 1.12f : 1 / 1.12f;
        if (ctrl)
        {
            // Ctrl moves the distance in fixed 0.5 m steps between 0 and 40 m, unlike the
            // multiplicative sizing below.
            DrillDepth = Mathf.Clamp(Round1(DrillDepth + (wheel > 0 ? 0.5f : -0.5f)), 0, 40);
            EditorSession.Say(Loc.Tr("Abstand vor der Kamera " + Num(DrillDepth, "0.#") + " m",
                "Distance in front of the camera " + Num(DrillDepth, "0.#") + " m"), 2, log: true);
        }
        else if (Current == Tool.Drill)
        {
            DrillRadius = Mathf.Clamp(Round1(DrillRadius * scale), 0.6f, 15);
            EditorSession.Say(Loc.Tr("Tunnel-Radius " + Num(DrillRadius, "0.#") + " m",
                "Tunnel radius " + Num(DrillRadius, "0.#") + " m"), 2, log: true);
        }
        else if (Room == RoomShape.Free)
        {
            RoomHeight = Mathf.Clamp(Round1(RoomHeight * scale), 2, 40);
            EditorSession.Say(Loc.Tr("Raumhöhe " + Num(RoomHeight, "0.#") + " m",
                "Room height " + Num(RoomHeight, "0.#") + " m"), 2, log: true);
        }
        else
        {
            RoomSize = Mathf.Clamp(Round1(RoomSize * scale), 2, 60);
            EditorSession.Say(Loc.Tr("Raumgröße " + Num(RoomSize, "0.#") + " m",
                "Room size " + Num(RoomSize, "0.#") + " m"), 2, log: true);
        }
        return true;
    }

    // Enter completes an outline or the tunnel line, Backspace removes the last
    // point; [ and ] size the brush
    private void RockKeys(Keyboard keyboard)
    {
        var enter = keyboard.enterKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame;
        if (Current == Tool.RockMass && Shape == DrawShape.Free && RockDrawStage == 1)
        {
            if (keyboard.backspaceKey.wasPressedThisFrame && AreaPoints.Count > 0)
            {
                AreaPoints.RemoveAt(AreaPoints.Count - 1);
                // Removing the last outline point returns the mass drawing to its first stage.
                if (AreaPoints.Count == 0) RockDrawStage = 0;
            }
            if (enter) FinishRockOutline();
        }
        if (Current == Tool.RockBrush)
        {
            if (keyboard.leftBracketKey.wasPressedThisFrame)
                RockBrushRadius = Mathf.Max(0.5f, Round1(RockBrushRadius * 0.8f));
            if (keyboard.rightBracketKey.wasPressedThisFrame)
                RockBrushRadius = Mathf.Min(RockBrushMax, Round1(RockBrushRadius * 1.25f));
        }
        if (Current == Tool.ScatterPaint)
        {
            if (keyboard.leftBracketKey.wasPressedThisFrame) ScalePaintRadius(0.8f);
            if (keyboard.rightBracketKey.wasPressedThisFrame) ScalePaintRadius(1.25f);
        }
        if (Current == Tool.Drill)
        {
            if (keyboard.backspaceKey.wasPressedThisFrame && DrillPoints.Count > 0)
                DrillPoints.RemoveAt(DrillPoints.Count - 1);
            if (enter) FinishDrill();
        }
        if (Current == Tool.RockRoom)
        {
            if (keyboard.backspaceKey.wasPressedThisFrame && RoomPoints.Count > 0)
                RoomPoints.RemoveAt(RoomPoints.Count - 1);
            if (enter && Room == RoomShape.Free) FinishFreeRoom();
        }
    }

    internal void CycleRoomShape()
    {
        // Cycles Round → Box → Free → Round; clearing the points stops a free outline carrying
        // over to another shape.
        Room = Room == RoomShape.Round ? RoomShape.Box
            : Room == RoomShape.Box ? RoomShape.Free : RoomShape.Round;
        RoomPoints.Clear();
        EditorSession.Say(Loc.Tr("Raum: ", "Room: ") + RoomShapeName(Room), 2, log: true);
    }

    internal static string RockBrushName(RockBrushMode m) => m switch
    {
        RockBrushMode.Sub => Loc.Tr("Abtragen", "Carve"),
        RockBrushMode.Smooth => Loc.Tr("Glätten", "Smooth"),
        RockBrushMode.Raise => Loc.Tr("Anheben", "Raise"),
        RockBrushMode.Lower => Loc.Tr("Absenken", "Lower"),
        _ => Loc.Tr("Auftragen", "Build up"),
    };

    internal static string RoomShapeName(RoomShape s) => s switch
    {
        RoomShape.Free => Loc.Tr("frei gezeichnet", "free outline"),
        RoomShape.Box => Loc.Tr("eckig", "box"),
        _ => Loc.Tr("rund", "round"),
    };
    // ----- tilt rings -----
    // In the rotate tool each axis gets a ring around the selection. Dragging
    // a ring turns about its axis by the mouse movement, in 15° steps with
    // Ctrl; the gizmo origin is the center of the object's renderer bounds.

    // the ring frame: captured while dragging, else the axis frame – or the
    // world frame when an object in the selection only turns about the vertical
    internal int RingDragAxis => _ringDragging ? _ringAxis : -1;
    /// <summary>
    /// During a drag the frame captured at grab time is used, so the rings do not turn with the
    /// object being rotated.
    /// </summary>
    internal Quaternion RingFrame(Vector3 origin) => _ringDragging
        ? _ringFrame
        : RingAvailable(0) ? AxisFrame(origin) : Quaternion.identity;
    internal Vector3 RingAxis(int axis, Vector3 origin) => RingFrame(origin) * Axes[axis];

    // the object's base rotation: the live rotation with the stored one
    // removed, so one start frame works for all
    private static Quaternion BaseOf(Sel sel, Quaternion stored)
        => BaseOf(sel, stored, out _);

    private static Quaternion BaseOf(Sel sel, Quaternion stored, out Vector3 worldPos)
    {
        var go = EditorSession.ObjectOf(sel);
        worldPos = go != null ? go.transform.position : Vector3.zero;
        if (go == null) return Quaternion.identity;
        // The base rotation is what the live transform has beyond the stored Euler rotation;
        // derived * stored equals the current world rotation.
        var derived = go.transform.rotation * Quaternion.Inverse(stored);
        // a negligible difference counts as none
        return Mathf.Abs(derived.w) > 0.9999996f ? Quaternion.identity : derived;
    }

    // live preview during a tilt: start position with the compound rotation –
    // the object itself must not move
    private void PreviewWithBase(Sel sel, Quaternion basis)
    {
        // Only objects with a real base rotation and a recorded start position are overridden
        // here.
        if (basis == Quaternion.identity
            || !_rotStartPos.TryGetValue(sel, out var pos)) return;
        var go = EditorSession.ObjectOf(sel);
        if (go != null)
        {
            go.transform.SetPositionAndRotation(
                pos, basis * Quaternion.Euler(EditorSession.RotationOf(sel)));
        }
    }

    // the stored rotation turned about a world axis: the axis is taken into
    // the frame without the object's base rotation
    private static Quaternion TurnStored(Quaternion stored, Quaternion basis,
        Vector3 worldAxis, float degrees)
        => Quaternion.AngleAxis(degrees, basis == Quaternion.identity
               ? worldAxis : Quaternion.Inverse(basis) * worldAxis) * stored;

    // the current ring angle and its start vector (for the readout)
    internal float RingAngle => _ringTotal;
    internal Vector3 RingStartDir => _ringV0;
    // which objects tilt freely
    internal static bool CanTilt(Sel sel) =>
        sel.Kind == ForgeTag.Kind.Prop || sel.Kind == ForgeTag.Kind.Native
        || EditorSession.IsStageFire(sel) || EditorSession.IsFogWall(sel);

    // the rings only show in the rotate tool with at least one rotatable
    // object selected
    internal bool RingsActive => Current == Tool.Rotate && EditorSession.HasSelection
                                 && AnyRotatable();

    private static bool AnyRotatable()
    {
        var selection = EditorSession.Selection;
        for (var i = 0; i < selection.Count; i++)
            if (EditorSession.Rotatable(selection[i])) return true;
        return false;
    }

    // The vertical ring (axis 1) is always there; the other rings only when
    // every rotatable object in the selection can tilt.
    internal bool RingAvailable(int axis)
    {
        // The vertical ring applies to every rotatable kind; the others need every rotatable
        // selected object to tilt.
        if (axis == 1) return true;
        var selection = EditorSession.Selection;
        for (var i = 0; i < selection.Count; i++)
            if (EditorSession.Rotatable(selection[i]) && !CanTilt(selection[i]))
                return false;
        return true;
    }

    internal Vector3? RingOrigin
    {
        get
        {
            if (!RingsActive) return null;
            if (_ringDragging) return _ringOrigin;
            var go = EditorSession.SelectedObject();
            return go != null && TryBounds(go, out var bounds)
                ? bounds.center : EditorSession.SelectedPosition();
        }
    }

    // Ring radius: at least the gizmo length or the object's bounds, capped
    // at 400
    internal float RingRadius(Vector3 origin)
    {
        var radius = GizmoLength(origin) * 0.85f;
        var go = EditorSession.SelectedObject();
        if (go != null && TryBounds(go, out var bounds))
            radius = Mathf.Max(radius, bounds.extents.magnitude * 0.9f);
        // The radius follows the larger of 85 % of the gizmo length and 90 % of the bounds'
        // half-diagonal, and never exceeds 400.
        return Mathf.Min(radius, 400f);
    }

    // Bounds are measured once per object and frame: the gizmo origin, radius
    // and frame lookups ask often
    private static bool TryBounds(GameObject go, out Bounds bounds)
    {
        // The cache holds one object per frame; asking for another object within a frame measures
        // it again.
        if (_boundsFrame == Time.frameCount && ReferenceEquals(_boundsGo, go))
        {
            bounds = _boundsCached;
            return _boundsAny;
        }
        _boundsFrame = Time.frameCount;
        _boundsGo = go;
        _boundsAny = MeasureBounds(go, out _boundsCached);
        bounds = _boundsCached;
        return _boundsAny;
    }

    private static bool MeasureBounds(GameObject go, out Bounds bounds)
    {
        bounds = default;
        var any = false;
        // Inactive children are skipped; the shared list is cleared afterwards so it holds no
        // renderer references between calls.
        go.GetComponentsInChildren(false, BoundsRenderers);
        for (var k = 0; k < BoundsRenderers.Count; k++)
        {
            var r = BoundsRenderers[k];
            // only mesh and skinned mesh renderers count
            if (r is not MeshRenderer && r is not SkinnedMeshRenderer) continue;
            // The first renderer seeds the bounds, since encapsulating into default bounds would
            // pull in the world origin.
            if (!any)
            {
                bounds = r.bounds;
                any = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }
        BoundsRenderers.Clear();
        return any;
    }

    // the ring's tangent plane: X turns about Y/Z, and so on
    internal static void RingBasis(int axis, out Vector3 u, out Vector3 v)
    {
        if (axis == 0) { u = Vector3.up; v = Vector3.forward; }
        else if (axis == 1) { u = Vector3.forward; v = Vector3.right; }
        else { u = Vector3.right; v = Vector3.up; }
    }

    // one ring as a loop of n segments around the origin; the overload with
    // an array fills that array instead of allocating one
    internal Vector3[] RingPoints(Vector3 origin, int axis, float radius, int n = 72)
        => RingPoints(new Vector3[n + 1], origin, axis, radius, n);

    private Vector3[] RingPoints(Vector3[] pts, Vector3 origin, int axis,
        float radius, int n)
    {
        RingBasis(axis, out var u, out var v);
        var rot = RingFrame(origin);
        u = rot * u;
        v = rot * v;
        // n + 1 points with the last equal to the first close the loop when drawn as a strip.
        for (var i = 0; i <= n; i++)
        {
            var a = i * Mathf.PI * 2f / n;
            pts[i] = origin + (u * Mathf.Cos(a) + v * Mathf.Sin(a)) * radius;
        }
        return pts;
    }

    private void UpdateRingHover()
    {
        RingHover = -1;
        if (_dragging || _ringDragging || !RingsActive) return;
        var origin = RingOrigin;
        if (origin == null) return;
        var radius = RingRadius(origin.Value);
        var mouse = Mouse.current.position.ReadValue();
        // A ring is hovered only within 10 pixels; the nearest ring wins.
        var best = 10f; // px
        for (var ax = 0; ax < 3; ax++)
        {
            if (!RingAvailable(ax)) continue;
            var pts = RingPoints(RingHoverPts, origin.Value, ax, radius, 48);
            var prev = Camera.Cam.WorldToScreenPoint(pts[0]);
            for (var i = 1; i < pts.Length; i++)
            {
                var cur = Camera.Cam.WorldToScreenPoint(pts[i]);
                // Segments with an end behind the camera are skipped, as their screen positions
                // are mirrored.
                if (prev.z > 0 && cur.z > 0)
                {
                    var d = DistToSegment(mouse, prev, cur);
                    if (d < best)
                    {
                        best = d;
                        RingHover = ax;
                    }
                }
                prev = cur;
            }
        }
        if (RingHover >= 0)
        {
            HoverTag = null;
            CenterHover = false;
        }
    }

    // shortest distance from a point to a line segment (pixel space)
    private static float DistToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var len2 = ab.sqrMagnitude;
        // A segment shorter than 0.01 px is treated as a point to avoid dividing by almost zero.
        if (len2 < 1e-4f) return Vector2.Distance(p, a);
        var tf = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
        return Vector2.Distance(p, a + ab * tf);
    }

    // grab a ring: capture the start angle on the ring plane and the start
    // rotations
    private bool BeginRingDrag(Ray ray, Vector2 screen)
    {
        var ringOrigin = RingOrigin;
        if (RingHover < 0 || ringOrigin == null) return false;
        // the ring's normal in its frame
        var normal = (_ringFrame = RingFrame(ringOrigin.Value)) * Axes[RingHover];
        _ringAxis = RingHover;
        _ringOrigin = ringOrigin.Value;
        var radius = RingRadius(_ringOrigin);
        // viewing the ring edge-on the angle is unreadable – there the screen
        // movement along the ring is used instead
        _ringScreenMode = Mathf.Abs(Vector3.Dot(ray.direction.normalized, normal)) < 0.2f;
        var plane = new Plane(normal, _ringOrigin);
        if (!_ringScreenMode && plane.Raycast(ray, out var dist))
        {
            _ringV0 = Vector3.ProjectOnPlane(ray.GetPoint(dist) - _ringOrigin, normal).normalized;
            // A zero projection, from a hit right on the origin, normalizes to zero length and
            // also falls back to screen mode.
            if (_ringV0.sqrMagnitude < 0.5f) _ringScreenMode = true;
        }
        else
        {
            _ringScreenMode = true;
        }
        if (_ringScreenMode)
        {
            // screen fallback: the mouse movement projected onto the ring
            // tangent against the pixel radius
            var pts = RingPoints(_ringOrigin, _ringAxis, radius);
            var best = 0;
            var bestDist = float.MaxValue;
            for (var i = 0; i < pts.Length - 1; i++)
            {
                var sp = Camera.Cam.WorldToScreenPoint(pts[i]);
                if (sp.z < 0) continue;
                var d = Vector2.Distance(screen, sp);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            _ringV0 = (pts[best] - _ringOrigin).normalized;
            // the ring's tangent at that point, projected to the screen
            var tangent = Vector3.Cross(normal, _ringV0);
            var start = (Vector2)Camera.Cam.WorldToScreenPoint(pts[best]);
            var ahead = (Vector2)Camera.Cam.WorldToScreenPoint(pts[best] + tangent * radius * 0.1f);
            _ringScreenTangent = (ahead - start).normalized;
            var center = (Vector2)Camera.Cam.WorldToScreenPoint(_ringOrigin);
            // The pixel radius has a lower bound, so a tiny on-screen ring does not turn a few
            // pixels of movement into large angles.
            _ringPixelRadius = Mathf.Max(SculptRockSmoothMax, Vector2.Distance(start, center));
            _ringLastMouse = screen;
        }
        _ringStartQ.Clear();
        _ringStartEuler.Clear();
        _ringBase.Clear();
        _rotStartPos.Clear();
        foreach (var sel in EditorSession.Selection)
        {
            if (!EditorSession.Rotatable(sel)) continue;
            var euler = EditorSession.RotationOf(sel);
            _ringStartEuler[sel] = euler;
            _ringStartQ[sel] = Quaternion.Euler(euler);
            // the object's base rotation and start position, for tilting
            if (CanTilt(sel))
            {
                _ringBase[sel] = BaseOf(sel, _ringStartQ[sel], out var pos);
                _rotStartPos[sel] = pos;
            }
        }
        _ringTotal = 0f;
        _ringLastRaw = 0f;
        _ringDragging = true;
        return true;
    }

    // turn about the start vector – the angle is signed relative to that start
    private void UpdateRingDrag(Ray ray, Vector2 screen, bool released, bool steps)
    {
        // the ring normal in the frame captured at the start
        var normal = _ringFrame * Axes[_ringAxis];
        if (_ringScreenMode)
        {
            var delta = screen - _ringLastMouse;
            _ringLastMouse = screen;
            // Movement along the tangent divided by the pixel radius is the angle in radians; 50
            // px on a 200 px ring gives about 14.3°.
            _ringLastRaw += Vector2.Dot(delta, _ringScreenTangent)
                            / _ringPixelRadius * Mathf.Rad2Deg;
        }
        else
        {
            var plane = new Plane(normal, _ringOrigin);
            if (plane.Raycast(ray, out var dist))
            {
                var v1 = Vector3.ProjectOnPlane(ray.GetPoint(dist) - _ringOrigin, normal);
                if (v1.sqrMagnitude > 1e-6f)
                {
                    var raw = Vector3.SignedAngle(_ringV0, v1, normal);
                    // Unwrapping adds only the short change since the last frame, so the total can
                    // pass ±180° and keep counting full turns.
                    var prev = Mathf.DeltaAngle(0f, _ringLastRaw);
                    _ringLastRaw += Mathf.DeltaAngle(prev, raw);
                }
            }
        }
        // Ctrl snaps in 15° steps, free is kept to quarter degrees
        _ringTotal = steps
            ? Mathf.Round(_ringLastRaw / 15f) * 15f
            : Mathf.Round(_ringLastRaw * 4f) / 4f;
        foreach (var (sel, startQ) in _ringStartQ)
        {
            // Tiltable objects turn about the ring axis, their base rotation
            // included; the others only about the vertical
            if (CanTilt(sel))
            {
                var basis = _ringBase.TryGetValue(sel, out var b) ? b : Quaternion.identity;
                EditorSession.SetRotation(sel, Signed(
                    TurnStored(startQ, basis, normal, _ringTotal).eulerAngles));
            }
            else if (_ringAxis == 1)
            {
                var euler = _ringStartEuler[sel];
                euler.y += _ringTotal;
                EditorSession.SetRotation(sel, euler);
            }
        }
        EditorSession.ApplyLive();
        // The live apply rebuilds from stored values, so the base-rotation override must run after
        // it.
        foreach (var (sel, basis) in _ringBase) PreviewWithBase(sel, basis);
        if (released)
        {
            _ringDragging = false;
            EditorSession.CommitAndRebuild(false);
            EditorSession.Say(Loc.Tr(
                $"Gedreht um {"XYZ"[_ringAxis]}: {Num(_ringTotal, "0.##")}°",
                $"Rotated about {"XYZ"[_ringAxis]}: {Num(_ringTotal, "0.##")}°"), 2, log: false);
        }
    }

    // keeps X and Z around zero instead of near 360°
    private static Vector3 Signed(Vector3 e) => new(
        Mathf.DeltaAngle(0f, e.x), e.y, Mathf.DeltaAngle(0f, e.z));
    internal static ScatterSpec PaintTarget(out int index)
    {
        index = -1;
        if (!EditorSession.HasMap || EditorSession.Selection.Count != 1
            || EditorSession.SelectedKind != ForgeTag.Kind.Scatter) return null;
        index = EditorSession.SelectedIndex;
        var spec = index >= 0 && index < EditorSession.Map.Scatters.Count
            ? EditorSession.Map.Scatters[index] : null;
        // An area qualifies if it has a rock mass or ground painting is allowed for it.
        return spec?.Rock != null || EditorSession.CanPaintGround(spec) ? spec : null;
    }

    // turns scatter painting on or off
    internal bool ToggleScatterPaint()
    {
        if (Current == Tool.ScatterPaint)
        {
            SetTool(Tool.Select);
            return true;
        }
        if (PaintTarget(out _) == null)
        {
            EditorSession.Say(Loc.Tr("Malen: erst eine Streufläche wählen (Planeten- und Höhlenflächen lassen sich nicht bemalen).",
                "Paint: select a scatter area first (planet and cave areas can't be painted)."), 4, log: true);
            return false;
        }
        SetTool(Tool.ScatterPaint);
        return true;
    }

    private void UpdateScatterPaint(Ray ray, bool pressed, bool released, bool shift)
    {
        var spec = PaintTarget(out var index);
        if (spec == null)
        {
            _painting = false;
            PaintHover = null;
            // Losing the target, by a selection change or deletion, ends painting and leaves the
            // tool.
            SetTool(Tool.Select);
            return;
        }
        PaintHover = null;
        // areas without a rock mass are painted on the ground
        if (spec.Rock == null)
        {
            UpdateGroundPaint(spec, index, ray, pressed, released, shift);
            return;
        }
        var belongs = Build.RockSurface.Built(spec.Rock.Of);
        if (belongs != null)
        {
            var hitCount = Physics.RaycastNonAlloc(ray, PaintHits, 5000f, GroundMask,
                QueryTriggerInteraction.Ignore);
            var bestDist = float.MaxValue;
            for (var h = 0; h < hitCount; h++)
            {
                var col = PaintHits[h].collider;
                // Only the nearest hit on the area's own built rock counts; other colliders along
                // the ray are passed over.
                if (col == null || !col.transform.IsChildOf(belongs.transform)
                    || PaintHits[h].distance >= bestDist) continue;
                bestDist = PaintHits[h].distance;
                PaintHover = PaintHits[h].point;
                // the normal always faces the camera
                PaintNormal = Vector3.Dot(PaintHits[h].normal, ray.direction) > 0
                    ? -PaintHits[h].normal : PaintHits[h].normal;
            }
        }
        if (pressed)
        {
            if (belongs == null)
            {
                EditorSession.Say(Loc.Tr("Die Felsmasse „" + spec.Rock.Of + "“ ist nicht gebaut.",
                    "The rock mass “" + spec.Rock.Of + "” is not built."), 3, log: true);
                return;
            }
            if (PaintHover == null)
            {
                EditorSession.Say(Loc.Tr("Auf die Felsmasse der Fläche malen.",
                    "Paint on the area's rock mass."), 2, log: true);
                return;
            }
            _painting = true;
            _dragging = true;
            _paintErase = shift;
            _paintScatter = index;
            // the first press already makes its point – a click is a stroke
            EditorSession.PaintRockScatter(spec, PaintHover.Value, PaintRadius, _paintErase,
                PaintNormal);
            _paintLast = PaintHover.Value;
            RockScatterPreview.Invalidate();
        }
        if (!_painting) return;
        if (PaintHover != null
            && (PaintHover.Value - _paintLast).magnitude > Mathf.Max(0.3f, PaintRadius * 0.35f))
        {
            EditorSession.PaintRockScatter(spec, PaintHover.Value, PaintRadius, _paintErase, null);
            _paintLast = PaintHover.Value;
            RockScatterPreview.Invalidate();
        }
        if (!released) return;
        _painting = false;
        _dragging = false;
        // The stroke is committed once on release, so one undo removes the whole stroke.
        EditorSession.Select(ForgeTag.Kind.Scatter, _paintScatter, false);
        EditorSession.Commit();
        EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, _paintScatter), false);
        RockScatterPreview.Invalidate();
        var area = EditorSession.RockScatterArea(spec);
        EditorSession.Say(Loc.Tr(
            $"Fläche ≈ {Num(area, "0")} m² – Strg+Z nimmt den Strich zurück.",
            $"Area ≈ {Num(area, "0")} m² – Ctrl+Z undoes the stroke."), 3, log: false);
    }
}
