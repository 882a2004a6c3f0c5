/*
 * Keeps scatter vegetation and ground-snapped props in step with terrain height edits.
 * ApplyHeights decodes the old and new height rasters and finds the range of changed cells. It
 * then writes the new heights to the mesh, shifts nearby scatter children by the height change
 * through Resnap, and calls Queue. Queue rebuilds the affected props, marks dirty regions in a
 * shared ScatterDirty, and adds overlapping scatter indices to PendingScatters. StartManual
 * converts the pending scatters to stableSeed and sets the running flag; Pump then works through
 * the queue over several frames, while Flush drains it at once. Both paths finish in EndBatch,
 * which reports, prunes and resets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace LorviNex.Editor;

// Re-snaps only scatters that might have moved – inside the bounding box of a terrain edit.
internal static class TerrainResnap
{
    /// <summary>
    /// Resnap only moves an object whose height over the old ground lies between BelowGround under
    /// it and AboveGround over it. Both limits are divided by the piece's vertical scale, so they
    /// act in world units against local heights.
    /// </summary>
    const float BelowGround = 20f;
    const float AboveGround = 40f;

    /// <summary>
    /// Pump keeps calling ProcessNext until this many milliseconds have passed. The check comes
    /// after each call, so one slow rescatter can run past the budget.
    /// </summary>
    const float FrameBudgetMs = 12f;

    /// <summary>
    /// Shared record of dirty world regions, created on first use. Terrain edits are added with
    /// index -1 and full rescatters with their scatter index. Its NextSeq is stamped on spawners
    /// and later read back by Prune.
    /// </summary>
    static ScatterDirty _dirty;
    /// <summary>
    /// Union of the world bounds of the scatter children that Resnap moved since the last Queue.
    /// Queue takes this value and clears it.
    /// </summary>
    static Bounds? _moved;
    /// <summary>
    /// Scatter indices waiting to be rescattered. The set drops duplicates, and ProcessNext picks
    /// from it by build order, not by index.
    /// </summary>
    static readonly SortedSet<int> PendingScatters = new();
    internal static int Pending => PendingScatters.Count;

    /// <summary>
    /// Drops the queue, the dirty record and the pending moved bounds, and stops any running batch.
    /// </summary>
    internal static void Clear() { PendingScatters.Clear(); _dirty = null; _moved = null; _running = false; BatchDone = 0; }

    // ---- ablaufende Angleichung ----
    // Die vorgemerkten Bewuchsflächen werden über mehrere Frames verteilt neu gestreut.

    static bool _running;
    internal static bool Running => _running;
    /// <summary>
    /// Number of scatters processed in the current batch; EndBatch and Clear reset it to zero.
    /// </summary>
    internal static int BatchDone { get; private set; }

    /// <summary>Die wartenden Bewuchsflächen nun vornehmen – Ablauf von Anfang bis Ende. Keine Flächen vorgemerkt → tut nichts und lässt den
    /// letzten Bescheid stehen.</summary>
    internal static void StartManual() { if (PendingScatters.Count == 0) return; ConvertPending(); _running = true; }

    /// <summary>Vorgemerkte Flächen auf „Zufall je Versuch" umstellen (stableSeed). Nennt ScatterReplay einen Grund dagegen, bleibt
    /// die Fläche beim alten Wert.</summary>
    static void ConvertPending()
    {
        var map = EditorSession.Map;
        if (map == null) return;
        int n = 0;
        foreach (var i in PendingScatters)
        {
            // Indices can outlive a shrinking scatter list, so out-of-range ones are skipped here
            // but stay in the set.
            if (i >= map.Scatters.Count) continue;
            var sp = map.Scatters[i];
            if (sp.StableSeed) continue;
            var spawner = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i))?.GetComponent<ForgeSpawner>();
            // Capable is asked with the flag already set. Any non-null result counts as a reason
            // against and rolls the flag back, so only accepted conversions are counted.
            sp.StableSeed = true;
            if (ScatterReplay.Capable(spawner, sp) != null) sp.StableSeed = false;
            else n++;
        }
        // The session is committed only when at least one spec was changed.
        if (n == 0) return;
        EditorSession.Commit();
        Plugin.Log.LogInfo($"[Forge/Editor] {n} vorgemerkte Fläche(n) auf Zufall je Versuch umgestellt (stableSeed) – sie streuen einmal ganz, danach nur noch lokal.");
    }

    /// <summary>Verschiebt die Bewuchsobjekte im bearbeiteten Bereich um die Höhenänderung des Geländes, sofern sie nahe am alten
    /// Boden lagen. Gibt die Zahl der mitbewegten Bewuchsobjekte zurück.</summary>
    internal static int Resnap(TerrainSpec spec, Transform piece, float[] before, float[] after, float[] bases,
        int c0, int c1, int r0, int r1, Bounds region)
    {
        var sw = Stopwatch.StartNew();
        int moved = 0;
        var map = EditorSession.Map;
        // Returns 0 before touching anything when there is no map, piece or raster, so LastMoved
        // and LastResnapMs keep their old values.
        if (map == null || piece == null || before == null || after == null) return 0;
        int cols = spec.Size[0], rows = spec.Size[1];
        float cell = spec.CellSize;
        // The grid is centred on the piece, so local x maps to column (x + ex) / cell. For
        // example, with 5 columns of 2 m, ex is 4 and local x = 0 lands on column 2.
        float ex = (cols - 1) * cell * 0.5f, ez = (rows - 1) * cell * 0.5f;
        // The vertical scale is floored at 0.01 so a flattened piece does not divide by zero, and
        // Abs keeps a mirrored piece from flipping the window.
        float sy = Mathf.Max(0.01f, Mathf.Abs(piece.lossyScale.y));
        float below = BelowGround / sy, above = AboveGround / sy;

        // Höhe bilinear zwischen den Rasterpunkten.
        float Sample(float[] arr, float[] adds, float col, float row)
        {
            var a = adds;
            // Adds the optional base value to the raster value, reading a base only when its index
            // exists in the base array.
            float V(int x, int z) { int i = z * cols + x; return arr[i] + (a != null && i < a.Length ? a[i] : 0f); }
            col = Mathf.Clamp(col, 0f, cols - 1f); row = Mathf.Clamp(row, 0f, rows - 1f);
            // x0 is capped at cols-2 so that x1 = x0+1 stays in range at the far edge, where fx
            // then becomes 1. Example: with cols 5 and col 4, x0 is 3 and fx is 1, which gives
            // V(4). With a single column both x0 and x1 are 0.
            int x0 = Mathf.Min((int)col, Mathf.Max(0, cols - 2)), z0 = Mathf.Min((int)row, Mathf.Max(0, rows - 2));
            int x1 = Mathf.Min(x0 + 1, cols - 1), z1 = Mathf.Min(z0 + 1, rows - 1);
            float fx = col - x0, fz = row - z0;
            return Mathf.Lerp(Mathf.Lerp(V(x0, z0), V(x1, z0), fx), Mathf.Lerp(V(x0, z1), V(x1, z1), fx), fz);
        }
        void Consider(Transform tr)
        {
            Vector3 lp = piece.InverseTransformPoint(tr.position);
            float col = (lp.x + ex) / cell, row = (lp.z + ez) / cell;
            // Works in the piece's local space. Objects more than one cell outside the changed
            // cell range are skipped.
            if (col < c0 - 1 || col > c1 + 1 || row < r0 - 1 || row > r1 + 1) return;
            float gb = Sample(before, bases, col, row);
            float relB = lp.y - gb;
            // Only objects whose height over the old ground, bases included, lies inside the
            // scaled window are treated as resting on that ground.
            if (relB < -below || relB > above) return;
            // The shift is the raw height change at this point, with bases left out. Changes under
            // 0.005 local units are ignored.
            float delta = Sample(after, null, col, row) - Sample(before, null, col, row);
            if (Mathf.Abs(delta) < 0.005f) return;
            // The local vertical delta becomes a world vector through the piece's transform, so a
            // rotated or scaled piece shifts objects along its own up axis.
            tr.position += piece.TransformVector(0f, delta, 0f);
            var b = ScatterReplay.WorldBounds(tr.gameObject);
            moved++;
            // Queue later marks these gathered bounds dirty and uses them to select more scatters.
            if (_moved.HasValue) { var u = _moved.Value; u.Encapsulate(b); _moved = u; }
            else _moved = b;
        }
        for (int i = 0; i < map.Scatters.Count; i++)
        {
            // Only direct children of scatters whose footprint overlaps the region are checked.
            if (!Overlaps(map.Scatters[i], region)) continue;
            var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i)); if (go == null) continue;
            foreach (Transform child in go.transform) Consider(child);
        }
        // Pushes the changed transforms to physics at once, so physics queries made afterwards see
        // the new positions.
        Physics.SyncTransforms();
        LastMoved = moved; LastResnapMs = (float)sw.Elapsed.TotalMilliseconds;
        return moved;
    }

    internal static int LastMoved; internal static float LastResnapMs; internal static bool Verify;  // True: Platzierung gegen Ganz-Lauf prüfen, Abweichung ins Log
    /// <summary>
    /// One entry per VerifyArea run. It holds the rescatter result and the placement hashes from
    /// before and after the full run, and entries are only ever appended.
    /// </summary>
    internal static readonly List<(int i, string name, bool local, string why, int kept, int searched, int changed, (double ms, ulong pre, ulong post) probe)> Report = new();

    /// <summary>Weltgebiet der geänderten Rasterzellen (eine Zelle Rand), seitlich um 4 m und in der Höhe um 240 m erweitert.</summary>
    internal static Bounds DirtyBounds(TerrainSpec spec, Transform piece, int c0, int c1, int r0, int r1)
    {
        int cols = spec.Size[0], rows = spec.Size[1];
        float cell = spec.CellSize;
        float ex = (cols - 1) * cell * 0.5f, ez = (rows - 1) * cell * 0.5f;
        float x0 = (c0 - 1) * cell - ex, x1 = (c1 + 1) * cell - ex;
        float z0 = (r0 - 1) * cell - ez, z1 = (r1 + 1) * cell - ez;
        // The corners lie one cell outside the changed range, at local height 0, and are
        // transformed to world space. A rotated piece therefore still yields an axis-aligned box
        // around all four. Example: with cell 2, ex 4 and c0 = c1 = 2, local x runs from -2 to 2.
        var b = new Bounds(piece.TransformPoint(new Vector3(x0, 0f, z0)), Vector3.zero);
        foreach (var p in new[] { new Vector3(x1, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x0, 0f, z1) })
            b.Encapsulate(piece.TransformPoint(p));
        b.Expand(new Vector3(4f, 240f, 4f));
        return b;
    }

    /// <summary>Flächen unter dem Pinsel (Gebiet seitlich um 60 m erweitert) auf „Zufall je Versuch" umstellen. Gibt die Zahl der
    /// umgestellten Flächen zurück.</summary>
    internal static int ConvertForStroke(Bounds region)
    {
        var map = EditorSession.Map;
        if (map == null) return 0;
        // Bounds is a struct, so this widening changes only the local copy, not the caller's
        // region.
        region.Expand(new Vector3(60f, 0f, 60f));
        int n = 0;
        for (int i = 0; i < map.Scatters.Count; i++)
        {
            var sp = map.Scatters[i];
            // Skips specs that already use stableSeed or lie outside the region. Unlike
            // ConvertPending, this method does not commit the session.
            if (sp.StableSeed || !Overlaps(sp, region)) continue;
            var spawner = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i))?.GetComponent<ForgeSpawner>();
            sp.StableSeed = true;
            if (ScatterReplay.Capable(spawner, sp) != null) sp.StableSeed = false;
            else n++;
        }
        if (n > 0)
            Plugin.Log.LogInfo($"[Forge/Editor] {n} Fläche(n) unter dem Pinsel auf Zufall je Versuch umgestellt (stableSeed) – sie streuen einmal ganz, danach nur noch lokal.");
        return n;
    }

    /// <summary>Überträgt die neuen Höhen aufs Mesh, zieht den Bewuchs im geänderten Bereich mit und merkt die berührten Flächen
    /// zum Neustreuen vor. False, wenn die Raster fehlen oder nicht zusammenpassen.</summary>
    internal static bool ApplyHeights(TerrainSpec oldSpec, TerrainSpec newSpec, GameObject go)
    {
        if (go == null || oldSpec == null || newSpec == null) return false;
        float[] before = TerrainRaster.Decode(oldSpec), after = TerrainRaster.Decode(newSpec);
        // Returns false without touching the mesh when either raster can't be decoded or the two
        // lengths differ.
        if (before == null || after == null || before.Length != after.Length) return false;
        int cols = newSpec.Size[0];
        int c0 = int.MaxValue, c1 = int.MinValue, r0 = int.MaxValue, r1 = int.MinValue;
        for (int i = 0; i < after.Length; i++)
        {
            if (Mathf.Abs(after[i] - before[i]) < 0.0001f) continue;
            // Each raster index maps to column i % cols and row i / cols. The loop keeps the
            // smallest and largest changed column and row.
            int x = i % cols, z = i / cols;
            if (x < c0) c0 = x;
            if (x > c1) c1 = x;
            if (z < r0) r0 = z;
            if (z > r1) r1 = z;
        }
        // The mesh is written even when no sample changed.
        TerrainRaster.ApplyToMesh(newSpec, after, go);
        // If no sample changed, c1 is still int.MinValue and below c0, so resnapping and queueing
        // are skipped.
        if (c1 < c0) return true;
        var region = DirtyBounds(newSpec, go.transform, c0, c1, r0, r1);
        var bases = go.GetComponent<TerrainBases>();
        // Resnap must run before Queue, because it fills _moved and Queue reads and clears it.
        Resnap(newSpec, go.transform, before, after, bases != null ? bases.values : null, c0, c1, r0, r1, region);
        Queue(region);
        return true;
    }

    /// <summary>Baut bodenhaftende Props im Gebiet neu und merkt die Bewuchsflächen vor, die das Gebiet oder den mitbewegten
    /// Bewuchs berühren.</summary>
    internal static void Queue(Bounds region)
    {
        var map = EditorSession.Map;
        if (map == null) return;
        using (EditorSession.SnapBatch())
        {
            for (int i = 0; i < map.Props.Count; i++)
            {
                var p = map.Props[i];
                // Only ground-snapped props with a full position are rebuilt, and only when their
                // x and z fall inside the region; their height is not checked.
                if (!p.SnapToGround || p.Pos == null || p.Pos.Length < 3) continue;
                var pos = new Vector3(p.Pos[0], p.Pos[1], p.Pos[2]);
                if (pos.x < region.min.x || pos.x > region.max.x || pos.z < region.min.z || pos.z > region.max.z) continue;
                EditorSession.RebuildOne(new Sel(ForgeTag.Kind.Prop, i), false);
            }
        }
        if (_dirty == null) _dirty = new ScatterDirty();
        _dirty.Add(region, -1);
        // _moved is taken and cleared here, so the bounds from each Resnap reach the dirty record
        // only once.
        var moved = _moved;
        _moved = null;
        if (moved.HasValue) _dirty.Add(moved.Value, -1);
        for (int i = 0; i < map.Scatters.Count; i++)
            if (Overlaps(map.Scatters[i], region) || (moved.HasValue && Overlaps(map.Scatters[i], moved.Value)))
                PendingScatters.Add(i);
    }

    static bool Overlaps(ScatterSpec s, Bounds region)
    {
        // Malformed specs never overlap.
        if (s?.Center == null || s.Center.Length < 3 || s.Size == null || s.Size.Length < 2) return false;
        // The footprint is a rectangle around Center x and z, with half-sizes Size[0]/2 and
        // Size[1]/2 plus 1 m. Example: a size of 10 by 4 gives half-widths of 6 and 3.
        float r = s.Size[0] * 0.5f + 1f, r2 = s.Size[1] * 0.5f + 1f;
        return s.Center[0] + r >= region.min.x && s.Center[0] - r <= region.max.x &&
               s.Center[2] + r2 >= region.min.z && s.Center[2] - r2 <= region.max.z;
    }

    internal static void Pump(bool busy)
    {
        if (!_running) return;
        // An empty queue ends the batch even on a busy frame. A busy frame with work left waits
        // without processing.
        if (PendingScatters.Count == 0) { EndBatch(true); return; }
        if (busy) return;
        var sw = Stopwatch.StartNew();
        // At least one ProcessNext runs per call. BatchDone counts only the calls that actually
        // rescattered.
        do { if (ProcessNext()) BatchDone++; if (PendingScatters.Count <= 0) break; } while (sw.Elapsed.TotalMilliseconds < FrameBudgetMs);
        EditorSession.ApplyVisibility();
        if (PendingScatters.Count == 0) EndBatch(true);
    }

    static int _batchLocal, _batchFull, _batchKept, _batchSearched;
    static double _batchMs;

    /// <summary>Alle vorgemerkten Flächen sofort angleichen, ohne Zeitbudget pro Frame. Schließt den Ablauf ohne Meldung im Fenster ab.</summary>
    internal static int Flush()
    {
        int n = 0;
        // Converts the pending scatters first, the same way StartManual does, then drains the
        // queue with no time limit. EndBatch runs even when nothing was pending.
        if (PendingScatters.Count > 0) ConvertPending();
        while (PendingScatters.Count > 0) if (ProcessNext()) n++;
        if (n > 0) EditorSession.ApplyVisibility();
        EndBatch(false);
        return n;
    }

    static void EndBatch(bool say)
    {
        if (say)
        {
            // The shorter wording is used when every scatter in the batch was handled locally.
            EditorSession.Say(_batchFull == 0
                ? Loc.Tr($"Bewuchs angeglichen – nur im bearbeiteten Bereich ({_batchLocal} Flächen, {_batchSearched} Versuche neu, {_batchMs / 1000.0:0.0} s).",
                         $"Vegetation adjusted – only around your edit ({_batchLocal} areas, {_batchSearched} tries redone, {_batchMs / 1000.0:0.0} s).")
                : Loc.Tr($"Bewuchs angeglichen ({_batchLocal} Flächen nur im Bereich, {_batchFull} ganz, {_batchMs / 1000.0:0.0} s).",
                         $"Vegetation adjusted ({_batchLocal} areas locally, {_batchFull} in full, {_batchMs / 1000.0:0.0} s)."), 3f, true);
        }
        if (_batchLocal + _batchFull > 0)
            Plugin.Log.LogInfo($"[Forge/Editor] Bewuchs nach dem Modellieren: {_batchLocal} Fläche(n) lokal ({_batchKept} Treffer übernommen, " +
                $"{_batchSearched} Versuche neu gesucht), {_batchFull} ganz, {_batchMs:0} ms.");
        Prune();
        _running = false; BatchDone = 0; _batchLocal = _batchFull = _batchKept = _batchSearched = 0; _batchMs = 0;
    }

    static bool ProcessNext()
    {
        var map = EditorSession.Map;
        // Without a loaded map the queue is dropped.
        if (map == null || !EditorSession.HasMap) { PendingScatters.Clear(); return false; }
        // Die vorgemerkte Fläche mit der kleinsten Reihenfolge zuerst.
        int best = -1; int bo = int.MaxValue;
        foreach (var i in PendingScatters)
            if (i < map.Scatters.Count) { int o = MapBuilder.OrderOf(map.Scatters[i]); if (o < bo) { bo = o; best = i; } }
        // If only out-of-range indices remain, the queue is cleared.
        if (best < 0) { PendingScatters.Clear(); return false; }
        PendingScatters.Remove(best);
        if (_dirty == null) _dirty = new ScatterDirty();

        var spec = map.Scatters[best];
        // RescatterArea gets the shared dirty record. A local result adds its kept and searched
        // counts to the totals, and a full result records its changed bounds under this scatter's
        // index.
        var r = EditorSession.RescatterArea(best, _dirty);
        _batchMs += r.Ms;
        if (r.Local) { _batchLocal++; _batchKept += r.Kept; _batchSearched += r.Searched; }
        else
        {
            _batchFull++;
            if (r.Changed is Bounds b2) _dirty.Add(b2, best);
            if (!string.IsNullOrEmpty(r.Why)) Plugin.Trace($"[Forge/Editor] Fläche '{spec.Name}' ganz neu gestreut: {r.Why}.");
        }
        if (Verify) VerifyArea(best, spec, r);
        var go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, best));
        // Stamps the spawner with the current NextSeq, which Prune later reads.
        var spawner = go?.GetComponent<ForgeSpawner>(); if (spawner != null) spawner.DirtySeq = _dirty.NextSeq;
        if (r.Changed is Bounds moved && map.Scatters.Count > 1)
        {
            for (int j = 0; j < map.Scatters.Count; j++)
            {
                // Only later scatters that are not already queued can be pulled in: higher order,
                // or the same order with a higher index.
                if (j == best || PendingScatters.Contains(j)) continue;
                var o = map.Scatters[j];
                int order = MapBuilder.OrderOf(o);
                if (order < bo || (order == bo && j < best)) continue;   // schon bestätigt
                // Nachziehen: gleiche Gruppe mit höherem Layer, oder lokal gestreut und die Nachbarfläche hat stableSeed.
                bool guarded = !string.IsNullOrEmpty(spec.Group) && string.Equals(o.Group ?? "", spec.Group, StringComparison.Ordinal)
                    && o.Layer > spec.Layer;
                if (guarded || (r.Local && o.StableSeed))
                    if (Overlaps(o, moved)) PendingScatters.Add(j);
            }
        }
        return true;
    }

    /// <summary>Prüfweg: eine lokal angeglichene Fläche wird noch einmal ganz gestreut und am Platzierungs-Fingerabdruck sowie am
    /// vollen Prüfwert verglichen. Abweichungen landen im Log, jeder Lauf im Report.</summary>
    static void VerifyArea(int index, ScatterSpec spec, EditorSession.RescatterResult result)
    {
        var spawner = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, index))?.GetComponent<PropSpawner>(); if (spawner == null) return;
        // For a full result no second run is made, so both hashes stay equal and nothing is
        // logged.
        ulong h1 = Placement(spawner.transform), h2 = h1;
        ulong a1 = ScatterFingerprint.Of(spawner.transform, out _), a2 = a1;
        // Kinder vor dem Ganz-Lauf merken, um die erste Abweichung benennen zu können.
        var iBefore = new List<(string Name, Vector3 P)>();
        for (int k = 0; k < spawner.transform.childCount; k++) { var t = spawner.transform.GetChild(k); iBefore.Add((t.name, t.localPosition)); }
        if (result.Local)
        {
            // Den Ganz-Lauf von den später gestreuten Flächen freihalten.
            var hide = EditorSession.HideLaterScatters(index);
            // The finally block shows the hidden scatters again even if the rerun throws.
            // Transforms are synced before and after the rerun.
            try { Physics.SyncTransforms(); ScatterBuilder.RunSeeded(spawner, spec); Physics.SyncTransforms(); }
            finally { EditorSession.ShowAgain(hide); }
            h2 = Placement(spawner.transform);
            a2 = ScatterFingerprint.Of(spawner.transform, out _);
        }
        if (h1 != h2)
        {
            var cl = spawner.transform; int n = Mathf.Min(iBefore.Count, cl.childCount);
            // Names the first child whose name or local position differs. If every shared position
            // matches, the message reports the two child counts instead.
            int first = -1; for (int k = 0; k < n && first < 0; k++)
                if (iBefore[k].Name != cl.GetChild(k).name || !iBefore[k].P.Equals(cl.GetChild(k).localPosition)) first = k;
            string where = first < 0 ? $"Anzahl lokal {iBefore.Count}, ganz {cl.childCount}"
                : $"Kind {first}: lokal {iBefore[first].Name} {iBefore[first].P:F4}, ganz {cl.GetChild(first).name} {cl.GetChild(first).localPosition:F4} (Anzahl {iBefore.Count}/{cl.childCount})";
            Plugin.Log.LogWarning($"[Forge/Editor] Prüfweg '{spec.Name}': lokal ≠ ganz – {where}.");
        }
        else if (a1 != a2)
            Plugin.Log.LogInfo($"[Forge/Editor] Prüfweg '{spec.Name}': Platzierung gleich, voller Prüfwert anders ({a1:x16} / {a2:x16}) – Laufzeit-Zustand wieder eingehängter Objekte.");
        Report.Add((index, spec.Name, result.Local, result.Why, result.Kept, result.Searched, result.ChangedCount, (result.Ms, h1, h2)));
    }

    // Nach EndBatch vergessen, was keine ruhende Anlage mit stabilen Versuchen mehr braucht.
    static void Prune()
    {
        if (_dirty == null) return;
        // Starts from NextSeq and lowers it to the smallest DirtySeq among the scatter spawners
        // with StableAttempts and RunComplete. ScatterDirty.Prune receives that value, or NextSeq
        // itself when no such spawner exists.
        int seq = _dirty.NextSeq;
        foreach (var kv in EditorSession.Objects())
        {
            if (kv.Key.Kind != ForgeTag.Kind.Scatter || kv.Value == null) continue;
            var spw = kv.Value.GetComponent<ForgeSpawner>();
            if (spw == null || !spw.StableAttempts || !spw.RunComplete) continue;
            if (spw.DirtySeq < seq) seq = spw.DirtySeq;
        }
        _dirty.Prune(seq);
    }

    static ulong Placement(Transform spawner)
    {
        ulong h = 14695981039346656037UL;
        // Each float is fed into the 64-bit FNV-1a hash one byte at a time, from the low byte up.
        void Mix(float f) { uint v = (uint)BitConverter.SingleToInt32Bits(f); for (int k = 0; k < 4; k++) { h ^= (v >> (8 * k)) & 0xFF; h *= 1099511628211UL; } }
        for (int i = 0; i < spawner.childCount; i++)
        {
            var c = spawner.GetChild(i);
            // Hashes each child's name, then its local position, rotation and scale. A change in
            // order, name or transform therefore changes the result.
            foreach (var ch in c.name) { h ^= ch; h *= 1099511628211UL; }
            var p = c.localPosition; var q = c.localRotation; var s = c.localScale;
            Mix(p.x); Mix(p.y); Mix(p.z); Mix(q.x); Mix(q.y); Mix(q.z); Mix(q.w); Mix(s.x); Mix(s.y); Mix(s.z);
        }
        return h;
    }
}
