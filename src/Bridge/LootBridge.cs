/*
 * Serves two bridge commands for inspecting loot. loot.roll picks a LootSpec from inline loot, a
 * named shared pool of the loaded map, or a placed prop's loot. It runs LootRoll.Simulate and
 * reports hit rates for each entry next to LootRoll.Share, plus a histogram of items per luggage.
 * loot.open opens the closed Luggage under props tagged by ForgeTag in the scene. After a delay it
 * reports what LootPatch.Opened holds and which ground items lie near each luggage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Patches;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Loot probe: roll a LootSpec sampled in bulk and let placed luggage open.
    /// </summary>
    internal static class LootBridge
    {
        /// <summary>
        /// The sources are tried in order: "loot", then "pool", then "index". Only the index path
        /// can take slots from the prefab's Spawner, so an inline or pool spec without "slots"
        /// falls back to 3.
        /// </summary>
        [BridgeMethod("loot.roll")]
        private static void Roll(JObject p, EditorBridge.Job job)
        {
            // Slot count: explicit, else the placed chest's spawn spots, else 3.
            int slots = p.Value<int?>("slots") ?? -1;

            var jl = p["loot"] as JObject;
            LootSpec spec;
            if (jl != null)
            {
                // Effective resolves the spec against the loaded map when there is one, and a null
                // result is reported as an unknown shared pool.
                var eff = jl.ToObject<LootSpec>().Effective(EditorSession.HasMap ? EditorSession.Map : null);
                spec = eff ?? throw new ArgumentException("loot.ref verweist auf einen unbekannten gemeinsamen Pool.");
            }
            else
            {
                string pool = p.Value<string>("pool");
                if (!string.IsNullOrWhiteSpace(pool))
                {
                    // Roll a shared pool straight out of the level.
                    if (!EditorSession.HasMap) throw new InvalidOperationException("Keine Karte geladen.");
                    spec = EditorSession.Map.LootPool(pool) ?? throw new ArgumentException($"Gemeinsamer Pool '{pool}' fehlt in lootPools.");
                }
                else
                {
                if (!EditorSession.HasMap) throw new InvalidOperationException("Keine Karte geladen – loot mitgeben oder erst eine Karte laden.");
                int index = p.Value<int?>("index") ?? throw new ArgumentException("index (props[]) oder loot fehlt.");
                var map = EditorSession.Map;
                // The bounds check comes before indexing props, so a bad index gives an
                // ArgumentException instead of an out-of-range error.
                if (index < 0 || index >= map.Props.Count) throw new ArgumentException("Index außerhalb der Liste.");
                var propLoot = map.Props[index].Loot ?? throw new ArgumentException($"props[{index}] hat keinen Beutepool (loot).");
                spec = propLoot.Effective(map) ?? throw new ArgumentException($"props[{index}]: gemeinsamer Pool '{propLoot.Ref}' fehlt in lootPools.");
                // This runs only when slots was not given. The prefab's Spawner, searched among
                // inactive children too, supplies the slot count from spawnSpots, and null
                // spawnSpots gives 0 slots.
                if (slots < 0 && PrefabCatalog.TryGet(map.Props[index].Prefab, out var pf) && pf != null)
                {
                    var spawner = pf.GetComponentInChildren<Spawner>(true);
                    if (spawner != null) slots = spawner.spawnSpots?.Count ?? 0;
                }
                }
            }
            // This guards all three paths, since an empty pool has nothing to simulate or list.
            if (spec?.Pool is null || spec.Pool.Count == 0) throw new ArgumentException("Pool ist leer.");
            if (slots < 0) slots = 3;
            // runs is clamped to 1..100000, so 0 becomes 1 and 500000 becomes 100000, which keeps
            // the divisions by runs below nonzero. The seed defaults to the tick count, so calls
            // without a seed differ.
            int runs = Mathf.Clamp(p.Value<int?>("runs") ?? 1000, 1, 100_000);
            var (counts, hist) = LootRoll.Simulate(spec, slots, runs, p.Value<int?>("seed") ?? Environment.TickCount);

            var items = new JArray();
            // Null pool entries are skipped, and TryGetValue leaves n at 0 for entries that never
            // hit.
            foreach (var e in spec.Pool.Where(e => e != null))
            {
                string iid = e.IsNothing ? "" : e.Item.Trim();
                counts.TryGetValue(iid, out int n);
                // avgPerLuggage is hits divided by runs, e.g. 1500 hits over 1000 runs gives 1.5,
                // which can exceed expectedFirst when a luggage draws several slots.
                items.Add(new JObject
                {
                    ["item"] = e.IsNothing ? null : (JToken)iid,
                    ["label"] = e.IsNothing ? "(nichts)" : ItemCatalog.Label(iid),
                    ["known"] = e.IsNothing || ItemCatalog.TryGet(iid, out _),
                    ["hits"] = n,
                    // avg per luggage – comparable to "expectedFirst" for a single slot
                    ["avgPerLuggage"] = Math.Round((double)n / runs, 3),
                    ["expectedFirst"] = Math.Round(LootRoll.Share(spec, e), 3)
                });
            }

            var hist2 = new JObject();
            // Only nonzero buckets are emitted, keyed by item count. sumItems weights each bucket
            // by its count: hist[2]=300 and hist[3]=100 give 900, so 1000 runs average 0.9.
            double sumItems = 0; for (int k = 0; k < hist.Length; k++) if (hist[k] > 0) { hist2[k.ToString()] = hist[k]; sumItems += (double)k * hist[k]; }
            job.Complete(new JObject
            {
                ["runs"] = runs, ["slots"] = slots, ["unique"] = spec.IsUnique,
                ["count"] = spec.Count is null ? null : new JArray(spec.Count),
                ["items"] = items, ["counts"] = hist2,
                ["average"] = Math.Round(sumItems / runs, 2),
                ["note"] = "avgPerLuggage = wie oft im Schnitt je Koffer (bei mehreren Zügen > expectedFirst); counts = Gegenstände je Koffer (ohne „nichts“) → Anzahl Koffer"
            });
        }

        /// <summary>
        /// Opens placed luggage so the game rolls its loot without running around.
        /// <c>all:true</c> opens every placed luggage; <c>index</c> uses the level's props[] index.
        /// </summary>
        [BridgeMethod("loot.open")]
        private static void Open(JObject p, EditorBridge.Job job)
        {
            // Opening needs the networked game, so this refuses to run outside a Photon room.
            if (!PhotonNetwork.InRoom) throw new InvalidOperationException("Nicht in einem Raum – erst einfliegen.");
            bool all = p.Value<bool?>("all") ?? false;
            int index = p.Value<int?>("index") ?? -1;
            if (!all && index < 0) throw new ArgumentException("index (props[]) oder all: true fehlt.");

            var targets = new List<(int index, string prefab, Luggage lug)>();
            // Without a loaded map the reported prefab falls back to the tag's GameObject name.
            // The same fallback applies when tag.index is past the end of props.
            var propsList = EditorSession.HasMap ? EditorSession.Map.Props : null; // null: no map loaded
            // Only active objects are searched, so luggage that is inactive or not built is not
            // found, which ends in the error below.
            foreach (var tag in UnityEngine.Object.FindObjectsByType<ForgeTag>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (tag == null || tag.kind != ForgeTag.Kind.Prop) continue;
                if (!all && tag.index != index) continue;
                foreach (var lug in tag.GetComponentsInChildren<Luggage>())
                {
                    // Already-open luggage is skipped, and with all:true every closed Luggage
                    // under every prop tag is collected.
                    if (lug != null && !lug.IsOpen)
                        targets.Add((tag.index, propsList != null && tag.index < propsList.Count ? propsList[tag.index].Prefab : tag.name, lug));
                }
            }
            if (targets.Count == 0)
                throw new ArgumentException(all ? "Kein geschlossener Koffer unter den gesetzten Objekten."
                                                : $"props[{index}] ist kein geschlossener Koffer (schon offen oder nicht gebaut).");

            foreach (var (_, _, lug) in targets)
            {
                // Earlier records for this instance ID are dropped, so an entry read after the
                // delay cannot be left over from a previous opening.
                LootPatch.Opened.Remove(lug.GetInstanceID());
                lug.OpenImmediatelyNoNotify();
            }

            // The report is built 1.5 seconds after opening, and the job stays pending until this
            // callback completes it.
            ForgeRunner.After(1.5f, () =>
            {
                var arr = new JArray();
                foreach (var t in targets.OrderBy(x => x.index))
                {
                    // Luggage destroyed during the delay compares equal to null in Unity and is
                    // left out of the report.
                    if (t.lug == null) continue;
                    var fl = t.lug.GetComponent<ForgeLoot>();
                    // mode is "fixed" when ForgeLoot has fixed items, else "pool" when it has a
                    // pool, otherwise "game", including when there is no ForgeLoot.
                    var o = new JObject
                    {
                        ["index"] = t.index,
                        ["prefab"] = t.prefab,
                        ["open"] = t.lug.IsOpen,
                        ["mode"] = fl == null ? "game" : fl.HasFixed ? "fixed" : fl.HasPool ? "pool" : "game"
                    };
                    if (fl != null && fl.HasPool && fl.Pool.IsRef) o["ref"] = fl.Pool.Ref;
                    if (LootPatch.Opened.TryGetValue(t.lug.GetInstanceID(), out var items)) o["items"] = new JArray(items.Cast<object>().ToArray());
                    // nearby lists ground-state items within 3 units, with "(Clone)" stripped and
                    // sorted by name. Items from neighbouring luggage inside that radius show up
                    // too.
                    var nearby = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None)
                        .Where(it => it != null && it.itemState == ItemState.Ground && Vector3.Distance(it.transform.position, t.lug.transform.position) <= 3f)
                        .Select(it => it.name.Replace("(Clone)", "").Trim()).OrderBy(n => n).Select(n => (object)n).ToArray();
                    o["nearby"] = new JArray(nearby);
                    arr.Add(o);
                }
                // host reports whether this client is the Photon master client.
                job.Complete(new JObject { ["opened"] = arr, ["host"] = PhotonNetwork.IsMasterClient });
            });
        }
    }
}
