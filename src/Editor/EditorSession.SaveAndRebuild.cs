/*
 * Saves the edited map to map.json and writes a compact autosave. It also rebuilds the scene,
 * either completely or element by element, and keeps lighting, snapped props and segment
 * membership in step with the edits. Save runs each asset-library sync in isolation, bumps the
 * revision, writes the file, resets the dirty baseline and then notifies the light bake. Rebuild
 * paths share the static BuildReport.Quiet flag, reset it in finally blocks, and call
 * InvalidateObjects after scene changes so that later ObjectOf lookups see the new objects. Errors
 * in per-element rebuilds set _stepFailed, and _stepBuilding suppresses visibility updates during
 * stepped builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Editor;

internal static partial class EditorSession
{
    /// <summary>
    /// Returns true only when map.json was written; any exception outside the per-sync guards is
    /// shown through Say for 8 seconds and yields false.
    /// </summary>
    internal static bool Save()
    {
        if (!HasMap) { Say(Loc.Tr("Keine Karte geladen.", "No map loaded."), 5f); return false; }
        try
        {
            Directory.CreateDirectory(MapDir);
            string path = Path.Combine(MapDir, "map.json");
            // The previous map.json overwrites map.json.bak before anything else runs, so one
            // earlier revision survives a failed write.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            // Each sync below has its own try, so one failure does not stop the save. Notes and
            // error texts accumulate in assetNotes, which stays null only if every sync returned
            // null and none threw.
            string? assetNotes = null;
            try { assetNotes = AssetLibrary.SyncMap(Map, MapDir); }
            catch (Exception ae) { assetNotes = Loc.Tr("Eigene Assets: ", "Custom assets: ") + ae.Message; }
            try
            {
                string? modelNotes = ModelLibrary.SyncMap(Map, MapDir);
                if (modelNotes != null) assetNotes = assetNotes == null ? modelNotes : assetNotes + " " + modelNotes;
            }
            catch (Exception me) { assetNotes = assetNotes + Loc.Tr(" Modelle: ", " Models: ") + me.Message; }
            try
            {
                string? itemNotes = CustomItems.SyncMap(Map, MapDir);
                if (itemNotes != null) assetNotes = assetNotes == null ? itemNotes : assetNotes + " " + itemNotes;
            }
            catch (Exception ce) { assetNotes = assetNotes + Loc.Tr(" Items: ", " Items: ") + ce.Message; }
            try
            {
                // The rock sync receives only the map, not MapDir.
                string? rockNotes = CustomRocks.SyncMap(Map);
                if (rockNotes != null) assetNotes = assetNotes == null ? rockNotes : assetNotes + " " + rockNotes;
            }
            catch (Exception fel) { assetNotes = assetNotes + Loc.Tr(" Eigene Felsen: ", " Custom rocks: ") + fel.Message; }
            try
            {
                string? texNotes = LookApplier.SyncTextures(Map, MapDir);
                if (texNotes != null) assetNotes = assetNotes == null ? texNotes : assetNotes + " " + texNotes;
            }
            catch (Exception te) { assetNotes = assetNotes + Loc.Tr(" Texturen: ", " Textures: ") + te.Message; }
            // The revision is raised before serialising, so the file and the message carry the new
            // number, e.g. 7 becomes 8.
            Map.Revision++;
            // UTF8Encoding(false) writes no byte-order mark; the full save is indented, while
            // Autosave writes compact JSON.
            File.WriteAllText(path,
                JsonConvert.SerializeObject(Map, Formatting.Indented),
                new UTF8Encoding(false));
            // The snapshot becomes the clean baseline and Dirty is cleared, so Autosave returns
            // early until the next change.
            _last = Snapshot(); Dirty = false; LastSave = DateTime.Now;
            string autosave = Path.Combine(MapDir, "map.autosave.json");
            // A leftover autosave is deleted after a successful save, because it is now older than
            // map.json.
            if (File.Exists(autosave)) File.Delete(autosave);
            // The message stays 8 seconds when sync notes are appended, otherwise 4.
            Say(Loc.Tr($"Gespeichert (Rev. {Map.Revision}): {path}", $"Saved (rev. {Map.Revision}): {path}") + (assetNotes != null ? " · " + assetNotes : ""),
                assetNotes != null ? 8f : 4f);
            // The light bake service is told about the save only after the file has been written.
            LightBakeService.OnSaved(Map, MapDir);
            return true;
        }
        catch (Exception ex) { Say(Loc.Tr("Speichern fehlgeschlagen: ", "Saving failed: ") + ex.Message, 8f); return false; }
    }
    /// <summary>
    /// Writes only when a map is loaded and Dirty is set. It leaves Revision, Dirty and map.json
    /// untouched, and failures become log warnings only.
    /// </summary>
    internal static void Autosave()
    {
        if (!HasMap || !Dirty) return;
        try
        {
            Directory.CreateDirectory(MapDir);
            File.WriteAllText(Path.Combine(MapDir, "map.autosave.json"),
                JsonConvert.SerializeObject(Map), new UTF8Encoding(false));
            Plugin.Trace("[Forge/Editor] Autosave → map.autosave.json");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Editor] Autosave: " + ex.Message); }
    }

    /// <summary>
    /// Copies the group and layer of the picked element into ActiveGroup and ActiveEbene. A null
    /// group becomes "", indices at or past the list end change nothing, and any other kind is
    /// ignored.
    /// </summary>
    internal static void RememberOrdnung(ForgeTag.Kind kind, int index)
    {
        if (Map == null) return;
        switch (kind)
        {
            case ForgeTag.Kind.Scatter:
                if (index < Map.Scatters.Count)
                {
                    ActiveGroup = Map.Scatters[index].Group ?? "";
                    // Scatters keep their layer in Layer, the other kinds in Ebene.
                    ActiveEbene = Map.Scatters[index].Layer;
                }
                break;
            case ForgeTag.Kind.Prop:
                if (index < Map.Props.Count)
                {
                    ActiveGroup = Map.Props[index].Group ?? "";
                    ActiveEbene = Map.Props[index].Ebene;
                }
                break;
            case ForgeTag.Kind.Hazard:
                if (index < Map.Hazards.Count)
                {
                    ActiveGroup = Map.Hazards[index].Group ?? "";
                    ActiveEbene = Map.Hazards[index].Ebene;
                }
                break;
            case ForgeTag.Kind.Terrain:
                if (index < Map.Terrain.Count)
                {
                    ActiveGroup = Map.Terrain[index].Group ?? "";
                    ActiveEbene = Map.Terrain[index].Ebene;
                }
                break;
            case ForgeTag.Kind.Rock:
                // Only the rock list is checked for null here.
                if (Map.Rocks != null && index < Map.Rocks.Count)
                {
                    ActiveGroup = Map.Rocks[index].Group ?? "";
                    ActiveEbene = Map.Rocks[index].Ebene;
                }
                break;
        }
    }

    /// <summary>Baut alle Streuflächen der Ordnung ab einer Ebene neu – vom bereits vorhandenen Baum.</summary>
    internal static void RerunGroup(string group, int fromLayer)
    {
        // Returns without effect when there is no map, the group is empty, or no build root
        // exists.
        if (Map == null || string.IsNullOrEmpty(group)) return;
        var map = Zorro.Core.Singleton<MapHandler>.Instance;
        Transform? root = MapBuilder.FindRoot(map);
        if (root == null) return;
        // During a stepped build (_stepBuilding) both visibility calls are skipped.
        if (!_stepBuilding) Sichtbarkeit.KurzZeigen();
        MapBuilder.RerunScattersAbove(Map, root, group, fromLayer);
        // Transform changes from the rerun are pushed to the physics scene before the new spawners
        // are filled.
        Physics.SyncTransforms();
        ForgeSpawnerFill.FillNew(root);
        if (!_stepBuilding) Sichtbarkeit.Anwenden();
        InvalidateObjects();
    }

    /// <summary>
    /// Full rebuild order: segments and stage fires, then ending and summit, then templates, then
    /// the main build and scatters under a spawn hold, and finally natives, spawner fill and
    /// visibility.
    /// </summary>
    internal static void Rebuild()
    {
        if (!HasMap) return;
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null) { Say(Loc.Tr("Kein MapHandler – Neuaufbau nicht möglich.", "No MapHandler – can't rebuild."), 6f); return; }
        TerrainResnap.Clear();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Quiet stays true for the whole rebuild; the finally block resets it even when a step
        // throws.
        BuildReport.Quiet = true;
        try
        {
            RestoreMarkerOriginals();
            // Segmente zuerst
            SegmentPlacer.Apply(Map, null);
            // Stage fires are applied right after the segments; EndingPlacer failures are only
            // logged, so the rebuild goes on.
            StageFires.Apply(Map, null);
            { try { EndingPlacer.Apply(Map, map); } catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Editor] Ende: " + ex.Message); } }
            SummitMarker.Sync(Map);
            // Dropping the membership cache makes the next SegmentMembers call recompute it.
            _segmentMembers = null;
            SceneTemplates.RegisterFromMap(Map, map, new BuildReport());
            BuildReport rep;
            int scatters;
            // The hold is disposed when the using block ends, after ForgeFlow.RetraceAll.
            // NativeCatalog and the spawner fill run after it is released.
            using (Net.NetSpawnQueue.Hold("Editor-Neuaufbau"))
            {
            rep = MapBuilder.Build(Map, map);
            // Markers are refreshed only for biome maps.
            if (Map.IsBiome) RefreshMarkers();
            Physics.SyncTransforms();
            ForgeSkyField.Clear();
            // Sky and light-volume failures are only logged. Apply gets false here, while
            // RefreshSky passes true for a forced refresh.
            try { LightVolumeExtender.BakeSky(Map); } catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Offenheit: " + ex.Message); }
            try { LightVolumeExtender.Apply(Map, false); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Lichtvolumen: " + ex.Message); }
            InvalidateObjects();
            // Platzierungs-Cache der Streuregeln: dieselben Flächen, ohne die lange Suche
            Transform? rootC = MapBuilder.FindRoot(map);
            ScatterCacheSession? scatterCache = null;
            // If the cache cannot open, scatterCache stays null and RunScatters runs without it;
            // per the log text, every surface is then searched.
            try { scatterCache = ScatterCache.Open(Map, MapDir, rootC, ScatterCache.EditorMode()); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Editor] Platzierungs-Cache: nicht geöffnet – alle Flächen werden gesucht: " + ex.Message); }
            scatters = MapBuilder.RunScatters(Map, rootC, scatterCache);
            // Commit runs only when the cache was opened.
            scatterCache?.Commit();
            MapBuilder.BuildDeferred(Map, map, rep);
            ForgeFlow.RetraceAll();
            }
            NativeCatalog.ApplyInEditor(Map);
            Physics.SyncTransforms();
            // The root is looked up again after the build rather than reusing rootC.
            ForgeSpawnerFill.FillNew(MapBuilder.FindRoot(map));
            Sichtbarkeit.Anwenden();
            sw.Stop();
            Plugin.Trace($"[Forge/Editor] Neuaufbau: {rep.TerrainPieces} Gelände, {rep.PropsPlaced} Objekte, {scatters} Streuflächen in {sw.ElapsedMilliseconds} ms.");
        }
        catch (Exception ex) { Say(Loc.Tr("Neuaufbau fehlgeschlagen: ", "Rebuild failed: ") + ex.Message, 8f); Plugin.Log.LogError(ex); }
        finally { BuildReport.Quiet = false; InvalidateObjects(); } // Marker hängen jetzt unter dem Neuaufbau-Root
    }

    /// <summary>
    /// Out-of-range indices and a missing root fall back to a full Rebuild. Otherwise the one piece
    /// is replaced, then dependents and units follow.
    /// </summary>
    internal static void RebuildTerrain(int index, bool dependents = true)
    {
        if (!HasMap || index < 0 || index >= Map.Terrain.Count) { Rebuild(); return; }
        Transform? root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        if (root == null) { Rebuild(); return; }
        BuildReport.Quiet = true;
        try
        {
            GameObject? old = ObjectOf(new Sel(ForgeTag.Kind.Terrain, index));
            // DestroyImmediate removes the old piece at once, so BuildTerrain and the following
            // ObjectOf lookup no longer find it.
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
            InvalidateObjects();
            MapBuilder.BuildTerrain(Map, index, root, new BuildReport());
            Physics.SyncTransforms();
            InvalidateObjects();
        }
        catch (Exception ex) { _stepFailed = true; Say(Loc.Tr("Neuaufbau fehlgeschlagen: ", "Rebuild failed: ") + ex.Message, 8f); Plugin.Log.LogError(ex); }
        finally { BuildReport.Quiet = false; InvalidateObjects(); }
        // Dependents and unit sync sit outside the try, so they run even after a failed terrain
        // build.
        if (dependents) RebuildDependents(index);
        if (UnitOf(new Sel(ForgeTag.Kind.Terrain, index)) != null) SyncUnits();
    }

    /// <summary>
    /// Rewrites the existing piece's mesh from the decoded raster without rebuilding it. A missing
    /// piece falls back to RebuildTerrain with dependents.
    /// </summary>
    internal static void RefreshTerrainMesh(int index)
    {
        if (!HasMap || index < 0 || index >= Map.Terrain.Count) return;
        GameObject? piece = ObjectOf(new Sel(ForgeTag.Kind.Terrain, index));
        if (piece == null) { RebuildTerrain(index); return; }
        TerrainSpec t = Map.Terrain[index];
        TerrainRaster.ApplyToMesh(t, TerrainRaster.Decode(t), piece);
    }

    internal static void RebuildDependents(int terrainIndex)
    {
        if (!HasMap || terrainIndex < 0 || terrainIndex >= Map.Terrain.Count) return;
        RebuildDependents(Map.Terrain[terrainIndex]);
    }
    internal static void RebuildDependents(TerrainSpec t)
    {
        // Size must hold at least two entries, x cells then z cells.
        if (!HasMap || t == null || t.Size == null || t.Size.Length < 2) return;
        // Half extents come from vertex count minus one times CellSize. For example, Size {33, 17}
        // with CellSize 2 gives hx = 32 and hz = 16.
        float hx = (t.Size[0] - 1) * t.CellSize * 0.5f, hz = (t.Size[1] - 1) * t.CellSize * 0.5f;
        Quaternion rot = Quaternion.Euler(TerrainBuilder.Vec(t.Rot));
        Vector3 o = TerrainBuilder.Vec(t.Origin);
        Bounds footprint = new Bounds(o, Vector3.zero);
        // The four corners are rotated by Rot around Origin, so the axis-aligned footprint also
        // covers rotated terrain.
        foreach (Vector3 corner in new[] { new Vector3(-hx, 0, -hz), new Vector3(hx, 0, -hz), new Vector3(hx, 0, hz), new Vector3(-hx, 0, hz) })
            footprint.Encapsulate(o + rot * corner);
        // Bounds.Expand grows the size, so each side widens by 2 in x and z and by 60 vertically.
        footprint.Expand(new Vector3(4f, 120f, 4f));

        // Bodengebundene Objekte über dem Gelände neu bauen – siehe GroundSnap.Settle
        var neu = new List<int>();
        // Only SnapToGround props are rebuilt, and only those inside the footprint in x/z and
        // within 200 of its vertical range.
        for (int i = 0; i < Map.Props.Count; i++)
        {
            PropSpec p = Map.Props[i];
            if (!p.SnapToGround) continue;
            Vector3 v = TerrainBuilder.Vec(p.Pos);
            if (v.x < footprint.min.x || v.x > footprint.max.x || v.z < footprint.min.z || v.z > footprint.max.z
                || v.y < footprint.min.y - 200f || v.y > footprint.max.y + 200f) continue;
            RebuildOne(new Sel(ForgeTag.Kind.Prop, i)); neu.Add(i);
        }
        // The rebuilt props are then settled together; SettleSnaps ignores batches of fewer than
        // two.
        SettleSnaps(neu);
        for (int i = 0; i < Map.Scatters.Count; i++)
        {
            ScatterSpec s = Map.Scatters[i];
            Vector3 c = TerrainBuilder.Vec(s.Center);
            // A scatter counts when its rectangle, half size plus 1, overlaps the footprint in
            // x/z. For example, Size {20, 10} gives reach 11 and reachZ 6; height is not tested.
            float reach = s.Size[0] * 0.5f + 1f, reachZ = s.Size[1] * 0.5f + 1f;
            if (c.x + reach < footprint.min.x || c.x - reach > footprint.max.x
                || c.z + reachZ < footprint.min.z || c.z - reachZ > footprint.max.z) continue;
            RebuildOne(new Sel(ForgeTag.Kind.Scatter, i));
        }
    }

    /// <summary>Felsform live am vorhandenen Objekt aktualisieren; gelingt das nicht, neu bauen.</summary>
    internal static void PreviewRock(int index, bool live)
    {
        // Tries an in-place shape update first, and on success only invalidates the lookups.
        if (!HasMap || Map.Rocks == null || index < 0 || index >= Map.Rocks.Count) return;
        var sel = new Sel(ForgeTag.Kind.Rock, index);
        GameObject? placed = ObjectOf(sel);
        BuildReport.Quiet = true;
        try
        {
            if (placed != null && RockBuilder.TryUpdate(Map.Rocks[index], placed, Map, new BuildReport(), live))
            {
                InvalidateObjects();
                return;
            }
        }
        finally { BuildReport.Quiet = false; }
        // Reached when there is no object or TryUpdate returned false. Quiet has already been
        // reset, and RebuildOne sets it itself.
        RebuildOne(sel, live);
    }

    /// <summary>Baut ein einzelnes ausgewähltes Element neu.</summary>
    internal static void RebuildOne(Sel sel, bool live = false)
    {
        // Dispatch: terrain and segments trigger a full Rebuild; a summit reapplies the ending;
        // markers do nothing; natives reapply just that entry. Everything else is rebuilt under
        // the root.
        if (!HasMap) return;
        if (sel.Kind == ForgeTag.Kind.Terrain) { Rebuild(); return; }
        // The summit check comes before the Marker and Segment kind checks.
        if (IsSummit(sel))
        {
            try { EndingPlacer.Apply(Map, Singleton<MapHandler>.Instance); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Editor] Ende: " + ex.Message); }
            SummitMarker.Sync(Map);
            return;
        }
        if (sel.Kind == ForgeTag.Kind.Marker) return;
        if (sel.Kind == ForgeTag.Kind.Segment) { Rebuild(); return; }
        if (sel.Kind == ForgeTag.Kind.Native) { NativeCatalog.ApplyOne(Map, sel.Index); Physics.SyncTransforms(); return; }
        Transform? root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        if (root == null) { Rebuild(); return; }
        BuildReport.Quiet = true;
        try
        {
            // Rocks are updated in place when possible and only their scatters are queued. The
            // return inside the try still runs the finally block.
            GameObject? existing = ObjectOf(sel);
            // Felsen: Form/Größe gehen an das vorhandene Objekt
            if (sel.Kind == ForgeTag.Kind.Rock && Map.Rocks != null && sel.Index < Map.Rocks.Count
                && existing != null && RockBuilder.TryUpdate(Map.Rocks[sel.Index], existing, Map, new BuildReport(), live))
            { QueueRockScatters(Map.Rocks[sel.Index], live); return; }
            if (existing != null) MapBuilder.DestroyPlaced(existing);
            var rep = new BuildReport();
            // NoteSnapBuilt records the index only while a SnapBatch is open.
            if (sel.Kind == ForgeTag.Kind.Prop && sel.Index < Map.Props.Count) { MapBuilder.BuildProp(Map, sel.Index, root, rep); NoteSnapBuilt(sel.Index); }
            else if (sel.Kind == ForgeTag.Kind.Scatter && sel.Index < Map.Scatters.Count)
            {
                var st = MapBuilder.BuildScatter(Map, sel.Index, root, rep);
                Physics.SyncTransforms(); // der Streulauf braucht die frischen Kacheln
                if (st != null) ScatterBuilder.RunSeeded(st.GetComponent<PropSpawner>(), Map.Scatters[sel.Index], null, -1);
                ScatterCache.NoteManualScatter(Map, sel.Index); // Bauplatz verändert – Cache bleibt ehrlich
                Physics.SyncTransforms();
                // The scatter group is rerun from this scatter's layer, after the cache was told
                // the build site changed.
                MapBuilder.RerunScattersAbove(Map, root, Map.Scatters[sel.Index].Group ?? "", Map.Scatters[sel.Index].Layer);
            }
            else if (sel.Kind == ForgeTag.Kind.Hazard && sel.Index < Map.Hazards.Count) MapBuilder.BuildHazard(Map, sel.Index, root, rep);
            else if (sel.Kind == ForgeTag.Kind.Rock && Map.Rocks != null && sel.Index < Map.Rocks.Count) { MapBuilder.BuildRock(Map, sel.Index, root, rep, keepReport: true); QueueRockScatters(Map.Rocks[sel.Index], false, full: true); }
            // An index past its list builds nothing but still reaches this sync and the spawner
            // fill.
            Physics.SyncTransforms();
            ForgeSpawnerFill.FillNew(root);
        }
        catch (Exception ex) { _stepFailed = true; Say(Loc.Tr("Neuaufbau fehlgeschlagen: ", "Rebuild failed: ") + ex.Message, 8f); Plugin.Log.LogError(ex); }
        finally { BuildReport.Quiet = false; InvalidateObjects(); if (!_stepBuilding) Sichtbarkeit.Anwenden(); }
        // The unit sync runs even when the rebuild threw.
        if (UnitOf(sel) != null) SyncUnits();
    }

    /// <summary>Änderungen festhalten und die Auswahl neu bauen – ohne Auswahl oder mit full den ganzen Aufbau.</summary>
    internal static void CommitAndRebuild(bool full = false)
    {
        // Nothing is rebuilt when Commit fails. With full set or an empty selection, everything is
        // rebuilt.
        if (!Commit()) return;
        if (full || Selection.Count == 0) { Rebuild(); return; }
        bool terrainChanged = false;
        var scatters = new List<Sel>();
        // Terrain, props and other kinds are rebuilt inside the snap batch; scatters are collected
        // and rebuilt only after it closes.
        using (EditorSession.SnapBatch())
        {
        var props = new List<Sel>();
        foreach (Sel s in Selection.ToList())
        {
            if (s.Kind == ForgeTag.Kind.Terrain) { RebuildTerrain(s.Index); terrainChanged = true; }
            else if (s.Kind == ForgeTag.Kind.Prop) props.Add(s);
            else if (s.Kind == ForgeTag.Kind.Scatter) scatters.Add(s);
            else RebuildOne(s);
        }
        // More than six props are built by BuildProps in one pass; six or fewer go through
        // RebuildOne one by one.
        if (props.Count > 6)
        {
            BuildProps(props);
        }
        else foreach (Sel s in props) RebuildOne(s);
        }
        foreach (Sel s in scatters) RebuildOne(s);
        // After terrain changes, the sky is refreshed only if the play area outgrew the light
        // volume.
        if (terrainChanged) RefreshSky(true);
    }

    /// <summary>
    /// Raises _snapBatch; while it is above zero, NoteSnapBuilt collects prop indices in
    /// SnapBatchProps.
    /// </summary>
    internal static IDisposable SnapBatch() { _snapBatch++; return new SnapBatchScope(); }
    static void NoteSnapBuilt(int index) { if (_snapBatch > 0) SnapBatchProps.Add(index); }

    static void SettleSnaps(List<int> built)
    {
        // Needs at least two indices and at least one valid SnapToGround prop among them.
        if (!HasMap || built.Count < 2 || !built.Any(i => i < Map.Props.Count && Map.Props[i].SnapToGround)) return;
        Transform? root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
        if (root == null) return;
        // The caller's Quiet value is saved and restored, because this also runs inside rebuilds
        // that already set it.
        bool quiet = BuildReport.Quiet;
        BuildReport.Quiet = true;
        int moved = 0;
        try
        {
            InvalidateObjects();
            var placed = new Dictionary<int, GameObject>();
            foreach (int i in built)
            {
                // Indices past the list and props without an object are skipped; duplicates
                // collapse in the dictionary.
                GameObject? go = i < Map.Props.Count ? ObjectOf(new Sel(ForgeTag.Kind.Prop, i)) : null;
                if (go != null) placed[i] = go;
            }
            moved = GroundSnap.Settle(Map, root, placed, new BuildReport(), false);
        }
        catch (Exception ex) { _stepFailed = true; Plugin.Log.LogError(ex); }
        finally
        {
            BuildReport.Quiet = quiet;
            InvalidateObjects();
            // Visibility is reapplied only when GroundSnap moved something.
            if (moved > 0 && !_stepBuilding) Sichtbarkeit.Anwenden();
        }
        if (moved > 0 && built.Any(i => UnitOf(new Sel(ForgeTag.Kind.Prop, i)) != null)) SyncUnits();
    }

    /// <summary>Offenheit und Lichtvolumen neu rechnen; mit onlyIfOutgrown nur, wenn die Spielfläche über das Volumen hinausgewachsen ist.</summary>
    internal static string? RefreshSky(bool onlyIfOutgrown)
    {
        // Returns the sky-bake notes, or null when nothing was recomputed or the bake threw.
        if (!HasMap) return null;
        if (onlyIfOutgrown)
        {
            Bounds? own = LightVolumeExtender.OwnBoundsOf(Map);
            Bounds? area = LightVolumeExtender.OwnArea;
            // Skips when the map has no own bounds, or when an area exists and contains them. With
            // no area yet, it recomputes.
            if (!own.HasValue || area.HasValue && Inside(own.Value, area.Value)) return null;
        }
        Physics.SyncTransforms();
        ForgeSkyField.Clear();
        string? notes = null;
        try { notes = LightVolumeExtender.BakeSky(Map); }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Offenheit: " + ex.Message); }
        // Apply gets true for a forced refresh and false when called because the area was
        // outgrown.
        try { LightVolumeExtender.Apply(Map, !onlyIfOutgrown); }
        catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Lichtvolumen: " + ex.Message); }
        if (onlyIfOutgrown) Plugin.Log.LogInfo("[Forge/Editor] Spielfläche gewachsen – Offenheit und Lichtvolumen (Nebel) nachgezogen.");
        return notes;
    }

    /// <summary>
    /// Allows a 0.5 tolerance on every face. For example, inner.max.x 100.4 against outer.max.x 100
    /// is inside, while 100.6 is not.
    /// </summary>
    static bool Inside(Bounds inner, Bounds outer)
        => inner.min.x >= outer.min.x - 0.5f && inner.min.y >= outer.min.y - 0.5f && inner.min.z >= outer.min.z - 0.5f
            && inner.max.x <= outer.max.x + 0.5f && inner.max.y <= outer.max.y + 0.5f && inner.max.z <= outer.max.z + 0.5f;

    /// <summary>
    /// Stores one committed (position, yaw) move per segment slot, all zeros without a map, and
    /// clears the membership cache.
    /// </summary>
    internal static void SyncCommittedMoves()
    {
        _committedMoves = Enumerable.Range(0, SegmentPlacer.SlotCount)
            .Select(i => HasMap ? SegmentPlacer.MoveOf(Map, i) : (Vector3.zero, 0f))
            .ToArray();
        _segmentMembers = null;
    }

    /// <summary>
    /// Positions match within 0.001 (squared 1e-6). Yaw is compared via DeltaAngle, so 359.9995 and
    /// 0 count as equal.
    /// </summary>
    static bool SameMove((Vector3 pos, float yaw) a, (Vector3 pos, float yaw) b)
        => (a.pos - b.pos).sqrMagnitude < 0.000001f && Mathf.Abs(Mathf.DeltaAngle(a.yaw, b.yaw)) < 0.001f;

    /// <summary>Alle Gelände-, Objekt-, Streu- und Gefahren-Einträge, die zu einem Segment-Slot gehören (zwischengespeichert).</summary>
    internal static List<Sel> SegmentMembers(int slot)
    {
        // Results are cached per slot until _segmentMembers is reset. The cached list itself is
        // returned, so callers share it.
        if (!HasMap) return new List<Sel>();
        if (_committedMoves == null) SyncCommittedMoves();
        if (_segmentMembers != null && _segmentMembers.TryGetValue(slot, out var cached)) return cached;
        var at = _committedMoves[slot];
        // An entry belongs when its Segment equals the slot. An unassigned entry (negative
        // Segment) belongs only if TakeUnassigned is set, it has three coordinates, and the slot
        // contains it with an 8 margin.
        bool belongs(int segment, float[] pos) => segment == slot
            || (segment < 0 && SegmentPlacer.TakeUnassigned && pos != null && pos.Length >= 3
                && SegmentPlacer.Contains(slot, TerrainBuilder.Vec(pos), at, 8f));

        var result = new List<Sel>();
        for (int i = 0; i < Map.Terrain.Count; i++) if (belongs(Map.Terrain[i].Segment, Map.Terrain[i].Origin)) result.Add(new Sel(ForgeTag.Kind.Terrain, i));
        for (int i = 0; i < Map.Props.Count; i++) if (belongs(Map.Props[i].Segment, Map.Props[i].Pos)) result.Add(new Sel(ForgeTag.Kind.Prop, i));
        for (int i = 0; i < Map.Scatters.Count; i++) if (belongs(Map.Scatters[i].Segment, Map.Scatters[i].Center)) result.Add(new Sel(ForgeTag.Kind.Scatter, i));
        for (int i = 0; i < Map.Hazards.Count; i++) if (belongs(Map.Hazards[i].Segment, Map.Hazards[i].Pos)) result.Add(new Sel(ForgeTag.Kind.Hazard, i));
        (_segmentMembers ??= new())[slot] = result;
        return result;
    }

    /// <summary>Wie viele native Objekte zu diesem Segment-Slot gehören.</summary>
    internal static int SegmentNativeCount(int slot)
        => !HasMap || Map.Natives == null ? 0 : Map.Natives.Count(n => n.Segment == slot);

    /// <summary>
    /// Each component is passed through R.
    /// </summary>
    static float[] Arr(Vector3 v) => new[] { R(v.x), R(v.y), R(v.z) };
    static float[] Yawed(float[] rot, float deltaYaw)
    {
        // The input array is cloned, or replaced by zeros when null or shorter than three, so the
        // caller's rotation is never modified.
        float[] y = rot != null && rot.Length >= 3 ? (float[])rot.Clone() : new float[3];
        // The yaw wraps into 0–360; for example, 350 plus 20 becomes 10.
        y[1] = R(Mathf.Repeat(y[1] + deltaYaw, 360f));
        return y;
    }
}
