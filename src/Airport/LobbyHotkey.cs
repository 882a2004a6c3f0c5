using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Editor;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Teams;

namespace LorviNex.Airport
{
    /// <summary>Hotkey that opens the <c>Multiplayer</c> tab of the in-game panel during an online round.
    /// Works only while we are online in a Forge room; a second press closes the open panel.</summary>
    internal sealed class LobbyHotkey : MonoBehaviour
    {
        /// <summary>Key that shows the lobby window. None (0) disables it.</summary>
        internal static ConfigEntry<Key> PanelKey;

        /// <summary>
        /// Binds the key only once, taking the boot context's config first and then the plugin's.
        /// If neither exists, PanelKey stays null and Update ignores every key.
        /// </summary>
        [PmfBoot(101)]
        internal static void Boot(BootContext ctx)
        {
            if (PanelKey == null)
            {
                ConfigFile cfg = ctx != null ? ctx.Config : null;
                if (cfg == null) cfg = Plugin.Instance != null ? Plugin.Instance.Config : null;
                if (cfg != null)
                    PanelKey = cfg.Bind("Lobby", "PanelKey", Key.F6,
                        "Taste für das Lobby-Fenster (MEHRSPIELER › Meine Lobby) – auch während der Runde auf der Karte. Der Host ändert dort die Lobby-Einstellungen live. None = aus.");
            }

            // Reuses the boot host if there is one, otherwise creates its own object that survives
            // scene loads.
            GameObject host = ctx != null ? ctx.Host : null;
            if (host == null)
            {
                host = new GameObject("LorviNex_LobbyHotkey");
                Object.DontDestroyOnLoad(host);
            }
            // The component check keeps a repeated boot from adding a second hotkey to the same
            // host.
            if (host.GetComponent<LobbyHotkey>() == null) host.AddComponent<LobbyHotkey>();
        }

        void Update()
        {
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) return;
            ConfigEntry<Key> keyCfg = PanelKey;
            Keyboard kb = Keyboard.current;
            if (kb == null || keyCfg == null || keyCfg.Value == Key.None) return;
            bool pressed;
            // A key value the keyboard indexer rejects counts as not pressed and does not break
            // Update.
            try { pressed = kb[keyCfg.Value].wasPressedThisFrame; }
            catch { return; }
            if (!pressed) return;

            WorkshopPanel panel = WorkshopPanel.Instance;
            if (panel == null) return;
            // Closing is checked before the room conditions, so the key closes an open panel even
            // outside a Forge room.
            if (WorkshopPanel.IsOpen) { panel.Close(); return; }

            // Online only: a Forge room (host or client).
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || !SessionState.Room.IsPmf) return;
            // Not while editing our own map, and not while a map is still being prepared.
            if (EditorMode.Active || ForgeLoad.Busy) return;

            panel.OpenSection("lobby/mine");
            Plugin.Trace("[Forge/Lobby] Lobby-Fenster per Taste geöffnet.");
        }
    }
}
