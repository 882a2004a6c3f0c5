using System.Collections.Generic;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Format;

namespace LorviNex.Expedition
{
    /// <summary>
    /// Versatz je Etappe auf der Route – einmal für alles, was gebaut, gezeigt und angefasst wird.
    /// Die Werte kommen aus der Datei bzw. dem Bedienfeld.
    /// </summary>
    internal static class StageOffsets
    {
        /// <summary>Der zuletzt angewandte Versatz je Etappe.</summary>
        private static readonly Dictionary<int, Vector3> Applied = new Dictionary<int, Vector3>();

        /// <summary>Probe-Versatz aus dem Bedienfeld für ein gewähltes Summit-Biom; null = keiner.</summary>
        internal static Vector3? BiomeTestOffset;

        internal static void Forget() { Applied.Clear(); }

        /// <summary>Gilt ein Versatz – eine Expedition oder ein gewähltes Summit-Biom?</summary>
        internal static bool Staged(PeakMap map)
        { return ExpeditionRun.IsExpedition(map) || (map != null && map.IsBiome); }

        /// <summary>Versatz eines gewählten Summit-Bioms: der Probe-Versatz aus dem Bedienfeld.
        /// In der Werkstatt oder ohne Wert keiner.</summary>
        internal static Vector3 BiomeOffset(PeakMap map)
        {
            if (map == null || !map.IsBiome || ExpeditionRun.IsExpedition(map)
                || LorviNex.Launch.LaunchPlan.FlightMode == "edit" || !BiomeTestOffset.HasValue) return Vector3.zero;
            return BiomeTestOffset.Value;
        }

        /// <summary>Versatz einer Etappe laut Datei bzw. Bedienfeld. In der Werkstatt immer 0.</summary>
        internal static Vector3 Planned(PeakMap map, int segment)
        {
            // Workshop mode never offsets, so pieces are edited at their file positions.
            if (map == null || LorviNex.Launch.LaunchPlan.FlightMode == "edit") return Vector3.zero;
            if (ExpeditionRun.IsExpedition(map))
            {
                if (segment < 0 || segment >= map.Expedition.Stages.Count) return Vector3.zero;
                float[] o = map.Expedition.Stages[segment].Offset;
                // Offsets shorter than three values count as zero rather than being padded.
                return o != null && o.Length >= 3 ? new Vector3(o[0], o[1], o[2]) : Vector3.zero;
            }
            if (!map.IsBiome) return Vector3.zero;
            return BiomeOffset(map);
        }

        /// <summary>Der angewandte Versatz einer Etappe, sonst 0.</summary>
        internal static Vector3 Of(int stage)
        {
            return Applied.TryGetValue(stage, out var v) ? v : Vector3.zero;
        }

        /// <summary>Das Segment eines Stempels, -1 wenn keines.</summary>
        internal static int StageOf(PeakMap map, ForgeTag tag)
        {
            if (map == null || tag == null) return -1;
            // A chosen biome without an expedition puts every built kind into stage 0, except
            // native, marker and segment tags, which get -1.
            if (map.IsBiome && !ExpeditionRun.IsExpedition(map))
                return tag.kind != ForgeTag.Kind.Native && tag.kind != ForgeTag.Kind.Marker
                    && tag.kind != ForgeTag.Kind.Segment ? 0 : -1;
            int i = tag.index;
            switch (tag.kind)
            {
                case ForgeTag.Kind.Terrain: return i >= 0 && i < map.Terrain.Count ? map.Terrain[i].Segment : -1;
                case ForgeTag.Kind.Prop: return i >= 0 && i < map.Props.Count ? map.Props[i].Segment : -1;
                case ForgeTag.Kind.Scatter: return i >= 0 && i < map.Scatters.Count ? map.Scatters[i].Segment : -1;
                case ForgeTag.Kind.Rock: return map.Rocks != null && i >= 0 && i < map.Rocks.Count ? map.Rocks[i].Segment : -1;
                case ForgeTag.Kind.Hazard:
                    // Wände zählen zur Etappe, in der sie aktiv sind.
                    return i < 0 || i >= map.Hazards.Count ? -1
                        : (map.Hazards[i].Type == "wall" ? map.Hazards[i].ActiveIn : map.Hazards[i].Segment);
                default: return -1;
            }
        }

