using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Der Schwerkraft-Rahmen an einem Punkt oder für eine Figur: aus der maßgeblichen
    /// Planeten-Zone (<see cref="ForgeEffectZone.PlanetUp(Vector3, out Vector3, out float, out bool)"/>)
    /// die Richtung gegen die Schwerkraft, ihre Stärke und – wo man auf dem Planeten laufen kann –
    /// das gedrehte Oben für Figur und Kamera. Außerhalb aller Felder ist es die Welt.
    /// </summary>
    internal static class ForgeGravityFrame
    {
        internal struct Frame
        {
            /// <summary>Inside a planet field.</summary>
            internal bool InField;
            /// <summary>The body stands along <see cref="Up"/> rather than world up.</summary>
            internal bool Active;
            /// <summary>Up for standing, walking and the camera.</summary>
            internal Vector3 Up;
            /// <summary>Against the pull of gravity.</summary>
            internal Vector3 GravityUp;
            /// <summary>World up turned onto <see cref="Up"/>.</summary>
            internal Quaternion Rot;
            /// <summary>Factor on the normal fall acceleration.</summary>
            internal float Strength;
        }

        internal static readonly Frame None = new Frame
        {
            InField = false, Active = false, Up = Vector3.up, GravityUp = Vector3.up, Rot = Quaternion.identity, Strength = 1f,
        };

        // Debug readouts of the planet camera (last frame's values).
        internal static float DbgPhysStep, DbgShake, DbgRagdoll;

        internal static Frame At(Vector3 p)
        {
            if (!ForgeEffectZone.HasPlanets || !ForgeEffectZone.PlanetUp(p, out Vector3 up, out float strength, out bool walk))
                return None;
            var f = new Frame { InField = true, GravityUp = up, Strength = strength };
            // On a planet one cannot walk on, gravity still pulls toward it but bodies stay upright.
            f.Up = walk ? up : Vector3.up;
            f.Active = walk && Vector3.Angle(up, Vector3.up) > 0.01f;
            f.Rot = f.Active ? Quaternion.FromToRotation(Vector3.up, f.Up) : Quaternion.identity;
            return f;
        }

        private static readonly Dictionary<Character, (int frame, Frame f)> ByCharacter = new();

        /// <summary>A character's frame at its centre, worked out once per frame.</summary>
        internal static Frame Of(Character c)
        {
            if (c == null || !ForgeEffectZone.HasPlanets) return None;
            int now = Time.frameCount;
            if (ByCharacter.TryGetValue(c, out var hit) && hit.frame == now) return hit.f;
            if (ByCharacter.Count > 64) ByCharacter.Clear();
            Frame f = At(c.Center);
            ByCharacter[c] = (now, f);
            return f;
        }

        /// <summary>Does gravity here differ from the world's: another direction or strength?</summary>
        internal static bool Pulls(Frame f) =>
            f.InField && (Vector3.Angle(f.GravityUp, Vector3.up) > 0.01f || Mathf.Abs(f.Strength - 1f) > 0.001f);

        internal static float AngleDeg(Quaternion a, Quaternion b) => Quaternion.Angle(a, b);

        private static Vector3 _camUp = Vector3.up;
        private static int _camFrame = -10;

        /// <summary>
        /// The camera's up, following <paramref name="target"/> at most 240° a second, so walking
        /// over a planet's rim does not snap the view. After a gap it jumps to the target.
        /// </summary>
        internal static Vector3 CameraUp(Vector3 target)
        {
            int now = Time.frameCount;
            if (now == _camFrame) return _camUp;
            if (now - _camFrame > 2) _camUp = target;
            else _camUp = Vector3.RotateTowards(_camUp, target, 240f * Mathf.Deg2Rad * Time.unscaledDeltaTime, 0f).normalized;
            _camFrame = now;
            return _camUp;
        }

        /// <summary>
        /// The turn still between the local character's frame and the camera's up;
        /// <paramref name="looking"/> while the camera is catching up with the frame.
        /// </summary>
        internal static Quaternion CameraOffset(out bool looking)
        {
            Frame f = Of(Character.localCharacter);
            Vector3 target = f.Active ? f.Up : Vector3.up;
            Vector3 cam = CameraUp(target);
            var offset = Quaternion.FromToRotation(target, cam);
            looking = Quaternion.Angle(offset, Quaternion.identity) > 0.05f;
            return looking ? offset : Quaternion.identity;
        }

        /// <summary>
        /// How much of the ragdoll camera to keep: all of it while the physics rotation is calm,
        /// down to none when it jumps 20° or more a frame (a body tumbling in a turned frame).
        /// </summary>
        internal static float SteadyWeight(float ragdollCam)
        {
            DbgRagdoll = ragdollCam;
            if (ragdollCam <= 0f) return 1f;
            return 1f - Mathf.InverseLerp(2f, 20f, DbgPhysStep);
        }

        /// <summary>The camera rotation toward the ragdoll's physics rotation by <paramref name="weight"/>.</summary>
        internal static Quaternion RagdollBlend(Quaternion q, Quaternion physicsRot, float weight) =>
            weight <= 0f ? q : Quaternion.Slerp(q, physicsRot, Mathf.Clamp01(weight));
    }
}
