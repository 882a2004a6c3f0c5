using System;
using System.Collections.Generic;
using System.Globalization;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Teams
{
    // Eroberungszonen. Jede verbaute FX-Zone mit dem Effekt „capture“ trägt ihre
    // Zonennummer als Wert; die Nummern ergeben die Buchstaben A, B, C …
    // Mehrere Kästen mit derselben Nummer bilden eine Zone. Ein Spieler im Kasten
    // steht auf der Zone; zwei Seiten gleichzeitig blockieren sie sich. Je volle
    // CaptureTime Sekunden ohne Gegner geht eine Zone an die Seite, spätere
    // Besetzung dreht denselben Zählerstand zurück. Mehr Spieler einer Seite
    // beschleunigen, höchstens auf das Doppelte.
    //
    // Zwei Engines nutzen dieselbe Zählung. „domination“ gibt je gehaltener Zone
    // alle PointsEvery Sekunden einen Punkt. „assault“ lässt die Angreifer eine
    // Zone nach der anderen erobern; jede eroberte Zone bringt Zeitbonus, die
    // letzte den Sieg.
    // Autoritativ bleibt der MasterClient; alle anderen übernehmen den Stand aus
    // dem Roomkey „pmf.cap“.
    internal static class MatchZones
    {
        internal sealed class Zone
        {
            /// <summary>
            /// Clamped to 1..26 when collected, so Letter's numeric fallback is never reached for
            /// zones built by Collect.
            /// </summary>
            internal int Number;                              // 1..26 aus dem Attribut, A=1
            internal readonly List<ForgeEffectZone> Boxes = new List<ForgeEffectZone>();
            internal int Owner = -1;                          // -1 neutral, sonst Teamnummer
            internal int CapSide = -1;                        // Seite, deren Besetzung nachrückt
            /// <summary>
            /// Cap only rises toward Owner again while CapSide equals Owner; a different CapSide
            /// drains it first.
            /// </summary>
            internal float Cap;                               // 0..1; unterhalb von 1 gilt für CapSide
            internal bool Contested;                          // beide Seiten gleichzeitig im Kasten
            /// <summary>
            /// Resized only when the side count changes, otherwise zeroed each tick, so counts
            /// never carry over between ticks.
            /// </summary>
            internal int[] Inside = Array.Empty<int>();        // Spieler je Team, nur diesen Tick

            internal Vector3 Center
            {
                get
                {
                    Vector3 sum = Vector3.zero;
                    int n = 0;
                    foreach (ForgeEffectZone box in Boxes)
                    {
                        if (box == null) continue;
                        sum += box.transform.position;
                        n++;
                    }
                    // With no live box the centre falls back to the world origin instead of
                    // dividing by zero.
                    return n > 0 ? sum / n : Vector3.zero;
                }
            }

            internal string Letter => Number >= 1 && Number <= 26
                ? ((char)('A' + Number - 1)).ToString()
                : Number.ToString(CultureInfo.InvariantCulture);
        }

        internal const string Key = "pmf.cap";
        internal const int Attackers = 0;
        internal const int Defenders = 1;

        private static bool _master;
        private static float _nextPublish;
        private static float _pointsClock;
        private static float[] _published;
        private static int _captured;
        private static bool _declared;

        private static readonly List<Zone> _zones = new List<Zone>();
        private static int _zonesFrame = -1;
        /// <summary>
        /// int.MinValue never matches a real run number, so the first Tick always runs ResetRun.
        /// </summary>
        private static int _run = int.MinValue;
        private static readonly Dictionary<int, Zone> ByNumber = new Dictionary<int, Zone>();
        private static readonly Comparison<Zone> ByNumberOrder = (a, b) => a.Number.CompareTo(b.Number);

        /// <summary>
        /// Reading Zones triggers at most one collection per frame, so callers may read it freely.
        /// </summary>
        internal static IReadOnlyList<Zone> Zones { get { Collect(); return _zones; } }

        // Gipfelsturm: so viele Zonen gehören schon den Angreifern.
        internal static int Captured => _captured;

        /// <summary>
        /// Any exception while reading the config or session counts as inactive rather than
        /// breaking the callers.
        /// </summary>
        internal static bool Active
        {
            get
            {
                try
                {
                    string engine = TeamState.Config.Engine;
                    return (engine == "domination" || engine == "assault")
                        && SessionState.Room.Phase == SessionPhase.Running
                        && LaunchPlan.FlightMode != "edit";
                }
                catch { return false; }
            }
        }

        internal static bool Assault => TeamState.Config.Engine == "assault";

        // Gipfelsturm: jede eroberte Zone legt Sekunden auf die Uhr.
        internal static float TimeBonus
        {
            get
            {
                try
                {
                    GameSpec spec = TeamState.Config.Game;
                    return spec != null && spec.Engine == "assault"
                        ? _captured * spec.ZoneR.BonusTime : 0f;
                }
                catch { return 0f; }
            }
        }

        // Mehrere Kästen mit derselben Nummer gehören zu einer Zone; der Zählerstand
        // bleibt an der Zone, die Kästen werden je Bild neu eingesammelt.
        private static void Collect()
        {
            // Nur einmal je Bild sammeln.
            int frame = Time.frameCount;
            // Tick and Zones may both call this in one frame; the frame number keeps the box lists
            // from being rebuilt twice.
            if (frame == _zonesFrame) return;
            _zonesFrame = frame;
            Dictionary<int, Zone> byNumber = ByNumber;
            byNumber.Clear();
            foreach (Zone zone in _zones) zone.Boxes.Clear();
            // Existing zones are seeded first, so Owner, CapSide and Cap survive while their boxes
            // are re-gathered.
            foreach (Zone zone in _zones) byNumber[zone.Number] = zone;
            foreach (ForgeEffectZone box in ForgeEffectZone.Active)
            {
                if (box == null || box.Effects == null) continue;
                foreach (EffectSpec effect in box.Effects)
                {
                    if (effect == null || !string.Equals(effect.Kind, "capture", StringComparison.OrdinalIgnoreCase)) continue;
                    // Rounded, then clamped: 2.6 becomes zone 3 (C), 0 becomes 1 (A), 40 becomes
                    // 26 (Z).
                    int number = Mathf.Clamp(Mathf.RoundToInt(effect.Amount), 1, 26);
                    if (!byNumber.TryGetValue(number, out Zone zone)) byNumber[number] = zone = new Zone { Number = number };
                    // One box carrying two capture effects with the same number is listed only
                    // once.
                    if (!zone.Boxes.Contains(box)) zone.Boxes.Add(box);
                }
            }
            // A zone whose boxes are all gone this frame drops out of _zones and of the next
            // frame's seed, so its progress is lost.
            _zones.Clear();
            foreach (Zone zone in byNumber.Values)
                if (zone.Boxes.Count > 0) _zones.Add(zone);
            // Sorting by number fixes the assault order A, B, C and lines up the published array
            // indexes with every client.
            _zones.Sort(ByNumberOrder);
        }

        // ---------------- Laufzeit: nur der MasterClient ----------------

        internal static void Tick(float dt)
        {
            if (!Active)
            {
                _master = false;
                return;
            }
            Collect();
            if (_zones.Count == 0) return;
            RoomSnapshot room = SessionState.Room;
            // A new run wipes progress, points clock and the last published array, so the first
            // publish of the run always goes out.
            if (room.Run != _run) ResetRun(room.Run);
            TeamConfig cfg = TeamState.Config;
            GameSpec game = cfg.Game;
            // At least two sides are counted even when the config names fewer teams.
            int sides = Math.Max(2, cfg.TeamCount);
            bool assault = game.Engine == "assault";
            // Every client counts occupants, so Contested and Inside are local values and are
            // never published.
            CountInside(sides);
            if (!PhotonNetwork.IsMasterClient) { _master = false; Adopt(); return; }
            // On first becoming master the published state is taken over once before this client
            // starts stepping zones.
            if (!_master) { _master = true; Adopt(); }
            if (StartCountdown.MatchStarted(room, out _)
                && TeamState.Winner < 0 && !TeamState.InGrace)
            {
                ZoneRules zoneRules = game.ZoneR;
                // Gipfelsturm: nur die nächste noch nicht eroberte Zone zählt.
                for (int i = 0; i < _zones.Count; i++)
                {
                    Zone zone = _zones[i];
                    // Only the zone at index _captured advances in assault; earlier ones stay
                    // owned, later ones stay frozen.
                    if (assault && i != _captured) continue;
                    StepZone(zone, zoneRules.CaptureTime, dt, assault);
                    if (assault && zone.Owner == Attackers) OnAssaultCaptured(game, zone);
                }
                if (!assault) ScorePoints(zoneRules.PointsEvery, dt);
            }
            // Publishing runs even before the start and after a winner, so clients keep the final
            // state.
            if (room.Phase == SessionPhase.Running) Publish(false);
        }

        private static void ResetRun(int run)
        {
            _run = run;
            foreach (Zone zone in _zones)
            {
                zone.Owner = -1;
                zone.CapSide = -1;
                zone.Cap = 0f;
            }
            _captured = 0;
            _pointsClock = 0f;
            _published = null;
            _declared = false;
        }

        private static void CountInside(int sides)
        {
            foreach (Zone zone in _zones)
            {
                // When the team count changes the array is replaced, otherwise reused.
                if (zone.Inside.Length != sides) zone.Inside = new int[sides];
                else Array.Clear(zone.Inside, 0, sides);
            }
            List<Character> all = Character.AllCharacters;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                if (ch == null || ch.data == null || ch.data.dead || ch.data.fullyPassedOut
                    || !ch.IsPlayerControlled)
                    continue;
                int team = TeamRules.TeamOf(ch);
                // Players without a team or beyond the counted sides never occupy a zone.
                if (team < 0 || team >= sides) continue;
                Vector3 pos = ch.Center;
                bool counted = false;
                foreach (Zone zone in _zones)
                {
                    foreach (ForgeEffectZone box in zone.Boxes)
                        if (box != null && box.Inside(pos)) { zone.Inside[team]++; counted = true; break; }
                    if (counted) break;
                }
            }
        }

        // CaptureTime gilt für einen Spieler; jeder weitere der Seite beschleunigt
        // um ein Viertel, höchstens auf das Doppelte.
        private static void StepZone(Zone z, float captureTime, float dt, bool assault)
        {
            int inside = -1;
            int sides = 0;
            int count = 0;
            for (int t = 0; t < z.Inside.Length; t++)
                if (z.Inside[t] > 0) { sides++; inside = t; count = z.Inside[t]; }
            z.Contested = sides > 1;
            // Example: CaptureTime 10 and 3 players give 0.1 × 1.5 = 0.15 per second, about 6.7 s;
            // from 5 players the factor stays at 2. CaptureTime below 1 counts as 1.
            float gain = 1f / Mathf.Max(1f, captureTime) * Mathf.Min(2f, 1f + 0.25f * (count - 1));
            // Contested zones and empty zones both stop here; only the empty case moves the
            // counter.
            if (sides != 1)
            {
                // In der leeren Zone fällt ein neutraler Zählerstand mit halber
                // Geschwindigkeit zurück, eine gehaltene Zone füllt sich wieder auf.
                if (sides == 0)
                {
                    if (z.Owner < 0 && z.Cap > 0f) z.Cap = Mathf.Max(0f, z.Cap - gain * 0.5f * dt);
                    else if (z.Owner >= 0 && z.CapSide == z.Owner && z.Cap < 1f)
                        z.Cap = Mathf.Min(1f, z.Cap + gain * 0.5f * dt);
                    // Once a neutral counter drains to zero nobody keeps a head start.
                    if (z.Owner < 0 && z.Cap <= 0f) z.CapSide = -1;
                }
                return;
            }
            // Im Gipfelsturm erobern nur die Angreifer; Verteidiger allein drücken
            // einen neutralen Zählerstand zurück.
            if (assault && inside != Attackers)
            {
                // Defenders never take ownership in assault and never push back a zone the
                // attackers already own.
                if (z.Owner < 0 && z.Cap > 0f) z.Cap = Mathf.Max(0f, z.Cap - gain * dt);
                return;
            }
            // The owner standing alone refills the counter and reclaims CapSide after a contest.
            if (z.Owner == inside) { z.CapSide = inside; z.Cap = Mathf.Min(1f, z.Cap + gain * dt); return; }
            // A different side must first drain the other side's counter to zero before its own
            // progress starts.
            if (z.CapSide >= 0 && z.CapSide != inside)
            {
                z.Cap -= gain * dt;
                if (z.Cap <= 0f)
                {
                    if (z.Owner >= 0) TeamLog.Info($"Zone {z.Letter} neutralisiert (vorher {TeamState.LogName(z.Owner)}).");
                    z.Owner = -1;
                    z.CapSide = inside;
                    // Any leftover of this tick's gain is dropped; capture starts from zero on the
                    // next tick.
                    z.Cap = 0f;
                }
                return;
            }
            z.CapSide = inside;
            z.Cap += gain * dt;
            if (z.Cap >= 1f)
            {
                z.Cap = 1f;
                z.Owner = inside;
                TeamLog.Info($"Zone {z.Letter} erobert: {TeamState.LogName(inside)}.");
                // A new owner is published on the next Tick rather than after the usual delay.
                _nextPublish = 0f;
            }
        }

        // ---------------- Gipfelsturm: eine Zone nach der anderen ----------------

        private static void OnAssaultCaptured(GameSpec g, Zone z)
        {
            // Nur die aktive löst weiter; alles andere lief bereits an ihr vorbei.
            if (_zones.IndexOf(z) != _captured) return;
            // Index check keeps one capture from counting twice within a tick.
            _captured++;
            // Neuer Stand sofort veröffentlichen.
            _nextPublish = 0f;
            if (_captured >= _zones.Count)
            {
                // _declared keeps the winner from being declared again on later ticks.
                if (_declared) return;
                _declared = true;
                TeamLog.Info($"Gipfelsturm: alle {_zones.Count} Zonen erobert – Angreifer gewinnen.");
                // Forced so clients see the final zone before the winner is announced.
                Publish(true);
                TeamMatch.DeclareWinner(Attackers, "assault");
                return;
            }
            TeamLog.Info($"Gipfelsturm: Zone {z.Letter} erobert ({_captured}/{_zones.Count}), +{g.ZoneR.BonusTime:0} s.");
        }

        // ---------------- Punkte aus Zonen ----------------

        private static void ScorePoints(float every, float dt)
        {
            _pointsClock += dt;
            // At most one point per zone per tick; the remainder is kept so the interval does not
            // drift.
            if (_pointsClock < every) return;
            _pointsClock -= every;
            foreach (Zone zone in _zones)
                if (zone.Owner >= 0) MatchScore.AddSide(zone.Owner, 1);
        }

        // ---------------- Roomkeys ----------------
        // Je Zone drei Zahlen: Besitz, Kappungsseite, Kappungsstand (100 Schritte).

        private static void Publish(bool force)
        {
            float now = Time.unscaledTime;
            if (!force && now < _nextPublish) return;
            // Layout: three values per zone in sorted order, then _captured as the last element;
            // Adopt reads the same layout.
            float[] values = new float[_zones.Count * 3 + 1];
            for (int i = 0; i < _zones.Count; i++)
            {
                values[i * 3] = _zones[i].Owner;
                values[i * 3 + 1] = _zones[i].CapSide;
                // Rounded to hundredths so tiny changes do not alter the payload.
                values[i * 3 + 2] = Mathf.Round(_zones[i].Cap * 100f) / 100f;
            }
            values[values.Length - 1] = _captured;
            // Within 0.02 of the last sent array counts as unchanged, so a slowly moving counter
            // goes out only in steps.
            if (!force && _published != null && Same(values, _published))
            {
                _nextPublish = now + 0.25f;
                return;
            }
            Hashtable props = new Hashtable { { Key, values } };
            // _published is kept only on success, so a failed send is retried after 0.25 s.
            if (SessionState.SetRoom(props, null, "Zonen")) _published = values;
            _nextPublish = now + 0.25f;
        }

        private static bool Same(float[] a, float[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (Mathf.Abs(a[i] - b[i]) > 0.02f) return false;
            return true;
        }

        private static void Adopt()
        {
            if (!(SessionState.RoomValue(Key) is float[] values) || values.Length < 1) return;
            // Only as many zones as both sides know are applied; extra local zones keep their
            // state.
            int n = Math.Min(_zones.Count, (values.Length - 1) / 3);
            for (int i = 0; i < n; i++)
            {
                _zones[i].Owner = (int)values[i * 3];
                _zones[i].CapSide = (int)values[i * 3 + 1];
                _zones[i].Cap = values[i * 3 + 2];
            }
            // _captured is taken even if fewer zones were applied.
            _captured = (int)values[values.Length - 1];
        }

        internal static void Reset()
        {
            _zones.Clear();
            _zonesFrame = -1;
            _run = int.MinValue;
            _master = false;
            _captured = 0;
            _published = null;
        }

        // ---------------- Start ----------------

        [PmfBoot(112)]
        internal static void Boot(BootContext ctx)
        {
            GameObject host = ctx?.Host;
            if (host == null)
            {
                host = new GameObject("LorviNex_Zones");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt;

            private void Update()
            {
                try { Tick(Time.deltaTime); }
                catch (Exception e)
                {
                    // The same failure is logged at most once every 10 seconds instead of every
                    // frame.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Zonen: " + e.Message);
                }
            }
        }
    }
}
