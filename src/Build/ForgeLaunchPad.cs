/*
 * Turns placed objects into launch pads that fling the local player when a foot or the hip is on
 * their top face, and passes launch settings to scout cannons instead. Attach routes a spec: a
 * child ScoutCannon goes to ConfigureCannon, an object with a PhotonView is refused with a report
 * warning, and anything else gets a pad with its ability and local bounds. Enabled pads sit in the
 * static All set and cannons in MapCannons, and ForgeLaunchPreview reads both on each refresh.
 * Update polls the local character every frame, tests contact against a padded box over the top
 * face, and fires through ForgeLaunch behind a 0.6 s cooldown and an arm/rearm latch.
 */
namespace LorviNex.Build
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json.Linq;
    using Photon.Pun;
    using UnityEngine;
    using LorviNex.Build.Items;
    using LorviNex.Editor;
    using LorviNex.Format;

    /// <summary>
    /// Abschussplatte: ein festes Objekt, das den lokalen Spieler beim Betreten nach oben
    /// (oder im eingestellten Winkel) schleudert. Scout-Kanonen bekommen stattdessen ihre Werte.
    /// </summary>
    internal sealed class ForgeLaunchPad : MonoBehaviour
    {
        /// <summary>
        /// OnEnable adds a pad and OnDisable removes it, so this set holds only enabled pads; the
        /// preview iterates it.
        /// </summary>
        internal static readonly HashSet<ForgeLaunchPad> All = new HashSet<ForgeLaunchPad>();
        /// <summary>
        /// Keeps each cannon's spec so the preview can rerun ConfigureCannon after edits; the
        /// preview removes destroyed cannons from it.
        /// </summary>
        internal static readonly Dictionary<ScoutCannon, LaunchSpec> MapCannons = new Dictionary<ScoutCannon, LaunchSpec>();
        /// <summary>
        /// Parts probed for contact; a missing part is skipped, and any single part inside the
        /// window counts.
        /// </summary>
        private static readonly BodypartType[] Feet = { BodypartType.Foot_L, BodypartType.Foot_R, BodypartType.Hip };

        internal LaunchSpec Spec;
        internal AbilityDef Def;
        internal Bounds Local;
        /// <summary>
        /// Earliest Time.time at which the next launch may fire.
        /// </summary>
        private float _next;
        /// <summary>
        /// Looked up lazily; _gateLooked stops a missing gate from being searched for again on
        /// every frame.
        /// </summary>
        private ForgeFlagGate _gate;
        private bool _gateLooked;
        /// <summary>
        /// False after a launch until every probed part has left the top.
        /// </summary>
        private bool _armed = true;
        /// <summary>
        /// Asks Update to re-evaluate the armed state from the current contact, set on enable and
        /// while hidden.
        /// </summary>
        private bool _rearm = true;

        internal static void Attach(GameObject go, LaunchSpec spec, BuildReport report, string prefab)
        {
            if (!go || spec == null) return;
            ScoutCannon cannon = go.GetComponentInChildren<ScoutCannon>(true);
            if (cannon) { ConfigureCannon(cannon, spec); return; }
            if (go.GetComponentInChildren<PhotonView>(true))
            {
                report?.Warn("'" + prefab + "': „launch“ gilt nur für feste Objekte und die Scout-Kanone – ignoriert.");
                return;
            }
            // Reuses an existing pad, so a repeated Attach updates it instead of stacking
            // components.
            ForgeLaunchPad pad = go.GetComponent<ForgeLaunchPad>() ?? go.AddComponent<ForgeLaunchPad>();
            pad.Spec = spec;
            pad.Def = ForgeLaunch.ToAbility(spec, false);
            pad.Local = CustomItems.BoundsIn(go.transform, go);
            // Degenerate bounds (squared size under 1e-6) fall back to a 1 m cube at the pivot, so
            // Touching still has a box to test.
            if (pad.Local.size.sqrMagnitude < 1e-6f) pad.Local = new Bounds(Vector3.zero, Vector3.one);
            ForgeLaunchPreview.Ensure();
        }

        internal static void ConfigureCannon(ScoutCannon cannon, LaunchSpec spec)
        {
            AbilityDef def = ForgeLaunch.ToAbility(spec, true);
            ForgeItemNet.RegisterCannon(cannon, def);
            MapCannons[cannon] = spec;
            Transform mdl = cannon.transform.Find("Cannon");
            // Pitches the barrel: a missing angle becomes 45°, is clamped to 0–89, and is negated
            // because a negative rotation about X tilts the forward axis upward.
            if (mdl) mdl.localEulerAngles = new Vector3(-Mathf.Clamp(spec.Angle ?? 45f, 0f, 89f), 0f, 0f);
            ForgeLaunchPreview.Ensure();
        }

        /// <summary>
        /// With no spec or angle, 90° is used.
        /// </summary>
        internal Vector3 Dir => ForgeLaunch.Direction(transform, Spec?.Angle ?? 90f);

        /// <summary>Mitte der Oberseite, 1 m darüber.</summary>
        internal Vector3 Top =>
            transform.TransformPoint(new Vector3(Local.center.x, Local.max.y, Local.center.z)) + transform.up * 1f;

        private void OnEnable()
        {
            All.Add(this);
            _rearm = true;
        }

        private void OnDisable() => All.Remove(this);

        /// <summary>Von einem Flaggen-Tor ausgeblendet?</summary>
        internal bool Hidden
        {
            get
            {
                if (!_gateLooked)
                {
                    _gate = GetComponentInParent<ForgeFlagGate>();
                    _gateLooked = true;
                }
                // A missing or destroyed gate counts as not hidden.
                return _gate && _gate.Hidden;
            }
        }

        private void Update()
        {
            if (ForgeMotion.Paused || Spec == null) return;
            Character c = Character.localCharacter;
            if (!c || !c.data || c.data.dead || c.refs?.ragdoll == null) return;
            // While hidden, rearm stays requested, so a player already standing there when the pad
            // reappears is not launched.
            if (Hidden) { _rearm = true; return; }
            // Warping leaves the armed state untouched.
            if (c.warping) return;

            bool touching = Touching(c);
            // Wer schon auf der Platte steht, wenn sie auftaucht, wird erst nach dem Absteigen scharf.
            if (_rearm)
            {
                _rearm = false;
                _armed = !touching;
            }
            // Example: a launch at t=10 sets _next to 10.6; stepping off and back on at 10.3
            // re-arms the pad, but it only fires again from 10.6.
            if (touching && _armed && Time.time >= _next)
            {
                _armed = false;
                _next = Time.time + 0.6f;
                // The velocity is the pad direction scaled by the ability's force.
                ForgeLaunch.FireLocal(c, Dir * Def.Force, Def);
                return;
            }
            // Only stepping off re-arms; the early return after firing keeps the pad disarmed
            // while contact lasts.
            if (!touching) _armed = true;
        }

        /// <summary>Zustand als JSON, für die Fehlersuche.</summary>
        internal JObject Describe(Character c)
        {
            Vector3 pos = transform.position;
            JObject o = new JObject
            {
                ["name"] = name,
                ["pos"] = new JArray(Math.Round(pos.x, 2), Math.Round(pos.y, 2), Math.Round(pos.z, 2)),
                ["enabled"] = isActiveAndEnabled,
                ["hidden"] = Hidden,
                ["armed"] = _armed,
                ["rearm"] = _rearm,
                ["force"] = Def?.Force ?? 0f,
            };
            ForgeTag tag = GetComponent<ForgeTag>();
            // -1 marks an object without a ForgeTag.
            o["tag"] = tag is null ? -1 : tag.index;
            if (c?.refs?.ragdoll == null) return o;

            o["touching"] = Touching(c);
            o["warping"] = c.warping;
            JArray parts = new JArray();
            Vector3 scale = transform.lossyScale;
            foreach (BodypartType type in Feet)
            {
                Bodypart part = c.GetBodypart(type);
                if (!part) continue;
                Vector3 lp = transform.InverseTransformPoint(part.transform.position);
                // Local offsets are turned into metres by the absolute axis scale. A positive
                // overTop means the part is above the top face, and a positive outX or outZ means
                // it is outside that side by that distance.
                float overTop = (lp.y - Local.max.y) * Mathf.Abs(scale.y);
                float outX = Mathf.Max(Local.min.x - lp.x, lp.x - Local.max.x) * Mathf.Abs(scale.x);
                float outZ = Mathf.Max(Local.min.z - lp.z, lp.z - Local.max.z) * Mathf.Abs(scale.z);
                parts.Add(new JObject
                {
                    ["part"] = type.ToString(),
                    ["overTop"] = Math.Round(overTop, 2),
                    ["outX"] = Math.Round(outX, 2),
                    ["outZ"] = Math.Round(outZ, 2),
                });
            }
            o["parts"] = parts;
            return o;
        }

        /// <summary>Steht ein Fuß (oder die Hüfte) auf der Oberseite? Toleranzen in Metern, auf lokal umgerechnet.</summary>
        private bool Touching(Character c)
        {
            Vector3 scale = transform.lossyScale;
            // The floor of 0.0001 keeps the divisions below finite on a zero scale.
            float sx = Mathf.Max(0.0001f, Mathf.Abs(scale.x));
            float sy = Mathf.Max(0.0001f, Mathf.Abs(scale.y));
            float sz = Mathf.Max(0.0001f, Mathf.Abs(scale.z));
            // The tolerances are 0.15 m sideways, 0.2 m below the top and 0.7 m above it,
            // converted to local units. Example: with a Y scale of 2, the window spans 0.1 local
            // units below the top to 0.35 above.
            float padX = 0.15f / sx;
            float padZ = 0.15f / sz;
            float below = 0.2f / sy;
            float above = 0.7f / sy;
            foreach (BodypartType type in Feet)
            {
                Bodypart part = c.GetBodypart(type);
                if (!part) continue;
                Vector3 lp = transform.InverseTransformPoint(part.transform.position);
                if (lp.x < Local.min.x - padX || lp.x > Local.max.x + padX) continue;
                if (lp.z < Local.min.z - padZ || lp.z > Local.max.z + padZ) continue;
                // Returns on the first part inside the window, so the order of Feet does not
                // change the result.
                if (lp.y >= Local.max.y - below && lp.y <= Local.max.y + above) return true;
            }
            return false;
        }
    }
}
