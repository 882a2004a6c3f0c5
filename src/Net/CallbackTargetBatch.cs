using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Photon.Realtime;
using HarmonyLib;

namespace LorviNex.Net;

// PUN arbeitet die Warteschlange der Callback-Registrierungen Eintrag für Eintrag ab und durchläuft dabei jedes Mal die
// Empfängerlisten. Bei großen Warteschlangen trägt dieser Patch alle Änderungen in einem Schritt ein: zuerst wird geplant,
// ohne etwas zu ändern, dann werden Empfängersatz, die sechs Listen und die Event-Empfänger auf den Endstand gebracht.
[PmfPatch("net")]
internal static class CallbackTargetBatch
{
    /// <summary>
    /// Below 64 queued changes PUN's own per-entry loop stays cheaper than building the plan.
    /// </summary>
    private const int MinBatch = 64;     // ab so vielen Änderungen trägt der Patch gesammelt ein
    private const int LogBatch = 2000;   // ab dieser Größenordnung steht der Weg im Protokoll

    private static FieldInfo _changes;   // LoadBalancingClient.callbackTargetChanges, Warteschlange der Änderungen
    private static FieldInfo _targets;   // LoadBalancingClient.callbackTargets, HashSet aller Empfänger
    private static FieldInfo _target;    // CallbackTargetChange.Target
    private static FieldInfo _add;       // CallbackTargetChange.AddTarget
    private static FieldInfo[] _containers; // die sechs typisierten Listen in Aufnahmereihenfolge
    private static MethodInfo _clear;    // Leeren der Warteschlange nach der Zustellung
    private static readonly string[] ContainerNames =
    { "InRoomCallbackTargets", "ConnectionCallbackTargets", "MatchMakingCallbackTargets", "LobbyCallbackTargets",
      "WebRpcCallbackTargets", "ErrorInfoCallbackTargets" };

    /// <summary>
    /// Once set, this stays on for the rest of the process; a queue that failed once is never
    /// retried the batched way.
    /// </summary>
    private static bool _failed;          // nach einem Fehler trägt Photon wieder selbst ein

    // Patch nur, wenn alle benötigten Felder in dieser PUN-Fassung vorhanden sind
    private static bool Prepare()
    {
        Type t = typeof(LoadBalancingClient);
        _changes = AccessTools.Field(t, "callbackTargetChanges");
        _targets = AccessTools.Field(t, "callbackTargets");
        Type change = AccessTools.Inner(t, "CallbackTargetChange");
        _target = change != null ? AccessTools.Field(change, "Target") : null;
        _add = change != null ? AccessTools.Field(change, "AddTarget") : null;
        _clear = _changes != null ? AccessTools.Method(_changes.FieldType, "Clear") : null;
        _containers = new FieldInfo[ContainerNames.Length];
        for (int i = 0; i < ContainerNames.Length; i++)
        {
            _containers[i] = AccessTools.Field(t, ContainerNames[i]);
            if (_containers[i] == null || !typeof(IList).IsAssignableFrom(_containers[i].FieldType))
                return false; // PUN hat seinen Zielaufbau anders
        }
        // The target set must be exactly HashSet<object>, because Apply casts to that type.
        return _changes != null && _targets != null && _target != null && _add != null && _clear != null
               && _targets.FieldType == typeof(HashSet<object>);
    }

    private static MethodBase TargetMethod() => AccessTools.Method(typeof(LoadBalancingClient), "UpdateCallbackTargets");

    // Kleine Warteschlangen trägt PUN selbst ein, große der gesammelte Weg
    [HarmonyPrefix]
    private static bool Prefix(LoadBalancingClient __instance)
    {
        if (_failed)
            return true;
        ICollection queue = _changes.GetValue(__instance) as ICollection;
        if (queue == null || queue.Count < MinBatch)
            return true;
        try
        {
            // Apply returns false before it changes anything, so PUN then processes the unchanged
            // queue itself.
            return !Apply(__instance, queue); // gelungen: PUNs eigener Durchlauf entfällt
        }
        catch (Exception ex)
        {
            _failed = true;
            NetDiag.Warn($"Photon-Callbacks: gesammeltes Eintragen abgeschaltet, Photon macht es wieder selbst – {ex.Message}");
            return true;
        }
    }

