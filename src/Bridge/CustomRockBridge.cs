/*
 * Answers the "rock.custom" bridge request in one of three modes chosen by its parameters. It can
 * turn a rock already in the map into a reusable template, or delete a custom rock. Otherwise it
 * lists every custom rock id known to the library or the map. Each mode needs a loaded map and
 * replies through job.Complete.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;

namespace LorviNex.Bridge;

/// <summary>Felsmasse als Vorlage. Ein neuer vanilla-Prefab gäbe es nur durch
/// neue Assets, die in keinem Bundle liegen — deshalb nimmt ein eigener Fels
/// Zahlen und Form eines echten.</summary>
internal static class CustomRockBridge
{
    [BridgeMethod("rock.custom")]
    private static void Custom(JObject p, EditorBridge.Job job)
    {
        if (!EditorSession.HasMap) throw new InvalidOperationException("Keine Karte geladen.");
        var map = EditorSession.Map;

        // Aus einem bestehenden Fels eine wiederverwendbare Vorlage machen —
        // ein Stapel Felsen muss nicht jedes Stück einzeln erstellen.
        if (p?["save"] != null || p?["index"] != null)
        {
            // An explicit index wins over the save id, which is matched case-insensitively; no
            // match gives −1 and the range check below throws.
            int i = p["index"] is { } ip ? ip.Value<int>()
                  : map.Rocks.FindIndex(r => r != null && string.Equals(r.Id, p.Value<string>("save"), StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i >= map.Rocks.Count) throw new ArgumentException($"Felsmasse '{p.Value<string>("save")}' gibt es nicht.");
            // The template name defaults to the rock's Id; a null id throws with the warning text,
            // and on success the warning is returned as well.
            string id = CustomRocks.SaveFrom(map, i, p.Value<string>("name") ?? map.Rocks[i].Id, out string warn)
                ?? throw new InvalidOperationException(warn);
            EditorSession.Commit();
            job.Complete(new JObject { ["id"] = id, ["prefab"] = "rock:" + id, ["warning"] = warn });
            return;
        }

        if (p?["delete"] != null)
        {
            string id = p.Value<string>("delete");
            // A rock counts as existing if the map knows it or a built spec exists for it.
            if (CustomRocks.Find(map, id) == null && CustomRocks.SpecOf(id) == null)
                throw new ArgumentException($"Eigenen Fels '{id}' gibt es nicht.");
            // The selection is cleared, and the map committed and rebuilt, after the removal; the
            // counts of removed props and scatters are returned.
            var (rocks, scatters) = CustomRocks.Delete(map, id);
            EditorSession.ClearSelection();
            EditorSession.CommitAndRebuild(true);
            job.Complete(new JObject { ["deleted"] = id, ["props"] = rocks, ["scatters"] = scatters });
            return;
        }

        var library = CustomRocks.Library();
        var used = CustomRocks.Used(map);
        var fromMap = map.CustomRocks?.Keys ?? Enumerable.Empty<string>();
        var all = new JArray();
        // Library and map ids are merged, deduplicated and sorted case-insensitively, so an id
        // present in both is listed once.
        foreach (var id in library.Keys.Concat(fromMap).Distinct(StringComparer.OrdinalIgnoreCase)
                      .OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            var spec = CustomRocks.Find(map, id);
            // Counts live placed instances whose rockId matches, ignoring case.
            int placed = ForgeCustomRock.Live.Count(c => c != null && string.Equals(c.rockId, id, StringComparison.OrdinalIgnoreCase));
            all.Add(new JObject
            {
                ["id"] = id, ["prefab"] = "rock:" + id,
                ["name"] = spec?.Name, ["inMap"] = map.CustomRocks?.ContainsKey(id) ?? false,
                ["inLibrary"] = library.ContainsKey(id), ["built"] = CustomRocks.SpecOf(id) != null,
                ["size"] = spec?.Rock?.Size is { } s ? new JArray((object)s) : null,
                ["used"] = used.Contains(id), ["placed"] = placed,
            });
        }
        job.Complete(new JObject { ["rocks"] = all });
    }
}
