/*
 * Keeps the Photon connection sending during long build work and measures the longest stretch
 * between two signs of life. Begin and End form a nestable bracket tied to the active scene. The
 * outermost Begin resets the measurement, looks for a connected peer and turns runInBackground on;
 * the matching End restores that setting and logs the result. In between, callers use Tick from
 * tight loops or call Pump directly. Every Pump first records the gap since the previous call and
 * then, while active, flushes queued outgoing commands of the game peer and of a connected voice
 * peer. All state is static and shared, so only one bracket runs at a time.
 */
using System.Diagnostics;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine.SceneManagement;

namespace LorviNex.Build
{
    // Photon im Mehrspieler wachhalten und die längste Pause messen.
    internal static class NetKeepAlive
    {
        /// <summary>
        /// Minimum seconds between two non-forced pumps, so a caller that pumps constantly sends at
        /// most five times per second.
        /// </summary>
        private const float Interval = 0.2f;
        /// <summary>
        /// Upper bound on SendOutgoingCommands calls per peer in one pump; the loop stops earlier
        /// once a call returns false.
        /// </summary>
        private const int MaxPerPump = 8;
        /// <summary>
        /// A single gap of this many seconds or more triggers the one-time warning in Measure and
        /// the warning form of the final report.
        /// </summary>
        private const double WarnGapSeconds = 10.0;

        /// <summary>
        /// True only while a connected peer exists and sending has not been switched off by a lost
        /// connection or an exception; measuring can go on without it.
        /// </summary>
        private static bool _active;
        private static float _last;
        /// <summary>
        /// Counts pump passes that reached the peers, not individual commands.
        /// </summary>
        private static int _sends;
        /// <summary>
        /// Call counter for the 1-in-256 filter in Tick; Begin resets it.
        /// </summary>
        private static int _tick;
        /// <summary>
        /// The runInBackground value saved by Begin, plus a flag so that Close restores it once and
        /// only when Begin changed it.
        /// </summary>
        private static bool _backgroundBefore;
        private static bool _backgroundSet;
        private static PhotonPeer _voice;

        /// <summary>
        /// Set from Begin until Close; while it is set, every Pump measures a gap, even offline.
        /// </summary>
        private static bool _measuring;
        private static bool _online;
        /// <summary>
        /// Stopwatch timestamps for the bracket start, the previous measurement and the end of the
        /// longest gap; _maxGap is in ticks.
        /// </summary>
        private static long _begin;
        private static long _lastCall;
        private static long _maxGap;
        private static long _maxGapEnd;
        /// <summary>
        /// Label set by Pump(string); the gap measured at the next call is credited to it.
        /// </summary>
        private static string _where;
        private static string _maxGapWhere;
        /// <summary>
        /// Limits the live warning to one per bracket.
        /// </summary>
        private static bool _gapWarned;

        // Klammern zählen – getrennt schließende Aufrufer dürfen die ganze Messung nicht abreißen.
        private static int _depth;
        // Zu welcher Szene die Klammern gehören. Eine aus der vorigen Szene geerbte Klammer darf nicht
        // blind weiterzählen.
        private static int _sceneHandle;

