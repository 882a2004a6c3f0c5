using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Editor;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace LorviNex.Build
{
    /// <summary>
    /// Baut Prefab-Streuflächen über Peaks' eigenen PropSpawner.
    ///
    /// Der Spawner wird konfiguriert statt nachgebaut: props, Kasten, Anzahl
    /// ersetzen seine Felder, Modifier hängt er an modifiers, Constraints an
    /// constraints, und SpawnNew(true) erzeugt das ganze Feld. Der Physik-Abgleich
    /// (syncTransforms) bleibt nur an, wenn ein Baustein oder eine Prüfung mehr als
    /// den Transform anfasst.
    /// </summary>
    internal static class ScatterBuilder
    {
        /// <summary>
        /// Zusatz zum Saatwert für Streuflächen mit Rerolls.
        /// null: keiner – die Streufläche steht, wie gebaut.
        /// </summary>
        internal static int? RunReroll;

        internal static GameObject Build(ScatterSpec spec, Transform parent, BuildReport report)
        {
            // --- Prefabs auflösen ------------------------------------------------
            var list = new List<GameObject>();
            // A null prefab list is treated like an empty one.
            foreach (string name in spec.Prefabs ?? new string[0])
            {
                if (PrefabCatalog.TryGet(name, out GameObject found))
                {
                    list.Add(found);
                    continue;
                }
                var close = PrefabCatalog.Suggest(name, max: 5);
                report.Warn($"scatter '{spec.Name}': Prefab '{name}' unbekannt."
                            + (close.Count > 0 ? $" Ähnlich: {string.Join(", ", close)}" : ""));
            }
            // Nichts angegeben ist nicht dasselbe wie etwas genannt, das es nicht gibt: die
            // Fläche steht (sie macht Wetter oder legt ein Feld fest, das der Baustein gar nicht
            // kennt), sie streut schlicht noch nichts. Das ist der normale Anfang beim Bauen.
            bool noneNamed = spec.Prefabs == null || spec.Prefabs.Length == 0;
            // The area is dropped only if names were given and none of them resolved. When no
            // names were given at all, it is still built and simply scatters nothing.
            if (list.Count == 0 && !noneNamed)
            {
                report.Error($"scatter '{spec.Name}': kein einziges Prefab auflösbar — Streufläche entfällt.");
                return null;
            }
            string parkedBy = PlacementSetup.CheckIn(spec, false);
            if (parkedBy != null)
                report.Warn($"scatter '{spec.Name}': " + parkedBy);

            // --- Transform -------------------------------------------------------
            Vector3 center = TerrainBuilder.Vec(spec.Center);
            // Surface/aufgelegt legt den Streukasten flach über die Karte: die
            // Blickrichtung wird nach unten gedreht. Eine Felsmasse und eine
            // Höhle verlangen dieselbe Lage, eine Planeten-Fläche ebenso.
            bool rockSpawn = spec.Rock != null;
            // Rock wins over planet when both are set. The planet path is then skipped entirely.
            bool planetSpawn = spec.Planet != null && !rockSpawn;
            if (spec.Planet != null && rockSpawn)
                report.Warn($"scatter '{spec.Name}': planet und rock zugleich – es gilt rock (Fläche auf der Felsmasse).");
            bool surface = !planetSpawn &&
                (rockSpawn || string.Equals(spec.Mode, "surface", StringComparison.OrdinalIgnoreCase)
                           || !string.IsNullOrEmpty(spec.Cave));
            string groupName = spec.Group ?? "";
            bool ownLayer = groupName.Length > 0 && spec.LayerOnly && string.IsNullOrEmpty(spec.Cave);
            // Surface, rock, cave and planet areas all face straight down. Only plain areas use
            // the mode rotation.
            Quaternion rot = surface | planetSpawn ? Quaternion.Euler(90f, 0f, 0f) : Rotation(spec, report);
            // Der Streukasten startet HeightAboveCenter über dem angegebenen center:
            // das Root-Zentrum wird entgegen der Blickrichtung verschoben.
            Vector3 startPos = center - rot * Vector3.forward * spec.HeightAboveCenter;

            var go = new GameObject($"LorviNex_Scatter_{spec.Name}");
            go.transform.SetParent(parent, false);
            go.transform.position = startPos;
            go.transform.rotation = rot;

            ForgePlanetSpawner planet = null;  // Blickrichtung nach Planeten-Unten statt top-down
            Vector3? rockCenter = null;        // Mitte der Felsmasse auf der Karte
            PropSpawner spawner;

            if (planetSpawn)
            {
                planet = go.AddComponent<ForgePlanetSpawner>();
                planet.Configure(spec, report);
                spawner = planet;
            }
            else if (surface)
            {
                var surf = go.AddComponent<ForgeSurfaceSpawner>();
                float hx = spec.Size[0] * 0.5f;
                float hz = spec.Size[1] * 0.5f;
                float startY = center.y + spec.HeightAboveCenter;
                // The ray reaches at least 20 m below the start, even with a shorter rayLength.
                // The box height is the same span, with a minimum of 20.
                float endY   = startY - Mathf.Max(20f, spec.RayLength);
                surf.volume = new Bounds(
                    new Vector3(center.x, (startY + endY) * 0.5f, center.z),
                    new Vector3(hx * 2f, Mathf.Max(20f, startY - endY), hz * 2f));
                // Objekte zählen nur mit LayerType AllPhysical als Treffer.
                surf.includeObjects = string.Equals(spec.LayerType, "AllPhysical", StringComparison.OrdinalIgnoreCase);
                // A surface spawner sits at the center without rotation. Its box is in world
                // coordinates, so the earlier downward rotation is overridden here.
                go.transform.SetPositionAndRotation(center, Quaternion.identity);
                if (rockSpawn)
                    rockCenter = ConfigureRock(surf, spec, report);
                spawner = surf;
            }
            else if (ownLayer)
            {
                // Eine geschichtete Fläche kennt ihre Gruppe und Schicht.
                var layerSurf = go.AddComponent<ForgeLayerSpawner>();
                layerSurf.ownGroup = groupName;
                layerSurf.ownLayer = spec.Layer;
                spawner = layerSurf;
            }
            else
                spawner = go.AddComponent<ForgeSpawner>();

            spawner.props = list.ToArray();
            spawner.area = new Vector2(spec.Size[0], spec.Size[1]);
            spawner.nrOfSpawns = spec.Count;
            spawner.chanceToUseSpawner = Mathf.Clamp01(spec.Chance);
            spawner.rayLength = spec.RayLength;
            spawner.raycastPosition = true;
            // This is a provisional value. It is recomputed by SelfVisible once all post checks
            // and modifiers are known.
            spawner.syncTransforms = true;
            spawner.layerType = SpawnerFactory.ParseLayerType(spec.LayerType, report);

            // --- Bestückung ------------------------------------------------------
            spawner.modifiers = new List<PropSpawnerMod>();
            spawner.constraints = new List<PropSpawnerConstraint>();
            spawner.postConstraints = new List<PropSpawnerConstraintPost>();
            spawner.postSpawnBehaviors = new List<PostSpawnBehavior>();

            // Auf einer Planeten-Fläche richten sich Bausteine und Prüfungen nach
            // der Planetenmitte statt nach Welt-oben.
            var planetCenter = planet != null ? planet.center : Vector3.zero;
            bool radial = planet != null;
            // Eine Felsmasse auf einem Planeten nimmt dessen Mitte.
            if (!radial && rockCenter.HasValue
                       && ForgeEffectZone.HasPlanets
                       && ForgeEffectZone.PlanetCenter(rockCenter.Value, out var carrier))
            {
                radial = true;
                planetCenter = carrier;
            }

            if (planet != null)
                spawner.modifiers.Add(new ForgePlanetUpright { center = planet.center });
            if (rockSpawn)
                spawner.modifiers.Add(new ForgeSurfaceAlign
                {
                    normal = string.Equals(spec.Rock.Align, "normal",
                        StringComparison.OrdinalIgnoreCase),
                });

            foreach (JObject m in spec.Modifiers ?? new List<JObject>())
            {
                PropSpawnerMod inst = SpawnerFactory.CreateModifier(m, report);
                // Größenregel vor dem Streuen an den Bausteinen abmessen.
                if (inst is ForgeFitSize fit)
                    fit.Prepare(list);
                if (radial && inst != null)
                    inst = PlanetModifier(inst, planetCenter);
                if (inst != null)
                    spawner.modifiers.Add(inst);
            }
            foreach (JObject c in spec.Constraints ?? new List<JObject>())
            {
                PropSpawnerConstraint inst = SpawnerFactory.CreateConstraint(c, report);
                if (inst == null) continue;
                // slopeFlat: ohne Angabe sanfte Flächen zulassen.
                if (inst is PSC_Normal normalConstraint && normalConstraint.minAngle <= 0f)
                    normalConstraint.minAngle = -1f;
                if (radial)
                {
                    if (inst is ForgePolygonMask && planet != null)
                        report.Warn($"scatter '{spec.Name}': Grundriss der Draufsicht (ForgePolygonMask) auf " +
                            "einer Planeten-Fläche – er sticht senkrecht durch die Kugel. Für die Form " +
                            "planet.dir/angle oder planet.points nehmen.");
                    inst = PlanetConstraint(inst, planetCenter);
                }
                if (rockSpawn && inst is ForgePolygonMask)
                    report.Warn($"scatter '{spec.Name}': Grundriss der Draufsicht (ForgePolygonMask) auf " +
                        "einer Felsmassen-Fläche – er schneidet senkrecht durch den Fels. Für die Form " +
                        "auf den Fels malen (rock.paint).");
                // Ein Mindestabstand nur zu den eigenen Geschwistern wird durch
                // ForgeSameTypeDistance ersetzt.
                if (inst.GetType() == typeof(PSC_SameTypeDistance) &&
                    inst is PSC_SameTypeDistance sharedSpacing && !sharedSpacing.findAllSpawners)
                {
                    inst = new ForgeSameTypeDistance
                    {
                        minDistance     = sharedSpacing.minDistance,
                        axisMultipliers = sharedSpacing.axisMultipliers,
                        findAllSpawners = false,
                        mute            = sharedSpacing.mute,
                    };
                }
                spawner.constraints.Add(inst);
            }

            // Eigene Spawn-Bedingungen der Prefabs (CustomSpawnCondition) einordnen:
            // nachgebildet, Wurzelpunkte oder sonstige.
            bool selfChecks = false;
            bool gridChecks = false;
            bool hasOthers = false;
            var otherNames = new List<string>();
            foreach (GameObject prefab in list)
            {
                if (prefab == null) continue;
                foreach (CustomSpawnCondition c in prefab.GetComponents<CustomSpawnCondition>())
                {
                    if (ForgeSelfCheck.Builds(c))
                        selfChecks = true;
                    else if (c is MultipleGroundPoints)
                        gridChecks = true;
                    else
                    {
                        hasOthers = true;
                        if (!otherNames.Contains(c.GetType().Name))
                            otherNames.Add(c.GetType().Name);
                    }
                }
            }
            // Prefab self checks of an unknown kind only take part when selfCheck is on.
            // Root-point checks only take part when groundCheck is on.
            bool selfOn   = hasOthers && spec.SelfCheck;
            bool gridOn   = gridChecks && spec.GroundCheck;
            // Ein Eintrag bedient alle im Aufbau prüfbaren Bedingungen.
            if (selfChecks || selfOn || gridOn)
                spawner.postConstraints.Add(new ForgeSelfCheck
                {
                    vetoes = spec.SelfCheck,
                    groundPoints = spec.GroundCheck,
                });
            if (selfChecks)
                report.Info($"scatter '{spec.Name}': Bausteine mit eigener Spann-Bedingung – " +
                            "sie bauen sich beim Setzen selbst und fallen aus, wenn kein Gegenüber da ist.");
            if (gridOn)
                report.Info($"scatter '{spec.Name}': Wurzelprüfung an – Bausteine nur dort, " +
                            "wo alle Wurzelpunkte Boden finden.");
            else if (gridChecks)
                report.Info($"scatter '{spec.Name}': Wurzelprüfung des Prefabs übersprungen " +
                            "(groundCheck: false) – die Wurzeln sinken in den Hang.");
            if (selfOn)
                report.Info($"scatter '{spec.Name}': Eigenprüfung des Bausteins an (" +
                            string.Join(", ", otherNames) + ") – mit selfCheck: false wird trotzdem gesetzt.");
            else if (hasOthers)
                report.Info($"scatter '{spec.Name}': Eigenprüfung des Bausteins aus (" +
                            string.Join(", ", otherNames) + ") – der Baustein wird gesetzt, auch wo er selbst abwinken würde.");
            if (spec.OpenSky)
                spawner.constraints.Add(new ForgeOpenSky { radial = radial, center = planetCenter });
            if (!string.IsNullOrEmpty(spec.Cave))
            {
                spawner.constraints.Add(
                    new ForgeInCave { kind = spec.Cave.ToLowerInvariant(), radial = radial, center = planetCenter });
            }
            // Sonst nicht in Felsmassen streuen; auf Planeten- und Felsflächen tolerant.
            else if (LorviNex.Generation.RuntimeGenerator.ActiveMap?.Rocks?.Count > 0
                     || ForgeCustomRock.Live.Count > 0)
            {
                spawner.constraints.Add(new ForgeOutsideRock { tolerant = radial || rockSpawn });
            }
            if (spec.AvoidProps)
                spawner.constraints.Add(new ForgeAvoidProps());

            // Malmaske: nicht auf Felsflächen, die ihre eigene Bemalung haben.
            if (!rockSpawn)
            {
                var mask = ForgePaintMask.For(spec.Paint);
                if (mask != null)
                {
                    // Painting onto objects requires its own layer above 0. Without that, the mask
                    // acts on terrain only.
                    mask.objects = (spec.PaintObjects ?? false) && ownLayer && spec.Layer > 0;
                    spawner.constraints.Add(mask);
                }
            }

            // Kopffreiheit über der Streuposition; ein negativer Wert misst sie aus
            // der Größe der Bausteine, hochgerechnet mit Größenregler und Skalierung.
            if (Mathf.Abs(spec.Headroom) > 0.01f)
            {
                float need = spec.Headroom;
                if (need < 0f)
                {
                    float prefabTop = 0f;
                    var sizer = spawner.modifiers.OfType<ForgeFitSize>().FirstOrDefault();
                    foreach (GameObject go1 in list)
                        prefabTop = Mathf.Max(prefabTop, PrefabSize.AboveOrigin(go1)
                            * (sizer != null ? ForgeFitSize.FactorFor(go1, sizer.size, sizer.maxSize) : 1f));
                    // The tallest prefab top above its origin, scaled by the size rule and the
                    // largest random scale. For example, 2 m × 1.5 = 3 m needed.
                    need = prefabTop * MaxScale(spec);
                }
                // Measured needs of 0.5 m or less add no check.
                if (need > 0.5f)
                {
                    spawner.constraints.Add(
                        new ForgeHeadroom { meters = need, radial = radial, center = planetCenter });
                    report.Info($"scatter '{spec.Name}': braucht {need:0.#} m Platz nach oben"
                                + (spec.Headroom < 0f ? " (aus der Größe der Bausteine gemessen)." : "."));
                }
            }
            if (spec.NoOverlap)
                spawner.postConstraints.Add(new ForgeNoOverlap());

            var scatterLayer = go.AddComponent<ForgeScatterLayer>();
            scatterLayer.Group = groupName;
            scatterLayer.Layer = spec.Layer;
            // Eine geschichtete Planeten- oder Oberflächen-Fläche prüft ihre Schicht selbst.
            if (ownLayer && (planetSpawn || surface))
                spawner.constraints.Add(new ForgeLayerMask { ownGroup = groupName, ownLayer = spec.Layer });
            // Jede Schichtmaske bekommt Gruppe und Schicht dieser Fläche.
            foreach (var constraint in spawner.constraints)
                if (constraint is ForgeLayerMask lm)
                {
                    lm.ownGroup = groupName;
                    lm.ownLayer = spec.Layer;
                }

            // Günstige Prüfungen zuerst.
            SortByCost(spawner.constraints);
            // Physik-Abgleich nur, wenn ein Baustein, eine Nachprüfung oder ein Modifier
            // mehr als den Transform anfasst.
            spawner.syncTransforms = SelfVisible(list, spawner);
            if (!spawner.syncTransforms && list.Count > 0)
                Plugin.Trace($"[Forge] scatter '{spec.Name}': Bausteine ohne Physik – kein Physik-Abgleich nach jedem Treffer.");

            // --- Diagnose zwei Zeilen --------------------------------------------
            if (spawner is ForgeSurfaceSpawner rockSurf && rockSurf.rockFilter != null)
                report.Info($"scatter '{spec.Name}': Fläche auf Felsmasse '{spec.Rock.Of}' ({rockSurf.rockColliders?.Length ?? 0} Blöcke), "
                            + (rockSurf.rockFilter.Strokes == 0
                                ? (rockSurf.rockFilter.Whole
                                    ? "ganze Felsmasse"
                                    : "noch nichts bemalt")
                                : $"{rockSurf.rockFilter.Strokes} Pinselkugeln"
                                  + (rockSurf.rockFilter.Whole ? " auf der ganzen Masse" : ""))
                            + $", Ausrichtung {rockSurf.rockFilter.MinAngle:0}–{rockSurf.rockFilter.MaxAngle:0}°, "
                            + $"aufstellen {(string.Equals(spec.Rock.Align, "normal", StringComparison.OrdinalIgnoreCase) ? "entlang der Fläche" : "aufrecht")}"
                            + (radial ? ", gegen Planeten-Oben." : "."));
            else if (spawner is ForgeSurfaceSpawner surfaceLog)
                report.Info($"scatter '{spec.Name}': Oberflächen-Modus, Kasten {surfaceLog.volume.size.x:0} x {surfaceLog.volume.size.y:0} x {surfaceLog.volume.size.z:0} m.");
            // Ein Abwurf fällt nach Welt-Unten; auf einer Planeten-Fläche ist das nicht die
            // Richtung zur Oberfläche.
            if (planetSpawn && spec.Drop != null)
                report.Warn($"scatter '{spec.Name}': Abwurf am Fallschirm fällt nach Welt-Unten – " +
                            "auf einer Planeten-Fläche nicht sinnvoll.");
            if (planetSpawn && spec.Weather != null)
                report.Warn($"scatter '{spec.Name}': Wetter an einer Planeten-Fläche wirkt im Kasten " +
                            "um den Planeten, nicht entlang der Kugel.");
            if (spec.Weather != null)
            {
                try       { ForgeAreaWeather.Attach(spec, go, report); }
                catch (Exception ex) { report.Warn($"scatter '{spec.Name}': Wetter: {ex.Message}"); }
            }

            // Die Streufläche steht da, auch wenn sie zur Zeit noch leer bleibt.
            // Gestreut wird, sobald ein Baustein genannt ist.
            if (noneNamed)
            {
                report.Info($"scatter '{spec.Name}': noch ohne Bausteine - die Flaeche steht" +
                            (spec.Weather != null ? " und macht Wetter, streut aber nichts." : ", streut aber nichts."));
                return go;
            }
            report.Info($"scatter '{spec.Name}': {spec.Count} x {list.Count} Prefab(s) über " +
                        $"{spec.Size[0]} x {spec.Size[1]} m bei {TerrainBuilder.Fmt(center)}, " +
                        $"{spawner.modifiers.Count} Modifier, {spawner.constraints.Count} Constraints.");
            return go;
        }

        /// <summary>
        /// Verankert und misst eine Felsflächen-Streufläche neu an ihrer Felsmasse.
        /// true = Position und Kasten sind unverändert geblieben.
        /// </summary>
        internal static bool RefreshRock(ForgeSurfaceSpawner surf, ScatterSpec spec)
        {
            var pos = surf.transform.position;
            var vol = surf.volume;
            // A throwaway report keeps warnings from a refresh out of the build report.
            ConfigureRock(surf, spec, new BuildReport());
            // Exact equality of Vector3 and Bounds uses Unity's tolerance-based comparison.
            return surf.transform.position == pos && surf.volume == vol;
        }

        /// <summary>
        /// Felsflächen-Maß: sucht den benannten gebauten Fels, setzt Kasten, Collider und
        /// Malfilter des Spawners und gibt die Mitte der Felsmasse zurück. Fehlt der Fels,
        /// streut die Fläche nichts und es kommt null zurück.
        /// </summary>
        private static Vector3? ConfigureRock(ForgeSurfaceSpawner surf, ScatterSpec spec, BuildReport report)
        {
            LorviNex.Format.RockSpec rkSpec = RockSurface.Spec(
                LorviNex.Generation.RuntimeGenerator.ActiveMap, spec.Rock.Of, out int rkMatch);
            var rk = rkSpec != null ? RockSurface.Built(rkSpec.Id) : null;
            // Rock areas never count objects as hits, even if includeObjects was set by LayerType
            // before this point.
            surf.includeObjects = false;
            if (rkSpec == null || rk == null)
            {
                report.Warn($"scatter '{spec.Name}': Felsmasse '{spec.Rock.Of}' "
                            + (rkSpec == null ? "gibt es auf der Karte nicht" : "ist nicht gebaut")
                            + " – die Fläche streut nichts.");
                surf.rockColliders = new MeshCollider[0];
                surf.rockFilter    = new RockSurfaceFilter(spec.Rock, Vector3.zero);
                return null;  // Kasten und Standort bleiben unberührt
            }

            Bounds box = RockSurface.Box(rkSpec);
            // The box is grown by 2 on each size axis, giving 1 m of margin per side.
            box.Expand(2f);
            Vector3 c = TerrainBuilder.Vec(rkSpec.Pos);

            surf.volume = box;
            surf.rockColliders = RockSurface.Colliders(rk);
            surf.rockFilter = new RockSurfaceFilter(spec.Rock, c);

            surf.transform.SetPositionAndRotation(box.center, Quaternion.identity);
            return c;
        }

        /// <summary>
        /// Kostengruppe einer Constraint für die Reihenfolge der Proben: 0 rein
        /// geometrisch oder am fremden Feld · 1 Gitterpunkte · 2 Boden/Treffer am Ort ·
        /// 3 Geschwisterobjekt-Suche · -1 unbekannt bleibt stehen.
        /// </summary>
        internal static int CostClass(PropSpawnerConstraint c)
        {
            if (c == null) return -1;
            // Only the exact base type or the Forge replacement is ranked by findAllSpawners. Any
            // other subclass falls through to the table lookup, which has no entry for it, so it
            // counts as unknown and does not move.
            if (c is PSC_SameTypeDistance s &&
                (c.GetType() == typeof(PSC_SameTypeDistance) || c.GetType() == typeof(ForgeSameTypeDistance)))
                return s.findAllSpawners ? 3 : 2;
            return KnownCost.TryGetValue(c.GetType(), out int cost) ? cost : -1;
        }

        /// <summary>
        /// Dieselbe Prüfung auf einer Planeten-Fläche: Neigung, Höhe und Perlin werden
        /// gegen die Planetenmitte gemessen, die eigenen Prüfungen auf radial gestellt.
        /// </summary>
        private static PropSpawnerConstraint PlanetConstraint(PropSpawnerConstraint c, Vector3 center)
        {
            if (c == null) return null;
            if (c.GetType() == typeof(PSC_Normal))
            {
                var n = (PSC_Normal)c;
                return new ForgePlanetNormal { center = center, minAngle = n.minAngle, maxAngle = n.maxAngle, mute = n.mute };
            }
            if (c.GetType() == typeof(PSC_Height))
            {
                var h = (PSC_Height)c;
                return new ForgePlanetHeight { center = center, minHeight = h.minHeight, maxHeight = h.maxHeight, mute = h.mute };
            }
            if (c.GetType() == typeof(PSC_Perlin))
            {
                var p = (PSC_Perlin)c;
                return new ForgePlanetPerlin { center = center, perlinSize = p.perlinSize, perlinOffset = p.perlinOffset, minMax = p.minMax, mute = p.mute };
            }

            if (c is ForgeOpenSky opensky) { opensky.radial = true; opensky.center = center; }
            if (c is ForgeHeadroom headroom) { headroom.radial = true; headroom.center = center; }
            if (c is ForgeInCave inCave) { inCave.radial = true; inCave.center = center; }
            if (c is ForgeOutsideRock outsideRock) outsideRock.tolerant = true;

            return c;
        }

        /// <summary>
        /// PSM_UpLerp auf der Planeten-Fläche gegen die Planetenmitte richten.
        /// </summary>
        private static PropSpawnerMod PlanetModifier(PropSpawnerMod m, Vector3 center)
        {
            if (m != null && m.GetType() == typeof(PSM_UpLerp))
            {
                var u = (PSM_UpLerp)m;
                return new ForgePlanetUpLerp { center = center, minUpLerp = u.minUpLerp, maxUpLerp = u.maxUpLerp, randomPow = u.randomPow, mute = u.mute };
            }
            return m;
        }

        /// <summary>
        /// Sortiert stabil nach Kostengruppe; Constraints mit unbekannten Kosten bleiben an
        /// ihrem Platz und trennen die Abschnitte, die für sich sortiert werden.
        /// </summary>
        private static void SortByCost(List<PropSpawnerConstraint> list)
        {
            if (list == null || list.Count < 2) return;
            int lo = 0;
            // The loop runs to i == Count, one past the end, so the last section is also sorted
            // once the scan runs off the list.
            for (int i = 0; i <= list.Count; i++)
            {
                // Entries with a known cost just extend the current section. An unknown cost (-1)
                // or the end of the list closes the section [lo, i).
                if (i < list.Count && CostClass(list[i]) >= 0) continue;
                // Insertion sort inside the section. It moves only while the predecessor's cost is
                // strictly greater, so equal costs keep their original order, which makes the sort
                // stable.
                for (int n = lo + 1; n < i; n++)
                {
                    var item = list[n];
                    int cost = CostClass(item);
                    int k = n - 1;
                    for (; k >= lo && CostClass(list[k]) > cost; k--) list[k + 1] = list[k];
                    list[k + 1] = item;
                }
                // The unknown-cost entry at i stays where it is, and the next section starts right
                // after it. For example, costs [3,0,-1,1,0] become [0,3,-1,0,1].
                lo = i + 1;
            }
        }

        /// <summary>
        /// Braucht der Spawner den Physik-Abgleich? Ja, sobald es Nachprüfungen gibt, ein
        /// Modifier mehr als den Transform anfasst oder ein Prefab nicht nur aus Transform,
        /// Mesh und LODs besteht.
        /// </summary>
        private static bool SelfVisible(List<GameObject> prefabs, PropSpawner spawner)
        {
            if (spawner.postConstraints != null && spawner.postConstraints.Count > 0)
                return true;
            foreach (PropSpawnerMod m in spawner.modifiers ?? new List<PropSpawnerMod>())
                if (m != null && !TransformOnly.Contains(m.GetType()))
                    return true;
            foreach (GameObject prefab in prefabs)
                if (!Inert(prefab)) return true;
            return false;
        }

        /// <summary>
        /// Ein Prefab ohne Komponente, die nach dem Treffer Hand anlegt: nur Transform,
        /// MeshFilter, MeshRenderer, LODGroup oder ein PropSpawner.
        /// </summary>
        private static bool Inert(GameObject prefab)
        {
            if (prefab == null) return false;
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                // A null component counts as active, so a missing script blocks the "inert"
                // shortcut.
                if (c == null) return false;
                if (c is Transform || c is MeshFilter || c is MeshRenderer || c is LODGroup) continue;
                // Only the exact PropSpawner type is allowed here. Subclasses count as active.
                if (c.GetType() == typeof(PropSpawner)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Streumaterial auf die gestreuten Bausteine: "original" lässt sie, ein Name legt
        /// dieses Material auf jedes Kind, ohne Angabe bekommen Bausteine mit Felsmaterial
        /// das passende Gestein ihres Ortes. Rinde wird vorher eigens gesetzt.
        /// </summary>
        internal static void ApplyMaterial(PropSpawner spawner, ScatterSpec spec)
        {
            if (spawner == null || spec == null)
                return;
            if (!string.IsNullOrWhiteSpace(spec.Bark))
                for (int ci = 0; ci < spawner.transform.childCount; ci++)
                    if (BarkLook.Apply(spawner.transform.GetChild(ci).gameObject, spec.Bark) < 0) break;
            string mat = spec.Material;
            if (string.Equals(mat, "original", StringComparison.OrdinalIgnoreCase))
                return;

            var scan = new RockLook.Scan();
            if (!string.IsNullOrWhiteSpace(mat))
            {
                Material fixedMat = SurfaceMaterials.Resolve(mat);
                // A name that cannot be resolved leaves every child unchanged.
                if (fixedMat == null)
                    return;
                for (int i = 0; i < spawner.transform.childCount; i++)
                {
                    NetKeepAlive.Tick();
                    SurfaceMaterials.Apply(spawner.transform.GetChild(i).gameObject, fixedMat, scan);
                }
                return;
            }
            var map = LorviNex.Generation.RuntimeGenerator.ActiveMap;
            var planet = spawner as ForgePlanetSpawner;
            for (int j = 0; j < spawner.transform.childCount; j++)
            {
                NetKeepAlive.Tick();
                Transform child = spawner.transform.GetChild(j);
                GameObject root = child.gameObject;
                if (!RockLook.HasRockMaterial(root, scan)
                    || child.GetComponent<ForgeCustomRock>() != null)
                    continue;
                Material material = RockLook.ResolveAuto(child.position, spec.Group, spec.Segment,
                    map, child, planet != null ? ForgePlanetSpawner.UpAt(planet.center, child.position) : (Vector3?)null);
                if (material != null)
                    RockLook.Apply(root, material, scan);
            }
        }

        /// <summary>
        /// Abwurf am Fallschirm (spec.drop): jeder gestreute Baustein bekommt einen
        /// ForgeParachute mit seinem Bodenpunkt und einem gestaffelten Versatz. Im Aufbau
        /// bleibt der Abwurf zurückgestellt, bis ReleaseDrops ihn startet.
        /// </summary>
        private static void ApplyDrop(PropSpawner spawner, ScatterSpec spec)
        {
            if (spawner == null || spec?.Drop == null) return;
            // The stagger offsets follow from the area seed, so drops are reproducible for the
            // same seed.
            var rng = new System.Random(SeedOf(spec) * 31 + 7);
            bool held = LorviNex.Generation.RuntimeGenerator.InBuild;
            for (int i = 0; i < spawner.transform.childCount; i++)
            {
                var root = spawner.transform.GetChild(i).gameObject;
                // Children that already have a parachute are skipped. This makes repeated calls
                // add no second drop.
                if (root.GetComponent<ForgeParachute>() != null) continue;
                var fall = root.AddComponent<ForgeParachute>();
                fall.Spec = spec.Drop;
                fall.Ground = root.transform.position;
                fall.Offset = (float)rng.NextDouble() * Mathf.Max(0f, spec.Drop.Stagger);
                // During a build the drop stays disabled until ReleaseDrops. The parachute's
                // Ground point is captured now, at the placed position.
                if (held)
                {
                    fall.enabled = false;
                    HeldDrops.Add(fall);
                }
            }
        }

        /// <summary>Zurückgestellte Abwürfe starten.</summary>
        internal static int ReleaseDrops()
        {
            int released = 0;
            foreach (var fall in HeldDrops)
                if (fall != null) { fall.enabled = true; released++; }
            HeldDrops.Clear();
            return released;
        }

        /// <summary>
        /// Zuletzt gesetzte Anzahl einer Streufläche, -1 wenn unbekannt.
        /// </summary>
        internal static int LastPlaced(string name)
        {
            return name != null && Placed.TryGetValue(name, out int n) ? n : -1;
        }

        internal static int Park(Transform root)
        {
            // Parking clears the previous list first, so Unpark only reactivates objects from the
            // latest Park.
            Parked.Clear();
            if (root == null) return 0;
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                if (tag.kind != ForgeTag.Kind.Scatter) continue;
                var s = tag.GetComponent<PropSpawner>();
                // Only active scatter tags that have a spawner are deactivated. Objects that were
                // already inactive stay off after Unpark.
                if (s == null || !tag.gameObject.activeSelf) continue;
                tag.gameObject.SetActive(false);
                Parked.Add(tag.gameObject);
            }
            return Parked.Count;
        }

        internal static void Unpark()
        {
            foreach (var go in Parked)
                if (go != null) go.SetActive(true);
            Parked.Clear();
        }
        private static readonly Dictionary<string, int> Placed = new Dictionary<string, int>();

        // Abwürfe, zurückgestellt bis ReleaseDrops.
        private static readonly List<ForgeParachute> HeldDrops = new List<ForgeParachute>();

        private static readonly List<GameObject> Parked = new List<GameObject>();

        /// <summary>
        /// Eine Aufzeichnung-Streufläche steht nach dem Abspielen wie gebaut da: die
        /// aufgezeichneten Bausteine werden gezählt und gemeldet, der Abwurf nachgeholt.
        /// </summary>
        internal static void FinishReplayed(PropSpawner spawner, ScatterSpec spec,
                                            long ms, ulong hash, int objects)
        {
            if (spawner == null) return;
            int placed = spawner.transform.childCount;
            // The spawner's count is set to the replayed children, so the result counts as placed.
            spawner.currentSpawns = placed;
            if (spec != null && spec.Name != null)
            {
                Placed[spec.Name] = placed;
                Plugin.Log.LogInfo($"[Forge] scatter '{spec.Name}': {placed} von " +
                    $"{spec.Count} gesetzt in {ms} ms (aus Aufzeichnung).");
                BuildClock.Scatter(spec.Name, ms, placed, spec.Count);
                ScatterFingerprint.Results.Add((spec.Name, hash, objects));
                if (Plugin.Verbose.Value)
                    Plugin.Log.LogInfo(
                        $"[Forge] Streu-Prüfwert '{spec.Name}': {hash:x16} ({objects} Objekte) (aus Aufzeichnung)");
            }
            using (BuildClock.Step("Streu-Nacharbeit (Material, Abwurf)"))
            {
                ApplyDrop(spawner, spec);
            }
        }

        // ===== Zeitscheiben: Laden zur Laufzeit ================================================
        //
        // Beim zeitverteilten Aufbau gibt eine Streufläche nach jedem gesetzten Objekt ein Bild
        // ab. Aus = jede Fläche am Stück, Bilder nur zwischen den Flächen.

        private static ConfigEntry<bool> _sliceInside;

        /// <summary>
        /// Beschriftung für den nächsten Bildabschnitt, gelesen von der Schleife des
        /// Aufbaus: an jedem Bild steht der gerade laufende Streusatz.
        /// </summary>
        private static string _hitDetail;
        private static float _hitFrom, _hitSpan;

        /// <summary>
        /// Stellt eine Bildschiene für die folgende Bereichsstrecke: ab dem nächsten
        /// Bild steht `detail` im Fenster, der Balken läuft je Objekt des Satzes von
        /// `from` bis `to`.
        /// </summary>
        internal static void ProgressWindow(string detail, float from, float to)
        {
            _hitDetail = detail;
            _hitFrom = from;
            _hitSpan = to - from;
        }

        internal static bool SliceInside
        {
            // The setting is treated as on when it was never bound, which matches the default of
            // true.
            get { return _sliceInside == null || _sliceInside.Value; }
        }

        internal static long LastAreaMs { get; private set; }

        /// <summary>Bindet die Einstellung SliceInsideAreas.</summary>
        [PmfBoot(60)]
        internal static void Boot(BootContext ctx)
        {
            try
            {
                _sliceInside = ctx?.Config?.Bind("Load", "SliceInsideAreas", true,
                    "Zeitscheiben-Aufbau: auch innerhalb einer Streufläche Bilder abgeben (nach jedem " +
                    "gesetzten Objekt; nie in Deko, Material und Prüfwert der Fläche). Aus = jede Fläche " +
                    "am Stück, Bilder nur zwischen den Flächen. Die Karte ist in beiden Fällen dieselbe " +
                    "(Streu-Prüfwert gleich) – ausschalten nur zum Vergleichen, falls „Sliced an/aus“ doch verschiedene Fingerabdrücke ergibt. " +
                    "Wirkt nur mit [Load] Sliced.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge/Load] SliceInsideAreas nicht gebunden – Vorgabe an: " + ex.Message);
            }
        }

        internal static IEnumerator RunSeededSteps(PropSpawner spawner, ScatterSpec spec,
                                                   ScatterCacheSession cache = null, int specIndex = -1)
        {
            // Collider der Varianten für den ganzen Satz festhalten und danach wieder freigeben.
            var held = ForgeVariants.HoldColliders();
            try
            {
                // The inner enumerator is stepped by hand inside try/finally. That way the held
                // variant colliders are released even if the caller stops iterating early or an
                // exception escapes.
                var inner = RunSeededStepsCore(spawner, spec, cache, specIndex);
                while (inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                ForgeVariants.Release(held);
            }
        }

        /// <summary>
        /// Streut eine Fläche mit festem Saatwert. Mit SliceInside gibt sie nach jedem neu
        /// gesetzten Objekt ein Bild ab; die Uhr misst nur die eigene Arbeit. Am Ende, nach
        /// einem Fehler oder einem Abbruch wird die Fläche abgeschlossen bzw. aufgeräumt.
        /// </summary>
        private static IEnumerator RunSeededStepsCore(PropSpawner spawner, ScatterSpec spec,
                                                      ScatterCacheSession cache, int specIndex)
        {
            LastAreaMs = 0;
            NetKeepAlive.Pump();
            if (spawner == null) yield break;

            // Gemerkte Treffer aus einem früheren Lauf vergessen.
            if (spawner is ForgeSurfaceSpawner earlyRock)
                earlyRock.Forget();
            ForgeSelfCheck self = null;
            foreach (var post in spawner.postConstraints ?? new List<PropSpawnerConstraintPost>())
                if (post is ForgeSelfCheck f)
                {
                    f.Forget();
                    // Every self check is reset, but only the first one is kept for the report.
                    self ??= f;
                }

            // Leere Fläche: nichts zu werfen, aber trotzdem notieren.
            if (spawner.props == null || spawner.props.Length == 0)
            {
                if (spec?.Name != null)
                    Placed[spec.Name] = 0;
                cache?.Record(spawner, spec, specIndex);
                yield break;
            }

            // The global Unity random state is saved before InitState and restored in
            // FinishSeeded. This keeps the scatter reproducible without disturbing other code that
            // draws random numbers.
            var rng = Random.state;
            int seed = SeedOf(spec);
            Random.InitState(seed);
            var clock = Stopwatch.StartNew();
            bool completed = false;
            Exception error = null;
            IEnumerator step = null;

            cache?.BeginCapture(spawner);
            try
            {
                var psp = spawner as ForgeSpawner;
                psp?.Replay?.Detach();
                spawner.Clear();
                if (psp != null)
                {
                    // Stable attempts and the run seed are only set on ForgeSpawner. Other spawner
                    // types just use the global InitState seed.
                    psp.StableAttempts = spec != null && spec.StableSeed;
                    psp.RunSeed = seed;
                }
                step = spawner.SpawnNew(true);
                int seenChildren = spawner.transform.childCount;
                bool sliceInside = SliceInside;

                for (;;)
                {
                    bool more;
                    // The exception is recorded before it is rethrown. The finally block can then
                    // tell a failure (error set) apart from an outside abort, where the enumerator
                    // is disposed without completing.
                    try { more = step.MoveNext(); }
                    catch (Exception ex) { error = ex; throw; }
                    if (!more)
                        break;
                    // When slicing inside areas is off, the whole spawn runs in this one frame.
                    // Frames are only yielded after a new child has actually appeared.
                    if (!sliceInside)
                        continue;
                    int now = spawner.transform.childCount;
                    if (now == seenChildren)
                        continue;
                    seenChildren = now;
                    if (_hitDetail != null)
                        LorviNex.Generation.ForgeLoad.Step(_hitDetail,
                            _hitFrom + _hitSpan * Mathf.Clamp01((float)now / Mathf.Max(1, spawner.nrOfSpawns)));
                    // The stopwatch pauses across the yielded frame, so LastAreaMs measures only
                    // this area's own work.
                    clock.Stop();
                    yield return null;
                    clock.Start();
                }
                completed = true;
            }
            finally
            {
                clock.Stop();
                LastAreaMs = clock.ElapsedMilliseconds;
                (step as IDisposable)?.Dispose();
                if (spawner is ForgeSurfaceSpawner surf)
                    surf.Forget();

                // There are three endings. Completed runs the full finish. A thrown error still
                // runs the finish, but with completed=false, so the cache aborts. An external
                // abort only closes and aborts the cache capture.
                if (completed)
                    FinishSeeded(spawner, spec, cache, specIndex, self, rng, clock.ElapsedMilliseconds, true);
                else if (error != null)
                {
                    // The original exception is already propagating. A second failure here is only
                    // logged, so it does not replace the first.
                    try { FinishSeeded(spawner, spec, cache, specIndex, self, rng, clock.ElapsedMilliseconds, false); }
                    catch (Exception ex2) { Plugin.Log.LogWarning($"[Forge] scatter '{spec?.Name}': Nacharbeit nach Fehler: {ex2.Message}"); }
                }
                else
                    try
                    {
                        cache?.EndCapture();
                        cache?.Abort("Aufbau abgebrochen beim Streuen von '" + (spec?.Name) + "'");
                    }
                    catch (Exception ex2)
                    { Plugin.Log.LogWarning($"[Forge] scatter '{spec?.Name}': Aufräumen nach Abbruch: {ex2.Message}"); }
            }
        }

        /// <summary>Streut eine Fläche am Stück.</summary>
        internal static void RunSeeded(PropSpawner spawner, ScatterSpec spec,
                                       ScatterCacheSession cache = null, int specIndex = -1)
        {
            // This drains every step synchronously, so the whole area is built in one call.
            LorviNex.Generation.ForgeLoad.Drain(RunSeededSteps(spawner, spec, cache, specIndex));
        }

        private static void FinishSeeded(PropSpawner spawner, ScatterSpec spec, ScatterCacheSession cache,
                                         int specIndex, ForgeSelfCheck self, Random.State state,
                                         long ms, bool completed)
        {
            cache?.EndCapture();
            // This restores the random state saved before seeding. It must run on every finish
            // path, including after an error.
            Random.state = state;
            if (completed && spawner is ForgeSpawner ready)
                ready.RunComplete = true;

            // Berichtszeile: gesetzt, Versuche, Reißleine und Ablehnungen der Eigenprüfung.
            if (spec != null && spec.Name != null)
            {
                Placed[spec.Name] = spawner.transform.childCount;
                var psp = spawner as ForgeSpawner;
                psp?.FinishCounting();
                string pull = psp != null && psp.Pulled
                    ? $" (Reißleine nach {psp.PulledAfter} Versuchen" +
                      (psp.PulledProbes > 0 ? $" und {psp.PulledProbes} verworfenen Proben" : "") +
                      " ohne Treffer – die Fläche gibt nicht mehr her)"
                    : "";
                string vetoed = self?.Summary();
                // Self-check rejections are reported only if the area fell short of its target
                // count.
                if (vetoed != null && Placed[spec.Name] < spec.Count)
                    pull += " – abgelehnt von der Eigenprüfung des Bausteins: " + vetoed
                          + (self.vetoes ? " (mit selfCheck: false zählt sie nicht mehr)" : "");
                int same = psp != null ? psp.SameResultCount(spec.Count) : -1;
                if (same >= 0)
                    pull += $" – dasselbe Ergebnis schon mit Anzahl {same}"
                          + $" (letzter Treffer bei Versuch {psp.LastHitAttempt}, "
                          + $"{psp.BlocksBeforeLastHit} Fehlblöcke davor)";
                string attempts = psp != null
                    ? $" · {psp.Attempts} Versuche" + (psp.ProbesRejected > 0 ? $", {psp.ProbesRejected} Proben verworfen" : "")
                    : "";
                Plugin.Log.LogInfo($"[Forge] scatter '{spec.Name}': {Placed[spec.Name]} von " +
                                   $"{spec.Count} gesetzt in {ms} ms{attempts}{pull}.");
                BuildClock.Scatter(spec.Name, ms, Placed[spec.Name], spec.Count, same);
            }

            // Materials are applied before the fingerprint is taken, so the hash covers the final
            // look of the children.
            using (BuildClock.Step("Streu-Nacharbeit (Material, Abwurf)")) ApplyMaterial(spawner, spec);

            if (cache != null || (spec != null && spec.Name != null))
            {
                ulong hash;
                int objects;
                // The fingerprint is computed whenever there is a cache or a name. Without a name
                // it is only used for the cache record.
                using (BuildClock.Step("Streu-Prüfwerte"))
                    hash = ScatterFingerprint.Of(spawner.transform, out objects);
                if (spec != null && spec.Name != null)
                {
                    ScatterFingerprint.Results.Add((spec.Name, hash, objects));
                    if (Plugin.Verbose.Value)
                        Plugin.Log.LogInfo($"[Forge] Streu-Prüfwert '{spec.Name}': {hash:x16} ({objects} Objekte)");
                }
                if (cache != null)
                {
                    if (completed) cache.Record(spawner, spec, specIndex, hash, objects);
                    else           cache.Abort("Ausnahme beim Streuen von '" + (spec?.Name) + "'");
                }
            }

            // Zuletzt: Abwürfe erst nach Material und Prüfwert.
            using (BuildClock.Step("Streu-Nacharbeit (Material, Abwurf)")) ApplyDrop(spawner, spec);
        }

        /// <summary>
        /// Größter Skalierungsfaktor aus den PSM_RandomScale-Modifiern (maxScaleMult), mindestens 1.
        /// </summary>
        private static float MaxScale(ScatterSpec spec)
        {
            float max = 1f;
            foreach (JObject m in spec.Modifiers ?? new List<JObject>())
            {
                if (!string.Equals((string)m["type"], "PSM_RandomScale", StringComparison.OrdinalIgnoreCase)) continue;
                var v = m["maxScaleMult"];
                if (v != null) max = Mathf.Max(max, (float)v);
            }
            return max;
        }

        /// <summary>Nimmt diese Streufläche am Reroll des Laufs teil?</summary>
        internal static bool Rerolled(ScatterSpec spec) =>
            spec != null && spec.Rerolls && RunReroll.HasValue;

        /// <summary>
        /// Saatwert einer Streufläche: der feste Saatwert, bei Rerolls mit dem Wert des
        /// Laufs gemischt (FNV-1a). Nie 0.
        /// </summary>
        internal static int SeedOf(ScatterSpec spec)
        {
            int fixedSeed = FixedSeedOf(spec);
            if (!Rerolled(spec)) return fixedSeed;
            // FNV-1a over the four bytes of the run value and then the four bytes of the fixed
            // seed, low byte first. The order matters, because swapping the two inputs gives a
            // different seed. The multiply wraps silently, because uint arithmetic is unchecked by
            // default.
            uint h = 2166136261u;
            foreach (int v in new[] { RunReroll.Value, fixedSeed })
                for (int i = 0; i < 4; i++)
                {
                    h ^= (uint)((v >> (8 * i)) & 0xFF);
                    h *= 16777619u;
                }
            int mix = (int)h;
            // A mixed hash of 0 is mapped to 1, so SeedOf never returns 0, matching FixedSeedOf.
            return mix != 0 ? mix : 1;
        }

        /// <summary>Der feste Saatwert: seed, sonst ein Hash des Namens. Nie 0.</summary>
        internal static int FixedSeedOf(ScatterSpec spec)
        {
            // An explicit seed of 0 counts as "not set" and falls back to the name hash. That
            // means seed 0 can never be chosen directly.
            if (spec.Seed != 0) return spec.Seed;
            int h = 17;
            // This is a 31-multiplier string hash seeded with 17. It is unchecked, so long names
            // wrap instead of throwing. A null name hashes as empty and yields 17.
            foreach (char c in spec.Name ?? "") h = unchecked(h * 31 + c);
            return h != 0 ? h : 1;
        }

        /// <summary>Blickrichtung einer Streufläche nach ihrem Modus.</summary>
        internal static Quaternion RotationOf(ScatterSpec spec) => Rotation(spec, null);

        internal static Quaternion Rotation(ScatterSpec spec, BuildReport report)
        {
            switch ((spec.Mode ?? "top-down").ToLowerInvariant())
            {
                case "top-down":
                    return Quaternion.Euler(90f, 0f, 0f);
                case "bottom-up":
                    return Quaternion.Euler(-90f, 0f, 0f);
                case "custom":
                    if (spec.Rotation != null && spec.Rotation.Length >= 3)
                        return Quaternion.Euler(spec.Rotation[0], spec.Rotation[1], spec.Rotation[2]);
                    report?.Warn($"scatter '{spec.Name}': mode 'custom' ohne gültige rotation, benutze top-down.");
                    return Quaternion.Euler(90f, 0f, 0f);
                default:
                    report?.Warn($"scatter '{spec.Name}': mode '{spec.Mode}' unbekannt, benutze top-down.");
                    return Quaternion.Euler(90f, 0f, 0f);
            }
        }

        // Kosten der Proben je Constraint-Typ: 0 rein geometrisch oder am
        // fremden Feld; 1 Gitterpunkte je Richtung;
        // 2 Boden und Treffer an der Stelle; 3 Geschwisterobjekt-Suche beim Setzen.
        // Was hier nicht steht, bleibt an seinem Platz.
        private static readonly Dictionary<Type, int> KnownCost = new Dictionary<Type, int>
        {
            { typeof(ForgePolygonMask),      0 },
            { typeof(ForgeSectorMask),       0 },
            { typeof(PSC_CircleMask),        0 },
            { typeof(ForgeLayerMask),        0 },
            { typeof(ForgePaintMask),        0 },
            { typeof(PSC_Height),            1 },
            { typeof(PSC_Normal),            1 },
            { typeof(PSC_Perlin),            1 },
            { typeof(PSC_Perlin3D),          1 },
            { typeof(ForgePlanetHeight),     1 },
            { typeof(ForgePlanetNormal),     1 },
            { typeof(ForgePlanetPerlin),     1 },
            { typeof(ForgeOutsideRock),      1 },
            { typeof(ForgeInCave),           1 },
            { typeof(ForgeAvoidProps),       1 },
            { typeof(ForgeOpenSky),          3 },
            { typeof(ForgeHeadroom),         3 },
            { typeof(PSC_LineCheck),         3 },
            { typeof(PSC_Embedded),          3 },
            { typeof(PSC_NearObject),        3 },
            { typeof(PSC_SpawnZone),         3 },
            { typeof(PSC_BannedMaterial),    3 },
            { typeof(PSC_RequiredMaterial),  3 },
            { typeof(PSC_VolumeLight),       3 },
            { typeof(PSC_SurfaceRestrictions), 3 },
        };

        /// <summary>
        /// Modifier, die nur am Transform wirken und darum nichts daran ändern,
        /// ob der Baustein aus sich heraus fallen will.
        /// </summary>
        internal static readonly HashSet<Type> TransformOnly = new HashSet<Type>
        {
            typeof(PSM_RandomScale),
            typeof(PSM_SetUpRotationToNormal),
            typeof(PSM_RandomRotation),
            typeof(PSM_NormalOffset),
            typeof(PSM_LocalOffset),
            typeof(PSM_RandomOffset),
            typeof(PSM_SpecificRotation),
            typeof(PSM_UpLerp),
            typeof(PSM_SetForwardRotationToNormal),
            typeof(PSM_PlacementOffset),
            typeof(PSM_PerlinOffset),
            typeof(PSM_SnapPosition),
            typeof(PSM_PitonNormal),
            typeof(PSM_RayDirectionOffset),
            typeof(ForgeFitSize),
            typeof(ForgePlanetUpright),
            typeof(ForgePlanetUpLerp),
            typeof(ForgeSurfaceAlign),
        };
    }
}
