using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorviNex.Bridge;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Teams;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LorviNex.Tests.GameFixture;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Tests
{
    /// <summary>
    /// The mode engines of a team match, each from the program's start: a solo session flies a map
    /// whose game block picks the mode and whose effect zones hold its marks; the player walks
    /// (warps) through the arena and the bridge's round.* / ball.* report what the engine made of it.
    /// </summary>
    [Collection("game")]
    public sealed class TeamsModesTests
    {
        private readonly GameFixture _game;
        public TeamsModesTests(GameFixture game) { _game = game; }

        // ------------------------------------------------------------------ helpers

        private static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>An effect zone (a box of the given edge) with one effect.</summary>
        private static JObject Zone(float x, float z, float edge, string kind, float amount = 0f, int? team = null)
        {
            var effect = new JObject { ["kind"] = kind, ["amount"] = amount };
            // The team is set only when given, so only zones such as goals that belong to one side
            // carry it. The amount is always written, 0 by default.
            if (team.HasValue) effect["team"] = team.Value;
            return new JObject
            {
                ["type"] = "zone", ["pos"] = new JArray(x, 1f, z), ["size"] = new JArray(edge, 4f, edge),
                ["effects"] = new JArray(effect),
            };
        }

        /// <summary>
        /// Writes the map, starts solo, flies it and skips the start countdown (its start lies in the
        /// past). Runs the job, then leaves for the title and removes the map.
        /// </summary>
        private void Play(string id, JObject game, Action job, params JObject[] zones)
        {
            string dir = Path.Combine(DataPaths.Maps, id);
            // ActiveMapId and Mode are shared static state. They are saved here and put back in
            // finally so the next test does not start with this map's plan.
            string mapBefore = LaunchPlan.ActiveMapId, modeBefore = LaunchPlan.Mode;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"), new JObject
            {
                ["format"] = "peakmap/1", ["id"] = id, ["title"] = id, ["revision"] = 1,
                ["game"] = game, ["hazards"] = new JArray(zones),
            }.ToString());
            // finally also runs when an assertion in the job throws, so the session is always left
            // and the map folder deleted.
            try
            {
                ToTitle();
                Assert.True(ForgeSession.StartSolo(out string error), error);
                Assert.True(Until(() => !ForgeSession.Pending && Scene == GameFlow.AirportScene && Character.localCharacter != null, 60),
                    "solo session did not reach the airport");
                ForgeSession.FlyWhenReady(id, LaunchPlan.Play);
                Assert.True(Until(() => Scene == GameFlow.IslandScene && !LoadingScreenHandler.loading
                                        && SessionState.Room.Phase == SessionPhase.Running && Character.localCharacter != null, 120),
                    "the island did not start");
                // The mode must be the one from the map written above. Any other mode means the
                // engine took its config from somewhere else.
                Assert.Equal((string)game["mode"], TeamState.Config.Game?.Mode);
                // pmf.t0 is set 2 s before the countdown would have ended. With a countdown of 5
                // s, t0 lies 7 s back, so MatchStarted holds at once and the job skips the wait.
                SessionState.SetRoom(new Hashtable { { "pmf.t0", PhotonNetwork.Time - StartCountdown.Seconds - 2d } });
                Assert.True(Until(() => StartCountdown.MatchStarted(SessionState.Room, out _)), "the match did not start");
                job();
            }
            finally
            {
                ToTitle();
                LaunchPlan.ActiveMapId = mapBefore;
                LaunchPlan.Mode = modeBefore;
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// This yields null while the player has no score entry. Callers use ?. so Until keeps
        /// polling instead of throwing before the first score arrives.
        /// </summary>
        private JToken ScoreOf(string key)
            => Call("round.state")["score"].FirstOrDefault(s => s.Value<string>("key") == key);

        /// <summary>
        /// Height 1 matches the zones' pos, so a warp to a zone's x/z lands inside its box.
        /// </summary>
        private static void WarpTo(float x, float z) => Character.localCharacter.WarpPlayer(new Vector3(x, 1f, z), false);

        private static string Me => TeamRules.KeyOf(PhotonNetwork.LocalPlayer);

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Combat_FallCountsAgainstThePlayerAndTheRespawnBringsThemBack()
        {
            Play("modes-combat", new JObject
            {
                ["mode"] = "deathmatch", ["lineup"] = "ffa",
                ["combat"] = new JObject { ["lives"] = 0, ["scoreLimit"] = 25, ["respawnDelay"] = 1f },
            }, () =>
            {
                // With lives 0 the player is never knocked out for good, and respawnDelay 1 brings
                // them back after about a second.
                Call("round.die");
                Assert.True(Until(() => ScoreOf(Me)?.Value<int>("deaths") == 1), "the fall was not counted");
                var state = Call("round.state");
                // A fall has no killer, so it costs the player a point (the score reads -1) and
                // the feed entry's killer is null.
                Assert.Equal(-1, ScoreOf(Me).Value<int>("points"));
                Assert.Contains(state["feed"], f => f.Value<string>("killer") == null);
                Assert.True(Until(() => !Character.localCharacter.data.dead), "no respawn");
                // One fall is far from the scoreLimit of 25, so no one may have won.
                Assert.Equal(-1, TeamState.Winner);
            });
        }

        [Fact]
        public void Zones_HoldingAZoneTakesItAndScoresForTheTeam()
        {
            Play("modes-zones", new JObject
            {
                ["mode"] = "domination", ["lineup"] = "teams",
                ["zones"] = new JObject { ["captureTime"] = 1f, ["pointsEvery"] = 1f },
            }, () =>
            {
                int team = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
                Assert.InRange(team, 0, 1);
                // This is the centre of the single capture zone (edge 6) passed to Play below.
                WarpTo(0f, 10f);
                // With captureTime 1 and pointsEvery 1, the side's total reaches 1 a few seconds
                // after the player arrives.
                Assert.True(Until(() => MatchScore.SideTotals().TryGetValue(team, out int p) && p >= 1), "holding the zone scored nothing");
                var zone = Call("round.state")["zones"].Single();
                Assert.Equal("A", zone.Value<string>("letter"));
                Assert.Equal(team, zone.Value<int>("owner"));
            }, Zone(0f, 10f, 6f, "capture", 1f));
        }

        [Fact]
        public void Race_CrossingTheFinishDeclaresTheWinner()
        {
            Play("modes-race", new JObject { ["mode"] = "race", ["lineup"] = "ffa" }, () =>
            {
                Assert.True(Until(() => Build.ForgeCourse.RaceMode), "the race did not start");
                // This is the finish zone at (20, 0) given below.
                WarpTo(20f, 0f);
                Assert.True(Until(() => TeamState.Winner >= 0), "no winner");
                var state = Call("round.state");
                Assert.Equal("race", state.Value<string>("why"));
                Assert.Equal(TeamRules.TeamOf(PhotonNetwork.LocalPlayer), state.Value<int>("winner"));
                // The only racer finishes first.
                Assert.Equal(1, state["race"].Single().Value<int>("place"));

                // The same map started from the title (direct start) runs as race too.
                ToTitle();
                // The map folder still exists here, because Play deletes it only after the job.
                Assert.True(ForgeSession.StartDirect("modes-race", LaunchPlan.Play, out string error), error);
                Assert.True(Until(() => Scene == GameFlow.IslandScene && SessionState.Room.Phase == SessionPhase.Running, 120), "the island did not start");
                Assert.Equal("race", TeamState.Config.Game?.Mode);
            }, Zone(20f, 0f, 4f, "finish"));
        }

        [Fact]
        public void Roles_HandedOutAtDepartureAndSideFollowsTheRole()
        {
            Play("modes-roles", new JObject { ["mode"] = "hunt", ["lineup"] = "teams" }, () =>
            {
                // Alone, the one player is the hunter (special), and in teams the hunters are team 1.
                Assert.Equal("special", Call("round.state")["me"].Value<string>("role"));
                // The local player is the only one, so they get the special role and, in teams,
                // land on team 1.
                Assert.Equal(1, TeamRules.TeamOf(PhotonNetwork.LocalPlayer));
            });
        }

        [Fact]
        public void Objects_CarryingTheTreasureHomeScores()
        {
            Play("modes-objects", new JObject { ["mode"] = "treasure", ["lineup"] = "ffa" }, () =>
            {
                Assert.True(Until(() => Call("round.state")["objects"]?.Count() == 1), "no treasure");
                // This is the treasure zone at (10, 0). Standing in it picks the treasure up.
                WarpTo(10f, 0f);
                Assert.True(Until(() => Call("round.state")["objects"][0].Value<string>("state") == "carried"), "treasure not picked up");
                // This is the base zone at (-10, 0). Carrying the treasure in delivers it for 1
                // point.
                WarpTo(-10f, 0f);
                Assert.True(Until(() => ScoreOf(Me)?.Value<int>("points") == 1), "delivery did not score");
                Assert.Equal("gone", Call("round.state")["objects"][0].Value<string>("state"));

                // A host that takes over the published list (as at a master change) brings the
                // delivered treasure back at its zone after the respawn time.
                MatchObjects.Reset();
                Assert.True(Until(() => MatchObjects.Objects.FirstOrDefault()?.State == MatchObjects.StHome, 30), "the treasure did not come back");
                // The treasure comes back at its own zone's x of 10, to within 0.1, and not at the
                // base.
                Assert.Equal(10f, MatchObjects.Objects[0].Pos.x, 1);
            }, Zone(10f, 0f, 2f, "treasure"), Zone(-10f, 0f, 4f, "base"));
        }

        [Fact]
        public void Objects_AHostTakingOverKeepsThePotatosFuse()
        {
            Play("modes-potato", new JObject
            {
                ["mode"] = "hotpotato", ["lineup"] = "ffa", ["objects"] = new JObject { ["fuseMin"] = 60f, ["fuseMax"] = 60f },
            }, () =>
            {
                Assert.True(Until(() => MatchObjects.Objects.Any(o => o.Kind == MatchObjects.KindPotato)), "no potato");
                // fuseMin and fuseMax are both 60, so the fuse is fixed. A left time of 50 to 61
                // after the reset shows it was carried over and not rolled anew.
                MatchObjects.Reset();
                Assert.True(Until(() => MatchObjects.Objects.Any(o => o.Kind == MatchObjects.KindPotato)), "the potato was not taken over");
                Assert.InRange(MatchObjects.PotatoLeft(MatchObjects.Objects.First(o => o.Kind == MatchObjects.KindPotato)), 50f, 61f);
            });
        }

        [Fact]
        public void Ball_AGoalScoresForTheOtherTeam()
        {
            Play("modes-ball", new JObject { ["mode"] = "soccer", ["lineup"] = "teams" }, () =>
            {
                Assert.True(Until(() => MatchBall.Present && !MatchBall.Frozen), "no ball in play");
                // The zone is team 1's goal, so team 0 scores.
                Call("ball.place", new JObject { ["pos"] = new JArray(0f, 1f, 30f) });
                // Side scores are keyed SidePrefix plus the team number.
                Assert.True(Until(() => ScoreOf(MatchScore.SidePrefix + "0")?.Value<int>("points") == 1), "the goal did not score");
                Assert.True(MatchBall.Frozen, "the ball did not go back to the kickoff");
            }, Zone(0f, 30f, 6f, "goal", 0f, 1), Zone(0f, 10f, 2f, "ball"));
        }

        // ------------------------------------------------------------------ rules

        /// <summary>Team races add place points: 10, 8, 6, 5, 4, 3, 2, 1, then 1 for every later place.</summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(1, 10)]
        [InlineData(12, 1)]
        public void RacePlacePoints(int place, int points) => Assert.Equal(points, MatchRace.PointsFor(place));
    }
}
