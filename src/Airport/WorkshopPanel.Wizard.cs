/*
 * Draws the workshop's new-map wizard and creates the map on disk. The wizard has a clickable step
 * bar and pages for choosing the kind, filling in details with a live workshop preview, picking a
 * biome size and checking a summary. All pages read and change shared wizard fields: _wzStep,
 * _wzKindChosen, _wzMeta, _wzBiomeSize, _plan and _planKind. Each page draws downward from the y
 * it is given and returns a y below its content, so the caller can stack and scroll. CreateNewMap
 * writes the collected plan and metadata as map.json into a fresh folder, reloads the library,
 * then starts an edit flight or opens the new entry. The static plan helpers at the end work out a
 * BaseSpec's row range, stage list and map kind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using Object = UnityEngine.Object;

namespace LorviNex.Airport
{
    // Der Karten-Assistent und die Plan-Helfer
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {

// -----------------------------------------------------------------------------------------------
// Neue Karte / Assistent
// -----------------------------------------------------------------------------------------------
// Hübsche, nummerierte Schritt-Reihe: Kreis + Linie. Zurück ist jederzeit möglich; vorwärts nur, wenn
// die Schritte dazwischen in Ordnung sind (so klicken leere Formulare nicht durch).
private void DrawStepper(Rect r)
{
    // The line is capped at 760 px and otherwise leaves 60 px free on each side of the rect.
    string[] names = WizardSteps; float total = Mathf.Min(760f, r.width - 120f);
    // Steps are spread evenly over names.Length - 1 gaps; with four steps on a 760 px line each
    // gap is about 253 px, and the circles sit 32 px below the top.
    float x0 = r.center.x - total * 0.5f, gap = total / (names.Length - 1), y = r.y + 32f;
    Fill(new Rect(x0, y - 1.5f, total, 3f), Ws.Line, 1.5f);
    // The accent part of the line runs from the first circle to the current one, so at step 2 it
    // covers two gaps.
    Fill(new Rect(x0, y - 1.5f, gap * _wzStep, 3f), Ws.Accent, 1.5f);
    for (int i = 0; i < names.Length; i++)
    {
        float cx = x0 + i * gap; var dot = new Rect(cx - 17f, y - 17f, 34f, 34f);
        bool done = i < _wzStep, cur = i == _wzStep;
        // Earlier steps can always be reached. The next step needs the current one valid, and a
        // further step needs every step from the current up to the one before it valid: from step
        // 1 to step 3, steps 1 and 2 are checked. Because && binds tighter than ||, _wzKindChosen
        // only gates that last, multi-step case.
        bool ok = i < _wzStep || (i == _wzStep + 1 && WizardStepValid(_wzStep)) ||
                  (i > _wzStep && Enumerable.Range(_wzStep, i - _wzStep).All(WizardStepValid)) && _wzKindChosen;
        // The hit area is 20 px wider on each side and 60 px tall, so the label under the circle
        // is clickable too; Click below uses the same rect.
        bool hot = ok && !cur && Hot(new Rect(dot.x - 20f, dot.y, dot.width + 40f, 60f));
        // A window-coloured ring 4 px larger than the circle hides the progress line behind it.
        Fill(new Rect(dot.x - 4f, dot.y - 4f, dot.width + 8f, dot.height + 8f), Ws.Window, 21f);
        Fill(dot, done ? Ws.Accent : (cur ? Ws.Window : Ws.Button), 17f);
        if (cur) Stroke(dot, Ws.Accent, 3f, 17f);
        if (hot) Stroke(new Rect(dot.x - 3f, dot.y - 3f, dot.width + 6f, dot.height + 6f), new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, .5f), 1.5f, 20f);
        if (done) IconAt(new Rect(dot.x + 8, dot.y + 8, 18, 18), Icon.Check, Ws.Ink);
        else Label(dot, (i + 1).ToString(), St(F.Title, 16, cur ? Ws.Accent : Ws.Muted, TextAnchor.MiddleCenter));
        Label(new Rect(cx - 80f, y + 22f, 160f, 22f), names[i], St(F.Body, 13, cur || done ? Ws.Text : Ws.Muted, TextAnchor.MiddleCenter, false, cur));
        if (ok && !cur && Click(new Rect(dot.x - 20f, dot.y, dot.width + 40f, 60f)))
        {
            // Any jump through the stepper counts as having chosen a kind.
            _wzKindChosen = true;
            WizardGo(i);
        }
    }
}

private float WizardKind(float x, float y, float w)
{
    Label(new Rect(x, y, w, 46f), Loc.Tr("WAS MÖCHTEST DU BAUEN?", "WHAT DO YOU WANT TO BUILD?"), St(F.Title, 34, Ws.Text, TextAnchor.MiddleCenter));
    Label(new Rect(x, y + 48f, w, 24f), Loc.Tr("Keine Sorge – alles lässt sich später auf der Kartenseite unter „Route bearbeiten“ ändern.", "Don’t worry – you can change everything later with “Edit route” on the map’s page."), St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
    y += 100f;
    // Switching only happens for a different kind, or when none was chosen yet, so clicking the
    // current kind again keeps the plan already built. In either case the wizard moves straight to
    // step 1 with the scroll reset.
    y += KindCards(x, y, w, _planKind, _wzKindChosen, k =>
    {
        if (k != _planKind || !_wzKindChosen) SwitchKind(k);
        _wzKindChosen = true; _wzStep = 1; _scroll = Vector2.zero;   // ein Klick reicht: gleich weiter
    }, 330f, true);
    y += 30f;

    // Tipp-Zettel, leicht gedreht
    var slip = new Rect(x + w * 0.5f - 300f, y, 600f, 70f);
    // The matrix is saved before rotating the slip by 0.8 degrees around its centre; restoring it
    // below keeps later controls upright.
    var prevM = GUI.matrix; GUIUtility.RotateAroundPivot(0.8f, slip.center);
    Fill(slip, Ws.Paper, 6f);
    Label(new Rect(slip.x + 20f, slip.y, slip.width - 40f, slip.height),
        Loc.Tr("Tipp: Für eine Arena oder einen Parkour nimm „Eine Karte“ mit „Nackt“ – dann ist die Karte komplett leer und du baust alles selbst.", "Tip: for an arena or a parkour course, take “Single map” with “Bare” – the map is completely empty and you build everything yourself."),
        St(F.Hand, 17, Ws.PaperInk, TextAnchor.MiddleLeft, true));
    GUI.matrix = prevM;
    // 70 px slip plus 20 px spacing.
    return y + 90f;
}

private float WizardDetails(float x, float y, float w)
{
    // The form takes 58 % of the width, at most 760 px; the rest is left for the preview column.
    float form = Mathf.Min(760f, w * 0.58f);
    bool biome = _planKind == MapKind.Biome;
    Label(new Rect(x, y, form, 44f), biome ? Loc.Tr("ANGABEN ZUM BIOM", "BIOME DETAILS") : Loc.Tr("ANGABEN ZUR KARTE", "MAP DETAILS"), St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft));
    Label(new Rect(x, y + 44, form, 22), biome ? Loc.Tr("So finden andere dein Biom im Workshop und im Expeditions-Planer.", "This is how others find your biome in the workshop and the expedition planner.") : Loc.Tr("So finden andere deine Karte im Workshop.", "This is how others find your map in the workshop."), St(F.Body, 14, Ws.Muted, TextAnchor.MiddleLeft));
    y += 84f;
    BoxBg("wzmeta", x, y, form, null, 12f);
    // MetaForm returns the height it used, so cy ends 20 px below the last field and the box is
    // closed there.
    float cy = y + 24f; cy += MetaForm(x + 24f, cy, form - 48f, _wzMeta, true, "wz", _planKind == MapKind.Biome); cy += 20f;   // Biome brauchen keine Kategorien
    BoxEnd("wzmeta", y, cy);
    float px = x + form + 36f, pw = Mathf.Min(380f, w - form - 36f), py = y;
    // The preview column only appears when it gets more than 220 px. At w = 1000 the form is 580
    // and pw = min(380, 384) = 380, so it shows; at w = 600 the form is 348 and pw = 216, so it is
    // left out.
    if (pw > 220f)
    {
        Label(new Rect(px, py, pw, 26f), Loc.Tr("Vorschau im Workshop", "Workshop preview"), St(F.Hand, 19, Ws.Accent));
        py += 34f;
        var pv = PreviewEntry();
        var cr = new Rect(px, py, pw, CardH(pw));
        // The card's rect and entry are captured by the lambda that PreviewCard runs.
        PreviewCard(cr, () => MapCard(cr, pv));
        py += cr.height + 24f;
        var box = new Rect(px, py, pw, 70f);
        Fill(box, Ws.Panel, 12f);
        Label(new Rect(box.x + 18f, box.y + 10f, pw - 36f, 20f), KindLabel(_planKind).ToUpperInvariant(), St(F.Body, 11, Ws.Muted, TextAnchor.MiddleLeft, false, true));
        // Biomes show size and box measures; other kinds show the route of the plan's base.
        if (_planKind == MapKind.Biome)
            Label(new Rect(box.x + 18f, box.y + 34f, pw - 36f, 30f), BiomeSummary(), St(F.Body, 14, Ws.Text));
        else DrawRoute(new Rect(box.x + 18f, box.y + 34f, pw - 36f, 30f), _plan.Base, true);
        py += 90f;
    }
    // The bottom of whichever column is taller.
    return Mathf.Max(cy, py);
}

// so sieht die Karte im Workshop aus, sobald ihr Name steht – alles, was man noch ändert, steht live darunter
private WorkshopLibrary.Entry PreviewEntry() => new WorkshopLibrary.Entry
{
    Id = "_preview_",
    Title = _wzMeta != null && _wzMeta.Title.Trim().Length > 0 ? _wzMeta.Title.Trim() : (_planKind == MapKind.Biome ? Loc.Tr("Dein Biom", "Your biome") : Loc.Tr("Deine Karte", "Your map")),
    Author = _wzMeta?.Author ?? "", Category = _wzMeta?.Category ?? "", Difficulty = _wzMeta?.Difficulty ?? "", Tags = _wzMeta?.TagList ?? new List<string>(),
    Description = _wzMeta?.Description ?? "", Base = _plan?.Base, Modified = DateTime.Now, Created = DateTime.Now, Mine = true, Votes = new WorkshopLibrary.Votes(),
    Kind = _planKind == MapKind.Biome ? "biome" : "", BiomeSize = _planKind == MapKind.Biome ? _wzBiomeSize : ""
};

private string BiomeSummary()
{
    // An unknown size gives a zero box, so the text reads 0 × 0 × 0 m; measures are rounded to
    // whole metres.
    var box = BiomeRules.Box(_wzBiomeSize) ?? Vector3.zero;
    return _wzBiomeSize + " · " + box.x.ToString("0") + " × " + box.y.ToString("0") + " × " + box.z.ToString("0") + " m";
}

private float WizardSummary(float x, float y, float w)
{
    Label(new Rect(x, y, w, 46f), Loc.Tr("BEREIT ZUM ABHEBEN", "READY FOR TAKE-OFF"), St(F.Title, 34, Ws.Text, TextAnchor.MiddleCenter));
    Label(new Rect(x, y + 48f, w, 24f), Loc.Tr("Prüf noch einmal alles – dann geht’s los.", "Give it one last look – then off you go."), St(F.Body, 14, Ws.Muted, TextAnchor.MiddleCenter));
    y += 100f;
    // The card column is at most 420 px or 36 % of the width and the table at most 620 px, and x0
    // centres both. At w = 1200: left 420, form 620, x0 = x + (1200 − 1076) / 2 = x + 62.
    float left = Mathf.Min(420f, w * 0.36f), form = Mathf.Min(620f, w - left - 36f), x0 = x + (w - (left + 36f + form)) * 0.5f;
    var pv = PreviewEntry(); var cr = new Rect(x0, y, left, CardH(left));
    PreviewCard(cr, () => MapCard(cr, pv));
    float rx = x0 + left + 36f, rw = Mathf.Min(620f, w - left - 36f);
    // Stages are computed once and used both for the stage row and for the first stage name in the
    // hint.
    var stagesS = Stages(_plan.Base);
    bool biome = _planKind == MapKind.Biome;
    // The folder shown is only the slug of the title; CreateNewMap may append a number if that
    // folder already exists.
    var rows = _planKind == MapKind.Biome
        ? new List<(string, string)>
        {
            (Loc.Tr("Titel", "Title"), TerminalText.Esc(_wzMeta.Title.Trim())),
            (Loc.Tr("Art", "Kind"), Loc.Tr("Biom für Expeditionen", "Biome for expeditions")),
            (Loc.Tr("Größe", "Size"), TerminalText.Esc(BiomeSummary())),
            (Loc.Tr("Plattformen", "Platforms"), Loc.Tr("Start vorn unten, Ziel mit Lagerfeuer hinten oben – im Editor verschiebbar", "start low at the front, goal with campfire high at the back – movable in the editor")),
            (Loc.Tr("Kategorie", "Category"), Loc.Tr("Biom (fest)", "Biome (fixed)")),
            (Loc.Tr("Schwierigkeit", "Difficulty"), _wzMeta.Difficulty.Length > 0 ? TerminalText.Esc(WorkshopLibrary.DisplayDifficulty(_wzMeta.Difficulty)) : "–"),
            (Loc.Tr("Ordner", "Folder"), "maps/" + SlugFor(_wzMeta.Title))
        }
        : new List<(string, string)>
        {
            (Loc.Tr("Titel", "Title"), TerminalText.Esc(_wzMeta.Title.Trim())),
            (Loc.Tr("Art", "Kind"), KindLabel(_planKind)),
            (Loc.Tr("Etappen", "Stages"), string.Join("  →  ", stagesS.Select(s => TerminalText.Esc(s.Name) + " <color=#" + ColorUtility.ToHtmlStringRGB(Ws.Faint) + ">(" + ModeTitle(s.Mode) + ")</color>"))),
            (Loc.Tr("Ende", "Ending"), PlanEnd(_plan.Base) >= 4 ? Loc.Tr("Gipfel (wie im Spiel)", "Summit (as in the game)") : EndingPlacer.Mode(_plan) == "nadir" ? "Nadir" : Loc.Tr("Helikopter", "Helicopter")),
            (Loc.Tr("Kategorie", "Category"), _wzMeta.Category.Length > 0 ? TerminalText.Esc(WorkshopLibrary.DisplayCategory(_wzMeta.Category)) : "–"),
            (Loc.Tr("Schwierigkeit", "Difficulty"), _wzMeta.Difficulty.Length > 0 ? TerminalText.Esc(WorkshopLibrary.DisplayDifficulty(_wzMeta.Difficulty)) : "–"),
            (Loc.Tr("Ordner", "Folder"), "maps/" + SlugFor(_wzMeta.Title))
        };
    // InfoBox returns its height; the paper note sits 16 px below it.
    float ry = y + InfoBox("wzsum", rx, y, rw, Loc.Tr("Zusammenfassung", "Summary"), rows) + 16f;
    var nt = new Rect(rx, ry, rw, 96f); Fill(nt, Ws.Paper, 8f);
    // Empty when the plan yields no stages.
    string firstName = stagesS.FirstOrDefault()?.Name ?? "";
    // Text depends on whether a flight can start from here: biome hint, map hint naming the first
    // stage, or a plain notice that editing happens at the terminal.
    Label(new Rect(nt.x + 20f, nt.y + 10f, nt.width - 40f, nt.height - 20f),
        CanDepart && Workshop && biome
            ? Loc.Tr("Nach „Erstellen & im Editor öffnen“ landest du im Editor auf der Startplattform. Der Kasten zeigt, wo du bauen darfst; Größe und Plattformen stehen im Reiter „Karte“ unter „Biom“.", "After “Create & open in editor” you land in the editor on the start platform. The box shows where you may build; size and platforms are in the “Map” tab under “Biome”.")
            : CanDepart && Workshop
                ? Loc.Tr("Nach „Erstellen & im Editor öffnen“ fliegst du direkt los und landest im Editor auf „" + TerminalText.Esc(firstName) + "“. Speichern mit Strg+S, Vorschaubild im Reiter „Karte“.", "After “Create & open in editor” you take off right away and land in the editor on “" + TerminalText.Esc(firstName) + "”. Save with Ctrl+S, thumbnail in the “Map” tab.")
                : Loc.Tr("Die Karte wird angelegt. Bearbeiten kannst du sie am Flughafen-Terminal.", "The map will be created. You can edit it at the airport terminal."),
        St(F.Hand, 17, Ws.PaperInk, TextAnchor.MiddleLeft, true));
    ry += nt.height + 16f;
    // The page ends 10 px below the taller of the two columns.
    return Mathf.Max(cr.yMax, ry) + 10f;
}

// Der Ordnername folgt dem Titel
private static string SlugFor(string title) => WorkshopAssets.Slug(string.IsNullOrWhiteSpace(title) ? "karte" : title);

private void CreateNewMap(bool fly)
{
    try
    {
        // A blank title falls back to the slug of "karte".
        string id = SlugFor(_wzMeta.Title);
        string root = EditorSession.MapsRoot(), dir = Path.Combine(root, id);
        // Existing folders get a counter suffix: if my_map is taken, my_map_2 is tried, then
        // my_map_3, and so on.
        int n = 2; while (Directory.Exists(dir)) dir = Path.Combine(root, id + "_" + n++);   // einzigartig halten
        // The id is re-read from the final folder name so map.Id matches the folder, suffix
        // included.
        id = Path.GetFileName(dir); Directory.CreateDirectory(dir);
        // A blank author field falls back to WorkshopLibrary.Name.
        string author = _wzMeta.Author.Trim().Length > 0 ? _wzMeta.Author.Trim() : WorkshopLibrary.Name;
        bool biome = _planKind == MapKind.Biome;
        // Biomes get a freshly built map with "Shore" as base character; other kinds reuse the
        // wizard's _plan object itself, which the next lines change.
        var map = biome
            ? EditorSession.BiomeMap(id, _wzBiomeSize, "Shore", _wzMeta.Title.Trim(), author)
            : _plan;
        map.Id = id; map.Title = _wzMeta.Title.Trim(); map.Author = author;
        map.Category = biome ? null : _wzMeta.Category; map.Difficulty = _wzMeta.Difficulty; map.Description = _wzMeta.Description; map.Tags = _wzMeta.TagList;
        // Only non-biome plans go through NormalizePlan before saving.
        if (!biome) { NormalizePlan(map); }
        // JSON is indented and written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(dir, "map.json"),
            JsonConvert.SerializeObject(map, Formatting.Indented), new System.Text.UTF8Encoding(false));
        Plugin.Log.LogInfo(biome
            ? "[Forge] Neues Biom '" + id + "' im Workshop angelegt: Größe " + map.Biome.Size + ", Grundbiom " + map.Biome.Character + "."
            : "[Forge] Neue Karte '" + id + "' im Workshop angelegt (" + KindLabelDe(_planKind) + "): " + WorkshopLibrary.PlanOf(map, true));

        // The title is kept before _wzMeta is cleared, because the success message needs it.
        string title = map.Title;
        // Clearing _plan and _wzMeta ends the wizard; reloading the library makes the new folder
        // show up as an entry.
        _plan = null; _wzMeta = null; WorkshopLibrary.Reload(); ClearCovers();
        if (fly && CanDepart)
        {
            // A successful flight returns at once and skips the navigation below; on failure the
            // error is shown and the new map's page opens instead.
            if (StartFlight(id, "edit", out string flyErr)) return;   // landet im Editor
            Say(flyErr, true);
        }
        // Removes one history entry before switching to the maps section.
        if (_history.Count > 0) _history.Pop();
        // If the new id is not found among the reloaded entries, the home page is shown instead of
        // the detail page.
        _section = Section.Maps; _map = WorkshopLibrary.Entries.FirstOrDefault(e => e.Id == id);
        _page = _map != null ? Page.Detail : Page.Home; _scroll = Vector2.zero;
        Say(biome ? Loc.Tr("Biom „" + title + "“ angelegt.", "Biome “" + title + "” created.") : Loc.Tr("Karte „" + title + "“ angelegt.", "Map “" + title + "” created."));
    }
    catch (Exception e) { Say(Loc.Tr("Anlegen fehlgeschlagen: ", "Couldn’t create the map: ") + e.Message, true); Plugin.Log.LogError("[Forge] Neue Karte: " + e); }
}
/// <summary>
/// German labels, used only in the log line above.
/// </summary>
private static string KindLabelDe(MapKind k) => k == MapKind.Biome ? "Biom" : k == MapKind.Ascent ? "Aufstieg" : k == MapKind.Single ? "eine Karte" : "Original-Insel";

// ----------------------------------------------------------- Biom-Größe
private float WizardBiome(float x, float y, float w)
{
    // SectionTitle and BiomeSizeTiles return their heights, so each block starts below the
    // previous one.
    y += SectionTitle(x, y, w, Loc.Tr("Wie groß wird dein Biom?", "How big will your biome be?"), Loc.Tr("fang klein an – größer geht später jederzeit", "start small – you can grow it any time")) + 10f;
    y += BiomeSizeTiles(x, y, w) + 12f;
    Label(new Rect(x, y, w, 20f), Loc.Tr("Seitenansicht: weiß der Bau-Kasten (Länge × Höhe), grau die Mesa zum Vergleich – alle im selben Maßstab.", "Side view: white is the build box (length × height), grey the Mesa for comparison – all to the same scale."), St(F.Body, 12, Ws.Muted));
    return y + 30f;
}

/// <summary>
/// Any size other than S, M, L or XL gets the last text.
/// </summary>
private static string SizeMatch(string size)
    => size == "S" ? Loc.Tr("kleiner als jedes Vanilla-Biom", "smaller than any vanilla biome")
      : size == "M" ? Loc.Tr("wie Strand, Tropen, Wurzeln", "like Shore, Tropics, Roots")
      : size == "L" ? Loc.Tr("wie Alpin, Mesa, Caldera", "like Alpine, Mesa, Caldera")
      : size == "XL" ? Loc.Tr("wie Kiln samt Vulkan, Sumpf", "like Kiln with volcano, Swamp")
      : Loc.Tr("gut 3,5-mal die Mesa", "about 3.5 times the Mesa");
private static string SizeTime(string size)
    => size == "S" ? "3–8 min" : size == "M" ? "8–15 min" : size == "L" ? "12–25 min" : size == "XL" ? "20–45 min" : "40–90 min";

// die Biom-Größen als Kacheln, jede mit ihrem Bau-Kasten
// die Größe sagt auch, wie lange man im Biom ist – und womit sie sich vergleichen lässt
private float BiomeSizeTiles(float x, float y, float w)
{
    // Five columns above 900 px, otherwise three, with 14 px gaps; at w = 1000 each tile is (1000
    // − 56) / 5 = 188.8 px wide.
    int cols = w > 900f ? 5 : 3; float tw = (w - 14f * (cols - 1)) / cols, th = 250f;
    var xxl = BiomeRules.Box("XXL").Value;   // Maßstab: XXL passt gerade in die Himmelskarte
    for (int i = 0; i < BiomeSizes.Length; i++)
    {
        string size = BiomeSizes[i];
        var box = BiomeRules.Box(size).Value;
        var t = new Rect(x + (i % cols) * (tw + 14f), y + (i / cols) * (th + 14f), tw, th);
        bool hot = Hot(t), cur = size == _wzBiomeSize;
        Fill(t, hot || cur ? Ws.CardHover : Ws.Card, 12f);
        // die kleine Himmelskarte: die Mesa grau, der Bau-Kasten weiß umrandet
        var sky = new Rect(t.x + 8f, t.y + 8f, t.width - 16f, 112f);
        Fill(sky, new Color(.40f, .62f, .86f), 9f);
        // One scale for every tile: the XXL length (z) must fit the sky's width minus 16 and its
        // height (y) the sky's height minus 12, and the smaller factor wins, so all boxes compare
        // directly.
        float s = Mathf.Min((sky.width - 16f) / xxl.z, (sky.height - 12f) / xxl.y);
        float gy = sky.yMax - 6f;
        // The grey comparison mountain is drawn at 836 by 596 units times the same scale, standing
        // on the ground line.
        float mw = 836f * s, mh = 596f * s;
        IconAt(new Rect(sky.x + 8f, gy - mh, mw, mh), Icon.Mountain, new Color(.15f, .18f, .22f, .45f));
        // Each box stands on the ground line, z wide and y tall, with at least 3 px each way so
        // the smallest size stays visible.
        var bx = new Rect(sky.x + 8f, gy - box.y * s, Mathf.Max(3f, box.z * s), Mathf.Max(3f, box.y * s));
        Fill(bx, new Color(1f, 1f, 1f, .22f), 2f); Stroke(bx, Color.white, 1.5f, 2f);
        Label(new Rect(t.x + 14, sky.yMax + 6, t.width - 28, 32), size, St(F.Title, 26, cur ? Ws.Accent : Ws.Text));
        if (size == "S") Label(new Rect(t.x + 60, sky.yMax + 6, t.width - 74, 32), Loc.Tr("zum Anfangen", "to start with"), St(F.Hand, 15, Ws.Accent, TextAnchor.MiddleRight));
        Label(new Rect(t.x + 14, sky.yMax + 40, t.width - 28, Gap), box.x.ToString("0") + " × " + box.y.ToString("0") + " × " + box.z.ToString("0") + " m", St(F.Body, 12, Ws.Text));
        Label(new Rect(t.x + 14, sky.yMax + 60, t.width - 28, 34), SizeMatch(size), St(F.Body, 12, Ws.Muted, TextAnchor.UpperLeft, true));
        Label(new Rect(t.x + 14, t.yMax - 28, t.width - 28, 20), Loc.Tr("Spielzeit ≈ ", "play time ≈ ") + SizeTime(size), St(F.Hand, 15, Ws.Accent));
        if (cur) { Stroke(t, Ws.Accent, 2f, 12f); var ck = new Rect(t.xMax - 30f, t.y + 14f, 22f, 22f); Fill(ck, Ws.Accent, 11f); IconAt(new Rect(ck.x + 4f, ck.y + 4f, 14f, 14f), Icon.Check, Ws.Ink); }
        else if (hot) Stroke(t, new Color(Ws.Accent.r, Ws.Accent.g, Ws.Accent.b, .5f), 1.5f, 12f);
        // Selection is handed to Later rather than set directly inside the draw loop.
        if (Click(t)) { var s2 = size; Later(() => _wzBiomeSize = s2); }
    }
    // Height of all tile rows by ceiling division; five sizes in three columns give two rows: 2 ×
    // 264 − 14 = 514 px.
    return (BiomeSizes.Length + cols - 1) / cols * (th + 14f) - 14f;
}

// ----------------------------------------------------------- Plan-Helfer: wer hat welches Biom?
// die Plan-Zeile, in die ein Biom gehört
private static int SlotOf(string biome) => biome == "Shore" ? 0 : (biome == "Roots" || biome == "Tropics") ? 1
    : (biome == "Alpine" || biome == "Mesa") ? 2 : (biome == "Swamp" || biome == "Volcano") ? 3 : 4;

// wo die Etappen liegen: erste und letzte Etappe in Plan-Zeilen 0–4
private static int PlanStart(BaseSpec b) => Mathf.Clamp(b.StartSegment, 0, 4);
/// <summary>
/// An end outside 0–3 means row 4, and the end never lies before the start: start 2 with end 1
/// gives 2, end −1 gives 4.
/// </summary>
private static int PlanEnd(BaseSpec b) => b.EndSegment < 0 || b.EndSegment > 3 ? 4 : Mathf.Max(b.EndSegment, PlanStart(b));
/// <summary>
/// Rows without their own entry fall back to DefaultBiomes, with the index clamped to 0–4.
/// </summary>
private static string BiomeAt(BaseSpec b, int slot) => BiomePlan.BiomeOfRow(b, slot, DefaultBiomes[Mathf.Clamp(slot, 0, 4)]);
private static List<Stage> Stages(BaseSpec b)
{
    // A missing BaseSpec is read as a default one.
    b = b ?? new BaseSpec();
    var l = new List<Stage>();
    int a = PlanStart(b), e = PlanEnd(b);
    for (int slot = a; slot <= e; slot++)
    {
        string key = NativeStripper.SegmentName(slot), biome = BiomeAt(b, slot);
        string mode = BiomePlan.ModeOf(b, slot);
        if (mode == "off") { mode = "none"; }   // kein „Aus“ als Zustand – leeres Segment dann „Nackt“
        // Name order: a non-blank custom name for the segment key, else "Empty" for naked modes,
        // else the biome label.
        string nn; string name = b.SegmentNames != null && b.SegmentNames.TryGetValue(key, out nn) && !string.IsNullOrWhiteSpace(nn) ? nn
            : NativeStripper.IsNaked(mode) ? Loc.Tr("Leer", "Empty") : ScatterPresets.BiomeLabel(biome);
        l.Add(new Stage { Slot = slot, Key = key, Biome = biome, Name = name, Mode = mode });
        // Copies follow right after the stage they copy, matched on Of without regard to case;
        // copies of segments outside the start–end range are never listed.
        if (b.Copies != null) foreach (var c in b.Copies.Where(c => c != null && string.Equals(c.Of, key, StringComparison.OrdinalIgnoreCase)))
        {
            string cn; string cn2 = !string.IsNullOrEmpty(c.Key) && b.SegmentNames != null && b.SegmentNames.TryGetValue(c.Key, out cn) && !string.IsNullOrWhiteSpace(cn) ? cn : Loc.Tr(ScatterPresets.BiomeLabel(biome) + " (Kopie)", ScatterPresets.BiomeLabel(biome) + " (copy)");
            // A copy without its own key takes the mode of its source segment.
            string cmode = string.IsNullOrEmpty(c.Key) ? mode : SegmentChain.ModeOf(b, c.Key);
            if (string.IsNullOrEmpty(cmode) || cmode == "off") { cmode = mode; }   // ein leeres Mode-Feld = wie das kopierte Segment
            l.Add(new Stage { Slot = slot, Key = c.Key, Biome = biome, Name = cn2, Mode = cmode, Copy = true });
        }
    }
    return l;
}
// die Grundform des Plans
private static MapKind KindOf(BaseSpec b)
{
    // No plan counts as the original island.
    if (b == null) return MapKind.Island;
    int a = PlanStart(b), e = PlanEnd(b);
    // Copies only count when the segment they copy lies inside the active row range.
    bool copies = b.Copies != null && b.Copies.Any(c => c != null && SlotOfKey(c.Of) >= a && SlotOfKey(c.Of) <= e);
    // One row and no copies is a single map.
    if (a == e && !copies) return MapKind.Single;
    // The island kind needs all five rows, no copies, and every row left at "none" or "off".
    if (a == 0 && e == 4 && !copies
        && Enumerable.Range(0, 5).All(i => { string m = BiomePlan.ModeOf(b, i); return m == "none" || m == "off"; })) return MapKind.Island;
    // Any other combination, such as a partial range or added copies, is an ascent.
    return MapKind.Ascent;
}
}
}
