/*
 * Exposes three bridge commands for measuring NPC performance: frame-time sampling with a zombie
 * state census, toggling player invincibility, and building a NavMesh around a point with optional
 * path testing. Perf attaches a hidden FrameSampler that calls back once after the sampling
 * window, and that callback completes the job. Navmesh collects collider sources and builds either
 * synchronously or asynchronously; with async it polls through ForgeRunner until the build
 * finishes. Both build paths converge in Finish, which registers the data in the static _nav
 * handle.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build.Items;
using UnityEngine;
using UnityEngine.AI;

namespace LorviNex.Bridge;

/// Phase-0-Messung für ZOMBIES.md: Frame-Zeiten, Status, NavMesh-Build.
internal static class NpcSpikeBridge
{
    /// <summary>
    /// Handle of the last NavMesh added by this bridge, so that the next build removes it before
    /// adding a new one.
    /// </summary>
    static NavMeshDataInstance _nav;

    [BridgeMethod("npc.spike.perf")]
    static void Perf(JObject p, EditorBridge.Job job)
    {
        // Missing values default to 5 s, and the result is clamped to 1–30 s, so a request of 60
        // samples for 30 s.
        var seconds = Mathf.Clamp(p.Value<float?>("seconds") ?? 5f, 1f, 30f);
        var me = Character.localCharacter;
        var god = (p.Value<bool?>("god") ?? true) && me != null;
        // Remembers the prior flag so that the callback restores it instead of forcing it off.
        var wasInvincible = me != null && me.data.isInvincible;
        if (god)
        {
            me.data.isInvincible = true; // Tod nimmt dem Sampler das Objekt
        }
        // HideAndDontSave keeps the sampler out of the hierarchy and out of saved scenes while it
        // runs.
        var go = new GameObject("LorviNex_NpcPerf") { hideFlags = HideFlags.HideAndDontSave };
        var sampler = go.AddComponent<FrameSampler>();
        sampler.Seconds = seconds;
        sampler.Done = ms =>
        {
            if (god && me != null) me.data.isInvincible = wasInvincible;
            UnityEngine.Object.Destroy(go);
            var sorted = ms.OrderBy(x => x).ToArray();
            // p99 is read from the ascending sort at index floor(n·0.99), so 250 frames pick index
            // 247. Math.Min keeps the index inside the array.
            double avg = ms.Count > 0 ? ms.Average() : 0, p99 = sorted.Length > 0 ? sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.99))] : 0;
            var zombies = UnityEngine.Object.FindObjectsByType<MushroomZombie>(FindObjectsSortMode.None);
            job.Complete(new JObject
            {
                ["frames"] = ms.Count,
                ["avgFps"] = Math.Round(avg > 0 ? 1000.0 / avg : 0, 1),
                ["avgMs"] = Math.Round(avg, 2),
                ["low1Fps"] = Math.Round(p99 > 0 ? 1000.0 / p99 : 0, 1), // 99. Perzentil Frametime
                ["p99Ms"] = Math.Round(p99, 2),
                ["maxMs"] = Math.Round(sorted.Length > 0 ? sorted[^1] : 0, 2),
                ["zombies"] = zombies.Length,
                ["states"] = JObject.FromObject(zombies.GroupBy(z => z.currentState.ToString()).ToDictionary(g => g.Key, g => g.Count())),
                ["vsync"] = QualitySettings.vSyncCount,
                ["targetFps"] = Application.targetFrameRate,
            });
        };
    }

    [BridgeMethod("npc.spike.god")]
    static void God(JObject p, EditorBridge.Job job)
    {
        // Throws when no local character exists.
        var me = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        me.data.isInvincible = p.Value<bool?>("on") ?? true;
        job.Complete(new JObject { ["invincible"] = me.data.isInvincible, ["dead"] = me.data.dead });
    }

    [BridgeMethod("npc.spike.navmesh")]
    static void Navmesh(JObject p, EditorBridge.Job job)
    {
        var me = Character.localCharacter;
        // An explicit center wins, then the local character's center; with neither, the command
        // throws.
        var center = p["center"] != null ? V(p["center"]!) : me != null ? me.Center : throw new InvalidOperationException("center angeben.");
        var size = p["size"] != null ? V(p["size"]!) : new Vector3(200, 120, 200);
        var bounds = new Bounds(center, size);
        // The settings for agent type 0 are adjusted locally and passed into the build, with only
        // radius, slope and step overridable.
        var settings = NavMesh.GetSettingsByID(0);
        settings.agentRadius = p.Value<float?>("radius") ?? 0.4f;
        settings.agentHeight = 1.8f;
        settings.agentSlope = p.Value<float?>("slope") ?? 45;
        settings.agentClimb = p.Value<float?>("step") ?? 0.5f;

        var sw = Stopwatch.StartNew();
        var sources = new System.Collections.Generic.List<NavMeshBuildSource>();
        // Gathers only physics colliders on the terrainMapMask layers inside the bounds and tags
        // them with area 0.
        NavMeshBuilder.CollectSources(bounds, HelperFunctions.terrainMapMask, NavMeshCollectGeometry.PhysicsColliders, 0, new System.Collections.Generic.List<NavMeshBuildMarkup>(), sources);
        LorviNex.Npc.NpcManager.BoxUnreadable(sources);
        // Collection time is captured before the stopwatch is restarted for the build.
        var collectMs = sw.ElapsedMilliseconds;
        var kinds = sources.GroupBy(s => s.shape.ToString()).ToDictionary(g => g.Key, g => g.Count());

        if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
        // Only an explicit async=true takes the polling path. Otherwise the build blocks and the
        // job completes in this call, with frames reported as 0.
        if (p.Value<bool?>("async") != true)
        {
            sw.Restart();
            var nav = NavMeshBuilder.BuildNavMeshData(settings, sources, bounds, Vector3.zero, Quaternion.identity);
            job.Complete(Finish(nav, sw.ElapsedMilliseconds, 0));
            return;
        }
        var asyncData = new NavMeshData(settings.agentTypeID);
        sw.Restart();
        var op = NavMeshBuilder.UpdateNavMeshDataAsync(asyncData, settings, sources, bounds);
        var startFrame = Time.frameCount;
        // Poll runs on a later tick, rechecks every 0.02 s until the operation is done, then
        // reports the elapsed frames.
        ForgeRunner.After(0f, Poll);
        return;

        void Poll()
        {
            if (!op.isDone) { ForgeRunner.After(0.02f, Poll); return; }
            try { job.Complete(Finish(asyncData, sw.ElapsedMilliseconds, Time.frameCount - startFrame)); }
            catch (Exception e) { job.Fail(e.Message); }
        }

        // Registers the built data, then sums triangle areas from the triangulation NavMesh
        // returns for its loaded data.
        JObject Finish(NavMeshData data, long buildMs, int frames)
        {
            _nav = NavMesh.AddNavMeshData(data);
            var tri = NavMesh.CalculateTriangulation();
            double area = 0;
            // Each triangle contributes half the cross-product magnitude. For (0,0,0), (2,0,0) and
            // (0,0,2) the magnitude is 4, giving 2 m².
            for (int i = 0; i + 2 < tri.indices.Length; i += 3)
            {
                area += Vector3.Cross(tri.vertices[tri.indices[i + 1]] - tri.vertices[tri.indices[i]],
                    tri.vertices[tri.indices[i + 2]] - tri.vertices[tri.indices[i]]).magnitude / 2;
            }
            var result = new JObject
            {
                ["sources"] = sources.Count, ["shapes"] = JObject.FromObject(kinds),
                ["collectMs"] = collectMs, ["buildMs"] = buildMs, ["frames"] = frames,
                ["triangles"] = tri.indices.Length / 3, ["areaM2"] = Math.Round(area),
                ["bounds"] = new JObject { ["center"] = Vec(center), ["size"] = Vec(size) },
            };
            if (p["to"] != null)
            {
                var path = new NavMeshPath();
                var from = center; var to = V(p["to"]!);
                // Endpoints are snapped to the mesh within 5 m. When sampling finds nothing, the
                // raw point is kept.
                if (NavMesh.SamplePosition(from, out var fh, 5f, NavMesh.AllAreas)) from = fh.position;
                if (NavMesh.SamplePosition(to, out var th, 5f, NavMesh.AllAreas)) to = th.position;
                NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path);
                float len = 0;
                // Path length sums the corner-to-corner segments. With fewer than two corners it
                // stays 0.
                for (int i = 1; i < path.corners.Length; i++) len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                result["path"] = new JObject { ["status"] = path.status.ToString(), ["corners"] = path.corners.Length, ["length"] = Math.Round(len, 1), ["straight"] = Math.Round(Vector3.Distance(from, to), 1) };
            }
            return result;
        }
    }

    /// <summary>Sammelt Frametimes über eine feste Dauer.</summary>
    sealed class FrameSampler : MonoBehaviour
    {
        internal float Seconds;
        internal Action<System.Collections.Generic.List<double>> Done;
        readonly System.Collections.Generic.List<double> _ms = new();
        float _start = -1;

        void Update()
        {
            // The first Update only records the start time, so the delta of the frame that created
            // the sampler is excluded.
            if (_start < 0)
            {
                _start = Time.unscaledTime;
                return;
            }
            _ms.Add(Time.unscaledDeltaTime * 1000);
            if (Time.unscaledTime - _start >= Seconds && Done != null)
            {
                // Done is cleared before the call, so the callback fires once even though Update
                // can run again before the Destroy takes effect.
                var done = Done;
                Done = null;
                done(_ms);
            }
        }
    }

    static JArray Vec(Vector3 v) => new(Math.Round(v.x, 2), Math.Round(v.y, 2), Math.Round(v.z, 2));
    /// <summary>
    /// Expects a JSON array with at least three numeric entries read as x, y and z.
    /// </summary>
    static Vector3 V(JToken t) => new(t[0].Value<float>(), t[1].Value<float>(), t[2].Value<float>());
}
