using System.IO;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Format;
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

            // A removed rock gives back the ground it had cut out.
            SetStackMap();
            var ground = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Terrain, 0)).GetComponent<LorviNex.Build.TerrainCut>();
            Assert.True(ground.Removed > 0);
            Call("map.remove", new JObject { ["kind"] = "rock", ["index"] = 0 });
            Assert.Equal(0, ground.Removed);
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

        /// <summary>Ground with a rock on it and a stack of two scatters in group "g".</summary>
        private static void SetStackMap()
        {
            Call("map.set", new JObject { ["map"] = new JObject
            {
                ["title"] = "Stapel",
                ["terrain"] = new JArray(new JObject { ["id"] = "ground", ["origin"] = new JArray(0, 2, 40), ["size"] = new JArray(17, 17), ["cellSize"] = 2, ["thickness"] = 1 }),
                ["rocks"] = new JArray(new JObject
                {
                    ["id"] = "block", ["pos"] = new JArray(8, 2, 48), ["size"] = new JArray(20, 16, 20), ["cell"] = 1, ["rough"] = 0,
                    ["ops"] = new JArray(new JObject { ["op"] = "add", ["shape"] = "box", ["pos"] = new JArray(0, 0, 0), ["size"] = new JArray(12, 10, 12) }),
                }),
                ["scatters"] = new JArray(
                    new JObject { ["name"] = "stones", ["group"] = "g", ["prefabs"] = new JArray("prim:sphere"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20) },
                    new JObject { ["name"] = "top", ["group"] = "g", ["layer"] = 1, ["paintObjects"] = true, ["prefabs"] = new JArray("prim:cube"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20) }),
            } });
        }

        [Fact]
        public void StackPaint_ALaterStrokeKeepsTheBox()
        {
            SetStackMap();
            ScatterSpec s = EditorSession.Map.Scatters[1];
            EditorSession.FitObjectPaintBox(s, true, 0);
            // The top is dragged up 6 m; a later stroke over the same objects keeps that box.
            s.HeightAboveCenter += 6f;
            s.RayLength += 6f;
            Bounds box = EditorTools.BoxOf(s);
            float[] size = s.Size;
            int painted = EditorSession.StackPainted(s, out int _);
            for (int stroke = 0; stroke < 3; stroke++) EditorSession.FitObjectPaintBox(s, false, painted);
            Assert.Equal(size, s.Size);
            Assert.Equal(box.max.y, EditorTools.BoxOf(s).max.y, 0);
            Assert.Equal(box.min.y, EditorTools.BoxOf(s).min.y, 0);
        }

        [Fact]
        public void RockBox_GrowsAndItsStepsStayInPlace()
        {
            SetStackMap();
            RockSpec r = EditorSession.Map.Rocks[0];
            Assert.True(EditorTools.GrowRockBox(0, new Vector3(24, 2, 48), 5f));
            // The block step stays at the rock's old centre (8, 2, 48) while the centre moves.
            Assert.NotEqual(8f, r.Pos[0]);
            Assert.Equal(8f, r.Pos[0] + r.Ops[0].Pos[0], 1);
            Assert.Equal(2f, r.Pos[1] + r.Ops[0].Pos[1], 1);
        }

        [Fact]
        public void Select_ShowsARockWithAnEmptyStepInTheInspector()
        {
            SetStackMap();
            EditorSession.Map.Rocks[0].Ops.Insert(0, null);
            int thrown = 0;
            Application.LogCallback count = (message, stack, type) => { if (type == LogType.Exception) thrown++; };
            Call("editor.enter");
            Application.logMessageReceived += count;
            try
            {
                Call("editor.select", new JObject { ["kind"] = "rock", ["index"] = 0 });
                _game.Frames(3);
            }
            finally { Application.logMessageReceived -= count; Call("editor.leave"); }
            Assert.Equal(0, thrown);
        }

        [Fact]
        public void Select_OffersTheBrushForAnAreaNeverPainted()
        {
            Call("map.set", new JObject { ["map"] = new JObject
            {
                ["title"] = "Ungemalt",
                ["scatters"] = new JArray(new JObject { ["name"] = "stones", ["prefabs"] = new JArray("prim:sphere"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20) }),
            } });
            Assert.Null(EditorSession.Map.Scatters[0].Paint);
            Call("editor.enter");
            try
            {
                Call("editor.ui", new JObject { ["sections"] = "open" });
                Call("editor.select", new JObject { ["kind"] = "scatter", ["index"] = 0 });
                _game.Frames(3);
                // The brush size field stands in the paint section: it takes the focus only when that section is drawn.
                GUI.FocusControl("forge_num_Rsl:" + Loc.Tr("Pinselgröße", "Brush size") + "#0");
                _game.Frames(2);
                Assert.NotEqual(0, GUIUtility.keyboardControl);
            }
            finally { GUI.FocusControl(null); Call("editor.ui", new JObject { ["sections"] = "remembered" }); Call("editor.leave"); }
        }

        [Fact]
        public void Rescatter_TakesOnlyLaterScattersOutOfTheWay()
        {
            Call("map.set", new JObject { ["map"] = new JObject
            {
                ["title"] = "Zwei Flächen",
                ["terrain"] = new JArray(new JObject { ["id"] = "ground", ["origin"] = new JArray(0, 2, 40), ["size"] = new JArray(17, 17), ["cellSize"] = 2, ["thickness"] = 1 }),
                ["scatters"] = new JArray(
                    new JObject { ["name"] = "stones", ["prefabs"] = new JArray("prim:sphere"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20) },
                    new JObject { ["name"] = "blocks", ["prefabs"] = new JArray("prim:cube"), ["count"] = 5, ["center"] = new JArray(0, 20, 40), ["size"] = new JArray(20, 20) }),
            } });
            Collider[] first = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, 0)).GetComponentsInChildren<Collider>();
            Collider[] later = EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, 1)).GetComponentsInChildren<Collider>();
            Assert.NotEmpty(later);
            // Rescattering the first, the later one on the same layer is off; the first stays as ground for the later one.
            var hidden = EditorSession.HideLaterScatters(0);
            try { Assert.All(later, c => Assert.Contains(c, hidden)); }
            finally { EditorSession.ShowAgain(hidden); }
            hidden = EditorSession.HideLaterScatters(1);
            try { Assert.All(first, c => Assert.DoesNotContain(c, hidden)); }
            finally { EditorSession.ShowAgain(hidden); }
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
