using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace LorviNex.Editor
{
    /// <summary>
    /// Editor UI – world-space overlay drawing and the view cube.
    /// </summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ---- selection overlay ----------------------------------------------------------------

        /// <summary>Oriented box over all renderers of a part, along <paramref name="frame"/>'s axes. Built per
        /// renderer from its mesh bounds (not the AABB) so the box stays tight; false = no renderers.</summary>
        private bool OvFrameBox(GameObject go, Quaternion frame, out Vector3 center, out Vector3 size)
        {
            // Both outs are reset first so the no-renderer path reports a zero center and zero
            // size, which the cache-hit test below relies on.
            center = default; size = default;
            Transform tr = go.transform;
            int id = go.GetInstanceID(), cc = tr.childCount;
            int frameNow = Time.frameCount;
            Matrix4x4 tlw = tr.localToWorldMatrix;
            // Only parts with many children use the cache. Their renderer walk is the costly one,
            // and small parts are recomputed every call.
            bool big = cc >= OvBoundsBigChildren;
            // Cache hit: same object + transform + child count + rotation + recently → previous box unchanged.
            // Short lifetime (frames, not permanent): at worst a few-frame stale box, then self-healing.
            if (big && _ovFrameBoxCache.TryGetValue(id, out var g) && g.Item3 == cc && g.Item1 == tlw
                && g.Item2 == frame && frameNow - g.Item4 < OvBoundsMaxAge)
            { center = g.Item5; size = g.Item6; return size != Vector3.zero; }
            // Corners are rotated into the frame's local space, so the min/max there give a box
            // aligned to the frame, not to the world.
            Quaternion inv = Quaternion.Inverse(frame);
            bool first = false;
            Vector3 bmin = default, bmax = default;
            List<Renderer> rs = OvRenderers;
            // The shared list is overwritten in place, so no list is allocated per call. This
            // overload skips inactive children.
            go.GetComponentsInChildren<Renderer>(rs);
            for (int k = 0; k < rs.Count; k++)
            {
                Renderer r = rs[k];
                Bounds lb; Matrix4x4 l2w;
                // Only MeshRenderers use their mesh's local bounds with their own transform. Every
                // other renderer uses its world AABB with an identity matrix.
                MeshFilter?mf = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
                if (mf != null && mf.sharedMesh != null) { lb = mf.sharedMesh.bounds; l2w = r.transform.localToWorldMatrix; }
                else { lb = r.bounds; l2w = Matrix4x4.identity; } // SkinnedMesh: world AABB (overshoot; rare)
                Vector3 lo = lb.min, hi = lb.max;
                // Bits 0, 1 and 2 of i choose lo or hi for x, y and z. For example, i = 5 gives
                // (hi.x, lo.y, hi.z), so the loop visits all eight corners.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 f = inv * l2w.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? lo.x : hi.x,
                        (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    if (!first) { bmin = bmax = f; first = true; }
                    else { bmin = Vector3.Min(bmin, f); bmax = Vector3.Max(bmax, f); }
                }
            }
            // The list is cleared after use so the shared buffer keeps no renderer references
            // between calls.
            rs.Clear();
            // The center is rotated back out of frame space. The size stays in frame axes,
            // matching the rotated box drawer.
            if (first) { center = frame * ((bmin + bmax) * 0.5f); size = bmax - bmin; }
            // (small parts aren't cached either way: their recomputation is cheap)
            if (big)
            {
                // Once more than 32 entries are stored, the whole cache is dropped. This bounds
                // its size without any eviction order.
                if (_ovFrameBoxCache.Count > 32) { _ovFrameBoxCache.Clear(); }
                // A no-renderer result is stored too, with zero size, so it also skips the walk
                // while the entry is fresh.
                _ovFrameBoxCache[id] = (tlw, frame, cc, frameNow, center, size);
            }
            return first;
        }

        /// <summary>Free-standing rectangle in the XZ plane (own draw call; terrain sampled per corner).</summary>
        private void DrawWorldRect(Vector3 center, float width, float depth, Color color)
        {
            float hx = width * 0.5f, hz = depth * 0.5f;
            Vector3[] pts = OvExact(23, 5);
            pts[0] = center + new Vector3(-hx, 0f, -hz); pts[1] = center + new Vector3(hx, 0f, -hz);
            pts[2] = center + new Vector3(hx, 0f, hz); pts[3] = center + new Vector3(-hx, 0f, hz);
            // The fifth point repeats the first so the polyline closes the rectangle.
            pts[4] = pts[0];
            for (int k = 0; k < pts.Length; k++)
            {
                // The ray starts 300 above each corner and reaches 2000. On a miss the corner
                // keeps the center's height. Trigger colliders are ignored.
                if (Physics.Raycast(pts[k] + Vector3.up * 300f, Vector3.down,
                        out RaycastHit h, 2000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
                    pts[k].y = h.point.y + 0.5f;
            }
            DrawWorldPolyline(pts, color);
        }

        /// <summary>Wireframe sphere: three great circles at world scale.</summary>
        private void DrawWorldSphere(Vector3 center, float radius, Color color)
        {
            const int n = 64;
            Vector3[] pts = OvExact(22, n + 1);
            for (int axis = 0; axis < 3; axis++)
            {
                for (int i = 0; i <= n; i++)
                {
                    // At i = n the angle is 2π, so the last point equals the first and each circle
                    // closes.
                    float a = (float)i / n * Mathf.PI * 2f;
                    float c = Mathf.Cos(a) * radius, d = Mathf.Sin(a) * radius;
                    // Axis 0 draws the horizontal XZ circle, axis 1 the XY circle and axis 2 the
                    // YZ circle. The same buffer is reused for all three, so each must be drawn
                    // before the next pass overwrites it.
                    pts[i] = axis == 0 ? center + new Vector3(c, 0f, d)
                        : axis == 1 ? center + new Vector3(c, d, 0f)
                        : center + new Vector3(0f, c, d);
                }
                DrawWorldPolyline(pts, color);
            }
        }

        /// <summary>World-scale circle in the XZ plane, raycast onto the ground.</summary>
        private void DrawWorldCircle(Vector3 center, float radius, Color color)
        {
            const int SEG = 32;
            Vector3[] pts = OvExact(20, SEG + 1);
            for (int i = 0; i <= SEG; i++)
            {
                float a = (float)i / SEG * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                // Unlike the rectangle, no trigger option is passed, so the physics default for
                // triggers applies. A miss keeps the center's height.
                if (Physics.Raycast(p + Vector3.up * 200f, Vector3.down,
                        out RaycastHit h, 400f, EditorTools.GroundMask))
                    p.y = h.point.y + 0.3f;
                pts[i] = p;
            }
            DrawWorldPolyline(pts, color);
        }

        /// <summary>Brush ring that drapes over the terrain's own colliders: raycasts straight down from above the
        /// circle and keeps the nearest surface below each point.</summary>
        private void DrawBrushOnTerrain(Transform terrain, Vector3 center, float radius, Color color)
        {
            // Only active colliders under the terrain are gathered. The shared list is refilled on
            // every call.
            terrain.GetComponentsInChildren<Collider>(false, OvBrushColliders);
            const int SEG = 32;
            Vector3[] pts = OvExact(33, SEG + 1);
            for (int i = 0; i <= SEG; i++)
            {
                float a = (float)i / SEG * Mathf.PI * 2f;
                Vector3 p = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
                // The ray starts above the circle's extent, so any collider hit is below it:
                // the closest hit is the surface to lie on.
                var ray = new Ray(new Vector3(p.x, center.y + radius * 4f + 200f, p.z), Vector3.down);
                // If no collider is hit, the point keeps the center's height.
                float best = float.MaxValue;
                foreach (Collider col in OvBrushColliders)
                {
                    // Passing best as the max distance lets each later collider report only hits
                    // nearer than the current one.
                    if (col != null && col.enabled && col.Raycast(ray, out RaycastHit h, best) && h.distance < best)
                    {
                        best = h.distance;
                        p.y = h.point.y;
                    }
                }
                pts[i] = p + Vector3.up * 0.3f;
            }
            DrawWorldPolyline(pts, color);
        }

        /// <summary>World-scale circle in the plane of the given transform (spanned by its right and forward
        /// axes), lifted slightly along its up axis.</summary>
        private void DrawWorldCircleOn(Transform plane, Vector3 center, float radius, Color color)
        {
            const int seg = 32;
            Vector3[] pts = OvExact(21, seg + 1);
            Vector3 lift = plane.up * 0.3f;
            for (int i = 0; i <= seg; i++)
            {
                float a = (float)i / seg * Mathf.PI * 2f;
                pts[i] = center + plane.right * (Mathf.Cos(a) * radius)
                                + plane.forward * (Mathf.Sin(a) * radius) + lift;
            }
            DrawWorldPolyline(pts, color);
        }


        /// <summary>
        /// Returns the first constraint whose "type" matches, ignoring case. Returns null when
        /// there is no constraint list or no match.
        /// </summary>
        private static JObject? MaskOf(ScatterSpec sc, string type)
        {
            List<JObject>? cons = sc.Constraints;
            if (cons == null) return null;
            foreach (JObject c in cons)
                if (string.Equals(c.Value<string>("type"), type, System.StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }


        /// <summary>Lifts a terrain XZ position onto the surface below (overlay lines, parts, markers…):
        /// terrain/map collision only – not scatter instances or props.</summary>
        private static Vector3 Drape(Vector3 p, float lift = 0.5f) => OvGround(p, lift);

        /// <summary>Drape filter: ForgeTag scatter/prop hits are skipped; returns the point unchanged when none found.</summary>
        private static Vector3 OvGround(Vector3 p, float lift)
        {
            // A negative value means the mask is not built yet. It is looked up once by layer name
            // and then reused.
            if (_drapeMask < 0) _drapeMask = LayerMask.GetMask("Terrain", "Map");
            // Non-alloc hits come back in no set order and are capped by the size of OvGroundHits.
            // The loop therefore searches them for the nearest hit.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 400f, Vector3.down, OvGroundHits,
                1400f, _drapeMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 at = p;
            bool hit = false;
            for (int k = 0; k < n; k++)
            {
                RaycastHit h = OvGroundHits[k];
                if (h.distance >= best || h.collider == null) continue;
                ForgeTag? tag = h.collider.GetComponentInParent<ForgeTag>();
                // Scatter instances and props are skipped, so overlays lie on the terrain instead
                // of on top of placed objects.
                if (tag != null && (tag.kind == ForgeTag.Kind.Scatter || tag.kind == ForgeTag.Kind.Prop)) continue;
                best = h.distance;
                at = h.point;
                hit = true;
            }
            // With no hit, the input point is returned unchanged, without the lift.
            return hit ? at + Vector3.up * lift : p;
        }

        /// <summary>Unfilled polyline that drapes onto ground geometry.</summary>
        private void DrawDrapedPolyline(IList<Vector3> pts, Color color, bool closed, float step = 5f)
        {
            Vector3[]? line = DrapedLine(pts, step, closed);
            if (line != null) DrawWorldPolyline(line, color);
        }

        /// <summary>Builds the draped polyline's points without drawing.</summary>
        private static Vector3[]? DrapedLine(IList<Vector3> pts, float step = 5f, bool closed = false)
        {
            if (pts == null || pts.Count < 2) return null;
            var outPts = new List<Vector3>();
            // A closed line adds one more segment, from the last point back to the first.
            int n = closed ? pts.Count : pts.Count - 1;
            for (int k = 0; k < n; k++)
            {
                Vector3 a = pts[k], b = pts[(k + 1) % pts.Count];
                // Each segment is split into parts of about `step` length, between 1 and 120
                // parts. For example, 23 units at step 5 gives 5 parts, and 1000 units gives the
                // cap of 120.
                int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / step), 1, 120);
                // The segment's end point is left out here. The next segment starts on it, and the
                // final point is added after the loop.
                for (int i = 0; i < steps; i++) outPts.Add(Drape(Vector3.Lerp(a, b, (float)i / steps)));
            }
            outPts.Add(Drape(closed ? pts[0] : pts[pts.Count - 1]));
            return outPts.ToArray();
        }

        /// <summary>Arc segment that drapes onto ground geometry.</summary>
        private void DrawDrapedArc(Vector3 center, float radius, float midDeg, float widthDeg, Color color)
        {
            // Radii of 0.5 or less draw nothing.
            if (radius <= 0.5f) return;
            // Arc length divided by 6 gives the step count. For example, radius 60 with width 90°
            // gives 94.2 / 6, rounded up to 16, and the result is clamped to between SmallSize and
            // 160.
            int steps = Mathf.Clamp(Mathf.CeilToInt(radius * Mathf.Deg2Rad * widthDeg / 6f), SmallSize, 160);
            var pts = new Vector3[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                // Angles run from mid − width/2 to mid + width/2 inclusive, so steps + 1 points
                // cover the arc.
                float deg = midDeg - widthDeg * 0.5f + widthDeg * i / steps;
                float rad = deg * Mathf.Deg2Rad;
                pts[i] = Drape(new Vector3(center.x + Mathf.Cos(rad) * radius, center.y,
                    center.z + Mathf.Sin(rad) * radius));
            }
            DrawWorldPolyline(pts, color);
        }

        private void DrawWorldBox(Bounds b, Color color)
        {
            // Static arrays instead of per-call new (the draw path runs per drag frame): this method is only ever
            // called sequentially (≤1 box at a time in OnGUI)
            Vector3 lo = b.min, hi = b.max;
            // The corners use the same bit pattern as OvFrameBox: bits 0, 1 and 2 of i choose lo
            // or hi per axis.
            var c = _ovBoxCorners;
            for (int i = 0; i < 8; i++)
                c[i] = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
            for (int e = 0; e < OvBoxEdges.Length; e++)
            {
                int[] edge = OvBoxEdges[e];
                // Each edge's buffer is allocated once on first use and kept for later calls.
                var buf = _ovBoxEdgeBuf[e] ?? (_ovBoxEdgeBuf[e] = new Vector3[edge.Length]);
                for (int k = 0; k < edge.Length; k++) buf[k] = c[edge[k]];
                DrawWorldPolyline(buf, color);
            }
        }

        /// <summary>World-space wireframe box in a rotated frame (optionally with a custom line width) – for
        /// drawing into the rotated world used by frame-aware objects.</summary>
        private void DrawWorldBox(Vector3 center, Quaternion rot, Vector3 size, Color color, float width)
        {
            // Same static arrays as the Bounds box above (all calls sequential) – no per-frame allocation while
            // dragging a frame-aware selected object
            Vector3 h = size * 0.5f;
            // Corners are the half size, rotated by `rot` and offset from the center, with the
            // same bit-to-axis pattern as above.
            var c = _ovBoxCorners;
            for (int i = 0; i < 8; i++)
                c[i] = center + rot * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y,
                    (i & 4) == 0 ? -h.z : h.z);
            for (int e = 0; e < OvBoxEdges.Length; e++)
            {
                int[] edge = OvBoxEdges[e];
                var buf = _ovBoxEdgeBuf[e] ?? (_ovBoxEdgeBuf[e] = new Vector3[edge.Length]);
                for (int k = 0; k < edge.Length; k++) buf[k] = c[edge[k]];
                DrawWorldPolyline(buf, color, width);
            }
        }

        /// <summary>One 2D line segment as a rotated filled rectangle (IMGUI has no line primitive).</summary>
        private void Line2(Vector2 a, Vector2 b, Color color, float width)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than half a pixel are not drawn.
            if (len < 0.5f) return;
            Matrix4x4 prev = GUI.matrix;
            Color prevColor = GUI.color;
            // This rotates about `a`: translate a to the origin, rotate by the segment angle, then
            // move back. It is multiplied onto the current matrix so any outer GUI transform still
            // applies.
            GUI.matrix = prev
                         * Matrix4x4.TRS(a, Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg), Vector3.one)
                         * Matrix4x4.Translate(-a);
            GUI.color = color;
            // The unrotated rect runs from a along +x for the segment length, centred on a's y, so
            // the rotation lays it along the segment.
            GUI.DrawTexture(new Rect(a.x, a.y - width * 0.5f, len, width), Texture2D.whiteTexture);
            GUI.color = prevColor;
            // Matrix and color are restored so later GUI drawing is not rotated or tinted.
            GUI.matrix = prev;
        }

        private void DrawWorldPolyline(Vector3[] points, Color color) => DrawWorldPolyline(points, color, 2f);

        private void DrawWorldPolyline(Vector3[] points, Color color, float width)
        {
            // Without a camera, nothing is drawn.
            if (points == null || Camera == null || Camera.Cam == null) return;
            Camera cam = Camera.Cam;
            // Two paths: real GL quads on the repaint pass (when the line material is available);
            // everything else falls back to the IMGUI rectangles.
            Material mat = Event.current.type == EventType.Repaint ? LineMaterial : null;
            bool started = false;
            // Screen space has y up from the bottom, and GUI space has y down from the top, hence
            // the flip.
            float guiH = Screen.height;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector3 s0 = cam.WorldToScreenPoint(points[i]);
                Vector3 s1 = cam.WorldToScreenPoint(points[i + 1]);
                // If either end lies behind the camera, the whole segment is dropped instead of
                // being clipped.
                if (s0.z < 0f || s1.z < 0f) continue;
                var p0 = new Vector2(s0.x, guiH - s0.y);
                var p1 = new Vector2(s1.x, guiH - s1.y);
                Vector2 d = p1 - p0;
                float len = d.magnitude;
                // Segments under one pixel on screen are skipped, which also keeps the division by
                // len below away from zero.
                if (len < 1f) continue;
                if (mat == null) { Line2(p0, p1, color, width); continue; }
                // GL state is opened only at the first visible segment and closed after the loop,
                // so a fully hidden line pushes nothing.
                if (!started)
                {
                    mat.SetPass(0);
                    GL.PushMatrix();
                    // Full-screen viewport so the GL lines aren't clipped to a smaller one
                    GL.Viewport(new Rect(0, 0, Screen.width, Screen.height));
                    GL.LoadPixelMatrix(0f, Screen.width, Screen.height, 0f); // top-left origin, like the repaint space
                    GL.Begin(GL.QUADS);
                    GL.Color(color);
                    started = true;
                }
                // The normal offset is half the width on each side, so each quad is `width` pixels
                // across.
                Vector2 nrm = new Vector2(-d.y, d.x) / len * (width * 0.5f); // perpendicular, as in Line2 above
                GL.Vertex3(p0.x + nrm.x, p0.y + nrm.y, 0f);
                GL.Vertex3(p1.x + nrm.x, p1.y + nrm.y, 0f);
                GL.Vertex3(p1.x - nrm.x, p1.y - nrm.y, 0f);
                GL.Vertex3(p0.x - nrm.x, p0.y - nrm.y, 0f);
            }
            if (started) { GL.End(); GL.PopMatrix(); }
        }

        /// <summary>Alpha-blended untextured material for the overlay's GL lines (Hidden/Internal-Colored,
        /// no culling, no depth write, always drawn on top).</summary>
        private static Material? LineMaterial
        {
            get
            {
                // Only one attempt is made. After a failure this returns null every time, and
                // drawing stays on the IMGUI path.
                if (_lineMat != null || _lineMatTried) return _lineMat;
                _lineMatTried = true; // don't keep hammering Shader.Find on failure
                var sh = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    Plugin.Log.LogWarning("[Forge/Editor] Kein Shader für GL-Linien – Overlay zeichnet Stück für Stück.");
                    return null;
                }
                // HideAndDontSave keeps the material out of the scene and out of saving. It stays
                // alive across scene loads.
                _lineMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                if (_lineMat.HasProperty("_SrcBlend")) _lineMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                if (_lineMat.HasProperty("_DstBlend")) _lineMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                if (_lineMat.HasProperty("_Cull")) _lineMat.SetInt("_Cull", (int)CullMode.Off);
                if (_lineMat.HasProperty("_ZWrite")) _lineMat.SetInt("_ZWrite", 0);
                if (_lineMat.HasProperty("_ZTest")) _lineMat.SetInt("_ZTest", (int)CompareFunction.Always);
                return _lineMat;
            }
        }

        /// <summary>Orientation cube in the view's bottom-left corner: clicking a face sets that view, clicking
        /// beside the faces returns to free 3D; with planets in the level, a switch below it aligns the camera
        /// to gravity.</summary>
        private void DrawViewCube()
        {
            EditorCamera? cam = Camera;
            if (cam == null || cam.Cam == null) return;
            // With planets in the level: a switch below the cube for gravity as "up".
            bool wantPlanets = ForgeEffectZone.HasPlanets;
            float switchH = wantPlanets ? 24f : 0f;
            const float SIDE = 104f, GAP = 27f;
            // The rect covers the cube square plus the caption below it, and the switch when there
            // are planets. A click anywhere inside it is handled by the cube.
            _cubeRect = new Rect(_viewRect.x + 16f, _viewRect.yMax - SIDE - 34f - switchH,
                                 SIDE, 130f + switchH);
            const float MID = SIDE * 0.5f, HALF = 30.16f;
            Vector2 mid = new Vector2(_cubeRect.x + MID, _cubeRect.y + MID);
            // Camera rotation inverse times UpFrame maps cube directions into view space. Project
            // flips y for GUI coordinates and scales by HALF around the cube's middle.
            Quaternion inv = Quaternion.Inverse(cam.Cam.transform.rotation) * cam.UpFrame;
            Vector2 Project(Vector3 br) { Vector3 v = inv * br; return mid + new Vector2(v.x, -v.y) * HALF; }

            Event e = Event.current;
            Vector2 m = e.mousePosition;
            bool left = GUI.enabled && e.type == EventType.MouseDown && e.button == 0;
            bool paint = e.type == EventType.Repaint;
            bool cubeHover = Hover(_cubeRect);
            string? tw = wantPlanets ? Loc.Tr("Oben = Schwerkraft", "Up = gravity") : null;
            Rect switchR = wantPlanets ? OvGravitySwitchRect(new Vector2(_cubeRect.center.x, _cubeRect.y + SIDE + GAP), tw) : default;
            bool switchHover = wantPlanets && GUI.enabled && switchR.Contains(m);

            var ring = new Color(Pal.Text.r, Pal.Text.g, Pal.Text.b, 0.9f);
            var shadow = new Color(0f, 0f, 0f, 0.45f);
            EditorCamera.View? picked = null;
            // hover plate behind the cube
            if (paint && cubeHover)
            {
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.6f);
                _card.Draw(new Rect(_cubeRect.x, _cubeRect.y, SIDE, SIDE), GUIContent.none, false, false, false, false);
                GUI.color = prev;
            }
            var faces = _cubeVisible;
            faces.Clear();
            for (int i = 0; i < OvCubeFaces.Length; i++)
            {
                (Vector3 n, Vector3 u, Vector3 r, EditorCamera.View v) = OvCubeFaces[i];
                Vector3 nv = inv * n;
                // In view space, faces toward the camera have negative z. Faces that are nearly
                // edge-on, down to −0.05, are dropped along with the back faces.
                if (nv.z > -0.05f) continue; // faces turned away are skipped
                var q = _cubeQuads[i];
                q[0] = Project(n + u + r); q[1] = Project(n - u + r);
                q[2] = Project(n - u - r); q[3] = Project(n + u - r);
                bool over = GUI.enabled && InPolygon(q, m);
                // When hovered quads overlap, the last visible one in OvCubeFaces order wins the
                // click.
                if (over) picked = v;
                // −nv.z is stored as the facing value: 1 means facing the camera head-on, and it
                // drops toward 0 as the face turns edge-on.
                faces.Add((q, -nv.z, v, over));
            }
            // The shared label style's font size is changed below and restored after painting.
            int sz = _worldLabel.fontSize;
            if (paint)
            {
                // faces first: the active view carries the accent tint, a hovered face a light plate
                foreach ((Vector2[] q, _, EditorCamera.View v, bool over) in faces)
                    if (cam.CurrentView == v) FillQuad(q, new Color(Pal.Accent.r, Pal.Accent.g, Pal.Accent.b, over ? 0.55f : 0.42f));
                    else if (over) FillQuad(q, new Color(1f, 1f, 1f, 0.22f));

                // wire in two passes (soft shadow first, then the ring) on top of all faces: the edges read against
                // both sky and dirt
                foreach ((Vector2[] q, _, _, _) in faces)
                    for (int i = 0; i < 4; i++) Line2(q[i] + new Vector2(0.8f, 1f), q[(i + 1) % 4] + new Vector2(0.8f, 1f), shadow, 2.4f);
                foreach ((Vector2[] q, _, _, _) in faces)
                    for (int i = 0; i < 4; i++) Line2(q[i], q[(i + 1) % 4], ring, 1.6f);

                _worldLabel.fontSize = 10;
                // labels in order (hovered first, then nearer): full label, else its initial, else none –
                // no pill may overlap one already placed
                for (int i = 1; i < faces.Count; i++)
                    for (int j = i; j > 0 && OvCubeBefore(faces[j], faces[j - 1]); j--)
                        (faces[j], faces[j - 1]) = (faces[j - 1], faces[j]);
                var placed = _cubePills;
                placed.Clear();
                foreach ((Vector2[] q, float dist, EditorCamera.View v, bool isOver) in faces)
                {
                    // Faces more oblique than 0.35 get no label. Past that, alpha is lerped from
                    // 0.55 at 0.35 up to 0.95 at 1.
                    if (dist < 0.35f) continue;
                    Vector2 fc = (q[0] + q[1] + q[2] + q[3]) * 0.25f;
                    string text = Upper(EditorCamera.ViewLabel(v));
                    Rect pill = OvCubePill(fc, text);
                    // If the full label collides, the pill and text are replaced by the initial
                    // and tested again. The face stays unlabelled only if the initial also
                    // collides.
                    if (OvAnyOverlap(placed, pill) && OvAnyOverlap(placed, pill = OvCubePill(fc, text = Initial(text))))
                        continue;
                    placed.Add(pill);
                    Color col = isOver ? Color.white
                        : new Color(Pal.Text.r, Pal.Text.g, Pal.Text.b, Mathf.Lerp(0.55f, 0.95f, (dist - 0.35f) / 0.65f));
                    WorldLabel(new Rect(fc.x - 40f, fc.y - 9f, 80f, 18f), text, col, TextAnchor.MiddleCenter);
                }
                // View 0 is free 3D. Otherwise the view goes in the low byte and the key value is
                // shifted above it, and the lambda reads the view back from the low byte.
                string cap = (int)cam.CurrentView == 0
                    ? Loc.Tr("3D · Seite anklicken", "3D · click a face")
                    : Txt("cube.caption", (int)cam.CurrentView | (OvViewKeys() << 8),
                        key => EditorCamera.ViewLabel((EditorCamera.View)(int)(key & 0xFF)) + " · " + UiPrefs.ViewKeyName(0) + " = 3D");
                _worldLabel.fontSize = HintSize;
                WorldLabel(new Rect(_cubeRect.x - 16f, _cubeRect.y + SIDE + 5f, SIDE + 32f, 18f),
                    cap, new Color(Pal.Text.r, Pal.Text.g, Pal.Text.b, 0.9f), TextAnchor.MiddleCenter);

                // gravity-"up" switch (only with a planet level): slider + label in one box
                if (wantPlanets) OvGravitySwitch(switchR, tw, EditorCamera.FollowsGravity, switchHover);
            }
            // Restored outside the paint block so every event leaves the style as it found it.
            _worldLabel.fontSize = sz;

            if (paint && switchHover)
                Tip(switchR, Loc.Tr("Kamera an der Planeten-Schwerkraft ausrichten: In einem Schwerkraftfeld zeigt Oben weg vom Zentrum – Horizont, Umsehen, Q/E und dieser Würfel (Seite Oben = Draufsicht auf die Fläche) rechnen dann damit. Außerhalb der Felder gilt Welt-Oben.",
                     "Align the camera to planet gravity: inside a gravity field, up points away from the centre – horizon, looking around, Q/E and this cube (Top face = straight down onto the surface) use it. Outside fields, world up applies."));
            else if (paint && cubeHover) Tip(_cubeRect, Txt("cube.tip", OvViewKeys(),
                    _ => Loc.Tr("Ansicht: Seite anklicken = ohne Perspektive von dort · daneben klicken = freies 3D · Tasten " + UiPrefs.ViewKeyName(0) + "/" + UiPrefs.ViewKeyName(1) + "/" + UiPrefs.ViewKeyName(2) + "/" + UiPrefs.ViewKeyName(3),
                                "View: click a face for a flat view from that side · click beside it for free 3D · keys " + UiPrefs.ViewKeyName(0) + "/" + UiPrefs.ViewKeyName(1) + "/" + UiPrefs.ViewKeyName(2) + "/" + UiPrefs.ViewKeyName(3))));

            // The switch is checked first, then a face, then the rest of the cube rect, so one
            // click triggers exactly one action. e.Use() stops the click from reaching the scene.
            if (left && switchHover) { EditorCamera.FollowsGravity = !EditorCamera.FollowsGravity; e.Use(); }
            else if (left && picked.HasValue) { cam.SetView(picked.Value); e.Use(); }
            else if (left && _cubeRect.Contains(m)) { cam.SetView(EditorCamera.View.Frei); e.Use(); }
        }

        /// <summary>The gravity-"up" switch's rect: a pill as wide as the text + switch + gaps, centred
        /// on <paramref name="top"/> (compact fonts while measuring).</summary>
        private Rect OvGravitySwitchRect(Vector2 top, string text)
        {
            // The font size is swapped to HintSize only while measuring, so the width matches the
            // size used when the text is drawn.
            int w = _worldLabel.fontSize;
            _worldLabel.fontSize = HintSize;
            // Width is three 6-pixel gaps, the 24-pixel track plus 3, and the text width.
            float width = 3f * 6f + (24f + 3f) + SizeOf(_worldLabel, text).x;
            _worldLabel.fontSize = w;
            return new Rect(Mathf.Round(top.x - width * 0.5f), top.y, width, HpCapH);
        }

        /// <summary>The gravity-"up" switch: slider (off left, on right, accent track) + menu text, the whole row one
        /// box.</summary>
        private void OvGravitySwitch(Rect r, string text, bool on, bool over)
        {
            Color prevBox = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, over ? 1f : 0.85f);
            _worldPill.Draw(r, GUIContent.none, false, false, false, false);
            float knobR = OlIndent;
            var inner = new Rect(r.x + 6f, r.y + 3f, 24f, knobR);
            (on ? _chipActive : _skin.textField).Draw(inner, GUIContent.none, false, false, false, false);
            _switchKnob.Draw(new Rect(on ? inner.xMax - knobR : inner.x, inner.y, knobR, knobR),
                GUIContent.none, false, false, false, false);
            Color tc = over ? Color.white : new Color(Pal.Text.r, Pal.Text.g, Pal.Text.b, 0.9f);
            GUI.color = new Color(Mathf.Lerp(tc.r, 1f, 0.3f), Mathf.Lerp(tc.g, 1f, 0.3f), Mathf.Lerp(tc.b, 1f, 0.3f), tc.a);
            _worldLabel.fontSize = HintSize;
            _worldLabel.alignment = TextAnchor.MiddleLeft;
            _worldLabel.Draw(new Rect(inner.xMax + 6f, r.y, r.xMax - inner.xMax - 6f, r.height), CC(text), false, false, false, false);
            // Alignment is set back to centre, the setting the other labels in this file draw
            // with.
            _worldLabel.alignment = TextAnchor.MiddleCenter;
            GUI.color = prevBox;
        }

        // Label order on the cube: the hovered face first, then the nearer face (larger depth value).
        private static bool OvCubeBefore((Vector2[] q, float dist, EditorCamera.View v, bool over) a,
                                         (Vector2[] q, float dist, EditorCamera.View v, bool over) b)
        {
            // A hovered face sorts before one that is not. Otherwise the larger facing value comes
            // first.
            return a.over != b.over ? a.over : a.dist > b.dist;
        }

        // True when r overlaps any of the rects already placed.
        private static bool OvAnyOverlap(List<Rect> rects, Rect r)
        {
            for (int i = 0; i < rects.Count; i++) if (rects[i].Overlaps(r)) return true;
            return false;
        }

    }
}
