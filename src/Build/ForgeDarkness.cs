/*
 * Builds a darkened copy of the global light-map 3D texture whenever dark effect zones or a
 * reduced sky ambient apply, and puts the game's own texture back otherwise. Ensure creates one
 * hidden, persistent instance whose LateUpdate runs every frame. UpdateLamps publishes the nearest
 * lit lamps. Step collects dark zones into fixed arrays and re-renders the copy slice by slice
 * only when a text signature of all inputs changes. The camera light is then dimmed and one view
 * cube is drawn per partly dark zone. The zone arrays, the outline buffer and
 * _lastZones/_lastAmbient written by Step are read later in the same frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorviNex.Generation;
using LorviNex.Format;
using LorviNex.Build.Items;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build
{
    /// <summary>
    /// Dunkelheit für die Karte: ersetzt die globale <c>_LightMap</c> (3D-Textur) durch eine gleich große
    /// Kopie, in der die Dunkelzonen der Karte und das globale Restlicht des Himmels eingerechnet sind.
    /// Gerechnet wird per Shader Slice für Slice, aber nur, wenn sich Quelle, Raster oder Zonen geändert haben.
    /// Dazu: die stärksten nahen Lampen als globale Shader-Werte, gedimmte Sonne/Mond/Himmel und je Zone
    /// eine Ansichtsfläche.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    internal sealed class ForgeDarkness : MonoBehaviour
    {
        /// <summary>
        /// Caps how many zones reach the shader; the per-zone arrays are sized by it and any
        /// further zones are skipped in Step.
        /// </summary>
        const int MaxZones = 32;
        /// <summary>
        /// Capacity of the outline point buffer that all zones share; a zone whose outline no
        /// longer fits gets a point count of 0.
        /// </summary>
        const int MaxPts = 512;
        static ForgeDarkness _inst;
        Texture3D _src;                                            // = Shader.GetGlobalTexture("_LightMap")
        RenderTexture _rt;
        Material _mat;
        /// <summary>
        /// Parallel arrays indexed by zone slot. _zParam packs brightness, fade distance, start
        /// index into _pts and point count (−1 for a sphere).
        /// </summary>
        readonly Vector4[] _zMin = new Vector4[MaxZones], _zMax = new Vector4[MaxZones], _zParam = new Vector4[MaxZones], _zTint = new Vector4[MaxZones];
        /// <summary>
        /// Outline points of all zones, packed one after another as x,y; each zone finds its run
        /// through _zParam.z and .w.
        /// </summary>
        readonly Vector4[] _pts = new Vector4[MaxPts];
        /// <summary>
        /// Text form of every input of the last render; null forces the next Step to render again.
        /// </summary>
        string _signature;
        bool _warned;
        /// <summary>
        /// Written by Step and read by UpdateViews and LateUpdate in the same frame.
        /// </summary>
        int _lastZones;
        float _lastAmbient = 1f;
        static Mesh _cube;
        Shader _viewShader;
        /// <summary>
        /// Eight slots match the break in UpdateLamps; _ForgeLampCount tells the shader how many
        /// are valid this frame.
        /// </summary>
        readonly Vector4[] _lampPos = new Vector4[8];
        readonly Vector4[] _lampDir = new Vector4[8];
        readonly List<MeshRenderer> _views = new List<MeshRenderer>();
        /// <summary>
        /// A single view receives at most 128 outline points; longer outlines are cut to this
        /// length.
        /// </summary>
        readonly Vector4[] _viewPts = new Vector4[128];
        readonly StringBuilder _sigSb = new StringBuilder(256);
        /// <summary>
        /// Reused every Step so collecting zones does not allocate a new list each frame.
        /// </summary>
        readonly List<(ForgeEffectZone zone, EffectSpec effect)> _zones = new List<(ForgeEffectZone zone, EffectSpec effect)>();

        internal static string Status = "aus";
        /// <summary>
        /// Reset to 1 each LateUpdate and set to the clamped sky ambient only while our copy is the
        /// bound light map.
        /// </summary>
        internal static float SunFactor = 1f;

        static readonly int LightMapId = Shader.PropertyToID("_LightMap");
        static readonly int GridOffsetId = Shader.PropertyToID("_GridOffset");
        static readonly int GridResId = Shader.PropertyToID("_GridRes");
        static readonly int SrcId = Shader.PropertyToID("_Src");
        static readonly int SliceId = Shader.PropertyToID("_Slice");
        static readonly int GridOffId = Shader.PropertyToID("_GridOff");
        static readonly int AmbientId = Shader.PropertyToID("_Ambient");
        static readonly int AmbientTintId = Shader.PropertyToID("_AmbientTint");
        static readonly int ZoneCountId = Shader.PropertyToID("_ZoneCount");
        static readonly int ZoneMinId = Shader.PropertyToID("_ZoneMin");
        static readonly int ZoneMaxId = Shader.PropertyToID("_ZoneMax");
        static readonly int ZoneParamId = Shader.PropertyToID("_ZoneParam");
        static readonly int ZoneTintId = Shader.PropertyToID("_ZoneTint");
        static readonly int PtsId = Shader.PropertyToID("_Pts");
        static readonly int LampPosId = Shader.PropertyToID("_ForgeLampPos");
        static readonly int LampDirId = Shader.PropertyToID("_ForgeLampDir");
        static readonly int LampCountId = Shader.PropertyToID("_ForgeLampCount");
        static readonly int ZMinId = Shader.PropertyToID("_ZMin");
        static readonly int ZMaxId = Shader.PropertyToID("_ZMax");
        static readonly int BrightId = Shader.PropertyToID("_Bright");
        static readonly int FadeId = Shader.PropertyToID("_Fade");
        static readonly int CamFactorId = Shader.PropertyToID("_CamFactor");
        static readonly int CountId = Shader.PropertyToID("_Count");

        internal static void Ensure()
        {
            // Idempotent: only the first call creates the component.
            if (_inst != null) return;
            var go = new GameObject("LorviNex_Darkness") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<ForgeDarkness>();
        }

        // Liegt schon unsere Textur global, ist die Quelle die gemerkte – sonst die des Spiels.
        internal static Texture CurrentSource()
        {
            var cur = Shader.GetGlobalTexture(LightMapId);
            // Comparing with _rt keeps callers from getting our own output back as a source.
            if (_inst != null && cur != null && cur == (Texture)_inst._rt) return _inst._src;
            return cur;
        }
        /// <summary>
        /// Clearing the signature makes the next Step render again even if nothing else differs.
        /// </summary>
        internal static void SourceChanged() { if (_inst != null) _inst._signature = null; }      // LightVolume regenerierte

        internal static void Release()
        {
            if (_inst == null) return;
            // The source is restored only while our copy is still the global texture, so a texture
            // bound elsewhere is left alone.
            if (_inst._rt != null && Shader.GetGlobalTexture(LightMapId) == (Texture)_inst._rt && _inst._src != null)
                Shader.SetGlobalTexture(LightMapId, _inst._src);
            _inst.DropRt();
            _inst._signature = null;
            Status = "aus";
        }
        void DropRt() { if (_rt != null) { _rt.Release(); Destroy(_rt); _rt = null; } }

        void LateUpdate()
        {
            UpdateLamps();
            // Step runs before the check below so the decision uses this frame's binding.
            Step();
            SunFactor = 1f;
            if (_rt == null || Shader.GetGlobalTexture(LightMapId) != (Texture)_rt)
            { // aus: Umgebungslicht zurücksetzen und Ansichtsflächen ausblenden
                // Not bound: the ambient probe is restored from the saved copy taken in
                // ApplyCameraLight.
                if (_probeScaled) { RenderSettings.ambientProbe = _probe0; _probeScaled = false; }
                foreach (var v in _views) if (v != null) v.enabled = false;
                return;
            }
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            var dnm = DayNightManager.instance;
            if (cam == null || dnm == null) return;
            // Camera light follows the global sky ambient only; zone darkness is shown through the
            // view cubes.
            SunFactor = Mathf.Clamp01(_lastAmbient);
            ApplyCameraLight(dnm, SunFactor);
            UpdateViews(1f);
        }

        /// <summary>Gibt die bis zu acht zur Kamera nächsten leuchtenden Lampen als globale Shader-Werte weiter.</summary>
        void UpdateLamps()
        {
            int n = 0;
            if (Items.ForgeLight.Lit.Count > 0)
            {
                Vector3 cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                // Sorted by squared distance to the main camera; null entries sort last, so the
                // first null means only nulls remain.
                foreach (var l in Items.ForgeLight.Lit.OrderBy(x => x == null ? float.MaxValue : (x.LightPos - cam).sqrMagnitude))
                {
                    if (l == null) break;
                    if (n >= 8) break;
                    var p = l.LightPos; var d = l.LightDir;
                    // Pos.w = Reichweite · Dir.w = Kegel-Kosinus (−2 = Rundumlicht)
                    _lampPos[n] = new Vector4(p.x, p.y, p.z, l.Range);
                    // Spot lights store the cosine of the half cone angle, e.g. Angle 60 → cos 30°
                    // ≈ 0.866; −2 lies below any cosine and marks an omni light.
                    _lampDir[n] = new Vector4(d.x, d.y, d.z, l.Spot ? Mathf.Cos(l.Angle * 0.5f * Mathf.Deg2Rad) : -2f);
                    n++;
                }
            }
            // The whole arrays are sent every frame; stale entries past n are ignored through the
            // count.
            Shader.SetGlobalVectorArray(LampPosId, _lampPos);
            Shader.SetGlobalVectorArray(LampDirId, _lampDir);
            Shader.SetGlobalFloat(LampCountId, n);
        }

        /// <summary>Zeichnet je nicht voll erleuchteter Zone einen Würfel über ihren Kasten, mit Umriss,
        /// Helligkeit und Randabstand der Zone.</summary>
        void UpdateViews(float camZone)
        {
            // Zone count comes from the Step just run, so the views match the zone arrays.
            int nz = _lastZones;
            if (_viewShader == null) _viewShader = ForgeFogVolume.FxShader("LorviNex/DarkView");
            // Without the view shader nz becomes 0 and the loop below disables every existing
            // view.
            if (_viewShader == null) nz = 0;
            if (_cube == null && nz > 0) _cube = Primitives.MeshOf("prim:cube");
            // Views are created on demand and never removed; surplus ones are just disabled.
            while (_views.Count < nz)
            {
                var go = new GameObject("LorviNex_DarkView") { hideFlags = HideFlags.HideAndDontSave };
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _cube;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = new Material(_viewShader) { name = "LorviNex_DarkView", hideFlags = HideFlags.HideAndDontSave };
                r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                r.lightProbeUsage = LightProbeUsage.Off; r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                r.allowOcclusionWhenDynamic = false;
                _views.Add(r);
            }
            for (int i = 0; i < _views.Count; i++)
            {
                var r = _views[i];
                // _zParam.x is the remaining light, so 0.999 and above counts as fully lit.
                bool on = i < nz && _zParam[i].x < 0.999f;                 // voll erleuchtete Zone malt nichts
                r.enabled = on;
                if (!on) continue;
                Vector3 mn = _zMin[i], mx = _zMax[i];
                r.transform.SetPositionAndRotation((mn + mx) * 0.5f, Quaternion.identity);
                // The cube covers the box plus 0.2 m, e.g. a 10×4×6 box → 10.2×4.2×6.2 centred on
                // it.
                r.transform.localScale = mx - mn + Vector3.one * 0.2f;
                var mt = r.sharedMaterial;
                mt.SetVector(ZMinId, mn); mt.SetVector(ZMaxId, mx);
                mt.SetFloat(BrightId, _zParam[i].x); mt.SetFloat(FadeId, _zParam[i].y); mt.SetFloat(CamFactorId, camZone);
                // A sphere zone carries −1, so no points are copied and −1 reaches the shader as
                // the count.
                int start = (int)_zParam[i].z, cnt = Mathf.Min((int)_zParam[i].w, _viewPts.Length);
                for (int k = 0; k < cnt; k++) _viewPts[k] = _pts[start + k];
                mt.SetFloat(CountId, cnt);
                // The point array is only uploaded when the zone has an outline.
                if (cnt > 0) mt.SetVectorArray(PtsId, _viewPts);
            }
        }

        // ----------------------------------------------------- Kameralicht am eigenen Dunkel dimmen

        SphericalHarmonicsL2 _probe0;
        bool _probeScaled;
        static readonly int SkyTopId = Shader.PropertyToID("SkyTopColor");
        static readonly int SkyMidId = Shader.PropertyToID("SkyMidColor");
        static readonly int SkyBottomId = Shader.PropertyToID("SkyBottomColor");

        void ApplyCameraLight(DayNightManager dnm, float f)
        {
            // Near full brightness nothing is dimmed and any earlier probe scaling is undone.
            if (f >= 0.999f)
            { // volle Helligkeit: Umgebungslicht zurücksetzen
                if (_probeScaled) { RenderSettings.ambientProbe = _probe0; _probeScaled = false; }
                return;
            }

            // Sun and moon intensities and the three sky colours are multiplied by f in place.
            Dim(dnm.sun, f);
            Dim(dnm.moon, f);
            Shader.SetGlobalColor(SkyTopId, Shader.GetGlobalColor(SkyTopId) * f);
            Shader.SetGlobalColor(SkyMidId, Shader.GetGlobalColor(SkyMidId) * f);
            Shader.SetGlobalColor(SkyBottomId, Shader.GetGlobalColor(SkyBottomId) * f);
            // The undimmed probe is saved once, so each frame scales from it instead of from an
            // already dimmed probe.
            if (!_probeScaled) { _probe0 = RenderSettings.ambientProbe; _probeScaled = true; }
            RenderSettings.ambientProbe = _probe0 * f;
        }
        /// <summary>
        /// Missing or disabled lights are skipped.
        /// </summary>
        static void Dim(Light l, float f) { if (l != null && l.enabled) l.intensity *= f; }

        /// <summary>
        /// Disabling the component puts the saved ambient probe back.
        /// </summary>
        void OnDisable() { if (_probeScaled) { RenderSettings.ambientProbe = _probe0; _probeScaled = false; } }

        // ------------------------------------------------------------------- Dunkel-Lichtmap rechnen

        void Step()
        {
            var map = RuntimeGenerator.ActiveMap;
            var cur = Shader.GetGlobalTexture(LightMapId);
            // A global texture that is neither our copy nor the remembered source is new game
            // data; it is adopted (null if not a Texture3D) and a render is forced.
            if (cur != null && cur != _rt && cur != _src) { _src = cur as Texture3D; _signature = null; } // neue Quelle des Spiels
            // Without a source or map base there is nothing to darken, so any copy is released.
            if (_src == null || map?.Base == null) { if (_rt != null) Release(); return; }
            SkySpec sky = map.Base.Sky;
            // A missing ambient value means full light (1).
            float ambient = Mathf.Clamp01(sky?.Ambient ?? 1f);
            Color ambientTint = Color.white;
            // An unparseable ambient colour falls back to white.
            if (sky?.AmbientColor != null && !LookApplier.TryParse(sky.AmbientColor, out ambientTint)) ambientTint = Color.white;
            int nz = 0, np = 0;
            var sig = _sigSb; sig.Clear();
            var zones = _zones; zones.Clear();
            // Every active zone contributes one entry per effect of kind "dark", so a zone can
            // appear more than once.
            foreach (var z in ForgeEffectZone.Active)
                if (z != null && z.isActiveAndEnabled && z.Effects != null)
                    foreach (var e in z.Effects)
                        if (e != null && e.Kind == "dark") zones.Add((z, e));
            // nach Abstand vom Ursprung sortiert, damit die Reihenfolge und damit die Signatur stabil bleibt
            zones.Sort((a, b) => a.zone.transform.position.sqrMagnitude.CompareTo(b.zone.transform.position.sqrMagnitude));
            foreach (var (z, e) in zones)
            {
                // Only the first 32 entries in sort order are kept.
                if (nz >= MaxZones) break;
                Bounds b = z.Bounds;
                float bright = Mathf.Clamp01(e.Amount);                             // Restlicht 0…1 (0 = voll aus)
                // Fade is at least 0 and at most 90% of the smaller horizontal half extent, e.g.
                // edge 5 in a box 8 m wide (extents 4) → min(5, 3.6) = 3.6.
                float fade = Mathf.Min(Mathf.Max(0f, ForgeEffectZone.EdgeOf(e)),
                                       Mathf.Min(b.extents.x, b.extents.z) * 0.9f); // Abstand vom Kasten nach innen in m
                Vector4 tint = e.Color != null && e.Color.Length >= 3 ? new Vector4(e.Color[0], e.Color[1], e.Color[2], 1f) : Vector4.one;
                int start = np, cnt = 0; float[] ol = z.Outline;
                // Sphere zones skip the outline and are marked with −1.
                if (z.Sphere) cnt = -1;                                            // Kugel: kein Umriss
                else if (ol != null && ol.Length >= 6 && np + ol.Length / 2 <= MaxPts)
                {
                    // Consecutive float pairs become points; 8 floats give 4 points, and a
                    // trailing odd float is dropped.
                    for (int k = 0; k + 1 < ol.Length; k += 2) _pts[np++] = new Vector4(ol[k], ol[k + 1]);
                    cnt = np - start;
                }
                _zMin[nz] = b.min; _zMax[nz] = b.max; _zParam[nz] = new Vector4(bright, fade, start, cnt); _zTint[nz] = tint;
                // Values are rounded for the signature, and of the outline only the count plus
                // first and last point are included.
                sig.Append(b.min.ToString("F1")).Append(b.max.ToString("F1")).Append(bright.ToString("F3")).Append(fade.ToString("F1")).Append(tint.ToString("F2")).Append(cnt)
                   .Append(cnt > 0 ? _pts[start].ToString("F1") + _pts[np - 1].ToString("F1") : "").Append('|');
                nz++;
            }
            _lastZones = nz;
            _lastAmbient = ambient;
            // No zones and full ambient: the copy is released and the game's texture restored.
            if (nz == 0 && ambient >= 0.999f) { if (_rt != null) Release(); return; }   // nichts abzudunkeln
            // Grid size comes from the global _GridRes; missing axes use the source size, and any
            // mismatch with the source is overridden by the source size.
            Vector4 res = Shader.GetGlobalVector(GridResId);
            Vector3 off = (Vector3)Shader.GetGlobalVector(GridOffsetId);
            // Ray spacing falls back to 5 and is passed in the w component of _GridOff.
            float dx = LightVolume.TryGetInstance(out var lv) && lv != null && lv.raySpacing > 0 ? lv.raySpacing : 5f;
            int W = res.x > 0 ? (int)res.x : _src.width, H = res.y > 0 ? (int)res.y : _src.height, D = res.z > 0 ? (int)res.z : _src.depth;
            if (W != _src.width || H != _src.height || D != _src.depth) { W = _src.width; H = _src.height; D = _src.depth; }
            string sigAll = $"{_src.GetInstanceID()}|{W}x{H}x{D}|{off:F1}|{dx}|{ambient:F3}|{ambientTint}|{sig}";
            // Unchanged inputs: only rebind our copy if something else replaced the global
            // texture.
            if (sigAll == _signature && _rt != null) { if (cur != (Texture)_rt) Shader.SetGlobalTexture(LightMapId, _rt); return; }

            {
                if (_mat == null)
                {
                    var sh = ForgeFogVolume.FxShader("LorviNex/DarkVolume");
                    // The warning is logged once; without the shader Step returns every frame.
                    if (sh == null) { if (!_warned) Plugin.Log.LogWarning("[Forge] Dunkelheit: Shader LorviNex/DarkVolume fehlt – keine Dunkelzonen."); _warned = true; return; }
                    _mat = new Material(sh) { name = "LorviNex_DarkVolume", hideFlags = HideFlags.HideAndDontSave };
                }
                // The render texture is rebuilt only when the grid size changes.
                if (_rt == null || _rt.width != W || _rt.height != H || _rt.volumeDepth != D)
                {
                    DropRt();
                    // ARGBHalf uses 8 bytes per voxel, which is what the size in Status counts.
                    _rt = new RenderTexture(W, H, 0, RenderTextureFormat.ARGBHalf, 0)
                    { dimension = TextureDimension.Tex3D, volumeDepth = D, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                      useMipMap = false, autoGenerateMips = false, name = "LorviNex_DarkLightMap", hideFlags = HideFlags.HideAndDontSave };
                    if (!_rt.Create()) { Plugin.Log.LogWarning($"[Forge] Dunkelheit: 3D-Textur {W}×{H}×{D} ließ sich nicht anlegen."); DropRt(); return; }
                }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                _mat.SetTexture(SrcId, _src);
                _mat.SetVector(GridOffId, new Vector4(off.x, off.y, off.z, dx));
                _mat.SetFloat(AmbientId, ambient);
                _mat.SetVector(AmbientTintId, ambientTint);
                _mat.SetInt(ZoneCountId, nz);
                _mat.SetVectorArray(ZoneMinId, _zMin);
                _mat.SetVectorArray(ZoneMaxId, _zMax);
                _mat.SetVectorArray(ZoneParamId, _zParam);
                _mat.SetVectorArray(ZoneTintId, _zTint);
                _mat.SetVectorArray(PtsId, _pts);
                // One triangle per slice is drawn; _Slice tells the shader which depth layer it
                // fills.
                var cb = new CommandBuffer() { name = "LorviNex Dunkelheit" };      // je Slice ein Fullscreen-Dreieck in die Slices der 3D-Textur
                var mpb = new MaterialPropertyBlock();
                for (int s = 0; s < D; s++)
                {
                    cb.SetRenderTarget(_rt, 0, CubemapFace.Unknown, s);
                    mpb.SetInt(SliceId, s);
                    cb.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3, 1, mpb);
                }
                // Runs the recorded slices immediately instead of waiting for a camera.
                Graphics.ExecuteCommandBuffer(cb);
                cb.Release();
                // Our copy becomes the global light map only after all slices are rendered.
                Shader.SetGlobalTexture(LightMapId, _rt);
                _signature = sigAll;
                // Memory is W·H·D·8 bytes in MB, e.g. 128×64×128 → 8,388,608 bytes → 8 MB.
                Status = $"{nz} Zone(n), global {ambient:0.##}, {W}×{H}×{D} Voxel ({(long)W * H * D * 8 / 1_048_576} MB), {sw.ElapsedMilliseconds} ms";
                Plugin.Trace($"[Forge] Dunkelheit neu gerechnet: {Status}");
            }
        }
    }
}
