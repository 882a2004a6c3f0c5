using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Editor;

//  Gipfelpunkt per Maus in der Ansicht festlegen. Ein eigenes Objekt markiert ihn. Ohne gesetzten
//  Punkt gilt der vom Endpunkt-Platzierer ermittelte, sonst der ursprüngliche Gipfel.
internal static class SummitMarker
{
    private static Transform _t;

    internal static Transform Ensure(PeakMap map)
    {
        if (map == null) return null;
        // This is created only once; a destroyed marker compares equal to null and is created
        // again.
        if (_t == null)
        {
            _t = new GameObject("LorviNex_Gipfel").transform;
            MapHandler h = Singleton<MapHandler>.Instance;
            if (h != null) _t.SetParent(h.transform, true);
        }
        Sync(map);
        return _t;
    }

    internal static void Sync(PeakMap map)
    {
        if (_t == null || map == null) return;
        Vector3? p = Where(map);
        // If no point is found, the marker keeps its last position.
        if (p != null) _t.position = p.Value;
    }

    internal static Vector3? Where(PeakMap map)
    {
        MapHandler h = Singleton<MapHandler>.Instance;
        float[] e = map?.Base?.EndPoint;
        // A stored end point needs at least three values; anything shorter is ignored.
        if (e != null && e.Length >= 3) return new Vector3(e[0], e[1], e[2]);
        // Scheitert die Ermittlung, gilt der ursprüngliche Gipfel.
        Vector3? p = null;
        // Errors from the placer are swallowed and lead to the fallback.
        try { p = EndingPlacer.EndPoint(map, h); } catch { }
        if (p != null) return p;
        return OriginalSummit(h);
    }

    internal static Vector3? OriginalSummit(MapHandler h)
    {
        // Zuerst der gemerkte Ort der Gipfelfolge, dann der PeakHandler, zuletzt der
        // Wiedereinstiegspunkt am Gipfel.
        Vector3? folge = EndingPlacer.SequenceOriginal;
        if (folge != null) return folge.Value;
        PeakHandler p = Object.FindObjectsByType<PeakHandler>(FindObjectsInactive.Include,
            FindObjectsSortMode.None).FirstOrDefault();
        if (p != null) return p.peakSequence != null ? p.peakSequence.transform.position : p.transform.position;
        if (h != null && h.respawnThePeak != null) return h.respawnThePeak.position;
        return null;
    }

    internal static void Set(PeakMap map, Vector3? position)
    {
        // Rounds to two decimals, so 1.236 is stored as 1.24.
        static float R(float v) => Mathf.Round(v * 100f) / 100f;
        if (map?.Base == null) return;
        // A null position clears the stored point, which brings back the computed or original
        // summit.
        map.Base.EndPoint = position != null
            ? new[] { R(position.Value.x), R(position.Value.y), R(position.Value.z) }
            : null;
        if (_t != null && position != null) _t.position = position.Value; // sofort, nicht erst beim Sync im Bau
        else Sync(map);
    }
}
