/*
 * Answers bridge requests about the multiplayer session. It reads Photon room and player
 * properties under the pmf.* prefix and compares them with the local network-ID assignment, the
 * local scatter print and the map resolver, then returns JSON with separate problems and notes
 * lists. net.state, net.identity, debug.views and debug.asClient mostly read and classify what
 * they find; debug.asClient also flips the resolver's test switch. net.set writes pmf.* values
 * through SessionState, but only after every key and value has been checked against the RoomTypes
 * or PlayerTypes whitelist. The parse and format helpers at the end are shared by all of these
 * handlers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static LorviNex.Bridge.EditorBridge;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Editor;
using LorviNex.Export;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Online;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using JO = Newtonsoft.Json.Linq.JObject;

namespace LorviNex.Bridge
{
    // =====================================================================
    // Brückenzugang für den Mehrspieler: Raumstand, Spielerstand, Netz-IDs
    // (Fingerabdruck der Block-Vergabe), Weltfingerabdruck (Streuung) und
    // Kartenauflösung, dazu Test-Schalter und Testhilfen.
    // =====================================================================
    internal static class NetBridge
    {
        // --- net.state: Übersicht über Raum, Spieler und Lokalzustand -------
        [BridgeMethod("net.state")]
        private static void NetState(JO p, Job job)
        {
            // Problems are anomalies that need action, and the closing hint treats an empty
            // problems array as "nothing unusual". Notes only explain the situation, so expected
            // states such as "not in a room" go there.
            List<string> problems = new List<string>();   // Auffälligkeiten
            List<string> notes = new List<string>();      // Einordnung (Lokalzustand, Karte, Test-Schalter)

            Room pr = PhotonNetwork.CurrentRoom;
            // Both conditions are required. Outside a room, raw is null, ReadRoom receives null,
            // and every later room-specific check is additionally guarded by inRoom.
            bool inRoom = PhotonNetwork.InRoom && pr != null;
            ExitGames.Client.Photon.Hashtable raw = inRoom ? pr.CustomProperties : null;
            RoomSnapshot room = ReadRoom(raw);            // Raumeigenschaften als Momentaufnahme
            ViewsInfo views = ParseViews(room.Views);     // Netz-ID-Vereinbarung des Raums
            Photon.Realtime.Player master = inRoom ? PhotonNetwork.MasterClient : null;
            // The master's own world echo pmf.w is parsed here. It is null when there is no master
            // or when the text does not split into the five expected fields.
            WorldInfo hostWorld = master != null ? ParseWorld(Str(master.CustomProperties, "pmf.w")) : null;
            // The published room value is preferred and the master's echo is the fallback, and
            // both must belong to the current run. Example: room run 3 with pmf.views
            // "2:4000:250:ab" and a master echo from run 3 gives the echo's fingerprint. If the
            // echo is also from run 2, the result is null, so a stale run is never compared.
            string hostViewFp = views != null && views.Run == room.Run ? views.Fp
                : hostWorld != null && hostWorld.Run == room.Run ? hostWorld.ViewFp : null;
            // A non-empty pmf.sc on the room wins and is reduced to the text after its last colon.
            // Only the master-echo fallback is checked against the current run.
            string hostSc = room.Scatter.Length > 0 ? ScatterPart(room.Scatter)
                : hostWorld != null && hostWorld.Run == room.Run ? hostWorld.Sc : null;

            JO j = new JO
            {
                ["protocol"] = 1,
                ["generation"] = 1,
                ["mod"] = "Peak Workshop 0.5.1",
                ["photon"] = PhotonJson(inRoom, pr, master)
            };

            // --- Session: Anmeldung der Mehrspieler-Schicht und Momentaufnahme ---
            bool booted = SessionState.I != null;
            // When SessionState has no snapshot, an empty RoomSnapshot stands in, so the drift
            // check compares defaults against the live room and reports every key that is set.
            RoomSnapshot snap = SessionState.Room ?? new RoomSnapshot();
            // Drift is only meaningful inside a room. Outside one, the list stays empty and
            // snapshotInSync is reported as null rather than true.
            List<string> drift = inRoom ? SnapshotDrift(snap, room) : new List<string>();
            JArray bootProblems = new JArray();
            JObject bootAreas = new JObject();
            // A null NetBoot.Report is treated as an empty list. Each entry is counted under its
            // area, and only failed entries become problems.
            foreach ((string area, string type, bool ok, string error) in NetBoot.Report ?? Array.Empty<(string, string, bool, string)>())
            {
                string a = string.IsNullOrEmpty(area) ? "?" : area;
                // On the first hit for an area, Value<int?> returns null, which becomes 0 and then
                // 1. Example: three entries in "net" produce areas.net = 3.
                bootAreas[a] = bootAreas.Value<int?>(a).GetValueOrDefault() + 1;
                if (ok)
                {
                    continue;
                }

                bootProblems.Add(new JObject { ["area"] = a, ["type"] = type, ["error"] = error });
                problems.Add($"Anmeldung fehlgeschlagen: {a}/{type}: {error} – dieser Teil der Mehrspieler-Schicht läuft nicht.");
            }
            // snapshotInSync uses an explicit JToken cast so that a bool and null can share the
            // ternary. Null means "not applicable outside a room".
            j["session"] = new JObject
            {
                ["booted"] = booted,
                ["snapshotInSync"] = inRoom ? (JToken)(drift.Count == 0) : null,
                ["snapshotDrift"] = new JArray(drift),
                ["boot"] = new JObject
                {
                    ["entries"] = NetBoot.Report?.Count ?? 0,
                    ["areas"] = bootAreas,
                    ["failed"] = bootProblems
                }
            };

            // Without a booted session nobody publishes pmf.v, pmf.cid or pmf.seed, so this is
            // flagged only while in a room.
            if (inRoom && !booted)
            {
                problems.Add($"SessionState läuft nicht – die Mehrspieler-Schicht ist nicht angemeldet (NetBoot). " +
                             $"Dann setzt niemand pmf.v/pmf.cid/pmf.seed, und jeder Client baut seine eigene active.txt mit seinem eigenen Seed.");
            }
            // Drift is reported only when SessionState is running. An unbooted session is already
            // covered by the previous check and would otherwise show every key as drifted.
            if (inRoom && booted && drift.Count > 0)
            {
                problems.Add($"SessionState.Room weicht von den Raumeigenschaften ab ({string.Join(", ", drift)}) – " +
                             $"die Momentaufnahme ist veraltet (kommt OnRoomPropertiesUpdate an?). Wer SessionState.Room liest, entscheidet mit alten Werten.");
            }

            // --- Raumstand -----------------------------------------------------
            if (inRoom)
            {
                j["room"] = RoomJson(room, raw, views);
                // Without pmf.v the room carries no agreement at all, so the protocol, cid and
                // views checks in the else branch are skipped.
                if (!room.IsPmf)
                {
                    problems.Add($"Raum ohne pmf.v – der Master hat keine (oder eine alte) LorviNex-Mehrspieler-Schicht. " +
                                 $"Karte, Seed und Netz-IDs sind damit NICHT abgestimmt; alles unten ist ungeprüft.");
                }
                else
                {
                    if (room.Proto != 1) problems.Add($"Protokoll des Raums (pmf.v {room.Proto}) ≠ eigenes (1) – verschiedene Mod-Stände.");
                    // Gen 0 means the host never published pmf.gen. Only a published value that
                    // differs from 1 counts as a mismatch.
                    if (room.Gen > 0 && room.Gen != 1)
                        problems.Add($"pmf.gen des Hosts ({room.Gen}) ≠ eigene GenerationVersion (1) – gleiche Karte, " +
                                     $"aber anderer Platzierungscode: die Welten weichen ab. Beide dieselbe Mod-Version installieren.");
                    // An empty cid is allowed because it means no custom map. Only a non-empty cid
                    // must be exactly 64 hex characters.
                    if (room.Cid.Length > 0 && !IsHex(room.Cid, 64))
                        problems.Add($"pmf.cid hat kein gültiges Format ('{Short(room.Cid)}', erwartet 64 hex).");
                    // A loading phase in a run with no cid is classified as a vanilla flight, not
                    // as a problem.
                    if (room.Run > 0 && room.Phase == SessionPhase.Loading && room.Cid.Length == 0)
                        notes.Add("Phase „Aufbau“ ohne pmf.cid: Vanilla-Flug (niemand baut eine eigene Karte).");

                    // There are three cases. Non-empty but unparsable text is a problem. Parsed
                    // IDs from an older run while the room is not loading is only a note. Matching
                    // runs produce no message here.
                    if (views == null && room.Views.Length > 0)
                        problems.Add($"pmf.views ist nicht lesbar ('{room.Views}', erwartet \"<run>:<start>:<count>:<fp16>\").");
                    else if (views != null && room.Run > 0 && views.Run != room.Run && room.Phase != SessionPhase.Loading)
                        notes.Add($"pmf.views stammt aus Lauf {views.Run}, der Raum steht auf Lauf {room.Run} – der Host hat nach dem Abflug noch keine IDs veröffentlicht.");
                }
            }
            else
            {
                j["room"] = null;
                notes.Add("Nicht in einem Photon-Raum – Raum- und Spielerwerte gibt es erst nach „Host Game“ bzw. menu.host (echter Raum) oder menu.solo (Offline-Raum).");
            }

            // --- Spieler -------------------------------------------------------
            JArray players = new JArray();
            if (inRoom)
            {
                // Sorting by actor number keeps the player array in a stable order between calls,
                // so two outputs can be compared directly.
                foreach (Photon.Realtime.Player pl in PhotonNetwork.PlayerList.OrderBy(x => x.ActorNumber))
                {
                    // PlayerJson appends its findings to the shared problems list, so per-player
                    // anomalies also show up in the top-level problems.
                    players.Add(PlayerJson(pl, room, hostViewFp, hostSc, problems));
                }
            }
            j["players"] = players;

            // --- Auflösung -----------------------------------------------------
            j["resolver"] = ResolverJson(p.Value<bool?>("resolve") == true, room, inRoom, problems, notes);

            // --- Lokalzustand --------------------------------------------------
            PeakMap cur = RuntimeGenerator.ActiveMap;
            // Local launch and loader state is gathered regardless of room membership, so the
            // block is filled even when offline.
            j["local"] = new JObject
            {
                ["launchMode"] = LaunchPlan.Mode,
                ["forgeSession"] = ForgeSession.Active,
                ["forgeSessionKind"] = ForgeSession.Kind,
                ["flightMode"] = LaunchPlan.FlightMode,
                ["activeMapId"] = LaunchPlan.ActiveMapId,
                ["loadedMap"] = cur?.Id,
                ["loadedRevision"] = cur != null ? (JToken)cur.Revision : null,
                ["loadedDir"] = RuntimeGenerator.ActiveMapDir,
                ["randomSeed"] = Plugin.RandomSeed.Value,
                ["lastBuildSeed"] = MapExporter.LastSeed
            };
            // --- StartCountdown: Stand der synchronisierten Wartephase -------
            StartCountdown.Status cd = StartCountdown.GetStatus();
            // Remaining is only reported while counting, and startAt only when Cd is positive.
            // Negative HostWaitLeft or LockedFor values mean "not active" and become null; other
            // values are rounded to one decimal, for example 2.347 becomes 2.3.
            j["countdown"] = new JObject
            {
                ["state"] = cd.State,
                ["remaining"] = cd.State == "counting" ? (JToken)cd.Remaining : null,
                ["startAt"] = cd.Cd > 0 ? (JToken)cd.Cd : null,
                ["seconds"] = 5f,
                ["participants"] = new JArray(cd.Participants),
                ["participant"] = cd.Participant,
                ["onMap"] = cd.OnMap,
                ["present"] = new JArray(cd.Present),
                ["waitingFor"] = new JArray(cd.WaitingFor),
                ["hostWaitLeft"] = cd.HostWaitLeft >= 0f ? (JToken)Math.Round(cd.HostWaitLeft, 1) : null,
                ["inputLocked"] = cd.Locked,
                ["lockedFor"] = cd.LockedFor >= 0f ? (JToken)Math.Round(cd.LockedFor, 1) : null,
                ["lastLockChange"] = cd.LastReason,
            };

            // The wording depends on the role: the host, or anyone outside a room, rolls the seed
            // itself, while a client in a room takes it from pmf.seed.
            if (Plugin.RandomSeed.Value)
            {
                notes.Add(SessionState.IsHost || !inRoom
                    ? "RandomSeed ist an: der Host würfelt beim Abflug einmal, pmf.seed zeigt den Wert; Clients übernehmen ihn."
                    : "RandomSeed ist an, gilt aber nur beim Host – als Client zählt pmf.seed.");
            }

            // --- Eigene Netz-IDs & Welt ---------------------------------------
            string myViewFp = NetViews.Count > 0 ? Hex(NetViews.Fingerprint) : null;
            // The fingerprint is only formatted once IDs have been assigned. sameAsHost stays null
            // unless both sides have a fingerprint, so "no data" is never shown as "different".
            j["views"] = new JObject
            {
                ["start"] = NetViews.Start,
                ["count"] = NetViews.Count,
                ["fp"] = myViewFp,
                ["unmatched"] = NetViews.Unmatched,
                ["sameAsHost"] = myViewFp != null && hostViewFp != null ? (JToken)SameHex(myViewFp, hostViewFp) : null
            };
            // SafeScatterTotal turns any exception into null, so a broken scatter print cannot
            // abort net.state.
            string myWorld = SafeScatterTotal();
            j["world"] = new JObject
            {
                ["scatterTotal"] = string.IsNullOrEmpty(myWorld) ? null : (JToken)myWorld,
                ["hostScatter"] = hostSc,
                ["sameAsHost"] = !string.IsNullOrEmpty(myWorld) && !string.IsNullOrEmpty(hostSc) ? (JToken)SameHex(myWorld, hostSc) : null
            };
            // An empty own scatter total is expected before a build and without verbose logging,
            // so it is a note rather than a problem.
            if (string.IsNullOrEmpty(myWorld))
            {
                notes.Add("Kein eigener Streu-Gesamtwert – er entsteht erst nach einem Aufbau mit eigenen Streuflächen und bisher nur mit [General] Verbose=true "
                    + "(Vorgabe: an in der Forge-Fassung, aus in der Spieler-Mod; Log-Zeile „Streu-Prüfwert gesamt“).");
            }
            // The switch is reported while active because it changes how the next build picks its
            // map and seed.
            if (MapResolver.DebugAsClient)
            {
                notes.Add("debug.asClient ist AN: dieser Rechner baut beim nächsten Flug Karte und Seed aus dem Raum wie ein Client (gilt nur bis zum nächsten Flug).");
            }

            j["problems"] = new JArray(problems);
            j["notes"] = new JArray(notes);
            // Per-player comparisons are only meaningful after the same run has been built, which
            // is why the players' built flag gates them.
            j["hint"] = "problems leer = nichts Auffälliges. Vergleiche je Spieler: players[].sameViewsAsHost / sameScatterAsHost (erst nach dem Aufbau desselben Laufs, " +
                        "pmf.w beginnt mit pmf.run). Details der Netz-IDs: debug.views; Identität einer Karte: net.identity.";
            // The job completes once at the end; none of the steps above complete or fail the job
            // early.
            job.Complete(j);
        }

        // --- net.state: die einzelnen Blöcke ----------------------------------

        private static JO PhotonJson(bool inRoom, Room photonRoom, Photon.Realtime.Player master)
        {
            // These defaults stay in place if RoomGuard throws, so the lobby-guard fields report
            // "not present" instead of failing the request.
            Photon.Realtime.Player originalHost = null;
            bool originalPresent = false;
            try
            {
                originalPresent = RoomGuard.OriginalHostPresent(out originalHost);
            }
            catch
            {
                // Die Abfrage darf net.state nicht abbrechen; originalHost bleibt dann leer.
            }
            // MaxPlayers is converted with the invariant culture into a plain int. diagLog names
            // the log file only when the Diagnose switch exists and is on.
            return new JO
            {
                ["state"] = PhotonNetwork.NetworkClientState.ToString(),
                ["inRoom"] = inRoom,
                ["offline"] = PhotonNetwork.OfflineMode,
                ["room"] = inRoom ? photonRoom.Name : null,
                ["region"] = PhotonNetwork.CloudRegion,
                ["isOpen"] = inRoom ? (JToken)photonRoom.IsOpen : null,
                ["players"] = inRoom ? (JToken)photonRoom.PlayerCount : null,
                ["maxPlayers"] = inRoom ? (JToken)Convert.ToInt32(photonRoom.MaxPlayers, CultureInfo.InvariantCulture) : null,
                ["isMaster"] = inRoom && PhotonNetwork.IsMasterClient,
                ["localActor"] = inRoom ? (JToken)PhotonNetwork.LocalPlayer.ActorNumber : null,
                ["masterActor"] = master != null ? (JToken)master.ActorNumber : null,
                // Lobby-Schutz: Schlüssel des ursprünglichen Hosts, dessen Anwesenheit,
                // sein Actor falls da, Schalter und Lock-Stand.
                ["originalHost"] = inRoom ? Str(photonRoom.CustomProperties, "pmf.host") : null,
                ["originalHostPresent"] = inRoom ? (JToken)originalPresent : null,
                ["originalHostActor"] = originalHost != null ? (JToken)originalHost.ActorNumber : null,
                ["lobbyGuard"] = RoomGuard.Enabled?.Value,
                ["lobbyLocked"] = inRoom ? (JToken)RoomGuard.IsLocked : null,
                ["diagLog"] = NetDiag.Diagnose != null && NetDiag.Diagnose.Value ? "BepInEx/LorviNex_net.log" : null
            };
        }

        /// <summary>
        /// The parsed snapshot is returned next to the raw pmf.* keys, so a caller can tell a
        /// parsing issue from a wrong value. rseed is null when Reroll is 0, and t0 is null when it
        /// is not positive.
        /// </summary>
        private static JO RoomJson(RoomSnapshot room, ExitGames.Client.Photon.Hashtable raw, ViewsInfo views)
        {
            // phaseCode casts through byte so the numeric code matches the byte stored in
            // pmf.state.
            JO o = new JO
            {
                ["isPmf"] = room.IsPmf,
                ["proto"] = room.Proto,
                ["mod"] = room.Mod,
                ["gen"] = room.Gen,
                ["map"] = room.MapId,
                ["rev"] = room.Rev,
                ["title"] = room.Title,
                ["cid"] = room.Cid,
                ["hasMap"] = room.HasMap,
                ["pkg"] = room.Pkg,
                ["size"] = room.Size,
                ["seed"] = room.Seed,
                ["rseed"] = room.Reroll != 0 ? (JToken)room.Reroll : null,
                ["run"] = room.Run,
                ["phase"] = room.Phase.ToString(),
                ["phaseCode"] = (int)(byte)room.Phase,
                ["t0"] = room.T0 > 0d ? (JToken)room.T0 : null,
                ["views"] = room.Views.Length == 0 ? null : new JO
                {
                    ["raw"] = room.Views,
                    ["ok"] = views != null,
                    ["run"] = views?.Run,
                    ["start"] = views?.Start,
                    ["count"] = views?.Count,
                    ["fp"] = views?.Fp
                },
                ["sc"] = room.Scatter.Length == 0 ? null : room.Scatter,
                ["vis"] = room.Vis,
                ["name"] = room.Name,
                ["late"] = room.Late,
                ["lateMode"] = room.LateMode,
                ["lateEffective"] = LateJoin.Effective,  // was dieser Client dem Wert entnimmt
                ["spectator"] = LateJoin.LocalIsSpectator,
                ["lid"] = room.Lid,
                ["raw"] = RawPmf(raw)
            };
            return o;
        }

        /// <summary>
        /// Builds one player's entry and appends that player's anomalies to the shared problems
        /// list. The player's pmf.w is compared with the host values chosen in NetState, but only
        /// when both belong to the room's current run.
        /// </summary>
        private static JO PlayerJson(Photon.Realtime.Player pl, RoomSnapshot room, string hostViewFp, string hostSc, List<string> problems)
        {
            ExitGames.Client.Photon.Hashtable h = pl.CustomProperties;
            // A missing pmf.v becomes 0, and the rest of the method reads 0 as "mod not
            // installed".
            int proto = Int(h, "pmf.v") ?? 0;
            string have = Str(h, "pmf.have");
            // Int returns null for a missing key, so "never reported" stays distinct from a
            // reported 0 in the output.
            int? load = Int(h, "pmf.load");
            int? dl = Int(h, "pmf.dl");
            string wText = Str(h, "pmf.w");
            WorldInfo w = ParseWorld(wText);
            // Vergleich nur gegen einen Host mit demselben Lauf.
            bool built = room.Run > 0 && w != null && w.Run == room.Run;
            // The label combines nickname and actor number because nicknames can repeat.
            string lbl = $"'{pl.NickName}' (Actor {pl.ActorNumber})";

            // The comparison is null unless the player has built this run and a host fingerprint
            // exists. False therefore always means both values are present and differ.
            bool? sameViews = built && hostViewFp != null ? (bool?)SameHex(w.ViewFp, hostViewFp) : null;
            // Scatter is only compared when both strings are non-empty. A player built without a
            // scatter print stays null instead of false.
            bool? sameSc = built && !string.IsNullOrEmpty(hostSc) && !string.IsNullOrEmpty(w.Sc) ? (bool?)SameHex(w.Sc, hostSc) : null;

            // Nur Auffälligkeiten; Einordnungen (noch nicht geladen, eigene Karte aktiv,
            // Zuschauer) gehören nicht in problems.
            if (room.IsPmf)
            {
                // A missing mod is only reported in LorviNex rooms; in a vanilla room it is
                // the normal case.
                if (proto == 0) problems.Add($"Spieler {lbl} ohne LorviNex (kein pmf.v) – sieht die rohe WilIsland, seine Treffer sind nicht geschützt.");
                else if (proto != room.Proto) problems.Add($"Spieler {lbl}: Protokoll {proto} ≠ Raum {room.Proto} – anderer Mod-Stand.");
                // This applies only to players with the mod when the room carries a map. SameHex
                // is false for an empty have, so a player reporting no map at all is flagged as
                // missing it.
                if (proto > 0 && room.HasMap && !SameHex(have, room.Cid)) problems.Add($"Spieler {lbl} hat die Raumkarte nicht (pmf.have = '{Short(have)}', Raum {Short(room.Cid)}) – beim Abflug fehlt sie ihm.");
                // The value -1 in pmf.dl is read as a failed download; other values are only shown
                // in the output.
                if (dl == -1) problems.Add($"Spieler {lbl}: Download der Karte fehlgeschlagen (pmf.dl = −1).");
                // Text that is present but unparsable is a problem, while an absent pmf.w only
                // means "not built yet".
                if (wText.Length > 0 && w == null) problems.Add($"Spieler {lbl}: pmf.w ist nicht lesbar ('{wText}').");
                // sameViews is false only when built is true, so w is non-null here and its fields
                // can be used in the message.
                if (sameViews == false) problems.Add($"Spieler {lbl}: Fingerabdruck der Netz-IDs {w.ViewFp} ≠ Host {hostViewFp} (unmatched {w.Unmatched}) – Koffer, Ranken, " +
                                                     "Wetter reagieren bei ihm nicht oder am falschen Objekt. debug.views auf beiden Rechnern vergleichen.");
                if (sameSc == false) problems.Add($"Spieler {lbl}: Streuung weicht vom Host ab ({w.Sc} ≠ {hostSc}) – andere Welt. Prüfen: gleiche cid (net.identity), gleiche pmf.gen, gleicher Seed; " +
                                                  "je Fläche mit Verbose die Zeilen „Streu-Prüfwert“ beider Logs vergleichen.");
                // Unmatched views are reported separately only when the fingerprint did not
                // already differ, so one cause does not produce two messages.
                if (built && w.Unmatched > 0 && sameViews != false) problems.Add($"Spieler {lbl}: {w.Unmatched} Netz-Views ohne Gegenstück beim Host – diese Objekte sind bei ihm nicht vernetzt.");
            }

            // world has three shapes: null when pmf.w is absent, an object when it parses, and the
            // raw string when it does not.
            return new JO
            {
                ["actor"] = pl.ActorNumber,
                ["name"] = pl.NickName,
                ["userId"] = pl.UserId,
                ["master"] = pl.IsMasterClient,
                ["local"] = pl.IsLocal,
                ["inactive"] = pl.IsInactive,
                ["hasMod"] = proto > 0,
                ["proto"] = proto,
                ["mod"] = Str(h, "pmf.mod"),
                ["have"] = have,
                ["hasRoomMap"] = room.HasMap ? (JToken)SameHex(have, room.Cid) : null,
                ["load"] = load,
                ["download"] = dl,
                ["world"] = wText.Length == 0 ? null : (w != null ? new JO
                {
                    ["raw"] = wText,
                    ["run"] = w.Run,
                    ["viewFp"] = w.ViewFp,
                    ["sc"] = w.Sc,
                    ["unmatched"] = w.Unmatched,
                    ["buildMs"] = w.BuildMs
                } : (JToken)wText),
                ["built"] = built,
                ["sameViewsAsHost"] = sameViews,
                ["sameScatterAsHost"] = sameSc,
                ["raw"] = RawPmf(h)
            };
        }

        /// <summary>
        /// Reports the map resolver's state. With resolve set, it also runs the exact decision of
        /// the next build and traces it into dir, source, problem and seed; any exception from the
        /// resolver is turned into text instead of failing net.state.
        /// </summary>
        private static JO ResolverJson(bool resolve, RoomSnapshot room, bool inRoom, List<string> problems, List<string> notes)
        {
            string pending = null;
            // PendingCid is an optional delegate. A null delegate yields null, and an exception
            // becomes the text "Fehler: …" in the output.
            try { pending = MapResolver.PendingCid?.Invoke(); } catch (Exception e) { pending = "Fehler: " + e.Message; }
            bool? inStore = null;
            string storeDir = null;
            if (room.HasMap)
            {
                // The store lookup runs only when the room carries a map. A lookup failure is
                // recorded as a problem, and inStore stays null.
                try { inStore = MapStore.Has(room.Cid); storeDir = MapStore.DirFor(room.Cid); }
                catch (Exception e) { problems.Add("MapStore: " + e.Message); }
            }

            JO o = new JO
            {
                ["useRoom"] = MapResolver.UseRoom,
                ["debugAsClient"] = MapResolver.DebugAsClient,
                ["onMissingMap"] = MapResolver.OnMissingMap?.Value,
                ["pendingCid"] = pending,
                ["roomCid"] = room.HasMap ? (JToken)room.Cid : null,
                ["storeHasRoomMap"] = inStore,
                ["storeDir"] = storeDir
            };
            // Only non-hosts depend on the store copy, since the host serves its own map. A null
            // inStore, meaning the lookup failed, does not trigger this message.
            if (room.HasMap && inStore == false && !SessionState.IsHost)
            {
                problems.Add($"Die Raumkarte (cid {Short(room.Cid)}) liegt hier nicht (MapStore) – beim Abflug greift [Net] OnMissingMap = {MapResolver.OnMissingMap?.Value ?? "leave"}. " +
                             $"Die Karte in maps/ legen (gleicher Inhalt!) bzw. herunterladen.");
            }
            // Without resolve the method stops here and calls neither ResolveDir nor ResolveSeed.
            if (!resolve)
            {
                o["hint"] = "resolve: true ruft MapResolver.ResolveDir auf – genau die Entscheidung des nächsten Aufbaus (dir, source, problem, seed).";
                return o;
            }

            string dir = null;
            string problem = null;
            MapSource src = MapSource.None;
            // If ResolveDir throws, src keeps MapSource.None and the exception type and message
            // become the problem text.
            try { dir = MapResolver.ResolveDir(out src, out problem); }
            catch (Exception e) { problem = e.GetType().Name + ": " + e.Message; }
            o["dir"] = dir;
            o["source"] = src.ToString();
            o["problem"] = problem;
            if (!string.IsNullOrEmpty(problem)) problems.Add("MapResolver: " + problem);

            // Mit RandomSeed würfelt der Host erst beim Abflug – außerhalb des Aufbaus ResolveSeed nicht aufrufen.
            bool buildingNow = inRoom && room.Run > 0 && room.Phase == SessionPhase.Loading;
            // The seed is resolved when RandomSeed is off, or while the room is actually building.
            // Otherwise calling ResolveSeed could trigger a roll before departure.
            if (!Plugin.RandomSeed.Value || buildingNow)
            {
                PeakMap map = null;
                if (!string.IsNullOrEmpty(dir))
                {
                    // When the resolved folder is the one already loaded, the in-memory map is
                    // reused. A failed load of another folder leaves map null, and ResolveSeed
                    // still runs with null.
                    if (SamePath(dir, RuntimeGenerator.ActiveMapDir))
                    {
                        map = RuntimeGenerator.ActiveMap;            // geladene Karte mitnehmen, nicht neu lesen
                    }
                    else if (!MapLoader.TryLoad(dir, out map, out List<string> why))
                    {
                        notes.Add($"map.json im aufgelösten Ordner nicht lesbar: {string.Join("; ", why)}");
                    }
                }
                // A failing ResolveSeed leaves seed null and becomes a problem rather than
                // aborting the report.
                try { o["seed"] = MapResolver.ResolveSeed(map); }
                catch (Exception e) { o["seed"] = null; problems.Add("ResolveSeed: " + e.Message); }
            }
            else
            {
                o["seed"] = null;
                o["seedNote"] = "RandomSeed ist an und der Raum steht nicht im Aufbau: der Host würfelt erst beim Abflug (pmf.seed).";
            }
            return o;
        }

        /// <summary>Schlüssel, in denen die Momentaufnahme von SessionState vom aktuellen Raumstand abweicht.</summary>
        private static List<string> SnapshotDrift(RoomSnapshot snap, RoomSnapshot raw)
        {
            // Compares the session snapshot field by field with the live room and returns the
            // pmf.* key name of each field that differs. Null strings in the snapshot count as
            // empty, so null and "" are not reported as drift.
            List<string> drift = new List<string>();
            if (snap.Proto != raw.Proto) drift.Add("pmf.v");
            if (snap.Gen != raw.Gen) drift.Add("pmf.gen");
            // The comparison is ordinal and case-sensitive, so an id that differs only in letter
            // case counts as drift.
            if (!string.Equals(snap.MapId ?? "", raw.MapId, StringComparison.Ordinal)) drift.Add("pmf.map");
            if (!string.Equals(snap.Cid ?? "", raw.Cid, StringComparison.Ordinal)) drift.Add("pmf.cid");
            if (snap.Seed != raw.Seed) drift.Add("pmf.seed");
            if (snap.Run != raw.Run) drift.Add("pmf.run");
            // The phase is listed under pmf.state because that is the room key it is read from.
            if (snap.Phase != raw.Phase) drift.Add("pmf.state");
            if (!string.Equals(snap.Views ?? "", raw.Views, StringComparison.Ordinal)) drift.Add("pmf.views");
            if (!string.Equals(snap.Scatter ?? "", raw.Scatter, StringComparison.Ordinal)) drift.Add("pmf.sc");
            return drift;
        }

        // --- net.identity: cid, Pakethülle, Vergleich mit dem Raum -----------

        [BridgeMethod("net.identity")]
        private static void NetIdentity(JO p, Job job)
        {
            // The lookup order in ResolveMapDir decides which folder is hashed. When nothing is
            // found, its explanation text becomes the failure message.
            string dir = ResolveMapDir(p.Value<string>("map"), out string how);
            if (dir == null)
            {
                job.Fail(how);
                return;
            }
            // The map must load before hashing because MapIdentity.Compute and SelfContained both
            // take the parsed map.
            if (!MapLoader.TryLoad(dir, out PeakMap loaded, out List<string> bad))
            {
                job.Fail($"map.json in '{dir}' nicht lesbar: {string.Join("; ", bad)}");
                return;
            }

            List<string> problems = new List<string>();
            List<string> notes = new List<string>();
            // The timing covers only Compute, which may be served from the cid cache. The
            // recompute branch times the uncached hash separately.
            Stopwatch sw = Stopwatch.StartNew();
            MapIdentity mid = MapIdentity.Compute(dir, loaded);
            long ms = sw.ElapsedMilliseconds;
            // A null identity fails the whole request, since every later field depends on it.
            if (mid == null)
            {
                job.Fail($"MapIdentity.Compute('{dir}') lieferte nichts – die Karten-Identität (Mehrspieler M1) ist in diesem Stand noch nicht umgesetzt.");
                return;
            }

            bool selfContained = false;
            List<string> missing = null;
            // An exception leaves selfContained false and is recorded. missing may stay null and
            // is replaced by an empty list below.
            try { selfContained = MapIdentity.SelfContained(dir, loaded, out missing); }
            catch (Exception e) { problems.Add("SelfContained: " + e.Message); }
            missing = missing ?? new List<string>();

            JO o = new JO
            {
                ["dir"] = dir,
                ["found"] = how,
                ["mapId"] = mid.MapId,
                ["folder"] = mid.Folder,
                ["title"] = mid.Title,
                ["revision"] = mid.Revision,
                ["gen"] = mid.Gen,
                ["cid"] = mid.Cid,
                ["pkg"] = mid.Pkg,
                ["size"] = mid.Size,
                ["ms"] = ms,
                ["selfContained"] = selfContained,
                ["missing"] = new JArray(missing)
            };
            // The properties a host would publish for this map are shown through the same ToJson
            // conversion used for live room data.
            try { o["roomProps"] = ToJson(mid.ToRoomProps()); }
            catch (Exception e) { problems.Add("ToRoomProps: " + e.Message); }

            // Example: a 63-character cid or one with a 'g' fails this check, and the store lookup
            // below is then skipped too.
            if (!IsHex(mid.Cid, 64)) problems.Add($"cid hat kein gültiges Format ('{Short(mid.Cid)}', erwartet 64 hex).");
            if (!selfContained)
            {
                // At most eight missing items are listed, followed by an ellipsis. Example: ten
                // missing items print eight names and " …".
                problems.Add(missing.Count > 0
                    ? $"Nicht selbsttragend: {missing.Count} Baustein(e) liegen nicht im Kartenordner ({string.Join(", ", missing.Take(8))}{(missing.Count > 8 ? " …" : "")}). " +
                      $"Wer diese Bibliothek/Abos nicht hat, baut eine andere Welt. " +
                      $"Im Editor speichern (bzw. peak_workshop/peak_items useInMap) kopiert sie hinein."
                    : "Nicht selbsttragend (ohne Liste der fehlenden Bausteine).");
            }

            // recompute: den Hash ohne Zwischenspeicher neu rechnen und mit der gespeicherten cid vergleichen.
            if (p.Value<bool?>("recompute") == true)
            {
                // The same stopwatch is restarted so that msFresh measures only the uncached hash.
                sw.Restart();
                string fresh = null;
                try { fresh = MapIdentity.ContentHash(dir); }
                catch (Exception e) { problems.Add("ContentHash: " + e.Message); }
                long msFresh = sw.ElapsedMilliseconds;
                // The comparison ignores letter case, so the same hash in upper and lower case
                // counts as equal. A failed recompute leaves same false but adds no mismatch
                // problem.
                bool same = fresh != null && string.Equals(fresh, mid.Cid, StringComparison.OrdinalIgnoreCase);
                o["recomputed"] = new JO { ["cid"] = fresh, ["ms"] = msFresh, ["sameAsCache"] = same };
                if (fresh != null && !same) problems.Add("Der zwischengespeicherte cid weicht vom frisch gerechneten Hash ab – BepInEx/PeakWorkshop/cache/cid.json ist veraltet (löschen hilft).");
            }

            // Was der MapStore von diesem Inhalt besitzt (nur bei gültiger cid).
            if (IsHex(mid.Cid, 64))
            {
                try
                {
                    // The store check runs only for a well-formed cid, and any exception becomes a
                    // problem instead of failing the identity report.
                    bool has = MapStore.Has(mid.Cid);
                    o["store"] = new JO { ["has"] = has, ["dir"] = MapStore.DirFor(mid.Cid) };
                    if (!has) problems.Add("MapStore kennt diese cid nicht – als Client würde genau diese Fassung als fehlend gelten (Index veraltet? MapStore.Reindex).");
                }
                catch (Exception e) { problems.Add("MapStore: " + e.Message); }
            }

            // Vergleich gegen den laufenden Raum (nur einordnend: ist genau diese Fassung in diesem Raum?).
            Room pr = PhotonNetwork.CurrentRoom;
            // The room comparison is informational and applies only while in a room. A room
            // without a map yields "room": null.
            if (PhotonNetwork.InRoom && pr != null)
            {
                RoomSnapshot rs = ReadRoom(pr.CustomProperties);
                if (rs.HasMap)
                {
                    // Equality is judged by cid alone. Two folders with the same revision but
                    // different content count as different.
                    bool same = SameHex(rs.Cid, mid.Cid);
                    o["room"] = new JO { ["cid"] = rs.Cid, ["map"] = rs.MapId, ["rev"] = rs.Rev, ["gen"] = rs.Gen, ["same"] = same };
                    if (!same) problems.Add($"Der Raum spielt eine andere Fassung (cid {Short(rs.Cid)}, Rev {rs.Rev}) als dieser Ordner (cid {Short(mid.Cid)}, Rev {mid.Revision}). " +
                                            $"Die Revision allein sagt nichts – nur gleicher Inhalt ergibt gleiche cid.");
                    // Gen 0 on the room means unpublished and is not compared.
                    if (rs.Gen > 0 && rs.Gen != mid.Gen) problems.Add($"pmf.gen des Raums ({rs.Gen}) ≠ GenerationVersion hier ({mid.Gen}) – anderer Platzierungscode.");
                }
                else
                {
                    o["room"] = null;
                }
            }

            // Bekannte Stolpersteine einordnen. cid ist der Inhalt auf der Platte – ungespeicherte Editor-Änderungen zählen nicht.
            if (EditorSession.HasMap && SamePath(EditorSession.MapDir, dir) && EditorSession.Dirty)
            {
                notes.Add("Ungespeicherte Editor-Änderungen zählen nicht: cid gilt für den Stand auf der Platte (erst peak_map_save).");
            }
            // Whether cache/ counts toward the cid is asked of MapIdentity.Counts, and the note
            // explains the consequence either way.
            if (Directory.Exists(Path.Combine(dir, "cache")))
            {
                notes.Add(MapIdentity.Counts("cache/scatter.pmfc")
                    ? "Der Ordner cache/ (Platzierungs-Cache) reist in der .peakmap mit und zählt zur cid – eine neu geschriebene Aufzeichnung ist eine neue Fassung."
                    : "Der Ordner cache/ (Platzierungs-Cache) reist in der .peakmap mit, zählt aber nicht zur cid: Ordner, die sich nur in cache/ unterscheiden, haben dieselbe cid " +
                      "(MapStore, players[].hasRoomMap und room.same halten sie für gleich). Ob Host und Client gleich gestreut haben, zeigt erst nach dem Aufbau pmf.sc bzw. peak_net state (players[].sameScatterAsHost).");
            }

            o["problems"] = new JArray(problems);
            o["notes"] = new JArray(notes);
            // Completion happens only here. The early exits above use job.Fail and return
            // immediately.
            o["hint"] = "cid = SHA-256 über den kanonischen Kartenordner – gleicher Inhalt ergibt auf jedem Rechner dieselbe cid, auch bei Kopien. " +
                        "recompute: true rechnet ohne Zwischenspeicher nach.";
            job.Complete(o);
        }

        /// <summary>map → Kartenordner: leer = geladen/gewählt, sonst Pfad, Ordnername unter maps/ oder map.json-id.</summary>
        private static string ResolveMapDir(string map, out string how)
        {
            // Resolution order with an empty argument: the loaded map folder if it exists, then
            // the active map id under the maps root if its map.json exists. With an argument: a
            // rooted path, then a folder name under the root, then a map.json id. how always
            // receives either the matching rule or the failure text.
            string root = EditorSession.MapsRoot();
            if (string.IsNullOrWhiteSpace(map))
            {
                if (!string.IsNullOrEmpty(RuntimeGenerator.ActiveMapDir) && Directory.Exists(RuntimeGenerator.ActiveMapDir))
                {
                    how = "geladene Karte";
                    return RuntimeGenerator.ActiveMapDir;
                }
                string am = LaunchPlan.ActiveMapId;
                if (!string.IsNullOrEmpty(am) && File.Exists(Path.Combine(root, am, "map.json")))
                {
                    how = "am Terminal gewählt (active.txt)";
                    return Path.Combine(root, am);
                }

                how = "Keine Karte angegeben und keine geladen oder gewählt – map: '<Ordner oder map.json-id>' angeben (peak_map_list).";
                return null;
            }

            map = map.Trim();
            // A rooted path may point at map.json itself or at its folder. Either is accepted if
            // the folder contains a map.json.
            if (Path.IsPathRooted(map))
            {
                string d = File.Exists(map) ? Path.GetDirectoryName(map) : map;
                if (d != null && File.Exists(Path.Combine(d, "map.json")))
                {
                    how = "Pfad";
                    return d;
                }

                how = $"'{map}' ist kein Kartenordner (keine map.json).";
                return null;
            }

            // A folder name is tried before the id scan, so a folder named like another map's id
            // wins.
            string byName = Path.Combine(root, map);
            if (File.Exists(Path.Combine(byName, "map.json")))
            {
                how = "Ordner unter maps/";
                return byName;
            }

            // Candidates are sorted ordinally, so when two folders share an id the first in that
            // order is chosen every time.
            foreach (string dir in Candidates(root))
            {
                if (string.Equals(ReadId(dir), map, StringComparison.OrdinalIgnoreCase))
                {
                    how = "map.json-id";
                    return dir;
                }
            }

            // The failure text names the root that was searched and mentions _net/.
            how = $"Karte '{map}' nicht gefunden – weder Ordner unter {root} noch eine map.json-id dort oder in _net/.";
            return null;
        }

        /// <summary>Alle Karten unter maps/ (ohne Ordner mit _-Präfix) und maps/_net/.</summary>
        private static IEnumerable<string> Candidates(string root)
        {
            // Lists map folders under root, skipping folders whose names start with "_", plus
            // every folder under root/_net. An I/O error stops collecting and keeps whatever was
            // gathered before it.
            List<string> dirs = new List<string>();
            try
            {
                // The underscore filter also hides _net itself, which is why its subfolders are
                // added explicitly below.
                if (Directory.Exists(root)) dirs.AddRange(Directory.GetDirectories(root).Where(d => !Path.GetFileName(d).StartsWith("_", StringComparison.Ordinal)));
                string net = Path.Combine(root, "_net");
                if (Directory.Exists(net)) dirs.AddRange(Directory.GetDirectories(net));
            }
            catch
            {
                // nicht lesbar → einfach keine Kandidaten
            }
            // Ordinal sorting makes the candidate order independent of filesystem enumeration
            // order.
            dirs.Sort(StringComparer.Ordinal);
            return dirs;
        }

        /// <summary>Nur die top-level "id" der map.json – ohne den ganzen (großen) JSON-Baum zu laden.</summary>
        private static string ReadId(string dir)
        {
            // Returns null when map.json is missing, unreadable, or has no top-level "id". Because
            // the reader streams tokens, only the part of the file before "id" is read.
            string file = Path.Combine(dir, "map.json");
            if (!File.Exists(file))
            {
                return null;
            }

            try
            {
                using (StreamReader fs = new StreamReader(file))
                using (JsonTextReader reader = new JsonTextReader(fs))
                {
                    while (reader.Read())
                    {
                        // Only depth 1 holds the top-level property names. Deeper tokens are
                        // ignored.
                        if (reader.Depth != 1)
                        {
                            continue;
                        }
                        // Matching is case-sensitive, so "ID" or "Id" do not count.
                        if (reader.TokenType == JsonToken.PropertyName && string.Equals((string)reader.Value, "id", StringComparison.Ordinal))
                        {
                            return reader.ReadAsString();
                        }
                        // Werte der übrigen top-level Felder überspringen
                        if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                        {
                            // Skipping a nested object or array in one call avoids walking its
                            // contents token by token.
                            reader.Skip();
                        }
                    }
                }
            }
            catch
            {
                // unlesbar → kein Kandidat
            }
            return null;
        }

        // --- debug.views: Netz-IDs der eigenen Vergabe ------------------------

        [BridgeMethod("debug.views")]
        private static void DebugViews(JO p, Job job)
        {
            // n defaults to 20 and is clamped to 0…2000. Example: n = 5000 returns at most 2000
            // entries, and n = -3 returns none.
            int n = Mathf.Clamp(p.Value<int?>("n") ?? 20, 0, 2000);
            string search = p.Value<string>("search");

            List<string> problems = new List<string>();
            List<string> notes = new List<string>();

            Room pr = PhotonNetwork.CurrentRoom;
            bool inRoom = PhotonNetwork.InRoom && pr != null;
            RoomSnapshot room = ReadRoom(inRoom ? pr.CustomProperties : null);
            ViewsInfo vi = ParseViews(room.Views);

            int start = NetViews.Start;
            int count = NetViews.Count;
            int unmatched = NetViews.Unmatched;
            string fp = count > 0 ? Hex(NetViews.Fingerprint) : null;

            // Without search, the first n samples are taken. With search, up to max(count, n)
            // samples are filtered by a case-insensitive path substring and then cut to n, so
            // matches beyond the first n assignments are still found.
            IEnumerable<(ulong key, int id, string path)> sample = string.IsNullOrEmpty(search)
                ? NetViews.Sample(n) ?? Array.Empty<(ulong, int, string)>()
                : (NetViews.Sample(Math.Max(count, n)) ?? Array.Empty<(ulong, int, string)>()).Where(s => s.Item3 != null && s.Item3.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).Take(n);
            // Keys are printed as 16 zero-padded hex digits so they can be compared as text
            // between two machines.
            JArray arr = new JArray(sample.Select(s => (JToken)new JO { ["key"] = Hex(s.key), ["id"] = s.id, ["path"] = s.path }));

            // The fixed numbers describe the layout stated in the notes: room items from 2500, the
            // assigned block by default from 4000 up to 9999, and ten overflow pages from
            // 1000000001 to 1000099999.
            JO o = new JO
            {
                ["run"] = inRoom && room.Run > 0 ? (JToken)room.Run : null,
                ["start"] = start,
                ["count"] = count,
                ["end"] = count > 0 ? (JToken)NetViews.IdOf(start, count - 1) : null,
                ["blockEnd"] = 9999,
                ["overflow"] = new JO
                {
                    ["first"] = 1000000001,
                    ["last"] = 1000099999,
                    ["pages"] = 10,
                    ["views"] = NetViews.InOverflow,
                    ["capacity"] = NetViews.CapacityFrom(start),
                    ["many"] = 6000
                },
                ["top"] = new JArray(NetViews.TopKinds.Select(k => (JToken)new JO { ["name"] = k.Item1, ["count"] = k.Item2 })),
                ["roomItemFloor"] = 2500,  // Raum-Items des Hosts: 2500…start−1
                ["defaultStart"] = 4000,
                ["fp"] = fp,
                ["unmatched"] = unmatched,
                ["sample"] = arr
            };

            if (vi != null)
            {
                // The host's published IDs are judged only when they come from the same run. An
                // older run is shown with sameRun false and no verdict.
                bool sameRun = vi.Run == room.Run;
                o["host"] = new JO
                {
                    ["raw"] = room.Views,
                    ["run"] = vi.Run,
                    ["start"] = vi.Start,
                    ["count"] = vi.Count,
                    ["fp"] = vi.Fp,
                    ["sameRun"] = sameRun,
                    ["same"] = sameRun && count > 0 ? (JToken)(vi.Start == start && vi.Count == count && SameHex(vi.Fp, fp)) : null
                };
                // Start, count and fingerprint must all match. Example: the same count and
                // fingerprint but start 4001 against 4000 is still reported.
                if (sameRun && count > 0 && (vi.Start != start || vi.Count != count || !SameHex(vi.Fp, fp)))
                {
                    problems.Add($"Netz-IDs weichen vom Host ab: hier {start}/{count}/{fp}, Host {vi.Start}/{vi.Count}/{vi.Fp}. NetViews.Reconcile ordnet " +
                                 $"über die Schlüssel neu zu; was übrig bleibt, steht in unmatched. Mit search nach dem betroffenen Objekt auf beiden Rechnern vergleichen.");
                }
            }
            else
            {
                o["host"] = room.Views.Length > 0 ? (JToken)new JO { ["raw"] = room.Views, ["ok"] = false } : null;
            }

            // A count of 0 means nothing has been assigned yet, so fp and end are null and only a
            // note is added.
            if (count == 0)
            {
                notes.Add("Noch keine Vergabe: kein Aufbau in dieser Szene, oder NetViews.AssignAll ist (noch) nicht eingehängt.");
            }
            // CapacityFrom gives the space from start to 9999 plus the overflow pages. Views
            // beyond it receive no ID.
            if (count > NetViews.CapacityFrom(start))
                problems.Add($"Block und Überlauf zu klein: {count} Views, Platz für {NetViews.CapacityFrom(start)} (Block ab {start} bis 9999 + " +
                             $"10 Überlauf-Bereiche) – der Rest bleibt ohne ID.");
            if (NetViews.InOverflow > 0)
                notes.Add($"{NetViews.InOverflow} Views im Überlauf ab 1000000001 (Spielernummer 100000+, die es nie gibt; " +
                          $"Controller = Master wie bei Raum-Objekten) – der Block bis 9999 reichte nicht.");
            // A start below 4000 overlaps the host's room-item range that begins at 2500.
            if (count > 0 && start < 4000)
                problems.Add($"Block beginnt bei {start}, unter 4000 – Raum-Items (ab 2500) können kollidieren.");
            if (unmatched > 0)
                problems.Add($"{unmatched} View(s) ohne Gegenstück beim Host – sie bleiben ohne ID (0), diese Objekte sind auf diesem Rechner nicht vernetzt.");

            // The scan walks every PhotonView under the MapHandler, so it runs only on request.
            if (p.Value<bool?>("scan") == true)
            {
                o["scan"] = Scan(start, count, problems);
            }

            o["problems"] = new JArray(problems);
            o["notes"] = new JArray(notes);
            o["hint"] = "Gleiche Welt ⇒ gleicher fp auf allen Rechnern. Vergleich zweier Rechner: dieselbe Abfrage (search = Pfadteil, z. B. 'Luggage') auf beiden, " +
                        "key und id müssen übereinstimmen. scan: true zählt alle PhotonViews unter dem MapHandler nach Bereichen.";
            job.Complete(o);
        }

        private static JToken Scan(int start, int count, List<string> problems)
        {
            // Sorts every PhotonView under the MapHandler into ID ranges, then counts duplicate
            // IDs and IDs that Photon maps to a different object or to none. Off the island it
            // returns a string instead of an object.
            MapHandler mh = Singleton<MapHandler>.Instance;
            if (mh == null)
            {
                return "Kein MapHandler – nicht auf der Insel.";
            }

            Stopwatch sw = Stopwatch.StartNew();
            // Passing true to GetComponentsInChildren also includes inactive objects, which still
            // hold view IDs.
            PhotonView[] all = mh.GetComponentsInChildren<PhotonView>(true);
            int zero = 0, scene = 0, roomItems = 0, block = 0, blockRest = 0, overflowN = 0, player = 0, notRegistered = 0, overflowNotMaster = 0;
            List<string> zeroPaths = new List<string>();
            Dictionary<int, PhotonView> seen = new Dictionary<int, PhotonView>();
            List<string> dupes = new List<string>();
            int dupeCount = 0;
            // This is the last ID of the own block, capped at 9999. Example: start 4000 and count
            // 300 give 4299; start 4000 and count 8000 give 9999, and the rest of the views are in
            // overflow. With no assignment it is -1.
            int blockHi = count > 0 ? Math.Min(start + count - 1, 9999) : -1;
            foreach (PhotonView v in all)
            {
                if (v == null)
                {
                    continue;
                }

                int id = v.ViewID;
                // ID 0 means unassigned. Such views are counted and up to ten paths are kept, and
                // they skip the duplicate and registration checks.
                if (id == 0)
                {
                    zero++;
                    if (zeroPaths.Count < 10)
                    {
                        zeroPaths.Add(PathUnder(v.transform, mh.transform));
                    }
                    continue;
                }
                // The branch order matters. Overflow IDs are above MAX_VIEW_IDS and would
                // otherwise be counted as player views.
                if (NetViews.IsOverflowId(id))
                {
                    overflowN++;
                    Photon.Realtime.Player owner = v.Owner;
                    // An overflow view without an owner present is expected to be controlled by
                    // the master. Example: a controller of actor 2 while the master is actor 1
                    // counts here.
                    if ((owner == null || owner.IsInactive) && PhotonNetwork.MasterClient != null && v.ControllerActorNr != PhotonNetwork.MasterClient.ActorNumber)
                        overflowNotMaster++;
                }
                else if (id >= PhotonNetwork.MAX_VIEW_IDS)
                {
                    // IDs at or above MAX_VIEW_IDS that are not overflow IDs belong to a player's
                    // own ID range.
                    player++;
                }
                else if (count > 0 && id >= start && id <= blockHi)
                {
                    // Only when an assignment exists: IDs from start to blockHi are the own block,
                    // and IDs above blockHi up to 9999 are counted separately as blockRest.
                    block++;
                }
                else if (count > 0 && id > blockHi && id <= 9999)
                {
                    blockRest++;
                }
                else if (id >= 2500)
                {
                    // Outside the own block, IDs from 2500 upward are counted as room items, and
                    // everything below 2500 as game scene views.
                    roomItems++;
                }
                else
                {
                    scene++;
                }
                // The first view seen with an ID is remembered. Each later view with the same ID
                // adds one to the count, and up to ten pairs are listed with both paths.
                if (seen.TryGetValue(id, out PhotonView other))
                {
                    dupeCount++;
                    if (dupes.Count < 10)
                    {
                        dupes.Add($"{id}: {PathUnder(other.transform, mh.transform)} ↔ {PathUnder(v.transform, mh.transform)}");
                    }
                }
                else
                {
                    seen[id] = v;
                }
                // Photon's registry is asked which view owns the ID. A different or missing view
                // means this object does not receive that ID's traffic.
                if (PhotonNetwork.GetPhotonView(id) != v)
                {
                    notRegistered++;   // Photon ordnet die ID einem anderen Objekt zu oder gar keinem
                }
            }
            // Only these three counts produce problems. The other counts are returned for the
            // caller to judge with the legend.
            if (dupeCount > 0) problems.Add($"{dupeCount} doppelte ViewID(s) unter dem MapHandler – PUN zerstört dann das ältere Objekt lokal (Log „PhotonView ID duplicate found“).");
            if (blockRest > 0) problems.Add($"{blockRest} View(s) im Forge-Block, aber hinter der eigenen Vergabe (> {blockHi}) – IDs aus einer anderen Quelle oder einem alten Lauf.");
            if (overflowNotMaster > 0) problems.Add($"{overflowNotMaster} Überlauf-View(s) ohne anwesenden Besitzer werden nicht vom Master gesteuert – NetViews.OverflowControllers lief nicht (Master-Wechsel/Abgang).");

            return new JO
            {
                ["total"] = all.Length,
                ["zero"] = zero,
                ["scene"] = scene,
                ["roomItems"] = roomItems,
                ["block"] = block,
                ["blockRest"] = blockRest,
                ["overflow"] = overflowN,
                ["overflowNotMaster"] = overflowNotMaster,
                ["player"] = player,
                ["duplicates"] = dupeCount,
                ["notRegistered"] = notRegistered,
                ["zeroPaths"] = new JArray(zeroPaths),
                ["duplicatePaths"] = new JArray(dupes),
                ["ms"] = sw.ElapsedMilliseconds,
                ["legend"] = $"scene < 2500 (Szene des Spiels) · roomItems 2500…Start−1 (Raum-Items des Hosts) · block = eigene Vergabe · " +
                             $"overflow 1000000001…1000099999 (eigene Vergabe, wenn der Block bis 9999 nicht reicht; steuert der Master) · " +
                             $"player ≥ {PhotonNetwork.MAX_VIEW_IDS} sonst (gehören einem Spieler) · notRegistered = ID ≠ 0, aber Photon ordnet sie einem anderen Objekt zu oder gar keinem"
            };
        }

        // --- debug.asClient: in der eigenen Szene als Client rechnen (Test-Schalter) ---

        [BridgeMethod("debug.asClient")]
        private static void DebugAsClient(JO p, Job job)
        {
            // A missing or null "on" leaves the switch unchanged, so the call then only reports
            // the current state.
            JToken on = p["on"];
            if (on != null && on.Type != JTokenType.Null)
            {
                bool want = on.Value<bool>();
                // A warning is logged only on an actual change, so repeating the same value does
                // not add log lines.
                if (MapResolver.DebugAsClient != want)
                {
                    Plugin.Log.LogWarning(want
                        ? "[Forge/Net] debug.asClient AN (Brücke): Dieser Rechner liest Karte (pmf.cid) und Seed (pmf.seed) beim nächsten Aufbau aus dem Raum wie ein Client – gilt nur bis zum nächsten Flug."
                        : "[Forge/Net] debug.asClient aus (Brücke).");
                }
                // The new value is set before the room is read, so the notes below already
                // describe the switched state.
                MapResolver.DebugAsClient = want;
            }

            Room pr = PhotonNetwork.CurrentRoom;
            bool inRoom = PhotonNetwork.InRoom && pr != null;
            RoomSnapshot room = ReadRoom(inRoom ? pr.CustomProperties : null);

            List<string> notes = new List<string>();
            bool? inStore = null;
            if (room.HasMap)
            {
                try { inStore = MapStore.Has(room.Cid); }
                catch (Exception e) { notes.Add("MapStore: " + e.Message); }
            }
            // The notes explain why the switch may have no effect yet: no room, no map in the
            // room, or a map missing from the store.
            if (MapResolver.DebugAsClient && !inRoom)
            {
                notes.Add("Kein Raum: UseRoom bleibt false. Erst menu.host (echter Raum) oder menu.solo (Offline-Raum).");
            }
            else if (MapResolver.DebugAsClient && !room.HasMap)
            {
                notes.Add("Der Raum trägt noch keine Karte (pmf.cid) – die setzt der Host beim Abflug bzw. bei der Kartenwahl. Danach greift UseRoom.");
            }
            if (MapResolver.DebugAsClient && room.HasMap && inStore == false)
            {
                notes.Add($"Die Raumkarte liegt hier nicht (MapStore) – der nächste Aufbau folgt [Net] OnMissingMap = {MapResolver.OnMissingMap?.Value ?? "leave"}.");
            }

            job.Complete(new JO
            {
                ["on"] = MapResolver.DebugAsClient,
                ["useRoom"] = MapResolver.UseRoom,
                ["inRoom"] = inRoom,
                ["isMaster"] = inRoom && PhotonNetwork.IsMasterClient,
                ["roomHasMap"] = room.HasMap,
                ["roomCid"] = room.HasMap ? (JToken)room.Cid : null,
                ["roomSeed"] = room.Run > 0 ? (JToken)room.Seed : null,
                ["storeHasRoomMap"] = inStore,
                ["onMissingMap"] = MapResolver.OnMissingMap?.Value,
                ["notes"] = new JArray(notes),
                ["hint"] = "Gilt nur bis zum nächsten Flug. Danach im Log „Karte aus Raum (cid …)“ suchen und fp/pmf.sc mit einem normalen Flug vergleichen (net.state, debug.views)."
            });
        }

        // --- net.set: Raum- bzw. eigene Eigenschaften setzen (Testhilfe) ------

        [BridgeMethod("net.set")]
        private static void NetSet(JO p, Job job)
        {
            // Values must be JSON objects. Any other shape becomes null here and counts as absent.
            JO room = p["room"] as JO;            // Raumeigenschaften
            JO mine = p["mine"] as JO;            // eigene Spieler-Eigenschaften
            JO expected = p["expected"] as JO;    // bedingtes Setzen der Raumwerte
            if (room == null && mine == null)
            {
                job.Fail("net.set braucht room:{…} und/oder mine:{…} mit pmf.*-Schlüsseln (null löscht einen Schlüssel).");
                return;
            }
            // expected only constrains room writes, so passing it alone is rejected before
            // anything is sent.
            if (expected != null && room == null)
            {
                job.Fail("expected gilt nur zusammen mit room (bedingtes Schreiben der Raumeigenschaften).");
                return;
            }
            // The room check comes after argument validation, so malformed arguments are reported
            // even outside a room.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                job.Fail("Nicht in einem Photon-Raum – erst menu.host oder menu.solo.");
                return;
            }

            Hashtable rh = null, mh = null, eh = null;
            // All three tables are converted before anything is sent. A bad key in mine therefore
            // also prevents the room write.
            try
            {
                if (room != null) rh = ToProps(room, RoomTypes, "room");
                if (mine != null) mh = ToProps(mine, PlayerTypes, "mine");
                if (expected != null) eh = ToProps(expected, RoomTypes, "expected");
            }
            catch (ArgumentException e)
            {
                job.Fail(e.Message);
                return;
            }

            JO res = new JO { ["sessionBooted"] = SessionState.I != null };

            // --- Raumwerte über SessionState.SetRoom (mit expected bedingt) ---
            if (rh != null)
            {
                // Keys are logged sorted so that repeated test writes produce comparable log
                // lines.
                string keys = string.Join(", ", rh.Keys.Select(k => (string)k).OrderBy(k => k, StringComparer.Ordinal));
                Plugin.Log.LogWarning($"[Forge/Net] net.set über die Brücke (nur zum Testen): Raum {keys}{(eh != null ? " (bedingt)" : "")}.");
                // With eh set, the room write is conditional on the expected values. Whether it is
                // refused is reported by the return value, and the why text distinguishes master
                // from non-master.
                bool ok = SessionState.SetRoom(rh, eh, "Brücke net.set (Test)");
                res["room"] = new JO
                {
                    ["accepted"] = ok,
                    ["sent"] = ToJson(rh),
                    ["expected"] = eh != null ? ToJson(eh) : null,
                    ["why"] = ok ? null : (PhotonNetwork.IsMasterClient
                        ? "SessionState.SetRoom hat abgelehnt: Photon lehnt ab, bei expected passte der alte Wert nicht, oder SessionState ist nicht angemeldet."
                        : "Nur der Master schreibt Raumeigenschaften (Konvention über SessionState.SetRoom).")
                };
            }

            // --- eigene Spieler-Werte über SessionState.SetMine ---
            if (mh != null)
            {
                string keys = string.Join(", ", mh.Keys.Select(k => (string)k).OrderBy(k => k, StringComparer.Ordinal));
                Plugin.Log.LogWarning($"[Forge/Net] net.set über die Brücke (nur zum Testen): eigener Spieler {keys}.");
                // Player values go through SessionState.SetMine. According to the hint below, they
                // appear in the local state right away.
                bool ok = SessionState.SetMine(mh);
                res["mine"] = new JO
                {
                    ["accepted"] = ok,
                    ["sent"] = ToJson(mh),
                    ["why"] = ok ? null : "SessionState.SetMine hat abgelehnt (kein Raum, Photon lehnt ab oder SessionState ist nicht angemeldet)."
                };
            }

            // now shows the local pmf.* values right after sending. Room values may still be old
            // until the server echo arrives.
            res["now"] = new JO
            {
                ["room"] = RawPmf(PhotonNetwork.CurrentRoom?.CustomProperties),
                ["mine"] = RawPmf(PhotonNetwork.LocalPlayer?.CustomProperties)
            };
            res["hint"] = "accepted = gesendet. mine: die eigenen pmf.*-Werte stehen sofort im lokalen Stand (SessionState.SetMine übernimmt sie auch online gleich) – now.mine zeigt schon die neuen. " +
                          "room: Raumwerte landen online erst mit dem Echo des Servers (einige 10 ms) im lokalen Stand – now.room zeigt den Stand direkt nach dem Senden (offline schon den neuen), " +
                          "net.state kurz danach den verteilten. Die Ereignisse (PlayerChanged/RoomChanged) kommen in beiden Fällen erst mit dem Echo. " +
                          "Bei expected entscheidet der Server; passt der alte Wert nicht, bleibt der Raum unverändert (Fehlercode im BepInEx/LorviNex_net.log). " +
                          "Der Host überschreibt beim nächsten Abflug pmf.map/cid/seed/run/state. Nach dem Test aufräumen (alter Wert bzw. null).";
            job.Complete(res);
        }

        /// <summary>Plan-Objekt → Photon-Hashtable; Typ aus der Schlüsselliste prüfen (unbekannt/verrutscht ⇒ Fehler).</summary>
        private static Hashtable ToProps(JO input, Dictionary<string, Type> types, string what)
        {
            // Every key is checked before it is converted, in this order: pmf.host is refused,
            // then keys outside pmf.*, then keys not in the type table. The first failure throws
            // an ArgumentException, which NetSet turns into a job failure.
            Hashtable h = new Hashtable();
            foreach (JProperty prop in input.Properties())
            {
                string key = prop.Name;
                // pmf.host is rejected explicitly, and it also does not appear in either type
                // table.
                if (key == "pmf.host")
                {
                    throw new ArgumentException($"{what}: pmf.host gehört dem Lobby-Schutz (RoomGuard) und wird hier nicht gesetzt.");
                }
                if (!key.StartsWith("pmf.", StringComparison.Ordinal))
                {
                    throw new ArgumentException($"{what}: nur pmf.*-Schlüssel – '{key}' gehört nicht der Mod (Spiel- und Fremdschlüssel werden nie angefasst).");
                }
                if (!types.TryGetValue(key, out Type type))
                {
                    throw new ArgumentException($"{what}: unbekannter Schlüssel '{key}'. Erlaubt: {string.Join(", ", types.Keys.OrderBy(k => k, StringComparer.Ordinal))}.");
                }
                // A JSON null becomes a null value in the table; the net.set failure message
                // describes this as deleting the key.
                h[key] = ToPhotonValue(prop.Value, type, key);
            }
            return h;
        }

        private static object ToPhotonValue(JToken t, Type type, string key)
        {
            // Null passes every type, which is what makes deleting a key possible.
            if (t == null || t.Type == JTokenType.Null)
            {
                return null;
            }
            try
            {
                if (type == typeof(string))
                {
                    if (t.Type != JTokenType.String) throw new ArgumentException($"{key} erwartet Text.");
                    return t.Value<string>();
                }
                if (type == typeof(bool))
                {
                    if (t.Type != JTokenType.Boolean) throw new ArgumentException($"{key} erwartet true/false.");
                    return t.Value<bool>();
                }
                if (type == typeof(int))
                {
                    // The checked cast turns out-of-range numbers into OverflowException, which is
                    // rethrown below with the key name. Example: 3000000000 for an int key.
                    return checked((int)WholeNumber(t, key));
                }
                if (type == typeof(long))
                {
                    return WholeNumber(t, key);
                }
                if (type == typeof(double))
                {
                    if (t.Type != JTokenType.Float && t.Type != JTokenType.Integer) throw new ArgumentException($"{key} erwartet eine Zahl.");
                    return t.Value<double>();
                }
                if (type == typeof(byte))
                {
                    // pmf.state also accepts a phase name, matched case-insensitively. Any other
                    // string falls through to the number path and fails there.
                    if (key == "pmf.state" && t.Type == JTokenType.String && Enum.TryParse(t.Value<string>(), true, out SessionPhase ph))
                    {
                        return (byte)ph;                         // Phasenname statt Zahl
                    }
                    return checked((byte)WholeNumber(t, key));
                }
                if (type == typeof(byte[]))
                {
                    if (t is JArray ja)
                    {
                        // Bytes may be given as a number list, each checked against 0…255, or as
                        // text that Bytes parses.
                        return ja.Select(x => checked((byte)WholeNumber(x, key))).ToArray();
                    }
                    if (t.Type == JTokenType.String) return Bytes(t.Value<string>(), key);
                    throw new ArgumentException($"{key} erwartet Bytes als Hex-Text, \"base64:…\" oder Zahlenliste.");
                }
                if (type == typeof(int[]))
                {
                    if (!(t is JArray ja)) throw new ArgumentException($"{key} erwartet eine Liste ganzer Zahlen.");
                    return ja.Select(x => checked((int)WholeNumber(x, key))).ToArray();
                }
                if (type == typeof(float[]))
                {
                    if (!(t is JArray ja)) throw new ArgumentException($"{key} erwartet eine Zahlenliste.");
                    // Float lists are not type-checked per element. A value that cannot be
                    // converted raises FormatException, which is rethrown as a type mismatch.
                    return ja.Select(x => x.Value<float>()).ToArray();
                }
                // Team tables map UserId to a byte from 0 to 7. Example: {"u1": 3} becomes u1 → 3,
                // while 8 or -1 is rejected with the key name.
                if (type == typeof(Hashtable))            // {"<UserId>": 0-7}
                {
                    if (!(t is JO jo)) throw new ArgumentException($"{key} erwartet ein Objekt {{\"<UserId>\": Team 0–7}}.");
                    Hashtable teams = new Hashtable();
                    foreach (JProperty tp in jo.Properties())
                    {
                        long v = WholeNumber(tp.Value, key);
                        // Any key typed as Hashtable goes through this team-range check.
                        if (v < 0 || v > 7) throw new ArgumentException($"{key}: Team {v} für '{tp.Name}' – erlaubt 0–7 (fehlt = nicht zugeteilt).");
                        teams[tp.Name] = (byte)v;
                    }
                    return teams;
                }
            }
            catch (OverflowException)
            {
                // Both conversion exceptions are rethrown as ArgumentException, so NetSet reports
                // them as ordinary argument failures.
                throw new ArgumentException($"{key}: Wert außerhalb des Bereichs von {type.Name}.");
            }
            catch (FormatException)
            {
                throw new ArgumentException($"{key}: Wert passt nicht zum Typ {type.Name}.");
            }
            // Types with no branch above, such as object[], end here, so such keys cannot be set
            // through net.set.
            throw new ArgumentException($"{key}: Typ {type.Name} wird von net.set nicht unterstützt.");
        }

        private static long WholeNumber(JToken t, string key)
        {
            // Accepts JSON integers, and floats within 1e-9 of a whole number. Example: 3.0
            // becomes 3, while 3.5 or a string throws.
            if (t.Type == JTokenType.Integer) return t.Value<long>();
            if (t.Type == JTokenType.Float)
            {
                double d = t.Value<double>();
                if (Math.Abs(d - Math.Round(d)) < 1e-9) return (long)Math.Round(d);
            }
            throw new ArgumentException($"{key} erwartet eine ganze Zahl.");
        }

        private static byte[] Bytes(string text, string key)
        {
            text = text.Trim();
            // The "base64:" prefix is matched case-insensitively and its seven characters are cut
            // before decoding.
            if (text.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            {
                try { return Convert.FromBase64String(text.Substring(7)); }
                catch (FormatException) { throw new ArgumentException($"{key}: base64 nicht lesbar."); }
            }
            // Hex mit gerader Länge und nur Hexziffern.
            if (text.Length % 2 != 0 || !IsHex(text, text.Length)) throw new ArgumentException($"{key}: Hex-Text mit gerader Länge erwartet (oder \"base64:…\").");
            // Two hex digits make one byte. Example: "0aFF" becomes {0x0A, 0xFF}. An odd length
            // such as "abc" is rejected before this point.
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Invariant culture keeps hex parsing independent of the machine's locale.
                bytes[i] = byte.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return bytes;
        }

        // --- Erlaubte Schlüssel für net.set und ihre Photon-Typen -------------

        /// <summary>Raum-Schlüssel → erwarteter Photon-Typ.</summary>
        private static readonly Dictionary<string, Type> RoomTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            ["pmf.v"] = typeof(int),
            ["pmf.mod"] = typeof(string),
            ["pmf.gen"] = typeof(int),
            ["pmf.map"] = typeof(string),
            ["pmf.rev"] = typeof(int),
            ["pmf.title"] = typeof(string),
            ["pmf.cid"] = typeof(string),
            ["pmf.pkg"] = typeof(string),
            ["pmf.size"] = typeof(long),
            ["pmf.seed"] = typeof(int),
            ["pmf.run"] = typeof(int),
            ["pmf.state"] = typeof(byte),
            ["pmf.t0"] = typeof(double),
            ["pmf.views"] = typeof(string),
            ["pmf.vkeys"] = typeof(byte[]),
            ["pmf.vkn"] = typeof(int),
            ["pmf.sc"] = typeof(string),
            ["pmf.scl"] = typeof(byte[]),
            ["pmf.vis"] = typeof(string),
            ["pmf.name"] = typeof(string),
            ["pmf.late"] = typeof(bool),
            ["pmf.latem"] = typeof(string),
            ["pmf.spec"] = typeof(string),
            ["pmf.lid"] = typeof(string),
            ["pmf.tcfg"] = typeof(string),
            ["pmf.teams"] = typeof(Hashtable),
            ["pmf.trev"] = typeof(int),
            ["pmf.koth"] = typeof(float[]),
            ["pmf.score"] = typeof(Hashtable),
            ["pmf.cap"] = typeof(float[]),
            ["pmf.race"] = typeof(Hashtable),
            ["pmf.roles"] = typeof(Hashtable),
            ["pmf.objs"] = typeof(float[]),
            ["pmf.rnd"] = typeof(object[]),
            ["pmf.money"] = typeof(Hashtable),
            ["pmf.tac"] = typeof(float[]),
            ["pmf.disg"] = typeof(Hashtable),
            ["pmf.mobj"] = typeof(float[]),
            ["pmf.ball"] = typeof(float[]),
            ["pmf.win"] = typeof(int),
            ["pmf.why"] = typeof(string),
            ["pmf.cdp"] = typeof(int[]),     // Wartephase-Teilnehmer
            ["pmf.cd"] = typeof(double),     // Wartephase-Startzeit
        };

        /// <summary>Spieler-Schlüssel → erwarteter Photon-Typ.</summary>
        private static readonly Dictionary<string, Type> PlayerTypes = new Dictionary<string, Type>(StringComparer.Ordinal)
        {
            ["pmf.v"] = typeof(int),
            ["pmf.mod"] = typeof(string),
            ["pmf.have"] = typeof(string),
            ["pmf.dl"] = typeof(int),
            ["pmf.load"] = typeof(byte),
            ["pmf.w"] = typeof(string),
            ["pmf.want"] = typeof(int),
            ["pmf.sp"] = typeof(int),
            ["pmf.home"] = typeof(int),
        };

        // --- Photon-Stand lesen ------------------------------------------------

        /// <summary>pmf.views: „run:start:count:fp“.</summary>
        private sealed class ViewsInfo
        {
            /// <summary>
            /// Run ties the published IDs to a departure, and every comparison first checks it
            /// against the room's pmf.run.
            /// </summary>
            internal int Run;
            internal int Start;
            internal int Count;
            internal string Fp = "";
        }

        /// <summary>Welt-Echo pmf.w: „run|fp|sc|unmatched|buildMs“.</summary>
        private sealed class WorldInfo
        {
            /// <summary>
            /// Defaults are 0 and "", so a partly unreadable echo still yields an object with
            /// usable fields.
            /// </summary>
            internal int Run;
            internal string ViewFp = "";
            internal string Sc = "";
            internal int Unmatched;
            internal long BuildMs;
        }

        private static RoomSnapshot ReadRoom(ExitGames.Client.Photon.Hashtable props)
        {
            // Room reads in this class all go through this wrapper, so they share one conversion
            // from properties to snapshot.
            return RoomSnapshot.From(props);
        }

        private static ViewsInfo ParseViews(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // Exactly four colon-separated parts are required, the first three integer. Example:
            // "3:4000:250:ab" gives run 3, start 4000, count 250, fp "ab"; "3:4000:250" returns
            // null. The fingerprint is not validated.
            string[] x = raw.Split(':');
            if (x.Length != 4 || !int.TryParse(x[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ||
                !int.TryParse(x[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int s) ||
                !int.TryParse(x[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
            {
                return null;
            }
            return new ViewsInfo { Run = r, Start = s, Count = c, Fp = x[3] };
        }

        private static WorldInfo ParseWorld(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }
            // The run must parse, but unmatched and buildMs fall back to 0 when they are not
            // numbers. Example: "3|ab|cd|x|y" gives run 3 with unmatched 0 and buildMs 0.
            string[] x = raw.Split('|');
            if (x.Length != 5 || !int.TryParse(x[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
            {
                return null;
            }
            int.TryParse(x[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int unmatched);
            long.TryParse(x[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms);
            return new WorldInfo { Run = r, ViewFp = x[1], Sc = ScatterPart(x[2]), Unmatched = unmatched, BuildMs = ms };
        }

        private static string ScatterPart(string sc)
        {
            if (string.IsNullOrEmpty(sc))
            {
                return sc;
            }
            // Only the text after the last colon is kept, so a prefixed and an unprefixed scatter
            // value compare equal. Example: "a:b:c" becomes "c".
            int at = sc.LastIndexOf(':');
            return at < 0 ? sc : sc.Substring(at + 1);
        }

        /// <summary>Eigener Streu-Gesamtwert; bei einem Fehler null.</summary>
        private static string SafeScatterTotal()
        {
            // Any exception becomes null, which callers read as "no own scatter value".
            try { return WorldPrint.ScatterTotal(); } catch { return null; }
        }

        /// <summary>Text eines Schlüssels; fehlt er, kommt "" zurück.</summary>
        private static string Str(ExitGames.Client.Photon.Hashtable props, string key)
        {
            // The empty-string fallback lets callers use .Length without a null check.
            return PmfProps.Str(props, key, "");
        }

        /// <summary>
        /// Has is checked first, so a missing key gives null, while a present one goes through
        /// PmfProps.Int with fallback 0.
        /// </summary>
        private static int? Int(ExitGames.Client.Photon.Hashtable props, string key)
        {
            // Fehlt der Schlüssel → null.
            return PmfProps.Has(props, key) ? (int?)PmfProps.Int(props, key, 0) : null;
        }

        /// <summary>Alle pmf.*-Schlüssel eines Photon-Stands als JSON.</summary>
        private static JO RawPmf(ExitGames.Client.Photon.Hashtable props)
        {
            JO o = new JO();
            if (props == null)
            {
                return o;
            }
            List<string> keys = new List<string>();
            foreach (object k in props.Keys)
            {
                // Only string keys with the exact pmf. prefix are included. Photon's byte keys and
                // other string keys are left out.
                if (k is string s && s.StartsWith("pmf.", StringComparison.Ordinal))
                {
                    keys.Add(s);
                }
            }
            // Sorting makes two dumps comparable line by line.
            keys.Sort(StringComparer.Ordinal);
            foreach (string k in keys)
            {
                o[k] = ToJson(props[k]);
            }
            return o;
        }

        private static JToken ToJson(object v)
        {
            switch (v)
            {
                // Converts Photon values into JSON. Numeric types are widened, floats are rounded
                // to four places, byte arrays are summarized, dictionaries get sorted keys and
                // arrays are converted element by element.
                case null: return JValue.CreateNull();
                case string s: return s;
                case bool b: return b;
                case byte b: return (int)b;
                case sbyte sb: return (int)sb;
                case short sh: return (int)sh;
                case int i: return i;
                case long l: return l;
                // Rounding hides float noise. Example: 0.123456f prints as 0.1235.
                case float f: return Math.Round((double)f, 4);
                case double d: return d;
                // Byte arrays can be long, so only their length and the first 16 bytes as hex are
                // shown.
                case byte[] bytes: return new JO { ["bytes"] = bytes.Length, ["head"] = HexBytes(bytes, 16) };
                case IDictionary dict:
                    {
                        List<(string key, object val)> items = new List<(string key, object val)>();
                        foreach (DictionaryEntry de in dict)
                        {
                            items.Add((Convert.ToString(de.Key, CultureInfo.InvariantCulture), de.Value));
                        }
                        // Keys are sorted ordinally after conversion to text, so team tables keyed
                        // by UserId print in a stable order.
                        items.Sort((a, b) => string.CompareOrdinal(a.key, b.key));
                        JO obj = new JO();
                        foreach ((string key, object val) in items)
                        {
                            obj[key] = ToJson(val);
                        }
                        return obj;
                    }
                case Array arr:
                    {
                        JArray ja = new JArray();
                        foreach (object x in arr)
                        {
                            ja.Add(ToJson(x));
                        }
                        return ja;
                    }
                // Any other type is shown as its invariant-culture text, so unknown values still
                // appear.
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }

        private static string Hex(ulong value)
        {
            // x16 pads to 16 lowercase digits. Example: 255 becomes "00000000000000ff".
            return value.ToString("x16", CultureInfo.InvariantCulture);
        }

        private static string HexBytes(byte[] bytes, int max)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < bytes.Length && i < max; i++)
            {
                sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            // A longer array gets an ellipsis. Example: 20 bytes with max 16 produce 32 hex
            // characters followed by "…".
            return bytes.Length > max ? sb + "…" : sb.ToString();
        }

        private static bool IsHex(string s, int length)
        {
            if (s == null || s.Length != length)
            {
                return false;
            }
            foreach (char c in s)
            {
                // Both letter cases are accepted, matching the case-insensitive comparisons in
                // SameHex.
                bool hex = c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool SameHex(string a, string b)
        {
            // Two empty values are not "same". This keeps missing data from counting as agreement
            // in every comparison that uses this helper.
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Short(string s)
        {
            // This shortens to 12 characters plus an ellipsis for messages; null becomes "".
            return string.IsNullOrEmpty(s) ? "" : s.Length <= 12 ? s : s.Substring(0, 12) + "…";
        }

        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            try
            {
                // Both paths are made absolute and trailing separators are removed before
                // comparing, case-insensitively. Example: "maps/a/" and a full path to maps/a
                // compare equal. Any path error returns false.
                return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Pfad unter einer Wurzel (ohne die Wurzel selbst) – für Diagnosemeldungen.</summary>
        private static string PathUnder(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            // The root itself is excluded. The guard stops after 40 levels, so a transform outside
            // the root yields its nearest 40 ancestors instead of looping up to the scene root.
            for (int guard = 0; t != null && t != root && guard < 40; t = t.parent, guard++)
            {
                parts.Add(t.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
