/*
 * Builds a custom map into the loaded game scene as one long coroutine. Build drains it in a
 * single call, and BuildSteps can be iterated by a loader across frames. BuildSteps checks the
 * scene, sets InBuild and network keep-alive, and wraps RunSteps in a finally that arms drop
 * crates. RunSteps waits for a pending room or expedition, then resets per-build state, loads the
 * map and seeds Unity's random generator. It then picks biomes, rebuilds catalogs, strips the
 * island, builds custom content, runs the game's prop generation, scatters areas, applies lighting
 * and exports. Nested enumerators are flattened by Guarded, and ForgeLoad.Atomic and FreezeWorld
 * are balanced through the local flags atomic and frozen.
 */
using System.Linq;
using Photon.Pun;
using Zorro.Core;
using LorviNex.Build;
using LorviNex.Export;
using LorviNex.Format;

namespace LorviNex.Generation
{
    /// <summary>
    /// Generates a map at runtime.
    /// </summary>
    internal static class RuntimeGenerator
    {
        internal const int GenerationVersion = 1;
        /// <summary>
        /// True from the start of BuildSteps until RunSteps finishes its work. It is cleared again
        /// in the finally, so an aborted build also resets it.
        /// </summary>
        internal static bool InBuild;
        /// <summary>
        /// Holds the map of the current build, or null when loading failed or no map path was
        /// resolved.
        /// </summary>
        internal static PeakMap? ActiveMap;
        /// <summary>
        /// Directory of the loaded map, set by LoadMap and cleared when no map is loaded. Asset
        /// loading, the scatter cache, the host fetch and flow recording read it.
        /// </summary>
        internal static string ActiveMapDir;

        /// <summary>
        /// Stage weights handed to ForgeLoad.Stage, one per build phase. Terrain and scatter stages
        /// compute theirs from map content instead.
        /// </summary>
        private const float WeightMap = 100f;
        private const float WeightBiomes = 250f; private const float WeightAssets = 400f; private const float WeightPrune = 500f;
        private const float WeightSky = 150f; private const float WeightGeneration = 700f; private const float WeightFinish = 300f; private const float WeightLight = 400f;

        // Maximale Wartezeit auf den Raum des Hosts bzw. auf eine Expedition.
        private const float RoomWaitSeconds = 45f;
        /// <summary>
        /// Upper bounds for WaitForRoom and WaitForRoomExpedition. The build continues after them
        /// whether or not the wait succeeded.
        /// </summary>
        private const float ExpeditionWaitSeconds = 180f;

        /// <summary>Synchroner Vollaufbau.</summary>
        internal static void Build()
        {
            // Drives the same step sequence as the sliced load, so both paths share one
            // implementation.
            ForgeLoad.Drain(BuildSteps());
        }

        /// <summary>
        /// Returns a lazy sequence; nothing happens until the caller starts iterating it.
        /// </summary>
        internal static System.Collections.IEnumerator BuildSteps()
        {
            var mapHandler = Singleton<MapHandler>.Instance;
            // Both scene checks exit before any shared state is touched, so InBuild and
            // NetKeepAlive stay unchanged on these early exits.
            if (mapHandler == null) { Plugin.Log.LogWarning("[Forge] Kein MapHandler in der Scene – Aufbau übersprungen."); yield break; }
            var levelGen = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
            if (levelGen == null) { Plugin.Log.LogWarning("[Forge] Keine LevelGeneration in der Scene – Aufbau übersprungen."); yield break; }

            // The stopwatch, clock, InBuild and keep-alive are set before the try, so the finally
            // below always pairs NetKeepAlive.Begin with End.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            BuildClock.Begin();
            InBuild = true;
            NetKeepAlive.Begin();
            // RunSteps is yielded as a nested enumerator, so the consumer must descend into it.
            // The finally runs when iteration completes, throws, or the enumerator is disposed
            // early.
            try { yield return RunSteps(mapHandler, levelGen, watch); }
            finally
            {
                InBuild = false;
                // Drop crates are released even when the build failed. The catch keeps a failure
                // here from skipping NetKeepAlive.End.
                try { var nd = ScatterBuilder.ReleaseDrops(); if (nd > 0) Plugin.Trace($"[Forge] {nd} Abwurf-Kiste(n) nach dem Aufbau scharf geschaltet."); }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[Forge] Abwurf freigeben: {ex.Message}"); }
                NetKeepAlive.End();
            }
        }

        /// <summary>
        /// Führt eine Schrittreihe samt der Unterreihen aus, die sie liefert.
        /// Ein Fehler beendet die Reihe und geht an <paramref name="onError"/>.
        /// </summary>
        internal static System.Collections.IEnumerator Guarded(System.Collections.IEnumerator inner, System.Action<System.Exception> onError)
        {
            // A null sequence yields nothing and never calls onError.
            if (inner == null) yield break;
            // Flattens nested coroutines with an explicit stack. When the top enumerator yields
            // another IEnumerator, that one is pushed and driven first, and plain values are
            // passed up. Example: A yields B, B yields 1 and ends, A yields 2 and ends; the caller
            // sees 1, then 2.
            var stack = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            stack.Push(inner);
            try
            {
                while (stack.Count > 0)
                {
                    var cur = stack.Peek();
                    bool next;
                    System.Exception fault = null;
                    // MoveNext is caught into a local because C# forbids yield return inside a try
                    // that has a catch clause.
                    try { next = cur.MoveNext(); }
                    catch (System.Exception ex) { fault = ex; next = false; }

                    if (fault != null)
                    {
                        // On a fault, every enumerator still on the stack is disposed so their
                        // finally blocks run. Then the error is reported once and the sequence
                        // ends without rethrowing.
                        DisposeAll(stack);
                        if (onError != null) onError(fault);
                        yield break;
                    }
                    if (!next)
                    {
                        // A finished enumerator is popped and disposed, and the next loop pass
                        // resumes its parent.
                        stack.Pop();
                        (cur as System.IDisposable)?.Dispose();
                    }
                    else if (cur.Current is System.Collections.IEnumerator sub)
                    {
                        stack.Push(sub);
                    }
                    else
                    {
                        // Non-enumerator values, such as stage markers or frame waits, go up to
                        // the outer consumer unchanged.
                        yield return cur.Current;
                    }
                }
            }
            finally
            {
                // Covers a consumer that stops early and disposes Guarded. After a fault the stack
                // is already empty, so nothing is disposed twice.
                DisposeAll(stack);
            }
        }

