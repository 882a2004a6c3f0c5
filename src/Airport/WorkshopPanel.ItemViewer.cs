/*
 * Builds the item detail view and the lobby page of the workshop panel. ItemStats turns an item
 * definition into (icon, value, label) tuples, and StatTiles lays them out as a wrapping grid and
 * reports the height used. ItemViewerBlock draws the 3D preview with its toolbar. PoseFor supplies
 * the pose that RenderItemImages also uses, so saved pictures match the showroom. RenderItemImages
 * chains two snapshots and keys the icon's background out with KeyOutBackground. GiveItem and
 * PlaceItemInEditor subscribe an entry before handing it on. RefreshLobby caches Photon room state
 * into the _lobby fields, refreshing it at most every quarter second, and LobbyPlayerCount,
 * LobbyStats and DrawLobbyMine read those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Net;
using LorviNex.Teams;
using LorviNex.Editor;
using LorviNex.Launch;
using LorviNex.Build.Items;
using Pi = LorviNex.Build.Items.ItemDef;

namespace LorviNex.Airport
{
    using Player = Photon.Realtime.Player;

    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Picks tiles by the UseKind string. A missing config block is replaced by a freshly
        /// constructed default, so an item without one still shows that default's values instead of
        /// failing. A kind outside the four cases yields the single "hold" tile.
        /// </summary>
        private static List<(Icon, string, string)> ItemStats(Pi d)
        {
            var t = new List<(Icon, string, string)>();
            switch (d.UseKind)
            {
                case "consume":
                    {
                        var c = d.ConsumeCfg ?? new ConsumeDef();
                        // The sign of each status value chooses both the icon and the prefix: a
                        // negative value gets the drop icon and "−", anything else gets the flame
                        // and "+".
                        foreach (var s in c.Status)
                            t.Add((s.Value < 0 ? Icon.Drop : Icon.Flame, (s.Value < 0 ? "−" : "+") + Pi.Pct(s.Value), Pi.StatusName(s.Key)));
                        // Extra stamina gets a tile only when it is above zero.
                        if (c.ExtraStamina > 0) t.Add((Icon.Mountain, "+" + Pi.Pct(c.ExtraStamina), Loc.Tr("Extra-Ausdauer", "Extra stamina")));
                        foreach (var ef in c.Effects)
                            t.Add((Icon.Spark, ef.Seconds.ToString("0") + " s", EffectDef.TypeName(ef.Type)));
                        t.Add((Icon.Rotate, c.Time.ToString("0.#") + " s", Loc.Tr("Dauer", "Duration")));
                        // A single portion is the normal case and gets no tile; only counts of two
                        // or more are listed.
                        if (c.Portions > 1) t.Add((Icon.Layers, c.Portions.ToString(), Loc.Tr("Portionen", "Portions")));
                        break;
                    }
                case "melee":
                    {
                        var m = d.MeleeCfg ?? new MeleeDef();
                        t.Add((Icon.Sword, MeleeDef.MotionText(m.Motion), Loc.Tr("Bewegung", "Motion")));
                        t.Add((Icon.Flame, Pi.Pct(m.Damage), Loc.Tr("Verletzung", "Injury")));
                        t.Add((Icon.Throw, m.Knockback.ToString("0"), Loc.Tr("Rückstoß", "Knockback")));
                        // The knock-down tile appears only for a positive fall time; zero means
                        // the hit does not knock down.
                        if (m.Fall > 0f) t.Add((Icon.Person, m.Fall.ToString("0.#") + " s", Loc.Tr("Umwerfen", "Knock down")));
                        t.Add((Icon.Target, m.Range.ToString("0.#") + " m", Loc.Tr("Reichweite", "Reach")));
                        t.Add((Icon.Rotate, m.Cooldown.ToString("0.##") + " s", Loc.Tr("Abklingzeit", "Cooldown")));
                        foreach (var s in m.Status)
                            t.Add((Icon.Flame, "+" + Pi.Pct(s.Value), Pi.StatusName(s.Key)));
                        foreach (var ef in m.Effects)
                            t.Add((Icon.Spark, ef.Seconds.ToString("0") + " s", EffectDef.TypeName(ef.Type)));
                        break;
                    }
                case "ranged":
                    {
                        var r = d.RangedCfg ?? new RangedDef();
                        t.Add((Icon.Target, RangedDef.ProjectileText(r.Projectile), Loc.Tr("Geschoss", "Projectile")));
                        t.Add((Icon.Flame, Pi.Pct(r.Damage), Loc.Tr("Verletzung", "Injury")));
                        t.Add((Icon.Throw, r.Speed.ToString("0") + " m/s", Loc.Tr("Tempo", "Speed")));
                        // A negative shot count is shown as "∞", so -1 reads as unlimited; zero or
                        // more is printed as the number.
                        t.Add((Icon.Layers, r.Shots < 0 ? "∞" : r.Shots.ToString(), Loc.Tr("Schuss", "Shots")));
                        if (r.Charge > 0f) t.Add((Icon.Rotate, r.Charge.ToString("0.#") + " s", Loc.Tr("Spannen", "Draw")));
                        t.Add((Icon.Rotate, r.Cooldown.ToString("0.##") + " s", Loc.Tr("Abklingzeit", "Cooldown")));
                        if (r.Knockback > 0f) t.Add((Icon.Throw, r.Knockback.ToString("0"), Loc.Tr("Rückstoß", "Knockback")));
                        foreach (var s in r.Status)
                            t.Add((Icon.Flame, "+" + Pi.Pct(s.Value), Pi.StatusName(s.Key)));
                        foreach (var ef in r.Effects)
                            t.Add((Icon.Spark, ef.Seconds.ToString("0") + " s", EffectDef.TypeName(ef.Type)));
                        break;
                    }
                case "throw":
                    {
                        var th = d.ThrowCfg ?? new ThrowDef();
                        t.Add((Icon.Flame, Pi.Pct(th.Damage), Loc.Tr("Verletzung", "Injury")));
                        t.Add((Icon.Throw, th.Knockback.ToString("0"), Loc.Tr("Rückstoß", "Knockback")));
                        if (th.Fall > 0f) t.Add((Icon.Person, th.Fall.ToString("0.#") + " s", Loc.Tr("Umwerfen", "Knock down")));
                        t.Add((Icon.Upload, "×" + th.Force.ToString("0.#"), Loc.Tr("Wurfkraft", "Throw force")));
                        // Explode wins over BreakOnHit, so an item with both flags shows only the
                        // "Explodes" tile.
                        if (th.Explode) t.Add((Icon.Flame, Loc.Tr("ja", "yes"), Loc.Tr("Explodiert", "Explodes")));
                        else if (th.BreakOnHit) t.Add((Icon.Cross, Loc.Tr("ja", "yes"), Loc.Tr("Zerbricht", "Breaks")));
                        break;
                    }
                default:
                    // Unknown or empty use kinds fall through to here.
                    t.Add((Icon.Cube, Loc.Tr("halten", "hold"), Loc.Tr("Wirkung", "Effect")));
                    break;
            }
            return t;
        }

        /// <summary>Zeichnet die Statkacheln in der Breite w und gibt ihre Gesamthöhe nach
        /// dem Umbrechen zurück – damit der Text darunter nie in die Kacheln hineinragt.</summary>
        private float StatTiles(float x, float y, float w, List<(Icon, string, string)> tiles)
        {
            if (tiles.Count == 0) return 0f;
            // Column count depends on the width: 900 gives 5, 700 gives 4, and anything up to 560
            // gives 3.
            int cols = w > 820 ? 5 : w > 560 ? 4 : 3;
            // Shares the width among the columns after 14-pixel gaps. For example, w = 700 with 4
            // columns gives (700 − 42) / 4 = 164.5.
            float tw = (w - 14 * (cols - 1)) / cols;
            for (int i = 0; i < tiles.Count; i++)
            {
                // Tiles are 72 high with 12 between rows. With 4 columns, index 5 lands in column
                // 1, row 1, which is 84 below y.
                var tile = new Rect(x + (i % cols) * (tw + 14), y + (i / cols) * (72 + 12), tw, 72);
                Fill(tile, Ws.Panel, 12f);
                IconAt(new Rect(tile.x + 14, tile.y + 22, 28, 28), tiles[i].Item1, Ws.Accent);
                Label(new Rect(tile.x + 52, tile.y + 12, tw - 60f, 28), TerminalText.Esc(tiles[i].Item2), St(F.Title, 18, Ws.Text));
                Label(new Rect(tile.x + 52, tile.y + 40, tw - 60f, 20), TerminalText.Esc(tiles[i].Item3), St(F.Body, 12, Ws.Muted));
            }
            // Rounds the row count up. Five tiles in 4 columns make 2 rows, so 168 is returned,
            // which includes the gap under the last row.
            int rows = (tiles.Count + cols - 1) / cols;
            return rows * (72 + 12);
        }

        /// <summary>Wie das Modell im Showroom liegt – und deshalb auch auf Item-Bildern.</summary>
        internal static Matrix4x4 PoseFor(Pi def, Bounds modelBounds)
        {
            // Offset and Rotation are read as three-element arrays; a missing Look uses ItemLook's
            // defaults.
            ItemLook lk = def.Look ?? new ItemLook();
            // Combines the look's offset, its Euler rotation in degrees, and a uniform scale into
            // one matrix.
            Matrix4x4 p = Matrix4x4.TRS(new Vector3(lk.Offset[0], lk.Offset[1], lk.Offset[2]),
                Quaternion.Euler(lk.Rotation[0], lk.Rotation[1], lk.Rotation[2]), Vector3.one * lk.Scale);
            // The translation sits on the right, so it acts on the model first: the bounds centre
            // is moved to the origin before the look's scale, rotation and offset apply.
            if (lk.AutoCenter) p = p * Matrix4x4.Translate(-modelBounds.center);
            return p;
        }

        /// <summary>
        /// Returns null when no file is set, returns the model with its error when loading failed,
        /// and otherwise returns the model after drawing the preview, toolbar and hints and passing
        /// input to the viewer.
        /// </summary>
        private AssetViewer.Model ItemViewerBlock(Rect view, string file, Pi def, WorkshopItems.Entry owner)
        {
            Shadow(view, 14f, 1.4f, 5.0f);
            Fill(view, Ws.Studio, 14.0f);
            if (string.IsNullOrEmpty(file))
            {
                IconAt(new Rect(view.center.x - 32, view.center.y - 48, 64, 64), Icon.Cube,
                    new Color(1f, 1f, 1f, 0.20f));
                Label(new Rect(view.x, view.center.y + 24, view.width, 24),
                    Loc.Tr("Noch kein Modell gewählt", "No model chosen yet"),
                    St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter, false, false));
                return null;
            }
            // The model for the given file comes from Viewer.Show; a null result or a non-null
            // Error takes the error branch.
            AssetViewer.Model m = Viewer.Show(file);
            if (m == null || m.Error != null)
            {
                IconAt(new Rect(view.center.x - 32, view.center.y - 60, 64, 64), Icon.Cross,
                    new Color(Ws.Red.r, Ws.Red.g, Ws.Red.b, 0.6f));
                Rect r = new Rect(view.x + 40, view.center.y + 12, view.width - 80, 60);
                // A null model has no error text, so "?" is shown instead.
                Label(r, Loc.Tr("Modell ließ sich nicht laden: ", "Couldn’t load the model: ") + TerminalText.Esc(m != null ? m.Error : "?"),
                    St(F.Body, 14, Ws.Muted, TextAnchor.UpperCenter, true, false));
                return m;
            }
            ItemFit.Result fit;
            Viewer.SetOverlay(OverlayWithFit(def, m, _viewFit, file, _showHands, out fit));
            Viewer.Draw(view, _scale, 14f);
            float bx = view.x + 14, by = view.yMax - 54;
            // The backing strip is sized to the buttons: 44 pixels per button plus 8. With an
            // owner that is 5 × 44 + 8 = 228; without one it is 184.
            Fill(new Rect(bx, by, (owner != null ? 5 : 4) * 44f + 8, 44), new Color(0f, 0f, 0f, 0.42f), 22f);
            float x = bx + 4;
            // Each toggle passes its current state as the last argument and flips it when clicked.
            if (IconButton(new Rect(x, by + 4, 36, 36), Icon.Rotate, Btn.Ghost, Viewer.AutoRotate))
                Viewer.AutoRotate = !Viewer.AutoRotate;
            x += 44f;
            if (IconButton(new Rect(x, by + 4, 36, 36), Icon.Person, Btn.Ghost, Viewer.ShowScout))
                Viewer.ShowScout = !Viewer.ShowScout;
            x += 44f;
            if (IconButton(new Rect(x, by + 4, 36, 36), Icon.Heart, Btn.Ghost, _showHands)) _showHands = !_showHands;
            x += 44f;
            if (IconButton(new Rect(x, by + 4, 36, 36), Icon.Home, Btn.Ghost, false)) Viewer.ResetView();
            x += 44f;
            // The && short-circuits, so without an owner the camera button is not drawn at all.
            if (owner != null && IconButton(new Rect(x, by + 4, 36, 36), Icon.Camera, Btn.Ghost, false))
            {
                // The entry is captured in a local for the deferred render, which is handed to
                // Later rather than run inline.
                WorkshopItems.Entry ie = owner;
                Later(() => RenderItemImages(ie, true));
            }
            if (_showHands)
                Label(new Rect(view.x + 14, view.y + 14, view.width - 28, 24),
                    Loc.Tr("● Hände (grün = greift, rot = schwebt)   ➜ vorne   rot = steckt im Körper", "● Hands (green = grips, red = floats)   ➜ forward   red = inside the body"),
                    St(F.Body, 12, new Color(1f, 0.9f, 0.75f, 0.85f)));
            string tip = Loc.Tr("Ziehen: drehen · Rechts: verschieben · Rad: zoomen", "Drag: rotate · right: pan · wheel: zoom");
            Label(new Rect(view.xMax - 420f, view.yMax - 44f, 406f, 30f), tip,
                St(F.Body, 11, new Color(1f, 1f, 1f, 0.55f), TextAnchor.LowerRight, false, false));
            // The viewer gets input only after the toolbar buttons have been drawn for this call.
            Viewer.HandleInput(view, Hot(view), true);
            return m;
        }

        /// <summary>Rendert das Bild (erste Aufnahme) und danach das Symbol (zweite Aufnahme,
        /// Hintergrund abgezogen und gleich auf den Datenträger geschrieben).</summary>
        private void RenderItemImages(WorkshopItems.Entry e, bool say)
        {
            // Entries without a model file are ignored silently, even when say is set.
            if (e == null || e.ModelFile == null) return;
            AssetViewer.Model m = Viewer.Load(e.ModelFile);
            if (m == null || m.Error != null) { if (say) Say(Loc.Tr("Modell ließ sich nicht laden.", "Couldn’t load the model."), true); return; }
            // The pose comes from PoseFor, so both images show the model as the showroom does.
            Matrix4x4 pose = PoseFor(e.Def, m.Bounds);
            // The 640×360 thumbnail is taken first, and the icon snapshot starts inside its
            // callback, so the two never run at once. A null thumbnail is skipped but does not
            // stop the icon.
            Viewer.Snapshot(e.ModelFile, tex =>
            {
                if (tex != null) WorkshopItems.SaveImage(e, tex, "thumb.png");
                Viewer.Snapshot(e.ModelFile, icon =>
                {
                    if (icon != null)
                    {
                        KeyOutBackground(icon);
                        WorkshopItems.SaveImage(e, icon, "icon.png");
                    }
                    // For subscribed entries the item is loaded again from its directory; any
                    // exception from that load is discarded so the message below is still shown.
                    if (e.Subscribed) try { CustomItems.LoadOne(e.Dir, "Workshop"); } catch { }
                    // The second argument is true exactly when the icon failed, so only that case
                    // is reported as an error.
                    if (say) Say(icon != null ? Loc.Tr("Bild und Inventar-Symbol gespeichert.", "Image and inventory icon saved.") : Loc.Tr("Symbol ließ sich nicht rendern.", "Couldn’t render the icon."), icon == null);
                }, 256, 256, null, false, false, pose, true);
            }, 640, 360, null, false, true, pose, false);
        }

        /// <summary>Inventarsymbole brauchen einen transparenten Hintergrund. Fast schwarze Pixel
        /// werden ganz durchsichtig, dunkle halb – Farben bleiben, Kanten bleiben weich.</summary>
        private static void KeyOutBackground(Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            bool hasAlpha = false;
            // If any pixel already has alpha below 250, the texture is taken as already
            // transparent and left unchanged.
            foreach (Color32 c in px) if (c.a < 250) { hasAlpha = true; break; }
            if (hasAlpha) return; // schon durchsichtig: nichts anderes tun
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Brightness here is the largest of the three channels, so a saturated dark red
                // still counts by its red value.
                int lum = Math.Max(c.r, Math.Max(c.g, c.b));
                // Pixels with brightness 3 or less become fully transparent black.
                if (lum <= 3) { px[i] = new Color32(0, 0, 0, 0); continue; }
                // Brightness from 4 to 23 sets alpha to ten times the brightness while keeping the
                // colour: 12 gives alpha 120, and 23 gives 230. Pixels at 24 or above stay opaque.
                if (lum < 24) px[i] = new Color32(c.r, c.g, c.b, (byte)(lum * 10)); // weicher Rand
            }
            tex.SetPixels32(px);
            // Apply is needed so the changed pixels are uploaded before the texture is saved or
            // shown.
            tex.Apply();
        }

        /// <summary>Abonnieren und als Item übernehmen – „bestellen, nehmen, benutzen".</summary>
        private void GiveItem(WorkshopItems.Entry e)
        {
            // Subscribes when the entry is not subscribed or when CustomItems has no item under
            // its id. The lookup is then repeated, because subscribing may have built it.
            if (!e.Subscribed || CustomItems.Find(e.Id) == null) WorkshopItems.SetSubscribed(e, true);
            CustomItems.Entry it = CustomItems.Find(e.Id);
            // Fails when the item is missing or has no prefab, showing its build error or "?".
            if (it == null || it.Prefab == null)
            {
                Say(Loc.Tr("Item ließ sich nicht bauen: ", "Couldn’t build the item: ") + ((it != null ? it.Error : null) ?? "?"), true); return;
            }
            string msg;
            // Gives the item by name. On success the panel closes; otherwise GiveToLocal's message
            // is shown as an error.
            if (CustomItems.GiveToLocal(it.Name, out msg))
            {
                Say(Loc.Tr("„" + e.Title + "“ ist in deiner Hand.", "“" + e.Title + "” is in your hand."));
                Close();
                return;
            }
            Say(msg, true);
        }

        /// <summary>Abonnieren und in den Editor übernehmen.</summary>
        private void PlaceItemInEditor(WorkshopItems.Entry e)
        {
            // Subscribes first so the prefab can be picked; the panel closes only when the editor
            // accepts it.
            if (!e.Subscribed) WorkshopItems.SetSubscribed(e, true);
            if (EditorUi.PickFromWorkshop(e.Prefab))
            {
                // Dasselbe wie beim Ding aus dem Katalog: Es steht schon da, die fertige Bibliothek
                // muss nicht neu aufgebaut werden.
                WorkshopAssets.LibraryDirty = false;
                Close();
            }
            else Say(Loc.Tr("Konnte das Item nicht laden – Log prüfen.", "Couldn’t load the item – check the log."), true);
        }

        private void RefreshLobby()
        {
            // Throttled on unscaled time to once per 0.25 s, so the drawing methods can call it
            // every frame and still read the same cached values in between.
            if (Time.unscaledTime < _lobbyNext) return;
            _lobbyNext = Time.unscaledTime + 0.25f;
            // Peers and host name are cleared before the try. If reading fails, the list stays
            // empty or partly filled until the next refresh.
            _lobbyPeers.Clear();
            _lobbyHostName = "";
            try
            {
                _lobbyInRoom = PhotonNetwork.InRoom;
                _lobbyOffline = PhotonNetwork.OfflineMode;
                _lobbyHost = _lobbyInRoom && PhotonNetwork.IsMasterClient;
                // Outside a room an empty snapshot stands in, so later reads of _lobbyRoom need no
                // null check.
                _lobbyRoom = _lobbyInRoom ? MapResolver.Room : new RoomSnapshot();
                // The host alone resolves the active map title, and only every 2 s. The title is
                // looked up by id in the workshop library, and the id itself is used when nothing
                // matches.
                if (_lobbyHost && Time.unscaledTime >= _lobbyActiveNext)
                {
                    _lobbyActiveNext = Time.unscaledTime + 2f;
                    _lobbyActiveId = LaunchPlan.ActiveMapId ?? "";
                    var me = WorkshopLibrary.Entries.FirstOrDefault(e => e.Id == _lobbyActiveId);
                    _lobbyActiveTitle = me != null ? me.Title : _lobbyActiveId;
                }
                // Leaving here keeps the state flags just set but no peers.
                if (!_lobbyInRoom) return;
                var states = new Dictionary<int, PeerMap>();
                // Map states are keyed by actor number so each player below can be matched to
                // theirs.
                foreach (MapResolver.PeerInfo pi in MapResolver.Peers(_lobbyRoom.Cid, MapResolver.RoomKnowsCid(_lobbyRoom.Cid)))
                    if (pi.Player != null) states[pi.Player.ActorNumber] = pi.State;
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
                {
                    if (player == null) continue;
                    PlayerSnapshot st = SessionState.Of(player) ?? new PlayerSnapshot();
                    // SameProtocol holds only for protocol 1. Built is checked only when the room
                    // has a run number above zero.
                    var p = new LobbyPeer
                    {
                        Actor = player.ActorNumber,
                        Name = string.IsNullOrEmpty(player.NickName) ? "#" + player.ActorNumber : player.NickName,
                        UserId = player.UserId ?? "", Me = player.IsLocal, Host = player.IsMasterClient,
                        Inactive = player.IsInactive, Proto = st.Proto, Mod = st.Mod ?? "", HasMod = st.HasMod,
                        SameProtocol = st.Proto == 1,
                        Download = st.Download, Load = st.Load,
                        Built = _lobbyRoom.Run > 0 && st.Built(_lobbyRoom.Run)
                    };
                    PeerMap pm; if (states.TryGetValue(player.ActorNumber, out pm)) p.Map = pm;
                    // Players without a user id get team -1.
                    p.Team = p.UserId.Length > 0 ? TeamRules.TeamOf(p.UserId) : -1;
                    if (p.Host) _lobbyHostName = p.Name;
                    _lobbyPeers.Add(p);
                }
            }
            catch (Exception e) { Plugin.Trace("[Forge/Lobby] Workshop, Spieler lesen: " + e.Message); }
        }

        private int LobbyPlayerCount()
        {
            RefreshLobby();
            // Returns -1 outside a room; inside, inactive players are not counted.
            return _lobbyInRoom ? _lobbyPeers.Count(p => !p.Inactive) : -1;
        }

        private string LobbyStats()
        {
            RefreshLobby();
            if (!_lobbyInRoom) return Loc.Tr("kein Raum", "no room");
            int n = _lobbyPeers.Count(p => !p.Inactive);
            // Offline mode reads "Solo" instead of a player count, and the second half names
            // either you or the cached host.
            return (_lobbyOffline ? Loc.Tr("Solo", "Solo") : TmCount(n, "Spieler", "Spieler", "player", "players")) + " · "
                + (_lobbyHost ? Loc.Tr("du bist Gastgeber", "you are the host") : Loc.Tr("Gastgeber: " + TerminalText.Esc(_lobbyHostName), "host: " + TerminalText.Esc(_lobbyHostName)));
        }

        /// <summary>
        /// Returns the y where the content ends, not a height. The early returns follow that rule:
        /// the map browser result is added to y.
        /// </summary>
        private float DrawLobbyMine(float x, float y, float w)
        {
            RefreshLobby();
            if (!_lobbyInRoom && MainMenuLobby.InMainMenu) return DrawLobbyCreate(x, y, w);
            // The map browser replaces the whole page only for a host picking a map in the lobby
            // phase before teams are locked.
            if (_lbPick && _lobbyInRoom && _lobbyHost && _lobbyRoom.Phase == SessionPhase.Lobby && !TeamState.Locked)
                return y + DrawLobbyMapBrowser(x, y, w, false);
            TeamConfig cfg = TeamState.Config ?? new TeamConfig();
            bool locked = _lobbyInRoom && TeamState.Locked;
            // Settings can be edited only by the host in a room whose teams are not locked.
            bool editable = _lobbyInRoom && _lobbyHost && !locked;
            string sub = !_lobbyInRoom ? Loc.Tr("Peak Workshop – bis 16 Spieler", "Peak Workshop – up to 16 players") : _lobbyOffline ? Loc.Tr("allein – zum Ausprobieren", "on your own – to try things out") : _lobbyHost ? Loc.Tr("du bist Gastgeber", "you are the host") : Loc.Tr("Gastgeber: " + TerminalText.Esc(_lobbyHostName), "host: " + TerminalText.Esc(_lobbyHostName));
            SectionTitle(x, y, w - 220f, MineLobbyLabel, sub);
            if (_lobbyInRoom)
            {
                string phase = TeamUi.PhaseLabel(_lobbyRoom.Phase).ToUpperInvariant();
                Color pc = _lobbyRoom.Phase == SessionPhase.Lobby ? Ws.Green : _lobbyRoom.Phase == SessionPhase.Ended ? Ws.Muted : Ws.Accent;
                // The phase badge is right-aligned and coloured green in the lobby phase, muted
                // once ended, and accent otherwise.
                Badge(x + w - BadgeWidth(phase, 12), y + 6f, phase, pc, true, 12);
            }
            y += 52f;
            // Die Schritt-Anleitung steht da, solange kein Raum da ist oder der Gastgeber seine
            // Lobby noch nicht geöffnet hat – im Solo-Modus nicht.
            if (!_lobbyInRoom || (_lobbyHost && !_lobbyOffline && !LobbyHost.Open))
                y += LobbyBanner(x, y, w, Icon.Flag, Ws.Blue,
                    Loc.Tr("1. Lobby öffnen · 2. Karte wählen · 3. Freunde einladen / Code teilen · 4. RUNDE STARTEN (hier auf dieser Seite)",
                           "1. Open a lobby · 2. Choose a map · 3. Invite friends / share the code · 4. START ROUND (right here on this page)")) + 16f;
            if (!_lobbyInRoom)
            {
                y += Empty(x, y, w, Icon.Person, Loc.Tr("Kein Mehrspieler-Raum", "No multiplayer room"),
                    Loc.Tr("Starte im Hauptmenü ein Spiel – „Host Game“ mit Freunden oder Solo zum Ausprobieren. Hier stellst du dann Teams und Friendly Fire ein.",
                           "Start a game from the main menu – “Host Game” with friends or Solo to try things out. This is where you then set up teams and friendly fire."));
                return y;
            }
            // A locked lobby shows the lock banner; otherwise guests see the wait box, and the
            // host sees neither.
            if (locked) y += LobbyBanner(x, y, w, Icon.Flag, Ws.Accent, LobbyLockedText()) + 16f;
            else if (!_lobbyHost) y += DrawLobbyGuestWait(x, y, w) + 16f;
            // The map box is for the host only, and the host box is left out offline.
            if (_lobbyHost) y += DrawLobbyMapBox(x, y, w) + 16f;
            if (!_lobbyOffline) y += DrawLobbyHostBox(x, y, w) + 16f;
            y += DrawOwnDownload(x, y, w);
            if (LobbyIsExpedition)
            {
                // Expedition: kein Teams-Block, keine Regeln.
                return DrawLobbyPlayers(x, y, w, cfg, editable);
            }
            // Spieler links, Teams / Runde rechts.
            float left = Mathf.Clamp(w * 0.36f, 340f, 470f);
            float gut = 28f;
            float leftW = w - left - gut;
            float lh = DrawLobbyPlayers(x, y, leftW, cfg, editable);
            float rx = x + leftW + gut, ry = y;
            ry += DrawLobbyRightTabs(rx, ry, left) + 12f;
            // Tab 1 shows the lineup and tab 2 the show; any other value shows the rules.
            if (_lobbyRightTab == 1)
                ry += DrawLobbyLineup(rx, ry, left, cfg, editable);
            else if (_lobbyRightTab == 2)
                ry += DrawLobbyShow(rx, ry, left);
            else
                ry += DrawLobbyRules(rx, ry, left, cfg, editable);
            // Both columns start at the same y, so whichever ends lower decides where the page
            // continues.
            return Mathf.Max(lh, ry);
        }

        /// <summary>Ob die Lobby eine Expedition ist – beim Gastgeber nach Schalter oder gewählter
        /// Karte, sonst nach dem Raum.</summary>
        private bool LobbyIsExpedition { get { return _lobbyHost ? (_lbKindXp.GetValueOrDefault() || IsXpMap(_lbMapActive)) : ExpeditionLobby.InRoom; } }

        /// <summary>Aktiven Reiter aus der Oberfläche übernehmen.</summary>
        internal void LobbyTabForBridge(string tab)
        {
            // "show" maps to 2 and "teams" to 1; any other string, including null, selects the
            // rules tab.
            _lobbyRightTab = tab == "show" ? 2 : tab == "teams" ? 1 : 0;
        }
    }
}
