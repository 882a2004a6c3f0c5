/*
 * Drives NPCs for the active map across scene loads. The host simulates them and every other
 * machine mirrors the result. Each frame, Update checks whether the current map should have NPCs
 * (Wanted). The host then starts a run (collect spawn points, bake a nav mesh, queue spawns, maybe
 * start waves) and ticks spawning, clean-up, waves and a 10 Hz snapshot. Clients build bodies from
 * EvSpawn, follow EvSnapshot, and remove bodies on EvDespawn or EvClear. All traffic shares one
 * Photon event code with the sub-kind at index 0. Player hits on NPCs go to the host (Hit →
 * ApplyDamage → Kill → Drop and respawn). NPC hits on players go to the owner of the player's
 * character, which applies the status change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.AI;

namespace LorviNex.Npc
{
    /// <summary>
    /// NPCs leben in der Karte. Der Host rechnet sie (Schaden, Beute, Wellen),
    /// alle anderen spiegeln das Ergebnis aus seinem Puls.
    /// Pilz-Zombies sind echte Photon-Objekte, die übrigen Körper werden aus
    /// geladenen Modellen gebaut. Schaden von Gästen geht als Ereignis an den Host.
    /// </summary>
    internal sealed partial class NpcManager : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// One custom Photon event code carries every message of this class. The sub-kind is the
        /// first element of the payload.
        /// </summary>
        internal const byte EventCode = 172;
        /// <summary>
        /// Snapshot and shot use unreliable sends. The other kinds here are sent reliably.
        /// </summary>
        private const byte EvSnapshot = 1, EvSpawn = 2, EvDespawn = 3, EvHit = 4, EvPlayerHit = 5, EvClear = 6, EvWave = 7, EvShot = 11;
        internal const float SendInterval = 0.1f;    // 10 Hz Puls
        /// <summary>
        /// Also used as the base duration of the knockback push in ApplyPlayerHit.
        /// </summary>
        internal const float InterpDelay = 0.12f;    // Empfänger zeigt Vergangenheit
        /// <summary>
        /// Each snapshot carries nine floats per NPC, with this layout. SendSnapshot and the
        /// EvSnapshot handler must agree on it.
        /// </summary>
        private const int Stride = 9;                // id, pos(3), yaw, state, hp, atk, ownerView, enraged
        /// <summary>
        /// Damage arrives as a fraction of a health bar and becomes NPC points by multiplying with
        /// this value. DamagePlayer divides by it the other way.
        /// </summary>
        internal const float PointsPerBar = 100f;

        /// <summary>
        /// Set once by Ensure, and kept across scene loads.
        /// </summary>
        internal static NpcManager Instance { get; private set; }
        /// <summary>
        /// Skips entries whose objects were destroyed.
        /// </summary>
        internal IEnumerable<ForgeNpc> All => _npcs.Values.Where(n => n != null);
        /// <summary>
        /// Raw values with no filtering. They may include destroyed entries.
        /// </summary>
        internal Dictionary<int, ForgeNpc>.ValueCollection AllRaw => _npcs.Values;
        /// <summary>
        /// Counts every entry, including destroyed ones.
        /// </summary>
        internal int Count => _npcs.Count;
        internal bool Running { get; private set; }
        internal bool NavReady { get; private set; }

        /// <summary>
        /// Keyed by the id the host assigns. Host and clients use the same ids, which lets
        /// snapshots and events find their NPC.
        /// </summary>
        private readonly Dictionary<int, ForgeNpc> _npcs = new Dictionary<int, ForgeNpc>();
        internal string NavInfo = "";
        /// <summary>
        /// Each warning text is stored once. The list is cleared only when a new host run starts.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// A shared buffer for MeleeSweep. Any colliders beyond 32 in one sweep are not seen.
        /// </summary>
        private static readonly Collider[] Overlap = new Collider[32];

        /// <summary>
        /// Also true offline and outside any room, so solo play runs the full host logic.
        /// </summary>
        internal bool IsHost => PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom;

        internal static void Ensure()
        {
            // Creates the manager once, together with its HUD, dialog and interaction UI
            // components on the same object.
            if (Instance != null) return;
            var go = new GameObject("LorviNex_Npcs");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<NpcManager>();
            go.AddComponent<NpcHud>();
            go.AddComponent<NpcDialogUi>();
            go.AddComponent<ForgeInteractUi>();
        }

        /// <summary>
        /// Registration is needed for OnEvent and the room callbacks.
        /// </summary>
        private void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        private void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        /// <summary>
        /// The instance id of the map root. When the root changes, the host starts a fresh run.
        /// </summary>
        private int _rootId;
        private static PeakMap Map => RuntimeGenerator.ActiveMap;

        /// <summary>Läuft die Karte, und spielt diese Session wirklich (Teilnehmer/Host)?</summary>
        private bool Wanted(out int rootId)
        {
            // rootId stays 0 whenever the answer is false.
            rootId = 0;
            var map = Map;
            // A map without an NPC section still runs if it uses flags. There must also be a local
            // character and no loading screen.
            if (map == null || map.Npcs == null && !UsesFlags(map)
                || Character.localCharacter == null || LoadingScreenHandler.loading)
                return false;
            // Editor-Strecke: Spielen und Untersuchen laufen im Editor – NPCs, Haustiere und
            // Merker erwachen erst nach dem Zurückspringen.
            if (EditorMode.Active) return false;
            var handler = Zorro.Core.Singleton<MapHandler>.Instance;
            var root = handler != null ? MapBuilder.FindRoot(handler) : null;
            // Without a built map root there is nothing to attach to.
            if (root == null) return false;
            rootId = root.GetInstanceID();
            return true;
        }

        /// <summary>Auch eine Karte ohne [npcs] braucht diesen Ablauf, wenn sie Merker
        /// benutzt. Das Ergebnis wird höchstens alle zwei Sekunden neu bestimmt.</summary>
        private bool UsesFlags(PeakMap map)
        {
            // Recomputed when the map object changes or after 2 seconds. Unscaled time keeps the
            // check going while the game is paused.
            if (!ReferenceEquals(map, _flagsMap) || Time.unscaledTime - _flagsCheckedAt > 2f)
            {
                _flagsMap = map;
                _flagsCheckedAt = Time.unscaledTime;
                _flagsUsed = ForgeFlagGate.MapUsesFlags(map);
            }
            return _flagsUsed;
        }

        /// <summary>
        /// The host sets these, and clients fill them from WaveReceive.
        /// </summary>
        internal NpcManager.WavePhase Phase { get; private set; }
        internal int Wave { get; private set; }
        internal int WaveTotal { get; private set; }
        internal int WaveLeft { get; private set; }
        /// <summary>
        /// Holds an absolute Time.time: the end of the current countdown or pause. It is 0 during a
        /// fight.
        /// </summary>
        internal float WaveEnds { get; private set; }     // Restzeit-Anker (Sekunden ab jetzt)
        /// <summary>
        /// The local time of the last phase change.
        /// </summary>
        internal float PhaseSince { get; private set; }

        /// <summary>
        /// -1 while the map is not wanted. Otherwise it holds the time the map became wanted.
        /// </summary>
        private float _wantSince = -1f;
        /// <summary>
        /// Starts far in the past so the first UsesFlags call computes right away.
        /// </summary>
        private float _flagsCheckedAt = -100f;
        private PeakMap _flagsMap;
        private bool _flagsUsed;

        private void Update()
        {
            // Wanted is evaluated every frame on every machine.
            bool want = Wanted(out int rootId);
            if (want)
            {
                // After the map becomes wanted, the start waits 1 second. A run that is already
                // going is not held back.
                if (_wantSince < 0f) _wantSince = Time.time;
                // Karte frisch geladen: erst verschnaufen, dann anfangen.
                if (!Running && Time.time - _wantSince < 1f) return;
            }
            else
            {
                _wantSince = -1f;
            }

            if (IsHost)
            {
                // A new map root restarts the run, and StartRun stops the old one first.
                if (want && (!Running || rootId != _rootId)) StartRun(rootId);
                // Stopping announces a clear, so clients drop their bodies and flags.
                if (!want && Running) StopRun(announce: true);
                if (!Running) return;
                // HostTick only runs while a run is active.
                HostTick();
            }
            else
            {
                // Clients stop quietly, because only the host announces clears.
                if (!want && Running) StopRun(announce: false);
                if (want && !Running)
                {
                    // A client run only prepares the container and hides markers. Bodies and flags
                    // come from the host.
                    Running = true;
                    _rootId = rootId;
                    EnsureContainer();
                    HideMarkers();
                }
                // Retries spawns that waited for a PhotonView or a model.
                if (Running) FlushPendingSpawns();
            }
        }

        /// <summary>
        /// Only stops the run. On the host, the next Update starts a new one right away while the
        /// map is still wanted.
        /// </summary>
        internal void Restart() { StopRun(announce: true); }

        private void EnsureContainer()
        {
            // A single parent object holds all model bodies, so StopRun can destroy them in one
            // call.
            if (_container != null) return;
            var c = new GameObject("LorviNex_NpcBodies");
            _container = c.transform;
        }

        private void StartRun(int rootId)
        {
            // Stopping first sends EvClear, so clients do not keep bodies from the previous run.
            StopRun(announce: true);
            Running = true;
            _rootId = rootId;
            EnsureContainer();
            // A new run reports its warnings again.
            Warnings.Clear();
            var spec = Map.Npcs ?? new NpcsSpec();
            // Flags start empty on every host run. Clients learn this from the EvClear sent by
            // StopRun.
            ClearFlags();
            CollectPoints();
            // A nav mesh is baked only when there are NPC types at all.
            if (spec.Types.Count > 0) BakeNav(spec);
            // Points marked for waves do not spawn on their own; they only serve WaveSpawnPoint.
            for (int i = 0; i < _points.Count; i++) if (!_points[i].wave) QueueSpawn(i);
            // Waves start here only when WavesAutoStart allows it. Otherwise an enabled spec waits
            // for the "waves" action.
            if (WavesAutoStart(spec.Waves)) WavesStart(spec.Waves);
            else if (spec.Waves != null && spec.Waves.Enabled)
                Plugin.Log.LogInfo("[Forge/NPC] Wellen warten auf die Aktion „waves“ (kein Zombie-Überleben oder Start „durch Auslöser“).");
            Plugin.Log.LogInfo($"[Forge/NPC] Start: {spec.Types.Count} Typ(en), {_points.Count} Spawnpunkt(e) " +
                               $"({_markers.Count} im Editor gesetzt), höchstens {spec.MaxActive} gleichzeitig.");
        }

        // ---------------- Wellen: Wartezeit, Runden, Heilung, Sieg ----------------
        // Host-gesteuert; Phase/Welle/Restzeit gehen als Ereignis raus (Anzeige
        // „Wave x/y").

        private readonly Dictionary<string, int> _counterSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs after every stored flag on host and clients. It reacts only to names of the form
        /// "&lt;counter&gt;#&lt;whole number&gt;".
        /// </summary>
        private void CounterFlagStored(string name, bool value, float since)
        {
            int cut = name.LastIndexOf('#');
            // A name starting with '#', or with a non-numeric tail, is not a counter step.
            if (cut <= 0 || !int.TryParse(name.Substring(cut + 1), out _)) return;
            string counterName = name.Substring(0, cut);
            var counter = CounterHud.Find(counterName);
            // Only counters with an entry in the counter display are tracked.
            if (counter == null) return;
            int now = ForgeFlagGate.CounterValue(counterName,
                f => Flags.TryGetValue(f, out bool v) && v);
            // Compares with the last value this machine saw. A missing entry counts as 0.
            _counterSeen.TryGetValue(counterName, out int before);
            _counterSeen[counterName] = now;
            // Only an increase caused by setting a flag is marked. A decrease still updates the
            // seen value. Example: a counter at 2 with its step 3 set goes to 3 and is marked.
            if (now <= before || !value) return;
            CounterHud.MarkChanged(counterName);
            // Ältere Merker (etwa beim Nachreichen an Späteinsteiger) werden nicht angesagt.
            if (!counter.Announce || ForgeMotion.Now - since > 6f) return;
            CounterHud.Announce(counter, now);
            Plugin.Log.LogInfo($"[Forge/NPC] Zähler-Anzeige „{counterName}“: {now}" +
                               $"{(counter.Max > 0 ? "/" + counter.Max : "")} gemeldet.");
        }

        private void CounterClear() => _counterSeen.Clear();

        private void Warn(string text)
        {
            // A repeated text is neither stored nor logged again.
            if (Warnings.Contains(text)) return;
            Warnings.Add(text);
            Plugin.Log.LogWarning("[Forge/NPC] " + text);
        }

        // ---------------- Läufe ----------------

        private Transform _container;
        /// <summary>
        /// The time of the next snapshot send.
        /// </summary>
        private float _nextSend;
        /// <summary>
        /// Spawn points from the map spec come first, then editor markers. An NPC's SpawnIndex
        /// points into this list, so its order must not change during a run.
        /// </summary>
        private readonly List<(string typeId, Vector3 pos, float yaw, int count, float radius, float respawn, bool wave)> _points
            = new List<(string, Vector3, float, int, float, float, bool)>();
        /// <summary>
        /// Markers hidden for this run. StopRun shows them again.
        /// </summary>
        private readonly List<NpcSpawnMarker> _markers = new List<NpcSpawnMarker>();
        /// <summary>
        /// Spawn requests that wait for room under the active limit. Index -1 means no respawning
        /// point.
        /// </summary>
        private readonly List<(int spawnIndex, NpcTypeSpec type, Vector3 pos, float yaw)> _queue
            = new List<(int, NpcTypeSpec, Vector3, float)>();
        /// <summary>
        /// Respawn times with their spawn point index.
        /// </summary>
        private readonly List<(float at, int spawnIndex)> _respawns = new List<(float, int)>();
        /// <summary>
        /// Raw EvSpawn payloads kept as received, so index 1 onward is the data.
        /// </summary>
        private readonly List<object[]> _pendingSpawns = new List<object[]>();  // Spawnpunkt, auf den Client erst warten muss
        /// <summary>
        /// NPC id → time at which its dead body is removed.
        /// </summary>
        private readonly Dictionary<int, float> _deadAt = new Dictionary<int, float>();
        /// <summary>
        /// Ids start at 1, so 0 can stand for "no NPC" in events.
        /// </summary>
        private int _nextId = 1;
        /// <summary>
        /// The baked nav mesh data added to the NavMesh system, if any.
        /// </summary>
        private NavMeshDataInstance _nav;

        private void CollectPoints()
        {
            _points.Clear();
            // Points from the map spec never count as wave points.
            foreach (var s in Map?.Npcs?.Spawns ?? new List<NpcSpawnSpec>())
                _points.Add((s.Type, new Vector3(s.Pos[0], s.Pos[1], s.Pos[2]),
                             s.Yaw, s.Count, s.Radius, s.Respawn, false));
            // Refreshes the marker list before reading it.
            HideMarkers();
            // Markers give their world position and their world yaw, and they carry the wave flag.
            foreach (var m in _markers)
                _points.Add((m.TypeId, m.transform.position, m.transform.eulerAngles.y,
                             m.Count, m.Radius, m.Respawn, m.Wave));
        }

        /// <summary>Alle Spawnmarkierungen der Karte ausblenden und vormerken –
        /// ihre Punkte dienen als Spawnpositionen.</summary>
        private void HideMarkers()
        {
            _markers.Clear();
            var handler = Zorro.Core.Singleton<MapHandler>.Instance;
            var root = handler != null ? MapBuilder.FindRoot(handler) : null;
            if (root == null) return;
            // Includes inactive children, so hidden or disabled markers are found too.
            foreach (var m in root.GetComponentsInChildren<NpcSpawnMarker>(true))
            {
                m.Hide(true);
                _markers.Add(m);
            }
        }

        private void StopRun(bool announce)
        {
            // Shows the markers again so the editor sees them after the run.
            foreach (var m in _markers) if (m != null) m.Hide(false);
            _markers.Clear();
            // EvClear is sent only by a host that has NPCs or flags to clear.
            if (announce && IsHost && (_npcs.Count > 0 || Flags.Count > 0))
                Send(EvClear, Array.Empty<object>(), ReceiverGroup.Others, true);
            // Removes every body before the dictionary is cleared. Remove decides how each kind of
            // body goes away.
            foreach (var n in _npcs.Values.ToList()) Remove(n);
            _npcs.Clear();
            _queue.Clear();
            _respawns.Clear();
            _pendingSpawns.Clear();
            _deadAt.Clear();
            WavesStop();
            // The nav data is removed only if valid, and NavReady is reset until a new bake
            // finishes.
            if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
            _nav = default;
            NavReady = false;
            // Destroying the container takes all model bodies with it.
            if (_container != null) Destroy(_container.gameObject);
            _container = null;
            Running = false;
        }

        private void HostTick()
        {
            // Each tick: due respawns queue one NPC each (scanned backwards so they can be
            // removed), the queue fills up to the active limit, and bodies whose 4-second removal
            // time has passed are despawned. Then lost zombies are pruned, waves advance, and a
            // snapshot is sent.
            float now = Time.time;
            var spec = Map?.Npcs;
            // Without an NPC section, as on flag-only maps, the host does nothing more, and waves
            // do not tick either.
            if (spec == null) return;

            // Nachschub
            for (int i = _respawns.Count - 1; i >= 0; i--)
                if (now >= _respawns[i].at) { QueueSpawn(_respawns[i].spawnIndex, 1); _respawns.RemoveAt(i); }
            // Only living NPCs count toward MaxActive. Dead bodies waiting for removal do not.
            int alive = 0;
            foreach (var n in _npcs.Values) if (n != null && n.St != ForgeNpc.State.Dead) alive++;
            // A request leaves the queue even if its spawn fails. Only successful spawns count
            // toward the limit.
            while (_queue.Count > 0 && alive < Mathf.Max(1, spec.MaxActive))
            {
                var q = _queue[0];
                _queue.RemoveAt(0);
                if (SpawnHost(q.type, q.pos, q.yaw, q.spawnIndex) != null) alive++;
            }

            // Tote abräumen
            if (_deadAt.Count > 0)
                foreach (var kv in _deadAt.ToList())
                    if (now >= kv.Value) { _deadAt.Remove(kv.Key); if (_npcs.TryGetValue(kv.Key, out var d)) Despawn(d); }

            // Ein Pilz-Zombie ist ein Photon-Objekt – wird er woanders abgeräumt,
            // muss er aus der Liste, bevor der Tick über das tote Objekt läuft.
            bool lost = false;
            // A mushroom zombie can be destroyed by other code. Entries whose object is gone must
            // leave the list before WavesTick and SendSnapshot read them.
            foreach (var n in _npcs.Values)
                if (n == null || (n.IsZombie && n.Zombie == null)) { lost = true; break; }
            if (lost)
            {
                foreach (var n in _npcs.Values.ToList())
                    if (n == null || (n.IsZombie && n.Zombie == null))
                    {
                        // The key is looked up by value, because the entry's own id can no longer
                        // be read from a destroyed object.
                        int id = _npcs.First(kv => kv.Value == n).Key;
                        _npcs.Remove(id);
                        // Clients are told to drop the same id.
                        Send(EvDespawn, new object[] { id }, ReceiverGroup.Others, true);
                    }
            }

            WavesTick(now);
            // Sends a snapshot every SendInterval, which is 10 per second.
            if (now >= _nextSend) { _nextSend = now + SendInterval; SendSnapshot(); }
        }

        private void QueueSpawn(int spawnIndex, int count = -1)
        {
            var spec = Map?.Npcs;
            // Indices outside the point list are ignored.
            if (spec == null || spawnIndex < 0 || spawnIndex >= _points.Count) return;
            var p = _points[spawnIndex];
            var type = spec.Types.FirstOrDefault(t => string.Equals(t.Id, p.typeId, StringComparison.OrdinalIgnoreCase));
            if (type == null) { Warn($"Spawnpunkt {spawnIndex}: Typ '{p.typeId}' gibt es nicht."); return; }
            // count -1 means the point's own count, kept within 1 to 64. A respawn passes 1.
            int n = count > 0 ? count : Mathf.Clamp(p.count, 1, 64);
            for (int i = 0; i < n; i++)
            {
                // A single first spawn lands exactly on the point. Several spawns, or any respawn,
                // scatter within the radius in the local horizontal plane.
                Vector2 j = n > 1 || count > 0 ? UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, p.radius) : Vector2.zero;
                _queue.Add((spawnIndex, type, p.pos + ForgeUp.RotAt(p.pos) * new Vector3(j.x, 0f, j.y), p.yaw));
            }
        }

        /// <summary>NPC sofort an der Stelle erzeugen (Editor: npc.spawn).</summary>
        internal ForgeNpc SpawnNow(string typeId, Vector3 pos, float yaw)
        {
            // The type is checked before the running state, so an unknown type is reported even
            // while nothing runs.
            var type = Map?.Npcs?.Types.FirstOrDefault(t => string.Equals(t.Id, typeId, StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new ArgumentException($"NPC-Typ '{typeId}' gibt es in dieser Karte nicht.");
            if (!Running) throw new InvalidOperationException("NPCs laufen gerade nicht (Editor aktiv oder keine Karte) – erst editor.playHere.");
            // Spawn index -1, so this NPC never respawns.
            return SpawnHost(type, pos, yaw, -1);
        }

        private ForgeNpc SpawnHost(NpcTypeSpec type, Vector3 pos, float yaw, int spawnIndex)
        {
            // Auf den Boden setzen.
            var up = ForgeUp.At(pos);
            // Casts from 3 m above down 30 m along the local up direction, to put the NPC on the
            // ground. On a miss, the position is kept.
            if (Physics.Raycast(pos + up * 3f, -up, out var hit, 30f,
                HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                pos = hit.point;
            // An id is used up even when the spawn fails below.
            int id = _nextId++;
            int view = 0;
            ForgeNpc n;
            if (type.Body == "zombie")
            {
                // Zombies are network objects, so they need a room or offline mode.
                if (!PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) return null;
                // Touching the instance makes sure the zombie manager exists before the zombie is
                // created.
                _ = ZombieManager.Instance;
                // A room object that every client sees. Its view id goes into EvSpawn so clients
                // attach to the same object.
                var spawned = PhotonNetwork.InstantiateRoomObject("MushroomZombie",
                    pos + Vector3.up * 0.2f, Quaternion.Euler(0f, yaw, 0f), 0);
                if (spawned == null) { Warn("Pilz-Zombie ließ sich nicht erzeugen."); return null; }
                var z = spawned.GetComponent<MushroomZombie>();
                z.lifetime = 1e6f;                 // keine Selbst-Entsorgung – der Host räumt selbst auf
                // Clients use this view id to find the same zombie.
                view = spawned.GetComponent<PhotonView>().ViewID;
                n = AttachZombie(spawned, id, type);
                // Schläft er nach kurzer Zeit noch, von Hand wecken.
                ForgeRunner.After(1.2f, () => { if (z != null && z.currentState == MushroomZombie.State.Sleeping) z.WakeUpFromSleep(); });
            }
            else
            {
                // A model NPC is built from a loaded model. null means the model is not loaded.
                n = CreateModelNpc(id, type, pos, yaw);
                if (n == null) return null;
            }
            n.SpawnIndex = spawnIndex;
            n.Home = pos;
            // Payload order: id, type id, [x,y,z,yaw], view id (0 for models), spawn index, map
            // id. FlushPendingSpawns reads the same order from index 1.
            Send(EvSpawn, new object[] { id, type.Id, new float[] { pos.x, pos.y, pos.z, yaw }, view, spawnIndex, Map?.Id ?? "" },
                 ReceiverGroup.Others, true);
            return n;
        }

        private ForgeNpc AttachZombie(GameObject go, int id, NpcTypeSpec type)
        {
            // Reuses a ForgeNpc that is already on the object, so attaching twice does not add a
            // second one.
            var n = go.GetComponent<ForgeNpc>() ?? go.AddComponent<ForgeNpc>();
            n.Id = id;
            n.Type = type;
            n.Zombie = go.GetComponent<MushroomZombie>();
            // At least 1 health, whatever the type says.
            n.MaxHp = n.Hp = Mathf.Max(1f, type.Hp);
            // A fixed size for zombies, used by melee and boss helper placement.
            n.Height = 1.7f;
            n.Radius = 0.4f;
            _npcs[id] = n;
            return n;
        }

        private ForgeNpc CreateModelNpc(int id, NpcTypeSpec type, Vector3 pos, float yaw)
        {
            var entry = ModelLibrary.Find(type.Body);
            if (entry == null) { Warn($"NPC-Typ '{type.Id}': Modell '{type.Body}' ist nicht geladen."); return null; }
            EnsureContainer();
            var go = new GameObject($"NPC_{type.Id}_{id}");
            go.transform.SetParent(_container, false);
            // Yaw applies inside the local up frame at the spawn point.
            go.transform.SetPositionAndRotation(pos, ForgeUp.RotAt(pos) * Quaternion.Euler(0f, yaw, 0f));
            var n = go.AddComponent<ForgeNpc>();
            n.Id = id;
            n.Type = type;
            n.MaxHp = n.Hp = Mathf.Max(1f, type.Hp);
            // Model problems are added to Warnings.
            n.BuildModel(entry, Warnings);
            _npcs[id] = n;
            return n;
        }

        // ---------------- Wegenetz (Host) ----------------

        private void BakeNav(NpcsSpec spec)
        {
            NavReady = false;
            NavInfo = "";
            // Zombies do not use this nav mesh. With only zombie types, or with no points, the
            // bake is skipped.
            if (!spec.Types.Any(t => t.Body != "zombie") || _points.Count == 0)
            {
                NavInfo = "nicht nötig (keine Modell-NPCs)";
                return;
            }
            var bounds = new Bounds(_points[0].pos, Vector3.zero);
            foreach (var p in _points) bounds.Encapsulate(p.pos);
            // The largest leash of any type, where a type without a leash counts as 60 m.
            float leash = spec.Types.Select(t => t.Leash > 0f ? t.Leash : 60f).DefaultIfEmpty(60f).Max();
            // Grows each horizontal side by twice the leash plus 20 m, and the height by 160 m.
            // Example: one point with a 60 m leash gives a 140 m square.
            bounds.Expand(new Vector3(leash * 2f + 20f, 160f, leash * 2f + 20f));
            // Each horizontal size is capped at 700 m.
            bounds.size = new Vector3(Mathf.Min(bounds.size.x, 700f), bounds.size.y, Mathf.Min(bounds.size.z, 700f));
            var settings = NavMesh.GetSettingsByID(0);
            settings.agentRadius = 0.4f;
            settings.agentHeight = 1.8f;
            settings.agentSlope = 45f;
            settings.agentClimb = 0.5f;
            var sources = new List<NavMeshBuildSource>();
            // Only physics colliders on the terrain layer mask are used as sources.
            NavMeshBuilder.CollectSources(bounds, HelperFunctions.terrainMapMask, NavMeshCollectGeometry.PhysicsColliders, 0,
                                          new List<NavMeshBuildMarkup>(), sources);
            // Meshes that cannot be read would break the build, so they are turned into boxes
            // first.
            int boxed = BoxUnreadable(sources);
            var data = new NavMeshData(settings.agentTypeID);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The build runs asynchronously and does not block the frame.
            var op = NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
            // The run's root id is captured so a late result for an old run is thrown away.
            int run = _rootId;

            void Poll()
            {
                // Stops polling once the run has ended or moved to another root.
                if (!Running || run != _rootId) return;
                // Checks again every 0.05 seconds until the build is done.
                if (!op.isDone) { ForgeRunner.After(0.05f, Poll); return; }
                // Any older nav data is replaced, never stacked.
                if (_nav.valid) NavMesh.RemoveNavMeshData(_nav);
                _nav = NavMesh.AddNavMeshData(data);
                NavReady = true;
                NavInfo = $"{bounds.size.x:0}×{bounds.size.z:0} m, {sources.Count} Quellen ({boxed} als Kasten), {sw.ElapsedMilliseconds} ms";
                Plugin.Log.LogInfo("[Forge/NPC] Wegenetz gebacken: " + NavInfo + ".");
            }

            ForgeRunner.After(0f, Poll);
        }

        /// <summary>Nicht lesbare Meshes als Kasten einbacken (flache als begehbar,
        /// hohe als Hindernis); Quellen ohne Mesh fallen weg. Gibt die Zahl der Kästen.</summary>
        internal static int BoxUnreadable(List<NavMeshBuildSource> sources)
        {
            int boxed = 0;
            // Scans backwards so that sources can be removed while scanning.
            for (int i = sources.Count - 1; i >= 0; i--)
            {
                var s = sources[i];
                if (s.shape != NavMeshBuildSourceShape.Mesh) continue;
                var mesh = s.sourceObject as Mesh;
                // Readable meshes are kept as they are.
                if (mesh != null && mesh.isReadable) continue;
                // A mesh source without a mesh is dropped.
                if (mesh == null) { sources.RemoveAt(i); continue; }
                var mb = mesh.bounds;
                var scale = s.transform.lossyScale;
                // The world size comes from the local mesh bounds times the lossy scale, and is
                // used only for the flat-or-tall test.
                float sx = Mathf.Abs(mb.size.x * scale.x);
                float sy = Mathf.Abs(mb.size.y * scale.y);
                float sz = Mathf.Abs(mb.size.z * scale.z);
                s.shape = NavMeshBuildSourceShape.Box;
                // The box keeps its local size. Moving the transform to the bounds centre lets the
                // source's scale and rotation still apply.
                s.size = mb.size;
                s.transform = s.transform * Matrix4x4.Translate(mb.center);
                s.sourceObject = null;
                // Flat pieces are walkable (area 0) and tall pieces block (area 1, Unity's
                // built-in Not Walkable). Example: 4×0.5×4 is walkable, because 0.5 < 1.2; 1×2×1
                // blocks.
                s.area = sy < 0.3f * Mathf.Max(sx, sz) ? 0 : 1;
                sources[i] = s;
                boxed++;
            }
            return boxed;
        }

        // ---------------- Verhalten (Host) ----------------

        private void SendSnapshot()
        {
            // Only sent in an online room. Offline or solo, nobody is listening.
            if (_npcs.Count == 0 || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            var ids = new int[_npcs.Count];
            var data = new float[_npcs.Count * Stride];
            int c = 0;
            foreach (var kv in _npcs)
            {
                var n = kv.Value;
                if (n == null) continue;
                var p = n.transform.position;
                ids[c] = kv.Key;
                int b = c * Stride;
                data[b] = p.x; data[b + 1] = p.y; data[b + 2] = p.z;
                // Zombies report their world yaw, while model NPCs report their yaw in the local
                // frame.
                data[b + 3] = n.IsZombie ? n.transform.eulerAngles.y : n.LocalYaw;
                data[b + 4] = (byte)n.St;
                data[b + 5] = n.Hp;
                data[b + 6] = n.AttackSeq;
                // The owner's view id, or 0 if the NPC has no owner.
                data[b + 7] = n.Owner != null && n.Owner.photonView != null ? n.Owner.photonView.ViewID : 0;
                // Wut eines Bossgegners – bei allen gleich.
                data[b + 8] = n.Enraged ? 1f : 0f;
                c++;
            }
            // Destroyed entries are skipped, and the arrays are trimmed to the entries written.
            if (c < ids.Length) { Array.Resize(ref ids, c); Array.Resize(ref data, c * Stride); }
            // Unreliable, because the next snapshot follows within 0.1 seconds.
            Send(EvSnapshot, new object[] { ids, data }, ReceiverGroup.Others, false);
        }

        /// <summary>Lokaler Schaden kommt an (Spieler trifft einen NPC) –
        /// der Host rechnet, alle anderen reagieren auf seinen Puls.</summary>
        internal void Hit(ForgeNpc npc, float points, Vector3 dir, float knockback, Character attacker)
        {
            // Dead targets and zero damage are ignored.
            if (npc == null || npc.St == ForgeNpc.State.Dead || points <= 0f) return;
            // The flash shows right away for the attacker, even before the host answers.
            npc.Flash();
            // Clients send the attacker as an actor number, with 0 when unknown. The host turns it
            // back into a character.
            if (IsHost) ApplyDamage(npc, points, dir, knockback, attacker);
            else Send(EvHit, new object[] { npc.Id, points,
                                            new float[] { dir.x, dir.y, dir.z }, knockback,
                                            attacker != null && attacker.photonView != null ? attacker.photonView.OwnerActorNr : 0 },
                      ReceiverGroup.MasterClient, true);
        }

        internal void ApplyDamage(ForgeNpc npc, float points, Vector3 dir, float knockback, Character attacker)
        {
            if (npc.St == ForgeNpc.State.Dead) return;
            // Armor is capped at 0.9, so at least 10% always gets through. Example: 50 points
            // against armor 0.3 takes 35.
            float taken = points * (1f - Mathf.Clamp(npc.Type.Armor, 0f, 0.9f));
            float before = npc.Hp;
            npc.Hp = Mathf.Max(0f, npc.Hp - taken);
            // Boss thresholds are only checked while the boss survives the hit.
            if (npc.IsBoss && npc.Hp > 0f) BossCheck(npc, before);
            npc.LastDamaged = Time.time;
            npc.Flash();
            // A killing blow skips the damage reaction and knockback.
            if (npc.Hp <= 0f) { Kill(npc, attacker); return; }
            npc.OnDamaged(attacker);
            npc.Knock(dir, knockback);
        }

        /// <summary>Von außen: ein NPC-Zombie nimmt Schaden (Anteil eines Lebensbalkens).
        /// Der Host rechnet. Gibt true, wenn es einen NPC-Zombie getroffen hat.</summary>
        internal static bool DamageCharacter(Character c, float damageFraction, Vector3 dir, float knockback, Character attacker)
        {
            // Only characters that are zombies and carry a ForgeNpc qualify.
            if (c == null || !c.isZombie || Instance == null) return false;
            var npc = c.GetComponent<ForgeNpc>();
            if (npc == null) return false;
            // Only the host applies the damage. On other machines the hit is still reported as
            // handled.
            if (Instance.IsHost) Instance.ApplyDamage(npc, damageFraction * PointsPerBar, dir, knockback, attacker);
            return true;
        }

        /// <summary>Nahkampfschlag eines Spielers: trifft alle Modell-NPCs (keine Zombies,
        /// keine Freundlichen) im Kegel vor ihm, die nicht hinter Gelände stehen.
        /// Gibt die Zahl der getroffenen NPCs.</summary>
        internal static int MeleeSweep(Vector3 origin, Vector3 forward, float range, float cone, float damageFraction, float knockback, Character attacker)
        {
            if (Instance == null || !Instance.Running) return 0;
            // The sphere sits half the range ahead, with radius 0.8 × range + 0.4, on layer mask 1
            // (Unity's Default layer). Example: range 2 gives a 2.0 m sphere centred 1 m ahead.
            int count = Physics.OverlapSphereNonAlloc(origin + forward * (range * 0.5f), range * 0.8f + 0.4f, Overlap, 1,
                                                      QueryTriggerInteraction.Ignore);
            var hit = new HashSet<ForgeNpc>();
            for (int i = 0; i < count; i++)
            {
                var npc = Overlap[i] != null ? Overlap[i].GetComponentInParent<ForgeNpc>() : null;
                // One NPC can own several colliders, and the set makes sure it is hit only once
                // per sweep.
                if (npc == null || npc.IsZombie || hit.Contains(npc)) continue;
                if (npc.Type?.Faction == "friendly") continue;
                var center = npc.transform.position + ForgeUp.At(npc.transform.position) * npc.Height * 0.5f;
                var to = Overlap[i].ClosestPoint(origin) - origin;
                // Uses the nearest collider point. Example: range 2 and cone 45 accept up to 2.8 m
                // away and 60° off the forward direction.
                if (to.magnitude > range + 0.8f) continue;
                // A target almost at the origin skips the angle test.
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(forward, to) > cone + 15f) continue;
                // Terrain between the origin and the NPC's mid-height blocks the hit.
                if (Physics.Linecast(origin, center, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;
                hit.Add(npc);
                Instance.Hit(npc, damageFraction * PointsPerBar, forward, knockback, attacker);
            }
            return hit.Count;
        }

        /// <summary>Treffer an einem Collider (Geschoss, Werkzeug): gehört er zu einem
        /// Modell-NPC, nimmt der Schaden (Freundliche nicht). Gibt true, wenn ein NPC
        /// getroffen wurde.</summary>
        internal static bool HitCollider(Collider col, float damageFraction, Vector3 dir, float knockback, Character attacker)
        {
            if (col == null || Instance == null) return false;
            var npc = col.GetComponentInParent<ForgeNpc>();
            if (npc == null || npc.IsZombie) return false;
            // Friendly NPCs take no damage, but the hit still counts as used.
            if (npc.Type?.Faction == "friendly") return true;
            Instance.Hit(npc, damageFraction * PointsPerBar, dir, knockback, attacker);
            return true;
        }

        internal void Kill(ForgeNpc npc, Character killer)
        {
            // Dead NPCs are skipped, so a second Kill does nothing.
            if (npc == null || npc.St == ForgeNpc.State.Dead) return;
            npc.Hp = 0f;
            npc.St = ForgeNpc.State.Dead;
            npc.Target = null;
            Plugin.Log.LogInfo($"[Forge/NPC] {npc.Type.Id} #{npc.Id} besiegt{(killer != null ? " von " + killer.characterName : "")}.");
            if (npc.IsZombie && npc.Zombie != null)
            {
                // Aufstehen unmöglich machen, fallen lassen, liegen lassen
                npc.Zombie.currentState = MushroomZombie.State.Dying;
                // The zombie's character falls for 10 seconds.
                npc.Zombie.GetComponent<Character>()?.Fall(10f, 0f);
            }
            Drop(npc);
            // The body stays for 4 seconds before HostTick despawns it.
            _deadAt[npc.Id] = Time.time + 4.0f;
            // A respawn is scheduled only for NPCs from a spawn point with a respawn delay above
            // 0.
            if (npc.SpawnIndex >= 0 && npc.SpawnIndex < _points.Count && _points[npc.SpawnIndex].respawn > 0f)
                _respawns.Add((Time.time + _points[npc.SpawnIndex].respawn, npc.SpawnIndex));
            // Sent right away so clients see the death without waiting for the next snapshot.
            SendSnapshot();
        }

        private void Drop(ForgeNpc npc)
        {
            foreach (var d in npc.Type.Drops ?? new List<NpcDropSpec>())
            {
                // Each drop entry rolls once. A chance of 1 or more always drops, and 0 almost
                // never does.
                if (d == null || string.IsNullOrWhiteSpace(d.Item) || UnityEngine.Random.value > d.Chance) continue;
                if (!ItemCatalog.TryGet(d.Item, out var prefab)) { Warn($"Beute '{d.Item}' gibt es nicht."); continue; }
                // The count is kept within 1 to 10, and items stack 0.2 m higher each.
                for (int i = 0; i < Mathf.Clamp(d.Count, 1, 10); i++)
                {
                    var off = UnityEngine.Random.insideUnitCircle * 0.5f;
                    var p = npc.transform.position + ForgeUp.RotAt(npc.transform.position) * new Vector3(off.x, 1.0f + i * 0.2f, off.y);
                    try { PhotonNetwork.InstantiateItemRoom(prefab.name, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), true); }
                    catch (Exception e) { Warn($"Beute '{d.Item}': {e.Message}"); }
                }
            }
        }

        private void Despawn(ForgeNpc npc)
        {
            // Despawn also tells the clients, while Remove only clears the local body.
            if (npc == null) return;
            _npcs.Remove(npc.Id);
            Send(EvDespawn, new object[] { npc.Id }, ReceiverGroup.Others, true);
            Remove(npc);
        }

        private void Remove(ForgeNpc npc)
        {
            if (npc == null) return;
            // Zombies need special handling because they are network objects.
            if (npc.IsZombie)
            {
                // Ein Pilz-Zombie ist ein Netzobjekt: nie von Hand zerstören –
                // der Host räumt ihn über DestroyZombie bzw. PhotonNetwork.Destroy ab.
                if (IsHost && npc.Zombie != null)
                {
                    // A dying zombie is removed with its own method. Otherwise the owning host
                    // destroys it through Photon.
                    if (npc.Zombie.currentState == MushroomZombie.State.Dying) npc.Zombie.DestroyZombie();
                    else if (npc.Zombie.photonView.IsMine) PhotonNetwork.Destroy(npc.Zombie.gameObject);
                }
                else if (npc != null)
                    Destroy(npc);   // sonst nur die eigene Komponente entfernen
                return;
            }
            // Model bodies are plain local objects.
            Destroy(npc.gameObject);
        }

        internal void ClearAll()
        {
            // Despawns every NPC with notice to clients, and drops pending spawns and respawns.
            // Waves keep running.
            foreach (var n in _npcs.Values.ToList()) Despawn(n);
            _queue.Clear();
            _respawns.Clear();
        }

        /// <summary>Spieler wird getroffen (Zombie-Schlag oder Pilz-Geschoss) – der
        /// Host schickt jedem Client nur *seine* Treffer *seines* Spielers.</summary>
        internal void DamagePlayer(ForgeNpc npc, Character c)
        {
            // Uses the NPC's type, and its position as the source of the hit.
            DamagePlayer(npc, npc.Type, c, npc.transform.position);
        }

        /// <summary>Spieler wird getroffen (Geschoss oder Nahkampf eines NPC).
        /// npc darf null sein, dann ohne Wut-Faktor.</summary>
        internal void DamagePlayer(ForgeNpc npc, NpcTypeSpec type, Character c, Vector3 from)
        {
            if (c == null || c.photonView == null || type == null) return;
            // The push direction is horizontal in the local frame at the source.
            var away = Vector3.ProjectOnPlane(c.Center - from, ForgeUp.At(from));
            // Example: Damage 25 at normal rage gives 0.25 of a bar.
            float amount = type.Damage * (npc != null ? npc.Rage : 1f) / PointsPerBar;
            // The local player applies the hit right away. For anyone else, the hit goes only to
            // the owner's actor, together with the view id.
            if (c.IsLocal)
                ApplyPlayerHit(c, amount, type.DamageKind, away, type.Knockback, type.Stun);
            else
                Send(EvPlayerHit, new object[] { amount, type.DamageKind ?? "injury",
                                                 new float[] { away.x, away.y, away.z },
                                                 type.Knockback, type.Stun, c.photonView.ViewID },
                     new RaiseEventOptions { TargetActors = new[] { c.photonView.OwnerActorNr } }, true);
        }

        /// <summary>NPC schießt (Host): Geschoss lokal, alle anderen erzeugen es ebenfalls.</summary>
        internal void Shoot(ForgeNpc npc, Vector3 origin, Vector3 velocity)
        {
            // The host's projectile has authority. Copies on other machines do not.
            NpcProjectile.Spawn(npc, origin, velocity, authority: true);
            // Sent unreliably.
            Send(EvShot, new object[] { npc.Id, new float[] { origin.x, origin.y, origin.z, velocity.x, velocity.y, velocity.z } },
                 ReceiverGroup.Others, false);
        }

        /// <summary>Boss wird unter EnrageAt wütend und ruft an den MaxHp-Schwellen
        /// (AddsAt) seine Helfer. Alle Schwellen, die der Treffer gekreuzt hat, nacheinander.</summary>
        private void BossCheck(ForgeNpc npc, float before)
        {
            var boss = npc.Type.Boss;
            // Health before and after the hit, as fractions of MaxHp, which is treated as at least
            // 1.
            float fracBefore = before  / Mathf.Max(1f, npc.MaxHp);
            float fracNow = npc.Hp / Mathf.Max(1f, npc.MaxHp);
            // Enrage happens once, the first time health falls to or below EnrageAt. 0 turns it
            // off.
            if (!npc.Enraged && boss.EnrageAt > 0f && fracNow <= boss.EnrageAt)
            {
                npc.Enraged = true;
                Plugin.Log.LogInfo($"[Forge/NPC] Boss {npc.Type.Id} #{npc.Id} ist wütend (×{boss.Enrage:0.##}).");
            }

            if (string.IsNullOrEmpty(boss.Adds) || boss.AddsAt == null) return;
            var addType = Map?.Npcs?.Types.FirstOrDefault(t => string.Equals(t.Id, boss.Adds, StringComparison.OrdinalIgnoreCase));
            if (addType == null) { Warn($"Boss {npc.Type.Id}: Helfer-Typ '{boss.Adds}' gibt es nicht."); return; }
            // Thresholds are deduplicated and checked from high to low. Every threshold this hit
            // crossed spawns a batch. Example: MaxHp 1000 with thresholds 0.75 and 0.5, and a hit
            // from 800 to 450, spawns two batches.
            foreach (float at in boss.AddsAt.Distinct().OrderByDescending(x => x))
                if (fracBefore > at && fracNow <= at)
                {
                    // 1 to 20 helpers are spread on a ring at the boss radius plus 2.5 m.
                    for (int i = 0; i < Mathf.Clamp(boss.AddsCount, 1, 20); i++)
                    {
                        var dir = ForgeUp.RotAt(npc.transform.position) * Quaternion.Euler(0f, 360f * i / Mathf.Max(1, boss.AddsCount), 0f)
                                  * Vector3.forward * (npc.Radius + 2.5f);
                        var add = SpawnHost(addType, npc.transform.position + dir, npc.LocalYaw, -1);
                        // Helpers count as wave enemies exactly when the boss does.
                        if (add != null) add.FromWave = npc.FromWave;
                    }
                    npc.AddsDone++;
                    Plugin.Log.LogInfo($"[Forge/NPC] Boss {npc.Type.Id} #{npc.Id} ruft {boss.AddsCount}× {addType.Id} (bei {at:P0}).");
                }
        }

        /// <summary>Spieler wird geheilt – beim Besitzer seiner Figur.</summary>
        internal void HealPlayer(Character c, float amount)
        {
            // Zero or negative amounts do nothing.
            if (c == null || c.photonView == null || amount <= 0f) return;
            // Healing is a negative injury change applied by the owner, reusing the hit path
            // without push or stun.
            if (c.IsLocal) ApplyPlayerHit(c, -amount, "injury", Vector3.zero, 0f, 0f);
            else Send(EvPlayerHit, new object[] { -amount, "injury", new float[3], 0f, 0f, c.photonView.ViewID },
                      new RaiseEventOptions { TargetActors = new[] { c.photonView.OwnerActorNr } }, true);
        }

        private static void ApplyPlayerHit(Character c, float amount, string kind, Vector3 dir, float knockback, float stun)
        {
            // Dead characters take no changes.
            if (c == null || c.data == null || c.data.dead) return;
            // Unknown or null kinds fall back to injury.
            var status = ForgeEffects.Status(kind ?? "injury") ?? CharacterAfflictions.STATUSTYPE.Injury;
            ForgeEffects.ChangeStatus(c, status, amount);
            if (knockback > 0f)
            {
                var up = ForgeUp.At(c.Center);
                var away = Vector3.ProjectOnPlane(dir, up);
                // A near-zero push direction uses the character's forward direction instead.
                if (away.sqrMagnitude < 0.01f) away = c.transform.forward;
                // Strength is knockback × 0.26, at most 18, and the duration is InterpDelay +
                // knockback × 0.004. Example: knockback 40 gives 10.4 for 0.28 seconds.
                ForgeItemCore.Push(c, away.normalized + up * 0.6f, Mathf.Min(18f, knockback * 0.26f),
                                   InterpDelay + knockback * 0.004f);
            }
            // Stun makes the character fall for that many seconds.
            if (stun > 0f) c.Fall(stun, 0f);
        }

        private static void Send(byte kind, object[] payload, ReceiverGroup group, bool reliable)
            => Send(kind, payload, new RaiseEventOptions { Receivers = group }, reliable);

        private static void Send(byte kind, object[] payload, RaiseEventOptions options, bool reliable)
        {
            // Offline or outside a room, nothing is sent.
            if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            // The kind is placed at index 0. Every handler reads its data from index 1.
            var data = new object[payload.Length + 1];
            data[0] = kind;
            Array.Copy(payload, 0, data, 1, payload.Length);
            PhotonNetwork.RaiseEvent(EventCode, data, options,
                                     reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        // ---------------- Empfang ----------------

        public void OnEvent(EventData ev)
        {
            // Ignores other event codes and empty payloads. Social kinds go to SocialEvent before
            // this switch.
            if (ev.Code != EventCode || !(ev.CustomData is object[] d) || d.Length == 0) return;
            try
            {
                // Interaktion, Merker, Ansagen und Aktionen zuerst.
                if (SocialEvent((byte)d[0], d, ev.Sender)) return;
                switch ((byte)d[0])
                {
                    // Snapshots are for clients only. Ids that are not built yet, such as pending
                    // spawns, are skipped.
                    case EvSnapshot:
                        if (IsHost) break;
                        {
                            var ids = (int[])d[1];
                            var data = (float[])d[2];
                            for (int i = 0; i < ids.Length; i++)
                                if (_npcs.TryGetValue(ids[i], out var n) && n != null)
                                {
                                    int b = i * Stride;
                                    n.Receive(new Vector3(data[b], data[b + 1], data[b + 2]),
                                              data[b + 3], (ForgeNpc.State)(byte)data[b + 4], data[b + 5], (int)data[b + 6]);
                                    n.OwnerView = (int)data[b + 7];
                                    n.Enraged = data[b + 8] > 0.5f;
                                }
                            break;
                        }
                    case EvSpawn:
                        // The payload is queued and tried right away. A zombie may still wait for
                        // its PhotonView, and a model for loading.
                        if (!IsHost) { _pendingSpawns.Add(d); FlushPendingSpawns(); }   // Pilz-Zombie braucht vorher seine PhotonView
                        break;
                    case EvDespawn:
                        // Clients drop the id and remove its body.
                        if (!IsHost && _npcs.TryGetValue((int)d[1], out var gone)) { _npcs.Remove((int)d[1]); Remove(gone); }
                        break;
                    case EvClear:
                        // A host clear also wipes pending spawns and all flags on clients.
                        if (!IsHost)
                        {
                            foreach (var left in _npcs.Values.ToList()) Remove(left);
                            _npcs.Clear();
                            _pendingSpawns.Clear();
                            ClearFlags();
                        }
                        break;
                    case EvHit:
                        if (IsHost && _npcs.TryGetValue((int)d[1], out var hit))
                        {
                            var dv = (float[])d[3];
                            var att = PlayerCharacter((int)d[5]);
                            // Damage from a client is kept within 0 to 1000. The attacker is found
                            // from the sent actor number.
                            ApplyDamage(hit, Mathf.Clamp((float)d[2], 0f, 1000f), new Vector3(dv[0], dv[1], dv[2]), (float)d[4], att);
                        }
                        break;
                    case EvShot:
                        if (!IsHost && _npcs.TryGetValue((int)d[1], out var shooter) && shooter != null)
                        {
                            var o = (float[])d[2];
                            NpcProjectile.Spawn(shooter, new Vector3(o[0], o[1], o[2]),
                                                new Vector3(o[3], o[4], o[5]), authority: false);
                        }
                        break;
                    case EvWave:
                        // The host keeps its own wave state and ignores EvWave.
                        if (!IsHost) WaveReceive(d);
                        break;
                    case EvPlayerHit:
                    {
                        // Nur der Besitzer der Spielerfigur verarbeitet den Treffer.
                        var view = PhotonNetwork.GetPhotonView((int)d[6]);
                        // Only the machine that owns the hit player's view applies the hit.
                        var c = view != null ? view.GetComponent<Character>() : null;
                        if (c == null || !view.IsMine) break;
                        var dv = (float[])d[3];
                        ApplyPlayerHit(c, (float)d[1], (string)d[2], new Vector3(dv[0], dv[1], dv[2]), (float)d[4], (float)d[5]);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/NPC] Nachricht {d[0]}: {e.Message}"); }
        }

        /// <summary>Spielerfigur eines Photon-Akteurs (keine Bots, keine Zombies).</summary>
        private static Character PlayerCharacter(int actor)
        {
            // The first human, non-zombie character owned by the actor. null if there is none.
            foreach (var ch in Character.AllCharacters)
                if (ch != null && ch.photonView != null && ch.photonView.OwnerActorNr == actor
                    && !ch.isBot && !ch.isZombie) return ch;
            return null;
        }

        private void FlushPendingSpawns()
        {
            // Payloads wait while no client run is active.
            if (!Running) return;
            // Scans backwards so that entries can be removed while scanning.
            for (int i = _pendingSpawns.Count - 1; i >= 0; i--)
            {
                var d = _pendingSpawns[i];
                int id = (int)d[1];
                var typeId = (string)d[2];
                var pos = (float[])d[3];
                int viewId = (int)d[4];
                int spawnIndex = (int)d[5];
                string mapId = (string)d[6];
                // Payloads for another map are discarded.
                if (Map == null || !string.Equals(Map.Id ?? "", mapId, StringComparison.Ordinal)) { _pendingSpawns.RemoveAt(i); continue; } // nicht mehr diese Karte – abräumen
                var type = Map.Npcs?.Types.FirstOrDefault(t => string.Equals(t.Id, typeId, StringComparison.OrdinalIgnoreCase));
                // Types the local map does not know are discarded with a warning.
                if (type == null) { _pendingSpawns.RemoveAt(i); Warn($"Typ '{typeId}' vom Host fehlt in der Karte."); continue; }
                ForgeNpc n;
                if (viewId != 0)
                {
                    var view = PhotonNetwork.GetPhotonView(viewId);
                    // An entry whose view is not there yet stays for the next frame.
                    if (view == null) continue;   // PhotonView noch nicht da – nächster Versuch
                    n = AttachZombie(view.gameObject, id, type);
                }
                else
                {
                    // An entry whose model is not loaded yet stays for the next frame.
                    if (ModelLibrary.Find(type.Body) == null) continue;   // Modell noch nicht geladen – nächster Versuch
                    n = CreateModelNpc(id, type, new Vector3(pos[0], pos[1], pos[2]), pos[3]);
                    // A failed build is discarded.
                    if (n == null) { _pendingSpawns.RemoveAt(i); continue; }
                }
                n.SpawnIndex = spawnIndex;
                n.Home = new Vector3(pos[0], pos[1], pos[2]);
                // Removed only after a body was attached or built.
                _pendingSpawns.RemoveAt(i);
            }
        }

        // Spät Zugestiegene: Wellenstand, Merker und die vorhandenen Körper nachreichen.
        public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
        {
            // Only a running host replays state to a newcomer.
            if (!IsHost || !Running) return;
            WaveSend(newPlayer.ActorNumber);
            // Wave state and flags go to the newcomer before the bodies.
            FlagsSend(newPlayer.ActorNumber);
            foreach (var n in _npcs.Values)
            {
                if (n == null) continue;
                var p = n.transform.position;
                int view = n.IsZombie && n.Zombie != null ? n.Zombie.photonView.ViewID : 0;
                // Sends the current position and yaw, not the spawn spot, so the newcomer builds
                // each body where it stands.
                Send(EvSpawn, new object[] { n.Id, n.Type.Id, new float[] { p.x, p.y, p.z, n.IsZombie ? n.transform.eulerAngles.y : n.LocalYaw },
                                             view, n.SpawnIndex, Map?.Id ?? "" },
                     new RaiseEventOptions { TargetActors = new[] { newPlayer.ActorNumber } }, true);
            }
        }
        public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
        {
            // The new host continues above the highest known id, so new NPCs never reuse an
            // existing id.
            if (IsHost) _nextId = Math.Max(_nextId, _npcs.Keys.DefaultIfEmpty(0).Max() + 1);
            // Wave state is taken over from the values mirrored from the old master.
            if (IsHost && Running) WavesResume();
        }
        /// <summary>
        /// Required by the room callback interface. Nothing to do here.
        /// </summary>
        public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) { }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, Hashtable changedProps) { }
    }
}
