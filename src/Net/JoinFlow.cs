/*
 * Runs a client's join to a hosted room, starting from a lobby-browser row, a typed room code or a
 * Steam invite, and makes sure the map that room plays is on disk. Each attempt starts in Begin,
 * which raises a generation counter. Coroutines and callbacks keep the number they were given and
 * stop once Cancel, a newer attempt or leaving a finished room has raised it. The entry points
 * resolve the lobby through LobbyRegistry and download the map in EnsureThenJoin. They then hand
 * over to the game's own code-page, invite or Steam join. Once in a room, the handlers wired in
 * Boot keep the room's map downloaded, and HoldLevelSync pauses Photon's message queue until that
 * download ends. All state is static and reaches the overlay through read-only properties.
 */
using System;
using System.Collections;
using HarmonyLib;
using LorviNex.Airport;
using LorviNex.Online;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Peak.Network;

namespace LorviNex.Net
{
    /// <summary>Zustand und Ablauf eines Beitritts (Lobbyliste, Raumcode, Einladung).</summary>
    internal static class JoinFlow
    {
        /// <summary>
        /// Error texts in German and English plus a short error code. Fail sets them and Begin
        /// clears them; the code drives NeedsCode and CanRetry.
        /// </summary>
        private static string _errDe = "", _errEn = "", _errCode = "";

        /// <summary>
        /// The join the overlay shows. Each entry point replaces it; Cancel clears it, and so does
        /// leaving a room after a join reached InRoom.
        /// </summary>
        private static PendingJoin _pending;
        /// <summary>
        /// Changed only through SetStage, so _stageSince always matches the moment of the last
        /// change.
        /// </summary>
        private static JoinStage _stage = JoinStage.Idle;
        /// <summary>
        /// Download started by EnsureThenJoin, or the room job during Tor 3. The Download property
        /// falls back to _roomJob when this is null.
        /// </summary>
        private static DownloadJob _download;
        /// <summary>
        /// Made new by Begin for each attempt. SetStep, Fail and Finish report into it.
        /// </summary>
        private static TransferProgress _progress;
        /// <summary>
        /// Begin, Cancel and LeftRoom after InRoom raise it. Every coroutine and callback compares
        /// its captured value against it after each wait and returns when they differ.
        /// </summary>
        private static int _gen;                    // Versionszähler – überholte Ergebnisse verfallen

        /// <summary>
        /// Restarts the current attempt with its original arguments. Begin sets it, Retry calls it,
        /// and Dismiss and a finished LeftRoom clear it.
        /// </summary>
        private static Action _retry;
        /// <summary>
        /// Value of realtimeSinceStartup at the last stage change, read by the overlay through
        /// StageSince.
        /// </summary>
        private static float _stageSince;
        /// <summary>
        /// 0 means no lobby. JoinSteam and AllowSteamOnce set it; Cancel resets it.
        /// </summary>
        private static ulong _bypassSteam;          // Lobby, für die eine Gate-Ablehnung übergangen wird
        private static string _bypassCode;          // Raumcode, für den das entsprechende gilt
        /// <summary>
        /// Shared expiry for both bypasses. Every setter moves it to now + BypassSeconds, so
        /// setting the code bypass also extends a steam bypass that is still stored.
        /// </summary>
        private static float _bypassUntil;
        private const float BypassSeconds = 90f;

        /// <summary>
        /// FromCode leaves this null. JoinRoomCode uses the page's JoinRoom method only when the
        /// player is not already in a room.
        /// </summary>
        private static MainMenuJoinRoomPage _codePage;   // Code-Seite des Spiels, über die beigetreten wird
        /// <summary>
        /// Question shown while _confirm is set; ConfirmYes runs _confirm.
        /// </summary>
        private static string _askDe = "", _askEn = "";
        private static Action _confirm;             // offene Nachfrage

        /// <summary>
        /// Tor 3 download keyed by _roomJobCid. A repeated EnsureRoomMap for the same cid waits on
        /// this job instead of starting another.
        /// </summary>
        private static DownloadJob _roomJob;        // Hintergrund-Download der Raumkarte
        private static string _roomJobCid = "";
        /// <summary>
        /// While true, Photon's message queue is stopped. ReleaseSync is the only place that turns
        /// it back on.
        /// </summary>
        private static bool _syncHeld;              // Szenensync angehalten, bis die Karte da ist
        /// <summary>
        /// True only while ReleaseSync calls LoadLevelIfSynced, so that call passes through
        /// HoldLevelSync instead of being held again.
        /// </summary>
        private static bool _resumingSync;
        /// <summary>
        /// Used both by WaitForGrant and by the wait for a new grant after an access-denied failure
        /// in WaitRoomJob.
        /// </summary>
        private const float GrantWaitSeconds = 10f;
        /// <summary>
        /// Count of re-downloads with a new grant for the current room cid. WaitRoomJob caps it at
        /// 3; it resets when the cid changes or the room is left.
        /// </summary>
        private static int _grantRetryCount;
        /// <summary>
        /// _grantWaitCid marks a cid whose WaitForGrant is running. _grantWaitedCid marks a cid
        /// whose wait ran out, so later calls download at once without waiting again.
        /// </summary>
        private static string _grantWaitCid = "", _grantWaitedCid = "";

        /// <summary>
        /// Photon join error codes handled by name in JoinFailed. Any other code becomes a generic
        /// "photon" + code failure.
        /// </summary>
        private const short ErrJoinClosedByHost = 32764;
        private const short ErrJoinGameFull = 32765;
        private const short ErrJoinNoSuchGame = 32758;

        // ----- Oeffentliche Schnittstelle --------------------------

        /// <summary>Eine Zeile aus der Workshop-Suche beitreten.</summary>
        internal static void FromBrowser(LobbyInfo lobby)
        {
            // Overload without a join code; the registry join then receives null.
            FromBrowser(lobby, null);
        }

        internal static void FromBrowser(LobbyInfo lobby, string joinCode)
        {
            // Demo rows are for display only and never start an attempt, so no state changes.
            if (lobby == null) return;
            if (LobbyBrowser.IsDemo(lobby))
            {
                Plugin.Trace("[Forge/Lobby] Beitritt zu Demo-Zeile abgewiesen (lobby.demo, nur Anzeige).");
                return;
            }
            // The retry lambda captures the lobby and the code, so Retry repeats the whole
            // attempt, including the registry call.
            int g = Begin("browser", () => FromBrowser(lobby, joinCode));
            // A null LobbyId becomes "", which keeps the IsNullOrEmpty check in JoinFailed and
            // later string use consistent.
            _pending = new PendingJoin { Source = "browser", LobbyId = lobby.LobbyId ?? "", Map = lobby.Map };
            SetStep(JoinStage.Resolving, "Lobby ‚" + lobby.Name + "‘ anfragen …", "Contacting lobby '" + lobby.Name + "' …");
            // Run fails the attempt with "runner" right away if no MonoBehaviour is there to host
            // the coroutine.
            Run(BrowserRoutine(g, lobby, joinCode));
        }

        /// <summary>Einem Raumcode beitreten.</summary>
        internal static void FromCode(string roomCode)
        {
            GateCode(null, roomCode);
        }

