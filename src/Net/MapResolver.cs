/*
 * Decides which map folder a build uses, which seed and reroll value go with it, and what the room
 * is told about it. The host (or a solo player) builds its locally chosen map. A client builds
 * only the copy in MapStore whose identity matches the room's pmf.cid. Room properties are read
 * through Room, which overlays this player's own unechoed writes on the server view.
 * PrepareDeparture and PublishDeparture, PublishSelection and ReportHave write the pmf.* keys.
 * Boot subscribes the room, leave and scene events that reset the cached per-room state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Online;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Net
{
    /// Entscheidet, welche Karte gebaut wird – je nachdem, wer spricht:
    ///
    ///   Host (oder Solo):  der gewählte Kartenordner.
    ///   Client:            die Karte aus dem Raum, über die Karten-Identität (pmf.cid,
    ///     MapIdentity/MapStore); fehlt sie hier oder weicht sie ab, gibt es KEINEN Ersatz –
    ///     die Kopie passte sonst nicht zur Welt des Hosts.
    ///
    /// ActsAsHost ist die Rolle dieses Flugs (IsMasterClient, außer im debug.asClient-Test).
    internal static class MapResolver
    {
        // ---- OnMissingMap ----
        // Was ein Spieler macht, dessen Kopie NICHT passt (fehlt / anderer Stand).
        // Eine andere Karte aus der eigenen Bibliothek als Ersatz wird nicht gebaut: sie hätte
        // eine andere Welt.
        internal const string Leave = "leave";
        /// <summary>
        /// The two accepted values of OnMissingMap; MissingMode folds every other configured value
        /// into Leave.
        /// </summary>
        internal const string Vanilla = "vanilla";
        /// <summary>
        /// Bound once in Boot; stays null until then, and MissingMode then falls back to Leave.
        /// </summary>
        internal static ConfigEntry<string> OnMissingMap;

        /// <summary>
        /// Makes the master client resolve, seed and verify like a client. OnSceneLoaded clears it
        /// after the flight in which ResolveForBuild saw it set.
        /// </summary>
        internal static bool DebugAsClient;
        /// <summary>
        /// Supplied from outside; Resolve calls it to learn the cid of a join that is about to
        /// happen, and logs any exception it throws.
        /// </summary>
        internal static Func<string> PendingCid;

        // ---- Ergebnis, wie es zustande kam (Diagnose) ----
        internal static int LastSeed { get; private set; }
        /// <summary>
        /// Set by HostSeed and ResolveSeed, and copied into LastBuild and Departure.SeedFrom.
        /// </summary>
        internal static string LastSeedFrom { get; private set; } = "";

        /// Bedienerdiagnose: die letzte Entscheidung – Quelle, Ordner, Seed.
        internal static BuildDecision LastBuild { get; private set; }

        /// Warum die Karte fehlt oder abweicht – für die Meldung im Spiel.
        internal static MissingMap LastMissing { get; private set; }

        /// Die Raumdaten; nach eigenem Senden mit dem Gesendeten übermalt, bis das Echo da ist.
        internal static RoomSnapshot Room
        {
            // PUN calls are wrapped in try/catch, so any failure there reads as "no room" and
            // yields an empty snapshot.
            get
            {
                Photon.Realtime.Room room = null;
                try { if (PhotonNetwork.InRoom) room = PhotonNetwork.CurrentRoom; }
                catch { room = null; }
                if (room == null) return new RoomSnapshot();
                Hashtable props = room.CustomProperties;
                // The nested if/else: the overlay is dropped when it belongs to another room or
                // the server already reflects it; otherwise the merged view is returned.
                if (_sent != null)
                    if (_sentRoom != room.Name || Echoed(props)) _sent = null;
                    else return RoomSnapshot.From(Merge(props, _sent));
                return RoomSnapshot.From(props);
            }
        }
        /// Echo erkannt, sobald der Roh-Text die EIGENE Fassung trägt.
        private static bool Echoed(Hashtable raw)
        {
            // Either the raw properties already match what was sent, or the server carries a newer
            // pmf.run than the one sent, so a later departure has superseded this write.
            if (PmfProps.Matches(raw, _sent, out _)) return true;
            return _sent.ContainsKey("pmf.run") && PmfProps.Int(raw, "pmf.run", 0) > PmfProps.Int(_sent, "pmf.run", 0);
        }
        /// Was der Server gemeldet hat, mit dem Gesendeten übermalt – null-Werte löschen den Schlüssel.
        private static Hashtable Merge(Hashtable raw, Hashtable over)
        {
            // Builds a fresh table so neither the server's table nor _sent is changed. Example:
            // raw {a:1, b:2} with over {b:null, c:3} gives {a:1, c:3}.
            Hashtable h = new Hashtable();
            if (raw != null) foreach (DictionaryEntry e in raw) h[e.Key] = e.Value;
            foreach (DictionaryEntry e in over)
                if (e.Value == null) h.Remove(e.Key); else h[e.Key] = e.Value;
            return h;
        }

        /// Gesendeter Raumstand: PUN meldet nach eigenem Senden nichts zurück.
        private static Hashtable _sent;
        /// Der Raum, zu dem _sent gehört.
        private static string _sentRoom;
        /// <summary>
        /// Cid of the pending join chosen by the last Resolve; read by ResolveForBuild for
        /// LastBuild.Cid and by Verify as the expected cid for MapSource.Pending.
        /// </summary>
        private static string _pendingCid;

        /// <summary>
        /// How long the raw pmf.cid must stay unchanged in the same room before RoomKnowsCid treats
        /// it as known.
        /// </summary>
        private const float HaveGraceSeconds = 5f;
        /// <summary>
        /// _rawCid, _rawCidRoom and _rawCidSince are kept by NoteRawCid and read from the server
        /// properties only, without the _sent overlay.
        /// </summary>
        private static string _rawCid;
        private static string _rawCidRoom;
        private static float _rawCidSince;
        /// <summary>
        /// The last pmf.have value and the room it was sent in; ReportHave skips sending when both
        /// are unchanged.
        /// </summary>
        private static string _haveSent;
        private static string _haveRoom;
        private static bool _booted;
        /// <summary>
        /// True from a build done under debug.asClient until the next qualifying scene load in
        /// OnSceneLoaded.
        /// </summary>
        private static bool _asClientFlight;

        /// <summary>
        /// Cids for which StoreDir has already forced a MapStore reindex; cleared when pmf.cid
        /// changes or the room is left, so each cid is reindexed at most once per room map.
        /// </summary>
        private static readonly HashSet<string> Reindexed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cids this player produced or verified itself. ReportHave then claims them without a
        /// MapStore lookup and skips the package refresh check.
        /// </summary>
        private static readonly HashSet<string> OwnCids = new HashSet<string>(StringComparer.Ordinal);

        /// Dieser Spieler baut als Host (Solo oder Master-Client, außer debug.asClient).
        internal static bool ActsAsHost
        {
            // && binds tighter than ||: outside a room this is always true; inside, only the
            // master without DebugAsClient. Any PUN exception counts as host.
            get { try { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient && !DebugAsClient; } catch { return true; } }
        }
        /// Im Raum als Client, und der Raum nennt eine Karte. Nur dann
        /// nutzt dieser Client den Raumstand des Hosts.
        internal static bool UseRoom { get { return !ActsAsHost && Room.HasMap; } }
        /// Im Raum: der Spiellauf läuft – der Seed kommt aus pmf.seed (Clients würfeln nie
        /// selbst).
        internal static bool SeedFromRoom
        {
            get
            {
                // Example: Run 2 in phase Loading gives true; Run 2 in any other phase, or Run 0,
                // gives false, and the seed is then chosen locally.
                if (!InRoom) return false;
                RoomSnapshot r = Room;
                return r.Run > 0 && (r.Phase == SessionPhase.Loading || r.Phase == SessionPhase.Running);
            }
        }
        private static bool InRoom
        {
            get { try { return PhotonNetwork.InRoom; } catch { return false; } }
        }
        internal static string ResolveDir(out MapSource source, out string problem)
        {
            // Same decision as ResolveForBuild, but the note is discarded and no LastBuild is
            // recorded.
            return Resolve(out source, out problem, out _, out _);
        }
        /// Was gebaut wird: Ordner + Herkunft; die Entscheidung wird in LastBuild abgelegt.
        internal static string ResolveForBuild(out MapSource source, out string problem)
        {
            // Notes about room or pending sources go to NetDiag; notes about the local map go to
            // the plugin log with a [Forge] prefix.
            string dir = Resolve(out source, out problem, out string note, out bool warn);
            if (!string.IsNullOrEmpty(note))
                if (source == MapSource.Room || source == MapSource.Pending)
                { if (warn) NetDiag.Warn(note); else NetDiag.Info(note); }
                else { if (warn) Plugin.Log.LogWarning("[Forge] " + note); else Plugin.Log.LogInfo("[Forge] " + note); }
            if (DebugAsClient)
            {       // der Flag gilt bis zum Ende dieses Flugs
                // Once set, OnSceneLoaded uses this to turn DebugAsClient off after the flight.
                _asClientFlight = true;
                NetDiag.Info("debug.asClient ist an: dieser Aufbau liest den Raum wie ein Client (gilt bis zum Ende dieses Flugs).");
            }
            RoomSnapshot room = Room;
            if (source == MapSource.Room)
            {
                // Both checks compare against this code's own value 1 and only warn; a value of 0
                // means the room did not state one and is not compared.
                if (room.Proto > 0 && room.Proto != 1)
                    NetDiag.Warn($"Der Raum spricht Protokoll {room.Proto} ({room.Mod}), diese Mod {1} – die Welt kann abweichen.");
                if (room.Gen > 0 && room.Gen != 1)
                    NetDiag.Warn($"pmf.gen des Hosts ist {room.Gen}, hier {1} – gleiche Karte, aber andere "
                               + "Platzierungslogik: Die Welt kann abweichen. Beide sollten dieselbe Mod-Fassung nutzen.");
            }
            // Records the decision for diagnostics; ResolveSeed later fills in Seed and SeedFrom,
            // and HandleMissing overwrites Problem.
            LastBuild = new BuildDecision
            {
                Source = source,
                Dir = dir,
                Problem = problem,
                Cid = source == MapSource.Pending ? (_pendingCid ?? "") : room.Cid,
                Run = room.Run,
                AsClient = !ActsAsHost,
                At = DateTime.Now
            };
            return dir;
        }

        /// <summary>
        /// Order of cases: client in a PMF room, then a pending join, then the local choice. The
        /// return value is the map path or null; null with a problem means a missing map, null
        /// without one means nothing to build.
        /// </summary>
        private static string Resolve(out MapSource source, out string problem, out string note, out bool warn)
        {
            source = MapSource.None;
            problem = null;
            note = null;
            warn = false;
            // Cleared on each call, so Pending always refers to this resolution only.
            _pendingCid = null;
            RoomSnapshot room = Room;
            bool inRoom = InRoom;
            // Rolle nach dem Raumstand: Master-Client, außer debug.asClient (Spieler 2 auf
            // demselben Gerät – sonst untestbar)
            bool client = inRoom && !ActsAsHost;
            // PMF-Raum: Sitzung, Lauf oder Karte gemeldet
            bool pmfRoom = room.IsPmf || room.Run > 0 || room.HasMap;

            // A client in a PMF room never falls back to its own map; every branch below returns
            // from here.
            if (client && pmfRoom)
            {
                source = MapSource.Room;
                if (room.HasMap)
                {
                    // The map id is passed only as a hint for a reindex; the match itself is by
                    // cid.
                    string dir = StoreDir(room.Cid, room.MapId);
                    if (dir != null) { note = $"Karte aus Raum (cid {Short(room.Cid)}): '{room.MapId}' Rev. {room.Rev} in {dir}"; return dir; }
                    LastMissing = MissingMap.Of(MissingMap.Why.NotHere, room);
                    problem = $"Karte fehlt: Der Host baut '{room.Title}' ({room.MapId}, Rev. {room.Rev}, cid {Short(room.Cid)}), "
                            + $"die liegt hier nicht (MapStore, auch nach neuem Index).";
                    return null;
                }
                // A run without a cid: if a map id is named the copy cannot be checked, so it is
                // treated as missing; with no map id the host flies without a map and so does this
                // client.
                if (room.Run > 0)
                {
                    if (room.MapId.Length > 0)
                    {
                        LastMissing = MissingMap.Of(MissingMap.Why.NoIdentity, room);
                        problem = $"Der Host baut '{room.MapId}' (Rev. {room.Rev}), hat aber keine Karten-Identität (pmf.cid) gesendet – "
                                + $"ob die Karten gleich sind, lässt sich nicht prüfen.";
                        return null;
                    }
                    note = $"Der Host fliegt ohne Karte (Sondiermodus, Lauf {room.Run}) – hier ebenso.";
                    return null;
                }
                // PMF markers are present but neither a map nor a run, so there is nothing to
                // build from.
                LastMissing = MissingMap.Of(MissingMap.Why.NoRoomData, room);
                problem = "Im Raum als Client, aber für diesen Flug kamen vom Host keine Kartendaten "
                        + "(pmf.run fehlt) – Raumeigenschaft nach dem Abflug-RPC angekommen oder ältere Mod beim Host.";
                return null;
            }
            // Metadata-Prefetch: der bevorstehende Beitritt nennt einen cid
            if (!inRoom || client)
            {
                string prejoin = null;
                try { prejoin = PendingCid?.Invoke(); }
                catch (Exception e) { NetDiag.Warn("PendingCid: " + e.Message); }
                if (!string.IsNullOrEmpty(prejoin))
                {
                    source = MapSource.Pending;
                    _pendingCid = prejoin;
                    // No id hint is available here, so a forced reindex covers the whole store.
                    string dir = StoreDir(prejoin, null);
                    if (dir != null) { note = "Karte aus dem bevorstehenden Beitritt (cid " + Short(prejoin) + ") in " + dir; return dir; }
                    LastMissing = new MissingMap { Reason = MissingMap.Why.NotHere, Cid = prejoin };
                    problem = "Karte fehlt: Der Beitritt verlangt cid " + Short(prejoin) + ", die liegt hier nicht.";
                    return null;
                }
            }
            string local = LocalPath(out string localNote, out bool localWarn);
            // A null from LocalPath keeps MapSource.None and passes LocalPath's note and warning
            // on.
            source = local != null ? MapSource.Local : MapSource.None;
            note = localNote;
            warn = localWarn;
            // Still returns the local map, but always as a warning, with LocalPath's note
            // appended.
            if (client)          // im Raum, aber der Host spricht nicht-PMF
            {
                note = "Im Raum als Client, aber der Host führt keine PMF-Sitzung (ohne LorviNex "
                     + "oder ältere Fassung) – baue die eigene Karte, Gleichheit mit dem Host "
                     + "ungeprüft." + (localNote != null ? " " + localNote : "");
                warn = true;
            }
            return local;
        }

        /// Die gewählte Karte: Datei, Ordner mit map.json oder der Eintrag in active.txt.
        internal static string LocalPath(out string note, out bool warn)
        {
            note = null;
            warn = false;
            // A configured map file takes precedence over the editor's maps root.
            string root = DataPaths.ConfiguredMapFile ?? EditorSession.MapsRoot();
            if (string.IsNullOrWhiteSpace(root)) return null;
            // A root that is a file is used as the map itself; a path that is neither a file nor a
            // folder yields null with no note.
            if (!Directory.Exists(root))
                return File.Exists(root) ? root : null;
            // A folder holding map.json is itself the map; without map.json or active.txt the
            // folder is returned unchanged.
            if (File.Exists(Path.Combine(root, "map.json"))) return root;
            string activeFile = Path.Combine(root, "active.txt");
            if (!File.Exists(activeFile)) return root;
            string active;
            try { active = File.ReadAllText(activeFile).Trim(); }
            catch (Exception e)
            {
                note = "active.txt nicht lesbar: " + e.Message;
                warn = true;
                return null;
            }
            if (active.Length == 0)
            {
                note = "active.txt ist leer – keine Karte gewählt.";
                return null;
            }
            // Both sides are made absolute and compared without regard to case. Example: root
            // /maps with active ../other resolves to /other, which does not start with /maps/ and
            // is rejected; sub/x resolves to /maps/sub/x and is accepted.
            string full = Path.GetFullPath(Path.Combine(root, active));
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!full.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                note = "active.txt zeigt aus dem Kartenordner heraus ('" + active + "') – ignoriert.";
                warn = true;
                return null;
            }
            note = "Aktive Karte laut active.txt: '" + active + "'";
            return full;
        }

        /// <summary>
        /// A folder is returned as it is; for a file its parent folder is returned; null or empty
        /// gives null.
        /// </summary>
        internal static string DirOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Looks up first, and reindexes only when the cid is missing and has not been reindexed
        /// yet. A path that no longer exists on disk still yields null.
        /// </summary>
        private static string StoreDir(string cid, string idHint)
        {
            string dir = null;
            try { dir = MapStore.DirFor(cid); } catch (Exception e) { NetDiag.Warn("MapStore.DirFor: " + e.Message); }
            if (dir == null && Reindexed.Add(cid))
                try { MapStore.Reindex(string.IsNullOrEmpty(idHint) ? null : idHint); dir = MapStore.DirFor(cid); }
                catch (Exception e) { NetDiag.Warn("MapStore.Reindex: " + e.Message); }
            return dir != null && Directory.Exists(dir) ? dir : null;
        }

        /// Prüft die gebaute Kopie gegen die Karten-Identität des Raums (pmf.cid).
        internal static string Verify(string dir, PeakMap map, MapSource source)
        {
            RoomSnapshot room = Room;
            // The expected cid depends on the source: the pending join, the room, or, for a host
            // building locally in a room that names a map, the published room cid. Every other
            // case is not checked.
            string expect = source switch { MapSource.Pending => _pendingCid,     // Metadata-Prefetch
                                            MapSource.Room => room.Cid,
                                            MapSource.Local when InRoom && ActsAsHost && room.HasMap => room.Cid,
                                            _ => null };
            // Returns null for a match and for every case that cannot be checked; only a mismatch
            // on a Room or Pending build returns a message for the caller.
            if (string.IsNullOrEmpty(expect) || map == null) return null;
            MapIdentity id = null;
            try { id = MapIdentity.Compute(dir, map); }
            catch (Exception e) { NetDiag.Warn($"Karten-Identität für '{dir}' nicht berechnet: {e.Message}"); }
            if (id == null || string.IsNullOrEmpty(id.Cid))
            {
                NetDiag.Warn($"Karten-Identität von '{map.Id}' nicht berechnet – Gleichheit mit der Raumkarte (cid {Short(expect)}) ungeprüft.");
                return null;
            }
            if (id.Cid == expect)
            {
                // A verified cid is remembered so ReportHave can claim it without a store lookup.
                OwnCids.Add(id.Cid);
                NetDiag.Info($"Karte geprüft: '{map.Id}' Rev. {map.Revision} hat die cid des Raums ({Short(expect)}).");
                return null;
            }
            // The host's own map differing from the published cid is only warned about; the host
            // still builds it.
            if (source == MapSource.Local)
            {
                NetDiag.Warn($"Die eigene Karte '{map.Id}' hat jetzt cid {Short(id.Cid)}, im Raum steht {Short(expect)} – Mitspieler bauen die veröffentlichte Fassung. Wurde die Karte seit dem Abflug geändert?");
                return null;
            }
            // Room values are preferred and the map's own fields fill in any that are empty or
            // zero.
            LastMissing = new MissingMap
            {
                Reason = MissingMap.Why.Differs, Cid = expect,
                MapId = room.MapId.Length > 0 ? room.MapId : map.Id,
                Title = room.Title.Length > 0 ? room.Title : map.Title,
                Rev   = room.Rev > 0 ? room.Rev : map.Revision
            };
            return "Die Kopie in '" + dir + "' ('" + map.Id + "' Rev. " + map.Revision + ", cid " + Short(id.Cid) + ") "
                 + "weicht von der Karte des Hosts ab (cid " + Short(expect) + ") – anderer Inhalt.";
        }

        /// <summary>
        /// Records an Unreadable reason from the current room and returns the problem text. Null
        /// problems become an empty list, so the text then ends after the colon.
        /// </summary>
        internal static string Unreadable(string path, IEnumerable<string> problems)
        {
            RoomSnapshot room = Room;
            LastMissing = MissingMap.Of(MissingMap.Why.Unreadable, room);
            return "Die Karte des Hosts liegt in '" + path + "', lässt sich aber nicht lesen: "
                 + string.Join("; ", problems ?? Array.Empty<string>());
        }

        internal static int ResolveSeed(PeakMap map)
        {
            // During a room run every player takes pmf.seed, the host included, so all of them
            // build with the same value.
            if (SeedFromRoom)
            {
                RoomSnapshot room = Room;
                LastSeed = room.Seed;
                LastSeedFrom = $"Raum, Lauf {room.Run}";
                if (LastBuild != null)
                {
                    LastBuild.Seed = LastSeed;
                    LastBuild.SeedFrom = LastSeedFrom;
                }
                return room.Seed;
            }
            // A client outside a running session never rolls: HostSeed passes roll only when
            // ActsAsHost, so it falls back to the map or config seed.
            if (InRoom && !ActsAsHost)
                NetDiag.Warn("Kein pmf.seed für diesen Lauf im Raum – nehme den Seed der Karte (Clients würfeln nie selbst).");
            int seed = HostSeed(map);
            if (LastBuild != null)
            {
                LastBuild.Seed = seed;
                LastBuild.SeedFrom = LastSeedFrom;
            }
            return seed;
        }

        internal static int HostSeed(PeakMap map)
        {
            // Rolls only when the RandomSeed config is on and this player acts as host.
            return HostSeed(map, Plugin.RandomSeed.Value && ActsAsHost);
        }

        /// <summary>
        /// Priority: a random roll, then the map's base seed, then the configured seed. Each branch
        /// sets LastSeedFrom and LastSeed.
        /// </summary>
        private static int HostSeed(PeakMap map, bool roll)
        {
            int seed;
            if (roll)
            {
                // The upper bound of Random.Range for ints is exclusive, so the result lies in 0
                // to int.MaxValue - 1.
                seed = UnityEngine.Random.Range(0, int.MaxValue);
                LastSeedFrom = "gewürfelt";
            }
            else if (map != null && map.Base != null)
            {
                seed = map.Base.Seed;
                LastSeedFrom = "Karte";
            }
            else
            {
                seed = Plugin.Seed.Value;
                LastSeedFrom = "Konfiguration";
            }
            LastSeed = seed;
            return seed;
        }

        /// <summary>
        /// Counts non-null scatter specs with Rerolls set; a null map or null list counts 0.
        /// </summary>
        internal static int RerollCount(PeakMap map)
        {
            int count = 0;
            if (map?.Scatters != null)
                foreach (ScatterSpec s in map.Scatters)
                    if (s != null && s.Rerolls) count++;
            return count;
        }

        private static int RollReroll(PeakMap map)
        {
            // Returns 0 ("no reroll") when the map has nothing to reroll or the launch mode is
            // "edit".
            if (RerollCount(map) == 0 && ForgeVariants.Count(map) == 0) return 0;
            if (LaunchPlan.Mode == "edit") return 0;
            // Next(1, int.MaxValue) never returns 0, so 0 stays free to mean "no reroll".
            return new System.Random(Guid.NewGuid().GetHashCode()).Next(1, int.MaxValue);
        }

        internal static int? ResolveReroll(PeakMap map)
        {
            // Faces are rerolling scatters plus variant counts; with none, no reroll value applies
            // at all.
            int faces = RerollCount(map) + ForgeVariants.Count(map);
            if (faces == 0) return null;
            if (SeedFromRoom)
            {
                RoomSnapshot room = Room;
                // A non-zero pmf.rseed from the room wins for everyone; zero means the host sent
                // none.
                if (room.Reroll != 0) return room.Reroll;
                if (!ActsAsHost)
                    NetDiag.Warn($"Kein pmf.rseed für Lauf {room.Run}, die Karte hat {faces} Würfel-Fläche(n) – sie streuen mit fester Saat "
                               + "(älterer Host?). Weicht der Host ab, meldet das der Welt-Abgleich.");
                return null;
            }
            // A client outside a running session never rolls a reroll value of its own.
            if (InRoom && !ActsAsHost) return null;
            int roll = RollReroll(map);
            if (roll == 0) return null;
            return roll;
        }

        private static string MissingMode
        {
            // Trimmed and lower-cased, so " Vanilla " selects Vanilla; anything else, null
            // included, gives Leave.
            get { return (OnMissingMap?.Value ?? Leave).Trim().ToLowerInvariant() == Vanilla ? Vanilla : Leave; }
        }

        internal static void HandleMissing(string problem)
        {
            // Without a recorded reason the notice shows NotHere.
            MissingMap missing = LastMissing ?? new MissingMap { Reason = MissingMap.Why.NotHere };
            Plugin.Log.LogError("[Forge/Net] " + problem);
            if (LastBuild != null) LastBuild.Problem = problem;
            bool leave = MissingMode == Leave;
            NetDiag.Warn(leave
                ? "OnMissingMap=leave: Aufbau übersprungen, der Raum wird verlassen – zurück ins Hauptmenü."
                : "OnMissingMap=vanilla: Aufbau übersprungen – hier läuft die unveränderte Insel, getrennt von der Welt des Hosts.");
            // The notice receives the chosen mode; this method itself neither leaves the room nor
            // loads a scene.
            ResolverNotice.Show(missing, leave);
        }

        internal static void LeaveRoomNow(string why = null)
        {
            // viaGame decides below whether the game's own leave flow is trusted to return to the
            // title, or the Title scene is loaded directly.
            bool viaGame = InRoom;
            NetDiag.Warn(why ?? "Karte fehlt – verlasse den Raum (OnMissingMap=leave), zurück ins Hauptmenü.");
            try
            {
                // A pending scene-switch status is cleared first; failure here is only traced, and
                // leaving goes on.
                if (GameHandler.TryGetStatus<SceneSwitchingStatus>(out _))
                    GameHandler.ClearStatus<SceneSwitchingStatus>();
            }
            catch (Exception e) { Plugin.Trace("[Forge/Net] SceneSwitchingStatus: " + e.Message); }
            try
            {
                // On any exception here, PUN is disconnected directly and the Title scene is
                // loaded by hand.
                GameHandler.GetService<ConnectionService>().StateMachine.SwitchState<DisconnectingState>(false);
                NetworkConnector.LeaveRoom();
            }
            catch (Exception e)
            {
                NetDiag.Warn("Raum verlassen über den Spielweg ging nicht: " + e.Message);
                try { PhotonNetwork.Disconnect(); } catch { }
                viaGame = false;
            }
            // Runs on both paths, so a loading screen waiting for the character does not hold the
            // player.
            EndLoadingEarly();
            if (!viaGame)
            {
                try { SceneManager.LoadScene("Title"); }
                catch (Exception e) { NetDiag.Warn("Titel laden: " + e.Message); }
            }
        }

        private static void EndLoadingEarly()
        {
            try
            {
                // Acts only while a loading screen is running; it stops that screen's coroutines
                // and marks it finished.
                if (!LoadingScreenHandler.loading) return;
                LoadingScreenHandler handler = RetrievableResourceSingleton<LoadingScreenHandler>.Instance;
                LoadingScreen screen = handler != null ? handler._lastActiveLoadingScreen : null;
                if (screen == null || !screen.runningProcess) return;
                screen.StopAllCoroutines();
                screen.runningProcess = false;
                NetDiag.Info("Ladebildschirm: Warten auf die Spielfigur abgebrochen – der Raum wird verlassen.");
            }
            catch (Exception e)
            {
                NetDiag.Warn("Ladebildschirm beenden: " + e.Message);
            }
            finally
            {
                try
                {
                    // In finally, so the PUN message queue is always running again, even when the
                    // screen could not be stopped.
                    if (!PhotonNetwork.IsMessageQueueRunning) PhotonNetwork.IsMessageQueueRunning = true;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns false when SessionState rejects the write. Otherwise the values are merged into
        /// the _sent overlay, so Room reflects them before the server echoes them.
        /// </summary>
        internal static bool PublishRoom(Hashtable props, string why)
        {
            if (!SessionState.SetRoom(props, null, why)) return false;
            try
            {
                Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
                // Offline rooms are not tracked. An overlay from another room is replaced, not
                // merged.
                if (room != null && !room.IsOffline)
                {
                    if (_sent == null || _sentRoom != room.Name) _sent = new Hashtable();
                    foreach (DictionaryEntry e in props) _sent[e.Key] = e.Value;
                    _sentRoom = room.Name;
                }
            }
            catch (Exception e) { NetDiag.Warn("Gesendete Raumwerte merken: " + e.Message); }
            return true;
        }

        internal static bool PublishSelection(MapIdentity id)
        {
            // Only the real master client publishes a selection; DebugAsClient, a missing cid or a
            // non-master all return false.
            if (id == null || string.IsNullOrEmpty(id.Cid) || DebugAsClient) return false;
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return false;
            }
            catch { return false; }
            OwnCids.Add(id.Cid);
            RoomSnapshot room = Room;
            // Nothing is sent when the room already names this cid.
            if (room.Cid == id.Cid) return false;
            Hashtable props = id.ToRoomProps();
            if (props == null || props.Count == 0) return false;
            props["pmf.gen"] = 1;
            // An existing pmf.grant is cleared by writing an empty string, and the local grant is
            // forgotten on success.
            if (room.Grant.Length > 0) props["pmf.grant"] = "";
            bool ok = PublishRoom(props, $"Kartenwahl '{id.MapId}' Rev. {id.Revision}");
            if (ok)
            {
                ReportHave("Kartenwahl");
                LobbyRegistry.ForgetGrant();
            }
            return ok;
        }

        internal static void PublishVanillaFlight()
        {
            try
            {
                if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            }
            catch { return; }
            // Clears pmf.cid only when the room names one; the master role is checked above.
            if (Room.Cid.Length == 0) return;
            Hashtable props = new Hashtable();
            props.Add("pmf.cid", "");
            PublishRoom(props, "Vanilla-Flug – niemand baut eine Karte");
        }

        /// <summary>
        /// Collects everything a departure needs without publishing it. Load and identity failures
        /// are stored in the result or warned about, and never thrown.
        /// </summary>
        internal static Departure PrepareDeparture()
        {
            Departure d = new Departure();
            RoomSnapshot room = Room;
            d.Path = LocalPath(out _, out _);
            d.Dir = DirOf(d.Path);
            if (d.Path != null)
            {
                try
                {
                    if (MapLoader.TryLoad(d.Path, out PeakMap map, out List<string> problems)) d.Map = map;
                    else d.LoadProblem = string.Join("; ", problems);
                }
                catch (Exception e) { d.LoadProblem = e.Message; }
            }
            if (d.Map != null)
            {
                try { d.Identity = MapIdentity.Compute(d.Dir, d.Map); }
                catch (Exception e) { NetDiag.Warn("Karten-Identität von '" + d.Map.Id + "' beim Abflug nicht berechnet: " + e.Message); }
                if (d.Identity != null && !string.IsNullOrEmpty(d.Identity.Cid)) OwnCids.Add(d.Identity.Cid);
            }
            // Uses the RandomSeed config directly, without the host check in HostSeed(map), since
            // the departure is prepared for the host side.
            d.Seed = HostSeed(d.Map, Plugin.RandomSeed.Value);
            d.SeedFrom = LastSeedFrom;
            d.Reroll = RollReroll(d.Map);
            // Example: room Run 3 gives 4; a negative or 0 Run gives 1.
            d.Run = Math.Max(0, room.Run) + 1;
            string cid = d.Identity?.Cid ?? "";
            // Under debug.asClient with a different room cid, the room's map is kept and its cid
            // is used for the peer check.
            d.KeepRoomMap = DebugAsClient && room.HasMap && room.Cid != cid;
            d.Cid = d.KeepRoomMap ? room.Cid : cid;
            d.RoomKnowsCid = RoomKnowsCid(d.Cid);
            d.Peers = Peers(d.Cid, d.RoomKnowsCid);
            return d;
        }

        internal static bool PublishDeparture(Departure d)
        {
            if (d == null) return false;
            RoomSnapshot room = Room;
            Hashtable props = new Hashtable();
            // Three cases: keep the room map untouched, publish the full identity, or publish bare
            // map fields with an empty cid that clients cannot verify.
            if (d.KeepRoomMap)
            {
                NetDiag.Warn("debug.asClient: Die Raumkarte (cid " + Short(room.Cid) + ") wird beim Abflug nicht überschrieben – der Host baut sie wie ein Client.");
            }
            else if (d.Identity != null && !string.IsNullOrEmpty(d.Identity.Cid))
            {
                Hashtable idProps = d.Identity.ToRoomProps();
                if (idProps != null)
                    foreach (DictionaryEntry e in idProps) props[e.Key] = e.Value;
                // The same cid without a package of its own keeps the room's existing pmf.pkg and
                // pmf.size by not sending them.
                if (room.Cid == d.Identity.Cid && string.IsNullOrEmpty(d.Identity.Pkg) && room.Pkg.Length > 0)
                {
                    props.Remove("pmf.pkg");
                    props.Remove("pmf.size");
                }
                props["pmf.cid"] = d.Identity.Cid;
            }
            else
            {
                props["pmf.map"] = d.Map?.Id ?? "";
                props["pmf.title"] = d.Map?.Title ?? "";
                props["pmf.rev"] = d.Map?.Revision ?? 0;
                props["pmf.cid"] = "";
                props["pmf.pkg"] = "";
                props["pmf.size"] = 0L;
                if (d.Map != null)
                    NetDiag.Warn("Keine Karten-Identität für '" + d.Map.Id + "' – Mitspieler können die Karte nicht prüfen und brechen ab (OnMissingMap).");
            }
            props["pmf.gen"] = 1;
            props["pmf.seed"] = d.Seed;
            // A null value clears a key; Merge in Room removes null keys the same way until the
            // echo arrives.
            props["pmf.rseed"] = d.Reroll != 0 ? (object)d.Reroll : null;
            props["pmf.run"] = d.Run;
            props["pmf.state"] = (byte)1;
            props["pmf.t0"] = null;
            props["pmf.cd"] = null;
            props["pmf.cdp"] = null;
            props["pmf.views"] = null;
            props["pmf.vkeys"] = null;
            Hashtable current = PhotonNetwork.CurrentRoom?.CustomProperties;
            // Per-run keys are cleared so nothing from the previous run carries over. Numbered
            // vkey parts 1 to 15 are removed only if they exist now.
            if (current != null && current.ContainsKey("pmf.vkn")) props["pmf.vkn"] = null;
            for (int i = 1; i < 16 && current != null; i++)
                if (current.ContainsKey(PmfKeys.VKeyPart(i))) props[PmfKeys.VKeyPart(i)] = null;
            props["pmf.sc"] = null;
            props["pmf.scl"] = null;
            props["pmf.win"] = -1;
            props["pmf.why"] = null;
            props["pmf.koth"] = null;
            props["pmf.score"] = null;
            props["pmf.cap"] = null;
            props["pmf.race"] = null;
            props["pmf.objs"] = null;
            props["pmf.rnd"] = null;
            props["pmf.money"] = null;
            props["pmf.tac"] = null;
            props["pmf.disg"] = null;
            props["pmf.mobj"] = null;
            props["pmf.ball"] = null;
            bool ok = PublishRoom(props, $"Abflug, Lauf {d.Run}");
            if (ok)
            {
                // Late mode "closed": from departure on nobody comes in; LoadSync.OnAirport opens the
                // room again.
                if (room.LateMode == LateJoin.Closed) PhotonNetwork.CurrentRoom.IsOpen = false;
                // The reroll text is included only when a reroll value was rolled.
                string reroll = d.Reroll != 0 ? $"Streu-Würfel {d.Reroll} ({RerollCount(d.Map)} Würfel-Fläche(n)), " : "";
                NetDiag.Info($"Abflug veröffentlicht: Karte '{d.Map?.Id ?? "(keine)"}' cid {Short(d.Cid)}, Seed {d.Seed} ({d.SeedFrom}), "
                           + reroll + $"Lauf {d.Run}.");
                ReportHave("Abflug");
            }
            return ok;
        }

        /// Der Raum nennt diesen cid schon mindestens HaveGraceSeconds lang.
        internal static bool RoomKnowsCid(string cid)
        {
            // No cid is never "known", so Peers then marks waiting peers as Checking.
            if (string.IsNullOrEmpty(cid)) return false;
            // Requires the same cid to be seen for at least 5 s of realtime. A peer whose pmf.have
            // lags a fresh selection therefore counts as Checking, not Missing. Joining a room that
            // already carries the cid starts the clock at negative infinity, so it counts as known
            // at once.
            return NoteRawCid() == cid && Time.realtimeSinceStartup - _rawCidSince >= HaveGraceSeconds;
        }

        /// <summary>
        /// Reads pmf.cid from the server properties without the overlay, and keeps the clock used
        /// by RoomKnowsCid.
        /// </summary>
        private static string NoteRawCid()
        {
            string cid = "";
            string roomName = null;
            try
            {
                Photon.Realtime.Room room = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;
                if (room != null)
                {
                    roomName = room.Name;
                    cid = PmfProps.Str(room.CustomProperties, "pmf.cid", "");
                }
            }
            catch
            {
                cid = "";
                roomName = null;
            }
            // A new room, or leaving one (name null), resets the clock to negative infinity, so
            // the cid counts as known at once.
            if (roomName != _rawCidRoom)
            {
                _rawCidRoom = roomName;
                _rawCid = cid;
                _rawCidSince = float.NegativeInfinity;
            }
            else if (cid != _rawCid)
            {
                // A changed cid in the same room restarts the grace period from now.
                _rawCid = cid;
                _rawCidSince = Time.realtimeSinceStartup;
            }
            return cid;
        }

        /// <summary>
        /// Lists active players only. Inactive players are skipped, and an empty list is returned
        /// outside a room.
        /// </summary>
        internal static List<PeerInfo> Peers(string cid, bool roomKnowsCid)
        {
            List<PeerInfo> list = new List<PeerInfo>();
            Photon.Realtime.Player[] players;
            try { players = PhotonNetwork.InRoom ? PhotonNetwork.PlayerList : null; }
            catch { players = null; }
            if (players == null) return list;
            foreach (Photon.Realtime.Player p in players)
            {
                if (p == null || p.IsInactive) continue;
                PeerInfo info = new PeerInfo
                {
                    Player = p,
                    Name = string.IsNullOrEmpty(p.NickName) ? "#" + p.ActorNumber : p.NickName,
                    IsMe = p.IsLocal,
                    IsHost = p.IsMasterClient
                };
                PlayerSnapshot snap = PlayerSnapshot.From(p);
                // Order matters: the host (or self acting as host) is Ready. Then a missing mod, a
                // protocol other than 1, and finally the have check. Example: a peer whose
                // pmf.have differs counts Missing only after the room has shown the cid for 5 s,
                // before that Checking.
                if (info.IsHost || info.IsMe && ActsAsHost) info.State = PeerMap.Ready;
                else if (snap == null || !snap.HasMod) info.State = PeerMap.NoMod;
                else if (snap.Proto != 1) info.State = PeerMap.OtherVersion;
                else if (string.IsNullOrEmpty(cid) || snap.Have == cid) info.State = PeerMap.Ready;
                else info.State = roomKnowsCid ? PeerMap.Missing : PeerMap.Checking;
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Any PUN exception counts as "not master".
        /// </summary>
        private static bool IsMasterSafe()
        {
            try { return PhotonNetwork.IsMasterClient; }
            catch { return false; }
        }

        /// Meldet in pmf.have, ob die Raumkarte hier liegt.
        internal static void ReportHave(string why = null)
        {
            string roomName;
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
                roomName = PhotonNetwork.CurrentRoom.Name;
            }
            catch { return; }
            RoomSnapshot room = Room;
            string have = "";
            // A map is claimed when the cid is one of this player's own, or when MapStore holds it
            // (this may trigger one reindex).
            if (room.HasMap && (OwnCids.Contains(room.Cid) || StoreDir(room.Cid, room.MapId) != null))
                have = room.Cid;
            // Non-master players with a store copy whose package needs a refresh report nothing
            // until the package is fetched again.
            if (have.Length > 0 && !IsMasterSafe() && !OwnCids.Contains(room.Cid) && MapStore.NeedsRefresh(room.Cid, room.Pkg))
            {
                have = "";
                why = (why != null ? why + ", " : "") + "Paket des Hosts (Platzierungs-Aufzeichnung) wird nachgeladen";
            }
            // Avoids repeat writes: sends only when the value or the room changed.
            if (have == _haveSent && roomName == _haveRoom) return;
            Hashtable props = new Hashtable();
            props.Add("pmf.have", have);
            // Cached only after SessionState accepts the write, so a failed send is retried on the
            // next call.
            if (!SessionState.SetMine(props)) return;
            _haveSent = have;
            _haveRoom = roomName;
            string tail = (why != null ? " – " + why : "") + ".";
            if (have.Length > 0)
                NetDiag.Info("pmf.have = " + Short(have) + " ('" + room.MapId + "' liegt hier)" + tail);
            else if (room.HasMap)
                NetDiag.Info("pmf.have = \"\" – die Raumkarte '" + room.MapId + "' (cid " + Short(room.Cid) + ") fehlt hier" + tail);
            else
                NetDiag.Info("pmf.have = \"\" (keine Raumkarte)" + tail);
        }

        [PmfBoot(0)]
        internal static void Boot(BootContext ctx)
        {
            // Guards against a second boot subscribing the handlers twice.
            if (_booted) return;
            _booted = true;
            // Prefers the boot context's config and falls back to the plugin's own; without
            // either, OnMissingMap stays null.
            ConfigFile config = ctx?.Config ?? Plugin.Instance?.Config;
            if (config != null && OnMissingMap == null)
                OnMissingMap = config.Bind("Net", "OnMissingMap", Leave, new ConfigDescription(
                    "Was ein Mitspieler tut, wenn die Karte des Hosts bei ihm fehlt oder abweicht: leave = Meldung, Raum verlassen, zurück ins Hauptmenü; vanilla = nichts bauen und die unveränderte Insel spielen. Eine andere Karte als Ersatz wird nie gebaut – sie gäbe eine andere Welt.",
                    new AcceptableValueList<string>(Leave, Vanilla)));
            SessionState.RoomChanged += OnRoomChanged;
            SessionState.LeftRoom += OnLeftRoom;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnRoomChanged(Hashtable changed)
        {
            // Any changed key that this player also sent marks the overlay as answered, and the
            // overlay is dropped.
            if (_sent != null && changed != null)
                foreach (DictionaryEntry e in _sent)
                    if (changed.ContainsKey(e.Key)) { _sent = null; break; }
            NoteRawCid();
            // A null or empty change set is treated as a full refresh.
            bool everything = changed == null || changed.Count == 0;
            if (everything || changed.ContainsKey("pmf.cid"))
            {
                // A new room cid allows one more forced reindex per cid before pmf.have is
                // reported again.
                Reindexed.Clear();
                ReportHave(everything ? null : "Raumkarte geändert");
            }
        }

        /// <summary>
        /// Resets all per-room caches so that the next room starts fresh; OwnCids is kept.
        /// </summary>
        private static void OnLeftRoom()
        {
            _sent = null;
            _sentRoom = null;
            _haveSent = null;
            _haveRoom = null;
            _rawCid = null;
            _rawCidRoom = null;
            Reindexed.Clear();
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Ignored for the scene named WilIsland and when no debug.asClient build happened; any
            // other scene load ends that flight.
            if (scene.name == "WilIsland" || !_asClientFlight) return;
            _asClientFlight = false;
            if (!DebugAsClient) return;
            DebugAsClient = false;
            NetDiag.Info("debug.asClient aus – es galt bis zum Ende dieses Flugs.");
        }

        /// <summary>
        /// Shortens a cid for messages. Example: a 20-character cid shows its first 12 characters
        /// plus an ellipsis; null or empty shows a dash.
        /// </summary>
        internal static string Short(string cid)
        {
            if (string.IsNullOrEmpty(cid)) return "–";
            return cid.Length <= 12 ? cid : cid.Substring(0, 12) + "…";
        }

        /// <summary>
        /// Result of PrepareDeparture, passed to PublishDeparture. Run, Seed and Reroll are fixed
        /// here, so the values published are the ones shown beforehand.
        /// </summary>
        internal sealed class Departure
        {
            internal string Path;
            internal string Dir;
            internal string LoadProblem;
            internal PeakMap Map;
            internal MapIdentity Identity;
            internal int Seed;
            internal string SeedFrom = "";
            internal int Run;
            internal int Reroll;
            internal bool KeepRoomMap;
            internal string Cid = "";
            internal bool RoomKnowsCid;
            internal List<PeerInfo> Peers = new List<PeerInfo>();

            /// <summary>
            /// Built again on each read. Checking and Ready peers do not block, while Missing,
            /// NoMod and OtherVersion do.
            /// </summary>
            internal List<PeerInfo> Blocking
            {
                get
                {
                    List<PeerInfo> list = new List<PeerInfo>();
                    foreach (PeerInfo p in Peers)
                        if (p.State == PeerMap.Missing || p.State == PeerMap.NoMod || p.State == PeerMap.OtherVersion)
                            list.Add(p);
                    return list;
                }
            }
        }

        /// <summary>
        /// One row per active player, as built by Peers.
        /// </summary>
        internal struct PeerInfo
        {
            internal Photon.Realtime.Player Player;
            internal string Name;
            internal bool IsMe;
            internal bool IsHost;
            internal PeerMap State;
        }
    }
}
