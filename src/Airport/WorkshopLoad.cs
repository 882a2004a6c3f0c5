using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Online;

namespace LorviNex.Airport
{
    /// <summary>Lädt die Workshop-Listen im Hintergrund (Task) und bestätigt sie dann auf dem Hauptthread
    /// (Dateien lesen + JSON dauert je nach Größe merkbar, blockiert sonst den Mauszeiger).</summary>
    internal static class WorkshopLoad
    {
        /// <summary>
        /// Bundles one background run. The version fields are captured on the main thread before
        /// the task starts, so Finish can tell whether a list changed while the run was in flight.
        /// </summary>
        private sealed class Result
        {
            internal WorkshopLibrary.ScanResult Lib;
            internal WorkshopAssets.ScanResult Assets;
            internal WorkshopItems.ScanResult Items;
            /// <summary>
            /// Timings in milliseconds, used only for the log line in Finish.
            /// </summary>
            internal long MsLib, MsAssets, MsItems, MsTotal;
            internal int LibVersion, AssetVersion, ItemVersion;
        }
        private static Task<Result> _task;
        private static bool _taskAssets;
        /// <summary>
        /// Set when an asset run is requested while a maps-only run is busy. Finish then starts one
        /// asset run, so the request is not lost.
        /// </summary>
        private static bool _again;
        private static bool _wasFocused = true;
        private static float _nextGoneCheck;
        private static bool _regainPending;        // Fokusrückkehr während dem Laden: danach einmal prüfen
        private static string _rootStamp;          // Stand der Hauptordner zuletzt eingelesen
        internal static float HoldUntil;           // so lange danach keine Ordnerprüfung: die eigenen Sicherungskopien (Ablegen/Löschen/Ein-/Auspacken)

        /// <summary>Ein Lauf ist gerade im Hintergrund unterwegs.</summary>
        internal static bool Busy => _task != null;

        /// <summary>Die Kartenliste wurde schon einmal eingespielt.</summary>
        internal static bool LoadedOnce => WorkshopLibrary.Loaded;

        /// <summary>Nach jedem erledigten Lauf (auch still). Aufrufer zählen die Versionen mit;
        /// ein veraltetes Ergebnis wird auf dem Hauptthread verworfen, statt die Liste zu zerschießen.</summary>
        internal static event Action Applied;

        /// <summary>assets: zusätzlich den Mod-Inhaltsordner (Figuren + Objekte).</summary>
        internal static void Start(bool assets)
        {
            if (_task != null)                                      // läuft schon: danach einmal nachladen
            {
                // A request without assets, or an asset request while an asset run is already
                // going, is covered by the current run and is dropped.
                if (assets && !_taskAssets) _again = true;          // (Karten-Lauf + neu anmelden: Assets danach)
                return;
            }
            // Roots and names are read here on the main thread and captured by the lambda. The
            // task itself only calls the Scan methods with these values.
            var root = EditorSession.MapsRoot();
            var name = WorkshopLibrary.Name;
            var aRoot = assets ? WorkshopAssets.Root : null;
            var iRoot = assets ? WorkshopItems.Root : null;
            string aNet = null, iNet = null;
            // If the network roots throw, they stay null and the scan goes ahead with local
            // folders only.
            if (assets) { try { aNet = NetContent.AssetsRoot; iNet = NetContent.ItemsRoot; } catch { } }
            var r = new Result { LibVersion = WorkshopLibrary.Version, AssetVersion = WorkshopAssets.Version, ItemVersion = WorkshopItems.Version };
            _taskAssets = assets;
            _task = Task.Run(() =>
            {
                var all = Stopwatch.StartNew();
                var sw = Stopwatch.StartNew();
                r.Lib = WorkshopLibrary.Scan(root, name);
                r.MsLib = sw.ElapsedMilliseconds;
                if (assets)
                {
                    // Assets and items take the map refs, so the map scan has to finish before
                    // either of them runs.
                    sw.Restart(); r.Assets = WorkshopAssets.Scan(aRoot, aNet, r.Lib.Refs); r.MsAssets = sw.ElapsedMilliseconds;
                    sw.Restart(); r.Items = WorkshopItems.Scan(iRoot, iNet, r.Lib.Refs);  r.MsItems = sw.ElapsedMilliseconds;
                }
                r.MsTotal = all.ElapsedMilliseconds;
                return r;
            });
        }

