using System.IO;
using Xunit;

namespace LorviNex.Tests
{
    /// <summary>The language of the mod's texts: de, en, zh ([Editor] Language), Chinese falling back to English.</summary>
    [Collection("game")]
    public sealed class LocTests
    {
        private readonly GameFixture _game;
        public LocTests(GameFixture game) { _game = game; }

        [Fact]
        public void Language_SwitchesBetweenGermanEnglishChinese()
        {
            // The language is saved in the shared config file and game, so the old setting is put
            // back in finally.
            string before = Loc.Setting;
            try
            {
                Loc.Set("de");
                Assert.Equal("de", Loc.Code);
                Assert.Equal("Ja", Loc.Tr("Ja", "Yes"));
                Loc.Set("en");
                Assert.Equal("en", Loc.Code);
                Assert.Equal("Yes", Loc.Tr("Ja", "Yes"));
                Loc.Set("zh");
                Assert.Equal("zh", Loc.Code);
                // no Chinese entry: English stays
                Assert.Equal("A text without translation", Loc.Tr("Ein Text ohne Übersetzung", "A text without translation"));
                // An unknown code is ignored and the current language stays.
                Loc.Set("xx");   // unknown: unchanged
                Assert.Equal("zh", Loc.Code);
                // Set also writes the choice into the plug-in's config file.
                string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
                Assert.Contains("Language = zh", cfg);
            }
            finally { Loc.Set(before); }
        }
    }
}
