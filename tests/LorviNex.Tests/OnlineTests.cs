using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LorviNex.Net;
using LorviNex.Online;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// The catalogue server replacement (stubs/OnlineServer), started once for the online tests on a
    /// free port with its data in a temporary folder; the default Steam user is its moderator.
    /// </summary>
    public sealed class OnlineServerFixture : IDisposable
    {
        internal const string ClientKey = "k";
        internal const string ModPassword = "p";
        internal const string Moderator = "76561190000000001";

        private readonly Process _server;
        private readonly string _data;

        public int Port { get; }

        /// <summary>The map published once for the tests that need one (see <see cref="OnlineTests.PublishedMap"/>).</summary>
        internal MapRef Map;
        internal string MapDir;
        internal readonly Dictionary<string, MapRef> Items = new Dictionary<string, MapRef>();

        public OnlineServerFixture()
        {
            // A fresh folder per fixture, so no state is left from an earlier run.
            _data = Path.Combine(Path.GetTempPath(), "lorvinex-server-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(_data);
            // Port 0 lets the system choose a free port; the probe is stopped so the server can
            // bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // Output can only be redirected without the shell.
            var psi = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each argument, so paths with spaces come through whole.
            foreach (var a in new[] { ServerDll(), "--port", Port.ToString(), "--data", _data, "--client-key", ClientKey,
                                      "--mod-password", ModPassword, "--moderators", Moderator })
                psi.ArgumentList.Add(a);
            _server = Process.Start(psi);
            // Both pipes are read into empty handlers so the server never blocks on a full output
            // buffer.
            _server.OutputDataReceived += (_, _) => { };
            _server.ErrorDataReceived += (_, _) => { };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();

            // Ready once a TCP connect succeeds, tried for up to 30 seconds.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); }
                    break;
                }
                catch (SocketException)
                {
                    // A server that has exited fails at once instead of waiting the whole 30
                    // seconds.
                    if (_server.HasExited || DateTime.UtcNow > until) throw new InvalidOperationException("Online server did not start on port " + Port + ".");
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>The server's build output (built through the test project's reference, same configuration).</summary>
        private static string ServerDll()
        {
            // The configuration is read from the test's own output path, so a Release test run
            // looks for a Release server.
            string config = AppContext.BaseDirectory.Contains(Path.DirectorySeparatorChar + "Release" + Path.DirectorySeparatorChar) ? "Release" : "Debug";
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string project = Path.Combine(d.FullName, "stubs", "OnlineServer");
                // Directories are searched upward; the first stubs/OnlineServer found decides, and
                // a missing build there fails instead of searching higher.
                if (!Directory.Exists(project)) continue;
                string dll = Path.Combine(project, "bin", config, "net10.0", "OnlineServer.dll");
                if (File.Exists(dll)) return dll;
                throw new FileNotFoundException("Online server not built", dll);
            }
            throw new DirectoryNotFoundException("stubs/OnlineServer not found above " + AppContext.BaseDirectory);
        }

        public void Dispose()
        {
            // The process may exit between the check and Kill, so errors are ignored.
            try { if (!_server.HasExited) _server.Kill(); } catch { }
            _server.Dispose();
            // A file still locked keeps the folder; that is ignored.
            try { Directory.Delete(_data, true); } catch { }
        }
    }

    /// <summary>
    /// The online client against the server replacement, through the code's own calls; the
    /// coroutines run on the OnlineRunner while the test runs engine frames.
    /// </summary>
    [Collection("game")]
    public sealed class OnlineTests : IClassFixture<OnlineServerFixture>
    {
        private const string OtherUser = "76561190000000002";

        /// <summary>A 1×1 PNG for thumbnails.</summary>
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        private readonly GameFixture _game;
        private readonly OnlineServerFixture _server;

        public OnlineTests(GameFixture game, OnlineServerFixture server)
        {
            _game = game;
            _server = server;
            // The fixture is shared, but this class is built per test, so the settings are set
            // again each time; the disabled test depends on that.
            OnlineConfig.Enabled.Value = true;
            OnlineConfig.BaseUrl.Value = "http://127.0.0.1:" + server.Port + "/";
            OnlineConfig.ClientKey.Value = OnlineServerFixture.ClientKey;
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Runs a coroutine on the OnlineRunner to its end.</summary>
        private static void Run(IEnumerator routine, double seconds = 60)
        {
            bool finished = false;
            // The wrapper marks the end, since OnlineRunner only starts the routine.
            Assert.NotNull(OnlineRunner.Run(Wrap(routine, () => finished = true)));
            Assert.True(Until(() => finished, seconds), "coroutine did not finish");
        }

        private static IEnumerator Wrap(IEnumerator routine, Action end)
        {
            // Unity runs the nested routine to its end before going on.
            yield return routine;
            end();
        }

        private static PublishJob Finish(PublishJob job)
        {
            Assert.True(Until(() => !job.Running, 120), "publishing did not finish");
            // A finished job must also be Done; the message carries its error code and text.
            Assert.True(job.Stage == PublishStage.Done, job.ErrorCode + " " + job.Error);
            return job;
        }

        private static void SignInAs(string steamId)
        {
            Environment.SetEnvironmentVariable("LORVINEX_STEAM_ID", steamId);
            // The cached session is dropped so the next call signs in under the new ID.
            PmfSession.Invalidate();
        }

        /// <summary>A small map folder under the data folder's maps: map.json and a text file.</summary>
        private static string NewMap(string id, string title)
        {
            string dir = Path.Combine(DataPaths.Maps, id);
            // A subfolder file, so the download test also compares a nested path byte for byte.
            Directory.CreateDirectory(Path.Combine(dir, "notes"));
            File.WriteAllText(Path.Combine(dir, "map.json"), new JObject
            {
                ["format"] = "peakmap/1", ["id"] = id, ["title"] = title, ["revision"] = 1, ["description"] = "Online test map.",
            }.ToString());
            File.WriteAllText(Path.Combine(dir, "notes", "readme.txt"), "A map for the online tests.\n");
            return dir;
        }

        /// <summary>An own item (game model, complete origin, thumbnail) in a folder of its own.</summary>
        private static string NewItem(string id)
        {
            // Items stay outside the maps folder.
            string dir = Path.Combine(DataPaths.Root, "test-items", id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "item.json"), new JObject
            {
                ["format"] = "peakitem/1", ["id"] = id, ["title"] = "Item " + id, ["revision"] = 1, ["model"] = "game:Rope",
                ["origin"] = new JObject { ["kind"] = "self", ["creator"] = "Tester", ["license"] = "CC0" },
            }.ToString());
            File.WriteAllBytes(Path.Combine(dir, "thumb.png"), Png);
            return dir;
        }

        /// <summary>The map every catalogue test uses, published once.</summary>
        internal MapRef PublishedMap()
        {
            // Kept on the fixture, which lives across the class's tests, so the map is published
            // only once.
            if (_server.Map != null) return _server.Map;
            SignInAs(OnlineServerFixture.Moderator);
            _server.MapDir = NewMap("onl-summit", "Online Summit Test");
            var job = Finish(MapPublisher.Publish(_server.MapDir, new PublishMeta { Title = "Online Summit Test" }, false, false));
            return _server.Map = job.Result;
        }

        /// <summary>An item published once under <paramref name="id"/>; its folder is returned too.</summary>
        private MapRef PublishedItem(string id, out string dir)
        {
            // Set before the cache check so the caller gets the folder on a cached hit too.
            dir = Path.Combine(DataPaths.Root, "test-items", id);
            if (_server.Items.TryGetValue(id, out var done)) return done;
            SignInAs(OnlineServerFixture.Moderator);
            dir = NewItem(id);
            var job = Finish(ContentPublisher.Publish("item", dir, new PublishMeta { Title = "Item " + id }, false, false));
            return _server.Items[id] = job.Result;
        }

        private static OnlineCatalog.Remote CatalogueEntry(string kind, string id)
        {
            OnlineCatalog.Invalidate();
            // Touch starts a load when one is due, so it is called on every poll until the entry
            // is there.
            Assert.True(Until(() => { OnlineCatalog.Touch(kind); return OnlineCatalog.Loaded(kind) && !OnlineCatalog.Loading(kind) && OnlineCatalog.Find(kind, id) != null; }),
                        "not in the catalogue: " + OnlineCatalog.Describe(kind));
            return OnlineCatalog.Find(kind, id);
        }

        private static void Unlock()
        {
            // Skipped when already unlocked, since unlocking does not depend on who is signed in.
            if (Moderation.Unlocked) return;
            SignInAs(OnlineServerFixture.Moderator);
            bool? ok = null;
            Moderation.Unlock(OnlineServerFixture.ModPassword, (v, de, en) => ok = v);
            Assert.True(Until(() => ok != null), "unlock got no answer");
            Assert.True(ok == true && Moderation.Unlocked, "unlock refused");
        }

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Start_BindsOnlineSettingsAndCreatesRunner()
        {
            string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("[Online]", cfg);
            Assert.Contains("BaseUrl = ", cfg);
            Assert.NotNull(OnlineRunner.Instance);
        }

        [Fact]
        public void PublishMap_IsFoundInCatalogueAndBySearch()
        {
            var map = PublishedMap();
            Assert.False(string.IsNullOrEmpty(map.Id));
            Assert.True(map.Rev >= 1);
            Assert.Equal(64, map.Pkg.Length);
            // The published content id must equal the local folder's, which the download test
            // checks again on the installed copy.
            Assert.Equal(MapIdentity.CidOf(_server.MapDir, out _), map.Cid);

            Assert.Equal("Online Summit Test", CatalogueEntry("map", map.Id).Title);

            OnlineCatalog.Search("map", "Summit");
            Assert.True(Until(() =>
            {
                OnlineCatalog.Touch("map");
                var d = OnlineCatalog.Describe("map");
                return d.Value<string>("query") == "Summit" && !d.Value<bool>("loading");
            }), "search did not run");
            Assert.Contains(OnlineCatalog.Describe("map")["items"], t => t.Value<string>("id") == map.Id);
            // The query is reset so later catalogue reads are not filtered by "Summit".
            OnlineCatalog.Search("map", "");
        }

        [Fact]
        public void DownloadMap_InstallsIntoAnotherDataFolderWithSameFilesAndCid()
        {
            var map = PublishedMap();
            string source = _server.MapDir;
            string aside = Path.Combine(Path.GetTempPath(), "lorvinex-aside-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string other = Path.Combine(_game.Root, "other-data");
            Directory.CreateDirectory(other);
            // The source folder leaves the maps so nothing local can stand in for the download.
            Directory.Move(source, aside);
            try
            {
                // The download goes into another data folder, so the installed copy cannot be the
                // source folder.
                Plugin.MapFile.Value = other;
                DownloadJob job = MapDownloader.Ensure(new MapRef { Kind = "map", Id = map.Id, Rev = map.Rev, Pkg = map.Pkg, Cid = map.Cid, Title = map.Title });
                job.NoLocal = true;
                Assert.True(Until(() => job.Finished, 120), "download did not finish");
                Assert.True(job.State == JobState.Done, job.Error);
                string installed = Path.GetFullPath(job.InstalledDir);
                // Downloads land under that folder's net directory.
                Assert.StartsWith(Path.GetFullPath(Path.Combine(other, MapStore.NetDir)), installed);
                foreach (string rel in new[] { "map.json", "notes/readme.txt" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(aside, rel)), File.ReadAllBytes(Path.Combine(installed, rel)));
                Assert.Equal(map.Cid, MapIdentity.CidOf(installed, out _));
            }
            finally
            {
                Plugin.MapFile.Value = "";
                // Moved back in finally, since every other catalogue test uses this folder.
                Directory.Move(aside, source);
            }
        }

        [Fact]
        public void VoteReportSubscribe_AsAnotherPlayer()
        {
            var map = PublishedMap();
            SignInAs(OtherUser);
            try
            {
                var r = CatalogueEntry("map", map.Id);
                bool? voted = null, reported = null;
                // The entry may have been loaded as the author before (Mine sticks), so the vote
                // is forced and the server judges whose it is.
                OnlineCatalog.Vote(r, 4, (ok, de, en) => voted = ok, force: true);
                Assert.True(Until(() => voted != null) && voted == true, "vote refused");
                // The entry itself is updated with the vote and its count.
                Assert.Equal(4, r.MyVote);
                Assert.True(r.VoteCount >= 1);

                OnlineCatalog.Report(r, "broken", (ok, de, en) => reported = ok, "Test report.");
                Assert.True(Until(() => reported != null) && reported == true, "report refused");

                int subs = r.Subs;
                OnlineCatalog.SyncSubscription("map", map.Id, true);
                // Subscribing raises the entry's count by exactly one.
                Assert.True(Until(() => r.Subs == subs + 1), "subscription not stored");
            }
            finally { SignInAs(OnlineServerFixture.Moderator); }
        }

        [Fact]
        public void PublishItem_IsInTheItemCatalogue()
        {
            var item = PublishedItem("onl-rope", out string dir);
            Assert.Equal("item", item.Kind);
            // Publishing leaves a link in the item folder with the catalogue id.
            Assert.Equal(item.Id, MapPublisher.ReadLink(dir).Id);
            Assert.Equal("Item onl-rope", CatalogueEntry("item", item.Id).Title);
        }

        [Fact]
        public void VisibilityThenUnpublish_OwnItem()
        {
            var item = PublishedItem("onl-hidden", out string dir);
            ApiError visErr = null, delErr = null;
            JObject reply = null;
            Run(ContentManage.SetVisibility("item", item.Id, dir, "unlisted", (e, r) => { visErr = e; reply = r; }));
            Assert.Null(visErr);
            Assert.Equal("unlisted", reply.Value<string>("visibility"));
            // The visibility is also written into the local link.
            Assert.Equal("unlisted", MapPublisher.ReadLink(dir).Visibility);

            bool finished = false;
            Run(ContentManage.Unpublish("item", item.Id, dir, e => { delErr = e; finished = true; }));
            // The callback runs before the routine ends, so it has fired by the time Run returns.
            Assert.True(finished);
            Assert.Null(delErr);
            Assert.Null(MapPublisher.ReadLink(dir));
            // Unpublishing removes the link but leaves a marker file in its place.
            Assert.True(File.Exists(Path.Combine(dir, ContentManage.RemovedLinkFile)));
        }

        [Fact]
        public void NewsAndFeatured_AreRead()
        {
            var map = PublishedMap();
            // Creating news and saving featured entries need the moderator unlock.
            Unlock();
            bool? created = null, featured = null;
            News.ModCreate(new NewsItem { TitleDe = "Testnachricht", TitleEn = "Test news", TextDe = "Text", TextEn = "Text", Active = true },
                           (ok, de, en) => created = ok);
            Assert.True(Until(() => created != null) && created == true, "news not created");
            FeaturedMod.Save("map", "manual", new List<string> { map.Id }, (ok, de, en) => featured = ok);
            Assert.True(Until(() => featured != null) && featured == true, "featured not saved");

            // Forces a reload instead of using what was read before.
            News.Touch(true);
            Assert.True(Until(() => News.Items.Any(n => n.TitleEn == "Test news")), "news not read");
            // The title's menu sign (under the main camera) shows it on its news tag.
            ToTitle();
            // The sign shows the title in the game's language, so it is read from the item, not
            // fixed.
            string title = News.Items.First(n => n.TitleEn == "Test news").Title;
            Assert.True(Until(() => UnityEngine.Object.FindAnyObjectByType<LorviNex.Airport.MenuSignRig>()?
                .GetComponentsInChildren<TMPro.TextMeshProUGUI>().Any(t => t.text.EndsWith(title)) == true), "menu sign without the news");
            // Featured entries are cached apart from the catalogue and have to be dropped on their
            // own.
            OnlineCatalog.InvalidateFeatured();
            Assert.True(Until(() => { OnlineCatalog.Touch("map"); return OnlineCatalog.FeaturedOf("map").Ids.Contains(map.Id); }), "featured not read");
        }

        [Fact]
        public void Moderator_UnlocksAndHidesThenRestoresContent()
        {
            var item = PublishedItem("onl-moderated", out _);
            Unlock();
            bool? hidden = null, restored = null;
            Moderation.Act(item.Id, "hide", "test", (ok, de, en) => hidden = ok);
            Assert.True(Until(() => hidden != null) && hidden == true, "hide refused");
            Moderation.Act(item.Id, "restore", "test", (ok, de, en) => restored = ok);
            Assert.True(Until(() => restored != null) && restored == true, "restore refused");
        }

        [Fact]
        public void OnlineDisabled_CallFailsWithOnlineDisabled()
        {
            OnlineConfig.Enabled.Value = false;
            try
            {
                ApiError err = null;
                bool ok = false;
                // The call must fail with this code when online use is switched off.
                Run(PmfApi.Get<JObject>("/me", _ => ok = true, e => err = e, true));
                Assert.False(ok);
                Assert.Equal("online_disabled", err?.Code);
            }
            finally { OnlineConfig.Enabled.Value = true; }
        }
    }
}
