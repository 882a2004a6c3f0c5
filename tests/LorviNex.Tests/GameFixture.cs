using System;
using System.IO;
using LorviNex.Example;
using UnityEngine;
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
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
