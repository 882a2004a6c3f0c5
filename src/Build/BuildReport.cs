/*
 * Collects one map build's counters and messages and also sends them to the plugin log, with the
 * summary line and info output depending on the shared Quiet flag.
 */
using System.Collections.Generic;

namespace LorviNex.Build
{
    internal sealed class BuildReport
    {
        /// <summary>
        /// Counters are incremented by the build code and read only by Summarize.
        /// </summary>
        internal int TerrainPieces, PropsPlaced, PropsFailed, ScattersCreated, MarkersMoved;

        // Unterdrückt Info-Ausgaben und die Zusammenfassung; Warnungen und Fehler werden weiter protokolliert.
        internal static bool Quiet;

        /// <summary>
        /// The message is stored even when Quiet is set; only the trace output is skipped.
        /// </summary>
        internal void Info(string message)
        {
            Infos.Add(message);
            if (!Quiet) Plugin.Trace("[Forge] " + message);
        }

        internal void Warn(string message)
        {
            Warnings.Add(message);
            Plugin.Log.LogWarning("[Forge] " + message);
        }

        internal void Error(string message)
        {
            Errors.Add(message);
            Plugin.Log.LogError("[Forge] " + message);
        }

        /// <summary>
        /// Prints all counters plus the warning and error counts in one log line.
        /// </summary>
        internal void Summarize(string mapId)
        {
            if (Quiet) return;
            Plugin.Log.LogInfo($"[Forge] Karte '{mapId}': {TerrainPieces} Geländestücke, {PropsPlaced} Objekte " +
                               $"({PropsFailed} fehlgeschlagen), {ScattersCreated} Streuflächen, {MarkersMoved} Marker verschoben. " +
                               $"{Warnings.Count} Warnungen, {Errors.Count} Fehler.");
        }

        internal readonly List<string> Infos = new();
        internal readonly List<string> Warnings = new();
        internal readonly List<string> Errors = new();
    }
}
