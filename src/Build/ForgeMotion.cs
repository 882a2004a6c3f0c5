using System;
using System.Collections.Generic;
using System.Globalization;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Npc;
using LorviNex.Generation;
using UnityEngine;

#nullable disable

namespace LorviNex.Build
{
    /// <summary>
    /// Moves a built scenery object along its motion spec (rotate, swing, wobble,
    /// path) on a kinematic rigidbody, and optionally carries the local player
    /// who stands on it or climbs it.
    /// </summary>
    internal sealed class ForgeMotion : MonoBehaviour
    {
        // ------------------------------------------------------------- globals

        /// <summary>The shared round clock – see SharedTime.</summary>
        internal static float Now => SharedTime.TryNow(out var now) ? (float)now : LocalNow;

        /// <summary>This machine's own round clock, without the shared one.</summary>
        internal static float LocalNow =>
            RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : Time.time;

        /// <summary>
        /// A new value whenever the shared clock steps – that is, when every
        /// machine's clock has just jumped to the same new point.
        /// </summary>
        internal static int ClockEpoch => SharedTime.Epoch;

        /// <summary>Whether motions stand still: while editing without preview, or during a build.</summary>
        internal static bool Paused =>
            EditorMode.Active && !PreviewInEditor || RuntimeGenerator.InBuild;

        /// <summary>Starts the motion of a built object. Null plus a line in the report if there is nothing to do.</summary>
        internal static ForgeMotion Attach(GameObject go, MotionSpec spec, BuildReport report, string id)
        {
            if (go == null || spec == null) return null;
            if (spec.IsEmpty)
            {
                // Nothing moves – a knockback is still attached to the standing object.
                if (spec.Hit != null)
                {
                    ForgeHit.Attach(go, spec.Hit, null);
                    report?.Info(In(false, $"'{id}': Stoß {spec.Hit.Knockback:0.#} (steht still)."));
                }
                return null;
            }

            // A network object must not be moved locally.
            if (go.GetComponent<PhotonView>() != null)
            {
                report?.Warn("'" + id + "': Netzwerk-Objekt (Gegenstand) – Bewegung wird nicht angewendet.");
                return null;
            }

            var motion = go.AddComponent<ForgeMotion>();
            motion.Spec = spec;
            // The knockback is given the motion's point velocity, so hits match how fast the
            // surface is actually moving.
            if (spec.Hit != null)
                ForgeHit.Attach(go, spec.Hit, motion.PointVelocity);
            report?.Info("'" + id + "': Bewegung (" + DescribeIn(spec, false) + ").");
            return motion;
        }

        /// <summary>One line on what the motion does – for the map's contents listing.</summary>
        internal static string Describe(MotionSpec m) => DescribeIn(m, Loc.En);

        /// <summary>
        /// One line on what the motion does, in the given language. Phrases switch,
        /// and numbers follow the language's decimal separator.
        /// </summary>
        internal static string DescribeIn(MotionSpec m, bool english)
        {
            var parts = new List<string>();
            if (m.Rotate != null) parts.Add(english ? In(true, $"rotate {m.Rotate.Speed:0.#}°/s")
                                                    : In(false, $"drehen {m.Rotate.Speed:0.#}°/s"));
            if (m.Swing != null) parts.Add(english ? In(true, $"swing ±{m.Swing.Angle:0.#}° / {m.Swing.Period:0.#} s")
                                                   : In(false, $"schwingen ±{m.Swing.Angle:0.#}° / {m.Swing.Period:0.#} s"));
            if (m.Wobble != null) parts.Add(english ? In(true, $"wobble {m.Wobble.Angle:0.#}° at {m.Wobble.Speed:0.#}°/s")
                                                    : In(false, $"taumeln {m.Wobble.Angle:0.#}° mit {m.Wobble.Speed:0.#}°/s"));
            if (m.Ramp > 0f) parts.Add(english ? In(true, $"ramp-up {m.Ramp:0} s") : In(false, $"Anlauf {m.Ramp:0} s"));
            if (m.Path?.Points != null && m.Path.Points.Count > 0)
                parts.Add(english
                    ? $"path of {m.Path.Points.Count + 1} points, {CtPathMode(m.Path.Mode, true)}"
                    : $"Weg {m.Path.Points.Count + 1} Punkte, {CtPathMode(m.Path.Mode, false)}");
            if (m.Hit != null) parts.Add(english ? In(true, $"knockback {m.Hit.Knockback:0.#}")
                                                 : In(false, $"Stoß {m.Hit.Knockback:0.#}"));
            if (FlagClock(m.Clock, out string flag))
                parts.Add(english ? "after flag “" + flag + "”" : "ab Merker „" + flag + "“");
            else if (string.Equals(m.Clock, "course", StringComparison.OrdinalIgnoreCase))
                parts.Add(english ? "course clock" : "Parcours-Uhr");
            return string.Join(", ", parts);
        }

