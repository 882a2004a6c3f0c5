/*
 * Builds a fingerprint of the finished world after each run's build and exchanges it through
 * Photon player and room properties, so that clients can be compared with the host.
 * PublishAfterBuild measures a value for each scatter surface, combines them, logs a summary and
 * stores the result in the shared static _last capture. It then writes pmf.w to the local player,
 * or holds it back until ReleaseHeld is called. The host also writes pmf.sc and checks each player
 * in CheckPlayer, and publishes key and per-surface lists when they differ; other clients run
 * CompareWithHost. Room, player and leave events are attached once, and leaving the room clears
 * the per-run state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    /// <summary>
	/// Ein Fingerabdruck der *fertigen Welt* eines Laufs – Ergebnis des Aufbaus
	/// samt aller Zufallsentscheidungen, aus denen er hervorgeht.
	/// </summary>
	/// <remarks>
	/// <para>
	/// Je Mitspieler steht ein Feld <c>pmf.w</c> in den eigenen Eigenschaften: Lauf,
	/// Prüfwert der Netz-IDs, Prüfwert der Streuung, Anzahl der Views ohne Gegenstück
	/// und Dauer des Aufbaus.
	/// </para>
	/// <list type="bullet">
	/// <item><description>
	/// die *Streuung*: für jede Fläche der Prüfwert dessen, was tatsächlich gesetzt wurde
	/// (<c>ScatterFingerprint</c>), in der Reihenfolge des Aufbaus. Der Host legt den
	/// Gesamtwert in den Raum (<c>pmf.sc</c>); weicht er ab, zeigt die Liste der
	/// Flächenwerte (<c>pmf.scl</c>), *welche* Fläche abweicht.
	/// </description></item>
	/// <item><description>
	/// die *Netz-IDs*: Fingerabdruck aus <c>NetViews</c>; weicht er ab, legt der Host
	/// die Schlüssel der Netz-IDs in den Raum (<c>pmf.vkeys</c>).
	/// </description></item>
	/// </list>
	/// <para>
	/// Karten mit Vorladen halten <c>pmf.w</c> zurück, bis die Ausstattung fertig ist
	/// (<c>ReleaseHeld</c>).
	/// </para>
	/// </remarks>
	internal static class WorldPrint
    {
        /// <summary>
        /// Snapshot of one build: its run, build time, combined scatter value, object total, the
        /// per-surface (name, fingerprint, count) rows in build order, and the pmf.w string last
        /// published. FirstDifferentSurface compares Surfaces by index against the host's list, so
        /// their order must match the order used on every machine.
        /// </summary>
        private sealed class Capture
        {
            /// <summary>
            /// The run returned by NetViews.RunForBuild, not the caller's argument; IsCurrent
            /// compares it with the room's run.
            /// </summary>
            internal int Run;
            internal long BuildMs;

            /// <summary>
            /// ScatterFingerprint.Combine over Surfaces in their stored order; published as 16 hex
            /// digits in pmf.sc and as the third pmf.w field.
            /// </summary>
            internal ulong Scatter;
            /// <summary>
            /// Sum of the per-surface counts; it only appears in the log line.
            /// </summary>
            internal int Objects;
            internal readonly List<(string Name, ulong Fingerprint, int Count)> Surfaces =
                new List<(string, ulong, int)>();

            /// <summary>
            /// The pmf.w text last written; RefreshOwn compares against it so that the property is
            /// rewritten only when the value changes.
            /// </summary>
            internal string World = "";
        }

        /// <summary>
        /// Unsere Streuung weicht im aktuellen Lauf von der des Hosts ab.
        /// </summary>
        internal static bool DiffersFromHost =>
            _last != null && _differsRun == _last.Run && IsCurrent(_last);

        // Wer im Raum gerade anders baut als wir (nur beim Host gepflegt).
        internal static int DifferingPlayers =>
            _last != null && _differingRun == _last.Run && IsCurrent(_last) ? _differing.Count : 0;

        /// <summary>
        /// Parsed pmf.w of another player; the fields follow the five '|'-separated parts in the
        /// order WorldValue writes them.
        /// </summary>
        private sealed class WorldInfo
        {
            internal int Run;
            internal string ViewFp = "";
            internal int Unmatched;
            /// <summary>
            /// Scatter hex with anything up to the last colon removed by AfterColon.
            /// </summary>
            internal string Sc = "";
            internal long BuildMs;
        }

        /// <summary>
        /// FNV-1a 64 offset basis, used as the start value in ItemPrint and mixed with Prime in
        /// both Mix overloads.
        /// </summary>
        private const ulong Offset = 14695981039346656037UL;   // FNV-1a 64
        private const ulong Prime = 1099511628211UL;

        // Generierungsversion dieses Mod-Stands.
        private const int Generation = 1;

        /// <summary>
        /// The latest capture, shared by every comparison; null before the first build and after
        /// leaving the room, and event handlers return early while it is null.
        /// </summary>
        private static Capture _last;
        /// <summary>
        /// Makes Hook attach the SessionState events only once; the flag is never reset, so the
        /// handlers stay attached.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// True while pmf.w is held back for a preload; CompareWithHost does nothing during that
        /// time, so a client does not compare before it has published its own value.
        /// </summary>
        private static bool _held;
        /// <summary>
        /// Run in which the host has already published pmf.vkeys; int.MinValue means none. _listRun
        /// plays the same role for pmf.scl, so each list goes out at most once per run even though
        /// CheckPlayer runs for every player and every change.
        /// </summary>
        private static int _keysRun = int.MinValue;
        private static int _listRun = int.MinValue;

        // Was im aktuellen Lauf schon gesagt wurde: die Auswertung feuert bei jedem
        // Eintreffen neuer Werte, jede Abweichung soll aber genau einmal im Protokoll stehen.
        private static readonly HashSet<string> Said = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Run that the content of Said belongs to; ResetSaid clears the set only when this
        /// changes.
        /// </summary>
        private static int _saidRun = int.MinValue;

        // Lauf, in dem unsere Streuung von der des Hosts abweicht.
        private static int _differsRun = int.MinValue;
        // Wer im Raum gerade anders baut als wir (nur beim Host gepflegt).
        private static readonly HashSet<int> _differing = new HashSet<int>();
        /// <summary>
        /// Run that _differing belongs to; CheckPlayer empties the set when a new run starts, and
        /// DifferingPlayers reports 0 for a set from another run.
        /// </summary>
        private static int _differingRun = int.MinValue;

        // ------------------------------------------------------------------ Kennzahlen

        // Gesamtprüfwert der Streuflächen: aus dem letzten Abdruck oder, solange es keinen
        // gibt, aus dem, was das Zufallswerkzeug bisher gemeldet hat.
        internal static string ScatterTotal()
        {
            // With a capture present, only its value counts: a stale capture yields "" instead of
            // falling back to the recorded results.
            var cap = _last;
            if (cap != null)
                return IsCurrent(cap) ? Hex(cap.Scatter) : "";
            // No capture yet: combine whatever the scatter tool has recorded so far, or return ""
            // when nothing is recorded.
            var results = ScatterFingerprint.Results;
            return results.Count > 0 ? Hex(ScatterFingerprint.Combine(results)) : "";
        }

        /// <summary>
        /// Encodes the per-surface fingerprints of the current capture as the pmf.scl byte blob;
        /// FirstDifferentSurface decodes the same layout. Returns an empty array when there is no
        /// current capture.
        /// </summary>
        internal static byte[] ScatterList()
        {
            var cap = _last;
            if (cap == null || !IsCurrent(cap))
                return Array.Empty<byte>();
            // Je Fläche acht Byte, kleinwertig zuerst.
            var blob = new byte[cap.Surfaces.Count * 8];
            // Example: fingerprint 0x0102030405060708 is written as bytes 08 07 06 05 04 03 02 01,
            // and three surfaces give a 24-byte blob.
            for (var i = 0; i < cap.Surfaces.Count; i++)
            {
                var fp = cap.Surfaces[i].Fingerprint;
                for (var b = 0; b < 8; b++)
                    blob[i * 8 + b] = (byte)(fp >> (b * 8));
            }
            return blob;
        }

        // ------------------------------------------------------------------ Aufbau

        internal static void PublishAfterBuild(int run, long buildMs, bool holdRoom = false)
        {
            try
            {
                // Hooking happens on the first publication, so room and player events are only
                // handled once a build has been fingerprinted.
                Hook();
                // Everything below uses the run that NetViews.RunForBuild returns for the pmf.w
                // key, including Capture.Run and the log line.
                run = NetViews.RunForBuild(run, "pmf.w");
                // Times only the fingerprinting, which is logged as "Abdruck" next to the build
                // time that was passed in.
                var watch = Stopwatch.StartNew();
                var cap = new Capture { Run = run, BuildMs = buildMs };

                // Fills cap.Surfaces, Objects and Scatter, and clears the scatter tool's recorded
                // results; the returned text describes how the values were obtained and goes into
                // the log.
                var method = Measure(cap);

                string worldSize;
                // The sky and item values are only written to the log; they are not part of pmf.w
                // or any compared value.
                var sky = SkyPrint(out worldSize);

                var items = ItemPrint(out var itemCount);

                // The capture becomes visible only after World is set. Clearing _held means a new
                // build cancels a hold left over from an earlier one, and ResetSaid starts a fresh
                // set of once-per-run messages.
                cap.World = WorldValue(cap);
                _last = cap;
                _held = false;
                ResetSaid(run);

                NetDiag.Info(
                    $"Welt-Fingerabdruck (Lauf {run}): Streuung {Hex(cap.Scatter)} ({cap.Surfaces.Count} Flächen, {cap.Objects} Objekte; {method})" +
                    $" · Netz-IDs {NetViews.Count} ab {NetViews.Start}, fp {Hex(NetViews.Fingerprint)}, ohne Gegenstück {NetViews.Unmatched}" +
                    $" · Offenheit {(worldSize != null ? Hex(sky) + " (" + worldSize + ")" : "keine")}" +
                    $" · eigene Items {itemCount}{(itemCount > 0 ? ", IDs " + Hex(items) : "")}" +
                    $" · {MapText()} · Aufbau {buildMs} ms, Abdruck {watch.ElapsedMilliseconds} ms.");

                // Holding only applies inside a room; outside one, PublishRoom would return at
                // once anyway.
                if (holdRoom && SessionState.InRoom)
                {
                    // Die Ausstattung der vorgeladenen Biome steht noch aus: pmf.w erst
                    // melden, wenn ReleaseHeld aufgerufen wird.
                    _held = true;
                    NetDiag.Info("Welt-Fingerabdruck: pmf.w wartet, bis die Vanilla-Biome der Expedition vorgeladen sind.");
                }
                else
                {
                    // Publish now: own pmf.w, and as host also pmf.sc and the player check.
                    PublishRoom(cap);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; if the exception comes before _last is assigned, the
                // previous capture stays in place.
                NetDiag.Warn($"Welt-Fingerabdruck: {ex.GetType().Name}: {ex.Message}");
                Plugin.Log.LogDebug(ex);
            }
        }

        // Den zurückgehaltenen Abdruck melden, sobald die Ausstattung fertig gebaut ist.
        internal static void ReleaseHeld()
        {
            // A no-op unless PublishAfterBuild held the value, so repeated calls are harmless.
            if (!_held)
                return;
            // Cleared before the try, so an exception cannot leave the hold set.
            _held = false;
            try
            {
                var cap = _last;
                // If the room has meanwhile moved to another run, the held capture is dropped
                // instead of being published.
                if (cap == null || !IsCurrent(cap))
                    return;
                // WorldValue reads the NetViews fingerprint and unmatched count again, so the
                // published text reflects their state after the preload.
                cap.World = WorldValue(cap);
                NetDiag.Info("Welt-Fingerabdruck nach dem Vorladen gemeldet: pmf.w=" + cap.World);
                PublishRoom(cap);
            }
            catch (Exception ex)
            {
                NetDiag.Warn("Welt-Fingerabdruck melden: " + ex.GetType().Name + ": " + ex.Message);
                Plugin.Log.LogDebug(ex);
            }
        }

        /// <summary>
        /// Writes pmf.w to the local player whenever we are in a room. The host then publishes
        /// pmf.sc and checks all players, while a client compares itself with the host.
        /// </summary>
        private static void PublishRoom(Capture cap)
        {
            if (!SessionState.InRoom)
                return;

            // Die Meldung des Baus kommt immer in die eigenen Eigenschaften.
            var own = new Hashtable();
            own["pmf.w"] = cap.World;
            SessionState.SetMine(own);

            if (SessionState.IsHost)
            {
                // Steht der Raum bei einem anderen Lauf, bleibt pmf.sc ungesetzt.
                var lastRun = SessionState.Room.Run;
                // Example: built run 6 while the room records run 7 gives a warning and no pmf.sc;
                // a room run of 0 or less counts as unset, and pmf.sc is written.
                if (lastRun > 0 && lastRun != cap.Run)
                {
                    NetDiag.Warn($"Welt-Fingerabdruck: gebaut wurde Lauf {cap.Run}, der Raum steht bei Lauf {lastRun} – pmf.sc bleibt ungesetzt.");
                }
                else
                {
                    var room = new Hashtable();
                    room["pmf.sc"] = Hex(cap.Scatter);
                    SessionState.SetRoom(room, null, "Welt-Fingerabdruck");
                }
                // Players whose pmf.w arrived before this build are compared here; later arrivals
                // come through OnPlayerChanged.
                CheckPlayers(); // wer schon im Raum ist, wird gleich verglichen
                return;
            }

            CompareWithHost();
        }

        // Unseren Abdruck gegen den des Hosts prüfen (Raumeigenschaften und seine pmf.w).
        internal static void CompareWithHost()
        {
            try
            {
                var cap = _last;
                // Nothing to compare without a current capture, while pmf.w is held, or outside a
                // room.
                if (cap == null || _held || !SessionState.InRoom || !IsCurrent(cap))
                    return;
                // Den eigenen Abdruck erst auf den heutigen Stand bringen.
                RefreshOwn(cap);
                if (SessionState.IsHost)
                    return;

                var room = SessionState.Room;
                // The room carries no pmf data from the host, so there is nothing to compare
                // against.
                if (!room.IsPmf)
                    return;

                // Starts a fresh message set if the run changed since the last report.
                ResetSaid(cap.Run);

                CheckIdentity(room);

                // The master client's pmf.w serves as fallback; a value from another run is
                // discarded below.
                var host = ParseWorld(SessionState.Of(PhotonNetwork.MasterClient)?.World);
                if (host?.Run != cap.Run)
                    host = null; // Abdruck eines anderen Laufs – nicht vergleichbar

                var hereSc = Hex(cap.Scatter);
                // pmf.sc in the room is preferred over the scatter field in the host's pmf.w;
                // either way the part up to the last colon is removed, so "5:abc" compares as
                // "abc".
                var hostSc = room.Scatter.Length > 0 ? AfterColon(room.Scatter) : host?.Sc;
                bool? scatterDiffers;
                // The comparison ignores case; Hex always writes lowercase.
                if (!string.IsNullOrEmpty(hostSc))
                    scatterDiffers = string.Equals(hostSc, hereSc, StringComparison.OrdinalIgnoreCase) == false;
                else
                    scatterDiffers = null;      // noch nicht beantwortbar

                // Set on a difference and cleared only when a later comparison in the same run
                // finds equality; an unknown result keeps the previous state. DiffersFromHost
                // reads this.
                if (scatterDiffers == true)
                    _differsRun = cap.Run;
                else if (scatterDiffers == false && _differsRun == cap.Run)
                    _differsRun = int.MinValue;

                if (scatterDiffers == true)
                {
                    // With the host's pmf.scl present, the log names the first differing surface.
                    // Otherwise a general message is logged, and when the list arrives
                    // OnRoomChanged calls in again and logs it under the separate "scl" key.
                    var detail = FirstDifferentSurface(cap, out var haveList);
                    if (haveList)
                        Say("scl", detail, warn: true);
                    else
                        Say("sc", $"Streuung weicht vom Host ab (Host {hostSc}, hier {hereSc}) – welche Fläche, folgt, sobald der Host seine Liste schickt (pmf.scl).", warn: true);

                    // The "hud" key is kept in Said next to the log keys, so the on-screen notice
                    // is shown at most once per run.
                    if (Said.Add("hud"))
                        ForgeHud.Show(Loc.Tr("Deine Welt weicht vom Host ab – Karte neu laden", "Your world differs from the host's – reload the map"),
                            new Color(1f, 0.6f, 0.2f), 10f);
                }

                // Our own view fingerprint, formatted the same way as the host's for a
                // case-insensitive comparison.
                var hereFp = Hex(NetViews.Fingerprint);
                // Room pmf.views is used when its run matches ours; otherwise the view fingerprint
                // from the host's pmf.w, if any.
                var hostFp = ViewsFp(room.Views, cap.Run) ?? host?.ViewFp;
                bool? viewsDiffer;
                if (!string.IsNullOrEmpty(hostFp))
                    viewsDiffer = string.Equals(hostFp, hereFp, StringComparison.OrdinalIgnoreCase) == false;
                else
                    viewsDiffer = null;

                if (viewsDiffer == true)
                {
                    // The key contains the unmatched count, so a changed count within the same run
                    // is logged again.
                    Say("views|" + NetViews.Unmatched.ToString(CultureInfo.InvariantCulture),
                        $"Netz-IDs weichen vom Host ab (Host fp {hostFp}, hier {hereFp}, {NetViews.Count} Views, ohne Gegenstück {NetViews.Unmatched}) – " +
                        "der Abgleich läuft über pmf.vkeys; betroffene Objekte (Koffer, Lianen, Wetter) reagieren nur bei dem, der sie benutzt.",
                        warn: true);
                }

                // The "same" message needs both answers known and equal; while either is unknown,
                // nothing is logged.
                if (scatterDiffers == false && viewsDiffer == false)
                {
                    Say("same", $"Welt gleich wie beim Host (Lauf {cap.Run}: Streuung {hereSc}, Netz-IDs fp {hereFp}).", warn: false);
                }
            }
            catch (Exception ex)
            {
                NetDiag.Warn("Welt-Vergleich: " + ex.GetType().Name + ": " + ex.Message);
                Plugin.Log.LogDebug(ex);
            }
        }

        // ------------------------------------------------------------------ Messung

        private static string Measure(Capture cap)
        {
            var surfaces = ScatterOrder();

            // Was das Zufallswerkzeug beim Setzen gemessen hat.
            var taken = ScatterFingerprint.Results.ToList();
            // Cleared right after copying; later measurements in this method do not go through the
            // recorded list.
            ScatterFingerprint.Clear();

            // Genommene Prüfwerte je Flächenname, in der Reihenfolge ihres Eintreffens.
            var bySurface = new Dictionary<string, Queue<(ulong Fingerprint, int Count)>>(StringComparer.Ordinal);
            foreach (var (name, fingerprint, count) in taken)
            {
                // A null name is grouped under "", so it can only pair with a surface whose name
                // is empty; otherwise it counts as leftover.
                var key = name ?? "";
                if (!bySurface.TryGetValue(key, out var rows))
                    bySurface[key] = rows = new Queue<(ulong, int)>();
                rows.Enqueue((fingerprint, count));
            }

            var fromScatter = new bool[surfaces.Count];
            var counted = 0;
            var measured = new List<string>();
            for (var i = 0; i < surfaces.Count; i++)
            {
                var (name, spawner, dropSurface) = surfaces[i];

                // No recorded value is left for this surface name, so it is measured from the
                // spawner now.
                if (!bySurface.TryGetValue(name, out var rows) || rows.Count == 0)
                {
                    // Kein Wert aus dem Streuen: jetzt nach dem Aufbau messen.
                    NetKeepAlive.Tick();
                    var value = ScatterFingerprint.Of(spawner, out var count);
                    cap.Surfaces.Add((name, value, count));
                    cap.Objects += count;
                    // A drop surface whose crates are already falling or hanging at the parachute
                    // yields a value that depends on timing; it is collected for the warning
                    // below.
                    if (dropSurface && DropStarted(spawner))
                        measured.Add(name);   // erst gemessen, Kisten hängen schon da
                    continue;
                }

                // Takes the oldest unused recorded value for this name, so repeated names pair
                // with recordings in arrival order.
                var stored = rows.Dequeue();
                cap.Surfaces.Add((name, stored.Fingerprint, stored.Count));
                cap.Objects += stored.Count;
                fromScatter[i] = true;
                // Counts surfaces whose value came from scattering; this choice of method text
                // depends on it.
                counted++;
            }

            // Combined in build order, which is the order the host's pmf.scl list uses too.
            cap.Scatter = ScatterFingerprint.Combine(cap.Surfaces);

            // Werte aus dem Streuen ohne passende Fläche.
            var leftover = bySurface.Values.Sum(q => q.Count);

            string method;
            // Example: 10 surfaces with 7 taken from scattering produce "7 beim Streuen genommen,
            // 3 nach dem Aufbau gemessen". When all 10 were taken, combining the recordings in
            // arrival order must also equal the build-order value; otherwise order or count
            // differed.
            if (surfaces.Count == 0)
                method = "keine Streuflächen";
            else if (counted == surfaces.Count)
                method = "beim Streuen genommen" +
                         (ScatterFingerprint.Combine(taken) == cap.Scatter ? ", gleich „Streu-Prüfwert gesamt“"
                                                                           : " – Reihenfolge oder Anzahl anders als im Aufbau, der Gesamtwert weicht von „Streu-Prüfwert gesamt“ ab");
            else if (counted == 0)
                method = "nach dem Aufbau gemessen – der Aufbau hat keine Werte je Fläche genommen (Platzierungs-Cache aus, ohne Verbose)";
            else
                method = counted + " beim Streuen genommen, " + (surfaces.Count - counted) + " nach dem Aufbau gemessen";
            // Example: two recordings for a name that has one surface leave one value unused and
            // add ", 1 Wert(e) …".
            if (leftover > 0)
                method += $", {leftover} Wert(e) aus dem Streuen ohne passende Fläche";
            // Warns once per build, listing at most five surface names through Names.
            if (measured.Count > 0)
                NetDiag.Warn($"Welt-Fingerabdruck: {measured.Count} Abwurf-Fläche(n) erst nach dem Aufbau gemessen, ihre Kisten hängen da schon am Schirm " +
                             $"({Names(measured)}) – der Wert hängt von der Ladedauer ab, der Vergleich mit Mitspielern kann fälschlich abweichen. " +
                             "Mit Platzierungs-Cache ([Cache] ScatterCache) oder Verbose zählt der Wert aus dem Streuen.");

            // Gegenprobe (nur unter Verbose): die beim Streuen genommenen Flächen nach dem
            // Aufbau noch einmal messen.
            if (!Plugin.Verbose.Value || counted == 0)
                return method;

            // Reached only under Verbose with at least one surface taken from scattering.
            // cap.Surfaces holds one row per surface in the same order, so index i addresses the
            // right stored value.
            var diff = new List<string>();
            var fromTree = new List<string>();
            for (var i = 0; i < surfaces.Count; i++)
            {
                if (!fromScatter[i])
                    continue;
                NetKeepAlive.Tick();
                var (name, spawner, dropSurface) = surfaces[i];
                int _;
                if (ScatterFingerprint.Of(spawner, out _) == cap.Surfaces[i].Fingerprint)
                    continue;
                // A changed drop surface whose crates have already started is expected and
                // reported separately from real changes.
                if (dropSurface && DropStarted(spawner))
                    fromTree.Add(name);   // Kisten schon am Schirm
                else
                    diff.Add(name);
            }
            // The stored value from scattering is kept either way; this only reports.
            if (diff.Count > 0)
                NetDiag.Warn($"Welt-Fingerabdruck, Gegenprobe: {diff.Count} Fläche(n) nach dem Streuen noch verändert ({Names(diff)}). " +
                             "Maßgeblich für den Vergleich mit Mitspielern bleibt der Wert aus dem Streuen.");

            // Example: 2 changed surfaces and 1 drop surface give "…; Gegenprobe nach dem Aufbau:
            // 2 verändert, 1 Abwurf-Fläche(n) schon am Schirm (erwartet)".
            return diff.Count == 0 && fromTree.Count == 0
                ? method + "; Gegenprobe nach dem Aufbau gleich"
                : method + "; Gegenprobe nach dem Aufbau: " +
                  (diff.Count > 0 ? $"{diff.Count} verändert" : "") +
                  (diff.Count > 0 && fromTree.Count > 0 ? ", " : "") +
                  (fromTree.Count > 0 ? $"{fromTree.Count} Abwurf-Fläche(n) schon am Schirm (erwartet)" : "");
        }

        // Hat unter dieser Fläche schon ein Abwurf begonnen? Ja, wenn eine Kiste nicht am
        // Boden steht oder noch am Fallschirm hängt.
        private static bool DropStarted(Transform spawner)
        {
            // Only direct children that carry a ForgeParachute count; others are skipped.
            for (var i = 0; i < spawner.childCount; i++)
            {
                var v = spawner.GetChild(i);
                var drop = v.GetComponent<ForgeParachute>();
                if (drop == null)
                    continue;
                // Unity's Vector3 == tolerates tiny differences, so any real move away from the
                // ground point counts as a started drop.
                if (v.position != drop.Ground)
                    return true;
                // Transform.Find with a plain name searches only the direct children of the crate.
                if (v.Find("Forge_Fallschirm") != null)
                    return true;
            }
            return false;
        }

        // Flächennamen für das Protokoll, nach fünf gekürzt.
        private static string Names(List<string> names) =>
            string.Join(", ", names.Take(5)) + (names.Count > 5 ? ", …" : "");

        // Flächen in der Reihenfolge des Aufbaus (Ordnung, dann Index in der Karte):
        // (Flächen-Name, Transform, ist-Abwurf-Fläche).
        private static List<(string Name, Transform Spawner, bool Drop)> ScatterOrder()
        {
            // Returns an empty list when there is no active map, no scatter list or no map root;
            // Measure then reports "keine Streuflächen".
            var ordered = new List<(string Name, Transform Spawner, bool Drop)>();
            var map = RuntimeGenerator.ActiveMap;
            var root = MapBuilder.FindRoot(Zorro.Core.Singleton<MapHandler>.Instance);
            if (map?.Scatters == null || root == null)
                return ordered;

            var collected = new List<(int Order, int Index, string Name, Transform Spawner, bool Drop)>();
            // Includes inactive objects. Tags that are not scatter tags, whose index lies outside
            // map.Scatters, that lack a PropSpawner, whose spec has no name, or whose spawner has
            // no props are skipped.
            foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
            {
                if (tag == null || tag.kind != ForgeTag.Kind.Scatter || tag.index < 0 || tag.index >= map.Scatters.Count)
                    continue;
                var spawner = tag.GetComponent<PropSpawner>();
                var spec = map.Scatters[tag.index];
                if (spawner == null || spec?.Name == null || spawner.props == null || spawner.props.Length == 0)
                    continue;
                // The drop flag is true when the spec has a Drop setting.
                collected.Add((OrderOf(spec), tag.index, spec.Name, spawner.transform, spec.Drop != null));
            }
            // OrderBy is stable; sorting by OrderOf and then by map index gives the same sequence
            // on every machine that has the same map.
            foreach (var a in collected.OrderBy(q => q.Order).ThenBy(q => q.Index))
                ordered.Add((a.Name, a.Spawner, a.Drop));
            return ordered;
        }

        // Dieselbe Ordnung wie beim Aufbau (MapBuilder).
        private static int OrderOf(ScatterSpec spec) => MapBuilder.OrderOf(spec);

        // Fingerabdruck des Himmelsfelds samt Größe; 0 und keine Größe, solange es nicht bereit ist.
        private static ulong SkyPrint(out string size)
        {
            // A null size tells PublishAfterBuild to log "keine" instead of a value.
            size = null;
            if (!ForgeSkyField.Ready)
                return 0UL;
            var res = ForgeSkyField.Fingerprint(out var sz);
            size = VolumeFingerprint.Size(sz);
            return res;
        }

        // Prüfwert über die eigenen Gegenstände mit Prefab (Name und Id), nach Namen geordnet.
        private static ulong ItemPrint(out int count)
        {
            // FNV-1a over the custom items that have a prefab, sorted ordinally by name. With no
            // such items the result is the offset basis and the count is 0, and the log leaves out
            // the IDs.
            var hash = Offset;
            count = 0;
            foreach (var item in CustomItems.All.Where(e => e.Prefab != null).OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                Mix(ref hash, item.Name);
                Mix(ref hash, item.Id);
                count++;
            }
            return hash;
        }

        // ------------------------------------------------------------------ Empfangsseite

        // Als Host alle Mitspieler im Raum gegen die eigene Welt prüfen.
        private static void CheckPlayers()
        {
            // Host only, through PublishRoom; null snapshots and the local player are skipped.
            foreach (var snapshot in SessionState.Players)
            {
                var p = snapshot?.Player;
                if (p != null && !p.IsLocal)
                    CheckPlayer(p);
            }
        }

        /// <summary>
        /// Host side: compares a player's pmf.w with our capture only when both belong to the same
        /// run. It updates _differing and logs the result. On the first view difference of a run it
        /// publishes pmf.vkeys, and on the first scatter difference it publishes pmf.scl.
        /// </summary>
        private static void CheckPlayer(Photon.Realtime.Player player)
        {
            var cap = _last;
            if (cap == null || player == null || player.IsLocal || !IsCurrent(cap))
                return;
            // A missing or unreadable pmf.w, or one from another run, is ignored until the player
            // publishes again.
            var info = ParseWorld(SessionState.Of(player)?.World);
            if (info == null || info.Run != cap.Run)
                return;

            ResetSaid(cap.Run);
            var name = NetDiag.Describe(player, 0);
            var nr = player.ActorNumber.ToString(CultureInfo.InvariantCulture);
            var hereSc = Hex(cap.Scatter);
            var hereFp = Hex(NetViews.Fingerprint);
            var scDiff = !string.Equals(info.Sc, hereSc, StringComparison.OrdinalIgnoreCase);

            // First check in a new run: forget which players differed in the previous one.
            if (_differingRun != cap.Run)
            {
                _differing.Clear();
                _differingRun = cap.Run;
            }
            if (scDiff)
                _differing.Add(player.ActorNumber);
            else
                _differing.Remove(player.ActorNumber);
            var viewsDiff = !string.Equals(info.ViewFp, hereFp, StringComparison.OrdinalIgnoreCase);

            if (!scDiff && !viewsDiff)
            {
                Say("same|" + nr, $"Spieler {name}: Welt gleich wie hier (Streuung {hereSc}, Netz-IDs fp {hereFp}, Aufbau {info.BuildMs} ms).", warn: false);
                return;
            }

            // The key includes the player's values, so a republished different value is logged
            // again while repeated identical ones are not.
            Say("differs|" + nr + "|" + info.Sc + "|" + info.ViewFp + "|" + info.Unmatched.ToString(CultureInfo.InvariantCulture),
                $"Spieler {name}: Welt weicht ab – " +
                $"{(scDiff ? "Streuung " + info.Sc + " statt " + hereSc : "Streuung gleich")}, " +
                $"{(viewsDiff ? "Netz-IDs fp " + info.ViewFp + " statt " + hereFp + " (ohne Gegenstück " + info.Unmatched + ")" : "Netz-IDs gleich")}.",
                warn: true);

            // Schlüssel der Netz-IDs einmal je Lauf in den Raum legen.
            if (viewsDiff && _keysRun != cap.Run)
            {
                // Marked before the try, so a failing PublishKeys is not retried in the same run.
                _keysRun = cap.Run;
                try
                {
                    NetViews.PublishKeys();
                    NetDiag.Info($"Welt-Abgleich: Schlüssel der Netz-IDs für Lauf {cap.Run} in den Raum gelegt (pmf.vkeys).");
                }
                catch (Exception ex)
                {
                    NetDiag.Warn("Welt-Abgleich: pmf.vkeys: " + ex.Message);
                }
            }

            if (scDiff && _listRun != cap.Run)
            {
                // Marked before the size check, so a list that is too large is not retried for
                // other players in this run.
                _listRun = cap.Run;
                var blob = ScatterList();
                // Example: 6144 surfaces give exactly 49152 bytes and are still sent; 6145
                // surfaces are not.
                if (blob.Length > 49152)
                {
                    NetDiag.Warn($"Welt-Abgleich: Liste der Streu-Prüfwerte zu groß für den Raum ({blob.Length} Byte) – nicht gesendet.");
                    return;
                }
                // The blob uses the little-endian layout that FirstDifferentSurface decodes.
                var room = new Hashtable();
                room["pmf.scl"] = blob;
                // The confirmation is logged only when SetRoom reports success.
                if (SessionState.SetRoom(room, null, "Streu-Prüfwerte je Fläche für den Abgleich"))
                    NetDiag.Info($"Welt-Abgleich: Streu-Prüfwerte je Fläche für Lauf {cap.Run} in den Raum gelegt (pmf.scl, {cap.Surfaces.Count} Flächen).");
            }
        }

        // Derselbe Mod-Stand und dieselbe Karte wie beim Host?
        private static void CheckIdentity(RoomSnapshot room)
        {
            // A generation of 0 or less counts as not published; only a positive, different value
            // warns.
            if (room.Gen > 0 && room.Gen != Generation)
                Say("gen", $"Der Host baut mit Generierungsversion {room.Gen}, dieser Rechner mit {Generation} – " +
                           "verschiedene Mod-Stände, die Welten können abweichen.", warn: true);

            // Without map data in the room, or without an active local map, the map check is
            // skipped.
            var map = RuntimeGenerator.ActiveMap;
            if (!room.HasMap || map == null)
                return;
            var folder = FolderId(RuntimeGenerator.ActiveMapDir);
            // The name matches when the room has no map id, or the id equals the local map id or
            // folder id ignoring case; the revision matches when the room's is 0 or less or equal
            // to the local one.
            var byName = room.MapId.Length == 0
                      || string.Equals(room.MapId, map.Id, StringComparison.OrdinalIgnoreCase)
                      || string.Equals(room.MapId, folder, StringComparison.OrdinalIgnoreCase);
            var byRevision = room.Rev <= 0 || room.Rev == map.Revision;
            if (!byName || !byRevision)
                Say("map", $"Gebaut wurde '{map.Id}' Rev. {map.Revision} (Ordner {folder}), der Host spielt '{room.MapId}' Rev. {room.Rev} " +
                           $"(cid {Short(room.Cid)}) – andere Karte oder anderer Stand.", warn: true);
        }

        // Erste Fläche, in der die eigene Welt von der des Hosts abweicht, aus seiner
        // Liste der Flächenwerte (pmf.scl). haveList: der Host hat schon eine Liste gemeldet.
        private static string FirstDifferentSurface(Capture cap, out bool haveList)
        {
            // A list is only accepted as a non-empty byte array whose length is a multiple of 8;
            // anything else gives haveList false and null.
            haveList = false;
            if (!(SessionState.RoomValue("pmf.scl") is byte[] blob) || blob.Length == 0 || blob.Length % 8 != 0)
                return null;
            haveList = true;

            var count = blob.Length / 8;
            var here = cap.Surfaces.Count;
            var shared = Math.Min(count, here);
            // Surface counts may differ; only the common prefix is compared, and the note reports
            // both counts.
            var note = count != here ? $"; Flächen: Host {count}, hier {here}" : "";

            // Decodes each host value with the same little-endian layout ScatterList writes.
            for (var i = 0; i < shared; i++)
            {
                ulong host = 0;
                for (var b = 0; b < 8; b++)
                    host |= (ulong)blob[i * 8 + b] << (b * 8);
                if (host != cap.Surfaces[i].Fingerprint)
                {
                    var here2 = cap.Surfaces[i];
                    return $"Streuung weicht vom Host ab – erste abweichende Fläche (Nr. {i + 1} in Streu-Reihenfolge): '{here2.Name}' " +
                           $"(hier {here2.Count} Objekte, Prüfwert {Hex(here2.Fingerprint)}, Host {Hex(host)}){note}.";
                }
            }
            // Example: host 12 surfaces, here 10, first 10 equal: "die ersten 10 Flächen sind
            // gleich; Flächen: Host 12, hier 10".
            if (count != here)
                return $"Streuung weicht vom Host ab – die ersten {shared} Flächen sind gleich{note}.";
            return "Streuung weicht vom Host ab, jede Fläche seiner Liste ist aber gleich – sein Gesamtwert gehört wohl zu einem anderen Stand.";
        }

        // Den eigenen Abdruck auf den aktuellen Stand bringen und neu melden, wenn er sich
        // geändert hat. Während eines Aufbaus nicht.
        private static void RefreshOwn(Capture cap)
        {
            // Returns without change while RuntimeGenerator.InBuild is set.
            if (RuntimeGenerator.InBuild)
                return;
            var world = WorldValue(cap);
            // The text is identical, so no property write happens; this keeps repeated comparisons
            // from writing pmf.w again.
            if (string.Equals(world, cap.World, StringComparison.Ordinal))
                return;
            cap.World = world;
            var own = new Hashtable();
            own["pmf.w"] = world;
            SessionState.SetMine(own);
            NetDiag.Info("Welt-Fingerabdruck neu gemeldet (Netz-IDs nach dem Abgleich): pmf.w=" + world);
        }

        // ------------------------------------------------------------------ Ereignisse

        // Einmalig an Raum-, Spieler- und Austrittsereignisse anhängen.
        private static void Hook()
        {
            // Attached once and never detached; the handlers check _last and return while no
            // capture exists.
            if (_hooked)
                return;
            _hooked = true;

            SessionState.RoomChanged += OnRoomChanged;
            SessionState.PlayerChanged += OnPlayerChanged;
            SessionState.LeftRoom += OnLeftRoom;
        }

        private static void OnRoomChanged(Hashtable changed)
        {
            // The host writes these keys itself, so it ignores them; on clients any of the listed
            // keys triggers a full CompareWithHost.
            if (_last == null || changed == null || SessionState.IsHost)
                return;
            if (changed.ContainsKey("pmf.sc") || changed.ContainsKey("pmf.scl") || changed.ContainsKey("pmf.views") ||
                changed.ContainsKey("pmf.vkeys") || changed.ContainsKey("pmf.run") ||
                changed.ContainsKey("pmf.gen") || changed.ContainsKey("pmf.cid"))
                CompareWithHost();
        }

        private static void OnPlayerChanged(Photon.Realtime.Player player, Hashtable changed)
        {
            // Only changes to pmf.w matter. The host checks that player; a client reacts only to
            // the master client's change.
            if (_last == null || player == null || player.IsLocal || changed == null)
                return;
            if (!changed.ContainsKey("pmf.w"))
                return;
            if (SessionState.IsHost)
                CheckPlayer(player);
            else if (player.IsMasterClient)
                CompareWithHost();
        }

        // Raum verlassen: Abdruck und Auswertung verwerfen.
        private static void OnLeftRoom()
        {
            // Discards the capture and all per-run bookkeeping, so values from the next room start
            // from scratch.
            _last = null;
            Said.Clear();
            _saidRun = int.MinValue;
            _keysRun = _listRun = int.MinValue;
            _differsRun = _differingRun = int.MinValue;
            _differing.Clear();
        }

        private static bool IsCurrent(Capture cap)
        {
            // Outside a room any capture counts as current. Inside one, it is current when the
            // room's run is unset (0 or less) or equal; room run 5 with capture run 4 gives false.
            if (!SessionState.InRoom)
                return true;
            var run = SessionState.Room.Run;
            return run <= 0 || cap.Run == run;
        }

        // ------------------------------------------------------------------ Werte

        private static string WorldValue(Capture cap) =>
            string.Join("|",
                cap.Run.ToString(CultureInfo.InvariantCulture),
                Hex(NetViews.Fingerprint),
                Hex(cap.Scatter),
                NetViews.Unmatched.ToString(CultureInfo.InvariantCulture),
                // Laufzeit des *Baus*, nicht des Abdrucks.
                cap.BuildMs.ToString(CultureInfo.InvariantCulture));

        // pmf.w eines Mitspielers lesen; null, wenn das Feld fehlt oder der Lauf nicht lesbar ist.
        private static WorldInfo ParseWorld(string raw)
        {
            // Needs at least five fields and an integer run; extra fields are ignored, and an
            // unreadable unmatched count or build time becomes 0.
            if (string.IsNullOrEmpty(raw))
                return null;
            var f = raw.Split('|');
            if (f.Length < 5)
                return null;
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var run))
                return null;
            return new WorldInfo
            {
                Run = run,
                ViewFp = f[1],
                Sc = AfterColon(f[2]),
                Unmatched = int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) ? u : 0,
                BuildMs = long.TryParse(f[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) ? ms : 0L,
            };
        }

        private static string ViewsFp(string views, int run)
        {
            // Accepts exactly four ':'-separated fields whose first is our run and returns the
            // fourth; "4:a:b:ff" with run 4 gives "ff", with run 5 null.
            if (string.IsNullOrEmpty(views))
                return null;
            var f = views.Split(':');
            return f.Length == 4
                ? (int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) && r == run ? f[3] : null)
                : null;
        }

        // Der Teil hinter dem letzten Doppelpunkt; fehlt der Doppelpunkt, der ganze Text.
        private static string AfterColon(string sg)
        {
            // Null or empty input is returned unchanged; "5:abc" gives "abc", "abc" stays "abc".
            if (string.IsNullOrEmpty(sg))
                return sg;
            var i = sg.LastIndexOf(':');
            return i >= 0 ? sg.Substring(i + 1) : sg;
        }

        private static string MapText()
        {
            // Text for the build log: local map id, revision and folder, the generation, and the
            // room's map data when we are in a room that carries one.
            var map = RuntimeGenerator.ActiveMap;
            var room = SessionState.Room;
            var here = map == null
                ? "keine Karte"
                : $"Karte '{map.Id}' Rev. {map.Revision} (Ordner {FolderId(RuntimeGenerator.ActiveMapDir)})";
            here += $", gen {Generation}";
            if (SessionState.InRoom && room.HasMap)
                here += $", Raum: '{room.MapId}' Rev. {room.Rev} cid {Short(room.Cid)} Seed {room.Seed}";
            return here;
        }

        private static string FolderId(string dir)
        {
            // Last path segment after trimming trailing slashes, cut at the first '@' unless it is
            // the first character: "maps/alpine@2/" gives "alpine", "@x" stays "@x".
            if (string.IsNullOrEmpty(dir))
                return "";
            var name = Path.GetFileName(dir.TrimEnd('/', '\\'));
            var at = name.IndexOf('@');
            return at > 0 ? name.Substring(0, at) : name;
        }

        // ------------------------------------------------------------------ Meldungen

        // Eine Abweichung meldet das Protokoll genau einmal je Lauf; die Auswertung läuft aber bei
        // jedem Eintreffen neuer Werte.
        private static void ResetSaid(int run)
        {
            // Clears Said only when the run changes, so calls within the same run keep it.
            if (_saidRun == run)
                return;
            Said.Clear();
            _saidRun = run;
        }

        private static void Say(string key, string message, bool warn)
        {
            // An empty message adds no key, so a later call with text under the same key can still
            // be logged.
            if (string.IsNullOrEmpty(message) || !Said.Add(key))
                return;
            if (warn)
                NetDiag.Warn(message);
            else
                NetDiag.Info(message);
        }

        /// <summary>
        /// Always 16 lowercase hex digits with leading zeros, which the case-insensitive
        /// comparisons rely on.
        /// </summary>
        private static string Hex(ulong value) =>
            value.ToString("x16", CultureInfo.InvariantCulture);

        /// <summary>
        /// Example: a 20-character value shows as its first 12 characters followed by "…"; empty or
        /// null shows "–".
        /// </summary>
        private static string Short(string s) =>
            string.IsNullOrEmpty(s) ? "–" : (s.Length <= 12 ? s : s.Substring(0, 12) + "…");

        // Zeichenkette in den FNV-1a 64 Prüfwert mischen, mit Trennbyte am Ende.
        private static void Mix(ref ulong h, string text)
        {
            // Each UTF-16 char is XORed in as a whole value, not split into bytes, and null is
            // treated as empty.
            var s = text ?? "";
            for (var i = 0; i < s.Length; i++)
            {
                h = (h ^ s[i]) * Prime;
            }
            // The 0xFF separator after each string keeps "ab" followed by "c" from hashing like
            // "a" followed by "bc".
            h = (h ^ 0xFF) * Prime;
        }

        private static void Mix(ref ulong h, ushort value)
        {
            // Low byte first, then the high byte, each as one FNV-1a step.
            h = (h ^ (byte)value) * Prime;
            h = (h ^ (byte)(value >> 8)) * Prime;
        }
    }
}
