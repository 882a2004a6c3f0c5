/*
 * Settles props flagged snapToGround onto the ground beneath them. Find tries a short cast near
 * the prop and falls back to a long cast from high above, both along the local up from ForgeUp.
 * Cast keeps the nearest hit that passes CountsAsGround and the optional skip filter.
 * CountsAsGround drops the prop's own colliders, transient scatter, colliders outside the prop's
 * expedition stage, and snapping props that are not below this one, so stacks settle bottom-up.
 * Settle runs once every prop exists: it re-casts the snapping, non-networked props from lowest to
 * highest, moves each changed one straight away, resnaps the network spawn queue on a full build,
 * and then rebuilds the moved props at their settled pose.
 */
using System.Diagnostics;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// snapToGround for props. The short cast starts 1 m above the prop and reaches
    /// 6 m; a miss falls through to one far cast. Once all props exist, Settle
    /// re-casts every snapping prop and moves the ones whose pose has changed.
    /// </summary>
    internal static class GroundSnap
    {
        /// <summary>
        /// The short cast runs from 1 m above the prop to 5 m below it.
        /// </summary>
        internal const float ShortUp = 1f;
        internal const float ShortLength = 6f;
        /// <summary>
        /// The long cast runs from 200 m above the prop to 800 m below it.
        /// </summary>
        internal const float LongUp = 200f;
        internal const float LongLength = 1000f;

        /// <summary>
        /// Shared by every cast and kept between calls; it only ever grows.
        /// </summary>
        private static RaycastHit[] _hits = new RaycastHit[64];

        /// <summary>
        /// The nearest hit that counts as ground: first along the short cast,
        /// otherwise along the long cast from high above.
        /// </summary>
        internal static bool Find(PeakMap map, Vector3 position, int index, Transform self,
            out RaycastHit hit, out bool viaLong, System.Predicate<Collider> skip = null)
        {
            viaLong = false;
            // y is the prop's own height along that up. CountsAsGround uses it to rank this prop
            // against other snapping props.
            Vector3 up = ForgeUp.GravityAt(position);
            float y = ForgeUp.Height(position);
            if (Cast(map, position + up * ShortUp, -up, ShortLength, y, index, self, skip, out hit))
                return true;
            viaLong = true;
            return Cast(map, position + up * LongUp, -up, LongLength, y, index, self, skip, out hit);
        }

        private static bool Cast(PeakMap map, Vector3 from, Vector3 dir, float length,
            float y, int index, Transform self, System.Predicate<Collider> skip, out RaycastHit best)
        {
            best = default(RaycastHit);
            int count;
            // A result that fills the buffer may have dropped hits, so the buffer doubles (64 to
            // 128 to 256) and the cast repeats until the count is below the length.
            while ((count = Physics.RaycastNonAlloc(from, dir, _hits, length,
                ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore)) >= _hits.Length)
                _hits = new RaycastHit[_hits.Length * 2];

            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                // RaycastNonAlloc returns hits in no set order, so this tracks the nearest one. A
                // hit no closer than the current best is skipped before the costlier ground checks
                // run.
                if (found && hit.distance >= best.distance) continue;
                if (!CountsAsGround(map, hit.collider, y, index, self)) continue;
                if (skip != null && skip(hit.collider)) continue;
                best = hit;
                found = true;
            }
            return found;
        }

        internal static bool CountsAsGround(PeakMap map, Collider c, float y, int index,
            Transform self)
        {
            // A prop never lands on itself or on its own children.
            if (c == null || (self != null && c.transform.IsChildOf(self))) return false;
            if (ScatterCache.Transient(c) != 0) return false;
            var tag = c.GetComponentInParent<ForgeTag>();
            // In an expedition, a prop assigned to a segment lands only on tagged colliders in
            // that segment's stage. Untagged colliders are rejected here.
            if (ExpeditionRun.IsExpedition(map) && index >= 0 && map.Props != null &&
                index < map.Props.Count && map.Props[index] != null && map.Props[index].Segment >= 0)
            {
                if (tag == null || !StageOffsets.InStage(map, tag, map.Props[index].Segment))
                    return false;
            }
            // Untagged colliders count as ground, except on a biome map, where only parts under a
            // BiomeTemplatePart count.
            if (tag == null)
                return map == null || !map.IsBiome || c.GetComponentInParent<BiomeTemplatePart>() != null;
            if (tag.kind != ForgeTag.Kind.Prop)
            {
                // Tags of any other kind are rejected when their numeric value is 2, 3 or 4, and
                // accepted otherwise.
                int kind = (int)tag.kind;
                return kind < 2 || kind > 4;
            }
            // A prop tag whose index does not resolve to a prop still counts as ground.
            if (map?.Props == null || tag.index < 0 || tag.index >= map.Props.Count ||
                map.Props[tag.index] == null)
                return true;
            var other = map.Props[tag.index];
            if (SceneTemplates.IsScene(other.Prefab)) return false;
            // A non-snapping prop is always ground. A snapping prop is ground only if it sits
            // below this one, so two snapping props never land on each other.
            return !other.SnapToGround || Below(other, tag.index, y, index);
        }

        private static bool Below(PropSpec other, int otherIndex, float y, int index)
        {
            float oy = StoredY(other);
            // Ties go to the lower index. With both props at y 3, prop 5 may land on prop 2, but
            // prop 2 may not land on prop 5.
            return oy < y || (oy == y && otherIndex < index);
        }

        private static float StoredY(PropSpec spec)
        {
            // A missing or one-element Pos gives 0. Two elements give the second one directly.
            // Three or more are measured as height along ForgeUp.
            if (spec?.Pos == null || spec.Pos.Length <= 1) return 0f;
            if (spec.Pos.Length <= 2) return spec.Pos[1];
            return ForgeUp.Height(TerrainBuilder.Vec(spec.Pos));
        }

        internal static void TraceLong(PropSpec spec, Vector3 position, RaycastHit hit)
        {
            var tag = hit.collider != null ? hit.collider.GetComponentInParent<ForgeTag>() : null;
            // Hits on terrain are expected and are not traced.
            if (tag != null && tag.kind == ForgeTag.Kind.Terrain) return;
            string target = hit.collider != null ? hit.collider.name : "?";
            string which = tag != null ? string.Format(" ({0} #{1})", tag.kind, tag.index) : " (Insel)";
            Plugin.Trace($"[Forge] prop '{spec.Prefab}': snapToGround über den langen Strahl " +
                         $"({position.y - hit.point.y:0.#} m über dem Treffer) " +
                         $"auf '{target}'{which} bei y {hit.point.y:0.##}.");
        }

        internal static void WarnNoGround(PropSpec spec, Vector3 position, BuildReport report)
        {
            report.Warn("prop '" + spec.Prefab + "': snapToGround fand keinen Boden bei " +
                        TerrainBuilder.Fmt(position) + ".");
        }

        /// <summary>
        /// Pose on a hit: the normal, turned toward the local up, tilts the chosen
        /// rotation. Shared with the spawn queue.
        /// </summary>
        internal static Pose PoseOf(RaycastHit hit, Quaternion chosen)
        {
            Vector3 up = ForgeUp.GravityAt(hit.point);
            // A hit on a face pointing away from local up is flipped, so the prop is never turned
            // upside down.
            Vector3 normal = Vector3.Dot(hit.normal, up) < 0f ? -hit.normal : hit.normal;
            // The chosen rotation is applied first, then the tilt from world up onto the surface
            // normal.
            return new Pose(hit.point, Quaternion.FromToRotation(Vector3.up, normal) * chosen);
        }

        private static bool Same(Pose a, Pose b)
        {
            // Poses within 1 mm (squared distance 0.000001) and 0.05 degrees count as unchanged.
            return (a.position - b.position).sqrMagnitude < 0.000001f &&
                Quaternion.Angle(a.rotation, b.rotation) < 0.05f;
        }

        private static bool Networked(GameObject go)
        {
            var view = go.GetComponent<PhotonView>();
            // Props with a nonzero instantiation id came from a network spawn and are left out of
            // Settle.
            return view != null && view.InstantiationId != 0;
        }

        internal static int Settle(PeakMap map, Transform root,
            System.Collections.Generic.IDictionary<int, GameObject> placed,
            BuildReport report, bool fullBuild = false)
        {
            if (map?.Props == null || root == null) return 0;

            var indices = new System.Collections.Generic.List<int>();
            if (placed != null)
                foreach (var entry in placed)
                    if (entry.Value != null && entry.Key >= 0 && entry.Key < map.Props.Count &&
                        map.Props[entry.Key] != null && map.Props[entry.Key].SnapToGround &&
                        !Networked(entry.Value))
                        indices.Add(entry.Key);
            // With no local candidates, the method still continues on a full build if network
            // spawns are queued.
            if (indices.Count == 0 && !(fullBuild && NetSpawnQueue.Count > 0)) return 0;

            // Sorts lowest first and breaks ties by index, the same order Below uses. Each prop is
            // therefore settled before the props that may rest on it cast.
            indices.Sort(delegate(int a, int b)
            {
                float da = StoredY(map.Props[a]), db = StoredY(map.Props[b]);
                return da == db ? a.CompareTo(b) : da.CompareTo(db);
            });

            var timer = Stopwatch.StartNew();
            // Sorted by index, so the rebuilds happen in ascending prop order.
            var moved = new System.Collections.Generic.SortedDictionary<int, Pose>();
            int queued = 0;
            // Syncs transforms so the raycasts see the current poses of every prop.
            Physics.SyncTransforms();
            foreach (int index in indices)
            {
                var go = placed[index];
                var spec = map.Props[index];
                var position = TerrainBuilder.Vec(spec.Pos);
                RaycastHit hit;
                bool found, viaLong;
                using (Sichtbarkeit.BodenZeigen(position))
                    found = Find(map, position, index, go.transform, out hit, out viaLong);
                if (!found)
                {
                    // Warnings and long-cast traces are reported only on a full build.
                    if (fullBuild) WarnNoGround(spec, position, report);
                    continue;
                }
                if (fullBuild && viaLong) TraceLong(spec, position, hit);
                var settled = PoseOf(hit, Quaternion.Euler(TerrainBuilder.Vec(spec.Rot)));
                var current = new Pose(go.transform.position, go.transform.rotation);
                if (Same(current, settled)) continue;

                var tag = hit.collider != null ? hit.collider.GetComponentInParent<ForgeTag>() : null;
                string target = hit.collider != null ? hit.collider.name : "?";
                string which = tag != null ? string.Format(" ({0} #{1})", tag.kind, tag.index) : " (Insel)";
                Plugin.Trace($"[Forge] snapToGround #{index} '{spec.Prefab}': {settled.position.y - current.position.y:+0.##;-0.##;0} m, jetzt " +
                             $"auf '{target}'{which} bei y {hit.point.y:0.##}{(viaLong ? " über den langen Strahl" : "")} – nachdem alle Objekte standen.");
                // The prop moves immediately and physics is synced, so later, higher props cast
                // against its new pose.
                go.transform.SetPositionAndRotation(settled.position, settled.rotation);
                Physics.SyncTransforms();
                moved[index] = settled;
            }
            if (fullBuild)
            {
                // The queued spawns have no scene object yet. Their index comes from the spec's
                // position in the props list, and a null result leaves a spawn without a new pose.
                queued = NetSpawnQueue.Resnap(spec =>
                {
                    var position = TerrainBuilder.Vec(spec.Pos);
                    RaycastHit hit;
                    bool viaLong;
                    if (!Find(map, position, map.Props.IndexOf(spec), null, out hit, out viaLong))
                    {
                        WarnNoGround(spec, position, report);
                        return null;
                    }
                    if (viaLong) TraceLong(spec, position, hit);
                    return PoseOf(hit, Quaternion.Euler(TerrainBuilder.Vec(spec.Rot)));
                });
            }
            // Moved props are rebuilt at their settled pose and keep their
            // place among their siblings.
            foreach (var entry in moved)
            {
                NetKeepAlive.Pump(false);
                int index = entry.Key;
                var go = placed[index];
                var parent = go.transform.parent;
                // The sibling index is taken before the destroy. It is restored only when the
                // replacement sits under the same parent and the index is still in range.
                int siblingIndex = go.transform.GetSiblingIndex();
                MapBuilder.DestroyPlaced(go);
                report.PropsPlaced--;
                var replacement = MapBuilder.BuildProp(map, index, root, report, entry.Value, false);
                placed[index] = replacement;
                if (replacement != null && parent != null && replacement.transform.parent == parent &&
                    siblingIndex < parent.childCount)
                    replacement.transform.SetSiblingIndex(siblingIndex);
            }
            if (moved.Count > 0) Physics.SyncTransforms();
            timer.Stop();
            if (moved.Count + queued > 0)
                report.Info($"snapToGround: {moved.Count} Objekt(e){(queued > 0 ? $" und {queued} Gegenstand/Gegenstände" : "")} neu aufgesetzt, " +
                            $"nachdem alle Objekte standen ({timer.ElapsedMilliseconds} ms).");
            // The count covers both the rebuilt props and the resnapped queued spawns.
            return moved.Count + queued;
        }
    }
}
