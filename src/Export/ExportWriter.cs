using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace LorviNex.Export;

/// <summary>
/// Schreibt die Ausgabedateien auf einem Hintergrund-Task, streng in der Reihenfolge, in der sie
/// angestossen wurden.
/// </summary>
internal static class ExportWriter
{
    /// <summary>
    /// Gate protects _tail. Each write is chained after the previous task, so files are written one
    /// at a time, in the order they were requested.
    /// </summary>
    private static readonly object Gate = new();
    private static Task _tail = Task.CompletedTask;

    /// <param name="file">Pfad der Ausgabedatei</param>
    /// <param name="content">liefert den Dateiinhalt; laeuft auf dem Hintergrund-Task</param>
    /// <param name="encoding">null = Standardkodierung von File.WriteAllText</param>
    internal static void Write(string file, Func<string> content, Encoding encoding = null)
    {
        // Run catches its own exceptions, so one failed file never breaks the chain for the ones
        // after it.
        lock (Gate)
            _tail = _tail.ContinueWith(_ => Run(file, content, encoding), TaskScheduler.Default);
    }

    /// <summary>Wartet, bis alle angestossenen Ausgabedateien geschrieben sind.</summary>
    internal static bool Flush(int timeoutMs)
    {
        Task tail;
        lock (Gate)
            tail = _tail;
        // Waits only for writes queued so far; false means the timeout expired first. A write
        // queued after the snapshot is not covered.
        return tail.Wait(timeoutMs);
    }

    private static void Run(string file, Func<string> content, Encoding encoding)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The content is built here, on the background task, so any state the delegate reads
            // is read later than the Write call.
            string text = content();
            if (encoding == null)
                File.WriteAllText(file, text);
            else
                File.WriteAllText(file, text, encoding);
            Plugin.Trace($"[Forge] Export geschrieben: '{file}' ({sw.ElapsedMilliseconds} ms im Hintergrund).");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[Forge] Export '{file}' konnte nicht geschrieben werden: {ex}");
        }
    }
}
