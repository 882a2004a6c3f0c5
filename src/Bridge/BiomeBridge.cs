/*
 * Serves the biome verbs of the bridge: each handler takes the JSON parameters, edits the active
 * biome map or the test offset through the editor session, and replies through the job. The
 * map-changing handlers reply with State(), which gathers the map's size box, platforms, built
 * template parts, budget, finish record, run clock and check findings in one object. State reads
 * only the currently active map; the shared state lives in the editor session, the runtime
 * generator and the stage offsets. Exceptions thrown by a handler leave the job without a reply
 * from this code.
 */
using System.Collections;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Bridge;

/// <summary>
/// Biom-Verben über die Bridge: neue Biomkarte, Größe und Plattformen, Veredelung,
/// Test-Versatz und Zustand.
/// </summary>
internal static class BiomeBridge
{
    /// <summary>"biome.new" — neue Biomkarte; Größe (Standard "M"), Charakter und Titel.</summary>
    [BridgeMethod("biome.new")]
    private static void New(JObject p, EditorBridge.Job job)
    {
        // A missing size falls back to "M"; a missing character or title is passed on as null.
        EditorSession.NewBiome(p.Value<string>("size") ?? "M", p.Value<string>("character"), p.Value<string>("title"));
        job.Complete(State());
    }

