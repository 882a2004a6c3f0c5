using UnityEngine;
using LorviNex.Build;

namespace LorviNex.Teams
{
    /// <summary>
    /// A copy of an object for the eyes only: its meshes, materials and their places, without
    /// colliders, scripts or network parts, so it can be moved freely (disguises, the escort cart,
    /// the ball, hostages).
    /// </summary>
    internal static class VisualClone
    {
        /// <summary>A look-only copy of <paramref name="source"/>, at the origin; null when it has nothing to show.</summary>
        internal static GameObject Make(GameObject source, string name)
        {
            if (source == null) return null;
            var root = new GameObject(name);
            Object.DontDestroyOnLoad(root);
            int parts = 0;
            Matrix4x4 toRoot = source.transform.worldToLocalMatrix;
            foreach (var mf in source.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf != null ? mf.GetComponent<MeshRenderer>() : null;
                if (mf.sharedMesh == null || mr == null) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(root.transform, false);
                Place(part.transform, toRoot * mf.transform.localToWorldMatrix);
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r = part.AddComponent<MeshRenderer>();
                r.sharedMaterials = mr.sharedMaterials;
                r.shadowCastingMode = mr.shadowCastingMode;
                parts++;
            }
            foreach (var sk in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (sk == null || sk.sharedMesh == null) continue;
                var part = new GameObject(sk.name);
                part.transform.SetParent(root.transform, false);
                Place(part.transform, toRoot * sk.transform.localToWorldMatrix);
                part.AddComponent<MeshFilter>().sharedMesh = sk.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = sk.sharedMaterials;
                parts++;
            }
            if (parts > 0) return root;
            Object.Destroy(root);
            return null;
        }

        /// <summary>A look-only copy of the catalogue prefab of that name; null when unknown or empty.</summary>
        internal static GameObject FromPrefabName(string prefab, string name)
        {
            if (string.IsNullOrWhiteSpace(prefab) || !PrefabCatalog.TryGet(prefab.Trim(), out var go) || go == null) return null;
            return Make(go, name);
        }

        /// <summary>The largest side of the box around everything the object shows, in metres.</summary>
        internal static float Extent(GameObject go)
        {
            if (!WorldBounds(go, out var b)) return 0f;
            return Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        }

        /// <summary>Height of the lowest shown point relative to the object's pivot (negative below it).</summary>
        internal static float Bottom(GameObject go)
        {
            if (!WorldBounds(go, out var b)) return 0f;
            return b.min.y - go.transform.position.y;
        }

        private static bool WorldBounds(GameObject go, out Bounds b)
        {
            b = default;
            bool any = false;
            if (go == null) return false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any;
        }

        private static void Place(Transform t, Matrix4x4 m)
        {
            t.localPosition = m.GetColumn(3);
            t.localRotation = m.rotation;
            t.localScale = m.lossyScale;
        }
    }
}
