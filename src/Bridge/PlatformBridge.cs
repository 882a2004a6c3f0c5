/*
 * Exposes editor bridge commands for the camp platform map "_platform". The platform.* handlers
 * report the workshop or embedded platform spec, switch the editor's site view, set or clear the
 * summit, and create the map. The dock.* handlers drive PlatformDock to load, move, snap, save,
 * reset and unload a dragged platform piece. Each handler reads its parameters from the JObject p
 * and finishes with job.Complete, while invalid input throws instead of completing. View and
 * Summit require an active editor on the platform map, and every dock.* handler answers with
 * PlatformDock.State() taken after its change.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;
using static LorviNex.Bridge.BridgeV;

namespace LorviNex.Bridge;

/// <summary>Die Werkstätten-Plattform (maps/_platform) live im Editor: Zustand, Site-Sicht, Gipfel.</summary>
internal static class PlatformBridge
{
    [BridgeMethod("platform.state")]
    static void State(JObject p, EditorBridge.Job job)
    {
        // The workshop spec wins over the embedded one through ws ?? emb, and wsNote is returned
        // as note whichever spec ends up being used.
        var ws = CampPlatform.FromWorkshop(out var wsNote);
        var emb = CampPlatform.Embedded();
        var spec = ws ?? emb;
        // workshop reports only whether map.json exists in CampPlatform.Dir, independent of
        // whether FromWorkshop returned a spec. source is "default" when both specs are null, and
        // then every count falls back to 0 and summit to null.
        var o = new JObject
        {
            ["workshop"] = File.Exists(Path.Combine(CampPlatform.Dir, "map.json")),
            ["mapId"] = "_platform",
            ["source"] = ws != null ? "workshop" : spec != null ? "embedded" : "default",
            ["note"] = wsNote,
            ["embedded"] = emb != null,
            ["props"] = spec?.Props.Count ?? 0, ["scatters"] = spec?.Scatters?.Count ?? 0,
            ["spawns"] = spec?.Spawns?.Count ?? 0,
            ["onlyStart"] = spec?.Props.Count(x => CampPlatform.RoleOf(x.Group) == CampPlatform.Site.Start) ?? 0,
            ["onlySummit"] = spec?.Props.Count(x => CampPlatform.RoleOf(x.Group) == CampPlatform.Site.Summit) ?? 0,
            ["summit"] = spec?.Summit != null ? new JArray(spec.Summit) : null,
            // optionale Plätze (Name → Punkt) – Client setzt sie als Start/Gipfel
            ["anchors"] = JObject.FromObject(CampPlatform.ReadAnchors()),
            // ein gezogenes Plattformstück merkt sich im Werkstatt-Editor seinen Platz
            ["dock"] = PlatformDock.State(),
        };
        // The whole spec is serialized only when full=true is passed and a spec exists, because it
        // can be large.
        if (p.Value<bool?>("full") == true && spec != null) o["spec"] = JObject.FromObject(spec);
        job.Complete(o);
    }

    [BridgeMethod("platform.view")]
    static void View(JObject p, EditorBridge.Job job)
    {
        var map = EditorSession.Map;
        if (!EditorMode.Active || !CampPlatform.IsPlatformMap(map))
            throw new InvalidOperationException("Nur im Editor auf der Werkstatt maps/_platform.");
        // site is lowercased before matching, so "Summit" becomes Site.Summit. A missing or
        // unknown value such as "foo" becomes null, which means all sites and is echoed back as
        // "all".
        var site = ((p.Value<string>("site") ?? "all").ToLowerInvariant()) switch
        {
            "camp" => CampPlatform.Site.Camp,
            "start" => CampPlatform.Site.Start,
            "summit" => CampPlatform.Site.Summit,
            _ => (CampPlatform.Site?)null,
        };
        EditorUi.ApplyPlatformView(map, site);
        job.Complete(new JObject { ["site"] = site?.ToString().ToLowerInvariant() ?? "all" });
    }

    // Gipfel im Editor am Fadenkreuz (oder mit clear) -> sofort sichtbare Flagge
    [BridgeMethod("platform.summit")]
    static void Summit(JObject p, EditorBridge.Job job)
    {
        var map = EditorSession.Map;
        if (!EditorMode.Active || !CampPlatform.IsPlatformMap(map))
            throw new InvalidOperationException("Nur im Editor auf der Werkstatt maps/_platform.");
        // clear removes the end point and commits the session before SummitMarker.Sync runs, so
        // the marker is refreshed from the already cleared map.
        if (p.Value<bool?>("clear") == true)
        {
            map.Base.EndPoint = null; EditorSession.Commit(); SummitMarker.Sync(map);
            job.Complete(new JObject { ["summit"] = null }); return;
        }
        // Otherwise EditorUi places the summit, and a null result is reported as summit null
        // rather than as an error.
        var s = EditorUi.SetPlatformSummit(map);
        job.Complete(new JObject { ["summit"] = s.HasValue ? new JArray(s.Value.x, s.Value.y, s.Value.z) : null });
    }

    /// <summary>
    /// created carries EnsureMap's result, while mapId and dir are reported on every call whether
    /// or not anything was created.
    /// </summary>
    [BridgeMethod("platform.ensure")]
    static void Ensure(JObject p, EditorBridge.Job job) => job.Complete(new JObject
    {
        ["created"] = CampPlatform.EnsureMap(), ["mapId"] = "_platform", ["dir"] = CampPlatform.Dir,
    });

    // ----- Plattformstück ziehen (dock.*) -----

    [BridgeMethod("dock.load")]
    static void Load(JObject p, EditorBridge.Job job)
    {
        // piece is mandatory and throws with the list of known pieces when absent. The third
        // argument is false only when side equals "start" ignoring case, so a missing or any other
        // side passes true. level defaults to -1.
        PlatformDock.Load(p.Value<string>("piece") ?? throw new ArgumentException(
                              "'piece' fehlt (Shore, Tropics, Roots, Alpine, Mesa, Caldera, Gloom, Kiln, Citadel)."),
            p.Value<string>("variant"), !string.Equals(p.Value<string>("side"), "start", StringComparison.OrdinalIgnoreCase),
            p.Value<int?>("level") ?? -1);
        job.Complete(PlatformDock.State());
    }

    [BridgeMethod("dock.nudge")]
    static void Nudge(JObject p, EditorBridge.Job job)
    {
        // d is a delta [x, y, z] parsed by V, and malformed input throws before PlatformDock is
        // touched.
        PlatformDock.Nudge(V(p["d"]));
        job.Complete(PlatformDock.State());
    }

    [BridgeMethod("dock.set")]
    static void Set(JObject p, EditorBridge.Job job)
    {
        // anchor uses the same [x, y, z] form as nudge but sets a point instead of shifting by
        // one.
        PlatformDock.SetAnchor(V(p["anchor"]));
        job.Complete(PlatformDock.State());
    }

    [BridgeMethod("dock.floor")]
    static void Floor(JObject p, EditorBridge.Job job)
    {
        // The state is read after the snap attempt. floor is rounded to two decimals when
        // SnapFloor succeeds and is null otherwise.
        var ok = PlatformDock.SnapFloor(out var floor);
        var o = PlatformDock.State();
        o["floor"] = ok ? Math.Round(floor, 2) : null;
        job.Complete(o);
    }

    [BridgeMethod("dock.save")]
    static void Save(JObject p, EditorBridge.Job job)
    {
        PlatformDock.Save();
        job.Complete(PlatformDock.State());
    }

    [BridgeMethod("dock.reset")]
    static void Reset(JObject p, EditorBridge.Job job)
    {
        PlatformDock.Reset();
        job.Complete(PlatformDock.State());
    }

    [BridgeMethod("dock.unload")]
    static void Unload(JObject p, EditorBridge.Job job)
    {
        PlatformDock.Unload();
        job.Complete(PlatformDock.State());
    }

    /// <summary>
    /// Reads the first three array elements as floats and ignores any extra ones, so [1, 2.5, -3,
    /// 9] gives (1, 2.5, -3). A non-array or fewer than three entries throws ArgumentException.
    /// </summary>
    static Vector3 V(JToken t)
    {
        if (t is not JArray a || a.Count < 3) throw new ArgumentException("Punkt erwartet: [x, y, z].");
        return new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>());
    }
}
