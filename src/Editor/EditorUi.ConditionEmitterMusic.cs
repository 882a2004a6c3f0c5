/*
 * Draws editor sections with Unity's immediate-mode GUI for four things: a visibility condition,
 * an emitter's throw settings, the map's background and game music, and per-zone music. Each draw
 * method opens a collapsible section with BeginSection and returns at once when that call is
 * false; otherwise it closes the section with EndSection. Edits are written straight into the spec
 * objects and followed by Change. Lookups used on every GUI pass are cached and recomputed only
 * when Time.frameCount moves on or the map instance changes. Most game-music edits are queued
 * through Later rather than applied in the middle of a pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Returns the flags that dialogs on the map set. The set is built by
    /// ForgeFlagGate.SetByDialogs once per frame and reused for later GUI passes in that same
    /// frame.
    /// </summary>
    private HashSet<string> MapFlagSet(Format.PeakMap map)
    {
        // A rebuild is needed when there is no cache yet, when a new frame has started, or when a
        // different map object is passed. The map check is by reference, so swapping in another
        // map rebuilds the set even within the same frame.
        if (_flagSet == null || _flagSetFrame != Time.frameCount || !ReferenceEquals(_flagSetMap, map))
        {
            _flagSet = ForgeFlagGate.SetByDialogs(map);
            _flagSetMap = map;
            _flagSetFrame = Time.frameCount;
        }
        return _flagSet;
    }

    /// <summary>
    /// Fills the flag and counter chip lists with the same per-frame cache as MapFlagSet. DrawWhen
    /// reads _whenFlags and _whenCounters right after calling this, so it must run first.
    /// </summary>
    private void WhenListsRefresh()
    {
        var map = EditorSession.Map;
        // The cache is still valid only if it exists, was built this frame, and was built for the
        // same map instance.
        if (_whenFlags != null && _whenListsFrame == Time.frameCount && ReferenceEquals(_whenListsMap, map)) return;
        _whenFlags = DlgAllFlags();
        _whenCounters = DlgAllCounters();
        _whenListsMap = map;
        _whenListsFrame = Time.frameCount;
    }

    /// <summary>The condition UI of anything that may be hidden in game: the text field
    /// plus chips of this map's flags/counters and a check of the flags nothing
    /// on this map sets.
    /// <paramref name="networked"/> additionally warns that networked things
    /// can't be hidden.</summary>
    private void DrawWhen(string when, Action<string> set, string id, bool networked = false)
    {
        // A whitespace-only condition counts as none. The header then shows "always", and the chip
        // highlights and warnings below are skipped.
        bool has = !string.IsNullOrWhiteSpace(when);
        // When the section is collapsed nothing is drawn, and EndSection is not called because
        // BeginSection returned false.
        if (!BeginSection("when", Loc.Tr("Nur sichtbar, wenn …", "Only visible when …"),
                has ? when.Trim() : Loc.Tr("immer", "always"), has, IconId.Eye)) return;
        // A null condition is shown as an empty string and compared as one, so set fires only when
        // the text really changes.
        var nw = TextRow(Loc.Tr("Bedingung", "Condition"), when ?? "", id + "when");
        if (nw != (when ?? "")) set(nw);
        Muted(Loc.Tr("Im Spiel gibt es das Objekt nur, solange die Bedingung gilt: flag:name = gemerkt (von einem Gespräch, einer Interaktion mit E oder einem Zonen-Auslöser), !flag:name = noch nicht, count:glocken>=3 = Zähler „glocken“ steht auf mindestens 3. Mehrere mit & (und: alle müssen gelten) oder | (oder: eine reicht) verbinden – & bindet stärker. Leer = immer da. Im Editor bleibt alles sichtbar – ausprobieren mit P.",
            "In game the object only exists while the condition holds: flag:name = remembered (by a conversation, an E interaction or a zone trigger), !flag:name = not yet, count:bells>=3 = counter “bells” is at least 3. Join several with & (and: all must hold) or | (or: one is enough) – & binds tighter. Empty = always there. In the editor everything stays visible – try it with P."));
        WhenListsRefresh();
        var mine = _whenFlags;
        if (mine.Count > 0)
        {
            InCaption(Loc.Tr("Merker dieser Karte", "Flags of this map"), Loc.Tr("Anklicken setzt „flag:name“ – für „noch nicht“ ein ! davor.", "Click to use “flag:name” – put ! in front for “not yet”."));
            // A flag chip is highlighted when the flag is among those ForgeFlagGate.FlagsIn parses
            // from the condition, compared case-insensitively. A click hands the current text to
            // WhenSetFlag and stores the result.
            Chips(mine, f => f, f => has && ForgeFlagGate.FlagsIn(when).Contains(f, StringComparer.OrdinalIgnoreCase), f => set(WhenSetFlag(when, f)), null);
        }

        var myCounters = _whenCounters;
        if (myCounters.Count > 0)
        {
            InCaption(Loc.Tr("Zähler dieser Karte", "Counters of this map"), Loc.Tr("Anklicken setzt „count:name>=1“ – die Zahl im Feld oben anpassen.", "Click to use “count:name>=1” – adjust the number in the field above."));
            // Unlike the flag chips, the counter highlight uses a case-insensitive substring test
            // on the raw condition text for "count:" plus the name, not the parsed terms.
            Chips(myCounters, c => c, c => has && when.IndexOf("count:" + c, StringComparison.OrdinalIgnoreCase) >= 0, c => set(WhenSetCounter(when, c)), null);
        }

        if (has)
        {
            // The warnings below are only worked out when a condition exists. They compare its
            // flags with the per-frame set of flags that dialogs on this map set.
            var setByDialogs = MapFlagSet(EditorSession.Map);
            // Dialog variants are marked f#variant – one missing flag note per
            // flag name, not one per variant (some packs keep many).
            var unseen = ForgeFlagGate.FlagsIn(when).Where(f => !ForgeFlagGate.IsSet(setByDialogs, f))
                .Select(f => f.Contains('#') ? f[..f.LastIndexOf('#')] : f).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Example: "flag:door#a & flag:door#b" with neither set. Both become "door" after the
            // last '#' is cut off, so the warning names "door" once. A name such as "a#b#c" keeps
            // "a#b".
            if (unseen.Count > 0)
            {
                var names = string.Join(", ", unseen.Select(f => Loc.Tr($"„{f}“", $"“{f}”")));
                Callout(Loc.Tr($"Nichts auf dieser Karte setzt bzw. zählt {names} (Gespräch, Interaktion mit E, Zonen-Auslöser) – die Bedingung ändert sich im Spiel nie.",
                    $"Nothing on this map sets or counts {names} (conversation, E interaction, zone trigger) – the condition never changes in game."), CalloutKind.Warn);
            }
            // Any parsed term without a Flag brings up this note, however many such terms there
            // are.
            if (ForgeFlagGate.Parse(when).Any(t => t.Flag == null))
            {
                Callout(Loc.Tr("Hier wirken nur flag:name, !flag:name und count:name>=n. item:… prüft nur ein Gespräch oder eine Interaktion – hier gilt es als erfüllt.",
                    "Only flag:name, !flag:name and count:name>=n work here. item:… is only checked in conversations or interactions – here it counts as met."), CalloutKind.Warn);
            }

            // This note is added on top of any others and does not change the stored condition.
            if (networked) Callout(Loc.Tr("Gegenstände und Koffer sind vernetzt und lassen sich nicht ausblenden – die Bedingung wirkt hier nicht.", "Items and luggage are networked and can't be hidden – the condition has no effect here."), CalloutKind.Warn);
        }
        EndSection();
    }

    // ---- emitter (thrower) ---------------------------------------------------

    private void DrawEmit(PropSpec p)
    {
        // A null Emit means the emitter is off. The toggle below creates or clears it.
        var e = p.Emit;
        // The summary is only built on the repaint pass and is null on the others. The interval is
        // shown with at most one decimal, e.g. 2.25 s is shown as "2.3".
        string sum = !IsRepaint ? null : e != null ? Loc.Tr($"{InPrimLabel(e.Prefab)} alle {InDec(e.Interval, "0.#")} s", $"{InPrimLabel(e.Prefab)} every {InDec(e.Interval, "0.#")} s") : Loc.Tr("aus", "off");
        if (!BeginSection("emit", Loc.Tr("Werfer", "Emitter"), sum, e != null, IconId.Sparkle)) return;
        bool on = Toggle(Loc.Tr("Wirft im Takt Kopien mit Physik ab", "Throws copies with physics at a set interval"), e != null, Loc.Tr("Z. B. Kugeln, die einen Hang hinunterrollen.", "E.g. balls rolling down a slope."));
        // When the toggle flips, the spec is replaced. Switching on creates an EmitSpec with a
        // pink look and a hit of knockback 25 and fall 1; switching off clears it. The method then
        // ends the section and returns, so nothing else in this pass draws against the old spec.
        // InKeepOpen keeps the section unfolded.
        if (on != (e != null))
        {
            InKeepOpen("emit", true);
            p.Emit = on ? new EmitSpec { Look = new LookSpec { Color = "pink" }, Hit = new HitSpec { Knockback = 25, Fall = 1 } } : null;
            Change(); EndSection(); return;
        }
        if (e == null) { EndSection(); return; }

        // What the thrower throws: a real asset straight from the block palette
        // (or, without one, the basic shape above) and the extra random pick list.
        var thrown = e.Prefab;
        // This is null when Tools is null or nothing is being placed. In that case both buttons
        // for the picked block stay hidden.
        var picked = Tools?.PlacingPrefab;
        InCaption(Loc.Tr("Form", "Shape"), null);
        Grid(InEmitShapes, 3, InPrimLabel, x => thrown == x, x => { e.Prefab = x; Change(); });
        // The name is only listed for prefabs outside the "prim:" shapes, because the grid above
        // already marks a chosen shape.
        if (!string.IsNullOrEmpty(thrown) && !thrown.StartsWith("prim:", StringComparison.Ordinal)) KeyValue(Loc.Tr("Wirft", "Throws"), thrown);
        if (!string.IsNullOrEmpty(picked) && picked != thrown
            && Button(Loc.Tr($"→ „{InPrimLabel(picked)}“ werfen", $"→ Throw “{InPrimLabel(picked)}”"), false, IconId.Box,
                Loc.Tr("Den gerade gewählten Baustein werfen statt einer Grundform", "Throw the currently picked block instead of a basic shape"))) { e.Prefab = picked; Change(); }
        // This is read before the add button, so a block added in this pass shows in the "Random
        // from" row on the next pass.
        bool fromPicks = e.Prefabs is { Length: > 0 };
        if (fromPicks)
            KeyValue(Loc.Tr("Zufällig aus", "Random from"), string.Join(", ", e.Prefabs!));
        // The add button is hidden once the picked block is already in the random list, so each
        // block appears only once through this button.
        if (!string.IsNullOrEmpty(picked) && (e.Prefabs == null || Array.IndexOf(e.Prefabs, picked) < 0)
            && Button(Loc.Tr($"+ „{InPrimLabel(picked)}“ zur Auswahl", $"+ “{InPrimLabel(picked)}” to the mix"), false, IconId.Plus,
                Loc.Tr("Je Wurf wird zufällig einer der gesammelten Bausteine geworfen (bei allen Spielern gleich).", "Each throw picks one of the collected blocks at random (the same for all players).")))
        {
            // With no list yet, the list starts from the single Prefab. For example, shape A plus
            // picked block B gives [A, B], so the first add already mixes two entries.
            var picks = new List<string>(e.Prefabs ?? new[] { e.Prefab });
            picks.Add(picked);
            e.Prefabs = picks.ToArray();
            Change();
        }
        // Clearing the list goes back to the single Prefab, which stays as it was.
        if (fromPicks && Button(Loc.Tr("Nur noch einen Baustein", "Back to one block"), false, IconId.Close)) { e.Prefabs = null; Change(); }

        bool rocks = Toggle(Loc.Tr("Felsbrocken – stürzt wie ein Wackelstein", "Boulders – fall like a shaky block"), e.RockPhysics,
            Loc.Tr("Sturzkörper aus der sichtbaren Form, der Host rechnet und alle sehen dieselbe Bahn; Treffer aus „Stoß“. Bleibt liegen, bis die Lebensdauer abläuft, dann zerbirst er.", "Body from the visible shape, the host simulates and everyone sees the same path; hits from “Hit”. Stays where it lands until its lifetime ends, then shatters."));
        // The toggle is stored through the Physics string, "rock" or null. The rest of the method
        // reads e.RockPhysics.
        if (rocks != e.RockPhysics) { e.Physics = rocks ? "rock" : null; Change(); }
        // Rolling only applies to rock physics, so the toggle is hidden otherwise and e.Roll stays
        // as it was.
        if (e.RockPhysics)
        {
            bool roll = Toggle(Loc.Tr("Rollt den Hang hinab", "Rolls down the slope"), e.Roll, Loc.Tr("Runder Sturzkörper mit wenig Reibung: Der Brocken springt auf und rollt weiter, statt nach dem Aufprall liegen zu bleiben (Kegelbahn).", "Round body with little friction: the boulder bounces and keeps rolling instead of stopping after the impact (bowling lane)."));
            if (roll != e.Roll) { e.Roll = roll; Change(); }
        }
        bool ranged = Toggle(Loc.Tr("Größe in Metern (von–bis)", "Size in metres (from–to)"), e.Size != null,
            Loc.Tr("Größte Ausdehnung wie bei den Streuflächen – Spiel-Felsen sind sonst sehr verschieden groß.", "Largest extent like the scatter areas – game rocks otherwise differ hugely in size."));
        // Switching the range on starts it at 1.5 to 3 m. Switching it off clears it, and the
        // single Scale slider takes over.
        if (ranged != (e.Size != null)) { e.Size = ranged ? new[] { 1.5f, 3f } : null; Change(); }
        if (e.Size is { Length: >= 2 })
        {
            float s0 = Slider(Loc.Tr("Größe ab", "Size from"), e.Size[0], 0.3f, 12f, "m");
            float s1 = Slider(Loc.Tr("Größe bis", "Size up to"), e.Size[1], 0.3f, 12f, "m");
            // Only one end is applied per pass, and values are rounded to 0.1 m. The 0.04
            // threshold ignores changes smaller than half that step. The pair keeps from ≤ to. For
            // example, from [1.5, 3], dragging "from" to 4.26 gives [4.3, 4.3], and dragging "to"
            // below "from" pulls "from" down with it.
            if (Mathf.Abs(s0 - e.Size[0]) > 0.04f) { e.Size = new[] { Mathf.Round(s0 * 10) / 10f, Mathf.Max(e.Size[1], Mathf.Round(s0 * 10) / 10f) }; Change(); }
            else if (Mathf.Abs(s1 - e.Size[1]) > 0.04f) { e.Size = new[] { Mathf.Min(e.Size[0], Mathf.Round(s1 * 10) / 10f), Mathf.Round(s1 * 10) / 10f }; Change(); }
        }
        else
        {
            // Without a metre range the throw is scaled by a factor from 0.2 to 8, rounded to one
            // decimal.
            float sc = Slider(Loc.Tr("Größe", "Size"), e.Scale, 0.2f, 8f, "×");
            if (!Mathf.Approximately(sc, e.Scale)) { e.Scale = Mathf.Round(sc * 10) / 10f; Change(); }
        }
        float iv = Slider(Loc.Tr("Takt", "Interval"), e.Interval, 0.3f, HpCapH, "s");
        if (!Mathf.Approximately(iv, e.Interval)) { e.Interval = Mathf.Round(iv * 10) / 10f; Change(); }
        // An end interval of 0 turns the escalation off. Its slider starts at 0, while the base
        // interval starts at 0.3 s.
        float iv2 = Slider(Loc.Tr("Takt am Ende", "Interval at the end"), e.IntervalEnd, 0, HpCapH, "s");
        if (Mathf.Abs(iv2 - e.IntervalEnd) > 0.04f)
        {
            e.IntervalEnd = Mathf.Round(iv2 * 10) / 10f;
            // Setting an end interval while no ramp-up exists gives a ramp-up of 180 s, so the
            // escalation has a duration at once.
            if (e.IntervalEnd > 0 && e.Ramp <= 0) e.Ramp = 180;
            Change();
        }
        // The tooltip is attached to the rect of the last control, which is the end-interval
        // slider.
        Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Steigerung: Der Takt wandert über „Anlauf“ Sekunden von „Takt“ zu diesem Wert – der Steinschlag wird dichter. 0 = immer gleich.", "Escalation: the interval moves from “Interval” to this value over “Ramp-up” seconds – the rockfall gets denser. 0 = always the same."));
        if (e.IntervalEnd > 0)
        {
            float rmp = Slider(Loc.Tr("Anlauf", "Ramp-up"), e.Ramp, 10, 600, "s");
            // The ramp-up is snapped to 5 s steps. For example, dragging to 183 gives round(36.6)
            // × 5 = 185.
            if (Mathf.Abs(rmp - e.Ramp) > 0.9f) { e.Ramp = Mathf.Round(rmp / 5) * 5; Change(); }
        }
        // A stored count of 0 or less is shown and compared as 1. It is only overwritten once the
        // slider is moved to another whole number.
        int cs = Mathf.RoundToInt(Slider(Loc.Tr("Brocken je Wurf", "Pieces per throw"), Mathf.Max(1, e.Count), 1, 12, ""));
        if (cs != Mathf.Max(1, e.Count)) { e.Count = cs; Change(); }
        bool area = Toggle(Loc.Tr("Abwurf-Fläche statt Punkt", "Release area instead of a point"), e.Area != null,
            Loc.Tr("Jeder Brocken an einer anderen Stelle der Fläche (Breite × Tiefe um den Wurfpunkt, gedreht wie der Werfer).", "Each piece at another spot of the area (width × depth around the spawn point, turned like the emitter)."));
        // Switching the area on starts it at 20 m wide and 4 m deep. Switching it off goes back to
        // a single release point.
        if (area != (e.Area != null)) { e.Area = area ? new[] { 20f, 4f } : null; Change(); }
        if (e.Area is { Length: >= 2 })
        {
            float a0 = Slider(Loc.Tr("Breite", "Width"), e.Area[0], 0, 120, "m");
            float a1 = Slider(Loc.Tr("Tiefe", "Depth"), e.Area[1], 0, 60, "m");
            // Both sides are rounded to whole metres and written together whenever either one
            // moves by more than 0.4 m.
            if (Mathf.Abs(a0 - e.Area[0]) > 0.4f || Mathf.Abs(a1 - e.Area[1]) > 0.4f) { e.Area = new[] { Mathf.Round(a0), Mathf.Round(a1) }; Change(); }
        }
        float spin = Slider(Loc.Tr("Taumeln", "Tumble"), e.Spin, 0, 360, "°/s");
        // The tumble is stored in whole degrees per second, and changes under 0.9 are ignored.
        if (Mathf.Abs(spin - e.Spin) > 0.9f) { e.Spin = Mathf.Round(spin); Change(); }
        Vector3Row(Loc.Tr("Anstoß m/s", "Velocity m/s"), e.Velocity, "emvel", v => { e.Velocity = v; Change(); });
        Vector3Row(Loc.Tr("Wurfpunkt", "Spawn offset"), e.SpawnOffset, "emoff", v => { e.SpawnOffset = v; Change(); });
        float spr = Slider(Loc.Tr("Streuung", "Spread"), e.Spread, 0, 45, "°");
        if (!Mathf.Approximately(spr, e.Spread)) { e.Spread = Mathf.Round(spr); Change(); }
        // The lifetime is stored in whole seconds between 1 and 60.
        float lt = Slider(Loc.Tr("Lebensdauer", "Lifetime"), e.Lifetime, 1, 60, "s");
        if (!Mathf.Approximately(lt, e.Lifetime)) { e.Lifetime = Mathf.Round(lt); Change(); }
        int mx = Mathf.RoundToInt(Slider(Loc.Tr("Höchstens", "Max count"), e.Max, 1, 30, ""));
        if (mx != e.Max) { e.Max = mx; Change(); }
        float em = Slider(Loc.Tr("Masse", "Mass"), e.Mass, 1, 500, "kg");
        if (!Mathf.Approximately(em, e.Mass)) { e.Mass = Mathf.Round(em); Change(); }
        float bo = Slider(Loc.Tr("Federn", "Bounce"), e.Bounce, 0, 1, "");
        // Bounce is kept between 0 and 1 and rounded to hundredths, e.g. 0.456 becomes 0.46.
        if (!Mathf.Approximately(bo, e.Bounce)) { e.Bounce = Mathf.Round(bo * 100) / 100f; Change(); }
        string mat = TextRow(Loc.Tr("Material der Würfe", "Material of throws"), e.Material ?? "", "emmat");
        // Blank text clears the material back to null. Other text is stored trimmed.
        if (mat != (e.Material ?? "")) { e.Material = string.IsNullOrWhiteSpace(mat) ? null : mat.Trim(); Change(); }
        string[] emMats = { "M_Rock_peak Snow", "M_Rock", "M_Basalt", "M_Rock_Volcano" };
        // Clicking the chip that is already selected sets the material back to null. Any other
        // chip replaces it.
        Grid(emMats, 4, x => x.Replace("M_", ""), x => x == e.Material, x => { e.Material = e.Material == x ? null : x; Change(); },
            hover: x => Loc.Tr("Spiel-Material der geworfenen Felsen (nochmal klicken = wie der Baustein)", "Game material of the thrown rocks (click again = as the block)"));
        string snd = TextRow(Loc.Tr("Klang beim Abwurf", "Release sound"), e.Sound ?? "", "emsnd");
        // Sound edits, like the music edits below, call Change with all three arguments false,
        // unlike the other emitter fields.
        if (snd != (e.Sound ?? "")) { e.Sound = string.IsNullOrWhiteSpace(snd) ? null : snd.Trim(); Change(false, false, false); }
        if (e.RockPhysics)
        {
            string brk = TextRow(Loc.Tr("Klang beim Zerbersten", "Shatter sound"), e.BreakSound ?? "", "embrk");
            if (brk != (e.BreakSound ?? "")) { e.BreakSound = string.IsNullOrWhiteSpace(brk) ? null : brk.Trim(); Change(false, false, false); }
        }
        // These presets only set the release sound. Unlike the material grid, clicking a selected
        // preset again does not clear it.
        string[] sfxW = { "game:SFXI ScoutMaster Climb 2", "game:SFXI Bridge Break 5", "game:SFXI Piton Break 1" };
        Grid(sfxW, 3, x => x.Replace("game:SFXI ", ""), x => x == e.Sound, x => { e.Sound = x; Change(false, false, false); },
            hover: x => Loc.Tr("Als Abwurf-Klang übernehmen", "Use as release sound"));
        bool hidden = Toggle(Loc.Tr("Werfer selbst im Spiel unsichtbar", "Hide the emitter itself in game"), e.HideSource, null);
        if (hidden != e.HideSource) { e.HideSource = hidden; Change(); }
        // The look and hit are edited by the shared DrawLook and DrawHit, which write back through
        // the setters.
        DrawLook(e.Look, v => e.Look = v, "emlook", Loc.Tr("Aussehen der Würfe", "Look of thrown objects"));
        DrawHit(e.Hit, h => e.Hit = h);
        Hint(Loc.Tr("Die Würfe laufen nur im Spiel oder mit „Im Editor abspielen“ unter Bewegung. In der Welt zeigt ein Pfeil Wurfrichtung, Streuung und Flugbahn, das Rechteck die Abwurf-Fläche.", "Throws only run in game or with “Play in the editor” under Motion. In the world an arrow shows direction, spread and flight path, the rectangle the release area."));
        EndSection();
    }

    /// <summary>
    /// Rounds to one decimal, e.g. 2.46 becomes 2.5 and 2.44 becomes 2.4.
    /// </summary>
    private static float InRound(float v) => Mathf.Round(v * 10) / 10f;

    // ---- global music --------------------------------------------------------

    private void WoMusic(LorviNex.Format.PeakMap map)
    {
        var music = map.Music;
        // With no MapMusicSpec the map uses the defaults: no track of its own and game music on.
        bool game = music?.Game ?? true;
        // The whole summary materializes game-music probes – only when the
        // section is painted, not thrice per idle pass.
        string sumM = null;
        if (IsRepaint)
        {
            bool hasTrack = music?.Track != null && music.Track.HasTrack;
            // This counts the game-music keys that GameOn reports as switched off. A map without a
            // music spec counts none.
            int off = GameMusic.Keys.Count(k => !(music?.GameOn(k) ?? true));
            sumM = (hasTrack ? Path.GetFileName(music.Track.Track) : Loc.Tr("keine eigene", "none of its own")) + " · "
                 + (!game ? Loc.Tr("Spiel aus", "game off") : off > 0 ? Loc.Tr($"Spiel ({off} aus)", $"game ({off} off)") : Loc.Tr("Spiel an", "game on"));
        }
        if (!BeginSection("wo.music", Loc.Tr("Musik", "Music"), sumM, false, IconId.Sparkle)) return;
        Heading(Loc.Tr("Hintergrundmusik der Karte", "Map background music"));
        Hint(Loc.Tr("Spielt überall, wo keine Musikzone spielt. Musikzonen: an einer Effektzone oder am Wetter „Effektzone“ einer Fläche.", "Plays everywhere no music zone is playing. Music zones: on an effect zone or on an area's “effect zone” weather."));
        // The picker's callback creates a spec if needed and stores the track. Normalize then
        // drops the whole spec again when the track is empty and everything else is at its
        // default.
        MusicPicker("map", music?.Track, true, spec =>
        {
            var m = map.Music ?? new MapMusicSpec();
            m.Track = spec;
            map.Music = Normalize(m);
            Change(false, false, false);
        });
        Spacer(6);
        Heading(Loc.Tr("Musik des Spiels", "Game music"));
        bool gameNow = Toggle(Loc.Tr("Musik von PEAK auf dieser Karte", "PEAK's music on this map"), game,
            Loc.Tr("Aus: kein Start-, Tageszeit- oder Kletter-Stück des Spiels. Läuft eigene Musik, schweigt die des Spiels ohnehin.", "Off: no start, time-of-day or climb piece from the game. While your own music plays, the game's is silent anyway."));
        // The new value is captured in gameNow, and the write is queued through Later instead of
        // changing map.Music during this pass.
        if (gameNow != game) Later(() =>
        {
            var m = map.Music ?? new MapMusicSpec();
            m.Game = gameNow;
            map.Music = Normalize(m);
            Change(false, false, false);
        });
        // The per-piece list and the bulk buttons only appear while game music is on.
        if (game)
        {
            Muted(Loc.Tr("Einzelne Stücke (Linien quer über die Insel bzw. Höhen – in der 3D-Ansicht violett):", "Single pieces (lines across the island or heights – violet in the 3D view):"));
            // Triggers are fetched once per frame and reused by the later GUI passes of that
            // frame.
            if (_musicTrig == null || _musicTrigFrame != Time.frameCount)
            {
                _musicTrig = GameMusic.Triggers();
                _musicTrigFrame = Time.frameCount;
            }
            foreach (var gm in _musicTrig)
            {
                bool on = music?.GameOn(gm.Key) ?? true;
                // Lines on the z axis get a "z" position and lines on the y axis get a height.
                // Other axes, or a NaN value, get no suffix.
                string posM = gm.Axis == 'z' && !float.IsNaN(gm.Value) ? " · z " + UiNum(gm.Value)
                    : gm.Axis == 'y' && !float.IsNaN(gm.Value) ? Loc.Tr(" · Höhe " + UiNum(gm.Value), " · height " + UiNum(gm.Value)) : "";
                var r = Line(22);
                bool now = on;
                // Rows whose axis is not 't' are 28 px narrower to leave room for the 26 px target
                // button at the right edge.
                var cbRect = new Rect(r.x, r.y, r.width - (gm.Axis == 't' ? 0 : 28), r.height);
                // An invisible button over the row handles clicks. The check box and label are
                // only painted on repaint.
                if (GUI.Button(cbRect, GUIContent.none, GUIStyle.none)) now = !on;
                if (IsRepaint)
                {
                    var box = new Rect(cbRect.x, cbRect.y + 2, 18, 18);
                    (on ? _chipActive : _skin.textField).Draw(box, GUIContent.none, Hover(cbRect), false, false, false);
                    if (on) Icon(new Rect(box.x + 2, box.y + 2, OlIndent, OlIndent), IconId.Check, Pal.AccentInk);
                    Lbl(new Rect(cbRect.x + 26, cbRect.y, cbRect.width - 26, cbRect.height), (Loc.En ? gm.En : gm.De) + Mut(posM), _label);
                }
                if (gm.Axis != 't' && !float.IsNaN(gm.Value) && ButtonAt(new Rect(r.xMax - 26, r.y, 26, r.height), "", _ghost, IconId.Target, Loc.Tr("Zeigen: Kamera auf die Linie", "Show: camera to the line"), TextAnchor.MiddleCenter))
                {
                    // A z line is aimed at (0, 0, value). A height line is aimed at y = value and
                    // keeps the camera's current z, or 0 without a camera.
                    var tgt = gm.Axis == 'z' ? new Vector3(0, 0, gm.Value) : new Vector3(0, gm.Value, Camera != null ? Camera.transform.position.z : 0);
                    // For z lines, a ray is cast down from 1500 m above over 4000 m, ignoring
                    // triggers, to set the target on the ground. If nothing is hit, y stays 0.
                    if (gm.Axis == 'z' && Physics.Raycast(tgt + Vector3.up * 1500, Vector3.down, out var ghit, 4000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore)) tgt.y = ghit.point.y;
                    // Jumping to a line also turns on the display of the game's music lines.
                    Later(() => { _showGameMusic = true; Camera?.LookAt(tgt); });
                }
                // Unticking a piece adds its key to the disabled list, and ticking it removes the
                // key.
                if (now != on) Later(() => { SetGameOff(map, gm.Key, !now); Change(false, false, false); });
            }
            var br = Line(26);
            // Two equal buttons with a 4 px gap. For example, a 300 px line gives two buttons of
            // 148 px.
            float hw = (br.width - 4) / 2;
            if (ButtonAt(new Rect(br.x, br.y, hw, br.height), Loc.Tr("Alle an", "All on"), _button, IconId.Check)) Later(() =>
            {
                // "All on" clears the disabled list. If the map has no music spec, there is
                // nothing to clear.
                if (map.Music != null) { map.Music.GameOff = null; map.Music = Normalize(map.Music); }
                Change(false, false, false);
            });
            if (ButtonAt(new Rect(br.x + hw + 4, br.y, hw, br.height), Loc.Tr("Alle Kletter-Stücke aus", "All climb pieces off"), _button, IconId.Close)) Later(() =>
            {
                // Every trigger whose axis is not 't' counts as a climb piece. The list is fetched
                // fresh here instead of from the per-frame cache.
                foreach (var gm in GameMusic.Triggers()) if (gm.Axis != 't') SetGameOff(map, gm.Key, true);
                Change(false, false, false);
            });
            Hint(Loc.Tr("Kletter-Stücke spielen einmal je Runde, sobald man die Linie überschreitet – auf eigenen Karten oft mitten im Gelände. Weitere Musik des Spiels (Hubschrauber am Ende, Nadir-Statue) bleibt unberührt.", "Climb pieces play once per round when you cross the line – on custom maps often in the middle of the terrain. Other game music (helicopter at the end, Nadir statue) is not affected."));
        }
        // This toggle is drawn even while game music is off.
        _showGameMusic = Toggle(Loc.Tr("Musik-Linien des Spiels in der 3D-Ansicht zeigen", "Show the game's music lines in the 3D view"), _showGameMusic);
        EndSection();
    }

    private static void SetGameOff(LorviNex.Format.PeakMap map, string key, bool off)
    {
        var m = map.Music ?? new MapMusicSpec();
        var list = m.GameOff ?? new List<string>();
        // Every case-insensitive copy of the key is removed first, so the key ends up listed once
        // at most, whatever was stored before.
        list.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        if (off) list.Add(key);
        // An empty list is stored as null. For example, GameOff ["A"] with key "a" and off false
        // ends as null, and Normalize then clears map.Music if nothing else is set.
        m.GameOff = list.Count > 0 ? list : null;
        map.Music = Normalize(m);
    }

    /// <summary>Fold defaults back to null so the JSON stays small.</summary>
    private static MapMusicSpec Normalize(MapMusicSpec m)
    {
        if (m == null) return null;
        if (m.Track is { HasTrack: false }) m.Track = null;
        if (m.GameOff is { Count: 0 }) m.GameOff = null;
        // The spec collapses to null only when there is no track, game music is on, and no piece
        // is disabled. Game music switched off alone keeps the spec.
        return m.Track == null && m.Game && m.GameOff == null ? null : m;
    }

    // ---- zone music ----------------------------------------------------------

    private void ZoneMusic(string id, MusicSpec music, Action<MusicSpec> set, bool nested = false)
    {
        // The summary shows the file name of the zone's track, or "none", and is only built on the
        // repaint pass.
        string sumZ = IsRepaint ? music is { HasTrack: true } ? Path.GetFileName(music.Track) : Loc.Tr("keine", "none") : null;
        // In nested mode the music is drawn under a plain heading inside the caller's section.
        // Begin and EndSection are skipped, and the method never returns early.
        if (nested) Heading(Loc.Tr("Musik", "Music"), sumZ);
        else if (!BeginSection(id, Loc.Tr("Musik", "Music"), sumZ, music != null, IconId.Sparkle)) return;
        Hint(Loc.Tr("Spielt, solange der Spieler in der Zone ist, und blendet beim Verlassen aus. Mehrere Zonen: die zuletzt betretene gilt.", "Plays while the player is inside and fades out on leaving. Several zones: the one entered last wins."));
        // The zone picker is called with map set to false, and the caller's setter is passed on
        // unchanged.
        MusicPicker(id, music, map: false, set);
        if (!nested) EndSection();
    }
}
