using System.IO;
using Xunit;

namespace LorviNex.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void Start_WritesConfigWithDefaults()
        {
            // The config file is named after Plugin.Guid under BepInEx/config in the fixture's
            // game root, and its port must equal the fixture's bridge port.
            string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("[General]", cfg);
            Assert.Contains("Enabled = true", cfg);
            Assert.Contains("[Bridge]", cfg);
            Assert.Contains("Port = " + _game.BridgePort, cfg);
            Assert.Contains("File = ", cfg);
            Assert.NotNull(Plugin.Instance);
        }
    }
}
