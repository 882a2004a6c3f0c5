/*
 * Checks statically whether a goal position can be reached from a start position across the built
 * terrain. Run first samples ground points by casting rays down over every terrain spec that is
 * not a wall, and sorts them into 4 m buckets. It then floods outward from the snapped start. Each
 * dequeued point is linked to nearby sampled points and to lattice neighbours found by downward
 * raycasts, and the jump, climb and fall limits in Connected decide every link. The Reached flags
 * set on sampled nodes then split pieces into reachable and unreachable, and Nearest measures the
 * remaining gaps for bilingual hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// ReachValidator – erkundet vom Start aus alle Stellen, auf die man zu Fuß oder
    /// per Sprung gelangen kann. Danach steht fest, ob das Ziel erreichbar ist und
    /// ob Stücke der Skulptur gar nicht anzufahren sind. Rein statische Prüfung:
    /// die Levelgenerierung wird dabei nicht verändert.
    /// </summary>
    internal static class ReachValidator
    {
        /// <summary>
        /// Flood positions are deduplicated on this 2 m grid, anchored at the snapped start's x/z,
        /// so points rounding to the same cell count as one visit.
        /// </summary>
        private const float Lattice = 2f;
        /// <summary>
        /// Cap on dequeued flood points; reaching it ends the loop early and adds a search-limit
        /// hint.
        /// </summary>
        private const int MaxGroundNodes = 60000;
        internal const float DefaultClimb = 12f;     // am Stück überwindbare Höhe ohne Absatz
        /// <summary>
        /// Reused by every neighbour probe; only the first 12 hits of a probe are examined.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[12];
        private static int GroundMask => LayerMask.GetMask("Terrain", "Map");

        /// <summary>
        /// Walk probes the eight lattice neighbours one step away, which is 2 m straight or about
        /// 2.83 m diagonal.
        /// </summary>
        private static readonly (int, int)[] Walk =
        {
            (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)
        };
        /// <summary>
        /// Leap probes two steps away, 4 m straight or about 5.66 m diagonal, and is checked with a
        /// doubled jump distance.
        /// </summary>
        private static readonly (int, int)[] Leap =
        {
            (2, 0), (-2, 0), (0, 2), (0, -2), (2, 2), (2, -2), (-2, 2), (-2, -2)
        };

        /// <summary>
        /// Piece holds a terrain id, "boden" for untagged ground, or the labels "start"/"ziel"; the
        /// flood sets Reached.
        /// </summary>
        internal sealed class Node
        {
            internal Vector3 Pos;
            internal string Piece;
            internal bool Reached;
        }

        /// <summary>
        /// Nodes counts the sampled points plus start and goal. Reachable counts the reached
        /// samples, plus the start always, plus the goal if it was reached.
        /// </summary>
        internal sealed class Result
        {
            internal bool GoalReached;
            internal int Nodes;
            internal int Reachable;
            internal int GroundNodes;
            internal Vector3 Start, Goal;
            internal long Milliseconds;
            internal readonly List<string> ReachablePieces = new List<string>();
            internal readonly List<string> UnreachablePieces = new List<string>();
            internal readonly List<string> HintsDe = new List<string>();
            internal readonly List<string> HintsEn = new List<string>();
            internal List<string> Hints => Loc.En ? HintsEn : HintsDe;

            /// <summary>
            /// The two language lists always grow together; first puts the goal hint at the top of
            /// both.
            /// </summary>
            internal void AddHint(string de, string en, bool first = false)
            {
                if (first) { HintsDe.Insert(0, de); HintsEn.Insert(0, en); }
                else { HintsDe.Add(de); HintsEn.Add(en); }
            }
        }

        internal static Result Run(PeakMap map, Vector3 start, Vector3 goal,
            float jump = 3f, float climb = DefaultClimb, float fall = 8f)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = new Result { Start = start, Goal = goal };
            int mask = GroundMask;

            // 1) Bodenpunkte: Terrain im Zellraster abtasten
            var nodes = new List<Node>();
            // The box begins around start and goal and is widened by each terrain footprint;
            // neighbour probes outside it are skipped.
            var bounds = new Bounds(start, Vector3.zero);
            bounds.Encapsulate(goal);
            // The 8000 limit is checked only before each spec, so the last spec sampled can push
            // the count past it.
            for (int i = 0; i < map.Terrain.Count && nodes.Count < 8000; i++)
            {
                var spec = map.Terrain[i];
                var rot = Quaternion.Euler(TerrainBuilder.Vec(spec.Rot));
                // A spec whose rotated up axis has |y| below 0.6, a tilt of more than about 53°,
                // gives no standing surface.
                if (Mathf.Abs((rot * Vector3.up).y) < 0.6f)
                    continue; // Wand, keine Fläche zum Aufsetzen
                var o = TerrainBuilder.Vec(spec.Origin);
                // Half extents of the cell-centre grid: Size [11,5] with CellSize 2 gives hx 10
                // and hz 4.
                float hx = (spec.Size[0] - 1) * spec.CellSize * 0.5f, hz = (spec.Size[1] - 1) * spec.CellSize * 0.5f;
                // Using hx+hz on both axes bounds the footprint under any rotation, because no
                // corner lies farther than sqrt(hx²+hz²) from the origin.
                bounds.Encapsulate(o + new Vector3(hx + hz, 0f, hx + hz));
                bounds.Encapsulate(o - new Vector3(hx + hz, 0f, hx + hz));
                // Sample spacing is the cell size clamped to 1–3 m, so CellSize 5 samples every 3
                // m.
                float step = Mathf.Clamp(spec.CellSize, 1f, 3f);
                // The 0.01 tolerance keeps the last row despite float drift; Mathf.Min below pulls
                // any overshoot back to the edge.
                for (float ix = -hx; ix <= hx + 0.01f; ix += step)
                    for (float iz = -hz; iz <= hz + 0.01f; iz += step)
                    {
                        // The probe starts 3 m above the rotated local point and reaches 30 m
                        // down.
                        var probe = o + rot * new Vector3(Mathf.Min(ix, hx), 0f, Mathf.Min(iz, hz)) + Vector3.up * 3f;
                        if (Physics.Raycast(probe, Vector3.down, out var hit, 30f, mask, QueryTriggerInteraction.Ignore))
                            nodes.Add(new Node { Pos = hit.point, Piece = PieceOf(hit, spec.Id) });
                    }
            }
            // Adds a 60 m margin, then opens the vertical range to at least -500..2500.
            bounds.Expand(60f);
            // Höhenspanne großzügig öffnen
            bounds.Encapsulate(new Vector3(bounds.center.x, -500f, bounds.center.z));
            bounds.Encapsulate(new Vector3(bounds.center.x, 2500f, bounds.center.z));

            var byCell = new Dictionary<(int, int), List<Node>>();
            foreach (var node in nodes)
            {
                // Bucket key is the 4 m cell. The flood tests only the 3x3 buckets around a point,
                // so a sample outside them is never linked directly, even when Connected would
                // allow it.
                var key = ((int)Mathf.Floor(node.Pos.x / 4f), (int)Mathf.Floor(node.Pos.z / 4f));
                if (!byCell.TryGetValue(key, out var bucket)) byCell[key] = bucket = new List<Node>();
                bucket.Add(node);
            }

            // Snap is a local function defined further down.
            var gStart = Snap(start, "start");
            var gGoal = Snap(goal, "ziel");

            // 2) Erreichbarkeit (Gitterflutung vom Start aus; alle 2 m eine Wertung)
            var visited = new HashSet<(int, int, int)>();
            var queue = new Queue<Vector3>();
            float ox = gStart.Pos.x, oz = gStart.Pos.z;
            void Visit(Vector3 p)
            {
                // Key example: p.x = ox + 3.1 gives round(1.55) = 2. The y index is absolute and
                // not relative to the start.
                if (!visited.Add((Mathf.RoundToInt((p.x - ox) / Lattice), Mathf.RoundToInt(p.y / Lattice), Mathf.RoundToInt((p.z - oz) / Lattice)))) return;
                queue.Enqueue(p);
            }
            Visit(gStart.Pos);
            gStart.Reached = true;
            int groundCount = 0;
            // die erreichten Stellen selbst sind die nächstgelegenen Anschlusspunkte für „fehlt“-Stücke
            var reachedGround = new List<Vector3>();
            // Breadth-first order; every dequeued point counts toward MaxGroundNodes.
            while (queue.Count > 0 && groundCount < MaxGroundNodes)
            {
                var p = queue.Dequeue();
                groundCount++;
                // Keeps every dequeued point, the start first; Nearest later thins this list.
                reachedGround.Add(p);
                int cx = (int)Mathf.Floor(p.x / 4f), cz = (int)Mathf.Floor(p.z / 4f);
                // A matching sample is marked Reached even when Visit drops it as a duplicate
                // lattice key.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                        if (byCell.TryGetValue((cx + dx, cz + dz), out var nearby))
                            foreach (var node in nearby)
                                if (!node.Reached && Connected(p, node.Pos, jump, climb, fall))
                                { node.Reached = true; Visit(node.Pos); }
                // The goal is only marked and never enqueued, so the flood does not continue from
                // it.
                if (!gGoal.Reached && Connected(p, gGoal.Pos, jump, climb, fall))
                    gGoal.Reached = true;

                // Neighbours come from p's nearest lattice index, so off-grid points such as
                // samples and ray hits fall back onto the grid.
                int i0 = Mathf.RoundToInt((p.x - ox) / Lattice), j0 = Mathf.RoundToInt((p.z - oz) / Lattice);
                foreach (var pass in new[] { Walk, Leap })
                {
                    foreach (var d in pass)
                    {
                        var o = new Vector3(ox + (i0 + d.Item1) * Lattice, p.y, oz + (j0 + d.Item2) * Lattice);
                        if (!bounds.Contains(o)) continue;
                        // The ray spans from climb+1 above p down to fall+1 below it; with the
                        // defaults that is 13 m up to 9 m down.
                        int n = Physics.RaycastNonAlloc(o + Vector3.up * (climb + 1f), Vector3.down, Hits, climb + fall + 2f,
                            mask, QueryTriggerInteraction.Ignore);
                        for (int h = 0; h < n; h++)
                        {
                            var hit = Hits[h];
                            // Rejects surfaces whose normal y is below 0.55, steeper than about
                            // 57°.
                            if (hit.normal.y < 0.55f) continue;          // steil
                            // A leap only lands within 1 m of the current height and may span
                            // jump*2, which is 6 m by default.
                            if (pass == Leap && Mathf.Abs(hit.point.y - p.y) > 1f) continue;
                            if (!Connected(p, hit.point, pass == Leap ? jump * 2f : jump, climb, fall)) continue;
                            Visit(hit.point);
                        }
                    }
                }
            }
            result.GroundNodes = groundCount;
            result.GoalReached = gGoal.Reached;
            result.Nodes = nodes.Count + 2;
            result.Reachable = nodes.Count(n => n.Reached) + 1 + (gGoal.Reached ? 1 : 0);

            // Ankerpunkt auf den Boden darunter setzen
            Node Snap(Vector3 anchor, string label)
            {
                // Casts from 2 m above, 60 m down; on a miss the raw anchor is kept.
                if (Physics.Raycast(anchor + Vector3.up * 2f, Vector3.down, out var hit, 60f, mask, QueryTriggerInteraction.Ignore))
                    anchor = hit.point;
                return new Node { Pos = anchor, Piece = label };
            }

            // 3) unerreichbare Stücke: Abstand zur nächsten erreichten Stelle melden
            foreach (var group in nodes.GroupBy(n => n.Piece))
            {
                // Untagged ground is left out of both piece lists.
                if (group.Key == "boden") continue;
                if (group.Any(n => n.Reached)) result.ReachablePieces.Add(group.Key);
                else
                {
                    result.UnreachablePieces.Add(group.Key);
                    var (from, to, gap) = Nearest(group, reachedGround, nodes);
                    if (gap >= float.MaxValue) continue;
                    var d = to - from;
                    float dy = d.y; d.y = 0f;
                    float flat = d.magnitude;
                    // These tests use plain jump, climb and fall and ignore the extra reach
                    // Connected allows for drops. When the pair breaks none of them, the reason is
                    // "kein Anschluss".
                    bool gapTooWide = flat > jump;
                    bool gapTooHigh = dy > climb;
                    bool gapTooDeep = dy < -fall;
                    string why = gapTooWide && gapTooHigh ? "Lücke zu breit und zu hoch"
                        : gapTooWide ? $"Lücke zu breit (Sprung max. {jump} m)"
                        : gapTooHigh ? $"Stufe zu hoch (Klettern max. {climb} m)"
                        : gapTooDeep ? "Absturz zu tief" : "kein Anschluss";
                    string whyEn = gapTooWide && gapTooHigh ? "gap too wide and too high"
                        : gapTooWide ? FormattableString.Invariant($"gap too wide (jump max. {jump} m)")
                        : gapTooHigh ? FormattableString.Invariant($"step too high (climb max. {climb} m)")
                        : gapTooDeep ? "drop too deep" : "no connection";
                    // The height is printed with an explicit sign, for example +2.5 or -4.
                    result.AddHint($"„{group.Key}“ nicht erreichbar: nächste erreichbare Stelle {flat:0.#} m entfernt, {dy:+0.#;-0.#} m Höhe " +
                                       $"(von {Fmt(from)} nach {Fmt(to)}) – {why}",
                                   FormattableString.Invariant($"“{group.Key}” unreachable: nearest reachable spot is {flat:0.#} m away, {dy:+0.#;-0.#} m height ") +
                                       FormattableString.Invariant($"(from {Fmt(from)} to {Fmt(to)}) – {whyEn}"));
                }
            }

            if (!result.GoalReached)
            {
                // Inserted first, so the goal hint comes before the per-piece hints.
                var (from, to, gap) = Nearest(new[] { gGoal }, reachedGround, nodes);
                if (gap < float.MaxValue)
                {
                    var d = to - from;
                    float dy = d.y; d.y = 0f;
                    result.AddHint($"Ziel nicht erreichbar: von {Fmt(from)} fehlen {d.magnitude:0.#} m waagerecht und {dy:+0.#;-0.#} m Höhe.",
                        FormattableString.Invariant($"Goal unreachable: from {Fmt(from)}, it is still {d.magnitude:0.#} m across and {dy:+0.#;-0.#} m in height."), first: true);
                }
            }
            if (groundCount >= MaxGroundNodes)
                result.AddHint($"Hinweis: Suchgrenze von {MaxGroundNodes} Bodenpunkten erreicht – Start und Ziel näher zusammenlegen.",
                    $"Note: search limit of {MaxGroundNodes} ground points reached – move start and goal closer together.");
            // The assumptions are listed only when the goal was missed.
            if (!result.GoalReached)
                result.AddHint("Annahmen: Sprung bis " + jump + " m, senkrecht klettern bis " + climb + " m am Stück (Sims oder Absatz setzt zurück), " +
                               "Absturz bis " + fall + " m. Ziel = Mitte des höchsten Stücks.",
                               FormattableString.Invariant($"Assumptions: jumps up to {jump} m, climbs up to {climb} m straight up (a ledge resets it), ") +
                               FormattableString.Invariant($"falls up to {fall} m. Goal = center of the highest piece."));
            clock.Stop();
            result.Milliseconds = clock.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Brute force over targets × candidates. The candidates are every fourth flooded point
        /// plus every reached sample. from is the reached point, to is the target, and with no
        /// candidates the result is float.MaxValue and zero vectors.
        /// </summary>
        private static (Vector3 from, Vector3 to, float gap) Nearest(IEnumerable<Node> targets,
            List<Vector3> reachedGround, List<Node> pieceNodes)
        {
            float best = float.MaxValue;
            var bestFrom = Vector3.zero;
            var bestTo = Vector3.zero;
            var reached = new List<Vector3>(reachedGround.Count / 4 + 64);
            for (int i = 0; i < reachedGround.Count; i += 4) reached.Add(reachedGround[i]);
            foreach (var node in pieceNodes) if (node.Reached) reached.Add(node.Pos);
            foreach (var target in targets)
                foreach (var ground in reached)
                {
                    float d = Vector3.Distance(target.Pos, ground);
                    if (d < best) { best = d; bestFrom = ground; bestTo = target.Pos; }
                }
            return (bestFrom, bestTo, best);
        }

        /// <summary>
        /// A terrain tag with a valid index into the editor session's map gives that map's id. Any
        /// other tag gives the spec being sampled, and no tag gives "boden". The lookup reads
        /// EditorSession.Map, not the map passed to Run.
        /// </summary>
        private static string PieceOf(RaycastHit hit, string fallback)
        {
            var tag = hit.collider.GetComponentInParent<ForgeTag>();
            if (tag != null && tag.kind == ForgeTag.Kind.Terrain && EditorSession.HasMap && tag.index < EditorSession.Map.Terrain.Count)
                return EditorSession.Map.Terrain[tag.index].Id;
            return tag != null ? fallback : "boden";
        }

        /// <summary>
        /// Horizontal reach grows by half the drop plus 0.5 m: with jump 3 and a 4 m drop the limit
        /// is 3 + 2 + 0.5 = 5.5 m. A rise gets no bonus and passes up to climb, and a drop passes
        /// up to fall.
        /// </summary>
        private static bool Connected(Vector3 a, Vector3 b, float jump, float climb, float fall)
        {
            float dy = b.y - a.y;
            var d = b - a;
            d.y = 0f;
            if (d.magnitude > jump + Mathf.Max(0f, -dy) * 0.5f + 0.5f) return false;
            if (dy > climb) return false;
            if (-dy > fall) return false;
            return true;
        }

        /// <summary>
        /// Rounds each axis to whole metres.
        /// </summary>
        private static string Fmt(Vector3 v) => $"({v.x:0}, {v.y:0}, {v.z:0})";
    }
}
