// Stand-in for the BepInEx mod loader: its folder layout under the game's root folder.
using System.IO;

namespace BepInEx
{
    /// <summary>The loader's folders: BepInEx/, its config, plugins and cache folders.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        /// <summary>Sets the game's root folder and makes the loader's folders under it.</summary>
        public static void SetGameRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(CachePath);
        }
    }
}
