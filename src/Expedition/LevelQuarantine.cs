/*
 * Loads a numbered level scene additively and keeps it inert: Harmony prefixes stop Awake,
 * OnEnable, OnDisable and OnDestroy on behaviours of that scene, and they hold back its
 * scene-loaded and scene-unloaded notifications, while all of its roots are switched off.
 * LoadRoutine patches once, waits for the map bundle, sets _name and _qHandle so the prefixes
 * engage, then drives the async load and writes timings and memory figures into the shared Result
 * object. Take moves one subtree into the active scene and can call each script's Awake by
 * reflection. A snapshot of static Unity-object fields is restored a few frames later and again
 * when the taken objects are released. ReleaseRoutine and UnloadRoutine tear down taken roots,
 * bundles, the scene and unused assets; UnloadRoutine clears the suppression state. Snapshot,
 * Leaked, Holders and InstanceHolders are diagnostic scans that report what still references new,
 * copied or destroyed objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Photon.Pun;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;

namespace LorviNex.Expedition
{
    /// Stufe 4 – laden und stehen lassen. Die Karten-Szene wird additiv geladen,
    /// ihre Skripte erwachen dabei nicht: Awake/OnEnable/OnDisable/OnDestroy
    /// werden für Objekte dieser Szene übersprungen, die Wurzeln abgeschaltet.
    internal sealed class LevelQuarantine : MonoBehaviour
    {
        /// <summary>
        /// Single host component whose only job is to run this class's coroutines; Ensure creates
        /// it lazily.
        /// </summary>
        static LevelQuarantine _i;

        /// <summary>
        /// Returns the cached host while Unity still treats it as alive (its implicit bool turns
        /// false once it is destroyed). Otherwise it builds a new GameObject that survives scene
        /// loads and adds the component.
        /// </summary>
        static LevelQuarantine Ensure()
        {
            if (_i) return _i;
            var go = new GameObject("LorviNex_LevelQuarantine");
            DontDestroyOnLoad(go);
            return _i = go.AddComponent<LevelQuarantine>();
        }

        /// <summary>
        /// -1 while no quarantine scene is held; UnloadRoutine resets it to -1.
        /// </summary>
        static int _handle = -1;                       // aus dem Ergebnis
        /// <summary>
        /// While this is null, Skip and both scene prefixes let everything through. LoadRoutine
        /// sets it just before LoadSceneAsync, and UnloadRoutine clears it after the scene is gone.
        /// </summary>
        static string _name;                           // Szenenname – für die Unterdrückung
        /// <summary>
        /// Patching happens at most once per process; this flag stops PatchAll from running on
        /// later loads.
        /// </summary>
        static bool _patched;
        /// <summary>
        /// Shared status document read by IsLoaded, LoadedScene, Find, Take and the routines.
        /// LoadRoutine replaces the whole object on every load, so entries such as "released" or
        /// "unloadMs" from earlier runs disappear at that point.
        /// </summary>
        internal static JObject Result = new JObject { ["state"] = "idle" };
        /// <summary>
        /// Appended to by GuardRestoreLater and GuardRelease; nothing in this class ever clears it.
        /// </summary>
        internal static JArray GuardLog = new JArray();

        /// <summary>
        /// Statistics for the hook prefix. LoadRoutine resets them right before each scene load and
        /// reports them afterwards in milliseconds.
        /// </summary>
        static long _prefixCalls, _prefixTicks;
        /// <summary>
        /// Written only by LoadedPrefix. LoadRoutine sets it to default before loading, so if it is
        /// still invalid afterwards the load is treated as failed.
        /// </summary>
        static Scene _loaded;
        static double _deactivateMs;
        /// <summary>
        /// Stopwatch timestamp taken when LoadedPrefix finished switching roots off. LoadRoutine
        /// uses it to split the load into the time before and after the callback.
        /// </summary>
        static long _loadedAt;
        /// <summary>
        /// Handle read right after LoadSceneAsync. A value of 0 means it was not available, and
        /// Skip then falls back to comparing scene names.
        /// </summary>
        static int _qHandle;
        static long _skips;
        /// <summary>
        /// Instance ids of every object present when Snapshot ran; Leaked refuses to run until this
        /// is set.
        /// </summary>
        static HashSet<int> _snapshot;
        /// <summary>
        /// Static fields paired with the values they held just before Take woke any scripts.
        /// </summary>
        static List<(FieldInfo field, UnityEngine.Object value)> _guard;
        /// <summary>
        /// Generated copies keyed by closed generic method. A null value records a copy that
        /// failed, so the copy is not attempted again.
        /// </summary>
        static readonly Dictionary<MethodInfo, MethodInfo> _copies = new Dictionary<MethodInfo, MethodInfo>();

        /// <summary>
        /// Decides whether a behaviour belongs to the quarantined scene, using the exact handle
        /// when it is known and otherwise the scene name. Any exception while reading the scene
        /// counts as "do not skip". Every call adds its own elapsed ticks to _prefixTicks, so the
        /// cost of the check itself shows up as prefixMs.
        /// </summary>
        static bool Skip(MonoBehaviour b)
        {
            // With no level quarantined, or with an already destroyed behaviour, nothing is
            // suppressed.
            if (_name == null || !b) return false;
            long start = Stopwatch.GetTimestamp();
            bool skip;
            try
            {
                var scene = b.gameObject.scene;
                // With _qHandle 0 the name test matches any loaded scene called _name, not only
                // the one being loaded.
                skip = _qHandle != 0 ? (int)scene.handle == _qHandle : scene.name == _name;
            }
            catch { skip = false; }
            _prefixCalls++;
            if (skip) _skips++;
            _prefixTicks += Stopwatch.GetTimestamp() - start;
            return skip;
        }

        /// <summary>
        /// Used for non-generic hook methods and for generics that only take value-type arguments.
        /// Returning false makes Harmony skip the original hook for quarantined objects.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance) => !Skip(__instance);

        /// Für generische Typen mit geteiltem Code: der Präfix gilt für alle
        /// Instanziierungen, darum läuft das Original über eine Kopie je Typ.
        static bool SharedPrefix(MonoBehaviour __instance, MethodBase __originalMethod)
        {
            // Tests for a plain null reference; in that case the original runs unchanged.
            if ((object)__instance == null) return true;
            if (Skip(__instance)) return false;
            // For every other instance the prefix runs a copy of the body belonging to the
            // instance's own generic instantiation, then returns false so the shared original does
            // not run a second time. With no copy available, returning true lets the original run.
            var copy = CopyFor(__instance, __originalMethod);
            if (copy == null) return true;
            try { copy.Invoke(null, new object[] { __instance }); }
            catch (TargetInvocationException x) when (x.InnerException != null) { ExceptionDispatchInfo.Capture(x.InnerException).Throw(); }
            return false;
        }

        /// <summary>
        /// Walks from the runtime type up the base chain to the closed generic type whose
        /// definition matches the patched method's declaring type. It then takes the parameterless
        /// method of the same name declared there and returns a cached or newly generated copy.
        /// Example: with Base&lt;T&gt;.Awake patched and an instance of Derived : Base&lt;Foo&gt;,
        /// the walk reaches Base&lt;Foo&gt; and copies its Awake. Returns null when no type or
        /// method matches.
        /// </summary>
        static MethodInfo CopyFor(MonoBehaviour b, MethodBase original)
        {
            var definition = original.DeclaringType.GetGenericTypeDefinition();
            for (var ty = b.GetType(); ty != null; ty = ty.BaseType)
            {
                if (!ty.IsGenericType || ty.GetGenericTypeDefinition() != definition) continue;
                var method = ty.GetMethod(original.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) return null;
                if (!_copies.TryGetValue(method, out var copy))
                {
                    try { copy = MakeCopy(method); }
                    catch (Exception x) { Plugin.Log.LogWarning("[Forge/S4] Kopie von " + ty.Name + "." + method.Name + " nicht erzeugbar – läuft über den Ersatz: " + x.Message); }
                    // The result is stored even when it is null, so a failing method is warned
                    // about once and from then on runs through the original.
                    _copies[method] = copy;
                }
                return copy;
            }
            return null;
        }

        /// <summary>
        /// MonoMod builds a separately callable dynamic method from the body. Because the source is
        /// an instance method, the copy takes the instance as its first argument, which is how
        /// SharedPrefix invokes it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static MethodInfo MakeCopy(MethodInfo m) => new MonoMod.Utils.DynamicMethodDefinition(m).Generate();

        /// <summary>
        /// True when any type argument is a reference type. Holder&lt;int&gt; is false, while
        /// Holder&lt;string&gt; and Holder&lt;int, GameObject&gt; are true. Types for which this
        /// holds get SharedPrefix instead of Prefix.
        /// </summary>
        static bool SharesCode(Type t) => t.IsGenericType && t.GetGenericArguments().Any(a => !a.IsValueType);

        /// <summary>
        /// For the quarantined scene this switches every root off, records how long that took and
        /// when it happened, stores the scene for LoadRoutine, and returns false so no sceneLoaded
        /// listener learns of it. Other scenes, or any scene while _name is null, pass straight
        /// through.
        /// </summary>
        static bool LoadedPrefix(Scene scene)
        {
            if (_name == null || scene.name != _name) return true;
            long start = Stopwatch.GetTimestamp();
            foreach (var root in scene.GetRootGameObjects()) root.SetActive(false);
            _deactivateMs = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            _loadedAt = Stopwatch.GetTimestamp();
            _loaded = scene;
            return false;
        }

        /// <summary>
        /// Withholds only the quarantined scene's unload notification; while _name is null every
        /// scene passes.
        /// </summary>
        static bool UnloadedPrefix(Scene scene) => _name == null || scene.name != _name;

        /// <summary>
        /// Scans each loaded assembly except the excluded framework, loader and own ones. It
        /// patches every parameterless, void, non-abstract Awake, OnEnable, OnDisable and OnDestroy
        /// declared on a MonoBehaviour subclass or on one of its bases below MonoBehaviour, then
        /// patches the two internal scene callbacks. The return value is distinct patched hooks
        /// minus failures, and a missing scene callback also counts as a failure.
        /// </summary>
        static int PatchAll()
        {
            var harmony = new Harmony("com.dormelor.peakworkshop.quarantine");
            var prefix = new HarmonyMethod(typeof(LevelQuarantine).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static));
            var sharedPrefix = new HarmonyMethod(typeof(LevelQuarantine).GetMethod(nameof(SharedPrefix), BindingFlags.NonPublic | BindingFlags.Static));
            var patched = new HashSet<MethodBase>();
            int failed = 0, shared = 0;
            var hooks = new[] { "Awake", "OnEnable", "OnDisable", "OnDestroy" };
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name;
                if (n.StartsWith("LorviNex") || n.StartsWith("PeakWorkshop") || n.StartsWith("BepInEx") || n.StartsWith("0Harmony")
                    || n.StartsWith("System") || n == "mscorlib" || n == "netstandard" || n.StartsWith("Mono.") || n.StartsWith("MonoMod")) continue;
                // If the assembly loads only partly, the types that did load are still examined.
                Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException rtl) { types = rtl.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    // Open generic definitions are skipped here. A closed generic base is still
                    // reached through the BaseType walk of a concrete subclass, and that is where
                    // SharesCode decides which prefix applies.
                    if (type == null || type.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                    for (var ty = type; ty != null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
                        foreach (var hook in hooks)
                        {
                            var method = ty.GetMethod(hook, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                            // patched.Add stops a base-class hook reached from several subclasses
                            // from being patched more than once.
                            if (method == null || method.ReturnType != typeof(void) || method.IsAbstract || !patched.Add(method)) continue;
                            bool sharesCode = SharesCode(ty);
                            try { harmony.Patch(method, sharesCode ? sharedPrefix : prefix); if (sharesCode) shared++; }
                            catch { failed++; }
                        }
                }
            }
            // These internal methods are found by reflection. If one is missing, a warning is
            // logged and that notification for the quarantined level reaches every listener.
            foreach (var (target, handler) in new[] { ("Internal_SceneLoaded", "LoadedPrefix"), ("Internal_SceneUnloaded", "UnloadedPrefix") })
            {
                var original = AccessTools.Method(typeof(SceneManager), target);
                if (original == null)
                {
                    Plugin.Log.LogWarning("[Forge/S4] SceneManager." + target + " fehlt – Szenen-Meldungen gehen an alle Hörer.");
                    failed++;
                }
                else harmony.Patch(original, new HarmonyMethod(typeof(LevelQuarantine).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Static)));
            }
            Plugin.Log.LogInfo($"[Forge/S4] Quarantäne-Präfixe: {patched.Count} Methoden ({failed} nicht patchbar, {shared} mit geteiltem generischem Code → Original-Kopie je Typ).");
            return patched.Count - failed;
        }

        /// <summary>
        /// Fire-and-forget variant that also counts transforms; the host component runs the
        /// routine.
        /// </summary>
        internal static void Load(int level, ThreadPriority priority)
            => Ensure().StartCoroutine(_i.LoadRoutine(level, priority, true, null));

        /// <summary>
        /// Hands the routine back so the caller can drive it itself, without the transform count.
        /// An optional gate can hold back scene activation, as LoadRoutine describes.
        /// </summary>
        internal static IEnumerator LoadFor(int level, ThreadPriority priority, Func<bool> gate = null)
        {
            Ensure();
            return _i.LoadRoutine(level, priority, false, gate);
        }

        internal static float LoadProgress { get; private set; }
        internal static IEnumerator UnloadFor() { Ensure(); return _i.UnloadRoutine(); }
        /// <summary>
        /// True only after LoadRoutine reached its end; starting a new load or an unload changes
        /// the state.
        /// </summary>
        internal static bool IsLoaded => (string)Result["state"] == "loaded";
        /// <summary>
        /// Looks the scene up by the name stored in Result. It gives default when no level was ever
        /// requested, and an invalid scene when that name is not currently loaded.
        /// </summary>
        internal static Scene LoadedScene
            => Result["level"] != null ? SceneManager.GetSceneByName((string)Result["level"]) : default;

        /// <summary>
        /// Patches once, waits up to 60 s for the map bundle, sets _name so the prefixes engage,
        /// starts the additive load and polls it each frame, recording worst frame time and
        /// progress. It then gathers statistics and checks that LoadedPrefix captured the scene.
        /// While the scene loads, a temporary log handler counts logged errors and exceptions.
        /// </summary>
        IEnumerator LoadRoutine(int level, ThreadPriority priority, bool count, Func<bool> gate)
        {
            int errors = 0;
            Application.LogCallback sink = (c, s, type) => { if (type == LogType.Error || type == LogType.Exception) errors++; };
            string name = "Level_" + level;
            Result = new JObject { ["state"] = "loading", ["level"] = name };
            LoadProgress = 0f;
            var wall = Stopwatch.StartNew();
            // The first load also times the patching and reports it as patchMs.
            if (!_patched) { Result["patched"] = PatchAll(); _patched = true; Result["patchMs"] = wall.ElapsedMilliseconds; }

            long memBefore = Profiler.GetTotalAllocatedMemoryLong();
            // Integer division by 1048576 gives whole MiB; for example 157286400 bytes becomes
            // 150.
            Result["memBeforeMB"] = memBefore / 1048576;
            long monoBefore = GC.GetTotalMemory(false);

            var mapHandler = GameHandler.GetService<MapBundleService>();
            var t = Stopwatch.StartNew();
            DebugFrames.Enter("q.bundle");
            mapHandler.LoadBundlesNearestIndex(level, false);
            // Waits until the bundle has finished and Unity reports the scene as loadable. On a 60
            // s timeout the routine ends in the error state before _name is set, so nothing gets
            // suppressed.
            while (mapHandler.IsLoading(level) || !Application.CanStreamedLevelBeLoaded(name))
            {
                if (t.Elapsed.TotalSeconds > 60) { DebugFrames.Exit("q.bundle"); Result["state"] = "error"; Result["error"] = "Bundle lädt nicht (60 s)."; yield break; }
                yield return null;
            }
            DebugFrames.Exit("q.bundle");
            Result["bundleMs"] = t.ElapsedMilliseconds;

            errors = 0;
            Application.logMessageReceived += sink;
            _loaded = default;
            var sw = Stopwatch.StartNew();
            float worst = 0f;
            _name = name;                              // von hier schluckt der Präfix das Erwachen der Skripte dieser Szene
            var prevPriority = Application.backgroundLoadingPriority;
            // The previous priority is put back once the load loop ends.
            Application.backgroundLoadingPriority = priority;
            Result["priority"] = priority.ToString();
            DebugFrames.Enter("q.szeneLaden");
            _prefixTicks = _prefixCalls = _skips = 0;
            int gc0 = GC.CollectionCount(0);
            var op = SceneManager.LoadSceneAsync(name, LoadSceneMode.Additive);
            // With a gate present, Unity holds the operation at progress 0.9 until
            // allowSceneActivation is set again.
            if (gate != null) op.allowSceneActivation = false;
            var loadedScene = SceneManager.GetSceneByName(name);
            // If the scene returned right after starting the load is not valid, _qHandle becomes 0
            // and Skip compares names instead.
            _qHandle = loadedScene.IsValid() ? (int)loadedScene.handle : 0;
            long lastTick = 0;
            float satSince = -1f;
            while (!op.isDone)
            {
                // Only reached with a gate. Once progress sits at 0.9, the gate is polled every
                // frame. A throwing gate counts as open, and after 10 s of waiting activation is
                // forced anyway.
                if (!op.allowSceneActivation && op.progress >= 0.9f)
                {
                    if (satSince < 0f) satSince = Time.realtimeSinceStartup;
                    bool ok;
                    try { ok = gate == null || gate(); } catch { ok = true; }
                    if (ok || Time.realtimeSinceStartup - satSince > 10f) op.allowSceneActivation = true;
                }
                worst = Mathf.Max(worst, Time.unscaledDeltaTime);
                lastTick = Stopwatch.GetTimestamp();
                // Rescales progress so that 0.9 reads as 1; a raw progress of 0.45 reports 0.5.
                LoadProgress = Mathf.Clamp01(op.progress / 0.9f);
                yield return null;
            }
            LoadProgress = 1f;
            DebugFrames.Exit("q.szeneLaden");
            Result["prefixCalls"] = _prefixCalls; Result["prefixSkips"] = _skips;
            Result["prefixMs"] = Math.Round(_prefixTicks * 1000.0 / Stopwatch.Frequency, 1);
            Result["handleKnown"] = _qHandle != 0;
            Application.backgroundLoadingPriority = prevPriority;
            Result["sceneMs"] = sw.ElapsedMilliseconds;
            Result["worstFrameMs"] = Mathf.RoundToInt(worst * 1000f);
            // One extra frame lets the next line measure the delta time of the activation frame.
            yield return null;
            Result["activationFrameMs"] = Mathf.RoundToInt(Time.unscaledDeltaTime * 1000f);
            Result["deactivateRootsMs"] = Math.Round(_deactivateMs, 1);
            // Time from the last polled frame to the callback, minus the time spent switching
            // roots off. For example, a callback 30 ms after the last tick with 4 ms of
            // deactivation gives 26. The value is -1 when there was no tick or the callback did
            // not come after it.
            Result["beforeLoadedMs"] = lastTick > 0 && _loadedAt > lastTick
                ? Math.Round((_loadedAt - lastTick) * 1000.0 / Stopwatch.Frequency - _deactivateMs, 1) : -1;
            Result["afterLoadedMs"] = _loadedAt > 0 ? Math.Round((Stopwatch.GetTimestamp() - _loadedAt) * 1000.0 / Stopwatch.Frequency, 1) : -1;
            Result["gcRuns"] = GC.CollectionCount(0) - gc0;
            Application.logMessageReceived -= sink;
            Result["errorsDuringLoad"] = errors;
            long memAfter = Profiler.GetTotalAllocatedMemoryLong();
            Result["memMB"] = (memAfter - memBefore) / 1048576;
            Result["monoMB"] = (GC.GetTotalMemory(false) - monoBefore) / 1048576;

            // If no scene was captured, the notification never passed through LoadedPrefix. The
            // load is then reported as an error, while _name stays set until UnloadRoutine.
            var loaded = _loaded;
            if (!loaded.IsValid()) { Result["state"] = "error"; Result["error"] = "sceneLoaded kam nicht."; yield break; }
            _handle = (int)loaded.handle;
            Result["roots"] = new JArray(loaded.GetRootGameObjects().Select(r => r.name));
            // Counts every Transform under every root, inactive ones included; only the
            // fire-and-forget Load asks for this.
            if (count) Result["objects"] = loaded.GetRootGameObjects().Sum(r => r.GetComponentsInChildren<Transform>(true).Length);
            Result["activeScene"] = SceneManager.GetActiveScene().name;
            Result["mapHandlerScene"] = Zorro.Core.Singleton<MapHandler>.Instance ? Zorro.Core.Singleton<MapHandler>.Instance.gameObject.scene.name : null;
            Result["listenersSkipped"] = true;
            Result["state"] = "loaded";
            Plugin.Log.LogInfo("[Forge/S4] " + name + " in Quarantäne geladen: " + Result.ToString(Formatting.None));
        }

        /// Holt ein Objekt der Quarantäne-Szene in die aktive Szene und weckt
        /// seine Skripte auf Wunsch einzeln über Awake.
        internal static JObject Take(string path, Vector3 offset, bool scripts,
                                     bool light = false, bool assignViews = true,
                                     HashSet<string> keepAsleep = null, HashSet<string> drop = null,
                                     bool activate = true, string name = null)
        {
            // Find throws on a missing scene or path segment before anything has been changed.
            var src = Find(path);
            var srcScene = SceneManager.GetSceneByName((string)Result["level"]);
            // Light is captured while the object still sits in the quarantine scene.
            var lightReport = light ? StageLightProbe.Capture(srcScene, offset) : null;
            var sw = Stopwatch.StartNew();
            var go = src.gameObject;
            int dropped = 0;
            long t = DebugFrames.Begin();
            // Every behaviour whose type name is listed removes its entire GameObject, children
            // included. Behaviours on objects destroyed earlier in the loop fail the bool test and
            // are passed over.
            if (drop != null)
            {
                 foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                 {
                     if (!mb || !drop.Contains(mb.GetType().Name)) continue;
                     UnityEngine.Object.DestroyImmediate(mb.gameObject);
                     dropped++;
                 }
            }
            DebugFrames.End("take.drop", t); t = DebugFrames.Begin();
            var wake = new List<MonoBehaviour>();
            // A behaviour is chosen if its own object and every ancestor except the topmost one
            // are activeSelf. The topmost transform is never checked because the loop needs a
            // parent, so roots switched off by LoadedPrefix do not exclude anything.
            if (scripts)
              foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!mb) continue;
                    // Nur was nicht unter einem abgeschalteten Elternobjekt hängt.
                    bool active = true;
                    for (var p = mb.transform; p && p.parent; p = p.parent) if (!p.gameObject.activeSelf) { active = false; break; }
                    if (active) wake.Add(mb);
                }
            DebugFrames.End("take.suche", t); t = DebugFrames.Begin();

            // World pose is read before detaching so that the offset is applied to the true
            // position.
            var wpos = src.position; var wrot = src.rotation;
            src.SetParent(null, true);
            // Kept inactive during the move, because in the active scene the prefixes no longer
            // hold back its hooks.
            go.SetActive(false);
            // Moving between scenes needs a root object, which is why the object is detached from
            // its parent first.
            SceneManager.MoveGameObjectToScene(go, SceneManager.GetActiveScene());
            src.SetPositionAndRotation(wpos + offset, wrot);
            DebugFrames.End("take.umhaengen", t); t = DebugFrames.Begin();

            int woke = 0, undone = 0, errors = 0, views = 0;
            var gone = new List<string>();
            if (scripts)
            {
                // Records static Unity-object fields before any Awake runs, so GuardRestoreLater
                // can tell which fields changed.
                GuardSnapshot();
                // Private PhotonView fields are found by name; if one is not found, that reset is
                // silently skipped.
                var viewIdField = AccessTools.Field(typeof(PhotonView), "viewIdField");
                var sentinelField = AccessTools.Field(typeof(PhotonView), "sceneViewId");
                foreach (var mb in wake)
                {
                    // Listed types are disabled and counted under scriptsDisabled instead of being
                    // awakened.
                    if (keepAsleep != null && keepAsleep.Contains(mb.GetType().Name))
                    { mb.enabled = false; woke++; continue; }       // der Schalter bleibt aus
                    // If the singleton type already has a different live instance, this one is
                    // disabled and named in singletonsAsleep.
                    if (DuplicateSingleton(mb)) { mb.enabled = false; woke++; gone.Add(mb.GetType().Name + " (" + mb.name + ")"); continue; }
                    // PhotonViews never get Awake called. Their ids are zeroed and counted, and
                    // new ids are assigned below only when assignViews is set.
                    if (mb is PhotonView pv) { viewIdField?.SetValue(pv, 0); sentinelField?.SetValue(pv, 0); views++; continue; }
                    // Nur Awake, ohne das Objekt zu aktivieren.
                    for (var ty = mb.GetType(); ty != null && ty != typeof(MonoBehaviour); ty = ty.BaseType)
                    {
                        // Only the most derived declared Awake is invoked before the loop breaks,
                        // so a base Awake runs only if that override calls it itself. Failures are
                        // counted, and only the first five are logged.
                        var awake = ty.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                        if (awake == null) continue;
                        try { awake.Invoke(mb, null); undone++; } catch (Exception x) { if (errors++ < 5) Plugin.Log.LogWarning("[Forge/S4] Awake " + mb.GetType().Name + " (" + mb.name + "): " + (x.InnerException?.Message ?? x.Message)); }
                        break;
                    }
                }
            }
            // Without scripts every enabled behaviour is disabled, so activating the object runs
            // none of them.
            if (!scripts)
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
                { if (mb && mb.enabled) { mb.enabled = false; woke++; } }
            DebugFrames.End("take.awake", t); t = DebugFrames.Begin();

            // Release removes only active-scene roots whose names start with "LorviNex_S4_".
            // An object given another name stays.
            go.name = name ?? ("LorviNex_S4_" + path.Replace('/', '_'));
            // Activation runs OnEnable for the scripts that are still enabled, since the object
            // now lives outside the quarantine scene.
            if (activate) go.SetActive(true);
            Physics.SyncTransforms();                       // frisch erzeugte Kollektoren sofort greifbar
            DebugFrames.End("take.sync", t); t = DebugFrames.Begin();
            int linked = (scripts && assignViews) ? NetViews.AssignLive(go) : 0;
            // Five frames later the guard puts back static fields that this subtree's scripts took
            // over.
            if (scripts) Ensure().StartCoroutine(_i.GuardRestoreLater(go.transform, 5));

            var r = new JObject
            {
                ["taken"] = go.name, ["objects"] = go.GetComponentsInChildren<Transform>(true).Length,
                ["scriptsDisabled"] = woke, ["dropped"] = dropped, ["awakened"] = undone,
                ["awakeErrors"] = errors, ["photonViewsUnregistered"] = views,
                ["viewsAssigned"] = linked, ["light"] = lightReport,
                ["singletonsAsleep"] = new JArray(gone)
            };
            // Woken types sorted by count, such as "Rock 12"; behaviours destroyed in the meantime
            // are left out.
            r["wokeTypes"] = new JArray(wake.Where(b => b).GroupBy(b => b.GetType().Name).OrderByDescending(g => g.Count()).Select(g => g.Key + " " + g.Count()));
            r["renderers"] = go.GetComponentsInChildren<Renderer>(true).Length;
            r["colliders"] = go.GetComponentsInChildren<Collider>(true).Length;
            r["ms"] = sw.ElapsedMilliseconds;
            r["pos"] = $"{src.position.x}, {src.position.y}, {src.position.z}";
            DebugFrames.End("take.bericht", t);
            return r;
        }

        /// <summary>
        /// The first segment is matched against root names in the quarantine scene, taking the
        /// first match. Each later segment goes through Transform.Find on the current node. Without
        /// a scene it throws InvalidOperationException, and for a missing segment it throws
        /// ArgumentException naming that segment.
        /// </summary>
        internal static Transform Find(string path)
        {
            var scene = SceneManager.GetSceneByName((string)Result["level"]);
            if (!scene.IsValid()) throw new InvalidOperationException("Keine Tageskarte in Quarantäne.");
            var parts = path.Split('/');
            var root = (scene.GetRootGameObjects().FirstOrDefault(r => r.name == parts[0])
                ?? throw new ArgumentException("Wurzel '" + parts[0] + "' fehlt.")).transform;
            foreach (var part in parts.Skip(1))
                root = root.Find(part) ?? throw new ArgumentException("'" + part + "' fehlt unter " + root.name + ".");
            return root;
        }

        /// <summary>
        /// Takes the JungleVine nearest to the local character within 60 m that has a non-zero view
        /// id. It teleports the player 1.2 m below the vine's point at parameter 0.5, then sends
        /// the grab RPC with that vine's view and 25 to all clients. It throws when there is no
        /// character or no suitable vine.
        /// </summary>
        internal static JObject GrabVine()
        {
            var me = Character.localCharacter ?? throw new InvalidOperationException("Keine Figur.");
            JungleVine best = null; float bestD = 60f;
            foreach (var v in UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(v.transform.position, me.Center);
                // Strict less-than means a vine at exactly 60 m is never chosen, and on equal
                // distances the first one found is kept.
                if (d < bestD && v.photonView && v.photonView.ViewID != 0) { bestD = d; best = v; }
            }
            if (!best) throw new InvalidOperationException("Keine Ranke mit Netz-ID in 60 m.");
            var low = best.GetPosition(0.5f, 1, 1);
            EditorSession.TeleportPlayer(low + Vector3.down * 1.2f, true);
            me.photonView.RPC("GrabVineRpc", RpcTarget.All, best.photonView, 25);
            return new JObject { ["vine"] = best.name, ["viewId"] = best.photonView.ViewID,
                                 ["distance"] = bestD, ["at"] = $"{low.x:0.0}, {low.y:0.0}, {low.z:0.0}" };
        }

        /// Räumt übernommene Objekte aus der aktiven Szene und gibt auf Wunsch das Bundle frei.
        internal static void Release(bool bundle) => Ensure().StartCoroutine(_i.ReleaseRoutine(bundle));

        /// <summary>
        /// Destroys roots carrying the name prefix and waits a frame. If requested, it unloads the
        /// level's bundles. It then resets guarded statics that point at destroyed objects, flushes
        /// callbacks, unloads unused assets, forces a GC and stores figures under
        /// Result["released"].
        /// </summary>
        IEnumerator ReleaseRoutine(bool bundle)
        {
            var sw = Stopwatch.StartNew();
            long before = Profiler.GetTotalAllocatedMemoryLong();
            int n = 0;
            foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
                if (root.name.StartsWith("LorviNex_S4_")) { Destroy(root); n++; }
            yield return null;
            if (bundle && Result["level"] != null)
            {
                // Reads the number after the first underscore; "Level_3" gives 3.
                int level = int.Parse(((string)Result["level"]).Split('_')[1]);
                // Asks for the level's bundle data again to get something to unload; a null result
                // skips unloading.
                var data = GameHandler.GetService<MapBundleService>().LoadBundlesNearestIndex(level, false);
                if (data != null)
                {
                    var unload = data.UnLoad();
                    while (!unload.IsCompleted) yield return null;
                }
            }
            // Runs after Destroy has taken effect, so references to the destroyed roots now
            // compare equal to null.
            GuardRelease();
            OfflineCallbackFlush.Flush();
            var op = Resources.UnloadUnusedAssets();
            while (!op.isDone) yield return null;
            GC.Collect();
            yield return null;
            Result["released"] = new JObject
            {
                ["roots"] = n, ["bundleUnloaded"] = bundle, ["ms"] = sw.ElapsedMilliseconds,
                ["memBeforeMB"] = before / 1048576, ["memAfterMB"] = Profiler.GetTotalAllocatedMemoryLong() / 1048576
            };
        }

        /// <summary>
        /// Looks for the first base type that is a closed Singleton&lt;&gt; and reads its private
        /// static _instance by name. It returns true only when that instance is a live object other
        /// than this behaviour; a missing field counts as no instance.
        /// </summary>
        static bool DuplicateSingleton(MonoBehaviour mb)
        {
            for (var ty = mb.GetType(); ty != null; ty = ty.BaseType)
            {
                if (!ty.IsGenericType || ty.GetGenericTypeDefinition() != typeof(Zorro.Core.Singleton<>)) continue;
                var inst = ty.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as UnityEngine.Object;
                return inst && inst != mb;
            }
            return false;
        }

        // Schnappschuss der Objekte – nachher zaehlen nur die Zuwaechse.
        internal static JObject Snapshot()
        {
            // FindObjectsOfTypeAll also returns assets and hidden objects, not only objects in
            // scenes.
            var all = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
            _snapshot = new HashSet<int>(all.Select(o => o.GetInstanceID()));
            return new JObject { ["objects"] = _snapshot.Count };
        }

        // Holder scan: which references point to objects added since the snapshot?
        internal static JObject Leaked()
        {
            // Leaked needs Snapshot to have run first.
            if (_snapshot == null) throw new InvalidOperationException("Erst {snapshot:true}.");
            var all = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
            var leaked = new Dictionary<int, UnityEngine.Object>();
            // Only ids that are absent from the snapshot count as new.
            foreach (var n in all)
                if (n != null && !_snapshot.Contains(n.GetInstanceID())) leaked[n.GetInstanceID()] = n;
            // First: what are they?
            var by = leaked.Values.Where(o => (object)o != null).GroupBy(o => o.GetType().Name)
                .OrderByDescending(g => g.Count()).Take(20).Select(g => g.Key + " ×" + g.Count());
            // Counts new GameObjects that belong to a valid scene, as opposed to prefabs or
            // assets.
            var sceneObjs = leaked.Values.OfType<GameObject>().Count(g => g != null && g.scene.IsValid());

            // Instance fields, walk up to MonoBehaviour/ScriptableObject
            FieldInfo[] InstFields(Type t)
            {
                // Collects instance fields declared on each type up to, but not including, the
                // Unity base classes, leaving out primitives and strings. InstFields caches the
                // result per type.
                var list = new List<FieldInfo>();
                for (var ty = t; ty != null && ty != typeof(MonoBehaviour) && ty != typeof(ScriptableObject) && ty != typeof(UnityEngine.Object); ty = ty.BaseType)
                    list.AddRange(ty.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(f => !f.FieldType.IsPrimitive && f.FieldType != typeof(string)));
                return list.ToArray();
            }

            var hits = new Dictionary<string, int>();
            // Identity-based set, so objects with their own Equals are not merged, and cycles end.
            var seen = new HashSet<object>(RefEq.Instance);

            void Note(string where) { hits.TryGetValue(where, out var c); hits[where] = c + 1; }

            // Visit walks references to a depth limit. A Unity object ends the walk: a destroyed
            // one is noted, a leaked one is noted, and any other is ignored. Fields are followed
            // only below depth 4, while delegate targets and collection items can reach depth 5.
            // Each collection is read for at most 20001 entries.
            void Visit(object o, string where, int depth)
            {
                if (o == null || depth > 5) return;
                if (o is UnityEngine.Object uo)
                {
                    // Unity's overloaded equality reports a destroyed object as null even though
                    // the reference itself is still set.
                    if (uo == null) { Note(where + " → zerstört " + o.GetType().Name); return; }
                    if (leaked.ContainsKey(uo.GetInstanceID())) Note(where + " → " + o.GetType().Name);
                    return;
                }
                var t = o.GetType();
                if (t.IsPrimitive || t.IsEnum || o is string || o is Type || o is MemberInfo || o is Assembly) return;
                // Each reference object is visited once per scan, so a second path to it is never
                // reported; value types are not deduplicated.
                if (!t.IsValueType && !seen.Add(o)) return;

                // Delegates: check the invocation list BEFORE generic collection handling.
                if (o is Delegate del) { foreach (var inv in del.GetInvocationList()) Visit(inv.Target, where + " (Ereignis " + inv.Method.Name + ")", depth + 1); return; }

                if (o is IDictionary dict) { int n = 0; foreach (DictionaryEntry e in dict) { if (n++ > 20000) break; Visit(e.Key, where + "[k]", depth + 1); Visit(e.Value, where + "[v]", depth + 1); } return; }
                if (o is IEnumerable en) { int n = 0; try { foreach (var x in en) { if (n++ > 20000) break; Visit(x, where + "[]", depth + 1); } } catch { } return; }
                if (depth >= 4) return;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (!f.FieldType.IsPrimitive && f.FieldType != typeof(string))
                    { object v; try { v = f.GetValue(o); } catch { continue; } Visit(v, where + "." + f.Name, depth + 1); }
            }

            // MonoBehaviours & ScriptableObjects (but NOT leaked objects themselves – those are the leaked ones)
            var cache = new Dictionary<Type, FieldInfo[]>();
            int holders = 0, errors = 0;
            // Holders are MonoBehaviours whose GameObject lies in a valid scene, plus all
            // ScriptableObjects, leaving out the new objects themselves. Field lists are cached
            // per type.
            foreach (var co in all)
            {
                try
                {
                    if (co == null || leaked.ContainsKey(co.GetInstanceID())) continue;
                    var mb = co as MonoBehaviour; var so = co as ScriptableObject;
                    if (mb == null && so == null) continue;
                    if (mb != null && (!mb.gameObject || !mb.gameObject.scene.IsValid())) continue;
                    holders++;
                    var t = co.GetType();
                    if (!cache.TryGetValue(t, out var fs)) cache[t] = fs = InstFields(t);
                    foreach (var f in fs)
                    { object v; try { v = f.GetValue(co); } catch { continue; } Visit(v, t.Name + "." + f.Name, 0); }
                }
                catch { errors++; }
            }

            // Static fields
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies().Where(a => { var n = a.GetName().Name; var loc = ""; try { loc = a.IsDynamic ? "" : (a.Location ?? ""); } catch { } return n == "Assembly-CSharp" || n.StartsWith("Zorro") || n.StartsWith("Photon") || n.StartsWith("LightVolume") || loc.IndexOf("BepInEx\\plugins", StringComparison.OrdinalIgnoreCase) >= 0 || loc.IndexOf("BepInEx/plugins", StringComparison.OrdinalIgnoreCase) >= 0; }))
            {
                // Static fields are read from game, Zorro, Photon and LightVolume assemblies and
                // from assemblies loaded out of the BepInEx plugins folder; constants are skipped.
                Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException rtl) { types = rtl.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    FieldInfo[] fs; try { fs = t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); } catch { continue; }
                    foreach (var f in fs)
                    { if (f.IsLiteral) continue; object v; try { v = f.GetValue(null); } catch { continue; } try { Visit(v, "static " + t.FullName + "." + f.Name, 0); } catch { errors++; } }
                }
            }

            // Unity-internal static events (SceneManager.sceneLoaded, SceneManager.sceneUnloaded, Camera.onRenderObject, etc.)
            var unityEvents = new JArray();
            // For a fixed set of Unity classes, every target in every static delegate field is
            // listed by name. Targets that are Unity objects are not walked, but they are marked
            // when destroyed.
            foreach (var t in new[] { typeof(SceneManager), typeof(Camera), typeof(Application), typeof(Canvas), typeof(Physics), typeof(Font), typeof(UnityEngine.Rendering.RenderPipelineManager), typeof(UnityEngine.Rendering.CommandBuffer), typeof(Display), typeof(QualitySettings) })
            {
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    Delegate d; try { d = f.GetValue(null) as Delegate; } catch { continue; } if (d == null) continue;
                    foreach (var inv in d.GetInvocationList())
                    {
                        var tgt = inv.Target; var tn = tgt != null ? tgt.GetType().FullName : "static";
                        var dead = tgt is UnityEngine.Object uo && uo == null;
                        try { Visit(tgt is UnityEngine.Object ? null : tgt, "Unity " + t.Name + "." + f.Name + " → " + tn + "." + inv.Method.Name, 0); } catch { }
                        if (dead) Note("Unity " + t.Name + "." + f.Name + " → ZERSTÖRT " + tn + "." + inv.Method.Name);
                        unityEvents.Add(t.Name + "." + f.Name + ": " + tn + "." + inv.Method.Name + (dead ? " (zerstört)" : ""));
                    }
                }
            }

            // The report holds the 40 most frequent reference paths, hide-flag groups, up to 15
            // objects flagged DontUnloadUnusedAsset, and the 25 most frequent root GameObject
            // names among the new objects.
            return new JObject
            {
                ["unityEvents"] = unityEvents,
                ["leaked"] = leaked.Count, ["leakedGameObjectsInScenes"] = sceneObjs,
                ["byType"] = new JArray(by), ["scannedHolders"] = holders, ["scanErrors"] = errors,
                ["references"] = new JArray(hits.OrderByDescending(h => h.Value).Take(40).Select(h => h.Key + " ×" + h.Value)),
                ["hideFlags"] = new JArray(leaked.Values.Where(o => o != null).GroupBy(o => o.hideFlags.ToString())
                    .Select(g => g.Key + " ×" + g.Count())),
                ["sampleFlagged"] = new JArray(leaked.Values.Where(o => o != null && (o.hideFlags & HideFlags.DontUnloadUnusedAsset) != 0)
                    .Take(15).Select(o => o.GetType().Name + " '" + o.name + "'")),
                ["rootPrefabs"] = new JArray(leaked.Values.OfType<GameObject>().Where(g => g != null && g.transform.parent == null)
                    .GroupBy(g => g.name).OrderByDescending(g => g.Count()).Take(25).Select(g => g.Key + " ×" + g.Count()))
            };
        }

        // Statische Felder, die noch auf Bundle-Kopien von Items oder auf zerstörte Objekte zeigen.
        internal static JObject Holders()
        {
            // Items in the database count as originals. Any Item that is outside every scene and
            // missing from the database is treated as a bundle copy, and both the Item and its
            // GameObject are added to copies.
            var known = new HashSet<Item>(Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects);
            var copies = new HashSet<UnityEngine.Object>();
            string What(object o)
            {
                if (o is UnityEngine.Object uo)
                {
                    // The copy test comes first, so a destroyed copy is still reported as a copy.
                    if (copies.Contains(uo)) return "Bundle-Kopie " + uo.name;
                    if (uo == null) return "zerstört (" + uo.GetType().Name + ")";
                }
                return null;
            }
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
                if (!it.gameObject.scene.IsValid() && !known.Contains(it))
                {
                    copies.Add(it); copies.Add(it.gameObject);
                }

            var holders = new JArray();
            int fields = 0;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name;
                if (!(n == "Assembly-CSharp" || n.StartsWith("Zorro") || n.StartsWith("PhotonUnityNetworking") || n.StartsWith("Photon") || n.StartsWith("LorviNex") || n.StartsWith("PeakWorkshop"))) continue;
                Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException rtl) { types = rtl.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    FieldInfo[] fs; try { fs = t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); } catch { continue; }
                    foreach (var f in fs)
                    {
                        if (f.IsLiteral) continue;
                        object v; try { v = f.GetValue(null); } catch { continue; }
                        if (v == null) continue;
                        fields++;
                        var where = t.FullName + "." + f.Name;
                        // Findings are counted per field, and only the four most frequent kinds
                        // are listed.
                        var hits = new Dictionary<string, int>();
                        void Note(string key) { if (key == null) return; hits.TryGetValue(key, out var c); hits[key] = c + 1; }
                        Note(What(v));
                        if (v is Delegate del)
                        { foreach (var inv in del.GetInvocationList()) { var tw = What(inv.Target); Note(tw != null ? "Ereignis " + inv.Method.Name + " → " + tw : null); } }
                        else if (v is IDictionary dict)
                        { int k = 0; foreach (DictionaryEntry e in dict) { if (k++ > 20000) break; Note(What(e.Key)); Note(What(e.Value)); } }
                        else if (v is IEnumerable en && !(v is string))
                        { int k = 0; foreach (var x in en) { if (k++ > 20000) break; Note(What(x)); } }
                        if (hits.Count > 0)
                            holders.Add(where + ": " + string.Join(", ", hits.OrderByDescending(h => h.Value).Take(4).Select(h => h.Key + " ×" + h.Value)));
                    }
                }
            }
            // copies holds two entries per Item, so halving gives the Item count; 6 entries mean 3
            // copies.
            return new JObject { ["bundleCopies"] = copies.Count / 2, ["staticFields"] = fields, ["holders"] = holders };
        }

        internal static JObject InstanceHolders()
        {
            // Instanzfelder der Behaviours, die noch auf Bundle-Kopien von Items oder zerstörte Objekte zeigen.
            var known = new HashSet<Item>(Zorro.Core.SingletonAsset<ItemDatabase>.Instance.Objects);
            var copies = new HashSet<UnityEngine.Object>();
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
                if (!it.gameObject.scene.IsValid() && !known.Contains(it))
                {
                    copies.Add(it); copies.Add(it.gameObject);
                }

            var hits = new Dictionary<string, int>();
            void Note(string key) { hits.TryGetValue(key, out var c); hits[key] = c + 1; }
            // Same classification as in Holders, but for instance fields. Results are merged
            // across all behaviours into the 40 most frequent entries.
            string What(object o) { if (!(o is UnityEngine.Object uo)) return null; if (copies.Contains(uo)) return "Kopie"; if (uo == null && o is UnityEngine.Object) return "zerstört"; return null; }

            var cache = new Dictionary<Type, FieldInfo[]>();
            int behaviours = 0, errors = 0;
            foreach (var mono in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                try
                {
                    // Only behaviours on GameObjects inside a valid scene are examined.
                    if (mono == null || mono.gameObject == null || !mono.gameObject.scene.IsValid()) continue;
                    behaviours++;
                    var ty = mono.GetType();
                    if (!cache.TryGetValue(ty, out var fs))
                    {
                        var list = new List<FieldInfo>();
                        for (var t = ty; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                            list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(f => !f.FieldType.IsPrimitive && f.FieldType != typeof(string) && !f.FieldType.IsEnum));
                        cache[ty] = fs = list.ToArray();
                    }
                    foreach (var f in fs)
                    {
                        object v; try { v = f.GetValue(mono); } catch { continue; }
                        if (v == null) continue;
                        var where = ty.Name + "." + f.Name;
                        var w = What(v);
                        if (w != null) { Note(where + " → " + w); continue; }
                        if (v is Delegate del)
                        { foreach (var inv in del.GetInvocationList()) { var tw = What(inv.Target); if (tw != null) Note(where + " (Ereignis) → " + tw); } continue; }
                        // Unity objects that also enumerate, such as Transform, are left out. Each
                        // collection is read for at most 5001 items.
                        if (v is IEnumerable en && !(v is string) && !(v is UnityEngine.Object))
                        { int n = 0; try { foreach (var x in en) { if (n++ > 5000) break; var tw = What(x); if (tw != null) Note(where + "[] → " + tw); } } catch { } }
                    }
                }
                catch { errors++; }
            }

            return new JObject
            {
                ["bundleCopies"] = copies.Count / 2, ["behaviours"] = behaviours, ["errors"] = errors,
                ["holders"] = new JArray(hits.OrderByDescending(h => h.Value).Take(40).Select(h => h.Key + " ×" + h.Value))
            };
        }

        /// Statische, beschreibbare Felder mit Unity-Objekten im Spiel-, Zorro- und Photon-Code.
        static IEnumerable<FieldInfo> GuardFields()
        {
            // Enumerated lazily, so every call scans the assemblies again. Only writable,
            // non-constant statics whose declared type is a Unity object qualify.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var n = asm.GetName().Name;
                if (n != "Assembly-CSharp" && !n.StartsWith("Zorro") && !n.StartsWith("Photon")) continue;
                Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException rtl) { types = rtl.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    FieldInfo[] fs; try { fs = t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly); } catch { continue; }
                    foreach (var f in fs)
                        if (!f.IsLiteral && !f.IsInitOnly && typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType))
                            yield return f;
                }
            }
        }

        static void GuardSnapshot()
        {
            // Each Take with scripts replaces the previous snapshot, so a second Take within five
            // frames restores against the newer one.
            _guard = new List<(FieldInfo field, UnityEngine.Object value)>();
            foreach (var f in GuardFields())
            {
                object v; try { v = f.GetValue(null); } catch { continue; }
                _guard.Add((f, v as UnityEngine.Object));
            }
        }

        /// Setzt statische Verweise zurück, die geweckte Objekte der Karte einige Bilder später an sich gezogen haben.
        IEnumerator GuardRestoreLater(Transform root, int frames)
        {
            for (int i = 0; i < frames; i++) yield return null;
            if (_guard == null) yield break;
            foreach (var (f, old) in _guard)
            {
                object now; try { now = f.GetValue(null); } catch { continue; }
                // Compares references. Only a new value that is a live component inside the taken
                // subtree (root included) counts. If the field held a live object before, that
                // object is put back; if the field was empty, the new value stays. Both outcomes
                // are logged.
                if (now == (object)old) continue;
                if (now is Component c && c && root && c.transform.IsChildOf(root))
                {
                    if (old)
                    {
                        f.SetValue(null, old);
                        GuardLog.Add(f.DeclaringType.Name + "." + f.Name + ": zurück auf das Objekt der Karte");
                    }
                    else GuardLog.Add(f.DeclaringType.Name + "." + f.Name + ": neu aus dem Biom (vorher leer) – bleibt");
                }
            }
        }

        static void GuardRelease()
        {
            // Fields that now hold a destroyed Unity object get their snapshot value back if it is
            // still alive, and null otherwise.
            if (_guard == null) return;
            foreach (var (f, old) in _guard)
            {
                object now; try { now = f.GetValue(null); } catch { continue; }
                if (now is UnityEngine.Object uo && uo == null)
                {
                    UnityEngine.Object back = old ? old : null;
                    f.SetValue(null, back);
                    GuardLog.Add(f.DeclaringType.Name + "." + f.Name + ": zeigte auf Zerstörtes → " + (back ? "alter Wert" : "null"));
                }
            }
        }

        /// <summary>
        /// Compares by reference identity and hashes by object identity, as the Leaked walk needs
        /// for its visited set.
        /// </summary>
        sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        /// Szene abreissen und nicht mehr benutzte Assets freigeben.
        internal static void Unload() => Ensure().StartCoroutine(_i.UnloadRoutine());

        /// <summary>
        /// Unloads the scene named in Result; if it is not loaded nothing happens, and _name stays
        /// set. After the unload it clears the suppression state so a later scene with the same
        /// name is not held back, then unloads unused assets and records timing and memory.
        /// </summary>
        IEnumerator UnloadRoutine()
        {
            var qs = SceneManager.GetSceneByName((string)Result["level"]);
            if (!qs.IsValid()) yield break;
            var sw = Stopwatch.StartNew();
            DebugFrames.Enter("q.szeneEntladen");
            var op = SceneManager.UnloadSceneAsync(qs);
            while (op != null && !op.isDone) yield return null;
            DebugFrames.Exit("q.szeneEntladen");
            _handle = -1; _name = null; _qHandle = 0;   // die Karten-Szene ist fort
            DebugFrames.Enter("q.assetsEntladen");
            var assetsOp = Resources.UnloadUnusedAssets(); while (!assetsOp.isDone) yield return null;
            DebugFrames.Exit("q.assetsEntladen");
            Result["unloadMs"] = sw.ElapsedMilliseconds;
            Result["memAfterUnloadMB"] = Profiler.GetTotalAllocatedMemoryLong() / 1048576;
            Result["state"] = "unloaded";
        }
    }
}
