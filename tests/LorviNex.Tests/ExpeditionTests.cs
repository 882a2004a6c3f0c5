using System.Collections.Generic;
using System.IO;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>Expeditions: composing from a plan and the camp platform's dock anchors saved and loaded.</summary>
    [Collection("game")]
    public sealed class ExpeditionTests
    {
        private readonly GameFixture _game;
        public ExpeditionTests(GameFixture game) { _game = game; }

        private static void Biome(string id)
        {
            string dir = Path.Combine(EditorSession.MapsRoot(), id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"),
                "{ \"format\": \"peakmap/1\", \"id\": \"" + id + "\", \"title\": \"" + id + "\", \"kind\": \"biome\", \"biome\": { \"size\": \"M\" }, \"props\": [ { \"prefab\": \"prim:cube\", \"pos\": [ 0, 5, 0 ] } ] }");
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
            Assert.True(res != null, string.Join("; ", problems));
            Assert.Equal(2, res.Stages.Count);
            Assert.EndsWith("xp_a", res.Stages[0].Dir);
            Assert.EndsWith("xp_b", res.Stages[1].Dir);
            Assert.NotNull(res.Map);
        }

        [Fact]
        public void Compose_RefusesEmptyPlanAndMissingBiome()
        {
            var problems = new List<string>();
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
            CampPlatform.SaveAnchor("Wings.003", false, new Vector3(1.234f, 2f, 3f), 2);
            CampPlatform.SaveAnchor("Wings.003", true, new Vector3(4f, 5f, 6f), 2);
            var anchors = CampPlatform.ReadAnchors();
            Assert.True(anchors.ContainsKey("Wings.003"));
            Assert.Equal(new[] { 1.23f, 2f, 3f }, anchors["Wings.003"].Start);
            Assert.Equal(new[] { 4f, 5f, 6f }, anchors["Wings.003"].End);
            Assert.Contains(2, anchors["Wings.003"].Checked);

            CampPlatform.SaveAnchor("Wings.003", false, null, 2);
            CampPlatform.SaveAnchor("Wings.003", true, null, 2);
            Assert.False(CampPlatform.ReadAnchors().ContainsKey("Wings.003"));
        }
    }
}
