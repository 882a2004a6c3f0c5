using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// The per-stage camp fires: one kit per placed stage, and a move that drags the fire
/// together with the parts collected around it.
/// </summary>
internal static class StageFires
{
    /// <summary>One stage combo, placed by where its fire and kit ended up.</summary>
    internal sealed class Kit
    {
        internal string Key;
        internal int Slot;
        internal Campfire Fire;
        internal bool Naked;                           // stage mode "naked"
        internal bool Placed;                          // off the kit's spot now
        internal readonly List<Transform> Parts = new();
        internal readonly List<Vector3> LocalPos = new();
        internal readonly List<Quaternion> LocalRot = new();
        internal Vector3 FireScale = Vector3.one;
        internal readonly List<(ParticleSystem ps, ParticleSystemScalingMode mode)> Particles = new();
        internal readonly List<(Light light, float range)> Lights = new();
        // Renderers and colliders with the enabled state they were built in.
        internal readonly List<(Renderer r, bool was)> Renderers = new();
        internal readonly List<(Collider c, bool was)> Colliders = new();
        internal bool Visible = true;
    }

    internal static IReadOnlyList<Kit> All => Kits;

    private static readonly List<Kit> Kits = new();

    /// <summary>The stage key ("Jungle", "Mid") of a campfire, or null if it belongs to no kit.</summary>
    internal static string KeyOf(Campfire fire) =>
        fire == null ? null : Kits.FirstOrDefault(k => k.Fire == fire)?.Key;

    internal static Kit Of(string key)
    {
        foreach (var kit in Kits)
            if (string.Equals(kit.Key, key, StringComparison.OrdinalIgnoreCase)) return kit;
        return null;
    }

    /// <summary>The kit a picked object belongs to.</summary>
    internal static Kit KitOf(Transform t)
    {
        if (t == null) return null;
        foreach (var kit in Kits)
            foreach (var part in kit.Parts)
                if (part != null && (t == part || t.IsChildOf(part))) return kit;
        return null;
    }

    /// <summary>Build base changed: every kit is gone.</summary>
    internal static void Forget() => Kits.Clear();

    /// <summary>Are there stage kits to move?</summary>
    internal static bool Collected => Kits.Count > 0;

    /// <summary>
    /// Find every used stage's fire and its companions, and remember their local placement,
    /// renderers, colliders, particle scaling and light ranges.
    /// </summary>
    internal static int Collect(PeakMap map, MapHandler h)
    {
        // Collecting runs once per build base; a second call returns the existing count until
        // Forget clears the list.
        if (h?.segments == null || Kits.Count > 0) return Kits.Count;
        var firesSeen = new HashSet<Campfire>();
        for (int slot = 0; slot < SegmentPlacer.SlotCount; slot++)
        {
            int baseSeg = SegmentPlacer.BaseSlotOf(slot);
            // Only base segments 0 to 3 that are switched on get a kit; turned-off stages and
            // out-of-range slots are skipped.
            if (baseSeg < 0 || baseSeg >= 4 || SegmentChain.IsOff(map, baseSeg)) continue;
            var (fire, group, parent) = FireOf(h, slot);
            // A fire shared by two slots gets only one kit; the first slot to reach it owns it.
            if (fire == null || !firesSeen.Add(fire)) continue;
            var kit = new Kit { Key = SegmentPlacer.Name(slot), Slot = slot, Fire = fire, FireScale = fire.transform.localScale };
            foreach (var t in Companions(fire, group, parent, h)) kit.Parts.Add(t);
            foreach (var t in kit.Parts)
            {
                kit.LocalPos.Add(t.localPosition);
                kit.LocalRot.Add(t.localRotation);
                // The enabled state at build time is kept so hiding and showing never turns on a
                // renderer or collider that was off to begin with.
                foreach (var r in t.GetComponentsInChildren<Renderer>(true)) kit.Renderers.Add((r, r.enabled));
                foreach (var c in t.GetComponentsInChildren<Collider>(true)) kit.Colliders.Add((c, c.enabled));
            }
            foreach (var ps in fire.GetComponentsInChildren<ParticleSystem>(true))
                kit.Particles.Add((ps, ps.main.scalingMode));
            foreach (var l in fire.GetComponentsInChildren<Light>(true))
                kit.Lights.Add((l, l.range));
            Kits.Add(kit);
        }
        if (Kits.Count > 0)
            Plugin.Trace("[Forge] Etappen-Feuer: " + string.Join(", ", Kits.Select(k =>
                $"{k.Key}={TerrainBuilder.Fmt(k.Fire.transform.position)} (+{k.Parts.Count - 1})")));
        return Kits.Count;
    }

