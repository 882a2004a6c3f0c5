/*
 * Draws two sections of the NPC type editor (the animation clip picked for each role, and the loot
 * table) and the left outline panel with its warnings, search field, grouping chips, toolbar and
 * tree. Most derived values live in fields keyed on list references, counts and Loc.Version, and
 * are rebuilt only on Layout passes, so the Layout and Repaint passes of one frame see the same
 * data. Edits made from a click are handed to Later instead of being applied while the lists are
 * being drawn, and Change() follows each edit of a spec.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Bridge;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Editor
{
    /// <summary>
    /// The editor window: a MonoBehaviour that draws Unity IMGUI panels every frame.
    /// </summary>
    internal sealed partial class EditorUi : MonoBehaviour
    {
        // ---- Animations --------------------------------------------------

        // The animations an NPC type actually has -- its model's Animation component, in its own order.
        private void NpcAnims(NpcTypeSpec type)
        {
            var body = ModelLibrary.Find(type.Body);
            // The true argument also searches inactive children, so a model whose Animation sits
            // on a disabled child still counts as animated.
            var anim = body?.Template != null ? body.Template.GetComponentInChildren<Animation>(true) : null;
            if (anim == null) return; // a still model: nothing to play, nothing to pick

            int wanted = type.Anims?.Count ?? 0; // pinned roles
            // The header summary string is built only on repaint and is null on other passes;
            // wanted is used for nothing else.
            if (!BeginSection("npc.anims", Loc.Tr("Animationen", "Animations"),
                IsRepaint ? (wanted > 0 ? Loc.Tr($"{wanted} fest", $"{wanted} fixed") : Loc.Tr("automatisch", "automatic")) : null, false, IconId.Play)) return;

            // Enumerating the Animation component yields its AnimationStates in component order,
            // and that order is the one the ‹ and › buttons step through.
            var clips = anim.Cast<AnimationState>().Select(s => s.name).ToList();
            Hint(Loc.Tr("„auto“ sucht nach Namen (idle, walk, run, attack/bite/bark, hit/react, death). Fehlt ein Clip, blitzt die Figur bei Treffern nur rot bzw. kippt beim Tod um.",
                        "“auto” searches by name (idle, walk, run, attack/bite/bark, hit/react, death). Without a clip the figure just flashes red when hit or tips over on death."));

            string[] roles = NpcRoles;
            for (int i = 0; i < roles.Length; i++)
            {
                string role = roles[i];
                string roleLabel = NpcRoleLabel(role);
                // A role with no pinned entry has current null, which is shown as "auto".
                string current = type.Anims != null && type.Anims.TryGetValue(role, out var clip) ? clip : null;
                var rw = Line(26f);
                Lbl(new Rect(rw.x, rw.y, LabelW - 6f, rw.height), roleLabel, _status);
                float step = 26f;
                float listX = rw.x + LabelW;
                // idx is -1 both for "auto" and for a pinned name the model no longer has, so
                // stepping from either lands on the first clip (›) or the last clip (‹).
                int idx = current != null ? clips.FindIndex(c => c == current) : -1;
                // The closure captures this frame's clips list and idx, so the step works on the
                // state that was on screen at the click.
                if (ButtonAt(new Rect(listX, rw.y + 1f, step, rw.height - 2f), "‹", _ghost, IconId.None, Loc.Tr("Voriger Clip", "Previous clip"))) Later(() => NpcAnimStep(type, role, clips, idx, -1));
                if (ButtonAt(new Rect(rw.xMax - step, rw.y + 1f, step, rw.height - 2f), "›", _ghost, IconId.None, Loc.Tr("Nächster Clip", "Next clip"))) Later(() => NpcAnimStep(type, role, clips, idx, 1));
                // The name label fills the gap between the two buttons: the row width minus both
                // 26-pixel buttons and 4 pixels of padding on each side.
                Lbl(new Rect(listX + step + 4f, rw.y, rw.xMax - listX - 2f * step - 8f, rw.height), current ?? Loc.Tr("auto", "auto"), current != null ? _rowLabel : _rowDetail);
            }
            EndSection();
        }
        // Steps a role's pinned clip through "auto" (-1) and the model's clips, wrapping at both ends.
        private void NpcAnimStep(NpcTypeSpec type, string role, List<string> clips, int idx, int dir)
        {
            // Positions run from -1 ("auto") to clips.Count-1 and wrap at both ends; with 3 clips,
            // idx 2 and dir +1 give 3, which wraps to -1, and idx -1 with dir -1 gives -2, which
            // wraps to 2. With no clips both directions end at -1, so the role stays on auto.
            int next = idx + dir;
            if (next < -1) next = clips.Count - 1;
            else if (next >= clips.Count) next = -1;
            if (next < 0)
            {
                // Removing the last pinned role sets Anims back to null, so a type with only
                // automatic roles carries no dictionary and its header reads "automatic".
                if (type.Anims != null) { type.Anims.Remove(role); if (type.Anims.Count == 0) type.Anims = null; }
            }
            else
            {
                type.Anims ??= new Dictionary<string, string>();
                type.Anims[role] = clips[next];
            }
            Change();
        }
        private void NpcDrops(NpcTypeSpec type)
        {
            // count is read once before the loop; removals are deferred through Later, so the loop
            // indices stay valid for the whole frame.
            int count = type.Drops?.Count ?? 0;
            if (!BeginSection("npc.drops", Loc.Tr("Beute", "Loot"), IsRepaint ? (count > 0 ? Loc.Tr($"{count} Gegenstände", $"{count} items") : Loc.Tr("keine", "none")) : null, false, IconId.Box)) return;

            for (int i = 0; i < count; i++)
            {
                var drop = type.Drops[i];
                // The for variable is shared by every closure made in the loop, so the remove
                // button captures its own copy of the index.
                int index = i;
                var rw = Line(26f); // the item name lives next to the remove button (X at the right)
                // Chance is kept as a fraction and shown as a whole percent, e.g. 0.25 is drawn as
                // "25 %".
                if (IsRepaint) DrawRowContent(new Rect(rw.x, rw.y, rw.width - 30f, rw.height), $"{ItemCatalog.Label(drop.Item)}  {drop.Chance * 100f:0} %", drop.Item, false, IconId.Box);
                if (ButtonAt(new Rect(rw.xMax - 26f, rw.y + 1f, 26f, rw.height - 2f), "", _ghost, IconId.Close, Loc.Tr("Entfernen", "Remove")))
                    Later(() => { type.Drops.RemoveAt(index); if (type.Drops.Count == 0) type.Drops = null; Change(); });
                float pct = Slider(Loc.Tr("Chance", "Chance"), drop.Chance * 100f, 1f, 100f, "%");
                // The slider spans 1 to 100 %, and the value is stored rounded to a whole percent:
                // 37.6 becomes 38 and is saved as 0.38. The Approximately test stops the float
                // round trip from writing a value and calling Change on every frame.
                if (!Mathf.Approximately(pct, drop.Chance * 100f)) { drop.Chance = Mathf.Round(pct) / 100f; Change(); }
            }
            string search = SearchField(_npcDropSearch, "npcdropsearch", Loc.Tr("Gegenstand suchen …", "Search items …"));
            if (search != _npcDropSearch) Later(() => _npcDropSearch = search);
            // Items match when the search text appears, ignoring case, in either the label (Item2)
            // or the key (Item1); the list is capped at 6 rows with no search and 10 rows while
            // searching. The filter uses the stored _npcDropSearch, so a typed change only shows
            // after Later has applied it.
            foreach (var (key, label) in ItemCatalog.All.Where(x => string.IsNullOrEmpty(_npcDropSearch) || x.Item2.IndexOf(_npcDropSearch, StringComparison.OrdinalIgnoreCase) >= 0 || x.Item1.IndexOf(_npcDropSearch, StringComparison.OrdinalIgnoreCase) >= 0).Take(string.IsNullOrEmpty(_npcDropSearch) ? 6 : 10).ToList())
            {
                var rw = Line(26f);
                // Nothing checks for an existing entry, so the same item can be added to the loot
                // list more than once.
                if (ListRow(rw, label, key, false, IconId.Plus, null, Loc.Tr("Hinzufügen", "Add")))
                    { string add = key; Later(() => { type.Drops ??= new List<NpcDropSpec>(); type.Drops.Add(new NpcDropSpec { Item = add }); Change(); }); }
            }
            EndSection();
        }

        // ---- Left panel: outline (Node Tree) -----------------------------
        private void DrawOutline()
        {
            // With no map loaded only the info callout is drawn, and none of the cached outline
            // state is touched.
            if (!EditorSession.HasMap) { Callout(Loc.Tr("Keine Karte geladen.", "No map loaded."), CalloutKind.Info); return; }
            var map = EditorSession.Map;
            var alle = OlAlle(map);
            // This runs before the tree is drawn, so any subtree it opens is already part of this
            // frame's layout.
            OlFollowSelection(alle);
            DrawStrays(map, maxRows: 3); DrawBiomeFindings(map, maxRows: 4); DrawNetLoad();
            string query = (_olSearch ?? "").Trim();
            bool suche = query.Length > 0;
            // With no search, posten is the same list object as alle, and the toolbar text cache
            // depends on that.
            var posten = suche ? OlSuche(alle, query) : alle;
            // Each DebugFrames Begin/BeginMem pair is closed by End/EndMem under one label, which
            // brackets the header so it can be measured on its own.
            long _hdr = DebugFrames.Begin(); long _hdrM = DebugFrames.BeginMem(); // header = search field + grouping chips
            string text = SearchField(_olSearch, "ol_search", Loc.Tr("Szene durchsuchen …", "Search the scene …"));
            if (text != _olSearch) { string t = text; Later(() => _olSearch = t); }
            Spacer(2f);
            // The grouping switch: chips on the node tree, with a tooltip per chip.
            var gliederChips = OlGliederChips();
            // The chip counts as selected when its ByBiome flag equals UiPrefs.ByBiome. The click
            // handler is stored once in _olGliederKlick through ??=, so no new delegate is made
            // each frame, and the choice reaches UiPrefs only through Later.
            this.MpChips(gliederChips, x => x.Label, x => x.ByBiome == UiPrefs.ByBiome,
                         x => x.ByBiome ? Loc.Tr("Biom → Gebiet → Ebene: wo was im Spiel steht. Übergänge (auch in der nächsten Etappe) und „überall“ haben eigene Abteilungen. Nur Ansicht – Gebiete, Ebenen und Bau-Reihenfolge bleiben.",
                                                "Biome → area group → layer: where things stand in game. Transitions (also in the next stage) and “everywhere” get their own sections. View only – groups, layers and build order stay.")
                                        : Loc.Tr("Gebiet → Ebene: die Bau-Ordnung der Karte.", "Area group → layer: the map's build order."),
                         _olGliederKlick ??= x => { var neu = x.ByBiome; Later(() => UiPrefs.ByBiome = neu); }, Loc.Tr("Gliedern nach", "Group by"));
            DebugFrames.End("ol.Kopf", _hdr); DebugFrames.EndMem("ol.Kopf", _hdrM);
            long _tb = DebugFrames.Begin(); long _tbM = DebugFrames.BeginMem(); OlToolbar(alle, posten, suche); DebugFrames.End("ol.Toolbar", _tb); DebugFrames.EndMem("ol.Toolbar", _tbM);
            if (Sichtbarkeit.Etwas) OlHiddenRow();
            Spacer(2f);

            // The tree and the native outline share one scroll view; the header, toolbar and
            // hidden row above it stay fixed.
            BeginScroll(ref _leftScroll);
            long _tr = DebugFrames.Begin(); long _trM = DebugFrames.BeginMem();
            OlTree(alle, posten, suche); // grows by its own rows
            DebugFrames.End("ol.Tree", _tr); DebugFrames.EndMem("ol.Tree", _trM);
            long _nv = DebugFrames.Begin(); long _nvM = DebugFrames.BeginMem();
            DrawNativeOutline(map); DebugFrames.End("ol.Native", _nv); DebugFrames.EndMem("ol.Native", _nvM); Spacer(8f);
            EndScroll();
            // After EndScroll, GetLastRect returns the scroll view's rect; it is recorded on
            // repaint only, the pass on which the layout rects are final.
            if (IsRepaint) _olView = GUILayoutUtility.GetLastRect();
            OlAutoScroll();
        }
        // Grouping chips inside the tree: switches the top level. They close over nothing per frame; built once per language.
        private (string Label, bool ByBiome)[] OlGliederChips()
        {
            // Both labels depend on the language, so the array is rebuilt when Loc.Version moves;
            // in each pair, false means area group and true means biome.
            if (_olGliederChips == null || _olGliederLoc != Loc.Version)
            {
                _olGliederChips = new[] { (Loc.Tr("Gebiet", "Area group"), false), (Loc.Tr("Biom", "Biome"), true) };
                _olGliederLoc = Loc.Version;
            }
            return _olGliederChips;
        }

        private List<Posten> OlSuche(List<Posten> alle, string query)
        {
            // OlAlle returns the same list object until it rebuilds, so a changed reference, a
            // query differing by even one character (ordinal compare) or a new language version
            // forces a fresh filter.
            if (_olFound == null || !ReferenceEquals(alle, _olFoundSrc) || !string.Equals(query, _olFoundQuery, StringComparison.Ordinal) || _olFoundLoc != Loc.Version)
            {
                _olFound = alle.Where(p => OlMatches(p, query)).ToList();
                _olFoundSrc = alle; _olFoundQuery = query; _olFoundLoc = Loc.Version;
            }
            return _olFound;
        }
        /// <summary>Selects a native object (prop or hazard) from the pick. Additive (shift) keeps the rest.</summary>
        internal void SelectStray(LightVolumeExtender.StrayRef r, bool additive = false)
        {
            // Stray refs can outlive their objects; an index that is negative or past the end of
            // the prop or hazard list is ignored.
            if (!EditorSession.HasMap || r.Index < 0) return;
            var kind = r.Hazard ? ForgeTag.Kind.Hazard : ForgeTag.Kind.Prop;
            if (r.Index >= (r.Hazard ? EditorSession.Map.Hazards.Count : EditorSession.Map.Props.Count)) return;
            EditorSession.Select(kind, r.Index, additive);
            EditorSession.RememberOrdnung(kind, r.Index);
            SetTab(0);
            // _olJumpTo is read and cleared by OlFollowSelection on the next Layout pass, which
            // then opens the tree to this object.
            _olJumpTo = new Sel(kind, r.Index);
            // The camera moves only for a plain pick; a shift pick only adds to the selection.
            if (!additive) Anfliegen();
        }
        private static bool StrayExists(PeakMap map, LightVolumeExtender.StrayRef r) => r.Index >= 0 && r.Index < (r.Hazard ? map.Hazards.Count : map.Props.Count);
        private static bool StraySelected(LightVolumeExtender.StrayRef r) => EditorSession.IsSelected(r.Hazard ? ForgeTag.Kind.Hazard : ForgeTag.Kind.Prop, r.Index);
        // The network-load caveat: its text is rebuilt on a layout pass only when the counts or the language changed.
        private void DrawNetLoad()
        {
            int spawns = NetViews.Count, unmatched = NetViews.Unmatched;
            // Three values are packed into one key: with 12 spawns, 3 unmatched and language
            // version 2 the key is 12 + 3,000,000 + 2,000,000,000,000. The text is rebuilt only on
            // a Layout pass, so Layout and Repaint draw the same callout.
            long key = spawns + 1000000L * unmatched + 1000000000000L * Loc.Version; // count + the language the block text is written in
            if (key != _netLoadKey && Event.current.type == EventType.Layout)
            { _netLoadKey = key; _netLoadText = NetViews.LoadText(spawns, unmatched, NetViews.TopKinds, !Loc.En); }
            // A null text, from LoadText or before the first Layout pass, means there is no
            // warning to draw.
            if (_netLoadText == null) return;
            Callout(_netLoadText, CalloutKind.Warn);
            Spacer(4f);
        }
        private void DrawStrays(PeakMap map, int maxRows)
        {
            var report = LightVolumeExtender.StraysCached(map);
            if (report == null || report.Callout == null) return;
            Callout(report.Callout, CalloutKind.Warn);
            // Rows, Details and Strays are read with the same index, and at most maxRows of them
            // are drawn.
            int n = Mathf.Min(maxRows, report.Rows.Length);
            for (int i = 0; i < n; i++)
            {
                var r = report.Strays[i];
                if (!StrayExists(map, r)) continue; // already removed: next rebuild catches up
                if (!ListRow(Line(24f), report.Rows[i], report.Details[i], StraySelected(r), r.Hazard ? IconId.Crosshair3D : IconId.Box,
                    null, Loc.Tr("Auswählen, in der Liste hinspringen und hinfliegen (Umschalt: dazunehmen)", "Select, jump to it in the list and fly there (Shift: add)"))) continue;
                // Shift is read at the moment of the click and passed into the deferred selection.
                bool shift = Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
                Later(() => SelectStray(r, shift));
            }
            // The text of report.More is used only when every prepared row has been drawn;
            // otherwise a count is shown, e.g. 7 strays with 3 of 5 rows drawn gives "… and 4
            // more".
            if (report.Strays.Count > n)
                Muted(n < report.Rows.Length || report.More == null
                    ? Loc.Tr($"… und {report.Strays.Count - n} weitere (alle unter Karte › Offenheit / Licht)", $"… and {report.Strays.Count - n} more (all under Map › Openness / Lighting)")
                    : report.More);
            if (report.SelectAll != null && Button(report.SelectAll, Btn.Normal, IconId.Target, Loc.Tr("Wählt alle verirrten Objekte auf einmal – zum Löschen oder gemeinsamen Versetzen.", "Selects all stray objects at once – to delete or move them together.")))
            {
                var all = report.Strays.Where(r => StrayExists(map, r)).ToList(); // dead entries fall out here (the full list can outlive the shown rows)
                Later(() =>
                {
                    // The selection is cleared first, and then each stray still present is added,
                    // so the result is exactly the strays.
                    EditorSession.ClearSelection();
                    foreach (var r in all) EditorSession.Select(r.Hazard ? ForgeTag.Kind.Hazard : ForgeTag.Kind.Prop, r.Index, additive: true);
                });
            }
            Spacer(4f);
        }

        // Keep the open subtree in step with the selection: reveal any picked object and scroll the list to it
        // after keyboard moves (the view stays put on a tree click -- the object is right under the cursor anyway).
        private void OlFollowSelection(List<Posten> alle)
        {
            // This acts only on Layout passes, so any subtree it opens is already part of the
            // layout that Repaint then draws.
            if (Event.current.type != EventType.Layout) return;
            // The last entry of Selection is the most recent pick, and that entry is the one
            // followed.
            var sel = EditorSession.Selection.Count > 0 ? (Sel?)EditorSession.Selection[EditorSession.Selection.Count - 1] : null;
            // A jump request from SelectStray wins over the normal follow. It is dropped even if
            // the object is no longer selected, and _olLastSel is updated so that the branch below
            // does not fire again for the same pick.
            if (_olJumpTo is { } jump)
            {
                if (EditorSession.Selection.Contains(jump) && OlMovable(jump)) OlReveal(alle, jump);
                _olJumpTo = null; _olLastSel = sel;
            }
            else if (!Equals(sel, _olLastSel))
            {
                // Picks made in the list itself (_olSelFromList) and a disabled ListFollows
                // preference both leave the tree as it is.
                if (sel != null && !_olSelFromList && UiPrefs.ListFollows && OlMovable(sel.Value)) OlReveal(alle, sel.Value);
                _olLastSel = sel;
            }
            // The from-list flag holds for one Layout pass only.
            _olSelFromList = false;
        }
        // Cached scene-list viewmodel (Sammeln): full rebuild only when the map, a tree snapshot or the filter language changed
        // or a count moved; checked on layout passes.
        private List<Posten> OlAlle(PeakMap map)
        {
            // Each count takes its own band of three decimal digits (Markers take the top band),
            // e.g. 5 terrain entries and 20 props give 5 + 20,000; a change in any count changes
            // the key.
            long counts = map.Terrain.Count + 1000L * map.Props.Count + 1000000L * map.Scatters.Count + 1000000000L * map.Hazards.Count + 1000000000000L * (map.Rocks?.Count ?? 0) + 1000000000000000L * EditorSession.Markers.Count;
            // && binds tighter than ||, so the first call always builds the list, and later
            // rebuilds happen only on a Layout pass when the map, the last snapshot, the packed
            // counts or the language have changed.
            if (_olAlle == null || Event.current.type == EventType.Layout && (!ReferenceEquals(map, _olAlleMap) || !ReferenceEquals(EditorSession.LastSnapshot, _olAlleSnap) || _olAlleCounts != counts || _olAlleLoc != Loc.Version))
            {
                long _sm = DebugFrames.Begin(); long _smM = DebugFrames.BeginMem();
                _olAlle = Sammeln(map);
                DebugFrames.End("ol.Sammeln", _sm); DebugFrames.EndMem("ol.Sammeln", _smM);
                _olAlleMap = map; _olAlleSnap = EditorSession.LastSnapshot; _olAlleCounts = counts; _olAlleLoc = Loc.Version;
            }
            return _olAlle;
        }
        // Toolbar row under the search field: entry count and the operator buttons (show the selection in the list,
        // expand all, collapse all). The buttons act through Later.
        private void OlToolbar(List<Posten> alle, List<Posten> posten, bool suche)
        {
            var rw = Line(26f);
            // Three 26-pixel buttons are laid out from the right edge with 2-pixel gaps: collapse,
            // then expand, then reveal; the count label takes the rest of the row.
            var collapse = new Rect(rw.xMax - 26f, rw.y, 26f, rw.height);
            var expand = new Rect(collapse.x - 26f - 2f, rw.y, 26f, rw.height);
            var reveal = new Rect(expand.x - 26f - 2f, rw.y, 26f, rw.height);
            // The label width is clamped at zero so that a very narrow panel gives no negative
            // rect.
            Lbl(new Rect(rw.x + 2f, rw.y, Mathf.Max(0f, reveal.x - rw.x - 8f), rw.height), OlToolbarText(alle, posten, suche), _status);
            bool enabled = GUI.enabled;
            // Reveal is disabled while nothing is selected; the earlier GUI.enabled is restored
            // right after, so an outer disabled state still applies to the other two buttons.
            GUI.enabled = enabled && OlAuswahlZahl() > 0;
            if (ButtonAt(reveal, "", _ghost, IconId.Target, Loc.Tr("Auswahl in der Liste zeigen", "Show the selection in the list"))) OlLater(alle, 0);
            GUI.enabled = enabled;
            if (ButtonAt(expand, "", _ghost, IconId.ChevronDown, Loc.Tr("Alles aufklappen", "Expand all"))) OlLater(alle, 1);
            if (ButtonAt(collapse, "", _ghost, IconId.ChevronUp, Loc.Tr("Alles zuklappen", "Collapse all"))) OlLater(alle, 2);
        }
        // 0 = show the selection, 1 = expand all, anything else = collapse all.
        private void OlLater(List<Posten> alle, int was)
        {
            Later(() =>
            {
                // Code 0 reveals with a null target, unlike the targeted reveals in
                // OlFollowSelection.
                if (was == 0) { OlReveal(alle, null); return; }
                if (was == 1) { OlExpandAll(alle); return; }
                OlCollapseAll(alle);
            });
        }
        private string OlToolbarText(List<Posten> alle, List<Posten> posten, bool suche)
        {
            // Cached on the two list references, the search flag and the language version; the
            // match count can reuse the cache because OlSuche returns a new list whenever the
            // matches change.
            if (_olTbText != null && ReferenceEquals(alle, _olTbAlle) && ReferenceEquals(posten, _olTbPosten) && suche == _olTbSuche && _olTbLoc == Loc.Version)
                return _olTbText;
            // Entries with an empty Gebiet do not count as an area group.
            int gebiete = alle.Where(p => p.Gebiet.Length > 0).Select(p => p.Gebiet).Distinct().Count();
            _olTbText = suche
                ? Loc.Tr($"{posten.Count} Treffer", posten.Count == 1 ? "1 match" : $"{posten.Count} matches")
                : OlAnzahl(alle.Count, "Eintrag", "Einträge", "entry", "entries") + Mut("  ·  ") + OlAnzahl(gebiete, "Gebiet", "Gebiete", "area group", "area groups");
            _olTbAlle = alle; _olTbPosten = posten; _olTbSuche = suche; _olTbLoc = Loc.Version;
            return _olTbText;
        }
        // While something is hidden with the eye the node tree shows a line to turn it back on.
        private void OlHiddenRow()
        {
            int n = Sichtbarkeit.Anzahl;
            var r = Line(30f);
            Tip(r, Loc.Tr("Alles wieder einblenden, was mit dem Auge versteckt wurde. Betrifft nur die Ansicht.", "Show everything you hid with the eye. Only affects the view."));
            // The invisible button covers the whole row and takes the click; all the drawing below
            // happens on repaint only.
            bool click = GUI.Button(r, GUIContent.none, GUIStyle.none);
            if (IsRepaint)
            {
                // Drawing order: callout background, hover highlight, accent bar on the left, eye
                // icon, then the label.
                _callout.Draw(r, GUIContent.none, false, false, false, false);
                if (Hover(r)) _row.Draw(r, GUIContent.none, true, false, false, false);
                var prev = GUI.color; GUI.color = Pal.Accent;
                GUI.DrawTexture(new Rect(r.x + 1f, r.y + 4f, 3f, r.height - 8f), Texture2D.whiteTexture);
                GUI.color = prev;
                Icon(new Rect(r.x + 10f, r.y + 8f, OlIndent, OlIndent), IconId.EyeOff, Pal.Accent);
                Lbl(new Rect(r.x + 30f, r.y, r.width - 36f, r.height), Txt("ol.ausgeblendet", n, k => Loc.Tr($"{k} ausgeblendet – ", $"{k} hidden – ") + Acc(Loc.Tr("alle einblenden", "show all"))), _rowLabel);
            }
            // AllesZeigen runs through Later, after this frame's drawing is done.
            if (click) Later(Sichtbarkeit.AllesZeigen);
            Spacer(2f);
        }
        // _olLeer keeps empty layers of the open map: a different map resets it, a layer that has entries again leaves it.
        private void OlLeerPflegen(List<Posten> alle)
        {
            string dir = EditorSession.MapDir ?? "";
            // Map folders are compared ignoring case. Switching to another map clears the kept
            // empty layers, and the version goes up only if there was something to clear.
            if (!string.Equals(dir, _olLeerDir, StringComparison.OrdinalIgnoreCase)) { if (_olLeer.Count > 0) _olLeerVersion++; _olLeer.Clear(); _olLeerDir = dir; }
            if (_olLeer.Count > 0) OlLeerOhneInhalt(alle);
        }
        private void OlLeerOhneInhalt(List<Posten> alle)
        {
            // A kept layer is dropped once any entry has the same Ebene and the same Gebiet
            // (ordinal compare), and the version goes up only when at least one layer was dropped.
            if (_olLeer.RemoveAll(l => alle.Any(p => p.Ebene == l.Ebene && string.Equals(p.Gebiet, l.Gebiet, StringComparison.Ordinal))) > 0) _olLeerVersion++;
        }
    }
}
