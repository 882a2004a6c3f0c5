/*
 * Caches the lobby list from the registry and turns it into filtered, sorted rows for the browser.
 * Refresh lets at most one fetch run, and without force only once per Interval of unscaled time; a
 * Retry-After can push the next allowed time further out. The Loaded and Failed callbacks store
 * the list, the last error and the fetch time. Whether each map Cid is on disk is cached in Have
 * when the list arrives, and HasMap fills in misses lazily. Demo rows set through SetDemo are
 * appended after the real rows and use their own on-disk table. Rows applies the filters and
 * orders lobbies by joinability, and Compatible gives the reason a lobby can't be joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LorviNex.Online
{
    // THE CURRENTLY RUNNING LOBBIES – straight off the registry: name, who hosts, which map and how many are in it.
    //
    // A lobby whose round is running is closed unless the host allows late joiners; joining works again once the
    // lobby is back at the airport.
    internal static class LobbyBrowser
    {
        /// <summary>
        /// Seconds between fetches. It is measured in Time.unscaledTime, so a paused or slowed game
        /// does not stretch it.
        /// </summary>
        internal const float Interval = 5f;

        private static List<LobbyInfo> _items = new List<LobbyInfo>();
        /// <summary>
        /// Maps a map Cid to whether MapStore has that map. Loaded rebuilds it for each new list,
        /// and HasMap adds any Cid it misses.
        /// </summary>
        private static readonly Dictionary<string, bool> Have = new Dictionary<string, bool>();
        internal static bool FilterFree;                    // only lobbies with a free seat

        // Demo rows: lobbies whose id starts with the demo prefix, shown locally only and listed after the real ones.
        internal const string DemoPrefix = "demo:";
        private static readonly List<LobbyInfo> _demo = new List<LobbyInfo>();
        private static readonly Dictionary<string, bool> DemoHave = new Dictionary<string, bool>();
        /// <summary>
        /// Without demo rows this returns the live list itself. With demo rows, each call builds a
        /// new concatenated list.
        /// </summary>
        internal static IReadOnlyList<LobbyInfo> Items => _demo.Count == 0 ? _items
            : _items.Concat(_demo).ToList();
        internal static bool DemoOn => _demo.Count > 0;
        internal static int DemoCount => _demo.Count;
        /// <summary>
        /// The prefix match is ordinal and case-sensitive, so "Demo:x" is not a demo row.
        /// </summary>
        internal static bool IsDemo(LobbyInfo l) => l != null && l.LobbyId != null && l.LobbyId.StartsWith(DemoPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Replaces the demo rows; onDisk tells per demo lobby id whether its map is on disk.
        /// </summary>
        internal static void SetDemo(List<LobbyInfo> rows, Dictionary<string, bool> onDisk)
        {
            _demo.Clear();
            DemoHave.Clear();
            // Rows whose id lacks the prefix are dropped. Passing null or an empty list turns demo
            // rows off.
            if (rows != null) _demo.AddRange(rows.Where(IsDemo));
            if (onDisk != null) foreach (var e in onDisk) DemoHave[e.Key] = e.Value;
            Plugin.Log.LogInfo(_demo.Count > 0
                ? $"[Forge/Lobby] Demo-Zeilen an: {_demo.Count} (nur lokal angezeigt, nichts an den Server)."
                : "[Forge/Lobby] Demo-Zeilen aus.");
        }
        internal static bool Loading { get; private set; }
        internal static ApiError LastError { get; private set; }
        internal static DateTime FetchedAtUtc => _at;

        private static float _next;

        /// <summary>
        /// Without force, a call at t=10 sets _next to 15, calls at t=12 return at once, and a call
        /// at t=15 goes through. _next moves forward before the enabled and runner checks, so those
        /// checks are also retried at most once per Interval.
        /// </summary>
        internal static void Refresh(bool force = false)
        {
            if (Loading) return;
            var now = Time.unscaledTime;
            if (!force && now < _next) return;
            _next = now + Interval;

            if (OnlineConfig.Enabled != null && !OnlineConfig.Enabled.Value)
            {
                LastError = new ApiError { Status = 0, Code = "disabled", Message = "Online ist in der Config abgeschaltet" };
                return;
            }
            if (OnlineRunner.Instance == null) return;

            Loading = true;
            OnlineRunner.Run(LobbyRegistry.List(Loaded, Failed));
        }

        private static void Loaded(List<LobbyInfo> list)
        {
            Loading = false;
            LastError = null;
            _at = DateTime.UtcNow;
            // A null list counts as empty, so Items never holds null.
            _items = list ?? new List<LobbyInfo>();

            // Do we have the map? Checked ONCE per lobby when the list arrives, not on every draw.
            Have.Clear();
            // Each distinct Cid is checked only once per list, and an empty Cid is skipped. If
            // MapStore throws, the map counts as missing.
            foreach (var l in _items)
            {
                var cid = l?.Map?.Cid ?? "";
                if (cid.Length == 0 || Have.ContainsKey(cid)) continue;
                var have = false;
                try { have = MapStore.Has(cid); } catch (Exception e) { Plugin.Trace("[Forge/Lobby] Browser, Karte prüfen: " + e.Message); }
                Have[cid] = have;
            }

            // Log only the *count*, only when the count changes – not every five seconds.
            if (_items.Count != _lastCount)
            {
                _lastCount = _items.Count;
                Plugin.Trace($"[Forge/Lobby] Browser: {_items.Count} Lobbys vom Server.");
            }
        }

        private static void Failed(ApiError e)
        {
            Loading = false;
            LastError = e ?? new ApiError();
            // Failing at t=100 with RetryAfterSec 30 moves _next to 130. A RetryAfterSec of 2
            // still waits the full Interval, so _next becomes 105. A forced Refresh ignores _next.
            if (LastError.RetryAfterSec > 0) _next = Time.unscaledTime + Mathf.Max(Interval, LastError.RetryAfterSec);
            Plugin.Trace($"[Forge/Lobby] Browser: Liste nicht geladen ({LastError.Status} {LastError.Code}) {LastError.Message}");
        }

        /// <summary>
        /// Demo lobbies answer only from DemoHave, and an unknown demo id gives false. A null lobby
        /// or a lobby without a Cid gives false. Any other Cid is answered from the cache or
        /// checked once and stored.
        /// </summary>
        internal static bool HasMap(LobbyInfo l)
        {
            if (IsDemo(l)) return DemoHave.TryGetValue(l.LobbyId, out var d) && d;
            var cid = l?.Map?.Cid ?? "";
            if (cid.Length == 0) return false;
            if (Have.TryGetValue(cid, out var v)) return v;
            try { v = MapStore.Has(cid); } catch { v = false; }
            Have[cid] = v; return v;
        }
        // --- filters/sort -----------------------------------------------------------
        internal static string  Filter = "";
        /// <summary>
        /// Compared with the output of ModeOf, so the useful values are "teams", "ffa" and "coop".
        /// </summary>
        internal static string  FilterTeams = "";            // "" = all, else a comparable mode
        internal static string  FilterRegion = "";           // "" = all
        /// <summary>
        /// Each filter narrows the list in turn. Sorting puts true before false on compatibility,
        /// then waiting before running, then not full before full, then more players first, then
        /// name ignoring case. For example, two compatible waiting lobbies at 5/8 and 3/8 list the
        /// 5/8 one first.
        /// </summary>
        internal static List<LobbyInfo> Rows()
        {
            var q = (Filter ?? "").Trim();
            IEnumerable<LobbyInfo> xs = Items.Where(l => l != null);
            if (q.Length > 0) xs = xs.Where(l => Contains(l.Name, q) || Contains(l.HostName, q) || Contains(l.Map?.Title, q) || Contains(l.Map?.Id, q));
            // A MaxPlayers of zero or less counts as no limit, so such a lobby always has a free
            // seat.
            if (FilterFree) xs = xs.Where(l => l.MaxPlayers <= 0 || l.Players < l.MaxPlayers);
            if (!string.IsNullOrEmpty(FilterTeams)) xs = xs.Where(l => ModeOf(l) == FilterTeams);
            if (!string.IsNullOrEmpty(FilterRegion)) xs = xs.Where(l => string.Equals(l.Region, FilterRegion, StringComparison.OrdinalIgnoreCase));

            // Compatible-first, running after, full last, then the fullest, then by name.
            return xs.OrderByDescending(l => Compatible(l, out _, out _))
                     .ThenBy(l => IsRunning(l) ? 1 : 0)
                     .ThenBy(l => (l.MaxPlayers > 0 && l.Players >= l.MaxPlayers) ? 1 : 0)
                     .ThenByDescending(l => l.Players)
                     .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList();
        }

        /// <summary>
        /// Regions are lowercased before deduplication, so "EU" and "eu" give one entry.
        /// </summary>
        internal static List<string> Regions()
            => Items.Where(l => l != null && !string.IsNullOrEmpty(l.Region))
                    .Select(l => l.Region.ToLowerInvariant())
                    .Distinct().OrderBy(r => r).ToList();

        /// <summary>
        /// "solo" is folded into "ffa", and any unknown or empty value counts as coop.
        /// </summary>
        internal static string ModeOf(LobbyInfo l)
        {
            switch ((l?.TeamMode ?? "").Trim().ToLowerInvariant())
            {
                case "teams": return "teams";
                case "ffa": case "solo": return "ffa";
                default: return "coop";
            }
        }

        /// <summary>The round is running and the lobby doesn't allow late joiners.</summary>
        internal static bool Closed(LobbyInfo l) => l != null && IsRunning(l) && !l.LateJoin;

        /// <summary>
        /// A lobby that is loading counts as running, so it is already closed to lobbies that don't
        /// allow late joiners.
        /// </summary>
        internal static bool IsRunning(LobbyInfo l)
        {
            var s = (l?.State ?? "").ToLowerInvariant();
            return s == "running" || s == "loading";
        }

        /// <summary>
        /// The checks run in order and the first one that fails supplies the reason. On success
        /// both reasons are empty. The map check applies only to non-expedition maps with a Cid
        /// that are neither on disk nor downloadable.
        /// </summary>
        internal static bool Compatible(LobbyInfo lobby, out string whyDe, out string whyEn)
        {
            whyDe = ""; whyEn = "";
            if (lobby == null) { whyDe = "Lobby unbekannt"; whyEn = "Unknown lobby"; return false; }
            if (!lobby.Compatible) { whyDe = "Andere Spiel- oder Peak-Workshop-Fassung – beide müssen gleich sein."; whyEn = "Different game or Peak Workshop version – both must match."; return false; }
            if (Closed(lobby)) { whyDe = "Die Runde läuft schon und der Host lässt keine Nachzügler herein – Beitritt erst wieder, wenn die Lobby am Flughafen wartet."; whyEn = "The round is already running and the host doesn’t allow late joiners – you can join once the lobby is back at the airport."; return false; }
            if (lobby.MaxPlayers > 0 && lobby.Players >= lobby.MaxPlayers) { whyDe = "Die Lobby ist voll."; whyEn = "The lobby is full."; return false; }
            if (lobby.Map is { IsExpedition: false } m && !string.IsNullOrEmpty(m.Cid) && !HasMap(lobby) && !lobby.Downloadable) { whyDe = "Die Karte der Lobby lässt sich nicht herunterladen (nicht mehr im Online-Workshop)."; whyEn = "The lobby’s map can’t be downloaded (no longer in the online workshop)."; return false; }
            return true;
        }

        /// <summary>
        /// Checked in this order: first load in progress, then the last error (hidden while demo
        /// rows exist), then never loaded, then count and age. For example, 4 lobbies plus 1 demo
        /// row fetched 7 s ago while a refresh runs gives "5 lobbies · 7 s ago · refreshing …".
        /// </summary>
        internal static string StatusText()
        {
            if (Loading && _at == DateTime.MinValue) return Loc.Tr("Lade Lobbys …", "Loading lobbies …");
            if (LastError != null && _demo.Count == 0)
            {
                var txt = LastError.Code == "disabled" ? Loc.Tr("Online ist in der Config abgeschaltet ([Online] Enabled).", "Online is turned off in the config ([Online] Enabled).") : PmfApi.Text(LastError);
                // Used when PmfApi.Text gives nothing for the error.
                if (string.IsNullOrEmpty(txt)) txt = LastError.Offline ? Loc.Tr("Server nicht erreichbar", "Server unreachable") : Loc.Tr($"Fehler {LastError.Status}", $"Error {LastError.Status}");
                return Loc.Tr("Liste nicht geladen: ", "List not loaded: ") + txt;
            }
            if (_at == DateTime.MinValue && _demo.Count == 0) return Loc.Tr("noch nicht geladen", "not loaded yet");
            var n = _items.Count + _demo.Count;
            var age = _at == DateTime.MinValue ? 0 : Mathf.Max(0, (int)(DateTime.UtcNow - _at).TotalSeconds);
            var count = n == 1 ? Loc.Tr("1 Lobby", "1 lobby") : Loc.Tr($"{n} Lobbys", $"{n} lobbies");
            var when = age < 2 ? Loc.Tr("gerade eben", "just now") : Loc.Tr($"vor {age} s", $"{age} s ago");
            return count + " · " + when + (Loading ? " · " + Loc.Tr("aktualisiert …", "refreshing …") : "");
        }

        private static bool Contains(string s, string q) => !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// DateTime.MinValue means nothing has been fetched yet; StatusText tests for it.
        /// </summary>
        private static DateTime _at = DateTime.MinValue;
        /// <summary>
        /// Starting at -1 makes the first Loaded log the count, even for an empty list.
        /// </summary>
        private static int _lastCount = -1;
    }
}
