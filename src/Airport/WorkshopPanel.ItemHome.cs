/*
 * Draws three parts of the workshop panel: the item editor's sound step, the colour and icon
 * badges for item use kinds and categories, and the item section's home page with its featured
 * hero. In the sound step, each sound event gets a row that can preview its sound and open a
 * picker. The picker can restore the default, store an empty sound, pick a preset, or start an
 * asynchronous file dialog. The pending file request is kept in _soundPickEvent until
 * PollSoundPick collects the result on a later call. The home page caches its featured, popular
 * and newest lists in _itemHomeView and rebuilds them only when that view reports itself stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Online;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ---- item editor: sounds --------------------------------------------
        private float EditorStepSounds(float x, float y, float w, ItemDef d)
        {
            const string model = "ie_snd";
            // Step gets a lambda that draws the step body at (ix, iy, iw) and returns the height
            // it used. That is a fixed 28 when the item has no sound events, otherwise iy - start
            // after all rows and the volume slider.
            return Step(model, x, y, w, 5, Loc.Tr("Sounds", "Sounds"), (ix, iy, iw) =>
            {
                var start = iy;
                var events = ItemSounds.EventsFor(d);
                // An empty event list means there is nothing to configure, so only a one-line hint
                // is drawn: a 24-high label plus 4 of spacing, giving 28.
                if (events.Length == 0)
                {
                    Label(new Rect(ix, iy, iw, 24f),
                        Loc.Tr("„Nur halten“ braucht keine Sounds.",
                               "“Hold only” needs no sounds."), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
                    return 28f;
                }

                Label(new Rect(ix, iy, iw, 36f),
                    Loc.Tr("Die Vorgaben passen zur Wirkung – ▶ spielt sie ab. " +
                           "Eigene Dateien: WAV, OGG oder MP3 (werden mit dem Item gespeichert).",
                           "The defaults match the effect – ▶ plays them. Own files: WAV, OGG or MP3 " +
                           "(saved with the item)."), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
                // The 36-high wrapped note plus 4 of spacing.
                iy += 40f;
                // This folder is null when no editor entry is set; it is passed unchanged to every
                // preview in the rows and to SoundPicker.
                var folder = _ieEntry?.Dir;

                foreach (var evt in events)
                {
                    var current = d.SoundFor(evt);
                    // An event counts as overridden whenever its key is in d.Sounds, including an
                    // empty string stored by "No sound". current is whatever SoundFor returns for
                    // the event, override or not.
                    var overridden = d.Sounds != null && d.Sounds.ContainsKey(evt);
                    var row = new Rect(ix, iy, iw, 40f);
                    Fill(row, _soundOpen == evt
                        ? new Color(1f, 1f, 1f, 0.06f) : new Color(1f, 1f, 1f, 0.03f), 8f);
                    Label(new Rect(row.x + 12f, row.y, iw * 0.34f, 40f), ItemSounds.EventName(evt),
                        St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, bold: true));
                    // A consume item with no override and an empty effective sound gets the
                    // model-sound text. Any other case shows the sound's label, with "(default)"
                    // appended unless the event is overridden. The colour below is faint for an
                    // empty sound, accent for an override, muted for a default.
                    var shown = !overridden && string.IsNullOrEmpty(current) &&
                                d.UseKind == "consume"
                        ? Loc.Tr("Klang des Vorbilds (Essen/Trinken)", "Sound of its model (eat/drink)")
                        : ItemSounds.Label(current) +
                          (overridden ? "" : Loc.Tr("  (Vorgabe)", "  (default)"));
                    Label(new Rect(row.x + iw * 0.36f, row.y, iw * 0.38f, 40f), TerminalText.Esc(shown),
                        St(F.Body, 13, string.IsNullOrEmpty(current) ? Ws.Faint
                            : overridden ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft));
                    // IconButton comes first in the condition, so the play button is drawn even
                    // when there is nothing to play; only the preview call depends on current
                    // being non-empty.
                    if (IconButton(new Rect(row.xMax - 132f, row.y + 5f, 30f, 30f), Icon.Play,
                            Btn.Ghost, false) && !string.IsNullOrEmpty(current))
                    {
                        ItemSounds.Preview(current, folder, d.SoundVolume);
                    }
                    if (Button(new Rect(row.xMax - 96f, row.y + 6f, 88f, 28f),
                            _soundOpen == evt ? Loc.Tr("Fertig", "Done") : Loc.Tr("Ändern", "Change"),
                            Btn.Secondary, Icon.None, true, 12))
                    {
                        var ev = evt;
                        // There is a single _soundOpen value, so at most one row's picker is open:
                        // clicking the open row's Done closes it, and clicking Change on another
                        // row opens that row and closes the previous one.
                        Later(() => { _soundOpen = _soundOpen == ev ? null : ev; });
                    }
                    // The 40-high row plus 6 of spacing.
                    iy += 46f;
                    if (_soundOpen == evt)
                    {
                        // The open picker expands directly under its own row, pushing later rows
                        // down by its height plus 8.
                        iy += SoundPicker(ix, iy, iw, d, evt, folder) + 8f;
                    }
                }

                var vol = d.SoundVolume;
                iy += 4f;
                // The volume ranges from 0 to 2; values below 0.01 read "mute", others read like
                // "×1.5".
                iy += SliderRow(ix, iy, iw, Loc.Tr("Lautstärke", "Volume"), ref vol, 0f, 2f, "ie_vol",
                    v => v < 0.01f ? Loc.Tr("stumm", "mute") : $"×{v:0.0}");
                // Rounds the volume to two decimals before storing it, e.g. 1.234 → 123.4 → 123 →
                // 1.23.
                d.SoundVolume = Mathf.Round(vol * 100f) / 100f;
                return iy - start;
            });
        }

        /// <summary>
        /// Draws the picker for one event: a row of three action buttons, then preset chips grouped
        /// in PreferredGroups order. Returns the height used, which the caller adds to its row
        /// position.
        /// </summary>
        private float SoundPicker(float x, float y, float w, ItemDef d, string evt, string dir)
        {
            var start = y;
            if (Button(new Rect(x, y, 150f, 30f), Loc.Tr("Vorgabe", "Default"), Btn.Ghost,
                    Icon.Home, true, 12))
            {
                // Removing the entry makes SoundFor fall back to the default again; when the item
                // has no dictionary yet, the null-conditional call does nothing.
                d.Sounds?.Remove(evt);
            }
            if (Button(new Rect(x + 158f, y, 130f, 30f), Loc.Tr("Kein Sound", "No sound"), Btn.Ghost,
                    Icon.Cross, true, 12))
            {
                // Stores an empty string rather than removing the key, so the event still counts
                // as overridden while current is empty. Its row is then drawn faint and plays
                // nothing.
                SetSound(d, evt, "");
            }
            // The button is disabled while any file picker is busy; the "Picker open" label
            // appears only on the event that started it.
            if (Button(new Rect(x + 296f, y, 190f, 30f),
                    FilePicker.Busy && _soundPickEvent == evt
                        ? Loc.Tr("Auswahl offen …", "Picker open …")
                        : Loc.Tr("Eigene Datei …", "Own file …"), Btn.Secondary, Icon.Upload,
                    !FilePicker.Busy, 12))
            {
                var ev = evt;
                Later(() =>
                {
                    // The event is recorded before the dialog opens so PollSoundPick knows where
                    // to store the chosen file. If OpenFiles fails, the record is cleared and the
                    // error is shown.
                    _soundPickEvent = ev;
                    if (!FilePicker.OpenFiles(Loc.Tr("Sound für das Item", "Sound for the item"),
                            Loc.Tr("Audio|*.wav;*.ogg;*.mp3", "Audio|*.wav;*.ogg;*.mp3"), null,
                            false, out var err))
                    {
                        _soundPickEvent = null;
                        Say(err, true);
                    }
                });
            }
            y += 40f;

            // Groups that have no presets are skipped entirely, so they leave no heading and no
            // space.
            foreach (var g in PreferredGroups(evt))
            {
                var sounds = ItemSounds.Presets.Where(p => p.Group == g).ToList();
                if (sounds.Count == 0)
                {
                    continue;
                }
                Label(new Rect(x, y, w, Gap), ItemSounds.GroupName(g),
                    St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft, bold: true));
                y += 20f;
                // current is read again for every group, because a chip picked in an earlier group
                // during this same call has already changed it through SetSound.
                var current = d.SoundFor(evt);
                // ChipFlow returns the height of the chip block and highlights the preset whose
                // key equals current. Only a pick of 0 or more is handled as a choice.
                y += ChipFlow(new Rect(x, y, w, 120f),
                    sounds.Select(p => "▶ " + p.Label).ToList(),
                    i => sounds[i].Key == current, out var pick, 26f) + 10f;
                if (pick >= 0)
                {
                    // A chosen preset is stored as an override and previewed at once at the item's
                    // volume.
                    SetSound(d, evt, sounds[pick].Key);
                    ItemSounds.Preview(sounds[pick].Key, dir, d.SoundVolume);
                }
            }
            return y - start;
        }

        /// <summary>Which sound groups to offer first, per event — the rest follow.</summary>
        private static string[] PreferredGroups(string evt)
        {
            // The full list of eight groups; every event is offered all of them, only in a
            // different order.
            var all = new[] { "swing", "hit", "bow", "gun", "boom", "throw", "use", "magic" };
            string[] first;
            switch (evt)
            {
                case "swing": first = new[] { "swing" }; break;
                case "hit": first = new[] { "hit", "bow" }; break;
                case "draw": first = new[] { "bow" }; break;
                case "shoot": first = new[] { "gun", "bow" }; break;
                case "impact": first = new[] { "throw", "boom" }; break;
                case "use": first = new[] { "use", "magic" }; break;
                default: first = Array.Empty<string>(); break;
            }
            // The preferred groups come first, then the rest in the order of all, without repeats.
            // For "shoot" this gives gun, bow, swing, hit, boom, throw, use, magic; for an unknown
            // event it is just the order of all.
            return first.Concat(all.Except(first)).ToArray();
        }

        private static void SetSound(ItemDef d, string evt, string source)
        {
            // The dictionary is created on first use, so items without overrides can keep Sounds
            // null.
            d.Sounds ??= new Dictionary<string, string>();
            d.Sounds[evt] = source;
        }

        /// <summary>
        /// Returns true while a file pick is pending, including the call that completes it, and
        /// false when none is pending. On a result, the first path is stored as a "file:" source,
        /// provided an editor item exists and the file is audio. A non-audio file gets a message,
        /// and an empty result changes nothing. Either way, the pending event is cleared
        /// afterwards.
        /// </summary>
        private bool PollSoundPick()
        {
            if (_soundPickEvent == null)
            {
                return false;
            }
            if (FilePicker.Busy && FilePicker.Poll(out var paths))
            {
                if (paths.Count > 0 && _ie != null && ItemSounds.IsAudioFile(paths[0]))
                {
                    SetSound(_ie, _soundPickEvent, "file:" + paths[0]);
                    // The preview gets a null folder here, unlike the row previews that pass the
                    // entry's folder.
                    ItemSounds.Preview("file:" + paths[0], null, _ie.SoundVolume);
                }
                else if (paths.Count > 0)
                {
                    Say(Loc.Tr("Nur WAV, OGG oder MP3.", "Only WAV, OGG or MP3."), true);
                }
                _soundPickEvent = null;
            }
            else if (!FilePicker.Busy)
            {
                _soundPickEvent = null;
            }
            return true;
        }

        // ---- item badges ----------------------------------------------------
        internal static Color UseColor(string use)
        {
            // Known use kinds map to fixed colours; any other value, including null, gets the
            // neutral grey-brown.
            switch (use)
            {
                case "consume": return new Color(0.42f, 0.72f, 0.33f);
                case "melee": return new Color(0.88f, 0.38f, 0.30f);
                case "ranged": return new Color(0.36f, 0.62f, 0.94f);
                case "throw": return new Color(0.95f, 0.62f, 0.24f);
                default: return new Color(0.58f, 0.54f, 0.50f);
            }
        }

        /// <summary>
        /// Covers the same four use kinds as UseColor; everything else gets the cube icon.
        /// </summary>
        internal static Icon UseIcon(string use) =>
            use == "consume" ? Icon.Heart
            : use == "melee" ? Icon.Sword
            : use == "ranged" ? Icon.Target
            : use == "throw" ? Icon.Throw : Icon.Cube;

        internal static Color ItemCatColor(string cat)
        {
            // Categories are matched by their exact stored German names; any other category,
            // including custom ones, gets the default colour.
            switch (cat)
            {
                case "Essen & Trinken": return new Color(0.46f, 0.72f, 0.32f);
                case "Heilung": return new Color(0.90f, 0.42f, 0.50f);
                case "Bewegung": return new Color(0.34f, 0.62f, 0.90f);
                case "Werkzeug & Licht": return new Color(0.90f, 0.74f, 0.28f);
                case "Waffen": return new Color(0.86f, 0.34f, 0.28f);
                case "Werfen & Spielen": return new Color(0.95f, 0.58f, 0.24f);
                case "Mystisch": return new Color(0.66f, 0.46f, 0.90f);
                default: return new Color(0.56f, 0.52f, 0.48f);
            }
        }

        internal static Icon ItemCatIcon(string cat)
        {
            // Uses the same category keys as ItemCatColor, with the cube icon as the fallback.
            switch (cat)
            {
                case "Essen & Trinken": return Icon.Heart;
                case "Heilung": return Icon.Plus;
                case "Bewegung": return Icon.Mountain;
                case "Werkzeug & Licht": return Icon.Wrench;
                case "Waffen": return Icon.Sword;
                case "Werfen & Spielen": return Icon.Throw;
                case "Mystisch": return Icon.Spark;
                default: return Icon.Cube;
            }
        }

        // ---- item home + browse ---------------------------------------------
        private IEnumerable<WorkshopItems.Entry> SortItems(IEnumerable<WorkshopItems.Entry> src, Sort sort)
        {
            // The orderings are not evaluated until the caller enumerates them. Any sort value not
            // listed here, including Sort.Popular as used on the home page, ranks by score, then
            // by how many maps use the item, then by last change.
            switch (sort)
            {
                case Sort.MostVotes: return src.OrderByDescending(a => a.VoteCount)
                    .ThenByDescending(a => Score(a.Average, a.VoteCount));
                case Sort.Newest: return src.OrderByDescending(a => a.Created);
                case Sort.Updated: return src.OrderByDescending(a => a.Modified);
                case Sort.Name: return src.OrderBy(a => a.Title, StringComparer.OrdinalIgnoreCase);
                default: return src.OrderByDescending(a => Score(a.Average, a.VoteCount))
                    .ThenByDescending(a => a.UsedIn.Count).ThenByDescending(a => a.Modified);
            }
        }

        private bool ItemMatches(WorkshopItems.Entry e)
        {
            var f = _itemFilter;
            // Every filter set that is empty imposes no restriction; the set filters are combined
            // with AND.
            if (f.Cat.Count > 0 && !f.Cat.Contains(e.Category)) return false;
            if (f.Uses.Count > 0 && !f.Uses.Contains(e.Def.UseKind)) return false;
            // An item must carry all selected tags, compared case-insensitively, not just one of
            // them.
            if (f.Tags.Count > 0 && !f.Tags.All(t => e.Tags.Contains(t, StringComparer.OrdinalIgnoreCase))) return false;
            var q = _search.Trim();
            // An empty search after trimming matches everything; otherwise a match in any one of
            // the listed fields, display names and tags is enough.
            return q.Length == 0 || Has(e.Title, q) || Has(e.Author, q) || Has(e.Creator, q) ||
                   Has(e.Description, q) || Has(e.Category, q) || Has(ItemCategories.Display(e.Category), q) ||
                   Has(e.Id, q) || Has(ItemDef.UseText(e.Def.UseKind), q) || e.Tags.Any(t => Has(t, q));
        }

        private void BrowseItems(Action<FilterState> setup)
        {
            // Resets all filters before setup applies the new ones, so leftovers from an earlier
            // browse never combine with them. The current page is pushed to history before the
            // section, page, selections and scroll are replaced.
            Later(() =>
            {
                _itemFilter.Clear();
                setup?.Invoke(_itemFilter);
                PushHistory();
                _section = Section.Items; _page = Page.Browse; _map = null; _asset = null; _item = null;
                _scroll = Vector2.zero;
            });
        }

        private void OpenItem(WorkshopItems.Entry e) =>
            Go(Section.Items, Page.Detail, null, null, e);

        /// <summary>
        /// Unlike the other draw helpers in this file, it returns the final y position, not a
        /// height.
        /// </summary>
        private float DrawItemHome(float x, float y, float w)
        {
            y += OnlineStatusLine(x, y, w, "item");
            var all = ItemsAll;
            if (all.Count == 0)
            {
                y += ItemIntro(x, y, w) + 36f;
            }
            else
            {
                var v = _itemHomeView;
                // The three lists are rebuilt only when the cached view is stale for this key;
                // otherwise the lists from the earlier build are reused.
                if (v.Stale(ViewKey(null, 301)))
                {
                    // Candidates for the hero must have a model file and no load error; the top
                    // five by popularity go to Featured together with the full list.
                    var feat = SortItems(all.Where(i => i.ModelFile != null && i.LoadError == null), Sort.Popular)
                        .Take(5).ToList();
                    v.Lists["featured"] = Featured("item", all, feat, i => i.Remote, 5);
                    v.Lists["popular"] = SortItems(all, Sort.Popular).Take(6).ToList();
                    v.Lists["newest"] = SortItems(all, Sort.Newest).Take(6).ToList();
                }
                // ItemHero returns 0 for an empty featured list, but the 36 of spacing is still
                // added.
                y += ItemHero(x, y, w, v.List("featured")) + 36f;
                y += Strip(x, y, w, Loc.Tr("Beliebt", "Popular"), Loc.Tr("gern eingepackt", "often packed"),
                    v.List("popular"), ItemCard, () => BrowseItems(f => f.Sort = Sort.Popular));
                y += Strip(x, y, w, Loc.Tr("Neu", "New"), Loc.Tr("frisch geschmiedet", "freshly forged"),
                    v.List("newest"), ItemCard, () => BrowseItems(f => f.Sort = Sort.Newest));
            }

            y += SectionTitle(x, y, w, Loc.Tr("Kategorien", "Categories"),
                Loc.Tr("eigene und die des Spiels", "yours and the game’s")) + 12f;
            y += ItemCategoryTiles(x, y, w) + 36f;

            y += VanillaStrip(x, y, w);
            return y;
        }

        /// <summary>First-visit hero when there are no items yet: points at the editor
        /// instead of an empty shelf, and offers the game's own items meanwhile.</summary>
        private float ItemIntro(float x, float y, float w)
        {
            // Fixed height; the return value is always 300.
            const float h = 300f;
            var rect = new Rect(x, y, w, h);
            Shadow(rect, 14f, 1.4f, 5f);
            Fill(rect, Ws.Panel, 14f);
            IconAt(new Rect(rect.xMax - 230f, rect.y + 24f, 200f, 200f), Icon.Sword, new Color(1f, 1f, 1f, 0.04f));
            Label(new Rect(x + 34f, y + 28f, w - 68f, 44f),
                Loc.Tr("EIGENE ITEMS BAUEN", "BUILD YOUR OWN ITEMS"), St(F.Title, 34, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(x + 36f, y + 74f, w - 72f, 24f),
                Loc.Tr("Aus jedem 3D-Asset wird ein echter Gegenstand – zum Essen, Heilen, Zuschlagen, Schießen oder Werfen.",
                    "Any 3D asset becomes a real item – to eat, heal, strike, shoot or throw."), St(F.Hand, 20, Ws.Accent, TextAnchor.MiddleLeft));
            var chips = new (Icon icon, string head, string sub)[]
            {
                (Icon.Cube,
                    Loc.Tr("1  Modell wählen", "1  Pick a model"),
                    Loc.Tr("Eines deiner 3D-Assets – Herkunft kommt mit.",
                        "One of your 3D assets – origin comes along.")),
                (Icon.Sword,
                    Loc.Tr("2  Wirkung einstellen", "2  Set the effect"),
                    Loc.Tr("Essen, heilen, stechen, schießen, werfen … mit Schaden und Effekten.",
                        "Eat, heal, stab, shoot, throw … with damage and effects.")),
                (Icon.Map,
                    Loc.Tr("3  In der Karte nutzen", "3  Use it in a map"),
                    Loc.Tr("Im Editor hinlegen oder in Truhen packen.",
                        "Place it in the editor or put it into chests."))
            };
            // The width left after 34 of margin on each side and 36 for the two gaps is split into
            // three; for w = 1000 each chip is (1000 − 104) / 3 ≈ 298.7 wide.
            float cw = (w - 68f - 36f) / 3f;
            for (int i = 0; i < chips.Length; i++)
            {
                var c = new Rect(x + 34f + i * (cw + Gap), y + 118f, cw, 96f);
                Fill(c, Ws.Card, 12f);
                IconAt(new Rect(c.x + 16f, c.y + 20f, 30f, 30f), chips[i].icon, Ws.Accent);
                Label(new Rect(c.x + 58f, c.y + 14f, cw - 70f, 26f), chips[i].head,
                    St(F.Title, 17, Ws.Text, TextAnchor.MiddleLeft));
                Label(new Rect(c.x + 58f, c.y + 42f, cw - 70f, 44f), chips[i].sub,
                    St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true));
            }
            if (Button(new Rect(x + 34f, y + h - 64f, 230f, 44f),
                    Loc.Tr("Item erstellen", "Create item"), Btn.Primary, Icon.Plus, true, 15))
            {
                Later(() => StartItemEditor(null, null, false));
            }
            if (Button(new Rect(x + 276f, y + h - 64f, 230f, 44f),
                    Loc.Tr("Spiel-Items ansehen", "Browse game items"), Btn.Secondary, Icon.Grid, true, 14))
            {
                Go(Section.Items, Page.GameItems, null, null, null);
            }
            return h;
        }

        /// <summary>Featured hero for the item browser — model preview beside item info.</summary>
        private float ItemHero(float x, float y, float w, List<WorkshopItems.Entry> items)
        {
            // With no featured items nothing is drawn and no height is used.
            if (items.Count == 0)
                return 0f;
            // The height is 28% of the width, kept between 290 and 400: w = 1200 gives 336, while
            // w = 800 gives 224, which is raised to 290.
            float h = Mathf.Clamp(w * 0.28f, 290f, 400f);
            // The list may have been rebuilt shorter since the index was last set, so the index is
            // clamped before use.
            _itemHeroIndex = Mathf.Clamp(_itemHeroIndex, 0, items.Count - 1);
            var it = items[_itemHeroIndex];
            float preview = Mathf.Round(w * 0.6f);
            var r = new Rect(x, y, preview, h);
            Shadow(r, 14f, 1.6f, 6f);
            Fill(r, Ws.Studio, 14f);
            // A thumbnail is looked for only when the item has no model file, trying the local
            // thumbnail first and then the remote one.
            Texture tex = it.ModelFile == null ? WorkshopItems.ThumbOf(it) ?? it.Remote?.Thumb : null;
            var mdl = it.ModelFile != null ? Viewer.Show(it.ModelFile) : null;
            // The 3D view is used only for a model that loaded without error. Otherwise the
            // thumbnail is shown, else a message. "Loading" appears when there is no model file
            // and no thumbnail; "couldn't be loaded" appears when a model file exists but no
            // usable model came back.
            if (mdl != null && mdl.Error == null)
            {
                Viewer.SetOverlay(new AssetViewer.ItemOverlay { Pose = PoseFor(it.Def, mdl.Bounds) });
                Viewer.Draw(r, _scale, 14f);
            }
            else if (tex != null)
                Image(r, tex, 14f, ScaleMode.ScaleAndCrop);
            else
                Label(r, it.ModelFile == null
                    ? Loc.Tr("Vorschau lädt …", "Loading preview …")
                    : Loc.Tr("Modell nicht ladbar", "Model couldn’t be loaded"),
                    St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
            Label(new Rect(r.x + 24f, r.y + Gap, 300f, 26f), Loc.Tr("Empfohlen", "Featured"),
                St(F.Hand, 22, Ws.Accent, TextAnchor.MiddleLeft));
            if (items.Count > 1)
            {
                if (IconButton(new Rect(r.x + 14f, r.center.y - 22f, 44f, 44f),
                        Icon.ChevL, Btn.Dark, false))
                {
                    // Stepping back wraps around: with 5 items, index 0 becomes (0 − 1 + 5) % 5 =
                    // 4.
                    _itemHeroIndex = (_itemHeroIndex - 1 + items.Count) % items.Count;
                }
                if (IconButton(new Rect(r.xMax - 58f, r.center.y - 22f, 44f, 44f),
                        Icon.ChevR, Btn.Dark, false))
                {
                    _itemHeroIndex = (_itemHeroIndex + 1) % items.Count;
                }
            }
            Viewer.HandleInput(r, Hot(r));

            // The info panel takes whatever width the 60% preview and the gap leave.
            var info = new Rect(r.xMax + Gap, y, w - preview - Gap, h);
            Fill(info, Ws.Panel, 14f);
            float bx = info.x + 24f, by = info.y + 22f;
            float bw = info.width - 48f;
            var use = UsePlaque(bx, by, it.Def.UseKind);
            // The category badge starts right after the use plaque, whose width UsePlaque returns,
            // plus 6 of spacing.
            float afterUse = bx + use + 6f;
            Badge(afterUse, by, ItemCategories.Display(it.Category).ToUpperInvariant(), ItemCatColor(it.Category));
            by += 34f;
            Label(new Rect(bx, by, bw, 40f), TerminalText.Esc(it.Title),
                St(F.Title, 30, Ws.Text, TextAnchor.MiddleLeft));
            by += 42f;
            Label(new Rect(bx, by, bw, 20f), Loc.Tr("von " + TerminalText.Esc(it.Creator),
                "by " + TerminalText.Esc(it.Creator)), St(F.Body, 13, Ws.Muted, TextAnchor.MiddleLeft));
            by += 28f;
            float starW = Stars(bx, by, it.Average, 16f, it.VoteCount > 0);
            string meta = it.VoteCount > 0
                ? TmCount(it.VoteCount, "Stimme", "Stimmen", "vote", "votes")
                : Loc.Tr("noch unbewertet", "not rated yet");
            var metaStyle = St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft);
            Label(new Rect(bx + starW + 8f, by - 2f, bw - starW - 8f, 20f), meta, metaStyle);
            // The download count is placed after the measured width of the vote text, so it
            // follows that text however long it is.
            DownloadStat(bx + starW + 8f + Measure(metaStyle, meta) + 12f, by, it.Remote);
            by += 32f;
            string desc = TerminalText.Esc(it.Def.Summary());
            var bodyStyle = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            // The description is cut to leave 120 at the bottom for the buttons. These start at
            // yMax − 110, and the second one ends at yMax − 20.
            float descMax = Mathf.Min(Height(bodyStyle, desc, bw), info.yMax - by - 120f);
            Label(new Rect(bx, by, bw, descMax), desc, bodyStyle);

            float btnY = info.yMax - 110f;
            ItemSubscribeButton(new Rect(bx, btnY, bw, 46f), it);
            btnY += 54f;
            if (Button(new Rect(bx, btnY, bw, 36f), Loc.Tr("Details ansehen", "View details"),
                    Btn.Ghost, Icon.Eye, true, 14))
            {
                OpenItem(it);
            }

            return h;
        }
    }
}
