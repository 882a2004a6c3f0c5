using System.Collections.Generic;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Moves the game's ending to the map's chosen end: after a given segment's campfire or at a freely set
/// summit point (helicopter), or keeps it and lets chosen campfires warp into the nadir.
/// </summary>
internal static class EndingPlacer
{
    /// <summary>Radius around the end point in which a flare calls the helicopter.</summary>
    internal const float Radius = 45f;

    /// <summary>
    /// Mode strings are compared case-insensitively, so "Nadir" in a map file counts the same as
    /// "nadir".
    /// </summary>
    internal const string Helicopter = "helicopter";
    internal const string Nadir = "nadir";
    internal const string WayFire = "fire";
    internal const string WayGems = "gems";

    private static Campfire _fire;
    private static int _fireSegment = -1;
    private static Transform _sequence;
    private static Vector3 _sequenceOriginal;

    /// <summary>Drops the cached campfire and peak sequence (new map or scene).</summary>
    internal static void Forget()
    {
        _fire = null;
        _fireSegment = -1;
        // _sequenceOriginal is left as is, but SequenceOriginal reports null until Apply finds the
        // sequence again. A sequence that still exists goes back to its original place first.
        if (_sequence != null)
            _sequence.position = _sequenceOriginal;
        _sequence = null;
    }

    /// <summary>True if the map ends after one of the first four segments or at its own summit point.</summary>
    internal static bool Active(PeakMap map) =>
        map?.Base != null && (map.Base.EndSegment >= 0 && map.Base.EndSegment <= 3 || SummitMoved(map));

    /// <summary>True if the map sets its own summit point instead of an end segment.</summary>
    internal static bool SummitMoved(PeakMap map) =>
        map?.Base != null && map.Base.EndSegment < 0 && map.Base.EndPoint != null && map.Base.EndPoint.Length >= 3;

    /// <summary>The ending mode; a moved summit always ends by helicopter.</summary>
    internal static string Mode(PeakMap map)
    {
        // Any end mode other than "nadir", including a null or empty one, ends by helicopter.
        if (SummitMoved(map) || !string.Equals(map?.Base?.EndMode, Nadir, System.StringComparison.OrdinalIgnoreCase))
            return Helicopter;
        return Nadir;
    }

    internal static bool HelicopterActive(PeakMap map) => Active(map) && Mode(map) == Helicopter;

    internal static bool NadirActive(PeakMap map) => Active(map) && Mode(map) == Nadir;

    /// <summary>True if the nadir ending is active or the map defines a nadir.</summary>
    internal static bool NadirKept(PeakMap map) => NadirActive(map) || map?.Base?.Nadir != null;

