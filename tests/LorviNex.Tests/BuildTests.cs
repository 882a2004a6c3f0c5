using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;

namespace LorviNex.Tests
{
    /// <summary>
    /// Building a map into the level: the island from a map (MapInitPatch → RuntimeGenerator →
    /// MapBuilder on the game stand-in's level), generators and themes, segments, custom rocks,
    /// light and the checks; then the rules these rest on (rock meshes, outlines, masks, paint,
    /// the strip modes, load times, biome sizes).
    /// </summary>
    [Collection("game")]
    public sealed class BuildTests
    {
        private readonly GameFixture _game;
        public BuildTests(GameFixture game) { _game = game; }

        // ------------------------------------------------------------------ jobs

        private static JObject Map(string id) => new JObject
        {
            ["id"] = id, ["title"] = id, ["revision"] = 1,
            ["terrain"] = new JArray(new JObject
            {
                ["id"] = "ground", ["origin"] = new JArray(0, 2, 40), ["size"] = new JArray(17, 17), ["cellSize"] = 2, ["thickness"] = 1,
            }),
            ["rocks"] = new JArray(new JObject
            {
                ["id"] = "block", ["pos"] = new JArray(30, 10, 40), ["size"] = new JArray(20, 16, 20), ["cell"] = 1, ["rough"] = 0,
                ["ops"] = new JArray(new JObject { ["op"] = "add", ["shape"] = "box", ["pos"] = new JArray(0, 0, 0), ["size"] = new JArray(12, 10, 12) }),
            }),
            ["props"] = new JArray(
                new JObject { ["prefab"] = "prim:cube", ["pos"] = new JArray(0, 4, 40), ["motion"] = new JObject { ["rotate"] = new JObject { ["speed"] = 45 } } },
                new JObject { ["prefab"] = "prim:cube", ["pos"] = new JArray(4, 4, 40),
                    ["loot"] = new JObject { ["pool"] = new JArray(new JObject { ["item"] = "Apple", ["weight"] = 1 }) } }),
            ["scatters"] = new JArray(new JObject
            {
                ["name"] = "stones", ["prefabs"] = new JArray("prim:sphere"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20),
            }),
            ["hazards"] = new JArray(
                new JObject { ["type"] = "water", ["pos"] = new JArray(-20, 0, 40), ["size"] = new JArray(10, 4, 10) },
                new JObject { ["type"] = "zone", ["pos"] = new JArray(0, 5, 40), ["size"] = new JArray(10, 10, 10),
                    ["effects"] = new JArray(new JObject { ["kind"] = "cold", ["amount"] = 0.01 }) }),
        };

