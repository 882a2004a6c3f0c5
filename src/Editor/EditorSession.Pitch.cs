/*
 * Adds generated parts to the open map: a football pitch kit, a goal frame fitted around an
 * existing goal zone, a kick-off zone, and "planet" spheres attached to single parts or groups.
 * CreatePitch collects prop and hazard specs in local lists and appends them to Map only at the
 * end, so the indices recorded for the new selection are the final list positions. Each public
 * entry point ends by replacing Selection and then committing, followed by either a full rebuild
 * or a targeted BuildProps. The planet helpers share a chain: bounds, then center, then radius,
 * then local offset, then store on the entry, Commit, and finally ForgePlanet.Attach on the live
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal static partial class EditorSession
    {
        /// <summary>Fußballfeld-Bausatz um <paramref name="center"/>, Längsachse folgt <paramref name="yaw"/>: Rasenstreifen, Linien, Eckfahnen, Tore samt Torzonen, Anstoßzone und Spawns je Team. Vorhandenes bleibt.
        /// Zurück kommt die Meldung, ohne Map null.</summary>
        internal static string CreatePitch(Vector3 center, float yaw, PitchOptions o)
        {
            if (!HasMap) return null;
            // Clamp runs before any size is read, so every derived length below uses the clamped
            // values of o.
            o.Clamp();
            // Local coordinates passed to f.World use x across the pitch, from -half to +half, and
            // z along it, from -mid to +mid. PitchStrip endpoints follow the same (x, z) order.
            var f = new PitchFrame { Origin = center, Yaw = yaw };
            float L = o.Length, W = o.Width;
            float mid = L * 0.5f, half = W * 0.5f;
            var props = new List<PropSpec>();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // One shared unit is drawn only if any of stripes, lines or flags is enabled. Goals
            // get their own units later.
            string field = (o.Stripes || o.Lines || o.Flags) ? NextUnit(PitchUnitStem) : null;
            // Returns the lowest stem_n that is not already used by a prop, a terrain entry, a key
            // in Map.Units, or a name handed out earlier in this call. The taken set matters
            // because names given out here are not in Map yet. For example, if stem_1 is used by a
            // prop, the first call returns stem_2 and a second call returns stem_3.
            string NextUnit(string stem)
            {
                int n = 1;
                while (true)
                {
                    string candidate = $"{stem}_{n}";
                    if (!taken.Contains(candidate) && !Map.Props.Any(ci => ci.Unit == candidate) && !Map.Terrain.Any(cj => cj.Unit == candidate)
                        && (Map.Units == null || !Map.Units.ContainsKey(candidate))) { taken.Add(candidate); return candidate; }
                    n++;
                }
            }

            // Rasenstreifen im Wechsel der zwei Grüntöne.
            if (o.Stripes)
            {
                // Roughly one stripe per 5 m, kept between 4 and 28. For L = 105 this gives
                // round(21) = 21, which the next line raises to 22, so each stripe is about 4.77 m
                // long.
                int count = Mathf.Clamp(Mathf.RoundToInt(L / 5f), 4, 28);
                if (count % 2 == 1) count++;   // gerade Anzahl legt die Mitte auf eine Naht.
                float sh = L / count;
                for (int i = 0; i < count; i++)
                {
                    // x is the stripe center. The first stripe starts exactly at -mid, and the
                    // last one ends at +mid.
                    float x = -mid + sh * (i + 0.5f);
                    props.Add(PitchStrip(f, new Vector2(0, x - sh * 0.5f), new Vector2(0, x + sh * 0.5f), W + 6f, PitchStripeTop, field, "Pitch", i % 2 == 0 ? o.GrassA : o.GrassB));
                }
                // Randstreifen hinter den Torlinien.
                foreach (float sign in new[] { -1f, 1f })
                    props.Add(PitchStrip(f, new Vector2(0, sign * mid), new Vector2(0, sign * (mid + 4f)), W + 6f, PitchStripeTop, field, "Pitch", o.GrassB));
            }

            // Linien: jedes Liniensegment für sich.
            if (o.Lines)
            {
                string col = o.LineColor;
                float lw = PitchLineWidth, top = PitchLineTop;
                void Line(float x0, float z0, float x1, float z1) => props.Add(PitchStrip(f, new Vector2(x0, z0), new Vector2(x1, z1), lw, top, field, "Pitch", null, col));
                // Both sidelines run half a line width past each goal line, so the corners are
                // closed.
                Line(-half, -mid - lw * 0.5f, -half, mid + lw * 0.5f);                    // linke Seitenlinie
                Line(half, -mid - lw * 0.5f, half, mid + lw * 0.5f);                      // rechte Seitenlinie
                Line(-half, -mid, half, -mid);                                            // Torlinie
                Line(-half, mid, half, mid);                                              // Torlinie
                Line(-half, 0f, half, 0f);                                                // Mittellinie
                // For W = 68 the radius is 10.2 m. Narrow pitches keep at least 3 m.
                float cr = Mathf.Max(3f, W * 0.15f);                                      // Mittelkreis als Kette kurzer Stücke
                for (int i = 0; i < 24; i++)
                {
                    // 24 chords of 15° each. Sin feeds x and Cos feeds z, so the first chord
                    // starts on the pitch axis at (0, cr).
                    float a0 = i * Mathf.PI * 2f / 24f, a1 = (i + 1) * Mathf.PI * 2f / 24f;
                    Line(cr * Mathf.Sin(a0), cr * Mathf.Cos(a0), cr * Mathf.Sin(a1), cr * Mathf.Cos(a1));
                }
                // Anstoßpunkt
                props.Add(PitchPart("prim:cylinder", f.World(0, top - (PitchSlab * 0.5f), 0), new Vector3(0, yaw, 0), new Vector3(0.50f, PitchSlab, 0.50f), field, "Pitch", null, col));

                // Strafraum und Torraum
                float boxD = L * 0.16f;                            // 16,5/105,0 – gleicher Anteil je Feldlänge
                // Box proportions scale with the pitch. For L = 105 and W = 68: boxD is 16.8, boxW
                // is min(66, 39.44) = 39.44, and goalD is 5.775.
                float boxW = Mathf.Min(W - 2f, W * 0.58f);         // 40,3/68,0
                float goalD = L * 0.055f;                          // 5,5/105,0
                // The goal area is at least 2 m wider than the goal and at least 28% of the width,
                // but stays 2 m narrower than the penalty box. With a goal width of 7.32 and W =
                // 68: max(9.32, 19.04) = 19.04, then min(37.44, 19.04) = 19.04.
                float goalW = Mathf.Min(boxW - 2f, Mathf.Max(o.GoalWidth + 2f, W * 0.28f)); // torbreit
                foreach (float end in new[] { -1f, 1f })
                {
                    float line = end * mid;
                    // Subtracting end times a distance always moves from the goal line toward the
                    // center, at both ends.
                    Line(-boxW * 0.5f, line, -boxW * 0.5f, line - end * boxD);            // Strafraum: Seite
                    Line(boxW * 0.5f, line, boxW * 0.5f, line - end * boxD);              // Strafraum: Seite
                    Line(-boxW * 0.5f, line - end * boxD, boxW * 0.5f, line - end * boxD);// Strafraum: Querlinie
                    Line(-goalW * 0.5f, line, -goalW * 0.5f, line - end * goalD);         // Torraum: Seite
                    Line(goalW * 0.5f, line, goalW * 0.5f, line - end * goalD);           // Torraum: Seite
                    Line(-goalW * 0.5f, line - end * goalD, goalW * 0.5f, line - end * goalD); // Torraum: Querlinie
                    // The penalty spot sits 10.5% of the length inside the goal line, which is
                    // 11.025 m for L = 105. Like the kick-off spot, it is a flat cylinder centered
                    // half a slab below the line top.
                    props.Add(PitchPart("prim:cylinder", f.World(0f, top - PitchSlab * 0.5f, line - end * L * 0.105f),
                        new Vector3(0f, yaw, 0f), new Vector3(0.35f, PitchSlab, 0.35f), field, "Pitch", null, col)); // Elfmeterpunkt
                }
            }

            // Eckfahnen: Stange silber, Fähnchen im Teamton.
            if (o.Flags)
                foreach (float ex in new[] { -1f, 1f })
                    foreach (float ez in new[] { -1f, 1f })
                    {
                        // The flags at the -mid end take the color of team 0, and the flags at
                        // +mid take team 1. This matches the side numbering of goals and spawns.
                        string team = TeamHex(ez < 0f ? 0 : 1);
                        props.Add(PitchPart("prim:cylinder", f.World(ex * half, 0.80f, ez * mid), new Vector3(0, yaw, 0), new Vector3(0.06f, 1.6f, 0.06f), field, "Pitch", null, "#F2F2F2"));
                        // The flag is pushed 0.27 m further along its own end's sign, so it lies
                        // beyond the goal line.
                        props.Add(PitchPart("prim:cube", f.World(ex * half, 1.38f, ez * mid + ez * 0.27f), new Vector3(0, yaw, 0), new Vector3(PitchStripeTop, 0.38f, 0.50f), field, "Pitch", null, team));
                    }

            // Tore, eines je Torlinie, das erste um 180° gedreht; jedes mit seiner Torzone.
            var zones = new List<HazardSpec>();
            if (o.Goals)
                for (int side = 0; side < 2; side++)
                {
                    // Side 0 sits on the -mid goal line. It is turned by 180° so both goals share
                    // the same orientation relative to the center.
                    float e = side == 0 ? -1f : 1f;
                    Vector3 gp = f.World(0, 0, e * mid);
                    float gy = side == 0 ? yaw + 180f : yaw;
                    // Each goal gets a fresh unit of its own, separate from the field unit.
                    string goalUnit = NextUnit(GoalUnitStem);
                    props.AddRange(GoalFrameParts(gp, gy, o.GoalWidth, o.GoalHeight, o.GoalDepth, goalUnit, o));
                    zones.Add(GoalZone(gp, gy, o.GoalWidth, o.GoalHeight, o.GoalDepth, side));
                }

            // Anstoßzone in der Feldmitte, falls die Map noch keine hat.
            if (o.Kickoff && KickoffZoneIndex() < 0)
            {
                // A 4 m cube centered 2 m above the local origin, so its bottom rests at pitch
                // height. The effect ball with amount 0 is what KickoffZoneIndex looks for.
                var kp = f.World(0f, 2.0f, 0f);
                zones.Add(new HazardSpec { Type = "zone", Template = "Effektzone", Segment = -1, Group = "Goals",
                    Pos = Arr(kp), Rot = new float[3], Size = new[] { 4f, 4f, 4f },
                    Effects = new List<EffectSpec> { new EffectSpec { Kind = "ball", Amount = 0f } } });
            }

            // Spawns je Team.
            int spawned = 0;
            if (o.SpawnsPerTeam > 0)
            {
                // Two teams must exist before spawn indices are written into Map.Teams.List[side].
                // Existing teams and spawns are kept.
                Map.Spawns ??= new SpawnSpec();
                while (Map.Teams == null) Map.Teams = new TeamsSpec();
                while (Map.Teams.List.Count < 2) Map.Teams.List.Add(new TeamSpec());
                // Plätze als Anteile von Feldbreite und -länge, vor dem eigenen Tor; für das zweite Team gespiegelt.
                Vector2[] slots = {
                    new Vector2(-0.22f, -0.12f), new Vector2(0.22f, -0.12f),
                    new Vector2(-0.12f, -0.28f), new Vector2(0.12f, -0.28f),
                    new Vector2(0.00f, -0.40f), new Vector2(0.00f, -0.19f) };
                for (int side = 0; side < 2; side++)
                    for (int k = 0; k < o.SpawnsPerTeam; k++)
                    {
                        // k indexes the six-entry slots array, so SpawnsPerTeam has to be at most
                        // six here.
                        Vector2 slot = slots[k];
                        // Slots are fractions of W and L, and side 1 takes both with the sign
                        // flipped. With W = 68 and L = 105, slot (-0.22, -0.12) gives (-14.96,
                        // -12.6) for side 0 and (14.96, 12.6) for side 1. Each team therefore
                        // stands in front of its own goal.
                        float sx = side == 0 ? slot.x * W : -slot.x * W;
                        float sz = side == 0 ? slot.y * L : -slot.y * L;
                        Vector3 tgt = f.World(sx, 1f, sz);
                        // Side 1 faces the opposite way. Repeat keeps the yaw in [0, 360), so a
                        // yaw of 270 becomes 90 for side 1.
                        Map.Spawns.Points.Add(new SpawnPointSpec { Pos = Arr(tgt), Yaw = R(Mathf.Repeat(side == 0 ? yaw : yaw + 180f, 360f)) });
                        // The team stores the index of the point just appended, so this line must
                        // come right after the Add.
                        Map.Teams.List[side].Spawns.Add(Map.Spawns.Points.Count - 1);
                        spawned++;
                    }
                // Switches the spawn mode from "together" to "order" only when points were
                // actually added. Any other mode stays as it is.
                if (spawned > 0 && Map.Spawns.Mode == "together") Map.Spawns.Mode = "order";
            }

            var sels = new List<Sel>();
            // Each selection index is taken right after its Add, so it equals the final position
            // of that prop in Map.Props.
            foreach (var pp in props) { Map.Props.Add(pp); sels.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1)); }
            Map.Hazards ??= new List<HazardSpec>();
            foreach (var zz in zones) { Map.Hazards.Add(zz); sels.Add(new Sel(ForgeTag.Kind.Hazard, Map.Hazards.Count - 1)); }
            // SyncSpawns runs only when spawns changed. After that, the new parts and zones become
            // the whole selection before the single commit and rebuild.
            if (spawned > 0) SyncSpawns();
            Selection.Clear(); Selection.AddRange(sels);
            CommitAndRebuild(false);
            return Loc.Tr($"Spielfeld {L:0} × {W:0} m angelegt: {props.Count} Teile, {zones.Count} Zonen, {spawned} Spawns.",
                $"Pitch {L:0} × {W:0} m added: {props.Count} parts, {zones.Count} zones, {spawned} spawns.");
        }

        /// <summary>Baut um eine vorhandene Torzone einen Torrahmen: die Öffnung zeigt zur Feldmitte (Anstoßzone, sonst ein anderes Tor), die lange Achse der Zone wird zur Torbreite.
        /// Reste alter Torrahmen in der Nähe werden entfernt; zurück kommt die neue Unit, ausgewählt.</summary>
        internal static string BuildGoalFrame(int hazardIndex, PitchOptions o)
        {
            // Returns null for a missing map, a missing hazard list or an index out of range.
            // Nothing is changed in these cases.
            if (!HasMap || Map.Hazards == null || hazardIndex < 0 || hazardIndex >= Map.Hazards.Count) return null;
            var z = Map.Hazards[hazardIndex];
            if (z?.Pos == null || z.Size == null || z.Size.Length < 3) return null;
            Vector3 goal = TerrainBuilder.Vec(z.Pos);
            Vector3 scaleIn = TerrainBuilder.Vec(z.Size);
            // A missing or short Rot counts as no rotation.
            Quaternion zr = Quaternion.Euler(z.Rot != null && z.Rot.Length >= 3 ? new Vector3(z.Rot[0], z.Rot[1], z.Rot[2]) : Vector3.zero);
            // Feldmitte: die Anstoßzone, sonst ein anderes Tor – nie das eigene. Ohne beides: Rückseite der Zone.
            Vector3? center = null;
            // First pass: the first hazard with a ball effect, matched without regard to case.
            // Only when none is found does the second pass look for another zone with a goal
            // effect, skipping this one.
            for (int i = 0; i < Map.Hazards.Count && !center.HasValue; i++)
                if (Map.Hazards[i]?.Effects != null && Map.Hazards[i].Pos != null && Map.Hazards[i].Effects.Any(e => e != null && string.Equals(e.Kind, "ball", StringComparison.OrdinalIgnoreCase)))
                    center = TerrainBuilder.Vec(Map.Hazards[i].Pos);
            for (int i = 0; i < Map.Hazards.Count && !center.HasValue; i++)
                if (i != hazardIndex && Map.Hazards[i]?.Effects != null && Map.Hazards[i].Pos != null && Map.Hazards[i].Effects.Any(e => e != null && string.Equals(e.Kind, "goal", StringComparison.OrdinalIgnoreCase)))
                    center = TerrainBuilder.Vec(Map.Hazards[i].Pos);
            // n points horizontally from the goal toward the field center. With no reference
            // point, the zone's own back axis is used instead.
            Vector3 n = (center.HasValue ? center.Value - goal : zr * Vector3.back);
            n.y = 0f;
            // If the reference lies within about 0.01 m horizontally, there is no usable
            // direction, so the back axis is used.
            if (n.sqrMagnitude < 1e-4f) n = zr * Vector3.back;
            n.Normalize();
            Vector3 wAxis = zr * Vector3.right; wAxis.y = 0f; wAxis.Normalize();
            Vector3 dAxis = zr * Vector3.forward; dAxis.y = 0f; dAxis.Normalize();
            // This decides which local axis of the zone points more toward the center. If the
            // local right axis does, the zone's x size is its depth toward the field, and z is its
            // extent across.
            bool wAlongDepth = Mathf.Abs(Vector3.Dot(wAxis, n)) > Mathf.Abs(Vector3.Dot(dAxis, n));
            float oldD = wAlongDepth ? scaleIn.x : scaleIn.z, oldW = wAlongDepth ? scaleIn.z : scaleIn.x;
            Vector3 dAlong = wAlongDepth ? wAxis : dAxis;
            // dAlong is flipped so it always points away from the center, into the back of the
            // goal.
            if (Vector3.Dot(dAlong, n) > 0f) dAlong = -dAlong;
            // The value named depth is the cross extent plus 0.30. It is passed in GoalFrameParts'
            // third position, the same slot CreatePitch fills with the goal width. The value named
            // width is the along-n extent plus 0.35, and it fills the depth slot.
            float depth = oldW + 0.30f, height = scaleIn.y + PitchSlab, width = oldD + 0.35f;
            // wLine is the zone face toward the field, moved another 0.30 m toward the center, at
            // the zone's bottom height. For a zone 2 m deep it lies 1.3 m from the zone center.
            Vector3 wLine = goal - dAlong * (oldD * 0.5f + 0.30f); wLine.y = goal.y - scaleIn.y * 0.5f;
            // Heading of dAlong in degrees: (0, 0, 1) gives 0 and (1, 0, 0) gives 90. This matches
            // CreatePitch, where the goal at +mid keeps the pitch yaw and its back points away
            // from the center.
            float yaw = Mathf.Atan2(dAlong.x, dAlong.z) * Mathf.Rad2Deg;
            var near = new HashSet<string>(StringComparer.Ordinal);            // Tor-Units in der Nähe: werden ersetzt.
            foreach (var p in Map.Props)
            {
                if (!IsGoalUnit(p?.Unit) || p.Pos == null) continue;
                // A goal unit counts as near if any of its props lies within max(depth,
                // width)×0.75 + 1 of the new frame's middle. For depth 7.6 and width 2.35, that
                // radius is 6.7 m. Such a unit is removed as a whole.
                if ((TerrainBuilder.Vec(p.Pos) - (wLine + dAlong * width * 0.5f)).magnitude < Mathf.Max(depth, width) * 0.75f + 1f) near.Add(p.Unit);
            }
            // Runs backwards so removing an entry does not shift the indices still to be visited.
            // The tag is removed using the index the prop had.
            for (int i = Map.Props.Count - 1; i >= 0; i--)
                if (Map.Props[i]?.Unit != null && near.Contains(Map.Props[i].Unit)) { var s = new Sel(ForgeTag.Kind.Prop, i); Map.Props.RemoveAt(i); RemoveTag(s); }
            // Object lookups are invalidated after the removals, because prop indices have
            // shifted.
            InvalidateObjects();
            string g = ForgeUnits.NewName(Map, GoalUnitStem);
            var parts = GoalFrameParts(wLine, yaw, depth, height, width, g, o);
            var sels = new List<Sel>();
            foreach (var pp in parts) { Map.Props.Add(pp); sels.Add(new Sel(ForgeTag.Kind.Prop, Map.Props.Count - 1)); }
            Selection.Clear(); Selection.AddRange(sels);
            Commit();
            // Only the new props are built, not the whole map. They sit at the end of Map.Props,
            // so the earlier removals do not affect these indices.
            BuildProps(sels);
            return g;
        }

        /// <summary>Legt eine Anstoßzone (Effekt ball:0) über dem Boden unter dem Ball an und wählt sie aus.</summary>
        internal static void AddKickoffZoneAt(Vector3 ball)
        {
            if (!HasMap) return;
            // If the ray finds no terrain, the ground is assumed 1 m below the ball.
            float ground = ball.y - 1f;
            // The ray starts 2 m above the ball so terrain right at ball height is still hit, and
            // it reaches 60 m down. Only layers in TerrainMap count, and triggers are ignored.
            if (Physics.Raycast(ball + Vector3.up * 2f, Vector3.down, out var ray, 60f, ForgeMasks.TerrainMap, QueryTriggerInteraction.Ignore))
                ground = ray.point.y;
            Map.Hazards ??= new List<HazardSpec>();
            // As in CreatePitch, the 4 m cube centered 2 m above the ground stands on the ground.
            // No check for an existing kick-off zone is made here.
            Map.Hazards.Add(new HazardSpec { Type = "zone", Template = "Effektzone", Segment = -1, Group = "Goals",
                Pos = new[] { R(ball.x), R(ground + 2f), R(ball.z) }, Rot = new float[3], Size = new[] { 4f, 4f, 4f },
                Effects = new List<EffectSpec> { new EffectSpec { Kind = "ball", Amount = 0f } } });
            Selection.Clear(); Selection.Add(new Sel(ForgeTag.Kind.Hazard, Map.Hazards.Count - 1));
            CommitAndRebuild(false);
            Say(Loc.Tr("Anstoßpunkt am Ball gesetzt – mit 2 oder am Mittelgriff verschieben, der Ball wandert mit. Entf entfernt ihn wieder (dann liegt der Ball in der Mitte zwischen den Toren).",
                "Kick-off spot set at the ball – move it with 2 or the center handle, the ball follows. Delete removes it again (the ball then sits halfway between the goals)."), 6f, true);
        }

        /// <summary>
        /// Index of the first hazard with a ball effect, matched without regard to case, or -1 if
        /// there is none or no map. Other callers treat this as the kick-off zone.
        /// </summary>
        internal static int KickoffZoneIndex()
        {
            if (!HasMap || Map.Hazards == null) return -1;
            for (int i = 0; i < Map.Hazards.Count; i++)
                if (Map.Hazards[i]?.Effects != null && Map.Hazards[i].Effects.Any(e => e != null && string.Equals(e.Kind, "ball", StringComparison.OrdinalIgnoreCase))) return i;
            return -1;
        }

        /// <summary>Indexe der Torzonen ohne Torrahmen.</summary>
        internal static List<int> GoalZonesWithoutFrame() => HasMap ? MapValidator.GoalZonesWithoutFrame(Map) : new List<int>();

        /// <summary>Sichtbare Grenzen eines Teils: alle aktiven Renderer seines Objekts, sonst die gespeicherten Grenzen.</summary>
        private static Bounds? PlanetBoundsOf(Sel sel)
        {
            var g = ObjectOf(sel);
            if (g != null)
            {
                // Without includeInactive, GetComponentsInChildren skips renderers on inactive
                // objects. Disabled renderers and particle renderers are filtered out below.
                var rends = g.GetComponentsInChildren<Renderer>();
                Bounds? lb = null;
                foreach (var ren in rends)   // nur aktive Renderer, ohne Partikel.
                    if (ren != null && ren.enabled && !(ren is ParticleSystemRenderer))
                    {
                        if (lb == null) lb = ren.bounds;
                        else { var eb = lb.Value; eb.Encapsulate(ren.bounds); lb = eb; }
                    }
                // Falls back to the stored bounds when the object is missing or no renderer
                // qualified.
                if (lb != null) return lb;
            }
            return BoundsOf(sel);
        }

        /// <summary>Kugelradius: weiteste Ausdehnung vom Mittelpunkt × 1,5 + 5 m, mindestens 5 m, gerundet.</summary>
        internal static float PlanetRadiusFor(Bounds b) => PlanetRadiusFor(b, b.center);

        internal static float PlanetRadiusFor(Bounds b, Vector3 c)
        {
            // far holds, per axis, the larger distance from c to the two faces of the box. The
            // radius uses the largest component rather than the true diagonal. For extents (4, 2,
            // 6) around c, far is (4, 2, 6), which gives 6×1.5 + 5 = 14.
            var far = Vector3.Max(b.max - c, c - b.min);
            float diagonal = Mathf.Max(far.x, Mathf.Max(far.y, far.z));
            return Mathf.Round(Mathf.Max(5f, diagonal * 1.5f + 5f));
        }

        /// <summary>Kugelmitte: bei einem Felsbrocken die Mitte seiner größten Kugel, sonst die Mitte der sichtbaren Grenzen.</summary>
        private static Vector3 PlanetCenterOf(Sel sel, Bounds visible)
        {
            // Only rocks with an op list get special treatment. Everything else, and any rock
            // without a suitable sphere, uses the center of the visible bounds.
            if (sel.Kind == ForgeTag.Kind.Rock && Map.Rocks != null && sel.Index >= 0 && sel.Index < Map.Rocks.Count && Map.Rocks[sel.Index]?.Ops != null)
            {
                var r = Map.Rocks[sel.Index];
                RockOp best = null; float bestW = 0f;
                foreach (var o in r.Ops)
                    if (o != null && o.Op == "add" && o.Shape == "sphere" && o.Size != null && o.Size.Length >= 1)
                    {
                        // Missing y or z sizes repeat x, so size [3] counts as 3×3×3 = 27. Because
                        // the comparison with 0 is strict, spheres of zero size are never chosen.
                        float x = o.Size[0], y = o.Size.Length > 1 ? o.Size[1] : x, z = o.Size.Length > 2 ? o.Size[2] : x;
                        if (x * y * z > bestW) { bestW = x * y * z; best = o; }
                    }
                // The op position is added to the rock position unrotated. If the op has no
                // position, the rock position is used.
                if (best != null) return TerrainBuilder.Vec(r.Pos) + (best.Pos != null && best.Pos.Length >= 3 ? new Vector3(best.Pos[0], best.Pos[1], best.Pos[2]) : Vector3.zero);
            }
            return visible.center;
        }

        /// <summary>Weltpunkt → Versatz lokal zum Anker, auf 0,1 gerundet; null, wenn kaum ein Versatz bleibt.</summary>
        private static float[] PlanetOffset(Transform anchor, Vector3 world)
        {
            float R(float v) => Mathf.Round(v * 10f) / 10f;
            // The offset is expressed in the anchor's rotation but not its scale, so it stays in
            // world units.
            var local = Quaternion.Inverse(anchor.rotation) * (world - anchor.position);
            local = new Vector3(R(local.x), R(local.y), R(local.z));
            // The check uses a squared length of 0.05 m, and it runs after rounding. Any component
            // of 0.1 or more keeps the offset. For example, (0.04, 0, 0) rounds to zero and
            // returns null, while 0.06 becomes 0.1 and is kept.
            return local.sqrMagnitude >= 0.0025f ? new[] { local.x, local.y, local.z } : null;
        }

        /// <summary>Kugel eines einzelnen Teils: Prop, Terrain, Felsbrocken. null: keine.</summary>
        internal static PlanetSpec PlanetOf(Sel sel)
        {
            // A kind that is not handled, or an index out of range, returns null. The stored
            // Planet may also be null.
            if (!HasMap || sel.Index < 0) return null;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Prop: return sel.Index < Map.Props.Count ? Map.Props[sel.Index].Planet : null;
                case ForgeTag.Kind.Terrain: return sel.Index < Map.Terrain.Count ? Map.Terrain[sel.Index].Planet : null;
                case ForgeTag.Kind.Rock: return Map.Rocks != null && sel.Index < Map.Rocks.Count ? Map.Rocks[sel.Index].Planet : null;
            }
            return null;
        }

        private static bool SetPlanetOf(Sel sel, PlanetSpec planet)
        {
            if (!HasMap || sel.Index < 0) return false;
            switch (sel.Kind)
            {
                // An index out of range breaks out of the switch and returns false, so nothing is
                // written.
                case ForgeTag.Kind.Prop: if (sel.Index >= Map.Props.Count) break; Map.Props[sel.Index].Planet = planet; return true;
                case ForgeTag.Kind.Terrain: if (sel.Index >= Map.Terrain.Count) break; Map.Terrain[sel.Index].Planet = planet; return true;
                case ForgeTag.Kind.Rock: if (Map.Rocks == null || sel.Index >= Map.Rocks.Count) break; Map.Rocks[sel.Index].Planet = planet; return true;
            }
            return false;
        }

        /// <summary>Kugelfähig: Terrain und Felsbrocken immer, Props weder als NPC noch mit PhotonView.</summary>
        internal static bool CanHavePlanet(Sel sel)
        {
            if (!HasMap || sel.Index < 0) return false;
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Terrain: return sel.Index < Map.Terrain.Count;
                case ForgeTag.Kind.Rock: return Map.Rocks != null && sel.Index < Map.Rocks.Count;
                case ForgeTag.Kind.Prop:
                    // NPC props are never eligible. Other props are eligible unless their live
                    // object carries a PhotonView.
                    if (sel.Index >= Map.Props.Count || LorviNex.Npc.NpcCatalog.Is(Map.Props[sel.Index].Prefab)) return false;
                    var po = ObjectOf(sel);
                    // A prop whose object is not built yet counts as eligible.
                    return po == null || po.GetComponent<Photon.Pun.PhotonView>() == null;
                default: return false;
            }
        }

        /// <summary>
        /// No range checks are made here. Callers only pass selections that SetPlanetOf has already
        /// accepted.
        /// </summary>
        private static string PlanetLabel(Sel sel)
        {
            switch (sel.Kind)
            {
                case ForgeTag.Kind.Prop: return Map.Props[sel.Index].Prefab;
                case ForgeTag.Kind.Terrain: return Map.Terrain[sel.Index].Id;
                case ForgeTag.Kind.Rock: return Map.Rocks[sel.Index].Id;
                default: return "Planet";
            }
        }

        /// <summary>Macht aus der Auswahl eine Kugel: für den Verbund, für ein einzelnes Teil oder sonst als Kugelzone.
        /// Mehrere lose Terrain- und Prop-Teile werden dafür zuerst zu einem Verbund.</summary>
        internal static string MakePlanet()
        {
            if (!HasMap || Selection.Count == 0) return null;
            string unit = SelectedUnit();
            // Grouping happens only when there is no selected unit, more than one entry is
            // selected, and every entry is terrain or an eligible prop. A selection that contains
            // a rock falls through to the zone case.
            if (unit == null && Selection.Count > 1
                && Selection.All(s => s.Kind == ForgeTag.Kind.Terrain
                    || (s.Kind == ForgeTag.Kind.Prop && CanHavePlanet(s))))
                unit = GroupSelection();
            if (unit != null)
                return MakeUnitPlanet(unit) ? Loc.Tr("Verbund ", "group ") + unit : null;
            if (Selection.Count == 1 && CanHavePlanet(Selection[0]))
                return MakeEntryPlanet(Selection[0]) ? Describe(Selection[0]) : null;
            // An empty string means a zone was created. null means nothing was made, which callers
            // can tell apart from a label.
            return MakePlanetZone() >= 0 ? "" : null;
        }

        /// <summary>Kugel um ein einzelnes Teil.</summary>
        private static bool MakeEntryPlanet(Sel sel)
        {
            var g = ObjectOf(sel);
            var bounds = PlanetBoundsOf(sel);
            if (g == null || !bounds.HasValue) return false;
            var world = PlanetCenterOf(sel, bounds.Value);
            // The radius is measured from the chosen center, not the bounds center. A rock whose
            // largest sphere is off-center therefore gets a larger sphere.
            var spec = new PlanetSpec { Radius = PlanetRadiusFor(bounds.Value, world), Edge = 10f, Center = PlanetOffset(g.transform, world) };
            // The spec is stored before Commit, so the commit includes it. Only after that is it
            // attached to the live object.
            if (!SetPlanetOf(sel, spec)) return false;
            Commit();
            ForgePlanet.Attach(g, spec, null, PlanetLabel(sel));
            return true;
        }

        /// <summary>Kugel für einen Verbund: getragen vom größten Teil, Mitte in dessen Grenzen, Radius über den ganzen Verbund.</summary>
        private static bool MakeUnitPlanet(string unit)
        {
            // Only members that can take a planet and have bounds count, both for choosing the
            // body and for the overall bounds.
            if (!LargestMember(unit, out var body, out var all, out var bodyBounds)) return false;
            var g = ObjectOf(body);
            if (g == null) return false;
            var world = bodyBounds.center;
            // The center is the body's bounds center, but the radius spans all eligible members
            // measured from that point.
            var spec = new PlanetSpec { Radius = PlanetRadiusFor(all, world), Edge = 10f, Center = PlanetOffset(g.transform, world) };
            if (!SetPlanetOf(body, spec)) return false;
            Commit();
            ForgePlanet.Attach(g, spec, null, PlanetLabel(body));
            return true;
        }

        /// <summary>Größtes kugelfähiges Teil des Verbunds samt dessen Grenzen und den Grenzen aller kugelfähigen Teile.</summary>
        /// <returns>false, wenn der Verbund kein solches Teil hat.</returns>
        private static bool LargestMember(string unit, out Sel body, out Bounds all, out Bounds bodyBounds)
        {
            body = default; all = default; bodyBounds = default;
            // best starts at -1 so the first member wins even with zero volume, for example a flat
            // part.
            bool any = false; float best = -1f;
            foreach (var s in MembersOf(unit))
            {
                if (!CanHavePlanet(s)) continue;
                var b = PlanetBoundsOf(s);
                if (!b.HasValue) continue;
                if (!any) all = b.Value; else all.Encapsulate(b.Value);
                any = true;
                // Size is the bounds volume. Among equal volumes, the earlier member is kept.
                float size = b.Value.size.x * b.Value.size.y * b.Value.size.z;
                if (size > best) { best = size; body = s; bodyBounds = b.Value; }
            }
            return any;
        }

        /// <summary>
        /// The first member of the unit whose entry carries a planet spec, or null if none does.
        /// </summary>
        internal static Sel? PlanetMemberOf(string unit)
        {
            foreach (var s in MembersOf(unit))
                if (PlanetOf(s) != null) return s;
            return null;
        }

        /// <summary>Entfernt die Kugel eines Verbunds (seine eigene oder die des Teils, das sie trägt), ohne Verbund die des ersten ausgewählten Teils.</summary>
        internal static bool RemovePlanet(string unit)
        {
            if (!HasMap) return false;
            if (unit != null)
            {
                // A planet stored on the unit itself takes priority. Clearing it needs SyncUnits,
                // not a per-object Attach.
                var u = ForgeUnits.SpecOf(Map, unit);
                if (u?.Planet != null) { u.Planet = null; Commit(); SyncUnits(); return true; }
                // Otherwise the member that carries the sphere is cleared, and Attach is called
                // again on its object with a null spec.
                var m = PlanetMemberOf(unit);
                if (m == null) return false;
                SetPlanetOf(m.Value, null);
                Commit();
                ForgePlanet.Attach(ObjectOf(m.Value), null, null, null);
                return true;
            }
            // Without a unit, only the first selected entry is looked at. The result is false if
            // it has no planet.
            if (Selection.Count == 0 || PlanetOf(Selection[0]) == null) return false;
            var s = Selection[0];
            SetPlanetOf(s, null);
            Commit();
            ForgePlanet.Attach(ObjectOf(s), null, null, null);
            return true;
        }
    }
}
