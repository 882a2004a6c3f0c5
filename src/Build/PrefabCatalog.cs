using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LorviNex.Build
{
	/// <summary>
	/// Verzeichnis der Prefabs nach Namen. Es sammelt sie aus den Generierungsschritten
	/// der geladenen Insel, aus der Gegenstands-Datenbank und aus eigenen Quellen, und
	/// ordnet jedem Namen die Biome zu, in denen er vorkommt.
	/// </summary>
	internal static class PrefabCatalog
	{
		/// <summary>
		/// Keys compare without case, so "Rock" and "rock" share one entry and one biome set; the
		/// first prefab stored under a name is kept.
		/// </summary>
		private static readonly Dictionary<string, GameObject> ByName =
			new(StringComparer.OrdinalIgnoreCase);

		/// <summary>Je Prefab-Name die Biome, in denen er gefunden wurde.</summary>
		private static readonly Dictionary<string, HashSet<string>> BiomesByName =
			new(StringComparer.OrdinalIgnoreCase);

		/// <summary>Feste Reihenfolge der Biomen-Namen; alles andere folgt alphabetisch.</summary>
		private static readonly string[] BiomeOrder =
		{
			"Formen", "Eigene Felsen", "Modelle", "Eigene", "Insel", "Gefahren",
			"Shore", "Tropics", "Roots", "Alpine", "Mesa", "Volcano", "Swamp", "Peak",
			"Gegenstände", "Allgemein",
		};

		/// <summary>Wie viele Prefabs das Verzeichnis kennt.</summary>
		internal static int Count => ByName.Count;

		/// <summary>
		/// Für Prefabs, deren Generierungsschritt unter keinem Biom liegt.
		/// </summary>
		internal const string GeneralBiome = "Allgemein";

		/// <summary>Einzelne Gegenstände aus der Datenbank.</summary>
		internal const string ItemsBiome = "Gegenstände";

		/// <summary>
		/// Teile von Fallen: Spinner, Pendelkugeln, Bodenstacheln.
		/// </summary>
		internal const string HazardsBiome = "Gefahren";

		/// <summary>Alle Biomen-Namen, zuerst in fester Reihenfolge, der Rest alphabetisch.</summary>
		internal static List<string> BiomeNames
		{
			get
			{
				// Game biomes are always listed, even when no collected prefab belongs to them, so
				// every biome table can be picked.
				var names = new HashSet<string>(Editor.BiomeFit.GameBiomes);
				foreach (var b in BiomesByName.Values) names.UnionWith(b);
				var ordered = new List<string>();
				foreach (var o in BiomeOrder)
					if (names.Remove(o)) ordered.Add(o);
				// Names outside BiomeOrder follow in ordinal order, which keeps the list stable
				// from one rebuild to the next.
				ordered.AddRange(names.OrderBy(x => x, StringComparer.Ordinal));
				return ordered;
			}
		}

		/// <summary>
		/// Steht der Prefab in der Tabelle des Biomes oder passt er laut Biomenfit dazu?
		/// Ohne Biom passt jeder.
		/// </summary>
		internal static bool InBiome(string name, string biome)
		{
			// A null or empty biome means no filter, so every name passes.
			if (string.IsNullOrEmpty(biome)) return true;
			return IsNative(name, biome) || Editor.BiomeFit.Extra(name).Contains(biome);
		}

		/// <summary>Steht der Prefab in dieser Wertungstabelle?</summary>
		internal static bool IsNative(string name, string biome)
			=> BiomesByName.TryGetValue(name, out var b) && b.Contains(biome);

		/// <summary>Die Tabellen, in denen der Prefab ohnehin steht, in der Spielfolge.</summary>
		internal static List<string> NativeBiomes(string name)
		{
			var result = new List<string>();
			// An unknown name yields an empty list, not null.
			if (!BiomesByName.TryGetValue(name, out var set)) return result;
			var rest = new HashSet<string>(set);
			foreach (var o in BiomeOrder)
				if (rest.Remove(o)) result.Add(o);
			// BiomeOrder entries come first in their fixed order; anything left over is sorted by
			// ordinal.
			if (rest.Count > 0) result.AddRange(rest.OrderBy(x => x, StringComparer.Ordinal));
			return result;
		}

		/// <summary>Die Biomen, in deren Tabelle er NUR dank Biomenfit steht.</summary>
		internal static List<string> FitBiomes(string name)
		{
			// Only game biomes are checked here, in GameBiomes order; a biome the prefab already
			// has natively is left out.
			var extra = Editor.BiomeFit.Extra(name);
			var result = new List<string>();
			foreach (var g in Editor.BiomeFit.GameBiomes)
				if (extra.Contains(g) && !IsNative(name, g)) result.Add(g);
			return result;
		}

		internal static IEnumerable<string> Names => ByName.Keys;

		/// <summary>
		/// Neu aufbauen aus den Generierungsschritten der geladenen Szene, der
		/// Gegenstands-Datenbank und den eigenen Quellen.
		/// </summary>
		internal static void Rebuild()
		{
			// Everything is cleared first, so each of the following steps starts from an empty
			// catalogue and relies on their order: spawners, then items, then other steps, then
			// hazards and nests, then own sources.
			ByName.Clear();
			BiomesByName.Clear();

			List<PropSpawner> spawners;
			// The scan is sorted so that when two prefabs share a name, the same one wins on every
			// rebuild.
			using (BuildClock.Step("Prefab-Katalog: sortieren"))
				spawners = MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<PropSpawner>(
					FindObjectsInactive.Include, FindObjectsSortMode.None));
			foreach (var s in spawners)
			{
				NetKeepAlive.Tick();
				// The search includes inactive parents; a spawner outside any Biome goes under
				// GeneralBiome.
				var biome = s.GetComponentInParent<Biome>(true);
				var biomeName = biome != null ? biome.biomeType.ToString() : GeneralBiome;
				Collect(s.props, biomeName);
				if (s.overridePropsList != null) Collect(s.overridePropsList.gameObjects, biomeName);
			}

			// Gegenstände aus der Datenbank, je ein Exemplar.
			int itemCount = 0;
			// An item whose name is already taken keeps the earlier entry and its biomes; only new
			// names count in itemCount.
			foreach (var (name, _) in ItemCatalog.All)
				if (ItemCatalog.TryGet(name, out var prefab)
					&& prefab != null
					&& !ByName.ContainsKey(prefab.name))
				{
					ByName[prefab.name] = prefab;
					BiomesByName[prefab.name] = new HashSet<string> { ItemsBiome };
					itemCount++;
				}

			// Auch die übrigen Generierungsschritte tragen Prefabs mit sich, in Feldern,
			// die einen Prefab oder eine Aufzählung davon halten.
			int added = 0;
			List<LevelGenStep> stepObjs;
			// The same sort reason applies here; PropSpawners are filtered out because their props
			// were already collected above.
			using (BuildClock.Step("Prefab-Katalog: sortieren"))
				stepObjs = MarkerOverrides.Sorted(UnityEngine.Object.FindObjectsByType<LevelGenStep>(
					FindObjectsInactive.Include, FindObjectsSortMode.None)
					.Where(s => s != null && s is not PropSpawner));
			foreach (var s in stepObjs)
			{
				NetKeepAlive.Tick();
				var biome = s.GetComponentInParent<Biome>(true);
				var biomeName = biome != null ? biome.biomeType.ToString() : GeneralBiome;
				foreach (var f in PrefabFields(s.GetType()))
				{
					object v;
					// Reading a field may throw; such a field is skipped instead of cancelling the
					// rebuild.
					try { v = f.GetValue(s); }
					catch { continue; }
					if (v is GameObject g)
					{
						added += AddPrefab(g, biomeName);
					}
					else if (v is IEnumerable<GameObject> gs)
					{
						foreach (var p in gs)
							added += AddPrefab(p, biomeName);
					}
				}
			}

			// Die Scout-Kanone: ihr fertiger Prefab hängt im Konstruierbaren des
			// Gegenstands und kommt unter Allgemein ins Verzeichnis.
			try
			{
				// Any exception here is only traced, so a failure with the cannon never stops the
				// rest of the rebuild.
				if (ItemCatalog.TryGet("ScoutCannonItem", out var item) && item != null)
				{
					var cannon = item.GetComponent<Constructable>()?.constructedPrefab;
					if (cannon != null && !ByName.ContainsKey(cannon.name))
					{
						ByName[cannon.name] = cannon;
						BiomesByName[cannon.name] = new HashSet<string> { GeneralBiome };
					}
				}
			}
			catch (Exception e) { Plugin.Trace($"[Forge] Prefab-Katalog: Scout-Kanone: {e.Message}"); }

			// Fallenteile aus den bereits gesammelten Prefabs lösen: Spinner,
			// Pendelkugeln und Bodenstacheln.
			int hazardParts;
			// This runs after spawners and steps so that hazard parts can be found inside prefabs
			// that are already collected.
			using (BuildClock.Step("Prefab-Katalog: Gefahren-Einheiten"))
				hazardParts = CollectHazardParts();

			// Rabennester liegen in verschachtelten Generierungsschritten der
			// gesammelten Prefabs.
			int nestedRavenNests = CollectNestedRavenNests();
			// The categories are invalidated after the game-side prefabs are in; RegisterAssets
			// invalidates them again for its own entries.
			Editor.PrefabCategories.Invalidate();

			Plugin.Log.LogInfo($"[Forge] Prefab-Katalog: {ByName.Count} Einträge aus {spawners.Count} " +
				$"Spawnern, {added} aus Generierungsschritten, {hazardParts} Gefahren-Einheiten, {nestedRavenNests} Rabennester, {itemCount} Gegenstände aus der Datenbank.");
			RegisterAssets();
		}

		/// <summary>Eine Szenen-Nachbildung unter dem Biom "Insel" eintragen.</summary>
		internal static void RegisterScene(string key, GameObject template)
		{
			// Overwrites any earlier entry with this key and replaces its biomes with "Insel"
			// alone.
			ByName[key] = template;
			BiomesByName[key] = new HashSet<string> { "Insel" };
		}

		/// <summary>
		/// Die eigenen Quellen eintragen: Primitive, Szenen-Vorbilder, eigene Felsen,
		/// Modelle, Assets und eigene Gegenstände.
		/// </summary>
		internal static void RegisterAssets()
		{
			// Own sources overwrite game prefabs that have the same name, because they are
			// registered last.
			Editor.PrefabCategories.Invalidate();
			Primitives.RegisterInto((name, prefab, biome) =>
			{
				ByName[name] = prefab;
				BiomesByName[name] = new HashSet<string> { biome };
			});

			// Scene templates presumably register themselves through RegisterScene.
			SceneTemplates.RegisterAll();

			// Alte Einträge von Assets, Modellen und eigenen Felsen entfernen, bevor
			// sie neu eingetragen werden.
			foreach (var key in ByName.Keys
				.Where(k => AssetLibrary.IsAsset(k) || Models.ModelLibrary.IsModel(k) || CustomRocks.IsCustom(k))
				.ToList())
			{
				// Stale entries are removed first, so a model, rock or asset deleted from its
				// source does not linger after a re-register.
				ByName.Remove(key);
				BiomesByName.Remove(key);
			}
			CustomRocks.RegisterInto((name, prefab, biome) =>
			{
				ByName[name] = prefab;
				BiomesByName[name] = new HashSet<string> { biome };
			});
			Models.ModelLibrary.RegisterInto((name, prefab, biome) =>
			{
				ByName[name] = prefab;
				BiomesByName[name] = new HashSet<string> { biome };
			});

			AssetLibrary.RegisterInto((name, prefab, biome) =>
			{
				ByName[name] = prefab;
				BiomesByName[name] = new HashSet<string> { biome };
			});

			// Eigene Gegenstände: alte Einträge entfernen und die mit Prefab neu eintragen.
			foreach (var key in ByName.Keys
				.Where(Items.CustomItems.IsCustom)
				.ToList())
			{
				ByName.Remove(key);
				BiomesByName.Remove(key);
			}
			foreach (var e in Items.CustomItems.All.Where(e => e.Prefab != null))
			{
				// Only items that have a prefab are listed; one without a prefab drops out after
				// the removal above.
				ByName[e.Name] = e.Prefab!.gameObject;
				BiomesByName[e.Name] = new HashSet<string> { ItemsBiome };
			}
		}

		/// <summary>
		/// Je Typ die Felder eines Generierungsschritts, die einen Prefab halten können:
		/// ein GameObject, eine Sammlung von Objekten oder ein Wert, der selbst
		/// GameObjects aufzählt.
		/// </summary>
		private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

		/// <summary>
		/// Results are cached per type, since reflection runs for every step on every rebuild.
		/// </summary>
		private static FieldInfo[] PrefabFields(Type type) =>
			FieldCache.TryGetValue(type, out var fields)
				? fields
				: FieldCache[type] = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
					.Where(f => CanHoldPrefab(f.FieldType))
					.ToArray();

		private static bool CanHoldPrefab(Type t)
		{
			// Value types count only when they enumerate GameObjects; for example a List<Vector3>
			// field is left out.
			if (t.IsPrimitive || t.IsEnum || t.IsPointer || t == typeof(string)) return false;
			// Ein Wert zählt nur, wenn er selbst GameObjects aufzählt.
			if (t.IsValueType) return typeof(IEnumerable<GameObject>).IsAssignableFrom(t);
			if (t.IsArray)
			{
				var el = t.GetElementType();
				return el != null && !el.IsValueType && el != typeof(string);
			}
			// Any other reference type may hold a GameObject or a collection of them, so it is
			// kept; the type test happens when the value is read.
			return true;
		}

		/// <summary>
		/// Ein Rabennest liegt in einem Biom-Prefab in einem verschachtelten
		/// Generierungsschritt. Jeder Prefab darin mit einer Sitzstange wird mit den
		/// Biomen seines Eltern-Prefabs eingetragen, ohne diese unter Gefahren.
		/// </summary>
		private static int CollectNestedRavenNests()
		{
			int added = 0;
			// The key list is copied because the loop adds to ByName, and ordinal order keeps the
			// first-found nest stable.
			foreach (var name in ByName.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList())
			{
				var prefab = ByName[name];
				// Objects that live in a scene are instances, not prefabs, so they are skipped.
				if (prefab == null || prefab.scene.IsValid()) continue;
				foreach (var step in prefab.GetComponentsInChildren<LevelGenStep>(true))
				{
				if (step == null) continue;
				var candidates = new List<GameObject>();
				if (step is PropSpawner ps && ps.props != null) candidates.AddRange(ps.props);
				foreach (var f in PrefabFields(step.GetType()))
				{
					object value;
					try { value = f.GetValue(step); }
					catch { continue; }
					if (value is GameObject g) candidates.Add(g);
					else if (value is IEnumerable<GameObject> gs) candidates.AddRange(gs);
				}

				foreach (var p in candidates)
				{
					if (p == null || p.scene.IsValid()) continue;
					if (p.GetComponentInChildren<Peak.Island.RavenPerch>(true) == null) continue;
					// A nest that already has an entry is never replaced and never gets more
					// biomes.
					if (ByName.ContainsKey(p.name)) continue;
					ByName[p.name] = p;
					BiomesByName[p.name] =
						new HashSet<string>(BiomesByName.TryGetValue(name, out var b) ? b : new HashSet<string> { HazardsBiome });
					added++;
				}
				}
			}
			return added;
		}

		private static int AddPrefab(GameObject g, string biome)
		{
			// Scene instances are rejected, so only prefab assets are counted as found.
			if (g == null || g.scene.IsValid()) return 0;
			var name = g.name;
			bool firstTime = !ByName.ContainsKey(name);
			// Es bleibt der erste Fund; weitere Funde ergänzen nur die Biome-Namen.
			Collect(g, name, biome);
			return firstTime ? 1 : 0;
		}

		private static int CollectHazardParts()
		{
			var seen = new HashSet<string>(StringComparer.Ordinal);
			int added = 0;
			var prefabs = new List<GameObject>();
			// Several names can point to one prefab; the set makes sure each prefab is scanned
			// only once.
			var prefabSet = new HashSet<GameObject>();
			foreach (var name in ByName.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList())
			{
				var prefab = ByName[name];
				if (prefab != null && prefabSet.Add(prefab)) prefabs.Add(prefab);
			}
			foreach (var prefab in prefabs)
			{
				NetKeepAlive.Tick();
				if (prefab == null || prefab.scene.IsValid()) continue;
				// A quick check for trap components skips the full component walk on prefabs with
				// none of them.
				if (prefab.GetComponentInChildren<Peak.SpikeRoller>(true) == null
					&& prefab.GetComponentInChildren<SwingingAxe>(true) == null
					&& prefab.GetComponentInChildren<Peak.SpikeTrap>(true) == null) continue;
				foreach (var component in prefab.GetComponentsInChildren<Component>(true))
				{
					if (component == null) continue;
					Transform root;
					string label;
					if (component is Peak.SpikeRoller roller)
					{
						int arms = 0;
						foreach (Transform child in roller.transform)
							if (child.name.StartsWith("SpikeRoller_", StringComparison.OrdinalIgnoreCase)) arms++;
							// A roller's parent is taken as the root, unless that parent is the
							// prefab itself, so the mount is kept together with the spinning part.
							root = roller.transform.parent != null && roller.transform.parent != prefab.transform
								? roller.transform.parent : roller.transform;
							label = arms switch
							{
								1 => "Spinner (1 Arm)",
								0 => "Spinner",
								_ => $"Spinner ({arms} Arme)",
							};
						}
						else if (component is SwingingAxe) { root = component.transform; label = "Pendelkugel"; }
						else if (component is Peak.SpikeTrap) { root = component.transform; label = "Bodenstacheln"; }
						else continue;
						// A part with no renderer would be invisible when placed, so it is
						// skipped.
						if (root.GetComponentsInChildren<Renderer>(true).Length == 0) continue;
						// Label, child count and sorted mesh names together count as the same
						// part; for example two identical spinners across biomes give one entry.
						var signature = $"{label}|{root.childCount}|{string.Join(",", root.GetComponentsInChildren<MeshFilter>(true)
							.Select(f => f.sharedMesh != null ? f.sharedMesh.name : "")
							.OrderBy(x => x, StringComparer.Ordinal))}";
						if (!seen.Add(signature)) continue;
						var key = label;
						// Names that repeat get numbers, for example "Pendelkugel", "Pendelkugel
						// 2", "Pendelkugel 3".
						for (int i = 2; ByName.ContainsKey(key); i++) key = $"{label} {i}";
						ByName[key] = root.gameObject;
						BiomesByName[key] = new HashSet<string> { HazardsBiome };
						added++;
					}
			}
			return added;
		}

		private static void Collect(GameObject[]? props, string biome)
		{
			if (props == null) return;
			foreach (var p in props)
				if (p != null)
					Collect(p, p.name, biome);
		}

		private static void Collect(GameObject prop, string name, string biome)
		{
			// The first prefab found under a name is kept; later finds only add their biome.
			if (!ByName.ContainsKey(name))
				ByName[name] = prop;
			if (!BiomesByName.TryGetValue(name, out var set))
				BiomesByName[name] = set = new HashSet<string>();
			set.Add(biome);
		}

		internal static bool TryGet(string name, out GameObject? prefab)
		{
			prefab = null;
			if (string.IsNullOrWhiteSpace(name)) return false;

			// Eigene Figuren führt ihr eigenes Verzeichnis.
			if (Npc.NpcCatalog.Is(name))
				return Npc.NpcCatalog.TryGet(name, out prefab);

			// A key that exists but whose object has been destroyed falls through to the checks
			// below.
			if (ByName.TryGetValue(name, out prefab) && prefab != null)
				return true;

			// The refresh only runs when an entry exists whose object is destroyed, and only for
			// own items; the new item prefab replaces that entry.
			if (prefab is not null && Items.CustomItems.IsCustom(name) && ItemCatalog.TryGet(name, out var fresh) && fresh != null)
			{
				ByName[name] = fresh;
				prefab = fresh;
				return true;
			}
			prefab = null;
			return false;
		}

		internal static List<string> Suggest(string name, int max = 5)
		{
			var result = new List<string>();
			if (string.IsNullOrWhiteSpace(name)) return result;
			var needle = name.ToLowerInvariant();
			foreach (var n in ByName.Keys.OrderBy(k => k, StringComparer.Ordinal))
			{
				if (n.ToLowerInvariant().Contains(needle)) result.Add(n);
				// The result stops at max entries, in ordinal key order; the match ignores case.
				if (result.Count >= max) break;
			}
			return result;
		}
	}
}
