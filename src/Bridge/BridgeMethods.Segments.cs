/*
 * Bridge handlers that each take a JSON parameter object and a job, work on the current map and
 * finish the job with a JSON result. The fog and move handlers write per-segment data into the map
 * or into SegmentPlacer, then call SettleSegments to refresh markers, clear the selection and
 * commit with a rebuild. After that they return a SegmentInfo snapshot with a hint string.
 * ValidateReach runs a terrain flood from a start point to a goal. LogTail returns the last lines
 * of the running session's BepInEx log, and IsForgeObject tests a transform's ancestry by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Export;
using LorviNex.Format;
using LorviNex.Launch;
using Object = UnityEngine.Object;

namespace LorviNex.Bridge;

internal static partial class BridgeMethods
{
    /// <summary>
    /// Builds a JSON snapshot of one segment slot from SegmentPlacer, SegmentFocus, EditorSession
    /// and the map's base data. A biome is given only when BaseSlotOf is not negative, and copyOf
    /// only for copies, where it names the base slot. bounds and fog are null when no value exists,
    /// and fog.origin is null when FogOf returns nothing.
    /// </summary>
    static JObject SegmentInfo(PeakMap map, int slot)
    {
        var (offset, yaw) = SegmentPlacer.MoveOf(map, slot);
        var b = SegmentPlacer.WorldBounds(slot);
        // yaw is rounded to one decimal and the fog values to whole numbers. strip uses the
        // segment's own entry in Base.Segments unless that entry is empty or "default". Otherwise
        // it falls back to StripNative, or to "none" if that is null: an entry of "default" with
        // no StripNative yields "none".
        var info = new JObject
        {
            ["segment"] = slot, ["name"] = SegmentPlacer.Name(slot), ["label"] = SegmentFocus.LabelDe(slot),
            ["biome"] = SegmentPlacer.BaseSlotOf(slot) >= 0
                ? BiomePlan.BiomeOfRow(map.Base, SegmentPlacer.BaseSlotOf(slot), null) : null,
            ["copyOf"] = SegmentPlacer.IsCopy(slot) ? SegmentPlacer.Name(SegmentPlacer.BaseSlotOf(slot)) : null,
            ["loaded"] = !SegmentFocus.IsOff(slot),
            ["moved"] = SegmentPlacer.IsMoved(map, slot),
            ["offset"] = Vec(offset),
            ["yaw"] = Math.Round(yaw, 1),
            ["pivot"] = SegmentPlacer.PivotWorld(map, slot) is { } pw ? Vec(pw) : null,
            ["pivotOriginal"] = SegmentPlacer.PivotOriginal(slot) is { } so ? Vec(so) : null,
            ["bounds"] = b == null ? null : new JObject
            {
                ["center"] = Vec(b.Value.center), ["size"] = Vec(b.Value.size),
                ["min"] = Vec(b.Value.min), ["max"] = Vec(b.Value.max)
            },
            ["members"]   = EditorSession.SegmentMembers(slot).Count,
            ["natives"]   = EditorSession.SegmentNativeCount(slot),
            ["strip"]     = map.Base.Segments is { } st &&
                            st.TryGetValue(SegmentPlacer.Name(slot), out var ss) &&
                            !string.IsNullOrEmpty(ss) && ss != "default"
                            ? ss : (map.Base.StripNative ?? "none"),
            ["customName"] = map.Base.SegmentNames is { } sn &&
                             sn.TryGetValue(SegmentPlacer.Name(slot), out var cn) ? cn : null,
            ["isStart"]   = map.Base.StartSegment == slot,
            ["isEnd"]     = map.Base.EndSegment == slot,
            ["fog"] = SegmentPlacer.FogState(slot) is var fs && fs != null ? new JObject
            {
                ["enabled"] = fs.Value.on, ["size"] = Math.Round(fs.Value.size),
                ["moveOnHeight"] = Math.Round(fs.Value.height),
                ["moveOnForward"] = Math.Round(fs.Value.forward),
                ["origin"] = SegmentPlacer.FogOf(slot) is { } fr ? Vec(fr.Origin.transform.position) : null
            } : null
        };
        return info;
    }

    /// <summary>Nach Segment-Änderungen: Marker auffrischen (falls keine da sind),
    /// Auswahl aufheben, übernehmen und neu bauen.</summary>
    static void SettleSegments()
    {
        // Markers are refreshed only when the list is empty. The selection is then cleared before
        // CommitAndRebuild, which is called with true.
        if (EditorSession.Markers.Count == 0) EditorSession.RefreshMarkers();
        EditorSession.ClearSelection();
        EditorSession.CommitAndRebuild(true);
    }

    /// <summary>Nebel eines Segments: spielbarer Bereich = Nebelkugel um den
    /// Ursprung mit Radius size, enabled=false = kein Nebel, moveOnHeight/
    /// moveOnForward bestimmen, ab wann sie sich zusammenzieht. fit=true weitet
    /// sie auf alle Stationen des Segments, reset=true entfernt die Angaben.</summary>
    static void SegmentFogMethod(JObject p, EditorBridge.Job job)
    {
        var map = RequireMap();
        int slot = SlotArg(p);
        // The fog table is created on demand, so the Remove and TryGetValue calls below never run
        // on a null dictionary. Entries are keyed by segment name, not by slot number.
        map.Base.Fog ??= new Dictionary<string, FogSpec>();
        string name = SegmentPlacer.Name(slot);
        // reset=true removes the entry and ignores every other parameter in the same call.
        if (p.Value<bool?>("reset") == true)
            map.Base.Fog.Remove(name);
        else
        {
            // A missing key and a stored null are treated the same way: a fresh FogSpec is created
            // and written back into the map.
            if (!map.Base.Fog.TryGetValue(name, out var spec) || spec == null)
                spec = map.Base.Fog[name] = new FogSpec();
            // Each field changes only when its key is present, so omitted keys keep their earlier
            // values.
            if (p["enabled"] != null) spec.Enabled = p.Value<bool>("enabled");
            // fit is applied after size, so a fitted radius replaces an explicit size given in the
            // same call. If FitFogRadius returns null, the size stays as set. The fit is computed
            // on the base slot.
            if (p["size"] != null)    spec.Size = p.Value<float>("size");
            // spielbaren Bereich einmal auf alle Stationen weiten
            if (p.Value<bool?>("fit") == true &&
                SegmentPlacer.FitFogRadius(map, SegmentPlacer.BaseSlotOf(slot), 40f) is { } fitR)
                spec.Size = fitR;
            if (p["moveOnHeight"] != null)  spec.MoveOnHeight = p.Value<float>("moveOnHeight");
            if (p["moveOnForward"] != null) spec.MoveOnForward = p.Value<float>("moveOnForward");
        }
        SettleSegments();  // rebuild legt die Kugel neu an, Origin/Maße sofort sichtbar
        // The snapshot is read after the rebuild, so it shows the new fog origin and sizes.
        var info = SegmentInfo(map, slot);
        info["hint"] = "Spielbarer Bereich = Nebelkugel um den Ursprung (fog.origin) mit Radius size, draußen ist Nebel; fit=true weitet sie auf alle Stationen des Segments (Kopien). Sobald alle Spieler über moveOnHeight (y) und moveOnForward (z) sind, zieht sie sich zusammen. enabled=false = kein Nebel im Segment.";
        job.Complete(info);
    }

    /// <summary>Segment versetzen + drehen (offset, pos oder yaw). Lagerfeuer,
    /// Spawnpunkte, Nebel und zugeordnete Bausteine ziehen mit.</summary>
    static void SegmentMoveMethod(JObject p, EditorBridge.Job job)
    {
        var map = RequireMap();
        int slot = SlotArg(p);
        // Starts from the segment's current move so that unspecified parts are kept. Giving only
        // yaw leaves the stored offset unchanged. takeUnassigned is stored as static state on
        // SegmentPlacer, so it lasts beyond this call and is applied even if the argument check
        // below throws.
        var (offset, yaw) = SegmentPlacer.MoveOf(map, slot);
        // Unzugeordnete Bausteine optional mitnehmen.
        if (p["takeUnassigned"] != null)
            SegmentPlacer.TakeUnassigned = p.Value<bool>("takeUnassigned");
        // When both offset and pos are given, pos wins because it is computed afterwards.
        if (p["offset"] != null) offset = Vec(p["offset"]);
        // 'pos' rechnet um: gewünschte Position des Griffs minus sein
        // ursprünglicher Ort ergibt den Versatz.
        if (p["pos"] != null)
        {
            // pos needs the segment's original pivot. For example, pos (10,0,5) with pivot (4,0,5)
            // gives offset (6,0,0).
            if (SegmentPlacer.PivotOriginal(slot) is not { } pv)
                throw new InvalidOperationException(
                    "Kein Griff für dieses Segment bekannt – 'offset' statt 'pos' angeben.");
            offset = Vec(p["pos"]) - pv;
        }
        // F falls back to the current yaw as its default.
        if (p["yaw"] != null) yaw = F(p, "yaw", yaw);
        // This check runs only after the parameters have been read. A call with none of the three
        // keys changes nothing but takeUnassigned.
        if (p["offset"] == null && p["pos"] == null && p["yaw"] == null)
            throw new ArgumentException("offset, pos oder yaw angeben.");
        SegmentPlacer.Set(map, slot, offset, yaw);  // auch bei Rückstellung auf (0, 0)
        SettleSegments();
        var info = SegmentInfo(map, slot);
        info["hint"] = "Lagerfeuer, Spawnpunkte, Nebel und zugeordnete Bausteine sind mitgewandert. Jetzt den Weg vom vorigen Lagerfeuer hierher bauen; zum Prüfen view.screenshot (Draufsicht auf bounds.center) und validate.reach.";
        job.Complete(info);
    }

    /// <summary>Erreichbarkeits-Prüfung: grobe „Überschwemmung des Geländes" (ohne Physik).</summary>
    static void ValidateReach(JObject p, EditorBridge.Job job)
    {
        var map = RequireMap();
        // The start point is chosen in order: an explicit start, then the local character's
        // centre, then the first spawn-point marker. If none of these exists, the method throws.
        Vector3? start = p["start"] != null ? Vec(p["start"])
            : Character.localCharacter != null ? Character.localCharacter.Center
            : EditorSession.Markers.FirstOrDefault(m => m.Type == ForgeTag.MarkerType.SpawnPoint) is { } sp
                ? sp.Position : null;
        if (start == null) throw new ArgumentException("Kein Start bekannt – 'start' angeben.");
        Vector3 goal;
        if (p["goal"] != null) goal = Vec(p["goal"]);
        else if (map.Terrain.Count == 0)
            throw new ArgumentException("Kein Ziel: 'goal' angeben oder Gelände anlegen (Standardziel = höchstes Stück).");
        else
        {
            // Ohne Ziel: das höchste Geländestück.
            var peak = map.Terrain.OrderByDescending(t => t.Origin[1]).First();
            // The default goal is the origin of the terrain piece with the greatest Origin[1],
            // raised by 0.5. On a tie, the earliest piece in the list is used, because
            // OrderByDescending is stable.
            goal = TerrainBuilder.Vec(peak.Origin) + Vector3.up * 0.5f;
        }
        // Default limits when the parameters are absent: jump 3, climb 12, fall 8.
        var r = ReachValidator.Run(map, start.Value, goal,
            jump:  F(p, "jump", 3f), climb: F(p, "climb", 12f), fall: F(p, "fall", 8f));
        job.Complete(new JObject
        {
            ["goalReached"] = r.GoalReached,
            ["start"]       = Vec(r.Start), ["goal"] = Vec(r.Goal),
            ["nodes"]       = r.Nodes, ["reachable"] = r.Reachable, ["groundNodes"] = r.GroundNodes,
            ["ms"]          = r.Milliseconds,
            ["reachablePieces"]   = new JArray(r.ReachablePieces),
            ["unreachablePieces"] = new JArray(r.UnreachablePieces),
            ["hints"] = new JArray(r.Hints),
            ["assumptions"] = "Flutung über das echte Gelände in 3-m-Schritten (Hänge bis ~55° begehbar), Sprung ≤ jump m, Klettern ≤ climb m aufwärts, Absturz ≤ fall m. Start = 'start' oder Spielerposition. Heuristik."
        });
    }

    /// <summary>Letzte Zeilen aus LogOutput.log (BepInEx-Pfad der LAUFENDEN Sitzung).</summary>
    static void LogTail(JObject p, EditorBridge.Job job)
    {
        string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        // The line count defaults to 60 and is clamped to the range 1 to 500, so a request for
        // 1000 returns at most 500.
        int n = Mathf.Clamp(p.Value<int?>("lines") ?? 60, 1, 500);
        // By default only lines containing "[Forge" are kept. Pass forge=false to get every line.
        bool onlyForge = p.Value<bool?>("forge") ?? true;
        var lines = new List<string>();
        // FileShare.ReadWrite lets the file be opened while the logger still holds it open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var sr = new StreamReader(fs))
        {
            string l;
            // The whole file is read and every matching line is kept, and only then is the tail
            // cut.
            while ((l = sr.ReadLine()) != null)
                if (!onlyForge || l.Contains("[Forge"))
                    lines.Add(l);
        }
        // Skips all but the last n lines. With fewer matching lines than n, Math.Max gives 0 and
        // every line is returned.
        job.Complete(new JArray(lines.Skip(Math.Max(0, lines.Count - n))));
    }

    /// <summary>True, wenn t selbst oder ein Vorfahre „LorviNex" heißt
    /// (oder so beginnt).</summary>
    internal static bool IsForgeObject(Transform t)
    {
        // Walks from t up to the root; the first exact or prefix match on "LorviNex" returns
        // true. A null t returns false.
        for (var a = t; a != null; a = a.parent)
            if (a.name == "LorviNex" || a.name.StartsWith("LorviNex"))
                return true;
        return false;
    }
}
