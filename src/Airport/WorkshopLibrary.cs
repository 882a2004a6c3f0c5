/*
 * Builds the in-memory catalog of maps from the maps folder. Scan reads workshop.json and turns
 * each top-level map folder, plus the newest copy of each downloaded map under _net, into an Entry
 * from MapIndex summaries, all under MapIndex.Gate. It returns a ScanResult without changing
 * shared state. Apply then swaps that result into Entries and Meta, carries over thumbnails whose
 * file stamp is unchanged, and rebuilds the category, difficulty and tag lists. Thumbnails load
 * later, one card at a time, through ThumbOf; the rest turns stored German values into English
 * display text and a biome plan line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// Map folders on disk are scanned without touching the catalog (MapIndex caches each map.json's parsed
/// summary across rescans); everything touching the catalog (Entries, Meta) is filled in Apply.
/// </summary>
internal static class WorkshopLibrary
{
    /// <summary>
    /// The live catalog. Apply replaces its contents wholesale, and WantThumb checks membership
    /// here so a late thumbnail load for a dropped entry is discarded.
    /// </summary>
    internal readonly static List<WorkshopLibrary.Entry> Entries = new List<WorkshopLibrary.Entry>();

    /// <summary>
    /// Settings from workshop.json. Apply or LoadSettings replaces the whole object.
    /// </summary>
    internal static Settings Meta = new Settings();

    /// <summary>
    /// Meta.Categories in file order, then each category used by an entry that isn't already listed
    /// (ignoring case), in catalog order.
    /// </summary>
    internal static readonly List<string> AllCategories = new List<string>();

    /// <summary>
    /// Built like AllCategories, from Meta.Difficulties and then each entry's difficulty.
    /// </summary>
    internal static readonly List<string> AllDifficulties = new List<string>();

    /// <summary>
    /// Union of all entry tags, deduplicated ignoring case and sorted; unlike the other lists it
    /// takes nothing from Meta.
    /// </summary>
    internal static readonly List<string> AllTags = new List<string>();

    /// <summary>
    /// With Replace, a list in the JSON replaces the list set by the field initializer.
    /// Newtonsoft's default would append to it, so Settings' default categories would be kept
    /// alongside the file's own.
    /// </summary>
    private readonly static JsonSerializerSettings Replace = new JsonSerializerSettings
    {
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    /// <summary>Nur zum Anzeigen übersetzt – ID, Ordner und URL bleiben auf Deutsch.</summary>
    private readonly static Dictionary<string, string> CategoryEn = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Nur zum Anzeigen übersetzt – der Wert bleibt deutsch.</summary>
    private readonly static Dictionary<string, string> DifficultyEn = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Cached Steam id string. It stays null while no nonzero id has been found, so Who retries the
    /// lookup on every read until one appears.
    /// </summary>
    private static string _who;

    /// <summary>Der Name, den andere sehen, zuletzt aus PUN gelesen.</summary>
    private static string _name;

    /// <summary>Steamname, einmal abgefragt.</summary>
    private static volatile string _persona;

    /// <summary>Wird bei jedem Neuladen hochgezählt.</summary>
    internal static int Version;

    /// <summary>
    /// Set by the first Apply.
    /// </summary>
    internal static bool Loaded;

    /// <summary>
    /// Set by Apply or LoadSettings, so EnsureMeta reads workshop.json at most once before a scan
    /// replaces Meta.
    /// </summary>
    private static bool _metaLoaded;

    internal static string SettingsFile => Path.Combine(EditorSession.MapsRoot(), "workshop.json");

    /// <summary>
    /// Looks up Steamworks' SteamUser.GetSteamID by reflection and reads its m_SteamID field. A
    /// nonzero id gives "steam:" plus the number and is cached. The fallback "local" is not cached.
    /// </summary>
    internal static string Who
    {
        get
        {
            if (_who != null) return _who;
            try
            {
                // Type.GetType returns null when the Steamworks assembly isn't loaded; the ?.
                // chain then yields null and the fallback applies.
                Type type = Type.GetType("Steamworks.SteamUser, com.rlabrecque.steamworks.net");
                object value = type?.GetMethod("GetSteamID", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)?.Invoke(null, null);
                object raw = value?.GetType().GetField("m_SteamID")?.GetValue(value);
                // An id of zero counts as no id, so nothing is cached and the next read tries
                // again.
                if (raw != null && Convert.ToUInt64(raw) != 0UL) _who = "steam:" + raw;
            }
            catch
            {
            }
            return _who ?? "local";
        }
    }

    /// <summary>
    /// Order of preference: the current PUN nickname, then the last nickname seen, then the Steam
    /// persona, then "". The persona is queried only once. A failure stores "", so the query is
    /// never repeated.
    /// </summary>
    internal static string Name
    {
        get
        {
            if (_persona == null)
            {
                try
                {
                    string steam = Steamworks.SteamFriends.GetPersonaName();
                    _persona = string.IsNullOrWhiteSpace(steam) ? "" : steam.Trim();
                }
                catch { _persona = ""; }
            }
            try
            {
                string q = Photon.Pun.PhotonNetwork.NickName;
                // Remembers the nickname in _name so it still applies if PUN later throws or
                // returns a blank name.
                if (!string.IsNullOrWhiteSpace(q)) return _name = q;
            }
            catch
            {
            }
            return string.IsNullOrEmpty(_name) ? _persona ?? "" : _name;
        }
    }

    /// <summary>Neu einlesen: Kartenordner absuchen und den Katalog ersetzen.</summary>
    internal static void Reload()
    {
        // Scans and applies in one call. Name is read first and used to mark the user's own maps.
        Apply(Scan(EditorSession.MapsRoot(), Name));
    }

    /// <summary>Never touches the catalog or a Unity object. ThumbStamp is all the UI later needs to load a thumbnail lazily (see ThumbOf).</summary>
    internal static ScanResult Scan(string root, string name)
    {
        // Settings are read first. Local folders are scanned in sorted order, then downloaded maps
        // are added after them. The index is saved last with the ids that produced entries.
        ScanResult result = new ScanResult();
        result.Meta = ReadSettings(Path.Combine(root, "workshop.json"));
        // These stopwatches add up time across all folders: index lookups, building entries, and
        // measuring downloaded folders. Scan copies their totals into the Ms fields.
        Stopwatch json = new Stopwatch();
        Stopwatch extra = new Stopwatch();
        Stopwatch sizes = new Stopwatch();
        // Ids, ignoring case, that produced an entry; this set is what MapIndex.Save receives.
        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The lock covers the whole pass, including the save, so index reads and the save don't
        // interleave with other code holding MapIndex.Gate.
        lock (MapIndex.Gate)
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d))
                {
                    string id = Path.GetFileName(dir);
                    // Skips folders starting with "_". This includes _net, which LoadDownloaded
                    // reads separately.
                    if (id.StartsWith("_", StringComparison.Ordinal)) continue;
                    Entry e = ReadEntry(root, dir, id, name, false, result, json, extra);
                    if (e == null) continue;
                    keep.Add(id);
                    result.Entries.Add(e);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge] Kartenordner: " + e.Message);
            }
            LoadDownloaded(root, name, result, keep, json, extra, sizes);
            MapIndex.Save(root, keep);
        }
        result.MsJson = json.ElapsedMilliseconds;
        result.MsExtra = extra.ElapsedMilliseconds;
        result.MsSizes = sizes.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Hands out the entry's thumbnail, fetching it on demand: only a card actually drawn triggers its own decode.
    /// </summary>
    internal static Texture2D ThumbOf(Entry e)
    {
        // Returns null without loading when there is no entry, no thumbnail stamp (0), or no
        // folder, as with online-only entries. A thumbnail that is already loaded is returned
        // directly.
        if (e == null || e.Thumb != null || e.ThumbStamp == 0L || e.Dir == null) return e != null ? e.Thumb : null;
        // If ThumbLoader.Seen reports this entry's slot, no further request is queued.
        if (ThumbLoader.Seen(e.ThumbSlot)) return null;
        WantThumb(e);
        return null;
    }

    /// <summary>Lädt nur, solange die Karte noch kein Bild hat und noch im Katalog steht.</summary>
    private static void WantThumb(Entry entry)
    {
        // The loader checks the condition, so a load is dropped once the entry has an image or
        // Apply has removed it. The callback destroys any texture already set before storing the
        // new one, so none is leaked.
        ThumbLoader.Want(entry.ThumbSlot, Path.Combine(entry.Dir, "thumb.png"), () => entry.Thumb == null && Entries.Contains(entry), t =>
        {
            if (entry.Thumb != null) UnityEngine.Object.Destroy(entry.Thumb);
            entry.Thumb = t;
        });
    }

    internal static void Apply(ScanResult r)
    {
        // Old entries are keyed by folder path, ignoring case. Entries without a Dir are left out,
        // so their textures are neither reused nor destroyed here.
        Dictionary<string, Entry> old = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        foreach (Entry e in Entries) if (e.Dir != null) old[e.Dir] = e;

        foreach (Entry e in r.Entries)
        {
            // A texture moves over only if thumb.png's stamp is unchanged. Clearing prev.Thumb
            // keeps the next loop from destroying the texture that was handed over.
            if (old.TryGetValue(e.Dir, out Entry prev) && prev.Thumb != null && prev.ThumbStamp == e.ThumbStamp)
            {
                e.Thumb = prev.Thumb;
                prev.Thumb = null;
            }
        }
        // Whatever remains belongs to folders that vanished or to images whose stamp changed.
        // Those textures are destroyed, and the new entries load their own through ThumbOf.
        foreach (Entry gone in old.Values)
        {
            if (gone.Thumb != null)
            {
                UnityEngine.Object.Destroy(gone.Thumb);
                gone.Thumb = null;
            }
        }

        Entries.Clear();
        Entries.AddRange(r.Entries);
        Meta = r.Meta;
        _metaLoaded = true;

        AllCategories.Clear();
        AllCategories.AddRange(Meta.Categories);
        // Example: Meta lists "Aufstieg", and entries use "aufstieg" and "Bonus"; the result is
        // ["Aufstieg", "Bonus"]. Empty categories are ignored.
        foreach (string c in Entries.Select(e => e.Category).Where(c => c.Length > 0))
            if (!AllCategories.Contains(c, StringComparer.OrdinalIgnoreCase)) AllCategories.Add(c);

        AllDifficulties.Clear();
        AllDifficulties.AddRange(Meta.Difficulties);
        foreach (string v in Entries.Select(e => e.Difficulty).Where(d => d.Length > 0))
            if (!AllDifficulties.Contains(v, StringComparer.OrdinalIgnoreCase)) AllDifficulties.Add(v);

        AllTags.Clear();
        // Tags arrive already trimmed and deduplicated per entry by ReadEntry.
        foreach (string v in Entries.SelectMany(e => e.Tags))
            if (!AllTags.Contains(v, StringComparer.OrdinalIgnoreCase)) AllTags.Add(v);
        AllTags.Sort(StringComparer.OrdinalIgnoreCase);

        // Incremented on every Apply, so callers can tell that the catalog was replaced.
        Version++;
        Loaded = true;
    }

    /// <summary>Heruntergeladene Karten liegen im Kartenordner unter _net/, ein Ordner je Id@Fassung.</summary>
    private static void LoadDownloaded(string root, string name, ScanResult r, HashSet<string> keep, Stopwatch json, Stopwatch extra, Stopwatch sizes)
    {
        string net = Path.Combine(root, "_net");
        try
        {
            // A missing _net folder just means nothing has been downloaded.
            if (!Directory.Exists(net)) return;
            // Je Id das neueste.
            Dictionary<string, (string Path, int Rev, DateTime At)> pick = new Dictionary<string, (string, int, DateTime)>(StringComparer.OrdinalIgnoreCase);
            foreach (string dir in Directory.GetDirectories(net))
            {
                string folder = Path.GetFileName(dir);
                // A folder name must have an '@' after at least one character. "abc@3" gives id
                // "abc"; "@3" and names starting with "." are skipped.
                int at = folder.LastIndexOf('@');
                if (at <= 0 || folder.StartsWith(".", StringComparison.Ordinal)) continue;
                string file = Path.Combine(dir, "map.json");
                if (!File.Exists(file)) continue;
                string id = folder.Substring(0, at);
                OnlineLink stamp = MapPublisher.ReadLink(dir);
                // The revision comes from the stamp's OnlineRev, not from the folder name. Without
                // a stamp it is 0.
                int rev = stamp?.OnlineRev ?? 0;
                DateTime installed = InstalledAt(stamp, dir, file);
                // Keeps the highest revision per id. On a tie, the later install time wins.
                // Example: abc@2 with OnlineRev 2 and abc@3 with OnlineRev 3 keep abc@3.
                if (!pick.TryGetValue(id, out var old) || rev > old.Rev || (rev == old.Rev && installed > old.At))
                    pick[id] = (dir, rev, installed);
            }

            foreach (KeyValuePair<string, (string Path, int Rev, DateTime At)> one in pick.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                string dir = one.Value.Path;
                // The catalog id includes the folder name with its revision, e.g. "_net/abc@3".
                // The same key is used in keep and MapIndex.
                string id = "_net/" + Path.GetFileName(dir);
                Entry e = ReadEntry(root, dir, id, name, true, r, json, extra);
                if (e == null) continue;
                keep.Add(id);
                e.Downloaded = true;
                e.Mine = false;
                e.NetId = one.Key;
                // The stamp is moved out of Online into the Net fields. A downloaded copy has no
                // publication of its own, so its OnlineBadge is empty and OnlineId falls back to
                // Remote only.
                OnlineLink stamp = e.Online;
                e.Online = null;
                e.OnlineChanged = false; // heruntergeladene Karten haben keinen lokalen Hash
                // NetRev is OnlineRev if positive, else the stamp's Rev if positive, else the
                // Revision from map.json.
                e.NetRev = stamp != null && stamp.OnlineRev > 0 ? stamp.OnlineRev : stamp != null && stamp.Rev > 0 ? stamp.Rev : e.Revision;
                // Installed is preferred over Pkg, each passed through MapStore.NormPkg; "" if
                // neither yields a value.
                e.NetPkg = MapStore.NormPkg(stamp?.Installed) ?? MapStore.NormPkg(stamp?.Pkg) ?? "";
                e.NetCid = (stamp?.Cid ?? "").Trim().ToLowerInvariant();
                e.NetOnlineIdSure = !string.IsNullOrWhiteSpace(stamp?.OnlineId);
                // Uses the stamp's onlineId when present, else its Id, trimmed; NetOnlineIdSure
                // records which one was used.
                e.NetOnlineId = (e.NetOnlineIdSure ? stamp.OnlineId : stamp?.Id ?? "").Trim();
                e.NetInstalledAt = one.Value.At;
                // Ohne eigenen Titel den aus dem Stempel, sonst die Id ohne Fassung.
                if (e.TitleFromId) e.Title = stamp != null && !string.IsNullOrWhiteSpace(stamp.Title) ? stamp.Title : one.Key;
                sizes.Start();
                // A negative Bytes in the summary means the size is unknown. All files under the
                // folder are then summed and the result is stored back through SetBytes.
                MapIndex.Summary sum = MapIndex.Get(root, id, dir, out _);
                if (sum != null && sum.Bytes >= 0) e.Bytes = sum.Bytes;
                else
                {
                    // If measuring fails, Bytes keeps its default of 0.
                    try { e.Bytes = new DirectoryInfo(dir).GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); MapIndex.SetBytes(sum, e.Bytes); }
                    catch { }
                }
                sizes.Stop();
                r.Entries.Add(e);
            }
        }
        catch (Exception e)
        {
            // An error here stops the remaining downloaded maps; entries already added to the
            // result stay.
            Plugin.Log.LogWarning("[Forge] Heruntergeladene Karten (_net): " + e.Message);
        }
    }

    /// <summary>Wann diese Fassung eingezogen ist: laut Stempel, sonst nach der Dateizeit.</summary>
    private static DateTime InstalledAt(OnlineLink stamp, string dir, string mapJson)
    {
        // The stamp's InstalledAt is parsed as UTC with the invariant culture. If it is missing or
        // unparsable, the stamp file's write time is used, else map.json's.
        if (stamp != null && DateTime.TryParse(stamp.InstalledAt ?? "", System.Globalization.CultureInfo.InvariantCulture,
                                               System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime at)) return at;
        try
        {
            string link = Path.Combine(dir, ".forge-online.json");
            if (File.Exists(link)) return File.GetLastWriteTimeUtc(link);
        }
        catch { }
        return File.GetLastWriteTimeUtc(mapJson);
    }

    /// <summary>Reads one map folder into an entry; null if the index has no summary for it.</summary>
    private static Entry ReadEntry(string root, string dir, string id, string name, bool downloaded, ScanResult r, Stopwatch json, Stopwatch extra)
    {
        // Only the index lookup is timed here; finally stops the watch even if Get throws.
        json.Start();
        MapIndex.Summary sum;
        bool cold;
        try
        {
            sum = MapIndex.Get(root, id, dir, out cold);
        }
        finally
        {
            json.Stop();
        }
        if (sum == null) return null;
        // A cold lookup means the summary was freshly parsed rather than served from the index
        // cache.
        if (cold) r.Parsed++; else r.Cached++;
        // Refs are collected only for local maps: the map's id paired with a set of its summary's
        // Refs.
        if (!downloaded) r.Refs.Add(new KeyValuePair<string, HashSet<string>>(id, new HashSet<string>(sum.Refs ?? new List<string>())));
        extra.Start();
        try
        {
            string file = Path.Combine(dir, "map.json");
            // These defaults stay in place when the summary carries an error: the folder name as
            // title, empty text, and TitleFromId set.
            Entry e = new Entry { Id = id, Dir = dir, Modified = File.GetLastWriteTime(file), Created = Directory.GetCreationTime(dir), Title = Path.GetFileName(dir), Author = "", Description = "", Category = "", Difficulty = "", TitleFromId = true };
            // Fehler zeigen, nicht die Karte verstecken.
            if (sum.Error != null)
            {
                // A map with an error is still listed, with its message in LoadError.
                e.LoadError = sum.Error;
            }
            else
            {
                e.TitleFromId = string.IsNullOrWhiteSpace(sum.Title);
                // With no title the Id is used. For downloaded maps that is "_net/…", which
                // LoadDownloaded replaces because TitleFromId stays true.
                e.Title = string.IsNullOrWhiteSpace(sum.Title) ? e.Id : sum.Title;
                e.Author = sum.Author ?? "";
                e.Description = sum.Description ?? "";
                e.Category = (sum.Category ?? "").Trim();
                e.Difficulty = (sum.Difficulty ?? "").Trim();
                // Tags are trimmed and blanks dropped. Duplicates are removed ignoring case,
                // keeping the first spelling.
                e.Tags = (sum.Tags ?? new List<string>()).Select(t => (t ?? "").Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                e.Revision = sum.Revision;
                e.Terrain = sum.Terrain;
                e.Props = sum.Props;
                e.Scatters = sum.Scatters;
                e.Hazards = sum.Hazards;
                e.Base = sum.Base;
                e.Kind = sum.Kind ?? "";
                e.BiomeSize = sum.BiomeSize ?? "";
                e.LocalMode = sum.Mode ?? "";
                e.LocalLineup = sum.Lineup ?? "";
                // The range is kept only with at least two values, since PlayersMin and PlayersMax
                // read indexes 0 and 1.
                e.LocalPlayers = sum.Players != null && sum.Players.Length >= 2 ? sum.Players : null;
            }
            // Reads the cached persona instead of Name, so the scan never queries Steam. Before
            // Name has run, this is null and the persona check is skipped.
            string persona = _persona;
            // A map counts as the user's own if its author matches the given name, the OS user
            // name, or the Steam persona, ignoring case. A local map with a blank author and no
            // load error also counts. LoadDownloaded overrides this with false.
            e.Mine = string.Equals(e.Author, name, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(e.Author, Environment.UserName, StringComparison.OrdinalIgnoreCase)
                     || (!string.IsNullOrEmpty(persona) && string.Equals(e.Author.Trim(), persona, StringComparison.OrdinalIgnoreCase))
                     || (!downloaded && e.Author.Trim().Length == 0 && e.LoadError == null);
            e.Votes = LoadVotes(dir);
            e.Online = MapPublisher.ReadLink(dir);
            // Seit dem Veröffentlichen geändert: aktueller Hash gegen den beim Veröffentlichen gemerkten.
            if (!downloaded && e.Online != null && !string.IsNullOrEmpty(e.Online.LocalCid))
            {
                try { e.OnlineChanged = !string.Equals(MapIdentity.CidOf(dir, out _), e.Online.LocalCid, StringComparison.OrdinalIgnoreCase); }
                catch (Exception ex) { Plugin.Log.LogWarning("[Forge] cid von " + e.Id + ": " + ex.Message); }
            }
            // ThumbOf treats a stamp of 0 as no thumbnail.
            e.ThumbStamp = WorkshopLoad.Stamp(Path.Combine(dir, "thumb.png"));
            return e;
        }
        finally
        {
            extra.Stop();
        }
    }

    /// <summary>
    /// Fills the category and difficulty lists from workshop.json when no scan has been applied
    /// yet. Entry values are not merged, since the catalog may still be empty.
    /// </summary>
    internal static void EnsureMeta()
    {
        if (_metaLoaded) return;
        LoadSettings();
        AllCategories.Clear();
        AllCategories.AddRange(Meta.Categories);
        AllDifficulties.Clear();
        AllDifficulties.AddRange(Meta.Difficulties);
    }

    /// <summary>Caches a value's translation so repeated UI draws don't re-allocate the same string every OnGUI pass.</summary>
    private static string EnOnce(Dictionary<string, string> cache, string value, Func<string, string> make)
    {
        if (cache.TryGetValue(value, out string done)) return done;
        // Once the cache has grown past 512 values it is cleared whole rather than trimmed.
        if (cache.Count > 512) cache.Clear();
        done = make(value);
        cache[value] = done;
        return done;
    }

    /// <summary>
    /// German mode returns the stored value unchanged; null becomes "" in both modes.
    /// </summary>
    internal static string DisplayCategory(string value)
        => !Loc.En || string.IsNullOrEmpty(value) ? value ?? "" : EnOnce(CategoryEn, value, CategoryEnglish);

    private static string CategoryEnglish(string value)
    {
        // Matching uses the trimmed, lower-case value. Unknown values come back as given,
        // untrimmed: "Parkour" stays "Parkour".
        switch (value.Trim().ToLowerInvariant())
        {
            case "aufstieg": return "Climb";
            case "minispiel": return "Minigame";
            case "erkundung": return "Exploration";
            case "rätsel": return "Puzzle";
            case "wettkampf": return "Competition";
            default: return value;
        }
    }

    internal static string DisplayDifficulty(string value)
        => !Loc.En || string.IsNullOrEmpty(value) ? value ?? "" : EnOnce(DifficultyEn, value, DifficultyEnglish);

    private static string DifficultyEnglish(string value)
    {
        // Same rule as for categories: " Schwer " gives "hard", while an unknown value is returned
        // untouched.
        switch (value.Trim().ToLowerInvariant())
        {
            case "leicht": return "easy";
            case "mittel": return "medium";
            case "schwer": return "hard";
            case "extrem": return "extreme";
            default: return value;
        }
    }

    private static void LoadSettings()
    {
        // The flag is set before reading, so an unreadable file still counts as loaded;
        // ReadSettings then supplies defaults.
        _metaLoaded = true;
        Meta = ReadSettings(SettingsFile);
    }

    /// <summary>
    /// A missing file is created with the defaults (UTF-8 without BOM). Any error is logged and
    /// yields defaults. Afterwards null lists get their defaults, and AssetCategories also gets
    /// them when empty, while empty Categories or Difficulties are kept.
    /// </summary>
    private static Settings ReadSettings(string file)
    {
        Settings s;
        try
        {
            if (File.Exists(file))
            {
                s = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(file), Replace) ?? new Settings();
            }
            else
            {
                s = new Settings();
                File.WriteAllText(file, JsonConvert.SerializeObject(s, Formatting.Indented), new UTF8Encoding(false));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge] workshop.json: " + e.Message);
            s = new Settings();
        }
        if (s.Categories == null) s.Categories = new Settings().Categories;
        if (s.Difficulties == null) s.Difficulties = new Settings().Difficulties;
        if (s.AssetCategories == null || s.AssetCategories.Count == 0) s.AssetCategories = new Settings().AssetCategories;
        return s;
    }

    /// <summary>
    /// A missing file, unreadable JSON or a null result all yield an empty Votes.
    /// </summary>
    private static Votes LoadVotes(string dir)
    {
        try
        {
            string file = Path.Combine(dir, "votes.json");
            if (File.Exists(file)) return JsonConvert.DeserializeObject<Votes>(File.ReadAllText(file), Replace) ?? new Votes();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[Forge] votes.json: " + e.Message);
        }
        return new Votes();
    }

    /// <summary>Biome slots in order, what fills them, where the run starts and ends, and the copies placed after each slot.</summary>
    internal static string PlanOf(PeakMap map, bool german = false) => PlanOf(map?.Base, german);

    private static string PlanOf(BaseSpec b, bool german)
    {
        // With german set, the German text is always used; otherwise Loc.Tr chooses by the current
        // language.
        string Tr(string de, string en) => german ? de : Loc.Tr(de, en);
        if (b == null) return "";
        List<string> parts = new List<string>();
        // The five fixed slots. The index i is also the row passed to BiomeOfRow and compared with
        // StartSegment and EndSegment.
        string[] names = { "Beach", "Tropics", "Alpine", "Caldera", "TheKiln" };
        int n = 0;
        for (int i = 0; i < 5; i++)
        {
            string option = b.Segments != null && b.Segments.TryGetValue(names[i], out string v) ? v : null;
            // A missing or "default" option falls back to StripNative, else "none". "none" ends up
            // with the filler "Original".
            if (string.IsNullOrEmpty(option) || option == "default") option = b.StripNative ?? "none";  // legacy maps keep a single option
            // Slots set to "off" are left out, and the numbering n counts only the slots and
            // copies that are shown.
            if (option == "off") continue;
            string layout = LorviNex.Launch.BiomePlan.BiomeOfRow(b, i, "?");
            if (!german) layout = ScatterPresets.BiomeLabel(layout);
            // Eigener Name schlägt den gebauten.
            string label = b.SegmentNames != null && b.SegmentNames.TryGetValue(names[i], out string named) && !string.IsNullOrWhiteSpace(named) ? named : layout;
            // "naked" means bare, "all" means empty, "props" means no scatter; any other option
            // shows "Original".
            string filler = option == "naked" ? Tr("nackt", "bare") : option == "all" ? Tr("leer", "empty") : option == "props" ? Tr("ohne Streu", "no scatter") : "Original";
            if (b.StartSegment == i) filler += Tr(", Start", ", start");
            if (b.EndSegment == i) filler += Tr(", Ende", ", end");
            // Example: slot 0 with option "naked" and StartSegment 0 gives "1 <label> (bare,
            // start)" in English; parts are joined with " · ".
            parts.Add($"{++n} {label} ({filler})");
            if (b.Copies != null)
            {
                // Copies belong to the slot named in Of (ignoring case) and are listed right after
                // it. A copy's name comes from SegmentNames by its Key, else the layout plus "
                // (copy)".
                foreach (CopySpec c in b.Copies.Where(c => c != null && string.Equals(c.Of, names[i], StringComparison.OrdinalIgnoreCase)))
                {
                    string copy = b.SegmentNames != null && !string.IsNullOrEmpty(c.Key) && b.SegmentNames.TryGetValue(c.Key, out string cn) && !string.IsNullOrWhiteSpace(cn) ? cn : Tr(layout + " (Kopie)", layout + " (copy)");
                    parts.Add($"{++n} {copy}");
                }
            }
        }
        return string.Join("  ·  ", parts);
    }

    /// <summary>Eine Karte im Katalog: lokal, heruntergeladen oder nur online bekannt.</summary>
    internal sealed class Entry
    {
        /// <summary>
        /// The folder name for local maps and "_net/&lt;folder&gt;" for downloaded ones; this is
        /// also the key in MapIndex.
        /// </summary>
        internal string Id;

        /// <summary>
        /// Null for entries known only from the server; ThumbOf and Apply skip such entries.
        /// </summary>
        internal string Dir;

        internal string Title;

        internal string Author;

        internal string Description;

        internal string Category;

        internal string Difficulty;

        /// <summary>Player range from map.json; null if it has none.</summary>
        internal int[] LocalPlayers;

        /// <summary>Spielmodus und Aufstellung aus map.json; leer, wenn sie keine nennt.</summary>
        internal string LocalMode = "";

        internal string LocalLineup = "";

        /// <summary>Local mode from map.json, else the server's.</summary>
        internal string Mode { get => string.IsNullOrEmpty(LocalMode) ? Remote?.PlayMode ?? "" : LocalMode; }

        internal string Lineup { get => string.IsNullOrEmpty(LocalLineup) ? Remote?.PlayLineup ?? "" : LocalLineup; }

        /// <summary>
        /// The local range wins; otherwise the server's value; 0 when neither exists.
        /// </summary>
        internal int PlayersMin { get => LocalPlayers?[0] ?? Remote?.PlayersMin ?? 0; }

        internal int PlayersMax { get => LocalPlayers?[1] ?? Remote?.PlayersMax ?? 0; }

        internal int Revision;

        internal int Terrain;

        internal int Props;

        internal int Scatters;

        internal int Hazards;

        internal List<string> Tags = new List<string>();

        internal string Kind = "";

        internal string BiomeSize = "";

        internal BaseSpec Base;

        internal string LoadError;

        internal DateTime Modified;

        internal DateTime Created;

        internal Texture2D Thumb;

        /// <summary>
        /// Stamp of thumb.png at scan time; Apply compares it to decide whether a loaded texture
        /// can be reused.
        /// </summary>
        internal long ThumbStamp;

        /// <summary>
        /// Created once per entry and never replaced, so the loader can track this card's request.
        /// </summary>
        internal readonly ThumbLoader.Slot ThumbSlot = new ThumbLoader.Slot();

        internal bool Mine;

        internal bool Downloaded;

        /// <summary>Revision of the downloaded copy, from its online stamp or else map.json.</summary>
        internal int NetRev;

        /// <summary>Wann die heruntergeladene Kopie eingezogen ist (siehe InstalledAt).</summary>
        internal DateTime NetInstalledAt;

        /// <summary>Der Stempel nennt eine onlineId – sonst stammt NetOnlineId aus seiner Id.</summary>
        internal bool NetOnlineIdSure;

        internal bool Outdated;

        internal bool Superseded;

        /// <summary>Bytes on disk, from the map index or measured.</summary>
        internal long Bytes;

        /// <summary>Id of a downloaded map: its folder name without the revision.</summary>
        internal string NetId = "";

        internal string NetPkg = "";

        /// <summary>Content hash from the online stamp, lower case.</summary>
        internal string NetCid = "";

        /// <summary>Catalog id from the online stamp.</summary>
        internal string NetOnlineId = "";

        /// <summary>Titel nur als Ausweichlösung aus der Kennung, wenn map.json keinen liefert.</summary>
        internal bool TitleFromId;

        /// <summary>Online stamp (.forge-online.json) of a published map; null for downloaded copies.</summary>
        internal OnlineLink Online;

        /// <summary>Map changed locally since it was published.</summary>
        internal bool OnlineChanged;

        /// <summary>Server's catalog metadata for this entry, if any.</summary>
        internal OnlineCatalog.Remote Remote;

        /// <summary>Id in the online catalog: the server's entry, else the own publication's stamp; "" if none.</summary>
        internal string OnlineId => Remote?.Id ?? Online?.Id ?? "";

        /// <summary>Known from the server, but the map isn't on disk.</summary>
        internal bool OnlineOnly { get => Dir == null && Remote != null; }

        /// <summary>
        /// 0 without server data.
        /// </summary>
        internal float Average { get => Remote?.VoteAvg ?? 0f; }

        internal int VoteCount { get => Remote?.VoteCount ?? 0; }

        /// <summary>Local votes from votes.json.</summary>
        internal Votes Votes = new Votes();

        internal bool IsBiome { get => string.Equals(Kind, "biome", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Built on every read, in English or via Loc.Tr, never forced to German.
        /// </summary>
        internal string Plan { get => PlanOf(Base, false); }

        internal string LocalLine { get => Loc.Tr("Heruntergeladen · Rev. " + NetRev + " · " + WorkshopAssets.SizeText(Bytes), "Downloaded · rev. " + NetRev + " · " + WorkshopAssets.SizeText(Bytes)); }
        /// <summary>
        /// Empty without a stamp. While unchanged it shows the revision and visibility; after local
        /// edits it asks for republishing.
        /// </summary>
        internal string OnlineBadge
        {
            get
            {
                if (Online == null) return "";
                if (!OnlineChanged)
                    return Loc.Tr("Online · Rev " + Online.Rev + " · " + (Online.Private ? "privat" : "öffentlich"),
                        "Online · Rev " + Online.Rev + " · " + (Online.Private ? "private" : "public"));
                return Loc.Tr("Lokal geändert – erneut veröffentlichen", "Changed locally – publish again");
            }
        }
    }

    /// <summary>
    /// One vote as stored in votes.json.
    /// </summary>
    internal sealed class Vote
    {
        [JsonProperty("stars")]
        public int Stars;

        [JsonProperty("who")]
        public string Who = "";

        [JsonProperty("name")]
        public string Name = "";

        [JsonProperty("at")]
        public string At = "";
    }

    /// <summary>
    /// Root object of votes.json.
    /// </summary>
    internal sealed class Votes
    {
        [JsonProperty("votes")]
        public List<Vote> List = new List<Vote>();
    }

    /// <summary>Categories and difficulties come from workshop.json in the maps folder, editable there without a rebuild.</summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Defaults, used only when workshop.json lacks the list; with Replace a list from the file
        /// takes their place entirely.
        /// </summary>
        [JsonProperty("categories")]
        public List<string> Categories = new List<string> { "Aufstieg", "Parkour", "Minispiel", "Erkundung", "Rätsel", "Wettkampf", "Sandbox", "Experiment" };

        [JsonProperty("difficulties")]
        public List<string> Difficulties = new List<string> { "leicht", "mittel", "schwer", "extrem" };

        [JsonProperty("assetCategories")]
        public List<string> AssetCategories = new List<string> { "Bauwerke", "Brücken & Wege", "Felsen & Gelände", "Pflanzen & Natur", "Deko & Möbel", "Parkour & Hindernisse", "Fahrzeuge", "Waffen & Werkzeuge", "Sonstiges" };
    }

    /// <summary>
    /// Built by Scan without touching the catalog and consumed by Apply.
    /// </summary>
    internal sealed class ScanResult
    {
        internal Settings Meta;

        /// <summary>
        /// Parsed counts summaries freshly parsed by the index, Cached those served from it.
        /// </summary>
        internal int Parsed;

        internal int Cached;

        /// <summary>
        /// Totals from Scan's three stopwatches, in milliseconds.
        /// </summary>
        internal long MsJson;

        internal long MsExtra;

        internal long MsSizes;

        internal int Count { get => Entries.Count; }

        internal readonly List<Entry> Entries = new List<Entry>();

        /// <summary>
        /// One pair per local map: its id and the set of its summary's Refs.
        /// </summary>
        internal List<KeyValuePair<string, HashSet<string>>> Refs = new List<KeyValuePair<string, HashSet<string>>>();
    }
}
