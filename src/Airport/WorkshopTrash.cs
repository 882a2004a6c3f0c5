using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Online;
using UnityEngine;
namespace LorviNex.Airport;

/// <summary>
/// Der Workshop-Papierkorb: lesen, wiederherstellen, endgültig löschen.
///
/// Was der Workshop-Manager lokal entfernt, liegt im Papierkorb-Ordner. Eine kleine Liste
/// im Papierkorb selbst (<c>index.json</c>) merkt sich Art, Kennung, Titel und Ursprung
/// jedes Eintrags. Fehlt ein Eintrag in der Liste, wird er so gut es geht aus dem Ordner
/// erschlossen (Kennung aus dem Stempel, Ursprung am Ordnernamen).
/// </summary>
static class WorkshopTrash
{
	internal const string IndexName = "index.json";

	internal const string KMap = "map";
	internal const string KAsset = "asset";
	internal const string KItem = "item";
	internal const string KDownload = "download";
	internal const string KCleanup = "cleanup";
	internal const string KOptimized = "optimized";
	internal const string KOther = "other";
	internal const string KExpedition = "expedition";

	/// <summary>Die Art-Namen, wie der Papierkorb sie nach außen sagt.</summary>
	internal static readonly string[] Kinds = { KMap, KAsset, KItem, KDownload, KCleanup, KOptimized, KExpedition, KOther };

	/// <summary>Zählt jede Änderung (Eintrag weg/zurück/neu) – das Panel prüft sie, um die
	/// Anzeige nachzuziehen.</summary>
	internal static int Version;

	internal static string Root => WorkshopAssets.TrashDir;
	internal static string IndexFile => Path.Combine(Root, IndexName);

