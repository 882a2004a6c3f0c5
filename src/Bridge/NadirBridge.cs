/*
 * Debug bridge handlers, each bound to a string key through BridgeMethod, take a JSON parameter
 * object and a job, inspect or drive the live scene, and finish by passing a JSON report to
 * job.Complete. Scene objects are found with FindObjectsByType, including inactive ones, taking
 * the first match, and private fields are read through Harmony's Traverse. Some handlers only
 * report state, while others act on the game: picking up a display item, finishing the gate cast,
 * firing the end-of-game steps or sending amulet RPCs. A missing required object throws before
 * Complete is reached, so no report is produced.
 */
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Peak;
using LorviNex.Build;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Bridge;

internal static class NadirBridge
{
    [BridgeMethod("nadir.state")]
    private static void State(JObject p, EditorBridge.Job job)
    {
        // The map can be null; every later access goes through ?. or is passed on as is, so a
        // missing map shows up as null fields rather than an exception here.
        var map = RuntimeGenerator.ActiveMap;
        // Inactive objects are included, so voidPresent checks activeInHierarchy separately. With
        // sort mode None, "first" means any one match when several exist.
        var biome = Object.FindObjectsByType<VoidBiome>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault();
        var statue = Object.FindObjectsByType<ScoutStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault();
        // hasAmulets is a private int array. amuletsIn counts its entries that are 0 or above, and
        // reports -1 when there is no statue or the field is null.
        var has = statue != null ? Traverse.Create(statue).Field("hasAmulets").GetValue<int[]>() : null;
        // Fires falls back to an empty list so the array is always present, and kit entries
        // without a Fire object are skipped before their positions are read.
        job.Complete(new JObject
        {
            ["kept"] = EndingPlacer.NadirKept(map),
            ["voidStripped"] = NativeStripper.VoidStripped,
            ["voidPresent"] = biome != null && biome.gameObject.activeInHierarchy,
            ["voidActive"] = VoidBiome.VoidBiomeActive,
            ["endMode"] = EndingPlacer.Mode(map),
            ["way"] = map?.Base?.Nadir?.Way,
            ["fires"] = new JArray((map?.Base?.Nadir?.Fires ?? new System.Collections.Generic.List<string>()).Cast<object>().ToArray()),
            ["kits"] = new JArray(StageFires.All.Where(k => k.Fire != null).Select(k => new JObject
            {
                ["key"] = k.Key, ["visible"] = k.Visible, ["nadir"] = EndingPlacer.IsNadirFire(map, k.Fire),
                ["pos"] = TerrainBuilder.Fmt(k.Fire.transform.position),
            })),
            ["statue"] = statue != null ? TerrainBuilder.Fmt(statue.transform.position) : null,
            ["statueActive"] = statue != null && statue.gameObject.activeInHierarchy,
            ["statuePrepared"] = NadirStatue.Present,
            ["shrinesPlaced"] = NadirStatue.PlacedShrines(map),
            ["amuletsIn"] = has != null ? has.Count(a => a >= 0) : -1,
        });
    }

