using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LorviNex.Export;
using LorviNex.Generation;
using LorviNex.Launch;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LorviNex.Tests.GameFixture;

namespace LorviNex.Tests
{
    /// <summary>
    /// The JSON bridge on 127.0.0.1 (on for the tests, see GameFixture) and what it drives: the
    /// method list, calls, refusals, calls held while a map builds, pictures; then a flight into a
    /// level with a map of the mod, a campfire lit, a camera path, the launch mode and active map
    /// and the exports.
    /// </summary>
    [Collection("game")]
    public sealed class BridgeTests
    {
        private const string MapId = "brueckentest";
        /// <summary>
        /// One client for all requests. Its 100 s timeout is longer than Send's 60 s of frames.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        /// <summary>
        /// Static, because xUnit makes a new instance for each test; the flight into the level
        /// happens once per run.
        /// </summary>
        private static bool _inLevel;

        private readonly GameFixture _game;
        public BridgeTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Url("") is the root, where GET lists the methods.
        /// </summary>
        private string Url(string path = "rpc") => $"http://127.0.0.1:{_game.BridgePort}/{path}";

        /// <summary>Sends on a pool thread while this thread runs frames (the bridge answers from Update).</summary>
        private (HttpStatusCode Status, JObject Body, HttpResponseMessage Response) Send(HttpRequestMessage request)
        {
            // The bridge answers from Update on this thread, so a blocking send here would never
            // get its answer. Until runs frames meanwhile.
            var task = Task.Run(() => Http.SendAsync(request));
            Until(() => task.IsCompleted, 60);
            var response = task.GetAwaiter().GetResult();
            string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Every answer, refusals included, must be a JSON object, or Parse throws.
            return (response.StatusCode, JObject.Parse(text), response);
        }

        /// <summary>
        /// Envelope is {"method", "params"}; params is never null, an empty object at least.
        /// </summary>
        private static HttpRequestMessage Post(string url, string method, JObject args = null) => new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(new JObject { ["method"] = method, ["params"] = args ?? new JObject() }.ToString(), Encoding.UTF8, "application/json"),
        };

        private (HttpStatusCode Status, JObject Body) Rpc(string method, JObject args = null)
        {
            var (status, body, _) = Send(Post(Url(), method, args));
            return (status, body);
        }

