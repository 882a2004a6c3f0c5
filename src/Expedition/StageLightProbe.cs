/*
 * Copies a scene's light volume into a CPU colour array and a 3D texture, and swaps the global
 * shader lighting values between that copy and the map's own. Capture must run before
 * Switch("level"); its shift moves the copied grid in world space, both in the shader offset and
 * in CPU lookups. The first switch to level installs a Harmony prefix on
 * LightVolume.SamplePosition that answers from the CPU copy while the level set is active and the
 * point lies inside its grid. All state is static and shared by these methods, and Probe compares
 * the game's alpha with the copy's alpha point by point.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace LorviNex.Expedition
{
    /// <summary>Akzeptanztest: liest das LightVolume einer Level-Szene aus, schaltet die globale
    /// Beleuchtung der Karte darauf um und tastet es an beliebigen Weltpunkten ab.</summary>
    internal static class StageLightProbe
    {
        /// <summary>Eine Beleuchtung: 3D-Textur, CPU-Kopie + LightVolume-Parameter</summary>
        sealed class Volume
        {
            internal Texture3D Tex;
            /// <summary>
            /// The flat index is x + Res.x·(y + Res.y·z), the order Texture3D.SetPixels takes and
            /// TrySampleLevel reads.
            /// </summary>
            internal Color[] Cpu;           // rgb + Alpha, Schicht für Schicht entlang z
            internal Unity.Mathematics.int3 Res;
            internal Vector3 Offset;        // _GridOffset des Aufnahmeorts
            internal float Spacing, Brightness, Ambience, AmbienceMin;
        }

        /// <summary>
        /// _level holds the captured copy and _map the snapshot of the globals it replaced; each
        /// stays null until Capture or the first switch to level.
        /// </summary>
        static Volume _level, _map;
        /// <summary>Verschiebung zwischen Aufnahmeort und Karte; wird beim Abtasten abgezogen.</summary>
        static Vector3 _shift;
        /// <summary>
        /// _levelActive tells which set is on the shader globals and whether the prefix answers;
        /// _patched keeps the Harmony patch to a single application.
        /// </summary>
        static bool _levelActive, _patched;

        /// <summary>Liest das LightVolume der Szene aus, packt seine Schichten in eine 3D-Textur
        /// und merkt sich Parameter und Verschiebung für das spätere Umschalten.</summary>
        internal static JObject Capture(Scene scene, Vector3 shift)
        {
            var sw = Stopwatch.StartNew();
            LightVolume lv = null;
            // Takes the first LightVolume found under the root objects, inactive ones included.
            foreach (var root in scene.GetRootGameObjects())
            {
                lv = root.GetComponentInChildren<LightVolume>(true);
                if (lv != null) break;
            }
            if (lv == null) throw new InvalidOperationException("Kein LightVolume in der Tageskarte.");
            var data = AccessTools.Field(typeof(LightVolume), "lightMapData").GetValue(lv);
            var type = data.GetType();
            var rgb = (Texture2D[])AccessTools.Field(type, "rgbMapSlices").GetValue(data);
            var alpha = (Texture2D[])AccessTools.Field(type, "alphaChannelSlices").GetValue(data);
            var gridRes = (Unity.Mathematics.int3)AccessTools.Property(type, "gridRes").GetValue(data);
            var gridOffset = (Vector3)AccessTools.Property(type, "gridOffset").GetValue(data);
            if (rgb == null || alpha == null || rgb.Length == 0) throw new InvalidOperationException("Tageskarte hat kein komprimiertes Volumen.");
            // Alpha liegt in eigenen Schichten; deren r-Kanal wird zum a-Kanal des Volumens.
            var px = gridRes.x * gridRes.y;
            var cpu = new Color[px * gridRes.z];
            // Each slice must hold gridRes.x·gridRes.y pixels, and there may be no more slices
            // than gridRes.z, or the writes leave cpu's range; pixel q of slice z goes to z·px +
            // q.
            for (int z = 0; z < rgb.Length; z++)
            {
                var r = rgb[z].GetPixels();
                var a = alpha[z].GetPixels();
                for (int q = 0; q < r.Length; q++)
                {
                    r[q].a = a[q].r;
                    cpu[z * px + q] = r[q];
                }
            }
            long readMs = sw.ElapsedMilliseconds;
            // RGBAHalf uses 8 bytes per voxel. The texture stays readable after Apply and is
            // filtered bilinearly, with clamping at the edges.
            var tex = new Texture3D(gridRes.x, gridRes.y, gridRes.z, TextureFormat.RGBAHalf, false)
            { name = "LorviNex_S5_LevelLight" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels(cpu);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            if (_level?.Tex != null) UnityEngine.Object.Destroy(_level.Tex);
            _level = new Volume { Tex = tex, Cpu = cpu, Res = gridRes, Offset = gridOffset,
                Spacing = lv.raySpacing, Brightness = lv.brightness,
                Ambience = lv.ambienceStrength, AmbienceMin = lv.ambienceMin };
            _shift = shift;
            // A recapture made while the level lighting is on goes to the shader at once instead
            // of waiting for the next switch.
            if (_levelActive) Apply(_level, _shift);
            // Sizes use integer division and round down. Example: 256×64×256 = 4,194,304 voxels
            // give 32 MB on the GPU and 64 MB on the CPU at 16 bytes per Color.
            return new JObject
            {
                ["res"] = $"{gridRes.x}×{gridRes.y}×{gridRes.z}", ["voxels"] = (long)gridRes.x * gridRes.y * gridRes.z,
                ["spacing"] = lv.raySpacing, ["gridOffset"] = $"{gridOffset.x}, {gridOffset.y}, {gridOffset.z}",
                ["slicesFormat"] = rgb[0].format.ToString(),
                ["readMs"] = readMs, ["totalMs"] = sw.ElapsedMilliseconds,
                ["gpuMB"] = (long)gridRes.x * gridRes.y * gridRes.z * 8 / (1024 * 1024),
                ["cpuMB"] = cpu.Length * 16L / (1024 * 1024)
            };
        }

        /// <summary>Schaltet auf die ausgelesene Beleuchtung um (`level`) bzw. stellt die der
        /// Karte wieder her (jeder andere Wert).</summary>
        internal static JObject Switch(string which)
        {
            var sw = Stopwatch.StartNew();
            if (which == "level")
            {
                if (_level == null) throw new InvalidOperationException("Erst ein Volumen holen (debug.level {take, light:true}).");
                // A snapshot is taken only while the map is on, so a second switch to level keeps
                // the map's values rather than copying the level's own.
                if (!_levelActive)
                {
                    // Die Ausgangslage der Karte einmalig festhalten:
                    var shader = Shader.GetGlobalTexture("_LightMap") as Texture3D;
                    var scene = LightVolume.Instance();
                    _map = new Volume
                    {
                        Tex = shader, Res = scene != null ? scene.gridRes : default,
                        Offset = Shader.GetGlobalVector("_GridOffset"),
                        Spacing = Shader.GetGlobalFloat("_RaySpacing"),
                        Brightness = Shader.GetGlobalFloat("_Brightness"),
                        Ambience = Shader.GetGlobalFloat("_AmbienceStrength"),
                        AmbienceMin = Shader.GetGlobalFloat("_AmbienceMin")
                    };
                }
                Apply(_level, _shift);
                EnsurePatched();
                _levelActive = true;
            }
            else
            {
                if (_map == null) throw new InvalidOperationException("Nichts umgeschaltet.");
                // The map's offset is already its own, so it is restored without the shift.
                Apply(_map, Vector3.zero);
                _levelActive = false;
            }
            return new JObject { ["active"] = _levelActive ? "level" : "map", ["ms"] = sw.Elapsed.TotalMilliseconds };
        }

        static void Apply(Volume v, Vector3 shift)
        {
            Shader.SetGlobalTexture("_LightMap", v.Tex);
            Shader.SetGlobalVector("_GridRes", new Vector4(v.Res.x, v.Res.y, v.Res.z));
            // Die Verschiebung geht in den Gitterversatz ein:
            Shader.SetGlobalVector("_GridOffset", v.Offset + shift);
            Shader.SetGlobalFloat("_RaySpacing", v.Spacing);
            Shader.SetGlobalFloat("_Brightness", v.Brightness);
            Shader.SetGlobalFloat("_AmbienceStrength", v.Ambience);
            Shader.SetGlobalFloat("_AmbienceMin", v.AmbienceMin);
        }

        /// <summary>Tastet die ausgelesene Beleuchtung am Weltort ab (Zelle des Gitters, ohne Filterung);
        /// false außerhalb des Gitters oder ohne Volumen.</summary>
        internal static bool TrySampleLevel(Vector3 world, out Color c)
        {
            c = default;
            var v = _level;
            if (v == null) return false;
            // This converts the shifted world point to cell units plus half a cell. Example:
            // offset 0, shift 0, spacing 2 and world (3, 1, 5) give (2, 1, 3), which is cell (2,
            // 1, 3).
            var coord = (world - _shift - v.Offset) / v.Spacing + 0.5f * Vector3.one;
            int x = (int)coord.x, y = (int)coord.y, z = (int)coord.z;
            // Negative coordinates are tested before truncation, because (int) turns −0.5 into 0
            // and would wrongly select cell 0.
            if (coord.x < 0 || coord.y < 0 || coord.z < 0 || x >= v.Res.x || y >= v.Res.y || z >= v.Res.z) return false;
            c = v.Cpu[x + v.Res.x * (y + v.Res.y * z)];
            return true;
        }

        static void EnsurePatched()
        {
            if (_patched) return;
            // The flag is set before patching, so later calls never patch again.
            _patched = true;
            var target = AccessTools.Method(typeof(LightVolume), nameof(LightVolume.SamplePosition));
            // Priority.Last places this prefix after other prefixes on SamplePosition.
            new Harmony("com.dormelor.peakworkshop.s5").Patch(target,
                prefix: new HarmonyMethod(typeof(StageLightProbe).GetMethod(nameof(SamplePrefix),
                    BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
        }

        /// <summary>
        /// Returning false skips the original method and keeps the captured colour as the result.
        /// Returning true lets the game compute the colour, which happens whenever the map is
        /// active or the point lies outside the captured grid.
        /// </summary>
        static bool SamplePrefix(Vector3 worldPos, ref Color __result)
        {
            if (!_levelActive || !TrySampleLevel(worldPos, out var c)) return true;
            __result = c;
            return false;
        }

        /// <summary>Vergleicht an jedem Punkt den Alphawert des Spiels mit dem der ausgelesenen
        /// Beleuchtung (NaN, wo keiner vorliegt).</summary>
        internal static JArray Probe(JArray points)
        {
            var lv = LightVolume.Instance();
            var rows = new JArray();
            foreach (var p in points)
            {
                // Each point needs at least three numeric entries; NaN marks a missing value and
                // passes through Math.Round unchanged.
                var pos = new Vector3(p[0].Value<float>(), p[1].Value<float>(), p[2].Value<float>());
                float ga = lv != null ? lv.SamplePositionAlpha(pos, false) : float.NaN;
                float ma = float.NaN;
                if (TrySampleLevel(pos, out var lc)) ma = lc.a;
                rows.Add(new JObject { ["pos"] = $"{pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}",
                    ["game"] = Math.Round(ga, 3), ["level"] = Math.Round(ma, 3) });
            }
            return rows;
        }
    }
}
