using UnityEngine;

namespace LorviNex.Build;

/// <summary>
/// Prop spawner constraint that rejects placements whose hit lands on a prop.
/// </summary>
public class ForgeAvoidProps : PropSpawnerConstraint
{
    /// <summary>
    /// A hit on a prop fails the constraint, so that placement is rejected.
    /// </summary>
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData) => !ForgeScatterLayers.IsProp(spawnData.hit);

    public override void ShowGizmos(Transform transform) { }
}
