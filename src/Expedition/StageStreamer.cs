/*
 * Builds the stages of a long expedition in pieces. BeginBuild decides whether to stream, sets the
 * departure window that Skip checks, and clears the shared _window, _built and _unloaded sets, so
 * it must run before any other call for a new map. OnStage unloads stages that lie far behind and
 * queues the current and next stage on a single Runner. The Runner runs BuildStage coroutines one
 * at a time. Each BuildStage builds the stage content in one frame, then one scatter area per
 * frame, then the light volume patch, then the net views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;
using Object = UnityEngine.Object;
using Zorro.Core;

namespace LorviNex.Expedition;

/// <summary>
/// Lange Expeditionen bauen beim Abflug nur die ersten Etappen und die Startetappe; die übrigen
/// entstehen unterwegs, wenn man sich nähert, und weit zurückliegende werden wieder abgebaut.
///
/// Nachgeladen wird Etappe für Etappe: Gelände, Felsen, Objekte, Streuflächen und Gefahren,
/// danach Lichtvolumen und Netzhüllen.
///
/// Netzsicht: Netzobjekte ab Etappe 3 werden beim Abflug ausgenommen und erst zugewiesen,
/// wenn ihre Etappe steht.
/// </summary>
internal static class StageStreamer
{
    /// <summary>
    /// An entry that was never bound stays null; the pattern check in Wanted then does not veto
    /// streaming.
    /// </summary>
    static ConfigEntry<bool> _enabled;
    static ConfigEntry<int> _from;

    internal static void Bind(ConfigFile cfg)
    {
        _enabled = cfg.Bind("Expedition", "LazyLoad", true,
            "Lange Expeditionen laden Etappen unterwegs nach (P3) statt alle beim Abflug. Aus = immer alles beim Abflug bauen.");
        _from = cfg.Bind("Expedition", "LazyFromStages", 7,
            "Ab so vielen Etappen greift das Nachladen. Kürzere Expeditionen werden ganz beim Abflug gebaut (mit vollem Offenheitsfeld).");
    }

    /// <summary>
    /// Falls back to the same default of 7 when Bind has not run.
    /// </summary>
    internal static int FromStages => _from?.Value ?? 7;

    /// <summary>false = die Expedition wird im Ganzen beim Abflug gebaut.</summary>
    static bool Wanted(PeakMap map)
    {
        if (_enabled is { Value: false })
            return false;
        if (!ExpeditionRun.IsExpedition(map) || Editor.EditorMode.Active || Launch.LaunchPlan.FlightMode == "edit")
            return false;
        // With the default of 7, a 6-stage expedition is built whole at departure and a 7-stage
        // one is streamed.
        return map.Expedition.Stages.Count >= FromStages;
    }

    internal static bool Active { get; private set; }
    /// <summary>
    /// When streaming is off, every stage counts as built.
    /// </summary>
    internal static bool IsBuilt(int stage) => !Active || _built.Contains(stage);
    internal static bool Busy => _runner != null && _runner.Busy;

    /// <summary>Welches Lager gerade aufgebaut wird; -1 = keines. Für die Brücke.</summary>
    internal static int BuildingStage => _runner != null ? _runner.Stage : -1;

    /// <summary>Vor dem Abflugsbau: entscheidet, ob gestaffelt wird, und legt das Fenster der beim Abflug gebauten Etappen fest.</summary>
    internal static void BeginBuild(PeakMap map)
    {
        // The sets are static and outlive a map, so they are emptied before Active is decided.
        // Exclude is reset before the early return, so a map that is built whole excludes no net
        // objects.
        _window.Clear();
        _built.Clear();
        _unloaded.Clear();
        Active = Wanted(map);
        NetViews.Exclude = null;
        if (!Active)
            return;
        // Beim Abflug entstehen die ersten beiden Etappen sowie die Startetappe und die darauf folgende;
        // alles weitere baut der Nachlader unterwegs.
        int n = map.Expedition.Stages.Count;
        // Example: n = 10, StartStage 4, RoomStageNow 2 gives cur 4 and the window {0, 1, 4, 5}.
        // With cur 9, cur + 1 = 10 fails the k < n check, so only {0, 1, 9} is used.
        int cur = Mathf.Clamp(Mathf.Max(map.Expedition.StartStage, ExpeditionRun.RoomStageNow()), 0, n - 1);
        foreach (int k in new[] { 0, 1, cur, cur + 1 })
            if (k >= 0 && k < n) { _window.Add(k); _built.Add(k); }
        // This also catches window stages from index 2 up. Their net views are handed out later by
        // AfterInit.
        NetViews.Exclude = v => StageOffsets.StageOf(RuntimeGenerator.ActiveMap, v.transform) >= 2;
        Plugin.Log.LogInfo($"[Forge/Expedition] Lazy Load: {n} Etappen, beim Abflug gebaut: " +
            $"{string.Join(", ", _window.OrderBy(k => k).Select(k => k + 1))}; " +
            $"weitere Etappen entstehen unterwegs im Nebel.");
    }

    /// <summary>Ein Bauruf überspringt einen Lagerabschnitt, der nicht im Abflugfenster liegt.</summary>
    internal static bool Skip(int stage) => Active && stage >= 0 && !_window.Contains(stage);

    /// <summary>
    /// Nach dem Abflugsbau: den dabei gebauten Etappen ab der dritten ihre Netzhüllen zuweisen.
    /// </summary>
    internal static void AfterInit(Transform root)
    {
        // Does nothing when not streaming or when there is no root.
        if (!Active || root == null) return;
        var map = RuntimeGenerator.ActiveMap;
        // Stages are assigned in ascending order. Stages 0 and 1 were never excluded, so they are
        // left out here.
        foreach (int k in _built.Where(k => k >= 2).OrderBy(k => k))
            NetViews.AssignStage(root, k, TopsOf(map, root, k));
    }

    /// <summary>
    /// Der Lagerabschnitt hat gewechselt: die aktuelle und die nächste Etappe bauen, weit Zurückliegendes abbauen.
    /// </summary>
    internal static void OnStage(int current)
    {
        if (!Active)
            return;
        var map = RuntimeGenerator.ActiveMap;
        if (map?.Expedition == null)
            return;
        // The runner is created on the first stage change. Its OnDestroy clears _runner, so a
        // destroyed runner is recreated here.
        if (_runner == null)
            _runner = new GameObject("LorviNex_StageStreamer").AddComponent<Runner>();

        // Abgebaut wird, was mindestens zwei Etappen hinter der aktuellen liegt (die ersten beiden bleiben).
        for (int k = 0; k <= current - 2; k++)
            if (k >= 2 && _built.Contains(k) && !_unloaded.Contains(k))
                Unload(map, k);

        // Example: current = 5 unloads stages 2 and 3 if they are built and not yet unloaded, then
        // queues stages 5 and 6. Unload leaves a stage in _built, so an unloaded stage is not
        // queued again by this check.
        foreach (int k in new[] { current, current + 1 })
            if (k < map.Expedition.Stages.Count && !_built.Contains(k))
                _runner.Enqueue(k);
    }

    static IEnumerator BuildStage(int k)
    {
        var map = RuntimeGenerator.ActiveMap;
        var handler = Singleton<MapHandler>.Instance;
        var root = handler != null ? MapBuilder.FindRoot(handler) : null;
        // Also ends at once when the stage finished building after it was queued.
        if (map == null || root == null || _built.Contains(k))
            yield break;
        var watch = System.Diagnostics.Stopwatch.StartNew();

        var report = new BuildReport();
        var tops = new List<GameObject>();

        // Der Inhalt der Etappe entsteht in einem Bild; der Zufallsstand wird danach wiederhergestellt.
        var state = UnityEngine.Random.state;
        long contentMs;
        // On an exception the warning is logged and the coroutine ends before k enters _built, so
        // a later OnStage can queue it again. The finally block restores the random state in
        // either case.
        try
        {
            for (int i = 0; i < map.Terrain.Count; i++)
                if (map.Terrain[i].Segment == k)
                    Add(tops, MapBuilder.BuildTerrain(map, i, root, report));
            // The terrain cut runs only when at least one rock of this stage was built.
            var cut = false;
            for (int i = 0; i < (map.Rocks?.Count ?? 0); i++)
                if (map.Rocks[i].Segment == k)
                {
                    Add(tops, MapBuilder.BuildRock(map, i, root, report));
                    cut = true;
                }
            if (cut)
                TerrainCut.ApplyAll(map, root);
            // Lets physics queries during ground snapping see the terrain and rocks placed just
            // before.
            Physics.SyncTransforms();
            // Keyed by prop index, holding only props whose spec asks to snap to the ground.
            var toSnap = new Dictionary<int, GameObject>();
            for (int i = 0; i < map.Props.Count; i++)
                if (map.Props[i].Segment == k)
                {
                    var go = MapBuilder.BuildProp(map, i, root, report, null, true);
                    Add(tops, go);
                    if (go != null && map.Props[i].SnapToGround)
                        toSnap[i] = go;
                }
            if (toSnap.Count > 0)
                GroundSnap.Settle(map, root, toSnap, report, true);
            // Replaces the list of returned objects with every top-level tagged entry whose stage
            // is k.
            tops = TopsOf(map, root, k).ToList();
            for (int i = 0; i < map.Scatters.Count; i++)
                if (map.Scatters[i].Segment == k)
                    Add(tops, MapBuilder.BuildScatter(map, i, root, report));
            Physics.SyncTransforms();
            for (int i = 0; i < map.Hazards.Count; i++)
            {
                var h = map.Hazards[i];
                // Walls are picked by ActiveIn; every other hazard is picked by Segment.
                if ((h.Type == "wall" ? h.ActiveIn : h.Segment) == k)
                    Add(tops, MapBuilder.BuildHazard(map, i, root, report));
            }
            ForgeUnits.Sync(map, root, report);
            // Collected again because ForgeUnits.Sync and the hazards may have added entries, and
            // ApplyLate needs the full list.
            tops = TopsOf(map, root, k).ToList();
            StageOffsets.ApplyLate(map, k, tops, report);
            contentMs = watch.ElapsedMilliseconds;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Forge/Expedition] Etappe {k + 1}: Aufbau abgebrochen – {ex.Message}");
            yield break;
        }
        finally
        {
            UnityEngine.Random.state = state;
        }
        // Marked built only after the content phase succeeded. The following yield ends the single
        // frame that held the content build.
        _built.Add(k);
        ExpeditionRun.Refresh(k);
        yield return null;

        // Streu der Etappe: jede Fläche wird aus der Aufzeichnung abgespielt oder neu gesucht,
        // jeweils mit danach wiederhergestelltem Zufallsstand.
        var session = ScatterCache.Open(map, RuntimeGenerator.ActiveMapDir, root, ScatterCache.BuildMode());
        // Reihenfolge: Flächen nach Ebene, innerhalb einer Ebene nach Index.
        var areas = tops.Select(t => t != null ? t.GetComponent<ForgeTag>() : null)
            .Where(t => t != null && t.kind == ForgeTag.Kind.Scatter && t.index >= 0 && t.index < map.Scatters.Count)
            .OrderBy(t => map.Scatters[t.index].Layer).ThenBy(t => t.index).ToList();
        var replayed = 0; var searched = 0;
        foreach (var tag in areas)
        {
            var sp = tag.GetComponent<PropSpawner>();
            var spec = map.Scatters[tag.index];
            if (sp == null)
                continue;
            // Each area gets its own saved state, so one area's draws do not shift the next area's
            // results.
            var seedState = UnityEngine.Random.state;
            try
            {
                // Replay is tried only when a cache session exists. On a failed replay, or with no
                // session, the area is searched fresh and counted as searched.
                if (session != null && session.TryReplay(sp, spec, tag.index))
                    replayed++;
                else
                {
                    Physics.SyncTransforms(); // Geokörper, Objekte und Fundament liegen eben erst an
                    ScatterBuilder.RunSeeded(sp, spec, session, tag.index);
                    searched++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge/Expedition] Etappe {k + 1}: Fläche '{spec.Name}' – {ex.Message}");
            }
            finally
            {
                UnityEngine.Random.state = seedState;
            }
            // A failing area is logged and skipped. The loop still moves to the next area in the
            // next frame.
            yield return null; // jede Fläche ein Bild
        }
        Physics.SyncTransforms();
        ForgeScatterLayers.Reset();
        // Lichtvolumen für den frischen Bergteil nachziehen
        string sky = null;
        // When no enabled, non-trigger collider is found, region is null. Both light steps are
        // then skipped, because sky stays null.
        var region = RegionOf(tops);
        if (region.HasValue)
            yield return LightVolumeBake.PatchSteps(region.Value, r => sky = r);
        if (sky != null) Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {k + 1}: {sky}");
        string paint = null;
        // region.Value is safe here, because sky is set only inside the patch that ran when region
        // had a value.
        if (sky != null)
            yield return LightVolumeExtender.PaintSteps(region.Value, LightVolumeExtender.FieldSampler(),
                r => paint = r);
        if (paint != null) Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {k + 1}: {paint}.");
        // Net views are handed out only after all content, scatter and light steps are done.
        NetViews.AssignStage(root, k, tops);
        ForgeStageVisibility.Ensure();
        VanillaStages.AfterBuilt();
        // contentMs covers only the one-frame content phase. The total also includes the frames
        // spent on scatter and light.
        Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {k + 1} nachgeladen: {tops.Count} Einträge in " +
            $"{contentMs} ms (ein Bild), {areas.Count} Flächen ({replayed} aus der Aufzeichnung, {searched} gesucht), " +
            $"gesamt {watch.ElapsedMilliseconds} ms" +
            (report.Errors.Count > 0 ? $", {report.Errors.Count} Fehler ({report.Errors[0]})" : "") + ".");
    }

    static void Add(List<GameObject> list, GameObject go)
    {
        if (go != null)
            list.Add(go);
    }

    /// <summary>Das vom neuen Bergteil eingenommene Gebiet, für die Lichtvolumen-Erweiterung (Bounds + Rand).</summary>
    static Bounds? RegionOf(List<GameObject> tops)
    {
        // Forms the union of the bounds of all enabled, non-trigger colliders under the given
        // entries. It returns null when there are none.
        Bounds? r = null;
        foreach (var top in tops)
        {
            if (top == null)
                continue;
            foreach (var col in top.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger || !col.enabled)
                    continue;
                if (r == null)
                    r = col.bounds;
                else
                {
                    var b = r.Value;
                    b.Encapsulate(col.bounds);
                    r = b;
                }
            }
        }
        if (r != null)
        {
            var b = r.Value;
            // Expand grows the size by 20 in total, 10 per side. For example, a box 100 units wide
            // becomes 120 wide.
            b.Expand(20f);
            r = b;
        }
        return r;
    }

    internal static IEnumerable<GameObject> TopsOf(PeakMap map, Transform root, int k)
    {
        // Passing true includes inactive entries, so hidden parts of a stage are found too.
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            // Nur oberste Einträge -- verschachtelte Markierungen gehören zu ihrem übergeordneten Eintrag.
            var up = tag.transform.parent;
            // A tag with another tag among its ancestors is skipped. Only its outermost tagged
            // entry is yielded.
            if (up != null && up.GetComponentInParent<ForgeTag>(true) != null)
                continue;
            if (StageOffsets.StageOf(map, tag) == k)
                yield return tag.gameObject;
        }
    }

    static void Unload(PeakMap map, int k)
    {
        var handler = Singleton<MapHandler>.Instance;
        var root = handler != null ? MapBuilder.FindRoot(handler) : null;
        if (root == null) return;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // The entries are collected into a list first, so destroying them does not disturb the
        // hierarchy walk.
        var items = TopsOf(map, root, k).ToList();
        // Object.Destroy takes effect at the end of the frame, so the entries still exist while
        // Unload finishes.
        foreach (var it in items)
            if (it != null)
                Object.Destroy(it);
        DebugFrames.Tag("xp.lazyAbbau");
        // The stage is recorded as unloaded but stays in _built.
        _unloaded.Add(k);
        ForgeStageVisibility.Ensure();
        Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {k + 1} abgebaut: {items.Count} Einträge ({watch.ElapsedMilliseconds} ms).");
    }

    /// <summary>Zustand für die Brücke (/stream).</summary>
    internal static JObject State() => new()
    {
        ["active"] = Active,
        ["from"] = FromStages,
        ["built"] = new JArray(_built.OrderBy(k => k).Select(k => k + 1)),
        ["unloaded"] = new JArray(_unloaded.OrderBy(k => k).Select(k => k + 1)),
        ["building"] = BuildingStage >= 0 ? BuildingStage + 1 : 0,
    };

    /// <summary>
    /// _window is fixed by BeginBuild. _built and _unloaded only grow until the next BeginBuild.
    /// </summary>
    static readonly HashSet<int> _window = new();
    static readonly HashSet<int> _built = new();
    static readonly HashSet<int> _unloaded = new();

    /// <summary>Baut Etappe für Etappe nacheinander im Hintergrund.</summary>
    sealed class Runner : MonoBehaviour
    {
        readonly Queue<int> _queue = new();
        /// <summary>
        /// Busy spans the whole Loop. Stage holds the index being built, or -1 between runs.
        /// </summary>
        internal bool Busy;
        internal int Stage = -1;

        internal void Enqueue(int k)
        {
            // Skips a stage that is already waiting or currently building. Stages that were
            // already built are filtered out later by BuildStage.
            if (_queue.Contains(k) || Stage == k)
                return;
            _queue.Enqueue(k);
            // StartCoroutine runs Loop up to its first yield, so Busy is already true when this
            // returns and a second call will not start a second loop.
            if (!Busy)
                StartCoroutine(Loop());
        }

        IEnumerator Loop()
        {
            Busy = true;
            while (_queue.Count > 0)
            {
                Stage = _queue.Dequeue();
                DebugFrames.Enter("xp.lazy");
                // Unity waits for the nested BuildStage to finish before taking the next stage, so
                // stages never build in parallel.
                yield return BuildStage(Stage);
                DebugFrames.Exit("xp.lazy");
            }
            Stage = -1;
            Busy = false;
        }

        void OnDestroy()
        {
            // Another runner may already have taken the static slot, so only the current one
            // clears it.
            if (_runner == this)
                _runner = null;
        }
    }

    /// <summary>
    /// Shared between OnStage, BuildingStage, Busy and the Runner's own OnDestroy.
    /// </summary>
    static Runner _runner;
}
