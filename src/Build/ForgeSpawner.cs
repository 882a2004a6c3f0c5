using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak.Island;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build;

// The spawner that places props: PropSpawner retries until it has spawned its `amount` –
// but if the area runs out of room (colliders, masks/constraints forbid areas), the retry
// loop ran forever. So patience is counted in *evaluations*, spawning resets it, and when
// patience runs out we actually STOP, not just spawn fewer.
public class ForgeSpawner : PropSpawner
{
    internal const int ProbeCost = 4;      // weight of one overlap check: free tries cost little
    int _seen = -1, _idle, _cost, _probes;
    bool _pulled;
    int _pulledIdle, _pulledProbes;
    int _attempts, _hits;
    internal bool StableAttempts;
    internal int RunSeed;
    internal ScatterReplay Replay;
    internal bool RunComplete;
    internal int DirtySeq;
    internal static int Patience = 8000;

    public override void Clear()           // the clear button: fresh patience + counters
    {
        base.Clear();
        _idle = _cost = _probes = 0;
        _seen = -1;
        _pulled = false;
        _pulledIdle = _pulledProbes = 0;
        // a fresh attempt history per fill
        _attempts = _hits = _consecutive = _blocks = _probesTotal = 0;
        _lastHitAttempt = _blocksBeforeLastHit = _lastHitBlockStart = 0;
        _finished = false;
        _hitAttempts.Clear();
        _probeAttempts.Clear();
        _pulledAtAttempt = 0;
        RunComplete = false;
        DirtySeq = 0;
        _shapesReady = false;
        _shapes.Clear();
        Build.ForgeScatterLayers.Reset();
    }

    // attempt history: one entry per attempt that produced a hit
    readonly List<int> _hitAttempts = new();
    // overlap checks by the attempt they were made for
    readonly Dictionary<int, int> _probeAttempts = new();
    // mask shapes that can reject a point before the raycast; empty when not applicable
    readonly List<PropSpawnerConstraint> _shapes = new();
    internal Dictionary<int, int> ProbeAttempts => _probeAttempts;
    internal int HitAttempt(int child) { FinishCounting(); return child < 0 || child >= _hitAttempts.Count ? 0 : _hitAttempts[child]; }
    internal int HitCount { get { FinishCounting(); return _hitAttempts.Count; } }
    int _pulledAtAttempt;
    internal int PulledAtAttempt => _pulledAtAttempt;

    // Per-attempt seed: the run seed, the attempt number and a salt, finished with the
    // xorshift-multiply finalizer so consecutive attempt numbers give unrelated states.
    internal static int AttemptSeed(int seed, int attempt, int salt = 0)
    {
        // The three inputs are mixed with distinct odd constants so swapping seed and attempt
        // gives a different hash.
        ulong h = (uint)seed * 0x9E3779B97F4A7C15UL ^ (uint)attempt * 0xC2B2AE3D27D4EB4FUL
                ^ (uint)salt * 0x165667B19E3779F9UL;
        ulong z = (h ^ (h >> 33)) * 0xFF51AFD7ED558CCDUL;
        z = (z ^ (z >> 33)) * 0xC4CEB9FE1A85EC53UL;
        // Only the low 32 bits are kept; the cast truncates and may be negative.
        return unchecked((int)(z ^ (z >> 33)));
    }

    internal Dictionary<GameObject, SpawnData> SpawnDataMap => AllSpawnData;

    // JUST the patience tick, for ScatterReplay
    internal bool ReplayTick() => OutOfPatience();
    internal bool Pulled => _pulled;
    internal int PulledAfter => _pulledIdle;
    internal int PulledProbes => _pulledProbes;
    internal int Attempts => _attempts;

    internal int LastHitAttempt => _lastHitAttempt;
    internal int BlocksBeforeLastHit => _blocksBeforeLastHit;
    internal int ProbesRejected => _probesTotal;

    protected bool OutOfPatience()
    {
        // every spawn attempt passes through here, so the connection is kept alive
        // even while this fill is still running
        NetKeepAlive.Tick();
        int n = transform.childCount;
        // the attempt that produced `_seen` hit iff the count changed after it
        if (_attempts > 0) Account(n != _seen);

        _attempts++;
        // Reseeding from the run seed and attempt number gives each attempt the same random stream
        // on every run, whatever earlier attempts consumed.
        if (StableAttempts) UnityEngine.Random.InitState(AttemptSeed(RunSeed, _attempts));

        // Once pulled, every later call stops the fill, even if a child appears after that.
        if (_pulled) return true;

        // A changed child count means the last attempt spawned something, so patience starts over.
        if (n != _seen) { _seen = n; _idle = _cost = _probes = 0; return false; }
        _idle++;
        _cost++;
        // Either limit ends the fill: idle counts plain attempts, cost also adds ProbeCost per
        // rejected overlap check, so 2000 rejected probes alone use up a patience of 8000.
        if (_idle <= Patience && _cost <= Patience) return false;

        _pulled = true;
        _pulledAtAttempt = _attempts;
        _pulledIdle = _idle;
        _pulledProbes = _probes;
        return true;
    }

