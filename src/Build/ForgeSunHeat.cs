using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Sonnenhitze über einem Gebiet: wer darin tagsüber in der Sonne steht, bekommt alle
    /// <see cref="Rate"/> Sekunden <see cref="Amount"/> Hitze. Was zwischen Figur und Sonne liegt
    /// (Fels, Dach, Sonnenschirm, Gleiter), schattet ab.
    /// </summary>
    internal sealed class ForgeSunHeat : MonoBehaviour
    {
        internal Bounds Area;
        /// <summary>World x, z pairs; null for the whole box.</summary>
        internal float[] Outline;
        internal float Rate = 1f;
        internal float Amount = 0.01f;

        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + Mathf.Max(0.05f, Rate);
            var dnm = DayNightManager.instance;
            if (dnm == null || dnm.sun == null || !dnm.isDay) return;
            Vector3 toSun = -dnm.sun.transform.forward;
            // A sun at or under the horizon warms nobody.
            if (toSun.y <= 0.02f) return;
            foreach (Character c in Character.AllCharacters)
            {
                if (c == null || c.data == null || c.data.dead || !c.IsLocal) continue;
                Vector3 at = c.Center;
                if (!Area.Contains(at)) continue;
                if (Outline != null && Outline.Length >= 6 && !ForgePolygonMask.Contains(Outline, at.x, at.z)) continue;
                if (InShade(c, at + Vector3.up * 0.8f, toSun)) continue;
                c.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, Amount);
            }
        }

        /// <summary>Does anything but the character itself lie between its head and the sun?</summary>
        private static bool InShade(Character c, Vector3 head, Vector3 toSun)
        {
            foreach (RaycastHit hit in Physics.RaycastAll(head, toSun, 400f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider != null && !hit.collider.transform.IsChildOf(c.transform)) return true;
            return false;
        }
    }
}
