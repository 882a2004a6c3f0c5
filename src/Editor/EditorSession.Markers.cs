/*
 * Pushes edited map data onto live scene objects and keeps the editor's marker list for spawns,
 * biome platforms, campfires, summit, Nadir statue, fog origins, fog walls and weather zones.
 * RefreshMarkers rebuilds Markers from the scene, and AddMarker tags each object so that a click
 * on it resolves to its position in that list. SetMarkerPosition moves the transform at once and
 * records the move in the map, either in a marker-specific store or in the per-type MarkerMove
 * lists reached through ListFor and EnsureMove. The spawn helpers edit Map.Spawns.Points, then
 * call SyncSpawns to rebuild the spawn objects and markers, reselect, and Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peak;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Editor
{
    internal static partial class EditorSession
    {
        /// <summary>
        /// Copies one selection's spec values from the map onto its scene object. Segments take
        /// their own path. Every other kind needs a scene object, Native included, because a null
        /// object returns before the switch. Most cases check the index against their map list and
        /// quietly do nothing when it is out of range.
        /// </summary>
        static void ApplyLive(Sel sel)
        {
            if (sel.Kind == ForgeTag.Kind.Segment) { ApplyLiveSegment(sel.Index); return; }
            GameObject go = ObjectOf(sel);
            if (go == null) return;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Terrain:
                    if (sel.Index >= Map.Terrain.Count) break;
                    go.transform.position = TerrainBuilder.Vec(Map.Terrain[sel.Index].Origin);
                    go.transform.rotation = Quaternion.Euler(TerrainBuilder.Vec(Map.Terrain[sel.Index].Rot));
                    break;
                case ForgeTag.Kind.Prop:
                    if (sel.Index >= Map.Props.Count) break;
                    PropSpec p = Map.Props[sel.Index];
                    go.transform.position = TerrainBuilder.Vec(p.Pos);
                    go.transform.rotation = Quaternion.Euler(TerrainBuilder.Vec(p.Rot));
                    // The scale source is the resolved real prefab when the catalog knows the
                    // prefab name, otherwise null is passed along with the stored scale.
                    go.transform.localScale = PropPlacer.ScaleOf(PrefabCatalog.TryGet(p.Prefab, out GameObject src) ? ItemCatalog.ResolveReal(src) : null, p.Scale);
                    break;
                case ForgeTag.Kind.Scatter:
                    if (sel.Index >= Map.Scatters.Count) break;
                    ScatterSpec s = Map.Scatters[sel.Index];
                    // The object sits back from the centre along the scatter's rotated forward
                    // axis. For example, centre (0,10,0), identity rotation and HeightAboveCenter
                    // 5 give (0,10,-5).
                    go.transform.position = TerrainBuilder.Vec(s.Center) - ScatterBuilder.RotationOf(s) * Vector3.forward * s.HeightAboveCenter;
                    break;
                case ForgeTag.Kind.Marker:
                    if (sel.Index >= Markers.Count) break;
                    go.transform.position = Markers[sel.Index].Position;
                    break;
                case ForgeTag.Kind.Rock:
                    // Unlike the other lists, Rocks may be null, so it is checked first.
                    if (Map.Rocks == null || sel.Index >= Map.Rocks.Count) break;
                    go.transform.position = TerrainBuilder.Vec(Map.Rocks[sel.Index].Pos);
                    break;
                case ForgeTag.Kind.Native:
                    NativeCatalog.ApplyOne(Map, sel.Index);
                    break;
                case ForgeTag.Kind.Hazard:
                    if (sel.Index >= Map.Hazards.Count) break;
                    HazardSpec h = Map.Hazards[sel.Index];
                    go.transform.position = TerrainBuilder.Vec(h.Pos);
                    go.transform.rotation = Quaternion.Euler(TerrainBuilder.Vec(h.Rot));
                    // The wind bounds are re-centred on the new position, so this has to run after
                    // the position is set.
                    foreach (var wind in go.GetComponentsInChildren<WindChillZone>(true))
                        wind.windZoneBounds = new Bounds(go.transform.position, TerrainBuilder.Vec(h.Size));
                    foreach (var fog in go.GetComponentsInChildren<StatusFieldBounds>(true))
                        fog.size = TerrainBuilder.Vec(h.Size);
                    foreach (var z in go.GetComponentsInChildren<ForgeEffectZone>(true))
                    {
                        // Effect zones inside a liquid are skipped here because the liquid loop
                        // below configures them.
                        if (z.GetComponentInParent<ForgeLiquid>() != null) continue;
                        // A null effect list becomes an empty list, so the zone never holds null.
                        z.Effects = h.Effects ?? new List<EffectSpec>();
                        if (h.Type == "zone") HazardBuilder.ApplyZoneShape(z, h);
                        else z.Size = TerrainBuilder.Vec(h.Size);
                    }
                    foreach (var lq in go.GetComponentsInChildren<ForgeLiquid>(true))
                        lq.Configure(h.Type == "lava", h.Liquid, go.transform.position, TerrainBuilder.Vec(h.Size), HazardBuilder.WorldOutline(h));
                    foreach (var flow in go.GetComponentsInChildren<ForgeFlow>(true))
                        flow.ConfigureLive(h.Type == "lavaflow", h);
                    foreach (var ap in go.GetComponentsInChildren<ForgeAirPocket>(true))
                        ap.Radius = Mathf.Max(0.5f, (h.Size != null && h.Size.Length > 0 ? h.Size[0] : 4f) * 0.5f);
                    foreach (var fw in go.GetComponentsInChildren<ForgeFogWall>(true))
                    {
                        fw.SetSize(TerrainBuilder.Vec(h.Size));
                        fw.ActiveIn = h.ActiveIn;
                        // The wall is marked invisible only when Visible compares equal to false.
                        fw.Invisible = h.Visible == false;
                        fw.Refresh();
                    }
                    break;
            }
        }

        // ══════════ Marker (Feuer/Nebel/Wetter) ══════════

        internal static void RefreshMarkers()
        {
            // Was in einem ausgeblendeten Abschnitt liegt, bekommt keinen Marker.
            bool Off(int n) => n >= 0 && SegmentFocus.IsOff(n);

            // The list is rebuilt in a fixed order: spawns, then either the biome platforms or the
            // campfires, summit, statue, fog origins, fog walls and weather. Each marker's
            // position in this list is its selection index, so earlier marker selections may point
            // elsewhere afterwards.
            Markers.Clear();
            int idx = 0;
            // This runs only when the map defines at least one spawn point.
            if (HasMap && (Map.Spawns?.Points?.Count ?? 0) > 0)
            {
                // Sync vor dem Markieren, falls die Anzahl der Punkte nicht passt.
                if (ForgeSpawns.Count != Map.Spawns.Points.Count)
                    ForgeSpawns.Sync(Map);
                for (int i = 0; i < Map.Spawns.Points.Count; i++)
                {
                    var t = ForgeSpawns.PointTransform(i);
                    // A missing transform is skipped, but Index stays i, so marker Index always
                    // equals the spawn point index.
                    if (t == null) continue;
                    // The number is copied per iteration so the label closure keeps its own value.
                    int number = i + 1;
                    AddMarker(ForgeTag.MarkerType.SpawnPoint, i, t, $"Spawn {number}",
                        () => SpawnLabel(number));
                }
            }
            // Biom-Karten haben nur Start- und Zielplattform als Marker.
            if (HasMap && Map.IsBiome)
            {
                var bt = BiomeTemplate.Holder("start");
                if (bt != null) AddMarker(ForgeTag.MarkerType.BiomeStart, 0, bt, "Startplattform", () => Loc.Tr("Startplattform", "Start platform"));
                var be = BiomeTemplate.Holder("end");
                if (be != null) AddMarker(ForgeTag.MarkerType.BiomeEnd, 0, be, "Zielplattform", () => Loc.Tr("Zielplattform", "Goal platform"));
                // Biome maps return here, so the override pass at the end of the method does not
                // run for them.
                return;
            }
            idx = 0;
            // MarkerOverrides.Sorted sets the iteration order, and with it the list indices that
            // stored MarkerMove entries are matched against.
            foreach (Campfire cf in MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsInactive.Include, FindObjectsSortMode.None)))
            {
                // Fires that belong to a stage kit get index -1 and a stage key. Their moves are
                // stored per stage and not in the generic Campfires list.
                StageFires.Kit k = StageFires.All.FirstOrDefault(s => s.Fire == cf);
                if (k != null)
                {
                    int st = k.Slot;
                    AddMarker(ForgeTag.MarkerType.Campfire, -1, cf.transform,
                        "Lagerfeuer " + SegmentFocus.LabelDe(st),
                        () => Loc.Tr("Lagerfeuer " + SegmentFocus.Label(st), "Campfire " + SegmentFocus.Label(st)),
                        stageKey: k.Key);
                    continue;
                }
                int cfSlot = SegmentPlacer.SlotOfTransform(cf.transform);
                // The index is taken before the visibility filter. Hidden campfires and
                // map-content campfires still use up a number, so the indices stay stable when
                // segments are switched on or off.
                int listIdx = idx++;
                if (Off(cfSlot) || MarkerOverrides.IsMapContent(cf.transform)) continue;
                // The clone suffix is removed so the label shows the prefab's base name.
                string baseName = cf.name.Replace("(Clone)", "").Trim();
                AddMarker(ForgeTag.MarkerType.Campfire, listIdx, cf.transform,
                    "Lagerfeuer " + baseName,
                    () => Loc.Tr("Lagerfeuer ", "Campfire ") + baseName + (cfSlot >= 0 ? " · " + SegmentFocus.Label(cfSlot) : ""));
            }
            // The label closure reads the map each time it is evaluated. It shows "Summit (goal)"
            // unless an end segment is set without an explicit end point, in which case it shows
            // "Goal".
            var sm = SummitMarker.Ensure(Map);
            if (sm != null)
                AddMarker(ForgeTag.MarkerType.Summit, 0, sm, "Gipfel (Ziel)",
                    () => Map?.Base == null || Map.Base.EndSegment < 0 || Map.Base.EndPoint != null
                        ? Loc.Tr("Gipfel (Ziel)", "Summit (goal)")
                        : Loc.Tr("Ziel", "Goal"));
            // Die Amulett-Statue – nur, solange die Karte ein Ende gewählt hat, das sie braucht.
            if (EndingPlacer.GemsActive(Map) && NadirStatue.Transform != null)
                AddMarker(ForgeTag.MarkerType.NadirStatue, 0, NadirStatue.Transform, "Amulett-Statue (Nadir)",
                    () => Loc.Tr("Amulett-Statue (Nadir)", "Amulet statue (Nadir)"));
            // Fog origins use their own counter from zero, with the same
            // take-the-index-then-filter rule as campfires.
            idx = 0;
            foreach (FogSphereOrigin fs in MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<FogSphereOrigin>(FindObjectsInactive.Include, FindObjectsSortMode.None)))
            {
                int foSlot = SegmentPlacer.FogSlotOf(fs.transform);
                int listIdx = idx++;
                if (Off(foSlot)) continue;
                string foName = fs.name;
                AddMarker(ForgeTag.MarkerType.FogOrigin, listIdx, fs.transform,
                    "Nebelursprung " + foName,
                    () => Loc.Tr("Nebelursprung ", "Fog origin ") + (foSlot >= 0 ? SegmentFocus.Label(foSlot) : foName));
            }
            idx = 0;
            foreach (Transform o in MarkerOverrides.FogWalls())
            {
                // A wall without a parent gets slot -1 and is never hidden by segment focus.
                int wallSlot = o.parent != null ? SegmentPlacer.FogSlotOf(o.parent) : -1;
                int listIdx = idx++;
                if (o.parent != null && Off(wallSlot)) continue;
                string parent = o.parent != null ? o.parent.name : "?";
                // A name containing "Prev" marks the wall that leads back. All other walls are
                // labelled as leading ahead.
                bool back = o.name.Contains("Prev");
                AddMarker(ForgeTag.MarkerType.FogWall, listIdx, o,
                    "Nebelwand " + parent + " " + (back ? "← zurück" : "→ weiter"),
                    () =>
                    {
                        string where = wallSlot >= 0 ? SegmentFocus.Label(wallSlot) : parent;
                        return back
                            ? Loc.Tr("Nebelwand " + where + " ← zurück", "Fog wall " + where + " ← back")
                            : Loc.Tr("Nebelwand " + where + " → weiter", "Fog wall " + where + " → ahead");
                    });
            }
            idx = 0;
            foreach (Transform o in MarkerOverrides.Weather())
            {
                int listIdx = idx++;
                // For weather the index is taken first as well, so weather stripped by the map
                // below still uses up its number.
                int slot = SegmentPlacer.SlotOfTransform(o);
                if (Off(slot)) continue;
                if (HasMap && NativeStripper.WeatherStripped(Map, o, MapHandler.Instance)) continue;
                // The zone is remembered before its marker exists, so a later RecenterZone has
                // data for it.
                MarkerOverrides.RememberZone(o);
                string kind = MarkerOverrides.WeatherKind(o);
                string fallback = o.name;
                AddMarker(ForgeTag.MarkerType.Weather, listIdx, o,
                    kind + " " + (slot >= 0 ? SegmentFocus.LabelDe(slot) : fallback),
                    () => CmWeatherKind(kind) + " " + (slot >= 0 ? SegmentFocus.Label(slot) : fallback));
            }
            // This pass flags which markers already differ from the game's own placement.
            if (HasMap)
                foreach (MarkerRef m in Markers)
                {
                    // Spawn points always count as overridden because their positions live in the
                    // map itself.
                    if (m.Type == ForgeTag.MarkerType.SpawnPoint) { m.Overridden = true; continue; }
                    // Punkte mit eigenem Platz haften einzeln, nicht in der generischen Liste.
                    if (m.OwnPlace) { m.Overridden = StageOverridden(m); continue; }
                    // A generic marker is overridden when its type's list holds an entry with the
                    // same Index.
                    if (ListFor(m.Type).FirstOrDefault(x => x.Index == m.Index) != null) m.Overridden = true;
                }
        }
        /// <summary>
        /// Biome platforms never report an override. The summit needs an end point with at least
        /// three components, the statue needs a statue spec, and stage fires need a spec under
        /// their stage key.
        /// </summary>
        static bool StageOverridden(MarkerRef m)
        {
            if (!HasMap) return false;
            if (m.IsBiomePlatform) return false;
            if (m.IsSummit) return Map.Base.EndPoint != null && Map.Base.EndPoint.Length >= 3;
            if (m.IsNadirStatue) return Map.Base.Nadir?.Statue != null;
            return StageFires.SpecOf(Map, m.StageKey) != null;
        }
        /// <summary>
        /// The marker's slot is the list count before adding, and the same value is attached to the
        /// object's ForgeTag. Selecting the object therefore yields Sel(Marker, at).
        /// </summary>
        static void AddMarker(ForgeTag.MarkerType type, int index, Transform t, string labelDe, Func<string> label, string stageKey = null)
        {
            int at = Markers.Count;
            // The object's original placement is recorded before any move can change it.
            MarkerOverrides.RememberOriginal(t);
            var marker = new MarkerRef { Type = type, Index = index, Transform = t, CmMakeLabel = label, LabelDe = labelDe, StageKey = stageKey };
            // The discard makes the Label getter run once, at creation time.
            _ = marker.Label;
            Markers.Add(marker);
            ForgeTag.Attach(t.gameObject, ForgeTag.Kind.Marker, at, type);
        }
        /// <summary>
        /// Known German weather kinds are translated to English only when English is active.
        /// Unknown kinds pass through unchanged.
        /// </summary>
        internal static string CmWeatherKind(string kind)
        {
            if (!Loc.En) return kind;
            switch (kind)
            {
                case "Regensturm": return "Rainstorm";
                case "Schneesturm": return "Snowstorm";
                case "Windsturm": return "Windstorm";
                case "Tornados": return "Tornadoes";
                case "Eruptionen": return "Eruptions";
                case "Sonderwetter": return "Special weather";
                case "Wetter": return "Weather";
                default: return kind;
            }
        }
        /// <summary>
        /// The MarkerSpec and each list are created on first use, so the result is never null. Any
        /// type not named in the switch, FogOrigin included, uses the FogOrigins list.
        /// </summary>
        static List<MarkerMove> ListFor(ForgeTag.MarkerType type)
        {
            if (Map.Markers == null) Map.Markers = new MarkerSpec();
            switch (type)
            {
                case ForgeTag.MarkerType.SpawnPoint: return Map.Markers.SpawnPoints ?? (Map.Markers.SpawnPoints = new List<MarkerMove>());
                case ForgeTag.MarkerType.Campfire: return Map.Markers.Campfires ?? (Map.Markers.Campfires = new List<MarkerMove>());
                case ForgeTag.MarkerType.FogWall: return Map.Markers.FogWalls ?? (Map.Markers.FogWalls = new List<MarkerMove>());
                case ForgeTag.MarkerType.Weather: return Map.Markers.Weather ?? (Map.Markers.Weather = new List<MarkerMove>());
                default: return Map.Markers.FogOrigins ?? (Map.Markers.FogOrigins = new List<MarkerMove>());
            }
        }
        /// <summary>
        /// Finds the entry matching this marker's Index, or creates one seeded with the current
        /// position. Because it looks the entry up first, repeated moves never add a duplicate.
        /// </summary>
        static MarkerMove EnsureMove(int listIndex)
        {
            MarkerRef m = Markers[listIndex];
            var list = ListFor(m.Type);
            MarkerMove move = list.FirstOrDefault(x => x.Index == m.Index);
            if (move == null) { move = new MarkerMove { Index = m.Index, Pos = Arr(m.Position) }; list.Add(move); }
            m.Overridden = true;
            return move;
        }
        /// <summary>
        /// Dispatches on the marker's kind. Each special kind stores its new place in its own spec
        /// and returns. Generic markers go through the MarkerMove lists.
        /// </summary>
        static void SetMarkerPosition(int listIndex, Vector3 position)
        {
            MarkerRef m = Markers[listIndex];
            if (m.IsBiomePlatform)
            {
                // Only the moved platform's position is passed. The other position is null.
                bool isStart = m.Type == ForgeTag.MarkerType.BiomeStart;
                SetBiomePlatforms(isStart ? position : (Vector3?)null,
                                  isStart ? (Vector3?)null : position, false);
                return;
            }
            if (m.IsStageFire)
            {
                // Auf Planeten dreht das Feuer mit der Schwerkraft am neuen Platz.
                Vector3? rotation = null;
                if (m.Transform != null && ForgeEffectZone.HasPlanets)
                {
                    // If gravity at the new spot differs from gravity at the old spot, the fire's
                    // current rotation is turned by the rotation that maps the old gravity
                    // direction onto the new one.
                    Vector3 gravityFrom = ForgeUp.GravityAt(m.Transform.position);
                    Vector3 gravityTo = ForgeUp.GravityAt(position);
                    if (gravityFrom != gravityTo)
                        rotation = (Quaternion.FromToRotation(gravityFrom, gravityTo) * m.Transform.rotation).eulerAngles;
                }
                StageFires.SetPlace(Map, m.StageKey, position, rotation);
                m.Overridden = true;
                return;
            }
            if (m.IsSummit)
            {
                SummitMarker.Set(Map, position);
                m.Overridden = true;
                return;
            }
            if (m.IsNadirStatue)
            {
                // The statue keeps its current yaw, or 0 when it has no transform.
                NadirStatue.Place(Map, position, m.Transform != null ? m.Transform.eulerAngles.y : 0f);
                m.Overridden = true;
                return;
            }
            if (m.Type == ForgeTag.MarkerType.SpawnPoint)
            {
                // Keine List<MarkerMove>: die Spawns liegen an der Karte selbst.
                if (m.Transform != null) m.Transform.position = position; // sofort
                // The spec is updated only when the marker's Index maps to an existing point.
                SpawnPointSpec spawn = SpawnSpecOf(m);
                if (spawn != null) spawn.Pos = Arr(position);
                return;
            }
            // Die Nebelwände hängen am Ursprung – sie behalten ihren Platz, wenn er verschoben wird.
            List<(int wall, Vector3 old)> wallShifts = null;
            // Walls are children of their origin, so moving the origin would carry them along.
            // Their world positions are captured here, before the move.
            if (m.Type == ForgeTag.MarkerType.FogOrigin && m.Transform != null)
            {
                wallShifts = new List<(int wall, Vector3 old)>();
                for (int j = 0; j < Markers.Count; j++)
                    if (Markers[j].Type == ForgeTag.MarkerType.FogWall && Markers[j].Transform != null
                        && Markers[j].Transform.parent == m.Transform)
                        wallShifts.Add((j, Markers[j].Transform.position));
            }
            // The transform moves first, so the scene reacts at once.
            if (m.Transform != null) m.Transform.position = position; // sofort, der Sync zieht nach
            if (m.Transform != null && m.Type == ForgeTag.MarkerType.Weather)
                MarkerOverrides.RecenterZone(m.Transform);
            // EnsureMove may seed the entry with the old position; the next line then overwrites
            // it with the new one.
            MarkerMove move = EnsureMove(listIndex);
            move.Pos = Arr(position);
            if (wallShifts != null)
                foreach ((int wi, Vector3 old) in wallShifts)
                {
                    MarkerRef w = Markers[wi];
                    // Each wall is put back at its captured world position and stored as an
                    // override, so it stays where it was.
                    w.Transform.position = old;
                    EnsureMove(wi).Pos = Arr(old);
                    w.Overridden = true;
                }
        }
        // ══════════ Spawnpunkte ══════════

        internal static bool IsSpawn(Sel sel) => sel.Kind == ForgeTag.Kind.Marker
            && sel.Index < Markers.Count && Markers[sel.Index].Type == ForgeTag.MarkerType.SpawnPoint;
        /// <summary>
        /// Returns null for non-spawn markers and for any Index outside the current point list.
        /// </summary>
        static LorviNex.Format.SpawnPointSpec SpawnSpecOf(MarkerRef m) =>
            HasMap && m != null && m.Type == ForgeTag.MarkerType.SpawnPoint && m.Index >= 0
            && m.Index < (Map.Spawns?.Points?.Count ?? 0) ? Map.Spawns.Points[m.Index] : null;
        /// <summary>
        /// The mode defaults to "order" when there is no map or no mode. In "together" mode only
        /// spawn 1 is used and the others are labelled unused.
        /// </summary>
        internal static string SpawnLabel(int number)
        {
            switch (HasMap ? Map.Spawns?.Mode ?? "order" : "order")
            {
                case "random": return Loc.Tr($"Spawn {number}", $"Spawn {number}");
                case "together": return number == 1 ? Loc.Tr("Spawn 1 · alle Spieler", "Spawn 1 · all players")
                                                    : Loc.Tr($"Spawn {number} · ungenutzt", $"Spawn {number} · unused");
                default: return Loc.Tr($"Spawn {number} · Spieler {number}", $"Spawn {number} · player {number}");
            }
        }
        /// <summary>
        /// The spawn objects must be synced before the markers are rebuilt, because the markers
        /// read the spawn transforms.
        /// </summary>
        internal static void SyncSpawns()
        {
            if (!HasMap) return;
            ForgeSpawns.Sync(Map);
            RefreshMarkers();
        }
        /// <summary>
        /// The index is a position in Markers. It matches spawn point indices because spawns are
        /// added first, provided no spawn transform was skipped.
        /// </summary>
        static void SelectSpawn(int index)
        {
            ClearSelection();
            if (index >= 0 && index < Markers.Count && Markers[index].Type == ForgeTag.MarkerType.SpawnPoint)
                Selection.Add(new Sel(ForgeTag.Kind.Marker, index));
        }
        /// <summary>
        /// The yaw is wrapped into the range 0 to 360, so -90 becomes 270. The new point is
        /// selected as the last spawn.
        /// </summary>
        internal static void AddSpawn(Vector3 position, float yaw)
        {
            if (!HasMap) return;
            if (Map.Spawns == null) Map.Spawns = new SpawnSpec();
            Map.Spawns.Points.Add(new SpawnPointSpec { Pos = Arr(position), Yaw = R(Mathf.Repeat(yaw, 360f)) });
            SyncSpawns();
            SelectSpawn(Map.Spawns.Points.Count - 1);
            Commit();
            Say(Loc.Tr($"Spawn {Map.Spawns.Points.Count} angelegt – mit 2 verschieben, R dreht die Blickrichtung.",
                        $"Spawn {Map.Spawns.Points.Count} added – press 2 to move it, R turns its facing."));
        }
        /// <summary>
        /// Replaces the map's spawn list with the game's own spawn points, keyed by each point's
        /// index. It returns how many points were taken.
        /// </summary>
        internal static int AdoptGameSpawns()
        {
            if (!HasMap) return 0;
            var found = new Dictionary<int, SpawnPoint>();
            foreach (SpawnPoint p in MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None)))
            {
                // Points under LorviNex_Spawns are skipped so the editor never adopts its own
                // spawn copies.
                if (p == null || p.transform.parent == null || p.transform.parent.name == "LorviNex_Spawns") continue;
                // If two points share an index, the first in sorted order wins.
                if (!found.ContainsKey(p.index)) found[p.index] = p;
            }
            // When no game points are found, the existing spawns stay untouched.
            if (found.Count == 0) return 0;
            if (Map.Spawns == null) Map.Spawns = new SpawnSpec();
            Map.Spawns.Points.Clear();
            // Points are added in order of their game index, so game indices 3, 1, 2 become spawns
            // 1, 2, 3.
            foreach (KeyValuePair<int, SpawnPoint> kv in found.OrderBy(k => k.Key))
            {
                Vector3 pos = kv.Value.transform.position;
                Map.Spawns.Points.Add(new SpawnPointSpec { Pos = Arr(pos), Yaw = R(kv.Value.transform.eulerAngles.y) });
            }
            SyncSpawns();
            SelectSpawn(0);
            Commit();
            Say(Loc.Tr($"{found.Count} Spawnpunkte des Spiels übernommen – jetzt frei verschieben.", $"Adopted {found.Count} game spawn points – move them freely now."));
            return found.Count;
        }
        internal static void RemoveSpawns(IEnumerable<int> indices)
        {
            if (!HasMap || Map.Spawns == null) return;
            var list = indices.ToList();
            // Team spawns are adjusted using the indices from before removal. A failure there is
            // logged and does not stop the removal.
            try { EditorUi.TeamSpawnsRemoved(Map, list); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Editor] Team-Spawns nachziehen: " + e.Message); }
            int removed = 0;
            // Removing from the highest index down keeps the lower indices valid. For {1, 3},
            // point 3 goes first, then point 1. Duplicates and out-of-range indices are ignored.
            foreach (int i in list.Distinct().OrderByDescending(x => x))
                if (i >= 0 && i < Map.Spawns.Points.Count) { Map.Spawns.Points.RemoveAt(i); removed++; }
            // If nothing was removed, the selection, sync and commit are all skipped.
            if (removed == 0) return;
            ClearSelection();
            SyncSpawns();
            Commit();
            Say(Map.Spawns.Points.Count > 0
                ? Loc.Tr($"{removed} Spawnpunkt(e) gelöscht – die übrigen rücken auf.", $"Deleted {removed} spawn point(s) – the rest move up.")
                : Loc.Tr("Letzter Spawnpunkt gelöscht – das Spiel nimmt wieder seine Strand-Spawns.", "Last spawn point deleted – the game uses its beach spawns again."));
        }
        // Spieler 1..N gelten als Reihenfolge in der Partie: der vordere Punkt spawnt den ersten.
        internal static void MoveSpawn(int index, int delta)
        {
            // Swaps the point with the one delta places away. Index 0 with delta 1 swaps points 0
            // and 1. A target outside the list does nothing.
            if (!HasMap || Map.Spawns == null) return;
            int target = index + delta;
            var pts = Map.Spawns.Points;
            if (index < 0 || index >= pts.Count || target < 0 || target >= pts.Count) return;
            (pts[index], pts[target]) = (pts[target], pts[index]);
            SyncSpawns();
            SelectSpawn(target);
            Commit();
        }
        internal static void SetSpawnMode(string mode)
        {
            // Modes not in SpawnSpec.Modes are ignored.
            if (!HasMap || !LorviNex.Format.SpawnSpec.Modes.Contains(mode)) return;
            if (Map.Spawns == null) Map.Spawns = new SpawnSpec();
            // An unchanged mode returns early, so no sync and no commit happen.
            if (Map.Spawns.Mode == mode) return;
            Map.Spawns.Mode = mode;
            SyncSpawns();
            Commit();
        }
        /// <summary>
        /// Requires a live transform, so a wall marker whose object is gone is not treated as a fog
        /// wall.
        /// </summary>
        internal static bool IsFogWall(Sel sel) => sel.Kind == ForgeTag.Kind.Marker
            && sel.Index < Markers.Count && Markers[sel.Index].Type == ForgeTag.MarkerType.FogWall
            && Markers[sel.Index].Transform != null;
        internal static bool IsWeather(Sel sel) => sel.Kind == ForgeTag.Kind.Marker
            && sel.Index < Markers.Count && Markers[sel.Index].Type == ForgeTag.MarkerType.Weather
            && Markers[sel.Index].Transform != null;
        /// <summary>
        /// Lists the selection kinds the editor may rotate. Other markers are rotatable only when
        /// they are fog walls, spawns or stage fires.
        /// </summary>
        internal static bool Rotatable(Sel sel) => sel.Kind == ForgeTag.Kind.Prop || sel.Kind == ForgeTag.Kind.Native
            || sel.Kind == ForgeTag.Kind.Segment || IsFogWall(sel) || IsSpawn(sel) || IsStageFire(sel) || IsEffectZone(sel) || IsHazardType(sel, "wall");
    }
}