        /// <summary>Ob ein Stempel in der Etappe gebaut wird – auch als weitere Platzierung (AlsoIn).</summary>
        internal static bool InStage(PeakMap map, ForgeTag tag, int stage)
        {
            if (map == null || tag == null || stage < 0) return false;
            // The primary stage is checked first; AlsoIn only adds further stages in which the
            // same entry is built.
            if (StageOf(map, tag) == stage) return true;
            List<int> also = null;
            int i = tag.index;
            switch (tag.kind)
            {
                case ForgeTag.Kind.Terrain: if (i >= 0 && i < map.Terrain.Count) also = map.Terrain[i].AlsoIn; break;
                case ForgeTag.Kind.Prop: if (i >= 0 && i < map.Props.Count) also = map.Props[i].AlsoIn; break;
                case ForgeTag.Kind.Rock: if (map.Rocks != null && i >= 0 && i < map.Rocks.Count) also = map.Rocks[i].AlsoIn; break;
                case ForgeTag.Kind.Scatter: if (i >= 0 && i < map.Scatters.Count) also = map.Scatters[i].AlsoIn; break;
            }
            return also != null && also.Contains(stage);
        }

        /// <summary>Das Segment zu einem Transform – das der nächstgelegenen Markierung, sonst -1.</summary>
        internal static int StageOf(PeakMap map, Transform t)
        {
            var tag = t != null ? t.GetComponentInParent<ForgeTag>(true) : null;
            return StageOf(map, tag);
        }

        /// <summary>Versatz eines Bauteils – der seines Segments.</summary>
        internal static Vector3 OriginOf(Transform t)
        {
            // With nothing applied every piece has offset zero, so the tag lookup is skipped.
            if (Applied.Count == 0 || t == null) return Vector3.zero;
            return Of(StageOf(LorviNex.Generation.RuntimeGenerator.ActiveMap, t));
        }

        /// <summary>Slot der Etappe an einem Punkt. Bei einem gewählten Summit-Biom der Slot seines
        /// Charakters; ohne Expedition int.MinValue, außerhalb jeder Etappe -1.</summary>
        internal static int SlotAt(PeakMap map, Vector3 pos)
        {
            if (map != null && map.IsBiome && !ExpeditionRun.IsExpedition(map))
                return SlotOfCharacter(map.Biome?.Character);
            // int.MinValue marks "no expedition" so it stays apart from -1, which means outside
            // every stage.
            if (!ExpeditionRun.IsExpedition(map)) return int.MinValue;
            // Stage bounds are widened by 20 units along z, so a point up to 20 past either end
            // still counts; with overlapping bands the lowest stage index wins.
            const float eps = 20f;
            for (int i = 0; i < map.Expedition.Stages.Count; i++)
            {
                var st = map.Expedition.Stages[i];
                if (st.Start == null || st.End == null || st.Start.Length < 3 || st.End.Length < 3) continue;
                Vector3 o = Of(i);
                // Example: start z 100, end z 400, offset z 1000 gives the band 1080 to 1420.
                float z0 = Mathf.Min(st.Start[2], st.End[2]) + o.z - eps;
                float z1 = Mathf.Max(st.Start[2], st.End[2]) + o.z + eps;
                float cx = (st.Start[0] + st.End[0]) * 0.5f + o.x;
                // Across the route a point counts if it lies within 600 units in x of the shifted
                // midpoint of start and end.
                if (pos.z >= z0 && pos.z <= z1 && Mathf.Abs(pos.x - cx) <= 600f)
                    return Mathf.Clamp(st.Slot, 0, 4);
            }
            return -1;
        }

