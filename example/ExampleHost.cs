// The host's part: sets the loader's folders under a working folder, starts the engine stand-in,
// loads the plug-in the way the loader does and enters the title scene.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LorviNex.Example
{
    public static class ExampleHost
    {
        /// <summary>The plug-in's assembly file, as the loader would find it in BepInEx/plugins.</summary>
        public static string PluginFile => Path.Combine(AppContext.BaseDirectory, "LorviNex.dll");

        /// <summary>Brings the game up in <paramref name="root"/> with the plug-in loaded.</summary>
        public static void Start(string root)
        {
            Paths.SetGameRoot(root);
            EngineHost.Init(Path.Combine(Paths.GameRootPath, "Game_Data"));
            Chainloader.Start(PluginFile);
            GameFlow.Boot();
        }

        /// <summary>Runs frames at about 60 a second until the game quits or <paramref name="stop"/> is set.</summary>
        public static void Run(Func<bool> stop)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long frame = 0;
            while (!EngineHost.QuitRequested && !stop())
            {
                EngineHost.Frame();
                frame++;
                long ahead = (long)(frame * EngineHost.Step * 1000) - clock.ElapsedMilliseconds;
                if (ahead > 0) System.Threading.Thread.Sleep((int)ahead);
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "run");
            bool stopped = false;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped = true; };
            ExampleHost.Start(root);
            ExampleHost.Run(() => stopped);
            return 0;
        }
    }
}
