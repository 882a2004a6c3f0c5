using System;
using System.IO;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Launch;

/// <summary>
/// What the next map load should be. <see cref="Wanted"/> is the stored
/// setting; <see cref="Mode"/> is that setting with "edit" demoted to
/// "play" while other players are in the room; <see cref="FlightMode"/>
/// is the value the editor gate reads.
/// <see cref="Vanilla"/> loads the unmodified island, <see cref="Play"/>
/// loads the active forge map, <see cref="Edit"/> opens it in the editor.
/// </summary>
internal static class LaunchPlan {
    internal const string Vanilla = "vanilla";
    internal const string Play = "play";
    /// <summary>"Karte bearbeiten": die aktive Karte im Editor öffnen.</summary>
    internal const string Edit = "edit";

    internal static ConfigEntry<string> ModeEntry;

    /// <summary>Binds the stored choice, "[Launch] Mode" (play unless set).</summary>
    internal static void Bind(ConfigFile config) =>
        ModeEntry = config.Bind("Launch", "Mode", Play,
            "Abflug-Modus: vanilla (Original-Insel), play (Karte spielen), edit (Karte bearbeiten, nur solo) / departure mode: vanilla (original island), play (play the map), edit (edit the map, solo only).");

    /// <summary>Set when the editor was explicitly asked for.</summary>
    internal static bool EditRequested;

    /// <summary>Effective: <see cref="Wanted"/> with "edit" coerced to
    /// "play" when not <see cref="Solo"/>. Setting it writes the stored
    /// choice.</summary>
    internal static string Mode {
        get {
            var w = Wanted;
            // "Karte bearbeiten" nur solo — sonst wird die Karte gespielt.
            return w == Edit && !Solo ? Play : w;
        }
        set {
            // Writes only on a real change, so assigning the same mode does not touch the config
            // entry again.
            if (ModeEntry != null && ModeEntry.Value != value)
                ModeEntry.Value = value;
        }
    }

    /// <summary>What the user last wanted — the three-way choice.
    /// Anything unknown or unset reads as <see cref="Play"/>.</summary>
    internal static string Wanted {
        get {
            var m = ModeEntry?.Value;
            // Only "vanilla" and "edit" pass through as stored; null, empty or any other text
            // reads as "play", so a corrupted setting still loads the forge map.
            return m is Vanilla or Edit ? m! : Play;
        }
    }

    /// <summary>The editor is wanted but other players are in the room.</summary>
    internal static bool EditBlocked => Wanted == Edit && !Solo;

    /// <summary>At most one active player in the room (or no room at all).</summary>
    internal static bool Solo =>
        ActivePlayers <= 1;

    /// <summary>Number of players in the current room that are not
    /// inactive; 1 outside a room or when the room can't be read.</summary>
    internal static int ActivePlayers {
        get {
            try {
                // Outside a room CurrentRoom is not consulted, so the result is 1.
                var room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room?.Players == null) return 1;
                int active = 0;
                foreach (var player in room.Players.Values)
                    if (player != null && !player.IsInactive)
                        active++;
                // Clamped to at least 1: a room whose players are all inactive still counts as
                // solo, and an empty dictionary never yields 0.
                return Mathf.Max(1, active);
            } catch { return 1; }
        }
    }
    /// <summary>
    /// True for both "play" and "edit", since Mode only ever yields one of the three constants.
    /// </summary>
    internal static bool UsesForge => Mode != Vanilla;
    /// <summary>The editor may open only in <see cref="Edit"/> flight mode,
    /// solo, with an active <see cref="Net.ForgeSession"/>.</summary>
    internal static bool EditorAllowed => FlightMode == Edit && Solo && Net.ForgeSession.Active;

    /// <summary>The mode the current flight runs in.</summary>
    internal static string FlightMode = Play;

    /// <summary>Id of the active map, persisted in active.txt under the
    /// maps root; empty when missing or unreadable.</summary>
    internal static string ActiveMapId {
        get {
            try {
                var path = Path.Combine(Editor.EditorSession.MapsRoot(), "active.txt");
                // Trimmed so a trailing newline from hand editing does not become part of the id.
                return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            } catch { return ""; }
        }
        set {
            try { File.WriteAllText(
                Path.Combine(Editor.EditorSession.MapsRoot(), "active.txt"), value ?? ""); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge] active.txt: {e.Message}"); }
        }
    }

    internal static string Label(string mode) => mode switch {
        Vanilla => Loc.Tr("Original-Insel", "Original island"),
        Edit => Loc.Tr("Karte bearbeiten", "Edit map"),
        _ => Loc.Tr("Karte spielen", "Play map"),
    };

    /// <summary>Immer Deutsch (nur die DE-Seite der Labels).</summary>
    internal static string LabelDe(string mode) => mode switch {
        Vanilla => "Original-Insel",
        Edit => "Karte bearbeiten",
        _ => "Karte spielen",
    };
}
