/*
 * Works out each frame where the editor cursor points in the world, and turns keyboard and mouse
 * input into editor commands. UpdateHover casts the mouse ray against the ground layers and
 * chooses among a carried point, the work plane, a real surface hit and a fallback plane. It
 * stores the last good height and point in _fallbackY and _fallbackPoint so that frames with no
 * hit still get a point, then finds tags and screen-space handles near the cursor. Hotkeys handles
 * Ctrl shortcuts first, then a right-click finish for free outlines, then plain keys, and reads
 * the HoverPoint that UpdateHover sets. HistoryReady holds back undo and redo during drags and
 * commits a pending wheel edit, which Hotkeys also commits once the wheel has been idle.
 */
using System;
using System.Linq;
using LorviNex.Build;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor
{
    /// <summary>
    /// The editing tools: selecting, moving, rotating, scaling and drawing ground.
    /// </summary>
    internal sealed partial class EditorTools : MonoBehaviour
    {
        // =====================================================================
        // Hover
        // =====================================================================
        private void UpdateHover(Ray ray, bool overUi)
        {
            // Cleared first so that every early return below leaves no tag from an earlier frame;
            // only later steps set it again.
            HoverTag = null;
            // The cursor is over the UI, so no world point is reported and none of the hover steps
            // below run.
            if (overUi)
            {
                HoverPoint = null;
                HoverOnGround = false;
                return;
            }

            // The initial floor level: a metre below the player, snapped to half metres.
            if (!_fallbackKnown)
            {
                // Until a local character exists, the fallback stays unknown and this is tried
                // again on each frame.
                if (Character.localCharacter != null)
                {
                    // Example: a centre at y 3.3 gives (2.3 × 2) = 4.6, which rounds to 5 and
                    // halves to 2.5.
                    _fallbackY = Mathf.Round((Character.localCharacter.Center.y - 1f) * 2f) / 2f;
                    _fallbackKnown = true;
                }
            }

            // Terrain and map layers only; triggers are ignored.
            int n = Physics.RaycastNonAlloc(ray, Hits, 5000f, GroundMask, QueryTriggerInteraction.Ignore);
            // -1 means no usable hit has been found yet.
            int bestHit = -1;

            // The nearest hit, not merely the first. While dragging (except with the rock brush and
            // the sculpt tool) the selection itself is skipped, so it does not catch its own surface.
            for (int i = 0; i < n; i++)
            {
                if (_dragging && Current != Tool.RockBrush && Current != Tool.Sculpt)
                {
                    // The tag may sit on the collider's object or on any of its ancestors.
                    var hoverTag = Hits[i].collider.GetComponentInParent<ForgeTag>();
                    if (hoverTag != null && EditorSession.IsSelected(hoverTag)) continue;
                }

                // RaycastNonAlloc does not return hits in distance order, so every entry is
                // compared by distance.
                if (bestHit < 0 || Hits[i].distance < Hits[bestHit].distance) bestHit = i;
            }

            bool hit = bestHit >= 0;
            // The default value is only read when hit is true.
            RaycastHit hitInfo = hit ? Hits[bestHit] : default;

            // The sculpt tool also hits the surfaces of models. While a sculpted object is dragged
            // and none of them is hit, there is no hover point.
            if (Current == Tool.Sculpt && !_sculptRock)
            {
                // A hit on a model surface replaces the ground hit whatever their distances, and
                // its collider is later used to pick HoverTag.
                int paintHit = SculptSurfaceHit(ray);
                if (paintHit >= 0)
                {
                    hitInfo = PaintHits[paintHit];
                    hit = true;
                }
                else if (_dragging && _sculptGo != null)
                {
                    // Returning here also leaves HoverTag null, so nothing is picked while the
                    // dragged object has no surface under the cursor.
                    HoverPoint = null;
                    HoverOnGround = false;
                    HoverOnPlane = false;
                    return;
                }
            }

            // Reset before the branches; only the work-plane branch sets it again.
            HoverOnPlane = false;

            // Carry mode: the cursor follows the ray at a fixed distance.
            if (Carry && (Current == Tool.Place || Current == Tool.Move))
            {
                // The fallback is updated as well, so once carry mode ends, the fallback plane
                // starts at the carried height.
                HoverPoint = ray.origin + ray.direction * CarryDistance;
                // There is no surface here, so the normal comes from ForgeUp at that point.
                HoverNormal = ForgeUp.At(HoverPoint.Value);
                HoverOnGround = false;
                _fallbackY = HoverPoint.Value.y;
                _fallbackPoint = HoverPoint.Value;
                _fallbackKnown = true;
                return;
            }

            // The work plane: a level surface the cursor can always be projected onto. Not while
            // the sculpt tool is dragging.
            Vector3? planePoint = null;
            // The work plane only exists while WorkPlaneY has a value.
            if (WorkPlaneY.HasValue && !(Current == Tool.Sculpt && _dragging))
            {
                // A level plane through height WorkPlaneY; x and z of the point do not matter.
                var plane = new Plane(Vector3.up, new Vector3(0f, WorkPlaneY.Value, 0f));
                // A ray almost parallel to the plane would otherwise glide off into infinity.
                if (plane.Raycast(ray, out float planeEnter) && planeEnter < 5000f)
                    planePoint = ray.origin + ray.direction * planeEnter;
            }

            // The nearer of the two wins: the work plane, unless the real hit lies in front of it.
            if (planePoint != null && (!hit || hitInfo.distance > Vector3.Distance(ray.origin, planePoint.Value)))
            {
                // The ray direction is normalized, so hitInfo.distance and the plane distance are
                // comparable. Example: plane at 12 m and ground at 20 m means the plane wins;
                // ground at 8 m means the hit wins. The fallback point is cleared, so a later miss
                // uses a flat plane at this height.
                HoverPoint = planePoint;
                HoverNormal = Vector3.up;
                HoverOnGround = false;
                HoverOnPlane = true;
                _fallbackY = WorkPlaneY.Value;
                _fallbackPoint = null;
                _fallbackKnown = true;
            }
            else if (hit)
            {
                // A real surface hit; its point and normal are used as they are.
                HoverPoint = hitInfo.point;
                HoverNormal = hitInfo.normal;
                // A face seen from behind: turn the normal towards the camera.
                if (Vector3.Dot(HoverNormal, ray.direction) > 0f) HoverNormal = -HoverNormal;
                // Only this branch reports the cursor as being on the ground.
                HoverOnGround = true;
                // Remembered so that a later frame without a hit projects onto a plane through
                // this point.
                _fallbackY = hitInfo.point.y;
                _fallbackPoint = hitInfo.point;
                _fallbackKnown = true;
                // Only the sculpt tool picks its figures by this ray.
                if (Current == Tool.Sculpt)
                    HoverTag = hitInfo.collider.GetComponentInParent<ForgeTag>();
            }
            else if (!HoverOnPlane)
            {
                // If the last point lies in a ForgeUp field, the fallback plane goes through that
                // point with GravityAt as its normal; otherwise it is level at _fallbackY.
                bool field = _fallbackPoint.HasValue && ForgeUp.InField(_fallbackPoint.Value);
                var plane = field
                    ? new Plane(ForgeUp.GravityAt(_fallbackPoint.Value), _fallbackPoint.Value)
                    : new Plane(Vector3.up, new Vector3(0f, _fallbackY, 0f));

                // Raycast fails when the ray is parallel to the plane or points away from it. The
                // 5000 limit matches the range of the physics cast.
                if (plane.Raycast(ray, out float enter) && enter < 5000f)
                {
                    HoverPoint = ray.GetPoint(enter);
                    HoverOnGround = false;
                }
                else
                {
                    // No plane hit either, so the cursor has no world point this frame.
                    HoverPoint = null;
                    HoverOnGround = false;
                }
                // The normal follows the field only when there is both a field and a point;
                // otherwise it is straight up.
                HoverNormal = field && HoverPoint.HasValue ? ForgeUp.At(HoverPoint.Value) : Vector3.up;
            }

            // The tag belonging to what is under the cursor itself, only while nothing is grabbed.
            if (!_dragging && (Current == Tool.Select || Current == Tool.Move || Current == Tool.Rotate
                || Current == Tool.Scale || Current == Tool.Align))
                HoverTag = PickTag(ray);

            // The edge of the selected terrain nearest the cursor, by screen distance. Only while
            // nothing is grabbed.
            EdgeHover = -1;
            // Terrain edges can only be picked while a single terrain item is selected and its
            // index is inside the terrain list.
            if (!_dragging && (Current == Tool.Select || Current == Tool.Move)
                && EditorSession.SelectedKind == ForgeTag.Kind.Terrain
                && EditorSession.SelectedIndex < EditorSession.Map.Terrain.Count)
            {
                var edges = TerrainDock.EdgesOf(EditorSession.Map.Terrain[EditorSession.SelectedIndex]);
                // Screen-space mouse position in pixels, the same space as WorldToScreenPoint.
                var mouse = Mouse.current.position.ReadValue();
                // The pick radius is 16 pixels. Because the test is strict, an edge exactly 16 px
                // away is not picked, and the nearest edge inside the radius wins.
                float best = 16f;
                for (int e = 0; e < edges.Length; e++)
                {
                    Vector3 screen = Camera.Cam.WorldToScreenPoint(edges[e].Center);
                    // A negative z means the point lies behind the camera, where its projected x
                    // and y are meaningless, so it is skipped.
                    if (screen.z < 0f) continue;
                    float d = Vector2.Distance(mouse, new Vector2(screen.x, screen.y));
                    // The best distance shrinks as closer edges are found, so the loop ends with
                    // the nearest one.
                    if (d < best) { best = d; EdgeHover = e; }
                }
                // A picked edge is not a prop.
                if (EdgeHover >= 0) HoverTag = null;
            }

            // Handle points of the selected effect region, checked by screen distance.
            ZoneFaceHover = -1;
            // Zone handles need exactly one selected item that is an effect zone, and no drag of
            // either kind running.
            if (!_dragging && !_zoneDragging
                && (Current == Tool.Select || Current == Tool.Move || Current == Tool.Scale)
                && EditorSession.Selection.Count == 1 && EditorSession.IsEffectZone(EditorSession.Selection[0]))
            {
                // The second output of ZoneFaces is not needed here and is discarded.
                Vector3[] faces = ZoneFaces(EditorSession.Map.Hazards[EditorSession.Selection[0].Index], out _);
                var mouse = Mouse.current.position.ReadValue();
                float best = 16f;
                for (int f = 0; f < faces.Length; f++)
                {
                    Vector3 screen = Camera.Cam.WorldToScreenPoint(faces[f]);
                    if (screen.z < 0f) continue;
                    float d = Vector2.Distance(mouse, new Vector2(screen.x, screen.y));
                    if (d < best) { best = d; ZoneFaceHover = f; }
                }
                // A zone handle outranks both the prop under the cursor and the centre handle.
                if (ZoneFaceHover >= 0) { HoverTag = null; CenterHover = false; }
            }

            // Handle points of the selected scatter's box, checked by screen distance.
            BoxFaceHover = -1;
            // Box handles are only looked for while ScatterBoxActive is set and a scatter is
            // selected with an index inside the scatter list.
            if (ScatterBoxActive && !_dragging && !_boxDragging
                && (Current == Tool.Select || Current == Tool.Move)
                && EditorSession.SelectedKind == ForgeTag.Kind.Scatter
                && EditorSession.SelectedIndex < EditorSession.Map.Scatters.Count)
            {
                // The same 16-pixel nearest-handle search, over the faces of the selected
                // scatter's box.
                Vector3[] faces = BoxFaces(BoxOf(EditorSession.Map.Scatters[EditorSession.SelectedIndex]));
                var mouse = Mouse.current.position.ReadValue();
                float best = 16f;
                for (int f = 0; f < faces.Length; f++)
                {
                    Vector3 screen = Camera.Cam.WorldToScreenPoint(faces[f]);
                    if (screen.z < 0f) continue;
                    float d = Vector2.Distance(mouse, new Vector2(screen.x, screen.y));
                    if (d < best) { best = d; BoxFaceHover = f; }
                }
                // A picked box handle takes the place of the prop hover.
                if (BoxFaceHover >= 0) HoverTag = null;
            }
        }

        // =====================================================================
        // Hotkeys
        // =====================================================================

        // Undo and redo wait until no drag is running; a pending wheel edit is committed first.
        private bool HistoryReady()
        {
            // If any kind of drag is running, the request is refused, and the Undo or Redo key
            // press is simply dropped rather than queued.
            if (_dragging || _boxDragging || _zoneDragging || _primDragging || _ringDragging || _edgeDragging || _handleDrag)
                return false;

            // A value above zero means a wheel edit is still waiting to be committed.
            if (_wheelCommitAt > 0f)
            {
                _wheelCommitAt = 0f;
                // The wheel edit is committed first, so that it is already in the session when
                // Undo or Redo runs.
                EditorSession.CommitAndRebuild(false);
            }
            return true;
        }

        private void Hotkeys(Keyboard keyboard, Mouse mouse, bool overUi)
        {
            // Either Ctrl key counts.
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;

            // Each Ctrl shortcut returns, so only one of them fires per frame and none of the
            // plain-key handling below runs.
            if (ctrl && keyboard.zKey.wasPressedThisFrame)
            {
                if (HistoryReady()) EditorSession.Undo();
                return;
            }
            if (ctrl && keyboard.yKey.wasPressedThisFrame)
            {
                if (HistoryReady()) EditorSession.Redo();
                return;
            }
            if (ctrl && keyboard.sKey.wasPressedThisFrame)
            {
                EditorSession.Save();
                return;
            }
            if (ctrl && keyboard.dKey.wasPressedThisFrame)
            {
                EditorSession.DuplicateSelected();
                return;
            }
            if (ctrl && keyboard.cKey.wasPressedThisFrame)
            {
                EditorSession.CopySelected();
                return;
            }
            if (ctrl && keyboard.vKey.wasPressedThisFrame)
            {
                // Pasting needs a point in the world; without a hover point the key does nothing.
                if (HoverPoint.HasValue) EditorSession.PasteAt(HoverPoint.Value);
                return;
            }
            if (ctrl && keyboard.aKey.wasPressedThisFrame)
            {
                // With nothing selected, SelectedKind is null and the selection falls back to
                // props.
                EditorSession.SelectAll(EditorSession.SelectedKind ?? ForgeTag.Kind.Prop);
                int count = EditorSession.Selection.Count;
                // The message shows the new selection count in both languages through Loc.Tr and
                // stays for 2 seconds.
                EditorSession.Say(Loc.Tr(string.Format("{0} ausgewählt.", count), string.Format("{0} selected.", count)), 2f, true);
                return;
            }

            // A short right click without moving finishes a free outline.
            bool freeDraw = Shape == DrawShape.Free
                && (Current == Tool.DrawArea
                    || (Current == Tool.DrawTerrain && TerrainDrawStage == 1)
                    || (Current == Tool.DrawHazard && HazardDrawStage == 1));

            // The press is only armed in a free-draw state and outside the UI; the release below
            // is checked whatever the state is by then.
            if (freeDraw && mouse.rightButton.wasPressedThisFrame && !overUi)
            {
                _rmbDown = mouse.position.ReadValue();
                _rmbTravel = 0f;
                _rmbArmed = true;
            }
            else if (_rmbArmed && mouse.rightButton.isPressed)
            {
                // Adds up the whole path the mouse travels, so moving away and back still counts
                // as movement.
                _rmbTravel += mouse.delta.ReadValue().magnitude;
            }

            if (_rmbArmed && mouse.rightButton.wasReleasedThisFrame)
            {
                _rmbArmed = false;
                // It counts as a click only if the total travel is under 4 px and the net offset
                // is under 4 px (squared under 16). Example: 3 px of wiggle ending 2 px away is a
                // click; 5 px of travel is not.
                bool click = _rmbTravel < 4f && (mouse.position.ReadValue() - _rmbDown).sqrMagnitude < 16f;
                // An area and a free zone need at least 3 points and a terrain outline at least 2;
                // with fewer points the click does nothing.
                if (click && Current == Tool.DrawArea && AreaPoints.Count >= 3)
                {
                    FinishArea();
                    return;
                }
                if (click && Current == Tool.DrawTerrain && AreaPoints.Count >= 2)
                {
                    FinishFreeOutline(false);
                    return;
                }
                if (click && Current == Tool.DrawHazard && AreaPoints.Count >= 3)
                {
                    FinishFreeZone();
                    return;
                }
            }

            // While the camera is being steered, no hotkeys.
            if (mouse.rightButton.isPressed || mouse.middleButton.isPressed) return;

            // The wheel is handled only while neither camera button is held, and it receives the
            // Ctrl state.
            Wheel(keyboard, mouse, overUi, ctrl);

            // With a selection, the work plane moves to its height, snapped to half metres.
            // Example: 3.74 becomes 7.48, rounds to 7 and halves to 3.5. Without a selection the
            // plane is toggled.
            if (ctrl && keyboard.nKey.wasPressedThisFrame)
            {
                Vector3? selected = EditorSession.SelectedPosition();
                if (selected.HasValue)
                {
                    WorkPlaneY = Mathf.Round(selected.Value.y * 2f) / 2f;
                    EditorSession.Say(Loc.Tr("Arbeitsebene auf Höhe der Auswahl: " + Num(WorkPlaneY.Value, "0.#") + " m",
                        "Work plane at selection height: " + Num(WorkPlaneY.Value, "0.#") + " m"), 3f, true);
                    return;
                }
                ToggleWorkPlane();
                return;
            }
            // Everything below is plain-key handling. Shift does not stop it, because Shift only
            // changes step sizes here.
            if (ctrl) return;

            // From here on nothing returns, so several keys pressed in the same frame each take
            // effect in order.
            if (keyboard.digit1Key.wasPressedThisFrame) SetTool(Tool.Select);
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.gKey.wasPressedThisFrame) SetTool(Tool.Move);
            if (keyboard.nKey.wasPressedThisFrame) ToggleWorkPlane();

            bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            if (keyboard.tKey.wasPressedThisFrame) ToggleCarry();
            // Page Up and Page Down move the carry distance in carry mode and the work plane
            // otherwise. Shift makes the step 5 or 10 instead of 1.
            if (keyboard.pageUpKey.wasPressedThisFrame)
            {
                if (Carry) ChangeCarryDistance(1f, shift ? 5f : 1f);
                else MoveWorkPlane(shift ? 10f : 1f);
            }
            if (keyboard.pageDownKey.wasPressedThisFrame)
            {
                if (Carry) ChangeCarryDistance(1f, shift ? -5f : -1f);
                else MoveWorkPlane(shift ? -10f : -1f);
            }

            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.rKey.wasPressedThisFrame) SetTool(Tool.Rotate);
            if (keyboard.digit4Key.wasPressedThisFrame) SetTool(Tool.Scale);
            // L switches the align tool on, or back to select if it is already on.
            if (keyboard.lKey.wasPressedThisFrame) SetTool(Current == Tool.Align ? Tool.Select : Tool.Align);
            // Digits 5, 6, 7 and 9 each start a terrain drawing of a different kind.
            if (keyboard.digit5Key.wasPressedThisFrame) BeginTerrainDraw(TerrainKind.Floor);
            if (keyboard.digit6Key.wasPressedThisFrame) BeginTerrainDraw(TerrainKind.Wall);
            if (keyboard.digit7Key.wasPressedThisFrame) BeginTerrainDraw(TerrainKind.Ceiling);
            if (keyboard.digit9Key.wasPressedThisFrame) BeginTerrainDraw(TerrainKind.Room);
            if (keyboard.digit8Key.wasPressedThisFrame) SetTool(Tool.Draw);
            if (keyboard.digit0Key.wasPressedThisFrame) SetTool(Tool.DrawArea);

            // The view keys are looked up by index in UiPrefs, from 0 to 3.
            if (UiPrefs.ViewKeyPressed(keyboard, 0)) Camera?.SetView(EditorCamera.View.Frei);
            if (UiPrefs.ViewKeyPressed(keyboard, 1)) Camera?.SetView(EditorCamera.View.Oben);
            if (UiPrefs.ViewKeyPressed(keyboard, 2)) Camera?.SetView(EditorCamera.View.Vorne);
            if (UiPrefs.ViewKeyPressed(keyboard, 3)) Camera?.SetView(EditorCamera.View.Rechts);

            bool enter = keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;
            // Point editing by key is skipped while DragShape is set.
            if (Current == Tool.DrawArea && !DragShape)
            {
                if (keyboard.backspaceKey.wasPressedThisFrame && AreaPoints.Count > 0)
                    AreaPoints.RemoveAt(AreaPoints.Count - 1);
                if (enter) FinishArea();
            }

            // Removing the last point of a free outline also resets both drawing stages to 0,
            // which ends stage 1.
            if (Shape == DrawShape.Free
                && ((Current == Tool.DrawTerrain && TerrainDrawStage == 1) || (Current == Tool.DrawHazard && HazardDrawStage == 1)))
            {
                if (keyboard.backspaceKey.wasPressedThisFrame && AreaPoints.Count > 0)
                {
                    AreaPoints.RemoveAt(AreaPoints.Count - 1);
                    if (AreaPoints.Count == 0)
                    {
                        TerrainDrawStage = 0;
                        HazardDrawStage = 0;
                    }
                }
                if (enter)
                {
                    if (Current == Tool.DrawTerrain) FinishFreeOutline(false);
                    else FinishFreeZone();
                }
            }

            RockKeys(keyboard);
            TornadoKeys(keyboard);

            // K toggles the dock tool, going through BeginDock rather than SetTool.
            if (keyboard.kKey.wasPressedThisFrame)
            {
                if (Current == Tool.Dock) SetTool(Tool.Select);
                else BeginDock();
            }
            if (keyboard.bKey.wasPressedThisFrame) SetTool(Current == Tool.Sculpt ? Tool.Select : Tool.Sculpt);
            // Escape returns to the select tool from any other tool.
            if (keyboard.escapeKey.wasPressedThisFrame && Current != Tool.Select) SetTool(Tool.Select);
            if (keyboard.deleteKey.wasPressedThisFrame) EditorSession.DeleteSelected();
            // Play mode starts through the EditorMode singleton, with null as its argument.
            if (keyboard.pKey.wasPressedThisFrame) EditorMode.Instance.PlayHere(null);

            if (keyboard.homeKey.wasPressedThisFrame && Character.localCharacter != null)
                Camera.LookAt(Character.localCharacter.Center, 30f);

            // F frames the selection's bounds with a factor of 1.2, or, with nothing selected,
            // moves the camera pivot to the hover point.
            if (keyboard.fKey.wasPressedThisFrame)
            {
                Bounds? bounds = EditorSession.SelectedBounds();
                if (bounds.HasValue) Camera.Frame(bounds.Value, 1.2f);
                else if (HoverPoint.HasValue) Camera.Pivot = HoverPoint.Value;
            }

            // The brush shrinks by a factor of 0.8, down to a minimum of 2, and grows by 1.25, up
            // to a maximum of 80. The two factors undo each other: 10 → 8 → 10.
            if (keyboard.leftBracketKey.wasPressedThisFrame) BrushRadius = Mathf.Max(2f, BrushRadius * 0.8f);
            if (keyboard.rightBracketKey.wasPressedThisFrame) BrushRadius = Mathf.Min(80f, BrushRadius * 1.25f);

            // A wheel edit is committed once the wheel has been still for a moment.
            if (_wheelCommitAt > 0f && Time.unscaledTime > _wheelCommitAt)
            {
                // Unscaled time keeps the deadline running even if the time scale is changed. This
                // step is only reached without Ctrl and without a camera button held, so the
                // commit waits while either is down.
                _wheelCommitAt = 0f;
                EditorSession.CommitAndRebuild(false);
            }
        }
    }
}
