/*
 * Polls the keyboard every frame and turns a press of F9, F10 or F11 into an export, but only
 * while a forge session is active. F9 and F10 call MapExporter.Export with the gameplay or full
 * level. F11 exports the terrain surface and then the landmarks. While a map load is busy, all
 * three keys are refused with a log line. Any exception is logged instead of escaping Update.
 */
using BepInEx.Logging;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Export;

/// <summary>
/// Export-Tasten im laufenden Spiel (F9, F10, F11). Solange die Karte aufgebaut wird, arbeiten die
/// Tasten nicht.
/// </summary>
internal sealed class ExportHotkeys : MonoBehaviour
{
    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;
        if (!ForgeSession.Active) return;

        bool gameplay = keyboard[Key.F9].wasPressedThisFrame;
        bool full = keyboard[Key.F10].wasPressedThisFrame;
        bool height = keyboard[Key.F11].wasPressedThisFrame;
        if (!gameplay && !full && !height) return;

        if (ForgeLoad.Busy)
        {
            Plugin.Log.LogInfo("[Forge] Export gesperrt, solange die Karte aufgebaut wird – nach dem Laden F9/F10/F11 erneut drücken.");
            return;
        }

        // Only one export runs per frame: when several keys go down together, F9 beats F10 and F10
        // beats F11.
        if (gameplay) Run(ExportLevel.Gameplay);
        else if (full) Run(ExportLevel.Full);
        else RunHeightfield();
    }

    private static void RunHeightfield()
    {
        try
        {
            TerrainProbe.ExportSurface();
            LandmarkExporter.Export();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[Forge] Höhenfeld fehlgeschlagen: {ex}");
        }
    }

    private static void Run(ExportLevel level)
    {
        try
        {
            MapExporter.Export(level);
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"[Forge] Export fehlgeschlagen: {ex}");
        }
    }
}
