/*
 * Runs one placed NPC: it builds a visual model with a kinematic capsule, maps the rig's animation
 * clips to roles by their names, and then drives that model every frame. On the host, Update calls
 * Think, which picks a target, times attacks, runs the pet logic and finally moves the body
 * through Move or Fall. On other machines, Receive queues snapshots and Interpolate replays them
 * 0.12 s late. Both paths share the same animation step, which chooses a clip from St and from the
 * speed measured between frames. Zombie-wrapped NPCs skip both the brain and the interpolation and
 * only keep their flash and received state. Think sets _up and _inField before Flat, Face, Sees,
 * Fire or Move read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using AnimationState = UnityEngine.AnimationState;
using Random = UnityEngine.Random;

namespace LorviNex.Npc
{
    /// <summary>
    /// A placed NPC at runtime. Two flavors:
    ///  · real: own gameObject, no Character. Host runs the brain; clients get snapshots.
    ///  · zombie: wraps a MushroomZombie; its synced transform drives it.
    /// </summary>
    internal sealed class ForgeNpc : MonoBehaviour
    {
        internal int Id;
        internal int SpawnIndex = -1;
        internal Format.NpcTypeSpec Type;
        /// <summary>
        /// On clients, Receive compares incoming hp against this value to tell whether a hit
        /// landed.
        /// </summary>
        internal float Hp;
        internal float MaxHp;
        /// <summary>
        /// Byte-backed state that Receive takes as is; Animate reads it to choose a clip.
        /// </summary>
        internal enum State : byte { Idle, Walk, Chase, Attack, Hurt, Dead, Talk }
        internal State St;
        /// <summary>
        /// Counts attack starts. StartAttack and the pet attack branch increment it; Animate
        /// replays the attack clip whenever it differs from _playedSeq, so back-to-back attacks
        /// restart the clip even though St stays Attack.
        /// </summary>
        internal int AttackSeq;
        /// <summary>
        /// Receive sets this to Time.time when hp drops; the start value lies far in the past.
        /// </summary>
        internal float LastDamaged = -99f;

        /// <summary>
        /// Default size until BuildModel derives Height and Radius from the spec or the model
        /// bounds.
        /// </summary>
        internal float Height = 1.8f;
        internal float Radius = 0.4f;
        internal MushroomZombie Zombie;
        internal bool FromWave;
        /// <summary>
        /// Anchor for the leash, the walk home and wander goals. For pets, PetThink overwrites it
        /// every tick with the owner's feet, so a pet that loses its owner wanders near the last
        /// spot it followed.
        /// </summary>
        internal Vector3 Home;
        internal Character Target;

        internal Character Owner;
        internal Character TalkTo;
        internal ForgeNpc TargetNpc;
        /// <summary>
        /// Compared with the local photonView ViewID when this machine is not the host; the host
        /// compares Owner directly.
        /// </summary>
        internal int OwnerView;
        internal bool Enraged;
        internal int AddsDone;
        internal bool IsZombie => Zombie != null;
        /// <summary>
        /// The ternary binds looser than ||, so the condition is (no manager || not host):
        /// non-hosts match by view id, the host matches by reference.
        /// </summary>
        internal bool OwnedByMe => Character.localCharacter is { } me
            && (NpcManager.Instance == null || !NpcManager.Instance.IsHost
                ? me.photonView != null && OwnerView == me.photonView.ViewID
                : Owner == me);
        internal bool IsPet => Type != null && Type.Brain == "pet";
        internal bool IsBoss => Type != null && Type.Boss != null;
        /// <summary>
        /// Speed multiplier and divisor for cooldown and spread; it is at least 1 and only applies
        /// to enraged bosses. With Enrage 1.5, Speed becomes ×1.5 and Cooldown ÷1.5. With Enrage
        /// 0.5 it stays 1.
        /// </summary>
        internal float Rage => Enraged && Type?.Boss != null ? Math.Max(1f, Type.Boss.Enrage) : 1f;
        /// <summary>Center of mass, for targeting and firing.</summary>
        internal Vector3 Center => IsZombie && Zombie != null
            ? Zombie.GetComponent<Character>().Center
            : transform.position + Build.ForgeUp.At(transform.position) * Height * 0.5f;

        /// <summary>
        /// Yaw relative to field-local up. Comparing eulerAngles.y directly gives a fake turn between
        /// past/future snapshots on a field track and makes remote/zombie NPCs moonwalk.
        /// </summary>
        internal float LocalYaw =>
            (Quaternion.Inverse(Build.ForgeUp.RotAt(transform.position)) * transform.rotation).eulerAngles.y;

        // ---- model ---------------------------------------------------------

        private Transform _model;
        /// <summary>
        /// Legacy Animation player; it may be replaced by the one Bind returns when clips are
        /// borrowed.
        /// </summary>
        private Animation _anim;
        /// <summary>
        /// Role name → clip name, filled by ResolveRoles; a missing role means Role falls back or
        /// returns null.
        /// </summary>
        private readonly Dictionary<string, string> _roles = new();
        private CapsuleCollider _capsule;
        /// <summary>
        /// Seconds: longer attack clips are sped up to fit, and AttackLength is clamped to this.
        /// </summary>
        private const float MaxAttack = 1.2f;
        /// <summary>
        /// Last clip handed to CrossFade, so Play can skip re-issuing the same clip each frame.
        /// </summary>
        private string _playing;
        private int _playedSeq = -1;
        /// <summary>
        /// Current death tilt in degrees, used only when no death clip exists.
        /// </summary>
        private float _deathTilt;
        /// <summary>
        /// Time the hit tint ends; 0 means no tint is active.
        /// </summary>
        private float _flashUntil;
        private MaterialPropertyBlock _mpb;
        private Renderer[] _renderers;
        /// <summary>
        /// Previous frame position, from which Update measures speed on host and client alike.
        /// </summary>
        private Vector3 _lastPos;
        private float _nextLook;
        /// <summary>
        /// End time of the current Hurt or Attack phase.
        /// </summary>
        private float _stateUntil;
        private float _cooldownUntil;
        private float _nextWander;
        private float _nextPath;
        /// <summary>
        /// Speed along the gravity axis used by Fall and the movement body; 0 means standing on
        /// ground.
        /// </summary>
        private float _vy;
        private bool _hitDone;
        private bool _provoked;
        private Vector3 _wanderGoal;
        /// <summary>
        /// Index of the next nav-mesh corner in _path to steer toward.
        /// </summary>
        private int _pathAt;
        /// <summary>
        /// Set in Think and read by Flat to switch to the field distance rule.
        /// </summary>
        private bool _inField;
        /// <summary>
        /// Movement body created on the first Move; BesideOwner also writes into it.
        /// </summary>
        private Build.ForgeFollow.Body _body;
        /// <summary>
        /// Seconds the pet has made almost no progress toward its owner.
        /// </summary>
        private float _petStuck;
        /// <summary>
        /// Last 8 received (arrival time, position, yaw) snapshots, oldest first.
        /// </summary>
        private readonly List<(float T, Vector3 Pos, float Yaw)> _snaps = new();
        /// <summary>
        /// Breadcrumbs of the owner's feet that a pet follows when the nav mesh is not used.
        /// </summary>
        private readonly Build.ForgeFollow.Trail _trail = new();

        /// <summary>Role → words a clip name must contain / must not contain.</summary>
        private static readonly Dictionary<string, (string[] Have, string[] Not)> RoleWords = new()
        {
            ["idle"] = (new[] { "idle", "breath", "stand" }, new[] { "talk", "phone" }),
            ["walk"] = (new[] { "walk" }, new[] { "back", "left", "right", "strafe", "crouch", "talk", "carry", "phone" }),
            ["run"] = (new[] { "run", "sprint", "gallop", "chase", "jog" }, new[] { "back", "left", "right", "strafe", "crouch" }),
            ["attack"] = (new[] { "attack", "punch", "bite", "slash", "strike", "swing", "kick", "claw", "bark", "shoot" }, new[] { "block" }),
            ["hit"] = (new[] { "hit", "react", "hurt", "damage", "flinch" }, new[] { "attack" }),
            ["death"] = (new[] { "death", "die", "dead", "dying" }, Array.Empty<string>()),
            ["talk"] = (new[] { "talk", "speak", "gesture", "chat", "wave" }, new[] { "phone", "walk" }),
        };

        /// <summary>
        /// The same seven roles as the RoleWords keys, exposed as a fixed array.
        /// </summary>
        internal static readonly string[] RoleNames =
            { "idle", "walk", "run", "attack", "hit", "death", "talk" };

        /// <summary>
        /// Clones the model template under this NPC and strips its colliders, so only the root
        /// capsule collides. It can borrow clips from another model, sizes a capsule and adds a
        /// kinematic rigidbody, then resolves roles and starts idle. Problems are appended to
        /// warnings as text, and every path here returns true.
        /// </summary>
        internal bool BuildModel(Build.Models.ModelLibrary.Entry entry, List<string> warnings)
        {
            var body = Instantiate(entry.Template, transform, false);
            body.name = "body";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // Scale is floored at 0.01 so a zero or negative spec scale cannot collapse the model.
            body.transform.localScale = Vector3.one * Mathf.Max(0.01f, Type.Scale);
            // The model's own colliders are removed so the capsule added below is the only
            // collision shape.
            foreach (var col in body.GetComponentsInChildren<Collider>(true))
                Destroy(col);
            // Layer 0 on every child matches the root, which is also forced to layer 0 below.
            foreach (var t in body.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 0;
            body.SetActive(true);
            _model = body.transform;
            _anim = body.GetComponentInChildren<Animation>(true);
            // AnimFrom names another library model whose animation clips are retargeted onto this
            // rig by matching bone names.
            if (!string.IsNullOrEmpty(Type.AnimFrom))
            {
                var source = Build.Models.ModelAnimations.Find(Build.Models.ModelLibrary.Find(Type.AnimFrom)?.Template);
                if (source == null)
                {
                    warnings.Add(Type.Id + ": Animationsquelle " + Type.AnimFrom + " nicht geladen oder ohne Animationen.");
                }
                else
                {
                    // found and total are bone counts: how many of the source's animated bones
                    // exist in this model.
                    var borrowed = Build.Models.ModelAnimations.Borrow(body, source, out var found, out var total);
                    if (borrowed.Clips.Count == 0)
                    {
                        warnings.Add($"{Type.Id}: {Type.AnimFrom} passt nicht – keiner der {total} animierten Knochen heißt im Modell gleich.");
                    }
                    else
                    {
                        // The rig's own Animation components are removed so the bound one is the
                        // only player left.
                        foreach (var old in body.GetComponentsInChildren<Animation>(true))
                            Destroy(old);
                        _anim = Build.Models.ModelAnimations.Bind(borrowed, body.transform, warnings);
                        // Warns when fewer than half the bones matched; for example, 10 of 25
                        // gives 20 < 25.
                        if (found * 2 < total)
                            warnings.Add($"{Type.Id}: nur {found} von {total} Knochen aus {Type.AnimFrom} gefunden – Bewegungen wirken unvollständig.");
                    }
                }
            }

            // Spec values win when positive. For example, size (0.6, 1.7, 0.5) at scale 1 gives
            // Height 1.7 and Radius clamp(0.5·0.4 = 0.2, 0.2, 0.85) = 0.2.
            var size = entry.Size * Mathf.Max(0.01f, Type.Scale);
            Height = Type.Height > 0f ? Type.Height : Mathf.Max(0.3f, size.y);
            Radius = Type.Radius > 0f ? Type.Radius : Mathf.Clamp(Mathf.Min(size.x, size.z) * 0.4f, 0.2f, Height * 0.5f);
            gameObject.layer = 0;
            _capsule = gameObject.AddComponent<CapsuleCollider>();
            _capsule.radius = Radius;
            // Height is at least the diameter, so the capsule is never shorter than its caps.
            _capsule.height = Mathf.Max(Height, Radius * 2f);
            // Centred at half height, so the bottom of the capsule sits at the pivot, which is
            // treated as the feet.
            _capsule.center = new Vector3(0f, _capsule.height * 0.5f, 0f);
            // Kinematic and without gravity: Move, Fall and Knock write the transform directly.
            var rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            if (_anim != null)
            {
                // Nothing plays by itself; Animate chooses every clip.
                _anim.playAutomatically = false;
                _anim.cullingType = AnimationCullingType.BasedOnRenderers;
                ResolveRoles();
                Play(Role("idle"), 0f);
            }

            return true;
        }

        /// <summary>Clip a creature role maps to: the user's pick if it exists on this rig,
        /// a word match otherwise. Null when nothing plausible exists (→ no animation).</summary>
        internal static string RoleClip(string role, IList<string> names,
            Dictionary<string, string> anims, string defaultClip = null)
        {
            // Returns null for an empty clip list or a role with no word list.
            if (names == null || names.Count == 0 || !RoleWords.TryGetValue(role, out var w)) return null;
            // The user's pick is matched exactly ignoring case first, then as a substring; for
            // example, a pick of "Run" also finds "Armature|Run_Loop".
            if (anims != null && anims.TryGetValue(role, out var given) && !string.IsNullOrEmpty(given))
            {
                var picked = names.FirstOrDefault(n =>
                                 string.Equals(n, given, StringComparison.OrdinalIgnoreCase))
                             ?? names.FirstOrDefault(n => n.IndexOf(given, StringComparison.OrdinalIgnoreCase) >= 0);
                if (picked != null) return picked;
            }

            // Idle falls back to the rig's default clip before any word match is tried.
            if (role == "idle" && defaultClip != null) return defaultClip;

            // The shortest qualifying name wins. Between "Walk" and "Walk_Slow", "Walk" is chosen;
            // "Walk_Back" never qualifies because "back" is excluded.
            return names
                .Where(n => w.Have.Any(x => HasWord(n, x))
                            && !w.Not.Any(x => HasWord(n, x)))
                .OrderBy(n => n.Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Builds _roles from the clip names on _anim, then fixes the wrap mode and playback speed
        /// per role. Requires a non-null _anim.
        /// </summary>
        private void ResolveRoles()
        {
            var clips = _anim.Cast<AnimationState>().Select(s => s.name).ToList();
            var current = _anim.clip != null ? _anim.clip.name : null;
            foreach (var role in RoleWords.Keys)
            {
                // With no clip states at all, only idle is set, taken from the default clip.
                var c = clips.Count > 0 ? RoleClip(role, clips, Type.Anims, current)
                    : role == "idle" ? current
                    : null;
                if (c != null) _roles[role] = c;
            }

            // One-shot roles play once; death holds its last frame so the body stays down.
            foreach (var role in new[] { "attack", "hit", "death" })
                if (_roles.TryGetValue(role, out var c)
                    && _anim[c] != null)
                    _anim[c].wrapMode = role == "death" ? WrapMode.ClampForever : WrapMode.Once;
            // For example, a 2.4 s attack gets speed 2 and plays in 1.2 s.
            if (_roles.TryGetValue("attack", out var atk) && _anim[atk] != null && _anim[atk].length > MaxAttack)
                _anim[atk].speed = _anim[atk].length / MaxAttack;
            // Hit reactions are squeezed to 0.6 s the same way, so a 1.2 s clip plays at speed 2.
            if (_roles.TryGetValue("hit", out var hit) && _anim[hit] != null && _anim[hit].length > 0.6f)
                _anim[hit].speed = _anim[hit].length / 0.6f;
            // Looping roles; these are replayed by Animate only when the clip changes.
            foreach (var role in new[] { "idle", "walk", "run", "talk" })
                if (_roles.TryGetValue(role, out var c)
                    && _anim[c] != null)
                    _anim[c].wrapMode = WrapMode.Loop;
        }

        /// <summary>Word match skipping case: "Run" in "CharacterArmature|Run".</summary>
        internal static bool HasWord(string name, string word)
        {
            // Tries every start index where the word still fits in the name.
            for (var i = 0; i + word.Length <= name.Length; i++)
            {
                // A match may start at index 0, after a non-letter, or at a lower→upper camel
                // boundary. "Overrun" is rejected for "run", "BigRun" and "Armature|Run" match.
                // The end of the word is not checked, so "Runner" matches "run".
                if (i > 0 && char.IsLetter(name[i - 1]) && !(char.IsUpper(name[i]) && char.IsLower(name[i - 1])))
                    continue;
                if (string.Compare(name, i, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Fallbacks: run → walk; walk → run, then idle. Role("run") with neither present therefore
        /// ends at idle without recursing forever.
        /// </summary>
        internal string Role(string role)
        {
            if (_roles.TryGetValue(role, out var c)) return c;
            if (role == "run") return Role("walk");
            if (role == "walk") return _roles.TryGetValue("run", out var r) ? r : _roles.GetValueOrDefault("idle");
            return null;
        }

        /// <summary>
        /// Exposes the live map, not a copy.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> Roles => _roles;

        /// <summary>
        /// Play role clip if the role maps to one. Restart flag: replay from 0.
        /// Without a clip nothing plays.
        /// </summary>
        private void Play(string clip, float fade, bool restart = false)
        {
            if (_anim == null || clip == null) return;
            // Without restart, an already playing clip is left alone so the crossfade is not
            // reissued every frame.
            if (!restart && _playing == clip) return;
            // Rewind before the crossfade so a restarted one-shot begins at time 0.
            if (restart) _anim.Rewind(clip);
            _anim.CrossFade(clip, fade, PlayMode.StopAll);
            _playing = clip;
        }

        /// <summary>
        /// Chooses the clip from St and the measured speed; Play skips the call when the clip is
        /// unchanged.
        /// </summary>
        private void Animate(float speed)
        {
            // Without an Animation player, only the death tilt gives any visible feedback.
            if (_anim == null)
            {
                if (St == State.Dead) TiltDead();
                return;
            }

            switch (St)
            {
                case State.Dead:
                    if (Role("death") is { } dc) Play(dc, 0.15f);
                    else TiltDead();
                    break;
                // Covers Idle, Walk and Chase even though it is written first.
                default:
                    // Lets a running attack clip finish after St has already left Attack.
                    if (_playing != null && _playing == Role("attack") && _anim.IsPlaying(_playing)) break;
                    // With WalkSpeed 2, run shows above 2.8 m/s and walk above 0.15 m/s.
                    Play(speed > Type.WalkSpeed * 1.4f ? Role("run")
                        : speed > 0.15f ? Role("walk")
                        : Role("idle"), 0.25f);
                    break;
                case State.Attack:
                    // Replays once per new AttackSeq, so every attack restarts the clip from the
                    // start.
                    if (Role("attack") is { } ac && _playedSeq != AttackSeq)
                    {
                        Play(ac, 0.1f, true);
                        _playedSeq = AttackSeq;
                    }
                    else if (Role("attack") == null) Play(Role("idle"), 0.2f);
                    break;
                case State.Talk:
                    Play(Role("talk") ?? Role("idle"), 0.3f);
                    break;
                case State.Hurt:
                    var hc = Role("hit");
                    // Restarts the hit clip only when switching to it; further hits while it plays
                    // let it continue.
                    Play(hc ?? Role("idle"), 0.08f, hc != null && _playing != hc);
                    break;
            }
        }

        /// <summary>
        /// Tips the model over on its local z axis, at 180°/s up to 85°, which takes about 0.47 s.
        /// </summary>
        private void TiltDead()
        {
            if (_model == null) return;
            _deathTilt = Mathf.MoveTowards(_deathTilt, 85f, 180f * Time.deltaTime);
            _model.localRotation = Quaternion.Euler(0f, 0f, _deathTilt);
        }

        /// <summary>
        /// Tints the renderers red for 0.14 s through a shared property block. The renderer list is
        /// cached on the first flash, from the zombie, the model or this object.
        /// </summary>
        internal void Flash()
        {
            _flashUntil = Time.time + 0.14f;
            _renderers ??= (IsZombie ? Zombie.gameObject
                    : _model != null ? _model.gameObject
                    : gameObject).GetComponentsInChildren<Renderer>(true);
            _mpb ??= new MaterialPropertyBlock();
            _mpb.SetColor("_BaseColor", new Color(1f, 0.35f, 0.3f, 1f));
            foreach (var r in _renderers)
                if (r != null) r.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Clears the property blocks once the tint time has passed, then marks the tint as
        /// inactive with 0.
        /// </summary>
        private void UpdateFlash()
        {
            if (_flashUntil <= 0f || Time.time < _flashUntil) return;
            _flashUntil = 0f;
            foreach (var r in _renderers ?? Array.Empty<Renderer>())
                if (r != null) r.SetPropertyBlock(null);
        }

        internal void Receive(Vector3 pos, float yaw, State st, float hp, int attackSeq)
        {
            // Only drops larger than 0.01 count as hits, so sync rounding does not flash.
            if (hp < Hp - 0.01f)
            {
                Flash();
                LastDamaged = Time.time;
            }

            Hp = hp;
            St = st;
            AttackSeq = attackSeq;
            // Zombies only take state; their position comes from the zombie's own synced
            // transform.
            if (IsZombie) return; // the synced transform drives it
            _snaps.Add((Time.time, pos, yaw));
            // Only the last 8 snapshots are kept, which is enough for the 0.12 s look-back.
            if (_snaps.Count > 8) _snaps.RemoveAt(0);
        }

        /// <summary>
        /// Renders 0.12 s in the past between the two snapshots around that time. With snapshots at
        /// 1.05 and 1.10 and Time.time 1.195, t = 1.075, i stops at 2, k = 0.5, and the midpoint is
        /// used.
        /// </summary>
        private void Interpolate()
        {
            if (_snaps.Count == 0) return;
            var t = Time.time - 0.12f;
            var i = _snaps.Count - 1;
            while (i > 0 && _snaps[i - 1].T > t) i--;
            Vector3 pos;
            float yaw;
            // If every snapshot is newer than t, or the newest is already older, it holds the
            // newest snapshot.
            if (i == 0 || _snaps[i].T <= t)
            {
                pos = _snaps[^1].Pos;
                yaw = _snaps[^1].Yaw;
            }
            else
            {
                var a = _snaps[i - 1];
                var b = _snaps[i];
                var k = Mathf.InverseLerp(a.T, b.T, t);
                pos = Vector3.Lerp(a.Pos, b.Pos, k);
                yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, k);
            }

            // The rotation is rebuilt from the local up frame plus yaw, which mirrors how LocalYaw
            // is read.
            transform.SetPositionAndRotation(pos, Build.ForgeUp.RotAt(pos) * Quaternion.Euler(0f, yaw, 0f));
        }

        private float _speed;
        /// <summary>
        /// Runs every frame: flash upkeep, then the brain on the host or interpolation elsewhere,
        /// then upright correction, speed estimate and animation.
        /// </summary>
        private void Update()
        {
            if (Type == null) return;
            UpdateFlash();
            if (IsZombie) return;
            var brainHost = NpcManager.Instance != null && NpcManager.Instance.IsHost;
            if (brainHost) Think(Time.deltaTime);
            else Interpolate();

            // A floored dt keeps the speed division finite on a zero-length frame.
            var dt = Mathf.Max(0.0001f, Time.deltaTime);
            var pos = transform.position;
            var up = Build.ForgeUp.At(pos);
            // Upright is a physical constraint, not an animation opinion; steering only owns yaw.
            if (brainHost) KeepUpright(up);
            var step = Vector3.ProjectOnPlane(pos - _lastPos, up);
            // Exponential smoothing: at 60 fps the factor is about 0.17, so single-frame jumps do
            // not flip walk and run.
            _speed = Mathf.Lerp(_speed, step.magnitude / dt, Mathf.Clamp01(dt * 10f));
            _lastPos = pos;
            Animate(_speed);
            // Disabled once only; a dead NPC never re-enables its capsule here.
            if (St == State.Dead && _capsule != null && _capsule.enabled)
                _capsule.enabled = false; // corpse stays put, player bumps stop
        }

        /// <summary>Host only — set in Move.</summary>
        internal bool LastBlocked;
        /// <summary>
        /// Incremented whenever Advance reports a jump during Move.
        /// </summary>
        internal int JumpSeq;

        /// <summary>Hostile by faction, or provoked unless friendly. Pets never are.</summary>
        internal bool Hostile => !IsPet && (Type.Faction == "hostile" || (_provoked && Type.Faction != "friendly"));

        /// <summary>NPC turns on whoever provoked it. Host's call.</summary>
        internal void Provoke(Character by)
        {
            if (IsPet) return;
            _provoked = true;
            // Clearing TalkTo ends the talk hold in Think so the NPC can fight at once.
            TalkTo = null;
            if (Valid(by)) Target = by;
        }

        /// <summary>Host-side: called by the manager when damage lands.</summary>
        internal void OnDamaged(Character attacker)
        {
            // Neutral NPCs turn provoked. Hostile ones only retarget, and friendly ones keep no
            // target.
            if (Type.Faction == "neutral") _provoked = true;
            if (attacker != null && Type.Faction != "friendly" && Valid(attacker)) Target = attacker;
            // Hurt pauses the brain for 0.35 s; an attack in progress is not interrupted.
            if (St != State.Attack && St != State.Dead && !IsZombie)
            {
                St = State.Hurt;
                _stateUntil = Time.time + 0.35f;
            }
        }

        /// <summary>
        /// Rotates by the smallest turn that lines transform.up with the local up; the 0.9999 dot
        /// threshold skips turns under about 0.8°.
        /// </summary>
        private void KeepUpright(Vector3 up)
        {
            var rootUp = transform.up;
            if (Vector3.Dot(rootUp, up) < 0.9999f)
                transform.rotation = Quaternion.FromToRotation(rootUp, up) * transform.rotation;
        }

        /// <summary>
        /// Host brain, in priority order: dead, hurt, talk, pet, targeting, attack in progress,
        /// then chase or attack, then home or wander. Most branches end in Move or Fall, so gravity
        /// is applied every tick. _up and _inField are refreshed first because Flat, Face, Sees and
        /// Move read them.
        /// </summary>
        private void Think(float dt)
        {
            _up = Build.ForgeUp.At(transform.position);
            _inField = Build.ForgeUp.InField(transform.position);
            if (St == State.Dead)
            {
                Fall(dt, transform.position);
                return;
            }
            var now = Time.time;
            var pos = transform.position;
            if (St == State.Hurt && now < _stateUntil)
            {
                Fall(dt, pos);
                return;
            }

            // Talking: stand still facing the player, nothing else matters.
            if (TalkTo != null)
            {
                // A talk partner who becomes invalid or moves beyond 7 m ends the conversation.
                if (!Valid(TalkTo) || Vector3.Distance(TalkTo.Center, pos) > 7f) TalkTo = null;
                else if (St != State.Attack)
                {
                    St = State.Talk;
                    Face(TalkTo.Center - pos, dt, 360f);
                    Fall(dt, pos);
                    return;
                }
            }

            // Leaving the talk branch drops the Talk state so the logic below starts from Idle.
            if (St == State.Talk) St = State.Idle;

            // A pet in mid-attack skips PetThink so the attack resolution below can land its hit.
            if (IsPet && St != State.Attack)
            {
                PetThink(dt, now, pos);
                return;
            }

            // Targeting: only fight what it was made to fight, or what hit it.
            if (Hostile && Type.Brain != "idle" || _provoked)
            {
                // Targets are dropped beyond 2.5× aggro; with Aggro 10 that is 25 m.
                if (Target != null && (!Valid(Target) || Vector3.Distance(Target.Center, pos) > Type.Aggro * 2.5f))
                    Target = null;
                // Rescans every 0.4 s instead of every frame.
                if (now >= _nextLook)
                {
                    _nextLook = now + 0.4f;
                    if (Target == null) Target = Look(pos);
                }

                // Beyond the leash distance from Home, it forgets both the target and the
                // provocation and walks back.
                if (Target != null && Type.Leash > 0f && Vector3.Distance(Home, pos) > Type.Leash)
                {
                    Target = null; // give up and walk home
                    _provoked = false;
                }
            }
            else Target = null;

            if (St == State.Attack)
            {
                if (TargetNpc != null) Face(TargetNpc.transform.position - pos, dt, 720f);
                else if (Target != null) Face(Target.Center - pos, dt, 720f);
                // Progress through the attack from 0 to 1. With a 0.8 s attack and 0.2 s left,
                // norm is 0.75, and the hit lands the first tick it reaches HitTime.
                var len = AttackLength();
                var norm = 1f - (_stateUntil - now) / len;
                if (!_hitDone && norm >= Type.HitTime)
                {
                    _hitDone = true;
                    if (TargetNpc != null)
                    {
                        // The melee hit on an NPC allows both radii plus 0.6 m of slack, since the
                        // target may have moved during the wind-up.
                        if (TargetNpc.St != State.Dead && Flat(TargetNpc.transform.position - pos) <= Type.AttackRange + Radius + TargetNpc.Radius + 0.6f)
                            NpcManager.Instance.ApplyDamage(TargetNpc, Type.Damage,
                                TargetNpc.transform.position - pos, Type.Knockback, null);
                    }
                    else if (Type.Brain == "ranged" && Target != null) Fire(Target);
                    else if (Target != null && Vector3.Distance(Target.Center, pos + _up * Height * 0.5f) <= Type.AttackRange + Radius + 0.6f
                             && Sees(pos, Target))
                        NpcManager.Instance.DamagePlayer(this, Target);
                }

                if (now >= _stateUntil) St = State.Idle;
                Fall(dt, pos);
                return;
            }

            if (Target != null)
            {
                var tp = Target.Center;
                var flat = Vector3.ProjectOnPlane(tp - pos, _up);
                if (Type.Brain == "ranged")
                {
                    RangedThink(tp, flat, pos, now, dt);
                    return;
                }

                // With AttackRange 2 and Radius 0.4: attack at ≤ 2.4 m once the cooldown is over;
                // chase beyond 2.0 m; otherwise stand facing. On cooldown between 2.0 and 2.4 m,
                // it keeps closing in.
                var dist = Flat(tp - pos);
                if (dist <= Type.AttackRange + Radius && now >= _cooldownUntil)
                {
                    StartAttack(now);
                    Face(flat, dt, 9999f);
                }
                else if (dist > Type.AttackRange * 0.8f + Radius)
                {
                    St = State.Chase;
                    Move(tp, Type.Speed * Rage, dt);
                }
                else
                {
                    St = State.Idle;
                    Face(flat, dt, 540f);
                    Fall(dt, pos);
                }
            }
            else
            {
                // Walks back when more than 3 m from Home, except a wanderer without a leash,
                // which roams freely.
                if (Flat(Home - pos) > 3f && (Type.Leash > 0f || Type.Brain != "wander"))
                {
                    St = State.Walk;
                    Move(Home, Type.WalkSpeed, dt);
                }
                else if (Type.Brain == "wander")
                {
                    if (now >= _nextWander)
                    {
                        // A new goal every 4–9 s, up to 7 m from Home, laid into the local ground
                        // plane.
                        _nextWander = now + Random.Range(4f, 9f);
                        var off = Random.insideUnitCircle * 7f;
                        _wanderGoal = Home + Build.ForgeUp.RotAt(Home) * new Vector3(off.x, 0f, off.y);
                    }

                    if (Flat(_wanderGoal - pos) > 0.6f)
                    {
                        St = State.Walk;
                        Move(_wanderGoal, Type.WalkSpeed, dt);
                    }
                    else { St = State.Idle; Fall(dt, pos); }
                }
                else { St = State.Idle; Fall(dt, pos); }
            }
        }

        /// <summary>
        /// Starts a swing: the hit timing resets and the cooldown is at least the attack length.
        /// Cooldown 2 with Rage 1.5 gives 1.33 s; a 0.8 s attack then ends well before the next one
        /// can start.
        /// </summary>
        private void StartAttack(float now)
        {
            St = State.Attack;
            AttackSeq++;
            _hitDone = false;
            _stateUntil = now + AttackLength();
            _cooldownUntil = now + Mathf.Max(AttackLength(), Type.Cooldown / Rage);
        }

        /// <summary>Shooter: strafe/keep distance, fire with the spec's accuracy and spread.</summary>
        private void RangedThink(Vector3 tp, Vector3 flat, Vector3 pos, float now, float dt)
        {
            // Missing ranged settings fall back to a default spec.
            var r = Type.Ranged ?? new Format.NpcRangedSpec();
            var dist = Flat(tp - pos);
            var sees = Sees(pos, Target);
            // With Range 20 and KeepAway 6: it fires at ≤ 20 m with sight; it chases beyond 18 m
            // or without sight; it backs off under 6 m; otherwise it stands.
            if (dist <= r.Range && sees && now >= _cooldownUntil)
            {
                StartAttack(now);
                Face(flat, dt, 9999f);
            }
            else if (dist > r.Range * 0.9f || !sees)
            {
                St = State.Chase;
                Move(tp, Type.Speed * Rage, dt);
            }
            else if (dist < r.KeepAway)
            {
                // flat points at the target, so subtracting it picks a point 4 m away from it.
                var away = pos - flat.normalized * 4f;
                St = State.Walk;
                Move(away, Mathf.Max(Type.WalkSpeed, 2f) * Rage, dt);
            }
            else
            {
                St = State.Idle;
                Face(flat, dt, 540f);
                Fall(dt, pos);
            }
        }

        private void Fire(Character t)
        {
            var r = Type.Ranged ?? new Format.NpcRangedSpec();
            // The shot starts at 75% of the height, just in front of the body so it does not start
            // inside the capsule.
            var origin = transform.position + _up * Height * 0.75f + transform.forward * (Radius + 0.35f);
            var target = t.Center;
            var speed = Mathf.Max(5f, r.Speed);
            // Lead the target by its planar velocity over the flight time.
            var tt = Vector3.Distance(origin, target) / speed;
            var rig = t.GetBodypartRig(BodypartType.Hip);
            if (rig != null)
                target += Vector3.ProjectOnPlane(rig.linearVelocity, _up) * tt * 0.8f;
            // Arcing shots aim high to compensate for drop over the flight.
            target -= Build.ForgeUp.AccelAt(origin) * (0.5f * Mathf.Clamp01(r.Gravity) * tt * tt);
            var dir = (target - origin).normalized;
            // Spread is in degrees and is narrowed by Rage; the two random turns are yaw around up
            // and pitch around the side axis.
            var spread = Mathf.Max(0f, r.Spread) / Rage;
            dir = Quaternion.AngleAxis(Random.Range(-spread, spread), _up)
                  * Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.Cross(dir, _up).normalized) * dir;
            NpcManager.Instance.Shoot(this, origin, dir * speed);
        }

        // ---- pet -----------------------------------------------------------

        /// <summary>
        /// Pet brain, host only. Owner gone (dead) → wander near home.
        /// Otherwise hostiles near the owner get attacked and the owner gets followed;
        /// when stuck or far behind, the pet moves beside the owner.
        /// </summary>
        private void PetThink(float dt, float now, Vector3 pos)
        {
            // Pets never target players.
            Target = null;
            if (Owner != null)
            {
                if (Owner.data == null || Owner.data.dead)
                    Owner = null;
            }

            if (Owner == null)
            {
                // Without an owner, the pet drops any NPC target and roams within 2.5 m of Home.
                TargetNpc = null;
                if (Flat(Home - pos) > 3f)
                {
                    St = State.Walk;
                    Move(Home, Type.WalkSpeed, dt);
                    return;
                }

                if (now >= _nextWander)
                {
                    _nextWander = now + Random.Range(4f, 9f);
                    var off = Random.insideUnitCircle * 2.5f;
                    _wanderGoal = Home + Build.ForgeUp.RotAt(Home) * new Vector3(off.x, 0f, off.y);
                }

                if (Flat(_wanderGoal - pos) > 0.5f)
                {
                    St = State.Walk;
                    Move(_wanderGoal, Type.WalkSpeed, dt);
                }
                else
                {
                    St = State.Idle;
                    Fall(dt, pos);
                }

                return;
            }

            var owner = Owner.Center;
            var ownerUp = Build.ForgeUp.At(owner);
            // Line up with the host's own reading of your feet instead of guessing from the
            // capsule; a trail aimed at a half-metre-off point never shrinks to zero.
            var ownerFeet = FeetOf(Owner, ownerUp);
            // Home follows the owner, so the fallback wander above starts where the owner was last
            // seen.
            Home = ownerFeet;
            if (Type.PetFights)
            {
                // Drop the NPC target once it is dead, a pet, no longer hostile, or over 16 m from
                // the owner. The 12 m pick radius below makes the target stick a little past it.
                if (TargetNpc != null && (TargetNpc.St == State.Dead || TargetNpc.IsPet
                                                                     || !TargetNpc.Hostile
                                                                     || Flat(TargetNpc.transform.position - owner) > 16f))
                    TargetNpc = null;
                if (TargetNpc == null && now >= _nextLook)
                {
                    _nextLook = now + 0.4f;
                    // Chooses the hostile NPC nearest the pet among those within 12 m of the
                    // owner.
                    TargetNpc = NpcManager.Instance.All
                        .Where(n => n != this && n.St != State.Dead && !n.IsPet && n.Hostile
                                    && Flat(n.transform.position - owner) < 12f)
                        .OrderBy(n => Flat(n.transform.position - pos))
                        .FirstOrDefault();
                }
            }

            if (TargetNpc != null)
            {
                var tp = TargetNpc.transform.position;
                var dist = Flat(tp - pos);
                // Same timing as StartAttack, but without Rage; the hit itself lands in Think's
                // attack branch.
                if (dist <= Type.AttackRange + Radius + TargetNpc.Radius && now >= _cooldownUntil)
                {
                    St = State.Attack;
                    AttackSeq++;
                    _hitDone = false;
                    _stateUntil = now + AttackLength();
                    _cooldownUntil = now + Mathf.Max(AttackLength(), Type.Cooldown);
                    Face(tp - pos, dt, 9999f);
                }
                else if (dist > Type.AttackRange * 0.8f + Radius + TargetNpc.Radius)
                {
                    St = State.Chase;
                    Move(tp, Type.Speed, dt);
                }
                else
                {
                    St = State.Idle;
                    Face(tp - pos, dt, 540f);
                    Fall(dt, pos);
                }

                return;
            }

            var d = Flat(owner - pos);
            // Beyond 40 m the pet is placed beside the owner at once instead of walking.
            if (d > 40f)
            {
                // Owner far away (zip line, teleport). Beside them at once.
                BesideOwner(ownerFeet, ownerUp, pos);
            }
            else if (d > Type.Follow + 0.6f)
            {
                // Beyond 6 m it chases at full Speed; closer, it walks at no less than 2.2 m/s.
                St = d > 6f ? State.Chase : State.Walk;
                var before = d;
                // The owner's feet are recorded each tick, with the flag false while the owner is
                // climbing.
                _trail.Record(ownerFeet, Owner.data != null && !Owner.data.isClimbing);
                // The trail is used only where the nav mesh is not; Move does its own pathing
                // otherwise.
                var nav = UseNav(pos, owner) ? null : _trail.Next(transform.position);
                Move(nav ?? owner, d > 6f ? Type.Speed : Mathf.Max(Type.WalkSpeed, 2.2f), dt);
                var after = Flat(owner - transform.position);
                // Stuck time grows when Advance reports blocked or the gap closed by less than 2
                // cm this tick, and resets on real progress.
                _petStuck = LastBlocked || before - after < 0.02f ? _petStuck + dt : 0f;
                // Owner climbed up high and the pet can't get there: stand where the feet are.
                var above = Vector3.Dot(ownerFeet - transform.position, (ownerUp + _up).normalized);
                var climbed = Owner.data != null && !Owner.data.isClimbing && Owner.data.isGrounded && above > 2f;
                // Snap beside the owner after 1.5 s stuck if the owner has climbed or is over 8 m
                // away, or after only 0.6 s if the owner has climbed.
                if ((_petStuck > 1.5f && (climbed || d > 8f)) || (climbed && _petStuck > 0.6f))
                    BesideOwner(ownerFeet, ownerUp, transform.position);
            }
            else
            {
                // Within follow distance the stuck timer resets, so an earlier stall cannot
                // trigger a later snap.
                _petStuck = 0f;
                St = State.Idle;
                Face(owner - pos, dt, 240f);
                Fall(dt, pos);
            }
        }

        /// <summary>Owner's feet, locally down — where the pet should end up.</summary>
        private static Vector3 FeetOf(Character c, Vector3 up)
        {
            var center = c.Center;
            var g = Build.ForgeUp.GravityAt(center);
            return Physics.Raycast(center, -g, out var hit, 3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : center - up;
        }

        /// <summary>
        /// Puts the pet 1.5 m behind where the owner looks, or on the pet's own side when the look
        /// direction is flat, then drops it onto terrain. It resets the vertical speed, the stuck
        /// timer, the body and the trail so nothing carries over from the old spot.
        /// </summary>
        private void BesideOwner(Vector3 ownerFeet, Vector3 ownerUp, Vector3 pos)
        {
            var back = Vector3.ProjectOnPlane(Owner.data != null ? Owner.data.lookDirection : Vector3.zero, ownerUp);
            if (back.sqrMagnitude < 1e-4f) back = -Vector3.ProjectOnPlane(pos - ownerFeet, ownerUp);
            var tp = ownerFeet - (back.sqrMagnitude > 1e-4f ? back.normalized : Vector3.zero) * 1.5f;
            // Probes from 2 m above over 6 m down; with no ground hit it lands on the owner's
            // feet.
            tp = Physics.Raycast(tp + ownerUp * 2f, -ownerUp, out var hit, 6f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : ownerFeet;
            transform.position = tp;
            _vy = 0f;
            _petStuck = 0f;
            // Body.Pos is what Move() writes back — left stale, the pet pops to wherever the
            // ground ray used to be and then falls from this spot instead of the new one.
            if (_body != null) { _body.Pos = tp; _body.Vy = 0f; _body.Grounded = true; }
            _trail.Clear();
        }

        /// <summary>
        /// The attack clip's played length, clip length over speed, clamped to 0.35–1.2 s; 0.8 s
        /// without a clip. For example, a 2.4 s clip at speed 2 gives 1.2 s.
        /// </summary>
        private float AttackLength()
        {
            var a = Role("attack");
            return Mathf.Clamp(
                a != null && _anim != null && _anim[a] != null
                    ? _anim[a].length / Mathf.Max(0.01f, _anim[a].speed) : 0.8f
                , 0.35f, MaxAttack);
        }

        /// <summary>
        /// Only living, conscious human players count; bots and zombies are excluded.
        /// </summary>
        internal static bool Valid(Character c) =>
            c != null && c.data != null && !c.data.dead && !c.data.fullyPassedOut && !c.isBot && !c.isZombie;

        /// <summary>Nearest valid player within aggro that we actually line-of-sight.</summary>
        private Character Look(Vector3 pos)
        {
            Character best = null;
            float bestD = Type.Aggro;
            foreach (var c in Character.AllCharacters)
            {
                if (!Valid(c)) continue;
                var d = Vector3.Distance(c.Center, pos);
                if (d > bestD || !Sees(pos, c)) continue;
                best = c;
                bestD = d;
            }

            return best;
        }

        /// <summary>
        /// Sight line from 85% of the height to the target's centre, blocked only by the terrain
        /// mask.
        /// </summary>
        private bool Sees(Vector3 pos, Character c) =>
            !Physics.Linecast(pos + _up * Height * 0.85f, c.Center, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Turns at most degPerSec·dt per call within the local plane; 9999 effectively snaps. A
        /// near-zero direction is ignored.
        /// </summary>
        private void Face(Vector3 dir, float dt, float degPerSec)
        {
            dir = Vector3.ProjectOnPlane(dir, _up);
            if (dir.sqrMagnitude < 0.0001f) return;
            var want = Quaternion.LookRotation(dir.normalized, _up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, degPerSec * dt);
        }

        // ---- navigation + movement resolution (host only) -------------------

        private readonly List<Vector3> _path = new();
        /// <summary>
        /// Local up, refreshed at the start of each Think.
        /// </summary>
        private Vector3 _up = Vector3.up;

        /// <summary>
        /// Steers toward goal, or the next nav corner, adds separation pushes and refuses steps
        /// into players, then advances the shared movement body and copies its result back.
        /// </summary>
        private void Move(Vector3 goal, float speed, float dt)
        {
            var pos = transform.position;
            var up = _up;
            var aim = goal;
            if (UseNav(pos, goal))
            {
                // Replans every 0.5 s, or when the path is used up; a failed plan leaves _path
                // empty and the NPC heads straight at goal.
                if (Time.time >= _nextPath || _pathAt >= _path.Count)
                {
                    _nextPath = Time.time + 0.5f;
                    _path.Clear();
                    _pathAt = 0;
                    if (NavMesh.SamplePosition(pos, out var from, 3f, NavMesh.AllAreas)
                        && NavMesh.SamplePosition(goal, out var to, 4f, NavMesh.AllAreas))
                    {
                        var calc = new NavMeshPath();
                        if (NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, calc)
                            && calc.status != NavMeshPathStatus.PathInvalid)
                        {
                            _path.AddRange(calc.corners);
                            // Corner 0 is the start position, so steering begins at corner 1.
                            _pathAt = _path.Count > 1 ? 1 : 0;
                        }
                    }
                }

                while (_pathAt < _path.Count && Flat(_path[_pathAt] - pos) < 0.4f) _pathAt++;
                if (_pathAt < _path.Count) aim = _path[_pathAt];
            }

            var dir = Vector3.ProjectOnPlane(aim - pos, up);
            if (dir.sqrMagnitude < 0.0001f)
            {
                Fall(dt, pos);
                return;
            }

            dir.Normalize();
            // Mill around instead of stacking into one moving clump.
            foreach (var other in NpcManager.Instance.AllRaw)
            {
                if (other == null || other == this || other.IsZombie || other.St == State.Dead) continue;
                var away = Vector3.ProjectOnPlane(pos - other.transform.position, up);
                var need = Radius + other.Radius + 0.1f;
                if (away.sqrMagnitude >= need * need || away.sqrMagnitude <= 1e-6f) continue;
                // Push from NPCs that overlap: two NPCs with radius 0.4 that are 0.45 m apart need
                // 0.9 m and get (1 − 0.5)·1.5 = 0.75 added away.
                dir += away.normalized * (1f - away.magnitude / need) * 1.5f;
            }

            foreach (var p in Character.AllCharacters)
            {
                if (p == null || p.data == null || p.data.dead) continue;
                var away = Vector3.ProjectOnPlane(pos - p.Center, up);
                // Players push harder (weight 2) within Radius + 0.55 m of their centre.
                var need = Radius + 0.55f;
                if (away.sqrMagnitude >= need * need || away.sqrMagnitude <= 1e-6f) continue;
                dir += away.normalized * (1f - away.magnitude / need) * 2f;
            }

            dir = Vector3.ProjectOnPlane(dir, up);
            dir.Normalize();
            Face(dir, dt, 540f);
            // Stepping into a player cancels the step; stepping away is always allowed.
            var target = pos + dir * speed * dt;
            foreach (var p in Character.AllCharacters)
            {
                if (p == null || p.data == null || p.data.dead) continue;
                var step = Vector3.ProjectOnPlane(target - p.Center, up);
                var now = Vector3.ProjectOnPlane(pos - p.Center, up);
                // A step that would end within Radius + 0.35 m of a player and closer than now is
                // cancelled; steps that move away always pass.
                if (step.magnitude < Radius + 0.35f && step.magnitude < now.magnitude)
                {
                    Fall(dt, pos);
                    return;
                }
            }
            // The body is created once, but its position and vertical speed are reloaded each
            // call, because Fall, Knock and BesideOwner move the transform outside it.
            _body ??= new Build.ForgeFollow.Body { Pos = pos, Vy = _vy, Grounded = _vy == 0f };
            _body.Pos = pos;
            _body.Vy = _vy;
            Build.ForgeFollow.Advance(_body, dir, speed, dt, true, Radius);
            LastBlocked = _body.Blocked;
            if (_body.Jumped) JumpSeq++;
            _vy = _body.Vy;
            transform.position = _body.Pos;
        }

        /// <summary>Planar distance; inside a field the full distance (less 2 m) counts too.</summary>
        private float Flat(Vector3 v)
        {
            // Outside a field, only the planar part counts. In a field, 1 m planar with 5 m total
            // gives max(1, 3) = 3.
            var d = Vector3.ProjectOnPlane(v, _up).magnitude;
            return _inField ? Mathf.Max(d, v.magnitude - 2f) : d;
        }

        /// <summary>Field terrain has no nav mesh; nav is used only when start and goal are outside fields.</summary>
        private static bool UseNav(Vector3 pos, Vector3 goal) =>
            NpcManager.Instance.NavReady && !Build.ForgeUp.InField(pos) && !Build.ForgeUp.InField(goal);

        /// <summary>Fall along local gravity onto the terrain.</summary>
        private void Fall(float dt, Vector3 pos)
        {
            var down = Build.ForgeUp.GravityAt(pos);
            if (_vy > 0f)
            {
                _vy = Mathf.Max(_vy - 20f * dt, -40f);
                transform.position = pos + down * _vy * dt;
                return;
            }

            // Probes from 0.5 along down back along -down, reaching this frame's fall distance
            // plus margin: _vy -20 at dt 0.02 gives 0.5 + 0.4 + 0.05 = 0.95.
            if (Physics.Raycast(pos + down * 0.5f, -down, out var hit,
                    0.5f + Mathf.Max(0.1f, -_vy * dt) + 0.05f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
            {
                _vy = 0f;
                // Moves only along the gravity axis onto the hit point, leaving the planar
                // position unchanged.
                var over = Vector3.Dot(hit.point - pos, down);
                if (Mathf.Abs(over) > 0.001f) transform.position = pos + down * over;
                return;
            }

            _vy = Mathf.Max(_vy - 20f * dt, -40f);
            transform.position = pos + down * _vy * dt;
            // Off the world: real NPCs may die, never disappear.
            if (transform.position.y < -500f && !Build.ForgeUp.InField(transform.position))
                NpcManager.Instance.Kill(this, null);
        }

        /// <summary>Skipped when it would push the NPC through geometry.</summary>
        internal void Knock(Vector3 dir, float knockback)
        {
            // Zombies, corpses and zero knockback are ignored.
            if (IsZombie || St == State.Dead || knockback <= 0f) return;
            var up = Build.ForgeUp.At(transform.position);
            dir = Vector3.ProjectOnPlane(dir, up);
            if (dir.sqrMagnitude < 0.0001f) return;
            var from = transform.position;
            // Distance is knockback·0.04 capped at 1.5 m: 20 gives 0.8 m, and 37.5 or more gives
            // the full 1.5 m.
            var to = from + dir.normalized * Mathf.Min(1.5f, knockback * 0.04f);
            // The terrain check runs 0.5 m above the ground; a blocked path leaves the NPC where
            // it is.
            if (!Physics.Linecast(from + up * 0.5f, to + up * 0.5f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                transform.position = to;
        }
    }
}
