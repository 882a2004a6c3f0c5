using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Erkennt die <b>Baumrinden</b>-Materialien des Spiels an einem Prefab
    /// und tauscht sie in einer Instanz gegen eine gewählte Spiel-Rinde.
    /// </summary>
    internal static class BarkLook
    {
        /// <summary>Rinden im Spiel: Schlüssel, deutsche und englische Beschriftung.</summary>
        internal static readonly (string key, string de, string en)[] Barks = new[]
        {
            ("M_Foliage_Palmtree 1", "Dschungel (grau)",  "Jungle (grey)"),
            ("M_Foliage_Beach Bark", "Strand (hellbraun)", "Beach (light brown)"),
            ("M_Foliage_Beach Bark_Dark", "Strand dunkel", "Beach dark"),
            ("M_Foliage_Palmtree_desert", "Wüste", "Desert"),
        };

        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static BarkLook()
        {
            foreach (var b in Barks) Names.Add(b.key);
        }

        /// <summary>
        /// Unity hängt „(Instance)“ an Namen geklonter Materialien – die MeshRenderer
        /// eines Prefabs geben oft „M_Foliage_Beach Bark_Dark (Instance)“ zurück.
        /// Dieselbe Rinde bliebe sonst unerkannt.
        /// </summary>
        private static string Plain(string name)
        {
            const string suffix = " (Instance)";
            return name != null && name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length) : name;
        }

        internal static bool IsBark(Material m) => m != null && Names.Contains(Plain(m.name));

        internal static string Label(string bark)
        {
            // Empty input labels the first bark, the default entry in the list.
            if (string.IsNullOrEmpty(bark)) bark = Barks[0].key;
            foreach (var b in Barks)
                if (string.Equals(b.key, bark, StringComparison.OrdinalIgnoreCase)) return Loc.Tr(b.de, b.en);
            // Unknown keys are shown as they are.
            return bark;
        }

        private static readonly List<MeshRenderer> ScanRenderers = new List<MeshRenderer>();
        private static readonly List<Material> ScanSlots = new List<Material>();
        private static readonly Dictionary<GameObject, bool> HasCache = new Dictionary<GameObject, bool>();

        /// <summary>
        /// Ob das Prefab eine Rinde trägt. Das Ergebnis wird je Prefab gemerkt.
        /// </summary>
        internal static bool HasBark(GameObject prefab)
        {
            if (prefab == null) return false;
            // The cache is keyed by prefab and never invalidated, so a prefab whose materials
            // change later keeps its old answer.
            if (HasCache.TryGetValue(prefab, out var had)) return had;
            // The shared lists are reused between calls to avoid allocations; these methods are
            // not reentrant.
            prefab.GetComponentsInChildren<MeshRenderer>(true, ScanRenderers);
            foreach (var r in ScanRenderers)
            {
                r.GetSharedMaterials(ScanSlots);              // weg von sharedMaterials (keine Kopie pro Aufruf)
                foreach (var m in ScanSlots)
                    if (IsBark(m)) had = true;
            }
            return HasCache[prefab] = had;
        }

        /// <summary>
        /// Tauscht in einer Instanz jeden Rinde-Slot gegen die gewählte
        /// Spiel-Rinde. Gibt die Zahl der getauschten Slots zurück, -1, wenn
        /// das Material nicht gefunden wurde.
        /// </summary>
        internal static int Apply(GameObject instance, string bark)
        {
            if (instance == null || string.IsNullOrWhiteSpace(bark)) return 0;
            var mat = MaterialCatalog.Find(bark.Trim());
            // MaterialCatalog may return a match for a similar name; only an exact name match
            // (ignoring "(Instance)") counts as found.
            if (mat == null || !string.Equals(Plain(mat.name), bark.Trim(), StringComparison.OrdinalIgnoreCase)) return -1;
            int n = 0;
            instance.GetComponentsInChildren<MeshRenderer>(true, ScanRenderers);
            foreach (var r in ScanRenderers)
            {
                if (r == null) continue;
                r.GetSharedMaterials(ScanSlots);                 // weg von sharedMaterials (keine Kopie pro Aufruf)
                bool needs = false;
                // Renderers whose bark slots already hold the chosen material are skipped, so no
                // new material array is assigned.
                foreach (var m in ScanSlots) if (IsBark(m) && m != mat) { needs = true; break; }   // schnelle Prüfung je Renderer
                if (!needs) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                    if (IsBark(mats[i]) && mats[i] != mat) { mats[i] = mat; n++; }
                r.sharedMaterials = mats;
            }
            return n;
        }
    }
}
