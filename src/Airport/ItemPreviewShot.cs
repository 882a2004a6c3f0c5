using LorviNex.Build.Items;
using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// The item editor's test shot: the item's projectile, as a held shot shows it, flies from the
/// muzzle along the item's forward through the viewer's stage with the item's speed and gravity.
/// Only a picture: it hits nothing and is gone after a few seconds or once it has fallen well below
/// the stage.
/// </summary>
internal sealed class ItemPreviewShot : MonoBehaviour
{
    private const float Life = 3f;

    private Vector3 _velocity;
    private float _gravity;
    private float _life = Life;
    private float _floor;

    /// <summary>
    /// Fires one shot. <paramref name="muzzle"/> and <paramref name="forward"/> are in item space,
    /// which the stage's origin carries; <paramref name="template"/> is the model of a model
    /// projectile (null draws the kind's own shape).
    /// </summary>
    internal static ItemPreviewShot Fire(Transform stage, RangedDef rd, Vector3 muzzle, Vector3 forward, GameObject template)
    {
        if (stage == null || rd == null) return null;
        int kind = rd.Projectile == RangedDef.Model ? 4 : LorviNex.Npc.NpcProjectile.KindOf(rd.Projectile);
        var go = ProjectileVisuals.Create(kind, template, rd.ProjectileScale, rd.Element, rd.Color, stage.gameObject.layer);
        go.transform.SetParent(stage, false);
        Vector3 dir = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
        go.transform.localPosition = muzzle;
        go.transform.localRotation = Quaternion.LookRotation(dir);
        var shot = go.AddComponent<ItemPreviewShot>();
        shot._velocity = dir * Mathf.Max(1f, rd.Speed);
        shot._gravity = rd.Gravity;
        // The shot is dropped once it is 20 m under the muzzle.
        shot._floor = muzzle.y - 20f;
        go.SetActive(true);
        return shot;
    }

    private void Update()
    {
        // Unscaled, so the preview also plays while the game is paused under the Workshop.
        float dt = Time.unscaledDeltaTime;
        _life -= dt;
        var p = transform.localPosition + _velocity * dt;
        _velocity += Physics.gravity * _gravity * dt;
        transform.localPosition = p;
        if (_velocity.sqrMagnitude > 0.01f) transform.localRotation = Quaternion.LookRotation(_velocity);
        if (_life <= 0f || p.y < _floor) Destroy(gameObject);
    }
}
