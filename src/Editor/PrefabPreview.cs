using System.Collections.Generic;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor;

/// <summary>
/// Mesh- and material templates of the editor's prefabs — shared by placing them
/// (<see cref="MapScene"/>) and by the hover preview in the palette.
/// </summary>
internal static class PrefabPreview
{
    /// <summary>
    /// Mesh- and material templates of a prefab, parent-relative (skipped: player hands,
    /// inactive objects, LOD levels above 0). Cached per name.
    /// </summary>
    internal static List<Part> Parts(string name)
    {
        if (Cache.TryGetValue(name, out var known)) return known;
        var parts = new List<Part>();
        if (PrefabCatalog.TryGet(name, out GameObject go) && go != null)
        {
            // Templates are read from the object ResolveReal returns. The cache key is still the
            // catalog name.
            go = ItemCatalog.ResolveReal(go);
            Transform root = go.transform;
            // Scale is left out on purpose. Child matrices keep the root's scale inside Rel, while
            // the root's position and rotation are removed, so Draw can place the parts with any
            // world matrix.
            Matrix4x4 inverse =
                Matrix4x4.TRS(root.position, root.rotation, Vector3.one).inverse;
            // LOD levels above 0 would draw every tile several times at once, fighting
            // the level-0 model. Only level 0 is kept.
            var lodLevels = new HashSet<Renderer>();
            foreach (var group in go.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // Starts at 1, so level 0 renderers are never added. A renderer listed in level 0
                // and also in a higher level is still skipped.
                for (int l = 1; l < lods.Length; l++)
                    foreach (var r in lods[l].renderers)
                        if (r != null) lodLevels.Add(r);
            }
            foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                // Inactive branches and hand visuals are dropped. The root's own active state is
                // not checked, because ActiveUpTo stops before the root.
                if (mf.sharedMesh == null || mr == null || lodLevels.Contains(mr)
                    || !ActiveUpTo(mf.transform, root)) continue;
                parts.Add(new Part
                {
                    Mesh = mf.sharedMesh,
                    Materials = mr.sharedMaterials,
                    Rel = inverse * mf.transform.localToWorldMatrix,
                });
            }
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Skinned meshes are drawn with their bind pose mesh, so the preview shows the
                // unposed shape.
                if (smr.sharedMesh == null || lodLevels.Contains(smr)
                    || !ActiveUpTo(smr.transform, root)) continue;
                parts.Add(new Part
                {
                    Mesh = smr.sharedMesh,
                    Materials = smr.sharedMaterials,
                    Rel = inverse * smr.transform.localToWorldMatrix,
                });
            }
        }
        // The empty result is cached too.
        Cache[name] = parts;
        // The same list instance is handed to every caller, so it must not be changed.
        return parts;
    }

    /// <summary>True when every object from t up to (excluding) root is active itself and not a hand.</summary>
    private static bool ActiveUpTo(Transform t, Transform root)
    {
        // The walk stops at root or at the top of the hierarchy. A t that is not under root is
        // checked all the way up.
        while (t != null && t != root)
        {
            if (!t.gameObject.activeSelf || IsHand(t)) return false;
            t = t.parent;
        }
        return true;
    }

    /// <summary>True when the parent of t carries a player-character hand visual.</summary>
    internal static bool IsHand(Transform t)
        => t != null && t.parent != null && t.parent.GetComponent<HandVisual>() != null;

    /// <summary>True when t lies under a player-character hand below root.</summary>
    internal static bool InHand(Transform t, Transform root)
    {
        while (t != null && t != root)
        {
            if (IsHand(t)) return true;
            t = t.parent;
        }
        return false;
    }

    /// <summary>Bounds of a part set in its owner's LOCAL space — the box anchor-aware growth works on.</summary>
    internal static Bounds LocalBounds(List<Part> parts)
    {
        // An empty part list returns default(Bounds), which is a zero box at the origin.
        bool any = false;
        Bounds result = default;
        foreach (var p in parts)
        {
            Bounds b = p.Mesh.bounds;
            // All 8 corners are transformed, not just min and max, because rotation in Rel can
            // move any corner to the outside. Bit 0 picks x, bit 1 picks y, bit 2 picks z.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                var p2 = p.Rel.MultiplyPoint3x4(corner);
                if (!any) { result = new Bounds(p2, Vector3.zero); any = true; }
                else result.Encapsulate(p2);
            }
        }
        return result;
    }

    /// <summary>Draws a part set for one frame (Graphics.DrawMesh, no shadows).</summary>
    internal static void Draw(List<Part> parts, Matrix4x4 world, Material replace, int layer, Camera camera)
    {
        foreach (var p in parts)
        {
            Matrix4x4 m = world * p.Rel;
            // Slots not filled by the source use the replace material (ghost) or the
            // template's own slot — never slot 0 for everything.
            int subs = p.Mesh.subMeshCount;
            for (int s = 0; s < subs; s++)
            {
                // When a replace material is given, it is used for every submesh. Otherwise
                // submesh s uses its own slot, and a missing slot gives null.
                Material mat = replace ?? (p.Materials != null && s < p.Materials.Length
                    ? p.Materials[s] : null);
                if (mat == null) continue; // Graphics.DrawMesh refuses material-less submeshes
                Graphics.DrawMesh(p.Mesh, m, mat, layer, camera, s, null,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }
        }
    }

    /// <summary>One draw piece: a mesh with its source-local transform and materials.</summary>
    internal sealed class Part
    {
        internal Mesh Mesh;
        internal Material[] Materials;
        internal Matrix4x4 Rel;
    }

    internal static Material GhostMaterialBlocked()
    {
        // Built once from the ghost material and then reused. If no ghost shader exists, it stays
        // null and is retried on the next call.
        if (_ghostBlocked != null) return _ghostBlocked;
        Material src = GhostMaterial();
        if (src == null) return null;
        // Red ghost for blocked placements.
        _ghostBlocked = new Material(src) { hideFlags = HideFlags.HideAndDontSave };
        // The URP shader uses _BaseColor and the fallback shader uses _Color, so both are checked.
        // The alpha of 0.5 keeps it translucent like the ghost.
        if (_ghostBlocked.HasProperty("_BaseColor"))
            _ghostBlocked.SetColor("_BaseColor", new Color(1f, 0.25f, 0.2f, 0.5f));
        if (_ghostBlocked.HasProperty("_Color"))
            _ghostBlocked.SetColor("_Color", new Color(1f, 0.25f, 0.2f, 0.5f));
        return _ghostBlocked;
    }

    private static Material _ghostBlocked;

    /// <summary>The ghost material (created once): yellow-orange, transparent.</summary>
    internal static Material GhostMaterial()
    {
        if (_ghost != null) return _ghost;
        Shader urp = Shader.Find("Universal Render Pipeline/Unlit");
        if (urp != null)
        {
            _ghost = new Material(urp) { hideFlags = HideFlags.HideAndDontSave };
            _ghost.SetFloat("_Surface", 1f);    // transparent surface
            // _Blend set to 0 selects alpha blending in URP, which matches the SrcAlpha and
            // OneMinusSrcAlpha factors below.
            _ghost.SetFloat("_Blend", 0f);
            _ghost.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _ghost.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _ghost.SetFloat("_ZWrite", 0f);     // no depth-write
            _ghost.SetFloat("_Cull", 0f);       // both faces
            _ghost.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _ghost.SetOverrideTag("RenderType", "Transparent");
            // 3000 is the transparent queue, so the ghost is drawn after opaque geometry.
            _ghost.renderQueue = 3000;
            _ghost.SetColor("_BaseColor", new Color(1f, 0.78f, 0.3f, 0.45f));
            return _ghost;
        }
        // Without URP: alpha-blended colour shader (draw without lighting).
        Shader flat = Shader.Find("Hidden/Internal-Colored");
        if (flat == null) return null;
        _ghost = new Material(flat) { hideFlags = HideFlags.HideAndDontSave };
        _ghost.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _ghost.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _ghost.SetInt("_ZWrite", 0); _ghost.SetInt("_Cull", 0);
        _ghost.SetColor("_Color", new Color(1f, 0.78f, 0.3f, 0.45f));
        _ghost.renderQueue = 3000;
        return _ghost;
    }

    private static readonly Dictionary<string, List<Part>> Cache
        = new(System.StringComparer.OrdinalIgnoreCase);
    private static Material _ghost;
}
