using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorviNex.Airport;
using LorviNex.Build.Items;
using LorviNex.Online;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// The Workshop panel and the airport terminal, driven the way the bridge drives them (the
    /// panel's …ForBridge/Open/Show/State calls, the layout's Doc/Load/Save/Apply): one short test a
    /// job, then the rules those jobs rest on.
    /// </summary>
    [Collection("game")]
    public sealed class AirportTests : IClassFixture<OnlineServerFixture>
    {
        private readonly GameFixture _game;
        private readonly OnlineServerFixture _server;

        public AirportTests(GameFixture game, OnlineServerFixture server)
        {
            _game = game;
            _server = server;
        }

        /// <summary>
        /// Throws instead of returning null, so a missing panel fails here with a named message
        /// rather than as a null dereference further on.
        /// </summary>
        private static WorkshopPanel Panel => WorkshopPanel.Instance ?? throw new InvalidOperationException("no Workshop panel");

        private static string Section => Panel.State().Value<string>("section");

        /// <summary>A map folder with its map.json under the maps folder.</summary>
        private static string NewMap(string id, string title)
        {
            // An existing folder is reused and its map.json overwritten, so a rerun starts from
            // the same one-revision map.
            string dir = Path.Combine(DataPaths.Maps, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"), new JObject
            {
                ["format"] = "peakmap/1", ["id"] = id, ["title"] = title, ["revision"] = 1,
            }.ToString());
            return dir;
        }

        private static void ToAirport()
        {
            // Tests call this in any order. Once the airport is loaded, later calls return at once
            // and do not start a second solo run.
            if (AirportLayout.InAirport) return;
            GameFlow.StartSolo();
            Assert.True(Until(() => AirportLayout.InAirport), "the airport scene did not load");
        }

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Start_AddsPanelAndLayout()
        {
            Assert.NotNull(WorkshopPanel.Instance);
            Assert.NotNull(Plugin.Instance.GetComponent<AirportLayout>());
        }

        [Fact]
        public void Panel_OpensEachSection()
        {
            var panel = Panel;
            foreach (var key in new[] { "maps", "assets", "items", "mine", "lobby" })
            {
                panel.OpenSection(key);
                // Section is read from State(), so the count of frames must cover the panel
                // switching.
                _game.Frames(2);   // draws the section
                Assert.Equal(key, Section);
            }
            panel.OpenNpcLibrary();
            _game.Frames(2);
            Assert.Equal("npcs", Section);
            panel.ShowModerationForBridge();
            _game.Frames(2);
            Assert.Equal("mod", Section);
            Assert.True(WorkshopPanel.IsOpen);
            // No frames run between Close and the check, so closing must take effect within the
            // call.
            panel.Close();
            Assert.False(WorkshopPanel.IsOpen);
        }

        [Fact]
        public void Airport_LayoutReadChangedAndSaved()
        {
            // The file is written by hand first, so Load sees exactly one piece whatever layout
            // earlier tests left behind.
            Directory.CreateDirectory(AirportLayout.Dir);
            File.WriteAllText(AirportLayout.FilePath, new JObject
            {
                ["pieces"] = new JArray(new JObject { ["id"] = "desk", ["source"] = "prim:cube", ["pos"] = new JArray(1, 0, 2), ["role"] = "forge", ["label"] = "Workshop" }),
                ["hidden"] = new JArray("Airport/AirportPhotoboothKiosk"),
            }.ToString());
            AirportLayout.Load();
            // Single holds only if Load replaces Doc rather than merging into the old one.
            Assert.Equal("desk", Assert.Single(AirportLayout.Doc.Pieces).Id);

            // The sign's texture goes onto the primitive's material, whose texture slots are all empty.
            File.WriteAllBytes(Path.Combine(AirportLayout.Dir, "sign.png"), new Texture2D(2, 2).EncodeToPNG());
            AirportLayout.Doc.Pieces.Add(new AirportPiece { Id = "sign", Source = "prim:quad", Pos = new[] { 0f, 2f, 4f }, Texture = "sign.png" });
            // Save writes pieces in list order. Because a file already exists, it also leaves a
            // .bak next to it.
            AirportLayout.Save();
            var saved = JObject.Parse(File.ReadAllText(AirportLayout.FilePath));
            Assert.Equal(new[] { "desk", "sign" }, saved["pieces"].Select(p => p.Value<string>("id")));
            Assert.True(File.Exists(AirportLayout.FilePath + ".bak"));

            // Apply works on the airport scene, so the scene must be loaded before its count of
            // pieces (2) means anything.
            ToAirport();
            Assert.Equal(2, AirportLayout.Apply());
            Assert.NotNull(AirportLayout.Find("desk").GetComponent<ForgeKiosk>());
            Assert.NotNull(AirportLayout.Find("sign").GetComponent<Renderer>().sharedMaterial.GetTexture("_BaseMap"));
            // A hidden original is deactivated, not destroyed: Resolve still finds it.
            Assert.False(ScenePath.Resolve("Airport/AirportPhotoboothKiosk").gameObject.activeSelf);
            var added = Call("airport.add", new JObject { ["id"] = "desk2", ["source"] = "prim:cube", ["pos"] = new JArray(3, 0, 2), ["role"] = "forge" });
            Assert.Contains("ForgeKiosk", added["object"]["components"].Values<string>());
        }

        [Fact]
        public void Library_ListsTheMapsFolder()
        {
            NewMap("ap-list", "Airport List Test");
            // Entries only shows the new folder after Reload.
            WorkshopLibrary.Reload();
            Assert.Contains(WorkshopLibrary.Entries, e => e.Id == "ap-list" && e.Title == "Airport List Test");
            Panel.Show("", "ap-list");
            Assert.Equal("ap-list", Panel.State().Value<string>("map"));
        }

        [Fact]
        public void Items_CreatedAndListed()
        {
            var def = new ItemDef { Title = "Airport Test Rope", Model = "game:RopeSpool" };
            // On failure Create returns null and fills error, which becomes the assert message.
            var e = WorkshopItems.Create(def, null, null, out string error);
            Assert.True(e != null, error);
            WorkshopItems.Reload();
            Assert.NotNull(WorkshopItems.Find(e.Id));
            Panel.Show("", null, itemId: e.Id);
            Assert.Equal(e.Id, Panel.State().Value<string>("item"));
            // The bridge turns the bare "game" name into the "game:" model prefix.
            var made = Call("items.create", new JObject { ["game"] = "RopeSpool", ["title"] = "Airport Bridge Rope" });
            Assert.Equal("game:RopeSpool", made.Value<string>("model"));
        }

        [Fact]
        public void Trash_MapDeletedThenRestored()
        {
            string dir = NewMap("ap-trash", "Airport Trash Test");
            WorkshopLibrary.Reload();
            var map = WorkshopLibrary.Entries.First(e => e.Id == "ap-trash");
            Assert.True(WorkshopDelete.LocalMap(map).Ok);
            // Delete moves the whole folder away. Restore must put map.json back at the same path.
            Assert.False(Directory.Exists(dir));

            var scan = WorkshopTrash.Scan(WorkshopTrash.Root, DataPaths.Maps);
            var entry = scan.Entries.First(x => x.Id == "ap-trash");
            Assert.True(WorkshopTrash.Restore(entry).Ok);
            Assert.True(File.Exists(Path.Combine(dir, "map.json")));
        }

        [Fact]
        public void Trash_CleanupKeepsAnItemWhoseFileDoesNotRead()
        {
            string dir = NewMap("ap-clean", "Airport Cleanup Test");
            var map = JObject.Parse(File.ReadAllText(Path.Combine(dir, "map.json")));
            // The map names the item as "item:ap-crate", and only the item file's id could tie the
            // two together.
            map["props"] = new JArray(new JObject { ["prefab"] = "item:ap-crate", ["pos"] = new JArray(0, 0, 0) });
            File.WriteAllText(Path.Combine(dir, "map.json"), map.ToString());
            string item = Path.Combine(dir, "items", "crate", "item.json");
            Directory.CreateDirectory(Path.GetDirectoryName(item));
            // With that file unreadable, the item cannot be matched to the map; cleanup must leave
            // it where it is.
            File.WriteAllText(item, "{ \"id\": \"ap-crate\", ");   // the map's item, its file cut short
            LorviNex.Build.MapUsage.MoveUnusedToTrash(dir, out _, out _);
            Assert.True(File.Exists(item));
        }

        [Fact]
        public void Online_PanelShowsTheCatalogueEntry()
        {
            OnlineConfig.Enabled.Value = true;
            // Points the client at the fixture's local server on its port.
            OnlineConfig.BaseUrl.Value = "http://127.0.0.1:" + _server.Port + "/";
            OnlineConfig.ClientKey.Value = OnlineServerFixture.ClientKey;
            string dir = NewMap("ap-online", "Airport Online Test");
            var job = MapPublisher.Publish(dir, new PublishMeta { Title = "Airport Online Test" }, false, false);
            // Error is the assert message when publishing times out or stops short of Done.
            Assert.True(Until(() => !job.Running, 120) && job.Stage == PublishStage.Done, job.Error);
            WorkshopLibrary.Reload();
            // Drops any cached catalogue so the new upload is fetched.
            OnlineCatalog.Invalidate();
            Panel.Show("", "ap-online");
            // Touch is repeated on each poll until the panel's detailOnline names the published
            // id, up to 60.
            Assert.True(Until(() => { OnlineCatalog.Touch("map"); return Panel.State().Value<string>("detailOnline") == job.Result.Id; }, 60),
                "the panel's map got no catalogue entry");
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void Layout_NullDocumentLoadsEmpty()
        {
            Directory.CreateDirectory(AirportLayout.Dir);
            // A file holding the JSON literal null must still give empty Pieces and Hidden, not a
            // null Doc.
            File.WriteAllText(AirportLayout.FilePath, "null");
            AirportLayout.Load();
            Assert.Empty(AirportLayout.Doc.Pieces);
            Assert.Empty(AirportLayout.Doc.Hidden);
        }

        [Fact]
        public void Layout_PieceWithoutActiveStaysActive()
        {
            // A piece with no "active" and no "role" comes out active, with Role "" rather than
            // null.
            var piece = JObject.Parse("{\"id\":\"x\",\"source\":\"prim:cube\"}").ToObject<AirportPiece>();
            Assert.True(piece.Active);
            Assert.Equal("", piece.Role);
        }

        [Fact]
        public void Layout_ApplyShowsOriginalsNoLongerHidden()
        {
            ToAirport();
            AirportLayout.Doc = new AirportDoc();
            AirportLayout.Doc.Hidden.Add("Airport/AirportInviteFriendsKiosk");
            AirportLayout.Apply();
            Assert.False(ScenePath.Resolve("Airport/AirportInviteFriendsKiosk").gameObject.activeSelf);
            // Apply must show again an original that an earlier Apply hid, not only hide what is
            // listed.
            AirportLayout.Doc.Hidden.Clear();
            AirportLayout.Apply();
            Assert.True(ScenePath.Resolve("Airport/AirportInviteFriendsKiosk").gameObject.activeSelf);
        }
    }
}
