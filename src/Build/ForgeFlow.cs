/*
 * Traces a water or lava course downhill across terrain colliders from a source point, then turns
 * it into a growing tube mesh, particles, point lights and an optional pool at its end. Configure
 * runs the whole pipeline. It either replays a recorded path or runs Trace followed by Refine, and
 * then rebuilds the band, the effects and the pool. Each Update derives the visible front from the
 * motion clock and reveals mesh rows up to that front. FixedUpdate pushes, cools, heats or hurts
 * the local character near the revealed part. Path, _norm, _steep, _free and _dist are parallel
 * per-point lists and must keep equal lengths.
 */
using System.Collections.Generic;
using LorviNex.Bridge;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build;

/// <summary>
/// Wasserlauf oder Lavastrom: folgt einer Kerbe im Gelände, wird zur Spur gemessen
/// und sichtbar aufgewachsen. Liegt eine aufgezeichnete Spur vor, wird sie wiedergegeben statt neu gemessen.
/// </summary>
internal sealed class ForgeFlow : MonoBehaviour
{
    /// <summary>
    /// Registry of enabled flows, kept by OnEnable and OnDisable and walked by RetraceAll.
    /// </summary>
    internal static readonly List<ForgeFlow> All = new List<ForgeFlow>();
    /// <summary>
    /// Shared empty spec, so Flow is never null and every getter can write Flow.X ?? default.
    /// </summary>
    private static readonly FlowSpec NoFlow = new FlowSpec();
    /// <summary>
    /// Cached property id for the front distance, which is pushed to the custom shader every
    /// Update.
    /// </summary>
    private static readonly int FrontId = Shader.PropertyToID("_Front");

    /// <summary>
    /// Distance above the surface, along its normal, from which step probes start, so linecasts
    /// don't begin inside the ground. It also widens the probe ranges.
    /// </summary>
    private const float Lift = 0.4f;

    /// <summary>
    /// Lava selects the colours, default speed and depth, the effects and the character
    /// interaction. Total is the arc length of Path in world units.
    /// </summary>
    internal bool Lava;
    internal HazardSpec Spec;
    internal float Total;
    internal readonly List<Vector3> Path = new List<Vector3>();
    /// <summary>
    /// Stays empty while tracing. Trace stops its loop as soon as a reason is written.
    /// </summary>
    internal string EndReason = "";

    /// <summary>
    /// Cumulative arc length per point, filled by Recount. It starts at 0 and never decreases,
    /// which the binary search in FirstAtOrAfter depends on.
    /// </summary>
    private readonly List<float> _dist = new List<float>();
    /// <summary>
    /// Per-point steepness from 0 to 1. It stretches the texture V coordinate, fills the red vertex
    /// colour and drives water spray.
    /// </summary>
    private readonly List<float> _steep = new List<float>();
    private readonly List<Vector3> _norm = new List<Vector3>();
    /// <summary>
    /// Per-point free-fall weight: 1 for points in a drop over an edge, 0 on ground. Smoothing,
    /// settling and edge hugging all skip points above 0.5.
    /// </summary>
    private readonly List<float> _free = new List<float>();
    /// <summary>
    /// Lights and the arc distances they sit at. The two lists are filled together, so index i
    /// matches in both.
    /// </summary>
    private readonly List<Light> _lights = new List<Light>();
    private readonly List<float> _lightAt = new List<float>();
    /// <summary>
    /// Reused holder for the flow's clock setting when asking ForgeMotion.ClockTime for the time.
    /// </summary>
    private readonly MotionSpec _clock = new MotionSpec();

    private GameObject _band;
    private Material _mat;
    private Mesh _bandMesh;
    /// <summary>
    /// Full triangle index list kept so ShowUpTo can submit only a prefix. _rowTris is the index
    /// count per path segment.
    /// </summary>
    private List<int> _allTris;
    private int _rowTris;
    private int _shownRows;
    /// <summary>
    /// True when a game material was copied; that material gets no front value from Update.
    /// </summary>
    private bool _vanillaLook;
    private ParticleSystem _fx;
    private GameObject _pool;
    /// <summary>
    /// World box around the path. It gates particle emission and character interaction.
    /// </summary>
    private Bounds _bounds;
    private float _front;
    private float _fxAcc;
    private float _bounceCooldown;
    private float _heatTimer;
    private float _rateSteep;
    /// <summary>
    /// NaN never equals any front value, so the first EmitFx after a rebuild always recomputes the
    /// spray rate.
    /// </summary>
    private float _rateFront = float.NaN;
    /// <summary>
    /// Width cached at Configure. Trace, Depth, BuildBand and the interaction code read this copy.
    /// </summary>
    private float _width = 3f;
    /// <summary>
    /// Key of the spec that produced the current geometry, compared in TryLive to skip needless
    /// rebuilds.
    /// </summary>
    private string _builtKey;
    private bool _livePending;
    private bool _liveLava;
    private HazardSpec _liveSpec;
    /// <summary>
    /// Starts well in the past so the first TryLive passes the 0.2 s throttle at once.
    /// </summary>
    private float _liveAt = -10f;

    private FlowSpec Flow
    {
        get { return Spec?.Flow ?? NoFlow; }
    }

    private float Width
    {
        get
        {
            // Uses Flow.Width, else the first Size entry if positive, else 3, clamped to 0.5–40.
            // For example, Size {0} gives 3 and a Width of 100 gives 40.
            return Mathf.Clamp(Flow.Width ?? (Spec?.Size != null && Spec.Size.Length != 0 && Spec.Size[0] > 0f ? Spec.Size[0] : 3f), 0.5f, 40f);
        }
    }

    private float MaxLength
    {
        // Trace budget in world units: 300 unless set, clamped to 5–2000.
        get { return Mathf.Clamp(Flow.Length ?? 300f, 5f, 2000f); }
    }

    private float Speed
    {
        // Growth speed of the visible front. A speed of 0 switches FrontNow to all-or-nothing at
        // clock start.
        get { return Mathf.Max(0f, Flow.Speed ?? (Lava ? 2f : 6f)); }
    }

    private float Depth
    {
        // Reads the cached _width, so it is only meaningful after Configure has set that field.
        // For example, water 3 wide gives 0.6 and lava 3 wide gives 0.75, clamped to 0.1–6.
        get { return Mathf.Clamp(Flow.Depth ?? _width * (Lava ? 0.25f : 0.2f), 0.1f, 6f); }
    }

    internal string KeyNow
    {
        get { return Key(Spec); }
    }

    private static int Ground
    {
        // Layer mask used by every raycast and linecast in this class.
        get { return ForgeMasks.TerrainMap; }
    }

    private Color LiquidColor
    {
        get
        {
            // Needs at least three colour components; extras are ignored and alpha is always 1.
            if (Spec?.Liquid?.Color == null || Spec.Liquid.Color.Length < 3)
            {
                return Lava ? new Color(1f, 0.38f, 0.08f) : new Color(0.16f, 0.42f, 0.55f);
            }
            return new Color(Spec.Liquid.Color[0], Spec.Liquid.Color[1], Spec.Liquid.Color[2]);
        }
    }

    private void OnEnable()
    {
        // Guards against double registration if OnEnable runs again.
        if (!All.Contains(this))
        {
            All.Add(this);
        }
    }

    private void OnDisable()
    {
        All.Remove(this);
    }

    private void OnDestroy()
    {
        // Mesh and material are created with new per instance, so they are destroyed here. The
        // band, effects and pool GameObjects are children of this object.
        if (_bandMesh != null)
        {
            Destroy(_bandMesh);
        }
        if (_mat != null)
        {
            Destroy(_mat);
        }
    }

