/*
 * Walks the active scene's transform tree in a single pass, counting objects, layers, names,
 * renderers, colliders and network views while building a nested hierarchy and, depending on the
 * deepest requested level, gameplay component, spawner and per-object records. Export(IList)
 * drives it: Visit recurses from each root and fills one shared Context, then Stats, World and
 * Gameplay turn that context and the map singleton into ready sections. One document per requested
 * level is then assembled from those same section objects, adding components and spawners from
 * Standard upward and objects only at Full, and handed to WriteFile. LastSeed and LastBiomes are
 * read into each document's meta section as they stand at export time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Photon.Pun;
using LorviNex.Build;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Export
{
    /// <summary>
    /// Reports what is in the active scene and writes it as JSON.
    /// </summary>
    internal static class MapExporter
    {
        /// <summary>
        /// Matched against the short type name from GetType().Name with the default, case-sensitive
        /// comparer, so any component whose simple name equals an entry counts, whatever its
        /// namespace.
        /// </summary>
        private static readonly HashSet<string> GameplayTypes = new HashSet<string>
        {
            "MapHandler", "LevelGeneration", "PropGrouper", "BiomeSelector", "Biome",
            "Campfire", "SpawnPoint", "RespawnChest", "LavaRising", "VoidBiome",
            "PeakHandler", "FogSphereOrigin", "FogCutoutZone", "FogSphere", "OrbFogHandler",
            "ProgressPoint", "MountainProgressHandler", "ReachedPeak",
            "LightVolume", "BakedVolumeLight", "HeightmapMesh",
            "WindChillZone", "GloomSafeZone", "ClimbModifierSurface", "ClimbHandle",
            "Luggage", "SingleItemSpawner", "ItemSpawner", "BerryBush", "JungleVine",
            "BreakableBridge", "TowerStacker", "SpawnConnectingBridge", "MapSegment",
            "EnablingSubstep", "VariationSwapper", "VariantObjectSelector",
            "DayNightProfile", "AirportCheckInKiosk"
        };

        /// <summary>
        /// Copied unchanged into meta.seed and meta.generatedBiomes of every document; they stay
        /// "?" until something assigns them.
        /// </summary>
        internal static string LastSeed = "?";
        internal static string LastBiomes = "?";

        // Depth up to which child nodes are nested in the hierarchy dump.
        private const int HierarchyDepth = 4;

        // How many gameplay components of each type get their fields written out.
        private const int MaxPerType = 400;

        // Cap of the global name histogram.
        private const int TopNames = 250;

        /// <summary>
        /// Mutable state of one scene pass, created once per Export call and shared by every Visit
        /// call of that pass.
        /// </summary>
        private sealed class Context
        {
            /// <summary>
            /// The deepest requested level, not the level of any single document; it decides what
            /// Visit collects.
            /// </summary>
            public ExportLevel Level;
            public int ObjectCount;
            public int ActiveCount;
            public int ColliderCount;
            public int RendererCount;
            public int RendererEnabledCount;
            public int PhotonViewCount;
            public int PhotonViewsWithoutId;
            /// <summary>
            /// Needed because a default Bounds sits at the world origin; encapsulating into it
            /// would stretch the world box to include the origin even when no renderer is there.
            /// </summary>
            public bool HasBounds;
            public Bounds Bounds;
            public readonly Dictionary<string, int> ComponentCounts = new Dictionary<string, int>();
            public readonly Dictionary<string, int> NameCounts = new Dictionary<string, int>();
            public readonly Dictionary<string, int> LayerCounts = new Dictionary<string, int>();
            public readonly List<object> Hierarchy = new List<object>();
            public readonly List<object> GameplayComponents = new List<object>();
            public readonly List<object> Spawners = new List<object>();
            public readonly List<object> AllObjects = new List<object>();
            /// <summary>
            /// Number of records already added per type name, so each type stops at MaxPerType.
            /// </summary>
            public readonly Dictionary<string, int> PerTypeDumped = new Dictionary<string, int>();
        }

        /// <summary>
        /// Exports one level and returns the file path.
        /// </summary>
        internal static string Export(ExportLevel level)
        {
            // Wraps the single level in an array and returns the one resulting path.
            return Export(new[] { level })[0];
        }

        /// <summary>
        /// Walks the scene <b>once</b> for the largest requested level and writes one file
        /// per requested level from that single pass.
        /// </summary>
        /// <returns>The written paths, in the order the levels were given.</returns>
        internal static string[] Export(IList<ExportLevel> levels)
        {
            // The elapsed time logged for each level counts from here, so it includes the shared
            // scene pass and every earlier loop iteration.
            var clock = Stopwatch.StartNew();
            var scene = SceneManager.GetActiveScene();

            // Relies on the enum ordering Summary < Standard < Full. For levels {Summary, Full}
            // the pass runs at Full, and the Summary document simply omits what it does not need;
            // with an empty list the walk still runs and an empty array is returned.
            var deepest = ExportLevel.Summary;
            foreach (var l in levels)
            {
                if (l > deepest) deepest = l;
            }

            var ctx = new Context { Level = deepest };
            foreach (var root in scene.GetRootGameObjects())
            {
                // Each root starts its path as its own name at depth 0; its descendant count is
                // not needed here.
                ctx.Hierarchy.Add(Visit(root.transform, root.name, 0, ctx, out _));
            }

            // Built once and placed by reference into every document, so all files carry identical
            // copies of these sections.
            var stats = Stats(ctx);
            var world = World(ctx);
            var gameplay = Gameplay();

            // Keeps only the 250 most frequent GameObject names; names further down the ranking
            // are dropped from the output but were still counted.
            var names = ctx.NameCounts
                .OrderByDescending(kv => kv.Value)
                .Take(TopNames)
                .ToDictionary(kv => kv.Key, kv => (object)kv.Value);

            var paths = new string[levels.Count];
            for (var i = 0; i < levels.Count; i++)
            {
                var level = levels[i];

                var document = new Dictionary<string, object>
                {
                    ["meta"] = Meta(scene, level),
                    ["stats"] = stats,
                    ["world"] = world,
                    ["hierarchy"] = ctx.Hierarchy,
                    ["gameplay"] = gameplay,
                    ["names"] = names
                };
                // Components and spawners were collected only because ctx.Level is at least as
                // deep as this level, so the lists are never empty merely for lack of collection.
                if (level >= ExportLevel.Standard)
                {
                    document["components"] = ctx.GameplayComponents;
                    document["spawners"] = ctx.Spawners;
                }
                if (level == ExportLevel.Full)
                {
                    document["objects"] = ctx.AllObjects;
                }

                // Called once per requested level, so the same gathered data can end up in several
                // files that differ only in the sections included and the formatting.
                paths[i] = WriteFile(document, scene.name, level);
                Plugin.Log.LogInfo(
                    $"[Forge] Export ({level}) nach '{paths[i]}' in {clock.ElapsedMilliseconds} ms " +
                    $"– {ctx.ObjectCount} GameObjects (Datei wird im Hintergrund geschrieben).");
            }
            return paths;
        }

        /// <summary>
        /// Recursive node: carries its nested children, not just its child count.
        /// </summary>
        private static Dictionary<string, object> Visit(
            Transform transform, string path, int depth, Context ctx, out int descendants)
        {
            var go = transform.gameObject;

            // Counted for every object, including inactive ones and those below HierarchyDepth, so
            // the stats cover the whole scene.
            ctx.ObjectCount++;

            // Called once per visited object, so the number of calls grows with scene size.
            NetKeepAlive.Tick();

            if (go.activeInHierarchy) ctx.ActiveCount++;
            Bump(ctx.NameCounts, go.name);
            // A layer without a name is counted under its numeric index as text, for example layer
            // 27 under "27".
            Bump(ctx.LayerCounts, LayerMask.LayerToName(go.layer) is { Length: > 0 } layer
                ? layer
                : go.layer.ToString(CultureInfo.InvariantCulture));

            // Only the first Renderer on the object is taken; the same one is passed to
            // ObjectRecord.
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                ctx.RendererCount++;
                if (renderer.enabled) ctx.RendererEnabledCount++;

                // The first renderer seeds the box and later ones grow it, so the world bounds
                // cover only renderer volumes.
                if (!ctx.HasBounds)
                {
                    ctx.Bounds = renderer.bounds;
                    ctx.HasBounds = true;
                }
                else
                {
                    ctx.Bounds.Encapsulate(renderer.bounds);
                }
            }

            foreach (var component in go.GetComponents<Component>())
            {
                // Unity returns null entries for script slots whose class cannot be loaded; they
                // are counted under one shared key and skipped.
                if (component == null)
                {
                    Bump(ctx.ComponentCounts, "<missing script>");
                    continue;
                }

                // Short names are counted, so types with the same name in different namespaces
                // merge into one histogram entry.
                var typeName = component.GetType().Name;
                Bump(ctx.ComponentCounts, typeName);

                if (component is Collider) ctx.ColliderCount++;

                if (component is PhotonView view)
                {
                    ctx.PhotonViewCount++;
                    // In PUN a ViewID of 0 means no id has been assigned yet, which is why the
                    // stat is labelled as the state at export time.
                    if (view.ViewID == 0) ctx.PhotonViewsWithoutId++;
                }

                if (ctx.Level >= ExportLevel.Standard)
                {
                    // Checked before the gameplay set, and the else-if means a component produces
                    // at most one record.
                    if (component is PropSpawner spawner)
                    {
                        ctx.Spawners.Add(SpawnerRecord(spawner, path));
                    }
                    else if (GameplayTypes.Contains(typeName))
                    {
                        // On a type's first occurrence TryGetValue leaves dumped at 0; once 400
                        // records exist, further components of that type are still counted in the
                        // histogram but not recorded.
                        ctx.PerTypeDumped.TryGetValue(typeName, out var dumped);
                        if (dumped < MaxPerType)
                        {
                            ctx.PerTypeDumped[typeName] = dumped + 1;
                            ctx.GameplayComponents.Add(ComponentRecord(component, path));
                        }
                    }
                }
            }

            // One record per GameObject, independent of how many components it has.
            if (ctx.Level == ExportLevel.Full)
            {
                ctx.AllObjects.Add(ObjectRecord(go, path, renderer));
            }

            // descendants sums (child's descendants + 1) over all children. Example: child A with
            // two leaf children gives 2 + 1 = 3, a leaf child B gives 0 + 1 = 1, so the node
            // reports 4.
            descendants = 0;
            var children = new List<object>();
            for (var i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i);
                // Recursion always continues to the full depth so every count covers the whole
                // tree; only the nesting kept in the output is cut.
                var node = Visit(child, $"{path}/{child.name}", depth + 1, ctx, out var below);
                descendants += below + 1;

                // Nodes at depths 0 to 3 keep their children, so nesting reaches depth 4; deeper
                // nodes are still built, then discarded.
                if (depth < HierarchyDepth) children.Add(node);
            }

            var result = new Dictionary<string, object>
            {
                ["name"] = go.name,
                ["path"] = path,
                ["active"] = go.activeInHierarchy,
                ["pos"] = FieldDumper.Vec(transform.position),
                ["children"] = transform.childCount,
                ["descendants"] = descendants
            };
            // "nodes" is left out whenever nothing was kept, including depth-4 nodes that do have
            // children, so readers must use "children" and "descendants" for sizes.
            if (children.Count > 0) result["nodes"] = children;
            return result;
        }

        /// <summary>
        /// Full-level record per GameObject; the renderer comes from Visit so it is not looked up
        /// twice.
        /// </summary>
        private static Dictionary<string, object> ObjectRecord(GameObject go, string path, Renderer renderer)
        {
            var transform = go.transform;
            var record = new Dictionary<string, object>
            {
                ["path"] = path,
                ["active"] = go.activeInHierarchy,
                ["layer"] = LayerMask.LayerToName(go.layer),
                ["pos"] = FieldDumper.Vec(transform.position),
                ["rot"] = FieldDumper.Vec(transform.eulerAngles),
                ["scale"] = FieldDumper.Vec(transform.lossyScale)
            };

            var mesh = go.GetComponent<MeshFilter>();
            // Uses the shared mesh, so its name is that of the mesh asset the filter references.
            if (mesh != null && mesh.sharedMesh != null)
            {
                record["mesh"] = mesh.sharedMesh.name;
            }

            if (renderer != null)
            {
                var materials = renderer.sharedMaterials;
                if (materials is { Length: > 0 })
                {
                    // Null material slots are dropped, so positions in this array need not match
                    // the renderer's slot indices.
                    record["materials"] = materials.Where(m => m != null).Select(m => m.name).ToArray();
                }
            }

            var colliders = go.GetComponents<Collider>();
            if (colliders.Length > 0)
            {
                // Each collider becomes its type name with a suffix for triggers, e.g.
                // "BoxCollider (trigger)".
                record["colliders"] = colliders.Select(c =>
                    c.GetType().Name + (c.isTrigger ? " (trigger)" : "")).ToArray();
            }

            var scripts = go.GetComponents<MonoBehaviour>();
            if (scripts.Length > 0)
            {
                // Missing-script slots are null and are skipped here instead of being listed.
                record["scripts"] = scripts.Where(s => s != null).Select(s => s.GetType().Name).ToArray();
            }

            return record;
        }

        /// <summary>
        /// Generic record for a component in GameplayTypes; the content of "fields" is whatever
        /// FieldDumper.Dump returns at depth 0.
        /// </summary>
        private static Dictionary<string, object> ComponentRecord(Component component, string path)
        {
            return new Dictionary<string, object>
            {
                ["type"] = component.GetType().Name,
                ["path"] = path,
                ["active"] = component.gameObject.activeInHierarchy,
                ["pos"] = FieldDumper.Vec(component.transform.position),
                ["fields"] = FieldDumper.Dump(component, 0)
            };
        }

        /// <summary>
        /// Fixed set of spawner settings, with floats passed through FieldDumper.Round and only the
        /// x and y of the area kept.
        /// </summary>
        private static Dictionary<string, object> SpawnerRecord(PropSpawner spawner, string path)
        {
            var record = new Dictionary<string, object>
            {
                ["path"] = path,
                ["type"] = spawner.GetType().Name,
                ["active"] = spawner.gameObject.activeInHierarchy,
                ["pos"] = FieldDumper.Vec(spawner.transform.position),
                ["area"] = new[] { FieldDumper.Round(spawner.area.x), FieldDumper.Round(spawner.area.y) },
                ["nrOfSpawns"] = spawner.nrOfSpawns,
                ["currentSpawns"] = spawner.currentSpawns,
                ["chanceToUseSpawner"] = FieldDumper.Round(spawner.chanceToUseSpawner),
                ["rayLength"] = FieldDumper.Round(spawner.rayLength),
                ["layerType"] = spawner.layerType.ToString(),
                ["childCount"] = spawner.transform.childCount
            };

            // Each collection is written only when present, and null entries inside it are
            // skipped; modifiers and constraints are converted starting at depth 1.
            if (spawner.props != null)
            {
                record["props"] = spawner.props.Where(p => p != null).Select(p => p.name).ToArray();
            }
            if (spawner.modifiers != null)
            {
                record["modifiers"] = spawner.modifiers.Where(m => m != null)
                    .Select(m => FieldDumper.Convert(m, 1)).ToArray();
            }
            if (spawner.constraints != null)
            {
                record["constraints"] = spawner.constraints.Where(c => c != null)
                    .Select(c => FieldDumper.Convert(c, 1)).ToArray();
            }
            return record;
        }

        /// <summary>
        /// Built per document, so the timestamp is taken when that document is assembled,
        /// separately from the time stamped into the file name.
        /// </summary>
        private static Dictionary<string, object> Meta(Scene scene, ExportLevel level)
        {
            return new Dictionary<string, object>
            {
                ["exporter"] = "Peak Workshop 0.5.1",
                ["level"] = level.ToString(),
                ["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["scene"] = scene.name,
                ["unity"] = Application.unityVersion,
                ["gameVersion"] = Application.version,
                ["seed"] = LastSeed,
                ["generatedBiomes"] = LastBiomes
            };
        }

        /// <summary>
        /// Layers and the component histogram are sorted by count, highest first, but unlike the
        /// name list they are not capped.
        /// </summary>
        private static Dictionary<string, object> Stats(Context ctx)
        {
            return new Dictionary<string, object>
            {
                ["gameObjects"] = ctx.ObjectCount,
                ["activeInHierarchy"] = ctx.ActiveCount,
                ["renderers"] = ctx.RendererCount,
                ["renderersEnabled"] = ctx.RendererEnabledCount,
                ["colliders"] = ctx.ColliderCount,
                ["photonViews"] = ctx.PhotonViewCount,
                ["photonViewsWithoutIdAtExport"] = ctx.PhotonViewsWithoutId,
                ["layers"] = ctx.LayerCounts.OrderByDescending(kv => kv.Value)
                    .ToDictionary(kv => kv.Key, kv => (object)kv.Value),
                ["componentHistogram"] = ctx.ComponentCounts.OrderByDescending(kv => kv.Value)
                    .ToDictionary(kv => kv.Key, kv => (object)kv.Value)
            };
        }

        private static Dictionary<string, object> World(Context ctx)
        {
            // With no renderer anywhere in the scene the world section is an empty object instead
            // of a zero-size box.
            if (!ctx.HasBounds) return new Dictionary<string, object>();
            return new Dictionary<string, object>
            {
                ["boundsMin"] = FieldDumper.Vec(ctx.Bounds.min),
                ["boundsMax"] = FieldDumper.Vec(ctx.Bounds.max),
                ["boundsSize"] = FieldDumper.Vec(ctx.Bounds.size)
            };
        }

        /// <summary>
        /// Reads the MapHandler singleton and searches the scene itself, independent of the Context
        /// pass; returns an empty section when there is no handler.
        /// </summary>
        private static Dictionary<string, object> Gameplay()
        {
            var result = new Dictionary<string, object>();
            var handler = Singleton<MapHandler>.Instance;
            if (handler == null) return result;

            result["biomes"] = handler.biomes.Select(b => b.ToString()).ToArray();
            result["globalParent"] = handler.globalParent != null ? Path(handler.globalParent) : null;

            var segments = new List<object>();
            if (handler.segments != null)
            {
                for (var i = 0; i < handler.segments.Length; i++)
                {
                    var segment = handler.segments[i];
                    // A null segment still adds a null placeholder so list positions stay equal to
                    // the "index" values.
                    if (segment == null) { segments.Add(null); continue; }

                    segments.Add(new Dictionary<string, object>
                    {
                        ["index"] = i,
                        ["biome"] = segment.biome.ToString(),
                        ["segmentParent"] = segment.segmentParent != null ? Path(segment.segmentParent.transform) : null,
                        ["segmentCampfire"] = segment.segmentCampfire != null ? Path(segment.segmentCampfire.transform) : null,
                        ["campfirePos"] = segment.segmentCampfire != null
                            ? FieldDumper.Vec(segment.segmentCampfire.transform.position) : null,
                        ["wallNext"] = segment.wallNext != null ? Path(segment.wallNext.transform) : null,
                        ["wallPrevious"] = segment.wallPrevious != null ? Path(segment.wallPrevious.transform) : null,
                        ["hasVariant"] = segment.hasVariant,
                        ["isVariant"] = segment.isVariant
                    });
                }
            }
            result["segments"] = segments;

            // Includes inactive objects and uses no sort order, so the order of spawn points is
            // not fixed between exports.
            var spawnPoints = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            result["spawnPoints"] = spawnPoints.Select(sp => (object)new Dictionary<string, object>
            {
                ["path"] = Path(sp.transform),
                ["pos"] = FieldDumper.Vec(sp.transform.position)
            }).ToArray();

            var campfires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            result["campfires"] = campfires.Select(c => (object)new Dictionary<string, object>
            {
                ["path"] = Path(c.transform),
                ["pos"] = FieldDumper.Vec(c.transform.position),
                ["advanceToSegment"] = c.advanceToSegment.ToString()
            }).ToArray();

            // Written only when an instance is reported and it passes Unity's null check.
            if (LightVolume.TryGetInstance(out var lightVolume) && lightVolume != null)
            {
                result["lightVolume"] = new Dictionary<string, object>
                {
                    ["path"] = Path(lightVolume.transform),
                    ["gridRes"] = new[] { lightVolume.gridRes.x, lightVolume.gridRes.y, lightVolume.gridRes.z },
                    ["gridOffset"] = FieldDumper.Vec(lightVolume.gridOffset),
                    ["raySpacing"] = FieldDumper.Round(lightVolume.raySpacing),
                    ["hasCompressedData"] = lightVolume.lightMapData.HasCompressedData
                };
            }

            return result;
        }

        /// <summary>
        /// Path from the scene root, so the dump reads as a location rather than a name.
        /// </summary>
        private static string Path(Transform transform)
        {
            // Collects names from the object up to its root, then reverses them, e.g. Leaf, Child,
            // Root becomes "Root/Child/Leaf", the same shape as the paths Visit builds.
            var parts = new List<string>();
            for (var cursor = transform; cursor != null; cursor = cursor.parent)
            {
                parts.Add(cursor.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        private static void Bump(Dictionary<string, int> counter, string key)
        {
            // A missing key yields 0 from TryGetValue, so the first Bump stores 1.
            counter.TryGetValue(key, out var existing);
            counter[key] = existing + 1;
        }

        /// <summary>
        /// Hands the finished tree to the export writer and returns the target path.
        /// </summary>
        private static string WriteFile(Dictionary<string, object> document, string sceneName, ExportLevel level)
        {
            // A blank configured directory falls back to the default export folder;
            // CreateDirectory does nothing when the folder already exists.
            var directory = Plugin.ExportDirectory.Value;
            if (string.IsNullOrWhiteSpace(directory)) directory = DataPaths.Exports;
            Directory.CreateDirectory(directory);

            // Name has the form scene_level_yyyyMMdd-HHmmss.json, with the level in lower case,
            // e.g. a Full export becomes "<scene>_full_<stamp>.json".
            var path = System.IO.Path.Combine(
                directory, $"{sceneName}_{level.ToString().ToLowerInvariant()}_{DateTime.Now:yyyyMMdd-HHmmss}.json");

            // Full is written without indentation to keep the file small.
            var formatting = level == ExportLevel.Full ? Formatting.None : Formatting.Indented;
            // Serialization is passed in as a delegate, so when it runs is up to ExportWriter; the
            // documents share section objects with each other, and the path is returned without
            // waiting on that call here.
            ExportWriter.Write(path, () => JsonConvert.SerializeObject(document, formatting));
            return path;
        }
    }
}
