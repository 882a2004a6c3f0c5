/*
 * Runs a host-driven map show in which up to 12 workshop maps are played in order and each player
 * gets points per map. The Runner component calls Tick every 0.25 s. On the host, Tick scores a
 * finished run and advances Index. When the session returns to the airport, it chooses the next
 * map and counts down, then launches or arms the flight. Every change is published as an object
 * array under the room key "pmf.show". Guests rebuild state, countdown and scoreboard from that
 * array through Read, ReadExtra and ReadTotals. Boot binds the settings, attaches the components
 * and hooks Reset to leaving the room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport
{
    // Die Mapshow: der Gastgeber hängt im Flughafen mehrere Karten an. Jede ist einmal an der Reihe,
    // mitgespielt gibt 1 Punkt, gewonnen 1+3. Nach einem Lauf startet die nächste Karte nach dem Countdown.
    internal static class LobbyPlaylist
    {
        /// <summary>
        /// Id is used to build the map folder path and is matched case-insensitively against the
        /// active map. Title is only for display and logs.
        /// </summary>
        internal sealed class Entry { internal string Id, Title; }

        /// <summary>
        /// One player's running tally across the show. Key comes from TeamRules.KeyOf, so a player
        /// stays the same entry between maps.
        /// </summary>
        internal sealed class Total { internal string Key, Name; internal int Points, Wins, Played; }

        internal static readonly List<Entry> List = new List<Entry>();
        internal static readonly float[] DelaySteps = { 5f, 10f, 15f, 30f, 60f };
        /// <summary>
        /// Taking part scores PointsPlay. A win adds PointsWin on top, so a winner gains 4 and
        /// everyone else 1.
        /// </summary>
        internal const int PointsPlay = 1, PointsWin = 3;

        /// <summary>
        /// Filled only on the host. Guests never write here and rebuild their view from the room
        /// property in ReadTotals.
        /// </summary>
        private static readonly Dictionary<string, Total> Totals = new Dictionary<string, Total>();
        private static ConfigEntry<float> _delay;
        private static ConfigEntry<bool> _countWins;
        /// <summary>
        /// Run number that was last scored, so a run is scored at most once. Start sets it to the
        /// room's current run, so the run already in the room is not scored as the first map.
        /// </summary>
        private static int _scoredRun = int.MinValue;
        /// <summary>
        /// _nextAt is the unscaled time the countdown ends, with -1 meaning no countdown.
        /// _chooseRetryAt throttles repeated map choosing during the countdown.
        /// </summary>
        private static float _nextAt = -1f, _chooseRetryAt;
        /// <summary>
        /// Phase seen on the previous tick, used to detect the moment the session enters the
        /// airport.
        /// </summary>
        private static SessionPhase _lastPhase = SessionPhase.Airport;

        private const float DefaultDelay = 15f;

        // Pause zwischen den Läufen (s), 3–300.
        internal static float Delay
        {
            // Without a bound config the default of 15 s is used. Any stored value is clamped, so
            // 500 reads as 300.
            get { return Mathf.Clamp(_delay?.Value ?? DefaultDelay, 3f, 300f); }
            set
            {
                // Without config the value is dropped, but the state is still republished.
                if (_delay != null) _delay.Value = Mathf.Clamp(value, 3f, 300f);
                Publish();
            }
        }

        // Siege zählen (Einstellung, wird mit dem Zustand veröffentlicht).
        internal static bool CountWins { get { return _countWins?.Value ?? true; } set { if (_countWins != null) _countWins.Value = value; Publish(); } }

        internal static bool Running { get; private set; }
        internal static int Index { get; private set; }
        internal static bool Finished { get; private set; }

        internal static bool Add(string id, string title)
        {
            // Same limit of 12 that CanAdd reports. An empty id is refused.
            if (string.IsNullOrEmpty(id) || List.Count >= 12) return false;
            // A missing title, or one equal to the id, is looked up in the workshop library by
            // case-insensitive id. It falls back to the id itself.
            if (string.IsNullOrEmpty(title) || title == id)
                title = System.Linq.Enumerable.FirstOrDefault(WorkshopLibrary.Entries, delegate(WorkshopLibrary.Entry e) { return string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase); })?.Title ?? id;
            List.Add(new Entry { Id = id, Title = title });
            Publish();
            return true;
        }

        internal static int IndexOf(string id)
        {
            // Returns -1 for an empty id or no match, otherwise the first case-insensitive match.
            return string.IsNullOrEmpty(id) ? -1 : List.FindIndex(delegate(Entry e) { return string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase); });
        }

        internal static bool CanAdd { get { return List.Count < 12; } }

        // Entfernen nur, solange die Show noch nicht läuft.
        internal static void RemoveAt(int i)
        {
            // Ignored without error while the show runs or when the index is out of range.
            if (Running || i < 0 || i >= List.Count) return;
            List.RemoveAt(i); Publish();
        }

        internal static void Clear()
        {
            if (Running) return;
            // Unlike RemoveAt, this also drops the scoreboard and the finished flag.
            List.Clear(); Totals.Clear(); Finished = false; Publish();
        }

        internal static bool Start(out string de, out string en)
        {
            de = en = "";
            if (!PhotonNetwork.IsMasterClient)
            { de = "Nur der Gastgeber startet die Show."; en = "Only the host starts the show."; return false; }
            if (List.Count < 2)
            { de = "Für eine Show mindestens zwei Karten anhängen."; en = "Add at least two maps for a show."; return false; }
            // Starting always begins a fresh scoreboard from the first map.
            Totals.Clear(); Running = true; Finished = false; Index = 0;
            _scoredRun = SessionState.Room.Run;
            TeamLog.Info($"Show gestartet: {List.Count} Karten – {string.Join(", ", System.Linq.Enumerable.Select(List, delegate(Entry e) { return e.Title; }))}.");
            Publish();
            // Chooses map 1 and schedules its start 3 s later through SetNext.
            return FlyCurrent(out de, out en, delay: true);
        }

        internal static void Stop()
        {
            if (!Running) return;
            // Index and Totals stay as they are, so the board keeps showing the partial result.
            Running = false; _nextAt = -1f;
            TeamLog.Info("Show beendet (Gastgeber).");
            Publish();
        }

        // --- Ablauf (nur Gastgeber) -----------------------------------------------

        private static bool FlyCurrent(out string de, out string en, bool delay = true, bool quiet = false)
        {
            de = en = "";
            // Out-of-range Index returns false with both messages left empty.
            if (Index < 0 || Index >= List.Count) return false;
            Entry e = List[Index];
            string path = null;
            // If the maps root cannot be resolved, null is passed on and ChooseMap decides the
            // outcome.
            try { path = System.IO.Path.Combine(Editor.EditorSession.MapsRoot(), e.Id); } catch { path = null; }
            if (!LobbyHost.ChooseMap(path, out de, out en))
            {
                if (!quiet) TeamLog.Warn($"Show: Karte „{e.Title}“ lässt sich nicht wählen – {de}");
                return false;
            }
            TeamLog.Info($"Show: Karte {Index + 1}/{List.Count} „{e.Title}“ gewählt" + (delay ? " – Start gleich." : " – Start nach dem Countdown."));
            // With delay false the caller sets the countdown itself.
            if (delay) SetNext(3f);
            return true;
        }

        private static bool CurrentChosen()
        {
            // True only when the lobby's active map id equals the current entry's id.
            return Index >= 0 && Index < List.Count
                && string.Equals(LobbyCurrentId(), List[Index].Id, StringComparison.OrdinalIgnoreCase);
        }

        private static void Tick()
        {
            bool host = PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
            // Non-hosts still track the phase, so a client that becomes host does not see a stale
            // transition into the airport.
            if (!host) { _lastPhase = SessionState.Room.Phase; return; }

            RoomSnapshot s = SessionState.Room;
            SessionPhase ph = s.Phase;

            if (Running)
            {
                // Steht ein Sieger fest, den Lauf noch im Lauf oder am Ende werten.
                if (TeamState.Winner >= 0 && _scoredRun != s.Run && (ph == SessionPhase.Ended || ph == SessionPhase.Running)) ScoreRound(s.Run);

                // Zurück im Flughafen: ungewerteten Lauf werten, nächste Karte wählen, Countdown setzen.
                if (ph == SessionPhase.Airport && _lastPhase != SessionPhase.Airport)
                {
                    // A run that ended without a known winner is scored here, so everyone who took
                    // part still gets the participation point.
                    if (_scoredRun != s.Run) ScoreRound(s.Run);
                    // ScoreRound may have called Finish after the last map, which clears Running
                    // and sets Finished.
                    if (Running && !Finished && Index < List.Count)
                    {
                        string dm, en;
                        if (!FlyCurrent(out dm, out en, delay: false, quiet: true))
                            TeamLog.Info("Show: nächste Karte noch nicht wählbar (noch nicht alle zurück?) – neuer Versuch während des Countdowns.");
                        // The first retry comes 2 s later. The countdown is set even if choosing
                        // failed, because players may still be returning.
                        _chooseRetryAt = Time.unscaledTime + 2f;
                        SetNext(Delay);
                        TeamLog.Info($"Show: Countdown {Delay:0} s bis Karte {Index + 1}/{List.Count} „{List[Index].Title}“.");
                    }
                }

                // Während des Countdowns alle 2 s erneut wählen, solange die Karte noch nicht gewählt ist.
                if (ph == SessionPhase.Airport && _nextAt > 0f && Time.unscaledTime >= _chooseRetryAt
                    && Time.unscaledTime < _nextAt && !CurrentChosen())
                {
                    _chooseRetryAt = Time.unscaledTime + 2f;
                    string dm, en;
                    FlyCurrent(out dm, out en, delay: false, quiet: true);
                }

                // Countdown over: the map is chosen again if needed, otherwise the flight starts.
                if (ph == SessionPhase.Airport && _nextAt > 0f && Time.unscaledTime >= _nextAt)
                {
                    _nextAt = -1f;
                    Publish();
                    string de, en;
                    // If no map is chosen or a different one is active, choosing is tried once
                    // more with a new 3 s delay. If that fails, the show stops.
                    if (s.Cid == null || !string.Equals(LobbyCurrentId(), List[Index].Id, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!FlyCurrent(out de, out en))
                            Stop();
                    }
                    else if (!LobbyStart.Multiplayer)
                    {
                        string stW;
                        // Single-player lobbies start the flight directly. A failure stops the
                        // show.
                        if (!WorkshopPanel.StartFlight(List[Index].Id, "play", out stW))
                        { TeamLog.Warn("Show: Abflug – " + stW); Stop(); }
                        else TeamLog.Info($"Show: Start Karte {Index + 1}/{List.Count} (allein).");
                    }
                    else
                    {
                        // In multiplayer the start is armed. A NeedsForce result starts it at once
                        // through ForceNow.
                        LobbyArm.Result armed = LobbyArm.StartOrArm(out de, out en);
                        TeamLog.Info($"Show: Start Karte {Index + 1}/{List.Count} – {armed}{(de.Length > 0 ? " (" + de + ")" : "")}.");
                        if (armed == LobbyArm.Result.NeedsForce) LobbyArm.ForceNow(out en, out de);
                    }
                }
            }

            _lastPhase = ph;
        }

        // Wertung aller, die am Lauf teilnahmen: einen Punkt fürs Mitmachen, dazu drei bei einem
        // Team-Sieg. Bei Solo-Gewinn gewinnt jede fertige Person für sich.
        private static void ScoreRound(int run)
        {
            // Marks the run first, so a later tick in the same run does not score it again.
            _scoredRun = run;
            Score();
            Index++;
            // Example: with 3 maps, scoring the third raises Index to 3, which is not below 3, so
            // the show finishes.
            if (Index >= List.Count) Finish();
            Publish();
        }

        private static string LobbyCurrentId()
        {
            return Launch.LaunchPlan.ActiveMapId ?? "";
        }

        private static void Score()
        {
            // Winner is a team number. Only 0 to 15 counts as a team win, and a negative value
            // gives everyone participation points only.
            int win = TeamState.Winner;
            // When the race decides winners, each qualified character wins on its own, regardless
            // of team.
            bool solo = MatchRace.DecidesWinners;
            List<string> names = new List<string>();
            foreach (Photon.Realtime.Player p in TeamState.ActivePlayers())
            {
                string key = TeamRules.KeyOf(p);
                if (key == null) continue;
                Total t;
                if (!Totals.TryGetValue(key, out t)) Totals[key] = t = new Total { Key = key };
                // The display name is refreshed every round. A player without a nickname appears
                // as "#" and the actor number.
                t.Name = string.IsNullOrEmpty(p.NickName) ? "#" + p.ActorNumber : p.NickName;
                // Example in team mode: Winner 1 means a player in team 1 gets 1+3 = 4, and a
                // player in team 0 gets 1.
                bool won = solo ? MatchRace.IsQualified(CharOf(p)) : (win >= 0 && win < 16 && TeamRules.TeamOf(p) == win);
                t.Played++;
                t.Points += PointsPlay + (won ? PointsWin : 0);
                if (won) t.Wins++;
                names.Add(t.Name + " " + (won ? "+" + (PointsPlay + PointsWin) : "+" + PointsPlay));
            }
            TeamLog.Info($"Show: Wertung Karte {Index + 1}/{List.Count} – {string.Join(", ", names)}.");
        }

        // Die gesteuerte Spielfigur, deren PhotonView dem Spieler gehört.
        private static Character CharOf(Photon.Realtime.Player p)
        {
            // Returns the first player-controlled character whose PhotonView is owned by p, or
            // null.
            List<Character> all = Character.AllCharacters;
            if (all == null || p == null) return null;
            foreach (Character c in all)
            {
                if (c == null || !c.IsPlayerControlled) continue;
                if (c.photonView?.Owner == p) return c;
            }
            return null;
        }

        private static void Finish()
        {
            Finished = true; Running = false; _nextAt = -1f;
            // The top of the ranking is the show winner. An empty board logs "?" with zero wins
            // and points.
            Total w = System.Linq.Enumerable.FirstOrDefault(Ranking());
            TeamLog.Info($"Show vorbei: Sieger {w?.Name ?? "?"} mit {w?.Wins ?? 0} Siegen ({w?.Points ?? 0} Punkte).");
        }

        // Rangfolge: Siege, dann Punkte, dann Name (feste Lage, damit alle dieselbe Tafel sehen).
        internal static List<Total> Ranking()
        {
            // Example: A with 2 wins and 8 points ranks above B with 2 wins and 6. Equal wins and
            // points fall back to a case-insensitive name order, so every client sorts the same
            // way.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(ReadTotals(), delegate(Total t) { return t.Wins; }), delegate(Total t) { return t.Points; }), delegate(Total t) { return t.Name; }, StringComparer.OrdinalIgnoreCase));
        }

        // Platz im Tableau: gleiche Siege teilen den Platz.
        internal static int PlaceOf(List<Total> ranking, int i)
        {
            // Returns 0 for a null list or a bad index. Otherwise it walks back over entries with
            // the same win count.
            if (ranking == null || i < 0 || i >= ranking.Count) return 0;
            int p = i;
            while (p > 0 && ranking[p - 1].Wins == ranking[i].Wins) p--;
            return p + 1;
        }

        // --- Zustand übers Netz (Gastgeber schreibt) -------------------------------

        private static void SetNext(float seconds)
        {
            // At least 0.5 s, so a zero delay still leaves one tick before the start.
            _nextAt = Time.unscaledTime + Mathf.Max(0.5f, seconds);
            Publish();
        }

        private static void Publish()
        {
            // Only the host in a room writes. Elsewhere, changes stay local.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // Reihe: Running, Finished, Index, Titel, Namen, Punkte, Siege, NächsterLauf(Server-Zeit),
            // GewinneZählen, Schlüssel, Countdown.
            object v = null;
            // With neither maps nor scores, null is written. Readers then find no array and fall
            // back to defaults.
            if (List.Count > 0 || Totals.Count > 0)
            {
                // Unsorted. Readers order it through Ranking.
                List<Total> ranking = System.Linq.Enumerable.ToList(Totals.Values);
                double rightAt = 0;
                if (_nextAt > 0f)
                {
                    // The remaining local countdown is turned into Photon server time, so guests
                    // with other clocks see the same end point.
                    try { rightAt = PhotonNetwork.Time + Mathf.Max(0f, _nextAt - Time.unscaledTime); } catch { rightAt = 0; }
                }
                v = new object[]
                {
                    Running, Finished, Index,
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(List, delegate(Entry e) { return e.Title; })),
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ranking, delegate(Total t) { return t.Name; })),
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ranking, delegate(Total t) { return t.Points; })),
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ranking, delegate(Total t) { return t.Wins; })),
                    rightAt, CountWins,
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ranking, delegate(Total t) { return t.Key ?? ""; })),
                    _delay != null ? Delay : 15f
                };
            }
            var ht = new ExitGames.Client.Photon.Hashtable();
            ht.Add("pmf.show", v);
            SessionState.SetRoom(ht);
        }

        /// <summary>
        /// Returns false when the array is missing or shorter than 7. Slots that are absent keep
        /// their default out values.
        /// </summary>
        internal static bool ReadExtra(out double nextAt, out bool countWins, out float delay)
        {
            nextAt = 0; countWins = true; delay = DefaultDelay;
            object[] a = SessionState.RoomValue("pmf.show") as object[];
            if (a == null || a.Length < 7) return false;
            try
            {
                if (a.Length > 7) nextAt = Convert.ToDouble(a[7], CultureInfo.InvariantCulture);
                // ToInt only recognises bool, so any other type reads as false here.
                if (a.Length > 8) countWins = (ToInt(a[8])) != 0;
                if (a.Length > 10) delay = Convert.ToSingle(a[10], CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }

        private static int ToInt(object o)
        {
            // Maps true to 1 and everything else, including numbers, to 0.
            return o is bool b ? (b ? 1 : 0) : 0;
        }

        // Zustand lesen (jeder): running, finished, index, titles[].
        internal static bool Read(out bool running, out bool finished, out int index, out string[] titles)
        {
            running = finished = false; index = 0; titles = Array.Empty<string>();
            object[] a = SessionState.RoomValue("pmf.show") as object[];
            if (a == null || a.Length < 7) return false;
            try
            {
                running = ToInt(a[0]) != 0;
                finished = ToInt(a[1]) != 0;
                // If a conversion throws, the method returns false, but values already read stay
                // in their out parameters.
                index = Convert.ToInt32(a[2], CultureInfo.InvariantCulture);
                titles = a[3] as string[] ?? Array.Empty<string>();
                return true;
            }
            catch { return false; }
        }

        // Bestenliste für jeden – der Gastgeber direkt, der Gast aus dem Raum.
        private static List<Total> ReadTotals()
        {
            // The host reads its live totals without Played from the room, since Played is never
            // published.
            if (PhotonNetwork.IsMasterClient) return System.Linq.Enumerable.ToList(Totals.Values);
            List<Total> list = new List<Total>();
            object[] a = SessionState.RoomValue("pmf.show") as object[];
            if (a == null || a.Length < 7) return list;
            string[] names = a[4] as string[];
            int[] pts = a[5] as int[];
            int[] wins = a[6] as int[];
            // Keys sit in slot 9 and may be missing. Entries then get a null Key.
            string[] keys = a.Length > 9 ? a[9] as string[] : null;
            if (names == null || pts == null || wins == null) return list;
            // Stops at the shortest of the three arrays, so mismatched lengths drop trailing
            // entries.
            for (int i = 0; i < names.Length && i < pts.Length && i < wins.Length; i++)
                list.Add(new Total { Key = keys != null && i < keys.Length ? keys[i] : null, Name = names[i], Points = pts[i], Wins = wins[i] });
            return list;
        }

        // --- Zyklus ----------------------------------------------------------------

        internal static void Reset()
        {
            // Called on leaving the room. Unlike Stop, it also empties the map list.
            Running = false; Finished = false; Index = 0;
            List.Clear(); Totals.Clear(); _nextAt = -1f;
        }

        [PmfBoot(122)]
        internal static void Boot(BootContext ctx)
        {
            ConfigFile cfg = ctx?.Config ?? Plugin.Instance?.Config;
            // Settings are bound only once, even if Boot runs again.
            if (cfg != null && _delay == null)
            {
                _delay = cfg.Bind("Lobby", "ShowDelay", DefaultDelay, "Show: Countdown im Flughafen bis zur nächsten Karte (Sekunden, 3–300).");
                _countWins = cfg.Bind("Lobby", "ShowCountWins", true, "Show: Siege zählen – Bestenliste in der Lobby, am Ende die ersten drei im Flughafen.");
            }
            GameObject host = ctx?.Host;
            // Without a host object from the boot context, an object of its own is created and
            // kept across scene loads.
            if (host == null)
            {
                host = new GameObject("LorviNex_Playlist");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            host.AddComponent<Runner>();
            host.AddComponent<ShowHud>();
            // Leaving a room clears all show state, so no show carries into the next room.
            SessionState.LeftRoom += Reset;
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _next, _warnAt;

            private void Update()
            {
                // Limits Tick to about four calls per second.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.25f;
                try { Tick(); }
                catch (Exception ex)
                {
                    // Exceptions are logged at most once every 10 s. Others in between are
                    // swallowed, and Tick runs again on the next interval.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Show: " + ex.Message);
                }
            }
        }
    }
}
