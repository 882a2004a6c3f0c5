/*
 * Keeps the host-owned social state of a map run and lets players act on NPCs. That state is a set
 * of named on/off flags, each with the network time it switched on, and counters are read back
 * from series of those flags. Clients never change shared state themselves: interactions go to the
 * master client as EvInteract and actions as EvAction, and the host applies them. Flag changes go
 * back out as EvFlag, and FlagsSend replays every flag to a player who joins late. SocialEvent is
 * the receiving side and runs before the other event codes in OnEvent. Inventory checks and
 * removal only touch the local player, who is the only one allowed to empty its slots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Npc
{
    // Sozialer Teil des NpcManager: Merker und Zähler, Interaktion mit NPCs,
    // Dialog-Aktionen, Inventarprüfung und Beute aus Pools.
    internal sealed partial class NpcManager
    {
        /// <summary>
        /// Sub-kinds carried at index 0 of the shared event payload. They must not overlap the
        /// codes in the main part of the class (1 to 7 and 11), because SocialEvent claims these
        /// four first.
        /// </summary>
        private const byte EvInteract = 8, EvFlag = 9, EvAction = 10, EvSay = 12;
        /// <summary>
        /// Interaction kinds sent as a byte in EvInteract. ApplyInteract ignores any other value.
        /// </summary>
        internal const byte TalkOn = 1, PetToggle = 2, ProvokeMe = 3, TalkOff = 4;
        /// <summary>
        /// Read by the "loot" action when it is set. Otherwise loot appears one unit in front of
        /// the local player's centre, or at the world origin if there is no local character.
        /// </summary>
        internal static Vector3? InteractPos;   // loot: Stelle, an der die Beute erscheint
        /// <summary>
        /// A single generator for every loot draw. HostLoot runs only on the host, so only the host
        /// advances it.
        /// </summary>
        private static readonly System.Random LootRng = new System.Random();

        /// <summary>Merker: Name → an/aus; dazu die Netzzeit, an der er angegangen ist.
        /// Setzt der Host, kriegt jeder sofort mit; wer später dazukommt, bekommt alle
        /// Merker nachgereicht (FlagsSend).</summary>
        internal readonly Dictionary<string, bool> Flags = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds entries only for flags that are on, because StoreFlag removes the entry when a
        /// flag turns off. It uses the same case-insensitive comparer as Flags so the keys line up.
        /// </summary>
        private readonly Dictionary<string, float> _flagSince = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A read-only view of the switch-on times, so callers can read them without changing them.
        /// </summary>
        internal IReadOnlyDictionary<string, float> FlagTimes => _flagSince;

        /// <summary>Zeitpunkt, an dem der Merker angegangen ist (Netzuhr).
        /// Gibt true, wenn der Merker gesetzt ist.</summary>
        internal static bool FlagSince(string name, out float since)
        {
            // Callers always get a defined time, even when the flag is off.
            since = 0f;
            var m = Instance;
            // Outside a run, every flag reads as off, whatever Flags still holds.
            if (m == null || !m.Running || string.IsNullOrEmpty(name)) return false;
            if (!m.Flags.TryGetValue(name, out bool on) || !on) return false;
            // If a flag is on but has no stored time, since stays 0 and the method still returns
            // true.
            m._flagSince.TryGetValue(name, out since);
            return true;
        }

        /// <summary>
        /// Same test as FlagSince without the time.
        /// </summary>
        internal static bool FlagOn(string name) => FlagSince(name, out _);

        /// <summary>Zählt bei jeder Merker-Änderung hoch, damit Anzeigen neu lesen.</summary>
        internal static int FlagVersion { get; private set; }

        /// <summary>Spieler interagiert (der Host entscheidet).</summary>
        internal void Interact(ForgeNpc npc, byte kind)
        {
            // A null NPC is dropped here. A null local character is dropped on the host inside
            // ApplyInteract.
            if (npc == null) return;
            var who = Character.localCharacter;
            // Only the NPC id and the kind are sent. The host finds the acting player from the
            // event's sender number (PlayerCharacter), not from anything the client claims.
            if (IsHost) ApplyInteract(npc, kind, who);
            else Send(EvInteract, new object[] { npc.Id, kind }, ReceiverGroup.MasterClient, true);
        }

        private void ApplyInteract(ForgeNpc npc, byte kind, Character who)
        {
            // Dead NPCs and unknown players are ignored for every kind.
            if (npc == null || who == null || npc.St == ForgeNpc.State.Dead) return;
            switch (kind)
            {
                // Hostile NPCs cannot be talked to. A new talker replaces whoever was talking
                // before.
                case TalkOn:         if (!npc.Hostile) npc.TalkTo = who; break;
                // Only the player currently talking can end the talk, so one player's TalkOff does
                // not cut off another player's conversation.
                case TalkOff:        if (npc.TalkTo == who) npc.TalkTo = null; break;
                case PetToggle:      if (npc.IsPet)
                {
                    // Toggles ownership. The current owner releases the pet, and any other player
                    // takes it over, even from someone else.
                    npc.Owner = npc.Owner == who ? null : who;
                    Plugin.Log.LogInfo($"[Forge/NPC] Haustier {npc.Type.Id} #{npc.Id}: {(npc.Owner != null ? "folgt " + who.characterName : "bleibt")}.");
                } break;
                // Provoke is passed to the NPC for any living NPC, hostile or not.
                case ProvokeMe:      npc.Provoke(who); break;
            }
        }

        /// <summary>Setzt einen Merker (Host). Ist er schon an, bleibt sein Zeitpunkt.</summary>
        private void SetFlag(string name, bool value)
        {
            // Blank names are ignored. Trimming makes " key " and "key" the same flag.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // The old switch-on time is kept only when a flag that is already on, and has a stored
            // time, is set on again. Example: set on at t=10, set on again at t=25, and the time
            // stays 10; set off and then on at t=30, and the time becomes 30.
            float since = value && Flags.TryGetValue(name, out bool was) && was && _flagSince.TryGetValue(name, out float keep)
                ? keep : ForgeMotion.Now;
            // Stored locally first, then sent with its time so every client keeps the same
            // switch-on time. Others excludes the host itself.
            StoreFlag(name, value, since);
            Send(EvFlag, new object[] { name, value, since }, ReceiverGroup.Others, true);
        }

        /// <summary>
        /// The single write path for host and clients. FlagVersion goes up on every store, even
        /// when the value did not change.
        /// </summary>
        private void StoreFlag(string name, bool value, float since)
        {
            Flags[name] = value;
            if (value) _flagSince[name] = since; else _flagSince.Remove(name);
            FlagVersion++;
            // Lets the counter display notice a counter step that was set or cleared.
            CounterFlagStored(name, value, since);
        }

        private void ClearFlags()
        {
            // Also resets the counter display's last seen values, so later increases are measured
            // from zero again.
            Flags.Clear();
            _flagSince.Clear();
            FlagVersion++;
            CounterClear();
        }

        /// <summary>Für npc.flag: einen Merker von außen setzen (Host).</summary>
        internal void SetFlagForTest(string name, bool value)
        {
            // Clients cannot set flags directly, because their change would never be broadcast.
            if (!IsHost) throw new InvalidOperationException("Merker setzt nur der Host.");
            SetFlag(name, value);
        }

        private void FlagsSend(int actor)
        {
            // Sends one reliable event per flag to the single actor, including flags that are off.
            // Flags without a stored time go out with time 0, so the receiver's counter display
            // treats them as old and does not announce them.
            foreach (var kv in Flags)
                Send(EvFlag, new object[] { kv.Key, kv.Value, _flagSince.TryGetValue(kv.Key, out var t) ? t : 0f },
                     new RaiseEventOptions { TargetActors = new[] { actor } }, true);
        }

        /// <summary>Bedingung aus Merker- und Gegenstandsbegriffen („flag:Name“, „item:Name“,
        /// verneint mit „not:“). Ohne Spieler wird item: im eigenen Inventar geprüft.</summary>
        internal bool Check(string cond)
        {
            // An empty condition always holds. A null player makes item terms look in the local
            // inventory.
            return string.IsNullOrWhiteSpace(cond) || CheckFor(cond, null);
        }

        internal bool CheckFor(string cond, Player player)
        {
            // No condition, or a condition that parses to no groups, means the gate is open.
            if (string.IsNullOrWhiteSpace(cond)) return true;
            var groups = ForgeFlagGate.ParseAny(cond);
            if (groups.Count == 0) return true;
            // The groups are alternatives, and the terms inside a group must all hold. Example:
            // with groups [flag a, negated item key] and [flag b], the condition holds if a is on
            // and the key is not carried, or if b is on.
            foreach (var term in groups)
                if (term.All(t => TermHoldsFor(t, player))) return true;
            return false;
        }

        internal bool TermHoldsFor(ForgeFlagGate.Term t, Player player)
        {
            bool on;
            // A flag counts only if it is present and true, so an unknown flag name reads as off.
            if (t.Flag != null) on = Flags.TryGetValue(t.Flag, out bool v) && v;
            else if (t.IsItem)
            {
                // Strips the leading '!' characters and the five characters of the "item:" prefix,
                // leaving the item name.
                string item = t.Text.TrimStart('!').Trim().Substring(5).Trim();
                // Without a player, FindSlot also checks the item in the local hand. With a
                // player, PlayerHas checks only the slots and tempFullSlot.
                on = player == null ? FindSlot(item) != null : PlayerHas(player, item);
            }
            else
            {
                // Each distinct unknown term is logged once, through Warn's deduplication.
                Warn($"Bedingung '{t.Text}' unbekannt (flag:, item:, count:).");
                // An unknown term counts as true, and its negation is not applied, so it never
                // blocks a condition.
                return true;
            }
            // Negation is an exclusive or: a negated term holds exactly when the plain test fails.
            return on != t.Not;
        }

        private static bool PlayerHas(Player player, string name)
        {
            // Empty names and missing players never match.
            if (player == null || string.IsNullOrEmpty(name)) return false;
            // Turns a display name into its catalog name. If the catalog does not know the name,
            // it is used as given.
            name = ItemCatalog.Resolve(name) ?? name;   // Anzeigename → Katalogname
            foreach (var slot in player.itemSlots) if (SlotHolds(slot, name)) return true;
            return SlotHolds(player.tempFullSlot, name);
        }

        private static bool SlotHolds(ItemSlot slot, string name)
        {
            // Empty slots and slots without a prefab never match.
            if (slot == null || slot.IsEmpty() || slot.prefab == null) return false;
            // Spawned items carry "(Clone)" in their name. Removing it lets the catalog id match
            // directly.
            var ident = slot.prefab.name.Replace("(Clone)", "").Trim();
            // A slot matches either by catalog id or by that id's display label, both compared
            // case-insensitively.
            return string.Equals(ident, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ItemCatalog.Label(ident), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Aktionen ohne Dialogkörper (Host, z. B. beim Aufheben): give, flag, unflag,
        /// waves, add, sub – andere werden gemeldet.</summary>
        internal void RunHostActions(IEnumerable<string> actions, Character who)
        {
            // Only host-side actions are allowed here. They run with no NPC and with the acting
            // character as the target.
            if (actions == null) return;
            foreach (var raw in actions)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string act = raw.Trim(), arg = "";
                // Splits at the first colon. A colon at position 0 does not split, so the whole
                // text stays the action name.
                int c = act.IndexOf(':');
                if (c > 0) { arg = act.Substring(c + 1).Trim(); act = act.Substring(0, c).Trim(); }
                act = act.ToLowerInvariant();
                // All other actions need the local player or dialog context, so on pickup they
                // only produce a warning.
                if (act == "give" || act == "flag" || act == "unflag" || act == "waves" || act == "add" || act == "sub") HostAction(act, arg, who, null);
                else Warn($"Aktion '{raw}' geht beim Aufheben nicht (nur Merker, Zähler, geben, Wellen).");
            }
        }

        /// <summary>Zeigt einem Spieler einen Text (deutsch/englisch) unten in der Mitte
        /// (ForgeInteractUi) – lokal oder per Ereignis an seinen Rechner.</summary>
        internal void SayTo(Character who, string de, string en, bool denied)
        {
            // Both texts empty: nothing is shown.
            if (string.IsNullOrWhiteSpace(de) && string.IsNullOrWhiteSpace(en)) return;
            // Shown locally for the local player, for a null target, or for a character without an
            // owner. Everyone else gets a reliable EvSay sent only to the owner's actor, with null
            // texts replaced by "".
            if (who == null || who.IsLocal || who.photonView?.Owner == null)
                ForgeInteractUi.Say(de, en, denied);
            else
                Send(EvSay, new object[] { de ?? "", en ?? "", denied },
                     new RaiseEventOptions { TargetActors = new[] { who.photonView.Owner.ActorNumber } }, true);
        }

        /// <summary>Aktionsfolge ohne NPC ausführen.</summary>
        internal void RunActions(IEnumerable<string> actions)
        {
            if (actions == null) return;
            // Each action runs in order with no NPC. RunAction ignores blank entries.
            foreach (var a in actions) RunAction(a, null);
        }

        /// <summary>Aktueller Stand eines Zählers aus den Merkern.</summary>
        internal int Counter(string name) => ForgeFlagGate.CounterValue(name, f =>
            Flags.TryGetValue(f, out bool v) && v);

        /// <summary>
        /// Runs on the machine of the player who triggered the dialog, with the local character as
        /// the target. Actions that change shared state are passed to the host.
        /// </summary>
        internal void RunAction(string action, ForgeNpc npc)
        {
            if (string.IsNullOrWhiteSpace(action)) return;
            var who = Character.localCharacter;
            string a = action.Trim(), arg = "";
            int colon = a.IndexOf(':');
            // Splits at the first colon, the same way as RunHostActions, so "flag: door open"
            // gives the argument "door open".
            if (colon > 0) { arg = a.Substring(colon + 1).Trim(); a = a.Substring(0, colon).Trim(); }

            switch (a.ToLowerInvariant())
            {
                // Runs locally only, because only the owner may empty its own slots.
                case "take":       TakeItem(arg); break;
                // Lowers injury, poison, cold and heat by 1 each on the local character. Without a
                // character, nothing happens.
                case "heal":       if (who != null)
                    foreach (var t in new[] { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot })
                        ForgeEffects.ChangeStatus(who, t, -1f); break;
                case "teleport":
                {
                    // Parsed with invariant culture. A part that does not parse becomes NaN, so
                    // the check below rejects it. Example: "10, 5.5, -3" teleports to (10, 5.5,
                    // -3), while "1,2" or "1,a,3" only warns.
                    var p = arg.Split(',').Select(x => float.TryParse(x.Trim(), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
                    if (who != null && p.Length == 3 && !p.Any(float.IsNaN))
                        ForgeWarp.To(who, new Vector3(p[0], p[1], p[2]), true);
                    else Warn($"Dialog: teleport:{arg} – erwartet teleport:x,y,z.");
                    break;
                }
                // Goes through Interact, so a client's toggle is decided by the host. Without an
                // NPC, Interact does nothing.
                case "follow":     Interact(npc, PetToggle); break;   // Folgen an- bzw. abschalten
                case "hostile":    Interact(npc, ProvokeMe); break;
                // With an NPC, or without a local character, this jumps to the shared host-routing
                // case. The action name there still reads "give", so the host runs its "give"
                // branch and places the item between the NPC and the player.
                case "give":       if (npc != null || who == null) goto case "flag";  // mit NPC: der Host legt es hin
                    var loc = ItemCatalog.Resolve(arg);
                    // The item needs a catalog entry, a prefab with an Item component, and a
                    // GameUtils instance. Otherwise it only warns.
                    if (loc == null || !ItemCatalog.TryGet(loc, out var gprefab) || gprefab == null || gprefab.GetComponent<Item>() == null || GameUtils.instance == null)
                    {
                        Warn($"Interaktion: Gegenstand '{arg}' gibt es nicht (Namen: peak_catalog_items).");
                        break;
                    }
                    // Without an NPC, the item is created and grabbed straight by the local
                    // player.
                    GameUtils.instance.InstantiateAndGrab(gprefab.GetComponent<Item>(), who, 0);   // Spieler → Inventar-Grab
                    break;
                case "loot":           // Stelle: InteractPos, sonst vor dem Spieler
                {
                    // The loot spot is chosen here, on the caller's machine, because the host does
                    // not know InteractPos or the caller's view.
                    var from = InteractPos ?? (who != null ? who.Center + who.transform.forward : Vector3.zero);
                    string lootArg = arg + "@" + string.Join(",", new[] { from.x, from.y, from.z }
                        .Select(v => v.ToString("0.###", CultureInfo.InvariantCulture)));
                    if (IsHost) HostAction("loot", lootArg, who, npc);
                    else Send(EvAction, new object[] { "loot", lootArg, npc != null ? npc.Id : 0 },
                         ReceiverGroup.MasterClient, true);
                    break;
                }
                // These actions only change host state. Clients send them with NPC id 0 when there
                // is no NPC. Ids start at 1, so 0 never finds an NPC on the host.
                case "flag": case "unflag": case "waves": case "add": case "sub":
                    if (IsHost) HostAction(a.ToLowerInvariant(), arg, who, npc);
                    else Send(EvAction, new object[] { a.ToLowerInvariant(), arg, npc != null ? npc.Id : 0 },
                         ReceiverGroup.MasterClient, true);
                    break;
                default:           Warn($"Dialog: Aktion '{action}' unbekannt."); break;
            }
        }

        /// <summary>Aktion auf dem Host: Gegenstand hinlegen, Beute aus einem Pool,
        /// Merker setzen/löschen, Zähler ändern, Wellen starten.</summary>
        private void HostAction(string a, string arg, Character who, ForgeNpc npc)
        {
            // Runs only on the host, either directly or from EvAction. The NPC may be null.
            switch (a)
            {
                case "give":    // zwischen NPC (oder Blickrichtung) und Spieler hinlegen
                    // Without a target character, give does nothing.
                    if (who == null) break;
                    {
                        var catalog = ItemCatalog.Resolve(arg);
                        if (catalog == null || !ItemCatalog.TryGet(catalog, out var prefab))
                        { Warn($"Dialog: Gegenstand '{arg}' gibt es nicht (Namen: peak_catalog_items)."); break; }
                        // Halfway between the NPC centre, or a point one unit in front of the
                        // player, and the player's centre.
                        var p = Vector3.Lerp(npc != null ? npc.Center : who.Center + who.transform.forward, who.Center, 0.5f);
                        // Raised 0.6 along the local up direction so the item does not spawn
                        // inside the ground.
                        var pos = p + ForgeUp.At(p) * 0.6f;
                        // A room item, so every client sees it. A failure only warns.
                        try { PhotonNetwork.InstantiateItemRoom(prefab.name, pos, Quaternion.identity, true); }
                        catch (Exception e) { Warn($"Dialog: give:{arg} – {e.Message}"); }
                        break;
                    }
                case "loot":           // loot:Poolname
                    HostLoot(arg);
                    break;
                case "flag":
                    SetFlag(arg, true);
                    break;
                case "unflag":
                    SetFlag(arg, false);
                    break;
                case "add": case "sub":        // Zähler hoch- bzw. herunterzählen
                    // CounterArg reads the counter name and the step count n. Without a name it
                    // only warns.
                    if (!ForgeFlagGate.CounterArg(arg, out var cname, out int n))
                    { Warn($"Aktion {a}:{arg} – Zählername fehlt."); break; }
                    // The current value is read from the flags before any change, so the steps
                    // below are counted from this value.
                    int value = Counter(cname);
                    // add sets the flags for steps value+1 to value+n. sub clears steps value,
                    // value-1 and so on, never below step 1. Example: a counter at 2 with sub:5
                    // clears steps 2 and 1, and the log shows 2 → 0.
                    if (a == "add")
                        for (int i = 0; i < n; i++) SetFlag(ForgeFlagGate.CounterFlag(cname, value + 1 + i), true);
                    else
                        for (int i = 0; i < n && value - i >= 1; i++) SetFlag(ForgeFlagGate.CounterFlag(cname, value - i), false);
                    Plugin.Log.LogInfo($"[Forge/NPC] Zähler „{cname}“: {value} → {(a == "add" ? value + n : Math.Max(0, value - n))}.");
                    break;
                case "waves":
                    // An error while starting the waves becomes a warning instead of breaking the
                    // rest of the action list.
                    try { WavesTrigger(); } catch (Exception e) { Warn("Dialog: waves – " + e.Message); }
                    break;
            }
        }

        /// <summary>Beute aus einem Pool (nur der Host): bis zu drei Stücke im Kreis
        /// um die Stelle hinter dem „@“.</summary>
        private void HostLoot(string arg)
        {
            // Without an '@', the whole argument is the pool name and loot falls at the world
            // origin.
            string pool = arg;
            Vector3 at = Vector3.zero;
            // Splits on the last '@', so an '@' inside the pool name stays part of the name.
            int cut = arg.LastIndexOf('@');
            if (cut >= 0)
            {
                pool = arg.Substring(0, cut).Trim();
                var p = arg.Substring(cut + 1).Split(',').Select(x =>
                    float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f).ToArray();
                if (p.Length == 3) at = new Vector3(p[0], p[1], p[2]);
            }
            // Resolves the pool by name for the current map. A null result means the pool does not
            // exist.
            var use = new LootSpec { Ref = pool }.Effective(LootRoll.CurrentMap);
            if (use == null) { Warn($"Interaktion: loot:{pool} – diesen Pool gibt es nicht (Karte › lootPools)."); return; }
            // Draws up to three entries. An entry may be null; it is skipped here and logged as
            // "(nichts)".
            var picked = LootRoll.Draw(use, 3, LootRng);
            int dropped = 0;
            foreach (var item in picked)
            {
                if (item == null) continue;
                // Entries are looked up as catalog names, or as display names turned into catalog
                // names.
                if (!ItemCatalog.TryGet(ItemCatalog.Resolve(item) ?? item, out var prefab) || prefab == null)
                { Warn($"Interaktion: loot:{pool} – Gegenstand '{item}' unbekannt."); continue; }
                // Only successful drops move the pattern forward: 2.4 rad per item at 0.45 m
                // radius, 0.18 m higher each time. Example: the first item lands at (0.45, 0.55,
                // 0) from the spot, the second at about (-0.33, 0.73, 0.30).
                var phase = dropped * 2.4f;
                var pos = at + new Vector3(Mathf.Cos(phase) * 0.45f, 0.55f + 0.18f * dropped, Mathf.Sin(phase) * 0.45f);
                // Turned 77° per successful drop. A failed spawn only warns and does not advance
                // the count.
                try { PhotonNetwork.InstantiateItemRoom(prefab.name, pos, Quaternion.Euler(0f, dropped * 77f, 0f), true); dropped++; }
                catch (Exception e) { Warn($"Interaktion: loot:{pool} – {e.Message}"); }
            }
            Plugin.Log.LogInfo($"[Forge/NPC] Beute aus Pool „{pool}“ bei {at}: {string.Join(", ", picked.Select(x => x ?? "(nichts)"))}.");
        }

        // ---------------- Inventar des lokalen Spielers (Klienten) ----------------

        /// <summary>Slot mit dem Gegenstand: zuerst die Hand, dann die Inventarplätze,
        /// zuletzt tempFullSlot.</summary>
        private static ItemSlot FindSlot(string name)
        {
            // Only the local player's inventory is searched.
            var player = Player.localPlayer;
            if (player == null || string.IsNullOrEmpty(name)) return null;
            name = ItemCatalog.Resolve(name) ?? name;   // Anzeigename → Katalogname
            var items = Character.localCharacter?.refs?.items;
            // The held item is searched first, so TakeLocal empties the hand slot before any other
            // slot that holds the same item.
            if (items != null && items.currentSelectedSlot.IsSome)
            {
                var held = player.GetItemSlot(items.currentSelectedSlot.Value);
                if (SlotHolds(held, name)) return held;    // die eigene Hand zuerst
            }
            foreach (var slot in player.itemSlots) if (SlotHolds(slot, name)) return slot;
            // tempFullSlot is the last place searched. No match gives null.
            return SlotHolds(player.tempFullSlot, name) ? player.tempFullSlot : null;
        }

        /// <summary>Gegenstand entfernen (lokal – nur der Besitzer darf seine Slots leeren).</summary>
        private void TakeItem(string name)
        {
            // Warns when nothing was removed. There is no network step, because the owner empties
            // its own slots.
            if (!TakeLocal(name)) Warn($"Dialog: take:{name} – nicht im Inventar.");
        }

        /// <summary>Nimmt den Gegenstand aus dem eigenen Inventar (auch aus der Hand) –
        /// gibt true, wenn etwas wegkam.</summary>
        internal static bool TakeLocal(string name)
        {
            // Needs both a found slot and a local character, otherwise nothing is removed.
            var slot = FindSlot(name);
            var c = Character.localCharacter;
            if (slot == null || c == null) return false;
            var items = c.refs.items;
            // In der Hand: erst weg aus der Hand (sonst hielte sie etwas, das nicht mehr existiert)
            if (items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slot.itemSlotID
                && c.data.currentItem != null)
                items.photonView.RPC(nameof(CharacterItems.DestroyHeldItemRpc), RpcTarget.All);
            // The slot is always emptied after the held copy is gone. The method reports success
            // as soon as a slot was found.
            Player.localPlayer.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID));
            return true;
        }


        /// <summary>
        /// The kind is at index 0 and the data starts at 1. Returns true for the four social kinds
        /// so OnEvent stops there, and false for all others.
        /// </summary>
        private bool SocialEvent(byte kind, object[] d, int sender)
        {
            switch (kind)
            {
                case EvInteract:
                    // Only the host acts on this. An unknown NPC id is dropped, but the event
                    // still counts as handled.
                    if (IsHost && _npcs.TryGetValue((int)d[1], out var talked))
                        ApplyInteract(talked, (byte)d[2], PlayerCharacter(sender));
                    return true;
                case EvFlag:
                    // The host already stored the flag when it set it, so only clients apply it.
                    if (!IsHost)
                    {
                        string name = (string)d[1];
                        bool value = (bool)d[2];
                        // A payload without a float time gets the receiver's current network time.
                        float at = d.Length > 3 && d[3] is float f ? f : ForgeMotion.Now;
                        StoreFlag(name, value, at);
                    }
                    return true;
                case EvSay:     // für den Zielspieler (d[1] de, d[2] en, d[3] denied?)
                    // Sent only to the target actor, so whoever receives it shows the text.
                    ForgeInteractUi.Say(d[1] as string, d[2] as string, d.Length > 3 && d[3] is bool b && b);
                    return true;
                case EvAction:
                    // NPC id 0, or an id that is gone, leaves the NPC null. The host still runs
                    // the action for the sender's character.
                    if (IsHost) { _npcs.TryGetValue((int)d[3], out var actNpc);
                        HostAction((string)d[1], (string)d[2], PlayerCharacter(sender), actNpc); }
                    return true;
                default: return false;
            }
        }
    }
}
