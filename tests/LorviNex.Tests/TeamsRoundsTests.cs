using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExitGames.Client.Photon;
using LorviNex.Build;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Teams;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// The round, money, objective, royale and scenario engines of the team modes, each run from a
    /// map's game block in a room of the Photon stand-in to the result the players see.
    /// </summary>
    [Collection("game")]
    public sealed class TeamsRoundsTests
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly List<ForgeEffectZone> _zones = new List<ForgeEffectZone>();
        private readonly GameFixture _game;
        public TeamsRoundsTests(GameFixture game) { _game = game; }

        /// <summary>A bridge call, answered from Update while this thread runs frames.</summary>
        private JObject Rpc(string method, JObject args = null)
        {
            var body = new StringContent(new JObject { ["method"] = method, ["params"] = args ?? new JObject() }.ToString(), Encoding.UTF8, "application/json");
            // The post runs on another thread because the bridge answers from Update. Waiting on
            // it here without pumping frames would never get a reply.
            var task = Task.Run(() => Http.PostAsync($"http://127.0.0.1:{_game.BridgePort}/rpc", body));
            Until(() => task.IsCompleted, 60);
            var reply = JObject.Parse(task.GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // A failed call fails the test, with the whole reply in the message.
            Assert.True(reply["ok"]?.Value<bool>() == true, method + ": " + reply);
            return (JObject)reply["result"];
        }

        /// <summary>Back to the title: leaving the room resets every mode engine (as a player leaving does).</summary>
        private void Leave()
        {
            // A zone already destroyed compares equal to null in Unity, so it is skipped.
            foreach (var z in _zones) if (z != null) UnityEngine.Object.Destroy(z.gameObject);
            _zones.Clear();
            if (PhotonNetwork.InRoom) MapResolver.LeaveRoomNow("Test: zurück zum Titel.");
            Assert.True(Until(() => !PhotonNetwork.InRoom && !ForgeSession.Pending
                && UnityEngine.Object.FindAnyObjectByType<MainMenu>() != null, 30), "not back at the title");
            // _plan is set only by Fly. It is cleared after use so a second Leave does not put the
            // plan back again.
            if (_plan is var (map, mode))
            {
                LaunchPlan.ActiveMapId = map;
                LaunchPlan.Mode = mode;
                _plan = null;
            }
        }

        private (string Map, string Mode)? _plan;

        /// <summary>
        /// A match of this game block in the airport, started <paramref name="ago"/> seconds back: the
        /// map's zones around the local player, the setup from the map, the local player in team 0.
        /// </summary>
        private Character Match(int run, GameSpec game, Action<Character> zones = null, double ago = 5d)
        {
            // The room runs with this run number, and its start lies `ago` seconds past the end of
            // the countdown. With ago 0 the match is just starting.
            Room(SessionPhase.Running, run, PhotonNetwork.Time - StartCountdown.Seconds - ago);
            var me = Character.localCharacter;
            Assert.NotNull(me);
            // The callback runs before the config is built from `game`. The royale test moves the
            // ring's centre in it, so swapping these steps would build the config with the old
            // centre.
            zones?.Invoke(me);
            Assert.True(TeamState.HostSetConfig(TeamConfig.FromMap(new PeakMap { Id = "roundtest", Game = game }), true));
            // Only a teams lineup has sides. The local player goes to team 0, the attackers in the
            // bomb tests.
            if (TeamState.Config.Mode == "teams") Assert.True(TeamState.HostAssign(TeamRules.KeyOf(PhotonNetwork.LocalPlayer), 0, true));
            // A few frames let the engines take the new config up before it is checked.
            _game.Frames(3);
            Assert.Equal(game.Mode, TeamState.Config.Game.Mode);
            return me;
        }

        /// <summary>
        /// A map with a game block played the way a player does: a fresh solo session with the map
        /// active, its rules taken over in the airport, the host's choices there, the flight, the
        /// built island. The launch plan is put back with <see cref="Leave"/>.
        /// </summary>
        private void Fly(JObject map, Action airport = null)
        {
            string id = map.Value<string>("id");
            string dir = System.IO.Path.Combine(DataPaths.Maps, id);
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "map.json"), map.ToString());
            // Leave runs first so an earlier plan is put back before the current one is saved.
            // Otherwise _plan would hold this test's map.
            Leave();
            _plan = (LaunchPlan.ActiveMapId, LaunchPlan.Mode);
            LaunchPlan.ActiveMapId = id;
            LaunchPlan.Mode = LaunchPlan.Play;
            Assert.True(ForgeSession.StartSolo(out string error), error);
            Assert.True(Until(() => !ForgeSession.Pending && UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>() != null && Character.localCharacter != null, 30), "no airport");
            string mode = map["game"].Value<string>("mode");
            // The airport callback needs the map's config in place. A HostAssign made earlier
            // would go to the previous config.
            Assert.True(Until(() => TeamState.Config.Game?.Mode == mode, 5), "the map's game block was not taken over");
            airport?.Invoke();
            Assert.True(GameFlow.FlyFromAirport());
            Assert.True(Until(() => SceneManager.GetActiveScene().name == GameFlow.IslandScene && !ForgeLoad.Busy
                && Character.localCharacter != null && RuntimeGenerator.ActiveMap?.Id == id
                && SessionState.Room.Phase == SessionPhase.Running, 60), "not on the island");
        }

        /// <summary>A zone of the map with one effect, around a point (gone again with <see cref="Leave"/>).</summary>
        private void Zone(string kind, float amount, Vector3 at)
        {
            var go = new GameObject("test-zone-" + kind);
            go.transform.position = at;
            var z = go.AddComponent<ForgeEffectZone>();
            // Each test zone is a 4 m box around its point.
            z.Size = Vector3.one * 4f;
            z.Effects.Add(new EffectSpec { Kind = kind, Amount = amount });
            _zones.Add(z);
        }

        [Fact]
        public void Bomb_PlantedBombExplodes_AttackersWinTheRoundAndTheMatch()
        {
            var game = GameModes.Defaults("bomb");
            // With ToWin 1, one round decides the match. Prep 0 and End 0 remove the pauses around
            // it.
            game.RoundRules.ToWin = 1;
            game.RoundRules.Prep = 0f;
            game.RoundRules.End = 0f;
            game.BombRules.Plant = 0.2f;
            game.BombRules.Fuse = 1f;
            game.BombRules.Radius = 0f;
            try
            {
                // The site sits on the player and has amount 1, so it is site 1, letter A, and
                // planting works at once.
                Match(131, game, me => Zone("bombsite", 1, me.Center));
                Assert.True(Until(() => MatchRounds.Live, 10), "the round never went live");
                var tactic = Rpc("round.state")["tactic"];
                Assert.Equal("carried", tactic["bomb"].Value<string>());
                Assert.Equal(PhotonNetwork.LocalPlayer.ActorNumber, tactic["carrier"].Value<int>());
                Assert.Equal("A", tactic["sites"][0]["letter"].Value<string>());

                // A hold of 2 s is longer than the plant time of 0.2 s. canDo 1 means the player
                // can plant.
                Assert.Equal(1, Rpc("round.hold", new JObject { ["seconds"] = 2 })["canDo"].Value<int>());
                Assert.True(Until(() => MatchTactic.BombPlanted, 5), "the bomb was not planted");
                Assert.Equal(1, MatchTactic.TheBomb.Site);
                Assert.True(Until(() => TeamState.Winner >= 0, 10), "no winner");

                var rounds = Rpc("round.state")["rounds"];
                Assert.Equal("bomb", rounds["why"].Value<string>());
                Assert.Equal(0, rounds["lastWinner"].Value<int>());
                // Team 0 has one round and team 1 none. The match reason is "rounds" while the
                // round's own reason is "bomb".
                Assert.Equal(new[] { 1, 0 }, rounds["wins"].Values<int>().ToArray());
                Assert.Equal("over", rounds["phase"].Value<string>());
                Assert.Equal(0, TeamState.Winner);
                Assert.Equal("rounds", TeamState.WinReason);
            }
            finally { Leave(); }
        }

        [Fact]
        public void Money_StartMoneyPaysForABuyAndARoundWinEarns()
        {
            var map = new JObject
            {
                ["format"] = "peakmap/1", ["id"] = "moneytest", ["title"] = "Geld",
                ["props"] = new JArray(new JObject
                {
                    ["prefab"] = "prim:cube", ["pos"] = new JArray(0, 5, 0),
                    ["interact"] = new JObject { ["text"] = "Rüstung", ["price"] = 500, ["actions"] = new JArray("flag:bought") },
                }),
                ["game"] = new JObject
                {
                    ["mode"] = "hostage", ["lineup"] = "teams",
                    ["rounds"] = new JObject { ["toWin"] = 2, ["prep"] = 0, ["end"] = 0 },
                    ["money"] = new JObject { ["start"] = 800, ["win"] = 3000 },
                },
            };
            try
            {
                // The host puts the player on the attacking side in the airport.
                Fly(map, () => Assert.True(TeamState.HostAssign(TeamRules.KeyOf(PhotonNetwork.LocalPlayer), 0)));
                // The start money of 800 must be there and the round live before buying.
                Assert.True(Until(() => MatchMoney.LocalMoney == 800 && MatchRounds.Live, 10), "no start money or no live round");

                // The buy counter asks the master, who books it and answers; then the counter's actions run.
                var buy = Rpc("npc.interact", new JObject { ["prop"] = 0 });
                Assert.Equal("pending", buy["result"].Value<string>());
                Assert.True(buy["flags"].Value<bool>("bought"));
                // 800 minus the price of 500 leaves 300. The second buy at 300 is below the price.
                Assert.True(Until(() => MatchMoney.LocalMoney == 300, 5), "the buy was not paid");
                // Too little left: refused, nothing booked.
                Assert.Equal("denied", Rpc("npc.interact", new JObject { ["prop"] = 0 })["result"].Value<string>());

                // The round goes to the player's side (the bridge's test switch): the win bonus.
                Rpc("round.skip", new JObject { ["winner"] = 0 });
                // 300 plus the win bonus of 3000 gives 3300.
                Assert.True(Until(() => MatchMoney.LocalMoney == 3300, 5), "the round win was not paid");
                Assert.Equal(3300, Rpc("round.state")["money"]["mine"].Value<int>());
            }
            finally { Leave(); }
        }

        [Fact]
        public void Escort_CartRollsAlongTheRouteWhilePlayersAreNear_TheCrewWins()
        {
            var game = GameModes.Defaults("escort");
            game.ObjectiveRules.Speed = 3f;
            try
            {
                // Two escort zones 4 m apart, with amounts 1 and 2, make a route that starts on
                // the player, so the cart always has a player near.
                Match(132, game, me =>
                {
                    Zone("escort", 1, me.Center);
                    Zone("escort", 2, me.Center + new Vector3(4f, 0f, 0f));
                });
                Assert.True(Until(() => TeamState.Winner >= 0, 10), "the cart never arrived");

                Assert.Equal(MatchObjective.StDone, MatchObjective.S.Status);
                // At the end the cart has done all of its single segment.
                Assert.Equal(1f, MatchObjective.S.Progress);
                Assert.Equal(1, MatchObjective.S.Segment);
                Assert.Equal(0, TeamState.Winner);
                Assert.Equal("objective", TeamState.WinReason);
            }
            finally { Leave(); }
        }

        [Fact]
        public void Royale_RingShrinksAndHurtsWhoStandsOutside()
        {
            var game = GameModes.Defaults("royale");
            game.RoyaleRules.Drop = 0f;
            game.RoyaleRules.Phases = 1;
            game.RoyaleRules.Wait = 1f;
            game.RoyaleRules.Shrink = 1f;
            game.RoyaleRules.Radius = 20f;
            game.RoyaleRules.EndRatio = 0.5f;
            try
            {
                // The ring's middle 30 m off the player: 10 m outside the start ring.
                var me = Match(133, game, c => game.RoyaleRules.Center = new[] { c.Center.x + 30f, c.Center.y, c.Center.z }, ago: 0d);
                Assert.True(MatchRoyale.Current(out _, out float radius, out int phase, out bool shrinking, out _, out _, out float next));
                // There is no drop, so the ring waits at radius 20 in phase 0 and then shrinks
                // toward 20 × 0.5 = 10.
                Assert.Equal((20f, 0, false, 10f), (radius, phase, shrinking, next));
                Assert.Equal(10f, MatchRoyale.LocalOutside, 0);

                Assert.True(Until(() => MatchRoyale.Current(out _, out float r, out int p, out _, out _, out _, out _) && p == 1, 5), "the ring did not shrink");
                Assert.True(MatchRoyale.Current(out _, out radius, out _, out _, out float nextIn, out _, out _));
                // After its one phase the ring stays at 10. A next-in of -1 means no further
                // phase.
                Assert.Equal((10f, -1f), (radius, nextIn));
                // Now the player stands 30 - 10 = 20 m outside.
                Assert.True(MatchRoyale.LocalOutside > 10f);
                Assert.True(Until(() => me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) > 0f, 2), "no damage outside the ring");
            }
            finally { Leave(); }
        }

        [Fact]
        public void Scenario_WinConditionFlagSet_TheCrewWins()
        {
            var map = new JObject
            {
                ["format"] = "peakmap/1", ["id"] = "scenariotest", ["title"] = "Szenario",
                ["props"] = new JArray(new JObject { ["prefab"] = "prim:cube", ["pos"] = new JArray(0, 5, 0) }),
                ["game"] = new JObject { ["mode"] = "scenario", ["scenario"] = new JObject { ["win"] = "flag:won", ["lose"] = "flag:lost" } },
            };
            try
            {
                Fly(map);
                // The flag call below needs the map's flag engine to be running.
                Assert.True(Until(() => LorviNex.Npc.NpcManager.Instance?.Running == true, 10), "the map's flags do not run");
                // Past the start countdown and the scenario's grace, neither condition holds yet.
                Assert.True(Until(() => TeamMatch.RoundElapsed(SessionState.Room) > 3d, 12), "the match did not start");
                Assert.Equal(-1, TeamState.Winner);

                Rpc("npc.flag", new JObject { ["name"] = "won" });
                Assert.True(Until(() => TeamState.Winner >= 0, 5), "no winner");
                Assert.Equal(0, TeamState.Winner);
                Assert.Equal("scenario", TeamState.WinReason);
                // The scenario win also ends the session.
                Assert.Equal(SessionPhase.Ended, SessionState.Room.Phase);
            }
            finally { Leave(); }
        }

        // ---- bomb rules the rounds rest on ----------------------------------------------------

        private static GameSpec QuickBomb(float timeLimit, float fuse)
        {
            var game = GameModes.Defaults("bomb");
            game.RoundRules.ToWin = 1;
            game.RoundRules.Prep = 0f;
            game.RoundRules.End = 0f;
            game.BombRules.Plant = 0.2f;
            game.BombRules.Defuse = 0.2f;
            game.BombRules.Fuse = fuse;
            game.BombRules.Radius = 0f;
            game.TimeLimit = timeLimit;
            return game;
        }

        [Fact]
        public void BombRules_NoPlantOutsideASite_TheClockGoesToTheDefenders()
        {
            try
            {
                // The only site is 20 m off, out of its 4 m box, so the attacker cannot plant
                // (canDo 0) and the 2 s time limit ends the round.
                Match(134, QuickBomb(2f, 30f), me => Zone("bombsite", 1, me.Center + new Vector3(20f, 0f, 0f)));
                Assert.True(Until(() => MatchRounds.Live, 10), "the round never went live");
                Assert.Equal(0, Rpc("round.hold", new JObject { ["seconds"] = 1 })["canDo"].Value<int>());
                Assert.True(Until(() => TeamState.Winner >= 0, 10), "no winner");
                Assert.Equal(MatchTactic.BCarried, MatchTactic.TheBomb.State);
                // Time running out hands the round to team 1, the defenders.
                Assert.Equal(("time", 1), (MatchRounds.S.Why, MatchRounds.S.LastWinner));
                Assert.Equal(1, TeamState.Winner);
            }
            finally { Leave(); }
        }

        [Fact]
        public void BombRules_PlantedBombHoldsTheClock_ADefenderDefusesAndTheDefendersWin()
        {
            try
            {
                // The fuse of 30 s is far longer than the test needs, so the bomb does not go off
                // while the clock is checked.
                Match(135, QuickBomb(2f, 30f), me => Zone("bombsite", 1, me.Center));
                Assert.True(Until(() => MatchRounds.Live, 10), "the round never went live");
                Rpc("round.hold", new JObject { ["seconds"] = 1 });
                Assert.True(Until(() => MatchTactic.BombPlanted, 5), "the bomb was not planted");
                double end = MatchRounds.S.PhaseEnd;
                // Even 0.5 s past the phase end the round stays live while the bomb is planted,
                // and PhaseLeft reads -1.
                Assert.True(Until(() => PhotonNetwork.Time > end + 0.5d, 5));
                Assert.True(MatchRounds.Live, "the clock ran out under a planted bomb");
                Assert.Equal(-1f, MatchRounds.PhaseLeft);
                // The attacker cannot defuse; the same player on the defending side can.
                Assert.Equal(0, MatchTactic.CanDo);
                // The same player moves to team 1, and CanDo 2 means they can defuse.
                Assert.True(TeamState.HostAssign(TeamRules.KeyOf(PhotonNetwork.LocalPlayer), 1, true));
                Assert.True(Until(() => MatchTactic.CanDo == 2, 2), "the defender cannot defuse");
                Rpc("round.hold", new JObject { ["seconds"] = 1 });
                Assert.True(Until(() => TeamState.Winner >= 0, 10), "no winner");
                Assert.Equal(MatchTactic.BDefused, MatchTactic.TheBomb.State);
                Assert.Equal(("defuse", 1), (MatchRounds.S.Why, MatchRounds.S.LastWinner));
                Assert.Equal(1, TeamState.Winner);
            }
            finally { Leave(); }
        }
    }
}
