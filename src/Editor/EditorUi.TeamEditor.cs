using System;
using System.Collections.Generic;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor
{
    // -- Teams --------------------------------------------------------------------
    // How many teams the map runs with and which spawn points start each one. The
    // map only proposes these values; the host can change them at the terminal.
    internal sealed partial class EditorUi
    {
        // -- One team, in full ----------------------------------------------------

        // A team's name (empty = the game's standard name for that index), its own
        // color (empty = the standard color, editable as a hex) and its start
        // spawns.
        private void WoTeamEditor(LorviNex.Format.PeakMap map, TeamsSpec spec, int team)
        {
            TeamSpec s = spec.List != null && team < spec.List.Count ? spec.List[team] : null;
            string rawName = s?.Name ?? "";
            string rawColor = s?.Color ?? "";
            string fallback = TeamStandardName(team, Loc.Tr);
            string effective = TeamDisplayName(spec, team, Loc.Tr);
            string effColor = TeamColorHex(spec, team);

            string[] palette = LorviNex.Teams.TeamConfig.DefaultColors;
            // Chips and standard names are only offered for indices present in both the palette
            // and the name table, so the swatch captions never index past either array.
            int knownColors = Math.Min(palette.Length, WoTeamNamesDe.Length);
            // This only fires when the team has no own name and its effective color differs from
            // the standard palette color for its index. The index is taken modulo knownColors,
            // e.g. team 5 with 4 known colors compares against palette[1]. Without this, the
            // standard name would name a different color than the one worn.
            bool customNamed = rawName.Trim().Length == 0 && knownColors > 0
                && !String.Equals(effColor, palette[team % knownColors], StringComparison.OrdinalIgnoreCase);
            int spawnCount = map.Spawns?.Points?.Count ?? 0;

            Spacer(2f);
            BeginCard();
            Heading(Loc.Tr($"Team {team + 1} bearbeiten", $"Edit team {team + 1}"), WoPlain(effective));
            Hint(Loc.Tr("Eigene Namen bzw. Farben legt die Karte fest; alles leer = der Host darf sie vergeben.",
                "Custom names or colors are set by the map; all empty = the host may pick them."));

            // Name – the standard name as a dim placeholder; longer names are cut
            // to TeamNameMax.
            string fld = "wo_tname" + team;
            string newN = TextRow(Loc.Tr("Name", "Name"), rawName, fld);
            // The placeholder is only drawn on repaint, while the field is empty and not focused,
            // so it never overlaps the caret or typed text. It sits over the field's text area,
            // past the label column.
            if (IsRepaint && newN.Length == 0 && GuiFocus.Name() != "forge_" + fld)
            {
                Rect f = GUILayoutUtility.GetLastRect();
                Lbl(new Rect(f.x + LabelW + 8f, f.y, Mathf.Max(0f, f.width - LabelW - 10f), f.height),
                    fallback, _placeholder);
            }
            // Typed or pasted text is cut to TeamNameMax before it is compared, so an overlong
            // name is stored truncated rather than rejected.
            if (newN.Length > TeamNameMax) newN = newN.Substring(0, TeamNameMax);
            if (newN != rawName)
            {
                // The list is fitted before indexing, because the spec may hold fewer entries than
                // the displayed team index or a null entry.
                TeamsFitList(spec);
                spec.List[team].Name = newN;
                Change();
            }

            // The standard colors as chips, each named after its standard team;
            // picking this team's own standard color clears the custom color.
            int paintColor = WoSwatchChips(knownColors, 4,
                k => Loc.Tr(WoTeamNamesDe[k], WoTeamNamesEn[k]),
                k => WoParseColor(palette[k]),
                k => String.Equals(palette[k], effColor, StringComparison.OrdinalIgnoreCase),
                k => k == team ? Loc.Tr("Standardfarbe dieses Teams", "This team's default color") : null);
            // Clicking the chip that already matches the effective color is ignored, so no no-op
            // change is recorded.
            if (paintColor >= 0 && !String.Equals(palette[paintColor], effColor, StringComparison.OrdinalIgnoreCase))
            {
                // The index is copied into a local before the deferred lambda captures it.
                int col = paintColor;
                // Picking the team's own standard chip stores an empty color, not that hex, so the
                // team keeps following the default. Any other chip stores the palette hex
                // explicitly.
                WoTeamsEdit(sp => sp.List[team].Color = col == team ? "" : palette[col]);
            }

            // The shade itself, as a #-hex.
            WoHexRow(Loc.Tr("Eigene Farbe", "Custom color"), rawColor, effColor, "wo_thex" + team, v =>
            {
                TeamsFitList(spec);
                spec.List[team].Color = v;
                Change();
            });

            if (customNamed)
                Hint(Loc.Tr($"Tipp: Einen Namen vergeben – der Standardname „{fallback}“ passt nicht mehr zur gewählten Farbe.",
                    $"Tip: give it a name – the default name “{fallback}” no longer matches the chosen color."));

            // Spawns: which of the map's spawn points this team starts on.
            if (spawnCount == 0)
            {
                Muted(Loc.Tr("Noch keine eigenen Spawnpunkte – oben unter „Spawnpunkte“ anlegen, dann hier einem Team geben. Ohne Team-Spawns starten alle auf den allgemeinen Spawns.",
                    "No custom spawn points yet – add some under “Spawn points” above, then give them to a team here. Without team spawns everyone starts on the shared spawns."));
            }
            else
            {
                Rect head = Line(18f);
                Lbl(head, Loc.Tr("Start-Spawns", "Start spawns"), _status);
                Tip(head, Loc.Tr("Spawnpunkte, auf denen dieses Team startet – Nummern wie in der Liste „Spawnpunkte“. Ein farbiges Feld heißt: gehört schon einem Team; ein Klick übernimmt ihn.",
                    "Spawn points this team starts on – numbers as in the “Spawn points” list. A colored box means it already belongs to a team; a click takes it over."));
                int toggled = WoSwatchChips(spawnCount, 8,
                    k => GuiText.Int(k + 1),
                    k => TeamOfSpawn(map, k) is int own && own >= 0 ? WoParseColor(TeamColorHex(spec, own)) : (Color?)null,
                    k => TeamOfSpawn(map, k) == team,
                    k => WoSpawnChipTip(spec, map, k, team, effective));
                if (toggled >= 0)
                {
                    // The index is copied before it is captured, because the edit runs later
                    // through WoTeamsEdit.
                    int spawn = toggled;
                    WoTeamsEdit(sp => TeamSpawnToggle(sp, spawn, team));
                }
            }
            EndCard();
            Spacer(4f);
        }

        private static string WoSpawnChipTip(TeamsSpec spec, LorviNex.Format.PeakMap map, int spawn, int team, string name)
        {
            int own = TeamOfSpawn(map, spawn);
            // The tip covers three states: owned by this team, owned by another team, or free. The
            // text always matches what TeamSpawnToggle does on the click.
            if (own == team)
                return Loc.Tr($"Spawn {spawn + 1} gehört {name} – klicken gibt ihn frei",
                    $"Spawn {spawn + 1} belongs to {name} – click to release it");
            if (own >= 0)
            {
                string other = TeamDisplayName(spec, own, Loc.Tr);
                return Loc.Tr($"Spawn {spawn + 1} gehört {other} – klicken gibt ihn an {name}",
                    $"Spawn {spawn + 1} belongs to {other} – click to give it to {name}");
            }
            return Loc.Tr($"Spawn {spawn + 1} ist frei – klicken gibt ihn an {name}",
                $"Spawn {spawn + 1} is free – click to give it to {name}");
        }

        // -- Team rules (shared [teams], not the per-round TeamsOverride) --------

        // The friendly-fire/help/backpack/carry/skin rules, the assignment rule and
        // the grace period, as non-binding defaults the host can change at the
        // terminal. Coop shows only friendly fire; free-for-all hides friendly fire
        // and the assignment rule.
        private void WoTeamRules(TeamsSpec spec, string mode)
        {
            bool coop = mode == "coop", ffa = mode == "ffa";
            // The summary header is built only on repaint, and null is passed otherwise.
            // Free-for-all leaves out the friendly-fire part, and coop leaves out the grace part.
            string header = !IsRepaint ? null
                : (ffa ? "" : Loc.Tr(spec.FriendlyFire ? "FF an" : "FF aus", spec.FriendlyFire ? "FF on" : "FF off"))
                  + (!coop && spec.Grace > 0 ? " · " + UiNum(spec.Grace, "0") + " s" : "");
            if (!BeginSection("wo.teams.rules", Loc.Tr("Team-Vorgaben (Host kann sie ändern)", "Team defaults (host can change them)"), header, false, IconId.Settings)) return;
            Hint(Loc.Tr("Startwerte – der Host kann sie am Terminal vor jeder Runde ändern (anders als Regeln auf „Karte legt fest“).",
                "Starting values – the host can change them at the terminal before each round (unlike rules set to “Map decides”)."));

            if (!ffa)
            {
                bool ff = Toggle(coop ? Loc.Tr("Friendly Fire: Spieler können sich verletzen", "Friendly fire: players can hurt each other")
                                      : Loc.Tr("Friendly Fire: Teamkameraden können sich verletzen", "Friendly fire: teammates can hurt each other"),
                    spec.FriendlyFire,
                    Loc.Tr("Aus: Zwischen Teamkameraden wirkt kein echter Schaden – eigene Waffen, Dynamit und Explosionen, Gift und Verletzungen. Stöße, Bonk, Tritte und Helfen bleiben immer erlaubt.",
                        "Off: no real damage between teammates – custom weapons, dynamite and explosions, poison and injuries. Pushes, bonks, kicks and helping always stay allowed."));
                if (ff != spec.FriendlyFire) WoTeamsEdit(sp => sp.FriendlyFire = ff);
            }
            // Coop stops after friendly fire, so the opponent rules, assignment and grace never
            // show there.
            if (coop) { EndSection(); return; }

            bool help = Toggle(Loc.Tr("Gegnern helfen (heilen, füttern, hochziehen, wiederbeleben)", "Help opponents (heal, feed, pull up, revive)"), spec.HelpEnemies,
                Loc.Tr("Vorgabe an: Helfen wird nie gesperrt, auch nicht bei Gegnern.", "Default on: helping is never blocked, not even for opponents."));
            if (help != spec.HelpEnemies) WoTeamsEdit(sp => sp.HelpEnemies = help);

            bool packs = Toggle(Loc.Tr("Rucksäcke von Gegnern öffnen", "Open opponents' backpacks"), spec.EnemyBackpacks,
                Loc.Tr("Aus: Fremde Rucksäcke lassen sich nur im eigenen Team plündern.", "Off: other backpacks can only be looted within your own team."));
            if (packs != spec.EnemyBackpacks) WoTeamsEdit(sp => sp.EnemyBackpacks = packs);

            bool carry = Toggle(Loc.Tr("Gegner tragen", "Carry opponents"), spec.CarryEnemies,
                Loc.Tr("Aus: Bewusstlose Gegner lassen sich nicht aufheben.", "Off: unconscious opponents can't be picked up."));
            if (carry != spec.CarryEnemies) WoTeamsEdit(sp => sp.CarryEnemies = carry);

            bool skins = Toggle(Loc.Tr("Haut in Teamfarbe", "Skin in team color"), spec.TeamSkins,
                Loc.Tr("Färbt die Figuren in der Teamfarbe statt in ihrer eigenen.", "Colors the characters in their team color instead of their own."));
            if (skins != spec.TeamSkins) WoTeamsEdit(sp => sp.TeamSkins = skins);

            if (!ffa)
            {
                // Offer the three canonical rules (lowercase, like the world string).
                string assign = TeamCanon(spec.Assign, TeamAssigns);
                WoChoiceRow(Loc.Tr("Zuteilung", "Assignment"), TeamAssigns, WoAssignName,
                    a => a == assign, a => { if (a != assign) WoTeamsEdit(sp => sp.Assign = a); },
                    WoAssignHint,
                    Loc.Tr("Wer entscheidet, welcher Spieler in welches Team kommt.", "Who decides which player joins which team."));
            }

            float grace = Mathf.Clamp(spec.Grace, 0f, 300f);
            float nextGrace = Slider(Loc.Tr("Schonzeit", "Grace period"), grace, 0f, 300f, "s");
            Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Sekunden nach dem gemeinsamen Start, in denen Teams sich nicht schaden können.",
                "Seconds after the shared start during which teams can't damage each other."));
            // The slider works in 0..300 s, so a stored grace outside that range is clamped on
            // screen but not written back until the slider moves. A change under 0.01 s counts as
            // no move, so float jitter doesn't mark the map changed. A move is stored rounded to
            // whole seconds, e.g. 12.6 becomes 13.
            if (Mathf.Abs(nextGrace - grace) > 0.01f) { spec.Grace = Mathf.Round(nextGrace); Change(); }
            EndSection();
        }

        // Chip captions and tips for the assignment and king-of-the-hill rules.
        private static string WoAssignName(string a) => a == "random" ? Loc.Tr("Zufällig", "Random")
            : a == "randomOnStart" ? Loc.Tr("Beim Abflug", "At departure")
            : Loc.Tr("Host", "Host");
        private static string WoAssignHint(string a) => a == "random" ? Loc.Tr("Neue Spieler kommen ins kleinste Team; „Zufällig verteilen“ am Terminal mischt alle ausgeglichen.",
            "New players join the smallest team; “Shuffle” at the terminal mixes everyone evenly.")
            : a == "randomOnStart" ? Loc.Tr("Beim Abflug wird ausgeglichen gewürfelt.", "Teams are shuffled evenly at departure.")
            : Loc.Tr("Der Host teilt jeden Spieler am Terminal von Hand zu.", "The host assigns every player by hand at the terminal.");
        private static string WoKothName(string k) => k == "majority" ? Loc.Tr("Mehrheit zählt", "Majority counts") : Loc.Tr("Uhr steht", "Clock stops");
        private static string WoKothHint(string k) => k == "majority" ? Loc.Tr("Das Team mit den meisten Spielern in der Zone zählt – bei Gleichstand keines.", "The team with the most players in the zone counts – none on a tie.")
            : Loc.Tr("Stehen mehrere Teams in der Zone, zählt keines, bis eines allein ist.", "With several teams in the zone none counts until one is alone.");

        // Applies an edit to the session map's [teams] block after the current
        // GUI pass and records it as a change.
        private void WoTeamsEdit(Action<TeamsSpec> edit)
        {
            // The edit is deferred past the current GUI pass so layout and repaint see the same
            // data within one frame. It re-reads the session map instead of a spec captured
            // earlier, so it does nothing if the map or its teams block is gone by then.
            Later(() =>
            {
                TeamsSpec s = EditorSession.Map?.Teams;
                if (s == null) return;
                // The list is padded and null fields are filled first, so the edit can index
                // spec.List[team] and touch Name, Color or Spawns without null checks.
                TeamsFitList(s);
                edit(s);
                Change();
            });
        }

        // Sets the team count (2..8), padding or trimming the card list; teams
        // dropped with their own name, color or spawns are reported.
        private void WoTeamsSetCount(int n)
        {
            TeamsSpec spec = EditorSession.Map?.Teams;
            if (spec == null) return;
            // For example, a request of 10 becomes 8 and a request of 1 becomes 2.
            n = Mathf.Clamp(n, 2, 8);
            // Nothing happens when both the effective count and the list length already equal n,
            // so no empty change is recorded.
            if (n == TeamCount(spec) && (spec.List?.Count ?? 0) == n) return;
            // The explicit count is only updated when the map sets one. A map that leaves it unset
            // keeps deriving its count from the list length.
            if (spec.Count != null) spec.Count = n;
            TeamsFitList(spec);
            spec.List ??= new List<TeamSpec>();
            while (spec.List.Count < n) spec.List.Add(new TeamSpec());
            var removed = new List<string>();
            // Teams are dropped from the end. Only teams carrying their own name, color or spawns
            // are reported, and they are listed in ascending index order because each one is
            // inserted at the front.
            while (spec.List.Count > n)
            {
                int idx = spec.List.Count - 1;
                LorviNex.Format.TeamSpec ts = spec.List[idx];
                if (ts.Name.Length > 0 || ts.Color.Length > 0 || ts.Spawns.Count > 0)
                    removed.Insert(0, TeamDisplayName(spec, idx, Loc.Tr));
                spec.List.RemoveAt(idx);
            }
            // The selected team is clamped so it doesn't point past the new last team.
            _woTeamSel = Mathf.Clamp(_woTeamSel, 0, n - 1);
            Change();
            if (removed.Count > 0)
                EditorSession.Say(Loc.Tr("Entfernt: " + String.Join(", ", removed) + " – samt Namen, Farbe und Spawns. Strg+Z holt es zurück.",
                    "Removed: " + String.Join(", ", removed) + " – with names, colors and spawns. Ctrl+Z brings it back."), 4f, true);
        }

        // -- Generic choice inside a row -----------------------------------------

        // A labeled row of equal-width choice chips. When the chips don't fit next
        // to the label, the label gets its own line above them; when they don't
        // fit the full width either, the choices fall back to wrapping Chips.
        // A value no item reports as active is shown unhighlighted.
        //
        // `tip` tips each chip on its own; `rowTip` the shared caption.
        private void WoChoiceRow<T>(string label, IList<T> items, Func<T, string> text,
            Func<T, bool> active, Action<T> onClick, Func<T, string> tip = null, string rowTip = null)
        {
            int n = items?.Count ?? 0;

            // Width of each of n equal cells with 4 px gaps.
            float EachAt(float avail) => (avail - 4f * (n - 1)) / n;
            // The check comes after EachAt is declared but before any use of it, so EachAt never
            // divides by zero.
            if (n == 0) return;
            float widest = 0f;
            for (int i = 0; i < n; i++) widest = Mathf.Max(widest, SizeOf(_chip, text(items[i])).x + 2f);
            float labelW = LabelW;
            // If the equal cells don't fit beside the label, the label takes its own line. If they
            // don't fit the full width either, the row falls back to Chips and returns early.
            if (EachAt(_w - labelW) < widest)
            {
                Rect both = Line(18f);
                Lbl(both, label, _status);
                Tip(both, rowTip);
                if (EachAt(_w) < widest) { Chips(items, text, active, onClick, tip); return; }
                labelW = 0f;
            }
            Rect r = Line(24f);
            if (labelW > 0f) { var lr = new Rect(r.x, r.y, labelW - 6f, r.height); Lbl(lr, label, _status); Tip(lr, rowTip); }
            float each = EachAt(r.width - labelW);
            T clicked = default; bool any = false;
            for (int i = 0; i < n; i++)
            {
                T item = items[i];
                var cr = new Rect(r.x + labelW + i * (each + 4f), r.y, each, 24f);
                if (tip != null && IsRepaint && Hover(cr)) Tip(cr, tip(item));
                if (UiButton(cr, text(item), active(item) ? _chipActive : _chip)) { clicked = item; any = true; }
            }
            Spacer(2f);
            // The click callback runs after the row is fully laid out, so it can't disturb the
            // control layout mid-pass. If several chips report a click, the last one wins.
            if (any) onClick(clicked);
        }

        // -- Colored chips ---------------------------------------------------------

        // A grid of chips, each with an optional color tile before its text.
        // Columns shrink from `perRow` until the widest chip fits; rows are 24 px
        // with 4 px between them. Returns the clicked index, or -1.
        private int WoSwatchChips(int count, int perRow, Func<int, string> label, Func<int, Color?> color, Func<int, bool> active, Func<int, string> tip = null)
        {
            if (count <= 0) return -1;
            float widest = 0f;
            for (int i = 0; i < count; i++) widest = Mathf.Max(widest, SizeOf(_chip, label(i)).x + (color(i) != null ? 18f : 0f));
            // For example, with _w = 300, perRow = 4 and widest = 80, four columns give (300 - 12)
            // / 4 = 72, which is too narrow, so three columns of 97.3 are used.
            int cols = Mathf.Clamp(perRow, 1, count);
            // perRow is a wish, the width budget has the final word.
            while (cols > 1 && (_w - 4f * (cols - 1)) / cols < widest) cols--;
            float each = (_w - 4f * (cols - 1)) / cols;
            int hit = -1;
            for (int row = 0; row < count; row += cols)
            {
                // Only rows that have another row after them get the extra 4 px gap, so the last
                // row adds no trailing space.
                Rect r = Line(24f + (row + cols < count ? 4f : 0f));
                for (int c = 0; c < cols && row + c < count; c++)
                {
                    int i = row + c;
                    var cr = new Rect(r.x + c * (each + 4f), r.y, each, 24f);
                    GUIStyle st = active(i) ? _chipActive : _chip;
                    if (tip != null && IsRepaint && Hover(cr)) Tip(cr, tip(i));
                    // The button has no content, and its text and tile are drawn on top during
                    // repaint. When several chips report a click, the last index wins.
                    if (GUI.Button(cr, GUIContent.none, st)) hit = i;
                    if (IsRepaint) WoDrawSwatchChip(cr, label(i), color(i), st);
                }
            }
            Spacer(2f);
            return hit;
        }

        private void WoDrawSwatchChip(Rect r, string text, Color? color, GUIStyle style)
        {
            _woChipText ??= new GUIStyle(_rowLabel) { richText = false, alignment = TextAnchor.MiddleLeft };
            _woChipText.font = style.font;
            _woChipText.fontSize = style.fontSize;
            Color c = Hover(r) ? style.hover.textColor : style.normal.textColor;
            // Disabled GUI halves the text alpha to match the dimmed tile.
            if (!GUI.enabled) c.a *= 0.5f;
            _woChipText.normal.textColor = c;
            float box = color != null ? 12f : 0f, gap = color != null ? 6f : 0f;
            // The text width is capped at what is left after padding and the tile, so a long
            // caption is clipped instead of spilling out of the chip. The tile and text are then
            // centered together.
            float tw = Mathf.Min(SizeOf(_woChipText, text).x, Mathf.Max(0f, r.width - style.padding.horizontal - box - gap));
            float left = r.x + (r.width - tw - box - gap) * 0.5f;
            if (color != null) WoSwatch(new Rect(left, r.y + (r.height - box) * 0.5f, box, box), color);
            Lbl(new Rect(left + box + gap, r.y, tw + 1f, r.height), text, _woChipText);
        }

        // A color tile with a dark 1 px border (so it still reads on a bright
        // color); no color fills it with the inset shade.
        private static void WoSwatch(Rect r, Color? color)
        {
            if (!IsRepaint) return;
            Color outer = GUI.color;
            // The border takes the caller's GUI.color alpha into account, so the tile fades along
            // with surrounding faded UI. GUI.color is restored afterwards.
            GUI.color = new Color(0f, 0f, 0f, 0.55f * outer.a);
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Texture2D.whiteTexture);
            Color fill = color ?? Pal.Inset;
            GUI.color = new Color(fill.r, fill.g, fill.b, outer.a * (GUI.enabled ? 1f : 0.5f));
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = outer;
        }

        // -- Compact hex field ----------------------------------------------------

        // A one-line `#RRGGBB` field with a live swatch. `effective` is the shade
        // the team actually wears (its own value or the default) for the swatch
        // and the dim placeholder; `stored` is what the map file carries. While
        // focused, the typed text is held so partial input isn't reset.
        private void WoHexRow(string label, string stored, string effective, string id, Action<string> apply)
        {
            stored = stored ?? "";
            Rect r = Line(26f);
            float labelW = LabelW;
            var lbl = new Rect(r.x, r.y, labelW - 6f, r.height);
            Lbl(lbl, label, _status);
            Tip(lbl, Loc.Tr("Eigene Farbe als #RRGGBB – leer = Standardfarbe des Teams",
                "Custom color as #RRGGBB – empty = the team's default color"));
            var box = new Rect(r.x + labelW, r.y + 4f, r.height - 8f, r.height - 8f);
            WoSwatch(box, WoParseColor(effective));
            string ctrl = "forge_" + id;
            bool focused = GuiFocus.Name() == ctrl;
            string shown = stored;
            // The held text is reused only while the field keeps focus and the stored value is
            // still the one it was typed against. An undo or a chip click that changes the stored
            // color drops the half-typed text and shows the new value.
            if (focused && _woHexEdits.TryGetValue(ctrl, out var held) && held.Item2 == stored) shown = held.Item1;
            var f = new Rect(box.xMax + 6f, r.y, r.xMax - box.xMax - 6f, r.height);
            GUI.SetNextControlName(ctrl);
            string edited = GUI.TextField(f, shown, _field) ?? "";
            GuiFocus.Track(ctrl, f);
            if (IsRepaint && edited.Length == 0 && !focused)
                Lbl(new Rect(f.x + 8f, f.y, Mathf.Max(0f, f.width - 10f), f.height), effective + Loc.Tr(" · Standard", " · default"), _placeholder);
            Spacer(2f);

            string newStored = stored;
            string trimmed = edited.Trim();
            if (edited != shown)
            {
                // Clearing the field writes an empty color, which means the team's default color.
                // Text that isn't a full #RRGGBB is kept on screen but never applied. A valid
                // value is stored in upper case, and a case-only change such as "#ff0000" against
                // "#FF0000" is not applied.
                if (trimmed.Length == 0 && stored.Length > 0)
                { newStored = ""; apply(""); }
                else if (TeamColorValid(trimmed) && !String.Equals(trimmed, stored, StringComparison.OrdinalIgnoreCase))
                { newStored = trimmed.ToUpperInvariant(); apply(newStored); }
            }
            // The held pair is remembered only while focused. Once focus leaves, the field shows
            // the stored value again, so an invalid partial entry such as "#12" is discarded.
            if (focused) _woHexEdits[ctrl] = (edited, newStored);
            else _woHexEdits.Remove(ctrl);
        }

        // -- Small shared helpers --------------------------------------------------

        // Unparseable strings are treated as unset.
        private static Color? WoParseColor(string hex)
            => !String.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out Color c) ? c : (Color?)null;

        // Keeps angle brackets from reading as rich-text tags.
        private static string WoPlain(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

        private static string WoNumberList(IReadOnlyList<int> spawns)
        {
            var b = new System.Text.StringBuilder();
            // The first six numbers (1-based); more are cut off with ", …".
            for (int i = 0; i < spawns.Count && i < 6; i++) { if (i > 0) b.Append(", "); b.Append((spawns[i] + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            if (spawns.Count > 6) b.Append(", …");
            return b.ToString();
        }

        // -- Pure helpers ------------------------------------------------------------

        /// <summary>The team count the UI works with: the map's number, else the
        /// card list's length, clamped to 2..8; 0 without a spec.</summary>
        internal static int TeamCount(TeamsSpec spec)
            => spec == null ? 0 : Mathf.Clamp(spec.Count ?? spec.List?.Count ?? 0, 2, 8);

        /// <summary>The standard name for a team – what shows when a team's Name is
        /// left empty, and the name field's dim placeholder.</summary>
        internal static string TeamStandardName(int team, Func<string, string, string> tr)
            => team >= 0 && team < WoTeamNamesDe.Length ? tr(WoTeamNamesDe[team], WoTeamNamesEn[team]) : tr($"Team {team + 1}", $"Team {team + 1}");

        /// <summary>Effective name a team shows: its own trimmed name, or the
        /// standard name when absent or empty.</summary>
        internal static string TeamDisplayName(TeamsSpec spec, int team, Func<string, string, string> tr)
        {
            string n = (spec?.List != null && team >= 0 && team < spec.List.Count) ? spec.List[team]?.Name?.Trim() : null;
            // A name made only of spaces counts as empty and falls back to the standard name.
            return !String.IsNullOrEmpty(n) ? n! : TeamStandardName(team, tr);
        }

        /// <summary>Effective color #RRGGBB a team wears: its own (if well-formed), else
        /// the standard color for its index (cycled through the defaults).</summary>
        internal static string TeamColorHex(TeamsSpec spec, int team)
        {
            string c = (spec?.List != null && team >= 0 && team < spec.List.Count) ? spec.List[team]?.Color?.Trim() : null;
            // An own color that isn't a full #RRGGBB falls back to the default rather than showing
            // the malformed value.
            if (TeamColorValid(c)) return c.ToUpperInvariant();
            string[] defaults = LorviNex.Teams.TeamConfig.DefaultColors;
            // The default colors cycle, e.g. team 9 with 8 defaults gets defaults[1]. A negative
            // index or an empty palette gives the neutral grey.
            return team >= 0 && defaults.Length > 0 ? defaults[team % defaults.Length] : "#808080";
        }

        /// <summary><c>#RRGGBB</c> with hex digits only, exactly 7 characters.</summary>
        internal static bool TeamColorValid(string s)
        {
            if (s == null || s.Length != 7 || s[0] != '#') return false;
            for (int i = 1; i < 7; i++) if (!Uri.IsHexDigit(s[i])) return false;
            return true;
        }

        /// <summary>The canonical spelling of <paramref name="value"/> within
        /// <paramref name="allowed"/>, ignoring surrounding spaces and upper/lower
        /// case, or <c>null</c> when it is not in the list.</summary>
        internal static string TeamCanon(string value, string[] allowed)
        {
            if (value == null || allowed == null) return null;
            string t = value.Trim();
            foreach (string a in allowed) if (String.Equals(a, t, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        /// <summary>First team whose own spawn list contains this spawn index, or
        /// <c>-1</c>.</summary>
        internal static int TeamOfSpawn(LorviNex.Format.PeakMap map, int spawnIndex)
        {
            TeamsSpec spec = map?.Teams;
            if (spec?.List == null || spawnIndex < 0) return -1;
            // Teams beyond the effective count are ignored, even if they still hold spawn indices.
            // When two teams list the same spawn, the lower index wins.
            int n = Math.Min(TeamCount(spec), spec.List.Count);
            for (int i = 0; i < n; i++)
            {
                TeamSpec t = spec.List[i];
                if (t?.Spawns != null && t.Spawns.Contains(spawnIndex)) return i;
            }
            return -1;
        }

        // The team's own spawn list (empty when the team or its list is absent); the
        // empty sentinel is shared, nobody may mutate the returned list.
        private static IReadOnlyList<int> TeamSpawnsOf(TeamsSpec spec, int team)
            => spec?.List != null && team >= 0 && team < spec.List.Count && spec.List[team]?.Spawns != null
                ? spec.List[team].Spawns
                : WoNoSpawns;

        /// <summary>Fills missing entries and their null name, color and spawn list,
        /// then pads the card list up to the team count with new entries. Entries
        /// themselves are never dropped.</summary>
        internal static void TeamsFitList(TeamsSpec spec)
        {
            if (spec == null) return;
            spec.List ??= new List<TeamSpec>();
            for (int i = 0; i < spec.List.Count; i++)
            {
                // Null entries are replaced in place, so later code can dereference any index
                // below Count.
                TeamSpec t = spec.List[i] ?? (spec.List[i] = new TeamSpec());
                t.Name ??= "";
                t.Color ??= "";
                t.Spawns ??= new List<int>();
            }

            // The list is only ever extended here, never shortened, so an explicit count below the
            // list length leaves the extra entries in place.
            int n = TeamCount(spec);
            while (spec.List.Count < n) spec.List.Add(new TeamSpec());
        }
    }
}
