using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Expedition;

/// <summary>
/// Die Lager-Plattform der Expeditionen.
///
/// Kein Raum in der Welt: ein Map-Projekt wie jedes andere (maps/_platform), mit Lagerfeuer,
/// Dock-Chest, dem eingeebneten Boden und ihren Props und Höhenkonstraints. Andockpunkt = (0,0,0):
/// Mitte der begehbaren Fläche am Lagerfeuer, +Z das nächste Biom.
/// Wie jede andere Karte planbar, testbar, exportierbar; ihr Inhalt wird an jedem Lager eingefügt.
/// </summary>
internal static class CampPlatform
{
    internal const string MapId = "_platform";
    internal const string Kind  = "platform";
    internal const string AnchorsFile = "anchors.json";
    internal const string Resource    = "camp_platform.json";     // Absturzstelle als Fallback
    internal const string StartGroup  = "Absturzstelle";          // Teile für die Absturzstelle (0)
    internal const string SummitGroup = "Gipfel";                 // Teile für den Gipfel (letztes Feld)
    internal const string PartTag     = " · Plattform";           // was nirgends sonst angedockt wird
    /// <summary>Versteckter Objekt-Spawner vor dem Lagerfeuer: Peak verteilt hier zufälliges Essen.</summary>
    internal const string FoodSpawner = "CampfireFoodSpawner";

    /// <summary>Der Ordner der Lager-Plattform in der Werkstatt (unter maps/).</summary>
    internal static string Dir => Path.Combine(EditorSession.MapsRoot(), MapId);

    /// <summary>Ist das geladene Projekt die Lager-Plattform?</summary>
    internal static bool IsPlatformMap(PeakMap map) =>
        map != null && string.Equals(map.Kind, Kind, StringComparison.Ordinal);

    /// <summary>Wohin ein Teil gehört; null = an jedes Lager (auch Projekte von vor der Aufteilung).</summary>
    internal enum Site { Camp, Start, Summit }

    /// <summary>Zu welchem Lagerplatz ein Teil gehört (Gruppenname).</summary>
    internal static Site? RoleOf(string group)
    {
        // A null or blank group has no role, so the part goes to every camp. Matching is by prefix
        // and ignores case, accepting both the German and the English group names.
        string g = (group ?? "").Trim();
        if (g.StartsWith(StartGroup, StringComparison.OrdinalIgnoreCase) ||
            g.StartsWith("Crash site", StringComparison.OrdinalIgnoreCase)) return Site.Start;
        if (g.StartsWith(SummitGroup, StringComparison.OrdinalIgnoreCase) ||
            g.StartsWith("Summit", StringComparison.OrdinalIgnoreCase)) return Site.Summit;
        return null;
    }
    /// <summary>
    /// Parts without a role count as present at every site. Parts with a role count only at their
    /// own site.
    /// </summary>
    internal static bool At(string group, Site site) { var r = RoleOf(group); return r == null || r == site; }

    /// <summary>Enthält die Plattform eigene Teile für diesen Lagerplatz?</summary>
    internal static bool HasOwn(CampPlatformSpec plat, Site site) => plat != null &&
        (plat.Props.Any(p => p != null && RoleOf(p.Group) == site) ||
         plat.Scatters?.Any(s => s != null && RoleOf(s.Group) == site) == true);

    /// <summary>Lagerfeuer oder Truhe: Teile, die nur an einem Lager gesetzt werden.</summary>
    internal static bool IsCampProp(PropSpec p) => p != null &&
        (string.Equals(p.Prefab, "Campfire", StringComparison.Ordinal) ||
         string.Equals(p.Prefab, "RespawnChest", StringComparison.Ordinal));