        /// <summary>
        /// Pops top-first, so inner steps are disposed before the steps that started them. Each
        /// Dispose is caught on its own, so one failure does not stop the rest.
        /// </summary>
        private static void DisposeAll(System.Collections.Generic.Stack<System.Collections.IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                try { (e as System.IDisposable)?.Dispose(); }
                catch (System.Exception ex) { Plugin.Log.LogWarning($"[Forge/Load] Schritt beim Beenden: {ex.Message}"); }
            }
        }

        private static float ContentWeight(PeakMap map)
        {
            // Without a map the terrain stage gets a flat weight of 50.
            if (map == null) return 50f;
            // Example: 3 terrain pieces, 200 props, 4 scatters and 2 hazards give 100 + 120 + 200
            // + 12 + 10 = 442.
            return WeightMap + 40f * (map.Terrain?.Count ?? 0) + 1f * (map.Props?.Count ?? 0)
                 + 3f * (map.Scatters?.Count ?? 0) + 5f * (map.Hazards?.Count ?? 0);
        }

        /// <summary>
        /// Auto export and heightfield export need both their config switch and an edit flight.
        /// </summary>
        internal static bool ExportsNow => Plugin.AutoExport.Value && EditFlight;
        internal static bool HeightfieldNow => Plugin.AutoHeightfield.Value && EditFlight;

        /// <summary>
        /// The comparison is an exact, case-sensitive string match against FlightMode.
        /// </summary>
        private static bool EditFlight => LorviNex.Launch.LaunchPlan.FlightMode == "edit";

        /// <summary>
        /// Switches on extra detail in log lines, such as segment key lists and the slowest-step
        /// summary.
        /// </summary>
        private static bool Diagnose => Plugin.Verbose.Value || EditFlight;

        /// <summary>
        /// Each named step pumps the network keep-alive on entry and exit and is timed by
        /// BuildClock.
        /// </summary>
        private static StepScope Step(string name) => new StepScope(name);

        /// <summary>
        /// Polls once per frame until the join settles or RoomWaitSeconds pass. Each pass shows the
        /// remaining seconds rounded up and the elapsed fraction; for example, 12.3 s in shows "33
        /// s" at 0.273.
        /// </summary>
        private static System.Collections.IEnumerator WaitForRoom()
        {
            float start = UnityEngine.Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[Forge/Net] Beitritt läuft noch – der Aufbau wartet auf den Raum des Hosts (höchstens {RoomWaitSeconds:0} s).");
            yield return ForgeLoad.Stage("Warte auf den Raum", "Waiting for the room", WeightFinish);
            while (PendingJoin() && UnityEngine.Time.realtimeSinceStartup - start < RoomWaitSeconds)
            {
                float s = UnityEngine.Time.realtimeSinceStartup - start;
                ForgeLoad.Step($"{UnityEngine.Mathf.CeilToInt(RoomWaitSeconds - s)} s", s / RoomWaitSeconds);
                yield return ForgeLoad.Frame;
            }
            // After the loop, whether Photon is in the room only changes the log level; the build
            // continues either way.
            float t = UnityEngine.Time.realtimeSinceStartup - start;
            if (PhotonNetwork.InRoom)
                Plugin.Log.LogInfo($"[Forge/Net] Im Raum nach {t:0.0} s – der Aufbau läuft als Mehrspielerflug weiter.");
            else
                Plugin.Log.LogWarning($"[Forge/Net] Nach {t:0.0} s noch nicht im Raum – Aufbau ohne Raum, die Welt kann vom Host abweichen.");
        }

        private static System.Collections.IEnumerator WaitForPendingRoom()
        {
            // Waits only when ForgeLoad.LastSliced is set; otherwise the build goes on without
            // waiting for room or expedition.
            if (!ForgeLoad.LastSliced) yield break;
            if (PendingJoin()) yield return WaitForRoom();
            // The expedition check runs even when no join was pending, because the guest may
            // already be in the room.
            yield return WaitForRoomExpedition();
        }

        private static System.Collections.IEnumerator WaitForRoomExpedition()
        {
            bool inRoom;
            // Only a guest waits: in a room, online, and not master client. A Photon exception
            // counts as not in a room.
            try { inRoom = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient; }
            catch { inRoom = false; }
            if (!inRoom) yield break;
            LorviNex.Net.SessionState.RefreshRoom();
            var room = LorviNex.Net.SessionState.Room;
            // Skips the wait when the room has no map, the map is already in MapStore, or the
            // expedition lobby is not in the room.
            if (room == null || !room.HasMap || Online.MapStore.Has(room.Cid) || !LorviNex.Net.ExpeditionLobby.InRoom) yield break;
            bool done = false, ok = false;
            // The callback sets the captured done and ok locals that the loop below polls. A false
            // return from GuestEnsure means no request was started, so there is nothing to wait
            // for.
            if (!LorviNex.Net.ExpeditionLobby.GuestEnsure(room.Cid, (r) => { done = true; ok = r; })) yield break;
            float start = UnityEngine.Time.realtimeSinceStartup;
            Plugin.Log.LogInfo($"[Forge/Net] Raumkarte ist eine Expedition, die hier erst entsteht – der Aufbau wartet (höchstens {ExpeditionWaitSeconds:0} s).");
            yield return ForgeLoad.Stage("Expedition zusammensetzen", "Assembling the expedition", WeightFinish);
            while (!done && UnityEngine.Time.realtimeSinceStartup - start < ExpeditionWaitSeconds)
            {
                float s = UnityEngine.Time.realtimeSinceStartup - start;
                ForgeLoad.Step($"{UnityEngine.Mathf.CeilToInt(ExpeditionWaitSeconds - s)} s", s / ExpeditionWaitSeconds);
                yield return ForgeLoad.Frame;
            }
            float t = UnityEngine.Time.realtimeSinceStartup - start;
            // Separates three outcomes in the log: assembled, finished without a usable map, and
            // timed out.
            if (done && ok)
                Plugin.Log.LogInfo($"[Forge/Net] Expedition nach {t:0.0} s zusammengesetzt – der Aufbau nimmt sie.");
            else
                Plugin.Log.LogWarning($"[Forge/Net] Expedition nach {t:0.0} s {(done ? "nicht zusammensetzbar" : "noch nicht fertig")} – die Karte des Hosts fehlt hier.");
        }

