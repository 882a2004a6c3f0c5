using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi
    {
        // -- the maps tab ------------------------------------------------

        /// <summary>The maps in the maps folder, one row each; a click on another map
        /// loads it.</summary>
        private void DrawMaps()
        {
            // A null list counts as zero maps, so the header shows 0 and the empty-folder note is
            // drawn instead of iterating.
            int n = _maps?.Count ?? 0;
            if (!BeginSection("mp.maps", Loc.Tr("Karten", "Maps"), n.ToString(CultureInfo.InvariantCulture), true, IconId.Folder))
                return;

            // "New map" starts an empty one next to the other maps and makes it the
            // active one. The refresh button next to it rereads the folder.
            Rect act = Line(28);
            if (ButtonAt(new Rect(act.x, act.y, act.width - PaListH, act.height),
                    Loc.Tr("Neue Karte anlegen", "Create a new map"), _primary, IconId.Plus,
                    Loc.Tr("Legt eine leere Karte im Kartenordner an und macht sie zur aktiven.",
                        "Creates an empty map in the maps folder and makes it the active one.")))
            {
                Later(() => { EditorSession.NewMap(); _mpMapsStale = true; });
            }
            if (ButtonAt(new Rect(act.xMax - 28, act.y, 28, act.height), "", _button, IconId.Refresh,
                    Loc.Tr("Liste neu einlesen", "Refresh the list")))
                _mpMapsStale = true;
            Spacer(4);

            if (n == 0)
                Muted(Loc.Tr("Noch keine Karten im Ordner.", "No maps in the folder yet."));
            else
            {
                string loaded = EditorSession.HasMap ? Path.GetFileName(EditorSession.MapDir) : null;
                foreach ((string id, string title) in _maps)
                {
                    // The folder name of the loaded map is compared to the row id
                    // case-insensitively, so "Alps" and "alps" count as the same map on a
                    // case-insensitive file system.
                    bool active = loaded != null && string.Equals(loaded, id, StringComparison.OrdinalIgnoreCase);
                    string tip = active
                        ? Loc.Tr("Diese Karte ist geladen.", "This map is loaded.")
                        : Loc.Tr("Anklicken zum Laden – ungespeicherte Änderungen landen vorher in map.autosave.json.",
                            "Click to load – unsaved changes are first backed up to map.autosave.json.");
                    // A click on the row that is already loaded does nothing; only another map
                    // triggers the backup-and-load.
                    if (MpMapRow(Line(38), title, id, active, tip) && !active)
                    {
                        string target = id;
                        // The click runs deferred, after this frame's drawing, so the list being
                        // iterated and the layout are not changed mid-frame; the id is copied to a
                        // local so the closure holds this row's value.
                        Later(() =>
                        {
                            // Never drop an edit silently: the forge writes the open
                            // map first, then loads the clicked one.
                            if (EditorSession.Dirty) EditorSession.Autosave();
                            EditorSession.LoadMap(target);
                            // The loaded map changed, so the list is reread to move the "loaded"
                            // marker; NewMap sets the same flag for the new folder entry.
                            _mpMapsStale = true;
                        });
                    }
                    LayoutSpace(2);
                }
            }

            Spacer(4);
            MpFolderRow();
            Hint(Loc.Tr("Wechseln baut den Inhalt sofort neu. Der Biom-Plan einer Karte (Insel, Biome, Start) greift erst beim nächsten Spielstart.",
                "Switching rebuilds the content right away. A map's biome plan (island, biomes, start) only takes effect after the next game start."));
            EndSection();
        }

        /// <summary>One loaded-or-not map row: an icon, the map's title over its id (the
        /// window is narrow, a name plus id clipped to nothing), and "geladen" on the
        /// loaded one. false while it is unclicked.</summary>
        private bool MpMapRow(Rect r, string title, string id, bool active, string tip)
        {
            bool clicked = ListRow(r, "", null, active, IconId.None, null, tip);
            if (IsRepaint)
            {
                Icon(new Rect(r.x + 8, r.y + (r.height - 16) * 0.5f, 16, 16), IconId.Map, active ? Pal.Accent : Pal.Muted);
                float x = r.x + PaListH, w = r.xMax - x - 8;
                bool titled = !string.IsNullOrEmpty(title);
                Lbl(new Rect(x, r.y + 3, w, 18), titled ? title : id, _rowLabel);
                string sub = titled ? id : "";
                if (active)
                    sub = Acc(Loc.Tr("geladen", "loaded")) + (sub.Length > 0 ? "  ·  " + sub : "");
                if (sub.Length > 0) Lbl(new Rect(x, r.y + 19, w, 16), sub, _status);
            }
            return clicked;
        }

        /// <summary>The maps folder line: a button on the left, the path behind it.</summary>
        private void MpFolderRow()
        {
            Rect r = Line(24);
            if (ButtonAt(new Rect(r.x, r.y, 24, r.height), "", _ghost, IconId.Folder,
                    Loc.Tr("Kartenordner öffnen", "Open the maps folder")))
                OpenFolder(_mpRoot);
            Rect lbl = new Rect(r.x + 28, r.y, r.width - 28, r.height);
            Lbl(lbl, MpTail(_mpRoot, _status, lbl.width), _status);
            if (IsRepaint && Hover(lbl)) Tip(lbl, Loc.Tr("Kartenordner: " + _mpRoot, "Maps folder: " + _mpRoot));
        }

        /// <summary>The tail of <paramref name="text"/> that fits on one line
        /// ("…\maps\ChosenMaps"), cached - called every frame, and a fit is a binary
        /// search over the text.</summary>
        private string MpTail(string text, GUIStyle style, float width)
        {
            text = text ?? "";
            // The cache hit needs both the same text and the same width; a resized window changes
            // the width and forces a new fit.
            if (text == _mpTailText && Mathf.Approximately(width, _mpTailW))
                return _mpTailValue;
            string shown = text;
            if (text.Length > 0 && SizeOf(style, text).x > width)
            {
                // Binary search for the smallest cut index whose "…"+tail fits. lo starts at 1 so
                // at least one character is always dropped once the full text is too wide; if even
                // the last character does not fit, lo ends at text.Length and only "…" is shown.
                int lo = 1, hi = text.Length;
                while (lo < hi)
                {
                    int m = (lo + hi) / 2;
                    // Fitting is monotonic: a later cut gives a shorter tail, so once m fits every
                    // larger index fits too, which is what makes hi = m valid.
                    if (SizeOf(style, "…" + text.Substring(m)).x <= width) hi = m;
                    else lo = m + 1;
                }
                shown = "…" + text.Substring(lo);
            }
            _mpTailText = text;
            _mpTailW = width;
            _mpTailValue = shown;
            return shown;
        }

        // -- the material on a picket or a rock field ------------------------

        /// <summary>Marks the owner as drawn this frame; on a new frame the sets swap so
        /// the last frame's owners are still known.</summary>
        private void MatSeen(object owner)
        {
            // On the first call of a new frame the sets swap and the fresh set is cleared, so
            // "prev" holds exactly the owners drawn in the last frame that drew any picker.
            if (Time.frameCount != _matSeenFrame)
            {
                _matSeenFrame = Time.frameCount;
                var swap = _matSeenNow;
                _matSeenNow = _matSeenPrev;
                _matSeenPrev = swap;
                _matSeenNow.Clear();
            }
            _matSeenNow.Add(owner);
        }

        /// <summary>True while the target's owner was drawn this frame or the last
        /// one.</summary>
        private bool MatAlive(MatTarget t) => t != null && Time.frameCount - _matSeenFrame <= 1 &&
            (_matSeenNow.Contains(t.Owner) || _matSeenPrev.Contains(t.Owner));

        /// <summary>The editing target for a map object, kept as long as the object is
        /// there - the picker of a primitive must not be thrown away just because the
        /// tree was redrawn while it was open.</summary>
        private MatTarget MatTargetFor(object owner, Func<MatTarget> make)
        {
            if (_matTargets.TryGetValue(owner, out var t)) return t;
            // When the cache grows past the limit it is dropped whole rather than trimmed; the
            // next lookup rebuilds a target, so an open picker may lose identity with its target
            // at that moment.
            if (_matTargets.Count > OvBoundsBigChildren) _matTargets.Clear();
            return _matTargets[owner] = make();
        }

        /// <summary>
        /// Everything that depends on being a primitive is decided once when the target is made; if
        /// the prefab changes later, the cached labels and the Original flag keep the old kind
        /// until the cache is rebuilt.
        /// </summary>
        private MatTarget MatForProp(PropSpec p) => MatTargetFor(p, () => new MatTarget
        {
            Owner = p,
            Title = InPrimLabel(p.Prefab),
            Get = () => p.Material ?? "",
            Set = v => MatSetProps(p, v),
            Original = !Primitives.IsPrimitive(p.Prefab),
            AutoDe = Primitives.IsPrimitive(p.Prefab) ? "Weiß" : "Automatisch",
            AutoEn = Primitives.IsPrimitive(p.Prefab) ? "White" : "Automatic",
            AutoHintDe = Primitives.IsPrimitive(p.Prefab) ? "für Aussehen (Farbe, Muster)" : "vom Boden darunter",
            AutoHintEn = Primitives.IsPrimitive(p.Prefab) ? "for Look (color, pattern)" : "from the ground below",
            Warn = () => !Primitives.IsPrimitive(p.Prefab) || LookApplier.IsEmpty(p.Look) || string.IsNullOrEmpty(p.Material)
                ? null
                : Loc.Tr("„Aussehen“ ist gesetzt und ersetzt das Material wieder. Aussehen leeren, um das Material zu sehen.",
                    "“Look” is set and replaces the material again. Clear the look to see the material."),
        });

        /// <summary>The material of what the open list was opened on is the target's
        /// one; the other selected objects of the same kind (primitive or not) move
        /// along with it – so picking on one picket recolours the fence.</summary>
        private void MatSetProps(PropSpec p, string v)
        {
            var map = EditorSession.Map;
            // An empty pick is stored as null on props, while terrain and scatter store "" for the
            // same Auto value; comparisons use the ?? "" form so both count as equal.
            string to = string.IsNullOrEmpty(v) ? null : v;
            bool moved = false;
            foreach (Sel s in EditorSession.Selection)
                if (s.Kind == ForgeTag.Kind.Prop && map?.Props != null && s.Index >= 0 && s.Index < map.Props.Count)
                {
                    var q = map.Props[s.Index];
                    // Only selected props of the same kind follow along, so picking on a primitive
                    // never gives a game object a primitive colour, or the reverse. Out-of-range
                    // selection indices are skipped.
                    if (q != null && !ReferenceEquals(q, p) && (q.Material ?? "") != (v ?? "")
                        && Primitives.IsPrimitive(q.Prefab) == Primitives.IsPrimitive(p.Prefab))
                    { q.Material = to; moved = true; }
                }
            if ((p.Material ?? "") != (v ?? ""))
            {
                p.Material = to;
                moved = true;
            }
            // Change runs once for the whole batch, and not at all when every value already
            // matched.
            if (moved) Change();
        }

        private MatTarget MatForTerrain(TerrainSpec t) => MatTargetFor(t, () => new MatTarget
        {
            Owner = t,
            Title = t.Id,
            Get = () => t.Material ?? "",
            Set = v => { if ((t.Material ?? "") != (v ?? "")) { t.Material = v ?? ""; Change(); } },
            AutoHintDe = "vom Untergrund, sonst Salzfels",
            AutoHintEn = "from the ground, otherwise salt rock",
        });

        /// <summary>An outcrop's material; empty means the ground around it.</summary>
        private MatTarget MatForRock(RockSpec r) => MatTargetFor(r, () => new MatTarget
        {
            Owner = r,
            Title = r.Id,
            Get = () => r.Material ?? "",
            Set = v => { if ((r.Material ?? "") != (v ?? "")) { r.Material = string.IsNullOrEmpty(v) ? null : v; Change(); } },
            AutoHintDe = "vom Boden rund um die Masse",
            AutoHintEn = "from the ground around the mass",
        });

        /// <summary>A scatter area: the picked objects (say, overgrown rocks) are built
        /// as they are.</summary>
        private MatTarget MatForScatter(ScatterSpec s) => MatTargetFor(s, () => new MatTarget
        {
            Owner = s,
            Title = string.IsNullOrEmpty(s.Name) ? Loc.Tr("Streufläche", "Scatter area") : s.Name,
            Get = () => s.Material ?? "",
            Set = v => { if ((s.Material ?? "") != (v ?? "")) { s.Material = v ?? ""; Change(); } },
            Original = true,
            AutoHintDe = "je Stück vom Boden darunter",
            AutoHintEn = "per piece from the ground below",
        });

        /// <summary>The base a custom material copies from: one of the game's materials,
        /// never empty. Keyed by the entry.</summary>
        private MatTarget MatForBase(MaterialDefSpec def, string key)
        {
            if (_matBaseTargets.TryGetValue(def, out var t)) return t;
            // Same drop-all limit as the object targets, with its own smaller bound.
            if (_matBaseTargets.Count > 32) _matBaseTargets.Clear();
            return _matBaseTargets[def] = new MatTarget
            {
                Owner = def,
                Title = Loc.Tr("Grundlage von „" + key + "“", "base of “" + key + "”"),
                GameOnly = true,
                Auto = false,
                Get = () => def.Base ?? "",
                Set = v => { if (!string.IsNullOrEmpty(v) && def.Base != v) { def.Base = v; MatCustomChanged(); } },
            };
        }

        // -- the material picker --------------------------------------------

        /// <summary>A field that picks a material: a picture of what it's made of today
        /// (and where it comes from), its name, and the level's own collection – the
        /// game's materials sit in the panel to its left. Used the same way for a
        /// picket of the fence, a prop, the ground and the rock.</summary>
        private void MatPicker(MatTarget t)
        {
            MatSeen(t.Owner);
            string cur = t.Get() ?? "";
            var map = EditorSession.Map;
            // A requested open means the list: open it after this frame.
            if (_matOpenRequested)
            {
                _matOpenRequested = false;
                // Toggling an already open target would close it, so a request for the open one is
                // skipped.
                if (!ReferenceEquals(_matTarget, t)) MatToggleLater(t);
            }

            // The whole field is the button - one big hit box, with the thumbnail and
            // the name on top of it.
            Rect box = Line(78);
            bool open = ReferenceEquals(_matTarget, t);
            // The invisible button is laid under the drawing and must be placed before the repaint
            // block so it gets the click in every event pass.
            if (GUI.Button(box, GUIContent.none, GUIStyle.none)) MatToggleLater(t);
            Tip(box, open
                ? Loc.Tr("Materialliste links schließen", "Close the material list on the left")
                : Loc.Tr("Alle Materialien links zeigen", "Show all materials on the left"));
            if (IsRepaint)
            {
                _card.Draw(box, GUIContent.none, false, false, false, false);
                if (Hover(box)) _row.Draw(box, GUIContent.none, true, false, false, false);
                Rect thumb = new Rect(box.x + 7, box.y + 7, 64, 64);
                MatImageBox(thumb, cur, t);
                float tx = thumb.xMax + 10, tw = box.xMax - tx - 8;
                var (name, note) = MatDescribe(t, cur, map);
                Lbl(new Rect(tx, box.y + 10, tw, 20), name, _labelBold);
                Lbl(new Rect(tx, box.y + 31, tw, 40), note, _hint);
            }
            // The count matches what the list will offer: own materials are left out for targets
            // limited to the game's.
            int total = SurfaceMaterials.GameEntries().Count + (t.GameOnly ? 0 : SurfaceMaterials.CustomEntries(map).Count);
            string label = open
                ? Loc.Tr("Materialliste schließen", "Close material list")
                : Loc.Tr($"Alle Materialien … ({total})", $"All materials … ({total})");
            if (Button(label, open ? Btn.Secondary : Btn.Ghost, open ? IconId.Close : IconId.List,
                    Loc.Tr("Links öffnet sich die ganze Auswahl mit Vorschau – Klick legt das Material sofort auf.",
                        "The full list with previews opens on the left – a click applies the material right away.")
            )) MatToggleLater(t);

            // The recent picks, one click and the fence is those again.
            var quick = MatQuick(t, cur);
            if (quick.Count > 0) MatMiniRow(quick, cur, t);

            string warn = t.Warn?.Invoke();
            if (warn != null) Callout(warn, CalloutKind.Warn);

            // One of our own materials: its editor follows below.
            if (SurfaceMaterials.IsCustom(cur))
                MatCustomEditor(SurfaceMaterials.CustomName(cur));
            }

        /// <summary>Opens or closes the picker panel, one frame late - opening it moves the
        /// list the button sits in.</summary>
        private void MatToggleLater(MatTarget t)
        {
            Later(() =>
            {
                // Opening resets scroll, search and group so the new target's list starts from the
                // top, unfiltered.
                if (ReferenceEquals(_matTarget, t)) { _matTarget = null; return; }
                _matTarget = t;
                _matScroll = Vector2.zero;
                _matSearch = _matGroup = "";
            });
        }

        /// <summary>The name and a plain-language note under the picture. A level's own
        /// collection knows its entry's label and which biome it marks; a material
        /// outside the collection keeps its internal name and says it stays as the
        /// original.</summary>
        private (string, string) MatDescribe(MatTarget t, string value, LorviNex.Format.PeakMap map)
        {
            if (string.IsNullOrEmpty(value))
                return (Loc.Tr(t.AutoDe, t.AutoEn), Loc.Tr(t.AutoHintDe, t.AutoHintEn));
            // "original" is a reserved value checked before the custom and game lookups, so no
            // material with that name can be reached through them.
            if (value == "original")
                return (Loc.Tr("Original", "Original"), Loc.Tr("wie der Baustein im Spiel", "as the block comes in the game"));
            if (SurfaceMaterials.IsCustom(value))
            {
                var def = SurfaceMaterials.Def(SurfaceMaterials.CustomName(value), map);
                if (def == null) return (SurfaceMaterials.CustomName(value), Loc.Tr("fehlt in materials", "missing in materials"));
                string baseNote = !string.IsNullOrWhiteSpace(def.Base)
                        ? Loc.Tr("Eigenes Material · Variante von " + RockLook.Label(def.Base),
                            "Custom material · variant of " + RockLook.Label(def.Base))
                        : Loc.Tr("Eigenes Material · Bild", "Custom material · image");
                return (string.IsNullOrWhiteSpace(def.Name) ? SurfaceMaterials.CustomName(value) : def.Name, baseNote);
            }
            var e = SurfaceMaterials.GameEntries().FirstOrDefault(
                x => string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase));
            // A value unknown to the loaded game catalogue is not treated as an error: it is
            // described as staying original.
            if (e == null)
                return (RockLook.Label(value), Loc.Tr("nicht geladen – bleibt wie das Original", "not loaded – stays as the original"));
            string geo = e.Biome != null ? Loc.Tr(" · prägend für " + ScatterPresets.BiomeLabel(e.Biome), " · signature of " + ScatterPresets.BiomeLabel(e.Biome)) : "";
            return (e.Label, SurfaceMaterials.GroupLabel(e.Group) + geo + "\n" + e.Value);
        }

        /// <summary>The material as a picture - its thumbnail when there is one, the
        /// object's own icon for "original", otherwise an icon standing for it.</summary>
        private void MatImageBox(Rect box, string value, MatTarget t)
        {
            if (!IsRepaint) return;
            Color was = GUI.color;
            GUI.color = Pal.Inset;
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = was;
            Texture img = null;
            IconId fallback = IconId.Tiles;
            // Auto has no image of its own and falls back to the refresh icon; a value with no
            // thumbnail falls back to the tiles icon.
            if (string.IsNullOrEmpty(value)) fallback = IconId.Refresh;
            else if (value == "original")
            {
                // The object as it comes in the game, straight off the resources.
                fallback = IconId.Box;
                // Only a prop owner has a prefab to show; other owners with "original" get the box
                // icon.
                if (t?.Owner is PropSpec psp) img = PrefabIcons.Get(psp.Prefab);
            }
            else img = MaterialIcons.Get(MaterialIcons.Key(value, EditorSession.Map));
            if (img != null) GUI.DrawTexture(new Rect(box.x + 2, box.y + 2, box.width - 4, box.height - 4), img, ScaleMode.ScaleToFit);
            else Icon(new Rect(box.center.x - 11, box.center.y - 11, 22, 22), fallback, Pal.Muted);
        }

        /// <summary>What the mini row offers: Auto and "the object as it comes in the
        /// game" first where allowed, then the last picks, skipping own materials where
        /// only the game's are allowed.</summary>
        private List<string> MatQuick(MatTarget t, string cur)
        {
            _matQuick.Clear();
            // Auto is the empty value the builder computes from the spot.
            if (t.Auto) _matQuick.Add("");
            if (t.Original) _matQuick.Add("original");
            foreach (string v in MatRecent)
            {
                // The row holds at most 8 entries including Auto and "original", so with both set
                // only 6 recent picks appear.
                if (_matQuick.Count >= 8) break;
                if (t.GameOnly && SurfaceMaterials.IsCustom(v)) continue;
                if (!_matQuick.Contains(v)) _matQuick.Add(v);
            }
            return _matQuick;
        }

        /// <summary>One row of image-only pickers for the quick field - a click picks after
        /// the frame ends (MatPickLater) and the chosen one is framed.</summary>
        private void MatMiniRow(List<string> values, string cur, MatTarget t)
        {
            // Cells are 44 wide on a 48 step, so the last cell needs only 44 of its 48; the +4
            // counts that. For a width of 300, (300+4)/48 gives 6 cells; at least one is always
            // shown.
            int per = Mathf.Max(1, Mathf.FloorToInt((_w + 4) / 48));
            int n = Mathf.Min(values.Count, per);
            Rect r = Line(TopH);
            string picked = null;
            for (int i = 0; i < n; i++)
            {
                string v = values[i];
                Rect cell = new Rect(r.x + i * 48, r.y, 44, 44);
                if (IsRepaint && Hover(cell)) Tip(cell, MatDescribe(t, v, EditorSession.Map).Item1);
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) picked = v;
                if (IsRepaint)
                {
                    MatImageBox(cell, v, t);
                    if (string.Equals(v, cur, StringComparison.OrdinalIgnoreCase)) DrawFrame(cell, Pal.Accent, 2f);
                    else if (Hover(cell)) DrawFrame(cell, Pal.Muted, 1f);
                }
            }
            Spacer(2);
            // The pick is applied after the loop and deferred, so the row finishes drawing with
            // the old value framed.
            if (picked != null) MatPickLater(t, picked);
        }

        private static void DrawFrame(Rect r, Color c, float w)
        {
            Color was = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, w), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax - w, r.width, w), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, w, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax - w, r.y, w, r.height), Texture2D.whiteTexture);
            GUI.color = was;
        }

        /// <summary>Applies a picked value after the frame has finished drawing and
        /// remembers it for the next pick.</summary>
        private void MatPickLater(MatTarget t, string value)
        {
            Later(() =>
            {
                t.Set(value);
                // Auto and "original" are never put into the recent list, since MatQuick adds them
                // itself where allowed.
                if (!string.IsNullOrEmpty(value) && value != "original")
                {
                    MatRecent.Remove(value);
                    MatRecent.Insert(0, value);
                    // Moving a pick to the front and cutting the tail keeps the list free of
                    // duplicates and at most SmallSize long.
                    if (MatRecent.Count > SmallSize) MatRecent.RemoveAt(MatRecent.Count - 1);
                }
            });
        }

        /// <summary>The gallery entries the picker shows, from the cache while the search
        /// and the collections stay the same. The level's materials are part of the
        /// key: switching the selected one must not keep the list it left.</summary>
        private List<SurfaceMaterials.Entry> MatEntries(MatTarget t)
        {
            var map = EditorSession.Map;
            // Every input that shapes the list is part of the key, including the language version,
            // since entry labels and search text may be localized, and the identity of the map's
            // material list, so switching maps rebuilds it.
            if (_matList != null && _matListFor == _matSearch && _matListCatalog == MaterialCatalog.Version && _matListCustom == _matCustomVer && _matListLoc == Loc.Version &&
                ReferenceEquals(_matListDefs, map?.Materials) && _matListGameOnly == t.GameOnly) return _matList;
            var list = new List<SurfaceMaterials.Entry>(SurfaceMaterials.GameEntries());
            if (!t.GameOnly) list.AddRange(SurfaceMaterials.CustomEntries(map));
            // The query is trimmed and lowercased; entries match on their Search text, so that
            // text needs to be lowercase for a match.
            string q = (_matSearch ?? "").Trim().ToLowerInvariant();
            _matList = q.Length == 0 ? list : list.Where(e => e.Search.Contains(q)).ToList();
            _matListFor = _matSearch;
            _matListCatalog = MaterialCatalog.Version;
            _matListCustom = _matCustomVer;
            _matListLoc = Loc.Version;
            _matListDefs = map?.Materials;
            _matListGameOnly = t.GameOnly;
            return _matList;
        }
    }
}