    // Schaustücke (FakeItem)
    [BridgeMethod("nadir.shrines")]
    private static void Shrines(JObject p, EditorBridge.Job job)
    {
        // Only display items whose real prefab name starts with "Amulet", ignoring case, count as
        // shrines, so other display items never appear in the report.
        var fakes = Object.FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(f => f.realItemPrefab != null && f.realItemPrefab.name.StartsWith("Amulet", System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        // The optional "pickup" index makes the local character interact with that shrine. A
        // missing index or a missing local character throws before any report is sent.
        var pick = p.Value<int?>("pickup");
        string picked = null;
        if (pick.HasValue)
        {
            // If several shrines share an index, the first one in the list is used.
            var f = fakes.FirstOrDefault(x => x.index == pick.Value)
                    ?? throw new System.InvalidOperationException($"Kein Schaustück mit Index {pick.Value}.");
            f.Interact(Character.localCharacter
                       ?? throw new System.InvalidOperationException("Keine Spielfigur."));
            // The list was built before the pickup, so the picked shrine still appears below, with
            // its active flag read after Interact.
            picked = f.realItemPrefab.name;
        }

        var mgr = FakeItemManager.Instance;
        job.Complete(new JObject
        {
            ["shrines"] = new JArray(fakes.Select(f =>
            {
                FakeItem got = null;
                // inList is true only when the manager returns this exact object for its index. It
                // is false when the manager is missing, has nothing at that index, or holds a
                // different object there.
                var inList = mgr != null && mgr.TryGetFakeItem(f.index, out got) && ReferenceEquals(got, f);
                return new JObject
                {
                    ["index"] = f.index, ["real"] = f.realItemPrefab.name,
                    ["inList"] = inList, ["active"] = f.gameObject.activeInHierarchy,
                    ["pos"] = TerrainBuilder.Fmt(f.transform.position),
                };
            })),
            ["picked"] = picked,
        });
    }

    [BridgeMethod("nadir.cutscene")]
    private static void Cutscene(JObject p, EditorBridge.Job job)
    {
        // R turns a renderer into JSON, and a null renderer becomes null. Every material field is
        // guarded, so a renderer without a material reports null names and queue 0.
        static JObject R(Renderer r) => r == null ? null : new JObject
        {
            ["name"] = r.name, ["enabled"] = r.enabled, ["active"] = r.gameObject.activeInHierarchy,
            ["visible"] = r.isVisible, ["layer"] = LayerMask.LayerToName(r.gameObject.layer),
            ["mat"] = r.sharedMaterial != null ? r.sharedMaterial.name : null,
            ["shader"] = r.sharedMaterial != null && r.sharedMaterial.shader != null
                ? r.sharedMaterial.shader.name : null,
            ["tex"] = r.sharedMaterial != null && r.sharedMaterial.HasProperty("_MainTex")
                      && r.sharedMaterial.GetTexture("_MainTex") != null
                ? r.sharedMaterial.GetTexture("_MainTex").name : null,
            ["bounds"] = TerrainBuilder.Fmt(r.bounds.center),
            ["queue"] = r.sharedMaterial != null ? r.sharedMaterial.renderQueue : 0,
            ["size"] = TerrainBuilder.Fmt(r.bounds.size),
            ["scale"] = TerrainBuilder.Fmt(r.transform.lossyScale),
            ["pos"] = TerrainBuilder.Fmt(r.transform.position),
            ["fwd"] = TerrainBuilder.Fmt(r.transform.forward),
            ["shadow"] = r.shadowCastingMode.ToString(),
            ["forceOff"] = r.forceRenderingOff, ["rlm"] = (long)r.renderingLayerMask,
            ["path"] = MarkerOverrides.PathOf(r.transform),
            ["props"] = Props(r.sharedMaterial),
        };
        // Props lists every shader property by its type. Types outside the switch are skipped, and
        // an empty object comes back when there is no material or shader.
        static JObject Props(Material m)
        {
            var o = new JObject();
            if (m == null || m.shader == null) return o;
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                var n = m.shader.GetPropertyName(i);
                switch (m.shader.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        o[n] = m.GetFloat(n);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Int:
                        o[n] = m.GetInt(n);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        o[n] = m.GetColor(n).ToString();
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        o[n] = m.GetVector(n).ToString();
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        o[n] = m.GetTexture(n) != null ? m.GetTexture(n).name : null;
                        break;
                }
            }

            // Keywords are added with a "kw:" prefix so they cannot overwrite a property of the
            // same name; for example, keyword FOO becomes "kw:FOO": true.
            foreach (var kw in m.shaderKeywords)
                o["kw:" + kw] = true;
            return o;
        }

        // PeakHandler-Felder (firstCutsceneScout, cutsceneScoutRefs, finalCutsceneScoutRefs)
        var ph = Zorro.Core.Singleton<PeakHandler>.Instance
                 ?? throw new System.InvalidOperationException("Kein PeakHandler.");
        // firstCutsceneScout is a single object and is wrapped in a one-element array; the other
        // two fields are arrays. Null entries stay in place as null so positions keep matching the
        // source array.
        JArray Refs(string field)
        {
            var arr = field == "firstCutsceneScout"
                ? new[] { Traverse.Create(ph).Field(field).GetValue<CustomizationRefs>() }
                : Traverse.Create(ph).Field(field).GetValue<CustomizationRefs[]>();
            var o = new JArray();
            if (arr == null) return o;
            foreach (var r in arr)
            {
                if (r == null) { o.Add(null); continue; }
                o.Add(new JObject
                {
                    ["go"] = r.name, ["active"] = r.gameObject.activeInHierarchy,
                    ["eyes"] = new JArray(((r.EyeRenderers ?? new Renderer[0])).Select(R)),
                    ["mouth"] = R(r.mouthRenderer), ["main"] = R(r.mainRenderer),
                });
            }

            return o;
        }

        var main = Camera.main;
        // Every camera Unity reports is listed with its culling mask and depth, so the report
        // shows which cameras could render the cutscene layers.
        var cams = new JArray(Camera.allCameras.Select(c => (object)new JObject
        {
            ["name"] = c.name, ["mask"] = c.cullingMask, ["depth"] = c.depth,
            ["pos"] = TerrainBuilder.Fmt(c.transform.position),
        }));
        job.Complete(new JObject
        {
            ["first"] = Refs("firstCutsceneScout"), ["final"] = Refs("finalCutsceneScoutRefs"),
            ["normal"] = Refs("cutsceneScoutRefs"), ["cameras"] = cams,
            ["mainCam"] = main != null ? main.name : null,
        });
    }

    [BridgeMethod("nadir.gate")]
    private static void Gate(JObject p, EditorBridge.Job job)
    {
        // Without a gate nothing can be tested, so the handler throws instead of completing.
        var gate = Object.FindObjectsByType<Peak.PeakGatePortal>(
                       FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault()
                   ?? throw new System.InvalidOperationException("Kein Tor (Peak.PeakGatePortal) in der Szene.");

        var me = Character.localCharacter ?? throw new System.InvalidOperationException("Keine Spielfigur.");
        var ph = Zorro.Core.Singleton<PeakHandler>.Instance;

        // Zustand VOR der Probefahrt
        JObject Snapshot(Character c) => new JObject
        {
            ["name"] = c.characterName, ["player"] = c.IsPlayerControlled,
            ["dead"] = c.data.dead, ["win"] = Character.CheckWinCondition(c),
            ["inNadir"] = Zorro.Core.Singleton<MapHandler>.Instance != null
                          && Zorro.Core.Singleton<MapHandler>.Instance.inNadir,
        };

        // The snapshot is taken before the cast is finished, so win and death flags can be
        // compared with the after list.
        var before = new JArray(Character.AllCharacters.Where(ch => ch != null).Select(Snapshot));

        string err = null;
        // A failure is caught and stored as text so the report still completes. The inner
        // exception is used when there is one, which unwraps exceptions thrown through reflection.
        try { gate.Interact_CastFinished(me); }
        catch (System.Exception e) { err = (e.InnerException ?? e).GetType().Name + ": " + (e.InnerException ?? e).Message; }

        // After the call only the name and the won stat are recorded for each character.
        var after = new JArray(Character.AllCharacters.Where(ch => ch != null).Select(ch => (object)new JObject
        {
            ["name"] = ch.characterName, ["won"] = ch.refs.stats.won,
        }));
        job.Complete(new JObject
        {
            ["ok"] = err == null, ["error"] = err,
            ["gate"] = TerrainBuilder.Fmt(gate.transform.position),
            ["before"] = before, ["after"] = after,
            ["peakHandler"] = ph != null, ["peakHandlerActive"] = ph != null && ph.gameObject.activeInHierarchy,
        });
    }

    // Diagnose: Harmony-Patches auf einer Methode (Standard: Character.RPCEndGame).
    [BridgeMethod("debug.patches")]
    private static void Patches(JObject p, EditorBridge.Job job)
    {
        // L formats each patch as "owner · DeclaringType.Method", and a null list becomes an empty
        // array.
        static JArray L(System.Collections.ObjectModel.ReadOnlyCollection<Patch> list) =>
            new JArray((list ?? new System.Collections.ObjectModel.ReadOnlyCollection<Patch>(new Patch[0]))
                .Select(x => x.owner + " · " + x.PatchMethod.DeclaringType?.FullName + "." + x.PatchMethod.Name));

        // The type defaults to Character and the method to RPCEndGame, and each failed lookup
        // throws an ArgumentException.
        var target = HarmonyLib.AccessTools.Method(
            HarmonyLib.AccessTools.TypeByName(p.Value<string>("type") ?? "Character")
            ?? throw new System.ArgumentException("type unbekannt"),
            p.Value<string>("method") ?? "RPCEndGame")
            ?? throw new System.ArgumentException("method unbekannt");
        // GetPatchInfo returns null for a method that has no patches, which is reported as patched
        // false.
        var pi = Harmony.GetPatchInfo(target);
        job.Complete(pi == null
            ? new JObject { ["patched"] = false }
            : new JObject
            {
                ["prefixes"] = L(pi.Prefixes), ["postfixes"] = L(pi.Postfixes),
                ["transpilers"] = L(pi.Transpilers), ["finalizers"] = L(pi.Finalizers),
            });
    }

    // Teile des Spielendes einzeln ausloesen (part: events | cutscene | run | all)
    // -> pro Teil Erfolg/Ausnahme ohne Cascade
    [BridgeMethod("debug.endparts")]
    private static void EndParts(JObject p, EditorBridge.Job job)
    {
        var res = new JObject();
        // Try runs one step and stores "ok" or the exception type, message and first six stack
        // lines joined by " | ". Each step is isolated, so one failure does not stop the later
        // ones.
        void Try(string name, System.Action a)
        {
            try { a(); res[name] = "ok"; }
            catch (System.Exception e)
            {
                var i = e.InnerException ?? e;
                res[name] = i.GetType().Name + ": " + i.Message + " @ " +
                            (i.StackTrace ?? "").Split('\n').Take(6).Aggregate("", (s, l) => s + " | " + l.Trim());
            }
        }

        // With "all", all four steps run in order: someoneWon, cutsceneFinal, runEnded,
        // runManager. "events" runs both event triggers, and an unknown value runs nothing and
        // returns an empty object.
        var part = p.Value<string>("part") ?? "all";

        if (part is "all" or "events") Try("someoneWon", () => GlobalEvents.TriggerSomeoneWonRun());
        // If no PeakHandler instance exists, the call throws a NullReferenceException, which Try
        // records under cutsceneFinal.
        if (part is "all" or "cutscene") Try("cutsceneFinal", () => Zorro.Core.Singleton<PeakHandler>.Instance.EndCutsceneFinal());
        if (part is "all" or "events") Try("runEnded", () => GlobalEvents.TriggerRunEnded());
        if (part is "all" or "run")
        {
            Try("runManager", () => RunManager.Instance.EndGame());
        }

        job.Complete(res);
    }

    // Amulettstatue direkt fuellen (vier Amulette per RPC)
    [BridgeMethod("nadir.fill")]
    private static void Fill(JObject p, EditorBridge.Job job)
    {
        var statue = Object.FindObjectsByType<ScoutStatue>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault()
            ?? throw new System.InvalidOperationException("Keine Amulett-Statue in der Szene.");
        // The statue's PhotonView is required to send the RPC.
        var pv = statue.GetComponent<Photon.Pun.PhotonView>()
                 ?? throw new System.InvalidOperationException("Statue ohne PhotonView.");

        // Insert RPCs go out for slots 0 to 3, to all clients including this one. The report is
        // sent right away without waiting for the RPCs to be handled.
        for (var i = 0; i < 4; i++)
            pv.RPC("RPC_InsertAmulet", Photon.Pun.RpcTarget.All, i);
        job.Complete(new JObject
        {
            ["ok"] = true,
            ["hint"] = "Nach ~4 s liegt Scout's Honor an der Statue; benutzen warpt ins Nadir.",
        });
    }
}