        /// <summary>
        /// Writes the map into the maps folder, flies to the island with it as the configured map
        /// and waits until the build is through; the setting is put back for the tests after.
        /// </summary>
        private Transform Island(JObject map)
        {
            string dir = Path.Combine(DataPaths.Maps, map.Value<string>("id"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"), map.ToString());
            string before = Plugin.MapFile.Value;
            Plugin.MapFile.Value = dir;
            try
            {
                GameFlow.StartSolo();
                _game.Frames(30);
                Assert.True(GameFlow.FlyFromAirport(), "no check-in kiosk at the airport");
                for (int i = 0; i < 600 && (SceneManager.GetActiveScene().name != GameFlow.IslandScene
                         || RuntimeGenerator.ActiveMap?.Id != map.Value<string>("id") || ForgeLoad.Busy); i++)
                    _game.Frames(1);
            }
            finally { Plugin.MapFile.Value = before; }
            Assert.Equal(map.Value<string>("id"), RuntimeGenerator.ActiveMap?.Id);
            Transform root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
            Assert.NotNull(root);
            return root;
        }

        [Fact]
        public void Island_HoldsWhatTheMapNames()
        {
            JObject map = Map("b-island");
            map["base"] = new JObject { ["sky"] = new JObject { ["time"] = 23.5, ["timeSpeed"] = 0, ["top"] = "#03050F" } };
            Transform root = Island(map);
            var tags = root.GetComponentsInChildren<ForgeTag>(true);
            Assert.Contains(tags, t => t.kind == ForgeTag.Kind.Terrain && t.GetComponent<MeshFilter>()?.sharedMesh != null);
            Assert.Contains(tags, t => t.kind == ForgeTag.Kind.Rock && t.GetComponentsInChildren<MeshCollider>().Length > 0);
            Assert.NotNull(tags.First(t => t.kind == ForgeTag.Kind.Prop && t.index == 0).GetComponent<ForgeMotion>());
            Assert.Contains(tags, t => t.kind == ForgeTag.Kind.Prop && t.index == 1);
            // The scatter's 5 spheres lie on the ground under its area (y 0 to 2), not up in the air.
            Transform scatter = tags.First(t => t.kind == ForgeTag.Kind.Scatter).transform;
            Assert.Equal(5, scatter.childCount);
            foreach (Transform stone in scatter) Assert.InRange(stone.position.y, 0f, 3f);
            Assert.NotEmpty(root.GetComponentsInChildren<ForgeLiquid>(true));
            Assert.NotEmpty(root.GetComponentsInChildren<ForgeEffectZone>(true));
            // The map's fixed night sky is in effect in the flight.
            JToken sky = GameFixture.Call("sky.state");
            Assert.Equal("map", sky.Value<string>("source"));
            Assert.Equal(23.5, sky.Value<double>("timeOfDay"));
            Assert.Equal("#03050F", sky.Value<string>("topColor"));
        }

        [Fact]
        public void Generators_BuildTowerPlatformRouteRoomStairs()
        {
            var map = new PeakMap { Id = "b-gen" };
            map.Terrain.AddRange(Generators.Tower(new Vector3(0, 0, 0), 6, 6, 12, 4, 1.5f, true, null, false));
            map.Terrain.AddRange(Generators.Platform(new Vector3(20, 5, 0), 6, 6, 0, null, false));
            map.Terrain.AddRange(Generators.Route(new Vector3(0, 0, 20), new Vector3(40, 10, 60), 4, 5, 3, 4, 0, null));
            map.Terrain.AddRange(Generators.Room(new Vector3(-30, 0, -10), new Vector3(-20, 0, 0), 5, null, false));
            map.Terrain.AddRange(Generators.Stairs(new Vector3(50, 0, 0), 90, 8, 0.5f, 1f, 3f, null, false));
            Assert.True(map.Terrain.Count >= 5);
            var root = new GameObject("b-gen").transform;
            var report = new BuildReport();
            for (int i = 0; i < map.Terrain.Count; i++) Assert.NotNull(MapBuilder.BuildTerrain(map, i, root, report));
            Assert.Equal(map.Terrain.Count, root.GetComponentsInChildren<ForgeTag>().Count(t => t.kind == ForgeTag.Kind.Terrain));
        }

        [Fact]
        public void Theme_CityBlockGivesPieces()
        {
            var output = Themes.CityBlock(new Vector3(0, 0, 0), 0, 2, 2, 20, 6, 7, true, 0.5f);
            Assert.NotEmpty(output.Terrain);
            // The test game has no city kit: its buildings are named as missing, not placed, and
            // the bounds hold only what was placed (the floor's centre).
            Assert.Empty(output.Props);
            Assert.Contains(output.Missing, m => m.StartsWith("asset:city/"));
            Assert.Equal(0f, output.Bounds.size.x);
        }

        [Fact]
        public void Theme_TurnedFactoryTurnsItsHalls()
        {
            // Past the yard, the hall's floor, four walls and roof turn with the factory and keep
            // the hall's 24 × 16 m floor.
            var output = Themes.Factory(Vector3.zero, 45, 1, 1, 0.5f);
            Assert.All(output.Terrain.Where(t => t.Id.StartsWith("fabrik_halle")), t => Assert.Equal(45f, Mathf.Repeat(t.Rot[1], 90f), 1));
            Assert.Equal(new[] { 13, 9 }, output.Terrain.First(t => t.Id.StartsWith("fabrik_halle")).Size);
        }

        [Fact]
        public void Segments_MoveCopyAndOff()
        {
            JObject map = Map("b-seg");
            map["base"] = new JObject
            {
                ["segmentMoves"] = new JObject { ["Tropics"] = new JObject { ["offset"] = new JArray(0, 0, 50), ["yaw"] = 0 } },
                ["copies"] = new JArray(new JObject { ["of"] = "Beach" }),
                ["segments"] = new JObject { ["Alpine"] = "off" },
            };
            Island(map);
            MapHandler h = Singleton<MapHandler>.Instance;
            Assert.Equal(1 * 200f + 50f, h.segments[1].segmentParent.transform.position.z, 1);
            Assert.False(h.segments[2].segmentParent.activeInHierarchy);
            Assert.Single(SegmentPlacer.CopyKeys);
        }

        [Fact]
        public void CustomRock_SavedAndUsed()
        {
            var map = JsonConvert.DeserializeObject<PeakMap>(Map("b-rock").ToString());
            string id = CustomRocks.SaveFrom(map, 0, "Test Block", out string error);
            Assert.Null(error);
            Assert.True(File.Exists(Path.Combine(CustomRocks.LibraryDir, id + ".json")));
            Assert.True(PrefabCatalog.TryGet(CustomRocks.Prefix + id, out GameObject template));
            Assert.NotNull(template.GetComponent<ForgeCustomRock>());
            map.Props.Add(new PropSpec { Prefab = CustomRocks.Prefix + id, Pos = new[] { 0f, 0f, 0f } });
            var go = MapBuilder.BuildProp(map, map.Props.Count - 1, new GameObject("b-rock").transform, new BuildReport());
            Assert.NotNull(go.GetComponentInChildren<ForgeCustomRock>(true));
        }

        [Fact]
        public void Light_BakeRunsToItsEnd()
        {
            Island(Map("b-light"));
            PeakMap map = RuntimeGenerator.ActiveMap;
            // The own area goes into the game's light volume.
            LightVolumeExtender.Apply(map);
            Assert.NotNull(LightVolumeExtender.OwnArea);
            Assert.True(LightVolumeExtender.OwnGrid(map, out var res, out _, out _) && res.x > 0);
            // The stand-in's device has neither ray tracing nor compute: the bake says why and stops.
            Assert.False(LightBakeGpu.Supported(out string why));
            Assert.False(LightBakeService.Start(map, RuntimeGenerator.ActiveMapDir, "test"));
            Assert.False(LightBakeService.Running);
            Assert.Equal(why, LightBakeService.Status);
        }

        [Fact]
        public void Validate_ReportsABrokenRule()
        {
            JObject map = Map("b-check");
            map["base"] = new JObject { ["segments"] = new JObject { ["TheKiln"] = "naked" }, ["endSegment"] = -1 };
            Island(map);
            MapValidator.Result result = MapValidator.Validate();
            Assert.NotEmpty(result.Passed);
            Assert.Contains(result.Failed, f => f.StartsWith("Gipfel fehlt"));
            // One spawn point of several over the void fails the ground check.
            Assert.Contains("Boden unter den Spawnpunkten", result.Passed);
            var loose = new GameObject("SpawnPoint");
            loose.transform.position = new Vector3(0f, 0f, -5000f);
            loose.AddComponent<SpawnPoint>();
            Assert.Contains(MapValidator.Validate().Failed, f => f.StartsWith("Boden unter den Spawnpunkten"));
            UnityEngine.Object.DestroyImmediate(loose);
            var reach = ReachValidator.Run(RuntimeGenerator.ActiveMap, new Vector3(0, 4, 40), new Vector3(30, 20, 40));
            Assert.True(reach.GoalReached || reach.HintsDe.Count > 0);
        }

        // ------------------------------------------------------------------ rules

        private static RockSpec Sphere(string id) => new RockSpec
        {
            Id = id, Pos = new[] { 10f, 5f, 0f }, Size = new[] { 30f, 30f, 30f }, Cell = 1f, Rough = 0f,
            Ops = new List<RockOp> { new RockOp { Op = "add", Shape = "sphere", Pos = new float[3], Size = new[] { 20f, 20f, 20f } } },
        };

        [Fact]
        public void Rock_MeshLiesOnTheHullAndFacesOut()
        {
            var spec = Sphere("b-sphere");
            var go = RockBuilder.Build(spec, new GameObject("rocks").transform, new BuildReport(), false);
            var centre = new Vector3(10, 5, 0);
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>())
            {
                Assert.Equal("ForgeRock", mf.sharedMesh.name);
                Vector3[] v = mf.sharedMesh.vertices, n = mf.sharedMesh.normals;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 w = mf.transform.TransformPoint(v[i]);
                    Assert.InRange((w - centre).magnitude, 9.4f, 10.6f);
                    Assert.True(Vector3.Dot(n[i], w - centre) > 0f);
                }
            }
            Assert.Equal(0, RockBuilder.LastStats["b-sphere"].WrongBefore);
            Assert.Same(go.GetComponent<RockMeshCleanup>(), RockMeshCleanup.ById["b-sphere"]);
        }

