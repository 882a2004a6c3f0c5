/*
 * Builds or reads the backpack in the local player's backpack slot and answers with a snapshot of
 * it. If the backpack data entry is missing, it is registered first. The "add" op puts a catalog
 * item into a free slot. The "wheel" op opens the backpack wheel, counts its active slices and
 * closes it again. Any other op, including the default "state", only reports. Every path ends with
 * the same report: the pack's prefab and type, the worn definition, the contents and carry points
 * per slot, and the current weight status.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Bridge;
using UnityEngine;

namespace LorviNex.Bridge;

/// <summary>items.pack — Rucksack (Inhalt & -Groesse) am Szenario bauen/lesen.</summary>
internal static class PackBridge
{
    [BridgeMethod("items.pack")]
    static void Pack(JObject p, EditorBridge.Job job)
    {
        var ch = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        var slot = ch.player?.backpackSlot;
        if (slot == null || slot.IsEmpty()) throw new InvalidOperationException("Nichts im Rucksack-Platz (Rucksack-Item geben/aufheben).");
        // Registering the entry here gives a pack that has never been filled a slot array to read
        // and add to.
        if (!slot.data.TryGetDataEntry<BackpackData>(DataEntryKey.BackpackData, out var bd))
            bd = slot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);

        string op = p?["op"]?.Value<string>() ?? "state";
        var extra = new JObject();
        switch (op)
        {
            case "add":
                string prefab = p?["prefab"]?.Value<string>() ?? throw new ArgumentException("prefab fehlt.");
                if (!LorviNex.Build.ItemCatalog.TryGet(prefab, out var proto) || proto == null || proto.GetComponent<Item>() == null)
                    throw new ArgumentException($"Gegenstand '{prefab}' unbekannt.");
                // Without an explicit slot, the first empty one is used; FindIndex returns -1 when
                // the pack is full, and the next check rejects that.
                int idx = p?["slot"]?.Value<int>() ?? Array.FindIndex(bd.itemSlots, s => s.IsEmpty());
                if (idx < 0 || idx >= bd.itemSlots.Length || !bd.itemSlots[idx].IsEmpty())
                    throw new InvalidOperationException($"Kein freier Platz {idx}.");
                // The byte cast is safe to make here because idx has already been checked against
                // the slot count.
                bd.AddItem(proto.GetComponent<Item>(), null, (byte)idx);
                // The weight status is recomputed because the added item changes the carried
                // weight. A failed visual refresh is ignored so that the add still completes.
                ch.refs.afflictions.UpdateWeight();
                try { ch.refs.backpackHandler.activeBackpackVisuals.RefreshVisuals(); } catch { }
                extra["added"] = prefab; extra["slot"] = idx;
                break;
            case "wheel":
                var gui = GUIManager.instance ?? throw new InvalidOperationException("Keine Oberfläche.");
                gui.OpenBackpackWheel(BackpackReference.GetFromEquippedBackpack(ch), 4, slot.backpackType);
                int wheelSlots = 0;
                var slices = gui.backpackWheel != null ? gui.backpackWheel.slices : null;
                if (slices != null)
                    for (int i = 1; i < slices.Length; i++)
                        if (slices[i] != null && slices[i].gameObject.activeSelf) wheelSlots++;
                // The wheel is closed right after counting, so it stays open only long enough to
                // read the slices.
                gui.CloseBackpackWheel();
                extra["wheelSlots"] = wheelSlots;
                break;
        }

        extra["prefab"] = slot.prefab != null ? slot.prefab.gameObject.name : null;
        extra["type"] = slot.backpackType.ToString();
        // This is null when nothing is worn or the worn definition has no pack section.
        extra["pack"] = LorviNex.Build.Items.ForgeWear.Worn(ch)?.Def?.Pack is { } pd
            ? new JObject { ["slots"] = pd.Slots, ["carry"] = pd.Carry, ["show"] = pd.Show } : null;
        // Contents and contentPoints are parallel arrays indexed by slot, with null and 0 for
        // empty slots.
        extra["contents"] = new JArray(bd.itemSlots.Select(s => s.IsEmpty() || s.prefab == null ? (string)null : s.prefab.gameObject.name));
        extra["contentPoints"] = new JArray(bd.itemSlots.Select(s => s.IsEmpty() || s.prefab == null ? 0 : s.prefab.CarryWeight));
        extra["packPoints"] = slot.prefab != null ? slot.prefab.CarryWeight : 0;
        extra["weight"] = Math.Round(ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 3);
        job.Complete(extra);
    }
}
