using System;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace LorviNex.Airport
{
    /// After a round ends we're stuck in place for a while: the helicopter takes a minute to arrive.
    /// The host — or a solo player — gets a quick way to just send everyone back to the airport.
    ///
    /// It uses the game's own GameOverHandler.LoadAirport(). The room keeps the host, so the players
    /// come back together.
    ///
    /// Three triggers, all from the host's side:
    ///  - a key, host or solo, whenever the round is over;
    ///  - a click on the panel in the top right corner;
    ///  - automatically, once every other player has reported ready for AllReadyDelay seconds. A player
    ///    reports ready by setting "pmf.home" to the current run; pressing again takes it back. A
    ///    missing or older value counts as not ready.
    ///
    /// Every path ends in Go, which has a cooldown of its own.
    internal sealed class QuickAirport : MonoBehaviour
    {
        internal static ConfigEntry<Key> AirportKey;

        private const float AllReadyDelay = 5f;

        private float _next;
        private bool _over;
        private bool _meReady;
        private bool _host, _solo;
        private int _run, _guests, _ready;
        private float _allReadySince = -1f;
        private float _sentAt = -100f;

        internal static bool Showing { get; private set; }
        internal static float PanelBottom { get; private set; }
        private Rect _panel;

        /// <summary>
        /// The _st* fields are the inputs of the cached status line; it is rebuilt only when one of
        /// them changes, so OnGUI does not format a string each frame.
        /// </summary>
        private int _stSecs = int.MinValue, _stReady = -1, _stGuests = -1, _stLang = -1;
        private string _status;
        private bool _stHost;

        [Net.PmfBoot(103)]
        internal static void Boot(BootContext ctx)
        {
            // The boot context wins; the plugin's own config is the fallback. Binding only while
            // AirportKey is null keeps a second boot from binding again.
            var cfg = ctx?.Config ?? Plugin.Instance?.Config;
            if (cfg != null && AirportKey == null)
                AirportKey = cfg.Bind("Lobby", "AirportKey", Key.F5,
                    "Nach dem Rundenende (Helikopter, Endbildschirm, Sieg): Host/Solo schickt alle sofort zum Flughafen, " +
                    "Mitspieler melden sich bereit. Input-System-Name, None = aus.");

            var host = ctx?.Host;
            // Without a host object from the context, an own object is made and kept across scene
            // loads, so the component survives the trip to the airport.
            if (host == null) { host = new GameObject("LorviNex_QuickAirport"); UnityEngine.Object.DontDestroyOnLoad(host); }
            if (host.GetComponent<QuickAirport>() == null) host.AddComponent<QuickAirport>();
        }

        private void Awake() { useGUILayout = false; }

        /// <summary>
        /// Before Boot has bound the config, F5 applies, matching the bound default.
        /// </summary>
        private static Key KeyValue => AirportKey == null ? Key.F5 : AirportKey.Value;

        internal static string KeyName => KeyValue == Key.None ? null : GuiText.KeyName(KeyValue);

        private void Update()
        {
            // 4 Hz: the checks read variables and one player label each.
            if (Time.unscaledTime >= _next)
            {
                _next = Time.unscaledTime + 0.25f;
                // A failing check hides the panel and clears the round state, so a broken frame
                // can never leave a stale key active.
                try { Refresh(); } catch (Exception e) { _over = false; Showing = false; Plugin.Trace("[Forge/Flughafen] Schnellweg: " + e.Message); }
            }
            // While chat is being typed, the key is text input and must not trigger the trip.
            if (!Showing || ForgeChat.Typing) return;
            var kb = Keyboard.current; if (kb == null || KeyValue == Key.None) return;
            // Indexing the keyboard with a key it cannot map can throw; that counts as not
            // pressed.
            bool pressed; try { pressed = kb[KeyValue].wasPressedThisFrame; } catch { pressed = false; }
            if (pressed) Act();
        }

        /// When the round is over: the helicopter is coming, the end screen is up, or the map has been won.
        internal static bool RoundOver()
        {
            if (!ForgeSession.Active || !PhotonNetwork.InRoom) return false;
            if (AirportLayout.InAirport || LoadingScreenHandler.loading || ForgeLoad.Busy) return false;
            if (Editor.EditorMode.Active || Editor.PlaytestGuard.Active) return false;

            var peak = Singleton<PeakHandler>.Instance;
            if (peak != null && peak.isPlayingCinematic) return true;        // helicopter incoming
            if (Teams.TeamUi.EndScreenOpen) return true;                     // end screen of a round
            // Winner is -1 while no team has won; 0 and up marks a won map.
            if (Teams.TeamState.Winner >= 0) return true;                    // map won (the cinematic can skip it)
            return SessionState.Room.IsPmf && SessionState.Room.Phase == SessionPhase.Ended;
        }

        private void Refresh()
        {
            _over = RoundOver();
            // The panel also stays hidden while the workshop panel is open, and with Key.None; the
            // auto trip below still runs.
            Showing = _over && KeyValue != Key.None && !WorkshopPanel.IsOpen;
            // Leaving the round-over state drops the ready timer and the local ready flag, so a
            // new round starts unready.
            if (!_over) { _allReadySince = -1f; _meReady = false; return; }

            _run  = SessionState.Room.Run;
            _host = PhotonNetwork.IsMasterClient;
            _solo = PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.PlayerCount <= 1;

            _guests = _ready = 0;
            foreach (var p in PhotonNetwork.PlayerList)
            {
                // The host is never counted as a guest, and inactive players neither, so one who
                // left cannot block the all-ready start.
                if (p == null || p.IsInactive || p.IsMasterClient) continue;
                _guests++;
                if (IsReady(p)) _ready++;
            }
            _meReady = !_host && IsReady(PhotonNetwork.LocalPlayer);

            // Everyone reports in and the host pulls everyone over.
            bool all = _guests > 0 && _ready >= _guests;
            if (all)
            {
                if (_allReadySince < 0f) _allReadySince = Time.unscaledTime;
                // Only the host acts on the timer; guests run it just to show the countdown.
                if (_host && Time.unscaledTime - _allReadySince >= AllReadyDelay)
                    Go("alle Mitspieler bereit");
            }
            else _allReadySince = -1f;
        }

        /// <summary>
        /// Run 0 or less never counts, and a value from an earlier run differs from _run, so old
        /// marks don't count.
        /// </summary>
        private bool IsReady(Photon.Realtime.Player p) => p != null && _run > 0 && PmfProps.Int(p.CustomProperties, "pmf.home", 0) == _run;

        private void Act()
        {
            if (_host) { Go(_solo ? "Solo, Taste" : "Host, Taste"); return; }

            // Toggle: report "I'm at the airport" (with my run), or take it back (-1).
            bool ready = !_meReady;
            // -1 never matches a run above zero, so it reads as not ready.
            var t = new Hashtable { { "pmf.home", ready ? _run : -1 } };
            // The local flag changes only when the property was sent, so the panel never shows a
            // state others don't see.
            if (SessionState.SetMine(t))
            {
                _meReady = ready;
                Plugin.Log.LogInfo($"[Forge/Flughafen] {(ready ? "Bereit" : "Nicht mehr bereit")} für den Flughafen (Lauf {_run}).");
            }
        }

        private void Go(string why)
        {
            // Five seconds after a trip, further calls are dropped; OnGUI uses the same five
            // seconds for its loading text.
            if (Time.unscaledTime - _sentAt < 5f) return;                  // a press and a label arriving together

            // The game's own path back: GameOverHandler.LoadAirport().
            var goh = Singleton<GameOverHandler>.Instance
                   ?? UnityEngine.Object.FindFirstObjectByType<GameOverHandler>();
            if (goh == null)
            { Plugin.Log.LogWarning("[Forge/Flughafen] Kein GameOverHandler in der Szene – Schnellweg nicht möglich."); return; }
            // The cooldown starts before the call, so a throwing LoadAirport is not retried at
            // once.
            _sentAt = Time.unscaledTime;

            try { goh.LoadAirport(); Plugin.Log.LogInfo($"[Forge/Flughafen] Schnell zum Flughafen ({why}) – GameOverHandler.LoadAirport, Raum bleibt."); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Flughafen] LoadAirport fehlgeschlagen: {e.Message}"); }
        }

        private void OnGUI()
        {
            if (!Showing) return;
            var ev = Event.current;
            // A left click on the panel acts like the key and is consumed.
            float s = Teams.TeamUi.UiScale;

            // The panel rect is in unscaled units, so the mouse is divided by the UI scale before
            // the test. Clicks count only while the cursor is visible.
            if (ev.type == EventType.MouseDown && ev.button == 0 && Cursor.visible && _panel.Contains(ev.mousePosition / s))
            { Act(); ev.Use(); return; }

            if (ev.type != EventType.Repaint) return;
            string key = KeyName;
            if (key == null) return;

            var before = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            try
            {
                float sw = Screen.width / s;
                var keyStyle = Teams.TeamUi.Style(13, TextAnchor.MiddleCenter, bold: true);
                var hintStyle = Teams.TeamUi.Style(13, TextAnchor.MiddleLeft);

                bool sending = Time.unscaledTime - _sentAt < 5f;
                string hint = sending ? Loc.Tr("Flughafen lädt …", "Loading the airport …")
                            : _host ? (_solo ? Loc.Tr("Zurück zum Flughafen", "Back to the airport") : Loc.Tr("Alle zurück zum Flughafen", "Send everyone to the airport"))
                                    : (_meReady ? Loc.Tr("Bereit – nochmal drücken: doch nicht", "Ready – press again to cancel") : Loc.Tr("Bereit für den Flughafen", "Ready for the airport"));

                // Multiplayer: who is at the airport already, and when the pull-back starts on its own.
                string status = null;
                if (!_solo && !sending)
                {
                    // Example: ready since 3.2 s with a 5 s delay gives 1.8 s left, shown as 2 s.
                    // Not all ready gives -1 and the count line.
                    float left = _allReadySince < 0f ? -1f : Mathf.Max(0f, (float)AllReadyDelay - (Time.unscaledTime - _allReadySince));
                    int secs = left >= 0f ? Mathf.CeilToInt(left) : -1;
                    if (_status == null || secs != _stSecs || _ready != _stReady || _guests != _stGuests || _host != _stHost || _stLang != Loc.Version)
                    {
                        _status = secs >= 0 ? Loc.Tr($"Alle bereit – Flughafen in {secs} s", $"Everyone ready – airport in {secs} s")
                                             : _host ? Loc.Tr($"{_ready}/{_guests} Mitspieler bereit", $"{_ready}/{_guests} players ready")
                                                     : Loc.Tr($"{_ready}/{_guests} bereit · der Host kann alle sofort schicken", $"{_ready}/{_guests} ready · the host can send everyone now");
                        _stSecs = secs; _stReady = _ready; _stGuests = _guests; _stHost = _host; _stLang = Loc.Version;
                    }
                    status = _status;
                }

                // Example: with a status line the panel is 60 + 22 + 8 = 90 units high, without it
                // 68.
                float panelTop = 60f + (status != null ? 22f : 0f) + 8f;
                float x = sw - 380f - 18f;          // top right
                float y = 18f;
                _panel = new Rect(x, y, 380f, panelTop);
                Teams.TeamUi.Fill(_panel, Teams.TeamUi.PanelColor, 10f);
                // PanelBottom is the scaled-space bottom edge, exposed so other panels can sit
                // below it.
                PanelBottom = y + panelTop;

                Teams.TeamUi.Text(new Rect(x + 12f, y + 8f, 356f, 18f), Loc.Tr("RUNDE VORBEI · PEAK WORKSHOP", "ROUND OVER · PEAK WORKSHOP"),
                                  Teams.TeamUi.Style(11, TextAnchor.MiddleLeft, bold: true), Editor.EditorUi.Pal.Muted);

                y += 32f;
                // The key box is at least 44 units wide and grows with the key name plus 12 units
                // padding.
                var box = new Rect(x + 12f, y + 2f, Mathf.Max(44f, GuiText.Size(keyStyle, key).x + 12f), 22f);
                Teams.TeamUi.Fill(box, sending ? Editor.EditorUi.Pal.Muted : (_meReady ? Editor.EditorUi.Pal.Green : Editor.EditorUi.Pal.Accent), 5f);
                Teams.TeamUi.Text(box, key, keyStyle, Editor.EditorUi.Pal.AccentInk);
                Teams.TeamUi.Text(new Rect(box.xMax + 10f, y, x + 380f - box.xMax - 22f, 26f), hint, hintStyle,
                                  _meReady ? Editor.EditorUi.Pal.Green : Editor.EditorUi.Pal.Text);
                y += 28f;
                if (status != null)
                    Teams.TeamUi.Text(new Rect(x + 12f, y - 2f, 356f, 20f), status, Teams.TeamUi.Style(12, TextAnchor.MiddleLeft),
                                      _allReadySince >= 0f ? Editor.EditorUi.Pal.Accent : Editor.EditorUi.Pal.Muted);
            }
            finally { GUI.matrix = before; }
        }
    }
}