        [Fact]
        public void Rock_TunnelIsOpenAndHullDistanceSigned()
        {
            var spec = new RockSpec
            {
                Id = "b-tunnel", Pos = new[] { 0f, 0f, 0f }, Size = new[] { 40f, 30f, 40f }, Cell = 1f,
                Ops = new List<RockOp>
                {
                    new RockOp { Op = "add", Shape = "box", Pos = new float[3], Size = new[] { 20f, 16f, 20f } },
                    new RockOp { Op = "sub", Shape = "tube", Points = new List<float[]> { new[] { -15f, 0f, 0f }, new[] { 15f, 0f, 0f } }, Radii = new[] { 3f } },
                },
            };
            Assert.True(RockBuilder.HullDistance(spec, Vector3.zero) > 0f);
            Assert.True(RockBuilder.HullDistance(spec, new Vector3(0, 6, 0)) < 0f);
            Assert.True(RockBuilder.HullDistance(spec, new Vector3(0, 0, 30)) > 0f);
        }

        [Fact]
        public void Rock_ProfileOutlinesLieOnTheirEdge()
        {
            foreach (string p in RockBuilder.Profiles.All)
                foreach (Vector3 v in RockBuilder.Profiles.Outline(p, Vector3.zero, Vector3.forward, 3f, 48))
                    Assert.InRange(RockBuilder.Profiles.Distance(p, v.x, v.y, 3f), -0.05f, 0.05f);
            Assert.Equal("arch", RockBuilder.Profiles.Normalize("Spitzbogen"));
            Assert.Null(RockBuilder.Profiles.Normalize("round"));
        }

