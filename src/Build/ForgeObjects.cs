/*
 * Sets rules and effects for spawned props. ForgeHeadroom is a spawner constraint that rejects a
 * candidate spot when terrain lies overhead, casting along world up or along a radial up around a
 * centre. ForgeHit applies a HitSpec when an object collides with the local living character.
 * Handle picks a flattened push direction and a speed factor, then passes them to Apply. Apply
 * adds knockback, a fall and a status change.
 */
using System.Collections.Generic;
using HarmonyLib;
using LorviNex.Format;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Placement headroom for spawned props. Casts *up* from each candidate, starting
    /// <see cref="lift"/> metres above it, and rejects the spot if terrain lies within
    /// <see cref="meters"/>.
    /// </summary>

    public class ForgeHeadroom : PropSpawnerConstraint
    {
        /// <summary>
        /// The radius field switches the test: above 0.05 a sphere of that radius is swept,
        /// otherwise a thin ray is cast.
        /// </summary>
        public float meters;
        public float radius;
        public bool radial;
        public Vector3 center;
        public float lift = 0.5f;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            // A height at or below 0.01 disables the test, so every spot passes.
            if (meters <= 0.01f) return true;
            var mask = ForgeMasks.TerrainMapDefault;
            var up = radial ? ForgePlanetSpawner.UpAt(center, spawnData.pos) : Vector3.up;
            if (radius > 0.05f)
            {
                // The sphere's centre starts radius+lift above the spot. Example: meters 3, radius
                // 0.5, lift 0.5 gives a start 1 m up and a 2 m sweep. A zero or negative sweep
                // length passes the spot untested.
                var dist = meters - radius - lift;
                if (dist <= 0f) return true;
                return !Physics.SphereCast(spawnData.pos + up * (radius + lift), radius, up,
                    out _, dist, mask, QueryTriggerInteraction.Ignore);
            }
            // The ray runs from lift to meters above the spot. For example, meters 2 and lift 0.5
            // give a 1.5 m ray.
            var length = meters - lift;
            if (length <= 0f) return true;
            return !Physics.Raycast(spawnData.pos + up * lift, up, length, mask, QueryTriggerInteraction.Ignore);
        }

        public override void ShowGizmos(Transform transform) { }
    }

    // -------------------------------------------------------------
    // Hit components
    // -------------------------------------------------------------

    /// <summary>
    /// Applies a hit spec to the local character when it collides with this object.
    /// </summary>
    internal sealed class ForgeHit : MonoBehaviour
    {
        internal LorviNex.Format.HitSpec Spec;
        /// <summary>
        /// Maps a contact point to a velocity. When null, the velocity is treated as zero.
        /// </summary>
        internal System.Func<Vector3, Vector3> VelocityAt;
        private const float Cooldown = 0.6f;
        /// <summary>
        /// Starts at -10 so the first contact is never blocked by the cooldown.
        /// </summary>
        private float _last = -10f;

        internal static ForgeHit Attach(GameObject go, LorviNex.Format.HitSpec spec, System.Func<Vector3, Vector3> velocityAt)
        {
            // An existing component is reused, so a repeated Attach replaces the spec instead of
            // adding a second hitter.
            var hit = go.GetComponent<ForgeHit>() ?? go.AddComponent<ForgeHit>();
            hit.Spec = spec;
            hit.VelocityAt = velocityAt;
            return hit;
        }

        private void OnCollisionEnter(Collision collision) { Handle(collision); }
        /// <summary>
        /// Stay contacts are handled as well, so sustained contact hits again once per 0.6 s
        /// cooldown.
        /// </summary>
        private void OnCollisionStay(Collision collision) { Handle(collision); }

        private void Handle(Collision collision)
        {
            if (Spec == null || Time.time - _last < Cooldown) return;
            if (!CharacterRagdoll.TryGetCharacterFromCollider(collision.collider, out var character)) return;
            // Only the local character is affected, so each client applies hits to its own
            // character.
            if (character != Character.localCharacter || character.data.dead) return;
            if (ForgeMotion.Paused) return;
            _last = Time.time;

            var point = collision.contactCount > 0 ? collision.GetContact(0).point : character.Center;
            var vel = VelocityAt != null ? VelocityAt(point) : Vector3.zero;
            var dir = vel; dir.y = 0f;
            // If the horizontal velocity is under 0.2 m/s, the push points away from this object.
            // If that is also near zero, transform.forward is used.
            if (dir.sqrMagnitude < 0.04f) { dir = character.Center - transform.position; dir.y = 0f; }
            dir = dir.sqrMagnitude < 0.0001f ? transform.forward : dir.normalized;
            // Speed divided by 6, clamped to 0.5..2. For example, 3 m/s gives 0.5, 9 m/s gives 1.5
            // and 18 m/s gives 2.
            var boost = Mathf.Clamp(vel.magnitude / 6f, 0.5f, 2f);
            Apply(character, Spec, dir, point, boost);
        }

        /// <summary>
        /// Applies a spec's effects to a character.
        /// </summary>
        internal static void Apply(Character character, LorviNex.Format.HitSpec spec, Vector3 dir, Vector3 point, float speedBoost = 1f)
        {
            if (character == null || spec == null) return;
            // The force is dir plus 0.6 up, times Knockback and speedBoost. For example, dir
            // (1,0,0) with knockback 10 gives (10,6,0).
            if (spec.Knockback > 0f) character.AddForceAtPosition((dir + Vector3.up * Cooldown) * spec.Knockback * speedBoost, point, 1f);
            if (spec.Fall > 0f) character.Fall(spec.Fall);

            var amount = spec.EffectiveDamage;
            if (amount <= 0f) return;
            // When Status yields no value, GetValueOrDefault uses the enum's default member.
            var status = LorviNex.Build.Items.ForgeEffects.Status(spec.EffectiveKind).GetValueOrDefault();
            LorviNex.Build.Items.ForgeEffects.ChangeStatus(character, status, amount);
        }
    }
}