        /// <summary>Raumcode über die Tor-1-Registry an der Code-Seite prüfen – erst danach zum Spiel.</summary>
        internal static void GateCode(MainMenuJoinRoomPage page, string roomCode)
        {
            // Normalises the input: " ab12 " becomes "AB12". Empty input returns before any state
            // is touched.
            string code = (roomCode ?? "").Trim().ToUpperInvariant();
            if (code.Length == 0) return;
            // Assigned only after the empty check. FromCode passes null here, so JoinRoomCode then
            // takes the game's invite join rather than the code page.
            _codePage = page;
            // The retry lambda captures the page and the already normalised code.
            int g = Begin("code", () => GateCode(page, code));
            // Region comes from the first character of the code; it may be "", in which case
            // JoinRoomCode tries RegionOf again.
            _pending = new PendingJoin { Source = "code", RoomCode = code, Region = RegionOf(code) };
            SetStep(JoinStage.Resolving, "Lobby suchen (Code " + code + ") …", "Looking up lobby (code " + code + ") …");
            Run(CodeRoutine(g, code));
        }

        /// <summary>Steam-Lobby beitreten, deren LorviNex-Daten bereits vorliegen.</summary>
        internal static void FromInvite(ulong steamLobbyId, Func<string, string> lobbyData)
        {
            // Without lobby data there is nothing to read, so no attempt starts.
            if (lobbyData == null) return;
            // Missing or unparsable keys become "" or 0 (see RefFromData).
            MapRef m = RefFromData(lobbyData);
            int g = Begin("invite", () => FromInvite(steamLobbyId, lobbyData));
            _pending = new PendingJoin { Source = "invite", SteamLobby = steamLobbyId, Map = m };
            SetStep(JoinStage.Resolving, "Einladung prüfen …", "Checking invite …");
            // Example: Size 5242880 gives ", 5.0 MB"; a Size of 0 leaves the size out.
            string size = m.Size > 0 ? ", " + Mb(m.Size) : "";
            // Nothing is downloaded until the user confirms. ConfirmYes then runs EnsureThenJoin,
            // which joins the Steam lobby only once the map is ready.
            Ask("Lobby spielt ‚" + m.Title + "‘ (Rev " + m.Rev + size + "). Herunterladen und beitreten?",
                "Lobby plays '" + m.Title + "' (rev " + m.Rev + size + "). Download and join?",
                () => Run(EnsureThenJoin(g, m, () => JoinSteam(g, steamLobbyId))));
        }

        /// <summary>Ein Problem als Fehler des Beitritts melden.</summary>
        internal static void Problem(string code, string de, string en, Action onAnyway = null)
        {
            // Starts a new generation, which stops any running join coroutine, and stores onAnyway
            // as the retry action so the overlay's retry runs it. The stage ends as Failed.
            Begin("hint", onAnyway);
            Fail(code, de, en);
        }

        // ----- Steuerung aus dem Overlay ---------------------------

        internal static PendingJoin Pending { get { return _pending; } }
        internal static JoinStage Stage { get { return _stage; } }
        /// <summary>
        /// Empty when both texts are empty; otherwise both texts are passed to Loc.Tr.
        /// </summary>
        internal static string Error { get { return _errDe.Length != 0 || _errEn.Length != 0 ? Loc.Tr(_errDe, _errEn) : ""; } }
        internal static string ErrorCode { get { return _errCode; } }
        /// <summary>
        /// Outside a browser, code or invite download, this still shows the background room
        /// download.
        /// </summary>
        internal static DownloadJob Download { get { return _download ?? _roomJob; } }
        internal static TransferProgress Progress { get { return _progress; } }
        internal static float StageSince { get { return _stageSince; } }
        internal static bool AwaitingConfirm { get { return _confirm != null; } }
        internal static string ConfirmText { get { return Loc.Tr(_askDe, _askEn); } }
        internal static bool HoldingSync { get { return _syncHeld; } }
        /// <summary>Private Lobby? → den Beitrittscode eingeben lassen.</summary>
        internal static bool NeedsCode       { get { return _errCode == "code"; } }
        /// <summary>
        /// True only after a failure or cancel that has a retry action, and never for the error
        /// codes "banned", "closed" or "gone".
        /// </summary>
        internal static bool CanRetry        {
            get {
                return _retry != null && (_stage == JoinStage.Failed || _stage == JoinStage.Canceled)
                       && _errCode != "banned" && _errCode != "closed" && _errCode != "gone";
            }
        }

        internal static void Cancel()
        {
            // Invalidate running coroutines and callbacks first, so none of them act on the state
            // reset below.
            _gen++;
            _confirm = null;
            // Read before ReleaseSync clears it. A held sync means the player sits in a room
            // waiting for a map, and is then sent back to the title.
            bool held = _syncHeld;
            // States ordered before Done count as still running.
            if (_download != null && _download.State < JobState.Done) MapDownloader.Cancel(_download);
            // The room job is cancelled only when it was holding the sync; otherwise the
            // background download goes on.
            if (_syncHeld && _roomJob != null && _roomJob.State < JobState.Done) MapDownloader.Cancel(_roomJob);
            try { NetworkingUtilities.EnteringRoom = false; } catch { }
            // false: turn the message queue back on without loading the level.
            ReleaseSync(false);
            if (held) LeaveRoomToTitle();
            // Canceled is set after Fail, so the progress object both records the error text and
            // is marked as cancelled.
            if (_progress != null) { _progress.Fail("canceled", "Abgebrochen", "Canceled"); _progress.Canceled = true; }
            // Both bypasses are cleared, so a cancelled attempt lets no lobby or code through the
            // gate afterwards.
            _bypassSteam = 0;
            _bypassCode = null;
            SetStage(JoinStage.Canceled);
            // The Canceled stage remains for the overlay until Dismiss, while the pending join is
            // dropped.
            _pending = null;
            Plugin.Log.LogInfo("[Forge/Join] Beitritt abgebrochen.");
        }

        internal static void ConfirmYes()
        {
            // Cleared before the call, so an action that asks a new question keeps it rather than
            // having it wiped here.
            Action a = _confirm;
            _confirm = null;
            if (a != null) a();
        }

        internal static void Retry()
        {
            // Retry actions call an entry point again, which goes through Begin and so starts a
            // new generation.
            Action a = _retry;
            if (a != null) a();
        }

        internal static void Dismiss()
        {
            // Only finished stages can be dismissed; a join in progress is left untouched.
            // _pending is kept here.
            if (_stage == JoinStage.Failed || _stage == JoinStage.Canceled || _stage == JoinStage.InRoom)
            { _confirm = null; _retry = null; SetStage(JoinStage.Idle); }
        }

        // ----- Tor 1: von LorviNex bestätigte Lobbies ----------

        /// <summary>Wird diese Lobby gerade durchgelassen?</summary>
        internal static bool Bypass(ulong steamLobbyId)
        {
            // True only for a nonzero id equal to the last allowed lobby, within BypassSeconds (90
            // s) of it being set.
            return steamLobbyId != 0 && steamLobbyId == _bypassSteam
                   && Time.realtimeSinceStartup < _bypassUntil;
        }

        /// <summary>Den Gate-Ablehnungsweg für diese Lobby einmalig freigeben (Nutzerwahl).</summary>
        internal static void AllowSteamOnce(ulong steamLobbyId)
        {
            // Overwrites any earlier lobby, so only one lobby is let through at a time.
            _bypassSteam = steamLobbyId;
            _bypassUntil = Time.realtimeSinceStartup + BypassSeconds;
            Plugin.Log.LogInfo("[Forge/Join] Tor 1: Lobby " + steamLobbyId + " wird ohne Karte durchgelassen (Nutzerwahl).");
        }