        /// <summary>Formats numbers so the tail of the line matches the language of the rest.</summary>
        private static string In(bool english, FormattableString text)
        {
            if (english) return text.ToString(CultureInfo.InvariantCulture);
            if (_deNum == null)
            {
                // The invariant culture is cloned and given German separators. This way only the
                // separators differ, and other number symbols stay the same.
                var numbers = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                numbers.NumberDecimalSeparator = ",";
                numbers.NumberGroupSeparator = ".";
                _deNum = numbers;
            }
            return text.ToString(_deNum);
        }
        private static NumberFormatInfo _deNum;

        private static string CtPathMode(string mode, bool english)
        {
            switch ((mode ?? "pingpong").ToLowerInvariant())
            {
                case "pingpong": return english ? "back and forth" : "hin und zurück";
                case "loop":     return english ? "loop" : "Rundlauf";
                case "once":     return english ? "once" : "einmal";
                // Unknown modes are shown as written.
                default:         return mode;
            }
        }
        // ------------------------------------------------------------- run

        internal MotionSpec Spec;

        private Rigidbody _rb;
        private Vector3 _basePos;
        private Quaternion _baseRot = Quaternion.identity;
        private Vector3 _lastPos;
        private Quaternion _lastRot = Quaternion.identity;
        private Vector3 _velocity;
        private Vector3 _angular;
        private bool _wasPaused = true;

        private const float MaxCarryStep = 0.5f;

        /// <summary>Lets motions run while the editor is open.</summary>
        internal static bool PreviewInEditor;

        /// <summary>Start of the current playtest on the round clock; negative when none runs.</summary>
        private static float _testSince = -1f;

        private void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            if (_rb == null)
                _rb = gameObject.AddComponent<Rigidbody>();
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            _basePos = transform.position;
            _baseRot = transform.rotation;
            _lastPos = _basePos;
            _lastRot = _baseRot;
        }

        /// <summary>Puts the object back at its resting place.</summary>
        internal void RestBase()
        {
            transform.SetPositionAndRotation(_basePos, _baseRot);
        }

        private void Update()
        {
            if (Spec == null || RuntimeGenerator.InBuild) return;
            SharedTime.Refresh();
        }

        private void FixedUpdate()
        {
            if (Spec == null) return;
            if (RuntimeGenerator.InBuild) return;

            if (Paused)
            {
                TestNow();
                // On the first paused step the object is put back at rest. On later ones the
                // current transform is taken as the rest, so moves made in the editor stick.
                if (!_wasPaused)
                {
                    // Just stopped: back to the resting place.
                    _wasPaused = true;
                    transform.SetPositionAndRotation(_basePos, _baseRot);
                }
                else
                {
                    // Standing still: the editor may move the object, which is its new rest.
                    _basePos = transform.position;
                    _baseRot = transform.rotation;
                }
                _previewSince = -1f;
                _lastPos = _basePos;
                _lastRot = _baseRot;
                _velocity = Vector3.zero;
                _angular = Vector3.zero;
                return;
            }

            if (_wasPaused)
            {
                // First running step: jump to the current pose without carrying anyone.
                _wasPaused = false;
                // After a pause, the stored last pose is the resting place. Jumping straight to
                // the evaluated pose keeps velocity and carry from counting that gap as one huge
                // step.
                var (startPos, startRot) = Evaluate(ClockTime(Spec));
                _lastPos = startPos;
                _lastRot = startRot;
                transform.SetPositionAndRotation(startPos, startRot);
                return;
            }

            var (pos, rot) = Evaluate(ClockTime(Spec));
            float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
            _velocity = (pos - _lastPos) / dt;
            (rot * Quaternion.Inverse(_lastRot)).ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            _angular = float.IsNaN(axis.x) ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / dt);

            // The carry needs both the previous and the new pose, so it runs before the last pose
            // is overwritten.
            if (Spec.Carry)
                CarryLocal(_lastPos, _lastRot, pos, rot);