        /// <summary>Noch ein Beitritt in Gang, ohne dass Photon im Raum ist?</summary>
        private static bool PendingJoin()
        {
            // Being in the room ends the wait first; after that, either a pending map id or a
            // Connecting join stage counts as pending. Any exception returns false, so wait loops
            // end instead of hanging.
            try
            {
                if (PhotonNetwork.InRoom) return false;
                if (!string.IsNullOrEmpty(LorviNex.Net.MapResolver.PendingCid?.Invoke())) return true;
                return LorviNex.Net.JoinFlow.Stage == LorviNex.Net.JoinStage.Connecting;
            }
            catch { return false; }
        }

        private static System.Collections.IEnumerator RunSteps(MapHandler mapHandler, LevelGeneration levelGen, System.Diagnostics.Stopwatch watch)
        {
            // The waits happen before Atomic is raised, so waiting frames are not part of the
            // atomic section.
            yield return WaitForPendingRoom();

            // atomic records whether this run still holds its Atomic increment, and frozen whether
            // it set FreezeWorld. Each release point checks the flag, so the counter is
            // decremented at most once per increment.
            ForgeLoad.Atomic++;
            bool atomic = true;
            bool frozen = false;
            yield return ForgeLoad.Stage("Karte lesen", "Reading map", WeightMap);

            BuildClock.Mark("Karte lesen");
            using (Step("Netz-IDs vorbereiten"))
            {
                // Net IDs are prepared before any objects are created; a failure is logged and the
                // build continues.
                try { LorviNex.Net.NetViews.BeginScene(); }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Netz-IDs vorbereiten: " + ex); }
            }
            // Clears state left from a previous build so that overrides, templates, deferred props
            // and segment records do not carry over into this one.
            NativeOverrides.Originals.Clear();
            SceneTemplates.Clear();
            MapBuilder.DeferredProps.Clear();
            SegmentPlacer.Forget();
            SegmentCopier.Forget();
            SegmentOff.Forget();
            TerrainGround.Forget();
            StageFires.Forget();
            LightVolumeExtender.Forget(false);
            LorviNex.Patches.FogCutoutPatch.Forget();
            EndingPlacer.Forget();
            NadirStatue.Forget();

            PeakMap map;
            bool loaded;
            // LoadMap returns false only when the host's map is missing, mismatched or unreadable;
            // then the build stops. True with a null map means probe mode.
            using (Step("Karte lesen")) loaded = LoadMap(out map);
            // Clears the directory whenever no map is loaded, so later steps do not read a
            // previous map's folder.
            if (map == null) ActiveMapDir = null;
            if (!loaded)
            {
                ActiveMap = null;
                Plugin.Log.LogWarning("[Forge] Aufbau übersprungen – die Karte des Hosts liegt hier nicht vor (siehe [Forge/Net]).");
                if (atomic) { ForgeLoad.Atomic--; atomic = false; }
                yield break;
            }
            ActiveMap = map;
            int seed = ResolveSeed(map);
            // Without a map, a default BaseSpec supplies biomes, stripping and prune options.
            var spec = map?.Base ?? new BaseSpec();
            // Null becomes "none" and the value is lower-cased, so unknown values fall to the
            // default text "island stays". This switch only picks log text; NativeStripper.Apply
            // receives the spec itself.
            string strip = (spec.StripNative ?? "none").ToLowerInvariant();
            string stripText = strip switch
            {
                "naked" => "Originalinsel wird GERAEUMT (nackt, auch Startinsel und Plateaus)",
                "all" => "Originalinsel wird GERAEUMT (leeres Blatt)",
                "props" => "Originalinsel ohne Streuobjekte",
                _ => "Originalinsel bleibt stehen",
            };
            Plugin.Log.LogInfo(map == null
                ? $"[Forge] Aufbau startet. Keine Karte geladen (Sondiermodus), Seed={seed} ({LorviNex.Net.MapResolver.LastSeedFrom})"
                : $"[Forge] Aufbau startet. Karte '{map.Id}' Rev. {map.Revision}, Seed={seed} ({LorviNex.Net.MapResolver.LastSeedFrom}) — {stripText}.");
            yield return ForgeLoad.Stage("Biome wählen", "Choosing biomes", WeightBiomes);

            // The global generator is seeded right before biome selection and config steps, so
            // their random choices follow the resolved seed.
            UnityEngine.Random.InitState(seed);
            // Every PeakHandler, inactive ones included, is switched off for the build and
            // switched back on in the finishing stage.
            var peaks = UnityEngine.Object.FindObjectsByType<PeakHandler>(UnityEngine.FindObjectsInactive.Include, UnityEngine.FindObjectsSortMode.None);
            foreach (var peak in peaks) peak.gameObject.SetActive(false);
            BuildClock.Mark("Biome & Varianten");
            using (Step("Biome wählen")) SelectBiomes(levelGen, spec.Biomes);
            IGenConfigStep[] configSteps;
            using (Step("Varianten festschreiben"))
            {
                // Config steps include inactive children. Each failure is logged on its own so the
                // remaining steps still run.
                configSteps = levelGen.GetComponentsInChildren<IGenConfigStep>(true);
                foreach (var configStep in configSteps)
                {
                    try { configStep.RunStep(); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] GenConfigStep fehlgeschlagen: " + ex.Message); }
                }
            }
            Plugin.Trace($"[Forge] {configSteps.Length} GenConfigSteps ausgeführt.");
            yield return ForgeLoad.Stage("Bausteine laden", "Loading assets", WeightAssets);

            BuildClock.Mark("Kataloge");
            using (Step("eigene Assets"))
            {
                // In probe mode ActiveMapDir is null here.
                try { AssetLibrary.LoadAll(ActiveMapDir, null); }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Eigene Assets: " + ex); }
            }
            // Unlike the neighbouring catalogs, these two rebuilds are not caught, so an exception
            // propagates out of RunSteps and ends the build through BuildSteps' finally.
            using (Step("Prefab-Katalog")) PrefabCatalog.Rebuild();
            using (Step("Material-Katalog")) MaterialCatalog.Rebuild();
            using (Step("Aufstell-Profile"))
            {
                try { PlacementProfiles.Rebuild(); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Aufstell-Profile: " + ex.Message); }
            }
            using (Step("Fels-Materialien"))
            {
                try { RockLook.Rebuild(); }
                catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Fels-Materialien: " + ex.Message); }
            }
            using (Step("Gefahren-Katalog"))
            {
                try { HazardCatalog.Rebuild(); }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Gefahren-Katalog fehlgeschlagen: " + ex); }
            }
            yield return ForgeLoad.Stage("Insel ausdünnen", "Pruning island", WeightPrune);

            BuildClock.Mark("Biome ausdünnen");
            // Biomes are pruned either here or after generation, depending on
            // PruneBeforeGeneration; exactly one of the two calls runs.
            if (spec.PruneBeforeGeneration)
                using (Step("Biome entfernen")) PruneUnselectedBiomes(levelGen);
            using (Step("Spawner leeren"))
            {
                // Transforms are synced after clearing so physics queries in later steps see the
                // current scene.
                mapHandler.GetComponent<PropGrouper>()?.ClearAll();
                UnityEngine.Physics.SyncTransforms();
            }
            // The base heightfield is sampled before the island is stripped and custom content is
            // built.
            if (HeightfieldNow)
            {
                using (Step("Basiskarte abtasten"))
                {
                    try { TerrainProbe.ExportBase(); }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Basiskarte fehlgeschlagen: " + ex); }
                }
            }
            BuildClock.Mark("Originalinsel räumen");
            using (Step("Originalinsel räumen"))
            {
                if (map != null)
                {
                    // The statue is prepared before the native island is stripped.
                    try { NadirStatue.Prepare(map); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Nadir-Statue: " + ex.Message); }
                }
                // HideVoid runs here with true and again after generation with false, using a
                // fresh report each time.
                var stripped = NativeStripper.Apply(spec, mapHandler, new BuildReport());
                if (map != null) NativeStripper.HideVoid(map, new BuildReport(), true);
                // Physics is synced only when the stripper removed renderers or spawners.
                if (stripped.Renderers > 0 || stripped.Spawners > 0) UnityEngine.Physics.SyncTransforms();
            }
            // Originals are recorded even without a map, and before copies or moves change the
            // segment roots.
            using (Step("Segmente versetzen")) SegmentPlacer.RememberOriginals(mapHandler, spec);
            if (map != null)
            {
                using (Step("Segment-Kopien"))
                {
                    try
                    {
                        // In diagnose mode the log lists the copy keys instead of ending with a
                        // period.
                        int copies = SegmentCopier.Apply(map, mapHandler);
                        if (copies > 0)
                            Plugin.Log.LogInfo($"[Forge] {copies} Segment-Kopie(n) angelegt" + (Diagnose ? ": " + string.Join(", ", SegmentPlacer.CopyKeys) : "."));
                    }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Segment-Kopien: " + ex); }
                }
                int moved;
                // In diagnose mode each moved segment is listed with its key, offset and yaw.
                using (Step("Segmente versetzen")) moved = SegmentPlacer.Apply(map, new BuildReport());
                if (moved > 0)
                    Plugin.Log.LogInfo($"[Forge] {moved} Segmentwurzel(n) versetzt" + (Diagnose
                        ? ": " + string.Join(", ", map.Base.SegmentMoves.Select(kv => $"{kv.Key} {TerrainBuilder.Fmt(TerrainBuilder.Vec(kv.Value.Offset))} {kv.Value.Yaw:0}°"))
                        : "."));
            }
            yield return ForgeLoad.Stage("Gelände bauen", "Building terrain", ContentWeight(map));

            BuildClock.Mark("eigener Inhalt");
            // Stage offsets and flow recordings are forgotten before new content is built and
            // offsets are applied.
            LorviNex.Expedition.StageOffsets.Forget();
            LorviNex.Expedition.FlowRecording.Forget();
            // The step scope stays open while the nested content sequence runs, so its timing
            // spans every frame of that sequence.
            using (Step("Inhalt bauen"))
                yield return BuildContentSteps(map, mapHandler);
            if (map != null)
            {
                // Offsets are applied after content exists, relative to the map root.
                try { LorviNex.Expedition.StageOffsets.Apply(map, MapBuilder.FindRoot(mapHandler)); }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Etappen versetzen: " + ex); }
            }
            // Clamped to 0..4, so 7 becomes 4 and -1 becomes 0; without a map no start segment is
            // queued.
            StartSegmentJumper.Pending = map == null ? 0 : UnityEngine.Mathf.Clamp(map.Base.StartSegment, 0, 4);
            SpawnPlacer.Pending = ForgeSpawns.Active;
            if (StartSegmentJumper.Pending > 0)
                Plugin.Trace($"[Forge] Startsegment {StartSegmentJumper.Pending} vorgemerkt.");
            // Generation is stripped from unloaded segments and their physics is hidden before the
            // game's generation. Their physics is restored after scattering, or when the build
            // stops for lack of a PropGrouper.
            if (map != null && SegmentOff.Any(map))
            {
                using (Step("Segmente entkernen"))
                {
                    try
                    {
                        SegmentOff.StripOffGeneration(map, mapHandler);
                        SegmentOff.HidePhysics(map, mapHandler);
                    }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Nicht geladene Segmente entkernen: " + ex); }
                }
            }
            yield return ForgeLoad.Stage("Offenheit backen", "Baking openness", WeightSky);

            BuildClock.Mark("Offenheit backen");
            // Baking runs under Guarded, so a failure only logs a warning and the build continues.
            if (map != null)
            {
                using (Step("Offenheit backen"))
                    yield return Guarded(LightVolumeExtender.BakeSkySteps(map, null), error => Plugin.Log.LogWarning("[Forge] Offenheit backen: " + error.Message));
            }
            yield return ForgeLoad.Stage("Spiel-Generierung", "Game generation", WeightGeneration);

            // Constraints are muted only when the spec asks for it and no sky field is baked. A
            // baked field keeps them active regardless of the spec.
            if (spec.MuteVolumeLightConstraints && !ForgeSkyField.Ready)
            {
                int muted;
                using (Step("PSC_VolumeLight stummschalten")) muted = MapBuilder.MuteVolumeLightConstraints();
                if (muted > 0)
                    Plugin.Log.LogInfo($"[Forge] {muted} PSC_VolumeLight-Constraints stummgeschaltet (kein gebackenes Licht-Volumen vorhanden).");
            }
            else if (ForgeSkyField.Ready)
            {
                Plugin.Log.LogInfo("[Forge] PSC_VolumeLight bleibt aktiv – die Offenheit ist gebacken.");
            }
            var grouper = mapHandler.GetComponent<PropGrouper>();
            // Without a PropGrouper the build stops here, after restoring segment physics hidden
            // earlier.
            if (grouper == null)
            {
                Plugin.Log.LogError("[Forge] Kein PropGrouper auf dem Map-Root.");
                SegmentOff.RestorePhysics();
                yield break;
            }
            using (Step("Generierung vorbereiten"))
            {
                // The grouper is cleared again, and the light volume resized, right before the
                // game's generation.
                grouper.ClearAll();
                if (LightVolume.TryGetInstance(out var lightVolume) && lightVolume != null) lightVolume.SetSize();
                UnityEngine.Physics.SyncTransforms();
            }
            if (map != null)
            {
                using (Step("Insel-Objekte (vorher)"))
                {
                    // Overrides are applied before scattering and again after it.
                    try { NativeOverrides.Apply(map, mapHandler, new BuildReport()); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Insel-Objekte (vor dem Streuen): " + ex.Message); }
                }
            }
            if (map != null)
            {
                using (Step("Spawner abgeschalteter Segmente"))
                {
                    try { SegmentOff.MuteOffSpawners(map, mapHandler); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Spawner abgeschalteter Segmente: " + ex.Message); }
                }
            }
            int parked = 0;
            // With ScatterOnce, custom areas are parked so the game's pass skips them and unparked
            // afterwards. The parked count comes from Park.
            if (map != null && map.Base.ScatterOnce)
                parked = ScatterBuilder.Park(MapBuilder.FindRoot(mapHandler));
            BuildClock.Mark("Generierung des Spiels");
            Plugin.Trace("[Forge] PropGrouper.RunImmediatelySimple() …");
            // Runs the game's own prop generation pass.
            using (Step("Generierung des Spiels")) grouper.RunImmediatelySimple();
            if (parked > 0)
            {
                ScatterBuilder.Unpark();
                Plugin.Trace($"[Forge] {parked} eigene Fläche(n) liefen im Durchgang des Spiels nicht mit – sie streuen gleich mit fester Saat.");
            }
            if (map != null)
            {
                using (Step("Etappen-Feuer"))
                {
                    try
                    {
                        var report = new BuildReport();
                        // Fires are collected before the stripper removes fire proxies, fire
                        // groups, void objects and global spawns. StageFires.Apply then runs last,
                        // and all share one report.
                        StageFires.Collect(map, mapHandler);
                        NativeStripper.RemoveFireProxies(report);
                        NativeStripper.StripFireGroups(map, mapHandler, report);
                        NativeStripper.HideVoid(map, report, false);
                        NativeStripper.StripGlobalSpawns(map, mapHandler, report);
                        StageFires.Apply(map, report, true);
                        UnityEngine.Physics.SyncTransforms();
                    }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Etappen-Feuer: " + ex); }
                }
            }
            // Example: 4 scatter areas weigh 50 + 150 × 4 = 650.
            yield return ForgeLoad.Stage("Flächen streuen", "Scattering areas", 50f + WeightSky * (map?.Scatters?.Count ?? 0));

            BuildClock.Mark("eigene Flächen streuen");
            if (map != null)
            {
                // Off-segment physics is hidden again for the scatter search and restored in the
                // finally below.
                if (SegmentOff.Any(map))
                {
                    try { SegmentOff.HidePhysics(map, mapHandler); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Nicht geladene Segmente (nach der Generierung): " + ex.Message); }
                }
                int reran = 0;
                try
                {
                    using (Step("eigene Flächen streuen"))
                    {
                        var root = MapBuilder.FindRoot(mapHandler);
                        // One reroll is resolved per run, and variants share it; the preview roll
                        // is cleared.
                        ScatterBuilder.RunReroll = LorviNex.Net.MapResolver.ResolveReroll(map);
                        ForgeVariants.RunRoll = ScatterBuilder.RunReroll;
                        ForgeVariants.PreviewRoll = null;
                        int rerolls = LorviNex.Net.MapResolver.RerollCount(map);
                        if (rerolls > 0)
                            Plugin.Log.LogInfo(!ScatterBuilder.RunReroll.HasValue
                                ? $"[Forge] {rerolls} Würfel-Fläche(n) streuen mit fester Saat (Vorschau: Edit-Flug oder kein Streu-Würfel im Raum)."
                                : $"[Forge] {rerolls} Würfel-Fläche(n) streuen neu (Streu-Würfel {ScatterBuilder.RunReroll.Value}, gleich für alle Spieler dieses Laufs) – nach allen festen, ohne Platzierungs-Cache.");
                        ScatterCacheSession cache = null;
                        // If the cache cannot be opened it stays null, and every area is searched.
                        try { cache = ScatterCache.Open(map, ActiveMapDir, root, ScatterCache.BuildMode()); }
                        catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: nicht geöffnet – alle Flächen werden gesucht: " + ex.Message); }
                        // Predicts whether every area can be replayed from the recording; searched
                        // counts the areas that still need a search.
                        bool fullReplay = MapBuilder.PredictFullReplay(map, root, cache, out string why, out int searched);
                        // A guest may fetch the host's recording only when the search is partial,
                        // something must be searched, the cache is the shipped one and a sliced
                        // load is busy.
                        if (!fullReplay && searched > 0 && cache != null && cache.Mode == ScatterCacheMode.Shipped && ForgeLoad.Busy)
                        {
                            if (LorviNex.Net.ScatterShare.GuestShouldFetch(out string reason))
                            {
                                Plugin.Log.LogInfo("[Forge/Net] Eigene Platzierungs-Aufzeichnung würde nicht ganz abgespielt (" + why + ") – hole die des Hosts.");
                                // The world is frozen and the atomic hold released before the
                                // fetch, which yields across frames.
                                ForgeLoad.FreezeWorld = true;
                                frozen = true;
                                if (atomic) { ForgeLoad.Atomic--; atomic = false; }
                                ScatterCache.CacheFile hostFile = null;
                                yield return LorviNex.Net.ScatterShare.GuestFetch(map, ActiveMapDir, f => hostFile = f);
                                if (hostFile != null)
                                {
                                    ScatterCacheSession hostCache = null;
                                    // HostOverride is set only around this Open. The catch ensures
                                    // it is cleared again even when Open throws.
                                    ScatterCache.HostOverride = hostFile;
                                    try { hostCache = ScatterCache.Open(map, ActiveMapDir, root, ScatterCacheMode.Host); }
                                    catch (System.Exception ex) { Plugin.Log.LogWarning("[Forge] Platzierungs-Cache (Host-Vorgabe): nicht geöffnet – " + ex.Message); }
                                    ScatterCache.HostOverride = null;
                                    if (hostCache != null)
                                    {
                                        cache = hostCache;
                                        // The world unfreezes only if the host's recording gives a
                                        // full replay; otherwise it stays frozen for the search
                                        // below.
                                        fullReplay = MapBuilder.PredictFullReplay(map, root, cache, out why);
                                        if (fullReplay)
                                        {
                                            ForgeLoad.FreezeWorld = false;
                                            frozen = false;
                                        }
                                        else
                                        {
                                            Plugin.Log.LogWarning("[Forge/Net] Auch mit der Aufzeichnung des Hosts wird gesucht (" + why + ") – die Welt kann abweichen.");
                                        }
                                    }
                                }
                            }
                            else if (ScatterCache.MultiplayerFlight)
                            {
                                Plugin.Log.LogInfo("[Forge/Net] Aufzeichnung des Hosts nicht abfragbar (" + reason + ") – es wird gesucht (" + why + ").");
                            }
                        }
                        // A partial replay during a busy load freezes the world, unless the
                        // FreezeSearch config is false; a missing config counts as true.
                        bool freezeSearch = !fullReplay && ForgeLoad.Busy && (ForgeLoad.FreezeSearch?.Value ?? true);
                        if (ForgeLoad.Busy)
                            Plugin.Log.LogInfo(fullReplay
                                ? "[Forge/Load] Streuen in Zeitscheiben: alle Flächen kommen aus der Aufzeichnung."
                                : freezeSearch
                                    ? "[Forge/Load] Streuen in Zeitscheiben bei angehaltener Welt (Suche fragt die Physik ab: " + why + ")."
                                    : "[Forge/Load] Streuen am Stück (Suche fragt die Physik ab: " + why + ").");
                        if (freezeSearch)
                        {
                            ForgeLoad.FreezeWorld = true;
                            frozen = true;
                            ForgeLoad.Step("", 0f);
                        }
                        // The atomic hold is released for replayed or frozen scattering. Otherwise
                        // scattering runs in one piece inside it.
                        if ((fullReplay || freezeSearch) && atomic) { ForgeLoad.Atomic--; atomic = false; }
                        // One frame passes so the frozen world is in effect before the search
                        // starts.
                        if (freezeSearch) yield return ForgeLoad.Frame;
                        // The callback stores how many areas were rescattered with a fixed seed.
                        yield return MapBuilder.RunScattersSteps(map, root, cache, n => reran = n);
                        // The atomic hold is taken back after scattering; when the world was not
                        // frozen, a frame passes first.
                        if (!atomic)
                        {
                            if (!frozen) yield return ForgeLoad.Frame;
                            ForgeLoad.Atomic++;
                            atomic = true;
                        }
                        // The cache is committed, and a cache that did not come from the host is
                        // handed to ScatterShare for sharing.
                        cache?.Commit();
                        if (cache != null && !cache.FromHost) LorviNex.Net.ScatterShare.HostAfterBuild(cache);
                    }
                }
                finally
                {
                    // Runs even if scattering throws. ForgeVariants.RunRoll is kept because
                    // variant groups read it below.
                    ScatterBuilder.RunReroll = null;
                    if (SegmentOff.HiddenCount > 0)
                        using (Step("Segmente wieder in die Physik")) SegmentOff.RestorePhysics();
                }
                if (reran > 0)
                    Plugin.Trace($"[Forge] {reran} Streuflächen mit fester Saat neu gestreut.");
            }
            if (map != null)
            {
                using (Step("Insel-Objekte (nachher)"))
                {
                    try { NativeOverrides.Apply(map, mapHandler, new BuildReport()); }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Insel-Objekte: " + ex); }
                }
                try
                {
                    var report = new BuildReport();
                    // Scene templates are registered before the deferred props that use them are
                    // built.
                    using (Step("Insel-Bausteine holen")) SceneTemplates.RegisterFromMap(map, mapHandler, report);
                    int deferred;
                    using (Step("zurückgestellte Objekte")) deferred = MapBuilder.BuildDeferred(map, mapHandler, report);
                    if (deferred > 0)
                        Plugin.Trace($"[Forge] {deferred} Insel-Baustein-Objekte nachgesetzt.");
                }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Insel-Bausteine: " + ex); }
                using (Step("Würfel-Verbünde"))
                {
                    // Variant groups are applied with the same roll that scattering used.
                    try { ForgeVariants.Apply(map, MapBuilder.FindRoot(mapHandler), ForgeVariants.RunRoll, true); }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Würfel-Verbünde: " + ex); }
                }
                using (Step("Ströme neu berechnen"))
                {
                    try
                    {
                        // Flows are retraced on the finished scene and then recorded for the map
                        // directory.
                        ForgeFlow.RetraceAll();
                        LorviNex.Expedition.FlowRecording.Record(map, ActiveMapDir);
                    }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Ströme neu berechnen: " + ex); }
                }
            }
            yield return ForgeLoad.Stage("Nacharbeit", "Finishing", WeightFinish);

            BuildClock.Mark("Nacharbeit");
            using (Step("Nacharbeit"))
            {
                if (FakeItemManager.Instance != null) FakeItemManager.Instance.RefreshList();
                mapHandler.DetectBiomes();
            }
            // The later prune path, used when PruneBeforeGeneration is off.
            if (!spec.PruneBeforeGeneration)
                using (Step("Biome entfernen")) PruneUnselectedBiomes(levelGen);
            // The null check skips handlers whose objects were destroyed after they were
            // collected.
            foreach (var peak in peaks)
                if (peak != null) peak.gameObject.SetActive(true);
            // Atomic and freeze are released before the lighting stage.
            if (atomic) { ForgeLoad.Atomic--; atomic = false; }
            if (frozen) { ForgeLoad.FreezeWorld = false; frozen = false; }
            yield return ForgeLoad.Stage("Licht", "Lighting", WeightLight);

            if (map != null)
            {
                using (Step("Ende verlegen"))
                {
                    try { EndingPlacer.Apply(map, mapHandler); }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Ende verlegen: " + ex); }
                }
                using (Step("Segmente abschalten"))
                {
                    try
                    {
                        // Segments are switched off after the ending is placed; the count is
                        // logged only when non-zero.
                        int off = SegmentOff.Apply(map, mapHandler, true);
                        if (off > 0) Plugin.Log.LogInfo($"[Forge] {off} Segment(e) nicht geladen.");
                    }
                    catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Segmente abschalten: " + ex); }
                }
                BuildClock.Mark("Lichtvolumen");
                using (Step("Lichtvolumen erweitern"))
                    yield return Guarded(LightVolumeExtender.ApplySteps(map, false), error => Plugin.Log.LogError("[Forge] Lichtvolumen erweitern: " + error));
            }
            // Segment repair runs with or without a map.
            using (Step("Segment-Reparatur")) SegmentRepair.Apply(mapHandler);
            watch.Stop();
            // InBuild is cleared here, before the summary and export, and once more in BuildSteps'
            // finally.
            InBuild = false;
            Plugin.Log.LogInfo($"[Forge] Aufbau fertig in {watch.ElapsedMilliseconds} ms. Biome: " + string.Join(", ", mapHandler.biomes));
            string summary = BuildClock.Summary();
            string details = BuildClock.Details();
            // The slowest-step and misfit lines appear only in diagnose mode; null or empty
            // entries are skipped.
            var lines = new[]
            {
                summary,
                details,
                Diagnose ? BuildClock.Slowest(6) : null,
                Diagnose ? BuildClock.Misfits() : null,
            };
            foreach (var line in lines)
                if (!string.IsNullOrEmpty(line)) Plugin.Log.LogInfo("[Forge] " + line);
            // Seed and biomes are kept for later exports, including manual ones.
            MapExporter.LastSeed = seed.ToString();
            MapExporter.LastBiomes = string.Join(", ", mapHandler.biomes);
            // The keep-alive is pumped between exports. The surface and landmark exports pair with
            // the base heightfield sampled earlier.
            if (ExportsNow)
            {
                var exportWatch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    NetKeepAlive.Pump("Export Summary/Gameplay");
                    MapExporter.Export(new[] { ExportLevel.Summary, ExportLevel.Gameplay });
                    if (HeightfieldNow)
                    {
                        NetKeepAlive.Pump("Export Höhenfeld");
                        TerrainProbe.ExportSurface();
                        NetKeepAlive.Pump("Export Landmarken");
                        LandmarkExporter.Export();
                    }
                }
                catch (System.Exception ex) { Plugin.Log.LogError("[Forge] Auto-Export fehlgeschlagen: " + ex); }
                Plugin.Log.LogInfo($"[Forge] Auto-Export (Edit-Flug): {exportWatch.ElapsedMilliseconds} ms im Hauptthread, die Dateien schreibt ein Hintergrund-Thread.");
            }
            else if (Plugin.AutoExport.Value)
            {
                Plugin.Trace("[Forge] Auto-Export übersprungen: nur im Edit-Flug (von Hand: F9/F10/F11).");
            }
        }

        /// <summary>
        /// There are four results. A resolver problem returns false. An empty path returns true
        /// with no map (probe mode). A loaded map that fails Verify returns false. An unreadable
        /// file returns false for room or pending sources and otherwise continues without a map.
        /// </summary>
        private static bool LoadMap(out PeakMap map)
        {
            map = null;
            string path = ResolveMapPath(out var source, out var problem);
            if (problem != null)
            {
                LorviNex.Net.MapResolver.HandleMissing(problem);
                return false;
            }
            if (string.IsNullOrWhiteSpace(path)) return true;
            if (MapLoader.TryLoad(path, out var loaded, out var errors))
            {
                // Verify compares the loaded map with its directory and source; any mismatch text
                // counts as a missing map.
                string dir = LorviNex.Net.MapResolver.DirOf(path);
                string mismatch = LorviNex.Net.MapResolver.Verify(dir, loaded, source);
                if (mismatch != null)
                {
                    LorviNex.Net.MapResolver.HandleMissing(mismatch);
                    return false;
                }
                ActiveMapDir = dir;
                Plugin.Log.LogInfo("[Forge] Karte geladen: '" + loaded.Id + "' — " + loaded.Title);
                map = loaded;
                return true;
            }
            foreach (var error in errors)
                Plugin.Log.LogError("[Forge] Karte: " + error);
            if (source == LorviNex.Net.MapSource.Room || source == LorviNex.Net.MapSource.Pending)
            {
                LorviNex.Net.MapResolver.HandleMissing(LorviNex.Net.MapResolver.Unreadable(path, errors));
                return false;
            }
            Plugin.Log.LogWarning("[Forge] Fahre ohne Karte fort.");
            return true;
        }

        private static string ResolveMapPath(out LorviNex.Net.MapSource source, out string problem)
        {
            return LorviNex.Net.MapResolver.ResolveForBuild(out source, out problem);
        }

        private static int ResolveSeed(PeakMap map)
        {
            return LorviNex.Net.MapResolver.ResolveSeed(map);
        }

        /// <summary>
        /// With a map, the map builder's steps are nested here; without one, probe geometry is
        /// built only when BuildProbe is on.
        /// </summary>
        private static System.Collections.IEnumerator BuildContentSteps(PeakMap map, MapHandler mapHandler)
        {
            if (map != null)
            {
                yield return MapBuilder.BuildSteps(map, mapHandler, null);
                yield break;
            }
            if (Plugin.BuildProbe.Value) ProbeGeometry.Build(mapHandler);
        }

        /// <summary>
        /// SlotOptions gets one entry per selector with its biome type names. Wanted names are
        /// matched by slot index and parsed case-insensitively. A missing or unparseable name falls
        /// back to a random Select().
        /// </summary>
        private static void SelectBiomes(LevelGeneration levelGen, string[] wanted)
        {
            var selectors = levelGen.GetComponentsInChildren<BiomeSelector>(true);
            wanted = wanted ?? System.Array.Empty<string>();
            SlotOptions.Clear();
            ChosenBiomes.Clear();
            foreach (var selector in selectors)
            {
                var options = new System.Collections.Generic.List<string>();
                foreach (var option in selector.Biomes)
                {
                    if (option?.biomeParent != null)
                        options.Add(option.biomeParent.biomeType.ToString());
                }
                SlotOptions.Add(options.ToArray());
            }
            // Example: two wanted names and three selectors leave slot 3 random, as does a slot
            // whose name fails to parse.
            for (int i = 0; i < selectors.Length; i++)
            {
                if (i < wanted.Length && System.Enum.TryParse(wanted[i], true, out Biome.BiomeType type))
                {
                    selectors[i].Select(type);
                    Plugin.Trace($"[Forge] Slot {i + 1}: {type}");
                }
                else
                {
                    selectors[i].Select();
                    Plugin.Trace($"[Forge] Slot {i + 1}: zufällig (kein oder unbekannter Wunsch).");
                }
                // Records the first active option after selection. A slot with no active option
                // adds nothing, so ChosenBiomes can be shorter than SlotOptions.
                foreach (var option in selectors[i].Biomes)
                {
                    if (option?.biomeParent != null && option.biomeParent.gameObject.activeSelf)
                    {
                        ChosenBiomes.Add(option.biomeParent.biomeType.ToString());
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every inactive biome parent, which after SelectBiomes are the options not
        /// chosen.
        /// </summary>
        private static void PruneUnselectedBiomes(LevelGeneration levelGen)
        {
            int removed = 0;
            foreach (var selector in levelGen.GetComponentsInChildren<BiomeSelector>(true))
            {
                foreach (var option in selector.Biomes)
                {
                    if (option?.biomeParent != null && !option.biomeParent.gameObject.activeSelf)
                    {
                        UnityEngine.Object.DestroyImmediate(option.biomeParent.gameObject);
                        removed++;
                    }
                }
            }
            Plugin.Trace($"[Forge] {removed} nicht gewählte Biome entfernt.");
        }

        /// <summary>
        /// Both lists are cleared and refilled by each SelectBiomes call.
        /// </summary>
        internal static readonly System.Collections.Generic.List<string[]> SlotOptions = new();
        internal static readonly System.Collections.Generic.List<string> ChosenBiomes = new();

        /// <summary>
        /// Pumps the network keep-alive when a step opens and closes, and times the step with
        /// BuildClock. The null check in Dispose covers a default-constructed struct with no clock.
        /// </summary>
        private readonly struct StepScope : System.IDisposable
        {
            private readonly System.IDisposable _clock;

            internal StepScope(string name)
            {
                NetKeepAlive.Pump(name);
                _clock = BuildClock.Step(name);
            }

            public void Dispose()
            {
                _clock?.Dispose();
                NetKeepAlive.Pump(false);
            }
        }
    }
}