        /// <summary>Charakter einer Etappe bzw. des gewählten Bioms, mit Fallback beim Biom.</summary>
        internal static string CharacterFor(PeakMap map, int segment)
        {
            if (map == null) return null;
            if (ExpeditionRun.IsExpedition(map))
            {
                if (segment < 0 || segment >= map.Expedition.Stages.Count) return null;
                var st = map.Expedition.Stages[segment];
                return string.IsNullOrWhiteSpace(st.Character) ? null : st.Character;
            }
            if (!map.IsBiome) return null;
            return map.Biome?.Character ?? "Tropics";    // Fallback
        }

        /// <summary>Charakter → Slot: 0 Shore, 1 Roots/Tropics, 2 Alpine/Mesa, 3 Swamp/Volcano,
        /// 4 Citadel/Kiln; sonst 1.</summary>
        internal static int SlotOfCharacter(string character)
        {
            return (character ?? "").Trim() switch
            {
                "Shore" => 0,
                "Roots" or "Tropics" => 1,
                "Alpine" or "Mesa" => 2,
                "Swamp" or "Volcano" => 3,
                "Citadel" or "Kiln" => 4,
                _ => 1,
            };
        }

        /// <summary>Versetzt die gebauten Bauteile um den Versatz ihrer Etappe und vermisst danach die
        /// Wetterzonen der Streuungen. Gezählt wird, was wirklich geschoben wurde.</summary>
        internal static int Apply(PeakMap map, Transform root)
        {
            // Cleared first so a map without offsets, or a null root, leaves no offset from an
            // earlier run in place for Of and OriginOf.
            Applied.Clear();
            if (!Staged(map) || root == null) return 0;

            if (!ExpeditionRun.IsExpedition(map))
            {   // Gewähltes Biom: der Versatz gilt als Etappe 0, der Rumpf der Biomvorlage wandert mit.
                var bvd = BiomeOffset(map);
                // With no panel value or in the workshop the offset is zero; then nothing is
                // recorded and no piece moves.
                if (bvd != Vector3.zero)
                {
                    Applied[0] = bvd;
                    var helper = root.Find("LorviNex_BiomVorlage");
                    if (helper != null) helper.position += bvd;
                }
            }
            else if (LorviNex.Launch.LaunchPlan.FlightMode != "edit")
            {   // Der Versatz je Etappe aus der Datei.
                for (int i = 0; i < map.Expedition.Stages.Count; i++)
                {
                    var o = map.Expedition.Stages[i].Offset;
                    if (o == null || o.Length < 3) continue;
                    var d = new Vector3(o[0], o[1], o[2]);
                    // A zero offset is not stored, so Of returns zero for it and Apply skips those
                    // pieces without counting them.
                    if (d != Vector3.zero) Applied[i] = d;
                }
            }

            int n = 0;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                var par = tag.transform.parent;                       // Kinder eines markierten Bauteils erben
                // Only the topmost tagged piece is moved; a tag whose parent chain holds another
                // tag moves with that owner, so shifting it too would apply the offset twice.
                if (par == null || par.GetComponentInParent<ForgeTag>(true) != null) continue;   // den Versatz ihres Besitzers mit.
                if (!Applied.TryGetValue(StageOf(map, tag), out var d)) continue;
                tag.transform.position += d;
                // Streuungen verankern ihre Flächen absolut – die müssen mitgeschoben werden.
                if (tag.kind == ForgeTag.Kind.Scatter) ShiftAbsolute(tag.gameObject, d);
                n++;
            }
            // Colliders only see the new transforms after the sync; the weather measurement below
            // would otherwise hit the pre-shift positions.
            Physics.SyncTransforms();

