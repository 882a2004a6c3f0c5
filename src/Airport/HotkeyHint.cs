/*
 * Draws a top-right hint panel in immediate-mode GUI that lists the mod's hotkeys that apply at
 * the moment. Boot binds the on/off setting, attaches the component to a host object and hooks
 * scene loads and room join/create to Expand. On each repaint, OnGUI runs a chain of early
 * returns, then builds one label string per key, where null means the row is hidden. A shared
 * _pending flag, set by Expand, by leaving the editor, or when the scoreboard or hider keys first
 * appear, opens a 20-second expanded view; after that the panel shrinks to one chip row. Bottom
 * publishes the panel's lower edge for other overlays.
 */
using System.Linq;
using UnityEngine;
using Photon.Pun;
using UnityEngine.InputSystem;
using BepInEx.Configuration;
using UnityEngine.SceneManagement;
using LorviNex.Net;
using LorviNex.Editor;
using LorviNex.Generation;
using LorviNex.Teams;

// A small always-on hint panel in the top-right corner: which keys the mod
// owns. Collapses to a single chip row after a while; expands again on room
// entry, scene change, leaving the editor, or when new keys become available.
// Purely cosmetic, zero gameplay effect.
namespace LorviNex.Airport
{
    internal sealed class HotkeyHint : MonoBehaviour
    {
        /// <summary>
        /// Null until Boot binds it; OnGUI hides the panel only when the entry exists and is false,
        /// so an unbound setting still shows it.
        /// </summary>
        internal static ConfigEntry<bool> Show;
        /// <summary>
        /// Real-time seconds the full panel stays up after _pending is consumed.
        /// </summary>
        const float LongSeconds = 20f;

        // Lower edge of the panel drawn this frame, so other overlays can
        // stack beneath it.
        internal static float Bottom { get; private set; }

        /// <summary>
        /// Deadline in realtimeSinceStartup; while the clock is below it the full panel is drawn.
        /// </summary>
        float _longUntil;
        bool _pending = true;
        /// <summary>
        /// Values from the previous repaint, used to detect edges: editor true→false, and board or
        /// hider false→true, each set _pending once rather than every frame.
        /// </summary>
        bool _wasEditor;
        bool _hadBoard;
        bool _hadHider;

        [PmfBoot(102)]
        internal static void Boot(BootContext ctx)
        {
            // A null context falls back to the plugin's config; Show is bound only on the first
            // call that finds a config.
            var cfg = ctx?.Config ?? Plugin.Instance?.Config;
            if (cfg != null && Show == null)
            {
                Show = cfg.Bind("Lobby", "HotkeyHint", true,
                    "Kleiner Hinweis oben rechts mit den Tasten der Mod (Alt Rangliste in Kampfmodi, F6 Lobby, F7 Teams).");
            }
            var host = ctx != null ? ctx.Host : null;
            // Without a context host, a new object that survives scene loads carries the
            // component.
            if (host == null) { host = new GameObject("LorviNex_HotkeyHint"); Object.DontDestroyOnLoad(host); }
            var hint = host.GetComponent<HotkeyHint>() ?? host.AddComponent<HotkeyHint>();
            // Each call to Boot adds these three handlers; all of them only raise the flag.
            SceneManager.sceneLoaded += (s, m) => hint.Expand();
            SessionState.JoinedRoom += hint.Expand;
            SessionState.CreatedRoom += hint.Expand;
        }

        /// <summary>
        /// Only raises the flag: the 20 seconds start at the next repaint that gets past every
        /// gate. Time spent loading or outside a room therefore does not use up the expanded view.
        /// </summary>
        void Expand() { _pending = true; }

        /// <summary>
        /// Three outcomes: no entry gives the fallback label, a key set to None gives null (row
        /// hidden), any other key gives its display name.
        /// </summary>
        static string KeyName(ConfigEntry<Key> entry, string fallback)
        {
            // No entry: default label. A key set to None hides its row.
            return entry == null ? fallback : (entry.Value == Key.None ? null : GuiText.KeyName(entry.Value));
        }

        /// <summary>
        /// The component uses no GUILayout calls, so Unity can skip the layout pass; OnGUI only
        /// acts on Repaint anyway.
        /// </summary>
        void Awake() { useGUILayout = false; }