	internal sealed class IndexRecord
	{
		[JsonProperty("path")] public string Path = "";
		[JsonProperty("kind")] public string Kind = "";
		[JsonProperty("sub", NullValueHandling = NullValueHandling.Ignore)] public string Sub;
		[JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string Id;
		[JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)] public string Title;
		[JsonProperty("origin")] public string Origin = "";
		/// <summary>
		/// False is the default and is left out of the JSON, so an absent field reads as a
		/// whole-folder entry that was not subscribed.
		/// </summary>
		[JsonProperty("files", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Files;
		[JsonProperty("subscribed", DefaultValueHandling = DefaultValueHandling.Ignore)] public bool Subscribed;
		[JsonProperty("at")] public string At = "";
	}

	sealed class IndexData
	{
		[JsonProperty("format")] public string Format = "peaktrash/1";
		[JsonProperty("entries")] public List<IndexRecord> Entries = new();
	}

	// --- Eintrag im Papierkorb --------------------------------------------------------

	/// <summary>Ein Eintrag – ein Ordner im Papierkorb.</summary>
	internal sealed class Entry
	{
		/// <summary>Der Ordner im Papierkorb.</summary>
		internal string Dir = "";
		/// <summary>Relativ zum Papierkorb, mit <c>/</c>.</summary>
		internal string Rel = "";
		/// <summary>map, asset, item, download, cleanup, optimized, expedition oder other.</summary>
		internal string Kind = KOther;
		internal string Sub; // bei einem Download die Art (map/asset/item)
		internal string Id;
		internal string Title;
		/// <summary>Wo der Eintrag herkam, absolut.</summary>
		internal string Origin;
		/// <summary>Der Ursprung relativ zu <c>maps</c>.</summary>
		internal string OriginRel;
		/// <summary>Der Eintrag zählt als lose Dateien, die einzeln an ihren Ursprung
		/// zurückgehen, nicht als ganzer Ordner.</summary>
		internal bool Files;
		internal readonly List<string> Exclude = new(); // enthaltene Kartenordner, die eigene Einträge sind
		internal bool Subscribed; // beim Löschen abonniert – beim Wiederherstellen wieder abonnieren
		/// <summary>Aus der Liste gelesen, nicht nur aus dem Ordner erschlossen.</summary>
		internal bool FromIndex;
		internal DateTime Deleted; // wann in den Papierkorb
		internal long Bytes;
		internal int FileCount;
		internal string ThumbFile;
		internal string Where;
		/// <summary>Was am Ursprungsort bereits steht – relativ, wie unter <c>maps</c>; sonst <c>null</c>.</summary>
		internal string ConflictRel;
		internal readonly ThumbLoader.Slot ThumbSlot = new();
		internal Texture2D Thumb;

		internal string Filter => Kind == KDownload ? KDownload : Kind;
		internal bool CanRestore => Origin != null;
		internal bool CanRename => Kind == KMap;
	}

	internal sealed class ScanResult
	{
		internal long Bytes;
		internal long Ms;
		internal string Error;
		internal readonly List<Entry> Entries = new();
	}

	// --- Pfade ------------------------------------------------------------------------

	static string Full(string p)
	{
		// GetFullPath throws on malformed paths; the fallback then keeps the raw text, with only
		// trailing slashes removed.
		try { return Path.GetFullPath(p ?? "").TrimEnd('\\', '/'); }
		catch { return (p ?? "").TrimEnd('\\', '/'); }
	}

	static string RelTo(string root, string path)
	{
		var a = Full(root);
		var b = Full(path);
		// The root itself maps to an empty string. Optimized entries rely on that, since their
		// OriginRel is "" and they restore straight into the maps root.
		if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return "";
		// A path outside the root comes back absolute, not relative; callers such as Record and
		// the origin lookup in Scan depend on that to keep foreign origins intact.
		if (!b.StartsWith(a + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return b;
		return b.Substring(a.Length + 1).Replace('\\', '/');
	}

	/// <summary>
	/// Index paths are compared through this key, so separators, leading or trailing slashes and
	/// case differences never make two records for one folder.
	/// </summary>
	static string Key(string rel) => (rel ?? "").Replace('\\', '/').Trim('/').ToLowerInvariant();

	// --- Scan -------------------------------------------------------------------------

	static readonly Regex StampRe =
		new(@"^(.*?)_(\d{8}_\d{6})(?:_\d{3})?(?:_[0-9a-f]{6})?$", RegexOptions.Compiled);
	static readonly Regex StampOnlyRe =
		new(@"^(\d{8}_\d{6})(?:_\d{3})?$", RegexOptions.Compiled);
	static readonly Regex NameRe =
		new(@"^[A-Za-z0-9][A-Za-z0-9_\-\.]{0,79}$", RegexOptions.Compiled);

	/// <summary>Liest den ganzen Papierkorb: was da liegt, wo es herkam, was es wiegt.</summary>
	internal static ScanResult Scan(string trashRoot, string mapsRoot)
	{
		var r = new ScanResult();
		var sw = System.Diagnostics.Stopwatch.StartNew();
		try
		{
			if (!Directory.Exists(trashRoot)) return r;
			IndexData data;
			// The index is read under the same lock that Record and Forget write under, so a scan
			// never sees a half-replaced list.
			lock (Gate) data = ReadIndexFile(trashRoot);
			var byPath = new Dictionary<string, IndexRecord>();
			foreach (var rec in data.Entries)
				if (rec != null && !string.IsNullOrEmpty(rec.Path)) byPath[Key(rec.Path)] = rec;

			void Add(Entry e)
			{
				e.Rel = RelTo(trashRoot, e.Dir);
				if (byPath.TryGetValue(Key(e.Rel), out var rec))
				{
					e.FromIndex = true;
					if (!string.IsNullOrEmpty(rec.Kind)) e.Kind = rec.Kind;
					if (!string.IsNullOrEmpty(rec.Sub)) e.Sub = rec.Sub;
					if (!string.IsNullOrEmpty(rec.Id)) e.Id = rec.Id;
					if (!string.IsNullOrEmpty(rec.Title)) e.Title = rec.Title;
					// The kind from scanning can already mark an entry as loose files; an index
					// record can add that flag but never clear it.
					e.Files = rec.Files || e.Files;
					e.Subscribed = rec.Subscribed;
					// A record's origin was stored by RelTo against the maps root, and RelTo
					// returns the absolute path when the origin lay outside it. So a rooted value
					// is used as it stands, and only a relative one is joined onto mapsRoot. The
					// assignment also sets OriginRel, which the Where text and the conflict check
					// use below.
					e.Origin = Path.IsPathRooted(e.OriginRel = rec.Origin ?? "")
						? e.OriginRel
						: Path.Combine(mapsRoot, e.OriginRel.Replace('/', Path.DirectorySeparatorChar));
					if (DateTime.TryParse(rec.At, CultureInfo.InvariantCulture,
						DateTimeStyles.AssumeLocal, out var at)) e.Deleted = at;
				}
				else if (e.OriginRel != null)
					e.Origin = Path.Combine(mapsRoot, e.OriginRel.Replace('/', Path.DirectorySeparatorChar));
				Measure(e);
				if (e.Origin != null)
				{
					// For file entries the shared folder is shown beneath the origin. OriginRel
					// "user" with Where "sub" shows "user/sub"; with an empty OriginRel it shows
					// just "sub".
					e.Where = e.Files && !string.IsNullOrEmpty(e.Where)
						? (e.OriginRel.Length > 0 ? e.OriginRel.TrimEnd('/') + "/" : "") + e.Where
						: e.OriginRel;
					// A failing conflict check only leaves the entry without a conflict hint; the
					// scan goes on.
					try { e.ConflictRel = ConflictIn(e, e.Origin, mapsRoot); }
					catch { /* ohne Treffer anzeigen */ }
				}
				// Entries without a readable index time take it from the stamp in the folder name
				// or from the write time.
				if (e.Deleted == default) e.Deleted = GuessTime(e.Dir);
				// map.json/item.json tragen Kennung und Titel.
				if (!e.Files && e.Title == null)
				{
					var meta = ReadMeta(e.Dir);
					e.Id ??= meta.id;
					e.Title = meta.title; // ohne Titel greift unten die Kennung
				}
				if (!e.Files)
					foreach (var t in new[] { "thumb.png", "icon.png" })
					{
						var f = Path.Combine(e.Dir, t);
						if (File.Exists(f)) { e.ThumbFile = f; break; }
					}
				if (string.IsNullOrWhiteSpace(e.Title)) e.Title = e.Id ?? Path.GetFileName(e.Dir);
				r.Entries.Add(e);
				r.Bytes += e.Bytes;
			}

			foreach (var dir in Directory.GetDirectories(trashRoot))
			{
				var name = Path.GetFileName(dir);
				switch (name.ToLowerInvariant())
				{
					case "_karten":
						ScanMaps(dir, Add);
						break;
					case "_net":
						ScanNet(dir, Add);
						break;
					case "_items":
						foreach (var d in Directory.GetDirectories(dir))
						{
							// The id from item.json wins; otherwise the folder name without its
							// stamp is used, and this id also fixes the origin path.
							var id = ReadMeta(d).id ?? Bare(Path.GetFileName(d));
							Add(new Entry { Dir = d, Kind = KItem, Id = id,
								OriginRel = "_workshop/_items/" + id });
						}
						break;
					case "_optimiert":
						foreach (var d in Directory.GetDirectories(dir))
							Add(new Entry { Dir = d, Kind = KOptimized, Files = true,
								OriginRel = "" });
						break;
					case "_expeditionen":
						foreach (var d in Directory.GetDirectories(dir))
							Add(new Entry { Dir = d, Kind = KExpedition, Files = true,
								Id = Bare(Path.GetFileName(d)), OriginRel = "_expeditions" });
						break;
					default:
						// Folders starting with "_" or "." get no origin, so they can only be
						// purged.
						if (name.StartsWith("_", StringComparison.Ordinal)
							|| name.StartsWith(".", StringComparison.Ordinal))
							Add(new Entry { Dir = dir, Kind = KOther });
						else
						{
							// Ordner ohne eigene Kategorie: mit item.json ein Asset, sonst Sonstiges.
							var id = ReadMeta(dir).id;
							var asset = File.Exists(Path.Combine(dir, "item.json"));
							Add(asset
								? new Entry { Dir = dir, Kind = KAsset, Id = id ?? Bare(name),
									OriginRel = "_workshop/" + (id ?? Bare(name)) }
								: new Entry { Dir = dir, Kind = KOther, Id = id ?? Bare(name) });
						}
						break;
				}
			}
			// Newest deletions come first. Entries with no known time get DateTime.MinValue from
			// GuessTime and sort last.
			r.Entries.Sort((a, b) => b.Deleted.CompareTo(a.Deleted));
		}
		catch (Exception e)
		{
			r.Error = e.Message;
			Plugin.Log.LogWarning("[Forge] Workshop: Papierkorb lesen – " + e.Message);
		}
		r.Ms = sw.ElapsedMilliseconds;
		return r;
	}

	/// <summary>Die Karten-Einträge: jeder Unterordner mit <c>map.json</c> ist eine Karte. Liegt
	/// daneben noch anderes (Dateien oder Ordner ohne <c>map.json</c>), kommt ein
	/// Cleanup-Eintrag dazu, der die Kartenordner ausnimmt.</summary>
	static void ScanMaps(string karten, Action<Entry> add)
	{
		foreach (var uper in Directory.GetDirectories(karten))
		{
			var user = Path.GetFileName(uper);
			foreach (var stamp in Directory.GetDirectories(uper))
			{
				// Only subfolders that contain map.json count as maps. Everything else under a
				// stamp folder falls to the cleanup entry below.
				var maps = Directory.GetDirectories(stamp).Where(d =>
					File.Exists(Path.Combine(d, "map.json"))).ToList();
				foreach (var m in maps)
					add(new Entry { Dir = m, Kind = KMap, Id = user,
						OriginRel = user });
				// A cleanup entry is added only when the stamp folder holds loose files or folders
				// that are not maps. A stamp holding nothing but maps yields no cleanup entry.
				if (Directory.GetFiles(stamp).Length > 0
					|| Directory.GetDirectories(stamp).Length > maps.Count)
				{
					var cu = new Entry { Dir = stamp, Kind = KCleanup, Files = true, Id = user,
						OriginRel = user };
					foreach (var m in maps) cu.Exclude.Add(Path.GetFileName(m));
					add(cu);
				}
			}
			// Files lying directly in a user folder become an "other" entry with no origin, so
			// they can be purged but never restored automatically.
			if (Directory.GetFiles(uper).Length > 0)
				add(new Entry { Dir = uper, Kind = KOther, Id = user, Files = true });
		}
	}

	/// <summary>Die Download-Einträge (<c>_net/assets|items|&lt;map-id&gt;</c>).</summary>
	static void ScanNet(string net, Action<Entry> add)
	{
		foreach (var dir in Directory.GetDirectories(net))
		{
			var name = Path.GetFileName(dir);
			var low = name.ToLowerInvariant();
			if (low == "assets" || low == "items")
			{
				var sub = low == "items" ? KItem : KAsset;
				foreach (var d in Directory.GetDirectories(dir))
				{
					var id = Bare(Path.GetFileName(d));
					add(new Entry { Dir = d, Kind = KDownload, Sub = sub, Id = id,
						OriginRel = "_net/" + low + "/" + id });
				}
			}
			else
			{
				var id = Bare(name);
				add(new Entry { Dir = dir, Kind = KDownload, Sub = KMap, Id = id,
					OriginRel = "_net/" + id });
			}
		}
	}

	/// <summary>Der Name ohne den Leerungsstempel.</summary>
	static string Bare(string name)
	{
		var m = StampRe.Match(name ?? "");
		// A name made only of a stamp leaves group 1 empty, so the whole name is returned
		// unchanged. "level_yyyyMMdd_HHmmss_abcdef" gives "level".
		return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : name;
	}

	/// <summary>Wann dahin verschoben – aus dem Stempel (<c>yyyyMMdd_HHmmss</c>) im Namen des
	/// Eintrags oder eines Ordners darüber bis zum Papierkorb. Ohne Stempel die Schreibzeit.</summary>
	static DateTime GuessTime(string dir)
	{
		// The walk climbs from the entry toward the trash root. The first folder whose name is a
		// stamp, or ends in one, supplies the time.
		for (var cur = dir; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
		{
			var name = Path.GetFileName(cur);
			var m = StampOnlyRe.Match(name);
			string stamp;
			if (m.Success) stamp = m.Groups[1].Value;
			else { var m2 = StampRe.Match(name); stamp = m2.Success ? m2.Groups[2].Value : null; }
			if (stamp != null && DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss",
				CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t))
				return t;
			// The walk stops at the trash folder, so folders above the trash are never read as
			// stamps.
			if (string.Equals(name, "_papierkorb", StringComparison.OrdinalIgnoreCase)) break;
		}
		// When even the write time cannot be read, MinValue is returned and the entry sorts to the
		// end.
		try { return Directory.GetLastWriteTime(dir); } catch { return DateTime.MinValue; }
	}

	/// <summary>Größe und Dateizahl (ohne ausgenommene Ordner). Bei Datei-Einträgen dazu der
	/// gemeinsame Ordner aller Dateien; ein optimierter Eintrag ohne Titel bekommt den Namen
	/// seines ersten Modells.</summary>
	static void Measure(Entry e)
	{
		string shared = null;
		string model = null;
		try
		{
			var root = new DirectoryInfo(e.Dir);
			// For loose-file "other" entries only the top level is counted, matching what Purge
			// deletes. Every other kind counts all nested files.
			IEnumerable<FileInfo> all = e.Kind == KOther && e.Files
				? root.GetFiles()
				: root.GetFiles("*", SearchOption.AllDirectories);
			foreach (var f in all)
			{
				// A file counts as excluded only when it sits inside one of the excluded map
				// folders; files at the top of the entry are always counted.
				if (e.Exclude.Count > 0 && IsExcluded(e, f.FullName)) continue;
				e.Bytes += f.Length;
				e.FileCount++;
				if (!e.Files) continue;
				// gemeinsamer Ordner aller Dateien
				var rel = RelTo(e.Dir, f.FullName);
				var cut = rel.LastIndexOf('/');
				var dir = cut < 0 ? "" : rel.Substring(0, cut);
				// Where ends up as the deepest folder all files share. Files in "a/b/x" and
				// "a/c/y" give "a"; a single file at the top gives "".
				shared = shared == null ? dir : CommonDir(shared, dir);
				if (model == null && ModelImport.IsModel(f.FullName)) model = f.Name;
			}
		}
		catch { /* Größe/Inhalt bleibt 0 */ }
		if (e.Files)
		{
			e.Where = shared;
			if (e.Kind == KOptimized && e.Title == null) e.Title = model;
		}
	}

	/// <summary>Der längste gemeinsame Ordner zweier relativer Wege ("" wenn keiner).</summary>
	static string CommonDir(string a, string b)
	{
		var pa = a.Split('/');
		var pb = b.Split('/');
		int i = 0;
		while (i < pa.Length && i < pb.Length && string.Equals(pa[i], pb[i], StringComparison.OrdinalIgnoreCase)) i++;
		return string.Join("/", pa.Take(i));
	}

	static bool IsExcluded(Entry e, string file)
	{
		var rel = RelTo(e.Dir, file);
		var cut = rel.IndexOf('/');
		// cut > 0 means the file lies below a subfolder; only that first folder name is checked
		// against Exclude.
		return cut > 0 && e.Exclude.Contains(rel.Substring(0, cut),
			StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>Kennung und Titel eines Ordners – aus <c>item.json</c>, sonst aus <c>map.json</c>.</summary>
	internal static (string id, string title) ReadMeta(string dir)
	{
		foreach (var file in new[] { "item.json", "map.json" })
		{
			var path = Path.Combine(dir ?? "", file);
			if (!File.Exists(path)) continue;
			string id = null, title = null, name = null;
			try
			{
				using var r2 = new StreamReader(path);
				using var jr = new JsonTextReader(r2);
				// Nur die obersten Felder lesen, bis Kennung und Titel da sind.
				if (!jr.Read() || jr.TokenType != JsonToken.StartObject) break;
				while (jr.Read() && jr.TokenType == JsonToken.PropertyName)
				{
					var p = (string)jr.Value;
					if (!jr.Read()) break;
					if (jr.TokenType == JsonToken.String)
					{
						if (p == "id") id = (string)jr.Value;
						else if (p == "title") title = (string)jr.Value;
						else if (p == "name") name = (string)jr.Value; // item.json heißt "name"
					}
					else jr.Skip();
					if (id != null && title != null) break;
				}
			}
			catch { /* unlesbar */ }
			// A title from "title" wins over "name"; blank values turn into null, so callers can
			// fall back with ??=.
			return (string.IsNullOrWhiteSpace(id) ? null : id,
				string.IsNullOrWhiteSpace(title) ? (string.IsNullOrWhiteSpace(name) ? null : name) : title);
		}
		return (null, null);
	}

	// --- Wiederherstellen / endgültig löschen ----------------------------------------

	/// <summary>Was gerade läuft und Papierkorb-Aktionen verbietet (null = nichts) –
	/// als (deutsch, englisch), wie die Status-Meldung im Panel.</summary>
	internal static (string De, string En)? GlobalBusy()
	{
		// The checks run in a fixed order and the first busy reason is returned, so the panel
		// shows one message at a time.
		if (ForgeLoad.Busy)
			return ("Gerade wird eine Karte aufgebaut – warte, bis sie fertig ist.",
				"A map is being built right now – wait until it is done.");
		var pub = MapPublisher.Current;
		if (pub != null && pub.Running)
			return ("Gerade läuft eine Veröffentlichung – warte, bis sie fertig ist.",
				"A publish is running right now – wait until it is done.");
		if (ContentManage.Busy)
			return ("Gerade wird ein Online-Eintrag geändert – einen Moment.",
				"An online entry is being changed – one moment.");
		var dl = MapDownloader.Current;
		if (dl != null && !dl.Finished)
			return ("Gerade läuft ein Download – warte, bis er fertig ist.",
				"A download is running right now – wait until it is done.");
		return null;
	}

	/// <summary>Was einen Schreibschritt unter <paramref name="target"/> gerade stört (null =
	/// nichts), inkl. der globalen Prüfung.</summary>
	internal static (string De, string En)? TargetBusy(string target)
	{
		var global = GlobalBusy();
		if (global != null) return global;
		var maps = EditorSession.MapsRoot();
		var t = Full(target);
		// A target matches when it equals the folder or lies beneath it; the separator keeps
		// "map2" from matching "map".
		bool Inside(string dir)
			=> !string.IsNullOrEmpty(dir)
				&& (string.Equals(Full(dir), t, StringComparison.OrdinalIgnoreCase)
					|| t.StartsWith(Full(dir) + Path.DirectorySeparatorChar,
						StringComparison.OrdinalIgnoreCase));
		var lobby = (LaunchPlan.ActiveMapId ?? "").Replace('\\', '/').Trim('/');
		// The lobby map id is a path relative to maps; any write inside it, or at the path itself,
		// is refused.
		if (lobby.Length > 0
			&& Inside(Path.Combine(maps, lobby.Replace('/', Path.DirectorySeparatorChar))))
			return ("Das betrifft die gewählte Lobby-Karte. Wähle erst eine andere Karte für die Lobby.",
				"This affects the selected lobby map. Choose a different lobby map first.");
		if (Inside(EditorSession.MapDir))
			return ("Das betrifft die gerade geladene Karte (Flug/Editor). Lade erst eine andere Karte.",
				"This affects the map that is loaded right now (flight/editor). Load a different map first.");
		return null;
	}

	/// <summary>Kollidiert das Wiederherstellen unter <paramref name="target"/> mit etwas, das
	/// schon da ist? Gibt das Vorhandene relativ zu <c>maps</c> zurück (null = frei).</summary>
	internal static string Conflict(Entry e, string target = null)
		=> e?.Origin == null ? null : ConflictIn(e, target ?? e.Origin, EditorSession.MapsRoot());

	/// <summary>
	/// Was am Ziel <paramref name="target"/> bereits steht – der Zielordner selbst, oder bei
	/// Datei-Einträgen die erste Datei, die dort entstehen soll, aber schon da ist.
	/// </summary>
	static string ConflictIn(Entry e, string target, string maps)
	{
		if (!e.Files)
			return Directory.Exists(target) || File.Exists(target) ? "maps/" + RelTo(maps, target) : null;
		foreach (var (_, dest) in FilePairs(e, target))
			if (File.Exists(dest) || Directory.Exists(dest)) return "maps/" + RelTo(maps, dest);
		return null;
	}

	/// <summary>Jede Datei eines Eintrags (ohne ausgenommene Ordner) mit ihrem Ziel unter
	/// <paramref name="target"/>.</summary>
	static IEnumerable<(string src, string dest)> FilePairs(Entry e, string target)
	{
		foreach (var f in Directory.GetFiles(e.Dir, "*", SearchOption.AllDirectories))
		{
			if (e.Exclude.Count > 0 && IsExcluded(e, f)) continue;
			yield return (f, Path.Combine(target, RelTo(e.Dir, f).Replace('/', Path.DirectorySeparatorChar)));
		}
	}

	/// <summary>Ordnername für "unter neuem Namen wiederherstellen": der ursprüngliche Name
	/// plus <c>_2</c> bis <c>_999</c>, bis einer frei ist (null, falls keiner mehr frei ist).</summary>
	internal static string FreeName(Entry e)
	{
		if (e == null || e.Origin == null) return null;
		var parent = Path.GetDirectoryName(Full(e.Origin)) ?? "";
		var bare = Path.GetFileName(Full(e.Origin));
		// Suffixes _2 up to _999 are tried in turn. An origin "level" gives "level_2" first, and
		// null once all of them are taken.
		for (int i = 2; i < 1000; i++)
		{
			var cand = bare + "_" + i;
			if (!Directory.Exists(Path.Combine(parent, cand))
				&& !File.Exists(Path.Combine(parent, cand))) return cand;
		}
		return null;
	}

	internal sealed class Outcome
	{
		internal bool Ok;
		/// <summary>Relativ zu <c>maps</c>, falls etwas im Weg stand.</summary>
		internal string Conflict;
		/// <summary>Die Meldung auf Deutsch und Englisch.</summary>
		internal string De = "";
		internal string En = "";
		/// <summary>Wohin zurückgelegt wurde.</summary>
		internal string Target = "";
	}

	/// <summary>Stellt einen Eintrag an seinem ursprünglichen Ort wieder her. Ohne bekannten
	/// Ursprung geht nichts automatisch zurück.</summary>
	/// <param name="newName">Wiederherstellen unter neuem Namen (nur eigene Karten).</param>
	internal static Outcome Restore(Entry e, string newName = null)
	{
		var o = new Outcome();
		if (e == null || !Directory.Exists(e.Dir))
		{
			o.De = "Eintrag nicht mehr im Papierkorb."; o.En = "The entry is no longer in the trash.";
			return o;
		}
		if (e.Origin == null)
		{
			o.De = "Ursprünglicher Ort unbekannt – bitte von Hand zurückschieben (Ordner öffnen).";
			o.En = "Original location unknown – move it back by hand (open folder).";
			return o;
		}
		var target = e.Origin;
		if (!string.IsNullOrWhiteSpace(newName))
		{
			newName = newName.Trim();
			if (!e.CanRename)
			{
				o.De = "Unter neuem Namen geht nur bei eigenen Karten.";
				o.En = "Restoring under a new name only works for your own maps.";
				return o;
			}
			// Names must start with a letter or digit and stay within 80 characters. A leading
			// underscore is also refused, because underscore folders under maps, such as _workshop
			// and _net, are origins of other kinds.
			if (!NameRe.IsMatch(newName) || newName.StartsWith("_", StringComparison.Ordinal))
			{
				o.De = "Ungültiger Ordnername „" + newName + "“ (Buchstaben, Ziffern, _ und -).";
				o.En = "Invalid folder name “" + newName + "” (letters, digits, _ and -).";
				return o;
			}
			// A renamed map goes next to its original location, only under the new folder name.
			target = Path.Combine(Path.GetDirectoryName(Full(e.Origin)) ?? EditorSession.MapsRoot(), newName);
		}
		var busy = TargetBusy(target);
		if (busy != null) { o.De = busy.Value.De; o.En = busy.Value.En; return o; }
		// Nothing is ever overwritten: any file or folder at the target stops the whole restore
		// before anything moves.
		var conflict = Conflict(e, target);
		if (conflict != null)
		{
			o.Conflict = conflict;
			if (e.Kind == KDownload && !e.Files)
			{
				// Der frisch heruntergeladene Stand steht schon da – die alte Kopie im
				// Papierkorb ist überflüssig.
				o.De = conflict + " gibt es schon wieder (gleicher Stand neu heruntergeladen). "
					+ "Der Eintrag im Papierkorb ist überflüssig – du kannst ihn endgültig löschen.";
				o.En = conflict + " exists again (same version downloaded again). "
					+ "The trash entry is redundant – you can delete it permanently.";
			}
			else if (e.Files)
			{
				o.De = conflict + " gibt es schon – Wiederherstellen würde es überschreiben. "
					+ "Verschiebe die vorhandene Datei erst weg.";
				o.En = conflict + " already exists – restoring would overwrite it. "
					+ "Move the existing file away first.";
			}
			else if (e.CanRename)
			{
				o.De = conflict + " gibt es schon. Stelle die Karte unter einem neuen Namen wieder her.";
				o.En = conflict + " already exists. Restore the map under a new name.";
			}
			else
			{
				o.De = conflict + " gibt es schon (gleiche Id). Lösche oder verschiebe das vorhandene "
					+ "erst – überschrieben wird nie.";
				o.En = conflict + " already exists (same id). Delete or move the existing one first "
					+ "– nothing is ever overwritten.";
			}
			return o;
		}
		try
		{
			if (!e.Files)
			{
				// Directory.Move needs the parent to exist but fails if the target does; the
				// conflict check above has already made sure it does not.
				var parent = Path.GetDirectoryName(target) ?? EditorSession.MapsRoot();
				Directory.CreateDirectory(parent);
				Directory.Move(e.Dir, target);
			}
			else
			{
				int n = 0;
				// The pairs are collected before anything moves, because FilePairs enumerates the
				// same folder the moves are emptying.
				foreach (var (src, dest) in FilePairs(e, target).ToList())
				{
					Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? target);
					File.Move(src, dest);
					n++;
				}
				// Moving files leaves their folders behind in the trash; these are removed
				// bottom-up, and only when they are empty.
				PruneEmpty(e.Dir);
				o.De = n + " Datei(en)";
				o.En = n + " file(s)";
			}
			// Whole-folder and file entries both end up here, so emptied category parents such as
			// a stamp or user folder disappear. The walk stops at the trash root and at the
			// category folders.
			PruneParents(e.Dir);
			Forget(e.Rel);
			Version++;
			o.Ok = true;
			o.Target = target;
			Plugin.Log.LogInfo("[Forge] Workshop: aus dem Papierkorb wiederhergestellt ("
				+ e.Kind + (e.Sub != null ? "/" + e.Sub : "") + " '" + e.Title + "'): " + e.Dir + " → " + target + ".");
			return o;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("[Forge] Workshop: Wiederherstellen fehlgeschlagen (" + e.Dir + "): " + ex.Message);
			o.De = "Wiederherstellen fehlgeschlagen: " + ex.Message;
			o.En = "Restoring failed: " + ex.Message;
			return o;
		}
	}

	/// <summary>Nach einem Wiederherstellen: die betroffenen Listen des Managers neu laden und
	/// ein beim Löschen abonniertes Asset oder Item wieder abonnieren.</summary>
	internal static void Refresh(Entry e)
	{
		// For downloads the kind that counts is Sub, so a downloaded map reloads the map lists.
		var kind = e.Kind == KDownload ? e.Sub : e.Kind;
		bool maps = kind == KMap || kind == KCleanup || kind == KOptimized;
		// Ein optimierter Eintrag kann Assets wie Items betreffen – beide Listen nachziehen.
		bool assets = kind == KAsset || kind == KOptimized;
		bool items = kind == KItem || kind == KOptimized;
		try
		{
			if (maps) { WorkshopLibrary.Reload(); MapContents.Invalidate(); }
			if (assets)
			{
				WorkshopAssets.Reload();
				WorkshopAssets.LibraryDirty = true;
				// The subscription is reapplied only to the copy that matches where the entry came
				// from: a downloaded one for a download entry, a local one otherwise.
				if (e.Subscribed && e.Id != null)
					WorkshopAssets.SetSubscribed(WorkshopAssets.Items.FirstOrDefault(a =>
						string.Equals(a.Id, e.Id, StringComparison.OrdinalIgnoreCase)
						&& a.Downloaded == (e.Kind == KDownload)), true);
			}
			if (items)
			{
				WorkshopItems.Reload();
				if (e.Subscribed && e.Id != null)
					WorkshopItems.SetSubscribed(WorkshopItems.Items.FirstOrDefault(i =>
						string.Equals(i.Id, e.Id, StringComparison.OrdinalIgnoreCase)
						&& i.Downloaded == (e.Kind == KDownload)), true);
			}
		}
		catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Workshop: nach dem Wiederherstellen neu laden – " + ex.Message); }
	}

	/// <summary>Löscht einen Eintrag <i>endgültig</i> – nur innerhalb des Papierkorbs und nur,
	/// wenn gerade nichts anderes läuft.</summary>
	internal static Outcome Purge(Entry e)
	{
		var o = new Outcome();
		if (e == null || !Directory.Exists(e.Dir))
		{
			o.De = "Eintrag nicht mehr im Papierkorb."; o.En = "The entry is no longer in the trash.";
			return o;
		}
		// Nie außerhalb des Papierkorbs löschen.
		var trash = Full(Root);
		var dir = Full(e.Dir);
		// The separator is appended so that the trash root itself, and a sibling folder whose name
		// merely starts the same, are both refused.
		if (!dir.StartsWith(trash + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			o.De = "Nur Einträge im Papierkorb lassen sich hier löschen.";
			o.En = "Only trash entries can be deleted here.";
			return o;
		}
		// Nicht löschen, während Aufbauen, Veröffentlichen, Ändern oder Laden läuft.
		var busy = GlobalBusy();
		if (busy != null) { o.De = busy.Value.De; o.En = busy.Value.En; return o; }
		try
		{
			// A loose-file "other" entry covers only the files directly in its folder, the same
			// set Measure counts. Its subfolders belong to other entries.
			if (e.Kind == KOther && e.Files)
				foreach (var f in Directory.GetFiles(dir))
					DeleteFile(f);
			else if (e.Exclude.Count > 0)
			{
				// die Kartenordner bleiben – sie sind eigene Einträge
				foreach (var f in Directory.GetFiles(dir)) DeleteFile(f);
				// Map folders listed in Exclude are scanned as entries of their own, so a cleanup
				// purge has to leave them standing.
				foreach (var sub in Directory.GetDirectories(dir))
					if (!e.Exclude.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
						DeleteDir(sub);
			}
			else DeleteDir(dir);
			PruneParents(e.Dir);
			Forget(e.Rel);
			Version++;
			o.Ok = true;
			Plugin.Log.LogInfo("[Forge] Workshop: endgültig gelöscht aus dem Papierkorb ("
				+ e.Kind + (e.Sub != null ? "/" + e.Sub : "") + " '" + e.Title + "', " + WorkshopAssets.SizeText(e.Bytes) + "): " + e.Dir + ".");
			return o;
		}
		catch (Exception ex)
		{
			Plugin.Log.LogWarning("[Forge] Workshop: endgültig löschen fehlgeschlagen (" + e.Dir + "): " + ex.Message);
			o.De = "Löschen fehlgeschlagen: " + ex.Message;
			o.En = "Deleting failed: " + ex.Message;
			// A failure can strike after part of the entry is gone, so the version still moves on
			// and the panel rescans.
			Version++; // womöglich teilweise gelöscht – die Liste nachziehen
			return o;
		}
	}

	/// <summary>Datei löschen, notfalls nach Aufheben des Schreibschutzes.</summary>
	static void DeleteFile(string f)
	{
		try { File.Delete(f); }
		catch (UnauthorizedAccessException)
		{
			// File.Delete throws UnauthorizedAccessException on read-only files; clearing the
			// attributes makes a single retry possible.
			File.SetAttributes(f, FileAttributes.Normal);
			File.Delete(f);
		}
	}

	/// <summary>Ordner löschen (siehe <see cref="DeleteFile"/>).</summary>
	static void DeleteDir(string d)
	{
		try { Directory.Delete(d, true); }
		catch (UnauthorizedAccessException)
		{
			// Only files get their attributes reset; the recursive delete is then tried once more,
			// and a second failure propagates.
			foreach (var f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
				File.SetAttributes(f, FileAttributes.Normal);
			Directory.Delete(d, true);
		}
	}

	/// <summary>Leere Unterordner abräumen, den Ordner selbst eingeschlossen.</summary>
	static void PruneEmpty(string dir)
	{
		try
		{
			if (!Directory.Exists(dir)) return;
			foreach (var sub in Directory.GetDirectories(dir)) PruneEmpty(sub);
			if (Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir, false);
		}
		catch { /* liegen bleiben */ }
	}

	/// <summary>Leere Elternordner im Papierkorb abräumen – bis zum Papierkorb oder einem
	/// seiner Kategorie-Ordner.</summary>
	static void PruneParents(string dir)
	{
		var trash = Full(Root);
		var stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { trash };
		foreach (var d in new[] { "_karten", "_net", "_items", "_optimiert", "_net/assets", "_net/items" })
			stop.Add(Full(Path.Combine(trash, d.Replace('/', Path.DirectorySeparatorChar))));
		try
		{
			// The length check keeps the walk from ever climbing above the trash root, even when
			// the path is not under it.
			for (var p = Full(dir); p != null && p.Length > trash.Length && !stop.Contains(p); p = Path.GetDirectoryName(p))
			{
				if (!Directory.Exists(p)) continue;
				// The first parent that still holds anything ends the walk, because nothing above
				// it can be empty either.
				if (Directory.GetFileSystemEntries(p).Length > 0) break;
				Directory.Delete(p, false);
			}
		}
		catch { /* liegen bleiben */ }
	}

	/// <summary>Nach dem Löschen: die Liste nicht neu scannen, sondern am heutigen Stand
	/// lesen, ausdünnen und schreiben – so bleiben sonst unerreichbare Alteinträge raus.</summary>
	static void Forget(string rel)
	{
		try
		{
			lock (Gate)
			{
				var data = ReadIndexFile(Root);
				data.Entries.RemoveAll(r => Key(r.Path) == Key(rel));
				WriteIndexFile(Root, data);
			}
		}
		catch (Exception e) { Plugin.Log.LogWarning("[Forge] Workshop: Papierkorb-Index aufräumen – " + e.Message); }
	}

	// --- Liste -----------------------------------------------------------------------

	/// <summary>Schützt Lesen und Schreiben der Liste.</summary>
	static readonly object Gate = new();

	static IndexData ReadIndexFile(string root)
	{
		try
		{
			var path = Path.Combine(root, IndexName);
			if (!File.Exists(path)) return new IndexData();
			return JsonConvert.DeserializeObject<IndexData>(File.ReadAllText(path)) ?? new IndexData();
		}
		catch (Exception e)
		{
			Plugin.Log.LogWarning("[Forge] Workshop: Papierkorb-Index unlesbar – " + e.Message);
			return new IndexData();
		}
	}

	static void WriteIndexFile(string root, IndexData d)
	{
		// Every write drops records whose trash path no longer exists, so a scan never meets index
		// entries for folders that are already gone.
		d.Entries = d.Entries.Where(r => r != null && !string.IsNullOrEmpty(r.Path)
			&& (Directory.Exists(Path.Combine(root, r.Path)) || File.Exists(Path.Combine(root, r.Path)))).ToList();
		Directory.CreateDirectory(root);
		var path = Path.Combine(root, IndexName);
		// The index is written to a temp file first and only then swapped in. A failed write
		// leaves the old index in place, not a half-written one.
		var tmp = path + ".tmp";
		File.WriteAllText(tmp, JsonConvert.SerializeObject(d, Formatting.Indented), new UTF8Encoding(false));
		// File.Move does not overwrite on .NET Standard 2.1, so the old index has to be removed
		// before the move.
		if (File.Exists(path)) File.Delete(path);
		File.Move(tmp, path);
	}

	/// <summary>Trägt einen Eintrag in die Liste ein und ersetzt einen mit demselben Weg.</summary>
	internal static void Record(string kind, string trashPath, string originPath,
		string id = null, string title = null, string sub = null, bool files = false, bool subscribed = false)
	{
		try
		{
			if (string.IsNullOrEmpty(trashPath)) return;
			var trash = Root;
			var maps = EditorSession.MapsRoot();
			// Missing id or title is read from the trashed folder's own metadata before the record
			// is written.
			if (id == null || title == null)
			{
				var meta = ReadMeta(trashPath);
				id ??= meta.id;
				title ??= meta.title;
			}
			var r = new IndexRecord { Path = RelTo(trash, trashPath), Kind = kind, Sub = sub,
				Id = id, Title = title, Origin = RelTo(maps, originPath), Files = files, Subscribed = subscribed,
				At = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") };
			lock (Gate)
			{
				var data = ReadIndexFile(trash);
				// Recording the same trash path again replaces the older record instead of adding
				// a duplicate.
				data.Entries.RemoveAll(o => Key(o.Path) == Key(r.Path)); // Stand ersetzen
				data.Entries.Add(r);
				WriteIndexFile(trash, data);
			}
			Version++;
			Plugin.Trace("[Forge] Workshop: Papierkorb-Index + " + kind + " '" + r.Path + "' (Ursprung maps/" + r.Origin + ").");
		}
		catch (Exception e)
		{
			// Ohne Listeneintrag wird der Eintrag beim Scan aus dem Ordner erschlossen.
			Plugin.Log.LogWarning("[Forge] Workshop: Papierkorb-Index nicht geschrieben (" + trashPath + "): " + e.Message);
		}
	}
}
