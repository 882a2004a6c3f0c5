using System;
using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    // Finished scene pieces to build layers from. A template is a named copy of an object,
    // taken at the moment it is registered and kept under an inactive container below
    // MapHandler.globalParent, so it exists only as a source for live instances.
    internal static class SceneTemplates
    {
        internal const string Prefix = "scene:";

        // Pieces the native island already carries and that are always offered.
        internal const string Biome = "Insel";
        internal static readonly (string Name, string Path)[] BuiltIns = new[]
        {
            ("Flugzeugwrack (crashed plane)", "Biome_1/Beach/Beach_Segment/crashed plane"),
        };

        // `find:` looks the piece up by path under the handler instead of resolving it
        // through the native overrides.
        internal const string FindPrefix = "find:";

        private const string ContainerName = "LorviNex_SceneTemplates";
        /// <summary>
        /// Lookups ignore case, so two names differing only in case share one template.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        internal static bool IsScene(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsBuiltIn(string prefab)
        {
            return IsScene(prefab)
                && Array.Exists(BuiltIns, b => string.Equals(Prefix + b.Name, prefab,
                    StringComparison.OrdinalIgnoreCase));
        }

        // Registers what the game already has under the handler.
        internal static int RegisterBuiltIns(MapHandler handler)
        {
            if (handler == null)
            {
                return 0;
            }
            int ok = 0;
            foreach (var b in BuiltIns)
            {
                string name = b.Name;
                string path = b.Path;
                GameObject existing;
                // A template already held and not destroyed is counted as found without copying it
                // again.
                if (Templates.TryGetValue(Prefix + name, out existing) && existing != null)
                {
                    ok++;
                    continue;
                }
                Transform t = handler.transform.Find(path);
                // Built-ins are always copied with renderers and colliders re-enabled and with
                // spawner children removed.
                if (t != null && Register(t.gameObject, name, true, true) != null)
                {
                    ok++;
                }
            }
            return ok;
        }

        private static GameObject Container()
        {
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null)
            {
                return null;
            }
            // Falls back to the handler itself when globalParent is unset.
            Transform parent = handler.globalParent != null ? handler.globalParent : handler.transform;
            Transform existing = parent.Find(ContainerName);
            if (existing != null)
            {
                return existing.gameObject;
            }
            var go = new GameObject(ContainerName);
            go.transform.SetParent(parent, false);
            // The container is inactive, so templates below it stay dormant even though each copy
            // is set active.
            go.SetActive(false);
            return go;
        }

        internal static string Register(GameObject source, string displayName = null, bool revive = false,
            bool noSpawners = false)
        {
            if (source == null)
            {
                return null;
            }
            GameObject container = Container();
            if (container == null)
            {
                return null;
            }
            string name = CleanName(displayName ?? source.name);
            string key = Prefix + name;
            GameObject existing;
            if (Templates.TryGetValue(key, out existing) && existing != null)
            {
                // The first registration under a name wins; a later source with the same cleaned
                // name returns the existing key unchanged.
                return key;
            }
            // Instantiating under the inactive container keeps the copy from running its own
            // start-up logic.
            GameObject copy = UnityEngine.Object.Instantiate(source, container.transform);
            // The original's PhotonView ids would collide on anything spawned from this template.
            LorviNex.Net.NetViews.PrepareClone(copy);
            copy.name = key;
            // Position and rotation are world values taken from the source so instances can be
            // placed relative to where it stood.
            copy.transform.position = source.transform.position;
            copy.transform.rotation = source.transform.rotation;
            // Every copy off the template is already final size.
            copy.transform.localScale = source.transform.lossyScale;
            copy.SetActive(true);

            // Tags and generation steps belong to the original, not to the template.
            foreach (ForgeTag t in copy.GetComponentsInChildren<ForgeTag>(true))
            {
                UnityEngine.Object.DestroyImmediate(t);
            }
            foreach (LevelGenStep g in copy.GetComponentsInChildren<LevelGenStep>(true))
            {
                UnityEngine.Object.DestroyImmediate(g);
            }
            // Deactivation does not stop a spawner that runs on its own update or start.
            if (noSpawners)
            {
                foreach (ISpawner s in copy.GetComponentsInChildren<ISpawner>(true))
                {
                    var c = s as Component;
                    // The first check is a plain reference test, the second the Unity check for an
                    // already destroyed object; a spawner on the copy's root stays, since
                    // destroying it would remove the template itself.
                    if ((object)c != null && c != null && c.gameObject != copy)
                    {
                        UnityEngine.Object.DestroyImmediate(c.gameObject);
                    }
                }
            }
            if (revive)
            {
                // The original may have switched off renderers or colliders at runtime.
                foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
                foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = true;
                }
            }
            Templates[key] = copy;
            PrefabCatalog.RegisterScene(key, copy);
            return key;
        }

        internal static string CleanName(string name)
        {
            // An empty or all-"(Clone)" name would give the key "scene:" alone, so a fallback name
            // is used.
            string n = name.Replace("(Clone)", "").Trim();
            return n.Length > 0 ? n : "Objekt";
        }

        // Hands every surviving template to the catalog again and forgets destroyed ones.
        internal static void RegisterAll()
        {
            // Iterates a snapshot because destroyed entries are removed from the dictionary during
            // the loop.
            foreach (var kv in new List<KeyValuePair<string, GameObject>>(Templates))
            {
                if (kv.Value != null)
                {
                    PrefabCatalog.RegisterScene(kv.Key, kv.Value);
                }
                else
                {
                    Templates.Remove(kv.Key);
                }
            }
        }

        internal static int RegisterFromMap(PeakMap map, MapHandler handler, BuildReport report)
        {
            if (handler == null)
            {
                return 0;
            }
            // Always, whether or not the map declares templates of its own.
            int builtIns = RegisterBuiltIns(handler);
            if (builtIns < BuiltIns.Length)
            {
                report.Warn("Eingebaute Insel-Bausteine: " + (BuiltIns.Length - builtIns)
                    + " nicht auf der Insel gefunden.");
            }
            if (map?.SceneTemplates == null)
            {
                return builtIns;
            }
            int ok = 0;
            int missing = 0;
            foreach (SceneTemplateSpec spec in map.SceneTemplates)
            {
                // A map template with the same name as one already held is not copied again, even
                // if its path differs.
                string key = Prefix + spec.Name;
                GameObject existing;
                if (Templates.TryGetValue(key, out existing) && existing != null)
                {
                    ok++;
                    continue;
                }
                Transform t = spec.Path.StartsWith(FindPrefix, StringComparison.Ordinal)
                    ? handler.transform.Find(spec.Path.Substring(FindPrefix.Length))
                    : NativeOverrides.Resolve(spec.Path, spec.SourceName, spec.Orig, handler.transform);
                if (t == null)
                {
                    missing++;
                    continue;
                }
                // Map templates keep their spawners; only revive is taken from the spec, and a
                // missing flag counts as false.
                if (Register(t.gameObject, spec.Name, spec.Revive == true) != null)
                {
                    ok++;
                }
            }
            if (missing > 0)
            {
                report.Warn("sceneTemplates: " + missing
                    + " Vorlage(n) nicht gefunden – Bausteine daraus bleiben leer.");
            }
            if (ok > 0)
            {
                report.Info("sceneTemplates: " + ok + " Insel-Bausteine bereit.");
            }
            return ok;
        }

        // Called when the handler goes away; the copies live below it.
        internal static void Clear()
        {
            // Only the lookup is emptied; the copies are destroyed along with the handler they sit
            // under.
            Templates.Clear();
        }
    }
}
