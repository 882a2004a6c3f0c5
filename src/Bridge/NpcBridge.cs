/*
 * Exposes NPC features as named bridge verbs. Each one is a static handler that takes JSON
 * parameters and ends its job with a JSON result. Missing prerequisites throw, and operations that
 * are refused call job.Fail with the callee's message. Most handlers read NpcManager.Instance and
 * the local character fresh on every call. They either snapshot live state (list, flags, waves),
 * drive the game the same way player input does (interact, talk, pet, face), or change the
 * population (spawn, damage, clear). The package verbs (library, share, use, unshare) invalidate
 * the WorkshopNpcs cache before reading it, and they report each package through Describe.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Npc;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Bridge-Verben fürs Gegner-Drumherum (Runde 106):
    ///   npc.list/spawn/damage/clear/face           – Leben im Spiel (Runde 105)
    ///   npc.library / npc.share / npc.unshare      – Werkstattpaket wie bei Gegenständen
    ///   npc.editor / npc.use                       – Gespräche & Beute im Editor schreiben
    /// Alles über dieselben Verben wie bei Requisite/Dekoration/CO-OP – Arbeiter und
    /// Testlauf arbeiten ohne Menschenhand am Fenster.
    /// </summary>
    internal static class NpcBridge
    {
        /// <summary>
        /// Builds one read-only snapshot of the NPC system for the bridge. It changes nothing, so
        /// it can be polled at any time, even when the manager is not running.
        /// </summary>
        [BridgeMethod("npc.list")]
        private static void List(JObject p, EditorBridge.Job job)
        {
            // Only the manager is required. A missing active map or a missing local character just
            // empties or nulls the fields that depend on them.
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            var me = Character.localCharacter;
            var map = RuntimeGenerator.ActiveMap;
            // types falls back to an empty list when there is no map or no npcs section, and
            // spawns falls back to 0. npcs is ordered by Id so repeated snapshots line up.
            // distance is null without a local player, and the cast to double lets the ternary mix
            // with double?. waves is null while the phase is None, and its seconds are clamped at
            // zero: WaveEnds 12.0 with Time.time 15.3 gives 0, not -3.3. counters skips null
            // entries and blank ids, and it reads the value with the trimmed id. shown needs the
            // Hud switch, a running manager and the counter's If condition all at once.
            job.Complete(new JObject
            {
                ["running"]  = mgr.Running,
                ["host"]     = mgr.IsHost,
                ["navReady"] = mgr.NavReady,
                ["nav"]      = mgr.NavInfo,
                ["types"]    = new JArray((map?.Npcs?.Types ?? new List<NpcTypeSpec>()).Select(t => new JObject
                {
                    ["id"] = t.Id, ["body"] = t.Body, ["hp"] = t.Hp, ["faction"] = t.Faction,
                    ["brain"] = t.Brain, ["boss"] = t.Boss != null, ["ranged"] = t.Ranged?.Projectile,
                })),
                ["spawns"]  = map?.Npcs?.Spawns.Count ?? 0,
                ["npcs"]    = new JArray(mgr.All.OrderBy(n => n.Id).Select(n =>
                {
                    // A zombie-backed NPC is represented by its zombie Character, so that body's
                    // center is used for both pos and distance. Otherwise the NPC's own transform
                    // is used. The same IsZombie-and-non-null test chooses the zombie state label
                    // below.
                    var zc = n.IsZombie && n.Zombie != null ? n.Zombie.GetComponent<Character>().Center : n.transform.position;
                    // roles is null for zombie NPCs and otherwise copies every role key and value
                    // into a JSON object. target prefers a player name and falls back to "npc#"
                    // plus the target NPC's id.
                    return new JObject
                    {
                        ["id"] = n.Id, ["type"] = n.Type?.Id, ["body"] = n.Type?.Body,
                        ["state"] = n.IsZombie && n.Zombie != null ? "zombie:" + n.Zombie.currentState : n.St.ToString(),
                        ["hp"] = System.Math.Round(n.Hp, 1), ["maxHp"] = n.MaxHp,
                        ["pos"] = V(zc), ["home"] = V(n.Home),
                        ["target"] = n.Target != null ? n.Target.characterName : n.TargetNpc != null ? "npc#" + n.TargetNpc.Id : null,
                        ["owner"]  = n.Owner != null ? n.Owner.characterName : null,
                        ["talkingTo"] = n.TalkTo != null ? n.TalkTo.characterName : null,
                        ["boss"] = n.IsBoss, ["enraged"] = n.Enraged, ["addsDone"] = n.AddsDone,
                        ["distance"] = me != null ? (double)System.Math.Round(Vector3.Distance(me.Center, zc), 1) : (double?)null,
                        ["roles"] = n.IsZombie ? null : new JObject(n.Roles.Select(r => new JProperty(r.Key, r.Value))),
                    };
                })),
                ["waves"] = mgr.Phase != NpcManager.WavePhase.None ? new JObject
                {
                    ["phase"] = mgr.Phase.ToString(), ["wave"] = mgr.Wave, ["total"] = mgr.WaveTotal, ["left"] = mgr.WaveLeft,
                    ["seconds"] = System.Math.Round(Mathf.Max(0f, mgr.WaveEnds - Time.time), 1),
                } : null,
                ["flags"]  = JObject.FromObject(mgr.Flags),
                ["flagSince"] = new JObject(mgr.FlagTimes.Select(kv => new JProperty(kv.Key, System.Math.Round(kv.Value, 2)))),
                ["clock"]  = System.Math.Round(ForgeMotion.Now, 2),
                ["counters"] = new JArray((map?.Counters ?? new List<CounterSpec>()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id)).Select(c => new JObject
                {
                    ["id"] = c.Id, ["name"] = CounterHud.NameOf(c, false),
                    ["value"] = ForgeFlagGate.CounterValue(c.Id.Trim(), NpcManager.FlagOn),
                    ["max"] = c.Max,
                    ["shown"]  = c.Hud && mgr.Running && mgr.Check(c.If),
                    ["message"] = CounterHud.Message(c,
                        ForgeFlagGate.CounterValue(c.Id.Trim(), NpcManager.FlagOn),
                        false),
                })),
                ["warnings"] = new JArray(mgr.Warnings),
            });
        }

        /// <summary>
        /// Sets a flag from outside, for testing. It answers with all flags, the FlagTimes values
        /// and the ForgeMotion clock, each rounded to two decimals, so a caller can compare them.
        /// </summary>
        [BridgeMethod("npc.flag")]
        private static void Flag(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            string name = p.Value<string>("name");
            // A blank or whitespace-only name is rejected before the running check, so that error
            // shows first.
            if (string.IsNullOrWhiteSpace(name))
                throw new System.ArgumentException("name fehlt (Merker, z. B. \"lift_an\").");
            // Flags exist only while NPCs run, so nothing is set when the manager is idle.
            if (!mgr.Running)
                throw new System.InvalidOperationException(
                    "NPCs laufen gerade nicht (Editor aktiv oder Karte ohne npcs) – Merker gibt es nur im Spiel: erst editor.playHere.");
            // A missing "on" means true, so {name:"x"} switches the flag on and only on:false
            // clears it.
            mgr.SetFlagForTest(name, p.Value<bool?>("on") ?? true);
            job.Complete(new JObject { ["flags"] = JObject.FromObject(mgr.Flags),
                ["flagSince"] = new JObject(mgr.FlagTimes.Select(kv => new JProperty(kv.Key, System.Math.Round(kv.Value, 2)))),
                ["clock"] = System.Math.Round(ForgeMotion.Now, 2) });
        }

        /// <summary>
        /// Triggers the built interaction of the prop with the given props[] index. If no built
        /// interaction exists, it picks up a loose item that carries the same index instead.
        /// </summary>
        [BridgeMethod("npc.interact")]
        private static void InteractProp(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            // Reading as int? separates a missing prop from index 0, which is a valid index.
            int? maybeIdx = p.Value<int?>("prop");
            if (!maybeIdx.HasValue) throw new System.ArgumentException("prop fehlt (Index in props[]).");
            int idx = maybeIdx.Value;

            // Schrank/Tisch: die gebaute Interaktion des Props (gleiche Abfolge wie aufs Beben,
            // nur ohne Wartezeit) – Runde 109. Gegenstände, die 'gebaut' geworden sind (gabelstapler,
            // crate), stecken als Item unter derselben props[]-Nummer – auch die bedient der Bridge.
            ForgeInteract hit = null;
            // Scans every ForgeInteract in the scene on each call. The first one whose ForgeTag is
            // a Prop with this index wins. With FindObjectsSortMode.None the order is unspecified,
            // so duplicate indices give an arbitrary match.
            foreach (var fi in Object.FindObjectsByType<ForgeInteract>(FindObjectsSortMode.None))
            {
                var tag = fi.GetComponent<ForgeTag>();
                if (tag != null && tag.kind == ForgeTag.Kind.Prop && tag.index == idx) { hit = fi; break; }
            }
            // This fallback is reached only when no built interaction carries the index.
            if (hit == null)
            {
                foreach (var item in Object.FindObjectsByType<Item>(FindObjectsSortMode.None))
                {
                    var tag = item.GetComponent<ForgeTag>();
                    if (tag == null || tag.kind != ForgeTag.Kind.Prop || tag.index != idx) continue;
                    // A pickup needs an acting character, so the local player must exist here. The
                    // interaction path above does not check for one.
                    var me0 = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
                    item.Interact(me0);
                    // Finishes after the first matching item. Any further items with the same
                    // index stay untouched.
                    job.Complete(new JObject { ["result"] = "pickup", ["item"] = item.name,
                        ["flags"] = JObject.FromObject(mgr.Flags), ["running"] = mgr.Running });
                    return;
                }
                // Thrown when the index matches neither a built interaction nor a loose item,
                // including indices outside props[].
                throw new System.InvalidOperationException(
                    $"props[{idx}] hat keine gebaute Interaktion (props[].interact fehlt oder Objekt nicht gebaut) und ist kein liegender Gegenstand.");
            }
            // Die Bridge nutzt denselben Pfad wie der Daumendruck.
            string r = ForgeInteractUi.Use(hit);
            // The result string from ForgeInteractUi.Use is passed through unchanged, together
            // with the flags as they stand after the interaction.
            job.Complete(new JObject { ["result"] = r, ["flags"] = JObject.FromObject(mgr.Flags), ["running"] = mgr.Running });
        }

        /* ------------------------------------------------------------------ */
        /*  Werkstattpaket (Runde 106): Gegner teilen/holen/entfernen          */
        /* ------------------------------------------------------------------ */

        private static JObject Describe(WorkshopNpcs.Entry e)
        {
            // Converts one package entry into the JSON shape that npc.library and npc.share
            // return. revision is NetRev for downloaded packages and the local data revision
            // otherwise. hasThumb is false when ThumbFile is null, because File.Exists("") is
            // false.
            var o = new JObject
            {
                ["id"] = e.Id, ["title"] = e.Title, ["author"] = e.Author, ["category"] = e.Category,
                ["mine"] = e.Mine, ["downloaded"] = e.Downloaded, ["revision"] = e.Downloaded ? e.NetRev : e.Data.Revision,
                ["dir"] = e.Dir, ["sourceMap"] = e.Data.SourceMap, ["sourceType"] = e.Data.SourceType,
                ["types"] = new JArray(e.Data.Types.Select(t => new JObject
                {
                    ["id"] = t.Id, ["name"] = t.Name, ["body"] = t.Body, ["hp"] = t.Hp, ["brain"] = t.Brain, ["boss"] = t.Boss != null,
                })),
                ["hasThumb"] = File.Exists(e.ThumbFile ?? ""),
                ["missingOrigins"] = new JArray(e.MissingOrigins),
            };
            // online is null when ContentPublisher has no state for this "npc" directory.
            // Otherwise it adds the published id, revision and visibility, plus the changed flag
            // from the out parameter.
            var st = ContentPublisher.State("npc", e.Dir, out bool changed);
            o["online"] = st == null ? null : new JObject { ["id"] = st.Id, ["rev"] = st.Rev, ["visibility"] = st.Visibility, ["changed"] = changed };
            return o;
        }

        /// <summary>
        /// Lists local NPC packages. Invalidating first makes packages added or removed on disk
        /// since the last call show up.
        /// </summary>
        [BridgeMethod("npc.library")]
        private static void Library(JObject p, EditorBridge.Job job)
        {
            WorkshopNpcs.Invalidate();
            // open is optional and defaults to false. Without an id it opens the library view,
            // with an id that package. If the panel is missing, the null-conditional skips the
            // opening but the listing is still returned.
            if (p.Value<bool?>("open") ?? false)
            {
                string id = p.Value<string>("id");
                if (string.IsNullOrEmpty(id)) WorkshopPanel.Instance?.OpenNpcLibrary();
                else WorkshopPanel.Instance?.OpenNpc(id);
            }
            job.Complete(new JObject
            {
                ["root"] = WorkshopNpcs.Root,
                ["packages"] = new JArray(WorkshopNpcs.Items.Select(Describe)),
            });
        }

        /// <summary>
        /// Packages one NPC type from the loaded map. The type id is matched case-insensitively
        /// against the map's types.
        /// </summary>
        [BridgeMethod("npc.share")]
        private static void Share(JObject p, EditorBridge.Job job)
        {
            var map = RuntimeGenerator.ActiveMap ?? throw new System.InvalidOperationException("Keine Karte geladen.");
            string type = p.Value<string>("type")
                          ?? throw new System.InvalidOperationException("type fehlt (Typ-id aus npc.list types).");
            // If the map has no npcs section, the ?. chain yields null and ends in the same "type
            // not in map" error as an unknown id.
            var spec = map.Npcs?.Types.FirstOrDefault(t => string.Equals(t.Id, type, System.StringComparison.OrdinalIgnoreCase))
                       ?? throw new System.InvalidOperationException($"Typ '{type}' gibt es in der Karte nicht.");
            // Share reports failure by returning null. Its message becomes the failure text, and
            // on success it is returned as note.
            var entry = WorkshopNpcs.Share(map, RuntimeGenerator.ActiveMapDir, spec, out string msg);
            if (entry == null) { job.Fail($"Teilen: {msg}"); return; }
            if (p.Value<bool?>("open") ?? false) WorkshopPanel.Instance?.OpenNpc(entry.Id);
            job.Complete(new JObject
            {
                ["package"] = Describe(entry), ["note"] = msg,
                ["hint"] = "Veröffentlichen: online.publish {kind:'npc', id}. Vorschaubild rendert die Workshop-Detailseite (open:true).",
            });
        }

        /// <summary>
        /// Adds a local package's NPC types to the map being edited. It fails when the package has
        /// not been downloaded yet.
        /// </summary>
        [BridgeMethod("npc.use")]
        private static void Use(JObject p, EditorBridge.Job job)
        {
            string id = p.Value<string>("id")
                        ?? throw new System.InvalidOperationException("id fehlt (Paket-id aus npc.library).");
            // Invalidating before Find picks up packages downloaded since the cache was last
            // filled.
            WorkshopNpcs.Invalidate();
            var e = WorkshopNpcs.Find(id)
                    ?? throw new System.InvalidOperationException($"Gegner-Paket '{id}' liegt nicht lokal (erst online.download {{kind:'npc', id}}).");
            if (!EditorUi.UseNpcFromWorkshop(e, out string msg)) { job.Fail(msg); return; }
            // Closes the workshop panel after a successful use. The response then lists every type
            // id the active map now holds.
            if (WorkshopPanel.IsOpen) WorkshopPanel.Instance.Close();
            var map = RuntimeGenerator.ActiveMap;
            job.Complete(new JObject { ["used"] = e.Id, ["types"] = new JArray(map.Npcs.Types.Select(t => t.Id)),
                ["hint"] = "Der Haupttyp ist zum Setzen gewählt; Spawnpunkte per peak_map_merge props npc:<typ> oder Klick. map.save nicht vergessen." });
        }

        /// <summary>
        /// Opens the NPC editor through the workshop panel. id and asset may each be null, and they
        /// are passed through as given.
        /// </summary>
        [BridgeMethod("npc.editor")]
        private static void EditorOpen(JObject p, EditorBridge.Job job)
        {
            var w = WorkshopPanel.Instance ?? throw new System.InvalidOperationException("Workshop-Fenster fehlt.");
            w.NpcEditorForBridge(p.Value<string>("id"), p.Value<string>("asset"));
            job.Complete(new JObject
            {
                ["open"] = true,
                ["hint"] = "Schritte: Figur, Art, Werte, Animationen, Beute, Gespräch, Angaben, Speichern – view.screenshot screen:true zum Ansehen.",
            });
        }

        /// <summary>
        /// Removes a local package. The response names the trash directory, as returned by
        /// WorkshopNpcs.TrashDir.
        /// </summary>
        [BridgeMethod("npc.unshare")]
        private static void Unshare(JObject p, EditorBridge.Job job)
        {
            string id = p.Value<string>("id") ?? throw new System.InvalidOperationException("id fehlt.");
            WorkshopNpcs.Invalidate();
            var e = WorkshopNpcs.Find(id) ?? throw new System.InvalidOperationException($"Gegner-Paket '{id}' nicht gefunden.");
            // A refused removal ends the job with WorkshopNpcs' message instead of throwing.
            if (!WorkshopNpcs.Remove(e, out string msg)) { job.Fail(msg); return; }
            job.Complete(new JObject { ["removed"] = id, ["trash"] = WorkshopNpcs.TrashDir });
        }

        /* ------------------------------------------------------------------ */
        /*  Gespräch im Spiel lesen/bedienen (Runde 109)                       */
        /* ------------------------------------------------------------------ */

        [BridgeMethod("npc.talk")]
        private static void Talk(JObject p, EditorBridge.Job job)
        {
            // Manager, dialog window and local player are all required up front. Parameters are
            // handled in this order: close, then choose, then open. An open happens when an id is
            // given or no dialog is showing. If none of these apply, the open dialog is only
            // described.
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            var ui = NpcDialogUi.Instance ?? throw new System.InvalidOperationException("Kein Dialogfenster.");
            var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");

            if (p.Value<bool?>("close") ?? false) ui.CloseNow();
            else if (p["choose"] != null)
            {
                // choose is a numbered answer. A false result covers both an unknown number and no
                // open dialog.
                if (!ui.ChooseNumber(p.Value<int>("choose")))
                    throw new System.ArgumentException("Keine solche Antwort (oder kein Gespräch offen).");
            }
            else if (p["id"] != null || !NpcDialogUi.IsOpen)
            {
                // Figur per id, sonst die nächste Figur mit Gespräch. Bedingungen gelten wie im
                // Spiel – lässt sich nichts öffnen, meldet die Bridge einen Fehler.
                int? id = p.Value<int?>("id");
                // Considers only NPCs whose type has a dialog, narrowed to the given id if
                // present, and takes the one nearest the player. The result is the nearest
                // candidate, not the one the player faces.
                var npc = mgr.All.Where(n => n.Type?.Dialog != null && (!id.HasValue || n.Id == id.Value))
                              .OrderBy(n => Vector3.Distance(n.transform.position, me.Center)).FirstOrDefault()
                          ?? throw new System.InvalidOperationException("Keine Figur mit Gespräch.");
                if (!ui.OpenFor(npc))
                    throw new System.InvalidOperationException("Gespräch ließ sich nicht öffnen (Bedingungen?).");
            }
            // Every mode ends by describing the dialog state after the action, with the current
            // flags added.
            var o = ui.Describe();
            o["flags"] = JObject.FromObject(mgr.Flags);
            job.Complete(o);
        }

        /* ------------------------------------------------------------------ */
        /*  Haustier: rufen wie im Spiel; Wellen: starten/abbrechen (Runde 110) */
        /* ------------------------------------------------------------------ */

        [BridgeMethod("npc.pet")]
        private static void Pet(JObject p, EditorBridge.Job job)
        {
            // Picks the nearest pet, or the nearest pet with the given id, and triggers the same
            // interaction the game uses.
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
            int? id = p.Value<int?>("id");
            var npc = mgr.All.Where(n => n.IsPet && (!id.HasValue || n.Id == id.Value))
                          .OrderBy(n => Vector3.Distance(n.transform.position, me.Center)).FirstOrDefault()
                      ?? throw new System.InvalidOperationException("Kein Haustier.");
            mgr.Interact(npc, 2);   // Daumendruck-Weg des Spiels: ruft/schickt
            // follows is read after the interaction, so it shows whether the player owns the pet
            // now.
            job.Complete(new JObject { ["id"] = npc.Id, ["follows"] = npc.OwnedByMe });
        }

        [BridgeMethod("npc.waves")]
        private static void Waves(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            // cmd defaults to "start". WaveCommand's own answer is returned as result, next to the
            // wave state after the command.
            string how = mgr.WaveCommand((p.Value<string>("cmd") ?? "start"));
            job.Complete(new JObject
            {
                ["result"] = how, ["phase"] = mgr.Phase.ToString(), ["wave"] = mgr.Wave,
                ["total"] = mgr.WaveTotal, ["left"] = mgr.WaveLeft,
            });
        }

        /// <summary>
        /// Spawns NPCs of a type next to the player or at an explicit position. Only the host may
        /// do this.
        /// </summary>
        [BridgeMethod("npc.spawn")]
        private static void Spawn(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            if (!mgr.IsHost) throw new System.InvalidOperationException("Nur der Host spawnt NPCs.");
            string type = p.Value<string>("type") ?? throw new System.ArgumentException("type fehlt.");
            var me = Character.localCharacter;

            Vector3 pos;
            // pos must be a three-element array. Without one, the spawn point lies 8 units ahead
            // of the player along the flat look direction, or along world forward when that
            // direction is near zero (sqrMagnitude at most 0.01).
            if (p["pos"] is JArray pa) pos = new Vector3((float)pa[0], (float)pa[1], (float)pa[2]);
            else if (me != null)
            {
                var f = me.data.lookDirection_Flat;
                pos = me.Center + (f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward) * 8f;
            }
            else throw new System.ArgumentException("pos fehlt.");
            // count is clamped to the range 1 to 40, so 0 becomes 1 and 100 becomes 40.
            int count = Mathf.Clamp(p.Value<int?>("count") ?? 1, 1, 40);
            // Without yaw the NPCs face the player. Without a player the yaw is 0.
            float yaw = p.Value<float?>("yaw") ?? (me != null ? Quaternion.LookRotation(me.Center - pos).eulerAngles.y : 0f);
            var ids = new JArray();
            for (int k = 0; k < count; k++)
            {
                // A single NPC lands exactly on pos. Several are spread evenly on a ring of radius
                // 1.2 + 0.25 × count. For example, count 4 gives radius 2.2 at 0°, 90°, 180° and
                // 270°.
                Vector3 at = count > 1 ? Quaternion.Euler(0, 360f * k / count, 0) * Vector3.forward * (1.2f + 0.25f * count) : Vector3.zero;
                var n = mgr.SpawnNow(type, pos + at, yaw);
                // SpawnNow can return null, so spawned may be shorter than count. The manager's
                // warnings are returned to explain why.
                if (n != null) ids.Add(n.Id);
            }
            job.Complete(new JObject { ["spawned"] = ids, ["warnings"] = new JArray(mgr.Warnings) });
        }

        /// <summary>
        /// Damages or kills one NPC by id, or every NPC when no id is given. damage defaults to 25.
        /// </summary>
        [BridgeMethod("npc.damage")]
        private static void Damage(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            int? id = p.Value<int?>("id");
            float dmg = p.Value<float?>("damage") ?? 25f;
            bool kill = p.Value<bool?>("kill") ?? false;
            var me = Character.localCharacter;
            var hit = new JArray();
            // Iterates over a copy, so changes Kill makes to All during the loop do not disturb
            // the enumeration.
            foreach (var n in mgr.All.ToList())
            {
                if (id.HasValue && n.Id != id.Value) continue;
                // kill works only on the host. On a client a kill request falls through to
                // ordinary damage. Zombie bodies take the damage divided by 100 (25 becomes 0.25)
                // with a fixed forward direction. Other NPCs get their hit direction from the
                // player toward the NPC, or forward without a player.
                if (kill && mgr.IsHost) mgr.Kill(n, me);
                else if (n.IsZombie && n.Zombie != null)
                    NpcManager.DamageCharacter(n.Zombie.GetComponent<Character>(), dmg / 100f, Vector3.forward, 0f, me);
                else mgr.Hit(n, dmg, me != null ? (n.transform.position - me.Center) : Vector3.forward, 0f, me);
                // hp and state are read right after the hit, so each entry shows the result of
                // this call.
                hit.Add(new JObject { ["id"] = n.Id, ["hp"] = System.Math.Round(n.Hp, 1), ["state"] = n.St.ToString() });
            }
            job.Complete(new JObject { ["hit"] = hit });
        }

        [BridgeMethod("npc.clear")]
        private static void Clear(JObject p, EditorBridge.Job job)
        {
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            // Only the host may clear. The count is taken before clearing or restarting, so
            // removed reports how many existed beforehand.
            if (!mgr.IsHost) throw new System.InvalidOperationException("Nur der Host.");
            int n = mgr.Count;
            if (p.Value<bool?>("restart") ?? false) mgr.Restart(); else mgr.ClearAll();
            job.Complete(new JObject { ["removed"] = n, ["restart"] = p.Value<bool?>("restart") ?? false });
        }

        [BridgeMethod("npc.face")]
        private static void Face(JObject p, EditorBridge.Job job)
        {
            // Turns the local player's view toward the nearest NPC that is not Dead.
            var mgr = NpcManager.Instance ?? throw new System.InvalidOperationException("Kein NPC-Manager.");
            var me = Character.localCharacter ?? throw new System.InvalidOperationException("Kein Spieler.");
            var npc = mgr.All.Where(x => x.St != ForgeNpc.State.Dead)
                             .OrderBy(x => Vector3.Distance(x.transform.position, me.Center)).FirstOrDefault()
                      ?? throw new System.InvalidOperationException("Kein NPC.");
            // The aim point is the zombie body's center for zombie NPCs. Otherwise it is 55% of
            // the NPC's height above its transform, for example 1.1 units for a height of 2.
            Vector3 at = npc.IsZombie && npc.Zombie != null
                ? npc.Zombie.GetComponent<Character>().Center
                : npc.transform.position + Vector3.up * npc.Height * 0.55f;
            // The look values are computed from the head, but the reported distance is measured
            // from the player's center.
            me.data.lookValues = HelperFunctions.DirectionToLook(at - me.Head);
            job.Complete(new JObject { ["id"] = npc.Id, ["distance"] = System.Math.Round(Vector3.Distance(at, me.Center), 2) });
        }

        /// <summary>
        /// Rounds each axis to two decimals and returns [x, y, z], which keeps the snapshot
        /// positions compact.
        /// </summary>
        private static JArray V(Vector3 v) => new JArray(System.Math.Round(v.x, 2), System.Math.Round(v.y, 2), System.Math.Round(v.z, 2));
    }
}
