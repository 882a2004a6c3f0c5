/*
 * Draws the scatter-area panels for amount, area group and layer, and placement rules, editing a
 * ScatterSpec in place. Each control compares its result with the spec, writes only real changes
 * and then calls Change(). Several summaries are built only during repaint, because GetLastRect
 * and header info are only valid then. The rules section gets slope and spacing from the spec's
 * Constraints JSON list through PlacementSetup, and ScSpacing, ScRange and OpenSlope read or
 * rewrite those entries. Mode switches and an added slope filter go through Later rather than
 * being applied inline.
 */
using System;
using System.Linq;
using LorviNex.Build;
using UnityEngine;

namespace LorviNex.Editor
{
    partial class EditorUi
    {
        // ===== Bestücken: Menge, Gebiet, Regeln =====

        // Anzahl mit Sofortvorschau. Der große Schieber ist bewusst logarithmisch: 20 sind noch ein
        // feiner Schritt, 20 000 sind erreichbar, ohne jeden Schritt einzeln zu tippen
        void ScAmount(LorviNex.Format.ScatterSpec s, int placed)
        {
            // Header summary text; it stays null outside repaint so it is only built when it is
            // drawn. A negative placed means nothing has been scattered yet, so only the count is
            // shown.
            string info = null;
            if (IsRepaint)
            {
                info = placed >= 0
                    ? Loc.Tr($"{placed} von {s.Count}", $"{placed} of {s.Count}")
                    : GuiText.Int(s.Count);
                if (s.Rerolls) info += Loc.Tr(" · neu je Laden", " · rerolls");
            }
            // If the section is collapsed, none of the controls below are drawn or evaluated this
            // pass.
            if (!BeginSection("scatter.amount", Loc.Tr("Menge", "Amount"), info, true, IconId.Tiles)) return;

            // The typed count is clamped to 1–20000, the same range the slider covers.
            int count = Mathf.Clamp(Mathf.RoundToInt(NumberField(Loc.Tr("Anzahl", "Count"),
                s.Count, "scount")), 1, 20000);
            ScTipLast(Loc.Tr("Versuche, nicht gesetzte Objekte – Umriss und Regeln verwerfen einen Teil davon.",
                "Attempts, not placed objects – the outline and the rules discard some of them."));

            // The slider uses log10 of the count: 4.301 is about log10(20000), so the right end
            // reaches the upper clamp. Example: 150 sits at about 2.18, and dragging to 3.0 gives
            // 10^3 = 1000.
            var row = Line(26f); float wAmount = LabelW;
            float logV = Mathf.Log10(Mathf.Max(1, count));
            float logNew = GUI.HorizontalSlider(new Rect(row.x + wAmount, row.y + 1f,
                row.width - wAmount, row.height), logV, 0f, 4.301f);
            Tip(row, Loc.Tr("Logarithmisch: links fein, rechts bis 20 000.", "Logarithmic: fine steps on the left, up to 20,000 on the right."));
            // The slider only overrides the count when it has actually moved, so a value just
            // typed in the field is not replaced by the slider's own rounded value.
            if (Mathf.Abs(logNew - logV) > 0.0008f) count = Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Pow(10f, logNew)), 1, 20000);
            if (count != s.Count) { s.Count = count; Change(); }

            // Integer percentage of placed against attempts, for example 37 of 120 gives 3700/120
            // = 30 %. The Max(1, …) guard keeps the divisor non-zero.
            KeyValue(Loc.Tr("Gesetzt", "Placed"), placed >= 0
                ? $"{placed}  " + Mut($"({placed * 100 / Mathf.Max(1, count)} %)") : Mut(Loc.Tr("noch nicht gestreut", "not scattered yet")));
            // Weniger als die Hälfte: die Regeln oder der Umriss verwerfen den größeren Teil der Versuche
            if (ScLatch("fewPlaced", s, placed >= 0 && placed * 2 < count))
                Hint(Loc.Tr("Weniger als die Hälfte gesetzt: Umriss, Neigungsfilter und Regeln verwerfen Versuche – Anzahl erhöhen oder Regeln lockern.",
                    "Less than half placed: the outline, slope filter and rules discard attempts – raise the count or loosen the rules."));

