/*
 * Harmony patches tagged "planet" wrap vanilla character, network-sync, camera, animation and
 * climbing methods. They redo the world-up maths against the character's gravity frame from
 * ForgeGravityFrame.Of. Most prefixes return true to let the original run when the frame is
 * inactive. When the frame is active, they write __result against the frame's Up and return false
 * to skip the original. Postfixes either adjust what the original did, using a __state captured by
 * the matching prefix, or return early. Every body is wrapped in a catch: a failing prefix returns
 * true and falls back to vanilla, while a failing postfix leaves vanilla's result untouched.
 */
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Everything below hooks vanilla code that works against world up and reroutes it to the
    /// character's own gravity frame. Each patch is gated per call on
    /// <see cref="ForgeGravityFrame.Of(Character)"/>, so normal surfaces keep vanilla behaviour.
    /// </summary>
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateVariablesFixed))]
    internal static class PlanetFallClockPatch
    {
        private static void Prefix(Character __instance, out Vector2 __state)
        {
            // Captures sinceGrounded and the grounded flag (1 or 0) before vanilla updates them,
            // so the postfix can compare against them.
            __state = new Vector2(__instance.data.sinceGrounded, __instance.data.isGrounded ? 1f : 0f);
        }

        // Vanilla counts the fall against world up. Where world up and the frame's gravity up
        // disagree about whether the character is falling, the counter is corrected by one step.
        private static void Postfix(Character __instance, Vector2 __state)
        {
            try
            {
                // A character that was grounded before the step needs no correction.
                if (__state.y > 0.5f) return;
                var frame = ForgeGravityFrame.Of(__instance);
                if (!ForgeGravityFrame.Pulls(frame)) return;

                var data = __instance.data;
                // Both tests pass when the character is under a second past grounded. Otherwise
                // cleared requires a world-y average velocity below -1, and inFrame requires
                // velocity below -1 along GravityUp.
                var cleared = __state.x < 1f || data.avarageVelocity.y < -1f;
                var inFrame = __state.x < 1f || Vector3.Dot(data.avarageVelocity, frame.GravityUp) < -1f;
                // Example: sinceGrounded 1.5, world y velocity -2 and no velocity along the
                // frame's up give cleared true and inFrame false, so one fixed step is subtracted.
                if (cleared != inFrame)
                    data.sinceGrounded += inFrame ? Time.fixedDeltaTime : -Time.fixedDeltaTime;
            }
            catch { }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterSyncer), "InterpolateRigPositions")]
    internal static class PlanetRemoteFollowPatch
    {
        // Measure where follow had put the body, then pull it to where the ghost is, along the
        // frame's own axes.
        private static void Prefix(CharacterSyncer __instance, out Vector3 __state)
        {
            var c = __instance.m_character;
            // Records the hip rig position, or zero without a character or hip, before vanilla
            // interpolation moves it.
            __state = c != null && c.refs?.hip != null ? c.refs.hip.Rig.position : Vector3.zero;
            // BeforeFollow is isolated in its own catch so a failure there cannot stop __state
            // from being set.
            try { ForgeRemoteRescue.BeforeFollow(__instance, c, __state); } catch { }
        }

        private static void Postfix(CharacterSyncer __instance, Vector3 __state)
        {
            try
            {
                var c = __instance.m_character;
                if (c == null || c.warping) return;

                // The pull runs from the pre-follow hip position to the synced target tPos.
                var pull = __instance.tPos - __state;
                if (pull.sqrMagnitude > 100f) return;                       // teleport, not drag

                var f = ForgeGravityFrame.Of(c);
                if (f.Active)
                {
                    // The along-up component uses the same 0.3..0.6 ramp as the world-up one.
                    var push = new Vector3(pull.x, 0f, pull.z);
                    push += Vector3.up * (Mathf.InverseLerp(0.3f, 0.6f, Mathf.Abs(pull.y)) * Mathf.Sign(pull.y));
                    var along = Vector3.Dot(pull, f.Up);
                    // Both the world form (push) and the frame form (axial) turn the vertical part
                    // into a 0..1 step ramped over 0.3..0.6 m. The rigs then move by their
                    // difference times 0.1. Example: pull (0,0.45,0) and Up (1,0,0) give push
                    // (0,0.5,0), axial (0,0.45,0) and a move of (0,-0.005,0).
                    var axial = pull - f.Up * along + f.Up * (Mathf.InverseLerp(0.3f, 0.6f, Mathf.Abs(along)) * Mathf.Sign(along));
                    c.refs.ragdoll.MoveAllRigsInDirection((axial - push) * 0.1f);
                }

                // Runs whether or not the frame is active.
                ForgeRemoteRescue.AfterFollow(__instance, c);
            }
            catch { }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(MainCameraMovement), nameof(MainCameraMovement.CharacterCam))]
    internal static class PlanetCameraPatch
    {
        private static Quaternion _physLast = Quaternion.identity;
        /// <summary>
        /// Starts at -10 so the first call is never treated as following a previous frame.
        /// </summary>
        private static int _physFrame = -10;

        private static void Postfix(MainCameraMovement __instance)
        {
            try
            {
                var ch = Character.localCharacter;
                if (ch == null || ch.data == null || ch.data.lookDirection == Vector3.zero) return;

                // The physicsRot angle step is only measured across consecutive frames, and is 0
                // after a gap.
                if (_physFrame == Time.frameCount - 1)
                    ForgeGravityFrame.DbgPhysStep = ForgeGravityFrame.AngleDeg(_physLast, __instance.physicsRot);
                else
                    ForgeGravityFrame.DbgPhysStep = 0f;
                _physLast = __instance.physicsRot;
                _physFrame = Time.frameCount;

                // The shake rotation is re-applied in world space after the rotation is
                // overwritten below.
                var shake = GamefeelHandler.instance != null ? GamefeelHandler.instance.GetRotation() : Vector3.zero;
                ForgeGravityFrame.DbgShake = shake.magnitude;

                var f = ForgeGravityFrame.Of(ch);

                bool looking;
                var offset = ForgeGravityFrame.CameraOffset(out looking);

                var steady = ForgeGravityFrame.SteadyWeight(__instance.ragdollCam);

                // With no frame, no look offset and full steady weight, vanilla's camera rotation
                // is kept as is. DbgRagdoll is only recorded on this path.
                if (!f.Active && !looking && steady >= 0.999f)
                {
                    ForgeGravityFrame.DbgRagdoll = __instance.ragdollCam;
                    return;
                }

                // World up is used when only the look offset or ragdoll weight forced the
                // override.
                var lookUp = f.Active ? f.Up : Vector3.up;
                var q = offset * Quaternion.LookRotation(ch.data.lookDirection, lookUp);
                // The ragdoll blend toward physicsRot is scaled down by the steady weight.
                q = ForgeGravityFrame.RagdollBlend(q, __instance.physicsRot, __instance.ragdollCam * steady);
                __instance.transform.rotation = q;
                __instance.transform.Rotate(shake, Space.World);
            }
            catch { }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.Update))]
    internal static class PlanetAnimationPatch
    {
        // Vertical velocity and look pitch are taken against the frame instead of world up.
        private static void Postfix(CharacterAnimations __instance)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return;
                var anim = c.refs.animator;
                if (anim == null) return;

                anim.SetFloat(__instance.AN_VELOCITY_Y, Vector3.Dot(c.data.avarageVelocity, f.Up));
                if (__instance.lookRef)
                {
                    // The look direction is expressed in frame-local space, so yaw and pitch are
                    // measured against the frame. lookRef gets only the yaw, turned back into
                    // world space by f.Rot.
                    var local = Quaternion.LookRotation(Quaternion.Inverse(f.Rot) * c.data.lookDirection, Vector3.up);
                    var yaw = Quaternion.Euler(0f, local.eulerAngles.y, 0f);
                    __instance.lookRef.rotation = f.Rot * yaw;
                    // The y of the level forward, seen from the look rotation. It is 0 when
                    // looking level and has magnitude 0.5 at 30 degrees of pitch.
                    anim.SetFloat(__instance.AN_LOOK_Y, (Quaternion.Inverse(local) * (yaw * Vector3.forward)).y);
                }
            }
            catch { }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.AcceptableGrabAngle))]
    internal static class PlanetGrabAnglePatch
    {
        private static bool Prefix(CharacterClimbing __instance, Vector3 normal, Collider collider, ref bool __result)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return true;
                // This is the angle between the surface normal and frame up, so a floor reads 0
                // and a vertical wall 90.
                var angle = Vector3.Angle(normal, f.Up);
                ClimbModifierSurface mod = collider != null ? collider.GetComponent<ClimbModifierSurface>() : null;
                if (mod != null) angle = mod.OverrideClimbAngle(c, angle);
                var d = angle - 90f;
                // Overhangs are accepted up to 80 degrees past vertical (angle 170) and slopes
                // down to 40 degrees short of it (angle 50). For example, 130 passes and 30 fails.
                __result = d > 0f ? Mathf.Abs(d) <= 80f : Mathf.Abs(d) <= 40f;
                return false;
            }
            catch { return true; }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetAngleUsage))]
    internal static class PlanetClimbStaminaPatch
    {
        private static bool Prefix(CharacterClimbing __instance, ref float __result)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return true;
                // Stamina use is 0.2 up to 40 degrees, 1 from 60 degrees, and linear between, so
                // 50 degrees gives 0.6.
                __result = Mathf.Lerp(0.2f, 1f, Mathf.InverseLerp(40f, 60f, Vector3.Angle(f.Up, c.data.climbNormal)));
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// Builds the climb target from the frame's up projected onto the wall, instead of world up.
    /// </summary>
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.GetRequestedPostition))]
    internal static class PlanetClimbTargetPatch
    {
        private static bool Prefix(CharacterClimbing __instance, ref Vector3 __result)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return true;
                var d = c.data;

                // Forward is "up the wall" as the frame sees it, and right runs across the wall.
                var forward = Vector3.ProjectOnPlane(f.Up, d.climbNormal).normalized;
                var right = Vector3.Cross(forward, d.climbNormal).normalized;
                var inPlane = Vector3.zero;
                var modifier = d.climbMod;
                var speed = modifier ? modifier.speedMultiplier : 1f;

                // A slide-only modifier forces a fixed downward drift. Otherwise input only counts
                // more than 0.5 s after a climb jump and while stamina remains. Any down input
                // gives the fixed -3, while up input scales by staminaMod and speed.
                if (modifier && modifier.onlySlideDown) inPlane += forward * -3f;
                else if (d.sinceClimbJump > 0.5f && !c.OutOfStamina())
                {
                    if (c.input.movementInput.y < 0f) inPlane += forward * -3f;
                    else inPlane += forward * (c.input.movementInput.y * d.staminaMod * speed);
                }

                var slide = __instance.playerSlide;
                inPlane += slide.y * forward * speed;
                inPlane += slide.x * -right * speed;
                // Slipperiness adds up to 0.5 of downward drift, with slippy clamped to 0..1.
                inPlane += forward * -0.5f * Mathf.Clamp01(d.slippy);
                __instance.UpdateClimbDrag(modifier);
                inPlane += -right * (c.input.movementInput.x * d.staminaMod * speed);

                if (d.currentClimbHandle)
                {
                    // Heads toward the handle at most 5 units. For the first 0.5 s on a handle it
                    // fully replaces the input. After that, full stick input lowers its share to
                    // 0.15.
                    var desiredDir = Vector3.ClampMagnitude(__instance.HandlePos() - d.climbPos, 1f) * 5f;
                    var blend = d.sinceClimbHandle > 0.5f ? Mathf.Lerp(1f, 0.15f, c.input.movementInput.magnitude) : 1f;
                    inPlane = Vector3.Lerp(inPlane, desiredDir, blend);
                }

                // The in-plane direction is scaled by climb speed, its modifier and the fixed step
                // to give the next climb position.
                __result = d.climbPos + inPlane * (__instance.climbSpeed * Time.fixedDeltaTime * __instance.climbSpeedMod);
                return false;
            }
            catch { return true; }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.SampleWall))]
    internal static class PlanetSampleWallPatch
    {
        private static bool Prefix(CharacterClimbing __instance, Vector3 samplePos, ref RaycastHit __result)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return true;
                var d = c.data;
                // Cleared on every sample, so it is only set again when a modifier is found.
                d.staticClimbCost = false;

                var origin = __instance.RaycastPos();
                var toWall = samplePos + d.climbNormal * 0.5f;
                var behind = samplePos + d.climbNormal * -1f;
                const HelperFunctions.LayerType layer = HelperFunctions.LayerType.TerrainMap;

                // The first line check aims 0.5 m out from the surface along the old normal. Then
                // up to five checks aim 1 m behind it, raising the fourth argument from 0 to 0.4
                // until something is hit.
                var hit = HelperFunctions.LineCheck(origin, toWall, layer, 0f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null) hit = HelperFunctions.LineCheck(origin, behind, layer, 0f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null) hit = HelperFunctions.LineCheck(origin, behind, layer, 0.1f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null) hit = HelperFunctions.LineCheck(origin, behind, layer, 0.2f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null) hit = HelperFunctions.LineCheck(origin, behind, layer, 0.3f, QueryTriggerInteraction.Ignore);
                if (hit.transform == null) hit = HelperFunctions.LineCheck(origin, behind, layer, 0.4f, QueryTriggerInteraction.Ignore);

                __result = new RaycastHit();
                // When nothing is hit, an empty RaycastHit is returned and the original is still
                // skipped.
                if (hit.transform == null) return false;

                d.climbMod = hit.collider.GetComponent<ClimbModifierSurface>();
                var angle = Vector3.Angle(hit.normal, f.Up);
                if (d.climbMod)
                {
                    angle = d.climbMod.OverrideClimbAngle(c, angle);
                    d.staticClimbCost = d.climbMod.staticClimbCost;
                }
                var dif = angle - 90f;

                // Past vertical, the limit is 80 degrees, or 60 when out of stamina. Under
                // vertical is only judged 0.3 s after a climb jump: the limit is 40 degrees with
                // stick input and 60 without, and such a rejection also runs CheckFallDamage.
                // Example: angle 40 gives dif -50, which is rejected with input and kept without.
                if (dif > 0f)
                {
                    if (Mathf.Abs(dif) > (c.OutOfStamina() ? 60f : 80f)) return false;
                }
                else if (d.sinceClimbJump > 0.3f)
                {
                    if (c.input.movementInput.magnitude < 0.1f)
                    {
                        if (Mathf.Abs(dif) > 60f) { __instance.CheckFallDamage(hit); return false; }
                    }
                    else if (Mathf.Abs(dif) > 40f) { __instance.CheckFallDamage(hit); return false; }
                }

                if (d.climbMod != null) d.climbMod.OnClimb(c);
                // Climb state is only written once the hit is accepted.
                d.climbPos = hit.point;
                d.climbNormal = hit.normal;
                d.climbHit = hit;
                __result = hit;
                return false;
            }
            catch { return true; }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), "StartClimbRpc")]
    internal static class PlanetStartClimbPatch
    {
        private static bool Prefix(CharacterClimbing __instance, Vector3 climbPos, Vector3 climbNormal)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active) return true;
                var d = c.data;

                var slide = 0f;
                if (d.hasClimbedSinceGrounded)
                {
                    // Measures from 0.5 m above the centre along frame up to the visual grip,
                    // scaled by 1.5 and flattened onto the wall. A grip below that point counts as
                    // distance 0, and the result is floored at 0.1.
                    var dst = __instance.GetVisualClimberPos(climbPos, climbNormal) - (c.Center + f.Up * 0.5f);
                    dst = Vector3.ProjectOnPlane(dst * 1.5f, climbNormal);
                    var dist = dst.magnitude;
                    if (Vector3.Dot(dst, f.Up) < 0f) dist = 0f;
                    dist = Mathf.Max(dist, 0.1f);
                    // Costs 0.15 stamina per unit of distance, except within 0.5 s of grabbing a
                    // friend.
                    if (d.sinceGrabFriend > 0.5f) c.UseStamina(0.15f * dist, true);
                    if (c.OutOfStamina()) slide += -dist * __instance.outOfStamAttachSlide;
                }

                var avgVelY = Vector3.Dot(d.avarageVelocity, f.Up);
                // Falling speed along frame up is turned into downward slide through the curve.
                if (avgVelY < 0f) slide += -__instance.convertFallVelToSlideCurve.Evaluate(-avgVelY);

                c.OutOfStamina();
                __instance.playerSlide = new Vector2(__instance.playerSlide.x, slide);
                // The out-of-stamina timer is halved, raised by the slide times the factor, then
                // clamped to 0..max.
                if (slide < 0f && d.outOfStaminaClimbingFor < __instance.maxOutOfStamClimbTimeOnStartClimb)
                {
                    d.outOfStaminaClimbingFor *= 0.5f;
                    d.outOfStaminaClimbingFor += slide * -__instance.newSlideToOutOfStamClimbTimeFactor;
                    d.outOfStaminaClimbingFor = Mathf.Clamp(d.outOfStaminaClimbingFor, 0f, __instance.maxOutOfStamClimbTimeOnStartClimb);
                }

                // These state writes are what the original skip leaves to this prefix, including
                // OnStartClimb.
                d.climbPos = climbPos;
                d.climbNormal = climbNormal;
                d.hasClimbedSinceGrounded = true;
                d.isClimbing = true;
                d.isGrounded = false;
                d.sinceStartClimb = 0f;
                c.OnStartClimb();
                return false;
            }
            catch { return true; }
        }
    }

    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.HandlePos))]
    internal static class PlanetHandlePosPatch
    {
        private static bool Prefix(CharacterClimbing __instance, ref Vector3 __result)
        {
            try
            {
                var c = __instance.character;
                var f = ForgeGravityFrame.Of(c);
                if (!f.Active || c.data.currentClimbHandle == null) return true;
                // The target sits 1.5 m below the handle along frame up instead of world up.
                __result = c.data.currentClimbHandle.transform.position - f.Up * 1.5f;
                return false;
            }
            catch { return true; }
        }
    }
}
