/*
 * Builds the map's custom content under one root object below the map handler's parent. The order
 * is terrain, rocks, planet hazard zones, props, scatter areas and the remaining hazards, then
 * units, markers, weather, edge walls, ocean and spawns. BuildSteps is a coroutine that yields a
 * frame after each item. Build and RunScatters drain the same coroutines in a single call. Each
 * builder tags its object with a ForgeTag carrying kind and index, and later passes find objects
 * through these tags: RunScattersSteps runs the scatter spawners in OrderOf order, and
 * BuildDeferred builds props whose scene was not ready, taking them from the static DeferredProps
 * list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Npc;
using LorviNex.Build.Models;
using UnityEngine;

namespace LorviNex.Build;

internal static class MapBuilder
{
    /// <summary>
    /// FindRoot and CreateRoot look the root up by this exact name, directly under the handler's
    /// global parent or its own transform.
    /// </summary>
    internal const string RootName = "LorviNex";
    /// <summary>Reihenfolge-Schlüssel für „neu würfeln“-Flächen — größer als jede normale Ebenen-Ordnung,
    /// damit sie zuletzt streuen.</summary>
    private const int RerollOrder = 1 << 24;

    /// <summary>Baut alles auf einmal, ohne zwischen den Schritten Frames abzugeben; ein sichtbarer
    /// Aufbau läuft über <see cref="BuildSteps"/>.</summary>
    internal static BuildReport Build(PeakMap map, MapHandler mapHandler)
    {
        // Set only by the callback, which BuildSteps invokes both on its early exit without a root
        // and at its normal end.
        BuildReport result = null;
        ForgeLoad.Drain(BuildSteps(map, mapHandler, r => result = r));
        return result;
    }

    /// <summary>
    /// Der Aufbauablauf, aufgeteilt an jedem Gegenstand: nach jedem Stück wird ein Frame abgegeben.
    /// </summary>
    internal static System.Collections.IEnumerator BuildSteps(PeakMap map, MapHandler mapHandler, Action<BuildReport> done = null)
    {
        var report = new BuildReport();

        // Each catalog is rebuilt only when it is empty, so repeated builds reuse the existing
        // entries.
        if (PrefabCatalog.Count == 0) PrefabCatalog.Rebuild();
        if (MaterialCatalog.Count == 0) MaterialCatalog.Rebuild();
        ForgeTeleport.ResetAll();

        // CreateRoot returns null when no PropGrouper sits above the target parent. The report
        // then holds that error, and the caller still receives it.
        Transform root = CreateRoot(mapHandler, report);
        if (root == null)
        {
            done?.Invoke(report);
            yield break;
        }
        // The streamer gets the map only during a runtime generation build; outside one it is
        // started with null.
        if (RuntimeGenerator.InBuild) StageStreamer.BeginBuild(map);
        else StageStreamer.BeginBuild(null);

        ForgeCourse.Reset();
        ForgeSky.Ensure();
        ForgeDarkness.Ensure();

        // Captured once, so progress reporting stays on or off for the whole build.
        bool watched = RuntimeGenerator.InBuild;
        // Rocks are not counted, so they never advance the bar. For example, 3 terrain pieces, 10
        // props, 2 scatters and 1 hazard give a total of 16.
        int contentTotal = (map.Terrain?.Count ?? 0) + (map.Props?.Count ?? 0) + (map.Scatters?.Count ?? 0) + (map.Hazards?.Count ?? 0);
        int contentDone = 0;
        // One frame passes after setup, before any content is built.
        yield return null;

        // ── 1. Terrain ────────────────────────────────────────────────────────────────────────
        for (int i = 0; i < (map.Terrain?.Count ?? 0); i++)
        {
            NetKeepAlive.Pump();
            // A skipped piece neither advances progress nor yields a frame.
            if (StageStreamer.Skip(map.Terrain[i].Segment)) continue;
            BuildTerrain(map, i, root, report);
            if (watched) ContentProgress(++contentDone, contentTotal);
            yield return null;
        }

        for (int i = 0; i < (map.Rocks?.Count ?? 0); i++)
        {
            NetKeepAlive.Pump();
            if (StageStreamer.Skip(map.Rocks[i].Segment)) continue;
            BuildRock(map, i, root, report, false);
            yield return null;
        }
        // During the loop, cuts are applied once for all rocks together. BuildRock applies them
        // per rock only outside a runtime build.
        if ((map.Rocks?.Count ?? 0) > 0) TerrainCut.ApplyAll(map, root);

        // Custom rocks are prepared when the map declares them, when no runtime build is running,
        // or when the map uses any.
        if (map.CustomRocks != null || !RuntimeGenerator.InBuild || CustomRocks.Used(map).Count > 0)
            CustomRocks.Prepare(map, report);
        SceneTemplates.RegisterBuiltIns(mapHandler);

        // Pushes the new terrain and rock transforms into the physics engine before later steps
        // place objects against them.
        Physics.SyncTransforms();

        // The returned handle is released in the finally block below, including when a later step
        // throws.
        var groundMask = NativeStripper.HideFireGroundForContent(map, mapHandler);

        if (RuntimeGenerator.InBuild && SegmentOff.Any(map)) SegmentOff.HidePhysics(map, mapHandler);

        try
        {
            // ── 2. Gefahrenzonen mit Planet ──────────────────────────────────────────────────────
            var deferredHazards = new HashSet<int>();
            // Hazard zones with a planet effect are built before props and scatters. Their indices
            // are kept in deferredHazards so the later hazard loop skips them instead of building
            // them twice.
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
            {
                if (!IsPlanetZone(map.Hazards[i])) continue;
                if (StageStreamer.Skip(map.Hazards[i].Segment)) continue;
                BuildHazard(map, i, root, report);
                deferredHazards.Add(i);
            }

            // ── 3. Requisiten ─────────────────────────────────────────────────────────────────────
            var propPoses = new Dictionary<int, GameObject>();
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
            {
                NetKeepAlive.Pump();
                if (watched) ContentProgress(++contentDone, contentTotal);
                if (StageStreamer.Skip(map.Props[i].Segment)) continue;
                // A scene-template prop whose prefab is not yet in the catalog is only recorded
                // for BuildDeferred. No frame is yielded for it here.
                if (SceneTemplates.IsScene(map.Props[i].Prefab) && !PrefabCatalog.TryGet(map.Props[i].Prefab, out _))
                {
                    DeferredProps.Add(i);
                    continue;
                }
                // Ground settling is postponed. Props that snap to the ground are collected so one
                // Settle pass handles them all together.
                var done2 = BuildProp(map, i, root, report, settleLater: true);
                if (done2 != null && map.Props[i].SnapToGround) propPoses[i] = done2;

                yield return null;
            }
            GroundSnap.Settle(map, root, propPoses, report, true);

            BiomeTemplate.Build(map, root, report);

            // ── 4. Streubereiche ──────────────────────────────────────────────────────────────────
            for (int i = 0; i < (map.Scatters?.Count ?? 0); i++)
            {
                NetKeepAlive.Pump();
                // Progress advances even when the area is skipped, so the counter can reach its
                // total.
                if (!StageStreamer.Skip(map.Scatters[i].Segment)) BuildScatter(map, i, root, report);
                if (watched) ContentProgress(++contentDone, contentTotal);
                yield return null;
            }

            // Syncs again so hazards see the transforms of the props and scatter areas.
            Physics.SyncTransforms();

            // Gefahren und Ereignisse.
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
            {
                NetKeepAlive.Pump();
                var hz = map.Hazards[i];
                // Wall hazards are filtered by their ActiveIn value; all other hazards are
                // filtered by Segment.
                if (!deferredHazards.Contains(i) && !StageStreamer.Skip(hz.Type == "wall" ? hz.ActiveIn : hz.Segment))
                    BuildHazard(map, i, root, report);
                if (watched) ContentProgress(++contentDone, contentTotal);
                yield return null;
            }

            // These map-wide passes run only after every content item exists.
            ForgeUnits.Sync(map, root, report);
            MarkerOverrides.Apply(map.Markers, report);
            NativeStripper.StripWeather(map, report);
            EdgeWalls.Apply(map, report);
            ForgeOcean.Apply(map, root, report);
            ForgeSpawns.Sync(map, report);
        }
        finally
        {
            // Runs even when an exception leaves the try block.
            groundMask?.Dispose();
        }

        // Applies the final transforms to physics before the report is summarized and handed to
        // the callback.
        Physics.SyncTransforms();
        report.Summarize(map.Id);
        done?.Invoke(report);
    }

    /// <summary>
    /// For example, 4 of 16 items gives "4/16" and 0.25. A total of 0 reports a full bar (1).
    /// </summary>
    private static void ContentProgress(int finished, int total)
        => ForgeLoad.Step(finished.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture),
            total > 0 ? (float)finished / total : 1f);

    /// <summary>Ein Felsgebilde bauen, markieren und gestalten.</summary>
    internal static GameObject BuildRock(PeakMap map, int i, Transform root, BuildReport report, bool keepReport = false)
    {
        // A null entry yields null without any tagging or styling.
        var spec = map.Rocks[i];
        if (spec == null) return null;
        var go = RockBuilder.Build(spec, root, report, keepReport);
        if (go == null) return null;
        ForgeTag.Attach(go, ForgeTag.Kind.Rock, i, ForgeTag.MarkerType.SpawnPoint);
        // Outside a runtime build, each single rock rebuild reapplies all cuts of the map.
        if (!RuntimeGenerator.InBuild) TerrainCut.ApplyAll(map, root);
        LookApplier.Apply(go, spec.Look, report, spec.Id, worldUv: true);
        if (spec.Planet != null) ForgePlanet.Attach(go, spec.Planet, report, spec.Id);
        return go;
    }

    /// <summary>Ein Geländestück bauen, markieren und gestalten.</summary>
    internal static GameObject BuildTerrain(PeakMap map, int i, Transform root, BuildReport report)
    {
        // Unlike BuildRock, the entry is not null-checked here.
        var spec = map.Terrain[i];
        var go = TerrainBuilder.Build(spec, root, report);
        if (go == null) return null;

        ForgeTag.Attach(go, ForgeTag.Kind.Terrain, i, ForgeTag.MarkerType.SpawnPoint);

        // Registered under "terrain:" plus the spec id in a static dictionary. A second piece with
        // the same id replaces the earlier entry.
        var tag = go.AddComponent<RockMeshCleanup>();
        tag.Id = "terrain:" + spec.Id;
        RockMeshCleanup.ById[tag.Id] = tag;

        TerrainCut.Apply(go, map);
        LookApplier.Apply(go, spec.Look, report, spec.Id, worldUv: true);

        // Bewegt die Einheit das Stück, bekommt es keine eigene Bewegung dazu.
        if (!ForgeUnits.Moves(map, spec.Unit)) ForgeMotion.Attach(go, spec.Motion, report, spec.Id);
        // The flag gate is attached whether or not a unit moves the piece.
        ForgeFlagGate.Attach(go, spec.When, report, spec.Id);
        if (spec.Planet != null) ForgePlanet.Attach(go, spec.Planet, report, spec.Id);
        // Adoption runs last, after motion, gate and planet are attached.
        ForgeUnits.Adopt(map, go, spec.Unit, root);
        report.TerrainPieces++;
        return go;
    }

    /// <summary>
    /// Einen erzeugten Gegenstand wieder abräumen — vernetzte Gegenstände im Raum über
    /// <c>PhotonNetwork.Destroy</c>, damit auch die übrigen Geräte sie entfernen.
    /// </summary>
    internal static void DestroyPlaced(GameObject go)
    {
        // Null input is ignored.
        if (go == null) return;
        var view = go.GetComponent<PhotonView>();
        // Only objects instantiated over the network while in a room take this path. The ForgeTag
        // is removed at once and the object deactivated, so tag scans of the root no longer find
        // it while the network destroy is pending.
        if (view != null && view.InstantiationId != 0 && PhotonNetwork.InRoom)
        {
            var tag = go.GetComponent<ForgeTag>();
            if (tag != null) UnityEngine.Object.DestroyImmediate(tag);
            go.SetActive(false);
            try { PhotonNetwork.Destroy(go); }
            catch (Exception ex)
            {
                // If the network destroy throws, the object is still removed locally, with a
                // destroy deferred to the end of the frame.
                Plugin.Log.LogWarning("[Forge] PhotonNetwork.Destroy: " + ex.Message);
                UnityEngine.Object.Destroy(go);
            }
            return;
        }
        // Local objects are destroyed immediately, so they vanish within the current call.
        UnityEngine.Object.DestroyImmediate(go);
    }

    /// <summary>
    /// Nummern der Requisiten, deren Szene beim Aufbau noch nicht bereitstand — sie werden
    /// später über <see cref="BuildDeferred"/> gebaut.
    /// </summary>
    internal static readonly List<int> DeferredProps = new List<int>();

    /// <summary>
    /// Builds each recorded prop with immediate settling, then shifts it by its segment's stage
    /// offset. Indices at or past the current prop count are skipped. The list is always cleared,
    /// even when no root exists, and then nothing is built. Returns the number of props built.
    /// </summary>
    internal static int BuildDeferred(PeakMap map, MapHandler mapHandler, BuildReport report)
    {
        var root = FindRoot(mapHandler);
        int ran = 0;
        if (root != null)
            foreach (int i in DeferredProps)
            {
                // An index can outlive edits to the map, so it is checked against the current
                // count.
                var made = i < map.Props.Count ? BuildProp(map, i, root, report, settleLater: false) : null;
                if (made == null) continue;
                ran++;
                var offset = StageOffsets.Of(map.Props[i].Segment);
                // A zero offset leaves the position untouched.
                if (offset != Vector3.zero) made.transform.position += offset;
            }
        DeferredProps.Clear();
        return ran;
    }

    /// <summary>Eine Requisite setzen, markieren und mit ihren Zusätzen ausstatten.</summary>
    internal static GameObject BuildProp(PeakMap map, int i, Transform root, BuildReport report,
        Pose? ground = null, bool settleLater = false)
    {
        // A null result from placement ends here, with no tag or add-ons.
        var spec = map.Props[i];
        var hit = PropPlacer.Place(map, i, spec, root, report, ground, settleLater);
        if (hit == null) return null;
        ForgeTag.Attach(hit, ForgeTag.Kind.Prop, i, ForgeTag.MarkerType.SpawnPoint);
        // An NPC prefab only becomes a spawn marker and returns early, without look, motion or any
        // other add-on. Count is clamped to 1–64, so 100 becomes 64 and a missing NPC block gives
        // 1. Radius defaults to 2, respawn to 0 and wave to false.
        if (NpcCatalog.Is(spec.Prefab))
        {
            var marker = hit.AddComponent<NpcSpawnMarker>();
            marker.TypeId = NpcCatalog.IdOf(spec.Prefab);
            marker.Count = Mathf.Clamp(spec.Npc?.Count ?? 1, 1, 64);
            marker.Radius = spec.Npc?.Radius ?? 2f;
            marker.Respawn = spec.Npc?.Respawn ?? 0f;
            marker.Wave = spec.Npc?.Wave ?? false;
            if (!string.IsNullOrWhiteSpace(spec.When))
                report.Warn("'" + spec.Prefab + "': „when“ gilt nicht für NPC-Spawnpunkte – ignoriert.");
            return hit;
        }
        LookApplier.Apply(hit, spec.Look, report, spec.Prefab,
            Primitives.IsPrimitive(spec.Prefab) || ModelLibrary.IsModel(spec.Prefab));
        if (!ForgeUnits.Moves(map, spec.Unit)) ForgeMotion.Attach(hit, spec.Motion, report, spec.Prefab);
        if (spec.Emit != null) ForgeEmitter.Attach(hit, spec.Emit, report, spec.Prefab);
        if (spec.Solid == false) ForgeGhost.Apply(hit, report, spec.Prefab);

        ForgeFlagGate.Attach(hit, spec.When, report, spec.Prefab);
        ForgeInteract.Attach(hit, spec.Interact);
        ForgeBurning.Attach(hit, spec.Burn, report, spec.Prefab);
        // The shaky add-on is told whether the prop moves, either through its own motion or
        // through its unit.
        ForgeShaky.Attach(hit, spec.Shaky, i,
            spec.Motion != null || ForgeUnits.Moves(map, spec.Unit), report, spec.Prefab);
        ForgeLaunchPad.Attach(hit, spec.Launch, report, spec.Prefab);
        // Planet bodies are attached only to props without a PhotonView; networked props get a
        // warning instead.
        if (spec.Planet != null)
        {
            if (hit.GetComponent<PhotonView>() == null) ForgePlanet.Attach(hit, spec.Planet, report, spec.Prefab);
            else report.Warn("'" + spec.Prefab + "': „planet“ gilt nicht für vernetzte Gegenstände – ignoriert.");
        }
        // Networked props are never adopted by a unit.
        if (hit.GetComponent<PhotonView>() == null) ForgeUnits.Adopt(map, hit, spec.Unit, root);
        return hit;
    }

    /// <summary>Einen Streubereich anlegen und markieren.</summary>
    internal static GameObject BuildScatter(PeakMap map, int i, Transform root, BuildReport report)
    {
        // Only areas that were actually created are tagged and counted.
        var go = ScatterBuilder.Build(map.Scatters[i], root, report);
        if (go == null) return null;
        ForgeTag.Attach(go, ForgeTag.Kind.Scatter, i, ForgeTag.MarkerType.SpawnPoint);
        report.ScattersCreated++;
        return go;
    }

    /// <summary>
    /// True only for hazards of type "zone" with at least one effect of kind "planet". A null
    /// hazard or null effect list gives false.
    /// </summary>
    private static bool IsPlanetZone(HazardSpec h)
    {
        if (h?.Type != "zone" || h.Effects == null) return false;
        foreach (var fx in h.Effects) if (fx?.Kind == "planet") return true;
        return false;
    }

    /// <summary>
    /// The ForgeTag carries the hazard index, so later passes can map the object back to its spec.
    /// </summary>
    internal static GameObject BuildHazard(PeakMap map, int i, Transform root, BuildReport report)
    {
        var go = HazardBuilder.Build(map.Hazards[i], root, report);
        if (go != null) ForgeTag.Attach(go, ForgeTag.Kind.Hazard, i, ForgeTag.MarkerType.SpawnPoint);
        return go;
    }

    /// <summary>
    /// Alle Streubereiche des Wurzelknotens streuen, in ihrer Reihenfolge, ohne zwischendurch Frames abzugeben.
    /// </summary>
    /// <param name="map">Die Karte — für die Stufenordnung der Bereiche.</param>
    /// <param name="cache">Die Sitzung — liegt ein passendes Abbild bereit, werden die Flächen daraus gestreut.</param>
    internal static int RunScatters(PeakMap map, Transform root, ScatterCacheSession cache = null)
    {
        // The count reaches the caller only through the callback of the drained coroutine.
        int ran = 0;
        ForgeLoad.Drain(RunScattersSteps(map, root, cache, n => ran = n));
        return ran;
    }

    /// <summary>
    /// Streut die Flächen des Wurzelknotens eine nach der anderen und meldet dabei den Fortschritt.
    /// </summary>
    internal static System.Collections.IEnumerator RunScattersSteps(PeakMap map, Transform root,
        ScatterCacheSession cache = null, Action<int> done = null)
    {
        // With no root, nothing is collected and 0 is reported.
        if (root == null) { done?.Invoke(0); yield break; }
        var work = CollectWork(map, root);
        int ran = 0;
        // Starting at the first entry's order means the first live area does not sync physics
        // unless a replay came before it.
        int step = work.Count > 0 ? work[0].Order : 0;
        // Set when a cache replay placed objects without a physics sync. The next live area syncs
        // before it runs.
        bool unsynced = false;
        // Fingerprints and layer state start empty for every full scatter run.
        ScatterFingerprint.Clear();
        ForgeScatterLayers.Reset();

        // Gewichte je Fläche für den Fortschrittsbalken — aus gespeicherten Zeiten oder geschätzt.
        bool progress = RuntimeGenerator.InBuild;
        string timesKey = progress ? AreaTimesKey(map) : null;
        float[] weights = new float[work.Count];
        float total = 0f, finished = 0f;
        // Weights are filled only while progress is shown; otherwise they stay 0.
        if (progress) for (int k = 0; k < work.Count; k++)
            total += weights[k] = AreaWeight(timesKey, work[k].Index, work[k].Spec, work[k].Spawner);

        var times = progress ? new List<(string name, double ms)>(work.Count) : null;
        bool completed = false;
        try
        {
        for (int w = 0; w < work.Count; w++)
        {
            var entry = work[w];
            NetKeepAlive.Pump();

            string detail = null;
            if (progress)
            {
                detail = (w + 1).ToString(CultureInfo.InvariantCulture) + "/" + work.Count.ToString(CultureInfo.InvariantCulture)
                    + " · " + entry.Spec.Name;
                ForgeLoad.Step(detail, total > 0f ? finished / total : 0f);
            }

            var sw = Stopwatch.StartNew();
            bool cached = false;
            // If a replay throws, the cache session is aborted and the exception is passed on.
            if (cache != null)
            {
                try { cached = cache.TryReplay(entry.Spawner, entry.Spec, entry.Index); }
                catch (Exception ex) { cache.Abort(ex.GetType().Name + ": " + ex.Message); throw; }
            }
            sw.Stop();
            long measuredMs = sw.ElapsedMilliseconds;

            // A replayed area counts as run without yielding a frame before it.
            if (cached)
            {
                unsynced = true;
                step = entry.Order;
                ran++;
            }
            else
            {
                // Surface spawners get an extra frame before they start.
                if (entry.Spawner is ForgeSurfaceSpawner) yield return ForgeLoad.Frame;
                // Physics is synced whenever the order step changes, or after replays. This way,
                // queries in the new step see objects placed by the earlier ones.
                if (entry.Order != step || unsynced)
                {
                    Physics.SyncTransforms();
                    step = entry.Order;
                    unsynced = false;
                }
                // The nested area reports inside its share of the bar. With weights 20 and 60
                // (total 80), the second area spans 0.25 to 1.0.
                if (progress && total > 0f) ScatterBuilder.ProgressWindow(detail, finished / total,
                    (finished + weights[w]) / total);
                // The flag is read once, so the decrement in finally always matches the increment.
                bool frozen = ForgeLoad.FreezeWorld;
                if (frozen) ForgeLoad.Atomic++;
                try { yield return ScatterBuilder.RunSeededSteps(entry.Spawner, entry.Spec, cache, entry.Index); }
                finally { if (frozen) ForgeLoad.Atomic--; }
                ScatterBuilder.ProgressWindow(null, 0f, 0f);
                // For replayed areas, only the replay time is recorded.
                measuredMs += ScatterBuilder.LastAreaMs;
                ran++;
            }
            // The weight is added after the area runs, so the next area's progress step starts
            // from the updated fraction.
            finished += weights[w];
            times?.Add((AreaLabel(entry.Index, entry.Spec), measuredMs));
            yield return null;
            detail = null;
        }
        // Set only after every area ran. Otherwise, finally aborts the cache session.
        completed = true;
        }
        finally
        {
            ScatterBuilder.ProgressWindow(null, 0f, 0f);
            if (!completed) cache?.Abort("Streuen nicht zu Ende gelaufen");
            ForgeScatterLayers.Reset();
        }
        // One last sync after the final area, needed only if anything ran.
        if (ran > 0) Physics.SyncTransforms();
        // Logs the combined fingerprint, the number of areas and the summed object count.
        if (ScatterFingerprint.Results.Count > 0)
            Plugin.Log.LogInfo("[Forge] Streu-Prüfwert gesamt: " + ScatterFingerprint.Combine(ScatterFingerprint.Results).ToString("x16", CultureInfo.InvariantCulture)
                + " (" + ScatterFingerprint.Results.Count + " Flächen, "
                + ScatterFingerprint.Results.Sum(r => r.Item3) + " Objekte)");
        if (times != null && times.Count > 0)
        {
            // A failure to save the timings is only logged, so it never stops the build.
            try { LoadTimes.Record(timesKey, times); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Load] Flächen-Zeiten nicht gespeichert: " + ex.Message); }
        }
        done?.Invoke(ran);
    }

    /// <summary>Schlüssel der gespeicherten Flächen-Zeiten einer Karte.</summary>
    internal static string AreaTimesKey(PeakMap map)
        => (string.IsNullOrEmpty(map?.Id) ? "?" : map.Id) + "|Flächen";

    /// <summary>
    /// Gives labels like "#3 Rocks". The stored timings are keyed by this label, so changing an
    /// area's index or name loses its recorded time.
    /// </summary>
    private static string AreaLabel(int index, ScatterSpec spec) => "#" + index.ToString(CultureInfo.InvariantCulture) + " " + spec?.Name;

    /// <summary>Rechenanteil einer Fläche im Balken: gespeicherte Zeit, sonst ein Sockel plus ein Anteil
    /// je Gegenstand, für Oberflächen-Spawner dreifach.</summary>
    private static float AreaWeight(string key, int index, ScatterSpec spec, PropSpawner spawner)
    {
        // Estimate used when no time is stored. For a count of 100 it gives 20 + 0.25·100 = 45, or
        // 95 for a surface spawner. A negative count gives 20.
        float fallback = 20f + 0.25f * Mathf.Max(0, spec?.Count ?? 0) * (spawner is ForgeSurfaceSpawner ? 3f : 1f);
        var stored = LoadTimes.WeightOf(key, AreaLabel(index, spec), fallback);
        // NaN or infinite stored values fall back to the estimate; all others are raised to at
        // least 1.
        return float.IsNaN(stored) || float.IsInfinity(stored) ? fallback : Mathf.Max(1f, stored);
    }

    /// <summary>Ob das Abbild alle Streuflächen vollständig wiedergeben kann.</summary>
    internal static bool PredictFullReplay(PeakMap map, Transform root, ScatterCacheSession cache, out string why)
        => PredictFullReplay(map, root, cache, out why, out _);

    /// <summary>Dasselbe, mit der Zahl der Flächen.</summary>
    internal static bool PredictFullReplay(PeakMap map, Transform root, ScatterCacheSession cache,
        out string why, out int areas)
    {
        // This reason and 0 areas are what the caller sees when map, root or cache is missing.
        why = "kein Platzierungs-Cache";
        areas = 0;
        if (map == null || root == null || cache == null) return false;
        var work = CollectWork(map, root);
        areas = work.Count;
        // The cache decides from the same ordered list of areas that a scatter run would use.
        return cache.PredictFullReplay(work.Select(w => (w.Spawner, w.Spec)), out why);
    }

    /// <summary>Die Streubereiche des Wurzelknotens, in Reihenfolge, dazu die Ebene des Eintrags.</summary>
    private static List<(int Order, int Index, int Component, PropSpawner Spawner, ScatterSpec Spec)>
        CollectWork(PeakMap map, Transform root, string group = null, int aboveLayer = int.MinValue)
    {
        var work = new List<(int Order, int Index, int Component, PropSpawner Spawner, ScatterSpec Spec)>();
        // Counts areas in discovery order, used as the last tiebreaker of the sort.
        int order = 0;
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            if (tag.kind != ForgeTag.Kind.Scatter) continue;
            // Tags with an index outside the current scatter list are ignored.
            if (tag.index < 0 || tag.index >= map.Scatters.Count) continue;
            var spec = map.Scatters[tag.index];
            // Filters only when a group is given: the layer must be strictly above aboveLayer, and
            // the group must match exactly. A null group counts as "".
            if (group != null)
            {
                if (spec.Layer <= aboveLayer) continue;
                if (!string.Equals(spec.Group ?? "", group, StringComparison.Ordinal)) continue;
            }
            var spawner = tag.GetComponent<PropSpawner>();
            // Tags without a PropSpawner on the same object are skipped.
            if (spawner != null) work.Add((OrderOf(spec), tag.index, order++, spawner, spec));
        }
        // Sorted by order step, then map index, then discovery order, so the result is
        // deterministic.
        work.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order)
            : a.Index != b.Index ? a.Index.CompareTo(b.Index) : a.Component.CompareTo(b.Component));
        return work;
    }

    /// <summary>Reihenfolge einer Streufläche: die Ebene in Doppelschritten, im Schritt zuletzt die
    /// Fläche, deren Profile übergreifen. Flächen mit „rerolls“ streuen am Ende.</summary>
    internal static int OrderOf(ScatterSpec spec)
    {
        // Spans is true only when the area lists prefabs and their combined profile spans.
        bool spans = spec.Prefabs != null && spec.Prefabs.Length > 0
            && PlacementProfiles.ForAll(spec.Prefabs).Spans;
        // Layer 2 gives 4, or 5 when it spans, so a spanning area runs just before layer 3 (6).
        // Rerolls add 16777216 on top, which puts those areas after all others.
        return (spec.Rerolls ? RerollOrder : 0) + spec.Layer * 2 + (spans ? 1 : 0);
    }

    /// <summary>
    /// Streut nur die Ebenen über <paramref name="layer"/> in der Gruppe neu — der Rest bleibt.
    /// </summary>
    internal static int RerunScattersAbove(PeakMap map, Transform root, string group, int layer)
    {
        // Without a root or a group name, nothing is rerun.
        if (root == null || string.IsNullOrEmpty(group)) return 0;
        var work = CollectWork(map, root, group, layer);
        int ran = 0;
        int step = work.Count > 0 ? work[0].Order : 0;
        // Layer state is reset before and after, as in the full scatter run.
        ForgeScatterLayers.Reset();
        foreach (var entry in work)
        {
            if (entry.Order != step)
            {
                Physics.SyncTransforms();
                step = entry.Order;
            }
            ScatterBuilder.RunSeeded(entry.Spawner, entry.Spec);
            // Records each area as scattered by hand.
            ScatterCache.NoteManualScatter(map, entry.Index);
            ran++;
        }
        ForgeScatterLayers.Reset();
        if (ran > 0)
        {
            Physics.SyncTransforms();
            Plugin.Trace("[Forge] " + ran + " Fläche(n) über Ebene " + layer + " in „" + group + "“ neu gestreut – der Rest der Karte blieb unberührt.");
        }
        return ran;
    }

    internal static Transform FindRoot(MapHandler mapHandler)
    {
        // A null handler yields null instead of throwing.
        if (mapHandler == null) return null;
        // Uses the same parent choice as CreateRoot, so both find the same root.
        var parent = mapHandler.globalParent != null ? mapHandler.globalParent : mapHandler.transform;
        return parent.Find(RootName);
    }

    private static Transform CreateRoot(MapHandler mapHandler, BuildReport report)
    {
        var parent = mapHandler.globalParent != null ? mapHandler.globalParent : mapHandler.transform;
        // The build stops when no PropGrouper exists on the parent or any of its ancestors.
        if (parent.GetComponentInParent<PropGrouper>() == null)
        {
            report.Error("Über dem Zielknoten liegt kein PropGrouper — eigene Spawner würden die Generierung des Spiels zum Absturz bringen. Aufbau abgebrochen.");
            return null;
        }
        // Eine alte Wurzel abräumen; vernetzte Stücke über das Netz, damit auch die übrigen
        // Geräte sie entfernen.
        var stale = parent.Find(RootName);
        if (stale != null)
        {
            // Networked children go through DestroyPlaced first; the stale root is then destroyed
            // immediately.
            foreach (var pv in stale.GetComponentsInChildren<PhotonView>(true))
                if (pv != null && pv.InstantiationId != 0) DestroyPlaced(pv.gameObject);
            UnityEngine.Object.DestroyImmediate(stale.gameObject);
        }

        var go = new GameObject(RootName);
        // Passing false keeps the root's local transform instead of preserving its world position.
        go.transform.SetParent(parent, false);
        report.Info("Wurzelknoten 'LorviNex' unter '" + parent.name + "' angelegt.");
        return go.transform;
    }

    /// <summary>
    /// Schaltet alle „PSC_VolumeLight“-Bedingungen der Spawner stumm und gibt ihre Anzahl zurück.
    /// </summary>
    internal static int MuteVolumeLightConstraints()
    {
        // Constraints are matched by type name. Already muted ones are not counted, so an
        // immediate second call returns 0.
        int n = 0;
        // Inactive spawners are included.
        foreach (var spawner in UnityEngine.Object.FindObjectsByType<PropSpawner>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (spawner.constraints == null) continue;
            foreach (var c in spawner.constraints)
            {
                if (c == null || c.GetType().Name != "PSC_VolumeLight") continue;
                if (c.mute) continue;
                c.mute = true;
                n++;
            }
        }
        return n;
    }
}
