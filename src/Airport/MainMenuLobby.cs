/*
 * Finds the game's main menu page by type name, so the plugin can tell whether the player is in
 * the main menu, opens the lobby browse section of the workshop panel, and creates hosted lobbies.
 * Page keeps a found page and rescans at most once per second; Register can also hand a page in
 * directly.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// Mehrspieler-Einstieg am Peak-Hauptmenü: erkennt die Hauptseite, öffnet das Lobby-Fenster
    /// und erstellt Lobbys.
    /// </summary>
    internal static class MainMenuLobby
    {
        /// <summary>
        /// AccessTools.TypeByName returns null when the type is missing, and then Page never finds
        /// a page.
        /// </summary>
        internal static readonly Type PageType = AccessTools.TypeByName("MainMenuMainPage");
        private static MonoBehaviour _page;          // Hauptseite des Spiel-Hauptmenüs
        /// <summary>
        /// Starts at -10 so the first access scans at once.
        /// </summary>
        private static float _pageCheck = -10f;

        internal static MonoBehaviour Page
        {
            get
            {
                // Unity's bool conversion is false for destroyed objects, so a destroyed page
                // triggers a rescan.
                if (_page) return _page;
                // After a scan that found nothing, calls within the next second return null
                // without searching.
                if (Time.unscaledTime - _pageCheck < 1f) return null;   // nicht jeden Bildaufbau scannen
                _pageCheck = Time.unscaledTime;
                try { _page = PageType != null ? UnityEngine.Object.FindAnyObjectByType(PageType) as MonoBehaviour : null; }
                catch { _page = null; }
                return _page;
            }
        }
        internal static bool InMainMenu => (bool)Page;
        /// <summary>
        /// Any exception reading the game's flag counts as not entering.
        /// </summary>
        internal static bool Entering
        { get { try { return Peak.Network.NetworkingUtilities.EnteringRoom; } catch { return false; } } }

        internal static void Register(MonoBehaviour page) => _page = page;

        internal static void Open()
        {
            var panel = WorkshopPanel.Instance;
            if (panel == null)
            { Plugin.Trace("[Forge/Lobby] Hauptmenü: Terminal-Fenster fehlt – Mehrspieler nicht geöffnet."); return; }
            panel.OpenSection("lobby/browse");
            Plugin.Trace("[Forge/Lobby] Hauptmenü: Mehrspieler (LorviNex) geöffnet.");
        }

        /// <summary>Lobby erstellen: Einstellungen begrenzen und als Gastgeber starten.</summary>
        internal static void CreateLobby(Net.LobbySettings s)
        {
            if (s == null) return;
            // Example: MaxPlayers 0 becomes 1 and 20 becomes 16; any visibility other than "pub",
            // null included, becomes "priv".
            s.MaxPlayers = Mathf.Clamp(s.MaxPlayers, 1, 16);
            s.Visibility = s.Visibility == "pub" ? "pub" : "priv";
            s.Name = (s.Name ?? "").Trim();
            // A null name becomes empty; the trimmed name is cut to 48 characters.
            if (s.Name.Length > 48) { s.Name = s.Name.Substring(0, 48); }
            // A failed host start is only traced, and the caller gets no result.
            if (!Net.ForgeSession.StartHost(s, out var problem))
            { Plugin.Trace("[Forge/Lobby] Lobby erstellen fehlgeschlagen: " + problem); return; }
        }
    }
}
