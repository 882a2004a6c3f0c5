/*
 * Makes a placed block shake when the local player stands on it or climbs it. After a delay the
 * block goes back to rest, hides as crumbled debris, or becomes a physics body that falls, settles
 * and may later respawn. Static ScanLocal finds touched blocks through the collider-to-block map
 * that Capture fills, and the start time is sent to the other players and stored in Triggered.
 * Remote starts arrive through Begin or BeginLater, which holds them in Pending until Start has
 * captured the block. Each frame UpdateInner picks the phase from the time since the start:
 * warning tint and shake during Delay, then crumble or StartFall, terrain extraction, Release, and
 * then host physics or client smoothing toward poses received in NetPose. Settle and ResetPose
 * remove the temporary colliders, rigidbody and ignored collision pairs, and Settled records where
 * a block came to rest.
 */
using System;
using System.Collections.Generic;
using LorviNex.Bridge;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Teams;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build
{
    // Ein Wackelblock: er wackelt, sobald der Spieler auf ihm steht oder an ihm klettert.
    // Danach stürzt er, zerbröselt oder bleibt stehen und kommt auf Wunsch später zurück.
    internal sealed class ForgeShaky : MonoBehaviour
    {
        /// <summary>
        /// Read again on every frame through Delay, Falls, Crumbles, Respawn and the warn and sound
        /// entries, so Attach can swap it on a live block.
        /// </summary>
        internal ShakySpec Spec = new ShakySpec();
        /// <summary>
        /// Key into Registry, Triggered, Settled and Pending, and the number sent over the network.
        /// Attach sets it right after AddComponent and before Start runs, so the seed in Capture
        /// already uses it.
        /// </summary>
        internal int Index = -1;

        /// <summary>
        /// Non-trigger colliders found by Capture. Each one is also a key in ByCollider that points
        /// back here, and SetVisible switches them on and off.
        /// </summary>
        private readonly HashSet<Collider> _colliders = new HashSet<Collider>();
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Collision pairs switched off by IgnoreNeighbours. Settle and ResetPose switch each pair
        /// back on.
        /// </summary>
        private readonly List<(Collider c, Collider o)> _ignored = new List<(Collider, Collider)>(); // paarweise aufgehoben
        /// <summary>
        /// Rebuilt by ComputeExtraction and probed by Shift's raycasts.
        /// </summary>
        private readonly List<Collider> _own = new List<Collider>(); // die eigenen Kollider (auch die ausgelagerten)
        /// <summary>
        /// Colliders created for the fall. Those on a child named BodyName are destroyed together
        /// with their object; any others are removed only as components.
        /// </summary>
        private readonly List<Collider> _added = new List<Collider>();
        /// <summary>
        /// Built colliders disabled for the fall and enabled again on settle or reset.
        /// </summary>
        private readonly List<Collider> _swapped = new List<Collider>();
        /// <summary>
        /// Mesh colliders switched to convex for the fall and switched back afterwards.
        /// </summary>
        private readonly List<MeshCollider> _convexed = new List<MeshCollider>();
        /// <summary>
        /// Index to live block. OnDestroy removes an entry only while it still points to the
        /// instance being destroyed, so a newer block attached under the same index stays
        /// registered.
        /// </summary>
        internal static readonly Dictionary<int, ForgeShaky> Registry = new Dictionary<int, ForgeShaky>();
        // Kollider → Block (Umkehrung der Registry): ScanLocal fragt nach dem Block
        // unter dem Fuß, ohne die Welt abzufahren.
        private static readonly Dictionary<Collider, ForgeShaky> ByCollider =
            new Dictionary<Collider, ForgeShaky>();
        /// <summary>
        /// Index to the start time of the current run. Attach and ResetPose remove the entry.
        /// </summary>
        internal static readonly Dictionary<int, float> Triggered = new Dictionary<int, float>();
        // Blöcke, die zur Ruhe gekommen sind: Lage und Haltung.
        internal static readonly Dictionary<int, (Vector3 pos, Quaternion rot)> Settled = new Dictionary<int, (Vector3, Quaternion)>();
        /// <summary>
        /// Start times that arrived before the block was registered or captured. Start consumes
        /// them and ClearPending drops them.
        /// </summary>
        private static readonly Dictionary<int, float> Pending = new Dictionary<int, float>();
        /// <summary>
        /// Colliders of launched bodies. Each new launch ignores collisions with all of them, after
        /// destroyed or disabled entries are pruned.
        /// </summary>
        private static readonly List<Collider> Flying = new List<Collider>();
        /// <summary>
        /// Shared scratch arrays for the non-allocating overlap queries. A query reports at most
        /// the array length, here 24 feet, 32 hit and 64 neighbour colliders.
        /// </summary>
        private static readonly Collider[] FeetBuffer = new Collider[24];
        private static readonly Collider[] HitBuffer = new Collider[32];
        private static readonly Collider[] OverlapBuffer = new Collider[64];
        /// <summary>
        /// Warn material per trimmed warn string, compared case-insensitively. StageCache below
        /// compares the raw string case-sensitively.
        /// </summary>
        private static readonly Dictionary<string, Material> WarnCache = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string[]> StageCache = new Dictionary<string, string[]>();
        /// <summary>
        /// A value of -1 means the mask has not been looked up yet; the getters below fill it on
        /// first use.
        /// </summary>
        private static int _groundMask = -1;
        private static int _terrainMask = -1;

        /// <summary>
        /// Radius in metres of the sphere probed at the character's ground point.
        /// </summary>
        private const float FeetRadius = 0.25f;
        /// <summary>
        /// Minimum speed in m/s before TrackAndHit can strike. It applies both to the block's own
        /// speed and to its speed relative to the player.
        /// </summary>
        private const float HitSpeed = 2.5f;
        /// <summary>
        /// Name of the child objects that StartFall creates. Teardown destroys objects with this
        /// name as a whole.
        /// </summary>
        private const string BodyName = "LorviNex_Sturzkoerper";

        /// <summary>
        /// Rest pose recorded by Capture. PlaceRest uses the world pair for falling blocks and the
        /// local pair for crumbling ones.
        /// </summary>
        private Vector3 _pos, _scale;
        private Quaternion _rot, _lrot = Quaternion.identity;
        private Vector3 _lpos;
        private Bounds _bounds;
        /// <summary>
        /// _start below zero means not triggered. Touches and remote starts are refused until
        /// ForgeMotion.Now reaches _rest, which is set 1.5 s after a reset.
        /// </summary>
        private float _start = -1f, _rest;
        /// <summary>
        /// Unscaled time before which no new camera shake is added.
        /// </summary>
        private float _shakeFx;
        private bool _hidden, _captured, _crumbled, _warned;
        private readonly List<(Renderer r, Material[] orig)> _original = new List<(Renderer, Material[])>();
        /// <summary>
        /// The stage index last applied and the parsed stage list, plus _stagesFor, the warn string
        /// they were parsed from. The two statics form one sound rate window shared by every block.
        /// </summary>
        private int _warnStage = -1; string[] _stages = Array.Empty<string>(); string _stagesFor; static float _soundWindow; static int _soundsInWindow; // Einfärben je Vorwarnstufe
        /// <summary>
        /// _seed offsets the Perlin noise and sets the nudge direction. _hitLast holds the
        /// Time.time of the last hit; its start value of -10 is older than the 1.5 s cooldown, so a
        /// first hit is possible at once.
        /// </summary>
        private float _seed, _hitLast = -10f;
        private Vector3 _prevPos, _vel; // aus der Bewegung geschätzt, für den Schlag

        /// <summary>
        /// Layers Terrain, Map and Default, looked up once. Any layer missing from the project adds
        /// nothing to the mask.
        /// </summary>
        private static int GroundMask
        {
            get
            {
                if (_groundMask < 0) return _groundMask = LayerMask.GetMask("Terrain", "Map", "Default");
                return _groundMask;
            }
        }

        /// <summary>
        /// Only the Terrain layer, used for extraction rays and, inverted, for the neighbour
        /// search.
        /// </summary>
        private static int TerrainMask
        {
            get
            {
                if (_terrainMask < 0) return _terrainMask = LayerMask.GetMask("Terrain");
                return _terrainMask;
            }
        }

        // „Steht der Spieler gerade auf ihm?“ – Fuß und Klettern.
        internal static void ScanLocal()
        {
            // No probing while no block is mapped, in the editor, while motion is paused, while
            // the start countdown locks input, or while MatchCombat.Watching is set.
            if (ByCollider.Count == 0 || EditorMode.Active || ForgeMotion.Paused || StartCountdown.InputLocked) return;
            if (MatchCombat.Watching) return;
            var ch = Character.localCharacter;
            if (ch == null || ch.data == null || ch.data.dead) return;
            // Climbing is checked before the grounded test, so a block that is being climbed
            // triggers even while the player's feet are in the air.
            float now = ForgeMotion.Now;
            if (ch.data.isClimbing && ch.data.climbHit.collider != null
                && ByCollider.TryGetValue(ch.data.climbHit.collider, out var climbed) && climbed != null)
                climbed.TouchedLocal(now);
            if (!ch.data.isGrounded) return;
            // Probes a 0.25 m sphere at the ground point and ignores triggers. Every mapped block
            // among the hits is touched, so standing across two blocks starts both.
            int count = Physics.OverlapSphereNonAlloc(ch.data.groundPos, FeetRadius, FeetBuffer, GroundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = FeetBuffer[i];
                if (c != null && ByCollider.TryGetValue(c, out var block) && block != null)
                    block.TouchedLocal(now);
            }
        }

        private void TouchedLocal(float now)
        {
            // Refuses a block that is already running, is still in its pause after a reset, or has
            // not been captured by Start. Otherwise the block starts now and the start is
            // broadcast.
            if (_start >= 0f || now < _rest || !_captured) return;
            _start = now;
            Triggered[Index] = now;
            enabled = true;
            ForgeWorldNet.SendShaky(Index, now);
        }

        // --- Physik im Sturz ---
        private bool _falling, _settled, _host, _ownRb, _asleep;
        private bool _hasNet;
        private bool _released;
        private Vector3 _extract;
        private float _extractTime;
        private Rigidbody _rb;
        private Vector3 _netPos;
        private Quaternion _netRot;
        private float _sendAt;

        // wie lange der Körper schon ruht
        private float _restFor;
        // Gelände über bzw. unter dem Block, wenn er nach oben nicht frei kommt
        private int _stuckAbove, _stuckBelow;

        // so wenig Überlappung nach oben gilt nicht als Feststecken
        private const float StuckTolerance = 0.15f;
        // Material für runde Körper, damit sie rollen
        private static PhysicsMaterial _rollMat;

        // Richtung, Kraft und Drehung für einen geworfenen Körper mit.
        internal Vector3 LaunchVelocity, LaunchSpin;
        internal bool Round;

        /// <summary>
        /// Shifts the rest pose by a world-space offset and rotates it by tilt first. For crumbling
        /// blocks the offset is converted through the parent's inverse transform, because their
        /// pose is written in the parent's local space rather than as the captured world pose.
        /// </summary>
        private void PlaceRest(Vector3 worldOffset, Quaternion tilt)
        {
            // Zerbröselnde Blöcke bleiben an ihrem Platz unter dem Elternobjekt.
            if (Crumbles)
            {
                var parent = transform.parent;
                transform.localPosition = _lpos + (parent != null ? parent.InverseTransformVector(worldOffset) : worldOffset);
                transform.localRotation = tilt * _lrot;
                return;
            }
            transform.SetPositionAndRotation(_pos + worldOffset, tilt * _rot);
        }

        /// <summary>
        /// A block that also moves (blocked) can only crumble; a falling spec on it is reported and
        /// skipped. An existing component on the object is reused, and earlier start and rest
        /// records under the index are cleared, so the block begins untouched.
        /// </summary>
        internal static void Attach(GameObject go, ShakySpec spec, int index, bool blocked, BuildReport report, string id)
        {
            if (go == null || spec == null) return;
            if (blocked && spec.Crumble != true)
            {
                report?.Warn("'" + id + "': „shaky“ (stürzen) geht nicht zusammen mit einer Bewegung " +
                             "(motion/Verbund) – ignoriert. Zerbröseln (crumble) ginge.");
                return;
            }
            var punch = go.GetComponent<ForgeShaky>() ?? go.AddComponent<ForgeShaky>();
            punch.Spec = spec;
            punch.Index = index; // vor der Anmeldung
            Registry[index] = punch;
            Triggered.Remove(index);
            Settled.Remove(index);
            if (spec.Crumble != true)
                report?.Info("'" + id + "': wackelt und " + (spec.Fall ?? true ? "stürzt" : "bleibt stehen") + ".");
        }

        /// <summary>
        /// Launched blocks skip the warning. Others wait Spec.Delay seconds, 2 by default and never
        /// under 0.2, so a Delay of 0.1 becomes 0.2.
        /// </summary>
        private float Delay { get { return Emitted ? 0f : Mathf.Max(0.2f, Spec.Delay ?? 2f); } }

        // Ein geworfener Block startet von selbst – kein Stichwort nötig, keine Vorwarnung.
        internal bool Emitted; // der geworfene Block: startet von selbst, kein Stichwort
        /// <summary>
        /// Starts a thrown block at t0 without a network message. It captures the pose at launch
        /// time and marks the block Emitted, which sets Delay to zero.
        /// </summary>
        internal void Launch(float t0)
        {
            Emitted = true;
            Capture();
            _start = t0;
            Triggered[Index] = t0;
            enabled = true;
        }

        /// <summary>
        /// Breaks the block at once with the debris burst and an optional sound. _crumbled stays
        /// set until ResetPose, so repeated calls within one run do nothing.
        /// </summary>
        internal void Shatter(string sound)
        {
            if (_crumbled) return;
            _crumbled = true;

            // Größe einmal nach dem Aufschlag lesen, nicht pro Bit.
            bool any = false;
            foreach (var r in _renderers)
                if (r != null && !r.forceRenderingOff)
                {
                    if (!any) { _bounds = r.bounds; any = true; }
                    else _bounds.Encapsulate(r.bounds);
                }
            if (any) ForgeCrumbleFx.Burst(this, _renderers, _bounds, Index);
            if (!string.IsNullOrEmpty(sound)) PlaySound(sound, _bounds.center);

            // The added fall colliders are switched off and the body is frozen; SetVisible then
            // hides the renderers and switches off the built colliders as well.
            foreach (var c in _added) if (c != null) c.enabled = false;
            if (_rb != null) _rb.isKinematic = true;
            SetVisible(false);
        }

        /// <summary>
        /// Seconds after the warning phase ends until the block resets. Zero or less means it never
        /// comes back.
        /// </summary>
        private float Respawn { get { return Mathf.Max(0f, Spec.Respawn ?? 0f); } }
        /// <summary>
        /// Falling is the default; crumbling happens only when Crumble is explicitly true.
        /// </summary>
        private bool Falls { get { return Spec.Fall ?? true; } }
        private bool Crumbles { get { return Spec.Crumble == true; } }
        internal bool IsCrumble { get { return Crumbles; } }
        internal bool IsTriggered { get { return _start >= 0f; } }
        /// <summary>
        /// True once the block has crumbled, started falling or settled, and false again after
        /// ResetPose.
        /// </summary>
        internal bool IsDown { get { return _crumbled || _falling || _settled; } }

        /// <summary>
        /// Captures the block, then applies any start that arrived early through BeginLater.
        /// </summary>
        void Start()
        {
            Capture();
            if (Pending.TryGetValue(Index, out var t0)) { Pending.Remove(Index); Begin(t0); }
            // Ohne Start ruht die Komponente bis zum Auslösen.
            if (_start < 0f && !_falling) enabled = false;
        }

        /// <summary>
        /// Wraps each frame in DebugFrames timing and memory probes. The finally block closes both
        /// probes even when UpdateInner throws.
        /// </summary>
        void Update()
        {
            long frame = DebugFrames.Begin();
            long mem = DebugFrames.BeginMem();
            try
            {
                UpdateInner();
            }
            finally
            {
                DebugFrames.End("ForgeShaky.Update", frame);
                DebugFrames.EndMem("ForgeShaky.Update", mem);
            }
        }

        /// <summary>
        /// Records the rest pose and rebuilds the collider and renderer lists, including inactive
        /// children. Colliders mapped to this block before are unmapped first, so a recapture
        /// leaves no stale ByCollider entries. Bounds enclose all renderers except particle
        /// renderers, or form a 1 m cube at the position when there are none.
        /// </summary>
        private void Capture()
        {
            _captured = true;
            _pos = transform.position;
            _rot = transform.rotation;
            _scale = transform.localScale;
            _lpos = transform.localPosition;
            _lrot = transform.localRotation;
            // Golden-ratio fraction of the index scaled to 0..100. Index 3 gives 1.854 % 1 =
            // 0.854, so the seed is 85.4; neighbouring indices land far apart.
            _seed = (Index * 0.6180339f) % 1f * 100f; // je Block eigen, nicht im Gleichtakt
            foreach (var c in _colliders)
                if (c != null && ByCollider.TryGetValue(c, out var own) && ReferenceEquals(own, this))
                    ByCollider.Remove(c);
            _colliders.Clear();
            _renderers.Clear();
            foreach (var c in GetComponentsInChildren<Collider>(true))
                if (c != null && !c.isTrigger)
                {
                    _colliders.Add(c);
                    ByCollider[c] = this;
                }
            bool any = false;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer) continue; // Partikel sind kein Körper — sonst wächst das Feld ins Blaue
                _renderers.Add(r);
                if (!any) { _bounds = r.bounds; any = true; }
                else _bounds.Encapsulate(r.bounds);
            }
            if (!any) _bounds = new Bounds(_pos, Vector3.one);
        }
        /// <summary>
        /// Unregisters only entries that still point to this instance.
        /// </summary>
        void OnDestroy()
        {
            if (Registry.TryGetValue(Index, out var own) && ReferenceEquals(own, this)) Registry.Remove(Index);
            foreach (var c in _colliders)
                if (c != null && ByCollider.TryGetValue(c, out var owner) && ReferenceEquals(owner, this))
                    ByCollider.Remove(c);
        }

        // Direkt auslösen und den anderen melden.
        internal void Trigger()
        {
            if (_start >= 0f) return; // schon unterwegs
            if (!_captured) Capture();
            // Unlike TouchedLocal, this path captures on demand and clears the pause after a
            // reset, so it is refused only while the block is already running.
            float t0 = ForgeMotion.Now;
            _rest = 0f;
            _start = t0;
            Triggered[Index] = t0;
            enabled = true;
            ForgeWorldNet.SendShaky(Index, t0);
        }

        /// <summary>
        /// A running block accepts only an earlier start time, so when two players touch it at once
        /// every instance ends up with the first start. An idle block still in its post-reset pause
        /// ignores the start.
        /// </summary>
        internal void Begin(float t0)
        {
            if (_start >= 0f && t0 >= _start) return;
            if (_start < 0f && ForgeMotion.Now < _rest) return; // noch in der Ruhepause
            _start = t0;
            Triggered[Index] = t0;
            enabled = true;
        }

        // Block, der zum Zeitpunkt des Stichworts noch nicht (wieder) angekommen ist: einplanen, nicht verloren.
        internal static void BeginLater(int index, float t0)
        {
            // A block that is not registered or not captured keeps the start in Pending; a later
            // message for the same index overwrites it.
            if (Registry.TryGetValue(index, out var punch) && punch != null)
            {
                if (punch._captured) punch.Begin(t0); else Pending[index] = t0;
            }
            else Pending[index] = t0;
        }

        // Beim Levelwechsel vorgemerkte Starts verwerfen.
        internal static void ClearPending() => Pending.Clear();

        /// <summary>
        /// The phase is picked from elapsed = now − _start rather than from a stored stage, so a
        /// start in the past, as from NetPose, lands straight in the phase that time implies.
        /// </summary>
        private void UpdateInner()
        {
            if (!_captured) return;
            if (EditorMode.Active || ForgeMotion.Paused)
            {
                // In the editor or while paused, any block that is running, hidden, fallen,
                // crumbled or tinted goes back to rest, so nothing stays mid-fall while building.
                if (_start >= 0f || _hidden || _falling || _crumbled || _warned) ResetPose();
                return;
            }
            float now = ForgeMotion.Now;
            if (_start < 0f)
            {
                // Idle blocks switch their Update off; falling ones keep running.
                if (!_falling) enabled = false;
                return;
            }
            float elapsed = now - _start;
            // A start time in the future just waits.
            if (elapsed < 0f) return;

            // Vorwarnung: solange der Block noch steht, färbt er sich erst und klingt zum
            // Schütteln dazu — wer sonst draufstehen bleibt, fliegt ohne jedes Zeichen.
            if (!_warned) Warn(elapsed < Delay);
            // Progress runs from 0 to 1 across the warning. With three stages the tint changes at
            // one third and at two thirds of Delay.
            WarnStep(elapsed / Delay);

            if (elapsed < Delay) // Vorwarnung: wackeln
            {
                // The amplitude grows from 0.4 to 1.2 times Shake. Halfway through a 2 s delay
                // with the default 0.05, k = 0.8 × 0.05 = 0.04, so the offset stays within ±0.04 m
                // sideways and ±0.02 m vertically, and the tilt within ±0.6°.
                float k = Mathf.Lerp(0.4f, 1.2f, elapsed / Delay) * (Spec.Shake ?? 0.05f);
                float freq = 18f;
                Vector3 off = new Vector3(
                    (Mathf.PerlinNoise(_seed, now * freq) - 0.5f),
                    (Mathf.PerlinNoise(_seed + 7f, now * freq) - 0.5f) * 0.5f,
                    (Mathf.PerlinNoise(_seed + 13f, now * freq) - 0.5f)) * 2f * k;
                Quaternion rot = Quaternion.Euler(
                    (Mathf.PerlinNoise(_seed + 3f, now * freq) - 0.5f) * k * 30f, 0f,
                    (Mathf.PerlinNoise(_seed + 5f, now * freq) - 0.5f) * k * 30f);
                PlaceRest(off, rot);
                // Within 1.5 m of the block's bounds the local camera shakes at most every 0.1 s.
                // The strength is Shake × 60 clamped to 1..8, so the default 0.05 gives 3;
                // exceptions from the shake call are swallowed.
                if (Time.unscaledTime >= _shakeFx && LocalNear(1.5f))
                {
                    _shakeFx = Time.unscaledTime + 0.1f;
                    try
                    {
                        GamefeelHandler.instance?.AddPerlinShake(
                            Mathf.Clamp((Spec.Shake ?? 0.05f) * 60f, 1f, 8f), 0.2f, 15f);
                    }
                    catch { }
                }
                return;
            }

            // A block that neither falls nor crumbles shakes once and returns. The 1.5 s pause
            // stops a player who is still standing on it from restarting it at once.
            if (!Falls && !Crumbles) { ResetPose(); _rest = now + 1.5f; return; } // nur wackeln: zurück in die Ruhelage

            // t is the time since the warning ended. It drives crumble effects, respawn and
            // extraction.
            float t = elapsed - Delay;
            if (Crumbles) // zerbröseln: wegsacken, leer stehen, nachwachsen
            {
                // Effects play only when the crumble happens within 1.6 s of the warning's end. A
                // start that becomes known later hides the block silently.
                if (!_crumbled) Crumble(t < 1.6f);
                // With Respawn 5 the block reappears 5 s after the warning ended and then pauses
                // for 1.5 s.
                if (Respawn > 0f && t >= Respawn) { ResetPose(); _rest = now + 1.5f; }
                return;
            }
            if (!_falling) StartFall();

            if (Respawn > 0f && t >= Respawn) { ResetPose(); _rest = now + 1.5f; return; }

            // While still kinematic, the block glides along _extract with a smooth-step ease
            // before physics takes over.
            if (t < _extractTime) // erst aus dem Gelände herauslösen
            {
                float e = Mathf.SmoothStep(0f, 1f, t / _extractTime);
                transform.SetPositionAndRotation(_pos + _extract * e, _rot);
                return;
            }
            // Release runs once. After that the host simulates the body and other clients follow
            // the received poses.
            if (!_released) Release();
            if (_settled) return;
            if (_host) HostStep(); else ClientStep();
            TrackAndHit(); // der Träger schätzt seine Bewegung und schiebt, wen er trifft
        }

        /// <summary>
        /// Ends the fall and restores the ignored collision pairs in every case. A launched body
        /// keeps its fall colliders and stays frozen where it lies. Any other block gets its built
        /// colliders and mesh settings back, and its rigidbody is destroyed if StartFall added it
        /// or frozen if it was already there. In both cases the resting pose is stored in Settled.
        /// </summary>
        private void Settle()
        {
            if (_settled) return;
            _settled = true;
            foreach (var p in _ignored) if (p.c != null && p.o != null) Physics.IgnoreCollision(p.c, p.o, false);
            _ignored.Clear();
            if (Emitted) // ist nichts zum Zurücknehmen: der Körper bleibt liegen
            {
                if (_rb != null) { _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _rb.isKinematic = true; }
                Settled[Index] = (transform.position, transform.rotation);
                Plugin.Trace("[Forge] Wurf " + Index + ": liegt bei " + TerrainBuilder.Fmt(transform.position) + " – bleibt für andere Würfe durchlässig.");
                return;
            }
            foreach (var c in _added)
                if (c != null) { if (c.gameObject.name == BodyName) Destroy(c.gameObject); else Destroy(c); }
            _added.Clear();
            foreach (var c in _swapped) if (c != null) c.enabled = true;
            _swapped.Clear();
            foreach (var m in _convexed) if (m != null) m.convex = false;
            _convexed.Clear();
            if (_rb != null)
            {
                if (_ownRb) Destroy(_rb);
                else { _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _rb.isKinematic = true; }
                _rb = null;
            }
            Settled[Index] = (transform.position, transform.rotation);
            Plugin.Trace("[Forge] Wackelblock " + Index + ": liegt fest bei " + TerrainBuilder.Fmt(transform.position) + " – wieder ein festes Objekt.");
        }

        /// <summary>
        /// Snaps the block back to its rest pose before hiding it, so a later respawn starts from
        /// there.
        /// </summary>
        private void Crumble(bool fresh)
        {
            _crumbled = true;
            PlaceRest(Vector3.zero, Quaternion.identity);
            if (fresh)
            {
                bool any = false;
                foreach (var r in _renderers)
                    if (r != null)
                    {
                        if (!any) { _bounds = r.bounds; any = true; }
                        else _bounds.Encapsulate(r.bounds);
                    }
                ForgeCrumbleFx.Burst(this, _renderers, _bounds, Index);
                PlaySound(Spec.Sound, _bounds.center);
            }
            SetVisible(false);
        }

        /// <summary>
        /// Saves each renderer's shared materials before tinting so that Unwarn can restore them.
        /// Only the first call of a run does this, because _warned stays set.
        /// </summary>
        private void Warn(bool audible)
        {
            _warned = true;
            _warnStage = -1;
            _original.Clear();
            foreach (var r in _renderers)
                if (r != null) _original.Add((r, r.sharedMaterials));
            WarnStep(0f);
            if (audible) PlaySound(Spec.WarnSound, _bounds.center);
        }

        private void WarnStep(float progress)
        {
            if (!_warned) return;
            string warn = Spec.Warn;
            // The stages are parsed again only when the spec's warn string is a different object,
            // a reference check that also catches a spec swap.
            if (!ReferenceEquals(warn, _stagesFor))
            {
                _stagesFor = warn;
                _stages = WarnStages(warn);
            }
            var stages = _stages;
            if (stages.Length == 0) return;
            // With 3 stages, progress 0.5 gives floor(1.5) = 1, and progress 1 gives 3, clamped to
            // the last index 2.
            int stage = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(progress) * stages.Length), 0, stages.Length - 1);
            if (stage == _warnStage) return;
            _warnStage = stage;
            var mat = WarnMaterial(stages[stage]);
            // A stage that does not resolve leaves the current tint in place.
            if (mat == null) return;
            foreach (var (r, orig) in _original)
            {
                if (r == null) continue;
                // Every material slot gets the warn material, and the renderer keeps its original
                // slot count.
                var mats = new Material[orig.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
        }

        /// <summary>
        /// Splits the warn setting at commas into trimmed stage names and drops blank ones, so "a,
        /// ,b" yields two stages. The result is cached per exact string.
        /// </summary>
        private static string[] WarnStages(string warn)
        {
            if (string.IsNullOrWhiteSpace(warn)) return Array.Empty<string>();
            if (StageCache.TryGetValue(warn, out var cached)) return cached;
            var list = new List<string>();
            foreach (var part in warn.Split(',', StringSplitOptions.None))
                if (!string.IsNullOrWhiteSpace(part)) list.Add(part.Trim());
            string[] stages;
            StageCache[warn] = stages = list.ToArray();
            return stages;
        }

        /// <summary>
        /// Puts back the materials saved by Warn and forgets them, so the next run saves them
        /// again.
        /// </summary>
        private void Unwarn()
        {
            _warned = false;
            _warnStage = -1;
            foreach (var (r, orig) in _original)
                if (r != null) r.sharedMaterials = orig;
            _original.Clear();
        }

        /// <summary>
        /// A stage string that parses as a colour becomes an emissive copy of the base material
        /// glowing at 1.4 times that colour; any other string is looked up by name in the material
        /// catalog. A failed lookup is stored as null, but the cache check skips null entries, so
        /// each later call looks it up and logs again.
        /// </summary>
        internal static Material WarnMaterial(string warn)
        {
            if (string.IsNullOrWhiteSpace(warn)) return null;
            warn = warn.Trim();
            if (WarnCache.TryGetValue(warn, out var cached) && cached != null) return cached;
            Material mat;
            if (LookApplier.TryParse(warn, out Color color))
            {
                mat = new Material(Primitives.BaseMaterial) { name = "Forge_Warn" };
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
                if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.2f);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    mat.SetColor("_EmissionColor", color * 1.4f);
                }
            }
            else mat = MaterialCatalog.Find(warn);
            if (mat == null)
                Plugin.Log.LogWarning("[Forge] Wackelblock: Warnung '" + warn + "' ist weder Farbe noch Material der Scene.");
            WarnCache[warn] = mat;
            return mat;
        }

        private void PlaySound(string source, Vector3 at)
        {
            if (string.IsNullOrWhiteSpace(source)) return;
            float now = Time.unscaledTime;
            // The counting window is static, so the six-per-second cap is shared by every block;
            // the window reopens once more than a second has passed since it started. Seven blocks
            // crumbling within one second play six sounds.
            if (now - _soundWindow > 1f)
            {
                _soundWindow = now;
                _soundsInWindow = 0;
            }
            if (++_soundsInWindow > 6) return; // höchstens sechs Klänge je Sekunde
            try
            {
                // Volume is Spec.Volume clamped to 0..1, 0.7 by default. The sound is resolved
                // against the active map directory, and errors only reach the trace.
                ItemSounds.Play(source.Trim(), RuntimeGenerator.ActiveMapDir, at, Mathf.Clamp01(Spec.Volume ?? 0.7f));
            }
            catch (Exception e)
            {
                Plugin.Trace("[Forge] Wackelblock-Klang: " + e.Message);
            }
        }

        /// <summary>
        /// Estimates the block's velocity from its movement between frames and may strike the local
        /// player. A hit needs a hit spec, 1.5 s since the last hit, block speed and relative speed
        /// of at least 2.5 m/s, the player within 2.5 m of the collider bounds, and one of the
        /// block's colliders inside a 0.9 m sphere around the player.
        /// </summary>
        private void TrackAndHit()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Vector3 pos = transform.position;
            // Each new sample is averaged half-and-half with the old estimate. Moving 0.05 m in a
            // 0.01 s frame from rest gives 5 m/s raw and 2.5 m/s smoothed.
            _vel = Vector3.Lerp(_vel, (pos - _prevPos) / dt, 0.5f);
            _prevPos = pos;
            if (Spec.Hit == null || Time.time - _hitLast < 1.5f) return;
            var ch = Character.localCharacter;
            if (ch == null || ch.data == null || ch.data.dead || ch.warping) return;
            if (_vel.magnitude < HitSpeed) return;
            Vector3 rel = _vel - ch.data.avarageVelocity;
            if (rel.magnitude < HitSpeed) return;

            // While fall colliders exist they form the solid shape; otherwise the built colliders
            // count.
            IEnumerable<Collider> body = _added.Count > 0 ? (IEnumerable<Collider>)_added : _colliders;
            Bounds box = default;
            bool any = false;
            foreach (var c in body)
                if (c != null && c.enabled)
                {
                    if (!any) { box = c.bounds; any = true; }
                    else box.Encapsulate(c.bounds);
                }
            // 6.25 is 2.5 squared, so the bounds must come within 2.5 m of the character's centre.
            if (!any || box.SqrDistance(ch.Center) > 6.25f) return;

            bool touching = false;
            int count = Physics.OverlapSphereNonAlloc(ch.Center, 0.9f, HitBuffer, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count && !touching; i++)
                foreach (var c in body)
                    if (c == HitBuffer[i]) { touching = true; break; }
            if (!touching) return;

            _hitLast = Time.time;
            // The push follows the horizontal relative velocity. Below 0.2 m/s (0.04 squared) it
            // points from the block's centre to the player instead, and if that direction is also
            // near zero it falls back to world forward.
            Vector3 push = rel;
            push.y = 0f;
            if (push.sqrMagnitude < 0.04f)
            {
                push = ch.Center - box.center;
                push.y = 0f;
            }
            push = push.sqrMagnitude < 0.0001f ? Vector3.forward : push.normalized;
            // Relative speed over 6, clamped to 0.5..2: 9 m/s gives 1.5 and 3 m/s gives the
            // minimum 0.5.
            float strength = Mathf.Clamp(rel.magnitude / 6f, 0.5f, 2f);
            ForgeHit.Apply(ch, Spec.Hit, push, box.ClosestPoint(ch.Center), strength);
            Plugin.Trace(string.Format("[Forge] Wackelblock {0}: trifft den Spieler mit {1:0.#} m/s.", Index, rel.magnitude));
        }

        /// <summary>
        /// Turns the block into a physics body. With 1 to 24 enabled meshes, each mesh gets its own
        /// child collider while the built colliders are parked. Otherwise non-convex built mesh
        /// colliders are made convex or replaced with fitted shapes, and a block without any
        /// collider gets one box from its bounds. The rigidbody stays kinematic and without gravity
        /// until Release, and the extraction path is planned last.
        /// </summary>
        private void StartFall()
        {
            _falling = true;
            _asleep = false;
            transform.SetPositionAndRotation(_pos, _rot);
            // The fall sound plays only if the fall begins within 1 s of the warning's end, so a
            // fall that starts late stays quiet.
            if (ForgeMotion.Now - _start - Delay < 1f) PlaySound(Spec.Sound, _bounds.center);
            // Offline, outside a room, or as master client this instance simulates; other clients
            // only follow poses.
            _host = !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

            var meshes = new List<MeshFilter>();
            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled renderers and renderers named "Glut" get no body.
                if (mr == null || !mr.enabled || mr.name == "Glut") continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) meshes.Add(mf);
            }
            if (meshes.Count > 0 && meshes.Count <= 24)
            {
                // eigene Sturzkörper je Mesh, die gebauten Kollider ruhen solange
                PhysicsMaterial mat = null;
                // The bodies take the physics material and layer of the first built collider.
                // Without one they use the Map layer, or layer 0 if Map does not exist.
                int layer = LayerMask.NameToLayer("Map");
                bool gotLayer = false;
                foreach (var c in _colliders)
                {
                    if (mat == null) mat = c.sharedMaterial;
                    if (!gotLayer) { layer = c.gameObject.layer; gotLayer = true; }
                    c.enabled = false;
                    _swapped.Add(c);
                }
                if (layer < 0) layer = 0;
                foreach (var mf in meshes)
                {
                    var bodyGo = new GameObject(BodyName) { layer = layer };
                    bodyGo.transform.SetParent(mf.transform, false);
                    Collider col = null;
                    if (Round)
                    {
                        var b = mf.sharedMesh.bounds;
                        var sphere = bodyGo.AddComponent<SphereCollider>();
                        sphere.center = b.center;
                        // The average extent times 0.9: extents 0.5, 0.5 and 0.5 give a radius of
                        // 0.45.
                        sphere.radius = (b.extents.x + b.extents.y + b.extents.z) / 3f * 0.9f;
                        col = sphere;
                    }
                    else if (mf.sharedMesh.isReadable)
                    {
                        try
                        {
                            // Convex mesh colliders need a readable mesh. If creating one throws,
                            // a fitted shape is used below.
                            var mc = bodyGo.AddComponent<MeshCollider>();
                            mc.sharedMesh = mf.sharedMesh;
                            mc.convex = true;
                            col = mc;
                        }
                        catch { }
                    }
                    if (col == null) col = FitCollider(bodyGo, mf.sharedMesh.bounds);
                    if (Round)
                    {
                        // Created once and shared by all round bodies. Friction combines by
                        // minimum and bounce by maximum, so the ground cannot brake the roll much
                        // or damp the bounce.
                        if (_rollMat == null)
                            _rollMat = new PhysicsMaterial("ForgeRoll")
                            {
                                dynamicFriction = 0.35f,
                                staticFriction = 0.45f,
                                bounciness = 0.2f,
                                frictionCombine = PhysicsMaterialCombine.Minimum,
                                bounceCombine = PhysicsMaterialCombine.Maximum
                            };
                        col.sharedMaterial = _rollMat;
                    }
                    else col.sharedMaterial = mat;
                    _added.Add(col);
                }
            }
            else
            {
                foreach (var c in _colliders)
                {
                    // Only non-convex mesh colliders need changing; primitives and convex meshes
                    // can already move with a rigidbody.
                    if (!(c is MeshCollider mc) || mc.convex) continue;
                    if (mc.sharedMesh != null && mc.sharedMesh.isReadable)
                    {
                        try
                        {
                            mc.convex = true;
                            _convexed.Add(mc);
                            continue;
                        }
                        catch { }
                    }
                    mc.enabled = false;
                    _swapped.Add(mc);
                    // Without a mesh, the fitted shape is a 1 m cube at the origin of the
                    // collider's object.
                    var fit = FitCollider(mc.gameObject, mc.sharedMesh != null ? mc.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one));
                    fit.sharedMaterial = mc.sharedMaterial;
                    _added.Add(fit);
                }
            }
            // The box size is divided by the absolute world scale so that the local box matches
            // the world bounds: 2 m bounds on an object scaled by 4 give a size of 0.5.
            if (_colliders.Count == 0 && _added.Count == 0)
            {
                var box = gameObject.AddComponent<BoxCollider>();
                box.center = transform.InverseTransformPoint(_bounds.center);
                Vector3 scale = transform.lossyScale;
                box.size = new Vector3(
                    _bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                    _bounds.size.y / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                    _bounds.size.z / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
                _added.Add(box);
            }

            _rb = GetComponent<Rigidbody>();
            _ownRb = _rb == null;
            if (_ownRb) _rb = gameObject.AddComponent<Rigidbody>();
            // Volume of the world bounds times 150, clamped to 20..4000 kg. A 1 m cube weighs 150,
            // and a 0.5 m cube would be 18.75 but gets 20.
            _rb.mass = Mathf.Clamp(_bounds.size.x * _bounds.size.y * _bounds.size.z * 150f, 20f, 4000f);
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Speculative continuous detection keeps fast bodies from passing through thin ground,
            // and the depenetration cap of 4 m/s keeps an overlapping start from flinging the
            // body.
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.maxDepenetrationVelocity = 4f;
            _rb.linearDamping = 0.05f;
            _rb.angularDamping = Round ? 0.03f : 0.2f;
            if (Emitted) // geworfene Körper stoßen sich nicht gegenseitig
            {
                // The list is pruned before use so that destroyed or disabled bodies are not
                // paired again.
                Flying.RemoveAll(f => f == null || !f.enabled);
                foreach (var c in _added)
                {
                    if (c == null) continue;
                    foreach (var other in Flying) Physics.IgnoreCollision(c, other, true);
                }
                foreach (var c in _added) if (c != null) Flying.Add(c);
            }
            // The body stays kinematic and without gravity until Release, because extraction moves
            // it by transform first.
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _released = false;
            ComputeExtraction();
        }

        // Steckt der Block im Gelände, wird die kürzeste Richtung gesucht, in der er frei kommt.
        private void ComputeExtraction()
        {
            // Plans a move out of the terrain before the fall, stored as _extract and
            // _extractTime. Up is tested first; a block with no hit along any sample line, or one
            // that is free within 0.15 m upward, gets no extraction. Overlapping neighbours that
            // are not terrain are ignored first so they do not count against it.
            _extract = Vector3.zero;
            _extractTime = 0f;
            _own.Clear();
            foreach (var c in _colliders)
                if (c != null && c.enabled && !_swapped.Contains(c)) _own.Add(c);
            foreach (var c in _added)
                if (c != null) _own.Add(c);
            if (_own.Count == 0) return;
            IgnoreNeighbours(_own);
            Bounds box = _own[0].bounds;
            foreach (var c in _own) box.Encapsulate(c.bounds);

            bool upFree = Shift(box, Vector3.up, out float up, out bool anyUp);
            if (!anyUp) return;
            if (upFree && up <= StuckTolerance) return;
            // Blocked upward counts as infinitely far, so any free direction beats it.
            if (!upFree) up = float.MaxValue;

            Vector3 best = Vector3.up;
            float bestShift = up;
            // Downward directions are tried only when more sample lines are stuck with terrain
            // reaching above the block than ending inside it.
            bool mostlyAbove = _stuckAbove > _stuckBelow;
            if (mostlyAbove && Shift(box, Vector3.down, out float down, out bool anyDown) && anyDown)
            {
                if (bestShift == float.MaxValue || down < bestShift * 1.1f)
                {
                    best = Vector3.down;
                    bestShift = down;
                }
            }
            // Eight horizontal directions 45° apart, each also tilted 45° up and down, give 24
            // candidates.
            for (int n = 0; n < 8; n++)
            {
                float angle = n * Mathf.PI / 4f;
                var flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                foreach (var dir in new[] { flat, (flat + Vector3.up).normalized, (flat - Vector3.up).normalized })
                {
                    if (dir.y < -0.1f && !mostlyAbove) continue;
                    if (!Shift(box, dir, out float s, out bool anyHit) || !anyHit) continue;
                    // A candidate wins if it needs under 90% of the best shift, or under 110%
                    // while pointing lower. If up needs 1.0 m and a horizontal direction 1.05 m,
                    // the horizontal one is chosen.
                    if (s < bestShift * 0.9f || (s < bestShift * 1.1f && dir.y < best.y))
                    {
                        best = dir;
                        bestShift = s;
                    }
                }
            }
            if (bestShift == float.MaxValue)
            {
                Plugin.Trace("[Forge] Wackelblock " + Index + ": steckt im Gelände und kommt in keiner Richtung frei – fällt so (kann durchsacken).");
                return;
            }
            // A 0.05 m margin is added, and the glide takes dist / 3 seconds clamped to 0.25..1.5:
            // 0.55 m gives 0.25 s and 3 m gives 1 s.
            float dist = bestShift + 0.05f;
            _extract = best * dist;
            _extractTime = Mathf.Clamp(dist / 3f, 0.25f, 1.5f);
            Plugin.Trace(string.Format("[Forge] Wackelblock {0}: steckt im Gelände – löst sich {1:0.##} m entlang {2} heraus ({3:0.##} s; nach oben wären es {4} m), dann fällt er.",
                Index, dist, TerrainBuilder.Fmt(best), _extractTime, up == float.MaxValue ? "∞" : up.ToString("0.##")));
        }

        // Wie weit muss der Kasten entlang dir rücken, bis keine Strahlenlinie mehr im Gelände steckt?
        private bool Shift(Bounds box, Vector3 dir, out float shift, out bool any)
        {
            // Returns true with shift 0 when no sample line touches the block's own colliders or
            // the block is already free. Returns true with the smallest shift that clears every
            // line, or false if none within reach clears. any tells whether any line touched the
            // block.
            shift = 0f;
            any = false;
            // Builds two axes at right angles to dir, avoiding the degenerate cross product when
            // dir is nearly vertical.
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 other = Vector3.Cross(dir, side).normalized;
            float sideMin = float.MaxValue, sideMax = float.MinValue;
            float otherMin = float.MaxValue, otherMax = float.MinValue;
            float dirMin = float.MaxValue, dirMax = float.MinValue;
            for (int n = 0; n < 8; n++)
            {
                var corner = new Vector3(
                    (n & 1) == 0 ? box.min.x : box.max.x,
                    (n & 2) == 0 ? box.min.y : box.max.y,
                    (n & 4) == 0 ? box.min.z : box.max.z);
                float cs = Vector3.Dot(corner, side);
                float co = Vector3.Dot(corner, other);
                float cd = Vector3.Dot(corner, dir);
                sideMin = Mathf.Min(sideMin, cs);
                sideMax = Mathf.Max(sideMax, cs);
                otherMin = Mathf.Min(otherMin, co);
                otherMax = Mathf.Max(otherMax, co);
                dirMin = Mathf.Min(dirMin, cd);
                dirMax = Mathf.Max(dirMax, cd);
            }
            float depth = dirMax - dirMin;
            // Candidate shifts are limited to the block's own depth along dir plus 12 m.
            float reach = depth + 12f;
            var lines = new List<(float lo, float hi, List<(float a, float b)> solid)>();

            // Free when no solid terrain segment on any line overlaps the block's span on that
            // line shifted by offset, with a 0.03 m margin on both ends.
            bool Free(float offset)
            {
                foreach (var line in lines)
                    foreach (var seg in line.solid)
                        if (seg.a < line.hi + offset - 0.03f && seg.b > line.lo + offset + 0.03f) return false;
                return true;
            }

            for (int i = 0; i < 7; i++)
                for (int j = 0; j < 7; j++)
                {
                    // A 7 × 7 grid of lines parallel to dir, each through the centre of a cell
                    // across the box's projection.
                    float ps = Mathf.Lerp(sideMin, sideMax, (i + 0.5f) / 7f);
                    float po = Mathf.Lerp(otherMin, otherMax, (j + 0.5f) / 7f);
                    Vector3 basePoint = side * ps + other * po;
                    float lo = float.MaxValue, hi = float.MinValue;
                    // Rays from just outside both ends of the box find where this line enters and
                    // leaves the block's own colliders, giving its span lo..hi along dir.
                    var fwd = new Ray(basePoint + dir * (dirMin - 1f), dir);
                    var back = new Ray(basePoint + dir * (dirMax + 1f), -dir);
                    foreach (var c in _own)
                    {
                        if (c == null) continue;
                        if (c.Raycast(fwd, out var hitF, depth + 2f)) lo = Mathf.Min(lo, Vector3.Dot(hitF.point, dir));
                        if (c.Raycast(back, out var hitB, depth + 2f)) hi = Mathf.Max(hi, Vector3.Dot(hitB.point, dir));
                    }
                    if (lo == float.MaxValue || hi == float.MinValue) continue;
                    any = true;

                    // Terrain is sampled from 30 m behind the block to past the farthest shift.
                    // Forward hits count as entries and backward hits as exits.
                    float from = dirMin - 30f, to = dirMax + reach + 2f;
                    var hits = new List<(float at, bool enter)>();
                    foreach (var h in Physics.RaycastAll(basePoint + dir * from, dir, to - from, TerrainMask, QueryTriggerInteraction.Ignore))
                        hits.Add((Vector3.Dot(h.point, dir), true));
                    foreach (var h in Physics.RaycastAll(basePoint + dir * to, -dir, to - from, TerrainMask, QueryTriggerInteraction.Ignore))
                        hits.Add((Vector3.Dot(h.point, dir), false));
                    hits.Sort((x, y) => x.at.CompareTo(y.at));

                    var solid = new List<(float a, float b)>();
                    // If the first hit is an exit, the line starts inside terrain.
                    bool inside = hits.Count > 0 && !hits[0].enter;
                    float enteredAt = float.MinValue;
                    foreach (var (at, enter) in hits)
                    {
                        if (enter && !inside)
                        {
                            inside = true;
                            enteredAt = at;
                        }
                        else if (!enter && inside)
                        {
                            solid.Add((enteredAt, at));
                            inside = false;
                        }
                    }
                    // A segment that is never exited runs to infinity and cannot be cleared by
                    // shifting.
                    if (inside) solid.Add((enteredAt, float.MaxValue));
                    lines.Add((lo, hi, solid));
                }

            if (!any) return true;
            if (Free(0f)) return true;
            // Only the upward test counts stuck lines, split by whether the terrain reaches above
            // the block's top; ComputeExtraction uses the counts to decide on downward candidates.
            if (dir == Vector3.up)
            {
                _stuckAbove = 0;
                _stuckBelow = 0;
                foreach (var line in lines)
                    foreach (var seg in line.solid)
                        if (seg.a < line.hi && seg.b > line.lo)
                        {
                            if (seg.b > line.hi + 0.03f) _stuckAbove++;
                            else _stuckBelow++;
                        }
            }
            var shifts = new List<float>();
            foreach (var line in lines)
                foreach (var seg in line.solid)
                {
                    if (seg.b == float.MaxValue) continue;
                    // The shift that moves the block's near end 0.06 m past the segment's far end:
                    // with lo 0 and a segment from 0.5 to 0.8, the need is 0.86. Free then checks
                    // every line at that shift.
                    float need = seg.b - line.lo + 0.06f;
                    if (need > 0f && need <= reach) shifts.Add(need);
                }
            shifts.Sort();
            foreach (float candidate in shifts)
                if (Free(candidate))
                {
                    shift = candidate;
                    return true;
                }
            return false;
        }

        // Nachbarn, in denen der Block schon steckt, lässt er beim Fallen durch.
        private void IgnoreNeighbours(List<Collider> own)
        {
            // Searches the renderer bounds, padded by 0.05 m, on every layer except Terrain.
            // Kinematic or static non-terrain colliders that the block already penetrates by more
            // than 0.05 m are ignored for all of its own colliders, so the fall is not caught by
            // them; moving bodies and characters are left alone.
            int count = Physics.OverlapBoxNonAlloc(_bounds.center, _bounds.extents + Vector3.one * 0.05f, OverlapBuffer,
                Quaternion.identity, ~TerrainMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var neighbour = OverlapBuffer[i];
                if (neighbour == null || _colliders.Contains(neighbour) || _added.Contains(neighbour)) continue;
                if (neighbour.attachedRigidbody != null && !neighbour.attachedRigidbody.isKinematic) continue;
                if (neighbour.GetComponentInParent<Character>() != null) continue;
                bool overlaps = false;
                foreach (var c in own)
                {
                    if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                            neighbour, neighbour.transform.position, neighbour.transform.rotation,
                            out _, out float penetration) && penetration > 0.05f)
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (!overlaps) continue;
                foreach (var c in own)
                {
                    Physics.IgnoreCollision(c, neighbour, true);
                    _ignored.Add((c, neighbour));
                }
            }
            // The count divides the ignored pairs by the number of own colliders to report
            // neighbours.
            if (_ignored.Count > 0)
                Plugin.Trace("[Forge] Wackelblock " + Index + ": steckt in " + (_ignored.Count / Mathf.Max(1, own.Count)) + " Nachbarn – fällt durch sie hindurch.");
        }

        /// <summary>
        /// Places the block at its extracted pose and resets the velocity estimate so the jump is
        /// not taken as a hit. Only the host enables gravity; a launched body receives its throw,
        /// and any other body gets a small nudge.
        /// </summary>
        private void Release()
        {
            _released = true;
            if (_rb == null) return;
            transform.SetPositionAndRotation(_pos + _extract, _rot);
            _prevPos = transform.position;
            _vel = Vector3.zero;
            _rb.isKinematic = !_host;
            _rb.useGravity = _host;
            if (!_host) return;
            ForgeGravityBodies.Watch(_rb);
            if (Emitted)
            {
                _rb.linearVelocity = LaunchVelocity;
                _rb.angularVelocity = LaunchSpin;
                return;
            }
            Nudge();
        }

        // ein kleiner Stoß, damit er nicht kerzengerade fällt
        private void Nudge()
        {
            // The seed is used as an angle in radians, giving a 0.8 m/s sideways push and a 1.2
            // rad/s spin about the horizontal axis at right angles to it.
            var dir = new Vector3(Mathf.Sin(_seed), 0f, Mathf.Cos(_seed));
            _rb.AddForce(dir * 0.8f, ForceMode.VelocityChange);
            _rb.AddTorque(Vector3.Cross(Vector3.up, dir) * 1.2f, ForceMode.VelocityChange);
        }

        // Kugel, Kapsel oder Kasten – je nach Seitenverhältnis.
        private static Collider FitCollider(GameObject go, Bounds b)
        {
            // Chooses the shape from the ratios between the mesh extents. The sphere branch also
            // covers all-equal extents, where longest and shortest share index 0 and middle would
            // not be a valid index.
            Vector3 ext = b.extents;
            float[] axes = { ext.x, ext.y, ext.z };
            int longest = 0, shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (axes[i] > axes[longest]) longest = i;
                if (axes[i] < axes[shortest]) shortest = i;
            }
            int middle = 3 - longest - shortest;
            float minAxis = Mathf.Max(0.001f, axes[shortest]);
            // Extents 1, 1.2 and 0.9 give a ratio of 1.33, so the shape is a sphere with radius
            // 3.1 / 3 × 0.92 ≈ 0.95.
            if (axes[longest] / minAxis < 1.6f)
            {
                var sphere = go.AddComponent<SphereCollider>();
                sphere.center = b.center;
                sphere.radius = (ext.x + ext.y + ext.z) / 3f * 0.92f;
                return sphere;
            }
            if (axes[middle] / minAxis < 1.6f)
            {
                var capsule = go.AddComponent<CapsuleCollider>();
                capsule.center = b.center;
                // The axis index 0, 1 or 2 maps to the capsule's X, Y or Z direction.
                capsule.direction = longest;
                capsule.radius = (axes[middle] + axes[shortest]) * 0.5f * 0.92f;
                capsule.height = axes[longest] * 2f * 0.95f;
                return capsule;
            }
            var box = go.AddComponent<BoxCollider>();
            box.center = b.center;
            box.size = b.size * 0.95f;
            return box;
        }

        /// <summary>
        /// After 1 s of near stillness (under 0.15 m/s, squared 0.0225, and under 0.2 rad/s) or
        /// sleep, the host sends a settled pose and settles. A body more than 600 m below its start
        /// is frozen and hidden.
        /// </summary>
        private void HostStep()
        {
            if (_rb == null) return;
            if (!_rb.isKinematic)
            {
                bool still = _rb.IsSleeping()
                    || (_rb.linearVelocity.sqrMagnitude < 0.0225f && _rb.angularVelocity.sqrMagnitude < 0.2f * 0.2f);
                _restFor = still ? _restFor + Time.deltaTime : 0f;
                if (_restFor >= 1f)
                {
                    ForgeWorldNet.SendPose(Index, transform.position, transform.rotation, true);
                    Settle();
                    return;
                }
            }
            if (transform.position.y < _pos.y - 600f) // aus der Welt gefallen
            {
                _rb.isKinematic = true;
                if (!_hidden) SetVisible(false);
            }
            // Poses go out at most every 0.1 s of unscaled time. Once the body is asleep or
            // frozen, only the first such tick sends, and sending resumes when it wakes.
            if (Time.unscaledTime < _sendAt) return;
            _sendAt = Time.unscaledTime + 0.1f;
            bool asleep = _rb.isKinematic || _rb.IsSleeping();
            if (!asleep || !_asleep) ForgeWorldNet.SendPose(Index, transform.position, transform.rotation, false);
            _asleep = asleep;
        }

        private void ClientStep()
        {
            if (!_hasNet) return;
            // The step toward the last network pose is 12 × deltaTime per frame, about 0.2 at 60
            // fps, so remote blocks ease in rather than jump.
            float k = Mathf.Clamp01(Time.deltaTime * 12f);
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, _netPos, k),
                Quaternion.Slerp(transform.rotation, _netRot, k));
        }

        /// <summary>
        /// Takes a pose from the host. On the first pose an idle block's start is back-dated by
        /// Delay, so it skips the shake and goes straight into the fall phase. A settled pose sets
        /// up the fall if needed, skips extraction and settles at the given pose.
        /// </summary>
        internal void NetPose(Vector3 pos, Quaternion rot, bool settled = false)
        {
            _netPos = pos;
            _netRot = rot;
            if (!_captured) Capture();
            if (!_hasNet && _start < 0f)
            {
                _start = ForgeMotion.Now - Delay;
                Triggered[Index] = _start;
            }
            _hasNet = true;
            enabled = true;
            if (settled && !_host)
            {
                if (!_falling) StartFall();
                _released = true;
                transform.SetPositionAndRotation(pos, rot);
                Settle();
            }
        }

        /// <summary>
        /// Returns the block to its untouched state: clears the start and rest records, restores
        /// the tint, drops the fall rigidbody and added colliders, re-enables the parked colliders,
        /// restores the collision pairs and mesh settings, and puts back the rest pose, scale and
        /// visibility.
        /// </summary>
        private void ResetPose()
        {
            _start = -1f;
            Triggered.Remove(Index);
            Settled.Remove(Index);
            if (_warned) Unwarn();
            _crumbled = false;
            _falling = false;
            _hasNet = false;
            _released = false;
            _settled = false;
            _restFor = 0f;
            _extract = Vector3.zero;
            _extractTime = 0f;
            if (_rb != null)
            {
                if (_ownRb) Destroy(_rb);
                else { _rb.linearVelocity = Vector3.zero; _rb.angularVelocity = Vector3.zero; _rb.isKinematic = true; }
                _rb = null;
            }
            foreach (var p in _ignored) if (p.c != null && p.o != null) Physics.IgnoreCollision(p.c, p.o, false);
            _ignored.Clear();
            foreach (var c in _added)
                if (c != null) { if (c.gameObject.name == BodyName) Destroy(c.gameObject); else Destroy(c); }
            foreach (var c in _swapped) if (c != null) c.enabled = true;
            foreach (var m in _convexed) if (m != null) m.convex = false;
            _added.Clear();
            _swapped.Clear();
            _convexed.Clear();
            PlaceRest(Vector3.zero, Quaternion.identity);
            transform.localScale = _scale;
            if (_hidden) SetVisible(true);
        }

        /// <summary>
        /// Hides the renderers without disabling them and switches the built colliders along with
        /// them, so a hidden block is not solid.
        /// </summary>
        private void SetVisible(bool on)
        {
            _hidden = !on;
            foreach (var r in _renderers) if (r != null) r.forceRenderingOff = !on;
            foreach (var c in _colliders) if (c != null) c.enabled = on;
        }

        /// <summary>
        /// Compares squared distances from the block's captured bounds to the local character's
        /// centre.
        /// </summary>
        private bool LocalNear(float pad)
        {
            var ch = Character.localCharacter;
            return ch != null && _bounds.SqrDistance(ch.Center) < pad * pad;
        }
    }
}