        /// <summary>
        /// Builds one segment per folder, the write-time ticks followed by '|', or just '|' for a
        /// missing folder. The string's layout then stays the same whichever folders exist, and any
        /// change in the set of folders also changes the stamp.
        /// </summary>
        private static string RootStamp(bool assets)
        {
            var sb = new System.Text.StringBuilder();
            void Add(string dir)
            {
                try { if (dir != null && Directory.Exists(dir)) sb.Append(Directory.GetLastWriteTimeUtc(dir).Ticks); } catch { }
                sb.Append('|');
            }
            Add(EditorSession.MapsRoot());
            // If NetContent throws on the first root, neither net segment is added. The stamp then
            // differs from a run where it didn't throw, which counts as changed.
            if (assets) { Add(WorkshopAssets.Root); Add(WorkshopItems.Root); try { Add(NetContent.AssetsRoot); Add(NetContent.ItemsRoot); } catch { } }
            return sb.ToString();
        }

        /// <summary>Alle 3 Sekunden und bei Fokus-Rückkehr: ein außerhalb des Spiels gelöschter Paketordner wird bemerkt
        /// und die Listen neu eingelesen; geänderte Hauptordner zählen nur bei Fokus-Rückkehr. Nur die Ordner (stat je
        /// Ordner, kein Verzeichnis-Scan), nur wenn ein Fenster geöffnet ist (Aufrufer). Während eines Laufs oder der
        /// Sperrzeit wird eine Fokus-Rückkehr gemerkt und danach nachgeholt.</summary>
        private static void CheckGone()
        {
            var f = Application.isFocused;
            // True only on the frame where focus comes back. That frame skips the 3-second wait
            // below.
            var out_ = f && !_wasFocused;
            _wasFocused = f;
            var now = Time.unscaledTime;
            if (!out_ && now < _nextGoneCheck) return;
            _nextGoneCheck = now + 3f;
            // Deferred checks don't move _rootStamp. The next real check still compares against
            // the last stamp that was actually read.
            if (_task != null || now < HoldUntil) { if (out_) _regainPending = true; return; }
            if (_regainPending) { out_ = true; _regainPending = false; }
            try
            {
                if (WorkshopNpcs.AnyGone()) WorkshopNpcs.Invalidate();
                var both = WorkshopAssets.Loaded || WorkshopItems.Loaded;
                string gone;
                // Maps are checked first, then assets, then items. Only the first missing folder
                // found is reported.
                gone = WorkshopLibrary.Entries.Where(e => e.Dir != null && !Directory.Exists(e.Dir)).Select(e => e.Dir).FirstOrDefault();
                if (gone == null && both) gone = WorkshopAssets.Items.Where(a => a.Dir != null && !Directory.Exists(a.Dir)).Select(a => a.Dir).FirstOrDefault();
                if (gone == null && both) gone = WorkshopItems.Items.Where(i => i.Dir != null && !Directory.Exists(i.Dir)).Select(i => i.Dir).FirstOrDefault();
                // The same missing folder does not trigger again on every check. A reload only
                // follows when a different folder goes missing, or after the missing set has been
                // empty once.
                var isGone = gone != null && gone != _lastGone;
                _lastGone = gone;
                // The stamp is refreshed on every check, even without focus return. A root change
                // that happens while the game has focus is therefore absorbed and never reloads.
                var stamp = RootStamp(both);
                var changed = stamp != _rootStamp;
                _rootStamp = stamp;
                // Changed roots count only together with focus return. A missing package folder
                // reloads at any time.
                if (!isGone && !(out_ && changed)) return;
                if (isGone) Plugin.Log.LogInfo("[Forge] Workshop: Paketordner verschwunden (" + gone + ") – Listen werden neu eingelesen.");
                Start(both);
            }
            catch (Exception e) { Plugin.Trace("[Forge] Workshop-Ordnerprüfung: " + e.Message); }
        }
        private static string _lastGone;

        /// <summary>Wartet auf einen Lauf, der schon unterwegs ist, und lädt danach synchron nach, was noch fehlt.</summary>
        internal static void EnsureLoaded(bool assets)
        {
            // Finish runs on this thread after Wait, so the version check and Apply happen here
            // just as they do in Pump. If Finish fails, the synchronous Reload calls below fill
            // the gap.
            if (_task != null) { try { _task.Wait(); } catch { } Finish(); }
            if (!WorkshopLibrary.Loaded) WorkshopLibrary.Reload();
            if (assets && !WorkshopAssets.Loaded) WorkshopAssets.Reload();
            if (assets && !WorkshopItems.Loaded) WorkshopItems.Reload();
        }

