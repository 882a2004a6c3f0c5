/*
 * Copies a box-shaped cutout of a loaded scene's light volume into a native float4 buffer: RGB
 * comes from the colour slices, and w holds openness from the alpha slices. That buffer is then
 * written into the sky openness field and painted into the light volume. Capture is a coroutine
 * that calls Open to find the LightVolume through reflection and work out the voxel range. It then
 * reads the cutout slice by slice, yields whenever the time budget runs out, and hands the result,
 * or null, to its callback. Paste samples the buffer per field voxel with Nearest and gives
 * Trilinear to the painter. BuildTexture packs the same buffer into a half-float 3D texture, and
 * Dispose frees the buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Build;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Expedition
{
    /// <summary>Das Lichtvolumen der Tageskarte, gelesen ab ihrer Szene: ein Ausschnitt aus
    /// Farbe und Offenheit, der ins eigene Feld und Lichtvolumen übertragen wird.</summary>
    internal sealed class VanillaLight : IDisposable
    {
        /// <summary>
        /// Layout is x + size.x * (y + size.y * z), with the indices relative to _lo. The w channel
        /// holds the red channel of the alpha slice.
        /// </summary>
        private NativeArray<float4> _data;
        /// <summary>
        /// _lo is the first source voxel of the cutout and _size is the voxel count per axis. Open
        /// clamps both to the source grid.
        /// </summary>
        private int3 _lo, _size;
        private Vector3 _gridOffset;
        private float _spacing;
        /// <summary>
        /// Shift is added to capture positions to get target positions. Nearest and Trilinear
        /// subtract it to map target positions back into the source grid.
        /// </summary>
        internal Vector3 Shift;
        internal string Report = "";
        internal Bounds Region;
        /// <summary>Hat Paste Feldvoxel im abgedeckten Kasten überschrieben?</summary>
        internal bool FieldWritten;

        /// <summary>Zeitbudget je Schritt: auf dem Ladebildschirm mehr, im Spiel wenig.</summary>
        private static long BudgetMs => LoadingScreenHandler.loading ? 40L : 6L;

        /// <summary>Liest das Lichtvolumen aus der geladenen Szene in den Ausschnitt, Scheibe für
        /// Scheibe im Zeitbudget.</summary>
        internal static IEnumerator Capture(Scene scene, Bounds box, Vector3 shift, Action<VanillaLight> done)
        {
            VanillaLight light = null; Texture2D[] rgb = null, alpha = null;
            string why = null;
            // Reflection or casts inside Open can throw. The message is kept so the fallback
            // warning can name the cause.
            try { light = Open(scene, box, shift, out rgb, out alpha); }
            catch (Exception ex) { why = ex.Message; }
            if (light == null)
            {
                Plugin.Log.LogWarning("[Forge/Expedition] Vanilla-Licht: "
                    + (why ?? "kein Lichtvolumen in der Tageskarte") + " – die Offenheit wird stattdessen nachgebacken.");
                done?.Invoke(null);
                yield break;
            }
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The finally block uses packed to decide whether the buffer survives. If the
            // coroutine is stopped mid-loop, disposing the iterator runs finally with packed still
            // false, so the native memory is released.
            long totalMs = 0; bool packed = false;
            try
            {
                // The slice index in the texture arrays is the z voxel index, offset by _lo.z.
                var plane = light._size.x * light._size.y;
                for (int z = 0; z < light._size.z; z++)
                {
                    var slice = light._lo.z + z;
                    Color[] c, a;
                    try
                    {
                        // GetPixels returns the block row by row with x fastest. This matches the
                        // buffer's x + size.x * y order within one plane.
                        c = rgb[slice].GetPixels(light._lo.x, light._lo.y, light._size.x, light._size.y);
                        a = alpha[slice].GetPixels(light._lo.x, light._lo.y, light._size.x, light._size.y);
                    }
                    catch (Exception ex) { why = $"Scheibe {slice}: {ex.Message}"; break; }
                    for (int i = 0; i < plane; i++)
                        light._data[z * plane + i] = new float4(c[i].r, c[i].g, c[i].b, a[i].r);
                    // The budget is checked only after a whole slice, so a single slice can
                    // overrun it.
                    if (watch.ElapsedMilliseconds >= BudgetMs)
                    {
                        totalMs += watch.ElapsedMilliseconds;
                        NetKeepAlive.Pump(false);
                        yield return null;
                        watch.Restart();
                    }
                }
                packed = why == null;
            }
            finally
            {
                if (!packed) light.Dispose();
            }
            totalMs += watch.ElapsedMilliseconds;
            if (!packed)
            {
                Plugin.Log.LogWarning("[Forge/Expedition] Vanilla-Licht entpacken: "
                    + why + " – die Offenheit wird stattdessen nachgebacken.");
                done?.Invoke(null);
            }
            else
            {
                light.Report += $", entpackt in {totalMs} ms";
                done?.Invoke(light);
            }
        }

        private static VanillaLight Open(Scene scene, Bounds box, Vector3 shift, out Texture2D[] rgb, out Texture2D[] alpha)
        {
            rgb = alpha = null;
            if (!scene.IsValid() || !scene.isLoaded) return null;
            LightVolume lv = null;
            // Takes the first LightVolume found under any root object, inactive children included.
            foreach (var go in scene.GetRootGameObjects())
            {
                lv = go.GetComponentInChildren<LightVolume>(true);
                if (lv != null) break;
            }
            if (lv == null) return null;
            // The private light map data is read by field and property name. If it is absent,
            // there is no capture.
            var data = AccessTools.Field(typeof(LightVolume), "lightMapData").GetValue(lv);
            if (data == null) return null;
            var t = data.GetType();
            rgb = (Texture2D[])AccessTools.Field(t, "rgbMapSlices").GetValue(data);
            alpha = (Texture2D[])AccessTools.Field(t, "alphaChannelSlices").GetValue(data);
            var gridRes = (int3)AccessTools.Property(t, "gridRes").GetValue(data);
            var origin = (Vector3)AccessTools.Property(t, "gridOffset").GetValue(data);
            if (rgb == null || alpha == null || rgb.Length == 0 || alpha.Length == 0) return null;
            // Falls back to 5 m spacing when raySpacing is 0.01 or less.
            var spacing = lv.raySpacing > 0.01f ? lv.raySpacing : 5f;
            // The usable extent is the smallest of the grid resolution and the slice count and
            // texture size. Indices past any of them are never read.
            var nz = Mathf.Min(gridRes.z, Mathf.Min(rgb.Length, alpha.Length));
            int nx = Mathf.Min(gridRes.x, rgb[0].width), ny = Mathf.Min(gridRes.y, rgb[0].height);
            // The range is widened by one voxel on each side so interpolation at the box edge has
            // neighbours. For example, with origin.x -300, spacing 5 and box.min.x -250: floor(50
            // / 5) - 1 = 9. With box.max.x 250: ceil(550 / 5) + 1 = 111, before clamping to nx -
            // 1.
            var lo = new int3(
                Mathf.FloorToInt((box.min.x - origin.x) / spacing) - 1,
                Mathf.FloorToInt((box.min.y - origin.y) / spacing) - 1,
                Mathf.FloorToInt((box.min.z - origin.z) / spacing) - 1);
            var hi = new int3(
                Mathf.CeilToInt((box.max.x - origin.x) / spacing) + 1,
                Mathf.CeilToInt((box.max.y - origin.y) / spacing) + 1,
                Mathf.CeilToInt((box.max.z - origin.z) / spacing) + 1);
            lo = math.max(lo, int3.zero);
            hi = math.min(hi, new int3(nx, ny, nz) - 1);
            // An empty range means the box lies outside the grid.
            if (math.any(hi < lo)) return null;
            var size = hi - lo + 1;
            var v = new VanillaLight
            {
                _lo = lo, _size = size, _gridOffset = origin, _spacing = spacing, Shift = shift,
                _data = new NativeArray<float4>(size.x * size.y * size.z, Allocator.Persistent),
            };
            // Region uses the unsnapped box moved by Shift, not the widened voxel range.
            v.Region = new Bounds(box.center + shift, box.size);
            v.Report = $"Volumen {gridRes.x}×{gridRes.y}×{gridRes.z} à {spacing:0.#} m ({rgb[0].format}), "
                + $"Ausschnitt {size.x}×{size.y}×{size.z}, "
                + $"Helligkeit {lv.brightness:0.###}/{lv.ambienceStrength:0.###}/{lv.ambienceMin:0.###}";
            return v;
        }

        /// <summary>Schreibt den Ausschnitt ins Offenheitsfeld und ins Lichtvolumen, Scheibe für
        /// Scheibe im Zeitbudget.</summary>
        internal IEnumerator Paste(Action<string> done)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            long fieldMs = 0;
            long written = 0;
            // Vor der Farbe: das vanilla Licht prägt dem Feld seine Offenheit auf.
            if (ForgeSkyField.Grid(out var fres, out var forigin, out var fs))
            {
                // Both ends are floored and inclusive, so the field voxel whose cell holds
                // Region.max is included. The range is clamped to the field.
                var flo = math.max(new int3(
                    Mathf.FloorToInt((Region.min.x - forigin.x) / fs),
                    Mathf.FloorToInt((Region.min.y - forigin.y) / fs),
                    Mathf.FloorToInt((Region.min.z - forigin.z) / fs)), int3.zero);
                var fhi = math.min(new int3(
                    Mathf.FloorToInt((Region.max.x - forigin.x) / fs),
                    Mathf.FloorToInt((Region.max.y - forigin.y) / fs),
                    Mathf.FloorToInt((Region.max.z - forigin.z) / fs)), fres - 1);
                if (math.all(fhi >= flo))
                {
                    var fsize = fhi - flo + 1;
                    var sub = new NativeArray<byte>(fsize.x * fsize.y * fsize.z, Allocator.Persistent);
                    try
                    {
                        for (int z = 0; z < fsize.z; z++)
                        {
                            for (int y = 0; y < fsize.y; y++)
                                for (int x = 0; x < fsize.x; x++)
                                {
                                    // Each field voxel is sampled at its cell centre.
                                    var world = forigin + new Vector3(
                                        (flo.x + x + 0.5f) * fs,
                                        (flo.y + y + 0.5f) * fs,
                                        (flo.z + z + 0.5f) * fs);
                                    // Abgedeckt: die vanilla Lichtsonde. Daneben: der bisherige Feldwert.
                                    var value = Nearest(world, out var inside);
                                    // Outside the cutout the existing field value is written back,
                                    // so the patch does not overwrite the field with fully open
                                    // values.
                                    if (!inside) ForgeSkyField.TryGet(world, out value);
                                    // Openness from 0 to 1 becomes a byte. For example, 0.2 →
                                    // RoundToInt(51) = 51.
                                    sub[x + fsize.x * (y + fsize.y * z)] =
                                        (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
                                }
                            if (watch.ElapsedMilliseconds >= BudgetMs)
                            {
                                fieldMs += watch.ElapsedMilliseconds;
                                NetKeepAlive.Pump(false); yield return null; watch.Restart();
                            }
                        }
                        // The grid is read again after the yields. The patch is applied only if
                        // resolution, origin and spacing are unchanged, because sub was laid out
                        // for the old grid. Otherwise written stays 0.
                        if (ForgeSkyField.Grid(out var fres2, out var forigin2, out var fs2)
                            && fres2.Equals(fres)
                            && (forigin2 - forigin).sqrMagnitude < 1e-6f
                            && Mathf.Abs(fs2 - fs) < 1e-6f)
                        {
                            written = ForgeSkyField.Patch(sub, fsize, flo, 0);
                        }
                    }
                    finally { sub.Dispose(); }
                }
            }
            fieldMs += watch.ElapsedMilliseconds;
            // FieldWritten is true only when Patch reports at least one voxel.
            FieldWritten = written > 0;
            string paint = null;
            // Trilinear is passed as the sampler. If the report callback is never invoked, paint
            // stays null and the summary says the light texture is unchanged.
            yield return LightVolumeExtender.PaintSteps(Region, Trilinear, r => paint = r, true);
            done?.Invoke(Report + $"; Offenheit {written} Voxel ins Feld ({fieldMs} ms)"
                + (written == 0 ? " – das Feld deckt den Kasten nicht ab" : "")
                + "; " + (paint ?? "Licht-Textur unverändert (kein eigenes Volumen)"));
        }

        /// <summary>Rohwert des nächsten Voxels; außerhalb des Ausschnitts offen (1).</summary>
        private float Nearest(Vector3 world, out bool inside)
        {
            // Adding 0.5 and then flooring rounds to the nearest voxel. For example, gp.x 12.4 →
            // 12.9 → 12, and gp.x 12.6 → 13.1 → 13.
            var gp = (world - Shift - _gridOffset) / _spacing;
            var cp = gp + Vector3.one * 0.5f;
            var ix = Mathf.FloorToInt(cp.x) - _lo.x;
            var iy = Mathf.FloorToInt(cp.y) - _lo.y;
            var iz = Mathf.FloorToInt(cp.z) - _lo.z;
            inside = ix >= 0 && iy >= 0 && iz >= 0 && ix < _size.x && iy < _size.y && iz < _size.z;
            // Positions outside the cutout count as fully open.
            if (!inside) return 1f;
            return _data[ix + _size.x * (iy + _size.y * iz)].w;
        }

        private float4 Trilinear(Vector3 world)
        {
            // Außerhalb des Ausschnitts klemmt alles an den Rand.
            var gp = (world - Shift - _gridOffset) / _spacing;
            var fp = new float3(gp.x - _lo.x, gp.y - _lo.y, gp.z - _lo.z);
            // Clamping to the cutout makes every outside position read the nearest edge voxel.
            fp = math.clamp(fp, float3.zero, (float3)(_size - 1));
            var f00 = (int3)math.floor(fp);
            // At the upper edge f11 equals f00, so both interpolation partners are the same voxel.
            var f11 = math.min(f00 + 1, _size - 1);
            var t = fp - (float3)f00;
            int sx = _size.x, sxy = _size.x * _size.y;
            float4 At(int x, int y, int z) { return _data[x + sx * y + sxy * z]; }
            // Interpolates first along x for the four y/z corner pairs, then along y, then along
            // z.
            var c00 = math.lerp(At(f00.x, f00.y, f00.z), At(f11.x, f00.y, f00.z), t.x);
            var c10 = math.lerp(At(f00.x, f11.y, f00.z), At(f11.x, f11.y, f00.z), t.x);
            var c01 = math.lerp(At(f00.x, f00.y, f11.z), At(f11.x, f00.y, f11.z), t.x);
            var c11 = math.lerp(At(f00.x, f11.y, f11.z), At(f11.x, f11.y, f11.z), t.x);
            return math.lerp(math.lerp(c00, c10, t.y), math.lerp(c01, c11, t.y), t.z);
        }

        internal Texture3D BuildTexture(out Vector3 readOffset, out int3 res, out float spacing)
        {
            res = _size; spacing = _spacing;
            // readOffset is the world position of voxel _lo in the source grid, without Shift.
            readOffset = _gridOffset + (Vector3)((float3)_lo * _spacing);
            var tex = new Texture3D(_size.x, _size.y, _size.z, TextureFormat.RGBAHalf, false)
                { name = "LorviNex_DockLight", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // Each RGBAHalf texel is 8 bytes, read here as a ulong. Red sits in the low 16 bits
            // and alpha in the high 16. Pixel order is x fastest, matching _data.
            var px = tex.GetPixelData<ulong>(0);
            for (int i = 0; i < _data.Length; i++)
            {
                var c = _data[i];
                px[i] = (ulong)math.f32tof16(c.x) | ((ulong)math.f32tof16(c.y) << 16)
                      | ((ulong)math.f32tof16(c.z) << 32) | ((ulong)math.f32tof16(c.w) << 48);
            }
            // No mipmaps are built, and the CPU copy is released after upload, so the pixels
            // cannot be written again.
            tex.Apply(false, true);
            return tex;
        }

        public void Dispose()
        {
            // The IsCreated check makes a second call do nothing.
            if (_data.IsCreated) _data.Dispose();
        }
    }
}
