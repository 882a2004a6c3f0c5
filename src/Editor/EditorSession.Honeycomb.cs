using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Editor
{
/// <summary>The editor's session state: selection, status line, committed basis for drags.</summary>
internal static partial class EditorSession
{
    /// <summary>
    /// Carries every segment's content along when its move changed since the
    /// last commit: members, natives, fires and overridden markers.
    /// </summary>
    private static void SettleSegmentContent()
    {
        if (!HasMap)
        {
            return;
        }
        // With no committed basis, nothing can be measured against. The current moves become the
        // basis, and nothing is moved this time.
        if (_committedMoves == null)
        {
            SyncCommittedMoves();
            return;
        }
        for (int slot = 0; slot < LorviNex.Build.SegmentPlacer.SlotCount; slot++)
        {
            var now = LorviNex.Build.SegmentPlacer.MoveOf(Map, slot);
            var then = _committedMoves[slot];
            if (SameMove(now, then))
            {
                continue;
            }
            // The mapper maps a position from the committed move to the current one. dyaw is the
            // matching turn about Y, added to each stored rotation.
            var map = LorviNex.Build.SegmentPlacer.Mapper(slot, then, now);
            float dyaw = now.Item2 - then.Item2;
            int moved = 0;
            foreach (var m in SegmentMembers(slot))
            {
                switch (m.Kind)
                {
                    case ForgeTag.Kind.Terrain:
                    {
                        var t = Map.Terrain[m.Index];
                        t.Origin = Arr(map(LorviNex.Build.TerrainBuilder.Vec(t.Origin)));
                        t.Rot = Yawed(t.Rot, dyaw);
                        break;
                    }
                    case ForgeTag.Kind.Prop:
                    {
                        var p = Map.Props[m.Index];
                        p.Pos = Arr(map(LorviNex.Build.TerrainBuilder.Vec(p.Pos)));
                        p.Rot = Yawed(p.Rot, dyaw);
                        break;
                    }
                    case ForgeTag.Kind.Hazard:
                    {
                        var h = Map.Hazards[m.Index];
                        h.Pos = Arr(map(LorviNex.Build.TerrainBuilder.Vec(h.Pos)));
                        h.Rot = Yawed(h.Rot, dyaw);
                        break;
                    }
                    case ForgeTag.Kind.Scatter:
                    {
                        var s = Map.Scatters[m.Index];
                        s.Center = Arr(map(LorviNex.Build.TerrainBuilder.Vec(s.Center)));
                        s.Rotation = Yawed(s.Rotation, dyaw);
                        break;
                    }
                    default:
                        break;
                }
                // Kinds without a case still count toward the logged total, though their data
                // stays as it was.
                moved++;
            }
            if (Map.Natives != null)
            {
                foreach (var n in Map.Natives.Where(x => x.Segment == slot))
                {
                    // Natives may lack a position or origin. Arrays shorter than three are left
                    // alone instead of being mapped.
                    if (n.Pos != null && n.Pos.Length >= 3)
                    {
                        n.Pos = Arr(map(LorviNex.Build.TerrainBuilder.Vec(n.Pos)));
                    }
                    if (n.Orig != null && n.Orig.Length >= 3)
                    {
                        n.Orig = Arr(map(LorviNex.Build.TerrainBuilder.Vec(n.Orig)));
                    }
                    if (n.Rot != null)
                    {
                        n.Rot = Yawed(n.Rot, dyaw);
                    }
                    moved++;
                }
            }
            LorviNex.Build.StageFires.FollowSegment(Map, slot, map, dyaw);
            foreach (var m in Markers)
            {
                // Only markers overridden by the map follow a segment. Markers that keep their own
                // place, or that have no transform, stay where they are.
                if (!m.Overridden || m.Transform == null || m.OwnPlace)
                {
                    continue;
                }
                // A marker belongs to the segment its transform sits in; fog
                // origins and fog walls fall back to the segment of their fog.
                int owner = LorviNex.Build.SegmentPlacer.SlotOfTransform(m.Transform);
                if (owner < 0 && m.Type == ForgeTag.MarkerType.FogOrigin)
                {
                    owner = LorviNex.Build.SegmentPlacer.FogSlotOf(m.Transform);
                }
                if (owner < 0 && m.Type == ForgeTag.MarkerType.FogWall && m.Transform.parent != null)
                {
                    owner = LorviNex.Build.SegmentPlacer.FogSlotOf(m.Transform.parent);
                }
                // Markers that map to no segment (owner still -1) never match a slot, so they are
                // never moved.
                if (owner != slot)
                {
                    continue;
                }
                var mv = ListFor(m.Type).FirstOrDefault(x => x.Index == m.Index);
                if (mv == null)
                {
                    continue;
                }
                mv.Pos = Arr(map(LorviNex.Build.TerrainBuilder.Vec(mv.Pos)));
                if (m.Transform != null)
                {
                    m.Transform.position = LorviNex.Build.TerrainBuilder.Vec(mv.Pos);
                }
                moved++;
            }
            // The basis moves forward one slot at a time, so a later call only carries the change
            // made since this one.
            _committedMoves[slot] = now;
            // Moved content can change which members a segment has, so the cached member list is
            // dropped and built again on next use.
            _segmentMembers = null;
            Plugin.Trace($"[Forge/Editor] Segment {LorviNex.Build.SegmentPlacer.Name(slot)} versetzt " +
                         $"({LorviNex.Build.TerrainBuilder.Fmt(now.Item1)}, {now.Item2:0}°), {moved} Einträge umgerechnet.");
        }
    }

    /// <summary>
    /// Places one segment's members live at its current move, measured from
    /// the committed move, while the map data stays untouched.
    /// </summary>
    private static void ApplyLiveSegment(int slot)
    {
        // The live placement is first applied to the built scene, then members are set on top,
        // measured from the committed move, while the map data stays as it was.
        LorviNex.Build.SegmentPlacer.Apply(Map);
        if (_committedMoves == null)
        {
            SyncCommittedMoves();
        }
        var now = LorviNex.Build.SegmentPlacer.MoveOf(Map, slot);
        var then = _committedMoves[slot];
        var map = LorviNex.Build.SegmentPlacer.Mapper(slot, then, now);
        // The yaw difference goes on the left, so the turn is about world Y, after each member's
        // own stored rotation.
        var dq = Quaternion.Euler(0f, now.Item2 - then.Item2, 0f);
        foreach (var m in SegmentMembers(slot))
        {
            var go = ObjectOf(m);
            if (go == null)
            {
                continue;
            }
            switch (m.Kind)
            {
                case ForgeTag.Kind.Terrain:
                {
                    var t = Map.Terrain[m.Index];
                    go.transform.SetPositionAndRotation(
                        map(LorviNex.Build.TerrainBuilder.Vec(t.Origin)),
                        dq * Quaternion.Euler(LorviNex.Build.TerrainBuilder.Vec(t.Rot)));
                    break;
                }
                case ForgeTag.Kind.Prop:
                {
                    var p = Map.Props[m.Index];
                    go.transform.SetPositionAndRotation(
                        map(LorviNex.Build.TerrainBuilder.Vec(p.Pos)),
                        dq * Quaternion.Euler(LorviNex.Build.TerrainBuilder.Vec(p.Rot)));
                    break;
                }
                case ForgeTag.Kind.Hazard:
                {
                    var hz = Map.Hazards[m.Index];
                    go.transform.SetPositionAndRotation(
                        map(LorviNex.Build.TerrainBuilder.Vec(hz.Pos)),
                        dq * Quaternion.Euler(LorviNex.Build.TerrainBuilder.Vec(hz.Rot)));
                    break;
                }
                case ForgeTag.Kind.Scatter:
                {
                    // A scatter panel stands on its plane: the shift runs along
                    // the panel's own face, its base held where it was.
                    var sc = Map.Scatters[m.Index];
                    // RotationOf(sc)·forward is taken as the panel's normal. The centre is pulled
                    // back along it by HeightAboveCenter before mapping, so the panel is placed
                    // from the point on its plane.
                    var c = LorviNex.Build.TerrainBuilder.Vec(sc.Center)
                            - LorviNex.Build.ScatterBuilder.RotationOf(sc) * Vector3.forward
                                                                               * sc.HeightAboveCenter;
                    go.transform.position = map(c);
                    break;
                }
            }
        }
    }

    /// <summary>Warps the local character: held in place while the editor is active, otherwise through the forge warp.</summary>
    internal static bool TeleportPlayer(Vector3 position, bool allowVoid = false)
    {
        var character = Character.localCharacter;
        if (character == null)
        {
            Say(Loc.Tr("Kein lokaler Charakter.", "No local character."), 4f);
            return false;
        }
        try
        {
            // While the editor is active, the character is warped by the frozen editor mode, not
            // the forge warp.
            if (EditorMode.Active)
            {
                EditorMode.Instance.WarpWhileFrozen(position);
            }
            else
            {
                WarpNow(character, position, allowVoid);
            }
            return true;
        }
        catch (Exception e)
        {
            Say(Loc.Tr("Teleport fehlgeschlagen: ", "Teleport failed: ") + e.Message, 6f);
            return false;
        }
    }

    /// <summary>Warps the character through the forge warp.</summary>
    internal static void WarpNow(Character character, Vector3 position, bool allowVoid = false)
    {
        LorviNex.Build.ForgeWarp.To(character, position, false, null, allowVoid);
    }

    /// <summary>The toast; warn and error also write it to the log at that level.</summary>
    internal static void Say(string text, float seconds = 4f, bool log = true, bool warn = false, bool error = false)
    {
        Status = text;
        StatusUntil = Time.unscaledTime + seconds;
        // The frame is stored along with the expiry, so code that reads CmSaidFrame can tell a
        // status set in the current frame.
        CmSaidFrame = Time.frameCount;
        if (error) Plugin.Log.LogError("[Forge/Editor] " + text);
        else if (warn) Plugin.Log.LogWarning("[Forge/Editor] " + text);
        else if (log)
        {
            Plugin.Log.LogInfo("[Forge/Editor] " + text);
        }
    }

    /// <summary>
    /// Rounds to three decimals, e.g. 1.23456 becomes 1.235, so saved values stay short.
    /// </summary>
    private static float R(float v) => Mathf.Round(v * 1000f) / 1000f;

    /// <summary>One spec is one fragment of hex floor: the pen draws the seed and every cell the seed rendered as.</summary>
    internal static bool IsHex(LorviNex.Format.PropSpec p)
    {
        return p != null && string.Equals(p.Prefab, HexPrefab, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indices of every hex fragment in the unit.</summary>
    internal static List<int> HexMembers(string unit)
    {
        var res = new List<int>();
        if (!HasMap || string.IsNullOrEmpty(unit))
        {
            return res;
        }
        for (int i = 0; i < Map.Props.Count; i++)
        {
            if (Map.Props[i].Unit == unit && IsHex(Map.Props[i]))
            {
                res.Add(i);
            }
        }
        return res;
    }

    /// <summary>The fragments a filled honeycomb of this many rings consists of.</summary>
    internal static int HexCount(int rings)
    {
        // Ring k adds 6k cells around the centre: 1 + 6(1+…+rings) = 3·rings·(rings+1) + 1. One
        // ring gives 7, two give 19, the clamp maximum of 20 gives 1261.
        return 3 * rings * (rings + 1) + 1;
    }

    /// <summary>Centre-to-centre pitch for the seed fragment's size and the asked gap, never below a slab's thickness.</summary>
    internal static float HexPitch(LorviNex.Format.PropSpec seed, float gap)
    {
        // Scale[2] is taken as the flat-to-flat width, and 0.8660254 is sqrt(3)/2. A scale of 2
        // with gap 0.1 gives 1.832, unless PitchSlab is larger. A negative gap counts as zero.
        return Mathf.Max(PitchSlab, (seed.Scale != null && seed.Scale.Length > 2 ? seed.Scale[2] : 1f) * 0.8660254f
                                    + Mathf.Max(0f, gap));
    }

    /// <summary>
    /// Grows one hex fragment into a honeycomb of the given rings: every new
    /// cell is a clone of the seed in a fresh unit, and the seed stays
    /// selected as the centre fragment.
    /// </summary>
    internal static string CreateHoneycomb(int seedIndex, int rings, float gap, float jitter)
    {
        if (!HasMap || seedIndex < 0 || seedIndex >= Map.Props.Count || !IsHex(Map.Props[seedIndex]))
        {
            return null;
        }
        rings = Mathf.Clamp(rings, 1, 20);
        var seed = Map.Props[seedIndex];
        var seedPos = LorviNex.Build.TerrainBuilder.Vec(seed.Pos);
        // Only the yaw is read. A Rot shorter than two entries counts as yaw 0.
        float seedYaw = seed.Rot != null && seed.Rot.Length > 1 ? seed.Rot[1] : 0f;
        var rot = Quaternion.Euler(0f, seedYaw, 0f);
        float pitch = HexPitch(seed, gap);
        string unit = LorviNex.Build.ForgeUnits.NewName(Map, "wabenboden");
        // The seed joins the new unit before the clones, so the seed and every clone share one
        // unit name.
        seed.Unit = unit;
        var members = new List<Sel>();
        for (int q = -rings; q <= rings; q++)
        {
            // The r range keeps |q+r| ≤ rings, which bounds the loop to the hexagon, so its cells
            // match HexCount(rings) with the centre skipped.
            for (int r = Mathf.Max(-rings, -q - rings); r <= Mathf.Min(rings, -q + rings); r++)
            {
                if (q == 0 && r == 0)
                {
                    continue;
                }
                // Axial to world: x = a*1.5*q, z = a*sqrt(3)*(r + q/2), with a = pitch/sqrt(3).
                float a = pitch / Mathf.Sqrt(3f);
                var off = new Vector3(a * 1.5f * q, 0f, a * Mathf.Sqrt(3f) * (r + q * 0.5f));
                // Offsets are turned by the seed's yaw only, so the comb lies flat in the seed's
                // heading whatever its pitch or roll.
                var wp = seedPos + rot * off;
                if (jitter > 0f)
                {
                    // Hash01 in [0,1] becomes [-1,1], so a cell's height moves at most jitter up
                    // or down from the seed's height.
                    wp.y += (Hash01(q, r, seedIndex) * 2f - 1f) * jitter;
                }
                var clone = Clone(seed);
                clone.Pos = Arr(wp);
                clone.Unit = unit;
                Map.Props.Add(clone);
                members.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1));
            }
        }
        Selection.Clear();
        // The seed goes first so it stays the centre fragment of the selection. Clones follow in
        // the order they were added.
        Selection.Add(new Sel(ForgeTag.Kind.Prop, seedIndex));
        Selection.AddRange(members);
        Commit();
        BuildProps(Selection.ToList());
        return unit;
    }

    /// <summary>
    /// Copies every member of the unit into a fresh unit the given drop lower;
    /// hex fragments take the given material. Terrain members force a full
    /// rebuild, props alone are rebuilt in place.
    /// </summary>
    internal static string CopyUnitBelow(string unit, float drop, string material)
    {
        if (!HasMap || string.IsNullOrEmpty(unit))
        {
            return null;
        }
        var members = MembersOf(unit);
        if (members.Count == 0)
        {
            return null;
        }
        string name = LorviNex.Build.ForgeUnits.NewName(Map, "wabenboden");
        // The new unit carries a copy of the old unit's settings.
        var lowerTable = LorviNex.Build.ForgeUnits.SpecOf(Map, unit);
        if (lowerTable != null)
        {
            if (Map.Units == null)
            {
                Map.Units = new Dictionary<string, LorviNex.Format.UnitSpec>();
            }
            Map.Units[name] = Clone(lowerTable);
        }
        var newSels = new List<Sel>();
        bool terrainTouched = false;
        foreach (var s in members)
        {
            // Indices past the end of the lists are skipped instead of throwing.
            if (s.Kind == ForgeTag.Kind.Prop && s.Index < Map.Props.Count)
            {
                var p = Clone(Map.Props[s.Index]);
                p.Pos = new[] { p.Pos[0], R(p.Pos[1] - drop), p.Pos[2] };
                p.Unit = name;
                // Only hex fragments take the new material.
                if (material != null && IsHex(p))
                {
                    p.Material = material;
                }
                Map.Props.Add(p);
                newSels.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1));
            }
            else if (s.Kind == ForgeTag.Kind.Terrain && s.Index < Map.Terrain.Count)
            {
                var t = Clone(Map.Terrain[s.Index]);
                // Terrain copies need a fresh Id. Props are cloned without one.
                t.Id = UniqueId(t.Id);
                t.Origin = new[] { t.Origin[0], R(t.Origin[1] - drop), t.Origin[2] };
                t.Unit = name;
                Map.Terrain.Add(t);
                newSels.Add(new Sel(ForgeTag.Kind.Terrain, Map.Terrain.Count - 1));
                terrainTouched = true;
            }
        }
        Selection.Clear();
        Selection.AddRange(newSels);
        Commit();
        // Any terrain copy needs a full Rebuild. With props only, BuildProps rebuilds just the new
        // ones.
        if (terrainTouched)
        {
            Rebuild();
        }
        else
        {
            BuildProps(newSels);
        }
        return name;
    }

    /// <summary>Every other hex fragment of the unit takes the given fragment's settings.</summary>
    internal static int ApplyHexSettings(string unit, LorviNex.Format.PropSpec from)
    {
        if (!HasMap || from == null)
        {
            return 0;
        }
        int n = 0;
        var changed = new List<Sel>();
        foreach (int i in HexMembers(unit))
        {
            var p = Map.Props[i];
            // This is a reference test, so the source fragment is skipped even when another
            // fragment holds equal values.
            if (ReferenceEquals(p, from))
            {
                continue;
            }
            p.Shaky = from.Shaky == null ? null : Clone(from.Shaky);
            p.Material = from.Material;
            p.Look = from.Look == null ? null : Clone(from.Look);
            p.Surface = from.Surface;
            if (from.Scale != null)
            {
                // The scale array is cloned so fragments never share one array. A null source
                // scale leaves each fragment's own scale as it was.
                p.Scale = (float[])from.Scale.Clone();
            }
            changed.Add(new Sel(ForgeTag.Kind.Prop, i));
            n++;
        }
        // With nothing changed there is no Commit and no rebuild.
        if (n == 0)
        {
            return 0;
        }
        Commit();
        BuildProps(changed);
        return n;
    }

    /// <summary>
    /// Rebuilds only the given props in place instead of the whole map: their
    /// placed objects are destroyed and built again from the model. Without a
    /// map root the whole map is rebuilt.
    /// </summary>
    internal static void BuildProps(List<Sel> sels)
    {
        if (!HasMap || sels == null || sels.Count == 0)
        {
            return;
        }
        var root = LorviNex.Build.MapBuilder.FindRoot(MapHandler.Instance);
        if (root == null)
        {
            Rebuild();
            return;
        }
        using (SnapBatch())
        {
            LorviNex.Build.BuildReport.Quiet = true;
            try
            {
                // Objects are collected with ToList before any are destroyed, so destroying does
                // not disturb the query that finds them.
                foreach (var go in sels.Select(ObjectOf).Where(o => o != null).ToList())
                {
                    LorviNex.Build.MapBuilder.DestroyPlaced(go);
                }
                var report = new LorviNex.Build.BuildReport();
                foreach (var s in sels)
                {
                    if (s.Kind == ForgeTag.Kind.Prop && s.Index < Map.Props.Count)
                    {
                        LorviNex.Build.MapBuilder.BuildProp(Map, s.Index, root, report);
                        NoteSnapBuilt(s.Index);
                    }
                }
                // Transforms are synced so physics sees the new props before spawners are filled
                // against them.
                Physics.SyncTransforms();
                // Spawners for the placements the build left without one.
                LorviNex.Build.ForgeSpawnerFill.FillNew(root);
            }
            catch (Exception e)
            {
                Say(Loc.Tr("Neuaufbau fehlgeschlagen: ", "Rebuild failed: ") + e.Message, 8f);
                Plugin.Log.LogError(e);
            }
            finally
            {
                LorviNex.Build.BuildReport.Quiet = false;
                InvalidateObjects();
                Sichtbarkeit.Anwenden();
            }
        }
        SyncUnits();
    }

    /// <summary>
    /// Deterministic value in [0,1] per cell and seed, so the same honeycomb always gets the same
    /// heights. Wrapping multiplies are intended; the low 24 bits are divided by 16777215, so
    /// 0xFFFFFF maps to exactly 1.
    /// </summary>
    private static float Hash01(int q, int r, int salt)
    {
        unchecked
        {
            uint a = (uint)(q * 73856093 ^ r * 19349663 ^ salt * 83492791);
            uint h = (a ^ (a >> 13)) * 1540483477u;
            return ((h ^ (h >> 15)) & 0xFFFFFFu) / 16777215f;
        }
    }

    /// <summary>Look of a cord net: a light grid with cutouts on a transparent base.</summary>
    internal static LorviNex.Format.LookSpec NetLook()
    {
        return new LorviNex.Format.LookSpec { Color = "transparent", Color2 = "#F4F4F4", Pattern = "grid", PatternSize = 0.22f, Cutout = true, Smoothness = 0.05f };
    }

    /// <summary>Goal units are named with the tor_ prefix.</summary>
    internal static bool IsGoalUnit(string unit)
    {
        return unit != null && unit.StartsWith("tor_", StringComparison.OrdinalIgnoreCase);
    }

    private static string TeamHex(int team)
    {
        var hex = Map?.Teams?.List != null && team < Map.Teams.List.Count ? Map.Teams.List[team]?.Color : null;
        // An empty team colour falls back to red for team 0 and blue for every other team.
        return string.IsNullOrWhiteSpace(hex) ? (team == 0 ? "#E5484D" : "#3E7BFA") : hex;
    }

    private static LorviNex.Format.PropSpec PitchPart(string prefab, Vector3 at, Vector3 rot,
        Vector3 scale, string unit, string group, string material = null, string color = null)
    {
        var sp = new LorviNex.Format.PropSpec
        {
            Prefab = prefab, Group = group, Segment = -1,
            Pos = Arr(at),
            Rot = new[] { R(rot.x), R(Mathf.Repeat(rot.y, 360f)), R(rot.z) },
            Scale = Arr(scale),
            Material = material ?? "", Unit = unit
        };
        if (!string.IsNullOrEmpty(color))
        {
            sp.Look = new LorviNex.Format.LookSpec { Color = color, Smoothness = 0.05f };
        }
        return sp;
    }

    private static LorviNex.Format.PropSpec PitchStrip(PitchFrame f, Vector2 a, Vector2 b,
        float width, float top, string unit, string group, string material, string color = null)
    {
        var mid = (a + b) * 0.5f;
        var d = b - a;
        float len = d.magnitude;
        // Yaw that lays the strip's length (its local Z) along the chord.
        float yaw = Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
        // The strip's top face sits at top, since its centre is half a slab lower.
        return PitchPart("prim:cube", f.World(mid.x, top - PitchSlab * 0.5f, mid.y),
            new Vector3(0f, f.Yaw + yaw, 0f), new Vector3(width, PitchSlab, len), unit, group, material, color);
    }

    /// <summary>
    /// One goal's frame and net as props in the Goals group: two posts and a
    /// crossbar on the line, a rear frame, and a net of back, side and top
    /// panels.
    /// </summary>
    private static List<LorviNex.Format.PropSpec> GoalFrameParts(Vector3 line, float outYaw,
        float width, float height, float depth, string unit, PitchOptions o)
    {
        var f = new PitchFrame { Origin = line, Yaw = outYaw };
        var res = new List<LorviNex.Format.PropSpec>();
        string mat = o.PostMaterial;
        string net = o.NetMaterial;
        // Without a post material the frame is drawn plain white.
        string frameColor = string.IsNullOrEmpty(mat) ? "#F2F2F2" : null;
        float p = PitchStripeTop;
        float half = width * 0.5f;
        float pole = 0.2f;
        foreach (float s in new[] { -1f, 1f })
        {
            // Posts stand just outside the opening, at ±(half + PitchSlab), and rise to height +
            // PitchSlab so the crossbar meets their tops.
            res.Add(PitchPart("prim:cylinder", f.World(s * (half + PitchSlab), (height + PitchSlab) * 0.5f, 0f),
                new Vector3(0f, outYaw, 0f), new Vector3(pole, height + PitchSlab, pole), unit, "Goals", mat, frameColor));
        }
        // A Z roll of 90 lays the cylinder across the goal. Its length is width + 2·pole, so it
        // covers both posts.
        res.Add(PitchPart("prim:cylinder", f.World(0f, height + PitchSlab, 0f), new Vector3(0f, outYaw, 90f),
            new Vector3(pole, width + pole * 2f, pole), unit, "Goals", mat, frameColor));
        // Rear frame: an upright, a top rail and a ground rail on each side,
        // then the back's top and ground rails.
        float thick = 0.12f;
        foreach (float s in new[] { -1f, 1f })
        {
            res.Add(PitchPart("prim:cylinder", f.World(s * half, height * 0.5f, depth),
                new Vector3(0f, outYaw, 0f), new Vector3(thick, height, thick), unit, "Goals", mat, frameColor));
            res.Add(PitchPart("prim:cylinder", f.World(s * half, height, depth * 0.5f),
                new Vector3(90f, outYaw, 0f), new Vector3(thick, depth, thick), unit, "Goals", mat, frameColor));
            res.Add(PitchPart("prim:cylinder", f.World(s * half, 0.06f, depth * 0.5f),
                new Vector3(90f, outYaw, 0f), new Vector3(PitchSlab, depth, PitchSlab), unit, "Goals", mat, frameColor));
        }
        res.Add(PitchPart("prim:cylinder", f.World(0f, height, depth), new Vector3(0f, outYaw, 90f),
            new Vector3(thick, width, thick), unit, "Goals", mat, frameColor));
        res.Add(PitchPart("prim:cylinder", f.World(0f, 0.06f, depth), new Vector3(0f, outYaw, 90f),
            new Vector3(PitchSlab, width, PitchSlab), unit, "Goals", mat, frameColor));
        // Net: back, side and top panels, one stripe thick.
        if (!string.IsNullOrEmpty(net))
        {
            // The cord net has no material of its own and draws with NetLook instead. Any other
            // net name is used as the panels' material.
            bool cord = net == NetCord;
            Func<Vector3, Vector3, LorviNex.Format.PropSpec> panel = (at, scale) =>
            {
                var sp = PitchPart("prim:cube", at, new Vector3(0f, outYaw, 0f), scale,
                    unit, "Goals", cord ? null : net);
                if (cord)
                {
                    sp.Look = NetLook();
                }
                return sp;
            };
            // Panels are pulled in by one stripe from the back, sides and top, so they lie inside
            // the rear frame.
            res.Add(panel(f.World(0f, height * 0.5f, depth - p),
                new Vector3(width, height, p)));
            foreach (float s in new[] { -1f, 1f })
            {
                res.Add(panel(f.World(s * (half - p), height * 0.5f, depth * 0.5f),
                    new Vector3(p, height, depth)));
            }
            res.Add(panel(f.World(0f, height - p, depth * 0.5f),
                new Vector3(width, p, depth)));
        }
        return res;
    }

    /// <summary>The goal's scoring zone for the given team.</summary>
    private static LorviNex.Format.HazardSpec GoalZone(Vector3 line, float outYaw, float width, float height, float depth, int team)
    {
        // The zone starts just behind the line and fills the goal's inside.
        var f = new PitchFrame { Origin = line, Yaw = outYaw };
        // The zone starts 0.3 behind the line and is at least 0.4 deep. With depth 2 it is 1.65
        // deep, centred at 1.125.
        float depthSize = Mathf.Max(0.4f, depth - 0.35f);
        var pos = f.World(0f, height * 0.5f, 0.3f + depthSize * 0.5f);
        return new LorviNex.Format.HazardSpec
        {
            Type = "zone", Template = "Effektzone", Segment = -1, Group = "Goals",
            Pos = Arr(pos), Rot = new[] { 0f, R(Mathf.Repeat(outYaw, 360f)), 0f },
            Size = new[] { R(Mathf.Max(1f, width - 0.3f)), R(Mathf.Max(1f, height - PitchSlab)), R(depthSize) },
            Effects = new List<LorviNex.Format.EffectSpec>
                { new LorviNex.Format.EffectSpec { Kind = "goal", Amount = 0f, Team = team } }
        };
    }
}
}
