using UnityEngine;

namespace LorviNex.Build.Items;

/// <summary>
/// A test shot in the item editor's preview: the projectile as it will look, fired from the muzzle
/// along the held forward with the shot's speed, gravity, spread and pellets, flying in the preview
/// stage's own space until it has gone a little way, then ending in its impact.
/// </summary>
internal sealed class ItemPreviewShot : MonoBehaviour
{
    /// <summary>How far a preview shot flies before it ends.</summary>
    internal const float Reach = 12f;

    private Vector3 _velocity;
    private float _gravity, _travelled;
    private RangedDef _rd;

    /// <summary>Fires <paramref name="rd"/> below <paramref name="stage"/> from <paramref name="muzzle"/> along
    /// <paramref name="forward"/> (both in the stage's space); <paramref name="template"/> is a model projectile's look.</summary>
    internal static void Fire(Transform stage, RangedDef rd, Vector3 muzzle, Vector3 forward, GameObject template)
    {
        if (stage == null || rd == null) return;
        int kind = System.Array.IndexOf(new[] { RangedDef.Arrow, RangedDef.Bullet, RangedDef.Bolt, RangedDef.Stone, RangedDef.Model, RangedDef.Spell }, rd.Projectile);
        if (kind < 0) kind = 0;
        var dir = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        var rot = Quaternion.LookRotation(dir);
        int layer = stage.gameObject.layer;
        ForgeVfx.Muzzle(rd.EffectiveMuzzle, rd.Element, rd.Color ?? "", stage.TransformPoint(muzzle), stage.rotation * rot, stage, layer);
        for (int i = 0; i < Mathf.Max(1, rd.Pellets); i++)
        {
            var d = dir;
            if (rd.Spread > 0f)
                d = rot * (Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.forward)
                           * Quaternion.AngleAxis(Random.Range(0f, rd.Spread), Vector3.right) * Vector3.forward);
            var go = ProjectileVisuals.Create(kind, template, rd.ProjectileScale, rd.Element, rd.Color ?? "", layer);
            go.transform.SetParent(stage, false);
            go.transform.localPosition = muzzle;
            go.transform.localRotation = Quaternion.LookRotation(d);
            var shot = go.AddComponent<ItemPreviewShot>();
            // The preview is small; the shot keeps its look of speed at a tenth, so it can be followed.
            shot._velocity = d * rd.Speed * 0.1f;
            shot._gravity = rd.Gravity;
            shot._rd = rd;
            go.SetActive(true);
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        _velocity += Vector3.down * (9.81f * 0.1f * _gravity * dt);
        var step = _velocity * dt;
        transform.localPosition += step;
        _travelled += step.magnitude;
        if (_velocity.sqrMagnitude > 0.0001f) transform.localRotation = Quaternion.LookRotation(_velocity);
        if (_travelled < Reach) return;
        var parent = transform.parent;
        ForgeVfx.Impact(_rd.EffectiveImpact, _rd.Element, _rd.Color ?? "", transform.position, -transform.forward, parent,
            gameObject.layer, Mathf.Sqrt(Mathf.Max(0.05f, _rd.ProjectileScale)));
        ForgeVfx.Detach(gameObject, parent);
        Destroy(gameObject);
    }
}