    /// <summary>
    /// Re-runs Configure on every registered flow, for example once the world has finished loading,
    /// and logs flows whose length changed by more than half a unit.
    /// </summary>
    internal static void RetraceAll()
    {
        if (All.Count == 0)
        {
            return;
        }
        // SyncTransforms makes raycasts see the current collider positions before any tracing
        // starts.
        ForgeEffectZone.SyncAllPlanets();
        Physics.SyncTransforms();
        // Iterates a copy so changes to the registry during reconfiguration can't break the
        // enumeration.
        foreach (ForgeFlow flow in All.ToArray())
        {
            if (flow == null || flow.Spec == null)
            {
                continue;
            }
            float before = flow.Total;
            try
            {
                flow.Configure(flow.Lava, flow.Spec);
            }
            catch (System.Exception e)
            {
                // A failing flow is logged and skipped, so the remaining flows are still rebuilt.
                Plugin.Log.LogWarning("[Forge] " + (flow.Lava ? "Lavastrom" : "Wasserlauf") + " neu berechnen: " + e.Message);
                continue;
            }
            if (Mathf.Abs(flow.Total - before) > 0.5f)
            {
                Plugin.Log.LogInfo(string.Format("[Forge] {0} mit fertiger Welt neu berechnet: {1:0} → {2:0} m, {3} Punkte, endet: {4}.",
                    flow.Lava ? "Lavastrom" : "Wasserlauf", before, flow.Total, flow.Path.Count, flow.EndReason));
            }
        }
    }

    /// <summary>
    /// The order of steps matters here. Spec must be set before Key, because Key reads Width
    /// through Spec. _width must be set before Trace and BuildBand use it. The path must exist
    /// before BuildFx, which places lights with PointAt. BuildPool runs last because it needs
    /// EndReason. The source is spec.Pos plus the stage origin of this transform.
    /// </summary>
    internal void Configure(bool lava, HazardSpec spec)
    {
        Lava = lava;
        Spec = spec;
        ForgeEffectZone.SyncAllPlanets();
        _width = Width;
        _builtKey = Key(spec);
        if (!TryReplay())
        {
            Trace(TerrainBuilder.Vec(spec.Pos) + StageOffsets.OriginOf(transform));
            Refine();
        }
        // Forces EmitFx to recompute the water spray rate for the new path.
        _rateFront = float.NaN;
        BuildBand();
        BuildFx();
        BuildPool();
        // The new flow shows in full until the next Update derives the real front.
        _front = Total;
    }

    /// <summary>
    /// Fingerprint of the inputs that shape the geometry and look: position to three decimals,
    /// width to two, length, depth, look, pool and the count of colour components. For pos {1,2,3},
    /// width 3 and all else unset, it gives "1,2,3|3|||||".
    /// </summary>
    private string Key(HazardSpec s)
    {
        FlowSpec flow = s?.Flow;
        float[] pos = s?.Pos;
        return string.Format("{0}|{1:0.##}|{2}|{3}|{4}|{5}|{6}",
            pos != null && pos.Length > 2 ? string.Format("{0:0.###},{1:0.###},{2:0.###}", pos[0], pos[1], pos[2]) : "",
            Width,
            flow?.Length,
            flow?.Depth,
            flow?.Look,
            flow?.Pool,
            s?.Liquid?.Color?.Length);
    }

    /// <summary>
    /// Records only the newest request. TryLive, also called every Update, applies it at most once
    /// per 0.2 s of unscaled time, so rapid edits collapse into one rebuild.
    /// </summary>
    internal void ConfigureLive(bool lava, HazardSpec spec)
    {
        _liveLava = lava;
        _liveSpec = spec;
        _livePending = true;
        TryLive();
    }

    private void TryLive()
    {
        if (!_livePending)
        {
            return;
        }
        if (Time.unscaledTime - _liveAt < 0.2f)
        {
            return;
        }
        _livePending = false;
        _liveAt = Time.unscaledTime;
        if (_liveSpec == null)
        {
            return;
        }
        // Skips the rebuild when the same spec object is already built with an unchanged key.
        // Values outside the key, such as Speed, Delay, Clock and Push, are read live every frame
        // anyway.
        if (ReferenceEquals(_liveSpec, Spec) && Path.Count > 1 && Key(_liveSpec) == _builtKey)
        {
            return;
        }
        Configure(_liveLava, _liveSpec);
    }

    /// <summary>
    /// Local up from ForgeUp.GravityAt. All "down" in tracing is its negation, not world down.
    /// </summary>
    private static Vector3 Up(Vector3 p)
    {
        return ForgeUp.GravityAt(p);
    }

    private static bool GroundAt(Vector3 q, float height, out Vector3 point)
    {
        return GroundAt(q, height, out point, out _);
    }