        /// <summary>Wird dieser Raumcode gerade durchgelassen?</summary>
        internal static bool BypassCode(string roomCode)
        {
            // The argument is trimmed and compared case-insensitively: " ab12" matches a stored
            // "AB12".
            return _bypassCode != null && roomCode != null
                   && string.Equals(_bypassCode, roomCode.Trim(), StringComparison.OrdinalIgnoreCase)
                   && Time.realtimeSinceStartup < _bypassUntil;
        }

        // ----- Tor 3: die Lobbykarte dem Raum nachreichen ----------

        internal static void EnsureRoomMap() { EnsureRoomMap(null); }

        /// <summary>
        /// For a non-master client in an online room, brings the room's map into MapStore and calls
        /// done with the outcome. With a null done the call is fire-and-forget. Checks run in
        /// order: map already here, guest expedition, no package, a job already running, grant
        /// wait, download.
        /// </summary>
        private static void EnsureRoomMap(Action<bool> done)
        {
            bool client;
            try
            {
                // Any exception while reading Photon state counts as not a client.
                client = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode && !PhotonNetwork.IsMasterClient;
            }
            catch { client = false; }
            RoomSnapshot room = SessionState.Room;
            // Master client, offline mode, no snapshot or no map: nothing to ensure, and done gets
            // false.
            if (!client || room == null || !room.HasMap)
            {
                if (done != null) done(false);
                return;
            }

            // True when the map is stored but MapStore.NeedsRefresh reports it for the host's
            // package. Such a map is downloaded again from the package below.
            bool mapHereAndFresh = MapStore.Has(room.Cid) && MapStore.NeedsRefresh(room.Cid, room.Pkg);
            // Stored and no refresh needed: report it and finish with true.
            if (MapStore.Has(room.Cid) && !mapHereAndFresh)
            {
                MapResolver.ReportHave("Karte liegt hier");
                if (done != null) done(true);
                return;
            }
            // Without a package, ExpeditionLobby.GuestEnsure may take the request; it receives
            // done, and when it returns true this method returns without calling done itself.
            if (room.Pkg.Length == 0 && ExpeditionLobby.GuestEnsure(room.Cid, done)) return;
            // No package and no taker: nothing can be downloaded.
            if (room.Pkg.Length == 0)
            {
                Plugin.Log.LogWarning("[Forge/Join] Raumkarte '" + room.MapId + "' fehlt hier und der Host hat kein Paket bereitgestellt (pmf.pkg leer).");
                if (done != null) done(false);
                return;
            }
            // Same cid already downloading: attach a waiter instead of starting a second job.
            // Without done there is nothing to wait for.
            if (_roomJob != null && _roomJobCid == room.Cid && _roomJob.State < JobState.Done)
            {
                if (done != null) Run(WaitRoomJob(_roomJob, room.Cid, done));
                return;
            }
            // Private Karte: erst auf den Karten-Grant des Hosts warten.
            if (room.Lid.Length > 0 && room.Grant.Length == 0 && _grantWaitedCid != room.Cid)
            {
                // Repeated fire-and-forget calls for a cid already waiting start no second waiter.
                // Calls that carry done still start their own WaitForGrant.
                if (_grantWaitCid == room.Cid && done == null) return;
                _grantWaitCid = room.Cid;
                // Reports 0 under "pmf.dl" while waiting, the same key WaitRoomJob updates with
                // progress.
                SessionState.SetMineThrottled("pmf.dl", 0, 0f);
                Plugin.Log.LogInfo("[Forge/Join] Raumkarte '" + room.MapId + "' fehlt – warte auf den Karten-Grant des Hosts (höchstens "
                                   + GrantWaitSeconds.ToString("0") + " s).");
                Run(WaitForGrant(room.Cid, done));
                return;
            }

            if (mapHereAndFresh)
            {
                MapResolver.ReportHave("Paket des Hosts wird nachgeladen");
                Plugin.Log.LogInfo("[Forge/Join] Raumkarte '" + room.MapId + "' liegt hier, aber aus einem anderen Paket als pmf.pkg "
                                   + room.Pkg.Substring(0, Math.Min(12, room.Pkg.Length)) + "… – lade es vor dem Abflug nach (nur geänderte Dateien).");
            }
            else Plugin.Log.LogInfo("[Forge/Join] Raumkarte '" + room.MapId + "' (Rev " + room.Rev + ") fehlt – Hintergrund-Download startet.");
            // A new cid resets the retry count. Re-entry from WaitRoomJob for the same cid keeps
            // it, so retries stay capped at 3.
            if (_roomJobCid != room.Cid) _grantRetryCount = 0;
            _roomJobCid = room.Cid;
            // The room's current Grant goes into the request, so a grant that arrived during the
            // wait is used.
            _roomJob = MapDownloader.Ensure(new MapRef
            {
                Id = room.MapId, Title = room.Title, Cid = room.Cid, Pkg = room.Pkg, Rev = room.Rev, Size = room.Size, Grant = room.Grant,
            }, null);
            // -1 under "pmf.dl" reports failure, as WaitRoomJob does.
            if (_roomJob == null) { SessionState.SetMineThrottled("pmf.dl", -1, 0f); if (done != null) done(false); return; }
            Run(WaitRoomJob(_roomJob, room.Cid, done));
        }

        /// <summary>
        /// Polls every frame for up to GrantWaitSeconds until a grant appears, the room's cid
        /// changes or time runs out. It then calls EnsureRoomMap again, which downloads with the
        /// grant, or after a timeout skips the wait through _grantWaitedCid.
        /// </summary>
        private static IEnumerator WaitForGrant(string cid, Action<bool> done)
        {
            float until = Time.realtimeSinceStartup + GrantWaitSeconds;
            while (Time.realtimeSinceStartup < until && SessionState.Room.Cid == cid && SessionState.Room.Grant.Length == 0)
                yield return null;
            // Releases the marker only if it still names this cid.
            if (_grantWaitCid == cid) _grantWaitCid = "";
            // The room now plays another map, so this request is stale and reports false.
            if (SessionState.Room.Cid != cid)
            {
                if (done != null) done(false);
                yield break;
            }
            if (SessionState.Room.Grant.Length == 0)
            {
                // Marking the cid stops EnsureRoomMap from waiting again, so the call below goes
                // straight to the download instead of looping.
                _grantWaitedCid = cid;
                Plugin.Log.LogInfo("[Forge/Join] Kein Karten-Grant nach " + GrantWaitSeconds.ToString("0") + " s – lade ohne (geht nur bei öffentlichen Karten).");
            }
            EnsureRoomMap(done);
        }

        /// <summary>
        /// Codes that mean access was refused or the map was not found. Example: "http_403" gives
        /// true, while a null job, missing progress or empty code gives false.
        /// </summary>
        private static bool AccessDenied(DownloadJob job)
        {
            string c = job?.Progress?.ErrorCode ?? "";
            return c == "not_found" || c == "forbidden" || c == "grant_invalid" || c == "http_404" || c == "http_403" || c == "manifest";
        }