    // A rejected overlap check costs ProbeCost of patience.
    internal void NoteRejectedProbe()
    {
        _probeAttempts.TryGetValue(_attempts, out int a);
        _probeAttempts[_attempts] = a + 1;
        _cost += ProbeCost;
        _probes++;
        _probesTotal++;
    }

    protected void ResetPatience() { _idle = 0; _cost = 0; _probes = 0; }

    // ------------------------------------------------------------------ variance blocks
    // Accounting runs per attempt: an attempt that moved the count is a hit; runs of attempts
    // are counted in blocks of BlockSize.
    int _consecutive, _blocks;
    int _probesTotal, _lastHitAttempt, _blocksBeforeLastHit, _lastHitBlockStart;
    bool _finished;
    const int BlockSize = 1500;

    void Account(bool hit)
    {
        _consecutive++;
        if (hit)
        {
            _hits++;
            _hitAttempts.Add(_attempts);    // this attempt created the new child
            _lastHitAttempt = _attempts;
            _blocksBeforeLastHit = _blocks;
            // Records the attempt at which the run of attempts ending in this hit began.
            _lastHitBlockStart = _attempts - _consecutive;
            // A hit landing exactly on the block boundary still closes that block before the run
            // resets.
            if (_consecutive == BlockSize) _blocks++;
            _consecutive = 0;
        }
        else if (_consecutive == BlockSize) { _blocks++; _consecutive = 0; }
    }

    internal void FinishCounting()
    {
        // Runs once per fill; Clear resets the flag, and with no attempts there is nothing to
        // judge.
        if (_finished || _attempts == 0) return;
        _finished = true;
        Account(transform.childCount != _seen);
    }

    internal int SameResultCount(int wanted)
    {
        FinishCounting();
        if (_attempts == 0) return -1;                 // nothing counted
        // No hits: a wanted count above zero reports zero, otherwise -1.
        if (_hits == 0) return wanted > 0 ? 0 : -1;
        int done = _hits + _blocksBeforeLastHit;
        // Raises the result past each count whose attempt budget the last hit's run start already
        // reached: with one hit the budget is 5000, so a last hit whose run began at attempt 6000
        // counts one more.
        for (; done < wanted && _lastHitBlockStart >= MaxAttempts(done); done++) { }
        // -1 means the wanted count was reached; otherwise the count that stands.
        return done >= wanted ? -1 : done;
    }

    /// <summary>
    /// Attempt budget for a given count: 1500 per item, but never below 5000 and never above 50000,
    /// so count 2 gives 5000 and count 40 gives 50000.
    /// </summary>
    static int MaxAttempts(int count) => Mathf.Min(Mathf.Max(5000, BlockSize * count), 50000);

    // ------------------------------------------------------------------ shapes
    public override PropSpawner.SpawnData GetRandomPoint()
    {
        if (OutOfPatience()) return null;
        if (!_shapesReady) PrepareShapes();
        // A point that surely lies outside a mask is skipped before the raycast, saving its cost.
        if (_shapes.Count > 0 && SurelyMasked()) return null;
        return base.GetRandomPoint();
    }

    bool _shapesReady;
    Vector3 _origin, _right, _up;
    float _margin;
    const float ShapeMargin = 0.01f;                   // metres

