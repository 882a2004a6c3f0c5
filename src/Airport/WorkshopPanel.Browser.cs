/*
 * Draws several parts of the workshop panel: the animation clip bar for the asset viewer,
 * thumbnail lookup and background rendering for workshop items, the screen for editing an item's
 * details and origin, and the lobby browser with its filters, rows and labels. ThumbFor looks up
 * thumbnails and queues files that have none. PumpAutoThumbs renders one queued file at a time
 * through Viewer.Snapshot, guarded by a busy flag with a 20-second timeout, and stores memory-only
 * results in a per-file PNG cache that ThumbFor reads back. The detail editor keeps draft state in
 * _meta, _metaOrigin and _metaOriginFrom, which OpenAssetMeta fills and Save or Cancel clear. Most
 * click-driven state changes are deferred through Later, and the lobby browser shows a detail view
 * instead of the list while _lbDetailId is non-empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Net;
using LorviNex.Online;

namespace LorviNex.Airport
{
    sealed partial class WorkshopPanel
    {
        /// <summary>
        /// Clip index -1 means the rest pose, so previous and next cycle through -1, 0 … n-1 and
        /// wrap around. For example, with n = 3, next goes 2 → -1 and previous goes 0 → -1, then -1
        /// → 2.
        /// </summary>
        private void ClipBar(Rect r, AssetViewer.Model model)
        {
            Fill(r, new Color(0f, 0f, 0f, 0.42f), Gap);
            int n = model.Clips.Count;
            float x = r.x + 4f, cy = r.y + 2f;
            if (IconButton(new Rect(x, cy, 32f, 32f), Icon.ChevL, Btn.Ghost))
                Viewer.SetClip(model, model.Clip <= -1 ? n - 1 : model.Clip - 1);
            x += 36f;
            // The button shows Pause only while a real clip is selected and not paused. In the
            // rest pose it always shows Play.
            bool play = model.Clip >= 0 && !model.Paused;
            if (IconButton(new Rect(x, cy, 32f, 32f), play ? Icon.Pause : Icon.Play, Btn.Ghost, play))
            {
                // From the rest pose, Play starts the first clip instead of toggling Paused,
                // because there is no clip to unpause.
                if (model.Clip < 0) Viewer.SetClip(model, 0);
                else model.Paused = !model.Paused;
            }
            x += 36f;
            if (IconButton(new Rect(x, cy, 32f, 32f), Icon.ChevR, Btn.Ghost))
                Viewer.SetClip(model, model.Clip + 1 >= n ? -1 : model.Clip + 1);
            x += 40f;
            // A null ClipName is treated as the rest pose. Otherwise the counter shows the clip's
            // 1-based position, e.g. Clip 0 of 3 reads 1/3.
            string clipLabel = model.ClipName != null
                ? $"{TerminalText.Esc(model.ClipName)}  <color=#{Ws.FaintHex}>{model.Clip + 1}/{n}</color>"
                : Loc.Tr($"Ruhepose  <color=#{Ws.FaintHex}>{n} Animationen</color>",
                         $"Rest pose  <color=#{Ws.FaintHex}>{n} animations</color>");
            Label(new Rect(x, r.y, r.xMax - x - 10f, r.height),
                  clipLabel, St(F.Body, 12, Ws.Text));
        }

        // =====================================================================================
        //  Vorschaubild
        // =====================================================================================

        /// <summary>Das Bild, das ein Eintrag zeigt. Online-Bausteine bringen ihres mit, lokale mit
        /// gespeichertem Bild laden es; sonst wird die Datei einmal zum lautlosen Selbstrendern
        /// vorgemerkt (PumpAutoThumbs).</summary>
        private Texture ThumbFor(WorkshopAssets.Item a)
        {
            // Checks run from cheapest to most expensive: the cached texture, the remote image,
            // the saved image on disk, the in-memory PNG cache, and finally queueing a render. The
            // first hit wins.
            if (a == null) return null;
            if (a.Thumb != null) return a.Thumb;
            // Online-only items copy the remote thumbnail into a.Thumb, so the next call returns
            // at the cached-texture check.
            if (a.OnlineOnly) return a.Thumb = a.Remote.Thumb;

            // A non-zero ThumbStamp marks an item whose thumbnail was saved next to it, so it is
            // loaded from the item's directory.
            if (a.ThumbStamp != 0 && a.Dir != null) return WorkshopAssets.ThumbOf(a);

            if (a.File == null) return null;
            // PNGs in this cache come from memory-only renders in PumpAutoThumbs. Decoding sets
            // a.Thumb, so each item decodes its bytes only once.
            if (_autoThumbPng.TryGetValue(a.File, out byte[] png))
            {
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG.
                // HideAndDontSave keeps the texture out of the scene and out of unloading.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (ImageConversion.LoadImage(t, png)) { a.Thumb = t; return t; }
                // A texture that failed to decode is destroyed right away rather than left
                // unreferenced.
                UnityEngine.Object.Destroy(t);
                return null;
            }
            // HashSet.Add returns false for a file already tried. Each file is therefore queued at
            // most once, even if its render later fails or yields nothing.
            if (_autoThumbTried.Add(a.File)) _autoThumbQueue.Enqueue(a);
            return null;
        }

        /// <summary>Rendert EIN vorgemerktes Vorschaubild auf einmal; schreibgeschützte Dateien behalten
        /// es nur im Speicher. Bleibt eine Antwort 20 Sekunden aus, geht es weiter.</summary>
        private void PumpAutoThumbs()
        {
            // A render that has not answered within 20 seconds is treated as lost. The busy flag
            // is cleared so the queue does not stall forever.
            if (_autoThumbBusy) { if (Time.realtimeSinceStartup - _autoThumbSince < 20f) return; _autoThumbBusy = false; }
            // Rendering only happens while the panel is open and the viewer is idle. Otherwise the
            // item stays queued for a later call.
            if (!_open || _autoThumbQueue.Count == 0 || Viewer.Busy) return;
            var a = _autoThumbQueue.Dequeue();
            // The item is already dequeued here. If it got a thumbnail in the meantime or its file
            // is gone, it is dropped for good, because _autoThumbTried keeps it from being queued
            // again.
            if (a == null || a.Thumb != null || a.File == null || !File.Exists(a.File)) return;
            _autoThumbBusy = true;
            _autoThumbSince = Time.realtimeSinceStartup;
            string file = a.File;
            // Items that are read-only or have no directory cannot store a thumbnail file. Their
            // PNG is kept only in _autoThumbPng.
            bool memoryOnly = a.ReadOnly || a.Dir == null;
            try
            {
                Viewer.Snapshot(file, tex =>
                {
                    // The busy flag is cleared before anything else, so a null texture or an
                    // exception below still lets the next queued item run.
                    _autoThumbBusy = false;
                    if (tex == null) return;
                    try
                    {
                        if (memoryOnly)
                        {
                            byte[] bytes = tex.EncodeToPNG();
                            _autoThumbPng[file] = bytes;
                            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                            // a.Thumb is checked again because it may have been set while the
                            // render was pending. A texture that is not used is destroyed.
                            if (ImageConversion.LoadImage(t, bytes) && a.Thumb == null) a.Thumb = t;
                            else UnityEngine.Object.Destroy(t);
                        }
                        else WorkshopAssets.SaveThumb(a, tex);
                        Plugin.Trace("[Forge] Vorschaubild für '" + a.Id + "' selbst gerendert" + (memoryOnly ? " (nur im Speicher)" : "") + ".");
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Vorschaubild rendern: " + ex.Message); }
                }, 640, 360, null, true);
            }
            catch (Exception ex) { _autoThumbBusy = false; Plugin.Log.LogWarning("[Forge] Vorschaubild für '" + a.Id + $"': {ex.Message}"); }
        }

        /// <summary>
        /// Renders a thumbnail on demand and always passes it to SaveThumb. Unlike PumpAutoThumbs,
        /// it neither checks the busy flag nor chooses memory-only storage. The say flag only
        /// controls the success and failure messages.
        /// </summary>
        private void RenderThumb(WorkshopAssets.Item a, bool say)
        {
            if (a?.File == null) return;
            Viewer.Snapshot(a.File, tex =>
            {
                if (tex == null) { if (say) Say(Loc.Tr($"Vorschaubild ließ sich nicht rendern.", $"Couldn’t render the thumbnail."), true); return; }
                WorkshopAssets.SaveThumb(a, tex);
                if (say) Say(Loc.Tr($"Vorschaubild gespeichert.", $"Thumbnail saved."));
            });
        }

        // =====================================================================================
        //   Detail: Baustein ins Spiel setzen
        // =====================================================================================

        private void PlaceInEditor(WorkshopAssets.Item a)
        {
            // The item is marked subscribed before its prefab is passed to the editor.
            // LibraryDirty is cleared and the panel closes only if the pick succeeds.
            if (!a.Subscribed) WorkshopAssets.SetSubscribed(a, true);
            if (EditorUi.PickFromWorkshop(a.Prefab))
            {
                WorkshopAssets.LibraryDirty = false;
                Close();
            }
            else Say(Loc.Tr($"Konnte den Baustein nicht laden – Log prüfen.", $"Couldn’t load the block – check the log."), true);
        }

        // =====================================================================================
        //  Nachfassen: Metadaten & Originalansicht
        // =====================================================================================

        private void OpenAssetMeta(WorkshopAssets.Item a)
        {
            // PushHistory lets Back return to the page before editing. A successful Save pops this
            // snapshot again so that it does not remain on the stack.
            PushHistory();
            _meta = new MetaDraft { Title = a.Title, Author = a.Author, Category = a.Category,
                                    Tags = string.Join(", ", a.Tags), Description = a.Description };
            // The origin is cloned, so edits in the form leave a.Data.Origin untouched until Save
            // assigns the normalized copy.
            _metaOrigin     = a.Data.Origin?.Clone() ?? new AssetOrigin();
            _metaOriginFrom = null;
            // Detection runs only when the stored origin is empty and a file exists.
            // _metaOriginFrom records where a detected origin came from and is passed to the
            // origin form.
            if (_metaOrigin.Empty && a.File != null)
            {
                var found = AssetOrigin.Detect(a.Dir, a.File, out string from);
                if (found != null) { _metaOrigin = found; _metaOriginFrom = from; }
            }
            _asset = a; _page = Page.EditMeta; _scroll = Vector2.zero;
        }

        private float DrawAssetMetaEdit(float x, float y, float w)
        {
            // A missing draft, for example after it was cleared, is rebuilt from _asset. This also
            // pushes a new history entry.
            if (_meta == null) OpenAssetMeta(_asset);
            // The form takes 60% of the width, capped at 760. With w = 1200 that gives min(760,
            // 720) = 720.
            float stageW = Mathf.Min(760f, w * 0.6f);
            Label(new Rect(x, y, stageW, 44f), Loc.Tr($"ANGABEN BEARBEITEN", $"EDIT DETAILS"),
                  St(F.Title, 32, Ws.Text));
            y += 56f;

            BoxBg("assetmeta", x, y, stageW);
            float by = y + 24f;
            by += MetaForm(x + 24f, by, stageW - 48f, _meta, map: false, id: "am");
            by += 14f;
            Fill(new Rect(x + 24f, by, stageW - 48f, 1f), Ws.LineSoft);
            by += 20f;

            // Same fallback as in OpenAssetMeta, so OriginForm never receives null.
            if (_metaOrigin == null) _metaOrigin = _asset.Data.Origin?.Clone() ?? new AssetOrigin();
            by += OriginForm(x + 24f, by, stageW - 48f, _metaOrigin, "amorig", _metaOriginFrom,
                             _meta.Title, out bool originTouched);
            // Once the user changes the origin, the hint about where it was detected no longer
            // applies and is dropped.
            if (originTouched) _metaOriginFrom = null;
            by += 16f;

            // Save is enabled only with a non-blank title and a complete origin. The same two
            // conditions drive the hint text further down.
            bool ok = _meta.Title.Trim().Length > 0 && _metaOrigin.Complete;
            if (Button(new Rect(x + 24f, by, 200f, 44f), Loc.Tr($"Speichern", $"Save"), Btn.Primary, Icon.Check, ok, 15))
            {
                // The drafts are copied to locals because the deferred action clears the fields
                // before it has finished using the values.
                var a = _asset; var d = _meta; var origin = _metaOrigin;
                Later(() =>
                {
                    a.Data.Title       = d.Title.Trim();
                    a.Data.Category    = d.Category ?? "";
                    a.Data.Tags        = d.TagList;
                    a.Data.Description = d.Description ?? "";
                    a.Data.Origin      = origin.Normalized();
                    WorkshopAssets.SaveMeta(a);
                    _meta = null; _metaOrigin = null; _page = Page.Detail;
                    if (_history.Count > 0) _history.Pop();     // pop the "edit" snapshot we re-entered
                    _scroll = Vector2.zero;
                    Say(Loc.Tr($"Angaben gespeichert.", $"Details saved."));
                });
            }
            if (Button(new Rect(x + 236f, by, 140f, 44f), Loc.Tr($"Abbrechen", $"Cancel"), Btn.Ghost, Icon.None, true, 14))
            {
                // Cancel goes back immediately but clears the drafts only in the deferred action,
                // so this frame can still draw them without null checks.
                Later(() => { _meta = null; _metaOrigin = null; }); Back();
            }
            if (!ok)
            {
                // A missing title is reported before missing origin fields, so only one reason
                // shows at a time.
                string why = _meta.Title.Trim().Length == 0 ? Loc.Tr($"Ein Titel fehlt noch.", $"Still missing a title.")
                                                            : Loc.Tr($"Herkunft fehlt noch: ", $"Origin still missing: ")
                                                              + string.Join(", ", _metaOrigin.Missing());
                Label(new Rect(x + 392f, by, stageW - 416f, 44f), why, St(F.Hand, 16, Ws.Muted, TextAnchor.MiddleLeft, true));
            }
            by += 68f;
            BoxEnd("assetmeta", y, by);

            // The preview card needs more than 220 px next to the form. With w = 1200 and stageW =
            // 720, pvW = min(360, 444) = 360, so it is shown.
            float pvX = x + stageW + 36f, pvW = Mathf.Min(360f, w - stageW - 36f);
            if (pvW > 220f)
            {
                Label(new Rect(pvX, y, pvW, 26f), Loc.Tr($"So erscheint es im Workshop", $"How it shows in the workshop"),
                      St(F.Hand, 18, Ws.Accent));
                // The preview item is built from the draft values rather than from _asset.Data, so
                // the card reflects unsaved edits as the user types.
                var preview = new WorkshopAssets.Item
                {
                    Data = new WorkshopAssets.ItemFile
                    {
                        Id = _asset.Id, Title = _meta.Title, Author = _asset.Author, Category = _meta.Category,
                        Tags = _meta.TagList, Vertices = _asset.Data.Vertices, Size = _asset.Data.Size,
                        Origin = _metaOrigin,
                    },
                    File = _asset.File, Thumb = _asset.Thumb,
                    Votes = _asset.Votes, Subscribed = _asset.Subscribed, Mine = _asset.Mine,
                };
                var cr = new Rect(pvX, y + 34f, pvW, CardH(pvW));
                PreviewCard(cr, () => AssetCard(cr, preview));
            }
            return by;
        }

        // =====================================================================================
        //  LOBBYS FINDEN
        //
        //  Die offenen Lobbys mit Filtern nach Text, freien Plätzen, Modus und Region. Ein Klick auf
        //  eine Zeile öffnet ihre Details.
        // =====================================================================================

        private float DrawLobbyBrowse(float x, float y, float w)
        {
            // The browser is refreshed unforced on every draw; the forced refresh is reserved for
            // the Refresh button and retry actions.
            LobbyBrowser.Refresh(false);
            if (_lbDetailId.Length > 0)
            {
                // While a detail view is open, the cached lobby is replaced with the newest copy
                // from the list. If the lobby has vanished from the list, the old copy keeps being
                // shown.
                var fresh = LobbyBrowser.Items.FirstOrDefault(l => l != null && l.LobbyId == _lbDetailId);
                if (fresh != null) _lbDetail = fresh;
                if (_lbDetail != null) return DrawLobbyDetail(x, y, w, _lbDetail);
                // The id is cleared only when there is no cached lobby at all, which drops back to
                // the list.
                _lbDetailId = "";
            }

            string mine = MineLobbyLabel;
            // The button width follows its label: measured text width, rounded up, plus 58 px for
            // the icon and padding.
            float mineW = Mathf.Ceil(Measure(St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, true), mine)) + 58f;
            SectionTitle(x, y, w - 180f - mineW, Loc.Tr("Lobbys finden", "Find lobbies"), LobbyBrowser.StatusText());
            if (Button(new Rect(x + w - mineW, y + 4f, mineW, 34f), mine, Btn.Primary,
                       InLobbyRoom ? Icon.Send : Icon.Upload, true, 13))
            {
                Later(() => { _lobbyTab = LobbyTab.Mine; _scroll = Vector2.zero; });
            }
            if (Button(new Rect(x + w - mineW - 170f, y + 4f, 160f, 34f),
                       LobbyBrowser.Loading ? Loc.Tr("Lädt …", "Loading …") : Loc.Tr("Aktualisieren", "Refresh"),
                       Btn.Secondary, Icon.Rotate, !LobbyBrowser.Loading, 13))
            {
                LobbyBrowser.Refresh(true);
            }
            y += 52f;
            y += DrawJoinProgress(x, y, w);
            y += DrawLobbyFilters(x, y, w) + 14f;

            var rows = LobbyBrowser.Rows();
            // The empty states are checked in order: fetch error with nothing cached, first load
            // still running (FetchedAtUtc never set), lobbies present but all filtered out, and
            // truly no open lobby.
            if (rows.Count == 0)
            {
                if (LobbyBrowser.LastError != null && LobbyBrowser.Items.Count == 0)
                {
                    y += Empty(x, y, w, Icon.Cross, Loc.Tr("Lobby-Liste nicht erreichbar", "Lobby list unreachable"),
                               LobbyBrowser.StatusText(),
                               Loc.Tr("Erneut versuchen", "Try again"), () => LobbyBrowser.Refresh(true),
                               Loc.Tr("Mit Code beitreten", "Join with code"),
                               () => { _lobbyTab = LobbyTab.Code; _scroll = Vector2.zero; });
                }
                else if (LobbyBrowser.Loading && LobbyBrowser.FetchedAtUtc == DateTime.MinValue)
                {
                    y += Empty(x, y, w, Icon.Rotate, Loc.Tr("Lade Lobbys …", "Loading lobbies …"),
                               Loc.Tr("Frage den Peak-Workshop-Server nach offenen Lobbys.",
                                      "Asking the Peak Workshop server for open lobbies."),
                               null, null, null, null);
                }
                else if (LobbyBrowser.Items.Count > 0)
                {
                    int open = LobbyBrowser.Items.Count;
                    y += Empty(x, y, w, Icon.Search, Loc.Tr("Keine Lobby passt zum Filter", "No lobby matches the filter"),
                               Loc.Tr($"{open} Lobbys sind offen – lockere den Filter.",
                                      $"{open} lobbies are open – loosen the filter."),
                               Loc.Tr("Filter zurücksetzen", "Reset filter"), ResetLobbyFilter, null, null);
                }
                else
                {
                    y += Empty(x, y, w, Icon.Person, Loc.Tr("Gerade keine offene Lobby", "No open lobby right now"),
                               Loc.Tr("Private Lobbys stehen nie in der Liste – dafür gibt es den Beitrittscode. Oder mach selbst eine auf.",
                                      "Private lobbies are never listed – use their join code. Or open one yourself."),
                               Loc.Tr("Mit Code beitreten", "Join with code"),
                               () => { _lobbyTab = LobbyTab.Code; _scroll = Vector2.zero; },
                               MineLobbyLabel,
                               () => { _lobbyTab = LobbyTab.Mine; _scroll = Vector2.zero; });
                }
                return y;
            }

            // Rows are stacked with 8 px spacing, and LobbyRow always returns 96.
            foreach (var l in rows)
                y += LobbyRow(x, y, w, l, true) + 8f;
            return y;
        }

        /// <summary>
        /// An empty string means no restriction for the text, mode and region filters.
        /// </summary>
        private void ResetLobbyFilter()
        {
            LobbyBrowser.Filter       = "";
            LobbyBrowser.FilterFree   = false;
            LobbyBrowser.FilterTeams  = "";
            LobbyBrowser.FilterRegion = "";
        }

        /// <summary>Suchfeld und Filterchips (freie Plätze, Modus, Region – Regionen nur, wenn es mehr
        /// als eine gibt). Gibt die verbrauchte Höhe zurück.</summary>
        private float DrawLobbyFilters(float x, float y, float w)
        {
            float top = y;
            float fieldW = Mathf.Min(320f, w * 0.34f);
            LobbyBrowser.Filter = Field(new Rect(x, y, fieldW, 34f), LobbyBrowser.Filter, "pmf_lobby_filter",
                                        Loc.Tr("Karte, Name oder Host …", "Map, name or host …"), Icon.Search, 13);

            // Chip indexes are fixed: 0 is free slots, 1–4 map to the modes array (1 is all
            // modes), 5 is all regions, and 6 onward are the regions in the order Regions()
            // returns them.
            var chips = new List<string>
            {
                Loc.Tr("Freie Plätze", "Free slots"),
                Loc.Tr("Alle Modi", "All modes"),
                Loc.Tr("Koop", "Co-op"),
                Loc.Tr("Teams", "Teams"),
                Loc.Tr("Jeder gegen jeden", "Free for all"),
            };
            var regions = LobbyBrowser.Regions();
            // Region chips appear only with more than one region. With a single region, indexes 5
            // and up never occur.
            if (regions.Count > 1)
            {
                chips.Add(Loc.Tr("Alle Regionen", "All regions"));
                chips.AddRange(regions.Select(r => r.ToUpperInvariant()));
            }

            string[] modes = { "", "coop", "teams", "ffa" };
            // The selected-state lambda mirrors the index layout. For example, i = 3 is selected
            // when FilterTeams equals modes[2], "teams". Region comparison ignores case because
            // the chips show upper-case text.
            float chipsH = ChipFlow(new Rect(x + fieldW + 14f, y + 4f, w - fieldW - 14f, 200f), chips,
                i => i == 0 ? LobbyBrowser.FilterFree
                   : i <= 4 ? LobbyBrowser.FilterTeams == modes[i - 1]
                   : i == 5 ? LobbyBrowser.FilterRegion.Length == 0
                   : string.Equals(LobbyBrowser.FilterRegion, regions[i - 6], StringComparison.OrdinalIgnoreCase),
                out int clicked, 26f);

            if (clicked == 0) LobbyBrowser.FilterFree = !LobbyBrowser.FilterFree;
            else if (clicked >= 1 && clicked <= 4) LobbyBrowser.FilterTeams = modes[clicked - 1];
            else if (clicked == 5) LobbyBrowser.FilterRegion = "";
            else if (clicked > 5 && clicked - 6 < regions.Count) LobbyBrowser.FilterRegion = regions[clicked - 6];

            // The height is at least the 34 px search field, or the wrapped chip height plus its 4
            // px offset if that is taller.
            return Mathf.Max(34f, chipsH + 4f) + (y - top);
        }

        /// <summary>Eine Zeile der Lobbyliste: Bild, Name, Gastgeber, Karte und ob man sie hat, Spieler,
        /// Zustand und Modus. Unpassende Lobbys sind abgedunkelt und sagen warum.</summary>
        private float LobbyRow(float x, float y, float w, LobbyInfo l, bool open)
        {
            var row = new Rect(x, y, w, 96f);
            // Incompatible lobbies get a dark overlay, muted title text and a thumbnail drawn at
            // 0.55 alpha, with the reason shown in red below the map line.
            bool compatible = LobbyBrowser.Compatible(l, out string whyDe, out string whyEn);
            Fill(row, open && Hot(row) ? Ws.CardHover : Ws.Card, 12f);
            if (!compatible) Fill(row, new Color(0f, 0f, 0f, 0.25f), 12f);

            var thumbRect = new Rect(row.x + 10f, row.y + 10f, 136f, 76f);
            // Only non-expedition maps have a cached thumbnail, keyed by map id and revision.
            // Other rows get a generated cover keyed by map id, or by lobby id when there is no
            // map.
            Texture thumb = l.Map != null && !l.Map.IsExpedition ? ThumbCache.Get("map", l.Map.Id, l.Map.Rev) : null;
            Image(thumbRect,
                  thumb != null ? thumb : Cover("lobby:" + (l.Map?.Id ?? l.LobbyId), new List<Color> { Ws.Accent, Ws.Blue, Ws.Panel }),
                  8f, ScaleMode.ScaleAndCrop, compatible ? 1f : 0.55f);

            float textX = thumbRect.xMax + 16f;
            float sideW = Mathf.Min(300f, w * 0.34f);
            float textW = row.xMax - textX - sideW - 12f;
            Label(new Rect(textX, row.y + 10f, textW, 24f), TerminalText.Esc(LobbyName(l)),
                  St(F.Title, 17, compatible ? Ws.Text : Ws.Muted, TextAnchor.MiddleLeft, false, true));

            string host = Loc.Tr("Gastgeber: " + TerminalText.Esc(l.HostName), "Host: " + TerminalText.Esc(l.HostName));
            if (!string.IsNullOrEmpty(l.Region))
                host += " · " + l.Region.ToUpperInvariant() + (l.HostPingMs > 0 ? $" · {l.HostPingMs} ms" : "");
            Label(new Rect(textX, row.y + 34f, textW, 20f), host, St(F.Body, 12, Ws.Muted));

            string mapLine;
            Color mapColor = Ws.Muted;
            Icon mapIcon = Icon.Map;
            // The map line cases are checked in order: no map, map already present, expedition,
            // downloadable, not downloadable. Each case sets its own text, colour and icon.
            if (l.Map == null || l.Map.Id.Length == 0)
            {
                mapLine = Loc.Tr("Noch keine Karte gewählt", "No map selected yet");
            }
            else
            {
                string title = TerminalText.Esc(l.Map.Title.Length > 0 ? l.Map.Title : l.Map.Id);
                mapLine = l.Map.IsExpedition
                    ? Loc.Tr($"Expedition „{title}“ · {l.Map.Stages} Etappen", $"Expedition “{title}” · {l.Map.Stages} stages")
                    : Loc.Tr($"„{title}“ · Rev. {l.Map.Rev}", $"“{title}” · rev {l.Map.Rev}");
                if (LobbyBrowser.HasMap(l))
                {
                    mapLine += " · " + Loc.Tr("vorhanden ✓", "on disk ✓");
                    mapColor = Ws.Green; mapIcon = Icon.Check;
                }
                else if (l.Map.IsExpedition)
                {
                    mapLine += " · " + Loc.Tr("entsteht beim Beitritt", "assembled on join");
                    mapColor = Ws.Accent; mapIcon = Icon.Map;
                }
                else if (l.Downloadable)
                {
                    mapLine += " · " + Loc.Tr("Download " + ByteText.Size(l.Map.Size), "download " + ByteText.Size(l.Map.Size));
                    mapColor = Ws.Accent; mapIcon = Icon.Download;
                }
                else
                {
                    mapLine += " · " + Loc.Tr("nicht ladbar", "not downloadable");
                    mapColor = Ws.Red; mapIcon = Icon.Cross;
                }
            }
            IconAt(new Rect(textX, row.y + 60f, 16f, 16f), mapIcon, mapColor);
            Label(new Rect(textX + 22f, row.y + 56f, textW - 22f, 24f), mapLine, St(F.Body, 13, mapColor));
            if (!compatible)
                Label(new Rect(textX, row.y + 76f, textW, Gap), Loc.Tr(whyDe, whyEn), St(F.Body, 11, Ws.Red));

            float sideX = row.xMax - sideW - 10f;
            // A MaxPlayers of 0 means no limit: the lobby is never full and only the player count
            // is shown.
            bool full = l.MaxPlayers > 0 && l.Players >= l.MaxPlayers;
            string players = l.MaxPlayers > 0 ? $"{l.Players}/{l.MaxPlayers}" : l.Players.ToString();
            IconAt(new Rect(sideX, row.y + 14f, Gap, Gap), Icon.Person, full ? Ws.Red : Ws.Text);
            Label(new Rect(sideX + 24f, row.y + 10f, 100f, 26f), players,
                  St(F.Title, 17, full ? Ws.Red : Ws.Text, TextAnchor.MiddleLeft, false, true));

            string state = LobbyStateLabel(l);
            // Red for closed lobbies, accent for running ones, green for everything else.
            Color stateColor = LobbyBrowser.Closed(l) ? Ws.Red : LobbyBrowser.IsRunning(l) ? Ws.Accent : Ws.Green;
            Badge(row.xMax - 10f - BadgeWidth(state, 11), row.y + 14f, state, stateColor, true, 11);

            float badgeY = row.y + 44f, badgeX = sideX;
            // The friendly-fire badge appears only for team and free-for-all modes. Each badge
            // advances badgeX by its width plus 6 px.
            bool coop = LobbyBrowser.ModeOf(l) == "coop";
            badgeX += Badge(badgeX, badgeY, LobbyModeLabel(l), coop ? Ws.Muted : Ws.Blue, false, 11) + 6f;
            if (!coop)
                badgeX += Badge(badgeX, badgeY, l.FriendlyFire ? Loc.Tr("FF an", "FF on") : Loc.Tr("FF aus", "FF off"),
                                l.FriendlyFire ? Ws.Red : Ws.Muted, false, 11) + 6f;
            // The private badge shows for lobbies with a join code or with unlisted or private
            // visibility.
            if (l.HasCode || l.Visibility == "unlisted" || l.Visibility == "private")
                Badge(badgeX, badgeY, Loc.Tr("Privat", "Private"), Ws.Accent, false, 11);

            if (open && compatible)
                Label(new Rect(sideX, row.y + 68f, sideW, Gap), Loc.Tr("Details und beitreten ›", "Details and join ›"),
                      St(F.Body, 12, Ws.Faint));

            // A click opens the details even for incompatible rows. The change is deferred through
            // Later, and the leave confirmation is reset.
            if (open && Click(row, 0))
            {
                var pick = l;
                Later(() =>
                {
                    _lbDetailId = pick.LobbyId;
                    _lbDetail = pick;
                    _lbConfirmLeave = false;
                    _scroll = Vector2.zero;
                });
            }
            return 96f;
        }

        /// <summary>Ob ein Beitritt gerade läuft oder auf eine Entscheidung wartet (Idle/Failed/Canceled/InRoom
        /// zählen als frei).</summary>
        private static bool JoinBusy
        {
            get
            {
                // Any stage other than Idle, Failed, Canceled or InRoom counts as busy.
                var s = JoinFlow.Stage;
                return s != JoinStage.Idle && s != JoinStage.Failed && s != JoinStage.Canceled
                    && s != JoinStage.InRoom;
            }
        }

        /// <summary>
        /// Lobbies without a name are labelled after their host.
        /// </summary>
        private static string LobbyName(LobbyInfo l)
            => l.Name.Length == 0 ? Loc.Tr("Lobby von " + l.HostName, l.HostName + "’s lobby") : l.Name;

        /// <summary>Beschriftung des Beitrittsschalters. Hat man die Karte schon oder ist es eine
        /// Expedition, heißt er schlicht Beitreten.</summary>
        private static string JoinLabel(LobbyInfo l, bool has)
            => has || l.Map?.IsExpedition == true
                ? Loc.Tr("Beitreten", "Join")
                : Loc.Tr("Herunterladen & beitreten (" + ByteText.Size(l.Map?.Size ?? 0) + ")",
                         "Download & join (" + ByteText.Size(l.Map?.Size ?? 0) + ")");


        /// <summary>Der Spielmodus der Lobby als Anzeigetext.</summary>
        private static string LobbyModeLabel(LobbyInfo l) => LobbyBrowser.ModeOf(l) switch
        {
            "teams" => Loc.Tr("Teams", "Teams"),
            "ffa"   => Loc.Tr("Jeder gegen jeden", "Free for all"),
            _       => Loc.Tr("Koop", "Co-op"),
        };

        /// <summary>Das Zustandsabzeichen der Lobby; laufende und ladende Lobbys zeigen zusätzlich, ob sie
        /// geschlossen sind.</summary>
        private static string LobbyStateLabel(LobbyInfo l)
        {
            // A null state becomes an empty string and is matched case-insensitively, so a missing
            // or unknown state falls through to WAITING.
            switch ((l.State ?? "").ToLowerInvariant())
            {
                case "running": return LobbyBrowser.Closed(l) ? Loc.Tr("LÄUFT · ZU", "RUNNING · CLOSED") : Loc.Tr("LÄUFT", "RUNNING");
                case "loading": return LobbyBrowser.Closed(l) ? Loc.Tr("LÄDT · ZU", "LOADING · CLOSED") : Loc.Tr("LÄDT", "LOADING");
                default:        return Loc.Tr("WARTET", "WAITING");      // waiting + alles Unbekannte
            }
        }
    }
}
