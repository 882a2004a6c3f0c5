using System.IO;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Launch;
using LorviNex.Net;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static LorviNex.Tests.GameFixture;
using Zorro.Core;

namespace LorviNex.Tests
{
    /// <summary>
    /// The editor's jobs, each through the path a player or the bridge takes: editor.enter/leave
    /// and the edit departure, map.new/load/list/save, map.set/merge/update/remove,
    /// editor.select/duplicate/align/group/ungroup, undo and redo, play here.
    /// </summary>
    [Collection("game")]
    public sealed class EditorTests
    {
        private readonly GameFixture _game;

        public EditorTests(GameFixture game)
        {
            _game = game;
            EnsureLevel();
        }

        /// <summary>The editor works in a level: solo start, then the flight from the airport.</summary>
        private void EnsureLevel()
        {
            if (Singleton<MapHandler>.Instance != null) return;
            GameFlow.StartSolo();
            for (int i = 0; i < 600 && Object.FindAnyObjectByType<AirportCheckInKiosk>() == null; i++) _game.Frames(1);
            Assert.True(GameFlow.FlyFromAirport());
            for (int i = 0; i < 1200 && Singleton<MapHandler>.Instance == null; i++) _game.Frames(1);
            Assert.NotNull(Singleton<MapHandler>.Instance);
            _game.Frames(30);
        }

        /// <summary>A fresh map with two cubes on it.</summary>
        private void NewMapWithTwoCubes()
        {
            Call("map.new", new JObject { ["title"] = "Test" });
            Call("map.merge", new JObject
            {
                ["props"] = new JArray(
                    new JObject { ["prefab"] = "prim:cube", ["pos"] = new JArray(0, 5, 0) },
                    new JObject { ["prefab"] = "prim:cube", ["pos"] = new JArray(6, 7, 2) }),
            });
        }

        [Fact]
        public void EnterAndLeave_TogglesTheEditor()
        {
            Call("editor.enter");
            Assert.True(EditorMode.Active);
            Call("editor.leave");
            Assert.False(EditorMode.Active);

            // An edit departure opens the editor by itself: from the kiosk without a map on a new
            // one, from the title (direct start) on the map it flies.
            try
            {
                ToTitle();
                Assert.True(ForgeSession.StartSolo(out string error), error);
                Assert.True(Until(() => !ForgeSession.Pending && Object.FindAnyObjectByType<AirportCheckInKiosk>() != null && Character.localCharacter != null));
                Assert.True(WorkshopPanel.StartFlight("", LaunchPlan.Edit, out error), error);
                Assert.True(Until(() => EditorMode.Active, 120), "the kiosk's edit departure did not open the editor");
                Call("map.save");
                string id = Path.GetFileName(EditorSession.MapDir);
                ToTitle();
                Assert.True(WorkshopPanel.StartFlight(id, LaunchPlan.Edit, out error), error);
                Assert.Equal(ForgeSession.Direct, ForgeSession.Kind);
                Assert.True(Until(() => EditorMode.Active, 120), "the direct edit start did not open the editor");
                Assert.Equal(id, Path.GetFileName(EditorSession.MapDir));
                Call("editor.leave");
            }
            finally { LaunchPlan.Mode = LaunchPlan.Play; }
        }

        [Fact]
        public void MapNew_IsListedAfterSave()
        {
            Call("map.new", new JObject { ["title"] = "Liste" });
            string id = Path.GetFileName(EditorSession.MapDir);
            Call("map.save");
            var list = (JArray)Call("map.list");
            Assert.Contains(list, m => m.Value<string>("id") == id && m.Value<string>("title") == "Liste");
        }

        [Fact]
        public void MapSave_WritesMapJson()
        {
            NewMapWithTwoCubes();
            Call("map.save");
            string json = File.ReadAllText(Path.Combine(EditorSession.MapDir, "map.json"));
            Assert.Equal(2, JObject.Parse(json)["props"]!.Count());
            Assert.False(EditorSession.Dirty);
        }

        [Fact]
        public void MapLoad_BringsBackTheSavedMap()
        {
            NewMapWithTwoCubes();
            Call("map.save");
            string id = Path.GetFileName(EditorSession.MapDir);
            Call("map.new");
            Assert.Empty(EditorSession.Map.Props);
            Call("map.load", new JObject { ["id"] = id });
            Assert.Equal(id, Path.GetFileName(EditorSession.MapDir));
            Assert.Equal(2, EditorSession.Map.Props.Count);
        }

