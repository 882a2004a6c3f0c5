/*
 * Lock-guarded progress record for one transfer. A worker thread reports steps, files and byte
 * counts through the setter methods, and a per-frame reader calls StepText, DetailText, ErrorText
 * and Fraction01. Byte deltas collect in a sample window. Once at least a quarter second has
 * passed, the window is folded into an exponentially smoothed speed and ETA, and SetStep resets
 * that rate when a new phase begins. Done, Failed and Canceled are separate flags, and Finished is
 * true if any of them is set. ByteText formats sizes, speeds and time left in the player's
 * language.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Collections.Generic;

namespace LorviNex.Online
{
    /// <summary>Live status of a single transfer, written by the worker thread
    /// and read by the overlay once per frame. Every access goes through the
    /// instance lock.</summary>
    internal sealed class TransferProgress
    {
        private readonly object _gate = new object();
        /// <summary>
        /// A monotonic clock used as the time base for rate sampling; Reset restarts it.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        internal TransferKind Kind;
        /// <summary>Short step label, e.g. "Downloading the map" – always shown.</summary>
        internal string StepDe = "";
        internal string StepEn = "";

        // Current file (empty between files).
        internal string CurrentFile = "";
        internal long CurrentFileSize;

        // Byte progress across all files of the offer.
        internal long BytesDone;
        internal long BytesTotal;
        internal long BytesSkipped;

        // File progress.
        internal int FilesDone;
        internal int FilesTotal;
        internal int FilesSkipped;

        // Rate (exponentially smoothed) and a matching ETA.
        internal double SpeedBps;
        /// <summary>
        /// -1 means the ETA is unknown.
        /// </summary>
        internal double EtaSeconds = -1;

        internal bool Done;
        internal bool Failed;
        internal bool Canceled;

        // Error description (plain language + server code).
        internal string ErrorCode = "";
        internal string ErrorDe = "";
        internal string ErrorEn = "";

        /// <summary>
        /// Used for the elapsed seconds that LogLine prints for a finished transfer.
        /// </summary>
        internal DateTime StartedUtc = DateTime.UtcNow;

        // Rate sampling state.
        private double _lastSample;
        private long _sampleBytes;
        private const double Tau = 3.0; // seconds, shorter = more reactive, longer = steadier

        internal TransferProgress(TransferKind kind)
        {
            Kind = kind;
        }

        /// <summary>0..1; files-based once byte totals are unknown.</summary>
        internal float Fraction01
        {
            get
            {
                lock (_gate)
                {
                    // Done reports 1 even with unknown totals, and byte totals win over file
                    // totals. Example: no byte total and 3 of 4 files done gives 0.75.
                    if (Done) return 1f;
                    if (BytesTotal > 0) return Clamp01((float)((double)BytesDone / BytesTotal));
                    if (FilesTotal > 0) return Clamp01((float)FilesDone / FilesTotal);
                    return 0f;
                }
            }
        }

        internal bool Finished
        {
            get { lock (_gate) return Done || Failed || Canceled; }
        }

        internal void SetStep(string de, string en)
        {
            lock (_gate)
            {
                // Only a change in the German label counts as a new phase. Null labels become
                // empty, and the English label falls back to the German one.
                if ((de ?? "") != StepDe)
                {
                    // New phase: drop the stale rate so the ETA starts fresh.
                    SpeedBps = 0;
                    EtaSeconds = -1;
                    _sampleBytes = 0;
                    _lastSample = _clock.Elapsed.TotalSeconds;
                }
                StepDe = de ?? "";
                StepEn = en ?? de ?? "";
            }
        }

        internal void SetFile(string path, long size)
        {
            lock (_gate)
            {
                CurrentFile = path ?? "";
                // Negative sizes are stored as 0, which hides the size in DetailText.
                CurrentFileSize = Math.Max(0, size);
            }
        }

        /// <summary>Set the compare-offer totals (bytes/files to move).</summary>
        internal void SetTotals(long bytes, int files)
        {
            lock (_gate)
            {
                BytesTotal = Math.Max(0, bytes);
                FilesTotal = Math.Max(0, files);
            }
        }

        /// <summary>Raw (possibly negative) byte delta for the rate meter.</summary>
        internal void Add(long bytes)
        {
            // A negative delta lowers BytesDone, floored at zero, but is never counted in the rate
            // sample. A zero delta returns without taking the lock.
            if (bytes == 0) return;
            lock (_gate)
            {
                BytesDone += bytes;
                if (BytesDone < 0) BytesDone = 0;
                if (bytes > 0) _sampleBytes += bytes;
                UpdateRate();
            }
        }

        /// <summary>Absolute progress (total transferred so far).</summary>
        internal void SetBytes(long done)
        {
            lock (_gate)
            {
                // The delta is taken before clamping, so a backwards jump lowers BytesDone without
                // adding negative bytes to the rate.
                long delta = done - BytesDone;
                BytesDone = Math.Max(0, done);
                if (delta > 0) _sampleBytes += delta;
                UpdateRate();
            }
        }

        internal void AddSkipped(long bytes)
        {
            lock (_gate)
            {
                // Skipped bytes count as done but not as sampled, so they advance the fraction
                // without inflating the speed.
                BytesSkipped += bytes;
                BytesDone += bytes;
                UpdateRate();
            }
        }

        internal void FileDone(bool skipped)
        {
            lock (_gate)
            {
                // Skipped files also count toward FilesDone.
                FilesDone++;
                if (skipped) FilesSkipped++;
            }
        }

        internal void Fail(string code, string de, string en)
        {
            lock (_gate)
            {
                ErrorCode = code ?? "";
                ErrorDe = de ?? "";
                ErrorEn = en ?? de ?? "";
                Failed = true;
                // The step label is kept, so StepText can show which step failed.
                EtaSeconds = -1;
            }
        }

        internal void Cancel()
        {
            lock (_gate)
            {
                Canceled = true;
                EtaSeconds = -1;
                // Cancel overwrites the step label, so the step that was running is lost.
                StepDe = "Abgebrochen";
                StepEn = "Canceled";
            }
        }

        internal void Finish()
        {
            lock (_gate)
            {
                Done = true;
                // Counters snap to their totals, so the bar reads complete even if the last byte
                // report never came. Zero totals stay zero.
                EtaSeconds = 0;
                CurrentFile = "";
                if (BytesTotal > 0) BytesDone = BytesTotal;
                if (FilesTotal > 0) FilesDone = FilesTotal;
            }
        }

        internal void Reset()
        {
            lock (_gate)
            {
                StepDe = StepEn = CurrentFile = ErrorCode = ErrorDe = ErrorEn = "";
                BytesDone = BytesTotal = BytesSkipped = CurrentFileSize = 0;
                FilesDone = FilesTotal = FilesSkipped = 0;
                SpeedBps = 0;
                EtaSeconds = -1;
                Done = Failed = Canceled = false;
                StartedUtc = DateTime.UtcNow;
                _clock.Restart();
                // Matches the restarted clock, so the next sample measures from the reset.
                _lastSample = 0;
                _sampleBytes = 0;
            }
        }

        /// <summary>Localized step label with a failure prefix when due.</summary>
        internal string StepText()
        {
            lock (_gate)
            {
                // Precedence: failed, then canceled, then done without a label, then the plain
                // label.
                if (Failed) return Loc.Tr("Fehlgeschlagen", "Failed") + (StepDe.Length > 0 ? " – " + Loc.Tr(StepDe, StepEn) : "");
                if (Canceled) return Loc.Tr("Abgebrochen", "Canceled");
                if (Done && StepDe.Length == 0) return Loc.Tr("Fertig", "Done");
                return Loc.Tr(StepDe, StepEn);
            }
        }

        /// <summary>File + byte + speed detail line (may be empty).</summary>
        internal string DetailText()
        {
            lock (_gate)
            {
                // The sample window spans every file of the transfer, so while
                // a single file crawls no new bytes arrive. Once a window passes
                // without data, fold in the partial one so the number tracks reality.
                RefreshIdle();
                var parts = new List<string>(6);
                if (CurrentFile.Length > 0)
                {
                    string f = ShortPath(CurrentFile);
                    if (CurrentFileSize > 0) f += " (" + ByteText.Size(CurrentFileSize) + ")";
                    parts.Add(f);
                }
                if (BytesTotal > 0)
                {
                    parts.Add(ByteText.Size(BytesDone) + " / " + ByteText.Size(BytesTotal));
                }
                else if (BytesDone > 0)
                {
                    parts.Add(ByteText.Size(BytesDone));
                }
                if (FilesTotal > 0)
                {
                    // Shows the file in progress, one-based: with 2 of 5 done it reads "file 3/5".
                    // Once done it shows the count, capped at the total.
                    int shown = Math.Min(FilesDone + (!Done ? 1 : 0), FilesTotal);
                    parts.Add(Loc.Tr("Datei ", "file ") + shown + "/" + FilesTotal);
                }
                if (FilesSkipped > 0)
                {
                    parts.Add(Loc.Tr(FilesSkipped + " schon vorhanden", FilesSkipped + " already local"));
                }
                // Speed and ETA are hidden once the transfer ends in any way. Speeds of 1 B/s or
                // less are never shown.
                if (!Done && !Failed && !Canceled)
                {
                    if (SpeedBps > 1) parts.Add(ByteText.Speed(SpeedBps));
                    if (EtaSeconds >= 0) parts.Add(ByteText.Eta(EtaSeconds));
                }
                return string.Join(" · ", parts);
            }
        }

        internal string ErrorText()
        {
            lock (_gate)
            {
                if (!Failed) return "";
                string msg = Loc.Tr(ErrorDe, ErrorEn);
                return ErrorCode.Length > 0 ? msg + " [" + ErrorCode + "]" : msg;
            }
        }

        /// <summary>One-line summary for the log at the end of a transfer.</summary>
        internal string LogLine()
        {
            lock (_gate)
            {
                string kind = Kind == TransferKind.Upload ? "Hochladen"
                          : Kind == TransferKind.Join ? "Beitritt"
                          : "Herunterladen";
                // An unfinished transfer logs its current German step as the outcome.
                string outcome = Failed ? "FEHLER" : Canceled ? "abgebrochen" : Done ? "fertig" : StepDe;
                string line = string.Format(CultureInfo.InvariantCulture,
                    "[Forge/Online] {0}: {1} – {2}/{3}, Dateien {4}/{5}",
                    kind, outcome, Sz(BytesDone), Sz(BytesTotal), FilesDone, FilesTotal);
                if (FilesSkipped > 0)
                    line += string.Format(" ({0} lokal, {1})", FilesSkipped, Sz(BytesSkipped));
                if (SpeedBps > 1 && !Done)
                    line += ", " + Sz((long)SpeedBps) + "/s";
                if (Done)
                    line += ", " + (DateTime.UtcNow - StartedUtc).TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                if (CurrentFile.Length > 0 && !Done)
                    line += ", Datei " + CurrentFile;
                if (Failed)
                    line += ", Grund: " + ErrorDe + (ErrorCode.Length > 0 ? " [" + ErrorCode + "]" : "");
                return line + ".";
            }
        }

        private void UpdateRate()
        {
            double now = _clock.Elapsed.TotalSeconds;
            double elapsed = now - _lastSample;
            // Below a quarter second only the ETA is refreshed, and bytes keep building up in the
            // window.
            if (elapsed < 0.25) { UpdateEta(); return; }

            double instant = _sampleBytes / elapsed;
            // Example: 600,000 bytes over 0.5 s gives 1,200,000 B/s, and alpha is about 0.153.
            // From a previous 1,000,000 B/s the speed becomes about 1,030,700 B/s. The first
            // sample is taken as is.
            double alpha = 1.0 - Math.Exp(-elapsed / Tau);
            SpeedBps = SpeedBps <= 0 ? instant : SpeedBps + alpha * (instant - SpeedBps);
            _sampleBytes = 0;
            _lastSample = now;
            UpdateEta();
        }

        /// <summary>Called from accessors: settles the rate once the sample
        /// window stops receiving bytes (one file hauling a hundred MB),
        /// scaled down as more time passes with nothing incoming.</summary>
        private void RefreshIdle()
        {
            if (Done || Failed || Canceled) return;
            // After more than a second without an update the window is folded in. With no new
            // bytes, instant is 0, so the speed decays toward zero; a 3 s gap gives alpha of about
            // 0.63.
            if (_clock.Elapsed.TotalSeconds - _lastSample > 1.0) UpdateRate();
        }

        private void UpdateEta()
        {
            long remaining = BytesTotal - BytesDone;
            // Needs a known total, a speed above 1 B/s and no overshoot. Example: 10 MB left at 2
            // MB/s gives 5 s.
            EtaSeconds = BytesTotal > 0 && SpeedBps > 1 && remaining >= 0 ? remaining / SpeedBps : -1;
        }

        private static string ShortPath(string p)
        {
            // Keeps the last 47 characters behind an ellipsis, so a long path becomes 48
            // characters.
            if (p.Length <= 48) return p;
            return "…" + p.Substring(p.Length - 47);
        }

        private static string Sz(long b)
        {
            // Log-only format with invariant culture; it never prints plain bytes or GB. For
            // example, 512 bytes gives "0.5 KB".
            return b < 1024 * 1024
                ? (b / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"
                : (b / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        private static float Clamp01(float v)
        {
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }
    }

    /// <summary>Human-readable byte/speed/ETA strings in the player's language.</summary>
    internal static class ByteText
    {
        private static CultureInfo Culture
        {
            // German formatting uses a decimal comma, so 1536 bytes reads "1,5 KB" in German and
            // "1.5 KB" otherwise.
            get { return Loc.Tr("de", "en") == "de" ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture; }
        }

        internal static string Size(long bytes)
        {
            // Thresholds are binary (1024 steps), and GB gets two decimals.
            if (bytes < 0) bytes = 0;
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.0", Culture) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.0", Culture) + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.00", Culture) + " GB";
        }

        internal static string Speed(double bytesPerSecond)
        {
            return Size((long)Math.Max(0, bytesPerSecond)) + "/s";
        }

        internal static string Eta(double seconds)
        {
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
                return Loc.Tr("Restzeit unbekannt", "time left unknown");
            if (seconds < 1)
                return Loc.Tr("gleich fertig", "almost done");
            // Example: 125.2 s rounds up to 126, giving "2 min 06 s"; 3700 s gives "1 h 01 min".
            // Only the English text gets a trailing "left".
            int s = (int)Math.Ceiling(seconds);
            string span = s < 60 ? s + " s"
                : s < 3600 ? (s / 60) + " min " + (s % 60).ToString("00") + " s"
                : (s / 3600) + " h " + (s % 3600 / 60).ToString("00") + " min";
            return Loc.Tr("noch ca. ", "about ") + span + Loc.Tr("", " left");
        }
    }
}
