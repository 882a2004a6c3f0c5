/*
 * Spreads the dispatch of a backlog of incoming Photon commands over several frames and records
 * where the time goes. Begin resets every counter and starts a watchdog timer. Run is then called
 * each frame and dispatches one command at a time until the frame's budget is spent, the queue
 * runs dry or the message queue is paused. Finish stops the timer and writes the totals. Two
 * Harmony patches feed the same static fields: EventProbe labels the running command and times its
 * handler, SyncProbe times view updates. The watchdog reads some of these fields from a timer
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Net
{
    // Works off a backlog of queued incoming commands in bounded slices: up to BudgetMs of
    // dispatching per frame, so the game keeps rendering while the catch-up runs over several
    // updates. Ends once the queue is empty, after a leave or after MaxSeconds.
    //
    // Diagnostics: every dispatched command is timed by EventProbe (per event code), and
    // SyncProbe times the View updates by component. When the catch-up ends a summary with
    // the heaviest rows per key goes into the log.
    internal static class DispatchCatchUp
    {
        internal const double BudgetMs = 100.0;   // per frame

        /// <summary>
        /// Commands taking at least this long count as slow; all of them are counted, but only the
        /// first 20 are logged one by one.
        /// </summary>
        private const double SlowCommandMs = 250.0;
        /// <summary>
        /// The watchdog reports a single command once it has run this long without returning.
        /// </summary>
        private const double WatchSeconds = 2.0;
        /// <summary>
        /// Wall-clock limit counted from Begin; past it, Run ends the catch-up even with commands
        /// still queued.
        /// </summary>
        private const double MaxSeconds = 300.0;
        /// <summary>
        /// Number of keys printed per summary line; the rest are only counted.
        /// </summary>
        private const int ReportTop = 12;

        // Set while a catch-up runs; the probes only measure then.
        private static volatile bool _probing;

        /// <summary>
        /// Stopwatch ticks spent dispatching in the current frame. Several Run calls within one
        /// frame share this total, so they share one budget.
        /// </summary>
        private static long _frameUsed;
        private static long _maxFrameUsed;
        /// <summary>
        /// Largest Time.unscaledDeltaTime seen at the start of a frame, in seconds.
        /// </summary>
        private static float _maxDelta;
        private static int _frames;
        private static int _commands;
        private static int _errors;
        private static int _slow;
        /// <summary>
        /// Sum of the ticks of every counted command; the call that finds the queue empty is not
        /// included.
        /// </summary>
        private static long _work;
        private static long _startTs;
        private static int _gc0;
        private static int _gc1;
        private static int _gc2;
        /// <summary>
        /// Label and detail of the command now running, written by EventProbe's prefix; volatile
        /// because the watchdog thread reads them.
        /// </summary>
        private static volatile string _label;
        private static volatile string _detail;
        /// <summary>
        /// Count taken from the event payload by Describe; Top prints it as "Views".
        /// </summary>
        private static int _units;
        /// <summary>
        /// Handler time of the current command. It accumulates if one dispatch raises several
        /// events.
        /// </summary>
        private static long _handlerTicks;
        private static long _handlerStart;
        /// <summary>
        /// Ticks outside any event handler, summed over all commands.
        /// </summary>
        private static long _photonTicks;
        /// <summary>
        /// Start stamp of the command now dispatching, or 0 between commands; shared with the timer
        /// thread through Interlocked.
        /// </summary>
        private static long _cmdStart;
        /// <summary>
        /// Start stamp already reported by the watchdog, so one hanging command is reported once.
        /// </summary>
        private static long _watchReported;
        private static Timer _watch;

        /// <summary>
        /// True from Begin until Finish. Run can end the catch-up and still return true, so this,
        /// not the return value, shows that it ended.
        /// </summary>
        internal static bool Active { get; private set; }

        /// <summary>Arm the catch-up and reset the accounting.</summary>
        internal static void Begin(int held)
        {
            // Drop anything recorded by an earlier catch-up so each one reports only its own.
            Commands.Clear();
            Views.Clear();
            // -1 matches no frame number, so the first Run counts a frame and starts a fresh
            // budget.
            _frame = -1;
            _work = _photonTicks = _maxFrameUsed = _frameUsed = 0L;
            _maxDelta = 0f;
            _slow = _errors = _commands = _frames = 0;
            // Collection counts at the start; Finish reports the difference per generation.
            _gc0 = GC.CollectionCount(0);
            _gc1 = GC.CollectionCount(1);
            _gc2 = GC.CollectionCount(2);
            _startTs = Stopwatch.GetTimestamp();
            Interlocked.Exchange(ref _cmdStart, 0L);
            Interlocked.Exchange(ref _watchReported, 0L);
            Active = true;
            _probing = true;
            // A timer left by a Begin without a Finish is disposed first, so only one watchdog
            // ticks.
            try { _watch?.Dispose(); } catch { }
            // First tick after 500 ms, then every 500 ms, on a thread-pool thread.
            _watch = new Timer(Watch, null, 500, 500);
            string msg = "Nachrichtenstau nach dem Aufbau (" + held + " Durchgänge angehalten): arbeite ihn in Raten ab, " +
                         "höchstens " + BudgetMs.ToString("0") + " ms je Bild.";
            Plugin.Log.LogInfo("[Forge/Load] " + msg);
            NetDiag.Line("[Load] " + msg);
        }

        /// <summary>One frame's slice. Returns false when the room was left or the connection
        /// is gone — nothing to dispatch any more.</summary>
        internal static bool Run()
        {
            LoadBalancingClient client = PhotonNetwork.NetworkingClient;
            // Without a client, a peer or a room there is nothing to dispatch, so the catch-up
            // ends here.
            if (client == null || client.LoadBalancingPeer == null || !PhotonNetwork.InRoom)
            {
                Finish("Raum verlassen oder keine Verbindung");
                return false;
            }
            int frame = Time.frameCount;
            // Only the first Run of a frame resets the budget and counts the frame.
            if (frame != _frame)
            {
                _frame = frame;
                _frameUsed = 0L;
                _frames++;
                float d = Time.unscaledDeltaTime;
                if (d > _maxDelta) _maxDelta = d;
            }
            // With a Stopwatch frequency of 10,000,000 per second, TicksPerMs is 10,000 and the
            // slice is 1,000,000 ticks.
            long slice = (long)(BudgetMs * TicksPerMs);
            LoadBalancingPeer peer = client.LoadBalancingPeer;
            bool more = true;
            int failures = 0;
            Exception first = null;
            // The budget is checked before each command, so one long command can overrun it: at 95
            // ms used, a 40 ms command brings the frame to 135 ms. The loop also stops if a
            // handler pauses the message queue.
            while (PhotonNetwork.IsMessageQueueRunning && more && _frameUsed < slice)
            {
                _label = null;
                _detail = null;
                _units = 0;
                _handlerTicks = 0L;
                long start = Stopwatch.GetTimestamp();
                // Stamped while a command runs, so the watchdog can report one that hangs.
                Interlocked.Exchange(ref _cmdStart, start);
                // An exception is caught per command, so one failing handler does not stop the
                // slice.
                try
                {
                    // Per command rather than a whole slice, so each one can be timed.
                    more = peer.DispatchIncomingCommands();
                }
                catch (Exception e)
                {
                    failures++;
                    if (first == null) first = e;
                }
                long em = Stopwatch.GetTimestamp() - start;
                Interlocked.Exchange(ref _cmdStart, 0L);
                _frameUsed += em;
                // The call that reports an empty queue still counts toward the frame's time, but
                // not toward the command count or the per-key rows.
                if (!more) break;
                _commands++;
                _work += em;
                // Time outside the event handler is Photon's own (receiving/unpacking).
                if (_handlerTicks > 0L && _handlerTicks <= em) _photonTicks += em - _handlerTicks;
                else if (_label == null) _photonTicks += em;
                // Handler time is capped at em, so a row's handler share never exceeds its total.
                Add(Commands, _label ?? CmdDefault, em, _units, Math.Min(_handlerTicks, em));
                if (em >= SlowCommandMs * TicksPerMs)
                {
                    _slow++;
                    if (_slow <= 20)
                    {
                        string line = "Stau: ein Befehl brauchte " + (em / TicksPerMs).ToString("0") + " ms – " + (_label ?? "Antwort/Status") +
                                      (string.IsNullOrEmpty(_detail) ? "" : " (" + _detail + ")") + ".";
                        Plugin.Log.LogWarning("[Forge/Load] " + line);
                        NetDiag.Line("[Load] " + line);
                    }
                }
            }
            // Peak per-frame use is taken after the loop, when this frame's total is known.
            if (_frameUsed > _maxFrameUsed) _maxFrameUsed = _frameUsed;
            _errors += failures;
            // An empty queue ends the catch-up normally; otherwise the time limit is checked,
            // measured as wall-clock seconds since Begin.
            if (!more) Finish("Warteschlange leer");
            else if ((Stopwatch.GetTimestamp() - _startTs) / TicksPerMs / 1000.0 > MaxSeconds) Finish("nach " + MaxSeconds.ToString("0") + " s nicht leer – PUN dispatcht wieder selbst");
            // All failures of this slice go out as one Unity log entry carrying the count and the
            // first exception.
            if (first != null)
                UnityEngine.Debug.LogException(new AggregateException(
                    "Caught " + failures + " exception(s) in methods called by DispatchIncomingCommands() " +
                    "(Peak Workshop, Stau in Raten). Rethrowing first only (see above).", first));
            return true;
        }

        /// <summary>Ends the catch-up and logs the summary and the heaviest rows per key.</summary>
        internal static void Finish(string why)
        {
            // Repeated calls do nothing, so Run and outside callers can both end the catch-up.
            if (!Active) return;
            Active = false;
            _probing = false;
            try { _watch?.Dispose(); } catch { }
            _watch = null;
            Interlocked.Exchange(ref _cmdStart, 0L);
            if (_frameUsed > _maxFrameUsed) _maxFrameUsed = _frameUsed;
            // A fixed German culture gives the same number format whatever the system settings.
            CultureInfo ci = CultureInfo.GetCultureInfo("de-DE");
            double catchUp = (Stopwatch.GetTimestamp() - _startTs) / TicksPerMs / 1000.0;
            // Argument 14 (Photon's own time) is placed inside the text before {8}, so its index
            // does not follow the order.
            string summary = string.Format(ci,
                "Nachrichtenstau abgearbeitet ({0}): {1:N0} Befehle, Rechenzeit {2:0.0} s über {3:N0} Bilder in {4:0.0} s "
                + "(Budget {5:0} ms je Bild, meiste Rechenzeit in einem Bild {6:0} ms, längstes Bild {7:0.00} s), "
                + "davon in Photon selbst (Empfang/Entpacken, ohne Handler) {14:0.0} s, {8} Ausnahme(n), "
                + "{9} Befehl(e) ≥ {10:0} ms, Speicherbereinigung Gen0/1/2 {11}/{12}/{13}.",
                why, _commands, _work / TicksPerMs / 1000.0, _frames, catchUp, BudgetMs, _maxFrameUsed / TicksPerMs, _maxDelta,
                _errors, _slow, SlowCommandMs,
                GC.CollectionCount(0) - _gc0, GC.CollectionCount(1) - _gc1, GC.CollectionCount(2) - _gc2,
                _photonTicks / TicksPerMs / 1000.0);
            Plugin.Log.LogInfo("[Forge/Load] " + summary);
            NetDiag.Line("[Load] " + summary);
            string commandRows = Top(Commands, ci, "je Befehl");
            string viewRows = Top(Views, ci, "Abgleich je Komponente");
            // A summary line is written only for a key set that has rows.
            if (commandRows.Length > 0)
            {
                Plugin.Log.LogInfo("[Forge/Load] " + commandRows);
                NetDiag.Line("[Load] " + commandRows);
            }
            if (viewRows.Length > 0)
            {
                Plugin.Log.LogInfo("[Forge/Load] " + viewRows);
                NetDiag.Line("[Load] " + viewRows);
            }
        }

        // Cheap: called once per dispatched command while the probe runs.
        private static void Add(Dictionary<string, Stat> into, string key, long ticks, int units, long handler = 0L)
        {
            Stat s;
            // The first sighting of a key creates its Stat; later ones add to it.
            if (!into.TryGetValue(key, out s)) into[key] = s = new Stat();
            s.Count++;
            s.Ticks += ticks;
            s.Units += units;
            s.Handler += handler;
            if (ticks > s.Max) s.Max = ticks;
        }

        /// <summary>The ReportTop heaviest entries of one axis as one log line.</summary>
        private static string Top(Dictionary<string, Stat> stats, CultureInfo ci, string title)
        {
            // With nothing recorded, the empty string tells Finish to skip the line.
            if (stats.Count == 0) return "";
            List<KeyValuePair<string, Stat>> rows = new List<KeyValuePair<string, Stat>>(stats);
            // Sorted by total ticks, largest first, so the keys that cost the most time come
            // first.
            rows.Sort((a, b) => b.Value.Ticks.CompareTo(a.Value.Ticks));
            StringBuilder sb = new StringBuilder();
            sb.Append("Stau ").Append(title).Append(": ");
            for (int i = 0; i < rows.Count && i < ReportTop; i++)
            {
                Stat s = rows[i].Value;
                if (i > 0) sb.Append(" · ");
                sb.Append(rows[i].Key).Append(' ')
                  .Append(s.Count.ToString("N0", ci)).Append("× ")
                  .Append((s.Ticks / TicksPerMs).ToString("N0", ci)).Append(" ms (max ")
                  .Append((s.Max / TicksPerMs).ToString("0.0", ci)).Append(" ms");
                if (s.Handler > 0L)
                    sb.Append(", Handler ").Append((s.Handler / TicksPerMs).ToString("N0", ci)).Append(" ms");
                if (s.Units > 0L)
                    sb.Append(", ").Append(s.Units.ToString("N0", ci)).Append(" Views");
                sb.Append(')');
            }
            // With 15 keys, 12 rows are printed, followed by "… 3 weitere".
            if (rows.Count > ReportTop) sb.Append(" · … ").Append(rows.Count - ReportTop).Append(" weitere");
            return sb.ToString();
        }

        // Timer thread: reports a single command that has been running for WatchSeconds,
        // once per command.
        private static void Watch(object state)
        {
            try
            {
                long start = Interlocked.Read(ref _cmdStart);
                // Skips when no command is running or this start stamp has already been reported.
                if (start == 0L || Interlocked.Read(ref _watchReported) == start) return;
                double seconds = (Stopwatch.GetTimestamp() - start) / TicksPerMs / 1000.0;
                if (seconds < WatchSeconds) return;
                // The stamp is marked as reported before the log call, so a later tick cannot
                // report it again.
                Interlocked.Exchange(ref _watchReported, start);
                // The detail is read once so that the check and the printed text use the same
                // value.
                string detail = _detail;
                NetDiag.Warn("[Load] Stau: ein einzelner Photon-Befehl läuft seit " + seconds.ToString("0.0") + " s – " + (_label ?? "Antwort/Status") +
                             (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")") + ".");
            }
            catch { }
        }

        /// <summary>
        /// Turns an event into a log key by its code. For code 200 it names the RPC, for 201/206 it
        /// counts payload entries, and for 202 it takes the prefab name as the detail.
        /// </summary>
        private static string Describe(EventData ev, out string detail, out int units)
        {
            detail = null;
            units = 0;
            switch (ev.Code)
            {
                case 200:
                {
                    Hashtable table = ev.CustomData as Hashtable;
                    if (table == null) return "RPC ?";
                    string name = null;
                    object shortcut;
                    object view;
                    // A byte under key 5 indexes the RPC list in the server settings. An index
                    // past the list's end prints as "#" plus the number.
                    if (table.TryGetValue((byte)5, out shortcut) && shortcut is byte)
                    {
                        byte index = (byte)shortcut;
                        List<string> rpcList = PhotonNetwork.PhotonServerSettings?.RpcList;
                        name = rpcList != null && index < rpcList.Count ? rpcList[index] : "#" + index;
                    }
                    else
                    {
                        object method;
                        if (table.TryGetValue((byte)3, out method)) name = method as string;
                    }
                    // The object under key 0 becomes the detail, e.g. "View 1001".
                    if (table.TryGetValue((byte)0, out view)) detail = "View " + view;
                    return "RPC " + (name ?? "?");
                }
                case 201:
                case 206:
                {
                    object[] data = ev[(byte)245] as object[];
                    // A payload of 5 entries gives 3 units. Lengths under 2 give 0, not a negative
                    // count.
                    if (data != null) units = Math.Max(0, data.Length - 2);
                    return ev.Code != 201 ? "Abgleich zuverlässig 206" : "Abgleich 201";
                }
                case 202:
                {
                    Hashtable table = ev.CustomData as Hashtable;
                    object prefab;
                    if (table != null && table.TryGetValue((byte)0, out prefab)) detail = prefab as string;
                    return "Instanziieren 202";
                }
                case 204:
                    return "Zerstören 204";
                case 207:
                    return "Spielerobjekte zerstören 207";
                case 209:
                    return "Besitz anfragen 209";
                case 210:
                    return "Besitz übergeben 210";
                case 212:
                    return "Besitz-Liste 212";
                case 253:
                    return "Eigenschaften 253";
                case 254:
                    return "Spieler geht 254";
                case 255:
                    return "Spieler kommt 255";
                default:
                    // Any unlisted code gets its own key, e.g. "Ereignis 199".
                    return "Ereignis " + ev.Code;
            }
        }

        /// <summary>
        /// Keys view updates by the type name of the first non-null observed component. The
        /// fallback is used when there is none or reading the list throws.
        /// </summary>
        private static string ComponentOf(PhotonView view)
        {
            try
            {
                List<Component> observed = view.ObservedComponents;
                if (observed != null)
                {
                    foreach (Component c in observed)
                    {
                        if (c != null) return c.GetType().Name;
                    }
                }
            }
            catch { }
            return "ohne Komponente";
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds for every timing in this class.
        /// </summary>
        private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;

        private static int _frame = -1;

        /// <summary>
        /// Per-label totals of dispatched commands, cleared in Begin.
        /// </summary>
        private static readonly Dictionary<string, Stat> Commands = new Dictionary<string, Stat>();
        /// <summary>
        /// Per-component totals of view updates, fed by SyncProbe.
        /// </summary>
        private static readonly Dictionary<string, Stat> Views = new Dictionary<string, Stat>();

        /// <summary>
        /// Key for commands that ran no labelled event handler.
        /// </summary>
        private const string CmdDefault = "Antwort/Status/Verbindung";

        private sealed class Stat
        {
            internal int Count;
            internal long Ticks;
            internal long Max;
            internal long Units;
            internal long Handler; // time spent inside the event handler
        }

        /// <summary>Times every incoming event handled by the client's OnEvent and labels
        /// the running command with it.</summary>
        [PmfPatch("load")]
        internal static class EventProbe
        {
            private static MethodBase TargetMethod()
            {
                // Patches the OnEvent overload that takes one EventData argument.
                return AccessTools.Method(typeof(LoadBalancingClient), "OnEvent", new Type[] { typeof(EventData) });
            }

            [HarmonyPrefix]
            private static void Prefix(LoadBalancingClient __instance, EventData __0)
            {
                // Only the client that PhotonNetwork dispatches through is measured, and only
                // while a catch-up runs.
                if (!_probing || __0 == null || !ReferenceEquals(__instance, PhotonNetwork.NetworkingClient)) return;
                try
                {
                    string detail;
                    int units;
                    _label = Describe(__0, out detail, out units);
                    _detail = detail;
                    _units = units;
                }
                catch { _label = "Ereignis " + __0.Code; }
                // Stamped after labelling, so the time Describe takes is not counted as handler
                // time.
                _handlerStart = Stopwatch.GetTimestamp();
            }

            [HarmonyPostfix]
            private static void Postfix(LoadBalancingClient __instance)
            {
                if (!_probing || _handlerStart == 0L || !ReferenceEquals(__instance, PhotonNetwork.NetworkingClient)) return;
                // Handler time is added rather than set. Resetting the stamp to 0 makes a postfix
                // without a matching prefix add nothing.
                _handlerTicks += Stopwatch.GetTimestamp() - _handlerStart;
                _handlerStart = 0L;
            }
        }

        /// <summary>Times each applied View update by its first observed component.</summary>
        [PmfPatch("load")]
        internal static class SyncProbe
        {
            private static MethodBase TargetMethod()
            {
                return AccessTools.Method(typeof(PhotonView), "DeserializeView");
            }

            [HarmonyPrefix]
            private static void Prefix(out long __state)
            {
                // 0 marks an update that started outside a catch-up; the postfix then skips it.
                __state = _probing ? Stopwatch.GetTimestamp() : 0L;
            }

            [HarmonyPostfix]
            private static void Postfix(PhotonView __instance, long __state)
            {
                // Also skips when the catch-up ended while the update ran.
                if (__state == 0L || !_probing) return;
                try
                {
                    // Units stay 0 here, so the component rows in Top show no "Views" count.
                    Add(Views, ComponentOf(__instance), Stopwatch.GetTimestamp() - __state, 0);
                }
                catch { }
            }
        }
    }
}
