/*
 * Draws the workshop panel's scrolling main area, the fading status toast and the expedition
 * planner page, and decides how a chosen map departs. DrawContent first sends the full-screen
 * pages (wizard, expedition, route editor) to their own drawers, then picks a drawer from _section
 * and _page; each drawer returns the y where its content ended. That height is cached per
 * ContentKey in _contentH and sizes the scroll view on the next frame. StartFlight checks that the
 * map loads, then takes the multiplayer-lobby path, a session path or the airport kiosk path, in
 * that order.
 */
using System;
using System.IO;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// The scroll view needs the content height before anything is drawn, so it uses the height
        /// measured on the previous frame for the same ContentKey. On the first frame it falls back
        /// to the view's own height.
        /// </summary>
        void DrawContent(Rect r)
        {
            // When the panel is opened from the editor, the Mine section's Maps tab is switched to
            // Assets before any drawing happens.
            if (_section == Section.Mine && _fromEditor && _mineTab == MineTab.Maps) _mineTab = MineTab.Assets;
            // These pages take the whole rect and return early, so they skip OnlineTick and the
            // main scroll view.
            switch (_page)
            {
                case Page.Wizard: DrawWizard(r); return;
                case Page.Expedition: DrawExpeditionPlanner(r); return;
                case Page.RouteEdit: DrawRouteEditor(r); return;
            }
            // OnlineTick runs once per content draw, between a memory-measurement begin and end.
            var fm = LorviNex.Bridge.DebugFrames.BeginMem(); OnlineTick(); LorviNex.Bridge.DebugFrames.EndMem("ws.OnlineTick", fm);
            var key = ContentKey();
            float ch = _contentH.TryGetValue(key, out var cached) ? cached : r.height;
            var view = new Rect(r.x, r.y, r.width, r.height - 6f);
            // The inner width leaves 16 px for the bar. The height is at least the view height.
            // The built-in scrollbars get GUIStyle.none, and the custom ScrollBar below draws the
            // bar instead.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0, 0, view.width - 16f, Mathf.Max(ch, view.height)), false, false, GUIStyle.none, GUIStyle.none);
            // _clip is in scroll-content coordinates and starts at _scroll.y, so it covers exactly
            // the visible band. _clipOn is true only while the drawers below run.
            _clip = new Rect(0, _scroll.y, view.width, view.height); _clipOn = true;
            // A 30 px margin on each side plus 8 px gives, for a 1000 px view, cw = 1000 - 60 - 8
            // = 932.
            float x = 30f, cw = view.width - x * 2 - 8f, after;
            try
            {
                switch (_section)
                {
                    case Section.Maps:
                        // Each drawer returns its bottom y. Detail and EditMeta need a selected
                        // map; without one the page falls back to the Maps home.
                        after = _page == Page.Browse ? DrawMapBrowse(x, 24, cw) : _page == Page.Detail && _map != null ? DrawMapDetail(x, 22, cw)
                              : _page == Page.EditMeta && _map != null ? DrawMapMetaEdit(x, 22, cw) : DrawMapHome(x, 24, cw);
                        break;
                    case Section.Items:
                        after = _page == Page.Browse ? DrawItemBrowse(x, 24, cw, false) : _page == Page.Subscribed ? DrawItemBrowse(x, 24, cw, true)
                              : _page == Page.GameItems ? DrawGameItems(x, 24, cw) : _page == Page.Detail && _item != null ? DrawItemDetail(x, 22, cw)
                              : _page == Page.ItemEdit ? DrawItemEditor(x, 22, cw) : _page == Page.Upload ? DrawUpload(x, 22, cw) : DrawItemHome(x, 24, cw);
                        break;
                    case Section.Assets:
                        after = _page == Page.Browse ? DrawAssetBrowse(x, 24, cw, false) : _page == Page.Subscribed ? DrawAssetBrowse(x, 24, cw, true)
                               : _page == Page.Detail && _asset != null ? DrawAssetDetail(x, 22, cw) : _page == Page.Upload ? DrawUpload(x, 22, cw)
                               : _page == Page.EditMeta && _asset != null ? DrawAssetMetaEdit(x, 22, cw) : _page == Page.EditTextures && _asset != null ? DrawAssetTextures(x, 22, cw) : DrawAssetHome(x, 24, cw);
                        break;
                    case Section.Npcs:
                        after = _page == Page.NpcEdit ? DrawNpcEditor(x, 22, cw) : _page == Page.Detail && _npc != null ? DrawNpcDetail(x, 22, cw)
                              : (_page == Page.Browse || _page == Page.Subscribed) ? DrawNpcBrowse(x, 24, cw, _page == Page.Subscribed) : DrawNpcHome(x, 24, cw);
                        break;
                    case Section.Mod:
                        after = DrawModeration(x, 24, cw); break;
                    case Section.Lobby:
                        after = _lobbyTab == LobbyTab.Browse ? DrawLobbyBrowse(x, 24, cw) : _lobbyTab == LobbyTab.Code ? DrawLobbyCode(x, 24, cw) : DrawLobbyMine(x, 24, cw); break;
                    default:
                        // Default is the Mine section. When several selections are set, a map
                        // detail wins over an asset detail, and an asset detail wins over an item
                        // detail.
                        after = _page == Page.Detail && _map != null ? DrawMapDetail(x, 22, cw) : _page == Page.Detail && _asset != null ? DrawAssetDetail(x, 22, cw)
                              : _page == Page.Detail && _item != null ? DrawItemDetail(x, 22, cw) : _page == Page.ItemEdit ? DrawItemEditor(x, 22, cw)
                              : _page == Page.EditMeta && _map != null ? DrawMapMetaEdit(x, 22, cw) : _page == Page.EditMeta && _asset != null ? DrawAssetMetaEdit(x, 22, cw)
                              : _page == Page.EditTextures && _asset != null ? DrawAssetTextures(x, 22, cw) : _page == Page.Upload ? DrawUpload(x, 22, cw)
                              : _mineTab == MineTab.Trash && !_fromEditor ? DrawTrash(x, 24, cw) : DrawMine(x, 24, cw);
                        break;
                }
            }
            finally { _clipOn = false; GUI.EndScrollView(); }
            // 40 px of bottom padding is added. The stored value sizes the next frame's scroll
            // view and this frame's custom bar.
            _contentH[key] = after + 40f;
            ScrollBar(view, _contentH[key], ref _scroll, "main");
        }

        void DrawToast(Rect content)
        {
            // Nothing is drawn when there is no status text or its display time has passed.
            if (_status.Length == 0 || Time.unscaledTime > _statusUntil) return;
            // The toast fades out over its last 0.6 s. With 0.3 s left, a = 0.5; with more than
            // 0.6 s left, it clamps to 1.
            float a = Mathf.Clamp01((_statusUntil - Time.unscaledTime) / 0.6f);
            var sk = St(F.Hand, 18, _statusError ? new Color(0.62f, 0.16f, 0.12f) : Ws.PaperInk, TextAnchor.MiddleLeft, true);
            // The width is capped at 620 px. The height follows the wrapped text at the label's
            // width, which is w - 64, plus 26 px.
            float w = Mathf.Min(620f, content.width - 80f), h = Height(sk, TerminalText.Esc(_status), w - 64f) + 26f;
            var tr = new Rect(content.center.x - w * 0.5f, content.yMax - h - 22f, w, h);
            // The card is tilted by 0.8° around its centre. The previous matrix and colour are
            // saved and restored after drawing so later GUI is unaffected.
            var prev = GUI.matrix; GUIUtility.RotateAroundPivot(-0.8f, tr.center);
            var col = GUI.color; GUI.color = new Color(1f, 1f, 1f, a);
            Shadow(tr, 8f, 1.5f, 5f); Fill(tr, Ws.Paper, 6);
            Fill(new Rect(tr.x + 14, tr.y + (tr.height - 26) * 0.5f, 26, 26), _statusError ? Ws.Red : Ws.Green, 13);
            IconAt(new Rect(tr.x + 19, tr.y + (tr.height - 16) * 0.5f, 16, 16), _statusError ? Icon.Warn : Icon.Check, Color.white);
            Label(new Rect(tr.x + 50, tr.y, w - 64, h), TerminalText.Esc(_status), sk);
            GUI.color = col; GUI.matrix = prev;
            // A click sets the expiry to 0, so the next call returns at the first check.
            if (Click(tr, 0)) _statusUntil = 0f;
        }

        /// <summary>
        /// Draws a box background using the height that BoxEnd recorded for the same id on an
        /// earlier frame, or 80 px the first time. Callers draw their content over it and then call
        /// BoxEnd with its top and bottom.
        /// </summary>
        float BoxBg(string id, float x, float y, float w, Color? color = null, float radius = 12f)
        {
            float th = _boxH.TryGetValue(id, out var c) ? c : 80f;
            Fill(new Rect(x, y, w, th), color ?? Ws.Panel, radius);
            return th;
        }
        void BoxEnd(string id, float top, float bottom) => _boxH[id] = bottom - top;

        /// <summary>
        /// Only n == 1 takes the singular; 0 and every other count use the plural form.
        /// </summary>
        static string TmCount(int n, string deOne, string deMany, string enOne, string enMany)
            => $"{n} {(n == 1 ? Loc.Tr(deOne, enOne) : Loc.Tr(deMany, enMany))}";
        static string Date(DateTime d) => Loc.Tr(d.ToString("dd.MM.yyyy"), d.ToString("yyyy-MM-dd"));
        static string DateTimeText(DateTime d) => Loc.Tr(d.ToString("dd.MM.yyyy HH:mm"), d.ToString("yyyy-MM-dd HH:mm"));
        /// <summary>
        /// Text longer than max is cut to max - 1 characters plus an ellipsis, so "abcdef" with max
        /// 4 becomes "abc…".
        /// </summary>
        static string Clip(string s, int max) => s == null ? "" : s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        /// <summary>
        /// Blends the average with two virtual ratings summing to 6, then adds n·0.001 so more
        /// ratings break ties. For example, avg 5 with n 2 gives (10 + 6) / 4 + 0.002 = 4.002, and
        /// n 0 gives 3.
        /// </summary>
        static double Score(float avg, int n) => (avg * n + 6d) / (n + 2) + n * 0.001;

        void Fly(string id, string mode)
        {
            if (!StartFlight(id, mode, out var error)) { Say(error, true); return; }
            Close();
        }

        /// <summary>
        /// Returns false with a localized error when departure is refused. When the panel instance
        /// is open, each path that returns true closes it.
        /// </summary>
        internal static bool StartFlight(string id, string mode, out string error)
        {
            error = null;
            try
            {
                // A blank id skips the load check entirely.
                string folder = string.IsNullOrWhiteSpace(id) ? null : Path.Combine(EditorSession.MapsRoot(), id);
                // Only folders that contain map.json are test-loaded. An exception during the
                // check is only logged, and departure continues.
                if (folder != null && File.Exists(Path.Combine(folder, "map.json"))
                    && !MapLoader.TryLoad(folder, out _, out var lerr))
                {
                    // The first loader error is reported, or "?" when the list is empty.
                    string why = lerr != null && lerr.Count > 0 ? lerr[0] : "?";
                    Plugin.Log.LogWarning("[Forge] Abflug mit '" + id + "' abgelehnt – Karte lässt sich nicht laden: " + why);
                    error = Loc.Tr("Die Karte lässt sich nicht laden: " + why, "The map can't be loaded: " + why);
                    return false;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Kartenprüfung vor dem Abflug: " + e.Message); }
            // In a multiplayer lobby, only the lobby map may start, through LobbyStart; the
            // session and kiosk paths below are not reached.
            if (LobbyStart.Multiplayer)
            {
                if (!LobbyStart.IsLobbyMap(id))
                {
                    Plugin.Log.LogWarning("[Forge/Lobby] Abflug mit '" + id + "' abgelehnt – in der Mehrspieler-Lobby startet nur die Lobbykarte.");
                    error = Loc.Tr("In der Mehrspieler-Lobby startet nur die Lobbykarte. Karte unter MEHRSPIELER › Meine Lobby › KARTE wählen („Für die Lobby wählen“) und dort RUNDE STARTEN.",
                                   "In a multiplayer lobby only the lobby map starts. Pick the map under MULTIPLAYER › My lobby › MAP (“Choose for lobby”) and use START ROUND there.");
                    return false;
                }
                if (!LobbyStart.Start(false, out var lerr, out var lerrEn)) { error = Loc.Tr(lerr, lerrEn); return false; }
                if (Instance != null && Instance._open) Instance.Close();
                return true;
            }
            //   aktive Sitzung + Flughafen          → Kiosk fliegt
            //   Hauptmenü ohne wartende Sitzung     → Sitzung jetzt starten
            //   wartende Sitzung                    → vormerken, fliegen sobald bereit
            //   weder noch (Vanilla-Start)          → ablehnen
            if (!(ForgeSession.Active && InAirport))
            {
                // In the main menu with no pending session, a session is started directly with
                // this map.
                if (MainMenuLobby.InMainMenu && !ForgeSession.Pending)
                {
                    if (!ForgeSession.StartDirect(id, mode, out error)) return false;
                    if (Instance != null && Instance._open) Instance.Close();
                    return true;
                }
                if (ForgeSession.Pending)
                {
                    // A pending session queues the map. Any mode other than "edit" is queued as
                    // "play".
                    ForgeSession.FlyWhenReady(id, mode == "edit" ? "edit" : "play");
                    if (Instance != null && Instance._open) Instance.Close();
                    return true;
                }
                // An active session outside the airport falls through to the kiosk lookup below.
                if (!ForgeSession.Active)
                {
                    error = Loc.Tr(
                        "Dieses Spiel läuft ohne Peak Workshop (Vanilla-Start). Karten fliegen nur in einer Workshop-Sitzung – zurück ins Hauptmenü und über das Workshop-Schild starten.",
                        "This game runs without Peak Workshop (vanilla start). Maps only fly in a Workshop session – go back to the main menu and start from the Workshop sign.");
                    return false;
                }
            }
            // Inactive objects are included, and the first kiosk found is used.
            var kiosk = FindObjectsByType<AirportCheckInKiosk>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
            if (kiosk == null) { error = Loc.Tr("Kein Check-in-Kiosk des Spiels in der Scene – Abflug nur am Flughafen.", "The game’s check-in kiosk isn’t in the scene – you can only depart at the airport."); return false; }
            // Abflug-Art festlegen: Karten-Bearbeitung bleibt Bearbeitung.
            LorviNex.Launch.LaunchPlan.Mode = mode == "edit" ? "edit" : "play";
            // A null id is stored as an empty string.
            LorviNex.Launch.LaunchPlan.ActiveMapId = id ?? "";
            Plugin.Log.LogInfo($"[Forge] Mod-Terminal: Abflug „{LorviNex.Launch.LaunchPlan.LabelDe(LorviNex.Launch.LaunchPlan.Mode)}“ mit Karte '{id}'.");
            if (Instance != null && Instance._open) Instance.Close();
            // The ascent passed to the kiosk is clamped to at least 0.
            kiosk.StartGame(Mathf.Max(0, Ascents.currentAscent));
            return true;
        }

        /// <summary>
        /// History is pushed only when the planner is not already showing. An existing plan is
        /// kept, and a new plan gets a non-negative seed by masking off the sign bit of TickCount.
        /// </summary>
        void StartExpeditionPlanner()
        {
            if (_page != Page.Expedition) PushHistory();
            _xp = _xp ?? new ExpeditionPlan
            {
                Title = Loc.Tr("Meine Expedition", "My expedition"),
                Author = WorkshopLibrary.Name,
                Seed = Environment.TickCount & int.MaxValue,
            };
            // In the lobby flow, the current section is left as it is.
            if (!_xpForLobby) _section = Section.Maps;
            _page = Page.Expedition;
            _map = null; _asset = null;
            _scroll = Vector2.zero;
            _xpStatus = "";
            OnlineCatalog.Touch("biome", false);
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// The body scrolls above a fixed 76 px action bar. Buttons are laid out from the right
        /// edge leftwards, and rx shrinks after each one.
        /// </summary>
        void DrawExpeditionPlanner(Rect r)
        {
            if (_xp == null) StartExpeditionPlanner();
            float hb = 76f;
            var body = new Rect(r.x, r.y, r.width, r.height - hb);
            Scrolled(body, "expedition", (x, y, w) => ExpeditionBody(x, y, w));
            var bar = new Rect(r.x, r.yMax - hb, r.width, hb);
            // The bar texture is drawn only during repaint events.
            if (Repaint) GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ws.Header, Vector4.zero, new Vector4(0, 0, 16, 16));
            Fill(new Rect(bar.x, bar.y, bar.width, 1f), Ws.LineSoft, 0);
            if (Button(new Rect(bar.x + 26, bar.y + 16, 140, 44), Loc.Tr("Zurück", "Back"), Btn.Ghost, Icon.None, true, 14, false, false)) { _xpForLobby = false; Back(); }
            Label(new Rect(bar.x + 190, bar.y, bar.width - 900f, hb), TerminalText.Esc(_xpStatus.Length > 0 ? _xpStatus : ExpeditionHint()),
                St(F.Hand, 18, _xpStatusBad ? Ws.Red : Ws.Muted, TextAnchor.MiddleLeft, true));
            float rx = bar.xMax - 26f;
            bool lobbyFlow = LobbyStart.Multiplayer || _xpForLobby;
            // The Take off button needs at least one stage and no flight in progress. It also
            // needs: for a lobby plan, a guest who is not locked; in a multiplayer lobby, an
            // online room and no guest lock; otherwise CanDepart and Workshop.
            bool can = _xp.Stages.Count > 0 && !_xpFlying && (_xpForLobby ? !TerminalGuard.GuestLocked
                     : lobbyFlow ? TerminalGuard.OnlineRoom && !TerminalGuard.GuestLocked : CanDepart && Workshop);
            var label = _xpFlying ? Loc.Tr("BEREITE VOR …", "PREPARING …") : lobbyFlow ? Loc.Tr("FÜR DIE LOBBY WÄHLEN", "CHOOSE FOR LOBBY") : Loc.Tr("ABFLIEGEN", "TAKE OFF");
            if (Button(new Rect(rx - 260, bar.y + 14, 260, 48), label, lobbyFlow ? Btn.Primary : Btn.Green, lobbyFlow ? Icon.Flag : Icon.Send, can, 16, true, false))
                Later(() => FlyExpedition(0));
            rx -= 270f;
            var progress = !string.IsNullOrWhiteSpace(_xp.Id) ? ExpeditionComposer.ReadProgress(_xp.Id) : null;
            // Resuming is offered only outside the lobby flow and only when the saved stage is
            // past the first and before the last stage index.
            if (!_xpForLobby && progress != null && progress.Stage > 0 && progress.Stage < _xp.Stages.Count)
            {
                int resume = progress.Stage;
                if (Button(new Rect(rx - 200, bar.y + 16, 200, 44), Loc.Tr($"Ab Lager {resume}", $"From camp {resume}"), Btn.Green, Icon.Flame, can, 14, false, false))
                    Later(() => FlyExpedition(resume));
                rx -= 210f;
            }
            // Save is enabled whenever the plan has stages, even while a departure is being
            // prepared.
            if (Button(new Rect(rx - 170, bar.y + 16, 170, 44), Loc.Tr("Speichern", "Save"), Btn.Secondary, Icon.Check, _xp.Stages.Count > 0, 14, false, false))
                Later(() => SaveExpedition());
        }

        /// <summary>
        /// The hint changes once the plan has at least one stage.
        /// </summary>
        string ExpeditionHint()
            => _xp.Stages.Count == 0 ? Loc.Tr("Klicke unten Biome an – sie kommen der Reihe nach in die Leiste.", "Click biomes below – they are added to the bar in order.")
                                     : Loc.Tr("Absturz → Biome → Gipfel. Ziehen oder Pfeile sortieren um, × entfernt.", "Crash → biomes → summit. Drag or arrows reorder, × removes.");
    }
}
