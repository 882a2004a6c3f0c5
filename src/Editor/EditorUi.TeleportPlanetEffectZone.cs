/*
 * Draws the inspector rows for teleporter hazards, gravity planets attached to objects, and effect
 * zones. Each drawing method reads a spec, shows rows through shared helpers such as BeginSection,
 * Slider, Toggle and Grid, writes any edited value back into the spec, and then calls Change.
 * Actions that touch the session, tools or camera are queued through Later instead of running
 * while rows are drawn. Nullable fields carry the defaults: a null TwoWay reads as one-way, a null
 * Visible as shown, a null Walk as walk-on, and a null Center as the object's pivot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    // ==== sections ============================================================

    private void DrawTeleport(HazardSpec h)
    {
        // Every section is built the same way: BeginSection returns whether it is open, and
        // EndSection is called only inside that branch. The summary shown beside the title
        // reflects the zone's current box size.
        if (BeginSection("hazard.tpzone", Loc.Tr("Eingang", "Entrance"), InSizeSummary(h.Size), true, IconId.Target)) {
            // Each side of the entrance box is held at 2 m or more.
            InHazardSize(h, 2, "tpsz");
            Hint(Loc.Tr("Wer diese Zone betritt, landet am Ziel. Rund oder frei zeichnen: Tab beim Aufziehen.",
                "Whoever enters this zone lands at the destination. Draw it round or free: Tab while drawing."));
            EndSection();
        }

        // A destination counts only as a full vector of at least three numbers. A null or shorter
        // array counts as missing, which also disables the fly-there button.
        var hasTarget = h.Target is { Length: >= 3 };
        // The summary compares TwoWay with true, so a null TwoWay is reported as one-way.
        if (BeginSection("hazard.tptarget", Loc.Tr("Ziel", "Destination"),
                hasTarget ? (h.TwoWay == true ? Loc.Tr("beidseitig", "two-way") : Loc.Tr("einseitig", "one-way")) : Loc.Tr("fehlt", "missing"), true, IconId.Route)) {
            if (hasTarget)
                Vector3Row(Loc.Tr("Ziel", "Destination"), h.Target, "tptgt", v => { h.Target = v; Change(); });
            else
                Callout(Loc.Tr("Noch kein Ziel – „Ziel setzen“ und in die Welt klicken.", "No destination yet – press “Set destination” and click into the world."), CalloutKind.Warn);
            // The index is read now, while the button is drawn, so the queued tool call still
            // targets that hazard even if the selection changes before it runs.
            var index = EditorSession.SelectedIndex;
            var act = IconButtons(new[]
            { (Loc.Tr("Ziel setzen", "Set destination"), IconId.Target, false,
                  Loc.Tr("Nächster Klick in die Welt setzt das Ziel (auf eigenen Boden).", "The next click into the world sets the destination (on your own ground)."))
            , (Loc.Tr("Hinfliegen", "Fly there"), IconId.Camera, false, Loc.Tr("Kamera zum Ziel", "Camera to the destination"))
            });
            // Button 0 arms the destination tool. Button 1 moves the camera only when a
            // destination exists; with no target, clicking it does nothing.
            if (act == 0)
                Later(() => Tools?.BeginTeleportTarget(index));
            else if (act == 1 && hasTarget)
            {
                // The world position is converted before queuing, so the lambda captures a
                // finished vector.
                var at = TerrainBuilder.Vec(h.Target);
                Later(() => Camera?.LookAt(at, 30f));
            }
            // A missing yaw is shown as 0, on a range of 0 to 360 degrees.
            var yaw = Slider(Loc.Tr("Blick danach", "Facing after"), h.TargetYaw ?? 0, 0, 360, "°");
            // The value is written only when the slider actually moved, so redrawing alone never
            // triggers Change. Writes are rounded to whole degrees: dragging to 123.6 stores 124.
            if (!Mathf.Approximately(yaw, h.TargetYaw ?? 0)) { h.TargetYaw = Mathf.Round(yaw); Change(writesFile: false); }
            var twoWay = Toggle(Loc.Tr("In beide Richtungen", "Both directions"), h.TwoWay == true,
                Loc.Tr("Am Ziel steht dieselbe Zone, die zurück zum Eingang bringt. Wer ankommt, muss sie erst einmal verlassen – kein Hin und Her.",
                    "The same zone stands at the destination and brings you back to the entrance. Arriving players must leave it once first – no ping-pong."));
            // After the first toggle, TwoWay holds an explicit true or false and is no longer
            // null.
            if (twoWay != (h.TwoWay == true)) { h.TwoWay = twoWay; Change(); }
            // Only an explicit false hides the rings. Null and true both show them.
            var shown = Toggle(Loc.Tr("Leuchtende Ringe zeigen", "Show glowing rings"), h.Visible != false,
                Loc.Tr("Aus: unsichtbare Falle – man merkt den Teleporter erst, wenn man drinsteht.",
                    "Off: an invisible trap – you only notice the teleporter once you're inside."));
            // Same compare-then-write pattern as above, so Change runs only on a real toggle.
            if (shown != (h.Visible != false)) { h.Visible = shown; Change(); }
            EndSection();
        }

        // This flag reads null as off. It also decides the section's fourth BeginSection argument
        // below.
        var hideOther = h.HideOther == true;
        if (BeginSection("hazard.tphide", Loc.Tr("Andere Seite ausblenden", "Hide the other side"),
                hideOther ? Loc.Tr("an", "on") : Loc.Tr("aus", "off"), hideOther, IconId.EyeOff))
        {
            var hide = Toggle(Loc.Tr("Andere Seite unsichtbar", "Other side invisible"), hideOther,
                Loc.Tr("Wer auf einer Seite ist, sieht die Gebiete der anderen Seite nicht (nur für ihn selbst; Kollider bleiben). Im Editor ist immer alles sichtbar.",
                    "Whoever is on one side doesn't see the areas of the other side (only for themselves; colliders stay). Everything stays visible in the editor."));
            if (hide != hideOther) { h.HideOther = hide; Change(); }
            if (hide)
            {
                // The group list is rebuilt from the whole map on every draw while this option is
                // on.
                var all = InAllGroups();
                if (all.Count == 0)
                    Callout(Loc.Tr("Noch keine Gebiete – lege im Reiter „Szene“ Gebiete an (z. B. „Oben“ und „Höhle“) und ordne dein Gelände zu.",
                        "No area groups yet – create groups in the “Scene” tab (e.g. “Above” and “Cave”) and assign your terrain to them."), CalloutKind.Warn);
                else
                {
                    InCaption(Loc.Tr("Seite A (Eingang)", "Side A (entrance)"), Loc.Tr("Leer = das Gebiet des Teleporters selbst.", "Empty = the teleporter's own area group."));
                    // Both sides share the same source list, so one group can be ticked on side A
                    // and side B together.
                    InGroupChips(all, h.GroupsA, list => { h.GroupsA = list; Change(); });
                    InCaption(Loc.Tr("Seite B (Ziel)", "Side B (destination)"), Loc.Tr("Diese Gebiete sieht man nur auf der Zielseite.", "These area groups are only visible on the destination side."));
                    InGroupChips(all, h.GroupsB, list => { h.GroupsB = list; Change(); });
                    // The warning fires when GroupsB is null or empty. InGroupChips stores null
                    // once the last chip is unticked, so both cases need to be caught here.
                    if ((h.GroupsB?.Count ?? 0) == 0)
                        Callout(Loc.Tr("Seite B hat noch kein Gebiet – dann wird auf der Zielseite nichts ausgeblendet.",
                            "Side B has no area group yet – then nothing is hidden on the destination side."), CalloutKind.Warn);
                }
            }
            EndSection();
        }
    }

    /// <summary>Every area group that exists in the scene – for the teleporter's chips.</summary>
    private static List<string> InAllGroups()
    {
        // Groups are collected from terrain, props, scatters and hazards, and empty or null group
        // names are skipped.
        var map = EditorSession.Map;
        // The set compares names ignoring case under the current culture. "Cave" and "cave"
        // therefore become one chip, keeping the spelling added first (terrain is scanned before
        // props, scatters and hazards), and the result comes out sorted.
        var all = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // With no map loaded, an empty list is returned, which leads to the "no area groups yet"
        // callout.
        if (map == null) return new List<string>();
        foreach (var item in map.Terrain)
            if (!string.IsNullOrEmpty(item.Group)) all.Add(item.Group);
        foreach (var item in map.Props)
            if (!string.IsNullOrEmpty(item.Group)) all.Add(item.Group);
        foreach (var item in map.Scatters)
            if (!string.IsNullOrEmpty(item.Group)) all.Add(item.Group);
        foreach (var item in map.Hazards)
            if (!string.IsNullOrEmpty(item.Group)) all.Add(item.Group);
        // A fresh list is returned, so callers never hold the internal set.
        return all.ToList();
    }

    /// <summary>Toggle chips for a list of area groups; apply gets the new list (null when empty).</summary>
    private void InGroupChips(List<string> all, List<string> chosen, Action<List<string>> apply)
    {
        // A null selection is treated as an empty one, so no chip starts ticked.
        var current = chosen ?? new List<string>();
        Chips(all, g => g, g => current.Contains(g), g =>
        {
            // The current list is copied, never mutated in place. The spec changes only through
            // apply.
            var next = new List<string>(current);
            // Remove returns false when the group was not ticked, so one line toggles it. With
            // ["Cave"], clicking "Above" gives ["Cave","Above"], and clicking "Cave" gives [].
            if (!next.Remove(g)) next.Add(g);
            // An empty result is passed on as null, so an emptied side reads the same as one never
            // set.
            apply(next.Count > 0 ? next : null);
        });
    }

    /// <summary>Size row for a hazard's box; min is the lower limit of each side.</summary>
    private void InHazardSize(HazardSpec h, float min, string id)
    {
        InSize3(Loc.Tr("Größe", "Size"), h.Size, id, v =>
        {
            // Each axis is clamped on its own to the range from min to 2000. With min 2, an entry
            // of 0.5 becomes 2 and 2500 becomes 2000.
            h.Size = new[] { Mathf.Clamp(v[0], min, 2000), Mathf.Clamp(v[1], min, 2000), Mathf.Clamp(v[2], min, 2000) };
            Change(true, false, true);
        });
    }

    /// <summary>
    /// An unknown type shows its raw string, and a null type shows as an empty label.
    /// </summary>
    private static string InHazardType(string type) => type switch
    {
        "wind" => Loc.Tr("Wind & Sturm", "Wind & storm"),
        "gloom" => Loc.Tr("Dunst", "Gloom"),
        "heat" => Loc.Tr("Sonnenhitze", "Sun heat"),
        "zone" => Loc.Tr("Effektzone", "Effect zone"),
        "wall" => Loc.Tr("Sperrwand", "Barrier wall"),
        "tornado" => Loc.Tr("Tornado", "Tornado"),
        "teleport" => "Teleporter",
        "water" => Loc.Tr("Wasser", "Water"),
        "lava" => "Lava",
        "air" => Loc.Tr("Luftblase", "Air bubble"),
        "river" => Loc.Tr("Wasserlauf", "Stream"),
        "lavaflow" => Loc.Tr("Lavastrom", "Lava flow"),
        _ => type ?? ""
    };

    /// <summary>
    /// Any type not listed falls back to the wind icon, and that includes "tornado".
    /// </summary>
    private static IconId InHazardIcon(string type) => type switch
    {
        "wind" => IconId.Wind,
        "gloom" => IconId.Cloud,
        "heat" => IconId.Sun,
        "zone" => IconId.Sparkle,
        "wall" => IconId.Wall,
        "teleport" => IconId.Target,
        "water" or "air" => IconId.Cloud,
        "lava" or "lavaflow" => IconId.Fire,
        "river" => IconId.Route,
        _ => IconId.Wind
    };

    /// <summary>Summary of a box's size as "w × h × d m".</summary>
    private static string InSizeSummary(float[] size) =>
        $"{InAt(size, 0, 0):0} × {InAt(size, 1, 0):0} × {InAt(size, 2, 0):0} m";

    // ==== effect zone =========================================================

    private static (string Label, float[] Tint, bool Normal)[] InDarkPresets() => new[]
    {
        (Loc.Tr("Neutral", "Neutral"), new float[] { 1f, 1f, 1f }, true),
        (Loc.Tr("Mondlicht", "Moonlight"), new float[] { 0.55f, 0.65f, 1f }, false),
        (Loc.Tr("Höhle warm", "Warm cave"), new float[] { 1f, 0.75f, 0.5f }, false),
        (Loc.Tr("Grünlich", "Greenish"), new float[] { 0.6f, 1f, 0.6f }, false),
        (Loc.Tr("Blutrot", "Blood red"), new float[] { 1f, 0.4f, 0.4f }, false),
    };

    /// <summary>Soft-edge row of an effect.</summary>
    private void InEdge(EffectSpec e)
    {
        // The slider starts from EdgeOf rather than the raw field, so an unset edge still shows a
        // value.
        var current = ForgeEffectZone.EdgeOf(e);
        var edge = Slider(Loc.Tr("Weicher Rand", "Soft edge"), current, 0, 60, "m");
        // Edits are stored in whole metres. For the "dark" kind, setting an edge also clears Fade
        // to null.
        if (!Mathf.Approximately(edge, current)) { e.Edge = Mathf.Round(edge); if (e.Kind == "dark") e.Fade = null; Change(true, false, true); }
        // Below 0.5 m the edge is described as hard. This lines up with the rounding, since any
        // such value is stored as 0.
        Muted(current < 0.5f ? Loc.Tr("hart – voll ab der Grenze", "hard – full right at the boundary")
            : Loc.Tr($"innen: an der Grenze 0, nach {current:0} m voll", $"inside: 0 at the boundary, full after {current:0} m"));
    }

    /// <summary>Gravity planet section of an object. Without a field it offers to attach
    /// a free field lying there, or to make the selection a planet.</summary>
    private void InPlanet(PlanetSpec planet, string unit = null)
    {
        // There are three cases: an existing field gets its full section; otherwise a free field
        // found at the selection can be attached or selected; and otherwise the selection can be
        // turned into a planet.
        if (planet != null)
        {
            InPlanetSection(planet, unit);
            return;
        }
        // A negative index means no free gravity field lies at the selection.
        var zone = EditorSession.PlanetFieldOfSelection();
        if (zone >= 0)
        {
            if (Button(Loc.Tr("Feld ans Objekt heften", "Attach field to the object"), Btn.Primary, IconId.Sparkle,
                    Loc.Tr("Hier liegt ein freies Schwerkraftfeld (Effektzone). Heften: Seine Einstellungen wandern an dieses Objekt – dann zieht das Feld beim Verschieben und Kopieren mit, die Zone verschwindet.",
                        "There's a free gravity field (effect zone) here. Attach: its settings move onto this object – then the field follows when you move or copy it, and the zone disappears.")))
                Later(() =>
                {
                    // A confirmation message appears only when attaching succeeded.
                    if (EditorSession.AttachZonePlanet(zone))
                        EditorSession.Say(Loc.Tr("Das Feld klebt jetzt am Objekt.", "The field now sticks to the object."));
                });
            if (Button(Loc.Tr("Planetenfeld wählen", "Select planet field"), Btn.Normal, IconId.Sparkle,
                    Loc.Tr("Die Effektzone mit dem Schwerkraftfeld wählen – Radius, Kugel oder Kasten und Stärke stehen in ihrem Inspektor.",
                        "Select the effect zone with the gravity field – radius, sphere or box and strength are in its Inspector.")))
                Later(() =>
                {
                    // The selection is replaced rather than extended, so only the zone hazard ends
                    // up selected.
                    EditorSession.ClearSelection();
                    EditorSession.Selection.Add(new Sel(ForgeTag.Kind.Hazard, zone));
                });
            return;
        }
        if (Button(Loc.Tr("Planet daraus machen", "Make it a planet"), Btn.Normal, IconId.Sparkle,
                Loc.Tr("Hängt ein Schwerkraftfeld als Kugel an die Auswahl: Spieler laufen rundherum (auch kopfüber) und klettern daran. Das Feld klebt am Objekt – Verschieben, Kopieren und Bewegung nehmen es mit. Mehrere Teile werden dafür zu einem Verbund.",
                    "Attaches a gravity field as a sphere to the selection: players walk all the way around (upside down too) and climb on it. The field sticks to the object – moving, copying and motion take it along. Several parts become one group for this.")))
            Later(() =>
            {
                // A null result ends quietly. An empty string means a free field was created for a
                // mixed selection. Any other string is the name the field now sticks to, and it is
                // spliced into the message.
                var made = EditorSession.MakePlanet();
                if (made == null) return;
                EditorSession.Say(made.Length == 0
                    ? Loc.Tr("Freies Schwerkraftfeld angelegt (gemischte Auswahl) – Radius im Inspektor der Zone.",
                        "Free gravity field added (mixed selection) – radius in the zone's Inspector.")
                    : Loc.Tr("Planet: Das Feld klebt an " + made + " – Radius im Inspektor, mit P ausprobieren.",
                        "Planet: the field sticks to " + made + " – radius in the Inspector, try it with P."));
            });
    }

    private void InPlanetSection(PlanetSpec p, string unit)
    {
        // Only a radius above zero means a sphere. A null or non-positive radius means a box.
        var sphere = p.Radius is > 0;
        var walk = p.Walk != false;
        // Radius and walk mode are packed into one integer key, (radius << 1) | walk, and the
        // callback unpacks it. For R 25 with walking the key is 51, which decodes as 51 >> 1 = 25
        // and 51 & 1 = 1. A box uses -1, giving -2 | 1 = -1, and -1 >> 1 stays -1, which reads as
        // "Box".
        var open = BeginSection("planet", Loc.Tr("Planet", "Planet"), Txt("planet.sum", (sphere ? Mathf.RoundToInt(p.Radius.Value) : -1) << 1 | (walk ? 1 : 0), k =>
        {
            var r = (int)(k >> 1);
            return (r >= 0 ? $"R {r} m" : Loc.Tr("Kasten", "Box")) + " · " + ((k & 1) != 0 ? Loc.Tr("darauf laufen", "walk on it") : Loc.Tr("nur anziehen", "pull only"));
        }), true, IconId.Sparkle);
        if (!open) return;
        Grid(new[] { (Loc.Tr("Kugel", "Sphere"), true), (Loc.Tr("Kasten", "Box"), false) }, 2, x => x.Item1, x => x.Item2 == sphere, x => Later(() =>
        {
            // Picking the shape that is already active does nothing.
            if (x.Item2 == sphere) return;
            if (x.Item2)
            {
                // Box to sphere: smallest inside radius of the box so the sphere covers exactly
                // the old box.
                var r = p.Size is { Length: >= 3 } ? Mathf.Min(p.Size[0], Mathf.Min(p.Size[1], p.Size[2])) * 0.5f : 30f;
                // The radius is never below 2. For a box of 40 × 60 × 80 it becomes 20; without a
                // valid size it falls back to 30.
                p.Radius = Mathf.Max(2, Mathf.Round(r));
            }
            else
            {
                // Sphere to box: a cube of the old diameter.
                var d = (p.Radius ?? 30) * 2;
                // Without a radius the cube defaults to 60 m per side.
                p.Size = new[] { d, d, d };
                // Clearing Radius is what makes the sphere test above read false on the next draw.
                p.Radius = null;
            }
            // Planet edits call Change without writing the file, as do every other planet row in
            // this section.
            Change(writesFile: false);
        }), true);
        if (sphere)
        {
            // This branch runs only when sphere is true, so Radius.Value is known to be set here.
            var radius = Slider(Loc.Tr("Feldradius", "Field radius"), p.Radius.Value, 2, 400, "m");
            if (!Mathf.Approximately(radius, p.Radius.Value)) { p.Radius = Mathf.Round(radius); Change(writesFile: false); }
        }
        else
            InSize3(Loc.Tr("Kasten", "Box"), p.Size ?? new[] { 60f, 60f, 60f }, "plsz", v =>
            {
                // Box sides are clamped to between 2 and 800 m. A missing Size is shown as a 60 m
                // cube until it is first edited.
                p.Size = new[] { Mathf.Clamp(v[0], 2f, 800f), Mathf.Clamp(v[1], 2f, 800f), Mathf.Clamp(v[2], 2f, 800f) };
                Change(writesFile: false);
            });
        Grid(new[] { (Loc.Tr("Darauf laufen", "Walk on it"), true), (Loc.Tr("Nur anziehen", "Pull only"), false) }, 2, x => x.Item1, x => x.Item2 == walk, x =>
        {
            // Walking is the default, so choosing it stores null. Only "pull only" writes an
            // explicit false.
            if (x.Item2 != walk) { p.Walk = x.Item2 ? null : false; Change(writesFile: false); }
        }, true);
        Muted(walk
            ? Loc.Tr("Spieler richten sich zum Zentrum aus und laufen rundherum, die Kamera dreht mit.",
                "Players align to the center and walk all the way around, the camera turns along.")
            : Loc.Tr("Spieler und Gegenstände werden zum Zentrum gezogen, Spieler bleiben aber aufrecht wie sonst – man fällt hin, läuft aber nicht an den Seiten.",
                "Players and items are pulled toward the center, but players stay upright as usual – you fall onto it but don't walk on its sides."));
        Vector3Row(Loc.Tr("Zentrum (Versatz)", "Center (offset)"), p.Center ?? InZero3, "plc_obj", v =>
        {
            // An offset within 0.001 m of zero on every axis is stored as null, so the center
            // falls back to the pivot.
            var off = Mathf.Abs(v[0]) < 0.001f && Mathf.Abs(v[1]) < 0.001f && Mathf.Abs(v[2]) < 0.001f;
            p.Center = off ? null : new[] { v[0], v[1], v[2] };
            Change(writesFile: false);
        });
        Muted(p.Center == null ? Loc.Tr("Zentrum = Drehpunkt des Objekts (violettes Kreuz in der Ansicht).", "Center = the object's pivot (violet cross in the view).")
                               : Loc.Tr("Versatz in m vom Drehpunkt, dreht mit dem Objekt. 0 / 0 / 0 = Drehpunkt.", "Offset in m from the pivot, turns with the object. 0 / 0 / 0 = pivot."));
        // The slider works in percent, from 0 to 300, with the stored amount clamped to 0–3 for
        // display. The result is snapped to 5 % steps: 137 % becomes 137 / 5 = 27.4, rounds to 27,
        // and is stored as 1.35.
        var amount = Mathf.Round(Slider(Loc.Tr("Stärke", "Strength"), Mathf.Clamp(p.Amount, 0f, 3f) * 100, 0, 300, "%") / 5f) * 0.05f;
        if (!Mathf.Approximately(amount, p.Amount)) { p.Amount = amount; Change(writesFile: false); }
        // An unset planet edge is shown and compared as 10 m.
        var edge = p.Edge ?? 10f;
        var soft = Slider(Loc.Tr("Weicher Rand", "Soft edge"), edge, 0, 60, "m");
        // The edge is stored in whole metres, and only when the slider moved.
        if (!Mathf.Approximately(soft, edge)) { p.Edge = Mathf.Round(soft); Change(writesFile: false); }
        Muted(edge < 0.5f ? Loc.Tr("hart – voll ab der Grenze", "hard – full right at the boundary")
            : Loc.Tr($"innen: an der Grenze 0, nach {edge:0} m voll", $"inside: 0 at the boundary, full after {edge:0} m"));
        Hint(Loc.Tr("Wie in Super Mario Galaxy, und das Feld klebt an diesem Eintrag: Verschieben, Kopieren, Bewegung und Löschen nehmen es mit. Spieler laufen rundherum, auch kopfüber, und klettern daran; Gegenstände, Seile, NPCs und Wasserläufe folgen der Schwerkraft. Spieler wirken nur mit P bzw. „Hier spielen“.",
            "Like Super Mario Galaxy, and the field sticks to this entry: moving, copying, motion and deleting take it along. Players walk all the way around, upside down too, and climb on it; items, ropes, NPCs and streams follow the gravity. Players are only affected with P or “Play here”."));
        // MakePlanetScatter returns a negative value when the field has not been built yet, which
        // selects the save-or-rebuild message.
        if (Button(Loc.Tr("Streufläche auf diesem Planeten", "Scatter area on this planet"), Btn.Normal, IconId.Globe,
                Loc.Tr("Neue Fläche rund um den Planeten: Strahlen von außen zur Mitte, Bausteine aufrecht zum Planeten. Danach Bausteine anhaken und unter „Planet“ die Form wählen (Kappe, Ring, Vieleck).",
                    "New area all around the planet: rays from outside toward the center, blocks upright to the planet. Then tick blocks and pick the shape under “Planet” (cap, ring, polygon).")))
            Later(() => EditorSession.Say(EditorSession.MakePlanetScatter(unit) >= 0
                ? Loc.Tr("Planeten-Fläche angelegt – jetzt Bausteine anhaken.", "Planet area created – now tick blocks.")
                : Loc.Tr("Das Feld ist noch nicht gebaut – erst speichern bzw. neu aufbauen.", "The field isn't built yet – save or rebuild first.")));
        // The removal message appears only when RemovePlanet reports success.
        if (Button(Loc.Tr("Planet entfernen", "Remove planet"), Btn.Normal, IconId.Close, Loc.Tr("Nimmt das Schwerkraftfeld weg – das Objekt bleibt.", "Removes the gravity field – the object stays.")))
            Later(() => { if (EditorSession.RemovePlanet(unit)) EditorSession.Say(Loc.Tr("Planet entfernt.", "Planet removed."), 3f, true); });
        EndSection();
    }

    /// <summary>The hazard that owns this effects list, or null.</summary>
    private static HazardSpec InOwnerHazard(List<EffectSpec> effects)
    {
        // The owner is found by reference identity, not by comparing contents, so only the exact
        // list instance held by a hazard matches. A missing map, hazard list or effects list gives
        // null.
        var map = EditorSession.Map;
        if (map?.Hazards == null || effects == null) return null;
        foreach (var h in map.Hazards) if (h != null && ReferenceEquals(h.Effects, effects)) return h;
        return null;
    }

    private static string EffectLabel(string kind)
    {
        // This is a linear search through EffectKinds. An unknown kind shows its raw string.
        foreach (var entry in EffectKinds) if (entry.Kind == kind) return Loc.Tr(entry.NameG, entry.NameE);
        return kind;
    }

    /// <summary>The effect zone: its shape (box, outline or sphere) and size, its effects
    /// and its music.</summary>
    private void DrawEffectZone(HazardSpec h)
    {
        // A sphere zone's radius is half the diameter reported by HazardBuilder. The summary shows
        // it to one decimal.
        var sphere = HazardBuilder.IsSphereZone(h);
        var radius = HazardBuilder.SphereDiameter(h) * 0.5f;
        var open = BeginSection("hazard.effectzone", Loc.Tr("Zone", "Zone"),
            sphere ? "R " + UiNum(radius, "0.#") + " m" : InSizeSummary(h.Size), true, IconId.Sparkle);
        if (open)
        {
            // The first choice is labelled "Outline" once six or more outline values exist, and
            // "Box" otherwise. Either way it stands for "not a sphere".
            var drawn = h.Outline is { Length: >= 6 };
            // The wanted shape is copied into a local before queuing, so the deferred switch uses
            // the value that was clicked.
            Grid(new[] { (drawn ? Loc.Tr("Grundriss", "Outline") : Loc.Tr("Quader", "Box"), false), (Loc.Tr("Kugel", "Sphere"), true) },
                2, x => x.Item1, x => x.Item2 == sphere, x => { var want = x.Item2; Later(() => InSetZoneSphere(h, want)); },
                true, x => x.Item2 ? Loc.Tr("Kugel um die Position: wirkt überall, wo der Abstand zur Mitte kleiner als der Radius ist – etwa als Hülle um einen Planeten.",
                    "Sphere around the position: works wherever the distance to the center is less than the radius – e.g. as a shell around a planet.")
                : Loc.Tr("Quader um die Position (rund oder frei gezeichnet: Grundriss).",
                    "Box around the position (drawn round or free: outline)."));
            if (sphere)
                InZoneSphere(h, radius);
            else
            {
                InHazardSize(h, 2, "zsz");
                Hint(Loc.Tr("Um die Position zentriert; wirkt auf Spieler darin. In der Welt: Seitengriffe ziehen = eine Seite verschieben (die gegenüber bleibt, Strg = 0,5-m-Raster), 3 = drehen, 4 oder Umschalt+Rad = ganze Zone größer/kleiner. Regen, Schnee und Sturm sind eigene Zonen daneben.",
                    "Centered on the position; affects players inside. In the world: drag the side handles = move one side (the opposite one stays, Ctrl = 0.5 m grid), 3 = rotate, 4 or Shift+wheel = whole zone bigger/smaller. Rain, snow and storms are separate zones next to it."));
            }
            EndSection();
        }

        // A list is created if missing, so the summary and InEffects always get one, and it is the
        // instance the hazard itself holds. That is the reference InOwnerHazard matches against.
        h.Effects ??= new List<EffectSpec>();
        if (BeginSection("hazard.effects", Loc.Tr("Effekte", "Effects"), InEffectsSummary(h.Effects), true, IconId.Sparkle))
        {
            InEffects(h.Effects, heading: false);
            EndSection();
        }

        // Unlike the planet rows, music changes are passed to Change with writesFile: true.
        ZoneMusic("hazard.music", h.Music, m => { h.Music = m; Change(writesFile: true); }, nested: false);
    }

    /// <summary>Switch a zone between its drawn outline and a ball around the position.
    /// A sphere is one uniform diameter stored in Size; switching keeps the visible size
    /// (a box's longer ground side, or the old ball's diameter) so nothing jumps.</summary>
    private void InSetZoneSphere(HazardSpec h, bool want)
    {
        // Asking for the shape the zone already has is a no-op.
        if (want == HazardBuilder.IsSphereZone(h)) return;
        if (want)
        {
            // The ball's diameter is taken from the larger ground side, X or Z; height is ignored.
            // A zone without a valid size uses 60.
            var d = h.Size is { Length: >= 3 } ? Mathf.Max(h.Size[0], h.Size[2]) : 60f;
            // The diameter is snapped to 0.5 m and held between 1 and 2000. A ground side of 55.3
            // becomes Round(110.6) / 2 = 55.5.
            d = Mathf.Clamp(Mathf.Round(d * 2f) / 2f, 1f, 2000);
            h.Shape = "sphere";
            h.Size = new[] { d, d, d };
            // The drawn outline is dropped, so the zone becomes a plain sphere.
            h.Outline = null;
        }
        else
        {
            // Going back keeps the ball's diameter as a cube of equal sides, so the visible extent
            // stays the same.
            var d = HazardBuilder.SphereDiameter(h);
            h.Shape = null;
            h.Size = new[] { d, d, d };
        }
        // Change is called once after either direction, with the same arguments InHazardSize uses
        // for size edits.
        Change(true, false, true);
    }
}
