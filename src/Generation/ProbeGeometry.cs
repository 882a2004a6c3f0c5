using UnityEngine;

namespace LorviNex.Generation;

/// <summary>
/// Mess-Geometrie für Flüge ohne Karte ([Probe] BuildProbe): Blöcke bekannter Höhe mitten im
/// Abtastbereich des Höhenfelds (<see cref="LorviNex.Export.TerrainProbe"/>), je einer genau auf
/// einem Rasterpunkt, sodass Basiskarte und Endstand sich nur an diesen Punkten unterscheiden —
/// um genau die Blockhöhe.
/// </summary>
internal static class ProbeGeometry
{
    internal const string RootName = "LorviNex_Probe";

    /// <summary>Blockhöhen in Metern, von West nach Ost.</summary>
    private static readonly float[] Heights = { 5f, 10f, 20f };

    internal static void Build(MapHandler mapHandler)
    {
        if (mapHandler == null) return;
        var parent = mapHandler.globalParent != null ? mapHandler.globalParent : mapHandler.transform;
        // A root left by an earlier build is replaced, so the blocks never stack up.
        var old = parent.Find(RootName);
        if (old != null) Object.Destroy(old.gameObject);

        // Same grid as TerrainProbe: step at least 1 m, points at min + k * step. The first block
        // sits on the grid point nearest the middle of the area, the others 3 steps apart, so two
        // untouched points lie between neighbours.
        float step = Mathf.Max(1f, Plugin.ProbeAreaStep.Value);
        float minX = Plugin.ProbeAreaMinX.Value, minZ = Plugin.ProbeAreaMinZ.Value;
        float midX = (minX + Plugin.ProbeAreaMaxX.Value) * 0.5f, midZ = (minZ + Plugin.ProbeAreaMaxZ.Value) * 0.5f;
        float x0 = minX + Mathf.Round((midX - minX) / step) * step;
        float z = minZ + Mathf.Round((midZ - minZ) / step) * step;

        int mask = LayerMask.GetMask("Terrain", "Map");
        int layer = LayerMask.NameToLayer("Map");
        var root = new GameObject(RootName).transform;
        root.SetParent(parent, false);
        int built = 0;
        for (int i = 0; i < Heights.Length; i++)
        {
            float x = x0 + i * 3f * step, h = Heights[i];
            // Like TerrainProbe's rays: from y 2500, 12000 m down. Without ground the block is left
            // out, since it would have no known base.
            if (!Physics.Raycast(new Vector3(x, 2500f, z), Vector3.down, out var hit, 12000f, mask, QueryTriggerInteraction.Ignore))
                continue;
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = $"Probe_{h:0}m";
            if (layer >= 0) block.layer = layer;
            block.transform.SetParent(root, false);
            // One step wide, so the block covers its grid point and none of the neighbours.
            block.transform.position = new Vector3(x, hit.point.y + h * 0.5f, z);
            block.transform.localScale = new Vector3(step, h, step);
            built++;
        }
        // The blocks must be seen by raycasts (the surface export) in the same frame.
        Physics.SyncTransforms();
        Plugin.Log.LogInfo($"[Forge] Mess-Geometrie: {built} von {Heights.Length} Blöcken ({string.Join("/", Heights)} m) ab x {x0:0.#}, z {z:0.#}, {step:0.#} m breit.");
    }
}
