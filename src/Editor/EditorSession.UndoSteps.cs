/*
 * Lets the editor undo and redo map edits, and lets it list, create, load and activate maps on
 * disk. Undo and redo keep map states as serialized JSON strings on UndoStack and RedoStack, with
 * `_last` as the most recently recorded state. Step takes a state off one stack and moves `_last`
 * onto the other. It then asks PlanStep for a diff of the current and target JSON and tries
 * ApplyStep for a partial rebuild. If there is no plan, or the partial rebuild fails or throws, it
 * rebuilds the whole map. EndSession clears the history, the selection and the related session
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace LorviNex.Editor;

internal static partial class EditorSession {
    /// <summary>
    /// Undoes when called with (UndoStack, RedoStack) and redoes with the lists swapped. It returns
    /// false only when there is no map or the source list is empty. When it returns true the step
    /// was applied, whether partly or by a full rebuild.
    /// </summary>
    private static bool Step(List<string> from, List<string> to, string message) {
        if (!HasMap || from.Count == 0) {
            // The message is picked by reference comparison, so any list other than UndoStack gets
            // the redo wording.
            Say(from == UndoStack ? Loc.Tr("Nichts mehr rückgängig zu machen.", "Nothing left to undo.") : Loc.Tr("Nichts zu wiederholen.", "Nothing to redo."), 2f, true);
            return false;
        }
        // The live map is serialized before it is replaced, to serve as the diff baseline. The
        // list on the other side gets `_last`, the previously recorded state, not this snapshot.
        string current = Snapshot();
        string target = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        to.Add(_last);
        _last = target;

        var t = Stopwatch.StartNew();
        StepPlan? plan = null;
        // PlanStep sets its out value to null on entry. If parsing throws, `_stepWhy` stays null
        // and the log below falls back to the generic reason.
        try { plan = PlanStep(current, target, out _stepWhy); }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Editor] Verlauf: Vergleich ging nicht, baue alles neu: " + e.Message); }
        // The target becomes the active map before any rebuilding, so both the partial and the
        // full path build from the target state.
        RuntimeGenerator.ActiveMap = JsonConvert.DeserializeObject<PeakMap>(target)!;
        Dirty = true;
        SyncCommittedMoves();

        bool ok = false;
        // Reset here so that ApplyStep only counts as a success if nothing it calls sets
        // `_stepFailed` along the way.
        _stepFailed = false;
        if (plan is not null)
            try { ok = ApplyStep(plan) && !_stepFailed; }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Editor] Verlauf ohne Neuaufbau ging nicht, baue alles neu: " + e.Message); ok = false; }
        // A full rebuild runs when there is no plan, when ApplyStep returned false or threw, or
        // when `_stepFailed` was set. Flows are retraced only on the partial path.
        if (!ok) {
            Rebuild();
        } else if (LorviNex.Build.ForgeFlow.All.Count > 0) {
            try { LorviNex.Build.ForgeFlow.RetraceAll(); } catch (Exception e) { Plugin.Log.LogWarning("[Forge/Editor] Ströme nachrechnen: " + e.Message); }
        }

        // Spawns, ocean and selection are brought in line on both paths, so spawn changes never
        // need a plan flag.
        SyncSpawns();
        LorviNex.Build.ForgeOcean.Sync(Map, MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance));
        PruneSelection();
        t.Stop();
        // The info log is written for every full rebuild and for partial rebuilds slower than 2000
        // ms. Other partial rebuilds go to the trace log only.
        if (!ok || t.ElapsedMilliseconds > 2000)
            Plugin.Log.LogInfo($"[Forge/Editor] Verlauf: {(ok ? "nur Geändertes" : "ganze Karte")} neu gebaut in {t.ElapsedMilliseconds} ms" + (ok ? "." : " – Grund: " + (plan is not null ? "Teilaufbau fehlgeschlagen" : _stepWhy ?? "Vergleich fehlgeschlagen") + "."));
        else
            Plugin.Trace($"[Forge/Editor] Verlauf: nur Geändertes neu gebaut in {t.ElapsedMilliseconds} ms.");
        Say(message, 2f, true);
        return true;
    }

    /// <summary>Vergleicht zwei Stände: was sich einzeln nachbauen lässt (Gelände, Props, Streuungen, Gefahren, Gestein,
    /// Marker, Nebel), oder <c>null</c>, wenn ein Neuaufbau nötig ist oder es nicht lohnt.</summary>
    private static StepPlan? PlanStep(string beforeJson, string afterJson, out string? why) {
        // The comparison strips both JSON trees step by step. Per-entry arrays are taken out, then
        // fields that need no rebuild, then fields handled by flags. Whatever remains must be
        // deep-equal, or the step falls back to a full rebuild.
        why = null;
        var b = JObject.Parse(beforeJson);
        var a = JObject.Parse(afterJson);
        // Five entry arrays, each matched to its tag kind. A missing array is treated as empty.
        var arrays = new[] {
            ("terrain", ForgeTag.Kind.Terrain), ("props", ForgeTag.Kind.Prop), ("scatters", ForgeTag.Kind.Scatter),
            ("hazards", ForgeTag.Kind.Hazard), ("rocks", ForgeTag.Kind.Rock)
        };
        var olds = new Dictionary<ForgeTag.Kind, JArray>();
        var news = new Dictionary<ForgeTag.Kind, JArray>();
        foreach (var (field, kind) in arrays) {
            olds[kind] = b[field] as JArray ?? new JArray();
            news[kind] = a[field] as JArray ?? new JArray();
            // Removing the arrays leaves only the scalar and settings part of the map for the
            // final DeepEquals.
            b.Remove(field);
            a.Remove(field);
        }
        // Metadata changes need no rebuild, so they are ignored.
        foreach (var meta in new[] { "format", "id", "title", "author", "revision", "description", "category", "difficulty", "tags" }) {
            b.Remove(meta);
            a.Remove(meta);
        }
        // DeepEquals treats two missing tokens as equal, so a map without markers or natives on
        // both sides sets no flag.
        var plan = new StepPlan {
            Markers = !JToken.DeepEquals(b["markers"], a["markers"]),
            Natives = !JToken.DeepEquals(b["natives"], a["natives"]),
        };
        // RelativeMarkers records only a change to the markers list itself. The base stageFires
        // and endPoint below can still set Markers without it. ApplyStep redoes the marker
        // placement only when RelativeMarkers is true.
        plan.RelativeMarkers = plan.Markers;
        foreach (var markerField in new[] { "stageFires", "endPoint" }) {
            if (!JToken.DeepEquals(b["base"]?[markerField], a["base"]?[markerField])) plan.Markers = true;
            (b["base"] as JObject)?.Remove(markerField);
            (a["base"] as JObject)?.Remove(markerField);
        }
        // Fog has its own flag and is then dropped from the remaining comparison.
        if (!JToken.DeepEquals(b["base"]?["fog"], a["base"]?["fog"])) plan.Fog = true;
        (b["base"] as JObject)?.Remove("fog");
        (a["base"] as JObject)?.Remove("fog");
        // Spawns, teams, players, startTogether and sky are removed without setting any flag, so
        // changes to them alone never force a rebuild.
        b.Remove("markers"); a.Remove("markers");
        b.Remove("natives"); a.Remove("natives");
        b.Remove("spawns"); a.Remove("spawns");
        foreach (var field in new[] { "teams", "players", "startTogether" }) {
            b.Remove(field);
            a.Remove(field);
        }
        (b["base"] as JObject)?.Remove("startTogether");
        (a["base"] as JObject)?.Remove("startTogether");
        (b["base"] as JObject)?.Remove("sky");
        (a["base"] as JObject)?.Remove("sky");

        // Any other remaining difference means a full rebuild. The reason lists up to six
        // differing top-level keys; for example, a changed base setting other than the removed
        // ones gives "geändert: base".
        if (!JToken.DeepEquals(b, a)) {
            var diff = b.Properties().Select(p => p.Name).Union(a.Properties().Select(p => p.Name))
                .Where(k => !JToken.DeepEquals(b[k], a[k])).SelectMany(k => new[] { k });
            why = "geändert: " + string.Join(", ", diff.Take(6));
            return null;
        }

        // Je Art den gemeinsamen Kopf und das gemeinsame Ende abziehen; bleibt ein gleich langer Block, sind die
        // Einträge einander zugeordnet, sonst wird der Block ausgetauscht.
        if (olds[ForgeTag.Kind.Terrain].Count != news[ForgeTag.Kind.Terrain].Count) { why = "Geländestück kam hinzu oder fiel weg"; return null; }
        // The terrain check above guarantees equal terrain lengths. Trimming head and tail then
        // always leaves equal counts, so terrain always takes the pairing branch.
        foreach (var (_, kind) in arrays) {
            var oldArr = olds[kind];
            var newArr = news[kind];
            // Entries are compared as compact JSON strings.
            var oldLines = oldArr.Select(t => t.ToString(Formatting.None)).ToArray();
            var newLines = newArr.Select(t => t.ToString(Formatting.None)).ToArray();
            int head = 0;
            while (head < oldLines.Length && head < newLines.Length && oldLines[head] == newLines[head]) head++;
            int tail = 0;
            // Tail matching is bounded by length minus head, so head and tail never overlap.
            // Example: old [A,B,C,D] and new [A,X,D] give head 1, tail 1, oldCount 2 and newCount
            // 1.
            while (tail < oldLines.Length - head && tail < newLines.Length - head
                && oldLines[oldLines.Length - 1 - tail] == newLines[newLines.Length - 1 - tail]) tail++;
            int oldCount = oldLines.Length - head - tail;
            int newCount = newLines.Length - head - tail;
            // With equal counts, old and new entries at the same index are paired, and only the
            // changed ones are handled.
            if (oldCount == newCount) {
                for (int k = head; k < head + oldCount; k++) {
                    if (oldLines[k] == newLines[k]) continue;
                    // A terrain piece that changed only in its heights goes into HeightsOnly,
                    // keyed by index and holding the old spec, instead of a full terrain rebuild.
                    if (kind == ForgeTag.Kind.Terrain && OnlyHeightsDiffer(olds[kind][k], news[kind][k])) {
                        plan.HeightsOnly[k] = olds[kind][k].ToObject<TerrainSpec>()!;
                    } else {
                        plan.Build.Add(new Sel(kind, k));
                        MarkTargetsDirty(kind, olds[kind][k]);
                        MarkTargetsDirty(kind, news[kind][k]);
                        // The old terrain spec is kept so that ApplyStep can rebuild what depended
                        // on the piece before the change.
                        if (kind == ForgeTag.Kind.Terrain) plan.OldTerrain.Add(olds[kind][k].ToObject<TerrainSpec>()!);
                    }
                }
                continue;
            }
            // Blocks of different length become a splice: the old block is dropped and every entry
            // of the new block, indexed by its new position, is built. In the example above that
            // is (kind, 1, 2, 1), which builds index 1.
            plan.Splices.Add((kind, head, oldCount, newCount));
            for (int k = head; k < head + oldCount; k++) MarkTargetsDirty(kind, olds[kind][k]);
            for (int k = head; k < head + newCount; k++) {
                plan.Build.Add(new Sel(kind, k));
                MarkTargetsDirty(kind, news[kind][k]);
            }
        }

        // Zu viel auf einmal: dann die ganze Karte neu bauen.
        if (plan.Build.Count(x => x.Kind == ForgeTag.Kind.Scatter) > 30
            || plan.Build.Count > 300 || plan.OldTerrain.Count > 8) {
            // More than 30 scatters, more than 300 entries or more than 8 old terrain pieces make
            // the partial rebuild not worth it.
            why = $"zu viel auf einmal ({plan.Build.Count} Einträge)";
            return null;
        }
        return plan;
    }

    /// <summary>Unterscheiden sich zwei Geländestücke nur in ihren Höhen ("heights")?</summary>
    private static bool OnlyHeightsDiffer(JToken before, JToken after) {
        // Entries that are not JSON objects count as more than a height change.
        if (before is not JObject oldObj || after is not JObject newObj) return false;
        // Clones are used because the original tokens are later converted with ToObject for the
        // plan, and removing "heights" from them would corrupt that.
        var oldCopy = (JObject)oldObj.DeepClone();
        var newCopy = (JObject)newObj.DeepClone();
        oldCopy.Remove("heights");
        newCopy.Remove("heights");
        return JToken.DeepEquals(oldCopy, newCopy);
    }

    /// <summary>
    /// The order matters. Splices renumber tags and the selection first, so the indices in Build
    /// match the new arrays. Terrain is rebuilt before the props, hazards and rocks that may stand
    /// on it. Markers, natives, fog, sky and lighting follow. Returning false triggers a full
    /// rebuild in Step.
    /// </summary>
    private static bool ApplyStep(StepPlan plan) {
        var root = MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance);
        if (root == null) return false;
        // The flag is set for the whole partial rebuild and cleared in the finally block even if
        // something throws.
        _stepBuilding = true;
        try {
            Sichtbarkeit.KurzZeigen();
            // Each kind has at most one splice, so splices of different kinds do not affect each
            // other's indices. Example: (Prop, 3, 2, 5) destroys the objects tagged 3 and 4 and
            // shifts tags from 5 on by +3. A selected prop 4 is removed and a selected prop 7
            // becomes 10.
            foreach (var (kind, head, oldCount, newCount) in plan.Splices) {
                StepDestroyTags(root, kind, head, oldCount);
                // Renumbering runs from the highest index down, covering the removed block.
                for (int i = head + oldCount - 1; i >= head; i--) Sichtbarkeit.Umnummerieren(kind, i);
                StepShiftTags(root, kind, head + oldCount, newCount - oldCount);
                Sichtbarkeit.Einfuegen(kind, head, newCount);
                for (int i = Selection.Count - 1; i >= 0; i--) {
                    var s = Selection[i];
                    if (s.Kind != kind || s.Index < head) continue;
                    if (s.Index < head + oldCount) Selection.RemoveAt(i);
                    else Selection[i] = new Sel(kind, s.Index + newCount - oldCount);
                }
            }
            // Called after tags were destroyed and renumbered, before any lookups by index during
            // the rebuild.
            InvalidateObjects();
            using (SnapBatch()) {
                foreach (var kv in plan.HeightsOnly) {
                    // If the stored index is past the current terrain count, or ApplyHeights
                    // reports failure, the piece is rebuilt in full, together with everything that
                    // depended on its old shape.
                    if (kv.Key >= Map.Terrain.Count || !TerrainResnap.ApplyHeights(kv.Value, Map.Terrain[kv.Key], ObjectOf(new Sel(ForgeTag.Kind.Terrain, kv.Key)))) {
                        RebuildTerrain(kv.Key, dependents: true);
                        RebuildDependents(kv.Value);
                    }
                }
                foreach (var s in plan.Build.Where(x => x.Kind == ForgeTag.Kind.Terrain)) RebuildTerrain(s.Index, dependents: true);
                foreach (var t in plan.OldTerrain) RebuildDependents(t);
                foreach (var s in plan.Build.Where(x => x.Kind == ForgeTag.Kind.Prop || x.Kind == ForgeTag.Kind.Hazard || x.Kind == ForgeTag.Kind.Rock))
                    RebuildOne(s, live: false);
            }
            // Scatters are rebuilt after the snap batch has closed, once terrain and objects are
            // in place.
            foreach (var s in plan.Build.Where(x => x.Kind == ForgeTag.Kind.Scatter)) RebuildOne(s, live: false);
            // Each kind is rerun once, starting from its lowest recorded index.
            foreach (var g in plan.Rerun.GroupBy(x => x.Item1))
                RerunGroup(g.Key, g.Min(x => x.Item2));
            if (plan.Markers) {
                // Only a changed markers list restores the original markers and reapplies fog
                // placement, overrides and weather stripping. Stage fires, the ending and the
                // summit marker are redone for any marker change.
                if (plan.RelativeMarkers) {
                    RestoreMarkerOriginals();
                    SegmentPlacer.ApplyFogPlacement(Map);
                    MarkerOverrides.Apply(Map.Markers, new BuildReport());
                    NativeStripper.StripWeather(Map, null);
                }
                StageFires.Apply(Map, null, build: false);
                try { LorviNex.Build.EndingPlacer.Apply(Map, Zorro.Core.Singleton<MapHandler>.Instance); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Editor] Ende: {e.Message}"); }
                SummitMarker.Sync(Map);
            }
            if (plan.Natives) NativeCatalog.ApplyInEditor(Map);
            if (plan.Fog) SegmentPlacer.ApplyFogSettings(Map);
            // Terrain changes clear the sky field and rebake sky openness and light volumes. A
            // heights-only step just refreshes the sky.
            if (plan.OldTerrain.Count > 0 || plan.Splices.Any(s => s.Item1 == ForgeTag.Kind.Terrain)) {
                Physics.SyncTransforms();
                ForgeSkyField.Clear();
                try { LightVolumeExtender.BakeSky(Map); } catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Offenheit: {e.Message}"); }
                try { LightVolumeExtender.Apply(Map, refreshLongExposure: false); }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge] Lichtvolumen: {e.Message}"); }
            } else if (plan.HeightsOnly.Count > 0) {
                // eingesenkte Flächen: der Himmel muss sich auf sie einstellen
                Physics.SyncTransforms();
                RefreshSky(onlyIfOutgrown: false);
            }
            // Units are synced only when terrain or props were built or spliced.
            if (plan.Build.Any(x => x.Kind == ForgeTag.Kind.Terrain || x.Kind == ForgeTag.Kind.Prop)
                || plan.Splices.Any(s => s.Item1 == ForgeTag.Kind.Terrain || s.Item1 == ForgeTag.Kind.Prop))
                SyncUnits();
            Physics.SyncTransforms();
            return true;
        } finally {
            _stepBuilding = false;
            InvalidateObjects();
            Sichtbarkeit.Anwenden();
        }
    }

    /// <summary>Räumt die platzierten Objekte der Einträge <paramref name="from"/> bis <paramref name="from"/>+<paramref name="count"/>-1 einer Art ab.</summary>
    private static void StepDestroyTags(Component root, ForgeTag.Kind kind, int from, int count) {
        // Includes inactive children. The range from `from` to `from` plus count is half-open, and
        // a count of zero or less does nothing.
        if (count <= 0) return;
        foreach (var t in root.GetComponentsInChildren<ForgeTag>(true))
            if (t != null && t.kind == kind && t.index >= from && t.index < from + count) MapBuilder.DestroyPlaced(t.gameObject);
    }

    /// <summary>Was hinter einem eingeschobenen oder entfernten Stück hängt, rückt in der Nummerierung nach.</summary>
    private static void StepShiftTags(Component root, ForgeTag.Kind kind, int from, int delta) {
        // Delta is negative when a block shrank. Tags below `from` keep their index.
        if (delta == 0) return;
        foreach (var t in root.GetComponentsInChildren<ForgeTag>(true))
            if (t != null && t.kind == kind && t.index >= from) t.index += delta;
    }

    /// <summary>Die Änderungen verwerfen: die Karte wieder vom Datenträger lesen und die Sitzung beenden.</summary>
    internal static void DiscardChanges() {
        // Autosave runs while the session still holds the edited map. If the disk copy cannot be
        // loaded, the edited map stays active, but the session ends anyway.
        Autosave();
        Dirty = false;
        if (HasMap && MapLoader.TryLoad(MapDir, out var disk, out _)) RuntimeGenerator.ActiveMap = disk;
        EndSession();
    }

    /// <summary>
    /// With `_last` emptied, the next recorded state starts a fresh history.
    /// </summary>
    internal static void EndSession() {
        UndoStack.Clear();
        RedoStack.Clear();
        _last = "";
        Dirty = false;
        Selection.Clear();
        ActiveGroup = "";
        ActiveEbene = 0;
        BootStripMode = null;
        Sichtbarkeit.Vergessen();
        InvalidateObjects();
    }

    /// <summary>
    /// Drops selections whose index no longer exists after a step. When Rocks is null its count is
    /// taken as 0, so every rock selection is dropped.
    /// </summary>
    private static void PruneSelection() {
        Selection.RemoveAll(s => s.Kind == ForgeTag.Kind.Terrain && s.Index >= Map.Terrain.Count
            || s.Kind == ForgeTag.Kind.Prop && s.Index >= Map.Props.Count
            || s.Kind == ForgeTag.Kind.Scatter && s.Index >= Map.Scatters.Count
            || s.Kind == ForgeTag.Kind.Hazard && s.Index >= Map.Hazards.Count
            || s.Kind == ForgeTag.Kind.Rock && s.Index >= (Map.Rocks?.Count ?? 0)
            || s.Kind == ForgeTag.Kind.Native && s.Index >= NativeCatalog.Count
            || s.Kind == ForgeTag.Kind.Segment && s.Index >= SegmentFocus.Count);
    }

    // ---------- Karten mappen ----------

    private static string Snapshot() => HasMap ? JsonConvert.SerializeObject(Map) : "";

    /// <summary>Der Kartenordner, in dem der Editor Karten sucht und anlegt.</summary>
    internal static string MapsRoot() {
        // A configured path is used only if it is an existing directory that has no map.json of
        // its own, that is, a folder of maps rather than a single map. Otherwise the root is taken
        // from the current map folder, and failing that, the default maps folder is used.
        var hint = Plugin.MapFile.Value;
        if (!string.IsNullOrWhiteSpace(hint) && Directory.Exists(hint) && !File.Exists(Path.Combine(hint, "map.json"))) return hint;
        if (!string.IsNullOrWhiteSpace(MapDir)) {
            // Trailing separators are trimmed first, so "maps/foo/" yields "maps" and not
            // "maps/foo".
            string? parent = Path.GetDirectoryName(MapDir.TrimEnd('\\', '/'));
            // When the current map sits inside a "_net" or "_exp" folder or a mod root, the folder
            // one level above that is used as the maps root.
            if (parent is not null && (string.Equals(Path.GetFileName(parent), "_net", StringComparison.OrdinalIgnoreCase) || string.Equals(Path.GetFileName(parent), Expedition.ExpeditionComposer.ComposedRoot, StringComparison.OrdinalIgnoreCase) || Online.ModInspect.IsModRoot(parent)))
                return Path.GetDirectoryName(parent) ?? parent;
            // Without a parent, as at a drive root, this returns null despite the declared type.
            return parent!;
        }
        return DataPaths.Maps;
    }

    /// <summary>Alle Karten unter dem Kartenordner, mit Kartentitel.</summary>
    internal static List<(string Id, string Title)> ListMaps() {
        var list = new List<(string Id, string Title)>();
        try {
            // Only subfolders that contain a map.json are listed, sorted by path. A title that
            // cannot be read is left empty. A failure while listing shows a message and returns
            // what has been collected so far.
            foreach (var d in Directory.GetDirectories(MapsRoot()).OrderBy(d => d)) {
                string file = Path.Combine(d, "map.json");
                if (!File.Exists(file)) continue;
                string title = "";
                try { title = MapTitle(file); } catch { }
                list.Add((Path.GetFileName(d), title));
            }
        } catch (Exception e) { Say(Loc.Tr("Kartenordner nicht lesbar: ", "Can't read the maps folder: ") + e.Message, 6f, true); }
        return list;
    }

    /// <summary>Der Kartentitel aus "map.json", gemerkt nach Zeitstempel und Größe (siehe MapTitles).</summary>
    private static string MapTitle(string file) {
        // The cached title is valid while both the last write time and the file size match. Any
        // other change rereads and reparses the file.
        var info = new FileInfo(file);
        DateTime stamp = info.LastWriteTimeUtc; long size = info.Length;
        if (MapTitles.TryGetValue(file, out var hit) && hit.Item1 == stamp && hit.Item2 == size) return hit.Item3;
        string title = JsonConvert.DeserializeObject<PeakMap>(File.ReadAllText(file))?.Title ?? "";
        MapTitles[file] = (stamp, size, title);
        return title;
    }

    /// <summary>Legt einen frischen Kartenordner "ingame_&lt;Uhrzeit&gt;" an und liefert den vergebenen Ordnernamen und den vollen Pfad.</summary>
    internal static string CreateNewMapDir(out string dir) {
        // The folder name comes from the local time. On a clash with a folder or file, _2, _3 and
        // so on are appended until the name is free.
        string root = MapsRoot(), name = "ingame_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), id = name;
        for (int i = 2; Directory.Exists(Path.Combine(root, id)) || File.Exists(Path.Combine(root, id)); i++) id = name + "_" + i;
        dir = Path.Combine(root, id);
        Directory.CreateDirectory(dir);
        return id;
    }

    /// <summary>Anzeigename für neue Karten: der Photon-<c>NickName</c>, sonst der Steam-Name.</summary>
    internal static string NewMapAuthor() {
        // Exceptions from either source are swallowed, and the result is an empty string when
        // neither gives a name.
        try { var n = Photon.Pun.PhotonNetwork.NickName; if (!string.IsNullOrWhiteSpace(n)) return n.Trim(); } catch { }
        try { var n = Steamworks.SteamFriends.GetPersonaName(); if (!string.IsNullOrWhiteSpace(n)) return n.Trim(); } catch { }
        return "";
    }
    internal static string NewMapTitle() => Loc.Tr("Neue Karte", "New map");

    internal static void NewMap() {
        string id = CreateNewMapDir(out string dir);
        // The new map takes the island-strip mode the game was started with, or "none". It is
        // marked dirty because nothing has been saved yet.
        RuntimeGenerator.ActiveMap = new PeakMap { Id = id, Title = NewMapTitle(), Author = NewMapAuthor(), Base = { StripNative = BootStripMode ?? "none" } };
        RuntimeGenerator.ActiveMapDir = dir;
        ClearSelection();
        ResetHistory();
        Dirty = true;
        SetActive(id);
        Rebuild();
        Say(Loc.Tr($"Neue Karte „{id}“ angelegt. Strg+S speichert; sie ist ab jetzt die aktive Karte.", $"New map “{id}” created. Ctrl+S saves; it is now the active map."), 6f, true);
    }

    internal static void LoadMap(string id) {
        string dir = Path.Combine(MapsRoot(), id);
        // At most the first two load errors are shown.
        if (!MapLoader.TryLoad(dir, out var map, out var errors)) {
            string why = string.Join("; ", errors.Take(2));
            Say(Loc.Tr($"„{id}“ lässt sich nicht laden: {why}", $"Can't load “{id}”: {why}"), 8f, true);
            return;
        }
        RuntimeGenerator.ActiveMap = map;
        RuntimeGenerator.ActiveMapDir = dir;
        // A failure to load custom assets is logged, but loading continues.
        try { AssetLibrary.LoadAll(dir); PrefabCatalog.RegisterAssets(); }
        catch (Exception e) { Plugin.Log.LogError("[Forge/Editor] Eigene Assets: " + e); }
        ClearSelection();
        ResetHistory();
        SetActive(id);
        Rebuild();
        // The map's StripNative is compared with the mode loaded at startup. On a mismatch the
        // message warns and stays up for 10 seconds instead of 3.
        string note = map.Base.StripNative != (BootStripMode ?? "none")
            ? Loc.Tr($" Achtung: Karte will Originalinsel „{map.Base.StripNative}“, geladen ist „{BootStripMode}“ – erst nach Neustart korrekt.", $" Note: the map expects the original island “{map.Base.StripNative}”, but “{BootStripMode}” is loaded – it will only be correct after a restart.")
            : "";
        Say(Loc.Tr($"Karte „{id}“ geladen." + note, $"Map “{id}” loaded." + note), note.Length > 0 ? 10f : 3f, true);
    }

    /// <summary>Macht die Karte im Kartenordner zur aktiven (active.txt).</summary>
    private static void SetActive(string id) {
        // Writes the map id into active.txt in the maps root. A write failure is only logged.
        try { File.WriteAllText(Path.Combine(MapsRoot(), "active.txt"), id); }
        catch (Exception e) { Plugin.Log.LogWarning("[Forge/Editor] active.txt: " + e.Message); }
    }
}
