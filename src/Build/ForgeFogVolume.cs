/*
 * Draws per-zone volumetric fog as a cube mesh with a shader from an asset bundle embedded in the
 * assembly, and estimates fog density at a point. Sync creates, updates or destroys a zone's
 * volume child from its EffectSpec. LateUpdate then fits the cube to the zone's bounds or outline
 * and pushes the spec's values into the material every frame. Irregular outlines are rasterized
 * into a distance-to-edge mask texture. Enabled volumes sit in a static set that DensityAt scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using Object = UnityEngine.Object;

namespace LorviNex.Build
{
    internal sealed class ForgeFogVolume : MonoBehaviour
    {
        static Shader _shader;   // LorviNex/FogVolume
        static bool _shaderTried;
        /// <summary>
        /// _shaderTried is set before any work, so a failed load is not retried and later calls
        /// return the cached value, possibly null.
        /// </summary>
        internal static Shader LoadShader()
        {
            if (_shaderTried) return _shader;
            _shaderTried = true;
            try
            {
                using Stream s = typeof(ForgeFogVolume).Assembly.GetManifestResourceStream("forgefx.bundle");
                if (s == null) { Plugin.Log.LogWarning("[Forge] Volumen-Nebel: forgefx.bundle fehlt in der DLL – kein Volumen-Nebel."); return null; }
                using MemoryStream ms = new(); s.CopyTo(ms);
                AssetBundle bundle = AssetBundle.LoadFromMemory(ms.ToArray());
                if (bundle == null) { Plugin.Log.LogWarning("[Forge] Volumen-Nebel: forgefx.bundle lädt nicht."); return null; }
                Shader[] all = bundle.LoadAllAssets<Shader>();
                Plugin.Log.LogInfo("[Forge] forgefx.bundle: " + string.Join(", ", System.Linq.Enumerable.Select(all, x => x == null ? "null" : x.name + (x.isSupported ? "" : " (nicht unterstützt)"))) + " | Assets: " + string.Join(", ", bundle.GetAllAssetNames()));
                foreach (Shader sh in all)
                {
                    if (sh == null) continue;
                    // FxShaders takes supported shaders only, while _shader is matched by name
                    // first and cleared below if unsupported.
                    if (sh.isSupported) FxShaders[sh.name] = sh;
                    if (sh.name == "LorviNex/FogVolume") _shader = sh;
                }
                if (_shader == null) Plugin.Log.LogWarning("[Forge] Volumen-Nebel: Shader LorviNex/FogVolume nicht im Bundle.");
                else if (!_shader.isSupported)
                {
                    Plugin.Log.LogWarning($"[Forge] Volumen-Nebel: Shader auf dieser Grafik-API nicht unterstützt ({SystemInfo.graphicsDeviceType}).");
                    _shader = null;
                }
                else Plugin.Log.LogInfo($"[Forge] Volumen-Nebel: Shader geladen ({SystemInfo.graphicsDeviceType}).");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Volumen-Nebel: " + e.Message); _shader = null; }
            return _shader;
        }

        // Named effect shaders from forgefx.bundle (supported ones only).
        static readonly Dictionary<string, Shader> FxShaders = new();
        /// <summary>
        /// Loads the bundle on first use; returns null for an unknown or unsupported name or a
        /// failed load.
        /// </summary>
        internal static Shader FxShader(string name) { LoadShader(); return FxShaders.TryGetValue(name, out Shader sh) ? sh : null; }

        /// <summary>
        /// A null effect removes an existing volume. Without a shader no volume is created,
        /// zone.FogVolume stays null, and each later call ends at the same check.
        /// </summary>
        internal static void Sync(ForgeEffectZone zone, EffectSpec effect)
        {
            ForgeFogVolume vol = zone.FogVolume;
            if (effect == null) { if (vol != null) { Object.Destroy(vol.gameObject); zone.FogVolume = null; } return; }
            if (vol == null)
            {
                if (LoadShader() == null) return;
                GameObject holder = new("LorviNex_FogVolume");
                holder.transform.SetParent(zone.transform, false);
                vol = holder.AddComponent<ForgeFogVolume>();
                vol.Init(zone);
                zone.FogVolume = vol;
            }
            // Set on every call, so an existing volume picks up a new spec on its next LateUpdate.
            vol._effect = effect;
        }

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int DensityId = Shader.PropertyToID("_Density");
        static readonly int EdgeId = Shader.PropertyToID("_Edge");
        static readonly int TopId = Shader.PropertyToID("_Top");
        static readonly int ClearId = Shader.PropertyToID("_Clear");
        static readonly int ClearFadeId = Shader.PropertyToID("_ClearFade");
        static readonly int NoiseId = Shader.PropertyToID("_Noise");
        static readonly int NoiseScaleId = Shader.PropertyToID("_NoiseScale");
        static readonly int WindId = Shader.PropertyToID("_Wind");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int UseMaskId = Shader.PropertyToID("_UseMask");
        static readonly int MaskRectId = Shader.PropertyToID("_MaskRect");
        static readonly int MaskId = Shader.PropertyToID("_Mask");
        static readonly int ExtraFogId = Shader.PropertyToID("EXTRAFOG");
        static readonly int FullId = Shader.PropertyToID("_Full");
        static readonly int HeightFogAmountId = Shader.PropertyToID("HeightFogAmount");
        static readonly int HeightFogHeightId = Shader.PropertyToID("HeightFogHeight");
        static readonly int IsDayId = Shader.PropertyToID("IsDay");

        // Fog density at a point: the densest active volume containing it (faded towards edge and top),
        // plus the global extra fog and the height fog below its height.
        internal static float DensityAt(Vector3 p)
        {
            float d = 0f;
            // Volumes combine by maximum, not sum; base density is 3 / Visibility with Visibility
            // floored at 1.
            foreach (ForgeFogVolume v in Active)
            {
                if (v == null || v._zone == null || v._effect == null) continue;
                Bounds b = v._zone.Bounds;
                if (!b.Contains(p)) continue;
                FogVolumeSpec vv = v._effect.Volume ?? DefaultVolume;
                float w;
                if (v._zone.Sphere)
                {
                    // Sphere weight is the depth inside the radius over Edge, for example 2 m deep
                    // with Edge 4 gives 0.5.
                    float q = v._zone.Radius - Vector3.Distance(p, b.center);
                    if (q <= 0f) continue;
                    w = Mathf.Clamp01(q / Mathf.Max(0.01f, vv.Edge));
                }
                else
                {
                    // Box weight multiplies the fade from the nearest side (x or z) by the fade
                    // from the nearer of top and bottom. Example: Visibility 30 gives base 0.1, 2
                    // m from a side with Edge 4 gives 0.5, deep in y gives 1, so d is 0.05.
                    Vector3 half = b.extents - new Vector3(Mathf.Abs(p.x - b.center.x), Mathf.Abs(p.y - b.center.y), Mathf.Abs(p.z - b.center.z));
                    w = Mathf.Clamp01(Mathf.Min(half.x, half.z) / Mathf.Max(0.01f, vv.Edge)) * Mathf.Clamp01(half.y / Mathf.Max(0.01f, vv.Top));
                }
                d = Mathf.Max(d, 3f / Mathf.Max(1f, vv.Visibility) * w);
            }
            // Extra fog (up to 0.02) and height fog below HeightFogHeight (up to 0.04) are added
            // everywhere, even outside every volume.
            d += Mathf.Clamp01(Shader.GetGlobalFloat(ExtraFogId)) * 0.02f;
            float hAmt = Shader.GetGlobalFloat(HeightFogAmountId);
            if (hAmt > 0f && p.y < Shader.GetGlobalFloat(HeightFogHeightId)) d += Mathf.Clamp01(hAmt) * 0.04f;
            return d;
        }

        /// <summary>
        /// Kept current by OnEnable and OnDisable, so DensityAt only sees enabled volumes.
        /// </summary>
        static readonly HashSet<ForgeFogVolume> Active = new();
        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        // Night look: brightness extremes for night and day; 'lit' interpolates per zone.
        internal static float NightLevel = 0.30f;
        internal static float DayLevel = 1.15f;
        // Brightness factor from the global IsDay value, blended in by 'lit'.
        static float Glow(float lit)
        {
            float day = Mathf.Clamp01(Shader.GetGlobalFloat(IsDayId));
            float brightness = Mathf.Lerp(NightLevel, DayLevel, Mathf.SmoothStep(0f, 1f, day));
            return Mathf.Lerp(1f, brightness, Mathf.Clamp01(lit));
        }
        /// <summary>
        /// Added to the render bounds in full-range mode so the box is effectively never culled.
        /// </summary>
        const float FarReach = 200000f;
        static Mesh _cube;
        MeshRenderer _renderer;
        Material _material;
        Texture2D _mask;
        static readonly FogVolumeSpec DefaultVolume = new();
        float[] _maskOutline;
        Vector3 _maskPos;
        /// <summary>
        /// Remembers the enlarged bounds so ResetBounds runs once after full range is turned off.
        /// </summary>
        bool _farBounds;
        EffectSpec _effect;
        ForgeEffectZone _zone;

        void Init(ForgeEffectZone zone)
        {
            _zone = zone;
            // One cube mesh is shared by all volumes and never destroyed here.
            if (_cube == null) _cube = Primitives.MeshOf("prim:cube");
            gameObject.AddComponent<MeshFilter>().sharedMesh = _cube;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            // Needs _shader to be set; Init is only reached from Sync after LoadShader returned a
            // shader.
            _material = new Material(_shader) { name = "LorviNex_FogVolume" };
            _renderer.sharedMaterial = _material;
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer.allowOcclusionWhenDynamic = false;
            Plugin.Trace($"[Forge] Volumen-Nebel '{zone.Label}': IsDay {Shader.GetGlobalFloat(IsDayId):0.##} → Helligkeit {Glow(1f):0.##}.");
        }

        void LateUpdate()
        {
            if (_zone == null || _effect == null || _material == null) return;
            FogVolumeSpec v = _effect.Volume ?? DefaultVolume;
            Bounds b = _zone.Bounds;
            // Outline is flat x,z pairs and needs at least three points (six floats).
            float[] o = _zone.Outline != null && _zone.Outline.Length >= 6 ? _zone.Outline : null;
            Vector3 center = b.center;
            Vector3 vsize = b.size;
            // Sphere takes precedence over an outline; UseMask 2 means sphere, 1 mask, 0 plain
            // box.
            if (_zone.Sphere)
            {
                // sphere: round cloud inside the bounds cube
                _material.SetFloat(UseMaskId, 2f);
            }
            else if (o != null)
            {
                // irregular volume: X/Z-Maske, Y aus den Bounds – die Box nimmt die Maske als AABB mit;
                // Silhouette im Fragment per Distanz-Maske.
                float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
                for (int i = 0; i + 1 < o.Length; i += 2)
                {
                    minX = Mathf.Min(minX, o[i]); maxX = Mathf.Max(maxX, o[i]);
                    minZ = Mathf.Min(minZ, o[i + 1]); maxZ = Mathf.Max(maxZ, o[i + 1]);
                }
                // Example: outline (0,0),(10,0),(0,4) gives center x 5, z 2, and size 10 by 4,
                // with height and y taken from the bounds.
                center = new Vector3((minX + maxX) * 0.5f, b.center.y, (minZ + maxZ) * 0.5f);
                vsize = new Vector3(Mathf.Max(0.1f, maxX - minX), b.size.y, Mathf.Max(0.1f, maxZ - minZ));
                // The array is compared by reference, so editing the same array in place does not
                // rebuild unless the zone also moves.
                if (_mask == null || _maskOutline != o || _maskPos != _zone.transform.position) BuildMask(o, minX, minZ, maxX, maxZ);
                _material.SetFloat(UseMaskId, 1f);
                _material.SetVector(MaskRectId, new Vector4(minX, minZ, maxX - minX, maxZ - minZ));
                _material.SetTexture(MaskId, _mask);
            }
            else _material.SetFloat(UseMaskId, 0f);
            // Rotation is forced to identity, and the scale is divided by the parent's lossy scale
            // so the world size equals vsize.
            transform.SetPositionAndRotation(center, Quaternion.identity);
            Vector3 parent = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            transform.localScale = new Vector3(vsize.x / Safe(parent.x), vsize.y / Safe(parent.y), vsize.z / Safe(parent.z));
            float full = v.FullRange ?? 0f;
            _material.SetFloat(FullId, full);
            // Full: sehr große Render-Bounds, damit die Box nicht weggecullt wird; sonst wieder die normalen Bounds.
            if (full != 0f) { _renderer.bounds = new Bounds(center, vsize + Vector3.one * FarReach); _farBounds = true; }
            else if (_farBounds) { _renderer.ResetBounds(); _farBounds = false; }
            // Fewer than three color components fall back to a fixed grey.
            Color c = _effect.Color != null && _effect.Color.Length >= 3 ? new Color(_effect.Color[0], _effect.Color[1], _effect.Color[2]) : new Color(0.62f, 0.64f, 0.70f);
            _material.SetColor(ColorId, c);
            // Same 3 / Visibility density as DensityAt, so the drawn fog and the queried density
            // agree.
            _material.SetFloat(DensityId, 3f / Mathf.Max(1f, v.Visibility));
            _material.SetFloat(EdgeId, Mathf.Max(0.01f, v.Edge));
            _material.SetFloat(TopId, Mathf.Max(0.01f, v.Top));
            _material.SetFloat(ClearId, Mathf.Max(0f, v.Clear));
            _material.SetFloat(ClearFadeId, Mathf.Max(0.01f, v.ClearFade));
            _material.SetFloat(NoiseId, Mathf.Clamp01(v.Noise));
            _material.SetFloat(NoiseScaleId, Mathf.Max(0.5f, v.NoiseSize));
            Vector3 w = v.Wind != null && v.Wind.Length >= 3 ? new Vector3(v.Wind[0], v.Wind[1], v.Wind[2]) : new Vector3(1.5f, 0f, 0.8f);
            _material.SetVector(WindId, w);
            _material.SetFloat(GlowId, Glow(v.Lit));
        }

        /// <summary>
        /// Guards the scale division: a parent scale of 0.00005 is treated as 1.
        /// </summary>
        static float Safe(float s) => Mathf.Abs(s) < 1e-4f ? 1f : s;

        void BuildMask(float[] outline, float minX, float minZ, float maxX, float maxZ)
        {
            // distance-to-edge mask: one float per texel, sampled bilinearly by the shader.
            float spanX = maxX - minX, spanZ = maxZ - minZ;
            // About 2 m per texel: a 50 m span gives 25, a 4 m span is raised to 8, a 1000 m span
            // is capped at 128.
            int res = Mathf.Clamp(Mathf.CeilToInt(spanX / 2f), 8, 128); // ~2 m texels
            int res2 = Mathf.Clamp(Mathf.CeilToInt(spanZ / 2f), 8, 128);
            // The texture is kept while its size matches, and only its pixels are rewritten.
            if (_mask == null || _mask.width != res || _mask.height != res2)
            {
                if (_mask != null) Destroy(_mask);
                _mask = new Texture2D(res, res2, TextureFormat.RFloat, false, true)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "LorviNex_FogMask"
                };
            }
            float[] d = new float[res * res2];
            int n = outline.Length / 2;
            for (int y = 0; y < res2; y++)
            {
                // Samples at texel centers across the outline's rectangle.
                float pz = minZ + (y + 0.5f) / res2 * spanZ;
                for (int x = 0; x < res; x++)
                {
                    float px = minX + (x + 0.5f) / res * spanX;
                    if (!ForgePolygonMask.Contains(outline, px, pz)) { d[y * res + x] = 0f; continue; } // 0 outside
                    float best = float.MaxValue;
                    // Pairs each vertex i with the previous one j, wrapping the last to the first,
                    // so every edge of the closed polygon is measured.
                    for (int i = 0, j = n - 1; i < n; j = i++) best = Mathf.Min(best, SegDist(px, pz, outline[j * 2], outline[j * 2 + 1], outline[i * 2], outline[i * 2 + 1]));
                    d[y * res + x] = best; // inside: distance to the nearest edge
                }
            }
            // The array length equals res * res2 RFloat texels; Apply uploads without mipmaps and
            // keeps the texture readable.
            _mask.SetPixelData(d, 0);
            _mask.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            // Stores what the rebuild check in LateUpdate compares against.
            _maskOutline = outline;
            _maskPos = _zone.transform.position;
        }

        /// <summary>
        /// Projects the point onto segment a–b, clamped to its ends. Example: a (0,0), b (10,0), p
        /// (15,3) clamps t to 1, giving about 5.83. A zero-length segment measures to a.
        /// </summary>
        static float SegDist(float px, float pz, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float len2 = dx * dx + dz * dz;
            float t = len2 > 1e-6f ? Mathf.Clamp01(((px - ax) * dx + (pz - az) * dz) / len2) : 0f;
            float x = px - (ax + t * dx), z = pz - (az + t * dz);
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Material and mask belong to this instance; the shared cube mesh stays.
        /// </summary>
        void OnDestroy()
        {
            if (_material != null) Destroy(_material);
            if (_mask != null) Destroy(_mask);
        }
    }
}
