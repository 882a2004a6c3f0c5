/*
 * Keeps ground heights sampled under the level in static memory, keyed by a signature of the map's
 * layout, so that repeated sampling in the editor can reuse earlier raycasts. A caller creates a
 * Probe with a layer mask, calls BeginGrid and then Vertex for each lattice point, and calls
 * Center for single points. Disposing the Probe undoes any temporary view and hands the grid to
 * Remember. During a build nothing cached is read, but new results are still stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;

namespace LorviNex.Build
{
    /// Abgetasteter Boden unter dem Level, im Speicher gehalten, solange die Anordnung
    /// der Karte dieselbe bleibt.
    internal static class TerrainGround
    {
        /// <summary>
        /// Shared by every Probe; evicted by Remember under the budget or cleared by Forget.
        /// </summary>
        private static readonly List<Grid> Grids = new List<Grid>();
        /// <summary>
        /// Single-point results keyed by signature plus the point rounded to hundredths; this
        /// dictionary has no size limit.
        /// </summary>
        private static readonly Dictionary<string, CenterSample> Centers = new Dictionary<string, CenterSample>();
        /// <summary>
        /// Increases with each Remember call, so a larger stamp means a more recently stored or
        /// reused grid; Forget does not reset it.
        /// </summary>
        private static long _stamp;

        /// Obergrenze der im Editor gemerkten Bodenwerte; ältere Gitter fallen zuerst heraus.
        private const int EditorBudget = 4000000;

        /// Zulässige Abweichung, damit zwei Gitterpunkte als dieselbe Stelle gelten.
        private const float Tolerance = 0.01f;

        /// <summary>
        /// Drops both caches, so the next probes sample everything again.
        /// </summary>
        internal static void Forget()
        {
            Grids.Clear();
            Centers.Clear();
        }

        /// <summary>
        /// Was die Karte angeordnet hat: Verschiebung und Drehung der Segmente, Inhalt jedes
        /// Segments und die Kopien.
        /// </summary>
        private static string Signature()
        {
            PeakMap p = RuntimeGenerator.ActiveMap;
            BaseSpec b = p?.Base;
            // Keys are sorted ordinally below, so dictionary order cannot change the signature for
            // the same layout.
            StringBuilder sb = new StringBuilder(p?.Id ?? "");
            if (b?.SegmentMoves != null)
                foreach (var kv in b.SegmentMoves.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    // Either a null offset or a zero yaw with no offset component above 0.001
                    // counts as no movement.
                    float[] o = kv.Value?.Offset;
                    float yaw = kv.Value?.Yaw ?? 0f;
                    // Was nichts bewegt, lässt den Boden unverändert.
                    if (Mathf.Abs(Mathf.DeltaAngle(0f, yaw)) <= 0.001f &&
                        (o == null || !o.Any(v => Mathf.Abs(v) > 0.001f))) continue;
                    sb.Append('|').Append(kv.Key).Append('@');
                    if (o != null) foreach (float v in o) sb.Append(Q(v)).Append(',');
                    sb.Append(Q(yaw));
                }
            if (b?.Segments != null)
                foreach (var kv in b.Segments.OrderBy(k => k.Key, StringComparer.Ordinal))
                    sb.Append('|').Append(kv.Key).Append('=').Append(kv.Value);
            if (b?.Copies != null)
                foreach (CopySpec c in b.Copies)
                    sb.Append("|+").Append(c?.Of).Append('>').Append(c?.Key);
            return sb.ToString();
        }

        /// <summary>
        /// Quantises to hundredths as an invariant-culture integer, e.g. 1.234 gives "123" and
        /// -0.004 gives "0", so tiny float noise maps to the same key.
        /// </summary>
        private static string Q(float v) =>
            Mathf.RoundToInt(v * 100f).ToString(CultureInfo.InvariantCulture);

        /// Hält den Boden im Speicher. Gitter aus dem Spielstart gehen der Grenze nicht ein.
        private static void Remember(Grid grid)
        {
            // Stamps the incoming grid even when it is discarded, so a matching kept grid inherits
            // the fresh stamp.
            grid.Stamp = ++_stamp;
            for (int i = 0; i < Grids.Count; i++)
            {
                Grid g = Grids[i];
                // Same signature, size and cell, with an origin and start height within Tolerance,
                // counts as the same grid.
                if (g.Sig != grid.Sig || g.Cols != grid.Cols || g.Rows != grid.Rows ||
                    Mathf.Abs(g.Cell - grid.Cell) > 0.0001f ||
                    Mathf.Abs(g.X0 - grid.X0) > Tolerance || Mathf.Abs(g.Z0 - grid.Z0) > Tolerance ||
                    Mathf.Abs(g.FromY - grid.FromY) > Tolerance) continue;
                // Ein Gitter aus dem Spielstart wird nicht durch eines aus dem Editor ersetzt.
                if (g.Load && !grid.Load) { g.Stamp = grid.Stamp; return; }
                Grids[i] = grid;
                return;
            }
            // Only a newly added grid can push the total over the budget; a replacement returns
            // above without trimming.
            Grids.Add(grid);
            if (grid.Load) return;
            // Counts stored floats, not bytes; e.g. one 2000×2000 grid already fills the 4,000,000
            // budget.
            long total = Grids.Where(g => !g.Load).Sum(g => (long)g.Y.Length);
            while (total > EditorBudget)
            {
                // The grid just added is never evicted, so a single oversize grid stays and the
                // loop stops when no other candidate is left.
                Grid old = Grids.Where(g => !g.Load && !ReferenceEquals(g, grid))
                    .OrderBy(g => g.Stamp).FirstOrDefault();
                if (old == null) break;
                Grids.Remove(old);
                total -= old.Y.Length;
            }
        }

        private struct CenterSample
        {
            internal bool Hit;
            internal float Y;
            internal Material Material;
        }
        /// <summary>
        /// Use one Probe per sampling pass and dispose it. Reused counts answers taken from memory
        /// and Cast counts fresh samples, both from Center and Vertex.
        /// </summary>
        internal sealed class Probe : IDisposable
        {
            private readonly List<Grid> _known = new List<Grid>();
            private readonly int _mask;
            private readonly string _sig;
            private readonly bool _load;
            private Grid _grid;
            private IDisposable _view;
            private bool _viewTried;

            /// Aus dem Speicher genommen bzw. neu gemessen.
            internal int Reused;
            internal int Cast;

            internal bool LoadView => _view != null;

            internal Probe(int mask)
            {
                _mask = mask;
                // The signature is taken once, so a layout change during the probe's life is not
                // noticed.
                _sig = Signature();
                _load = RuntimeGenerator.InBuild;
            }

            /// <summary>
            /// Der Boden an einem einzelnen Punkt; im Editor aus dem Speicher, sofern schon gemessen.
            /// </summary>
            internal bool Center(Vector3 at, out float groundY, out Material material)
            {
                // Points that round to the same hundredths share one entry.
                string key = _sig + "|" + Q(at.x) + "|" + Q(at.y) + "|" + Q(at.z);
                if (!_load && Centers.TryGetValue(key, out CenterSample hit))
                {
                    Reused++;
                    // A stored miss reports the query's own height instead of the height saved
                    // with it.
                    groundY = hit.Hit ? hit.Y : at.y;
                    // Unity's overloaded comparison turns a destroyed material into a plain null
                    // here.
                    material = hit.Material != null ? hit.Material : null;
                    return hit.Hit;
                }
                EnsureView();
                bool found = TerrainBuilder.TrySampleGround(at, _mask, out groundY, out material);
                Cast++;
                // Misses are stored too, so later calls skip the sample as well.
                Centers[key] = new CenterSample { Hit = found, Y = groundY, Material = material };
                return found;
            }

            /// <summary>
            /// Beginnt ein neues Gitter und sucht gemerkte Gitter, die es überlappen.
            /// </summary>
            internal void BeginGrid(float x0, float z0, float fromY, float cell, int cols, int rows)
            {
                _grid = new Grid
                {
                    Sig = _sig, X0 = x0, Z0 = z0, FromY = fromY,
                    Cell = cell, Cols = cols, Rows = rows,
                    Y = new float[cols * rows],
                    Load = _load
                };
                // Calling BeginGrid again replaces the grid in progress, so only the grid begun
                // last reaches Remember at Dispose.
                _known.Clear();
                // Im Spielstart wird nichts Gemerktes wiederverwendet.
                if (_load) return;
                float xMax = _grid.XMax, zMax = _grid.ZMax;
                foreach (Grid g in Grids)
                {
                    if (g.Sig != _sig || Mathf.Abs(g.Cell - cell) > 0.0001f ||
                        Mathf.Abs(g.FromY - fromY) > Tolerance) continue;
                    // Overlap of the lattice extents, widened by Tolerance on every side.
                    if (g.X0 > xMax + Tolerance || g.XMax < x0 - Tolerance ||
                        g.Z0 > zMax + Tolerance || g.ZMax < z0 - Tolerance) continue;
                    _known.Add(g);
                }
                // Gitter aus dem Spielstart zuerst, danach die jüngsten.
                _known.Sort((a, b) => a.Load != b.Load ? (a.Load ? -1 : 1) : b.Stamp.CompareTo(a.Stamp));
            }

            /// <summary>
            /// Der Boden unter einem Gitterpunkt: aus einem gemerkten Gitter, sonst per Raycast.
            /// </summary>
            internal bool Vertex(int index, Vector3 from, out float hitY)
            {
                foreach (Grid g in _known)
                {
                    // Example: X0 0, Cell 2 and from.x 4.005 give cx 2.0025 and col 2; the offset
                    // 0.0025×2 = 0.005 is within Tolerance, so the stored value is used.
                    float cx = (from.x - g.X0) / g.Cell;
                    float cz = (from.z - g.Z0) / g.Cell;
                    int col = Mathf.RoundToInt(cx), row = Mathf.RoundToInt(cz);
                    if (col < 0 || row < 0 || col >= g.Cols || row >= g.Rows) continue;
                    if (Mathf.Abs(cx - col) * g.Cell > Tolerance || Mathf.Abs(cz - row) * g.Cell > Tolerance) continue;
                    hitY = g.Y[row * g.Cols + col];
                    // An index outside the current grid, or no grid begun, still returns a height
                    // but records nothing.
                    if (_grid != null && index >= 0 && index < _grid.Y.Length)
                        _grid.Y[index] = hitY;
                    Reused++;
                    // A stored NaN is a remembered miss and is reported as no hit without another
                    // raycast.
                    return !float.IsNaN(hitY);
                }
                EnsureView();
                bool hit = TerrainBuilder.GroundHit(from, _mask, out RaycastHit h);
                Cast++;
                // NaN marks the miss so that later reuse of this grid can tell it apart from a
                // real height.
                hitY = hit ? h.point.y : float.NaN;
                if (_grid != null && index >= 0 && index < _grid.Y.Length)
                    _grid.Y[index] = hitY;
                return hit;
            }

            private void EnsureView()
            {
                // Tried at most once per probe, even if it threw, and never during a build; the
                // view is kept so Dispose can undo it.
                if (_load || _viewTried) return;
                _viewTried = true;
                try { _view = SegmentFocus.ShowGroundAsLoaded(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Forge] Boden wie beim Laden zeigen: {ex.Message}");
                }
            }

            public void Dispose()
            {
                try { _view?.Dispose(); }
                catch (Exception ex) { Plugin.Log.LogWarning($"[Forge] Sicht nach dem Boden-Abtasten zurück: {ex.Message}"); }
                _view = null;
                // The grid is stored after the view is undone, whether or not any Vertex call
                // filled it.
                if (_grid != null) Remember(_grid);
                _grid = null;
            }
        }

        /// <summary>
        /// Ein abgetastetes Gitter; NaN steht für einen Punkt ohne Treffer.
        /// </summary>
        private sealed class Grid
        {
            internal string Sig;
            internal float X0, Z0, FromY, Cell;
            internal int Cols, Rows;
            internal float[] Y;
            internal bool Load;
            internal long Stamp;
            /// <summary>
            /// Position of the last column, e.g. X0 10, Cols 5, Cell 2 give 18.
            /// </summary>
            internal float XMax => X0 + (Cols - 1) * Cell;
            internal float ZMax => Z0 + (Rows - 1) * Cell;
        }
    }
}
