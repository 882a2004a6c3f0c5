/*
 * Runs the host-side wave mode: a countdown, fight rounds fed from a queue, pauses that heal and
 * revive, and a delayed victory. WavesStart sets the countdown, and HostTick calls WavesTick every
 * host frame to move between phases. StartWave fills _waveQueue from WaveContent; Fight spawns
 * queued enemies one at a time, within the interval and the active limit, and ends when nothing is
 * queued and no wave enemy is alive. Phase, wave, total, remaining count and remaining time go out
 * as EvWave on every phase change and every two seconds. Clients only mirror them in WaveReceive,
 * and a new master rebuilds host state from those mirrored values in WavesResume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Npc
{
    // Wellen, Heilung/Wiederbeleben und Sieg – Teil des NpcManager.
    internal sealed partial class NpcManager
    {
        /// <summary>
        /// Sent over the network as a byte, so the order of the values must match on all machines.
        /// </summary>
        internal enum WavePhase : byte { None, Countdown, Fight, Pause, Won }

        /// <summary>
        /// The effect kind that marks a zone as a place where wave enemies appear.
        /// </summary>
        internal const string WaveZoneKind = "wavespawn";

        /// <summary>
        /// Set only while the host runs waves. WavesTick does nothing while this is null.
        /// </summary>
        private WavesSpec _waves;
        /// <summary>
        /// The clamped countdown length. It is reused to keep the countdown full while the match
        /// has not started.
        /// </summary>
        private float _startDelay;
        /// <summary>
        /// The earliest time the next queued enemy may spawn.
        /// </summary>
        private float _nextWaveSpawn;
        /// <summary>
        /// The time of the next periodic EvWave, which refreshes the remaining time on clients.
        /// </summary>
        private float _nextWaveSend;
        /// <summary>
        /// The time at which Victory runs after the last wave.
        /// </summary>
        private float _wonAt;
        /// <summary>
        /// Makes sure Victory runs only once per win.
        /// </summary>
        private bool _winSent;
        /// <summary>
        /// Enemies still to spawn this wave, each with its zone number (0 means any zone). It is
        /// consumed from the front.
        /// </summary>
        private readonly List<(NpcTypeSpec type, int zone)> _waveQueue = new List<(NpcTypeSpec, int)>();

        private void WavesStart(WavesSpec spec)
        {
            // Stopping first resets the queue and the win state, so a restart never mixes with an
            // old run.
            WavesStop();
            if (spec == null || !spec.Enabled) return;
            _waves = spec;
            // -1 means endless. Otherwise the total is the number of listed waves, else the auto
            // count, else 10, and at least 1. Example: an empty list with an auto count of 5 gives
            // 5 waves.
            WaveTotal = spec.Endless ? -1
                : Math.Max(1, spec.List != null && spec.List.Count > 0 ? spec.List.Count : (spec.Auto != null ? spec.Auto.Count : 10));
            Wave = 0;
            // The countdown is at least 3 seconds.
            _startDelay = Mathf.Max(3f, spec.StartDelay);
            // SetPhase also sends the new phase to the clients.
            SetPhase(WavePhase.Countdown, Time.time + _startDelay);
            Plugin.Log.LogInfo($"[Forge/NPC] Wellen: {(WaveTotal < 0 ? "endlos" : WaveTotal + " Wellen")}, " +
                               $"Start in {spec.StartDelay:0} s, Pause {spec.Pause:0} s, " +
                               $"Heilung {spec.Heal:0.##}, Wiederbeleben {(spec.Revive ? "an" : "aus")}.");
        }

        /// <summary>
        /// Does not broadcast by itself. Callers that need the clients to see phase None send
        /// afterwards, as WaveCommand "stop" does.
        /// </summary>
        private void WavesStop()
        {
            _waves = null;
            _waveQueue.Clear();
            _winSent = false;
            Phase = WavePhase.None;
            Wave = 0;
            WaveLeft = 0;
        }

        /// <summary>
        /// The end time is an absolute Time.time, with 0 for Fight. WaveSend turns it into
        /// remaining seconds.
        /// </summary>
        private void SetPhase(WavePhase phase, float ends)
        {
            Phase = phase;
            WaveEnds = ends;
            PhaseSince = Time.time;
            // Every phase change reaches the clients right away instead of waiting for the
            // two-second refresh.
            WaveSend();
        }

        /// <summary>Host-Takt: Wartezeit herunterzählen, Runde starten, Gegner nachschieben,
        /// Restzahl pflegen und aufs Siegbild gehen.</summary>
        private void WavesTick(float now)
        {
            // Only the host that started or resumed the waves has a spec. Everyone else returns
            // here.
            if (_waves == null) return;
            switch (Phase)
            {
                // While the match has not started, the end keeps being pushed forward by the full
                // delay, so the countdown only runs once the match is under way.
                case WavePhase.Countdown:
                    // Erst der Match-Start, dann die erste Welle.
                    if (!MatchGo()) WaveEnds = now + _startDelay;
                    else if (now >= WaveEnds) StartWave(Wave + 1);
                    break;
                case WavePhase.Pause:
                    // After a pause, the next wave starts as soon as its end time passes.
                    if (now >= WaveEnds) StartWave(Wave + 1);
                    break;
                case WavePhase.Fight:
                {
                    // All living NPCs count toward the active limit, but only wave enemies count
                    // toward the remaining number.
                    int alive = 0, fromWaveAlive = 0;
                    foreach (var kv in _npcs)
                    {
                        var n = kv.Value;
                        if (n == null || n.St == ForgeNpc.State.Dead) continue;
                        alive++;
                        if (n.FromWave) fromWaveAlive++;
                    }
                    // Uses the map's MaxActive, or 24 if none is set, and at least 1.
                    int active = Math.Max(1, Map?.Npcs?.MaxActive ?? 24);
                    // At most one enemy per tick, spaced by the larger of the send interval and
                    // the wave interval.
                    if (_waveQueue.Count > 0 && now >= _nextWaveSpawn && alive < active)
                    {
                        _nextWaveSpawn = now + Mathf.Max(SendInterval, _waves.Interval);
                        var (type, zone) = _waveQueue[0];
                        _waveQueue.RemoveAt(0);
                        var (pos, yaw) = WaveSpawnPoint(zone);
                        var spawned = SpawnHost(type, pos, yaw, -1);
                        // Counted right away, so the remaining number stays correct in the same
                        // tick. A failed spawn is lost from the queue.
                        if (spawned != null) { spawned.FromWave = true; fromWaveAlive++; }
                    }
                    // Remaining = still queued + wave enemies alive. It is broadcast only when it
                    // changes.
                    int left = _waveQueue.Count + fromWaveAlive;
                    if (left != WaveLeft) { WaveLeft = left; WaveSend(); }
                    // A wave with no content also ends on its first fight tick.
                    if (left == 0) EndWave();
                    break;
                }
                case WavePhase.Won:
                    // After the short delay from EndWave, Victory runs exactly once.
                    if (!_winSent && now >= _wonAt) { _winSent = true; Victory(); }
                    break;
            }
            // Refreshes the remaining time for clients every two seconds in every phase.
            if (now >= _nextWaveSend) { _nextWaveSend = now + 2f; WaveSend(); }   // Restzeit fortschreiben
        }

        private void StartWave(int n)
        {
            // The wave number is set before WaveContent, which uses it for choosing and seeding.
            Wave = n;
            _waveQueue.Clear();
            _waveQueue.AddRange(WaveContent(n));
            // The first enemy may appear on the next fight tick.
            _nextWaveSpawn = Time.time;
            WaveLeft = _waveQueue.Count;
            if (_waveQueue.Count == 0) Warn($"Welle {n}: keine Gegner – gibt es feindliche Typen?");
            SetPhase(WavePhase.Fight, 0f);
            // The log groups enemies by type and zone, with zones 1 to 26 shown as letters A to Z.
            Plugin.Log.LogInfo($"[Forge/NPC] Welle {n}{(WaveTotal > 0 ? "/" + WaveTotal : "")}: " +
                               $"{_waveQueue.Count} Gegner ({string.Join(", ", _waveQueue.GroupBy(t => t.type.Id + (t.zone > 0 ? "@" + (char)('A' + Mathf.Clamp(t.zone, 1, 26) - 1) : "")).Select(g => g.Count() + "× " + g.Key))}).");
        }

        private void EndWave()
        {
            // Anything still queued is dropped when the wave ends.
            _waveQueue.Clear();
            // Only a finite run can be won. Endless runs (total -1) always go to a pause.
            if (WaveTotal > 0 && Wave >= WaveTotal)
            {
                // Victory follows 3 seconds later, which gives clients time to show the won phase.
                _wonAt = Time.time + 3f;
                SetPhase(WavePhase.Won, _wonAt);
                Plugin.Log.LogInfo($"[Forge/NPC] Alle {WaveTotal} Wellen überstanden.");
            }
            else
            {
                // The pause is at least 3 seconds. Healing and reviving happen once, at its start.
                SetPhase(WavePhase.Pause, Time.time + Mathf.Max(3f, _waves.Pause));
                HealAndRevive();
            }
        }

        /// <summary>Runde zusammenstellen: benannte Gruppen der Welle oder die
        /// [waves.auto]-Formel, mit der Spielerzahl skaliert und gemischt.</summary>
        private List<(NpcTypeSpec type, int zone)> WaveContent(int n)
        {
            // Types come from the map's NPC section. Without one, the list is empty and no group
            // resolves.
            var types = Map?.Npcs?.Types ?? new List<NpcTypeSpec>();
            NpcTypeSpec Find(string id) => types.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
            // Counts human players who are not zombies, at least 1.
            int players = Math.Max(1, Character.AllCharacters.Count(c => c != null && !c.isBot && !c.isZombie));
            // Each extra player adds PerPlayer to the multiplier, and negative values count as 0.
            // Example: PerPlayer 0.5 with 3 players gives 2.0.
            float mult = 1f + Mathf.Max(0f, _waves.PerPlayer) * (players - 1);
            var groups = new List<(NpcTypeSpec type, int count, int zone)>();
            // The listed wave is used while n is within the list. A finite run past the list
            // repeats the last entry; an endless run past the list switches to the auto formula.
            if (_waves.List != null && _waves.List.Count > 0 && (n <= _waves.List.Count || !_waves.Endless))
            {
                foreach (var g in _waves.List[Mathf.Clamp(n - 1, 0, _waves.List.Count - 1)].Groups ?? new List<WaveGroupSpec>())
                {
                    var t = Find(g.Type);
                    if (t == null) { Warn($"Welle {n}: Typ '{g.Type}' gibt es nicht."); continue; }
                    // Negative zone numbers become 0, which means any zone.
                    groups.Add((t, g.Count, Mathf.Max(0, g.Zone)));
                }
            }
            else
            {
                var a = _waves.Auto ?? new WaveAutoSpec();
                // Uses the named auto types (unknown names are skipped without a warning), or else
                // every type with the "hostile" faction.
                var pool = (a.Types != null && a.Types.Count > 0
                    ? a.Types.Select(Find).Where(t => t != null)
                    : types.Where(t => t.Faction == "hostile")).ToList();
                if (pool.Count > 0)
                {
                    // total = round(max(1,Start) × max(1,Growth)^(n-1)), at least 1. Example:
                    // Start 4, Growth 1.5, wave 3 gives 4 × 2.25 = 9.
                    int total = Mathf.Max(1, Mathf.RoundToInt(Mathf.Max(1, a.Start) * Mathf.Pow(Mathf.Max(1f, a.Growth), n - 1)));
                    // The variety is capped by the pool size. Example: wave 1 uses 1 type, wave 3
                    // uses 2, wave 5 uses 3.
                    int variety = Mathf.Clamp(1 + (n - 1) / 2, 1, pool.Count);   // jede zweite Welle eine Sorte dazu
                    // Cycles through the first types of the pool in order, one enemy per group.
                    for (int i = 0; i < total; i++) groups.Add((pool[i % variety], 1, 0));
                }
            }
            var content = new List<(NpcTypeSpec type, int zone)>();
            foreach (var (type, count, zone) in groups)
                for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(count * mult)); i++) content.Add((type, zone));
            // The seed depends only on the wave number and the content size, so the same wave with
            // the same size shuffles the same way. WavesResume relies on this when it takes the
            // rest of the list.
            var rnd = new System.Random(n * 7919 + content.Count);
            // Shuffles by sorting on one random key per entry.
            return content.OrderBy(_ => rnd.Next()).ToList();
        }

        private (Vector3 pos, float yaw) WaveSpawnPoint(int zone)
        {
            // The order of preference is wave zones, then spawn points, then a spot around the
            // players.
            var zones = WaveZones(zone);
            if (zones.Count > 0)
            {
                var z = zones[UnityEngine.Random.Range(0, zones.Count)];
                var zp = PointInZone(z);
                // Blickrichtung auf den nächsten Spieler
                var near = Character.AllCharacters.Where(ForgeNpc.Valid)
                    .OrderBy(c => (c.Center - zp).sqrMagnitude).FirstOrDefault();
                // Faces the nearest valid character. If there is none, the direction is random.
                float fy = near != null ? LocalYawTo(zp, near.Center - zp) : UnityEngine.Random.Range(0f, 360f);
                return (zp, fy);
            }
            // Spawnpunkte (Wellen-Spawnpunkte bevorzugt)
            var points = _points.Where(p => p.wave).ToList();
            // Points marked for waves come first. Otherwise any spawn point is used.
            if (points.Count == 0) points = _points.ToList();
            if (points.Count > 0)
            {
                var p = points[UnityEngine.Random.Range(0, points.Count)];
                // An offset within the point's radius (at least 1 m), turned into the local
                // horizontal plane. It keeps the point's own facing.
                var off = UnityEngine.Random.insideUnitCircle * Mathf.Max(1f, p.radius);
                return (p.pos + ForgeUp.RotAt(p.pos) * new Vector3(off.x, 0f, off.y), p.yaw);
            }
            // kein Punkt gesetzt: irgendwo um die Spieler herum
            var alive = Character.AllCharacters.Where(ForgeNpc.Valid).ToList();
            // With no spawn points, the spot is 20 to 30 m out horizontally and 5 m up from a
            // random valid character, or from the origin. The enemy faces back toward that spot.
            var at = alive.Count > 0 ? alive[UnityEngine.Random.Range(0, alive.Count)].Center : Vector3.zero;
            var dv = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(20f, 30f);
            var pos = at + ForgeUp.RotAt(at) * new Vector3(dv.x, 5f, dv.y);
            return (pos, LocalYawTo(pos, at - pos));
        }

        /// <summary>Yaw im lokalen Rahmen zum Ziel.</summary>
        private static float LocalYawTo(Vector3 from, Vector3 dir)
        {
            // Turns the direction into the local frame of the up direction at from, and flattens
            // it there.
            var local = Quaternion.Inverse(ForgeUp.RotAt(from)) * dir; local.y = 0f;
            // The tiny forward bias keeps LookRotation away from a zero vector when the target is
            // straight above, straight below or at the same spot. The result is a yaw in degrees.
            return Quaternion.LookRotation(local + Vector3.forward * 0.001f).eulerAngles.y;
        }

        /// <summary>Wellenzonen: aktive Zonen mit der Wirkung „wavespawn“; zone>0 wählt
        /// die mit dieser Nummer (gibt es keine, alle), 0 = irgendeine.</summary>
        internal static List<ForgeEffectZone> WaveZones(int zone)
        {
            // Only zones that are active and enabled and carry a wavespawn effect qualify.
            var all = ForgeEffectZone.Active.Where(z => z != null && z.isActiveAndEnabled
                && z.Effects != null && z.Effects.Any(e => e != null && string.Equals(e.Kind, WaveZoneKind, StringComparison.OrdinalIgnoreCase))).ToList();
            // Zone 0 or below accepts any of them.
            if (zone <= 0) return all;
            // The zone number is the effect amount, rounded and at least 1, so an amount of 0
            // counts as zone 1.
            var exact = all.Where(z => z.Effects.Any(e => e != null && string.Equals(e.Kind, WaveZoneKind, StringComparison.OrdinalIgnoreCase)
                                                       && Mathf.Max(1, Mathf.RoundToInt(e.Amount)) == zone)).ToList();
            // If no zone has the number, any wave zone is used, so a wrong number still spawns.
            return exact.Count > 0 ? exact : all;
        }

        private static Vector3 PointInZone(ForgeEffectZone z)
        {
            var b = z.Bounds;
            // Where ForgeUp.InField holds at the zone centre, points are tried anywhere inside the
            // bounds and dropped along the local up direction.
            if (ForgeUp.InField(b.center))
            {
                for (int i = 0; i < 20; i++)
                {
                    var p = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x),
                                        UnityEngine.Random.Range(b.min.y, b.max.y),
                                        UnityEngine.Random.Range(b.min.z, b.max.z));
                    // Points outside the outline, or outside the sphere for sphere zones, are
                    // skipped.
                    if (z.Outline != null && z.Outline.Length >= 6
                        && !ForgePolygonMask.Contains(z.Outline, p.x, p.z)) continue;
                    if (z.Sphere && !z.Inside(p)) continue;
                    var up = ForgeUp.At(p);
                    // Casts down along the local up direction, for the bounds diagonal plus 60 m,
                    // against terrain.
                    if (Physics.Raycast(p, -up, out var hit, b.size.magnitude + 60f,
                                        HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                        return hit.point;
                }
            }
            // Up to 20 tries casting straight down from 2 m above the top of the bounds.
            for (int i = 0; i < 20; i++)
            {
                var p = new Vector3(UnityEngine.Random.Range(b.min.x, b.max.x),
                                    b.max.y + 2f, UnityEngine.Random.Range(b.min.z, b.max.z));
                if (z.Outline != null && z.Outline.Length >= 6
                    && !ForgePolygonMask.Contains(z.Outline, p.x, p.z)) continue;
                // For sphere zones, the column is tested at the centre height before the cast and
                // the hit point after it.
                if (z.Sphere && !z.Inside(new Vector3(p.x, b.center.y, p.z))) continue;
                if (Physics.Raycast(p, Vector3.down, out var hit, b.size.y + 60f,
                                    HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    if (!z.Sphere || z.Inside(hit.point)) return hit.point;
            }
            // Keine Stelle gefunden: Zonengrund in der Mitte
            return new Vector3(b.center.x, b.min.y, b.center.z);
        }

        /// <summary>Zwischen den Runden: Tote neben einem lebenden Spieler wiederbeleben,
        /// Bewusstlose aufwecken (beides nur mit Revive), alle anderen heilen.</summary>
        private void HealAndRevive()
        {
            // Humans with a PhotonView only. Bots and zombies are left as they are.
            var wheels = Character.AllCharacters.Where(c => c != null && !c.isBot && !c.isZombie && c.photonView != null).ToList();
            // The first player who is alive and not fully passed out is the anchor for revives.
            // Without one, nobody is revived.
            var safe = wheels.FirstOrDefault(c => !c.data.dead && !c.data.fullyPassedOut);
            foreach (var c in wheels)
            {
                try
                {
                    if (c.data.dead)
                    {
                        // With revive off, or with nobody standing, the dead stay dead.
                        if (!_waves.Revive || safe == null) continue;   // nur neben einem Lebenden
                        var up = ForgeUp.At(safe.Center);
                        // Within 1.5 m of the anchor in its horizontal plane, and 1 m up.
                        var pos = safe.Center + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere * 1.5f, up) + up;   // neben dem Lebenden
                        ForgeWarp.Revive(c, pos, false);
                    }
                    else if (c.data.fullyPassedOut || c.data.passedOut)
                    {
                        // Passed-out players get up only with revive on. Otherwise they are
                        // neither woken nor healed.
                        if (_waves.Revive) c.photonView.RPC(nameof(Character.ReviveCharacter), RpcTarget.All, false);
                    }
                    else HealPlayer(c, Mathf.Clamp01(_waves.Heal));
                }
                catch (Exception e) { Warn("Wiederbeleben/Heilen: " + e.Message); }
            }
        }

        private void Victory()
        {
            // Ohne Wellen-Spielmodus: nur den Merker setzen, die Runde läuft weiter.
            if (!WavesMode)
            {
                // SetFlag also broadcasts the flag, so every machine sees the win.
                SetFlag("waves_won", true);
                Plugin.Log.LogInfo("[Forge/NPC] Wellen überstanden – Merker „waves_won“ gesetzt (kein Zombie-Überleben, die Runde läuft weiter).");
                return;
            }
            // Testlauf aus dem Editor: kein Rundenende.
            if (LaunchPlan.FlightMode == "edit")
            {
                // A flight started from the editor ends with the log entry only.
                Plugin.Log.LogInfo("[Forge/NPC] Sieg (Testlauf aus dem Editor – Runde läuft weiter).");
                return;
            }
            bool won = false;
            // If declaring a team winner throws, it counts as not won, and the forced win below is
            // used.
            try { won = TeamMatch.DeclareWinner(team: 0, why: "waves"); } catch (Exception e) { Warn("Wellensieg melden: " + e.Message); }
            if (won) return;
            // Sonst: Sieg für alle auslösen
            var me = Character.localCharacter;
            // Sends the game's forced-win call to everyone from the local character's view.
            // Without a local character, nothing happens.
            if (me != null) me.photonView.RPC("RPCEndGame_ForceWin", RpcTarget.All);
        }

        private bool WavesMode
        {
            get
            {
                try
                {
                    // No map, or a failure while resolving the game, counts as not wave mode.
                    if (Map == null) return false;
                    var game = GameSpec.Resolve(Map, out _);
                    return game.Engine == "waves" || game.Mode == "defend";
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Waves start with the run only if the spec is enabled, set to auto-start, and the game is
        /// a waves or objective game. Otherwise they wait for the "waves" action.
        /// </summary>
        private bool WavesAutoStart(WavesSpec spec) => spec != null && spec.Enabled && spec.AutoStart && (WavesMode || ObjectiveMode);

        private bool ObjectiveMode
        {
            get { try { return Map != null && GameSpec.Resolve(Map, out _).Engine == "objective"; } catch { return false; } }
        }

        /// <summary>True, wenn der Match-Start gilt. Kein laufendes Match im Raum heißt:
        /// sofort.</summary>
        private static bool MatchGo()
        {
            try
            {
                var room = SessionState.Room;
                // No session room, or a room that is not running, means go right away. A failure
                // also means go.
                if (room == null || room.Phase != SessionPhase.Running) return true;
                return StartCountdown.MatchStarted(room, out _);
            }
            catch { return true; }
        }

        /// <summary>Aktion „waves“: Wellen im Lauf starten. Läuft schon eine Runde, bleibt
        /// sie. Sind die Wellen der Karte abgeschaltet, laufen sie mit eingeschalteter Kopie.</summary>
        internal void WavesTrigger()
        {
            // Only a running host can start waves.
            if (!IsHost || !Running) return;
            // While any wave phase is active, the trigger does nothing, so repeated triggers do
            // not restart the run.
            if (_waves != null && Phase != WavePhase.None)
            {
                Plugin.Log.LogInfo($"[Forge/NPC] Aktion „waves“: Wellen laufen schon (Welle {Wave}) – nichts neu gestartet.");
                return;
            }
            var spec = Map?.Npcs?.Waves ?? new WavesSpec();
            // A disabled spec is copied before it is turned on, so the map's own spec stays
            // disabled.
            if (!spec.Enabled) { spec = JsonCloneWaves(spec); spec.Enabled = true; }
            WavesStart(spec);
        }

        /// <summary>
        /// A deep copy through JSON. Only members that Json.NET serializes are carried over.
        /// </summary>
        private static WavesSpec JsonCloneWaves(WavesSpec s) =>
            JsonConvert.DeserializeObject<WavesSpec>(JsonConvert.SerializeObject(s));

        /// <summary>Master-Wechsel: der Neue übernimmt die Wellenrechnung an der Stelle,
        /// an der der alte im Puls stand. NPCs ohne Spawnpunkt zählen als Wellengegner.</summary>
        private void WavesResume()
        {
            // Runs on a host that had no wave state of its own, but mirrored a phase other than
            // None from the old master.
            if (_waves != null || Phase == WavePhase.None) return;
            // Takes the map's spec, or a default one.
            _waves = Map?.Npcs?.Waves ?? new WavesSpec();
            _startDelay = Mathf.Max(3f, _waves.StartDelay);
            int fromWaveAlive = 0;
            // Every living NPC without a spawn point counts as a wave enemy. This includes editor
            // spawns and boss helpers.
            foreach (var n in _npcs.Values)
                if (n != null && n.SpawnIndex < 0 && n.St != ForgeNpc.State.Dead)
                { n.FromWave = true; fromWaveAlive++; }
            _waveQueue.Clear();
            if (Phase == WavePhase.Fight)
            {
                // Example: 7 announced as remaining with 4 enemies alive gives 3 more to queue.
                // They are taken from a freshly built list for the same wave.
                int rest = Mathf.Max(0, WaveLeft - fromWaveAlive);   // die angekündigte Restzahl
                _waveQueue.AddRange(WaveContent(Wave).Take(rest));
                _nextWaveSpawn = Time.time;
            }
            // A run that was already won declares victory 1 second later.
            if (Phase == WavePhase.Won) _wonAt = Time.time + 1f;
            Plugin.Log.LogInfo($"[Forge/NPC] Master-Wechsel: Wellen laufen weiter (Phase {Phase}, Welle {Wave}, " +
                               $"{fromWaveAlive} Gegner da, {_waveQueue.Count} folgen).");
            // Sends the new host's state so the clients line up with it.
            WaveSend();
        }

        private void WaveSend(int actor = 0)
        {
            // Only the host sends. The remaining time goes as seconds, so each receiver rebases it
            // on its own clock.
            if (!IsHost) return;
            float rest = Mathf.Max(0f, WaveEnds - Time.time);
            // Goes to one actor when given (a late joiner), otherwise to everyone else.
            Send(EvWave, new object[] { (byte)Phase, Wave, WaveTotal, WaveLeft, rest },
                 actor > 0 ? new RaiseEventOptions { TargetActors = new[] { actor } } : new RaiseEventOptions { Receivers = ReceiverGroup.Others }, true);
        }

        private void WaveReceive(object[] d)
        {
            // Data from index 1: phase, wave, total, remaining and remaining seconds.
            var phase = (WavePhase)(byte)d[1];
            // Resets the phase start only when the phase really changes, so the periodic refresh
            // does not restart it.
            if (phase != Phase) PhaseSince = Time.time;
            Phase = phase;
            Wave = (int)d[2];
            WaveTotal = (int)d[3];
            WaveLeft = (int)d[4];
            // Turns remaining seconds back into a local end time.
            WaveEnds = Time.time + (float)d[5];
        }

        /// <summary>Konsole: wave start | next | stop (Host).</summary>
        internal string WaveCommand(string cmd)
        {
            // Host only, and only while NPCs run. Both rules throw for the console to report.
            if (!IsHost) throw new InvalidOperationException("Nur der Host.");
            if (!Running) throw new InvalidOperationException("NPCs laufen nicht – erst editor.playHere.");
            switch (cmd)
            {
                case "start":
                    var spec = Map?.Npcs?.Waves ?? new WavesSpec();
                    // Restarts even while waves are running, because WavesStart stops the old run
                    // first.
                    WavesStart(spec);
                    // Cuts the countdown to half a second, but WavesTick still holds it until the
                    // match has started.
                    if (Phase == WavePhase.Countdown) WaveEnds = Time.time + 0.5f;
                    return "gestartet";
                case "next":   // lebende Wellengegner besiegen, Warteschlange leeren
                    // Defeats the living wave enemies through Kill, so drops and respawns happen
                    // as usual.
                    foreach (var n in _npcs.Values.Where(n => n != null && n.FromWave && n.St != ForgeNpc.State.Dead).ToList())
                        Kill(n, null);
                    // With an empty queue and no living wave enemies, a running fight ends on the
                    // next tick.
                    _waveQueue.Clear();
                    // In countdown or pause, the next wave starts on the next tick.
                    if (Phase == WavePhase.Countdown || Phase == WavePhase.Pause) WaveEnds = Time.time;   // gleich weiter
                    return "weiter";
                case "stop":
                    WavesStop();
                    // WavesStop does not broadcast, so phase None is sent here.
                    WaveSend();
                    return "beendet";
                default: throw new ArgumentException("cmd: start | next | stop");
            }
        }
    }
}
