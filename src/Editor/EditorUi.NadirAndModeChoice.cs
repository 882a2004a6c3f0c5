/*
 * Draws the editor panels for the Nadir ending and the game-mode choice, and holds the actions
 * behind their buttons. The drawing methods read the map on each UI pass and hand every change to
 * Later. Those deferred actions edit EditorSession.Map, call EditorSession.Commit and report
 * through EditorSession.Say. Nadir settings live in map.Base.Nadir, where Way picks campfire or
 * amulets-plus-statue and Fires lists campfire keys. When no NadirSpec exists, GmNadirFires
 * derives a default campfire from the end segment. Mode changes all pass through GmEdit, which
 * creates the GameSpec on first use, normalizes it after each edit and sets up teams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>Nadir-Ende: Weg hinein (Lagerfeuer oder Amulette + Statue), dazu die Statue,
    /// die Schreine und die Lagerfeuer, die ins Nadir führen.</summary>
    private void GmNadir(LorviNex.Format.PeakMap map)
    {
        // Only "gems" and "fire" exist here: the way is "gems" exactly when
        // EndingPlacer.GemsActive says so, otherwise it is shown as "fire".
        var way = EndingPlacer.GemsActive(map) ? "gems" : "fire";
        // Picking the option that is already active does nothing; picking the other hands
        // GmSetNadirWay to Later instead of changing the map while the row is drawn.
        WoChoiceRow(Loc.Tr("Weg hinein", "Way in"), new[] { "fire", "gems" },
            w => w == "gems" ? Loc.Tr("Amulette + Statue", "Amulets + statue") : Loc.Tr("Lagerfeuer", "Campfire"),
            w => w == way,
            w => { if (w != way) Later(() => GmSetNadirWay(w)); },
            w => w == "gems"
                ? Loc.Tr("Wie im Spiel: die vier Amulette sammeln und in die Statue setzen – sie gibt „Scout's Honor“, das alle ins Nadir warpt.", "Like the game: collect the four amulets and put them into the statue – it gives “Scout's Honor”, which warps everyone into the Nadir.")
                : Loc.Tr("Das Anzünden eines gewählten Lagerfeuers warpt alle ins Nadir statt in die nächste Etappe.", "Lighting a chosen campfire warps everyone into the Nadir instead of the next stage."),
            null);
        // In the gems way the statue and shrine block comes first, and the campfire list still
        // follows, but as optional extra entries.
        var gems = way == "gems";
        if (gems) GmNadirGems(map);
        GmNadirFireList(map, gems);
        if (GmNadirNeedsReload(map))
            Callout(Loc.Tr("Das Nadir war beim Laden nicht in der Karte – es ist erst nach dem nächsten Laden der Karte (z. B. Testflug) da.", "The Nadir was not part of the map when it was loaded – it is only there after the map is loaded again (e.g. test flight)."), CalloutKind.Info);
        Hint(Loc.Tr("Im Nadir gewinnt, wer lebend ankommt – mit dessen eigenem Ausgang (Tor). Ohne Nadir-Ende bleibt das Nadir aus der Karte.", "In the Nadir whoever arrives alive wins – with its own exit gate. Without a Nadir ending the Nadir stays out of the map."));
    }

    /// <summary>
    /// With optional true (gems way) an empty campfire selection is fine; with false it is the only
    /// way in, so missing campfires are warned about.
    /// </summary>
    private void GmNadirFireList(LorviNex.Format.PeakMap map, bool optional)
    {
        InCaption(optional ? Loc.Tr("Zusätzlich: Lagerfeuer direkt ins Nadir", "Also: campfires straight into the Nadir") : Loc.Tr("Lagerfeuer, die ins Nadir führen", "Campfires that lead into the Nadir"));
        // Comes from GmNadirFires, so a map without its own NadirSpec shows the derived default
        // campfire already ticked.
        var chosen = GmNadirFires(map);
        // Stages whose kit has no Fire cannot lead anywhere and are left out of the list.
        var kits = StageFires.All.Where(k => k.Fire != null).ToList();
        if (kits.Count == 0)
        {
            // Severity follows the way: Info when campfires are only extras, Warn when they are
            // the only way in. The hint to switch to the statue way is only added in the latter
            // case.
            Callout(Loc.Tr("Keine Etappe mit Lagerfeuer geladen – unter Karte › Biome eine Etappe einschalten (nicht „aus“)" + (optional ? "." : " oder den Weg „Amulette + Statue“ nehmen."),
                "No stage with a campfire is loaded – switch on a stage under Map › Biomes (not “off”)" + (optional ? "." : " or use the way “Amulets + statue”.")),
                optional ? CalloutKind.Info : CalloutKind.Warn);
            return;
        }
        foreach (var kit in kits)
        {
            var key = kit.Key;
            // Matching is case-insensitive, the same comparison GmSetNadirFire uses when it
            // removes a key.
            var on = chosen.Exists(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
            // A kit whose fire is not Visible still gets a toggle, but its label says it has not
            // been placed yet.
            var label = Loc.Tr("Lagerfeuer " + WoStageName(map, kit.Slot), "Campfire " + WoStageName(map, kit.Slot))
                + (!kit.Visible ? Loc.Tr(" – noch nicht gesetzt", " – not placed yet") : "");
            var now = Toggle(label, on, Loc.Tr("Anzünden warpt alle ins Nadir statt in die nächste Etappe.", "Lighting it warps everyone into the Nadir instead of the next stage."));
            // key and now are captured per iteration, so each deferred call changes exactly the
            // toggle that was clicked.
            if (now != on) Later(() => GmSetNadirFire(key, now));
        }
        // Warned only in the campfire way, where an empty selection leaves no entry into the Nadir
        // at all.
        if (!optional && chosen.Count == 0)
            Callout(Loc.Tr("Wähle mindestens ein Lagerfeuer – sonst führt nichts ins Nadir.", "Choose at least one campfire – otherwise nothing leads into the Nadir."), CalloutKind.Warn);
        Muted(Loc.Tr("Auch am Lagerfeuer selbst einstellbar (auswählen › „Nadir“) – z. B. als alternatives Ende neben dem Helikopter.", "Also adjustable at the campfire itself (select it › “Nadir”) – e.g. as an alternative ending next to the helicopter."));
    }

    private void GmNadirGems(LorviNex.Format.PeakMap map)
    {
        InCaption(Loc.Tr("Amulett-Statue", "Amulet statue"));
        var statue = map.Base.Nadir?.Statue;
        // A custom spot needs at least three coordinates; a null or shorter array counts as
        // "statue at the Kiln".
        var hasSpot = statue != null && statue.Length >= 3;
        // Coordinates are shown without decimals, e.g. 12.6 is shown as 13.
        KeyValue(Loc.Tr("Platz", "Spot"), hasSpot
            ? string.Format("{0:0}, {1:0}, {2:0}", statue![0], statue[1], statue[2])
            : Loc.Tr("am Kiln wie im Spiel", "at the Kiln like the game"));
        var row = Line(28f);
        // With a custom spot the row holds three buttons and two 4 px gaps, otherwise two buttons
        // and one gap; a 300 px row gives (300-8)/3 ≈ 97.3 or (300-4)/2 = 148 px per button.
        var w = hasSpot ? (row.width - 8f) / 3f : (row.width - 4f) / 2f;
        if (ButtonAt(new Rect(row.x, row.y, w, row.height), Loc.Tr("Klicken", "Click"), _primary, IconId.Target,
                Loc.Tr("In die Welt klicken: Dort steht die Statue, in die man die Amulette setzt.", "Click into the world: the statue for the amulets stands there."), TextAnchor.MiddleCenter))
            Later(() => Tools?.BeginPlaceSpecial("statue"));
        if (ButtonAt(new Rect(row.x + w + 4f, row.y, w, row.height), Loc.Tr("Hier", "Here"), _button, IconId.Plus,
                Loc.Tr("Statue dorthin, wohin die Kamera schaut.", "Statue where the camera looks."), TextAnchor.MiddleCenter))
            Later(GmStatueAhead);
        // The Reset button exists only when a custom spot is set. It passes a null position and
        // yaw 0 to NadirStatue.Place, then commits.
        if (hasSpot && ButtonAt(new Rect(row.x + 2f * (w + 4f), row.y, w, row.height), Loc.Tr("Zurück", "Reset"), _button, IconId.Undo,
                Loc.Tr("Eigenen Platz löschen – die Statue steht wieder oben am Kiln.", "Delete the own spot – the statue stands at the Kiln again."), TextAnchor.MiddleCenter))
            Later(() =>
            {
                NadirStatue.Place(EditorSession.Map, null, 0f);
                EditorSession.Commit();
            });

        // The caption counts against four, the number of amulet shrines the statue takes.
        var placed = NadirStatue.PlacedShrines(map);
        InCaption(Loc.Tr(string.Format("Amulett-Schreine ({0}/4 gesetzt)", placed), string.Format("Amulet shrines ({0}/4 placed)", placed)));
        foreach (var prefab in NadirStatue.Shrines)
        {
            // A shrine counts as present if any prop uses its prefab, compared case-insensitively;
            // a null Props list means none is present.
            var present = map.Props != null && map.Props.Exists(p => string.Equals(p.Prefab, prefab, StringComparison.OrdinalIgnoreCase));
            var r = Line(26f);
            // The label leaves 92 px on the right: 88 for the button and a 4 px gap.
            Lbl(new Rect(r.x, r.y, r.width - 92f, r.height), (present ? "✓ " : "· ") + GmShrineName(prefab), present ? _label : _hint);
            // Both states start the same placement; only text and style change, so "Another" lets
            // a second copy of an existing shrine be placed.
            if (ButtonAt(new Rect(r.xMax - 88f, r.y + 1f, 88f, r.height - 2f),
                    present ? Loc.Tr("Noch einer", "Another") : Loc.Tr("Setzen", "Place"), present ? _button : _primary, IconId.Cursor,
                    Loc.Tr("In die Welt klicken setzt den Schrein des Spiels: Sockel mit Amulett, das man aufhebt und zur Statue trägt.", "Clicking into the world places the game's shrine: a pedestal with an amulet to pick up and carry to the statue."),
                    TextAnchor.MiddleCenter))
                Later(() => GmPlaceAmulet(prefab));
        }
        Hint(Loc.Tr("Etappen, die nicht „nackt“ sind, bringen die Schreine wie im Spiel selbst mit. Auf nackten oder leeren Karten setzt du sie hier – alle vier Amulette in die Statue, dann erscheint „Scout's Honor“: benutzen warpt alle ins Nadir.",
            "Stages that are not “bare” bring the shrines themselves, like the game. On bare or empty maps place them here – all four amulets into the statue, then “Scout's Honor” appears: using it warps everyone into the Nadir."));
    }

    /// <summary>
    /// NadirStatue.AmuletOf turns a shrine prefab into its amulet prefab for naming; if it returns
    /// null, the shrine prefab itself is named.
    /// </summary>
    private static string GmShrineName(string prefab)
        => Loc.Tr("Schrein", "Shrine") + ": " + GmAmuletName(NadirStatue.AmuletOf(prefab) ?? prefab);

    /// <summary>
    /// Prefab names not listed here are shown unchanged.
    /// </summary>
    private static string GmAmuletName(string prefab) => prefab switch
    {
        "Amulet_SuperJump" => Loc.Tr("Amulett Supersprung", "Amulet super jump"),
        "Amulet_InfiniteStamina" => Loc.Tr("Amulett Ausdauer", "Amulet infinite stamina"),
        "Amulet_Healing" => Loc.Tr("Amulett Heilung", "Amulet healing"),
        "Amulet_Clone" => Loc.Tr("Amulett Klon", "Amulet clone"),
        _ => prefab,
    };

    private void GmPlaceAmulet(string prefab)
    {
        // Without the tools object the click is dropped silently, with no message.
        if (Tools == null) return;
        // Starts a drop placement of the shrine prefab from the list; the placement itself happens
        // on the later world click.
        Tools.BeginDropPlace(prefab, null);
        EditorSession.Say(Loc.Tr(GmShrineName(prefab) + ": in die Welt klicken setzt ihn · Esc bricht ab",
            GmShrineName(prefab) + ": click into the world to place it · Esc cancels"), 5f, true);
    }

    private void GmStatueAhead()
    {
        var map = EditorSession.Map;
        // The target is whatever ResolvePlayPoint(null) reports for the current view; with no
        // EditorMode instance there is no point either.
        var at = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint(null) : null;
        if (map == null || !at.HasValue)
        {
            EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Stelle schauen.", "No ground in sight – look at the spot first."), 4f, true);
            return;
        }
        // The camera yaw plus 180° turns the statue toward the viewer, e.g. a camera at 30° gives
        // 210°. Without a main camera the yaw is 0.
        var yaw = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform.eulerAngles.y + 180f : 0f;
        NadirStatue.Place(map, at.Value, yaw);
        EditorSession.Commit();
        // NadirStatue.Present decides the message: either the statue stands now, or only its spot
        // is saved until the next load.
        EditorSession.Say(NadirStatue.Present
            ? Loc.Tr("Amulett-Statue gesetzt.", "Amulet statue placed.")
            : Loc.Tr("Platz der Statue gemerkt – sie erscheint nach dem nächsten Laden der Karte.", "Statue spot saved – it appears after the map is loaded again."), 4f, true);
    }

    private void GmSetNadirWay(string way)
    {
        var map = EditorSession.Map;
        if (map?.Base == null) return;
        var fires = GmNadirFires(map);
        // A new NadirSpec is seeded with the current fires, including a derived default, so
        // switching the way keeps that campfire; an empty list is stored as null.
        map.Base.Nadir ??= new NadirSpec { Fires = fires.Count > 0 ? fires : null };
        // The way is written and committed before the statue is prepared, so a failing Prepare
        // still leaves the choice saved.
        map.Base.Nadir.Way = way;
        EditorSession.Commit();
        if (way == "gems")
        {
            try
            {
                // A failure here is only logged as a warning; the message below is still shown.
                NadirStatue.Prepare(map);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Editor] Nadir-Statue: " + e.Message);
            }
        }
        EditorSession.Say(way == "gems"
            ? Loc.Tr("Weg wie im Spiel: Amulette sammeln, in die Statue setzen, mit „Scout's Honor“ ins Nadir.", "Way like the game: collect the amulets, put them into the statue, warp into the Nadir with “Scout's Honor”.")
            : Loc.Tr("Weg Lagerfeuer: gewählte Lagerfeuer warpen beim Anzünden ins Nadir.", "Way campfire: chosen campfires warp into the Nadir when lit."), 5f, true);
    }

    /// <summary>Die Lagerfeuer, die ins Nadir führen – ohne eigene Angabe das der letzten Station
    /// vor dem Ende, sofern das Nadir-Ende aktiv ist.</summary>
    internal static List<string> GmNadirFires(LorviNex.Format.PeakMap map)
    {
        // A fresh list is returned on every call, so callers such as GmSetNadirFire may change it
        // freely.
        var list = new List<string>();
        if (map?.Base == null) return list;
        // An explicit NadirSpec always wins: if its Fires is null the result is empty, with no
        // fallback to the default campfire.
        if (map.Base.Nadir != null)
        {
            if (map.Base.Nadir.Fires != null) list.AddRange(map.Base.Nadir.Fires);
            return list;
        }
        // The fallback needs an active Nadir ending and a non-negative EndSegment. It uses the
        // campfire kit of the last station before that segment, or nothing if no kit has that
        // slot.
        if (EndingPlacer.NadirActive(map) && map.Base.EndSegment >= 0)
        {
            var slot = SegmentChain.LastStation(map.Base.EndSegment);
            var kit = StageFires.All.FirstOrDefault(k => k.Slot == slot);
            if (kit != null) list.Add(kit.Key);
        }
        return list;
    }

    internal static string GmFireName(LorviNex.Format.PeakMap map, string key)
    {
        // An unknown key is shown as the raw key.
        var kit = StageFires.Of(key);
        return kit == null ? key : WoStageName(map, kit.Slot);
    }

    internal static void GmSetNadirFire(string key, bool on)
    {
        var map = EditorSession.Map;
        if (map?.Base == null || string.IsNullOrEmpty(key)) return;
        var fires = GmNadirFires(map);
        // Every case-insensitive match is removed before re-adding, so turning a fire on twice
        // still leaves a single entry.
        fires.RemoveAll(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
        if (on) fires.Add(key);
        // A spec created here starts in the campfire way.
        map.Base.Nadir ??= new NadirSpec { Way = "fire" };
        map.Base.Nadir.Fires = fires.Count > 0 ? fires : null;
        var nadirEnd = string.Equals(map.Base.EndMode, "nadir", StringComparison.OrdinalIgnoreCase);
        // The whole spec is dropped when no fires remain, EndMode is not "nadir" and the gems way
        // is not active, leaving no Nadir setting on the map.
        if (map.Base.Nadir.Fires == null && !nadirEnd && !EndingPlacer.GemsActive(map))
            map.Base.Nadir = null;
        EditorSession.Commit();
        var name = GmFireName(map, key);
        // When EndMode is not "nadir", the message adds that this is an alternative ending that
        // keeps the Nadir in the map.
        EditorSession.Say(on
            ? Loc.Tr("Lagerfeuer " + name + ": Anzünden warpt alle ins Nadir." + (nadirEnd ? "" : " (Alternatives Ende – das Nadir bleibt dafür in der Karte.)"),
                "Campfire " + name + ": lighting it warps everyone into the Nadir." + (nadirEnd ? "" : " (Alternative ending – the Nadir stays in the map for it.)"))
            : Loc.Tr("Lagerfeuer " + name + ": führt wieder in die nächste Etappe.", "Campfire " + name + ": leads to the next stage again."), 5f, true);
    }

    /// <summary>
    /// True when segment 3 or 4 is switched off or segment 4's biome mode counts as naked; a map
    /// without Base gives false.
    /// </summary>
    private static bool GmStatueUnreachable(LorviNex.Format.PeakMap map)
        => map?.Base != null && (SegmentChain.IsOff(map, 3) || SegmentChain.IsOff(map, 4)
            || NativeStripper.IsNaked(BiomePlan.ModeOf(map, 4)));

    /// <summary>
    /// A reload is needed only when the Nadir is kept and either the void was stripped or the gems
    /// way is active but no statue is present yet.
    /// </summary>
    internal static bool GmNadirNeedsReload(LorviNex.Format.PeakMap map)
        => EndingPlacer.NadirKept(map) && (NativeStripper.VoidStripped || EndingPlacer.GemsActive(map) && !NadirStatue.Present);

    private void GmGoalAhead()
    {
        var map = EditorSession.Map;
        var at = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint(null) : null;
        if (map == null || !at.HasValue)
        {
            EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Stelle schauen.", "No ground in sight – look at the spot first."), 4f, true);
            return;
        }
        // The summit is set and committed first; EndingPlacer.Apply then rebuilds the ending from
        // it.
        SummitMarker.Set(map, at.Value);
        EditorSession.Commit();
        try
        {
            // A failure is logged, but the markers are still refreshed and the summit marker
            // selected.
            EndingPlacer.Apply(map, Singleton<MapHandler>.Instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge/Editor] Ende: " + e.Message);
        }
        EditorSession.RefreshMarkers();
        EditorSession.SelectMarker(m => m.IsSummit);
        EditorSession.Say(Loc.Tr(string.Format("Ziel gesetzt – Leuchtfackel im Umkreis von {0:0} m ruft den Helikopter.", 45f),
            string.Format("Goal set – a flare within {0:0} m calls the helicopter.", 45f)), 4f, true);
    }

    /// <summary>Setzt <paramref name="count"/> Spawnpunkte im Kreis um die Stelle, auf die die
    /// Kamera schaut, jeder mit Blick zur Mitte.</summary>
    private void GmSpawnRing(int count)
    {
        var map = EditorSession.Map;
        var at = EditorMode.Instance != null ? EditorMode.Instance.ResolvePlayPoint(null) : null;
        if (map == null || !at.HasValue)
        {
            EditorSession.Say(Loc.Tr("Kein Boden in Sicht – erst auf die Stelle schauen.", "No ground in sight – look at the spot first."), 4f, true);
            return;
        }
        // The count is limited to 1–16 points.
        count = Mathf.Clamp(count, 1, 16);
        var center = at.Value;
        // The ring's circumference is about count × 2.5 m, so neighbours stand about 2.5 m apart,
        // with a minimum radius of 3 m. 8 points give 20/2π ≈ 3.18 m; 4 points give 1.59 m, raised
        // to 3 m.
        var radius = Mathf.Max(3f, count * 2.5f / (Mathf.PI * 2f));
        map.Spawns ??= new SpawnSpec();
        // The number of existing points gives the 1-based range in the message; e.g. 5 existing
        // and 4 new gives spawns 6–9.
        var first = map.Spawns.Points.Count;
        for (var i = 0; i < count; i++)
        {
            // The points are spaced evenly, e.g. 90° apart for four.
            var angle = i * Mathf.PI * 2f / count;
            var pos = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Each point is dropped onto the ground hit by a ray from 6 m above, 20 m long, on all
            // layers and ignoring triggers. On a miss it keeps the centre's height.
            if (Physics.Raycast(pos + Vector3.up * 6f, Vector3.down, out var hit, 20f, -1, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            // Every point is lifted 1.2 m above the ground or ring height.
            pos += Vector3.up * 1.2f;
            var toCenter = center - pos;
            toCenter.y = 0f;
            // The yaw faces the horizontal direction to the centre; a point almost on the centre
            // gets yaw 0.
            var yaw = toCenter.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toCenter).eulerAngles.y : 0f;
            map.Spawns.Points.Add(new SpawnPointSpec
            {
                Pos = new[] { Mathf.Round(pos.x * 100f) / 100f, Mathf.Round(pos.y * 100f) / 100f, Mathf.Round(pos.z * 100f) / 100f },
                Yaw = Mathf.Round(yaw),
            });
        }
        // Spawns are synced before the commit.
        EditorSession.SyncSpawns();
        EditorSession.Commit();
        EditorSession.Say(Loc.Tr(string.Format("{0} Spawnpunkte im Kreis gesetzt (Spawn {1}–{2}).", count, first + 1, first + count),
            string.Format("Placed {0} spawn points in a ring (spawn {1}–{2}).", count, first + 1, first + count)), 4f, true);
    }

    /// <summary>
    /// The family-to-modes table is built once and cached in _gmModesByFamily. A family missing
    /// from it gets a new empty list on each call.
    /// </summary>
    private static List<LorviNex.Format.GameModes.Info> GmModesOf(string family)
        => (_gmModesByFamily ??= LorviNex.Format.GameModes.Families.ToDictionary(
            f => f, f => LorviNex.Format.GameModes.All.Where(m => m.Family == f).ToList(), StringComparer.Ordinal))
            .TryGetValue(family, out var l) ? l : new();

    /// <summary>Spielmodus · Modus: die Auswahl nach Familie gruppiert, darunter die Beschreibung
    /// des aktiven Modus und die Aufstellung, die zu ihm passt.</summary>
    private void GmModeSection(LorviNex.Format.PeakMap map, LorviNex.Format.GameSpec g,
        LorviNex.Format.GameModes.Info info)
    {
        // The collapsed header text is only built on repaint passes; when the section is closed
        // nothing below is drawn.
        if (!BeginSection("gm.mode", Loc.Tr("Modus", "Mode"), IsRepaint ? GmTitle(info) + " · " + GmLineupName(g.Lineup) : null, true, IconId.Target))
            return;
        // The cached delegates below are created once and read _gmModeG, so storing the current
        // spec here keeps them from comparing against a spec from an earlier pass.
        _gmModeG = g;
        foreach (var f in LorviNex.Format.GameModes.Families)
        {
            var modes = GmModesOf(f);
            // Families without modes get no caption.
            if (modes.Count == 0) continue;
            InCaption(GmFamilyName(f));
            Grid(modes, 2, GmTitle, _gmModeActive ??= m => m.Id == _gmModeG.Mode,
                _gmModePick ??= m => { if (m.Id != _gmModeG.Mode) GmEdit(x => GmSetMode(x, m.Id)); },
                tip: m => Loc.Tr(m.PitchDe, m.PitchEn));
        }
        Spacer(2);
        Callout(Loc.Tr(info.PitchDe, info.PitchEn), CalloutKind.Info);
        // The line-up row appears only when the mode offers a choice; with exactly one line-up it
        // is shown as a fixed value via Lineups[0].
        if (info.Lineups.Length > 1)
            WoChoiceRow(Loc.Tr("Aufstellung", "Line-up"), info.Lineups, GmLineupName,
                _gmLineupActive ??= l => l == _gmModeG.Lineup,
                _gmLineupPick ??= l => { if (l != _gmModeG.Lineup) GmEdit(x => x.Lineup = l); },
                tip: GmLineupHint,
                Loc.Tr("Wer mit wem spielt – nur, was zu diesem Modus passt.", "Who plays with whom – only what fits this mode."));
        else
            KeyValue(Loc.Tr("Aufstellung", "Line-up"), GmLineupName(info.Lineups[0]));
        WoPlayers(map);
        EndSection();
    }

    private static string GmTitle(LorviNex.Format.GameModes.Info m)
        => Loc.Tr(m.TitleDe, m.TitleEn);

    private static string GmFamilyName(string f) => f switch
    {
        "coop" => Loc.Tr("Gemeinsam", "Together"),
        "battle" => Loc.Tr("Kampf", "Combat"),
        "zones" => Loc.Tr("Zonen", "Zones"),
        "race" => Loc.Tr("Rennen", "Racing"),
        "roles" => Loc.Tr("Rollen", "Roles"),
        "tactic" => Loc.Tr("Taktik (Runden)", "Tactics (rounds)"),
        _ => Loc.Tr("Party", "Party"),
    };

    /// <summary>
    /// Any value other than "teams" or "ffa" is named "everyone together".
    /// </summary>
    internal static string GmLineupName(string l) => l switch
    {
        "teams" => Loc.Tr("Teams", "Teams"),
        "ffa" => Loc.Tr("Jeder für sich", "Free-for-all"),
        _ => Loc.Tr("Alle zusammen", "Everyone together"),
    };

    private static string GmLineupHint(string l) => l switch
    {
        "teams" => Loc.Tr("2–8 Teams; der Host teilt zu oder würfelt. Namen, Farben und Start-Spawns stellst du unten ein.", "2–8 teams; the host assigns or shuffles. Set names, colors and start spawns below."),
        "ffa" => Loc.Tr("Jeder spielt für sich – jeder Spieler ist seine eigene Seite.", "Everyone plays for themselves – each player is their own side."),
        _ => Loc.Tr("Alle spielen zusammen, wie im Grundspiel.", "Everyone plays together, like the base game."),
    };

    /// <summary>Aktiviert einen Modus: die Regeln bekommen die Standardwerte des Modus; eine
    /// Aufstellung, die der Modus nicht bietet, wird auf dessen Standard geholt; die Zeit bleibt,
    /// solange die Engine gleich bleibt und eine gesetzt ist; der Host-Zugang bleibt.</summary>
    private static void GmSetMode(LorviNex.Format.GameSpec g, string id)
    {
        // Lineup, time limit and host access are read before the spec is overwritten, so they can
        // be kept or compared.
        var def = LorviNex.Format.GameModes.Defaults(id);
        var lineup = g.Lineup;
        var tm = g.TimeLimit;
        var hostMay = g.HostMay;
        // swapEngine is true when exactly one of the old and new engines is "rounds".
        var swapEngine = g.Engine == "rounds" != (def.Engine == "rounds");
        g.Mode = def.Mode;
        // A line-up the new mode offers is kept; otherwise the mode's default line-up is used.
        g.Lineup = def.Info.Lineups.Contains(lineup) ? lineup : def.Lineup;
        // The default time is taken on an engine swap, or when the mode has a limit and none is
        // set. Otherwise the current one stays: 0 with default 300 gives 300, 600 with default 300
        // stays 600.
        g.TimeLimit = swapEngine || (def.TimeLimit > 0f && tm <= 0f) ? def.TimeLimit : tm;
        // Any time-win setting is cleared on every mode change.
        g.TimeWin = null;
        // Every rule block and the mutators are replaced by the new mode's defaults, whatever the
        // old mode had set.
        g.ClimbRules = def.ClimbRules;
        g.KothRules = def.KothRules;
        g.CombatRules = def.CombatRules;
        g.ScenarioRules = def.ScenarioRules;
        g.ZoneRules = def.ZoneRules;
        g.RaceRules = def.RaceRules;
        g.RoleRules = def.RoleRules;
        g.ObjectRules = def.ObjectRules;
        g.RoyaleRules = def.RoyaleRules;
        g.RoundRules = def.RoundRules;
        g.MoneyRules = def.MoneyRules;
        g.BombRules = def.BombRules;
        g.ObjectiveRules = def.ObjectiveRules;
        g.BallRules = def.BallRules;
        g.Mutators = def.Mutators;
        // Host access is put back from the value saved before the overwrite.
        g.HostMay = hostMay;
        // NPC waves are switched off for engines other than waves, scenario and objective, and
        // switched on for waves. Scenario and objective leave the current setting unchanged.
        var w = EditorSession.Map?.Npcs?.Waves;
        if (w != null)
        {
            if (def.Engine is not ("waves" or "scenario" or "objective")) w.Enabled = false;
            else if (def.Engine == "waves") w.Enabled = true;
        }
    }

    /// <summary>Ändert den Spielmodus der Karte: legt ihn beim ersten Mal an, normalisiert ihn
    /// und richtet beim Wechsel auf Teams die Teamliste ein.</summary>
    private void GmEdit(Action<LorviNex.Format.GameSpec> edit)
    {
        // The whole edit runs through Later; if no map is open at that point, it is skipped.
        Later(() =>
        {
            var map = EditorSession.Map;
            if (map == null) return;
            var created = map.Game == null;
            // On the first edit the spec comes from GameSpec.Resolve and its host access is reset
            // to null.
            var g = map.Game ?? LorviNex.Format.GameSpec.Resolve(map, out _);
            if (created) g.HostMay = null;
            // The old line-up is recorded before the edit to detect a switch into teams.
            var oldLineup = g.Lineup;
            edit(g);
            // Normalize runs after the edit and before the spec is stored and the legacy settings
            // are cleaned.
            g.Normalize();
            map.Game = g;
            GmCleanLegacy(map);
            // Teams are set up when the line-up is "teams" and either no TeamsSpec exists or the
            // line-up has just changed to teams.
            if (g.Lineup == "teams" && (map.Teams == null || oldLineup != "teams"))
            {
                var teamsCreated = map.Teams == null;
                map.Teams ??= new LorviNex.Format.TeamsSpec();
                // Count is only filled if unset: the size of an existing list, but at least 2;
                // e.g. a list of 3 gives 3, no list gives 2.
                map.Teams.Count ??= Math.Max(2, map.Teams.List?.Count ?? 0);
                // Friendly fire is switched off only for a TeamsSpec created here; an existing one
                // keeps its setting.
                if (teamsCreated) map.Teams.FriendlyFire = false;
                TeamsFitList(map.Teams);
                // The team selection goes back to the first team after the list is fitted.
                _woTeamSel = 0;
                // Spawns are synced only when the TeamsSpec was newly created.
                if (teamsCreated) EditorSession.SyncSpawns();
            }
            Change(false, false, false);
            // The confirmation appears only when the map had no game mode before this edit.
            if (created) EditorSession.Say(Loc.Tr(
                "Spielmodus „" + GmTitle(g.Info) + "“ festgelegt – gilt verbindlich für jede Runde auf dieser Karte.",
                "Game mode “" + GmTitle(g.Info) + "” set – binding for every round on this map."), 4f, true);
        });
    }
}
