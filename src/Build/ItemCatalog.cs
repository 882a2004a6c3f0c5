using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build;

/// <summary>
/// The full item list of the game, taken from the shipped <see cref="ItemDatabase"/> (every value of
/// its <c>itemLookup</c> is an <c>Item</c> prefab). Shared by the item/loot pickers and by spawning.
/// </summary>
internal static class ItemCatalog
{
    private static List<(string Prefab, string Name)> _items;

    internal static void Invalidate() { _items = null; _byName = null; }

    internal static List<(string Prefab, string Name)> All
    {
        get
        {
            // Built once and cached; Invalidate clears it for the next read.
            if (_items != null) return _items;
            _items = new List<(string, string)>();
            try
            {
                var db = SingletonAsset<ItemDatabase>.Instance;
                if (db != null)
                    foreach (var item in db.itemLookup.Values)
                    {
                        if (item == null) continue;
                        var name = item.name;
                        // Falls back to the prefab name when GetName throws or returns blank.
                        try { var n = item.GetName(); if (!string.IsNullOrWhiteSpace(n)) name = n; } catch { }
                        _items.Add((item.name, name));
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge] Gegenstands-Katalog: " + e.Message); }
            // Sorted by display name, ignoring case, for the pickers; runs even after a failed
            // load, so the list is empty, never null.
            _items = _items.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Plugin.Log.LogInfo($"[Forge] Gegenstands-Katalog: {_items.Count} Einträge.");
            return _items;
        }
    }

    /// <summary>Maps a fake item to its real prefab. Everything else maps to itself.</summary>
    internal static GameObject ResolveReal(GameObject prefab)
    {
        if (prefab == null) return null;
        var fake = prefab.GetComponent<FakeItem>();
        if (fake != null && fake.realItemPrefab != null)
            return fake.realItemPrefab.gameObject;
        return prefab;
    }

    /// <summary>A spawnable item? True for anything carrying an <c>Item</c> or a <c>FakeItem</c>.</summary>
    internal static bool IsItem(GameObject prefab)
        => prefab != null && (prefab.GetComponent<Item>() != null || prefab.GetComponent<FakeItem>() != null);

    /// <summary>Looks up a prefab in the item database by name (null if absent).</summary>
    internal static bool TryGet(string prefabName, out GameObject prefab)
    {
        prefab = null;
        if (string.IsNullOrWhiteSpace(prefabName)) return false;
        try
        {
            var db = SingletonAsset<ItemDatabase>.Instance;
            if (db == null) return false;
            for (int pass = 0; pass < 2; pass++)
            {
                // Two passes: the first may hit a cached index; if the stored entry was destroyed,
                // the second forces a rebuild and tries again. A missing key breaks out at once
                // instead.
                if (!ByName(db, force: pass > 0).TryGetValue(prefabName, out var item)) break;
                if (item != null) { prefab = item.gameObject; return true; }
            }
            // A linear scan backs up the index; a hit here clears _byName so the next lookup
            // rebuilds it.
            foreach (var item in db.itemLookup.Values)
                if (item != null && string.Equals(item.name, prefabName, StringComparison.OrdinalIgnoreCase))
                { prefab = item.gameObject; _byName = null; return true; }
        }
        catch { }
        return false;
    }

    // The name index is rebuilt when the database instance or its item count changes.
    private static Dictionary<string, Item> _byName;
    private static ItemDatabase _byNameDb;
    private static int _byNameCount = -1;

    private static Dictionary<string, Item> ByName(ItemDatabase db, bool force)
    {
        // Reused only while it belongs to the same database object and the lookup count matches; a
        // swap or a count change rebuilds it.
        if (!force && _byName != null && ReferenceEquals(_byNameDb, db) && _byNameCount == db.itemLookup.Count)
            return _byName;
        // Build into a fresh local and publish only after the loop completes.
        var map = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in db.itemLookup.Values)
        {
            if (item == null) continue;
            var key = item.name;
            // Keys compare case-insensitively, so of two items named alike only the first
            // enumerated is kept.
            if (!map.ContainsKey(key)) map[key] = item;
        }
        // The cache fields are set only after the map is complete, so an exception mid-loop leaves
        // the earlier index in place.
        _byName = map;
        _byNameDb = db;
        _byNameCount = db.itemLookup.Count;
        return map;
    }

    // Squash cache for the fallback scan: the squashed keys of each name pair are built once per
    // catalog list instead of on every Resolve.
    private static List<(string Prefab, string SquashedPrefab, string SquashedName)> _squashed;
    private static List<(string Prefab, string Name)> _squashedFrom;

    /// <summary>Name/prefab lookup against the shipped database: exact prefab name first, then a
    /// squashed compare against prefab and display names.</summary>
    internal static string Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Exact prefab names win over the squashed match, so a fuzzy hit can never shadow a real
        // prefab.
        if (TryGet(name.Trim(), out var exact) && exact != null) return exact.name;
        string want = Squash(name);
        // Rebuild the squash cache whenever the catalog list is a new instance.
        var all = All;
        // Reference compare: Invalidate and a rebuilt All give a new list instance, which forces
        // recomputing the squashed keys.
        if (_squashed == null || !ReferenceEquals(_squashedFrom, all))
        {
            var built = new List<(string Prefab, string SquashedPrefab, string SquashedName)>(all.Count);
            foreach (var (prefab, en) in all) built.Add((prefab, Squash(prefab), Squash(en)));
            _squashed = built;
            _squashedFrom = all;
        }
        // First match in display-name order wins; for example "Rope Spool" and "rope_spool" both
        // squash to "ropespool".
        foreach (var (prefab, sp, sn) in _squashed)
            if (sp == want || sn == want) return prefab;
        return null;
    }

    /// <summary>
    /// Keeps letters and digits only, lowercased; null is treated as empty.
    /// </summary>
    private static string Squash(string s) => new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Display name for a prefab (item name) or workshop item key (<c>item:&lt;id&gt;</c>).</summary>
    internal static string Label(string prefabName)
    {
        foreach (var (prefab, name) in All)
            if (string.Equals(prefab, prefabName, StringComparison.OrdinalIgnoreCase))
                return name;
        // Workshop keys are looked up only when no catalog prefab matches; an unknown key returns
        // the input unchanged.
        if (prefabName != null && prefabName.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
        {
            var entry = Airport.WorkshopItems.Find(prefabName.Substring("item:".Length));
            if (entry != null) return entry.Title;
        }
        return prefabName;
    }
}

/// <summary>
/// A loot crate of the Forge: either a fixed list of item prefabs or an item pool.
/// </summary>
public sealed class ForgeLoot : MonoBehaviour
{
    public string[] Prefabs = Array.Empty<string>();
    internal LorviNex.Format.LootSpec Pool;
    internal System.Collections.Generic.List<string> Drawn;
    internal bool HasFixed => Prefabs != null && Prefabs.Length > 0;
    /// <summary>
    /// A fixed list takes precedence: the pool counts only when Prefabs is null or empty.
    /// </summary>
    internal bool HasPool => !HasFixed && Pool != null && Pool.IsSet;
}