        [Fact]
        public void MapSet_ReplacesTheWholeMap()
        {
            Call("map.new");
            string id = EditorSession.Map.Id;
            var map = new JObject { ["title"] = "Gesetzt", ["props"] = new JArray(new JObject { ["prefab"] = "prim:cube" }) };
            Call("map.set", new JObject { ["map"] = map });
            Assert.Equal("Gesetzt", EditorSession.Map.Title);
            Assert.Single(EditorSession.Map.Props);
            Assert.Equal(id, EditorSession.Map.Id);   // without an id of its own it keeps the loaded map's
        }

        [Fact]
        public void MapMerge_AddsPropsToSpecAndScene()
        {
            NewMapWithTwoCubes();
            Assert.Equal(2, EditorSession.Map.Props.Count);
            Assert.NotNull(EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Prop, 1)));
        }

        [Fact]
        public void MapUpdate_PatchesOneEntry()
        {
            NewMapWithTwoCubes();
            Call("map.update", new JObject { ["kind"] = "prop", ["index"] = 1, ["patch"] = new JObject { ["pos"] = new JArray(10, 2, -3) } });
            Assert.Equal(new[] { 10f, 2f, -3f }, EditorSession.Map.Props[1].Pos);
        }

        [Fact]
        public void MapRemove_DropsOneEntry()
        {
            NewMapWithTwoCubes();
            Call("map.remove", new JObject { ["kind"] = "prop", ["index"] = 0 });
            Assert.Single(EditorSession.Map.Props);
            Assert.Equal(6f, EditorSession.Map.Props[0].Pos[0]);
        }

        [Fact]
        public void Select_ChoosesTheEntry()
        {
            NewMapWithTwoCubes();
            var r = Call("editor.select", new JObject { ["kind"] = "prop", ["index"] = 1 });
            Assert.Equal(1, r.Value<int>("count"));
            Assert.Equal(new Sel(ForgeTag.Kind.Prop, 1), EditorSession.Selection[0]);
        }

        [Fact]
        public void Duplicate_AddsACopy()
        {
            NewMapWithTwoCubes();
            Call("editor.duplicate", new JObject { ["kind"] = "prop", ["index"] = 0 });
            Assert.Equal(3, EditorSession.Map.Props.Count);
            Assert.Equal(EditorSession.Map.Props[0].Prefab, EditorSession.Map.Props[2].Prefab);
        }

        [Fact]
        public void Align_LinesUpTheHeights()
        {
            NewMapWithTwoCubes();
            Call("editor.enter");
            Call("editor.align", new JObject { ["props"] = new JArray(0, 1), ["axis"] = "y", ["to"] = "min" });
            Assert.Equal(EditorSession.Map.Props[0].Pos[1], EditorSession.Map.Props[1].Pos[1], 2);
            Call("editor.leave");
        }

        [Fact]
        public void GroupAndUngroup_MakeAndDissolveAUnit()
        {
            NewMapWithTwoCubes();
            string unit = Call("editor.group", new JObject { ["props"] = new JArray(0, 1) }).Value<string>("unit");
            Assert.All(EditorSession.Map.Props, p => Assert.Equal(unit, p.Unit));
            Call("editor.ungroup", new JObject { ["name"] = unit });
            Assert.All(EditorSession.Map.Props, p => Assert.Null(p.Unit));
        }

        [Fact]
        public void UndoRedo_StepThroughTheHistory()
        {
            NewMapWithTwoCubes();
            Assert.True(EditorSession.Undo());
            Assert.Empty(EditorSession.Map.Props);
            Assert.True(EditorSession.Redo());
            Assert.Equal(2, EditorSession.Map.Props.Count);
        }

        [Fact]
        public void PlayHere_LeavesTheEditorAndDropsThePlayerOnTheGroundBelowTheSpot()
        {
            NewMapWithTwoCubes();
            Call("editor.enter");
            Vector3 spot = Character.localCharacter.Center + new Vector3(3f, 5f, 2f);
            var result = Call("editor.playHere", new JObject { ["pos"] = new JArray(spot.x, spot.y, spot.z) });
            Assert.False((bool)result["editor"]);
            _game.Frames(5);
            Assert.True(Physics.Raycast(spot, Vector3.down, out RaycastHit ground, 300f, EditorTools.GroundMask));
            Assert.Equal(ground.point.y + 0.1f, PlaytestGuard.LastPlayTarget.Value.y, 2);
            Assert.Equal(spot.x, Character.localCharacter.Center.x, 1);
            Assert.Equal(spot.z, Character.localCharacter.Center.z, 1);
        }
    }
}
