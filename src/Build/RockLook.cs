using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Das Gestein der Insel: welche geladenen Materialien Fels sind, wie sie heißen, zu welchem
    /// Biom sie gehören, und welches Gestein ein Fels an seinem Platz bekommt (das Biom der Etappe,
    /// sonst der Fels des Bodens darunter).
    /// </summary>
    internal static class RockLook
    {
        /// <summary>The game's rock materials by name, with their labels and biome.</summary>
        private static readonly (string Name, string De, string En, string Biome)[] Known =
        {
            ("M_Rock", "Fels (Dschungel)", "Rock (jungle)", "Tropics"),
            ("M_SaltRock", "Salzfels (Strand)", "Salt rock (beach)", "Shore"),
            ("M_RealSaltRock", "Salzfels hell", "Light salt rock", "Shore"),
            ("M_Forest_rock", "Waldfels (Roots)", "Forest rock (roots)", "Roots"),
            ("M_Rock_peak Snow", "Gipfelschnee", "Summit snow", "Alpine"),
            ("M_Rock_ice", "Eisfels", "Ice rock", "Alpine"),
            ("M_RedRock", "Roter Fels (Mesa)", "Red rock (mesa)", "Mesa"),
            ("M_DesertRock", "Wüstenfels", "Desert rock", "Mesa"),
            ("M_SwampRock_Swampy", "Sumpffels", "Swamp rock", "Swamp"),
            ("M_Rock_Volcano", "Vulkanfels", "Volcanic rock", "Volcano"),
            ("M_Rock_Volcano_Hot", "Glutfels", "Glowing rock", "Volcano"),
            ("M_Rock_Volcano-Snow", "Vulkanfels + Schnee", "Volcanic rock + snow", "Volcano"),
            ("M_Basalt", "Basalt", "Basalt", "Volcano"),
            ("M_Basalt_Red", "Basalt rötlich", "Reddish basalt", "Volcano"),
            ("M_Basalt_Blue", "Basalt bläulich", "Bluish basalt", "Volcano"),
            ("M_Petrified_Stone", "Versteinert", "Petrified", null),
            ("M_Petrified_StoneBricks", "Steinziegel", "Stone bricks", null),
        };

        /// <summary>The rock a biome character's stones get by default.</summary>
        private static readonly Dictionary<string, string> ByCharacter = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Shore"] = "M_SaltRock", ["Beach"] = "M_SaltRock",
            ["Tropics"] = "M_Rock", ["Jungle"] = "M_Rock",
            ["Roots"] = "M_Forest_rock",
            ["Alpine"] = "M_Rock", ["Mesa"] = "M_RedRock",
            ["Swamp"] = "M_SwampRock_Swampy",
            ["Volcano"] = "M_Rock_Volcano", ["Caldera"] = "M_Rock_Volcano",
            ["Kiln"] = "M_Basalt", ["TheKiln"] = "M_Basalt", ["Citadel"] = "M_Basalt",
        };

        /// <summary>Words that make a material name a rock, and words that never do.</summary>
        private static readonly string[] RockWords = { "rock", "stone", "basalt", "cliff", "boulder" };
        private static readonly string[] NotRock = { "moss", "plant", "leaf", "leaves", "grass", "wood", "bark", "mushroom", "shroom" };

        private static readonly Dictionary<string, Material> ByName = new(StringComparer.OrdinalIgnoreCase);
        private static bool _built;

        /// <summary>Indexes the loaded rock materials anew (after a scene or bundle load).</summary>
        internal static void Rebuild()
        {
            ByName.Clear();
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || string.IsNullOrEmpty(m.name)) continue;
                string name = Clean(m.name);
                if (!ByName.ContainsKey(name)) ByName[name] = m;
            }
            _built = true;
            int rocks = ByName.Values.Count(IsRockMaterial);
            Plugin.Trace($"[Forge] Fels-Materialien: {rocks} von {ByName.Count} geladenen Materialien.");
        }

        private static string Clean(string name) => name.Replace(" (Instance)", "").Trim();

        /// <summary>A loaded material by name (ignoring case and " (Instance)"); the material catalog as fallback.</summary>
        internal static Material Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (!_built) Rebuild();
            string key = Clean(name);
            if (ByName.TryGetValue(key, out Material m) && m != null) return m;
            return MaterialCatalog.Find(key);
        }

        internal static bool IsRockMaterial(Material m)
        {
            if (m == null) return false;
            string n = Clean(m.name);
            if (Known.Any(k => string.Equals(k.Name, n, StringComparison.OrdinalIgnoreCase))) return true;
            string low = n.ToLowerInvariant();
            return RockWords.Any(low.Contains) && !NotRock.Any(low.Contains);
        }

        /// <summary>A readable name for a material name: the known label, else the name without "M_" and underscores.</summary>
        internal static string Label(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return Loc.Tr("Original", "Original");
            string n = Clean(name);
            foreach (var k in Known)
                if (string.Equals(k.Name, n, StringComparison.OrdinalIgnoreCase)) return Loc.Tr(k.De, k.En);
            return (n.StartsWith("M_", StringComparison.Ordinal) ? n.Substring(2) : n).Replace("_", " ");
        }

        /// <summary>The biome a rock material belongs to, by its name; null when it belongs to none.</summary>
        internal static string BiomeOfMaterial(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = Clean(name);
            foreach (var k in Known)
                if (string.Equals(k.Name, n, StringComparison.OrdinalIgnoreCase)) return k.Biome;
            string low = n.ToLowerInvariant();
            if (low.Contains("snow") || low.Contains("ice")) return "Alpine";
            if (low.Contains("volcan") || low.Contains("lava") || low.Contains("basalt")) return "Volcano";
            if (low.Contains("desert") || low.Contains("mesa") || low.Contains("red")) return "Mesa";
            if (low.Contains("swamp")) return "Swamp";
            if (low.Contains("salt") || low.Contains("beach") || low.Contains("sand")) return "Shore";
            if (low.Contains("forest") || low.Contains("root")) return "Roots";
            if (low.Contains("jungle")) return "Tropics";
            return null;
        }

        /// <summary>The default rock name for a biome character; null for an unknown character.</summary>
        internal static string DefaultRockName(string character) =>
            !string.IsNullOrWhiteSpace(character) && ByCharacter.TryGetValue(character.Trim(), out string n) ? n : null;

        /// <summary>The loaded rock for a biome character, or null when it is not loaded.</summary>
        internal static Material ForCharacter(string character) => Find(DefaultRockName(character));

        /// <summary>Remembers per scan which materials count as surfaces, so a scatter asks each once.</summary>
        internal sealed class Scan
        {
            private readonly Dictionary<Material, bool> _surface = new();
            private readonly Dictionary<Material, bool> _rock = new();

            internal bool IsSurface(Material m)
            {
                if (m == null) return false;
                if (!_surface.TryGetValue(m, out bool v)) _surface[m] = v = SurfaceMaterials.IsSurface(m);
                return v;
            }

            internal bool IsRock(Material m)
            {
                if (m == null) return false;
                if (!_rock.TryGetValue(m, out bool v)) _rock[m] = v = IsRockMaterial(m);
                return v;
            }
        }

        /// <summary>Does any renderer under the object wear a rock material?</summary>
        internal static bool HasRockMaterial(GameObject root, Scan scan = null)
        {
            if (root == null) return false;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material m in mr.sharedMaterials)
                    if (scan != null ? scan.IsRock(m) : IsRockMaterial(m)) return true;
            return false;
        }

        /// <summary>Puts <paramref name="rock"/> on the object's rock slots only. Returns the slots changed.</summary>
        internal static int Apply(GameObject instance, Material rock, Scan scan = null)
        {
            if (instance == null || rock == null) return 0;
            int count = 0;
            foreach (MeshRenderer mr in instance.GetComponentsInChildren<MeshRenderer>(true))
            {
                Material[] slots = mr.sharedMaterials;
                bool hit = false;
                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == rock || !(scan != null ? scan.IsRock(slots[i]) : IsRockMaterial(slots[i]))) continue;
                    slots[i] = rock;
                    hit = true;
                    count++;
                }
                if (hit) mr.sharedMaterials = slots;
            }
            return count;
        }

        /// <summary>
        /// A prop's rock: its chosen material ("original" keeps the prefab's, null), else the rock
        /// chosen for its spot.
        /// </summary>
        internal static Material Resolve(PropSpec spec, Vector3 position, PeakMap map, Transform instance)
        {
            if (spec == null) return null;
            if (!string.IsNullOrWhiteSpace(spec.Material))
                return SurfaceMaterials.Resolve(spec.Material, map);
            return ResolveAuto(position, spec.Group, spec.Segment, map, instance, null);
        }

        /// <summary>
        /// The rock a stone gets at its spot: the material a terrain piece of the same group names,
        /// else the rock of the stage's biome character, else the rock of the ground below (along
        /// <paramref name="up"/> on a planet). Null keeps the stone as it is.
        /// </summary>
        internal static Material ResolveAuto(Vector3 position, string group, int segment, PeakMap map, Transform instance, Vector3? up)
        {
            if (!string.IsNullOrEmpty(group) && map?.Terrain != null)
                foreach (TerrainSpec t in map.Terrain)
                    if (t != null && t.Group == group && !string.IsNullOrWhiteSpace(t.Material))
                    {
                        Material m = SurfaceMaterials.Resolve(t.Material, map);
                        if (m != null) return m;
                    }
            string character = LorviNex.Expedition.StageOffsets.CharacterFor(map, segment);
            if (character != null)
            {
                Material m = ForCharacter(character);
                if (m != null) return m;
            }
            Vector3 dir = up.HasValue && up.Value.sqrMagnitude > 1e-6f ? -up.Value.normalized : Vector3.down;
            int mask = LayerMask.GetMask("Terrain", "Map");
            var hits = Physics.RaycastAll(position - dir * 5f, dir, 200f, mask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits.OrderBy(h => h.distance))
            {
                if (hit.collider == null || instance != null && hit.collider.transform.IsChildOf(instance)) continue;
                var mr = hit.collider.GetComponent<MeshRenderer>();
                if (mr != null && IsRockMaterial(mr.sharedMaterial)) return mr.sharedMaterial;
            }
            return null;
        }
    }
}