        /// <summary>jeden Frame aufrufen: erledigten Lauf bestätigen + Vorschaubilder im Zeitrahmen nachladen.</summary>
        internal static void Pump(bool thumbs)
        {
            if (_task != null && _task.IsCompleted) Finish();
            if (thumbs) ThumbLoader.Pump(4f);            // bereit gelesene Bilder aufs Gerät, 4 ms/Frame
            // The folder check only runs while thumbnails are being pumped, which means a window
            // is open.
            if (thumbs) CheckGone();
        }

        private static void Finish()
        {
            var task = _task;
            // _task is cleared before Result is read, so a Start from the Applied handlers can
            // launch a new run right away.
            _task = null;
            var assetsRun = _taskAssets;
            Result r;
            try { r = task.Result; }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop laden: " + (e.InnerException ?? e).Message); return; }
            var sw = Stopwatch.StartNew();
            // Liste frisch eingeholt. Veraltet (version weiter) = verwerfen, ein neuerer Lauf ist unterwegs.
            if (r.Lib != null && WorkshopLibrary.Version == r.LibVersion) WorkshopLibrary.Apply(r.Lib);
            if (r.Assets != null && WorkshopAssets.Version == r.AssetVersion) WorkshopAssets.Apply(r.Assets);
            if (r.Items != null && WorkshopItems.Version == r.ItemVersion) WorkshopItems.Apply(r.Items);
            // Written after a run that included assets even if their result was discarded as
            // stale. In that case the credits reflect the list that is currently loaded.
            if (assetsRun) WorkshopAssets.WriteCredits();   // die Lizenzen, die GERADE eingespielt wurden (EINMAL je Lauf)
            var tMain = sw.ElapsedMilliseconds;
            string s =
                $"[Forge] Workshop geladen (Hintergrund {r.MsTotal} ms, Einspielen {tMain} ms): "
                + (r.Lib != null ? $"Karten {r.Lib.Count} in {r.MsLib} ms (json {r.Lib.MsJson} ms für {r.Lib.Parsed} neu gelesene, {r.Lib.Cached} aus Index; Stimmen/Links/cid {r.Lib.MsExtra}, Größen {r.Lib.MsSizes})" : "Karten –");
            if (r.Assets != null) s += $" · Assets {r.Assets.Items.Count} in {r.MsAssets} ms (Größen {r.Assets.MsSizes})";
            if (r.Items != null) s += $" · Items {r.Items.Items.Count} in {r.MsItems} ms";
            s += $" · Bilder {ThumbLoader.Pending} ausstehend";
            Plugin.Log.LogInfo(s);
            try { Applied?.Invoke(); } catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop einspielen: " + e.Message); }
            // The follow-up is always a full run with assets, since _again is only set by an asset
            // request.
            if (_again) { _again = false; Start(true); }
        }

        /// <summary>Stempel einer Datei (Länge + Zeit), 0 wenn sie fehlt oder nicht lesbar ist.</summary>
        internal static long Stamp(string file)
        {
            try
            {
                var fi = new FileInfo(file);
                if (!fi.Exists) return 0;
                // The bitwise OR binds after the XOR, so the low bit is forced on and a present
                // file never stamps as 0. For example, ticks 10 and length 6 give (3970 ^ 6) | 1 =
                // 3973.
                return (fi.LastWriteTimeUtc.Ticks * 397) ^ fi.Length | 1;   // nie 0 (0 = „nicht da")
            }
            catch { return 0; }
        }
    }

    /// <summary>Lädt Vorschaubilder nach: die Bytes werden im Hintergrund gelesen (höchstens 4 gleichzeitig),
    /// dekodiert wird auf dem Hauptthread in einem Zeitrahmen je Frame.</summary>
    internal static class ThumbLoader
    {
        /// <summary>
        /// Bytes are set by the pool thread and read only after the job comes back out of the Ready
        /// queue.
        /// </summary>
        private sealed class Job { internal string File; internal Func<bool> Wanted; internal Action<Texture2D> Set; internal byte[] Bytes; }
        /// <summary>Anfragestand einer Anzeige. Fragt sie länger als <see cref="StaleSec"/> nicht mehr nach
        /// (<see cref="Seen"/>), wird die Datei NICHT dekodiert und die Anfrage fällt aus der Warteschlange.</summary>
        internal sealed class Slot { internal bool Queued; internal float SeenAt = -1f; }

        /// <summary>Anzeige fragt noch: Zeit merken; true = Bild ist bereits angefordert.</summary>
        internal static bool Seen(Slot s) { s.SeenAt = Time.unscaledTime; return s.Queued; }
        /// <summary>
        /// A view that has not called Seen for 2 seconds counts as scrolled away, so its bytes are
        /// not decoded.
        /// </summary>
        internal const float StaleSec = 2f;

