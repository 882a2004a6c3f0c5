using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor
{
    /// <summary>
    /// Kern der Werkzeuge: setzen, ziehen, drehen, skalieren, modellieren, die Zeichenebene und die
    /// Griffe von Zonen und Streukästen.
    /// </summary>
    internal sealed partial class EditorTools : MonoBehaviour
    {
        // ---------------- ground below a point ----------------

        /// <summary>A place with its own up: world up outside a gravity field, the field's up inside.</summary>
        private struct GroundFrame
        {
            public Vector3 position, up;
        }

        /// <summary>
        /// Height of the ground straight below <paramref name="from"/>, within
        /// <paramref name="maxDistance"/> (zero or less: 5000 m); the selection is not ground.
        /// </summary>
        internal static bool GroundBelow(Vector3 from, out float y, float maxDistance)
        {
            var frame = new GroundFrame { position = from, up = Vector3.up };
            bool found = GroundBelow(from, maxDistance > 0f ? maxDistance : 5000f, out Vector3 hit, ref frame);
            y = hit.y;
            return found;
        }

        private static float Round3(float v) => Mathf.Round(v * 1000f) / 1000f;

        private static float[] Add(float[] pos, ref Vector3 delta)
        {
            if (pos == null || pos.Length < 3) return pos;
            return new[] { Round3(pos[0] + delta.x), Round3(pos[1] + delta.y), Round3(pos[2] + delta.z) };
        }

        // ---------------- placing from the palette ----------------

        /// <summary>A palette piece dragged into the view: the place tool with it, the old tool comes back after the drop.</summary>
        internal void BeginDropPlace(string prefab, string hazard)
        {
            PlacingPrefab = prefab ?? "";
            PlacingHazard = hazard ?? "";
            PlacingSpecial = "";
            SetTool(Tool.Place);
        }

        /// <summary>Drops the armed piece where the cursor is; false without a place to drop on.</summary>
        internal bool DropAtHover()
        {
            if (Current != Tool.Place || !HoverPoint.HasValue) return false;
            Place(HoverPoint.Value, false);
            return true;
        }

        /// <summary>
        /// Places what the tool is armed with at <paramref name="point"/>: a special marker, a
        /// hazard or a palette object. The object goes into the map spec and the scene, selected,
        /// as one undo step; Shift keeps the tool for the next one.
        /// </summary>
        private void Place(Vector3 point, bool shift)
        {
            if (!EditorSession.HasMap) return;
            if (SpecialActive) { PlaceSpecial(point); return; }
            if (!string.IsNullOrEmpty(PlacingHazard)) { PlaceHazard(point, shift); return; }
            if (string.IsNullOrEmpty(PlacingPrefab))
            {
                EditorSession.Say(Loc.Tr("Erst links in der Palette etwas wählen.", "Pick something in the palette on the left first."), 3f, true);
                return;
            }
            PeakMap map = EditorSession.Map;
            // On a wall or ceiling the object stands on the surface: its up follows the normal.
            Quaternion rot = Quaternion.Euler(PlacingRotation);
            Vector3 up = HoverOnGround ? HoverNormal : ForgeUp.At(point);
            if (Vector3.Dot(up, Vector3.up) < 0.999f) rot = Quaternion.FromToRotation(Vector3.up, up) * rot;
            Vector3 e = rot.eulerAngles;
            float s = Mathf.Approximately(PlacingScale, 0f) ? 1f : PlacingScale;
            var prop = new PropSpec
            {
                Prefab = PlacingPrefab,
                Pos = new[] { Round3(point.x), Round3(point.y), Round3(point.z) },
                Rot = new[] { Round2(Mathf.DeltaAngle(0f, e.x)), Round2(Mathf.DeltaAngle(0f, e.y)), Round2(Mathf.DeltaAngle(0f, e.z)) },
                Scale = new[] { s, s, s },
                Segment = SegmentFocus.Focus,
                Group = EditorSession.ActiveGroup ?? "",
                Ebene = EditorSession.ActiveEbene,
                // Set on open ground it keeps to the ground; carried or set on a work plane it stays where it was put.
                SnapToGround = HoverOnGround && !Carry && !HoverOnPlane && Vector3.Dot(up, Vector3.up) > 0.7f,
            };
            map.Props.Add(prop);
            int index = map.Props.Count - 1;
            EditorSession.Select(ForgeTag.Kind.Prop, index, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Prop, index), false);
            EditorSession.Say(Loc.Tr("„" + PlacingPrefab + "“ gesetzt." + (shift ? "" : " Umschalt+Klick setzt weitere."),
                "Placed “" + PlacingPrefab + "”." + (shift ? "" : " Shift+click places more.")), 3f, true);
            if (!shift) SetTool(Tool.Select);
        }

        /// <summary>The armed hazard at its catalog size, standing on <paramref name="at"/>.</summary>
        private void PlaceHazard(Vector3 at, bool keep = false)
        {
            if (!EditorSession.HasMap) return;
            if (!HazardCatalog.TryGet(PlacingHazard, out HazardCatalog.Entry entry))
            {
                CmSayUnknownHazard();
                return;
            }
            PeakMap map = EditorSession.Map;
            Vector3 size = entry.DefaultSize;
            if (size.x <= 0f || size.y <= 0f || size.z <= 0f) size = PendingEffects != null ? PendingSize : new Vector3(12f, HazardDrawHeight, 12f);
            // A dragged source width of a river or lava flow replaces the catalog width.
            if ((entry.Kind is "river" or "lavaflow") && _sourceWidth > 0f) size.x = _sourceWidth;
            // As with a drawn box, the floor sits 1 m below the point; gloom is placed by its top.
            float floor = at.y - 1f;
            Vector3 pos = entry.Kind == "gloom" ? new Vector3(at.x, floor + size.y, at.z) : new Vector3(at.x, floor + size.y * 0.5f, at.z);
            var spec = new HazardSpec
            {
                Group = EditorSession.ActiveGroup,
                Ebene = EditorSession.ActiveEbene,
                Type = entry.Kind,
                Template = entry.Name,
                Pos = new[] { Round3(pos.x), Round3(pos.y), Round3(pos.z) },
                Rot = new[] { 0f, Round2(PlacingRotation.y), 0f },
                Size = new[] { size.x, size.y, size.z },
                Segment = SegmentFocus.Focus,
                ActiveIn = entry.Kind == "wall" ? SegmentFocus.Focus : -1,
            };
            if (entry.Kind == "teleport") ForgeTeleport.InitSpec(spec);
            bool applied = ApplyPending(spec);
            map.Hazards.Add(spec);
            int index = map.Hazards.Count - 1;
            EditorSession.Select(ForgeTag.Kind.Hazard, index, false);
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, index), false);
            if (entry.Kind == "teleport") { BeginTeleportTarget(index); return; }
            if (!applied)
                EditorSession.Say(Loc.Tr($"„{HazardCatalog.Display(entry.Name)}“ gesetzt – Größe und Lage im Inspektor anpassen.",
                    $"Placed “{HazardCatalog.Display(entry.Name)}” – adjust size and position in the Inspector."), 4f, true);
            if (!keep) SetTool(Tool.Select);
        }

        // ---------------- special places: spawn, summit, statue, stage fire, teleport target ----------------

        /// <summary>
        /// Arms the place tool for a special: "spawn", "summit", "statue", "fire:&lt;key&gt;" or
        /// "teleport:&lt;hazard&gt;". A click sets it.
        /// </summary>
        internal void BeginPlaceSpecial(string kind)
        {
            if (!EditorSession.HasMap || string.IsNullOrEmpty(kind)) return;
            PlacingPrefab = "";
            PlacingHazard = "";
            SetTool(Tool.Place);
            // SetTool keeps the special only while staying in Place, so it is set after the switch.
            PlacingSpecial = kind;
            EditorSession.Say(SpecialHint(), 5f, false);
        }

        /// <summary>After a teleport zone is set: the next click picks where it sends players.</summary>
        internal void BeginTeleportTarget(int hazardIndex)
        {
            if (!EditorSession.HasMap || hazardIndex < 0 || hazardIndex >= EditorSession.Map.Hazards.Count) return;
            BeginPlaceSpecial("teleport:" + hazardIndex);
        }

        internal static string SpecialLabel(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return "";
            if (kind == "spawn") return Loc.Tr("Spawnpunkt", "Spawn point");
            if (kind == "summit") return Loc.Tr("Gipfel (Ziel)", "Summit (goal)");
            if (kind == "statue") return Loc.Tr("Amulett-Statue (Nadir)", "Amulet statue (Nadir)");
            if (kind.StartsWith("fire:")) return Loc.Tr("Lagerfeuer", "Campfire");
            if (kind.StartsWith("teleport:")) return Loc.Tr("Teleport-Ziel", "Teleport target");
            return kind;
        }

        private string SpecialHint()
            => Loc.Tr(SpecialLabel(PlacingSpecial) + ": in die Welt klicken setzt es · Esc bricht ab",
                      SpecialLabel(PlacingSpecial) + ": click into the world to set it · Esc cancels");

        private void PlaceSpecial(Vector3 point)
        {
            PeakMap map = EditorSession.Map;
            string kind = PlacingSpecial;
            // The camera's heading becomes the facing of spawns, statue and fire.
            Vector3 fwd = Camera.transform.forward;
            float yaw = Mathf.Round(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg);
            if (kind == "spawn")
            {
                EditorSession.AddSpawn(point, yaw);
            }
            else if (kind == "summit")
            {
                SummitMarker.Set(map, point);
                EditorSession.Commit();
                EditorSession.RefreshMarkers();
                EditorSession.Say(Loc.Tr("Gipfel gesetzt.", "Summit set."), 3f, true);
            }
            else if (kind == "statue")
            {
                NadirStatue.Place(map, point, yaw);
                EditorSession.Commit();
                EditorSession.RefreshMarkers();
                EditorSession.Say(Loc.Tr("Amulett-Statue gesetzt.", "Amulet statue set."), 3f, true);
            }
            else if (kind.StartsWith("fire:"))
            {
                StageFires.SetPlace(map, kind.Substring(5), point, null);
                EditorSession.Commit();
                EditorSession.RefreshMarkers();
                EditorSession.Say(Loc.Tr("Lagerfeuer gesetzt.", "Campfire set."), 3f, true);
            }
            else if (kind.StartsWith("teleport:") && int.TryParse(kind.Substring(9), out int hz) && hz < map.Hazards.Count)
            {
                map.Hazards[hz].Target = new[] { Round3(point.x), Round3(point.y), Round3(point.z) };
                EditorSession.Select(ForgeTag.Kind.Hazard, hz, false);
                EditorSession.Commit();
                EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Hazard, hz), false);
                EditorSession.Say(Loc.Tr("Teleport-Ziel gesetzt.", "Teleport target set."), 3f, true);
            }
            PlacingSpecial = "";
            SetTool(Tool.Select);
        }

        /// <summary>Whether the map check would flag a piece placed at the cursor (outside the biome box).</summary>
        internal bool PlaceBlocked(out string why, out string whyEn)
        {
            why = whyEn = null;
            var map = EditorSession.Map;
            if (!HoverPoint.HasValue || map == null || !map.IsBiome || map.Biome == null) return false;
            Vector3? box = BiomeRules.Box(map.Biome.Size);
            if (box == null || BiomeRules.BoxBounds(box.Value).Contains(HoverPoint.Value)) return false;
            why = "außerhalb des Biom-Kastens";
            whyEn = "outside the biome box";
            return true;
        }

        /// <summary>The armed palette object as a see-through ghost at the cursor, red where it is blocked.</summary>
        private void DrawGhost()
        {
            if (Current != Tool.Place || !HoverPoint.HasValue || string.IsNullOrEmpty(PlacingPrefab) || Camera == null) return;
            var parts = PrefabPreview.Parts(PlacingPrefab);
            if (parts == null || parts.Count == 0) return;
            Quaternion rot = Quaternion.Euler(PlacingRotation);
            Vector3 up = HoverOnGround ? HoverNormal : ForgeUp.At(HoverPoint.Value);
            if (Vector3.Dot(up, Vector3.up) < 0.999f) rot = Quaternion.FromToRotation(Vector3.up, up) * rot;
            float s = Mathf.Approximately(PlacingScale, 0f) ? 1f : PlacingScale;
            var world = Matrix4x4.TRS(HoverPoint.Value, rot, Vector3.one * s);
            var mat = PlaceBlocked(out _, out _) ? PrefabPreview.GhostMaterialBlocked() : PrefabPreview.GhostMaterial();
            PrefabPreview.Draw(parts, world, mat, 0, Camera.Cam);
        }

        // ---------------- click terrain into place ----------------

        /// <summary>A click with the terrain tool: a 60 m piece of the kind at the clicked point.</summary>
        private void AddTerrain(TerrainKind kind, int points, float cell)
        {
            float half = (points - 1) * cell * 0.5f;
            Vector3 p = TerrainDrawA;
            Vector3 right = Camera.transform.right;
            right.y = 0f;
            right = right.sqrMagnitude < 0.001f ? Vector3.right : right.normalized;
            switch (kind)
            {
                case TerrainKind.Wall:
                    CreateWall(p - right * half, p + right * half, half * 2f);
                    break;
                case TerrainKind.Ceiling:
                    CreateCeiling(p - new Vector3(half, 0f, half), p + new Vector3(half, 0f, half), TerrainDrawHeight);
                    break;
                default:
                    CreateFloor(p - new Vector3(half, 0f, half), p + new Vector3(half, 0f, half));
                    break;
            }
        }

        // ---------------- move, rotate, scale the selection ----------------

        /// <summary>
        /// Starts a gesture on the selection. A press on an unselected object picks it first, so
        /// the drag takes what was grabbed; without a selection nothing starts.
        /// </summary>
        private void BeginDrag(Vector2 screen)
        {
            if (HoverTag != null && !EditorSession.IsSelected(HoverTag)) EditorSession.Select(HoverTag, false);
            if (!EditorSession.HasSelection) return;
            _dragging = true;
            _dragMoved = false;
            _dragStartMouse = screen;
            _dragStart.Clear();
            _dragStartRot.Clear();
            _dragStartScale.Clear();
            _dragStartQ.Clear();
            Vector3 origin = EditorSession.SelectedPosition() ?? HoverPoint ?? Vector3.zero;
            foreach (Sel sel in EditorSession.Selection)
            {
                _dragStart[sel] = EditorSession.PositionOf(sel) ?? origin;
                Vector3 e = EditorSession.RotationOf(sel);
                _dragStartRot[sel] = e.y;
                _dragStartQ[sel] = Quaternion.Euler(e);
                _dragStartScale[sel] = EditorSession.ScaleOf(sel);
            }
            _dragStartHover = HoverPoint ?? origin;
            // Zones scale from the size they had when the gesture began.
            EditorSession.RememberZoneScale();
        }

        /// <summary>Whether the mouse has left the dead zone around the press.</summary>
        private bool DragStarted(Vector2 screen)
        {
            if (!_dragMoved && Vector2.Distance(screen, _dragStartMouse) >= DragThresholdPx) _dragMoved = true;
            return _dragMoved;
        }

        /// <summary>
        /// The selection follows the cursor across the level plane through the grab point, spacing
        /// kept (what keeps to the ground settles on it when built again). Alt moves only the
        /// height (a plane facing the camera), Ctrl snaps to the 1 m grid (height half metres),
        /// Shift moves a fifth as far.
        /// </summary>
        private void DragMove(Ray ray, Vector2 screen, bool alt, bool ctrl, bool shift)
        {
            if (!_dragging || !DragStarted(screen)) return;
            Vector3 delta;
            if (alt)
            {
                Vector3 facing = Camera.transform.forward;
                facing.y = 0f;
                facing = facing.sqrMagnitude < 0.001f ? Vector3.forward : facing.normalized;
                var plane = new Plane(facing, _dragStartHover);
                if (!plane.Raycast(ray, out float d) || d > 5000f) return;
                delta = new Vector3(0f, ray.GetPoint(d).y - _dragStartHover.y, 0f);
            }
            else
            {
                var plane = new Plane(Vector3.up, _dragStartHover);
                if (!plane.Raycast(ray, out float d) || d > 5000f) return;
                delta = ray.GetPoint(d) - _dragStartHover;
            }
            if (shift) delta *= 0.2f;
            if (ctrl) delta = new Vector3(Mathf.Round(delta.x), Mathf.Round(delta.y * 2f) / 2f, Mathf.Round(delta.z));
            foreach (KeyValuePair<Sel, Vector3> it in _dragStart)
                EditorSession.SetPosition(it.Key, it.Value + delta);
            EditorSession.ApplyLive();
        }

        /// <summary>
        /// Left/right turns the selection about the vertical through its centre: half a degree a
        /// pixel, Ctrl in 15° steps, Shift a fifth as fast.
        /// </summary>
        private void DragRotate(Vector2 screen, bool ctrl, bool shift)
        {
            if (!_dragging || !DragStarted(screen)) return;
            float angle = (screen.x - _dragStartMouse.x) * 0.5f;
            if (shift) angle *= 0.2f;
            if (ctrl) angle = Mathf.Round(angle / 15f) * 15f;
            var turn = Quaternion.AngleAxis(angle, Vector3.up);
            Vector3 pivot = Vector3.zero;
            foreach (var p in _dragStart.Values) pivot += p;
            pivot /= Mathf.Max(1, _dragStart.Count);
            foreach (KeyValuePair<Sel, Quaternion> it in _dragStartQ)
            {
                if (!EditorSession.Rotatable(it.Key)) continue;
                Vector3 e = (turn * it.Value).eulerAngles;
                EditorSession.SetRotation(it.Key, new Vector3(Round2(Mathf.DeltaAngle(0f, e.x)), Round2(Mathf.Repeat(e.y, 360f)), Round2(Mathf.DeltaAngle(0f, e.z))));
                // Several objects turn about their common centre; one turns in place.
                if (_dragStart.Count > 1 && _dragStart.TryGetValue(it.Key, out Vector3 start))
                    EditorSession.SetPosition(it.Key, pivot + turn * (start - pivot));
            }
            EditorSession.ApplyLive();
        }

        /// <summary>
        /// Up/down scales the selection: doubled per 100 pixels up, Ctrl in quarter steps, Shift a
        /// fifth as fast.
        /// </summary>
        private void DragScale(Vector2 screen, bool ctrl, bool shift)
        {
            if (!_dragging || !DragStarted(screen)) return;
            float exponent = (screen.y - _dragStartMouse.y) / 100f;
            if (shift) exponent *= 0.2f;
            float factor = Mathf.Pow(2f, exponent);
            foreach (KeyValuePair<Sel, float> it in _dragStartScale)
            {
                float scale = Mathf.Clamp(it.Value * factor, 0.05f, 50f);
                scale = ctrl ? Mathf.Max(0.25f, Mathf.Round(scale * 4f) / 4f) : Mathf.Round(scale * 100f) / 100f;
                EditorSession.SetScale(it.Key, scale);
            }
            EditorSession.ApplyLive();
        }

        /// <summary>Ends the gesture: a real drag becomes one undo step and is built again.</summary>
        private void EndDrag()
        {
            if (!_dragging) return;
            _dragging = false;
            bool moved = _dragMoved;
            _dragMoved = false;
            _dragStart.Clear();
            _dragStartRot.Clear();
            _dragStartScale.Clear();
            _dragStartQ.Clear();
            EditorSession.ForgetZoneScale();
            if (moved) EditorSession.CommitAndRebuild();
        }

        // ---------------- the drawing frame: ground, wall or ceiling ----------------

        /// <summary>
        /// Takes the surface under the cursor as the drawing plane: on the ground its axes are the
        /// world's x and z, on a wall x runs along the wall and y up it.
        /// </summary>
        private void CaptureDrawFrame(Ray ray)
        {
            Vector3 n = HoverPoint.HasValue && HoverOnGround ? HoverNormal : ForgeUp.At(HoverPoint ?? ray.origin);
            if (n.sqrMagnitude < 0.001f) n = Vector3.up;
            n.Normalize();
            DrawNormal = n;
            DrawOrigin = HoverPoint ?? ray.origin + ray.direction * 20f;
            DrawOnSurface = Mathf.Abs(n.y) <= 0.7f;
            if (!DrawOnSurface)
            {
                DrawRight = Vector3.right;
                DrawForward = n.y > 0f ? Vector3.forward : Vector3.back;
                return;
            }
            DrawForward = Vector3.ProjectOnPlane(Vector3.up, n).normalized;
            DrawRight = Vector3.Cross(n, DrawForward).normalized;
        }

        /// <summary>A world point in the drawing plane's coordinates.</summary>
        internal Vector2 DrawLocal(Vector3 world)
        {
            Vector3 d = world - DrawOrigin;
            return new Vector2(Vector3.Dot(d, DrawRight), Vector3.Dot(d, DrawForward));
        }

        /// <summary>A point of the drawing plane in the world.</summary>
        internal Vector3 DrawWorld(Vector2 local) => DrawOrigin + DrawRight * local.x + DrawForward * local.y;

        /// <summary>The scatter box's rotation for the drawing plane: it looks into the surface.</summary>
        private Quaternion DrawSpawnerRotation() => Quaternion.LookRotation(-DrawNormal, DrawForward);

        // ---------------- face handles: effect zones and scatter boxes ----------------

        /// <summary>Where along <paramref name="axis"/> through <paramref name="point"/> the ray passes closest.</summary>
        private static float AlongAxis(Ray ray, Vector3 point, Vector3 axis) => AxisT(ray, point, axis.normalized);

        /// <summary>
        /// The six face centres of a zone (-x, +x, -y, +y, -z, +z, turned with its yaw) and their
        /// outward directions; a sphere has them at its radius.
        /// </summary>
        internal static Vector3[] ZoneFaces(HazardSpec hz, out Vector3[] axes)
        {
            Vector3 c = TerrainBuilder.Vec(hz.Pos);
            Vector3 half = HazardBuilder.IsSphereZone(hz)
                ? Vector3.one * (HazardBuilder.SphereDiameter(hz) * 0.5f)
                : (hz.Size != null && hz.Size.Length >= 3 ? TerrainBuilder.Vec(hz.Size) : new Vector3(60f, 30f, 60f)) * 0.5f;
            Quaternion yaw = HazardBuilder.YawOf(hz);
            axes = new Vector3[6];
            var faces = new Vector3[6];
            for (int i = 0; i < 6; i++)
            {
                axes[i] = yaw * BoxAxes[i];
                faces[i] = c + axes[i] * half[i / 2];
            }
            return faces;
        }

        /// <summary>Starts dragging the hovered face of the selected zone.</summary>
        private bool BeginZoneDrag(Ray ray)
        {
            if (EditorSession.Selection.Count != 1 || !EditorSession.IsEffectZone(EditorSession.Selection[0])) return false;
            HazardSpec hz = EditorSession.Map.Hazards[EditorSession.Selection[0].Index];
            Vector3[] faces = ZoneFaces(hz, out Vector3[] axes);
            _zoneFace = ZoneFaceHover;
            if (_zoneFace < 0 || _zoneFace >= faces.Length) return false;
            _zoneFaceStart = faces[_zoneFace];
            _zoneAxis = axes[_zoneFace];
            _zoneStart = AlongAxis(ray, _zoneFaceStart, _zoneAxis);
            _zonePos0 = TerrainBuilder.Vec(hz.Pos);
            _zoneSize0 = hz.Size != null && hz.Size.Length >= 3 ? TerrainBuilder.Vec(hz.Size) : new Vector3(60f, 30f, 60f);
            _zoneOutline0 = hz.Outline != null ? (float[])hz.Outline.Clone() : null;
            _zoneDragging = true;
            return true;
        }

        /// <summary>
        /// The grabbed face follows the mouse along its axis, the opposite face stays; a sphere
        /// grows about its centre. Ctrl snaps to half metres, Shift moves a quarter as far.
        /// </summary>
        private void UpdateZoneDrag(Ray ray, bool released, bool grid, bool fine)
        {
            if (EditorSession.Selection.Count != 1 || !EditorSession.IsEffectZone(EditorSession.Selection[0]))
            {
                _zoneDragging = false;
                return;
            }
            HazardSpec hz = EditorSession.Map.Hazards[EditorSession.Selection[0].Index];
            float delta = AlongAxis(ray, _zoneFaceStart, _zoneAxis) - _zoneStart;
            if (fine) delta *= 0.25f;
            int axis = _zoneFace / 2;
            if (HazardBuilder.IsSphereZone(hz))
            {
                float d = Mathf.Max(0.5f, _zoneSize0.x + delta * 2f);
                if (grid) d = Mathf.Max(0.5f, Mathf.Round(d * 2f) / 2f);
                hz.Size = new[] { Round3(d), Round3(d), Round3(d) };
            }
            else
            {
                float size0 = _zoneSize0[axis];
                float size = Mathf.Max(0.5f, size0 + delta);
                if (grid) size = Mathf.Max(0.5f, Mathf.Round(size * 2f) / 2f);
                Vector3 s = _zoneSize0;
                s[axis] = size;
                // The centre moves half the growth toward the grabbed face.
                Vector3 pos = _zonePos0 + _zoneAxis * ((size - size0) * 0.5f);
                hz.Size = new[] { Round3(s.x), Round3(s.y), Round3(s.z) };
                hz.Pos = new[] { Round3(pos.x), Round3(pos.y), Round3(pos.z) };
                if (_zoneOutline0 != null && axis != 1 && size0 > 0.001f)
                {
                    // The outline is local (x, z pairs about the centre): it stretches about the
                    // opposite face and is shifted to the new centre.
                    float factor = size / size0, sign = _zoneFace % 2 == 0 ? -1f : 1f;
                    float anchor = -sign * size0 * 0.5f, shift = sign * (size - size0) * 0.5f;
                    int k = axis == 0 ? 0 : 1;
                    var outline = (float[])_zoneOutline0.Clone();
                    for (int i = k; i < outline.Length; i += 2)
                        outline[i] = Round3(anchor + (outline[i] - anchor) * factor - shift);
                    hz.Outline = outline;
                }
            }
            EditorSession.ApplyLive();
            if (!released) return;
            _zoneDragging = false;
            EditorSession.CommitAndRebuild();
        }

        /// <summary>
        /// The box a scatter casts in: its footprint, from the ray start
        /// (<c>heightAboveCenter</c> over the centre) down the ray length.
        /// </summary>
        internal static Bounds BoxOf(ScatterSpec s)
        {
            Vector3 c = s.Center != null && s.Center.Length >= 3 ? new Vector3(s.Center[0], s.Center[1], s.Center[2]) : Vector3.zero;
            float w = s.Size != null && s.Size.Length >= 2 ? s.Size[0] : 50f, d = s.Size != null && s.Size.Length >= 2 ? s.Size[1] : 50f;
            float top = c.y + s.HeightAboveCenter, bottom = top - Mathf.Max(1f, s.RayLength);
            return new Bounds(new Vector3(c.x, (top + bottom) * 0.5f, c.z), new Vector3(w, top - bottom, d));
        }

        /// <summary>The six face centres of a box, in the order of <see cref="BoxAxes"/>.</summary>
        internal static Vector3[] BoxFaces(Bounds b)
        {
            var faces = new Vector3[6];
            for (int i = 0; i < 6; i++) faces[i] = b.center + Vector3.Scale(BoxAxes[i], b.extents);
            return faces;
        }

        /// <summary>
        /// The grabbed face of the scatter box follows the mouse, the opposite face stays: sides
        /// change size and centre, the top the ray start, the bottom the ray length.
        /// </summary>
        private void UpdateBoxDrag(Ray ray, bool released)
        {
            if (EditorSession.SelectedKind != ForgeTag.Kind.Scatter || EditorSession.SelectedIndex >= EditorSession.Map.Scatters.Count || _boxSpec == null)
            {
                _boxDragging = false;
                return;
            }
            ScatterSpec s = EditorSession.Map.Scatters[EditorSession.SelectedIndex];
            // The box as it was at the grab: w, d, centre, ray start over the centre, ray length.
            float w0 = _boxSpec[0], d0 = _boxSpec[1], cx = _boxSpec[2], cy = _boxSpec[3], cz = _boxSpec[4], h0 = _boxSpec[5], len0 = _boxSpec[6];
            var start = new ScatterSpec { Center = new[] { cx, cy, cz }, Size = new[] { w0, d0 }, HeightAboveCenter = h0, RayLength = len0 };
            Vector3 face = BoxFaces(BoxOf(start))[_boxFace];
            float delta = Mathf.Round(AlongAxis(ray, face, BoxAxes[_boxFace]) - _boxStart);
            switch (_boxFace)
            {
                case 0: case 1:
                {
                    float w = Mathf.Max(2f, w0 + delta);
                    float sign = _boxFace == 0 ? -1f : 1f;
                    s.Size = new[] { w, s.Size[1] };
                    s.Center = new[] { cx + sign * (w - w0) * 0.5f, cy, cz };
                    break;
                }
                case 4: case 5:
                {
                    float d = Mathf.Max(2f, d0 + delta);
                    float sign = _boxFace == 4 ? -1f : 1f;
                    s.Size = new[] { s.Size[0], d };
                    s.Center = new[] { cx, cy, cz + sign * (d - d0) * 0.5f };
                    break;
                }
                case 3:
                    // The top rises: the ray starts higher and reaches as far down as before.
                    s.HeightAboveCenter = Mathf.Max(1f, h0 + delta);
                    s.RayLength = Mathf.Max(1f, len0 + (s.HeightAboveCenter - h0));
                    break;
                default:
                    // The bottom sinks: only the ray gets longer.
                    s.RayLength = Mathf.Max(1f, len0 + delta);
                    break;
            }
            if (!released) return;
            _boxDragging = false;
            EditorSession.Commit();
            EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Scatter, EditorSession.SelectedIndex), false);
        }

        // ---------------- sculpting terrain heights ----------------

        /// <summary>
        /// Nearest hit on a terrain piece of the map among all layers; while a stroke runs only
        /// the piece being sculpted counts. The index into <see cref="PaintHits"/>, or -1.
        /// </summary>
        private int SculptSurfaceHit(Ray ray)
        {
            int n = Physics.RaycastNonAlloc(ray, PaintHits, 5000f, ~0, QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                var tag = PaintHits[i].collider != null ? PaintHits[i].collider.GetComponentInParent<ForgeTag>() : null;
                if (tag == null || tag.kind != ForgeTag.Kind.Terrain) continue;
                if (_dragging && _sculptGo != null && tag.gameObject != _sculptGo) continue;
                if (best < 0 || PaintHits[i].distance < PaintHits[best].distance) best = i;
            }
            return best;
        }

        /// <summary>Takes the terrain piece under the cursor for a stroke: its heights are read once.</summary>
        private bool TargetTerrainUnderCursor(Ray ray)
        {
            int hit = SculptSurfaceHit(ray);
            if (hit < 0 || !EditorSession.HasMap) return false;
            var tag = PaintHits[hit].collider.GetComponentInParent<ForgeTag>();
            if (tag.index < 0 || tag.index >= EditorSession.Map.Terrain.Count) return false;
            _sculptIndex = tag.index;
            _sculptSpec = EditorSession.Map.Terrain[tag.index];
            _sculptGo = tag.gameObject;
            _raster = TerrainRaster.Decode(_sculptSpec);
            _rasterBefore = (float[])_raster.Clone();
            _dirtyC0 = _dirtyR0 = int.MaxValue;
            _dirtyC1 = _dirtyR1 = int.MinValue;
            EditorSession.Select(ForgeTag.Kind.Terrain, tag.index, false);
            return true;
        }

        /// <summary>
        /// One frame of the brush at <paramref name="point"/>: raise (0), lower (1), smooth (2) or
        /// flatten to the first touch (3); Shift swaps raise and lower. Strength is metres per
        /// second at the centre, fading to the brush edge.
        /// </summary>
        private void Sculpt(Vector3 point, float dt, bool shift)
        {
            if (_sculptSpec == null || _sculptGo == null || _raster == null) return;
            TerrainSpec spec = _sculptSpec;
            int cols = spec.Size[0], rows = spec.Size[1];
            if (_raster.Length != cols * rows) return;
            float cell = Mathf.Max(0.01f, spec.CellSize);
            float hx = (cols - 1) * cell * 0.5f, hz = (rows - 1) * cell * 0.5f;
            Vector3 local = _sculptGo.transform.InverseTransformPoint(point);
            float radius = BrushRadius;
            int c0 = Mathf.Max(0, Mathf.FloorToInt((local.x - radius + hx) / cell));
            int c1 = Mathf.Min(cols - 1, Mathf.CeilToInt((local.x + radius + hx) / cell));
            int r0 = Mathf.Max(0, Mathf.FloorToInt((local.z - radius + hz) / cell));
            int r1 = Mathf.Min(rows - 1, Mathf.CeilToInt((local.z + radius + hz) / cell));
            if (c0 > c1 || r0 > r1) return;
            var bases = _sculptGo.GetComponent<TerrainBases>();
            int mode = BrushMode;
            if (shift && mode < 2) mode = 1 - mode;
            float rate = BrushStrength * dt;
            bool changed = false;
            for (int z = r0; z <= r1; z++)
            for (int x = c0; x <= c1; x++)
            {
                if (BrushLockEdges && (x == 0 || z == 0 || x == cols - 1 || z == rows - 1)) continue;
                float dx = x * cell - hx - local.x, dz = z * cell - hz - local.z;
                float dist = Mathf.Sqrt(dx * dx + dz * dz);
                if (dist > radius) continue;
                float w = Mathf.SmoothStep(0f, 1f, 1f - dist / radius);
                int i = z * cols + x;
                float v = _raster[i];
                switch (mode)
                {
                    case 0: v += rate * w; break;
                    case 1: v -= rate * w; break;
                    case 2:
                    {
                        float sum = 0f; int n = 0;
                        if (x > 0) { sum += _raster[i - 1]; n++; }
                        if (x < cols - 1) { sum += _raster[i + 1]; n++; }
                        if (z > 0) { sum += _raster[i - cols]; n++; }
                        if (z < rows - 1) { sum += _raster[i + cols]; n++; }
                        if (n > 0) v = Mathf.Lerp(v, sum / n, Mathf.Clamp01(w * rate * 0.5f));
                        break;
                    }
                    default:
                    {
                        // The stored value is a residual over the collider base at this vertex.
                        float target = _flattenLocal - (bases != null && bases.values != null && i < bases.values.Length ? bases.values[i] : 0f);
                        v = Mathf.Lerp(v, target, Mathf.Clamp01(w * rate * 0.25f));
                        break;
                    }
                }
                if (Mathf.Abs(v - _raster[i]) < 1e-5f) continue;
                _raster[i] = v;
                changed = true;
            }
            if (!changed) return;
            _dirtyC0 = Mathf.Min(_dirtyC0, c0); _dirtyC1 = Mathf.Max(_dirtyC1, c1);
            _dirtyR0 = Mathf.Min(_dirtyR0, r0); _dirtyR1 = Mathf.Max(_dirtyR1, r1);
            TerrainRaster.ApplyToMesh(spec, _raster, _sculptGo);
        }

        /// <summary>
        /// Ends a stroke: the heights go into the map spec as one undo step, what stood on the
        /// changed ground follows it, and the scatters there are queued to run again.
        /// </summary>
        private void FinishSculpt()
        {
            TerrainSpec spec = _sculptSpec;
            GameObject go = _sculptGo;
            float[] before = _rasterBefore, after = _raster;
            int c0 = _dirtyC0, c1 = _dirtyC1, r0 = _dirtyR0, r1 = _dirtyR1;
            _sculptSpec = null;
            _sculptGo = null;
            _raster = _rasterBefore = null;
            if (spec == null || go == null || after == null || c1 < c0) return;
            TerrainRaster.Encode(spec, after);
            EditorSession.Commit();
            Physics.SyncTransforms();
            Bounds region = TerrainResnap.DirtyBounds(spec, go.transform, c0, c1, r0, r1);
            var bases = go.GetComponent<TerrainBases>();
            TerrainResnap.Resnap(spec, go.transform, before, after, bases != null ? bases.values : null, c0, c1, r0, r1, region);
            TerrainResnap.Queue(region);
            EditorSession.RefreshSky(true);
        }

        // ---------------- seams to neighbours ----------------

        /// <summary>
        /// Writes the surface of every touching neighbour into the selected piece's border, so the
        /// two meet without a seam. True when a height changed.
        /// </summary>
        internal bool StitchSelectedFromNeighbors()
        {
            if (!EditorSession.HasMap || EditorSession.SelectedKind != ForgeTag.Kind.Terrain) return false;
            PeakMap map = EditorSession.Map;
            int i = EditorSession.SelectedIndex;
            if (i < 0 || i >= map.Terrain.Count) return false;
            GameObject go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Terrain, i));
            if (go == null) return false;
            bool changed = false;
            foreach (int n in TerrainDock.Neighbors(map, i))
            {
                GameObject other = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Terrain, n));
                if (other != null && TerrainDock.StitchInto(map.Terrain[i], go, map.Terrain[n], other)) changed = true;
            }
            return changed;
        }
    }
}
