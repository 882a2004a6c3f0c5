/*
 * Edits the active map held by RuntimeGenerator: where the biome start and goal platforms sit, the
 * biome size, new biome maps, a selection list, named units of terrain and prop parts, and labels
 * for selected elements. Map edits write into the map data. The biome edits also set Dirty. Scene
 * objects are found through a cache of ForgeTag components under the map root. The cache is
 * rebuilt lazily after InvalidateObjects. Grouping and ungrouping first snapshot each part's unit
 * state, then call Commit, and only then fix up the scene, either by reparenting objects or by
 * rebuilding them. Selection[0] is the leading element, which SelectedKind, SelectedIndex and
 * SelectedObject report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Editor;

/// In-game map editor session: holds the selection and runs the mutations.
internal static partial class EditorSession
{
    // --- biome platforms / size: clamp hint ---
    internal static (string name, Vector3 requested, string wouldFit)? BiomeClampHint;

    internal static string BootStripMode;
    internal static float StatusUntil;
    /// <summary>
    /// Set by the biome edits and by NewBiome after they change map data.
    /// </summary>
    internal static bool Dirty;

    private static string _clipboard, _stepWhy;
    private static bool _stepBuilding, _stepFailed;

    internal static int ActiveEbene;
    private static int _snapBatch;
    private static (Vector3 pos, float rot)[] _committedMoves;

    private static Dictionary<int, List<Sel>> _segmentMembers;

    internal const string HexPrefab = "prim:hex";
    internal const float PitchStripeTop = 0.020f, PitchLineTop = 0.032f, PitchLineWidth = 0.14f, PitchSlab = 0.100f;
    internal const string GoalUnitStem = "tor", PitchUnitStem = "spielfeld", NetCord = "net:cord";
    private const float RockScatterDensity = 0.025f;

    /// <summary>
    /// A null argument keeps the stored platform position, or the box default when none is stored.
    /// Both positions then go through ClampTop for the current size's box. Afterwards the goal is
    /// forced at least 24 units past the start along z. With rebuild false, only the two holder
    /// transforms are moved and physics is synced, with no template rebuild. The returned pair
    /// holds the positions that were actually stored.
    /// </summary>
    internal static (Vector3 start, Vector3 end) SetBiomePlatforms(Vector3? start, Vector3? end, bool rebuild = true)
    {
        var map = Map;
        if (map == null || !map.IsBiome)
        {
            throw new InvalidOperationException("Keine Biom-Karte aktiv.");
        }

        var biome = map.Biome;
        // Box yields null for an unknown size name, which turns into an exception here.
        var box = BiomeRules.Box(biome.Size) ?? throw new InvalidOperationException("Größe '" + biome.Size + "' unbekannt.");
        var defStart = BiomeRules.Vec(biome.Start?.Pos, BiomeRules.DefaultStart(box));
        var defEnd = BiomeRules.Vec(biome.End?.Pos, BiomeRules.DefaultEnd(box));
        var s     = BiomeRules.ClampTop(start ?? defStart, box);
        var e     = BiomeRules.ClampTop(end   ?? defEnd,   box);
        // Cleared on every call, so a hint describes only the latest request.
        BiomeClampHint = null;
        foreach (var (name, requested, actual) in new[] { ("start", start, s), ("end", end, e) })
        {
            if (requested == null)
            {
                continue;
            }

            // A squared distance under 0.0001 means the clamp moved the point by less than 0.01
            // units, which counts as fitting.
            var anExtent = requested.Value - actual;
            if (anExtent.sqrMagnitude < 0.0001f)
            {
                continue;
            }

            // A hint is recorded only when some size would hold the point and that size ranks
            // above the current one. If no size fits, SmallestSizeFor returns null and no hint is
            // set. With both platforms clamped, the goal's hint overwrites the start's.
            var wouldFit = BiomeCheck.SmallestSizeFor(requested.Value);
            if (wouldFit != null && BiomeCheck.Rank(wouldFit) > BiomeCheck.Rank(biome.Size))
            {
                BiomeClampHint = (name, requested.Value, wouldFit);
            }
        }

        // Example: start z 10 and goal z 20 leave a gap of 10. If the caller passed a goal that
        // differs from the default, the goal moves to z 34. Otherwise the start moves back to z
        // -4.
        if (e.z < s.z + 24f)
        {                                   // Mindestabstand zwischen Start und Ziel
            if (end != null && e != defEnd)
            {
                e.z = s.z + 24f;
            }
            else
            {
                s.z = e.z - 24f;
            }

            // The re-clamp keeps both points inside the box. If it shifts z, the 24-unit gap can
            // end up smaller.
            s = BiomeRules.ClampTop(s, box);
            e = BiomeRules.ClampTop(e, box);
        }

        // Platform specs are created when missing, so positions can always be written.
        biome.Start ??= new BiomePlatformSpec();
        biome.End   ??= new BiomePlatformSpec();
        biome.Start.Pos = BiomeRules.Arr(s);
        biome.End.Pos   = BiomeRules.Arr(e);
        Dirty = true;
        if (rebuild)
        {
            BiomeTemplate.Rebuild(map);
            RefreshMarkers();
        }
        else
        {
            var sh = BiomeTemplate.Holder("start");
            if (sh != null)
            {
                sh.position = s;
            }

            var eh = BiomeTemplate.Holder("end");
            if (eh != null)
            {
                eh.position = e;
            }

            // Pushes the moved transforms into the physics scene at once, so raycasts in the same
            // frame see the new holder positions.
            Physics.SyncTransforms();
        }
        return (s, e);
    }

    // biome size change – enlarges; refuses to shrink below existing content, returns the conflicts
    internal static List<string> SetBiomeSize(string size)
    {
        // Returns null when the size is unchanged or has been applied. When shrinking would leave
        // a platform or other content outside the new box, it returns a list of conflict
        // descriptions and leaves the map untouched. Growing is never checked. The scene is not
        // rebuilt here.
        var map = Map;
        if (map == null || !map.IsBiome)
        {
            throw new InvalidOperationException("Keine Biom-Karte aktiv.");
        }

        var biome = map.Biome;
        var box = BiomeRules.Box(size) ?? throw new ArgumentException("Größe '" + size + "' unbekannt (S, M, L, XL, XXL).");
        // Validated first, then trimmed and upper-cased, so the stored size and the equality check
        // use one spelling.
        size = size.Trim().ToUpperInvariant();
        if (size == biome.Size)
        {
            return null;
        }

        if (BiomeCheck.Rank(size) < BiomeCheck.Rank(biome.Size))         // verwerfende Richtung: Prüfung
        {
            // The current size is assumed to be a known one, because .Value throws on null.
            var old = BiomeRules.Box(biome.Size).Value;
            var conflicts = new List<string>();
            Vector3 keep;
            // Platforms without a stored position are checked at the old box's default spot.
            foreach (var (name, platform, fallback) in new[] { ("Startplattform", biome.Start, BiomeRules.DefaultStart(old)), ("Zielplattform", biome.End, BiomeRules.DefaultEnd(old)) })
            {
                var p = BiomeRules.Vec(platform?.Pos, fallback);
                keep = BiomeRules.ClampTop(p, box) - p;   // fits the smaller box ⇔ clamp moves nothing
                if (keep.sqrMagnitude > 0.0001f)
                {
                    conflicts.Add(Loc.Tr(name + " bei " + TerrainBuilder.Fmt(p), (name == "Startplattform" ? "Start platform" : "Goal platform") + " at " + TerrainBuilder.Fmt(p)));
                }
            }

            foreach (var o in BiomeCheck.OutsideBox(box))
            {
                // Outside content is listed only while the list has fewer than 12 entries,
                // counting platform conflicts, so at most 12 entries come back.
                if (conflicts.Count < 12)
                {
                    conflicts.Add(string.Format("{0} #{1} {2}", o.Kind, o.Index, o.Name));
                }
            }

            if (conflicts.Count > 0)
            {
                return conflicts;
            }
        }

        // Box is stored alongside Size so the map data carries the dimensions themselves.
        biome.Size = size;
        biome.Box = BiomeRules.Arr(box);
        BiomeClampHint = null;
        Dirty = true;
        return null;
    }

    /// <summary>
    /// Creates the map folder, builds the map with BiomeMap, and installs it as RuntimeGenerator's
    /// active map. The old selection and history are dropped. The map is marked unsaved and the
    /// scene is rebuilt.
    /// </summary>
    internal static void NewBiome(string size, string character, string title)
    {
        if (BiomeRules.Box(size) == null)
        {
            throw new ArgumentException("Größe '" + size + "' unbekannt (S, M, L, XL, XXL).");
        }

        var dir = CreateNewMapDir(out var id);
        var map = BiomeMap(dir, size, character, title, NewMapAuthor());
        RuntimeGenerator.ActiveMap = map;
        RuntimeGenerator.ActiveMapDir = id;
        ClearSelection();
        ResetHistory();
        Dirty = true;
        SetActive(dir);                 // the new map becomes the active one immediately
        Rebuild();
        Say(Loc.Tr("Neues Biom „" + dir + "“ (" + map.Biome.Size + ") angelegt. Strg+S speichert.", "New biome “" + dir + "” (" + map.Biome.Size + ") created. Ctrl+S saves."), 6f, true);
    }

    /// <summary>
    /// Builds a fresh biome map without touching editor state. A blank title falls back to a
    /// localized default, and a blank character to "Tropics". Both platforms start at the box
    /// defaults, and the goal gets style "fels".
    /// </summary>
    internal static PeakMap BiomeMap(string id, string size, string character, string title, string author)
    {
        var box = BiomeRules.Box(size) ?? throw new ArgumentException("Größe '" + size + "' unbekannt (S, M, L, XL, XXL).");
        var map = new PeakMap { Id = id, Title = string.IsNullOrWhiteSpace(title) ? Loc.Tr("Neues Biom", "New biome") : title, Author = author };
        map.Kind = "biome";
        map.Biome = new BiomeSpec
        {
            Size = size.Trim().ToUpperInvariant(),
            Box = BiomeRules.Arr(box),
            Character = string.IsNullOrWhiteSpace(character) ? "Tropics" : character,
            Start = new BiomePlatformSpec { Pos = BiomeRules.Arr(BiomeRules.DefaultStart(box)) },
            End   = new BiomePlatformSpec { Pos = BiomeRules.Arr(BiomeRules.DefaultEnd(box)), Style = "fels" },
        };
        var b = map.Base;
        b.StripNative = "naked";
        b.StartSegment = 0;
        b.EndSegment = 0;
        // Cleared before filling, so exactly five segment entries remain. Segment 0 is "naked" and
        // segments 1 to 4 are "off".
        b.Segments.Clear();
        for (var i = 0; i < 5; i++)
        {
            b.Segments[NativeStripper.SegmentName(i)] = i == 0 ? "naked" : "off";
        }
        // Fog is switched off only for segment 0. The map also gets no ocean and a void height of
        // -50.
        b.Fog[NativeStripper.SegmentName(0)] = new FogSpec { Enabled = false };
        b.Ocean = false;
        b.VoidY = -50f;
        return map;
    }

    internal static PeakMap Map => RuntimeGenerator.ActiveMap;
    internal static string MapDir => RuntimeGenerator.ActiveMapDir;
    internal static bool HasMap => Map != null && !string.IsNullOrEmpty(MapDir);
    /// <summary>
    /// With an empty selection, the kind is null and the index is -1.
    /// </summary>
    internal static ForgeTag.Kind? SelectedKind => Selection.Count > 0 ? Selection[0].Kind : (ForgeTag.Kind?)null;
    internal static int SelectedIndex => Selection.Count > 0 ? Selection[0].Index : -1;
    internal static bool HasSelection => Selection.Count > 0;

    internal static bool IsSelected(ForgeTag.Kind kind, int index) => Selection.Contains(new Sel(kind, index));
    internal static bool IsSelected(ForgeTag tag) => tag != null && IsSelected(tag.kind, tag.index);

    /// <summary>
    /// A null tag clears the selection on a plain click. On an additive click it changes nothing.
    /// </summary>
    internal static void Select(ForgeTag tag, bool additive = false)
    {
        if (tag == null)
        {
            if (!additive)
            {
                ClearSelection();
            }

            return;
        }
        Select(tag.kind, tag.index, additive);
    }

    /// <summary>
    /// A plain select replaces the whole selection with one entry. An additive select toggles the
    /// entry, and a newly added entry goes to the front.
    /// </summary>
    internal static void Select(ForgeTag.Kind kind, int index, bool additive = false)
    {
        var sel = new Sel(kind, index);
        if (additive)
        {
            if (Selection.Contains(sel))
            {
                Selection.Remove(sel);      // additive toggle – click again deselects
            }
            else
            {
                Selection.Insert(0, sel);   // the newest element leads the selection
            }
        }
        else
        {
            Selection.Clear();
            Selection.Add(sel);
        }
    }

    /// <summary>
    /// Replaces the selection with indices 0 to count-1 of one kind. Missing rocks count as 0.
    /// Native yields nothing, so the selection ends empty. Any kind not listed uses the marker
    /// count.
    /// </summary>
    internal static void SelectAll(ForgeTag.Kind kind)
    {
        Selection.Clear();
        var count = kind switch
        {
            ForgeTag.Kind.Rock    => Map.Rocks?.Count ?? 0,
            ForgeTag.Kind.Hazard  => Map.Hazards.Count,
            ForgeTag.Kind.Scatter => Map.Scatters.Count,
            ForgeTag.Kind.Prop    => Map.Props.Count,
            ForgeTag.Kind.Native  => 0,
            ForgeTag.Kind.Segment => SegmentFocus.Count,
            ForgeTag.Kind.Terrain => Map.Terrain.Count,
            _                     => Markers.Count,
        };
        for (var i = 0; i < count; i++)
        {
            Selection.Add(new Sel(kind, i));
        }
    }

    internal static void ClearSelection() => Selection.Clear();

    // --- gruppen (units): a unit is a unit – whole group or none ---

    internal static string UnitOf(Sel sel)
    {
        // Only terrain and prop parts carry a unit. Other kinds, out-of-range indices and empty
        // names all give null.
        if (!HasMap)
        {
            return null;
        }

        string unit = null;
        if (sel.Kind == ForgeTag.Kind.Terrain && sel.Index >= 0 && sel.Index < Map.Terrain.Count)
        {
            unit = Map.Terrain[sel.Index].Unit;
        }
        else if (sel.Kind == ForgeTag.Kind.Prop && sel.Index >= 0 && sel.Index < Map.Props.Count)
        {
            unit = Map.Props[sel.Index].Unit;
        }

        return string.IsNullOrEmpty(unit) ? null : unit;
    }

    internal static List<Sel> MembersOf(string unit)
    {
        // Terrain members come first, then props, each in index order. Without a map or name the
        // list is empty, never null.
        var list = new List<Sel>();
        if (!HasMap || string.IsNullOrEmpty(unit))
        {
            return list;
        }

        for (var i = 0; i < Map.Terrain.Count; i++)
        {
            if (Map.Terrain[i].Unit == unit)
            {
                list.Add(new Sel(ForgeTag.Kind.Terrain, i));
            }
        }

        for (var i = 0; i < Map.Props.Count; i++)
        {
            if (Map.Props[i].Unit == unit)
            {
                list.Add(new Sel(ForgeTag.Kind.Prop, i));
            }
        }

        return list;
    }

    // the one unit the whole selection belongs to – null when units disagree or partially
    internal static string SelectedUnit()
    {
        // Example: a unit has 3 members and 2 of them are selected. Every entry matches, but
        // MemberCount gives 3, which differs from 2, so the result is null.
        if (Selection.Count == 0)
        {
            return null;
        }

        var unit = UnitOf(Selection[0]);
        if (unit == null)
        {
            return null;
        }

        foreach (var sel in Selection)
        {
            if (UnitOf(sel) != unit)
            {
                return null;
            }
        }

        return MemberCount(unit) == Selection.Count ? unit : null;
    }

    /// <summary>
    /// Counts with the same terrain-then-props scan as MembersOf, without building a list.
    /// </summary>
    internal static int MemberCount(string unit)
    {
        if (!HasMap || string.IsNullOrEmpty(unit))
        {
            return 0;
        }

        var n = 0;
        for (var i = 0; i < Map.Terrain.Count; i++)
        {
            if (Map.Terrain[i].Unit == unit)
            {
                n++;
            }
        }

        for (var i = 0; i < Map.Props.Count; i++)
        {
            if (Map.Props[i].Unit == unit)
            {
                n++;
            }
        }

        return n;
    }

    // click on a part: add/clear act on the whole unit at once
    internal static void SelectPicked(ForgeTag tag, bool additive, bool single)
    {
        // With single set, unit lookup is skipped, so the part is selected alone like a plain
        // Select.
        if (tag == null)
        {
            if (!additive)
            {
                ClearSelection();
            }

            return;
        }

        var sel = new Sel(tag.kind, tag.index);
        var unit = single ? null : UnitOf(sel);
        if (unit == null)
        {
            Select(tag, additive);
            return;
        }

        var members = MembersOf(unit);
        members.Remove(sel);
        members.Insert(0, sel);          // keeps the clicked member as the leading selection
        // An additive click on an already selected member removes the whole unit, not only the
        // clicked part.
        if (additive && Selection.Contains(sel))
        {
            foreach (var member in members)
            {
                Selection.Remove(member);
            }
        }
        else
        {
            if (!additive)
            {
                Selection.Clear();
            }

            // Each member is removed before it is reinserted, so nothing is listed twice. Example:
            // members [A (clicked), B, C] are inserted as C, then B, then A. The selection then
            // starts A, B, C.
            for (var i = members.Count - 1; i >= 0; i--)
            {
                Selection.Remove(members[i]);
                Selection.Insert(0, members[i]);
            }
        }
    }

    // --- main mutations ---

    // Groups the given terrain and prop parts into one new unit.
    internal static string GroupAsUnit(IEnumerable<Sel> sels, string stem)
    {
        // The name comes from ForgeUnits.NewName with the given stem. Any earlier unit of each
        // part is overwritten. Out-of-range entries and other kinds are skipped. If no part was
        // assigned, the result is null, even though a name was generated.
        if (!HasMap)
        {
            return null;
        }

        var name = ForgeUnits.NewName(Map, stem);
        var n = 0;
        // Iterates a copy, so a caller may pass the live selection.
        foreach (var sel in sels.ToList())
        {
            if (sel.Kind == ForgeTag.Kind.Terrain && sel.Index < Map.Terrain.Count)
            {
                Map.Terrain[sel.Index].Unit = name;
                n++;
            }
            else if (sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count)
            {
                Map.Props[sel.Index].Unit = name;
                n++;
            }
        }

        return n > 0 ? name : null;
    }

    // Ends the membership only.
    internal static void Ungroup(string unit)
    {
        // Only the unit field of each member is cleared, so the parts themselves stay in the map.
        // PruneUnits then drops the unit's entry in Map.Units.
        if (!HasMap || string.IsNullOrEmpty(unit))
        {
            return;
        }

        foreach (var t in Map.Terrain)
        {
            if (t.Unit == unit)
            {
                t.Unit = null;
            }
        }

        foreach (var p in Map.Props)
        {
            if (p.Unit == unit)
            {
                p.Unit = null;
            }
        }

        PruneUnits();
    }

    internal static string GroupSelection()
    {
        if (!HasMap)
        {
            return null;
        }

        // Distinct removes duplicate entries. Fewer than two terrain or prop parts are not
        // grouped.
        var parts = Selection.Where(s => s.Kind == ForgeTag.Kind.Terrain || s.Kind == ForgeTag.Kind.Prop).Distinct().ToList();
        if (parts.Count < 2)
        {
            return null;
        }

        // Taken before the unit names change, because RegroupInScene compares old and new state.
        var before = UnitStateOf(parts);
        var unit = GroupAsUnit(parts, "verbund");
        if (unit == null)
        {
            return null;
        }

        ClearSelection();
        Selection.AddRange(parts);           // the group stays selected
        // The scene is fixed up only when Commit reports success. Otherwise the data change stands
        // without a scene update.
        if (Commit())
        {
            RegroupInScene(parts, before);
        }

        return unit;
    }

    /// <summary>
    /// Returns true once the membership has been cleared, whether or not Commit succeeded.
    /// </summary>
    internal static bool UngroupUnit(string unit)
    {
        if (!HasMap)
        {
            return false;
        }

        var parts = MembersOf(unit);
        if (parts.Count == 0)
        {
            return false;
        }

        var before = UnitStateOf(parts);
        Ungroup(unit);
        if (Commit())
        {
            RegroupInScene(parts, before);
        }

        return true;
    }

    /// <summary>
    /// For each part, records whether its unit moves and whether its unit spec is rolled. Parts
    /// without a unit record rolled as false, and Moves is asked with a null unit.
    /// </summary>
    private static Dictionary<Sel, (bool moves, bool rolled)> UnitStateOf(IEnumerable<Sel> parts)
    {
        var dict = new Dictionary<Sel, (bool, bool)>();
        foreach (var part in parts)
        {
            var unit = UnitOf(part);
            dict[part] = (ForgeUnits.Moves(Map, unit), unit != null && ForgeVariants.IsRolled(ForgeUnits.SpecOf(Map, unit)));
        }

        return dict;
    }

    /// <summary>
    /// Rebuilds everything once when the map root is missing or any part was in a rolled unit.
    /// Otherwise objects are reparented in place. Parts whose object is missing, or whose moving
    /// state changed, are rebuilt one by one afterwards.
    /// </summary>
    private static void RegroupInScene(List<Sel> parts, Dictionary<Sel, (bool moves, bool rolled)> before)
    {
        var root = MapBuilder.FindRoot(MapHandler.Instance);
        if (root == null || before.Values.Any(v => v.rolled))
        {
            Rebuild();                       // rebuild once
            return;
        }

        var refreshed = new List<Sel>();
        foreach (var sel in parts)
        {
            var go = ObjectOf(sel);
            var unit = UnitOf(sel);
            // A part absent from the snapshot counts as not moving before.
            if (go == null || ForgeUnits.Moves(Map, unit) != (before.TryGetValue(sel, out var old) && old.moves))
            {
                refreshed.Add(sel);          // rebuilt below
                continue;
            }

            // Objects with a PhotonView are left under their current parent.
            if (go.GetComponent<Photon.Pun.PhotonView>() != null)
            {
                continue;
            }

            if (unit != null)
            {
                ForgeUnits.Adopt(Map, go, unit, root);
            }
            else if (go.transform.parent != root)
            {
                go.transform.SetParent(root, true);   // world position kept
            }
        }

        // Units are synced before the changed parts are rebuilt. The cache is invalidated
        // afterwards, because rebuilt parts are new GameObjects.
        SyncUnits();
        foreach (var sel in refreshed)
        {
            if (sel.Kind == ForgeTag.Kind.Terrain)
            {
                RebuildTerrain(sel.Index, false);
            }
            else
            {
                RebuildOne(sel, false);
            }
        }
        InvalidateObjects();
        Sichtbarkeit.Anwenden();
    }

    /// <summary>
    /// Trims the new name. It refuses an empty name, an unchanged name, or a name already used by a
    /// part or by Map.Units, returning false. Returns true even when no part carried the old name.
    /// </summary>
    internal static bool RenameUnit(string from, string to)
    {
        to = (to ?? "").Trim();
        if (!HasMap || string.IsNullOrEmpty(from) || to.Length == 0 || to == from)
        {
            return false;
        }

        if (ForgeUnits.Names(Map).Contains(to) || (Map.Units != null && Map.Units.ContainsKey(to)))
        {
            return false;                    // existing name – no silent merge
        }

        foreach (var t in Map.Terrain)
        {
            if (t.Unit == from)
            {
                t.Unit = to;
            }
        }

        foreach (var p in Map.Props)
        {
            if (p.Unit == from)
            {
                p.Unit = to;
            }
        }

        // The unit's spec moves to the new key, so its settings survive the rename.
        if (Map.Units != null && Map.Units.TryGetValue(from, out var u))
        {
            Map.Units.Remove(from);
            Map.Units[to] = u;
        }

        return true;
    }

    // Turns a whole unit around its pivot – every part and its yaw with it.
    internal static void RotateUnit(string unit, float degrees)
    {
        // Rounds to two decimals, so stored coordinates stay short. The whole method changes only
        // data: no rebuild, and Dirty is not set.
        static float R(float v) => Mathf.Round(v * 100) / 100;

        if (!HasMap)
        {
            return;
        }

        var pivot = ForgeUnits.PivotOf(Map, unit);
        if (pivot == null)
        {
            return;
        }

        var q = Quaternion.Euler(0, degrees, 0);
        // Rotates a point about the vertical axis through the pivot. Example: pivot at the origin,
        // point (1,0,0) and 90 degrees give (0,0,-1).
        float[] Turn(float[] p)
        {
            var v = pivot.Value + q * (new Vector3(p[0], p[1], p[2]) - pivot.Value);
            return new[] { R(v.x), R(v.y), R(v.z) };
        }

        // A missing rotation counts as zeros. Yaw is wrapped into 0 to 360, so 350 plus 20 gives
        // 10. X is copied, and z becomes 0 when the array has only two entries.
        float[] Yaw(float[] r)
        {
            r ??= new float[3];
            return new[] { r[0], R(Mathf.Repeat(r[1] + degrees, 360f)), r.Length > 2 ? r[2] : 0f };
        }

        foreach (var t in Map.Terrain)
        {
            // Parts without a full three-value position are left unchanged.
            if (t.Unit == unit && t.Origin != null && t.Origin.Length >= 3)
            {
                t.Origin = Turn(t.Origin);
                t.Rot = Yaw(t.Rot);
            }
        }

        foreach (var p in Map.Props)
        {
            if (p.Unit == unit && p.Pos != null && p.Pos.Length >= 3)
            {
                p.Pos = Turn(p.Pos);
                p.Rot = Yaw(p.Rot);
            }
        }
    }

    // Units without members are dead – no unit method may leave one behind.
    private static void PruneUnits()
    {
        // Removes every Map.Units entry whose name no part carries. An empty dictionary is set to
        // null.
        if (Map?.Units == null)
        {
            return;
        }

        var alive = ForgeUnits.Names(Map);
        foreach (var dead in Map.Units.Keys.ToList())
        {
            if (!alive.Contains(dead))
            {
                Map.Units.Remove(dead);
            }
        }

        if (Map.Units.Count == 0)
        {
            Map.Units = null;
        }
    }

    // Syncs the units in the scene with the map.
    internal static void SyncUnits()
    {
        // Does nothing without a map or a scene root.
        if (!HasMap)
        {
            return;
        }

        var root = MapBuilder.FindRoot(MapHandler.Instance);
        if (root != null)
        {
            ForgeUnits.Sync(Map, root, null);
        }
    }

    internal static GameObject SelectedObject()
    {
        if (Selection.Count <= 0)
        {
            return null;
        }

        return ObjectOf(Selection[0]);
    }

    internal static void InvalidateObjects()
    {
        // The next ObjectOf or Objects call rescans the scene.
        _objectsDirty = true;
        SegmentFocus.PiecesDirty = true;            // pieces come and go with the tags
    }

    /// <summary>
    /// Markers come from the marker list and natives from NativeCatalog, both bypassing the cache.
    /// Everything else is looked up in the cache. A destroyed object compares equal to null in
    /// Unity and is returned as null.
    /// </summary>
    internal static GameObject ObjectOf(Sel sel)
    {
        if (sel.Kind == ForgeTag.Kind.Marker)
        {
            return sel.Index < Markers.Count && Markers[sel.Index].Transform != null
                       ? Markers[sel.Index].Transform.gameObject
                       : null;
        }

        if (sel.Kind == ForgeTag.Kind.Native)
        {
            return NativeCatalog.Object(sel.Index);
        }

        if (!FillObjectCache())
        {
            return null;
        }

        return ObjectCache.TryGetValue(sel, out var go) && go != null ? go : null;
    }

    internal static IEnumerable<KeyValuePair<Sel, GameObject>> Objects()
    {
        if (!FillObjectCache())
        {
            return Enumerable.Empty<KeyValuePair<Sel, GameObject>>();
        }

        // Returns the cache dictionary itself. A refill while it is being enumerated would modify
        // the dictionary mid-iteration and throw.
        return ObjectCache;
    }

    /// <summary>
    /// Refills the cache only when it is flagged dirty. Without a root, the cache stays empty and
    /// dirty, so the next call tries again. Inactive children are included. Where two tags share a
    /// kind and index, the later one wins.
    /// </summary>
    private static bool FillObjectCache()
    {
        if (!_objectsDirty)
        {
            return true;
        }

        ObjectCache.Clear();
        var root = MapBuilder.FindRoot(MapHandler.Instance);
        if (root == null)
        {
            return false;
        }

        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            ObjectCache[new Sel(tag.kind, tag.index)] = tag.gameObject;
        }

        _objectsDirty = false;
        return true;
    }

    /// <summary>
    /// Labels come from Loc.Tr with German and English text. Without a map, or with an out-of-range
    /// index, a generic label is returned.
    /// </summary>
    internal static string Describe(Sel sel)
    {
        var map = Map;
        switch (sel.Kind)
        {
            case ForgeTag.Kind.Terrain:
                return map != null && sel.Index < map.Terrain.Count
                           ? Loc.Tr("Gelände ", "Terrain ") + map.Terrain[sel.Index].Id
                           : Loc.Tr("Gelände", "Terrain");
            case ForgeTag.Kind.Prop:
                return map != null && sel.Index < map.Props.Count ? map.Props[sel.Index].Prefab : Loc.Tr("Objekt", "Object");
            case ForgeTag.Kind.Scatter:
                // Polygon scatters are labelled as areas, and the rest as scatter boxes.
                return map != null && sel.Index < map.Scatters.Count
                           ? (IsPolygonArea(map.Scatters[sel.Index]) ? Loc.Tr("Fläche ", "Area ") : Loc.Tr("Streufläche ", "Scatter box ")) + map.Scatters[sel.Index].Name
                           : Loc.Tr("Fläche", "Area");
            case ForgeTag.Kind.Hazard:
                if (map != null && sel.Index < map.Hazards.Count)
                {
                    var h = map.Hazards[sel.Index];
                    // Uses the hazard's template, or its type when the template is empty.
                    return Loc.Tr("Gefahr ", "Hazard ") + HazardCatalog.Display(string.IsNullOrEmpty(h.Template) ? h.Type : h.Template);
                }
                return Loc.Tr("Gefahr", "Hazard");
            case ForgeTag.Kind.Rock:
                return Loc.Tr("Felsmasse ", "Rock mass ") + (map?.Rocks != null && sel.Index < map.Rocks.Count ? map.Rocks[sel.Index].Id : "");
            case ForgeTag.Kind.Native:
                return Loc.Tr("Insel: ", "Island: ") + (NativeCatalog.Get(sel.Index)?.Name ?? "?");
            case ForgeTag.Kind.Segment:
                return Loc.Tr("Segment ", "Segment ") + SegmentFocus.Label(sel.Index);
            default:
                return sel.Index < Markers.Count ? Markers[sel.Index].Label : "Marker";
        }
    }

    // German-only description of a selected element.
    internal static string DescribeDe(Sel sel)
    {
        // Unlike Describe, it always calls scatters "Streufläche". It shows the raw hazard
        // template without a type fallback, and labels segments with "Biom" and LabelDe.
        var map = Map;
        switch (sel.Kind)
        {
            case ForgeTag.Kind.Terrain:
                return map != null && sel.Index < map.Terrain.Count ? "Gelände " + map.Terrain[sel.Index].Id : "Gelände";
            case ForgeTag.Kind.Prop:
                return map != null && sel.Index < map.Props.Count ? map.Props[sel.Index].Prefab : "Objekt";
            case ForgeTag.Kind.Scatter:
                return map != null && sel.Index < map.Scatters.Count ? "Streufläche " + map.Scatters[sel.Index].Name : "Streufläche";
            case ForgeTag.Kind.Hazard:
                return map != null && sel.Index < map.Hazards.Count ? "Gefahr " + map.Hazards[sel.Index].Template : "Gefahr";
            case ForgeTag.Kind.Rock:
                return "Felsmasse " + (map?.Rocks != null && sel.Index < map.Rocks.Count ? map.Rocks[sel.Index].Id : "");
            case ForgeTag.Kind.Native:
                return "Insel: " + (NativeCatalog.Get(sel.Index)?.Name ?? "?");
            case ForgeTag.Kind.Segment:
                return "Biom " + SegmentFocus.LabelDe(sel.Index);
            default:
                return sel.Index < Markers.Count ? Markers[sel.Index].LabelDe : "Marker";
        }
    }
}