        /// <summary>Fordert das Bild einmal an: <paramref name="missing"/> = fehlt es der Anzeige noch,
        /// <paramref name="set"/> übernimmt das fertige Bild.</summary>
        internal static void Want(Slot s, string file, Func<bool> missing, Action<Texture2D> set)
        {
            // Queued stops a view from stacking repeated requests for the same image, one per
            // frame.
            if (s == null || s.Queued || string.IsNullOrEmpty(file)) return;
            s.Queued = true;
            s.SeenAt = Time.unscaledTime;
            Request(file,
                () =>
                {
                    // If the image is no longer wanted, Queued is cleared so the view can ask
                    // again later.
                    var ok = Safe(missing) && Time.unscaledTime - s.SeenAt < StaleSec;
                    if (!ok) s.Queued = false;
                    return ok;
                },
                t => { s.Queued = false; set(t); });
        }
        private static readonly Queue<Job> Waiting = new Queue<Job>();
        private static readonly System.Collections.Concurrent.ConcurrentQueue<Job> Ready =
            new System.Collections.Concurrent.ConcurrentQueue<Job>();
        /// <summary>
        /// Counts jobs that have been handed to the pool but not yet taken back from Ready. It is
        /// changed only on the main thread.
        /// </summary>
        private static int _reading;
        private static readonly Stopwatch Total = new Stopwatch();
        private static int _loaded;

        /// <summary>Anzahl noch offener Bilder (Warteschlange + in Arbeit): 0 = alles auf dem Gerät.</summary>
        internal static int Pending => Waiting.Count + _reading;

        internal static void Request(string file, Func<bool> wanted, Action<Texture2D> set)
        {
            if (string.IsNullOrEmpty(file)) return;
            Waiting.Enqueue(new Job { File = file, Wanted = wanted, Set = set });
        }

        /// <summary>Bytes im E/A-Pool lesen (Hauptthread blockiert so nie auf der Platte), gelesene Bilder
        /// innerhalb von <paramref name="budgetMs"/> je Frame dekodieren.</summary>
        internal static void Pump(float budgetMs)
        {
            if (Waiting.Count == 0 && _reading == 0) return;
            // Each burst of loading is timed from its first Pump until everything is drained.
            if (!Total.IsRunning) { Total.Restart(); _loaded = 0; }
            // At most 4 files are read at once. Unwanted jobs are dropped here before any disk
            // access.
            while (_reading < 4 && Waiting.Count > 0)
            {
                var j = Waiting.Dequeue();
                if (!Safe(j.Wanted)) continue;
                _reading++;
                Task.Run(() =>
                {
                    try { j.Bytes = File.ReadAllBytes(j.File); } catch { j.Bytes = null; }
                    Ready.Enqueue(j);
                });
            }
            var sw = Stopwatch.StartNew();
            while (Ready.TryDequeue(out var j))
            {
                // Every dequeued job releases its read slot, even if it is then skipped because it
                // failed, is empty or is no longer wanted.
                _reading--;
                if (j.Bytes != null && j.Bytes.Length != 0 && Safe(j.Wanted))
                {
                    // The 2x2 size is only a placeholder, since LoadImage resizes the texture.
                    // HideAndDontSave keeps it from being unloaded with the scene, so a failed Set
                    // has to destroy it explicitly.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    var ok = false;
                    try { ok = ImageConversion.LoadImage(t, j.Bytes); } catch { }
                    if (ok)
                    {
                        try { j.Set(t); _loaded++; } catch { UnityEngine.Object.Destroy(t); }
                    }
                    else UnityEngine.Object.Destroy(t);
                }
                // The budget is checked after a decode, so at least one image goes through per
                // frame, and a single large image can overrun the budget.
                if (sw.Elapsed.TotalMilliseconds >= budgetMs) break;
            }
            if (Waiting.Count == 0 && _reading == 0 && Total.IsRunning)
            {
                Total.Stop();
                if (_loaded > 0)
                    Plugin.Log.LogInfo($"[Forge] Workshop-Vorschaubilder: {_loaded} nachgeladen in {Total.ElapsedMilliseconds} ms (verteilt auf Frames, je ≤ {budgetMs:0} ms).");
            }
        }

        /// <summary>
        /// A null predicate counts as wanted. A predicate that throws counts as not wanted.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f == null || f(); } catch { return false; } }
    }
}
