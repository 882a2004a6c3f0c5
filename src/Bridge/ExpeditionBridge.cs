/*
 * Exposes debug and test commands to an editor bridge: each static method is bound to a command
 * name through BridgeMethod and receives a JSON parameter object and a job. Every handler either
 * finishes the job with a JObject result, throws to reject the call, or passes job.Complete as a
 * callback when the work outlasts the call. Long-running probes (stream, level load, far clip)
 * only start here and report later through separate state commands that the caller polls. Most
 * work is delegated to ExpeditionRun, StreamProbe, LevelQuarantine, ExpeditionComposer and game
 * singletons. The remaining code reads scene objects directly and turns them into reports or a
 * geometry hash.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.Profiling;

namespace LorviNex.Bridge;

/// <summary>Bridge-Befehle zum Testen von Expeditionen und für Debugproben.</summary>
internal static class ExpeditionBridge
{
    /// <summary>
    /// Hands back whatever ExpeditionRun.State() returns as the job result; expedition.jump ends
    /// with the same call, so both commands report in the same shape.
    /// </summary>
    [BridgeMethod("expedition.state")]
    private static void State(JObject p, EditorBridge.Job job)
        => job.Complete(ExpeditionRun.State());

    /// <summary>Zündet das Lagerfeuer der aktuellen Etappe.</summary>
    [BridgeMethod("expedition.light")]
    private static void Light(JObject p, EditorBridge.Job job)
    {
        // Guard first: without a running expedition there is no current stage whose fire could be
        // looked up.
        if (!ExpeditionRun.Running) throw new System.InvalidOperationException(
            "Keine Expedition aktiv (Karte ohne expedition-Block, Editor offen oder keine Forge-Sitzung).");
        // FireOf yields null for a stage without a campfire, which the ?? throw turns into an
        // error. The message counts stages from 1 (Current + 1), while the reply field "stage"
        // below stays 0-based.
        var fire = ExpeditionRun.FireOf(ExpeditionRun.Current)
                   ?? throw new System.InvalidOperationException(
                       $"Etappe {ExpeditionRun.Current + 1} hat kein Lagerfeuer (letzte Etappe endet am Gipfel).");
        // A fire that exists but sits in an inactive hierarchy is rejected before DebugLight is
        // called.
        if (!fire.gameObject.activeInHierarchy) throw new System.InvalidOperationException("Lagerfeuer ist nicht aktiv.");
        fire.DebugLight();
        // The job completes right after lighting. The stage change itself runs on afterwards,
        // which is why the hint tells the caller to wait and then poll expedition.state.
        job.Complete(new JObject
        {
            ["stage"] = ExpeditionRun.Current,
            ["hint"] = "Wechsel dauert ~8–10 s (Nebel holt auf, 1 s, umschalten, Titel, Nebel deckt auf). Danach expedition.state.",
        });
    }

    /// <summary>Streaming-Probe starten oder zurücksetzen; das Ergebnis liefert debug.stream.state.</summary>
    [BridgeMethod("debug.stream")]
    private static void Stream(JObject p, EditorBridge.Job job)
    {
        // clear=true short-circuits: the probe is only reset and nothing is started, whatever
        // other keys are present.
        if (p.Value<bool?>("clear") == true)
        {
            job.Complete(new JObject { ["cleared"] = StreamProbe.Clear() });
            return;
        }
        // Settings start at their own defaults, and each key below overwrites one field only when
        // it is present in the request.
        var settings = new StreamProbe.Settings();
        if (p["count"] != null) settings.Count = p.Value<int>("count");
        if (p["budgetMs"] != null) settings.BudgetMs = p.Value<float>("budgetMs");
        // center needs at least three numbers and area at least two; shorter or non-array values
        // are ignored silently, so the defaults stay.
        if (p["center"] is JArray c && c.Count >= 3)
            settings.Center = new Vector3(c[0].Value<float>(), c[1].Value<float>(), c[2].Value<float>());
        if (p["area"] is JArray a && a.Count >= 2) settings.Area = new Vector2(a[0].Value<float>(), a[1].Value<float>());
        if (p["step"] != null) settings.StepActivate = p.Value<bool>("step");
        if (p["chunk"] != null) settings.Chunk = p.Value<int>("chunk");
        if (p["frames"] != null) settings.ActiveFrames = p.Value<int>("frames");
        if (p["keep"] != null) settings.Keep = p.Value<bool>("keep");
        if (p["seed"] != null) settings.Seed = p.Value<int>("seed");
        // Start only kicks the probe off; the result is read later through debug.stream.state.
        StreamProbe.Start(settings);
        job.Complete(new JObject { ["started"] = true, ["hint"] = "debug.stream.state abfragen, bis state = done." });
    }

    /// <summary>
    /// Returns StreamProbe.Result as it stands at the moment of the poll, which may still be
    /// unfinished.
    /// </summary>
    [BridgeMethod("debug.stream.state")]
    private static void StreamState(JObject p, EditorBridge.Job job) => job.Complete(StreamProbe.Result);

    /// <summary>Fernschnitt-Probe mit vorgegebener Sichtweite und Bildanzahl.</summary>
    [BridgeMethod("debug.farclip")]
    private static void FarClip(JObject p, EditorBridge.Job job)
    {
        // far falls back to 0 and frames to 180 when the keys are missing; the job reports only
        // that the run started.
        StreamProbe.RunFarClip(p.Value<float?>("far") ?? 0f, p.Value<int?>("frames") ?? 180);
        job.Complete(new JObject { ["started"] = true });
    }

    /// <summary>Geometriehash einer Etappe: eine Zeile je Marke, dazu Flüsse, Wetterzonen und
    /// Felsmaterialien, alle Positionen relativ zum Etappenversatz.</summary>
    [BridgeMethod("expedition.probe")]
    private static void Probe(JObject p, EditorBridge.Job job)
    {
        // Needs both a generated map and a built root under the MapHandler singleton; either one
        // missing aborts with an error.
        var map = LorviNex.Generation.RuntimeGenerator.ActiveMap
                  ?? throw new System.InvalidOperationException("Keine Karte geladen.");
        // stage defaults to 0. Its offset is subtracted from every reported position, so identical
        // content hashes the same wherever the stage is placed.
        int stage = p.Value<int?>("stage") ?? 0;
        var handler = Zorro.Core.Singleton<MapHandler>.Instance;
        var root = handler != null ? MapBuilder.FindRoot(handler) : null;
        if (root == null) throw new System.InvalidOperationException("Kein Aufbau.");
        var off = StageOffsets.Of(stage);
        // Formats a position relative to the stage offset, rounded to two decimals. Example:
        // offset (1000,0,0) and position (1012.5, 5.257, 0) give "12.5,5.26,0".
        string S(Vector3 v) { v -= off; return $"{System.Math.Round((double)v.x, 2)},{System.Math.Round((double)v.y, 2)},{System.Math.Round((double)v.z, 2)}"; }
        // hash is left unassigned here on purpose. Mix captures it, and it is only called after
        // the seed assignment further down, once all lists are complete.
        ulong hash;
        // FNV-1a style mixing over each UTF-16 char of the string, XOR then multiply by the 64-bit
        // FNV prime. The order in which strings are mixed changes the result.
        void Mix(string s) { foreach (char c in s) { hash ^= c; hash *= 0x100000001B3UL; } }
        var entries = new JArray();
        var flows = new JArray();
        var weather = new JArray();
        // Ordinal sorted dictionary, so material names are enumerated in a fixed order when hashed
        // and reported.
        var rockMaterials = new System.Collections.Generic.SortedDictionary<string, int>(System.StringComparer.Ordinal);
        // Includes inactive tags, so hidden content still counts toward the hash.
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            // Tags that belong to another stage of the same map are skipped.
            if (StageOffsets.StageOf(map, tag) != stage) continue;
            // Nur oberste Marken zählen; verschachtelte würden ihren Inhalt doppelt melden.
            var tagParent = tag.transform.parent;
            // The check starts at the parent, and GetComponentInParent also looks at that parent
            // itself, so a tag directly under another tag is skipped as well.
            if (tagParent != null && tagParent.GetComponentInParent<ForgeTag>(true) != null) continue;
            entries.Add($"{tag.kind}#{tag.index} {S(tag.transform.position)}");
            foreach (var fl in tag.GetComponentsInChildren<ForgeFlow>(true))
                flows.Add($"{tag.kind}#{tag.index} {fl.Total:0.00} m, {fl.Path.Count} P, {fl.EndReason}, {(fl.Path.Count > 0 ? S(fl.Path[0]) + " → " + S(fl.Path[^1]) : "-")}");
            foreach (var zone in tag.GetComponentsInChildren<ForgeEffectZone>(true))
                weather.Add($"{tag.kind}#{tag.index} Zone {S(zone.transform.position)} Größe {zone.Size}");
            var areaWeather = tag.GetComponent<ForgeAreaWeatherLink>();
            if (areaWeather != null && areaWeather.Weather != null)
                foreach (var zone in areaWeather.Weather.GetComponentsInChildren<ForgeEffectZone>(true))
                    weather.Add($"{tag.kind}#{tag.index} Zone {S(zone.transform.position)} Größe {zone.Size} Umriss {(zone.Outline != null && zone.Outline.Length >= 2 ? S(new Vector3(zone.Outline[0], off.y, zone.Outline[1])) : "-")}");
            foreach (var wind in tag.GetComponentsInChildren<WindChillZone>(true))
                weather.Add($"{tag.kind}#{tag.index} Wind {S(wind.windZoneBounds.center)} Größe {wind.windZoneBounds.size}");
            // Rock materials are counted only under Scatter tags; every other kind stops after the
            // weather checks.
            if (tag.kind != ForgeTag.Kind.Scatter) continue;
            foreach (var r in tag.GetComponentsInChildren<Renderer>(true))
                if (r.sharedMaterial != null && RockLook.IsRockMaterial(r.sharedMaterial))
                    rockMaterials[r.sharedMaterial.name] = rockMaterials.TryGetValue(r.sharedMaterial.name, out var n) ? n + 1 : 1;
        }
        // Fallback only when no weather was found under any tag: scans every effect zone in the
        // scene for this stage and adds its hierarchy path. These lines carry no tag prefix.
        if (weather.Count == 0)
            foreach (var zone in Object.FindObjectsByType<ForgeEffectZone>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (StageOffsets.StageOf(map, zone.transform) == stage)
                    weather.Add($"Zone {S(zone.transform.position)} Größe {zone.Size} ({NetDiag.PathOf(zone.transform)})");
        // Seeded with the FNV-1a 64-bit offset basis, then mixed in a fixed order: entries, flows,
        // weather, then name=count for rock materials.
        hash = 0xCBF29CE484222325UL;
        foreach (JToken t in entries) Mix((string)t);
        foreach (JToken t in flows) Mix((string)t);
        foreach (JToken t in weather) Mix((string)t);
        foreach (var (name, n) in rockMaterials) Mix(name + "=" + n);
        job.Complete(new JObject
        {
            ["stage"] = stage,
            ["offset"] = $"{off.x},{off.y},{off.z}",
            ["hash"] = hash.ToString("x16"),
            ["entries"] = entries,
            ["flows"] = flows,
            ["weather"] = weather,
            ["rockMaterials"] = JObject.FromObject(rockMaterials),
        });
    }

    /// <summary>Präzisionsprobe über einige Sekunden; das Ergebnis kommt über den Rückruf.</summary>
    [BridgeMethod("debug.precision")]
    private static void Precision(JObject p, EditorBridge.Job job)
    {
        // The probe needs the local character. The job is not completed here; the callback
        // completes it when the run ends.
        if (Character.localCharacter == null) throw new System.InvalidOperationException("Kein Spieler.");
        // seconds defaults to 3 and is clamped to 0.5–30, so a request for 60 runs for 30.
        PrecisionProbe.Run(Mathf.Clamp(p.Value<float?>("seconds") ?? 3f, 0.5f, 30f),
            r => job.Complete(r));
    }

    /// <summary>Level-Diagnose: Level laden, Teile übernehmen oder freigeben, Speicher, Photon-Callbacks
    /// und Rankenzustand untersuchen.</summary>
    [BridgeMethod("debug.level")]
    private static void Level(JObject p, EditorBridge.Job job)
    {
        // Dispatcher: keys are checked in a fixed order and the first match handles the call and
        // returns. A request carrying both take and level only performs take.
        if (p["take"] != null)
        {
            // offset defaults to zero. scripts and light are on only when explicitly true, while
            // views is on unless explicitly false. asleep becomes a name set, or null when absent.
            var off = p["offset"] is JArray o && o.Count >= 3
                ? new Vector3(o[0].Value<float>(), o[1].Value<float>(), o[2].Value<float>()) : Vector3.zero;
            job.Complete(LevelQuarantine.Take(p.Value<string>("take"), off,
                p.Value<bool?>("scripts") == true, p.Value<bool?>("light") == true,
                p.Value<bool?>("views") ?? true,
                p["asleep"] is JArray a ? new System.Collections.Generic.HashSet<string>(a.Select(x => (string)x)) : null));
            return;
        }
        if (p["release"] != null)
        {
            // release passes its bool straight through; the reply only confirms the start.
            LevelQuarantine.Release(p.Value<bool>("release"));
            job.Complete(new JObject { ["started"] = true });
            return;
        }
        if (p.Value<bool?>("assets") == true)
        {
            // Was liegt im Speicher überhaupt?
            var report = new JObject();
            // Per asset type: total count, total memory, and the twelve name groups using the most
            // memory.
            foreach (var type in new[] { typeof(Mesh), typeof(Texture2D), typeof(Texture3D),
                                          typeof(Material), typeof(GameObject) })
            {
                var all = Resources.FindObjectsOfTypeAll(type);
                // Names are cut to 30 characters before grouping, so variants that share a long
                // prefix are merged. Memory is divided by 1048576 to get MB.
                var byName = all.GroupBy(o => o.name.Length > 30 ? o.name[..30] : o.name)
                    .Select(g => (Key: g.Key, N: g.Count(), MB: g.Sum(Profiler.GetRuntimeMemorySizeLong) / 1048576.0))
                    .OrderByDescending(g => g.MB).Take(12);
                report[type.Name] = new JObject
                {
                    ["count"] = all.Length,
                    ["MB"] = System.Math.Round((double)all.Sum(Profiler.GetRuntimeMemorySizeLong) / 1048576.0, 1),
                    ["top"] = new JArray(byName.Select(g => $"{g.Key}: {g.N} × {System.Math.Round(g.MB, 1)} MB")),
                };
            }
            // Wurzelobjekte ohne Szene.
            var roots = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => !g.scene.IsValid() && g.transform.parent == null);
            // Lists the 40 most frequent root names. The enumerable is evaluated again for the
            // total count below, so both queries scan all loaded objects.
            report["prefabRoots"] = new JArray(roots.GroupBy(g => g.name).OrderByDescending(g => g.Count())
                .Take(40).Select(g => $"{g.Key} ×{g.Count()}"));
            report["prefabRootCount"] = roots.Count();
            job.Complete(report);
            return;
        }
        if (p.Value<bool?>("holders") == true)
        {
            job.Complete(LevelQuarantine.Holders());
            return;
        }
        if (p.Value<bool?>("holders2") == true)
        {
            job.Complete(LevelQuarantine.InstanceHolders());
            return;
        }
        if (p.Value<bool?>("photonQueue") == true)
        {
            // Callback-Ziele des Clients: wie viele davon sind schon zerstört?
            var client = Photon.Pun.PhotonNetwork.NetworkingClient;
            var clientType = typeof(Photon.Realtime.LoadBalancingClient);
            // Private Photon fields are read by reflection through Harmony. If a field value is
            // not of the expected collection type, the `as` cast yields null and the count is
            // reported as -1.
            var queue = HarmonyLib.AccessTools.Field(clientType, "callbackTargetChanges").GetValue(client) as System.Collections.ICollection;
            var targets = HarmonyLib.AccessTools.Field(clientType, "callbackTargets").GetValue(client) as System.Collections.Generic.HashSet<object>;
            var targetField = HarmonyLib.AccessTools.Field(
                HarmonyLib.AccessTools.Inner(clientType, "CallbackTargetChange"), "Target");
            int queueDestroyed = 0;
            if (queue != null) foreach (var change in queue)
                if (targetField.GetValue(change) is Object obj && obj == null) queueDestroyed++;
            int targetsDestroyed = 0;
            if (targets != null) foreach (var target in targets)
                if (target is Object obj && obj == null) targetsDestroyed++;
            // flush runs after counting, so the reply describes the state before the flush, apart
            // from the offline flag.
            if (p.Value<bool?>("flush") == true) LorviNex.Net.OfflineCallbackFlush.Flush();
            job.Complete(new JObject
            {
                ["offline"] = Photon.Pun.PhotonNetwork.OfflineMode,
                ["queue"] = queue != null ? queue.Count : -1,
                ["queueDestroyed"] = queueDestroyed,
                ["targets"] = targets?.Count ?? -1,
                ["targetsDestroyed"] = targetsDestroyed,
            });
            return;
        }
        if (p.Value<bool?>("guard") == true)
        {
            // clear sets the static instance to null before it is read, so the reply then shows
            // "null".
            if (p.Value<bool?>("clear") == true) { WindChillZone.instance = null; }
            var wind = WindChillZone.instance;
            job.Complete(new JObject
            {
                ["log"] = LevelQuarantine.GuardLog,
                ["windChillZone"] = (object)wind == null ? "null" : wind == null ? "ZERSTÖRT" : $"{wind.name} bei {wind.transform.position}",
            });
            return;
        }
        if (p.Value<bool?>("snapshot") == true) { job.Complete(LevelQuarantine.Snapshot()); return; }
        if (p.Value<bool?>("leaked") == true) { job.Complete(LevelQuarantine.Leaked()); return; }
        if (p["lightSwitch"] != null) { job.Complete(StageLightProbe.Switch(p.Value<string>("lightSwitch"))); return; }
        if (p["lightProbe"] is JArray probe) { job.Complete(StageLightProbe.Probe(probe)); return; }
        // Each of these flags hands the whole reply to a single helper and returns.
        if (p.Value<bool?>("vine") == true) { job.Complete(LevelQuarantine.GrabVine()); return; }
        if (p.Value<bool?>("vineState") == true)
        {
            // Ob der Spieler an einer Ranke hängt, an welcher und wo er ist.
            var me = Character.localCharacter;
            // Every field falls back to false or null when no local character exists.
            job.Complete(new JObject
            {
                ["isVineClimbing"] = me != null && me.data.isVineClimbing,
                ["heldVine"] = me != null && me.data.heldVine != null ? me.data.heldVine.name : null,
                ["pos"] = me != null ? $"{me.Center.x:0.0}, {me.Center.y:0.0}, {me.Center.z:0.0}" : null,
            });
            return;
        }
        if (p.Value<bool?>("unload") == true)
        {
            LevelQuarantine.Unload();
            job.Complete(new JObject { ["started"] = true });
            return;
        }
        // window nur auf Anforderung ändern (auch 0) – sonst bleibt der bisherige Wert.
        if (p["window"] != null)
            VanillaStages.WindowOverride = System.Math.Max(0, p.Value<int>("window"));
        if (p["level"] == null)
        {
            // Without level the command only reports. The allocated and reserved figures use
            // integer division and so truncate to whole MB, while the mono figures are rounded to
            // one decimal.
            job.Complete(new JObject
            {
                ["windowOverride"] = VanillaStages.WindowOverride,
                // Was reserviert Unity, was belegt der Managed-Heap wirklich?
                ["allocatedMB"] = Profiler.GetTotalAllocatedMemoryLong() / 1048576,
                ["reservedMB"] = Profiler.GetTotalReservedMemoryLong() / 1048576,
                ["gcIncremental"] = UnityEngine.Scripting.GarbageCollector.isIncremental,
                ["gcMode"] = UnityEngine.Scripting.GarbageCollector.GCMode.ToString(),
                ["monoHeapMB"] = System.Math.Round(System.GC.GetTotalMemory(false) / 1048576.0, 1),
                ["monoUsedMB"] = System.Math.Round(Profiler.GetMonoUsedSizeLong() / 1048576.0, 1),
                ["monoReservedMB"] = System.Math.Round(Profiler.GetMonoHeapSizeLong() / 1048576.0, 1),
                ["gcCount"] = System.GC.CollectionCount(0),
            });
            return;
        }
        // level is known to be present here, but an explicit JSON null still reaches the throw.
        int level = p.Value<int?>("level") ?? throw new System.ArgumentException("'level' fehlt.");
        // priority is matched case-insensitively against ThreadPriority names and defaults to
        // Normal; an unknown name throws.
        var priority = System.Enum.Parse<ThreadPriority>(p.Value<string>("priority") ?? "Normal", true);
        LevelQuarantine.Load(level, priority);
        // Loading continues in the background and its progress is read through debug.level.state.
        job.Complete(new JObject { ["started"] = true, ["hint"] = "debug.level.state abfragen, bis state = loaded." });
    }

    /// <summary>Vanilla-Sitzung: zu einem Segment springen oder am Flughafen das gewünschte Level
    /// als nächstes festlegen und starten.</summary>
    [BridgeMethod("debug.vanilla")]
    private static void Vanilla(JObject p, EditorBridge.Job job)
    {
        // jump is handled before the session check, so it also works inside a Forge session. The
        // segment name is matched case-insensitively.
        if (p["jump"] != null)
        {
            var seg = System.Enum.Parse<Segment>(p.Value<string>("jump"), true);
            MapHandler.JumpToSegment(seg);
            job.Complete(new JObject { ["jumped"] = seg.ToString() });
            return;
        }
        if (ForgeSession.Active) throw new System.InvalidOperationException("Nur in einer Vanilla-Sitzung (menu.solo).");
        int target = p.Value<int?>("level") ?? throw new System.ArgumentException("'level' fehlt.");
        int current = GameHandler.GetService<NextLevelService>().NextLevelIndexOrFallback;
        int count = Zorro.Core.SingletonAsset<MapBaker>.Instance.ScenePaths.Length;
        // The difference is wrapped into 0..count-1 even when the target lies below the current
        // index. Example: target 1, current 3, count 5: (-2 % 5) = -2, +5 = 3, 3 % 5 = 3.
        NextLevelService.debugLevelIndexOffset = (((target - current) % count) + count) % count;
        // The kiosk is looked up after the offset has been written, so a missing kiosk still
        // leaves the offset set.
        var kiosk = Object.FindAnyObjectByType<AirportCheckInKiosk>()
                    ?? throw new System.InvalidOperationException("Kein Kiosk – nicht am Flughafen?");
        // The scene name is resolved before StartGame, from the current index plus the offset.
        string scene = Zorro.Core.SingletonAsset<MapBaker>.Instance.GetLevel(current + NextLevelService.debugLevelIndexOffset);
        kiosk.StartGame(0);
        // "next" is the index before the offset is applied, not the target.
        job.Complete(new JObject { ["next"] = current, ["offset"] = NextLevelService.debugLevelIndexOffset, ["scene"] = scene });
    }

    /// <summary>
    /// Returns LevelQuarantine.Result as it is at poll time; the caller repeats until it reports
    /// loaded.
    /// </summary>
    [BridgeMethod("debug.level.state")]
    private static void LevelState(JObject p, EditorBridge.Job job)
        => job.Complete(LevelQuarantine.Result);

    /// <summary>Kriechprobe mit der Spielfigur; das Ergebnis kommt über den Rückruf.</summary>
    [BridgeMethod("debug.creep")]
    private static void Creep(JObject p, EditorBridge.Job job)
    {
        if (Character.localCharacter == null) throw new System.InvalidOperationException("Kein Spieler.");
        #pragma warning disable CS0612
        // The probe reads its own settings from the raw parameters and completes the job through
        // the callback.
        PrecisionProbe.Creep(p, r => job.Complete(r));
        #pragma warning restore CS0612
    }

    /// <summary>Expedition aus einem Plan oder einer Etappenliste zusammensetzen, auf Wunsch speichern;
    /// meldet die Etappen oder die Probleme.</summary>
    [BridgeMethod("expedition.compose")]
    private static void Compose(JObject p, EditorBridge.Job job)
    {
        // A full plan object wins. Otherwise a plan is built from title (default "Expedition"),
        // fog (default true) and id (default empty).
        var plan = p["plan"] is JObject planObject ? planObject.ToObject<ExpeditionPlan>() : new ExpeditionPlan
        {
            Title = p.Value<string>("title") ?? "Expedition",
            Fog = p.Value<bool?>("fog") ?? true,
            Id = p.Value<string>("id") ?? "",
        };
        // A stages list is used only when there is no plan object. A plain string becomes a local
        // stage with that id, and any other item is deserialized as a full stage.
        if (p["plan"] == null && p["stages"] is JArray list)
            foreach (var item in list)
                plan.Stages.Add(item.Type == JTokenType.String
                    ? new ExpeditionPlanStage { Kind = "local", Id = item.Value<string>()! }
                    : item.ToObject<ExpeditionPlanStage>()!);
        // An empty id is derived from the title; a missing author defaults to the library name.
        if (string.IsNullOrWhiteSpace(plan.Id)) plan.Id = ExpeditionComposer.SafeId(plan.Title);
        if (string.IsNullOrWhiteSpace(plan.Author)) plan.Author = LorviNex.Airport.WorkshopLibrary.Name;
        // Saving happens before composing, so a plan that then fails to compose is still saved.
        if (p.Value<bool?>("save") == true) ExpeditionComposer.SavePlan(plan);
        var problems = new System.Collections.Generic.List<string>();
        ExpeditionComposer.AllowFogOff = true;     // die Bridge darf die Variante ohne Nebel bauen
        ExpeditionComposer.Result result;
        try
        {
            // resume defaults to stage 0. The last argument is true unless guest is explicitly
            // true.
            result = ExpeditionComposer.Compose(plan, problems, p["resume"]?.Value<int>() ?? 0,
                p.Value<bool?>("guest") != true);
        }
        finally
        {
            // Reset in finally, so the fog-free permission cannot stay on after Compose throws.
            ExpeditionComposer.AllowFogOff = false;
        }
        // A null result means composing failed; the collected problems are returned with ok=false.
        if (result == null)
        {
            job.Complete(new JObject { ["ok"] = false, ["problems"] = new JArray(problems) });
            return;
        }
        job.Complete(new JObject
        {
            ["ok"] = true,
            ["map"] = result.MapId,
            ["dir"] = result.Dir,
            ["length"] = System.Math.Round((double)result.Length),
            ["height"] = System.Math.Round((double)result.Height),
            ["stages"] = new JArray(result.Stages.Select(s =>
            {
                var o = new JObject();
                o["title"] = s.Title;
                o["size"] = s.Size;
                o["character"] = s.Character;
                o["offset"] = new JArray(s.Offset.x, s.Offset.y, s.Offset.z);
                // Stage start and end are local, so the offset is added to report world positions.
                o["startWorld"] = TerrainBuilder.Fmt(s.Start + s.Offset);
                o["endWorld"] = TerrainBuilder.Fmt(s.End + s.Offset);
                return o;
            })),
            ["warnings"] = new JArray(result.Warnings),
        });
    }

    /// <summary>Springt direkt zu einer Etappe und meldet danach den Zustand.</summary>
    [BridgeMethod("expedition.jump")]
    private static void Jump(JObject p, EditorBridge.Job job)
    {
        if (!ExpeditionRun.Running) throw new System.InvalidOperationException("Keine Expedition aktiv.");
        // Jumps to the given stage (default 0) and reports the state reached right after the call.
        ExpeditionRun.Jump(p.Value<int?>("stage") ?? 0, "Brücke", true);
        job.Complete(ExpeditionRun.State());
    }

    /// <summary>Lavaaufstieg und Gipfelzustand: alle LavaRising-Objekte samt Segment, Ascent, Nebel
    /// und Laufregeln.</summary>
    [BridgeMethod("expedition.rising")]
    private static void Rising(JObject p, EditorBridge.Job job)
    {
        var rising = new JArray();
        // Includes inactive objects, so fields waiting to start are listed as well.
        foreach (var h in Object.FindObjectsByType<LavaRising>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Skips entries that Unity already reports as destroyed.
            if (h == null) continue;
            rising.Add(new JObject
            {
                ["path"] = h.transform.root.name + "/…/" + h.name,
                ["active"] = h.isActiveAndEnabled,
                ["type"] = h.risingFieldType.ToString(),
                ["requiredSegment"] = h.requiredSegment.ToString(),
                ["waitForEvent"] = h.waitForEvent,
                ["started"] = h.started,
                ["heightMinimum"] = h.heightMinimumTransform != null ? System.Math.Round((double)h.heightMinimumTransform.position.y, 1) : null,
                ["lavaY"] = h.lava != null ? System.Math.Round((double)h.lava.position.y, 2) : null,
                ["topY"] = h.topTransform != null ? System.Math.Round((double)h.topTransform.position.y, 1) : null,
                ["initialWait"] = h.initialWaitTime,
                ["travelTime"] = h.travelTime,
                ["traveled"] = System.Math.Round((double)h.timeTraveled, 1),
            });
        }
        // Each singleton may be missing; the fields that depend on it are then reported as null.
        var handler = Zorro.Core.Singleton<MapHandler>.Instance;
        var orbFog = Zorro.Core.Singleton<OrbFogHandler>.Instance;
        var peak = Zorro.Core.Singleton<PeakHandler>.Instance;
        var map = LorviNex.Generation.RuntimeGenerator.ActiveMap;
        job.Complete(new JObject
        {
            ["peak"] = peak == null ? null : new JObject
            {
                ["summonedHelicopter"] = peak.summonedHelicopter,
                ["cinematic"] = peak.isPlayingCinematic,
                ["sequence"] = peak.peakSequence != null ? TerrainBuilder.Fmt(peak.peakSequence.transform.position) : null,
                ["endPoint"] = map?.Base?.EndPoint != null && map.Base.EndPoint.Length >= 3
                    ? $"{map.Base.EndPoint[0]}, {map.Base.EndPoint[1]}, {map.Base.EndPoint[2]}" : null,
            },
            ["segment"] = handler != null ? handler.GetCurrentSegment().ToString() : null,
            ["ascent"] = Ascents.currentAscent,
            ["fogEnabled"] = Ascents.fogEnabled,
            ["resting"] = orbFog != null ? orbFog.PlayersAreResting : null,
            ["lavaRule"] = RunSettings.GetValue(RunSettings.SETTINGTYPE.LavaRising, false),
            ["gloomRule"] = RunSettings.GetValue(RunSettings.SETTINGTYPE.Gloom, false),
            ["rising"] = rising,
        });
    }
}
