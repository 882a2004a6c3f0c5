/*
 * Provides a name-to-handler table for bridge commands: handlers enter it through Register, or
 * through CollectAttributed, which scans this assembly for methods tagged BridgeMethod, checks
 * their signatures and passes them on to Register. Run looks up a job's method name under
 * HandlersLock and calls the handler outside the lock, so a handler can itself read Names or
 * register further methods. The remaining helpers read parameters, check that a level or map is
 * loaded, and turn zones, statuses and vectors into JSON. MapSet replaces the active map, rebuilds
 * it and answers with the snapshot built by State.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Bridge;

/// <summary>
/// Die Methoden hinter `forge &lt;methode&gt; ...`. Jede Methode bekommt die Parameter als JObject und den
/// <see cref="EditorBridge.Job"/>, über den sie das Ergebnis oder den Fehler meldet. Weitere Methoden kommen über
/// <see cref="Register"/> oder über `[BridgeMethod]`-Attribute (<see cref="CollectAttributed"/>) dazu.
/// </summary>
internal static partial class BridgeMethods
{
    /// <summary>
    /// Internal handler shape; Register wraps each Action in a lambda of this type before storing
    /// it.
    /// </summary>
    private delegate void Handler(JObject payload, EditorBridge.Job job);


    /// <summary>Die bekannten Methoden – Momentaufnahme unter dem Schloss.</summary>
    internal static IEnumerable<string> Names { get { lock (HandlersLock) return Handlers.Keys.ToArray(); } }

    /// <summary>Führt <paramref name="job"/> aus: die Methode nachschlagen und aufrufen; eine unbekannte Methode lässt den Auftrag fehlschlagen.</summary>
    internal static void Run(EditorBridge.Job job)
    {
        Handler handler;
        // A null method name is looked up as the empty string, because a Dictionary throws on a
        // null key.
        lock (HandlersLock) { Handlers.TryGetValue(job.Method ?? string.Empty, out handler); }
        // Names is read after the lock above has been released; it takes the lock again for its
        // own snapshot.
        if (handler == null) { job.Fail($"Unbekannte Methode '{job.Method}'. Bekannt: {string.Join(", ", Names)}"); return; }
        handler(job.Params, job);
    }

    /// <summary>Meldet eine Methode an; ohne Namen, ohne Rumpf oder mit schon vergebenem Namen wird sie verworfen.</summary>
    internal static void Register(string name, Action<JObject, EditorBridge.Job> handler)
    {
        // Names are trimmed, so " map.set " and "map.set" occupy the same slot.
        var key = name?.Trim();
        var src = handler?.Method != null ? $"{handler.Method.DeclaringType?.Name}.{handler.Method.Name}" : "?";
        if (string.IsNullOrEmpty(key)) { Plugin.Log?.LogError($"[Forge] Brücke: Methode ohne Namen ({src}) – nicht angemeldet."); return; }
        if (handler == null) { Plugin.Log?.LogError($"[Forge] Brücke: Methode '{key}' ohne Rumpf – nicht angemeldet."); return; }
        lock (HandlersLock)
        {
            // The first registration of a name wins; any later one is logged and dropped, never
            // overwritten.
            if (Handlers.ContainsKey(key)) { Plugin.Log?.LogError($"[Forge] Brücke: Methode '{key}' gibt es schon – die zweite Anmeldung ({src}) wird verworfen. Namen müssen eindeutig sein."); return; }
            Handlers[key] = (payload, job) => handler(payload, job);
        }
        Plugin.Trace($"[Forge] Brücke: Methode '{key}' angemeldet ({src}).");
    }

    /// <summary>Jede Methode im Namensraum dieses Plugins, die mit <c>[BridgeMethod("Name")]</c> markiert ist, anmelden
    /// (Signatur <c>static void M(JObject p, Job job)</c>).</summary>
    private static void CollectAttributed()
    {
        var ns = typeof(BridgeMethods).Namespace;
        Type[] types;
        // If some types fail to load, the types that did load are still scanned instead of
        // aborting the whole scan.
        try { types = typeof(BridgeMethods).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray()!; }

        var found = new List<(string Name, string Source, MethodInfo Method)>();
        foreach (var t in types)
        {
            var nsp = t.Namespace;
            // Only types in this namespace or its sub-namespaces are scanned; the trailing dot
            // keeps a sibling such as "LorviNex.BridgeX" out.
            if (nsp == null || (nsp != ns && !nsp.StartsWith(ns + ".", StringComparison.Ordinal))) continue;   // nur das Namensraum-Bündel
            MethodInfo[] methods;
            // DeclaredOnly keeps inherited methods from being found again under each subclass.
            try { methods = t.GetMethods(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
            catch (Exception ex) { Plugin.Log?.LogError($"[Forge] Brücke: Methoden von {t.FullName} nicht lesbar: {ex.Message}"); continue; }
            foreach (var m in methods)
            {
                BridgeMethodAttribute attr;
                // Attributes are read with inherit set to false, so an override does not pick up
                // the tag from its base method.
                try { attr = m.IsDefined(typeof(BridgeMethodAttribute), false) ? (BridgeMethodAttribute)Attribute.GetCustomAttribute(m, typeof(BridgeMethodAttribute), false)! : null!; }
                catch (Exception ex) { Plugin.Log?.LogError($"[Forge] Brücke: Attribute von {t.Name}.{m.Name} nicht lesbar: {ex.Message}"); continue; }
                if (attr != null) found.Add((attr.Name?.Trim() ?? string.Empty, $"{t.FullName ?? t.Name}.{m.Name}", m));
            }
        }
        int added = 0;
        var names = new List<string>();
        // The sort makes the order of registration independent of reflection order, so when two
        // tagged methods share a name, the one whose source sorts first is always kept.
        foreach (var f in found.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.Source, StringComparer.Ordinal))
        {
            var bad = CheckBridgeSignature(f.Method);
            if (bad != null) { Plugin.Log?.LogError($"[Forge] Brücke: [BridgeMethod(\"{f.Name}\")] an {f.Source} übersprungen – {bad}."); continue; }
            // With throwOnBindFailure set to false, a method that cannot bind yields null instead
            // of an exception.
            var del = (Action<JObject, EditorBridge.Job>?)Delegate.CreateDelegate(typeof(Action<JObject, EditorBridge.Job>), f.Method, false);
            if (del == null) { Plugin.Log?.LogError($"[Forge] Brücke: [BridgeMethod(\"{f.Name}\")] an {f.Source} lässt sich nicht binden."); continue; }
            // The name is checked before Register so that a duplicate or an empty name is left out
            // of the added count, since Register only logs a rejection and returns nothing.
            bool taken; lock (HandlersLock) taken = Handlers.ContainsKey(f.Name);
            Register(f.Name, del);                                                                              // die Zweitbelegung meldet `Register` selbst (rot + verworfen)
            if (!taken && !string.IsNullOrEmpty(f.Name)) { added++; names.Add(f.Name); }
        }
        // Example: three tagged methods, one of them a duplicate name, give the message "2/3
        // Methode(n)".
        if (found.Count > 0)
            Plugin.Log?.LogInfo($"[Forge] Brücke: {added}/{found.Count} Methode(n) über [BridgeMethod] angemeldet" + (names.Count > 0 ? ": " + string.Join(", ", names) : "") + ".");
    }

    /// <summary>null = Signatur ok, sonst Grund – "static void (JObject, EditorBridge.Job)" sind Pflicht.</summary>
    private static string? CheckBridgeSignature(MethodInfo m)
    {
        // Checks run in order and only the first failure is reported, for example a non-static
        // method with the wrong parameters reports only "muss static sein".
        if (!m.IsStatic) return "muss static sein";
        if (m.ContainsGenericParameters) return "darf nicht generisch sein";
        if (m.ReturnType != typeof(void)) return "muss void zurückgeben";
        var ps = m.GetParameters();
        if (ps.Length != 2 || ps[0].ParameterType != typeof(JObject) || ps[1].ParameterType != typeof(EditorBridge.Job))
            return "Signatur muss (JObject p, EditorBridge.Job job) sein";
        return null;
    }

    // ---- geteilte Vorlagen ----

    private static PeakMap RequireMap()
        => EditorSession.HasMap ? EditorSession.Map! : throw new InvalidOperationException("Keine Karte geladen – map.load oder map.new zuerst (im Level, Abflug-Modus „Karte bearbeiten“).");

    private static void RequireLevel()
    {
        // Throws when no level has been loaded yet, before a handler touches level objects.
        if (Singleton<MapHandler>.Instance == null) throw new InvalidOperationException("Kein Level geladen – erst am Terminal abfliegen.");
    }

    /// <summary>
    /// Throws ArgumentException when the key is missing or its value is null.
    /// </summary>
    private static string Req(JObject p, string key) => p.Value<string>(key) ?? throw new ArgumentException($"Parameter '{key}' fehlt.");

    /// <summary>
    /// Example: a missing limit gives 100, 0 gives 1 and 5000 gives 2000.
    /// </summary>
    private static int Limit(JObject p) => Mathf.Clamp(p.Value<int?>("limit") ?? 100, 1, 2000);

    /// <summary>Gross-/Kleinschreibung egal, leerer Suchbegriff trifft alles.</summary>
    private static bool Match(string name, JObject p)
    {
        var search = p.Value<string>("search");
        // A case-insensitive substring test, so the search "rock" matches "BigRock_02".
        return string.IsNullOrEmpty(search) || name.IndexOf(search!, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Rounds each axis to two decimals, for example 1.2345 becomes 1.23, to keep JSON replies
    /// short.
    /// </summary>
    private static JArray Vec(Vector3 v) => new JArray(Math.Round(v.x, 2), Math.Round(v.y, 2), Math.Round(v.z, 2));

    /// <summary>Die aktiven Effektzonen, in denen ein Punkt liegt.</summary>
    private static JArray ZonesAt(Vector3 p)
    {
        var arr = new JArray();
        foreach (var z in LorviNex.Build.ForgeEffectZone.Active)
        {
            // Null, disabled and inactive zones are skipped along with those that do not contain
            // the point.
            if (z == null || !z.isActiveAndEnabled || !z.Inside(p)) continue;
            var o = new JObject
            {
                ["label"] = z.Label,
                ["shape"] = z.Sphere ? "sphere" : (z.Outline != null && z.Outline.Length >= 6 ? "outline" : "box"),
                ["center"] = Vec(z.transform.position),
                ["depth"] = Math.Round(z.Depth(p, 0f), 3),
                ["effects"] = new JArray((z.Effects ?? new List<Format.EffectSpec>()).Where(e => e != null).Select(e => e.Kind)),
            };
            // Sphere zones report their radius and the point's distance from the centre; all other
            // zones report their size instead.
            if (z.Sphere) { o["radius"] = Math.Round(z.Radius, 2); o["fromCenter"] = Math.Round(Vector3.Distance(p, z.transform.position), 2); }
            else o["size"] = Vec(z.Size);
            arr.Add(o);
        }
        return arr;
    }

    /// <summary>Aktuelle Statuswerte eines Charakters (nur die belegten).</summary>
    private static JObject StatusOf(Character? c)
    {
        var o = new JObject();
        var a = c?.refs?.afflictions;
        // With no character or no affliction data the result is an empty object, not null.
        if (a == null) return o;
        foreach (CharacterAfflictions.STATUSTYPE t in Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
        {
            float v = c!.refs.afflictions.GetCurrentStatus(t);
            // Values at or below 0.0005 are left out, so only statuses actually in effect appear.
            if (v > 0.0005f) o[t.ToString()] = Math.Round(v, 3);
        }
        return o;
    }

    private static Vector3 Vec(JToken t)
    {
        // Extra array elements beyond the third are ignored.
        if (t is JArray a && a.Count >= 3) return new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>());
        // Missing axes default to 0, so {"x":1} becomes (1,0,0).
        if (t is JObject o) return new Vector3(o.Value<float?>("x") ?? 0f, o.Value<float?>("y") ?? 0f, o.Value<float?>("z") ?? 0f);
        throw new ArgumentException("Punkt erwartet: [x, y, z].");
    }

    /// <summary>
    /// Parsing ignores case, so "Prop" and "prop" both work; numeric text also parses, because
    /// Enum.TryParse accepts it.
    /// </summary>
    private static ForgeTag.Kind Kind(string s)
        => Enum.TryParse<ForgeTag.Kind>(s, ignoreCase: true, out var k) ? k : throw new ArgumentException("kind: terrain, prop, scatter, hazard, marker oder native.");

    /// <summary>
    /// The mask is built again on each access from the "Terrain" and "Map" layer names.
    /// </summary>
    private static int GroundMask => LayerMask.GetMask("Terrain", "Map");

    // ================================================================ Methoden (`forge <methode> ...`)

    private static JObject State()
    {
        // A snapshot of the level, editor, map, airport, camera, selection and catalog state; each
        // part is null or zero when its source is absent.
        var m = EditorSession.HasMap ? EditorSession.Map : null;
        var c = Character.localCharacter;
        var cam = EditorMode.Instance?.CameraRig;
        return new JObject
        {
            ["level"] = Singleton<MapHandler>.Instance != null,
            ["scene"] = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
            ["editorActive"] = EditorMode.Active,
            ["forgeSession"] = Net.ForgeSession.Active,
            ["forgeSessionKind"] = Net.ForgeSession.Kind,
            ["flightMode"] = Launch.LaunchPlan.FlightMode,
            ["map"] = m == null ? null : new JObject
            {
                ["id"] = m.Id, ["title"] = m.Title, ["revision"] = m.Revision,
                ["dir"] = EditorSession.MapDir, ["dirty"] = EditorSession.Dirty,
                ["terrain"] = m.Terrain.Count, ["props"] = m.Props.Count, ["scatters"] = m.Scatters.Count,
                ["hazards"] = m.Hazards.Count, ["natives"] = m.Natives?.Count ?? 0,
                ["biomes"] = new JArray(m.Base.Biomes ?? new string[0]),
                ["startSegment"] = m.Base.StartSegment, ["segments"] = m.Base.Segments != null ? JObject.FromObject(m.Base.Segments) : new JObject(),
                ["stripNative"] = m.Base.StripNative, ["segmentMoves"] = m.Base.SegmentMoves != null ? JObject.FromObject(m.Base.SegmentMoves) : new JObject(),
                ["segmentNames"] = m.Base.SegmentNames != null ? JObject.FromObject(m.Base.SegmentNames) : new JObject(),
                ["endSegment"] = m.Base.EndSegment, ["endMode"] = LorviNex.Build.EndingPlacer.Mode(m),
            },
            ["airport"] = new JObject { ["inAirport"] = Airport.AirportLayout.InAirport, ["pieces"] = Airport.AirportLayout.Doc.Pieces.Count, ["hidden"] = Airport.AirportLayout.Doc.Hidden.Count, ["built"] = Airport.AirportLayout.Built },
            ["focusSegment"] = Editor.SegmentFocus.Focus, ["segmentCount"] = Editor.SegmentFocus.Count,
            ["player"] = c != null ? (JToken?)Vec(c.Center) : null,
            ["camera"] = cam == null ? null : new JObject { ["pos"] = Vec(cam.transform.position), ["forward"] = Vec(cam.transform.forward) },
            ["selection"] = new JArray(EditorSession.Selection.Select(s => new JObject
                { ["kind"] = s.Kind.ToString().ToLowerInvariant(), ["index"] = s.Index, ["label"] = EditorSession.DescribeDe(s) })),
            ["catalog"] = new JObject { ["prefabs"] = LorviNex.Build.PrefabCatalog.Count, ["hazards"] = LorviNex.Build.HazardCatalog.Count, ["assets"] = LorviNex.Build.AssetLibrary.PrefabCount },
        };
    }

    // ------------------------------------------------------------------ Karte einspielen

    /// <summary>Spielt die Karte aus dem Parameter <c>map</c> (peakmap/1-JSON) als aktive Karte ein, baut sie neu auf und meldet den Zustand.
    /// Ohne eigene Kennung übernimmt sie die der geladenen Karte; fehlt ein Kartenordner, wird einer unter dem Kartenstamm gewählt.</summary>
    private static void MapSet(JObject p, EditorBridge.Job job)
    {
        // A level must already be loaded before the new map can be built into it.
        RequireLevel();
        // Fails with ArgumentException when the parameter is missing or deserialises to null.
        var map = (p["map"] ?? throw new ArgumentException("Parameter 'map' (peakmap/1-JSON) fehlt.")).ToObject<PeakMap>() ?? throw new ArgumentException("Karte nicht lesbar.");
        if (EditorSession.HasMap)
            map.Id = string.IsNullOrEmpty(map.Id) || map.Id == "unnamed" ? EditorSession.Map!.Id : map.Id;
        Generation.RuntimeGenerator.ActiveMap = map;
        // A folder is only chosen when none is set; an existing ActiveMapDir is kept even if the
        // id differs.
        if (string.IsNullOrEmpty(Generation.RuntimeGenerator.ActiveMapDir))
            Generation.RuntimeGenerator.ActiveMapDir = Path.Combine(EditorSession.MapsRoot(), string.IsNullOrEmpty(map.Id) ? "bridge_" + DateTime.Now.ToString("yyyyMMdd_HHmm") : map.Id.Replace('/', '_').Replace('\\', '_').Replace(':', '_').Replace("..", "_"));
        // Selection entries hold indices into the previous map's lists, so they are cleared before
        // the new map is committed and rebuilt.
        EditorSession.ClearSelection();
        EditorSession.Commit();
        EditorSession.Rebuild();
        // The reply is State taken after the rebuild, so it reflects the new map's counts.
        job.Complete(State());
    }
}
