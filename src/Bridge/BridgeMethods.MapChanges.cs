/*
 * Handles bridge requests that edit the loaded map or query the level's physics, each taking a
 * JSON parameter object and finishing an EditorBridge.Job with a JSON reply. MapMerge and
 * MapUpdate change the spec objects returned by RequireMap in place, then call
 * EditorSession.Commit before any rebuild, so the rebuild sees the committed data. MapRemove hands
 * the index to EditorSession.RemoveEntry instead. The world handlers cast rays against GroundMask
 * from fixed heights and reply with heights rounded for output, sharing Hit to describe a single
 * hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Bridge
{
    internal static partial class BridgeMethods
    {
        /// <summary>
        /// Applies an additive patch. List sections are appended, "base", "waves" and "music" are
        /// deep-merged, keyed sections replace or delete by key, and "game" is replaced whole. The
        /// local counter added counts each applied item or section and is returned in the State()
        /// reply.
        /// </summary>
        private static void MapMerge(JObject p, EditorBridge.Job job)
        {
            var map = RequireMap();
            int added = 0;

            Apply<TerrainSpec>("terrain", map.Terrain);
            // The rock list is created only when the request carries "rocks"; without it, Apply
            // returns before touching the target.
            if (p["rocks"] != null)
            {
                map.Rocks = map.Rocks ?? new List<RockSpec>();
            }
            Apply<RockSpec>("rocks", map.Rocks);
            Apply<PropSpec>("props", map.Props);
            Apply<ScatterSpec>("scatters", map.Scatters);
            Apply<HazardSpec>("hazards", map.Hazards);
            // Unlike rocks, natives get an empty list on every merge, even when the request has
            // none.
            map.Natives = map.Natives ?? new List<NativeSpec>();
            Apply<NativeSpec>("natives", map.Natives);

            if (p["base"] is JObject baseObj)
            {
                // The current BaseSpec is serialized, the incoming fields are merged over it with
                // PatchMerge, and the result is read back; if that read gives null, the old base
                // is kept.
                var merged = JObject.FromObject(map.Base);
                merged.Merge(baseObj, PatchMerge);
                map.Base = merged.ToObject<BaseSpec>() ?? map.Base;
                added++;
            }

            if (p["game"] != null)
            {
                // p["game"] is a Null-typed token for an explicit JSON null, so the check above
                // passes and game is cleared; any other value replaces the whole spec without a
                // field merge.
                map.Game = p["game"].Type == JTokenType.Null ? null : p["game"].ToObject<GameSpec>()?.Normalize();
                added++;
            }

            if (p["npcs"] is JObject npcsObj)
            {
                map.Npcs = map.Npcs ?? new NpcsSpec();
                // The replace flags clear the lists before the new items are added, so one call
                // can swap the whole spawn or type list.
                if (npcsObj.Value<bool?>("replace") == true) { map.Npcs.Spawns.Clear(); }
                if (npcsObj.Value<bool?>("replaceTypes") == true) { map.Npcs.Types.Clear(); }
                if (npcsObj["types"] is JArray npcTypes)
                {
                    foreach (var t in npcTypes)
                    {
                        var spec = t.ToObject<NpcTypeSpec>();
                        if (spec == null) { continue; }
                        // Types are keyed by Id, ignoring case: "Wolf" removes an existing "wolf",
                        // and the new type is appended at the end of the list.
                        map.Npcs.Types.RemoveAll(x => string.Equals(x.Id, spec.Id, StringComparison.OrdinalIgnoreCase));
                        map.Npcs.Types.Add(spec);
                        added++;
                    }
                }
                if (npcsObj["spawns"] is JArray npcSpawns)
                {
                    foreach (var s in npcSpawns)
                    {
                        var sp = s.ToObject<NpcSpawnSpec>();
                        // Spawns are never de-duplicated; each valid item is appended and counted.
                        if (sp != null) { map.Npcs.Spawns.Add(sp); added++; }
                    }
                }
                if (npcsObj["maxActive"] != null) { map.Npcs.MaxActive = npcsObj.Value<int>("maxActive"); }
                if (npcsObj["waves"] is JObject wavesObj)
                {
                    var merged = JObject.FromObject(map.Npcs.Waves ?? new WavesSpec());
                    // Arrays are replaced, not combined, so a new list of waves overwrites the old
                    // one instead of merging index by index.
                    merged.Merge(wavesObj, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    map.Npcs.Waves = merged.ToObject<WavesSpec>();
                    added++;
                }
            }

            if (p["units"] is JObject unitsObj)
            {
                map.Units = map.Units ?? new Dictionary<string, UnitSpec>();
                foreach (var kv in unitsObj)
                {
                    // A null value deletes that unit key, and any other value replaces the entry.
                    // When the dictionary ends up empty, it is set to null.
                    if (kv.Value == null || kv.Value.Type == JTokenType.Null) { map.Units.Remove(kv.Key); }
                    else { map.Units[kv.Key] = kv.Value.ToObject<UnitSpec>(); }
                    added++;
                }
                if (map.Units.Count == 0) { map.Units = null; }
            }

            // Property is used so that an explicit "music": null is seen. Any non-object value
            // clears the music.
            if (p.Property("music") != null)
            {
                if (p["music"] is JObject musicObj)
                {
                    var merged = JObject.FromObject(map.Music ?? new MapMusicSpec());
                    merged.Merge(musicObj, PatchMerge);
                    map.Music = merged.ToObject<MapMusicSpec>();
                    // Empty parts are pruned after the merge. A track without HasTrack is removed,
                    // and an empty GameOff becomes null. If no track and no GameOff remain while
                    // Game is true, the whole music spec is dropped.
                    if (map.Music.Track != null && !map.Music.Track.HasTrack) { map.Music.Track = null; }
                    if (map.Music.GameOff != null && map.Music.GameOff.Count == 0) { map.Music.GameOff = null; }
                    if (map.Music.Track == null && map.Music.Game && map.Music.GameOff == null) { map.Music = null; }
                }
                else { map.Music = null; }
                added++;
            }

            if (p["lootPools"] is JObject poolsObj)
            {
                map.LootPools = map.LootPools ?? new Dictionary<string, LootSpec>();
                foreach (var kv in poolsObj)
                {
                    // The key is found by scanning, ignoring case, so the result does not depend
                    // on the dictionary's comparer. The old key is removed first, so the pool is
                    // stored under the incoming spelling, trimmed. A null value only deletes.
                    var existing = map.LootPools.Keys.FirstOrDefault(k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing != null) { map.LootPools.Remove(existing); }
                    if (kv.Value != null && kv.Value.Type != JTokenType.Null)
                    {
                        var loot = kv.Value.ToObject<LootSpec>();
                        // Ref is cleared on every stored pool, and Unique false is stored as null.
                        loot.Ref = null;
                        if (loot.Unique == false) { loot.Unique = null; }
                        map.LootPools[kv.Key.Trim()] = loot;
                    }
                    added++;
                }
                if (map.LootPools.Count == 0) { map.LootPools = null; }
            }

            if (p["materials"] is JObject matsObj)
            {
                // Keys are matched by the same case-insensitive scan as loot pools, because an
                // existing dictionary may use a different comparer.
                map.Materials = map.Materials ?? new Dictionary<string, MaterialDefSpec>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in matsObj)
                {
                    var existing = map.Materials.Keys.FirstOrDefault(k => string.Equals(k, kv.Key, StringComparison.OrdinalIgnoreCase));
                    if (existing != null) { map.Materials.Remove(existing); }
                    if (kv.Value != null && kv.Value.Type != JTokenType.Null)
                    {
                        map.Materials[kv.Key.Trim()] = kv.Value.ToObject<MaterialDefSpec>();
                    }
                    added++;
                }
                if (map.Materials.Count == 0) { map.Materials = null; }
                // The custom entries of SurfaceMaterials are cleared after any material change,
                // before the rebuild below.
                SurfaceMaterials.ClearCustom();
            }

            EditorSession.Commit();
            EditorSession.Rebuild();
            var state = State();
            state["added"] = added;
            job.Complete(state);

            // Captures p and added. A missing or non-array key is skipped, and items that
            // deserialize to null are neither added nor counted.
            void Apply<T>(string key, List<T> target)
            {
                var arr = p[key] as JArray;
                if (arr == null) { return; }
                foreach (var item in arr)
                {
                    var spec = item.ToObject<T>();
                    if (spec == null) { continue; }
                    target.Add(spec);
                    added++;
                }
            }
        }

        /// <summary>
        /// Rewrites one indexed entry of the chosen kind by merging "patch" into its JSON form. A
        /// missing index becomes -1 and fails the range check. The reply carries the entry
        /// serialized after patching.
        /// </summary>
        private static void MapUpdate(JObject p, EditorBridge.Job job)
        {
            var map = RequireMap();
            var kind = Kind(Req(p, "kind"));
            int index = p.Value<int?>("index") ?? -1;
            var patch = p["patch"] as JObject ?? throw new ArgumentException("Parameter 'patch' (Objekt mit den zu ändernden Feldern) fehlt.");

            JToken entry;
            switch (kind)
            {
                case ForgeTag.Kind.Terrain:
                    if (index < 0 || index >= map.Terrain.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    map.Terrain[index] = Patched(map.Terrain[index]); entry = JObject.FromObject(map.Terrain[index]);
                    break;
                case ForgeTag.Kind.Prop:
                    if (index < 0 || index >= map.Props.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    // Props additionally run NormalizeLoot after the patch.
                    map.Props[index] = Patched(map.Props[index]); NormalizeLoot(map.Props[index]); entry = JObject.FromObject(map.Props[index]);
                    break;
                case ForgeTag.Kind.Scatter:
                    if (index < 0 || index >= map.Scatters.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    if (patch["name"] != null && map.Scatters[index].Seed == 0    //Name wechselnd ohne fixe Seed: Seed mitziehen, sonst erbt der umbenannte Brocken die Seed des Vorgaengersnamens und Form/Orientation aller Felder kippt
                        && !string.Equals(patch.Value<string>("name"), map.Scatters[index].Name, StringComparison.Ordinal))
                    {
                        map.Scatters[index].Seed = ScatterBuilder.FixedSeedOf(map.Scatters[index]);
                    }
                    // After patching, Reroll false is stored as null, the same way loot stores
                    // Unique.
                    map.Scatters[index] = Patched(map.Scatters[index]); map.Scatters[index].Reroll = map.Scatters[index].Reroll == false ? null : map.Scatters[index].Reroll; entry = JObject.FromObject(map.Scatters[index]);
                    break;
                case ForgeTag.Kind.Hazard:
                    if (index < 0 || index >= map.Hazards.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    map.Hazards[index] = Patched(map.Hazards[index]); entry = JObject.FromObject(map.Hazards[index]);
                    break;
                case ForgeTag.Kind.Native:
                    if (map.Natives == null || index < 0 || index >= map.Natives.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    map.Natives[index] = Patched(map.Natives[index]); entry = JObject.FromObject(map.Natives[index]);
                    break;
                case ForgeTag.Kind.Rock:
                    if (map.Rocks == null || index < 0 || index >= map.Rocks.Count) { throw new ArgumentException("Index außerhalb der Liste."); }
                    map.Rocks[index] = Patched(map.Rocks[index]); entry = JObject.FromObject(map.Rocks[index]);
                    break;
                default: throw new ArgumentException("kind: terrain, prop, scatter, hazard, rock oder native.");
            }

            EditorSession.Commit();
            // Rebuild scope depends on kind. Terrain rebuilds only that terrain index and
            // refreshes the sky, natives trigger a full rebuild, and the other kinds rebuild only
            // the selected object.
            if (kind == ForgeTag.Kind.Terrain) { EditorSession.RebuildTerrain(index, true); EditorSession.RefreshSky(true); }
            else if (kind == ForgeTag.Kind.Native) { EditorSession.Rebuild(); }
            else { EditorSession.RebuildOne(new Sel(kind, index), false); }

            var done = new JObject
            {
                ["kind"] = kind.ToString().ToLowerInvariant(),
                ["index"] = index,
                ["entry"] = entry,
            };
            if (kind == ForgeTag.Kind.Scatter)
            {
                // LastPlaced is read after the rebuild above and under the scatter's possibly new
                // name.
                done["placed"] = ScatterBuilder.LastPlaced(map.Scatters[index].Name);
            }
            job.Complete(done);

            // The current value is serialized, patch is merged with PatchMerge, and the result is
            // deserialized into a new instance that the caller stores back into the list.
            T Patched<T>(T current)
            {
                var merged = JObject.FromObject(current);
                merged.Merge(patch, PatchMerge);
                return merged.ToObject<T>();
            }
        }

        /// <summary>
        /// Accepts null. Unset loot is removed, a reference without entries gets an empty Pool
        /// list, and Unique false becomes null.
        /// </summary>
        private static void NormalizeLoot(PropSpec prop)
        {
            if (prop?.Loot == null) { return; }
            if (!prop.Loot.IsSet) { prop.Loot = null; return; }
            if (prop.Loot.IsRef && !prop.Loot.HasEntries) { prop.Loot.Pool = new List<LootEntry>(); }
            if (prop.Loot.Unique == false) { prop.Loot.Unique = null; }
        }

        /// <summary>
        /// Bounds are decided by RemoveEntry; a false return becomes the out-of-range error. The
        /// reply is the full State().
        /// </summary>
        private static void MapRemove(JObject p, EditorBridge.Job job)
        {
            RequireMap();
            var kind = Kind(Req(p, "kind"));
            int index = p.Value<int?>("index") ?? -1;
            if (!EditorSession.RemoveEntry(kind, index)) { throw new ArgumentException("Index außerhalb der Liste."); }
            job.Complete(State());
        }

        // -- Welt -------------------------------------------------------------

        private static JObject Hit(RaycastHit hit)
        {
            // Distance is rounded to two decimals. forge holds the kind and index of the nearest
            // ForgeTag on the collider or its parents, or null when there is none.
            return new JObject
            {
                ["point"] = Vec(hit.point),
                ["normal"] = Vec(hit.normal),
                ["distance"] = Math.Round(hit.distance, 2),
                ["object"] = hit.collider.name,
                ["layer"] = LayerMask.LayerToName(hit.collider.gameObject.layer),
                ["forge"] = hit.collider.GetComponentInParent<ForgeTag>() is { } tag
                    ? new JObject { ["kind"] = tag.kind.ToString().ToLowerInvariant(), ["index"] = tag.index }
                    : null,
            };
        }

        /// <summary>
        /// Casts from y = from (default 1500) straight down for 4000 units, so the default ray ends
        /// at y = -2500. All ground hits are sorted nearest first. The reply's y is the first hit's
        /// height, or null if nothing was hit, and at most 8 hits are listed.
        /// </summary>
        private static void WorldHeight(JObject p, EditorBridge.Job job)
        {
            RequireLevel();
            float x = p.Value<float?>("x") ?? throw new ArgumentException("x fehlt");
            float z = p.Value<float?>("z") ?? throw new ArgumentException("z fehlt");
            float start = p.Value<float?>("from") ?? 1500f;
            var hits = Physics.RaycastAll(new Vector3(x, start, z), Vector3.down, 4000f, GroundMask, QueryTriggerInteraction.Ignore)
                .OrderBy(h => h.distance).ToList();
            job.Complete(new JObject
            {
                ["x"] = x,
                ["z"] = z,
                ["hits"] = new JArray(hits.Take(8).Select(Hit)),
                ["y"] = hits.Count > 0 ? Math.Round(hits[0].point.y, 2) : (double?)null,
            });
        }

        /// <summary>
        /// dir is normalized, so only its direction matters. With "all" set to true, every layer is
        /// hit (~0); otherwise only GroundMask is. Triggers are ignored, and a miss replies null.
        /// </summary>
        private static void WorldRaycast(JObject p, EditorBridge.Job job)
        {
            RequireLevel();
            var origin = Vec(p["origin"]);
            var dir = Vec(p["dir"]).normalized;
            float max = p.Value<float?>("max") ?? 500f;
            var mask = p.Value<bool?>("all") == true ? ~0 : GroundMask;
            job.Complete(Physics.Raycast(origin, dir, out var hit, max, mask, QueryTriggerInteraction.Ignore) ? Hit(hit) : null);
        }

        /// <summary>
        /// Samples ground height on a grid of downward rays. step has a floor of 0.5 and defaults
        /// to 5. Columns are floor(|x1-x0|/step)+1, capped at 200: for x0=0, x1=12 and step 5, that
        /// is 3 columns at x 0, 5 and 10. Starting at the smaller corner makes the order of the
        /// bounds irrelevant.
        /// </summary>
        private static void WorldGrid(JObject p, EditorBridge.Job job)
        {
            RequireLevel();
            float x0 = p.Value<float>("x0"), z0 = p.Value<float>("z0");
            float x1 = p.Value<float>("x1"), z1 = p.Value<float>("z1");
            float step = Mathf.Max(0.5f, p.Value<float?>("step") ?? 5f);
            int cols = Mathf.Min(200, Mathf.FloorToInt(Mathf.Abs(x1 - x0) / step) + 1);
            int rows = Mathf.Min(200, Mathf.FloorToInt(Mathf.Abs(z1 - z0) / step) + 1);
            var grid = new JArray();
            for (int r = 0; r < rows; r++)
            {
                var row = new JArray();
                for (int c = 0; c < cols; c++)
                {
                    var origin = new Vector3(Mathf.Min(x0, x1) + c * step, 1500f, Mathf.Min(z0, z1) + r * step);
                    // Each cell holds the first hit height rounded to one decimal, or a JSON null
                    // where no ground is hit.
                    row.Add(Physics.Raycast(origin, Vector3.down, out var hit, 4000f, GroundMask, QueryTriggerInteraction.Ignore)
                        ? (JToken)Math.Round(hit.point.y, 1) : JValue.CreateNull());
                }
                grid.Add(row);
            }
            job.Complete(new JObject
            {
                ["x0"] = Mathf.Min(x0, x1), ["z0"] = Mathf.Min(z0, z1), ["step"] = step,
                ["cols"] = cols, ["rows"] = rows,
                ["heights"] = grid,
                ["note"] = "heights[row][col], row entlang z, col entlang x; null = kein Boden",
            });
        }
    }
}