            _rb.MovePosition(pos);
            _rb.MoveRotation(rot);
            _lastPos = pos;
            _lastRot = rot;
        }

        /// <summary>
        /// The time the motion is evaluated at: the editor preview's own clock, the
        /// course clock, a flag clock, the playtest clock or the shared round clock,
        /// plus the spec's offset.
        /// </summary>
        internal static float ClockTime(MotionSpec spec)
        {
            if (EditorMode.Active)
                return PreviewElapsed() + spec.Offset;
            if (string.Equals(spec.Clock, "course", StringComparison.OrdinalIgnoreCase))
                return (ForgeCourse.CourseRunning ? Now - ForgeCourse.CourseZero : 0f) + spec.Offset;
            if (FlagClock(spec.Clock, out string flag))
                return FlagElapsed(flag) + spec.Offset;
            if (LaunchPlan.FlightMode == "edit")
                return TestNow() + spec.Offset;
            return Now + spec.Offset;
        }

        /// <summary>
        /// The playtest's own clock: zero outside a playtest, and counting from the
        /// playtest's start while one runs.
        /// </summary>
        internal static float TestNow()
        {
            if (!PlaytestGuard.Active) { _testSince = -1f; return 0f; }
            float now = Now;
            // The start is reset when the clock runs backwards, for example after a shared-clock
            // snap, so the playtest time never goes negative.
            if (_testSince < 0f || now < _testSince) _testSince = now;
            return now - _testSince;
        }

        /// <summary>
        /// A flag clock: a named flag (<c>flag:&lt;name&gt;</c>) or a counter level
        /// (<c>count:&lt;counter&gt;&gt;=n</c> or <c>count:&lt;counter&gt;&gt;n</c>).
        /// Other comparators are no flag clock.
        /// </summary>
        internal static bool FlagClock(string clock, out string flag)
        {
            flag = null;
            if (clock == null) return false;
            // Parsed clocks are cached by their exact string, and the result, including counter
            // rules, stays fixed afterwards. Strings that aren't flag clocks are not cached and
            // get parsed again each time.
            if (FlagClocks.TryGetValue(clock, out flag)) return true;
            if (clock.StartsWith("flag:", StringComparison.OrdinalIgnoreCase))
                flag = clock.Substring(5).Trim();
            else if (clock.StartsWith("count:", StringComparison.OrdinalIgnoreCase)
                && ForgeFlagGate.TryCount(clock.Substring(6), out string name, out string cmpSrc, out int level)
                && (cmpSrc == ">=" || cmpSrc == ">"))
                flag = ForgeFlagGate.CounterFlag(name, Mathf.Max(1, cmpSrc == ">" ? level + 1 : level));
            else return false;
            FlagClocks[clock] = flag;
            return true;
        }
        private static readonly Dictionary<string, string> FlagClocks = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>How long has its flag been up? No flag (yet) reads zero.</summary>
        private static float FlagElapsed(string flag)
        {
            if (EditorMode.Active) return PreviewElapsed();
            _previewSince = -1f;
            return NpcManager.FlagSince(flag, out float since) ? Mathf.Max(0f, Now - since) : 0f;
        }

        /// <summary>Time since the editor preview started.</summary>
        private static float PreviewElapsed()
        {
            // The preview clock starts on first use and is reset to -1 whenever the preview stops
            // or a flag clock is read outside the editor.
            if (_previewSince < 0f) _previewSince = Now;
            return Mathf.Max(0f, Now - _previewSince);
        }

        private static float _previewSince = -1f;

        private static readonly List<Vector3> PathPts = new List<Vector3>();
        private static readonly List<int> PathSeq = new List<int>();
        private static float[] _pathCum = new float[8];
        private static readonly Dictionary<string, string> PathModes = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>How fast, at <paramref name="point"/>, the motion carries it. Fed to the knockback.</summary>
        internal Vector3 PointVelocity(Vector3 point) =>
            _velocity + Vector3.Cross(_angular, point - _lastPos);

        // ---------------------------------------------------- carrying colliders

        private static float _groundStep = -1f;
        private static float _otherStep = -1f;
        private static bool _otherIsMotion;
        private static Collider _ground;
        private static Vector3 _groundUp = Vector3.up;
        private static bool _groundInField;
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        internal static int StatSteps, StatApplied, StatNoCharacter, StatNoHit, StatOther, StatInField;
        /// <summary>Name of the last foreign collider found under the local player.</summary>
        internal static string StatOtherName;

        /// <summary>
        /// The collider under the local player's feet, looked up once per
        /// simulation step. Null while the player is dead, missing or climbing.
        /// </summary>
        private static Collider LocalGround()
        {
            // The ground is cached per fixed time, so all motions share one raycast per step.
            if (_groundStep == Time.fixedTime)
                return _ground;
            _groundStep = Time.fixedTime;
            _ground = null;
            StatSteps++;

            var c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || c.refs?.hip == null || c.data.isClimbing)
            { StatNoCharacter++; return null; }

            var origin = c.refs.hip.Rig.position;
            // Inside a gravity field, down is the field's, not the world's.
            var gf = ForgeEffectZone.HasPlanets ? ForgeGravityFrame.At(origin) : ForgeGravityFrame.None;
            _groundInField = ForgeGravityFrame.Pulls(gf);
            _groundUp = _groundInField ? gf.GravityUp : Vector3.up;
            if (_groundInField) StatInField++;
            // The ray starts 0.2 above the hip along up and reaches 2.6, about 2.4 below it.
            // Triggers are ignored.
            int n = Physics.RaycastNonAlloc(origin + 0.2f * _groundUp, -_groundUp, Hits, 2.6f,
                                            ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var h = Hits[i];
                if (h.distance >= best) continue;
                // The local character's own colliders and other characters are skipped, so one
                // player can't be carried by standing on another.
                if (CharacterRagdoll.TryGetCharacterFromCollider(h.collider, out _)) continue;
                if (h.collider.transform.IsChildOf(c.transform)) continue;
                best = h.distance;
                _ground = h.collider;
            }
            if (_ground == null) StatNoHit++;
            return _ground;
        }

        /// <summary>
        /// Carries the local player standing on the motion by exactly what the motion
        /// moved this simulation step. Large steps move the body parts directly;
        /// small ones go in as velocity through CarryNet and turn the parts along.
        /// </summary>
        private void CarryLocal(Vector3 fromPos, Quaternion fromRot, Vector3 toPos, Quaternion toRot)
        {
            var c = Character.localCharacter;
            if (c != null && c.data != null && !c.data.dead && c.data.isClimbing)
            { CarryClimber(c, fromPos, fromRot, toPos, toRot); return; }
            Collider ground = LocalGround();
            if (ground == null)
                return;
            // A different collider underneath means this motion is not carrying the player.
            // Whether that collider belongs to another motion is worked out once per step for the
            // statistics.
            if (ground.attachedRigidbody != _rb)
            {
                if (_otherStep != Time.fixedTime)
                {
                    // Asked once per simulation step, not once per motion.
                    _otherStep = Time.fixedTime;
                    _otherIsMotion = ground.GetComponentInParent<ForgeMotion>() != null;
                    if (!_otherIsMotion)
                        StatOtherName = ground.name;
                }
                if (!_otherIsMotion)
                    StatOther++;
                return;
            }
            StatApplied++;

            var character = Character.localCharacter;

            Quaternion total = toRot * Quaternion.Inverse(fromRot);
            // The body turns only about its own up: the field's up inside a
            // gravity field, the world's elsewhere.
            Quaternion lift = _groundInField ? TwistAbout(total, _groundUp) : Quaternion.Euler(0f, total.eulerAngles.y, 0f);
            float dt = Mathf.Max(Time.fixedDeltaTime, 0.0001f);
            // Above 0.5 m (0.25 squared) or 10° in one step, velocity would fling the body. Such
            // steps are teleported instead.
            bool jump = (toPos - fromPos).sqrMagnitude > 0.25f
                     || Quaternion.Angle(fromRot, toRot) > 10f;

            // Pending holds one simulation step's carries from every motion. It is cleared on the
            // first carry of a new step, so several motions in one step add up instead of wiping
            // each other.
            if (CarryNet.PendingStep != Time.fixedTime)
            {
                CarryNet.Pending.Clear();
                CarryNet.PendingStep = Time.fixedTime;
            }
            foreach (var bodypart in character.refs.ragdoll.partList)
            {
                if (bodypart == null || bodypart.Rig == null || bodypart.Rig.isKinematic)
                    continue;
                Vector3 oldPos = bodypart.Rig.position;
                // The body part keeps its offset from the motion's position, turned by this step's
                // rotation. This carries it about the motion's origin, not just along its travel.
                Vector3 newPos = toPos + total * (oldPos - fromPos);
                Quaternion newRot = lift * bodypart.Rig.rotation;
                if (jump)
                {
                    // A large step is moved directly, transform and rigidbody alike.
                    bodypart.transform.SetPositionAndRotation(newPos, newRot);
                    bodypart.Rig.position = newPos;
                    bodypart.Rig.rotation = newRot;
                }
                else
                {
                    // This step's travel as velocity, added after the step's own
                    // physics and taken off again at the next step's start.
                    CarryNet.Pending.Add((bodypart.Rig, (newPos - oldPos) / dt));
                    bodypart.transform.rotation = newRot;
                    bodypart.Rig.rotation = newRot;
                }
            }
        }

        /// <summary>
        /// Carries a local player climbing the motion: every body part, the climb
        /// position and the climb normal move with the hold.
        /// </summary>
        private void CarryClimber(Character c, Vector3 fromPos, Quaternion fromRot,
                                  Vector3 toPos, Quaternion toRot)
        {
            var collider = c.data.climbHit.collider;
            // A climber is carried only when the hold belongs to this rigidbody.
            if (collider == null || collider.attachedRigidbody != _rb) return;
            StatApplied++;
            Quaternion total = toRot * Quaternion.Inverse(fromRot);
            foreach (var bodypart in c.refs.ragdoll.partList)
            {
                if (bodypart == null || bodypart.Rig == null || bodypart.Rig.isKinematic)
                    continue;
                Vector3 newPos = toPos + total * (bodypart.Rig.position - fromPos);
                Quaternion newRot = total * bodypart.Rig.rotation;
                bodypart.transform.SetPositionAndRotation(newPos, newRot);
                bodypart.Rig.position = newPos;
                bodypart.Rig.rotation = newRot;
            }
            // Climb position and normal follow the hold. If they did not, the climbing code would
            // pull the body back to where the hold used to be.
            c.data.climbPos = toPos + total * (c.data.climbPos - fromPos);
            c.data.climbNormal = total * c.data.climbNormal;
        }

        internal static Quaternion TwistAbout(Quaternion q, Vector3 axis)
        {
            Vector3 v = Vector3.Project(new Vector3(q.x, q.y, q.z), axis);
            // Projecting the vector part onto the axis and renormalising keeps only the twist
            // about that axis. A rotation purely perpendicular to the axis leaves nearly nothing
            // and gives identity.
            float m = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z + q.w * q.w);
            return m < 1e-6f ? Quaternion.identity : new Quaternion(v.x / m, v.y / m, v.z / m, q.w / m);
        }
        internal static Vector3 Vec(float[] v) =>
            v != null && v.Length >= 3 ? new Vector3(v[0], v[1], v[2]) : Vector3.zero;

        private static Vector3 Axis(float[] v, Vector3 fallback)
        {
            Vector3 a = Vec(v);
            return a.sqrMagnitude < 1e-6f ? fallback : a.normalized;
        }

        /// <summary>
        /// The object's pose at <paramref name="t"/>.
        ///
        /// Rotate, wobble and swing are applied to the resting rotation; the path
        /// offset and an optional roll come on top, and the whole turns about the
        /// pivot.
        /// </summary>
        internal (Vector3, Quaternion) Evaluate(float t)
        {
            var orient = Quaternion.identity;
            if (Spec.Rotate != null)
                orient *= Quaternion.AngleAxis(Spec.Rotate.Speed * Spec.RampTime(t) % 360f,
                                               Axis(Spec.Rotate.Axis, Vector3.up));
            if (Spec.Wobble != null && Mathf.Abs(Spec.Wobble.Angle) > 0.01f)
            {
                // A tilt about X, turned round the up axis: the tilt runs in a circle.
                var spin = Quaternion.AngleAxis(Spec.Wobble.Speed * Spec.RampTime(t) % 360f, Vector3.up);
                // Conjugating by the spin moves the tilt axis in a circle while the object itself
                // does not spin.
                orient *= spin
                        * Quaternion.AngleAxis(Spec.Wobble.Angle * Spec.RampScale(t), Vector3.right)
                        * Quaternion.Inverse(spin);
            }
            if (Spec.Swing != null && Spec.Swing.Period > 0.01f)
                orient *= Quaternion.AngleAxis(
                    Spec.Swing.Angle * Spec.RampScale(t) * Mathf.Sin(2f * Mathf.PI * t / Spec.Swing.Period),
                    Axis(Spec.Swing.Axis, Vector3.forward));

            Vector3 offset = PathOffset(Spec.Path, t, out var rollAxis, out var rollDist);
            // Rolling (Path.Roll > 0 is the radius): the object rolls about the axis
            // across its travel by as much as it has travelled.
            Quaternion roll = Quaternion.identity;
            if (Spec.Path != null && Spec.Path.Roll > 0.01f && rollAxis.sqrMagnitude > 0.001f)
                roll = Quaternion.AngleAxis(rollDist / Spec.Path.Roll * Mathf.Rad2Deg % 360f, rollAxis);
            var rot = roll * _baseRot * orient;

            // Pivot: the position turns about this point with the object.
            Vector3 worldPivot = _basePos + _baseRot * Vec(Spec.Pivot);
            // r is the turn relative to rest. Turning the resting position about the pivot by r
            // makes the object rotate about the pivot, not about its own origin.
            Quaternion r = rot * Quaternion.Inverse(_baseRot);
            return (worldPivot + r * (_basePos - worldPivot) + offset, rot);
        }

        /// <summary>
        /// The offset along the path at <paramref name="t"/>. <paramref name="rollAxis"/>
        /// is the horizontal axis across the current leg and <paramref name="rollDistance"/>
        /// the distance travelled along the drawn path, which Roll turns into spin.
        /// </summary>
        internal static Vector3 PathOffset(PathSpec path, float t, out Vector3 rollAxis, out float rollDistance)
        {
            rollAxis = Vector3.zero;
            rollDistance = 0f;
            if (path?.Points == null || path.Points.Count == 0) return Vector3.zero;
            var pts = PathPts;
            pts.Clear();
            // The resting place, offset zero, is always point 0. That is why the description
            // counts Points.Count + 1 points.
            pts.Add(Vector3.zero);
            foreach (float[] v in path.Points)
                pts.Add(Vec(v));
            string mode = path.Mode ?? "pingpong";
            if (!PathModes.TryGetValue(mode, out string m)) PathModes[mode] = m = mode.ToLowerInvariant();
            bool loop = m == "loop";
            var seq = PathSeq;
            seq.Clear();
            for (int i = 0; i < pts.Count; i++) seq.Add(i);
            if (m == "pingpong")
                for (int i = pts.Count - 2; i >= 0; i--) seq.Add(i);
            else if (loop) seq.Add(0);
            int seg = seq.Count - 1;
            // The arc length to each point, and at the end the closing leg back to the start.
            if (_pathCum.Length < pts.Count + 1) _pathCum = new float[pts.Count + 1];
            var cum = _pathCum;
            cum[0] = 0f;
            for (int i = 1; i < pts.Count; i++)
                cum[i] = cum[i - 1] + Vector3.Distance(pts[i - 1], pts[i]);
            // The extra entry at the end is the length of the closing leg back to point 0. Only
            // loops use it.
            cum[pts.Count] = cum[pts.Count - 1] + Vector3.Distance(pts[pts.Count - 1], pts[0]);
            float total = cum[pts.Count];

            float wait = Mathf.Max(0f, path.Wait);
            // A duration of at least 0.05 s keeps the divisions below finite.
            float leg = Mathf.Max(0.05f, path.Duration);
            float span = wait + leg;
            // One cycle is each leg's wait plus its travel. With 3 points in pingpong that is 4
            // legs, so with 1 s wait and 2 s travel a cycle lasts 12 s.
            float cycle = seg * span;
            int loops = 0;

            if (m == "once")
            {
                // A time before the start holds the first point. After the last leg it stays at
                // the end, keeping the roll of the last leg.
                if (t <= 0f) t = 0f;
                else if (t >= cycle) { rollAxis = LegAxis(pts[seg - 1], pts[seg]); rollDistance = cum[pts.Count - 1]; return pts[pts.Count - 1]; }
            }
            else
            {
                // Floor also folds negative times, such as a negative offset, into the cycle.
                loops = Mathf.FloorToInt(t / cycle);
                t -= loops * cycle;
            }

            int leg0 = Mathf.Clamp(Mathf.FloorToInt(t / span), 0, seg - 1);
            float local = t - leg0 * span;
            float frac = local <= wait ? 0f : Mathf.Clamp01((local - wait) / leg);
            if (!string.Equals(path.Ease, "linear", StringComparison.OrdinalIgnoreCase))
                frac = frac * frac * (3f - 2f * frac);

            int from = seq[leg0];
            int to = seq[leg0 + 1];
            Vector3 offset = Vector3.Lerp(pts[from], pts[to], frac);
            bool closingLeg = loop && from == pts.Count - 1 && to == 0;
            int lo = Mathf.Min(from, to);
            int hi = Mathf.Max(from, to);
            if (closingLeg)
            {
                rollAxis = LegAxis(pts[from], pts[to]);
                // On the closing leg the roll keeps going forward from the last point over the
                // remaining length. Each full loop then adds the total length, so the roll never
                // unwinds in a loop.
                rollDistance = cum[from] + (total - cum[from]) * frac;
            }
            else
            {
                // The axis points the same way on the way back, so the roll unwinds.
                rollAxis = LegAxis(pts[lo], pts[hi]);
                float loDist = cum[lo];
                float hiDist = cum[hi];
                rollDistance = from < to ? Mathf.Lerp(loDist, hiDist, frac) : Mathf.Lerp(hiDist, loDist, frac);
            }
            if (loop)
                rollDistance += loops * total;
            return offset;
        }
        private static Vector3 LegAxis(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            d.y = 0;
            // The axis is horizontal and across the leg. A vertical leg gives no axis, and then no
            // roll.
            return d.sqrMagnitude < 1e-6f ? Vector3.zero : Vector3.Cross(Vector3.up, d.normalized);
        }

        // ---------------------------------------------------- shared clock

        /// <summary>
        /// The round clock shared by everyone in a room: the time since the room's
        /// pmf.t0 on the Photon server clock, scaled by the game's time scale.
        /// Offline or without a running pmf.t0 the local clock is used.
        /// </summary>
        private static class SharedTime
        {
            private const double SnapSeconds = 0.25;
            private const double SmoothSeconds = 1d;
            // PhotonNetwork.Time wraps around at 2^32 milliseconds.
            private const double Wrap = 4294967.296;

            private static double _t0 = double.NaN;
            private static double _offset;
            private static double _scale = 1d;
            private static int _trackedFrame = -1;
            private static int _refreshFrame = -1;
            internal static int Epoch;

            internal static bool Active => !double.IsNaN(_t0);

            internal static bool TryNow(out double now)
            {
                now = 0d;
                if (!RoomT0(out double t0))
                {
                    // When pmf.t0 goes away, the epoch moves once so listeners see the clock jump
                    // back to local time.
                    if (Active)
                    {
                        _t0 = double.NaN;
                        Epoch++;
                        Plugin.Log.LogInfo("[Forge] Bewegung: wieder die lokale Rundenuhr (kein pmf.t0 im Raum).");
                    }
                    return false;
                }
                bool fixedStep = Time.inFixedTimeStep;
                // Inside FixedUpdate the fixed clock is used, so every motion in one simulation
                // step reads the same time.
                double clock = fixedStep ? Time.fixedTimeAsDouble : Time.timeAsDouble;
                // A new or first pmf.t0 snaps the offset at once. Tracking runs only outside the
                // fixed step and at most once per frame, so fixed steps read a stable offset.
                if (t0 != _t0)
                    Snap(t0, clock);
                else if (!fixedStep && _trackedFrame != Time.frameCount)
                    Track(t0, clock);
                now = clock + _offset;
                return true;
            }

            /// <summary>Keeps the clock tracking once per frame.</summary>
            internal static void Refresh()
            {
                int frame = Time.frameCount;
                if (_refreshFrame == frame) return;
                _refreshFrame = frame;
                TryNow(out _);
            }

            private static void Snap(double t0, double clock)
            {
                bool wasActive = Active;
                _t0 = t0;
                _scale = RunScale();
                double target = Target(t0);
                _offset = target - clock;
                _trackedFrame = Time.frameCount;
                Epoch++;
                Plugin.Log.LogInfo(string.Format("[Forge] Bewegung: gemeinsame Uhr ab pmf.t0{0} – seit der Freigabe {1:0.00} s",
                                       wasActive ? " (neues pmf.t0)" : "", target)
                                   + (_scale != 1d ? string.Format(", Spieltempo {0:0.#}×.", _scale) : "."));
            }

            private static void Track(double t0, double clock)
            {
                _trackedFrame = Time.frameCount;
                // Drift is how far the local estimate lies from the server-derived round time.
                // Above SnapSeconds it is taken in one step and the epoch moves. Below it, the
                // offset eases towards the target over about SmoothSeconds, so motions don't
                // stutter from one frame to the next.
                double drift = Target(t0) - clock - _offset;
                if (Math.Abs(drift) > SnapSeconds)
                {
                    _offset += drift;
                    Epoch++;
                    Plugin.Trace(string.Format("[Forge] Bewegung: gemeinsame Uhr um {0:+0.00;-0.00} s nachgestellt (Hänger oder neuer Photon-Abgleich).", drift));
                    return;
                }
                // The share is capped at 1, so a long frame never overshoots. At 60 fps about 1/60
                // of the drift is taken per frame.
                _offset += drift * Math.Min(1d, Time.unscaledDeltaTime / SmoothSeconds);
            }

            private static double Target(double t0)
            {
                double since = PhotonNetwork.Time - t0;
                if (since < -Wrap / 2) since += Wrap;
                else if (since > Wrap / 2) since -= Wrap;
                return since * _scale;
            }

            private static bool RoomT0(out double t0)
            {
                t0 = 0d;
                if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return false;
                RoomSnapshot room = SessionState.Room;
                if (room == null || room.T0 <= 0d) return false;
                // Only a running or ended session has a usable start time. Any other phase falls
                // back to the local clock.
                if (room.Phase != SessionPhase.Running && room.Phase != SessionPhase.Ended) return false;
                t0 = room.T0;
                return true;
            }

            private static double RunScale()
            {
                try
                {
                    float scale = GameUtils.GetTimeScale();
                    // A zero or near-zero time scale would freeze the shared clock, so it falls
                    // back to 1. Any failure reading the scale does the same.
                    return scale > 0.01f ? scale : 1d;
                }
                catch
                {
                    return 1d;
                }
            }
        }

        // ---------------------------------------------------- carry velocity

        /// <summary>
        /// Adds the carried velocity to the local player's body parts after the
        /// step's own physics (Late) and takes it off again before the next one
        /// (Early), so the carry never accumulates.
        /// </summary>
        internal static class CarryNet
        {
            private static Character _addedFor;
            private static float _addedWarp;

            [PmfBoot(125)]
            internal static void Boot(BootContext ctx)
            {
                ctx.Host.AddComponent<Early>();
                ctx.Host.AddComponent<Late>();
            }

            internal static readonly List<(Rigidbody, Vector3)> Pending = new List<(Rigidbody, Vector3)>();
            internal static float PendingStep = -1f;
            private static readonly List<(Rigidbody, Vector3)> Added = new List<(Rigidbody, Vector3)>();

            /// <summary>
            /// An execution order of -1000 runs before motions compute this step, and 1000 in Late
            /// runs after them. Each step's added velocity therefore lives only across that step's
            /// physics.
            /// </summary>
            [DefaultExecutionOrder(-1000)]
            internal sealed class Early : MonoBehaviour
            {
                private void FixedUpdate()
                {
                    if (Added.Count == 0) return;
                    var c = _addedFor;
                    // A warp in between already set the body anew.
                    if (c != null && c == Character.localCharacter && c.data != null && !c.data.dead
                        && !c.warping && c.timeLastWarped == _addedWarp)
                    {
                        foreach (var (rig, velocity) in Added)
                            if (rig != null && !rig.isKinematic)
                                rig.linearVelocity -= velocity;
                    }
                    Added.Clear();
                    _addedFor = null;
                }
            }

            [DefaultExecutionOrder(1000)]
            internal sealed class Late : MonoBehaviour
            {
                private void FixedUpdate()
                {
                    if (Pending.Count == 0) return;
                    // Carries left over from an earlier step are dropped, not applied late.
                    if (PendingStep != Time.fixedTime)
                    {
                        Pending.Clear();
                        return;
                    }
                    var c = Character.localCharacter;
                    if (c != null && c.data != null && !c.data.dead && !c.warping)
                    {
                        foreach (var (rig, velocity) in Pending)
                        {
                            if (rig == null || rig.isKinematic) continue;
                            rig.linearVelocity += velocity;
                            Added.Add((rig, velocity));
                        }
                        _addedFor = c;
                        _addedWarp = c.timeLastWarped;
                    }
                    Pending.Clear();
                }
            }
        }
    }
}
