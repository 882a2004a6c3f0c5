/*
 * Renders 3D model files and game items on a hidden stage far from the level, using one dedicated
 * camera and three point lights, and hands the result to IMGUI as a render texture. Load and Show
 * fill a case-insensitive cache of Model entries. Each entry is an inactive template plus drawable
 * parts, with skinned meshes baked to static meshes that Pose re-bakes whenever a clip is sampled.
 * LateUpdate renders only when Draw ran within the last two frames or a snapshot is pending. A
 * snapshot takes two LateUpdates: one renders into a separate texture, and the next reads it back
 * and invokes the callback. Orbit state, overlay, scout figure and floor drawings all share the
 * stage offset Studio and the single layer the camera culls to.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using UnityEngine;
using UnityEngine.Rendering;
using PrefabPreview = LorviNex.Editor.PrefabPreview;

namespace LorviNex.Airport
{
    /// <summary>A model in 3D, for the Workshop's viewer and for thumbnails.
    ///
    /// One shared render camera on a private stage far from the level, so the level's own lighting can't bleed in. It brings its own grid, scout
    /// figure and shadow blob so scale is legible, and markers for where an item is held.
    ///
    /// The camera only renders while something draws it (or a snapshot is pending); its image is drawn into the caller's rect.</summary>
    internal sealed class AssetViewer : MonoBehaviour
    {
        /// <summary>
        /// Every DrawMesh call and the stage object use this layer, and EnsureCamera sets the
        /// culling mask to 1 &lt;&lt; Layer, so the camera sees only what this class draws.
        /// </summary>
        private const int Layer = 31;
        /// <summary>
        /// World offset of the stage. Model, overlay and scout coordinates are stage-local and get
        /// Studio added when drawn; ScreenRay subtracts it again and MetersPerPixel adds it.
        /// </summary>
        static readonly Vector3 Studio = new Vector3(6000f, 6000f, 6000f);

        /// <summary>
        /// Keyed by the string Load builds (file, optional "|v" version, optional "|static") or by
        /// LoadTransient's "|thumb" key; comparison ignores case.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Model> _cache = new System.Collections.Generic.Dictionary<string, Model>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled with exactly three point lights by EnsureCamera; SetLight indexes 0 to 2 and is
        /// only called after EnsureCamera succeeded.
        /// </summary>
        readonly System.Collections.Generic.List<Light> _lights = new System.Collections.Generic.List<Light>();
        /// <summary>
        /// Inactive parent of every loaded template, so templates never render or run on their own;
        /// only their parts are drawn through the camera.
        /// </summary>
        Transform _holder;
        Camera _cam;
        /// <summary>
        /// Live-view target, sized to _wantW × _wantH in LateUpdate. Snapshots render into _snapRt
        /// instead, so the live image survives a snapshot.
        /// </summary>
        RenderTexture _rt;
        RenderTexture _snapRt;
        Model _current;
        /// <summary>
        /// Orbit state in degrees; _zoom divides the camera distance, so 2 halves it.
        /// </summary>
        float _yaw = 35f, _pitch = 18f, _zoom = 1f;
        Vector3 _pan;
        /// <summary>
        /// Starts at -100 so that unscaledTime - _lastInput already exceeds the 2.5 s idle
        /// threshold and auto-rotation begins at once.
        /// </summary>
        float _lastInput = -100f;
        bool _dragging;
        /// <summary>
        /// 0 means orbit, any other value pans; HandleInput maps mouse buttons onto these.
        /// </summary>
        int _dragButton;
        /// <summary>
        /// Frame of the last Draw call; LateUpdate treats the view as live while the current frame
        /// is at most two past it.
        /// </summary>
        int _drawnFrame = -100;
        int _wantW = 640, _wantH = 360;
        Mesh _quad, _capsule, _sphere, _cube;
        Material _gridMat, _blobMat, _scoutMat;
        Material _handMat, _arrowMat, _handGood, _handBad, _bodyMat, _bodyHitMat, _armMat, _markMat;
        MaterialPropertyBlock _markProps;
        Texture2D _gridTex;
        System.Action<Texture2D> _snapDone;
        Model _snapModel;
        /// <summary>
        /// 0 = idle, 1 = requested (render in the next LateUpdate), 2 = rendered this frame, read
        /// back in the following LateUpdate.
        /// </summary>
        int _snapState;
        int _snapW, _snapH;
        /// <summary>
        /// When set, the snapshot model is unloaded after its callback unless it is the current
        /// model or was requested again.
        /// </summary>
        bool _snapTransient;
        bool _snapGrid = true;
        bool _snapTransparent;
        /// <summary>
        /// NaN means no explicit yaw; LateUpdate then uses 30° for transparent snapshots and 35°
        /// otherwise.
        /// </summary>
        float _snapYaw = float.NaN;
        /// <summary>
        /// Optional item pose for the snapshot; when set, LateUpdate wraps it in an arrowless
        /// ItemOverlay.
        /// </summary>
        Matrix4x4? _snapPose;
        Transform _stage;
        readonly PreviewCharacter _scoutChar = new PreviewCharacter();
        /// <summary>
        /// Whether the PreviewCharacter is currently shown standing or holding; when neither,
        /// DrawScene falls back to a capsule and DrawItemMarkers to full-size hand spheres and
        /// arms.
        /// </summary>
        bool _realScout, _realHolding;

        /// <summary>
        /// FirstPerson only changes the camera when the active overlay has a Body; otherwise the
        /// orbit placement is used.
        /// </summary>
        internal ViewKind View;
        /// <summary>
        /// Applies only in Free view, while not dragging and after 2.5 s without input.
        /// </summary>
        internal bool AutoRotate = true;
        internal bool ShowGrid = true;
        internal bool ShowScout = true;
        /// <summary>
        /// Uniform scale of the drawn model when no overlay is active; Show and Snapshot reset it
        /// to 1.
        /// </summary>
        internal float ModelScale = 1f;

        /// <summary>
        /// Set in Awake, so with several instances the most recently awakened one is returned.
        /// </summary>
        internal static AssetViewer Instance { get; private set; }

        /// <summary>True while a snapshot is pending or being read back.</summary>
        internal bool Busy => _snapState != 0;

        /// <summary>
        /// Side and Top are fixed orbit angles set by SetView; any mouse-down outside first-person
        /// switches back to Free.
        /// </summary>
        internal enum ViewKind
        {
            Free = 0,
            FirstPerson = 1,
            Side = 2,
            Top = 3,
        }

        /// <summary>One loaded file: the hidden template, its drawable parts and its statistics.</summary>
        internal sealed class Model
        {
            internal string File;
            /// <summary>
            /// Last write time in UTC when read; DateTime.MinValue for game items and when the file
            /// time can't be read, so such entries are never reloaded by timestamp.
            /// </summary>
            internal System.DateTime Stamp;
            internal GameObject Template;
            /// <summary>
            /// Local bounds of all parts relative to the template root, or a unit cube at the
            /// origin when there are no parts.
            /// </summary>
            internal Bounds Bounds;
            internal int Vertices, Triangles, Materials;
            /// <summary>
            /// Set when loading throws or the file has no visible mesh; the entry still stays
            /// cached.
            /// </summary>
            internal string Error;
            /// <summary>Cache key: the file plus the sidecar version and whether it was loaded animated.</summary>
            internal string Key;
            /// <summary>
            /// Meshes with materials and a matrix relative to the template root; skinned entries
            /// point at baked copies.
            /// </summary>
            internal readonly System.Collections.Generic.List<PrefabPreview.Part> Parts = new System.Collections.Generic.List<PrefabPreview.Part>();
            internal readonly System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
            /// <summary>Frame in which the file was last checked; within that frame the cache answers without touching the disk.</summary>
            internal int CheckedFrame = -1;
            internal readonly System.Collections.Generic.List<string> Clips = new System.Collections.Generic.List<string>();
            internal int Clip = -2; // -2 = not chosen yet → first load picks a fitting one; -1 = bind pose; ≥0 = clip index
            internal string ClipName => Clip >= 0 && Clip < Clips.Count ? Clips[Clip] : null;
            internal Animation Anim;
            internal float ClipTime;
            internal bool Paused;
            /// <summary>The file the clips were borrowed from, if any.</summary>
            internal string BorrowedFrom;
            /// <summary>
            /// Part is the index into Parts that the baked mesh occupies, so Pose can update that
            /// part's matrix after re-baking.
            /// </summary>
            internal readonly System.Collections.Generic.List<(SkinnedMeshRenderer Source, Mesh Baked, int Part)> Skins = new System.Collections.Generic.List<(SkinnedMeshRenderer, Mesh, int)>();
            /// <summary>
            /// Local transform of every node, captured once; Pose restores it before each sample so
            /// bones a clip doesn't animate return to rest.
            /// </summary>
            internal readonly System.Collections.Generic.List<(Transform Bone, Vector3 Position, Quaternion Rotation, Vector3 Scale)> Rest = new System.Collections.Generic.List<(Transform, Vector3, Quaternion, Vector3)>();
        }

        /// <summary>How an item is held: hands, body, facing arrow and markers drawn around the model.</summary>
        internal sealed class ItemOverlay
        {
            /// <summary>
            /// Hand positions in holder space, drawn without applying Pose.
            /// </summary>
            internal Vector3[] Hands = System.Array.Empty<Vector3>();
            internal bool Arrow = true;
            internal Vector3 ArrowFrom = Vector3.zero, ArrowDir = Vector3.forward;
            /// <summary>Markers, each with its own colour.</summary>
            internal readonly System.Collections.Generic.List<(Vector3 Position, Color Colour)> Marks = new System.Collections.Generic.List<(Vector3, Color)>();
            /// <summary>Where the item sits relative to the holder.</summary>
            internal Matrix4x4 Pose = Matrix4x4.identity;
            /// <summary>Hold-check result per hand (same index as Hands) – green/red spheres.</summary>
            internal bool[] HandOk;
            /// <summary>Per-hand orientations, passed on to the scout figure's holding pose.</summary>
            internal Quaternion[] HandRots;
            /// <summary>Whether the item intrudes into the holder's body – the body is then drawn red.</summary>
            internal bool BodyHit;
            /// <summary>The holder's body; drives the first-person camera and the body markers.</summary>
            internal LorviNex.Build.Items.ItemHold.Body Body;
        }

        /// <summary>
        /// Frame of the last SetOverlay call; the overlay expires two frames later.
        /// </summary>
        private ItemOverlay _overlay; private int _overlayFrame = -100;

        /// <summary>
        /// Has to be called every frame (or at least every other) to keep the overlay shown;
        /// passing null removes it at once.
        /// </summary>
        internal void SetOverlay(ItemOverlay overlay)
        {
            _overlay = overlay;
            _overlayFrame = Time.frameCount;
        }

        /// <summary>The overlay, if it was set this frame or in the last two.</summary>
        private ItemOverlay ActiveOverlay => _overlay != null && Time.frameCount - _overlayFrame <= 2 ? _overlay : null;

        void Awake()
        {
            // Makes this component reachable through Instance; nothing else is set up until the
            // first render needs the camera.
            Instance = this;
        }

        /// <summary>Takes another file's animation clips onto this model by bone names. Returns an error text, or null on success.</summary>
        internal string Borrow(Model m, string sourceFile, out int matched, out int bones)
        {
            // Out values are zeroed first so every early error return reports 0 matched of 0
            // bones.
            matched = 0;
            bones = 0;
            if (m?.Template == null) return Loc.Tr("Modell nicht geladen.", "Model not loaded.");
            // Loads the source through the normal cache with default options, so it may stay
            // cached afterwards like any other model.
            var source = Load(sourceFile);
            if (source?.Template == null)
                return Loc.Tr("Animationsquelle ließ sich nicht laden.", "Couldn’t load the animation source.") + (source?.Error != null ? " " + source.Error : "");
            var found = ModelAnimations.Find(source.Template);
            if (found == null || found.Clips.Count == 0) return Loc.Tr("Die Quelle hat keine Animationen.", "The source has no animations.");
            var borrowed = ModelAnimations.Borrow(m.Template, found, out matched, out bones);
            // Recorded before the match check, so it is also set when the call returns the
            // bone-name error below.
            m.BorrowedFrom = sourceFile;
            if (borrowed.Clips.Count == 0)
                return Loc.Tr("Die Knochen heißen anders – diese Quelle passt nicht zur Figur.", "The bones are named differently – this source doesn’t fit the figure.");
            // Removes the model's own Animation components so the one bound below is the only one;
            // DestroyImmediate takes effect before Bind runs.
            foreach (var old in m.Template.GetComponentsInChildren<Animation>(true)) Object.DestroyImmediate(old);
            // First borrow on a model without clips captures the current transforms as rest pose;
            // otherwise the stored rest pose is restored so the previous clip's last sample
            // doesn't carry over.
            if (m.Rest.Count == 0)
            {
                foreach (var t in m.Template.GetComponentsInChildren<Transform>(true))
                    m.Rest.Add((t, t.localPosition, t.localRotation, t.localScale));
            }
            else
            {
                foreach (var (bone, position, rotation, scale) in m.Rest)
                {
                    if (bone == null) continue;
                    bone.localPosition = position;
                    bone.localRotation = rotation;
                    bone.localScale = scale;
                }
            }
            m.Anim = ModelAnimations.Bind(borrowed, m.Template.transform, null);
            // Clips are never played by the Animation component; Pose samples them manually at
            // ClipTime.
            m.Anim.playAutomatically = false;
            m.Clips.Clear();
            foreach (AnimationState state in m.Anim) m.Clips.Add(state.name);
            // Resetting to -2 lets AutoPlay pick a default from the new clip list as on a first
            // load.
            m.Clip = -2;
            AutoPlay(m);
            return null;
        }

        /// <summary>Picks a fitting clip the first time a model is shown.</summary>
        internal void AutoPlay(Model m)
        {
            // Only acts while no choice was made (-2); an explicit bind pose (-1) or clip index is
            // kept.
            if (m == null || m.Clip != -2) return;
            var clip = ModelAnimations.DefaultClip(m.Clips);
            // No fitting default gives -1, which SetClip turns into the bind pose.
            SetClip(m, clip != null ? m.Clips.IndexOf(clip) : -1);
        }

        internal void SetClip(Model m, int index)
        {
            if (m == null || m.Anim == null) return;
            // Any index outside the clip list, negative or too large, becomes -1, the bind pose.
            m.Clip = index >= 0 && index < m.Clips.Count ? index : -1;
            m.ClipTime = 0f;
            // Applied immediately so the new choice shows even while LateUpdate isn't advancing
            // the clip.
            Pose(m);
        }

        /// <summary>Resets the skeleton to its rest pose, samples the current clip and re-bakes the skinned parts.</summary>
        static void Pose(Model m)
        {
            if (m?.Anim == null || m.Template == null) return;
            // Restoring the rest pose first matters because SampleAnimation only writes the curves
            // the clip has; other bones would keep values from an earlier clip.
            foreach (var (bone, position, rotation, scale) in m.Rest)
            {
                if (bone == null) continue;
                bone.localPosition = position;
                bone.localRotation = rotation;
                bone.localScale = scale;
            }
            var clip = m.ClipName != null ? m.Anim.GetClip(m.ClipName) : null;
            // Time wraps by the clip length, e.g. ClipTime 5.3 on a 2 s clip samples at 1.3 s; a
            // zero-length clip is always sampled at 0.
            if (clip != null) clip.SampleAnimation(m.Anim.gameObject, clip.length > 0f ? m.ClipTime % clip.length : 0f);
            // Same basis as CollectParts: the inverse of the template root's position and rotation
            // without scale, so the re-baked matrices stay relative to the root just as the stored
            // parts are.
            var basis = Matrix4x4.TRS(m.Template.transform.position, m.Template.transform.rotation, Vector3.one).inverse;
            foreach (var (source, baked, part) in m.Skins)
            {
                // Skips entries whose renderer or baked mesh was destroyed, and indices past the
                // part list.
                if (source == null || baked == null || part >= m.Parts.Count) continue;
                source.BakeMesh(baked);
                // A baked mesh is in the renderer's space, so the part's matrix is replaced with
                // the matrix ModelAnimations.BakedMatrix gives for that transform.
                m.Parts[part].Rel = basis * ModelAnimations.BakedMatrix(source.transform);
            }
        }

        /// <summary>
        /// Lazily created hidden root at Studio on the viewer's layer; it survives scene loads and
        /// is rebuilt if destroyed.
        /// </summary>
        internal Transform Stage
        {
            get
            {
                if (_stage != null) return _stage;
                var go = new GameObject("LorviNex_ViewerStage") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
                Object.DontDestroyOnLoad(go);
                go.transform.position = Studio;
                return _stage = go.transform;
            }
        }

        /// <summary>
        /// FirstPerson matches no case and keeps the current yaw and pitch; zoom and pan are reset
        /// in every case.
        /// </summary>
        internal void SetView(ViewKind kind)
        {
            View = kind;
            _zoom = 1f;
            _pan = Vector3.zero;
            // Counts as input, so auto-rotation waits 2.5 s before turning away from the chosen
            // angle.
            _lastInput = Time.unscaledTime;
            switch (kind)
            {
                case ViewKind.Side:
                    _yaw = -90f;
                    _pitch = 0f;
                    break;
                case ViewKind.Top:
                    _yaw = 0f;
                    // 89° rather than 90° keeps Quaternion.Euler from looking straight down, where
                    // yaw and roll would coincide.
                    _pitch = 89f;
                    break;
                case ViewKind.Free:
                    _yaw = 35f;
                    _pitch = 18f;
                    break;
            }
        }

        /// <summary>A ray through the viewer's image at a GUI position, in stage-local coordinates.</summary>
        internal bool ScreenRay(Rect r, Vector2 mouse, out Ray ray)
        {
            // Uses the camera placement of the last render, so it matches the image currently
            // shown by Draw.
            ray = default;
            if (_cam == null || r.width < 1f || r.height < 1f) return false;
            // GUI y grows downward and viewport y upward, hence the flip. Example: rect (100, 50,
            // 200, 100) and mouse (200, 75) give viewport (0.5, 0.75).
            var viewport = new Vector3((mouse.x - r.x) / r.width, 1f - (mouse.y - r.y) / r.height, 0f);
            if (viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return false;
            var world = _cam.ViewportPointToRay(viewport);
            // Origin moved back by Studio so the ray is in the same stage-local space as model
            // bounds, hands and markers.
            ray = new Ray(world.origin - Studio, world.direction);
            return true;
        }

        internal Vector3 CamRight => _cam != null ? _cam.transform.right : Vector3.right;
        internal Vector3 CamUp => _cam != null ? _cam.transform.up : Vector3.up;

        /// <summary>
        /// Size in metres that one GUI pixel of height covers at the given stage-local point, for
        /// converting mouse movement into world movement.
        /// </summary>
        internal float MetersPerPixel(Rect r, Vector3 at)
        {
            // Fallback when nothing was rendered yet or the rect is degenerate.
            if (_cam == null || r.height < 1f) return 0.002f;
            // Depth along the view axis, clamped to 5 cm so points at or behind the camera don't
            // give zero or negative sizes.
            float depth = Mathf.Max(0.05f, Vector3.Dot(Studio + at - _cam.transform.position, _cam.transform.forward));
            // Visible height at that depth divided by the rect height. Example: fov 30°, depth 2
            // m, rect height 360 gives 2·2·tan 15° / 360 ≈ 0.003 m per pixel.
            return 2f * depth * Mathf.Tan(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / r.height;
        }

        /// <summary>Bounds of the posed composite: the item under the overlay's pose plus hands, holder and arrow; without an overlay, the
        /// model bounds under ModelScale.</summary>
        private Bounds Posed(Bounds b, ItemOverlay o)
        {
            if (o == null)
            {
                // ModelScale sizes the drawn model, so the framing has to follow it
                return Mathf.Approximately(ModelScale, 1f) ? b : new Bounds(b.center * ModelScale, b.size * ModelScale);
            }
            // Transforms all eight box corners rather than the extents, so a rotated pose yields
            // the correct enclosing box. Bit 1 of i picks x, bit 2 y, bit 4 z: i = 5 gives (max.x,
            // min.y, max.z).
            var bounds = new Bounds(o.Pose.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(o.Pose.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
            // Hands, body and arrow are already in holder space, so they are added without the
            // pose.
            foreach (var h in o.Hands ?? System.Array.Empty<Vector3>()) bounds.Encapsulate(h);
            // the holder's origin belongs in the frame too
            bounds.Encapsulate(Vector3.zero);
            if (o.Body != null)
            {
                bounds.Encapsulate(new Bounds(o.Body.Head, Vector3.one * o.Body.HeadRadius * 2f));
                bounds.Encapsulate(o.Body.TorsoA);
            }
            // The arrow length depends on the bounds gathered so far, so it has to be added last.
            if (o.Arrow) bounds.Encapsulate(o.ArrowFrom + o.ArrowDir.normalized * ArrowLength(bounds));
            return bounds;
        }
        /// <summary>
        /// Example: extents (1, 1, 1) have magnitude 1.73, giving 1.56; very small or large items
        /// are clamped to 0.3 and 3.
        /// </summary>
        static float ArrowLength(Bounds b) => Mathf.Clamp(b.extents.magnitude * 0.9f, 0.3f, 3f);

        /// <summary>
        /// Returns the viewer's state as a JSON object: current file and error, camera and
        /// render-texture state, frames since the last Draw, snapshot stage, stage materials, scout
        /// status and the distinct shader names of the current model.
        /// </summary>
        internal JObject Diagnostics()
        {
            return new JObject
            {
                ["file"] = _current?.File,
                ["error"] = _current?.Error,
                ["parts"] = _current?.Parts.Count ?? 0,
                ["bounds"] = _current != null ? $"{_current.Bounds.center} / {_current.Bounds.size}" : null,
                ["camera"] = _cam != null,
                ["cameraEnabled"] = _cam != null && _cam.enabled,
                ["cameraPos"] = _cam != null ? _cam.transform.position.ToString() : null,
                ["rt"] = _rt != null ? $"{_rt.width}x{_rt.height} created={_rt.IsCreated()}" : null,
                ["framesSinceDrawn"] = Time.frameCount - _drawnFrame,
                ["snapState"] = _snapState,
                ["lights"] = _lights.Count,
                ["grid"] = _gridMat != null,
                ["scout"] = _scoutMat != null,
                ["scoutModel"] = _scoutChar.Status,
                ["scoutShown"] = _realScout ? "stehend" : _realHolding ? "hält Item" : "aus",
                ["materials"] = _current == null ? null
                    : string.Join(", ", _current.Parts.SelectMany(p => p.Materials ?? System.Array.Empty<Material>())
                        .Where(m => m != null).Select(m => m.shader != null ? m.shader.name : "?").Distinct()),
            };
        }

        /// <summary>Points the viewer at one file. A sidecar and its version make a separate cache entry; a new file resets the view.</summary>
        internal Model Show(string file, ModelSidecar sidecar = null, int version = 0, System.Collections.Generic.IEnumerable<string> roots = null, bool animated = true)
        {
            // Reset on every call, so a caller that scales the model has to set ModelScale again
            // after Show.
            ModelScale = 1f;
            // A null or empty file clears the current model; the cache is left as is.
            if (string.IsNullOrEmpty(file))
            {
                _current = null;
                return null;
            }
            var model = Load(file, sidecar, version, roots, 0, animated);
            if (model != _current)
            {
                // A new version or animation mode of the same file keeps the camera angle; only a
                // different file resets the view.
                bool sameFile = _current != null && string.Equals(_current.File, file, System.StringComparison.OrdinalIgnoreCase);
                _current = model;
                if (!sameFile) ResetView();
            }
            return model;
        }

        /// <summary>Loads a file or game item into the cache, reloading it when the file on disk changed.</summary>
        internal Model Load(string file, ModelSidecar sidecar = null, int version = 0, System.Collections.Generic.IEnumerable<string> roots = null, int maxTexture = 0, bool animated = true)
        {
            // Game items are identified by name and have no file on disk, so they have no
            // timestamp to compare.
            bool game = GameModels.Is(file);
            // Example: "a.fbx" with a sidecar at version 3, loaded static, becomes
            // "a.fbx|v3|static"; without a sidecar the version is ignored.
            string key = (sidecar != null ? file + "|v" + version : file) + (animated ? "" : "|static");
            int frame = Time.frameCount;
            // Within one frame a cached entry answers without touching the disk, however often
            // Load is called.
            if (_cache.TryGetValue(key, out var cached) && cached.CheckedFrame == frame) return cached;
            System.DateTime stamp;
            try
            {
                // The stamp read fails for missing or inaccessible files; MinValue then stands for
                // them, so a broken entry is compared against MinValue on the next check.
                stamp = game ? System.DateTime.MinValue : System.IO.File.GetLastWriteTimeUtc(file);
            }
            catch
            {
                stamp = System.DateTime.MinValue;
            }
            // Unchanged on disk: the entry, including a stored error, is reused and only marked as
            // checked this frame.
            if (cached != null && cached.Stamp == stamp)
            {
                cached.CheckedFrame = frame;
                return cached;
            }
            // Changed on disk: the old entry is dropped before the new load so its template and
            // baked meshes are destroyed.
            if (cached != null) Unload(cached);
            // Other keys of the same file, like older sidecar versions, are dropped too, except
            // the model a pending snapshot still needs.
            foreach (var stale in _cache.Values.Where(m => m.File == file && m.Key != key && !ReferenceEquals(m, _snapModel)).ToList())
                Unload(stale);
            // Past 16 entries the cache is cleared wholesale except for the current model and the
            // snapshot model.
            if (_cache.Count > 16)
            {
                foreach (var old in _cache.Values.Where(m => m != _current && !ReferenceEquals(m, _snapModel)).ToList())
                    Unload(old);
            }

            // Stored before loading so that a failed load is cached as well, carrying its Error.
            var model = new Model { File = file, Stamp = stamp, Key = key, CheckedFrame = frame };
            _cache[key] = model;
            try
            {
                EnsureHolder();
                // The texture size limit is a static setting, so it is changed only around the
                // import and restored in the finally block even when the import throws.
                int maxSize = TextureResolver.MaxSize;
                TextureResolver.MaxSize = maxTexture;
                GameObject template;
                try
                {
                    template = game
                        ? GameModels.Clone(GameModels.Prefab(file), _holder)
                        : ModelImport.Load(file, _holder, model.Warnings, sidecar, roots, null, animated);
                }
                finally
                {
                    TextureResolver.MaxSize = maxSize;
                }
                // Caught right below, turning a missing game item into the model's Error like any
                // other load failure.
                if (template == null)
                    throw new System.InvalidOperationException(Loc.Tr("Spiel-Item nicht gefunden: ", "Game item not found: ") + file);
                // Game item names can contain ':', which is replaced for the object name.
                template.name = "Viewer_" + (game ? file.Replace(':', '_') : System.IO.Path.GetFileNameWithoutExtension(file));
                model.Template = template;
                CollectParts(model);
            }
            catch (System.Exception e)
            {
                model.Error = e.Message;
                Plugin.Log.LogWarning("[Forge] 3D-Betrachter: '" + file + "' – " + e.Message);
            }
            return model;
        }

        /// <summary>
        /// Drops every cached entry of the file regardless of version or mode, so the next Load
        /// re-imports it; comparison ignores case.
        /// </summary>
        internal void Forget(string file)
        {
            foreach (var m in _cache.Values.Where(m => string.Equals(m.File, file, System.StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(m, _snapModel))
                .ToList()) Unload(m);
        }

        /// <summary>
        /// Removes one entry: baked meshes, template and cache slot. Object.Destroy is deferred to
        /// the end of the frame.
        /// </summary>
        void Unload(Model m)
        {
            foreach (var (_, baked, _) in m.Skins) if (baked != null) Object.Destroy(baked);
            m.Skins.Clear();
            if (m.Template != null) Object.Destroy(m.Template);
            // the cache is keyed by Key; File only for entries without one
            _cache.Remove(m.Key ?? m.File);
            // Clearing _current makes LateUpdate stop rendering the live view until a new model is
            // shown.
            if (ReferenceEquals(_current, m)) _current = null;
        }

        /// <summary>
        /// Creates the inactive parent on first use; it survives scene loads.
        /// </summary>
        void EnsureHolder()
        {
            if (_holder != null) return;
            var go = new GameObject("LorviNex_ViewerModels");
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            _holder = go.transform;
        }

        static void CollectParts(Model model)
        {
            // The inverse of the root's position and rotation, without its scale, so every Rel is
            // relative to the root and keeps the root scale in it.
            var transform = model.Template.transform;
            var basis = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var materials = new System.Collections.Generic.HashSet<Material>();
            foreach (var filter in transform.GetComponentsInChildren<MeshFilter>(true))
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                // Mesh filters without a mesh or without a MeshRenderer have nothing to draw and
                // are skipped.
                if (filter.sharedMesh == null || renderer == null) continue;
                model.Parts.Add(new PrefabPreview.Part
                {
                    Mesh = filter.sharedMesh,
                    Materials = renderer.sharedMaterials,
                    Rel = basis * filter.transform.localToWorldMatrix,
                });
                foreach (var m in renderer.sharedMaterials) if (m != null) materials.Add(m);
            }

            // Skinned meshes too: a model that animates keeps most of its volume in SkinnedMeshRenderers. Each one with bones is baked
            // into an ordinary Mesh and placed by ModelAnimations.BakedMatrix.
            foreach (var skin in transform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skin.sharedMesh == null) continue;
                var mesh = skin.sharedMesh;
                // Only renderers with bones are baked; one without bones is drawn from its shared
                // mesh with the plain localToWorld matrix.
                if (skin.bones != null && skin.bones.Length > 0)
                {
                    mesh = new Mesh { name = skin.sharedMesh.name + "_viewer" };
                    skin.BakeMesh(mesh);
                    // kept so Pose can re-bake it for the current clip frame
                    model.Skins.Add((skin, mesh, model.Parts.Count));
                }
                // A baked mesh sits in the space given by ModelAnimations.BakedMatrix, a shared
                // mesh in the renderer's usual localToWorld space.
                var m = mesh != skin.sharedMesh
                    ? ModelAnimations.BakedMatrix(skin.transform)
                    : skin.transform.localToWorldMatrix;
                model.Parts.Add(new PrefabPreview.Part { Mesh = mesh, Materials = skin.sharedMaterials, Rel = basis * m });
                foreach (var mat in skin.sharedMaterials) if (mat != null) materials.Add(mat);
            }

            // The file's own clips, with the rest pose each sample starts from
            model.Anim = model.Skins.Count > 0 ? transform.GetComponentInChildren<Animation>(true) : null;
            if (model.Anim != null)
            {
                foreach (AnimationState state in model.Anim) model.Clips.Add(state.name);
                foreach (var t in transform.GetComponentsInChildren<Transform>(true))
                    model.Rest.Add((t, t.localPosition, t.localRotation, t.localScale));
            }

            // Counts cover every drawn part, baked ones included; triangles are index counts per
            // submesh divided by three.
            foreach (var part in model.Parts)
            {
                model.Vertices += part.Mesh.vertexCount;
                for (int i = 0; i < part.Mesh.subMeshCount; i++)
                    model.Triangles += (int)(part.Mesh.GetIndexCount(i) / 3);
            }

            model.Materials = materials.Count;
            model.Bounds = model.Parts.Count > 0 ? PrefabPreview.LocalBounds(model.Parts)
                : new Bounds(Vector3.zero, Vector3.one);
            // Zero parts still get a unit-cube bound so framing has something to aim at, plus an
            // error message.
            if (model.Parts.Count == 0) model.Error = Loc.Tr("Die Datei enthält kein sichtbares Mesh.", "The file contains no visible mesh.");
        }

        /// <summary>
        /// Leaves View unchanged; setting _lastInput to -100 lets auto-rotation resume at once.
        /// </summary>
        internal void ResetView()
        {
            _yaw = 35f;
            _pitch = 18f;
            _zoom = 1f;
            _pan = Vector3.zero;
            _lastInput = -100f;
        }

        /// <summary>Draws the last rendered image into the rect and asks for a render target of the rect's size.</summary>
        internal void Draw(Rect r, float guiScale, float radius)
        {
            // Marks the view live for LateUpdate; the image drawn below is the one rendered in an
            // earlier LateUpdate.
            _drawnFrame = Time.frameCount;
            // Requested size in pixels, clamped to 64..2048. Example: a 300 × 200 rect at guiScale
            // 2 asks for 600 × 400; a 20 px wide rect still gets 64.
            _wantW = Mathf.Clamp(Mathf.RoundToInt(r.width * guiScale), 64, 2048);
            _wantH = Mathf.Clamp(Mathf.RoundToInt(r.height * guiScale), 64, 2048);
            // ScaleAndCrop keeps the aspect ratio because LateUpdate tolerates up to 2 px of size
            // difference before reallocating.
            if (Event.current.type == EventType.Repaint && _rt != null && _rt.IsCreated())
                GUI.DrawTexture(r, _rt, ScaleMode.ScaleAndCrop, false, 0f, Color.white, 0f, radius);
        }

        /// <summary>Orbit, pan and zoom with the mouse; a double click resets the view.</summary>
        internal void HandleInput(Rect r, bool clipOk = true, bool leftOrbits = true)
        {
            var e = Event.current;
            // clipOk lets the caller reject clicks that fall inside the rect but outside a visible
            // clip region.
            bool inside = clipOk && r.Contains(e.mousePosition);
            switch (e.type)
            {
                case EventType.MouseDown:
                    // With leftOrbits false the left button is left to the caller, and only right
                    // and middle buttons are handled.
                    if (!inside || e.button > 2 || (!leftOrbits && e.button == 0)) break;
                    if (e.button == 0 && e.clickCount == 2)
                    {
                        ResetView();
                        e.Use();
                    }
                    else if (View == ViewKind.FirstPerson)
                    {
                        e.Use();
                    }
                    else
                    {
                        View = ViewKind.Free;
                        _dragging = true;
                        // With leftOrbits the pressed button is used as is (left orbits, right and
                        // middle pan); otherwise right orbits and middle pans.
                        _dragButton = leftOrbits ? e.button : e.button == 1 ? 0 : 2;
                        _lastInput = Time.unscaledTime;
                        // Takes keyboard focus away from any text field so the drag doesn't type
                        // into it.
                        GUIUtility.keyboardControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (!_dragging) break;
                    if (_dragButton == 0)
                    {
                        _yaw += e.delta.x * 0.45f;
                        // 0.45° yaw and 0.35° pitch per pixel; pitch is clamped to -8°..85° so the
                        // camera never flips over the top.
                        _pitch = Mathf.Clamp(_pitch + e.delta.y * 0.35f, -8f, 85f);
                    }
                    else
                    {
                        // Pan speed scales with the framing distance, so a drag moves roughly the
                        // same screen fraction for small and large models.
                        float distance = Distance(30f);
                        var rotation = Quaternion.Euler(_pitch, _yaw, 0f);
                        _pan += (rotation * Vector3.left * e.delta.x + rotation * Vector3.up * e.delta.y) * distance * 0.0016f;
                    }
                    _lastInput = Time.unscaledTime;
                    e.Use();
                    break;
                case EventType.ScrollWheel:
                    if (!inside) break;
                    // Each wheel step scales zoom by a factor (e.g. delta 3 gives ×0.865), clamped
                    // to 0.3..5.
                    _zoom = Mathf.Clamp(_zoom * (1f - e.delta.y * 0.045f), 0.3f, 5f);
                    _lastInput = Time.unscaledTime;
                    e.Use();
                    break;
            }
            // rawType catches a release even when the event was already used or happened outside
            // the rect, so a drag can't stay stuck.
            if (e.rawType == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                if (e.type == EventType.MouseUp) e.Use();
            }
        }

        Bounds Framing()
        {
            // Stage-local bounds the orbit frames: the posed composite, plus the scout spot when
            // ShowScout is on.
            var bounds = _current != null ? Posed(_current.Bounds, ActiveOverlay) : new Bounds(Vector3.zero, Vector3.one);
            if (ShowScout && _current != null) bounds.Encapsulate(ScoutBounds(bounds));
            return bounds;
        }

        /// <summary>Where the scout figure stands: to the right of the model, on its floor.</summary>
        Bounds ScoutBounds(Bounds model)
        {
            // Places the figure right of the model with a gap of max(0.5, 12 % of the width) plus
            // 0.3. Example: max.x 1 and width 2 give x = 1 + 0.5 + 0.3 = 1.8.
            float x = model.max.x + Mathf.Max(0.5f, model.size.x * 0.12f) + 0.3f;
            float height = _scoutChar.Height;
            return new Bounds(new Vector3(x, model.min.y + height * 0.5f, model.center.z), new Vector3(0.6f, height, 0.6f));
        }

        void PlaceScout(Model m, bool scout, ItemOverlay overlay)
        {
            _realScout = _realHolding = false;
            // A holder body with hands shows the figure holding the item, taking precedence over
            // the standing scout.
            if (overlay?.Body != null && overlay.Hands != null && overlay.Hands.Length > 0)
            {
                _realHolding = _scoutChar.ShowHolding(Studio, overlay.Body, overlay.Hands, overlay.HandRots, View != ViewKind.FirstPerson);
            }
            else if (scout && m != null)
            {
                var posed = Posed(m.Bounds, overlay);
                var spot = ScoutBounds(posed);
                // Feet at the model's lowest point, turned 210° about the vertical axis.
                _realScout = _scoutChar.ShowStanding(Studio + new Vector3(spot.center.x, posed.min.y, spot.center.z), Quaternion.Euler(0f, 210f, 0f));
            }
            // Hidden whenever neither pose could be shown, so no figure from an earlier frame
            // remains.
            if (!_realScout && !_realHolding) _scoutChar.Hide();
        }

        /// <summary>
        /// Distance at which a sphere of the framing radius fits the field of view, with 2 %
        /// margin, divided by zoom. Example: radius 1 and fov 30° give 1 / sin 15° · 1.02 ≈ 3.94.
        /// </summary>
        float Distance(float fov = 30f)
            => Mathf.Max(Framing().extents.magnitude, 0.25f) / Mathf.Sin(fov * 0.5f * Mathf.Deg2Rad) * 1.02f / _zoom;

        void LateUpdate()
        {
            // Live means drawn within the last two frames with a current model that has parts.
            bool live = Time.frameCount - _drawnFrame <= 2 && _current != null && _current.Parts.Count > 0;

            // a snapshot rendered last frame: read it back and hand it over
            if (_snapState == 2)
            {
                Texture2D shot = null;
                var previous = RenderTexture.active;
                try
                {
                    // ReadPixels copies from the active render target, so _snapRt is made active
                    // and the previous target restored in finally.
                    RenderTexture.active = _snapRt;
                    shot = new Texture2D(_snapW, _snapH, _snapTransparent ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
                    shot.ReadPixels(new Rect(0f, 0f, _snapW, _snapH), 0, 0);
                    shot.Apply();
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("[Forge] Asset-Vorschaubild: " + e.Message);
                    if (shot != null) Object.Destroy(shot);
                    shot = null;
                }
                finally
                {
                    RenderTexture.active = previous;
                }
                var done = _snapDone;
                var snapped = _snapModel;
                bool transient = _snapTransient;
                _snapDone = null;
                // State is cleared before the callback so the callback can request another
                // snapshot; the unload check below then spares a model that was asked for again.
                _snapState = 0;
                _snapModel = null;
                if (_cam != null)
                {
                    // Back to the live target and background colour, undoing the snapshot's
                    // settings.
                    _cam.targetTexture = _rt;
                    _cam.backgroundColor = WorkshopPanel.Ws.Studio;
                }
                _snapPose = null;
                _snapTransparent = false;
                _snapYaw = float.NaN;
                try
                {
                    done?.Invoke(shot);
                }
                finally
                {
                    // The texture lives only for the callback; a caller that wants to keep the
                    // image has to copy it inside.
                    if (shot != null) Object.Destroy(shot);
                }
                if (transient && snapped != null && snapped != _current && snapped != _snapModel) Unload(snapped);
            }

            // Clips advance only while the view is live, using unscaled time so a paused game
            // doesn't stop them.
            if (live && _current.Anim != null && _current.Clip >= 0)
            {
                if (!_current.Paused) _current.ClipTime += Time.unscaledDeltaTime;
                Pose(_current);
            }

            // A requested snapshot whose model was unloaded in the meantime or has no parts is
            // answered with null.
            bool snapping = _snapState == 1 && _snapModel != null && _snapModel.Parts.Count > 0;
            if (_snapState == 1 && !snapping)
            {
                var done = _snapDone;
                _snapDone = null;
                _snapState = 0;
                done?.Invoke(null);
            }

            // Nothing to render: the camera is disabled so it costs nothing, and the figure is
            // hidden.
            if (!live && !snapping)
            {
                if (_cam != null) _cam.enabled = false;
                _realScout = _realHolding = false;
                _scoutChar.Hide();
                return;
            }
            if (!EnsureCamera()) return;

            // A snapshot takes this frame's render; the live texture keeps its previous image for
            // that frame.
            if (snapping)
            {
                _realScout = _realHolding = false;
                _scoutChar.Hide();
                // Reallocated only when the requested size changes exactly, since snapshot sizes
                // come from the caller.
                if (_snapRt == null || _snapRt.width != _snapW || _snapRt.height != _snapH)
                {
                    if (_snapRt != null)
                    {
                        _snapRt.Release();
                        Object.Destroy(_snapRt);
                    }
                    _snapRt = new RenderTexture(_snapW, _snapH, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, antiAliasing = 4 };
                }
                _cam.targetTexture = _snapRt;
                // With _snapState at 1, Place and DrawItemMarkers take their snapshot branches:
                // orbit framing and the head always drawn.
                var snapOverlay = _snapPose.HasValue ? new ItemOverlay { Pose = _snapPose.Value, Arrow = false } : null;
                if (_snapTransparent) _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Transparent snapshots use yaw 30°, pitch 24° and zoom 0.98; others use 35°, 20°
                // and 1.12, unless an explicit yaw was given.
                Place(_snapModel, !float.IsNaN(_snapYaw) ? _snapYaw : _snapTransparent ? 30f : 35f, _snapTransparent ? 24f : 20f,
                    _snapTransparent ? 0.98f : 1.12f, Vector3.zero, false, snapOverlay);
                // Transparent snapshots have no grid, blob or floor, so only the model sits on the
                // clear background.
                DrawScene(_snapModel, _snapGrid && !_snapTransparent, false, snapOverlay, !_snapTransparent);
                // The enabled camera renders at the end of this frame; the next LateUpdate reads
                // the result back.
                _snapState = 2;
                _cam.enabled = true;
                return;
            }

            // Up to 2 px of difference is tolerated so small layout jitter doesn't reallocate the
            // texture every frame.
            if (_rt == null || Mathf.Abs(_rt.width - _wantW) > 2 || Mathf.Abs(_rt.height - _wantH) > 2)
            {
                if (_rt != null)
                {
                    _rt.Release();
                    Object.Destroy(_rt);
                }
                _rt = new RenderTexture(_wantW, _wantH, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, antiAliasing = 4 };
                _cam.targetTexture = _rt;
            }
            var overlay = ActiveOverlay;
            if (AutoRotate && !_dragging && View == ViewKind.Free && Time.unscaledTime - _lastInput > 2.5f)
                _yaw += Time.unscaledDeltaTime * 14f;
            // The scout is left out while an overlay shows the holder instead.
            bool scout = ShowScout && overlay == null;
            Place(_current, _yaw, _pitch, _zoom, _pan, scout, overlay);
            PlaceScout(_current, scout, overlay);
            DrawScene(_current, ShowGrid, scout, overlay, true);
            _cam.enabled = true;
        }

        /// <summary>Puts camera and lights around the model, or at the holder's eye in first-person view.</summary>
        void Place(Model m, float yaw, float pitch, float zoom, Vector3 pan, bool scout, ItemOverlay overlay = null)
        {
            // First-person only outside snapshots, and only when the overlay has a body to take
            // the eye from.
            if (overlay?.Body != null && View == ViewKind.FirstPerson && _snapState == 0)
            {
                var eye = Studio + overlay.Body.Eye;
                _cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(overlay.Body.Forward, overlay.Body.Up));
                _cam.fieldOfView = 70f;
                _cam.nearClipPlane = 0.02f;
                _cam.farClipPlane = 30f;
                // The lights are placed around a point one metre ahead of the eye, with fixed 1.6
                // m distance.
                var focus = eye + overlay.Body.Forward;
                SetLight(0, focus + new Vector3(-0.8f, 0.9f, -1f), new Color(1f, 0.93f, 0.82f), 1.7f, 1.6f);
                SetLight(1, focus + new Vector3(1f, 0.2f, -0.6f), new Color(0.78f, 0.86f, 1f), 1f, 1.6f);
                SetLight(2, focus + new Vector3(0.2f, 0.7f, 1f), new Color(1f, 0.85f, 0.65f), 1f, 1.6f);
                return;
            }
            _cam.fieldOfView = 30f;
            // The same bounds as Framing when the same scout flag is used, so orbit and pan agree
            // with this placement.
            var bounds = Posed(m.Bounds, overlay);
            if (scout) bounds.Encapsulate(ScoutBounds(bounds));
            float radius = Mathf.Max(bounds.extents.magnitude, 0.25f);
            float distance = radius / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f / zoom;
            var target = Studio + bounds.center + pan;
            var rotation = Quaternion.Euler(pitch, yaw, 0f);
            _cam.transform.SetPositionAndRotation(target - rotation * Vector3.forward * distance, rotation);
            // Near and far planes bracket the subject. Example: radius 1, distance 3.94 give near
            // max(0.01, 0.94) = 0.94 and far 9.94.
            _cam.nearClipPlane = Mathf.Max(0.01f, distance - radius * 3f);
            _cam.farClipPlane = distance + radius * 6f;
            float lightDistance = distance * 0.9f;
            // The light directions are rotated with the camera, so the model is always lit from
            // the same sides as seen on screen.
            SetLight(0, target + rotation * new Vector3(-0.8f, 0.9f, -1f).normalized * lightDistance, new Color(1f, 0.93f, 0.82f), 1.7f, lightDistance);
            SetLight(1, target + rotation * new Vector3(1f, 0.2f, -0.6f).normalized * lightDistance, new Color(0.78f, 0.86f, 1f), 1f, lightDistance);
            SetLight(2, target + rotation * new Vector3(0.2f, 0.7f, 1f).normalized * lightDistance, new Color(1f, 0.85f, 0.65f), 1f, lightDistance);
        }

        void SetLight(int i, Vector3 pos, Color c, float strength, float dist)
        {
            var light = _lights[i];
            light.transform.position = pos;
            light.color = c;
            // Range covers three times the distance so the model is well inside it.
            light.range = dist * 3f;
            // Intensity grows with the squared distance, so brightness at the model stays about
            // the same when zooming. Example: strength 1.7 at 2 m gives 1.7 · 4 · 0.55 = 3.74.
            light.intensity = strength * dist * dist * 0.55f;
        }

        void DrawScene(Model m, bool grid, bool scout, ItemOverlay overlay = null, bool floor = true)
        {
            var bounds = Posed(m.Bounds, overlay);
            var stage = Matrix4x4.TRS(Studio, Quaternion.identity, Vector3.one);
            // An overlay places the item by its pose; otherwise the model is scaled by ModelScale,
            // kept at least 0.01.
            PrefabPreview.Draw(m.Parts, overlay != null ? stage * overlay.Pose : stage * Matrix4x4.Scale(Vector3.one * Mathf.Max(0.01f, ModelScale)), null, Layer, _cam);
            if (overlay != null) DrawItemMarkers(overlay, bounds);

            // With the holding figure the floor is at its feet; otherwise it is at the bottom of
            // the posed model.
            float floorY = _realHolding ? _scoutChar.Feet.y : Studio.y + bounds.min.y;
            float size = Mathf.Max(bounds.size.x, bounds.size.z, 0.4f);
            // The floor decisions above come first because markers are drawn even when the floor
            // is switched off.
            if (!floor) return;
            // The blob is lifted slightly above the grid (0.002 plus 0.2 % of the size) so the two
            // quads don't fight for depth.
            if (_blobMat != null)
                Graphics.DrawMesh(_quad, Matrix4x4.TRS(new Vector3(Studio.x + bounds.center.x, floorY + size * 0.002f + 0.002f, Studio.z + bounds.center.z),
                    Quaternion.Euler(90f, 0f, 0f), new Vector3(bounds.size.x * 1.25f + 0.2f, bounds.size.z * 1.25f + 0.2f, 1f)),
                    _blobMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
            if (grid && _gridMat != null)
            {
                // The texture has 16 cells across, so each cell is NiceStep(size / 4). Example:
                // size 2 gives a step of 0.5 and a grid 8 m wide.
                float extent = NiceStep(size / 4f) * 16f;
                Graphics.DrawMesh(_quad, Matrix4x4.TRS(new Vector3(Studio.x + bounds.center.x, floorY, Studio.z + bounds.center.z),
                    Quaternion.Euler(90f, 0f, 0f), new Vector3(extent, extent, 1f)),
                    _gridMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
            }
            if (scout && _scoutMat != null)
            {
                var spot = ScoutBounds(bounds);
                // The capsule stands in only while the real figure isn't shown; the primitive is 2
                // units tall, hence half the height as y scale.
                if (!_realScout)
                    Graphics.DrawMesh(_capsule, Matrix4x4.TRS(Studio + spot.center, Quaternion.identity, new Vector3(0.5f, spot.size.y * 0.5f, 0.5f)),
                        _scoutMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
                if (_blobMat != null)
                    Graphics.DrawMesh(_quad, Matrix4x4.TRS(new Vector3(Studio.x + spot.center.x, floorY + 0.003f, Studio.z + spot.center.z),
                        Quaternion.Euler(90f, 0f, 0f), new Vector3(0.9f, 0.9f, 1f)),
                        _blobMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
            }
        }

        void DrawItemMarkers(ItemOverlay o, Bounds b)
        {
            if (_sphere == null || _handMat == null) return;
            var hands = o.Hands ?? System.Array.Empty<Vector3>();
            for (int i = 0; i < hands.Length; i++)
            {
                // Colour-coded only when a check result exists for this hand and the green
                // material could be made.
                bool checkedHand = o.HandOk != null && i < o.HandOk.Length && _handGood != null;
                // With the holding figure, unchecked hands are skipped and checked ones shrink to
                // 3 cm so they don't cover its hands.
                if (_realHolding && !checkedHand) continue;
                var material = checkedHand ? (o.HandOk[i] ? _handGood : _handBad) : _handMat;
                Graphics.DrawMesh(_sphere, Matrix4x4.TRS(Studio + hands[i], Quaternion.identity, Vector3.one * (_realHolding ? 0.03f : 0.07f)),
                    material, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
            }
            if (_markMat != null)
            {
                foreach (var (position, colour) in o.Marks)
                {
                    // One property block is reused for every marker, with its colour set before
                    // each draw.
                    var props = _markProps ?? (_markProps = new MaterialPropertyBlock());
                    props.SetColor("_BaseColor", colour);
                    Graphics.DrawMesh(_sphere, Matrix4x4.TRS(Studio + position, Quaternion.identity, Vector3.one * 0.05f),
                        _markMat, Layer, _cam, 0, props, ShadowCastingMode.Off, false);
                }
            }
            // The translucent body is shown only without the holding figure, or when it is hit so
            // the red warning is visible.
            if (o.Body != null && _bodyMat != null && (!_realHolding || o.BodyHit))
            {
                var material = o.BodyHit ? _bodyHitMat : _bodyMat;
                // In live first-person view the head is left out because the camera sits inside
                // it.
                if (View != ViewKind.FirstPerson || _snapState != 0)
                    Graphics.DrawMesh(_sphere, Matrix4x4.TRS(Studio + o.Body.Head, Quaternion.identity, Vector3.one * o.Body.HeadRadius * 2f),
                        material, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
                var torso = o.Body.TorsoB - o.Body.TorsoA;
                float length = torso.magnitude;
                // The capsule is stretched so its total length runs one torso radius past each end
                // point; a torso shorter than 1 cm is skipped.
                if (length > 0.01f)
                    Graphics.DrawMesh(_capsule, Matrix4x4.TRS(Studio + (o.Body.TorsoA + o.Body.TorsoB) * 0.5f, Quaternion.FromToRotation(Vector3.up, torso),
                        new Vector3(o.Body.TorsoRadius * 2f, (length + o.Body.TorsoRadius * 2f) * 0.5f, o.Body.TorsoRadius * 2f)),
                        material, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
                if (_armMat != null && hands.Length > 0 && !_realHolding)
                {
                    // The first hand connects to the right shoulder and the second to the left;
                    // further hands get no arm.
                    Arm(o.Body.ShoulderR, hands[0]);
                    if (hands.Length > 1) Arm(o.Body.ShoulderL, hands[1]);
                }
            }
            if (!o.Arrow || _arrowMat == null) return;
            float arrow = ArrowLength(b) * 0.8f;
            // A near-zero direction falls back to forward so LookRotation gets a usable vector.
            var dir = o.ArrowDir.sqrMagnitude > 0.0001f ? o.ArrowDir.normalized : Vector3.forward;
            var look = Quaternion.LookRotation(dir);
            // Shaft: a thin box centred halfway along the arrow; the head is a flattened box
            // turned 45° at its tip.
            Graphics.DrawMesh(_cube, Matrix4x4.TRS(Studio + o.ArrowFrom + dir * arrow * 0.5f, look, new Vector3(0.012f, 0.012f, arrow)),
                _arrowMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
            Graphics.DrawMesh(_cube, Matrix4x4.TRS(Studio + o.ArrowFrom + dir * arrow, look * Quaternion.Euler(0f, 45f, 0f), new Vector3(0.06f, 0.012f, 0.06f)),
                _arrowMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
        }

        void Arm(Vector3 from, Vector3 to)
        {
            // Arms are boxes stretched along the direction; shorter than 1 cm they are not drawn.
            var delta = to - from;
            float length = delta.magnitude;
            if (length < 0.01f) return;
            Graphics.DrawMesh(_cube, Matrix4x4.TRS(Studio + (from + to) * 0.5f, Quaternion.LookRotation(delta), new Vector3(0.07f, 0.07f, length)),
                _armMat, Layer, _cam, 0, null, ShadowCastingMode.Off, false);
        }

        /// <summary>Rounds to 1, 2 or 5 times a power of ten.</summary>
        internal static float NiceStep(float v)
        {
            // Values below 0.05 are raised first. Examples: 0.5 → power 0.1, mantissa 5 → 0.5; 2.7
            // → 2; 8 → 10; 0.03 → 0.05.
            v = Mathf.Max(0.05f, v);
            float power = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(v)));
            float mantissa = v / power;
            return (mantissa < 1.5f ? 1f : mantissa < 3.5f ? 2f : mantissa < 7.5f ? 5f : 10f) * power;
        }

        /// <summary>
        /// Same formula as the grid in DrawScene without an overlay, so it gives the cell size
        /// currently drawn; without a model it returns 1.
        /// </summary>
        internal float GridStep => _current != null
            ? NiceStep(Mathf.Max(_current.Bounds.size.x * ModelScale, _current.Bounds.size.z * ModelScale, 0.4f) / 4f)
            : 1f;

        /// <summary>Renders one image of a file; <paramref name="done"/> gets the texture (destroyed after the call) or null.</summary>
        internal void Snapshot(string file, System.Action<Texture2D> done, int width = 640, int height = 360, System.Collections.Generic.IEnumerable<string> roots = null,
            bool transient = false, bool grid = true, Matrix4x4? pose = null, bool transparent = false, float yaw = float.NaN)
        {
            // Also resets the live view's scale, as Show does.
            ModelScale = 1f;
            _snapPose = pose;
            _snapTransparent = transparent;
            _snapYaw = yaw;
            Model model;
            // The current model is reused as is, and the transient unload later skips it because
            // it is still current.
            if (_current != null && string.Equals(_current.File, file, System.StringComparison.OrdinalIgnoreCase)) model = _current;
            else if (transient) model = LoadTransient(file, roots);
            else model = Load(file, null, 0, roots);
            // A failed or empty load answers immediately; a transient model is dropped right away.
            if (model == null || model.Parts.Count == 0)
            {
                if (transient && model != null) Unload(model);
                done?.Invoke(null);
                return;
            }
            // Only one request is held; a second call before LateUpdate replaces these fields.
            _snapModel = model;
            _snapDone = done;
            _snapW = width;
            _snapH = height;
            _snapState = 1;
            _snapTransient = transient;
            _snapGrid = grid;
        }

        /// <summary>A small-textured, static load for a thumbnail only.</summary>
        Model LoadTransient(string file, System.Collections.Generic.IEnumerable<string> roots)
        {
            // Built outside the cache check with its own "|thumb" key, so it never shares an entry
            // with a normal load.
            var model = new Model { File = file, Key = file + "|thumb" };
            try
            {
                EnsureHolder();
                int maxSize = TextureResolver.MaxSize;
                // Textures limited to 256 and the file imported without animation, as a thumbnail
                // needs neither.
                TextureResolver.MaxSize = 256;
                try
                {
                    model.Template = GameModels.Is(file)
                        ? GameModels.Clone(GameModels.Prefab(file), _holder)
                        : ModelImport.Load(file, _holder, model.Warnings, null, roots, null, false);
                }
                finally
                {
                    TextureResolver.MaxSize = maxSize;
                }
                // A missing game item leaves Template null, and the failure is caught below into
                // Error.
                CollectParts(model);
            }
            catch (System.Exception e)
            {
                model.Error = e.Message;
            }
            // Cached so Unload, Forget and the cache eviction can find and destroy it.
            _cache[model.Key] = model;
            return model;
        }

        bool EnsureCamera()
        {
            // Created once on first render; a failure is logged and retried on the next render.
            if (_cam != null) return true;
            try
            {
                var go = new GameObject("LorviNex_AssetViewerCamera") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                _cam.clearFlags = CameraClearFlags.SolidColor;
                _cam.backgroundColor = WorkshopPanel.Ws.Studio;
                // Renders only the viewer's layer, and depth -90 puts it before ordinary cameras.
                _cam.cullingMask = 1 << Layer;
                _cam.fieldOfView = 30f;
                _cam.depth = -90f;
                _cam.allowHDR = false;
                _cam.allowMSAA = true;
                _cam.useOcclusionCulling = false;
                // Starts disabled; LateUpdate enables it only in frames that render.
                _cam.enabled = false;
                for (int i = 0; i < 3; i++)
                {
                    var lightGo = new GameObject("LorviNex_ViewerLight" + i) { hideFlags = HideFlags.HideAndDontSave };
                    Object.DontDestroyOnLoad(lightGo);
                    var light = lightGo.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.shadows = LightShadows.None;
                    // Per-pixel point lights without shadows; their positions and strengths are
                    // set on every render by Place.
                    light.renderMode = LightRenderMode.ForcePixel;
                    _lights.Add(light);
                }
                BuildStage();
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Forge] 3D-Betrachter: Kamera – " + e.Message);
                return false;
            }
        }

        void BuildStage()
        {
            // Primitives are created only to take their built-in meshes and are destroyed right
            // away; the shared meshes remain usable.
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quad = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(primitive);
            primitive = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            _capsule = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(primitive);
            primitive = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphere = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(primitive);
            primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(primitive);

            _gridTex = GridTexture();
            _bodyMat = Transparent(Texture2D.whiteTexture, new Color(0.96f, 0.8f, 0.64f, 0.18f));
            _bodyHitMat = Transparent(Texture2D.whiteTexture, new Color(0.95f, 0.25f, 0.2f, 0.34f));
            _armMat = Transparent(Texture2D.whiteTexture, new Color(0.96f, 0.8f, 0.64f, 0.45f));
            _gridMat = Transparent(_gridTex, new Color(1f, 0.92f, 0.8f, 1f));
            _blobMat = Transparent(WorkshopPanel.Radial, new Color(0f, 0f, 0f, 0.55f));

            // All materials use Universal Render Pipeline shaders; if a shader isn't found its
            // materials stay null, and every draw checks for that and skips.
            var lit = Shader.Find("Universal Render Pipeline/Lit");
            if (lit != null)
            {
                _scoutMat = new Material(lit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_Scout" };
                _scoutMat.SetColor("_BaseColor", new Color(0.93f, 0.62f, 0.25f));
                // Only set when the shader has the property.
                if (_scoutMat.HasProperty("_Smoothness")) _scoutMat.SetFloat("_Smoothness", 0.25f);
                _handMat = new Material(lit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_Hand" };
                _handMat.SetColor("_BaseColor", new Color(0.96f, 0.76f, 0.6f));
                _handGood = new Material(lit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_HandGood" };
                _handGood.SetColor("_BaseColor", new Color(0.35f, 0.85f, 0.35f));
                _handBad = new Material(lit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_HandBad" };
                _handBad.SetColor("_BaseColor", new Color(0.95f, 0.3f, 0.25f));
            }
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            if (unlit != null)
            {
                _arrowMat = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_Arrow" };
                _arrowMat.SetColor("_BaseColor", new Color(1f, 0.72f, 0.22f));
                _markMat = new Material(unlit) { hideFlags = HideFlags.HideAndDontSave, name = "Viewer_Mark" };
                _markMat.SetColor("_BaseColor", new Color(0.3f, 0.8f, 1f));
            }
        }

        static Material Transparent(Texture tex, Color color)
        {
            // Returns null when the shader is missing, and callers check the result before
            // drawing.
            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;
            var material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Configures the Unlit shader for alpha blending: _SrcBlend 5 and _DstBlend 10 are
            // BlendMode SrcAlpha and OneMinusSrcAlpha, _Cull 0 draws both faces, depth writes are
            // off and the queue is the transparent one.
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Blend", 0f);
            material.SetFloat("_SrcBlend", 5f);
            material.SetFloat("_DstBlend", 10f);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.SetOverrideTag("RenderType", "Transparent");
            material.renderQueue = 3000;
            material.SetTexture("_BaseMap", tex);
            material.SetColor("_BaseColor", color);
            return material;
        }

        /// <summary>A 512² grid with bright centre axes, fading out towards the edges.</summary>
        static Texture2D GridTexture()
        {
            var tex = new Texture2D(512, 512, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
            };
            // 16 cells of 32 px on a 512 px texture, matching the 16-cell grid DrawScene scales.
            var pixels = new Color32[512 * 512];
            float cell = 32f;
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    float fx = x % cell;
                    float fy = y % cell;
                    // Distance in pixels to the nearest cell edge; within 0.9 px it becomes a
                    // line, e.g. edge 0 gives alpha 0.27 and edge 0.5 gives 0.12.
                    float edge = Mathf.Min(Mathf.Min(fx, cell - fx), Mathf.Min(fy, cell - fy));
                    float line = Mathf.Clamp01(0.9f - edge) * 0.3f;
                    // Pixels on the centre row and column become axes with alpha 0.45.
                    if (Mathf.Abs(x - 256f) < 1f || Mathf.Abs(y - 256f) < 1f) line = 0.45f;
                    // 0 at the centre and 1 at the middle of each edge; the squared fade makes
                    // lines vanish smoothly towards the border.
                    float radius = new Vector2(x / 512f - 0.5f, y / 512f - 0.5f).magnitude * 2f;
                    float fade = Mathf.Clamp01(1f - radius);
                    fade *= fade;
                    float glow = 0.1f * fade;
                    pixels[y * 512 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(line * fade + glow) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Builds mipmaps, which the trilinear filter uses so lines don't shimmer at grazing
            // angles.
            tex.Apply(true);
            return tex;
        }

        void OnDestroy()
        {
            // Camera and lights aren't children of this component, so they are destroyed here
            // explicitly; the render textures are released and the template holder is destroyed
            // with everything under it.
            if (_cam != null) Object.Destroy(_cam.gameObject);
            foreach (var light in _lights)
                if (light != null) Object.Destroy(light.gameObject);
            if (_rt != null) _rt.Release();
            if (_snapRt != null) _snapRt.Release();
            if (_holder != null) Object.Destroy(_holder.gameObject);
            _scoutChar.Destroy();
        }
    }
}
