/*
 * Exposes the multiplayer lobby to the editor bridge. Each method tagged BridgeMethod takes a
 * JObject of parameters and ends its EditorBridge.Job with Complete (a JSON reply) or Fail (a
 * message); a few paths throw instead. The snapshot helpers (Arm, Join, Settings, Lobby) read
 * static state from Net.LobbyHost, Online.LobbyRegistry, Online.LobbyBrowser, Net.JoinFlow and
 * Airport.LobbyArm and turn it into JSON. The changing methods act on that same static state and
 * then report it back. Listing, code lookup and joining run as coroutines through
 * Online.OnlineRunner and complete the job from callbacks, so they need a live OnlineRunner
 * instance and finish after the bridge call has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Bridge methods for the multiplayer lobby (host setup, playlist, start, browser, join, bans).
    /// </summary>
    internal static class LobbyBridge
    {
        /// <summary>
        /// Reads static state only and changes nothing, so it can be polled. isMaster is true only
        /// inside a room, because IsMasterClient is ANDed with InRoom.
        /// </summary>
        [BridgeMethod("lobby.state")]
        private static void State(JObject p, EditorBridge.Job job)
        {
            // Settings are the ones applied to the open lobby and Pending are the ones kept for a
            // future room; either may be null, and the Settings helper turns null into JSON null.
            var s = Net.LobbyHost.Settings;
            // The expedition block is JSON null when ExpeditionLobby.Hosted is null; otherwise
            // biomes keeps only Item1 of each Biomes tuple. secondsSinceOk is rounded to one
            // decimal, e.g. 3.46 becomes 3.5.
            job.Complete(new JObject
            {
                ["inRoom"] = PhotonNetwork.InRoom,
                ["isMaster"] = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient,
                ["host"] = new JObject
                {
                    ["open"] = Net.LobbyHost.Open,
                    ["closing"] = Net.LobbyHost.Dissolving,
                    ["settings"] = Settings(s),
                    ["pending"] = Settings(Net.LobbyHost.Pending),
                    ["pendingMapDir"] = Net.LobbyHost.PendingMapDir,
                    ["activeMap"] = Launch.LaunchPlan.ActiveMapId,
                    ["map"] = OnlineBridge.Ref(Net.LobbyHost.Map),
                    ["expedition"] = Net.ExpeditionLobby.Hosted == null ? null : new JObject
                    {
                        ["id"] = Net.ExpeditionLobby.Hosted.Id,
                        ["title"] = Net.ExpeditionLobby.Hosted.Title,
                        ["cid"] = Net.ExpeditionLobby.Hosted.Cid,
                        ["stages"] = Net.ExpeditionLobby.Hosted.Stages,
                        ["biomes"] = new JArray(
                            Net.ExpeditionLobby.Hosted.Biomes.Select(b => b.Item1).ToArray()),
                    },
                    ["mapResolving"] = Net.LobbyHost.Resolving,
                    ["mapProblemDe"] = Net.LobbyHost.MapProblemDe,
                    ["mapProblemEn"] = Net.LobbyHost.MapProblemEn,
                },
                ["registry"] = new JObject
                {
                    ["registered"] = Online.LobbyRegistry.Registered,
                    ["lobbyId"] = Online.LobbyRegistry.LobbyId,
                    ["joinCode"] = Online.LobbyRegistry.JoinCode,
                    ["status"] = Online.LobbyRegistry.StatusText(),
                    ["secondsSinceOk"] = Math.Round(Online.LobbyRegistry.SecondsSinceOk, 1),
                    ["lastError"] = OnlineBridge.Err(Online.LobbyRegistry.LastError),
                },
                ["browser"] = new JObject
                {
                    ["count"] = Online.LobbyBrowser.Items.Count,
                    ["loading"] = Online.LobbyBrowser.Loading,
                    ["status"] = Online.LobbyBrowser.StatusText(),
                    ["lastError"] = OnlineBridge.Err(Online.LobbyBrowser.LastError),
                },
                ["join"] = Join(),
                ["arm"] = Arm(),
            });
        }

        /// <summary>
        /// The armed airport start: whether it is armed, elapsed and remaining time, and what every
        /// peer has reported so far, split into the peers being waited for and the others.
        /// </summary>
        private static JObject Arm()
        {
            // Every caller gets at least these two fields, whether or not a start is armed.
            var o = new JObject
            {
                ["armed"] = Airport.LobbyArm.Armed,
                ["roomArm"] = Net.SessionState.Room.Arm,
            };
            // The note is added before the Armed check, so a reply with armed false may still
            // carry noteDe.
            if (Airport.LobbyArm.HasNote) o["noteDe"] = Airport.LobbyArm.NoteDe;
            // When nothing is armed the reply stops here; the timing and peer fields only exist
            // while armed.
            if (!Airport.LobbyArm.Armed) return o;
            // Both times are rounded to one decimal, e.g. 12.34 s elapsed becomes 12.3.
            o["elapsedSeconds"] = Math.Round(Airport.LobbyArm.Elapsed, 1);
            o["remainingSeconds"] = Math.Round(Airport.LobbyArm.Remaining, 1);
            var waiting = new JArray();
            var notWaited = new JArray();
            // Each peer becomes exactly one row, and its Waited flag alone decides which of the
            // two arrays gets it.
            foreach (var peer in Airport.LobbyArm.Waiting)
            {
                // textDe is the first item of the tuple returned by Describe for this peer.
                var row = new JObject
                {
                    ["actor"] = peer.Actor,
                    ["name"] = peer.Name,
                    ["state"] = peer.Kind.ToString(),
                    ["percent"] = peer.Percent,
                    ["etaSeconds"] = peer.EtaSeconds,
                    ["textDe"] = Airport.LobbyArm.Describe(peer).Item1,
                };
                (peer.Waited ? waiting : notWaited).Add(row);
            }
            o["waitingFor"] = waiting;
            o["notWaited"] = notWaited;
            return o;
        }

        /// <summary>
        /// The host setup: lobby title, visibility, player limit, late join, start together,
        /// kick timer, selected map.
        /// <para>On the master inside a room the settings apply immediately; outside a room they are
        /// kept for the next own room. <c>map</c> selects a map.</para>
        /// <para><c>close: true</c> dissolves the lobby instead; only the host may do that.</para>
        /// </summary>
        [BridgeMethod("lobby.host")]
        private static void Host(JObject p, EditorBridge.Job job)
        {
            // Starts from the applied settings, else the pending ones, else defaults, and edits
            // the object Clone returns. Any parameter that is absent keeps its current value.
            var baseline = (Net.LobbyHost.Settings ?? Net.LobbyHost.Pending ?? new Net.LobbySettings()).Clone();
            var visibility = p.Value<string>("visibility");
            // "pub" or "public" becomes "pub"; any other string, including "" or a typo, becomes
            // "priv"; an absent key leaves visibility unchanged.
            if (visibility != null) baseline.Visibility = visibility == "pub" || visibility == "public" ? "pub" : "priv";
            // The key's presence is checked rather than its value, so an explicit null name sets
            // the empty string.
            if (p["name"] != null) baseline.Name = p.Value<string>("name") ?? "";
            // Clamped to 1..16, e.g. 0 becomes 1 and 20 becomes 16.
            if (p["maxPlayers"] != null) baseline.MaxPlayers = Math.Max(1, Math.Min(16, p.Value<int>("maxPlayers")));
            // lateJoin (boolean) and lateMode (wire value) set the same setting.
            if (p["lateJoin"] != null) baseline.LateMode = p.Value<bool>("lateJoin") ? "play" : "closed";
            // This line runs after the lateJoin line, so lateMode wins when both are sent.
            if (p["lateMode"] != null) baseline.LateMode = Net.LateJoin.Normalize(p.Value<string>("lateMode"));
            if (p["startTogether"] != null) baseline.StartTogether = p.Value<bool>("startTogether");
            // Clamped to 0..600 seconds, e.g. 900 becomes 600 and -5 becomes 0.
            if (p["kickNoModSeconds"] != null) baseline.KickNoModSeconds = Math.Max(0, Math.Min(600, p.Value<int>("kickNoModSeconds")));

            var inRoom = PhotonNetwork.InRoom;
            // Being master counts only inside a room, so the room-less branch below is reached
            // only when InRoom is false.
            var isMaster = inRoom && PhotonNetwork.IsMasterClient;
            string note;
            // close is checked first, so a close request applies neither the settings nor a map
            // sent with it.
            if (p.Value<bool?>("close") == true)
            {
                // This also refuses outside a room, since isMaster needs InRoom.
                if (!isMaster)
                {
                    job.Fail("Nur der Host (Master) kann die Lobby schließen.");
                    return;
                }
                // Only the dissolve is started here; its progress shows up later as host.closing
                // in lobby.state.
                Net.LobbyHost.DissolveLobby();
                note = "Lobby wird aufgelöst: Registry abgemeldet, Raum gesperrt, alle Mitspieler gehen zum Titel, danach der Host selbst (spätestens nach 7 s).";
            }
            else if (isMaster)
            {
                // An open lobby gets the new settings applied; otherwise the lobby is opened with
                // them. This runs before the map is chosen, so a map failure below fails the job
                // while the settings stay applied.
                if (Net.LobbyHost.Open) Net.LobbyHost.Apply(baseline);
                else Net.LobbyHost.OpenLobby(baseline);
                var map = p.Value<string>("map");
                if (map != null)
                {
                    // MapDir turns the map argument into a directory; null means no such map, and
                    // the job fails with the given name.
                    var dir = OnlineBridge.MapDir(map);
                    if (dir == null) { job.Fail($"Karte nicht gefunden: {map}."); return; }
                    // ChooseMap reports its reason through issue, which is passed on in the
                    // failure text.
                    if (!Net.LobbyHost.ChooseMap(dir, out var issue, out _)) { job.Fail($"Karte nicht gewählt: {issue}"); return; }
                }
                note = "Lobby offen. Karte wird online zugeordnet – mapResolving/mapProblem* in lobby.state beobachten.";
            }
            else if (inRoom)
            {
                // In a room but not master: nothing is changed.
                job.Fail("Nur der Host (Master) kann die Lobby öffnen oder ändern.");
                return;
            }
            else
            {
                // No room: remember it for the next own room.
                Net.LobbyHost.Pending = baseline;
                var map = p.Value<string>("map");
                if (map != null)
                {
                    var dir = OnlineBridge.MapDir(map);
                    if (dir == null) { job.Fail($"Karte nicht gefunden: {map}."); return; }
                    if (!Net.LobbyHost.ChooseMap(dir, out var issue, out _)) { job.Fail($"Karte nicht gewählt: {issue}"); return; }
                }
                note = "Kein Raum: Einstellungen und Karte gelten für den nächsten eigenen Raum (peak_net host bzw. Hauptmenü).";
            }
            // Reports the applied settings if there are any, else the baseline, which outside a
            // room is what was just stored as Pending.
            job.Complete(new JObject
            {
                ["open"] = Net.LobbyHost.Open,
                ["settings"] = Settings(Net.LobbyHost.Settings ?? baseline),
                ["note"] = note,
            });
        }

        /// <summary>
        /// The playlist: a queue on the host, played through one map after another.
        /// <para>Sets delay and win counting, adds, removes, clears, stops or starts, and reports the
        /// playlist state, the time until the next map and the ranking.</para>
        /// </summary>
        [BridgeMethod("lobby.show")]
        private static void Show(JObject p, EditorBridge.Job job)
        {
            // done stays null when no action is requested, so a call without action keys only
            // reads the playlist.
            string done = null;
            // Parameters are read with null-conditional access, so a call without a parameter
            // object still returns the state.
            var add = p?.Value<string>("add");
            var remove = p?.Value<int?>("remove");
            // delay and countWins are set apart from the action chain, so one call can change them
            // and also, for example, add an entry.
            if (p?["delay"] != null) Airport.LobbyPlaylist.Delay = p.Value<float>("delay");
            if (p?["countWins"] != null) Airport.LobbyPlaylist.CountWins = p.Value<bool>("countWins");
            // Only one action runs per call, in the order add, remove, clear, stop, start; add and
            // clear sent together only adds. The trimmed text is passed as both arguments, and a
            // refusal becomes a note rather than a failed job.
            if (add != null) done = Airport.LobbyPlaylist.Add(add.Trim(), add.Trim()) ? "added" : "not added (leer oder schon 12)";
            else if (remove != null) { Airport.LobbyPlaylist.RemoveAt(remove.Value); done = "removed"; }
            else if (p != null && p.Value<bool?>("clear") == true) { Airport.LobbyPlaylist.Clear(); done = "cleared"; }
            else if (p != null && p.Value<bool?>("stop") == true) { Airport.LobbyPlaylist.Stop(); done = "stopped"; }
            else if (p != null && p.Value<bool?>("start") == true)
            {
                // A refused start fails the job with the headline from Start; the rest of the
                // report is not sent.
                if (!Airport.LobbyPlaylist.Start(out var headline, out _)) { job.Fail(headline); return; }
                done = "started";
            }
            // Read and ReadExtra fill the state after the action above, so the reply already shows
            // its effect.
            Airport.LobbyPlaylist.Read(out var running, out var finished, out var index, out var titles);
            Airport.LobbyPlaylist.ReadExtra(out var next, out var countWins, out var delay);
            // Clock in the clock the timestamps below are written in: next is stamped with PhotonNetwork.Time,
            // so nextIn must be that too - a second of skew between two PCs shows up otherwise.
            var now = 0.0;
            // If PhotonNetwork.Time throws, now stays 0 and nextIn becomes next itself.
            try { now = PhotonNetwork.Time; } catch { }
            // Ranking order drives the reply: PlaceOf gets the whole list and each index, so it
            // can give tied entries the same place.
            var rank = Airport.LobbyPlaylist.Ranking();
            // The master reports its own Delay and CountWins; other clients report the values from
            // ReadExtra. nextIn is null unless next > 0; for next 105.4 and now 100.0 it is 5.4,
            // and once now passes next it stays at 0.
            job.Complete(new JObject
            {
                ["done"] = done,
                ["running"] = running,
                ["finished"] = finished,
                ["index"] = index,
                ["list"] = new JArray(Airport.LobbyPlaylist.List.Select(e => e.Id).ToArray()),
                ["titles"] = new JArray(titles),
                ["delay"] = PhotonNetwork.IsMasterClient ? (float)Airport.LobbyPlaylist.Delay : delay,
                ["countWins"] = PhotonNetwork.IsMasterClient ? Airport.LobbyPlaylist.CountWins : countWins,
                ["nextIn"] = next > 0 ? (JToken)Math.Round(Math.Max(0.0, next - now), 1) : JValue.CreateNull(),
                ["ranking"] = new JArray(rank.Select((t, i) => new JObject
                {
                    ["place"] = Airport.LobbyPlaylist.PlaceOf(rank, i),
                    ["name"] = t.Name,
                    ["key"] = t.Key,
                    ["wins"] = t.Wins,
                    ["points"] = t.Points,
                }).ToArray()),
            });
        }

        /// <summary>
        /// The airport "all ready -> start the round" from the editor. Starts at once when everyone
        /// is ready; otherwise it arms and the start follows automatically. <c>dryRun: true</c> only
        /// reports, <c>force: true</c> starts now anyway, <c>cancel: true</c> takes the pending
        /// start back.
        /// </summary>
        [BridgeMethod("lobby.start")]
        private static void Start(JObject p, EditorBridge.Job job)
        {
            // Compute runs before any branch, so every reply built from o, dry runs included,
            // carries the same status fields.
            var st = Airport.LobbyStart.Compute();
            var o = new JObject
            {
                ["multiplayer"] = Airport.LobbyStart.Multiplayer,
                ["canStart"] = st.CanStart,
                ["allReady"] = st.AllReady,
                ["reasonDe"] = st.De,
                ["warnDe"] = st.WarnDe,
                ["map"] = st.Rel,
                ["title"] = st.Title,
                ["cid"] = st.Cid,
                ["players"] = st.Players,
                ["notReady"] = new JArray(st.NotReady.Select(n => new JObject { ["name"] = n.Item1, ["why"] = n.Item2 }).ToArray()),
            };
            // A dry run adds the arm snapshot and changes nothing; it is checked before cancel and
            // force, so it wins over both.
            if (p.Value<bool?>("dryRun") == true) { o["arm"] = Arm(); job.Complete(o); return; }
            if (p.Value<bool?>("cancel") == true)
            {
                // Armed is read before Disarm so the reply can say whether a start was actually
                // pending. Cancel replies with its own object, not with o.
                var had = Airport.LobbyArm.Armed;
                Airport.LobbyArm.Disarm("über die Brücke abgebrochen (lobby.start cancel).");
                job.Complete(new JObject
                {
                    ["cancelled"] = had,
                    ["armed"] = false,
                    ["note"] = had ? "Vormerkung zurückgenommen, pmf.arm gelöscht." : "Es war kein Start vorgemerkt.",
                });
                return;
            }
            // force skips StartOrArm and its waiting; a refusal fails the job with the reason.
            if (p.Value<bool?>("force") == true)
            {
                if (!Airport.LobbyArm.ForceNow(out var why, out _)) { job.Fail("Runde nicht gestartet: " + why); return; }
            }
            else
            {
                // Three outcomes: Armed replies with the arm snapshot plus a hint instead of o,
                // Started falls through to the start reply below, and any other result fails with
                // why.
                var r = Airport.LobbyArm.StartOrArm(out var why, out _);
                if (r == Airport.LobbyArm.Result.Armed)
                {
                    var armed = Arm();
                    armed["hint"] = "Start vorgemerkt: fliegt automatisch ab, sobald alle mit LorviNex die Karte haben (pmf.have == cid). lobby.state › arm beobachten; lobby.start {cancel:true} nimmt zurück, {force:true} startet sofort.";
                    job.Complete(armed);
                    return;
                }
                if (r != Airport.LobbyArm.Result.Started) { job.Fail("Runde nicht gestartet: " + why); return; }
            }
            // Reached only after a start by force or by StartOrArm; an open workshop panel is
            // closed first.
            if (Airport.WorkshopPanel.IsOpen) Airport.WorkshopPanel.Instance.Close();
            o["started"] = true;
            o["armed"] = false;
            o["hint"] = "Insel lädt; lobby.state/menu.state zeigen den Aufbau. Log: „Abflug veröffentlicht: Karte … cid …“.";
            job.Complete(o);
        }

        [BridgeMethod("lobby.list")]
        private static void List(JObject p, EditorBridge.Job job)
        {
            // Without a runner instance the call fails at once instead of starting the coroutine.
            if (Online.OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
            // The filter is trimmed; an empty filter keeps every lobby.
            var filter = (p.Value<string>("filter") ?? "").Trim();
            // Both callbacks complete the job; a request error gives count 0, an empty list and
            // the error, not a failed job.
            Online.OnlineRunner.Run(Online.LobbyRegistry.List(list =>
            {
                var arr = new JArray();
                foreach (var l in list)
                {
                    // A case-insensitive substring test over name, host name and map title joined
                    // by spaces; a null Map adds an empty title. Because the parts are joined, a
                    // filter such as "Run Bob" can match across name and host.
                    if (filter.Length > 0 && (l.Name + " " + l.HostName + " " + l.Map?.Title).IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    arr.Add(Lobby(l));
                }
                job.Complete(new JObject { ["count"] = arr.Count, ["lobbies"] = arr });
            }, e => job.Complete(new JObject { ["count"] = 0, ["lobbies"] = new JArray(), ["error"] = OnlineBridge.Err(e) })));
        }

        /// <summary>
        /// Sets the preview rows of the lobby browser: <c>{"on": true, "rows": [ ... ]}</c> shows the
        /// given list-entry JSON objects as demo lobbies, <c>{"on": false}</c> switches back. Nothing
        /// is sent to the server.
        /// </summary>
        [BridgeMethod("lobby.demo")]
        private static void Demo(JObject p, EditorBridge.Job job)
        {
            // on defaults to true when the key is absent; with on false, empty rows and presence
            // are passed on below.
            var on = p.Value<bool?>("on") ?? true;
            var rows = new List<Online.LobbyInfo>();
            var presence = new Dictionary<string, bool>();
            if (on)
            {
                // rows must be a non-empty array. Entries that are not objects are skipped by
                // OfType.
                if (!(p["rows"] is JArray arr) || arr.Count == 0) { job.Fail("rows fehlt (Liste der Demo-Lobbys, z. B. aus promo/tools/demo_lobbies.py plan)."); return; }
                var i = 0;
                foreach (var row in arr.OfType<JObject>())
                {
                    // i counts only the object rows, starting at 1, and names rows without a
                    // roomCode.
                    i++;
                    var map = row["map"] as JObject;
                    var teams = row["teams"] as JObject;
                    var players = row["players"];
                    // An array lists the players, an integer is the player count, anything else counts as one.
                    var count = players is JArray pa ? pa.Count
                        : players != null && players.Type == JTokenType.Integer ? players.Value<int>()
                        : 1;
                    // The id is "demo:" plus roomCode or the row number, e.g. the third row
                    // without roomCode gets "demo:3". Duplicate codes add both rows, but presence
                    // keeps the last row's value.
                    var code = "demo:" + (row.Value<string>("roomCode") ?? i.ToString());
                    // Missing fields get fixed defaults. The map size is given in MB, defaulting
                    // to 24, so 24 becomes 25165824 bytes and 1.5 becomes 1572864. The title falls
                    // back to the id, and a row without map gets Map null.
                    var l = new Online.LobbyInfo
                    {
                        LobbyId = code,
                        Name = row.Value<string>("name") ?? "",
                        HostName = row.Value<string>("hostName") ?? "",
                        Region = row.Value<string>("region") ?? "eu",
                        State = row.Value<string>("state") ?? "airport",
                        TeamMode = teams?.Value<string>("mode") ?? "coop",
                        Visibility = "public",
                        Players = count,
                        MaxPlayers = row.Value<int?>("maxPlayers") ?? 4,
                        HostPingMs = row.Value<int?>("hostPingMs") ?? 0,
                        FriendlyFire = teams?.Value<bool?>("friendlyFire") ?? false,
                        LateJoin = row.Value<bool?>("lateJoin") ?? true,
                        Compatible = true,
                        Downloadable = true,
                        Map = map != null ? new Online.MapRef
                        {
                            Id = map.Value<string>("id") ?? "",
                            Title = map.Value<string>("title") ?? map.Value<string>("id") ?? "",
                            Rev = map.Value<int?>("rev") ?? 2,
                            Size = (long)((map.Value<double?>("sizeMb") ?? 24) * 1024 * 1024),
                        } : null,
                    };
                    rows.Add(l);
                    // Whether the map counts as on disk is keyed by the row's code; it defaults to
                    // true, also when the row has no map.
                    presence[code] = map?.Value<bool?>("onDisk") ?? true;
                }
            }
            // SetDemo receives both collections; the reply then reads DemoOn, DemoCount and the
            // browser's item count, which includes the demo rows.
            Online.LobbyBrowser.SetDemo(rows, presence);
            job.Complete(new JObject { ["on"] = Online.LobbyBrowser.DemoOn, ["demoRows"] = Online.LobbyBrowser.DemoCount, ["total"] = Online.LobbyBrowser.Items.Count,
                ["note"] = "Nur lokale Anzeige im Lobby-Browser; nichts wird an den Server gesendet. Aus: lobby.demo {on:false}." });
        }

        [BridgeMethod("lobby.byCode")]
        private static void ByCode(JObject p, EditorBridge.Job job)
        {
            if (Online.OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
            var code = p.Value<string>("code") ?? "";
            // Whitespace-only codes are refused, but the untrimmed code is what gets passed to
            // ByCode.
            if (code.Trim().Length == 0) { job.Fail("code fehlt."); return; }
            // Both outcomes complete the job; a lookup error gives found false with the error
            // rather than a failed job.
            Online.OnlineRunner.Run(Online.LobbyRegistry.ByCode(code,
                l => job.Complete(new JObject { ["found"] = true, ["lobby"] = Lobby(l) }),
                e => job.Complete(new JObject { ["found"] = false, ["error"] = OnlineBridge.Err(e) })));
        }

        [BridgeMethod("lobby.join")]
        private static void DoJoin(JObject p, EditorBridge.Job job)
        {
            if (Online.OnlineRunner.Instance == null) { job.Fail("Online-Schicht nicht bereit (OnlineRunner fehlt)."); return; }
            // Both inputs are trimmed, so whitespace-only values count as not given.
            var id = (p.Value<string>("lobbyId") ?? "").Trim();
            var code = (p.Value<string>("code") ?? "").Trim();
            var dry = p.Value<bool?>("dryRun") == true;
            // At least one of lobbyId and code is needed; the rest runs as a coroutine and
            // completes the job later.
            if (id.Length == 0 && code.Length == 0) { job.Fail("lobbyId oder code angeben."); return; }
            Online.OnlineRunner.Run(JoinRoutine(id, code, dry, job));
        }

        private static System.Collections.IEnumerator JoinRoutine(string id, string code, bool dry, EditorBridge.Job job)
        {
            // The callbacks below write into these locals, which are read only after the yield
            // return has finished.
            Online.LobbyInfo lobby = null; Online.ApiError err = null;
            // A code alone is looked up directly. With an id the full list is fetched and searched
            // for an exact id match, and a code sent alongside is kept as the join code.
            if (code.Length > 0 && id.Length == 0)
                yield return Online.LobbyRegistry.ByCode(code, l => lobby = l, e => err = e);
            else
                yield return Online.LobbyRegistry.List(list => lobby = list.FirstOrDefault(l => l.LobbyId == id), e => err = e);
            if (lobby == null)
            {
                // A lobby without a registry entry can still be joined by its room code: use the
                // game's own code join instead of reporting a bare "not found".
                if (code.Length > 0 && id.Length == 0 && !dry && (err == null || err.Status == 404 || err.Offline))
                {
                    // The fallback applies only to a code-only, non-dry join where the lookup
                    // returned nothing and no error, a 404 or an offline error; other errors are
                    // reported.
                    Net.JoinFlow.FromCode(code);
                    job.Complete(new JObject
                    {
                        ["joining"] = true, ["registry"] = false,
                        ["join"] = Join(),
                        ["note"] = "Kein Registry-Eintrag – Beitritt über den Raumcode wie im Beitrittsfenster des Spiels; lobby.state (join) beobachten.",
                    });
                    yield break;
                }
                // When no error was recorded, the reply uses a 404 "lobby_not_found" error so the
                // caller always gets an error object.
                job.Complete(new JObject { ["joining"] = false, ["error"] = OnlineBridge.Err(err ?? new Online.ApiError { Status = 404, Code = "lobby_not_found" }) });
                yield break;
            }
            // Compatible gives German and English reasons through out parameters; null reasons are
            // sent as empty strings.
            var compat = Online.LobbyBrowser.Compatible(lobby, out var whyDe, out var whyEn);
            var hasMap = Online.LobbyBrowser.HasMap(lobby);
            // needsCode is true for a lobby with a code when the caller sent none. downloadBytes
            // is 0 when the map is local, else the map size, or 0 without a map.
            var needsCode = lobby.HasCode && code.Length == 0;
            var preview = new JObject
            {
                ["lobby"] = Lobby(lobby), ["compatible"] = compat, ["whyDe"] = whyDe ?? "", ["whyEn"] = whyEn ?? "",
                ["hasMap"] = hasMap, ["needsCode"] = needsCode, ["downloadBytes"] = hasMap ? 0 : (lobby.Map?.Size ?? 0),
                ["dryRun"] = dry,
            };
            // Any of the three stops before joining. The note picks the first matching case:
            // incompatible, then missing code, then what a join would do.
            if (dry || !compat || needsCode)
            {
                preview["joining"] = false;
                preview["note"] = !compat ? "Nicht kompatibel – Beitritt würde abgelehnt." : needsCode ? "Private Lobby: code (Beitrittscode) mitgeben." : hasMap ? "Beitritt würde sofort verbinden (Karte liegt lokal)." : "Beitritt würde zuerst die Karte laden (Delta, nur fehlende Dateien).";
                job.Complete(preview);
                yield break;
            }
            // The join code is passed only if one was given, otherwise null.
            Net.JoinFlow.FromBrowser(lobby, code.Length > 0 ? code : null);
            preview["joining"] = true;
            preview["join"] = Join();
            preview["note"] = "Beitritt läuft – lobby.state/online.state (join) beobachten.";
            job.Complete(preview);
        }

        [BridgeMethod("lobby.cancel")]
        private static void Cancel(JObject p, EditorBridge.Job job)
        {
            // Cancel when a join is running; otherwise, with dismiss, leave a finished join view
            // (failed/canceled/idle).
            var stage = Net.JoinFlow.Stage;
            // Every stage except Idle, Failed and Canceled counts as a running join.
            var running = stage != Net.JoinStage.Idle && stage != Net.JoinStage.Failed && stage != Net.JoinStage.Canceled;
            // Dismiss is called only when no join is running and dismiss is true; a running join
            // is always cancelled, whatever dismiss says.
            if (running) Net.JoinFlow.Cancel();
            else if (p.Value<bool?>("dismiss") == true) Net.JoinFlow.Dismiss();
            // canceled reflects whether Cancel was called, not what Dismiss did.
            job.Complete(new JObject { ["canceled"] = running, ["join"] = Join() });
        }

        /// <summary>
        /// This join snapshot is reused by lobby.state, lobby.join and lobby.cancel, so callers see
        /// the same shape everywhere.
        /// </summary>
        internal static JObject Join()
        {
            // Pending may be null, which gives null source, lobbyId, region and map; confirmText
            // is empty unless a confirmation is awaited.
            var j = Net.JoinFlow.Pending;
            return new JObject
            {
                ["stage"] = Net.JoinFlow.Stage.ToString(),
                ["stageSince"] = Math.Round(Net.JoinFlow.StageSince, 1),
                ["source"] = j?.Source,
                ["lobbyId"] = j?.LobbyId,
                ["region"] = j?.Region,
                ["map"] = OnlineBridge.Ref(j?.Map),
                ["error"] = Net.JoinFlow.Error,
                ["errorCode"] = Net.JoinFlow.ErrorCode,
                ["needsCode"] = Net.JoinFlow.NeedsCode,
                ["canRetry"] = Net.JoinFlow.CanRetry,
                ["awaitingConfirm"] = Net.JoinFlow.AwaitingConfirm,
                ["confirmText"] = Net.JoinFlow.AwaitingConfirm ? Net.JoinFlow.ConfirmText : "",
                ["holdingSync"] = Net.JoinFlow.HoldingSync,
                ["download"] = OnlineBridge.Download(Net.JoinFlow.Download),
                ["progress"] = OnlineBridge.Progress(Net.JoinFlow.Progress),
            };
        }

        /// <summary>
        /// Null settings give JSON null, so lobby.state can report an absent Settings or Pending
        /// directly.
        /// </summary>
        private static JObject Settings(Net.LobbySettings s) => s == null ? null : new JObject
        {
            ["visibility"] = s.Visibility,
            ["name"] = s.Name,
            ["maxPlayers"] = s.MaxPlayers,
            ["lateJoin"] = s.LateJoin,
            ["lateMode"] = s.LateMode,
            ["startTogether"] = s.StartTogether,
            ["kickNoModSeconds"] = s.KickNoModSeconds,
        };

        /// <summary>
        /// Null gives null; each returned lobby in lobby.list, lobby.byCode and lobby.join goes
        /// through here.
        /// </summary>
        private static JObject Lobby(Online.LobbyInfo l) => l == null ? null : new JObject
        {
            ["lobbyId"] = l.LobbyId,
            ["name"] = l.Name,
            ["host"] = l.HostName,
            ["region"] = l.Region,
            ["state"] = l.State,
            ["teamMode"] = l.TeamMode,
            ["visibility"] = l.Visibility,
            ["players"] = l.Players,
            ["maxPlayers"] = l.MaxPlayers,
            ["hostPingMs"] = l.HostPingMs,
            ["friendlyFire"] = l.FriendlyFire,
            ["compatible"] = l.Compatible,
            ["downloadable"] = l.Downloadable,
            ["hasCode"] = l.HasCode,
            ["map"] = OnlineBridge.Ref(l.Map),
        };

        // --- late join test hooks ---

        /// <summary>
        /// Moves an actor to or from the spectator side for a local test, as the host in a running
        /// round.
        /// </summary>
        [BridgeMethod("late.spectate")]
        private static void LateSpectate(JObject p, EditorBridge.Job job)
        {
            // on defaults to true and actor defaults to the local player's ActorNumber.
            var on = p.Value<bool?>("on") ?? true;
            var actor = p.Value<int?>("actor") ?? PhotonNetwork.LocalPlayer.ActorNumber;
            // A refusal by SetSpectatorForTest is thrown as InvalidOperationException rather than
            // passed to job.Fail.
            if (!Net.LateJoin.SetSpectatorForTest(actor, on))
                throw new InvalidOperationException("Nur der Host in einer laufenden Runde (Forge-Sitzung, nicht am Flughafen).");
            // A local player who is dead when leaving the spectator side is revived above the
            // spawn point, shortly after the switch.
            if (!on && actor == PhotonNetwork.LocalPlayer.ActorNumber
                && Character.localCharacter != null && Character.localCharacter.data.dead)
            {
                var spawn = SpawnPoint.LocalSpawnPoint;
                // Falls back to the character's Center when there is no local spawn point. pos is
                // taken now, not when the revive runs.
                var pos = spawn != null ? spawn.transform.position + Vector3.up : Character.localCharacter.Center;
                // The revive RPC goes to RpcTarget.All after 0.3 s, scheduled through
                // ForgeRunner.After.
                Build.Items.ForgeRunner.After(0.3f, () =>
                    Character.localCharacter.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All,
                        pos, false, -1));
            }
            job.Complete(new JObject { ["actor"] = actor, ["on"] = on, ["mode"] = Net.SessionState.Room.LateMode,
                ["effective"] = Net.LateJoin.Effective });
        }

        [BridgeMethod("lobby.kick")]
        private static void KickPlayer(JObject p, EditorBridge.Job job)
        {
            // A missing actor throws ArgumentException before anything else is checked.
            var actor = p.Value<int?>("actor") ?? throw new ArgumentException("actor fehlt (ActorNumber aus net.state bzw. lobby.state).");
            // Outside a room CurrentRoom is null, so player is null and the "no player" error is
            // thrown. The lookup comes before the master check, so a non-host with a bad actor
            // gets that message.
            var player = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null)
                throw new InvalidOperationException($"Kein Spieler mit Actor {actor} im Raum.");
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
                throw new InvalidOperationException("Nur der Host kann rauswerfen oder bannen.");
            if (player.IsLocal)
                throw new InvalidOperationException("Sich selbst kann man nicht rauswerfen.");
            var reason = p.Value<string>("reason") ?? "";
            var ban = p.Value<bool?>("ban") == true;
            // minutes defaults to 60 and is used only for a ban; a kick reports minutes as 0.
            var minutes = p.Value<int?>("minutes") ?? 60;
            // ok is whatever Ban or Kick returns; a false result still completes the job, with ok
            // false.
            var ok = ban ? Net.LobbyBans.Ban(player, reason, minutes) : Net.LobbyBans.Kick(player, reason);
            job.Complete(new JObject { ["ok"] = ok, ["actor"] = actor, ["name"] = player.NickName,
                ["ban"] = ban, ["minutes"] = ban ? minutes : 0, ["reason"] = reason });
        }

        [BridgeMethod("lobby.bans")]
        private static void Bans(JObject p, EditorBridge.Job job)
        {
            // unban runs first, so one call can remove one entry and add another; removed is false
            // when unban is null or empty.
            var unban = p.Value<string>("unban");
            var removed = !string.IsNullOrEmpty(unban) && Net.LobbyBans.Unban(unban);
            // "add" writes a ban entry directly.
            var add = p["add"] as JObject;
            if (add != null)
            {
                // add needs steamId and throws without it; name and reason default to empty
                // strings.
                var steamId = add.Value<string>("steamId") ?? throw new ArgumentException("add.steamId fehlt.");
                // The end time is NowMs plus minutes in ms, e.g. 90 gives NowMs + 5400000. The
                // long literal keeps large minute counts from overflowing int. Zero or negative
                // minutes pass 0 as the end time.
                var minutes = add.Value<int?>("minutes") ?? 60;
                Net.LobbyBans.AddBan(steamId, add.Value<string>("name") ?? "", add.Value<string>("reason") ?? "",
                    minutes > 0 ? Net.LobbyBans.NowMs + minutes * 60000L : 0L);
            }
            // The list is read after unban and add, so it already reflects both.
            var list = new JArray(Net.LobbyBans.All.Select(b => new JObject
            {
                ["steamId"] = b.SteamId, ["name"] = b.Name, ["reason"] = b.Reason,
                ["since"] = b.Since, ["until"] = b.Until, ["permanent"] = b.Permanent,
                ["remaining"] = b.Permanent ? "dauerhaft" : Net.LobbyBans.Remaining(b.Until, out _),
            }).ToArray());
            job.Complete(new JObject { ["bans"] = list, ["removed"] = removed });
        }
    }
}
