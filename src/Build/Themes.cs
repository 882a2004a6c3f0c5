/*
 * Builds three themed layouts (a city district, a cathedral and a factory) as lists of terrain
 * pieces, placed props, hazard zones, unresolved prefab names and summary notes. Each builder
 * creates a Ctx holding the ground-snapped centre, the yaw and a random source seeded from the
 * seed argument. It works out positions in a local frame, and Ctx.Prop turns each one into a world
 * position, optionally snaps it to the ground, records it and grows the output bounds. Random
 * choices repeat for the same seed because every draw comes from that one Random in a fixed order.
 * CityBlock and Factory set the shared static Generators.Thickness before making terrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    internal static class Themes
    {
        private const string City = "asset:city/";
        private const string Basilica = "asset:basilika/";

        /// <summary>
        /// Rounds to two decimals for stored coordinates: 3.14159 becomes 314.159, then 314, then
        /// 3.14.
        /// </summary>
        private static float R(float v) { return Mathf.Round(v * 100f) / 100f; }

        internal sealed class Output
        {
            /// <summary>
            /// Only set once Grow has run. Until then it holds the default zero bounds.
            /// </summary>
            internal Bounds Bounds;
            internal readonly List<TerrainSpec> Terrain = new List<TerrainSpec>();
            internal readonly List<PropSpec> Props = new List<PropSpec>();
            internal readonly List<HazardSpec> Hazards = new List<HazardSpec>();
            /// <summary>
            /// Each prefab name the catalog could not resolve, listed once. Those props are skipped
            /// and do not affect Bounds.
            /// </summary>
            internal readonly List<string> Missing = new List<string>();
            internal readonly List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Per-build state shared by every placement in one builder call. The Random inside it must
        /// be used in a fixed order for a seed to reproduce a layout.
        /// </summary>
        private sealed class Ctx
        {
            internal Vector3 Center;
            internal float Yaw;
            internal System.Random Rng;
            internal readonly Output Out = new Output();
            /// <summary>
            /// Lets the first grown point replace the default bounds, so the origin is not wrongly
            /// included.
            /// </summary>
            internal bool First = true;

            internal Quaternion Rot { get { return Quaternion.Euler(0, Yaw, 0); } }

            /// <summary>
            /// Rotates about Y by Yaw, then offsets by Center. With yaw 90, local (1,0,0) maps to
            /// Center + (0,0,-1).
            /// </summary>
            internal Vector3 World(Vector3 local) { return Center + (Rot * local); }

            /// <summary>
            /// The yaw argument is relative to the build's yaw. When scale3 is given it replaces
            /// the uniform scale.
            /// </summary>
            internal void Prop(string name, Vector3 local, float yaw = 0, float scale = 1, bool snap = true, float[] scale3 = null)
            {
                GameObject _;
                if (!PrefabCatalog.TryGet(name, out _))
                {
                    // Returns before any bounds growth, so a missing prefab leaves no trace apart
                    // from its name.
                    if (!Out.Missing.Contains(name)) Out.Missing.Add(name);
                    return;
                }
                Vector3 p = World(local);
                // With snap off, the local y stays as a height above the snapped centre, as the
                // spires and roofs use it.
                if (snap) p.y = Generators.GroundY(p, p.y);
                // The stored yaw is wrapped into [0,360): a build yaw of 300 plus a prop yaw of 90
                // is stored as 30.
                Out.Props.Add(new PropSpec
                {
                    Prefab = name,
                    Pos = new float[] { R(p.x), R(p.y), R(p.z) },
                    Rot = new float[] { 0, R(Mathf.Repeat(Yaw + yaw, 360)), 0 },
                    Scale = scale3 ?? new float[] { scale, scale, scale },
                    SnapToGround = snap,
                    NestedGeneration = false,
                    Segment = SegmentFocus.Focus,
                });
                // Bounds cover only prop pivot points, not their geometry.
                Grow(p);
            }

            internal void Grow(Vector3 p)
            {
                if (First) { Out.Bounds = new Bounds(p, Vector3.zero); First = false; return; }
                Out.Bounds.Encapsulate(p);
            }

            /// <summary>
            /// Uniform in [a, b), since NextDouble is in [0, 1).
            /// </summary>
            internal float Rand(float a, float b) { return a + ((float)Rng.NextDouble() * (b - a)); }
            /// <summary>
            /// An empty list would fail at the indexer, because Next(0) returns 0.
            /// </summary>
            internal T Pick<T>(IList<T> list) { return list[Rng.Next(list.Count)]; }
        }

        /// <summary>
        /// Lays out a blocksX × blocksZ grid of building plots separated by streets. With blockSize
        /// 20 and streetWidth 8, pitch is 28. With 3 blocks, sizeX is 3·28+8 = 92.
        /// </summary>
        internal static Output CityBlock(Vector3 center, float yaw, int blocksX, int blocksZ, float blockSize,
            float streetWidth, int seed, bool climbable, float thickness)
        {
            // The centre height is snapped to the ground, so unsnapped local heights are measured
            // from the ground.
            Ctx x = new Ctx { Center = new Vector3(center.x, Generators.GroundY(center, center.y), center.z), Yaw = yaw, Rng = new System.Random(seed) };
            blocksX = Mathf.Clamp(blocksX, 1, 8);
            blocksZ = Mathf.Clamp(blocksZ, 1, 8);
            float pitch = blockSize + streetWidth;
            float sizeX = blocksX * pitch + streetWidth;
            float sizeZ = blocksZ * pitch + streetWidth;
            Generators.Thickness = thickness;
            TerrainSpec floor = Generators.Floor("stadt_strasse_1", x.Center, sizeX, sizeZ, Mathf.Min(4f, blockSize / 2f), yaw, "");
            x.Out.Terrain.Add(floor);
            // Puts the centre in the bounds even if every prop is missing.
            x.Grow(x.Center);

            // Building kits rising row by row toward the back.
            string[] kitFront = { City + "Balkonhaus", City + "Parkhaus", City + "Hochhaus_Beton" };
            string[] kitMid = { City + "Hochhaus_Beton", City + "Kletterturm", City + "Hochhaus_Glas" };
            string[] kitBack = { City + "Hochhaus_Glas", City + "Hochhaus_Turm", City + "Kletterturm" };

            // Centre of the first plot. In the 92 m example this is -46+8+10 = -28, giving plots
            // at -28, 0 and 28.
            float startX = -sizeX * 0.5f + streetWidth + blockSize * 0.5f;
            float startZ = -sizeZ * 0.5f + streetWidth + blockSize * 0.5f;
            // Records every building with an estimated height, so the tallest can be found
            // afterwards.
            List<(Vector3 local, string kind, float est)> skyscrapers = new List<(Vector3, string, float)>();
            for (int bz = 0; bz < blocksZ; bz++)
            {
                for (int bx = 0; bx < blocksX; bx++)
                {
                    Vector3 local = new Vector3(startX + (bx * pitch), 0, startZ + (bz * pitch));
                    // Depth fraction of the row. With 3 rows it gives 0, 0.5 and 1 (front, middle,
                    // back kit). A single row gets 0.5, the middle kit.
                    float rowT = blocksZ > 1 ? bz / (float)(blocksZ - 1) : 0.5f;
                    string[] kit = rowT < 0.34f ? kitFront : rowT < 0.67f ? kitMid : kitBack;
                    string kind = x.Pick(kit);
                    // Checks are ordinal and case-sensitive, so "Kletterturm" does not match
                    // "Turm" and gets 60, while "Hochhaus_Turm" gets 90. "Parkhaus" falls through
                    // to 10. The estimate only picks the peak and fills the note.
                    float est = kind.EndsWith("Turm", StringComparison.Ordinal) ? 90 : kind.EndsWith("Glas", StringComparison.Ordinal) ? 60 : kind.EndsWith("Kletterturm", StringComparison.Ordinal) ? 60
                        : kind.EndsWith("Beton", StringComparison.Ordinal) ? 50 : kind.EndsWith("Balkonhaus", StringComparison.Ordinal) ? 24 : 10;
                    skyscrapers.Add((local, kind, est));
                    // A random quarter turn: 0, 90, 180 or 270 degrees.
                    x.Prop(kind, local, x.Rng.Next(4) * 90f, 1, true);
                    // These draws happen only when climbable is set, so toggling it changes every
                    // later random choice for the same seed.
                    if (climbable)
                    {
                        string wall = x.Rng.Next(2) == 0 ? City + "Feuerleiter" : City + "Kletterfassade";
                        // Placed 1.2 m outside the plot's -Z edge, before the build yaw is
                        // applied.
                        x.Prop(wall, local + new Vector3(0, 0, -blockSize * 0.5f - 1.2f), 0, 1, true);
                        if (x.Rng.Next(3) == 0) x.Prop(City + "Baugeruest", local + new Vector3(blockSize * 0.5f + 1.5f, 0, 0), 90, 1, true);
                    }
                }
            }
            // Tallest block gets the tower crane; the water tank and chimney mark the corners.
            (Vector3 c, string k, float est) peak = skyscrapers.OrderByDescending(b => b.est).First();
            // The list always has at least one entry because of the clamps. Among equal estimates,
            // OrderByDescending keeps the first added building. The crane stands 4 m beyond that
            // plot's +X edge.
            x.Prop(City + "Turmkran", peak.c + new Vector3(blockSize * 0.5f + 4, 0, 0), 180, 1, true);
            // The water tank and chimney sit at the two back street intersections, +X+Z and -X+Z.
            x.Prop(City + "Wassertank", new Vector3(sizeX * 0.5f - streetWidth * 0.5f, 0, sizeZ * 0.5f - streetWidth * 0.5f), 0, 1, true);
            x.Prop(City + "Schornstein", new Vector3(-sizeX * 0.5f + streetWidth * 0.5f, 0, sizeZ * 0.5f - streetWidth * 0.5f), 0, 1, true);

            // Street furniture along the avenues.
            string[] cars = { City + "Auto_Rot", City + "Auto_Blau", City + "Auto_Weiss", City + "Lieferwagen" };
            // Street lines running along Z. There are blocksX+1 of them, at the street centres:
            // -42, -14, 14 and 42 in the 92 m example.
            for (int ax = 0; ax <= blocksX; ax++)
            {
                float avenueX = -sizeX * 0.5f + streetWidth * 0.5f + (ax * pitch);
                // Lamps start 6 m inside the front edge and go every 12 m while z is more than 3 m
                // short of the back. The 92 m example gives seven lamps, from -40 to 32.
                for (float z = -sizeZ * 0.5f + 6; z < sizeZ * 0.5f - 3; z += 12f)
                {
                    x.Prop(City + "Strassenlaterne", new Vector3(avenueX - streetWidth * 0.5f + 0.8f, 0, z), 90, 1, true);
                    // One chance in three of a vehicle, shifted up to 1.5 m sideways and 3 m along
                    // the street.
                    if (x.Rng.Next(3) == 0) x.Prop(x.Pick(cars), new Vector3(avenueX + x.Rand(-1.5f, 1.5f), 0, z + x.Rand(-3f, 3f)),
                        x.Rng.Next(2) == 0 ? 0f : 180f, 1, true);
                }
            }
            for (int az = 0; az <= blocksZ; az++)
            {
                float avenueZ = -sizeZ * 0.5f + streetWidth * 0.5f + (az * pitch);
                // The stop sign and the bench each appear with a 50% chance. The bench's position
                // draw happens only when it is placed.
                if (x.Rng.Next(2) == 0) x.Prop(City + "Schild_Stop", new Vector3(-sizeX * 0.5f + streetWidth + 1f, 0, avenueZ - streetWidth * 0.5f + 1f), 0, 1, true);
                if (x.Rng.Next(2) == 0) x.Prop(City + "Parkbank", new Vector3(x.Rand(-sizeX * 0.4f, sizeX * 0.4f), 0, avenueZ + streetWidth * 0.5f - 1.2f), 180, 1, true);
            }
            // The billboard stands at the front-left intersection, turned 45 degrees.
            x.Prop(City + "Werbetafel", new Vector3(-sizeX * 0.5f + streetWidth * 0.5f, 0, -sizeZ * 0.5f + streetWidth * 0.5f), 45, 1, true);
            x.Prop(City + "Statue_Bronze", new Vector3(0, 0, -sizeZ * 0.5f + streetWidth * 0.5f), 180, 1, true);
            // The substring strips the prefix, which every kit name carries. peak.c is in local
            // coordinates.
            x.Out.Notes.Add(string.Format("Viertel {0:0} × {1:0} m, {2} Gebäude, höchstes: {3} ({4:0} m) bei lokal {5}.", sizeX, sizeZ,
                skyscrapers.Count, peak.k.Substring(City.Length), peak.est, peak.c));
            return x.Out;
        }

        /// <summary>
        /// Fixed-size church along +Z. With 3 nave segments, naveEnd = -18+2+36 = 20.
        /// </summary>
        internal static Output Cathedral(Vector3 center, float yaw, int naveSegments, bool bigTowers, int seed)
        {
            Ctx x = new Ctx { Center = new Vector3(center.x, Generators.GroundY(center, center.y), center.z), Yaw = yaw, Rng = new System.Random(seed) };
            naveSegments = Mathf.Clamp(naveSegments, 1, 8);
            float span = 12f;          // one bay
            float naveW = 20f;
            float frontZ = -18f;       // entrance at the -Z end; everything continues toward +Z
            float naveEnd = frontZ + 2f + naveSegments * span;
            string tower = Basilica + (bigTowers ? "Turmschaft_Gross" : "Turmschaft");
            string spire = Basilica + (bigTowers ? "Turmspitze_Gross" : "Turmspitze");
            // The height at which the unsnapped spire is placed above the shaft.
            float towerH = bigTowers ? 36f : 24f;

            // The stair base lies 6 m in front of the portal.
            x.Prop(Basilica + "Treppensockel", new Vector3(0, 0, frontZ - 6), 0, 1, true);
            x.Prop(Basilica + "Portalfassade", new Vector3(0, 0, frontZ), 0, 1, true);
            // Towers stand 4.5 m outside each nave wall, at x = ±14.5.
            foreach (float side in new[] { -(naveW * 0.5f + 4.5f), naveW * 0.5f + 4.5f })
            {
                x.Prop(tower, new Vector3(side, 0, frontZ), 0, 1, true);
                // Unsnapped, so the spire height is measured from the centre's ground height, not
                // from the ground under the tower.
                x.Prop(spire, new Vector3(side, towerH, frontZ), 0, 1, false);
            }

            // The nave: bays with walls, roof, flying buttresses and finials at eaves height.
            for (int i = 0; i < naveSegments; i++)
            {
                // Bay centres start at -10 and step by 12 m.
                float zc = frontZ + 2f + (span * (i + 0.5f));
                // Walls are turned 90 and 270 degrees so the two sides mirror each other.
                x.Prop(Basilica + "Kirchenwand", new Vector3(-naveW * 0.5f, 0, zc), 90, 1, true);
                x.Prop(Basilica + "Kirchenwand", new Vector3(naveW * 0.5f, 0, zc), 270, 1, true);
                // Raised 14 m and stretched on X only by naveW/12, about 1.67 for the 20 m nave.
                x.Prop(Basilica + "Steildach", new Vector3(0, 14, zc), 0, 1, false, new[] { naveW / 12f, 1, 1 });
                x.Prop(Basilica + "Strebepfeiler", new Vector3(-naveW * 0.5f - 2.2f, 0, zc), 90, 1, true);
                x.Prop(Basilica + "Strebepfeiler", new Vector3(naveW * 0.5f + 2.2f, 0, zc), 270, 1, true);
                // Finials mark the start of each bay, at z -16, -4 and 8 for three bays, so the
                // far end of the nave gets none.
                x.Prop(Basilica + "Fiale", new Vector3(-naveW * 0.5f, 14, zc - span * 0.5f), 0, 1, false);
                x.Prop(Basilica + "Fiale", new Vector3(naveW * 0.5f, 14, zc - span * 0.5f), 0, 1, false);
            }
            x.Prop(Basilica + "Rosettenwand", new Vector3(0, 0, naveEnd + 1.5f), 180, 1, true);             // the rose window wall closes the end

            // Yard dressing: an arcade to one side, ball trees and bushes.
            x.Prop(Basilica + "Arkade", new Vector3(naveW * 0.5f + 9f, 0, frontZ + 2f + (span * naveSegments) * 0.5f), 90, 1, true);
            // Six trees alternating small and large. Their random positions are not checked
            // against the building.
            for (int i = 0; i < 6; i++)
            {
                string bush = Basilica + (i % 2 == 0 ? "Kugelbaum" : "Kugelbaum_Gross");
                x.Prop(bush, new Vector3(x.Rand(-30, 30), 0, x.Rand(frontZ - 20, naveEnd + 10)), x.Rand(0, 360), 1, true);
            }
            for (int i = 0; i < 8; i++)
            {
                x.Prop(Basilica + "Kugelbusch", new Vector3(x.Rand(-26, 26), 0, x.Rand(frontZ - 16, naveEnd + 8)), x.Rand(0, 360), 1, true);
            }
            // frontZ-6 is the stair base, at z = -24.
            x.Out.Notes.Add(string.Format("Kathedrale: Langhaus {0:0} m, Türme {1:0} m Schaft + Spitze, Eingang bei lokal Z {2:0} (Blick nach −Z).",
                naveSegments * span, towerH, frontZ - 6));
            return x.Out;
        }

        /// <summary>
        /// A row of hall shells whose roofs rise 3 m per hall, set in a yard. With 3 halls, totalW
        /// = 3·34+10 = 112.
        /// </summary>
        internal static Output Factory(Vector3 center, float yaw, int halls, int seed, float thickness)
        {
            Ctx x = new Ctx { Center = new Vector3(center.x, Generators.GroundY(center, center.y), center.z), Yaw = yaw, Rng = new System.Random(seed) };
            halls = Mathf.Clamp(halls, 1, 6);
            Generators.Thickness = thickness;
            float hallW = 24f;
            float hallD = 16f;
            float climb = 10f;     // roof height of the first hall; each further hall is 3 m higher
            float gap = 10f;
            float totalW = (halls * (hallW + gap)) + gap;
            // The yard is 40 m deeper than a hall, so 56 m.
            TerrainSpec yard = Generators.Floor("fabrik_hof_1", x.Center, totalW, hallD + 40f, 4f, yaw, "");
            x.Out.Terrain.Add(yard);
            x.Grow(x.Center);

            for (int i = 0; i < halls; i++)
            {
                // A hall shell.
                Vector3 localCenter = new Vector3(-totalW * 0.5f + gap + (hallW * 0.5f) + (i * (hallW + gap)), 0, 0);
                // Room builds axis-aligned shells, so the hall is laid out unturned around its world
                // centre and each piece is then turned about that centre by the factory's yaw.
                Vector3 hall = x.World(localCenter);
                // Corners of the hall's axis-aligned box around its world centre, before rotation.
                Vector3 lo = hall + new Vector3(-hallW * 0.5f, 0, -hallD * 0.5f);
                Vector3 hi = hall + new Vector3(hallW * 0.5f, 0, hallD * 0.5f);
                float roof = climb + (i * 3f);
                foreach (TerrainSpec room in Generators.Room(lo, hi, roof, "", false))
                {
                    // Each shell piece gets a fresh unique id with this prefix.
                    room.Id = EditorSession.UniqueId("fabrik_halle_1");
                    // Turns the piece's origin about the hall centre: o = hall + Rot·(origin −
                    // hall).
                    Vector3 o = hall + (x.Rot * (new Vector3(room.Origin[0], room.Origin[1], room.Origin[2]) - hall));
                    room.Origin = new float[] { R(o.x), R(o.y), R(o.z) };
                    // The piece's own yaw is advanced by the factory yaw and wrapped into [0,360).
                    room.Rot[1] = R(Mathf.Repeat(room.Rot[1] + yaw, 360));
                    x.Out.Terrain.Add(room);
                }

                // A chimney on each roof, scaffolding at the front, a fire escape up the side.
                x.Prop(City + "Schornstein", localCenter + new Vector3(hallW * 0.5f - 3f, roof, hallD * 0.5f - 3f), 0, 1, false);
                // Scaffolding stands 1.6 m in front of the hall's -Z wall.
                x.Prop(City + "Baugeruest", localCenter + new Vector3(0, 0, -hallD * 0.5f - 1.6f), 0, 1, true);
                x.Prop(City + "Feuerleiter", localCenter + new Vector3(-hallW * 0.5f - 1.2f, 0, 0), 90, 1, true);

                // Heat over the chimney.
                Vector3 chimneyTop = x.World(localCenter + new Vector3(hallW * 0.5f - 3f, roof + 20f, hallD * 0.5f - 3f));
                // The zone is centred 20 m above the chimney base. Its position follows the yaw,
                // but its rotation stays zero, and hazards do not grow Bounds.
                x.Out.Hazards.Add(new HazardSpec
                {
                    Type = "zone",
                    Template = "Effektzone",
                    Pos = new float[] { R(chimneyTop.x), R(chimneyTop.y), R(chimneyTop.z) },
                    Rot = new float[] { 0, 0, 0 },
                    Size = new float[] { 12, 40, 12 },
                    Segment = SegmentFocus.Focus,
                    Effects = new List<EffectSpec> { new EffectSpec { Kind = "hot", Amount = 0.03f } },
                });
            }

            // The yard furniture: a crane and a tank on opposite sides, a climb tower, a car park and vehicles.
            x.Prop(City + "Turmkran", new Vector3(totalW * 0.5f - gap, 0, hallD * 0.5f + 10f), 180, 1, true);
            // The tank sits on the opposite end from the crane, at the back.
            x.Prop(City + "Wassertank", new Vector3(-totalW * 0.5f + gap, 0, hallD * 0.5f + 12f), 0, 1, true);
            x.Prop(City + "Kletterturm", new Vector3(0, 0, -hallD * 0.5f - 22f), 0, 1, true);
            x.Prop(City + "Parkhaus", new Vector3(totalW * 0.5f - gap - 6f, 0, -hallD * 0.5f - 22f), 0, 1, true);
            // Five vehicles alternate between car and van, with up to 20 degrees of random yaw, in
            // front of the halls.
            for (int i = 0; i < 5; i++)
            {
                x.Prop(City + (i % 2 == 0 ? "Auto_Weiss" : "Lieferwagen"),
                    new Vector3(x.Rand(-totalW * 0.4f, totalW * 0.4f), 0, -hallD * 0.5f - x.Rand(4f, 9f)), x.Rand(-20f, 20f), 1, true);
            }
            // The loop variable walks X despite its name. It runs from -totalW/2 to +totalW/2
            // inclusive, every 12 m.
            for (float z = -totalW * 0.5f; z <= totalW * 0.5f; z += 12f)                              // street lamps along the back
            {
                x.Prop(City + "Strassenlaterne", new Vector3(z, 0, hallD * 0.5f + 6f), 180, 1, true);
            }

            // A fence around the whole compound.
            float fenceHalf = totalW * 0.5f;
            // With halls 3 the fence is 112 × 56 m.
            float fenceFront = hallD * 0.5f + 20f;
            Vector3[] corner =
            {
                new Vector3(-fenceHalf, 0, -fenceFront), new Vector3(fenceHalf, 0, -fenceFront),
                new Vector3(fenceHalf, 0, fenceFront), new Vector3(-fenceHalf, 0, fenceFront),
            };
            // Corner i joins corner i+1, and the modulo closes the loop back to corner 0. The ends
            // are converted to world positions before building each wall.
            for (int i = 0; i < 4; i++)
            {
                TerrainSpec w = Generators.Wall("fabrik_zaun_1", x.World(corner[i]), x.World(corner[(i + 1) % 4]), 3f, 1f, x.Center, "");
                x.Out.Terrain.Add(w);
            }
            x.Out.Notes.Add(string.Format("Fabrik: {0} Hallen ({1:0} × {2:0} m, {3:0}+ m hoch, ansteigend), Hitzezonen über den Schornsteinen, Zaun {4:0} × {5:0} m.",
                halls, hallW, hallD, climb, totalW, fenceFront * 2f));
            return x.Out;
        }
    }
}
