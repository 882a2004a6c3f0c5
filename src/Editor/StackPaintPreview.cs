/*
 * Draws the objects already placed by lower scatter layers of the painted layer's group as ghost
 * meshes while the scatter brush is in use. Draw runs every frame: at most every 0.15 s it
 * compares two fingerprints and, when the lower layers changed, calls Collect to rebuild the
 * object and mesh lists, then Choose to mark which objects the paint mask covers. Each Piece
 * points through Obj into both Objects and _painted, so Collect must run before Choose and both
 * before drawing.
 */
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;
using UnityObject = UnityEngine.Object;

namespace LorviNex.Editor;

//  Beim Streupinsel zeigt diese Lage die vorhandenen Objekte der darunterliegenden Streuungen als
//  Geister: was die aktuelle Malmaske trifft, kräftig, der Rest blass.
internal static class StackPaintPreview
{
    internal static int Total { get; private set; }
    /// <summary>
    /// Minus one means nothing is shown; Draw uses it to call Clear only once after the brush
    /// target stops picking objects.
    /// </summary>
    internal static int Painted { get; private set; } = -1;

    /// <summary>
    /// Caps the DrawMesh calls per frame across both passes; pieces beyond it are skipped for that
    /// frame.
    /// </summary>
    private const int MaxDraws = 6000;
    /// <summary>
    /// Caps the pieces collected, so very full layers show only some of their objects.
    /// </summary>
    private const int MaxPieces = 30000;
    private static Material _material;
    private static MaterialPropertyBlock _strong;
    private static MaterialPropertyBlock _faint;
    private static bool _dirty;
    private static float _nextCheck;
    private static readonly List<Piece> Pieces = new();
    private static readonly List<(Transform Root, Bounds Box, bool Painted)> Objects = new();
    /// <summary>
    /// Grown only when too small and never shrunk, so entries past Objects.Count are stale and
    /// never read.
    /// </summary>
    private static bool[] _painted = new bool[0];
    private static readonly List<LODGroup> Lods = new();
    private static readonly List<MeshRenderer> Renderers = new();
    /// <summary>
    /// Long.MinValue never equals a computed key in practice, so it forces a collect or choose on
    /// the next check.
    /// </summary>
    private static long _belowKey = long.MinValue;
    private static long _paintKey = long.MinValue;

    internal static void Invalidate() => _dirty = true;

    internal static void Draw(EditorTools tools)
    {
        ScatterSpec s = EditorTools.PaintTarget(out int index);
        if (!EditorSession.PicksObjects(s))
        {
            if (Painted >= 0) Clear();
            return;
        }

        bool strokeActive = tools.Current == EditorTools.Tool.ScatterPaint;
        // While a stroke is active, Invalidate waits for the 0.15 s timer instead of rechecking
        // every frame.
        if (Time.unscaledTime >= _nextCheck || (_dirty && !strokeActive))
        {
            _nextCheck = Time.unscaledTime + 0.15f;
            // Der Fingerabdruck der Unterschicht bestimmt, wann neu gesammelt wird, der der
            // Malmaske, wann neu ausgewählt wird.
            long below = BelowKey(s, index);
            long paint = PaintKey(s);
            if (below != _belowKey)
            {
                Collect(s);
                _belowKey = below;
                // New objects need a fresh mask choice, so the paint key is reset to force Choose
                // right after.
                _paintKey = long.MinValue;
            }
            if (paint != _paintKey || _dirty)
            {
                Choose(s);
                _paintKey = paint;
            }
            _dirty = false;
        }

        Camera cam = tools.Camera != null ? tools.Camera.Cam : null;
        Material ghost = Material();
        // Material() also creates _strong and _faint, so it must run before the property blocks
        // are touched.
        if (cam == null || ghost == null || Pieces.Count == 0) return;
        Color strong = WithAlpha(RockScatterPreview.PaintColor, strokeActive ? 0.42f : 0.26f);
        Color faint = WithAlpha(RockScatterPreview.PaintColor, 0.09f);
        _strong.SetColor("_BaseColor", strong);
        _faint.SetColor("_BaseColor", faint);
        // Ghost shaders using _Color instead of _BaseColor get the same tints.
        if (ghost.HasProperty("_Color"))
        {
            _strong.SetColor("_Color", strong);
            _faint.SetColor("_Color", faint);
        }
        Vector3 eye = cam.transform.position;
        int budget = MaxDraws;
        // Outside a stroke only pass 0 runs, so unpainted objects are not drawn at all; during a
        // stroke pass 1 adds them faintly.
        int layers = strokeActive ? 2 : 1;
        for (int pass = 0; pass < layers && budget > 0; pass++)
        {
            foreach (Piece p in Pieces)
            {
                if (_painted[p.Obj] != (pass == 0)) continue;
                if (--budget < 0) break;
                Vector3 c = p.M.GetColumn(3);
                Vector3 toward = eye - c;
                float d = toward.magnitude;
                // Shifts each ghost 0.04 + 0.0008·d units toward the camera, e.g. 0.12 at distance
                // 100, so it lies just in front of the real mesh it copies.
                Matrix4x4 m = d > 0.01f
                    ? Matrix4x4.Translate(toward * ((0.04f + d * 0.0008f) / d)) * p.M
                    : p.M;
                Graphics.DrawMesh(p.Mesh, m, ghost, 0, cam, p.Sub,
                    pass == 0 ? _strong : _faint, ShadowCastingMode.Off, false);
            }
        }
    }

