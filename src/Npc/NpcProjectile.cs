/*
 * Each frame the projectile moves by its velocity, with gravity scaled by the spec, and sweeps
 * that step for hits. It skips triggers and NPCs that are not valid targets, and damage is applied
 * only on the instance created with authority. The first hit it accepts plays the impact effect
 * and destroys the object. After 6 seconds without a hit it disappears silently.
 */
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Npc;

// Geschoss der NPC-Fernkampfwaffe: jeder sieht es fliegen, nur wer die Autorität hat, rechnet den Schaden an.
// Das Aussehen kommt aus ProjectileVisuals, der Aufschlag aus ForgeVfx.
internal sealed class NpcProjectile : MonoBehaviour
{
    /// <summary>
    /// The match ignores case; null or unknown names give 0. Spawn reads 5 as a magic impact and 1
    /// as sparks.
    /// </summary>
    internal static int KindOf(string projectile) => (projectile ?? "").ToLowerInvariant() switch
    {
        "bullet" => 1,
        "bolt" => 2,
        "stone" => 3,
        "spell" => 5,
        _ => 0,
    };

    private Vector3 _velocity;
    private float _gravity;
    private bool _authority;
    private ForgeNpc _shooter;
    private NpcTypeSpec _type;
    private float _life = 6f;
    private float _scale = 1f;
    private string _element = "";
    private string _impact = "dust";

    internal static void Spawn(ForgeNpc shooter, Vector3 origin, Vector3 velocity, bool authority)
    {
        // A type without a ranged spec uses default settings.
        var ranged = shooter.Type.Ranged ?? new NpcRangedSpec();
        int kind = KindOf(ranged.Projectile);
        var go = ProjectileVisuals.Create(kind, null, Mathf.Max(0.2f, ranged.Scale), ranged.Element ?? "", "", 0);
        // LookRotation needs a non-zero direction, so a still shot faces forward.
        go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(velocity.sqrMagnitude > 0.0001f ? velocity : Vector3.forward, ForgeUp.At(origin)));
        var proj = go.AddComponent<NpcProjectile>();
        proj._velocity = velocity;
        proj._gravity = Mathf.Clamp01(ranged.Gravity);
        proj._authority = authority;
        proj._shooter = shooter;
        proj._type = shooter.Type;
        proj._element = ranged.Element ?? "";
        proj._scale = Mathf.Max(0.2f, ranged.Scale);
        // Example: a bolt with element "fire" gets "magic", a bullet without an element gets
        // "sparks", and a stone gets "dust".
        proj._impact = kind == 5 || proj._element.Length > 0 ? "magic"
            : kind == 1 ? "sparks" : "dust";
        go.SetActive(true);
    }

    private void Update()
    {
        _life -= Time.deltaTime;
        if (_life <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        Vector3 pos = transform.position;
        // The step uses the velocity from before this frame's gravity is added.
        Vector3 next = pos + _velocity * dt;
        _velocity += ForgeUp.AccelAt(pos) * _gravity * dt;
        Vector3 step = next - pos;
        float len = step.magnitude;

        // A zero-length step is skipped because the direction would divide by zero.
        if (len > 1e-5f)
            foreach (RaycastHit hit in ForgeProjectile.SortedHits(pos, step / len, len))
            {
                if (hit.collider.isTrigger)
                    continue;
                var npc = hit.collider.GetComponentInParent<ForgeNpc>();
                // Skips the shooter itself, dead NPCs and any non-pet NPC other than the shooter's
                // current target. Pets always stop the shot.
                if (npc != null && (npc == _shooter || npc.St == ForgeNpc.State.Dead || (!npc.IsPet && (_shooter == null || npc != _shooter.TargetNpc))))
                    continue;
                // Zombie-Gestalten der eigenen Fraktion lässt das Geschoss durch
                var character = hit.collider.GetComponentInParent<Character>();
                if (character != null && character.isZombie && character.GetComponent<ForgeNpc>() is ForgeNpc owner && owner.Type?.Faction == _type.Faction)
                    continue;
                // Instances without authority still show the impact but apply no damage.
                if (_authority && NpcManager.Instance != null)
                {
                    // The hit position passed is one unit back along the flight path. Terrain hits
                    // only trigger the effect.
                    if (character != null && !character.isZombie)
                        NpcManager.Instance.DamagePlayer(_shooter != null ? _shooter : null, _type, character, transform.position - _velocity.normalized);
                    else if (npc != null)
                        NpcManager.Instance.ApplyDamage(npc, _type.Damage, _velocity, _type.Knockback, null);
                }
                Impact(hit);
                return;
            }

        transform.position = next;
        // Below 0.1 m/s the rotation is left unchanged.
        if (_velocity.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.LookRotation(_velocity, ForgeUp.At(next));
    }

    // Aufschlag des Geschosses: Effekt am Trefferpunkt, das Flugbild löst sich ab, das Geschoss ist weg
    private void Impact(RaycastHit hit)
    {
        Vector3 normal = hit.normal.sqrMagnitude > 0.01f ? hit.normal : -_velocity.normalized;
        // The effect sits 2 cm off the surface and is sized by the square root of the scale, so a
        // scale of 4 gives 2.
        ForgeVfx.Impact(_impact, _element, "", hit.point + normal * 0.02f, normal, null, 0, Mathf.Sqrt(_scale));
        ForgeVfx.Detach(gameObject, null);
        Destroy(gameObject);
    }
}
