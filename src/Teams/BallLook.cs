/*
 * Builds the ball's visual. Key condenses model, material and size into a cached string, and Build
 * makes a persistent root. Make chooses a primitive mesh with a catalog material, a prefab clone
 * or a brown fallback sphere. Fit then scales the result so its longest edge equals the rule size
 * and centres it on the root.
 */
using System;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Teams
{
    /// <summary>
    /// Wie der Ball aussieht: <see cref="BallLook.Build"/> baut sein Modell aus den Ball-Regeln – ein
    /// Primitiv mit Katalog-Material oder ein Prefab-Klon, auf das Zielmaß skaliert. Findet sich nichts,
    /// bleibt die braune Kugel.
    /// </summary>
    internal static class BallLook
    {
        /// <summary>Schlüssel für das Ball-Aussehen aus Modell, Material und Größe; zwischengespeichert,
        /// solange sich keiner der drei Werte ändert.</summary>
        internal static string Key(BallRules r)
        {
            // No rules give the empty key.
            if (r == null) return "";
            string model = r.ModelOrDefault;
            // Returns the cached string while model, material and size equal the last call.
            // Example: model "Sphere", material "Stone", size 0.5 give "Sphere|Stone|0.50".
            if (_key != null && r.Size == _keySize
                && string.Equals(model, _keyModel, StringComparison.Ordinal)
                && string.Equals(r.Material, _keyMaterial, StringComparison.Ordinal)) return _key;
            _keyModel = model; _keyMaterial = r.Material; _keySize = r.Size;
            return _key = $"{model}|{r.Material}|{r.Size:0.00}";
        }

        private static string _key, _keyModel, _keyMaterial;
        private static float _keySize;

        internal static GameObject Build(BallRules rules, string name)
        {
            rules = rules ?? new BallRules();
            var root = new GameObject(name);
            // The root is kept across scene loads.
            Object.DontDestroyOnLoad(root);
            GameObject visual = Make(rules, out bool found);
            // The warning only fires for an explicitly named model; a failing default falls back
            // without one.
            if (!found && !string.IsNullOrEmpty(rules.Model))
                TeamLog.Warn($"Bergfußball: Ball-Aussehen „{rules.Model}“ nicht gefunden – braune Kugel.");
            // Fit runs before parenting; SetParent with false keeps the local position Fit set, so
            // the centring offset applies relative to root.
            Fit(visual, rules.Size);
            visual.transform.SetParent(root.transform, false);
            return root;
        }

        /// <summary>Aussehen aus dem Ball-Anteil: vorhandenes Prefab (Klon), Primitiv parametrisch,
        /// sonst braune Kugel (findet nichts, meldet der Aufrufer).</summary>
        private static GameObject Make(BallRules rules, out bool found)
        {
            string model = rules.ModelOrDefault;
            GameObject g = null;
            try
            {
                if (Primitives.IsPrimitive(model))
                {
                    Mesh mesh = Primitives.MeshOf(model);
                    if (mesh != null)
                    {
                        g = new GameObject("Look");
                        g.AddComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer r = g.AddComponent<MeshRenderer>();
                        // An empty material name or an unknown catalog entry falls back to the
                        // primitive base material.
                        Material m = string.IsNullOrEmpty(rules.Material) ? null : MaterialCatalog.Find(rules.Material);
                        r.sharedMaterial = m != null ? m : Primitives.BaseMaterial;
                    }
                }
                else g = VisualClone.FromPrefabName(model, "Look");
            }
            catch (Exception e) { TeamLog.Warn("Bergfußball: Ball-Aussehen – " + e.Message); g = null; }
            // Any exception while building counts as not found and leads to the fallback sphere.
            found = g != null;
            if (g != null) return g;
            g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = "Look";
            // The collider is removed so the visual itself does not collide.
            Object.Destroy(g.GetComponent<Collider>());
            // Lit is preferred and Unlit used if Lit is missing; without either, the sphere keeps
            // its default material.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (sh != null)
            {
                var m = new Material(sh) { name = "Forge_Ball" };
                var col = new Color(0.45f, 0.30f, 0.17f);
                // The colour goes on _BaseColor for URP shaders and on color as well.
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", col);
                m.color = col;
                g.GetComponent<MeshRenderer>().sharedMaterial = m;
            }
            return g;
        }

        /// <summary>Maße auf den Zielmaß-Kubus: Mitte ins eigene Objekt, längste Kante = size.</summary>
        private static void Fit(GameObject visual, float size)
        {
            // Reset to the origin so the world-space renderer bounds below are measured around it.
            visual.transform.position = Vector3.zero;
            bool any = false; Bounds b = new Bounds();
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            // Longest edge of the combined bounds; with no renderers, or a near-zero size, 1 is
            // used so the division stays finite.
            float extent = any ? Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)) : 1f;
            if (extent < 0.0001f) extent = 1f;
            // Example: bounds of 2×1×1 and size 0.5 give factor 0.25, so the longest edge becomes
            // 0.5.
            float factor = size / extent;
            visual.transform.localScale *= factor;
            // Moves the scaled bounds centre onto the origin; a bounds centre of (0, 1, 0) with
            // factor 0.25 gives position (0, -0.25, 0).
            visual.transform.position = -b.center * factor;
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                if (r != null) r.gameObject.layer = 0;
        }
    }
}