        /// <summary>Scoreboard hold — the key is configurable, and the combo
        /// labels read the way they live on the keyboard (Alt key → "Alt").</summary>
        static string ScoreKeyName()
        {
            // Without a configured entry the scoreboard key is taken as LeftAlt. Left and right
            // variants of a modifier map to one label, so RightCtrl shows "Strg"/"Ctrl".
            var key = (Key)(MatchHud.ScoreKey != null ? (int)MatchHud.ScoreKey.Value : (int)Key.LeftAlt);
            switch (key)
            {
                case Key.None: return null;
                case Key.LeftAlt: case Key.RightAlt: return "Alt";
                case Key.LeftCtrl: case Key.RightCtrl: return Loc.Tr("Strg", "Ctrl");
                case Key.LeftShift: case Key.RightShift: return Loc.Tr("Umschalt", "Shift");
                case Key.CapsLock: return "Caps";
            }
            return GuiText.KeyName(key);
        }

        void OnGUI()
        {
            // Every non-Repaint event is ignored, so the panel never takes input. Bottom resets
            // before the settings checks, so a disabled or hidden panel reports 0.
            if (Event.current.type != EventType.Repaint) { return; }
            Bottom = 0f;
            if (Show != null && !Show.Value) { return; }
            if (Plugin.Enabled != null && !Plugin.Enabled.Value) { return; }
            // Leaving the editor expands the panel again.
            bool editing = EditorMode.Active;
            // Edge detection: the panel re-expands only on the frame the editor closes.
            if (_wasEditor && !editing) { _pending = true; }
            _wasEditor = editing;
            // A playtest points at the editor instead of the lobby summary — the
            // lobby keys don't exist in there, and the wrong text is worse than none.
            if (PlaytestGuard.Active && !WorkshopPanel.IsOpen && !ForgeLoad.Busy)
            {
                DrawPlaytest();
                return;
            }
            // The quick airport panel owns the corner; report its edge instead.
            if (QuickAirport.Showing) { Bottom = QuickAirport.PanelBottom; return; }
            // The panel lists behaviours that only make sense in a room. Outside
            // one it would advertise features that aren't there.
            if (!PhotonNetwork.InRoom) { return; }
            // The editor covers the screen with its own chrome — the hints
            // would float on top of it and lie about the keys.
            if (EditorMode.Active || WorkshopPanel.IsOpen || LoadingScreenHandler.loading || ForgeLoad.Busy || TeamUi.EndScreenOpen) { return; }
            // Loading screen / character not yet around: nothing to advertise.
            if (Character.localCharacter == null) { return; }
            // Offline practice has no lobby — F6 would open a panel that no-ops, so
            // only advertise it when there's actually a lobby behind the room.
            bool lobbyKeys = !PhotonNetwork.OfflineMode && SessionState.Room.IsPmf;
            // Lobby and team rows need an online room flagged IsPmf; offline mode hides both.
            string kLobby = lobbyKeys ? KeyName(LobbyHotkey.PanelKey, "F6") : null;
            string kTeam = lobbyKeys ? KeyName(TeamPanel.PanelKey, "F7") : null;
            // The scoreboard hint appears as soon as the round actually carries
            // stats.
            bool board = MatchHud.BoardAvailable;
            string kScore = board ? ScoreKeyName() : null;
            if (board && !_hadBoard) { _pending = true; }
            _hadBoard = board;
            bool hider = MatchDisguise.LocalCan;
            // Taunt, third-person and lock rows need an active disguise for the local actor, and
            // the disguise is checked only for a hider.
            bool disguised = hider && MatchDisguise.Of(PhotonNetwork.LocalPlayer.ActorNumber) != null;
            string kDisguise = hider ? KeyName(MatchDisguise.DisguiseKey, "G") : null;
            string kTaunt = disguised && MatchDisguise.Rules.Manual ? KeyName(MatchDisguise.TauntKey, "H") : null;
            string kThird = disguised ? KeyName(MatchDisguise.ThirdPersonKey, "T") : null;
            string kLock = disguised ? KeyName(MatchDisguise.LockKey, "X") : null;
            if (hider && !_hadHider) { _pending = true; }
            _hadHider = hider;
            // Only these four keys keep the panel up, so the taunt, third-person and lock rows
            // never show it on their own.
            if (kLobby == null && kTeam == null && kScore == null && kDisguise == null) { return; }
            bool master = PhotonNetwork.IsMasterClient;
            // The flag is consumed here, after all gates, which starts the expanded window.
            if (_pending)
            {
                _pending = false;
                _longUntil = Time.realtimeSinceStartup + LongSeconds;
            }
            bool long_ = Time.realtimeSinceStartup < _longUntil;
            var oldMatrix = GUI.matrix;
            float ui = TeamUi.UiScale;
            // GUI space is scaled by ui, so widths are in unscaled units: with ui = 2 and a
            // 1920-pixel screen, w = 960 and the full panel's x = 960 − 380 − 18 = 562.
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            try
            {
                float w = Screen.width / ui;
                var keySt = TeamUi.Style(13, TextAnchor.MiddleCenter, false, true);
                var txtSt = TeamUi.Style(13, TextAnchor.MiddleLeft);
                if (long_)
                {
                    int rows = (kLobby != null ? 1 : 0) + (kTeam != null ? 1 : 0) + (kScore != null ? 1 : 0)
                        + (kDisguise != null ? 1 : 0) + (kTaunt != null ? 1 : 0) + (kThird != null ? 1 : 0) + (kLock != null ? 1 : 0);
                    // Header 32, then 28 per row, plus 8 padding: three rows give 32 + 84 + 8 =
                    // 124.
                    float h = 32f + rows * 28f + 8f;
                    const float pw = 380f;
                    float x = w - pw - 18f, y = 18f;
                    TeamUi.Fill(new Rect(x, y, pw, h), TeamUi.PanelColor, 10f);
                    // Stored in the same scaled units the panel is laid out in, not screen pixels.
                    Bottom = y + h;
                    TeamUi.Text(new Rect(x + 12f, y + 8f, pw - 24f, 18f), Loc.Tr("TASTEN · PEAK WORKSHOP", "KEYS · PEAK WORKSHOP"),
                        TeamUi.Style(11, TextAnchor.MiddleLeft, false, true), EditorUi.Pal.Muted);
                    y += 32f;
                    // Hide & seek first: that's the mode that makes keys scarce,
                    // so its keys earn the top row.
                    if (kDisguise != null)
                    {
                        Row(x, y, pw, kDisguise, Loc.Tr("In das angeschaute Objekt verwandeln", "Turn into the object you look at"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kTaunt != null)
                    {
                        Row(x, y, pw, kTaunt, Loc.Tr("Hupen (verrät dein Versteck)", "Honk (gives your spot away)"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kLock != null)
                    {
                        Row(x, y, pw, kLock, MatchDisguise.LocalLocked
                            ? Loc.Tr("Loslassen (wieder bewegen)", "Release (move again)")
                            : Loc.Tr("Festhalten (stillstehen, Drehung bleibt)", "Hold still (lock position and rotation)"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kThird != null)
                    {
                        Row(x, y, pw, kThird, Loc.Tr("Dritte Person an/aus (dich selbst sehen)", "Third person on/off (see yourself)"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kScore != null)
                    {
                        Row(x, y, pw, kScore, Loc.Tr("Rangliste (gedrückt halten): Abschüsse, Punkte", "Scoreboard (hold): kills, points"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kLobby != null)
                    {
                        // Only the master client is told it can manage settings and kick or ban.
                        Row(x, y, pw, kLobby, master
                            ? Loc.Tr("Lobby verwalten (Einstellungen, Kick/Bann)", "Manage lobby (settings, kick/ban)")
                            : Loc.Tr("Lobby ansehen", "View lobby"), keySt, txtSt);
                        y += 28f;
                    }
                    if (kTeam != null)
                    {
                        // Last row, so y is not advanced.
                        Row(x, y, pw, kTeam, Loc.Tr("Team-Übersicht", "Team overview"), keySt, txtSt);
                    }
                }
                else
                {
                    // One compact chip row with short labels.
                    string tWin = kScore != null ? Loc.Tr("Rangliste", "Scoreboard") : null;
                    string tLobby = kLobby != null ? Loc.Tr("Lobby", "Lobby") : null;
                    string tTeam = kTeam != null ? Loc.Tr("Teams", "Teams") : null;
                    string tDisguise = kDisguise != null ? Loc.Tr("Verwandeln", "Disguise") : null;
                    string tTaunt = kTaunt != null ? Loc.Tr("Hupe", "Horn") : null;
                    string tThird = kThird != null ? Loc.Tr("3. Person", "3rd person") : null;
                    string tLock = kLock != null ? (MatchDisguise.LocalLocked ? Loc.Tr("Loslassen", "Release") : Loc.Tr("Festhalten", "Hold still")) : null;
                    // Each chip adds key width + 6 gap + text width + 14 trailing, the same step
                    // NarrowKey returns. With key and text widths of 34 and 40, a chip takes 94.
                    // The sums must cover exactly the chips drawn below; their order does not
                    // matter.
                    float narrowW = 16f;
                    if (tDisguise != null) { narrowW += KeyWidth(keySt, kDisguise) + 6f + GuiText.Size(txtSt, tDisguise).x + 14f; }
                    if (tTaunt != null) { narrowW += KeyWidth(keySt, kTaunt) + 6f + GuiText.Size(txtSt, tTaunt).x + 14f; }
                    if (tThird != null) { narrowW += KeyWidth(keySt, kThird) + 6f + GuiText.Size(txtSt, tThird).x + 14f; }
                    if (tLock != null) { narrowW += KeyWidth(keySt, kLock) + 6f + GuiText.Size(txtSt, tLock).x + 14f; }
                    if (tWin != null) { narrowW += KeyWidth(keySt, kScore) + 6f + GuiText.Size(txtSt, tWin).x + 14f; }
                    if (tLobby != null) { narrowW += KeyWidth(keySt, kLobby) + 6f + GuiText.Size(txtSt, tLobby).x + 14f; }
                    if (tTeam != null) { narrowW += KeyWidth(keySt, kTeam) + 6f + GuiText.Size(txtSt, tTeam).x + 14f; }
                    // Right-aligned with the same 18-unit margin as the full panel.
                    float x = w - narrowW - 18f, y = 18f;
                    TeamUi.Fill(new Rect(x, y, narrowW, 32f), TeamUi.PanelColor, 9f);
                    Bottom = y + 32f;
                    // Chips start 10 in from the left; with 16 reserved and the last chip's 14
                    // trailing gap, the final text ends 20 units short of the right edge.
                    float cx = x + 10f;
                    if (tDisguise != null) { cx = NarrowKey(cx, y, kDisguise, tDisguise, keySt, txtSt); }
                    if (tTaunt != null) { cx = NarrowKey(cx, y, kTaunt, tTaunt, keySt, txtSt); }
                    if (tLock != null) { cx = NarrowKey(cx, y, kLock, tLock, keySt, txtSt); }
                    if (tThird != null) { cx = NarrowKey(cx, y, kThird, tThird, keySt, txtSt); }
                    if (tWin != null) { cx = NarrowKey(cx, y, kScore, tWin, keySt, txtSt); }
                    if (tLobby != null) { cx = NarrowKey(cx, y, kLobby, tLobby, keySt, txtSt); }
                    if (tTeam != null) { NarrowKey(cx, y, kTeam, tTeam, keySt, txtSt); }
                }
            }
            finally { GUI.matrix = oldMatrix; }
        }

        static float KeyWidth(GUIStyle keySt, string key)
        {
            // Capsules are at least 34 wide, so one-letter keys such as "G" keep a uniform size.
            return Mathf.Max(34f, GuiText.Size(keySt, key).x + 12f);
        }

        // ── Playtest ─────────────────────────────────────────────────────
        int _ptLang = -1;
        string _ptKey, _ptLine;
        bool _ptFlying;

        /// <summary>
        /// Shares _pending and _longUntil with the lobby panel, so a flag raised before the
        /// playtest opens the expanded playtest view. It does not set Bottom, which stays 0 here.
        /// </summary>
        void DrawPlaytest()
        {
            if (_pending)
            {
                _pending = false;
                _longUntil = Time.realtimeSinceStartup + LongSeconds;
            }
            bool long_ = Time.realtimeSinceStartup < _longUntil;
            var oldMatrix = GUI.matrix;
            float ui = TeamUi.UiScale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(ui, ui, 1f));
            try
            {
                float w = Screen.width / ui;
                var keySt = TeamUi.Style(13, TextAnchor.MiddleCenter, false, true);
                var txtSt = TeamUi.Style(13, TextAnchor.MiddleLeft);
                if (long_)
                {
                    string fk = PlaytestFly.KeyName;
                    // Header 32, the F8 row 28, the fly row 28 only when a fly key exists, 26 for
                    // the note, and 8 padding.
                    float h = 32f + 28f + (fk != null ? 28f : 0f) + 26f + 8f;
                    const float pw = 380f;
                    float x = w - pw - 18f, y = 18f;
                    TeamUi.Fill(new Rect(x, y, pw, h), TeamUi.PanelColor, 10f);
                    TeamUi.Text(new Rect(x + 12f, y + 8f, pw - 24f, 18f), Loc.Tr("TESTLAUF · PEAK WORKSHOP", "TEST RUN · PEAK WORKSHOP"),
                        TeamUi.Style(11, TextAnchor.MiddleLeft, false, true), EditorUi.Pal.Muted);
                    y += 32f;
                    Row(x, y, pw, "F8", Loc.Tr("Zurück in den Editor", "Back to the editor"), keySt, txtSt);
                    y += 28f;
                    if (fk != null) { Row(x, y, pw, fk, PlaytestFly.Flying ? Loc.Tr("Landen (Fliegen aus)", "Land (flying off)") : Loc.Tr("Fliegen mit Noclip (WASD, Leertaste/Strg)", "Fly with noclip (WASD, Space/Ctrl)"), keySt, txtSt); y += 28f; }
                    TeamUi.Text(new Rect(x + 12f, y, pw - 24f, 22f), Loc.Tr("Du kannst hier nicht sterben – ohnmächtig = sofort wieder auf den Beinen.", "You can’t die here – passing out = right back on your feet."),
                        TeamUi.Style(12, TextAnchor.MiddleLeft), EditorUi.Pal.Muted);
                    // Returning inside try still runs finally, so the GUI matrix is restored.
                    return;
                }
                // Collapsed: one chip with the return key and a short status line.
                string line = PlaytestLine(PlaytestFly.KeyName, PlaytestFly.Flying);
                float lw = GuiText.Size(txtSt, line).x;
                // 50 = 10 left padding + 34 key capsule + 6 gap; 14 more follows the text.
                float pw2 = 50f + lw + 14f;
                float x2 = w - pw2 - 18f, y2 = 18f;
                TeamUi.Fill(new Rect(x2, y2, pw2, 32f), TeamUi.PanelColor, 9f);
                var keyRect = new Rect(x2 + 10f, y2 + 5f, 34f, 22f);
                TeamUi.Fill(keyRect, EditorUi.Pal.Accent, 5f);
                TeamUi.Text(keyRect, "F8", keySt, EditorUi.Pal.AccentInk);
                TeamUi.Text(new Rect(keyRect.xMax + 6f, y2, lw + 4f, 32f), line, txtSt, EditorUi.Pal.Text);
            }
            finally { GUI.matrix = oldMatrix; }
        }

        string PlaytestLine(string fk, bool flying)
        {
            // OnGUI runs every repaint, so the concatenated line is cached and only rebuilt when
            // one of its inputs changes.
            if (_ptLine != null && _ptKey == fk && _ptFlying == flying && _ptLang == Loc.Version) { return _ptLine; }
            _ptKey = fk; _ptFlying = flying; _ptLang = Loc.Version;
            _ptLine = Loc.Tr("Editor · unsterblich", "Editor · can’t die")
                + (fk != null ? "  ·  " + fk + " " + (flying ? Loc.Tr("landen", "land") : Loc.Tr("fliegen", "fly")) : "");
            return _ptLine;
        }

        // One chip: key capsule + text, returns the next chip's left edge.
        static float NarrowKey(float cx, float y, string key, string text, GUIStyle keySt, GUIStyle textSt)
        {
            // Key capsule is inset 5 from the top; its height of 22 leaves 5 at the bottom of the
            // 32-high bar.
            var kr = new Rect(cx, y + 5f, KeyWidth(keySt, key), 22f);
            TeamUi.Fill(kr, EditorUi.Pal.Accent, 5f);
            TeamUi.Text(kr, key, keySt, EditorUi.Pal.AccentInk);
            float tw = GuiText.Size(textSt, text).x;
            TeamUi.Text(new Rect(kr.xMax + 6f, y, tw + 4f, 32f), text, textSt, EditorUi.Pal.Text);
            // Next chip's left edge: the capsule, the 6 gap, the text and 14 of spacing.
            return kr.xMax + 6f + tw + 14f;
        }
        static void Row(float x, float y, float w, string key, string text, GUIStyle keySt, GUIStyle textSt)
        {
            // Row capsules are at least 44 wide, so labels in one panel line up when the keys are
            // short.
            var keyRect = new Rect(x + 12f, y + 2f, Mathf.Max(44f, KeyWidth(keySt, key)), 22f);
            TeamUi.Fill(keyRect, EditorUi.Pal.Accent, 5f);
            TeamUi.Text(keyRect, key, keySt, EditorUi.Pal.AccentInk);
            // The text box starts 10 after the capsule and ends 12 before the panel's right edge,
            // matching the 12 left inset.
            TeamUi.Text(new Rect(keyRect.xMax + 10f, y, x + w - keyRect.xMax - 22f, 26f), text, textSt, EditorUi.Pal.Text);
        }
    }
}