    /// <summary>
    /// Casts from height above q down along local up for up to 400 units. On a miss it returns
    /// false with point q and normal up.
    /// </summary>
    private static bool GroundAt(Vector3 q, float height, out Vector3 point, out Vector3 normal)
    {
        Vector3 up = Up(q);
        point = q;
        normal = up;
        if (!Physics.Raycast(q + up * height, -up, out RaycastHit hit, 400f, Ground, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        point = hit.point;
        normal = hit.normal;
        return true;
    }

    /// <summary>
    /// Ray from q lifted by lift along n, cast back along -n for range units.
    /// </summary>
    private static bool Surface(Vector3 q, Vector3 n, float lift, float range, out RaycastHit hit)
    {
        return Physics.Raycast(q + n * lift, -n, out hit, range, Ground, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Fallback landing probe: rays from b turned in four steps from -n toward gravity-down (25%,
    /// 50%, 75%, 100%). The first hit wins. Pure -n is left to Surface.
    /// </summary>
    private static bool Sweep(Vector3 b, Vector3 n, float range, out RaycastHit hit)
    {
        hit = default;
        Vector3 down = -Up(b);
        for (int i = 1; i <= 4; i++)
        {
            Vector3 dir = Vector3.Slerp(-n, down, i / 4f);
            if (dir.sqrMagnitude >= 0.0001f && Physics.Raycast(b, dir.normalized, out hit, range, Ground, QueryTriggerInteraction.Ignore))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks downhill one step per iteration. The heading is steepest descent on the surface plane
    /// blended with the previous heading, or on level ground the previous heading alone. If a
    /// collider blocks the step, the walk slides along it, turns, or sidesteps. Otherwise it lands
    /// via Surface or Sweep, or drops over an edge and adds free-fall points. Step is half the
    /// width clamped to 0.75–2.5, so width 3 gives 1.5.
    /// </summary>
    internal void Trace(Vector3 source)
    {
        Path.Clear();
        _norm.Clear();
        _steep.Clear();
        _free.Clear();
        _dist.Clear();
        Total = 0f;
        EndReason = "";
        float step = Mathf.Clamp(_width * 0.5f, 0.75f, 2.5f);

        // With no ground near the source, the reason is set at once, the loop never runs, and a
        // padding point is added later.
        if (!GroundAt(source, 3f, out Vector3 at, out Vector3 atN))
        {
            at = source;
            atN = Up(source);
            EndReason = "kein Boden unter der Quelle";
        }
        AddPoint(at, atN, 0f, 0f);
        // Zero until the first real move. It is reset to zero after a drop, so the new heading
        // comes from the landing slope alone.
        Vector3 last = Vector3.zero;
        int flat = 0;
        int stuck = 0;
        float max = MaxLength;
        // The 3000-point cap bounds the loop even when steps get very short.
        while (EndReason.Length == 0 && Total < max && Path.Count < 3000)
        {
            Vector3 up = Up(at);
            Vector3 down = -up;
            Vector3 dir;
            // Gravity projected onto the surface plane; its length is the sine of the slope angle.
            // Below 0.05 (about 2.9°) the ground counts as flat.
            Vector3 fall = Vector3.ProjectOnPlane(down, atN);
            float slope = fall.magnitude;
            if (slope < 0.05f)
            {
                // Flat ground carries the remembered heading for at most 8 steps. With no heading
                // yet, such as flat ground at the source, the trace ends as a basin.
                dir = Vector3.ProjectOnPlane(last, atN);
                if (flat >= 8 || dir.sqrMagnitude < 0.0001f)
                {
                    EndReason = "Mulde";
                    break;
                }
                dir.Normalize();
                flat++;
            }
            else
            {
                fall /= slope;
                // Half weight of the previous heading damps zigzags. For example, fall (1,0,0)
                // with last (0,0,1) becomes the normalized (1,0,0.5).
                dir = last == Vector3.zero ? fall : (fall + Vector3.ProjectOnPlane(last, atN) * 0.5f).normalized;
                flat = 0;
            }
            Vector3 start = at + atN * Lift;
            Vector3 target = start + dir * step;
            Vector3 next = at;
            Vector3 nextN = atN;
            bool found = false;
            // Largest upward step allowed at landing. A sidestep along a wall raises it to 0.5.
            float maxRise = 0.15f;
            RaycastHit hit;
            // A collider between the lifted start and the target means a wall or bank blocks the
            // step.
            if (Physics.Linecast(start, target, out RaycastHit wall, Ground, QueryTriggerInteraction.Ignore))
            {
                Vector3 wallN = wall.normal;
                // Gravity projected onto the wall runs downhill along it. On a near-horizontal
                // face that projection vanishes, so the heading is projected instead, then the
                // ground normal.
                Vector3 slide = Vector3.ProjectOnPlane(down, wallN);
                bool flatWall = slide.magnitude < 0.05f;
                if (flatWall)
                {
                    slide = Vector3.ProjectOnPlane(dir, wallN);
                    if (slide.sqrMagnitude < 0.01f)
                    {
                        slide = Vector3.ProjectOnPlane(atN, wallN);
                    }
                }

                // Moves one step along slide from a point Lift off the wall. It succeeds only if
                // that stretch is clear and a surface lies within Lift + 2·step along the wall
                // normal. It writes next, nextN and dir through the captured variables.
                bool SlideAlongWall()
                {
                    if (slide.sqrMagnitude < 0.0001f)
                    {
                        return false;
                    }
                    Vector3 along = slide.normalized;
                    Vector3 from = wall.point + wallN * Lift;
                    Vector3 to = from + along * step;
                    RaycastHit onWall;
                    if (Physics.Linecast(from, to, Ground, QueryTriggerInteraction.Ignore) || !Surface(to, wallN, 0f, Lift + step * 2f, out onWall))
                    {
                        return false;
                    }
                    next = onWall.point;
                    nextN = onWall.normal;
                    dir = along;
                    return true;
                }

                // Sloped walls are slid along first. A level face tries the turning fan first and
                // its slide only later.
                if (!flatWall && SlideAlongWall())
                {
                    found = true;
                    flat = 0;
                }
                bool canSide = false;
                bool sideFlat = false;
                // Line along both surfaces. It is oriented downhill, or, when level within 0.02,
                // away from reversing the heading. A level side is only allowed while the flat
                // budget of 8 lasts.
                Vector3 side = Vector3.Cross(atN, wallN);
                if (!found && side.sqrMagnitude >= 0.001f)
                {
                    side.Normalize();
                    float drop = Vector3.Dot(side, down);
                    if (drop < -0.02f || Mathf.Abs(drop) <= 0.02f && Vector3.Dot(side, dir) < 0f)
                    {
                        side = -side;
                        drop = -drop;
                    }
                    sideFlat = drop < 0.03f;
                    Vector3 sideEnd = start + side * step;
                    if ((!sideFlat || flat < 8) && !Physics.Linecast(start, sideEnd, Ground, QueryTriggerInteraction.Ignore))
                    {
                        canSide = true;
                    }
                }
                // Tries headings turned ±20° up to ±140° around the normal, nearest first. It
                // keeps the lowest landing that rises less than 0.15, comparing both signs at one
                // angle, and stops at the first angle that yields any landing.
                if (!found && (!canSide || sideFlat))
                {
                    float best = 0.15f;
                    Vector3 bestPoint = at;
                    Vector3 bestNormal = atN;
                    Vector3 bestDir = dir;
                    for (int turn = 1; turn <= 7 && bestPoint == at; turn++)
                    {
                        for (int sign = -1; sign <= 1; sign += 2)
                        {
                            Vector3 turned = Quaternion.AngleAxis(sign * turn * 20f, atN) * dir;
                            Vector3 probe = start + turned * step;
                            if (Physics.Linecast(start, probe, Ground, QueryTriggerInteraction.Ignore))
                            {
                                continue;
                            }
                            if (Surface(probe, atN, 0f, Lift + step * 2f, out hit) || Sweep(probe, atN, step * 2.5f, out hit))
                            {
                                float rise = Vector3.Dot(hit.point - at, up);
                                if (rise < best)
                                {
                                    best = rise;
                                    bestPoint = hit.point;
                                    bestNormal = hit.normal;
                                    bestDir = turned;
                                }
                            }
                        }
                    }
                    if (bestPoint != at)
                    {
                        next = bestPoint;
                        nextN = bestNormal;
                        dir = bestDir;
                        found = true;
                        flat = 0;
                    }
                }
                // Sliding along a level face counts as a flat step, so it also draws on the budget
                // of 8.
                if (!found && flatWall && flat < 8 && SlideAlongWall())
                {
                    found = true;
                    flat++;
                }
                // A sidestep only sets the heading and target; the landing probe below places the
                // point, with maxRise 0.5.
                if (!found && canSide)
                {
                    dir = side;
                    target = start + dir * step;
                    maxRise = 0.5f;
                    if (sideFlat)
                    {
                        flat++;
                    }
                }
                if (!found && !canSide)
                {
                    EndReason = "Abgrund oder Wand";
                    break;
                }
            }
            if (!found)
            {
                // Landing: first straight along the ground normal, then the turned rays of Sweep.
                if (Surface(target, atN, 0f, Lift + step * 2f, out hit) || Sweep(target, atN, step * 2.5f, out hit))
                {
                    next = hit.point;
                    nextN = hit.normal;
                    found = true;
                }
                else
                {
                    // No landing nearby means an edge. A gravity ray finds the floor; a miss ends
                    // the trace. The lip is the target lowered to the height of the current point.
                    // Free-fall points are added every 1.5 units down until within 0.75 of the
                    // floor. For a 5-unit drop that gives the lip, −1.5 and −3, then the floor
                    // point.
                    Vector3 upAtTarget = Up(target);
                    if (!Physics.Raycast(target, -upAtTarget, out RaycastHit below, 400f, Ground, QueryTriggerInteraction.Ignore))
                    {
                        EndReason = "Abgrund oder Wand";
                        break;
                    }
                    // Free-fall points get the horizontal heading as normal, so the band faces
                    // forward down the drop.
                    Vector3 face = Vector3.ProjectOnPlane(dir, upAtTarget);
                    if (face.sqrMagnitude < 0.0001f)
                    {
                        face = Vector3.ProjectOnPlane(atN, upAtTarget);
                    }
                    face = face.sqrMagnitude < 0.0001f ? Vector3.forward : face.normalized;
                    Vector3 lip = target - upAtTarget * Vector3.Dot(target - at, upAtTarget);
                    float height = Vector3.Dot(lip - below.point, upAtTarget);
                    AddPoint(lip, face, 1f, 1f);
                    for (float fallen = 1.5f; height - fallen > 0.75f; fallen += 1.5f)
                    {
                        AddPoint(lip - upAtTarget * fallen, face, 1f, 1f);
                    }
                    next = below.point;
                    nextN = below.normal;
                    AddPoint(next, nextN, 1f, 1f);
                    last = Vector3.zero;
                    flat = 0;
                    stuck = 0;
                }
            }
            if (found)
            {
                // A landing higher than maxRise above the current point means the course would
                // flow uphill, so it ends as a basin.
                if (Vector3.Dot(next - at, up) > maxRise)
                {
                    EndReason = "Mulde";
                    break;
                }
                // More than four consecutive moves shorter than 15% of a step also end as a basin.
                if (Vector3.Distance(at, next) < step * 0.15f)
                {
                    if (++stuck > 4)
                    {
                        EndReason = "Mulde";
                        break;
                    }
                }
                else
                {
                    stuck = 0;
                }
                // Steepness is the cosine between the move and gravity-down, clamped to 0–1. A
                // move 45° downward gives about 0.71.
                AddPoint(next, nextN, Mathf.Clamp01(Vector3.Dot((next - at).normalized, down)), 0f);
                // Heading memory moves 60% toward the new direction each step.
                last = (last == Vector3.zero ? dir : Vector3.Lerp(last, dir, 0.6f)).normalized;
            }
            // Ends in any other registered liquid containing the point and snaps the last point to
            // its surface. The old pool of this flow still exists while Trace runs, so it is
            // excluded.
            foreach (ForgeLiquid lake in ForgeLiquid.All)
            {
                if (lake != null && lake.gameObject != _pool && lake.Contains(next, float.PositiveInfinity, 0.3f))
                {
                    Path[Path.Count - 1] = lake.SurfacePoint(next);
                    EndReason = lake.Lava ? "Lavasee" : "See";
                    break;
                }
            }
            if (EndReason.Length > 0)
            {
                break;
            }
            // Coming within √0.5·step of any point older than the last four means the course
            // circles, so it ends as a basin.
            for (int i = 0; i < Path.Count - 4; i++)
            {
                if ((Path[i] - next).sqrMagnitude < step * step * 0.5f)
                {
                    EndReason = "Mulde";
                    break;
                }
            }
            at = next;
            atN = nextN;
        }
        // Without another reason, the length or point cap ended the loop.
        if (EndReason.Length == 0)
        {
            EndReason = "Höchstlänge";
        }
        Smooth();
        if (Path.Count < 2)
        {
            // Pads to two points so BuildBand, PointAt and the interaction always have a segment.
            AddPoint(at + Vector3.forward * 0.5f, atN, 0f, 0f);
        }
        // Recount replaces the running sum from AddPoint with the length of the smoothed
        // positions.
        Recount();
        ComputeBounds();
        Plugin.Trace(string.Format("[Forge] {0}: {1:0} m, {2} Punkte, endet: {3}.", Lava ? "Lavastrom" : "Wasserlauf", Total, Path.Count, EndReason));

        void AddPoint(Vector3 q, Vector3 nq, float steep, float free)
        {
            if (Path.Count > 0)
            {
                Total += Vector3.Distance(Path[Path.Count - 1], q);
            }
            Path.Add(q);
            // A zero normal falls back to local up, so _norm holds only unit vectors.
            _norm.Add(nq.sqrMagnitude > 1e-06f ? nq.normalized : Up(q));
            _steep.Add(steep);
            _free.Add(free);
        }
    }

    /// <summary>
    /// Two passes of a 1-2-3-2-1 weighted average (weights sum to 9) over the interior points, each
    /// read from a copy of the previous pass. Points within two of a free-fall point are kept, so
    /// drops stay straight. Paths with under five points are left unchanged.
    /// </summary>
    private void Smooth()
    {
        if (Path.Count < 5)
        {
            return;
        }
        for (int pass = 0; pass < 2; pass++)
        {
            List<Vector3> copy = new List<Vector3>(Path);
            for (int i = 2; i < Path.Count - 2; i++)
            {
                if (_free[i] > 0.5f || _free[i - 1] > 0.5f || _free[i + 1] > 0.5f || _free[i - 2] > 0.5f || _free[i + 2] > 0.5f)
                {
                    continue;
                }
                Path[i] = (copy[i - 2] + copy[i - 1] * 2f + copy[i] * 3f + copy[i + 1] * 2f + copy[i + 2]) / 9f;
            }
        }
        SmoothNormals(2);
        Settle(0.3f);
    }

    /// <summary>
    /// Triangular weights radius + 1 − |offset|, which gives 1,2,3,2,1 for radius 2. Indices are
    /// clamped, so end normals are counted more than once. Free-fall normals neither change nor
    /// contribute.
    /// </summary>
    private void SmoothNormals(int radius)
    {
        List<Vector3> copy = new List<Vector3>(_norm);
        for (int i = 0; i < _norm.Count; i++)
        {
            if (_free[i] > 0.5f)
            {
                continue;
            }
            Vector3 sum = Vector3.zero;
            for (int o = -radius; o <= radius; o++)
            {
                int j = Mathf.Clamp(i + o, 0, copy.Count - 1);
                if (!(_free[j] > 0.5f))
                {
                    sum += copy[j] * (radius + 1 - Mathf.Abs(o));
                }
            }
            if (sum.sqrMagnitude > 1e-06f)
            {
                _norm[i] = sum.normalized;
            }
        }
    }

    /// <summary>
    /// Re-projects each grounded point onto the surface along its normal, moving it at most 1.5 up
    /// and maxDown down. It then caps the rise over a grounded predecessor at 0.02. This runs
    /// forward in place, so each point compares with its already settled predecessor. Point 0 is
    /// untouched.
    /// </summary>
    private void Settle(float maxDown = 0.3f)
    {
        for (int i = 1; i < Path.Count; i++)
        {
            if (_free[i] > 0.5f)
            {
                continue;
            }
            Vector3 p = Path[i];
            Vector3 n = _norm[i];
            if (Surface(p, n, 1.5f, 3f, out RaycastHit hit))
            {
                p += n * Mathf.Clamp(Vector3.Dot(hit.point - p, n), -maxDown, 1.5f);
            }
            if (_free[i - 1] < 0.5f)
            {
                Vector3 prev = Path[i - 1];
                Vector3 up = Up(prev);
                float rise = Vector3.Dot(p - prev, up);
                if (rise > 0.02f)
                {
                    p -= up * (rise - 0.02f);
                }
            }
            Path[i] = p;
        }
    }

    private void ComputeBounds()
    {
        // Needs a non-empty Path, which both Trace and TryReplay ensure. Expand grows the box size
        // by the given amounts, half on each side.
        _bounds = new Bounds(Path[0], Vector3.one);
        foreach (Vector3 point in Path)
        {
            _bounds.Encapsulate(point);
        }
        _bounds.Expand(new Vector3(_width + 4f, 6f, _width + 4f));
        if (ForgeUp.InField(Path[0]) || ForgeUp.InField(Path[Path.Count - 1]))
        {
            _bounds.Expand(6f);
        }
    }

    /// <summary>
    /// Rebuilds _dist from the current positions and sets Total to the last entry.
    /// </summary>
    private void Recount()
    {
        _dist.Clear();
        float sum = 0f;
        for (int i = 0; i < Path.Count; i++)
        {
            if (i > 0)
            {
                sum += Vector3.Distance(Path[i - 1], Path[i]);
            }
            _dist.Add(sum);
        }
        Total = sum;
    }

    private void ComputeSteep()
    {
        _steep.Clear();
        for (int i = 0; i < Path.Count; i++)
        {
            // Central difference, one-sided at the ends. A span heading straight down gives 1;
            // level or rising spans give 0.
            Vector3 span = Path[Mathf.Min(i + 1, Path.Count - 1)] - Path[Mathf.Max(i - 1, 0)];
            _steep.Add(span.sqrMagnitude > 1e-06f ? Mathf.Clamp01(-Vector3.Dot(span.normalized, Up(Path[i]))) : 0f);
        }
    }

    /// <summary>
    /// Stores positions relative to origin so a replay lines up after the stage moves. Positions
    /// and normals are flattened as xyz triples; steepness isn't stored and is recomputed on
    /// replay.
    /// </summary>
    internal FlowRecording.Rec Snapshot(Vector3 origin)
    {
        FlowRecording.Rec rec = new FlowRecording.Rec
        {
            Key = KeyNow,
            End = EndReason,
            P = new float[Path.Count * 3],
            N = new float[Path.Count * 3],
            F = _free.ToArray()
        };
        for (int i = 0; i < Path.Count; i++)
        {
            Vector3 p = Path[i] - origin;
            Vector3 n = _norm[i];
            rec.P[3 * i] = p.x;
            rec.P[3 * i + 1] = p.y;
            rec.P[3 * i + 2] = p.z;
            rec.N[3 * i] = n.x;
            rec.N[3 * i + 1] = n.y;
            rec.N[3 * i + 2] = n.z;
        }
        return rec;
    }

    private bool TryReplay()
    {
        FlowRecording.Rec rec = FlowRecording.Find(this);
        // Rejects records that are missing or inconsistent: normals must match the positions in
        // length and there must be one free weight per point.
        if (rec == null || rec.P == null || rec.P.Length < 3 || rec.N == null || rec.F == null)
        {
            return false;
        }
        int count = rec.P.Length / 3;
        if (rec.N.Length != rec.P.Length || rec.F.Length != count)
        {
            return false;
        }
        // Replays the stored, already refined path. Trace and Refine are skipped, so only
        // steepness, distances and bounds are rebuilt.
        Vector3 origin = StageOffsets.OriginOf(transform);
        Path.Clear();
        _norm.Clear();
        _free.Clear();
        for (int i = 0; i < count; i++)
        {
            Path.Add(new Vector3(rec.P[3 * i], rec.P[3 * i + 1], rec.P[3 * i + 2]) + origin);
            _norm.Add(new Vector3(rec.N[3 * i], rec.N[3 * i + 1], rec.N[3 * i + 2]));
            _free.Add(rec.F[i]);
        }
        EndReason = rec.End ?? "";
        ComputeSteep();
        Recount();
        ComputeBounds();
        return true;
    }

    /// <summary>
    /// Three passes of Chaikin corner cutting at the quarter points, keeping both ends; each pass
    /// turns n points into 2n. The result is then resampled every 0.5 units, normals are smoothed
    /// with radius 4, points are settled with at most 0.2 down, and steepness and distances are
    /// recomputed.
    /// </summary>
    private void Refine()
    {
        // Normalized lerp of normals that falls back to u when the blend nearly cancels out.
        Vector3 Mix(Vector3 u, Vector3 v, float t)
        {
            Vector3 w = Vector3.Lerp(u, v, t);
            return w.sqrMagnitude > 0.0001f ? w.normalized : u;
        }

        if (Path.Count < 3)
        {
            return;
        }
        List<Vector3> pts = new List<Vector3>(Path);
        List<Vector3> nrm = new List<Vector3>(_norm);
        List<float> fre = new List<float>(_free);
        for (int pass = 0; pass < 3; pass++)
        {
            List<Vector3> p2 = new List<Vector3> { pts[0] };
            List<Vector3> n2 = new List<Vector3> { nrm[0] };
            List<float> f2 = new List<float> { fre[0] };
            for (int i = 0; i < pts.Count - 1; i++)
            {
                p2.Add(Vector3.Lerp(pts[i], pts[i + 1], 0.25f));
                p2.Add(Vector3.Lerp(pts[i], pts[i + 1], 0.75f));
                n2.Add(Mix(nrm[i], nrm[i + 1], 0.25f));
                n2.Add(Mix(nrm[i], nrm[i + 1], 0.75f));
                f2.Add(Mathf.Lerp(fre[i], fre[i + 1], 0.25f));
                f2.Add(Mathf.Lerp(fre[i], fre[i + 1], 0.75f));
            }
            p2.Add(pts[pts.Count - 1]);
            n2.Add(nrm[nrm.Count - 1]);
            f2.Add(fre[fre.Count - 1]);
            pts = p2;
            nrm = n2;
            fre = f2;
        }
        List<Vector3> outP = new List<Vector3> { pts[0] };
        List<Vector3> outN = new List<Vector3> { nrm[0] };
        List<float> outF = new List<float> { fre[0] };
        float carry = 0f;
        for (int i = 1; i < pts.Count; i++)
        {
            Vector3 a = pts[i - 1];
            Vector3 b = pts[i];
            float len = Vector3.Distance(a, b);
            if (len < 1e-05f)
            {
                continue;
            }
            // Carry is the distance walked past the last sample in the previous segment. For
            // example, a segment of length 1.2 with carry 0 samples at 0.5 and 1.0 and leaves
            // carry 0.2, so the next segment samples first at 0.3.
            float s = 0.5f - carry;
            for (; s <= len; s += 0.5f)
            {
                float t = s / len;
                outP.Add(Vector3.Lerp(a, b, t));
                outN.Add(Mix(nrm[i - 1], nrm[i], t));
                outF.Add(Mathf.Lerp(fre[i - 1], fre[i], t));
            }
            carry = len - (s - 0.5f);
        }
        // Appends the true end when the last sample falls more than 0.1 short of it.
        if ((outP[outP.Count - 1] - pts[pts.Count - 1]).sqrMagnitude > 0.01f)
        {
            outP.Add(pts[pts.Count - 1]);
            outN.Add(nrm[nrm.Count - 1]);
            outF.Add(fre[fre.Count - 1]);
        }
        Path.Clear();
        Path.AddRange(outP);
        _norm.Clear();
        _norm.AddRange(outN);
        _free.Clear();
        _free.AddRange(outF);
        SmoothNormals(4);
        Settle(0.2f);
        ComputeSteep();
        Recount();
    }

    /// <summary>
    /// Builds a ring of 17 vertices per point, from the left edge over the top to the right edge,
    /// under the bottom and back to the left. The top bulges by the depth and the bottom sinks by
    /// 0.9 of it. Consecutive rings form 16 quads, 96 indices per segment, stored in path order so
    /// a prefix reveals the course from its source.
    /// </summary>
    private void BuildBand()
    {
        if (_band != null)
        {
            Destroy(_band);
        }
        if (_bandMesh != null)
        {
            Destroy(_bandMesh);
        }
        if (_mat != null)
        {
            Destroy(_mat);
        }
        _band = new GameObject(Lava ? "LorviNex_Lavastrom" : "LorviNex_Wasserlauf");
        _band.transform.SetParent(transform, false);
        _band.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        _band.transform.localScale = Vector3.one;

        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uv0 = new List<Vector2>();
        List<Vector2> uv1 = new List<Vector2>();
        List<Color> colors = new List<Color>();
        List<int> tris = new List<int>();
        // The V coordinate grows by distance / (1 + 1.8·steep). One unit at steepness 1 adds about
        // 0.36, so texture features stretch on steep parts.
        float[] flowV = new float[Path.Count];
        for (int i = 1; i < Path.Count; i++)
        {
            flowV[i] = flowV[i - 1] + (_dist[i] - _dist[i - 1]) / (1f + _steep[i] * 1.8f);
        }
        float half = _width * 0.5f;
        float depth = Depth;
        Vector3 origin = Path.Count > 0 ? Path[0] : Vector3.zero;
        // Per-flow noise offset derived from the start position, so neighbouring flows wobble
        // differently.
        float seed = Mathf.Abs(origin.x * 0.137f + origin.z * 0.311f) % 100f;
        Vector3[] sides = new Vector3[Path.Count];
        Vector3[] ups = new Vector3[Path.Count];
        Vector3 prevSide = Vector3.zero;
        // Side vectors with fallbacks for degenerate crosses. Each is flipped to agree with the
        // previous one, which keeps the band from twisting.
        for (int i = 0; i < Path.Count; i++)
        {
            Vector3 tangent = Path[Mathf.Min(i + 1, Path.Count - 1)] - Path[Mathf.Max(i - 1, 0)];
            Vector3 side = Vector3.Cross(_norm[i], tangent);
            if (side.sqrMagnitude < 1e-06f)
            {
                side = Vector3.Cross(Up(Path[i]), tangent);
            }
            if (side.sqrMagnitude < 1e-06f)
            {
                side = prevSide == Vector3.zero ? Vector3.right : prevSide;
            }
            side.Normalize();
            if (prevSide != Vector3.zero && Vector3.Dot(side, prevSide) < 0f)
            {
                side = -side;
            }
            sides[i] = side;
            prevSide = side;
        }
        // Three 1-2-1 passes over the side vectors; the end vectors stay fixed.
        for (int pass = 0; pass < 3; pass++)
        {
            Vector3[] copy = (Vector3[])sides.Clone();
            for (int i = 1; i < sides.Length - 1; i++)
            {
                sides[i] = (copy[i - 1] + copy[i] * 2f + copy[i + 1]).normalized;
            }
        }
        for (int i = 0; i < Path.Count; i++)
        {
            Vector3 up = Vector3.Cross(Path[Mathf.Min(i + 1, Path.Count - 1)] - Path[Mathf.Max(i - 1, 0)], sides[i]);
            // Up is perpendicular to the tangent and side, but falls back to the point normal when
            // degenerate or pointing against it.
            if (up.sqrMagnitude < 1e-06f || Vector3.Dot(up, _norm[i]) < 0f)
            {
                up = _norm[i];
            }
            ups[i] = up.normalized;
        }
        for (int i = 0; i < Path.Count; i++)
        {
            float dist = _dist[i];
            Vector3 side = sides[i];
            Vector3 up = ups[i];
            float free = Mathf.SmoothStep(0f, 1f, _free[i]);
            bool airborne = free > 0.999f;
            // Starts at 30% width at the source and reaches full width after 4 units; distance 2
            // gives 0.65.
            float taper = Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(dist / 4f));
            float wobble = Lava ? 0.45f : 0.3f;
            // Each edge wobbles on its own Perlin curve. For water the factor is 0.85–1.15; for
            // lava it is 0.775–1.225, then scaled again by 0.85–1.15.
            float left = half * taper * (1f - wobble * 0.5f + wobble * Mathf.PerlinNoise(dist * 0.21f, seed));
            float right = half * taper * (1f - wobble * 0.5f + wobble * Mathf.PerlinNoise(dist * 0.21f, seed + 41.3f));
            if (Lava)
            {
                left *= 0.85f + 0.3f * Mathf.PerlinNoise(dist * 0.7f, seed + 9f);
                right *= 0.85f + 0.3f * Mathf.PerlinNoise(dist * 0.7f, seed + 19f);
            }
            float deep = depth * taper * (0.8f + 0.4f * Mathf.PerlinNoise(dist * 0.13f, seed + 77f));
            Vector3 center = Path[i];
            float leftGround = 0f;
            float rightGround = 0f;
            // Edge vertices follow the terrain height at each edge, clamped to −1.2…0.8. The
            // offset is weighted by |cos|, so it fades to nothing at the centre line. Free-falling
            // points skip this.
            if (!airborne)
            {
                if (Surface(center - side * left, up, 1.5f, 3f, out RaycastHit leftHit))
                {
                    leftGround = Mathf.Clamp(Vector3.Dot(leftHit.point - center, up), -1.2f, 0.8f);
                }
                if (Surface(center + side * right, up, 1.5f, 3f, out RaycastHit rightHit))
                {
                    rightGround = Mathf.Clamp(Vector3.Dot(rightHit.point - center, up), -1.2f, 0.8f);
                }
            }
            // The last 2.5 units narrow down to 25% at the end.
            float tail = Mathf.Lerp(0.25f, 1f, Mathf.Clamp01((Total - dist) / 2.5f));
            float l = left * tail;
            float r = right * tail;
            float d = deep * tail;
            // In free fall the section rounds toward a column, with depth at least 0.42 of the
            // width. It is also lifted from 0.04 to 0.9·depth + 0.05.
            d = Mathf.Lerp(d, Mathf.Max(d, (l + r) * 0.42f), free);
            float lift = Mathf.Lerp(0.04f, d * 0.9f + 0.05f, free);
            for (int k = 0; k <= 16; k++)
            {
                float angle = 3.1415927f - k / 16f * 3.1415927f * 2f;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                float across = cos < 0f ? cos * l : cos * r;
                float ground = (cos < 0f ? leftGround * -cos : rightGround * cos) * (1f - free);
                float bulge = sin >= 0f ? d * Mathf.Pow(sin, Lava ? 0.8f : 0.9f) : d * 0.9f * sin;
                verts.Add(center + side * across + up * (ground + lift + bulge));
                uv0.Add(new Vector2(0.5f + 0.5f * cos, flowV[i]));
                uv1.Add(new Vector2(dist, 0f));
                colors.Add(new Color(_steep[i], 0f, 0f, 1f));
            }
            if (i > 0)
            {
                int row = verts.Count - 17;
                int prev = row - 17;
                for (int k = 0; k < 16; k++)
                {
                    tris.AddRange(new[] { prev + k, row + k, prev + k + 1, prev + k + 1, row + k, row + k + 1 });
                }
            }
        }
        Mesh mesh = new Mesh
        {
            name = _band.name,
            indexFormat = verts.Count > 60000 ? IndexFormat.UInt32 : IndexFormat.UInt16
        };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uv0);
        mesh.SetUVs(1, uv1);
        mesh.SetColors(colors);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        mesh.MarkDynamic();
        _bandMesh = mesh;
        _allTris = tris;
        _rowTris = 96;
        // Starts fully shown; ShowUpTo trims it on the next Update.
        _shownRows = Path.Count - 1;
        _band.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = _band.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        // Look "forge" skips the game material. Otherwise a catalogued game material is copied,
        // then the custom flow shader is tried, then a plain unlit colour.
        Material source = (Flow.Look ?? "vanilla") == "forge" ? null : MaterialCatalog.Find(Lava ? "M_LavaStream" : "Waterfall_Spline");
        _vanillaLook = source != null;
        Shader shader = ForgeFogVolume.FxShader(Lava ? "LorviNex/FlowLava" : "LorviNex/FlowWater");
        if (source != null)
        {
            _mat = new Material(source) { name = _band.name };
            Plugin.Trace("[Forge] " + (Lava ? "Lavastrom" : "Wasserlauf") + ": Aussehen des Spiels (" + source.name + ", " + source.shader.name + ").");
        }
        else if (shader != null)
        {
            _mat = new Material(shader) { name = _band.name };
            _mat.SetFloat("_Width", _width);
            Color color = LiquidColor;
            if (Spec?.Liquid?.Color != null)
            {
                if (Lava)
                {
                    _mat.SetColor("_HotColor", color);
                }
                else
                {
                    // Only an explicit liquid colour overrides the shader defaults. For example,
                    // (0.16, 0.42, 0.55) gives a shallow colour of about (0.36, 0.77, 0.87) and a
                    // deep colour of about (0.08, 0.27, 0.47).
                    _mat.SetColor("_ShallowColor", new Color(Mathf.Min(1f, color.r * 1.6f + 0.1f), Mathf.Min(1f, color.g * 1.6f + 0.1f), Mathf.Min(1f, color.b * 1.4f + 0.1f), 0.7f));
                    _mat.SetColor("_DeepColor", new Color(color.r * 0.5f, color.g * 0.65f, color.b * 0.85f, 0.85f));
                }
            }
        }
        else
        {
            _mat = new Material(Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color")) { name = _band.name };
            _mat.color = LiquidColor;
            Plugin.Log.LogWarning("[Forge] Fluss-Shader fehlt im Paket – schlichte Farbe.");
        }
        renderer.sharedMaterial = _mat;
    }

    /// <summary>
    /// Recreates the particle system with zero emission rate; EmitFx places each particle by hand.
    /// World simulation space keeps emitted particles in place when this object moves. Lava also
    /// gets point lights every max(20, Total/8) units from 4 on, so Total 100 gives lights at 4,
    /// 24, 44, 64 and 84.
    /// </summary>
    private void BuildFx()
    {
        if (_fx != null)
        {
            Destroy(_fx.gameObject);
        }
        foreach (Light light in _lights)
        {
            if (light != null)
            {
                Destroy(light.gameObject);
            }
        }
        _lights.Clear();
        _lightAt.Clear();
        GameObject go = new GameObject(Lava ? "Funken" : "Gischt");
        go.transform.SetParent(transform, false);
        _fx = go.AddComponent<ParticleSystem>();
        _fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = _fx.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;
        main.startSpeed = 0f;
        main.startLifetime = Lava ? new ParticleSystem.MinMaxCurve(0.8f, 1.8f) : new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
        main.startSize = Lava ? new ParticleSystem.MinMaxCurve(0.04f, 0.1f) : new ParticleSystem.MinMaxCurve(0.4f, 1.1f);
        main.startColor = Lava
            ? new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.15f), new Color(1f, 0.92f, 0.55f))
            : new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.55f), new Color(0.85f, 0.95f, 1f, 0.35f));
        main.gravityModifier = Lava ? -0.05f : 0.35f;
        ParticleSystem.EmissionModule emission = _fx.emission;
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = _fx.shape;
        shape.enabled = false;
        ParticleSystem.SizeOverLifetimeModule size = _fx.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, Lava
            ? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f))
            : new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 1.4f)));
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _fx.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = gradient;
        Material dots = ForgeLiquid.DotParticles(Lava);
        if (dots != null)
        {
            _fx.GetComponent<ParticleSystemRenderer>().sharedMaterial = dots;
        }
        _fx.Play();
        if (Lava)
        {
            float spacing = Mathf.Max(20f, Total / 8f);
            for (float at = 4f; at < Total; at += spacing)
            {
                GameObject lightGo = new GameObject("Glutlicht");
                lightGo.transform.SetParent(transform, false);
                // PointAt and NormalAt need _dist, which Recount has filled before BuildFx runs.
                lightGo.transform.position = PointAt(at) + NormalAt(at) * 1.5f;
                Light light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.5f, 0.15f);
                light.range = Mathf.Clamp(_width * 3f + 6f, 8f, 30f);
                light.intensity = 1.8f;
                light.shadows = LightShadows.None;
                _lights.Add(light);
                _lightAt.Add(at);
            }
        }
    }

    /// <summary>
    /// Adds a pool only when the trace ended as a basin, Pool isn't false, there are two or more
    /// points, and gravity lies within 5° of world up, because the rim is sampled along world y.
    /// </summary>
    private void BuildPool()
    {
        if (_pool != null)
        {
            Destroy(_pool);
        }
        _pool = null;
        if (!(Flow.Pool ?? true) || EndReason != "Mulde" || Path.Count < 2)
        {
            return;
        }
        Vector3 end = Path[Path.Count - 1];
        if (Vector3.Angle(ForgeUp.GravityAt(end), Vector3.up) > 5f)
        {
            return;
        }
        float radius = Mathf.Clamp(_width * 1.8f, 2.5f, 30f);
        float rim = float.MinValue;
        // Samples 16 ground points on a circle. The rim is their lowest height, capped at 0.45
        // above the end, and a miss counts as the end height. If the rim isn't 0.15 above the end,
        // the radius shrinks by 0.7, at most four times; width 3 tries 5.4, 3.78, 2.65 and 1.85.
        for (int tries = 0; tries < 4 && rim < end.y + 0.15f; tries++)
        {
            rim = end.y + 0.45f;
            for (int i = 0; i < 16; i++)
            {
                float angle = i * 3.1415927f * 2f / 16f;
                if (GroundAt(new Vector3(end.x + Mathf.Cos(angle) * radius, end.y, end.z + Mathf.Sin(angle) * radius), 3f, out Vector3 ground))
                {
                    rim = Mathf.Min(rim, ground.y);
                }
                else
                {
                    rim = Mathf.Min(rim, end.y);
                }
            }
            radius *= 0.7f;
        }
        // Undoes the last shrink so radius matches the circle that produced rim.
        radius /= 0.7f;
        if (rim < end.y + 0.15f || radius < 1f)
        {
            return;
        }
        // The box spans from rim − height up to rim, so the liquid surface sits at the rim height.
        float height = Mathf.Max(0.6f, rim - end.y + 0.8f);
        float[] outline = new float[32];
        for (int i = 0; i < 16; i++)
        {
            float angle = i * 3.1415927f * 2f / 16f;
            outline[i * 2] = end.x + Mathf.Cos(angle) * radius;
            outline[i * 2 + 1] = end.z + Mathf.Sin(angle) * radius;
        }
        _pool = new GameObject(Lava ? "Lavatümpel" : "Tümpel");
        _pool.transform.SetParent(transform, false);
        // Kept inactive until UpdateInner sees the front reach the end.
        _pool.SetActive(false);
        ForgeLiquid liquid = _pool.AddComponent<ForgeLiquid>();
        LiquidSpec src = Spec?.Liquid;
        LiquidSpec copy = src == null ? null : new LiquidSpec
        {
            Color = src.Color,
            Visibility = src.Visibility,
            Oxygen = src.Oxygen,
            Drown = src.Drown,
            Swim = src.Swim,
            Heat = src.Heat,
            Damage = src.Damage,
            Cool = src.Cool
        };
        liquid.Configure(Lava, copy, new Vector3(end.x, rim - height * 0.5f, end.z), new Vector3(radius * 2f, height, radius * 2f), outline);
    }

    /// <summary>
    /// Interpolates along arc length and clamps to the first and last point. For example, _dist
    /// {0,1,3} with d = 2 lands halfway between points 1 and 2.
    /// </summary>
    internal Vector3 PointAt(float d)
    {
        if (Path.Count == 0)
        {
            return transform.position;
        }
        if (d <= 0f)
        {
            return Path[0];
        }
        int i = FirstAtOrAfter(d);
        if (i < 0)
        {
            return Path[Path.Count - 1];
        }
        float span = Mathf.Max(0.0001f, _dist[i] - _dist[i - 1]);
        return Vector3.Lerp(Path[i - 1], Path[i], (d - _dist[i - 1]) / span);
    }

    /// <summary>
    /// Binary search for the smallest index of 1 or more whose _dist is at least d, or −1 when d
    /// exceeds Total. It needs ascending _dist with one entry per point.
    /// </summary>
    private int FirstAtOrAfter(float d)
    {
        int lo = 1;
        int hi = Path.Count - 1;
        int found = -1;
        while (lo <= hi)
        {
            int mid = lo + hi >> 1;
            if (_dist[mid] >= d)
            {
                found = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }
        return found;
    }

    internal Vector3 NormalAt(float d)
    {
        // Returns world up when the normals don't match the path, for example before any trace.
        if (_norm.Count == 0 || _norm.Count != Path.Count)
        {
            return Vector3.up;
        }
        if (d <= 0f)
        {
            return _norm[0];
        }
        int i = FirstAtOrAfter(d);
        if (i < 0)
        {
            return _norm[_norm.Count - 1];
        }
        float span = Mathf.Max(0.0001f, _dist[i] - _dist[i - 1]);
        Vector3 n = Vector3.Lerp(_norm[i - 1], _norm[i], (d - _dist[i - 1]) / span);
        return n.sqrMagnitude > 0.0001f ? n.normalized : _norm[i];
    }

    /// <summary>
    /// The editor and pause show the full course. Otherwise the front is (clock − delay)·speed,
    /// clamped to 0–Total; speed 6, delay 2 and clock 3 give 6 units.
    /// </summary>
    private float FrontNow()
    {
        if (EditorMode.Active || ForgeMotion.Paused)
        {
            return Total;
        }
        if (Speed <= 0f)
        {
            return ClockStarted() ? Total : 0f;
        }
        _clock.Clock = Flow.Clock;
        return Mathf.Clamp((ForgeMotion.ClockTime(_clock) - (Flow.Delay ?? 0f)) * Speed, 0f, Total);
    }

    private bool ClockStarted()
    {
        _clock.Clock = Flow.Clock;
        return ForgeMotion.ClockTime(_clock) - (Flow.Delay ?? 0f) >= 0f;
    }

    /// <summary>
    /// Wraps the frame work in debug timing; finally closes the measurement even if an exception is
    /// thrown.
    /// </summary>
    private void Update()
    {
        long frame = DebugFrames.Begin();
        long mem = DebugFrames.BeginMem();
        try
        {
            UpdateInner();
        }
        finally
        {
            DebugFrames.End("ForgeFlow.Update", frame);
            DebugFrames.EndMem("ForgeFlow.Update", mem);
        }
    }

    private void UpdateInner()
    {
        // A pending live edit may rebuild the path first, so all later steps see the new geometry.
        TryLive();
        if (Path.Count < 2)
        {
            return;
        }
        _front = FrontNow();
        if (_mat != null && !_vanillaLook)
        {
            _mat.SetFloat(FrontId, _front + (Lava ? 0f : 0.01f));
        }
        ShowUpTo(_front);
        for (int i = 0; i < _lights.Count; i++)
        {
            if (_lights[i] == null)
            {
                continue;
            }
            bool lit = _lightAt[i] <= _front;
            if (_lights[i].enabled != lit)
            {
                _lights[i].enabled = lit;
            }
            if (lit)
            {
                // Revealed lights flicker between 1.5 and 2.0 intensity.
                _lights[i].intensity = 1.5f + 0.5f * Mathf.PerlinNoise(Time.time * 2.5f + i, 0.3f);
            }
        }
        // The pool appears once the front is within 0.05 of the end.
        bool poolOn = _pool != null && _front >= Total - 0.05f;
        if (_pool != null && _pool.activeSelf != poolOn)
        {
            _pool.SetActive(poolOn);
        }
        EmitFx();
    }

    /// <summary>
    /// Counts the segments whose far end lies within front + 0.25 and submits that many index rows.
    /// It resubmits only when the count changes. Bounds aren't recalculated, so they stay those of
    /// the full mesh.
    /// </summary>
    private void ShowUpTo(float front)
    {
        if (_bandMesh == null || _allTris == null || _rowTris <= 0)
        {
            return;
        }
        int rows = 0;
        for (int i = 1; i < _dist.Count; i++)
        {
            if (!(_dist[i] <= front + 0.25f))
            {
                break;
            }
            rows = i;
        }
        if (front >= Total - 0.01f)
        {
            rows = Path.Count - 1;
        }
        if (rows == _shownRows)
        {
            return;
        }
        _shownRows = rows;
        _bandMesh.SetTriangles(_allTris, 0, Mathf.Min(_allTris.Count, rows * _rowTris), 0, false, 0);
    }

    /// <summary>
    /// Emission stops while the front is under 0.5, while time is frozen, and while the camera is
    /// more than 160 units from the bounds (25600 is 160²). The rate is capped at 120 per second,
    /// the accumulator at 30, and emission at 40 per frame.
    /// </summary>
    private void EmitFx()
    {
        if (_fx == null || _front <= 0.5f)
        {
            return;
        }
        float dt = Time.deltaTime;
        if (dt <= 0f)
        {
            return;
        }
        Camera cam = Camera.main;
        if (cam != null && _bounds.SqrDistance(cam.transform.position) > 25600f)
        {
            return;
        }
        // Lava emits front/4 per second clamped to 1–40, so a front of 100 gives 25. Water adds
        // 6·steep for each revealed point steeper than 0.5, cached until the front changes.
        float rate = Lava ? Mathf.Clamp(_front * 0.25f, 1f, 40f) : 0f;
        if (!Lava)
        {
            if (_front != _rateFront)
            {
                _rateFront = _front;
                _rateSteep = 0f;
                for (int i = 1; i < Path.Count; i++)
                {
                    if (_dist[i] > _front)
                    {
                        break;
                    }
                    if (_steep[i] > 0.5f)
                    {
                        _rateSteep += 6f * _steep[i];
                    }
                }
            }
            rate = _rateSteep;
        }
        _fxAcc = Mathf.Min(_fxAcc + Mathf.Min(rate, 120f) * dt, 30f);
        ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        int emitted = 0;
        while (_fxAcc >= 1f && emitted++ < 40)
        {
            _fxAcc--;
            float at;
            if (Lava)
            {
                at = Random.value * _front;
            }
            else
            {
                // Water spray picks random revealed steep points with up to 12 tries. After a miss
                // it stops for this frame, and the unit already taken from the accumulator is
                // lost.
                int tries = 0;
                int idx;
                do
                {
                    idx = Random.Range(1, Path.Count);
                    if (_steep[idx] > 0.5f && _dist[idx] <= _front)
                    {
                        break;
                    }
                }
                while (++tries < 12);
                if (tries >= 12)
                {
                    break;
                }
                at = _dist[idx];
            }
            Vector3 point = PointAt(at);
            Vector3 normal = NormalAt(at);
            Vector3 tangent = PointAt(at + 0.5f) - PointAt(Mathf.Max(0f, at - 0.5f));
            Vector3 side = Vector3.Cross(normal, tangent);
            side = side.sqrMagnitude > 1e-06f ? side.normalized : Vector3.right;
            // Spawns within ±40% of the width sideways and slightly above the surface. Velocities
            // are in world axes, not local up.
            emit.position = point + side * (Random.Range(-1f, 1f) * _width * 0.4f) + normal * (Lava ? 0.2f : 0.3f);
            emit.velocity = Lava
                ? new Vector3(Random.Range(-0.3f, 0.3f), Random.Range(1.2f, 3f), Random.Range(-0.3f, 0.3f))
                : new Vector3(Random.Range(-1f, 1f), Random.Range(0.5f, 2.5f), Random.Range(-1f, 1f));
            _fx.Emit(emit, 1);
        }
    }

    /// <summary>
    /// Projects p onto each revealed segment and splits the offset into height along local up and
    /// lateral distance. It keeps the smallest lateral distance with height between −1.5 and 2.2.
    /// Segments that rise more than they run count as drops: they match anywhere within 1.5 of
    /// their height span, with height treated as 0.2 and steepness as 1.
    /// </summary>
    private bool Nearest(Vector3 p, out float lateral, out float above, out Vector3 tangent, out float steep, out Vector3 upAt)
    {
        lateral = float.MaxValue;
        above = 0f;
        tangent = Vector3.forward;
        steep = 0f;
        upAt = Vector3.up;
        bool found = false;
        for (int i = 1; i < Path.Count; i++)
        {
            if (_dist[i - 1] > _front)
            {
                break;
            }
            Vector3 a = Path[i - 1];
            Vector3 seg = Path[i] - a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, seg) / Mathf.Max(0.0001f, seg.sqrMagnitude));
            Vector3 closest = a + seg * t;
            Vector3 up = ForgeUp.GravityAt(closest);
            Vector3 offset = p - closest;
            float height = Vector3.Dot(offset, up);
            float side = (offset - up * height).magnitude;
            float rise = Vector3.Dot(seg, up);
            bool vertical = Mathf.Abs(rise) > (seg - up * rise).magnitude;
            if (vertical)
            {
                float h0 = Vector3.Dot(a - closest, up);
                float h1 = h0 + rise;
                float lo = Mathf.Min(h0, h1);
                float hi = Mathf.Max(h0, h1);
                if (height < lo - 1.5f || height > hi + 1.5f)
                {
                    continue;
                }
                height = 0.2f;
            }
            if (side < lateral && height > -1.5f && height < 2.2f)
            {
                lateral = side;
                above = height;
                tangent = seg.normalized;
                steep = Mathf.Max(_steep[i], vertical ? 1f : 0f);
                upAt = up;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Acts only on the local living character inside the bounds, and only once the front has
    /// started.
    /// </summary>
    private void FixedUpdate()
    {
        if (Path.Count < 2 || ForgeMotion.Paused || EditorMode.Active || _front <= 0f)
        {
            return;
        }
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead || me.warping || me.refs?.ragdoll?.partList == null)
        {
            return;
        }
        Vector3 center = me.Center;
        if (!_bounds.Contains(center))
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        _bounceCooldown -= dt;
        bool near = Nearest(center, out float lateral, out float above, out Vector3 tangent, out float steep, out Vector3 upAt);
        float half = _width * 0.5f;
        if (Lava)
        {
            // Heat falls off linearly from the edge out to 5 units and is applied every 0.5 s.
            // With half-width 1.5 and lateral distance 4, it scales heat by 0.5 and then by the
            // elapsed 0.5 s.
            float heat = Spec?.Liquid?.Heat ?? 0.06f;
            if (near && lateral < half + 5f && heat > 0f)
            {
                _heatTimer += dt;
                if (_heatTimer >= 0.5f)
                {
                    me.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, (1f - Mathf.Clamp01((lateral - half) / 5f)) * heat * _heatTimer, false);
                    _heatTimer = 0f;
                }
            }
            // Contact with the lava band at most once per second: an upward force along local up,
            // plus injury and heat by the damage value.
            if (near && lateral < half + 0.3f && above < 1.3f && _bounceCooldown <= 0f)
            {
                _bounceCooldown = 1f;
                float damage = Spec?.Liquid?.Damage ?? 0.25f;
                me.AddForce(upAt * 80f, 1f, 1f);
                me.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, damage, false);
                me.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, damage, false);
            }
            return;
        }
        if (!near || lateral > half + 0.3f || above > 1.6f)
        {
            return;
        }
        // Resetting these counters keeps a character in the water from counting as falling.
        me.data.sinceGrounded = 0f;
        me.data.fallSeconds = 0f;
        float cool = Spec?.Liquid?.Cool ?? 0.12f;
        if (cool > 0f)
        {
            me.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, -cool * dt, false);
        }
        // Target speed along the stream is Push (default 5) scaled by 1 + steep, so 7.5 at
        // steepness 0.5. On gentle parts the upward part of the tangent is removed, so the current
        // never lifts a body.
        float push = Mathf.Max(0f, Flow.Push ?? 5f) * (1f + steep);
        if (push <= 0f)
        {
            return;
        }
        Vector3 along = tangent;
        if (steep < 0.6f)
        {
            float upward = Vector3.Dot(along, upAt);
            if (upward > 0f)
            {
                along -= upAt * upward;
            }
            along = along.normalized;
        }
        foreach (Bodypart part in me.refs.ragdoll.partList)
        {
            Rigidbody rig = part != null ? part.Rig : null;
            if (rig == null || rig.isKinematic)
            {
                continue;
            }
            Vector3 velocity = rig.linearVelocity;
            float current = Vector3.Dot(velocity, along);
            if (current < push)
            {
                // Each non-kinematic ragdoll body gains speed toward the target, at most push·2.5
                // per second, and is never slowed.
                rig.linearVelocity = velocity + along * Mathf.Min(push - current, push * 2.5f * dt);
            }
        }
    }
}