        [Fact]
        public void TerrainShape_RoundStaysInsideItsEllipse()
        {
            var spec = new TerrainSpec { Size = new[] { 21, 21 }, CellSize = 2f, Shape = "round" };
            var mesh = new Mesh();
            TerrainShape.Fill(mesh, spec, new float[21, 21], 0f);
            Assert.NotEmpty(mesh.triangles);
            Assert.All(mesh.vertices, v => Assert.True(new Vector2(v.x, v.z).magnitude <= 20.01f));
        }

        [Fact]
        public void Masks_PolygonSectorAndPaint()
        {
            var square = new float[] { 0, 0, 10, 0, 10, 10, 0, 10 };
            Assert.True(ForgePolygonMask.Contains(square, 5, 5));
            Assert.False(ForgePolygonMask.Contains(square, 11, 5));
            Assert.Equal(2f, ForgePolygonMask.EdgeDistance(square, 5, 12), 3);
            var sector = new ForgeSectorMask { radiusMin = 5, radiusMax = 10, angleMid = 90, angleWidth = 90 };
            Assert.True(sector.CheckConstraint(new PropSpawner.SpawnData { pos = new Vector3(0, 0, 7) }));
            Assert.False(sector.CheckConstraint(new PropSpawner.SpawnData { pos = new Vector3(7, 0, 0) }));
            // A later erase wins over an earlier stroke.
            var paint = new RockSurfaceFilter(new ScatterRockSpec { Whole = false, Paint = new[] { 0f, 0f, 0f, 3f, 1f, 0f, 0f, -1f } }, new Vector3(100, 0, 0));
            Assert.True(paint.Painted(new Vector3(102.5f, 0, 0)));
            Assert.False(paint.Painted(new Vector3(101, 0, 0)));
        }

        [Fact]
        public void Strip_ModesAndSegmentSlots()
        {
            Assert.True(NativeStripper.IsNaked("Naked"));
            Assert.True(NativeStripper.IslandGone("all") && NativeStripper.IslandGone("off"));
            Assert.False(NativeStripper.IslandGone("props"));
            Assert.Equal("TheKiln", NativeStripper.SegmentName(4));
            MapHandler h = Singleton<MapHandler>.Instance;
            if (h == null) return;
            var child = new GameObject("inside").transform;
            child.SetParent(h.segments[2].segmentParent.transform, false);
            Assert.Equal(2, NativeStripper.SlotOf(child, h));
        }

        [Fact]
        public void LoadTimes_BlendNewRunsIn()
        {
            string key = LoadTimes.KeyOf("b-times", 7);
            LoadTimes.Record(key, new List<(string, double)> { ("A", 100) });
            LoadTimes.Record(key, new List<(string, double)> { ("A", 200) });
            Assert.Equal(160f, LoadTimes.WeightOf(key, "A", 5f), 2);
            Assert.Equal(5f, LoadTimes.WeightOf(key, "missing", 5f));
        }

        [Fact]
        public void Biome_SizesRankAndFit()
        {
            Assert.True(BiomeCheck.Rank("S") < BiomeCheck.Rank("xl"));
            Assert.Equal("S", BiomeCheck.SmallestSizeFor(new Vector3(0, 50, 100)));
            Assert.Equal("XL", BiomeCheck.SmallestSizeFor(new Vector3(0, 50, 1400)));
            var map = new PeakMap { Kind = "biome", Biome = new BiomeSpec { Size = "S" } };
            map.Props.Add(new PropSpec { Prefab = "prim:cube", Pos = new[] { 0f, 50f, 5000f } });
            Assert.Contains(BiomeCheck.Findings(map), f => f.Kind == ForgeTag.Kind.Prop && f.Index == 0);
        }
    }
}
