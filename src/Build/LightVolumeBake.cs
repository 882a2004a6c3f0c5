/*
 * Bakes a per-voxel openness byte (0 closed, 255 open) from downward raycasts against the
 * "Terrain" and "Map" layers, and hands the result to ForgeSkyField. BakeSteps and PatchSteps are
 * coroutines that drive a BakeRun: each Step completes one batch of column rays, while the next
 * batch is scheduled before the current one is read. Finish then re-measures voxels in planet
 * gravity fields along planet-up, blurs, and either replaces or patches the sky field. WriteOwn
 * fills a packed ulong volume from a baked sight layer or the sky field, and Capture copies such a
 * volume back into the sky field. The static _planetFromFile flag is set by PlanetOpenness and
 * read by Finish directly afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using LorviNex.Generation;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

// Backt die Offenheit: wie weit Gelände und Bauten jede Lichtprobe überdachen.
namespace LorviNex.Build {
  internal static class LightVolumeBake {
    private const float ThinCover = 1.5f;    // alles näher darüber gilt als offen
    /// <summary>
    /// Also sets the planet roof value: Mathf.RoundToInt(0.1 × 255) gives 26.
    /// </summary>
    private const float Roofed = 0.1f;       // Rest-Öffnung unter einem Dach
    private const float FullCover = 30f;     // so hoch über einem Voxel gilt es als voll bedeckt
    /// <summary>
    /// Sizes each ray's hit slice and is the hit limit passed to ScheduleBatch. PlanetSight also
    /// uses it as the hemisphere ray count when there are at most 150000 probes.
    /// </summary>
    private const int MaxHits = 16;          // durchquerte Flächen je Strahl
    /// <summary>
    /// Columns per Step; one batch holds 8192 × 16 = 131072 RaycastHit slots.
    /// </summary>
    private const int Batch = 8192;
    /// <summary>
    /// Reset on every PlanetOpenness call and set true only when values came from the cache file,
    /// so Finish can skip its "measured" log line.
    /// </summary>
    private static bool _planetFromFile;

    // Backt die besitzenden Blöcke zeitgeschichtet; je Schritt ein Batch.
    // done() am Ende mit der Meldung (null, wenn nichts zu backen war).
    internal static IEnumerator BakeSteps(Bounds own, Vector3 gridOrigin,
                                          float spacing, Action<string> done = null) {
      // Returns null when the bounds map to an empty index range; done then receives null.
      var run = BakeRun.Create(own, gridOrigin, spacing);
      if (run == null) { done?.Invoke(null); yield break; }
      // finished is set only after Finish returns. If the enumerator is disposed early or Finish
      // throws, the finally block calls Abandon, which frees the native arrays and completes any
      // pending job.
      var finished = false;
      try {
        while (run.Step()) yield return null;
        var msg = run.Finish();
        finished = true;
        done?.Invoke(msg);
      }
      finally { if (!finished) run.Abandon(); }
    }

    // Berechnet die Offenheit nur im übergebenen Bereich neu und
    // schreibt sie in das vorhandene Sky-Feld.
    internal static IEnumerator PatchSteps(Bounds region, Action<string> done = null) {
      // Without an existing sky field there is no grid to patch into.
      if (!ForgeSkyField.Grid(out var size, out var origin, out var spacing)) {
        done?.Invoke(null);
        yield break;
      }

      var fieldBounds = new Bounds();
      // Field extent is origin + size × spacing; for example, 100×40×100 voxels at spacing 2 span
      // 200×80×200 world units.
      fieldBounds.SetMinMax(origin, origin + (Vector3)((float3)size * spacing));
      var min = Vector3.Max(region.min, fieldBounds.min);
      var max = Vector3.Min(region.max, fieldBounds.max);
      // A region outside the field, or one that only touches its edge, leaves nothing to bake.
      if (min.x >= max.x || min.y >= max.y || min.z >= max.z) { done?.Invoke(null); yield break; }

      var own = new Bounds();
      own.SetMinMax(min, max);
      // Uses the field's own origin and spacing, so the patched voxel indices line up with the
      // field's indices.
      var run = BakeRun.Create(own, origin, spacing);
      if (run == null) { done?.Invoke(null); yield break; }
      // Makes Finish write into the existing field through ForgeSkyField.Patch instead of
      // replacing it.
      run.Patch = true;
      var finished = false;
      try {
        while (run.Step()) yield return null;
        var msg = run.Finish();
        finished = true;
        done?.Invoke(msg);
      }
      finally { if (!finished) run.Abandon(); }
    }

    // Plant die senkrechten Strahlen eines Batches; das Ergebnis
    // wird später im Hauptthread eingesammelt.
    private static Pass Schedule(int start, int columns, int3 size, int3 lo, Vector3 offset,
                                 float spacing, float top, float length, QueryParameters parameters) {
      // The last batch is shorter; for example, 20000 columns give batches of 8192, 8192 and 3616.
      var count = Mathf.Min(Batch, columns - start);
      var pass = new Pass {
        Start = start,
        Count = count,
        Commands = new NativeArray<RaycastCommand>(count, Allocator.TempJob, NativeArrayOptions.UninitializedMemory),
        Hits = new NativeArray<RaycastHit>(count * MaxHits, Allocator.TempJob, NativeArrayOptions.UninitializedMemory),
      };
      for (var j = 0; j < count; j++) {
        var id = start + j;
        // A column id is laid out x-fastest across the run's box: id = iz × size.x + ix.
        var ix = id % size.x; var iz = id / size.x;
        // Each ray starts at the shared top height, through the x/z centre of its column; lo
        // shifts the box index to a grid index.
        var origin = new Vector3(offset.x + (lo.x + ix + 0.5f) * spacing, top,
                                 offset.z + (lo.z + iz + 0.5f) * spacing);
        pass.Commands[j] = new RaycastCommand(origin, Vector3.down, parameters, length);
      }

      // Up to MaxHits faces per ray, at least 64 commands per job; hits for command j occupy slots
      // j × MaxHits onward.
      pass.Handle = RaycastCommand.ScheduleBatch(pass.Commands, pass.Hits, 64, MaxHits);
      return pass;
    }

    // Schreibt die eigenen Voxel: bevorzugt aus der gebackenen Sichtschicht
    // (plus Lampen), sonst aus dem Sky-Feld – bei gleichem Raster direkt,
    // sonst je Voxel abgetastet. true = gebackene Sicht benutzt.
    internal static unsafe bool WriteOwn(ulong* dst, int3 res, Vector3 offset, float spacing,
                                         Bounds own, ulong sky, Color skyColor,
                                         int3 skyLo, int3 skyHi, bool withField,
                                         LightStore.Data baked = null) {
      // The lookup table is indexed by an opacity byte 0..255, as the sampling loop below shows.
      var skyEntries = VolumeKernels.Packed(skyColor);
      var lo = math.max(Index(own.min, offset, spacing, true), int3.zero);
      // The bounds become an inclusive destination index range, clamped to 0..res-1; floor is used
      // for min and ceil for max.
      var hi = math.min(Index(own.max, offset, spacing, false), res - 1);
      // The baked sight layer is used only when its grid has the same spacing and is shifted by
      // whole voxels.
      if (baked?.Sight != null && Aligned(offset, baked.Origin, spacing, baked.Spacing, out var srcOff)) {
        fixed (byte* sp = baked.Sight) {
          // Capture stores the field with origin offset − spacing, so Aligned returns 1 in that
          // case; subtracting 1 makes the indices match one to one.
          VolumeKernels.WriteOwn(dst, res, skyLo, skyHi, sky, sp, baked.Res,
            srcOff - 1, lo, hi, skyEntries);
        }
        if (baked.HasLampLayer) {
          // The lamp layer is added after sight has been written, and only if the baked data
          // carries one.
          VolumeKernels.AddLamps(dst, res, baked.LampBricks, baked.LampRgb, baked.Res, 1 - srcOff, lo, hi);
        }
        return true;
      }
      // Without a usable field, every voxel gets the default sky entry only.
      if (!withField || !ForgeSkyField.Ready || !ForgeSkyField.Grid(out var fieldSize, out var fieldOrigin, out var fieldSpacing)) {
        VolumeKernels.WriteOwn(dst, res, skyLo, skyHi, sky, null, default, default, default, default, skyEntries);
        return false;
      }
      // On the same raster the kernel copies field values directly.
      if (Aligned(offset, fieldOrigin, spacing, fieldSpacing, out var o)) {
        VolumeKernels.WriteOwn(dst, res, skyLo, skyHi, sky, ForgeSkyField.UnsafePtr(), fieldSize,
          o - 1, lo, hi, skyEntries);
        return false;
      }
      // Otherwise voxels are pre-filled with the default; only own voxels where TryGet finds a
      // sample are overwritten.
      VolumeKernels.WriteOwn(dst, res, skyLo, skyHi, sky, null, default, default, default, default, skyEntries);
      for (var z = lo.z; z <= hi.z; z++) {
        for (var y = lo.y; y <= hi.y; y++) {
          var row = (long)z * res.x * res.y + (long)y * res.x;
          for (var x = lo.x; x <= hi.x; x++) {
            if (!ForgeSkyField.TryGet(
                  offset + new Vector3((x - 0.5f) * spacing, (y - 0.5f) * spacing, (z - 0.5f) * spacing),
                  out var alpha)) continue;
            // Alpha 0..1 maps to a table index; for example, 0.5 gives 127.5, which rounds to 128.
            // The clamp catches values outside that range.
            dst[row + x] = skyEntries[Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255)];
          }
        }
        // Called once per z slice of this main-thread loop, as in the other long loops here.
        NetKeepAlive.Pump(false);
      }
      return false;
    }

    // Misst in Schwerkraftfeldern von Planeten jede Probe mit einem Strahl
    // entlang Planeten-Oben neu: frei = offen, Dach = geschützt, im Fels = 0.
    // Das Ergebnis wird je Rechner in einer Datei zwischengespeichert.
    private static unsafe long PlanetOpenness(byte* field, int3 size, Vector3 origin, float spacing) {
      _planetFromFile = false;
      if (field == null) return 0;
      ForgeEffectZone.SyncAllPlanets();
      if (!ForgeEffectZone.HasPlanets) return 0;
      // Same layers as the column rays.
      var mask = LayerMask.GetMask("Terrain", "Map");
      var cap = (byte)Mathf.RoundToInt(Roofed * 255f);
      var colored = 0L;
      var total = (long)size.x * size.y * size.z;
      string key = null, path = null;
      // Die Bitmaske braucht int-Indizes; sehr große Gitter laufen ungecacht.
      var cachePlanets = total <= int.MaxValue;
      if (cachePlanets) {
        try {
          var ic = System.Globalization.CultureInfo.InvariantCulture;
          string Number(float v) => v.ToString("R", ic);
          // The key covers map content, grid size, origin, spacing, Roofed and both signatures, so
          // any change gives a new key. The "R" format writes floats so they round-trip exactly.
          key = PlanetMeasureCache.Key(
            "PO1", PlanetMeasureCache.ModBuild,
            ScatterCache.ContentHash(RuntimeGenerator.ActiveMap).ToString("x16"),
            $"{size.x}x{size.y}x{size.z}",
            Number(origin.x) + "," + Number(origin.y) + "," + Number(origin.z),
            Number(spacing), Number(Roofed),
            PlanetMeasureCache.FieldsSignature(), PlanetMeasureCache.GeometrySignature(mask));
          path = System.IO.Path.Combine(PlanetMeasureCache.LocalDir, "open-" + key.Substring(0, 24) + ".pmfc");
          // Only the stored indices are overwritten; the count of loaded voxels becomes the return
          // value.
          if (PlanetMeasureCache.TryLoad(path, key, total, out var fIdx, out var fVal)) {
            for (var i = 0; i < fIdx.Length; i++) field[fIdx[i]] = fVal[i];
            Plugin.Log.LogInfo(
              $"[Forge] Offenheit: {fIdx.Length} Voxel in Schwerkraftfeldern aus der Planeten-Datei dieses Rechners übernommen.");
            _planetFromFile = true;
            return fIdx.Length;
          }
        }
        catch (Exception e) {
          Plugin.Log.LogWarning("[Forge] Offenheit: Planeten-Datei – " + e.Message);
          // Clearing key disables saving below (touched stays null), and measurement runs
          // uncached.
          key = null;
        }
      }
      var touched = key != null ? new System.Collections.BitArray((int)total) : null;
      // Backfaces must be hit to detect a probe inside rock. The global setting is restored in the
      // finally block even if a ray throws.
      var queries = Physics.queriesHitBackfaces;
      Physics.queriesHitBackfaces = true;
      try {
        foreach (var pair in ForgeEffectZone.PlanetFields()) {
          if (pair.Key == null) continue;
          var center = pair.Key.transform.position;
          var radius = pair.Value;
          // Index box around the planet sphere, clamped to the grid.
          var lo = math.max(int3.zero, (int3)math.floor(((float3)(center - origin) - radius) / spacing));
          var hi = math.min(size - 1, (int3)math.ceil(((float3)(center - origin) + radius) / spacing));
          for (var z = lo.z; z <= hi.z; z++)
            for (var y = lo.y; y <= hi.y; y++)
              for (var x = lo.x; x <= hi.x; x++) {
                var index = ((long)z * size.y + y) * size.x + x;
                var probe = origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * spacing;
                if (!ForgeEffectZone.PlanetUp(probe, out var up, out _, out var planet)) continue;
                // Probes whose up is world up are left to the column bake.
                if (!planet || up == Vector3.up) continue;
                // Eine getroffene Rückseite (Normale zeigt mit) heißt: die Probe steckt im Fels.
                if (Physics.Raycast(probe, up, out var roof, radius * 2f + FullCover,
                                    mask, QueryTriggerInteraction.Ignore))
                  field[index] = Vector3.Dot(roof.normal, up) > 0.2f ? (byte)0 : cap;
                else field[index] = 255;
                if (touched != null) touched[(int)index] = true;
                // A voxel inside two planets' boxes is measured and counted once per planet; the
                // later write stays.
                colored++;
              }
        }
      }
      finally { Physics.queriesHitBackfaces = queries; }

      // Only measured voxels, with their final values, go into the cache file.
      if (touched != null) {
        var touchedIndices = new List<int>();
        var touchedValues = new List<byte>();
        for (var i = 0; i < touched.Length; i++)
          if (touched[i]) { touchedIndices.Add(i); touchedValues.Add(field[i]); }
        PlanetMeasureCache.Save(path, key, total, touchedIndices, touchedValues);
      }
      return colored;
    }

    // Misst die Sicht in Planetenfeldern neu: je Probe eine Halbkugel von
    // Strahlen um Planeten-Oben, danach geglättet. Proben außerhalb der
    // Planetenfelder bleiben unverändert.
    internal static byte[] PlanetSight(byte[] sight, int3 res, Vector3 origin, float spacing, int mask,
                                       out System.Collections.BitArray touched, out long voxels, out int rays) {
      touched = null; voxels = 0; rays = 0;
      if (sight == null || spacing <= 0f) return null;
      var total = (long)res.x * res.y * res.z;
      // The sight array must hold exactly res.x × res.y × res.z bytes.
      if (total <= 0 || total != sight.Length) return null;
      ForgeEffectZone.SyncAllPlanets();
      if (!ForgeEffectZone.HasPlanets) return null;
      // marked puts each voxel in at most one probe list; the first planet that claims it supplies
      // its up and reach.
      var marked = new System.Collections.BitArray((int)total);
      var indices = new List<int>();
      var ups = new List<Vector3>();
      var reaches = new List<float>();
      foreach (var pair in ForgeEffectZone.PlanetFields()) {
        if (pair.Key == null) continue;
        var center = pair.Key.transform.position;
        var radius = pair.Value;
        // Reach is never below 500 world units.
        var reach = Mathf.Max(radius * 2f + FullCover, 500f);
        var lo = math.max(int3.zero, (int3)math.floor(((float3)(center - origin) - radius) / spacing));
        var hi = math.min(res - 1, (int3)math.ceil(((float3)(center - origin) + radius) / spacing));
        for (var z = lo.z; z <= hi.z; z++)
          for (var y = lo.y; y <= hi.y; y++)
            for (var x = lo.x; x <= hi.x; x++) {
              var i = (int)(((long)z * res.y + y) * res.x + x);
              if (marked[i]) continue;
              var probe = origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * spacing;
              if (!ForgeEffectZone.PlanetUp(probe, out var up, out _, out var planet)) continue;
              if (!planet || up == Vector3.up) continue;
              marked[i] = true;
              indices.Add(i); ups.Add(up); reaches.Add(reach);
            }
      }
      if (indices.Count == 0) return null;

      // 8 rays per probe above 150000 probes, otherwise 16.
      var headings = indices.Count > 150000 ? 8 : MaxHits;
      var dirs = new Vector3[headings];
      // Fibonacci-Halbkugel um Planeten-Oben
      var phi = Mathf.PI * (3f - Mathf.Sqrt(5f));
      for (var j = 0; j < headings; j++) {
        var t = (j + 0.5f) / headings;
        var r = Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
        var a = j * phi;
        dirs[j] = new Vector3(r * Mathf.Cos(a), t, r * Mathf.Sin(a));
      }
      var outSight = (byte[])sight.Clone();     // ohne Planetenfeld bleibt sie unberührt
      var result = new byte[indices.Count];
      // Single face per ray, triggers ignored, backfaces hit.
      var parameters = new QueryParameters(mask, false, QueryTriggerInteraction.Ignore, true);
      // For 16 rays this is 4096 probes (65536 rays) per job; for 8 rays it is 8192 probes.
      var step = Mathf.Max(1, 65536 / headings);    // höchstens 65536 Strahlen je Job
      for (var start = 0; start < indices.Count; start += step) {
        var count = Mathf.Min(step, indices.Count - start);
        var cmds = new NativeArray<RaycastCommand>(count * headings, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        var hits = new NativeArray<RaycastHit>(count * headings, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);
        try {
          for (var k = 0; k < count; k++) {
            var i = indices[start + k];
            // Decodes the x-fastest linear index built above.
            var x = i % res.x; var y = (i / res.x) % res.y; var z = i / (res.x * res.y);
            var posW = origin + new Vector3(x + 0.5f, y + 0.5f, z + 0.5f) * spacing;
            // Turns the up-facing hemisphere toward the planet's up.
            var rot = Quaternion.FromToRotation(Vector3.up, ups[start + k]);
            for (var h = 0; h < headings; h++)
              cmds[k * headings + h] = new RaycastCommand(posW, rot * dirs[h], parameters, reaches[start + k]);
          }
          var job = RaycastCommand.ScheduleBatch(cmds, hits, 64, 1);
          job.Complete();
          for (var k = 0; k < count; k++) {
            var clear = 0;
            var roof = 0;
            for (var h = 0; h < headings; h++) {
              var hit = hits[k * headings + h];
              // An instance id of 0 means the ray hit nothing.
              if (hit.colliderInstanceID == 0) clear++;
              else if (Vector3.Dot(hit.normal, cmds[k * headings + h].direction) > 0.2f)
                roof++;
            }
            // Trifft die Mehrheit der Strahlen Rückseiten, steckt die Probe im Fels.
            result[start + k] = roof * 2 > headings ? (byte)0 :
              (byte)Mathf.RoundToInt(clear * 255f / headings);
          }
        }
        finally { cmds.Dispose(); hits.Dispose(); }
        NetKeepAlive.Pump(false);
      }
      // Raw results go in first so the averaging below reads them as neighbours.
      for (var k = 0; k < indices.Count; k++) outSight[indices[k]] = result[k];
      // 3x3x3-Mittelwert über die neu gemessenen Proben
      var compact = new byte[indices.Count];
      for (var k = 0; k < indices.Count; k++) {
        var i = indices[k];
        var x = i % res.x; var y = (i / res.x) % res.y; var z = i / (res.x * res.y);
        var sum = 0; var n = 0;
        for (int dz = -1; dz <= 1; dz++) {
          var zz = z + dz; if (zz < 0 || zz >= res.z) continue;
          for (int dy = -1; dy <= 1; dy++) {
            var yy = y + dy; if (yy < 0 || yy >= res.y) continue;
            for (int dx = -1; dx <= 1; dx++) {
              var xx = x + dx; if (xx < 0 || xx >= res.x) continue;
              sum += outSight[((long)zz * res.y + yy) * res.x + xx]; n++;
            }
          }
        }
        // Rounded mean; n is at least 1 because the probe itself is always counted.
        compact[k] = (byte)((sum + n / 2) / n);
      }
      for (var k = 0; k < indices.Count; k++) outSight[indices[k]] = compact[k];
      // touched holds exactly the measured probes, and rays reports the per-probe count.
      touched = marked; voxels = indices.Count; rays = headings;
      return outSight;
    }

    // true, wenn beide Raster dieselbe Weite haben und um ganze Voxel
    // gegeneinander verschoben sind; d ist der Versatz in Voxeln.
    internal static bool Aligned(Vector3 offset, Vector3 origin, float spacing, float otherSpacing,
                                 out int3 d) {
      // The shift of offset against origin, in voxels of this grid.
      var s = new float3((offset.x - origin.x) / spacing,
                         (offset.y - origin.y) / spacing,
                         (offset.z - origin.z) / spacing);
      d = new int3((int)math.round(s.x), (int)math.round(s.y), (int)math.round(s.z));
      // Both spacing and fractional shift must be within 1e-3. For example, offset 10, origin 6
      // and spacing 2 give d = 2 and return true.
      return math.abs(otherSpacing - spacing) < 1e-3f
             && math.all(math.abs(s - (float3)d) < 1e-3f);
    }

    // Übernimmt die Öffnung eines fertigen Volumens ins Sky-Feld; auf Wunsch
    // bleibt im Bereich lo..hi das eigene Sky-Feld erhalten.
    internal static unsafe void Capture(ulong* src, int3 res, Vector3 offset, float spacing,
                                        bool keepOwnField = false, int3 lo = default, int3 hi = default) {
      var total = (long)res.x * res.y * res.z;
      // Indices into the byte copy are int, so larger volumes are ignored.
      if (total <= 0 || total > int.MaxValue) return;
      // Not disposed here: the array is handed to ForgeSkyField.Set below.
      var data = new NativeArray<byte>((int)total, Allocator.Persistent);
      VolumeKernels.Capture(src, (int)total, (byte*)data.GetUnsafePtr());
      if (keepOwnField && ForgeSkyField.Ready
          && ForgeSkyField.Grid(out var fs, out var fo, out var fst)
          && Aligned(offset, fo, spacing, fst, out var o)) {
        VolumeKernels.OverlayField((byte*)data.GetUnsafePtr(), res, ForgeSkyField.UnsafePtr(),
          fs, o - 1, math.max(lo, int3.zero), math.min(hi, res - 1));
      }
      // Origin offset − spacing matches WriteOwn's convention that voxel 0 lies one voxel before
      // offset.
      ForgeSkyField.Set(data, res, offset - Vector3.one * spacing, spacing);
    }

    /// <summary>
    /// Floor for minima and ceil for maxima, so the range covers the bounds; with spacing 1, min
    /// 3.2 gives 3 and max 7.1 gives 8.
    /// </summary>
    private static int3 Index(Vector3 world, Vector3 offset, float spacing, bool floor) {
      var v = (world - offset) / spacing;
      return floor
        ? new int3(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z))
        : new int3(Mathf.CeilToInt(v.x), Mathf.CeilToInt(v.y), Mathf.CeilToInt(v.z));
    }

    // Ein zeitgeschichteter Bake: je Schritt ein Batch senkrechter Strahlen von
    // oben je Spalte, die VolumeKernels.Columns zur Offenheit verrechnet; am Ende
    // Planetenfelder, Weichzeichner und Übergabe ans Sky-Feld (oder Patch).
    private sealed class BakeRun {
      private int3 _lo, _size;
      private Vector3 _gridOrigin, _offset;
      private float _spacing, _top, _length;
      private long _voxels;
      private int _columns, _start, _rays;
      private QueryParameters _parameters;
      private NativeArray<byte> _open, _blurred;
      private Pass _next;
      private bool _scheduled;
      private readonly Stopwatch _watch = new Stopwatch();
      internal bool Patch;

      internal static BakeRun Create(Bounds own, Vector3 gridOrigin, float spacing) {
        var run = new BakeRun();
        run._watch.Start();
        var lo = LightVolumeBake.Index(own.min, gridOrigin, spacing, true);
        var hi = LightVolumeBake.Index(own.max, gridOrigin, spacing, false);
        var size = hi - lo + 1;
        // Null for an empty box, before any native memory is allocated.
        if (size.x <= 0 || size.y <= 0 || size.z <= 0) return null;
        var offset = gridOrigin;
        run._lo = lo;
        run._size = size;
        run._gridOrigin = gridOrigin;
        run._offset = offset;
        run._spacing = spacing;
        run._voxels = (long)size.x * size.y * size.z;
        run._columns = size.x * size.z;
        // _open belongs to the run until Finish disposes it or Abandon frees it.
        run._open = new NativeArray<byte>((int)run._voxels, Allocator.Persistent);
        // Rays start two voxels above hi and end one voxel below lo. For example, lo.y 0, hi.y 9,
        // spacing 1 and offset.y 0 give top 11, bottom −1 and length 12.
        var top = offset.y + (hi.y + 2) * spacing;
        var bottom = offset.y + lo.y * spacing - spacing;
        run._top = top;
        run._length = top - bottom;
        // Multiple faces are enabled, so each ray reports up to MaxHits surfaces for Columns.
        run._parameters = new QueryParameters(
          LayerMask.GetMask("Terrain", "Map"), true, QueryTriggerInteraction.Ignore, true);
        // The stopwatch runs only inside the run's own calls, so the reported milliseconds exclude
        // the frames in between.
        run._watch.Stop();
        return run;
      }

      internal unsafe bool Step() {
        if (_start >= _columns) return false;
        _watch.Start();
        try {
          using (BuildClock.Step("Offenheit: Strahlen und Spalten")) {
            // The first call schedules batch 0 itself; later batches were scheduled one Step
            // earlier.
            if (!_scheduled) {
              _next = Schedule(0, _columns, _size, _lo, _offset, _spacing, _top, _length, _parameters);
              _scheduled = true;
            }
            var pass = _next;
            // The following batch is scheduled before the current one is read, so its job can run
            // while Columns processes this one.
            _next = _start + Batch < _columns
              ? Schedule(_start + Batch, _columns, _size, _lo, _offset, _spacing, _top, _length, _parameters)
              : new Pass();
            JobHandle.ScheduleBatchedJobs();
            pass.Handle.Complete();
            try {
              VolumeKernels.Columns((RaycastHit*)pass.Hits.GetUnsafeReadOnlyPtr(), MaxHits, pass.Count,
                pass.Start, (byte*)_open.GetUnsafePtr(), _size, _lo.y, _offset.y, _spacing,
                ThinCover, Roofed, FullCover);
              _rays += pass.Count;
            }
            finally { pass.Dispose(); }
            // The next batch's job is completed before yielding, so no job is left running across
            // frames.
            _next.Handle.Complete();
          }
          NetKeepAlive.Pump(false);
          _start += Batch;
          // After the last batch, _next is an empty Pass.
          return _start < _columns;
        }
        finally { _watch.Stop(); }
      }

      internal unsafe string Finish() {
        _watch.Start();
        var absorbed = 0L;
        // World position of voxel lo, used as the origin of the baked field.
        var gridMin = _gridOrigin + (Vector3)((float3)_lo * _spacing);
        using (BuildClock.Step("Offenheit: Planeten")) {
          var anchored = LightVolumeBake.PlanetOpenness(
            (byte*)_open.GetUnsafePtr(), _size, gridMin, _spacing);
          // Logs only when voxels were newly measured, not loaded from file.
          if (anchored > 0 && !LightVolumeBake._planetFromFile)
            Plugin.Log.LogInfo(
              $"[Forge] Offenheit: {anchored} Voxel in Schwerkraftfeldern entlang Planeten-Oben neu gemessen.");
        }
        _blurred = new NativeArray<byte>((int)_voxels, Allocator.Persistent);
        using (BuildClock.Step("Offenheit: Weichzeichner"))
          absorbed =
            VolumeKernels.Blur((byte*)_open.GetUnsafePtr(), (byte*)_blurred.GetUnsafePtr(), _size);
        _open.Dispose();
        NetKeepAlive.Pump(false);
        if (Patch) {
          var changed = ForgeSkyField.Patch(_blurred, _size, _lo, 1);
          _blurred.Dispose();
          // Set to default so a later Abandon cannot dispose the array again.
          _blurred = default;
          _watch.Stop();
          return $"Offenheit nachgebacken: {_size.x}×{_size.y}×{_size.z} Voxel aus {_rays} Strahlen, " +
                 $"{changed} ins Feld geschrieben, " +
                 $"{absorbed * 100 / math.max(1L, _voxels)} % geschützt, {_watch.ElapsedMilliseconds} ms.";
        }
        // The field takes over _blurred; clearing the field keeps Abandon from freeing it.
        ForgeSkyField.Set(_blurred, _size, gridMin, _spacing);
        _blurred = default;
        _watch.Stop();
        return $"Offenheit gebacken: {_size.x}×{_size.y}×{_size.z} Voxel aus {_rays} Strahlen, " +
               $"{absorbed * 100 / math.max(1L, _voxels)} % geschützt, " +
               $"{_voxels / 1048576} MB Feld, {_watch.ElapsedMilliseconds} ms.";
      }

      internal void Abandon() {
        // An empty Pass makes this a no-op; otherwise its job is completed before the memory is
        // freed.
        _next.Dispose();
        if (_open.IsCreated) _open.Dispose();
        if (_blurred.IsCreated) _blurred.Dispose();
      }
    }

    // Ein geplanter Batch: Kommandos, Treffer (MaxHits je Strahl) und Job-Handle.
    private struct Pass {
      internal int Start;
      internal int Count;
      internal NativeArray<RaycastCommand> Commands;
      internal NativeArray<RaycastHit> Hits;
      internal JobHandle Handle;
      /// <summary>
      /// Completes the job first because it still writes into Hits. A Pass that was never created
      /// returns at once, and reset fields make a second call on the same variable do nothing.
      /// </summary>
      internal void Dispose() {
        if (!Commands.IsCreated) return;
        Handle.Complete();
        Commands.Dispose();
        Hits.Dispose();
        Commands = default;
        Hits = default;
      }
    }
  }
}