        // ---- Klammer: Begin/End ----
        internal static void Begin()
        {
            // The active scene's handle marks which scene an open bracket belongs to.
            int scene = (int)SceneManager.GetActiveScene().handle;
            if (_depth > 0)
            {
                if (scene == _sceneHandle)
                {
                    _depth++;
                    // A nested Begin in the same scene only deepens the bracket and forces a send;
                    // the measurement and saved state stay unchanged.
                    Pump(true);
                    return;
                }
                // Klammer einer anderen Szene: sie ist tot, also schließen und neu anfangen.
                Plugin.Log.LogWarning(string.Format("[Forge] Photon-Keepalive: {0} offene Klammer(n) aus der vorigen Szene – geschlossen, neu begonnen.", _depth));
                // Closing without a report discards the stale measurement and restores
                // runInBackground before the fresh start below.
                Close(false);
            }
            _depth = 1;
            _sceneHandle = scene;
            _gapWarned = false;

            _active = false; _sends = 0; _tick = 0; _measuring = true;

            // Both values start at the same timestamp, so the first measured gap runs from Begin.
            _begin = _lastCall = Stopwatch.GetTimestamp();
            _maxGap = 0; _maxGapEnd = _begin; _maxGapWhere = null;
            _where = null;

            // Im Offline-Modus ist „getrennt" der Normalfall – nichts ist kaputt.
            _online = Peer() != null;
            // Offline or unconnected: measuring stays on, sending stays off, and runInBackground
            // is left untouched.
            if (!_online) return;

            _active = true;
            // The voice peer is looked up once per bracket and cleared again in Close.
            _voice = VoicePeer();
            _last = UnityEngine.Time.realtimeSinceStartup;

            // Auch im Hintergrund (Alt-Tab) weiterlaufen; Close stellt den alten Wert wieder her.
            _backgroundBefore = UnityEngine.Application.runInBackground;
            _backgroundSet = true;
            UnityEngine.Application.runInBackground = true;
            Pump(true);
        }

        internal static void End()
        {
            // An End without a matching Begin is ignored, so the depth never goes negative.
            if (_depth <= 0) return;
            _depth--;
            // Innere Aufrufer dürfen die ganze Messung nicht abreißen.
            if (_depth > 0) { Pump(true); return; }
            // Only the outermost End closes with a report.
            Close(true);
        }

        private static void Close(bool report)
        {
            _depth = 0;

            if (_measuring)
            {
                // A final Measure covers the stretch from the last pump up to the close.
                Measure();
                _measuring = false;
                if (report) ReportGap();
            }

            bool wasActive = _active;
            // One last forced send before sending stops.
            if (wasActive) Pump(true);
            _active = false;
            _voice = null;
            if (_backgroundSet) { UnityEngine.Application.runInBackground = _backgroundBefore; _backgroundSet = false; }

            if (report && wasActive)
                Plugin.Log.LogInfo(string.Format("[Forge] Photon während des Aufbaus wachgehalten: {0} Sendevorgänge.", _sends));
        }

        // ---- Heartbeat ----
        internal static void Tick()
        {
            // Outside a bracket the call costs only this check.
            if (!_active && !_measuring) return;
            // Wird aus engen Schleifen gerufen; nur jeder 256. Aufruf pumpt.
            if ((++_tick & 0xFF) != 0) return;
            // Reached only when the counter's low eight bits are zero, meaning the 256th, 512th
            // and later calls after Begin; Pump's interval throttle still applies.
            Pump(false);
        }

        // Mit Ortsangabe, damit die Meldungen am Ende sagen, was gerade lief.
        internal static void Pump(string where)
        {
            Pump();
            // The label is set after the pump, so the gap just measured keeps the previous label
            // and the next gap gets this one.
            _where = where;
        }

        // Höchstens alle Interval Sekunden (außer mit force) und je Peer höchstens MaxPerPump Sendevorgänge.
        internal static void Pump(bool force = false)
        {
            // Measuring runs before the active and interval checks, so every pump call counts as a
            // sign of life, even a throttled or offline one.
            if (_measuring) Measure();
            if (!_active) return;

            float now = UnityEngine.Time.realtimeSinceStartup;
            // Example: last pump at 10.05 s and now 10.20 s gives 0.15 s, which is under 0.2, so
            // the pass is skipped unless forced.
            if (!force && now - _last < Interval) return;
            _last = now;

            try
            {
                PhotonPeer p = Peer();
                // Connection lost during the bracket: sending stops for the rest of it while
                // measuring continues.
                if (p == null)
                {
                    _active = false;
                    Plugin.Log.LogInfo(string.Format("[Forge] Photon-Keepalive: keine Verbindung mehr – nach {0} Sendevorgängen nichts mehr zu senden.", _sends));
                    return;
                }
                // Keeps sending while SendOutgoingCommands returns true, at most MaxPerPump times.
                for (int i = 0; i < MaxPerPump && p.SendOutgoingCommands(); i++) { }
                // Danach den Sprach-Peer, falls verbunden.
                if (_voice != null && _voice.PeerState == PeerStateValue.Connected)
                    for (int i = 0; i < MaxPerPump && _voice.SendOutgoingCommands(); i++) { }
                _sends++;
            }
            catch (System.Exception ex)
            {
                // Einmal melden und abschalten – nicht jeden Aufruf loggen.
                Plugin.Log.LogWarning("[Forge] Photon-Keepalive abgeschaltet: " + ex.Message);
                _active = false;
            }
        }