    void PrepareShapes()
    {
        _shapesReady = true;
        _shapes.Clear();
        // Surface spawners keep their own raycast path, so no shapes are checked for them.
        if (this is ForgeSurfaceSpawner) return;       // vanilla scatter: its own raycast path
        if (!raycastPosition || rayNearCutoff != 0f
            || rayDirectionOffset.x != 0f || rayDirectionOffset.y != 0f || rayDirectionOffset.z != 0f) return;
        // The 2D test only holds for a plain ray with finite positive length and no offset;
        // otherwise the shape list stays empty.
        if (!(rayLength > 0f) || float.IsInfinity(rayLength) || constraints == null) return;
        foreach (var c in constraints)
        {
            // A null or unclassified constraint could reject anything, so the pre-check is dropped
            // entirely.
            if (c is null) { _shapes.Clear(); return; }
            if (c.mute) continue;
            if (ScatterBuilder.CostClass(c) < 0) { _shapes.Clear(); return; }
            if (c is not ForgePolygonMask and not PSC_CircleMask)
            {
                // Only flat sector masks are 2D; spherical ones are left to the normal path.
                if (c is not ForgeSectorMask sector || sector.spherical) continue;
            }
            _shapes.Add(c);
        }
        if (_shapes.Count == 0) return;
        var tr = transform;
        _origin = tr.position; _right = tr.right; _up = tr.up;
        // shapes are 2D in XZ: the ray's horizontal projection is the possible drift
        var n = tr.forward.normalized;
        float horizontal = Mathf.Sqrt(n.x * n.x + n.z * n.z) * rayLength;
        // If the ray can drift a metre or more sideways, the 2D test is too loose to use.
        if (!(horizontal < 1f)) { _shapes.Clear(); return; }
        // Worked margin: a vertical ray drifts 0, so the margin is 0.01 m plus a float tolerance
        // scaled by ray length.
        _margin = ShapeMargin + horizontal * 1.001f + 1e-5f * rayLength;
    }

    bool SurelyMasked()
    {
        // a point that is not rejected must not consume the random samples
        var saved = UnityEngine.Random.state;
        var p = _origin
            + _right * Mathf.Lerp(-area.x * 0.5f, area.x * 0.5f, UnityEngine.Random.value)
            + _up    * Mathf.Lerp(-area.y * 0.5f, area.y * 0.5f, UnityEngine.Random.value);
        float at = Mathf.Abs(p.x), az = Mathf.Abs(p.z);
        // The tolerance grows with the coordinates to cover float rounding far from the origin.
        float me = _margin + 1e-5f * (at + az);
        for (int i = 0; i < _shapes.Count; i++)
            if (Rejects(_shapes[i], p.x, p.z, me)) return true;
        UnityEngine.Random.state = saved;
        return false;
    }

    bool Rejects(PropSpawnerConstraint c, float x, float z, float margin)
    {
        if (c is ForgePolygonMask pm) return pm.SurelyRejects(x, z, margin);
        if (c is ForgeSectorMask fm) return fm.SurelyRejects(x, z, margin);
        if (c is not PSC_CircleMask cm) return false;
        double cx = _origin.x + cm.offset.x;
        double cz = _origin.z + cm.offset.z;
        double dx = x - cx, dz = z - cz;
        double dist = Math.Sqrt(dx * dx + dz * dz);
        double tol = margin + 4e-06 * (Math.Abs(x) + Math.Abs(z) + Math.Abs(cx) + Math.Abs(cz) + Math.Abs(cm.circleSize));
        // Inverted circles reject points inside, normal ones points outside, each only beyond the
        // tolerance.
        return cm.inverted ? dist <= cm.circleSize - tol : dist >= cm.circleSize + tol;
    }
}

internal static class ForgeSpawnerFill
{
    static readonly AccessTools.FieldRef<Spawner, bool> TriedToSpawn = AccessTools.FieldRefAccess<Spawner, bool>("_hasTriedToSpawn");
    internal static readonly AccessTools.FieldRef<MapHandler, bool> InitialDone = AccessTools.FieldRefAccess<MapHandler, bool>("hasSpawnedInitialSpawners");
    static readonly AccessTools.FieldRef<RavenPerch, bool> AmbiencePerch = AccessTools.FieldRefAccess<RavenPerch, bool>("isAmbiencePerch");
    static readonly HashSet<int> SingleTried = new();

