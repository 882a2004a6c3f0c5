/*
 * Runs a room-wide text chat over Photon without a separate server. Lines go out as a custom
 * event, and incoming events are filtered, rate-limited and stored as rich-text entries. Each
 * frame, Update decides whether the chat should show, handles the open key and typing, and redraws
 * a bottom-left TMP overlay that is built the first time it is needed. While the player types, the
 * Harmony patches at the end read the static Typing and SwallowPause flags to mute character
 * input, hotbar keys and the pause key. Chat history and per-sender receive counters belong to the
 * current room and are reset when the room name changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    // Text-Chat im Forge-Raum ohne eigenen Server: ein Photon-Event (Code 174)
    // über den ohnehin verbundenen Raum. Ohne aktive ForgeSession wird weder
    // angezeigt noch empfangen.
    internal sealed class ForgeChat : MonoBehaviour
    {
        /// <summary>
        /// Custom event code used for both raising and receiving; events with any other code are
        /// ignored in OnEvent.
        /// </summary>
        internal const byte EventCode = 174;
        /// <summary>
        /// Upper bound in UTF-16 chars for the input buffer, outgoing lines and cleaned incoming
        /// text.
        /// </summary>
        internal const int MaxLength = 200;
        /// <summary>
        /// Outgoing sends are limited by a sliding window: at most RateCount timestamps may sit in
        /// _mySends within RateSeconds.
        /// </summary>
        private const int RateCount = 5;      // Nachrichten …
        private const float RateSeconds = 5f; // … in dieser Spanne
        /// <summary>
        /// Oldest entries are dropped beyond this many, so history stays bounded however many
        /// messages arrive.
        /// </summary>
        private const int HistoryCap = 64;
        /// <summary>
        /// Number of reusable chip/text row pairs built in Ensure, and the most lines Draw can show
        /// at once.
        /// </summary>
        private const int Rows = 8;
        private const float PanelWidth = 470f;
        private const float RowHeight = 25f;
        private const float Padding = 10f;
        /// <summary>
        /// Seconds a line takes to go from full alpha to invisible once its linger time
        /// (FadeSeconds) has passed.
        /// </summary>
        private const float FadeDuration = 1.4f;
        private const float TextPadX = 6f;
        private const float TextPadY = 1f;
        private const float RowGap = 2f;
        /// <summary>
        /// Chips at or below this width size to their text; wider lines are wrapped at this width
        /// and grow taller (see Measure).
        /// </summary>
        private const float ChipMaxWidth = 450f;

        /// <summary>
        /// Config entries bound in Boot; Wanted treats a null _enabled as disabled, so nothing
        /// shows before Boot has run.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<KeyCode> _openKey;
        private static ConfigEntry<float> _fadeSeconds;

        /// <summary>
        /// Component created in Boot on the host object.
        /// </summary>
        internal static ForgeChat Instance;

        // ---------------------------------------------------------------
        // Öffentlich benötigter Zustand. Die Patches lesen ihn jedes Frame.
        // ---------------------------------------------------------------
        internal static bool Typing { get; private set; }

        // Das ESC zum Schließen soll in den nächsten Frames nicht noch das
        // Pause-Menü öffnen.
        private static int _swallowPauseUntil;
        /// <summary>
        /// True while typing and for two more frames after ESC closes the input, so that same ESC
        /// press cannot reach the pause menu through ChatPausePatch.
        /// </summary>
        internal static bool SwallowPause => Typing || Time.frameCount <= _swallowPauseUntil;

        /// <summary>
        /// Binds the three chat config entries (FadeSeconds limited to 3–60) and attaches the
        /// component to the boot host object.
        /// </summary>
        [PmfBoot(110)]
        internal static void Boot(BootContext ctx)
        {
            _enabled = ctx.Config.Bind("Chat", "Enabled", true,
                "Text-Chat in Räumen des Mods (Photon, kein eigener Server).");
            _openKey = ctx.Config.Bind("Chat", "OpenKey", KeyCode.Return,
                "Taste zum Öffnen des Chats (Enter sendet, Esc schließt).");
            _fadeSeconds = ctx.Config.Bind("Chat", "FadeSeconds", 12f,
                new ConfigDescription("Sekunden, bis eine Zeile ausblendet.",
                    new AcceptableValueRange<float>(3f, 60f)));
            Instance = ctx.Host.AddComponent<ForgeChat>();
        }

        /// <summary>
        /// Subscribes to all Photon events for the component's lifetime; OnEvent filters by code.
        /// </summary>
        private void Start()
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        private void OnDestroy()
        {
            // Unsubscribing may fail if the networking client is already gone at shutdown, so
            // errors are swallowed.
            try { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; } catch { }
        }

        /// <summary>
        /// Single visibility rule, shared with the Active test property: the chat must be enabled,
        /// we must be in a room with an active ForgeSession, the editor, loading screen and
        /// workshop panel must not be showing, and a local character must exist.
        /// </summary>
        private static bool Wanted()
        {
            // A null entry means Boot has not run yet.
            if (_enabled == null || !_enabled.Value) return false;
            if (!PhotonNetwork.InRoom || !ForgeSession.Active) return false;
            if (Editor.EditorMode.Active || LoadingScreenHandler.loading
                || Airport.WorkshopPanel.IsOpen)
                return false;
            return Character.localCharacter != null;
        }

        private void Update()
        {
            // Visibility is decided first, but the room-change check below runs either way, so
            // history is cleared even while the chat is hidden.
            bool wanted = Wanted();

            // Raumwechsel: Verlauf und Zähler gehören zum Raum.
            string room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom?.Name : null;
            // A null room (not in a room) also counts as a change, so leaving a room clears
            // history. Outgoing rate timestamps are not reset here.
            if (room != _lastRoom)
            {
                _lastRoom = room;
                _entries.Clear();
                _received.Clear();
                _hintShown = false;
            }

            // Hidden: typing is cancelled so the input locks release, and the canvas is disabled.
            if (!wanted)
            {
                if (Typing) StopTyping();
                if (_canvas != null && _canvas.enabled) _canvas.enabled = false;
                _wasVisible = false;
                return;
            }

            // Builds the UI on first visible frame; later calls return immediately.
            Ensure();
            _canvas.enabled = true;

            // The key hint is shown once per room, on the frame the chat becomes visible, and only
            // if someone else is in the room.
            if (!_wasVisible && !_hintShown && PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.PlayerCount > 1)
            {
                _hintShown = true;
                Local(Loc.Tr("Chat: " + KeyName() + " drücken", "Chat: press " + KeyName()));
            }
            _wasVisible = true;

            // The open key is checked only when not already typing. When typing, ReadTyping takes
            // all keys, including Enter to send.
            if (!Typing)
            {
                // Nicht öffnen, solange ein NPC-Dialog offen ist.
                if (!Npc.NpcDialogUi.IsOpen
                    && (Input.GetKeyDown(_openKey.Value)
                        || (_openKey.Value == KeyCode.Return && Input.GetKeyDown(KeyCode.KeypadEnter))))
                    StartTyping();
            }
            else
            {
                // In the frame typing starts, this branch is not reached, so the opening Enter
                // press is not read as a submit.
                ReadTyping();
            }

            Draw();
        }

        /// <summary>
        /// Shows "Enter" for the Return key, otherwise the KeyCode's enum name.
        /// </summary>
        private static string KeyName() => _openKey.Value == KeyCode.Return ? "Enter" : _openKey.Value.ToString();

        // ---------------------------------------------------------------
        // Eingabe
        // ---------------------------------------------------------------
        private void StartTyping()
        {
            // Typing is static, so the Harmony patches see it in the same frame.
            Typing = true;
            // ReadTyping ignores input in this frame, which also covers ComposeForTest opening the
            // input from outside Update.
            _typingSince = Time.frameCount; // diesen Frame auslassen
            _composing.Clear();
            _inputDirty = true;
            // IME composition is turned on for the input and restored to Auto in StopTyping.
            Input.imeCompositionMode = IMECompositionMode.On;
        }

        private void StopTyping()
        {
            Typing = false;
            _composing.Clear();
            _inputDirty = true;
            Input.imeCompositionMode = IMECompositionMode.Auto;
        }

        /// <summary>
        /// Reads Input.inputString one char at a time: Enter/Return submits and stops reading,
        /// backspace deletes, and printable chars are appended up to MaxLength.
        /// </summary>
        private void ReadTyping()
        {
            // ESC schließt, ohne zu senden, und schluckt das Pause-Menü.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Covers the current frame and the next two; see SwallowPause.
                _swallowPauseUntil = Time.frameCount + 2;
                StopTyping();
                return;
            }
            // Skips the frame typing began so the key that opened the chat is not typed.
            if (Time.frameCount == _typingSince) return;

            string typed = Input.inputString;
            foreach (char c in typed)
            {
                _inputDirty = true;
                // The rest of inputString after a newline is discarded because Submit closes the
                // input.
                if (c == '\n' || c == '\r') { Submit(); return; }
                // Backspace (char 8) removes a whole surrogate pair: with "a" followed by an emoji
                // (high+low), it first removes the low half, sees a high surrogate at the end, and
                // removes that too, leaving "a".
                if (c == 8)
                {
                    if (_composing.Length == 0) continue;
                    _composing.Length--;
                    if (_composing.Length > 0 && char.IsHighSurrogate(_composing[_composing.Length - 1]))
                        _composing.Length--;
                }
                else if (c >= ' ' && c != 127 && _composing.Length < MaxLength)
                {
                    _composing.Append(c);
                }
            }
        }

        /// <summary>
        /// Trims and closes the input before sending. An empty line yields "" and a success yields
        /// null, so only rule warnings show as local lines.
        /// </summary>
        private void Submit()
        {
            string text = _composing.ToString().Trim();
            StopTyping();
            string warning = Send(text);
            if (!string.IsNullOrEmpty(warning)) Local(warning);
        }

        // Test-Zugang: Senden ohne Eingabefeld.
        internal string SendForTest(string line) => Send(line?.Trim() ?? "");

        // Für Anzeige-Tests: Text an den Tasten vorbei in den Eingabepuffer
        // legen, damit InputShown() zeigen kann, was das Textfeld bekommt.
        internal void ComposeForTest(string text)
        {
            // A null text closes the input; otherwise typing is opened and the buffer replaced,
            // using the same char filter and length limit as ReadTyping.
            if (text == null) { if (Typing) StopTyping(); return; }
            if (!Typing) StartTyping();
            _composing.Clear();
            string s = text;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= ' ' && c != 127 && _composing.Length < MaxLength) _composing.Append(c);
            }
            _inputDirty = true;
        }

        // Was das Eingabefeld gerade zeigt (Test-Zugang).
        internal string InputShown()
        {
            // Returns null when not typing or before the UI exists.
            return Typing && _inputText != null ? _inputText.text : null;
        }

        // Nachricht mit Vorschlags-Markierung.
        internal string SendSuggestion(string line) => Send(line?.Trim() ?? "", SuggestTag);
        /// <summary>
        /// Third payload element; receivers forward such lines to the workshop panel's ChatNotice.
        /// </summary>
        private const string SuggestTag = "suggest";

        // Aktiv nach derselben Regel wie die Anzeige (Test-Zugang).
        internal bool Active => Wanted();

        // Sichtbare Zeilen, ältere zuerst (Test-Zugang).
        internal string[] Lines(int count)
        {
            // Takes the last count entries in their stored order (oldest first) and returns their
            // rich text, including colour and noparse tags.
            return _entries.Skip(Math.Max(0, _entries.Count - count)).Select(e => e.Text).ToArray();
        }

        // Zustand der TMP-Anzeige zum Einordnen, warum Zeilen unsichtbar sind.
        internal string Diag()
        {
            // Reports on the first row only; before Ensure has run there are no rows.
            if (_rows.Count == 0) return "keine Anzeige gebaut";
            var (chip, text) = _rows[0];
            var mat = text.fontSharedMaterial;
            return $"canvas={_canvas != null && _canvas.enabled} chip={chip.gameObject.activeInHierarchy} " +
                $"font={(text.font != null ? text.font.name : "null")} " +
                $"shader={(mat != null && mat.shader != null ? mat.shader.name + (mat.shader.isSupported ? "" : " (nicht unterstützt)") : "null")} " +
                $"chars={text.textInfo?.characterCount} rect={text.rectTransform.rect.size} " +
                $"color={text.color} alpha={text.alpha} size={text.fontSize} " +
                $"text='{text.text}'";
        }

        // Gibt einen Hinweistext zurück, wenn das Senden aus Regelgründen abbricht.
        private string Send(string line, string tag = null)
        {
            if (line.Length == 0) return "";
            // When sending to all, ReceiverGroup.All also delivers the event back to the sender,
            // so the local player's own line appears through OnEvent.
            if (!PhotonNetwork.InRoom) return Loc.Tr("Nicht in einem Raum.", "Not in a room.");

            bool toTeam = false;
            // "/t hello" and "/team hello" both become team messages. IndexOf(' ') finds the space
            // after the prefix, so "/t  hi" becomes "hi" after Trim.
            if (line.StartsWith("/t ", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("/team ", StringComparison.OrdinalIgnoreCase))
            {
                line = line.Substring(line.IndexOf(' ') + 1).Trim();
                toTeam = true;
                if (line.Length == 0) return "";
            }

            // Drops timestamps older than RateSeconds from the front. With sends at t=0,1,2,3,4, a
            // send at t=4.5 is refused (5 in window), and at t=5.1 the t=0 stamp expires and the
            // send goes through.
            while (_mySends.Count > 0 && Time.unscaledTime - _mySends.Peek() > RateSeconds)
                _mySends.Dequeue();
            if (_mySends.Count >= RateCount)
                return Loc.Tr("Langsamer – höchstens 5 Nachrichten in 5 Sekunden.",
                              "Slow down – at most 5 messages in 5 seconds.");
            // The slot is used before the team check, so a refused /t still counts toward the
            // limit.
            _mySends.Enqueue(Time.unscaledTime);

            // Stays -1 for room-wide messages; receivers use a value ≥ 0 to add the [Team] prefix.
            int myTeam = -1;
            var opts = new RaiseEventOptions { Receivers = ReceiverGroup.All };
            if (toTeam)
            {
                myTeam = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
                if (!Build.ForgeTeamPlay.MapTeams || myTeam < 0)
                    return Loc.Tr("Kein Teamspiel – /t geht nur mit Teams.", "No team game – /t only works with teams.");
                // Targets every player whose team matches, including the sender, so the sender
                // also sees their own team line.
                var team = PhotonNetwork.PlayerList
                    .Where(p => TeamRules.TeamOf(p) == myTeam).Select(p => p.ActorNumber).ToArray();
                opts = new RaiseEventOptions { TargetActors = team };
            }

            // Truncation happens after the prefix is stripped, so the limit applies to the message
            // body.
            if (line.Length > MaxLength) line = line.Substring(0, MaxLength);
            // Payload layout read by OnEvent: [0] text, [1] team (-1 for all), optional [2] tag.
            object[] payload = tag == null ? new object[] { line, myTeam }
                                           : new object[] { line, myTeam, tag };
            PhotonNetwork.RaiseEvent(EventCode, payload, opts, SendOptions.SendReliable);
            return null;
        }

        // ---------------------------------------------------------------
        // Empfang
        // ---------------------------------------------------------------
        private void OnEvent(EventData ev)
        {
            // Only chat events; the whole body is guarded so a malformed payload only logs a
            // warning.
            if (ev.Code != EventCode) return;
            try
            {
                // Events arriving without an active ForgeSession are dropped, not queued.
                if (!ForgeSession.Active) return;
                var d = ev.CustomData as object[];
                string text = d != null && d.Length > 0 ? d[0] as string : null;
                // A missing or non-int team element counts as -1 (room-wide).
                int teamOnly = d != null && d.Length > 1 && d[1] is int t ? t : -1;
                if (string.IsNullOrWhiteSpace(text)) return;

                // Per-sender window keyed by actor number, allowing 7 messages per 5 seconds.
                // Extra messages are dropped silently.
                if (!_received.TryGetValue(ev.Sender, out var mine))
                    _received[ev.Sender] = mine = new Queue<float>();
                while (mine.Count > 0 && Time.unscaledTime - mine.Peek() > RateSeconds) mine.Dequeue();
                if (mine.Count >= RateCount + 2) return; // großzügiger als beim Senden
                mine.Enqueue(Time.unscaledTime);

                // Cleaning can leave an empty string (for example all control chars), which is
                // then ignored.
                text = Clean(text, MaxLength);
                if (text.Length == 0) return;

                // Unknown senders show as "?" and get the non-local colour.
                var player = PhotonNetwork.CurrentRoom?.GetPlayer(ev.Sender);
                string who = Clean(player?.NickName ?? "?", 32);
                bool local = player != null && player.IsLocal;
                int team = player != null ? TeamRules.TeamOf(player) : -1;
                // Name colour: team colour in team play, else gold for the local player and light
                // blue for others.
                Color c = Build.ForgeTeamPlay.MapTeams && team >= 0
                    ? Teams.TeamUi.TeamColor(team)
                    : local ? new Color(1f, 0.82f, 0.38f) : new Color(0.55f, 0.8f, 1f);

                string prefix = teamOnly >= 0
                    ? "<color=#" + ColorUtility.ToHtmlStringRGB(Teams.TeamUi.TeamColor(teamOnly)) + ">" + Loc.Tr("[Team]", "[Team]") + "</color> "
                    : "";
                // Name and text are each wrapped in noparse, and Clean has already broken any
                // closing noparse tag, so sender text cannot inject TMP markup.
                Add(prefix
                    + "<color=#" + ColorUtility.ToHtmlStringRGB(c) + "><noparse>" + who + "</noparse></color>  "
                    + "<color=#F5F7FA><noparse>" + text + "</noparse></color>");
                Plugin.Log.LogInfo($"[Forge/Chat] {who}{(teamOnly >= 0 ? " (Team)" : "")}: {text}");

                // Suggestion lines reach ChatNotice only from other players and only while the
                // workshop panel is open. The line is still added to history even though the chat
                // itself is hidden then.
                if (d != null && d.Length > 2 && d[2] is string tag2 && tag2 == SuggestTag && !local
                    && Airport.WorkshopPanel.IsOpen)
                    Airport.WorkshopPanel.Instance.ChatNotice(who, text);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Chat] Nachricht verarbeiten: {e.Message}"); }
        }

        /// <summary>
        /// Removes control chars (&lt; 32 and DEL) and stops once max chars are kept, then breaks
        /// noparse closers and trims.
        /// </summary>
        private static string Clean(string s, int max)
        {
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (char c in s)
            {
                if (c < ' ' || c == 127) continue; // keine Zeilenumbrüche, keine Steuerzeichen
                sb.Append(c);
                if (sb.Length >= max) break;
            }
            return BreakNoparse(sb.ToString()).Trim();
        }

        /// <summary>
        /// System lines are greyed, cleaned to 300 chars and quoted like chat text.
        /// </summary>
        private void Local(string text) => Add("<color=#B8C2D1><noparse>" + Clean(text, 300) + "</noparse></color>");

        /// <summary>
        /// Appends one entry and removes from the front until at most HistoryCap remain.
        /// </summary>
        private void Add(string rich)
        { _entries.Add(new Entry { Text = rich }); while (_entries.Count > HistoryCap) _entries.RemoveAt(0); }

        // ---------------------------------------------------------------
        // Anzeige: TMP-Canvas unten links
        // ---------------------------------------------------------------
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Input buffer; only ReadTyping and ComposeForTest append to it.
        /// </summary>
        private readonly StringBuilder _composing = new StringBuilder();
        /// <summary>
        /// Timestamps (unscaled) of this client's accepted sends.
        /// </summary>
        private readonly Queue<float> _mySends = new Queue<float>();            // eigene Sends
        /// <summary>
        /// Per-sender receive windows, cleared on room change.
        /// </summary>
        private readonly Dictionary<int, Queue<float>> _received = new Dictionary<int, Queue<float>>();
        /// <summary>
        /// Frame number in which typing began; see ReadTyping.
        /// </summary>
        private int _typingSince;
        /// <summary>
        /// _inputDirty asks Draw to rebuild the input line and recompute its scroll start.
        /// _inputCaret is the caret state last drawn.
        /// </summary>
        private bool _inputDirty = true, _inputCaret;
        /// <summary>
        /// First char of the buffer shown in the input strip, cached between redraws.
        /// </summary>
        private int _inputStart;

        private string _lastRoom;
        /// <summary>
        /// _wasVisible tracks the previous frame's visibility for the once-per-room hint.
        /// </summary>
        private bool _wasVisible, _hintShown;
        private Canvas _canvas;
        private RectTransform _panel;
        private Image _panelBg, _inputBg;
        private TextMeshProUGUI _inputText, _hintText;
        /// <summary>
        /// Fixed pool of Rows chip/text pairs filled newest-first by Draw.
        /// </summary>
        private readonly List<(Image chip, TextMeshProUGUI text)> _rows = new List<(Image, TextMeshProUGUI)>();

        // Spielschrift (Pangolin) mit Ersatzschriften für fehlende Glyphen;
        // sonst die Schrift des Interaktionshinweises, sonst die TMP-Vorgabe.
        private static TMP_FontAsset GameFont()
        {
            try
            {
                var assets = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                var pangolin = assets.FirstOrDefault(
                    a => a != null && a.name.IndexOf("pangolin", StringComparison.OrdinalIgnoreCase) >= 0);
                if (pangolin != null) { AddFallbacks(pangolin, assets); return pangolin; }
                if (GUIManager.instance != null && GUIManager.instance.interactPromptText != null
                    && GUIManager.instance.interactPromptText.font != null)
                {
                    return GUIManager.instance.interactPromptText.font;
                }
            }
            catch { }
            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Adds loaded font assets whose names match the listed patterns to the chosen font's
        /// fallback table. This changes the shared asset in place, and the Contains check prevents
        /// duplicates.
        /// </summary>
        private static void AddFallbacks(TMP_FontAsset font, TMP_FontAsset[] all)
        {
            try
            {
                if (font.fallbackFontAssetTable == null)
                    font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                foreach (var candidate in all)
                {
                    if (candidate == null || candidate == font) continue;
                    string n = candidate.name.ToLowerInvariant();
                    if (!(n.Contains("notosans") || n.Contains("korean")
                          || n.Contains("liberationsans sdf - fallback"))) continue;
                    if (!font.fallbackFontAssetTable.Contains(candidate))
                        font.fallbackFontAssetTable.Add(candidate);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Chat] Ersatzschriften: {e.Message}"); }
        }

        /// <summary>
        /// Builds the overlay once. DontDestroyOnLoad keeps it across scene loads, so it is never
        /// rebuilt after the first call.
        /// </summary>
        private void Ensure()
        {
            if (_canvas != null) return;
            var go = new GameObject("PeakWorkshop_Chat");
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 90;
            var scaler = go.AddComponent<CanvasScaler>();
            // Scales against 1920×1080, weighting width and height equally, so sizes below are in
            // reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            var font = GameFont();

            _panel = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
            _panel.SetParent(go.transform, false);
            _panel.anchorMin = _panel.anchorMax = _panel.pivot = new Vector2(0, 0);
            // Panel is 470 wide and 25*8+54 = 254 tall, anchored at its bottom-left 28 px in and
            // 150 px up.
            _panel.sizeDelta = new Vector2(PanelWidth, RowHeight * Rows + 54f);
            _panel.anchoredPosition = new Vector2(28, 150);
            _panelBg = _panel.gameObject.AddComponent<Image>();
            _panelBg.raycastTarget = false;

            // Rows are only created here; their size and position are set by Draw per entry.
            for (int i = 0; i < Rows; i++)
            {
                var chip = Make<Image>("Chip" + i, _panel);
                chip.raycastTarget = false;
                chip.color = new Color(0f, 0f, 0f, 0.55f);
                var text = Make<TextMeshProUGUI>("Row" + i, chip.rectTransform);
                Setup(text, font, 15);
                // Wrapping is turned on after Setup, which disables it, so long lines wrap inside
                // their chip.
                text.enableWordWrapping = true;
                // Text bleibt beim Chip, der mitwächst (Messung in Draw).
                Stretch(text.rectTransform, TextPadX, TextPadY);
                _rows.Add((chip, text));
            }

            _inputBg = Make<Image>("Input", _panel);
            _inputBg.raycastTarget = false;
            _inputBg.color = new Color(0f, 0f, 0f, 0.6f);
            var inputRt = _inputBg.rectTransform;
            // Input strip spans the panel width minus padding, from y=10 to y=36 at the bottom.
            inputRt.anchorMin = new Vector2(0, 0); inputRt.anchorMax = new Vector2(1, 0);
            inputRt.pivot = new Vector2(0.5f, 0);
            inputRt.offsetMin = new Vector2(Padding, Padding);
            inputRt.offsetMax = new Vector2(-Padding, 36);
            _inputText = Make<TextMeshProUGUI>("InputText", inputRt);
            _inputDirty = true;
            Setup(_inputText, font, 15);
            Stretch(_inputText.rectTransform, 8, 2);

            _hintText = Make<TextMeshProUGUI>("Hint", _panel);
            Setup(_hintText, font, 12);
            _hintText.alignment = TextAlignmentOptions.TopRight;
            var hintRt = _hintText.rectTransform;
            // Hint sits in an 18 px band near the top edge, right-aligned.
            hintRt.anchorMin = new Vector2(0, 1); hintRt.anchorMax = new Vector2(1, 1);
            hintRt.pivot = new Vector2(1, 1);
            hintRt.offsetMin = new Vector2(Padding, -26); hintRt.offsetMax = new Vector2(-Padding, -8);
            _hintText.color = new Color(0.72f, 0.76f, 0.82f);

        }

        /// <summary>
        /// Creates a child with a RectTransform (required for UI) without keeping world position,
        /// then adds T.
        /// </summary>
        private static T Make<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Shared text defaults: rich text on, no wrapping, overflow allowed, left and vertically
        /// centred, no raycasts.
        /// </summary>
        private static void Setup(TextMeshProUGUI t, TMP_FontAsset font, float size)
        {
            if (font != null) t.font = font;
            t.fontSize = size;
            t.richText = true;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.raycastTarget = false;
            t.color = Color.white;
        }

        /// <summary>
        /// Fills the parent rect, inset by padX/padY on each side.
        /// </summary>
        private static void Stretch(RectTransform r, float padX, float padY)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(padX, padY);
            r.offsetMax = new Vector2(-padX, -padY);
        }

        /// <summary>
        /// Per-frame redraw: shows panel, input and hint only while typing, then stacks history
        /// rows upward from just above the input strip.
        /// </summary>
        private void Draw()
        {
            float now = Time.unscaledTime;
            float linger = _fadeSeconds.Value;
            _panelBg.color = Typing ? new Color(0.05f, 0.06f, 0.08f, 0.85f) : Color.clear;
            _inputBg.gameObject.SetActive(Typing);
            _hintText.gameObject.SetActive(Typing);
            if (Typing)
            {
                // Caret toggles every 0.53 s: it is on when floor(now/0.53) is even.
                bool caret = ((int)(now / 0.53f)) % 2 == 0;
                if (_inputDirty || caret != _inputCaret)
                {
                    // The scroll start is recomputed only when the text changed, not on caret
                    // blinks.
                    bool changed = _inputDirty; _inputDirty = false; _inputCaret = caret;
                    _inputText.text = InputLine(caret, changed);
                }
                _hintText.text = Loc.Tr("ENTER senden · ESC schließen · /t Team",
                    "ENTER send · ESC close · /t team");
            }

            // Unten beginnen, nach oben – die neueste Zeile steht der
            // Eingabezeile am nächsten.
            float top = 44f;
            // Rows stop once their stacked height would exceed 200, but the newest row is always
            // placed.
            float limit = 200f;
            float rise = 0f;
            int rows = 0;
            // Walks entries newest to oldest. rows is incremented only after a row is placed, so
            // after the loop it equals the number of rows in use.
            for (int i = _entries.Count - 1; i >= 0 && rows < Rows; rows++, i--)
            {
                var e = _entries[i];
                bool sticky = Typing || e.Seen < 0; // Eingabe offen / noch nie gesehen
                // Example with FadeSeconds 12, seen at 100: at 112.7 alpha is 1 − 0.7/1.4 = 0.5,
                // and at 113.4 it is 0.
                float a = sticky ? 1f : 1f - Mathf.Clamp01((now - e.Seen - linger) / FadeDuration);
                // Older entries were seen no later, so they are faded too and the walk stops.
                if (a <= 0f) break;
                var (chip, text) = _rows[rows];
                if (e.Width < 0) Measure(e, text);
                if (rows > 0 && rise + e.Height > limit) break;
                // The fade clock starts on first display, so lines that arrive while the chat is
                // hidden start fading only once shown.
                if (e.Seen < 0) e.Seen = now; // zählt ab jetzt
                chip.gameObject.SetActive(true);
                text.text = e.Text;
                var rt = chip.rectTransform;
                rt.pivot = new Vector2(0, 0);
                rt.anchorMin = rt.anchorMax = new Vector2(0, 0);
                rt.sizeDelta = new Vector2(e.Width, e.Height);
                // Chips sit at x=10, starting at y=44 above the input strip, each RowGap above the
                // previous one.
                rt.anchoredPosition = new Vector2(Padding, top + rise); // Ursprung unten links
                rise += e.Height + RowGap;
                chip.color = new Color(0f, 0f, 0f, 0.55f * a);
                text.alpha = a;
            }
            // Unused pool rows are hidden.
            for (int i = rows; i < _rows.Count; i++) _rows[i].chip.gameObject.SetActive(false);
        }

        // Kurze Zeilen bekommen einen Chip nach Textbreite, lange werden auf
        // ChipMaxWidth umgebrochen und wachsen in die Höhe.
        private static void Measure(Entry e, TextMeshProUGUI text)
        {
            // Result is cached in the entry (Width becomes ≥ 0), so each entry is measured once
            // with the row text's settings.
            float minHeight = 23f;
            // Adds 6 px padding on each side plus 2. A 300 px line gives a 314 px chip of height
            // 23.
            float width = text.GetPreferredValues(e.Text).x + TextPadX * 2 + 2;
            if (width <= ChipMaxWidth)
            { e.Width = width; e.Height = minHeight; return; }
            e.Width = ChipMaxWidth;
            // 438 is the 450 chip width minus the 12 px horizontal text padding. The height is
            // rounded up and padded, but never below 23.
            var bounds = text.GetPreferredValues(e.Text, 438f, 1000f);
            e.Height = Mathf.Max(minHeight, Mathf.Ceil(bounds.y) + TextPadY * 2 + 4);
        }

        // Das Textfeld ist ein fester Streifen – passt der Text nicht hinein,
        // wird er vorn gekürzt, damit das Ende mit dem Cursor sichtbar bleibt.
        private string InputLine(bool caret, bool recalcStart)
        {
            string s = _composing.ToString(), cursor = caret ? "|" : " ";
            if (recalcStart)
            {
                _inputStart = 0;
                float max = _inputText.rectTransform.rect.width;
                // Measured with a visible caret so the result does not change as the caret blinks.
                if (max > 1f && s.Length > 0 && _inputText.GetPreferredValues("> " + Quote(s) + "|").x > max)
                {
                    // Binary search for the smallest start index whose suffix with "> …" and caret
                    // fits. Widths shrink as the start moves right, so the first fitting index is
                    // found in O(log n) measurements.
                    int lo = 1, hi = s.Length;
                    while (lo < hi)
                    {
                        int mid = (lo + hi) / 2;
                        if (_inputText.GetPreferredValues("> …" + Quote(s.Substring(mid)) + "|").x <= max) hi = mid;
                        else lo = mid + 1;
                    }
                    _inputStart = lo;
                    // Moves past a low surrogate so a surrogate pair is never cut in half at the
                    // left edge.
                    if (_inputStart < s.Length && char.IsLowSurrogate(s[_inputStart])) _inputStart++;
                }
            }
            // Clamped because the buffer may have shrunk since _inputStart was computed.
            int start = Mathf.Clamp(_inputStart, 0, s.Length);
            return (start > 0 ? "> …" : "> ") + Quote(s.Substring(start)) + cursor;
        }

        // Zeile zitieren, damit eine Klammer der Eingabe keine Auszeichnung wird.
        private static string Quote(string s) => "<noparse>" + BreakNoparse(s) + "</noparse>";

        // A closing noparse tag in any letter case is broken, so text cannot end the wrapper.
        private static string BreakNoparse(string s) => System.Text.RegularExpressions.Regex.Replace(s, "</noparse>", "</ noparse>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public ForgeChat() { }
        private sealed class Entry
        {
            internal string Text;
            /// <summary>
            /// Seen and Width at -1 mean the entry has not been displayed or measured yet.
            /// </summary>
            internal float Height, Seen = -1f, Width = -1f; // Messungen und erster Anzeigezeitpunkt
        }
    }

    [PmfPatch("chat")]
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    internal static class ChatInputLockPatch
    {
        /// <summary>
        /// Runs after CharacterInput.Sample. While typing, it resets the sampled input and clears
        /// the ping flag so keys typed into the chat do not move or act.
        /// </summary>
        private static void Postfix(CharacterInput __instance)
        {
            if (!ForgeChat.Typing) return;
            __instance.ResetInput();
            __instance.pingWasPressed = false;
        }
    }

    [PmfPatch("chat")]
    [HarmonyPatch(typeof(CharacterInput), "HotbarKeyWasPressed")]
    internal static class ChatHotbarWasPatch
    {
        /// <summary>
        /// While typing, it skips the original and reports no hotbar key pressed this frame.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!ForgeChat.Typing) return true;
            __result = false;
            return false;
        }
    }

    [PmfPatch("chat")]
    [HarmonyPatch(typeof(CharacterInput), "HotbarKeyIsPressed")]
    internal static class ChatHotbarIsPatch
    {
        /// <summary>
        /// Same as ChatHotbarWasPatch for held hotbar keys.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!ForgeChat.Typing) return true;
            __result = false;
            return false;
        }
    }

    // Während des Tippens und kurz nach ESC öffnet die Pause-Taste das
    // Pause-Menü nicht.
    [PmfPatch("chat")]
    [HarmonyPatch(typeof(GUIManager), "UpdatePaused")]
    internal static class ChatPausePatch
    {
        /// <summary>
        /// Clears the pause press before UpdatePaused reads it, both while typing and in the frames
        /// right after ESC closed the chat.
        /// </summary>
        private static void Prefix()
        {
            if (!ForgeChat.SwallowPause) return;
            var input = Character.localCharacter != null ? Character.localCharacter.input : null;
            if (input != null && input.pauseWasPressed) input.pauseWasPressed = false;
        }
    }
}
