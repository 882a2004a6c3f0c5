/*
 * Answers bridge requests that inspect the editor map, the native level objects, the prefab
 * catalog, the editor camera and the live Unity scene, and each one ends in job.Complete with a
 * JSON value or throws. The map queries filter entries by distance to a requested point. The scene
 * queries turn Transforms into JSON nodes through the shared SceneNode helper. SceneTexture also
 * copies a material texture through a temporary RenderTexture into a PNG on disk, and UnderDir
 * keeps a caller-given file path inside the layout directory. WorldObjects and CatalogNatives call
 * RequireLevel first, and EditorCamera needs an active editor instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Methoden des Bridge-Protokolls. Jede nimmt das JSON-Params-Objekt und einen
    /// Job. Resultat-Kontrakt: entweder Job.Complete mit einem JSON-Wert oder eine Exception.
    /// </summary>
    internal static partial class BridgeMethods
    {
        // -------------------- Inspektion --------------------

        static void WorldObjects(JObject p, EditorBridge.Job job)
        {
            RequireLevel();
            var pos = Vec(p["pos"]);
            // A missing radius defaults to 40. Props and markers use it as is, terrain and scatter
            // entries use it widened by 60 and hazards widened by 100, because only an origin or
            // center point is compared. With the default 40, a terrain origin 90 units away still
            // qualifies, since 90 is at most 100.
            float radius = p.Value<float?>("radius") ?? 40;
            var items = new JArray();

            // Without a map, only markers and native objects can appear in the result.
            var map = EditorSession.HasMap ? EditorSession.Map : null;
            if (map != null)
            {
                for (int i = 0; i < map.Props.Count; i++)
                {
                    var v = TerrainBuilder.Vec(map.Props[i].Pos);
                    if (Vector3.Distance(v, pos) > radius) continue;
                    items.Add(new JObject { ["kind"] = "prop", ["index"] = i, ["name"] = map.Props[i].Prefab, ["pos"] = Vec(v) });
                }
                for (int i = 0; i < map.Terrain.Count; i++)
                {
                    var v = TerrainBuilder.Vec(map.Terrain[i].Origin);
                    // The reported size is (cells - 1) * CellSize, so a Size of 65 with a CellSize
                    // of 2 yields 128 units per axis. A null Rot is reported as three zeros.
                    if (Vector3.Distance(v, pos) > radius + 60) continue;
                    items.Add(new JObject
                    {
                        ["kind"] = "terrain", ["index"] = i, ["name"] = map.Terrain[i].Id, ["pos"] = Vec(v),
                        ["rot"] = new JArray(map.Terrain[i].Rot ?? new float[3]),
                        ["size"] = new JArray((map.Terrain[i].Size[0] - 1) * map.Terrain[i].CellSize,
                                              (map.Terrain[i].Size[1] - 1) * map.Terrain[i].CellSize)
                    });
                }
                for (int i = 0; i < map.Scatters.Count; i++)
                {
                    var v = TerrainBuilder.Vec(map.Scatters[i].Center);
                    if (Vector3.Distance(v, pos) > radius + 60) continue;
                    items.Add(new JObject { ["kind"] = "scatter", ["index"] = i, ["name"] = map.Scatters[i].Name, ["pos"] = Vec(v) });
                }
                for (int i = 0; i < map.Hazards.Count; i++)
                {
                    var v = TerrainBuilder.Vec(map.Hazards[i].Pos);
                    if (Vector3.Distance(v, pos) > radius + 100) continue;
                    items.Add(new JObject { ["kind"] = "hazard", ["index"] = i, ["name"] = map.Hazards[i].Template,
                        ["type"] = map.Hazards[i].Type, ["pos"] = Vec(v), ["size"] = new JArray(map.Hazards[i].Size) });
                }
            }
            // Marker entries carry no index, unlike every other kind in this list.
            foreach (var m in EditorSession.Markers)
                if (Vector3.Distance(m.Position, pos) <= radius)
                    items.Add(new JObject { ["kind"] = "marker", ["type"] = m.Type.ToString(), ["name"] = m.LabelDe, ["pos"] = Vec(m.Position) });

            // Native Levelobjekte (Bestand des Levels, live). Eigener Bestand, Kind "native".
            int limit = Limit(p);
            // Native objects are added only while the list holds fewer than limit + 50 entries.
            // With a limit of 100 and 160 map entries already collected, no natives are added.
            // Destroyed or inactive-in-hierarchy objects are skipped, and index is the position in
            // NativeCatalog.All.
            var natives = NativeCatalog.All;
            for (int i = 0; i < natives.Count && items.Count < limit + 50; i++)
            {
                var nat = natives[i];
                if (nat.Go == null || !nat.Go.activeInHierarchy) continue;
                if (Vector3.Distance(nat.Go.transform.position, pos) > radius) continue;
                items.Add(new JObject { ["kind"] = "native", ["index"] = i, ["name"] = nat.Name,
                    ["pos"] = Vec(nat.Go.transform.position), ["segment"] = nat.Segment,
                    ["group"] = nat.Group, ["spawned"] = nat.Spawned });
            }
            // Take(limit) cuts the combined list, so props, terrain, scatters, hazards and markers
            // come before natives when the limit is reached.
            job.Complete(new JArray(items.Take(limit)));
        }

        // -------------------- Katalog --------------------

        static void CatalogPrefabs(JObject p, EditorBridge.Job job)
        {
            string biome = p.Value<string>("biome");
            string category = p.Value<string>("category");
            bool nativeOnly = p.Value<bool?>("nativeOnly") ?? false;
            // With nativeOnly, an empty biome admits every matching name; otherwise
            // PrefabCatalog.InBiome decides. Results sort by each category's position in
            // PrefabCategories.Order, where a category not listed gets -1 and sorts first. Within
            // a category, names native to the biome come before names that only fit it, then names
            // sort alphabetically. The limit applies after sorting.
            var list = PrefabCatalog.Names
                .Where(n => Match(n, p) && (nativeOnly
                    ? string.IsNullOrEmpty(biome) || PrefabCatalog.IsNative(n, biome)
                    : PrefabCatalog.InBiome(n, biome)))
                .Select(n => (Name: n, Cat: PrefabCategories.Of(n)))
                .Where(x => string.IsNullOrEmpty(category) || string.Equals(x.Cat, category, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => Array.IndexOf(PrefabCategories.Order, x.Cat))
                .ThenBy(x => string.IsNullOrEmpty(biome) || PrefabCatalog.IsNative(x.Name, biome) ? 0 : 1)
                .ThenBy(x => x.Name)
                .Take(Limit(p));
            // Die ganze Biom-Liste geht mit, damit Skills das Zielbiom waehlen koennen statt zu raten.
            job.Complete(new JObject
            {
                ["biomes"] = new JArray(PrefabCatalog.BiomeNames),
                ["categories"] = new JArray((object[])PrefabCategories.Order),
                ["prefabs"] = new JArray(list.Select(x => new JObject
                {
                    ["name"] = x.Name, ["category"] = x.Cat,
                    ["native"] = new JArray(PrefabCatalog.NativeBiomes(x.Name)),
                    ["fits"] = new JArray(PrefabCatalog.FitBiomes(x.Name))
                }))
            });
        }

        static void CatalogNatives(JObject p, EditorBridge.Job job)
        {
            RequireLevel();
            // A segment of -1, the default, disables the segment filter.
            int segment = p.Value<int?>("segment") ?? -1;
            var all = NativeCatalog.All;
            var arr = new JArray();
            // Limit(p) is evaluated on every pass. Unlike WorldObjects, inactive objects are kept
            // and reported through activeSelf.
            for (int i = 0; i < all.Count && arr.Count < Limit(p); i++)
            {
                var nat = all[i];
                if (nat.Go == null) continue;
                if (segment >= 0 && nat.Segment != segment) continue;
                if (!Match(nat.Name, p)) continue;
                arr.Add(new JObject
                {
                    ["index"] = i, ["name"] = nat.Name, ["path"] = nat.Path,
                    ["segment"] = nat.Segment, ["group"] = nat.Group, ["spawned"] = nat.Spawned,
                    ["pos"] = Vec(nat.Go.transform.position), ["active"] = nat.Go.activeSelf
                });
            }
            // total counts the whole catalog, including entries with a null object, not the number
            // of matches.
            job.Complete(new JObject { ["total"] = all.Count, ["natives"] = arr });
        }

        // -------------------- Editorkamera --------------------

        static void EditorCamera(JObject p, EditorBridge.Job job)
        {
            // Throws when there is no editor instance or its camera rig is null.
            var rig = EditorMode.Instance?.CameraRig
                ?? throw new InvalidOperationException("Editor nicht aktiv – editor.enter zuerst.");
            // gravityUp: Bodenmodus der Kamera an/aus.
            if (p["gravityUp"] != null) LorviNex.Editor.EditorCamera.FollowsGravity = p.Value<bool>("gravityUp");
            // pos takes precedence: it sets the pose with an optional look target, and distance is
            // ignored. With lookAt alone, the rig aims at the point from distance, 40 by default.
            // The reply always reports the state after these changes.
            if (p["pos"] != null)
                rig.SetPose(Vec(p["pos"]), p["lookAt"] == null ? (Vector3?)null : Vec(p["lookAt"]));
            else if (p["lookAt"] != null)
                rig.LookAt(Vec(p["lookAt"]), p.Value<float?>("distance") ?? 40f);
            job.Complete(new JObject
            {
                ["pos"] = Vec(rig.transform.position),
                ["forward"] = Vec(rig.transform.forward),
                ["up"] = Vec(rig.transform.up),
                ["frameUp"] = Vec(rig.Up),
                ["gravityUp"] = LorviNex.Editor.EditorCamera.FollowsGravity
            });
        }

        // -------------------- Scene-Inspektion --------------------

        static JObject SceneNode(Transform t)
        {
            // rot holds world Euler angles in degrees, scale is local and worldScale is lossy.
            // children is only a count, and callers that need child nodes walk them themselves.
            var n = new JObject
            {
                ["path"] = Airport.ScenePath.PathOf(t),
                ["name"] = t.name,
                ["active"] = t.gameObject.activeInHierarchy,
                ["pos"] = Vec(t.position),
                ["rot"] = Vec(t.rotation.eulerAngles),
                ["scale"] = Vec(t.localScale),
                ["worldScale"] = Vec(t.lossyScale),
                ["components"] = new JArray((object[])Airport.ScenePath.ComponentNames(t.gameObject).ToArray()),
                ["children"] = t.childCount
            };
            var b = Airport.ScenePath.BoundsOf(t);
            // bounds is added only when ScenePath.BoundsOf yields a value.
            if (b.HasValue) n["bounds"] = new JObject { ["center"] = Vec(b.Value.center), ["size"] = Vec(b.Value.size) };
            return n;
        }

        static void SceneTree(JObject p, EditorBridge.Job job)
        {
            // depth is clamped to 0..12 and limit to 1..3000. A depth of 0 returns just the start
            // nodes.
            int depth = Mathf.Clamp(p.Value<int?>("depth") ?? 2, 0, 12);
            int limit = Mathf.Clamp(p.Value<int?>("limit") ?? 300, 1, 3000);
            string root = p.Value<string>("path");
            var starts = new List<Transform>();
            if (string.IsNullOrEmpty(root)) starts.AddRange(Airport.ScenePath.Roots().Select(g => g.transform));
            else starts.Add(Airport.ScenePath.Resolve(root) ?? throw new ArgumentException($"'{root}' nicht in der Scene (scene.roots / scene.find)."));

            var result = new JArray();
            // Depth-first pre-order walk: a parent is listed before its children. Once the limit
            // is reached, every further call returns immediately.
            void Walk(Transform t, int d)
            {
                if (result.Count >= limit) return;
                var n = SceneNode(t);
                n["depth"] = d;
                result.Add(n);
                if (d >= depth) return;
                for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), d + 1);
            }
            foreach (var s in starts) Walk(s, 0);
            // truncated is true whenever the count equals the limit, which also holds when exactly
            // that many nodes existed.
            job.Complete(new JObject { ["scene"] = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                ["count"] = result.Count, ["truncated"] = result.Count >= limit, ["nodes"] = result });
        }

        static void SceneFind(JObject p, EditorBridge.Job job)
        {
            string search = p.Value<string>("search") ?? "";
            string component = p.Value<string>("component");
            // At least one filter is required. When both are given, a node must match both, and
            // each is a case-insensitive substring test.
            if (search.Length == 0 && string.IsNullOrEmpty(component))
                throw new ArgumentException("'search' (Namensteil) oder 'component' angeben.");
            int limit = Limit(p);
            var result = new JArray();
            // Inactive objects are included and no sort order is requested, so the order of the
            // result is not defined.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (result.Count >= limit) break;
                // Objects carrying any hide flag are skipped.
                if (t.gameObject.hideFlags != HideFlags.None) continue;
                if (search.Length > 0 && t.name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!string.IsNullOrEmpty(component) &&
                    !Airport.ScenePath.ComponentNames(t.gameObject).Any(c => c.IndexOf(component, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                result.Add(SceneNode(t));
            }
            job.Complete(new JObject { ["count"] = result.Count, ["nodes"] = result });
        }

        static void SceneObject(JObject p, EditorBridge.Job job)
        {
            var t = Airport.ScenePath.Resolve(Req(p, "path")) ?? throw new ArgumentException("Pfad nicht in der Scene.");
            var n = SceneNode(t);
            // Materials are deduplicated "name (shader)" strings with no cap. Meshes and colliders
            // are capped at 40 each, and collider center and size come from the world-space
            // Collider.bounds.
            n["materials"] = new JArray(t.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials ?? new Material[0]).Where(m => m != null)
                .Select(m => m.name + " (" + (m.shader != null ? m.shader.name : "?") + ")").Distinct());
            n["meshes"] = new JArray(t.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null).Select(f => f.sharedMesh.name).Distinct().Take(40));
            n["colliders"] = new JArray(t.GetComponentsInChildren<Collider>(true).Take(40)
                .Select(c => new JObject { ["type"] = c.GetType().Name, ["isTrigger"] = c.isTrigger,
                    ["center"] = Vec(c.bounds.center), ["size"] = Vec(c.bounds.size) }));
            // Unlike SceneTree, this returns a full node for every direct child.
            n["childList"] = new JArray(Enumerable.Range(0, t.childCount).Select(i => SceneNode(t.GetChild(i))));
            job.Complete(n);
        }

        static void SceneTexture(JObject p, EditorBridge.Job job)
        {
            var root = Airport.ScenePath.Resolve(Req(p, "path")) ?? throw new ArgumentException("Pfad nicht in der Scene.");
            string want = p.Value<string>("material");
            string wantProp = p.Value<string>("property");
            // Materials come from all renderers below the root, inactive ones included, and are
            // deduplicated by reference.
            var mats = root.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials ?? new Material[0]).Where(m => m != null).Distinct().ToList();
            var infos = new JArray(mats.Select(m => new JObject
            {
                ["material"] = m.name, ["shader"] = m.shader != null ? m.shader.name : null,
                ["textures"] = new JArray(m.GetTexturePropertyNames().Where(n => m.GetTexture(n) != null)
                    .Select(n => new JObject { ["property"] = n, ["name"] = m.GetTexture(n).name,
                        ["width"] = m.GetTexture(n).width, ["height"] = m.GetTexture(n).height }))
            }));
            // list=true returns only the material overview and writes no file.
            if (p.Value<bool?>("list") == true) { job.Complete(new JObject { ["materials"] = infos }); return; }

            // Picks the first material whose name contains want (any name when want is empty) and
            // whose main texture property, found through MainTextureProperty with the optional
            // wanted property, holds a texture. If none qualifies, the error message lists the
            // available materials.
            var mat = mats.FirstOrDefault(m => (string.IsNullOrEmpty(want) || m.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                && Airport.AirportLayout.MainTextureProperty(m, wantProp) is string tp && m.GetTexture(tp) != null)
                ?? throw new ArgumentException("Kein Material mit Textur" + (want != null ? $" zu '{want}'" : "") + ". Vorhanden: "
                    + infos.ToString(Formatting.None));
            string prop = Airport.AirportLayout.MainTextureProperty(mat, wantProp);
            var tex = mat.GetTexture(prop);
            // GPU-Textur in ein lesbares Texture2D umkopieren (unkomprimiert -> PNG).
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var tex2 = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            tex2.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            tex2.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            string file = p.Value<string>("file");
            // The default path is textures/<sanitized material name>.png under the layout
            // directory. A caller-given path goes through UnderDir.
            if (string.IsNullOrEmpty(file)) file = Path.Combine(Airport.AirportLayout.Dir, "textures", Safe(mat.name) + ".png");
            else file = UnderDir(Airport.AirportLayout.Dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(file) ?? ".");
            File.WriteAllBytes(file, tex2.EncodeToPNG());
            // The readable copy is destroyed once its PNG bytes have been written.
            UnityEngine.Object.Destroy(tex2);
            job.Complete(new JObject { ["file"] = file, ["material"] = mat.name, ["property"] = prop,
                ["shader"] = mat.shader != null ? mat.shader.name : null, ["width"] = tex.width, ["height"] = tex.height,
                ["materials"] = infos });
        }

        static string UnderDir(string dir, string file)
        {
            // An empty dir means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            // Path.Combine returns file itself when file is absolute, so absolute paths are
            // checked too. With root /data/layout, "../x.png" resolves to /data/x.png and is
            // rejected.
            string full = Path.GetFullPath(Path.Combine(root, file));
            // The trailing separator makes a sibling such as /data/layout2 fail the prefix test.
            // The comparison ignores case.
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString()) ? root : root + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"'file' muss innerhalb von '{root}' liegen.");
            return full;
        }

        static string Safe(string s)
        {
            // Each invalid file-name character becomes an underscore, then surrounding whitespace
            // is trimmed, so "Wall/Brick " becomes "Wall_Brick".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }
    }
}