        // ---- Messung: längster Abstand zwischen zwei Lebenszeichen ----
        private static void Measure()
        {
            long now = Stopwatch.GetTimestamp();
            // Gap in Stopwatch ticks since the previous Measure; the longest gap is stored with
            // its end time and label.
            long gap = now - _lastCall;
            if (gap > _maxGap) { _maxGap = gap; _maxGapEnd = now; _maxGapWhere = _where; }
            _lastCall = now;

            if (_gapWarned) return;
            // Example: at a frequency of 10,000,000 ticks per second, a gap of 120,000,000 ticks
            // is 12.0 s, which reaches WarnGapSeconds and warns once.
            double seconds = (double)gap / Stopwatch.Frequency;
            if (seconds < WarnGapSeconds) return;

            _gapWarned = true;
            Plugin.Log.LogWarning(
                string.Format("[Forge] Photon: {0:0.0} s ohne Lebenszeichen", seconds)
                + (string.IsNullOrEmpty(_where) ? "" : " in „" + _where + "“")
                + (_online ? "" : " (offline gemessen)")
                + string.Format(". Ab etwa {0:0} s droht im Mehrspieler die Trennung (DisconnectByServerTimeout) – ", WarnGapSeconds)
                + "dort fehlt ein NetKeepAlive.Pump() bzw. eine Scheibengrenze.");
        }

        private static void ReportGap()
        {
            double freq = Stopwatch.Frequency;
            double worst = _maxGap / freq;
            // Position of the worst gap, taken as its end measured in seconds from Begin.
            double pos = (_maxGapEnd - _begin) / freq;
            string where = string.IsNullOrEmpty(_maxGapWhere) ? "" : " in „" + _maxGapWhere + "“";
            string text = string.Format("[Forge] Längste Lücke zwischen zwei Photon-Lebenszeichen: {0:0.0} s", worst)
                + where + string.Format(" (endete {0:0.0} s nach Aufbau-Beginn", pos)
                + (_online ? ")" : ", offline gemessen)");
            if (worst >= WarnGapSeconds)
                Plugin.Log.LogWarning(text + string.Format(". Ab etwa {0:0} s droht im Mehrspieler die Trennung ", WarnGapSeconds)
                    + "(DisconnectByServerTimeout) – dort fehlt ein NetKeepAlive.Pump().");
            else
                Plugin.Log.LogInfo(text + ".");
        }

        // Peer des Sprach-Clients, per Reflection geholt.
        private static PhotonPeer VoicePeer()
        {
            try
            {
                // Looks up the voice client type by name, reads its static Instance and then its
                // Client property as a LoadBalancingClient; a missing step or any exception yields
                // null.
                var t = AccessTools.TypeByName("Photon.Voice.PUN.PunVoiceClient");
                object pvc = t != null ? AccessTools.Property(t, "Instance")?.GetValue(null) : null;
                if (pvc == null) return null;
                var client = AccessTools.Property(pvc.GetType(), "Client")?.GetValue(pvc)
                             as Photon.Realtime.LoadBalancingClient;
                return client?.LoadBalancingPeer;
            }
            catch { return null; }
        }

        private static PhotonPeer Peer()
        {
            try
            {
                // Offline mode counts as having no peer.
                if (Photon.Pun.PhotonNetwork.OfflineMode) return null;
                // Only a peer in the Connected state is returned; every other state and any
                // exception yields null.
                if (Photon.Pun.PhotonNetwork.NetworkingClient?.LoadBalancingPeer is PhotonPeer peer
                    && peer.PeerState == PeerStateValue.Connected)
                    return peer;
            }
            catch { }
            return null;
        }
    }
}