    // After a rebuild: mark the new perches, then fill the new item spawners once (master only)
    internal static void FillNew(Transform root)
    {
        if (root == null) return;
        try
        {
            foreach (var perch in root.GetComponentsInChildren<RavenPerch>(true))
            {
                // Marking the perch as ambience is done on every client, before the master-only
                // check below.
                AmbiencePerch(perch) = true;
                if (perch.GetComponent<ForgeRavenCleanup>() == null)
                    perch.gameObject.AddComponent<ForgeRavenCleanup>().Perch = perch;
            }
            var handler = Singleton<MapHandler>.Instance;
            // Items spawn only on the master in a room, and only after the map's initial spawn, so
            // a rebuild never fills twice.
            if (handler == null || !InitialDone(handler) || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            int spawners = 0, items = 0;
            foreach (var spawner in root.GetComponentsInChildren<ISpawner>())
            {
                // Luggage is skipped here and in the tracking patch.
                if (spawner is Luggage) continue;
                var views = Fill(spawner);
                if (views != null)
                {
                    spawners++;
                    items += views.Count;
                }
            }
            if (spawners > 0)
                Plugin.Log.LogInfo($"[Forge] Spawner nach Neuaufbau gefüllt: {spawners} (Nester, Büsche …), {items} Gegenstände.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge] Spawner füllen: " + e.Message);
        }
    }

    internal static List<PhotonView> Fill(ISpawner spawner)
    {
        // Spawners already tried return null, so they are neither counted nor filled again.
        if (spawner is Spawner s)
            return s != null && !TriedToSpawn(s) ? s.TrySpawnItems() : null;
        if (spawner is SingleItemSpawner single)
            return single != null && !SingleTried.Contains(single.GetInstanceID()) ? single.TrySpawnItems() : null;
        if (spawner is null) return null;
        return spawner.TrySpawnItems();
    }

    static bool UnderForgeRoot(Transform t)
    {
        var root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        return root != null && t.IsChildOf(root);
    }

    [HarmonyPatch(typeof(Spawner), "TrySpawnItems")]
    internal static class TrackSpawned
    {
        [HarmonyPostfix]
        static void Postfix(Spawner __instance, List<PhotonView> __result)
        {
            if (__result == null || __result.Count == 0 || __instance is Luggage) return;
            if (!UnderForgeRoot(__instance.transform) && !LorviNex.Expedition.VanillaStages.IsTaken(__instance.transform)) return;
            (__instance.GetComponent<ForgeSpawnedItems>() ?? __instance.gameObject.AddComponent<ForgeSpawnedItems>()).Views.AddRange(__result);
        }
    }

    [HarmonyPatch(typeof(SingleItemSpawner), "TrySpawnItems")]
    internal static class TrackSingle
    {
        [HarmonyPostfix]
        static void Postfix(SingleItemSpawner __instance, List<PhotonView> __result)
        {
            if (__instance == null || !LorviNex.Net.ForgeSession.Active) return;
            // Marks the spawner as tried even when it produced nothing, so Fill never retries it.
            SingleTried.Add(__instance.GetInstanceID());
            if (__result == null || __result.Count == 0) return;
            if (!UnderForgeRoot(__instance.transform) && !LorviNex.Expedition.VanillaStages.IsTaken(__instance.transform)) return;
            (__instance.GetComponent<ForgeSpawnedItems>() ?? __instance.gameObject.AddComponent<ForgeSpawnedItems>()).Views.AddRange(__result);
        }
    }
}

// The items a spawner of a built part produced: hidden with the part, removed with it
internal sealed class ForgeSpawnedItems : MonoBehaviour
{
    internal readonly List<PhotonView> Views = new();
    readonly List<GameObject> _hidden = new();

    void OnDisable()
    {
        // During scene unload the items are left alone.
        if (!gameObject.scene.isLoaded) return;
        foreach (var view in Views)
        {
            if (view == null || !view.gameObject.activeSelf) continue;
            var item = view.GetComponent<Item>();
            // Only items still lying on the ground are hidden; held or carried ones stay with
            // their players.
            if (item == null || item.itemState == ItemState.Ground)
            {
                view.gameObject.SetActive(false);
                _hidden.Add(view.gameObject);
            }
        }
    }

    void OnEnable()
    {
        foreach (var go in _hidden)
            if (go != null) go.SetActive(true);
        _hidden.Clear();
    }

    void OnDestroy()
    {
        // Only the master removes networked items, and never while the scene unloads.
        if (!gameObject.scene.isLoaded || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        foreach (var view in Views)
        {
            if (view == null) continue;
            var item = view.GetComponent<Item>();
            if (item == null || item.itemState == ItemState.Ground)
            {
                try
                {
                    PhotonNetwork.Destroy(view);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Forge] Gegenstand eines Spawners entfernen: " + e.Message);
                }
            }
        }
    }
}

// Removes the raven perched on a nest when the nest is torn down
internal sealed class ForgeRavenCleanup : MonoBehaviour
{
    internal RavenPerch Perch;

    void OnDestroy()
    {
        // Perch is tested with `is null`, so a perch destroyed alongside still reaches the Unity
        // null check on the raven.
        if (!gameObject.scene.isLoaded || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Perch is null) return;
        var raven = Perch.PerchedRaven;
        if (raven == null) return;
        var view = raven.GetComponent<PhotonView>();
        try
        {
            // A raven without a PhotonView is only local and is destroyed directly.
            if (view != null) PhotonNetwork.Destroy(view);
            else Destroy(raven.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge] Raben eines abgerissenen Nests entfernen: " + e.Message);
        }
    }
}
