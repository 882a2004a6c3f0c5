/*
 * Implements the editor's delete, reset, duplicate, copy/paste and undo-snapshot operations on the
 * loaded map's spec lists (terrain, props, scatters, hazards, rocks, natives) and on scene
 * markers. Each edit mutates Map first, then calls Commit to push a snapshot, then rebuilds: a
 * full Rebuild when terrain changes, otherwise RerunGroup, RebuildOne or InvalidateObjects for the
 * touched entries. Selection entries refer to list positions, so deletions run from high to low
 * index, and RemoveTag shifts the remaining ForgeTag indices down to match. Commit compares a
 * fresh snapshot with _last and keeps an undo stack capped at 200 entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal static partial class EditorSession
{
    /// <summary>
    /// Props, natives, fog walls and stage fires can always be scaled; weather markers only once a
    /// zone size override exists on their transform; any other selection only if it is a hazard of
    /// type "zone".
    /// </summary>
    internal static bool Scalable(Sel sel)
    {
        if (sel.Kind == ForgeTag.Kind.Prop || sel.Kind == ForgeTag.Kind.Native || IsFogWall(sel) || IsStageFire(sel))
        {
            return true;
        }
        if (IsWeather(sel) && MarkerOverrides.ZoneSize(Markers[sel.Index].Transform).HasValue)
        {
            return true;
        }
        return IsEffectZone(sel);
    }

    internal static bool IsEffectZone(Sel sel)
    {
        return IsHazardType(sel, "zone");
    }

    internal static bool IsTornado(Sel sel)
    {
        return IsHazardType(sel, "tornado");
    }

    private static bool IsHazardType(Sel sel, string type)
    {
        // Rejects non-hazards, a missing map and stale indices, so callers can pass any selection
        // without checking bounds first.
        if (sel.Kind != ForgeTag.Kind.Hazard || !HasMap || sel.Index < 0 || sel.Index >= Map.Hazards.Count)
        {
            return false;
        }
        // A null hazard entry yields null, which never equals the type, so it counts as false.
        return Map.Hazards[sel.Index]?.Type == type;
    }

    internal static void SetMarkerHidden(int listIndex, bool hidden)
    {
        if (listIndex >= Markers.Count || !HasMap)
        {
            return;
        }
        MarkerRef marker = Markers[listIndex];
        // Markers that keep their own placement (stage fires, statue, summit) carry no hide flag
        // here and are left untouched.
        if (marker.OwnPlace)
        {
            return;
        }
        // The flag is stored on the move record so it lands in the next snapshot, and it is also
        // applied to the live transform so the change shows at once.
        EnsureMove(listIndex).Hidden = hidden;
        MarkerOverrides.SetHidden(marker.Transform, hidden);
    }

    internal static void ResetMarker(int listIndex)
    {
        if (listIndex >= Markers.Count || !HasMap)
        {
            return;
        }
        MarkerRef m = Markers[listIndex];
        // Resetting a spawn means removing it, so this goes through the same path that deletes
        // spawns.
        if (m.Type == ForgeTag.MarkerType.Spawn)
        {
            RemoveSpawns(new int[] { m.Index });
            return;
        }
        if (m.IsBiomePlatform && Map.IsBiome)
        {
            // Defaults come from the biome size's box; if no box is defined, a zero box is used.
            Vector3 box = BiomeRules.Box(Map.Biome.Size) ?? Vector3.zero;
            bool isStart = m.Type == ForgeTag.MarkerType.BiomeStart;
            Vector3? start = null;
            Vector3? end = null;
            // Only the end this marker represents gets a default value; the other argument stays
            // null.
            if (isStart)
            {
                start = BiomeRules.DefaultStart(box);
            }
            else
            {
                end = BiomeRules.DefaultEnd(box);
            }
            SetBiomePlatforms(start, end, true);
            Commit();
            Say(Loc.Tr(m.Label + " zurück auf die Vorgabelage.", m.Label + " is back at its default position."), 4f, true);
            return;
        }
        // Self-placed markers store their position in their own map data, not in the override
        // lists, so each kind is cleared through its own setter.
        if (m.OwnPlace)
        {
            if (m.IsStageFire)
            {
                // Scale goes back to 1 before the placement is cleared, so a later placement
                // starts unscaled.
                StageFires.SetScale(Map, m.StageKey, 1f);
                StageFires.Set(Map, m.StageKey, null, null);
            }
            else if (m.IsNadirStatue)
            {
                NadirStatue.Place(Map, null, 0f);
            }
            else
            {
                SummitMarker.Set(Map, null);
            }
            m.Overridden = false;
            Commit();
            // When the stage kit is no longer visible after the reset, the message tells the user
            // the object is gone in the bare setting.
            StageFires.Kit kit = m.IsStageFire ? StageFires.Of(m.StageKey) : null;
            bool nowInvisible = kit != null && !kit.Visible;
            Say(nowInvisible
                ? Loc.Tr(m.Label + ": kein Platz mehr – bei „nackt“ ist es jetzt unsichtbar.", m.Label + ": no place any more – on “Bare” it is now invisible.")
                : Loc.Tr(m.Label + " zurück auf die Originalposition.", m.Label + " is back at its original position."), 4f, true);
            return;
        }
        // Drops every stored override for this marker's index from its type's list; the transform
        // is then restored to the position, rotation and scale it had when first captured.
        ListFor(m.Type).RemoveAll(x => x.Index == m.Index);
        if (m.Transform != null)
        {
            m.Transform.position = m.Original;
            m.Transform.rotation = m.OriginalRot;
            m.Transform.localScale = m.OriginalScale;
            MarkerOverrides.SetHidden(m.Transform, false);
            if (m.Type == ForgeTag.MarkerType.Weather)
            {
                // Weather markers also lose any zone-size override, so Scalable reports false for
                // them afterwards.
                MarkerOverrides.ResetZone(m.Transform);
            }
        }
        m.Overridden = false;
        Commit();
        Say(Loc.Tr(m.Label + " zurück auf die Originalposition.", m.Label + " is back at its original position."), 3f, true);
    }

    /// <summary>
    /// Moves every marker transform back to its captured original, then derives Overridden from the
    /// map data instead of the scene, so the flags match whatever the current snapshot stores.
    /// </summary>
    private static void RestoreMarkerOriginals()
    {
        foreach (MarkerRef m in Markers)
        {
            if (m.OwnPlace)
            {
                // Self-placed markers have no transform to restore; their flag comes straight from
                // the stage data.
                m.Overridden = StageOverridden(m);
                continue;
            }
            if (m.Transform != null)
            {
                m.Transform.position = m.Original;
                m.Transform.rotation = m.OriginalRot;
                m.Transform.localScale = m.OriginalScale;
                // Only fog walls and weather markers have their hidden state cleared here.
                if (m.Type == ForgeTag.MarkerType.FogWall || m.Type == ForgeTag.MarkerType.Weather)
                {
                    MarkerOverrides.SetHidden(m.Transform, false);
                }
                if (m.Type == ForgeTag.MarkerType.Weather)
                {
                    MarkerOverrides.ResetZone(m.Transform);
                }
            }
            // Without a map no override lists exist, so the flag is false.
            m.Overridden = HasMap && ListFor(m.Type).Any(x => x.Index == m.Index);
        }
    }

    internal static void DeleteSelected()
    {
        if (!HasMap || Selection.Count == 0)
        {
            return;
        }
        // A selection made up only of segments is not deleted: each segment's offset goes back to
        // zero with no rotation, and a full rebuild follows.
        if (Selection.All(s => s.Kind == ForgeTag.Kind.Segment))
        {
            foreach (Sel sel in Selection.ToList())
            {
                SegmentPlacer.Set(Map, sel.Index, Vector3.zero, 0f);
            }
            CommitAndRebuild(true);
            Say(Loc.Tr("Segment zurück an den Originalort. Strg+Z holt die Verschiebung zurück.", "Segment is back at its original position. Ctrl+Z restores the move."), 3f, true);
            return;
        }
        int removed = 0;
        // Collects the group and layer of each deleted grouped entry, so every affected group is
        // rerun once after all removals.
        List<(string Group, int Layer)> groups = new List<(string Group, int Layer)>();
        List<int> spawnIndices = new List<int>();
        bool objectsOnly = true;
        foreach (IGrouping<ForgeTag.Kind, Sel> kindGroup in Selection.GroupBy(s => s.Kind))
        {
            // Deleting from the highest index down keeps the lower indices valid: with props 2 and
            // 5 selected, 5 goes first; if 2 went first, index 5 would then point at the old sixth
            // entry.
            foreach (Sel sel in kindGroup.OrderByDescending(s => s.Index))
            {
                switch (sel.Kind)
                {
                    case ForgeTag.Kind.Terrain:
                        // A stale index past the end of the list is skipped and not counted.
                        if (sel.Index < Map.Terrain.Count)
                        {
                            // Deleting terrain rules out the cheap object refresh and forces a
                            // full rebuild below.
                            objectsOnly = false;
                            Map.Terrain.RemoveAt(sel.Index);
                            RemoveTag(sel);
                            removed++;
                        }
                        break;
                    case ForgeTag.Kind.Prop:
                        if (sel.Index < Map.Props.Count)
                        {
                            groups.Add((Map.Props[sel.Index].Group ?? "", Map.Props[sel.Index].Ebene));
                            Map.Props.RemoveAt(sel.Index);
                            RemoveTag(sel);
                            removed++;
                        }
                        break;
                    case ForgeTag.Kind.Scatter:
                        if (sel.Index < Map.Scatters.Count)
                        {
                            groups.Add((Map.Scatters[sel.Index].Group ?? "", Map.Scatters[sel.Index].Layer));
                            Map.Scatters.RemoveAt(sel.Index);
                            RemoveTag(sel);
                            removed++;
                        }
                        break;
                    case ForgeTag.Kind.Hazard:
                        if (sel.Index < Map.Hazards.Count)
                        {
                            groups.Add((Map.Hazards[sel.Index].Group ?? "", Map.Hazards[sel.Index].Ebene));
                            Map.Hazards.RemoveAt(sel.Index);
                            RemoveTag(sel);
                            removed++;
                        }
                        break;
                    case ForgeTag.Kind.Rock:
                        if (Map.Rocks != null && sel.Index < Map.Rocks.Count)
                        {
                            Map.Rocks.RemoveAt(sel.Index);
                            RemoveTag(sel);
                            removed++;
                            // Rock removal reapplies all terrain cuts right away, so the terrain
                            // no longer shows the hole the rock made.
                            TerrainCut.ApplyAll(Map, MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance));
                        }
                        break;
                    case ForgeTag.Kind.Marker:
                        // Spawns are only collected here and removed in one batch after the loop;
                        // marker indices are list positions, so they are mapped to the spawn's own
                        // index first.
                        if (IsSpawn(sel))
                        {
                            spawnIndices.Add(Markers[sel.Index].Index);
                        }
                        else
                        {
                            // Other markers are reset, not deleted; ResetMarker commits on its
                            // own, and this case does not add to removed.
                            ResetMarker(sel.Index);
                        }
                        break;
                    case ForgeTag.Kind.Native:
                    {
                        // Island objects are hidden rather than deleted, so an undo or an unhide
                        // can bring them back.
                        NativeSpec spec = NativeCatalog.SpecOf(Map, sel.Index, true);
                        if (spec != null)
                        {
                            spec.Hidden = true;
                            NativeCatalog.ApplyOne(Map, sel.Index);
                            removed++;
                        }
                        break;
                    }
                }
            }
        }
        // Must be computed before ClearSelection empties the list.
        bool allNative = Selection.All(s => s.Kind == ForgeTag.Kind.Native);
        ClearSelection();
        if (spawnIndices.Count > 0)
        {
            RemoveSpawns(spawnIndices);
        }
        // If only markers were handled, nothing is counted and no further commit or rebuild
        // happens here.
        if (removed == 0)
        {
            return;
        }
        if (allNative)
        {
            Commit();
            Say(removed == 1
                ? Loc.Tr("Insel-Objekt ausgeblendet. Strg+Z holt es zurück.", "Island object hidden. Ctrl+Z brings it back.")
                : Loc.Tr(string.Format("{0} Insel-Objekte ausgeblendet. Strg+Z holt sie zurück.", removed), string.Format("{0} island objects hidden. Ctrl+Z brings them back.", removed)), 4f, true);
            return;
        }
        Commit();
        if (objectsOnly)
        {
            // Entries without a group need no rerun. Each named group is rerun once from its
            // lowest deleted layer: deleting group "A" props on layers 3 and 1 gives
            // RerunGroup("A", 1).
            foreach (IGrouping<string, (string Group, int Layer)> group in groups.Where(x => !string.IsNullOrEmpty(x.Group)).GroupBy(x => x.Group))
            {
                RerunGroup(group.Key, group.Min(x => x.Layer));
            }
            InvalidateObjects();
        }
        else
        {
            Rebuild();
        }
        Say(removed == 1
            ? Loc.Tr("Gelöscht. Strg+Z holt es zurück.", "Deleted. Ctrl+Z brings it back.")
            : Loc.Tr(string.Format("{0} gelöscht. Strg+Z holt sie zurück.", removed), string.Format("{0} deleted. Ctrl+Z brings them back.", removed)), 4f, true);
    }

    /// <summary>
    /// Removes a single entry by kind and index, for callers outside the selection, and returns
    /// whether anything was removed.
    /// </summary>
    internal static bool RemoveEntry(ForgeTag.Kind kind, int index)
    {
        if (!HasMap || index < 0)
        {
            return false;
        }
        string group = "";
        int layer = 0;
        bool isTerrain = false;
        bool removed = false;
        switch (kind)
        {
            case ForgeTag.Kind.Terrain:
                if (index < Map.Terrain.Count)
                {
                    isTerrain = true;
                    Map.Terrain.RemoveAt(index);
                    removed = true;
                }
                break;
            case ForgeTag.Kind.Prop:
                if (index < Map.Props.Count)
                {
                    group = Map.Props[index].Group ?? "";
                    layer = Map.Props[index].Ebene;
                    Map.Props.RemoveAt(index);
                    removed = true;
                }
                break;
            case ForgeTag.Kind.Scatter:
                if (index < Map.Scatters.Count)
                {
                    group = Map.Scatters[index].Group ?? "";
                    layer = Map.Scatters[index].Layer;
                    Map.Scatters.RemoveAt(index);
                    removed = true;
                }
                break;
            case ForgeTag.Kind.Hazard:
                if (index < Map.Hazards.Count)
                {
                    group = Map.Hazards[index].Group ?? "";
                    layer = Map.Hazards[index].Ebene;
                    Map.Hazards.RemoveAt(index);
                    removed = true;
                }
                break;
            case ForgeTag.Kind.Rock:
                if (Map.Rocks != null && index < Map.Rocks.Count)
                {
                    Map.Rocks.RemoveAt(index);
                    removed = true;
                    TerrainCut.ApplyAll(Map, MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance));
                }
                break;
            // Unlike DeleteSelected, this deletes the native entry outright and goes straight to a
            // full rebuild, returning before the tag and group handling below.
            case ForgeTag.Kind.Native:
                if (Map.Natives != null && index < Map.Natives.Count)
                {
                    Map.Natives.RemoveAt(index);
                    ClearSelection();
                    Commit();
                    Rebuild();
                    return true;
                }
                break;
        }
        if (!removed)
        {
            return false;
        }
        // Scene tags are renumbered before the selection is cleared and the commit runs, so the
        // later rebuild finds tags that match the list positions.
        RemoveTag(new Sel(kind, index));
        ClearSelection();
        Commit();
        // Terrain needs a full rebuild; any other kind reruns its group from its own layer and
        // then refreshes the objects.
        if (isTerrain)
        {
            Rebuild();
        }
        else
        {
            RerunGroup(group, layer);
            InvalidateObjects();
        }
        return true;
    }

    /// <summary>
    /// Keeps the scene in step with a RemoveAt on the spec list: the object tagged with the removed
    /// index is destroyed, and every same-kind tag above it moves down by one.
    /// </summary>
    private static void RemoveTag(Sel sel)
    {
        Sichtbarkeit.Umnummerieren(sel.Kind, sel.Index);
        Transform root = MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance);
        if (root == null)
        {
            return;
        }
        // The true argument includes inactive objects, so hidden objects are renumbered as well.
        foreach (ForgeTag tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
            if (tag.kind != sel.Kind)
            {
                continue;
            }
            if (tag.index == sel.Index)
            {
                MapBuilder.DestroyPlaced(tag.gameObject);
            }
            else if (tag.index > sel.Index)
            {
                tag.index--;
            }
        }
    }

    /// <summary>
    /// Gives the x-extent that one unit's members cover. Terrain spans half its larger grid side
    /// times the cell size on each side of its origin, for example size [11, 7] with cell 2 and
    /// origin x 100 spans 89 to 111; each prop adds 1 on each side of its x position.
    /// </summary>
    private static float UnitWidth(string unit)
    {
        float min = float.MaxValue;
        float max = float.MinValue;
        foreach (TerrainSpec terrain in Map.Terrain)
        {
            if (terrain.Unit == unit && terrain.Origin != null && terrain.Size != null)
            {
                float half = Mathf.Max(terrain.Size[0], terrain.Size.Length > 1 ? terrain.Size[1] : terrain.Size[0]) * terrain.CellSize * 0.5f;
                min = Mathf.Min(min, terrain.Origin[0] - half);
                max = Mathf.Max(max, terrain.Origin[0] + half);
            }
        }
        foreach (PropSpec prop in Map.Props)
        {
            if (prop.Unit == unit && prop.Pos != null)
            {
                min = Mathf.Min(min, prop.Pos[0] - 1f);
                max = Mathf.Max(max, prop.Pos[0] + 1f);
            }
        }
        // When nothing matched, min and max keep their start values and the test fails, so a width
        // of 10 is used.
        if (!(max > min))
        {
            return 10f;
        }
        return max - min;
    }

    internal static void DuplicateSelected()
    {
        if (!HasMap || Selection.Count == 0)
        {
            return;
        }
        List<Sel> copies = new List<Sel>();
        // Maps each original unit name to its copy's name and its x shift, so every member of one
        // unit in the selection lands in the same new unit and moves by the same amount.
        Dictionary<string, (string Name, float Shift)> unitCopies = new Dictionary<string, (string Name, float Shift)>();

        string CopyUnit(string unit)
        {
            if (string.IsNullOrEmpty(unit))
            {
                return null;
            }
            if (unitCopies.TryGetValue(unit, out (string Name, float Shift) existing))
            {
                return existing.Name;
            }
            // A trailing _number is stripped before a fresh name is made, and if nothing is left
            // the base "verbund" is used.
            string baseName = Regex.Replace(unit, "_\\d+$", "");
            string newName = ForgeUnits.NewName(Map, baseName.Length > 0 ? baseName : "verbund");
            UnitSpec spec = ForgeUnits.SpecOf(Map, unit);
            if (spec != null)
            {
                if (Map.Units == null)
                {
                    Map.Units = new Dictionary<string, UnitSpec>();
                }
                // The unit spec is deep-copied through a JObject round trip, so the copy and the
                // original do not share the same spec object.
                Map.Units[newName] = JObject.FromObject(spec).ToObject<UnitSpec>();
            }
            // The shift is the unit's width plus 6: a unit 20 wide moves all its copied members 26
            // along x.
            unitCopies[unit] = (newName, UnitWidth(unit) + 6f);
            return newName;
        }

        // Members of a copied unit get the unit's shared shift; entries outside a unit get their
        // own offset.
        float Shift(string unit, float own)
        {
            if (string.IsNullOrEmpty(unit) || !unitCopies.TryGetValue(unit, out (string Name, float Shift) copy))
            {
                return own;
            }
            return copy.Shift;
        }

        foreach (Sel sel in Selection.ToList())
        {
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Prop:
                    if (sel.Index < Map.Props.Count)
                    {
                        PropSpec prop = Clone(Map.Props[sel.Index]);
                        string unit = prop.Unit;
                        prop.Unit = CopyUnit(unit);
                        float dx = Shift(unit, 3f);
                        // Props outside a unit move 3 along both x and z; unit members move only
                        // along x, so the whole unit stays aligned.
                        float dz = string.IsNullOrEmpty(unit) ? 3f : 0f;
                        prop.Pos = new float[] { prop.Pos[0] + dx, prop.Pos[1], prop.Pos[2] + dz };
                        Map.Props.Add(prop);
                        copies.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1));
                    }
                    break;
                case ForgeTag.Kind.Terrain:
                    if (sel.Index < Map.Terrain.Count)
                    {
                        TerrainSpec terrain = Clone(Map.Terrain[sel.Index]);
                        terrain.Id = UniqueId(terrain.Id);
                        string unit = terrain.Unit;
                        terrain.Unit = CopyUnit(unit);
                        // A terrain outside a unit moves by its own width: size 11 with cell 2
                        // moves it 20 along x.
                        terrain.Origin = new float[] { terrain.Origin[0] + Shift(unit, (terrain.Size[0] - 1) * terrain.CellSize), terrain.Origin[1], terrain.Origin[2] };
                        Map.Terrain.Add(terrain);
                        copies.Add(new Sel(ForgeTag.Kind.Terrain, Map.Terrain.Count - 1));
                    }
                    break;
                case ForgeTag.Kind.Rock:
                    if (Map.Rocks != null && sel.Index < Map.Rocks.Count)
                    {
                        RockSpec rock = Clone(Map.Rocks[sel.Index]);
                        rock.Id = rock.Id + "_2";
                        // A rock moves by its first size component plus 5.
                        rock.Pos = new float[] { rock.Pos[0] + rock.Size[0] + 5f, rock.Pos[1], rock.Pos[2] };
                        Map.Rocks.Add(rock);
                        copies.Add(new Sel(ForgeTag.Kind.Rock, Map.Rocks.Count - 1));
                    }
                    break;
                case ForgeTag.Kind.Hazard:
                    if (sel.Index < Map.Hazards.Count)
                    {
                        HazardSpec hazard = Clone(Map.Hazards[sel.Index]);
                        // A hazard moves by half its first size component plus 10.
                        hazard.Pos = new float[] { hazard.Pos[0] + hazard.Size[0] * 0.5f + 10f, hazard.Pos[1], hazard.Pos[2] };
                        Map.Hazards.Add(hazard);
                        copies.Add(new Sel(ForgeTag.Kind.Hazard, Map.Hazards.Count - 1));
                    }
                    break;
                case ForgeTag.Kind.Scatter:
                    if (sel.Index < Map.Scatters.Count)
                    {
                        ScatterSpec scatter = Clone(Map.Scatters[sel.Index]);
                        // Scatter copies stay in place under a new name and seed 0, so the user
                        // can swap their blocks on the same area.
                        scatter.Name = KopieName(scatter.Name);
                        scatter.Seed = 0;
                        Map.Scatters.Add(scatter);
                        copies.Add(new Sel(ForgeTag.Kind.Scatter, Map.Scatters.Count - 1));
                    }
                    break;
            }
        }
        // Markers and natives have no case above, so a selection made only of them produces no
        // copies.
        if (copies.Count == 0)
        {
            Say(Loc.Tr("Marker und Insel-Objekte lassen sich nicht duplizieren – nur verschieben.", "Markers and island objects can't be duplicated – only moved."), 4f, true);
            return;
        }
        // The copies replace the selection, so the next move acts on them.
        Selection.Clear();
        Selection.AddRange(copies);
        Commit();
        // Any copied terrain needs a full rebuild; otherwise each copy is built on its own inside
        // one snap batch.
        if (copies.Any(s => s.Kind == ForgeTag.Kind.Terrain))
        {
            Rebuild();
        }
        else
        {
            using (SnapBatch())
            {
                foreach (Sel copy in copies)
                {
                    RebuildOne(copy, false);
                }
            }
        }
        string message;
        if (copies.All(s => s.Kind == ForgeTag.Kind.Scatter))
        {
            message = copies.Count == 1
                ? Loc.Tr("Fläche dupliziert – liegt deckungsgleich darüber. Jetzt im Inspektor die Bausteine austauschen.", "Area duplicated – it sits exactly on top. Now swap its blocks in the Inspector.")
                : Loc.Tr(string.Format("{0} Flächen dupliziert – deckungsgleich. Jetzt im Inspektor die Bausteine austauschen.", copies.Count), string.Format("{0} areas duplicated – exactly on top. Now swap their blocks in the Inspector.", copies.Count));
        }
        else
        {
            message = copies.Count == 1
                ? Loc.Tr("Dupliziert – jetzt verschieben (2).", "Duplicated – now move it (2).")
                : Loc.Tr(string.Format("{0} dupliziert – jetzt verschieben (2).", copies.Count), string.Format("{0} duplicated – now move them (2).", copies.Count));
        }
        Say(message, 4f, true);
    }

    /// <summary>
    /// Serializes only the selected props whose indices are still valid to JSON; other kinds in the
    /// selection are ignored.
    /// </summary>
    internal static void CopySelected()
    {
        if (!HasMap)
        {
            return;
        }
        List<PropSpec> props = Selection
            .Where(s => s.Kind == ForgeTag.Kind.Prop && s.Index < Map.Props.Count)
            .Select(s => Map.Props[s.Index])
            .ToList();
        if (props.Count == 0)
        {
            Say(Loc.Tr("Kopieren: nur Objekte lassen sich kopieren.", "Copy: only objects can be copied."), 3f, true);
            return;
        }
        _clipboard = JsonConvert.SerializeObject(props);
        Say(props.Count == 1
            ? Loc.Tr("„" + props[0].Prefab + "“ kopiert – Strg+V setzt es unter den Zeiger.", "Copied “" + props[0].Prefab + "” – Ctrl+V places it under the pointer.")
            : Loc.Tr(string.Format("{0} Objekte kopiert – Strg+V setzt sie unter den Zeiger.", props.Count), string.Format("Copied {0} objects – Ctrl+V places them under the pointer.", props.Count)), 3f, true);
    }

    internal static void PasteAt(Vector3 point)
    {
        if (!HasMap || string.IsNullOrEmpty(_clipboard))
        {
            Say(Loc.Tr("Zwischenablage leer – erst Strg+C.", "The clipboard is empty – press Ctrl+C first."), 3f, true);
            return;
        }
        // Each paste deserializes fresh objects, so pasting twice never adds the same spec
        // instance to the list twice.
        List<PropSpec> props = JsonConvert.DeserializeObject<List<PropSpec>>(_clipboard);
        if (props == null || props.Count == 0)
        {
            return;
        }
        // The first copied prop lands on the point and the others keep their offsets from it:
        // props at (10, 0, 10) and (12, 0, 10) pasted at (50, 5, 50) end up at (50, 5, 50) and
        // (52, 5, 50).
        Vector3 anchor = TerrainBuilder.Vec(props[0].Pos);
        Selection.Clear();
        foreach (PropSpec prop in props)
        {
            Vector3 offset = TerrainBuilder.Vec(prop.Pos) - anchor;
            prop.Pos = new float[] { R(point.x + offset.x), R(point.y + offset.y), R(point.z + offset.z) };
            Map.Props.Add(prop);
            Selection.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1));
        }
        // The commit runs before the rebuild, and the pasted props become the selection.
        Commit();
        using (SnapBatch())
        {
            foreach (Sel sel in Selection.ToList())
            {
                RebuildOne(sel, false);
            }
        }
        Say(props.Count == 1
            ? Loc.Tr("Eingefügt.", "Pasted.")
            : Loc.Tr(string.Format("{0} eingefügt.", props.Count), string.Format("{0} pasted.", props.Count)), 2f, true);
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so only members that Json.NET serializes carry over
    /// to the copy.
    /// </summary>
    private static T Clone<T>(T source)
    {
        return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source));
    }

    /// <summary>
    /// Builds a scatter name from the base with any " Kopie" or " Kopie N" suffix removed, and
    /// checks it against existing scatter names ignoring case. If "Wiese Kopie" is taken, "Wiese
    /// Kopie 2" is tried next, then 3, and so on.
    /// </summary>
    private static string KopieName(string baseName)
    {
        HashSet<string> taken = new HashSet<string>(Map.Scatters.Select(x => x.Name), System.StringComparer.OrdinalIgnoreCase);
        string stem = Regex.Replace(baseName ?? "Fläche", "\\s+Kopie(\\s+\\d+)?$", "");
        if (!taken.Contains(stem + " Kopie"))
        {
            return stem + " Kopie";
        }
        int number = 2;
        while (true)
        {
            string candidate = string.Format("{0} Kopie {1}", stem, number);
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
            number++;
        }
    }

    /// <summary>
    /// Picks the first free stem_N starting at N = 1, after any trailing _number is stripped.
    /// Terrain ids and scatter names share one case-insensitive pool: for "hang_3" with "hang_1"
    /// taken, the result is "hang_2".
    /// </summary>
    internal static string UniqueId(string baseId)
    {
        HashSet<string> taken = new HashSet<string>(
            Map.Terrain.Select(t => t.Id).Concat(Map.Scatters.Select(s => s.Name)),
            System.StringComparer.OrdinalIgnoreCase);
        string stem = Regex.Replace(baseId ?? "teil", "_\\d+$", "");
        int number = 1;
        while (true)
        {
            string candidate = string.Format("{0}_{1}", stem, number);
            if (!taken.Contains(candidate))
            {
                return candidate;
            }
            number++;
        }
    }

    internal static string LastSnapshot => _last;

    internal static int UndoDepth => UndoStack.Count;

    internal static int RedoDepth => RedoStack.Count;

    /// <summary>
    /// With no recorded snapshot yet, history starts fresh; otherwise any pending change is
    /// committed.
    /// </summary>
    internal static void EnsureHistory()
    {
        if (_last == "")
        {
            ResetHistory();
            return;
        }
        Commit();
    }

    /// <summary>
    /// Drops all history and takes the current state as the clean baseline, so the session is no
    /// longer dirty.
    /// </summary>
    internal static void ResetHistory()
    {
        UndoStack.Clear();
        RedoStack.Clear();
        _last = Snapshot();
        Dirty = false;
        SyncCommittedMoves();
    }

    /// <summary>
    /// Normalizes unit and segment data and clears the cached segment members before taking the
    /// snapshot, so two equal states give the same string. An unchanged state returns false and
    /// leaves both stacks alone.
    /// </summary>
    internal static bool Commit()
    {
        PruneUnits();
        SettleSegmentContent();
        _segmentMembers = null;
        string snapshot = Snapshot();
        if (snapshot == _last)
        {
            return false;
        }
        UndoStack.Add(_last);
        // Caps the undo history at 200 steps by dropping the oldest.
        if (UndoStack.Count > 200)
        {
            UndoStack.RemoveAt(0);
        }
        // Any new change clears the redo history.
        RedoStack.Clear();
        _last = snapshot;
        Dirty = true;
        return true;
    }

    internal static bool Undo()
    {
        // Undo and Redo share one Step routine; only the source and target stacks and the message
        // are swapped.
        return Step(UndoStack, RedoStack, Loc.Tr("Rückgängig.", "Undone."));
    }

    internal static bool Redo()
    {
        return Step(RedoStack, UndoStack, Loc.Tr("Wiederholt.", "Redone."));
    }
}
