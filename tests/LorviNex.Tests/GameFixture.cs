using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LorviNex.Bridge;
using LorviNex.Example;
using LorviNex.Net;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviNex.Tests
{
    /// <summary>
    /// One game for all tests: the plug-in is started once, the way example/ starts it, in a fresh
    /// working folder (Harmony patches and the plug-in's statics are process-wide).
    /// </summary>
    public sealed class GameFixture
    {
        public string Root { get; }

        /// <summary>The bridge's port: a free one, so parallel runs on one machine don't collide.</summary>
        public int BridgePort { get; }

        public GameFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "lorvinex-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            // The bridge is off by default: its section goes into the config file before the start.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            BridgePort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"),
                "[Bridge]\nEnabled = true\nPort = " + BridgePort + "\n");
            ExampleHost.Start(Root);
            Frames(5);
        }

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) EngineHost.Frame();
        }

        /// <summary>Runs frames until done holds or the time is up; says whether it holds.</summary>
        public static bool Until(Func<bool> done, double seconds = 60)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                if (done()) return true;
                EngineHost.Frame();
                Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>Runs one bridge method on the game thread, as the bridge does, and returns its answer.</summary>
        public static JToken Call(string method, JObject p = null)
        {
            var job = new EditorBridge.Job { Method = method, Params = p ?? new JObject() };
            BridgeMethods.Run(job);
            EngineHost.Frame();
            EngineHost.Frame();
            Assert.True(job.Done, method + " did not finish");
            Assert.True(job.Error == null, method + ": " + job.Error);
            return job.Result;
        }

        /// <summary>
        /// An offline room of this add-on in the given phase and run: the room properties are written
        /// only in a session of this add-on, so a solo start from the title makes the room. A new run
        /// starts without a winner, as the departure publishes it.
        /// </summary>
        internal static void Room(SessionPhase phase, int run, double t0 = 0d)
        {
            if (!ForgeSession.Active || !PhotonNetwork.InRoom)
            {
                if (PhotonNetwork.InRoom) MapResolver.LeaveRoomNow("Test: zurück zum Titel.");
                for (int i = 0; i < 600 && (PhotonNetwork.InRoom || ForgeSession.Pending
                         || UnityEngine.Object.FindAnyObjectByType<MainMenu>() == null); i++) EngineHost.Frame();
                Assert.True(ForgeSession.StartSolo(out string error), error);
                for (int i = 0; i < 600 && (ForgeSession.Pending || !PhotonNetwork.InRoom); i++) EngineHost.Frame();
                Assert.True(ForgeSession.Active && PhotonNetwork.InRoom, "no solo session");
            }
            var props = new ExitGames.Client.Photon.Hashtable { { "pmf.v", 1 }, { "pmf.state", (byte)phase }, { "pmf.run", run }, { "pmf.win", -1 } };
            props["pmf.t0"] = t0 > 0d ? t0 : null;
            SessionState.SetRoom(props);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
        }

        /// <summary>Leaves any room and waits for the title with its main menu.</summary>
        public static void ToTitle()
        {
            if (PhotonNetwork.InRoom || SceneManager.GetActiveScene().name != GameFlow.TitleScene)
                MapResolver.LeaveRoomNow("Test: zurück zum Titel.");
            Assert.True(Until(() => SceneManager.GetActiveScene().name == GameFlow.TitleScene && !PhotonNetwork.InRoom
                                    && UnityEngine.Object.FindAnyObjectByType<MainMenu>() != null && !ForgeSession.Pending),
                "title not reached");
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
