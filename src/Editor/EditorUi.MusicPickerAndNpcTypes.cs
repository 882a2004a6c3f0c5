/*
 * Builds two parts of the editor's side panel and one overlay. The first part is a music picker
 * for a track spec, which can copy audio files into the map folder's sounds/ subfolder. The
 * overlay draws the game's own music triggers into the world. The second panel part is an NPC
 * palette section with helpers to create, remove, share or import NPC types. The file picker runs
 * asynchronously: MusicPicker stores a callback in _musicPicked tagged with _musicPickId, and
 * PollMusicPick delivers the first chosen path through Later once FilePicker reports a result.
 * Most edits are deferred with Later and then reported through Change, and _grouped is reset
 * whenever the set of NPC types changes so the palette regroups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // A music picker: the chosen track with preview, volume, fade and loop, a file dialog that copies into
        // the map folder's sounds/, and the other sounds already in that folder.
        private void MusicPicker(string id, MusicSpec spec, bool map, Action<MusicSpec> set)
        {
            // A finished dialog result is collected each time a picker draws, and the stored
            // callback itself runs later through Later.
            PollMusicPick();
            string dir = EditorSession.MapDir;
            if (spec != null && spec.HasTrack)
            {
                Rect row = Line(26f);
                // A non-null problem switches the row to a warning icon and replaces the track
                // path as the row's second text.
                string problem = ForgeMusic.Problem(dir, spec.Track);
                // The row is drawn 30 px narrower to leave room for the 26 px remove button at its
                // right edge.
                if (IsRepaint)
                    DrawRowContent(new Rect(row.x, row.y, row.width - 30f, row.height), Path.GetFileName(spec.Track), problem ?? spec.Track, false, problem != null ? IconId.Warning : IconId.Music, null, 0f);
                if (ButtonAt(new Rect(row.xMax - 26f, row.y + 1f, 26f, row.height - 2f), "", _ghost, IconId.Close, Loc.Tr("Musik entfernen", "Remove music"), TextAnchor.MiddleCenter))
                {
                    // A preview of this same spec is stopped before the spec is cleared, so audio
                    // from a removed track does not keep playing.
                    Later(() =>
                    {
                        if (ForgeMusic.Previewing(spec))
                            ForgeMusic.StopPreview();
                        set(null);
                    });
                }
                // The deferred action uses this value captured at draw time, so a click always
                // does what the button showed, either stop or start.
                bool previewing = ForgeMusic.Previewing(spec);
                if (Button(previewing ? Loc.Tr("Probehören beenden", "Stop preview") : Loc.Tr("Probehören", "Preview"), previewing, previewing ? IconId.Stop : IconId.Play, null, 28f))
                {
                    Later(() =>
                    {
                        if (previewing)
                        {
                            ForgeMusic.StopPreview();
                            return;
                        }
                        // Forget runs on the track just before Preview, the same pair of calls the
                        // file-pick callback makes right after a copy.
                        ForgeMusic.Forget(dir, spec.Track);
                        ForgeMusic.Preview(spec, dir);
                    });
                }
                // The slider works in percent while the spec stores a fraction. For example, 0.8
                // shows as 80, and a dragged 73.6 is rounded to 74 and stored as 0.74. The
                // Approximately check keeps an untouched slider from marking the map as changed.
                float volume = Slider(Loc.Tr("Lautstärke", "Volume"), spec.Volume * 100f, 0f, 100f, "%");
                if (!Mathf.Approximately(volume, spec.Volume * 100f))
                {
                    spec.Volume = Mathf.Round(volume) / 100f;
                    Change(false, false, false);
                }
                // Fade runs from 0 to 10 seconds, rounded to tenths: a dragged 2.34 becomes 23.4,
                // then 23, then 2.3.
                float fade = Slider(Loc.Tr("Überblenden", "Fade"), spec.Fade, 0f, 10f, "s");
                if (!Mathf.Approximately(fade, spec.Fade))
                {
                    spec.Fade = Mathf.Round(fade * 10f) / 10f;
                    Change(false, false, false);
                }
                // Offers two options, true for loop and false for play once. For map-level music
                // (map true) the once option reads per round, otherwise per entry. A choice is
                // applied through Later only when it differs from the current Loop value.
                Grid<bool>(new[] { true, false }, 2,
                    x => x ? Loc.Tr("Wiederholen", "Loop") : map ? Loc.Tr("Einmal je Runde", "Once per round") : Loc.Tr("Einmal je Betreten", "Once per entry"),
                    x => x == spec.Loop,
                    x =>
                    {
                        if (x != spec.Loop)
                        {
                            Later(() =>
                            {
                                spec.Loop = x;
                                Change(false, false, false);
                            });
                        }
                    },
                    false,
                    x => x ? Loc.Tr("Läuft in Schleife, solange es gilt.", "Loops as long as it applies.")
                        : map ? Loc.Tr("Spielt einmal, danach Stille (oder die Musik des Spiels).", "Plays once, then silence (or the game's music).")
                        : Loc.Tr("Spielt bei jedem Betreten einmal durch, danach gilt die Musik darunter.", "Plays through once per entry, then the music underneath applies."));
            }
            else
            {
                Muted(Loc.Tr("Noch keine Musik.", "No music yet."));
            }

            // Shows the busy label only when the open dialog belongs to this picker's id, so other
            // pickers on screen keep their normal label.
            bool busy = FilePicker.Busy && _musicPickId == id;
            // Button is evaluated first so it is always drawn. The click only acts when no dialog
            // is already open and a map folder exists to copy into.
            if (Button(busy ? Loc.Tr("Auswahl offen …", "Picker open …") : Loc.Tr("Datei wählen … (OGG, MP3, WAV)", "Choose file … (OGG, MP3, WAV)"), false, IconId.Folder,
                    Loc.Tr("Wird nach sounds/ in den Kartenordner kopiert und reist mit der Karte. Am besten OGG, ~128 kbit/s (≈ 1 MB je Minute).", "Copied into the map folder's sounds/ and travels with the map. Best: OGG, ~128 kbit/s (≈ 1 MB per minute)."), 28f)
                && !FilePicker.Busy && dir != null)
            {
                // The previous spec is kept so the new track inherits its volume, fade and loop.
                // Without one, the defaults are 0.8, 2 s and loop.
                MusicSpec old = spec;
                Later(() =>
                {
                    // The id and callback are set before the dialog opens so PollMusicPick can
                    // route the result. If OpenFiles fails, the callback is dropped right away and
                    // the error is shown for 6 s.
                    _musicPickId = id;
                    _musicPicked = path =>
                    {
                        // A null result means the copy was rejected or failed, and CopyIntoSounds
                        // has already reported why, so the spec stays unchanged.
                        string track = CopyIntoSounds(dir, path);
                        if (track == null)
                            return;
                        ForgeMusic.Forget(dir, track);
                        set(new MusicSpec { Track = track, Volume = old?.Volume ?? 0.8f, Fade = old?.Fade ?? 2f, Loop = old?.Loop ?? true });
                    };
                    if (!FilePicker.OpenFiles(Loc.Tr("Musik für die Karte", "Music for the map"), Loc.Tr("Audio|*.ogg;*.mp3;*.wav", "Audio|*.ogg;*.mp3;*.wav"), null, false, out string error))
                    {
                        _musicPicked = null;
                        EditorSession.Say(error, 6f, true);
                    }
                });
            }

            // Lists the other audio files already in sounds/, skipping the current track by a
            // case-insensitive match. At most the first 8 in sorted order are shown.
            List<string> others = SoundFilesCached(dir).Where(f => spec == null || !string.Equals(f, spec.Track, StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count > 0)
            {
                Muted(Loc.Tr("Im Kartenordner:", "In the map folder:"));
                foreach (string file in others.Take(8))
                {
                    string pick = file;
                    // Using one of these files keeps the current spec's volume, fade and loop, or
                    // the same defaults as a fresh pick when no spec exists.
                    if (ListRow(Line(26f), Path.GetFileName(file), file, false, IconId.Plus, null, Loc.Tr("Übernehmen", "Use"), 0f))
                        Later(() => set(new MusicSpec { Track = pick, Volume = spec?.Volume ?? 0.8f, Fade = spec?.Fade ?? 2f, Loop = spec?.Loop ?? true }));
                }
            }
        }

        /// <summary>
        /// The scan result is reused only within one frame and for the same folder, so repeated
        /// calls in a frame share a single directory read. Every new frame rescans, so files added
        /// outside the editor show up.
        /// </summary>
        private List<string> SoundFilesCached(string dir)
        {
            if (_soundFiles == null || _soundFilesFrame != Time.frameCount || !string.Equals(_soundFilesDir, dir, StringComparison.Ordinal))
            {
                _soundFiles = SoundFiles(dir);
                _soundFilesDir = dir;
                _soundFilesFrame = Time.frameCount;
            }
            return _soundFiles;
        }

        /// <summary>
        /// Returns map-relative paths of the form sounds/name, sorted case-insensitively and
        /// filtered by lowercased extension against ForgeMusic.Extensions. A null or empty dir, or
        /// a missing sounds folder, gives an empty list.
        /// </summary>
        private static List<string> SoundFiles(string dir)
        {
            var files = new List<string>();
            if (string.IsNullOrEmpty(dir))
                return files;
            string folder = Path.Combine(dir, "sounds");
            if (!Directory.Exists(folder))
                return files;
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (ForgeMusic.Extensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                    files.Add("sounds/" + Path.GetFileName(file));
            }
            return files;
        }

        /// <summary>
        /// Copies source into dir/sounds and returns the map-relative path, or null after reporting
        /// a problem. The extension is lowercased on the copy, so Song.OGG becomes Song.ogg. For
        /// example, if song.ogg exists with other content and song_2.ogg is byte-identical to the
        /// source, nothing is copied and sounds/song_2.ogg is returned.
        /// </summary>
        private static string CopyIntoSounds(string dir, string source)
        {
            try
            {
                if (!ForgeMusic.Extensions.Contains(Path.GetExtension(source).ToLowerInvariant()))
                {
                    EditorSession.Say(Loc.Tr("Nur OGG, MP3 oder WAV.", "Only OGG, MP3 or WAV."), 6f, true);
                    return null;
                }
                string folder = Path.Combine(dir, "sounds");
                Directory.CreateDirectory(folder);
                string stem = Path.GetFileNameWithoutExtension(source);
                string ext = Path.GetExtension(source).ToLowerInvariant();
                string target = Path.Combine(folder, stem + ext);
                // Picking a file that already is the target, compared by case-insensitive full
                // path, reuses it without copying. This also avoids comparing the file against
                // itself.
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    return "sounds/" + stem + ext;
                // Numbering starts at 2, so the first alternative name for song.ogg is song_2.ogg.
                int n = 2;
                while (File.Exists(target) && !SameFile(source, target))
                {
                    target = Path.Combine(folder, string.Format("{0}_{1}{2}", stem, n, ext));
                    n++;
                }
                // The target can only still exist here when the loop stopped on a byte-identical
                // file, which is then reused instead of overwritten.
                if (!File.Exists(target))
                    File.Copy(source, target);
                return "sounds/" + Path.GetFileName(target);
            }
            catch (Exception ex)
            {
                // Any IO or path exception is shown for 8 s and turned into a null result, which
                // the pick callback treats as no change.
                EditorSession.Say(Loc.Tr("Musik kopieren: ", "Copy music: ") + ex.Message, 8f, true);
                return null;
            }
        }

        /// <summary>
        /// A length mismatch answers quickly. Equal lengths read both files fully into memory and
        /// compare them byte by byte.
        /// </summary>
        private static bool SameFile(string a, string b)
        {
            var first = new FileInfo(a);
            var second = new FileInfo(b);
            if (first.Length != second.Length)
                return false;
            return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
        }

        /// <summary>
        /// Does nothing unless a pick is pending. When Poll reports a result, the callback and id
        /// are cleared before the callback is queued, so a new pick can start at once. Only the
        /// first path is used, and an empty list, such as after a cancel, just ends the pick.
        /// </summary>
        private void PollMusicPick()
        {
            if (_musicPicked == null)
                return;
            if (FilePicker.Poll(out List<string> paths))
            {
                Action<string> done = _musicPicked;
                _musicPicked = null;
                _musicPickId = null;
                if (paths.Count > 0)
                    Later(() => done(paths[0]));
            }
            else if (!FilePicker.Busy)
            {
                // The dialog closed without delivering a result, so the pending state is dropped
                // and the button returns to its idle label.
                _musicPicked = null;
                _musicPickId = null;
            }
        }

        /// <summary>
        /// Draws the game's music triggers only when the toggle is on and a map is open. It is
        /// skipped when the map has a music spec whose Game flag is off. The trigger list is
        /// refetched at most every 2 s of unscaled time.
        /// </summary>
        private void OvGameMusic()
        {
            PollMusicPick();
            if (!_showGameMusic || !EditorSession.HasMap)
                return;
            MapMusicSpec music = EditorSession.Map.Music;
            if (music != null && !music.Game)
                return;
            float left = -320f;
            float right = 320f;
            if (_ovMusicTrig == null || Time.unscaledTime - _ovMusicTrigAt > 2f)
            {
                _ovMusicTrig = GameMusic.Triggers(null);
                _ovMusicTrigAt = Time.unscaledTime;
            }
            foreach (GameMusic.Trigger trigger in _ovMusicTrig)
            {
                // Triggers on axis 't' or with a NaN value get no world shape here. Axis 'z' is
                // drawn as a line, and any other axis as a height plane.
                if (trigger.Axis == 't' || float.IsNaN(trigger.Value))
                    continue;
                // Without a map music spec, every trigger counts as on.
                bool on = music?.GameOn(trigger.Key) ?? true;
                Color color = on ? OvMusicViolet : OvMusicOff;
                OvMusicLabel text = OvMusicText(trigger, on);
                string label = text.Label;
                if (trigger.Axis == 'z')
                {
                    // Each cache entry holds the draped points, the snapshot they were built
                    // against, the build time and the trigger value. The entry is rebuilt when the
                    // snapshot object changes, when it is older than 2 s, or when the value moves.
                    if (!_musicDraped.TryGetValue(trigger.Key, out var drape) || !ReferenceEquals(drape.Item2, EditorSession.LastSnapshot)
                        || Time.unscaledTime - drape.Item3 > 2f || !Mathf.Approximately(drape.Item4, trigger.Value))
                    {
                        // The line spans x from -320 to 320 at z equal to the trigger value,
                        // draped over the ground before drawing.
                        drape = (DrapedLine(new[] { new Vector3(left, 0f, trigger.Value), new Vector3(right, 0f, trigger.Value) }, 8f, false), EditorSession.LastSnapshot, Time.unscaledTime, trigger.Value);
                        _musicDraped[trigger.Key] = drape;
                    }
                    DrawWorldPolyline(drape.Item1, color);
                    // The label follows the camera's x, clamped into the line's span, and sits 3
                    // units above the draped point so it stays near the view.
                    Vector3 at = Drape(new Vector3(Camera != null ? Mathf.Clamp(Camera.transform.position.x, left, right) : 0f, 0f, trigger.Value), 0.5f);
                    if (OvToScreen(at + Vector3.up * 3f, out Vector2 screen))
                        OvLabel(screen, label, color, true, 0f, 0f, false);
                }
                else
                {
                    float height = trigger.Value;
                    // The plane covers x from -320 to 320 and z from -500 to 2500 (1000 ± 1500) at
                    // the trigger height, drawn as a closed outline of five points.
                    float centre = 1000f;
                    float half = 1500f;
                    DrawWorldPolyline(OvPts(new Vector3(left, height, centre - half), new Vector3(right, height, centre - half), new Vector3(right, height, centre + half), new Vector3(left, height, centre + half), new Vector3(left, height, centre - half)), color);
                    Vector3 cam = Camera != null ? Camera.transform.position : Vector3.zero;
                    // The label is placed at the camera's x and z clamped into that rectangle, at
                    // the trigger height.
                    Vector3 at = new Vector3(Mathf.Clamp(cam.x, left, right), height, Mathf.Clamp(cam.z, centre - half, centre + half));
                    if (OvToScreen(at, out Vector2 screen))
                        OvLabel(screen, text.WithHeight(label, height), color, true, 0f, 0f, false);
                }
            }
        }

        /// <summary>
        /// Keeps one label object per trigger key. It is rebuilt only when the on state or
        /// Loc.Version changes, which avoids building strings every frame. A rebuild also resets
        /// HeightText.
        /// </summary>
        private OvMusicLabel OvMusicText(GameMusic.Trigger t, bool on)
        {
            if (!_ovMusicText.TryGetValue(t.Key, out OvMusicLabel text))
                _ovMusicText[t.Key] = text = new OvMusicLabel();
            if (text.Label == null || text.On != on || text.Loc != Loc.Version)
            {
                text.Label = "♪ " + (Loc.En ? t.En : t.De) + (on ? "" : Loc.Tr(" (aus)", " (off)"));
                text.On = on;
                text.Loc = Loc.Version;
                text.HeightText = null;
            }
            return text;
        }

        /// <summary>
        /// Builds the NPC group of the palette. Names are filtered by the search text against
        /// either the label or the raw name. The figure and creature lists come from _grouped under
        /// their category keys. During a search, the whole group is hidden when nothing matches.
        /// </summary>
        private void PaNpcSection(EditorTools tools, bool grid, bool searching)
        {
            if (!EditorSession.HasMap || EditorSession.Map == null)
                return;
            List<string> names = NpcCatalog.Names.Where(n => !searching
                || NpcCatalog.Label(n).IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            List<string> figures = null;
            List<string> creatures = null;
            if (_grouped != null)
            {
                _grouped.TryGetValue("Eigene Figuren (animiert)", out figures);
                _grouped.TryGetValue("Gegner & Tiere", out creatures);
            }
            figures = figures ?? new List<string>();
            creatures = creatures ?? new List<string>();
            int total = names.Count + figures.Count + creatures.Count;
            if (searching && total == 0)
                return;
            bool open = PaIsOpen(PaNpcKey, searching);
            if (PaGroupHeader(Loc.Tr(PaNpcKey, PaNpcKey), GuiText.Int(total), open))
                PaToggle(PaNpcKey, searching);
            if (!open)
                return;
            // The in-map caption appears only when prefab groups follow, and only when there are
            // names or no search is active.
            if (figures.Count + creatures.Count > 0 && (names.Count > 0 || !searching))
                InCaption(Loc.Tr("In dieser Karte – mit Verhalten, Leben, Beute", "In this map – with behaviour, health, loot"), null);
            if (names.Count > 0)
            {
                // A single delegate indexes into names and serves both the tile grid and the row
                // list.
                Action<int, Rect, bool> item = (i, r, visible) => PaNpcItem(names[i], r, visible, grid, tools);
                if (grid)
                    PaTileGrid(names.Count, item);
                else
                    PaRowList(names.Count, item);
            }
            else
            {
                Muted(Loc.Tr("Noch keine – erstelle einen NPC oder hol einen aus dem Workshop, dann Spawnpunkte setzen.", "None yet – create an NPC or get one from the workshop, then place spawn points."));
            }

            // Splits one 30 px row: the create button takes the width minus the 118 px side button
            // and a 4 px gap, and the zombie button sits at the right.
            Rect row = Line(30f);
            float side = 118f;
            if (ButtonAt(new Rect(row.x, row.y, row.width - side - 4f, 30f), Loc.Tr("NPC erstellen …", "Create NPC …"), _primary, IconId.Plus,
                    Loc.Tr("Öffnet „NPC erstellen“ im Workshop: Figur wählen, Art (Kämpfer, Boss, Händler, Haustier …), Werte, Animationen, Beute, Gespräch – „Speichern & in Karte setzen“ bringt ihn hierher.", "Opens “Create NPC” in the workshop: pick a figure, kind (fighter, boss, trader, pet …), values, animations, loot, talk – “Save & place in map” brings it here."), TextAnchor.MiddleCenter))
                Later(() => WorkshopPanel.Instance?.OpenNpcCreator(null));
            if (ButtonAt(new Rect(row.xMax - side, row.y, side, 30f), Loc.Tr("Pilz-Zombie", "Zombie"), _button, IconId.Person,
                    Loc.Tr("Neuer Typ mit dem Pilz-Zombie des Spiels (Scout-Körper, klettert, springt an).", "New type with the game's mushroom zombie (scout body, climbs, lunges)."), TextAnchor.MiddleCenter))
                Later(() => NpcCreateType("zombie", null));
            if (ButtonAt(Line(30f), Loc.Tr("Aus dem Workshop …", "From the workshop …"), _button, IconId.Cloud,
                    Loc.Tr("Fertige NPCs im Workshop (Bereich NPCS) – ansehen, dann „In Karte verwenden“: Typ, Modell, Helfer und Beute kommen in diese Karte.", "Ready-made NPCs in the workshop (NPCS section) – preview, then “Use in map”: type, model, helpers and loot come into this map."), TextAnchor.MiddleCenter))
            {
                Later(() =>
                {
                    // Clearing NpcForWaves makes a workshop pick started here go to placement
                    // rather than to the waves.
                    NpcForWaves = false;
                    WorkshopPanel.Instance?.OpenNpcLibrary();
                });
            }
            Spacer(4f);

            if (figures.Count > 0)
            {
                InCaption(PrefabCategories.Display("Eigene Figuren (animiert)"), Loc.Tr("Eigene Modelle mit Animationen als Deko – sie laufen ihren Ruhe-Clip, tun aber nichts. Für einen echten NPC: „NPC erstellen …“.", "Custom animated models as decor – they play their idle clip but do nothing. For a real NPC: “Create NPC …”."));
                Action<int, Rect, bool> items = PaPrefabItems(figures, grid, tools);
                if (grid)
                    PaTileGrid(figures.Count, items);
                else
                    PaRowList(figures.Count, items);
                Spacer(4f);
            }
            if (creatures.Count > 0)
            {
                InCaption(PrefabCategories.Display("Gegner & Tiere"), Loc.Tr("Tiere und Kreaturen aus PEAK (Skorpion, Spinne, Käfer …) mit dem Verhalten des Spiels.", "Animals and creatures from PEAK (scorpion, spider, beetle …) with the game's own behaviour."));
                Action<int, Rect, bool> items = PaPrefabItems(creatures, grid, tools);
                if (grid)
                    PaTileGrid(creatures.Count, items);
                else
                    PaRowList(creatures.Count, items);
                Spacer(4f);
            }
        }

        /// <summary>
        /// Imports a workshop NPC into the open map. This needs a current editor instance, an
        /// active editor and an open map. After the import, assets are reloaded and search and
        /// grouping are reset so the new type shows. If NpcForWaves was set, the flag is cleared
        /// and the type joins the waves. Otherwise it becomes the prefab to place, with the "npc:"
        /// prefix.
        /// </summary>
        internal static bool UseNpcFromWorkshop(WorkshopNpcs.Entry e, out string error)
        {
            EditorUi ui = Current;
            if (ui == null || !EditorMode.Active || !EditorSession.HasMap)
            {
                error = Loc.Tr("Im Editor ist keine Karte offen.", "No map is open in the editor.");
                return false;
            }
            if (!WorkshopNpcs.UseInMap(e, EditorSession.Map, EditorSession.MapDir, out string id, out error))
                return false;
            ui.PaReloadAssets(false);
            ui._search = "";
            ui._paSearchSeen = "";
            ui._grouped = null;
            ui.Change(false, false, false);
            if (NpcForWaves)
            {
                NpcForWaves = false;
                NpcTypeSpec waveType = NpcCatalog.TypeOf("npc:" + id);
                ui.WvAddType(id);
                string waveName = waveType?.Name ?? id;
                EditorSession.Say(Loc.Tr("„" + waveName + "“ aus dem Workshop übernommen – steht jetzt in den Wellen (Spielmodus › Wellen).",
                    "“" + waveName + "” added from the workshop – now in the waves (Game mode › Waves)."), 6f, true);
                return true;
            }
            ui.PaPickPrefab("npc:" + id);
            NpcTypeSpec type = NpcCatalog.TypeOf("npc:" + id);
            string name = type?.Name ?? id;
            EditorSession.Say(Loc.Tr("„" + name + "“ aus dem Workshop übernommen – jetzt in die Welt klicken, um Spawnpunkte zu setzen.",
                "“" + name + "” added from the workshop – click into the world to place spawn points."), 6f, true);
            return true;
        }

        private void ShareNpcType(NpcTypeSpec type)
        {
            // A null entry means failure, with note giving the reason. A note next to a valid
            // entry is still shown before the entry opens in the workshop.
            WorkshopNpcs.Entry entry = WorkshopNpcs.Share(EditorSession.Map, EditorSession.MapDir, type, out string note);
            if (entry == null)
            {
                EditorSession.Say(Loc.Tr("Teilen ging nicht: ", "Sharing failed: ") + note, 8f, true);
                return;
            }
            if (note != null)
                EditorSession.Say(note, 8f, true);
            WorkshopPanel.Instance?.OpenNpc(entry.Id);
        }

        /// <summary>
        /// The icon loads only for visible cells. The tooltip is built only during repaint while
        /// the cell is hovered and the type is known. Hidden list rows use Pressable alone, so they
        /// still take clicks and drags without drawing. The item counts as selected while the Place
        /// tool holds this prefab.
        /// </summary>
        private void PaNpcItem(string name, Rect r, bool visible, bool grid, EditorTools tools)
        {
            Texture2D icon = visible ? PrefabIcons.Get(name) : null;
            string label = NpcCatalog.Label(name);
            DragPayload payload = DragPayload.Prefab(name);
            payload.Label = label;
            payload.Icon = icon;
            bool selected = tools.Current == EditorTools.Tool.Place && tools.PlacingPrefab == name;
            NpcTypeSpec type = NpcCatalog.TypeOf(name);
            string tip = IsRepaint && Hover(r) && type != null
                ? string.Format("<b>{0}</b>\n{1} · {2} · {3:0} HP\n{4}", label, NpcBodyLabel(type), NpcFactionLabel(type.Faction), type.Hp, Loc.Tr("Klicken zum Setzen · in die Welt ziehen", "Click to place · drag into the world"))
                : null;
            bool pressed = grid
                ? PaTile(r, label, icon, IconId.Person, selected, payload, visible, false, false, tip)
                : visible
                    ? DragListRow(r, label, type != null ? NpcFactionLabel(type.Faction) : null, selected, payload, IconId.Person, icon, tip, 0f)
                    : Pressable(r, payload);
            if (pressed)
                Later(() => PaPickPrefab(name));
        }

        private void NpcCreateType(string body, string title = null)
        {
            NpcCreateType(body, title, true);
        }

        /// <summary>
        /// Creates an NPC map entry if there is none. The code expects body to be "zombie" or to
        /// start with "model:". The id is derived from body. For example, "model:My Tree!" becomes
        /// "my tree!", then "my_tree_", then "my_tree", and becomes "my_tree_2" if that id is
        /// already taken (compared case-insensitively). An id that is empty after cleaning becomes
        /// "gegner".
        /// </summary>
        private void NpcCreateType(string body, string title, bool place)
        {
            PeakMap map = EditorSession.Map;
            map.Npcs = map.Npcs ?? new NpcsSpec();
            string stem = body == "zombie" ? "zombie" : body.Substring("model:".Length).ToLowerInvariant();
            stem = new string(stem.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()).Trim('_');
            if (stem.Length == 0)
                stem = "gegner";
            string id = stem;
            int n = 2;
            while (map.Npcs.Types.Any(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                id = stem + "_" + n.ToString();
                n++;
            }
            var type = new NpcTypeSpec
            {
                Id = id,
                Body = body,
                Name = body == "zombie" ? Loc.Tr("Pilz-Zombie", "Mushroom zombie") : !string.IsNullOrWhiteSpace(title) ? title.Trim() : body.Substring("model:".Length)
            };
            map.Npcs.Types.Add(type);
            Change(false, false, false);
            // With place false, the type is only added for use in the waves, and no prefab is
            // picked.
            if (!place)
            {
                EditorSession.Say(Loc.Tr("NPC-Typ „" + type.Name + "“ angelegt – steht jetzt in den Wellen zur Auswahl.", "NPC type “" + type.Name + "” created – now available in the waves."), 5f, true);
                return;
            }
            PaPickPrefab("npc:" + id);
            EditorSession.Say(Loc.Tr("NPC-Typ „" + type.Name + "“ angelegt – jetzt in die Welt klicken, um Spawnpunkte zu setzen.", "NPC type “" + type.Name + "” created – click into the world to place spawn points."), 5f, true);
        }

        /// <summary>
        /// Removes the type and every reference to it, matching ids case-insensitively. That covers
        /// placed props with prefab "npc:id", spawns, boss adds (reset to ""), auto-wave types and
        /// wave groups. Waves left without groups are dropped, and lists left empty become null. An
        /// unknown id changes nothing.
        /// </summary>
        private void NpcRemoveType(string id)
        {
            bool Named(string s) => string.Equals(s, id, StringComparison.OrdinalIgnoreCase);

            PeakMap map = EditorSession.Map;
            NpcsSpec npcs = map?.Npcs;
            NpcTypeSpec type = npcs?.Types.FirstOrDefault(t => Named(t.Id));
            if (type == null)
                return;
            npcs.Types.Remove(type);
            int removed = map.Props.RemoveAll(p => string.Equals(p.Prefab, "npc:" + id, StringComparison.OrdinalIgnoreCase));
            npcs.Spawns.RemoveAll(s => Named(s.Type));
            foreach (NpcTypeSpec other in npcs.Types)
            {
                if (other.Boss != null && Named(other.Boss.Adds))
                    other.Boss.Adds = "";
            }
            WavesSpec waves = npcs.Waves;
            if (waves?.Auto?.Types != null)
            {
                waves.Auto.Types.RemoveAll(Named);
                if (waves.Auto.Types.Count == 0)
                    waves.Auto.Types = null;
            }
            if (waves?.List != null)
            {
                foreach (WaveSpec wave in waves.List)
                    wave.Groups.RemoveAll(g => Named(g.Type));
                waves.List.RemoveAll(w => w.Groups.Count == 0);
                if (waves.List.Count == 0)
                    waves.List = null;
            }
            // Selection is cleared only when props were removed, and the count of removed props
            // also sets the last two Change flags.
            if (removed > 0)
                EditorSession.ClearSelection();
            _grouped = null;
            Change(false, removed > 0, removed > 0);
            string name = string.IsNullOrEmpty(type.Name) ? type.Id : type.Name;
            EditorSession.Say(removed > 0
                ? Loc.Tr(string.Format("NPC-Typ „{0}“ ({1}) samt {2} Spawnpunkt(en) entfernt – Strg+Z holt ihn zurück.", name, type.Id, removed),
                    string.Format("NPC type “{0}” ({1}) removed with {2} spawn point(s) – Ctrl+Z brings it back.", name, type.Id, removed))
                : Loc.Tr("NPC-Typ „" + name + "“ (" + type.Id + ") entfernt – Strg+Z holt ihn zurück.",
                    "NPC type “" + name + "” (" + type.Id + ") removed – Ctrl+Z brings it back."), 5f, true);
        }

        private static string NpcBodyLabel(NpcTypeSpec t)
        {
            if (t.Body == "zombie")
                return Loc.Tr("Pilz-Zombie (Scout-Körper)", "Mushroom zombie (scout body)");
            // Math.Min keeps Substring in range: "model:oak" gives "Model oak", and a body shorter
            // than six characters gives an empty suffix.
            return Loc.Tr("Modell ", "Model ") + t.Body.Substring(Math.Min(t.Body.Length, "model:".Length));
        }

        private static string NpcFactionLabel(string f)
        {
            switch (f)
            {
                case "friendly":
                    return Loc.Tr("freundlich", "friendly");
                case "neutral":
                    return Loc.Tr("neutral", "neutral");
                // Any other value, null included, is labelled hostile.
                default:
                    return Loc.Tr("feindlich", "hostile");
            }
        }

        private static string NpcBrainLabel(string b)
        {
            switch (b)
            {
                case "wander":
                    return Loc.Tr("streift umher", "wanders");
                case "idle":
                    return Loc.Tr("steht", "stands");
                case "pet":
                    return Loc.Tr("Haustier", "Pet");
                case "ranged":
                    return Loc.Tr("schießt", "shoots");
                // Any value other than the four named ones, null included, is labelled as hunting.
                default:
                    return Loc.Tr("jagt", "hunts");
            }
        }

        private static string NpcKindLabel(string k)
        {
            switch (k)
            {
                case "poison":
                    return Loc.Tr("Gift", "Poison");
                case "cold":
                    return Loc.Tr("Kälte", "Cold");
                case "hot":
                    return Loc.Tr("Hitze", "Heat");
                case "drowsy":
                    return Loc.Tr("Müdigkeit", "Drowsy");
                case "spores":
                    return Loc.Tr("Sporen", "Spores");
                case "curse":
                    return Loc.Tr("Fluch", "Curse");
                // Any other kind, null included, is labelled as injury.
                default:
                    return Loc.Tr("Verletzung", "Injury");
            }
        }
    }
}