    private static void Clear()
    {
        Pieces.Clear();
        Objects.Clear();
        Painted = -1;
        Total = 0;
        // Resetting both keys makes the next Draw that picks objects collect and choose from
        // scratch.
        _belowKey = _paintKey = long.MinValue;
    }

    private static Color WithAlpha(Color c, float a)
        => new(c.r, c.g, c.b, a);

    private static long BelowKey(ScatterSpec s, int index)
    {
        unchecked
        {
            // Mixes the target's index, layer and lowercased group with every lower layer of the
            // same group, ignoring case.
            long h = 17 * 31 + index;
            h = h * 31 + s.Layer;
            h = h * 31 + (s.Group ?? "").ToLowerInvariant().GetHashCode();
            PeakMap map = EditorSession.Map;
            for (int i = 0; i < map.Scatters.Count; i++)
            {
                ScatterSpec o = map.Scatters[i];
                if (o == null || ReferenceEquals(o, s) ||
                    !string.Equals(o.Group, s.Group, System.StringComparison.OrdinalIgnoreCase) ||
                    o.Layer >= s.Layer) continue;
                GameObject go = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, i));
                h = h * 31 + (go != null ? go.GetInstanceID() : 0);
                // An inactive layer counts as -1 children, so hiding or showing it changes the
                // key.
                h = h * 31 + (go != null && go.activeInHierarchy ? go.transform.childCount : -1);
                h = h * 31 + (go != null && go.transform.childCount > 0 ? go.transform.GetChild(0).GetInstanceID() : 0);
            }
            return h;
        }
    }

    // Nur Länge und die letzten Punkte der Maske: ein laufender Strich hängt am Ende an.
    private static long PaintKey(ScatterSpec s)
    {
        unchecked
        {
            // Only the length and the last four mask points are hashed, so a running stroke
            // changes the key cheaply, while an edit earlier in the mask with the same length does
            // not.
            long h = 23 + (s.Paint?.Length ?? 0);
            if (s.Paint != null && s.Paint.Length >= 4)
                for (int i = s.Paint.Length - 4; i < s.Paint.Length; i++) h = h * 31 + s.Paint[i].GetHashCode();
            return h;
        }
    }

    private static void Collect(ScatterSpec s)
    {
        Pieces.Clear();
        EditorSession.StackObjects(s, Objects);
        if (_painted.Length < Objects.Count) _painted = new bool[Objects.Count];
        for (int o = 0; o < Objects.Count && Pieces.Count < MaxPieces; o++)
            if (Objects[o].Root != null) AddMeshes(Objects[o].Root, o);
        Total = Objects.Count;
    }

    private static void Choose(ScatterSpec s)
    {
        RockSurfaceFilter filter = ForgePaintMask.For(s.Paint)?.filter;
        int painted = 0;
        for (int i = 0; i < Objects.Count; i++)
        {
            // Without a mask filter every object counts as painted.
            bool keep = filter == null || filter.PaintedBox(Objects[i].Box);
            _painted[i] = keep;
            if (keep) painted++;
        }
        Painted = painted;
    }

    private static void AddMeshes(Transform root, int obj)
    {
        // Bei LOD-Gruppen nur die erste Stufe, sonst lägen mehrere Stufen übereinander.
        Renderers.Clear();
        root.GetComponentsInChildren(false, Lods);
        // With LOD groups only the first level's MeshRenderers are used; a root without any uses
        // all its MeshRenderers.
        if (Lods.Count > 0)
        {
            foreach (LODGroup lod in Lods)
            {
                LOD[] levels = lod.GetLODs();
                if (levels.Length == 0 || levels[0].renderers == null) continue;
                foreach (Renderer o in levels[0].renderers)
                    if (o is MeshRenderer m) Renderers.Add(m);
            }
        }
        else root.GetComponentsInChildren(false, Renderers);
        foreach (MeshRenderer mr in Renderers)
        {
            if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
            var mf = mr.GetComponent<MeshFilter>();
            Mesh m = mf != null ? mf.sharedMesh : null;
            if (m == null) continue;
            // The world matrix is taken at collect time, so objects moved later keep their old
            // ghost position until the next collect.
            Matrix4x4 local = mr.transform.localToWorldMatrix;
            for (int sub = 0; sub < m.subMeshCount && Pieces.Count < MaxPieces; sub++)
                Pieces.Add(new Piece { Mesh = m, Sub = sub, M = local, Obj = obj });
        }
        Renderers.Clear();
        Lods.Clear();
    }

    private static Material Material()
    {
        if (_material != null) return _material;
        Material src = PrefabPreview.GhostMaterial();
        if (src == null) return null;
        // A private copy, so the tints set through the property blocks never reach the shared
        // ghost material.
        _material = new Material(src) { hideFlags = HideFlags.HideAndDontSave };
        _strong = new MaterialPropertyBlock();
        _faint = new MaterialPropertyBlock();
        return _material;
    }

    private struct Piece { public Mesh Mesh; public int Sub; public Matrix4x4 M; public int Obj; }
}