    internal static bool GemsActive(PeakMap map) =>
        string.Equals(map?.Base?.Nadir?.Way, WayGems, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>True if this campfire warps into the nadir.</summary>
    internal static bool IsNadirFire(PeakMap map, Campfire fire)
    {
        if (fire == null || map?.Base == null)
            return false;
        // Without a nadir block, the nadir ending uses the end campfire itself as the warp.
        if (map.Base.Nadir == null && NadirActive(map) && IsEndCampfire(map, fire))
            return true;
        List<string> fires = map.Base.Nadir?.Fires;
        if (fires == null || fires.Count == 0)
            return false;
        // A campfire without a key never matches a listed fire.
        string key = StageFires.KeyOf(fire);
        return key != null && fires.Exists(f => string.Equals(f, key, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if this campfire is the one after the end segment.</summary>
    internal static bool IsEndCampfire(PeakMap map, Campfire fire)
    {
        if (!Active(map) || fire == null || map.Base.EndSegment < 0)
            return false;
        // With segment copies, the station's base slot decides, and only a campfire that advances
        // counts.
        if (SegmentChain.HasCopies)
            return SegmentPlacer.BaseSlotOf(SegmentChain.StationOf(fire)) == map.Base.EndSegment && SegmentChain.ShouldAdvance(fire);
        // advanceToSegment names the next segment, so end segment 2 matches a campfire that
        // advances to 3.
        if ((int)fire.advanceToSegment == map.Base.EndSegment + 1)
            return true;
        MapHandler handler = Zorro.Core.Singleton<MapHandler>.Instance;
        if (handler == null)
            return false;
        Vector3? end = EndPoint(map, handler);
        // Fallback by position: a campfire within 2 m of the end point (squared distance below 4)
        // is the end campfire.
        return end.HasValue && (end.Value - fire.transform.position).sqrMagnitude < 4f;
    }

    /// <summary>The end point: the set summit point, else the end segment's campfire, else its reconnect spawn.</summary>
    internal static Vector3? EndPoint(PeakMap map, MapHandler h)
    {
        // A moved summit has a negative end segment, so it always passes the length check.
        if (!Active(map) || h?.segments == null || map.Base.EndSegment >= h.segments.Length)
            return null;
        float[] point = map.Base.EndPoint;
        if (point != null && point.Length >= 3)
            return new Vector3(point[0], point[1], point[2]);
        int segment = map.Base.EndSegment;
        // The cache is keyed by segment; a destroyed campfire compares as null in Unity and is
        // looked up again.
        if (_fire == null || _fireSegment != segment)
        {
            _fire = SegmentChain.HasCopies ? SegmentChain.FireOf(SegmentChain.LastStation(segment)) : FindFire(h.segments[segment]);
            _fireSegment = segment;
        }
        if (_fire != null)
            return _fire.transform.position;
        Transform spawn = h.segments[segment]?.reconnectSpawnPos;
        if (spawn == null)
            return null;
        return spawn.position;
    }

    /// <summary>The campfire of a segment: first under its campfire object, then under its parent.</summary>
    internal static Campfire FindFire(MapHandler.MapSegment segment)
    {
        if (segment == null)
            return null;
        GameObject campfire = null;
        // Each field read is guarded on its own, so a failing read falls through to the other
        // name.
        try { campfire = segment.segmentCampfire; } catch { }
        if (campfire == null)
        {
            try { campfire = segment._segmentCampfire; } catch { }
        }
        if (campfire != null)
        {
            Campfire fire = campfire.GetComponentInChildren<Campfire>(true);
            if (fire != null)
                return fire;
        }
        GameObject parent = null;
        try { parent = segment.segmentParent; } catch { }
        if (parent == null)
        {
            try { parent = segment._segmentParent; } catch { }
        }
        return parent != null ? parent.GetComponentInChildren<Campfire>(true) : null;
    }

    /// <summary>The original position of the peak sequence, null before it was found.</summary>
    internal static Vector3? SequenceOriginal => _sequence != null ? _sequenceOriginal : null;

    /// <summary>Moves the peak sequence to the end point, or back to its original place.</summary>
    internal static void Apply(PeakMap map, MapHandler h)
    {
        // Inactive handlers are included, so the sequence is found even while it is hidden.
        PeakHandler peak = System.Linq.Enumerable.FirstOrDefault(
            Object.FindObjectsByType<PeakHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        if (peak == null || peak.peakSequence == null)
        {
            if (Active(map))
                Plugin.Log.LogWarning("[Forge] Ende: keine Gipfel-Sequenz gefunden – das Ende bleibt am Kiln.");
            return;
        }
        // The original position is taken only when a new sequence object appears. Repeated calls
        // therefore never record an already moved position as the original.
        if (_sequence != peak.peakSequence.transform)
        {
            _sequence = peak.peakSequence.transform;
            _sequenceOriginal = _sequence.position;
        }
        Vector3? end = EndPoint(map, h);
        if (!end.HasValue)
        {
            // No end point: the sequence goes back to where it was first found.
            _sequence.position = _sequenceOriginal;
            if (Active(map))
                Plugin.Log.LogWarning($"[Forge] Ende: Segment {map.Base.EndSegment + 1} hat kein Lagerfeuer – das Ende bleibt am Kiln.");
            return;
        }
        if (NadirActive(map))
        {
            // The nadir ending keeps the peak sequence at its original place.
            _sequence.position = _sequenceOriginal;
            Plugin.Log.LogInfo(map.Base.Nadir != null
                ? "[Forge] Ende Nadir: Weg " + map.Base.Nadir.Way + ", Lagerfeuer [" +
                  string.Join(", ", map.Base.Nadir.Fires ?? new List<string>()) + "] warpen hinein."
                : $"[Forge] Ende nach Segment {map.Base.EndSegment + 1} ({NativeStripper.SegmentName(map.Base.EndSegment)}): " +
                  $"das Lagerfeuer bei {TerrainBuilder.Fmt(end.Value)} warpt in den Nadir.");
            return;
        }
        _sequence.position = end.Value;
        if (SummitMoved(map))
        {
            Plugin.Log.LogInfo($"[Forge] Gipfel selbst gesetzt: Leuchtfackel im Umkreis von {Radius:0} m um {TerrainBuilder.Fmt(end.Value)} " +
                               "ruft den Helikopter (statt oben am Original-Gipfel).");
            return;
        }
        Plugin.Log.LogInfo($"[Forge] Ende nach Segment {map.Base.EndSegment + 1} ({NativeStripper.SegmentName(map.Base.EndSegment)}): " +
                           $"Leuchtfackel im Umkreis von {Radius:0} m um {TerrainBuilder.Fmt(end.Value)} ruft den Helikopter.");
    }
}
