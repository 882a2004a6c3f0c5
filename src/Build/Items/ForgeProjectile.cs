using System;
using System.Collections.Generic;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// How a shot looks in flight, for weapons and NPCs alike: kind 0 arrow, 1 bullet, 2 bolt,
/// 3 stone, 4 a model (the template), 5 a spell ball. An element or colour adds its glow, a light
/// and a trail. The object comes back inactive, without colliders, for the caller to place and
/// switch on.
/// </summary>
internal static class ProjectileVisuals
{
    /// <summary>
    /// Part sizes are in metres at scale 1; the whole root is scaled afterwards, never below 0.05.
    /// </summary>
    internal static GameObject Create(int kind, GameObject template, float scale, string element, string hex, int layer)
    {
        var root = new GameObject("ForgeProjectile");
        // The root is built inactive, so no component runs and no trail is drawn before the caller
        // places it.
        root.SetActive(false);
        root.layer = layer;
        // Tinted means a known element or a readable colour; otherwise each kind keeps its plain
        // colour.
        bool tinted = ForgeVfx.Find(element) != null || ForgeVfx.Parse(hex) != null;
        var (glow, dark, spark) = ForgeVfx.Colors(element, hex);
        switch (kind)
        {
            case 1: Part(root, PrimitiveType.Capsule, new Vector3(0.03f, 0.03f, 0.08f), Vector3.zero, tinted ? glow : new Color(0.85f, 0.7f, 0.3f)); break;
            case 2: Part(root, PrimitiveType.Cube, new Vector3(0.04f, 0.04f, 0.35f), Vector3.zero, tinted ? glow : new Color(0.4f, 0.3f, 0.2f)); break;
            case 3: Part(root, PrimitiveType.Sphere, Vector3.one * 0.09f, Vector3.zero, tinted ? glow : new Color(0.45f, 0.43f, 0.4f)); break;
            // Kind 4 without a template falls through to the default arrow.
            case 4 when template != null:
            {
                var model = UnityEngine.Object.Instantiate(template, root.transform, false);
                model.SetActive(true);
                model.transform.localPosition = Vector3.zero;
                // Colliders and bodies are removed from the copy, so the shot moves only through
                // its own code and meets nothing physically.
                foreach (var c in model.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
                foreach (var rb in model.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
                break;
            }
            case 5:
                Part(root, PrimitiveType.Sphere, Vector3.one * 0.22f, Vector3.zero, glow);
                Part(root, PrimitiveType.Sphere, Vector3.one * 0.12f, Vector3.zero, dark);
                break;
            // Covers kind 0 and every unknown kind.
            default:
                // An arrow: a thin shaft with a darker head at the front.
                Part(root, PrimitiveType.Cube, new Vector3(0.02f, 0.02f, 0.6f), Vector3.zero, new Color(0.55f, 0.4f, 0.25f));
                Part(root, PrimitiveType.Cube, new Vector3(0.05f, 0.05f, 0.08f), new Vector3(0f, 0f, 0.32f), tinted ? glow : new Color(0.3f, 0.3f, 0.32f));
                break;
        }
        root.transform.localScale = Vector3.one * Mathf.Max(0.05f, scale);
        // Set after all parts exist, since CreatePrimitive and Instantiate bring their own layers.
        foreach (var t in root.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        if (tinted || kind == 5)
        {
            var light = root.AddComponent<Light>();
            light.color = glow;
            // 3 m of range at scale 1, never below 1.5 m.
            light.range = 3f * Mathf.Max(0.5f, scale);
            light.intensity = 1.5f;
        }
        if (tinted || kind == 1 || kind == 5)
        {
            var trailGo = new GameObject("ForgeTrail");
            trailGo.layer = layer;
            trailGo.transform.SetParent(root.transform, false);
            var trail = trailGo.AddComponent<TrailRenderer>();
            // Bullets get a short, thin streak; all others a 0.35 s trail, 0.12 wide at scale 1.
            trail.time = kind == 1 ? 0.08f : 0.35f;
            trail.startWidth = (kind == 1 ? 0.02f : 0.12f) * Mathf.Max(0.2f, scale);
            trail.endWidth = 0f;
            var c = tinted || kind == 5 ? glow : new Color(1f, 0.9f, 0.6f);
            trail.startColor = c;
            trail.endColor = new Color(c.r, c.g, c.b, 0f);
            trail.sharedMaterial = ForgeVfx.Solid(c);
        }
        return root;
    }

    private static void Part(GameObject root, PrimitiveType type, Vector3 size, Vector3 pos, Color color)
    {
        var go = GameObject.CreatePrimitive(type);
        // The primitive's collider goes, so the visuals have nothing solid.
        UnityEngine.Object.Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = ForgeVfx.Solid(color);
    }
}

/// <summary>
/// A weapon's shot in flight. Every client flies its own copy from the same start; only the
/// shooter's copy (<c>mine</c>) reports hits, through the weapon's hit RPC, so a hit counts once.
/// </summary>
internal sealed class ForgeProjectile : MonoBehaviour
{
    private ForgeWeapon _weapon;
    private Character _shooter;
    private Vector3 _velocity;
    private bool _mine;
    /// <summary>
    /// Seconds until an unhit shot is removed.
    /// </summary>
    private float _life = 8f;

    internal static ForgeProjectile Spawn(ForgeWeapon weapon, Vector3 origin, Vector3 velocity, bool mine, Character shooter)
    {
        if (weapon == null) return null;
        var go = ProjectileVisuals.Create(weapon.Projectile, weapon.ProjectileTemplate, weapon.ProjectileScale,
            weapon.Element, weapon.ColorHex, weapon.gameObject.layer);
        // A zero velocity faces world forward, because LookRotation needs a non-zero direction.
        go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(velocity.sqrMagnitude > 0.0001f ? velocity : Vector3.forward));
        var p = go.AddComponent<ForgeProjectile>();
        p._weapon = weapon;
        p._shooter = shooter;
        p._velocity = velocity;
        p._mine = mine;
        // Switched on only after the fields are set, so Update never runs with them empty.
        go.SetActive(true);
        return p;
    }

    /// <summary>Everything solid along the ray up to <paramref name="distance"/>, nearest first (triggers left out).</summary>
    internal static RaycastHit[] SortedHits(Vector3 origin, Vector3 dir, float distance)
    {
        // RaycastAll returns hits in no set order, hence the sort by distance.
        var hits = Physics.RaycastAll(origin, dir, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    private void Update()
    {
        _life -= Time.deltaTime;
        // A destroyed weapon ends the shot, since gravity, damage and effects are read from it.
        if (_life <= 0f || _weapon == null) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;
        Vector3 pos = transform.position;
        // The position moves with the velocity from before this frame's gravity.
        Vector3 next = pos + _velocity * dt;
        _velocity += ForgeUp.AccelAt(pos) * _weapon.Gravity * dt;
        Vector3 step = next - pos;
        float len = step.magnitude;
        // A zero-length step casts nothing.
        if (len > 1e-5f)
            foreach (var hit in SortedHits(pos, step / len, len))
            {
                var ch = hit.collider.GetComponentInParent<Character>();
                // The shooter and the weapon itself are flown through.
                if (ch != null && ch == _shooter) continue;
                if (hit.collider.GetComponentInParent<Item>() == _weapon.HeldItem) continue;
                // The first hit not skipped ends the shot; the position is not advanced.
                Hit(hit, ch);
                return;
            }
        transform.position = next;
        if (_velocity.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(_velocity);
    }

    private void Hit(RaycastHit hit, Character target)
    {
        Vector3 dir = _velocity.sqrMagnitude > 0.0001f ? _velocity.normalized : transform.forward;
        // Only the shooter's copy deals damage; the other copies show the impact only.
        if (_mine)
        {
            var attacker = _shooter != null ? _shooter : _weapon.Attacker();
            if (target != null)
            {
                // Only character hits pass the team rules; anything else goes to the NPCs by
                // collider.
                if (TeamRules.AllowsHit(attacker, target, _weapon.HitKind(), "forge.weapon.ranged"))
                    _weapon.SendHit(target, dir, hit.point, ForgeWeapon.IsHead(hit.collider) ? _weapon.Headshot : 1f);
            }
            else
                Npc.NpcManager.HitCollider(hit.collider, _weapon.Damage, dir, _weapon.Knockback, attacker);
        }
        // Without a usable normal, the effect faces back along the flight.
        Vector3 normal = hit.normal.sqrMagnitude > 0.01f ? hit.normal : -dir;
        // A 0.02 m offset lifts the effect off the surface. Its size is the square root of the
        // projectile scale: 4 gives 2, and 0.05 gives about 0.22.
        ForgeVfx.Impact(_weapon.ImpactKind, _weapon.Element, _weapon.ColorHex, hit.point + normal * 0.02f, normal, null,
            gameObject.layer, Mathf.Sqrt(Mathf.Max(0.05f, _weapon.ProjectileScale)));
        // Trails are detached before the shot is destroyed, so they fade in place.
        ForgeVfx.Detach(gameObject, null);
        Destroy(gameObject);
    }
}