    /// <summary>
    /// Die Plattform, die an jedes Lager übernommen wird: der aktuelle Stand aus der Werkstatt
    /// (maps/_platform), sonst die mitgelieferte.
    /// </summary>
    internal static CampPlatformSpec Load()
    {
        var live = FromWorkshop(out var note);
        if (live != null)
        {
            if (note != null) Plugin.Log.LogInfo($"[Forge/Expedition] Lager-Plattform: {note}");
            return live;
        }
        return Embedded();
    }

    /// <summary>
    /// Die Werkstatt-Karte unter maps/_platform als Plattform. Nur was Peak sicher
    /// nachbildet: Requisiten, Flächen, Spawns, Anker und Gipfelpunkt; der Rest (eigene Modelle,
    /// Gelände, Felsmassen) wird verworfen und in der Notiz genannt.
    /// Alles wird aufs Lagerfeuer normiert; Höhenbedingungen werden dabei mit verschoben.
    /// </summary>
    internal static CampPlatformSpec FromWorkshop(out string note)
    {
        note = null;
        string dir = Dir;
        // With no map.json there is no workshop project yet, and the built-in camp is used.
        if (!File.Exists(Path.Combine(dir, "map.json"))) return null;        // noch kein Projekt – Mitgeliefert
        if (!MapLoader.TryLoad(dir, out PeakMap map, out var warnings) || map == null)
        {
            // The warnings list may be null, and joining an empty list then gives an empty
            // message.
            Plugin.Log.LogWarning($"[Forge/Expedition] Lager-Plattform (Werkstatt) unlesbar: {string.Join("; ", warnings ?? new List<string>())}");
            return null;
        }
        // Unverändert = noch die mitgelieferte Vorlage: dann Mitgeliefert
        var anchors = ReadAnchors();
        // A project still at revision 1 with no anchor file counts as the untouched template, so
        // the built-in camp is used instead and the note explains why.
        if (map.Revision <= 1 && anchors.Count == 0)
        {
            note = "Werkstatt maps/_platform ist noch die unveränderte Vorlage – Standard-Lager.";
            return null;
        }

        var spec = new CampPlatformSpec();
        var dropped = new List<string>();
        foreach (var p in map.Props ?? new List<PropSpec>())
        {
            if (p == null || string.IsNullOrEmpty(p.Prefab)) continue;
            if (!Portable(p.Prefab)) { dropped.Add(p.Prefab); continue; }
            var cl = Clone(p);
            // Segment, extra segments and unit are cleared here because Place assigns them again
            // for each camp.
            cl.Segment = -1; cl.AlsoIn = null; cl.Unit = null;
            spec.Props.Add(cl);
        }
        // If no portable prop is left, the workshop version is rejected as a whole and Load falls
        // back to the built-in camp. The note stays null, so nothing is logged for it.
        if (spec.Props.Count == 0) return null;
        // Flächen auf Felsmassen, Planeten oder in Höhlen und solche mit eigenen Modellen
        // könnte Peak an der Zielstelle nicht nachbilden.
        var dropF = 0;
        foreach (var sc in map.Scatters ?? new List<ScatterSpec>())
        {
            if (sc == null) continue;
            if (sc.Rock != null || sc.Planet != null || !string.IsNullOrEmpty(sc.Cave) ||
                (sc.Prefabs ?? new string[0]).Any(x => string.IsNullOrEmpty(x) || !Portable(x)))
            {
                dropF++;
                continue;
            }
            var cl = CloneScatter(sc);
            // The seed is pinned so that every camp scatters the same objects the workshop preview
            // shows.
            cl.Seed = ScatterBuilder.FixedSeedOf(sc);   // feste Seed: das Lager ist dasselbe wie die Werkstatt zeigt
            cl.Segment = -1; cl.AlsoIn = null; cl.Source = null; cl.Reroll = null;
            (spec.Scatters ??= new List<ScatterSpec>()).Add(cl);
        }
        // Spawn positions are cloned so the spec does not share arrays with the loaded map.
        if (map.Spawns?.Points != null && map.Spawns.Points.Count > 0)
            spec.Spawns = map.Spawns.Points.Select(s => new SpawnPointSpec { Pos = (float[])s.Pos.Clone(), Yaw = s.Yaw }).ToList();
        spec.Anchors = anchors;

        // Ziel am Gipfel: der Endpunkt der Karte.
        if (map.Base?.EndPoint is { Length: >= 3 } g)
            spec.Summit = new[] { g[0], g[1], g[2] };

        // Alles aufs Lagerfeuer normieren: es steht danach im Ursprung.
        var campfireProp = spec.Props.FirstOrDefault(p => p.Prefab == "Campfire" && p.Pos is { Length: >= 3 });
        // Without a placed campfire, the offset stays zero and the platform keeps its workshop
        // coordinates.
        var lagerfeuer = campfireProp != null ? new Vector3(campfireProp.Pos[0], campfireProp.Pos[1], campfireProp.Pos[2]) : Vector3.zero;
        string moved = null;
        // The check is on the squared distance, so the campfire must be more than 1 cm from the
        // origin before anything is shifted. Below that nothing moves and no note is added.
        if (lagerfeuer.sqrMagnitude > 0.0001f)
        {
            Shift(spec, -lagerfeuer);
            foreach (var a in spec.Anchors.Values)
            {
                if (a == null) continue;
                if (a.Start is { Length: >= 3 }) a.Start = new[] { R(a.Start[0] + lagerfeuer.x), R(a.Start[1] + lagerfeuer.y), R(a.Start[2] + lagerfeuer.z) };
                if (a.End   is { Length: >= 3 }) a.End   = new[] { R(a.End[0]   + lagerfeuer.x), R(a.End[1]   + lagerfeuer.y), R(a.End[2]   + lagerfeuer.z) };
            }
            moved = $"aufs Lagerfeuer normiert (stand bei {TerrainBuilder.Fmt(lagerfeuer)})";
        }

        var notIn = new List<string>();
        // At most three distinct prefab names are listed. The count still includes duplicates.
        if (dropped.Count > 0) notIn.Add($"{dropped.Count} eigene Modelle/Items ({string.Join(", ", dropped.Distinct().Take(3))})");
        if (dropF > 0) notIn.Add($"{dropF} Flächen auf Felsmassen/Planeten/in Höhlen oder mit eigenen Modellen");
        if ((map.Terrain?.Count ?? 0) > 0) notIn.Add($"{map.Terrain.Count} Gelände");
        if ((map.Rocks?.Count   ?? 0) > 0) notIn.Add($"{map.Rocks.Count} Felsmassen");

        var atStart = spec.Props.Count(p => RoleOf(p.Group) == Site.Start);
        var atTop   = spec.Props.Count(p => RoleOf(p.Group) == Site.Summit);
        note = $"Werkstatt maps/{MapId}: {spec.Props.Count} Teile" +
               (atStart + atTop > 0 ? $" (davon nur Absturzstelle {atStart}, nur Gipfel {atTop})" : "") +
               $", {spec.Scatters?.Count ?? 0} Flächen, {spec.Spawns?.Count ?? 0} Startpunkte, " +
               $"{spec.Anchors?.Count ?? 0} Biom-Anker" +
               (spec.Summit != null ? ", Gipfelpunkt gesetzt" : "") +
               (moved != null ? $", {moved}" : "") +
               (notIn.Count > 0 ? $" – nicht übernommen: {string.Join(", ", notIn)} (nur Spiel-Objekte, Grundformen und ihre Flächen)" : "") + ".";
        return spec;
    }

