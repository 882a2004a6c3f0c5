using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// Expeditions: composing from a plan, a run whose lit campfire moves it on while the next stage
    /// streams in, and the camp platform's dock anchors and dock piece saved and loaded.
    /// </summary>
    [Collection("game")]
    public sealed class ExpeditionTests
    {
        private readonly GameFixture _game;
        public ExpeditionTests(GameFixture game) { _game = game; }

        private static void Biome(string id, string size = "M")
        {
            string dir = Path.Combine(EditorSession.MapsRoot(), id);
            Directory.CreateDirectory(dir);
            // A minimal biome: format peakmap/1, the given size (M by default) and one cube. The
            // id is also its title and its folder under the maps root, and the file is written
            // over on each run.
            File.WriteAllText(Path.Combine(dir, "map.json"),
                "{ \"format\": \"peakmap/1\", \"id\": \"" + id + "\", \"title\": \"" + id + "\", \"kind\": \"biome\", \"biome\": { \"size\": \"" + size + "\" }, \"props\": [ { \"prefab\": \"prim:cube\", \"pos\": [ 0, 5, 0 ] } ] }");
        }

        [Fact]
        public void Compose_FromPlanWithTwoLocalBiomes_GivesTwoStagesInOrder()
        {
            Biome("xp_a");
            Biome("xp_b");
            var plan = new ExpeditionPlan { Id = "xptest", Title = "Test", Stages = new List<ExpeditionPlanStage>
            {
                new ExpeditionPlanStage { Kind = "local", Id = "xp_a" },
                new ExpeditionPlanStage { Kind = "local", Id = "xp_b" },
            } };
            var problems = new List<string>();
            var res = ExpeditionComposer.Compose(plan, problems);
            // Compose returns null on failure and gives its reasons in problems. They are joined
            // into the failure message.
            Assert.True(res != null, string.Join("; ", problems));
            Assert.Equal(2, res.Stages.Count);
            // The stages keep the plan's order, and each stage's folder ends in its biome id.
            Assert.EndsWith("xp_a", res.Stages[0].Dir);
            Assert.EndsWith("xp_b", res.Stages[1].Dir);
            Assert.NotNull(res.Map);
        }

        [Fact]
        public void Compose_RefusesEmptyPlanAndMissingBiome()
        {
            var problems = new List<string>();
            // A plan without stages is refused with a problem, not an exception.
            Assert.Null(ExpeditionComposer.Compose(new ExpeditionPlan { Id = "leer" }, problems));
            Assert.NotEmpty(problems);

            problems.Clear();
            var plan = new ExpeditionPlan { Id = "fehlt", Stages = new List<ExpeditionPlanStage> { new ExpeditionPlanStage { Kind = "local", Id = "gibtsnicht" } } };
            Assert.Null(ExpeditionComposer.Compose(plan, problems));
            Assert.Contains(problems, p => p.Contains("gibtsnicht"));
        }

        [Fact]
        public void CampPlatform_DockAnchorSavedAndLoaded_ClearingBothEndsDropsIt()
        {
            // false saves the start end and true the end end. The last argument shows up in
            // Checked.
            CampPlatform.SaveAnchor("Wings.003", false, new Vector3(1.234f, 2f, 3f), 2);
            CampPlatform.SaveAnchor("Wings.003", true, new Vector3(4f, 5f, 6f), 2);
            var anchors = CampPlatform.ReadAnchors();
            Assert.True(anchors.ContainsKey("Wings.003"));
            // 1.234 comes back as 1.23, so anchors are stored to two decimals.
            Assert.Equal(new[] { 1.23f, 2f, 3f }, anchors["Wings.003"].Start);
            Assert.Equal(new[] { 4f, 5f, 6f }, anchors["Wings.003"].End);
            Assert.Contains(2, anchors["Wings.003"].Checked);

            // A null position clears one end. Once both ends are cleared, the piece's whole entry
            // is gone.
            CampPlatform.SaveAnchor("Wings.003", false, null, 2);
            CampPlatform.SaveAnchor("Wings.003", true, null, 2);
            Assert.False(CampPlatform.ReadAnchors().ContainsKey("Wings.003"));
        }

        private static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>Runs one bridge method on the game thread, as the bridge does, and returns its answer.</summary>
        private JObject Call(string method, JObject p = null)
        {
            var job = new EditorBridge.Job { Method = method, Params = p ?? new JObject() };
            BridgeMethods.Run(job);
            // Two frames give the job its turn on the game thread before Done is checked.
            _game.Frames(2);
            Assert.True(job.Done, method + " did not finish");
            Assert.True(job.Error == null, method + ": " + job.Error);
            return job.Result as JObject;
        }

        private static int Tops(int stage)
        {
            var root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
            // 0 when the level has no map root.
            return root == null ? 0 : StageStreamer.TopsOf(RuntimeGenerator.ActiveMap, root, stage).Count();
        }

        [Fact]
        public void Expedition_CampfireLitAdvancesTheStageAndStreamsTheNext()
        {
            // Stages load on the way from three on (the setting, lowered from its default of seven).
            Assert.True(Plugin.Instance.Config.TryGetEntry<int>("Expedition", "LazyFromStages", out var from));
            // The lazy setting and the active map id are shared with other tests, so both are kept
            // and put back in the finally.
            int before = from.Value;
            string active = LaunchPlan.ActiveMapId;
            from.Value = 3;
            try
            {
                for (int k = 0; k < 3; k++) Biome("xs_" + k, "S");
                var composed = Call("expedition.compose", new JObject { ["id"] = "xstream", ["stages"] = new JArray("xs_0", "xs_1", "xs_2") });
                Assert.True(composed.Value<bool>("ok"), composed.ToString());
                // The direct start needs the title scene outside a room, so any room or other
                // scene is left first.
                if (PhotonNetwork.InRoom || Scene != GameFlow.TitleScene) Call("app.mainMenu");
                Assert.True(Until(() => Scene == GameFlow.TitleScene && !PhotonNetwork.InRoom && !ForgeSession.Pending
                                        && Object.FindAnyObjectByType<MainMenu>() != null), "title not reached");
                Call("menu.direct", new JObject { ["map"] = composed.Value<string>("map") });
                Assert.True(Until(() => Scene == GameFlow.IslandScene && !ForgeLoad.Busy && ExpeditionRun.Running, 120), "no expedition running");

                var state = Call("expedition.state");
                Assert.Equal(0, state.Value<int>("current"));
                Assert.True(state["lazy"].Value<bool>("active"));
                // The built list counts stages from one and Tops counts from zero. Built 1 and 2
                // are Tops(0) and Tops(1), and stage 3, Tops(2), has not been streamed in yet.
                Assert.Equal(new[] { 1, 2 }, state["lazy"]["built"].Values<int>());
                Assert.True(Tops(1) > 0);
                Assert.Equal(0, Tops(2));
                // The composed map's folder (under _exp) is no maps folder of its own.
                Assert.Equal(DataPaths.Maps, EditorSession.MapsRoot());

                Call("expedition.light");
                Assert.True(Until(() => ExpeditionRun.Current == 1 && !ExpeditionRun.Busy && !StageStreamer.Busy, 60),
                    "no stage change: " + Call("expedition.state"));
                state = Call("expedition.state");
                Assert.Equal(1, state.Value<int>("roomStage"));
                // Lighting the first fire moves the run to stage 1, and stage 3 is then built.
                Assert.Equal(new[] { 1, 2, 3 }, state["lazy"]["built"].Values<int>());
                Assert.True(Tops(2) > 0, "stage 3 not streamed in");
                // The fire behind the players lit again moves nothing.
                ExpeditionRun.FireOf(0).DebugLight();
                _game.Frames(30);
                Assert.Equal(1, ExpeditionRun.Current);
                Assert.False(ExpeditionRun.Busy);
            }
            finally
            {
                from.Value = before;
                LaunchPlan.ActiveMapId = active;   // the direct start made the expedition the active map
                Call("app.mainMenu");
                // The result is ignored so a slow return to the title cannot hide the test's own
                // failure.
                Until(() => Scene == GameFlow.TitleScene && !PhotonNetwork.InRoom);
            }
        }

        [Fact]
        public void DockPiece_NudgedAndSaved_LoadsAgainAtTheSavedAnchor()
        {
            try
            {
                Call("dock.load", new JObject { ["piece"] = "Shore", ["side"] = "end", ["level"] = 1 });
                Assert.True(Until(() => PlatformDock.Root != null && !PlatformDock.Busy, 30), PlatformDock.Status);
                Assert.Equal(VanillaCatalog.Find("Shore").End, PlatformDock.Anchor);   // the measured goal
                Vector3 at = PlatformDock.Root.transform.position;

                // Half a metre down for the anchor lifts the piece by as much.
                Call("dock.nudge", new JObject { ["d"] = new JArray(0, -0.5, 0) });
                Assert.Equal(at.y + 0.5f, PlatformDock.Root.transform.position.y, 3);
                at = PlatformDock.Root.transform.position;
                var dock = Call("dock.save");
                // The saved end is rounded: -12.57, 284.8 and 100.53.
                Assert.Equal(new[] { -12.57f, 284.8f, 100.53f }, dock["anchors"]["Shore"]["end"].Values<float>());

                Call("dock.unload");
                Assert.Null(PlatformDock.Root);
                Call("dock.load", new JObject { ["piece"] = "Shore", ["side"] = "end", ["level"] = 1 });
                Assert.True(Until(() => PlatformDock.Root != null && !PlatformDock.Busy, 30), PlatformDock.Status);
                Assert.Equal(284.8f, PlatformDock.Anchor.y, 3);
                // Loading at the saved anchor puts the piece back exactly where the nudge left it.
                Assert.Equal(at, PlatformDock.Root.transform.position);
            }
            finally
            {
                Call("dock.reset");
                Call("dock.unload");
            }
        }
    }
}
