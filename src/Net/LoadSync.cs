/*
 * Holds back the start of a multiplayer run until every awaited modded player has built the
 * island, then publishes one shared start time. Each machine tracks the current run from the room
 * state. It publishes its own build percentage as a player property. The master turns the player
 * list and its own per-actor timestamps into Peer records. It releases the run once nobody is
 * awaited, a rule says not to wait, or a time limit runs out. Tick drives this repeatedly, and the
 * room, player and scene events reset or resync the shared static state. BeginRun and ResetAll
 * clear the per-run maps and flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Expedition;
using Photon.Pun;
using Photon.Realtime;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    // Gemeinsamer Start: Der Host hält nach dem Abflug den Start zurück, bis alle abgewarteten Mitspieler
    // die Insel gebaut haben (pmf.state Loading -> Running, pmf.t0 als gemeinsamer Start).
    // Abgewartet werden nur Mitspieler mit Mod; Schonfrist, Wartefrist und MaxHoldSeconds deckeln das Warten.
    internal static class LoadSync
    {
        /// <summary>
        /// Serves two purposes: the window a modded player gets to report in after the host's own
        /// build finishes, and the minimum gap between two error warnings in ReportError.
        /// </summary>
        internal const float GraceSeconds = 10f;
        /// <summary>
        /// Used when the config entry is absent. TimeoutSec clamps it to 0..3600, and 0 switches
        /// waiting off entirely through NoWaitReason.
        /// </summary>
        internal const int DefaultWaitTimeoutSec = 120;
        /// <summary>
        /// Used when the config entry is absent. MaxHoldSec clamps it to 30..7200 seconds.
        /// </summary>
        internal const int DefaultMaxHoldSeconds = 600;
        private const float SendSeconds = 0.5f;       // höchstens 2 Einzelmeldungen/s fürs Laden
        /// <summary>
        /// Minimum gap between two attempts to resend a release that Photon did not accept.
        /// </summary>
        private const float RetrySeconds = 1f;
        /// <summary>
        /// The overlay is pushed again after this long even when its content signature has not
        /// changed.
        /// </summary>
        private const float OverlayRefreshSeconds = 1f;
        /// <summary>
        /// Remember drops the oldest entries beyond this count.
        /// </summary>
        private const int HistoryMax = 8;
        internal const string AirportScene = "Airport";
        /// <summary>
        /// Reason codes stored in ReleaseInfo.Why and turned into sentences by WhyText. WhyBridge
        /// is also accepted as a prefix followed by a colon and free text.
        /// </summary>
        internal const string WhyAll = "alle";
        internal const string WhyAlone = "allein";
        internal const string WhySolo = "solo";
        internal const string WhyOff = "aus";
        internal const string WhyMap = "karte";
        internal const string WhyTimeout = "zeit";
        internal const string WhyStuck = "haengt";
        internal const string WhyBridge = "bruecke";

        /// <summary>
        /// Shared empty result, so Rows returns without allocating when there is nothing to show or
        /// an error occurred.
        /// </summary>
        private static readonly (string, string, float)[] NoRows = Array.Empty<(string, string, float)>();
        /// <summary>
        /// Boxed byte values 0..100 indexed by percent, built once. Publishing progress then reuses
        /// the same objects instead of boxing a new byte on every call.
        /// </summary>
        private static readonly object[] Percent = BoxPercent();
        private static object[] BoxPercent()
        {
            var p = new object[101];
            for (int i = 0; i <= 100; i++) p[i] = (byte)i;
            return p;
        }

        /// <summary>
        /// Stops Boot from subscribing the event handlers a second time.
        /// </summary>
        private static bool _booted;
        /// <summary>
        /// Run number currently tracked; 0 means none. Only BeginRun and ResetAll change it.
        /// </summary>
        private static int _run;
        /// <summary>
        /// Realtime when BeginRun started this run. It is the fallback "seen" time in the grace
        /// calculation and the base of the logged time-to-build.
        /// </summary>
        private static float _runSince = -1f;
        /// <summary>
        /// Realtime when the local build was first found complete for this run, or -1. The wait
        /// timeout counts from here.
        /// </summary>
        private static float _ownDoneAt = -1f;
        /// <summary>
        /// Actor number to the time of that player's first pmf.load or built update in this run.
        /// Presence of a key makes a peer Heard.
        /// </summary>
        private static readonly Dictionary<int, float> _heardAt = new Dictionary<int, float>();
        /// <summary>
        /// Actor number to the time the player was present at run start or entered the room. A
        /// peer's grace counts from the later of this and _ownDoneAt.
        /// </summary>
        private static readonly Dictionary<int, float> _seenAt = new Dictionary<int, float>();
        /// <summary>
        /// Actor number to the first time that remote player was seen built. It makes the
        /// "finished" log line appear once per player and feeds BuiltAgo.
        /// </summary>
        private static readonly Dictionary<int, float> _builtAt = new Dictionary<int, float>();
        /// <summary>
        /// Actors already warned about as silent. Each warning appears once, and a "responds after
        /// all" line follows if they reappear.
        /// </summary>
        private static readonly HashSet<int> _dropped = new HashSet<int>();
        /// <summary>
        /// Run number the master has released. Equality with the room's run is the "already
        /// released" test used throughout; BeginRun does not reset it.
        /// </summary>
        private static int _releasedRun;
        /// <summary>
        /// Whether the last SetRoom for the release succeeded. While false and the run is released,
        /// HostTickCore retries.
        /// </summary>
        private static bool _releaseSent;
        private static double _releaseT0;
        /// <summary>
        /// Starts far in the past so the first retry check in HostTickCore always passes.
        /// </summary>
        private static float _releaseTriedAt = -100f;
        /// <summary>
        /// Makes a failed send warn only once until it finally goes out.
        /// </summary>
        private static bool _releaseWarned;
        /// <summary>
        /// The "waiting for N players" line is logged once per run.
        /// </summary>
        private static bool _waitLogged;
        /// <summary>
        /// Run for which the final 100 % was flushed immediately. Later 100 % writes in that run
        /// only go through the throttle.
        /// </summary>
        private static int _doneFlushedRun;
        /// <summary>
        /// Realtime when WaitingForPlayers was switched on, or -1 while it is off. It feeds the
        /// MaxHold check and Status.HoldSec.
        /// </summary>
        private static float _holdSince = -1f;
        /// <summary>
        /// Most recent release record. It may belong to another room or run, so readers compare Run
        /// and Room.
        /// </summary>
        private static LoadSync.ReleaseInfo _last;
        private static readonly List<LoadSync.ReleaseInfo> _history = new List<LoadSync.ReleaseInfo>();
        /// <summary>
        /// True while Application.runInBackground was forced on by Guard.
        /// </summary>
        private static bool _ribForced;
        /// <summary>
        /// The runInBackground value seen before forcing, which RestoreRib writes back.
        /// </summary>
        private static bool _ribBefore;
        /// <summary>
        /// The overlay fields cache what was last pushed, so PushOverlay can skip identical
        /// updates.
        /// </summary>
        private static bool _overlayShown;
        private static string _overlaySig;
        private static float _overlayAt = -100f;
        /// <summary>
        /// The frame-timing fields cover one stretch of ForgeLoad.Busy: call count, start, last
        /// call, end and longest gap between calls.
        /// </summary>
        private static bool _measBusy;
        private static int _frames;
        private static float _measStart = -1f;
        private static float _measLast;
        private static float _measEnd = -1f;
        private static float _longestGap;
        /// <summary>
        /// EffectiveRoom caches its result per Time.frameCount. Setting _roomFrame to -1 forces a
        /// fresh read, which handlers do after room or scene changes.
        /// </summary>
        private static RoomSnapshot _roomCache;
        private static int _roomFrame = -1;
        /// <summary>
        /// Cached active scene name, updated by the scene events. Null means it must be read again.
        /// </summary>
        private static string _sceneName;
        /// <summary>
        /// Realtime of the last warning-level error report, used to throttle ReportError.
        /// </summary>
        private static float _errorAt = -100f;

        /// <summary>
        /// Subscribes to session, build and scene events once and ensures a LoadSyncTicker
        /// component exists. Without a boot host object it creates its own object that survives
        /// scene loads.
        /// </summary>
        [PmfBoot(0)]
        internal static void Boot(BootContext ctx)
        {
            if (_booted) return;
            _booted = true;

            SessionState.RoomChanged += OnRoomChanged;
            SessionState.PlayerChanged += OnPlayerChanged;
            SessionState.PlayerEntered += OnPlayerEntered;
            SessionState.PlayerLeft += OnPlayerLeft;
            SessionState.MasterSwitched += OnMasterSwitched;
            SessionState.JoinedRoom += OnJoinedRoom;
            SessionState.LeftRoom += OnLeftRoom;
            ForgeLoad.Finished += OnBuildFinished;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;

            GameObject host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                host = new GameObject("LorviNex_LoadSync");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            // Checking first avoids adding a second ticker when Boot runs against a host that
            // already has one.
            if (host.GetComponent<LoadSyncTicker>() == null) host.AddComponent<LoadSyncTicker>();
            Plugin.Trace(string.Format("[Forge/Load] Gemeinsamer Start bereit (Schonfrist {0:0} s, Vorgabe-Frist {1} s).", GraceSeconds, DefaultWaitTimeoutSec));
        }

        /// <summary>
        /// The release most recently stored by Remember.
        /// </summary>
        internal static LoadSync.ReleaseInfo LastRelease { get { return _last; } }
        internal static IReadOnlyList<LoadSync.ReleaseInfo> History { get { return _history; } }

        /// <summary>
        /// Public entry that never throws: any exception is reported and swallowed.
        /// </summary>
        internal static void PublishProgress()
        {
            try { PublishProgressCore(); }
            catch (Exception e) { ReportError("pmf.load melden", e); }
        }

        /// <summary>
        /// Same exception shield as PublishProgress, with the time taken once before the call.
        /// </summary>
        internal static void HostTick()
        {
            float now = Time.realtimeSinceStartup;
            try { HostTickCore(now); }
            catch (Exception e) { ReportError("Host-Takt", e); }
        }

        /// <summary>
        /// Runs when the airport scene loads, or for a new master already at the airport. Every
        /// machine first ends its local hold and hides the overlay. Only the master then clears the
        /// round-related room properties.
        /// </summary>
        internal static void OnAirport()
        {
            float now = Time.realtimeSinceStartup;
            try
            {
                EndLocal("Flughafen", now);

                if (!IsMaster()) return;									// Den Raum setzt nur der Host zurück
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
                ExitGames.Client.Photon.Hashtable props = room != null ? room.CustomProperties : null;
                // Rooms without a positive pmf.v are left untouched.
                if (props == null || PmfProps.Int(props, "pmf.v", 0) <= 0) return;

                // Only keys that actually need to change go into the set. Null values remove a key
                // from Photon custom properties, and an empty set means no network call at all.
                var set = new ExitGames.Client.Photon.Hashtable();
                if (PmfProps.Int(props, "pmf.state", 0) != 0)
                    set["pmf.state"] = (byte)0;
                // A room closed to newcomers at departure (late mode "closed") opens again here.
                if (SessionState.Room.LateMode == LateJoin.Closed) room.IsOpen = true;
                // pmf.win is written unless it is already present with the value -1.
                if (!PmfProps.Has(props, "pmf.win") || PmfProps.Int(props, "pmf.win", -1) != -1)
                    set["pmf.win"] = -1;
                if (PmfProps.Has(props, "pmf.why")) set["pmf.why"] = null;
                if (PmfProps.Has(props, "pmf.koth")) set["pmf.koth"] = null;
                if (PmfProps.Has(props, "pmf.score")) set["pmf.score"] = null;
                if (PmfProps.Has(props, "pmf.cap")) set["pmf.cap"] = null;
                if (PmfProps.Has(props, "pmf.race")) set["pmf.race"] = null;
                if (PmfProps.Has(props, "pmf.roles")) set["pmf.roles"] = null;
                if (PmfProps.Has(props, "pmf.objs")) set["pmf.objs"] = null;
                if (PmfProps.Has(props, "pmf.rnd")) set["pmf.rnd"] = null;
                if (PmfProps.Has(props, "pmf.money")) set["pmf.money"] = null;
                if (PmfProps.Has(props, "pmf.tac")) set["pmf.tac"] = null;
                if (PmfProps.Has(props, "pmf.disg")) set["pmf.disg"] = null;
                if (PmfProps.Has(props, "pmf.mobj")) set["pmf.mobj"] = null;
                if (PmfProps.Has(props, "pmf.ball")) set["pmf.ball"] = null;
                if (PmfProps.Has(props, "pmf.t0")) set["pmf.t0"] = null;
                if (PmfProps.Has(props, "pmf.cd")) set["pmf.cd"] = null;
                if (PmfProps.Has(props, "pmf.cdp")) set["pmf.cdp"] = null;
                if (set.Count == 0) return;

                // Invalidate the per-frame room cache so the next read sees the reset phase.
                _roomFrame = -1;
                if (SessionState.SetRoom(set, null, "zurück am Flughafen"))
                    Info(string.Format("Zurück am Flughafen: Phase „Flughafen“ gesetzt, Sieg/KotH/Startzeit zurückgesetzt (Lauf {0} bleibt – der nächste Abflug zählt hoch).",
                                       PmfProps.Int(props, "pmf.run", 0)));
            }
            catch (Exception e) { ReportError("Flughafen", e); }
        }

        /// <summary>
        /// Overlay rows for remote players only: display name, localized state and progress from 0
        /// to 1, or -1 when no bar should be shown. Returns the shared empty array outside an
        /// active session or on error.
        /// </summary>
        internal static IReadOnlyList<(string, string, float)> Rows()
        {
            try
            {
                RoomSnapshot room;
                if (!SessionActive(out room)) return NoRows;
                List<LoadSync.Peer> peers = Peers(Time.realtimeSinceStartup);
                var rows = new List<(string, string, float)>(peers.Count);
                foreach (LoadSync.Peer q in peers)
                {
                    if (!q.IsLocal) rows.Add((DisplayName(q), StateText(q), Progress01(q)));
                }
                return rows;
            }
            catch (Exception e) { ReportError("Spielerliste", e); return NoRows; }
        }

        /// <summary>
        /// Releases the current run on the master and returns whether a release was started, with a
        /// human-readable note. Every refusal also switches the hold off through SetWaiting. It
        /// returns true even when Photon did not send; HostTickCore then resends every RetrySeconds
        /// because _releasedRun already matches.
        /// </summary>
        internal static bool ReleaseCore(string why, out string note)
        {
            float now = Time.realtimeSinceStartup;
            // Empty or whitespace reasons are stored as a fixed placeholder, and other reasons are
            // trimmed.
            why = string.IsNullOrWhiteSpace(why) ? "ohne Angabe" : why.Trim();
            try
            {
                if (!InRoomSafe())
                {
                    SetWaiting(false, "kein Raum", now);
                    note = "nicht in einem Raum – nichts freizugeben";
                    return false;
                }
                if (!IsMaster())
                {
                    SetWaiting(false, "nicht Master", now);
                    note = "nur der Host (Photon-Master) gibt frei – dieser Rechner ist Client";
                    return false;
                }
                RoomSnapshot room = EffectiveRoom();
                if (room == null || !room.IsPmf)
                {
                    SetWaiting(false, "keine PMF-Sitzung", now);
                    note = "keine PMF-Sitzung (pmf.v fehlt im Raum)";
                    return false;
                }
                int run = room.Run;
                if (room.Phase != SessionPhase.Loading)
                {
                    SetWaiting(false, "Phase " + room.Phase.ToString(), now);
                    note = string.Format("Phase {0} (Lauf {1}) – nichts freizugeben", room.Phase, run);
                    return false;
                }
                // A run of 0 never counts as released here, because _releasedRun starts at 0 too.
                if (run > 0 && _releasedRun == run)
                {
                    SetWaiting(false, "schon freigegeben", now);
                    note = string.Format("Lauf {0} ist schon freigegeben", run) + (_releaseSent ? "" : " (Senden wird wiederholt)");
                    return false;
                }
                // Syncing before the release makes _run match, so BuildRelease and SendRelease
                // include the peer lists.
                SyncRun(room);
                // Setting _releasedRun before sending lets later ticks take the retry path even if
                // the send fails.
                _releasedRun = run;
                _releaseSent = false;
                _releaseWarned = false;
                LoadSync.ReleaseInfo info = BuildRelease(run, why, now);
                SetWaiting(false, "Freigabe – " + info.WhyText, now);
                RestoreRib();
                SendRelease(run, now);
                // Copied after SendRelease, since only the send knows whether it went out and
                // which t0 it used.
                info.Sent = _releaseSent;
                info.T0 = _releaseT0;
                Remember(info);
                LogRelease(info);
                note = _releaseSent
                    ? string.Format("Lauf {0} freigegeben ({1})", run, info.WhyText)
                    : string.Format("Lauf {0} freigegeben, aber Photon hat nicht gesendet – neuer Versuch jede Sekunde", run);
                return true;
            }
            catch (Exception e)
            {
                ReportError("Freigabe", e);
                note = e.GetType().Name + ": " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Assembles a diagnostic snapshot of local and room state without changing anything.
        /// BuildSec is measured against now while measuring, against _measEnd after it, and is 0
        /// when nothing was measured yet.
        /// </summary>
        internal static LoadSync.StatusInfo Status()
        {
            float now = Time.realtimeSinceStartup;
            var s = new LoadSync.StatusInfo
            {
                InRoom = InRoomSafe(),
                Master = IsMaster(),
                Offline = IsOffline(),
                InIsland = InIsland(),
                TrackedRun = _run,
                ConfigStartTogether = ConfigStartTogether,
                TimeoutSec = TimeoutSec,
                GraceSec = GraceSeconds,
                MaxHoldSec = MaxHoldSec,
                Frames = _frames,
                LongestFrameMs = _longestGap * 1000f,
                Measuring = _measBusy,
                BuildSec = _measStart < 0f ? 0f : ((_measBusy ? now : (_measEnd >= 0f ? _measEnd : now)) - _measStart)
            };
            // EffectiveRoom is null outside a room, so the room fields keep their defaults then.
            RoomSnapshot room = EffectiveRoom();
            if (room != null)
            {
                s.IsPmf = room.IsPmf;
                s.Phase = room.Phase;
                s.Run = room.Run;
                ExitGames.Client.Photon.Hashtable props = PhotonNetwork.CurrentRoom != null
                    ? PhotonNetwork.CurrentRoom.CustomProperties : null;
                s.HasT0 = PmfProps.Has(props, "pmf.t0");
                s.T0 = PmfProps.Double(props, "pmf.t0", 0.0);
            }
            // Offline rooms report the WhySolo code string as their role.
            s.Role = !s.InRoom ? "none" : s.Offline ? WhySolo : s.Master ? "host" : "client";
            s.Released = s.Run > 0 && _releasedRun == s.Run;
            s.ReleaseSent = s.Released && _releaseSent;
            s.OwnDone = _ownDoneAt >= 0f && s.Run == _run;
            s.OwnDoneAgo = s.OwnDone ? now - _ownDoneAt : -1f;
            PeakMap map = RuntimeGenerator.ActiveMap;
            s.MapKnown = map != null;
            s.MapStartTogether = map != null ? map.StartTogether : (bool?)null;
            // Defaults to true when no map or no base is known.
            s.MapBaseStartTogether = map != null && map.Base != null ? map.Base.StartTogether : true;
            if (s.InRoom && s.Master)
            {
                string why;
                s.NoWait = NoWaitReason(out why);
                s.NoWaitText = why;
            }
            if (s.OwnDone && s.Master)
            {
                // After a release of this run in this room, report the wait stored at release
                // time. Otherwise report the wait so far. Example: TimeoutSec 120 and own build
                // done 30 s ago gives WaitedSec 30 and RemainingSec 90.
                s.WaitedSec = s.Released && _last != null && _last.Run == s.Run && _last.Room == RoomName()
                    ? _last.WaitedSec : now - _ownDoneAt;
                s.RemainingSec = s.Released ? 0f : Mathf.Max(0f, TimeoutSec - (now - _ownDoneAt));
            }
            s.HoldSec = _holdSince >= 0f ? now - _holdSince : -1f;
            // The player list is only built while in a room with a tracked run.
            if (s.InRoom && _run > 0) s.Players = Peers(now);
            s.Footer = FooterCore(now);
            return s;
        }

        /// <summary>
        /// Fixed short codes per state. Any value without its own case, including Pending, yields
        /// the pending code.
        /// </summary>
        internal static string StateCode(LoadSync.PeerState state)
        {
            switch (state)
            {
                case LoadSync.PeerState.NoMod: return "ohneMod";
                case LoadSync.PeerState.Inactive: return "getrennt";
                case LoadSync.PeerState.Built: return "fertig";
                case LoadSync.PeerState.Building: return "baut";
                case LoadSync.PeerState.Silent: return "keineRueckmeldung";
                default: return "ausstehend";
            }
        }

        /// <summary>
        /// Localized state text for the overlay. A building peer with unknown load (-1) is shown
        /// without a percentage.
        /// </summary>
        internal static string StateText(LoadSync.Peer s)
        {
            switch (s.State)
            {
                case LoadSync.PeerState.NoMod: return Loc.Tr("ohne Peak Workshop – wird nicht abgewartet", "no Peak Workshop – not waited for");
                case LoadSync.PeerState.Inactive: return Loc.Tr("Verbindung unterbrochen", "connection lost");
                case LoadSync.PeerState.Built: return Loc.Tr("fertig", "ready");
                case LoadSync.PeerState.Building:
                    if (s.Load < 0) return Loc.Tr("baut …", "building …");
                    return Loc.Tr(string.Format("baut … {0} %", s.Load), string.Format("building … {0}%", s.Load));
                case LoadSync.PeerState.Silent: return Loc.Tr("keine Rückmeldung – wird nicht abgewartet", "no response – not waited for");
                default:
                    return Loc.Tr("lädt die Insel …", "loading the island …");
            }
        }

        /// <summary>
        /// Returns null on error, so the overlay shows no footer.
        /// </summary>
        internal static string Footer()
        {
            try { return FooterCore(Time.realtimeSinceStartup); }
            catch (Exception e) { ReportError("Fußzeile", e); return null; }
        }

        /// <summary>
        /// Turns a reason code into a sentence, including the current timeout and MaxHold values.
        /// Example: "bruecke: test" gives the manual-bridge text followed by "test". Unknown
        /// strings pass through unchanged and null becomes empty.
        /// </summary>
        internal static string WhyText(string why)
        {
            switch (why)
            {
                case WhyAll: return "alle abgewarteten Mitspieler fertig";
                case WhyAlone: return "keine Mitspieler mit Peak Workshop im Raum";
                case WhySolo: return "Solo (Offline-Raum)";
                case WhyOff: return "gemeinsamer Start aus ([Load] StartTogether bzw. WaitTimeoutSec = 0)";
                case WhyMap: return "die Karte startet sofort (startTogether = false)";
                case WhyTimeout: return "Zeitüberschreitung – " + S(TimeoutSec) + " s nach dem eigenen Aufbauende";
                case WhyStuck: return "eigener Aufbau nach " + S(MaxHoldSec) + " s nicht fertig ([Load] MaxHoldSeconds)";
                case WhyBridge: return "von Hand (Brücke load.release)";
                default:
                    if (why != null && why.StartsWith(WhyBridge + ":", StringComparison.Ordinal))
                        return "von Hand (Brücke load.release): " + why.Substring(WhyBridge.Length + 1).Trim();
                    return why ?? "";
            }
        }

        /// <summary>
        /// Periodic driver. Frame measurement runs even with the mod off. With the mod off, any
        /// hold and forced runInBackground are undone and nothing else happens. Otherwise it syncs
        /// the run, detects the own build end and publishes progress. On the master it also decides
        /// about release and starts a hold early while the island is still building. Guard and the
        /// overlay come last so they see this tick's decisions.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.realtimeSinceStartup;
            try
            {
                MeasureFrames(now);
                if (!ForgeOn())									// Mod aus: Takt sofort fallenlassen.
                {
                    if (ForgeLoad.WaitingForPlayers) SetWaiting(false, "LorviNex ist aus", now);
                    RestoreRib();
                    return;
                }

                RoomSnapshot room = EffectiveRoom();
                if (room != null) SyncRun(room);
                TrackOwnDone(room, now);
                PublishProgressCore();

                if (IsMaster())
                {
                    HostTickCore(now);
                    if (_ownDoneAt < 0f && InIsland()) PreHold("Aufbau läuft – Spawn bis zur Freigabe zurückhalten", ActiveSceneName());
                }
                Guard(now);
                PushOverlay(now);
            }
            catch (Exception e) { ReportError("Takt", e); }
        }

        /// <summary>
        /// Publishes the local build percentage for the tracked run, and only while the room is in
        /// the Loading phase.
        /// </summary>
        private static void PublishProgressCore()
        {
            RoomSnapshot room = EffectiveRoom();
            if (room == null || !room.IsPmf || room.Phase != SessionPhase.Loading || room.Run <= 0) return;
            SyncRun(room);
            if (_run != room.Run) return;

            // Once the own build is done, 100 is written on every call through the throttle. The
            // first time per run it is also flushed straight out so others learn it without delay.
            if (OwnBuildDone(_run))
            {
                SessionState.SetMineThrottled("pmf.load", Percent[100], SendSeconds);
                if (_doneFlushedRun != _run)
                {
                    _doneFlushedRun = _run;
                    SessionState.FlushThrottled();
                    FlushOutgoing();
                }
                return;
            }
            bool holding = VanillaStages.Holding;
            // Outside building, generating or holding there is nothing new to report, so the last
            // value stays.
            if (!ForgeLoad.Busy && !RuntimeGenerator.InBuild && !holding) return;
            // The hold stage's progress is used only when holding while ForgeLoad itself is idle.
            // Otherwise ForgeLoad.Progress is used, even while only RuntimeGenerator is building.
            float p = holding && !ForgeLoad.Busy ? VanillaStages.HoldProgress : ForgeLoad.Progress;
            // Capped at 99 so only the done branch ever reports 100. Example: p = 0.996 gives
            // floor(99.6) = 99, and NaN gives 0.
            int i = float.IsNaN(p) ? 0 : Mathf.Clamp(Mathf.FloorToInt(p * 100f), 0, 99);
            SessionState.SetMineThrottled("pmf.load", Percent[i], SendSeconds);
        }

        /// <summary>
        /// Master-side release decision for the current Loading run, checked in a fixed order. Once
        /// released it only resends. Off the island it waits. Before the own build ends only the
        /// MaxHold limit can release. After that, a no-wait rule, an empty awaited list or the
        /// timeout releases, and otherwise the hold is switched on.
        /// </summary>
        private static void HostTickCore(float now)
        {
            if (!ForgeOn() || !IsMaster()) return;
            RoomSnapshot room = EffectiveRoom();
            if (room == null || !room.IsPmf || room.Phase != SessionPhase.Loading || room.Run <= 0) return;

            SyncRun(room);
            int run = room.Run;
            if (_releasedRun == run)																// Freigabe ist raus – erneut senden, bis sie ankommt.
            {
                if (!_releaseSent && now - _releaseTriedAt >= RetrySeconds) SendRelease(run, now);
                return;
            }
            if (!InIsland()) return;
            TrackOwnDone(room, now);

            string why2;
            if (_ownDoneAt < 0f)
            {
                // Stuck means the hold has lasted at least MaxHoldSec while the own build is still
                // not done. Example: with the default 600 s, a hold started at t=100 is released
                // at t=700 with reason WhyStuck.
                bool stuck = ForgeLoad.WaitingForPlayers && _holdSince >= 0 && now - _holdSince >= MaxHoldSec;
                if (stuck) ReleaseCore(WhyStuck, out why2);
                return;
            }

            string reason = NoWaitReason(out why2);
            if (reason != null) { ReleaseCore(reason, out why2); return; }

            List<Peer> peers = Peers(now);

            // Run before counting so that players newly turned Silent are warned about on this
            // tick.
            NoteDrops(peers);

            int awaited = 0;
            foreach (Peer q in peers) if (q.Awaited) awaited++;
            if (awaited == 0) { ReleaseCore(WhyAll, out why2); return; }

            // Example: TimeoutSec 120 and own build done at t=100 gives a release with WhyTimeout
            // at t=220 or later, even if players are still awaited.
            if (now - _ownDoneAt >= TimeoutSec) { ReleaseCore(WhyTimeout, out why2); return; }

            if (!ForgeLoad.WaitingForPlayers) SetWaiting(true, "eigener Aufbau fertig, Mitspieler noch nicht", now);
            if (!_waitLogged)
            {
                _waitLogged = true;
                Info(string.Format("Warte auf {0} Mitspieler (Lauf {1}, spätestens {2} s nach dem eigenen Aufbauende): {3}.",
                    awaited, run, S(TimeoutSec), Describe(peers, q => q.Awaited)) + NotAwaitedText(peers));
            }
        }

        /// <summary>
        /// Returns the first reason code that makes waiting pointless, with a readable text in the
        /// out parameter, or null for both when waiting applies. Offline is checked before the
        /// config, the map and the player count.
        /// </summary>
        private static string NoWaitReason(out string text)
        {
            if (IsOffline()) { text = "Solo (Offline-Raum)"; return WhySolo; }
            if (!ConfigStartTogether) { text = "[Load] StartTogether = false"; return WhyOff; }
            if (TimeoutSec <= 0f) { text = "[Load] WaitTimeoutSec = 0"; return WhyOff; }
            string map = MapNoWait();
            if (map != null) { text = "Karte: " + map + " = false"; return WhyMap; }
            if (CountOthers(true) == 0)
            {
                // Tells an empty room apart from a room whose other players all lack the mod.
                text = CountOthers(false) == 0 ? "allein im Raum" : "keine Mitspieler mit Peak Workshop";
                return WhyAlone;
            }
            text = null;
            return null;
        }

        /// <summary>
        /// Names the map setting that disables the shared start. The map's own flag is checked
        /// before its base's flag; null means no map or no objection.
        /// </summary>
        private static string MapNoWait()
        {
            PeakMap map = RuntimeGenerator.ActiveMap;
            if (map == null) return null;
            if (map.StartTogether == false) return "startTogether";
            if (map.Base != null && !map.Base.StartTogether) return "base.startTogether";
            return null;
        }

        // Während des Zurückhaltens läuft das Spiel auch im Hintergrund weiter.
        private static void Guard(float now)
        {
            // Drops the hold as soon as HoldInvalid finds a reason. runInBackground is forced on
            // only while holding after the own build is done, with the previous value remembered
            // once per forcing; in every other case it is restored.
            if (ForgeLoad.WaitingForPlayers)
            {
                string invalid = HoldInvalid();
                if (invalid != null) SetWaiting(false, invalid, now);
            }
            if (ForgeLoad.WaitingForPlayers && _ownDoneAt >= 0f)
            {
                if (!_ribForced)
                {
                    _ribBefore = Application.runInBackground;
                    _ribForced = true;
                }
                if (!Application.runInBackground) Application.runInBackground = true;
            }
            else RestoreRib();
        }

        /// <summary>
        /// Returns the first reason a master hold can no longer stand, or null while it is still
        /// valid. The order of checks decides which reason gets logged.
        /// </summary>
        private static string HoldInvalid()
        {
            if (!InRoomSafe()) return "kein Raum mehr";
            if (!IsMaster()) return "nicht mehr Master";
            if (!InIsland()) return "nicht auf der Insel (Szene " + ActiveSceneName() + ")";
            RoomSnapshot room = EffectiveRoom();
            if (room == null || !room.IsPmf) return "keine PMF-Sitzung";
            if (room.Phase != SessionPhase.Loading) return "Phase " + room.Phase.ToString();
            if (room.Run > 0 && _releasedRun == room.Run) return "schon freigegeben";
            return null;
        }

        /// <summary>
        /// Does nothing unless Guard forced the value. It writes back only when the current value
        /// differs.
        /// </summary>
        private static void RestoreRib()
        {
            if (!_ribForced) return;
            _ribForced = false;
            if (Application.runInBackground != _ribBefore) Application.runInBackground = _ribBefore;
        }

        /// <summary>
        /// Starts a new run only for a PMF room in the Loading phase whose positive run number
        /// differs from the tracked one. Other phases, including the running one, never change
        /// _run.
        /// </summary>
        private static void SyncRun(RoomSnapshot room)
        {
            if (room == null || !room.IsPmf || room.Phase != SessionPhase.Loading || room.Run <= 0 || room.Run == _run) return;
            BeginRun(room.Run);
        }

        /// <summary>
        /// Resets all per-run tracking and records every current player's seen time, inactive ones
        /// included. Only active players are counted for the log. _releasedRun is kept, because a
        /// release is matched by run number and an older number cannot match the new run.
        /// </summary>
        private static void BeginRun(int run)
        {
            float now = Time.realtimeSinceStartup;
            _run = run;
            _runSince = now;
            _ownDoneAt = -1f;
            _heardAt.Clear(); _seenAt.Clear(); _builtAt.Clear(); _dropped.Clear();
            _waitLogged = false;
            _doneFlushedRun = 0;
            int players = 0, withMod = 0;
            foreach (PlayerSnapshot snap in SessionState.Players)
            {
                Photon.Realtime.Player player = snap != null ? snap.Player : null;
                if (player == null) continue;
                _seenAt[player.ActorNumber] = now;
                if (player.IsInactive) continue;
                players++;
                if (snap.HasMod) withMod++;
            }
            Info(string.Format("Lauf {0}: Aufbau beginnt ({1} Spieler im Raum, {2} mit LorviNex; ", run, players, withMod)
                 + (IsOffline() ? "Solo" : IsMaster() ? "ich bin Host" : "ich bin Client") + ").");
            ResetOwnLoad();
        }

        /// <summary>
        /// Announces 0 % for the new run and flushes it at once; outside a room it does nothing. If
        /// the stored own load is already 0, the property is first written as null and then as 0.
        /// Only clients also push the outgoing queue immediately.
        /// </summary>
        private static void ResetOwnLoad()
        {
            if (!InRoomSafe()) return;
            if (SessionState.Me.Load == 0) SessionState.SetMineThrottled("pmf.load", null, SendSeconds);
            SessionState.SetMineThrottled("pmf.load", Percent[0], SendSeconds);
            SessionState.FlushThrottled();
            if (!IsMaster()) FlushOutgoing();
        }

        /// <summary>
        /// Sets _ownDoneAt once per run, the first time OwnBuildDone holds for the room's current
        /// run. The log line records the seconds since the run began and the local role.
        /// </summary>
        private static void TrackOwnDone(RoomSnapshot room, float now)
        {
            if (_run <= 0 || _ownDoneAt >= 0f || room == null || room.Run != _run) return;
            if (!OwnBuildDone(_run)) return;
            _ownDoneAt = now;
            int others = CountOthers(true);
            string role = IsOffline() ? "Solo"
                : !IsMaster() ? "Client – warte auf die Freigabe des Hosts"
                : others == 0 ? "Host ohne Mitspieler mit LorviNex"
                : string.Format("Host – {0} Mitspieler mit LorviNex, prüfe, wer noch baut", others);
            Info(string.Format("Eigener Aufbau fertig (Lauf {0}, {1} s nach dem Abflug; {2}).", _run, S(now - _runSince), role));
        }

        /// <summary>
        /// The own build counts as done only when no stage is busy, deferred, generating or holding
        /// and the island scene is active. After that, either the own snapshot reports this run
        /// built or MapHandler reports it exists and is initialized.
        /// </summary>
        private static bool OwnBuildDone(int run)
        {
            if (run <= 0) return false;
            if (ForgeLoad.Busy || ForgeLoad.Deferred || RuntimeGenerator.InBuild) return false;
            if (VanillaStages.Holding) return false;
            if (!InIsland()) return false;
            if (SessionState.Me.Built(run)) return true;
            return MapHandler.ExistsAndInitialized;
        }

        /// <summary>
        /// Builds a fresh Peer list from the session players on every call. A remote counts as
        /// built when its snapshot says so, or when it was heard this run and reports load 100 or
        /// more; a 100 left over from an earlier run therefore does not count. The local player
        /// counts as built once _ownDoneAt is set. Only the master marks remote Building or Pending
        /// peers as awaited; on a client Awaited is always false.
        /// </summary>
        private static List<Peer> Peers(float now)
        {
            var list = new List<Peer>();
            int run = _run;
            bool master = IsMaster();

            foreach (PlayerSnapshot snap in SessionState.Players)
            {
                Photon.Realtime.Player player = snap != null ? snap.Player : null;
                if (player == null) continue;

                int actor = player.ActorNumber;
                var peer = new LoadSync.Peer
                {
                    Player = player,
                    Actor = actor,
                    Name = NameOf(player),
                    IsLocal = player.IsLocal,
                    IsHost = player.IsMasterClient,
                    HasMod = snap.HasMod,
                    Inactive = player.IsInactive,
                    Load = snap.Load,
                    Heard = run > 0 && _heardAt.ContainsKey(actor),
                    BuildMs = BuildMsOf(snap.World, run)
                };

                peer.Built = run > 0 && (peer.IsLocal ? _ownDoneAt >= 0 || snap.Built(run) : snap.Built(run) || (peer.Heard && snap.Load >= 100));
                if (peer.Built && _builtAt.TryGetValue(actor, out float builtAt)) peer.BuiltAgo = now - builtAt;

                // States take priority in this order: no mod, inactive, built, heard (Building),
                // then Pending.
                if (!peer.HasMod) peer.State = LoadSync.PeerState.NoMod;
                else if (peer.Inactive) peer.State = LoadSync.PeerState.Inactive;
                else if (peer.Built) peer.State = LoadSync.PeerState.Built;
                else if (peer.Heard) peer.State = LoadSync.PeerState.Building;
                else
                {
                    peer.State = LoadSync.PeerState.Pending;
                    if (master && !peer.IsLocal && _ownDoneAt >= 0)
                    {
                        // Grace runs from the later of the own build end and the player's seen
                        // time. Example: own done at t=40 and player entered at t=45 gives
                        // GraceLeft 3 at t=52. At t=55 it reaches 0 and the peer becomes Silent,
                        // which ends the wait for it.
                        float seenAt = _seenAt.TryGetValue(actor, out var s) ? s : _runSince;
                        peer.GraceLeft = GraceSeconds - (now - Mathf.Max(_ownDoneAt, seenAt));
                        if (peer.GraceLeft <= 0f) { peer.GraceLeft = 0f; peer.State = LoadSync.PeerState.Silent; }
                    }
                }
                peer.Awaited = master && !peer.IsLocal
                               && (peer.State == LoadSync.PeerState.Building || peer.State == LoadSync.PeerState.Pending);
                list.Add(peer);
            }
            return list;
        }

        /// <summary>
        /// Warns once when a remote peer turns Silent. When a previously dropped peer shows any
        /// other state it is removed from the dropped set. The "awaited again" line is logged
        /// unless that state is NoMod or Inactive.
        /// </summary>
        private static void NoteDrops(List<Peer> peers)
        {
            foreach (Peer q in peers)
            {
                if (q.IsLocal) continue;
                if (q.State == LoadSync.PeerState.Silent)
                {
                    if (_dropped.Add(q.Actor)) Warn(
                        string.Format("{0}: keine Rückmeldung {1:0} s nach dem eigenen Aufbauende – wird nicht abgewartet ", Who(q), GraceSeconds) +
                        "(Mod ohne gemeinsamen Start, hängt, oder lädt die Insel sehr langsam).");
                }
                else if (_dropped.Remove(q.Actor) && q.State != LoadSync.PeerState.NoMod && q.State != LoadSync.PeerState.Inactive)
                    Info(Who(q) + " meldet sich doch (" + Brief(q) + ") – wird wieder abgewartet.");
            }
        }

        /// <summary>
        /// Counts active remote players, optionally only those whose snapshot reports the mod.
        /// </summary>
        private static int CountOthers(bool withModOnly)
        {
            int count = 0;
            foreach (PlayerSnapshot snap in SessionState.Players)
            {
                Photon.Realtime.Player player = snap != null ? snap.Player : null;
                if (player != null && !player.IsLocal && !player.IsInactive)
                {
                    if (!withModOnly || snap.HasMod) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Reads the build time from a '|'-separated world string: field 0 must equal the run and
        /// field 4 holds the milliseconds. Example: "7|a|b|c|1234" with run 7 gives 1234. Fewer
        /// than five fields, a run mismatch or a parse failure gives -1.
        /// </summary>
        private static long BuildMsOf(string world, int run)
        {
            if (string.IsNullOrEmpty(world) || run <= 0) return -1L;
            string[] parts = world.Split('|');
            if (parts.Length < 5) return -1L;
            int worldRun;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out worldRun) || worldRun != run) return -1L;
            long ms;
            if (!long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)) return -1L;
            return ms;
        }

        // ------------------------------------------------------------------
        // Freigabe (Photon-Master)
        // ------------------------------------------------------------------

        private static void SendRelease(int run, float now)
        {
            // The attempt time is recorded first, so the one-second retry spacing also applies
            // after a failed SetRoom.
            _releaseTriedAt = now;
            // The start time is taken from Photon's shared server clock at the moment of this
            // attempt, so a later retry carries a later t0.
            double t0 = PhotonNetwork.Time;
            // The peer list only goes to StartCountdown.Participants when the run is the tracked
            // one; otherwise null is passed.
            int[] participants = StartCountdown.Participants(run == _run ? Peers(now) : null, IsOffline());
            var props = new ExitGames.Client.Photon.Hashtable
            {
                { "pmf.state", (byte)2 },
                { "pmf.t0", t0 },
                { "pmf.cdp", participants },
                { "pmf.cd", null }
            };
            string spec = LateJoin.SpecWithout(participants, run);
            // pmf.spec is only written when LateJoin returns a value.
            if (spec != null) props["pmf.spec"] = spec;
            bool ok = SessionState.SetRoom(props, null, string.Format("gemeinsamer Start, Lauf {0}", run));
            _roomFrame = -1;
            if (ok)
            {
                _releaseSent = true;
                _releaseT0 = t0;
                // On a successful retry, the stored release record is updated if it is for this
                // run and room and was not yet marked as sent. The "now out" line is logged only
                // after a failure warning was issued.
                if (_last != null && _last.Run == run && !_last.Sent && _last.Room == RoomName())
                {
                    _last.Sent = true;
                    _last.T0 = t0;
                    if (_releaseWarned) Info(string.Format("Freigabe von Lauf {0} ist jetzt raus (pmf.t0 = {1}).", run, t0.ToString("0.000", CultureInfo.InvariantCulture)));
                }
            }
            else if (!_releaseWarned)
            {
                _releaseWarned = true;
                Warn(string.Format("Freigabe von Lauf {0}: Photon hat pmf.state/pmf.t0 nicht gesendet – neuer Versuch jede Sekunde. Der Host spawnt trotzdem; ", run) +
                     "Clients warten, bis die Freigabe ankommt (höchstens bis zu ihrer eigenen Frist).");
            }
        }

        /// <summary>
        /// Snapshot for the log and history. Remote peers are sorted into no-mod, ready (built) and
        /// missing (modded, not built, still active); modded inactive players that are not built
        /// appear in none of the lists. WaitedSec is -1 when the own build end is unknown for this
        /// run.
        /// </summary>
        private static LoadSync.ReleaseInfo BuildRelease(int run, string why, float now)
        {
            var info = new LoadSync.ReleaseInfo { Run = run, Why = why, WhyText = WhyText(why), At = DateTime.Now };
            info.WaitedSec = _ownDoneAt >= 0 && run == _run ? now - _ownDoneAt : -1f;
            info.Room = RoomName();
            if (run == _run)
            {
                foreach (LoadSync.Peer p in Peers(now))
                {
                    if (p.IsLocal) continue;
                    if (!p.HasMod) info.NoMod.Add(p);
                    else if (p.Built) info.Ready.Add(p);
                    else if (!p.Inactive) info.Missing.Add(p);
                }
            }
            return info;
        }

        /// <summary>
        /// Keeps the last HistoryMax releases, oldest first.
        /// </summary>
        private static void Remember(LoadSync.ReleaseInfo info)
        {
            _last = info;
            _history.Add(info);
            while (_history.Count > HistoryMax) _history.RemoveAt(0);
        }

        /// <summary>
        /// Logged as a warning when anyone was still missing, and as info otherwise.
        /// </summary>
        private static void LogRelease(LoadSync.ReleaseInfo info)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Format("Gemeinsamer Start (Lauf {0}) freigegeben – {1}", info.Run, info.WhyText));
            if (info.WaitedSec >= 0) sb.Append(", nach " + S(info.WaitedSec) + " s Warten");
            sb.Append(info.Sent ? " (pmf.state = Running, pmf.t0 = " + info.T0.ToString("0.000", CultureInfo.InvariantCulture) + ")." : " (noch nicht gesendet).");
            if (info.Missing.Count > 0) sb.Append(" Fehlten: ").Append(Join(info.Missing)).Append('.');
            if (info.Ready.Count > 0) sb.Append(" Fertig: ").Append(Join(info.Ready)).Append('.');
            if (info.NoMod.Count > 0) sb.Append(" Ohne LorviNex (nicht abgewartet): ").Append(Join(info.NoMod)).Append('.');
            if (info.Missing.Count > 0) Warn(sb.ToString());
            else Info(sb.ToString());
        }

        /// <summary>
        /// Acts only on a real change, so repeated calls neither log nor restart the hold clock.
        /// Switching off logs how long the hold lasted, or 0 if the start time is unknown.
        /// </summary>
        private static void SetWaiting(bool on, string why, float now)
        {
            if (ForgeLoad.WaitingForPlayers == on) return;
            ForgeLoad.WaitingForPlayers = on;
            if (on) { _holdSince = now; Info(string.Format("Host hält den Start zurück (Lauf {0}): {1}.", _run, why)); }
            else { float held = _holdSince >= 0 ? now - _holdSince : 0f; _holdSince = -1f; Info(string.Format("Zurückhalten beendet (Lauf {0}) nach {1} s: {2}.", _run, S(held), why)); }
        }

        /// <summary>
        /// Lets the master start holding on the island before its own build ends. It requires a
        /// Loading PMF run that is not yet released, no hold already active and a possible wait:
        /// online, enabled, a positive timeout and at least one other modded player.
        /// </summary>
        private static void PreHold(string why, string scene)
        {
            float now = Time.realtimeSinceStartup;
            if (!ForgeOn() || !IsMaster() || scene != "WilIsland") return;
            RoomSnapshot room = EffectiveRoom();
            if (room == null || !room.IsPmf || room.Phase != SessionPhase.Loading || room.Run <= 0) return;
            SyncRun(room);
            if (_releasedRun == room.Run || ForgeLoad.WaitingForPlayers) return;
            if (IsOffline() || !ConfigStartTogether || TimeoutSec <= 0 || CountOthers(true) <= 0) return;
            SetWaiting(true, why, now);
        }

        // ------------------------------------------------------------------
        // Lokale Ereignisse: Aufräumen
        // ------------------------------------------------------------------

        private static void EndLocal(string why, float now)
        {
            // Ends local holding and the overlay but keeps all run tracking, unlike ResetAll.
            SetWaiting(false, why, now);
            RestoreRib();
            HideOverlay();
        }

        private static void ResetAll(string why)
        {
            // Full reset for a new or left room: hold, runInBackground, overlay, room cache and
            // every per-run and release field. _last and the history survive.
            float now = Time.realtimeSinceStartup;
            SetWaiting(false, why, now);
            RestoreRib();
            HideOverlay();
            _roomFrame = -1;
            _run = 0; _runSince = -1f; _ownDoneAt = -1f;
            _heardAt.Clear(); _seenAt.Clear(); _builtAt.Clear(); _dropped.Clear();
            _releasedRun = 0; _releaseSent = false; _releaseWarned = false;
            _waitLogged = false;
            _doneFlushedRun = 0;
        }

        // ------------------------------------------------------------------
        // Fußzeile und Spielerliste der Ladeanzeige
        // ------------------------------------------------------------------

        private static string FooterCore(float now)
        {
            // Footer for the loading overlay, shown only once the own build is done. The master
            // shows nothing after release, and the world-mismatch warning outranks the wait count.
            // A client shows a world mismatch first, then the host's state.
            RoomSnapshot room;
            if (!SessionActive(out room)) return null;
            if (_ownDoneAt < 0) return null;
            if (IsMaster())
            {
                if (_releasedRun == room.Run) return null;
                int awaited = 0;
                foreach (LoadSync.Peer q in Peers(now)) if (q.Awaited) awaited++;
                int differing = WorldPrint.DifferingPlayers;
                if (differing > 0)
                    return Loc.Tr(string.Format("{0} Mitspieler mit abweichender Welt (Streuung) – sie sollten die Karte neu laden", differing),
                                  string.Format("{0} player(s) with a different world (scatter) – they should reload the map", differing));
                if (awaited == 0) return Loc.Tr("Alle fertig – es geht los …", "Everyone is ready – starting …");
                // Seconds left are rounded up. Example: TimeoutSec 120 and own build done 100.2 s
                // ago gives ceil(19.8) = 20.
                int left = Mathf.Max(0, Mathf.CeilToInt(TimeoutSec - (now - _ownDoneAt)));
                if (awaited != 1)
                    return Loc.Tr(string.Format("Warte auf {0} Mitspieler – Start spätestens in {1} s", awaited, left),
                                  string.Format("Waiting for {0} players – starting in {1} s at most", awaited, left));
                return Loc.Tr(string.Format("Warte auf 1 Mitspieler – Start spätestens in {0} s", left),
                              string.Format("Waiting for 1 player – starting in {0} s at most", left));
            }

            if (WorldPrint.DiffersFromHost)
                return Loc.Tr("Deine Welt weicht vom Host ab – Karte neu laden", "Your world differs from the host's – reload the map");

            LoadSync.Peer host = null;
            foreach (LoadSync.Peer q in Peers(now))
            {
                // Only a remote host counts, so a client never reads its own entry as the host.
                if (q.IsHost && !q.IsLocal) { host = q; break; }
            }
            if (host != null && host.State == LoadSync.PeerState.Built)
                return Loc.Tr("Warte auf Mitspieler – der Host startet, sobald alle fertig sind",
                              "Waiting for players – the host starts once everyone is ready");
            if (host != null && host.State == LoadSync.PeerState.Building && host.Load >= 0)
                return Loc.Tr(string.Format("Warte auf den Host – er baut noch ({0} %)", host.Load),
                              string.Format("Waiting for the host – still building ({0}%)", host.Load));
            return Loc.Tr("Warte auf den Host …", "Waiting for the host …");
        }

        private static bool ShowList()
        {
            // The list appears on the island after the own build is done, while a session is
            // active, until the master has released and only if other players are present.
            RoomSnapshot room;
            if (!SessionActive(out room) || !InIsland() || _ownDoneAt < 0f) return false;
            if (IsMaster() && _releasedRun == room.Run) return false;
            return CountOthers(false) > 0;
        }

        private static void PushOverlay(float now)
        {
            // Skips the push when content is unchanged and less than OverlayRefreshSeconds has
            // passed. Any change or the interval ending sends it again.
            if (!ShowList()) { HideOverlay(); return; }
            IReadOnlyList<(string, string, float)> rows = Rows();
            string footer = Footer();
            if (rows.Count == 0 && string.IsNullOrEmpty(footer)) { HideOverlay(); return; }
            string sig = Signature(rows, footer);
            if (_overlayShown && sig == _overlaySig && now - _overlayAt < OverlayRefreshSeconds) return;
            _overlayShown = true;
            _overlaySig = sig;
            _overlayAt = now;
            SafeSetRows(rows, footer);
        }

        private static void HideOverlay()
        {
            // Clears the overlay only if something was shown, so repeated hides cost nothing.
            if (!_overlayShown) return;
            _overlayShown = false;
            _overlaySig = null;
            SafeSetRows(null, null);
        }

        private static void SafeSetRows(IReadOnlyList<(string, string, float)> rows, string footer)
        {
            // Display errors are reported but never reach the tick.
            try { LoadOverlay.SetRows(rows, footer); }
            catch (Exception e) { ReportError("Anzeige (LoadOverlay.SetRows)", e); }
        }

        private static string Signature(IReadOnlyList<(string, string, float)> rows, string footer)
        {
            // Concatenates footer and rows into one comparable string. Progress is rounded to two
            // decimals, so changes below 0.005 do not count as new content.
            var sb = new System.Text.StringBuilder(footer ?? "");
            foreach ((string, string, float) row in rows)
            {
                sb.Append('\n').Append(row.Item1).Append('\t').Append(row.Item2).Append('\t')
                  .Append(row.Item3.ToString("0.00", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static string DisplayName(LoadSync.Peer s)
        {
            // Only the host's name gets a localized suffix.
            if (!s.IsHost) return s.Name;
            return s.Name + Loc.Tr(" (Host)", " (host)");
        }

        private static float Progress01(LoadSync.Peer s)
        {
            // Built maps to a full bar and a known building load maps to load/100, e.g. 37 to
            // 0.37. Every other case gives -1, meaning no bar.
            if (s.State == LoadSync.PeerState.Built) return 1f;
            if (s.State == LoadSync.PeerState.Building && s.Load >= 0) return Mathf.Clamp01(s.Load / 100f);
            return -1f;
        }

        // ------------------------------------------------------------------
        // Photon- und Szenen-Ereignisse
        // ------------------------------------------------------------------

        private static void OnRoomChanged(ExitGames.Client.Photon.Hashtable changed)
        {
            // The cache is invalidated before anything else, even with the mod off, so the next
            // read sees the changed properties.
            _roomFrame = -1;
            try
            {
                if (!ForgeOn()) return;
                RoomSnapshot room = EffectiveRoom();
                if (room != null) SyncRun(room);
            }
            catch (Exception e) { ReportError("Raumänderung", e); }
        }

        private static void OnPlayerChanged(Photon.Realtime.Player player, ExitGames.Client.Photon.Hashtable changed)
        {
            // Only updates carrying pmf.load or pmf.w are relevant, and only while a run is
            // tracked.
            if (player == null || changed == null || _run <= 0) return;
            bool hasLoad = changed.ContainsKey("pmf.load");
            bool hasWorld = changed.ContainsKey("pmf.w");
            if (!hasLoad && !hasWorld) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                int actor = player.ActorNumber;
                PlayerSnapshot snap = SessionState.Of(player);
                bool built = snap != null && (snap.Built(_run) || (hasLoad && snap.Load >= 100));
                // The first load update, or the first update showing the player built, marks that
                // player as heard for this run.
                if ((hasLoad || built) && !_heardAt.ContainsKey(actor)) _heardAt[actor] = now;
                // Remote players are logged as finished once per run.
                if (player.IsLocal || !built || _builtAt.ContainsKey(actor)) return;
                _builtAt[actor] = now;
                bool master = IsMaster();
                // Clients log only the host finishing, while the master logs every player.
                if (!master && !player.IsMasterClient) return;
                long ms = BuildMsOf(snap.World, _run);
                string open = "";
                // Before release, the master appends who is still awaited after this player
                // finished.
                if (master && _releasedRun != _run)
                {
                    List<LoadSync.Peer> peers = Peers(now);
                    int awaited = 0;
                    foreach (LoadSync.Peer q in peers) if (q.Awaited) awaited++;
                    open = awaited == 0 ? " – niemand mehr offen" : " – noch offen: " + Describe(peers, q => q.Awaited);
                }
                Info(string.Format("{0}{1} ist fertig (Lauf {2}{3}){4}.",
                    player.IsMasterClient ? "Host " : "", Who(player), _run,
                    ms >= 0L ? ", Aufbau " + S(ms / 1000f) + " s" : "", open));
            }
            catch (Exception e) { ReportError("Spielerwerte", e); }
        }

        private static void OnPlayerEntered(Photon.Realtime.Player p)
        {
            // Refreshing the seen time restarts this player's grace from now.
            if (p == null || _run <= 0) return;
            _seenAt[p.ActorNumber] = Time.realtimeSinceStartup;
            if (IsMaster() && ForgeLoad.WaitingForPlayers)
                Info(string.Format("{0} ist während des Wartens dazugekommen – Schonfrist {1:0} s ab jetzt.", Who(p), GraceSeconds));
        }

        private static void OnPlayerLeft(Photon.Realtime.Player p)
        {
            // Whether the player was still awaited is read before the per-actor entries are
            // removed, so the leave message is decided on the old state.
            if (p == null || _run <= 0) return;
            try
            {
                int actor = p.ActorNumber;
                bool awaited = IsMaster() && ForgeLoad.WaitingForPlayers && _releasedRun != _run
                               && !_builtAt.ContainsKey(actor) && !_dropped.Contains(actor);
                _heardAt.Remove(actor);
                _seenAt.Remove(actor);
                _builtAt.Remove(actor);
                _dropped.Remove(actor);
                if (awaited) Info(Who(p) + " hat den Raum verlassen – wird nicht mehr abgewartet.");
            }
            catch (Exception e) { ReportError("Abgang", e); }
        }

        private static void OnMasterSwitched(Photon.Realtime.Player newMaster)
        {
            // Losing master status ends the hold. A new master at the airport resets the room. On
            // the island during an unreleased Loading run it announces the remaining time and
            // starts holding; the timeout continues from its own recorded build end.
            _roomFrame = -1;
            try
            {
                float now = Time.realtimeSinceStartup;
                if (!IsMaster())
                {
                    SetWaiting(false, "nicht mehr Master", now);
                    RestoreRib();
                    return;
                }
                string scene = ActiveSceneName();
                if (scene == AirportScene) { OnAirport(); return; }
                RoomSnapshot room = EffectiveRoom();
                if (scene != "WilIsland" || room == null || !room.IsPmf || room.Phase != SessionPhase.Loading || room.Run <= 0 || _releasedRun == room.Run) return;
                SyncRun(room);
                string rest = _ownDoneAt >= 0f
                    ? "Restfrist " + S(Mathf.Max(0f, TimeoutSec - (now - _ownDoneAt))) + " s ab dem eigenen Aufbauende"
                    : "die Frist beginnt mit dem eigenen Aufbauende";
                Info(string.Format("Master-Wechsel in Lauf {0}: dieser Rechner übernimmt die Freigabe ({1}).", room.Run, rest));
                PreHold("Master-Wechsel – dieser Rechner gibt jetzt frei", scene);
            }
            catch (Exception e) { ReportError("Master-Wechsel", e); }
        }

        private static void OnJoinedRoom()
        {
            try
            {
                // A new room starts from a clean state before the current run is picked up.
                ResetAll("neuer Raum");
                RoomSnapshot room = EffectiveRoom();
                if (room != null && ForgeOn()) SyncRun(room);
            }
            catch (Exception e) { ReportError("Raum betreten", e); }
        }

        private static void OnLeftRoom()
        {
            try { ResetAll("Raum verlassen"); }
            catch (Exception e) { ReportError("Raum verlassen", e); }
        }

        private static void OnBuildFinished()
        {
            // Does the same work as a tick as soon as the build ends, so the 100 % report and a
            // release need not wait for the next tick.
            try
            {
                float now = Time.realtimeSinceStartup;
                if (!ForgeOn()) return;
                RoomSnapshot room = EffectiveRoom();
                if (room != null) SyncRun(room);
                TrackOwnDone(room, now);
                PublishProgressCore();
                if (IsMaster()) HostTickCore(now);
            }
            catch (Exception e) { ReportError("Aufbau fertig", e); }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are ignored; only single-mode loads change the tracked scene.
            if (mode != LoadSceneMode.Single) return;
            _roomFrame = -1;
            try
            {
                string name = scene.name ?? "";
                _sceneName = name;
                // The airport resets, the island may start an early hold and any other scene ends
                // local holding.
                if (name == AirportScene) { OnAirport(); return; }
                if (name == "WilIsland") { PreHold("Insel geladen – Spawn bis zur Freigabe zurückhalten", name); return; }
                EndLocal("Szene " + name, Time.realtimeSinceStartup);
            }
            catch (Exception e) { ReportError("Szenenwechsel", e); }
        }

        private static void MeasureFrames(float now)
        {
            // The first call while ForgeLoad is busy only starts the measurement. Each later call
            // adds a frame and updates the longest gap. The first idle call closes it and logs.
            // Example: calls at 0, 0.016 and 0.216 s give 2 frames and a 200 ms longest gap.
            if (ForgeLoad.Busy)
            {
                if (!_measBusy)
                {
                    _measBusy = true;
                    _frames = 0;
                    _longestGap = 0f;
                    _measStart = now;
                    _measLast = now;
                    _measEnd = -1f;
                    return;
                }
                _frames++;
                if (now - _measLast > _longestGap) _longestGap = now - _measLast;
                _measLast = now;
                return;
            }
            if (!_measBusy) return;
            _measBusy = false;
            _measEnd = now;
            if (now - _measLast > _longestGap) _longestGap = now - _measLast;
            Plugin.Trace(string.Format("[Forge/Load] Zeitscheiben-Aufbau: {0} Bilder in {1} s, längste Lücke zwischen zwei Bildern {2:0} ms.",
                                       _frames, S(now - _measStart), _longestGap * 1000f));
        }

        // ------------------------------------------------------------------
        // Hilfen
        // ------------------------------------------------------------------

        private static RoomSnapshot EffectiveRoom()
        {
            // Room state for the current frame, cached per Time.frameCount. The master uses
            // MapResolver.Room during a loading screen, during the Loading phase or on the island
            // before release, and falls back to SessionState.Room if that throws. Inside a room it
            // never returns null; an empty RoomSnapshot stands in.
            if (!InRoomSafe()) return null;
            int frame = Time.frameCount;
            if (_roomFrame == frame && _roomCache != null) return _roomCache;
            RoomSnapshot room = SessionState.Room;
            if (IsMaster() && (LoadingNow() || room == null || room.Phase == SessionPhase.Loading
                               || (InIsland() && _run > 0 && _releasedRun != _run)))
            {
                try { room = MapResolver.Room; } catch { room = SessionState.Room; }
            }
            _roomCache = room ?? new RoomSnapshot();
            _roomFrame = frame;
            return _roomCache;
        }

        private static bool LoadingNow()
        {
            // An exception while reading the loading flag counts as not loading.
            try { return LoadingScreenHandler.loading; }
            catch { return false; }
        }

        private static bool SessionActive(out RoomSnapshot room)
        {
            // True only for a PMF room in the Loading phase whose positive run is the tracked one.
            room = EffectiveRoom();
            return room != null && room.IsPmf && room.Phase == SessionPhase.Loading && room.Run > 0 && room.Run == _run;
        }

        private static bool ForgeOn()
        {
            // A missing config entry counts as enabled.
            return Plugin.Enabled == null || Plugin.Enabled.Value;
        }

        private static string RoomName()
        {
            // Returns an empty name when not in a room or when Photon throws, which still compares
            // equal to the recorded Room of a release made outside a room.
            try { return PhotonNetwork.CurrentRoom?.Name ?? ""; }
            catch { return ""; }
        }

        private static bool InRoomSafe()
        {
            try { return PhotonNetwork.InRoom; }
            catch { return false; }
        }

        private static bool IsMaster()
        {
            // Requires being in a room, so a stale master flag outside a room never counts.
            try { return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; }
            catch { return false; }
        }

        private static bool IsOffline()
        {
            // Either global offline mode or an offline current room counts as solo.
            try
            {
                if (PhotonNetwork.OfflineMode) return true;
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
                return room != null && room.IsOffline;
            }
            catch { return false; }
        }

        private static string ActiveSceneName()
        {
            // Read lazily and cached. A failed read returns empty without caching, so the next
            // call tries again.
            if (_sceneName == null)
            {
                try { _sceneName = SceneManager.GetActiveScene().name ?? ""; }
                catch { return ""; }
            }
            return _sceneName;
        }

        private static void OnActiveSceneChanged(Scene before, Scene now)
        {
            // A failed read clears the cache so ActiveSceneName reads it again.
            try { _sceneName = now.name ?? ""; }
            catch { _sceneName = null; }
            _roomFrame = -1;
        }

        private static bool InIsland()
        {
            return ActiveSceneName() == "WilIsland";
        }

        private static void FlushOutgoing()
        {
            try
            {
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
                // Sending is skipped offline and while not connected and ready. Errors are only
                // logged at debug level.
                if (room == null || room.IsOffline || PhotonNetwork.OfflineMode || !PhotonNetwork.IsConnectedAndReady) return;
                PhotonNetwork.SendAllOutgoingCommands();
            }
            catch (Exception e) { Plugin.Log?.LogDebug("[Forge/Load] Senden: " + e.Message); }
        }

        private static bool ConfigStartTogether
        {
            // A missing config entry means start together.
            get { return ForgeLoad.StartTogether?.Value ?? true; }
        }

        private static float TimeoutSec
        {
            // Clamped to 0..3600 seconds; 0 disables waiting.
            get { return Mathf.Clamp(ForgeLoad.WaitTimeoutSec?.Value ?? DefaultWaitTimeoutSec, 0, 3600); }
        }

        private static float MaxHoldSec
        {
            // Clamped to 30..7200 seconds, so the hold can never be ended by this limit in under
            // 30 seconds.
            get { return Mathf.Clamp(ForgeLoad.MaxHoldSeconds?.Value ?? DefaultMaxHoldSeconds, 30, 7200); }
        }

        private static string NameOf(Photon.Realtime.Player p)
        {
            // A player without a nickname is shown as "#" plus the actor number.
            if (p == null) return "?";
            if (!string.IsNullOrEmpty(p.NickName)) return p.NickName;
            return "#" + p.ActorNumber.ToString(CultureInfo.InvariantCulture);
        }

        private static string Who(Photon.Realtime.Player p)
        {
            string actor = p != null ? p.ActorNumber.ToString(CultureInfo.InvariantCulture) : null;
            return "„" + NameOf(p) + "“ (#" + (actor ?? "?") + ")";
        }

        private static string Who(LoadSync.Peer s)
        {
            return "„" + s.Name + "“ (#" + s.Actor.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Short state text for log lines. Built peers show the build time when BuildMs is known.
        /// Pending peers show remaining grace only when it was computed; the negated test also
        /// treats NaN as not computed.
        /// </summary>
        private static string Brief(LoadSync.Peer s)
        {
            switch (s.State)
            {
                case LoadSync.PeerState.NoMod: return "ohne Peak Workshop";
                case LoadSync.PeerState.Inactive: return "Verbindung weg";
                case LoadSync.PeerState.Built:
                    if (s.BuildMs < 0L) return "fertig";
                    return "fertig, Aufbau " + S(s.BuildMs / 1000f) + " s";
                case LoadSync.PeerState.Building:
                    if (s.Load < 0) return "baut";
                    return string.Format("baut {0} %", s.Load);
                case LoadSync.PeerState.Silent: return "keine Rückmeldung";
                default:
                    if (!(s.GraceLeft >= 0f)) return "noch keine Meldung";
                    return "noch keine Meldung, Schonfrist " + S(s.GraceLeft) + " s";
            }
        }

        private static string Join(List<LoadSync.Peer> peers)
        {
            var parts = new List<string>(peers.Count);
            foreach (LoadSync.Peer q in peers) parts.Add(Who(q) + " " + Brief(q));
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Lists the peers matching the filter with their state, or "–" when none match;
        /// NotAwaitedText relies on that dash.
        /// </summary>
        private static string Describe(List<LoadSync.Peer> peers, Func<LoadSync.Peer, bool> which)
        {
            var parts = new List<string>();
            foreach (LoadSync.Peer q in peers)
            {
                if (which(q)) parts.Add(Who(q) + " " + Brief(q));
            }
            return parts.Count != 0 ? string.Join(", ", parts) : "–";
        }

        private static string NotAwaitedText(List<LoadSync.Peer> peers)
        {
            // Remote peers that are neither awaited nor built, such as players without the mod,
            // inactive ones or silent ones.
            string text = Describe(peers, s => !s.IsLocal && !s.Awaited && s.State != LoadSync.PeerState.Built);
            return text != "–" ? " Nicht abgewartet: " + text + "." : "";
        }

        private static string S(float seconds)
        {
            return seconds.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every info line goes both to the plugin log and to the network diagnostics.
        /// </summary>
        private static void Info(string msg)
        {
            Plugin.Log?.LogInfo("[Forge/Load] " + msg);
            NetDiag.Line("Laden: " + msg);
        }

        private static void Warn(string msg)
        {
            Plugin.Log?.LogWarning("[Forge/Load] " + msg);
            NetDiag.Line("Laden (Warnung): " + msg);
        }

        /// <summary>
        /// At most one warning per GraceSeconds across all error sites, while each error's full
        /// text is logged at debug level every time. A failing clock read counts as time 0.
        /// </summary>
        private static void ReportError(string where, Exception e)
        {
            float now;
            try { now = Time.realtimeSinceStartup; }
            catch { now = 0f; }
            if (now - _errorAt >= GraceSeconds)
            {
                _errorAt = now;
                Warn(where + ": " + e.GetType().Name + ": " + e.Message);
            }
            ManualLogSource log = Plugin.Log;
            if (log == null) return;
            log.LogDebug("[Forge/Load] " + where + ": " + (e != null ? e.ToString() : null));
        }

        /// <summary>
        /// Per-player view built fresh by Peers. The -1 defaults mean unknown: no load, no build
        /// time, not built yet, no grace computed.
        /// </summary>
        internal sealed class Peer
        {
            internal Photon.Realtime.Player Player;
            internal int Actor;
            internal bool IsLocal;
            internal bool IsHost;
            internal bool HasMod;
            internal bool Inactive;
            internal bool Heard;
            internal bool Built;
            internal LoadSync.PeerState State;
            internal bool Awaited;
            internal string Name = "";
            internal int Load = -1;
            internal long BuildMs = -1L;
            internal float BuiltAgo = -1f;
            internal float GraceLeft = -1f;
        }

        /// <summary>
        /// One release as recorded for the log and history. Sent and T0 are filled in after the
        /// send, or later by a successful retry.
        /// </summary>
        internal sealed class ReleaseInfo
        {
            internal int Run;
            internal DateTime At;
            internal bool Sent;
            internal double T0;
            internal string Room = "";
            internal string Why = "";
            internal string WhyText = "";
            internal float WaitedSec = -1f;
            internal readonly List<LoadSync.Peer> Missing = new List<LoadSync.Peer>();
            internal readonly List<LoadSync.Peer> Ready = new List<LoadSync.Peer>();
            internal readonly List<LoadSync.Peer> NoMod = new List<LoadSync.Peer>();
        }

        /// <summary>
        /// Diagnostic snapshot filled by Status; the -1 defaults mean not applicable.
        /// </summary>
        internal sealed class StatusInfo
        {
            internal bool InRoom;
            internal bool Offline;
            internal bool Master;
            internal bool InIsland;
            internal bool IsPmf;
            internal SessionPhase Phase;
            internal int Run;
            internal int TrackedRun;
            internal bool HasT0;
            internal double T0;
            internal bool Released;
            internal bool ReleaseSent;
            internal bool OwnDone;
            internal bool ConfigStartTogether;
            internal bool MapKnown;
            internal bool? MapStartTogether;
            internal string NoWait;
            internal string NoWaitText;
            internal float TimeoutSec;
            internal float GraceSec;
            internal float MaxHoldSec;
            internal string Footer;
            internal int Frames;
            internal float LongestFrameMs;
            internal float BuildSec;
            internal bool Measuring;
            internal string Role = "none";
            internal float OwnDoneAgo = -1f;
            internal bool MapBaseStartTogether = true;
            internal float WaitedSec = -1f;
            internal float RemainingSec = -1f;
            internal float HoldSec = -1f;
            internal List<LoadSync.Peer> Players = new List<LoadSync.Peer>();
        }

        /// <summary>
        /// Player states from Peers. Only Building and Pending are awaited by the master.
        /// </summary>
        internal enum PeerState
        {
            NoMod,
            Inactive,
            Built,
            Building,
            Pending,
            Silent
        }
    }
}
