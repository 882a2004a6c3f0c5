using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorviNex.Airport;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Online;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static LorviNex.Tests.GameFixture;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Tests
{
    /// <summary>
    /// The multiplayer layer through its own calls: the start, solo and hosted sessions, the lobby
    /// map and the departure, map identity, bans, chat, the load hold and a failing join; then the
    /// rules they rest on (view IDs, prepared clones, room phases).
    /// </summary>
    [Collection("game")]
    public sealed class NetTests
    {
        private readonly GameFixture _game;

        public NetTests(GameFixture game) { _game = game; }

        // ------------------------------------------------------------------ helpers

        private static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>
        /// Waits for all three: the start no longer pending, the airport scene active and the local
        /// character spawned. Callers read SessionState and Character.localCharacter straight
        /// after.
        /// </summary>
        private static void StartSoloAtAirport()
        {
            ToTitle();
            Assert.True(ForgeSession.StartSolo(out string error), error);
            Assert.True(Until(() => !ForgeSession.Pending && Scene == GameFlow.AirportScene && Character.localCharacter != null),
                "solo session did not reach the airport");
        }

        /// <summary>A small map folder under the data folder's maps.</summary>
        private static string NewMap(string id, string title)
        {
            // Creating the folder again is harmless and map.json is rewritten, but other files
            // from an earlier run of the same id stay in it.
            string dir = Path.Combine(DataPaths.Maps, id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "map.json"), new JObject
            {
                ["format"] = "peakmap/1", ["id"] = id, ["title"] = title, ["revision"] = 1, ["description"] = "Net test map.",
            }.ToString());
            return dir;
        }

        // ------------------------------------------------------------------ jobs

        [Fact]
        public void Start_NetBootRanBootMethodsAndPatchAreas()
        {
            Assert.True(NetBoot.Installed);
            // Only the "boot" entry is tied to a type; for the lobby area any successful entry
            // will do.
            Assert.Contains(NetBoot.Report, e => e.Area == "boot" && e.Type == "Net.SessionState.Boot" && e.Ok);
            Assert.Contains(NetBoot.Report, e => e.Area == "lobby" && e.Ok);
            Assert.NotNull(SessionState.I);
        }

        [Fact]
        public void StartSolo_OfflineRoomWithPmfKeys()
        {
            StartSoloAtAirport();
            Assert.True(ForgeSession.Active);
            Assert.Equal(ForgeSession.Solo, ForgeSession.Kind);
            Assert.True(PhotonNetwork.OfflineMode);
            Assert.True(SessionState.Room.IsPmf);
            Assert.Equal(PmfKeys.Protocol, SessionState.Room.Proto);
            Assert.Equal(SessionPhase.Airport, SessionState.Room.Phase);
            Assert.Equal(1, SessionState.Me.Proto);

            // A start that reached its room and is then flown on in the frame the airport stands,
            // or left, is no longer starting (ToTitle waits for that).
            ToTitle();
            Assert.True(ForgeSession.StartSolo(out string error), error);
            Assert.True(Until(() => Scene == GameFlow.AirportScene && Character.localCharacter != null), "airport not reached");
            // An empty map id is accepted here; the point is only that the start is flown on while
            // still at the airport.
            Assert.True(WorkshopPanel.StartFlight("", "play", out error), error);
            // Building the island gets a wait of 120 instead of the default, as in the other
            // departures below.
            Assert.True(Until(() => Scene == "WilIsland" && !ForgeSession.Pending, 120), "the start flown on stayed pending");
            ToTitle();
            Assert.True(ForgeSession.StartSolo(out error), error);
            // This start is left as soon as it has a room, before the airport stands: ToTitle must
            // still end the session.
            Assert.True(Until(() => SessionState.Room.IsPmf), "no room");
            ToTitle();
            Assert.False(ForgeSession.Active);
        }

        [Fact]
        public void StartHost_LobbyRoomWithPmfKeys()
        {
            ToTitle();
            var settings = new LobbySettings { Visibility = "pub", Name = "Net-Test", MaxPlayers = 4, LateMode = "closed" };
            Assert.True(ForgeSession.StartHost(settings, out string problem), problem);
            Assert.True(Until(() => !ForgeSession.Pending && PhotonNetwork.InRoom && LobbyHost.Open), "hosted lobby not open");
            Assert.Equal(ForgeSession.Host, ForgeSession.Kind);
            Assert.False(PhotonNetwork.OfflineMode);
            // Only the suffix of the game version is fixed; the part before it is not checked.
            Assert.EndsWith(PmfAppVersion.Suffix, PhotonNetwork.GameVersion);
            RoomSnapshot room = SessionState.Room;
            Assert.True(room.IsPmf);
            Assert.Equal("pub", room.Vis);
            Assert.Equal("Net-Test", room.Name);
            Assert.Equal("closed", room.LateMode);
            // MaxPlayers is read back from the live Photon room, not from the snapshot, so the
            // setting must reach the room itself.
            Assert.Equal(4, (int)PhotonNetwork.CurrentRoom.MaxPlayers);

            // Late mode "closed": the room closes to newcomers at departure and opens again back at
            // the airport.
            Assert.True(LobbyHost.ChooseMap(NewMap("net-closed", "Net Closed"), out string de, out _), de);
            Assert.True(WorkshopPanel.StartFlight("net-closed", "play", out string error), error);
            // Checked right after StartFlight, before the island loads: the room closes at
            // departure, not when the island is built.
            Assert.False(PhotonNetwork.CurrentRoom.IsOpen);
            Assert.True(Until(() => Scene == "WilIsland" && !LoadingScreenHandler.loading, 120), "island not built");
            Call("round.airport");
            Assert.True(Until(() => Scene == GameFlow.AirportScene && !LoadingScreenHandler.loading, 120), "not back at the airport");
            Assert.True(PhotonNetwork.CurrentRoom.IsOpen);
            ToTitle();
            Assert.False(ForgeSession.Active);
            Assert.False(LobbyHost.Open);
        }

        [Fact]
        public void ChooseMapAndDepart_BuildsTheChosenMap()
        {
            string dir = NewMap("net-depart", "Net Depart");
            StartSoloAtAirport();
            // The map must be chosen within the session; the room's content id is taken from this
            // folder.
            Assert.True(LobbyHost.ChooseMap(dir, out string de, out _), de);
            string cid = MapIdentity.CidOf(dir, out _);
            // The room advertises the folder's content id, so other players can match the map by
            // content, not by name.
            Assert.Equal(cid, SessionState.Room.Cid);
            Assert.Equal("net-depart", LaunchPlan.ActiveMapId);
            Assert.True(WorkshopPanel.StartFlight("net-depart", "play", out string error), error);
            Assert.True(Until(() => Scene == "WilIsland" && !LoadingScreenHandler.loading, 120), "island not built");
            Assert.NotNull(MapResolver.LastBuild);
            Assert.Equal(MapSource.Local, MapResolver.LastBuild.Source);
            // Both sides are normalised because the build may hold the path in another form.
            Assert.Equal(Path.GetFullPath(dir), Path.GetFullPath(MapResolver.LastBuild.Dir));
        }

        [Fact]
        public void LoadHold_ReleasedWhenTheLocalBuildIsDone()
        {
            // Only the id is passed on below; the folder just has to exist under the maps.
            NewMap("net-hold", "Net Hold");
            StartSoloAtAirport();
            ForgeSession.FlyWhenReady("net-hold", "play");
            Assert.True(Until(() => Scene == "WilIsland" && !LoadingScreenHandler.loading, 120), "island not built");
            // The room reaches Running only once the hold is released; reaching the island alone
            // does not show that.
            Assert.True(Until(() => SessionState.Room.Phase == SessionPhase.Running), "start not released");
            Assert.NotNull(LoadSync.LastRelease);
            // A released flight is cleared, so a later FlyWhenReady does not see a stale one.
            Assert.Null(ForgeSession.PendingFlight);
        }

        [Fact]
        public void MapIdentity_CidOfAFolderFollowsItsContent()
        {
            string dir = NewMap("net-cid", "Net Cid");
            string first = MapIdentity.CidOf(dir, out _);
            Assert.Equal(64, first.Length);
            // Files under the cache folder are left out of the id, so a rebuilt cache never
            // changes the map's identity.
            Directory.CreateDirectory(Path.Combine(dir, MapIdentity.CacheDir));
            File.WriteAllText(Path.Combine(dir, MapIdentity.CacheDir, "anything.bin"), "cache");
            Assert.Equal(first, MapIdentity.CidOf(dir, out _));
            // Any other file counts, even one the map format does not use.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "changed");
            Assert.NotEqual(first, MapIdentity.CidOf(dir, out _));
        }

        [Fact]
        public void Bans_KeptInBansJson()
        {
            const string sid = "76561190000000077";
            // The entry is written to bans.json at once; no separate save is called.
            LobbyBans.AddBan(sid, "Tester", "Test", 0);
            string file = Path.Combine(DataPaths.Root, "bans.json");
            Assert.Contains(sid, File.ReadAllText(file));
            Assert.NotNull(LobbyBans.Find(sid));
            Assert.True(LobbyBans.Unban(sid));
            // Unban rewrites the file without the entry instead of only dropping it from memory.
            Assert.DoesNotContain(sid, File.ReadAllText(file));
            Assert.Null(LobbyBans.Find(sid));
        }

        [Fact]
        public void Chat_RoomMessageComesBack()
        {
            StartSoloAtAirport();
            Assert.True(Until(() => ForgeChat.Instance != null && ForgeChat.Instance.Active), "chat not active");
            // Null means sent; anything else is the reason it was not.
            Assert.Null(ForgeChat.Instance.SendForTest("Hallo Raum"));
            // Even the offline solo room passes the message back to the sender.
            Assert.True(Until(() => ForgeChat.Instance.Lines(5).Any(l => l.Contains("Hallo Raum"))), "message not received");
        }

        [Fact]
        public void JoinMissingRoom_FailsWithTheCodesNotice()
        {
            ToTitle();
            // A code no room answers to; the flow has to end in Failed, not hang in an earlier
            // stage.
            JoinFlow.FromCode("NOSUCHROOM");
            Assert.True(Until(() => JoinFlow.Stage == JoinStage.Failed), "join did not fail");
            Assert.Equal("gone", JoinFlow.ErrorCode);
            // Either text is accepted, since the notice follows the game's language.
            Assert.Contains(JoinFlow.Error, new[] { "Diese Lobby gibt es nicht mehr – der Host hat sie verlassen.",
                                                    "This lobby no longer exists – the host has left." });
            // Dismissed so the failed stage does not carry into the next join.
            JoinFlow.Dismiss();
        }

        // ------------------------------------------------------------------ rules

        [Fact]
        public void ViewIds_BlockThenOverflowPagesWithoutGapsOrRepeats()
        {
            int start = NetViews.DefaultStart;
            // From 105990 indexes every one must give a different ID: the block first, then the
            // overflow pages.
            int capacity = NetViews.CapacityFrom(start);
            Assert.Equal(105990, capacity);
            var seen = new HashSet<int>();
            for (int i = 0; i < capacity; i++)
            {
                int id = NetViews.IdOf(start, i);
                Assert.True(seen.Add(id), "repeated id " + id);
                // Block IDs stay room views below 10000; everything after them is overflow.
                Assert.Equal(i > NetViews.BlockEnd - start, NetViews.IsOverflowId(id));
                if (!NetViews.IsOverflowId(id)) Assert.InRange(id, start, NetViews.BlockEnd);
            }
            // The first index past the block lands on the first overflow ID, 1000000001; nothing
            // in between is used.
            Assert.Equal(1000000001, NetViews.IdOf(start, NetViews.BlockEnd - start + 1));
            Assert.Equal(1000099999, NetViews.IdOf(start, capacity - 1));
            // An index past the capacity gives 0, the value a view without an ID has.
            Assert.Equal(0, NetViews.IdOf(start, capacity));
            // 1000010000 lies inside the overflow range but is not an overflow ID; the pages leave
            // such values out.
            Assert.False(NetViews.IsOverflowId(1000010000));
        }

        [Fact]
        public void PrepareClone_CopyForgetsTheOriginalsSceneId()
        {
            var original = new GameObject("NetTest_Original");
            var view = original.AddComponent<PhotonView>();
            view.sceneViewId = 7777;
            // Setting ViewID registers the original with Photon under 7777, which the check below
            // relies on.
            view.ViewID = 7777;
            try
            {
                // The copy is made inactive and PrepareClone has to keep it so.
                GameObject copy = NetViews.InstantiateInactive(original, null);
                NetViews.PrepareClone(copy);
                var copyView = copy.GetComponent<PhotonView>();
                Assert.False(copy.activeSelf);
                // Both IDs must be cleared; a copy holding 7777 would stand in for the original.
                Assert.Equal(0, copyView.ViewID);
                Assert.Equal(0, copyView.sceneViewId);
                // The original stays registered under its own ID.
                Assert.Same(view, PhotonNetwork.GetPhotonView(7777));
                UnityEngine.Object.DestroyImmediate(copy);
            }
            finally { UnityEngine.Object.DestroyImmediate(original); }
        }

        [Fact]
        public void ViewIds_EqualWorldsGetEqualIdsAndReconcileFollowsTheHost()
        {
            var root = new GameObject("NetTest_World");
            try
            {
                // "Luggage" twice: equal names under one parent must still get different IDs.
                foreach (string n in new[] { "Luggage", "Vine", "Weather", "Luggage" })
                {
                    var go = new GameObject(n);
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<PhotonView>();
                }
                // BeginScene restarts the numbering, so a world laid out alone starts at 4000.
                NetViews.BeginScene();
                NetViews.AssignAll(root.transform);
                Assert.Equal(4, NetViews.Count);
                ulong fp = NetViews.Fingerprint;
                var ids = root.GetComponentsInChildren<PhotonView>(true).Select(v => v.ViewID).OrderBy(i => i).ToArray();
                // Four views give 4000 to 4003 with no gap.
                Assert.Equal(new[] { 4000, 4001, 4002, 4003 }, ids);

                // The same world laid out again gives the same IDs and print.
                NetViews.BeginScene();
                // The IDs are cleared first so the second pass starts from the same state as the
                // first.
                foreach (PhotonView v in root.GetComponentsInChildren<PhotonView>(true)) v.ViewID = 0;
                NetViews.AssignAll(root.transform);
                Assert.Equal(fp, NetViews.Fingerprint);

                // The host knows three of the four keys, under other IDs: those follow, the
                // fourth stays without ID.
                var keys = NetViews.Sample(10).ToList();
                // Maps the first three keys to 5000, 5001 and 5002, as a host with other IDs
                // would.
                var host = keys.Take(3).Select((k, i) => (k.Item1, 5000 + i)).ToDictionary(k => k.Item1, k => k.Item2);
                // A partial match still counts as reconciled.
                Assert.True(NetViews.Reconcile(host));
                // Count covers only the views that now hold a host ID; the unmatched one is
                // counted apart.
                Assert.Equal(3, NetViews.Count);
                Assert.Equal(1, NetViews.Unmatched);
                var after = root.GetComponentsInChildren<PhotonView>(true).Select(v => v.ViewID).OrderBy(i => i).ToArray();
                // The unmatched view is left at 0 rather than keeping its local 4000-range ID, so
                // it cannot clash with a host ID.
                Assert.Equal(new[] { 0, 5000, 5001, 5002 }, after);
            }
            finally
            {
                // IDs are cleared and the registry reset so the views made here are gone for the
                // tests after it.
                foreach (PhotonView v in root.GetComponentsInChildren<PhotonView>(true)) v.ViewID = 0;
                UnityEngine.Object.DestroyImmediate(root);
                NetViews.BeginScene();
            }
        }

        [Fact]
        public void RoomSnapshot_UnknownPhaseReadsAsAirportAndPhaseZeroIsTheLobby()
        {
            // A state byte with no known phase falls back to Airport instead of failing.
            Assert.Equal(SessionPhase.Airport, RoomSnapshot.From(new Hashtable { { "pmf.state", (byte)9 } }).Phase);
            Assert.Equal(SessionPhase.Running, RoomSnapshot.From(new Hashtable { { "pmf.state", (byte)2 } }).Phase);
            // A PMF room with no state key at all reads as the lobby.
            Assert.Equal(SessionPhase.Lobby, RoomSnapshot.From(new Hashtable { { "pmf.v", 1 } }).Phase);
            // A null table gives a non-PMF snapshot instead of throwing.
            Assert.False(RoomSnapshot.From(null).IsPmf);
        }

        [Fact]
        public void SetRoom_RefusedOutsideAForgeSession()
        {
            ToTitle();
            Assert.False(ForgeSession.Active);
            // Outside a session the write is refused with false, so nothing is set on a room that
            // is not PMF.
            Assert.False(SessionState.SetRoom(new Hashtable { { "pmf.name", "x" } }));
        }
    }

    /// <summary>The hosted lobby against the catalogue server replacement: listed with a join code.</summary>
    [Collection("game")]
    public sealed class NetOnlineTests : IClassFixture<OnlineServerFixture>
    {
        private readonly GameFixture _game;

        public NetOnlineTests(GameFixture game, OnlineServerFixture server)
        {
            _game = game;
            // xUnit builds the class anew for every test, so these settings are set again before
            // each one.
            OnlineConfig.Enabled.Value = true;
            OnlineConfig.BaseUrl.Value = "http://127.0.0.1:" + server.Port + "/";
            OnlineConfig.ClientKey.Value = OnlineServerFixture.ClientKey;
        }

        [Fact]
        public void HostLobby_RegistryGivesAJoinCodeAndTheRoomItsLobbyId()
        {
            // The test may start inside a room left by another; it has to be at the title before
            // hosting.
            if (PhotonNetwork.InRoom) MapResolver.LeaveRoomNow("Test: zurück zum Titel.");
            Assert.True(Until(() => !PhotonNetwork.InRoom && !ForgeSession.Pending
                                            && UnityEngine.Object.FindAnyObjectByType<MainMenu>() != null), "title not reached");
            Assert.True(ForgeSession.StartHost(new LobbySettings { Visibility = "priv", Name = "Net-Online" }, out string problem), problem);
            // The join code stays empty until the registry answers; the status text says why if it
            // never does.
            Assert.True(Until(() => LobbyRegistry.JoinCode.Length > 0), "no join code: " + LobbyRegistry.StatusText());
            // The room takes the registry's lobby id only after registering, so this is waited for
            // too.
            Assert.True(Until(() => SessionState.Room.Lid == LobbyRegistry.LobbyId), "room without the lobby id");
            // The private lobby says that it needs a code; a public one previews without.
            JToken Run(string method, JObject p)
            {
                // Goes through the bridge, as an outside caller would, and waits for the job to
                // report done.
                var job = new LorviNex.Bridge.EditorBridge.Job { Method = method, Params = p };
                LorviNex.Bridge.BridgeMethods.Run(job);
                Assert.True(Until(() => job.Done), method + " did not finish");
                return job.Result;
            }
            // A private lobby reports that it needs a code.
            Assert.True(Run("lobby.byCode", new JObject { ["code"] = LobbyRegistry.JoinCode })["lobby"].Value<bool>("hasCode"));
            LobbyHost.Apply(new LobbySettings { Visibility = "pub", Name = "Net-Online" });
            // The change of visibility reaches the registry later, so this is polled for up to 20;
            // dryRun asks without joining.
            Assert.True(Until(() => Run("lobby.join", new JObject { ["lobbyId"] = LobbyRegistry.LobbyId, ["dryRun"] = true })
                                        .Value<bool?>("needsCode") == false, 20), "the public lobby asks for a code");
            LobbyHost.DissolveLobby();
            Assert.True(Until(() => !PhotonNetwork.InRoom, 30), "host did not leave the dissolved lobby");
            // After dissolving, the host is out of the room and the lobby counts as shut.
            Assert.True(LobbyHost.Shut);
        }
    }
}
