using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Airport
{
    /// Addresses one object of the loaded scenes: a slash path of object names through the hierarchy.
    /// A trailing '#n' on a segment picks the n-th object of that name under the same parent (or among
    /// the roots); the first one carries no index. "Mapping/Map_Campground#2/Fog" is child 'Fog' of the
    /// second 'Map_Campground' under the root 'Mapping'. Resolution reads only.
    internal static class ScenePath
    {
        internal static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Walks up to the root, so parts are collected leaf first and reversed after.
            for (var x = t; x != null; x = x.parent) parts.Add(Segment(x));
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static string Segment(Transform t)
        {
            // i counts earlier siblings of the same name; the first keeps the bare name, the
            // second gets '#2'. Example: names A, B, A give "A" and "A#2".
            int i = 0;
            if (t.parent != null)
            {
                for (int k = 0; k < t.parent.childCount; k++)
                {
                    var c = t.parent.GetChild(k);
                    if (c == t) break;
                    if (c.name == t.name) i++;
                }
            }
            else
            {
                foreach (var r in Roots())
                {
                    // Roots of all loaded scenes are taken in scene order, matching Resolve, so a
                    // path built here resolves back to the same root.
                    if (r == t.gameObject) break;
                    if (r.name == t.name) i++;
                }
            }
            return i == 0 ? t.name : $"{t.name}#{i + 1}";
        }

        internal static IEnumerable<GameObject> Roots()
        {
            for (int s = 0; s < SceneManager.sceneCount; s++)
            {
                var sc = SceneManager.GetSceneAt(s);
                if (!sc.isLoaded) continue;
                foreach (var r in sc.GetRootGameObjects()) yield return r;
            }
        }

        internal static Transform Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var segs = path.Split('/');
            Transform cur = null;
            foreach (var seg in segs)
            {
                // Empty segments from leading, trailing or doubled slashes are skipped.
                if (seg.Length == 0) continue;
                string name = seg; int idx = 1;
                int hash = seg.LastIndexOf('#');
                // A '#' at position 0 or a non-number suffix keeps the whole segment as the name.
                // '#0' or a negative index finds nothing, so the path resolves to null.
                if (hash > 0 && int.TryParse(seg.Substring(hash + 1), out int n)) { name = seg.Substring(0, hash); idx = n; }

                Transform next = null; int hits = 0;
                if (cur == null)
                {
                    foreach (var r in Roots())
                        if (r.name == name && ++hits == idx) { next = r.transform; break; }
                }
                else
                {
                    for (int k = 0; k < cur.childCount; k++)
                    {
                        var c = cur.GetChild(k);
                        if (c.name == name && ++hits == idx) { next = c; break; }
                    }
                }
                // One missing segment makes the whole path null; there is no partial result.
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        /// Combined world bounds of an object's renderers, inactive ones included. Particle system
        /// renderers are left out.
        internal static Bounds? BoundsOf(Transform t)
        {
            Bounds? b = null;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                // Compared by type name rather than type.
                if (r.GetType().Name == "ParticleSystemRenderer") continue;
                // Bounds is a struct, so it is copied out, extended and stored back. No renderers
                // at all gives null.
                if (b == null) b = r.bounds; else { var bb = b.Value; bb.Encapsulate(r.bounds); b = bb; }
            }
            return b;
        }

        /// Short component type names of one object, in order, each once.
        internal static IEnumerable<string> ComponentNames(GameObject go)
        {
            var seen = new HashSet<string>();
            foreach (var c in go.GetComponents<Component>())
                if (c != null && !(c is Transform) && seen.Add(c.GetType().Name)) yield return c.GetType().Name;
        }
    }
}