    /// <summary>Alles, was feste Werte trägt, um d verschieben (Weltkoordinaten).</summary>
    private static void Shift(CampPlatformSpec spec, Vector3 d)
    {
        foreach (var p in spec.Props)
            if (p.Pos is { Length: >= 3 }) p.Pos = new[] { R3(p.Pos[0] + d.x), R3(p.Pos[1] + d.y), R3(p.Pos[2] + d.z) };
        foreach (var sc in spec.Scatters ?? new List<ScatterSpec>()) Translate(sc, d);
        foreach (var sp in spec.Spawns ?? new List<SpawnPointSpec>())
            if (sp.Pos is { Length: >= 3 }) sp.Pos = new[] { R3(sp.Pos[0] + d.x), R3(sp.Pos[1] + d.y), R3(sp.Pos[2] + d.z) };
        if (spec.Summit is { Length: >= 3 }) spec.Summit = new[] { R3(spec.Summit[0] + d.x), R3(spec.Summit[1] + d.y), R3(spec.Summit[2] + d.z) };
    }

    /// <summary>Eine Fläche um d verschieben: Mitte, Malpunkte, Polygonmasken (XZ) und Höhenbedingungen.</summary>
    internal static void Translate(ScatterSpec s, Vector3 d)
    {
        if (s.Center is { Length: >= 3 }) s.Center = new[] { R3(s.Center[0] + d.x), R3(s.Center[1] + d.y), R3(s.Center[2] + d.z) };
        // Paint holds groups of four floats. Only the first three of each group (x, y, z) are
        // moved and the fourth is left alone. A trailing incomplete group is skipped; for example,
        // length 10 moves two groups.
        if (s.Paint is { Length: >= 4 })
            for (var j = 0; j + 3 < s.Paint.Length; j += 4) { s.Paint[j] = R3(s.Paint[j] + d.x); s.Paint[j + 1] = R3(s.Paint[j + 1] + d.y); s.Paint[j + 2] = R3(s.Paint[j + 2] + d.z); }
        foreach (var c in s.Constraints ?? new List<JObject>())
        {
            var type = (string)c["type"];
            if (string.Equals(type, "ForgePolygonMask", StringComparison.OrdinalIgnoreCase) && c["points"] is JArray pts)
                for (var i = 0; i + 1 < pts.Count; i += 2) { pts[i] = R3((float)(double)pts[i] + d.x); pts[i + 1] = R3((float)(double)pts[i + 1] + d.z); }
            else if (string.Equals(type, "PSC_Height", StringComparison.Ordinal))
            {
                // Höhenbedingung geht mit der Fläche mit.
                if (c["minHeight"] != null) c["minHeight"] = R3((float)(double)c["minHeight"] + d.y);
                if (c["maxHeight"] != null) c["maxHeight"] = R3((float)(double)c["maxHeight"] + d.y);
            }
        }
    }
    /// <summary>
    /// Positions are rounded to 3 decimals (millimetres). Anchors use R with 2 decimals
    /// (centimetres).
    /// </summary>
    private static float R3(float v) => (float)Math.Round(v, 3);

