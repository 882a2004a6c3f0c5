using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Dice variants: the rolled units of a map are those with a chance below 1 or with a variant group. Per roll one
    /// member of each group is kept, picked by its <c>weight</c>; an ungrouped unit rolls its own chance (0–1).
    /// </summary>
    internal static class ForgeVariants
    {
        /// <summary>The roll of the current run; <c>null</c> when there is none.</summary>
        internal static int? RunRoll;

        /// <summary>The roll used for previews; <c>null</c> when there is none.</summary>
        internal static int? PreviewRoll;

        /// <summary>
        /// A unit counts as rolled when its chance is below 1 (with a small tolerance, so 0.9995
        /// still counts as certain) or when it names a variant group, even with chance 1.
        /// </summary>
        internal static bool IsRolled(UnitSpec u) => u != null && (u.Chance < 0.999f || !string.IsNullOrWhiteSpace(u.Variant));

        /// <summary>The names of the map's rolled units.</summary>
        internal static List<string> Rolled(PeakMap map) =>
            map?.Units == null ? new List<string>()
                               : ForgeUnits.Names(map).Where(n => IsRolled(ForgeUnits.SpecOf(map, n))).ToList();

        /// <summary>
        /// The number of rolled units; an empty list on a null map or a map without units gives 0.
        /// </summary>
        internal static int Count(PeakMap map) => Rolled(map).Count;

        /// <summary>The rolled units of each variant group, members sorted by name; units without a group are not
        /// listed.</summary>
        internal static SortedDictionary<string, List<string>> Groups(PeakMap map)
        {
            // Ordinal ordering keeps the group order, and so the order of the variant hashes,
            // independent of culture.
            var groups = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var name in Rolled(map))
            {
                // Group names are trimmed, so "a" and " a " fall into the same group; a blank name
                // leaves the unit ungrouped.
                string g = ForgeUnits.SpecOf(map, name).Variant?.Trim();
                if (g == null || g.Length == 0) continue;
                if (!groups.TryGetValue(g, out var members)) groups[g] = members = new List<string>();
                members.Add(name);
            }
            foreach (var members in groups.Values) members.Sort(StringComparer.Ordinal);   // deterministic on both sides
            return groups;
        }

        /// <summary>
        /// The hidden set of a run for a roll. Ungrouped units roll their chance independently (hash of roll and name);
        /// per group one member wins, weighted by its <c>weight</c> (the first one when no member has weight), and the
        /// other members are hidden.
        /// </summary>
        internal static HashSet<string> Hidden(PeakMap map, int roll)
        {
            // Hashing roll and name gives every client the same hidden set for the same roll
            // without any exchange.
            var hide = new HashSet<string>();

            // Chance-only prefabs roll independently (hash of roll & name vs. chance).
            foreach (var name in Rolled(map))
            {
                var u = ForgeUnits.SpecOf(map, name);
                if (!string.IsNullOrWhiteSpace(u.Variant)) continue;   // grouped units are decided by their group below
                // The "chance:" prefix keeps a unit's own roll apart from a group key of the same
                // name. Chance is clamped, so 0 always hides, and 1 or more never hides.
                if (Hash01(roll, "chance:" + name) >= Mathf.Clamp01(u.Chance)) hide.Add(name);
            }

            // One winner per group, weighted; without any weight the first member wins.
            foreach (var kv in Groups(map))
            {
                var members = kv.Value;
                // Negative weights count as 0; a group whose weights are all 0 or negative falls
                // back to its first member by name.
                float total = members.Sum(n => Mathf.Max(0f, ForgeUnits.SpecOf(map, n).Weight));
                string winner = members[0];
                if (total > 0)
                {
                    // Example: weights 1 and 3 give a total of 4; a hash of 0.3 gives pick 1.2,
                    // which is still positive after the first member (0.2) and below 0 after the
                    // second, so the second one wins.
                    float pick = Hash01(roll, "variant:" + kv.Key) * total;
                    foreach (var n in members)
                    {
                        pick -= Mathf.Max(0f, ForgeUnits.SpecOf(map, n).Weight);
                        if (pick < 0f) { winner = n; break; }
                    }
                }

                // A group with one member always keeps that member.
                foreach (var n in members)
                    if (n != winner) hide.Add(n);   // the other members of the group are hidden
            }
            return hide;
        }

        /// <summary>
        /// A fresh random roll like the one at take-off. Up to eight draws are tried for one whose
        /// hidden set differs from the current preview's, so rolling again shows a change when the
        /// map allows one.
        /// </summary>
        internal static int Roll(PeakMap map)
        {
            var shown = PreviewRoll.HasValue ? Hidden(map, PreviewRoll.Value) : null;
            int roll = UnityEngine.Random.Range(1, int.MaxValue);
            for (int i = 0; i < 8 && shown != null && Hidden(map, roll).SetEquals(shown); i++)
                roll = UnityEngine.Random.Range(1, int.MaxValue);
            return roll;
        }

        /// <summary>FNV-1a based hash to 0..1 (the same roll and key always give the same value).</summary>
        internal static float Hash01(int roll, string key)
        {
            // FNV-1a offset basis; the roll is fed in byte by byte, low byte first.
            uint h = 2166136261u;
            for (int i = 0; i < 4; i++) { h ^= (uint)((roll >> (8 * i)) & 0xFF); h *= 16777619u; }
            string k = key ?? "";
            for (int i = 0; i < k.Length; i++) { char c = k[i]; h ^= c; h *= 16777619u; }
            // This finishing mix spreads the bits; the low 24 bits divided by 2^24 give a value in
            // [0, 1) that never reaches 1, so a chance of 1 never hides.
            h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12;
            return (h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>Shows or hides the placed copies of the rolled units under <paramref name="root"/> for a roll
        /// (without a roll every copy is shown) and returns the hidden set.</summary>
        internal static HashSet<string> Apply(PeakMap map, Transform root, int? roll, bool log)
        {
            // Without a roll the hidden set is empty, so every copy is shown.
            var hidden = roll.HasValue ? Hidden(map, roll.Value) : new HashSet<string>();
            if (map == null || root == null) return hidden;   // no map / no scene tree → nothing to hide
            var names = Rolled(map);
            foreach (var name in names)
            {
                var parent = ForgeUnits.ParentOf(map, name, root, false);
                // SetActive is only called when the state really changes, that is when the copy is
                // active but should be hidden, or inactive but should be shown.
                if (parent != null && parent.gameObject.activeSelf == hidden.Contains(name))
                    parent.gameObject.SetActive(!hidden.Contains(name));
            }
            if (log && names.Count > 0)
                Plugin.Log.LogInfo(roll.HasValue
                    ? $"[Forge] Würfel-Verbünde (Wurf {roll.Value}): {names.Count - hidden.Count} von {names.Count} da" +
                      (hidden.Count > 0 ? " – fehlen: " + string.Join(", ", hidden.OrderBy(n => n, StringComparer.Ordinal)) : "") + "."
                    : $"[Forge] Würfel-Verbünde: alle {names.Count} da (kein Wurf – Editor, Edit-Flug oder Vorschau).");
            return hidden;
        }

        /// <summary>Marks a placed copy as a rolled unit. <paramref name="rolled"/> = true adds the marker if missing,
        /// false removes an existing one.</summary>
        internal static void Mark(GameObject parent, bool rolled)
        {
            if (parent == null) return;
            var m = parent.GetComponent<Marker>();
            // The marker registers itself in Awake, and HashSet.Add ignores the second add, so the
            // explicit Add is harmless.
            if (rolled && m == null) Marker.All.Add(parent.AddComponent<Marker>());
            else if (!rolled && m != null) UnityEngine.Object.DestroyImmediate(m);
        }

        /// <summary>Switches off every enabled collider under the marked copies and returns them (null when there were
        /// none); <see cref="Release"/> switches them back on.</summary>
        internal static List<Collider> HoldColliders()
        {
            // Stays null when no collider was on, so a caller can skip Release.
            List<Collider> held = null;
            foreach (var marker in Marker.All)
            {
                if (marker == null) continue;   // a destroyed marker unregisters itself (Marker.OnDestroy)
                foreach (var c in marker.GetComponentsInChildren<Collider>(true))
                {
                    // Only colliders that were enabled are held, so Release does not switch on
                    // colliders that were already off.
                    if (c != null && c.enabled) { c.enabled = false; (held ??= new List<Collider>()).Add(c); }
                }
            }
            return held;
        }

        /// <summary>Reverse of the hold above (the colliders go back on).</summary>
        internal static void Release(List<Collider> held)
        {
            // A null list from HoldColliders means nothing was switched off.
            if (held == null) return;
            foreach (var c in held) if (c != null) c.enabled = true;
        }

        /// <summary>The marker of a placed rolled copy; every live marker is registered in <see cref="All"/>.</summary>
        internal sealed class Marker : MonoBehaviour
        {
            /// <summary>
            /// Static set shared across scenes; OnDestroy removes entries again, while
            /// destroyed-but-not-removed ones read as null under Unity's equality and are skipped.
            /// </summary>
            internal static readonly HashSet<Marker> All = new();
            void Awake() => All.Add(this);
            void OnDestroy() => All.Remove(this);
        }
    }
}