    /// <summary>The fire a stage plays through, its kit's own parts, and what a generated stage added.</summary>
    private static (Campfire fire, GameObject group, GameObject parent) FireOf(MapHandler h, int slot)
    {
        // Slots from 5 up are copied stages whose fire and parts come from their copy, not from
        // the base segment.
        if (slot >= 5)                                            // copied stages carry their own kit
        {
            var copy = SegmentCopier.Of(slot);
            return (SegmentChain.FireOf(slot), copy?.Campfire, copy?.Segment);
        }
        var (parent, group) = SegmentOff.Parts(h, slot);          // this stage's generated base segment
        Campfire any = null;
        foreach (var g in new[] { group, parent })
        {
            if (g == null) continue;
            foreach (var fire in g.GetComponentsInChildren<Campfire>(true))
            {
                // The fire this stage plays through walks to the NEXT one.
                if ((int)fire.advanceToSegment == slot + 1) return (fire, group, parent);
                if (any == null && g == group) any = fire;
            }
        }
        return (any, group, parent);                              // otherwise the first fire of the group
    }

    /// <summary>
    /// What travels with a fire: nearby spawners that hold no renderer (markers) or are
    /// berry bushes of the structure pool, and the segments' reconnect spawn points close by.
    /// Nodes with too many children are left out.
    /// </summary>
    private static List<Transform> Companions(Campfire fire, GameObject group, GameObject parent, MapHandler h)
    {
        var list = new List<Transform> { fire.transform };
        var at = fire.transform.position;
        void add(Transform t, float radius)
        {
            if (t == null || list.Contains(t)) return;
            if ((t.position - at).sqrMagnitude > radius * radius) return;
            // Skipping ancestors of the fire keeps the segment root from being dragged along with
            // its own fire.
            if (fire.transform.IsChildOf(t)) return;
            // A node with many children is a whole segment, not a companion.
            if (t.GetComponentsInChildren<Transform>(true).Length > 60) return;
            list.Add(t);
        }
        foreach (var g in new[] { group, parent })
        {
            if (g == null) continue;
            foreach (var s in g.GetComponentsInChildren<ISpawner>(true))
            {
                if (s is not Component c || s is Luggage) continue;
                // Structure-pool berry bushes and spawners without any renderer follow the fire.
                if (!(s is BerryBush b && b.spawnPool == SpawnPool.Structure)
                    && c.GetComponentInChildren<Renderer>(true) != null) continue;
                add(c.transform, 15f);
            }
        }
        if (h?.segments != null)
            foreach (var seg in h.segments)
            {
                Transform spawn = null;
                // Reading the spawn point can throw on a segment in a half-built state; such a
                // segment just contributes nothing.
                try { spawn = seg?.reconnectSpawnPos; }
                catch { }
                add(spawn, 45f);
            }
        // Parts nested under another part are dropped, because moving the ancestor already carries
        // them; moving both would double the offset.
        return list.Where(t => !list.Any(o => o != t && t.IsChildOf(o))).ToList();
    }

    // ------------------------------------------------------ map spec

