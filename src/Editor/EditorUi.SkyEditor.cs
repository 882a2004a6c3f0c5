/*
 * Draws the editor's sky panel for a map. DrawSky first chooses a scope: -1 for the whole map, or
 * a stage slot kept in _skyScope. It then passes the chosen SkySpec to DrawSkyEditor, which both
 * scopes share. For the map scope, MpOverrides lists the stage skies and sky zones that take
 * precedence. Small edits change the SkySpec in place and then call the done callback, which marks
 * the map dirty. Structural changes are routed through Later: replacing a sky, adding or removing
 * a stage sky, or switching scope. The colour pickers keep their selected slot in _skyColorSlot
 * and _skyNightSlot, which persist between frames.
 */
using System;
using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using static LorviNex.Editor.ForgeTag;
using static LorviNex.GuiText;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi : MonoBehaviour
    {
        /// <summary>
        /// The sky of the whole map, and for each stage separately if you want that. A stage's
        /// own sky starts as a copy of the map's and fades in when the campfire before it is lit.
        /// Under the editor sit the stage skies and sky zones that override the map's sky.
        /// </summary>
        private void DrawSky(PeakMap map)
        {
            // The section summary is only computed on repaint passes; on other passes BeginSection
            // receives null and the string building is skipped.
            string summary = null;
            if (IsRepaint)
            {
                // A stage without its own sky shows the map's sky in the summary, because that is
                // what applies there.
                if (_skyScope >= 0)
                    summary = SegmentFocus.Label(_skyScope) + " · " +
                              MpSkySummary(StageSky(map, _skyScope) ?? map.Base.Sky);
                else
                {
                    int own = MpOverrideCount(map);
                    // For example, two stage skies plus one sky zone give " · 3 override" after
                    // the map sky's summary.
                    summary = MpSkySummary(map.Base.Sky) +
                              (own > 0 ? Loc.Tr($" · {own} überschreiben", $" · {own} override") : "");
                }
            }
            if (!BeginSection("mp.sky", Loc.Tr("Himmel", "Sky"), summary, false, IconId.Sun))
                return;

            // Slot -1 stands for the whole map; only stages with slots 0 to 4 that are not
            // switched off are added.
            var scopes = new List<(string Name, int Slot)>
                { (Loc.Tr("Alle Etappen", "All stages"), -1) };
            foreach (var slot in SegmentFocus.Ordered())
                if (slot >= 0 && slot < 5 && !SegmentFocus.IsOff(slot))
                    scopes.Add((SegmentFocus.Label(slot), slot));
            // The scope chips only appear when at least two stages are selectable, or when a stage
            // scope is already active so the user can get back to the map.
            if (scopes.Count > 2 || _skyScope >= 0)
            {
                // If the chosen stage was switched off or fell outside the list, the scope falls
                // back to the whole map.
                if (!scopes.Exists(x => x.Slot == _skyScope))
                    _skyScope = -1;
                MpChips(scopes, x => x.Name, x => x.Slot == _skyScope,
                    x => x.Slot < 0
                        ? Loc.Tr("Himmel der ganzen Karte – gilt überall, wo nichts anderes ihn überschreibt.",
                                 "The whole map's sky – applies wherever nothing overrides it.")
                        : Loc.Tr("Eigener Himmel dieser Etappe – blendet nach dem Lagerfeuer über. ● = hat einen.",
                                 "This stage's own sky – fades in after the campfire. ● = has one."),
                    x => _skyScope = x.Slot, Loc.Tr("Gilt für", "Applies to"));
            }

            if (_skyScope < 0)
            {
                // Only the map's editor gets the darkness section, since darkness always applies
                // to the whole map.
                DrawSkyEditor(map.Base.Sky, sky => map.Base.Sky = sky, "mp", darkness: true,
                              done: () => Dirty(()=>map));
                // The reset button only appears while the map has its own sky; null means the
                // game's own sky.
                if (map.Base.Sky != null &&
                    Button(Loc.Tr("Himmel zurücksetzen", "Reset sky"), Btn.Normal, IconId.Undo,
                           Loc.Tr("Zurück zum Himmel des Spiels mit Tag-Nacht-Wechsel.",
                                  "Back to the game's sky with its day-night cycle."), 28f))
                    Later(()=>Dirty(()=>map, () => map.Base.Sky = null));
                MpOverrides(map);
            }
            else
            {
                // Stage skies are stored under the stage's name, not its slot number; StageSky and
                // MpOverrides use the same mapping.
                string key = SegmentPlacer.Name(_skyScope);
                var st = StageSky(map, _skyScope);
                if (st == null)
                {
                    Callout(Loc.Tr($"{SegmentFocus.Label(_skyScope)} hat keinen eigenen Himmel – hier gilt der Himmel der Karte.",
                                   $"{SegmentFocus.Label(_skyScope)} has no sky of its own – the map's sky applies here."),
                            CalloutKind.Info);
                    // The Skies dictionary is created on first use. The new entry is a clone of
                    // the map's sky, or an empty SkySpec when the map uses the game's sky, so the
                    // stage starts out looking the same.
                    if (Button(Loc.Tr("Eigenen Himmel für diese Etappe", "Own sky for this stage"), Btn.Normal, IconId.Plus,
                               Loc.Tr("Startet als Kopie des Kartenhimmels. Beim Anzünden des Lagerfeuers davor blendet das Spiel hinüber.",
                                      "Starts as a copy of the map's sky. Lighting the campfire before it fades over."), 28f))
                        Later(()=>Dirty(()=>map, () => (map.Base.Skies ??= new Dictionary<string, SkySpec>())[key] = map.Base.Sky == null
                            ? new SkySpec() : ForgeSky.Clone(map.Base.Sky)));
                }
                else
                {
                    Callout(Loc.Tr($"Überschreibt den Himmel der Karte, solange {SegmentFocus.Label(_skyScope)} läuft. Himmelszonen gehen für den Spieler darin vor.",
                                   $"Overrides the map's sky while {SegmentFocus.Label(_skyScope)} runs. Sky zones take precedence for the player inside them."),
                            CalloutKind.Info);
                    // The stage editor replaces the dictionary entry under the same key; darkness
                    // is off because it cannot differ per stage.
                    DrawSkyEditor(st, sky => map.Base.Skies[key] = sky, "st", darkness: false,
                                  done: () => Dirty(()=>map));
                    // An unset fade is shown and treated as 8 seconds. The value is only written
                    // when the slider actually moved.
                    float fade = Slider(Loc.Tr("Überblenden", "Fade"), st.Fade ?? 8f, 0f, 30f, "s");
                    if (!Mathf.Approximately(fade, st.Fade ?? 8f))
                    {
                        // Snaps to half seconds, for example 7.3 → round(14.6) = 15 → 7.5.
                        st.Fade = Mathf.Round(fade * 2f) / 2f;
                        Dirty(()=>map);
                    }
                    Hint(Loc.Tr("Im Editor zeigt die Sicht oben auf diese Etappe ihren Himmel. Im Spiel blendet er über, sobald das Spiel die Etappe nach dem Lagerfeuer einschaltet.",
                                "In the editor, viewing this stage (top) shows its sky. In game it fades in once the game switches the stage on after the campfire."));
                    if (Button(Loc.Tr("Wie die Karte", "Same as the map"), Btn.Normal, IconId.Undo,
                               Loc.Tr("Eigenen Himmel dieser Etappe entfernen.", "Remove this stage's own sky."), 28f))
                        Later(()=>Dirty(()=>map, () => map.Base.Skies.Remove(key)));
                }
            }
            EndSection();
        }

        /// <summary>
        /// Returns null for a null map or Base, a missing dictionary, a negative slot, or a stage
        /// with no entry. Callers read null as "the map's sky applies".
        /// </summary>
        private static SkySpec StageSky(PeakMap map, int slot) =>
            map?.Base?.Skies != null && slot >= 0 &&
            map.Base.Skies.TryGetValue(SegmentPlacer.Name(slot), out var sky) ? sky : null;

        /// <summary>
        /// Counts every stage sky entry plus every hazard that IsSkyZone accepts; null maps and
        /// lists count as zero.
        /// </summary>
        private static int MpOverrideCount(PeakMap map)
        {
            int n = map?.Base?.Skies?.Count ?? 0;
            if (map?.Hazards != null)
                foreach (var h in map.Hazards)
                    if (IsSkyZone(h))
                        n++;
            return n;
        }

        /// <summary>
        /// A hazard only counts as a sky zone if it is of type "zone" and at least one non-null
        /// effect has kind "sky" with an actual Sky set.
        /// </summary>
        internal static bool IsSkyZone(HazardSpec h) =>
            h?.Type == "zone" && h.Effects != null &&
            h.Effects.Exists(e => e != null && e.Kind == "sky" && e.Sky != null);

        /// <summary>
        /// What overrides this sky: the stage skies and the sky zones. Each line opens the thing
        /// the override comes from, a stage's sky for editing or a zone selected and framed.
        /// </summary>
        private void MpOverrides(PeakMap map)
        {
            // The same count feeds the heading, so it matches the number of buttons drawn below.
            int n = MpOverrideCount(map);
            if (n == 0)
            {
                Muted(Loc.Tr("Nichts überschreibt diesen Himmel. Eigene Himmel: oben eine Etappe wählen oder eine Effektzone mit „Himmel“ setzen.",
                             "Nothing overrides this sky. Own skies: pick a stage above or place an effect zone with “Sky”."));
                return;
            }
            Heading(Loc.Tr("Überschrieben von", "Overridden by"), Int(n));
            if (map.Base.Skies != null)
                foreach (var e in map.Base.Skies)
                {
                    // Maps the stored name back to a slot. Unknown names show the raw key, and
                    // clicking them sets the scope to -1, which stays on the map view.
                    int slot = SegmentPlacer.SlotOfName(e.Key);
                    string name = slot >= 0 ? SegmentFocus.Label(slot) : e.Key;
                    if (Button(Loc.Tr($"Etappe {name} · {MpSkySummary(e.Value)}", $"Stage {name} · {MpSkySummary(e.Value)}"),
                               Btn.Normal, IconId.Island,
                               Loc.Tr("Diesen Etappen-Himmel bearbeiten", "Edit this stage sky"), 28f))
                        Later(() => _skyScope = slot);
                }
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
                if (IsSkyZone(map.Hazards[i]))
                {
                    // In C# a for-loop variable is one variable shared by every iteration, so
                    // without this copy the deferred action would see i after the loop ended.
                    int index = i;                          // a lambda keeps the loop variable
                    var sky = map.Hazards[i].Effects.Find(e => e != null && e.Kind == "sky");
                    if (Button(Loc.Tr($"Zone {SkyZoneName(map.Hazards[i], i)} · {MpSkySummary(sky.Sky)}",
                                      $"Zone {SkyZoneName(map.Hazards[i], i)} · {MpSkySummary(sky.Sky)}"),
                               Btn.Normal, IconId.Sparkle,
                               Loc.Tr("Zone auswählen und hinfliegen", "Select the zone and fly there"), 28f))
                        Later(() =>
                        {
                            // Selects the hazard, then frames the camera on a box built from its
                            // position and size; the 1.2 is passed to Frame unchanged.
                            EditorSession.Select(Kind.Hazard, index, false);
                            var h = map.Hazards[index];
                            Camera.Frame(new Bounds(TerrainBuilder.Vec(h.Pos), TerrainBuilder.Vec(h.Size)), 1.2f);
                        });
                }
        }

        /// <summary>
        /// A blank group falls back to a 1-based number, for example index 0 gives "Sky zone 1".
        /// </summary>
        internal static string SkyZoneName(HazardSpec h, int index) =>
            string.IsNullOrWhiteSpace(h.Group)
            ? Loc.Tr($"Himmelszone {index + 1}", $"Sky zone {index + 1}")
            : h.Group;

        /// <summary>
        /// One sky, shared by the whole map (“mp”) and by a stage (“st”): the ids keep the two
        /// editors' sections and colour slots apart.
        /// <para>
        /// The unset state is the game's own sky with its day-night cycle.
        /// </para>
        /// </summary>
        private void DrawSkyEditor(SkySpec sky, Action<SkySpec> replace, string id, bool darkness, Action done)
        {
            Heading(Loc.Tr("Vorlage", "Preset"), Loc.Tr("wirkt sofort", "applies live"));
            var presets = ForgeSky.Presets;
            if (id != "mp")   // only the map's sky can fall back to the game's own
                presets = Array.FindAll(presets, p => p.Sky != null);
            // Three presets per row. A preset is highlighted when both the sky and the preset are
            // null, or when the sky's Preset matches its name. Picking one replaces the whole
            // SkySpec with a fresh copy.
            Grid(presets, 3, p => p.Label,
                 p => (sky == null && p.Sky == null) || (sky != null && sky.Preset == p.Name),
                 p => Later(() =>
                 {
                     replace(ForgeSky.PresetCopy(p.Name));
                     done();
                 }), true, null);
            // Nothing below this is drawn for an unset sky. In stage scope this branch is never
            // reached, because a stage sky only gets here once it exists.
            if (sky == null)
            {
                Hint(Loc.Tr("Der Himmel des Spiels mit seinem Tag-Nacht-Wechsel. Eine Vorlage wählen oder einen eigenen Himmel anlegen.",
                            "The game's own sky with its day-night cycle. Pick a preset or create your own sky."));
                if (Button(Loc.Tr("Eigenen Himmel anlegen", "Create a custom sky"), Btn.Normal, IconId.Plus,
                           Loc.Tr("Startet mit den Werten des Spiels; jeder lässt sich einzeln ändern.",
                                  "Starts from the game's values; you can change each one individually."), 28f))
                    Later(() =>
                    {
                        replace(new SkySpec());
                        done();
                    });
                return;
            }

            // Time of day and pace. "Pace 1.0" means the game's own: one day in about ten minutes.
            float speed = sky.TimeSpeed ?? (sky.Time.HasValue ? 0f : 1f);
            if (BeginSection(id + ".sky.time", Loc.Tr("Tageszeit", "Time of day"),
                             IsRepaint ? MpTimeSummary(sky, speed) : null, true, IconId.None))
            {
                bool fixedOn = sky.Time.HasValue;
                bool wantFixed = Toggle(Loc.Tr("Feste Tageszeit", "Fixed time of day"), fixedOn,
                                        Loc.Tr("Beginnt bei einer festen Uhrzeit; bei Tempo 0 bleibt sie dort stehen.",
                                               "Starts at a set time; at speed 0 it stays there."));
                // The toggle only acts when its state differs from the stored Time, and it applies
                // the change through Later.
                if (wantFixed != fixedOn)
                    Later(() =>
                    {
                        // Switching on starts at noon with speed 0. Switching off clears Time but
                        // leaves TimeSpeed as it was.
                        sky.Time = wantFixed ? 12f : (float?)null;
                        if (wantFixed)
                            sky.TimeSpeed = 0f;
                        done();
                    });
                if (sky.Time.HasValue)
                {
                    float t = Slider(Loc.Tr("Uhrzeit", "Time"), sky.Time.Value, 0f, 24f, "h");
                    if (!Mathf.Approximately(t, sky.Time.Value))
                    {
                        // Snaps to quarter hours, for example 13.1 → round(52.4) = 52 → 13.0.
                        // Moving the slider detaches the sky from its preset.
                        sky.Time = Mathf.Round(t * 4f) / 4f;
                        sky.Preset = null;
                        done();
                    }
                    // Quick picks for the fixed time. A chip is highlighted when the stored time
                    // approximately equals its value, and its tooltip is the clock text from
                    // MpClock.
                    var times = new (string Name, float Value)[]
                    {
                        (Loc.Tr("Morgen", "Morning"), 7f), (Loc.Tr("Mittag", "Noon"), 12f),
                        (Loc.Tr("Abend", "Evening"), 18.2f), (Loc.Tr("Nacht", "Night"), 23.5f),
                    };
                    MpChips(times, x => x.Name, x => Mathf.Approximately(sky.Time.Value, x.Value), x => MpClock(x.Value),
                            x =>
                            {
                                sky.Time = x.Value;
                                done();
                            }, null);
                }

                float timeSpeed = Slider(Loc.Tr("Tempo", "Speed"), speed, 0f, 10f, "×");
                if (!Mathf.Approximately(timeSpeed, speed))
                {
                    // Snaps to tenths, for example 2.34 → round(23.4) = 23 → 2.3.
                    sky.TimeSpeed = Mathf.Round(timeSpeed * 10f) / 10f;
                    done();
                }
                Hint(Loc.Tr("Tempo 0 = Zeit steht, 1 = wie im Spiel (ein Tag in ~10 min).", "Speed 0 = time stands still, 1 = as in the game (one day in about 10 min)."));
                EndSection();
            }

            if (BeginSection(id + ".sky.colors", Loc.Tr("Himmelsfarben", "Sky colors"),
                             IsRepaint ? MpColorSummary(sky) : null, false, IconId.None))
            {
                // The slot buttons set _skyColorSlot; the colour row below then edits whichever
                // slot is selected.
                MpSkySlots(sky);
                // The colour row's id includes the editor id and the slot key, so the map and
                // stage editors and the three slots each keep their own row state.
                ColorRow(SlotValue(sky, _skyColorSlot), v =>
                {
                    SetSlot(sky, _skyColorSlot, v);
                    sky.Preset = null;
                    done();
                }, id + "sky" + _skyColorSlot, edit: true);
                // Blend is shown as 1 while unset. The setter only stores the value, and done is
                // passed separately to LookSlider.
                LookSlider(Loc.Tr("Überblendung", "Blend"), sky.Blend, 1f, 0f, 1f,
                    v =>
                    {
                        sky.Blend = v;},
                    done);
                Hint(Loc.Tr("Erst oben die Stelle wählen, dann ihre Farbe. Überblendung = wie stark die eigenen Farben den Spielhimmel ersetzen.",
                            "First pick a spot above, then its color. Blend = how strongly your colors replace the game's sky."));
                EndSection();
            }
            if (BeginSection(id + ".sky.sun", Loc.Tr("Sonne & Dunst", "Sun & haze"), IsRepaint ? MpSunSummary(sky) : null, false, IconId.None))
            {
                Lbl(Line(18f), Loc.Tr("Sonnenfarbe", "Sun color"), _status);
                // Colour edits here clear Preset, so the preset chips stop highlighting once the
                // sky is customised.
                ColorRow(sky.SunColor, v =>
                {
                    sky.SunColor = v;
                    sky.Preset = null;
                    done();
                }, id + "skysun", edit: true);
                LookSlider(Loc.Tr("Sonnenstärke", "Sun intensity"), sky.SunIntensity, 1f, 0f, 3f,
                    v =>
                    {
                        sky.SunIntensity = v;},
                    done);
                LookSlider(Loc.Tr("Dunst", "Haze"), sky.Haze, 0f, 0f, 1f,
                    v =>
                    {
                        sky.Haze = v;},
                    done);
                EndSection();
            }
            if (BeginSection(id + ".sky.night", Loc.Tr("Sterne & Weltall", "Stars & space"), IsRepaint ? MpNightSummary(sky) : null, false, IconId.None))
            {
                LookSlider(Loc.Tr("Weltall", "Space"), sky.Space, 0f, 0f, 1f,
                    v =>
                    {
                        sky.Space = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Schwarzer Weltraum statt Himmel und Wolken, wie im Nadir. Solange Sterne und Polarlicht unten nicht eingestellt sind, bringt er die des Spiels mit (beide zusammen, grün).",
                    "Black space instead of sky and clouds, like in the Nadir. As long as stars and aurora below are not set, it brings the game's own (both together, green)."));
                float space = sky.Space ?? 0f;
                // Stars and aurora show the current Space value while unset, which matches the
                // tooltips' "Empty = same as Space".
                LookSlider(Loc.Tr("Sterne", "Stars"), sky.Stars, space, 0f, 1f,
                    v =>
                    {
                        sky.Stars = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Eigene Sterne mit eigener Farbe – ersetzen die Sterne des Spiels (auch die normalen Nachtsterne). Leer = wie „Weltall“.",
                    "Own stars with their own color – they replace the game's stars (including the normal night stars). Empty = same as “Space”."));
                LookSlider(Loc.Tr("Polarlicht", "Aurora"), sky.Aurora, space, 0f, 1f,
                    v =>
                    {
                        sky.Aurora = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Eigenes Polarlicht mit zwei Farben (Saum unten, Spitzen oben) – ersetzt das grüne des Spiels. Leer = wie „Weltall“.",
                    "Own aurora with two colors (lower hem, upper tips) – replaces the game's green one. Empty = same as “Space”."));
                LookSlider(Loc.Tr("Sternschnuppen", "Shooting stars"), sky.Meteors, 0f, 0f, 1f,
                    v =>
                    {
                        sky.Meteors = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Wie oft eine Sternschnuppe über den Himmel zieht (1 = alle paar Sekunden).",
                    "How often a shooting star crosses the sky (1 = every few seconds)."));
                LookSlider(Loc.Tr("Milchstraße", "Milky Way"), sky.MilkyWay, 0f, 0f, 1f,
                    v =>
                    {
                        sky.MilkyWay = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Leuchtendes Band quer über den Himmel mit dichteren Sternen und dunklen Staubbändern.",
                    "A glowing band across the sky with denser stars and dark dust lanes."));
                LookSlider(Loc.Tr("Sternennebel", "Nebula"), sky.Nebula, 0f, 0f, 1f,
                    v =>
                    {
                        sky.Nebula = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Farbige Gasschwaden zwischen den Sternen, aus zwei Farben gemischt.",
                    "Colored gas clouds between the stars, mixed from two colors."));
                LookSlider(Loc.Tr("Bewegung", "Motion"), sky.Drift, 0.5f, 0f, 1f,
                    v =>
                    {
                        sky.Drift = v;},
                    done);
                Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
                    "Wie lebendig der Nachthimmel ist: Der Sternenhimmel dreht sich langsam, Sterne funkeln, das Polarlicht wabert und pulsiert, der Nebel treibt. 0 = fast starr.",
                    "How lively the night sky is: the starry sky slowly turns, stars twinkle, the aurora ripples and pulses, the nebula drifts. 0 = almost still."));

                Heading(Loc.Tr("Farben", "Colors"), null);
                MpNightSlots(sky);
                // Works like the sky colour row, but driven by _skyNightSlot and the night-slot
                // mapping.
                ColorRow(NightSlotValue(sky, _skyNightSlot), v =>
                {
                    SetNightSlot(sky, _skyNightSlot, v);
                    sky.Preset = null;
                    done();
                }, id + "night" + _skyNightSlot, edit: true);
                Hint(Loc.Tr("Erst die Stelle wählen, dann ihre Farbe („Original“ = Vorgabe). Sichtbar, sobald es dunkel ist – am besten mit „Weltall“ oder einer Nachtzeit. Gilt je Himmel: Karte, Etappe oder Himmelszone.",
                            "Pick a spot first, then its color (“Original” = default). Visible once it's dark – best with “Space” or a night time. Applies per sky: map, stage or sky zone."));
                EndSection();
            }

            // Only the map's editor continues past here; stage editors end after the night
            // section.
            if (!darkness)
                return;
            // The summary shows the light as a percentage only when Ambient is set and below
            // 0.999, for example 0.35 gives "light 35 %"; otherwise it reads "off".
            if (BeginSection(id + ".sky.dark", Loc.Tr("Dunkelheit", "Darkness"), !IsRepaint ? null :
                             sky.Ambient.HasValue && sky.Ambient.Value < 0.999f
                                 ? Loc.Tr($"Licht {UiNum(sky.Ambient.Value * 100f, "0.##")} %",
                                          $"light {UiNum(sky.Ambient.Value * 100f, "0.##")} %")
                                 : Loc.Tr("aus", "off"), false, IconId.None))
            {
                LookSlider(Loc.Tr("Licht der Welt", "World light"), sky.Ambient, 1f, 0f, 1f,
                    v => sky.Ambient = v >= 0.999f ? (float?)null : v, done);
                Lbl(Line(18f), Loc.Tr("Farbton der Dunkelheit", "Tint of the darkness"), _status);
                ColorRow(sky.AmbientColor, v =>
                {
                    sky.AmbientColor = v;
                    done();
                }, id + "skyamb", edit: true);
                Hint(Loc.Tr("Dunkelt das Licht auf der ganzen Karte ab (0 = stockdunkel) – für Nachtkarten mit Taschenlampe. Der Farbton wirkt umso stärker, je dunkler es ist (bläulich = Mondlicht). Einzelne Bereiche: Effektzone mit „Dunkelheit“. Sturm, Kälte und Pilze bleiben, wie sie sind. Gilt immer für die ganze Karte, nicht je Etappe oder Himmelszone.",
                            "Dims the light on the whole map (0 = pitch black) – for night maps with flashlights. The tint gets stronger the darker it is (bluish = moonlight). Single areas: effect zone with “Darkness”. Storms, cold and mushrooms stay as they are. Always applies to the whole map, not per stage or sky zone."));
                EndSection();
            }
        }

        /// <summary>
        /// The three sky colour slots as buttons, each with its swatch; clicking one opens it in
        /// the colour row below.
        /// </summary>
        private void MpSkySlots(SkySpec sky)
        {
            // The keys are what SlotValue and SetSlot look up; the names are only display text.
            var slots = new (string Key, string Name)[]
            {
                ("top", Loc.Tr("Oben", "Top")), ("mid", Loc.Tr("Mitte", "Middle")),
                ("bottom", Loc.Tr("Horizont", "Horizon")),
            };
            var rect = Line(24f);
            // Three buttons share the row with two 4-pixel gaps, for example a 308-pixel row gives
            // w = 100 at offsets 0, 104 and 208.
            float w = (rect.width - 8f) / 3f;
            string wantSlot = null;
            for (int i = 0; i < slots.Length; i++)
            {
                var (key, name) = slots[i];
                string value = SlotValue(sky, key);
                // The active style marks the slot currently shown in the colour row.
                var style = _skyColorSlot == key ? _chipActive : _chip;
                var r = new Rect(rect.x + i * (w + 4f), rect.y, w, 24f);
                if (IsRepaint && Hover(r))
                    Tip(r, MpSlotTip(name, value));
                // The button is drawn with no content; its swatch and label are drawn by hand on
                // repaint below.
                if (GUI.Button(r, GUIContent.none, style))
                    wantSlot = key;
                if (IsRepaint)
                {
                    // The name and the colour box draw together, centred as one.
                    float label = Mathf.Max(0f, SizeOf(style, name).x - style.padding.horizontal);
                    // The left edge centres a 12-pixel swatch, a 5-pixel gap and the label. For
                    // example, a 100-pixel button with a 40-pixel label starts at r.x + 21.5, but
                    // never left of the style's padding.
                    float left = Mathf.Max(r.x + style.padding.left,
                                           r.x + (r.width - 12f - 5f - label) * 0.5f);
                    MpSwatch(new Rect(left, r.y + (r.height - 12f) * 0.5f, 12f, 12f), value);
                    // The text rect starts right after the swatch and gap, shifted back by
                    // padding.left, the same amount taken off the measured label width.
                    float textLeft = left + 12f + 5f - style.padding.left;
                    DrawButtonContent(new Rect(textLeft, r.y, r.xMax - textLeft, r.height),
                                      name, style, IconId.None, TextAnchor.MiddleLeft);
                }
            }
            LayoutSpace(2f);
            // The click is only applied after the loop, so all three buttons in this pass are
            // drawn against the same active slot.
            if (wantSlot != null)
                _skyColorSlot = wantSlot;
        }

        /// <summary>Display name of one night slot, for its picker chip.</summary>
        private static string NightSlotLabel(string key) => key switch
        {
            "stars" => Loc.Tr("Sterne", "Stars"),
            "auroraLow" => Loc.Tr("Saum", "Aurora low"),
            "auroraHigh" => Loc.Tr("Spitzen", "Aurora top"),
            "meteors" => Loc.Tr("Schnuppen", "Meteors"),
            "milkyWay" => Loc.Tr("Milchstraße", "Milky Way"),
            "nebula" => Loc.Tr("Nebel 1", "Nebula 1"),
            _ => Loc.Tr("Nebel 2", "Nebula 2"),
        };

        /// <summary>
        /// Reads the colour string for a night slot. Any key not listed falls through to the second
        /// nebula colour, the same mapping SetNightSlot and NightSlotDefault use.
        /// </summary>
        private static string NightSlotValue(SkySpec s, string key) => key switch
        {
            "stars" => s.StarColor,
            "auroraLow" => s.AuroraColor,
            "auroraHigh" => s.AuroraColor2,
            "meteors" => s.MeteorColor,
            "milkyWay" => s.MilkyWayColor,
            "nebula" => s.NebulaColor,
            _ => s.NebulaColor2,
        };

        /// <summary>
        /// Writes the colour for a night slot, with the same key mapping as NightSlotValue,
        /// including the fallthrough to the second nebula colour.
        /// </summary>
        private static void SetNightSlot(SkySpec s, string key, string v)
        {
            switch (key)
            {
                case "stars": s.StarColor = v; break;
                case "auroraLow": s.AuroraColor = v; break;
                case "auroraHigh": s.AuroraColor2 = v; break;
                case "meteors": s.MeteorColor = v; break;
                case "milkyWay": s.MilkyWayColor = v; break;
                case "nebula": s.NebulaColor = v; break;
                default: s.NebulaColor2 = v; break;
            }
        }

        /// <summary>
        /// Picks the ForgeStarSky default colour for a night slot, with unknown keys again falling
        /// to the second nebula default.
        /// </summary>
        private static string NightSlotDefault(string key)
        {
            var c = key == "stars" ? ForgeStarSky.DefStar
                : key == "auroraLow" ? ForgeStarSky.DefAuroraLow
                : key == "auroraHigh" ? ForgeStarSky.DefAuroraHigh
                : key == "meteors" ? ForgeStarSky.DefMeteor
                : key == "milkyWay" ? ForgeStarSky.DefMilky
                : key == "nebula" ? ForgeStarSky.DefNebula
                : ForgeStarSky.DefNebula2;
            // Formats as "#RRGGBB"; alpha is dropped because ToHtmlStringRGB omits it.
            return "#" + ColorUtility.ToHtmlStringRGB(c);
        }
    }
}