        /// <summary>
        /// Publishes progress while the job runs. On an access-denied failure it waits for a new
        /// grant and retries through EnsureRoomMap; otherwise it decides success and calls done.
        /// </summary>
        private static IEnumerator WaitRoomJob(DownloadJob job, string cid, Action<bool> done)
        {
            while (job.State < JobState.Done)
            {
                // Clamped to 0–99, so 100 is published only after success. Example: Fraction01
                // 0.996 rounds to 100 and is clamped to 99.
                SessionState.SetMineThrottled("pmf.dl", Mathf.Clamp(Mathf.RoundToInt(job.Fraction01 * 100f), 0, 99), 0.5f);
                yield return null;
            }
            // Kein Zugriff: auf einen neuen Karten-Grant des Hosts warten und erneut versuchen.
            if (job.State == JobState.Failed && AccessDenied(job) && !MapStore.Has(cid) && _grantRetryCount < 3)
            {
                string used = job.Ref?.Grant ?? "";
                // A private map (Lid set) waits up to 10 s for the grant to change. A public map
                // gets 0 s, so the loop is skipped, the grant is unchanged, and the job falls
                // through as failed.
                float until = Time.realtimeSinceStartup + (SessionState.Room.Lid.Length > 0 ? GrantWaitSeconds : 0f);
                while (Time.realtimeSinceStartup < until && SessionState.Room.Cid == cid && SessionState.Room.Grant == used)
                    yield return null;
                if (SessionState.Room.Cid != cid)
                {
                    if (done != null) done(false);
                    yield break;
                }
                // Only a different, non-empty grant triggers a retry; an unchanged or empty grant
                // falls through to the failure handling below.
                if (SessionState.Room.Grant != used && SessionState.Room.Grant.Length > 0)
                {
                    _grantRetryCount++;
                    Plugin.Log.LogInfo("[Forge/Join] Raumkarte ohne Zugriff (" + job.Progress.ErrorCode + ") – neuer Karten-Grant vom Host, neuer Versuch "
                                       + _grantRetryCount + "/3.");
                    // Drops the finished job, if it is still the current one, so EnsureRoomMap
                    // does not wait on it again.
                    if (ReferenceEquals(_roomJob, job)) _roomJob = null;
                    EnsureRoomMap(done);
                    yield break;
                }
            }
            // Success needs a finished job and the cid in the store, either directly or after
            // reindexing by map id.
            bool ok = job.State == JobState.Done && (MapStore.Has(cid) || ReindexHas(job.Ref));
            // The package refresh failed but the old copy of the map is still stored, so the join
            // goes on with it.
            if (!ok && MapStore.Has(cid))
            {
                // Paket nicht nachgeladen, aber die Karte liegt hier – bei ihr bleiben.
                MapStore.GiveUpRefresh(job.Ref?.Pkg);
                Plugin.Log.LogWarning("[Forge/Join] Paket des Hosts nicht nachgeladen (" + job.State + ": " + job.Error
                                      + ") – es bleibt bei der Karte, die hier liegt "
                                      + "(ihre Platzierungs-Aufzeichnung kann veraltet sein; dann lädt der Aufbau die des Hosts).");
                ok = true;
            }
            // Final report under "pmf.dl": 100 on success, -1 on failure.
            SessionState.SetMineThrottled("pmf.dl", ok ? 100 : -1, 0f);
            if (ok) MapResolver.ReportHave("nach Download");
            Plugin.Log.LogInfo(ok
                ? "[Forge/Join] Raumkarte geladen: " + job.InstalledDir
                : "[Forge/Join] Raumkarte nicht geladen (" + job.State + "): " + job.Error);
            // On this path done is called once here. The retry path above hands done to
            // EnsureRoomMap instead.
            if (done != null) done(ok);
        }

        // ----- Tor 3: vor dem Abflug den Szenenaustausch halten ----

        /// <summary>Szenensync anhalten, solange die Raumkarte hier fehlt.</summary>
        /// <returns>true, wenn der Sync angehalten oder der Raum verlassen wird.</returns>
        internal static bool HoldLevelSync()
        {
            // This check must come first, so the LoadLevelIfSynced call from ReleaseSync is not
            // held again.
            if (_resumingSync) return false;   // unser eigenes LoadLevelIfSynced (Abflug freigegeben)
            try
            {
                // Only non-master clients in an online room are ever held.
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient) return false;
                // Refreshes the snapshot, so the checks below see the current room properties.
                SessionState.RefreshRoom();
                RoomSnapshot room = SessionState.Room;
                // Nothing to hold when the room has no map or the map is already stored.
                if (room == null || !room.HasMap || MapStore.Has(room.Cid)) return false;
                // The sync is held only when the room's "curScn" property is "WilIsland".
                if ((PhotonNetwork.CurrentRoom?.CustomProperties?["curScn"] as string) != "WilIsland") return false; // Raum ist noch nicht auf der Insel
                // Already held: keep returning true for repeated calls without starting another
                // download.
                if (_syncHeld) return true;
                // No package and not in an expedition lobby: the map cannot be fetched, so report
                // it and leave. Returning true stops the caller from going on with the sync.
                if (room.Pkg.Length == 0 && !ExpeditionLobby.InRoom)
                {
                    Plugin.Log.LogWarning("[Forge/Join] Tor 3: Raum fliegt schon, Karte fehlt, kein Paket – Raum wird verlassen.");
                    Problem("nopkg", "Die Lobby spielt eine Karte, die du nicht hast, und der Host hat sie nicht bereitgestellt. Du wurdest zum Titel gebracht.",
                                    "The lobby plays a map you don't have and the host did not provide it. You were sent back to the title screen.");
                    LeaveRoomToTitle();
                    return true;
                }
                // The flag is set before the queue is stopped, so ReleaseSync can undo both on any
                // later path.
                _syncHeld = true;
                PhotonNetwork.IsMessageQueueRunning = false;

                // A new attempt with no retry action. The captured g lets the callback ignore its
                // result after Cancel or another join.
                int g = Begin("room", null);
                _pending = new PendingJoin
                {
                    Source = "room",
                    Map = new MapRef { Id = room.MapId, Title = room.Title, Cid = room.Cid, Pkg = room.Pkg, Rev = room.Rev, Size = room.Size },
                };
                SetStep(JoinStage.Downloading,
                    "Karte ‚" + room.Title + "‘ laden – der Raum wartet",
                    "Loading map '" + room.Title + "' – the room is waiting");
                Plugin.Log.LogInfo("[Forge/Join] Tor 3: Szenensync angehalten, lade '" + room.MapId + "' (Rev " + room.Rev + ").");
                // On success: go to InRoom and resume the sync. On failure: turn the queue back on
                // without loading, record the error from the room job, and leave the room.
                EnsureRoomMap(ok =>
                {
                    // Stale result after Cancel or a newer attempt: do nothing.
                    if (g != _gen) return;
                    _download = null;
                    if (ok)
                    {
                        SetStage(JoinStage.InRoom);
                        _progress?.Finish();
                        ReleaseSync(true);
                    }
                    else
                    {
                        ReleaseSync(false);
                        Fail("download", "Karte konnte nicht geladen werden – du wurdest zum Titel gebracht. " + JobReasonDe(_roomJob),
                                         "Could not load the map – you were sent back to the title screen. " + JobReasonEn(_roomJob));
                        LeaveRoomToTitle();
                    }
                });
                // Points the overlay at the room job that EnsureRoomMap started or is waiting on.
                _download = _roomJob;
                return true;                   // Szenensync anhalten, bis die Karte da ist
            }
            catch (Exception e)
            {
                // Any exception releases the hold and lets the sync run on.
                Plugin.Log.LogWarning("[Forge/Join] Tor 3 fehlgeschlagen, Sync läuft weiter: " + e.Message);
                ReleaseSync(false);
                return false;
            }
        }

