/*
 * Throws short-lived debris pieces when a block breaks, reusing the block's material and layer.
 * Burst picks the piece shape: one wedge per hex segment when a renderer carries a hex mesh,
 * otherwise 4 to 10 cube shards scattered inside the given bounds. Spawn takes a piece from the
 * pool or builds a new one, up to 300 live pieces. A runner object, created on first use and kept
 * across scene loads, moves every live piece each frame with gravity, drag, spin and a final
 * shrink. When a piece's life ends, the runner hides it and returns it to the pool; the static
 * Live and Pool collections are shared by all calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Wackelblöcke splitter when they fall — small slabs tumbling away from the same mesh.
    /// </summary>
    internal sealed class ForgeCrumbleFx : MonoBehaviour
    {
        /// <summary>
        /// Base lifetime in seconds: wedges get 85–100% of it and cube shards 80–100%. Cube shards
        /// also use it as their top outward speed.
        /// </summary>
        internal const float Life = 1.6f;
        /// <summary>
        /// Once this many pieces are live, further spawns are dropped.
        /// </summary>
        private const int MaxLive = 300;
        /// <summary>
        /// Downward acceleration in units per second squared, applied in UpdateInner.
        /// </summary>
        private const float Gravity = 22f;
        private static ForgeCrumbleFx _runner;

        /// <summary>
        /// Age counts up to Life. Scale keeps the spawn scale so the shrink always scales from the
        /// original size.
        /// </summary>
        private sealed class Piece
        {
            internal GameObject Go;
            internal Transform T;
            internal MeshFilter F;
            internal MeshRenderer R;
            internal Vector3 V, Axis;
            internal float Spin, Age, Life;
            internal Vector3 Scale;
        }

        /// <summary>
        /// Pieces in Pool stay deactivated until Spawn takes them out again.
        /// </summary>
        private static readonly List<Piece> Live = new List<Piece>();
        private static readonly Stack<Piece> Pool = new Stack<Piece>();

        /// <summary>
        /// The null check also catches a destroyed runner, so a fresh one is created.
        /// </summary>
        private static ForgeCrumbleFx Runner()
        {
            if (_runner != null) return _runner;
            var go = new GameObject("LorviNex_Splitter");
            DontDestroyOnLoad(go);
            return _runner = go.AddComponent<ForgeCrumbleFx>();
        }

        // ---------------- spawn ----------------
        internal static void Burst(ForgeShaky source, List<Renderer> renderers, Bounds bounds, int seed)
        {
            if (source == null) return;
            Runner();
            // Equal seeds give equal piece layouts and motion.
            var rng = new System.Random(seed * 7919 + 17);
            // Maps NextDouble onto [a, x); for example, Range(0.4, 1.4) with a draw of 0.5 gives
            // 0.9.
            float Range(float a, float x) => a + (float)rng.NextDouble() * (x - a);

            // Prefer cut wedges from the hexagon mesh — split along the same joints
            MeshFilter hexMf = null;
            // The first non-null renderer supplies the fallback material, and the layer defaults
            // to the source's layer.
            Material bestMat = null;
            int layer = source.gameObject.layer;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                if (bestMat == null) bestMat = r.sharedMaterial;
                var mf = r.GetComponent<MeshFilter>();
                // The first hex mesh found wins and overrides both the material and the layer.
                if (mf != null && Primitives.IsHexMesh(mf.sharedMesh))
                {
                    hexMf = mf;
                    bestMat = r.sharedMaterial;
                    layer = r.gameObject.layer;
                    break;
                }
            }
            // Without any material there is nothing to draw, so no debris is spawned.
            if (bestMat == null) return;

            if (hexMf != null)
            {
                var tr = hexMf.transform;
                var wedges = MeshGen.HexWedges();
                Vector3 lossy = tr.lossyScale;
                for (int i = 0; i < wedges.Length; i++)
                {
                    var (mesh, lp) = wedges[i];
                    Vector3 wp = tr.TransformPoint(lp);
                    // The outward direction is the wedge's horizontal offset from the block
                    // centre; a wedge sitting on the centre falls back to forward.
                    Vector3 dir = tr.TransformDirection(new Vector3(lp.x, 0f, lp.z));
                    dir.y = 0f;
                    dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                    Vector3 v = dir * Range(0.4f, 1.4f) + Vector3.down * Range(0f, 1.5f);
                    // Wedges keep the block's rotation and lossy scale, so together they start
                    // exactly where the block was.
                    Spawn(mesh, bestMat, layer, wp, tr.rotation, lossy,
                        v, Range(70f, 260f), new Vector3(Range(-1f, 1f), Range(-0.3f, 0.3f), Range(-1f, 1f)), Range(0.85f, 1f) * Life);
                }
                return;
            }

            var shard = Primitives.MeshOf("prim:cube");
            if (shard == null) return;
            Vector3 lo = bounds.size;
            // The piece count is three times the cube root of the volume, clamped to 4..10. A
            // 1×1×1 box gives 3 and becomes 4; a 2×2×2 box gives 6; a 4×4×4 box gives 12 and
            // becomes 10. Max(0.01) keeps Pow away from zero or negative volumes.
            int count = Mathf.Clamp(Mathf.RoundToInt(Mathf.Pow(Mathf.Max(0.01f, lo.x * lo.y * lo.z), 1f / 3f) * 3f), 4, 10);

            for (int i = 0; i < count; i++)
            {
                // Positions stay within ±35% of the size horizontally and ±30% vertically, so
                // shards start inside the block.
                Vector3 p = bounds.center + new Vector3(Range(-0.35f, 0.35f) * lo.x, Range(-0.3f, 0.3f) * lo.y, Range(-0.35f, 0.35f) * lo.z);
                Vector3 s = new Vector3(lo.x * Range(0.22f, 0.4f), lo.y * Range(0.3f, 0.6f), lo.z * Range(0.22f, 0.4f));
                Vector3 dir = p - bounds.center;
                dir.y = 0f;
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                // Outward speed ranges from 0.5 to Life (1.6) units per second.
                Vector3 v = dir * Range(0.5f, Life) + Vector3.down * Range(0f, 1.2f);
                Spawn(shard, bestMat, layer,
                    p, Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f)), s,
                    v, Range(90f, 300f), new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)), Range(0.8f, 1f) * Life);
            }
        }

        private static void Spawn(Mesh mesh, Material mat, int layer, Vector3 pos, Quaternion rot, Vector3 scale,
            Vector3 v, float spin, Vector3 axis, float life)
        {
            if (Live.Count >= MaxLive) return;            // never pile up endless loose pieces
            var p = Pool.Count > 0 ? Pool.Pop() : null;
            // A pooled piece whose GameObject was destroyed elsewhere is replaced by a new one.
            if (p == null || p.Go == null)
            {
                var go = new GameObject("Splitter");
                DontDestroyOnLoad(go);
                p = new Piece { Go = go, T = go.transform, F = go.AddComponent<MeshFilter>(), R = go.AddComponent<MeshRenderer>() };
            }
            p.Go.layer = layer;
            p.F.sharedMesh = mesh;
            p.R.sharedMaterial = mat;
            p.T.SetPositionAndRotation(pos, rot);
            p.T.localScale = scale;
            p.Scale = scale;
            p.V = v;
            p.Spin = spin;
            // AngleAxis needs a usable direction, so a near-zero axis becomes right.
            p.Axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.right;
            p.Age = 0f;
            p.Life = life;
            // Pooled pieces come back inactive and must be switched on again.
            p.Go.SetActive(true);
            Live.Add(p);
        }

        private void Update()
        {
            // The finally block closes both debug measurements even when UpdateInner throws.
            long mf_t = LorviNex.Bridge.DebugFrames.Begin(); long mf_m = LorviNex.Bridge.DebugFrames.BeginMem(); try { UpdateInner(); } finally { LorviNex.Bridge.DebugFrames.End("ForgeCrumbleFx.Update", mf_t); LorviNex.Bridge.DebugFrames.EndMem("ForgeCrumbleFx.Update", mf_m); }
        }
        private void UpdateInner()
        {
            float dt = Time.deltaTime;
            // While time is paused, pieces freeze in place.
            if (dt <= 0f) return;
            // Iterating backwards lets RemoveAt run without skipping the next piece.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                Piece p = Live[i];
                // A piece whose object was destroyed elsewhere is dropped, not pooled.
                if (p.Go == null) { Live.RemoveAt(i); continue; }
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    p.Go.SetActive(false);
                    Pool.Push(p);
                    Live.RemoveAt(i);
                    continue;
                }
                p.V += Vector3.down * Gravity * dt;
                // Linear drag of 40% per second; with dt = 0.02, velocity is multiplied by 0.992.
                p.V *= 1f - 0.4f * dt;
                p.T.position += p.V * dt;
                // Spin is in degrees per second. Multiplying on the left rotates about a
                // world-space axis.
                p.T.rotation = Quaternion.AngleAxis(p.Spin * dt, p.Axis) * p.T.rotation;
                // For example, Life 1.5 and Age 1.25 give fade 0.5, and SmoothStep turns that into
                // half scale.
                float fade = Mathf.Clamp01((p.Life - p.Age) / 0.5f);   // shrink out over the last 0.5s
                p.T.localScale = p.Scale * Mathf.SmoothStep(0f, 1f, fade);
            }
        }
    }
}
