using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Process = System.Diagnostics.Process;

namespace LorviNex.Airport
{
    /// <summary>
    /// Native Windows file/folder dialog, hosted in a PowerShell child process
    /// so the game never freezes. Async by design: call <see cref="OpenFiles"/>
    /// or <see cref="OpenFolder"/>, then call <see cref="Poll"/> until it
    /// returns true.
    ///
    /// The child runs with -STA, and the dialog is owned by a hidden topmost
    /// form.
    /// </summary>
    internal static class FilePicker
    {
        /// <summary>
        /// Only one dialog process at a time; non-null means a dialog is open or its output has not
        /// yet been collected by Poll.
        /// </summary>
        private static Process _proc;
        // One persistent owner form: keeps the dialog above the game window
        // (otherwise it opens behind fullscreen and looks like the click lost).
        const string Owner = "[Console]::OutputEncoding=[Text.Encoding]::UTF8;"
            + "Add-Type -AssemblyName System.Windows.Forms;"
            + "$o=New-Object System.Windows.Forms.Form -Property @{TopMost=$true;ShowInTaskbar=$false;Opacity=0;StartPosition='CenterScreen'};"
            + "$o.Show();$o.Activate();";

        internal static bool Busy { get { return _proc != null; } }

        // PowerShell also ends single-quoted strings at the typographic single
        // quotes, so those are doubled as well.
        static string Q(string s)
        {
            // A null argument becomes an empty quoted string, so the script never sees a bare
            // null.
            return "'" + (s ?? "").Replace("'", "''")
                .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
                .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B") + "'";
        }

        internal static bool OpenFiles(string title, string filter, string startDir, bool multi, out string error)
        {
            // The script writes the chosen paths joined by newlines and nothing on cancel, so an
            // empty result from Poll means the dialog was dismissed.
            return Run(Owner
                + "$d=New-Object System.Windows.Forms.OpenFileDialog;"
                + "$d.Title=" + Q(title) + ";$d.Filter=" + Q(filter) + ";$d.Multiselect=$" + (multi ? "true" : "false") + ";"
                + (string.IsNullOrEmpty(startDir) ? "" : "$d.InitialDirectory=" + Q(startDir) + ";")
                + "if($d.ShowDialog($o) -eq [System.Windows.Forms.DialogResult]::OK){[Console]::Out.Write(($d.FileNames -join \"`n\"))};"
                + "$o.Close()", out error);
        }

        internal static bool OpenFolder(string title, string startDir, out string error)
        {
            return Run(Owner
                + "$d=New-Object System.Windows.Forms.FolderBrowserDialog;"
                + "$d.Description=" + Q(title) + ";$d.ShowNewFolderButton=$false;"
                + (string.IsNullOrEmpty(startDir) ? "" : "$d.SelectedPath=" + Q(startDir) + ";")
                + "if($d.ShowDialog($o) -eq [System.Windows.Forms.DialogResult]::OK){[Console]::Out.Write($d.SelectedPath)};"
                + "$o.Close()", out error);
        }

        private static bool Run(string script, out string error)
        {
            error = null;
            // A second request while a dialog is open is not an error: it returns true and the
            // call is dropped, so the caller keeps polling the first one.
            if (_proc != null) { return true; }
            try
            {
                // EncodedCommand takes UTF-16LE Base64, which is why the script goes through
                // Encoding.Unicode; this also sidesteps quoting the script on the command line.
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -STA -ExecutionPolicy Bypass -EncodedCommand "
                    + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                // Clear before starting so text from an earlier dialog can never leak into this
                // result.
                Output.Clear();
                _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // Async read so a long pause in the dialog can't make us give up.
                _proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) { Output.AppendLine(e.Data); } };
                _proc.Start();
                _proc.BeginOutputReadLine();
                return true;
            }
            catch (System.Exception ex) { error = ex.Message; _proc = null; return false; }
        }

        /// <summary>Non-blocking collect; true once the dialog has closed.</summary>
        internal static bool Poll(out List<string> paths)
        {
            paths = new List<string>();
            if (_proc == null) { return false; }
            bool done;
            // If the process state can't be read, treat it as finished so Poll can't hang on a
            // dead handle forever.
            try { done = _proc.HasExited; } catch { done = true; }
            if (!done) { return false; }
            // HasExited can turn true before the last asynchronous output lines arrive; the short
            // wait confirms the exit, then the untimed wait lets the reader flush them.
            try { if (_proc.WaitForExit(300)) { _proc.WaitForExit(); } } catch { }
            string raw;
            lock (Output) { raw = Output.ToString(); }
            // Both CR and LF split, and blank or whitespace-only lines drop out, so stray line
            // endings never yield an empty path.
            paths = raw.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                       .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            try { _proc.Dispose(); } catch { }
            // Cleared only here, so Busy stays true until the result has been collected.
            _proc = null;
            return true;
        }

        private static readonly StringBuilder Output = new StringBuilder();
    }
}
