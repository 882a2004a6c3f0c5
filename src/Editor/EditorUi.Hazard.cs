/*
 * Draws the editor controls for a spherical hazard zone: a radius slider that writes a uniform
 * three-axis size, a button that moves the sphere's center onto the nearest planet, and a usage
 * hint. Both edits end in Change with zoneType set.
 */
using UnityEngine;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Editor
{
    internal sealed partial class EditorUi
    {
        private void InZoneSphere(HazardSpec h, float radius)
        {
            float nr = Slider(Loc.Tr("Radius", "Radius"), radius, 0.5f, 1000f, "m");
            // Size is only rewritten when the slider value actually moved, so an untouched slider
            // reports no change.
            if (!Mathf.Approximately(nr, radius))
            {
                // Size holds the diameter, snapped to 0.5 m: radius 3.1 gives round(12.4)/2 = 6,
                // and radius 0.5 gives 0.5, raised to 1.
                float s = Mathf.Max(1f, Mathf.Round(nr * 2f * 2f) / 2f); // ganze/halbe Meter, min. 1 m
                h.Size = new[] { s, s, s };
                Change(true, false, zoneType: true);
            }
            if (Button(Loc.Tr("Auf Planeten-Mitte setzen", "Snap to planet center"), Btn.Normal, IconId.Sparkle,
                Loc.Tr("Setzt die Mitte der Kugel auf das nächste Schwerkraftfeld (Planet) – der Radius bleibt. Für eine Hülle um den Planeten: Kälte, Nebel, Musik, Himmel …",
                       "Moves the sphere's center to the nearest gravity field (planet) – the radius stays. For a shell around the planet: cold, fog, music, sky …"), 28))
            {
                // The lookup and the position write run inside the callback handed to Later, not
                // during the button check.
                Later(() =>
                {
                    // Without a planet the message is shown and Pos stays unchanged.
                    if (!NearestPlanetCenter(TerrainBuilder.Vec(h.Pos), out var c))
                    { EditorSession.Say(Loc.Tr("Kein Schwerkraftfeld (Planet) auf der Karte.", "No gravity field (planet) on the map."), 4f, true); return; }
                    h.Pos = new[] { c.x, c.y, c.z };
                    Change(true, false, zoneType: true);
                    EditorSession.Say(Loc.Tr("Kugel auf die Planeten-Mitte gesetzt.", "Sphere snapped to the planet center."), 3f, true);
                });
            }
            Hint(Loc.Tr("Kugel um die Position; wirkt auf Spieler darin, der weiche Rand zählt von der Oberfläche nach innen. In der Welt: Radius-Griffe ziehen (Mitte bleibt, Strg = 0,5-m-Raster), 4 oder Umschalt+Rad = größer/kleiner. Drehen hat keine Wirkung.",
                         "Sphere around the position; affects players inside, the soft edge counts inward from the surface. In the world: drag the radius handles (center stays, Ctrl = 0.5 m grid), 4 or Shift+wheel = bigger/smaller. Rotating has no effect."));
        }
    }
}
