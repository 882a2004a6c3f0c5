using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorviNex.Format;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>The map document peakmap/1: reading map.json, saving it back, and the rules that live in it.</summary>
    public sealed class FormatTests : IDisposable
    {
        // A hand-written map that touches props, terrain, a game block with rules, loot with a
        // pool reference, motion and waves. Every value differs from its default, so a key that
        // is read under the wrong name is lost on the way back.
        private const string MapJson = @"{
  ""format"": ""peakmap/1"",
  ""id"": ""testkarte"",
  ""title"": ""Testkarte"",
  ""lootPools"": {
    ""kiste"": { ""pool"": [ { ""item"": ""Rope"", ""weight"": 3.0 }, { ""item"": null, ""weight"": 1.0, ""max"": 2 } ], ""count"": [ 1, 2 ] }
  },
  ""terrain"": [
    { ""id"": ""hang"", ""segment"": 1, ""origin"": [ 10.0, 2.0, -4.0 ], ""size"": [ 2, 2 ], ""cellSize"": 4.0, ""thickness"": 6.0,
      ""heights"": { ""kind"": ""b64"", ""data"": ""AAD//wAA//8="", ""min"": -1.0, ""max"": 3.0 }, ""shape"": ""round"", ""layer"": ""Default"",
      ""motion"": { ""path"": { ""points"": [ [ 0.0, 5.0, 0.0 ] ], ""mode"": ""loop"", ""duration"": 7.0 } } }
  ],
  ""props"": [
    { ""prefab"": ""Luggage"", ""segment"": 2, ""pos"": [ 1.0, 2.0, 3.0 ], ""scale"": [ 2.0, 2.0, 2.0 ], ""snapToGround"": true,
      ""loot"": { ""ref"": ""kiste"", ""unique"": true },
      ""interact"": { ""text"": ""Öffnen"", ""once"": true, ""price"": 250, ""actions"": [ ""flag:offen"" ] } },
    { ""prefab"": ""prim:cube"", ""when"": ""offen"", ""solid"": false,
      ""motion"": { ""rotate"": { ""speed"": 45.0, ""axis"": [ 1.0, 0.0, 0.0 ] }, ""ramp"": 10.0, ""rampFrom"": 0.25, ""carry"": false, ""clock"": ""course"" },
      ""launch"": { ""force"": 40.0, ""angle"": 60.0, ""untilLanding"": false },
      ""shaky"": { ""delay"": 1.5, ""crumble"": true } }
  ],
  ""game"": {
    ""mode"": ""bomb"", ""lineup"": ""teams"", ""timeLimit"": 120.0, ""timeWin"": ""defenders"",
    ""hostMay"": [ ""timeLimit"", ""rounds.toWin"" ], ""mutators"": [ ""kick"" ],
    ""combat"": { ""lives"": 1, ""killPoints"": 2, ""loadout"": [ ""Dynamite"" ] },
    ""rounds"": { ""toWin"": 9, ""loadouts"": [ [ ""Rope"" ], [ ""Bandages"", ""Flare"" ] ] },
    ""money"": { ""start"": 1200 },
    ""bomb"": { ""fuse"": 30.0, ""kit"": ""Compass"" },
    ""kick"": { ""knockback"": 12.0 }
  },
  ""npcs"": {
    ""types"": [ { ""id"": ""zombie"", ""hp"": 80.0 } ],
    ""maxActive"": 12,
    ""waves"": { ""enabled"": true, ""endless"": true, ""pause"": 20.0,
      ""list"": [ { ""groups"": [ { ""type"": ""zombie"", ""count"": 4, ""zone"": 1 } ] } ],
      ""auto"": { ""count"": 6, ""start"": 3, ""growth"": 1.5, ""types"": [ ""zombie"" ] } }
  }
}";

        /// <summary>
        /// Each test gets its own folder with a random 8-character suffix, and Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "lorvinex-format-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public FormatTests() { Directory.CreateDirectory(_dir); }

        public void Dispose()
        {
            // An IOException is ignored so a file still held open cannot fail a test that already
            // passed.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private string Write(string json)
        {
            string file = Path.Combine(_dir, "map.json");
            // Always map.json in the same folder, so a test can load it by the folder path or by
            // the file path.
            File.WriteAllText(file, json, new UTF8Encoding(false));
            return file;
        }

        // The editor's save (EditorSession.Save): indented, UTF-8 without BOM.
        private string SaveLikeEditor(PeakMap map) => Write(JsonConvert.SerializeObject(map, Formatting.Indented));

        private static PeakMap Load(string dir)
        {
            Assert.True(MapLoader.TryLoad(dir, out PeakMap map, out List<string> problems), string.Join("; ", problems));
            Assert.Empty(problems);
            return map;
        }

        /// <summary>Every property and array element of expected is in actual with the same value.</summary>
        private static void AssertKept(JToken expected, JToken actual, string path)
        {
            if (expected is JObject eo)
            {
                Assert.True(actual is JObject, path + " is no longer an object");
                foreach (var p in eo.Properties())
                {
                    var a = ((JObject)actual).Property(p.Name);
                    // A null value may be left out on save. Anything else that goes missing is a
                    // loss.
                    Assert.True(a != null || p.Value.Type == JTokenType.Null, path + "." + p.Name + " was lost");
                    if (a != null) AssertKept(p.Value, a.Value, path + "." + p.Name);
                }
            }
            else if (expected is JArray ea)
            {
                Assert.True(actual is JArray aa && aa.Count == ea.Count, path + " changed length");
                for (int i = 0; i < ea.Count; i++) AssertKept(ea[i], ((JArray)actual)[i], path + "[" + i + "]");
            }
            else
            {
                Assert.True(JToken.DeepEquals(expected, actual), path + ": " + expected + " became " + actual);
            }
        }

        // ---- MapLoader ------------------------------------------------------------------------

        [Fact]
        public void MapJson_LoadsAndSavesBackAsWritten()
        {
            Write(MapJson);
            PeakMap first = Load(_dir);

            // A few values that only arrive when the JSON names match.
            Assert.Equal("kiste", first.Props[0].Loot.Ref);
            Assert.Equal(45f, first.Props[1].Motion.Rotate.Speed);
            Assert.Equal(9, first.Game.RoundRules.ToWin);
            Assert.Equal(4, first.Npcs.Waves.List[0].Groups[0].Count);
            Assert.Equal("b64", first.Terrain[0].Heights.Kind);

            string saved = File.ReadAllText(SaveLikeEditor(first));
            AssertKept(JObject.Parse(MapJson), JObject.Parse(saved), "map");

            // The second load must serialize to the very same text, so a save is stable after one
            // round trip.
            PeakMap second = Load(_dir);
            Assert.Equal(saved, JsonConvert.SerializeObject(second, Formatting.Indented));
        }

        [Fact]
        public void MapJson_FileOrFolderPath_BothLoad()
        {
            string file = Write(MapJson);
            Assert.True(MapLoader.TryLoad(file, out PeakMap map, out _));
            Assert.Equal("testkarte", map.Id);
        }

        [Theory]
        [InlineData("{ \"id\": \"halb\", \"props\": [ { \"prefab\": ")]
        [InlineData("{ \"props\": { \"prefab\": \"Luggage\" } }")]
        [InlineData("")]
        [InlineData("{ \"format\": \"peakmap/9\" }")]
        public void BrokenMapJson_IsReportedNotThrown(string json)
        {
            Write(json);
            bool ok = MapLoader.TryLoad(_dir, out PeakMap map, out List<string> problems);
            Assert.False(ok);
            Assert.Null(map);
            Assert.NotEmpty(problems);
        }

        [Fact]
        public void MissingMapJson_IsReported()
        {
            // The folder does not exist, and the problem names the map.json it looked for.
            Assert.False(MapLoader.TryLoad(Path.Combine(_dir, "nirgends"), out PeakMap map, out List<string> problems));
            Assert.Null(map);
            Assert.Contains(problems, p => p.Contains("map.json"));
        }

        // ---- Loot -----------------------------------------------------------------------------

        [Fact]
        public void Loot_RefResolvesIntoTheMapsPools()
        {
            Write(MapJson);
            PeakMap map = Load(_dir);
            LootSpec shared = map.LootPools["kiste"];

            // The ref lookup ignores case, so "Kiste" finds "kiste". An unknown ref gives null,
            // and a spec without a ref is its own effective spec.
            Assert.Same(shared, new LootSpec { Ref = "Kiste" }.Effective(map));
            Assert.Null(new LootSpec { Ref = "fehlt" }.Effective(map));
            var own = new LootSpec { Pool = { new LootEntry { Item = "Rope" } } };
            Assert.Same(own, own.Effective(map));

            // A reference with its own unique gets a copy; the shared pool stays as it is.
            LootSpec eff = map.Props[0].Loot.Effective(map);
            Assert.NotSame(shared, eff);
            Assert.True(eff.IsUnique);
            Assert.Equal(2, eff.Pool.Count);
            Assert.False(shared.IsUnique);
        }

        // ---- GameSpec -------------------------------------------------------------------------

        [Fact]
        public void Resolve_GameBlock_IsTheMapsOwnAsACopy()
        {
            Write(MapJson);
            PeakMap map = Load(_dir);

            GameSpec g = GameSpec.Resolve(map, out bool derived);
            Assert.False(derived);
            Assert.Equal("bomb", g.Mode);
            Assert.Equal("rounds", g.Engine);
            Assert.Equal(30f, g.BombR.Fuse);
            Assert.True(g.HasMoney);
            Assert.True(g.HostMayChange("timeLimit"));
            Assert.False(g.HostMayChange("mode"));

            // The resolved spec is a copy, so changing it leaves the map's own 9 alone.
            g.RoundRules.ToWin = 1;
            Assert.Equal(9, map.Game.RoundRules.ToWin);
        }

        [Fact]
        public void Resolve_OnlyTeamsBlock_DerivesTheModeAndOpensWhatItLeftUnset()
        {
            // Only a teams block is set. Its Win becomes the mode, its Mode becomes the lineup,
            // and KothNeed becomes the koth hold.
            var map = new PeakMap { Teams = new TeamsSpec { Mode = "teams", Win = "koth", KothNeed = 30f } };

            GameSpec g = GameSpec.Resolve(map, out bool derived);
            Assert.True(derived);
            Assert.Equal("koth", g.Mode);
            Assert.Equal("teams", g.Lineup);
            Assert.Equal(30f, g.KothR.Hold);
            // Whatever the teams block set is locked for the host, and what it left unset stays
            // open.
            Assert.False(g.HostMayChange("lineup"));
            Assert.False(g.HostMayChange("mode"));
            Assert.False(g.HostMayChange("koth.hold"));
            Assert.True(g.HostMayChange("koth.contested"));
            Assert.True(g.HostMayChange("timeLimit"));
        }

        [Fact]
        public void Resolve_Neither_IsClimbingTogetherAndAllOpen()
        {
            GameSpec g = GameSpec.Resolve(new PeakMap(), out bool derived);
            Assert.True(derived);
            Assert.Equal("climb", g.Mode);
            Assert.Equal("coop", g.Lineup);
            Assert.True(g.HostMayChange("mode"));
            Assert.True(g.HostMayChange("lineup"));
        }

        [Fact]
        public void GameSpec_Normalize_CanonicalModeLineupAndKeys()
        {
            var g = new GameSpec
            {
                Mode = " KOTH", Lineup = "coop", TimeLimit = float.NaN, TimeWin = "score",
                Mutators = new List<string> { "Kick", "fly" }, HostMay = new List<string> { "mode", "nope" },
            }.Normalize();
            Assert.Equal("koth", g.Mode);
            Assert.Equal("teams", g.Lineup);       // koth offers teams and ffa, not coop
            Assert.Equal(0f, g.TimeLimit);
            Assert.Null(g.TimeWin);                // koth's clock decides by hold time or draw
            Assert.Equal(new[] { "kick" }, g.Mutators);
            Assert.Equal(new[] { "mode" }, g.HostMay);
        }

        [Fact]
        public void GameSpec_UnsetBlocks_AreTheModesDefaults()
        {
            var g = new GameSpec { Mode = "deathmatch", Lineup = "ffa" };
            // An unset combat block gives deathmatch unlimited lives and a score limit of 25.
            Assert.True(g.Combat.Unlimited);
            Assert.Equal(25, g.Combat.ScoreLimit);
            Assert.True(g.UsesCombat);
            Assert.False(new GameSpec().UsesCombat);

            // The effective block is new each time, so changing it does not change the spec.
            g.Combat.Lives = 5;
            Assert.Null(g.CombatRules);

            g.Mode = "bomb";
            // ClearModeSpecific is run after each mode change. Bomb comes with money and koth
            // comes without it.
            g.ClearModeSpecific();
            Assert.True(g.HasMoney);
            g.Mode = "koth";
            g.ClearModeSpecific();
            Assert.False(g.HasMoney);
        }

        // ---- Rules ----------------------------------------------------------------------------

        [Fact]
        public void RoundRules_LoadoutFor_RotatesFromRoundOne()
        {
            var r = new RoundRules { Loadouts = new List<List<string>> { new() { "a" }, new() { "b" } } };
            // Round n takes loadout (n - 1) mod count, so round 3 gets "a" again. Without loadouts
            // the answer is null.
            Assert.Equal("a", r.LoadoutFor(1).Single());
            Assert.Equal("b", r.LoadoutFor(2).Single());
            Assert.Equal("a", r.LoadoutFor(3).Single());
            Assert.Null(new RoundRules().LoadoutFor(1));
        }

        [Fact]
        public void DisguiseRules_AllowsListedOrAnything()
        {
            // Without a list any prop is allowed, and the names are matched ignoring case.
            Assert.True(new DisguiseRules().Allows("Crate"));
            var d = new DisguiseRules { Props = new List<string> { "Barrel" } };
            Assert.True(d.Allows("barrel"));
            Assert.False(d.Allows("Crate"));
            Assert.Contains(d.Taunt, DisguiseRules.Taunts);
        }

        [Fact]
        public void Motion_Ramp_RisesToFullWithoutAJump()
        {
            var m = new MotionSpec { Ramp = 10f, RampFrom = 0.2f };
            // The scale rises linearly from RampFrom to 1 over Ramp seconds.
            Assert.Equal(0.2f, m.RampScale(0f), 4);
            Assert.Equal(1f, m.RampScale(10f), 4);
            // The ramped time is the integral of the scale: 10 s at an average of 0.6, then 1:1.
            Assert.Equal(6f, m.RampTime(10f), 4);
            Assert.Equal(11f, m.RampTime(15f), 4);
            // No jump at the end of the ramp: just before 10 s the ramped time already is 6.
            Assert.Equal(m.RampTime(10f), m.RampTime(9.999f), 2);
            // Without a ramp the time passes through unchanged.
            Assert.Equal(7f, new MotionSpec().RampTime(7f));
        }
    }
}