        /// <summary>Solo start, airport, flight with the test map active; once per run.</summary>
        private void EnsureLevel()
        {
            if (_inLevel) return;
            string dir = Path.Combine(DataPaths.Maps, MapId);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"),
                "{ \"format\": \"peakmap/1\", \"id\": \"" + MapId + "\", \"title\": \"Brückentest\", \"props\": [ { \"prefab\": \"prim:cube\", \"pos\": [ 0, 5, 0 ] } ] }");
            // Set before the solo start so the flight builds this map in Play mode.
            LaunchPlan.ActiveMapId = MapId;
            LaunchPlan.Mode = LaunchPlan.Play;
            GameFlow.StartSolo();
            Until(() => SceneManager.GetActiveScene().name == "Airport" && Character.localCharacter != null, 60);
            Assert.True(GameFlow.FlyFromAirport());
            // Set if the local character exists on the island while ForgeLoad is still busy. The
            // build must end before the spawn.
            bool spawnedWhileBuilding = false;
            Until(() =>
            {
                if (ForgeLoad.Busy && Character.localCharacter != null && SceneManager.GetActiveScene().name == GameFlow.IslandScene)
                    spawnedWhileBuilding = true;
                return SceneManager.GetActiveScene().name == GameFlow.IslandScene && !ForgeLoad.Busy && Character.localCharacter != null;
            }, 120);
            Assert.False(spawnedWhileBuilding, "the character stood on the island before the map was built");
            // Set only after every assert passes, so a failed attempt is retried by the next test
            // that needs the level.
            _inLevel = true;
        }

        [Fact]
        public void Get_ListsEveryMethod()
        {
            var (status, body, _) = Send(new HttpRequestMessage(HttpMethod.Get, Url("")));
            Assert.Equal(HttpStatusCode.OK, status);
            var methods = body["methods"].Values<string>().ToList();
            // the built-in table and the [BridgeMethod] attributes
            Assert.Contains("state", methods);
            Assert.Contains("map.thumbnail", methods);
            Assert.Contains("platform.state", methods);
            Assert.Contains("debug.rock", methods);
            Assert.True(methods.Count > 200, $"only {methods.Count} methods");
            // Names must be unique even ignoring case; two entries differing only in case would
            // fail this.
            Assert.Equal(methods.Count, methods.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }

        [Fact]
        public void Rpc_RunsReadsAndNamesAnUnknownMethod()
        {
            var state = Rpc("state");
            Assert.Equal(HttpStatusCode.OK, state.Status);
            Assert.Equal(SceneManager.GetActiveScene().name, state.Body["result"]["scene"].Value<string>());
            var roots = Rpc("scene.roots");
            Assert.Equal(HttpStatusCode.OK, roots.Status);
            Assert.All(roots.Body["result"], n => Assert.IsType<JArray>(n["components"]));

            Plugin.Log.LogInfo("[Forge] bridge test: log line");   // log.tail keeps the [Forge lines
            var log = Rpc("log.tail");
            Assert.Equal(HttpStatusCode.OK, log.Status);
            Assert.Contains("bridge test: log line", log.Body["result"].ToString());

            var unknown = Rpc("no.such.method");
            // An unknown method is a 400 with ok false and the name quoted in the error.
            Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
            Assert.False(unknown.Body["ok"].Value<bool>());
            Assert.Contains("'no.such.method'", unknown.Body["error"].Value<string>());
        }

        [Fact]
        public void Refusals_ForeignHostOriginContentTypeVerb()
        {
            // Overrides the Host header only; the request still reaches the bridge's own port.
            HttpRequestMessage WithHost(string host) { var r = Post(Url(), "state"); r.Headers.Host = host; return r; }
            // the loopback name with another port, and without a port (what a rebinding page sends)
            Assert.Equal(HttpStatusCode.Forbidden, Send(WithHost("localhost:9")).Status);
            Assert.Equal(HttpStatusCode.Forbidden, Send(WithHost("127.0.0.1")).Status);

            var origin = Post(Url(), "state");
            // A foreign Origin is refused even though Host is right.
            origin.Headers.Add("Origin", "http://example.org");
            Assert.Equal(HttpStatusCode.Forbidden, Send(origin).Status);

            var site = Post(Url(), "state");
            site.Headers.Add("Sec-Fetch-Site", "cross-site");
            Assert.Equal(HttpStatusCode.Forbidden, Send(site).Status);

            // A text/plain POST is a request a browser sends cross-site without a preflight. The
            // refusal must name Content-Type.
            var text = new HttpRequestMessage(HttpMethod.Post, Url()) { Content = new StringContent("{\"method\":\"state\"}", Encoding.UTF8, "text/plain") };
            var refused = Send(text);
            Assert.Equal(HttpStatusCode.Forbidden, refused.Status);
            Assert.Contains("Content-Type", refused.Body["error"].Value<string>());

            var put = Send(new HttpRequestMessage(HttpMethod.Put, Url()) { Content = new StringContent("{}", Encoding.UTF8, "application/json") });
            Assert.Equal(HttpStatusCode.MethodNotAllowed, put.Status);
            // A 405 must carry an Allow header listing POST.
            Assert.Contains("POST", put.Response.Content.Headers.Allow);
        }

        [Fact]
        public void CallHeldWhileAMapBuilds_RunsAfterIt()
        {
            bool wasBusy = ForgeLoad.Busy;
            // Forces the build state. The finally puts it back so a failed assert does not leave
            // the bridge holding every later call.
            ForgeLoad.Busy = true;
            Task<HttpResponseMessage> held;
            try
            {
                held = Task.Run(() => Http.SendAsync(Post(Url(), "map.list")));
                // 1.5 s of frames is the window in which map.list must not have run.
                Until(() => held.IsCompleted, 1.5);
                Assert.False(held.IsCompleted, "map.list ran while the map was being built");
                // reads go on meanwhile
                Assert.Equal(HttpStatusCode.OK, Rpc("state").Status);
                Assert.False(held.IsCompleted);
            }
            finally { ForgeLoad.Busy = wasBusy; }
            // After Busy clears, the held call must run, within 30 s.
            Until(() => held.IsCompleted, 30);
            Assert.True(held.IsCompleted, "the held call did not run after the build");
            Assert.Equal(HttpStatusCode.OK, held.Result.StatusCode);
        }

        [Fact]
        public void ScreenshotAndThumbnail_WritePng()
        {
            string file = Path.Combine(_game.Root, "shots", "view.png");
            var shot = Rpc("view.screenshot", new JObject { ["pos"] = new JArray(0, 10, -20), ["lookAt"] = new JArray(0, 0, 0), ["width"] = 64, ["height"] = 32, ["file"] = file });
            Assert.Equal(HttpStatusCode.OK, shot.Status);
            AssertPng(file, 64, 32);

            string dir = Path.Combine(DataPaths.Maps, "thumbtest");
            Directory.CreateDirectory(dir);
            // With no size given, the thumbnail is 640x360 and is written as thumb.png into the
            // map's folder.
            var thumb = Rpc("map.thumbnail", new JObject { ["id"] = "thumbtest", ["pos"] = new JArray(0, 10, -20), ["dir"] = new JArray(0, 0, 1) });
            Assert.Equal(HttpStatusCode.OK, thumb.Status);
            AssertPng(Path.Combine(dir, "thumb.png"), 640, 360);
        }

        private static void AssertPng(string file, int width, int height)
        {
            Assert.True(File.Exists(file), file + " missing");
            byte[] png = File.ReadAllBytes(file);
            // PNG files start with 0x89 "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
            // IHDR: width and height, big-endian, at bytes 16..23
            Assert.Equal(width, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
            Assert.Equal(height, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
        }

        [Fact]
        public void LevelLoad_BuildsTheActiveMap()
        {
            EnsureLevel();
            Assert.Equal(MapId, RuntimeGenerator.ActiveMap?.Id);
            var map = Rpc("map.get");
            Assert.Equal(HttpStatusCode.OK, map.Status);
            Assert.Equal(MapId, map.Body["result"]["id"].Value<string>());
        }

        [Fact]
        public void SegmentLight_AnswersTheSegmentBeforeTheFire()
        {
            EnsureLevel();
            int before = MapHandler.Instance.currentSegment;
            // The answer reports the segment as it was before lighting; afterwards the current
            // segment is exactly one higher.
            var lit = Call("segment.light", new JObject { ["segment"] = before });
            Assert.Equal(before, lit.Value<int>("currentSegmentBefore"));
            Assert.Equal(before + 1, MapHandler.Instance.currentSegment);
        }

        [Fact]
        public void CinePath_KeyWithoutFovKeepsTheOneBefore()
        {
            EnsureLevel();
            // Only the first key sets fov (40); the next two have only positions.
            var keys = new JArray(new JObject { ["pos"] = new JArray(0, 10, -20), ["lookAt"] = new JArray(0, 0, 0), ["fov"] = 40 },
                                  new JObject { ["pos"] = new JArray(10, 10, -20) }, new JObject { ["pos"] = new JArray(20, 10, -20) });
            Call("cine.play", new JObject { ["keys"] = keys, ["duration"] = 0.3 });
            Assert.True(Until(() => !Call("cine.state").Value<bool>("playing"), 30));
            // Read after playback ends: keys without fov must have held 40 rather than reset it.
            Assert.Equal(40f, Call("cine.state").Value<float>("fov"));
        }

        [Fact]
        public void LaunchPlan_ModeAndActiveMap()
        {
            string before = LaunchPlan.ActiveMapId;
            try
            {
                LaunchPlan.Mode = LaunchPlan.Vanilla;
                Assert.Equal(LaunchPlan.Vanilla, LaunchPlan.Mode);
                Assert.False(LaunchPlan.UsesForge);
                LaunchPlan.Mode = LaunchPlan.Edit;
                // In a solo game, setting Edit leaves the mode as Edit.
                Assert.Equal(LaunchPlan.Edit, LaunchPlan.Mode);   // solo: edit stays edit
                string cfg = File.ReadAllText(Path.Combine(_game.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
                // The mode is persisted to the plugin's BepInEx config file as it is set.
                Assert.Contains("Mode = edit", cfg);

                LaunchPlan.ActiveMapId = "andere/karte";
                // The id is written as is, slash included and with nothing after it, to
                // maps/active.txt.
                Assert.Equal("andere/karte", File.ReadAllText(Path.Combine(DataPaths.Maps, "active.txt")));
                Assert.Equal("andere/karte", LaunchPlan.ActiveMapId);
            }
            finally
            {
                // The mode goes back to Play, the mode EnsureLevel flies with, and the active map
                // to what it was.
                LaunchPlan.Mode = LaunchPlan.Play;
                LaunchPlan.ActiveMapId = before;
            }
        }

        [Fact]
        public void Exports_WriteTheirFiles()
        {
            EnsureLevel();
            string gameplay = MapExporter.Export(ExportLevel.Gameplay);
            string full = MapExporter.Export(ExportLevel.Full);
            string height = TerrainProbe.ExportSurface();
            string landmarks = LandmarkExporter.Export();
            // Files may appear after the exporters return; this waits up to 30 s for all four.
            Until(() => new[] { gameplay, full, height, landmarks }.All(File.Exists), 30);
            Assert.Contains("\"spawners\"", File.ReadAllText(gameplay));
            Assert.Contains("\"objects\"", File.ReadAllText(full));
            Assert.Equal("island_heightfield.json", Path.GetFileName(height));
            var field = JObject.Parse(File.ReadAllText(height));
            Assert.Equal("peakheightfield/1", (string)field["format"]);
            // Hole count lies between 0 and cells minus one, so at least one cell is ground; a 4x4
            // field allows 0 to 15.
            Assert.InRange((int)field["holes"], 0, (int)field["size"][0] * (int)field["size"][1] - 1);
            Assert.Contains("peaklandmarks/1", File.ReadAllText(landmarks));
        }
    }
}
