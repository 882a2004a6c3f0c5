/*
 * Handles mouse and keyboard input for the map editor on every frame. Update times UpdateInner,
 * which first stops when the workshop panel, a swallowed click, a focused text field or a dialog
 * should keep the tools idle. It then casts one camera ray, refreshes the hover states and hands
 * the frame to whichever handle drag is running, or else to the current tool. Several pieces of
 * state carry across frames: _dragging gates the held and released flags, the drag-start
 * dictionaries hold the values each drag is measured against, and HazardDrawStage steps hazard
 * drawing through its stages. Hazard boxes, the axis gizmo and terrain docking each take their own
 * path through that dispatch.
 */
using System.Collections.Generic;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor;

/// <summary>
/// The mouse: hover, pick, place, move, rotate, scale – raycast against the map and the ground,
/// with a ghost preview of what a click would place.
/// </summary>
internal sealed partial class EditorTools : MonoBehaviour
{
    /// <summary>
    /// A three-stage state machine driven each frame by UpdateInner. Stage 0 waits for a click,
    /// stage 1 follows the drag of the ground plan, and stage 2 raises the box height until the
    /// next click. HazardDrawA and HazardDrawB persist between frames, so a stage can only read
    /// corners that an earlier stage wrote.
    /// </summary>
    void UpdateHazardDraw(Ray ray, bool pressed, bool held, bool released)
    {
        switch (HazardDrawStage)
        {
            case 0:
                if (pressed && HoverPoint.HasValue)
                {
                    // Both corners start at the click point, so a release without movement leaves
                    // a zero plan and falls into the single-point placement below.
                    HazardDrawA = HazardDrawB = HoverPoint.Value;
                    HazardDrawStage = 1;
                    // Without _dragging, UpdateInner never reports held or released, and stage 1
                    // would never finish.
                    _dragging = true;
                }
                break;
            case 1:
                if (held && HoverPoint.HasValue)
                {
                    HazardDrawB = HoverPoint.Value;
                }
                if (released)
                {
                    _dragging = false;
                    // The plan is flattened to the ground, so a height difference between the
                    // corners doesn't count toward the 1.5 m click threshold.
                    Vector3 plan = HazardDrawB - HazardDrawA;
                    plan.y = 0f;
                    // River and lava flow sources: the dragged plan only sets the source width
                    if (HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry flowEntry) && (flowEntry.Kind is "river" or "lavaflow"))
                    {
                        HazardDrawStage = 0;
                        // Example: a drag from (0,0,0) to (4,0,10) has a plan length of about
                        // 10.8, so the width is Clamp(Max(4,10), 0.5, 30) = 10 and the source is
                        // placed at the midpoint (2,0,5). A drag shorter than 1.5 m gives width 0
                        // and is placed at the start point. _sourceWidth is reset right after, so
                        // it affects only this placement.
                        _sourceWidth = plan.magnitude < 1.5f ? 0f : Mathf.Clamp(Mathf.Max(Mathf.Abs(plan.x), Mathf.Abs(plan.z)), 0.5f, 30f);
                        PlaceHazard(plan.magnitude < 1.5f ? HazardDrawA : (HazardDrawA + HazardDrawB) * 0.5f);
                        _sourceWidth = 0f;
                        break;
                    }
                    // A drag shorter than 1.5 m counts as a click and places a point hazard at the
                    // start corner instead of a box.
                    if (plan.magnitude < 1.5f)
                    {
                        HazardDrawStage = 0;
                        PlaceHazard(HazardDrawA);
                        break;
                    }
                    // With pending effects the zone is created right away at the pending height
                    if (PendingEffects != null)
                    {
                        HazardDrawStage = 0;
                        CreateHazardBox(HazardDrawA, HazardDrawB, PendingHeight);
                        break;
                    }
                    // The plan corners are now fixed; stage 2 only works out the height.
                    HazardDrawStage = 2;
                    EditorSession.Say(Loc.Tr("Jetzt die Höhe der Zone mit der Maus hochziehen und klicken. Esc bricht ab.", "Now drag the zone's height up with the mouse and click. Esc cancels."), 5f, true);
                }
                break;
            case 2:
                // The base point is the centre of the plan at the height of the lower corner, the
                // same floor that CreateHazardBox measures from before its own 1 m drop.
                Vector3 floor = new((HazardDrawA.x + HazardDrawB.x) * 0.5f,
                                    Mathf.Min(HazardDrawA.y, HazardDrawB.y),
                                    (HazardDrawA.z + HazardDrawB.z) * 0.5f);
                Vector3 facing = Camera.transform.forward;
                facing.y = 0f;
                // When the camera looks straight down, its flattened forward vector is almost
                // zero, so world forward is used instead of normalizing a near-zero vector.
                facing = facing.sqrMagnitude < 0.001f ? Vector3.forward : facing.normalized;
                // A vertical plane through the base point, facing the camera horizontally, lets
                // vertical mouse movement map to a height.
                Plane pair = new(facing, floor);
                if (pair.Raycast(ray, out float dist) && dist < 5000f)
                {
                    // Example: the ray hits the plane at y = 17.6 with the floor at 3, so
                    // Round(14.6) = 15 m, clamped to 2–600. A miss, or a hit 5000 or more away,
                    // keeps the previous height.
                    HazardDrawHeight = Mathf.Clamp(Mathf.Round(ray.GetPoint(dist).y - floor.y), 2f, 600f);
                }
                if (pressed)
                {
                    // pressed does not depend on _dragging, so the fresh click in stage 2 still
                    // registers after stage 1 cleared the flag.
                    HazardDrawStage = 0;
                    CreateHazardBox(HazardDrawA, HazardDrawB, HazardDrawHeight);
                }
                break;
        }
    }

    /// <summary>
    /// Builds a HazardSpec from two corners and a height, appends it to the map, selects it,
    /// commits and rebuilds only that hazard. With no open map it does nothing; with an unknown
    /// catalog entry it reports the name and does nothing else.
    /// </summary>
    void CreateHazardBox(Vector3 a, Vector3 b, float height)
    {
        if (!EditorSession.HasMap)
        {
            return;
        }
        if (!HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry entry))
        {
            CmSayUnknownHazard();
            return;
        }
        // Width along x and depth along z are rounded to whole metres with a minimum of 2.
        // Example: corners at x 1.2 and 4.9 give Round(3.7) = 4.
        float plan = Mathf.Max(2f, Mathf.Round(Mathf.Abs(a.x - b.x)));
        float deep = Mathf.Max(2f, Mathf.Round(Mathf.Abs(a.z - b.z)));
        // The box bottom sits 1 m below the lower corner. Example: corners at y 0 and 2 with
        // height 10 give floor −1 and a centre at y 4.
        float floor = Mathf.Min(a.y, b.y) - 1f;
        Vector3 center = new((a.x + b.x) * 0.5f, floor + height * 0.5f, (a.z + b.z) * 0.5f);
        // Gloom is positioned by the top of the box, not its center.
        Vector3 rising = entry.Kind == "gloom" ? new(center.x, floor + height, center.z) : center;
        PeakMap map = EditorSession.Map;
        float axelrotY = 0f;
        // For a wall, the longer side becomes the length and the depth is fixed at 2. A wall whose
        // long side runs along z is turned 90° about Y. Example: plan 3 and deep 12 become size 12
        // × height × 2 with a rotation of 90.
        if (entry.Kind == "wall")
        {
            float broad = Mathf.Max(plan, deep);
            axelrotY = plan >= deep ? 0f : 90f;
            plan = broad;
            deep = 2f;
        }
        // ActiveIn is the focused segment only for walls; every other kind gets −1.
        HazardSpec element = new()
        {
            Group = EditorSession.ActiveGroup,
            Ebene = EditorSession.ActiveEbene,
            Type = entry.Kind,
            Template = entry.Name,
            Pos = new[] { rising.x, rising.y, rising.z },
            Rot = new[] { 0f, axelrotY, 0f },
            Size = new[] { plan, height, deep },
            Segment = SegmentFocus.Focus,
            ActiveIn = entry.Kind == "wall" ? SegmentFocus.Focus : -1
        };
        // Teleports get their extra fields before ApplyPending runs and before the spec enters the
        // map.
        if (entry.Kind == "teleport")
        {
            ForgeTeleport.InitSpec(element);
        }
        // The return value of ApplyPending chooses between switching quietly to Select and the
        // summary message below.
        bool placeAndReturn = ApplyPending(element);
        map.Hazards.Add(element);
        // Add appended the spec at the end, so Count − 1 is its index for selecting and
        // rebuilding. Commit runs before RebuildOne.
        EditorSession.Select(ForgeTag.Kind.Hazard, map.Hazards.Count - 1);
        EditorSession.Commit();
        EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, map.Hazards.Count - 1));
        // A teleport leaves here to pick its target and keeps the current tool, skipping SetTool
        // below.
        if (entry.Kind == "teleport")
        {
            BeginTeleportTarget(map.Hazards.Count - 1);
            return;
        }
        if (placeAndReturn)
        {
            SetTool(Tool.Select);
        }
        else
        {
            string nameAusgabe = HazardCatalog.Display(entry.Name);
            // The message depends on the kind: zones and walls get instructions for the Inspector,
            // and every other kind gets a size summary.
            EditorSession.Say(entry.Kind == "zone" ? Loc.Tr($"Effektzone {plan:0} × {deep:0} m, {height:0} m hoch – im Inspektor Effekte hinzufügen.", $"Effect zone {plan:0} × {deep:0} m, {height:0} m high – add effects in the Inspector.")
                              : entry.Kind == "wall" ? Loc.Tr($"Sperrwand {plan:0} m lang, {height:0} m hoch – im Inspektor wählen, in welchem Segment sie sperrt.", $"Barrier wall {plan:0} m long, {height:0} m high – choose in the Inspector which segment it blocks.")
                              : Loc.Tr($"„{nameAusgabe}“ {plan:0} × {deep:0} m, {height:0} m hoch gesetzt.", $"Placed “{nameAusgabe}”: {plan:0} × {deep:0} m, {height:0} m high."), 4f, true);
            SetTool(Tool.Select);
        }
    }

    void CmSayUnknownHazard() => EditorSession.Say(Loc.Tr("„" + PlacingHazard + "“ gibt es nicht im Gefahren-Katalog.", "“" + HazardCatalog.Display(PlacingHazard) + "” is not in the hazard catalog."), 4f, true);

    internal bool ZoneDragging => _zoneDragging;
    /// <summary>
    /// Returns −1 whenever no zone drag is running, even if _zoneFace still holds an old value.
    /// </summary>
    internal int ZoneDragFace => _zoneDragging ? _zoneFace : -1;

    // While an axis drag runs, the frame captured at its start is kept
    internal Vector3 GizmoAxis(int i, Vector3 origin) => (AxisDrag >= 0 ? _axisFrame : AxisFrame(origin)) * Axes[i];

    /// <summary>
    /// Builds the rotation that turns world up into the up direction EditorCamera reports at the
    /// origin, so the gizmo axes tilt with it. An exact world-up result skips FromToRotation and
    /// returns identity.
    /// </summary>
    internal static Quaternion AxisFrame(Vector3 origin)
    {
        Vector3 target = EditorCamera.UpTargetAt(origin);
        return target == Vector3.up ? Quaternion.identity : Quaternion.FromToRotation(Vector3.up, target);
    }

    /// <summary>
    /// Null unless the Move tool is active and something is selected. Hover and axis drags both
    /// depend on this.
    /// </summary>
    internal Vector3? GizmoOrigin => Current != Tool.Move || !EditorSession.HasSelection ? null : EditorSession.SelectedPosition();

    /// <summary>
    /// Example: at 100 m from the camera the handle is 16 units long, clamped to 0.5–80, so the
    /// gizmo keeps a similar size on screen.
    /// </summary>
    internal float GizmoLength(Vector3 origin) => Mathf.Clamp(Vector3.Distance(Camera.transform.position, origin) * 0.16f, 0.5f, 80f);

    // Closest point on the given axis to the mouse ray, as a parameter along the axis (axis and ray are not parallel here)
    static float AxisT(Ray ray, Vector3 origin, Vector3 axis)
    {
        Vector3 delta = origin - ray.origin;
        float ad = Vector3.Dot(axis, ray.direction);
        // For unit vectors, den is the squared sine of the angle between axis and ray. Below 1e-4
        // (about 0.57°) they are treated as parallel and the parameter is 0.
        float den = 1f - ad * ad;
        if (den < 1e-4f)
        {
            return 0f;
        }
        float aw0 = Vector3.Dot(axis, delta);
        float bw0 = Vector3.Dot(ray.direction, delta);
        // Example: axis (1,0,0) at the origin and a ray from (3,5,−10) along (0,0,1) give delta
        // (−3,−5,10), ad 0, den 1, aw0 −3 and bw0 10, so t = 3: the point on the axis closest to
        // the ray is x = 3.
        return (ad * bw0 - aw0) / den;
    }

    // The axis whose handle end is nearest the mouse cursor on screen (within a few pixels), or -1
    void UpdateAxisHover()
    {
        // Reset each frame, so a handle stays highlighted only while the cursor is actually near
        // it.
        AxisHover = -1;
        if (_dragging || Current != Tool.Move || GizmoOrigin is not Vector3 origin)
        {
            return;
        }
        float length = GizmoLength(origin);
        Vector2 mouse = Mouse.current.position.ReadValue();
        Vector3 centre = Camera.Cam.WorldToScreenPoint(origin);
        // A negative z means the gizmo origin is behind the camera, so no screen position is
        // meaningful.
        if (centre.z < 0f)
        {
            return;
        }
        // reach starts at 14 px and shrinks to each better distance, so the axis nearest the
        // cursor wins.
        float reach = 14f;
        for (int i = 0; i < 3; i++)
        {
            Vector3 tip = Camera.Cam.WorldToScreenPoint(origin + GizmoAxis(i, origin) * length);
            if (tip.z < 0f)
            {
                continue;
            }
            Vector2 c = new(centre.x, centre.y), t = new(tip.x, tip.y);
            Vector2 axis = t - c;
            float len = axis.magnitude;
            if (len < 1f)
            {
                // An axis pointing almost straight at the camera collapses to under a pixel on
                // screen and can't be hovered.
                continue;
            }
            // u is the cursor's projected position along the screen-space arrow, from 0 at the
            // centre to 1 at the tip. Example: an arrow 100 px long with the cursor 60 px along it
            // gives u = 0.6.
            float u = Mathf.Clamp01(Vector2.Dot(mouse - c, axis) / (len * len));
            if (u < 0.35f)
            {
                continue;       // the middle of the arrow is clear for dragging
            }
            float dist = Vector2.Distance(mouse, c + axis * u);
            if (dist < reach)
            {
                reach = dist;
                AxisHover = i;
            }
        }
        if (AxisHover >= 0)
        {
            // The gizmo takes precedence over whatever the ray happens to pass through behind it
            HoverTag = null;
            EdgeHover = -1;
        }
    }

    /// <summary>
    /// Snapshots each selected item's position, Y rotation and scale, freezes the axis frame and
    /// records where along the axis the grab began. Called only when AxisHover ≥ 0, so AxisDrag
    /// indexes 0–2.
    /// </summary>
    void BeginAxisDrag(Ray ray)
    {
        if (GizmoOrigin is not Vector3 origin || !EditorSession.HasSelection)
        {
            return;
        }
        _dragging = true;
        AxisDrag = AxisHover;
        _dragStart.Clear();
        _dragStartRot.Clear();
        _dragStartScale.Clear();
        _dragStartTerrainRot.Clear();
        foreach (Sel sel in EditorSession.Selection)
        {
            // An item without its own position starts at the gizmo origin.
            _dragStart[sel] = EditorSession.PositionOf(sel) ?? origin;
            _dragStartRot[sel] = EditorSession.RotationOf(sel).y;
            _dragStartScale[sel] = EditorSession.ScaleOf(sel);
        }
        _dragStartHover = origin;
        // While AxisDrag ≥ 0, GizmoAxis reads this frozen frame, so the axis doesn't turn as the
        // selection moves under a changing up direction.
        _axisFrame = AxisFrame(origin);
        // DragAxis subtracts this baseline, so the grab itself causes no jump.
        _axisT0 = AxisT(ray, origin, GizmoAxis(AxisDrag, origin));
        char letter = "XYZ"[AxisDrag];
        EditorSession.Say(Loc.Tr($"Nur entlang {letter} verschieben · Strg = 1-m-Raster · Umschalt = fein", $"Moving along {letter} only · Ctrl = 1 m grid · Shift = fine"), 3f, false);
    }

    void DragAxis(Ray ray, bool grid, bool fine)
    {
        if (AxisDrag < 0)
        {
            return;
        }
        // The axis and parameter are measured against the start origin, the same line _axisT0 was
        // taken on, rather than the moving selection.
        Vector3 axis = GizmoAxis(AxisDrag, _dragStartHover);
        // Example: _axisT0 3 and a current parameter of 5.4 give a move of 2.4. Shift makes that
        // 0.48. Ctrl instead rounds 2.4 to 2 on X or Z, and on Y to Round(4.8) / 2 = 2.5.
        float move = AxisT(ray, _dragStartHover, axis) - _axisT0;
        if (fine)
        {
            move *= 0.2f;
        }
        if (grid)
        {
            move = AxisDrag == 1 ? Mathf.Round(move * 2f) / 2f : Mathf.Round(move);     // height steps half, the ground plane whole metres
        }
        // Every item moves by the same vector from its own start, so relative spacing is kept.
        // Items are set individually and then applied in one ApplyLive call.
        foreach (KeyValuePair<Sel, Vector3> it in _dragStart)
        {
            EditorSession.SetPosition(it.Key, it.Value + axis * move);
        }
        EditorSession.ApplyLive();
    }

    internal bool EdgeDragging => _edgeDragging;

    internal static int GroundMask => ForgeMasks.TerrainMap;

    /// <summary>
    /// The finally block closes both measurements even when UpdateInner returns early or throws.
    /// </summary>
    void Update()
    {
        long i0 = DebugFrames.Begin();
        long m0 = DebugFrames.BeginMem();
        try { UpdateInner(); }
        finally { DebugFrames.End("EditorTools.Update", i0); DebugFrames.EndMem("EditorTools.Update", m0); }
    }

    void UpdateInner()
    {
        Mouse mouse = Mouse.current;
        Keyboard keyboard = Keyboard.current;
        // Without a mouse, a keyboard or a camera, the whole frame is skipped, including the
        // previews.
        if (mouse == null || keyboard == null || Camera == null)
        {
            return;
        }
        // The previews are drawn before any early return, so they keep drawing while the panel, a
        // text field or a dialog has input.
        RockScatterPreview.Draw(this);
        StackPaintPreview.Draw(this);
        if (Airport.WorkshopPanel.IsOpen)
        {
            _workshopWasOpen = true;
            return;
        }
        if (_workshopWasOpen)
        {
            _workshopWasOpen = false;
            // The click that closed the window is logically still "pressed" – otherwise moving the mouse marks the map (drag)
            if (mouse.leftButton.isPressed)
            {
                _swallowClick = true;
            }
        }
        // Once set, all tools stay idle until the left button is up, so the button that was
        // already down can't start a drag.
        if (_swallowClick)
        {
            if (!mouse.leftButton.isPressed)
            {
                _swallowClick = false;
            }
            return;
        }
        // _saveAtFrame is 0 when no save is pending. Example: Ctrl+S in a text field at frame 100
        // saves at frame 103.
        if (_saveAtFrame > 0 && Time.frameCount >= _saveAtFrame)
        {
            _saveAtFrame = 0;
            EditorSession.Save();
        }

        Vector2 screen = mouse.position.ReadValue();
        bool mouseOver = EditorUi.IsOverPanel(screen);

        // While a field has focus, hotkeys, help and all tools are skipped, so typing never
        // triggers editor shortcuts.
        if (EditorUi.TextFieldFocused)
        {
            // Ctrl+S releases the field first and saves a few frames later, once its value is written
            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.sKey.wasPressedThisFrame)
            {
                EditorUi.UnfocusRequested = true;
                _saveAtFrame = Time.frameCount + 3;
                return;
            }
            // A click into the map releases the field; while a field has focus the tools stay idle
            if (mouse.leftButton.wasPressedThisFrame && !mouseOver)
            {
                EditorUi.UnfocusRequested = true;
            }
            return;
        }

        if (EditorUi.QuitDialogOpen)
        {
            return;
        }

        // Help toggles before the modal check, so H works with a modal open but not with the quit
        // dialog or a focused field.
        if (keyboard.hKey.wasPressedThisFrame)
        {
            EditorUi.ToggleHelp();
        }

        if (EditorUi.ModalOpen)
        {
            return;
        }

        // One ray is built and shared by every hover update, drag and tool this frame.
        Ray ray = Camera.Cam.ScreenPointToRay(screen);

        // Hover updates run only when the cursor is off the panels. Prim, ring and align hover are
        // cleared over a panel; axis and centre hover are left as they are.
        UpdateHover(ray, mouseOver);
        if (!mouseOver)
        {
            UpdateAxisHover();
        }
        if (!mouseOver)
        {
            UpdateCenterHover();
        }
        if (!mouseOver)
        {
            UpdatePrimHover();
        }
        else
        {
            PrimFaceHover = -1;
        }
        if (!mouseOver)
        {
            UpdateRingHover();
        }
        else
        {
            RingHover = -1;
        }
        if (!mouseOver)
        {
            UpdateAlignHover();
        }
        else
        {
            AlignHover = -1;
        }
        Hotkeys(keyboard, mouse, mouseOver);
        DrawGhost();

        // pressed ignores clicks on panels. held and released require a drag this component
        // started, so a release that began on a panel is ignored.
        bool pressed = mouse.leftButton.wasPressedThisFrame && !mouseOver;
        bool held = mouse.leftButton.isPressed && _dragging;
        bool released = mouse.leftButton.wasReleasedThisFrame && _dragging;
        bool alt = keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed;
        bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
        bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        // A running edge, box or zone drag takes all input until it ends. These drags get the raw
        // release flag, which is not gated by _dragging.
        if (_edgeDragging)
        {
            UpdateEdgeDrag(ray, mouse.leftButton.wasReleasedThisFrame, shift);
            return;
        }
        if (_boxDragging)
        {
            UpdateBoxDrag(ray, mouse.leftButton.wasReleasedThisFrame);
            return;
        }
        if (_zoneDragging)
        {
            UpdateZoneDrag(ray, mouse.leftButton.wasReleasedThisFrame, ctrl, shift);
            return;
        }
        // Priority order for a fresh click: zone face, ring handle, primitive face, scatter box
        // face, centre handle, and only then the current tool.
        if (pressed && ZoneFaceHover >= 0 && BeginZoneDrag(ray))
        {
            return;
        }
        // Ring handles
        if (_ringDragging)
        {
            UpdateRingDrag(ray, screen, mouse.leftButton.wasReleasedThisFrame, ctrl);
            return;
        }
        if (pressed && RingHover >= 0 && BeginRingDrag(ray, screen))
        {
            return;
        }
        // Primitive parameters by their own faces
        if (_primDragging)
        {
            UpdatePrimDrag(ray, mouse.leftButton.wasReleasedThisFrame, ctrl, shift);
            return;
        }
        if (pressed && PrimFaceHover >= 0 && BeginPrimDrag(ray))
        {
            return;
        }
        // A face of the selected scatter box: dragged along its own axis
        if (pressed && BoxFaceHover >= 0 && EditorSession.SelectedKind == ForgeTag.Kind.Scatter)
        {
            // The scatter's size, centre, height and ray length are snapshotted together with the
            // grab parameter on the face axis, so the box drag measures against the values at the
            // moment of grabbing.
            ScatterSpec spec = EditorSession.Map.Scatters[EditorSession.SelectedIndex];
            Bounds scatterBounds = BoxOf(spec);
            _boxFace = BoxFaceHover;
            _boxStart = AlongAxis(ray, BoxFaces(scatterBounds)[_boxFace], BoxAxes[_boxFace]);
            _boxSpec = new[] { spec.Size[0], spec.Size[1], spec.Center[0], spec.Center[1], spec.Center[2], spec.HeightAboveCenter, spec.RayLength };
            _boxDragging = true;
            return;
        }
        // A grab that started on the center handle moves freely until the button is released
        if (_handleDrag)
        {
            if (held)
            {
                DragMove(ray, screen, alt, ctrl, shift);
            }
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                _handleDrag = false;
                EndDrag();
            }
            return;
        }
        // The center handle takes precedence over whatever lies beneath it
        if (pressed && CenterHover && (Current == Tool.Select || Current == Tool.Move) && HoverPoint.HasValue)
        {
            // The handle drag is marked only if BeginDrag actually started a drag; otherwise the
            // click falls through to the tool.
            BeginDrag(screen);
            if (_dragging)
            {
                _handleDrag = true;
                return;
            }
        }
        switch (Current)
        {
            case Tool.Select:
                // An edge handle under the cursor beats picking.
                if (pressed && EdgeHover >= 0)
                {
                    BeginEdgeDrag();
                    break;
                }
                if (pressed)
                {
                    Pick(shift);
                }
                break;
            case Tool.Place:
                if (pressed && HoverPoint.HasValue)
                {
                    Place(HoverPoint.Value, shift);
                }
                break;
            case Tool.Move:
                // Carry mode: each frame the selection follows the ground point, and the next
                // click drops it with a single commit.
                if (Carry && EditorSession.HasSelection && HoverPoint.HasValue)
                {
                    // The selection follows the mouse on the ground, original offsets kept – one commit on drop
                    if (!_carryAnchored)
                    {
                        // Offsets are captured once per carry. Example: items at (10,0,0) and
                        // (12,0,0) with a selected position of (11,0,0) get offsets (−1,0,0) and
                        // (1,0,0). With the cursor at (50,2,7) they move to (49,2,7) and (51,2,7).
                        _carryOffsets.Clear();
                        Vector3 origin = EditorSession.SelectedPosition() ?? HoverPoint.Value;
                        foreach (Sel sel in EditorSession.Selection)
                        {
                            _carryOffsets[sel] = (EditorSession.PositionOf(sel) ?? origin) - origin;
                        }
                        _carryAnchored = true;
                    }
                    foreach (KeyValuePair<Sel, Vector3> it in _carryOffsets)
                    {
                        EditorSession.SetPosition(it.Key, HoverPoint.Value + it.Value);
                    }
                    EditorSession.ApplyLive();
                    if (pressed)
                    {
                        _carryAnchored = false;
                        Carry = false;
                        EditorSession.CommitAndRebuild();
                        EditorSession.Say(Loc.Tr("Abgesetzt.", "Dropped."), 2f, true);
                    }
                }
                else
                {
                    // Clearing the anchor makes the next carry capture fresh offsets.
                    _carryAnchored = false;
                    if (pressed && AxisHover >= 0)
                    {
                        BeginAxisDrag(ray);
                        break;
                    }
                    if (pressed && EdgeHover >= 0)
                    {
                        BeginEdgeDrag();
                        break;
                    }
                    if (pressed)
                    {
                        BeginDrag(screen);
                    }
                    // A grab on an axis handle is held to that axis; any other grab moves freely.
                    if (held && AxisDrag >= 0)
                    {
                        DragAxis(ray, ctrl, shift);
                    }
                    else if (held)
                    {
                        DragMove(ray, screen, alt, ctrl, shift);
                    }
                    if (released)
                    {
                        EndDrag();
                        // Resetting AxisDrag makes GizmoAxis use the live frame again.
                        AxisDrag = -1;
                    }
                }
                break;
            case Tool.Rotate:
                if (pressed)
                {
                    BeginDrag(screen);
                }
                if (held)
                {
                    DragRotate(screen, ctrl, shift);
                }
                if (released)
                {
                    EndDrag();
                }
                break;
            case Tool.Scale:
                if (pressed)
                {
                    BeginDrag(screen);
                }
                if (held)
                {
                    DragScale(screen, ctrl, shift);
                }
                if (released)
                {
                    EndDrag();
                }
                break;
            case Tool.Sculpt:
                // A rock stroke starts only on the ground, with a rock mesh found under the ray.
                if (pressed && HoverPoint.HasValue && HoverOnGround && SculptRockUnderCursor(ray))
                {
                    // A rock mesh under the cursor takes the stroke: carve into the rock's own grid
                    LastRay = ray;
                    StartSculptOnRock(shift);
                }
                else if (_sculptRock)
                {
                    // A rock stroke continues across held frames wherever the cursor wanders off the rock
                    LastRay = ray;
                    UpdateRockBrush(false, held, released, shift);
                    // The rock stroke ends on release, or as soon as no stroke object remains.
                    if (released || _stroke == null)
                    {
                        _sculptRock = false;
                    }
                }
                else
                {
                    if (pressed && HoverPoint.HasValue && HoverOnGround && TargetTerrainUnderCursor(ray))
                    {
                        _dragging = true;
                        // The hover height is recorded in _sculptGo's local space when the stroke
                        // begins.
                        _flattenLocal = _sculptGo.transform.InverseTransformPoint(HoverPoint.Value).y;
                    }
                    if (held && HoverPoint.HasValue)
                    {
                        // Frame time is passed unscaled, so Time.timeScale doesn't change it.
                        Sculpt(HoverPoint.Value, Time.unscaledDeltaTime, shift);
                    }
                    if (released)
                    {
                        _dragging = false;
                        FinishSculpt();
                    }
                }
                break;
            case Tool.Draw:
                if (pressed && HoverPoint.HasValue)
                {
                    DrawStart = HoverPoint.Value;
                    _dragging = true;
                    CaptureDrawFrame(ray);
                }
                if (released && DrawStart.HasValue)
                {
                    _dragging = false;
                    // If the hover point is lost at release, the end equals the start.
                    FinishDraw(DrawStart.Value, HoverPoint ?? DrawStart.Value);
                    DrawStart = null;
                    AreaPoints.Clear();
                }
                break;
            case Tool.DrawArea:
                if (DragShape)                              // circle / rectangle: drag instead of clicking points
                {
                    UpdateAreaDrag(ray, pressed, released);
                }
                else if (pressed && HoverPoint.HasValue)
                {
                    // The draw frame is captured only at the first corner, so every corner of one
                    // area uses the same frame.
                    if (AreaPoints.Count == 0)
                    {
                        CaptureDrawFrame(ray);
                    }
                    AreaPoints.Add(HoverPoint.Value);
                    int n = AreaPoints.Count;
                    // Below three corners the message asks for more; from three on it says the
                    // area can be closed.
                    EditorSession.Say(n < 3
                        ? (n == 1 ? Loc.Tr("1 Ecke – mindestens drei, dann Enter oder Rechtsklick.", "1 corner – set at least three, then press Enter or right-click.") : Loc.Tr($"{n} Ecken – mindestens drei, dann Enter oder Rechtsklick.", $"{n} corners – set at least three, then press Enter or right-click."))
                        : Loc.Tr($"{n} Ecken – Enter oder Rechtsklick schließt die Fläche.", $"{n} corners – Enter or right-click closes the area."), 2f, true);
                }
                break;
            case Tool.DrawTerrain:
                if (Shape == DrawShape.Plot)
                {
                    UpdateTerrainDraw(ray, pressed, held, released);
                }
                else
                {
                    UpdateShapedTerrainDraw(ray, pressed, held, released);
                }
                break;
            case Tool.DrawHazard:
                // Walls always go through the plan-and-height state machine, whatever shape is
                // chosen.
                if (Shape == DrawShape.Plot || HazardIsWall)
                {
                    UpdateHazardDraw(ray, pressed, held, released);
                }
                else
                {
                    UpdateShapedHazardDraw(ray, pressed, held, released);
                }
                break;
            case Tool.Dock:
                UpdateDock(screen, pressed);
                break;
            case Tool.RockMass:
            case Tool.Drill:
            case Tool.RockRoom:
                UpdateRockTools(ray, pressed);
                break;
            case Tool.RockBrush:
                LastRay = ray;
                UpdateRockBrush(pressed, held, released, shift);
                break;
            case Tool.Align:
                if (pressed)
                {
                    AlignClick(shift);
                }
                break;
            case Tool.ScatterPaint:
                UpdateScatterPaint(ray, pressed, released, shift);
                break;
            case Tool.TornadoArea:
                UpdateTornadoCorners(pressed);
                break;
        }
    }

    // "Glue" – pick a terrain piece first, then the edge to dock against.
    internal void BeginDock()
    {
        // Docking needs a selected terrain piece and at least one other piece to dock against.
        if (EditorSession.SelectedKind != ForgeTag.Kind.Terrain)
        {
            EditorSession.Say(Loc.Tr("Andocken: erst ein Geländestück auswählen.", "Dock: select a terrain piece first."), 3f, true);
            return;
        }
        if (EditorSession.Map.Terrain.Count < 2)
        {
            EditorSession.Say(Loc.Tr("Andocken: es gibt kein zweites Geländestück.", "Dock: there is no second terrain piece."), 3f, true);
            return;
        }
        SetTool(Tool.Dock);
    }

    /// <summary>
    /// Runs every frame while docking is active. It recomputes which edge of another piece the
    /// cursor is on and docks on click. If the selection stops being a terrain piece, it returns to
    /// Select.
    /// </summary>
    void UpdateDock(Vector2 screen, bool pressed)
    {
        DockHoverPiece = -1;
        DockHoverEdge = -1;
        PeakMap map = EditorSession.Map;
        int i = EditorSession.SelectedIndex;
        if (EditorSession.SelectedKind != ForgeTag.Kind.Terrain || i < 0)
        {
            SetTool(Tool.Select);
            return;
        }

        // Every edge of every other piece is a candidate – the screen decides which one the cursor is on
        const float hitReach = 24f;                         // pixels from an edge that still count as "on" it
        // The closest edge within 24 px wins; ties keep the first one found.
        float bestReach = hitReach;
        Vector2 point = new(screen.x, screen.y);
        for (int k = 0; k < map.Terrain.Count; k++)
        {
            if (k == i)
            {
                continue;
            }
            TerrainDock.Edge[] edges = TerrainDock.EdgesOf(map.Terrain[k]);
            for (int e = 0; e < edges.Length; e++)
            {
                // Edge endpoints are the centre plus and minus the direction times the half
                // length.
                Vector3 l = edges[e].Center - edges[e].Direction * edges[e].HalfLength;
                Vector3 r = edges[e].Center + edges[e].Direction * edges[e].HalfLength;
                Vector3 screenA = Camera.Cam.WorldToScreenPoint(l);
                Vector3 screenB = Camera.Cam.WorldToScreenPoint(r);
                // An edge with either end behind the camera is skipped rather than projected to a
                // wrong screen position.
                if (screenA.z < 0 || screenB.z < 0)
                {
                    continue;
                }
                float dist = DistanceToSegment(point, new Vector2(screenA.x, screenA.y), new Vector2(screenB.x, screenB.y));
                if (dist < bestReach)
                {
                    bestReach = dist;
                    DockHoverPiece = k;
                    DockHoverEdge = e;
                }
            }
        }

        if (pressed && DockHoverPiece >= 0)
        {
            // On success, the piece's origin and rotation are replaced. A failed dock still
            // returns to Select, without a message.
            if (TerrainDock.DockToEdge(map, i, DockHoverPiece, DockHoverEdge, out Vector3 origin, out float[] rot))
            {
                TerrainSpec piece = map.Terrain[i];
                piece.Origin = new[] { origin.x, origin.y, origin.z };
                piece.Rot = rot;
                EditorSession.ApplyLive();
                EditorSession.CommitAndRebuild();
                // Stitching can change the piece after the first commit, so it commits again and
                // refreshes only that mesh.
                if (StitchSelectedFromNeighbors())
                {
                    EditorSession.Commit();                     // stitching changes the piece again
                    EditorSession.RefreshTerrainMesh(i);
                }
                string neighbor = map.Terrain[DockHoverPiece].Id;
                EditorSession.Say(Loc.Tr("„" + piece.Id + "“ an „" + neighbor + "“ angedockt.", "Docked “" + piece.Id + "” to “" + neighbor + "”."), 3f, true);
            }
            SetTool(Tool.Select);
        }
    }

    // How far the cursor is from a segment, screen-space
    static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        // Example: p (5,5) and a segment from (0,0) to (10,0) give t = 0.5, closest point (5,0)
        // and distance 5. A segment shorter than about 0.03 px measures to a.
        Vector2 ab = b - a;
        float len = ab.sqrMagnitude;
        float t = len < 1e-3f ? 0f : Mathf.Clamp01(Vector2.Dot(p - a, ab) / len);
        return Vector2.Distance(p, a + ab * t);
    }
}
