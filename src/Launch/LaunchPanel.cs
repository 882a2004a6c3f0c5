/*
 * Draws the departure panel beside the airport boarding pass with Unity IMGUI. It offers
 * launch-mode buttons, a team and lobby summary, the players' map readiness, a map picker and an
 * editor for the chosen map's per-segment biome plan. Update gathers state on timers: the map list
 * every 3 s, room, peer and team data every 0.5 s through RefreshPeers, and the map identity
 * through a background task in UpdateIdentity. It also runs the departure-hold and terminal
 * actions that OnGUI only records in _holdAction and _openTerminal. OnGUI reads these cached
 * fields. Plan edits stay in memory, marked by _planDirty, until SavePlan writes map.json and
 * restamps it so the identity is recomputed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json;
using LorviNex.Airport;
using LorviNex.Editor;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using LorviNex.Patches;
using LorviNex.Teams;
using Photon.Pun;
using UnityEngine;
using Pal = LorviNex.Editor.EditorUi.Pal;

namespace LorviNex.Launch
{
    // Abflug-Panel am Flughafen neben der Bordkarte. Wenn das Terminal offen ist,
    // blendet sich dieses Panel aus
    internal sealed class LaunchPanel : MonoBehaviour
    {
        /// <summary>
        /// Every style below and _panelTex are built together by Styles() on the first draw. Until
        /// then they are null, which is how Styles() knows it still has to build them.
        /// </summary>
        private GUIStyle _panel;
        private GUIStyle _head;
        private GUIStyle _small;
        private GUIStyle _button;
        private GUIStyle _buttonActive;
        private GUIStyle _buttonSmall;
        private GUIStyle _buttonSmallActive;
        private GUIStyle _row;
        private GUIStyle _rowActive;
        private GUIStyle _field;
        private Texture2D _panelTex;
        /// <summary>
        /// Upper-cased once, at type initialisation, rather than in every OnGUI pass.
        /// </summary>
        private static readonly string TitleCaps = "Peak Workshop".ToUpperInvariant();
        private static readonly string[] ModesPlayer = { "vanilla", "play" };
        /// <summary>
        /// Order of the mode buttons in the panel. In OnGUI, "edit" is disabled unless
        /// LaunchPlan.Solo is true.
        /// </summary>
        private static readonly string[] ModesAll = { "vanilla", "play", "edit" };
        // Stufenmenü für die Insel je Segment
        private static readonly List<string> StripLevels = new List<string>(BiomePlan.IslandModes) { "off" };
        // Wählbare Biome je Segment
        private static readonly string[][] SlotChoices =
        {
            new[] {"Shore"}, new[] {"Tropics", "Roots"}, new[] {"Alpine", "Mesa"},
            new[] {"Volcano", "Swamp"}, new[] {"Kiln", "Citadel"}
        };

        /// <summary>
        /// Scroll position of the map and plan scroll view, kept across frames so the view does not
        /// jump back to the top.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Null means nothing is listed. Update clears it when the session is inactive or the
        /// boarding pass is closed, and OnGUI and LateUpdate treat null as "do not draw the panel".
        /// </summary>
        private List<(string id, string title)> _maps;
        /// <summary>
        /// Unscaled time of the next map-list reread, set 3 s ahead each time the list is read.
        /// </summary>
        private float _nextListRefresh;
        /// <summary>
        /// Plan of _planId as loaded from disk and edited in place. It is null when no map is
        /// chosen or loading failed; in the failure case _planError holds the message.
        /// </summary>
        private PeakMap _plan;
        /// <summary>
        /// Id whose plan is loaded. Update compares it with _active and calls LoadPlan when they
        /// differ.
        /// </summary>
        private string _planId;
        private string _planDir;
        private string _planError;
        /// <summary>
        /// Set by every edit in DrawPlan. Cleared by LoadPlan and by a successful SavePlan.
        /// </summary>
        private bool _planDirty;
        /// <summary>
        /// Until this unscaled time, a clean Save button reads "Saved". SavePlan sets it 3 s ahead.
        /// </summary>
        private float _savedUntil;

        // Raumstatus, zweimal je Sekunde gelesen
        private string _active = "";
        /// <summary>
        /// Stays empty unless the player is in a room with more than one active player.
        /// </summary>
        private List<MapResolver.PeerInfo> _peers = new List<MapResolver.PeerInfo>();
        private bool _inRoom;
        private bool _isHost;
        private bool _multi;
        private string _roomCid = "";
        private string _roomMapName = "";
        private bool _roomHasMap;
        /// <summary>
        /// Guest only: whether the room's map cid is available locally, from the player's own
        /// snapshot or, failing that, the map store.
        /// </summary>
        private bool _hostMapHere;
        private int _roomRev;
        private float _nextPeerRefresh;
        /// <summary>
        /// _hereCid and _hereResult cache MapStore.Has for one cid, so the store is queried again
        /// only when the room's cid changes.
        /// </summary>
        private string _hereCid;
        private bool _hereResult;
        // Teams neben der Karte
        private string _teamMode = "coop";
        private int _teamCount = 2;
        private bool _teamFf = true;

        // Karten-Identität des gewählten Plans, im Hintergrund berechnet
        private Task<MapIdentity> _idTask;
        private string _idTaskKey;
        private string _idKey;
        private MapIdentity _identity;
        /// <summary>
        /// "length:ticks" of the active map.json from Stamp. It changes on every save, which forces
        /// a new identity.
        /// </summary>
        private string _activeStamp = "";
        /// <summary>
        /// Throttles PublishSelection to one attempt every 3 s.
        /// </summary>
        private float _nextPublish;

        // Abflug-Halt und Terminalstatus
        private int _holdAction;
        /// <summary>
        /// Copy of AirportPatch.Pending from the last Update, or null when there is no hold or it
        /// is no longer fresh.
        /// </summary>
        private AirportPatch.Hold _hold;
        private bool _teamsLocked;
        private bool _workshopOpen;

        // Das Terminal wird vom Update-Pfad aus geöffnet, nicht aus OnGUI
        private bool _openTerminal;

        /// <summary>
        /// False whenever the GUI manager or its boarding pass does not exist yet.
        /// </summary>
        private static bool BoardingOpen =>
            GUIManager.instance != null && GUIManager.instance.boardingPass != null
            && GUIManager.instance.boardingPass.isOpen;

        /// <summary>
        /// Runs each frame. It first carries out actions recorded by OnGUI, then refreshes cached
        /// state only while the boarding pass is open.
        /// </summary>
        private void Update()
        {
            // With the session inactive, all cached panel state and queued actions are dropped, so
            // nothing queued runs later.
            if (!ForgeSession.Active)
            {
                _maps = null;
                _hold = null;
                _holdAction = 0;
                _openTerminal = false;
                return;
            }
            // Abflug-Befehle der OnGUI ausführen, nicht aus OnGUI selbst
            if (_holdAction != 0)
            {
                // The action is copied and cleared before the call, so a call that throws is not
                // repeated every frame.
                int act = _holdAction;
                _holdAction = 0;
                try
                {
                    // 1 confirms the held departure; any other non-zero value cancels it.
                    if (act == 1) AirportPatch.ConfirmPending(); else AirportPatch.CancelPending();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"[Forge/Net] Abflug-Bestätigung: {e}");
                }
            }
            if (_openTerminal)
            {
                _openTerminal = false;
                try
                {
                    // Closing the boarding pass first keeps the boarding pass and the lobby
                    // section from being open together.
                    var pass = GUIManager.instance != null ? GUIManager.instance.boardingPass : null;
                    if (pass != null && pass.isOpen) pass.Close();
                    WorkshopPanel.Instance?.OpenSection("lobby");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Forge/Lobby] Terminal öffnen: {e.Message}");
                }
            }
            // Cached for OnGUI and LateUpdate, which hide this panel while the terminal is open.
            _workshopOpen = WorkshopPanel.IsOpen;
            _hold = AirportPatch.Pending;
            // A hold that is no longer fresh is treated as no hold, so neither the hold box nor
            // the banner shows.
            if (_hold != null && !_hold.Fresh) _hold = null;
            // Clearing the list makes OnGUI draw only the hold banner. It also makes the list
            // reread at once when the pass opens again.
            if (!BoardingOpen)
            {
                _maps = null;
                return;
            }
            // The list and active id are reread immediately after a reset, then every 3 s.
            if (_maps == null || Time.unscaledTime > _nextListRefresh)
            {
                _maps = EditorSession.ListMaps();
                _active = LaunchPlan.ActiveMapId;
                _activeStamp = Stamp(_active);
                _nextListRefresh = Time.unscaledTime + 3f;
            }
            // Also covers a switch to no map: LoadPlan then leaves _plan null.
            if (_active != _planId) LoadPlan(_active);
            RefreshPeers();
            UpdateIdentity();
        }

        // GUILayout nur, solange das Panel gezeichnet wird
        private void LateUpdate()
        {
            // Same conditions under which OnGUI draws the full panel.
            bool wanted = Plugin.Enabled.Value && ForgeSession.Active && _maps != null
                          && !_workshopOpen && BoardingOpen;
            // When false, Unity skips the GUILayout layout pass for this component. It is only
            // assigned when it actually changes.
            if (useGUILayout != wanted) useGUILayout = wanted;
        }

        // Raum, Mitspieler und Teams zweimal je Sekunde lesen. Ob die Karte des
        // Hosts hier liegt, sagt zuerst der eigene Spielerstand, sonst der Kartenspeicher
        private void RefreshPeers()
        {
            // Limits the reads to two per second; the next slot is booked before the work so a
            // failure does not retry every frame.
            if (Time.unscaledTime < _nextPeerRefresh) return;
            _nextPeerRefresh = Time.unscaledTime + 0.5f;
            try
            {
                _inRoom = PhotonNetwork.InRoom;
                _isHost = _inRoom && PhotonNetwork.IsMasterClient;
                // More than one active player turns on the peer list and the lobby readiness
                // count.
                _multi = LaunchPlan.ActivePlayers > 1;
                RoomSnapshot room = MapResolver.Room;
                _roomHasMap = room.HasMap;
                _roomCid = room.Cid;
                // Falls back to the map id when the room announced no title.
                _roomMapName = room.Title.Length > 0 ? room.Title : room.MapId;
                _roomRev = room.Rev;
                // Outside a room or when playing alone, the list is replaced with an empty one, so
                // stale peers vanish.
                _peers = _inRoom && _multi
                    ? MapResolver.Peers(room.Cid, MapResolver.RoomKnowsCid(room.Cid))
                    : new List<MapResolver.PeerInfo>();
                _hostMapHere = false;
                // Only guests check for the host's map; the host is never flagged as having it
                // here.
                if (_inRoom && !_isHost && room.HasMap)
                {
                    var mine = PlayerSnapshot.From(PhotonNetwork.LocalPlayer);
                    // The player's own snapshot already reporting the room's cid settles it
                    // without touching the map store.
                    if (mine != null && mine.Have == room.Cid) _hostMapHere = true;
                    else
                    {
                        if (_hereCid != room.Cid)
                        {
                            _hereCid = room.Cid;
                            // A store lookup that throws counts as "map not here" and stays cached
                            // until the room's cid changes.
                            try { _hereResult = MapStore.Has(room.Cid); }
                            catch { _hereResult = false; }
                        }
                        _hostMapHere = _hereResult;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Trace($"[Forge/Net] Terminal, Mitspieler lesen: {e.Message}");
            }
            try
            {
                // A missing config keeps the last shown values.
                TeamConfig tc = TeamState.Config;
                if (tc != null)
                {
                    _teamMode = tc.Mode ?? "coop";
                    _teamCount = TeamUi.CountOf(tc);
                    _teamFf = tc.FriendlyFire;
                }
                // Teams only count as locked while the player is in a room.
                _teamsLocked = _inRoom && TeamState.Locked;
            }
            catch (Exception e)
            {
                Plugin.Trace($"[Forge/Teams] Bordkarte, Teams lesen: {e.Message}");
            }
        }

        // Die Identität des gewählten Plans im Hintergrund
        private void UpdateIdentity()
        {
            // Picks up a finished task. Its result is kept only if the active map and stamp still
            // match the key it was started for. Example: a task starts for "a|120:5", the user
            // then picks map b, and the result arrives; the keys differ, so it is dropped and a
            // new task starts below.
            if (_idTask != null)
            {
                if (!_idTask.IsCompleted) return;
                MapIdentity done = null;
                // Task.Result wraps failures in an AggregateException, hence the inner exception
                // in the log.
                try { done = _idTask.Result; }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Net] Karten-Identität am Terminal: {(e.InnerException ?? e).Message}"); }
                _idTask = null;
                if (_idTaskKey == IdentityKey)
                {
                    _identity = done;
                    _idKey = _idTaskKey;
                }
            }
            bool offline;
            // If Photon's state cannot be read, the player is treated as offline and nothing is
            // computed or published.
            try { offline = PhotonNetwork.OfflineMode; }
            catch { offline = true; }
            // Identities are computed and published only by an online host in a mode that uses the
            // mod, and never while MapResolver.DebugAsClient is set.
            if (!(_isHost && !offline && LaunchPlan.UsesForge) || MapResolver.DebugAsClient) return;
            string wanted = IdentityKey;
            // Waits until the plan of the current active map has loaded.
            if (wanted == null || _plan == null || _planId != _active) return;
            if (wanted != _idKey)
            {
                // The key is recorded before the task starts, so the completion check above can
                // compare it.
                _idTaskKey = wanted;
                try { _idTask = MapIdentity.ComputeAsync(_planDir, _plan); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Forge/Net] Karten-Identität am Terminal: {e.Message}");
                    // If the task cannot even start, the key is marked done with no identity.
                    // Nothing is retried until the stamp or the active map changes.
                    _idKey = wanted;
                    _identity = null;
                }
                return;
            }
            // Publishes only when the room does not already carry this identity's cid.
            if (_identity == null || string.IsNullOrEmpty(_identity.Cid) || _identity.Cid == _roomCid) return;
            if (Time.unscaledTime < _nextPublish) return;
            _nextPublish = Time.unscaledTime + 3f;
            try { MapResolver.PublishSelection(_identity); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Net] Kartenwahl melden: {e.Message}"); }
        }

        /// <summary>
        /// Map id plus file stamp. For example, id "a" with stamp "120:5" gives "a|120:5", and no
        /// active map gives null. A saved edit changes the stamp and therefore the key.
        /// </summary>
        private string IdentityKey => string.IsNullOrEmpty(_active) ? null : _active + "|" + _activeStamp;

        // Größe und Schreibzeit der map.json: ändert sich mit jedem Speichern
        private static string Stamp(string id)
        {
            // Returns "" for no id, a missing file or any IO error, which all share the same key
            // suffix.
            if (string.IsNullOrEmpty(id)) return "";
            try
            {
                var file = new FileInfo(Path.Combine(EditorSession.MapsRoot(), id, "map.json"));
                return file.Exists ? file.Length + ":" + file.LastWriteTimeUtc.Ticks : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Sets the global choice and the local copies together. Update then sees _planId differ
        /// and loads the new plan.
        /// </summary>
        private void SetActive(string id)
        {
            LaunchPlan.ActiveMapId = id;
            _active = id;
            _activeStamp = Stamp(id);
        }

        private void LoadPlan(string id)
        {
            // Also discards unsaved edits, which is what the Discard button relies on.
            _planId = id;
            _plan = null;
            _planError = null;
            _planDirty = false;
            if (string.IsNullOrEmpty(id)) return;
            _planDir = Path.Combine(EditorSession.MapsRoot(), id);
            if (!MapLoader.TryLoad(_planDir, out PeakMap loaded, out var errors))
            {
                // Only the first loader error is shown.
                _planError = errors.Count > 0 ? errors[0] : Loc.Tr("unbekannter Fehler", "unknown error");
                return;
            }
            _plan = loaded;
            // These defaults let DrawPlan read and write the lists and dictionaries without null
            // checks. A biome list shorter than four entries is replaced entirely.
            if (_plan.Base.Biomes == null || _plan.Base.Biomes.Length < 4)
                _plan.Base.Biomes = new[] { "Shore", "Tropics", "Alpine", "Volcano" };
            if (_plan.Base.Segments == null) _plan.Base.Segments = new Dictionary<string, string>();
            if (_plan.Base.SegmentNames == null) _plan.Base.SegmentNames = new Dictionary<string, string>();
            if (_plan.Base.Fog == null) _plan.Base.Fog = new Dictionary<string, FogSpec>();
        }

        // Schreibt auf den Datenträger: Backup der letzten Fassung, dann ersetzen
        private void SavePlan()
        {
            // Without a loaded plan there is nothing to write.
            if (_plan == null) return;
            try
            {
                string path = Path.Combine(_planDir, "map.json");
                // The previous file is copied to map.json.bak, overwriting the older backup, so
                // one earlier version can always be recovered.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                // The revision is raised before serialising, so the written file carries the new
                // number.
                _plan.Revision++;
                // UTF-8 without a byte-order mark.
                File.WriteAllText(path, JsonConvert.SerializeObject(_plan, Formatting.Indented), new System.Text.UTF8Encoding(false));
                _planDirty = false;
                _savedUntil = Time.unscaledTime + 3f;
                // The new stamp gives a new IdentityKey, so UpdateIdentity recomputes the identity
                // and the host publishes it again.
                _activeStamp = Stamp(_planId);
                Plugin.Log.LogInfo($"[Forge] Biom-Plan von '{_planId}' am Terminal gespeichert (Rev. {_plan.Revision}).");
            }
            catch (Exception e)
            {
                // The error shows under the plan, and _planDirty stays set so the edits can be
                // saved again.
                _planError = Loc.Tr("Speichern fehlgeschlagen: ", "Couldn’t save: ") + e.Message;
                Plugin.Log.LogError("[Forge] Biom-Plan speichern: " + e);
            }
        }

        /// <summary>
        /// Draws the panel. Clicks either change state at once (mode, map, plan edits) or are
        /// queued for Update (hold actions, opening the terminal).
        /// </summary>
        private void OnGUI()
        {
            if (!Plugin.Enabled.Value || !ForgeSession.Active) return;
            AirportPatch.Hold hold = _hold; // einmal holen: der OnGUI-Lauf malt mit einem gleichbleibenden Stand
            // With the pass closed, only the top banner appears, and only while a departure is on
            // hold.
            if (!BoardingOpen || _maps == null)
            {
                // Bordkarte zu, Abflug wartet: nur der Hinweis am Rand
                if (hold != null && !BoardingOpen)
                {
                    Styles();
                    DrawHoldBanner();
                }
                return;
            }
            // LateUpdate switches useGUILayout off when these conditions fail; the check here
            // guards the frame in between.
            if (_workshopOpen || !useGUILayout) return; // Terminal offen oder GUILayout aus: nichts zeichnen
            using (Loc.UiNumberScope scope = Loc.UiNumbers())
            {
            Styles();
            // The panel is at most 820 px tall and vertically centred. On a 1080 px screen it is
            // 820 px tall at y 130; on a 600 px screen it is 560 px tall at y 20.
            float height = Mathf.Min(Screen.height - 40f, 820f);
            GUILayout.BeginArea(new Rect(20f, (Screen.height - height) * 0.5f, 460f, height), _panel);

            GUILayout.BeginHorizontal();
            GUILayout.Label(TitleCaps + Loc.Tr(" · ABFLUG", " · DEPARTURE"), _head);
            GUILayout.FlexibleSpace();
            // Shows the current language code and switches the UI language.
            if (GUILayout.Button(Loc.Code.ToUpperInvariant(), _buttonSmall, GUILayout.Width(36f)))
                Loc.Toggle();
            GUILayout.EndHorizontal();
            GUILayout.Label(Loc.Tr("Gilt für diesen Flug. Der Gastgeber entscheidet.", "Applies to this flight. The host decides."), _small);

            GUILayout.Space(6f);
            // Mode and solo state are read once so every button in this pass uses the same values.
            string modeNow = LaunchPlan.Mode;
            bool solo = LaunchPlan.Solo;
            GUILayout.BeginHorizontal();
            foreach (string m in ModesAll)
            {
                GUI.enabled = m != "edit" || solo; // mehrere Spieler starten nie im Editor
                if (GUILayout.Button(LaunchPlan.Label(m), modeNow == m ? _buttonActive : _button))
                    LaunchPlan.Mode = m;
                // Resets GUI.enabled so later controls are not drawn disabled.
                GUI.enabled = true;
            }
            GUILayout.EndHorizontal();
            // With other players, a stored "edit" wish is shown as an error, because the map will
            // be played instead.
            if (!solo) GUILayout.Label(LaunchPlan.Wanted == "edit"
                ? TerminalText.Err(Loc.Tr("„Karte bearbeiten“ geht nur allein – mit Mitspielern wird die Karte gespielt.", "“Edit map” only works alone – with other players the map is played."))
                : TerminalText.Mut(Loc.Tr("„Karte bearbeiten“ geht nur allein.", "“Edit map” only works alone.")), _small);
            GUILayout.Label(modeNow == "vanilla"
                ? Loc.Tr("Das Spiel lädt seine Tageskarte, der Mod greift nicht ein. Zum Vergleichen.", "The game loads its daily map and the mod stays out of it. Useful for comparing.")
                : modeNow == "edit"
                    ? Loc.Tr("Karte laden, Biom-Plan anwenden, dann öffnet sich der Editor von selbst im Start-Segment. F8 wechselt zum Spielen.", "Loads the map and applies the biome plan, then the editor opens by itself in the start segment. F8 switches to playing.")
                    : Loc.Tr("Karte laden und so spielen, wie Spieler sie bekommen: Biom-Plan, Start- und End-Segment. Der Editor (F8) ist gesperrt.", "Loads the map and plays it the way players get it: biome plan, start and end segment. The editor (F8) is locked."), _small);

            // Teamzeile, Mitspielerliste und Kartenwahl
            if (modeNow != "vanilla")
            {
                if (_inRoom) DrawTeamsLine();
                if (_inRoom && _multi) DrawPlayers(hold);

                GUILayout.Space(6f);
                // Captured before the list buttons, so a click in this pass does not change which
                // row is highlighted until the next pass.
                string picked = _active;
                _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
                string meta = _maps.Count == 0
                    ? Loc.Tr("keine im Kartenordner", "none in the maps folder")
                    : Loc.Tr($"{_maps.Count} im Kartenordner", $"{_maps.Count} in the maps folder");
                GUILayout.Label(Loc.Tr("KARTE", "MAP") + "  " + TerminalText.Mut(meta), _head);
                // An empty id means no map is chosen.
                if (GUILayout.Button(Loc.Tr("(keine – Sondiermodus)", "(none – survey mode)"), picked.Length == 0 ? _rowActive : _row))
                    SetActive("");
                foreach ((string id, string title) in _maps)
                {
                    bool sel = id == picked;
                    // A titled map shows its id after the title, dimmed unless selected; text is
                    // escaped so names cannot inject rich-text tags.
                    string label = string.IsNullOrEmpty(title) ? TerminalText.Esc(id) : TerminalText.Esc(title) + "  " + (sel ? TerminalText.Esc(id) : TerminalText.Mut(TerminalText.Esc(id)));
                    // Clicking the row that is already selected does nothing.
                    if (GUILayout.Button(label, sel ? _rowActive : _row) && !sel)
                        SetActive(id);
                }
                if (modeNow == "edit" && picked.Length == 0)
                    GUILayout.Label(Loc.Tr("Ohne Karte legt der Editor beim Start eine neue an.", "Without a map, the editor creates a new one on start."), _small);

                // The plan editor only appears for a chosen map.
                if (picked.Length > 0) DrawPlan();
                GUILayout.EndScrollView();
            }
            GUILayout.EndArea();
            }
        }

        // Teamgröße, Teamart und Friendly Fire; eingestellt wird am Terminal
        private void DrawTeamsLine()
        {
            // Collects the summary items that are joined with " · " into one line below the
            // heading.
            var tail = new List<string>();
            if (_multi && _roomHasMap)
            {
                int have = 0;
                // Readiness counts only peers in the Ready state, out of all listed peers.
                foreach (MapResolver.PeerInfo p in _peers) if (p.State == PeerMap.Ready) have++;
                tail.Add(Loc.Tr($"{have}/{_peers.Count} bereit", $"{have}/{_peers.Count} ready"));
            }
            tail.Add(_teamMode == "teams"
                ? Loc.Tr($"Teams {_teamCount}", $"Teams {_teamCount}")
                : TeamUi.ModeLabel(_teamMode));
            if (TeamUi.UsesFriendlyFire(_teamMode)) tail.Add("FF " + TeamUi.OnOff(_teamFf));
            if (_teamsLocked) tail.Add(TerminalText.Err(Loc.Tr("gesperrt", "locked")));
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(_multi ? Loc.Tr("LOBBY", "LOBBY") : Loc.Tr("TEAMS", "TEAMS"), _head);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Loc.Tr("Am Terminal einstellen ›", "Set up at the terminal ›"), _buttonSmall))
                _openTerminal = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(string.Join(" · ", tail), _small);
        }

        // Gäste sehen die Karte des Hosts; der Host sieht, wem Mod oder Karte
        // fehlt, und den Abflug-Halt mit den Knöpfen
        private void DrawPlayers(AirportPatch.Hold hold)
        {
            // Guests see only the host's map status and return early; the player list and hold
            // controls are host-only.
            GUILayout.Space(6f);
            if (!_isHost)
            {
                GUILayout.Label(Loc.Tr("KARTE DES HOSTS", "HOST’S MAP"), _head);
                if (!_roomHasMap)
                    GUILayout.Label(TerminalText.Mut(Loc.Tr("Der Host hat noch keine Karte gemeldet. Gebaut wird, was er beim Abflug wählt – nicht deine Auswahl unten.", "The host hasn’t announced a map yet. What gets built is the host’s choice at departure – not your selection below.")), _small);
                else
                {
                    string rn = TerminalText.Esc(_roomMapName);
                    GUILayout.Label(_hostMapHere
                        ? Loc.Tr($"„{rn}“ (Rev. {_roomRev}) liegt auf diesem Rechner – gebaut wird die Karte des Hosts, nicht deine Auswahl unten.", $"“{rn}” (rev {_roomRev}) is on this computer – the host’s map gets built, not your selection below.")
                        : TerminalText.Err(Loc.Tr($"„{rn}“ (Rev. {_roomRev}) fehlt auf diesem Rechner. Beim Abflug verlässt du den Raum – hol dir die Karte vom Host (.peakmap).", $"“{rn}” (rev {_roomRev}) is missing on this computer. You’ll leave the room on departure – get the map from the host (.peakmap).")), _small);
                }
                return;
            }
            // Same Ready count as in the team line, shown in the heading.
            int ready = 0;
            foreach (MapResolver.PeerInfo p in _peers) if (p.State == PeerMap.Ready) ready++;
            GUILayout.Label(Loc.Tr("MITSPIELER", "PLAYERS") + "  " + (_roomHasMap
                ? TerminalText.Mut(Loc.Tr($"{ready}/{_peers.Count} haben die Karte", $"{ready}/{_peers.Count} have the map"))
                : TerminalText.Mut(Loc.Tr("Karte wird gemeldet …", "announcing the map …"))), _head);
            foreach (MapResolver.PeerInfo p in _peers)
            {
                // Ready peers are skipped, so only problems and ongoing checks are listed.
                if (p.State == PeerMap.Ready) continue;
                // Any state not matched here is reported as a missing map.
                string why = p.State == PeerMap.NoMod
                    ? Loc.Tr("ohne Peak Workshop – sieht die rohe Insel", "no Peak Workshop – sees the raw island")
                    : p.State == PeerMap.OtherVersion
                        ? Loc.Tr("andere Mod-Fassung", "different mod version")
                        : p.State == PeerMap.Checking
                            ? Loc.Tr("prüft die Karte …", "checking the map …")
                            : Loc.Tr("Karte fehlt – verlässt beim Abflug den Raum", "map missing – leaves the room on departure");
                string line = TerminalText.Esc(p.Name) + " – " + why;
                // Peers still checking show dimmed; every other state shows as an error.
                GUILayout.Label(p.State == PeerMap.Checking ? TerminalText.Mut(line) : TerminalText.Err(line), _small);
            }
            // Abflug angehalten: der Host bestätigt oder bricht ab
            if (hold == null) return;
            GUILayout.Space(6f);
            GUILayout.BeginVertical(_row);
            GUILayout.Label(TerminalText.Err(Loc.Tr("ABFLUG ANGEHALTEN", "DEPARTURE ON HOLD")), _head);
            var names = new List<string>();
            // Names come from the hold snapshot, not the live peer list, so they match what held
            // the departure.
            foreach (MapResolver.PeerInfo p in hold.Blocking) names.Add(TerminalText.Esc(p.Name));
            string who = string.Join(", ", names);
            GUILayout.Label(Loc.Tr($"Nicht alle haben Mod und Karte: {who}. Wer die Karte nicht hat, verlässt beim Aufbau den Raum; ohne Mod sieht man die rohe Insel.", $"Not everyone has the mod and the map: {who}. Anyone without the map leaves the room while it builds; without the mod they see the raw island."), _small);
            GUILayout.BeginHorizontal();
            // Only records the choice; Update calls ConfirmPending or CancelPending.
            if (GUILayout.Button(Loc.Tr("Trotzdem abfliegen", "Depart anyway"), _buttonActive)) _holdAction = 1;
            if (GUILayout.Button(Loc.Tr("Abbrechen", "Cancel"), _button)) _holdAction = 2;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        // Hinweis am Rand, wenn die Bordkarte zu ist und der Abflug wartet
        private void DrawHoldBanner()
        {
            // The banner is 560×56 px, centred at the top. On a 1920 px wide screen it starts at x
            // 680.
            var r = new Rect((Screen.width - 560f) * 0.5f, 16f, 560f, 56f);
            GUI.Box(r, GUIContent.none, _panel);
            GUI.Label(new Rect(r.x + 14f, r.y + 8f, r.width - 28f, r.height - 16f),
                TerminalText.Err(Loc.Tr("Abflug angehalten – nicht alle haben Mod und Karte. ", "Departure on hold – not everyone has the mod and the map. "))
                + Loc.Tr("Bordkarte am Check-in öffnen und bestätigen.", "Open the boarding pass at the check-in to confirm."), _small);
        }

        /// <summary>
        /// Edits the in-memory plan: per segment a custom name, biome, island level, fog, start and
        /// end, plus the ending type and the Save and Discard buttons. Every change sets
        /// _planDirty, and nothing is written until SavePlan.
        /// </summary>
        private void DrawPlan()
        {
            GUILayout.Space(8f);
            // With no plan, the panel shows either the load error or a reading notice.
            if (_plan == null)
            {
                GUILayout.Label(Loc.Tr("BIOM-PLAN", "BIOME PLAN"), _head);
                GUILayout.Label(_planError != null ? TerminalText.Err(Loc.Tr("Karte lässt sich nicht lesen: ", "Can’t read the map: ") + TerminalText.Esc(_planError)) : Loc.Tr("Karte wird gelesen …", "Reading map …"), _small);
                return;
            }
            BaseSpec bs = _plan.Base;
            // End segment, dirty flag and error are read before the rows, so the Finale row, Save
            // button and error line follow the state at the start of this pass.
            int end = bs.EndSegment;
            bool dirty = _planDirty;
            string err = _planError;
            string planTitle = TerminalText.Esc(_plan.Title);
            GUILayout.Label(
                Loc.Tr("BIOM-PLAN  ", "BIOME PLAN  ") + TerminalText.Mut(Loc.Tr("„" + planTitle + "“", "“" + planTitle + "”")),
                _head);
            GUILayout.Label(Loc.Tr(
                "Je Segment: Biom · Insel (Original / ohne Streu / leer / nackt) · eigener Name (Kapitel-Titel im Spiel) · Start · Ende. Änderungen mit „Speichern“ in die Karte schreiben – sie gelten ab dem nächsten Abflug.",
                "Per segment: biome · island (Original / No scatter / Empty / Bare) · custom name (chapter title in the game) · start · end. “Save” writes the changes to the map – they apply from the next departure."), _small);

            // Nebel je Segment: wie im Spiel, an oder aus
            var fogLbl = new[]
            {
                (Loc.Tr("wie im Spiel", "Game default"), default(bool?)), (Loc.Tr("an", "On"), (bool?)true), (Loc.Tr("aus", "Off"), (bool?)false)
            };

            // The plan always has five segments, indexed 0 to 4, matching SlotChoices.
            for (int i = 0; i < 5; i++)
            {
                string sname = NativeStripper.SegmentName(i);
                GUILayout.Space(4f);
                // Eigener Name; ein leeres Feld entfernt ihn
                GUILayout.BeginHorizontal();
                TerminalText.Swatch(SegmentPlacer.ColorOf(i), 12f, 20f);
                GUILayout.Label("<b>" + BiomePlan.RowLabel(i, bs) + "</b>", _small, GUILayout.Width(80f));
                // TryGetValue leaves custom null when the segment has no name; the field then
                // starts empty.
                bs.SegmentNames.TryGetValue(sname, out string custom);
                string typed = GUILayout.TextField(custom ?? "", _field);
                if (typed != (custom ?? ""))
                {
                    // Blank or whitespace-only input removes the name instead of storing it.
                    if (string.IsNullOrWhiteSpace(typed)) bs.SegmentNames.Remove(sname);
                    else bs.SegmentNames[sname] = typed;
                    _planDirty = true;
                }
                GUILayout.EndHorizontal();
                // A segment with a single biome choice gets no biome row.
                if (SlotChoices[i].Length > 1)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(Loc.Tr("Biom", "Biome"), _small, GUILayout.Width(60f));
                    foreach (string biome in SlotChoices[i])
                    {
                        // Biome names are compared case-insensitively, so "shore" marks "Shore" as
                        // selected.
                        bool sel = string.Equals(BiomePlan.BiomeOfRow(bs, i, null), biome, StringComparison.OrdinalIgnoreCase);
                        if (GUILayout.Button(ScatterPresets.BiomeLabel(biome), sel ? _buttonSmallActive : _buttonSmall) && !sel)
                        {
                            BiomePlan.SetBiome(bs, i, biome);
                            _planDirty = true;
                        }
                    }
                    GUILayout.EndHorizontal();
                }
                string mode = BiomePlan.ModeOf(bs, i);
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.Tr("Insel", "Island"), _small, GUILayout.Width(60f));
                foreach (string m in StripLevels)
                {
                    // Clicking the current level does nothing; other levels are written under the
                    // segment's name.
                    if (GUILayout.Button(BiomePlan.ModeLabel(m), mode == m ? _buttonSmallActive : _buttonSmall) && mode != m)
                    {
                        bs.Segments[sname] = m;
                        _planDirty = true;
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.Tr("Nebel", "Fog"), _small, GUILayout.Width(60f));
                bs.Fog.TryGetValue(sname, out FogSpec fog);
                // Null both when the segment has no fog entry and when the entry leaves Enabled
                // unset; both mean "Game default".
                bool? fogCur = fog?.Enabled;
                foreach ((string lbl, bool? val) in fogLbl)
                {
                    if (GUILayout.Button(lbl, fogCur == val ? _buttonSmallActive : _buttonSmall) && fogCur != val)
                    {
                        // "Game default" clears only the switch. The entry itself is removed only
                        // when Size, MoveOnHeight and MoveOnForward are unset too, so other fog
                        // settings survive.
                        if (val == null)
                        {
                            if (fog != null) // wie im Spiel: Schalter leeren, leeren Eintrag entfernen
                            {
                                fog.Enabled = null;
                                if (!fog.Size.HasValue && !fog.MoveOnHeight.HasValue && !fog.MoveOnForward.HasValue)
                                    bs.Fog.Remove(sname);
                            }
                        }
                        else
                        {
                            // Creates the entry on first use and stores it in the dictionary
                            // before setting the switch.
                            if (fog == null) fog = bs.Fog[sname] = new FogSpec();
                            fog.Enabled = val;
                        }
                        _planDirty = true;
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.Tr("Rolle", "Role"), _small, GUILayout.Width(60f));
                // Exactly one segment is the start; clicking the current one does nothing.
                bool isStart = bs.StartSegment == i;
                if (GUILayout.Button("Start", isStart ? _buttonSmallActive : _buttonSmall) && !isStart)
                {
                    bs.StartSegment = i;
                    _planDirty = true;
                }
                // Segments 0 to 3 have an "End here" toggle. Clicking it on the current end
                // segment sets EndSegment back to -1, the game's own summit ending.
                if (i < 4)
                {
                    bool isEnd = bs.EndSegment == i;
                    if (GUILayout.Button(Loc.Tr("Ende hier", "End here"), isEnd ? _buttonSmallActive : _buttonSmall))
                    {
                        bs.EndSegment = isEnd ? -1 : i;
                        _planDirty = true;
                    }
                }
                else
                {
                    // Selected when no custom end is set; choosing it sets EndSegment to -1.
                    bool isNone = bs.EndSegment < 0;
                    if (GUILayout.Button(Loc.Tr("Ende am Gipfel (Original)", "End at the summit (original)"), isNone ? _buttonSmallActive : _buttonSmall) && !isNone)
                    {
                        bs.EndSegment = -1;
                        _planDirty = true;
                    }
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(6f);
            // The ending type only matters for a custom end, so the row is hidden when the game's
            // summit ending is kept.
            if (end >= 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Loc.Tr("Finale", "Ending"), _small, GUILayout.Width(60f));
                string endMode = EndingPlacer.Mode(_plan);
                foreach ((string label, string id) in new[] { (Loc.Tr("Helikopter (Leuchtfackel)", "Helicopter (flare)"), "helicopter"), (Loc.Tr("Nadir (warpt ins Void)", "Nadir (warps to the Void)"), "nadir") })
                {
                    if (GUILayout.Button(label, endMode == id ? _buttonSmallActive : _buttonSmall) && endMode != id)
                    {
                        bs.EndMode = id;
                        _planDirty = true;
                    }
                }
                GUILayout.EndHorizontal();
            }
            // One-based for display: EndSegment 2 is shown as "after segment 3".
            int cut = bs.EndSegment + 1;
            GUILayout.Label(bs.EndSegment >= 0
                ? (EndingPlacer.Mode(_plan) == "nadir"
                    ? Loc.Tr($"Ende nach Segment {cut}: das Anzünden des Lagerfeuers dort warpt alle in den Nadir – der Void des Spiels mit seinem eigenen Ausgang. Kein Segmentwechsel mehr, spätere Segmente werden nicht gebraucht.", $"Ends after segment {cut}: lighting the campfire there warps everyone into the Nadir – the game’s Void with its own exit. No further segment change; later segments aren’t needed.")
                    : Loc.Tr($"Ende nach Segment {cut}: am Lagerfeuer dort zählt eine gezündete Leuchtfackel als Gipfel – Helikopter, Seil, Sieg. Kein Segmentwechsel mehr, spätere Segmente werden nicht gebraucht (z. B. „nackt“).", $"Ends after segment {cut}: a lit flare at the campfire there counts as the summit – helicopter, rope, victory. No further segment change; later segments aren’t needed (e.g. set them to “Bare”)."))
                : Loc.Tr("Ende wie im Spiel: Leuchtfackel oben am Gipfel (" + BiomePlan.FinalBiome(bs) + ").", "Ending as in the game: flare at the summit (" + BiomePlan.FinalBiome(bs) + ")."), _small);

            GUILayout.BeginHorizontal();
            // A clean plan shows "Saved" for 3 s after saving, then "Save" again.
            bool recentlySaved = !dirty && Time.unscaledTime < _savedUntil;
            if (GUILayout.Button(dirty ? Loc.Tr("Speichern", "Save") : (recentlySaved ? Loc.Tr("Gespeichert", "Saved") : Loc.Tr("Speichern", "Save")), dirty ? _buttonActive : _button)) SavePlan();
            // Discard reloads the plan from disk, dropping every unsaved edit.
            if (dirty && GUILayout.Button(Loc.Tr("Verwerfen", "Discard"), _button)) LoadPlan(_planId);
            GUILayout.EndHorizontal();
            if (err != null) GUILayout.Label(TerminalText.Err(TerminalText.Esc(err)), _small);
        }

        private void Styles()
        {
            // Styles are built once, on the first draw.
            if (_panel != null && _panelTex != null) return;
            // Pal: the editor palette (EditorUi.Pal, a static class), named by the alias at the top
            // HideAndDontSave keeps the 1×1 textures from being unloaded with scene changes.
            Texture2D Solid(Color c) { var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; t.SetPixel(0, 0, c); t.Apply(); return t; }
            // Here faint is the regular text colour and active is the accent ink.
            Color faint = Pal.Text, active = Pal.AccentInk;
            _panelTex = Solid(new Color(Pal.Bg.r, Pal.Bg.g, Pal.Bg.b, 0.97f));
            Texture2D btn = Solid(Pal.Bg3), btnH = Solid(Pal.Hover), btnA = Solid(Pal.Accent), 
                      row = Solid(Pal.Bg2), inset = Solid(Pal.Inset);
            _panel = new GUIStyle(GUI.skin.box) { normal = { background = _panelTex }, padding = new RectOffset(14, 14, 12, 12) };
            _head = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold, richText = true, normal = { textColor = faint } };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = true, wordWrap = true, normal = { textColor = Color.Lerp(Pal.Muted, Pal.Text, 0.45f) } };
            _button = new GUIStyle(GUI.skin.button) { fontSize = 13, richText = true, normal = { background = btn, textColor = faint }, hover = { background = btnH, textColor = Pal.AccentHover }, active = { background = btnA, textColor = active }, padding = new RectOffset(8, 8, 7, 7) };
            // Selected styles keep the accent background on hover, so a chosen button does not
            // change when the pointer passes over it.
            _buttonActive = new GUIStyle(_button) { normal = { background = btnA, textColor = active }, hover = { background = btnA, textColor = active } };
            _buttonSmall = new GUIStyle(_button) { fontSize = 11, padding = new RectOffset(6, 6, 4, 4) };
            _buttonSmallActive = new GUIStyle(_buttonActive) { fontSize = 11, padding = new RectOffset(6, 6, 4, 4) };
            _row = new GUIStyle(_button) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { background = row, textColor = faint }, hover = { background = btnH, textColor = faint }, padding = new RectOffset(10, 8, 6, 6) };
            _rowActive = new GUIStyle(_row) { normal = { background = btnA, textColor = active }, hover = { background = btnA, textColor = active } };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 12, wordWrap = true, normal = { background = inset, textColor = faint }, hover = { background = inset, textColor = faint }, focused = { background = inset, textColor = faint }, padding = new RectOffset(6, 6, 4, 4) };
        }
    }
}
