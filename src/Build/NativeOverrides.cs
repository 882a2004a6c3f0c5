/*
 * Applies per-object position, rotation, scale and visibility overrides from map.Natives to island
 * objects under the MapHandler at play time. PathOf addresses an object as its chain of sibling
 * indices from the root. Resolve walks that chain back and, at the last step, falls back to
 * searching by name and original position. Apply resolves each entry, saves the object's state in
 * Originals the first time its path is touched, then calls ApplyTo.
 */
using System.Collections.Generic;
using System.Text;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

// Naturobjekte der Insel: adressiert über den Pfad aus Geschwister-Indizes ab dem MapHandler-Root.
// Name als Probe, Originalposition als Tiebreak; mehr als 3 m Abstand = verfehlt.
internal static class NativeOverrides
{
    // Zustand vor der ersten Änderung, je Pfad. Lebt nur in dieser Sitzung.
    internal static readonly Dictionary<string, (Vector3 pos, Quaternion rot, Vector3 scale, bool active)> Originals =
        new();

    /// <summary>
    /// Sibling indices are collected upward, then reversed so the path reads root first: child 3 of
    /// the root, then its child 0, gives "3/0". A t equal to mapRoot gives an empty string, which
    /// Resolve rejects.
    /// </summary>
    internal static string PathOf(Transform t, Transform mapRoot)
    {
        var parts = new List<int>();
        for (Transform c = t; c != null && c != mapRoot; c = c.parent)
        {
            parts.Add(c.GetSiblingIndex());
        }
        parts.Reverse();
        var sb = new StringBuilder();
        for (int i = 0; i < parts.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('/');
            }
            sb.Append(parts[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Earlier segments are followed strictly: a non-numeric or out-of-range index returns null.
    /// </summary>
    internal static Transform Resolve(string path, string name, float[] orig, Transform mapRoot)
    {
        if (mapRoot == null || string.IsNullOrEmpty(path))
        {
            return null;
        }
        Transform cur = mapRoot;
        string[] segs = path.Split('/');
        bool useOrig = orig != null && orig.Length >= 3;
        Vector3 origVec = useOrig ? TerrainBuilder.Vec(orig) : Vector3.zero;
        for (int i = 0; i < segs.Length; i++)
        {
            if (!int.TryParse(segs[i], out int idx))
            {
                return null;
            }
            Transform found = idx >= 0 && idx < cur.childCount ? cur.GetChild(idx) : null;
            // Once Originals holds this path, the object has already been moved in this session,
            // so the distance to orig is no longer tested.
            if (i == segs.Length - 1 && (found == null || (!string.IsNullOrEmpty(name) && found.name != name)
                || (useOrig && !Originals.ContainsKey(path) && (found.position - origVec).sqrMagnitude >= 1f)))
            {
                // Terminal: Probe über Name (+ Originalposition) — nächstgelegener Treffer gewinnt.
                Transform best = null;
                // This is a squared distance, so 9 means within 3 m. With orig (10, 0, 5),
                // same-named siblings at (11.5, 0, 5) and (13, 0, 5) score 2.25 and 9, so only the
                // first qualifies.
                float bestD = useOrig ? 9f : float.MaxValue; // >3 m = verfehlt
                for (int j = 0; j < cur.childCount; j++)
                {
                    Transform ch = cur.GetChild(j);
                    if (!string.IsNullOrEmpty(name) && ch.name != name)
                    {
                        continue;
                    }
                    float d = useOrig ? (ch.position - origVec).sqrMagnitude : 0f;
                    if (d < bestD)
                    {
                        bestD = d;
                        best = ch;
                        if (!useOrig)
                        {
                            break; // ohne Originalposition: erster Namenstreffer
                        }
                    }
                }
                found = best;
            }
            if (found == null)
            {
                return null;
            }
            cur = found;
        }
        return cur;
    }

    /// <summary>
    /// Pos and Rot set world position and Euler degrees, and Scale sets localScale; an array with
    /// fewer than three values leaves that property as it is.
    /// </summary>
    internal static void ApplyTo(Transform t, NativeSpec spec)
    {
        if (t == null || spec == null)
        {
            return;
        }
        if (spec.Pos != null && spec.Pos.Length >= 3)
        {
            t.position = TerrainBuilder.Vec(spec.Pos);
        }
        if (spec.Rot != null && spec.Rot.Length >= 3)
        {
            t.rotation = Quaternion.Euler(TerrainBuilder.Vec(spec.Rot));
        }
        if (spec.Scale != null && spec.Scale.Length >= 3)
        {
            t.localScale = TerrainBuilder.Vec(spec.Scale);
        }
        if (t.gameObject.activeSelf == spec.Hidden) // nur schalten, wenn es den Zustand ändert
        {
            t.gameObject.SetActive(!spec.Hidden);
        }
    }

    // Zur Spielzeit auf die Objekte unter dem MapHandler anwenden. Rückgabe = Anzahl angewandter Einträge.
    internal static int Apply(PeakMap map, MapHandler mapHandler, BuildReport report)
    {
        if (map?.Natives == null || map.Natives.Count == 0 || mapHandler == null)
        {
            return 0;
        }
        Transform root = mapHandler.transform;
        int ok = 0, missing = 0;
        foreach (NativeSpec n in map.Natives)
        {
            Transform t = Resolve(n.Path, n.Name, n.Orig, root);
            if (t == null)
            {
                missing++;
                continue;
            }
            // Only the first touch of a path is recorded, so repeated Apply calls keep the
            // pre-change values.
            if (!Originals.ContainsKey(n.Path))
            {
                Originals[n.Path] = (t.position, t.rotation, t.localScale, t.gameObject.activeSelf);
            }
            ApplyTo(t, n);
            ok++;
        }
        if (missing > 0)
        {
            report.Warn($"natives: {missing} Insel-Objekt(e) nicht gefunden (Spielversion geändert?).");
        }
        if (ok > 0)
        {
            report.Info($"natives: {ok} Insel-Objekte verändert.");
        }
        Physics.SyncTransforms(); // Moves sofort ins Kollisionssystem ziehen, nicht erst im FixedUpdate
        return ok;
    }
}