    /// <summary>Gruppenname eines Teils der Lager-Plattform: Gruppe des Lagers mit Plattform-Zusatz,
    /// dazu die eigene Gruppe des Teils, falls vorhanden.</summary>
    internal static string PartGroup(string group, string sub) =>
        !string.IsNullOrEmpty(sub) ? $"{group} · Plattform · {sub}" : group + PartTag;
    /// <summary>Stammt diese Gruppe von der Lager-Plattform an diesem Lager?</summary>
    internal static bool IsPart(string specGroup, string group) =>
        specGroup != null && (specGroup == group + PartTag || specGroup.StartsWith(group + " · Plattform · ", StringComparison.Ordinal));

    /// <summary>Mitgelieferte Plattform (eingebettete Ressource), ohne Werkstatt-Präsenz.</summary>
    internal static CampPlatformSpec Embedded()
    {
        try
        {
            // A missing resource yields null. Load can then return null when the workshop version
            // is also unusable.
            using var stream = typeof(CampPlatform).Assembly.GetManifestResourceStream(Resource);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return JsonConvert.DeserializeObject<CampPlatformSpec>(reader.ReadToEnd());
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Mitgelieferte Lager-Plattform unlesbar: {e.Message}"); return null; }
    }

    /// <summary>Spiel-Objekte und Grundformen gehen an jedes Lager; eigene Modelle, Gegenstände,
    /// Felsmassen, Assets, Szenen und NPCs bleiben der Werkstatt vorbehalten.</summary>
    private static bool Portable(string prefab) =>
        SceneTemplates.IsBuiltIn(prefab) || !new[] { "model:", "item:", "rock:", "asset:", "scene:", "npc:" }
            .Any(x => prefab.StartsWith(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The JSON round trip makes a deep copy, so changing a placed part never changes the loaded
    /// platform spec.
    /// </summary>
    internal static PropSpec Clone(PropSpec p) =>
        JsonConvert.DeserializeObject<PropSpec>(JsonConvert.SerializeObject(p));
    internal static ScatterSpec CloneScatter(ScatterSpec s) =>
        JsonConvert.DeserializeObject<ScatterSpec>(JsonConvert.SerializeObject(s));

    /// <summary>
    /// Fügt die Lager-Plattform in die Karte ein: jedes Teil für diesen Lagerplatz als Kopie,
    /// um dock verschoben, im Segment k (und also), in der Gruppe des Lagers. Lagerfeuer und Truhe
    /// nur bei camp. Liefert, ob Feuer und Truhe gesetzt wurden.
    /// </summary>
    internal static (bool fire, bool chest) Place(PeakMap map, CampPlatformSpec plat, Vector3 dock, int k,
                                                  List<int> also, string group, bool camp, Site site = Site.Camp)
    {
        bool fire = false, chest = false;
        foreach (var p in plat.Props)
        {
            // Props without a full position, or belonging to another site, are never copied.
            if (p?.Pos is not { Length: >= 3 } || !At(p.Group, site)) continue;
            // Campfire and chest are placed only when camp is true. fire and chest therefore stay
            // false otherwise, and no food spawners are added.
            if (IsCampProp(p) && !camp) continue;
            var c = Clone(p);
            // The docked position is not rounded, unlike the shifted and food spawner positions.
            c.Pos = new[] { p.Pos[0] + dock.x, p.Pos[1] + dock.y, p.Pos[2] + dock.z };
            c.Segment = k;
            // Each copy gets its own list, so later edits to one part's segments do not affect the
            // others or the caller's list.
            c.AlsoIn = also == null ? null : new List<int>(also);
            c.Group = PartGroup(group, p.Group);
            c.Unit = null;
            map.Props.Add(c);
            // fire is set only for a campfire that passed the position and site checks. This lets
            // the food step rely on First finding such a campfire.
            if (p.Prefab == "Campfire") fire = true;
            if (p.Prefab == "RespawnChest") chest = true;
        }

        // Versteckte Objekt-Spawner für Essen vor dem Lagerfeuer, sofern die Plattform keine eigenen mitbringt.
        if (camp && fire && !plat.Props.Any(p => p?.Prefab == FoodSpawner && At(p.Group, site)))
            AddFood(map, plat.Props.First(p => p?.Prefab == "Campfire" && p.Pos is { Length: >= 3 } && At(p.Group, site)), dock, k, also, group);

        foreach (var sc in plat.Scatters ?? new List<ScatterSpec>())
        {
            if (sc == null || !At(sc.Group, site)) continue;
            var c = CloneScatter(sc);
            Translate(c, dock);
            // A seed of 0 counts as unset and is replaced by the fixed seed of the source scatter,
            // so every camp still gets the same layout.
            if (c.Seed == 0) c.Seed = ScatterBuilder.FixedSeedOf(sc);
            // The camp group is prefixed so that copies at different camps carry distinct names.
            c.Name = $"{group} · {sc.Name}";
            c.Segment = k;
            c.AlsoIn = also == null ? null : new List<int>(also);
            c.Group = PartGroup(group, sc.Group);
            map.Scatters.Add(c);
        }
        return (fire, chest);
    }
    /// <summary>Versteckte Objekt-Spawner für Essen vor dem Lagerfeuer, mit dessen Drehung.</summary>
    private static void AddFood(PeakMap map, PropSpec fire, Vector3 dock, int k, List<int> also, string group)
    {
        // The spawners follow the campfire's Y rotation, so turning the fire turns the food ring
        // with it. Without a usable rotation the yaw is 0.
        float yaw = fire.Rot is { Length: >= 2 } ? fire.Rot[1] : 0f;
        var rot = Quaternion.Euler(0f, yaw, 0f);
        var origin = new Vector3(fire.Pos[0], fire.Pos[1], fire.Pos[2]) + dock;
        foreach (var f in FoodAround)
        {
            // Each offset is taken in the campfire's local space and rotated by its yaw. The
            // entry's fourth value is added to the spawner's own yaw.
            var pos = origin + rot * new Vector3(f[0], f[1], f[2]);
            map.Props.Add(new PropSpec
            {
                Prefab = FoodSpawner, Group = PartGroup(group, fire.Group), Segment = k,
                AlsoIn = also == null ? null : new List<int>(also),
                Pos = new[] { R3(pos.x), R3(pos.y), R3(pos.z) },
                Rot = new[] { 0f, R3(yaw + f[3]), 0f }, Scale = new[] { 1f, 1f, 1f },
                SnapToGround = true
            });
        }
    }
    /// <summary>
    /// Each entry is an x, y, z offset from the campfire followed by an extra yaw in degrees.
    /// Spawners snap to the ground, so the small y values matter little.
    /// </summary>
    private static readonly float[][] FoodAround =
    {
        new[] { -0.72f, 0f, -1.22f, 30f }, new[] { 0.07f, -0.04f, -1.49f, 332f }, new[] { 0.39f, -0.08f, -2f, 195f }, new[] { -1.28f, 0.01f, -1.27f, 166f },
    };

    /// <summary>Ankerpunkt eines Plattform-Teils (Anfang oder Ende), oder null.</summary>
    internal static Vector3? Anchor(CampPlatformSpec plat, string piece, bool end)
    {
        // Returns null for an unknown piece, a missing entry or an end with fewer than three
        // values.
        if (plat?.Anchors == null || piece == null || !plat.Anchors.TryGetValue(piece, out var a) || a == null) return null;
        var v = end ? a.End : a.Start;
        return v is { Length: >= 3 } ? new Vector3(v[0], v[1], v[2]) : null;
    }

    /// <summary>Anker-Datei (maps/_platform/anchors.json).</summary>
    internal static Dictionary<string, DockAnchor> ReadAnchors()
    {
        var path = Path.Combine(Dir, AnchorsFile);
        try
        {
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<Dictionary<string, DockAnchor>>(File.ReadAllText(path)) ?? new Dictionary<string, DockAnchor>();
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Anker der Lager-Plattform unlesbar: {e.Message}"); }
        return new Dictionary<string, DockAnchor>();
    }

    /// <summary>Setzt einen Anker auf der Plattform-Werkstatt und schreibt die Datei; pos == null: löschen.</summary>
    internal static void SaveAnchor(string piece, bool end, Vector3? pos, int level)
    {
        var live = ReadAnchors();
        // An anchor entry is created when first needed, so clearing a point on an unknown piece
        // first creates it and then removes it again below.
        if (!live.TryGetValue(piece, out var a) || a == null) live[piece] = a = new DockAnchor();
        var v = pos.HasValue ? new[] { R(pos.Value.x), R(pos.Value.y), R(pos.Value.z) } : null;
        if (end) a.End = v; else a.Start = v;
        // A level is recorded once per anchor, only when a point is set and the level is not
        // negative. Clearing a point keeps the recorded levels.
        if (pos.HasValue && level >= 0 && !(a.Checked ??= new List<int>()).Contains(level)) a.Checked.Add(level);
        // An entry with both ends cleared is dropped. An empty file lets a revision-1 project
        // count as the template again.
        if (a.Start == null && a.End == null) live.Remove(piece);
        Directory.CreateDirectory(Dir);
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllText(Path.Combine(Dir, AnchorsFile), JsonConvert.SerializeObject(live, Formatting.Indented), new System.Text.UTF8Encoding(false));
    }
    private static float R(float v) => (float)Math.Round(v, 2);

    /// <summary>Legt die Lager-Plattform-Werkstatt (maps/_platform) mit dem Standard-Lager an, falls noch nicht vorhanden.</summary>
    internal static bool EnsureMap()
    {
        string dir = Dir;
        // An existing project is never overwritten. In that case the method returns false and
        // writes nothing.
        if (File.Exists(Path.Combine(dir, "map.json"))) return false;
        Directory.CreateDirectory(dir);
        var map = new PeakMap
        {
            Id = MapId, Kind = Kind, Title = "Lager-Plattform (Expeditionen)", Author = "Pellavio",
            Description = "Werkstatt der Lager-Plattform: alles hier steht an jedem Lager einer Expedition. " +
                          "Andockpunkt = (0, 0, 0), Mitte der Oberfläche am Lagerfeuer, +Z zum nächsten Biom."
        };
        // Nur die Plattform: ein Segment, Spiel-Bestände aus, Meer und Randwände aus, Void-Höhe -400 m.
        var b = map.Base;
        // Only the first segment stays in use, stripped to "naked". The other four are switched
        // off.
        b.StripNative = "naked"; b.StartSegment = 0; b.EndSegment = -1; b.Segments.Clear();
        for (int i = 0; i < 5; i++)
            b.Segments[NativeStripper.SegmentName(i)] = i == 0 ? "naked" : "off";
        b.Ocean = false; b.EdgeWalls = false;
        b.VoidY = -400f;
        // Standard-Lager: 30×24 m Plattform mit Lagerfeuer im Ursprung und Truhe
        float thick = 2f;
        // The slab is centred at half its thickness below zero, so its top surface lies at y = 0,
        // the docking height. It measures 30 m in X and 24 m in Z.
        map.Props.Add(new PropSpec { Prefab = "prim:cube", Group = "Plattform", Material = "M_Rock",
            Pos = new[] { 0f, -thick * 0.5f, 0f }, Rot = new float[3], Scale = new[] { 30f, thick, 24f } });
        map.Props.Add(new PropSpec { Prefab = "Campfire", Group = "Lager", Pos = new float[3], Rot = new float[3], Scale = new[] { 1f, 1f, 1f } });
        map.Props.Add(new PropSpec { Prefab = "RespawnChest", Group = "Lager", Pos = new[] { 8f, 0f, 4f }, Rot = new[] { 0f, 200f, 0f }, Scale = new[] { 1f, 1f, 1f } });
        // Startpunkte: 4×4 auf der Platte
        map.Spawns.Points.Clear();
        // This creates 16 spawn points, spaced 6 m in X and 5 m in Z, all within the 30×24 m slab
        // and facing +Z.
        foreach (float z in new[] { -7.5f, -2.5f, 2.5f, 7.5f })
            foreach (float x in new[] { -9f, -3f, 3f, 9f })
                map.Spawns.Points.Add(new SpawnPointSpec { Pos = new[] { x, 0f, z }, Yaw = 0f });
        File.WriteAllText(Path.Combine(dir, "map.json"), JsonConvert.SerializeObject(map, Formatting.Indented), new System.Text.UTF8Encoding(false));
        Plugin.Log.LogInfo("[Forge/Expedition] Werkstatt der Lager-Plattform angelegt: maps/_platform (Standard-Plattform zum Umbauen).");
        return true;
    }
}
