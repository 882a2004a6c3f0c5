/*
 * Times a map build at three levels: sequential phases cut by Mark, nested named steps summed by
 * name through Step scopes, and per-area scatter results recorded by Scatter. Begin resets all
 * three lists and starts the shared stopwatch; until then Mark, Step and Scatter do nothing.
 * Summary closes the last open phase and stops the watch. The text methods format the collected
 * times and skip entries below their own thresholds, returning null when nothing qualifies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace LorviNex.Build
{
    // Misst, wo beim Aufbau einer Karte die Zeit bleibt – nicht nur die Gesamtdauer in EINER Zeile.
    //
    // ACHTUNG: Fortschrittszahlen zählen Einträge, die Zeit misst die tatsächliche Dauer.
    // Wenige Flächen können trotzdem die ganze Zeit aufessen.
    internal static class BuildClock
    {
        /// <summary>
        /// Null until Begin runs; each recording method checks it first.
        /// </summary>
        private static Stopwatch _watch;
        /// <summary>
        /// Elapsed milliseconds at the previous Mark, so the next phase length is the difference
        /// from this.
        /// </summary>
        private static long _last;
        /// <summary>
        /// Name of the phase now running; null means no phase is open yet.
        /// </summary>
        private static string _current;

        private static readonly List<(string Name, long Ms)> Phases = new();
        private static readonly List<(string Name, long Ms, int Placed, int Wanted, int Same)> Scatters = new();
        // Was innerhalb EINER Fläche Zeit kostet, je Name aufsummiert.
        private static readonly List<(string Name, long Ms)> Steps = new();

        /// <summary>
        /// Reset before each build, so results from an earlier map never mix in.
        /// </summary>
        internal static void Begin() { Phases.Clear(); Scatters.Clear(); Steps.Clear(); _watch = Stopwatch.StartNew(); _last = 0; _current = null; }

        // Verschachtelt messen, wo Zeit wirklich steckt – gleichnamige Schritte werden zusammengezählt.
        internal static IDisposable Step(string name)
            => _watch == null ? null : new StepScope(name);

        /// <summary>
        /// Only steps totalling at least 20 ms are listed, in the order each name first finished.
        /// </summary>
        internal static string Details()
        {
            var big = Steps.Where(s => s.Ms >= 20).ToList();
            return big.Count == 0 ? null : "Unterzeiten: " + string.Join(" · ", big.Select(s => $"{s.Name} {Sec(s.Ms)}"));
        }
        /// <summary>
        /// Below one second the value stays in milliseconds, e.g. 999 gives "999 ms", while 1500
        /// gives 1.5 s.
        /// </summary>
        private static string Sec(long ms) => ms < 1000 ? $"{ms} ms" : $"{ms / 1000f:0.0} s";

        internal static string Summary()
        {
            if (_watch == null) return null;
            // Mark(null) books the time since the last Mark to the open phase; without it the
            // final phase would be lost.
            Mark(null);
            _watch.Stop();
            return Phases.Count == 0
                ? null
                : "Zeit im Aufbau: " + string.Join(" · ", Phases.Where(p => p.Ms >= 50).Select(p => $"{p.Name} {Sec(p.Ms)}"));
        }

        // aufgerufen vor jedem größeren Schritt – die davor abgelaufene Zeit wird dem vorigen Schritt zugeschrieben.
        internal static void Mark(string next)
        {
            if (_watch == null) return;
            long now = _watch.ElapsedMilliseconds;
            // Example: a phase marked at 1200 ms and the next Mark at 1950 ms records 750 ms for
            // the earlier name.
            if (_current != null) Phases.Add((_current, now - _last));
            _last = now;
            _current = next;
        }

        /// <summary>
        /// A same value of -1 means no comparison count was measured.
        /// </summary>
        internal static void Scatter(string name, long ms, int placed, int wanted, int same = -1)
            { if (_watch != null) Scatters.Add((name, ms, placed, wanted, same)); }

        /// <summary>
        /// An area is flagged when at least 20 items were wanted and fewer than 60% were placed,
        /// e.g. 25 of 50 against a limit of 30, or when a smaller count gave the same result; the
        /// eight slowest flagged areas are shown.
        /// </summary>
        internal static string Misfits() => Scatters
            .Where(s => (s.Wanted >= 20 && s.Placed < s.Wanted * 0.6f) || (s.Same >= 0 && s.Same < s.Wanted))
            .OrderByDescending(s => s.Ms).Take(8).ToList() is { Count: > 0 } bad
            ? "Zu hohe Anzahl (setzt weniger, sucht dafür lange): " + string.Join(" · ", bad.Select(s =>
                $"„{s.Name}“ {s.Placed} statt {s.Wanted}" + (s.Same >= 0 && s.Same < s.Wanted ? $", gleiches Ergebnis mit Anzahl {s.Same}" : "")
                + $" ({Sec(s.Ms)})"))
            : null;

        internal static string Slowest(int count = 6)
        {
            if (Scatters.Count == 0) return null;
            // The 250 ms filter runs after the top count is taken, so fewer than count areas may
            // be listed.
            var slow = Scatters.OrderByDescending(s => s.Ms).Take(count).Where(s => s.Ms >= 250).ToList();
            return slow.Count == 0 ? null
                : "Langsamste Flächen: " + string.Join(" · ", slow.Select(s => $"„{s.Name}“ {Sec(s.Ms)} ({s.Placed}/{s.Wanted})"));
        }

        private sealed class StepScope : IDisposable
        {
            private readonly string _name; private readonly long _start;
            internal StepScope(string name) { _name = name; _start = Stopwatch.GetTimestamp(); }
            public void Dispose()
            {
                // Raw timestamps are converted to milliseconds through the timer frequency; the
                // scope is independent of the shared stopwatch.
                long ms = (Stopwatch.GetTimestamp() - _start) * 1000 / Stopwatch.Frequency;
                int at = Steps.FindIndex(t => t.Name == _name);
                // Steps with the same name add up instead of getting separate entries.
                if (at >= 0) Steps[at] = (_name, Steps[at].Ms + ms); else Steps.Add((_name, ms));
            }
        }
    }
}