    /// <summary>
    /// "biome.set" — Größe wählen und/oder Start- und Endplattform zuweisen (Szenenkoordinaten).
    /// Wird die Größe abgelehnt, kommt das Angebot als "sizeRefused" zurück und die Plattformen
    /// bleiben unverändert.
    /// </summary>
    [BridgeMethod("biome.set")]
    private static void Set(JObject p, EditorBridge.Job job)
    {
        // Reads a coordinate triple from the parameters; a missing key, a non-array value or fewer
        // than three entries yields null, and entries past the third are ignored, so [1,2] gives
        // null and [1,2,3,4] gives (1,2,3).
        Vector3? V(string k)
        {
            if (p[k] is not JArray a || a.Count < 3) return null;
            return new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>());
        }
        JArray refused = null;
        // A non-null return from SetBiomeSize is the offer of sizes, which also means the
        // requested size was refused.
        if (p["size"] != null && EditorSession.SetBiomeSize(p.Value<string>("size")) is { } offer)
            refused = new JArray(offer);
        // The platforms are only touched when the size was accepted or not asked for, so a refused
        // size leaves start and end as they were.
        if (refused == null && (p["start"] != null || p["end"] != null))
            EditorSession.SetBiomePlatforms(V("start"), V("end"), true);
        var s = State();
        // The offer is attached after State() so the reply still shows the unchanged map next to
        // the refusal.
        if (refused != null) s["sizeRefused"] = refused;
        job.Complete(s);
    }

    /// <summary>
    /// "biome.finish" — BiomeFinish auf der aktiven Biomkarte ausführen. Läuft ein
    /// Screenshotter, kommt die Antwort drei Bilder später.
    /// </summary>
    [BridgeMethod("biome.finish")]
    private static void Finish(JObject p, EditorBridge.Job job)
    {
        // The finish runs synchronously before any reply is built.
        BiomeFinish.Run();
        var shot = Screenshotter.Instance;
        // With a screenshotter present, the reply waits three frames in a coroutine on it; without
        // one, the state is returned at once.
        if (shot != null)
            shot.StartCoroutine(AfterFrames(3, () => job.Complete(State())));
        else
            job.Complete(State());
    }

    /// <summary>
    /// Yields null once per frame, so done runs after that many frames; with frames 0 it runs on
    /// the first step of the coroutine.
    /// </summary>
    private static IEnumerator AfterFrames(int frames, System.Action done)
    {
        for (var i = 0; i < frames; i++) yield return null;
        done();
    }

    /// <summary>
    /// "biome.offset" — setzt den Test-Versatz (StageOffsets.BiomeTestOffset); ein Aufruf ohne
    /// "offset" löscht die Setzung wieder.
    /// </summary>
    [BridgeMethod("biome.offset")]
    private static void Offset(JObject p, EditorBridge.Job job)
    {
        // Anything other than an array with at least three entries, including a missing key,
        // becomes null and clears the offset.
        var off = p["offset"] is JArray a && a.Count >= 3
            ? (Vector3?)new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>())
            : null;
        StageOffsets.BiomeTestOffset = off;
        // The value is read back from the property, so the reply shows what the property returns
        // after the assignment.
        var v = StageOffsets.BiomeTestOffset;
        job.Complete(new JObject
        {
            ["offset"] = v.HasValue ? new JArray(v.Value.x, v.Value.y, v.Value.z) : null,
        });
    }

    /// <summary>
    /// "biome.state" — Zustand + Budget der aktiven Biomkarte. "light":true zündet das
    /// Lagerfeuer der gebauten Biom-Vorlage an (DebugLight).
    /// </summary>
    [BridgeMethod("biome.state")]
    private static void StateCmd(JObject p, EditorBridge.Job job)
    {
        // Only an explicit true lights the fire; a missing key or false skips it. A missing
        // template or missing campfire throws before the reply is sent.
        if (p.Value<bool?>("light") == true)
            ((GameObject.Find("LorviNex_BiomVorlage")
                ?? throw new System.InvalidOperationException("Keine Biom-Vorlage gebaut."))
                .GetComponentInChildren<Campfire>(true)
                ?? throw new System.InvalidOperationException("Kein Lagerfeuer an der Zielplattform."))
                .DebugLight();
        job.Complete(State());
    }

    /// <summary>
    /// Returns null when the measurement carries no limit, and State then reports "budget" as null.
    /// </summary>
    private static JObject Budget(PeakMap map)
    {
        var m = BiomeBudget.Measure(map, EditorSession.MapDir);
        var l = m.Limit;
        if (l == null) return null;
        return new JObject
        {
            ["gameObjects"] = new JObject { ["have"] = m.GameObjects, ["limit"] = l.GameObjects },
            ["scattered"] = new JObject { ["have"] = m.Scattered, ["limit"] = l.Scattered },
            ["networked"] = new JObject { ["have"] = m.Net, ["warn"] = l.NetWarn, ["hard"] = l.NetHard },
            ["packedBytes"] = new JObject { ["have"] = m.PackedBytes, ["limit"] = l.PackedBytes },
            ["buildSeconds"] = System.Math.Round(m.BuildSeconds, 1),
            ["workSeconds"] = System.Math.Round(m.WorkSeconds, 2),
            ["activateMs"] = System.Math.Round(m.ActivateMs),
            ["findings"] = new JArray(BiomeBudget.Findings(m)
                .ConvertAll<JToken>(f => new JObject { ["level"] = f.Level.ToString().ToLowerInvariant(), ["text"] = f.De })),
        };
    }

    /// <summary>
    /// Zustand der Geländeveredelung der aktiven Karte (<see cref="BiomeFinish.StatusOf"/>)
    /// für das Cockpit.
    /// </summary>
    private static JObject FinishState(PeakMap map)
    {
        // The record may be null, in which case every field except the state is null.
        var state = BiomeFinish.StatusOf(map, RuntimeGenerator.ActiveMapDir, out var record);
        return new JObject
        {
            ["state"] = state.ToString().ToLowerInvariant(),
            ["at"] = record?.At,
            ["areas"] = record?.Areas,
            ["recorded"] = record?.Recorded,
            ["uncacheable"] = record?.Uncacheable,
            ["flows"] = record?.Flows,
            ["ms"] = record?.Ms,
        };
    }

    /// <summary>
    /// Der Zustand, den "biome.state" und die übrigen Biom-Verben zurückgeben.
    /// </summary>
    internal static JObject State()
    {
        // Without an active map, or with a non-biome map, the reply holds only biome false and the
        // map id, which is null when there is no map.
        var map = RuntimeGenerator.ActiveMap;
        if (map == null || !map.IsBiome)
            return new JObject { ["biome"] = false, ["map"] = map?.Id };
        var b = map.Biome;
        // A size that BiomeRules.Box does not recognise gives a zero box, and the default
        // platforms are derived from that zero box.
        var box = BiomeRules.Box(b.Size) ?? Vector3.zero;
        var start = BiomeRules.Vec(b.Start?.Pos, BiomeRules.DefaultStart(box));
        var end = BiomeRules.Vec(b.End?.Pos, BiomeRules.DefaultEnd(box));

        // Die gebauten Vorlagen-Teile unter der Biom-Vorlage, falls sie steht.
        var built = new JArray();
        // GameObject.Find only returns active objects, so an inactive template gives an empty
        // built list.
        var root = GameObject.Find("LorviNex_BiomVorlage");
        if (root != null)
            foreach (var part in root.GetComponentsInChildren<BiomeTemplatePart>(true))
            {
                // Inactive children are included, so an unlit or disabled fire or statue is still
                // reported.
                var fire = part.GetComponentInChildren<Campfire>(true);
                var chest = part.GetComponentInChildren<RespawnChest>(true);
                built.Add(new JObject
                {
                    ["role"] = part.Role,
                    ["pieces"] = part.transform.childCount,
                    ["fire"] = fire != null ? TerrainBuilder.Fmt(fire.transform.position) : null,
                    ["fireLit"] = fire != null && fire.Lit,
                    ["statue"] = chest != null ? TerrainBuilder.Fmt(chest.transform.position) : null,
                });
            }

        // Length and gain are the z and y differences of the platforms; for example start (0,10,0)
        // and end (0,40,120) give length 120 and gain 30. The applied offset of stage 0 is only
        // reported when it is not zero.
        return new JObject
        {
            ["biome"] = true,
            ["map"] = map.Id,
            ["title"] = map.Title,
            ["size"] = b.Size,
            ["character"] = b.Character,
            ["box"] = new JArray(box.x, box.y, box.z),
            ["start"] = new JArray(start.x, start.y, start.z),
            ["end"] = new JArray(end.x, end.y, end.z),
            ["length"] = System.Math.Round(end.z - start.z, 1),
            ["gain"] = System.Math.Round(end.y - start.y, 1),
            ["ocean"] = map.Base.Ocean,
            ["voidY"] = map.Base.VoidY,
            ["clampHint"] = EditorSession.BiomeClampHint is { } ch
                ? new JObject { ["role"] = ch.name, ["wanted"] = new JArray(ch.requested.x, ch.requested.y, ch.requested.z), ["size"] = ch.wouldFit }
                : null,
            ["built"] = built,
            ["budget"] = Budget(map),
            ["finish"] = FinishState(map),
            ["testOffset"] = StageOffsets.BiomeTestOffset is { } off ? new JArray(off.x, off.y, off.z) : null,
            ["applied"] = StageOffsets.Of(0) is { } app && app != Vector3.zero ? new JArray(app.x, app.y, app.z) : null,
            ["runClock"] = new JObject
            {
                ["state"] = BiomeRunClock.State,
                ["elapsed"] = System.Math.Round(BiomeRunClock.Elapsed, 1),
            },
            ["runs"] = JArray.FromObject(BiomeRunClock.Read(RuntimeGenerator.ActiveMapDir)),
            ["check"] = new JArray(BiomeCheck.Findings(map)
                .ConvertAll<JToken>(f => new JObject
                {
                    ["level"] = f.Level.ToString().ToLowerInvariant(),
                    ["text"] = f.De,
                    // Strukturiert daneben, damit das Cockpit die Fundstelle markieren kann,
                    // ohne den Text zu parsen.
                    ["kind"] = f.Index >= 0 ? f.Kind.ToString().ToLowerInvariant() : null,
                    ["index"] = f.Index >= 0 ? f.Index : (int?)null,
                })),
        };
    }
}
