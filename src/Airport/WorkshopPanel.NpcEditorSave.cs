/*
 * Draws the NPC editor's metadata and save steps, its animation-borrowing picker, and the NPC
 * section's home page, search, sorting and open routes. Saving starts at the buttons in NeStepSave
 * and goes through SaveNpcEditor, which asks first when a new NPC's name matches one of your own.
 * SaveNpcEditorTo then writes through WorkshopNpcs.SaveStandalone, clears the editor fields and
 * switches to the saved NPC's detail page. State changes from buttons and chips are wrapped in
 * Later instead of being applied while the frame is drawing. NpcsAll merges local entries with the
 * online catalog and rebuilds only when its version key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LorviNex.Format;
using LorviNex.Online;

namespace LorviNex.Airport
{
    /// <summary>Vollbild‑Panel (DIY/F5): Karten‑Werkstatt, Sammlung, gemeinsame Bausteine, Werkzeug‑Leiste, Neo‑Pistole.</summary>
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Lays out name, category, tags and description one below the other and returns the height
        /// it used. Each block moves by its row height plus a small gap, so changing one size
        /// shifts everything below it.
        /// </summary>
        private float NeStepMeta(float bx, float by, float bw)
        {
            float py = by;
            // Pflichtfelder auf den ersten Blick unterschiedlich von den
            // freiwilligen: Beschreibung und Schlagwörter dienen der Suche
            // und dürfen dünn bleiben.
            Caps(new Rect(bx, by, bw, 16), Loc.Tr("Name", "Name") + " *");
            by += 22;
            // Field returns the edited text, so the value is assigned back on every frame.
            _neTitle = Field(new Rect(bx, by, bw, 40), _neTitle,
                "ne_title", Loc.Tr("z. B. „Holzfäller Bernd“ – steht auch über dem Kopf", "e.g. “Bernd the woodcutter” – also shown above the head"), Icon.None, 15);
            by += 52;
            Caps(new Rect(bx, by, bw, 16), Loc.Tr("Kategorie", "Category"));
            by += 22;
            // Steht noch keine Kategorie, wird eine aus Rollen und Aussehen
            // vorgeschlagen – das nimmt einem die Auswahl nicht ab.
            if (string.IsNullOrEmpty(_neCat)) _neCat = WorkshopNpcs.AutoCategory(_ne);
            var cats = WorkshopNpcs.Categories;
            by += ChipFlow(new Rect(bx, by, bw, 100),
                cats.Select(WorkshopNpcs.Display).ToList(),
                i => cats[i] == _neCat, out int ci, 28, i => NpcCatColor(cats[i])) + 8;
            // ci is negative when no chip was clicked this frame. _neCatTouched records that the
            // category was picked by hand and not only suggested.
            if (ci >= 0) { _neCat = cats[ci]; _neCatTouched = true; }
            Caps(new Rect(bx, by, bw, 16), Loc.Tr("Schlagwörter", "Tags"));
            by += 22;
            _neTags = Field(new Rect(bx, by, bw, 36), _neTags, "ne_tags",
                Loc.Tr("mit Komma getrennt, z. B. Wald, Händler, Dungeon", "comma-separated, e.g. forest, trader, dungeon"), Icon.Tag, 14);
            by += 46;
            Caps(new Rect(bx, by, bw, 16), Loc.Tr("Beschreibung", "Description"));
            by += 22;
            // The height comes from the current text and width, so the suggest button below moves
            // down as the description grows.
            float dh = AreaHeight(_neDesc, bw, 80);
            _neDesc = TextArea(new Rect(bx, by, bw, dh), _neDesc, "ne_desc", Loc.Tr("Wer ist das, was macht er, wo passt er hin?", "Who is it, what does it do, where does it fit?"));
            by += dh + 6;

            // Deferred through Later. The suggestion is built from a one-element list holding the
            // current spec and replaces whatever description is already there.
            if (Button(new Rect(bx, by, 220, 30), Loc.Tr("Beschreibung vorschlagen", "Suggest a description"), Btn.Ghost, Icon.Spark))
                Later(() => _neDesc = WorkshopNpcs.DescribeTypes(new List<NpcTypeSpec> { _ne }));
            by += 36;
            return by - py;
        }

        private float NeStepSave(float bx, float by, float bw)
        {
            float py = by;
            // A body counts as chosen when the source is 1, which SaveNpcEditorTo turns into the
            // zombie body, or when a figure file resolves.
            bool hasBody = _neBodySrc == 1 || (NeBodyFile != null        );
            bool hasTitle = !string.IsNullOrWhiteSpace(_neTitle);
            // can is passed to every save button as its enabled flag, so nothing can call the save
            // path without a body and a non-blank name.
            bool can = hasBody && hasTitle;

            // Nur mit offener Karte gibt es „Speichern & in Karte setzen“.
            if (EditorHasMap)
            {
                // With a map open there are two buttons. Both go through SaveNpcEditor, and only
                // the flag decides whether the saved NPC is also placed.
                if (Button(new Rect(bx, by, bw, 54), Loc.Tr("SPEICHERN & IN KARTE SETZEN", "SAVE & PLACE IN MAP"), Btn.Primary, Icon.Plus, can, 18, true))
                    Later(() => SaveNpcEditor(true));
                by += 62;
                if (Button(new Rect(bx, by, bw, 40), Loc.Tr("Nur speichern", "Save only"), Btn.Secondary, Icon.Check, can, 14))
                    Later(() => SaveNpcEditor(false));
                by += 48;
            }
            else
            {
                // An existing entry gets a plain "save" label, and a new NPC gets "save NPC".
                if (Button(new Rect(bx, by, bw, 54), _neEntry != null ? Loc.Tr("SPEICHERN", "SAVE") : Loc.Tr("NPC SPEICHERN", "SAVE NPC"), Btn.Primary, Icon.Check, can, 18, true))
                    Later(() => SaveNpcEditor(false));
                by += 62;
            }

            if (!can)
            {
                // When both are missing, only the missing body is reported.
                string why = !hasBody ? Loc.Tr("Erst eine Figur wählen (oder den Pilz-Zombie).", "Pick a figure first (or the mushroom zombie).") : Loc.Tr("Ein Name fehlt noch.", "Still missing a name.");
                Label(new Rect(bx, by, bw, 22), why, St(F.Hand, 16, Ws.Muted));
                by += 28;
            }
            by += NoteText(bx, by, bw, Loc.Tr("Gespeichert liegt der NPC unter NPCS › Meine & geladene. Auf seiner Seite: Vorschaubild, „In Karte verwenden“ und „Online veröffentlichen“.", "Once saved, the NPC is under NPCS › Mine & downloaded. On its page: thumbnail, “Use in map” and “Publish online”."));
            return by - py;
        }

        /// <summary>
        /// Resolves the file of the model named in AnimFrom, or null when AnimFrom is not a model
        /// reference. It first looks in the saved entry's folder, then among workshop assets by
        /// prefab name, then in the model library.
        /// </summary>
        private string NeAnimSourceFile
        {
            get
            {
                string from = _ne?.AnimFrom;
                if (!LorviNex.Build.Models.ModelLibrary.IsModel(from)) return null;
                // Removes the fixed prefix to get the prefab name that the workshop asset lookup
                // uses.
                string prefab = from.Substring("model:".Length);
                // The entry's own folder is only searched when an existing NPC is being edited.
                string file = _neEntry != null ? WorkshopNpcs.ModelFile(_neEntry.Dir, from) : null;
                if (file == null)
                {
                    file = WorkshopAssets.Find(prefab)?.File;
                    if (file == null)
                    {
                        var lib = LorviNex.Build.Models.ModelLibrary.Find(from);
                        if (lib == null) return null;
                        file = lib.File;
                    }
                }
                return file;
            }
        }

        /// <summary>
        /// Lists animated workshop assets whose skeleton overlaps the current body and lets one of
        /// them lend its clips through AnimFrom. Returns the height used.
        /// </summary>
        private float NeBorrowUi(float x, float y, float w)
        {
            float py = y;
            Caps(new Rect(x, y, w, 16), Loc.Tr("Animationen leihen", "Borrow animations"));
            y += 22;
            y += NoteText(x, y, w, Loc.Tr("Die Figur hat ein Skelett, aber keine eigenen Animationen. Eine andere Figur mit gleichen Knochennamen kann ihr ihre Bewegungen leihen – bei Quaternius-Monstern die „Universal Animation Library“ (CC0), als 3D-Asset hochgeladen.", "The figure has a skeleton but no animations of its own. Another figure with the same bone names can lend it its movements – for Quaternius monsters the “Universal Animation Library” (CC0), uploaded as a 3D asset."));

            // The current body's joint names, normalized through BoneKey so they can be compared
            // with each donor's names.
            HashSet<string> mine = new HashSet<string>(
                LorviNex.Build.Models.GltfLoader.JointNames(NeBodyFile).Select(LorviNex.Build.Models.ModelAnimations.BoneKey));

            var donors = new List<(WorkshopAssets.Item item, float fit)>();
            foreach (var ai in WorkshopAssets.Items)
            {
                // Skips assets without a file, the body's own model and assets with fewer than two
                // clips.
                if (ai.File == null || ai == _neModel || ai.Clips < 2) continue;
                List<string> theirs = LorviNex.Build.Models.GltfLoader.JointNames(ai.File)
                    .Select(LorviNex.Build.Models.ModelAnimations.BoneKey).ToList();
                // fit is the share of the body's bone keys that the donor also has. For example,
                // 30 shared keys out of 40 gives 0.75, shown as "75 %". An empty skeleton on
                // either side gives 0.
                float fit = mine.Count == 0 || theirs.Count == 0
                    ? 0 : (float)theirs.Count(mine.Contains) / mine.Count;
                // A donor needs at least 30 % fit, unless it is the one already set in AnimFrom,
                // which is always listed so the current choice stays visible.
                if (fit >= 0.3f || ai.Prefab == _ne.AnimFrom) donors.Add((ai, fit));
            }
            // Best fit first; equal fits are sorted by title, ignoring case.
            donors = donors.OrderByDescending(c => c.fit).ThenBy(c => c.item.Title, StringComparer.OrdinalIgnoreCase).ToList();

            var opts = new List<string> { Loc.Tr("keine (eigene)", "none (own)") };
            opts.AddRange(donors.Select(c => $"{TerminalText.Esc(c.item.Title)}  ·  {c.fit * 100f:0} %"));
            // Chip 0 means "own animations". If AnimFrom names a donor that is not in the list,
            // FindIndex returns -1, so current becomes 0 and "none" is highlighted.
            int current = _ne.AnimFrom == null ? 0 : 1 + donors.FindIndex(c => c.item.Prefab == _ne.AnimFrom);

            y += ChipFlow(new Rect(x, y, w, 120), opts, i => i == current, out int sel, 28,
                          i => i == 0 ? (Color?)null : Ws.Green) + 8;

            // Choosing "none" clears AnimFrom together with the cached Anims and any borrow
            // message. Picking a donor does the same reset with the new prefab, which is captured
            // before the deferred call.
            if (sel == 0 && _ne.AnimFrom != null) Later(() => { _ne.AnimFrom = null; _ne.Anims = null; _neBorrowMsg = null; });
            else if (sel > 0)
            {
                var chosen = donors[sel - 1].item;
                Later(() => { _ne.AnimFrom = chosen.Prefab; _ne.Anims = null; _neBorrowMsg = null; });
            }

            if (donors.Count == 0)
                y += NoteText(x, y, w, Loc.Tr("Keine passende animierte Figur im Workshop. Für Quaternius-Monster: die „Universal Animation Library“ (quaternius.com, CC0) herunterladen und als 3D-Asset hochladen – sie erscheint dann hier.", "No matching animated figure in the workshop. For Quaternius monsters: download the “Universal Animation Library” (quaternius.com, CC0) and upload it as a 3D asset – it then shows up here."));
            else if (_ne.AnimFrom != null)
            {
                // A stored error message wins and is shown in red. Otherwise the matched-bone
                // count is shown, or "transferring" while no bone total is known yet.
                string msg = _neBorrowMsg ?? (_neBorrowBones > 0 ? Loc.Tr($"✓ {_neBorrowMatched} von {_neBorrowBones} Knochen übernommen – links abspielen und prüfen.", $"✓ {_neBorrowMatched} of {_neBorrowBones} bones taken over – play them on the left and check.") : Loc.Tr("Wird übertragen …", "Transferring …"));
                GUIStyle mst = St(F.Body, 12, _neBorrowMsg != null ? Ws.Red : Ws.Green, TextAnchor.UpperLeft, true);
                float mh = Height(mst, msg, w);
                Label(new Rect(x, y, w, mh), msg, mst);
                y += mh + 6;
            }
            return y - py;
        }

        /// <summary>
        /// Only a new NPC is checked for a name clash; an entry that is already open always saves
        /// over itself.
        /// </summary>
        private void SaveNpcEditor(bool toMap)
        {
            if (_neEntry == null)
            {
                // Der Name entscheidet, ob eine gleichnamige Figur dieselbe oder
                // eine neue ist – tippt man versehentlich einen vorhandenen, würde
                // die stillschweigend überschrieben. Also erst fragen.
                string name = (_neTitle ?? "").Trim();
                // A clash is an entry you made yourself (it has a folder and was not downloaded)
                // whose trimmed title equals the trimmed name, ignoring case.
                var dup = WorkshopNpcs.Items.FirstOrDefault(e => e.Dir != null && !e.Downloaded
                    && string.Equals((e.Title ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (dup != null)
                {
                    var target = dup;
                    // When OK is pressed with the option ticked, the dialog saves with no existing
                    // entry, which creates a new copy. Without the tick it updates the clashing
                    // entry.
                    AskConfirm(new ConfirmDlg
                    {
                        Key = "npc-overwrite:" + dup.Id,
                        TitleDe = "„" + TerminalText.Esc(name) + "“ gibt es schon",
                        TitleEn = "“" + TerminalText.Esc(name) + "” already exists",
                        BodyDe = "In deinem Workshop liegt schon ein NPC mit diesem Namen. Speichern aktualisiert ihn mit diesen Einstellungen. Für ein zweites, eigenes Paket unten „Als neue Kopie speichern“ anhaken.",
                        BodyEn = "Your workshop already has an NPC with this name. Saving updates it with these settings. For a second, separate package tick “Save as a new copy” below.",
                        OkDe = "SPEICHERN", OkEn = "SAVE", Danger = false, OkIcon = Icon.Check,
                        OptDe = "Als neue Kopie speichern", OptEn = "Save as a new copy",
                        OnOk = copy => SaveNpcEditorTo(copy ? null : target, toMap),
                    });
                    // Returns without saving; the save only happens from the dialog's OnOk.
                    return;
                }
            }
            SaveNpcEditorTo(_neEntry, toMap);
        }

        /// <summary>
        /// Saves a clone of the editor spec, so later edits do not touch the saved data. It updates
        /// existing, or creates a new entry when existing is null, and then leaves the editor.
        /// </summary>
        private void SaveNpcEditorTo(WorkshopNpcs.Entry existing, bool toMap)
        {
            // Was im Werkzeug steht, ist die Fassung – der Name im Werkzeug
            // wird auch der Name der gespeicherten Figur.
            var spec = NeClone(_ne);
            spec.Name = _neTitle.Trim();
            // The zombie body ignores the chosen figure and drops any borrowed animations.
            if (_neBodySrc == 1) { spec.Body = "zombie"; spec.Anims = null; }
            // Helper NPCs are kept only when the boss settings name adds. Otherwise an empty list
            // is saved.
            var helpers = spec.Boss != null && !string.IsNullOrEmpty(spec.Boss.Adds) ? _neHelpers : new List<NpcTypeSpec>();
            // Tags are split on commas, trimmed, stripped of empty ones and de-duplicated ignoring
            // case, keeping the first spelling, with at most 12 kept. For example, "Wald, wald, ,
            // Händler" becomes Wald and Händler.
            var tags = (_neTags ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
            WorkshopNpcs.Entry saved = null;
            string note = null;
            saved = WorkshopNpcs.SaveStandalone(
                existing, spec, helpers,
                _neTitle, _neDesc, _neCat, tags, out note);
            // On failure the editor state stays untouched and the note returned by SaveStandalone
            // is shown as the reason.
            if (saved == null) { Say(Loc.Tr("Speichern fehlgeschlagen: ", "Saving failed: ") + note, true); return; }
            _neEntry = saved;
            // A note that comes back with a successful save is shown with the same flag as a
            // failure message instead of the plain confirmation.
            if (note != null) Say(note, true); else Say(Loc.Tr($"„{saved.Title}“ gespeichert.", $"“{saved.Title}” saved."), false);
            // Removing the folder from the tried set lets the thumbnail be rendered again for the
            // updated NPC.
            _npcThumbTried.Remove(saved.Dir);
            RenderNpcThumb(saved, false);
            // Drops the top history entry, then shows the saved NPC's detail page in place of the
            // editor.
            if (_history.Count > 0) _history.Pop();
            _section = Section.Npcs; _page = Page.Detail; _npc = saved;
            // Clearing these fields closes the editor. _neEntry is cleared after it has been used
            // above.
            _ne = null; _neEntry = null; _neView = null; _scroll = Vector2.zero;
            _npcMetaFor = null;
            // Placement happens after the switch to the detail page, with the entry that was just
            // saved.
            if (toMap) UseNpcInMap(saved);
        }

        // ═══ Npcs ════════════════════════
        private List<string> NpcMissingOrigins(WorkshopNpcs.Entry e)
        {
            // Recomputes when nothing is cached, when a different entry is asked for, or one
            // second after the last read. Unscaled time makes the interval independent of the
            // game's time scale.
            if (_npcMissing == null || _npcMissingDir != e.Dir || Time.unscaledTime >= _npcMissingAt)
            {
                _npcMissingDir = e.Dir;
                _npcMissingAt = Time.unscaledTime + 1f;
                _npcMissing = e.MissingOrigins;
            }
            return _npcMissing;
        }

        /// <summary>
        /// Alle Figuren, eigene wie online ─ nur neu zusammengestellt, wenn sich
        /// die Bestände oder der Online-Katalog geändert haben.
        /// </summary>
        private List<WorkshopNpcs.Entry> NpcsAll
        {
            get
            {
                // Any change in either version or in the local item count rebuilds the merged
                // list.
                var key = (WorkshopNpcs.Version, OnlineCatalog.Version, WorkshopNpcs.Items.Count);
                if (key != _npcsKey)
                {
                    _npcsKey = key;
                    var all = new List<WorkshopNpcs.Entry>(WorkshopNpcs.Items);
                    // Remote links and outdated flags are reset first, so entries that no longer
                    // match the catalog end up unlinked.
                    foreach (var e in all) { e.Remote = null; e.Outdated = false; }
                    foreach (var r in OnlineCatalog.Items("npc"))
                    {
                        // A catalog item links to local entries with the same id and a folder, but
                        // only if they were downloaded or are your own, or if the catalog item is
                        // yours.
                        var local = all.Where(e => e.Dir != null && Eq(e.Id, r.Id) && (e.Downloaded || e.Mine || r.Mine)).ToList();
                        if (local.Count > 0)
                        {
                            foreach (var n in local)
                            {
                                n.Remote = r;
                                // Only downloaded copies can be outdated; your own packages are
                                // never flagged.
                                n.Outdated = n.Downloaded && NetOutdated(n.NetPkg, n.NetRev, r);
                            }
                            continue;
                        }
                        // Online-only entries are kept in _remoteNpcs by id, so the same object is
                        // reused across rebuilds and only its fields are refreshed.
                        if (!_remoteNpcs.TryGetValue(r.Id, out var entry))
                            _remoteNpcs[r.Id] = entry = new WorkshopNpcs.Entry { Id = r.Id };
                        entry.Remote = r;
                        entry.Mine = r.Mine;
                        entry.Data = new WorkshopNpcs.PackFile
                        {
                            Id = r.Id, Title = r.Title, Author = r.Author ?? "", Description = r.Description ?? "",
                            Category = r.Category ?? "", Tags = r.Tags ?? new List<string>(),
                        };
                        all.Add(entry);
                    }
                    _npcsAll = all;
                    // Incremented on every rebuild of the merged list.
                    _listsVersion++;
                }
                return _npcsAll;
            }
        }

        /// <summary>
        /// Deferred: records history, shows the entry's detail page, clears other selections,
        /// scroll position and keyboard focus.
        /// </summary>
        private void OpenNpcEntry(WorkshopNpcs.Entry e) => Later(() => { PushHistory(); _section = Section.Npcs; _page = Page.Detail; _npc = e; _map = null; _asset = null; _item = null; _scroll = Vector2.zero; GUIUtility.keyboardControl = 0; });

        /// <summary>
        /// Color per category name. Haustiere and "Figuren &amp; NPCs" share one color, and unknown
        /// names get the accent color.
        /// </summary>
        private static Color NpcCatColor(string cat)
        {
            switch (cat)
            {
                case "Bosse": return Ws.Red;
                case "Fernkampf": return Ws.Blue;
                case "Zombies": return Ws.Green;
                case "Haustiere": case "Figuren & NPCs": return new Color(0.55f, 0.80f, 0.45f);
                case "Tiere": return new Color(0.85f, 0.65f, 0.35f);
                default: return Ws.Accent;
            }
        }

        // ── Eigene Suche: auch die noch nicht hochgeladenen Figuren ──────
        private bool NpcMatches(WorkshopNpcs.Entry e)
        {
            var f = _npcFilter;
            // An empty category set lets every category through; otherwise the category must be
            // one of those picked.
            if (f.Cat.Count > 0 && !f.Cat.Contains(e.Category)) return false;
            string q = _search.Trim();
            // With an empty query, every entry that passed the category filter matches.
            if (q.Length == 0) return true;
            // Case-insensitive substring search over title, id, author and tags. Entries without
            // Data are searched without tags.
            return e.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || e.Author.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || (e.Data?.Tags ?? new List<string>()).Any(t => t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Entries without a catalog link count as 0 in the online keys, so in Newest and Updated
        /// they rank by their local dates after online ones. Popular and any other value fall
        /// through to subscribers plus downloads, then your own entries first, then title.
        /// </summary>
        private static IEnumerable<WorkshopNpcs.Entry> SortNpcs(IEnumerable<WorkshopNpcs.Entry> list, Sort sort)
        {
            switch (sort)
            {
                case Sort.Name: return list.OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase);
                case Sort.Newest: return list.OrderByDescending(e => e.Remote?.CreatedAt ?? 0).ThenByDescending(e => e.Data?.Created ?? "");
                case Sort.Updated: return list.OrderByDescending(e => e.Remote?.UpdatedAt ?? 0).ThenByDescending(e => e.Data?.Modified ?? "");
                case Sort.MostVotes: return list.OrderByDescending(e => e.Remote?.VoteCount ?? 0);
            }
            return list.OrderByDescending(e => (e.Remote?.Subs ?? 0) + (e.Remote?.Downloads ?? 0)).ThenByDescending(e => e.Mine).ThenBy(e => e.Title, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Unlike the editor steps, this returns the final y position, not the height it used.
        /// </summary>
        private float DrawNpcHome(float x, float y, float w)
        {
            y += OnlineStatusLine(x, y, w, "npc");
            var all = NpcsAll;
            if (all.Count == 0)
            {
                y += NpcIntro(x, y, w) + 36;
            }
            else
            {
                var home = _npcHomeView;
                // The three strips are recomputed only when the view key says they are out of
                // date, not on every frame.
                if (home.Stale(ViewKey(null, 401)))
                {
                    home.Lists["featured"] = Featured("npc", all, SortNpcs(all, Sort.Popular).Take(6).ToList(), n => n.Remote, 6);
                    home.Lists["popular"] = SortNpcs(all, Sort.Popular).Take(6).ToList();
                    home.Lists["newest"] = SortNpcs(all, Sort.Newest).Take(6).ToList();
                }
                y += NpcHero(x, y, w, home.List("featured")) + 36;
                y += Strip(x, y, w, Loc.Tr("Beliebt", "Popular"), Loc.Tr("oft geholt", "often fetched"), home.List("popular"), NpcCard,
                           () => BrowseNpcs(f => f.Sort = Sort.Popular));
                y += Strip(x, y, w, Loc.Tr("Neu", "New"), Loc.Tr("frisch gezüchtet", "freshly bred"), home.List("newest"), NpcCard,
                           () => BrowseNpcs(f => f.Sort = Sort.Newest));
            }

            y += SectionTitle(x, y, w, Loc.Tr("Kategorien", "Categories"), Loc.Tr("Gegner, Bosse, Tiere, Händler …", "enemies, bosses, animals, traders …")) + 12;
            y += NpcCategoryTiles(x, y, w) + 36;
            return y;
        }

        /// <summary>
        /// Deferred: clears the filter before setup changes it, so each browse link starts from its
        /// own filter alone.
        /// </summary>
        private void BrowseNpcs(Action<FilterState> setup)
        {
            Later(() => { PushHistory(); _npcFilter.Clear(); setup?.Invoke(_npcFilter); _section = Section.Npcs; _page = Page.Browse; _npc = null; _map = null; _asset = null; _item = null; _scroll = Vector2.zero; });
        }

        /// <summary>
        /// Stops when the panel did not open. Otherwise it shows the full, unfiltered NPC list and
        /// invalidates WorkshopNpcs.
        /// </summary>
        internal void OpenNpcLibrary()
        {
            OpenFromEditor(null);
            if (!_open) return;
            _section = Section.Npcs; _page = Page.Browse; _npc = null;
            _npcFilter.Clear(); _search = "";
            WorkshopNpcs.Invalidate();
        }

        /// <summary>
        /// Invalidates before Find so the lookup sees current data. An unknown id falls back to the
        /// browse page.
        /// </summary>
        internal void OpenNpc(string id)
        {
            OpenFromEditor(null);
            if (!_open) return;
            WorkshopNpcs.Invalidate();
            _section = Section.Npcs;
            _npc = WorkshopNpcs.Find(id);
            _page = _npc != null ? Page.Detail : Page.Browse;
            _search = "";
        }
    }
}
