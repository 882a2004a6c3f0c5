using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    // The forge's material picker reads from this.
    //
    // The list comes from the SCENE: every renderer's materials, plus whatever else is loaded as a
    // Material asset. It is rebuilt on demand, so it is always current.
    internal static class MaterialCatalog
    {
        /// <summary>
        /// Names are looked up ignoring case; the first material with a given name keeps it.
        /// </summary>
        private static readonly Dictionary<string, Material> ByName =
            new Dictionary<string, Material>(System.StringComparer.OrdinalIgnoreCase);

        internal static int    Count   { get { return ByName.Count; } }
        internal static int    Version { get; private set; }   // the picker's own cache key

        internal static void Rebuild()
        {
            // Bumped on every rebuild, so the picker's cache goes stale even if the entries stay
            // the same.
            Version++;
            ByName.Clear();

            var renderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var shared = new List<Material>();
            // Compared by reference, so two different materials with the same name are still told
            // apart.
            var seen = new HashSet<Material>(SameObject.Instance);

            // Materials from bundles the map does not bring along are marked as seen first, so they
            // are never offered.
            foreach (var hidden in AssetLibrary.HiddenMaterials()) seen.Add(hidden);
            // Taken before any renderer is read, so this is the number of hidden materials alone.
            int hiddenCount = seen.Count;

            foreach (var r in renderers)
            {
                // Called on every renderer, so a long scan does not stall it.
                NetKeepAlive.Tick();
                r.GetSharedMaterials(shared);
                foreach (var m in shared)
                {
                    if (m == null) continue;
                    // Scene materials come first and win name clashes against the loaded assets
                    // added later.
                    if (seen.Add(m) && !ByName.ContainsKey(m.name)) ByName[m.name] = m;
                }
            }

            int fromScene = ByName.Count;

            // Then everything ELSE loaded as a Material asset — except what the forge itself made,
            // its own "Forge_" materials, instance clones and hidden shaders' materials.
            try
            {
                // Identity sets, so only the forge's own objects are left out, not materials that
                // merely share a name.
                var forgeMade = new HashSet<Material>(LookApplier.ForgeMade, SameObject.Instance);
                forgeMade.UnionWith(SurfaceMaterials.ForgeMade);
                var mats = Resources.FindObjectsOfTypeAll<Material>();
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null || forgeMade.Contains(m) || seen.Contains(m)) continue;
                    string n = m.name;
                    if (string.IsNullOrEmpty(n) || ByName.ContainsKey(n)) continue;
                    if (n.StartsWith("Forge_", System.StringComparison.Ordinal)) continue;
                    if (n.EndsWith("(Instance)", System.StringComparison.Ordinal)) continue;
                    if (n.StartsWith("Hidden/", System.StringComparison.Ordinal)) continue;
                    ByName[n] = m;
                }
            }
            catch (System.Exception e)
            {
                // If this scan fails, the catalog keeps the scene materials already collected.
                Plugin.Log.LogWarning("[Forge] Material-Katalog (geladene Materialien): " + e.Message);
            }

            Plugin.Log.LogInfo(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "[Forge] Material-Katalog: {0} Einträge ({1} aus der Szene, {2} weitere geladene)",
                ByName.Count, fromScene, ByName.Count - fromScene)
                + (hiddenCount > 0 ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    ", {0} aus Bundles ausgelassen, die die Karte nicht mitbringt.", hiddenCount) : "."));
        }

        internal static Material Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            Material m;
            if (ByName.TryGetValue(name, out m)) return m;
            // With no exact match, the first key containing the text wins; which one that is
            // depends on the dictionary's order.
            foreach (var kv in ByName)
                if (kv.Key.IndexOf(name, System.StringComparison.OrdinalIgnoreCase) >= 0) return kv.Value;
            return null;
        }

        internal static IEnumerable<string> Names { get { return ByName.Keys; } }

        // An object-identity equality for the catalog's seen-set.
        private sealed class SameObject : IEqualityComparer<Material>
        {
            internal static readonly SameObject Instance = new SameObject();
            public bool Equals(Material a, Material b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Material m)
            {
                // The runtime's identity hash, matching the reference equality above.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m);
            }
        }
    }
}
