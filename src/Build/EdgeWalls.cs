using UnityEngine;
using LorviNex.Format;

namespace LorviNex.Build
{
    // Die Randwände (Misc/EdgeWalls) des Spiels.
    //
    // ENTSCHEIDUNG: eine gesetzte Vorgabe (base.edgeWalls) gilt immer. Bei Biomen
    // sind die Wände aus. Sonst entscheidet der Inhalt – ragt ein Gelände oder ein
    // Spawnpunkt in die Wand, wird abgeschaltet; ragt nichts hinein, bleiben sie an.
    // Die Entscheidung wird im Protokoll genannt.
    internal static class EdgeWalls
    {
        private static Transform _root;

        internal static void Apply(PeakMap map, BuildReport report)
        {
            var root = Find();
            if (root == null) return;
            var walls = root.GetComponentsInChildren<BoxCollider>(true);
            if (walls.Length == 0) return;
            bool on;
            string why;
            // An explicit setting in the map wins even over biome maps.
            if (map?.Base?.EdgeWalls is bool forced) { on = forced; why = "base.edgeWalls"; }
            else if (map != null && map.IsBiome) { on = false; why = "Biom"; }
            else
            {
                var crossing = Crossing(map, walls);
                on = crossing == null;
                why = crossing == null ? "automatisch – die Karte bleibt im Korridor" : "automatisch – " + crossing;
            }
            // Only the colliders are switched; the wall objects themselves stay as they are.
            foreach (var w in walls) w.enabled = on;
            Plugin.Log.LogInfo($"[Forge] Randwände des Spiels {(on ? "an" : "aus")} ({why}).");
        }

        // Sucht Misc/EdgeWalls – zuerst über den Pfad, sonst über alle (auch
        // inaktiven) Transforms.
        private static Transform Find()
        {
            // The cached root goes null once Unity destroys it, so a new scene triggers a new
            // search.
            if (_root != null) return _root;
            var go = GameObject.Find("Misc/EdgeWalls");
            if (go == null)
                foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (t.name == "EdgeWalls" && t.parent != null && t.parent.name == "Misc") { go = t.gameObject; break; }
            _root = go != null ? go.transform : null;
            return _root;
        }

        // Erster Grund, warum die Randwand aus ist, genannt für das Protokoll;
        // null, wenn keiner – dann bleibt sie an.
        private static string Crossing(PeakMap map, BoxCollider[] walls)
        {
            if (map == null) return null;
            var spawns = map.Spawns?.Points;
            for (int i = 0; i < (map.Terrain?.Count ?? 0); i++)
            {
                var t = map.Terrain[i];
                if (t?.Origin == null || t.Origin.Length < 3 || t.Size == null || t.Size.Length < 2) continue;
                // Half-extent from vertex count minus one: 65 vertices at 2 m spacing give 64 m,
                // so 32 m either side.
                float hx = Mathf.Max(0, t.Size[0] - 1) * t.CellSize * 0.5f;
                float hz = Mathf.Max(0, t.Size[1] - 1) * t.CellSize * 0.5f;
                if (t.Rot != null && t.Rot.Length >= 3 &&
                    (Mathf.Abs(t.Rot[0]) > 0.01f || Mathf.Abs(t.Rot[1]) > 0.01f || Mathf.Abs(t.Rot[2]) > 0.01f))
                    hx = hz = Mathf.Sqrt(hx * hx + hz * hz) + Mathf.Abs(t.Thickness); // Rotation kann die Ecken aus dem Grundquadrat drehen
                if (Reaches(walls, t.Origin[0] - hx, t.Origin[0] + hx, t.Origin[2] - hz, t.Origin[2] + hz))
                    return $"Gelände '{t.Id}' reicht in die Randwand";
            }
            for (int i = 0; i < (spawns?.Count ?? 0); i++)
            {
                var pos = spawns[i]?.Pos;
                // A spawn point is tested as a degenerate box at its X/Z position.
                if (pos != null && pos.Length >= 3 && Reaches(walls, pos[0], pos[0], pos[2], pos[2]))
                    return $"Spawnpunkt {i + 1} liegt in oder hinter der Randwand";
            }
            return null;
        }

        // Berührt der Horizontalbereich (X/Z) irgendeine Wand?
        private static bool Reaches(BoxCollider[] walls, float minX, float maxX, float minZ, float maxZ)
        {
            foreach (var w in walls)
            {
                var b = WorldBounds(w);
                // Which side counts depends on the wall's sign: for a wall at positive X,
                // everything past its inner edge counts as reaching it, including points behind
                // it.
                bool depth = b.size.x <= b.size.z; // dünne Achse = Tiefe (Wandrichtung)
                if (depth
                    ? (maxZ >= b.min.z && minZ <= b.max.z) && (b.center.x > 0 ? maxX > b.min.x : minX < b.max.x)
                    : (maxX >= b.min.x && minX <= b.max.x) && (b.center.z > 0 ? maxZ > b.min.z : minZ < b.max.z))
                    return true;
            }
            return false;
        }

        private static Bounds WorldBounds(BoxCollider c)
        {
            var t = c.transform;
            // The bounds start at the transformed center, because Encapsulate on an empty Bounds
            // would keep the origin.
            var b2 = new Bounds(t.TransformPoint(c.center), Vector3.zero);
            var h = c.size * 0.5f;
            // All eight corners are transformed, so the box stays correct for rotated or scaled
            // walls.
            for (int i = 0; i < 8; i++)
                b2.Encapsulate(t.TransformPoint(
                    c.center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b2;
        }
    }
}
