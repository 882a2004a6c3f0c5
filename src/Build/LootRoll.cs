using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;

namespace LorviNex.Build;

/// <summary>The pull of one loot pool: which items fill an author's marked slots.</summary>
internal static class LootRoll
{
    /// <summary>Hard ceiling on draws, whatever the author asked for.</summary>
    internal const int MaxDraws = 24;

    /// <summary>Draws the items for one marker.</summary>
    /// <param name="spec">The pool on the anchor.</param>
    /// <param name="slots">How many free slots the author marked.</param>
    /// <returns>One entry per filled slot - catalogue item or "empty" (null).</returns>
    internal static List<string> Draw(LootSpec spec, int slots, Random rng)
    {
        var chosen = new List<string>();
        if (spec?.Pool == null || spec.Pool.Count == 0) return chosen;

        // Draws are counted first; a capped pool can still end with fewer entries than this.
        var draws = Count(spec, slots, rng);
        // Skip nulls too: a hand-edited map can carry `"pool": [null]`.
        var entries = spec.Pool.Where(e => e != null && e.Weight > 0).ToList();
        // taken[i] counts how many times entries[i] has been drawn in this call, which the caps
        // check against.
        var taken = new int[entries.Count];

        for (var pulled = 0; pulled < draws; pulled++)
        {
            float total = 0;
            for (var i = 0; i < entries.Count; i++) if (Allowed(spec, entries[i], taken[i])) total += entries[i].Weight;
            // Stops early, so the returned list can be shorter than draws.
            if (total <= 0) break; // everything capped - stop rather than fill with nothing forever
            // Example: with weights 3 and 1, pick falls in [0,4); below 3 picks the first entry
            // and 3 or above picks the second.
            var pick = (float)rng.NextDouble() * total;
            var idx = -1;
            for (var i = 0; i < entries.Count; i++)
            {
                if (!Allowed(spec, entries[i], taken[i])) continue;
                // idx is kept at the last allowed entry, so float rounding that leaves pick ≥ 0
                // still picks a valid entry.
                idx = i;
                pick -= entries[i].Weight;
                if (pick < 0) break;
            }
            taken[idx]++;
            // A "nothing" entry takes a slot but adds null.
            chosen.Add(entries[idx].IsNothing ? null : entries[idx].Item.Trim());
        }
        return chosen;
    }

    /// <summary>How many pulls this marker gets. MinCount negative = the old 1:1 behaviour.</summary>
    internal static int Count(LootSpec spec, int slots, Random rng)
    {
        var min = spec.MinCount;
        var max = spec.MaxCount;
        // With a negative MinCount the draws equal the slots, at least one, and MaxDraws does not
        // apply.
        if (min < 0) return Math.Max(1, slots);
        // max is inclusive. For example, min 1 and max 3 give 1 to 3 draws, capped at 24. With max
        // below min, Random.Next throws.
        return Math.Min(min + rng.Next(max - min + 1), MaxDraws);
    }

    // The map open in the editor, or else the one the generator is running.
    internal static PeakMap CurrentMap =>
        EditorSession.HasMap ? EditorSession.Map : RuntimeGenerator.ActiveMap;

    private static bool Allowed(LootSpec spec, LootEntry e, int taken)
    {
        if (e.Max.HasValue && taken >= e.Max.Value) return false;
        // In unique pools each real item appears at most once, while "nothing" can repeat.
        if (spec.IsUnique && !e.IsNothing && taken > 0) return false;
        return true;
    }

    /// <summary>Probability of one pull landing on the entry (ignores caps).</summary>
    internal static float Share(LootSpec spec, LootEntry entry)
    {
        if (spec?.Pool == null || entry == null || entry.Weight <= 0) return 0;
        // Uses the same filter as Draw, so Share gives the chance of a first pull.
        var total = spec.Pool.Where(e => e != null && e.Weight > 0).Sum(e => e.Weight);
        return total > 0 ? entry.Weight / total : 0;
    }

    /// <summary>Roll a pool many times: (item name -> drawn count, count-per-spot histogram).</summary>
    internal static (Dictionary<string, int> Counts, int[] PerSpot) Simulate(LootSpec spec, int slots, int runs, int seed)
    {
        // A fixed seed gives the same result every time for the same spec.
        var rng = new Random(seed);
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Index n counts the runs that produced n non-empty items, from 0 to MaxDraws.
        var perSpot = new int[MaxDraws + 1];
        for (var i = 0; i < runs; i++)
        {
            var picked = Draw(spec, slots, rng);
            perSpot[Math.Min(picked.Count(p => p != null), MaxDraws)]++;
            foreach (var p in picked)
            {
                // Empty draws are counted under the key "".
                var name = p ?? "";
                counts[name] = counts.TryGetValue(name, out var c) ? c + 1 : 1;
            }
        }
        return (counts, perSpot);
    }
}
