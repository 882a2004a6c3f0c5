/*
 * Draws the online-publishing box for one piece of the user's own content (asset, item or NPC) and
 * runs the chain that publishes it together with the unpublished own content it uses. The box
 * reads the content's online link and the single shared publish job in MapPublisher.Current, and
 * starts a chain when the publish button is clicked. PublishWithDeps only fills the _chain*
 * fields; PumpPublishChain must then be called repeatedly to advance them. It publishes one entry
 * at a time, renders missing thumbnails first, and keeps the main entry last. The first failure
 * drops the rest of the chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // Veröffentlichmaske eines eigenen Inhalts (Asset, Item, NPC): Status, Fortschritt, Fehler, Sichtbarkeit und Hochladen.
        private float ContentPublishBox(string box, string kind, string dir, string id, string title, string description, List<string> tags, bool originOk, string loadError, Action openOrigin, Action renderThumb, float rx, float ry, float rightW) {
            // The box's starting y is kept so BoxEnd can size the background from here down to the
            // final ry.
            float top = ry;
            BoxBg(box, rx, ry, rightW, default(Color?), 12f);
            ry += Gap;
            // Content is inset 20 px on each side, so the usable width is rightW minus 40.
            float x = rx + 20f;
            float w = rightW - 40f;
            float y = ry;
            // Any kind other than "asset" or "npc" falls through to the item wording in the texts
            // below.
            bool isAsset = kind == "asset";
            bool isNpc = kind == "npc";

            // The link is null while the content has never been published; changed reports local
            // edits made since the published revision.
            OnlineLink link = ContentPublisher.State(kind, dir, out bool changed);
            // The key combines folder, online id and visibility. The Private/Public chips are
            // reset only when one of these changes, for example when another content is selected
            // or a publish changes the visibility. Redrawing the same content keeps the user's
            // chip choice. Unpublished content defaults to private.
            string key = dir + "|" + link?.Id + "|" + link?.Visibility;
            if (!string.Equals(_cpubDir, key, StringComparison.OrdinalIgnoreCase)) {
                _cpubDir = key;
                _cpubPrivate = link == null || link.Private;
            }

            Caps(new Rect(x, y, w, 16f), Loc.Tr("Online-Workshop", "Online workshop"), default(Color?));
            y += 24f;

            string state;
            if (link == null) {
                if (isNpc) {
                    state = Loc.Tr("Nur lokal – noch nicht veröffentlicht. Veröffentlicht können andere den NPC samt Modell und Beute laden und in eigene Karten setzen.", "Local only – not published yet. Once published, others can download the NPC with model and loot and put it in their own maps.");
                } else if (isAsset) {
                    state = Loc.Tr("Nur lokal – noch nicht veröffentlicht. Veröffentlicht können andere das Asset laden und in eigenen Karten verwenden.", "Local only – not published yet. Once published, others can download the asset and use it in their own maps.");
                } else {
                    state = Loc.Tr("Nur lokal – noch nicht veröffentlicht. Veröffentlicht können andere das Item laden und in eigenen Karten verwenden.", "Local only – not published yet. Once published, others can download the item and use it in their own maps.");
                }
            } else if (changed) {
                state = Loc.Tr(
                    string.Format("Online als „{0}“ (Rev {1}), seitdem lokal geändert.", TerminalText.Esc(link.Id), link.Rev),
                    string.Format("Online as “{0}” (rev {1}), changed locally since.", TerminalText.Esc(link.Id), link.Rev));
            } else {
                state = Loc.Tr(
                    string.Format("Online als „{0}“ · Rev {1} · {2}", TerminalText.Esc(link.Id), link.Rev, link.Private ? "privat" : "öffentlich"),
                    string.Format("Online as “{0}” · rev {1} · {2}", TerminalText.Esc(link.Id), link.Rev, link.Private ? "private" : "public"));
            }
            // Local changes since the last revision are shown in red. Other states are shown
            // muted.
            GUIStyle stateStyle = St(F.Body, 13, changed ? Ws.Red : Ws.Muted, TextAnchor.UpperLeft, true, false);
            // Wrapped text height is measured at width w so the next row starts below it and
            // doesn't overlap it.
            float stateH = Height(stateStyle, state, w);
            Label(new Rect(x, y, w, stateH), state, stateStyle);
            y += stateH + 10f;

            // A missing origin only adds this warning and a shortcut. The publish button further
            // down is not disabled by it, so the server's rejection arrives as a failed job.
            if (!originOk) {
                string missing = isNpc
                    ? Loc.Tr("Ein Modell oder Item des NPCs hat keine vollständige Herkunft (wer, Quelle, Lizenz) – so nimmt der Server nichts an.", "A model or item of the enemy has no complete origin (who, source, license) – the server won’t accept it like this.")
                    : Loc.Tr("Ohne vollständige Herkunft (wer, Quelle, Lizenz) nimmt der Server nichts an.", "The server won’t accept it without a complete origin (who, source, license).");
                GUIStyle missingStyle = St(F.Body, 12, Ws.Red, TextAnchor.UpperLeft, true, false);
                float missingH = Height(missingStyle, missing, w);
                Label(new Rect(x, y, w, missingH), missing, missingStyle);
                y += missingH + 6f;
                string originLabel = isNpc ? Loc.Tr("Was fehlt?", "What’s missing?") : Loc.Tr("Herkunft & Lizenz nachtragen", "Add origin & license");
                if (Button(new Rect(x, y, w, 34f), originLabel, Btn.Secondary, Icon.Pencil, true, 14, false, false)) {
                    Later(openOrigin);
                }
                y += 42f;
            }

            PublishJob job = MapPublisher.Current;
            // The global job belongs to this box only if both kind and folder match. Folder names
            // are compared case-insensitively.
            bool ours = job != null && job.Kind == kind && string.Equals(job.MapDir, dir, StringComparison.OrdinalIgnoreCase);

            // While our job runs, the box shows only progress and a cancel button and returns
            // early. Visibility and the publish button are skipped.
            if (ours && job.Running) {
                TransferProgress progress = job.Progress;
                Label(new Rect(x, y, w, 20f), TerminalText.Esc(progress.StepText()), St(F.Body, 14, Ws.Text, TextAnchor.MiddleLeft, false, false));
                y += 24f;
                Rect bar = new Rect(x, y, w, 10f);
                Fill(bar, Ws.Inset, 5f);
                // At fraction 0 no fill is drawn. Any positive fraction gets at least 10 px so it
                // stays visible. Example: width 300 and fraction 0.02 would give 6 px, which is
                // raised to 10.
                float fraction = Mathf.Clamp01(progress.Fraction01);
                if (fraction > 0f) {
                    Fill(new Rect(bar.x, bar.y, Mathf.Max(10f, bar.width * fraction), bar.height), Ws.Blue, 5f);
                }
                y += 16f;
                string detail = TerminalText.Esc(progress.DetailText() ?? "");
                if (detail.Length > 0) {
                    GUIStyle detailStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
                    float detailH = Height(detailStyle, detail, w);
                    Label(new Rect(x, y, w, detailH), detail, detailStyle);
                    y += detailH + 6f;
                }
                string cancelLabel = job.CancelRequested ? Loc.Tr("Wird abgebrochen …", "Canceling …") : Loc.Tr("Abbrechen", "Cancel");
                // The cancel button is disabled once a cancel has been requested, so it can't be
                // sent twice.
                if (Button(new Rect(x, y, w, 34f), cancelLabel, Btn.Ghost, Icon.Cross, !job.CancelRequested, 14, false, false)) {
                    MapPublisher.Cancel(job);
                }
                y += 42f;
                ry = y + 8f;
                BoxEnd(box, top, ry);
                // The returned value is the next free y, with 16 px of spacing below the box.
                return ry + 16f;
            }

            // Ergebnis eines abgeschlossenen Auftrags nur einmal melden.
            if (ours && !ReferenceEquals(_cpubSeen, job)) {
                // The job object is remembered by reference, so each finished job produces its
                // chat message only once, however often the box is redrawn. A job that ends
                // neither Done nor Failed produces no message.
                _cpubSeen = job;
                ContentPublisher.Forget(dir);
                if (job.Stage == PublishStage.Done) {
                    if (job.Duplicate) {
                        Say(Loc.Tr("Schon online – nichts Neues hochgeladen.", "Already online – nothing new uploaded."), false);
                    } else {
                        // If Result is null, the id and revision come out blank. The job's
                        // "unlisted" visibility is reported as private.
                        Say(Loc.Tr(
                            string.Format("Veröffentlicht als „{0}“: Rev {1} ({2}).", job.Result?.Id, job.Result?.Rev, job.Visibility == "unlisted" ? "privat" : "öffentlich"),
                            string.Format("Published as “{0}”: rev {1} ({2}).", job.Result?.Id, job.Result?.Rev, job.Visibility == "unlisted" ? "private" : "public")), false);
                    }
                } else if (job.Stage == PublishStage.Failed) {
                    Say(PublishError(job), true);
                }
            }

            // Unlike the one-time message above, this error stays visible for as long as the
            // failed job remains the current one.
            if (ours && job.Stage == PublishStage.Failed) {
                string error = TerminalText.Esc(PublishError(job));
                GUIStyle errorStyle = St(F.Body, 13, Ws.Red, TextAnchor.UpperLeft, true, false);
                float errorH = Height(errorStyle, error, w);
                Label(new Rect(x, y, w, errorH), error, errorStyle);
                y += errorH + 8f;
                // This button appears only when origin is already complete. Otherwise the origin
                // button above is already shown.
                if (job.ErrorCode == "origin_missing" && originOk) {
                    if (Button(new Rect(x, y, w, 34f), Loc.Tr("Herkunft & Lizenz bearbeiten", "Edit origin & license"), Btn.Secondary, Icon.Pencil, true, 14, false, false)) {
                        Later(openOrigin);
                    }
                    y += 42f;
                } else if (job.ErrorCode == "thumb_missing" || job.ErrorCode == "thumb_invalid" || job.ErrorCode == "thumb_too_large") {
                    string renderLabel = isAsset ? Loc.Tr("Vorschaubild neu rendern", "Re-render thumbnail") : Loc.Tr("Bild & Symbol neu rendern", "Re-render image & icon");
                    if (Button(new Rect(x, y, w, 34f), renderLabel, Btn.Secondary, Icon.Camera, true, 14, false, false)) {
                        Later(renderThumb);
                    }
                    y += 42f;
                }
            }

            if (ours && job.Stage == PublishStage.Done && job.Warnings.Count > 0) {
                // At most the first three warnings are joined into one line.
                string notes = TerminalText.Esc(Loc.Tr("Hinweise: ", "Notes: ") + string.Join(" · ", job.Warnings.Take(3)));
                GUIStyle notesStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
                float notesH = Height(notesStyle, notes, w);
                Label(new Rect(x, y, w, notesH), notes, notesStyle);
                y += notesH + 8f;
            }

            // Two chips share the width with an 8 px gap. Example: w = 300 gives two chips 146 px
            // wide.
            float half = (w - 8f) * 0.5f;
            if (Chip(new Rect(x, y, half, 30f), Loc.Tr("Öffentlich", "Public"), !_cpubPrivate, default(Color?), Icon.Eye)) {
                _cpubPrivate = false;
            }
            if (Chip(new Rect(x + half + 8f, y, half, 30f), Loc.Tr("Privat", "Private"), _cpubPrivate, default(Color?), Icon.None)) {
                _cpubPrivate = true;
            }
            y += 36f;

            string visibilityText;
            if (_cpubPrivate) {
                // For items, an extra sentence notes that the item's own 3D asset is published
                // too.
                visibilityText = Loc.Tr("Privat: nicht in Listen und Suche, nur unter „Meine Sachen“. Karten, die es enthalten, bringen es trotzdem mit.", "Private: not in lists or search, only under “My stuff”. Maps that contain it still bring it along.")
                    + (kind == "item" ? Loc.Tr(" Das eigene 3D-Asset des Items wird mitveröffentlicht (auch privat).", " The item’s own 3D asset is published along (private too).") : "");
            } else if (isNpc) {
                visibilityText = Loc.Tr("Öffentlich: jeder findet den NPC im Workshop und kann ihn in eigenen Karten verwenden.", "Public: everyone can find the NPC in the workshop and use it in their own maps.");
            } else if (isAsset) {
                visibilityText = Loc.Tr("Öffentlich: jeder findet das Asset im Workshop und kann es in eigenen Karten verwenden.", "Public: everyone can find the asset in the workshop and use it in their own maps.");
            } else {
                visibilityText = Loc.Tr("Öffentlich: jeder findet das Item im Workshop und kann es in eigenen Karten verwenden. Sein eigenes 3D-Asset wird mitveröffentlicht.", "Public: everyone can find the item in the workshop and use it in their own maps. Its own 3D asset is published along.");
            }
            GUIStyle visibilityStyle = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true, false);
            float visibilityH = Height(visibilityStyle, visibilityText, w);
            Label(new Rect(x, y, w, visibilityH), visibilityText, visibilityStyle);
            y += visibilityH + 8f;

            // Publishing is blocked while any job runs, not only ours, or while a chain is active.
            // A load error also disables the button.
            bool busy = (job != null && job.Running) || _chainDeps != null;
            string chain = ChainStatus(dir);
            if (chain != null) {
                GUIStyle chainStyle = St(F.Body, 13, Ws.Blue, TextAnchor.UpperLeft, true, false);
                float chainH = Height(chainStyle, chain, w);
                Label(new Rect(x, y, w, chainH), chain, chainStyle);
                y += chainH + 6f;
            }

            // Never published gives "publish online", locally changed gives "publish again", and
            // unchanged gives "new revision". The first two use the primary button style.
            string publishLabel = link == null
                ? Loc.Tr("ONLINE VERÖFFENTLICHEN", "PUBLISH ONLINE")
                : changed
                    ? Loc.Tr("ERNEUT VERÖFFENTLICHEN", "PUBLISH AGAIN")
                    : Loc.Tr("NEUE REVISION VERÖFFENTLICHEN", "PUBLISH NEW REVISION");
            if (Button(new Rect(x, y, w, 44f), publishLabel, changed || link == null ? Btn.Primary : Btn.Secondary, Icon.Upload, !busy && loadError == null, 15, true, false)) {
                // Title, description, tags and visibility are captured at click time. ToList
                // copies the tags so later edits to the caller's list don't reach the job. Private
                // maps to "unlisted".
                PublishMeta meta = new PublishMeta {
                    Title = title,
                    Description = description,
                    Tags = (tags ?? new List<string>()).ToList(),
                    Visibility = _cpubPrivate ? "unlisted" : "public"
                };
                Later(() => {
                    // Dependencies are collected only for items: the item's own unpublished source
                    // asset, found via the entry whose folder matches. Other kinds start a chain
                    // containing only themselves.
                    List<PublishDep> deps = kind == "item"
                        ? ItemPublishDeps(WorkshopItems.Items.FirstOrDefault(e => string.Equals(e.Dir, dir, StringComparison.OrdinalIgnoreCase)))
                        : new List<PublishDep>();
                    Plugin.Log.LogInfo("[Forge] Workshop: Veröffentlichen von " + kind + " '" + id + "' (" + meta.Visibility + ") angestoßen.");
                    // PublishContentChain appends this content as the main entry, so it is
                    // uploaded after its dependencies.
                    PublishContentChain(kind, dir, id, meta, deps);
                });
            }
            y += 52f;

            // Shown when the block is caused by a job for other content or by a chain with no job
            // of ours.
            if (busy && !ours) {
                Label(new Rect(x, y, w, Gap), Loc.Tr("Gerade wird etwas anderes veröffentlicht.", "Something else is being published."), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, false, false));
                y += 22f;
            }

            // The management buttons are laid out below, and their end y becomes the box's bottom.
            y = OnlineManageButtons(kind, dir, link, title, x, y, w);
            ry = y + 8f;
            BoxEnd(box, top, ry);
            return ry + 16f;
        }

        private string ChainStatus(string mainDir) {
            // Returns null when no chain is active or the chain belongs to another main folder, so
            // only the box that started it shows progress.
            if (_chainDeps == null || !string.Equals(_chainMainDir, mainDir, StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            // The index is clamped to the last entry because _chainIdx can already equal Count
            // after the last step, before the pump clears the chain. Example: with 3 entries and
            // index 3, entry 2 is shown.
            PublishDep current = _chainDeps[Mathf.Min(_chainIdx, _chainDeps.Count - 1)];
            bool rendering = string.Equals(_chainThumbFor, current.Dir, StringComparison.OrdinalIgnoreCase);
            // For the main entry, a line appears only while its thumbnail is being rendered. Its
            // upload progress is shown by the job display instead.
            if (current.Main) {
                return rendering ? Loc.Tr("Rendere das fehlende Vorschaubild …", "Rendering the missing thumbnail …") : null;
            }
            if (rendering) {
                // The counter is 1-based: index 0 of 3 reads as (1/3).
                return Loc.Tr(
                    string.Format("Rendere Vorschaubild für „{0}“ ({1}/{2}) …", current.Title, _chainIdx + 1, _chainDeps.Count),
                    string.Format("Rendering thumbnail for “{0}” ({1}/{2}) …", current.Title, _chainIdx + 1, _chainDeps.Count));
            }
            return Loc.Tr(
                string.Format("Veröffentliche zuerst genutzte Inhalte ({0}/{1}): „{2}“ …", _chainIdx + 1, _chainDeps.Count, current.Title),
                string.Format("Publishing used content first ({0}/{1}): “{2}” …", _chainIdx + 1, _chainDeps.Count, current.Title));
        }

        private static bool Unpublished(string kind, string dir) {
            // An empty folder, or any exception while reading state, counts as not unpublished, so
            // such content never becomes a dependency.
            if (string.IsNullOrEmpty(dir)) {
                return false;
            }
            try {
                return ContentPublisher.State(kind, dir, out _) == null;
            } catch {
                return false;
            }
        }

        // Alle eigenen, noch unveröffentlichten Inhalte, die eine Karte nutzt; NPC-Typen der Karte werden dafür zuerst als Paket geteilt.
        private List<PublishDep> MapPublishDeps(WorkshopLibrary.Entry map) {
            // Without a map or a folder, the result is an empty list, which makes the caller
            // publish the map alone.
            List<PublishDep> deps = new List<PublishDep>();
            if (map == null || map.Dir == null) {
                return deps;
            }
            // The contents cache is invalidated first so the uses reflect the map's current state.
            MapContents.Invalidate();
            foreach (MapContents.Use use in MapContents.For(map)) {
                // Only own assets qualify: not downloaded, not read-only and still unpublished.
                if (use.A != null && use.A.Mine && !use.A.Downloaded && !use.A.ReadOnly && Unpublished("asset", use.A.Dir)) {
                    Add(deps, "asset", use.A.Dir, use.A.Id, use.A.Title, use.A.Description, use.A.Tags);
                }
                if (use.I != null && use.I.Mine && !use.I.Downloaded && !use.I.ReadOnly) {
                    // An item's source asset is added before the item itself, so the asset is
                    // uploaded first.
                    foreach (PublishDep dep in ItemPublishDeps(use.I)) {
                        Add(deps, dep.Kind, dep.Dir, dep.Id, dep.Title, dep.Description, dep.Tags);
                    }
                    if (Unpublished("item", use.I.Dir)) {
                        Add(deps, "item", use.I.Dir, use.I.Id, use.I.Title, use.I.Description, use.I.Tags);
                    }
                }
            }

            // NPC types placed in the map are gathered for packaging. This happens only for own,
            // non-downloaded maps.
            List<NpcTypeSpec> npcTypes = MapContents.For(map).Where(u => u.T != null).Select(u => u.T).ToList();
            if (npcTypes.Count > 0 && map.Mine && !map.Downloaded) {
                PeakMap loaded = null;
                try {
                    // Types are taken from the parsed map.json. If it can't be read, sharing is
                    // skipped with a warning and only already existing NPC packages are considered
                    // below.
                    if (MapLoader.TryLoad(Path.Combine(map.Dir, "map.json"), out PeakMap parsed, out List<string> _)) {
                        loaded = parsed;
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogWarning("[Forge] Mitveröffentlichen: map.json von '" + map.Id + "' nicht lesbar: " + ex.Message);
                }
                if (loaded?.Npcs != null) {
                    foreach (NpcTypeSpec type in npcTypes) {
                        // Each used type is matched case-insensitively by id. Types missing from
                        // the file are skipped.
                        NpcTypeSpec spec = loaded.Npcs.Types.FirstOrDefault(s => string.Equals(s.Id, type.Id, StringComparison.OrdinalIgnoreCase));
                        if (spec == null) {
                            continue;
                        }
                        WorkshopNpcs.Entry shared = WorkshopNpcs.Share(loaded, map.Dir, spec, out string shareError);
                        if (shared == null) {
                            Plugin.Log.LogWarning("[Forge] Mitveröffentlichen: NPC-Typ '" + type.Id + "' ließ sich nicht als Paket teilen: " + shareError);
                        } else {
                            Plugin.Log.LogInfo("[Forge] Mitveröffentlichen: NPC-Typ '" + type.Id + "' als Paket '" + shared.Id + "' geteilt.");
                        }
                    }
                    // Both caches are invalidated after sharing so the next For call sees the
                    // newly created NPC packages.
                    WorkshopNpcs.Invalidate();
                    MapContents.Invalidate();
                }
            }

            // NPC packages are added after assets and items. This includes packages used by the
            // map and own packages whose SourceMap names this map.
            foreach (MapContents.Use use in MapContents.For(map)) {
                if (use.N != null && use.N.Mine && !use.N.Downloaded && use.N.Dir != null && Unpublished("npc", use.N.Dir)) {
                    Add(deps, "npc", use.N.Dir, use.N.Id, use.N.Title, use.N.Data?.Description ?? "", use.N.Data?.Tags);
                }
            }
            foreach (WorkshopNpcs.Entry npc in WorkshopNpcs.Items) {
                if (npc.Mine && !npc.Downloaded && npc.Dir != null
                    && string.Equals(npc.Data?.SourceMap, map.Id, StringComparison.OrdinalIgnoreCase)
                    && Unpublished("npc", npc.Dir)) {
                    Add(deps, "npc", npc.Dir, npc.Id, npc.Title, npc.Data?.Description ?? "", npc.Data?.Tags);
                }
            }
            return deps;
        }

        private static List<PublishDep> ItemPublishDeps(WorkshopItems.Entry item) {
            // Returns an empty list when the item has no source asset, or when its source or model
            // is a game model.
            List<PublishDep> deps = new List<PublishDep>();
            string source = item?.Def?.SourceAsset;
            if (string.IsNullOrEmpty(source) || LorviNex.Build.Items.GameModels.Is(source) || LorviNex.Build.Items.GameModels.Is(item.Def.Model)) {
                return deps;
            }
            WorkshopAssets.Item asset = WorkshopAssets.Find(source);
            // The asset is added only when it is the user's own, not downloaded, not read-only and
            // still unpublished.
            if (asset != null && asset.Mine && !asset.Downloaded && !asset.ReadOnly && Unpublished("asset", asset.Dir)) {
                Add(deps, "asset", asset.Dir, asset.Id, asset.Title, asset.Description, asset.Tags);
            }
            return deps;
        }

        private static void Add(List<PublishDep> list, string kind, string dir, string id, string title, string description, List<string> tags) {
            // Entries are de-duplicated by folder, case-insensitively. The first occurrence wins,
            // which keeps the earlier position in the upload order.
            if (list.Any(d => string.Equals(d.Dir, dir, StringComparison.OrdinalIgnoreCase))) {
                return;
            }
            list.Add(new PublishDep {
                Kind = kind,
                Dir = dir,
                Id = id,
                Title = string.IsNullOrWhiteSpace(title) ? id : title,
                Description = description ?? "",
                Tags = tags != null ? tags.ToList() : new List<string>()
            });
        }

        private void PublishWithDeps(List<PublishDep> deps, string visibility, string what, string mainDir, Action final) {
            // With nothing to publish, final runs at once and no chain state is touched.
            if (deps == null || deps.Count == 0) {
                final?.Invoke();
                return;
            }
            // All chain fields are overwritten here. The pump then drives the chain from index 0,
            // with no job and no thumbnail render pending.
            _chainDeps = deps;
            _chainIdx = 0;
            _chainJob = null;
            _chainVisibility = visibility;
            _chainWhat = what;
            _chainMainDir = mainDir;
            _chainFinal = final;
            _chainThumbFor = null;
            // Only non-main entries count as used content. The announcement appears only when
            // there is at least one.
            int usedCount = deps.Count(d => !IsMain(d));
            Plugin.Log.LogInfo("[Forge] Workshop: „" + what + "“ veröffentlichen, Kette: "
                + string.Join(", ", deps.Select(d => d.Kind + " '" + d.Id + "'")) + " (" + visibility + ").");
            if (usedCount > 0) {
                Say(Loc.Tr(
                    string.Format("Veröffentliche zuerst {0} genutzte Inhalte, dann „{1}“ …", usedCount, what),
                    string.Format("Publishing {0} used items first, then “{1}” …", usedCount, what)), false);
            }
        }

        private void PublishContentChain(string kind, string dir, string id, PublishMeta meta, List<PublishDep> deps) {
            // The caller's list is extended in place. The main entry always goes last, so the
            // chain is never empty and the main content waits for its dependencies.
            List<PublishDep> chain = deps ?? new List<PublishDep>();
            chain.Add(new PublishDep {
                Kind = kind,
                Dir = dir,
                Id = id,
                Title = string.IsNullOrWhiteSpace(meta.Title) ? id : meta.Title,
                Description = meta.Description ?? "",
                Tags = meta.Tags ?? new List<string>(),
                Main = true
            });
            // No final action is passed: the chain ends with the main content's own upload.
            PublishWithDeps(chain, meta.Visibility, meta.Title, dir, null);
        }

        private bool IsMain(PublishDep d) {
            return d.Main;
        }

        // Fehlt ein Vorschaubild (beim Item auch das Symbol), wird es vor dem Hochladen gerendert; nach 25 s geht es ohne weiter.
        private bool ThumbReady(PublishDep d) {
            // Items need both thumb.png and icon.png. Other kinds need only thumb.png.
            bool hasImages = File.Exists(Path.Combine(d.Dir, "thumb.png"))
                && (d.Kind != "item" || File.Exists(Path.Combine(d.Dir, "icon.png")));
            bool renderingThis = string.Equals(_chainThumbFor, d.Dir, StringComparison.OrdinalIgnoreCase);
            // Ready when the images exist and either no render was started for this entry or the
            // viewer has finished it.
            if (hasImages && (!renderingThis || !Viewer.Busy)) {
                return true;
            }
            if (!renderingThis) {
                // If the viewer is busy with something else, the entry waits without claiming a
                // render slot.
                if (Viewer.Busy) {
                    return false;
                }
                // Folder and start time are recorded so later calls recognise this render and can
                // time it out.
                _chainThumbFor = d.Dir;
                _chainThumbSince = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo("[Forge] Workshop: " + d.Kind + " '" + d.Id + "' hat kein Vorschaubild – wird vor dem Hochladen gerendert.");
                try {
                    if (d.Kind == "asset") {
                        WorkshopAssets.Item asset = WorkshopAssets.Items.FirstOrDefault(x => Same(x.Dir, d.Dir));
                        if (asset != null) {
                            RenderThumb(asset, false);
                        }
                    } else if (d.Kind == "item") {
                        WorkshopItems.Entry item = WorkshopItems.Items.FirstOrDefault(x => Same(x.Dir, d.Dir));
                        if (item != null) {
                            RenderItemImages(item, false);
                        }
                    } else if (d.Kind == "npc") {
                        WorkshopNpcs.Entry npc = WorkshopNpcs.Items.FirstOrDefault(x => Same(x.Dir, d.Dir));
                        if (npc != null) {
                            RenderNpcThumb(npc, false);
                        }
                    }
                } catch (Exception ex) {
                    Plugin.Log.LogWarning("[Forge] Vorschaubild für '" + d.Id + "': " + ex.Message);
                }
                return false;
            }
            // An entry whose render started at 100.0 s is let through at any call after 125.0 s,
            // even if the images are still missing.
            return Time.realtimeSinceStartup - _chainThumbSince > 25f;
        }

        private static bool Same(string a, string b) {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private void PumpPublishChain() {
            if (_chainDeps == null) {
                return;
            }
            PublishJob job = _chainJob;
            // A finished job is evaluated exactly once, because _chainJob is cleared before the
            // next one starts.
            if (job != null) {
                if (job.Running) {
                    return;
                }
                PublishDep done = _chainDeps[_chainIdx];
                ContentPublisher.Forget(done.Dir);
                // If the main entry failed or was canceled, the chain is dropped without a message
                // of its own.
                if (job.Stage != PublishStage.Done && done.Main) {
                    _chainDeps = null;
                    _chainJob = null;
                    _chainFinal = null;
                    return;
                }
                // A failed or canceled dependency stops the chain, so the main content is never
                // published with an unpublished dependency. Cancellation is reported with the
                // reason "canceled".
                if (job.Stage != PublishStage.Done) {
                    string reason = job.Stage == PublishStage.Failed ? PublishError(job) : Loc.Tr("abgebrochen", "canceled");
                    Plugin.Log.LogWarning("[Forge] Workshop: Mitveröffentlichen von " + done.Kind + " '" + done.Id + "' gescheitert (" + reason + ") – „" + _chainWhat + "“ bleibt unveröffentlicht.");
                    Say(Loc.Tr(
                        "„" + done.Title + "“ ließ sich nicht veröffentlichen: " + reason + " – „" + _chainWhat + "“ wurde darum nicht veröffentlicht.",
                        "“" + done.Title + "” couldn’t be published: " + reason + " – so “" + _chainWhat + "” wasn’t published."), true);
                    _chainDeps = null;
                    _chainJob = null;
                    _chainFinal = null;
                    return;
                }
                // Only a successful job advances to the next entry.
                _chainIdx++;
                _chainJob = null;
            }

            // Nothing new starts while any publish job is running, including one not started by
            // this chain.
            if (MapPublisher.Current != null && MapPublisher.Current.Running) {
                return;
            }

            if (_chainIdx >= _chainDeps.Count) {
                // The chain is cleared before final runs, so an exception in final can't leave it
                // stuck, and final may start a new chain.
                Action final = _chainFinal;
                _chainDeps = null;
                _chainFinal = null;
                try {
                    final?.Invoke();
                } catch (Exception ex) {
                    Plugin.Log.LogError("[Forge] Workshop: Veröffentlichen nach der Kette: " + ex);
                    Say(ex.Message, true);
                }
                return;
            }

            PublishDep next = _chainDeps[_chainIdx];
            // The upload waits until the thumbnail is present or the render has timed out.
            if (!ThumbReady(next)) {
                return;
            }
            // The render marker is cleared before uploading so ChainStatus stops reporting a
            // render.
            _chainThumbFor = null;
            Plugin.Log.LogInfo(string.Format("[Forge] Workshop: {0} {1}/{2}: {3} '{4}' ({5}).",
                next.Main ? "veröffentlichen" : "mitveröffentlichen", _chainIdx + 1, _chainDeps.Count, next.Kind, next.Id, _chainVisibility));
            _chainJob = ContentPublisher.Publish(next.Kind, next.Dir, new PublishMeta {
                Title = next.Title,
                Description = next.Description,
                Tags = next.Tags,
                Visibility = _chainVisibility
            }, true, true);
            // If no job could be created, the chain is dropped and the entry is reported as
            // unpublishable.
            if (_chainJob == null) {
                _chainDeps = null;
                _chainFinal = null;
                Say(Loc.Tr("„" + next.Title + "“ ließ sich nicht veröffentlichen.", "“" + next.Title + "” couldn’t be published."), true);
            }
        }

        private int TrashCount {
            get {
                // Returns -1 when no trash scan exists, which distinguishes "not scanned" from an
                // empty trash.
                return _trashScan?.Entries.Count ?? -1;
            }
        }
    }
}
