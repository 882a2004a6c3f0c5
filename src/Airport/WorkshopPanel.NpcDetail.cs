/*
 * Draws the detail page for one workshop NPC entry as two columns in an immediate-mode layout. The
 * left column holds the title and badges, a preview, stats, trait lines, the description and the
 * map usage. The right column holds action buttons and, for the user's own entries, a metadata
 * editor and publish box, followed by rating and info boxes. Draw helpers take coordinates and
 * return either a new y or a consumed height, which callers add up. Button actions are handed to
 * Later as closures, and OnlineTick touches and searches the online catalogs that match the
 * current section.
 */
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Online;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>NPCs: Werte, Verwendung in der Map, Beute/Dialog.</summary>
        float DrawNpcDetail(float x, float y, float w)
        {
            // Online-only entries have no local data, so the remote detail view draws them and
            // nothing below runs.
            var e = _npc;
            if (e.OnlineOnly) { return DrawRemoteDetail(x, y, w, e.Remote, e.Remote?.Thumb); }
            var m = e.Main;
            // The right column is 31 % of the width, clamped to 320..440. For example, w=1200
            // gives 372 and a left width of 1200-372-28=800, while w=900 gives 279, which is
            // clamped to 320 for a left width of 552.
            float rightW = Mathf.Clamp(w * 0.31f, 320f, 440f), leftW = w - rightW - 28f;
            // Only the user's own entries that were not downloaded count as editable. Badges,
            // thumbnail auto-render, the edit button, the meta box and publishing all depend on
            // this flag.
            bool editable = e.Mine && !e.Downloaded;
            // This stays null when the entry is not editable, so every later use of Count is
            // guarded by checking editable first.
            var missingOrigins = editable ? NpcMissingOrigins(e) : null;
            Label(new Rect(x, y, leftW, 48f), TerminalText.Esc(e.Title), St(F.Title, 40, Ws.Text));
            y += 50f;
            float ax = x;
            string rowAuthor = Loc.Tr("von <b>" + TerminalText.Esc(e.Author) + "</b>", "by <b>" + TerminalText.Esc(e.Author) + "</b>");
            // The author text is measured and padded by 14 so the badges start after it. Each
            // Badge returns its width, and the extra 6 is the gap that advances ax.
            float rowAuthorW = Measure(St(F.Body, 14, Ws.Muted, TextAnchor.UpperLeft), rowAuthor) + 14f;
            Label(new Rect(ax, y, rowAuthorW, 22f), rowAuthor, St(F.Body, 14, Ws.Muted));
            ax += rowAuthorW;
            ax += Badge(ax, y + 1f, "NPC", Ws.Accent, size: 11) + 6f;
            ax += Badge(ax, y + 1f, WorkshopNpcs.Display(e.Category).ToUpperInvariant(), NpcCatColor(e.Category), size: 11) + 6f;
            if (editable && missingOrigins.Count > 0)
            {
                ax += Badge(ax, y + 1f, Loc.Tr("HERKUNFT FEHLT", "ORIGIN MISSING"), Ws.Red, size: 11) + 6f;
            }
            if (e.Downloaded) ax += IconBadge(ax, y + 1f, DownloadedLabel, Ws.Green, Icon.Check) + 6f;
            if (e.Outdated) ax += IconBadge(ax, y + 1f, UpdateLabel, Ws.Accent, Icon.Download) + 6f;
            // This last badge does not advance ax because nothing is drawn after it.
            if (editable) Badge(ax, y + 1f, Loc.Tr("DEINS", "YOURS"), Ws.Accent, true, 11);
            y += 36f;

            // links ist's wie überall: Vorschaubild links oben, voller Inhalt rechts
            float by = y;
            // The preview is 16:9 of the left width, rounded; a left width of 800 gives a height
            // of 450.
            var viewer = new Rect(x, by, leftW, Mathf.Round(leftW * 9f / 16f));
            // A body file gets the interactive viewer. Otherwise a saved thumbnail is shown, or a
            // placeholder whose caption depends on whether the body is "zombie".
            if (e.BodyFile != null)
            {
                ViewerBlock(viewer, e.BodyFile, null, null);
            }
            else
            {
                Shadow(viewer, 14f);
                var thumb = WorkshopNpcs.ThumbOf(e);
                if (thumb != null) Image(viewer, thumb, 14f, ScaleMode.ScaleAndCrop);
                else
                {
                    Fill(viewer, Ws.Studio, 14);
                    IconAt(new Rect(viewer.center.x - 40f, viewer.center.y - 40f, 80f, 80f), Icon.Person, new Color(1, 1, 1, 0.22f));
                    Label(new Rect(viewer.x + 16f, viewer.yMax - 34f, viewer.width - 32f, 24f),
                        m?.Body == "zombie" ? Loc.Tr("Pilz-Zombie des Spiels", "The game's mushroom zombie") : Loc.Tr("Kein Modell", "No model"),
                        St(F.Hand, 16, new Color(1, 1, 1, 0.7f)));
                }
            }
            // HashSet.Add returns false for a directory already recorded, so the silent
            // auto-render is queued at most once per directory, even if no thumbnail file appears
            // afterwards.
            if (editable && !File.Exists(e.ThumbFile) && _npcThumbTried.Add(e.Dir))
            {
                var ent = e; Later(() => RenderNpcThumb(ent, false));
            }
            y = viewer.yMax + 28f;

            // The main type can be null, and then the stats and trait lines are skipped.
            if (m != null)
            {
                Label(new Rect(x, y, leftW, 30f), Loc.Tr("WERTE", "STATS"), St(F.Title, 20, Ws.Text));
                y += 36f;
                // StatTiles returns its height, which is added to y together with Gap.
                y += StatTiles(x, y, leftW, NpcStats(m)) + Gap;
                string line = NpcTraits(m, e.Data.Types);
                if (line.Length > 0)
                {
                    var ls = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, wrap: true);
                    float lh = Height(ls, line, leftW);
                    Label(new Rect(x, y, leftW, lh), line, ls);
                    y += lh + 22f;
                }
            }
            Label(new Rect(x, y, leftW, 30f), Loc.Tr("BESCHREIBUNG", "DESCRIPTION"), St(F.Title, 20, Ws.Text));
            y += 36f;
            // A real description is escaped, while the fallback keeps its italic markup.
            string desc = string.IsNullOrWhiteSpace(e.Data?.Description) ? Loc.Tr("<i>Keine Beschreibung.</i>", "<i>No description.</i>") : TerminalText.Esc(e.Data.Description);
            var ds = St(F.Body, 15, Ws.Text, TextAnchor.UpperLeft, wrap: true);
            float dh = Height(ds, desc, leftW);
            Label(new Rect(x, y, leftW, dh), desc, ds);
            y += dh + 30f;
            y += UsedSection(x, y, leftW, MapContents.ForNpc(e), Loc.Tr("Keine eigenen 3D-Assets oder Items – z. B. der Pilz-Zombie des Spiels.", "No custom 3D assets or items – e.g. the game’s mushroom zombie."));

            // rechts
            float rx = x + leftW + 28f, ry = by;
            float rTop = ry;
            // BoxBg and BoxEnd are paired by the key "npcact". BoxEnd receives the top and the
            // final ry, so every button between them sits inside the box.
            BoxBg("npcact", rx, ry, rightW);
            ry += 20f;
            // The use button appears only while the editor has a map open; otherwise a note
            // explains where to find this.
            if (EditorHasMap)
            {
                if (Button(new Rect(rx + 20f, ry, rightW - 40f, 54f), UseNpcLabel, Btn.Primary, Icon.Plus, true, 19, true))
                {
                    var ent = e; Later(() => UseNpcInMap(ent));
                }
                ry += 62f;
                if (EditorUi.NpcForWaves)
                {
                    ry += NoteText(rx + 20f, ry, rightW - 40f,
                        Loc.Tr("Übernimmt den Typ samt Modell und Beute in „" + TerminalText.Esc(EditorSession.Map?.Title ?? "") + "“ und nimmt ihn in die Wellen auf – kein Spawnpunkt nötig, die Gegner kommen aus den Spawnzonen.",
                            "Adds the type with model and loot to “" + TerminalText.Esc(EditorSession.Map?.Title ?? "") + "” and puts it into the waves – no spawn point needed, the enemies come from the spawn zones."));
                }
                else
                {
                    // The helper count is Types.Count - 1, so 3 types read "and 2 helper(s)". The
                    // main type is counted among the types.
                    ry += NoteText(rx + 20f, ry, rightW - 40f,
                        Loc.Tr("Übernimmt den Typ" + (e.Data.Types.Count > 1 ? $" und {e.Data.Types.Count - 1} Helfer" : "") + " samt Modell und Beute in „" + TerminalText.Esc(EditorSession.Map?.Title ?? "") + "“ – danach in die Welt klicken, um Spawnpunkte zu setzen.",
                            "Adds the type" + (e.Data.Types.Count > 1 ? $" and {e.Data.Types.Count - 1} helper(s)" : "") + " with model and loot to “" + TerminalText.Esc(EditorSession.Map?.Title ?? "") + "” – then click into the world to place spawn points."));
                }
            }
            else
            {
                ry += NoteText(rx + 20f, ry, rightW - 40f, Loc.Tr("Zum Verwenden eine Karte im Editor öffnen und dort unter „NPCs“ auf „Aus dem Workshop …“ drücken.", "To use it, open a map in the editor and press “From the workshop …” under “NPCs”."));
            }
            // Editable entries get Edit, other entries with a directory get the read-only view
            // (last argument true), and entries without a directory get neither button.
            if (editable)
            {
                if (Button(new Rect(rx + 20f, ry, rightW - 40f, 40f), Loc.Tr("Bearbeiten", "Edit"), Btn.Secondary, Icon.Pencil))
                {
                    var ent = e; Later(() => StartNpcEditor(ent, null, false));
                }
                ry += 48f;
            }
            else if (e.Dir != null)
            {
                if (Button(new Rect(rx + 20f, ry, rightW - 40f, 40f), Loc.Tr("Konfiguration ansehen", "View configuration"), Btn.Secondary, Icon.Eye))
                {
                    var ent = e; Later(() => StartNpcEditor(ent, null, true));
                }
                ry += 48f;
            }
            // The update button needs both the outdated flag and a remote record, because its
            // label shows the remote revision.
            if (e.Outdated && e.Remote != null)
            {
                if (Button(new Rect(rx + 20f, ry, rightW - 40f, 38f), Loc.Tr($"Update laden (Rev. {e.Remote.Rev})", $"Get update (rev {e.Remote.Rev})"), Btn.Blue, Icon.Download))
                {
                    var rr = e.Remote; Later(() => StartRemoteDownload(rr, false));
                }
                ry += 46f;
            }
            if (editable)
            {
                if (Button(new Rect(rx + 20f, ry, rightW - 40f, 38f), Loc.Tr("Vorschaubild neu rendern", "Re-render thumbnail"), Btn.Secondary, Icon.Camera))
                {
                    var ent = e; Later(() => RenderNpcThumb(ent, true));
                }
                ry += 46f;
            }
            // Own entries say "trash" and others say "remove", but both call WorkshopNpcs.Remove.
            // On success the selection is cleared and the page returns to Browse; on failure the
            // error text is shown.
            if (Button(new Rect(rx + 20f, ry, rightW - 40f, 36f), editable ? Loc.Tr("In den Papierkorb", "Move to trash") : Loc.Tr("Entfernen", "Remove"), Btn.Ghost, Icon.Trash))
            {
                var ent = e; Later(() => { if (WorkshopNpcs.Remove(ent, out var err)) { Say(Loc.Tr("„" + ent.Title + "“ liegt im Papierkorb.", "“" + ent.Title + "” is in the trash."), false); _npc = null; _page = Page.Browse; } else Say(err, true); });
            }
            ry += 44f;
            BoxEnd("npcact", rTop, ry);
            ry += 16f;
            // NpcMetaBox returns the new ry rather than a height, so its result is assigned, while
            // the rating and info boxes below return heights that are added.
            if (editable) ry = NpcMetaBox(e, rx, ry, rightW);
            if (editable)
            {
                // Hint lists every missing origin joined with commas. It is handed to
                // ContentPublishBox together with the flag that says whether that list is empty.
                void Hint()
                {
                    Say(Loc.Tr("Herkunft fehlt für " + string.Join(", ", missingOrigins) + " – beim 3D-Asset bzw. Item unter „Herkunft & Lizenz“ nachtragen, dann im Editor erneut „Im Workshop teilen“.", "Origin missing for " + string.Join(", ", missingOrigins) + " – add it on the 3D asset or item under “Origin & license”, then “Share in workshop” again in the editor."), true);
                }
                var ent = e;
                ry = ContentPublishBox("npcpub", "npc", e.Dir, e.Id, e.Title, e.Data.Description, e.Data.Tags,
                    missingOrigins.Count == 0, null, Hint,
                    () => RenderNpcThumb(ent, true),
                    rx, ry, rightW);
            }
            if (e.Remote != null)
            {
                ry += OnlineRatingBox("npcrate", rx, ry, rightW, e.Remote, true) + 16f;
            }
            // The author falls back to "–" when empty, each type shows its Name or else its Id,
            // and the body shows "–" without a main type. The revision is NetRev for downloaded
            // entries and Data.Revision otherwise.
            var npcRows = new List<(string, string)>
            {
                (Loc.Tr("Autor", "Author"), TerminalText.Esc(e.Author.Length > 0 ? e.Author : "–")),
                (Loc.Tr("Kategorie", "Category"), WorkshopNpcs.Display(e.Category)),
                (Loc.Tr("Typen", "Types"), string.Join(", ", e.Data.Types.Select(ai => TerminalText.Esc(string.IsNullOrWhiteSpace(ai.Name) ? ai.Id : ai.Name)))),
                (Loc.Tr("Körper", "Body"), TerminalText.Esc(m == null ? "–" : m.Body == "zombie" ? Loc.Tr("Pilz-Zombie", "Mushroom zombie") : m.Body)),
                (Loc.Tr("Revision", "Revision"), (e.Downloaded ? e.NetRev : e.Data.Revision).ToString()),
                (Loc.Tr("ID", "ID"), TerminalText.Esc(e.Id)),
            };
            // The source-map row is added only when a map name is stored.
            if (!string.IsNullOrEmpty(e.Data.SourceMap)) npcRows.Add((Loc.Tr("Aus Karte", "From map"), TerminalText.Esc(e.Data.SourceMap)));
            ry += InfoBox("npcinfo", rx, ry, rightW, Loc.Tr("Angaben", "Details"), npcRows) + 16f;

            // The lower bottom edge of the two columns is returned so the caller can size the
            // content.
            return Mathf.Max(y, ry);
        }

        /// <summary>
        /// Draws a small muted wrapped note and returns its height plus 10 spacing for the caller
        /// to add.
        /// </summary>
        float NoteText(float x, float y, float w, string text)
        {
            var ns = St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, wrap: true);
            float nh = Height(ns, text, w);
            Label(new Rect(x, y, w, nh), text, ns);
            return nh + 10f;
        }

        /// <summary>Name, Beschreibung und Kategorie für vorhandene NPCs nachreichen.</summary>
        float NpcMetaBox(WorkshopNpcs.Entry e, float rx, float ry, float rightW)
        {
            // The edit buffers are reloaded only when a different entry directory is shown, so
            // typed text survives from frame to frame. Setting _npcMetaFor to null after a save
            // forces a reload.
            if (_npcMetaFor != e.Dir)
            {
                _npcMetaFor = e.Dir;
                _npcTitle = e.Data.Title ?? "";
                _npcDesc = e.Data.Description ?? "";
                _npcCat = e.Category;
            }
            const float gap = 18f;
            float boxTop = ry;
            BoxBg("npcmeta", rx, ry, rightW);
            float px = rx + 20f, fw = rightW - 40f;
            float yy = ry + gap;
            Caps(new Rect(px, yy, fw, 16f), Loc.Tr("Angaben", "Details"));
            yy += 22f;
            _npcTitle = Field(new Rect(px, yy, fw, 34f), _npcTitle, "npc_title", Loc.Tr("Titel", "Title"), size: 14);
            yy += 42f;
            _npcDesc = TextArea(new Rect(px, yy, fw, 84f), _npcDesc, "npc_desc", Loc.Tr("Wer ist das, was macht er, wo passt er hin?", "Who is it, what does it do, where does it fit?"));
            yy += 92f;
            Caps(new Rect(px, yy, fw, 16f), Loc.Tr("Kategorie", "Category"));
            yy += 22f;
            // zweispaltig: nebeneinander passt „Gefährlichkeit" nur knapp
            var cats = WorkshopNpcs.Categories;
            // Categories fill two columns: i % 2 picks the column and i / 2 the row, with rows 34
            // apart. For example, 5 categories take Ceil(2.5)=3 rows, so yy grows by 102+6.
            float cw2 = (fw - 8f) / 2f;
            for (int i = 0; i < cats.Length; i++)
            {
                var r = new Rect(px + (i % 2) * (cw2 + 8f), yy + (i / 2) * 34f, cw2, 28f);
                string cat = cats[i];
                if (Chip(r, WorkshopNpcs.Display(cat), _npcCat == cat, NpcCatColor(cat))) _npcCat = cat;
            }
            yy += Mathf.Ceil(cats.Length / 2f) * 34f + 6f;
            // Null title or description values count as empty strings, so an untouched box is not
            // dirty.
            bool dirty = _npcTitle != (e.Data.Title ?? "") || _npcDesc != (e.Data.Description ?? "") || _npcCat != e.Category;
            // Saving needs a change and a title that is not blank after trimming.
            if (Button(new Rect(px, yy, fw, 36f), Loc.Tr("Angaben speichern", "Save details"), dirty ? Btn.Primary : Btn.Secondary, Icon.Check, enabled: dirty && _npcTitle.Trim().Length > 0, size: 14))
            {
                // The buffer values are copied before the closure, so the save uses what was shown
                // when the button was pressed.
                var ent = e; string npcName = _npcTitle, desc = _npcDesc, cat = _npcCat;
                Later(() =>
                {
                    // After a successful save the entry is looked up again by Id, falling back to
                    // the old object when it is not found.
                    if (WorkshopNpcs.SaveMeta(ent, npcName, desc, cat, ent.Data.Tags, out var err))
                    { _npc = WorkshopNpcs.Find(ent.Id) ?? ent; _npcMetaFor = null; Say(Loc.Tr("Angaben gespeichert.", "Details saved.")); }
                    else Say(err, true);
                });
            }
            yy += 44f;
            BoxEnd("npcmeta", boxTop, yy);
            return yy + 16f;
        }

        /// <summary>
        /// Health and speed tiles are always present. Damage is hidden only for friendly NPCs that
        /// are not pets, sight appears only for hostile NPCs, range appears only for a ranged brain
        /// with Ranged data, and armour appears only above 0. For example, armour 0.25 shows as "25
        /// %".
        /// </summary>
        static List<(Icon, string, string)> NpcStats(NpcTypeSpec t)
        {
            var tiles = new List<(Icon, string, string)>
            {
                (Icon.Heart, $"{t.Hp:0}", Loc.Tr("Lebenspunkte", "Health")),
            };
            if (t.Faction != "friendly" || t.Brain == "pet") tiles.Add((Icon.Sword, $"{t.Damage:0}", Loc.Tr("Schaden", "Damage")));
            // The "0.#" format shows at most one decimal, so 3.5 prints as 3.5 and 4 prints as 4.
            tiles.Add((Icon.Play, $"{t.Speed:0.#} m/s", Loc.Tr("Tempo", "Speed")));
            if (t.Faction == "hostile") tiles.Add((Icon.Eye, $"{t.Aggro:0} m", Loc.Tr("Sieht", "Sight")));
            if (t.Brain == "ranged" && t.Ranged != null) tiles.Add((Icon.Target, $"{t.Ranged.Range:0} m", Loc.Tr("Reichweite", "Range")));
            if (t.Armor > 0f) tiles.Add((Icon.Layers, $"{t.Armor * 100f:0} %", Loc.Tr("Rüstung", "Armour")));
            return tiles;
        }

        /// <summary>Ein Satz fürs Auge: Faktion, Verhalten, Extras.</summary>
        static string NpcTraits(NpcTypeSpec t, List<NpcTypeSpec> all)
        {
            var lines = new List<string>();
            // Any faction other than "friendly" or "neutral" reads as hostile, and any unknown
            // brain reads as hunting players.
            string fac = t.Faction == "friendly" ? Loc.Tr("freundlich", "friendly") : t.Faction == "neutral" ? Loc.Tr("neutral – greift erst an, wenn man ihn trifft", "neutral – only attacks once hit") : Loc.Tr("feindlich", "hostile");
            string brain = t.Brain == "ranged" ? Loc.Tr("schießt aus der Ferne", "shoots from range") : t.Brain == "wander" ? Loc.Tr("streift umher", "wanders") : t.Brain == "idle" ? Loc.Tr("steht", "stands") : t.Brain == "pet" ? Loc.Tr("Haustier – folgt, wenn man es mit E mitnimmt", "pet – follows once taken along with E") : Loc.Tr("jagt Spieler", "hunts players");
            lines.Add("• " + fac + ", " + brain);
            if (t.Boss != null)
            {
                // The adds part appears only when the boss names an adds type. EnrageAt is printed
                // with P0, so 0.3 shows as 30 percent.
                string adds = string.IsNullOrEmpty(t.Boss.Adds) ? "" : Loc.Tr($", ruft {t.Boss.AddsCount}× {HelperName(t.Boss.Adds, all)}", $", calls {t.Boss.AddsCount}× {HelperName(t.Boss.Adds, all)}");
                lines.Add(Loc.Tr($"• Boss: großer Lebensbalken, wütend unter {t.Boss.EnrageAt:P0}{adds}", $"• Boss: big health bar, enraged below {t.Boss.EnrageAt:P0}{adds}"));
            }
            // A dialog whose Nodes list is null counts as 0 sections.
            if (t.Dialog != null) lines.Add(Loc.Tr($"• redet ({t.Dialog.Nodes?.Count ?? 0} Abschnitte)", $"• talks ({t.Dialog.Nodes?.Count ?? 0} sections)"));
            // Null drops and drops without an item id are skipped. A chance below 1 is appended as
            // a percentage, so 0.25 gives "(25 %)"; a chance of 1 or more adds nothing.
            if (t.Drops != null && t.Drops.Count > 0)
                lines.Add(Loc.Tr("• Beute: ", "• Loot: ") + string.Join(", ", t.Drops.Where(d => d != null && !string.IsNullOrEmpty(d.Item)).Select(
                    d => TerminalText.Esc(ItemCatalog.Label(d.Item)) + (d.Chance < 1f ? $" ({d.Chance:P0})" : ""))));
            return string.Join("\n", lines);
        }

        static string HelperName(string id, List<NpcTypeSpec> all)
        {
            // Ids are matched case-insensitively. The raw id is returned when the list is null, no
            // type matches, or the match has a blank name.
            var t = all != null ? all.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) : null;
            return TerminalText.Esc(t == null || string.IsNullOrWhiteSpace(t.Name) ? id : t.Name);
        }

        void RenderNpcThumb(WorkshopNpcs.Entry e, bool say)
        {
            string body = e?.BodyFile;
            // Without a body file a painted thumbnail is saved immediately and its texture
            // destroyed. The success message appears only when say is true.
            if (body == null) { var t = WorkshopNpcs.PaintedThumb(e?.Main); WorkshopNpcs.SaveThumb(e, t); Destroy(t); if (say) Say(Loc.Tr("Vorschaubild gespeichert.", "Thumbnail saved.")); return; }
            // With a body file the snapshot is taken at 640x360 and saved in the callback; a null
            // texture produces an error message only when say is true.
            Viewer.Snapshot(body, tex =>
            {
                if (tex == null) { if (say) Say(Loc.Tr("Vorschaubild ließ sich nicht rendern.", "Couldn’t render the thumbnail."), true); return; }
                WorkshopNpcs.SaveThumb(e, tex);
                if (say) Say(Loc.Tr("Vorschaubild gespeichert.", "Thumbnail saved."));
            }, 640, 360);
        }

        static string UseNpcLabel => EditorUi.NpcForWaves
            ? Loc.Tr("FÜR WELLEN ÜBERNEHMEN", "ADD TO WAVES")
            : Loc.Tr("IN KARTE VERWENDEN", "USE IN MAP");

        /// <summary>
        /// On failure the panel stays open and shows the given error or a generic one, and it
        /// closes only on success.
        /// </summary>
        void UseNpcInMap(WorkshopNpcs.Entry e)
        {
            if (!EditorUi.UseNpcFromWorkshop(e, out var err))
            {
                Say(err ?? Loc.Tr("Konnte den NPC nicht übernehmen – Log prüfen.", "Couldn’t add the NPC – check the log."), true);
                return;
            }
            Close();
        }

        /// <summary>
        /// Nothing happens while online use is disabled. Maps queries both the map and biome
        /// catalogs. Assets, Items and Npcs query only when AssetsAllowed is true. Mine only
        /// touches the catalogs without searching, and other sections do nothing.
        /// </summary>
        void OnlineTick()
        {
            if (!OnlineConfig.IsEnabled) return;
            switch (_section)
            {
                case Section.Maps:
                    OnlineCatalog.Touch("map", false);
                    OnlineCatalog.Search("map", _search);
                    OnlineCatalog.Touch("biome", false);
                    OnlineCatalog.Search("biome", _search);
                    break;
                case Section.Assets:
                    if (AssetsAllowed)
                    {
                        OnlineCatalog.Touch("asset", false);
                        OnlineCatalog.Search("asset", _search);
                    }
                    break;
                case Section.Items:
                    if (AssetsAllowed)
                    {
                        OnlineCatalog.Touch("item", false);
                        OnlineCatalog.Search("item", _search);
                    }
                    break;
                case Section.Npcs:
                    if (AssetsAllowed)
                    {
                        OnlineCatalog.Touch("npc", false);
                        OnlineCatalog.Search("npc", _search);
                    }
                    break;
                case Section.Mine:
                    OnlineCatalog.Touch("map", false);
                    if (AssetsAllowed)
                    {
                        OnlineCatalog.Touch("asset", false);
                        OnlineCatalog.Touch("item", false);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns false whenever a is null or empty, even if b is empty too; otherwise it compares
        /// the two strings ignoring case.
        /// </summary>
        static bool Eq(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