    /// <summary>A stage's placed fire, or null on its kit's spot.</summary>
    internal static FirePlaceSpec PlaceOf(PeakMap map, string key)
    {
        // An entry whose position has fewer than three values counts as not placed.
        if (map?.Base?.StageFires == null || string.IsNullOrEmpty(key)) return null;
        foreach (var kv in map.Base.StageFires)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)
                && kv.Value?.Pos != null && kv.Value.Pos.Length >= 3)
                return kv.Value;
        return null;
    }

    /// <summary>This stage's fire entry, placed or not.</summary>
    internal static FirePlaceSpec SpecOf(PeakMap map, string key)
    {
        if (map?.Base?.StageFires == null || string.IsNullOrEmpty(key)) return null;
        foreach (var kv in map.Base.StageFires)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    /// <summary>
    /// The mode a fire's kit follows: a copied stage's own segment entry, otherwise the
    /// mode of its base segment.
    /// </summary>
    internal static string ModeOf(PeakMap map, int slot)
    {
        var b = map?.Base;
        var name = SegmentPlacer.Name(slot);
        // A copied stage uses its own mode unless it is empty or "default", in which case it falls
        // back to its base segment's mode.
        if (slot >= 5 && b?.Segments != null
                      && b.Segments.TryGetValue(name, out var copied) && !string.IsNullOrWhiteSpace(copied)
                      && copied != "default")
            return copied.ToLowerInvariant();
        return SegmentChain.ModeOf(b, NativeStripper.SegmentName(SegmentPlacer.BaseSlotOf(slot)));
    }

    /// <summary>
    /// Put every kit back, then move, scale and show or hide it as the map says.
    /// On a build, hidden kits also have their spawners muted.
    /// </summary>
    internal static int Apply(PeakMap map, BuildReport report = null, bool build = false)
    {
        int placed = 0, unplaced = 0;
        foreach (var kit in Kits)
        {
            if (kit.Fire == null) continue;
            kit.Naked = ModeOf(map, kit.Slot) == "naked";
            // Every apply starts from the staged layout, so moves and scales never stack across
            // repeated calls.
            Reset(kit);
            var spec = SpecOf(map, kit.Key);
            var p = PlaceOf(map, kit.Key);
            kit.Placed = p != null;
            if (kit.Placed) { Move(kit, TerrainBuilder.Vec(p.Pos), p.Yaw, p.Rot); placed++; }
            // Scale is clamped to 0.05..20 whether or not the saved value was.
            ApplyScale(kit, Mathf.Clamp(spec?.Scale ?? 1f, 0.05f, 20f));
            // A naked stage that has been placed stays visible so there is still a fire to arrive
            // at; only unplaced naked kits are hidden.
            bool show = !kit.Naked || kit.Placed;        // empty but still a stage to arrive at
            SetVisible(kit, show);
            if (!show)
            {
                unplaced++;
                // Spawners are muted only on a build; an editor apply hides the kit but leaves
                // spawning as it was, so showing it again loses nothing.
                if (build) MuteSpawners(kit);
            }
        }
        if (placed > 0 || unplaced > 0)
        {
            // Colliders moved through transforms are synced now so physics queries see the new
            // poses before the next simulation step.
            Physics.SyncTransforms();
            var lost = string.Join(", ", Kits.Where(k => !k.Visible).Select(k => k.Key));
            var msg = $"Etappen-Feuer: {placed} gesetzt"
                + (unplaced > 0 ? $", {unplaced} ungesetzt (nackt, unsichtbar: {lost})" : "") + ".";
            if (report != null) report.Info(msg);
            else Plugin.Trace("[Forge] " + msg);
        }
        return placed;
    }

    /// <summary>Put every part back where the build staged it.</summary>
    private static void Reset(Kit kit)
    {
        for (int i = 0; i < kit.Parts.Count; i++)
        {
            var t = kit.Parts[i];
            if (t == null) continue;
            t.localPosition = kit.LocalPos[i];
            t.localRotation = kit.LocalRot[i];
        }
    }

    /// <summary>
    /// Fire at target, the whole kit rigid with it: world position and world rotation must
    /// end where the rig says.
    /// yaw sets the heading; a rot entry sets every axis of the fire and wins.
    /// </summary>
    private static void Move(Kit kit, Vector3 target, float? yaw, float[] rot)
    {
        var fire = kit.Fire.transform;
        var pos = fire.position;
        float baseYaw = fire.eulerAngles.y;
        bool free = rot != null && rot.Length >= 3;
        float? heading = free ? rot[1] : yaw;
        // DeltaAngle takes the short way round: a fire at 350 heading to 10 turns by +20, not
        // -340.
        var delta = Quaternion.Euler(0f, heading.HasValue ? Mathf.DeltaAngle(baseYaw, heading.Value) : 0f, 0f);
        // World poses are saved before any part moves, since moving one part could shift another
        // that is parented under it.
        var saved = kit.Parts.Select(t => t == null ? default : (t.position, t.rotation)).ToList();
        for (int i = 0; i < kit.Parts.Count; i++)
        {
            var t = kit.Parts[i];
            if (t == null) continue;
            var off = saved[i].position - pos;
            // The offset is turned by the same yaw delta, so every part keeps its distance and
            // bearing from the fire; parts orbit the fire rather than the world origin.
            t.SetPositionAndRotation(target + delta * off, delta * saved[i].rotation);
        }
        // With a full rotation entry the fire alone takes all three axes afterwards; the other
        // parts only followed the heading in rot[1], so tilt is never carried over to them.
        if (free) fire.rotation = Quaternion.Euler(rot[0], rot[1], rot[2]);
    }

    /// <summary>
    /// The stage's fire grows or shrinks in place: flame emitters scale with the hierarchy
    /// while scaled, and the light's reach scales with it.
    /// </summary>
    private static void ApplyScale(Kit kit, float k)
    {
        // Scale multiplies the staged scale, so a factor of 2 on a fire staged at 1.5 gives 3,
        // never compounding across applies.
        kit.Fire.transform.localScale = kit.FireScale * k;
        // Within 0.001 of 1 the particles return to their original scaling mode; otherwise
        // Hierarchy makes the flames follow the transform scale.
        bool scaled = Mathf.Abs(k - 1f) > 0.001f;
        foreach (var (ps, mode) in kit.Particles)
        {
            if (ps == null) continue;
            var m = ps.main;
            m.scalingMode = scaled ? ParticleSystemScalingMode.Hierarchy : mode;
        }
        foreach (var (light, range) in kit.Lights)
            if (light != null) light.range = range * k;
    }

    /// <summary>The kit's renderers and colliders come on with the fire — or leave with the kit.</summary>
    private static void SetVisible(Kit kit, bool visible)
    {
        kit.Visible = visible;
        foreach (var (r, was) in kit.Renderers)
            if (r != null) r.enabled = visible && was;
        foreach (var (c, was) in kit.Colliders)
            if (c != null) c.enabled = visible && was;
    }

    /// <summary>
    /// A hidden kit produces nothing: its spawners no longer spawn, and its single item
    /// spawners are removed.
    /// </summary>
    private static void MuteSpawners(Kit kit)
    {
        foreach (var t in kit.Parts)
        {
            if (t == null) continue;
            foreach (var s in t.GetComponentsInChildren<Spawner>(true))
            {
                s.spawnOnStart = false;
                s.baseSpawnChance = 0f;
            }
            foreach (var s in t.GetComponentsInChildren<SingleItemSpawner>(true))
                UnityEngine.Object.DestroyImmediate(s);
        }
    }

    /// <summary>
    /// Places a stage fire with a heading only; a null position clears the placement.
    /// </summary>
    internal static void Set(PeakMap map, string key, Vector3? pos, float? yaw)
        => SetPlace(map, key, pos, yaw.HasValue ? new Vector3(0f, yaw.Value, 0f) : (Vector3?)null);

    /// <summary>
    /// The kit's whole rotation. A null position clears the placement; a tilted value keeps
    /// all three axes, a plain yaw stays the scalar form.
    /// </summary>
    internal static void SetPlace(PeakMap map, string key, Vector3? pos, Vector3? rot)
    {
        var spec = Entry(map, key, pos.HasValue);
        if (spec != null)
        {
            // A null position clears the whole placement, heading and tilt included; Tidy then
            // drops the entry if no scale is left.
            if (!pos.HasValue) { spec.Pos = null; spec.Yaw = null; spec.Rot = null; }
            else
            {
                spec.Pos = R3(pos.Value);
                if (rot.HasValue)
                {
                    var e = rot.Value;
                    // Yaw is wrapped into 0..360 and rounded to hundredths: -90.004 is stored as
                    // 270.
                    spec.Yaw = R(Mathf.Repeat(e.y, 360f));
                    // Angles within 0.01 of zero on x and z count as untilted and are stored as
                    // yaw only; a value of 359.995 also reads as flat.
                    bool tilted = Mathf.Abs(Mathf.DeltaAngle(0f, e.x)) > 0.01f || Mathf.Abs(Mathf.DeltaAngle(0f, e.z)) > 0.01f;
                    spec.Rot = tilted ? new[] { R(Mathf.Repeat(e.x, 360f)), R(Mathf.Repeat(e.y, 360f)), R(Mathf.Repeat(e.z, 360f)) } : null;
                }
            }
        }
        Tidy(map);
        Apply(map, null);
    }

    /// <summary>A stage fire's effect scale; 1 clears it.</summary>
    internal static void SetScale(PeakMap map, string key, float scale)
    {
        // Within 0.005 of 1 the scale counts as neutral and is removed instead of stored.
        bool neutral = Mathf.Abs(scale - 1f) < 0.005f;
        // A neutral scale never creates a new entry; it only clears one that exists.
        var spec = Entry(map, key, !neutral);
        if (spec != null) spec.Scale = neutral ? null : R(Mathf.Clamp(scale, 0.05f, 20f));
        Tidy(map);
        Apply(map, null);
    }

    internal static float ScaleOf(PeakMap map, string key) => SpecOf(map, key)?.Scale ?? 1f;

    private static FirePlaceSpec Entry(PeakMap map, string key, bool create)
    {
        if (map?.Base == null || string.IsNullOrEmpty(key)) return null;
        var hit = SpecOf(map, key);
        if (hit != null || !create) return hit;
        map.Base.StageFires ??= new Dictionary<string, FirePlaceSpec>();
        return map.Base.StageFires[key] = new FirePlaceSpec();
    }

    private static void Tidy(PeakMap map)
    {
        var b = map?.Base;
        if (b?.StageFires == null) return;
        // Entries with neither a position nor a scale are dropped, and an empty table becomes null
        // so the map keeps no empty section.
        foreach (var k in b.StageFires.Where(p => p.Value == null || (p.Value.Pos == null && p.Value.Scale == null))
                                      .Select(p => p.Key).ToList()) b.StageFires.Remove(k);
        if (b.StageFires.Count == 0) b.StageFires = null;
    }

    /// <summary>
    /// Rounds to two decimals: 12.345 becomes 12.35 and 12.344 becomes 12.34.
    /// </summary>
    private static float R(float v) => Mathf.Round(v * 100f) / 100f;
    private static float[] R3(Vector3 p) => new[] { R(p.x), R(p.y), R(p.z) };

    /// <summary>
    /// Every placed stage fire of the segment at <paramref name="slot"/> moves and turns
    /// with that segment.
    /// </summary>
    internal static void FollowSegment(PeakMap map, int slot,
        Func<Vector3, Vector3> mapPoint, float deltaYaw)
    {
        if (map?.Base?.StageFires == null) return;
        foreach (var k in Kits.Where(k => k.Slot == slot))
        {
            var spec = SpecOf(map, k.Key);
            if (spec == null || spec.Pos == null || spec.Pos.Length < 3) continue;
            var p = mapPoint(TerrainBuilder.Vec(spec.Pos));
            // Positions carried along with a segment are stored unrounded, unlike those written by
            // SetPlace.
            spec.Pos = new[] { p.x, p.y, p.z };
            if (spec.Yaw != null) spec.Yaw = Mathf.Repeat(spec.Yaw.Value + deltaYaw, 360f);
            // Only the heading axis of a full rotation follows the segment turn; pitch and roll
            // stay as stored.
            if (spec.Rot != null && spec.Rot.Length >= 3) spec.Rot[1] = Mathf.Repeat(spec.Rot[1] + deltaYaw, 360f);
        }
    }
}
