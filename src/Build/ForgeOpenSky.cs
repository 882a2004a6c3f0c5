using LorviNex.Net;
using UnityEngine;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>Constraint „Oben frei": über dem Auftreffpunkt (um offset entlang der Normale angehoben)
    /// darf bis zur Reichweite up kein Gelände liegen. inverted verlangt das Gegenteil. radial prüft
    /// entlang der lokalen Aufwärtsrichtung zur Kugelmitte center, sonst senkrecht nach oben.</summary>
    public class ForgeOpenSky : PropSpawnerConstraint
    {
        /// <summary>
        /// Ray length in metres; terrain farther away than this counts as open sky.
        /// </summary>
        public float up = 600f;
        /// <summary>
        /// Lifting the start off the surface keeps the ray from hitting the surface it started on.
        /// </summary>
        public float offset = 0.6f;
        public bool inverted;
        public bool radial;
        public Vector3 center;

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            var origin = spawnData.pos + spawnData.normal * offset;
            // In radial mode "up" points away from center, so on a round planet the test follows
            // the local surface.
            var dir = radial ? ForgePlanetSpawner.UpAt(center, spawnData.pos) : Vector3.up;
            var hit = Physics.Raycast(origin, dir, up, ForgeMasks.Terrain, QueryTriggerInteraction.Ignore);
            // inverted reverses the result, so a spawn then needs something overhead.
            return inverted ? hit : !hit;
        }

        public override void ShowGizmos(Transform transform) { }
    }
}
