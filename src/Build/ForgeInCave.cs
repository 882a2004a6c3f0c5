using System;
using System.Linq;
using Photon.Pun;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Build
{
    /// Soll das Requisit innerhalb eines Felsens liegen — auf dem Boden, an der Decke
    /// oder an der Wand einer Höhle?
    ///
    /// Die Richtung entscheidet die Flächennormale (bei `radial` bezogen auf die Aufwärts-
    /// richtung um `center`): Boden ab 0,55 nach oben, Decke ab 0,55 nach unten, Wand
    /// dazwischen. Danach muss der Punkt mehr als 1 m tief in der Hülle eines Kartenfelsens
    /// stecken.
    public class ForgeInCave : PropSpawnerConstraint
    {
        public string kind = "floor";
        public bool radial;
        public Vector3 center;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            // With radial, "up" is measured against the up direction at the point around center;
            // otherwise world Y is used.
            float up = radial
                ? Vector3.Dot(spawnData.normal, ForgePlanetSpawner.UpAt(center, spawnData.pos))
                : spawnData.normal.y;

            switch (kind)
            {
                // 0.55 splits the range: floor needs up >= 0.55, ceiling up <= -0.55, wall
                // strictly between. Any other kind skips the direction test.
                case "floor":   if (up < 0.55f) return false; break;
                case "ceiling": if (up > -0.55f) return false; break;
                case "wall":    if (Mathf.Abs(up) >= 0.55f) return false; break;
            }

            PeakMap p = RuntimeGenerator.ActiveMap;
            // Without map rocks no point can be in a cave, so the prop is rejected.
            if (p?.Rocks == null) return false;

            foreach (RockSpec r in p.Rocks)
            {
                if (r == null || r.Pos == null || r.Size == null || r.Size.Length < 3) continue;

                Bounds b = new Bounds(
                    new Vector3(r.Pos[0], r.Pos[1], r.Pos[2]),
                    new Vector3(r.Size[0], r.Size[1], r.Size[2]));

                // The point must sit more than 1 m inside the hull of a map rock; one such rock is
                // enough.
                if (b.Contains(spawnData.pos) && RockBuilder.HullDistance(r, spawnData.pos) < -1.0f) return true;
            }
            return false;
        }

        public override void ShowGizmos(Transform transform) { }
    }
}
