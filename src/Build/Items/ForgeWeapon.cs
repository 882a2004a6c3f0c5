/*
 * Runs a held weapon that attacks in one of three modes chosen by Mode: melee swing, ranged shot
 * or throw. Subscribe hooks OnMelee, OnShoot and OnDraw to the item's primary-input delegates. The
 * holder's client times and aims each attack, then broadcasts RPCs that play the motion, spawn
 * projectiles and play sounds on every client. Hits travel through SendHit to ApplyHit on all
 * clients, but damage, statuses and pushes happen only where the target's view is owned locally.
 * Magazine and reserve counts live in the item's data entries and change only through
 * RPC_ForgeAmmo. Swing, recoil and reload animations share one coroutine slot and offset a cached
 * base pose.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build.Items
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Forge-Waffe: Nahkampf, Fernkampf (Projektile, Magazin, Nachladen) und Wurf
    /// mit optionaler Explosion. Angriffe löst immer der Besitzer aus; Bewegung,
    /// Schüsse, Treffer und Explosionen gehen per RPC an alle, die
    /// Schadensabwicklung erfolgt nur beim Besitzer des Ziels.
    /// </summary>
    public sealed class ForgeWeapon : ItemActionBase
    {
        /// <summary>
        /// Range sizes the melee search volume and Cooldown sets _nextUse after each melee swing or
        /// shot. In ApplyHit, Damage is multiplied by the hit multiplier and then capped at 1.
        /// </summary>
        public float Damage, Knockback, FallSeconds, Range = 2.2f, Cooldown = 0.6f, DrowsyDelay;
        /// <summary>
        /// StatusKeys and StatusValues are parallel arrays. In HitKind a positive value counts only
        /// if its index also exists in StatusKeys.
        /// </summary>
        public string[] StatusKeys = System.Array.Empty<string>();
        public float[] StatusValues = System.Array.Empty<float>();
        /// <summary>
        /// EffectTypes, EffectSeconds and EffectAmounts are parallel arrays. HitKind reads amounts
        /// through ForgeEffects.At and uses 0.5 when an entry is missing.
        /// </summary>
        public string[] EffectTypes = System.Array.Empty<string>();
        public float[] EffectSeconds = System.Array.Empty<float>(), EffectAmounts = System.Array.Empty<float>();
        /// <summary>
        /// A Mode outside these three constants subscribes no handler, and Update and
        /// OnCollisionEnter ignore it.
        /// </summary>
        public int Mode;
        public const int ModeMelee = 1, ModeRanged = 2, ModeThrow = 3;
        public int Motion;
        public const int MotionSlash = 0, MotionStab = 1, MotionSwing = 2;
        public int Projectile;
        public const int ProjArrow = 0, ProjBullet = 1, ProjBolt = 2, ProjStone = 3, ProjModel = 4, ProjSpell = 5;
        public GameObject ProjectileTemplate;
        /// <summary>
        /// Speed scales the normalized shot direction to give each projectile's initial velocity.
        /// </summary>
        public float ProjectileScale = 1f, Speed = 45f, Gravity = 1f;
        public string Element = "", ColorHex = "", MuzzleKind = "none", ImpactKind = "dust";
        public Vector3 MuzzlePoint = new(0, 0, 0.5f);
        /// <summary>
        /// Spread is a cone angle in degrees, applied through Quaternion.AngleAxis.
        /// </summary>
        public float Spread, Recoil, Charge, Headshot = 1f;
        /// <summary>
        /// Reserve is the fallback when the item has no stored reserve entry. A negative value
        /// means unlimited and 0 means empty.
        /// </summary>
        public int Reserve = -1;
        /// <summary>
        /// Pellets above 1 sends the shot through RPC_ForgeShootN instead of RPC_ForgeShoot.
        /// </summary>
        public int Pellets = 1;
        public bool Automatic;
        /// <summary>
        /// Magazine &lt;= 0 turns off all reload handling in Update, TryReload and FinishReload.
        /// </summary>
        public int Magazine;
        public float ReloadTime = 2.0f;
        internal const DataEntryKey ReserveKey = (DataEntryKey)40;
        public float Zoom, MoveSpread, Kick;
        public bool BreakOnHit, Explode;
        internal float NextUse { get => _nextUse; }
        /// <summary>
        /// The Unity null check treats a destroyed cached component as missing, so it is looked up
        /// again.
        /// </summary>
        internal ForgeItemCore Core => _core != null ? _core : (_core = GetComponent<ForgeItemCore>());
        internal Item HeldItem { get => item; }

        /// <summary>
        /// One cooldown stamp is shared by OnMelee, OnShoot and the OnDraw sound gate.
        /// </summary>
        private float _nextUse;
        /// <summary>
        /// The animations write into item.defaultPos and defaultForward, so the rest pose is
        /// captured only once. Capturing it again mid-animation would lock in a displaced pose.
        /// </summary>
        private Vector3 _basePos, _baseFwd;
        private bool _baseCached;
        /// <summary>
        /// The single handle lets swing, recoil and reload animations replace one another instead
        /// of writing the pose at the same time.
        /// </summary>
        private Coroutine _swing;
        /// <summary>
        /// OnCollisionEnter treats hard impacts within 3 s of enabling as drops.
        /// </summary>
        private float _enabledAt;
        /// <summary>
        /// Holds the stamp of the last throw or drop already resolved, so one throw produces one
        /// hit.
        /// </summary>
        private float _handledThrow = -1f;
        /// <summary>
        /// While _reloadUntil &gt; 0 a reload is running; -1 means idle.
        /// </summary>
        private float _reloadUntil = -1f, _reloadStart;
        private Action_ReduceUses _reduce;
        private ForgeItemCore _core;
        internal bool Reloading => _reloadUntil > 0f;
        /// <summary>
        /// For example, a reload started at 10 s with ReloadTime 2, read at 11 s, gives 0.5. The
        /// 0.05 floor keeps the divisor positive.
        /// </summary>
        internal float ReloadProgress => Reloading
            ? Mathf.Clamp01((Time.time - _reloadStart) / Mathf.Max(0.05f, _reloadUntil - _reloadStart)) : 0f;
        internal int Mag
        {
            get
            {
                if (item == null) return 0;
                var d = item.GetData<OptionableIntItemData>((DataEntryKey)2);
                // With no stored entry the magazine counts as full (Magazine). Stored negatives
                // read as 0.
                return d.HasData ? Mathf.Max(0, d.Value) : Magazine;
            }
        }
        internal int Spare
        {
            get
            {
                if (item == null) return 0;
                var d = item.GetData<OptionableIntItemData>(ReserveKey);
                // Not clamped, so a stored negative value still means unlimited reserve.
                return d.HasData ? d.Value : Reserve;
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            _enabledAt = Time.time;
            _reduce = GetComponent<Action_ReduceUses>();
        }

        /// <summary>
        /// Charged ranged weapons fire on release (OnPrimaryFinishedCast) and play the draw sound
        /// on press; others fire on press. Automatic fire through OnPrimaryHeld is added only
        /// without charge, and the Cooldown check in OnShoot still limits its rate.
        /// </summary>
        public override void Subscribe()
        {
            if (item == null) return;
            if (Mode == ModeMelee)
                item.OnPrimaryStarted = (System.Action)System.Delegate.Combine(item.OnPrimaryStarted, (System.Action)OnMelee);
            if (Mode == ModeRanged)
            {
                if (Charge > 0f)
                {
                    item.OnPrimaryFinishedCast = (System.Action)System.Delegate.Combine(item.OnPrimaryFinishedCast, (System.Action)OnShoot);
                    item.OnPrimaryStarted = (System.Action)System.Delegate.Combine(item.OnPrimaryStarted, (System.Action)OnDraw);
                }
                else
                    item.OnPrimaryStarted = (System.Action)System.Delegate.Combine(item.OnPrimaryStarted, (System.Action)OnShoot);
                if (Automatic && Charge <= 0f)
                    item.OnPrimaryHeld = (System.Action)System.Delegate.Combine(item.OnPrimaryHeld, (System.Action)OnShoot);
            }
        }

        /// <summary>
        /// Removes every handler whatever the Mode. Delegate.Remove leaves a chain unchanged when
        /// the handler is absent. It also cancels a pending reload.
        /// </summary>
        public override void Unsubscribe()
        {
            if (item == null) return;
            item.OnPrimaryStarted = (System.Action)System.Delegate.Remove(item.OnPrimaryStarted, (System.Action)OnMelee);
            item.OnPrimaryStarted = (System.Action)System.Delegate.Remove(item.OnPrimaryStarted, (System.Action)OnShoot);
            item.OnPrimaryFinishedCast = (System.Action)System.Delegate.Remove(item.OnPrimaryFinishedCast, (System.Action)OnShoot);
            item.OnPrimaryStarted = (System.Action)System.Delegate.Remove(item.OnPrimaryStarted, (System.Action)OnDraw);
            item.OnPrimaryHeld = (System.Action)System.Delegate.Remove(item.OnPrimaryHeld, (System.Action)OnShoot);
            _reloadUntil = -1f;
        }

        private void OnDraw()  // "draw"-Klang beim Spannen
        {
            var ch = character;
            if (ch != null && ch.IsLocal && Time.time >= _nextUse)
                Core?.PlayAll("draw");
        }

        private void CacheBase()
        {
            if (_baseCached || item == null) return;
            _basePos = item.defaultPos;
            _baseFwd = item.defaultForward;
            _baseCached = true;
        }

        // ---------------- Nahkampf ----------------
        private void OnMelee()
        {
            var ch = character;
            // The holder's client sets the cooldown before broadcasting. The hit check is delayed
            // by motion (stab 0.12 s, overhead 0.24 s, slash 0.15 s) and runs only on this client.
            if (ch == null || !ch.IsLocal || Time.time < _nextUse) return;
            _nextUse = Time.time + Cooldown;
            photonView.RPC("RPC_ForgeSwing", RpcTarget.All, (byte)Motion);      // allen Bewegung zeigen
            StartCoroutine(MeleeHitLater(ch, Motion == MotionStab ? 0.12f : Motion == MotionSwing ? 0.24f : 0.15f));
        }

        [PunRPC]
        public void RPC_ForgeSwing(byte motion)
        {
            // Disabled copies on other clients skip the animation and sound.
            if (!isActiveAndEnabled) return;
            CacheBase();
            if (_swing != null) StopCoroutine(_swing);
            _swing = StartCoroutine(SwingRoutine(motion));
            Core?.PlayLocal("swing", transform.position);
        }

        private IEnumerator SwingRoutine(int motion)
        {
            // Each frame a runs from 0 to 1. s is a sine bump that peaks at a = 0.5, and post
            // eases from 0 to 1 by a = 0.625 and then holds, so the sweep ends early. For example,
            // overhead at t = 0.25 of 0.5 s gives post ≈ 0.90 and a height offset ≈ -0.26.
            float duration = motion == MotionStab ? 0.34f : motion == MotionSwing ? 0.50f : 0.40f;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float a = t / duration;
                float s = Mathf.Sin(Mathf.Clamp01(a) * Mathf.PI);
                float post = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(a * 1.6f));
                Vector3 pos = _basePos; Vector3 fwd = _baseFwd;
                switch (motion)
                {
                    case MotionStab:   // Stich: vor und zurück
                        // The forward thrust peaks near a = 0.36 and is back to 0 by a ≈ 0.71,
                        // then stays there.
                        pos += new Vector3(0, 0.05f * s, 0.6f * Mathf.Sin(Mathf.Clamp01(a * 1.4f) * Mathf.PI));
                        break;
                    case MotionSwing:  // Überkopf-Hieb: von oben nach unten
                        pos += new Vector3(0f, Mathf.Lerp(0.5f, -0.35f, post), 0.25f * s);
                        fwd = Vector3.Slerp(new Vector3(0, 0.95f, 0.3f), new Vector3(0, -0.55f, 1f), post).normalized;
                        break;
                    default:           // Hieb: seitlicher Bogen
                        pos += new Vector3(Mathf.Lerp(0.5f, -0.5f, post), 0.05f * s, 0.25f * s);
                        fwd = Vector3.Slerp(new Vector3(0.85f, 0, 0.5f), new Vector3(-0.85f, 0, 0.5f), post).normalized;
                        break;
                }
                // Writing the item's default pose each frame moves the held model. The pose is
                // restored after the loop.
                if (item != null) { item.defaultPos = pos; item.defaultForward = fwd; }
                yield return null;
            }
            if (item != null) { item.defaultPos = _basePos; item.defaultForward = _baseFwd; }
            _swing = null;
        }

        private IEnumerator MeleeHitLater(Character attacker, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Uses the local main camera, which matches the attacker because this runs only on the
            // attacker's client.
            if (attacker == null || MainCamera.instance == null) yield break;
            var cam = MainCamera.instance.transform;
            Vector3 origin = cam.position, fwd = cam.forward;
            float cone = Motion == MotionStab ? 28f : Motion == MotionSlash ? 70f : 48f;
            var kind = HitKind();
            var hit = new HashSet<Character>();
            // A sphere centred half the range ahead, with radius 0.8 × Range, gathers candidates.
            // They are then filtered by distance, by the cone angle set per motion, and by a
            // terrain linecast so walls block hits.
            foreach (var col in Physics.OverlapSphere(origin + fwd * (Range * 0.5f), Range * 0.8f,
                         HelperFunctions.CharacterMask, QueryTriggerInteraction.Collide))
            {
                var target = col.GetComponentInParent<Character>();
                // The set stops a character with several colliders from being hit more than once.
                if (target == null || target == attacker || hit.Contains(target)) continue;
                Vector3 d = target.Center - origin;
                if (d.magnitude > Range + 0.8f || Vector3.Angle(fwd, d) > cone) continue;
                if (Physics.Linecast(origin, target.Center, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                    continue;
                // The target is added before the team check, so a blocked target is not tested
                // again through its other colliders.
                hit.Add(target);
                if (!TeamRules.AllowsHit(attacker, target, kind, "forge.weapon.melee")) continue;
                Vector3 toward = d;
                toward.y = 0f;
                // A near-vertical offset has no usable horizontal direction, so camera forward is
                // used instead.
                toward = toward.sqrMagnitude < 0.0001f ? fwd : toward.normalized;
                if (Motion == MotionSwing)               // Überkopf-Hieb drückt nach unten
                    toward = (toward + Vector3.down * 0.3f).normalized;
                SendHit(target, toward, target.Center);
            }
            // NPCs im selben Kegel treffen
            if (Npc.NpcManager.MeleeSweep(origin, fwd, Range, cone, Damage, Knockback, attacker) > 0)
                Core?.PlayLocal("hit", origin + fwd * Range * 0.6f);
        }

        // ---------------- Fernkampf (Pfeil/Brandpfeil/Bolzen) ----------------
        private void OnShoot()
        {
            var ch = character;
            if (ch == null || !ch.IsLocal || Time.time < _nextUse || MainCamera.instance == null || Reloading) return;
            // Ammo is checked only when totalUses > 0. A missing magazine entry does not block the
            // shot. An empty magazine starts a reload instead of firing.
            if (item.totalUses > 0)   // 0 = unbegrenzte Nutzung
            {
                var mag = item.GetData<OptionableIntItemData>((DataEntryKey)2);
                if (mag.HasData && mag.Value <= 0)
                {
                    if (Magazine > 0) TryReload();
                    return;
                }
            }
            _nextUse = Time.time + Cooldown;
            var cam = MainCamera.instance.transform;
            Vector3 dir = cam.forward;
            // A single pellet is deflected here: a random roll around the view axis, then a tilt
            // of up to spread degrees. Multi-pellet spread is sent to RPC_ForgeShootN instead.
            float spread = EffectiveSpread(ch);
            if (spread > 0f && Pellets <= 1)
                dir = Quaternion.AngleAxis(Random.Range(0f, 360f), cam.forward)
                      * Quaternion.AngleAxis(Random.Range(0f, spread), cam.right) * dir;
            // Zielpunkt von der Kamera aus: erster Treffer, der weder Schütze
            // noch Waffe ist
            var target = cam.position + dir * 200f;
            // Falls back to a point 200 units ahead when nothing but the shooter or this item lies
            // along the ray.
            foreach (var hit in ForgeProjectile.SortedHits(cam.position, dir, 200f))
            {
                if (hit.collider.GetComponentInParent<Character>() == ch
                    || hit.collider.GetComponentInParent<Item>() == item) continue;
                target = hit.point;
                break;
            }
            Vector3 muzzle = transform.TransformPoint(MuzzlePoint);
            // Abschuss von der Mündung aus; liegt zwischen Kamera und Mündung ein
            // Hindernis oder weicht die Richtung zu stark ab, wird vor der Kamera
            // gestartet und entlang der Blickrichtung geschossen.
            Vector3 origin = muzzle;
            Vector3 aim = target - muzzle;
            bool behind = false;
            // Any foreign collider between the camera and the muzzle means the muzzle sits behind
            // an obstacle.
            Vector3 chest = muzzle - cam.position;
            foreach (var h in ForgeProjectile.SortedHits(cam.position, chest.normalized, chest.magnitude))
                if (h.collider.GetComponentInParent<Character>() != ch
                    && h.collider.GetComponentInParent<Item>() != item)
                { behind = true; break; }
            // The shot starts in front of the camera if the muzzle is blocked, the target is
            // closer than 0.6 (0.36 squared), or the muzzle-to-target direction is more than about
            // 37° off the view (dot < 0.8).
            if (behind || aim.sqrMagnitude < 0.36f || Vector3.Dot(aim.normalized, dir) < 0.8f)
            {
                origin = cam.position + cam.forward * 0.7f + cam.right * 0.12f - cam.up * 0.08f;
                aim = dir;
            }
            // A random seed goes to all clients so every client derives the same pellet pattern.
            if (Pellets > 1)
                photonView.RPC("RPC_ForgeShootN", RpcTarget.All, origin, aim.normalized,
                    Random.Range(1, int.MaxValue), spread);
            else
                photonView.RPC("RPC_ForgeShoot", RpcTarget.All, origin, aim.normalized);
            if (Kick > 0f)   // sichtbarer Rückstoß: Blick reißt nach oben/seitlich
            {
                // Pitch is clamped to ±85 degrees. Yaw gets a random sideways share of the kick.
                ch.data.lookValues.y = Mathf.Clamp(ch.data.lookValues.y + Kick * Random.Range(0.8f, 1.2f), -85f, 85f);
                ch.data.lookValues.x += Kick * Random.Range(-0.35f, 0.35f);
            }
            if (Recoil > 0f)   // Rückstoß: schieben, nicht fliegen (kein echtes Airborne)
                ForgeItemCore.Push(ch, -cam.forward + Vector3.up * 0.2f,
                    Mathf.Min(14f, Recoil * 0.16f), 0.08f + Recoil * 0.003f);
            // Only items with tracked uses run the use-reducing component after a shot.
            if (item.totalUses > 0 && _reduce != null)
                _reduce.RunAction();
        }

        [PunRPC]
        public void RPC_ForgeShoot(Vector3 origin, Vector3 dir, PhotonMessageInfo info)
        {
            // Eigenes Projektil, wenn der Schuss vom lokalen Spieler kommt
            bool mine = info.Sender == null || info.Sender.IsLocal;
            // The mine flag and the current holder are passed with each projectile. The velocity
            // is the normalized direction times this client's Speed.
            ForgeProjectile.Spawn(this, origin, dir.normalized * Speed, mine, item != null ? item.holderCharacter : null);
            Core?.PlayLocal("shoot", origin);
            // Mündungsfeuer an der Waffe (Farbe+Element)
            ForgeVfx.Muzzle(MuzzleKind, Element, ColorHex,
                transform.TransformPoint(MuzzlePoint),
                Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir : transform.forward), transform, 0);
            if (isActiveAndEnabled)
            {
                CacheBase();
                if (_swing != null) StopCoroutine(_swing);
                _swing = StartCoroutine(RecoilRoutine());
            }
        }

        // Schrot: Streuung aus einem gemeinsamen Seed, auf allen Clients gleich
        [PunRPC]
        public void RPC_ForgeShootN(Vector3 origin, Vector3 dir, int seed, float spread, PhotonMessageInfo info)
        {
            bool mine = info.Sender == null || info.Sender.IsLocal;
            // The shared seed makes every client draw the same sequence. The square root spreads
            // pellets evenly over the cone's area. The 0.5° floor keeps pellets apart even at zero
            // spread: with spread 6 and a draw of 0.25, el = 0.5 × 6 = 3°.
            var rng = new System.Random(seed);
            Quaternion rot = Quaternion.LookRotation(dir.sqrMagnitude > 0.0001f ? dir : transform.forward);
            // The pellet count comes from each client's own component values.
            for (int i = 0; i < Mathf.Max(1, Pellets); i++)
            {
                float az = (float)rng.NextDouble() * 360f;
                float el = Mathf.Sqrt((float)rng.NextDouble()) * Mathf.Max(0.5f, spread);
                Vector3 d = rot * (Quaternion.AngleAxis(az, Vector3.forward) * Quaternion.AngleAxis(el, Vector3.right) * Vector3.forward);
                ForgeProjectile.Spawn(this, origin, d * Speed, mine, item != null ? item.holderCharacter : null);
            }
            Core?.PlayLocal("shoot", origin);
            ForgeVfx.Muzzle(MuzzleKind, Element, ColorHex,
                transform.TransformPoint(MuzzlePoint), rot, transform, 0);
            if (isActiveAndEnabled)
            {
                CacheBase();
                if (_swing != null) StopCoroutine(_swing);
                _swing = StartCoroutine(RecoilRoutine());
            }
        }

        // ---------------- Zielfernrohr: Streuung je nach Bewegung ----------------
        // Grundstreuung + Bewegungszusatz (in Luft = volle Zusatzstreuung), gezoomt
        // nur noch Bruchteil.
        internal float EffectiveSpread(Character ch)
        {
            // For example, Spread 2 and MoveSpread 4 while grounded at 2.5 m/s gives t = 0.5 and s
            // = 4. Airborne gives 6, and scoped cuts either result to a tenth.
            float s = Spread;
            if (MoveSpread > 0f && ch != null && ch.data != null)
            {
                var v = ch.data.avarageVelocity; v.y = 0f;
                float t = ch.data.isGrounded ? Mathf.Clamp01(v.magnitude / 5f) : 1f;
                s += MoveSpread * t;
            }
            if (ForgeGunplay.Scoped(this)) s *= 0.1f;
            return s;
        }

        // ---------------- Magazin + Nachladen ----------------
        private void Update()
        {
            if (Mode != ModeRanged || Magazine <= 0 || item == null) return;
            var ch = character;
            // Dropping, stowing or switching away from the item, or losing local control, cancels
            // a running reload.
            if (ch == null || !ch.IsLocal || item.itemState != ItemState.Held || ch.data.currentItem != item)
            { _reloadUntil = -1f; return; }
            if (Reloading)
            {
                if (Time.time >= _reloadUntil) FinishReload();
                return;
            }
            if (Editor.EditorMode.Active) return;
            // Nachladen per Taste oder bei leerem Magazin per Primärtaste
            if (ForgeGunplay.ReloadPressed()
                || (Mag == 0 && ch.input != null && ch.input.usePrimaryWasPressed)) TryReload();
        }

        /// <summary>
        /// Returns true only when a reload starts. The timer runs on this client, and the RPC only
        /// plays the sound and animation everywhere.
        /// </summary>
        internal bool TryReload()
        {
            if (Magazine <= 0 || Reloading || item == null) return false;
            if (Spare == 0) return false;   // Reserve 0 = leer; Reserve <0 = unbegrenzt
            if (Mag >= Magazine) return false;
            _reloadStart = Time.time;
            _reloadUntil = Time.time + Mathf.Max(0.1f, ReloadTime);
            photonView.RPC("RPC_ForgeReload", RpcTarget.All);
            return true;
        }

        private void FinishReload()
        {
            _reloadUntil = -1f;
            int mag = Mag, spare = Spare;
            // For example, Magazine 30, mag 12 and spare 10 moves 10, leaving 22 and 0. With
            // unlimited spare it moves 18 and spare stays -1.
            int move = spare < 0 ? Magazine - mag : Mathf.Min(spare, Magazine - mag);
            if (move <= 0) return;
            // The new counts go out by RPC so every client's item data stays the same.
            photonView.RPC("RPC_ForgeAmmo", RpcTarget.All,
                mag + move, spare < 0 ? -1 : spare - move);
        }

        [PunRPC]
        public void RPC_ForgeReload()
        {
            Core?.PlayLocal("reload", transform.position);
            if (isActiveAndEnabled)
            {
                CacheBase();
                if (_swing != null) StopCoroutine(_swing);
                _swing = StartCoroutine(ReloadRoutine());
            }
        }

        [PunRPC]
        public void RPC_ForgeAmmo(int mag, int spare)
        {
            // Both entries are marked as present, so the Mag and Spare getters stop using their
            // fallbacks. The use bar shows mag / totalUses, for example 22 / 30.
            if (item == null) return;
            var magData = item.GetData<OptionableIntItemData>((DataEntryKey)2);
            magData.HasData = true;
            magData.Value = mag;
            var res = item.GetData<OptionableIntItemData>(ReserveKey);
            res.HasData = true;
            res.Value = spare;
            if (item.totalUses > 0)   // Anzeige an der Waffe = Mag/Magazingröße
                item.SetUseRemainingPercentage((float)mag / item.totalUses);
        }

        private IEnumerator ReloadRoutine()   // Seitneigen nach unten
        {
            // Lasts at least 0.3 s. The model dips and tilts down and to the right in a sine bump,
            // then returns to the base pose.
            float duration = Mathf.Max(0.3f, ReloadTime);
            for (float t = 0f; t < duration && item != null; t += Time.deltaTime)
            {
                float s = Mathf.Sin(Mathf.Clamp01(t / duration) * Mathf.PI);
                item.defaultPos = _basePos + new Vector3(0f, -0.12f * s, -0.05f * s);
                item.defaultForward = (_baseFwd - Vector3.up * 0.6f * s + Vector3.right * 0.25f * s).normalized;
                yield return null;
            }
            if (item != null) { item.defaultPos = _basePos; item.defaultForward = _baseFwd; }
            _swing = null;
        }

        private IEnumerator RecoilRoutine()
        {
            const float dur = 0.18f;
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                float s = Mathf.Sin(t / dur * Mathf.PI);
                if (item != null)
                {
                    item.defaultPos = _basePos + new Vector3(0f, 0.04f * s, -0.12f * s);
                    item.defaultForward = (_baseFwd + Vector3.up * 0.25f * s).normalized;
                }
                yield return null;
            }
            if (item != null) { item.defaultPos = _basePos; item.defaultForward = _baseFwd; }
            _swing = null;
        }

        // ---------------- Wurf / Treffer (Granate) ----------------
        private void OnCollisionEnter(Collision collision)
        {
            // Runs only on the client that owns the view, and only while the item lies on the
            // ground.
            if (Mode != ModeThrow || item == null || !photonView.IsMine) return;
            if (item.itemState != ItemState.Ground) return;
            // A collision counts if the item was thrown less than 5 s ago, or enabled less than 3
            // s ago and hit at over 6 m/s. The larger stamp identifies the event, so later bounces
            // of the same event are ignored.
            bool thrown = Time.time - item.lastThrownTime < 5f;
            bool dropped = Time.time - _enabledAt < 3f && collision.relativeVelocity.magnitude > 6f;
            if (!thrown && !dropped) return;
            float stamp = Mathf.Max(item.lastThrownTime, _enabledAt);
            if (Mathf.Approximately(_handledThrow, stamp)) return;
            float impact = collision.relativeVelocity.magnitude;
            // leichtes Wackeln ist kein Treffer
            if (impact < 3f) return;
            _handledThrow = stamp;
            var target = collision.collider.GetComponentInParent<Character>();
            // Kein Spieler getroffen: NPC direkt am getroffenen Collider treffen
            bool blockedHit = false;
            // With no character under the collider, the hit goes to the NPC handler. The direction
            // points against the relative velocity, flattened.
            if (target == null)
            {
                Vector3 away = -collision.relativeVelocity;
                away.y = 0f;
                Npc.NpcManager.HitCollider(collision.collider, Damage,
                    away.sqrMagnitude > 0.0001f ? away.normalized : transform.forward, Knockback, Attacker());
            }
            // The thrower is never hit by their own throw.
            if (target != null && target != item.lastThrownCharacter)
            {
                if (TeamRules.AllowsHit(Attacker(), target, HitKind(), "forge.weapon.throw"))
                {
                    Vector3 toward = -collision.relativeVelocity;
                    toward.y = 0f;
                    toward = toward.sqrMagnitude < 0.0001f ? transform.forward : toward.normalized;
                    Vector3 p = collision.contactCount > 0 ? collision.GetContact(0).point : target.Center;
                    SendHit(target, toward, p);
                }
                else
                {
                    blockedHit = true;
                }
            }
            // Niemand getroffen: normaler Aufprall klingt statt Treffer
            if (target == null || blockedHit)
                Core?.PlayAll("impact");
            if (Explode)
            {
                // Explosion auf allen Clients per RPC
                photonView.RPC("RPC_ForgeExplode", RpcTarget.All, transform.position);
                // Only the owner destroys the networked object, shortly after broadcasting the
                // explosion.
                StartCoroutine(DestroyLater(0.1f));
            }
            else if (BreakOnHit && (target != null || impact > 6f))
                StartCoroutine(DestroyLater(0.05f));   // zerbricht bei Treffer oder hartem Aufprall
        }

        [PunRPC]
        public void RPC_ForgeExplode(Vector3 pos)
        {
            // If no explosion prefab is found, renderers are still hidden on every client.
            var prefab = ExplosionPrefab();
            if (prefab != null)
            {
                var attacker = ExplodeAttacker();
                // Angreifer für die Teamregeln während der Explosion festhalten
                if (attacker != null) LorviNex.Teams.TeamScope.Push(attacker, "forge.explode");
                try { Instantiate(prefab, pos, Quaternion.identity); }
                finally { if (attacker != null) LorviNex.Teams.TeamScope.Pop(); }
            }
            foreach (var r in GetComponentsInChildren<Renderer>())   // lokales Prefab „explodiert"
                r.enabled = false;
        }

        private IEnumerator DestroyLater(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // The Unity null check covers a component destroyed during the wait.
            if (this != null && photonView != null && photonView.IsMine)
                PhotonNetwork.Destroy(gameObject);
        }

        private static GameObject _explosion;
        private static bool _explosionSearched;

        private static GameObject ExplosionPrefab()
        {
            // The search flag means a missing prefab is looked up only once per process, not on
            // every explosion.
            if (_explosion != null || _explosionSearched) return _explosion;
            _explosionSearched = true;
            // Borrows the explosion prefab from the catalog entry named "Dynamite".
            if (ItemCatalog.TryGet("Dynamite", out var dyn))
                _explosion = dyn.GetComponent<Dynamite>()?.explosionPrefab;
            return _explosion;
        }

        internal void SendHit(Character target, Vector3 dir, Vector3 point, float mult = 1f)
        {
            if (target == null || target.photonView == null || photonView == null) return;
            // A multiplier within 0.001 of 1 uses the shorter RPC. Others go through
            // RPC_ForgeHitX, whose receiver clamps them to 0–10.
            if (Mathf.Abs(mult - 1f) > 0.001f)
                photonView.RPC("RPC_ForgeHitX", RpcTarget.All, target.photonView.ViewID, dir, point, mult);
            else
                photonView.RPC("RPC_ForgeHit", RpcTarget.All, target.photonView.ViewID, dir, point);
        }

        // Kopftreffer: Collider gehört zum Kopf-Körperteil.
        internal static bool IsHead(Collider c)
        {
            if (c == null) return false;
            var body = c.GetComponentInParent<Bodypart>();
            return body != null && body.partType == (BodypartType)4;
        }

        // Angreifer: bei einer nicht gehaltenen Wurfwaffe der Werfer
        // (lastThrownCharacter), sonst der Halter bzw. der letzte Halter.
        internal Character Attacker()
        {
            if (item == null) return null;
            Character a;
            // A throw weapon that is not held credits the thrower. Otherwise it credits the
            // holder, or the last holder.
            if (Mode == ModeThrow && item.itemState != ItemState.Held)
                a = item.lastThrownCharacter;
            else
            {
                a = item.holderCharacter;
                if (a == null) a = item.lastHolderCharacter;
            }
            return a != null ? a : null;
        }

        /// <summary>Angreifer für Flächenschaden (Explosion): zuerst der über
        ///  TeamScope dem Gegenstand zugeordnete Spieler, sonst Attacker().</summary>
        private Character ExplodeAttacker()
        {
            if (item == null) return null;
            Character t = null;
            // Exceptions from the TeamScope lookup are swallowed and Attacker() is used instead.
            try { t = LorviNex.Teams.TeamScope.OfItem(item, float.PositiveInfinity); } catch { }
            if (t == null) t = Attacker();
            return t != null ? t : null;
        }

        /// <summary>Angreifer für einen eingehenden Treffer. Ohne Halter wird
        ///  (außer bei Wurfwaffen) über den Photon-Absender der Spieler-Charakter
        ///  gesucht, dem die Views gehören.</summary>
        private Character HitAttacker(Player sender)
        {
            Character a = Attacker();
            // Throw weapons never fall back to the sender. Other weapons look for a
            // player-controlled character whose view belongs to the sending actor.
            if (a != null || Mode == ModeThrow || sender == null) return a;
            var all = Character.AllCharacters;
            if (all != null)
                foreach (var c in all)
                    if (c != null && c.IsPlayerControlled && c.photonView != null
                        && c.photonView.OwnerActorNr == sender.ActorNumber) return c;
            return null;
        }

        /// <summary>
        /// Any damage, knockback, fall time or keyed positive status makes the weapon Harm.
        /// Otherwise the listed effects decide: harmful entries return Harm at once, helpful ones
        /// set damageless, and unknown types are ignored. Only "speed" at 0.5 gives Help, and
        /// "speed" at -0.2 gives Harm. An empty list gives Harm, and "cold" without an amount
        /// defaults to 0.5 and so gives Harm.
        /// </summary>
        internal Effect HitKind()
        {
            bool damageless;
            if (Damage > 0f || Knockback > 0f || FallSeconds > 0f) return Effect.Harm;
            if (StatusValues != null)
                for (int i = 0; i < StatusValues.Length; i++)
                {
                    if (StatusValues[i] > 0f && i < (StatusKeys?.Length ?? 0)) return Effect.Harm;
                }
            damageless = false;
            if (EffectTypes != null)
                for (int i = 0; i < EffectTypes.Length; i++)
                {
                    float amount = ForgeEffects.At(EffectAmounts, i, 0.5f);
                    switch (EffectTypes[i])
                    {
                        case "speed" or "bonusStamina":
                            if (amount < 0f) return Effect.Harm;
                            damageless = true; break;
                        case "cold" or "drowsy":
                            if (amount > 0f) return Effect.Harm;
                            damageless = true; break;
                        case "infiniteStamina" or "lowGravity" or "invincible":
                            damageless = true; break;
                        case "blind" or "numb" or "poison":
                            return Effect.Harm;
                    }
                }
            return damageless ? Effect.Help : Effect.Harm;
        }

        [PunRPC]
        public void RPC_ForgeHit(int viewId, Vector3 dir, Vector3 point, PhotonMessageInfo info)
        {
            ApplyHit(viewId, dir, point, 1f, info);
        }

        [PunRPC]
        public void RPC_ForgeHitX(int viewId, Vector3 dir, Vector3 point, float mult, PhotonMessageInfo info)
        {
            ApplyHit(viewId, dir, point, Mathf.Clamp(mult, 0f, 10f), info);
        }

        private void ApplyHit(int viewId, Vector3 dir, Vector3 point, float mult,
            PhotonMessageInfo info)
        {
            // A view ID that no longer resolves to a character ends the hit silently on that
            // client.
            var pv = PhotonNetwork.GetPhotonView(viewId);
            var target = pv != null ? pv.GetComponent<Character>() : null;
            if (target == null) return;
            // Shake, sound, disguise flash and hit marker run on every client. Their exceptions
            // are swallowed so they cannot stop the damage step.
            try { GamefeelHandler.instance?.AddPerlinShakeProximity(point, 3f, 0.2f, 15f, 10f); }
            catch { }
            Core?.PlayLocal("hit", point);
            // Treffer-Feedback + Maskenenttarnung nur lokal, VOR pv.IsMine
            try
            {
                bool disguised = LorviNex.Teams.MatchDisguise.Hides(target);
                if (disguised) LorviNex.Teams.MatchDisguise.Flash(target);
                // The marker shows only on the shooter's client, and not when the shooter hit
                // themselves.
                if (info.Sender != null && info.Sender.IsLocal && !target.IsLocal)
                    LorviNex.Teams.HitMarker.Show(disguised);
            }
            catch { }
            // Everything below runs once, on the client that owns the target, and never on a dead
            // target.
            if (!pv.IsMine || target.data.dead) return;   // Schaden/Status nur beim Besitzer des Ziels
            var attacker = HitAttacker(info.Sender);   // Halter oder Photon-Absender
            if (!TeamRules.AllowsHit(attacker, target, HitKind(), "forge.weapon", out var esc))
            {
                Plugin.Trace("[Forge/Teams] Forge-Waffe '" + name + "': Treffer auf den eigenen Spieler "
                    + "gesperrt (Angreifer " + (attacker != null ? attacker.characterName : "Umgebung")
                    + ", Absender Photon " + (info.Sender != null ? info.Sender.ActorNumber : 0) + ").");
                return;
            }
            // When AllowsHit sets esc, damage, statuses and effects are skipped, but knockback and
            // fall still apply.
            if (!esc)
            {
                // For example, Damage 0.3 with mult 2 gives 0.6, and Damage 0.8 with mult 2 is
                // capped at 1. If DamageCharacter returns false, positive damage is added as
                // Injury status instead.
                float dmg = Mathf.Min(1f, Damage * mult);
                if (!Npc.NpcManager.DamageCharacter(target, dmg, dir, Knockback, attacker)
                    && dmg > 0f)
                    ForgeEffects.ChangeStatus(target, CharacterAfflictions.STATUSTYPE.Injury, dmg);
                ForgeEffects.ApplyStatuses(target, StatusKeys, StatusValues, DrowsyDelay, true);
                ForgeEffects.Apply(target, EffectTypes, EffectSeconds, EffectAmounts);
            }
            if (Knockback > 0f)   // eigenes kleines Schieben statt Game-Airborne (kein 3s-Flug)
            {
                // A nearly vertical direction keeps its original vector. Knockback 40 gives
                // strength 10.4 (cap 18) and duration 0.28, with an upward lift of 0.6.
                var flat = Vector3.ProjectOnPlane(dir, Vector3.up);
                if (flat.sqrMagnitude < 0.01f) flat = dir;
                ForgeItemCore.Push(target, flat.normalized + Vector3.up * 0.6f,
                    Mathf.Min(18f, Knockback * 0.26f), 0.12f + Knockback * 0.004f);
            }
            // Applied after all else, on the owning client only.
            if (FallSeconds > 0f) target.Fall(FallSeconds);
        }
    }
}