        /// <summary>Angehaltenen Szenensync freigeben und auf Wunsch fortsetzen.</summary>
        private static void ReleaseSync(bool resume)
        {
            // Does nothing unless held, so Cancel, LeftRoom and the failure paths can all call it.
            if (!_syncHeld) return;
            _syncHeld = false;
            // The message queue runs again before any resume, so messages held back while waiting
            // are processed.
            try { PhotonNetwork.IsMessageQueueRunning = true; } catch { }
            if (!resume) return;
            try
            {
                // Set around the call and cleared in finally, even on an exception, so
                // HoldLevelSync returns false for this one call only.
                _resumingSync = true;
                // LoadLevelIfSynced is looked up by reflection, and the call is skipped if the
                // method is not found.
                AccessTools.Method(typeof(PhotonNetwork), "LoadLevelIfSynced")?.Invoke(null, null);
                Plugin.Log.LogInfo("[Forge/Join] Tor 3: Karte da, Szenensync läuft weiter.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] LoadLevelIfSynced erneut: " + e.Message); }
            finally { _resumingSync = false; }
        }

        /// <summary>Sicherheitsnetz: Start des echten Aufbaus ohne Karte auf diesem Spiel verhindern.</summary>
        internal static bool BlockFlightWithoutMap(string sceneName)
        {
            // Last check when a scene load starts. true tells the caller to block the load; any
            // exception gives false and lets it go on.
            try
            {
                // The master client and offline play are never blocked, and any scene other than
                // "WilIsland" passes.
                if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) return false;
                if (sceneName != "WilIsland") return false;
                RoomSnapshot room = SessionState.Room;
                if (room == null || !room.HasMap || MapStore.Has(room.Cid)) return false;

                Plugin.Log.LogWarning("[Forge/Join] Abflug ohne Karte '" + room.MapId + "' (cid " + room.Cid.Substring(0, 12)
                                      + ") – Raum wird verlassen, kein halber Aufbau.");
                // Stops a running room download because the room is being left.
                if (_roomJob != null && _roomJob.State < JobState.Done) MapDownloader.Cancel(_roomJob);
                // Problem starts a new generation, so the HoldLevelSync callback for the old one
                // ignores its result.
                Problem("noflight", "Der Host ist abgeflogen, bevor die Karte ‚" + room.Title + "‘ bei dir fertig war. Du wurdest zum Titel gebracht.",
                                    "The host departed before the map '" + room.Title + "' was ready on your side. You were sent back to the title screen.");
                LeaveRoomToTitle();
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Join] Sicherheitsnetz: " + e.Message);
                return false;
            }
        }

        // ----- Raumcode –→ Vanilla-Beitritt -------------------------

        private static void JoinRoomCode(int gen, string code, string region, bool confirmed)
        {
            // Stale call after Cancel or a newer attempt.
            if (gen != _gen) return;
            // Region fallback from the code's first character.
            if (string.IsNullOrEmpty(region)) region = RegionOf(code);

            bool inRoom;
            // An exception while reading the room state counts as not in a room.
            try { inRoom = PhotonNetwork.InRoom; } catch { inRoom = false; }

            // Nicht im Raum und von der Code-Seite gekommen: über deren JoinRoom-Methode beitreten.
            if (!inRoom && _codePage != null)
            {
                // Lets this code through the gate for BypassSeconds while the page's JoinRoom
                // runs.
                _bypassCode = code;
                _bypassUntil = Time.realtimeSinceStartup + BypassSeconds;
                SetStep(JoinStage.Connecting, "Raum " + code + " beitreten …", "Joining room " + code + " …");
                MainMenuJoinRoomPage page = _codePage;
                // The join runs in the PmfAppVersion.Ensure callback, which checks the generation
                // again because the user may cancel while it waits.
                PmfAppVersion.Ensure(true, "Workshop-Beitritt (Code-Seite)", () =>
                {
                    if (gen != _gen) return;
                    try
                    {
                        // The page's JoinRoom(string) is called by reflection. Any failure,
                        // including a missing method, is only logged.
                        AccessTools.Method(typeof(MainMenuJoinRoomPage), "JoinRoom", new[] { typeof(string) })
                                   .Invoke(page, new object[] { code });
                        Plugin.Log.LogInfo("[Forge/Join] Beitritt über die Code-Seite: " + code + ".");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Code-Seite nicht nutzbar: " + e.Message); }
                });
                return;
            }

            // Already in a room: ask first. Yes calls this method again with confirmed = true.
            if (inRoom && !confirmed)
            {
                Ask("Du verlässt deinen aktuellen Raum bzw. Flughafen. Weiter?",
                    "You will leave your current room / airport. Continue?",
                    () => JoinRoomCode(gen, code, region, true));
                return;
            }

            // Both paths below start their join through GameHandler.Instance.
            if (GameHandler.Instance == null)
            {
                Fail("nogame", "Spiel noch nicht bereit – bitte gleich erneut versuchen.", "Game not ready yet – please try again shortly.");
                return;
            }
            if (inRoom)
            {
                SetStep(JoinStage.Leaving, "Aktuellen Raum verlassen …", "Leaving current room …");
                Plugin.Log.LogInfo("[Forge/Join] Verlasse den Raum, danach Beitritt zu " + code + " (" + region + ").");
                // Disconnect, then start the invite join in the same call. WaitTitleThenConnecting
                // switches the display once the title scene is active.
                try { NetworkConnector.Disconnect(); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Verlassen: " + e.Message); }
                Run(WaitTitleThenConnecting(gen, code));
                GameHandler.Instance.StartCoroutine(GameHandler.Instance.JoinRoomViaInvite(region, code));
            }
            else
            {
                SetStep(JoinStage.Connecting, "Raum " + code + " beitreten …", "Joining room " + code + " …");
                Run(WaitTitleThenConnecting(gen, code));
                // Not in a room: make sure of the app version, then join through the invite
                // coroutine.
                PmfAppVersion.Ensure(true, "Workshop-Beitritt", () =>
                {
                    if (gen != _gen) return;
                    GameHandler.Instance.StartCoroutine(GameHandler.Instance.JoinRoomViaInvite(region, code));
                });
            }
        }

        /// <summary>Nach dem Verlassen auf den Titel warten und dann das Verbinden anzeigen.</summary>
        private static IEnumerator WaitTitleThenConnecting(int gen, string code)
        {
            // Waits up to 120 s for the "Title" scene, ending early if the generation changes.
            float until = Time.realtimeSinceStartup + 120f;
            while (gen == _gen && SceneManager.GetActiveScene().name != "Title" && Time.realtimeSinceStartup < until)
                yield return null;
            // Only Leaving moves on to Connecting. If JoinedRoom or a failure has already changed
            // the stage, it is left alone.
            if (gen == _gen && _stage == JoinStage.Leaving)
                SetStep(JoinStage.Connecting, "Raum " + code + " beitreten …", "Joining room " + code + " …");
        }

        // ----- Steam-Lobby ------------------------------------------

        private static void JoinSteam(int gen, ulong lobbyId)
        {
            if (gen != _gen) return;
            // The bypass is set before TryJoinLobby, so the gate lets this lobby through.
            _bypassSteam = lobbyId;
            _bypassUntil = Time.realtimeSinceStartup + BypassSeconds;
            SetStep(JoinStage.Connecting, "Steam-Lobby beitreten …", "Joining Steam lobby …");
            try
            {
                // A join error that throws here becomes a "steam" failure with the exception
                // message.
                GameHandler.GetService<SteamLobbyHandler>().TryJoinLobby(new CSteamID(lobbyId));
                Plugin.Log.LogInfo("[Forge/Join] Karte bereit – trete der Steam-Lobby " + lobbyId + " bei.");
            }
            catch (Exception e)
            {
                Fail("steam", "Steam-Beitritt fehlgeschlagen: " + e.Message, "Steam join failed: " + e.Message);
            }
        }

        /// <summary>Raum verlassen und im Vanilla nach Titel landen.</summary>
        private static void LeaveRoomToTitle()
        {
            // EnteringRoom is cleared before the disconnect, and each step has its own try.
            try { NetworkingUtilities.EnteringRoom = false; } catch { }
            try { NetworkConnector.Disconnect(); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Raum verlassen: " + e.Message); }
        }

        // ----- Abläufe ---------------------------------------------

        private static IEnumerator BrowserRoutine(int gen, LobbyInfo lobby, string joinCode)
        {
            // Runs the registry join for a browser row, maps its errors to failures, and then
            // downloads the map and joins by room code.
            string room = null, region = null;
            MapRef map = null;
            ApiError err = null;
            // The callbacks fill the locals; room, region and map may all stay null.
            yield return LobbyRegistry.Join(lobby.LobbyId, joinCode,
                (r, rg, m) => { room = r; region = rg; map = m; },
                e => { err = e; });
            // Stale after the registry wait.
            if (gen != _gen) yield break;
            // Fails on any error, and also when the registry returns no room code.
            if (err != null || string.IsNullOrEmpty(room))
            {
                if (err != null && err.Code == "lobby_banned")
                {
                    string de, en;
                    // A negative BannedUntil is clamped to 0 before the ban text is built.
                    LobbyBans.BanText(Math.Max(0, err.BannedUntil), err.BanReason, lobby.HostName, out de, out en);
                    Fail("banned", de, en);
                }
                else if (err != null && err.Status == 403)
                    Fail("code", "Diese Lobby ist privat – gib den Beitrittscode ein.", "This lobby is private – enter the join code.");
                else FailApi(err, "Lobby-Beitritt abgelehnt", "Lobby join refused");
                yield break;
            }
            // Room codes are kept upper case, matching GateCode's normalisation.
            room = room.ToUpperInvariant();
            _pending.RoomCode = room;
            // Registry region first, else derived from the code; registry map first, else the
            // row's map.
            _pending.Region = region ?? RegionOf(room);
            _pending.Map = map ?? lobby.Map;
            // _pending?.Region is read when the join runs; if Cancel has cleared _pending by then,
            // the generation check in JoinRoomCode stops the join anyway.
            yield return EnsureThenJoin(gen, _pending.Map, () => JoinRoomCode(gen, room, _pending?.Region, false));
        }

        /// <summary>
        /// Looks the code up in the registry. Without a hit it falls back to the plain code join;
        /// with one it checks compatibility, asks for lobby access, and downloads the map before
        /// joining.
        /// </summary>
        private static IEnumerator CodeRoutine(int gen, string code)
        {
            LobbyInfo info = null;
            ApiError err = null;
            yield return LobbyRegistry.ByCode(code, i => info = i, e => err = e);
            if (gen != _gen) yield break;

            // No registry hit, whether from an empty answer, offline server or HTTP error: join as
            // a plain room code without a map check.
            if (info == null)
            {
                Plugin.Log.LogInfo("[Forge/Join] Code " + code + ": kein Registry-Treffer ("
                                   + (err == null ? "leer" : (err.Offline ? "Server offline" : "HTTP " + err.Status)) + ") – Vanilla-Beitritt.");
                JoinRoomCode(gen, code, _pending?.Region, false);
                yield break;
            }
            // Incompatible lobbies fail without any join attempt.
            if (!info.Compatible)
            {
                Fail("incompatible", "Lobby ‚" + info.Name + "‘ ist nicht kompatibel (andere Spiel- oder Peak-Workshop-Version).",
                                     "Lobby '" + info.Name + "' is not compatible (different game or Peak Workshop version).");
                yield break;
            }
            MapRef map = info.Map;
            // Lobby known but there is no map to fetch (null, a cid not 64 characters long, or
            // already stored). The registry join only obtains access and the region, and any error
            // other than a ban is logged and the join goes ahead.
            if (!string.IsNullOrEmpty(info.LobbyId) && (map == null || map.Cid.Length != 64 || MapStore.Has(map.Cid)))
            {
                SetStep(JoinStage.Resolving, "Lobby-Freigabe holen …", "Requesting lobby access …");
                ApiError berr = null;
                // Only the region is used from the answer; the returned room and map are ignored.
                yield return LobbyRegistry.Join(info.LobbyId, code, (r, rg, m) => { if (!string.IsNullOrEmpty(rg) && _pending != null) _pending.Region = rg; }, e => berr = e);
                if (gen != _gen) yield break;
                if (berr != null && berr.Code == "lobby_banned")
                {
                    string de, en;
                    LobbyBans.BanText(Math.Max(0, berr.BannedUntil), berr.BanReason, info.HostName, out de, out en);
                    Fail("banned", de, en);
                    yield break;
                }
                if (berr != null)
                    Plugin.Log.LogWarning("[Forge/Join] Lobby-Freigabe fehlgeschlagen (" + berr.Status + " " + berr.Code + ") – Beitritt trotzdem.");
            }
            else if (!string.IsNullOrEmpty(info.LobbyId) && map != null && map.Cid.Length == 64 && !MapStore.Has(map.Cid))
            {
                SetStep(JoinStage.Resolving, "Lobby-Freigabe holen …", "Requesting lobby access …");
                MapRef joined = null;
                string region = null;
                ApiError jerr = null;
                yield return LobbyRegistry.Join(info.LobbyId, code,
                    (r, rg, m) => { joined = m; region = rg; },
                    e => { jerr = e; });
                if (gen != _gen) yield break;
                if (joined != null) map = joined;
                if (!string.IsNullOrEmpty(region) && _pending != null) _pending.Region = region;
                if (jerr != null && jerr.Code == "lobby_banned")
                {
                    string de, en;
                    LobbyBans.BanText(Math.Max(0, jerr.BannedUntil), jerr.BanReason, info.HostName, out de, out en);
                    Fail("banned", de, en);
                    yield break;
                }
                if (jerr != null)
                    Plugin.Log.LogWarning("[Forge/Join] Lobby-Freigabe fehlgeschlagen (" + jerr.Status + " " + jerr.Code + ") – versuche die Karte direkt.");
            }
            // Pending join updated before the download, so the overlay and MapResolver.PendingCid
            // see the final map.
            if (_pending != null) { _pending.LobbyId = info.LobbyId ?? ""; _pending.Map = map; }
            yield return EnsureThenJoin(gen, map, () => JoinRoomCode(gen, code, _pending?.Region, false));
        }

        /// <summary>Die Lobbykarte vorhalten und danach fortfahren.</summary>
        private static IEnumerator EnsureThenJoin(int gen, MapRef map, Action join)
        {
            // Stale before anything starts.
            if (gen != _gen) yield break;
            // Expedition: sie entsteht im Raum, es gibt nichts zu laden.
            if (map != null && map.IsExpedition && !MapStore.Has(map.Cid))
            {
                Plugin.Log.LogInfo("[Forge/Join] Expedition '" + map.Title + "' (" + map.Stages + " Etappen, cid " + Short(map.Cid) + ") – kein Download, sie entsteht im Raum.");
                join();
                yield break;
            }
            // Downloads only for a 64-character cid that is not stored. A null map or any other
            // cid goes straight to the join.
            if (map != null && map.Cid != null && map.Cid.Length == 64 && !MapStore.Has(map.Cid))
            {
                // Without both a package and a map id there is nothing to download from.
                if (string.IsNullOrEmpty(map.Pkg) && string.IsNullOrEmpty(map.Id))
                {
                    Fail("nopkg", "Der Host hat die Karte ‚" + map.Title + "‘ nicht bereitgestellt – ohne sie ist kein Beitritt möglich.",
                                  "The host did not provide the map '" + map.Title + "' – you can't join without it.");
                    yield break;
                }
                SetStep(JoinStage.Downloading, "Karte ‚" + Name(map) + "‘ laden", "Loading map '" + Name(map) + "'");
                Plugin.Log.LogInfo("[Forge/Join] Karte '" + map.Id + "' Rev " + map.Rev + " (cid " + Short(map.Cid) + ") fehlt – Download startet.");
                // _download is assigned even when null, so the overlay drops the previous job.
                DownloadJob job = MapDownloader.Ensure(map, null);
                _download = job;
                if (job == null)
                {
                    Fail("download", "Download konnte nicht starten (Online-Workshop aus oder nicht erreichbar).",
                                    "Download could not start (online workshop off or unreachable).");
                    yield break;
                }
                while (job.State < JobState.Done)
                {
                    // A newer generation cancels the download and ends the routine.
                    if (gen != _gen) { MapDownloader.Cancel(job); yield break; }
                    yield return null;
                }
                if (gen != _gen) yield break;
                // A cancelled job ends in Canceled without error text.
                if (job.State == JobState.Canceled) { SetStage(JoinStage.Canceled); yield break; }
                if (job.State != JobState.Done)
                {
                    Fail("download", "Karte konnte nicht geladen werden. " + JobReasonDe(job), "Could not load the map. " + JobReasonEn(job));
                    yield break;
                }
                // The job finished, but even after a reindex the store lacks the lobby's cid: the
                // downloaded content does not match.
                if (!MapStore.Has(map.Cid) && !ReindexHas(map))
                {
                    Fail("cid", "Die geladene Karte passt nicht zur Lobby (Kennung weicht ab). Der Host hat sie vermutlich geändert – bitte erneut versuchen.",
                                "The downloaded map does not match the lobby (identity differs). The host probably changed it – please retry.");
                    yield break;
                }
                Plugin.Log.LogInfo("[Forge/Join] Karte bereit: " + job.InstalledDir);
            }
            // Reached for a stored map, a null map, a cid that is not 64 characters, or a finished
            // download; the join actions check the generation themselves.
            join();
        }

        // ----- Start: Ereignisse anbinden --------------------------

        [PmfBoot(40)]
        internal static void Boot(BootContext ctx)
        {
            // Karte des laufenden Beitritts für den MapResolver.
            MapResolver.PendingCid = () =>
                (_pending != null && _stage != JoinStage.Failed && _stage != JoinStage.Canceled)
                    ? _pending.Map?.Cid : null;

            // Karteneigenschaften des Raums geändert: Raumkarte prüfen.
            SessionState.RoomChanged += props =>
            {
                // Errors in the handler are logged so the event source is not disturbed.
                try
                {
                    // Only changes to "pmf.cid", "pmf.pkg" or "pmf.grant" trigger a map check.
                    if (props != null && (props.ContainsKey("pmf.cid") || props.ContainsKey("pmf.pkg") || props.ContainsKey("pmf.grant")))
                        EnsureRoomMap();
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] RoomChanged: " + e.Message); }
            };

            // Im Raum angekommen.
            SessionState.JoinedRoom += () =>
            {
                // Only an attempt of this class in Connecting or Leaving moves to InRoom. Other
                // joins still get the map check below.
                if (_pending != null && (_stage == JoinStage.Connecting || _stage == JoinStage.Leaving))
                {
                    SetStep(JoinStage.InRoom, "Im Raum – warte auf den Host", "In the room – waiting for the host");
                    _progress?.Finish();
                    Plugin.Log.LogInfo("[Forge/Join] Raum betreten (" + _pending.Source + ").");
                    // Das Workshop-Fenster hat nach dem Beitritt am Flughafen nichts mehr zu suchen.
                    try { if (WorkshopPanel.IsOpen) WorkshopPanel.Instance.Close(); }
                    catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Workshop-Fenster schließen: " + e.Message); }
                }
                // Raumkarte bei Bedarf nachladen.
                EnsureRoomMap();
            };
            // Raum verlassen: Raum-Download abbrechen und Zustand zurücksetzen.
            SessionState.LeftRoom += () =>
            {
                // Cancels the room download and clears all grant and retry bookkeeping, so the
                // next room starts clean.
                if (_roomJob != null && _roomJob.State < JobState.Done) MapDownloader.Cancel(_roomJob);
                _roomJob = null;
                _roomJobCid = "";
                _grantWaitCid = "";
                _grantWaitedCid = "";
                _grantRetryCount = 0;
                // Turns the message queue back on without loading a level.
                ReleaseSync(false);
                // Beitritt abgeschlossen: für den nächsten Beitritt freigeben.
                if (_stage == JoinStage.InRoom)
                {
                    // Raising the generation makes leftover callbacks of the finished join ignore
                    // their results. Failed or Canceled stages stay visible.
                    _gen++;
                    _pending = null;
                    _confirm = null;
                    _retry = null;
                    _download = null;
                    SetStage(JoinStage.Idle);
                    Plugin.Log.LogInfo("[Forge/Join] Raum verlassen – Beitritt abgeschlossen, neuer Beitritt möglich.");
                }
            };
            // Tor 2: Photon lehnt den Beitritt am Ziel ab.
            SessionState.JoinFailed += (code, message) =>
            {
                // Ignores failures that do not belong to an attempt of this class in Connecting or
                // Leaving.
                if (_pending == null) return;
                if (_stage != JoinStage.Connecting && _stage != JoinStage.Leaving) return;
                // Refreshes the browser list after a rejection; errors are swallowed.
                try { LobbyBrowser.Refresh(true); } catch { }
                switch (code)
                {
                    case ErrJoinClosedByHost:
                        Fail("closed", "Die Runde hat schon begonnen – der Host hat den Raum für Neue geschlossen. Beitritt erst wieder, wenn die Lobby am Flughafen wartet.",
                                       "The round has already started – the host closed the room to newcomers. You can join once the lobby is back at the airport.");
                        break;
                    case ErrJoinGameFull:
                        Fail("full", "Die Lobby ist voll.", "The lobby is full.");
                        break;
                    case ErrJoinNoSuchGame:
                        // Tells the registry that the lobby is gone, but only when its id is
                        // known.
                        if (!string.IsNullOrEmpty(_pending.LobbyId))
                            OnlineRunner.Run(LobbyRegistry.ReportGone(_pending.LobbyId));
                        Fail("gone", "Diese Lobby gibt es nicht mehr – der Host hat sie verlassen.", "This lobby no longer exists – the host has left.");
                        break;
                    // Example: code 32000 with message "x" becomes error code "photon32000".
                    default:
                        Fail("photon" + code, "Photon hat den Beitritt abgelehnt (Code " + code + ": " + message + ").",
                                              "Photon refused the join (code " + code + ": " + message + ").");
                        break;
                }
            };

            // Anzeige des Beitritts.
            GameObject host = ctx != null && ctx.Host != null ? ctx.Host
                              : (Plugin.Instance != null ? Plugin.Instance.gameObject : null);
            // The overlay is attached to the boot host, or to the plugin's object when the context
            // has none.
            if (host != null) LobbyOverlay.Attach(host);
            Plugin.Trace("[Forge/Join] Beitritts-Tore bereit.");
        }

        // ----- Hilfen ----------------------------------------------

        private static int Begin(string source, Action retry)
        {
            // A new generation invalidates the old attempt. The question, retry action, errors and
            // download are reset, and a fresh progress object is created.
            _gen++;
            _confirm = null;
            _retry = retry;
            _errDe = _errEn = _errCode = "";
            _download = null;
            _progress = new TransferProgress(TransferKind.Join);
            // Callers pass this number to their coroutines and callbacks.
            return _gen;
        }

        private static void Ask(string de, string en, Action yes)
        {
            // The overlay shows the question while _confirm is set.
            _askDe = de; _askEn = en; _confirm = yes;
        }

        private static void SetStage(JoinStage s)
        {
            _stage = s;
            // Lets the overlay time the current stage through StageSince.
            _stageSince = Time.realtimeSinceStartup;
        }

        private static void SetStep(JoinStage s, string de, string en)
        {
            // The stage is set before the overlay is shown, so it opens on the new stage.
            SetStage(s);
            // Beim Verbinden das Workshop-Fenster schließen und das Overlay zeigen.
            if (s == JoinStage.Connecting || s == JoinStage.Leaving)
            {
                // Close and Show share one try, so a Close that throws also skips Show.
                try { if (WorkshopPanel.IsOpen) WorkshopPanel.Instance.Close(); LobbyOverlay.Show(); }
                catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Workshop-Fenster schließen: " + e.Message); }
            }
            // Null only before the first Begin.
            _progress?.SetStep(de, en);
            Plugin.Log.LogInfo("[Forge/Join] " + de);
        }

        private static void Fail(string code, string de, string en)
        {
            // Null arguments become "", so Error and the code checks never see null.
            _errCode = code ?? ""; _errDe = de ?? ""; _errEn = en ?? "";
            _progress?.Fail(_errCode, _errDe, _errEn);
            // EnteringRoom is cleared only when not in a room, so a failure during Tor 3 does not
            // touch it.
            try { if (!PhotonNetwork.InRoom) NetworkingUtilities.EnteringRoom = false; } catch { }
            SetStage(JoinStage.Failed);
            Plugin.Log.LogWarning("[Forge/Join] Fehler (" + _errCode + "): " + _errDe);
        }

        /// <summary>
        /// null gives "api", offline gives "offline", otherwise the code is e.Code or "http" +
        /// Status. Example: Status 500 with an empty Code gives "http500".
        /// </summary>
        private static void FailApi(ApiError e, string de, string en)
        {
            if (e == null) { Fail("api", de + ".", en + "."); return; }
            if (e.Offline) { Fail("offline", de + ": Server nicht erreichbar – Internet prüfen oder später erneut versuchen.", en + ": server unreachable – check your connection or retry later."); return; }
            string body = PmfApi.Text(e);
            // Fallback text from status, code and message, trimmed; e.g. "HTTP 500  " + "" + " "
            // becomes "HTTP 500".
            if (string.IsNullOrEmpty(body)) body = ("HTTP " + e.Status + " " + e.Code + " " + e.Message).Trim();
            Fail(string.IsNullOrEmpty(e.Code) ? "http" + e.Status : e.Code, de + ": " + body, en + ": " + body);
        }

        private static string JobReasonDe(DownloadJob job)
        {
            // Prefers the progress object's German error, then job.Error, then ""; a null job
            // gives "".
            return job == null ? "" : (job.Progress != null && !string.IsNullOrEmpty(job.Progress.ErrorDe) ? job.Progress.ErrorDe : job.Error ?? "");
        }

        private static string JobReasonEn(DownloadJob job)
        {
            // Same order as JobReasonDe, using the English text.
            return job == null ? "" : (job.Progress != null && !string.IsNullOrEmpty(job.Progress.ErrorEn) ? job.Progress.ErrorEn : job.Error ?? "");
        }

        private static bool ReindexHas(MapRef map)
        {
            // Reindex errors are logged and the cid check still runs; a null map passes null and
            // returns false.
            try { MapStore.Reindex(map != null ? map.Id : null); }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Join] Reindex: " + e.Message); }
            return map != null && MapStore.Has(map.Cid);
        }

        private static MapRef RefFromData(Func<string, string> get)
        {
            // A missing key, a null value or a throwing getter all yield "".
            string S(string k) { try { return get(k) ?? ""; } catch { return ""; } }
            // Unparsable numbers leave rev and size at 0.
            int rev; int.TryParse(S("pmf.rev"), out rev);
            long size; long.TryParse(S("pmf.size"), out size);
            return new MapRef
            {
                Id = S("pmf.map"), Title = S("pmf.title"), Cid = S("pmf.cid"),
                Pkg = S("pmf.pkg"), Rev = rev, Size = size, Grant = S("pmf.grant"),
            };
        }

        /// <summary>Region eines Raumcodes über die CodeToRegion-Hilfe des Spiels.</summary>
        private static string RegionOf(string code)
        {
            try
            {
                // Type and method are looked up by name; the first character of the code is passed
                // upper-cased, so "ab12" passes 'A'. Any failure or non-string result gives "".
                var u = AccessTools.TypeByName("Portningsbolaget.Photon.Utilities");
                var m = AccessTools.Method(u, "CodeToRegion");
                return (m != null && !string.IsNullOrEmpty(code)
                        ? m.Invoke(null, new object[] { code.ToUpperInvariant()[0] }) as string : "") ?? "";
            }
            catch { return ""; }
        }

        private static string Name(MapRef m)
        {
            // Title if set, otherwise Id; "?" for a null map.
            return m == null ? "?" : (string.IsNullOrEmpty(m.Title) ? m.Id : m.Title);
        }

        private static string Short(string sha)
        {
            // At most the first 12 characters; null gives "".
            return sha == null ? "" : (sha.Length > 12 ? sha.Substring(0, 12) : sha);
        }

        internal static string Mb(long bytes)
        {
            // Divides by 1048576 bytes per MB. Below 10 MB (10 << 20 bytes) one decimal is shown:
            // 5242880 gives "5.0 MB", 15728640 gives "15 MB".
            double mb = bytes / 1048576.0;
            return mb.ToString(bytes < 10L << 20 ? "0.0" : "0") + " MB";
        }

        private static void Run(IEnumerator routine)
        {
            // OnlineRunner is tried first, then the overlay. With neither, the attempt fails with
            // "runner" and the routine never starts.
            MonoBehaviour owner = OnlineRunner.Instance;
            if (owner == null) owner = LobbyOverlay.Instance;
            if (owner == null) { Plugin.Log.LogWarning("[Forge/Join] Kein Coroutine-Träger – Beitritt nicht möglich."); Fail("runner", "Interner Fehler: kein Ablaufträger.", "Internal error: no runner."); return; }
            owner.StartCoroutine(routine);
        }
    }
}
