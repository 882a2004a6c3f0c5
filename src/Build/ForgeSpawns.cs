using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Build
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Spawnpunkte der Karte: jeder Punkt aus dem Plan wird ein SpawnPoint unter einem eigenen Wurzelobjekt und in die Spawn-Liste des Spiels gelegt. Beim Start setzt der Client die Startposition auf den Punkt, den ihm Modus, Rang und gegebenenfalls seine Mannschaft zuweisen.
    /// Ohne Spawnpunkte im Plan bleiben die Spawnpunkte des Spiels unangetastet.
    /// </summary>
    internal static class ForgeSpawns
    {
        /// <summary>
        /// Our own points in plan order: slot i is Ours[i], and its SpawnPoint.index is i + 1.
        /// </summary>
        private static readonly List<SpawnPoint> Ours = new List<SpawnPoint>();

        /// <summary>
        /// Game spawn points taken out of SpawnPoint.allSpawnPoints by Sync. Clear puts them back,
        /// each at most once.
        /// </summary>
        private static readonly List<SpawnPoint> Removed = new List<SpawnPoint>();

        private static Transform _root;

        internal static bool LegacyFreeSpot;

        /// <summary>
        /// Cached permutations, keyed by room name, point count and team. The key always includes
        /// the room name, so two rooms never share an order.
        /// </summary>
        private static readonly Dictionary<string, int[]> Shuffles = new Dictionary<string, int[]>(StringComparer.Ordinal);

        private static SpawnSpec _spec;

        private static TeamsSpec _synced;
        /// <summary>
        /// The active map's teams take precedence. Without an active map, the teams of the map last
        /// passed to Sync apply.
        /// </summary>
        private static TeamsSpec TeamsBlock => RuntimeGenerator.ActiveMap != null ? RuntimeGenerator.ActiveMap.Teams : _synced;

        /// <summary>
        /// Ours[0] is also checked because a destroyed Unity object compares equal to null. Once
        /// the root is gone, the points no longer count as active.
        /// </summary>
        internal static bool Active => _spec != null && _spec.Points.Count > 0 && Ours.Count > 0 && Ours[0] != null;

        internal static int Count => Active ? Ours.Count : 0;

        internal static string FormatPos(Vector3 p) => TerrainBuilder.Fmt(p);

        internal static string Mode => _spec?.Mode ?? "order";

        internal static Transform PointTransform(int index) =>
            index >= 0 && index < Ours.Count && Ours[index] != null ? Ours[index].transform : null;

        /// <summary>Erzeugt die Punkte der Karte und macht sie zu den Spawnpunkten der Partie. Bei einer Biom-Karte kommen die Punkte aus <see cref="BiomeTemplate.StartSpawns"/>.</summary>
        internal static void Sync(PeakMap map, BuildReport report = null)
        {
            var spec = map?.Spawns;
            if (map != null && map.IsBiome)
                spec = BiomeTemplate.StartSpawns(map);
            int want = spec?.Points?.Count ?? 0;
            // Ist das Wurzelobjekt verschwunden, gelten auch die gemerkten Punkte nicht mehr.
            if (_root == null) { Ours.Clear(); Removed.Clear(); }
            // An empty plan restores the game's spawn points.
            if (want == 0) { Clear(); return; }
            _spec = spec;

            _synced = map.Teams;
            if (_root == null) _root = new GameObject("LorviNex_Spawns").transform;

            // Die Spawnpunkte des Spiels, die nicht zu unseren gehören, aus der Liste nehmen und merken, damit Clear sie wieder einträgt.
            foreach (SpawnPoint sp in SpawnPoint.allSpawnPoints.ToList())
                if (sp != null && !Ours.Contains(sp))
                {
                    SpawnPoint.allSpawnPoints.Remove(sp);
                    if (!Removed.Contains(sp)) Removed.Add(sp);
                }
            SpawnPoint.allSpawnPoints.RemoveAll(sp => sp == null);

            // Surplus points from a larger earlier plan are destroyed. The remaining ones are
            // reused, so existing references stay valid.
            while (Ours.Count > want)
            {
                var sp = Ours[Ours.Count - 1];
                Ours.RemoveAt(Ours.Count - 1);
                SpawnPoint.allSpawnPoints.Remove(sp);
                if (sp != null) UnityEngine.Object.Destroy(sp.gameObject);
            }
            for (int i = 0; i < want; i++)
            {
                var p = spec.Points[i];
                if (i >= Ours.Count || Ours[i] == null)
                {
                    var go = new GameObject("Spawn " + (i + 1));
                    go.transform.SetParent(_root, false);
                    var sp = go.AddComponent<SpawnPoint>();
                    if (i < Ours.Count) Ours[i] = sp; else Ours.Add(sp);
                }
                var t = Ours[i].transform;
                t.name = "Spawn " + (i + 1);
                t.position = TerrainBuilder.Vec(p.Pos);
                t.rotation = Quaternion.Euler(0f, p.Yaw, 0f);
                // The index is 1-based. TryTarget derives the slot back as index - 1.
                Ours[i].index = i + 1;
                // Registrieren, was neu kommt: so steht es in der Liste, gleichgültig wann der Plan geladen und der Bau gestartet wird.
                if (!SpawnPoint.allSpawnPoints.Contains(Ours[i]))
                    SpawnPoint.allSpawnPoints.Add(Ours[i]);
            }
            // The point count and teams may have changed, so cached orders for the previous plan
            // must not be reused.
            Shuffles.Clear();
            report?.Info($"{want} eigene Spawnpunkt(e), Modus {Mode}; {Removed.Count} Spawnpunkte des Spiels abgeschaltet." + TeamSummary());
        }

        private static string TeamSummary()
        {
            if (TeamsBlock?.List == null || TeamsBlock.List.Count == 0) return "";
            var parts = new List<string>();
            for (int t = 0; t < TeamsBlock.List.Count; t++)
            {
                var pts = TeamPoints(t);
                if (pts.Count > 0) parts.Add($"Team {t} → Spawn " + string.Join(", ", pts.Select(i => (i + 1).ToString(CultureInfo.InvariantCulture))));
            }
            return parts.Count > 0 ? " Team-Spawns (gelten nur im Teamspiel): " + string.Join("; ", parts) + "." : "";
        }

        internal static void Clear()
        {
            foreach (var sp in Ours)
            {
                SpawnPoint.allSpawnPoints.Remove(sp);
                if (sp != null) UnityEngine.Object.Destroy(sp.gameObject);
            }
            Ours.Clear();
            foreach (var sp in Removed)
                if (sp != null && !SpawnPoint.allSpawnPoints.Contains(sp))
                    SpawnPoint.allSpawnPoints.Add(sp);
            Removed.Clear();
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _spec = null;
            _synced = null;
            Shuffles.Clear();
        }

        /// <summary>Rang des Spielers unter allen Spielern, nach Actor-Nummer geordnet.</summary>
        internal static int Rank(int actorNumber)
        {
            try
            {
                var ids = PhotonNetwork.PlayerList?.Select(p => p.ActorNumber).OrderBy(a => a).ToList();
                if (ids != null && ids.Count > 0)
                {
                    int idx = ids.IndexOf(actorNumber);
                    if (idx >= 0) return idx;
                }
            }
            catch { }
            // Fallback when the player list is unavailable or the actor is not in it. Example:
            // actor 3 gets rank 2, and actor 0 gets 0 rather than -1.
            return Mathf.Max(0, actorNumber - 1);
        }

        /// <summary>
        /// Welchen Punkt der Spieler bekommt. Wer zu einer Mannschaft mit eigenen Punkten gehört, bleibt in deren Punkten. In der Reihenfolge gehen die Spieler die Punkte nacheinander durch, in der Durchmischung nach einer gewürfelten, auf allen Rechnern gleichen Reihenfolge, im Modus "together" stehen alle auf dem ersten Punkt.
        /// </summary>
        internal static int SlotFor(int actorNumber)
        {
            int n = Count;
            // Without active points, slot 0 is returned; TryPoint then finds no point.
            if (n == 0) return 0;
            if (TryTeam(actorNumber, out int team, out int pos, out var pts))
            {
                int m = pts.Count;
                switch (Mode)
                {
                    case "together":
                        return pts[0];
                    case "random":
                        // The permutation is per team, so teams with the same number of points
                        // still get different orders. Example: with 3 team points, team rank 4
                        // uses permutation entry 1.
                        return pts[Shuffle(m, team)[pos % m]];
                    default:
                        return pts[pos % m];
                }
            }
            int rank = Rank(actorNumber);
            switch (Mode)
            {
                case "together":
                    return 0;
                case "random":
                    return Shuffle(n)[rank % n];
                default:
                    // More players than points wrap around. Example: 3 points, rank 4 gets slot 1.
                    return rank % n;
            }
        }

        /// <summary>Zuordnung der Mannschaftsplätze zu den Spawnpunkten, mit der Partie gewürfelt und auf allen Rechnern dieselbe.</summary>
        private static int[] Shuffle(int n, int team = -1)
        {
            string room = "";
            try { room = PhotonNetwork.CurrentRoom?.Name ?? ""; } catch { }
            // Example key: room "R", 4 points, team 1 gives "R|4|t1". The seed is computed with
            // plain int arithmetic, so it wraps and is identical on every machine.
            string key = room + "|" + n + (team >= 0 ? "|t" + team : "");
            if (Shuffles.TryGetValue(key, out var it)) return it;
            int seed = 17;
            foreach (char c in key) seed = seed * 31 + c;
            var r = new System.Random(seed);
            var a = Enumerable.Range(0, n).ToArray();
            // Fisher–Yates shuffle. The same seed gives the same sequence, so every client derives
            // the same order.
            for (int j = n - 1; j > 0; j--)
            {
                int k = r.Next(j + 1);
                (a[j], a[k]) = (a[k], a[j]);
            }
            return Shuffles[key] = a;
        }

        /// <summary>Die Plätze einer Mannschaft, in derselben Reihenfolge auf jedem Rechner.</summary>
        internal static List<int> TeamPoints(int team)
        {
            var res = new List<int>();
            var list = TeamsBlock?.List;
            if (list == null || team < 0 || team >= list.Count || list[team]?.Spawns == null) return res;
            int n = Ours.Count;
            // Indices outside the current points and repeats are dropped, and the first occurrence
            // keeps its place. Example: Spawns [2, 0, 2, 9] with 3 points gives [2, 0].
            foreach (int i in list[team].Spawns)
                if (i >= 0 && i < n && !res.Contains(i)) res.Add(i);
            return res;
        }

        /// <summary>Sind für die Etappe <paramref name="stage"/> eigene Plätze darunter, sind es nur sie; sonst die ohne Etappenzuordnung. Gibt es auch die nicht, bleiben alle Plätze.</summary>
        internal static List<int> StagePoints(List<int> points, int stage)
        {
            var spec = _spec?.Points;
            if (spec == null || points == null) return points ?? new List<int>();
            // Points with Stage equal to the requested stage take precedence over points with no
            // stage. Points of other stages are used only when neither group exists.
            var mine = points.Where(i => i >= 0 && i < spec.Count && spec[i]?.Stage == stage).ToList();
            if (mine.Count > 0) return mine;
            var own = points.Where(i => i >= 0 && i < spec.Count && spec[i]?.Stage is null).ToList();
            return own.Count > 0 ? own : points;
        }

        /// <summary>Mannschaftsnummer, Rang darin und die Plätze der Mannschaft. Ohne Mannschaft mit eigenen Plätzen gibt es false zurück.</summary>
        internal static bool TryTeam(int actorNumber, out int team, out int teamRank, out List<int> points)
        {
            team = -1; teamRank = 0; points = null;
            if (TeamsBlock?.List == null || TeamsBlock.List.Count == 0 || !Active || !ForgeTeamPlay.MapTeams) return false;
            Player[] all;
            try { all = PhotonNetwork.PlayerList; } catch { return false; }
            if (all == null) return false;
            Player me = null;
            foreach (var q in all)
                if (q != null && q.ActorNumber == actorNumber) { me = q; break; }
            if (me == null) return false;
            int t = ForgeTeamPlay.TeamOf(me);
            if (t < 0) return false;
            var pts = TeamPoints(t);
            if (pts.Count == 0) return false;
            int rank = 0;
            foreach (var q in all)
                if (q != null && q.ActorNumber < actorNumber && ForgeTeamPlay.TeamOf(q) == t) rank++;
            team = t; teamRank = rank; points = pts;
            return true;
        }

        internal static int SpawnTeam(int actorNumber) => TryTeam(actorNumber, out int t, out _, out _) ? t : -1;

        internal static bool TryPoint(int actorNumber, out SpawnPoint point)
        {
            point = null;
            if (!Active) return false;
            int slot = SlotFor(actorNumber);
            point = slot < Ours.Count ? Ours[slot] : null;
            return point != null;
        }

        /// <summary>
        /// Layer names are looked up on each access. Only these three layers count as solid.
        /// </summary>
        private static int SolidMask => LayerMask.GetMask("Terrain", "Map", "Default");

        // Frei ist eine Stelle, wenn eine Kapsel in Körpergröße nirgends aneckt und die Stelle nicht im Inneren eines Körpers liegt.
        private static bool Free(Vector3 foot)
        {
            var up = ForgeUp.GravityAt(foot);
            // Capsule radius 0.35 with centres at 0.45 and 1.55 spans 0.10 to 1.90 along up. The
            // 0.10 gap keeps ground contact under the foot from counting as a collision.
            if (Physics.CheckCapsule(foot + up * 0.45f, foot + up * 1.55f, 0.35f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
            if (InsideSolid(foot + up * 1.0f, up)) return false;
            return true;
        }

        // Acht Richtungen in der Hüfthöhe: Fehlt in irgendeiner Richtung die Rückwand, liegt die Stelle außen und nicht im Körper.
        private static readonly Vector3[] InsideDirs = {
            new Vector3(0f,0f,1f), new Vector3(.7071f,0f,.7071f), new Vector3(1f,0f,0f), new Vector3(.7071f,0f,-.7071f),
            new Vector3(0f,0f,-1f), new Vector3(-.7071f,0f,-.7071f), new Vector3(-1f,0f,0f), new Vector3(-.7071f,0f,.7071f) };

        /// <summary>
        /// Height windows for the ring search around the spot: first within 1.2, then within 3
        /// along up.
        /// </summary>
        private static readonly float[] SameFloor = { 1.2f, 3f };

        private static bool InsideSolid(Vector3 p, Vector3 up)
        {
            bool back = Physics.queriesHitBackfaces;
            // queriesHitBackfaces is a global physics setting. It is restored in finally so other
            // raycasts are not affected, even on an exception.
            Physics.queriesHitBackfaces = true;
            try
            {
                foreach (var d0 in InsideDirs)
                    if (!BackFirst(p, Tangent(up, d0))) return false;
                return true;
            }
            finally { Physics.queriesHitBackfaces = back; }
        }

        // Der erste Treffer entscheidet: zeigt seine Normale vom Strahl weg, ist es eine Rückseite und die Stelle liegt innen.
        private static bool BackFirst(Vector3 p, Vector3 dir)
        {
            return Physics.Raycast(p, dir, out var h, 60f, SolidMask, QueryTriggerInteraction.Ignore)
                && Vector3.Dot(h.normal, dir) > 0f;
        }

        // Dreht eine waagrechte Richtung in die Ebene senkrecht zur örtlichen Aufwärtsrichtung.
        internal static Vector3 Tangent(Vector3 up, Vector3 flat)
        {
            // Shortcut for normal gravity. FromToRotation would give the identity anyway.
            if (up == Vector3.up) return flat;
            return Quaternion.FromToRotation(Vector3.up, up) * flat;
        }

        /// <summary>Die Stelle selbst, wenn frei, sonst eine freie Stelle darüber oder in der Umgebung. Findet sich keine, bleibt es bei der Stelle.</summary>
        internal static Vector3 FreeSpot(Vector3 foot, out bool moved)
        {
            moved = false;
            if (Free(foot)) return foot;
            moved = true;
            Vector3 up = ForgeUp.GravityAt(foot);
            // First, straight up at 0.5 to 2.5 above the spot.
            foreach (float dy in new[] { 0.5f, 1f, 1.5f, 2.5f })
                if (Free(foot + up * dy)) return foot + up * dy;
            // Altes Verhalten: ringsum von oben Boden suchen, gleich auf welcher Höhe.
            if (LegacyFreeSpot)
                for (float r = 1f; r <= 4f; r += 1f)
                    for (int k = 0; k < 12; k++)
                {
                    float a = k * 30f * Mathf.Deg2Rad;
                    Vector3 probe = foot + Tangent(up, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))) * r + up * 4f;
                    if (Physics.Raycast(probe, -up, out var h, 10f, SolidMask, QueryTriggerInteraction.Ignore))
                    {
                        // The 0.05 lift keeps the capsule check from hitting the floor that was
                        // just found.
                        Vector3 cand = h.point + up * 0.05f;
                        if (Free(cand)) return cand;
                    }
                }
            else
                // Ringsum nur Boden auf ungefähr derselben Höhe wie die Stelle suchen, erst in einem engen, dann in einem weiteren Höhenfenster.
                foreach (var window in SameFloor)
                    for (float r = 1f; r <= 4f; r += 1f)
                        for (int k = 0; k < 12; k++)
                        {
                            float a = k * 30f * Mathf.Deg2Rad;
                            Vector3 probe = foot + Tangent(up, new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))) * r;
                            if (FloorNear(probe, foot, up, window, out Vector3 floor) && Free(floor + up * 0.05f))
                                return floor + up * 0.05f;
                        }
            // If nothing is free, the original spot is returned and moved is reset, even though
            // candidates were tried.
            moved = false;
            return foot;
        }

        /// <summary>Der Boden unter dem Tastpunkt, dessen Höhe der Stelle am nächsten liegt und höchstens <paramref name="window"/> davon abweicht. Steile Flächen zählen nicht als Boden.</summary>
        private static bool FloorNear(Vector3 probe, Vector3 foot, Vector3 up, float window, out Vector3 floor)
        {
            floor = probe;
            // The ray starts window + 0.5 above the probe and is 2·window + 0.5 long, so it ends
            // window below. Example: window 1.2 starts at 1.7 and ends at -1.2.
            var hits = Physics.RaycastAll(probe + up * (window + 0.5f), -up, 2f * window + 0.5f, SolidMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            foreach (var h in hits)
            {
                // Normals less than 0.6 along up, steeper than about 53°, are walls or slopes, not
                // floor.
                if (Vector3.Dot(h.normal, up) < 0.6f) continue;
                // The distance is measured along up from the original spot, not from the probe.
                float d = Mathf.Abs(Vector3.Dot(h.point - foot, up));
                if (d <= window && d < best) { best = d; floor = h.point; }
            }
            return best < float.MaxValue;
        }

        /// <summary>Position, Blickrichtung und Platznummer des Spawnpunkts für den Spieler.</summary>
        internal static bool TryTarget(int actorNumber, out Vector3 position, out float yaw, out int slot) =>
            TryTarget(actorNumber, out position, out yaw, out slot, out _, out _);

        /// <summary>Wie TryTarget, dazu die Mannschaft und der Rang darin. Im Modus "together" werden die Spieler um den gemeinsamen Punkt herum verteilt, damit sie nicht ineinander stehen.</summary>
        internal static bool TryTarget(int actorNumber, out Vector3 position, out float yaw, out int slot, out int team, out int teamRank)
        {
            position = Vector3.zero; yaw = 0f; slot = -1; team = -1; teamRank = 0;
            if (!TryPoint(actorNumber, out var p)) return false;
            slot = p.index - 1;
            position = p.transform.position;
            yaw = p.transform.eulerAngles.y;
            bool tt = TryTeam(actorNumber, out team, out teamRank, out _);
            if (!tt) { team = -1; teamRank = 0; }
            if (Mode == "together")
            {
                // Rank 0 stays exactly on the point. Team members are spread by team rank,
                // everyone else by overall rank.
                int n = tt ? teamRank : Rank(actorNumber);
                if (n > 0)
                {
                    // Goldener Winkel, Abstand mit der Wurzel des Rangs: die Spieler verteilen sich gleichmäßig um den Punkt.
                    float a = n * 137.5f * Mathf.Deg2Rad;
                    // Example: rank 1 sits 1.6 away at 137.5°, rank 4 sits 3.2 away at 550°
                    // (190°).
                    float r = 1.6f * Mathf.Sqrt(n);
                    position += Tangent(ForgeUp.GravityAt(position), new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a))) * r;
                }
            }
            return true;
        }
    }
}