            int w = 0;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {   // Wetterzonen erst nach dem Versatz vermessen.
                if (tag.kind != ForgeTag.Kind.Scatter || tag.index < 0 || tag.index >= map.Scatters.Count) continue;
                var sc = map.Scatters[tag.index];
                if (sc?.Weather != null && Build.ForgeAreaWeather.Attach(sc, tag.gameObject, new Build.BuildReport()) != null) w++;
            }
            if (n > 0 || w > 0)
                Plugin.Log.LogInfo($"[Forge/Expedition] Etappen versetzt: {(Applied.Count > 0 ? string.Join(", ", ListApplied()) : "keine")} – {n} Einträge, {w} Wetterzonen mit fertigem Inhalt vermessen.");
            return n;
        }

        /// <summary>Schiebt die absolut verankerten Teile der Spawner mit: das Volumen eines
        /// Flächenspawners, die Punkte einer Polygonmaske und die Grenzen eines Höhenfilters.</summary>
        internal static void ShiftAbsolute(GameObject go, Vector3 off)
        {
            foreach (var pc in go.GetComponents<PropSpawner>())
            {
                if (pc is Build.ForgeSurfaceSpawner sp)
                { var bb = sp.volume; bb.center += off; sp.volume = bb; }
                if (pc.constraints == null) continue;
                foreach (var cs in pc.constraints)
                {
                    if (cs is Build.ForgePolygonMask pm)
                    {
                        if (pm.points == null) continue;
                        // The points are copied before shifting so an array shared with the source
                        // is not moved as well.
                        var a = (float[])pm.points.Clone();                 // Klon, nicht die Quelle
                        // Points are x,z pairs; with an odd length the last value stays unchanged.
                        for (int i = 0; i + 1 < a.Length; i += 2) { a[i] += off.x; a[i + 1] += off.z; }
                        pm.points = a;
                        continue;
                    }
                    // The exact type check leaves types derived from PSC_Height unshifted, even
                    // though the is pattern alone would match them.
                    if (cs is PSC_Height h && h.GetType() == typeof(PSC_Height))   // nur der reine Höhenfilter, keine Ableitungen
                    { h.minHeight += off.y; h.maxHeight += off.y; }
                }
            }
        }

        /// <summary>Versetzt Bauteile, die nicht durch den vollen Lauf gingen, um den Versatz ihrer
        /// Etappe und vermisst ihre Wetterzonen neu.</summary>
        internal static void ApplyLate(PeakMap map, int stage, List<GameObject> tops, Build.BuildReport report)
        {
            // With a zero offset nothing is moved, but the weather zones are still measured below.
            var d = Of(stage);
            if (d != Vector3.zero)
                foreach (var go in tops)
                {
                    if (go == null) continue;
                    go.transform.position += d;
                    var tag = go.GetComponent<ForgeTag>();
                    if (tag != null && tag.kind == ForgeTag.Kind.Scatter) ShiftAbsolute(go, d);
                }
            // Synced even without a move, so the measurement sees current colliders.
            Physics.SyncTransforms();
            // Die Wetterzonen neu vermessen: sie erhielten ihre Spanne noch vor dem Versatz.
            foreach (var go in tops)
            {
                var tag = go != null ? go.GetComponent<ForgeTag>() : null;
                if (tag == null || tag.kind != ForgeTag.Kind.Scatter || tag.index < 0 || tag.index >= map.Scatters.Count) continue;
                var sc = map.Scatters[tag.index];
                // The given report collects the results here, unlike Apply, which hands each call
                // a new report.
                if (sc?.Weather != null) Build.ForgeAreaWeather.Attach(sc, go, report);
            }
        }

        private static IEnumerable<string> ListApplied()
        {
            // Biome runs store their offset under key 0, so they are labelled by kind instead of
            // as stage 1.
            foreach (var kv in Applied)
                yield return LorviNex.Generation.RuntimeGenerator.ActiveMap?.IsBiome == true && !ExpeditionRun.IsExpedition(LorviNex.Generation.RuntimeGenerator.ActiveMap) ? $"Biom um {Build.TerrainBuilder.Fmt(kv.Value)}" : $"Etappe {kv.Key + 1} um {Build.TerrainBuilder.Fmt(kv.Value)}";
        }
    }
}