            // Neu würfeln: dieselben Regeln, andere Verteilung
            row = Line(28f);
            string rr = Loc.Tr("Neu würfeln", "Reroll");
            // The button fits its text plus icon room, but never takes more than 55 % of the row,
            // which leaves space for the seed label.
            float bw = Mathf.Min(row.width * 0.55f, SizeOf(_button, rr).x + 34f);
            if (ButtonAt(new Rect(row.x, row.y, bw, row.height), rr, _button, IconId.Refresh,
                    Loc.Tr("Neue Saat: andere Verteilung, gleiche Regeln.", "New seed: a different layout with the same rules."), (TextAnchor)4))
            { s.Seed = UnityEngine.Random.Range(1, int.MaxValue); Change(); }
            Lbl(new Rect(row.x + bw + 10f, row.y, row.width - bw - 10f, row.height),
                s.Seed == 0 ? Loc.Tr("Saat aus dem Namen", "Seed from the name") : Loc.Tr($"Saat {s.Seed}", $"Seed {s.Seed}"), _status);

            // Zufall je Durchgang: der Host würfelt vor jedem Abflug neu.
            // Hier und im Bearbeitungsflug zeigt die Vorschau – oben – immer dieselben Stücke
            bool reroll = Toggle(Loc.Tr("Bei jedem Laden neu würfeln", "Reroll on every load"), s.Rerolls, Loc.Tr(
                "Beim Spielen würfelt der Host je Abflug neu – alle Spieler bekommen dieselbe Verteilung. Hier und im Edit-Flug gilt die Saat oben als Vorschau.",
                "When playing, the host rerolls on every departure – all players get the same layout. Here and in edit flights the seed above is the preview."));
            // Turning the option off stores null rather than false, so the spec's nullable Reroll
            // is cleared instead of being set explicitly.
            if (reroll != s.Rerolls) { s.Reroll = reroll ? true : (bool?)null; Change(); }
            Hint(s.Rerolls
                ? Loc.Tr("Streut nach allen festen Flächen und kommt nie aus dem Platzierungs-Cache – jeder Abflug sucht sie neu (dauert länger).",
                    "Scatters after all fixed areas and never comes from the placement cache – every departure searches it again (takes longer).")
                : Loc.Tr("Gleiche Saat = gleiche Verteilung, im Spiel wie hier.", "Same seed = same layout, in the game just like here."));
            EndSection();
        }

        /// <summary>
        /// Attaches a tooltip to the last layout control. Only repaint gets a real rect from
        /// GetLastRect, so other events are skipped.
        /// </summary>
        void ScTipLast(string tip) { if (IsRepaint) Tip(GUILayoutUtility.GetLastRect(), tip); }

        // Das Gebiet: eigene Ebenen – sie gelten nur zwischen den Flächen eines Gebiets
        void ScGroup(LorviNex.Format.ScatterSpec s)
        {
            // Computed before the text field below, so the rest of this pass still follows the
            // group state from before any edit.
            bool grouped = !string.IsNullOrEmpty(s.Group);
            string info = IsRepaint
                ? (grouped ? Loc.Tr($"{s.Group} · Ebene {s.Layer}", $"{s.Group} · layer {s.Layer}") : Loc.Tr("kein Gebiet", "no area group"))
                : null;
            if (!BeginSection("scatter.group", Loc.Tr("Gebiet & Ebene", "Area group & layer"), info, false, IconId.Layers)) return;

            string newGroup = TextRow(Loc.Tr("Gebiet", "Area group"), s.Group ?? "", "sgroup");
            // A null Group and an empty entry count as equal, so an untouched empty field does not
            // write "" and does not mark a change.
            if (!string.Equals(newGroup, s.Group ?? "", StringComparison.Ordinal)) { s.Group = newGroup; Change(); }
            if (!grouped)
            {
                Hint(Loc.Tr("Leer = kein Gebiet: streut frei auf alles, was im Weg liegt. Mit Namen gelten Ebenen – nur zwischen den Flächen dieses Gebiets.",
                    "Empty = no area group: scatters onto whatever is in the way. With a name, layers apply – only between the areas of that group."));
            }
            else
            {
                // The layer stepper and the layer rule apply only while a group name is set.
                ScLayerStepper(s);

                bool lo = Toggle(Loc.Tr("Hält sich an die Ebenen", "Respect layers"), s.LayerOnly,
                    Loc.Tr("Streut nur auf den Grund bzw. auf die Ebenen darunter – nicht auf Flächen der eigenen Ebene.",
                        "Only scatters onto the ground or the layers below – not onto areas of its own layer."));
                if (lo != s.LayerOnly) { s.LayerOnly = lo; Change(); }
                // With layer 0, respecting layers means only this group's own areas are excluded.
                // With layer n, only layers 0 to n-1 of the same group count as ground. For
                // example, layer 3 scatters onto what layers 0–2 placed.
                Hint(s.LayerOnly
                    ? (s.Layer == 0
                        ? Loc.Tr("Streut auf den Grund und auf fremde Gebiete – nicht auf die anderen Flächen von „" + s.Group + "“.",
                            "Scatters onto the ground and other area groups – not onto the other areas of “" + s.Group + "”.")
                        : Loc.Tr($"Streut nur auf das, was die Ebenen 0–{s.Layer - 1} von „{s.Group}“ gesetzt haben.",
                            $"Scatters only onto what layers 0–{s.Layer - 1} of “{s.Group}” have placed."))
                    : Loc.Tr("Aus: der Strahl trifft alles, was im Weg liegt – auch Objekte der eigenen Ebene.",
                        "Off: the ray hits whatever is in the way – including objects on the same layer."));
            }
            // Shown whether or not a group is set.
            Hint(Loc.Tr("Tipp: In der Szene-Liste links lassen sich Flächen auf ein Gebiet oder eine Ebene ziehen.",
                "Tip: in the Scene list on the left you can drag areas onto an area group or a layer."));
            EndSection();
        }

        /// <summary>
        /// Draws one row: label, minus button, number field and plus button, then a status text
        /// naming the layer this one sits on. Layer 0 sits on the ground, layer n on layer n-1.
        /// </summary>
        void ScLayerStepper(LorviNex.Format.ScatterSpec s)
        {
            var row = Line(26f);
            float wLayer = LabelW;
            Lbl(new Rect(row.x, row.y, wLayer - 6f, row.height), Loc.Tr("Ebene", "Layer"), _status);
            // The field width is what remains after the label and roughly both buttons, held
            // between 24 and 46 px.
            float fw = Mathf.Clamp(row.width - wLayer - 64f, 24f, 46f);
            var b1 = new Rect(row.x + wLayer, row.y, 28f, row.height);
            var fld = new Rect(b1.xMax + 4f, row.y, fw, row.height);
            var b2 = new Rect(fld.xMax + 4f, row.y, 28f, row.height);

            // The minus button is disabled at layer 0. The previous GUI.enabled state is restored
            // right after, so an already disabled panel stays disabled.
            bool was = GUI.enabled;
            GUI.enabled = was && s.Layer > 0;
            if (ButtonAt(b1, "", _button,IconId.Minus, Loc.Tr("Eine Ebene tiefer", "One layer down"), (TextAnchor)4))
            { if (s.Layer > 0) { s.Layer--; Change(); } }
            GUI.enabled = was;
            bool c; float v = NumberBox(fld, s.Layer, "sclayer", out c, null, _fieldCenter);
            // Typed values are rounded and clamped to at least 0, and are only written when the
            // field reports an edit and the value differs.
            if (c) { int nv = Mathf.Max(0, Mathf.RoundToInt(v)); if (nv != s.Layer) { s.Layer = nv; Change(); } }
            // There is no upper bound on the layer.
            if (ButtonAt(b2, "", _button,IconId.Plus, Loc.Tr("Eine Ebene höher", "One layer up"), (TextAnchor)4))
            { s.Layer++; Change(); }
            float xRest = b2.xMax + 8f;
            // The trailing status text is dropped when less than 24 px remain in the row.
            if (row.xMax - xRest > 24f)
                Lbl(new Rect(xRest, row.y, row.xMax - xRest, row.height),
                    s.Layer == 0 ? Loc.Tr("auf dem Grund", "on the ground") : Loc.Tr($"auf Ebene {s.Layer - 1}", $"on layer {s.Layer - 1}"), _status);
        }

        // Bedingungen einer Fläche – im Kopf steht, was den Abschnitt gerade ausmacht: Rundherum oder
        // von oben, Hang, Mindestabstand
        void ScRules(LorviNex.Format.ScatterSpec s, PlacementProfiles.Profile profile, int placed)
        {
            // The mode string is compared case-insensitively. Anything other than "surface" is
            // treated as rays from above.
            bool surface = string.Equals(s.Mode, "surface", StringComparison.OrdinalIgnoreCase);
            // SlopeOf returns NaN as the upper bound when there is no slope filter. hasSlope
            // decides between the range editor and the add-filter button further down.
            var (loR, hiR) = PlacementSetup.SlopeOf(s);
            float lo = loR, hi = hiR;
            bool hasSlope = !float.IsNaN(hi);
            // Felsmassen-Flächen streuen immer rundherum
            if (s.Rock != null) surface = true;
            // Minimum spacing is read from the PSC_SameTypeDistance constraint and is 0 when that
            // entry or its value is missing.
            float minDist = PlacementSetup.Find(s.Constraints, "PSC_SameTypeDistance")?.Value<float?>("minDistance") ?? 0f;
            // The lower slope bound is clamped to 0 for display, because an open start is stored
            // as -1. Spacing appears only from 0.25 m, the same threshold under which ScSpacing
            // removes the constraint.
            string info = IsRepaint ? ((surface ? Loc.Tr("rundherum", "all around") : Loc.Tr("von oben", "from above")) + (hasSlope ? $" · {Math.Max(0, lo):0}–{hi:0}°" : "")
                + (minDist >= 0.25f ? " · ≥ " + UiNum(minDist, "0.#") + " m" : "")) : null;
            // Bei einer neu gewählten Fläche geht der Abschnitt von selbst auf, wenn weniger als die Hälfte gesetzt ist
            // (Gleichheit der Referenz, nicht Gleichheit der Werte)
            if (!ReferenceEquals(_scRulesFor, s))
            {
                _scRulesFor = s;
                // The open state is decided once per newly selected spec: it opens when prefabs
                // exist, a scatter has run, and fewer than half the attempts were placed. Later
                // frames keep the user's own open or closed choice.
                _scRulesOpen = s.Prefabs.Length > 0 && placed >= 0 && placed * 2 < s.Count;
            }
            if (!BeginSection("scatter.rules", Loc.Tr("Regeln", "Rules"), info, _scRulesOpen, IconId.Settings)) return;

            // Rock-mass and planet areas get a fixed explanation instead of the mode toggle. Their
            // mode is not editable here.
            if (s.Rock != null)
            {
                Hint(Loc.Tr("Felsmassen-Fläche: verteilt auf den bemalten Flächen der Felsmasse, rundherum. Welche Seiten zählen, stellt der Abschnitt „Felsmasse“ ein; einen Hangfilter braucht es dafür nicht.",
                    "Rock-mass area: spreads over the painted surfaces of the rock mass, all around. Which sides count is set in the “Rock mass” section; no slope filter needed."));
            }
            // Die Fläche auf dem Planeten strahlt von außen zur Planetenmitte: Hang und Höhe zählen
            // gegen die Planetenmitte, „Himmel drüber“ und der Platz prüfen in Richtung von ihr weg
            else if (s.Planet != null)
                Hint(Loc.Tr("Planeten-Fläche: Strahlen von außen zur Planetenmitte. Hang und Höhe zählen gegen die Planetenmitte, „Himmel drüber“ und „Platz nach oben“ zeigen weg von ihr.",
                    "Planet area: rays from outside toward the planet's center. Slope and height count against the center, “open sky” and “headroom” point away from it."));
            else
            {
                // The old mode is captured so the deferred action flips relative to what was shown
                // when the toggle was clicked.
                bool wasSurface = surface;
                if (Toggle(Loc.Tr("Rundherum (Oberfläche)", "All around (surface)"), surface,
                        Loc.Tr("Verteilt auf den Dreiecken statt per Strahl von oben – nur so bekommen Wände und Überhänge etwas ab.",
                            "Spreads over the mesh triangles instead of casting rays from above – the only way walls and overhangs get anything.")) != wasSurface)
                    Later(() => {
                        s.Mode = wasSurface ? "top-down" : "surface";
                        // Switching to surface also widens the slope filter through OpenSlope and
                        // turns on open sky. Switching back to top-down leaves both as they are.
                        if (!wasSurface) { OpenSlope(s); s.OpenSky = true; }
                        Change();
                    });
                Hint(surface ? Loc.Tr("Verteilt über alle Flächen im Kasten – auch senkrechte Wände und Überhänge.",
                        "Spreads over every surface inside the box – vertical walls and overhangs included.")
                    : Loc.Tr("Strahlen von oben: senkrechte Wände bleiben leer.", "Rays from above: vertical walls stay empty."));
            }

            // Open sky, caves, overlap, avoid-objects and self-check each follow the same pattern:
            // read the toggle, write and call Change() only on a difference, then show a hint for
            // the current state.
            bool os = Toggle(Loc.Tr("Nur wo Himmel drüber ist", "Only under open sky"), s.OpenSky,
                Loc.Tr("Ein Strahl nach oben muss frei sein – sonst hängen Brücken und Felsen unter der Insel.",
                    "A ray upwards must be clear – otherwise bridges and rocks end up hanging under the island."));
            if (os != s.OpenSky) { s.OpenSky = os; Change(); }
            Hint(s.OpenSky ? Loc.Tr("Nichts unter dem Gelände. Bäume und Felsen darüber stören nicht.",
                "Nothing beneath the terrain. Trees and rocks above don't count.")
                : Loc.Tr("Aus: auch Unterseiten und Höhlendecken bekommen etwas ab.", "Off: undersides and cave ceilings get objects too."));

            // Innen-Flächen in Felsmassen: Boden, Wände, Decke oder überall
            InCaption(Loc.Tr("Nur in Höhlen (Felsmassen)", "Only in caves (rock masses)"));
            // The empty key stands for "off". Grid maps it to a null Cave, so off and unset are
            // stored the same way.
            var caveOpts = new (string, string)[] { ("", Loc.Tr("aus", "off")), ("floor", Loc.Tr("Boden", "Floor")),
                ("wall", Loc.Tr("Wände", "Walls")), ("ceiling", Loc.Tr("Decke", "Ceiling")), ("all", Loc.Tr("überall", "everywhere")) };
            Grid(caveOpts, 5, x => x.Item2, x => (s.Cave ?? "") == x.Item1, x => { string ny = x.Item1.Length == 0 ? null : x.Item1;
                // Choosing any cave option also turns open sky off. Turning caves off does not
                // turn open sky back on.
                if (s.Cave != ny) { s.Cave = ny; if (ny != null) s.OpenSky = false; Change(); } }, commitAfter: true);
            if (!string.IsNullOrEmpty(s.Cave))
                Hint(Loc.Tr("Setzt nur auf Flächen in Tunneln und Räumen von Felsmassen im Kasten – Decke = hängend (Tropfsteine). Die Fläche muss die Höhle überdecken.",
                    "Only places on surfaces inside tunnels and rooms of rock masses in the box – ceiling = hanging (stalactites). The area must cover the cave."));

            bool no = Toggle(Loc.Tr("Nicht überschneiden", "No overlap"), s.NoOverlap,
                Loc.Tr("Was in ein anderes Objekt hineinragen würde, wird nach dem Setzen wieder verworfen.",
                    "Anything that would poke into another object is discarded after placing."));
            if (no != s.NoOverlap) { s.NoOverlap = no; Change(); }
            Hint(s.NoOverlap ? Loc.Tr("Gelände und der eigene Untergrund zählen nicht mit. Es fällt einiges weg – dafür die Anzahl erhöhen.",
                "Terrain and the object's own ground don't count. Some pieces get dropped – raise the count to compensate.")
                : Loc.Tr("Aus: Objekte dürfen einander durchdringen.", "Off: objects may intersect each other."));

            bool ap = Toggle(Loc.Tr("Gesetzte Objekte meiden", "Avoid placed objects"), s.AvoidProps,
                Loc.Tr("Nichts auf Objekte der Karte setzen – Grundformen, Bausteine, Plattformen, Bauten. Gelände, Felsmassen und Insel bleiben Boden.",
                    "Don't place anything on the map's objects – primitives, blocks, platforms, buildings. Terrain, rock masses and the island still count as ground."));
            if (ap != s.AvoidProps) { s.AvoidProps = ap; Change(); }
            Hint(s.AvoidProps ? Loc.Tr("Wo der Strahl zuerst ein Objekt trifft, wird nichts gesetzt – auch nicht darunter.",
                "Where the ray hits an object first, nothing is placed – not underneath either.")
                : Loc.Tr("Aus: Bäume und Büsche landen auch auf Plattformen und Dächern.", "Off: trees and bushes also land on platforms and roofs."));

            // Lichte Höhe: ein Strahl nach oben muss frei sein
            bool hd = Mathf.Abs(s.Headroom) > 0.01f;
            // Headroom is encoded in one float: a value within ±0.01 means off, a negative value
            // means automatic, and a positive value is metres. The toggle writes 0 when switching
            // off and -1 when switching on, so enabling always starts in automatic mode.
            if (Toggle(Loc.Tr("Platz nach oben", "Headroom"), hd, Loc.Tr(
                    "Gesetzt wird nur, wo genug lichte Höhe frei ist – ein Strahl nach oben gegen Gelände, Insel und gesetzte Objekte.",
                    "Only places where there is enough clear height – a ray upwards against terrain, island and placed objects.")) != hd)
            { s.Headroom = hd ? 0f : -1f; Change(); }
            // Automatic headroom derives the height from the tallest block times the largest
            // random size, while a positive value is shown as a fixed clearance.
            Hint(!hd ? Loc.Tr("Aus: ein Baum darf in einen Felsen oder in den Berg über ihm wachsen.", "Off: a tree may grow into a rock or the mountain above it.")
                : s.Headroom < 0f ? Loc.Tr("Nötig ist die gemessene Höhe des größten Bausteins, mal der größten Zufallsgröße.",
                    "Requires the measured height of the tallest block times the largest random size.")
                : Loc.Tr(UiNum(s.Headroom, "0.#") + " m lichte Höhe nötig.", "Needs " + UiNum(s.Headroom, "0.#") + " m of clear height."));

            // Eigenprüfung: viele Bausteine dürfen beim Streuen „nein" sagen – darunter der Stamm
            // und Bauten mit Abstand zu Wänden. Auf eigenem Gelände lehnt das oft alles ab
            bool sc = Toggle(Loc.Tr("Eigenprüfung des Bausteins", "Block's own check"), s.SelfCheck,
                Loc.Tr("Manche Bausteine prüfen selbst (Stamm, Abstand zu Wänden) und lehnen auf eigenem Gelände gern alles ab.",
                    "Some blocks run their own check (trunk, distance to walls) and tend to reject everything on custom terrain."));
            if (sc != s.SelfCheck) { s.SelfCheck = sc; Change(); }
            Hint(s.SelfCheck ? Loc.Tr("Der Baustein darf nein sagen. Steht am Ende wenig da, ist das meist der Grund – dann ausschalten.",
                "The block may say no. If little ends up placed, this is usually why – switch it off.")
                : Loc.Tr("Aus: gesetzt wird auch, wo der Baustein abwinken würde. Hängebrücken und Ranken bauen sich trotzdem selbst zusammen.",
                    "Off: placed even where the block would refuse. Rope bridges and vines still assemble themselves."));

            // Streu-Saat je Stück: ein Pinselstrich streut nur die Versuche rings um ihn neu – der Rest
            // bleibt, wo er ist, auch beim nächsten Laden
            bool ss = Toggle(Loc.Tr("Nur Bearbeitetes neu streuen", "Rescatter only what changed"), s.StableSeed,
                Loc.Tr("Jeder Streuversuch würfelt für sich. Nach dem Modellieren wird dann nur der Bereich um den Pinsel neu gestreut – alles andere bleibt, wo es ist, auch beim nächsten Laden. Umschalten würfelt die Fläche einmal neu.",
                    "Every scatter try rolls on its own. After sculpting only the area around the brush is rescattered – everything else stays where it is, also on the next load. Switching rolls the area once."));
            if (ss != s.StableSeed) { s.StableSeed = ss; Change(); }
            if (ss)
            {
                // The spawner component is looked up only when the current selection is a scatter.
                // Otherwise o stays null.
                var o = EditorSession.SelectedKind == ForgeTag.Kind.Scatter
                    ? EditorSession.ObjectOf(new Sel(ForgeTag.Kind.Scatter, EditorSession.SelectedIndex))
                        ?.GetComponent<ForgeSpawner>() : null;
                // A null result from ScatterReplay.Capable, or no spawner at all, gives the
                // local-rescatter hint. Any other result means this area still rescatters in full.
                Hint(o == null || ScatterReplay.Capable(o, s) == null
                    ? Loc.Tr("An: ein Pinselstrich streut nur die Versuche in seiner Nähe neu – meist in Millisekunden.",
                        "On: a brush stroke only redoes the tries near it – usually in milliseconds.")
                    : Loc.Tr("An, aber diese Fläche streut nach dem Modellieren trotzdem ganz (Planet, Abwurf, Spannwerke oder besondere Prüfungen).",
                        "On, but this area still rescatters in full after sculpting (planet, drop, spanning blocks or special checks)."));
            }
            else
                Hint(Loc.Tr("Aus: ein Strich würfelt die ganze Fläche neu. Der erste Pinselstrich darüber schaltet das von selbst ein.",
                    "Off: a stroke rolls the whole area again. The first brush stroke over it switches this on by itself."));

            Divider();
            // With a slope filter, both bounds are edited in one row. The filter is rewritten only
            // when either bound changes beyond Mathf.Approximately.
            if (hasSlope)
            {
                ScRange(Loc.Tr("Neigung °", "Slope °"), lo, hi, "snmin", "snmax", out float nlo, out float nhi,
                    Loc.Tr("Nur Hänge zwischen diesen Winkeln: 0° = eben, 90° = senkrechte Wand, darüber = Überhang.",
                        "Only slopes between these angles: 0° = flat, 90° = vertical wall, above = overhang."));
                if (!Mathf.Approximately(nlo, lo) || !Mathf.Approximately(nhi, hi))
                { PlacementSetup.SetSlope(s, nlo, nhi); Change(); }
                // The game's own slope range is added to the hint only for profiles taken from the
                // game that have a real maximum angle.
                Hint(Loc.Tr("0° = eben, 90° = senkrechte Wand, darüber = Überhang.", "0° = flat, 90° = vertical wall, above that = overhang.") +
                    (profile.FromGame && !float.IsNaN(profile.AngleMax)
                        ? Loc.Tr(" Im Spiel: " + SlopeText(profile) + ".", " In the game: " + SlopeText(profile) + ".") : ""));
            }
            else if (Button(Loc.Tr("Neigungsfilter hinzufügen", "Add slope filter"), Btn.Normal, IconId.Plus,
                Loc.Tr("Nur Hänge bis zu einem Winkel bestücken (anfangs bis 110°).", "Only populate slopes up to an angle (starts at 110°)."), 28f))
                Later(() => { PlacementSetup.SetSlope(s, -1f, 110f); Change(); });

            ScSpacing(s);

            // Box settings are shown only for surface mode without a rock mass.
            if (surface && s.Rock == null)
            {
                float top = NumberField(Loc.Tr("Kasten oben m", "Box top m"), s.HeightAboveCenter, "sctop");
                float high = NumberField(Loc.Tr("Kasten hoch m", "Box height m"), s.RayLength, "schigh");
                // Height is floored at 5 m. Example: center y 40, top 20 and height 60 give a box
                // from 60 m down to 0 m.
                if (!Mathf.Approximately(top, s.HeightAboveCenter) || !Mathf.Approximately(high, s.RayLength))
                { s.HeightAboveCenter = top; s.RayLength = Mathf.Max(5f, high); Change(); }
                float boxTop = s.Center[1] + s.HeightAboveCenter, boxBottom = s.Center[1] + s.HeightAboveCenter - s.RayLength;
                Muted(Loc.Tr($"Kasten: {s.Size[0]:0} × {s.Size[1]:0} m, von {boxTop:0} m bis {boxBottom:0} m.",
                    $"Box: {s.Size[0]:0} × {s.Size[1]:0} m, from {boxTop:0} m down to {boxBottom:0} m."));
            }
            EndSection();
        }

        // Gemeinsamer Mindestabstand der Stücke (PSC_SameTypeDistance im Constraints-Eintrag) –
        // gilt zwischen allen Stücken dieses Eintrags, egal welcher Baustein
        void ScSpacing(LorviNex.Format.ScatterSpec s)
        {
            // Reads the current spacing from the constraint list. A missing entry or value counts
            // as 0, which means off.
            var con = PlacementSetup.Find(s.Constraints, "PSC_SameTypeDistance");
            float cur = con != null ? con.Value<float?>("minDistance") ?? 0f : 0f;
            float nv = Slider(Loc.Tr("Mindestabstand", "Minimum spacing"), cur, 0, 30, "m");
            if (!Mathf.Approximately(nv, cur))
            {
                // Snaps to half metres, for example 3.3 becomes 3.5. Anything that rounds below
                // 0.25, which can only be 0, removes every PSC_SameTypeDistance entry, matching
                // the type name case-insensitively.
                nv = Mathf.Round(nv * 2f) / 2f;             // Halbe Meter genügen – und halten den JSON glatt
                if (nv < 0.25f) s.Constraints.RemoveAll(c => string.Equals(c.Value<string>("type"),
                    "PSC_SameTypeDistance", StringComparison.OrdinalIgnoreCase));
                else if (con != null) con["minDistance"] = nv;
                else s.Constraints.Add(new Newtonsoft.Json.Linq.JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = nv });
                Change();
            }
            // Uses the value from before this frame's edit, so the hint and the estimate catch up
            // one pass later.
            if (cur < 0.25f)
            {
                Hint(Loc.Tr("Aus: Stücke dürfen beliebig dicht stehen.", "Off: pieces may stand as close as they like."));
                return;
            }

            // Grundrissfläche der Fläche – grobe Schätzung: 70 % Füllung der projizierten Oberfläche,
            // geteilt durch die Fläche um jedes Stück. Eine Felsmasse streut ihre bemalten Flächen, daher deren Fläche
            float area = s.Rock != null ? RockScatterPreview.Area
                : s.Planet != null ? _scPlanetArea : EditorSession.TopDownArea(s);
            // Estimate is 70 % of the area divided by spacing squared. For example, 10000 m² at 2
            // m gives 0.7·10000/4 = 1750. At 1 m² or less no estimate is shown.
            int fits = area > 1f ? Mathf.RoundToInt(0.7f * area / (cur * cur)) : 0;
            // The text key combines the estimate and the spacing in tenths, so a change in either
            // one yields a different key.
            if (fits > 0) Muted(Txt("sc.spacing", (long)fits << TeamNameMax ^ Mathf.RoundToInt(cur * 10f), k => Loc.Tr(
                "Bei " + UiNum(cur, "0.#") + " m Abstand passen höchstens etwa " + UiNum(fits, "0") + " Stücke – mehr Anzahl bringt dann nichts.",
                "At " + UiNum(cur, "0.#") + " m spacing, at most about " + UiNum(fits, "0") + " pieces fit – a higher count won't add more.")));
            Hint(Loc.Tr("Gilt zwischen allen Stücken dieser Fläche, egal welcher Baustein. Dichter: Abstand senken oder eine zweite Fläche darüberlegen (der Abstand zählt nur innerhalb einer Fläche).",
                "Applies between all pieces of this area, whichever block. Denser: lower the spacing or lay a second area over it (spacing only counts within one area)."));
        }

        // „von … bis …" in einer Zeile
        void ScRange(string label, float a, float b, string idA, string idB, out float na, out float nb, string tip = null)
        {
            // Splits one row into a label, two equal number boxes and an 18 px dash between them.
            // The boxes' change flags are discarded, so callers must compare the returned values
            // themselves.
            var row = Line(26f);
            float wLabel = LabelW, dash = 18f;
            var l = new Rect(row.x, row.y, wLabel - 6f, row.height); Lbl(l, label, _status); Tip(l, tip);
            float w = (row.width - wLabel - dash) * 0.5f;
            na = NumberBox(new Rect(row.x + wLabel, row.y, w, row.height), a, idA, out _, null, _fieldCenter);
            Lbl(new Rect(row.x + wLabel + w + 5f, row.y, dash - 5f, row.height), "–", _status);
            nb = NumberBox(new Rect(row.xMax - w, row.y, w, row.height), b, idB, out _, null, _fieldCenter);
        }

        // PSC_Normal hat keinen Überhangschalter – nur sein Winkelende. „Rundherum" öffnet den Hang
        // deshalb: ein Ende unter 100° wird auf 110° gesetzt, ein Anfang ab 0° auf -1°
        static void OpenSlope(LorviNex.Format.ScatterSpec s)
        {
            // Does nothing without a PSC_Normal entry. A missing maxAngle counts as 50 and is
            // raised to 110. A missing or non-negative minAngle becomes -1. Already wider
            // settings, such as maxAngle 120 or minAngle -5, are left unchanged.
            var con = PlacementSetup.Find(s.Constraints, "PSC_Normal");
            if (con == null) return;
            if ((con.Value<float?>("maxAngle") ?? 50f) < 100f) con["maxAngle"] = 110f;
            if ((con.Value<float?>("minAngle") ?? 0f) >= 0f) con["minAngle"] = -1f;
        }
    }
}
