/*
 * Measures what it costs to fill a scene with thousands of plain scenery prefabs in the
 * background. One probe object runs a coroutine that records baseline frame times, instantiates
 * prefabs under an inactive root in time-budgeted slices, and activates them chunk by chunk or all
 * at once. It then measures frame times while they are active and can destroy them again. Progress
 * and figures go into one shared JObject behind Result, which callers can poll while the coroutine
 * keeps changing it. A second probe changes the main camera's far clip plane and records frame
 * times.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Expedition
{
    internal sealed class StreamProbe: MonoBehaviour
    {
        /// <summary>
        /// Tuning for one run: Count instances, spread over containers of Chunk children each and
        /// built in slices of at most about BudgetMs per frame. ActiveFrames frames are sampled
        /// after activation, and Keep leaves the built root in the scene.
        /// </summary>
        internal sealed class Settings
        {
            internal int Count = 4000;
            internal bool Keep;
            internal float BudgetMs = 3f;
            internal Vector3 Center = new Vector3(0f, 400f, 2500f);
            internal Vector2 Area = new Vector2(350f, 600f);
            internal bool StepActivate = true;
            internal int Chunk = 100;
            internal int ActiveFrames = 180;
            internal int Seed = 1;
        }

        /// <summary>
        /// The running probe, non-null from Start until Run exits on either of its two paths; Start
        /// refuses a second run while it is set, and RunFarClip never sets it.
        /// </summary>
        private static StreamProbe _i;
        private static JObject _result = new JObject { ["state"] = "idle" };
        internal static JObject Result { get { return _result; } }
        internal static bool Busy { get { return _i != null; } }

        private Transform _root;

        /// <summary>
        /// Clear runs first so a root kept by an earlier run is scheduled for destruction before
        /// the new probe builds its own.
        /// </summary>
        internal static void Start(Settings s)
        {
            if (_i != null)
            {
                throw new InvalidOperationException("Messung läuft schon.");
            }
            Clear();
            _i = new GameObject("LorviNex_StreamProbe").AddComponent<StreamProbe>();
            _result = new JObject { ["state"] = "starting" };
            _i.StartCoroutine(_i.Run(s));
        }

        /// <summary>
        /// Returns 1 if a root was found and destroyed, otherwise 0. GameObject.Find only returns
        /// active objects, so a root that is still inactive during a build is not found.
        /// </summary>
        internal static int Clear()
        {
            var g = GameObject.Find("LorviNex_StreamProbeRoot");
            if (g == null)
            {
                return 0;
            }
            Destroy(g);
            return 1;
        }

        // die Bausteine ohne Netz und ohne Events: genau was die Kulisse von selbst instanziiert --
        // nichts wird "gemacht", also auch nichts doppelt gehostet
        private static List<GameObject> Pool(int seed)
        {
            var cat = new HashSet<string> { "Felsen", "Bäume & Stämme", "Pflanzen & Büsche", "Felsformationen" };
            var pool = new List<GameObject>();
            // Ordinal sorting fixes the pool order, so the same seed picks the same prefabs
            // whatever order the catalog enumerates in.
            foreach (var name in PrefabCatalog.Names.OrderBy(n => n, StringComparer.Ordinal))
            {
                if (name.Contains(":"))
                {
                    continue;
                }
                if (!cat.Contains(PrefabCategories.Of(name)))
                {
                    continue;
                }
                GameObject g;
                if (!PrefabCatalog.TryGet(name, out g) || g == null)
                {
                    continue;
                }
                // Prefabs carrying a PhotonView or an Item anywhere below them, inactive children
                // included, are left out of the pool.
                if (g.GetComponentInChildren<PhotonView>(true) != null || g.GetComponentInChildren<Item>(true) != null)
                {
                    continue;
                }
                pool.Add(g);
            }
            return pool;
        }

        /// <summary>
        /// Summarises frame times in milliseconds. The 95th percentile index is floor(n * 0.95):
        /// for 90 samples that is 85, and for 1 sample it is 0, so it stays in range for any
        /// non-empty list. over33 counts frames slower than about 30 fps and over50 frames slower
        /// than 20 fps.
        /// </summary>
        private static JObject Frames(List<float> ms)
        {
            if (ms.Count == 0)
            {
                return new JObject { ["n"] = 0 };
            }
            var s = ms.OrderBy(x => x).ToList();
            return new JObject
            {
                ["n"] = ms.Count,
                ["avgMs"] = Math.Round(ms.Average(), 2),
                ["p95Ms"] = Math.Round(s[(int)(s.Count * 0.95f)], 2),
                ["maxMs"] = Math.Round(s[s.Count - 1], 2),
                ["over33"] = ms.Count(x => x > 33.4f),
                ["over50"] = ms.Count(x => x > 50f)
            };
        }

        /// <summary>
        /// Each sample is taken after yielding, so it is the duration of the frame that just
        /// finished.
        /// </summary>
        private IEnumerator MeasureFrames(int n, List<float> into)
        {
            for (var k = 0; k < n; k++)
            {
                yield return null;
                into.Add(Time.unscaledDeltaTime * 1000f);
            }
        }

        private IEnumerator Run(Settings s)
        {
            var log = new JObject
            {
                ["state"] = "baseline", ["count"] = s.Count, ["budgetMs"] = s.BudgetMs,
                ["stepActivate"] = s.StepActivate, ["chunk"] = s.Chunk
            };
            // From here on, Result points at this object, so every later write to log is visible
            // to pollers at once.
            _result = log;

            var pool = Pool(s.Seed);
            log["pool"] = pool.Count;
            if (pool.Count == 0)
            {
                log["state"] = "error";
                log["error"] = "Keine Bausteine im Katalog.";
                Destroy(gameObject);
                _i = null;
                yield break;
            }

            var baseline = new List<float>();
            // Unity runs the nested enumerator to completion before continuing, giving 90 frames
            // of baseline before anything is built.
            yield return MeasureFrames(90, baseline);
            log["baseline"] = Frames(baseline);

            var memBefore = GC.GetTotalMemory(false);
            log["state"] = "building";
            var rootGo = new GameObject("LorviNex_StreamProbeRoot");
            // Instances made under an inactive root stay inactive in the hierarchy, so their
            // activation cost is deferred to the activating phase and measured there.
            rootGo.SetActive(false);
            _root = rootGo.transform;
            var rng = new System.Random(s.Seed);
            var chunks = new List<GameObject>();
            var sliceMs = new List<float>();
            var buildFrames = new List<float>();

            var total = Stopwatch.StartNew();
            var made = 0;
            var frames = 0;
            Transform chunk = null;
            var perPrefabCost = new Dictionary<string, double>();
            while (made < s.Count)
            {
                var sw = Stopwatch.StartNew();
                // Each outer pass is one frame: prefabs are instantiated until the stopwatch
                // passes the budget, so a single slow Instantiate can push a slice beyond
                // BudgetMs.
                while (made < s.Count && sw.Elapsed.TotalMilliseconds < s.BudgetMs)
                {
                    // A new container starts when none exists yet or the current one holds Chunk
                    // children; with 4000 instances and Chunk 100 this yields 40 chunks.
                    if (chunk == null || chunk.childCount >= s.Chunk)
                    {
                        var c = new GameObject("Chunk " + chunks.Count);
                        c.transform.SetParent(_root, false);
                        chunks.Add(c);
                        chunk = c.transform;
                    }
                    var proto = pool[rng.Next(pool.Count)];
                    // Offsets are centred on Center. With the defaults, x spans -175..175, y spans
                    // 380..420 and z spans 2200..2800, and only the yaw is randomised.
                    var pos = s.Center + new Vector3(
                        ((float)rng.NextDouble() - 0.5f) * s.Area.x,
                        ((float)rng.NextDouble() - 0.5f) * 40f,
                        ((float)rng.NextDouble() - 0.5f) * s.Area.y);
                    var rot = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                    var t0 = sw.Elapsed.TotalMilliseconds;
                    Instantiate(proto, pos, rot, chunk);
                    var dt = sw.Elapsed.TotalMilliseconds - t0;
                    double old;
                    // A missing name leaves old at 0, so the first sample is stored as is;
                    // afterwards each prefab keeps only its slowest single Instantiate.
                    perPrefabCost.TryGetValue(proto.name, out old);
                    perPrefabCost[proto.name] = Math.Max(old, dt);
                    made++;
                }
                // Slice time is the CPU time spent building inside the frame, while buildFrames
                // below holds the whole frame's duration.
                sliceMs.Add((float)sw.Elapsed.TotalMilliseconds);
                frames++;
                log["made"] = made;
                yield return null;
                buildFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            total.Stop();
            // Counts every transform under the root, minus the root itself and the chunk
            // containers. perInstanceUs divides the summed slice time (ms times 1000, so
            // microseconds) by the number made.
            var goCount = _root.GetComponentsInChildren<Transform>(true).Length - 1 - chunks.Count;
            log["build"] = new JObject
            {
                ["seconds"] = Math.Round(total.Elapsed.TotalSeconds, 2),
                ["frames"] = frames,
                ["instances"] = made,
                ["gameObjects"] = goCount,
                ["sliceAvgMs"] = Math.Round(sliceMs.Average(), 2),
                ["sliceMaxMs"] = Math.Round(sliceMs.Max(), 2),
                ["perInstanceUs"] = Math.Round(sliceMs.Sum() * 1000.0 / made, 1),
                ["frames_"] = Frames(buildFrames),
                ["slowestPrefabs"] = new JArray(perPrefabCost.OrderByDescending(kv => kv.Value)
                    .Take(5).Select(kv => string.Format("{0} {1:0.00} ms", kv.Key, kv.Value)))
            };

            log["state"] = "activating";
            var act = new JObject();
            var actFrames = new List<float>();
            if (s.StepActivate)
            {
                // Chunks are switched off first so activating the root only enables the empty
                // containers; each chunk is then enabled in its own frame and timed separately.
                foreach (var c in chunks)
                {
                    c.SetActive(false);
                }
                var sw = Stopwatch.StartNew();
                rootGo.SetActive(true);
                act["rootMs"] = Math.Round(sw.Elapsed.TotalMilliseconds, 2);
                var steps = new List<float>();
                var all = Stopwatch.StartNew();
                foreach (var c in chunks)
                {
                    sw.Restart();
                    c.SetActive(true);
                    steps.Add((float)sw.Elapsed.TotalMilliseconds);
                    yield return null;
                    actFrames.Add(Time.unscaledDeltaTime * 1000f);
                }
                act["mode"] = "stufen";
                act["seconds"] = Math.Round(all.Elapsed.TotalSeconds, 2);
                act["stepAvgMs"] = Math.Round(steps.Average(), 2);
                act["stepMaxMs"] = Math.Round(steps.Max(), 2);
                act["stepSumMs"] = Math.Round(steps.Sum(), 1);
            }
            else
            {
                var sw = Stopwatch.StartNew();
                // Everything is enabled in one call, so ms holds the whole activation cost and the
                // single frame that follows shows its impact.
                rootGo.SetActive(true);
                act["mode"] = "auf einmal";
                act["ms"] = Math.Round(sw.Elapsed.TotalMilliseconds, 1);
                yield return null;
                actFrames.Add(Time.unscaledDeltaTime * 1000f);
            }
            act["frames"] = Frames(actFrames);
            log["activate"] = act;

            log["state"] = "running";
            var run = new List<float>();
            yield return MeasureFrames(s.ActiveFrames, run);
            log["active"] = Frames(run);
            // GC.GetTotalMemory covers only the managed heap, so native memory of the instantiated
            // objects is not part of this delta.
            log["memDeltaMB"] = Math.Round((GC.GetTotalMemory(false) - memBefore) / (1024.0 * 1024.0), 1);

            if (!s.Keep)
            {
                log["state"] = "unloading";
                var all = Stopwatch.StartNew();
                var steps = new List<float>();
                foreach (var c in chunks)
                {
                    // Destroy takes effect at the end of the frame, so the duration of the frame
                    // after each yield contains that chunk's teardown.
                    Destroy(c);
                    yield return null;
                    steps.Add(Time.unscaledDeltaTime * 1000f);
                }
                Destroy(rootGo);
                yield return null;
                log["unload"] = new JObject
                {
                    ["seconds"] = Math.Round(all.Elapsed.TotalSeconds, 2),
                    ["frames"] = Frames(steps)
                };
            }
            log["state"] = s.Keep ? "done (behalten)" : "done";
            Plugin.Log.LogInfo("[Forge/Expedition] Messsonde Hintergrund-Aufbau: "
                + log.ToString(Formatting.None));
            // The probe object removes itself and releases the busy flag; with Keep the built root
            // stays and is removed by a later Clear.
            Destroy(gameObject);
            _i = null;
        }

        // ---- Weitsicht für die Beurteilung weit entfernter LODs ---------------------------------

        internal static IEnumerator FarClip(float far, int n, JObject into)
        {
            // Without a main camera, before and far are reported as -1 and frames are still
            // measured. A far value of zero or less leaves the plane unchanged.
            var cam = Camera.main;
            into["before"] = cam != null ? cam.farClipPlane : -1f;
            if (cam != null && far > 0f)
            {
                cam.farClipPlane = far;
            }
            // One frame is skipped so the first measured frame already renders with the new far
            // plane.
            yield return null;
            var frames = new List<float>();
            for (var k = 0; k < n; k++)
            {
                yield return null;
                frames.Add(Time.unscaledDeltaTime * 1000f);
            }
            into["far"] = cam != null ? cam.farClipPlane : -1f;
            into["frames"] = Frames(frames);
            into["state"] = "done";
        }

        /// <summary>
        /// Result is replaced by a wrapper whose farclip entry the coroutine fills in, ending with
        /// state done there.
        /// </summary>
        internal static void RunFarClip(float far, int n)
        {
            var p = new GameObject("LorviNex_FarClipProbe").AddComponent<StreamProbe>();
            var r = new JObject { ["state"] = "measuring" };
            _result = new JObject { ["farclip"] = r, ["state"] = "farclip" };
            p.StartCoroutine(p.FarClipThenDie(far, n, r));
        }

        /// <summary>
        /// Destroys the temporary probe object once the far-clip measurement has finished.
        /// </summary>
        private IEnumerator FarClipThenDie(float far, int n, JObject r)
        {
            yield return FarClip(far, n, r);
            Destroy(gameObject);
        }
    }
}
