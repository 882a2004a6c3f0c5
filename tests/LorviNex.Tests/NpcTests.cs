using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Npc;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// NPCs: the manager the start creates with its displays, the interaction of built props, and in
    /// play on a map with NPCs: spawned, damaged, talked to, and a zombie wave fought to its end.
    /// </summary>
    [Collection("game")]
    public sealed class NpcTests
    {
        private readonly GameFixture _game;
        public NpcTests(GameFixture game) { _game = game; }

        [Fact]
        public void Start_CreatesNpcManagerWithHudDialogAndInteractUi()
        {
            // The manager exists from the start, before any map with NPCs, and is not running.
            var mgr = NpcManager.Instance;
            Assert.NotNull(mgr);
            Assert.NotNull(mgr.GetComponent<NpcHud>());
            Assert.NotNull(mgr.GetComponent<NpcDialogUi>());
            Assert.NotNull(mgr.GetComponent<ForgeInteractUi>());
            Assert.False(mgr.Running);
        }

        [Fact]
        public void ForgeInteract_FindClip_ByNameIgnoringCaseOrByIndex()
        {
            var go = new GameObject("clips");
            var anim = go.AddComponent<Animation>();
            anim.AddClip(new AnimationClip(), "Open");
            anim.AddClip(new AnimationClip(), "Close");
            Assert.Equal("Open", ForgeInteract.FindClip(anim, "Open"));
            // Names are matched ignoring case.
            Assert.Equal("Close", ForgeInteract.FindClip(anim, "close"));
            // ":1" picks by index; index 1 is the second clip added.
            Assert.Equal("Close", ForgeInteract.FindClip(anim, ":1"));
            Assert.Null(ForgeInteract.FindClip(anim, "Jump"));
            // An empty name finds nothing rather than the first clip.
            Assert.Null(ForgeInteract.FindClip(anim, ""));
            Object.Destroy(go);
        }

        [Fact]
        public void ForgeInteract_Attach_OnlyWithSpec_AndNamesTheObject()
        {
            var go = new GameObject("counter");
            // Without a spec nothing is attached and null comes back.
            Assert.Null(ForgeInteract.Attach(go, null));
            var fi = ForgeInteract.Attach(go, new InteractSpec { Name = "Theke", NameEn = "Counter", Text = "Kaufen" });
            Assert.Same(fi, go.GetComponent<ForgeInteract>());
            // Without an interactible of its own, the prop gets the forge one.
            var target = go.GetComponent<ForgeInteractible>();
            Assert.NotNull(target);
            // The name follows the game's language, so either one is accepted.
            Assert.Contains(target.GetName(), new[] { "Theke", "Counter" });
            // Interactible even with no character given.
            Assert.True(target.IsInteractible(null));
            // Each attached interaction gets its own once flag under the "_once_" prefix.
            Assert.StartsWith("_once_", fi.OnceFlag);
            Object.Destroy(go);
        }

        // ------------------------------------------------------------------ in play

        private const string MapId = "npctest";
        private static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>Puts the map's NPCs back as the map spawns them (dead or extra ones go).</summary>
        private void Respawn(NpcManager mgr)
        {
            Call("npc.clear", new JObject { ["restart"] = true });
            // Two is the map's spawn count: the innkeeper and one zombie.
            Assert.True(Until(() => mgr.Running && mgr.Count == 2 && mgr.All.All(n => n.St != ForgeNpc.State.Dead), 10), "map NPCs not back");
        }

        /// <summary>
        /// The island with a map of a talking innkeeper (a model of the map) and a mushroom zombie,
        /// started from the title as the direct start does; the NPCs run once the map stands. On that
        /// island already, the map's NPCs are spawned afresh.
        /// </summary>
        private NpcManager NpcLevel()
        {
            var mgr = NpcManager.Instance;
            // On this map's island with the NPCs running, the level is reused and only respawned
            // instead of rebuilt.
            if (RuntimeGenerator.ActiveMap?.Id == MapId && Scene == GameFlow.IslandScene && mgr.Running)
            {
                Respawn(mgr);
                return mgr;
            }
            string dir = Path.Combine(DataPaths.Maps, MapId);
            Directory.CreateDirectory(Path.Combine(dir, "models"));
            TestModels.Glb(Path.Combine(dir, "models", "wirt.glb"), TestMesh.Grid(2, 1f), 8);
            // The innkeeper has 80 hp and the zombie 60; the wave does not start on its own, so
            // the wave test starts it, and its group of 2 gives the two wave zombies there.
            File.WriteAllText(Path.Combine(dir, "map.json"), @"{ ""format"": ""peakmap/1"", ""id"": """ + MapId + @""", ""title"": ""NPC"",
  ""props"": [ { ""prefab"": ""prim:cube"", ""pos"": [ 0, 5, 20 ] } ],
  ""npcs"": {
    ""types"": [
      { ""id"": ""wirt"", ""name"": ""Wirt"", ""body"": ""model:wirt"", ""faction"": ""friendly"", ""brain"": ""idle"", ""hp"": 80,
        ""dialog"": { ""nodes"": [ { ""id"": ""start"", ""text"": ""Willkommen!"", ""textEn"": ""Welcome!"",
                                    ""options"": [ { ""text"": ""Tschüss"", ""textEn"": ""Bye"" } ] } ] } },
      { ""id"": ""pilz"", ""body"": ""zombie"", ""hp"": 60 } ],
    ""spawns"": [ { ""type"": ""wirt"", ""pos"": [ 2, 0, -8 ] }, { ""type"": ""pilz"", ""pos"": [ -5, 0, -4 ] } ],
    ""waves"": { ""enabled"": true, ""autoStart"": false, ""startDelay"": 3, ""pause"": 3,
                 ""list"": [ { ""groups"": [ { ""type"": ""pilz"", ""count"": 2 } ] } ] } } }");
            // The direct start is only made from the title, outside a room.
            if (PhotonNetwork.InRoom || Scene != GameFlow.TitleScene) Call("app.mainMenu");
            Assert.True(Until(() => Scene == GameFlow.TitleScene && !PhotonNetwork.InRoom && !ForgeSession.Pending
                                    && Object.FindAnyObjectByType<MainMenu>() != null), "title not reached");
            string active = LaunchPlan.ActiveMapId;
            Call("menu.direct", new JObject { ["map"] = MapId });
            bool up = Until(() => Scene == GameFlow.IslandScene && !ForgeLoad.Busy && mgr.Running && mgr.Count >= 2, 120);
            // Restored before the assert, so it also holds when the NPCs never came up.
            LaunchPlan.ActiveMapId = active;   // the direct start made this map the active one
            Assert.True(up, $"NPCs not up: scene {Scene}, map {RuntimeGenerator.ActiveMap?.Id}, running {mgr.Running}, {mgr.Count} NPCs, {string.Join("; ", mgr.Warnings)}");
            return mgr;
        }

        [Fact]
        public void MapWithNpcs_SpawnsItsNpcsWhenPlayed()
        {
            NpcLevel();
            var list = (JObject)Call("npc.list");
            Assert.True(list.Value<bool>("running"));
            Assert.Equal(2, list.Value<int>("spawns"));
            var npcs = (JArray)list["npcs"];
            Assert.Contains(npcs, n => n.Value<string>("type") == "wirt" && n.Value<string>("body") == "model:wirt");
            Assert.Contains(npcs, n => n.Value<string>("type") == "pilz" && n.Value<string>("state").StartsWith("zombie:"));
        }

        [Fact]
        public void Npc_DamagedLosesHealthAndDiesWhenKilled()
        {
            var mgr = NpcLevel();
            try
            {
                int id = mgr.All.Single(n => n.Type.Id == "pilz").Id;
                var hit = (JObject)Call("npc.damage", new JObject { ["id"] = id, ["damage"] = 25 })["hit"][0];
                // 60 hp less 25 damage leaves 35.
                Assert.Equal(35d, hit.Value<double>("hp"));
                Assert.NotEqual("Dead", hit.Value<string>("state"));
                // A kill sets hp to 0 whatever is left.
                hit = (JObject)Call("npc.damage", new JObject { ["id"] = id, ["kill"] = true })["hit"][0];
                Assert.Equal(0d, hit.Value<double>("hp"));
                Assert.Equal("Dead", hit.Value<string>("state"));
                // The dead are cleared away after a while.
                Assert.True(Until(() => mgr.All.All(n => n.Id != id), 10), "the dead NPC stayed");
            }
            finally { Respawn(mgr); }
        }

        [Fact]
        public void Npc_TalkedTo_OpensItsDialogWithTheFirstLine()
        {
            var mgr = NpcLevel();
            var wirt = mgr.All.Single(n => n.Type.Id == "wirt");
            try
            {
                var talk = (JObject)Call("npc.talk", new JObject { ["id"] = wirt.Id });
                Assert.True(talk.Value<bool>("open"));
                Assert.Equal(Loc.En ? "Welcome!" : "Willkommen!", talk.Value<string>("text"));
                Assert.Equal(new[] { Loc.En ? "Bye" : "Tschüss" }, talk["options"].Values<string>());
                // While the talk is open the NPC holds the local character as its partner.
                Assert.Same(Character.localCharacter, wirt.TalkTo);
                // The only answer has no next line: the talk ends.
                Assert.False(((JObject)Call("npc.talk", new JObject { ["choose"] = 1 })).Value<bool>("open"));
                // When the talk ends the NPC lets go of its partner.
                Assert.Null(wirt.TalkTo);
            }
            finally { NpcDialogUi.Instance.CloseNow(); }
        }

        [Fact]
        public void ZombieWave_StartedAndFoughtToTheEnd_SetsWavesWon()
        {
            var mgr = NpcLevel();
            try
            {
                var start = (JObject)Call("npc.waves", new JObject { ["cmd"] = "start" });
                // The wave starts with a countdown of the map's startDelay, 3, before fighting.
                Assert.Equal("Countdown", start.Value<string>("phase"));
                // The wait of 20 has to cover the countdown as well as both wave zombies spawning.
                Assert.True(Until(() => mgr.Phase == NpcManager.WavePhase.Fight && mgr.All.Count(n => n.FromWave) == 2, 20),
                    $"wave not up: {mgr.Phase}, {mgr.WaveLeft} left, {string.Join("; ", mgr.Warnings)}");
                Assert.All(mgr.All.Where(n => n.FromWave), n => Assert.True(n.IsZombie));
                // Taken as a list first so NPCs changing state during the kills do not disturb the
                // loop.
                foreach (var n in mgr.All.Where(n => n.FromWave).ToList())
                    Call("npc.damage", new JObject { ["id"] = n.Id, ["kill"] = true });
                Assert.True(Until(() => mgr.Phase == NpcManager.WavePhase.Won, 10), "wave not won: " + mgr.Phase);
                // Without a waves game mode the victory is a flag for the map's logic.
                Assert.True(Until(() => mgr.Flags.TryGetValue("waves_won", out bool on) && on, 10), "no waves_won flag");
            }
            finally
            {
                // Waves are stopped before respawning so no new wave spawns into the next test.
                Call("npc.waves", new JObject { ["cmd"] = "stop" });
                Respawn(mgr);
            }
        }
    }
}
