/*
 * Binds the ConsoleQuickEditOff setting, defaulting to true, and when it is on, the platform is
 * Windows NT and a console window exists, opens the console input buffer through kernel32. It then
 * reads the current mode and writes it back with only the QuickEdit bit cleared. Each failed step
 * returns quietly, the handle is closed on every path once it is open, and any exception becomes a
 * logged warning.
 */
using System;
using BepInEx.Configuration;
using System.Runtime.InteropServices;

namespace LorviNex.Net;

// Im BepInEx-Konsolenfenster startet bei eingeschaltetem QuickEdit ein Klick eine Markierung; bis Esc wartet jede Logzeile
// auf die Konsole und das Spiel steht still. Dies schaltet QuickEdit für den Prozess aus (Einstellung [General]
// ConsoleQuickEditOff). Markieren über Fenstermenü › Bearbeiten › Markieren bleibt möglich.
internal static class ConsoleQuickEdit
{
    internal static ConfigEntry<bool> Off;

    private const uint QuickEdit = 0x0040;
    /// <summary>
    /// SetConsoleMode only applies a change to the QuickEdit bit when this extended-flags bit is
    /// also set.
    /// </summary>
    private const uint ExtendedFlags = 0x0080;
    private const uint GenericRead = 0x8000_0000;
    private const uint GenericWrite = 0x4000_0000;
    private const uint ShareRead = 1, ShareWrite = 2, OpenExisting = 3;
    /// <summary>
    /// CreateFile returns this value, not zero, when it fails.
    /// </summary>
    private static readonly nint InvalidHandle = -1;

    [DllImport("kernel32.dll")]
    private static extern nint GetConsoleWindow();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint handle, out uint mode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(nint handle, uint mode);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    internal static void Apply(ConfigFile cfg)
    {
        Off = cfg.Bind("General", "ConsoleQuickEditOff", true,
            "Schaltet im BepInEx-Konsolenfenster QuickEdit aus. Sonst startet ein Klick ins Fenster eine Markierung, und bis "
            + "Esc steht das ganze Spiel still (jede Logzeile wartet auf die Konsole) – im Mehrspieler bis zur Trennung. "
            + "Markieren geht weiter über das Fenstermenü › Bearbeiten › Markieren.");
        if (!Off.Value || Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
        try
        {
            if (GetConsoleWindow() == IntPtr.Zero)
                return; // kein Konsolenfenster
            // Opening CONIN$ reaches the console input buffer even when the process's standard
            // input is redirected.
            nint stdin = CreateFile("CONIN$", GenericRead | GenericWrite, ShareRead | ShareWrite,
                IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (stdin == InvalidHandle || stdin == IntPtr.Zero)
                return;
            try
            {
                // A failed read, or the bit already clear, leaves the mode untouched.
                if (!GetConsoleMode(stdin, out uint mode) || (mode & QuickEdit) == 0)
                    return; // bereits aus
                // All other mode bits are kept.
                if (SetConsoleMode(stdin, (mode & ~QuickEdit) | ExtendedFlags))
                    Plugin.Log.LogInfo("[Forge] BepInEx-Konsole: QuickEdit aus – ein Klick ins Konsolenfenster hält das Spiel "
                        + "nicht mehr an (Markieren über das Fenstermenü; [General] ConsoleQuickEditOff).");
            }
            finally
            {
                // Runs on the early return above as well.
                CloseHandle(stdin);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[Forge] BepInEx-Konsole: QuickEdit nicht geändert: {ex.Message}");
        }
    }
}
