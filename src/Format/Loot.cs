using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorviNex.Format;

/// <summary>
/// What a luggage draws when opened (a prop's "loot", or a named pool in "lootPools"): either its
/// own weighted <see cref="Pool"/>, or a <see cref="Ref"/> to a named pool of the map.
/// </summary>
public sealed class LootSpec
{
    /// <summary>Name of a pool in the map's "lootPools"; it wins over own entries.</summary>
    [JsonProperty("ref", NullValueHandling = NullValueHandling.Ignore)] public string Ref;

    [JsonProperty("pool")] public List<LootEntry> Pool = new();

    /// <summary>
    /// Draws per opening as [min, max] (one value: exactly that many); null = as many as the
    /// luggage has slots.
    /// </summary>
    [JsonProperty("count", NullValueHandling = NullValueHandling.Ignore)] public int[] Count;

    /// <summary>No item twice in the same luggage ("nothing" may repeat). Stored as true or left out.</summary>
    [JsonProperty("unique", NullValueHandling = NullValueHandling.Ignore)] public bool? Unique;

    /// <summary>Fewest draws; -1 when <see cref="Count"/> is unset (one draw per slot).</summary>
    [JsonIgnore] public int MinCount => Count == null || Count.Length == 0 ? -1 : Count[0];

    /// <summary>Most draws; -1 when <see cref="Count"/> is unset, the only value when it has one.</summary>
    [JsonIgnore] public int MaxCount => Count == null || Count.Length == 0 ? -1 : Count.Length > 1 ? Count[1] : Count[0];

    [JsonIgnore] public bool IsUnique => Unique == true;
    [JsonIgnore] public bool IsRef => !string.IsNullOrWhiteSpace(Ref);
    [JsonIgnore] public bool HasEntries => Pool != null && Pool.Count > 0;

    /// <summary>Draws anything at all: a reference or own entries.</summary>
    [JsonIgnore] public bool IsSet => IsRef || HasEntries;

    /// <summary>
    /// The pool that is actually drawn from. Without a reference this spec itself. With one, the
    /// named pool of the map (<see cref="PeakMap.LootPool"/>), or null when the map lacks it; when
    /// this spec sets its own count or unique, a copy of that pool with these overrides instead,
    /// so the shared pool stays untouched.
    /// </summary>
    public LootSpec Effective(PeakMap map)
    {
        if (!IsRef) return this;
        var shared = map?.LootPool(Ref);
        if (shared == null) return null;
        if (Count == null && Unique == null) return shared;
        var copy = shared.Clone();
        copy.Ref = null;
        if (Count != null) copy.Count = (int[])Count.Clone();
        if (Unique != null) copy.Unique = Unique;
        return copy;
    }

    /// <summary>Deep copy through JSON, so no entry is shared with the original.</summary>
    public LootSpec Clone() => JsonConvert.DeserializeObject<LootSpec>(JsonConvert.SerializeObject(this));
}

/// <summary>One weighted entry of a loot pool.</summary>
public sealed class LootEntry
{
    /// <summary>Item name or item:&lt;id&gt;; null or blank = nothing (the slot stays empty).</summary>
    [JsonProperty("item")] public string Item;

    /// <summary>Relative weight: 3 comes three times as often as 1; 0 or less is never drawn.</summary>
    [JsonProperty("weight")] public float Weight = 1f;

    /// <summary>At most this many times per luggage; null = no cap.</summary>
    [JsonProperty("max", NullValueHandling = NullValueHandling.Ignore)] public int? Max;

    [JsonIgnore] public bool IsNothing => string.IsNullOrWhiteSpace(Item);
}
