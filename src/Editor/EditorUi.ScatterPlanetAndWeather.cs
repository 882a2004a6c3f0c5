/*
 * Draws the editor sections of one scatter area: planet scatter, the box extent, weather or hazard
 * zone, parachute airdrop and the name. It also draws the tool card for drawing a new area and the
 * drop target that adds a dragged block to the selected area. Most edits are queued through Later
 * and then reported with Change, not applied in the middle of the draw pass. The planet section
 * keeps its own cache fields: the localized shape labels, and the measured reach and area with the
 * key and timer that limit how often they are measured again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>Planet der Fläche: Form, Neigung, Strahlbereich – das Messnetz des Editors tastet dieselbe Figur ab.</summary>
        private void ScPlanet(ScatterSpec s)
        {
            var p = s.Planet;
            // With no planet spec and no planet fields on the map, the section is not drawn at
            // all. A spec that already has a planet still shows, so it can be turned off again.
            if (p == null && !ForgeEffectZone.HasPlanets) return;                  // ohne Planeten im Gebiet keine Regler: ganz normale Fläche
            if (s.Rock != null) return;                                            // ein Streufelsen bleibt Fels – der Planet betrifft nur Bausteine

            // The shape is read back from the spec fields and is not stored. A null spec reads as
            // "sphere".
            var shape = ScPlanetShape(p);
            // The label array is rebuilt whenever Loc.Version changes, so a language switch shows
            // up here. The same array feeds the summary lookup and the shape grid below.
            if (_scPlanetShapes == null || _scPlanetShapesLoc != Loc.Version)
            {
                _scPlanetShapesLoc = Loc.Version;
                _scPlanetShapes = new[]
                {
                    (value: "sphere", label: Loc.Tr("Ganze Kugel", "Whole sphere")),
                    (value: "cap",    label: Loc.Tr("Kappe", "Cap")),
                    (value: "ring",   label: Loc.Tr("Ring", "Ring")),
                    (value: "poly",   label: Loc.Tr("Vieleck", "Polygon")),
                };
            }
            // The summary is built only during repaint. ScPlanetShape returns only the four values
            // in the array, so First always finds a match.
            var we = IsRepaint ? (p == null ? Loc.Tr("aus", "off") : _scPlanetShapes.First(x => x.value == shape).label) : null;
            // When BeginSection returns false, none of the section body is drawn and EndSection is
            // not called.
            if (!BeginSection("scatter.planet", Loc.Tr("Planet", "Planet"), we, p != null, IconId.Globe)) return;

            // Planet scatter is off. Only an explanation and the button to turn it on are shown.
            if (p == null)
            {
                Hint(Loc.Tr(
                    "Strahlen von außen zur Planetenmitte statt von oben – rundherum, auch auf der Unterseite. " +
                    "Bausteine stehen aufrecht zum Planeten, Hang und Höhe zählen gegen seine Mitte.",
                    "Rays from outside toward the planet's center instead of from above – all around, the underside too. " +
                    "Blocks stand upright to the planet; slope and height count against its center."));
                // If MakeScatterPlanet succeeds, the planet section is forced to stay open so the
                // new controls appear at once. If it fails, a message points to making a planet
                // first.
                if (Button(Loc.Tr("Rund um einen Planeten streuen", "Scatter around a planet"), Btn.Normal, IconId.Globe,
                    Loc.Tr("Nimmt den Planeten, in dessen Feld die Mitte der Fläche liegt, sonst den nächsten. Die Dichte bleibt, ein Grundriss der Draufsicht fällt weg.",
                        "Takes the planet whose field contains the area's center, otherwise the nearest one. Density stays, a top-down outline is dropped.")))
                    Later(() => { if (EditorSession.MakeScatterPlanet(s)) { InKeepOpen("scatter.planet", true); Change(false, false, after: true); } else EditorSession.Say(Loc.Tr("Kein Planetenfeld auf der Karte – erst „Planet daraus machen“.", "No planet field on the map – use “Make it a planet” first."), 4f, true); });
                // The early return still has to close the section it opened.
                EndSection();
                return;
            }

            // This refreshes _scPlanetReach and _scPlanetArea, which the ray fields and the area
            // line below read.
            ScPlanetMeasure(s);
            KeyValue(Loc.Tr("Planet", "Planet"), string.IsNullOrEmpty(p.Of) ? Mut(Loc.Tr("Feld an der Mitte", "field at the center")) : p.Of);

            // The grid has four columns. Clicking the shape that is already active queues nothing.
            // Any other choice rewrites the spec fields through ScSetPlanetShape.
            Grid(_scPlanetShapes, 4, x => x.label, x => x.value == shape, x => { if (x.value != shape) Later(() => { ScSetPlanetShape(s, x.value); Change(false, false, after: true); }); }, true);
            // Cap and ring share the outer angular radius. Only the ring adds an inner bound.
            if (shape == "cap" || shape == "ring")
            {
                float ang = Slider(Loc.Tr("Winkelradius", "Angular radius"), p.Angle, 1f, 180f, "°");
                // The angle is rounded to whole degrees, and the inner angle is pulled down so it
                // never exceeds the outer one. Example: Angle 110 and InnerAngle 70, slid to 60,
                // gives Angle 60 and InnerAngle 60.
                if (!Mathf.Approximately(ang, p.Angle)) { p.Angle = Mathf.Round(ang); if (p.InnerAngle > p.Angle) p.InnerAngle = p.Angle; Change(false, false, after: true); }
                if (shape == "ring")
                {
                    // The upper limit is at least 1 so the slider keeps a valid range even when
                    // Angle is very small.
                    float inner = Slider(Loc.Tr("Innen ab", "Inner from"), p.InnerAngle, 0f, Mathf.Max(1f, p.Angle), "°");
                    // The inner angle is rounded and capped at Angle. This keeps the ring band
                    // from being inverted.
                    if (!Mathf.Approximately(inner, p.InnerAngle)) { p.InnerAngle = Mathf.Min(Mathf.Round(inner), p.Angle); Change(false, false, after: true); }
                }
                if (Button(Loc.Tr("Mitte auf den Blickpunkt", "Center on the view point"), Btn.Normal, IconId.Target,
                    Loc.Tr("Richtet die Mitte der Kappe auf den Punkt in der Bildmitte – ohne Treffer zur Kamera hin.",
                        "Points the cap's center at the spot in the middle of the view – without a hit, toward the camera.")))
                    Later(() => { if (EditorSession.PlanetCapToView(s)) Change(false, false, after: true); });
                // The text is keyed by ScDirKey, so it is rebuilt only when the direction changes
                // at a resolution of 0.001. A null or short Dir gets the sentinel key and the
                // north-pole text.
                Muted(Txt("planet.dir", ScDirKey(p.Dir), k => p.Dir == null || p.Dir.Length < 3
                    ? Loc.Tr("Mitte: Nordpol (Welt-Oben).", "Center: north pole (world up).")
                    : Loc.Tr("Mitte: Richtung " + UiNum(p.Dir[0], "0.###") + " / " + UiNum(p.Dir[1], "0.###") + " / " + UiNum(p.Dir[2], "0.###") + " von der Planetenmitte.",
                        "Center: direction " + UiNum(p.Dir[0], "0.###") + " / " + UiNum(p.Dir[1], "0.###") + " / " + UiNum(p.Dir[2], "0.###") + " from the planet's center.")));
                Hint(shape == "ring"
                    ? Loc.Tr("Ring bzw. Band zwischen „Innen ab“ und dem Winkelradius. Äquator: Mitte am Pol, 70–110°.",
                        "Ring or band between “inner from” and the angular radius. Equator: center at the pole, 70–110°.")
                    : Loc.Tr("Kappe: alles bis zum Winkelradius um die Mitte – 90° ist eine Halbkugel.",
                        "Cap: everything up to the angular radius around the center – 90° is a hemisphere."));
            }
            else if (shape == "poly")
            {
                // Points is a flat array with three floats per corner. Example: 12 floats are 4
                // corners. A leftover float or two at the end does not count as a corner.
                int corners = p.Points != null ? p.Points.Length / 3 : 0;
                KeyValue(Loc.Tr("Ecken", "Corners"), GuiText.Int(corners));
                if (Button(Loc.Tr("Ecke am Blickpunkt", "Corner at the view point"), Btn.Normal, IconId.Plus,
                    Loc.Tr("Hängt den Punkt in der Bildmitte als nächste Ecke an – die Ecken der Reihe nach rund um die Fläche setzen.",
                        "Adds the spot in the middle of the view as the next corner – set the corners in order around the area."), 28))
                    Later(() => { if (EditorSession.PlanetCornerAtView(s)) Change(false, false, after: true); else EditorSession.Say(Loc.Tr("In der Bildmitte liegt kein Boden.", "There's no ground in the middle of the view."), 3f, true); });
                // Clearing sets an empty array, not null. A non-null Points is what ScPlanetShape
                // reads as "poly", so the shape stays a polygon.
                if (corners > 0 && Button(Loc.Tr("Ecken löschen", "Clear corners"), Btn.Normal, IconId.Trash))
                    Later(() => { p.Points = new float[0]; Change(false, false, after: true); });
                Hint(corners < 3 ? Loc.Tr("Mindestens 3 Ecken – bis dahin streut die Fläche auf der ganzen Kugel.", "At least 3 corners – until then the area covers the whole sphere.")
                    : Loc.Tr("Das Vieleck muss in eine Halbkugel passen; die Kanten folgen Großkreisen.", "The polygon has to fit inside a hemisphere; its edges follow great circles."));
            }

            Divider();
            // Reichweite: der Strahlbereich, der die Außen- und Innenseiten trifft. Ohne eigene Angabe der Rand des
            // Schwerkraftfelds – von außen bis zum Boden. Für den Kern einer Hohlwelt von Hand kuerzen.
            float from = NumberField(Loc.Tr("Strahl ab (m zur Mitte)", "Rays from (m to center)"), p.RayFrom ?? _scPlanetReach, "sprfrom");
            // A new start is rounded and kept at 1 or more. RayTo is then pushed at least 1 m
            // below it. Example: RayTo 60 and RayFrom typed as 50 gives RayTo 49.
            if (!Mathf.Approximately(from, p.RayFrom ?? _scPlanetReach)) { p.RayFrom = Mathf.Max(1f, Mathf.Round(from)); if (p.RayTo > p.RayFrom.Value - 1f) p.RayTo = p.RayFrom.Value - 1f; Change(false, false, after: true); }
            float to = NumberField(Loc.Tr("Strahl bis (m zur Mitte)", "Rays to (m to center)"), p.RayTo, "sprto");
            // The end is clamped to the range 0 to start minus 1. Example: with a reach of 300 and
            // no own start, typing 400 stores 299.
            if (!Mathf.Approximately(to, p.RayTo)) { p.RayTo = Mathf.Clamp(Mathf.Round(to), 0f, Mathf.Max(0f, (p.RayFrom ?? _scPlanetReach) - 1f)); Change(false, false, after: true); }
            Hint(Loc.Tr("Ohne eigene Angabe vom Rand des Schwerkraftfelds bis zur Mitte. Für den Kern einer Hohlwelt: ab knapp unter der Schale.",
                "Without your own value: from the edge of the gravity field to the center. For the core of a hollow world: from just below the shell."));
            // The reset button only appears while an own start is stored. Setting RayFrom to null
            // goes back to the field edge.
            if (p.RayFrom.HasValue && Button(Loc.Tr("Strahl ab Feldrand", "Rays from the field edge"), Btn.Normal, IconId.Refresh))
                Later(() => { p.RayFrom = null; Change(false, false, after: true); });

            int count = s.Count;
            // The text key puts the rounded area above bit 20 and XORs in the count, so a change
            // to either rebuilds the line. The density is count × 100 / area. Example: 40 attempts
            // on 2000 m² gives 2 per 100 m².
            Muted(Txt("planet.area", ((long)Mathf.RoundToInt(_scPlanetArea) << 20) ^ count, k => _scPlanetArea < 1f
                ? Loc.Tr("Fläche: noch nicht gemessen.", "Area: not measured yet.")
                : Loc.Tr("Fläche ≈ " + UiNum(_scPlanetArea, "0") + " m² · " + UiNum(count * 100f / _scPlanetArea, "0.##") + " Versuche je 100 m².",
                    "Area ≈ " + UiNum(_scPlanetArea, "0") + " m² · " + UiNum(count * 100f / _scPlanetArea, "0.##") + " attempts per 100 m².")));
            // Only Planet is cleared. Center and Size of the box stay as they were and become
            // active again.
            if (Button(Loc.Tr("Planeten-Streuen aus", "Turn planet scatter off"), Btn.Normal, IconId.Close,
                Loc.Tr("Wieder von oben streuen – der Kasten um den Planeten bleibt.", "Scatter from above again – the box around the planet stays.")))
                Later(() => { s.Planet = null; Change(false, false, after: true); });
            EndSection();
        }
        /// <summary>
        /// Checks run in a fixed order. A non-null Points means polygon whatever the angles say.
        /// After that, an inner angle above 0.5 means ring, and an angle below 179.5 means cap. The
        /// half-degree margins absorb rounding.
        /// </summary>
        private static string ScPlanetShape(ScatterPlanetSpec p)
        {
            if (p == null) return "sphere";
            if (p.Points != null) return "poly";
            if (p.InnerAngle > 0.5f) return "ring";
            return p.Angle < 179.5f ? "cap" : "sphere";
        }
        /// <summary>
        /// Each case writes the fields so that ScPlanetShape reads the requested shape back on the
        /// next pass.
        /// </summary>
        private static void ScSetPlanetShape(ScatterSpec s, string shape)
        {
            var p = s.Planet;
            if (p == null) return;
            switch (shape)
            {
                case "sphere": p.Angle = 180f; p.InnerAngle = 0f; p.Points = null; break;
                case "cap":
                    p.Points = null; p.InnerAngle = 0f;
                    // A cap needs an angle below 179.5, otherwise it would read back as a sphere.
                    // A sphere-sized angle is therefore replaced with 45.
                    if (p.Angle >= 179.5f) p.Angle = 45f;
                    // A cap without a direction would sit at the north pole, so it is aimed at the
                    // view point first.
                    if (p.Dir == null) EditorSession.PlanetCapToView(s);
                    break;
                case "ring":
                    p.Points = null;
                    // The 110/70 default is used only when the current values would not read as a
                    // ring. An existing ring keeps its angles.
                    if (p.Angle >= 179.5f || p.InnerAngle <= 0.5f) { p.Angle = 110f; p.InnerAngle = 70f; }
                    break;
                case "poly":
                    // The empty array marks the polygon before any corner is set. With fewer than
                    // 3 corners the whole sphere is covered.
                    p.Angle = 180f; p.InnerAngle = 0f; p.Points = p.Points ?? new float[0];
                    break;
            }
        }

        /// <summary>Die berechneten Kennzahlen des Plansatzes: der Bereich und die Fläche der Planetenfigur.</summary>
        private void ScPlanetMeasure(ScatterSpec s)
        {
            // This is called only after ScPlanet has checked that Planet is not null.
            var p = s.Planet;
            // The key is a running hash of every field that affects reach or area. unchecked lets
            // the multiplications wrap instead of throwing.
            int key = 17; unchecked
            {
                key = key * 31 + (p.Of?.GetHashCode() ?? 0);
                key = key * 31 + p.Angle.GetHashCode();
                key = key * 31 + p.InnerAngle.GetHashCode();
                key = key * 31 + (p.RayFrom?.GetHashCode() ?? 0);
                key = key * 31 + p.RayTo.GetHashCode();
                if (p.Dir != null) foreach (var d in p.Dir) key = key * 31 + d.GetHashCode();
                // Only the number of corners enters the key, so moving corners without adding one
                // is picked up by the one-second timer.
                if (p.Points != null) key = key * 31 + p.Points.Length;
            }
            // Measuring is skipped for the same spec with the same key within one second of the
            // last run. A different spec or a changed field measures at once.
            if (ReferenceEquals(_scPlanetFor, s) && key == _scPlanetKey && Time.unscaledTime < _scPlanetUntil) return;
            _scPlanetFor = s;
            _scPlanetKey = key;
            _scPlanetUntil = Time.unscaledTime + 1f;
            // Only the reach is kept from ResolveField. The other outputs are discarded.
            ForgePlanetSpawner.ResolveField(s, EditorSession.Map, out _, out _scPlanetReach, out _);
            // The reach is rounded to whole metres, the same rounding the ray fields apply. Shown
            // default and stored values therefore compare cleanly.
            _scPlanetReach = Mathf.Round(_scPlanetReach);
            _scPlanetArea = EditorSession.PlanetScatterArea(s);
        }
        private static long ScDirKey(float[] d)
        {
            // long.MinValue is the sentinel for "no direction" and matches the north-pole text.
            if (d == null || d.Length < 3) return long.MinValue;
            // Each component is scaled by 1000 and rounded, then packed in base 2003. Components
            // within ±1 cannot overlap in the packing. Example: Dir (0, 1, 0) gives (0 × 2003 +
            // 1000) × 2003 + 0 = 2003000.
            return ((Mathf.RoundToInt(d[0] * 1000f) * 2003L + Mathf.RoundToInt(d[1] * 1000f)) * 2003L) + Mathf.RoundToInt(d[2] * 1000f);
        }

        private void ScExtent(ScatterSpec s)
        {
            // The summary is built only during repaint and shows width × depth, plus the segment
            // when one is set.
            var todo = !IsRepaint ? null : string.Format("{0:0} × {1:0} m", s.Size[0], s.Size[1]) + (s.Segment >= 0 ? " · " + InSegmentShort(s.Segment) : "");
            if (!BeginSection("scatter.place", Loc.Tr("Bereich", "Extent"), todo, false, IconId.Move)) return;
            // A planet area takes its centre and reach from the planet. The box is shown only as a
            // note, without editable fields.
            if (s.Planet != null)
            {
                Muted(Loc.Tr(
                    "Planeten-Fläche: Mitte und Reichweite kommen vom Planeten (Abschnitt „Planet“). Der Kasten hier ist nur der Rückfall, falls das Feld fehlt.",
                    "Planet area: center and reach come from the planet (section “Planet”). The box here is only the fallback in case the field is missing."));
                EndSection();
                return;
            }
            Hint(Loc.Tr(
                "Solange dieser Abschnitt offen ist, zeigt die Welt den blauen Strahlenkasten der Fläche – " +
                "an seinen Seitengriffen lässt er sich ziehen.",
                "While this section is open, the world shows the area's blue ray box – drag its side handles to resize it."));
            Vector3Row(Loc.Tr("Mitte", "Center"), s.Center, "spos", v => { s.Center = v; Change(true, false, after: true); });
            float w = NumberField(Loc.Tr("Breite m", "Width m"), s.Size[0], "sw");
            float d = NumberField(Loc.Tr("Tiefe m", "Depth m"), s.Size[1], "sd");
            if (!Mathf.Approximately(w, s.Size[0]) || !Mathf.Approximately(d, s.Size[1]))
            {
                // A fresh array is assigned with both sides clamped to 3–600 m. Example: a width
                // typed as 1 is stored as 3.
                s.Size = new[] { Mathf.Clamp(w, 3f, 600f), Mathf.Clamp(d, 3f, 600f) };
                Change(false, false, after: true);
            }
            EndSection();
        }

        private void Wetter(ScatterSpec s)
        {
            // an is captured at draw time, so the queued toggle flips away from the state the
            // button showed.
            bool an = s.Weather != null;
            string we = an ? ScWeatherName(s.Weather.Kind) : Loc.Tr("aus", "off");
            if (!BeginSection("scatter.weather", Loc.Tr("Gefahren & Wetter", "Hazards & weather"), we, false, IconId.Cloud)) return;
            if (ToggleButton(Loc.Tr("Wetterzone in dieser Fläche", "Weather zone in this area"), an,
                Loc.Tr("Der Grundriss wird selbst zur Zone – ohne Anzahl, nur mit Stärke.",
                    "The outline itself becomes the zone – no count, just strength.")) != an)
                Later(() => { s.Weather = an ? null : new WeatherSpec(); Change(false, false, after: true); });
            if (!an) Hint(Loc.Tr("Bewuchs und Wetter dürfen zusammen auf einer Fläche liegen – der Bewuchs steht dann im Wetter.",
                "Vegetation and weather can share an area – the vegetation then stands in the weather."));
            else ScWeatherBody(s.Weather);
            EndSection();
        }
        /// <summary>
        /// The list starts with zone and heat. Catalog hazards follow, except the zone, heat and
        /// wall kinds. The entries store the hazard Name as their value, while the filter checks
        /// Kind.
        /// </summary>
        private void ScWeatherBody(WeatherSpec w)
        {
            // Zonen-Art je Fläche (je mit der Vorlage des Spiels): Hitze fühlen, Laserschnitt, Windschaden,
            // heißer Gasverzug. Die Vorlage trägt Takt und Stärke; Umfang und Höchststaerken dennoch begrenzt.
            var kind = new List<(string value, string label)>
            {
                ("zone", ScWeatherName("zone")),
                ("heat", ScWeatherName("heat")),
            };
            foreach (var h in HazardCatalog.All)
                if (h.Kind != "zone" && h.Kind != "heat" && h.Kind != "wall")
                    kind.Add((h.Name, HazardCatalog.Display(h.Name)));
            // Matching ignores case, so a stored "Heat" still highlights the heat entry.
            Grid(kind, 2, x => x.label, x => string.Equals(x.value, w.Kind, StringComparison.OrdinalIgnoreCase),
                x => Later(() => { w.Kind = x.value; Change(false, false, after: true); }), false);
            // Ueberhoehen als Zahlenfeld, mehrzeilig: im Editor nur die Quader sichtbar, im Spiel brennt es
            // im ganzen Grundriss der Flaeche – die Hinweise gehoeren also in die Maske, wo man hinschreibt.
            float bis = NumberField(Loc.Tr("Nach oben m", "Above m"), w.Height, "wh");
            ScTipLast(Loc.Tr("So weit reicht die Zone über den höchsten Geländepunkt im Grundriss (mindestens 5 m).",
                "How far the zone reaches above the highest terrain point in the outline (at least 5 m)."));
            float tief = NumberField(Loc.Tr("Nach unten m", "Below m"), w.Depth, "wd");
            ScTipLast(Loc.Tr("So weit reicht die Zone unter den tiefsten Geländepunkt im Grundriss.",
                "How far the zone reaches below the lowest terrain point in the outline."));
            // Both values are clamped and written together when either one changed: Height to
            // 5–2000 and Depth to 0–2000. Example: typing 2 above stores 5.
            if (!Mathf.Approximately(bis, w.Height) || !Mathf.Approximately(tief, w.Depth))
            {
                w.Height = Mathf.Clamp(bis, 5f, 2000f);
                w.Depth = Mathf.Clamp(tief, 0f, 2000f);
                Change(false, false, after: true);
            }
            Hint(Loc.Tr("Die Zone reicht vom tiefsten bis zum höchsten Geländepunkt im Grundriss – plus so viel nach unten und oben.",
                "The zone spans from the lowest to the highest terrain point in the outline – plus this much below and above."));
            if (string.Equals(w.Kind, "heat", StringComparison.OrdinalIgnoreCase))
            {
                // An unset Rate or Amount (zero or below) is shown as 0.5 or 0.05. The slider then
                // returns a value that differs from the stored one, so those defaults are written
                // on the first pass.
                float takt = Slider(Loc.Tr("Takt", "Interval"), w.Rate > 0 ? w.Rate : 0.5f, 0.1f, 5f, " s");
                float menge = Slider(Loc.Tr("Hitze je Schub", "Heat per pulse"), w.Amount > 0 ? w.Amount : 0.05f, 0.005f, 0.3f, "");
                if (!Mathf.Approximately(takt, w.Rate) || !Mathf.Approximately(menge, w.Amount)) { w.Rate = takt; w.Amount = menge; Change(false, false, after: true); }
                // The fill time works out to interval ÷ heat per pulse. The interval is floored at
                // 0.05 and the ratio at 0.001, which caps the time at 1000. Example: 0.5 s and
                // 0.05 gives 10 s.
                float volleSek = 1f / Mathf.Max(0.001f, menge / Mathf.Max(0.05f, takt));
                Muted(Loc.Tr($"Ein Hitzebalken ist nach etwa {volleSek:0} s voll – aber nur in der Sonne. Fels, Dach, aufgespannter Schirm und Gleiter schatten ab.",
                    $"A heat bar fills up in about {volleSek:0} s – but only in the sun. Rock, roofs, an open parasol and the glider give shade."));
            }
            else if (string.Equals(w.Kind, "zone", StringComparison.OrdinalIgnoreCase))
            {
                // Heilende Zone: Effekte pro Spieler im Grundriss, gleiche Editor wie Gerätekacheln.
                w.Effects = w.Effects ?? new List<EffectSpec>();
                // Effects was created above if it was missing. That step calls no Change, so the
                // empty list only reaches the map with a later edit.
                InEffects(w.Effects, true);
                Spacer(4f);
                // Musik der Zone (laeuft solange ein Spieler darin steht); ohne Stueck keine Musik.
                ZoneMusic("sc.weather.music", w.Music, m => { w.Music = m; Change(false, false, after: true); }, true);
            }
            else Hint(Loc.Tr("Vorlage des Spiels: Ihre Prüfung kennt nur Quader – der Grundriss gilt hier nur als Umfang. " +
                "Stärke und Takt bringt die Vorlage mit.",
                "Game template: its check only knows boxes – the outline only acts as the bounds here. Strength and timing come with the template."));
        }
        // Art einer Zone: heat/zone/die Hazard-Arten des Spiels.
        private static string ScWeatherName(string kind)
        {
            // Zone and heat have their own labels. Every other kind uses the catalog display name.
            if (string.Equals(kind, "zone", StringComparison.OrdinalIgnoreCase)) return InHazardType("zone");
            if (string.Equals(kind, "heat", StringComparison.OrdinalIgnoreCase)) return InHazardType("heat");
            return HazardCatalog.Display(kind);
        }

        private void ScDrop(ScatterSpec s)
        {
            bool an = s.Drop != null;
            // The summary shows drop height and sink speed, or "off" while no drop is set.
            var todo = !IsRepaint ? null : an ? string.Format("{0:0} m · {1} m/s", s.Drop.Height, UiNum(s.Drop.Speed, "0.#")) : Loc.Tr("aus", "off");
            if (!BeginSection("scatter.drop", Loc.Tr("Abwurf", "Airdrop"), todo, false, IconId.Box)) return;
            // The queued action checks s.Drop when it runs, not the captured an, and creates or
            // removes the DropSpec.
            if (Toggle(Loc.Tr("Abwurf am Fallschirm", "Parachute airdrop"), an,
                Loc.Tr("Was die Fläche setzt, schwebt am Fallschirm herunter statt gleich dazustehen. " +
                    "Gelandet wird am ausgewürfelten Punkt.",
                    "Whatever the area places floats down on a parachute instead of being there from the start. " +
                    "It lands where it would have been placed.")) != an)
                Later(() => { s.Drop = s.Drop == null ? new DropSpec() : null; Change(false, false, after: true); });
            // With the drop off, the section closes here and the drop fields are not drawn.
            if (!an) { Hint(Loc.Tr("Gut für Versorgungskisten, die erst während der Runde vom Himmel fallen.",
                "Good for supply crates that only fall from the sky during the round.")); EndSection(); return; }

            float hoehe = NumberField(Loc.Tr("Abwurfhöhe m", "Drop height m"), s.Drop.Height, "sdh");
            float speed = NumberField(Loc.Tr("Sinken m/s", "Fall speed m/s"), s.Drop.Speed, "sds");
            float delay = NumberField(Loc.Tr("Start nach s", "Start after s"), s.Drop.Delay, "sdd");
            float verz = NumberField(Loc.Tr("Versatz je Kiste s", "Stagger per crate s"), s.Drop.Stagger, "sdt");
            float chute = NumberField(Loc.Tr("Schirmgröße ×", "Chute size ×"), s.Drop.ChuteScale, "sdc");
            if (!Mathf.Approximately(hoehe, s.Drop.Height) || !Mathf.Approximately(speed, s.Drop.Speed) ||
                !Mathf.Approximately(delay, s.Drop.Delay) || !Mathf.Approximately(verz, s.Drop.Stagger) ||
                !Mathf.Approximately(chute, s.Drop.ChuteScale))
            {
                // The clamps are: height 5–2000 m, speed 0.5–80 m/s, delay and stagger zero or
                // more, chute scale 0.1–10.
                s.Drop.Height = Mathf.Clamp(hoehe, 5f, 2000f); s.Drop.Speed = Mathf.Clamp(speed, 0.5f, 80f);
                s.Drop.Delay = Mathf.Max(0f, delay); s.Drop.Stagger = Mathf.Max(0f, verz);
                s.Drop.ChuteScale = Mathf.Clamp(chute, 0.1f, 10f);
                Change(false, false, after: true);
            }
            bool sdown = Toggle(Loc.Tr("Mit Schirm", "With parachute"), s.Drop.Chute,
                Loc.Tr("Aus: die Kiste sinkt ohne Schirm.", "Off: the crate sinks without a parachute."));
            if (sdown != s.Drop.Chute) { s.Drop.Chute = sdown; Change(false, false, after: true); }

            // The fall time is height ÷ speed, with the speed floored at 0.5. Example: 200 m at 5
            // m/s gives 40 s.
            var falldauer = s.Drop.Height / Mathf.Max(0.5f, s.Drop.Speed);
            Muted(Loc.Tr(
                $"Fällt {s.Drop.Height:0} m in {falldauer:0} s, " + (s.Drop.Delay > 0f ? $"Start nach {s.Drop.Delay:0} s" : "Start sofort") +
                    (s.Drop.Stagger > 0f ? $", je Kiste bis {s.Drop.Stagger:0} s später." : "."),
                $"Falls {s.Drop.Height:0} m in {falldauer:0} s, " + (s.Drop.Delay > 0f ? $"starts after {s.Drop.Delay:0} s" : "starts right away") +
                    (s.Drop.Stagger > 0f ? $", each crate up to {s.Drop.Stagger:0} s later." : ".")));
            Hint(Loc.Tr("Im Editor steht alles am Landeplatz – der Fall läuft nur im Spiel oder mit „Im Editor abspielen“ (Abschnitt Bewegung eines Objekts).",
                "In the editor everything stands at the landing spot – the fall only plays in the game or with “Play in the editor” (in an object's Motion section)."));
            EndSection();
        }

        private void Umbenennen(ScatterSpec s)
        {
            var nn = TextRow(Loc.Tr("Name", "Name"), s.Name, "sname");
            // An unchanged name, or one that is empty or only spaces, is ignored. The old name
            // stays.
            if (nn == s.Name || string.IsNullOrWhiteSpace(nn)) return;
            // The seed is fixed before the new name is assigned, so FixedSeedOf sees the spec as
            // it was.
            if (s.Seed == 0) s.Seed = ScatterBuilder.FixedSeedOf(s);        // alte Splitter bleiben an ihren Baeumen
            s.Name = nn; Change(false, false, after: false);                // nichts neu bauen – der Name zaehlt im Spiel nicht
        }

        // --- Streuflaechen --------------------------------------------------------------------

        private void DrawScatterToolPanel(EditorTools tools)
        {
            // The same card serves both tools. Outline drawing and rectangle dragging differ only
            // in icon, title and hint.
            bool draw = tools.Current == EditorTools.Tool.DrawArea;
            BeginCard();
            var head = Line(24f);
            Icon(new Rect(head.x, head.y + 4f, 16f, 16f), draw ? IconId.Pencil : IconId.Scatter, Pal.Accent);
            Lbl(new Rect(head.x + 24f, head.y, head.width - 24f, head.height), draw ? Loc.Tr("Neue Fläche", "New area") : Loc.Tr("Neue Streufläche", "New scatter box"), _labelBold);
            Hint(draw
                ? Loc.Tr("Umriss Ecke für Ecke klicken, Rücktaste nimmt die letzte zurück, Enter oder Rechtsklick schließt. Gestreut wird, was hier gewählt ist.",
                    "Click the outline corner by corner – Backspace removes the last one, Enter or right-click closes it. What you pick here gets scattered inside.")
                : Loc.Tr("Rechteck aufziehen – auf Boden, Wand oder Decke. Gestreut wird, was hier gewählt ist.",
                    "Drag out a rectangle – on ground, wall or ceiling. What you pick here gets scattered inside."));
            Heading(Loc.Tr("Schnellstart", "Quick start"));
            // With no preset stored, the empty preset shows as selected. Picking one copies its
            // prefabs into a new list, so later picks in PrefabPicker leave the preset itself
            // unchanged.
            PresetChooser(ps => ps.Id == (string.IsNullOrEmpty(tools.DrawPreset) ? ScatterPresets.Empty.Id : tools.DrawPreset),
                ps => { tools.DrawPreset = ps.Id; tools.DrawPrefabs = ps.Prefabs.ToList(); }, true);
            // The count in the heading reflects the list PrefabPicker edits below.
            Heading(Loc.Tr("Bausteine", "Blocks"), tools.DrawPrefabs.Count == 0 ? Loc.Tr("keine – entsteht leer", "none – starts empty") : GuiText.Int(tools.DrawPrefabs.Count));
            PrefabPicker(tools.DrawPrefabs);
            EndCard();
            Spacer(10f);
        }

        // Baustein rechts auf das Zielrad ziehen → er kommt in den Abschnitt Bausteine dieser Flaeche.
        private void ScatterDropTarget(Rect area)
        {
            // A drop target appears only while a prefab is being dragged, a scatter area is
            // selected and a map is loaded.
            if (!Dragging(DragKind.Prefab) || EditorSession.SelectedKind.GetValueOrDefault() != ForgeTag.Kind.Scatter || !EditorSession.HasMap) return;
            int si = EditorSession.SelectedIndex;
            // A stale index outside the scatter list draws no target.
            if (si < 0 || si >= EditorSession.Map.Scatters.Count) return;
            ScatterDropZone(area, si);
        }
        private void ScatterDropZone(Rect area, int index)
        {
            DropZone(area, p => p.Kind == DragKind.Prefab, p =>
            {
                // The area is looked up by index when the drop happens, not when the zone is
                // drawn.
                var sp = EditorSession.Map.Scatters[index];
                // A block already in the area is refused with a message, and the list stays
                // unchanged.
                if (sp.Prefabs.Contains(p.Name))
                { EditorSession.Say(Loc.Tr("„" + p.Name + "“ ist schon in dieser Fläche.", "“" + p.Name + "” is already in this area."), 3f, true); return; }
                bool von_null = sp.Prefabs.Length == 0;              // erster Eintrag: Profil uebernehmen
                // The name is appended by building a new array. Existing order is kept.
                sp.Prefabs = sp.Prefabs.Concat(new[] { p.Name }).ToArray();
                // Profile and fitted defaults are applied only for the first block. Later drops
                // leave the area's placement settings as they are.
                if (von_null) { PlacementSetup.ApplyProfile(sp, PlacementProfiles.ForAll(sp.Prefabs)); PlacementSetup.FitDefaults(sp); }
                Change(false, false, after: true);                   // Flaeche bleibt Auswahl
                EditorSession.Say(Loc.Tr("„" + p.Name + "“ streut jetzt in „" + sp.Name + "“.", "“" + p.Name + "” now scatters in “" + sp.Name + "”."), 3f, true);
            });
        }
    }
}
