/*
 * Keeps the in-memory list of workshop items, each backed by a folder holding item.json and
 * optional thumb.png, icon.png, votes.json, sounds and model files. Reload runs Scan, which reads
 * the own and downloaded folders plus the subscription file without creating Unity objects. It
 * then runs Apply, which swaps the result into the static Items list, keeps textures whose file
 * stamps did not change and destroys the rest. Create, Save, SetSubscribed, Remove and UseInMap
 * change both the folders and the shared Items, Subscribed and AllTags state. Apply and
 * AfterOptimize bump Version so readers can notice a changed list. Images load lazily through
 * ThumbLoader slots, and the base-game item list is built once and cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Peak.Afflictions;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Build.Models.Optimize;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
	internal static class WorkshopItems
	{
		// ein Eintrag im Workshop-Item-Ordner. Dir ist null bei Online-only.
		internal sealed class Entry
		{
			internal string Dir;
			internal DateTime Created;
			internal DateTime Modified;
			internal Texture2D Thumb;
			internal Texture2D Icon;
			/// <summary>
			/// File stamp of thumb.png taken when the folder is read. Apply compares it to reuse a
			/// texture, and a value of 0 makes ThumbOf skip loading.
			/// </summary>
			internal long ThumbStamp;
			internal long IconStamp;
			/// <summary>
			/// True for folders under Root; LoadDownloaded sets it to false for downloaded copies.
			/// </summary>
			internal bool Mine;
			internal bool Subscribed;
			internal string LoadError;
			/// <summary>
			/// Online catalogue record; OnlineOnly, Average, VoteCount and the subscription sync in
			/// SetSubscribed depend on it being set.
			/// </summary>
			internal OnlineCatalog.Remote Remote;
			// Id im Online-Katalog, "" ohne Server-Eintrag
			internal string OnlineId => Remote?.Id ?? "";
			/// <summary>
			/// Any non-null value makes the entry ReadOnly, and SetSubscribed then ignores it.
			/// </summary>
			internal string FromMap;
			internal string FromMapId;
			internal bool Downloaded;
			/// <summary>
			/// Revision from the download's source info, or 0 when that info is missing.
			/// </summary>
			internal int NetRev;
			internal bool Outdated;
			/// <summary>
			/// Replaced as a whole when item.json is parsed and in AfterOptimize, so don't hold on
			/// to an old Def reference.
			/// </summary>
			internal ItemDef Def = new ItemDef();
			// Vorschau-Miniatur
			internal readonly ThumbLoader.Slot ThumbSlot = new ThumbLoader.Slot();
			// Icon (Inventar)
			internal readonly ThumbLoader.Slot IconSlot = new ThumbLoader.Slot();
			internal WorkshopLibrary.Votes Votes = new WorkshopLibrary.Votes();
			/// <summary>
			/// Ids of maps that reference this item's Prefab, filled by Scan and extended by
			/// UseInMap.
			/// </summary>
			internal readonly List<string> UsedIn = new List<string>();
			/// <summary>
			/// Id from the publish link in the folder, empty when there is none.
			/// </summary>
			internal string LinkId = "";
			internal string FromKind = "map";
			internal string NetPkg = "";

			internal string Id
			{
				get
				{
					return Def.Id;
				}
			}

			internal string Title
			{
				get
				{
					// Falls back to the id when the title is blank, so lists never show an empty
					// name.
					return !string.IsNullOrWhiteSpace(Def.Title) ? Def.Title : Def.Id;
				}
			}

			internal string Author
			{
				get
				{
					return Def.Author ?? "";
				}
			}

			internal string Description
			{
				get
				{
					return Def.Description ?? "";
				}
			}

			internal string Category
			{
				get
				{
					return ItemCategories.Normalize(Def.Category);
				}
			}

			internal List<string> Tags
			{
				get
				{
					// Creates the list on first access and stores it in Def, so tags added through
					// this property are written by Save.
					return Def.Tags ?? (Def.Tags = new List<string>());
				}
			}

			internal bool OnlineOnly
			{
				get
				{
					return Dir == null && Remote != null;
				}
			}

			internal float Average
			{
				get
				{
					return Remote == null ? 0f : Remote.VoteAvg;
				}
			}

			internal int VoteCount
			{
				get
				{
					return Remote == null ? 0 : Remote.VoteCount;
				}
			}

			internal string Prefab
			{
				get
				{
					// Key that map references use for this item; Scan passes it to
					// MapIndex.UsersOf to fill UsedIn.
					return "item:" + Def.Id;
				}
			}

			internal string ModelFile
			{
				get
				{
					if (string.IsNullOrEmpty(Def.Model))
					{
						return null;
					}
					// Game model names pass through unchanged; a file model is relative to Dir,
					// e.g. Dir ".../_items/sword" and Model "sword.glb" give
					// ".../_items/sword/sword.glb".
					return GameModels.Is(Def.Model) ? Def.Model : Path.Combine(Dir, Def.Model);
				}
			}

			internal bool OriginOk
			{
				get
				{
					return Def.Origin != null && Def.Origin.Complete;
				}
			}

			internal string Creator
			{
				get
				{
					// Prefers the trimmed creator from the origin record and otherwise uses
					// Author.
					return string.IsNullOrWhiteSpace(Def.Origin?.Creator) ? Author : Def.Origin.Creator.Trim();
				}
			}

			internal bool ReadOnly
			{
				get
				{
					return FromMap != null;
				}
			}
		}

		/// <summary>
		/// Shape of subscriptions.json: an object whose "items" array holds the subscribed ids.
		/// </summary>
		private sealed class Subs
		{
			[JsonProperty("items")]
			public List<string> Items = new List<string>();
		}

		internal sealed class ScanResult
		{
			internal readonly List<Entry> Items = new List<Entry>();
			/// <summary>
			/// Ids compare case-insensitively, so "Sword" and "sword" count as one subscription.
			/// </summary>
			internal readonly HashSet<string> Subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		internal sealed class Vanilla
		{
			internal string Prefab;
			internal string Label;
			internal string Category;
			internal Texture2D Icon;
			internal ushort Id;
			internal string Summary;
		}

		/// <summary>
		/// Shared list that Apply replaces as a whole and that Create and Remove edit in place.
		/// ThumbOf and IconOf callbacks check membership in it.
		/// </summary>
		internal static readonly List<WorkshopItems.Entry> Items = new List<WorkshopItems.Entry>();
		/// <summary>
		/// Distinct tags across Items, compared case-insensitively. Apply rebuilds and sorts it,
		/// while Save only appends new ones.
		/// </summary>
		internal static readonly List<string> AllTags = new List<string>();

		internal static string Root
		{
			get
			{
				return Path.Combine(WorkshopAssets.Root, "_items");
			}
		}

		internal static string TrashDir
		{
			get
			{
				return Path.Combine(WorkshopAssets.TrashDir, "_items");
			}
		}

		private static string SubsFile
		{
			get
			{
				return Path.Combine(Root, "subscriptions.json");
			}
		}

		/// <summary>
		/// Live subscription set. SaveSubs writes it out and ReadEntry reads from it.
		/// </summary>
		private static readonly HashSet<string> Subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Replace makes Json.NET overwrite collections that the target type already initialises
		/// instead of adding to them.
		/// </summary>
		private static readonly JsonSerializerSettings Replace = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
		/// <summary>
		/// UTF-8 without a byte-order mark for written JSON.
		/// </summary>
		private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
		/// <summary>
		/// Cached result of VanillaItems.
		/// </summary>
		private static List<Vanilla> _vanilla;
		/// <summary>
		/// Increased on every Apply and AfterOptimize so views can tell the item list changed.
		/// </summary>
		internal static int Version;
		internal static bool Loaded;

		internal static void Reload()
		{
			// If the download root cannot be resolved, netRoot stays null and LoadDownloaded reads
			// nothing.
			string netRoot = null;
			try { netRoot = NetContent.ItemsRoot; }
			catch { }
			Apply(Scan(Root, netRoot, MapIndex.OwnMapRefs(EditorSession.MapsRoot())));
		}

		// der Datei-Teil von Reload, rein und ohne Unity-Objekte (Grundlage der Prüfung)
		internal static ScanResult Scan(string root, string netRoot, List<KeyValuePair<string, HashSet<string>>> mapRefs)
		{
			ScanResult result = new ScanResult();
			foreach (string subscription in ReadSubs(
				Path.Combine(root, "subscriptions.json")))
			{
				result.Subscribed.Add(subscription);
			}

			try
			{
				// Creates the folder on first run so an empty root yields an empty list instead of
				// an error.
				Directory.CreateDirectory(root);
				// Sorted by path so the order does not depend on how the file system lists
				// folders.
				foreach (string dir in Directory.GetDirectories(root).
					OrderBy(d => d))
				{
					// Folders starting with "_" are skipped.
					if (Path.GetFileName(dir).StartsWith(
						"_", StringComparison.Ordinal))
					{
						continue;
					}

					Entry entry = ReadEntryCore(dir, result.Subscribed);
					if (entry != null)
					{
						result.Items.Add(entry);
					}
				}
			}
			catch (Exception e)
			{
				// An error here stops the loop, but entries read so far are kept and downloads are
				// still loaded.
				Plugin.Log.LogWarning("[Forge] Workshop-Items: " + e.Message);
			}

			// Downloads are read after own items, so an own item wins when both share an id.
			LoadDownloaded(netRoot, result);
			foreach (Entry e in result.Items)
			{
				e.UsedIn.AddRange(MapIndex.UsersOf(mapRefs, e.Prefab));
			}

			return result;
		}

		internal static void Apply(ScanResult result)
		{
			// Previous entries indexed by folder; entries without a folder cannot be matched and
			// are left out.
			Dictionary<string, Entry> old = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
			foreach (Entry entry in Items)
			{
				if (entry.Dir != null)
				{
					old[entry.Dir] = entry;
				}
			}

			foreach (Entry entry in result.Items)
			{
				Entry previous;
				if (old.TryGetValue(entry.Dir, out previous))
				{
					// Reuses the texture only if thumb.png has the same stamp. Nulling it on the
					// old entry keeps the destroy loop below from freeing a texture now in use.
					if (previous.Thumb != null && previous.ThumbStamp == entry.ThumbStamp)
					{
						entry.Thumb = previous.Thumb;
						previous.Thumb = null;
					}
					if (previous.Icon != null && previous.IconStamp == entry.IconStamp)
					{
						entry.Icon = previous.Icon;
						previous.Icon = null;
					}
				}
			}

			// Whatever textures remain belong to removed folders or changed images, and they are
			// freed here.
			foreach (Entry entry in old.Values)
			{
				if (entry.Thumb != null)
				{
					UnityEngine.Object.Destroy(entry.Thumb);
					entry.Thumb = null;
				}
				if (entry.Icon != null)
				{
					UnityEngine.Object.Destroy(entry.Icon);
					entry.Icon = null;
				}
			}

			Items.Clear();
			Items.AddRange(result.Items);
			Subscribed.Clear();
			foreach (string id in result.Subscribed)
			{
				Subscribed.Add(id);
			}

			AllTags.Clear();
			// The first spelling seen wins, e.g. tags "Fire" then "fire" keep only "Fire".
			foreach (string tag in Items.SelectMany(i => i.Tags))
			{
				if (!AllTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
				{
					AllTags.Add(tag);
				}
			}
			AllTags.Sort(StringComparer.OrdinalIgnoreCase);
			Version++;
			Loaded = true;
		}

		private static Entry ReadEntry(string dir)
		{
			// Uses the live subscription set and loads both images at once, as Create needs a
			// displayable entry immediately.
			Entry entry = ReadEntryCore(dir, Subscribed);
			if (entry != null)
			{
				LoadImages(entry);
			}
			return entry;
		}

		private static Entry ReadEntryCore(string dir, HashSet<string> subscribed)
		{
			string json = Path.Combine(dir, "item.json");
			// A folder without item.json is not an item and yields null.
			if (!File.Exists(json))
			{
				return null;
			}

			Entry entry = new Entry { Dir = dir };
			try
			{
				// A parse failure still yields an entry, with an empty definition and LoadError
				// set, so the broken item stays visible.
				entry.Def = JsonConvert.DeserializeObject<ItemDef>(File.ReadAllText(json), Replace) ?? new ItemDef();
			}
			catch (Exception e)
			{
				entry.LoadError = e.Message;
				entry.Def = new ItemDef();
			}

			if (string.IsNullOrWhiteSpace(entry.Def.Id))
			{
				// Without an id in the file, the folder name becomes the id.
				entry.Def.Id = Path.GetFileName(dir);
			}
			entry.Def.Normalize();
			// Checks the model only for parsed definitions that use a file model; a missing file
			// sets a localized error.
			if (entry.LoadError == null && !GameModels.Is(entry.Def.Model))
			{
				if (entry.ModelFile == null || !File.Exists(entry.ModelFile))
				{
					entry.LoadError = Loc.Tr("Modelldatei fehlt.", "Model file is missing.");
				}
			}

			// Dates come from the definition and fall back to the folder's creation time and
			// item.json's write time.
			entry.Created = WorkshopAssets.ParseDate(entry.Def.Created, Directory.GetCreationTime(dir));
			entry.Modified = WorkshopAssets.ParseDate(entry.Def.Modified, File.GetLastWriteTime(json));
			entry.Votes = LoadVotes(dir);
			entry.Subscribed = subscribed.Contains(entry.Id);
			entry.Mine = true;
			entry.ThumbStamp = WorkshopLoad.Stamp(Path.Combine(dir, "thumb.png"));
			entry.IconStamp = WorkshopLoad.Stamp(Path.Combine(dir, "icon.png"));
			entry.LinkId = MapPublisher.ReadLink(dir)?.Id ?? "";
			return entry;
		}

		private static void LoadDownloaded(string root, ScanResult result)
		{
			try
			{
				if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
				{
					return;
				}

				// Only folders whose name contains "@" count as downloads. The newest DownloadedAt
				// comes first, missing source info sorts as an empty string and so comes last, and
				// ties go by folder path.
				var downloads = Directory.GetDirectories(root, "*@*")
					.Select(d => (Dir: d, Source: NetContent.ReadSource(d)))
					.OrderByDescending(x => x.Source?.DownloadedAt ?? "", StringComparer.Ordinal)
					.ThenBy(x => x.Dir, StringComparer.Ordinal);
				foreach (var download in downloads)
				{
					NetContent.SourceInfo source = download.Source;
					Entry entry = ReadEntryCore(download.Dir, result.Subscribed);
					// Skips an id already present, compared case-insensitively, so own items and
					// newer downloads take precedence.
					if (entry == null || result.Items.Any(i => string.Equals(i.Id, entry.Id, StringComparison.OrdinalIgnoreCase)))
					{
						continue;
					}

					entry.Downloaded = true;
					entry.Mine = false;
					entry.NetRev = source != null ? source.Rev : 0;
					entry.NetPkg = MapStore.NormPkg(source?.Pkg) ?? "";
					// A blank title in the definition is filled from the download's source title.
					if (string.IsNullOrWhiteSpace(entry.Def.Title) && !string.IsNullOrWhiteSpace(source?.Title))
					{
						entry.Def.Title = source.Title.Trim();
					}
					result.Items.Add(entry);
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge] Heruntergeladene Items: " + e.Message);
			}
		}

		internal static Entry Find(string id)
		{
			// Case-insensitive match; returns null when nothing matches.
			return Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		internal static string DirOf(string id)
		{
			Entry entry = Find(id);
			if (entry != null)
			{
				return entry.Dir;
			}
			// An id not in Items still resolves when a folder of that name exists under Root.
			string dir = Path.Combine(Root, id ?? "");
			return Directory.Exists(dir) ? dir : null;
		}

		internal static Texture2D ThumbOf(Entry e)
		{
			// Returns the current texture when it is loaded, has no file (stamp 0) or has no
			// folder. Otherwise it queues one load per slot and returns null until the callback
			// stores the texture.
			if (e == null || e.Thumb != null || e.ThumbStamp == 0L || e.Dir == null)
			{
				return e?.Thumb;
			}
			if (!ThumbLoader.Seen(e.ThumbSlot))
			{
				WantThumb(e);
			}
			return null;
		}

		internal static Texture2D IconOf(Entry e)
		{
			if (e == null || e.Icon != null || e.IconStamp == 0L || e.Dir == null)
			{
				return e?.Icon;
			}
			if (!ThumbLoader.Seen(e.IconSlot))
			{
				WantIcon(e);
			}
			return null;
		}

		private static void WantThumb(Entry it)
		{
			// The load only goes ahead while the entry still lacks a thumbnail and is still in
			// Items. This drops work for entries that Apply has already replaced.
			ThumbLoader.Want(it.ThumbSlot, Path.Combine(it.Dir, "thumb.png"),
				() => it.Thumb == null && Items.Contains(it),
				t =>
				{
					// Frees any texture set in the meantime before storing the new one, so none is
					// left without an owner.
					if (it.Thumb != null)
					{
						UnityEngine.Object.Destroy(it.Thumb);
					}
					it.Thumb = t;
				});
		}

		private static void WantIcon(Entry it)
		{
			// Same pattern as WantThumb, for icon.png and the Icon field.
			ThumbLoader.Want(it.IconSlot, Path.Combine(it.Dir, "icon.png"),
				() => it.Icon == null && Items.Contains(it),
				t =>
				{
					if (it.Icon != null)
					{
						UnityEngine.Object.Destroy(it.Icon);
					}
					it.Icon = t;
				});
		}

		internal static void LoadImages(Entry e)
		{
			// Frees the old textures first, then loads both files synchronously.
			if (e.Thumb != null)
			{
				UnityEngine.Object.Destroy(e.Thumb);
				e.Thumb = null;
			}
			if (e.Icon != null)
			{
				UnityEngine.Object.Destroy(e.Icon);
				e.Icon = null;
			}
			e.Thumb = LoadPng(Path.Combine(e.Dir, "thumb.png"));
			e.Icon = LoadPng(Path.Combine(e.Dir, "icon.png"));
			// Refreshing the stamps keeps the next Apply from treating these fresh textures as
			// stale.
			e.ThumbStamp = WorkshopLoad.Stamp(Path.Combine(e.Dir, "thumb.png"));
			e.IconStamp = WorkshopLoad.Stamp(Path.Combine(e.Dir, "icon.png"));
		}

		private static Texture2D LoadPng(string file)
		{
			if (!File.Exists(file))
			{
				return null;
			}
			try
			{
				// The 2x2 size is a placeholder that LoadImage resizes. With HideAndDontSave the
				// texture is not unloaded automatically, which is why every replacement path calls
				// Destroy.
				Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
				if (ImageConversion.LoadImage(texture, File.ReadAllBytes(file)))
				{
					return texture;
				}
				// A file that fails to decode gives null, and any exception also ends in null.
				UnityEngine.Object.Destroy(texture);
			}
			catch
			{
			}
			return null;
		}

		private static WorkshopLibrary.Votes LoadVotes(string dir)
		{
			try
			{
				string file = Path.Combine(dir, "votes.json");
				if (File.Exists(file))
				{
					// A missing, empty or unreadable votes.json yields empty votes.
					return JsonConvert.DeserializeObject<WorkshopLibrary.Votes>(File.ReadAllText(file), Replace) ?? new WorkshopLibrary.Votes();
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge] Item-votes.json: " + e.Message);
			}
			return new WorkshopLibrary.Votes();
		}

		internal static List<string> SubscribedIds()
		{
			try
			{
				// Reads the file each time rather than the in-memory set.
				return ReadSubs(SubsFile);
			}
			catch
			{
				return new List<string>();
			}
		}

		private static List<string> ReadSubs(string file)
		{
			try
			{
				if (!File.Exists(file))
				{
					return new List<string>();
				}
				List<string> ids = JsonConvert.DeserializeObject<Subs>(File.ReadAllText(file), Replace)?.Items ?? new List<string>();
				// Blank ids are dropped and the rest trimmed; any read or parse error gives an
				// empty list.
				return ids.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList();
			}
			catch
			{
				return new List<string>();
			}
		}

		private static void SaveSubs()
		{
			try
			{
				Directory.CreateDirectory(Root);
				// Written sorted so the file is stable between saves.
				Subs subs = new Subs { Items = Subscribed.OrderBy(s => s).ToList() };
				File.WriteAllText(SubsFile, JsonConvert.SerializeObject(subs, Formatting.Indented), Utf8);
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge] Item-Abos: " + e.Message);
			}
		}

		internal static void SetSubscribed(Entry e, bool on)
		{
			// Map-bound (read-only) entries and null are ignored.
			if (e == null || e.ReadOnly)
			{
				return;
			}

			if (on)
			{
				Subscribed.Add(e.Id);
			}
			else
			{
				Subscribed.Remove(e.Id);
			}

			// Computed before updating, so the online sync and LibraryDirty only fire on a real
			// change. The file is saved either way.
			bool changed = e.Subscribed != on;
			e.Subscribed = on;
			SaveSubs();
			// Only remote items owned by someone else sync their subscription to the catalogue.
			if (changed && e.Remote != null && !e.Remote.Mine)
			{
				OnlineCatalog.SyncSubscription("item", e.Remote.Id, on);
			}

			try
			{
				// Subscribing builds the item under source "Workshop". Unsubscribing removes only
				// a loaded copy from that source, so an item with the same id from another source
				// stays.
				if (on)
				{
					CustomItems.LoadOne(e.Dir, "Workshop");
				}
				else if (CustomItems.Find(e.Id)?.Source == "Workshop")
				{
					CustomItems.Remove(e.Id);
				}
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Forge] Item bauen: " + ex.Message);
			}

			if (changed)
			{
				WorkshopAssets.LibraryDirty = true;
			}
			Plugin.Log.LogInfo("[Forge] Workshop: Item '" + e.Id + "' " + (on ? "abonniert" : "abbestellt") + ".");
		}

		internal static Entry Create(ItemDef def, WorkshopAssets.Item modelAsset, WorkshopAssets.Item projectileAsset, out string error)
		{
			error = null;
			try
			{
				// A game model applies only when no model asset was given and Model names a game
				// item that exists.
				bool gameModel = modelAsset == null && GameModels.Is(def.Model);
				if (gameModel && !GameModels.Exists(GameModels.Prefab(def.Model)))
				{
					error = Loc.Tr("Spiel-Item unbekannt: ", "Unknown game item: ") + def.Model;
					return null;
				}
				if (!gameModel && (modelAsset == null || modelAsset.File == null || !File.Exists(modelAsset.File)))
				{
					error = Loc.Tr("Erst ein 3D-Modell wählen.", "Pick a 3D model first.");
					return null;
				}

				// Works on a clone so the caller's definition is left unchanged if creation fails.
				def = def.Clone();
				if (gameModel)
				{
					def.Origin = AssetOrigin.ForGame();
				}
				if (!WorkshopAssets.CheckOrigin(def.Origin, out error))
				{
					return null;
				}

				// Blank titles fall back to the game prefab name or the asset's title before being
				// turned into a folder id.
				string title = string.IsNullOrWhiteSpace(def.Title)
					? (gameModel ? GameModels.Prefab(def.Model) : modelAsset.Title)
					: def.Title;
				string id = UniqueId(WorkshopAssets.Slug(title));
				string dir = Path.Combine(Root, id);
				Directory.CreateDirectory(dir);
				def.Id = id;
				if (!gameModel)
				{
					// The model and its dependencies are copied into the new folder, and Model
					// becomes the path relative to it.
					def.Model = CopyModel(modelAsset.File, dir, "");
					def.SourceAsset = modelAsset.Id;
				}
				else
				{
					def.SourceAsset = def.Model;
				}

				// A ranged item set to a model projectile falls back to "arrow" when no usable
				// projectile file is given.
				if (def.UseKind == "ranged" && def.RangedCfg != null && def.RangedCfg.Projectile == "model")
				{
					if (projectileAsset != null && projectileAsset.File != null && File.Exists(projectileAsset.File))
					{
						def.RangedCfg.ProjectileModel = CopyModel(projectileAsset.File, dir, "projectile");
					}
					else
					{
						def.RangedCfg.Projectile = "arrow";
					}
				}

				// Round-trip UTC timestamp shared by Created and Modified; Revision starts at 1.
				string now = DateTime.UtcNow.ToString("o");
				def.Author = WorkshopLibrary.Name;
				def.AuthorId = WorkshopLibrary.Who;
				def.Created = now;
				def.Modified = now;
				def.Revision = 1;
				def.Origin = def.Origin.Normalized();
				CopySounds(def, dir);
				Write(dir, def.Normalize());
				Plugin.Log.LogInfo("[Forge] Workshop: Item '" + id + "' angelegt (" + ItemDef.UseText(def.UseKind) + ", Modell aus '" + (gameModel ? def.Model : modelAsset.Id) + "').");

				// Reads the folder back so the entry matches what is on disk. An older entry with
				// the exact same id is replaced.
				Entry entry = ReadEntry(dir);
				if (entry != null)
				{
					Items.RemoveAll(i => i.Id == id);
					Items.Add(entry);
				}
				WorkshopAssets.WriteCredits();
				return entry;
			}
			catch (Exception e)
			{
				error = e.Message;
				Plugin.Log.LogError("[Forge] Item anlegen: " + e);
				return null;
			}
		}

		private static string CopyModel(string modelFile, string dir, string sub)
		{
			// Dependencies keep their relative layout, missing ones are skipped and existing files
			// are overwritten. With sub "projectile" and file "C:/in/bolt.glb" it returns
			// "projectile/bolt.glb".
			string sourceDir = Path.GetDirectoryName(modelFile) ?? ".";
			string targetDir = string.IsNullOrEmpty(sub) ? dir : Path.Combine(dir, sub);
			Directory.CreateDirectory(targetDir);
			File.Copy(modelFile, Path.Combine(targetDir, Path.GetFileName(modelFile)), true);
			foreach (string dependency in ModelImport.Dependencies(modelFile))
			{
				string from = Path.Combine(sourceDir, dependency);
				string to = Path.Combine(targetDir, dependency);
				if (File.Exists(from))
				{
					Directory.CreateDirectory(Path.GetDirectoryName(to) ?? targetDir);
					File.Copy(from, to, true);
				}
			}
			return string.IsNullOrEmpty(sub)
				? Path.GetFileName(modelFile)
				: sub + "/" + Path.GetFileName(modelFile);
		}

		internal static void AfterOptimize(Entry e, List<ModelOptimizer.Result> results)
		{
			// Does nothing unless at least one result has no error.
			if (e == null || results == null || !results.Any(r => r.Error == null))
			{
				return;
			}
			// Rereads the definition from the folder so Save writes and revisions what is on disk,
			// not the old Def.
			ItemDef def = CustomItems.Read(e.Dir);
			if (def != null)
			{
				e.Def = def;
			}
			Save(e, null);
			Version++;
		}

		internal static void Save(Entry e, WorkshopAssets.Item newProjectile = null)
		{
			// Downloaded items cannot be edited, and the warning says so.
			if (e == null || e.Downloaded)
			{
				if (e != null)
				{
					Plugin.Log.LogWarning("[Forge] Item '" + e.Id + "' ist heruntergeladen – Bearbeiten nicht möglich (erst in eine eigene Karte kopieren).");
				}
				return;
			}

			ItemDef def = e.Def;
			// A new projectile file is copied only for ranged items using a model projectile and
			// only if the file exists.
			if (def.UseKind == "ranged" && def.RangedCfg != null && def.RangedCfg.Projectile == "model"
				&& newProjectile != null && newProjectile.File != null && File.Exists(newProjectile.File))
			{
				def.RangedCfg.ProjectileModel = CopyModel(newProjectile.File, e.Dir, "projectile");
			}

			def.Revision++;
			def.Modified = DateTime.UtcNow.ToString("o");
			// The definition keeps a UTC string while the entry shows local time.
			e.Modified = DateTime.Now;
			if (def.Origin != null)
			{
				def.Origin = def.Origin.Normalized();
			}
			CopySounds(def, e.Dir);
			Write(e.Dir, def.Normalize());
			// New tags are appended without re-sorting; the next Apply sorts them.
			foreach (string tag in e.Tags)
			{
				if (!AllTags.Contains(tag, StringComparer.OrdinalIgnoreCase))
				{
					AllTags.Add(tag);
				}
			}

			// Subscribed items are rebuilt so the change takes effect without a reload.
			if (e.Subscribed)
			{
				try
				{
					CustomItems.LoadOne(e.Dir, "Workshop");
				}
				catch (Exception ex)
				{
					Plugin.Log.LogWarning("[Forge] Item neu bauen: " + ex.Message);
				}
				WorkshopAssets.LibraryDirty = true;
			}
			WorkshopAssets.WriteCredits();
		}

		/// <summary>
		/// Sound values of the form "file:path" are handled here. Relative paths count as already
		/// inside the folder and are kept. Existing absolute files are copied to sounds/ and
		/// rewritten, and missing absolute files are removed from the definition. Afterwards, audio
		/// files in sounds/ that no value points to are deleted.
		/// </summary>
		internal static void CopySounds(ItemDef def, string dir)
		{
			string soundDir = Path.Combine(dir, "sounds");
			HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			if (def.Sounds != null)
			{
				// Iterates over a copy of the keys because entries are changed or removed inside
				// the loop.
				foreach (string key in def.Sounds.Keys.ToList())
				{
					string value = def.Sounds[key];
					if (string.IsNullOrEmpty(value) || !value.StartsWith("file:", StringComparison.Ordinal))
					{
						continue;
					}

					string path = value.Substring(5);
					if (!Path.IsPathRooted(path))
					{
						keep.Add(Path.GetFullPath(Path.Combine(dir, path)));
					}
					else if (!File.Exists(path))
					{
						Plugin.Log.LogWarning("[Forge] Item-Sound fehlt: " + path);
						def.Sounds.Remove(key);
					}
					else
					{
						Directory.CreateDirectory(soundDir);
						// Named after the key with a lowercased extension, e.g. key "use" with
						// "C:/a/Hit.WAV" becomes "sounds/use.wav".
						string name = key + Path.GetExtension(path).ToLowerInvariant();
						string target = Path.Combine(soundDir, name);
						// Skips the copy when the source already is the target file.
						if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
						{
							File.Copy(path, target, true);
						}
						def.Sounds[key] = "file:sounds/" + name;
						keep.Add(Path.GetFullPath(target));
					}
				}
				// An empty table is stored as null.
				if (def.Sounds.Count == 0)
				{
					def.Sounds = null;
				}
			}

			if (Directory.Exists(soundDir))
			{
				foreach (string file in Directory.GetFiles(soundDir))
				{
					if (ItemSounds.IsAudioFile(file) && !keep.Contains(Path.GetFullPath(file)))
					{
						try
						{
							File.Delete(file);
						}
						catch
						{
						}
					}
				}
			}
			ItemSounds.Forget(dir);
		}

		private static void Write(string dir, ItemDef def)
		{
			string file = Path.Combine(dir, "item.json");
			// For shared folders, BreakLink is called on item.json before it is rewritten.
			if (NetContent.IsShared(dir))
			{
				NetContent.BreakLink(file);
			}
			File.WriteAllText(file, JsonConvert.SerializeObject(def, Formatting.Indented), Utf8);
		}

		private static string UniqueId(string id)
		{
			string candidate = id;
			int n = 2;
			// A name still held in the trash also counts as taken, e.g. "sword" taken gives
			// "sword_2", then "sword_3".
			while (Directory.Exists(Path.Combine(Root, candidate)) || Directory.Exists(Path.Combine(TrashDir, candidate)))
			{
				candidate = string.Format("{0}_{1}", id, n++);
			}
			return candidate;
		}

		internal static void SaveImage(Entry e, Texture2D image, string name)
		{
			try
			{
				string file = Path.Combine(e.Dir, name);
				if (e.Downloaded)
				{
					NetContent.BreakLink(file);
				}
				// Writes the PNG, then reloads both images so the texture and stamp match the new
				// file.
				File.WriteAllBytes(file, ImageConversion.EncodeToPNG(image));
				LoadImages(e);
			}
			catch (Exception ex)
			{
				Plugin.Log.LogWarning("[Forge] Item-Bild " + name + ": " + ex.Message);
			}
		}

		internal static bool Remove(Entry e, out string error)
		{
			error = null;
			try
			{
				// Downloads go through NetContent.Remove and are unsubscribed and dropped from
				// Items, without a trash entry.
				if (e.Downloaded)
				{
					if (!NetContent.Remove(e.Dir, out error, e.Subscribed))
					{
						return false;
					}
					SetSubscribed(e, false);
					DropImages(e);
					Items.Remove(e);
					return true;
				}

				// Read before SetSubscribed clears it, so the trash record keeps the earlier
				// subscription.
				bool wasSubscribed = e.Subscribed;
				SetSubscribed(e, false);
				DropImages(e);
				Directory.CreateDirectory(TrashDir);
				string target = Path.Combine(TrashDir, e.Id);
				// If the trash already holds this id, a local timestamp suffix keeps the name
				// distinct.
				if (Directory.Exists(target))
				{
					target = target + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
				}
				Directory.Move(e.Dir, target);
				WorkshopTrash.Record("item", target, e.Dir, e.Id, e.Title, null, false, wasSubscribed);
				Items.Remove(e);
				WorkshopAssets.WriteCredits();
				Plugin.Log.LogInfo("[Forge] Workshop: Item '" + e.Id + "' in den Papierkorb verschoben (" + target + ").");
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Frees both textures and clears the fields.
		/// </summary>
		private static void DropImages(Entry e)
		{
			if (e.Thumb != null)
			{
				UnityEngine.Object.Destroy(e.Thumb);
				e.Thumb = null;
			}
			if (e.Icon != null)
			{
				UnityEngine.Object.Destroy(e.Icon);
				e.Icon = null;
			}
		}

		internal static bool UseInMap(Entry e, string mapId, out string error)
		{
			error = null;
			try
			{
				string mapDir = Path.Combine(EditorSession.MapsRoot(), mapId);
				// The map counts as existing only if its folder has map.json.
				if (!File.Exists(Path.Combine(mapDir, "map.json")))
				{
					error = Loc.Tr("Karte nicht gefunden.", "Map not found.");
					return false;
				}

				// Copies the whole item folder to the map's items/<id>. The two listed files are
				// deleted from the copy, and failures there are ignored.
				string target = Path.Combine(mapDir, "items", e.Id);
				CustomItems.CopyItemFolder(e.Dir, target);
				foreach (string name in new[] { ".source.json", ".unbenutzt" })
				{
					try
					{
						string file = Path.Combine(target, name);
						if (File.Exists(file))
						{
							File.Delete(file);
						}
					}
					catch
					{
					}
				}

				// Using an item in a map also subscribes it and records the map in UsedIn.
				SetSubscribed(e, true);
				if (!e.UsedIn.Contains(mapId))
				{
					e.UsedIn.Add(mapId);
				}
				WorkshopAssets.WriteMapCredits(mapDir);
				Plugin.Log.LogInfo("[Forge] Workshop: Item '" + e.Id + "' in die Karte '" + mapId + "' kopiert (items/).");
				return true;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				Plugin.Log.LogError("[Forge] Item → Karte: " + ex);
				return false;
			}
		}

		internal static IEnumerable<WorkshopAssets.ItemFile> CreditEntries()
		{
			// Only own items, not downloads, go into the credits; the query runs when enumerated.
			return Items.Where(i => !i.Downloaded).Select(i => new WorkshopAssets.ItemFile
			{
				Id = i.Id,
				Title = i.Title,
				Author = i.Author,
				Origin = i.Def.Origin,
				File = i.Def.Model,
				Format = "item"
			});
		}

		internal static List<Vanilla> VanillaItems()
		{
			// The first result, empty or not, is kept for all later calls.
			if (_vanilla != null)
			{
				return _vanilla;
			}

			List<Vanilla> list = new List<Vanilla>();
			try
			{
				ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
				if (database != null)
				{
					// Walks the game's item lookup in id order and skips items that CustomItems
					// reports as custom.
					foreach (KeyValuePair<ushort, Item> pair in database.itemLookup.OrderBy(k => k.Key))
					{
						Item item = pair.Value;
						if (item == null || CustomItems.IsCustom(item.name))
						{
							continue;
						}

						string prefab = item.name;
						// Names matching these patterns are left out of the list.
						if (prefab.EndsWith("_Prop", StringComparison.Ordinal)
							|| prefab.Contains("_Prop ")
							|| prefab.StartsWith("GuidebookPage_", StringComparison.Ordinal)
							|| prefab.Contains("_UNUSED")
							|| prefab.StartsWith("C_", StringComparison.Ordinal))
						{
							continue;
						}

						string label = prefab;
						try
						{
							string name = item.GetName();
							// Uses the localized name unless it is blank or still a "LOC:" key;
							// otherwise the prefab name stays.
							if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith("LOC:", StringComparison.Ordinal))
							{
								label = name;
							}
						}
						catch
						{
						}

						list.Add(new Vanilla
						{
							Prefab = prefab,
							Label = label,
							Category = ItemCategories.OfVanilla(prefab),
							Icon = item.UIData?.icon,
							Id = pair.Key,
							Summary = VanillaSummary(item)
						});
					}
				}
			}
			catch (Exception e)
			{
				Plugin.Log.LogWarning("[Forge] Spiel-Items: " + e.Message);
			}

			// Sorted by the category's position in ItemCategories.All, then by label. A category
			// not in that list gets index -1 and sorts first.
			_vanilla = list
				.OrderBy(v => Array.IndexOf(ItemCategories.All, v.Category))
				.ThenBy(v => v.Label, StringComparer.OrdinalIgnoreCase)
				.ToList();
			return _vanilla;
		}

		private static string VanillaSummary(Item item)
		{
			// Collects short effect texts from the item's action components. An exception ends
			// collection but keeps what was gathered, and at most four distinct parts are joined
			// with commas.
			List<string> parts = new List<string>();
			try
			{
				foreach (Action_ModifyStatus action in item.GetComponents<Action_ModifyStatus>())
				{
					string status = action.statusType.ToString();
					if (ItemDef.StatusKeys.Contains(status))
					{
						parts.Add(ItemDef.StatusText(status, action.changeAmount));
					}
				}
				foreach (Action_RestoreHunger action in item.GetComponents<Action_RestoreHunger>())
				{
					// The restoration amount is negated because hunger goes down when restored.
					parts.Add(ItemDef.StatusText("Hunger", -action.restorationAmount));
				}
				foreach (Action_GiveExtraStamina action in item.GetComponents<Action_GiveExtraStamina>())
				{
					parts.Add(Loc.Tr("+" + ItemDef.Pct(action.amount) + " Ausdauer", "+" + ItemDef.Pct(action.amount) + " stamina"));
				}
				foreach (Action_ApplyAffliction action in item.GetComponents<Action_ApplyAffliction>())
				{
					if (action.affliction != null)
					{
						parts.Add(AfflictionName(action.affliction));
					}
				}
				if (item.GetComponent<Action_RaycastDart>() != null)
				{
					parts.Add(Loc.Tr("Pfeil schießen", "shoots a dart"));
				}
				if (item.GetComponent<Dynamite>() != null)
				{
					parts.Add(Loc.Tr("explodiert", "explodes"));
				}
			}
			catch
			{
			}
			return string.Join(", ", parts.Distinct().Take(4));
		}

		private static string AfflictionName(Affliction affliction)
		{
			// Known afflictions show their duration rounded to whole seconds, e.g. totalTime 12.6
			// gives "faster 13 s". Any other type shows its type name without the "Affliction_"
			// prefix.
			switch (affliction)
			{
				case Affliction_FasterBoi faster:
					return Loc.Tr(string.Format("schneller {0:0} s", faster.totalTime), string.Format("faster {0:0} s", faster.totalTime));
				case Affliction_InfiniteStamina stamina:
					return Loc.Tr(string.Format("unendlich Ausdauer {0:0} s", stamina.totalTime), string.Format("infinite stamina {0:0} s", stamina.totalTime));
				case Affliction_PoisonOverTime poison:
					return Loc.Tr(string.Format("Gift über {0:0} s", poison.totalTime), string.Format("poison over {0:0} s", poison.totalTime));
				case Affliction_LowGravity gravity:
					return Loc.Tr(string.Format("leichte Schwerkraft {0:0} s", gravity.totalTime), string.Format("low gravity {0:0} s", gravity.totalTime));
				case Affliction_Invincibility _:
					return Loc.Tr("unverwundbar", "invincible");
				default:
					return affliction.GetType().Name.Replace("Affliction_", "");
			}
		}
	}
}