    // Zwei Phasen: Planung ohne jede Änderung, danach Schreiben in einem Block
    private static bool Apply(LoadBalancingClient client, ICollection queue)
    {
        long started = Stopwatch.GetTimestamp();
        var targets = (HashSet<object>)_targets.GetValue(client);
        var batch = queue.Count;

        var state = new Dictionary<object, bool>(batch);            // je Empfänger der letzte Befehl
        var order = new List<object>(batch);                        // Empfänger in der Reihenfolge ihrer Anmeldung
        var pos = new Dictionary<object, int>(batch);               // Platz der letzten Anmeldung in order
        var toEvents = new HashSet<object>();                       // wird neu in die Listen aufgenommen
        var leaveLists = new HashSet<object>();                     // war schon eingetragen und wird abgemeldet
        var arrived = new List<KeyValuePair<IOnEventCallback, bool>>(); // An- und Abmeldungen für EventReceived in Reihenfolge
        int enlistments = 0, withdrawals = 0;

        // Phase 1: Plan
        foreach (object entry in queue)
        {
            object target = _target.GetValue(entry);
            if (target == null)
                return false;
            bool add = (bool)_add.GetValue(entry);

            // The last command planned in this batch wins over the live set, so add, remove, add
            // on the same target ends up added.
            bool known = state.TryGetValue(target, out bool last) ? last : targets.Contains(target);
            if (add)
            {
                if (known)
                    continue;                                     // schon eingetragen
                state[target] = true;
                pos[target] = order.Count;
                order.Add(target);
                toEvents.Add(target);
                enlistments++;
            }
            else
            {
                if (!known)
                    continue;
                state[target] = false;
                // A target that was both added and removed in this batch never appears in the
                // lists, so nothing needs removing.
                if (!toEvents.Remove(target))
                    leaveLists.Add(target); // vor diesem Durchlauf eingetragen: aus den Listen streichen
                withdrawals++;
            }
            if (target is IOnEventCallback cb)
                arrived.Add(new KeyValuePair<IOnEventCallback, bool>(cb, add));
        }

        // Neu aufzunehmende Empfänger in der Reihenfolge ihrer letzten Anmeldung
        var toCall = new List<object>(toEvents.Count);
        // Only the first position recorded for a target is kept, so a re-added target lands at its
        // latest place.
        for (int i = 0; i < order.Count; i++)
        {
            object target = order[i];
            if (toEvents.Contains(target) && pos[target] == i)
                toCall.Add(target);
        }

        // Zielinhalt jeder Liste: bisherige Einträge ohne die Abgemeldeten, dann die neuen passenden Typs
        var containers = new IList[_containers.Length];
        var desired = new List<object>[_containers.Length];
        for (int c = 0; c < _containers.Length; c++)
        {
            if (_containers[c].GetValue(client) is not IList list)
                return false;
            Type element = ElementType(list.GetType());
            if (element == null)
                return false;                                       // PUN führt eine Liste, die nicht typisiert ist
            // Each departing target removes one occurrence per list; null entries are always kept.
            var keep = new HashSet<object>(leaveLists);             // je Abgemeldetem wird ein Eintrag gestrichen
            var fill = new List<object>(list.Count + toCall.Count);
            for (int i = 0; i < list.Count; i++)
            {
                object item = list[i];
                if (item == null || !keep.Remove(item))
                    fill.Add(item);
            }
            foreach (object add in toCall)
                if (element.IsInstanceOfType(add))
                    fill.Add(add);
            containers[c] = list;
            desired[c] = fill;
        }

        // Phase 2: Warteschlange leeren, Empfängersatz und Listen auf den Planstand
        _clear.Invoke(_changes.GetValue(client), null);
        foreach (KeyValuePair<object, bool> s in state)
        {
            if (s.Value)
                targets.Add(s.Key);
            else
                targets.Remove(s.Key);
        }
        for (int c = 0; c < containers.Length; c++)
        {
            containers[c].Clear();
            foreach (object item in desired[c])
                containers[c].Add(item);
        }

        // Event-Empfänger in der Reihenfolge der Warteschlange an- und abmelden
        foreach (KeyValuePair<IOnEventCallback, bool> o in arrived)
        {
            // Subscriptions are replayed in queue order, so a remove that cancels a later add
            // stays paired correctly.
            if (o.Value)
                client.EventReceived += o.Key.OnEvent;
            else
                client.EventReceived -= o.Key.OnEvent;
        }

        if (batch >= LogBatch)
        {
            double ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            NetDiag.Info($"Photon-Callbacks gesammelt eingetragen: {batch} Änderungen ({enlistments} an, {withdrawals} ab wirksam), " +
                         $"{targets.Count} Ziele, {ms:0} ms.");
        }
        return true;
    }

    // Elementtyp einer List<T> oder einer davon abgeleiteten Liste
    private static Type ElementType(Type type)
    {
        for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return t.GetGenericArguments()[0];
        return null;
    }
}
