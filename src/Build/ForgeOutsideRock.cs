using System;
using System.Linq;
using Photon.Pun;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Build
{
    /// Steht ein Requisit wirklich außerhalb eines Felsens?
    ///
    /// Für lebende Felsen gilt die Regel `Hüllen-Distanz < -(Rough + Cell)`, Cell auf
    /// 0,5 bis 4 begrenzt. Für die Felsen der Karte gilt sie nur mit `tolerant`; sonst
    /// sperrt schon jeder Punkt innerhalb der Hülle.
    public class ForgeOutsideRock : PropSpawnerConstraint
    {
        public bool tolerant;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            PeakMap p = RuntimeGenerator.ActiveMap;

            foreach (ForgeCustomRock live in ForgeCustomRock.Live)
            {
                if (live == null) continue;
                RockSpec spec = CustomRocks.SpecOf(live.rockId);
                if (spec == null) continue;

                // The hull distance must be below minus (roughness + clamped cell); e.g. Rough
                // 0.3, Cell 0.2 gives -(0.3 + 0.5) = -0.8. Negative Rough counts as 0.
                float rangeLocal = -(Mathf.Max(0f, spec.Rough) + Mathf.Clamp(spec.Cell, 0.5f, 4f));
                if (CustomRocks.HullDistance(live, spawnData.pos) < rangeLocal) return false;
            }

            // Live rocks are checked first, so a map without rocks still rejects points inside a
            // live rock.
            if (p?.Rocks == null) return true;

            foreach (RockSpec r in p.Rocks)
            {
                if (r == null || r.Pos == null || r.Size == null || r.Size.Length < 3) continue;

                Bounds b = new Bounds(
                    new Vector3(r.Pos[0], r.Pos[1], r.Pos[2]),
                    new Vector3(r.Size[0], r.Size[1], r.Size[2]));

                // With tolerant off the limit is 0, so any point inside the hull blocks; tolerant
                // applies the same allowance as for live rocks.
                float rangeLocal = tolerant ? -(Mathf.Max(0f, r.Rough) + Mathf.Clamp(r.Cell, 0.5f, 4f)) : 0f;
                // The bounds test runs first, so the hull distance is only computed for points
                // inside the box.
                if (b.Contains(spawnData.pos) && RockBuilder.HullDistance(r, spawnData.pos) < rangeLocal) return false;
            }
            return true;
        }

        public override void ShowGizmos(Transform transform) { }
    }
}
