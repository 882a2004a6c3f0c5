using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using Unity.Mathematics;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    /// <summary>
    /// Zieht das Lichtvolumen des Spiels über die eigene Spielfläche der Karte: das Raster der
    /// eigenen Fläche (<see cref="OwnGrid"/>, höchstens 120 Mio. Voxel), die Offenheit darin
    /// (<see cref="BakeSky"/>, ins <see cref="ForgeSkyField"/>), und das Volumen selbst als
    /// 3D-Textur über Spiel- und eigene Fläche (<see cref="Apply"/>): gebackenes Licht aus
    /// cache/light.pmfc, wo es passt, sonst aus der Offenheit. Dazu die verirrten Objekte, die weit
    /// abseits liegen und das Volumen aufblähen würden.
    /// </summary>
    internal static class LightVolumeExtender
    {
        /// <summary>Hard limit of the own grid in voxels at the base spacing.</summary>
        private const double MostVoxels = 120e6;
        /// <summary>Above this the grid gets coarser (large maps) before anything is dropped.</summary>
        private const double SoftVoxels = 30e6;
        /// <summary>Air kept around the own content, in metres.</summary>
        private const float Margin = 20f;
        /// <summary>Objects farther than this from the rest of the map count as stray.</summary>
        private const float LinkMetres = 250f;

        private static readonly Color SkyColor = Color.white;

        // ------------------------------------------------------------------ strays

        /// <summary>A prop or hazard of the map by index.</summary>
        internal readonly struct StrayRef : IEquatable<StrayRef>
        {
            internal readonly bool Hazard;
            internal readonly int Index;

            internal StrayRef(bool hazard, int index) { Hazard = hazard; Index = index; }

            public bool Equals(StrayRef o) => Hazard == o.Hazard && Index == o.Index;
            public override bool Equals(object obj) => obj is StrayRef o && Equals(o);
            public override int GetHashCode() => (Index << 1) | (Hazard ? 1 : 0);
            public override string ToString() => (Hazard ? "hazard:" : "prop:") + Index;
        }

        /// <summary>What the last grid of the build found: the whole hull and the box it chose.</summary>
        internal sealed class VolumeInfo
        {
            /// <summary>The hull of everything, strays included; null until a grid was worked out.</summary>
            internal Bounds? Full;
            internal long FullVoxels, ChosenVoxels;
            internal float Spacing = 5f;
            /// <summary>The whole hull was over the limit: the box was worked out without the strays.</summary>
            internal bool Shrunk;
            /// <summary>Even so it was too big: the box was capped around the terrain.</summary>
            internal bool Clamped;
            /// <summary>Coarser than the base spacing (large map).</summary>
            internal bool Coarse;
            /// <summary>Objects outside the chosen box: no baked light there.</summary>
            internal readonly List<StrayRef> Outliers = new();
        }

        internal sealed class StrayInfo
        {
            internal readonly List<StrayRef> Strays = new();
            internal readonly HashSet<StrayRef> Outside = new();
            internal float Link = LinkMetres;
            internal VolumeInfo Volume = new();
            // Texts for the editor (StraysCached only).
            internal string Callout, More, SelectAll;
            internal string[] Rows = Array.Empty<string>(), Details = Array.Empty<string>();
        }

        private static VolumeInfo _volume = new();

        /// <summary>Props and hazards far from the rest of the map or outside the chosen light box.</summary>
        internal static StrayInfo Strays(PeakMap map)
        {
            var info = new StrayInfo { Volume = _volume };
            if (map == null) return info;
            foreach (StrayRef s in Far(map)) info.Strays.Add(s);
            foreach (StrayRef s in _volume.Outliers)
            {
                if (!StrayExists(map, s)) continue;
                info.Outside.Add(s);
                if (!info.Strays.Contains(s)) info.Strays.Add(s);
            }
            return info;
        }

        private static bool StrayExists(PeakMap map, StrayRef s) =>
            s.Index >= 0 && s.Index < (s.Hazard ? map.Hazards?.Count ?? 0 : map.Props?.Count ?? 0);

        private static PeakMap _cachedFor;
        private static float _cachedAt = -10f;
        private static int _cachedLoc = -1;
        private static StrayInfo _cached;

        /// <summary>The strays with the editor's texts, worked out at most every 1.5 s per map.</summary>
        internal static StrayInfo StraysCached(PeakMap map)
        {
            if (map == null) return null;
            if (_cached != null && ReferenceEquals(map, _cachedFor) && _cachedLoc == Loc.Version
                && Time.realtimeSinceStartup - _cachedAt < 1.5f)
                return _cached;
            var info = Strays(map);
            int n = info.Strays.Count;
            if (n > 0)
            {
                info.Callout = Loc.Tr($"{n} verirrte(s) Objekt(e): weit abseits (über {info.Link:0} m vom Rest) oder außerhalb des Lichtvolumens – dort ist es nachts hell, ohne Sturm und Nebel.",
                    $"{n} stray object(s): far off (over {info.Link:0} m from the rest) or outside the light volume – bright at night there, no storm or fog.");
                int rows = Mathf.Min(n, 50);
                info.Rows = new string[rows];
                info.Details = new string[rows];
                for (int i = 0; i < rows; i++)
                {
                    StrayRef s = info.Strays[i];
                    info.Rows[i] = OutlierLabel(map, s);
                    info.Details[i] = info.Outside.Contains(s)
                        ? Loc.Tr("außerhalb des Lichtvolumens", "outside the light volume")
                        : Loc.Tr("weit abseits", "far off");
                }
                if (n > rows) info.More = Loc.Tr($"… und {n - rows} weitere", $"… and {n - rows} more");
                info.SelectAll = Loc.Tr($"Alle {n} wählen", $"Select all {n}");
            }
            _cached = info;
            _cachedFor = map;
            _cachedAt = Time.realtimeSinceStartup;
            _cachedLoc = Loc.Version;
            return info;
        }

        /// <summary>"Requisite #12 „Barrel“" – the readable name of a stray.</summary>
        internal static string OutlierLabel(PeakMap map, StrayRef s)
        {
            if (s.Hazard)
            {
                HazardSpec h = map?.Hazards != null && s.Index >= 0 && s.Index < map.Hazards.Count ? map.Hazards[s.Index] : null;
                return Loc.Tr($"Gefahr #{s.Index}", $"Hazard #{s.Index}") + (h != null ? $" „{h.Type}{(string.IsNullOrEmpty(h.Template) ? "" : " " + h.Template)}“" : "");
            }
            PropSpec p = map?.Props != null && s.Index >= 0 && s.Index < map.Props.Count ? map.Props[s.Index] : null;
            return Loc.Tr($"Requisite #{s.Index}", $"Prop #{s.Index}") + (p != null ? $" „{p.Prefab}“" : "");
        }

        /// <summary>Up to <paramref name="max"/> strays with their place, then how many more.</summary>
        internal static string OutlierText(PeakMap map, List<StrayRef> list, int max, bool showOutside)
        {
            if (list == null || list.Count == 0) return "";
            var parts = new List<string>();
            foreach (StrayRef s in list.Take(Math.Max(0, max)))
            {
                Vector3? at = PositionOf(map, s);
                string where = at.HasValue ? " bei " + TerrainBuilder.Fmt(at.Value) : "";
                string outside = showOutside && _volume.Outliers.Contains(s) ? " (außerhalb)" : "";
                parts.Add(OutlierLabel(map, s) + where + outside);
            }
            string text = string.Join(", ", parts);
            if (list.Count > max) text += $" und {list.Count - max} weitere";
            return text;
        }

        private static Vector3? PositionOf(PeakMap map, StrayRef s)
        {
            if (map == null || !StrayExists(map, s)) return null;
            float[] pos = s.Hazard ? map.Hazards[s.Index]?.Pos : map.Props[s.Index]?.Pos;
            return pos != null && pos.Length >= 3 ? TerrainBuilder.Vec(pos) : (Vector3?)null;
        }

        /// <summary>
        /// Single-linkage clusters of everything placed; the cluster holding most terrain and rock
        /// is the map, props and hazards outside it are strays.
        /// </summary>
        private static List<StrayRef> Far(PeakMap map)
        {
            var points = new List<(Vector3 p, bool anchor, StrayRef who)>();
            foreach (Bounds b in Anchors(map))
            {
                points.Add((b.center, true, default));
                points.Add((b.min, true, default));
                points.Add((b.max, true, default));
            }
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
                if (map.Props[i]?.Pos != null && map.Props[i].Pos.Length >= 3)
                    points.Add((TerrainBuilder.Vec(map.Props[i].Pos), false, new StrayRef(false, i)));
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                if (map.Hazards[i]?.Pos != null && map.Hazards[i].Pos.Length >= 3)
                    points.Add((TerrainBuilder.Vec(map.Hazards[i].Pos), false, new StrayRef(true, i)));
            var result = new List<StrayRef>();
            if (points.Count < 2) return result;
            var parent = Enumerable.Range(0, points.Count).ToArray();
            int Find(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            var cells = new Dictionary<(int, int, int), List<int>>();
            (int, int, int) Cell(Vector3 v) => (Mathf.FloorToInt(v.x / LinkMetres), Mathf.FloorToInt(v.y / LinkMetres), Mathf.FloorToInt(v.z / LinkMetres));
            for (int i = 0; i < points.Count; i++)
            {
                var c = Cell(points[i].p);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                            if (cells.TryGetValue((c.Item1 + dx, c.Item2 + dy, c.Item3 + dz), out var near))
                                foreach (int j in near)
                                    if ((points[i].p - points[j].p).sqrMagnitude <= LinkMetres * LinkMetres)
                                        parent[Find(i)] = Find(j);
                if (!cells.TryGetValue(c, out var list)) cells[c] = list = new List<int>();
                list.Add(i);
            }
            // The map is the cluster with most anchors, on a tie the one with most points.
            var score = new Dictionary<int, (int anchors, int all)>();
            for (int i = 0; i < points.Count; i++)
            {
                int r = Find(i);
                score.TryGetValue(r, out var s);
                score[r] = (s.anchors + (points[i].anchor ? 1 : 0), s.all + 1);
            }
            int main = score.OrderByDescending(kv => kv.Value.anchors).ThenByDescending(kv => kv.Value.all).First().Key;
            for (int i = 0; i < points.Count; i++)
                if (!points[i].anchor && Find(i) != main) result.Add(points[i].who);
            return result;
        }

        /// <summary>Boxes of the map's terrain and rocks.</summary>
        private static IEnumerable<Bounds> Anchors(PeakMap map)
        {
            foreach (TerrainSpec t in map.Terrain ?? new List<TerrainSpec>())
            {
                if (t?.Size == null || t.Size.Length < 2) continue;
                yield return new Bounds(TerrainBuilder.Vec(t.Origin), new Vector3((t.Size[0] - 1) * t.CellSize, 20f, (t.Size[1] - 1) * t.CellSize));
            }
            foreach (RockSpec r in map.Rocks ?? new List<RockSpec>())
                if (r != null) yield return new Bounds(TerrainBuilder.Vec(r.Pos), TerrainBuilder.Vec(r.Size));
        }

        // ------------------------------------------------------------------ the own grid

        /// <summary>Box of the map's own content without the strays; null when the map has none.</summary>
        internal static Bounds? OwnBoundsOf(PeakMap map) => Hull(map, false);

        private static Bounds? Hull(PeakMap map, bool withStrays)
        {
            if (map == null) return null;
            var far = withStrays ? new HashSet<StrayRef>() : new HashSet<StrayRef>(Far(map));
            Bounds? all = null;
            void Add(Bounds b) { if (all == null) all = b; else { var a = all.Value; a.Encapsulate(b); all = a; } }
            foreach (Bounds b in Anchors(map)) Add(b);
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
                if (!far.Contains(new StrayRef(false, i)) && map.Props[i]?.Pos != null && map.Props[i].Pos.Length >= 3)
                    Add(new Bounds(TerrainBuilder.Vec(map.Props[i].Pos), Vector3.one * 4f));
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
            {
                HazardSpec h = map.Hazards[i];
                if (far.Contains(new StrayRef(true, i)) || h?.Pos == null || h.Pos.Length < 3) continue;
                Vector3 size = h.Size != null && h.Size.Length >= 3 ? TerrainBuilder.Vec(h.Size) : Vector3.one * 4f;
                Add(new Bounds(TerrainBuilder.Vec(h.Pos), Vector3.Min(size, Vector3.one * 400f)));
            }
            if (all is Bounds box) { box.Expand(Margin * 2f); return box; }
            return null;
        }

        /// <summary>The box the last <see cref="Apply"/> put into the light volume; null before.</summary>
        internal static Bounds? OwnArea { get; private set; }

        private static float BaseSpacing()
        {
            return LightVolume.TryGetInstance(out LightVolume lv) && lv != null && lv.raySpacing >= 1f ? lv.raySpacing : 5f;
        }

        private static double Voxels(Bounds b, float spacing) =>
            Math.Ceiling(b.size.x / spacing) * Math.Ceiling(b.size.y / spacing) * Math.Ceiling(b.size.z / spacing);

        /// <summary>
        /// The grid of the map's own play area: the hull of its content (the strays left out when
        /// the whole would exceed 120 million voxels), aligned to the game's volume. False when the
        /// map has no content of its own.
        /// </summary>
        internal static bool OwnGrid(PeakMap map, out int3 res, out Vector3 origin, out float spacing)
        {
            res = default; origin = default; spacing = BaseSpacing();
            Bounds? full = Hull(map, true);
            if (full == null) return false;
            var info = new VolumeInfo { Full = full, Spacing = spacing };
            info.FullVoxels = (long)Voxels(full.Value, spacing);
            Bounds chosen = full.Value;
            if (info.FullVoxels > MostVoxels)
            {
                info.Shrunk = true;
                chosen = Hull(map, false) ?? full.Value;
            }
            float s = spacing;
            while (Voxels(chosen, s) > (info.Shrunk ? MostVoxels : SoftVoxels) && s < spacing * 4f) s *= 1.5f;
            info.Coarse = s > spacing + 1e-3f;
            if (Voxels(chosen, s) > MostVoxels)
            {
                // Capped around the terrain, then shrunk about its middle until it fits.
                info.Clamped = true;
                Bounds? ground = null;
                foreach (Bounds b in Anchors(map)) { if (ground == null) ground = b; else { var g = ground.Value; g.Encapsulate(b); ground = g; } }
                if (ground != null)
                {
                    var g = ground.Value;
                    g.Expand(Margin * 2f);
                    chosen.SetMinMax(Vector3.Max(chosen.min, g.min), Vector3.Min(chosen.max, g.max));
                }
                double k = Math.Pow(MostVoxels / Math.Max(1.0, Voxels(chosen, s)), 1.0 / 3.0);
                if (k < 1.0) chosen = new Bounds(chosen.center, chosen.size * (float)k);
            }
            spacing = s;
            info.Spacing = s;
            // Aligned to the game's volume, so the two grids share voxel corners.
            Vector3 anchor = LightVolume.TryGetInstance(out LightVolume lv) && lv != null ? lv.gridOffset : Vector3.zero;
            origin = anchor + new Vector3(Mathf.Floor((chosen.min.x - anchor.x) / s), Mathf.Floor((chosen.min.y - anchor.y) / s),
                Mathf.Floor((chosen.min.z - anchor.z) / s)) * s;
            Vector3 top = chosen.max;
            res = new int3(Mathf.Max(1, Mathf.CeilToInt((top.x - origin.x) / s)), Mathf.Max(1, Mathf.CeilToInt((top.y - origin.y) / s)),
                Mathf.Max(1, Mathf.CeilToInt((top.z - origin.z) / s)));
            info.ChosenVoxels = (long)res.x * res.y * res.z;
            var box = new Bounds();
            box.SetMinMax(origin, origin + new Vector3(res.x, res.y, res.z) * s);
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
                if (map.Props[i]?.Pos != null && map.Props[i].Pos.Length >= 3 && !box.Contains(TerrainBuilder.Vec(map.Props[i].Pos)))
                    info.Outliers.Add(new StrayRef(false, i));
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                if (map.Hazards[i]?.Pos != null && map.Hazards[i].Pos.Length >= 3 && !box.Contains(TerrainBuilder.Vec(map.Hazards[i].Pos)))
                    info.Outliers.Add(new StrayRef(true, i));
            _volume = info;
            return true;
        }

        private static Bounds GridBox(int3 res, Vector3 origin, float spacing)
        {
            var b = new Bounds();
            b.SetMinMax(origin, origin + new Vector3(res.x, res.y, res.z) * spacing);
            return b;
        }

        // ------------------------------------------------------------------ openness

        /// <summary>The openness at a point (1 open sky, 0 enclosed); false outside the field.</summary>
        internal static bool Openness(Vector3 p, out float value) => ForgeSkyField.TryGet(p, out value);

        /// <summary>What an openness means for the weather there.</summary>
        internal static string WindText(float value)
        {
            if (value >= 0.8f) return Loc.Tr("offen – voller Wind, Sturm und Kälte", "open – full wind, storm and cold");
            if (value >= 0.5f) return Loc.Tr("halb offen – Wind spürbar", "half open – wind noticeable");
            if (value >= 0.2f) return Loc.Tr("geschützt – kaum Wind", "sheltered – little wind");
            return Loc.Tr("überdacht – kein Wind, Hall", "roofed – no wind, echo");
        }

        /// <summary>
        /// Bakes the openness of the own grid into the sky field at once. Returns the bake's note;
        /// null when there is nothing to bake (sky bake off, or no own content).
        /// </summary>
        internal static string BakeSky(PeakMap map)
        {
            string msg = null;
            IEnumerator run = BakeSkySteps(map, m => msg = m);
            var stack = new Stack<IEnumerator>();
            stack.Push(run);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) stack.Push(inner);
            }
            return msg;
        }

        internal static IEnumerator BakeSkySteps(PeakMap map, Action<string> done)
        {
            if (map?.Base != null && !map.Base.SkyBake) { done?.Invoke(null); yield break; }
            if (!OwnGrid(map, out int3 res, out Vector3 origin, out float spacing)) { done?.Invoke(null); yield break; }
            yield return LightVolumeBake.BakeSteps(GridBox(res, origin, spacing), origin, spacing, m =>
            {
                if (m != null) Plugin.Log.LogInfo("[Forge] " + m);
                done?.Invoke(m);
            });
        }

        // ------------------------------------------------------------------ the volume

        // The volume this extender installed, as texels (RGBAHalf packed), with its grid.
        private static ulong[] _texels;
        private static int3 _res;
        private static Vector3 _offset;
        private static float _spacing;
        private static Texture3D _installed;
        /// <summary>The game's own volume before the first extension, kept to rebuild from.</summary>
        private static ulong[] _base;
        private static int3 _baseRes;
        private static Vector3 _baseOffset;
        private static float _baseSpacing;
        private static LightVolume _baseOf;

        /// <summary>
        /// Puts the map's own area into the game's light volume: baked light where cache/light.pmfc
        /// fits the grid, else the openness (baked first when <paramref name="bakeMissing"/> and
        /// there is no field yet). <paramref name="refreshLongExposure"/> rebuilds from the game's
        /// own volume (the long-lived part); without it only the own block of the last volume is
        /// written anew.
        /// </summary>
        internal static string Apply(PeakMap map, bool bakeMissing = false, bool refreshLongExposure = true)
        {
            string note = null;
            IEnumerator run = ApplySteps(map, bakeMissing, refreshLongExposure, m => note = m);
            while (run.MoveNext()) { }
            return note;
        }

        internal static IEnumerator ApplySteps(PeakMap map, bool bakeMissing, bool refreshLongExposure = true, Action<string> done = null)
        {
            if (!LightVolume.TryGetInstance(out LightVolume lv) || lv == null) { done?.Invoke(null); yield break; }
            if (!OwnGrid(map, out int3 ores, out Vector3 oorigin, out float spacing)) { done?.Invoke(null); yield break; }
            var clock = Stopwatch.StartNew();
            string dir = EditorSession.HasMap ? EditorSession.MapDir : RuntimeGenerator.ActiveMapDir;
            LightStore.Data baked = null;
            string why = "keine Karte";
            if (!string.IsNullOrEmpty(dir))
            {
                string key = LightStore.KeyOf(map, ores, oorigin, spacing, LightStore.Scene());
                baked = key != null ? LightStore.TryUse(dir, key, ores, oorigin, spacing, out why) : null;
            }
            if (baked == null && bakeMissing && !ForgeSkyField.Ready) BakeSky(map);
            yield return null;

            CaptureBase(lv);
            Bounds own = GridBox(ores, oorigin, spacing);
            // Grids here are kept by their lowest corner; a volume's offset lies one voxel on,
            // since its voxel x is centred at offset + (x - 0.5) × spacing.
            bool sameGrid = _base != null && Mathf.Abs(_baseSpacing - spacing) < 1e-3f;
            Vector3 baseMin = _base != null ? _baseOffset - Vector3.one * _baseSpacing : default;
            Vector3 lo = oorigin, hi = own.max;
            if (sameGrid)
            {
                // The union of the game's volume and the own area.
                lo = Vector3.Min(lo, baseMin);
                hi = Vector3.Max(hi, baseMin + new Vector3(_baseRes.x, _baseRes.y, _baseRes.z) * spacing);
            }
            var res = new int3(Mathf.CeilToInt((hi.x - lo.x) / spacing - 1e-3f), Mathf.CeilToInt((hi.y - lo.y) / spacing - 1e-3f),
                Mathf.CeilToInt((hi.z - lo.z) / spacing - 1e-3f));
            Vector3 gridOffset = lo + Vector3.one * spacing;
            ulong sky = VolumeKernels.Packed(SkyColor)[255];
            bool reuse = !refreshLongExposure && _texels != null && _res.Equals(res) && (_offset - gridOffset).sqrMagnitude < 1e-4f
                         && Mathf.Abs(_spacing - spacing) < 1e-4f;
            ulong[] texels = reuse ? _texels : new ulong[(long)res.x * res.y * res.z];
            bool withBaked;
            unsafe
            {
                fixed (ulong* dst = texels)
                {
                    if (!reuse)
                    {
                        if (sameGrid)
                        {
                            var shift = new int3(Mathf.RoundToInt((baseMin.x - lo.x) / spacing), Mathf.RoundToInt((baseMin.y - lo.y) / spacing),
                                Mathf.RoundToInt((baseMin.z - lo.z) / spacing));
                            fixed (ulong* src = _base) VolumeKernels.FillUnion(dst, res, src, _baseRes, shift, sky);
                        }
                        else if (_base != null)
                        {
                            fixed (ulong* src = _base)
                                VolumeKernels.ResampleUnion(dst, res, (float3)gridOffset, spacing, src, _baseRes, (float3)_baseOffset, _baseSpacing, sky);
                        }
                        else for (long i = 0; i < texels.LongLength; i++) dst[i] = sky;
                    }
                    int3 skyLo = new int3(Mathf.RoundToInt((oorigin.x - lo.x) / spacing), Mathf.RoundToInt((oorigin.y - lo.y) / spacing),
                        Mathf.RoundToInt((oorigin.z - lo.z) / spacing));
                    int3 skyHi = math.min(skyLo + ores - 1, res - 1);
                    withBaked = LightVolumeBake.WriteOwn(dst, res, gridOffset, spacing, own, sky, SkyColor, skyLo, skyHi, true, baked);
                }
            }
            yield return null;
            Install(lv, texels, res, gridOffset, spacing);
            OwnArea = own;
            try { LorviNex.Patches.LightVolumePatch.CacheGuard.Ensure(); } catch { }
            string msg = $"Lichtvolumen erweitert: {res.x}×{res.y}×{res.z} Voxel à {spacing:0.#} m, eigene Fläche {ores.x}×{ores.y}×{ores.z}, "
                         + (withBaked ? "gebackenes Licht" : "Licht aus der Offenheit" + (baked == null ? $" ({why})" : ""))
                         + $", {clock.ElapsedMilliseconds} ms.";
            Plugin.Log.LogInfo("[Forge] " + msg);
            done?.Invoke(msg);
        }

        /// <summary>Keeps the game's own volume (once per volume) as packed texels to build on.</summary>
        private static void CaptureBase(LightVolume lv)
        {
            if (ReferenceEquals(_baseOf, lv) && (_base != null || lv.lightMapData == null)) return;
            _baseOf = lv;
            _base = null;
            var data = lv.lightMapData;
            if (data == null) return;
            int3 r = data.gridRes;
            if (r.x <= 0 || r.y <= 0 || r.z <= 0) return;
            long n = (long)r.x * r.y * r.z;
            if (n > int.MaxValue) return;
            var texels = new ulong[n];
            if (data.Uncompressed != null && data.Uncompressed.format == TextureFormat.RGBAHalf && !ReferenceEquals(data.Uncompressed, _installed))
            {
                var px = data.Uncompressed.GetPixelData<ulong>(0);
                if (px.Length != n) return;
                px.CopyTo(texels);
            }
            else if (data.rgbMapSlices != null && data.rgbMapSlices.Length == r.z && data.alphaChannelSlices?.Length == r.z)
            {
                int plane = r.x * r.y;
                for (int z = 0; z < r.z; z++)
                {
                    Color[] rgb = data.rgbMapSlices[z].GetPixels(), a = data.alphaChannelSlices[z].GetPixels();
                    for (int i = 0; i < plane && i < rgb.Length && i < a.Length; i++)
                        texels[(long)z * plane + i] = Pack(rgb[i].r, rgb[i].g, rgb[i].b, a[i].r);
                }
            }
            else return;
            _base = texels;
            _baseRes = r;
            _baseOffset = data.gridOffset;
            _baseSpacing = lv.raySpacing > 0f ? lv.raySpacing : 5f;
        }

        private static ulong Pack(float r, float g, float b, float a) =>
            (ulong)math.f32tof16(r) | (ulong)math.f32tof16(g) << 16 | (ulong)math.f32tof16(b) << 32 | (ulong)math.f32tof16(a) << 48;

        private static void Install(LightVolume lv, ulong[] texels, int3 res, Vector3 offset, float spacing)
        {
            var tex = _installed != null && _res.Equals(res) ? _installed
                : new Texture3D(res.x, res.y, res.z, TextureFormat.RGBAHalf, false)
                    { name = "LorviNex_LightVolume", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            tex.SetPixelData(texels, 0);
            tex.Apply(false, false);
            if (_installed != null && !ReferenceEquals(_installed, tex)) UnityEngine.Object.Destroy(_installed);
            _installed = tex;
            _texels = texels;
            _res = res;
            _offset = offset;
            _spacing = spacing;
            if (lv.lightMapData != null)
            {
                lv.lightMapData.Uncompressed = tex;
                lv.lightMapData.gridRes = res;
                lv.lightMapData.gridOffset = offset;
            }
            lv.gridRes = new Vector3Int(res.x, res.y, res.z);
            Shader.SetGlobalTexture("_LightMap", tex);
            Shader.SetGlobalVector("_GridOffset", offset);
            Shader.SetGlobalFloat("_RaySpacing", spacing);
        }

        /// <summary>A sampler of the sky field: the sky colour times the openness, and the openness (1 outside the field).</summary>
        internal static Func<Vector3, float4> FieldSampler() => p =>
        {
            float a = ForgeSkyField.TryGet(p, out float v) ? v : 1f;
            return new float4(SkyColor.r * a, SkyColor.g * a, SkyColor.b * a, a);
        };

        /// <summary>
        /// Paints a region of the installed volume from a sampler, slice by slice; with
        /// <paramref name="colored"/> the sampler's colour is taken, otherwise the sky colour times
        /// its openness. Reports null when there is no own volume.
        /// </summary>
        internal static IEnumerator PaintSteps(Bounds region, Func<Vector3, float4> sampler, Action<string> done, bool colored = false)
        {
            if (_installed == null || _texels == null || sampler == null) { done?.Invoke(null); yield break; }
            var clock = Stopwatch.StartNew();
            // Voxel x covers offset + (x - 1 .. x) × spacing.
            int3 lo = math.max(int3.zero, new int3(Mathf.FloorToInt((region.min.x - _offset.x) / _spacing) + 1, Mathf.FloorToInt((region.min.y - _offset.y) / _spacing) + 1,
                Mathf.FloorToInt((region.min.z - _offset.z) / _spacing) + 1));
            int3 hi = math.min(_res - 1, new int3(Mathf.CeilToInt((region.max.x - _offset.x) / _spacing), Mathf.CeilToInt((region.max.y - _offset.y) / _spacing),
                Mathf.CeilToInt((region.max.z - _offset.z) / _spacing)));
            if (math.any(hi < lo)) { done?.Invoke(null); yield break; }
            long painted = 0;
            for (int z = lo.z; z <= hi.z; z++)
            {
                for (int y = lo.y; y <= hi.y; y++)
                    for (int x = lo.x; x <= hi.x; x++)
                    {
                        Vector3 c = _offset + new Vector3(x - 0.5f, y - 0.5f, z - 0.5f) * _spacing;
                        float4 v = sampler(c);
                        if (!colored) v = new float4(SkyColor.r * v.w, SkyColor.g * v.w, SkyColor.b * v.w, v.w);
                        _texels[((long)z * _res.y + y) * _res.x + x] = Pack(v.x, v.y, v.z, v.w);
                        painted++;
                    }
                if (clock.ElapsedMilliseconds > 8) { yield return null; clock.Restart(); }
            }
            _installed.SetPixelData(_texels, 0);
            _installed.Apply(false, false);
            done?.Invoke($"Licht-Textur: {painted} Voxel gemalt");
        }

        // ------------------------------------------------------------------ baked data

        private static LightStore.Data _planetFor;
        private static byte[] _planetSight;
        private static System.Collections.BitArray _planetTouched;

        /// <summary>
        /// The sight of a baked voxel measured anew along planet-up (inside gravity fields); false for
        /// voxels no planet field reaches. Worked out once per light file.
        /// </summary>
        internal static bool PlanetSightAt(LightStore.Data data, long idx, out byte ps)
        {
            ps = 0;
            if (data?.Sight == null) return false;
            if (!ReferenceEquals(data, _planetFor))
            {
                _planetFor = data;
                _planetSight = LightVolumeBake.PlanetSight(data.Sight, data.Res, data.Origin, data.Spacing,
                    LayerMask.GetMask("Terrain", "Map"), out _planetTouched, out _, out _);
            }
            if (_planetSight == null || _planetTouched == null || idx < 0 || idx >= _planetTouched.Length || !_planetTouched[(int)idx]) return false;
            ps = _planetSight[idx];
            return true;
        }

        // ------------------------------------------------------------------ lifetime

        /// <summary>
        /// The game destroys its last light map (a new level loads): the installed texture goes with
        /// it, the texels stay so the next round can build on them.
        /// </summary>
        internal static void BeforeGameDestroysLightMap()
        {
            _installed = null;
            _baseOf = null;
        }

        /// <summary>
        /// Ends a build: the cached texts go. With <paramref name="all"/> also the installed volume,
        /// the own area, the grid hints and the game's kept volume.
        /// </summary>
        internal static void Forget(bool all)
        {
            _cached = null;
            _cachedFor = null;
            _planetFor = null;
            _planetSight = null;
            _planetTouched = null;
            if (!all) return;
            if (_installed != null) UnityEngine.Object.Destroy(_installed);
            _installed = null;
            _texels = null;
            _base = null;
            _baseOf = null;
            OwnArea = null;
            _volume = new VolumeInfo();
        }
    }
}
